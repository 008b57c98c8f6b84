// Stand-in for Clan Wars Herald, the Discord bot the server's Discord feed talks to (src/Server/DiscordFeed.cs,
// DiscordWire.cs), which can't be had here: a small HTTP server on 127.0.0.1. It issues the key the game server reads
// (BepInEx/ClanWars/clanwarsdiscord.key, "keyId.secret"), checks each request's key, timestamp, nonce and HMAC-SHA256
// signature, and answers /v1/feed, /v1/link/start, /v1/link/code, /v1/link/unlink and /v1/test in the form the feed
// reads. Members of its Discord server, link codes (sent to a member by private message), links and the fed events
// are kept for real, in a state file in its own folder, so that the bot can stop and start again. No Discord is
// reached: a member's part (joining, reading a private message, refusing a character) is done at its console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DiscordBot
{
    public sealed class Bot : IDisposable
    {
        public const int MaxClockSkewSeconds = 300;
        public const int CodeSeconds = 600;
        public const int CodeTries = 3;
        public const int StartsPerWindow = 3;
        public const int StartWindowSeconds = 600;

        public sealed class Member { public string Username { get; set; } public string DisplayName { get; set; } public bool Blocks { get; set; } public List<string> Messages { get; set; } = new List<string>(); }
        public sealed class Code { public string Digits { get; set; } public string Username { get; set; } public long ExpiresAt { get; set; } public int TriesLeft { get; set; } }
        public sealed class Fed { public long Seq { get; set; } public string Kind { get; set; } public string Scope { get; set; } public string Text { get; set; } public List<string> ClanIds { get; set; } = new List<string>(); }
        // One game server: its key, and what the bot keeps for it.
        public sealed class GameServer
        {
            public string KeyId { get; set; }
            public string Secret { get; set; }
            public string Name { get; set; }
            public string WorldId { get; set; }
            public long AckSeq { get; set; }
            public string Roster { get; set; }
            public Dictionary<long, string> Links { get; set; } = new Dictionary<long, string>();
            public Dictionary<long, Code> Codes { get; set; } = new Dictionary<long, Code>();
            public Dictionary<long, List<long>> Starts { get; set; } = new Dictionary<long, List<long>>();
            public List<Fed> Events { get; set; } = new List<Fed>();
        }
        public sealed class State
        {
            public string DiscordServerName { get; set; } = "Clan Wars Test Discord";
            public Dictionary<string, Member> Members { get; set; } = new Dictionary<string, Member>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, GameServer> Servers { get; set; } = new Dictionary<string, GameServer>();
        }

        readonly string _statePath;
        readonly HttpListener _listener = new HttpListener();
        readonly Dictionary<string, long> _nonces = new Dictionary<string, long>();
        readonly object _lock = new object();
        readonly State _state;
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
        // Each line the bot logs (what it received and answered), also raised for its console.
        public readonly List<string> Log = new List<string>();
        public event Action<string> Logged;

        // Starts listening on 127.0.0.1 at the port (0: a free one), with the state kept in the folder.
        public Bot(string folder, int port = 0)
        {
            Directory.CreateDirectory(folder);
            _statePath = Path.Combine(Path.GetFullPath(folder), "bot.json");
            _state = File.Exists(_statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath)) : new State();
            _state.Members = new Dictionary<string, Member>(_state.Members, StringComparer.OrdinalIgnoreCase);
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Listen);
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { } }

        // ---- the bot's side, at its console ----

        // A key for a game server, written where the server reads it (DATA_FOLDER/BepInEx/ClanWars/clanwarsdiscord.key).
        public string IssueKey(string dataFolder, string gameServerName)
        {
            var server = new GameServer { KeyId = "cw" + Hex(4), Secret = Hex(24), Name = gameServerName };
            lock (_lock) { _state.Servers[server.KeyId] = server; Save(); }
            var path = Path.Combine(Path.GetFullPath(dataFolder), "BepInEx", "ClanWars", "clanwarsdiscord.key");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, server.KeyId + "." + server.Secret);
            Say("key " + server.KeyId + " issued for \"" + gameServerName + "\", written to " + path);
            return server.KeyId;
        }

        // A key taken back: requests signed with it are refused.
        public bool Revoke(string keyId)
        {
            lock (_lock) { var gone = _state.Servers.Remove(keyId); Save(); return gone; }
        }

        // A Discord user joins the bot's Discord server.
        public void AddMember(string username, string displayName = null)
        {
            lock (_lock) { _state.Members[username] = new Member { Username = username, DisplayName = displayName ?? username }; Save(); }
        }

        // A member refuses every character that asks to link (or allows them again).
        public bool Block(string username, bool blocks)
        {
            lock (_lock) { if (!_state.Members.TryGetValue(username, out var m)) return false; m.Blocks = blocks; Save(); return true; }
        }

        // A member reads the private messages the bot sent.
        public List<string> Messages(string username)
        {
            lock (_lock) return _state.Members.TryGetValue(username, out var m) ? m.Messages.ToList() : new List<string>();
        }

        public List<Fed> Events(string keyId = null)
        {
            lock (_lock) return _state.Servers.Values.Where(s => keyId == null || s.KeyId == keyId).SelectMany(s => s.Events).ToList();
        }

        public Dictionary<long, string> Links(string keyId = null)
        {
            lock (_lock) return _state.Servers.Values.Where(s => keyId == null || s.KeyId == keyId).SelectMany(s => s.Links).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public string DiscordServerName { get { lock (_lock) return _state.DiscordServerName; } }

        // ---- the HTTP side ----

        async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        void Serve(HttpListenerContext context)
        {
            int status;
            JsonObject answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var route = context.Request.Url.AbsolutePath;
                lock (_lock) (status, answer) = Answer(context.Request.HttpMethod, route, context.Request.Headers, body);
                Say(route + " -> " + status + " " + answer.ToJsonString());
            }
            catch (Exception e) { status = 500; answer = Problem("error"); Say("error: " + e.Message); }
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        (int, JsonObject) Answer(string method, string route, System.Collections.Specialized.NameValueCollection headers, string body)
        {
            if (method != "POST") return (405, Problem("post_only"));
            string keyId = headers["X-CW-Key"], stamp = headers["X-CW-Timestamp"], nonce = headers["X-CW-Nonce"], signature = headers["X-CW-Signature"];
            if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(stamp) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(signature)) return (401, Problem("unsigned"));
            if (!_state.Servers.TryGetValue(keyId, out var server)) return (401, Problem("unknown_key"));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!long.TryParse(stamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ts) || Math.Abs(now - ts) > MaxClockSkewSeconds) return (401, Problem("stale_timestamp"));
            var expected = Sign(server.Secret, keyId, ts, nonce, body);
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature))) return (401, Problem("bad_signature"));
            foreach (var old in _nonces.Where(n => n.Value < now - 2 * MaxClockSkewSeconds).Select(n => n.Key).ToList()) _nonces.Remove(old);
            if (_nonces.ContainsKey(keyId + "/" + nonce)) return (401, Problem("replayed_nonce"));
            _nonces[keyId + "/" + nonce] = now;

            JsonObject request;
            try { request = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { request = null; }
            if (request == null) return (400, Problem("bad_json"));
            if (server.WorldId == null && request["worldId"] != null) server.WorldId = (string)request["worldId"];
            JsonObject answer;
            switch (route)
            {
                case "/v1/feed": answer = Feed(server, request); break;
                case "/v1/link/start": answer = LinkStart(server, request, now); break;
                case "/v1/link/code": answer = LinkCode(server, request, now); break;
                case "/v1/link/unlink": answer = new JsonObject { ["removed"] = server.Links.Remove(Long(request, "playerId")) }; break;
                case "/v1/test": answer = new JsonObject { ["ok"] = true, ["discordServerName"] = _state.DiscordServerName, ["gameServerName"] = server.Name }; break;
                default: return (404, Problem("no_route"));
            }
            Save();
            return (200, answer);
        }

        // Events past the last acknowledged number are kept, in number order; the roster is kept when it comes.
        JsonObject Feed(GameServer server, JsonObject request)
        {
            var events = (request["events"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().OrderBy(e => Long(e, "seq"));
            foreach (var e in events)
            {
                long seq = Long(e, "seq");
                if (seq <= server.AckSeq) continue;
                var fed = new Fed { Seq = seq, Kind = (string)e["kind"], Scope = (string)e["scope"], Text = (string)e["text"] };
                foreach (var id in e["clanIds"] as JsonArray ?? new JsonArray()) fed.ClanIds.Add((string)id);
                server.Events.Add(fed);
                server.AckSeq = seq;
                Say("  [" + server.Name + "] #" + seq + " " + fed.Kind + " (" + fed.Scope + "): " + fed.Text);
            }
            if (request["roster"] is JsonObject roster) server.Roster = roster.ToJsonString();
            var links = new JsonArray();
            foreach (var l in server.Links) links.Add(new JsonObject { ["playerId"] = l.Key, ["discordName"] = l.Value });
            return new JsonObject { ["ackSeq"] = server.AckSeq, ["wantRoster"] = server.Roster == null, ["links"] = links };
        }

        // A character asks to be linked to a member: a six-digit code goes to the member by private message.
        JsonObject LinkStart(GameServer server, JsonObject request, long now)
        {
            long player = Long(request, "playerId");
            var username = ((string)request["discordUsername"] ?? "").Trim();
            if (!_state.Members.TryGetValue(username, out var member)) return new JsonObject { ["status"] = "not_found" };
            if (member.Blocks) return new JsonObject { ["status"] = "blocked" };
            if (!server.Starts.TryGetValue(player, out var starts)) server.Starts[player] = starts = new List<long>();
            starts.RemoveAll(t => t <= now - StartWindowSeconds);
            if (starts.Count >= StartsPerWindow)
                return new JsonObject { ["status"] = "rate_limited", ["retryAfterSeconds"] = starts[0] + StartWindowSeconds - now };
            starts.Add(now);
            var code = new Code { Digits = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", CultureInfo.InvariantCulture), Username = member.Username, ExpiresAt = now + CodeSeconds, TriesLeft = CodeTries };
            server.Codes[player] = code;
            member.Messages.Add("Clan Wars Herald: " + (string)request["playerName"] + " on " + server.Name + " asks to link to you. Your code: " + code.Digits);
            return new JsonObject { ["status"] = "code_sent", ["discordName"] = member.DisplayName, ["secondsValid"] = CodeSeconds };
        }

        JsonObject LinkCode(GameServer server, JsonObject request, long now)
        {
            long player = Long(request, "playerId");
            if (!server.Codes.TryGetValue(player, out var code)) return new JsonObject { ["status"] = "no_request" };
            if (now > code.ExpiresAt) { server.Codes.Remove(player); return new JsonObject { ["status"] = "expired" }; }
            if ((string)request["code"] != code.Digits)
            {
                if (--code.TriesLeft <= 0) server.Codes.Remove(player);
                return new JsonObject { ["status"] = "wrong_code", ["triesLeft"] = code.TriesLeft };
            }
            server.Codes.Remove(player);
            var member = _state.Members[code.Username];
            server.Links[player] = member.DisplayName;
            member.Messages.Add("Clan Wars Herald: you are linked to a character on " + server.Name + ".");
            return new JsonObject { ["status"] = "linked", ["discordName"] = member.DisplayName };
        }

        // The same text the game server signs: key id, timestamp, nonce and body joined by newlines.
        public static string Sign(string secret, string keyId, long timestamp, string nonce, string body)
        {
            var message = keyId + "\n" + timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + nonce + "\n" + body;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
        }

        static JsonObject Problem(string problem) => new JsonObject { ["problem"] = problem };

        static long Long(JsonObject o, string key)
        {
            var v = o[key];
            if (v == null) return 0;
            if (v is JsonValue j && j.TryGetValue<long>(out var n)) return n;
            return long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        void Save() { lock (_lock) File.WriteAllText(_statePath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true })); }

        void Say(string line)
        {
            lock (Log) Log.Add(line);
            Logged?.Invoke(line);
        }
    }
}
