/*
 * Sends and receives the mod's routed messages between clients and the server. Register and
 * Command travel from client to server; each is rate-limited per sender id and checked against
 * size bounds before ClanServer sees it. Response and Sync travel from server to client and are
 * dropped unless their sender is the server's peer id from Origin.ServerPeerId. BossHit is
 * accepted only on the server, from any peer. RegisterAll must run once ZRoutedRpc exists; until
 * then every Send method quietly does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Net
{
    // ZRoutedRpc wrapper. One method name for commands, one for responses.
    //
    // Requests carry a version tag ("v1") and a JSON payload. We never crash on bad input:
    // log and ignore.
    public static class Rpc
    {
        /// <summary>
        /// These strings are the routed method names on the wire, so client and server must agree
        /// on them; Origin hashes the same names to filter incoming routed packages.
        /// </summary>
        public const string Register = "ClanWars_Register";
        public const string Command = "ClanWars_Command";
        public const string Response = "ClanWars_Response";
        public const string Sync = "ClanWars_Sync";
        public const string BossHit = "ClanWars_BossHit";

        /// <summary>
        /// Set only by RegisterAll and never cleared here. Ready also requires a live ZRoutedRpc,
        /// so a torn-down session stops sends even while this stays true.
        /// </summary>
        static bool _registered;

        const int MaxRequestChars = 262144;
        const int MaxRequestArgs = 2048;
        const int MaxRequestArgChars = 4096;
        /// <summary>
        /// A fixed window rather than a sliding one. For example, 40 requests at 0.1 s pass, the
        /// 41st at 1.9 s is refused, and a request at 2.1 s opens a fresh window.
        /// </summary>
        const float RequestWindowSeconds = 2f;
        const int RequestsPerWindow = 40;
        /// <summary>
        /// One throttle shared by every sender, for the notice FromServer logs.
        /// </summary>
        static float _nextIgnoreNotice;

        sealed class RequestRate
        {
            public float startedAt;
            public float warnedAt;
            public float lastSeenAt;
            public int count;
        }

        /// <summary>
        /// Keyed by the routed sender id. Emptied by RegisterAll and trimmed by AllowRequest.
        /// </summary>
        static readonly Dictionary<long, RequestRate> RequestRates = new Dictionary<long, RequestRate>();

        public static void RegisterAll()
        {
            if (ZRoutedRpc.instance == null)
            {
                Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.rpc.not_ready"));
                return;
            }
            ZRoutedRpc.instance.Register<string, string>(Register, OnRegister);
            ZRoutedRpc.instance.Register<string, string>(Command, OnCommand);
            ZRoutedRpc.instance.Register<string, string>(Response, OnResponse);
            ZRoutedRpc.instance.Register<string>(Sync, OnSync);
            ZRoutedRpc.instance.Register<ZDOID, string>(BossHit, OnBossHit);
            // A new registration starts with no rate history and no pending handshakes.
            RequestRates.Clear();
            Handshake.Reset();
            _registered = true;
            Log.Info(LocalizationRuntime.Diagnostic("diagnostic.rpc.registered", new System.Collections.Generic.Dictionary<string, string> { ["server"] = Compat.IsServer().ToString() }));
        }

        public static bool Ready => _registered && ZRoutedRpc.instance != null;

        // Any peer may report a boss hit; the server judges it.
        static void OnBossHit(long sender, ZDOID boss, string entry)
        {
            // On a client a boss hit is ignored.
            if (!Compat.IsServer()) return;
            // Boss hits skip AllowRequest. The sender id is passed through so the server can weigh
            // the report against who sent it.
            try { ClanServer.Instance?.NoteBossHit(sender, boss, entry); }
            catch (Exception e) { Log.ErrorSeldom("bossfight/told", LocalizationRuntime.Diagnostic("diagnostic.age.relay_failed", new System.Collections.Generic.Dictionary<string, string> { ["detail"] = e.ToString() }), TimeSpan.FromMinutes(1)); }
        }

        public static void SendRegister(long playerId, string playerName)
        {
            if (!Ready) return;
            var req = new CommandRequest { verb = "register", playerId = playerId, playerName = playerName };
            // The player's id and name travel inside the JSON request, not as separate routed
            // arguments.
            ZRoutedRpc.instance.InvokeRoutedRPC(Register, "v1", Wire.ToJson(req));
        }

        public static void SendCommand(CommandRequest req)
        {
            if (!Ready) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(Command, "v1", Wire.ToJson(req));
        }

        /// <summary>
        /// Two overloads so callers can pass loose lines or a list they already built; both send a
        /// text response.
        /// </summary>
        public static void SendText(long peer, params string[] lines)
        {
            var resp = new TextResponse();
            resp.lines.AddRange(lines);
            SendResponse(peer, KindText, Wire.ToJson(resp));
        }

        public static void SendText(long peer, List<string> lines)
        {
            var resp = new TextResponse();
            resp.lines.AddRange(lines);
            SendResponse(peer, KindText, Wire.ToJson(resp));
        }

        public static void SendResponse(long peer, string kind, string json)
        {
            if (!Ready) return;
            // peer is a routed peer id, usually the sender passed to a handler, so the answer goes
            // back to the one who asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Response, kind, json);
        }

        public static void SendState(long peer, ClanStateView state)
        {
            SendResponse(peer, KindState, Wire.ToJson(state));
        }

        // To every peer.
        public static void BroadcastSnapshot(Snapshot snap)
        {
            if (!Ready) return;
            // Target 0 is ZRoutedRpc's "everybody", so every connected peer gets the snapshot.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Sync, Wire.ToJson(snap));
        }

        public static void SendSnapshotTo(long peer, Snapshot snap)
        {
            if (!Ready) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Sync, Wire.ToJson(snap));
        }

        // Response kinds.
        public const string KindText = "text";
        /// <summary>
        /// Each constant is sent as the kind argument of a Response, which tells the client how to
        /// read the JSON that follows.
        /// </summary>
        public const string KindState = "state";
        public const string KindAnnounce = "announce";
        public const string KindBeds = "beds";
        public const string KindBedOk = "bed_ok";
        public const string KindBedRefused = "bed_no";
        public const string KindRelicPurge = "relic_purge";
        public const string KindRelicGive = "relic_give";
        public const string KindRelicVoice = "relic_voice";
        public const string KindRelicMeteor = "relic_meteor";
        public const string KindBattleField = "battle_field";
        public const string KindSeason = "season";
        public const string KindOpenLand = "open_land";
        public const string KindTrinketGive = "trinket_give";
        public const string KindDeedTake = "deed_take";
        public const string KindCoinsGive = "coins_give";
        public const string KindKitGive = "kit_give";

        static void OnRegister(long sender, string version, string json)
        {
            if (!Compat.IsServer()) return;
            try
            {
                CommandRequest req;
                // The rate check comes first, so malformed requests still count against the
                // sender's window. Unlike OnCommand, a failure here sends the player no text.
                if (!AllowRequest(sender) || !TryReadRequest(sender, json, out req)) return;
                ClanServer.Instance?.HandleRegister(sender, req);
            }
            catch (Exception e) { HandlerFailed("OnRegister", e); }
        }

        static void OnCommand(long sender, string version, string json)
        {
            if (!Compat.IsServer()) return;
            try
            {
                CommandRequest req;
                if (!AllowRequest(sender) || !TryReadRequest(sender, json, out req)) return;
                ClanServer.Instance?.HandleCommand(sender, req);
            }
            catch (Exception e)
            {
                // The error is logged through the seldom-logger, and the player still gets a red
                // line, so a failing command never looks silently ignored.
                HandlerFailed("OnCommand", e);
                SendText(sender, "<color=red>Clan command failed on the server.</color>");
            }
        }

        // Only a well-bounded request reaches the server's handlers.
        static bool TryReadRequest(long sender, string json, out CommandRequest req)
        {
            req = null;
            // A null string counts as empty here.
            if (string.IsNullOrEmpty(json) || json.Length > MaxRequestChars)
            {
                WarnRequest(sender, "diagnostic.rpc.empty_request");
                return false;
            }
            req = Wire.ReadCommand(json);
            // Null entries inside args are allowed; only over-long ones are refused. A missing
            // args list is refused, and so is a request Wire could not parse.
            if (req == null || string.IsNullOrEmpty(req.verb) || req.verb.Length > 64 ||
                (req.playerName != null && req.playerName.Length > 256) ||
                req.args == null || req.args.Count > MaxRequestArgs ||
                req.args.Exists((string a) => a != null && a.Length > MaxRequestArgChars))
            {
                WarnRequest(sender, "diagnostic.rpc.malformed_request");
                req = null;
                return false;
            }
            return true;
        }

        // Rate limited per sending client/connection id.
        static bool AllowRequest(long sender)
        {
            var now = Time.realtimeSinceStartup;
            RequestRate r;
            if (!RequestRates.TryGetValue(sender, out r))
            {
                // A new sender starts its window now; the increment below makes this first request
                // count as 1.
                r = new RequestRate { startedAt = now, lastSeenAt = now };
                RequestRates[sender] = r;
            }
            else if (now - r.startedAt >= RequestWindowSeconds)
            {
                r.startedAt = now; r.count = 0;
            }
            r.lastSeenAt = now;

            // Drop rate state for clients that have gone quiet, so a server with many
            // connection ids cannot slowly grow this map forever.
            if (RequestRates.Count > 128)
            {
                // Only idle entries over 120 s are dropped, and the current sender was just
                // stamped, so its own entry always survives the sweep.
                var stale = new List<long>();
                foreach (var kv in RequestRates)
                    if (now - kv.Value.lastSeenAt > 120f) stale.Add(kv.Key);
                foreach (var id in stale) RequestRates.Remove(id);
            }

            // Refused requests are counted too, but the count is zeroed as soon as the window
            // restarts.
            r.count++;
            if (r.count <= RequestsPerWindow) return true;
            WarnRequest(sender, "diagnostic.rpc.too_fast");
            return false;
        }

        static void WarnRequest(long sender, string reasonKey)
        {
            var now = Time.realtimeSinceStartup;
            RequestRate r;
            if (!RequestRates.TryGetValue(sender, out r))
            {
                // TryReadRequest normally runs after AllowRequest, so the entry usually exists
                // already. The guard keeps this method usable on its own.
                r = new RequestRate { startedAt = now, lastSeenAt = now };
                RequestRates[sender] = r;
            }
            r.lastSeenAt = now;
            // At most one warning per sender every ten seconds, however many requests are ignored
            // in that time.
            if (now - r.warnedAt < 10f) return;
            r.warnedAt = now;
            Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.rpc.ignored_request", new System.Collections.Generic.Dictionary<string, string> { ["sender"] = sender.ToString(CultureInfo.InvariantCulture), ["reason"] = LocalizationRuntime.Diagnostic(reasonKey) }));
        }

        static void HandlerFailed(string handler, Exception error)
        {
            // The key differs per handler, so a failing OnSync does not silence OnCommand's errors
            // within the one-minute spacing.
            Log.ErrorSeldom("rpc/" + handler, LocalizationRuntime.Diagnostic("diagnostic.rpc.handler_failed", new System.Collections.Generic.Dictionary<string, string> { ["handler"] = handler, ["detail"] = error.ToString() }), TimeSpan.FromMinutes(1));
        }

        // Responses and world updates come from the server. Anything claiming to be one that
        // does not come from the server's peer id is ignored.
        static bool FromServer(long sender)
        {
            var server = Origin.ServerPeerId();
            // A server id of 0 means the lookup failed, and then every message is rejected,
            // because this test never passes.
            if (server != 0 && sender == server) return true;
            if (Time.realtimeSinceStartup >= _nextIgnoreNotice)
            {
                _nextIgnoreNotice = Time.realtimeSinceStartup + 10f;
                Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.rpc.untrusted_message"));
            }
            return false;
        }

        static void OnResponse(long sender, string kind, string json)
        {
            if (!FromServer(sender)) return;
            try { ClanClient.Instance?.HandleResponse(kind, json); }
            catch (Exception e) { HandlerFailed("OnResponse", e); }
        }

        static void OnSync(long sender, string json)
        {
            if (!FromServer(sender)) return;
            try
            {
                // Wire.ReadSnapshot returning null is logged without a throttle; exceptions go
                // through HandlerFailed instead.
                var snap = Wire.ReadSnapshot(json);
                if (snap == null) { Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.rpc.unreadable_snapshot")); return; }
                ClanClient.Instance?.ApplySnapshot(snap);
            }
            catch (Exception e) { HandlerFailed("OnSync", e); }
        }
    }
}
