/*
 * Binds store-bought trinkets to the player who owns them and applies their bonuses through
 * Harmony patches on the game's inventory, equipment, damage, food and sailing code. StoreTrinkets
 * holds the shared checks: which trinket the local player wears (worked out at most once per
 * frame), whether an item belongs to a player by crafter ID, and whether an inventory may take a
 * trinket. A thread-static counter set around inventory loading lifts that refusal while a load
 * runs. The move, drop, pickup, stand and equip prefixes call these checks, cancel the original
 * call when a bound trinket would leave its owner, and show a throttled message. The damage, food
 * and sail patches read a trinket's bonus and scale hits, the food timer, the food rate or the
 * sail force.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Util;

namespace ClanWars.Store
{
    public static class StoreTrinkets
    {
        /// <summary>
        /// Handle to Humanoid's private trinket slot. If the field is not found it is null, and
        /// WornKey then reports nothing worn.
        /// </summary>
        static readonly FieldInfo TrinketSlot = AccessTools.Field(typeof(Humanoid), "m_trinketItem");
        /// <summary>
        /// Caches the stable hash of "CW_Trinket_" plus each key, so Wears builds and hashes that
        /// string only once per key.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> Hashes = new System.Collections.Generic.Dictionary<string, int>();
        /// <summary>
        /// Frame for which _worn was last worked out. Starting at -1 forces the first read to
        /// compute.
        /// </summary>
        static int _frame = -1;
        static string _worn;
        /// <summary>
        /// Last object seen in the slot. Its trinket key, held in _wornItemKey, is looked up again
        /// only when the slot holds a different object.
        /// </summary>
        static ItemDrop.ItemData _wornItem;
        static string _wornItemKey;
        /// <summary>
        /// Depth of Inventory.Load calls now running on this thread. While it is above zero,
        /// Refuses allows everything, so packs that already hold trinkets load whole.
        /// </summary>
        [ThreadStatic] static int _loading;
        /// <summary>
        /// Time.time before which TellBound stays silent.
        /// </summary>
        static float _nextBoundMessage;

        public static string WornKey
        {
            get
            {
                // Repeated reads in one frame return the cached answer without touching reflection
                // again.
                if (_frame == Time.frameCount) return _worn;
                _frame = Time.frameCount;
                _worn = null;
                var player = Player.m_localPlayer;
                var item = player != null && TrinketSlot != null ? TrinketSlot.GetValue(player) as ItemDrop.ItemData : null;
                if (!ReferenceEquals(item, _wornItem))
                {
                    _wornItem = item;
                    _wornItemKey = item != null ? StoreItems.TrinketOf(item)?.Key : null;
                }
                // A recognised trinket counts only while BelongsTo passes, so wearing someone
                // else's trinket yields null and no bonus.
                if (_wornItemKey != null && BelongsTo(item, player)) _worn = _wornItemKey;
                return _worn;
            }
        }

        /// <summary>
        /// A null key never matches, even when nothing is worn and WornKey is also null.
        /// </summary>
        public static bool Worn(string key) => key != null && WornKey == key;

        public static float Bonus(string key)
        {
            if (!Worn(key)) return 0f;
            // Bonuses are switched off while MoshpitHonours reports combat off for the local
            // player or a clan battle is being fought. Otherwise the configured effect value for
            // the key is returned.
            if (MoshpitHonours.CombatOff(Player.m_localPlayer) || ClanBattleField.Fighting) return 0f;
            return StoreConfig.Fx(key);
        }

        // Any client watching a player asks the synced tag rather than its own worn slot.
        public static bool Wears(Player p, string key)
        {
            // Without a valid network object there is no synced state to read, and the answer is
            // false.
            var nview = p != null ? p.GetComponent<ZNetView>() : null;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return false;
            if (!Hashes.TryGetValue(key, out int hash))
                Hashes[key] = hash = ("CW_Trinket_" + key).GetStableHashCode();
            // Matches only when the synced trinket value equals the stable hash of "CW_Trinket_"
            // plus the key. A player with no trinket reads 0.
            return zdo.GetInt(ZDOVars.s_trinketItem, 0) == hash;
        }

        public static bool BelongsTo(ItemDrop.ItemData item, Player p)
        {
            // A crafter ID of 0 marks an unclaimed trinket, which belongs to anyone. The Pickup
            // patch claims such items for the local player.
            return item != null && p != null && (item.m_crafterID == 0 || item.m_crafterID == p.GetPlayerID());
        }

        public static bool IsTrinket(ItemDrop.ItemData item) => item != null && StoreItems.TrinketOf(item) != null;

        public static bool Refuses(Inventory inventory, ItemDrop.ItemData item)
        {
            // During a load, for a null inventory and for non-trinkets nothing is refused.
            if (_loading > 0 || inventory == null || !IsTrinket(item)) return false;
            var player = Player.m_localPlayer;
            // Only a move into an inventory other than the local player's own pack is refused,
            // such as a chest. With no local player nothing is refused.
            return player != null && inventory != player.GetInventory();
        }

        internal static void BeginLoad() => _loading++;
        /// <summary>
        /// Clamped at zero so an unmatched EndLoad cannot push the counter below zero.
        /// </summary>
        internal static void EndLoad() => _loading = Math.Max(0, _loading - 1);

        internal static void TellBound(ItemDrop.ItemData item)
        {
            if (Time.time < _nextBoundMessage) return;
            // Messages are at most two seconds apart. A call at t=10 shows one, and calls before
            // t=12 stay silent.
            _nextBoundMessage = Time.time + 2f;
            string name = string.IsNullOrEmpty(item?.m_crafterName) ? "" : item.m_crafterName;
            Compat.ShowCenterMessage(name.Length > 0
                ? "This trinket is bound to " + name + "."
                : "A store trinket stays with the one it was bought for.");
        }

        internal static void Level(ItemDrop.ItemData item)
        {
            // Raises the item's world level to the game's current one and never lowers it.
            if (item != null && item.m_worldLevel < Game.m_worldLevel) item.m_worldLevel = Game.m_worldLevel;
        }
    }

    [HarmonyPatch]
    public static class Inventory_Load_Trinket
    {
        /// <summary>
        /// Patches every Inventory.Load overload whose first parameter is a ZPackage.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                if (method.Name == "Load" && method.GetParameters().Length >= 1
                    && method.GetParameters()[0].ParameterType == typeof(ZPackage))
                    yield return method;
        }

        static void Prefix() => StoreTrinkets.BeginLoad();

        /// <summary>
        /// The finalizer runs even when Load throws, so the load counter always comes back down.
        /// Returning the exception passes it on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            StoreTrinkets.EndLoad();
            return __exception;
        }
    }

    [HarmonyPatch]
    public static class Inventory_Trinket_Add
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            var methods = new[]
            {
                AccessTools.Method(typeof(Inventory), "MoveItemToThis",
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) }),
                AccessTools.Method(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) }),
                AccessTools.Method(typeof(Inventory), "AddItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) }),
                AccessTools.Method(typeof(Inventory), "AddItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })
            };
            // AccessTools gives null for an overload it cannot find. Those are skipped so patching
            // the rest still works.
            foreach (var method in methods) if (method != null) yield return method;
        }

        static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // A refused add is cancelled and reports false, and the item stays where it was.
            if (!StoreTrinkets.Refuses(__instance, item)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    public static class Inventory_Trinket_Move
    {
        static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            // This overload returns nothing, so the move is simply skipped and the owner's message
            // shown.
            if (!StoreTrinkets.Refuses(__instance, item)) return true;
            StoreTrinkets.TellBound(item);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    public static class InventoryGrid_Trinket_Drop
    {
        static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            var target = __instance.GetInventory();
            var atPos = target.GetItemAt(pos.x, pos.y);
            // Dropping an item back onto its own slot is always allowed.
            if (ReferenceEquals(atPos, item)) return true;
            // A swap happens when the whole stack lands on an occupied slot whose item differs in
            // name, in quality for multi-quality items, or cannot stack. The item already there
            // then goes back to fromInventory.
            bool swaps = atPos != null && item.m_stack == amount
                && (atPos.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && atPos.m_quality != item.m_quality)
                    || atPos.m_shared.m_maxStackSize == 1);
            bool refuses = StoreTrinkets.Refuses(target, item);
            // Example: dragging a sword from a chest onto a pack slot that holds a trinket. The
            // sword may enter the pack, but the swap would push the trinket into the chest, so the
            // drop is refused.
            bool swapRefuses = swaps && StoreTrinkets.Refuses(fromInventory, atPos);
            if (!refuses && !swapRefuses) return true;
            // The message names whichever item would have left.
            StoreTrinkets.TellBound(refuses ? item : atPos);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    public static class Humanoid_Trinket_DropItem
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!StoreTrinkets.IsTrinket(item)) return true;
            var player = __instance as Player;
            // A player holding a trinket claimed by someone else may drop it. Every other trinket
            // drop is refused, including drops by non-player humanoids.
            if (player != null && item.m_crafterID != 0 && !StoreTrinkets.BelongsTo(item, player)) return true;
            StoreTrinkets.TellBound(item);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    public static class Humanoid_Trinket_Pickup
    {
        static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            var player = __instance as Player;
            // Only the local player's pickups are checked.
            if (player == null || player != Player.m_localPlayer || go == null) return true;
            var drop = go.GetComponent<ItemDrop>();
            var item = drop != null ? drop.m_itemData : null;
            if (!StoreTrinkets.IsTrinket(item)) return true;
            // An unclaimed trinket is claimed by whoever picks it up first.
            if (item.m_crafterID == 0)
            {
                item.m_crafterID = player.GetPlayerID();
                item.m_crafterName = player.GetPlayerName();
                return true;
            }
            if (StoreTrinkets.BelongsTo(item, player)) return true;
            // Turns off auto pickup for this drop. Manual pickups still pass through this check.
            drop.m_autoPickup = false;
            StoreTrinkets.TellBound(item);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "CanAttach")]
    public static class ItemStand_Trinket_CanAttach
    {
        static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Forcing the result to false keeps trinkets off item stands.
            if (StoreTrinkets.IsTrinket(item)) __result = false;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "CanAttach")]
    public static class ArmorStand_Trinket_CanAttach
    {
        static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Forcing the result to false keeps trinkets off armor stands.
            if (StoreTrinkets.IsTrinket(item)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class Humanoid_Trinket_Equip
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || !StoreTrinkets.IsTrinket(item)) return true;
            if (StoreTrinkets.BelongsTo(item, player))
            {
                // The owner may equip it, and its world level is first raised to the game's
                // current one.
                StoreTrinkets.Level(item);
                return true;
            }
            StoreTrinkets.TellBound(item);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    public static class Player_Trinket_Grave
    {
        /// <summary>
        /// Takes the local player's trinkets out of the pack before the grave is made, so they do
        /// not go into it. Each one is recorded with its grid slot in __state.
        /// </summary>
        static void Prefix(Player __instance, out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, Vector2i>> __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer) return;
            var zone = ZoneSystem.instance;
            // When either death key is set, equipped trinkets are left in the pack. Otherwise
            // every trinket, equipped or not, is taken out.
            bool soulBound = zone != null && (zone.GetGlobalKey(GlobalKeys.DeathKeepEquip) || zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped));
            var inventory = __instance.GetInventory();
            // Loops over a copy, because RemoveItem changes the inventory's list during the loop.
            foreach (var item in inventory.GetAllItems().ToArray())
            {
                if (!StoreTrinkets.IsTrinket(item) || (item.m_equipped && soulBound)) continue;
                // Unequips the trinket before removing it, so it is not left equipped while out of
                // the pack.
                if (item.m_equipped) __instance.UnequipItem(item, false);
                (__state ?? (__state = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, Vector2i>>()))
                    .Add(new System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, Vector2i>(item, item.m_gridPos));
                inventory.RemoveItem(item);
            }
        }

        /// <summary>
        /// Runs after the grave is made, even on an exception, and puts each trinket back. It tries
        /// the old slot first if that slot is empty, then any free slot, and logs a warning when
        /// neither works.
        /// </summary>
        [HarmonyFinalizer]
        static Exception Finalizer(Player __instance,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop.ItemData, Vector2i>> __state,
            Exception __exception)
        {
            if (__state == null) return __exception;
            var inventory = __instance.GetInventory();
            foreach (var kept in __state)
                if (inventory.GetItemAt(kept.Value.x, kept.Value.y) != null || !inventory.AddItem(kept.Key, kept.Value))
                    if (!inventory.AddItem(kept.Key)) Log.Warn("A store trinket could not go back into a pack after death: " + kept.Key.m_shared.m_name);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Character_Damage_Huntsman
    {
        static void Prefix(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            // Only hits from the local player on targets that SeasonRewards counts as creatures
            // are boosted.
            if (hit == null || player == null || hit.m_attacker != player.GetZDOID()
                || !SeasonRewards.IsCreature(__instance)) return;
            float bonus = StoreTrinkets.Bonus(StoreCatalog.Huntsman);
            // A bonus of 0.25 scales the hit's damage by 1.25.
            if (bonus > 0f) hit.ApplyModifier(1f + bonus);
        }
    }

    static class TrinketTools
    {
        public static void Boost(UnityEngine.Component target, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (hit == null || player == null || hit.m_attacker != player.GetZDOID()) return;
            // Forestry is checked first, so a target that is also mineable only gets the chop
            // boost. For example, a chop bonus of 0.2 turns 50 chop into 60.
            if (RelicClassifiers.IsForestry(target))
            {
                float bonus = StoreTrinkets.Bonus(StoreCatalog.Ironbark);
                if (bonus > 0f) hit.m_damage.m_chop *= 1f + bonus;
            }
            else if (RelicClassifiers.IsMineable(target))
            {
                float bonus = StoreTrinkets.Bonus(StoreCatalog.Miner);
                if (bonus > 0f) hit.m_damage.m_pickaxe *= 1f + bonus;
            }
        }
    }

    /// <summary>
    /// Each of the damage prefixes below hands its target and hit to TrinketTools.Boost before the
    /// original damage code runs.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    public static class TreeBase_Damage_Trinket
    {
        static void Prefix(TreeBase __instance, HitData hit) => TrinketTools.Boost(__instance, hit);
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    public static class TreeLog_Damage_Trinket
    {
        static void Prefix(TreeLog __instance, HitData hit) => TrinketTools.Boost(__instance, hit);
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    public static class Destructible_Damage_Trinket
    {
        static void Prefix(Destructible __instance, HitData hit) => TrinketTools.Boost(__instance, hit);
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
    public static class MineRock5_Damage_Trinket
    {
        static void Prefix(MineRock5 __instance, HitData hit) => TrinketTools.Boost(__instance, hit);
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
    public static class MineRock_Damage_Trinket
    {
        static void Prefix(MineRock __instance, HitData hit) => TrinketTools.Boost(__instance, hit);
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    public static class Player_UpdateFood_Hearth
    {
        static readonly FieldInfo FoodTimer = AccessTools.Field(typeof(Player), "m_foodUpdateTimer");

        static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            // Skips forced updates, non-positive dt, other players and a missing timer field.
            if (FoodTimer == null | forceUpdate || dt <= 0f || __instance != Player.m_localPlayer) return;
            float bonus = StoreTrinkets.Bonus(StoreCatalog.Hearth);
            if (bonus <= 0f) return;
            float seconds = (float)FoodTimer.GetValue(__instance);
            // Takes dt × food rate × bonus/(1+bonus) off the timer. With bonus 1, dt 0.1 and rate
            // 1, that is 0.05 off. If the timer advances by dt × rate, the net advance becomes
            // rate/(1+bonus), the same scale the Hud patch below uses.
            FoodTimer.SetValue(__instance, seconds - dt * Game.m_foodRate * (bonus / (1f + bonus)));
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    public static class Hud_UpdateFood_Stretch
    {
        static void Prefix(Hud __instance, Player player, out float __state)
        {
            __state = 0f;
            if (player == null || player != Player.m_localPlayer || __instance.m_foodTime == null || Game.m_foodRate <= 0f) return;
            float bonus = StoreTrinkets.Bonus(StoreCatalog.Hearth);
            // The Idunn relic's value is used only when no Hearth bonus applies, so the two never
            // add together.
            if (bonus <= 0f && RelicClient.LocalEquipped("Idunn")) bonus = Fx.V("IdunnFoodDurationBonus");
            if (bonus <= 0f) return;
            // Game.m_foodRate is shared game state, lowered only for this Hud call. __state keeps
            // the original, and 0 means it was left untouched.
            __state = Game.m_foodRate;
            Game.m_foodRate = __state / (1f + bonus);
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, float __state)
        {
            // Restores the rate even if UpdateFood throws. Without this the lowered rate would
            // stick for the whole game.
            if (__state > 0f) Game.m_foodRate = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    public static class Ship_GetSailForce_Sailor
    {
        static void Postfix(Ship __instance, ref Vector3 __result)
        {
            var controls = __instance.m_shipControlls;
            // A ship with no one at the controls gets no boost.
            long driver = controls != null ? controls.GetUser() : 0;
            if (driver == 0) return;
            var p = Player.GetPlayer(driver);
            // Uses the synced tag, so the boost applies for any driver seen by this client, not
            // only the local player.
            if (p == null || !StoreTrinkets.Wears(p, StoreCatalog.Sailor)) return;
            // The clan battle check applies only to the local player. For others, only the
            // MoshpitHonours check applies.
            if (MoshpitHonours.CombatOff(p) || (p == Player.m_localPlayer && ClanBattleField.Fighting)) return;
            float bonus = StoreConfig.Fx(StoreCatalog.Sailor);
            // A bonus of 0.1 multiplies the sail force by 1.1.
            if (bonus > 0f) __result *= 1f + bonus;
        }
    }
}
