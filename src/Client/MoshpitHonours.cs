using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client;

/// <summary>
/// Reads what the moshpit milestones reward, and keeps the status effect that carries those rewards on the local player.
/// </summary>
public static class MoshpitHonours
{
    /// <summary>
    /// Kept per thread, so a flag set on one thread is never seen on another.
    /// </summary>
    [ThreadStatic] internal static bool MeleeSwing;

    static SE_Honours _template;

    /// <summary>WOOD is the items an axe chops -- raw and milled and the wood the better axes give.</summary>
    static readonly HashSet<string> WoodItems = new(StringComparer.Ordinal)
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
    };
    /// <summary>
    /// Item names are compared exactly, case included.
    /// </summary>
    static readonly HashSet<string> StoneItems = new(StringComparer.Ordinal) { "Stone", "BlackMarble", "Grausten", "Obsidian" };
    static readonly HashSet<string> OreItems = new(StringComparer.Ordinal)
    {
        "CopperOre", "TinOre", "IronOre", "IronScrap", "CopperScrap", "SilverOre",
        "BlackMetalScrap", "FlametalOre", "FlametalOreNew",
    };

    /// <summary>
    /// Other is the first value, so a default Harvest is Other.
    /// </summary>
    public enum Harvest { Other, Wood, Stone, Ore, Crop_placeholder_removed, Herbalist, Forager }

    /// <summary>The milestones a player holds, read from the synced mask (bit i is step i); none while the honours are off.</summary>
    static IEnumerable<Milestone> Held(long playerId)
    {
        HonourRules rules = ClanClient.Instance.Honours;
        int mask = rules.Enabled ? ClanClient.Instance.HonourMask(playerId) : 0;
        if (mask == 0) yield break;
        foreach (Milestone m in rules.Climb)
        {
            int order = MoshpitMilestones.Order(m.Key);
            if (order < MoshpitMilestones.Steps.Length && (mask & (1 << order)) != 0) yield return m;
        }
    }

    /// <summary>Everything a player's milestones grant of one buff, added up; 0 with none.</summary>
    public static float Total(long playerId, HonourBuff buff)
        => Held(playerId).SelectMany(m => m.Rewards).Where(r => r.Buff == buff).Sum(r => r.Amount);

    /// <summary>The rewards of the named milestones, one total per buff, combat buffs first.</summary>
    public static IEnumerable<KeyValuePair<HonourBuff, float>> Totals(IEnumerable<string> milestones, HonourRules rules)
    {
        var held = new HashSet<string>(milestones ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        return rules.Climb.Where(m => held.Contains(m.Key)).SelectMany(m => m.Rewards)
            .GroupBy(r => r.Buff).OrderBy(g => g.Key)
            .Select(g => new KeyValuePair<HonourBuff, float>(g.Key, g.Sum(r => r.Amount)));
    }

    /// <summary>True while the combat rewards are off for this player: during their own moshpit battle.</summary>
    public static bool CombatOff(Player player) => MoshpitBattles.FightOf(player) != null;

    /// <summary>A combat buff in force on this player, 0 during their own battle. Keeps the honours effect on the local player.</summary>
    public static float Combat(Player player, HonourBuff buff)
    {
        if (player == null) return 0f;
        if (player == Player.m_localPlayer) Keep(player);
        return CombatOff(player) ? 0f : Total(Compat.GetPlayerId(player), buff);
    }

    /// <summary>True when a player holds any milestone, so their gathering may be bonused.</summary>
    public static bool Earned(long playerId) => playerId != 0 && Held(playerId).Any();

    /// <summary>The player behind a hit, 0 when it was no player.</summary>
    public static long PlayerOf(HitData hit) => hit != null && hit.GetAttacker() is Player p ? Compat.GetPlayerId(p) : 0;

    /// <summary>What kind of harvest a dropped item is, by its prefab name.</summary>
    public static Harvest KindOf(GameObject drop) => drop == null ? Harvest.Other : KindOf(drop.name);

    public static Harvest KindOf(string item)
    {
        if (item == null) return Harvest.Other;
        if (WoodItems.Contains(item)) return Harvest.Wood;
        if (StoneItems.Contains(item)) return Harvest.Stone;
        return OreItems.Contains(item) ? Harvest.Ore : Harvest.Other;
    }

    /// <summary>The extra yield a player's honours give on a harvest: its own buff plus the yield from all gathering.</summary>
    public static float Yield(long playerId, Harvest kind)
    {
        if (playerId == 0) return 0f;
        float own = 0f;
        switch (kind)
        {
            case Harvest.Wood: own = Total(playerId, HonourBuff.WoodYield); break;
            case Harvest.Stone: own = Total(playerId, HonourBuff.StoneYield); break;
            case Harvest.Ore: own = Total(playerId, HonourBuff.OreYield); break;
            case Harvest.Herbalist: own = Total(playerId, HonourBuff.FarmingYield); break;
        }
        return own + Total(playerId, HonourBuff.GatheringYield);
    }

    /// <summary>The lines for the Compendium's Active effects, or an empty string when the player holds no honours.</summary>
    public static string ActiveEffectsBlock(Player player)
    {
        if (player == null) return "";
        long id = Compat.GetPlayerId(player);
        List<Milestone> held = Held(id).ToList();
        if (held.Count == 0) return "";
        bool off = CombatOff(player);
        var block = new StringBuilder();
        block.Append("<color=orange>").Append(LocalizationRuntime.Render(held[held.Count - 1].Name)).Append("</color>\n");
        foreach (KeyValuePair<HonourBuff, float> total in Totals(held.Select(m => m.Key), ClanClient.Instance.Honours))
        {
            if (off && MoshpitMilestones.IsCombat(total.Key)) continue;
            block.Append(LocalizationRuntime.Render(MoshpitMilestones.Line(total.Key, total.Value))).Append('\n');
        }
        return block.ToString();
    }

    /// <summary>Puts the honours effect on the local player while they hold a milestone, and takes it off when they hold none.</summary>
    static void Keep(Player player)
    {
        SEMan sem = player.GetSEMan();
        if (sem == null) return;
        bool earned = Earned(Compat.GetPlayerId(player));
        if (_template == null)
        {
            if (!earned) return;
            _template = ScriptableObject.CreateInstance<SE_Honours>();
            _template.name = "SE_ClanWarsHonours";
            _template.m_name = "Moshpit honours";
            _template.m_icon = ClanArt.LoadSprite("ui/milestones/pit_fighter.png");
        }
        StatusEffect worn = sem.GetStatusEffect(_template.NameHash());
        if (earned && worn == null) sem.AddStatusEffect(_template);
        else if (!earned && worn != null) sem.RemoveStatusEffect(worn, true);
    }

    /// <summary>Nothing to keep after leaving the world: the effect comes off and its template goes.</summary>
    public static void Forget()
    {
        MeleeSwing = false;
        if (_template == null) return;
        Player player = Player.m_localPlayer;
        StatusEffect worn = player != null ? player.GetSEMan()?.GetStatusEffect(_template.NameHash()) : null;
        if (worn != null) player.GetSEMan().RemoveStatusEffect(worn, true);
        UnityEngine.Object.Destroy(_template);
        _template = null;
    }
}

/// <summary>
/// The moshpit honours worn by the local player: the combat rewards no patch applies elsewhere, and the carry weight.
/// Amounts are read live, so they follow the synced honours and go quiet during the player's own battle.
/// </summary>
public class SE_Honours : StatusEffect
{
    float Buff(HonourBuff buff) => m_character is Player p ? MoshpitHonours.Combat(p, buff) : 0f;

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        base.ModifyAttack(skill, ref hitData);
        // Only hits made inside a melee or area swing count as melee.
        float bonus = MoshpitHonours.MeleeSwing ? Buff(HonourBuff.MeleeDamage) : 0f;
        if (bonus != 0f) hitData.ApplyModifier(1f + bonus);
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        base.ModifyStaminaRegen(ref staminaRegen);
        staminaRegen *= 1f + Buff(HonourBuff.StaminaRegen);
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        base.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        staminaUse -= baseStaminaUse * Buff(HonourBuff.AttackStamina);
    }

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        base.ModifySpeed(baseSpeed, ref speed, character, dir);
        speed += baseSpeed * Buff(HonourBuff.MoveSpeed);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        base.ModifyMaxCarryWeight(baseLimit, ref limit);
        // Carry weight is an economy reward, so it stays on during battles.
        if (m_character is Player p) limit += MoshpitHonours.Total(Compat.GetPlayerId(p), HonourBuff.CarryWeight);
    }
}
