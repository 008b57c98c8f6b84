/*
 * Harmony patches hook relics into the game. Relic items are re-registered after the scene and
 * item database are built or copied. On the server, objects leaving the world are passed to
 * ClanServer, both from remote destroys and from local destroys of owned objects. Global keys are
 * passed on from both the local and the RPC path. Errors in the leaving hooks are logged through
 * one shared, rate-limited entry rather than thrown into ZDOMan.
 */
using System;
using System.Collections.Generic;
using ClanWars.I18n;
using ClanWars.Relics;
using ClanWars.Server;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Patches
{
    // The relic items are registered whenever the scene or the item database
    // is (re)built.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Relics
    {
        /// <summary>
        /// All three hooks call Setup, so it can run several times in one session.
        /// </summary>
        static void Postfix() => RelicItems.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_Relics
    {
        static void Postfix() => RelicItems.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Relics
    {
        static void Postfix() => RelicItems.Setup();
    }

    // On the server, the clan server hears of every object about to leave the
    // world, whether destroyed remotely or locally.
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    public static class ZDOMan_HandleDestroyedZDO_Relics
    {
        static void Prefix(ZDOID uid)
        {
            // The catch keeps a clan server exception from escaping into ZDOMan's handling of the
            // destroy.
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ClanServer.Instance == null) return;

                // As a prefix this runs before the game removes the object, so its ZDO can still
                // be looked up.
                ClanServer.Instance.OnZdoLeaving(ZDOMan.instance.GetZDO(uid));
            }
            catch (Exception e)
            {
                ZDOMan_DestroyZDO_Relics.Failed(e);
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "DestroyZDO")]
    public static class ZDOMan_DestroyZDO_Relics
    {
        static void Prefix(ZDO zdo)
        {
            try
            {
                // Only a ZDO this machine owns is reported here; destroys coming from other peers
                // arrive through HandleDestroyedZDO.
                if (zdo == null || !zdo.IsOwner()) return;
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ClanServer.Instance == null) return;

                ClanServer.Instance.OnZdoLeaving(zdo);
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        internal static void Failed(Exception e)
        {
            // Both leaving hooks share the key "relics/leaving", so repeated failures log at most
            // about once a minute.
            Log.ErrorSeldom("relics/leaving",
                LocalizationRuntime.Diagnostic("diagnostic.relic.leaving_failed",
                    new Dictionary<string, string> { ["detail"] = e.ToString() }),
                TimeSpan.FromMinutes(1));
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "SetGlobalKey", new Type[] { typeof(string) })]
    public static class ZoneSystem_SetGlobalKey_Relics
    {
        // Where no ClanServer instance exists the call is skipped.
        static void Prefix(string name) => ClanServer.Instance?.OnGlobalKey(name);
    }

    [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
    public static class ZoneSystem_RPC_SetGlobalKey_Relics
    {
        static void Prefix(string name) => ClanServer.Instance?.OnGlobalKey(name);
    }
}
