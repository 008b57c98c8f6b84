using System.Collections.Generic;
using ClanWars.Client;
using HarmonyLib;

namespace ClanWars.Patches
{
    // Every player's position is published, and the list of other players shown
    // on the map is then narrowed to the local player's own clan.
    [HarmonyPatch(typeof(ZNet), "SetPublicReferencePosition")]
    public static class ZNet_SetPublicReferencePosition_Patch
    {
        /// <summary>
        /// Forcing the flag on means the local player's position is always published, whatever the
        /// player chose.
        /// </summary>
        static void Prefix(ref bool pub) { pub = true; }
    }

    [HarmonyPatch(typeof(ZNet), "GetOtherPublicPlayers")]
    public static class ZNet_GetOtherPublicPlayers_Patch
    {
        static void Postfix(List<ZNet.PlayerInfo> playerList)
        {
            if (playerList == null) return;

            Player local = Player.m_localPlayer;
            ClanClient client = ClanClient.Instance;
            string mine = local != null ? client.ClanIdOf(local.GetPlayerID()) : null;
            // Without a local player or a clan, no other players are shown at all.
            if (mine == null)
            {
                playerList.Clear();
                return;
            }

            bool host = ZNet.instance != null && ZNet.instance.IsServer();
            playerList.RemoveAll(p => !SameClan(p, mine, host));
        }

        static bool SameClan(ZNet.PlayerInfo p, string mine, bool host)
        {
            // The character's object is the first source for the player id; the peer mapping is
            // the fallback.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            if (zdo != null)
            {
                long playerId = zdo.GetLong(ZDOVars.s_playerID, 0L);
                // An id of 0 means the object does not name its player, so the next source is
                // tried.
                if (playerId != 0) return ClanClient.Instance.ClanIdOf(playerId) == mine;
            }

            long peerPlayer = ClanClient.Instance.PlayerIdOfPeer(p.m_characterID.UserID);
            if (peerPlayer != 0) return ClanClient.Instance.ClanIdOf(peerPlayer) == mine;

            // A player nobody can place is kept on a client and dropped on the host.
            return !host;
        }
    }
}
