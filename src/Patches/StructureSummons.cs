/*
 * Tells summoned and tamed creatures apart from wild ones, so the structure rules can refuse their
 * hits. A creature spawned by a player, or by a creature that is itself a summon, gets a flag on
 * its ZDO through the spawn ability patch. IsSummon also counts any tame, while Spawned reads only
 * the flag.
 */
using ClanWars.Client;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Patches
{
    internal static class StructureSummons
    {
        internal const HitData.HitType SummonHit = (HitData.HitType)201;

        private static readonly int PlayerSpawned = "cw_player_spawned_creature".GetStableHashCode();

        internal static bool IsSummon(Character character)
        {
            if (character == null || character is Player) return false;
            if (character.IsTamed()) return true;
            ZNetView view = Compat.GetNView(character);
            return view != null && view.IsValid() && view.GetZDO().GetBool(PlayerSpawned, false);
        }

        internal static bool Spawned(Character character)
        {
            if (character == null || character is Player) return false;
            ZNetView view = Compat.GetNView(character);
            return view != null && view.IsValid() && view.GetZDO().GetBool(PlayerSpawned, false);
        }

        internal static void Mark(Character spawned, Character caster)
        {
            // Only the ZDO owner writes the flag; TameWar.SummonedBy is called whatever the
            // ownership.
            if (spawned == null || spawned is Player || (!(caster is Player) && !IsSummon(caster))) return;
            ZNetView view = Compat.GetNView(spawned);
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(PlayerSpawned, true);
            TameWar.SummonedBy(spawned, caster);
        }
    }

    // Marks creatures spawned by a player or by a player's summon.
    [HarmonyPatch(typeof(SpawnAbility), "SetupAoe")]
    internal static class SpawnAbility_SetupAoe_StructureOrigin
    {
        private static void Prefix(Character owner, Character ___m_owner)
        {
            // The spawned creature arrives as the owner argument, and the ability's caster as its
            // m_owner field.
            StructureSummons.Mark(owner, ___m_owner);
        }
    }
}
