using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ClanWars.Util;

namespace ClanWars.Server
{
    // Replaces the game's player-list send: each ready peer gets its own copy
    // of the roster, with positions published only for characters of the
    // recipient's own clan.
    [HarmonyPatch(typeof(ZNet), "SendPlayerList")]
    public static class PlayerListFilter
    {
        // Resolved once.
        private static readonly MethodInfo UpdatePlayerList = AccessTools.Method(typeof(ZNet), "UpdatePlayerList");
        private static readonly MethodInfo WritePlayerInfo = AccessTools.Method(typeof(ZNet), "WritePlayerInfo");
        private static readonly MethodInfo SendPlayerList = AccessTools.Method(typeof(ZNet), "SendPlayerList");
        private static readonly FieldInfo PlayersField = AccessTools.Field(typeof(ZNet), "m_players");
        private static readonly FieldInfo PeersField = AccessTools.Field(typeof(ZNet), "m_peers");
        private static readonly FieldInfo HostPosField = AccessTools.Field(typeof(ZNet), "m_referencePosition");
        private static readonly FieldInfo HostCharField = AccessTools.Field(typeof(ZNet), "m_characterID");

        private static float _nextWarning;

        /// <summary>
        /// SendPlayerList and the host fields are left out; without them only Resend and the host
        /// position fall away.
        /// </summary>
        private static bool Usable => UpdatePlayerList != null && WritePlayerInfo != null
            && PlayersField != null && PeersField != null;

        // Sends the filtered list at once instead of waiting for the game's timer.
        public static void Resend()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || SendPlayerList == null) return;
            // The patched SendPlayerList runs through Prefix, so the resend goes out already
            // filtered.
            try { SendPlayerList.Invoke(net, null); } catch (Exception e)
            { Log.Warn("Could not resend the player list: " + e.Message); }
        }

        private static bool Prefix(ZNet __instance)
        {
            if (!Usable)
            {
                // Rate limited to once a minute.
                if (Time.realtimeSinceStartup >= _nextWarning)
                {
                    _nextWarning = Time.realtimeSinceStartup + 60f;
                    Util.WorldHealth.Off("player positions on the map");
                    Log.Error("Player-list filtering is unavailable; no player positions were sent.");
                }
                // Returning false suppresses the game's own send, so while unusable no roster goes
                // out at all.
                return false;
            }
            try
            {
                UpdatePlayerList.Invoke(__instance, null);
                var list = (List<ZNet.PlayerInfo>)PlayersField.GetValue(__instance);
                var peers = (List<ZNetPeer>)PeersField.GetValue(__instance);
                ClanServer srv = ClanServer.Instance;
                int count = list.Count;

                // Resolve every character's clan once, not per recipient.
                string[] clanOf = new string[count];
                for (int k = 0; k < count; k++)
                {
                    ZNet.PlayerInfo pi = list[k];
                    // Use the server's own peer position for the character.
                    bool hasPos = TryPositionOf(__instance, peers, pi.m_characterID, out Vector3 pos);
                    pi.m_publicPosition = hasPos;
                    pi.m_position = hasPos ? pos : Vector3.zero;
                    pi.m_name = Names.Caps(pi.m_name);
                    // PlayerInfo is a struct; the edited copy must be written back for the change
                    // to stick.
                    list[k] = pi;
                    // A null clan, from a missing server or an unaffiliated character, never
                    // matches any recipient.
                    clanOf[k] = srv?.ClanIdOfCharacter(pi.m_characterID);
                }
                // This check comes after the shared list has been rewritten, so the rewritten
                // names and positions stay in the server's list even when nothing is sent.
                if (peers == null || peers.Count == 0) return false;
                // Each ready peer receives its own copy with other clans'
                // positions hidden. A peer without a known character falls back
                // to the clan of its peer id. Rebuilt per recipient, without
                // mutating the shared list the server keeps.
                foreach (ZNetPeer peer in peers)
                {
                    if (!peer.IsReady()) continue;
                    string recipientClan = srv?.ClanIdOfCharacter(peer.m_characterID);
                    if (recipientClan == null) recipientClan = srv?.ClanIdOfPeer(peer.m_uid);
                    var sent = new List<ZNet.PlayerInfo>(count);
                    for (int k = 0; k < count; k++)
                    {
                        ZNet.PlayerInfo pi = list[k];
                        // A recipient with no clan sees no positions at all, not even its own.
                        bool publish = recipientClan != null && clanOf[k] == recipientClan && pi.m_publicPosition;
                        pi.m_publicPosition = publish;
                        if (!publish) pi.m_position = Vector3.zero;
                        sent.Add(pi);
                    }
                    // Each peer gets its own package, since positions differ by recipient.
                    ZPackage pkg = (ZPackage)WritePlayerInfo.Invoke(__instance, new object[] { sent });
                    peer.m_rpc.Invoke("PlayerList", pkg);
                }
            }
            catch (Exception e)
            {
                // Fall back to sending the roster without any positions.
                if (Time.realtimeSinceStartup >= _nextWarning)
                {
                    _nextWarning = Time.realtimeSinceStartup + 60f;
                    Log.Error("Filtered player list failed; sending names only: " + e);
                }
                // Falling back still returns false, so the game's unfiltered send never runs.
                SendNamesOnly(__instance);
            }
            return false;
        }

        private static bool TryPositionOf(ZNet znet, List<ZNetPeer> peers, ZDOID character, out Vector3 pos)
        {
            pos = Vector3.zero;
            // An all-zero id means no character yet and never gets a position.
            if (character.UserID == 0 && character.ID == 0) return false;
            if (peers != null)
                foreach (ZNetPeer p in peers)
                    if (p.m_characterID.Equals(character)) { pos = p.m_refPos; return true; }
            // A player hosting their own world has no peer; their position is
            // the server's reference position.
            if (HostCharField != null && HostPosField != null && !znet.IsDedicated()
                && ((ZDOID)HostCharField.GetValue(znet)).Equals(character))
            { pos = (Vector3)HostPosField.GetValue(znet); return true; }
            return false;
        }

        // Last-resort fallback when the filter itself throws: names go out
        // without positions.
        private static void SendNamesOnly(ZNet znet)
        {
            try
            {
                var players = (List<ZNet.PlayerInfo>)PlayersField.GetValue(znet);
                var peers = (List<ZNetPeer>)PeersField.GetValue(znet);
                var blank = new List<ZNet.PlayerInfo>(players.Count);
                foreach (ZNet.PlayerInfo pi in players)
                {
                    ZNet.PlayerInfo copy = pi;
                    copy.m_publicPosition = false;
                    copy.m_position = Vector3.zero;
                    blank.Add(copy);
                }
                var pkg = (ZPackage)WritePlayerInfo.Invoke(znet, new object[] { blank });
                foreach (ZNetPeer peer in peers)
                    if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
            }
            catch { }
        }
    }
}
