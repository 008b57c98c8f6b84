/*
 * Server and client patches that enforce clan land and report Clan Outpost pieces. Access checks
 * and piece removals are narrowed so that on claimed ground or an outpost only the holding clan
 * passes. Outside any land, removal is left to ChestLock. Every ZDO created or destroyed is passed
 * to OutpostPieces, and discovered locations are passed to the clan server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    [HarmonyPatch(typeof(Game), nameof(Game.RPC_DiscoverClosestLocation))]
    public static class Game_RPC_DiscoverClosestLocation_Deeds
    {
        static void Postfix(long sender, string name)
        {
            // Only the server reports a revealed location, and only once its clan server exists.
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ClanWars.Server.ClanServer.Instance == null) return;
            ClanWars.Server.ClanServer.Instance.LocationRevealed(sender, name);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
    public static class PrivateArea_CheckAccess_Patch
    {
        static float _nextNotice;

        static void Postfix(Vector3 point, float radius, bool flash, ref bool __result)
        {
            // This patch only takes access away; a check the game already refused stays refused.
            if (!__result) return;

            var player = Player.m_localPlayer;
            if (player == null) return;

            var client = ClanClient.Instance;

            // Until the server has named every land's holder, the land is not theirs.
            if (!client.ClaimsKnown)
            {
                __result = false;

                // The notice shows only on a flashing check and at most once every 3 seconds,
                // through _nextNotice, which it shares with the refusal below.
                if (flash && Time.time >= _nextNotice)
                {
                    _nextNotice = Time.time + 3f;
                    Compat.ShowCenterMessage("The clan lands around you are still arriving. Try again in a moment.");
                }
                return;
            }

            var claim = client.ClaimAt(point, radius);
            // A claim wins over an outpost; the outpost is looked up only where no claim covers
            // the spot.
            var outpost = claim == null ? client.OutpostAt(point, radius) : null;
            var land = claim?.clanId ?? outpost?.clanId;
            if (land == null) return;

            var player_clan_id = client.ClanIdOf(player.GetPlayerID());
            // A player without a clan has a null id, which never equals a land's clan id, so that
            // player is refused.
            if (player_clan_id == land) return;

            // Another clan's land: say whose it is.
            __result = false;

            if (flash && Time.time >= _nextNotice)
            {
                _nextNotice = Time.time + 3f;
                if (claim != null) ClanWard.Flash(claim);
                var their = client.ClanById(land);
                Compat.ShowCenterMessage($"{(claim != null ? "This land" : "This camp")} is claimed by [{(their != null ? their.tag : "?")}]");
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
    public static class WearNTear_RPC_Remove_Territory
    {
        /// <summary>
        /// Returning false drops the removal request. The server decides by the clan holding the
        /// ground; otherwise the local client decides from its own view of claims.
        /// </summary>
        static bool Prefix(WearNTear __instance, long sender)
        {
            // The local player's own removal goes through.
            if (sender == ZDOMan.GetSessionID()) return true;

            var point = __instance.transform.position;
            var server = ClanWars.Server.ClanServer.Instance;

            if (ZNet.instance != null && ZNet.instance.IsServer() && server != null)
            {
                var holder = server.HolderOfGround(point);
                if (holder == null)
                {
                    // On open ground, a piece that ChestLock keeps for the sender's clan is not
                    // removed; anything else is.
                    if (ChestLock.KeptOnServer(__instance, server.ClanIdOfPeer(sender))) return false;
                    return true;
                }

                // On held ground only a sender of the holding clan may remove, and a sender with
                // no clan fails the comparison.
                return server.ClanIdOfPeer(sender) == holder;
            }

            var client = ClanClient.Instance;
            var holder_client = client.ClanHolding(point, 0f);
            if (holder_client == null)
                // Outside anyone's land: only the chest lock can keep the piece.
                return !ChestLock.Unbreakable(__instance, PlayerIdFrom(sender));

            return ClanOfPlayerFrom(client, sender) == holder_client;
        }

        static string ClanOfPlayerFrom(ClanClient client, long sender)
        {
            long playerId = PlayerIdFrom(sender);
            return playerId == 0 ? null : client.ClanIdOf(playerId);
        }

        /// <summary>
        /// Matches the sender peer against the owners of the loaded players' ZDOs; it returns 0
        /// when none matches, which makes ClanOfPlayerFrom return null and the removal fail on held
        /// ground.
        /// </summary>
        static long PlayerIdFrom(long sender)
        {
            foreach (var player in Player.GetAllPlayers())
                if (player != null && player.GetZDOID().UserID == sender)
                    return player.GetPlayerID();
            return 0;
        }
    }

    // Every piece built on a Clan Outpost counts against the camp's allowance.
    [HarmonyPatch]
    public static class ZDOMan_CreateNewZDO_Outposts
    {
        static IEnumerable<MethodBase> Targets()
        {
            return new[]
            {
                AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new[] { typeof(ZDOID), typeof(Vector3), typeof(int) }),
                AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), new[] { typeof(Vector3), typeof(int) })
            }.Where(method => method != null);
        }

        [HarmonyPrepare]
        static bool Prepare()
        {
            // Returning false from Prepare skips the whole patch class when neither CreateNewZDO
            // overload exists.
            if (Targets().Any()) return true;
            Log.Warn("ZDOMan.CreateNewZDO was not found: pieces built on a Clan Outpost are not counted against its limit.");
            return false;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            return Targets();
        }

        static void Postfix(ZDO __result)
        {
            // Every new ZDO id is passed on, whatever the ZDO is.
            if (__result != null) ClanWars.Server.OutpostPieces.Arriving(__result.m_uid);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
    public static class ZDOMan_DestroyZDO_Outposts
    {
        static void Prefix(ZDO zdo)
        {
            // Runs before the ZDO is destroyed, while it can still be read; a failure is logged
            // and the destruction goes ahead.
            try { ClanWars.Server.OutpostPieces.Leaving(zdo); }
            catch (Exception e) { Failed(e); }
        }

        internal static void Failed(Exception e)
        {
            // Both leaving patches log through this one key and the same one-minute span.
            Log.ErrorSeldom("outposts/leaving", LocalizationRuntime.Diagnostic("diagnostic.outpost.leaving_failed", new Dictionary<string, string> {
                { "detail", e.ToString() }
            }), TimeSpan.FromMinutes(1));
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    public static class ZDOMan_HandleDestroyedZDO_Outposts
    {
        static void Prefix(ZDOID uid)
        {
            try
            {
                var manager = ZDOMan.instance;
                if (manager == null) return;
                // The ZDO is fetched by id in the prefix, before the game handles its destruction,
                // and any failure is logged through the shared handler.
                ClanWars.Server.OutpostPieces.Leaving(manager.GetZDO(uid));
            }
            catch (Exception e) { ZDOMan_DestroyZDO_Outposts.Failed(e); }
        }
    }
}
