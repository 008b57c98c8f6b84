/*
 * Client-side Harmony patches that decide whether one character may hurt another under clan rules
 * and scale player-versus-player damage. CombatRules.IsProtected checks in a fixed order:
 * battlefield ruling, moshpit ruling, the global clan PvP switch, tame rules, sanctuary and raid
 * shield, peaceful clans, then clan relation; the first that decides wins. The Damage, RPC_Damage
 * and projectile targeting patches all consult it. Character_RPC_Damage_Pvp sets thread-static
 * PvpDamage values for one RPC_Damage call, which the ApplyDamage, fire, poison, spirit and
 * stagger patches read before its Finalizer restores the previous values.
 */
using HarmonyLib;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Patches
{
    public static class CombatRules
    {
        /// <summary>
        /// Returns true when the hit must be blocked. Non-player victims go to TameWar.Shelters;
        /// for players a non-null verdict from ClanBattleField, then MoshpitBattles, overrides
        /// every clan rule below.
        /// </summary>
        public static bool IsProtected(Character victim, Character attacker)
        {
            var victimPlayer = victim as Player;
            var attackerPlayer = attacker as Player;
            if (victimPlayer == null) return TameWar.Shelters(victim, attacker, null);

            var roll = ClanBattleField.Judge(victimPlayer, attacker);
            if (roll != null) return roll.Value;

            var meeting = MoshpitBattles.Judge(victimPlayer, attacker);
            if (meeting != null) return meeting.Value;

            // With clan PvP off, on a server that runs clan wars, hits from any other player or
            // any clan creature are blocked; on a server without clan wars nothing is blocked
            // here.
            if (!ClanClient.Instance.Rules.clanPvpEnabled) return !ClanClient.Instance.ServerWithoutClanWars && ((attackerPlayer != null && victimPlayer != attackerPlayer) || TameWar.IsClanCreature(attacker));
            // Non-player attackers: clan creatures are blocked unless TameWar.MayFight allows
            // them, other tamed creatures are blocked when either side is covered by a sanctuary
            // or raid shield, and wild or null attackers are not blocked.
            if (attackerPlayer == null)
            {
                if (TameWar.IsClanCreature(attacker)) return !TameWar.MayFight(attacker, victimPlayer);
                return attacker != null && attacker.IsTamed() && (Sanctuary.Covers(victimPlayer) || Sanctuary.Covers(attacker) || RaidShield.Covers(victimPlayer) || RaidShield.Covers(attacker));
            }

            // Hitting oneself is never blocked.
            if (victimPlayer == attackerPlayer) return false;
            if (Sanctuary.Blocks(victimPlayer, attackerPlayer)) return true;
            if (RaidShield.Blocks(victimPlayer, attackerPlayer)) return true;
            var attackerId = Compat.GetPlayerId(attackerPlayer);
            var victimId = Compat.GetPlayerId(victimPlayer);
            // With either id still zero the clan rules below cannot apply, so the hit is allowed.
            if (attackerId == 0L || victimId == 0L) return false;

            // Under peaceful clans a hit is blocked if either side is not a combatant, e.g. a
            // combatant attacking a peaceful player.
            if (ClanClient.Instance.Rules.peacefulClansEnabled &&
                (!ClanClient.Instance.IsCombatant(attackerId) ||
                 !ClanClient.Instance.IsCombatant(victimId))) return true;
            // Clanmates are always protected, allies only when protectAllies is set, rivals and
            // unrelated players never.
            switch (ClanClient.Instance.RelationBetween(attackerId, victimId))
            {
                case Relation.SameClan: return true;
                case Relation.Ally: return ClanClient.Instance.Rules.protectAllies;
                case Relation.Rival: return false;
                default: return false;
            }
        }

        /// <summary>
        /// A pure buff ignores PvP, carries a status effect and deals no damage.
        /// </summary>
        public static bool IsPureBuff(HitData hit)
        {
            return hit != null && hit.m_ignorePVP && hit.m_statusEffectHash != 0 && !hit.m_damage.HaveDamage();
        }

        /// <summary>
        /// Pure buffs are never blocked on creatures, and on players only when a battlefield rules
        /// the pair protected with the victim on the roster and the attacker not, or a moshpit
        /// rules them protected while the victim is in a fight. Every other hit uses the
        /// two-argument rules.
        /// </summary>
        public static bool IsProtected(Character victim, Character attacker, HitData hit)
        {
            var victimPlayer = victim as Player;
            if (victimPlayer == null) return !IsPureBuff(hit) && TameWar.Shelters(victim, attacker, hit);
            if (!IsPureBuff(hit)) return IsProtected(victim, attacker);

            if (ClanBattleField.Judge(victimPlayer, attacker) == true && ClanBattleField.Rostered(victimPlayer) && !ClanBattleField.Rostered(attacker as Player)) return true;
            return MoshpitBattles.Judge(victimPlayer, attacker) == true && MoshpitBattles.FightOf(victimPlayer) != null;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_Damage_Patch
    {
        /// <summary>
        /// Value written into m_hitType for the local player's tamed-only weapon hits on their own
        /// clan's creatures.
        /// </summary>
        private const HitData.HitType TamedOnlyHit = (HitData.HitType)202;

        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;

            var attacker = hit.GetAttacker();
            // The hit type is rewritten before the protection check below runs.
            if (attacker == Player.m_localPlayer && TameWar.IsClanCreature(__instance) && TameWar.WrittenClan(__instance) == TameWar.MyClan())
            {
                var held = Player.m_localPlayer.GetCurrentWeapon();
                if (held != null && held.m_shared != null && held.m_shared.m_tamedOnly)
                    hit.m_hitType = TamedOnlyHit;
            }

            if (!CombatRules.IsProtected(__instance, attacker, hit)) return true;

            // All three Refuse handlers are called for the local player's own blocked attacks;
            // hits from others are dropped silently.
            if (attacker == Player.m_localPlayer)
            {
                MoshpitBattles.Refuse(__instance, attacker);
                Sanctuary.Refuse(__instance, attacker);
                RaidShield.Refuse(__instance, attacker);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Character_RPC_Damage_Patch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return true;
            var attacker = hit.GetAttacker();
            // Same ruling where the damage RPC arrives; returning false drops the hit there.
            return !CombatRules.IsProtected(__instance, attacker, hit);
        }
    }

    public static class PvpDamage
    {
        /// <summary>
        /// ThreadStatic values for the RPC_Damage call in progress on this thread; Active is false
        /// when the multiplier is about 1, so downstream patches leave damage alone.
        /// </summary>
        [System.ThreadStatic] internal static bool Active;
        [System.ThreadStatic] internal static float Current;
        [System.ThreadStatic] internal static bool NoStagger;

        internal static bool IsBowShot(HitData hit)
        {
            return hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows;
        }

        internal static bool IsMagic(HitData hit)
        {
            return hit.m_skill == Skills.SkillType.BloodMagic || hit.m_skill == Skills.SkillType.ElementalMagic;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class Character_RPC_Damage_Pvp
    {
        /// <summary>
        /// Player-versus-player multiplier: bow or crossbow skill uses the bow value, blood or
        /// elemental magic the magic value, anything else the general value, then scaled by the
        /// attacker's PlayerDamage honour, e.g. 1.2 with 0.25 gives 1.5. Other hits use
        /// SeasonRewards.Multiplier instead. Prior values go into __state for the Finalizer.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out (bool, float, bool) __state)
        {
            __state = (PvpDamage.Active, PvpDamage.Current, PvpDamage.NoStagger);
            var attacker = hit?.GetAttacker();
            var playerOnPlayer = __instance is Player && attacker is Player && attacker != __instance;
            var isBowShot = playerOnPlayer && PvpDamage.IsBowShot(hit);
            var isMagic = playerOnPlayer && !isBowShot && PvpDamage.IsMagic(hit);
            var rules = ClanClient.Instance.Rules;
            var multiplier = isBowShot ? rules.pvpBowDamageMultiplier : isMagic ? rules.pvpMagicDamageMultiplier : rules.pvpDamageMultiplier;
            if (playerOnPlayer)
            {
                multiplier = multiplier * (1f + MoshpitHonours.Combat((Player)attacker, HonourBuff.PlayerDamage));
            }
            else
            {
                multiplier = SeasonRewards.Multiplier(__instance, attacker);
            }

            // Multipliers within float tolerance of 1 leave Active false and Current at exactly 1.
            PvpDamage.Active = !Mathf.Approximately(multiplier, 1f);
            PvpDamage.Current = PvpDamage.Active ? multiplier : 1f;
            // Player bow or crossbow hits zero the hit's stagger multiplier, and NoStagger makes
            // AddStaggerDamage report false.
            PvpDamage.NoStagger = isBowShot;
            if (isBowShot) hit.m_staggerMultiplier = 0;
        }

        /// <summary>
        /// Restores the saved values whether RPC_Damage finished or threw; returning __exception
        /// lets Harmony rethrow it unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception, (bool, float, bool) __state)
        {
            PvpDamage.Active = __state.Item1;
            PvpDamage.Current = __state.Item2;
            PvpDamage.NoStagger = __state.Item3;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    public static class Character_AddStaggerDamage_Pvp
    {
        private static bool Prefix(ref bool __result)
        {
            if (!PvpDamage.NoStagger) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Character_ApplyDamage_Pvp
    {
        private static void Prefix(HitData hit)
        {
            // ApplyModifier scales every damage type of the hit by Current before the original
            // applies it.
            if (PvpDamage.Active && hit != null) hit.ApplyModifier(PvpDamage.Current);
        }
    }

    [HarmonyPatch(typeof(Character), "AddFireDamage")]
    public static class Character_AddFireDamage_Pvp
    {
        /// <summary>
        /// Fire, poison and spirit damage added during the call are scaled by the same multiplier.
        /// </summary>
        private static void Prefix(ref float damage) { if (PvpDamage.Active) damage *= PvpDamage.Current; }
    }

    [HarmonyPatch(typeof(Character), "AddPoisonDamage")]
    public static class Character_AddPoisonDamage_Pvp
    {
        private static void Prefix(ref float damage) { if (PvpDamage.Active) damage *= PvpDamage.Current; }
    }

    [HarmonyPatch(typeof(Character), "AddSpiritDamage")]
    public static class Character_AddSpiritDamage_Pvp
    {
        private static void Prefix(ref float damage) { if (PvpDamage.Active) damage *= PvpDamage.Current; }
    }

    [HarmonyPatch(typeof(Player), "IsPVPEnabled")]
    public static class Player_IsPVPEnabled_Patch
    {
        /// <summary>
        /// Players in a moshpit fight, or on a battlefield where they can fight, always report PvP
        /// on. Otherwise, on clan-wars servers, it is off when clan PvP is disabled and, under
        /// peaceful clans, on only for combatants or players whose id is still zero.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (MoshpitBattles.FightOf(__instance) != null || ClanBattleField.CanFight(__instance)) { __result = true; return; }

            var client = ClanClient.Instance;
            if (client.ServerWithoutClanWars) return;

            var rules = client.Rules;
            var playerId = Compat.GetPlayerId(__instance);
            __result = rules.clanPvpEnabled && (!rules.peacefulClansEnabled || playerId == 0L || client.IsCombatant(playerId));
        }
    }

    [HarmonyPatch(typeof(Player), "SetPVP")]
    public static class Player_SetPVP_PeaceStatus_Patch
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, bool> PvpF = ClanBattleField.FieldOf<Player, bool>("m_pvp");

        /// <summary>
        /// Replaces the requested value with what the rules allow, then writes m_pvp and the ZDO
        /// directly and skips the original. An unchanged value or an invalid network view changes
        /// nothing; if the field reference is null the original runs with the adjusted value.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool enabled)
        {
            var client = ClanClient.Instance;
            if (client.ServerWithoutClanWars) return true;

            var rules = client.Rules;
            var playerId = Compat.GetPlayerId(__instance);
            if (!rules.clanPvpEnabled) enabled = false;
            else if (rules.peacefulClansEnabled && playerId != 0L) enabled = client.IsCombatant(playerId);
            if (PvpF == null) return true;
            if (PvpF(__instance) == enabled) return false;

            var nview = Compat.GetNView(__instance);
            if (nview == null || !nview.IsValid()) return false;
            PvpF(__instance) = enabled;
            nview.GetZDO().Set(ZDOVars.s_pvp, enabled);
            return false;
        }
    }

    [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
    public static class Projectile_IsValidTarget_Patch
    {
        /// <summary>
        /// m_owner is read by reflection; if the lookup fails OwnerF is null and no target is
        /// rejected.
        /// </summary>
        private static readonly System.Reflection.FieldInfo OwnerF = AccessTools.Field(typeof(Projectile), "m_owner");

        private static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
        {
            // Only narrows targeting: targets the game already rejected stay rejected,
            // non-character or ownerless targets are left alone, and a protected pair makes the
            // projectile ignore the victim.
            if (!__result) return;

            var victim = destr as Character;
            if (victim == null) return;

            var attacker = OwnerF?.GetValue(__instance) as Character;
            if (attacker == null) return;

            if (CombatRules.IsProtected(victim, attacker)) __result = false;
        }
    }
}
