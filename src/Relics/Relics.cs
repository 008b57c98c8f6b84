using System;
using System.Collections.Generic;
using System.Text;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics;

public class RelicDrop : MonoBehaviour
{
    public const float Height = 1.3f;
    private ZNetView _nview;
    private Rigidbody _body;
    private float _nextHold;
    private static int _groundMask;

    private void Start()
    {
        _nview = GetComponent<ZNetView>();
        ItemDrop drop = GetComponent<ItemDrop>();
        if (_nview == null || !_nview.IsValid() || drop == null) return;
        RelicDef def = RelicItems.DefOf(drop.m_itemData);
        if (def == null) return;

        Transform lying = transform.Find("RelicLying");
        if (lying != null) lying.gameObject.SetActive(false);
        foreach (BoxCollider box in GetComponents<BoxCollider>())
        {
            // The collider is raised to Height because the drop stands upright rather than lying
            // down.
            box.center = new Vector3(0f, Height, 0f);
            box.size = Vector3.one * 0.6f;
        }
        _body = GetComponent<Rigidbody>();
        // Kinematic and without gravity, the drop is positioned only by FixedUpdate.
        if (_body != null) { _body.useGravity = false; _body.isKinematic = true; }
        Floating floating = GetComponent<Floating>();
        if (floating != null) floating.enabled = false;

        GameObject aura = new("RelicAura") { layer = gameObject.layer };
        aura.transform.SetParent(transform, false);
        aura.AddComponent<RelicShrine>().Loose(def.Key, Height);
    }

    // The owner keeps the drop kinematic and upright at ground or water level, four times a second.
    private void FixedUpdate()
    {
        // Only the ZDO owner moves the drop, so clients do not fight over its position.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || Time.time < _nextHold) return;
        _nextHold = Time.time + 0.25f;
        if (_body != null && !_body.isKinematic) _body.isKinematic = true;

        if (_groundMask == 0)
            _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Vector3 at = transform.position;
        // The ray starts one unit up so it still hits ground the drop has sunk into; with no hit
        // it falls back to the zone's ground height, then to the current height.
        float ground = Physics.Raycast(at + Vector3.up, Vector3.down, out RaycastHit hit, 60f, _groundMask)
            ? hit.point.y
            : ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
        float water = Floating.GetLiquidLevel(at, 1f, LiquidType.Water);
        // On water the drop rests on the surface instead of the sea floor.
        float level = Mathf.Max(ground, water);
        Quaternion upright = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        // Small tolerances avoid writing the transform, and so syncing it, on every tick.
        if (Mathf.Abs(at.y - level) > 0.01f || Quaternion.Angle(transform.rotation, upright) > 0.5f)
            transform.SetPositionAndRotation(new Vector3(at.x, level, at.z), upright);
    }
}

/// <summary>Shared helpers for the relic patches.</summary>
internal static class Fx
{
    // Tuning value read from RelicConfig.
    public static float V(string key) => RelicConfig.Value(key);

    /// <summary>
    /// Whole number of extra drops for a base amount and a fractional bonus: the whole part is
    /// always added and the remaining fraction is rolled as a chance for one more.
    /// </summary>
    public static int Extra(int baseAmount, float bonus)
    {
        // Zero or negative base or bonus yields nothing. Example: base 3, bonus 0.5 gives 1.5, so
        // one extra always and a second on a 50% roll.
        if (baseAmount <= 0 || bonus <= 0f) return 0;
        float add = baseAmount * bonus;
        int whole = Mathf.FloorToInt(add);
        return whole + (UnityEngine.Random.value < add - whole ? 1 : 0);
    }

    public static readonly System.Reflection.FieldInfo AttackCharacter =
        AccessTools.Field(typeof(Attack), "m_character");
    public static readonly System.Reflection.FieldInfo AttackWeapon =
        AccessTools.Field(typeof(Attack), "m_weapon");
    public static readonly System.Reflection.FieldInfo AttackAmmo =
        AccessTools.Field(typeof(Attack), "m_ammoItem");
}

// ---- equip lock ----------------------------------------------------------

/// <summary>Blocks equipping a relic the character may not wear.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
public static class Humanoid_EquipItem_Relic
{
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Returning false with a false result skips the original, so the item is not equipped.
        if (RelicClient.MayEquip(__instance, item)) return true;
        __result = false;
        return false;
    }
}

// ---- authority ------------------------------------------------------------

/// <summary>Reports the character and settles the relic when the player logs out.</summary>
[HarmonyPatch(typeof(Game), nameof(Game.Logout))]
public static class Game_Logout_Relic
{
    /// <summary>
    /// Priority.First lets the relic be settled before other logout handlers tear down the player.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        CharacterReport.OnLogout();
        RelicClient.OnLogout();
    }
}

/// <summary>A cancelled logout leaves the player in the world, so the same accounting must stand.</summary>
[HarmonyPatch(typeof(Game), "ContinueLogout")]
public static class Game_ContinueLogout_Relic
{
    private static void Postfix(bool save, bool shouldExit)
    {
        // Only a logout that neither saves nor exits is treated as cancelled.
        if (!save && !shouldExit) RelicClient.LogoutCancelled();
    }
}

/// <summary>Quitting the game does not pass through Game.Logout on every exit path.</summary>
[HarmonyPatch(typeof(Game), "OnApplicationQuit")]
public static class Game_OnApplicationQuit_Relic
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        CharacterReport.OnLogout();
        RelicClient.OnLogout();
    }
}

/// <summary>Quitting to the desktop from the main menu goes through Menu.QuitGame instead.</summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.QuitGame))]
public static class Menu_QuitGame_Relic
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix() => RelicClient.OnLogout();
}

/// <summary>A client disconnected by the server settles its relic here as well.</summary>
[HarmonyPatch(typeof(ZNet), "RPC_Disconnect")]
public static class ZNet_RPC_Disconnect_Relic
{
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        // On the server the disconnect belongs to a client, not the local player.
        if (ZNet.instance != null && !ZNet.instance.IsServer()) RelicClient.OnLogout();
    }
}

// ---- death -----------------------------------------------------------------

/// <summary>Lets the relic system react to a player's death.</summary>
[HarmonyPatch(typeof(Player), "OnDeath")]
public static class Player_OnDeath_Relic
{
    private static void Prefix(Player __instance) => RelicClient.OnDeath(__instance);
}

// ---- Arrow and Bolt Preservation -------------------------------------------

/// <summary>
/// With Ullr (bows) or Heimdall (crossbows) worn, a shot may spare the arrow or bolt: the ammo is
/// set on the attack and reported as used without being taken from the inventory.
/// </summary>
[HarmonyPatch(typeof(Attack), "UseAmmo")]
public static class Attack_UseAmmo_Relics
{
    /// <summary>
    /// Returning false skips the game's own UseAmmo, so the inventory keeps the ammo while the
    /// attack still fires with it; returning true consumes it normally.
    /// </summary>
    private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
    {
        // A missing reflected field leaves the original ammo logic in place rather than guessing
        // at the attack's state.
        if (Fx.AttackCharacter == null || Fx.AttackWeapon == null || Fx.AttackAmmo == null) return true;
        if (Fx.AttackCharacter.GetValue(__instance) is not Humanoid humanoid
            || Fx.AttackWeapon.GetValue(__instance) is not ItemDrop.ItemData weapon
            || humanoid != Player.m_localPlayer || weapon?.m_shared == null)
            return true;

        // Weapons without an ammo type use no ammo.
        if (string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)) return true;

        string relic = weapon.m_shared.m_skillType switch
        {
            Skills.SkillType.Crossbows => "Heimdall",
            Skills.SkillType.Bows => "Ullr",
            _ => null
        };
        if (relic == null || !RelicClient.LocalEquipped(relic)) return true;

        float chance = Fx.V(relic == "Ullr" ? "UllrArrowPreservationChance" : "HeimdallBoltPreservationChance");
        if (UnityEngine.Random.value >= chance) return true;  // consumed as usual

        // The loaded ammo first; otherwise whatever in the inventory matches this weapon.
        ItemDrop.ItemData ammo = humanoid.GetAmmoItem();
        if (ammo == null || !humanoid.GetInventory().ContainsItem(ammo)
            || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
            ammo = humanoid.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType, null);
        // Consumable ammo types are left to the normal path and are never spared.
        if (ammo == null || ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            return true;

        // The attack reads its ammo from this field later in the shot, so it must be set as well
        // as the out parameter.
        Fx.AttackAmmo.SetValue(__instance, ammo);
        ammoItem = ammo;
        __result = true;
        return false;
    }
}

// ---- damage and reach hooks -------------------------------------------------

/// <summary>Tyr raises the block power of items the local player has equipped.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(float))]
public static class ItemData_GetBlockPower_Tyr
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        Player local = Player.m_localPlayer;
        if (local == null || !local.IsItemEquiped(__instance) || !RelicClient.LocalEquipped("Tyr")) return;
        __result *= 1f + Fx.V("TyrBlockPowerBonus");
    }
}

/// <summary>Freyja lowers the eitr cost of the local player's attacks.</summary>
[HarmonyPatch(typeof(Attack), "GetAttackEitr", typeof(Character), typeof(ItemDrop.ItemData))]
public static class Attack_GetAttackEitrFor_Freyja
{
    private static void Postfix(Character character, ref float __result)
    {
        if (character != null && character == Player.m_localPlayer && RelicClient.LocalEquipped("Freyja"))
            __result *= 1f - Mathf.Clamp01(Fx.V("FreyjaEitrCostReduction"));
    }
}

/// <summary>Vidarr gives back part of the durability an axe loses on the local player's melee swings.</summary>
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
public static class Attack_DoMeleeAttack_Vidarr
{
    private static void Prefix(Attack __instance, out float __state)
    {
        __state = -1f;
        if (Fx.AttackWeapon == null) return;
        // -1 marks "no weapon seen", and the Postfix skips the refund in that case.
        __state = Fx.AttackWeapon.GetValue(__instance) is ItemDrop.ItemData weapon ? weapon.m_durability : -1f;
    }

    private static void Postfix(Attack __instance, float __state)
    {
        if (__state < 0f || Fx.AttackCharacter == null || Fx.AttackWeapon == null) return;
        if (Fx.AttackCharacter.GetValue(__instance) is not Humanoid humanoid
            || Fx.AttackWeapon.GetValue(__instance) is not ItemDrop.ItemData weapon
            || humanoid != Player.m_localPlayer || weapon.m_shared == null)
            return;
        if (weapon.m_shared.m_skillType != Skills.SkillType.Axes || !RelicClient.LocalEquipped("Vidarr")) return;

        // Example: durability falls from 100 to 98 and the reduction is 0.5, so 1 point is given
        // back.
        float lost = __state - weapon.m_durability;
        if (lost > 0f) weapon.m_durability += lost * Mathf.Clamp01(Fx.V("VidarrLoggingDurabilityReduction"));
    }
}

// ---- wood and stone ----------------------------------------------------------

/// <summary>
/// Vidarr's and Jord's damage and yield bonuses on trees and rocks, plus a gatherer's honour.
/// Begin and End bracket one damage call, so the drop table rolled inside it can be given extra drops.
/// </summary>
internal static class ToolHits
{
    [ThreadStatic] public static float Yield;       // tool yield bonus for the current hit
    [ThreadStatic] public static long Gatherer;     // player who earned a gathering honour; 0 when none
    [ThreadStatic] public static DropTable Table;

    // Raises chop or pickaxe damage of the local player's hits while the matching relic is worn.
    public static void Boost(Component target, HitData hit)
    {
        Player attacker = Player.m_localPlayer;
        if (hit == null || attacker == null || hit.m_attacker != attacker.GetZDOID()) return;
        if (RelicClassifiers.IsForestry(target) && RelicClient.LocalEquipped("Vidarr"))
            hit.m_damage.m_chop *= 1f + Fx.V("VidarrTreeDamageBonus");
        else if (RelicClassifiers.IsMineable(target) && RelicClient.LocalEquipped("Jord"))
            hit.m_damage.m_pickaxe *= 1f + Fx.V("JordMiningDamageBonus");
    }

    /// <summary>
    /// Called in the Prefix of each RPC_Damage, and the matching Finalizer calls End even when the
    /// damage call throws, so a bonus never leaks into a later, unrelated drop roll. The fields are
    /// ThreadStatic, so each thread keeps its own bracket.
    /// </summary>
    public static void Begin(Component target, HitData hit)
    {
        Yield = 0f; Table = null; Gatherer = 0;
        if (hit == null) return;
        bool tree = RelicClassifiers.IsForestry(target);
        bool mine = !tree && RelicClassifiers.IsMineable(target);
        if (!tree && !mine) return;
        if (tree && RelicClient.AttackerHas(hit, "Vidarr")) Yield = Fx.V("VidarrWoodYieldBonus");
        else if (mine && RelicClient.AttackerHas(hit, "Jord")) Yield = Fx.V("JordMiningYieldBonus");

        long acting = MoshpitHonours.PlayerOf(hit);
        if (MoshpitHonours.Earned(acting)) Gatherer = acting;
        if (Yield <= 0f && Gatherer == 0) return;

        // Only the drop table of this exact target is bonused; with no table found both bonuses
        // are cleared, so GetDropList adds nothing.
        Table = TableOf(target);
        if (Table == null) { Yield = 0f; Gatherer = 0; }
    }

    public static void End() { Yield = 0f; Table = null; Gatherer = 0; }

    private static DropTable TableOf(Component target) => target switch
    {
        TreeBase tree => tree.m_dropWhenDestroyed,
        TreeLog log => log.m_dropWhenDestroyed,
        MineRock5 rock5 => rock5.m_dropItems,
        MineRock rock => rock.m_dropItems,
        _ => target != null ? target.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed : null
    };
}

/// <summary>Vidarr's damage to forestry, multiplying the chop while equipped.</summary>
[HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
public static class TreeBase_Damage_Relic
{
    private static void Prefix(TreeBase __instance, HitData hit) => ToolHits.Boost(__instance, hit);
}

[HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
public static class TreeLog_Damage_Relic
{
    private static void Prefix(TreeLog __instance, HitData hit) => ToolHits.Boost(__instance, hit);
}

[HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
public static class Destructible_Damage_Relic
{
    private static void Prefix(Destructible __instance, HitData hit) => ToolHits.Boost(__instance, hit);
}

[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
public static class MineRock5_Damage_Relic
{
    private static void Prefix(MineRock5 __instance, HitData hit) => ToolHits.Boost(__instance, hit);
}

[HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
public static class MineRock_Damage_Relic
{
    private static void Prefix(MineRock __instance, HitData hit) => ToolHits.Boost(__instance, hit);
}

// ---- wood and stone: yield ---------------------------------------------------

[HarmonyPatch(typeof(Destructible), "RPC_Damage")]
public static class Destructible_RPC_Damage_Yield
{
    private static void Prefix(Destructible __instance, HitData hit) => ToolHits.Begin(__instance, hit);
    private static Exception Finalizer(Exception __exception) { ToolHits.End(); return __exception; }
}

[HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
public static class TreeLog_RPC_Damage_Yield
{
    private static void Prefix(TreeLog __instance, HitData hit) => ToolHits.Begin(__instance, hit);
    private static Exception Finalizer(Exception __exception) { ToolHits.End(); return __exception; }
}

[HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
public static class TreeBase_RPC_Damage_Yield
{
    private static void Prefix(TreeBase __instance, HitData hit) => ToolHits.Begin(__instance, hit);
    private static Exception Finalizer(Exception __exception) { ToolHits.End(); return __exception; }
}

[HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
public static class MineRock5_RPC_Damage_Yield
{
    private static void Prefix(MineRock5 __instance, HitData hit) => ToolHits.Begin(__instance, hit);
    private static Exception Finalizer(Exception __exception) { ToolHits.End(); return __exception; }
}

[HarmonyPatch(typeof(MineRock), "RPC_Hit")]
public static class MineRock_RPC_Hit_Yield
{
    private static void Prefix(MineRock __instance, HitData hit) => ToolHits.Begin(__instance, hit);
    private static Exception Finalizer(Exception __exception) { ToolHits.End(); return __exception; }
}

/// <summary>Adds whole extra drops to the table of the hit being bonused.</summary>
[HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
public static class DropTable_GetDropList_Yield
{
    private static void Postfix(DropTable __instance,
        ref List<GameObject> __result)
    {
        float bonus = ToolHits.Yield;
        long gatherer = ToolHits.Gatherer;
        // The reference check keeps other drop tables rolled during the same damage call, for
        // example a nested object's, from getting the bonus.
        if ((bonus <= 0f && gatherer == 0) || __instance == null || __instance != ToolHits.Table) return;
        if (__result == null || __result.Count == 0) return;

        // Drops are grouped by prefab so the bonus applies to each prefab's count. Example: three
        // wood and one resin with a 0.5 bonus give 1.5 extra wood (one plus a 50% chance of a
        // second) and 0.5 extra resin (a 50% chance of one).
        Dictionary<GameObject, int> counted = new();
        foreach (GameObject drop in __result)
            if (drop != null) counted[drop] = counted.TryGetValue(drop, out int n) ? n + 1 : 1;
        foreach (KeyValuePair<GameObject, int> entry in counted)
        {
            // The gatherer's bonus depends on the kind of drop, so it is added per entry.
            float total = bonus + MoshpitHonours.Yield(gatherer, MoshpitHonours.KindOf(entry.Key));
            // Duplicates are appended to the same list, which the caller then spawns.
            for (int n = Fx.Extra(entry.Value, total); n > 0; n--) __result.Add(entry.Key);
        }
    }
}

// ---- harvest -------------------------------------------------------------------

/// <summary>
/// Gefjon adds to cultivated crops and Idunn to wild food picked by the wearer, together with any
/// harvest honour of the picking player.
/// </summary>
[HarmonyPatch(typeof(Pickable), "RPC_Pick")]
public static class Pickable_RPC_Pick_Gefjon
{
    private static void Prefix(Pickable __instance, long sender, ref int bonus)
    {
        long who = RelicClient.PlayerIdOfPeer(sender);
        bool crop = RelicClassifiers.IsCultivatedCrop(__instance);
        float reward = 0f;
        if (crop && RelicClient.HasEquipped(who, "Gefjon")) reward += Fx.V("GefjonCropYieldBonus");
        if (!crop && RelicClassifiers.IsFood(__instance) && RelicClient.HasEquipped(who, "Idunn"))
            reward += Fx.V("IdunnWildFoodYieldBonus");

        reward += MoshpitHonours.Yield(who, crop
            ? MoshpitHonours.Harvest.Herbalist : MoshpitHonours.Harvest.Forager);
        // Max(1, ...) gives a pickable with amount zero a base of one for the roll.
        if (reward > 0f) bonus += Fx.Extra(Mathf.Max(1, __instance.m_amount), reward);
    }
}

// ---- material saving ------------------------------------------------------------

/// <summary>
/// State and logic for Gefjon's seed preservation and Frigg's construction and crafting savings,
/// applied after the local player's resources have been consumed. Construction savings are recorded
/// on the placed piece so that destroying it does not refund them a second time.
/// </summary>
internal static class Materials
{
    public static bool Placing;
    public static Piece Placed;               // settled by Piece.SetCreator during the placement
    public static Piece PendingPiece;         // the piece just placed, consumed on the next call
    public static bool Crafting;              // set while the crafting UI crafts

    // Amount a requirement costs at a quality level.
    public static int AmountOf(Piece.Requirement r, int qualityLevel)
    {
        // The game's own GetAmount is preferred; the fallback charges m_amount at quality 1 and
        // m_amountPerLevel for each level above it, so quality 3 with 4 per level costs 8.
        if (GetAmount != null)
        {
            try { return (int)GetAmount.Invoke(r, new object[] { qualityLevel }); }
            catch { /* fall through to the calculation below */ }
        }
        return qualityLevel > 1 ? (qualityLevel - 1) * r.m_amountPerLevel : r.m_amount;
    }

    public static void Give(Player p, Piece.Requirement r, int amount)
        => Give(p, r?.m_resItem, amount);

    /// <summary>Gives items in stacks; what does not fit is dropped at the player's feet.</summary>
    public static void Give(Player p, ItemDrop prefab, int amount)
    {
        if (p == null || prefab == null || amount <= 0) return;
        // Max(1, ...) keeps the loop finishing when a prefab reports a stack size of zero.
        int stack = Mathf.Max(1, prefab.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData copy = prefab.m_itemData.Clone();
            copy.m_dropPrefab = prefab.gameObject;
            copy.m_stack = Mathf.Min(stack, amount);
            amount -= copy.m_stack;
            if (!p.GetInventory().AddItem(copy))
                ItemDrop.DropItem(copy, copy.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
        }
    }

    public static void AfterConsume(Player p, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
    {
        if (requirements == null || p == null || p != Player.m_localPlayer) return;

        // The requirement array is matched by reference, so only the ConsumeResources call for the
        // piece just placed takes this branch; both markers are cleared first so a later call
        // cannot reuse them.
        if (PendingPiece != null && requirements == PendingPiece.m_resources)
        {
            Piece placed = Placed;
            bool plant = PendingPiece.GetComponent<Plant>() != null;
            PendingPiece = null;
            Placed = null;

            if (plant)
            {
                // With Gefjon a planted seed may be given back.
                if (RelicClient.LocalEquipped("Gefjon") && UnityEngine.Random.value < Fx.V("GefjonSeedPreservationChance"))
                    foreach (Piece.Requirement r in requirements)
                        Give(p, r, AmountOf(r, qualityLevel) * Mathf.Max(1, multiplier));
                // A planted seed never also gets Frigg's construction saving.
                return;
            }

            if (!RelicClient.LocalEquipped("Frigg")) return;
            System.Text.StringBuilder record = new();
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement r = requirements[i];
                int saved = Fx.Extra(AmountOf(r, qualityLevel) * Mathf.Max(1, multiplier), Fx.V("FriggConstructionMaterialSaving"));
                if (saved <= 0) continue;
                Give(p, r, saved);
                if (record.Length > 0) record.Append(',');
                // The record lists requirement index and amount given back, for example "0:2,2:1",
                // and is parsed by Piece.DropResources.
                record.Append(i).Append(':').Append(saved);
            }
            // Breaking the piece reads this back so the saved materials are not refunded again.
            if (record.Length > 0 && placed != null && placed.GetComponent<ZNetView>() is ZNetView nview
                && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(SavedKey, record.ToString());
            return;
        }

        // Crafting savings are not recorded anywhere, because crafted items do not refund
        // materials through DropResources.
        if (Crafting && RelicClient.LocalEquipped("Frigg"))
            foreach (Piece.Requirement r in requirements)
                Give(p, r, Fx.Extra(AmountOf(r, qualityLevel) * Mathf.Max(1, multiplier), Fx.V("FriggCraftingMaterialSaving")));
    }

    public static readonly int SavedKey = "cw_frigg_saved".GetStableHashCode();

    private static readonly System.Reflection.MethodInfo GetAmount =
        AccessTools.Method(typeof(Piece.Requirement), "GetAmount");
}

/// <summary>Brackets a placement and remembers the placed piece when it succeeded.</summary>
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class Player_TryPlacePiece_Materials
{
    /// <summary>
    /// Priority.Last sets the flag as close to the original call as possible, so SetCreator during
    /// this placement is the one recorded.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix() { Materials.Placing = true; Materials.Placed = null; }

    /// <summary>
    /// Only a successful placement leaves a pending piece for AfterConsume.
    /// </summary>
    private static void Postfix(Piece piece, bool __result)
        => Materials.PendingPiece = __result ? piece : null;

    /// <summary>
    /// Placing is cleared in the Finalizer so an exception cannot leave later SetCreator calls
    /// recorded as placements.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    { Materials.Placing = false; return __exception; }
}

/// <summary>Records the piece created during a placement.</summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
public static class Piece_SetCreator_Materials
{
    private static void Postfix(Piece __instance)
    {
        if (Materials.Placing) Materials.Placed = __instance;
    }
}

/// <summary>Marks crafting for the duration of the crafting call.</summary>
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
public static class InventoryGui_DoCrafting_Materials
{
    private static void Prefix() => Materials.Crafting = true;
    /// <summary>
    /// Cleared in the Finalizer for the same reason as Placing.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    { Materials.Crafting = false; return __exception; }
}

[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
public static class Player_ConsumeResources_Materials
{
    private static void Postfix(Player __instance,
        Piece.Requirement[] requirements, int qualityLevel, int multiplier)
    {
        // A failure here is logged and swallowed so the resources consumed by the game are not
        // affected.
        try { Materials.AfterConsume(__instance, requirements, qualityLevel, multiplier); }
        catch (Exception e) { Log.Debug($"Relic material saving failed: {e.Message}"); }
    }
}

/// <summary>
/// A destroyed piece drops its resources less the construction materials Frigg already gave back.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
public static class Piece_DropResources_Frigg
{
    private static readonly System.Reflection.MethodInfo CloneM =
        typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static void Prefix(Piece __instance)
    {
        ZNetView nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || __instance.m_resources == null) return;
        // A piece without a record drops its resources unchanged.
        string record = nview.GetZDO().GetString(Materials.SavedKey, "");
        if (string.IsNullOrEmpty(record)) return;

        // Copies, so the original requirement objects are never changed.
        Piece.Requirement[] reduced = new Piece.Requirement[__instance.m_resources.Length];
        for (int i = 0; i < reduced.Length; i++)
            reduced[i] = (Piece.Requirement)CloneM.Invoke(__instance.m_resources[i], null);
        foreach (string entry in record.Split(','))
        {
            string[] parts = entry.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out int index)
                && int.TryParse(parts[1], out int amount) && index >= 0 && index < reduced.Length)
                reduced[index].m_amount = Mathf.Max(0, reduced[index].m_amount - amount);
        }
        // The copies replace the array on this instance before the original DropResources reads
        // it.
        __instance.m_resources = reduced;
    }
}

/// <summary>
/// Frigg extends the local player's build range while the placement ghost is updated; the
/// original range is restored afterwards.
/// </summary>
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
public static class Player_UpdatePlacementGhost_Frigg
{
    private static void Prefix(Player __instance, out float __state)
    {
        __state = __instance.m_maxPlaceDistance;
        if (__instance == Player.m_localPlayer && RelicClient.LocalEquipped("Frigg"))
            __instance.m_maxPlaceDistance *= 1f + Fx.V("FriggBuildRangeBonus");
    }

    /// <summary>
    /// The Finalizer restores the range even if the ghost update throws, so the bonus never
    /// compounds across frames.
    /// </summary>
    private static Exception Finalizer(Exception __exception, Player __instance, float __state)
    { __instance.m_maxPlaceDistance = __state; return __exception; }
}

// ---- trade ------------------------------------------------------------------------

/// <summary>Njord lowers the prices of trader items.</summary>
[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
public static class Trader_GetAvailableItems_Njord
{
    private static readonly System.Reflection.MethodInfo CloneM =
        typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    private static void Postfix(ref List<Trader.TradeItem> __result)
    {
        if (__result == null || !RelicClient.LocalEquipped("Njord")) return;
        float factor = 1f - Mathf.Clamp01(Fx.V("NjordMerchantBuyDiscount"));
        // Copies keep the trader's own entries unchanged.
        List<Trader.TradeItem> cheaper = new(__result.Count);
        foreach (Trader.TradeItem item in __result)
        {
            Trader.TradeItem copy = (Trader.TradeItem)CloneM.Invoke(item, null);
            // Every price stays at least 1. Example: price 10 with a 0.15 discount gives 8.5,
            // which RoundToInt rounds to 8.
            copy.m_price = Mathf.Max(1, Mathf.RoundToInt(item.m_price * factor));
            cheaper.Add(copy);
        }
        // The trader's list is replaced by copies, so the discount is applied afresh on every call
        // and never compounds.
        __result = cheaper;
    }
}

/// <summary>
/// Njord and the trader-sell honour add coins to a sale: the sold value is noted before selling,
/// and the bonus is given once the player's coins have gone up.
/// </summary>
[HarmonyPatch(typeof(StoreGui), "SellItem")]
public static class StoreGui_SellItem_Njord
{
    private static readonly System.Reflection.MethodInfo Sellable =
        AccessTools.Method(typeof(StoreGui), "GetSellableItem");
    private static readonly System.Reflection.MethodInfo Coins =
        AccessTools.Method(typeof(StoreGui), "GetPlayerCoins");
    private static readonly System.Reflection.FieldInfo CoinPrefab =
        AccessTools.Field(typeof(StoreGui), "m_coinPrefab");

    internal static float Share()
    {
        float share = RelicClient.LocalEquipped("Njord") ? Fx.V("NjordMerchantSellBonus") : 0f;
        Player local = Player.m_localPlayer;
        if (local != null) share += MoshpitHonours.Total(local.GetPlayerID(), HonourBuff.TraderSell);
        return share;
    }

    private static void Prefix(StoreGui __instance, out int[] __state)
    {
        __state = null;
        if (Share() <= 0f) return;
        if (Sellable?.Invoke(__instance, null) is not ItemDrop.ItemData item) return;
        int value = item.m_shared.m_value * item.m_stack;
        if (value <= 0) return;
        // The state holds the stack's base value and the coin count before the sale; null means no
        // bonus is due.
        __state = new[] { value, (int)Coins.Invoke(__instance, null) };
    }

    private static void Postfix(StoreGui __instance, int[] __state)
    {
        // The bonus is only paid when the coins went up, that is, when the sale went through.
        if (__state == null || (int)Coins.Invoke(__instance, null) <= __state[1]) return;
        // Example: a sale worth 30 with a 0.25 share pays 7 extra coins, rounded down.
        int bonus = Mathf.FloorToInt(__state[0] * Share());
        ItemDrop prefab = CoinPrefab?.GetValue(__instance) as ItemDrop;
        Materials.Give(Player.m_localPlayer, prefab, bonus);
    }
}

// ---- sailing --------------------------------------------------------------------------

/// <summary>Njord raises the sail force of the ship the local player controls.</summary>
[HarmonyPatch(typeof(Ship), "GetSailForce")]
public static class Ship_GetSailForce_Njord
{
    private static void Postfix(Ship __instance, ref Vector3 __result)
    {
        Player local = Player.m_localPlayer;
        if (local == null || local.GetControlledShip() != __instance || !RelicClient.LocalEquipped("Njord")) return;
        __result *= 1f + Fx.V("NjordSailingSpeedBonus");
    }
}
