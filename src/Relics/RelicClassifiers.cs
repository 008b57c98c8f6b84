using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics;

/// <summary>
/// Sorts fighters and the things they hit, using only the game's own data:
/// what the component is, and what resists a blow.
/// </summary>
public static class RelicClassifiers
{
    /// <summary>
    /// The slots are private game fields read by name through reflection, so each FieldInfo may be
    /// null when the name does not exist; every read below goes through a null check.
    /// </summary>
    private static readonly FieldInfo HelmetF = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
    private static readonly FieldInfo ChestF = AccessTools.Field(typeof(Humanoid), "m_chestItem");
    private static readonly FieldInfo LegsF = AccessTools.Field(typeof(Humanoid), "m_legItem");
    private static readonly FieldInfo ShoulderF = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
    private static readonly FieldInfo RightF = AccessTools.Field(typeof(Humanoid), "m_rightItem");

    /// <summary>The weapon a player is hitting with.</summary>
    public static ItemDrop.ItemData RightItem(Humanoid h)
    {
        if (h == null) { return null; }
        return RightF?.GetValue(h) as ItemDrop.ItemData;
    }

    /// <summary>
    /// A fighter's armour class, decided by the weight of the armour worn.
    /// </summary>
    public static ArmorClass ArmorOf(Humanoid h)
    {
        // With no fighter there is no armour to weigh, so the lighter class is the default.
        if (h == null) { return ArmorClass.Light; }
        // The threshold is inclusive: at a threshold of 30, armour weighing exactly 30 already
        // counts as heavy.
        return ArmorWeight(h) >= RelicConfig.Value("HeavyArmorWeightThreshold")
            ? ArmorClass.Heavy
            : ArmorClass.Light;
    }

    /// <summary>The combined weight of the armour pieces a fighter is wearing.</summary>
    public static float ArmorWeight(Humanoid h)
    {
        float weight = 0f;
        // Only the four armour slots count; the weapon in the right hand never adds to the weight.
        FieldInfo[] slots = { HelmetF, ChestF, LegsF, ShoulderF };
        foreach (FieldInfo field in slots)
        {
            if (field?.GetValue(h) is ItemDrop.ItemData item && item.m_shared != null)
            {
                // A negative item weight is counted as zero, so one odd piece cannot pull the
                // total under the threshold.
                weight += Mathf.Max(0f, item.m_shared.m_weight);
            }
        }
        return weight;
    }

    // ------------------------------------------------------------------ //
    //  What a hit was made of                                            //
    // ------------------------------------------------------------------ //

    /// <summary>Felled standing timber — a tree, or what one falls into.</summary>
    public static bool IsForestry(Component target)
    {
        if (target == null) { return false; }
        // A tree counts in every form it can be struck in: standing, as a fallen log, or as a
        // destructible marked as a tree.
        if (target is TreeBase || target is TreeLog) { return true; }
        return target is Destructible d && d.m_destructibleType == DestructibleType.Tree;
    }

    /// <summary>
    /// Rock won with a pickaxe — a vein, not a tree or a built piece. Any other
    /// destructible counts only when a pickaxe can hurt it and an axe cannot.
    /// </summary>
    public static bool IsMineable(Component target)
    {
        if (target == null) { return false; }
        if (target is MineRock || target is MineRock5) { return true; }
        if (!(target is Destructible d)) { return false; }

        // A building is never a vein, however it happens to be made of stone.
        if (d.GetComponent<WearNTear>() != null || d.GetComponent<Piece>() != null) { return false; }
        // A tree-typed destructible is ruled out here, before the damage test, so it never counts
        // as a vein whatever its resistances are.
        if (d.m_destructibleType == DestructibleType.Tree) { return false; }

        // Both tests must hold. Rock that an axe can also hurt does not count, and neither does
        // anything a pickaxe cannot hurt.
        return d.m_damages.m_pickaxe != HitData.DamageModifier.Immune
            && d.m_damages.m_chop == HitData.DamageModifier.Immune;
    }

    /// <summary>
    /// A crop grown from something planted: the pickable is one of the grown
    /// prefabs of a <see cref="Plant"/>. The set of those names is gathered once
    /// from the scene's prefabs.
    /// </summary>
    public static bool IsCultivatedCrop(Pickable p)
    {
        if (p == null) { return false; }
        // An empty set is built again on the next call, so a lookup made before the scene has
        // loaded its prefabs is not cached for good.
        if (_grown == null || _grown.Count == 0)
        {
            _grown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    if (plant?.m_grownPrefabs == null) { continue; }
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown != null) { _grown.Add(grown.name); }
                    }
                }
            }
        }
        // The name is taken without the clone suffix of a spawned instance and compared ignoring
        // case, so it matches the prefab names gathered above.
        return _grown.Contains(Utils.GetPrefabName(p.gameObject));
    }
    private static HashSet<string> _grown;

    /// <summary>
    /// A pickable whose item is food — anything that gives health, stamina or
    /// eitr when eaten.
    /// </summary>
    public static bool IsFood(Pickable p)
    {
        ItemDrop drop = p?.m_itemPrefab != null ? p.m_itemPrefab.GetComponent<ItemDrop>() : null;
        ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
        // Any one of the three food values above zero is enough; an item with no item data is
        // never food.
        return shared != null && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
    }

    /// <summary>
    /// Whether the item is a cultivator: a tool whose build pieces include a
    /// <see cref="Plant"/>.
    /// </summary>
    public static bool IsCultivator(ItemDrop.ItemData item)
    {
        PieceTable table = item?.m_shared?.m_buildPieces;
        if (table?.m_pieces == null) { return false; }
        foreach (GameObject piece in table.m_pieces)
        {
            if (piece != null && piece.GetComponent<Plant>() != null) { return true; }
        }
        return false;
    }
}
