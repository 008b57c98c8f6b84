using System;
using ClanWars.Client;
using ClanWars.Util;
using ClanWars.Model;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // A catapult's shot carries no owner of its own. Catapult.RPC_Shoot names
    // the peer that asked for the shot, so that peer's player is recorded per
    // machine and handed to the projectile when the machine releases.
    static class CatapultOrigin
    {
        // The catapult releasing on this thread, for the projectile's Setup
        // patch.
        [ThreadStatic]
        internal static Catapult Releasing;

        private sealed class Shot
        {
            internal ZDOID Player;
        }

        /// <summary>
        /// Weak keys mean a destroyed catapult's record goes with it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Catapult, Shot> Shots
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Catapult, Shot>();

        internal static void Record(Catapult machine, long sender)
        {
            long peer = ClanClient.Instance.PlayerIdOfPeer(sender);
            // A sender with no known player, or one not loaded, is recorded as ZDOID.None, so
            // Shooter yields null.
            Player p = peer != 0 ? Player.GetPlayer(peer) : null;
            // Each new request overwrites the machine's last requester.
            Shots.GetValue(machine, _ => new Shot()).Player =
                p != null ? p.GetZDOID() : ZDOID.None;
        }

        internal static Player Shooter()
        {
            if (Releasing == null || !Shots.TryGetValue(Releasing, out Shot s)
                || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject go = ZNetScene.instance.FindInstance(s.Player);
            return go != null ? go.GetComponent<Player>() : null;
        }
    }

    [HarmonyPatch(typeof(Catapult), "RPC_Shoot")]
    static class Catapult_RPC_Shoot_Origin
    {
        static void Prefix(Catapult __instance, long sender)
            => CatapultOrigin.Record(__instance, sender);
    }

    [HarmonyPatch(typeof(Catapult), "ShootProjectile")]
    static class Catapult_ShootProjectile_Origin
    {
        // ShootProjectile runs Projectile.Setup synchronously, so the shooter
        // read there belongs to this machine alone.
        static void Prefix(Catapult __instance, out Catapult __state)
        {
            // The previous value is saved and put back, so a nested release still restores the
            // outer one.
            __state = CatapultOrigin.Releasing;
            CatapultOrigin.Releasing = __instance;
        }

        /// <summary>
        /// The finalizer restores Releasing even on an exception, so a failed shot cannot leave its
        /// machine marked for later projectiles.
        /// </summary>
        static Exception Finalizer(Exception __exception, Catapult __state)
        {
            CatapultOrigin.Releasing = __state;
            return __exception;
        }
    }

    // A shot released by a catapult with no owner is marked as a catapult hit,
    // and its owner becomes the player who asked for the shot.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class Projectile_Setup_CatapultOrigin
    {
        static void Prefix(Character owner, HitData hitData)
        {
            // Only shots set up during a catapult release and without an owner are changed; shots
            // with an owner keep their hit type.
            if (CatapultOrigin.Releasing == null || owner != null)
            {
                return;
            }
            if (hitData != null)
            {
                hitData.m_hitType = HitData.HitType.Catapult;
            }
        }

        // m_owner is private; Harmony hands it in through ___m_owner.
        static void Postfix(Character owner, ref Character ___m_owner)
        {
            // The same condition as the prefix is checked, so both halves act on the same shots.
            if (CatapultOrigin.Releasing == null || owner != null)
            {
                return;
            }
            // A shot whose requester is no longer in the world has no owner.
            ___m_owner = CatapultOrigin.Shooter();
        }
    }
}
