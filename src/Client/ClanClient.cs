using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Relics;
using ClanWars.Store;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>
    /// The local player's recollection of the clan, kept tidy for the UI: who is a member of which clan,
    /// who is peaceful, the claims and outposts and ongoing raids, the shared ward settings, and the outstanding clan proposals and invites. Rebuilt each
    /// time the server sends a snapshot.
    /// </summary>
    public class ClanClient
    {
        public static ClanClient Instance = new ClanClient();

        public ClanStateView State = new ClanStateView();

        // ---- Rules and honours ----------
        private ClanWars.Model.HonourRules         _honours     = new ClanWars.Model.HonourRules();
        private string                              _honoursFrom;

        /// <summary>The rules in force: the server's from the snapshot when valid, otherwise this machine's own. Kept light: read every frame.</summary>
        public ClanWars.Model.SyncConfig Rules
            => _snapshot != null && _snapshot.config != null && _snapshot.config.valid
                ? _snapshot.config : LocalRules();

        /// <summary>
        /// True once a server has shown no sign of running the mod, so its rules are nowhere to be found and the rules of a clanless game are
        /// applied instead. False while unknown.
        /// </summary>
        public bool ServerWithoutClanWars { get; private set; }

        /// <summary>The per-player privileges, decoded from the rules.</summary>
        public ClanWars.Model.HonourRules Honours
        {
            get
            {
                var text = Rules.honours ?? "";
                // Decoding runs only when the rules text differs from the text last decoded, so a
                // frame that reads Honours with unchanged rules reuses the parsed object. A null
                // honours string is compared as empty, so it decodes once and then stays cached.
                if (text != _honoursFrom) { _honours = ClanWars.Model.HonourRules.Decode(text); _honoursFrom = text; }
                return _honours;
            }
        }

        // Cached below: the HUD reads this every frame.
        private SyncConfig _localRules;
        private bool       _localRulesVanilla;
        private int        _localRulesAt;
        private const int  LocalRulesMillis = 2000;

        /// <summary>
        /// Used when the snapshot has no valid settings: this machine's own configuration, re-read every couple of seconds, or the rules of a clanless
        /// game when the server does not run clan wars.
        /// </summary>
        private SyncConfig LocalRules()
        {
            var noServer = ServerWithoutClanWars;
            var now      = Environment.TickCount;
            // The cache is rebuilt when it is empty, when the server-without-clan-wars verdict has
            // flipped since it was built, or after LocalRulesMillis. The tick difference stays
            // correct across Environment.TickCount wrapping, since int subtraction wraps too.
            if (_localRules == null || _localRulesVanilla != noServer
                                    || now - _localRulesAt >= LocalRulesMillis)
            {
                _localRules = noServer ? VanillaRules() : ModConfig.ToSync(false);
                _localRulesVanilla = noServer;
                _localRulesAt      = now;
            }
            return _localRules;
        }

        /// <summary>The rules of a game with no clans in it, used when the server does not run clan wars.</summary>
        private static SyncConfig VanillaRules()
        {
            var r = ModConfig.ToSync(false);
            r.clanPvpEnabled = false; r.peacefulClansEnabled = false; r.pvpDamageMultiplier = 1f;
            r.pvpBowDamageMultiplier = 1f; r.pvpMagicDamageMultiplier = 1f; r.spawnSafeRadius = 0;
            r.moshpitShieldRadius = 0; r.buildRequiresTerritory = false; r.chestsNeedClanGround = false;
            r.bedsNeedShelter = true;
            // The things only a clan can do withdraw with the clan system: a clanless game has no wards to raid,
            // no battles to run and no renown to earn.
            r.raidingEnabled = false; r.fireSpreads = false;
            r.clanBattlesEnabled = false; r.clanTamesEnabled = false; r.renownEnabled = false;
            return r;
        }

        /// <summary>The honours this player holds, in the wire's bit layout; 0 while unknown.</summary>
        public int HonourMask(long playerId)
            => playerId != 0 && _honourMasks.TryGetValue(playerId, out var m) ? m : 0;

        // ---- Seasons ----------------------------------------------------------------------------------------

        /// <summary>The season in progress on this server, or a disabled one when that knowledge has not arrived.</summary>
        public SyncSeason Season => _snapshot?.season ?? NoSeason;

        /// <summary>The season reward entry of this player's clan, or null when there is none.</summary>
        public SyncReward RewardEntryOf(long playerId)
        {
            var clan = playerId == 0 ? null : ClanIdOf(playerId);
            return clan != null && _seasonRewards.TryGetValue(clan, out var entry) ? entry : null;
        }

        /// <summary>The reward percentage of a clan, 0 when there is no entry.</summary>
        public int RewardOfClan(string clanId)
            => clanId != null && _seasonRewards.TryGetValue(clanId, out var entry) ? entry.percent : 0;

        /// <summary>The seconds left in the season, counted down since the last snapshot (each snapshot restarts it).</summary>
        public long SeasonSecondsLeft
            => (long)UnityEngine.Mathf.Max(0, Season.secondsLeft - SinceSnapshot);

        /// <summary>The reward percentage of a player's clan; 0 when none.</summary>
        public int RewardOf(long playerId)
            => playerId != 0 ? RewardOfClan(ClanIdOf(playerId)) : 0;

        /// <summary>Does this player wear the crown: in the champion clan of the running season?</summary>
        public bool WearsCrown(long playerId)
        {
            var season = Season;
            if (!season.enabled || string.IsNullOrEmpty(season.championClan)) return false;
            return ClanIdOf(playerId) == season.championClan;
        }

        /// <summary>
        /// Seconds since the knowledge behind these claims, raids and ward settings was taken from the server (each snapshot restarts it).
        /// </summary>
        public float SinceSnapshot => UnityEngine.Time.realtimeSinceStartup - _snapshotTime;

        /// <summary>True once a snapshot (even an empty one) has arrived from the server.</summary>
        public bool HasClanTable => _snapshotReceived;

        /// <summary>
        /// True once this player's claim list can be taken as it is: the server sent the state, the server runs no clan wars, registration gave up,
        /// or this is a dedicated server.
        /// </summary>
        public bool ClaimsKnown => _stateReceived
            || ServerWithoutClanWars || _registerAttempts >= MaxRegisterAttempts
            || (ZNet.instance != null && ZNet.instance.IsDedicated());

        // ------------------------------------------------------------------ Inputs (from network) ---------------------

        /// <summary>Apply a snapshot from the server (called by the client network code when one arrives).</summary>
        public void ApplySnapshot(Snapshot snap)
        {
            if (snap == null) return;
            // Any snapshot counts as proof that the server runs clan wars, and it clears an
            // earlier verdict that it did not.
            HeardFromServer();
            _snapshot      = snap;
            _snapshotTime  = UnityEngine.Time.realtimeSinceStartup;
            _snapshotReceived = true;
            RelicItems.RefreshTexts();
            StoreItems.RefreshTexts();
            EmblemText.Invalidate();
            // Every lookup is cleared and rebuilt from this snapshot alone, so a player, peer or
            // clan missing from it is forgotten rather than kept from an older one.
            _playerToClan.Clear();
            _peerToPlayer.Clear();
            _clansById.Clear();
            _combatants.Clear();
            foreach (var id in snap.combatants) _combatants.Add(id);
            _honourMasks.Clear();
            foreach (var h in snap.honours) _honourMasks[h.playerId] = h.mask;
            _seasonRewards.Clear();
            // Entries without a clan id or with a zero or negative percent are left out, so
            // RewardOfClan and RewardEntryOf report them the same as having no entry.
            foreach (var r in snap.seasonRewards)
                if (!string.IsNullOrEmpty(r.clanId) && r.percent > 0) _seasonRewards[r.clanId] = r;
            foreach (var c in snap.clans)
            {
                _clansById[c.id] = c;
                foreach (var m in c.members)
                {
                    // If a player appears under two clans in one snapshot, the clan listed later
                    // wins. A zero peer is never mapped, because PlayerIdOfPeer treats 0 as
                    // unknown.
                    _playerToClan[m.playerId] = c.id;
                    if (m.peer != 0) _peerToPlayer[m.peer] = m.playerId;
                }
            }
            Log.Debug($"Snapshot: {snap.clans.Count} clan(s).");
            // Ward radii after this snapshot; and the pages open for it repaint.
            ClanWard.ApplyRadii();
            ClanUI.MarkDirty();
        }

        /// <summary>Forget everything (disconnected, wiped).</summary>
        public void Reset()
        {
            WagerTransfers.Reset();
            // An empty snapshot replaces null, so the methods that read _snapshot.raids or
            // _snapshot.clans directly keep working after a reset.
            _snapshot = new Snapshot();
            _playerToClan.Clear(); _peerToPlayer.Clear(); _clansById.Clear(); _combatants.Clear(); _honourMasks.Clear(); _seasonRewards.Clear();
            State = new ClanStateView(); _snapshotReceived = false; _stateReceived = false;
            _registerAttempts = 0; _registerRetry = 0f;
            // Clearing _localRules forces the next Rules read to rebuild the local settings
            // instead of keeping the vanilla ones from the last server.
            _serverHeard = false; ServerWithoutClanWars = false; _localRules = null; CharacterReport.Reset();
            RelicClient.ResetSession();
            Recent.Clear(); EmblemText.Invalidate();
            ClanUI.MarkDirty();
        }

        /// <summary>The clan id a player (by id) belongs to in the current snapshot, or null.</summary>
        public string ClanIdOf(long playerId)
            => _playerToClan.TryGetValue(playerId, out var c) ? c : null;

        /// <summary>The account UserID behind a network peer, when this snapshot knows the link.</summary>
        public long PlayerIdOfPeer(long peer)
        {
            if (peer == 0) return 0;
            var me = Player.m_localPlayer;
            // The local player's own peer is answered from the live player object, so it resolves
            // even before any snapshot lists this player's peer.
            if (me != null && ZNet.instance != null && peer == ZNet.instance.LocalPlayerCharacterID.UserID)
                return me.GetPlayerID();
            return _peerToPlayer.TryGetValue(peer, out var id) ? id : 0;
        }

        /// <summary>The clan with this id in the current snapshot, or null.</summary>
        public SyncClan ClanById(string id)
            => id != null && _clansById.TryGetValue(id, out var c) ? c : null;

        /// <summary>The id of the clan wearing this tag in the current snapshot, or null.</summary>
        public string ClanIdOfTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            foreach (var c in _clansById.Values)
                if (string.Equals(c.tag, tag, StringComparison.OrdinalIgnoreCase)) return c.id;
            return null;
        }

        /// <summary>
        /// Is this player in a position to fight: outside a peaceful clan, or warbound in one. While
        /// peaceful clans is off the whole world is in the fight.
        /// </summary>
        public bool IsCombatant(long playerId) => !Rules.peacefulClansEnabled || _combatants.Contains(playerId);

        /// <summary>True when this server has peaceful clans and this player is not to get into a fight.</summary>
        public bool IsPeaceful(long playerId) => playerId != 0 && Rules.peacefulClansEnabled && !_combatants.Contains(playerId);

        /// <summary>True when a clan is warbound (or peaceful clans is off, in which case every clan is in the fight).</summary>
        public bool IsClanWarbound(string clanId)
        {
            if (!Rules.peacefulClansEnabled) return true;
            var c = ClanById(clanId);
            return c != null && c.warbound;
        }

        /// <summary>
        /// This clan's outpost piece limit: the world's limit plus the bought camps, held at the peaceful limit while the clan is peaceful.
        /// </summary>
        public int OutpostPieceLimit(string clanId)
        {
            int l = Rules.outpostPieceLimit;
            var clan = string.IsNullOrEmpty(clanId) ? null : ClanById(clanId);
            // Bought camps add only when the world has a positive limit. A limit of 0 or less is
            // passed through unchanged.
            if (l > 0 && clan != null) l += clan.storeCamps * Store.StoreConfig.CampStep;
            // Peaceful clans are held at the peaceful limit; warbound clans keep the full limit.
            return SyncConfig.PeacefulCap(l, Rules.peacefulOutpostPieceLimit,
                                          !string.IsNullOrEmpty(clanId) && !IsClanWarbound(clanId));
        }

        /// <summary>A clan's membership capacity: the world's maximum size plus the buyable member extras; 0 when unlimited.</summary>
        public int MemberLimit(SyncClan clan)
        {
            int l = Rules.maxClanSize;
            // A limit of 0 or less means unlimited, and store extras do not turn it into a limit.
            if (l <= 0) return 0;
            return l + (clan != null ? clan.storeMembers : 0);
        }

        /// <summary>True when the clan wearing this tag is warbound or unknown, or when peaceful clans is off.</summary>
        public bool IsClanTagWarbound(string tag)
        {
            if (!Rules.peacefulClansEnabled) return true;
            var clan = _snapshot.clans.FirstOrDefault(c => string.Equals(c.tag, tag, StringComparison.OrdinalIgnoreCase));
            // An unknown tag counts as warbound. This differs from IsClanWarbound, which returns
            // false for an unknown clan id.
            return clan == null || clan.warbound;
        }

        /// <summary>The war symbol beside a clan's name: crossed swords, red when warbound, pale otherwise.</summary>
        public string StatusIcon(string clanId)
        {
            var colour = IsClanWarbound(clanId) ? "#C86F6F" : "#E8E8E8";
            return $" <color={colour}>⚔</color>";
        }

        /// <summary>The clan in the current snapshot that wears this tag (ignoring case), or null.</summary>
        public SyncClan ClanByTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            return _snapshot.clans.FirstOrDefault(c => string.Equals(c.tag, tag, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The tag in its brackets with the clan's standing beside it - one form, put together in one place.</summary>
        public string DecoratedTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return "";
            var clan = _snapshot.clans.FirstOrDefault(c => string.Equals(c.tag, tag, StringComparison.OrdinalIgnoreCase));
            return "[" + tag + "]" + StatusIcon(clan != null ? clan.id : null);
        }

        /// <summary>The identity colour of a clan; 0 when not chosen.</summary>
        public int ColourIdOfClan(string clanId)
        {
            var c = ClanById(clanId);
            return c != null ? c.colourId : 0;
        }

        /// <summary>The identity colour of one player's clan; see ColourIdOfClan.</summary>
        public int ColourIdOf(long playerId) => ColourIdOfClan(ClanIdOf(playerId));

        /// <summary>True when the rules ask for clan colours and emblems to be drawn on things.</summary>
        public bool ColoursOnThings => Rules.clanColours;

        /// <summary>Colours already taken by other clans for the given emblem.</summary>
        public HashSet<int> TakenColours(int emblemId, string exceptClanId)
        {
            var taken = new HashSet<int>();
            bool forEmblem = ClanEmblems.IsEmblem(emblemId);
            // A clan with a colour but no emblem holds the colour outright; otherwise the colour is taken together with the emblem.
            foreach (var c in AllClans())
                if (c.id != exceptClanId && ClanColours.IsColour(c.colourId)
                    && (c.emblemId == 0 || (forEmblem && c.emblemId == emblemId) || (!forEmblem && exceptClanId != null)))
                    taken.Add(c.colourId);
            return taken;
        }

        /// <summary>Emblems already taken by other clans with the given colour.</summary>
        public HashSet<int> TakenEmblems(int colourId, string exceptClanId)
        {
            var taken = new HashSet<int>();
            if (!ClanColours.IsColour(colourId)) return taken; // no colour chosen yet: nothing is reserved
            // A clan holding this colour without an emblem blocks every emblem for it.
            foreach (var c in AllClans())
                if (c.id != exceptClanId && c.colourId == colourId)
                {
                    // A colour held with no emblem reserves every emblem for that colour.
                    if (c.emblemId == 0) foreach (var e in ClanEmblems.All) taken.Add(e.Id);
                    else taken.Add(c.emblemId);
                }
            return taken;
        }

        /// <summary>The player's clan tag as known right now, or null.</summary>
        public string TagOf(long playerId) => ClanById(ClanIdOf(playerId))?.tag;

        /// <summary>The claim whose centre sits nearest the given point (within its radius), or null.</summary>
        public SyncClaim ClaimAt(UnityEngine.Vector3 point, float extraRadius = 0f)
        {
            // The radius is at least 1 even if the rules say 0 or less, and a negative extraRadius
            // is ignored. The search compares squared distances on the horizontal x/z plane only,
            // so height does not matter.
            var radius = Math.Max(1f, Rules.claimRadius) + Math.Max(0, extraRadius);
            SyncClaim best = null;
            var      bestD = radius * radius;
            foreach (var c in State.claims)
            {
                var dx = c.x - point.x; var dz = c.z - point.z;
                var d  = dx * dx + dz * dz;
                // The comparison uses <=, so when two claims are the same distance away the later
                // one in the list wins. Each hit also shrinks the bound, so the nearest claim ends
                // up chosen.
                if (d <= bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// <summary>The outpost whose centre sits nearest the given point (within the outpost radius), or null.</summary>
        public SyncOutpost OutpostAt(UnityEngine.Vector3 point, float extraRadius = 0f)
        {
            var radius = Math.Max(1f, Rules.outpostRadius) + Math.Max(0, extraRadius);
            SyncOutpost best = null;
            var         bestD = radius * radius;
            foreach (var o in State.outposts)
            {
                var dx = o.x - point.x; var dz = o.z - point.z;
                var d  = dx * dx + dz * dz;
                if (d <= bestD) { bestD = d; best = o; }
            }
            return best;
        }

        /// <summary>The clan id whose claim or outpost (within range) covers a point, preferring a claim, or null when the point is on nobody's ground.</summary>
        public string ClanHolding(UnityEngine.Vector3 point, float extraRadius = 0f)
        {
            var c = ClaimAt(point, extraRadius);
            if (c != null) return c.clanId;
            var o = OutpostAt(point, extraRadius);
            return o == null ? null : o.clanId;
        }

        /// <summary>Send a clan command - from the clans panel (or the quests panel, the relic window, ...).</summary>
        public void Command(string verb, params string[] args) => Send(verb, new List<string>(args));

        // ------------------------------------------------------------------ Raids / wards ------------------------------

        /// <summary>Every raid the server knows of, active and recent.</summary>
        public List<SyncRaid> AllRaids() => _snapshot?.raids ?? new List<SyncRaid>();

        /// <summary>Every battle the server knows of - finished ones too.</summary>
        public List<SyncBattle> AllBattles() => _snapshot?.battles ?? new List<SyncBattle>();

        /// <summary>The moshpit altars the server knows of.</summary>
        public List<SyncMoshpit> AllMoshpits() => _snapshot?.moshpits ?? new List<SyncMoshpit>();

        /// <summary>The boss altars the server knows of.</summary>
        public List<SyncLandmark> AllBossAltars() => _snapshot?.bossAltars ?? new List<SyncLandmark>();

        /// <summary>The raid still on (being sieged) over the given ward, or null.</summary>
        public SyncRaid ActiveRaidOnWard(long wardUser, uint wardId)
        {
            foreach (var r in _snapshot.raids)
                if (r.active && r.wardUser == wardUser && r.wardId == wardId)
                    return r;
            return null;
        }

        /// <summary>Is there an ongoing raid (either direction) between these two clans? (If so, `aIsAttacker' says which side <paramref name="clanA" /> is on.)</summary>
        public bool HasActiveRaid(string clanA, string clanB, out bool aIsAttacker)
        {
            aIsAttacker = false;
            if (clanA == null || clanB == null) return false;
            foreach (var r in _snapshot.raids)
            {
                if (!r.active) continue;
                if (r.attackerClan == clanA && r.defenderClan == clanB) { aIsAttacker = true; return true; }
                if (r.attackerClan == clanB && r.defenderClan == clanA) { aIsAttacker = false; return true; }
            }
            return false;
        }

        /// <summary>The raid the local player's clan is currently taking part in (attacker or defender), or null.</summary>
        public SyncRaid MyActiveRaid()
        {
            var me = MyClan();
            if (me == null) return null;
            foreach (var r in _snapshot.raids)
                if (r.active && (r.attackerClan == me.id || r.defenderClan == me.id))
                    return r;
            return null;
        }

        /// <summary>The active raid locking this clan down - its own raid as attacker or defender, or one of its allies'; null when none.</summary>
        public SyncRaid RaidLocking(string clanId)
        {
            var me = ClanById(clanId);
            if (me == null) return null;
            foreach (var r in _snapshot.raids)
            {
                if (!r.active) continue;
                if (r.attackerClan == clanId || r.defenderClan == clanId) return r;
                // An ally's raid locks this clan as well. The first active match found in list
                // order is returned.
                if (me.allies.Contains(r.attackerClan) || me.allies.Contains(r.defenderClan)) return r;
            }
            return null;
        }

        // ------------------------------------------------------------------ Clans -----------------------------------

        /// <summary>All clans known right now, in no particular order.</summary>
        public List<SyncClan> AllClans() => _snapshot?.clans ?? new List<SyncClan>();

        /// <summary>This player's rank in their own clan, as the state reports it.</summary>
        public ClanRank MyRank() => (ClanRank)State.myRank;

        /// <summary>True when this player's rank in their clan is at least the given one (they are not clanless).</summary>
        public bool MyRankAtLeast(ClanRank rank) => MyClan() != null && MyRank() >= rank;

        /// <summary>The local player's own clan (from the current snapshot), or null.</summary>
        public SyncClan MyClan()
        {
            var me = Player.m_localPlayer;
            return me == null ? null : ClanById(ClanIdOf(me.GetPlayerID()));
        }

        /// <summary>
        /// The relation between two players right now, going by the newest snapshot: allies need both clans to want it, so a one-sided alliance counts as
        /// rivals. A player not in a clan at all is neutral.
        /// </summary>
        public Relation RelationBetween(long a, long b)
        {
            if (a == 0 || b == 0) return Relation.Neutral;
            if (a == b) return Relation.Self;
            var ca = ClanIdOf(a);
            var cb = ClanIdOf(b);
            if (ca == null || cb == null) return Relation.Neutral;
            if (ca == cb) return Relation.SameClan;
            var clanA = ClanById(ca);
            var clanB = ClanById(cb);
            // An alliance must be listed by both clans. A one-sided listing, or a clan missing
            // from the snapshot, counts as rival.
            return clanA != null && clanB != null && clanA.allies.Contains(cb) && clanB.allies.Contains(ca)
                 ? Relation.Ally : Relation.Rival;
        }

        /// <summary>Unity frame tick: ask for a (re)registration while waiting for the first state, or ask for a refresh while the state shows no clan.</summary>
        public void Update(float dt)
        {
            WagerTransfers.Tick(dt);
            NoticeServerWithoutClanWars();
            // No clan even though the snapshot has one for our account (the load-order race on first boot):
            // ask once every few seconds until the clan turns up - much cheaper than a login retry cycle.
            if (_snapshotReceived && Rpc.Ready && MyClan() != null && string.IsNullOrEmpty(State.clanId))
            {
                _stateRetry -= dt;
                if (_stateRetry <= 0f)
                {
                    _stateRetry = MyClanRetrySeconds;
                    Send("ui_refresh", new List<string>());
                }
            }
            // Registration stops once the state arrives or after MaxRegisterAttempts sends. With 6
            // attempts every 5 s, that is about 25-30 s before it gives up.
            if (_stateReceived || !Rpc.Ready || _registerAttempts >= MaxRegisterAttempts) return;
            var me = Player.m_localPlayer;
            if (me == null) return;
            _registerRetry -= dt;
            if (_registerRetry > 0f) return;
            _registerRetry = RegisterRetrySeconds;
            var id = me.GetPlayerID();
            // A zero player id is not sent. The retry timer is already reset, so the next try
            // comes a full interval later without counting as an attempt.
            if (id == 0) return;
            Rpc.SendRegister(id, me.GetPlayerName());
            _registerAttempts++;
            // Still nothing after the whole cycle: the server presumably does not run Clan Wars (or our RPCs
            // could not be registered). One log line, and the UI says what we know instead of guessing.
            if (_registerAttempts >= MaxRegisterAttempts)
            {
                Log.Warn($"No clan data from the server after {_registerAttempts} attempts - it may not be running Clan Wars.");
                ClanCenterNotice.Show(LocalizationRuntime.SourceText("ui.client.server_without_mod")); // JSON key: ui.client.server_without_mod
            }
        }

        /// <summary>Mark the server as one without clan wars when, in a session, nothing has been heard from it and no handshake welcomed this player.</summary>
        private void NoticeServerWithoutClanWars()
        {
            // The check runs every frame until the server is heard from. Being connected with a
            // local player, not being the server and not welcomed by the handshake is taken as the
            // sign.
            if (ServerWithoutClanWars || _serverHeard || Player.m_localPlayer == null || !Rpc.Ready) return;
            // The server itself, or a player the server welcomed, is not on a server without the mod.
            if (Compat.IsServer() || Handshake.Welcomed) return;
            ServerWithoutClanWars = true;
            Log.Info("This server does not run Clan Wars: its rules are not enforced here.");
            ClanUI.MarkDirty();
        }

        /// <summary>A server answered: it is not a server without clan wars, whatever was believed before.</summary>
        private void HeardFromServer()
        {
            _serverHeard = true;
            if (!ServerWithoutClanWars) return;
            ServerWithoutClanWars = false;
            Log.Info("This server runs Clan Wars after all: its rules apply.");
        }

        // ------------------------------------------------------------------ Output ------------------------------------

        /// <summary>
        /// Put a line in the client chat window (so the player sees the server's reply), rendered for display. Safe to call before the chat object
        /// exists - falls back to the log. The history below keeps the raw line.
        /// </summary>
        public static void Print(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            var shown = LocalizationRuntime.Render(line);
            if (Chat.instance != null) Chat.instance.AddString(shown);
            else Log.Info(shown);
            Recent.Add(new Notice { text = line, at = UnityEngine.Time.realtimeSinceStartup });
            // Only the newest RecentCap lines are kept, dropping the oldest first.
            if (Recent.Count > RecentCap) Recent.RemoveRange(0, Recent.Count - RecentCap);
            ClanUI.MarkDirty();
        }

        /// <summary>Messages still in their visible time, oldest first.</summary>
        public static List<Notice> LiveNotices()
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Entries older than NoticeSeconds stay in Recent until the cap pushes them out. They
            // are only filtered here.
            return Recent.Where(n => now - n.at < NoticeSeconds).ToList();
        }

        /// <summary>Put a batch of lines in the client chat window.</summary>
        public static void Print(IEnumerable<string> lines) { foreach (var l in lines) Print(l); }

        // ------------------------------------------------------------------ Private (network) ------------------------

        /// <summary>Send a clan command verb (with arguments) to the server, tagged with this player's id and name.</summary>
        public void Send(string verb, List<string> args)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (!Rpc.Ready)
            {
                Print("<color=red>Not connected to a clan-enabled server.</color>");
                return;
            }
            Rpc.SendCommand(new CommandRequest
            {
                verb       = verb,
                args       = args ?? new List<string>(),
                playerId   = me.GetPlayerID(),
                playerName = me.GetPlayerName(),
            });
        }

        /// <summary>Send a trade-post request for this chest.</summary>
        public void SendTradePostFor(Container c, string postName = "")
        {
            if (c == null) return;
            var nview = Compat.GetNView(c);
            if (nview == null || !nview.IsValid()) { Print("<color=red>That chest is not ready yet.</color>"); return; }
            var zdo = nview.GetZDO();
            // The trade-post window opens before the request is sent, so a fast reply still falls
            // inside it.
            _chestReplyUntil = UnityEngine.Time.realtimeSinceStartup + OverheadWindowSeconds;
            Send("tradepost", new List<string>
            {
                zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture),
                zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture),
                postName ?? "",
                c.m_width.ToString(CultureInfo.InvariantCulture),
                c.m_height.ToString(CultureInfo.InvariantCulture),
            });
        }

        /// <summary>Handle an asynchronous server reply (called by the client network code).</summary>
        public void HandleResponse(string kind, string json)
        {
            // Every reply kind, even an unknown one, marks the server as running clan wars.
            HeardFromServer();
            switch (kind)
            {
                case "wager_transfer":
                    WagerTransfers.Receive(json);
                    break;
                case "battle_table":
                    ClanUI.ReceiveBattleTableSession(json);
                    break;
                case "text":
                    var t = Wire.ReadText(json);
                    if (t?.lines != null) Print(t.lines);
                    // The reply to a recent trade-post request also shows its first line on screen.
                    if (t?.lines != null && t.lines.Count > 0 && UnityEngine.Time.realtimeSinceStartup < _chestReplyUntil)
                    {
                        // The window closes on the first reply line shown, so only one reply per
                        // request reaches the screen.
                        _chestReplyUntil = 0f;
                        Compat.ShowCenterMessage(t.lines[0]);
                    }
                    break;

                case "announce":
                    // The first line on screen, the rest in chat.
                    var note = Wire.ReadText(json);
                    if (note?.lines == null || note.lines.Count == 0) break;
                    Compat.ShowCenterMessage(note.lines[0]);
                    for (int i = 1; i < note.lines.Count; i++) Print(note.lines[i]);
                    break;

                case "beds":
                    BedRespawn.OnBeds(Wire.ReadBeds(json));
                    break;
                case "bed_ok":
                    Wire.ReadPoint(json, out var ox, out var oy, out var oz);
                    BedRespawn.OnBedOk(new UnityEngine.Vector3(ox, oy, oz));
                    break;
                case "bed_no":
                    var nb = Wire.ReadText(json);
                    BedRespawn.OnBedRefused(nb?.lines != null && nb.lines.Count > 0 ? nb.lines[0] : "That bed cannot be used.");
                    break;
                case "battle_field":
                    ClanBattleField.OnFieldMessage(Wire.ReadText(json)?.lines);
                    break;
                case "season":
                    SeasonCountdown.OnSeasonMessage(Wire.ReadText(json)?.lines);
                    break;
                case "open_land":
                    WarMap.OnOpenLand(Wire.ReadText(json)?.lines);
                    break;
                case "relic_purge":
                    RelicClient.Purge(Wire.ReadText(json)?.lines);
                    break;
                case "relic_give":
                    RelicClient.Give(Wire.ReadText(json)?.lines);
                    break;
                case "trinket_give":
                    StoreWindow.Give(Wire.ReadText(json)?.lines);
                    break;
                case "deed_take":
                    DeedExchange.Take(Wire.ReadText(json)?.lines);
                    break;
                case "coins_give":
                    DeedExchange.GiveCoins(Wire.ReadText(json)?.lines);
                    break;
                case "kit_give":
                    KitItems.Give(Wire.ReadText(json)?.lines);
                    break;
                case "relic_voice":
                {
                    var p = Wire.ReadText(json);
                    var ci = CultureInfo.InvariantCulture;
                    const NumberStyles ns = NumberStyles.Float;
                    // The payload is a name followed by x, y and z, parsed with the invariant
                    // culture. A short or unparsable payload is silently dropped.
                    if (p?.lines != null && p.lines.Count >= 4
                        && float.TryParse(p.lines[1], ns, ci, out var vx) && float.TryParse(p.lines[2], ns, ci, out var vy) && float.TryParse(p.lines[3], ns, ci, out var vz))
                        RelicAudio.PlayVoice(p.lines[0], new UnityEngine.Vector3(vx, vy, vz));
                    break;
                }
                case "relic_meteor":
                {
                    var p = Wire.ReadText(json);
                    var ci = CultureInfo.InvariantCulture;
                    const NumberStyles ns = NumberStyles.Float;
                    // The payload is a name followed by x, y, z and a seed. It plays only if all
                    // four numbers parse.
                    if (p?.lines != null && p.lines.Count >= 5
                        && float.TryParse(p.lines[1], ns, ci, out var mx) && float.TryParse(p.lines[2], ns, ci, out var my) && float.TryParse(p.lines[3], ns, ci, out var mz)
                        && long.TryParse(p.lines[4], NumberStyles.Integer, ci, out var seed))
                        RelicMeteor.Play(p.lines[0], new UnityEngine.Vector3(mx, my, mz), seed);
                    break;
                }
                case "state":
                    var s = Wire.ReadState(json);
                    // An unreadable state keeps the previous one, and it does not mark the state
                    // as received.
                    if (s == null) { Log.Warn("Your clan's details arrived unreadable; keeping the ones we have."); break; }
                    State = s;
                    _stateReceived = true;
                    WarMap.OnState(); HandOverReceipts.AnswerAgain(State);
                    // A trade being composed that no longer fits the new state is dropped.
                    if (TradeComposer.Open && !TradeComposer.StillValid(State, out var staleMessage))
                    {
                        if (staleMessage != null) Print($"<color=orange>{staleMessage}</color>");
                        TradeComposer.Reset();
                    }
                    ClanUI.MarkDirty();
                    break;
            }
        }

        /// <summary>True when the state lists this container as a trade post.</summary>
        public bool IsTradePost(long zdoUser, uint zdoId)
        {
            foreach (var p in State.tradePosts)
                if (p.zdoUser == zdoUser && p.zdoId == zdoId) return true;
            return false;
        }

        // ------------------------------------------------------------------ Item lookup -------------------

        /// <summary>The item prefab with this name (exact, then ignoring case), or null.</summary>
        public static UnityEngine.GameObject ResolvePrefab(string name)
        {
            if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
            // The exact lookup runs first. The case-insensitive scan over all items is only the
            // fallback and returns the first match in list order.
            var direct = ObjectDB.instance.GetItemPrefab(name);
            if (direct != null) return direct;
            var items = ObjectDB.instance.m_items;
            if (items != null)
                foreach (var g in items)
                    if (g != null && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase)) return g;
            return null;
        }

        /// <summary>The localized display name of an item prefab, or the prefab name when there is none.</summary>
        public static string ItemName(string prefabName)
        {
            var prefab = ResolvePrefab(prefabName);
            var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (string.IsNullOrEmpty(shared)) return prefabName;
            // If localization fails or is not ready, the raw prefab name is used instead.
            try { return Localization.instance.Localize(shared); }
            catch { return prefabName; }
        }

        /// <summary>
        /// Returns the item's first icon, or null when the prefab, its ItemDrop or its icons are
        /// missing.
        /// </summary>
        public static UnityEngine.Sprite IconFor(string prefabName)
        {
            var prefab = ResolvePrefab(prefabName);
            var item   = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var icons  = item?.m_itemData?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[0];
        }

        // ------------------------------------------------------------------ Private state -----------------------------

        // The latest snapshot and the lookups built from it on arrival.
        private Snapshot  _snapshot = new Snapshot();
        private readonly Dictionary<long, string>      _playerToClan   = new Dictionary<long, string>();
        private readonly Dictionary<long, long>        _peerToPlayer   = new Dictionary<long, long>();
        private readonly Dictionary<string, SyncClan>  _clansById      = new Dictionary<string, SyncClan>();
        private readonly HashSet<long>                 _combatants     = new HashSet<long>();
        private readonly Dictionary<long, int>         _honourMasks    = new Dictionary<long, int>();
        private readonly Dictionary<string, SyncReward> _seasonRewards = new Dictionary<string, SyncReward>();
        /// <summary>The season reported while none is known.</summary>
        private static readonly SyncSeason NoSeason = new SyncSeason();
        private bool        _serverHeard;

        // Registration bookkeeping.
        private bool  _snapshotReceived;
        private bool  _stateReceived;
        private float _registerRetry;
        private int   _registerAttempts;
        private const int MaxRegisterAttempts = 6;
        private const float RegisterRetrySeconds = 5f;

        // Re-asking while the state shows no clan (the late-login race).
        private float _stateRetry;
        private const float MyClanRetrySeconds = 3f;

        // When the knowledge behind the maps was taken (each snapshot).
        private float _snapshotTime;

        // Recent notices, oldest first.
        public class Notice { public string text; public float at; }
        /// <summary>How many seconds a notice stays visible.</summary>
        public const float NoticeSeconds = 10f;
        public static readonly List<Notice> Recent = new List<Notice>();
        private const int RecentCap = 40;

        // Until when a text reply also shows its first line on screen (set by a trade-post request).
        private float _chestReplyUntil;
        private const float OverheadWindowSeconds = 5f;
    }
}
