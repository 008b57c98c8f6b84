using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Net
{
    // Every joining client introduces itself to the server with its Clan Wars version, its
    // character and a report about it. The server judges that introduction before Valheim
    // handles the peer info, and refuses the player with a reason the main menu then shows
    // instead of Valheim's own error text.
    public static class Handshake
    {
        const string Hello = "ClanWars_Handshake";
        const string Refused = "ClanWars_Refused";
        const string Welcome = "ClanWars_Welcome";
        // 'CWW3' in ASCII. Sent last in the introduction; a build without it is refused.
        const int WagerProtocol = 0x43575733;

        // Bounds on what a joining client may send, against hostile input.
        const int MaxReportLines = 1024;
        const int MaxReportBytes = 262144;
        const int MaxReportLineChars = 4096;

        // The main menu's connection error text.
        static readonly FieldInfo ErrorTextF = AccessTools.Field(typeof(FejdStartup), "m_connectionFailedError");

        // Set when the server refused us, with what to tell the player.
        static string _refusedWith;
        static bool _welcomed;

        /// <summary>
        /// Also requires a live ZNet, so a welcome from an earlier session does not count after
        /// leaving.
        /// </summary>
        public static bool Welcomed => _welcomed && ZNet.instance != null;

        // A new connection, on either side.
        public static void OnConnection(ZNet net, ZNetPeer peer)
        {
            if (net == null || peer?.m_rpc == null) return;
            if (net.IsServer())
            {
                // The introduction is kept, and judged when 'ZNet.RPC_PeerInfo' comes.
                peer.m_rpc.Register<ZPackage>(Hello, (rpc, pkg) => { SweepHeard(); Heard[rpc] = new KeyValuePair<ZPackage, float>(pkg != null && pkg.Size() <= MaxReportBytes ? pkg : null, Time.realtimeSinceStartup); });
            }
            else
            {
                // Cleared per connection so a refusal or welcome from an earlier attempt is not
                // shown or trusted now.
                _refusedWith = null;
                _welcomed = false;
                peer.m_rpc.Register<string>(Refused, (rpc, why) =>
                {
                    _refusedWith = why;
                    Log.Info(LocalizationRuntime.Diagnostic("diagnostic.handshake.server_refused", new Dictionary<string, string>{ ["reason"] = LocalizationRuntime.Render(why) }));
                });
                peer.m_rpc.Register(Welcome, (rpc) => _welcomed = true);

                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                var report = CharacterReport.Of(profile);
                var pkg = new ZPackage();
                // Order matters: Judge reads version, player id, name, line count, lines, then the
                // protocol int, in exactly this order.
                pkg.Write("1.2.3");
                pkg.Write(profile != null ? profile.GetPlayerID() : 0L);
                pkg.Write(profile != null ? profile.GetName() : "");
                pkg.Write(report.Count);
                foreach (var line in report) pkg.Write(line);
                // Written last; Judge requires exactly these 4 bytes to remain after the lines.
                pkg.Write(WagerProtocol);
                peer.m_rpc.Invoke(Hello, pkg);
            }
        }

        // Shows the server's reason as the main menu's connection error text.
        public static void ShowReason(FejdStartup menu)
        {
            if (_refusedWith == null || menu == null) return;
            var error = ErrorTextF?.GetValue(menu) as TMPro.TMP_Text;
            if (error != null) error.text = LocalizationRuntime.Render(_refusedWith);
            // Cleared after one use so a later, unrelated connection error shows Valheim's own
            // text.
            _refusedWith = null;
        }

        sealed class Admission
        {
            public long playerId;
            public string name;
            public string platformId;
            public List<string> lines;
        }

        // Introductions heard from joining players, with when they arrived; and players let
        // through at the door whose admission is not yet settled.
        static readonly Dictionary<ZRpc, KeyValuePair<ZPackage, float>> Heard = new Dictionary<ZRpc, KeyValuePair<ZPackage, float>>();
        static readonly Dictionary<ZRpc, Admission> Admitting = new Dictionary<ZRpc, Admission>();

        // Judges a joining player's introduction before Valheim handles the peer info. Returns
        // false - refusing him - when it does not pass.
        public static bool Admit(ZNet net, ZRpc rpc)
        {
            if (net == null || !net.IsServer() || rpc == null) return true;   // client: stock behaviour
            KeyValuePair<ZPackage, float> pending;
            // Taken out at once, so each introduction is judged only once; a missing one leaves
            // pkg null.
            Heard.TryGetValue(rpc, out pending);
            Heard.Remove(rpc);
            // A stale admission from an earlier peer info on this connection must not be settled
            // later.
            Admitting.Remove(rpc);

            var pkg = pending.Key;
            string why;
            var otherVersion = false;
            // Judge may record an admission before failing; the catch below drops it again.
            try { why = Judge(pkg, rpc, out otherVersion); }
            catch (Exception e)
            {
                // Corrupt, truncated or unexpected input must still get a clear answer.
                Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.handshake.introduction_failed", new Dictionary<string, string>{ ["detail"] = e.Message }));
                Admitting.Remove(rpc);
                // A read failure is not a version mismatch, so Valheim shows a plain disconnect.
                otherVersion = false;
                why = "Clan Wars could not read your character. Make sure you run Clan Wars 1.2.3, then try again.";
            }
            if (why == null)
            {
                // The welcome is best effort; failing to send it does not refuse the player.
                try { rpc.Invoke(Welcome); }
                catch (Exception e) { Log.Warn("Could not tell a joining game this server runs Clan Wars: " + e.Message); }
                return true;
            }
            Admitting.Remove(rpc);
            // Our reason is sent before Valheim's error so the client holds it when
            // ShowConnectError runs.
            try { rpc.Invoke(Refused, why); } catch { }
            // Valheim's own error for the connection: a version mismatch, or a plain disconnect.
            rpc.Invoke("Error", new object[] { otherVersion ? (int)ZNet.ConnectionStatus.ErrorVersion : (int)ZNet.ConnectionStatus.ErrorDisconnected });
            Log.Info(LocalizationRuntime.Diagnostic("diagnostic.handshake.refused", new Dictionary<string, string>{ ["reason"] = LocalizationRuntime.Render(why) }));
            return false;
        }

        // Once Valheim has handled the peer info, records the player let in at the door,
        // if his peer is ready.
        public static void Settle(ZNet net, ZRpc rpc)
        {
            if (net == null || !net.IsServer() || rpc == null) return;
            Admission admission;
            // Only players Judge passed and recorded are settled; anything else was refused or
            // judged without a server.
            if (!Admitting.TryGetValue(rpc, out admission)) return;
            Admitting.Remove(rpc);
            var ready = false;
            foreach (var peer in net.GetPeers())
            {
                if (peer != null && ReferenceEquals(peer.m_rpc, rpc))
                {
                    ready = peer.IsReady();
                    break;
                }
            }
            var server = ClanServer.Instance;
            // A peer that is not ready after Valheim's handling is not recorded.
            if (!ready || server == null) return;
            CharacterRegistry.Admitted(server.Db, admission.playerId, admission.name, admission.platformId, admission.lines);
        }

        // Nothing to admit any more.
        public static void Forget(ZRpc rpc)
        {
            if (rpc == null) return;
            Heard.Remove(rpc);
            Admitting.Remove(rpc);
        }

        // Server start-up.
        public static void Reset() { Heard.Clear(); Admitting.Clear(); _refusedWith = null; }

        // An introduction older than this whose connection is no longer open is dropped.
        const float HeardKeptSeconds = 120f;

        // Whether the connection is still open; a disposed or broken socket counts as closed.
        static bool StillOpen(ZRpc rpc)
        {
            // Any exception from a broken socket is taken as closed rather than passed to the
            // caller.
            try { return rpc != null && rpc.GetSocket() != null && rpc.IsConnected(); }
            catch { return false; }
        }

        static void SweepHeard()
        {
            if (Heard.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            List<ZRpc> stale = null;
            foreach (var e in Heard)
            {
                // Young entries are always kept, open or not.
                if (now - e.Value.Value < HeardKeptSeconds) continue;
                // Connected and merely slow gets to arrive.
                if (StillOpen(e.Key)) continue;
                (stale ??= new List<ZRpc>()).Add(e.Key);
            }
            if (stale == null) return;
            foreach (var rpc in stale) Heard.Remove(rpc);
            Log.Debug(LocalizationRuntime.Diagnostic("diagnostic.handshake.stale_removed", new Dictionary<string, string>{ ["count"] = stale.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
        }

        static string Judge(ZPackage pkg, ZRpc rpc, out bool otherVersion)
        {
            otherVersion = false;
            // No introduction: the client does not run Clan Wars.
            if (pkg == null)
            {
                otherVersion = true;
                return "This server requires the Clan Wars mod, version 1.2.3.";
            }
            // The package may have been read already; reading starts over from the front.
            pkg.SetPos(0);
            // The version first.
            var seen = pkg.ReadString();
            // Length is checked before the version is echoed back in the refusal text.
            if (seen.Length > 64) return "Clan Wars could not read your character. Make sure you run Clan Wars 1.2.3, then try again.";
            if (seen != "1.2.3")
            {
                otherVersion = true;
                return "This server runs Clan Wars 1.2.3 and you have " + seen + ". Install the same version to join.";
            }
            var playerId = pkg.ReadLong();
            var name = pkg.ReadString();
            if (name.Length > 256) return "Clan Wars could not read your character. Make sure you run Clan Wars 1.2.3, then try again.";
            var count = pkg.ReadInt();
            // Each string takes at least one byte, so a count above the bytes left cannot be
            // honest; this stops a huge list being allocated up front.
            if (count < 0 || count > MaxReportLines || count > pkg.Size() - pkg.GetPos())
                return "Clan Wars could not read your character. Make sure you run Clan Wars 1.2.3, then try again.";
            var lines = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                var line = pkg.ReadString();
                if (line.Length > MaxReportLineChars) return "Clan Wars could not read your character. Make sure you run Clan Wars 1.2.3, then try again.";
                lines.Add(line);
            }
            // The gate's protocol must close the introduction exactly.
            if (pkg.Size() - pkg.GetPos() != 4 || pkg.ReadInt() != WagerProtocol)
            {
                otherVersion = true;
                return LocalizationRuntime.SourceText("server.wager.protocol_required");
            }

            var platformId = rpc.GetSocket()?.GetHostName() ?? "";
            var server = ClanServer.Instance;
            // No server yet: nothing to judge the character against.
            if (server == null) return null;
            var why = CharacterRegistry.JudgeAtDoor(server.Db, playerId, name, platformId, lines);
            // Recorded only on success; Settle registers the character once Valheim has handled
            // the peer info.
            if (why == null) Admitting[rpc] = new Admission { playerId = playerId, name = name, platformId = platformId, lines = lines };
            return why;
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    public static class ZNet_OnNewConnection_Handshake
    {
        static void Postfix(ZNet __instance, ZNetPeer peer) => Handshake.OnConnection(__instance, peer);
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    public static class ZNet_RPC_PeerInfo_Handshake
    {
        /// <summary>
        /// Returning false skips Valheim's own peer info handling for a refused player.
        /// </summary>
        static bool Prefix(ZNet __instance, ZRpc rpc) => Handshake.Admit(__instance, rpc);

        static void Postfix(ZNet __instance, ZRpc rpc) => Handshake.Settle(__instance, rpc);
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    public static class FejdStartup_ShowConnectError_Handshake
    {
        static void Postfix(FejdStartup __instance) => Handshake.ShowReason(__instance);
    }
}
