using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using ClanWars.Client;
using UnityEngine;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Net
{
    // On the server, checks that a routed Clan Wars request really comes from the peer it
    // names as its sender, and that messages only the server may send do not arrive from
    // a client.
    public static class Origin
    {
        static float _nextComplaint;
        static readonly int RegisterHash = "ClanWars_Register".GetStableHashCode();
        static readonly int CommandHash = "ClanWars_Command".GetStableHashCode();
        static readonly int ResponseHash = "ClanWars_Response".GetStableHashCode();
        static readonly int SyncHash = "ClanWars_Sync".GetStableHashCode();
        static readonly int BossHitHash = Rpc.BossHit.GetStableHashCode();
        static readonly MethodInfo ServerPeerIdM = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        // The server's peer id, or 0 when it cannot be found.
        public static long ServerPeerId()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || ServerPeerIdM == null) return 0;
            try { return (long)ServerPeerIdM.Invoke(routed, null); }
            catch (Exception e) { Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.origin.server_lookup_failed", new System.Collections.Generic.Dictionary<string, string> { ["detail"] = e.Message })); return 0; }
        }

        // Reads the head of an arriving routed package and lets it through unless it is one of
        // our requests with a forged sender, or one of our server-only messages.
        public static bool Allow(ZRpc rpc, ZPackage pkg)
        {
            if (rpc == null || pkg == null) return true;
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return true;
            // The position is restored in finally, so the game's handler reads the package from
            // where it started.
            var pos = pkg.GetPos();
            try
            {
                // Fields are read in the routed package's own order; only the sender and method
                // hash are kept.
                pkg.ReadLong();                  // the message id
                var claimed = pkg.ReadLong();
                pkg.ReadLong();                  // the target peer id
                pkg.ReadZDOID();                 // the target object
                var hash = pkg.ReadInt();
                // Messages that are not ours pass untouched.
                if (hash != RegisterHash && hash != CommandHash && hash != ResponseHash && hash != SyncHash && hash != BossHitHash) return true;
                // Response and Sync are only ever sent by the server, so from a client they are
                // always dropped.
                if (hash == ResponseHash || hash == SyncHash) { Complain("diagnostic.origin.server_only"); return false; }
                var real = UidOf(net, rpc);
                // The sender a client claims must be the uid of the peer owning this socket.
                if (real == claimed) return true;
                // A socket the game does not know at all.
                if (real == 0) { Complain("diagnostic.origin.unknown_connection"); return false; }
                Complain("diagnostic.origin.spoofed_sender", new System.Collections.Generic.Dictionary<string, string> { ["claimed"] = claimed.ToString(System.Globalization.CultureInfo.InvariantCulture), ["real"] = real.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                return false;
            }
            catch (Exception e) { Log.Debug(LocalizationRuntime.Diagnostic("diagnostic.origin.sender_read_failed", new System.Collections.Generic.Dictionary<string, string> { ["detail"] = e.Message })); return true; }
            finally { pkg.SetPos(pos); }
        }

        static long UidOf(ZNet net, ZRpc rpc)
        {
            var peers = net.GetPeers();
            if (peers == null) return 0;
            for (var i = 0; i < peers.Count; i++)
                if (peers[i] != null && ReferenceEquals(peers[i].m_rpc, rpc)) return peers[i].m_uid;
            return 0;
        }

        // At most one warning every ten seconds.
        static void Complain(string key, System.Collections.Generic.IReadOnlyDictionary<string, string> arguments = null)
        {
            // Shared across all complaint kinds, so a burst of one kind hides others for ten
            // seconds.
            if (Time.realtimeSinceStartup < _nextComplaint) return;
            _nextComplaint = Time.realtimeSinceStartup + 10f;
            Log.Warn(LocalizationRuntime.Diagnostic(key, arguments));
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    public static class ZRoutedRpc_RPC_RoutedRPC_Origin
    {
        static bool Prefix(ZRpc rpc, ZPackage pkg) => Origin.Allow(rpc, pkg);
    }
}
