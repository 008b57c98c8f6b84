using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;

namespace ClanWars.Relics;

// The relic limit. Every way a relic can enter the local player's inventory
// is refused while the player has no room for it.
public static class RelicCarry
{
	// Refusal messages are rate-limited so repeated attempts cannot flood the screen.
	static float _nextMessage;

	public static bool Peaceful()
	{
		var p = Player.m_localPlayer;
		// True only when a local player exists; on a dedicated or menu scene this returns false.
		return p != null && ClanClient.Instance.IsPeaceful(Compat.GetPlayerId(p));
	}

	public static int Max()
	{
		// Leaving players and peaceful players may carry none.
		return RelicClient.Leaving ? 0 :
			Peaceful() ? 0 : Mathf.Max(0, Mathf.RoundToInt(RelicConfig.Value("MaxCarriedRelicsPerPlayer")));
	}

	public static bool Is(ItemDrop.ItemData item)
	{
		return RelicItems.IsAvailable && item != null && RelicItems.DefOf(item) != null;
	}

	public static int Count(Inventory inv)
	{
		// Each stack counts by its size, at least one, so a stack of two relics uses two places.
		return inv == null ? 0 : inv.GetAllItems().Where(Is).Sum(i => Mathf.Max(1, i.m_stack));
	}

	// No relic can be taken up while clan changes are paused.
	public static bool EconomyPaused() { return ClanClient.Instance.State.economyPaused; }

	public static int Room(Inventory inv)
	{
		// Can be negative when the player already carries more than the limit.
		return EconomyPaused() ? 0 : Max() - Count(inv);
	}

	public static Inventory Mine
	{
		get { return Player.m_localPlayer == null ? null : Player.m_localPlayer.GetInventory(); }
	}

	// Tells the player why a relic was refused.
	public static void Refuse()
	{
		if (RelicClient.Leaving) return;
		if (Time.time < _nextMessage) return;
		// At most one message every two seconds.
		_nextMessage = Time.time + 2f;
		if (Peaceful())
			Compat.ShowCenterMessage("Peaceful players cannot carry relics. Join the war from the Roster page first.");
		else if (EconomyPaused())
			Compat.ShowCenterMessage("Relics cannot be taken up while clan changes are paused.");
		else
		{
			var max = Max();
			Compat.ShowCenterMessage(max <= 0
				? "Relics cannot be carried on this server."
				: LocalizationRuntime.FormatText("ui.format.relic_carry_limit", "You can carry only {relics} at once.", new Dictionary<string, string>
				{
					["relics"] = LocalizationRuntime.Count(max, "relics")
				}));
		}
	}

	// Moves anything that got into the inventory beyond the limit back to its source,
	// dropping it on the ground when the source has no room.
	public static void GiveBackExcess(Inventory mine, Inventory from, int before)
	{
		// While clan changes are paused, relics carried before the move may stay.
		int keep = EconomyPaused() ? Mathf.Min(before, Max()) : Max();
		int excess = Count(mine) - keep;
		if (excess <= 0)
			return;
		var me = Player.m_localPlayer;
		// Unequipped relics are returned first; equipped ones are unequipped only if the excess
		// remains.
		foreach (var item in mine.GetAllItems().Where(Is).OrderBy(i => i.m_equipped).ToList())
		{
			if (excess <= 0)
				break;
			if (item.m_equipped)
				me.UnequipItem(item, false);
			if (from != null)
				from.MoveItemToThis(mine, item);
			// Whatever the source could not take is dropped at the player's feet.
			if (mine.ContainsItem(item))
				me.DropItem(mine, item, item.m_stack);
			excess--;
		}
		Refuse();
	}
}

// Picking up a relic by interacting with it.
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact))]
public static class ItemDrop_Interact_RelicCarry
{
	static bool Prefix(ItemDrop __instance, Humanoid character, bool repeat, ref bool __result)
	{
		// Held-button repeats and other characters use the game's normal path.
		if (repeat || __instance == null || character == null || character != Player.m_localPlayer)
			return true;
		if (!RelicCarry.Is(__instance.m_itemData))
			return true;
		if (RelicCarry.Room(character.GetInventory()) > 0)
			return true;
		RelicCarry.Refuse();
		// Reports the interaction as not handled so the game takes no further step.
		__result = false;
		return false;
	}
}

// Proximity pickup does not go through Interact: it hands the item to the
// generic Humanoid.Pickup path. Relics are skipped before that call so the
// inventory they cannot enter never appears to accept them.
[HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
public static class Player_AutoPickup_RelicCarry
{
	static readonly FieldInfo RangeF = AccessTools.Field(typeof(Player), "m_autoPickupRange");
	static readonly Collider[] Near = new Collider[256];
	static readonly List<ItemDrop> Held = new List<ItemDrop>();
	static int _itemMask = -1;

	static void Prefix(Player __instance)
	{
		if (__instance == null || __instance != Player.m_localPlayer || !RelicItems.IsAvailable)
			return;
		// Nothing to hold back while there is room for another relic.
		if (RelicCarry.Room(__instance.GetInventory()) > 0)
			return;
		if (_itemMask < 0)
			_itemMask = LayerMask.GetMask("item");
		// Falls back to 2m if the field cannot be read.
		var range = RangeF != null ? (float)RangeF.GetValue(__instance) : 2f;
		// A relic's pickup collider lies above its pivot, so that is where the
		// sphere goes. +1m leeway covers a relic that has been knocked aside.
		var count = Physics.OverlapSphereNonAlloc(__instance.transform.position + Vector3.up, range + 1f, Near, _itemMask);
		for (var i = 0; i < count; i++)
		{
			var rb = Near[i] != null ? Near[i].attachedRigidbody : null;
			var item = rb != null ? rb.GetComponent<ItemDrop>() : null;
			if (item == null || !item.m_autoPickup || !RelicCarry.Is(item.m_itemData))
				continue;
			// Turned off only for this scan; the Finalizer restores it.
			item.m_autoPickup = false;
			Held.Add(item);
		}
	}

	// Whatever the outcome of the AutoPickup scan, the held relics go back so
	// pickup is never permanently disabled even on an exception.
	static Exception Finalizer(Exception __exception)
	{
		// Runs after AutoPickup even if it throws, so no relic keeps auto-pickup switched off.
		foreach (var item in Held)
		{
			if (item != null)
				item.m_autoPickup = true;
		}
		Held.Clear();
		return __exception;
	}
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
public static class Humanoid_Pickup_RelicCarry
{
	static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
	{
		if (__instance == null || __instance != Player.m_localPlayer || go == null)
			return true;
		var item = go.GetComponent<ItemDrop>();
		if (item == null || !RelicCarry.Is(item.m_itemData))
			return true;
		if (RelicCarry.Room(__instance.GetInventory()) > 0)
			return true;
		RelicCarry.Refuse();
		__result = false;
		return false;
	}
}

// Dragging between another inventory and the player's own.
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
public static class InventoryGrid_DropItem_RelicCarry
{
	static readonly FieldInfo InventoryF = AccessTools.Field(typeof(InventoryGrid), "m_inventory");

	static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
	{
		var mine = RelicCarry.Mine;
		var to = InventoryF?.GetValue(__instance) as Inventory;
		if (mine == null || to == null || fromInventory == null || to == fromInventory || item == null)
			return true;
		// Dropping a stack onto a different kind of item swaps them, so the relic can come out as
		// well as go in. The game looks up the same position just before swapping.
		var there = to.GetItemAt(pos.x, pos.y);
		// A stack of the same relic only moves, it does not change the count.
		var swaps = there != null && there != item && there.m_shared.m_name != item.m_shared.m_name;
		// Net relic change for the player: positive means relics come in.
		var moving = 0;
		if (to == mine)
		{
			if (RelicCarry.Is(item)) moving++;
			if (swaps && RelicCarry.Is(there)) moving--;
		}
		else if (fromInventory == mine)
		{
			if (RelicCarry.Is(item)) moving--;
			if (swaps && RelicCarry.Is(there)) moving++;
		}
		// Moves that keep or lower the relic count are never blocked, even over the limit.
		if (moving <= 0 || RelicCarry.Room(mine) >= moving)
			return true;
		RelicCarry.Refuse();
		__result = false;
		return false;
	}
}

// Moving a relic into the player's inventory from another one.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
public static class Inventory_MoveItemToThis_RelicCarry
{
	static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
	{
		if (__instance != RelicCarry.Mine || fromInventory == __instance || !RelicCarry.Is(item))
			return true;
		if (RelicCarry.Room(__instance) > 0)
			return true;
		RelicCarry.Refuse();
		// Skips the move with no result to set, so the item stays where it was.
		return false;
	}
}

// Relics cannot be mounted on an armor stand.
[HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.CanAttach))]
public static class ArmorStand_CanAttach_Relic
{
	// The item is looked for among all the arguments.
	static void Postfix(object[] __args, ref bool __result)
	{
		if (!__result || __args == null)
			return;
		foreach (var a in __args)
		{
			var item = a as ItemDrop.ItemData;
			// Any relic argument refuses the attach; a refusal from the game is never overridden.
			if (item != null && RelicCarry.Is(item))
			{
				__result = false;
				return;
			}
		}
	}
}

// Moving a whole inventory at once; the excess is given back afterwards.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
public static class Inventory_MoveAll_RelicCarry
{
	static void Prefix(Inventory __instance, out int __state)
	{
		// Counted on the receiving inventory before the move for GiveBackExcess.
		__state = RelicCarry.Count(__instance);
	}

	static void Postfix(Inventory __instance, Inventory fromInventory, int __state)
	{
		// Only moves into the local player's inventory are checked.
		if (__instance == RelicCarry.Mine && fromInventory != null)
			RelicCarry.GiveBackExcess(__instance, fromInventory, __state);
	}
}
