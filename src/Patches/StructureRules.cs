/*
 * Decides whether a hit on a structure piece may land, and how hard. The local damage prefix first
 * rewrites the hit's attacker and type for ram blows, clan fire and summons, then asks Evaluate;
 * on a refusal it stops the game's method and tells the local attacker why. The RPC prefix
 * evaluates again on the receiving side, sets the piece alight for fire arrows and scales the hit
 * by the returned multiplier. The aoe patch brackets each ram blow, so the operator is on the
 * stack while the damage call runs.
 */
using System;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // The one decision for a damaged structure piece, shared by the local damage call and the
    // damage RPC.
    public static class StructureRules
    {
        // Returns the verdict and the damage multiplier to apply; the hit itself is left alone.
        public static Verdict Evaluate(WearNTear wear, HitData hit, out float multiplier)
        {
            multiplier = 1f;
            if (wear == null || hit == null) return Verdict.Allowed;

            // A locked chest is checked before the claim lookup, so it holds even outside any
            // claim or outpost.
            if (ChestLock.Unbreakable(wear,
                    Compat.GetPlayerId(hit.GetAttacker() as Player)))
                return Verdict.Protected;

            ClanClient client = ClanClient.Instance;
            Vector3 point = wear.transform.position;

            SyncClaim claim = client.ClaimAt(point, 0f);
            SyncOutpost outpost = claim == null ? client.OutpostAt(point, 0f) : null;
            if (claim == null && outpost == null) return Verdict.Allowed;

            // Summoned and tamed creatures never damage protected structures.
            if (hit.m_hitType == StructureSummons.SummonHit || StructureSummons.IsSummon(hit.GetAttacker()))
                return Verdict.Protected;

            // For a claim the raid is looked up by the ward's user and id, for an outpost by the
            // flag's; both values feed ActiveRaidOnWard below.
            string clanId = claim != null ? claim.clanId : outpost.clanId;
            long ward = claim != null ? claim.wardUser : outpost.flagUser;
            uint wardId = claim != null ? claim.wardId : outpost.flagId;
            // The game's own structural damage is not a player's weapon.
            if (hit.m_hitType == HitData.HitType.Structural) return Verdict.Allowed;
            // Unattributed environmental damage (water, freezing, world edge, or an undefined hit
            // on a ship) is let through before the shield check, so even a shielded camp still
            // takes it.
            if (Environmental(wear, hit)) return Verdict.Allowed;

            if (RaidShield.Protects(point)) return Verdict.Protected;

            Character cAttacker = hit.GetAttacker();
            Player attacker = cAttacker as Player;
            // Creatures are not held back.
            if (cAttacker != null && attacker == null) return Verdict.Allowed;

            if (attacker == null)
                return Verdict.Protected;

            string attackerClan = attacker != null ? client.ClanIdOf(Compat.GetPlayerId(attacker)) : null;
            SyncRaid raid = client.ActiveRaidOnWard(ward, wardId);
            bool anchor = claim != null ? ClanWard.Is(wear.gameObject) : ClanOutpostFlag.Is(wear.gameObject);
            // Your own clan's pieces: all of them, except the anchor while it is under raid.
            if (attacker != null && attackerClan == clanId)
            {
                // Example: a member who hits their own ward while a raid on it is active is
                // refused, but hitting any other piece, or the ward with no raid, is allowed.
                if (anchor && raid != null)
                    return Verdict.Protected;
                return Verdict.Allowed;
            }

            if (attacker != null && client.Rules.peacefulClansEnabled)
            {
                bool defenderInWar = client.IsClanWarbound(clanId);
                // With peaceful clans enabled, a defending clan that is not at war, or an attacker
                // flagged peaceful, blocks the hit outright.
                if (!defenderInWar || client.IsPeaceful(Compat.GetPlayerId(attacker)))
                    return Verdict.Protected;
            }

            // From here on, damage is possible only for the clan running the active raid on this
            // very ward.
            if (raid == null) return Verdict.Protected;
            if (attacker != null && attackerClan != raid.attackerClan) return Verdict.Protected;
            // A piece carrying a PrivateArea that is not the claim's anchor stays protected even
            // during the raid.
            if (wear.GetComponent<PrivateArea>() != null && !anchor) return Verdict.Protected;

            SyncConfig cfg = client.Rules;
            AttackKind kind = AttackClassifier.Of(hit, attacker, cfg);
            // Example: if the rules give FireArrow against Stone 0.5 and furnitureMultiplier is
            // 0.5, a stone furniture piece hit by a fire arrow ends at 0.25.
            multiplier = cfg.Damage(kind, MaterialClassifier.Of(wear, cfg));
            if (MaterialClassifier.IsFurniture(wear)) multiplier *= cfg.furnitureMultiplier;
            // A zero, negative or NaN multiplier turns into a refusal; the negated comparison is
            // what catches NaN.
            if (!(multiplier > 0f)) return Verdict.Protected;
            return Verdict.Allowed;
        }

        private static bool Environmental(WearNTear wear, HitData hit)
        {
            if (!hit.m_attacker.IsNone()) return false;
            switch (hit.m_hitType)
            {
                case HitData.HitType.Undefined:
                    return wear.GetComponent<Ship>() != null;
                case HitData.HitType.Drowning:
                case HitData.HitType.Freezing:
                case HitData.HitType.Water:
                case HitData.HitType.EdgeOfWorld:
                case HitData.HitType.AshlandsOcean:
                    return true;
                default:
                    return hit.m_hitType == HitData.HitType.AshlandsOcean + 1;
            }
        }

        public enum Verdict
        {
            Allowed,
            Protected,
        }
    }

    // Who the hit is for, resolved once at the root.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    public static class WearNTear_Damage_Patch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            // Inside a ram blow, the hit is credited to the operator and retyped so the classifier
            // sees a ram. The operator is null when nobody is attached.
            if (hit != null && AttackClassifier.InRamHit)
            {
                hit.SetAttacker(AttackClassifier.RamOperator);
                hit.m_hitType = AttackClassifier.BatteringRamHit;
            }
            // An unattributed hit that arrives while ClanFire holds an active attacker is credited
            // to that attacker.
            if (hit != null && hit.m_attacker.IsNone() && !ClanFire.ActiveAttacker.IsNone())
                hit.m_attacker = ClanFire.ActiveAttacker;
            if (hit != null && StructureSummons.IsSummon(hit.GetAttacker()))
                hit.m_hitType = StructureSummons.SummonHit;
            float mul;
            if (StructureRules.Evaluate(__instance, hit, out mul) == StructureRules.Verdict.Allowed) return true;

            // The hit is refused here, so tell the local attacker why.
            if (Player.m_localPlayer != null && hit != null && hit.GetAttacker() == Player.m_localPlayer)
            {
                Vector3 refusedAt = __instance.transform.position;
                // A chest lock reason takes precedence. Otherwise the shield message is shown,
                // then the first clan message when no claim covers the point, and the second when
                // one does.
                string text = ChestLock.WhyUnbreakable(__instance, Compat.GetPlayerId(Player.m_localPlayer));
                if (text == null)
                    text = LocalizationRuntime.ByKey(RaidShield.Protects(refusedAt)
                        ? "message.structurepatches.the_camp_is_shielded_nothing_on_it_can_be"
                        : ClanClient.Instance.ClaimAt(refusedAt, 0f) == null
                            ? "message.structurepatches.protected_by_its_clan_only_a_raid_on_this"
                            : "message.structurepatches.protected_by_its_clan_only_a_raid_on_this.1cf9c129");
                ClanUI.NotifyStructureProtected(text);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    public static class WearNTear_RPC_Damage_Patch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            float mul;
            // The verdict is computed again on the receiving side, and refused hits are dropped
            // before the game's handler runs.
            if (StructureRules.Evaluate(__instance, hit, out mul) != StructureRules.Verdict.Allowed) return false;

            // A fire arrow sets the piece alight.
            if (AttackClassifier.IsFireArrow(hit))
                ClanFire.Ignite(__instance, hit.m_point, ClanClient.Instance.Rules.fireSpreads, hit.m_attacker);

            // The multiplier is applied only when it differs from 1; for example, 0.25 scales the
            // hit's damage to a quarter.
            if (!Mathf.Approximately(mul, 1f)) hit.ApplyModifier(mul);
            return true;
        }
    }

    // The battering ram lands its blow through an aoe, and Aoe.OnHit overwrites the hit's
    // attacker, so the ram's operator is recorded around the aoe's hit.
    [HarmonyPatch(typeof(Aoe), "OnHit")]
    public static class Aoe_OnHit_Patch
    {
        private static void Prefix(Aoe __instance, out bool __state)
        {
            SiegeMachine machine = AttackClassifier.RamFor(__instance);
            __state = false;
            if (machine != null) {
                AttackClassifier.EnterRam(machine);
                __state = true;
            }
        }

        /// <summary>
        /// A finalizer runs even when OnHit throws, so every EnterRam is matched by a LeaveRam and
        /// no stale operator is left to be credited with later hits.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) AttackClassifier.LeaveRam();
            return __exception;
        }
    }
}
