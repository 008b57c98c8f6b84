/*
 * Turns changes in the clan database, and calls from the raid, battle, store, trade and season
 * code, into numbered events. The events are kept in an outbox on disk and posted to a bot with
 * signed HTTP requests, sometimes together with a roster snapshot. Update runs each frame. It
 * applies replies that came back, compares the roster with the previous reading, saves the outbox
 * on a timer and decides when to send. Post does the HTTP work on a pool task and queues the
 * answer for Update to apply. Sequence and revision numbers are reserved in blocks, and a number
 * travels only after a ceiling at or above it has been written. The bot's answer acknowledges
 * events so they can be removed, and it can ask for a roster, pause the feed, set the language and
 * report linked characters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    // Mirrors the server's clans to a Discord bot: foundings, renames, members, allies, raids,
    // clan battles, moshpit duels, store purchases, trades and seasons.
    //
    // Events wait in an outbox on disk, numbered in sequence, until the bot acknowledges them.
    // The roster goes along whenever it changed, the online members changed or the bot asks for it.
    // Every request is JSON over HTTPS POST, signed with the server's own key, a timestamp and a
    // nonce. A server without a key sends nothing.
    //
    // Every server has the bot's address built in (DefaultBotUrl); an address typed in the config
    // still wins, for testing against a bot you run yourself.
    public sealed class DiscordFeed
    {
        public const int Contract = 1;

        /// <summary>
        /// Shortest gap between two feeds while events or a roster are waiting. The answer callback
        /// also sets _sinceSend to this value so the next instalment is due at once.
        /// </summary>
        private const float SendIntervalSeconds = 2f;
        /// <summary>
        /// With nothing waiting, a feed still goes out this often. Without it the bot would have no
        /// chance to answer with wantRoster, a pause, a language or the current links.
        /// </summary>
        private const float HeartbeatSeconds = 30f;
        /// <summary>
        /// How often the set of online clan members is compared with the set sent last. A
        /// difference marks a roster as due.
        /// </summary>
        private const float OnlineRefreshSeconds = 60f;
        /// <summary>
        /// A dirty outbox is written from Update at most this often. NextSeq and a held-back send
        /// write it sooner.
        /// </summary>
        private const float OutboxSaveSeconds = 5f;
        /// <summary>
        /// Cap on the outbox length. When it is passed, Record drops the oldest events that are not
        /// gap markers and counts them in a gap marker.
        /// </summary>
        private const int OutboxMaxEvents = 10000;
        /// <summary>
        /// Seven days in seconds (7 × 24 × 3600 = 604800). Record drops any event that is not a gap
        /// marker and is older than this.
        /// </summary>
        private const long OutboxMaxAgeSeconds = 604800L;
        /// <summary>
        /// Upper bound on the number of events in one request, whatever room the character budget
        /// leaves.
        /// </summary>
        private const int MaxEventsPerSend = 200;
        /// <summary>
        /// Character budget for one body. SendFeed keeps 4096 back for the envelope, so 258048
        /// remain, and then subtracts the roster's JSON length before it fits in events.
        /// </summary>
        private const int MaxBodyChars = 262144;
        /// <summary>
        /// How far the revision ceiling jumps past the revision that crossed it. One save therefore
        /// covers the next 10000 roster revisions.
        /// </summary>
        private const long RevisionReserve = 10000L;
        /// <summary>
        /// How far the sequence ceiling jumps past the number that crossed it. One save therefore
        /// covers the next 1000 events.
        /// </summary>
        private const long SeqReserve = 1000L;

        private readonly ClanServer _server;
        private readonly string _worldName;
        /// <summary>
        /// Post's pool task puts answer handlers here. Update drains the queue on the game thread
        /// before it does anything else.
        /// </summary>
        private readonly ConcurrentQueue<Action> _onGameThread = new ConcurrentQueue<Action>();

        /// <summary>
        /// One outbox per world, named from the world name by SafeFileName.
        /// </summary>
        private readonly string _outboxPath;
        /// <summary>
        /// Kept in ascending seq order: LoadOutbox sorts it, and Record appends numbers from
        /// NextSeq. SendFeed relies on this order to stop at the first number that is not yet on
        /// disk.
        /// </summary>
        private readonly List<PendingEvent> _outbox = new List<PendingEvent>();
        /// <summary>
        /// The next number NextSeq hands out. It starts at 1 and, after a load, sits above both the
        /// stored ceiling and every stored event.
        /// </summary>
        private long _nextSeq = 1;
        // The furthest sequence number that may be handed out: kept ahead of what is used and
        // written out first, so a restart never hands out a number that was already sent.
        private long _seqCeiling;
            /// <summary>
            /// The sequence ceiling that a finished write has put on disk. The save task sets it
            /// with Interlocked.Exchange and SendFeed reads it with Interlocked.Read. Events above
            /// it are held back.
            /// </summary>
            private long _seqCeilingOnDisk;
            /// <summary>
            /// Highest seq in the feed now in flight, or 0 when none is. NoteDropped leaves gap
            /// markers at or below it alone, since those may already be with the bot.
            /// </summary>
            private long _inFlightTopSeq;
        // The chain of outbox writes, run off the game thread one after another.
        private Task _saving = Task.CompletedTask;
        /// <summary>
        /// Set by Record and by an acknowledgement that removed events. Cleared by SaveOutbox when
        /// it queues a write.
        /// </summary>
        private bool _outboxDirty;
        /// <summary>
        /// Seconds since the last SaveOutbox. It is reset there, whatever caused the save.
        /// </summary>
        private float _outboxSaveTimer;

        /// <summary>
        /// Starts true, so the first feed that can carry a roster does. Afterwards it follows the
        /// bot's wantRoster in each answer.
        /// </summary>
        private bool _rosterWanted = true;
        /// <summary>
        /// _sentShot is the snapshot from the last answered roster. _comparedShot is the _last most
        /// recently compared with it, and the outcome is cached in _comparedDiffers.
        /// </summary>
        private RosterShot _sentShot, _comparedShot;
            private bool _comparedDiffers;
            /// <summary>
            /// Online member ids from the last answered roster. SameOnline compares against these.
            /// </summary>
            private HashSet<long> _sentOnline = new HashSet<long>();
        /// <summary>
        /// Set by Update when the online set changed, and cleared only when a feed carrying a
        /// roster is answered.
        /// </summary>
        private bool _onlineDue;
        // The base revisions count from, the ceiling that may be used, the part of it already on
        // disk, and the newest revision sent.
        private long _revisionBase;
        /// <summary>
        /// A revision above this needs a save before it may be sent. TryRosterRevision raises it,
        /// and _revisionCeilingOnDisk follows once the write succeeds.
        /// </summary>
        private long _revisionCeiling;
        private long _revisionCeilingOnDisk;
        /// <summary>
        /// Newest revision put into a request, answered or not. TryRosterRevision stays above it,
        /// so a revision number is never sent twice in one run.
        /// </summary>
        private long _lastRevisionSent;

        /// <summary>
        /// Only one feed is out at a time. Update sends nothing while this is set, and the answer
        /// callback clears it. Link and test requests do not set it.
        /// </summary>
        private bool _inFlight;
        private float _sinceSend;
        private float _sinceOnline;
        /// <summary>
        /// Kicked player id to the name of who kicked, filled by NoteKick and read by DiffRoster.
        /// It is cleared after every DiffRoster pass, including one that found the revision
        /// unchanged.
        /// </summary>
        private readonly Dictionary<long, string> _kickedBy = new Dictionary<long, string>();
        /// <summary>
        /// Clan ids noted by NoteAbandonment. DiffRoster reports a vanished clan in this set as
        /// abandoned instead of disbanded.
        /// </summary>
        private readonly HashSet<string> _abandoned = new HashSet<string>();

        /// <summary>
        /// Seconds still to wait after a failed feed. It goes 10, 20, 40, 80, 160, then stays at
        /// the 300 cap, and returns to 0 on any answer.
        /// </summary>
        private float _backoff = 0f;
        /// <summary>
        /// Last problem text logged. The same text is not logged twice in a row, and discord_test
        /// quotes it when the bot cannot be reached.
        /// </summary>
        private string _lastProblem;
        /// <summary>
        /// The pause state the bot reported last. A warning is logged only when it changes.
        /// </summary>
        private bool _pausedByHost;
        private bool _everAnswered;
        /// <summary>
        /// Canonical language code from the bot's last answer. Null falls back to the server's
        /// default in FeedLanguage.
        /// </summary>
        private string _discordLanguage;
        /// <summary>
        /// Battle log ids already handled, including every id present at construction. A duel is
        /// therefore reported once and never for entries from before start.
        /// </summary>
        private readonly HashSet<string> _seenDuels = new HashSet<string>();
        /// <summary>
        /// Player id to linked Discord name. It is rebuilt from every answered feed, and a
        /// successful link code adds an entry at once.
        /// </summary>
        private readonly Dictionary<long, string> _links = new Dictionary<long, string>();
        /// <summary>
        /// Snapshot from the last DiffRoster reading. It is null until the first trusted reading,
        /// and Update resets it to null while the feature is not configured, so the next reading
        /// starts a fresh baseline instead of reporting changes.
        /// </summary>
        private RosterShot _last;

        /// <summary>
        /// Loads the outbox and subscribes to trade records before any configuration check. The
        /// checks below only log; Update, Record and OnTradeLogged test Configured on each call.
        /// </summary>
        public DiscordFeed(ClanServer server, string worldName)
        {
            _server = server;
            _worldName = worldName ?? "world";
            // SafeFileName turns characters that are invalid in file names into '_', so "My:World"
            // becomes "My:World" with '_' in place of ':', plus ".outbox.json".
            var stem = SafeFileName(_worldName) + ".outbox.json";
            _outboxPath = Path.Combine(Path.Combine(DataFolder, "discord"), stem);
            // The outbox's old place under BepInEx/config/ClanWars/discord, moved over before
            // LoadOutbox reads the new path.
            MoveLegacyOutbox(Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "ClanWars"), "discord"), stem));
            LoadOutbox();
            // The duels already in the log are not mirrored again.
            foreach (var e in server.Db.Store.battleLog)
            {
                // Entries without an id are never reported: DiffRoster skips them as well.
                if (!string.IsNullOrEmpty(e.id)) _seenDuels.Add(e.id);
            }

            // Unsubscribed in Stop. OnTradeLogged itself ignores records while the feature is not
            // configured.
            ClanDatabase.TradeLogged += OnTradeLogged;

            if (ModConfig.DiscordEnabled == null || !ModConfig.DiscordEnabled.Value)
            {
                Log.Info("Discord: off (DiscordEnabled is false).");
                return;
            }

            // The first TryKey triggers the one-time key read, which also renames a key file still
            // under the old name.
            if (!TryKey(out var keyId, out _))
            {
                Log.Warn("Discord: switched on, but BepInEx/ClanWars/clanwarsdiscord.key holds no key of the form keyId.secret; nothing is sent.");
                return;
            }

            if (BotUrl == null)
            {
                Log.Warn("Discord: switched on, but DiscordBotUrl is not an https:// address; nothing is sent.");
                return;
            }

            Log.Info("Discord: on; feeding " + BotUrl + " as key " + keyId + " with " + _outbox.Count + " events waiting.");
            // Loads the game's item-name table for the feed's language now, so the first item name
            // rendered later does not pay for reading the tables.
            GameNames.Warm(Words().Language);
        }

        // At shutdown: whatever the save timer had not reached yet is written, and a write already
        // running gets up to five seconds to finish.
        public void Stop()
        {
            // The unsubscribe comes first, so no trade record can add an event after the final
            // save below is queued.
            ClanDatabase.TradeLogged -= OnTradeLogged;
            if (_outboxDirty) SaveOutbox();
            // Wait returns false on timeout and the write keeps running. Any exception from the
            // chain is swallowed, so shutdown is not held up by it.
            try { _saving.Wait(TimeSpan.FromSeconds(5)); } catch (Exception) { }
        }

        /// <summary>
        /// Outbox and key both live under BepInEx/ClanWars, outside the config folder.
        /// </summary>
        private static string DataFolder { get { return Path.Combine(Paths.BepInExRootPath, "ClanWars"); } }

        // An outbox left in the old config folder moves to the data folder, unless one is there already.
        private void MoveLegacyOutbox(string legacy)
        {
            try
            {
                // Does nothing when there is no old file, or when a new one already exists. In the
                // second case the old file stays where it was.
                if (!File.Exists(legacy) || File.Exists(_outboxPath)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(_outboxPath));
                File.Move(legacy, _outboxPath);
                Log.Info("Discord: the outbox was moved out of BepInEx/config into BepInEx/ClanWars/discord.");
            }
            catch (Exception ex) { Log.Warn("Discord: the outbox could not be moved out of BepInEx/config: " + ex.Message); }
        }

        // Switched on, keyed and addressed: the whole of the feature.
        public static bool Configured
        {
            get
            {
                // Read on every call. DiscordEnabled is live, Key is cached after its first read,
                // and BotUrl re-validates only when its text changes.
                return ModConfig.DiscordEnabled != null && ModConfig.DiscordEnabled.Value
                    && TryKey(out _, out _) && BotUrl != null;
            }
        }

        // The key, split on its first full stop. An empty part is not a key and anything those parts
        // hold afterwards is, at worst, refused by the bot.
        private static bool TryKey(out string keyId, out string secret)
        {
            keyId = secret = null;
            // Key never returns null, so IndexOf is always safe here.
            var k = Key;
            var dot = k.IndexOf('.');
            if (dot <= 0 || dot >= k.Length - 1) return false;
            keyId = k.Substring(0, dot);
            secret = k.Substring(dot + 1);
            return true;
        }

        private static string KeyPath { get { return Path.Combine(DataFolder, "clanwarsdiscord.key"); } }
        private static string OldKeyPath { get { return Path.Combine(DataFolder, "discord.key"); } }

        // Read once, and again after a key was adopted from the old setting.
        private static string _key;
        private static bool _keyRead;
        private static string Key
        {
            get
            {
                // The flag is set before the read, so a failed or empty read stays "" until
                // AdoptRetiredKey clears the flag.
                if (!_keyRead) {_keyRead = true;
                    RenameOldKeyFile();
                    try
                    {
                        // The file under the new name, taking the old name only until this one exists.
                        var path = File.Exists(KeyPath) ? KeyPath : File.Exists(OldKeyPath) ? OldKeyPath : null;
                        // Trimming removes a trailing newline left by an editor, which would
                        // otherwise end up in the secret and change every signature.
                        _key = path != null ? File.ReadAllText(path).Trim() : "";
                    }
                    catch (Exception ex)
                    {
                        _key = "";
                        Log.Warn("Discord: the key file could not be read: " + ex.Message);
                    }
                }
                // Both branches above assign _key, but the fallback still guarantees callers get
                // "" and never null.
                return _key ?? "";
            }
        }

        // Brings a key under the old file name to the new one.
        private static void RenameOldKeyFile()
        {
            try
            {
                // Leaves the old file untouched when the new name already exists, so an existing
                // key under the new name is never overwritten.
                if (File.Exists(KeyPath) || !File.Exists(OldKeyPath)) return;
                File.Move(OldKeyPath, KeyPath);
                Log.Info("Discord: BepInEx/ClanWars/discord.key is now BepInEx/ClanWars/clanwarsdiscord.key.");
            }
            catch (Exception ex) { Log.Warn("Discord: BepInEx/ClanWars/discord.key could not be renamed to clanwarsdiscord.key (" + ex.Message + "); rename it by hand."); }
        }

        // A DiscordKey line left in the config from before moves into the key file on its own,
        // so an updated server does not sit unconfigured; an empty line is the normal state and
        // writes nothing.
        internal static void AdoptRetiredKey(string pasted)
        {
            // Null and whitespace-only text count as empty and return without touching any file.
            pasted = (pasted ?? "").Trim();
            if (pasted.Length == 0) return;
            // Runs the rename first, so a key under the old file name counts as already present in
            // the check below.
            RenameOldKeyFile();
            try
            {
                // A key file holding only whitespace counts as empty and is overwritten.
                if (File.Exists(KeyPath) && File.ReadAllText(KeyPath).Trim().Length > 0)
                {
                    Log.Info("Discord: BepInEx/ClanWars/clanwarsdiscord.key already holds a key; the old DiscordKey line is dropped.");
                    return;
                }
                Directory.CreateDirectory(DataFolder);
                // The atomic write: no moment in which half a key sits at the path every boot reads.
                EconomySeal.AtomicWrite(KeyPath, Encoding.UTF8.GetBytes(pasted), null);
                // Forces the next Key read to pick up the file just written, so Configured can
                // turn true without a restart.
                _keyRead = false;
                Log.Info("Discord: the key from the old DiscordKey setting is now in BepInEx/ClanWars/clanwarsdiscord.key.");
            }
            catch (Exception ex) { Log.Warn("Discord: the key from the old DiscordKey setting could not be written to BepInEx/ClanWars/clanwarsdiscord.key (" + ex.Message + "); save it there by hand."); }
        }

        // The bot's address every server starts with.
        public const string DefaultBotUrl = "https://clanbot.example";

        // A changed text re-checks, so a typo fixed without restarting the server is picked up on
        // the very next line that reads it.
        private static string _urlTyped, _urlChecked;
        private static string BotUrl
        {
            get
            {
                var raw = (ModConfig.DiscordBotUrl?.Value ?? "").Trim().TrimEnd('/');
                // _urlTyped starts null and raw is never null, so the first call always validates.
                // Each distinct text logs its warning once.
                if (raw == _urlTyped) return _urlChecked;
                _urlTyped = raw;

                Uri uri = null;
                // TryCreate leaves uri null on failure anyway; the assignment keeps that explicit.
                if (raw.Length > 0 && !Uri.TryCreate(raw, UriKind.Absolute, out uri)) uri = null;

                if (raw.Length == 0) _urlChecked = DefaultBotUrl;
                else if (uri != null && uri.Scheme == Uri.UriSchemeHttps) _urlChecked = raw;
                else if (uri != null && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)
                {
                    _urlChecked = raw;
                    Log.Warn("Discord: DiscordBotUrl is plain http to this machine; use that for testing only.");
                }
                else
                {
                    _urlChecked = null;
                    Log.Warn("Discord: DiscordBotUrl must be an https:// address; nothing is sent until it is.");
                }
                return _urlChecked;
            }
        }

        // The Discord name a character is linked to, as the bot last reported it.
        public string LinkedName(long playerId)
        {
            // Null both for a character that is not linked and before any feed answer has arrived.
            return _links.TryGetValue(playerId, out var name) ? name : null;
        }

        public void Update(float dt)
        {
            // Replies are applied first, so a feed answer arriving this frame clears _inFlight and
            // updates _rosterWanted before the send decision below.
            while (_onGameThread.TryDequeue(out var act))
            {
                try { act(); } catch (Exception ex) { Log.Warn("Discord: a reply could not be applied: " + ex.Message); }
            }

            if (!Configured)
            {
                // Dropping the baseline means the first reading after the feature comes back only
                // records a new baseline, instead of reporting everything that changed while it
                // was off.
                _last = null;
                return;
            }

            var db = _server.Db;
            // Unreadable or recovering data is treated as untrustworthy: no roster diff, no online
            // check and no roster sent. Waiting events still go out.
            var trust = !db.Unreadable && !db.EconomicRecoveryRequired;
            // A roster on a suspect local copy would read as the clans vanishing.
            if (trust) DiffRoster(db);

            _outboxSaveTimer += dt;
            // The timer keeps counting while the outbox is clean, so the first Record after a
            // quiet spell is saved on the next frame.
            if (_outboxDirty && _outboxSaveTimer >= OutboxSaveSeconds) SaveOutbox();

            _sinceOnline += dt;
            if (_sinceOnline >= OnlineRefreshSeconds)
            {
                _sinceOnline = 0f;
                // The scan over every clan member runs only when a roster is not already due.
                if (trust && !_onlineDue && !SameOnline(db)) _onlineDue = true;
            }

            _sinceSend += dt;
            // While a feed is out, the timers above still advance but no second feed starts.
            if (_inFlight) return;
            if (_backoff > 0)
            {
                _backoff -= dt;
                // Backoff counts down by dt. The frame it reaches zero falls through to the send
                // checks, and _sinceSend has grown meanwhile, so a send follows at once.
                if (_backoff > 0) return;
            }

            var haveEvents = _outbox.Count > 0;
            var haveRoster = trust && RosterDue();
            // Example: events waiting and 2.5 s since the last send means a feed goes out. With
            // nothing waiting, the heartbeat below sends an empty feed once 30 s have passed.
            if ((haveEvents || haveRoster) && _sinceSend >= SendIntervalSeconds) { SendFeed(db); return; }
            if (_sinceSend >= HeartbeatSeconds) SendFeed(db);
        }

        // What the roster compares: each clan's names, colours, standing, allies and members.
        private static RosterShot Shoot(ClanDatabase db)
        {
            // The snapshot carries the database revision it was taken at, which DiffRoster uses to
            // skip readings where nothing changed.
            var shot = new RosterShot { revision = db.Revision };
            foreach (var c in db.Store.clans)
            {
                // Clans without an id are left out of every snapshot, so they are never reported
                // or sent.
                if (c == null || string.IsNullOrEmpty(c.id)) continue;
                var r = new ClanShot
                {
                    tag = c.tag != null ? c.tag : "", name = c.name != null ? c.name : "",
                    colourId = c.colourId, emblemId = c.emblemId, warbound = c.warbound,
                    bosses = c.bossesKilled != null ? c.bossesKilled.Count : 0,
                    retiring = c.inactivityCleanupStartedAt > 0 && c.abandonmentDeadline > 0
                        && c.inactivityCleanupStartedAt >= c.abandonmentDeadline
                };
                if (c.allies != null) foreach (var a in c.allies) r.allies.Add(a);
                // Members are keyed by player id, so a duplicate id in a clan keeps the last
                // entry.
                foreach (var m in c.members) r.members[m.playerId] = new MemberShot { name = m.name != null ? m.name : "", rank = m.rank };
                shot.clans[c.id] = r;
            }
            return shot;
        }

        // The same roster as far as the bot is concerned: when only something the roster does not
        // carry changed, there is nothing to send.
        private static bool SameRoster(RosterShot a, RosterShot b)
        {
            // Boss counts and the retiring flag are not compared, so a change in them alone does
            // not make a roster due.
            if (a.clans.Count != b.clans.Count) return false;
            foreach (var kv in a.clans)
            {
                ClanShot o;
                if (!b.clans.TryGetValue(kv.Key, out o)) return false;
                var x = kv.Value;
                if (x.tag != o.tag || x.name != o.name || x.colourId != o.colourId || x.emblemId != o.emblemId
                    || x.warbound != o.warbound || x.members.Count != o.members.Count || !x.allies.SetEquals(o.allies)) return false;
                foreach (var m in x.members)
                {
                    MemberShot p;
                    if (!o.members.TryGetValue(m.Key, out p) || p.name != m.Value.name || p.rank != m.Value.rank) return false;
                }
            }
            return true;
        }

        private bool RosterDue()
        {
            // Asked for by the bot, or the online members changed.
            if (_rosterWanted || _onlineDue) return true;
            if (_last == null) return false;
            // _last is replaced with a new object only when DiffRoster sees a new revision, so the
            // deep comparison runs once per new snapshot instead of every frame. Nulling
            // _comparedShot after an answer forces a fresh comparison.
            if (!ReferenceEquals(_last, _comparedShot)) { _comparedShot = _last; _comparedDiffers = _sentShot == null || !SameRoster(_last, _sentShot); }
            return _comparedDiffers;
        }

        /// <summary>
        /// Only clan members count. A player online without a clan is not in the set.
        /// </summary>
        private HashSet<long> OnlineMembers(ClanDatabase db)
        {
            var ids = new HashSet<long>();
            foreach (var c in db.Store.clans)
            {
                if (c == null || string.IsNullOrEmpty(c.id)) continue;
                foreach (var m in c.members) if (_server.IsOnline(m.playerId)) ids.Add(m.playerId);
            }
            return ids;
        }

        private bool SameOnline(ClanDatabase db)
        {
            // A fresh set is built each call and compared without regard to order.
            return OnlineMembers(db).SetEquals(_sentOnline);
        }

        // A roster revision that counts on from the base, above the last one sent. One above the
        // ceiling on disk waits until the raised ceiling is written.
        private bool TryRosterRevision(ClanDatabase db, out long revision)
        {
            // The base shifts database revisions into a range above earlier runs. The second term
            // keeps numbers rising when db.Revision itself stands still or falls.
            revision = Math.Max(_revisionBase + 1 + db.Revision, _lastRevisionSent + 1);
            if (revision > _revisionCeiling) _revisionCeiling = revision + RevisionReserve;
            // Only ceilings a finished write put on disk count. With no stored ceiling, the disk
            // value is 0, so the first roster of a run always waits for one save.
            return revision <= Interlocked.Read(ref _revisionCeilingOnDisk);
        }

        // The next sequence number; passing the ceiling raises it and writes it out.
        private long NextSeq()
        {
            var seq = _nextSeq++;
            if (seq > _seqCeiling)
            {
                _seqCeiling = seq + SeqReserve;
                SaveOutbox();
            }
            return seq;
        }

        // What changed in the clans since the last reading, as events: foundings, renames, colours,
        // allies, members, disbanded clans and finished moshpit duels.
        private void DiffRoster(ClanDatabase db)
        {
            // With the revision unchanged nothing is compared, but the notes are still dropped, so
            // a stale kick or abandonment note cannot label a later departure.
            if (_last != null && _last.revision == db.Revision)
            {
                _kickedBy.Clear();
                _abandoned.Clear();
                return;
            }

            var now = Shoot(db);
            // The first reading only sets the baseline; nothing before it is reported.
            if (_last == null)
            {
                _last = now;
                return;
            }

            foreach (var kv in now.clans)
            {
                var id = kv.Key;
                var clan = kv.Value;
                ClanShot was;
                if (!_last.clans.TryGetValue(id, out was))
                {
                    // The founder is the member holding the leader rank, shown as "?" when there
                    // is none. Other changes of a new clan are not compared in the pass that
                    // reports its founding.
                    var leader = clan.members.Values.FirstOrDefault(m => m.rank == (int)ClanRank.Leader);
                    Record("clan.founded", "public", One(id), "server.discord.clan_founded",
                        "The clan [{tag}] {name} was founded by {by}.",
                        Args("tag", clan.tag, "name", clan.name, "by", leader?.name ?? "?"), null);
                    continue;
                }

                if (was.tag != clan.tag || was.name != clan.name)
                    Record("clan.renamed", "public", One(id), "server.discord.clan_renamed", "[{oldtag}] {oldname} is now [{tag}] {name}.",
                        Args("oldtag", was.tag, "oldname", was.name, "tag", clan.tag, "name", clan.name), null);
                // Colour and emblem changes go to the clan's own scope only, unlike renames, which
                // are public.
                if (was.colourId != clan.colourId || was.emblemId != clan.emblemId)
                    Record("clan.colours", "clan", One(id), "server.discord.clan_colours", "[{tag}] chose new colours.", Args("tag", clan.tag), null);
                if (!was.warbound && clan.warbound)
                    Record("clan.warbound", "public", One(id), "server.discord.clan_warbound", "[{tag}] {name} has entered the war.",
                        Args("tag", clan.tag, "name", clan.name), null);
                // Reported only when the count rises. A lower count after a reset records nothing.
                if (clan.bosses > was.bosses)
                    Record("clan.boss", "public", One(id), "server.discord.clan_boss", "[{tag}] {name} has felled a boss ({count} so far).",
                        Args("tag", clan.tag, "name", clan.name, "count", clan.bosses.ToString(CultureInfo.InvariantCulture)), null);

                // An alliance between two clans that are both there is told once, by the lower id.
                foreach (var ally in clan.allies.Where(a => !was.allies.Contains(a)))
                {
                    // Example: "a" and "b" become allies. In the pass over "a", "a" sorts first
                    // and the event is recorded. In the pass over "b", "b" sorts after "a" and "a"
                    // is present, so it is skipped. An ally id missing from the roster is recorded
                    // with tag "?".
                    if (string.CompareOrdinal(id, ally) > 0 && now.clans.ContainsKey(ally)) continue;
                    ClanShot other;
                    var otherTag = now.clans.TryGetValue(ally, out other) ? other.tag : "?";
                    Record("ally.made", "public", Two(id, ally), "server.discord.ally_made", "[{tag}] and [{other}] are allies now.",
                        Args("tag", clan.tag, "other", otherTag), null);
                }
                foreach (var ally in was.allies.Where(a => !clan.allies.Contains(a)))
                {
                    // Ended alliances look at the previous snapshot, since the other clan may be
                    // gone now and its tag only survives there.
                    if (string.CompareOrdinal(id, ally) > 0 && _last.clans.ContainsKey(ally)) continue;
                    ClanShot other;
                    var otherTag = _last.clans.TryGetValue(ally, out other) ? other.tag : "?";
                    Record("ally.broken", "public", Two(id, ally), "server.discord.ally_broken", "The alliance between [{tag}] and [{other}] has ended.",
                        Args("tag", clan.tag, "other", otherTag), null);
                }

                foreach (var m in clan.members)
                {
                    MemberShot before;
                    // A member new to this clan counts as joined, even when they came straight
                    // from another clan; that clan reports them as left.
                    if (!was.members.TryGetValue(m.Key, out before))
                        Record("member.joined", "clan", One(id), "server.discord.member_joined", "{player} joined the clan.", Args("player", m.Value.name), null);
                    else if (before.rank != m.Value.rank)
                    {
                        // A rise to leader gets its own sentence. Any other rank change, up or
                        // down, uses the rank word in the feed's language.
                        if (m.Value.rank == (int)ClanRank.Leader)
                            Record("member.leader", "clan", One(id), "server.discord.member_leader", "{player} is the clan's leader now.", Args("player", m.Value.name), null);
                        else
                            Record("member.rank", "clan", One(id), "server.discord.member_rank", "{player} is now {rank}.",
                                Args("player", m.Value.name, "rank", RankWord(m.Value.rank)), null);
                    }
                }
                // Members of a clan that vanished entirely are not reported here, since only clans
                // still present are walked; the clan's own disband or abandon event stands for
                // them.
                foreach (var m in was.members.Where(x => !clan.members.ContainsKey(x.Key)))
                {
                    string by;
                    // A kick noted with a null name is reported with "?".
                    if (_kickedBy.TryGetValue(m.Key, out by))
                        Record("member.kicked", "clan", One(id), "server.discord.member_kicked", "{player} was removed from the clan by {by}.",
                            Args("player", m.Value.name, "by", by ?? "?"), null);
                    else
                        Record("member.left", "clan", One(id), "server.discord.member_left", "{player} left the clan.", Args("player", m.Value.name), null);
                }
            }

            foreach (var kv in _last.clans.Where(x => !now.clans.ContainsKey(x.Key)))
            {
                var gone = kv.Value;
                // A vanished clan counts as abandoned when it was noted by NoteAbandonment or was
                // already retiring in the last snapshot; otherwise it counts as disbanded.
                if (_abandoned.Contains(kv.Key) || gone.retiring)
                    Record("clan.abandoned", "public", One(kv.Key), "server.discord.clan_abandoned", "The clan [{tag}] {name} was abandoned and has been retired.",
                        Args("tag", gone.tag, "name", gone.name), null);
                else
                    Record("clan.disbanded", "public", One(kv.Key), "server.discord.clan_disbanded", "The clan [{tag}] {name} has disbanded.",
                        Args("tag", gone.tag, "name", gone.name), null);
            }

            foreach (var duel in db.Store.battleLog)
            {
                // Add runs before the outcome test, so each id is considered in one pass only.
                // Only entries with outcome 1 and a new id become events.
                if (string.IsNullOrEmpty(duel.id) || !_seenDuels.Add(duel.id) || duel.outcome != 1) continue;
                // Any winner id other than the challenger's is taken as the challenged side
                // winning.
                var challengerWon = duel.winnerId == duel.challengerId;
                var winner = challengerWon ? duel.challengerName : duel.challengedName;
                var loser = challengerWon ? duel.challengedName : duel.challengerName;
                var pit = PitName(duel.moshpitName);
                // An empty or whitespace-only pit name picks the sentence without a place.
                if (pit.Length == 0)
                    Record("duel.ended", "public", new List<string>(), "server.discord.duel_ended_unnamed", "{winner} beat {loser} in a moshpit duel.",
                        Args("winner", winner ?? "?", "loser", loser ?? "?"), null);
                else
                    Record("duel.ended", "public", new List<string>(), "server.discord.duel_ended", "{winner} beat {loser} in a duel at {pit}.",
                        Args("winner", winner ?? "?", "loser", loser ?? "?", "pit", pit), null);
            }

            _kickedBy.Clear();
            _abandoned.Clear();
            // Replaced only after all events are recorded, so the comparisons above all read the
            // same previous snapshot.
            _last = now;
        }

        private string RankWord(int rank)
        {
            var words = Words();
            // Any rank of 2 or more reads as leader, 1 as officer, and everything else as member.
            if (rank >= 2) return LocalizationRuntime.FormatIn(words, "server.discord.rank_leader", "leader", null);
            if (rank == 1) return LocalizationRuntime.FormatIn(words, "server.discord.rank_officer", "an officer", null);
            return LocalizationRuntime.FormatIn(words, "server.discord.rank_member", "a member", null);
        }

        // A moshpit named only by its number is written in the feed's language.
        private string PitName(string stored)
        {
            var name = (stored ?? "").Trim();
            var match = NumberedPit.Match(name);
            if (!match.Success) return name;
            // Example: "Moshpit 3" becomes the feed language's "Moshpit {number}" with 3 filled
            // in. "Moshpit Arena" does not match and is returned trimmed as it stands.
            return LocalizationRuntime.FormatIn(Words(), "ui.moshpit.numbered", "Moshpit {number}", Args("number", match.Groups[1].Value));
        }

        // The bot's language when it named one, otherwise the server's default.
        private string FeedLanguage
        {
            // The bot's choice wins, then the server's configured default, then "English".
            get { return _discordLanguage ?? ModConfig.DefaultLanguage?.Value ?? "English"; }
        }

        internal TranslationCatalog Words()
        {
            var words = LocalizationRuntime.CatalogIn(FeedLanguage);
            // The resolver is set once per catalog instance and captures that catalog, so item
            // names render in the same language as the sentence around them.
            if (words.ItemNameResolver == null)
                words.ItemNameResolver = prefab => GameNames.ItemName(prefab, words);
            return words;
        }

        // Noted where a player is kicked, while the name of who kicked is still known: by the next
        // roster reading only the missing member is left.
        public void NoteKick(Clan clan, ClanMember victim, string byName)
        {
            // A later kick of the same player overwrites the name. The note lives only until the
            // next DiffRoster pass.
            if (victim != null) _kickedBy[victim.playerId] = byName;
        }

        public void NoteAbandonment(Clan clan)
        {
            // A null clan is ignored. The note is read when the clan disappears from the roster
            // and cleared after each pass.
            if (clan != null) _abandoned.Add(clan.id);
        }

        // Raid events, called by the raid code when one is declared and when it ends; both carry
        // the raid's group key.
        public void OnRaidDeclared(Raid raid, Clan attacker, Clan defender)
        {
            if (raid == null || attacker == null || defender == null) return;
            // The camp or base choice picks both the localization key and the English fallback, so
            // the two always agree.
            var camp = raid.onOutpost;
            // The group key "raid:" plus the raid id is shared with OnRaidState's events, so
            // declaration and outcome carry the same key.
            Record("raid.declared", "public", Two(attacker.id, defender.id),
                camp ? "server.discord.raid_declared_camp" : "server.discord.raid_declared_base",
                camp ? "[{attacker}] has started a raid on [{defender}]'s camp." : "[{attacker}] has started a raid on [{defender}]'s base.",
                Args("attacker", attacker.tag, "defender", defender.tag, "place", camp ? "camp" : "base", "by", raid.declaredByName ?? "", "hold", raid.wardName ?? ""),
                "raid:" + raid.id);
        }

        public void OnRaidState(Raid raid, Clan attacker, Clan defender)
        {
            if (raid == null || attacker == null || defender == null) return;
            var group = "raid:" + raid.id;
            var camp = raid.onOutpost;
            var fields = Args("attacker", attacker.tag, "defender", defender.tag, "place", camp ? "camp" : "base");
            // Only the four finished states record an event. Any other state records nothing.
            switch (raid.State)
            {
                case RaidState.AttackerVictory:
                    fields["result"] = "captured";
                    Record("raid.ended", "public", Two(attacker.id, defender.id), camp ? "server.discord.raid_captured_camp" : "server.discord.raid_captured_base",
                        camp ? "[{attacker}] captured the camp of [{defender}]." : "[{attacker}] captured the base of [{defender}].", fields, group);
                    break;
                case RaidState.DefenderVictory:
                    fields["result"] = "held";
                    Record("raid.ended", "public", Two(attacker.id, defender.id), camp ? "server.discord.raid_held_camp" : "server.discord.raid_held_base",
                        camp ? "[{defender}] held their camp against [{attacker}]." : "[{defender}] held their base against [{attacker}].", fields, group);
                    break;
                case RaidState.WardDestroyed:
                    fields["result"] = "destroyed";
                    Record("raid.ended", "public", Two(attacker.id, defender.id), camp ? "server.discord.raid_destroyed_camp" : "server.discord.raid_destroyed_base",
                        camp ? "[{attacker}] destroyed the camp of [{defender}]; its land is nobody's now." : "[{attacker}] destroyed the base of [{defender}]; its land is nobody's now.", fields, group);
                    break;
                case RaidState.Over:
                    fields["result"] = "over";
                    Record("raid.ended", "public", Two(attacker.id, defender.id), "server.discord.raid_over",
                        "The raid of [{attacker}] on [{defender}] ended with nothing taken.", fields, group);
                    break;
            }
        }

        public void OnClanBattleEnded(ClanBattle battle, ClanBattleOutcome outcome, string winnerClan)
        {
            if (battle == null) return;
            // Both clans travel with every outcome. The kill counts for each side are always
            // filled in, and winner and loser fields only when a winner is named.
            var clans = Two(battle.challengerClan, battle.challengedClan);
            var fields = Args("challenger", battle.challengerTag, "challenged", battle.challengedTag,
                "kills1", battle.KillsOf(battle.challengerClan).ToString(CultureInfo.InvariantCulture),
                "kills2", battle.KillsOf(battle.challengedClan).ToString(CultureInfo.InvariantCulture));
            if (winnerClan != null)
            {
                var loser = battle.Opponent(winnerClan);
                fields["winner"] = battle.TagOf(winnerClan);
                fields["loser"] = battle.TagOf(loser);
                fields["winnerkills"] = battle.KillsOf(winnerClan).ToString(CultureInfo.InvariantCulture);
                fields["loserkills"] = battle.KillsOf(loser).ToString(CultureInfo.InvariantCulture);
            }
            switch (outcome)
            {
                case ClanBattleOutcome.Won:
                    // A win without a winning clan records nothing.
                    if (winnerClan == null) break;
                    Record("battle.ended", "public", clans, "server.discord.battle_won_kills", "[{winner}] won the clan battle against [{loser}], kills: {winnerkills} to {loserkills}.", fields, "battle:" + battle.id);
                    break;
                case ClanBattleOutcome.Draw:
                    Record("battle.ended", "public", clans, "server.discord.battle_draw_kills", "The clan battle between [{challenger}] and [{challenged}] was a draw, kills: {kills1} each.", fields, "battle:" + battle.id);
                    break;
                case ClanBattleOutcome.Forfeited:
                    // A forfeit with a known winner names both sides. Without one, the neutral
                    // forfeit sentence is used.
                    if (winnerClan != null)
                        Record("battle.ended", "public", clans, "server.discord.battle_forfeited", "[{loser}] forfeited the clan battle against [{winner}].", fields, "battle:" + battle.id);
                    else
                        Record("battle.ended", "public", clans, "server.discord.battle_forfeit", "The clan battle between [{challenger}] and [{challenged}] ended in a forfeit.", fields, "battle:" + battle.id);
                    break;
            }
        }

        // A purchase at the clan store, with the item under its name in the feed's language.
        public void OnPurchase(Clan clan, string buyerName, string item, string forName, long price)
        {
            if (clan == null) return;
            var words = Words();
            // Name lookup order: the table entry "store.item." + item, then the catalog's name for
            // the key, then the raw key, then "?".
            var label = LocalizationRuntime.FormatIn(words, "store.item." + item, StoreCatalog.ByKey(item)?.Name ?? item ?? "?", null);
            var fields = Args("buyer", buyerName ?? "?", "item", label, "key", item ?? "",
                "price", price.ToString(CultureInfo.InvariantCulture), "for", forName ?? "");
            // An empty or null forName picks the sentence without a recipient.
            if (!string.IsNullOrEmpty(forName))
                Record("store.purchase", "clan", One(clan.id), "server.discord.store_purchase_for",
                    "{buyer} bought {item} for {for} at the clan store ({price} Hacksilver).", fields, null);
            else
                Record("store.purchase", "clan", One(clan.id), "server.discord.store_purchase",
                    "{buyer} bought {item} at the clan store for {price} Hacksilver.", fields, null);
        }

        // A trade record for the clan's channel, rendered in the feed's language, with the other
        // clan's tag in front.
        private void OnTradeLogged(string clanId, string kind, string otherTag, string text)
        {
            // Configured is checked here as well, since this handler runs for every trade record,
            // even while the feature is off.
            if (!Configured || string.IsNullOrEmpty(clanId)) return;
            var words = Words();
            string wire;
            // Kinds outside the map travel as "trade.other"; the map is case-sensitive.
            if (kind == null || !TradeKinds.TryGetValue(kind, out wire)) wire = "other";
            // The text goes through the catalog's Render first and is escaped afterwards, so
            // markdown in the rendered result is shown literally.
            var rendered = EscapeMarkdown(words.Render(text ?? ""));
            if (!string.IsNullOrEmpty(otherTag)) rendered = "[" + EscapeMarkdown(otherTag) + "] " + rendered;
            // Uses RecordRendered directly, because the text is already complete and is not filled
            // from a key.
            RecordRendered("trade." + wire, "clan", One(clanId), rendered,
                Args("kind", kind ?? "", "other", otherTag ?? "",
                    "kindLabel", LocalizationRuntime.FormatIn(words, "ui.trade.event." + wire, kind ?? "", null)),
                null);
        }

        // The start and the end of a season.
        public void OnSeasonStarted(int season, long endsAt)
        {
            // The end is given as a yyyy-MM-dd date in UTC, whatever the server's own time zone.
            Record("season.started", "public", new List<string>(), "server.discord.season_started",
                "Clan Wars season {season} has begun. It ends {ends}.",
                Args("season", season.ToString(CultureInfo.InvariantCulture),
                    "ends", DateTimeOffset.FromUnixTimeSeconds(endsAt).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), null);
        }

        public void OnSeasonEnded(int season, string title, string text)
        {
            // Title and text are joined with a newline and recorded as given, with no localization
            // key and no escaping applied here.
            RecordRendered("season.ended", "public", new List<string>(), title + "\n" + text,
                Args("season", season.ToString(CultureInfo.InvariantCulture)), null);
        }

        // -----------------------------------------------------------------
        // Linking a character to a Discord account, and the admins' check that the bot accepts
        // this server's key.
        //
        // The client asks for these on behalf of a player; the answer goes back to that player as
        // text. Each is a request signed with the server's key, exactly like the feed.
        // -----------------------------------------------------------------
        public const string VerbLink = "discord_link";
        /// <summary>
        /// Verbs the client sends for linking and checking; IsVerb below tells them apart from
        /// other commands.
        /// </summary>
        public const string VerbCode = "discord_code";
        public const string VerbUnlink = "discord_unlink";
        public const string VerbStatus = "discord_status";
        public const string VerbTest = "discord_test";

        public static bool IsVerb(string verb) { return verb == VerbLink || verb == VerbCode || verb == VerbUnlink || verb == VerbStatus || verb == VerbTest; }

        /// <summary>
        /// Every answer reaches the player later through Rpc.SendText, once Update has applied the
        /// queued reply. Status is answered at once from the links already known.
        /// </summary>
        public void HandleCommand(long peer, long playerId, string playerName, string verb, List<string> args, bool admin)
        {
            if (!Configured) { Rpc.SendText(peer, "Discord is not switched on for this server."); return; }
            // The world id is read once here and goes into each request below.
            var world = WorldId;

            if (verb == VerbStatus)
            {
                var linked = LinkedName(playerId);
                Rpc.SendText(peer, linked != null ? "Discord: this character is linked to " + linked + "." : "Discord: this character is not linked.");
                return;
            }

            if (verb == VerbLink)
            {
                // Arguments are joined with spaces and a leading @ is removed, so "@some name"
                // becomes "some name". 1 to 40 characters are accepted.
                var username = string.Join(" ", (args ?? new List<string>()).ToArray()).Trim().TrimStart('@');
                if (username.Length == 0 || username.Length > 40) { Rpc.SendText(peer, "Type your Discord username: the one under your name in your Discord profile, not your nickname."); return; }
                Post("/v1/link/start", DiscordWire.LinkStart(world, playerId, playerName, username), delegate(JNode answer, string refused)
                {
                    var status = answer?.Get("status")?.AsString("") ?? "unavailable";
                    var name = answer?.Get("discordName")?.AsString("") ?? username;
                    // The code's validity is shown as at least 60 s, 600 s when the bot gives
                    // none. The retry wait is at least 1 s.
                    var valid = Math.Max(60, answer?.Get("secondsValid")?.AsInt(0) ?? 600);
                    var wait = Math.Max(1, answer?.Get("retryAfterSeconds")?.AsInt() ?? 0);
                    switch (status)
                    {
                        case "code_sent":
                            Rpc.SendText(peer, "Discord: a code was sent to " + name + " by private message. Type it in the clan panel within " + ClanServer.FormatSeconds(valid) + ".");
                            break;
                        case "code_in_discord":
                            Rpc.SendText(peer, "Discord: no private message could be sent to " + name + ". Get the code from the Discord link channel, then type it in the clan panel.");
                            break;
                        case "not_found":
                            Rpc.SendText(peer, "<color=red>Discord: no member called " + username + " in the server's Discord. Check the spelling and that you have joined it.</color>");
                            break;
                        case "rate_limited":
                            Rpc.SendText(peer, "<color=red>Discord: too many requests. Try again in " + ClanServer.FormatSeconds(wait) + ".</color>");
                            break;
                        case "blocked":
                            Rpc.SendText(peer, "<color=red>Discord: that account has refused this character.</color>");
                            break;
                        default:
                            Rpc.SendText(peer, "<color=red>Discord: linking is unavailable right now. Try again later.</color>");
                            break;
                    }
                });
                return;
            }

            if (verb == VerbCode)
            {
                // Only digits are kept, so "12 34-56" becomes "123456". Anything but exactly six
                // digits is refused before any request goes out.
                var code = new string(string.Join("", (args ?? new List<string>()).ToArray()).Where(char.IsDigit).ToArray());
                if (code.Length != 6) { Rpc.SendText(peer, "Type the 6-digit code from the Discord message."); return; }
                Post("/v1/link/code", DiscordWire.LinkCode(world, playerId, code), delegate(JNode answer, string refused)
                {
                    var status = answer?.Get("status")?.AsString("") ?? "unavailable";
                    var name = answer?.Get("discordName")?.AsString("") ?? "";
                    var left = answer?.Get("triesLeft")?.AsInt() ?? 0;
                    switch (status)
                    {
                        case "linked":
                            // The link is stored right away. The next answered feed replaces the
                            // whole map with the bot's list.
                            _links[playerId] = name;
                            Rpc.SendText(peer, "<color=#7CFC00>Discord: linked to " + name + ". Your clan's tag and channels follow by themselves.</color>");
                            _server.RefreshViews();
                            break;
                        case "wrong_code": Rpc.SendText(peer, "<color=red>Discord: wrong code. Tries left: " + left + ".</color>"); break;
                        case "expired": Rpc.SendText(peer, "<color=red>Discord: that code has expired. Start again with Send me a code.</color>"); break;
                        case "no_request": Rpc.SendText(peer, "<color=red>Discord: no code is waiting for this character. Start with Send me a code.</color>"); break;
                        default: Rpc.SendText(peer, "<color=red>Discord: linking is unavailable right now. Try again later.</color>"); break;
                    }
                });
                return;
            }

            if (verb == VerbUnlink)
            {
                Post("/v1/link/unlink", DiscordWire.Unlink(world, playerId), delegate(JNode answer, string refused)
                {
                    // A null answer covers a refusal, an unreachable bot and an unreadable body
                    // alike.
                    if (answer == null) { Rpc.SendText(peer, "<color=red>Discord: linking is unavailable right now. Try again later.</color>"); return; }
                    var removed = answer.Get("removed")?.AsBool(false) ?? false;
                    // Only a removal the bot confirms drops the local entry. The views are
                    // refreshed either way.
                    if (removed) _links.Remove(playerId);
                    Rpc.SendText(peer, removed ? "Discord: unlinked. Your clan tag and channels in Discord have been removed." : "Discord: this character was not linked.");
                    _server.RefreshViews();
                });
                return;
            }

            if (verb == VerbTest)
            {
                if (!admin) { Rpc.SendText(peer, "Server admins only."); return; }
                Post("/v1/test", DiscordWire.Test(world, "1.2.3"), delegate(JNode answer, string refused)
                {
                    // These three refusal codes mean the bot rejected the key itself. Any other
                    // null answer is reported as the bot not being reached.
                    if (answer == null && (refused == "unknown_key" || refused == "bad_signature" || refused == "removed")) { Rpc.SendText(peer, "<color=red>Discord: the bot refused this server's key.</color>"); return; }
                    if (answer == null && refused == "paused") { Rpc.SendText(peer, "<color=orange>Discord: the key is good, but Clan Wars Herald has paused this server.</color>"); return; }
                    if (answer == null) { Rpc.SendText(peer, _lastProblem != null ? "<color=red>Discord: the bot could not be reached (" + _lastProblem + ").</color>" : "<color=red>Discord: the bot could not be reached.</color>"); return; }
                    var discord = answer.Get("discordServerName")?.AsString("");
                    var game = answer.Get("gameServerName")?.AsString("") ?? "";
                    // The key counts as accepted only when the answer's ok field reads as "true".
                    if (answer.Get("ok")?.AsString("") != "true") { Rpc.SendText(peer, "<color=red>Discord: the bot refused this server's key.</color>"); return; }
                    if (string.IsNullOrEmpty(discord))
                    {
                        Rpc.SendText(peer, "<color=orange>Discord: the key is good, but the bot is no longer in that Discord server.</color>");
                        return;
                    }
                    Rpc.SendText(peer, "<color=#7CFC00>Discord: connected. This server feeds \"" + game + "\" in the Discord server \"" + discord + "\".</color>");
                });
            }
        }

        /// <summary>
        /// The world id comes from the running game when there is one, otherwise from the ledger's
        /// stored world.
        /// </summary>
        private string WorldId { get { return (ZNet.instance != null ? ZNet.instance.GetWorldUID() : _server.Db.Store.ledgerWorld).ToString(CultureInfo.InvariantCulture); } }

        private void SendFeed(ClanDatabase db)
        {
            var trust = !db.Unreadable && !db.EconomicRecoveryRequired;
            // Trust and roster need are read again here, since a forced send can come from
            // Update's heartbeat branch as well.
            var sendRoster = trust && RosterDue();
            var coverageIncomplete = false;
            JNode roster = null;
            RosterShot shotSent = null;
            HashSet<long> onlineSent = null;
            int budget = MaxBodyChars - 4096;
            long sentRevision = 0;
            // When the revision still waits for its ceiling, the roster stays out of this feed,
            // and the flag below triggers the save it needs.
            if (sendRoster && !TryRosterRevision(db, out sentRevision))
            {
                // A revision above the ceiling on disk waits for the next save; the events still travel.
                sendRoster = false;
                coverageIncomplete = true;
            }
            if (sendRoster)
            {
                onlineSent = OnlineMembers(db);
                // The online predicate marks which members are online inside the roster body.
                roster = DiscordWire.Roster(db, sentRevision, onlineSent.Contains);
                budget -= roster.ToJson(false).Length;
                // The snapshot as it is now. If DiffRoster replaces _last while the request is
                // out, the answer records this older snapshot as sent, so the newer one still
                // compares as different.
                shotSent = _last;
                // Raised when the request is built, even if it later fails, so a later roster
                // never reuses this number.
                _lastRevisionSent = sentRevision;
            }

            // Only what is on disk may travel: a number that is not written down yet is not safe to
            // have acknowledged.
            var sendable = Interlocked.Read(ref _seqCeilingOnDisk);
            var events = new List<JNode>();
            long topSeq = 0;
            foreach (var e in _outbox)
            {
                if (e.seq > sendable) { coverageIncomplete = true; break; }      // waits for the ceiling to be written
                // The event cap ends the batch; the rest waits for the next instalment.
                if (events.Count >= MaxEventsPerSend) break;
                var encoded = EventNode(e);
                var len = encoded.ToJson(false).Length;
                // An event larger than the remaining budget waits when anything is packed before
                // it or a roster is aboard. Alone, it goes anyway. Example: a 250000-character
                // roster leaves 8048, so a 9000-character event waits for a feed without a roster.
                if (len > budget)
                {
                    if (events.Count > 0) break;
                    if (roster != null) break;
                }
                events.Add(encoded);
                budget -= len;
                topSeq = e.seq;
            }
            // What waited on the disk gets its save now, unless one is already running.
            if (coverageIncomplete && _saving.IsCompleted) SaveOutbox();
            // The highest number the bot may acknowledge from this feed. Example: _nextSeq 1501
            // and 1000 on disk give 1000, even though events up to 1500 exist locally.
            var lastSeq = Math.Min(_nextSeq - 1, sendable);

            var body = DiscordWire.Feed(WorldId, _worldName, "1.2.3",
                ModConfig.DefaultLanguage?.Value ?? "English",
                db.EconomicRecoveryRequired, db.Unreadable,
                _server.OnlinePlayerCount, Time.realtimeSinceStartup, roster, events, lastSeq);
            // The send interval restarts at sending time, not when the answer arrives.
            _sinceSend = 0f;
            _inFlight = true;
            // Lets NoteDropped tell which gap markers may already be in this request.
            _inFlightTopSeq = topSeq;

            Post("/v1/feed", body, delegate(JNode answer, string refused)
            {
                _inFlight = false;
                _inFlightTopSeq = 0;
                if (answer == null)
                {
                    // The pause is noted from the refusal code as well as from the pause flag in
                    // an answer, so a paused bot is logged whichever way it reports it.
                    if (refused == "paused" && !_pausedByHost) { _pausedByHost = true; Log.Warn("Discord: the bot has paused this server; nothing is mirrored until it resumes."); }
                    // Example: the first failure waits 10 s, then 20, 40, 80, 160 and 300, which
                    // stays the cap.
                    _backoff = Mathf.Min(300f, _backoff <= 0f ? 10f : _backoff * 2f);
                    return;
                }
                _backoff = 0f;
                if (!_everAnswered) { _everAnswered = true; Log.Info("Discord: the bot answered; this server is in step with it."); }

                // Example: events 5 to 9 are sent and the answer acknowledges 7. Events 5, 6 and 7
                // are removed; 8 and 9 stay and go again. Acknowledged gap markers come off too.
                var ack = answer.Get("ackSeq")?.AsLong() ?? 0;
                // Acknowledged numbers come off; and not one above the newest number sent, which could
                // only be a bot that has seen a longer outbox than was written here.
                if (ack > 0 && ack <= lastSeq && _outbox.RemoveAll(e => e.seq <= ack) > 0)
                {
                    _outboxDirty = true;
                    // The rest goes in the next instalment, not after a whole interval.
                    if (_outbox.Count > 0) _sinceSend = SendIntervalSeconds;
                }
                // Only now, and only if this build's roster was the one that was answered. A roster in
                // flight when DiffRoster changed _last must not hide that change.
                if (sendRoster)
                {
                    // Reset only on an answer, so a failed roster stays due and goes again.
                    _sentShot = shotSent; _comparedShot = null; _sentOnline = onlineSent; _onlineDue = false;
                }

                // A missing field, or anything other than "true", means no roster is wanted.
                _rosterWanted = answer.Get("wantRoster")?.AsString("") == "true";
                var p = answer.Get("paused")?.AsString("") == "true";
                if (p != _pausedByHost)
                {
                    _pausedByHost = p;
                    Log.Warn(p ? "Discord: the bot has paused this server; nothing is mirrored until it resumes." : "Discord: the bot serves this server again.");
                }
                var lang = answer.Get("language")?.AsString("");
                // The bot's language text is mapped to a canonical code. An empty text returns the
                // feed to the server's default.
                var code = string.IsNullOrEmpty(lang) ? null : LanguageFiles.Canonical(lang);
                if (code != _discordLanguage)
                {
                    _discordLanguage = code;
                    Log.Info("Discord: event text is written in " + FeedLanguage + ".");
                    // The game's item names are reloaded only when the language really changed.
                    GameNames.Warm(Words().Language);
                }

                var notice = answer.Get("notice")?.AsString("");
                // A notice is logged once. Its disappearance is logged once as back in step.
                if (!string.IsNullOrEmpty(notice) && notice != _lastProblem) { _lastProblem = notice; Log.Warn("Discord: " + notice); }
                else if (string.IsNullOrEmpty(notice) && _lastProblem != null) { _lastProblem = null; Log.Info("Discord: in step with the bot."); }

                // The map is replaced wholesale by the list in this answer. Entries without a
                // player id or name are skipped.
                _links.Clear();
                foreach (var l in answer.GetArray("links").Items)
                {
                    var pid = l.Get("playerId")?.AsLong() ?? 0;
                    var nm = l.Get("discordName")?.AsString("");
                    if (pid != 0 && !string.IsNullOrEmpty(nm)) _links[pid] = nm;
                }
            }, true);
        }

        // -----------------------------------------------------------------
        // Outgoing requests, signed for the bot.
        // -----------------------------------------------------------------
        // One client for the whole process.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // The request goes out on a ThreadPool task; the answer is applied back on the game thread.
        // The exact body bytes are signed together with the key id, a timestamp and a nonce.
        private void Post(string route, JNode body, Action<JNode, string> onAnswer, bool feed = false)
        {
            // URL and key are read when the request is made, so a changed address applies from the
            // next request.
            var url = BotUrl;
            string keyId, secret;
            // With no URL or key the callback runs at once, on the caller's thread, with a null
            // answer.
            if (url == null || !TryKey(out keyId, out secret)) { onAnswer(null, null); return; }

            var json = body.ToJson(false);
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = NewNonce();
            // The signature covers the exact JSON string that is sent below, so the body must not
            // be re-serialized after this point.
            var sig = Sign(secret, keyId, ts, nonce, json);

            // Everything from here runs on a pool thread. Only local values cross over, and the
            // answer is handed back through the queue.
            Task.Run(async () =>
            {
                JNode parsed = null;
                string problem = null, refusal = null;
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url + route))
                    {
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        req.Headers.TryAddWithoutValidation("X-CW-Key", keyId);
                        req.Headers.TryAddWithoutValidation("X-CW-Timestamp", ts.ToString(CultureInfo.InvariantCulture));
                        req.Headers.TryAddWithoutValidation("X-CW-Nonce", nonce);
                        req.Headers.TryAddWithoutValidation("X-CW-Signature", sig);

                        using (var resp = await Http.SendAsync(req).ConfigureAwait(false))
                        {
                            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // A 2xx body is parsed; an empty or unparsable body gives a null
                            // answer, which callers treat like a failure. A non-2xx body is read
                            // for its problem field, which becomes the refusal.
                            if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300)
                            {
                                parsed = SafeParse(text);
                            }
                            else
                            {
                                refusal = ProblemOf(text);
                                problem = "the bot answered " + (int)resp.StatusCode + (refusal != null ? " (" + refusal + ")" : "");
                            }
                        }
                    }
                }
                catch (Exception ex) { problem = ex.GetType().Name + (ex.Message != null ? ": " + ex.Message : ""); }

                // Runs on the game thread from Update, so _lastProblem and the callers' state are
                // touched there.
                _onGameThread.Enqueue(delegate
                {
                    // A problem is logged only when its text differs from the last one logged.
                    if (problem != null && problem != _lastProblem)
                    {
                        _lastProblem = problem;
                        Log.Warn("Discord: " + (feed ? "the feed could not be delivered: " : "a request failed: ") + problem);
                    }
                    else if (problem == null && parsed != null && _lastProblem != null && feed
                        && (parsed.Get("notice") == null || parsed.Get("notice").AsString("").Length == 0))
                    {
                        // Only a feed answer without a notice of its own clears the problem.
                        _lastProblem = null;
                        Log.Info("Discord: the bot is reachable again.");
                    }
                    // Called in every case, so the feed's _inFlight is always cleared, whether the
                    // request succeeded or not.
                    onAnswer(parsed, refusal);
                });
            });
        }

        private static JNode SafeParse(string text)
        {
            // An empty text or invalid JSON gives null rather than throwing.
            try { return string.IsNullOrEmpty(text) ? null : JNode.Parse(text); }
            catch (Exception) { return null; }
        }

        private static string ProblemOf(string text)
        {
            // Null when the body is not JSON or carries no problem field.
            return SafeParse(text)?.Get("problem")?.AsString("");
        }

        // -----------------------------------------------------------------
        // Records
        // -----------------------------------------------------------------
        // Records one event in the feed's language. Every field value is escaped for Discord markdown
        // before it is filled into the sentence for `key`, since clan names, tags, player names and
        // item names are player-chosen; `english` is the fallback for a table without the key. The
        // fields themselves travel unescaped beside the text.
        private void Record(string kind, string scope, List<string> clanIds, string key, string english,
            Dictionary<string, string> args, string groupKey = null)
        {
            // Checked before any text is built, so with the feature off no translation work is
            // done and nothing is numbered.
            if (!Configured) return;
            var safe = new Dictionary<string, string>();
            // Only the copies filled into the sentence are escaped. The raw args travel as fields,
            // so the bot sees the names exactly as players typed them.
            if (args != null) foreach (var kv in args) safe[kv.Key] = EscapeMarkdown(kv.Value);
            // A missing key falls back to the English sentence with the same placeholders filled.
            var text = LocalizationRuntime.FormatIn(Words(), key, english, safe);
            RecordRendered(kind, scope, clanIds, text, args, groupKey);
        }

        private void RecordRendered(string kind, string scope, List<string> clanIds, string text, Dictionary<string, string> fields, string groupKey)
        {
            if (!Configured) return;
            // NextSeq may queue a save on its own when it passes the sequence ceiling.
            _outbox.Add(new PendingEvent
            {
                seq = NextSeq(), at = ClanDatabase.Now(), kind = kind, scope = scope,
                text = text ?? "", groupKey = groupKey,
                clanIds = clanIds ?? new List<string>(), fields = fields ?? new Dictionary<string, string>()
            });

            // Example: with now at 1000000, the cutoff is 395200, and every non-gap event stamped
            // earlier is removed. Gap markers are never aged out.
            var cutoff = ClanDatabase.Now() - OutboxMaxAgeSeconds;
            var removed = _outbox.RemoveAll(e => e.at < cutoff && e.kind != Kinds.Gap);
            // Over the cap, the oldest non-gap events go first. When only gap markers are left,
            // the loop stops.
            while (_outbox.Count > OutboxMaxEvents)
            {
                var i = _outbox.FindIndex(e => e.kind != Kinds.Gap);
                if (i < 0) break;
                _outbox.RemoveAt(i);
                removed++;
            }
            // Counts both the aged and the capped drops in one gap marker. That marker takes a
            // sequence number of its own.
            if (removed > 0) NoteDropped(removed);

            _outboxDirty = true;
        }

        /// <summary>
        /// Example: a gap marker at seq 40 already counts 5, and the feed in flight reaches seq 30.
        /// Three more drops give a single new marker counting 8 and remove the old one. Had the
        /// feed reached seq 45, the old marker would stay and the new one would count only 3.
        /// </summary>
        private void NoteDropped(int count)
        {
            var inFlight = _inFlightTopSeq;
            var i = _outbox.FindLastIndex(e => e.kind == Kinds.Gap && e.seq > inFlight);
            // The folded marker's count is added in, so one marker carries the running total until
            // it goes out.
            var dropped = count + (i >= 0 ? _outbox[i].dropped : 0);
            var printable = dropped.ToString(CultureInfo.InvariantCulture);
            var gap = new PendingEvent
            {
                seq = NextSeq(), at = ClanDatabase.Now(), kind = Kinds.Gap, scope = Scopes.Admin, dropped = dropped,
                text = LocalizationRuntime.FormatIn(Words(), "server.discord.gap_count", "The game server could not reach the bot for a long time; events dropped: {dropped}.", Args("dropped", printable)),
                fields = Args("dropped", printable)
            };
            // The newest gap not yet in flight is folded into this one, so the count accumulates in
            // a single marker.
            if (i >= 0) _outbox.RemoveAt(i);
            _outbox.Add(gap);
        }

        // -----------------------------------------------------------------
        // Persistence
        // -----------------------------------------------------------------
        private void LoadOutbox()
        {
            // Without a stored ceiling, revisions start from the clock value, and the disk ceiling
            // stays 0 until the first save.
            _revisionBase = _revisionCeiling = ClockRevision();
            try
            {
                if (!File.Exists(_outboxPath)) return;
                var root = JNode.Parse(File.ReadAllText(_outboxPath));
                // A missing or zero nextSeq is taken as 1.
                long nextSeq = Math.Max(1L, root.Get("nextSeq")?.AsLong() ?? 1);
                var stored = root.Get("seqCeiling");
                // An older file without seqCeiling is treated as if the usual reserve above its
                // last number had been written.
                _seqCeiling = stored != null ? Math.Max(0L, stored.AsLong()) : nextSeq - 1 + SeqReserve;
                // Numbering resumes above the ceiling, so anything the previous run may have sent
                // up to that ceiling is never reused.
                _nextSeq = Math.Max(nextSeq, _seqCeiling + 1);
                var storedRevision = root.Get("revisionCeiling");
                if (storedRevision != null)
                    _revisionBase = _revisionCeiling = _revisionCeilingOnDisk = Math.Max(0L, storedRevision.AsLong());

                foreach (var node in root.GetArray("events").Items)
                {
                    var e = new PendingEvent
                    {
                        seq = node.Get("seq")?.AsLong() ?? 0, at = node.Get("at")?.AsLong() ?? 0,
                        kind = node.Get("kind")?.AsString(""), scope = node.Get("scope")?.AsString(""),
                        text = node.Get("text")?.AsString(""), groupKey = node.Get("groupKey")?.AsString()
                    };
                    foreach (var c in node.GetArray("clanIds").Items) e.clanIds.Add(c.AsString(""));
                    var f = node.Get("fields");
                    if (f != null) foreach (var kv in f.Properties) e.fields[kv.Key] = kv.Value.AsString("");
                    string dropped;
                    if (e.kind == Kinds.Gap && e.fields.TryGetValue("dropped", out dropped))
                        long.TryParse(dropped, NumberStyles.Integer, CultureInfo.InvariantCulture, out e.dropped);
                    // Entries without a positive seq are left out.
                    if (e.seq > 0) _outbox.Add(e);
                }
                // The file is written in ascending order, but one edited by hand may not be.
                _outbox.Sort(delegate(PendingEvent a, PendingEvent b) { return a.seq.CompareTo(b.seq); });
                // A stored event at or above nextSeq pushes numbering past it.
                if (_outbox.Count > 0 && _outbox[_outbox.Count - 1].seq >= _nextSeq) _nextSeq = _outbox[_outbox.Count - 1].seq + 1;
                // Everything just loaded counts as on disk, so its numbers may be sent at once.
                _seqCeiling = _seqCeilingOnDisk = Math.Max(_seqCeiling, _nextSeq - 1);
            }
            catch (Exception ex)
            {
                Log.Warn("Discord: the outbox could not be read and starts empty: " + ex.Message);
                // An unreadable file restarts numbering at 1, and the next NextSeq raises the
                // ceiling and saves a fresh outbox over the old one.
                _outbox.Clear();
                _nextSeq = 1;
                _seqCeiling = _seqCeilingOnDisk = 0;
                _revisionBase = _revisionCeiling = ClockRevision();
                // A zero disk ceiling holds rosters back until the first save finishes.
                _revisionCeilingOnDisk = 0;
            }
        }

        // Takes a copy of the outbox on the game thread and writes it behind the writes already
        // queued; the ceilings count as on disk only once the write succeeded.
        private void SaveOutbox()
        {
            _outboxSaveTimer = 0f;
            _outboxDirty = false;
            // The list is copied on the game thread, so Record can keep adding while the write
            // runs.
            var events = _outbox.ToArray();
            var nextSeq = _nextSeq;
            var seqCeiling = _seqCeiling;
            var revisionCeiling = _revisionCeiling;
            var path = _outboxPath;
            // Each write is chained behind the previous one, so writes land in the order they were
            // queued. The chain continues whether or not the previous write succeeded.
            _saving = _saving.ContinueWith(_ =>
            {
                // A failed write leaves the on-disk ceilings where they were, so events above them
                // stay held back until a later save succeeds.
                if (!WriteOutbox(path, events, nextSeq, seqCeiling, revisionCeiling)) return;
                Interlocked.Exchange(ref _seqCeilingOnDisk, seqCeiling);
                Interlocked.Exchange(ref _revisionCeilingOnDisk, revisionCeiling);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Returns true only after the atomic write completed. Any error is logged at most once a
        /// minute, and false is returned.
        /// </summary>
        private static bool WriteOutbox(string path, PendingEvent[] events, long nextSeq, long seqCeiling, long revisionCeiling)
        {
            try
            {
                var list = JNode.Array();
                foreach (var e in events) list.Add(EventNode(e));
                var json = JNode.Object().Set("nextSeq", nextSeq).Set("seqCeiling", seqCeiling)
                    .Set("revisionCeiling", revisionCeiling).Set("events", list).ToJson(false);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The atomic write means a crash never leaves half a file for LoadOutbox to
                // reject.
                EconomySeal.AtomicWrite(path, Encoding.UTF8.GetBytes(json), null);
                return true;
            }
            catch (Exception ex)
            {
                Log.WarnSeldom("discord-outbox", "Discord: the outbox could not be saved: " + ex.Message, TimeSpan.FromMinutes(1));
                return false;
            }
        }

        // Revisions after a restart start from the wall clock, above the ones sent before.
        private static long ClockRevision() { return ClanDatabase.Now() * 4; }

        /// <summary>
        /// The same encoding serves both the file and the feed, so a stored event goes out exactly
        /// as it was recorded.
        /// </summary>
        private static JNode EventNode(PendingEvent e)
        {
            return DiscordWire.Event(e.seq, e.at, e.kind, e.scope, e.clanIds, e.text, e.fields, e.groupKey);
        }

        private static List<string> One(string id) { return new List<string> { id }; }

        private static List<string> Two(string a, string b) { return new List<string> { a, b }; }

        // Name and value in turn; a missing value is empty.
        private static Dictionary<string, string> Args(params string[] pairs)
        {
            var args = new Dictionary<string, string>();
            // Example: Args("a", "x", "b") gives only {a: "x"}, because a trailing name without a
            // value is dropped. A null value becomes "".
            for (var i = 0; i + 1 < pairs.Length; i += 2) args[pairs[i]] = pairs[i + 1] ?? "";
            return args;
        }

        // Escapes Discord markdown and breaks mentions and links with a zero-width space.
        internal static string EscapeMarkdown(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length + 8);
            foreach (var ch in text)
            {
                if ("\\*_~`|>#[]()".IndexOf(ch) >= 0) sb.Append('\\');
                sb.Append(ch);
                if (ch == '@' || ch == '.' || ch == ':' || ch == '/') sb.Append('\u200B');
            }
            return sb.ToString();
        }

        private static string SafeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            // Only an empty name falls back to "world". A name made wholly of invalid characters
            // becomes underscores.
            foreach (var ch in name) sb.Append(invalid.Contains(ch) ? '_' : ch);
            return sb.Length != 0 ? sb.ToString() : "world";
        }

        internal static string Sign(string secret, string keyId, long timestamp, string nonce, string body)
        {
            // The signed message is keyId, timestamp, nonce and body joined with newlines. The
            // result is a base64 HMAC-SHA256 keyed with the UTF-8 secret.
            var message = keyId + "\n" + timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + nonce + "\n" + body;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }

        private static string NewNonce()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // Sixteen random bytes give 24 base64 characters, 22 once the padding is removed.
            return Convert.ToBase64String(bytes).TrimEnd('=');
        }

        /// <summary>
        /// Matches the whole text, "Moshpit" followed by digits only, and captures the digits for
        /// the localized name.
        /// </summary>
        private static readonly Regex NumberedPit = new Regex("\\AMoshpit (\\d+)\\z", RegexOptions.CultureInvariant);

        // The trade log's kinds and the names they go by on the wire.
        private static readonly Dictionary<string, string> TradeKinds = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Returned"] = "returned",
            ["Delivered"] = "delivered",
            ["Route opened"] = "route_opened",
            ["Route closed"] = "route_closed",
            ["Declined"] = "declined",
            ["Countered"] = "countered",
            ["Cancelled"] = "cancelled",
            ["Withdrawn"] = "withdrawn",
            ["Post lost"] = "post_lost",
            ["Post removed"] = "post_removed",
            ["Offer sent"] = "offer_sent",
            ["Offer received"] = "offer_received",
            ["Trade agreed"] = "agreed"
        };

        private sealed class MemberShot
        {
            public string name;
            public int rank;
        }

        private sealed class ClanShot
        {
            public string tag;
            public string name;
            public int colourId;
            public int emblemId;
            public int bosses;
            public bool warbound;
            public bool retiring;
            public HashSet<string> allies = new HashSet<string>();
            public Dictionary<long, MemberShot> members = new Dictionary<long, MemberShot>();
        }

        /// <summary>
        /// One reading of the roster, keyed by clan id, with the database revision it was taken at.
        /// </summary>
        private sealed class RosterShot
        {
            public long revision;
            public Dictionary<string, ClanShot> clans = new Dictionary<string, ClanShot>();
        }

        /// <summary>
        /// One outbox entry as stored and sent. Dropped is used only by gap markers.
        /// </summary>
        private sealed class PendingEvent
        {
            public long seq;
            public long at;
            public string kind;
            public string scope;
            public string text;
            public string groupKey;
            public long dropped;
            public List<string> clanIds = new List<string>();
            public Dictionary<string, string> fields = new Dictionary<string, string>();
        }

        // The game's own item names in the feed's language, read from its localization tables.
        private static class GameNames
        {
            private static string _language;
            private static Dictionary<string, string> _words;

            public static string ItemName(string prefab, TranslationCatalog words)
            {
                // Resolution order: the prefab's item token, then this language's table, then the
                // game's own localization, and the prefab name when all of these fail.
                var go = ClanClient.ResolvePrefab(prefab);
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var token = drop == null ? null : drop.m_itemData?.m_shared?.m_name;
                if (string.IsNullOrEmpty(token)) return prefab;
                // A token without the leading $ is not a table key and goes through the catalog's
                // Render instead.
                if (!token.StartsWith("$", StringComparison.Ordinal)) return words.Render(token);
                string name;
                if (In(words.Language).TryGetValue(token.Substring(1), out name) && name.Length > 0) return name;
                // The game's localizer is the fallback when the table has no non-empty entry; an
                // exception from it gives the prefab name.
                try { return Localization.instance.Localize(token); }
                catch (Exception) { return prefab; }
            }

            public static void Warm(string language)
            {
                // Called when the language is set or changes, so the table is read before names
                // are needed.
                In(language);
            }

            private static Dictionary<string, string> In(string language)
            {
                // Only one language is cached. Asking for another rereads every table and replaces
                // the cache.
                if (_words != null && language == _language) return _words;
                var words = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    var settings = Resources.Load<LocalizationSettings>("LocalizationSettings");
                    if (settings != null && settings.Localizations != null)
                    {
                        foreach (var table in settings.Localizations)
                        {
                            if (table != null) ReadColumn(table.text, language, words);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Discord: the game's " + language + " item names could not be read (" + ex.Message + "); items go by the server's own names.");
                }
                // Cached even when the read failed, so a broken table is not reread on every item
                // name.
                _language = language;
                _words = words;
                return words;
            }

            // One language's column of a localization CSV: the first row names the languages, the
            // first column holds the keys, and an empty cell falls back to the second column.
            private static void ReadColumn(string csv, string language, Dictionary<string, string> into)
            {
                // Example: with header "key,English,German" and the row "$item_a,Sword,", German
                // gives the entry $item_a = "Sword", taken from the second column because the
                // German cell is empty.
                if (string.IsNullOrEmpty(csv)) return;
                var row = new List<string>();
                var cell = new StringBuilder();
                var quoted = false;
                var header = true;
                var column = -1;
                var pos = 0;
                while (true)
                {
                    var atEnd = pos >= csv.Length;
                    // The end of the text is treated as one last newline, so a final row without a
                    // line break is still read.
                    var ch = atEnd ? '\n' : csv[pos++];
                    if (!atEnd && ch == '"')
                    {
                        // Inside quotes, a doubled quote stands for one literal quote. Any other
                        // quote toggles quoting.
                        if (quoted && pos < csv.Length && csv[pos] == '"') { cell.Append('"'); pos++; }
                        else quoted = !quoted;
                        continue;
                    }
                    // Inside quotes, commas and newlines belong to the cell.
                    if (!atEnd && quoted) { cell.Append(ch); continue; }
                    if (ch == ',') { row.Add(cell.ToString()); cell.Length = 0; continue; }
                    if (ch != '\n') { cell.Append(ch); continue; }

                    row.Add(cell.ToString());
                    cell.Length = 0;
                    if (header)
                    {
                        header = false;
                        // The language column is found by its trimmed header name. Without one,
                        // nothing is read from this table.
                        column = row.FindIndex(n => n.Trim() == language);
                        if (column < 0) return;
                    }
                    else if (row.Count > column && row[0].Length > 0 && !row[0].StartsWith("//", StringComparison.Ordinal))
                    {
                        var text = row[column].Trim();
                        // A later table's entry for the same key replaces an earlier one.
                        into[row[0]] = text.Length > 0 ? text : row.Count > 1 ? row[1].Trim() : "";
                    }
                    row.Clear();
                    if (atEnd) break;
                }
            }
        }

        /// <summary>
        /// The kind strings events carry. Record calls spell them out directly; Gap is the one the
        /// outbox logic compares against.
        /// </summary>
        private static class Kinds
        {
            public const string ClanFounded = "clan.founded";
            public const string ClanDisbanded = "clan.disbanded";
            public const string ClanAbandoned = "clan.abandoned";
            public const string ClanRenamed = "clan.renamed";
            public const string ClanColours = "clan.colours";
            public const string ClanWarbound = "clan.warbound";
            public const string ClanBoss = "clan.boss";
            public const string MemberJoined = "member.joined";
            public const string MemberLeft = "member.left";
            public const string MemberKicked = "member.kicked";
            public const string MemberRank = "member.rank";
            public const string MemberLeader = "member.leader";
            public const string AllyMade = "ally.made";
            public const string AllyBroken = "ally.broken";
            public const string RaidDeclared = "raid.declared";
            public const string RaidBegun = "raid.begun";
            public const string RaidEnded = "raid.ended";
            public const string BattleEnded = "battle.ended";
            public const string DuelEnded = "duel.ended";
            public const string StorePurchase = "store.purchase";
            public const string SeasonStarted = "season.started";
            public const string SeasonEnded = "season.ended";
            public const string Gap = "feed.gap";
        }

        /// <summary>
        /// The routes Post is called with; the calls above spell them out directly.
        /// </summary>
        private static class Routes
        {
            public const string Feed = "/v1/feed";
            public const string LinkStart = "/v1/link/start";
            public const string LinkCode = "/v1/link/code";
            public const string Unlink = "/v1/link/unlink";
            public const string Test = "/v1/test";
        }

        /// <summary>
        /// Who an event is meant for. Gap markers go to the admin scope.
        /// </summary>
        private static class Scopes
        {
            public const string Public = "public";
            public const string Clan = "clan";
            public const string Admin = "admin";
        }
    }
}
