using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ClanWars.Server
{
    /// <summary>
    /// The authoritative clan server. It owns the database and the presence tables, registers connecting
    /// characters, answers their requests and pushes the clan state back to them.
    /// </summary>
    public partial class ClanServer
    {
        // -------- a peer is playing - the whole of the clan system stands on the character it is playing --------

        // That a message names a playing character, proved rather than believed: the game's record for the sending peer
        // and for the claimed character is what the claim is checked against.
        bool MaySpeakFor(long peer, long claimed, out string why)
        {
            why = null;
            long truePlayer = TruePlayerOf(peer);
            // A zero from the game means no character is known yet, so only a nonzero answer that
            // differs from the claim is a false claim here.
            if (truePlayer != 0 && truePlayer != claimed)
            {
                why = "claimed character " + claimed + " while playing " + truePlayer;
                return false;
            }
            // With no character of its own to show, a peer may only claim the one it is already registered as.
            if (truePlayer == 0 && PlayerOf(peer) != claimed)
            {
                why = "claimed character " + claimed + " with no character of its own to show for it";
                return false;
            }
            ZNetPeer holder;
            long holderPeer;
            // The holder is looked up only when it is a different connection; a character mapped
            // to the asking peer itself passes straight through to true.
            holder = _playerToPeer.TryGetValue(claimed, out holderPeer) && holderPeer != peer && ZNet.instance != null ? ZNet.instance.GetPeer(holderPeer) : null;
            if (holder != null)
            {
                // Another connection already holds this character. If the asker truly plays it and the holder's
                // connection has gone quiet, the holder is taken to be gone.
                if (truePlayer == claimed && holder.m_rpc != null && holder.m_rpc.GetTimeSinceLastPing() > QuietConnectionSeconds)
                {
                    return true;   // the holder is gone
                }
                // Two connections must not hold one character at once.
                why = "claimed character " + claimed + ", which connection " + holderPeer + " is already playing";
                return false;
            }
            return true;
        }

        void Refuse(long peer, string why)
        {
            // A peer that made a claim it could not prove is dropped here.
            ForgetPeer(peer);
            float now = Time.realtimeSinceStartup;
            float last;
            // Within 30 seconds of the last refusal the peer is still forgotten but no warning or
            // message is sent again. A peer refused at 0s and again at 20s is told once; at 31s it
            // is told again.
            if (_refusedAt.TryGetValue(peer, out last) && now - last < RefusedQuietSeconds) return;   // told once, not at every ping
            // The table is pruned as it is written to, so a peer that has since gone is not left in it.
            foreach (long gone in System.Linq.Enumerable.Where(_refusedAt, kv => now - kv.Value >= RefusedQuietSeconds).Select(kv => kv.Key).ToList())
                _refusedAt.Remove(gone);
            _refusedAt[peer] = now;
            Log.Warn("Refused a clan message: connection " + peer + " " + why + ".");
            Rpc.SendText(peer, "<color=red>The clan system could not recognise your character. Rejoin the server to sort it out.</color>");
        }

        /// <summary>
        /// True, and the peer told once, when this server could not read its clan records.
        /// </summary>
        bool RefusedUnreadable(long peer)
        {
            if (!Db.Unreadable) return false;
            if (_toldUnreadable.Add(peer))
            {
                Rpc.SendText(peer, new[]
                {
                    "<color=red>The clan system is not running: this server could not read its clan records.</color>",
                    "Clans, trade and raids are paused until it is sorted out. The server log says what happened."
                });
            }
            return true;
        }

        /// <summary>
        /// Asks again for the peers whose registration was put aside until the game named their character.
        /// A peer whose character is still unknown stays waiting.
        /// </summary>
        void ResumeAwaitingCharacters()
        {
            if (_awaitingCharacter.Count == 0) return;
            // The waiting table is copied first because HandleRegister removes entries from it
            // while the loop runs.
            foreach (var w in System.Linq.Enumerable.ToList(_awaitingCharacter))
            {
                if (TruePlayerOf(w.Key) == 0) continue;
                HandleRegister(w.Key, w.Value);
            }
        }

        public void HandleRegister(long peer, CommandRequest req)
        {
            Clan clan;
            if (req == null || req.playerId == 0) return;
            if (RefusedUnreadable(peer))
            {
                // An empty state is sent so the client shows no clan rather than an old one while
                // the records cannot be read.
                Rpc.SendState(peer, new ClanStateView());
                return;
            }
            // Until the game has said which character this peer plays, the request waits for it.
            if (TruePlayerOf(peer) == 0 && PlayerOf(peer) != req.playerId)
            {
                _awaitingCharacter[peer] = req;
                return;
            }
            _awaitingCharacter.Remove(peer);
            string why;
            if (!MaySpeakFor(peer, req.playerId, out why))
            {
                Refuse(peer, why);
                return;
            }
            var znetPeer = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            // The game's name for the peer wins over the name in the request; the request's name
            // is used only when the game has none.
            string name = znetPeer != null && !string.IsNullOrEmpty(znetPeer.m_playerName) ? znetPeer.m_playerName : req.playerName;
            name = Names.Plain(name);
            // Names are cut to 64 characters after Names.Plain, so a stored member name never
            // exceeds that length.
            if (name.Length > 64) name = name.Substring(0, 64);
            req.playerName = name;
            long now = ClanDatabase.Now();
            long mappedPlayer, mappedPeer;
            // A session counts as the same only when both maps agree: this peer plays this
            // character and this character is held by this peer. Only then is the earlier
            // authentication time kept; otherwise it restarts at now.
            bool sameSession = _peerToPlayer.TryGetValue(peer, out mappedPlayer) && mappedPlayer == req.playerId
                && _playerToPeer.TryGetValue(req.playerId, out mappedPeer) && mappedPeer == peer;
            long since;
            long authenticatedSince = sameSession && _authenticatedSince.TryGetValue(req.playerId, out since) ? since : now;
            int waiting;
            lock (_clanMutationLock)
            {
                // Activity is touched after the old authentication time is dropped for a new
                // session and before the maps change.
                if (!sameSession) _authenticatedSince.Remove(req.playerId);
                TouchClanActivity(req.playerId, now, authenticatedSince);
                // A reused connection that played another character gives that character up first.
                long previousPlayer, previousPeer;
                // The old character is released only if it is still held by this peer, so one held
                // by a newer connection is left alone.
                if (_peerToPlayer.TryGetValue(peer, out previousPlayer) && previousPlayer != req.playerId
                    && _playerToPeer.TryGetValue(previousPlayer, out previousPeer) && previousPeer == peer)
                {
                    CloseActivityCoverage(previousPlayer, now, true);
                    _playerToPeer.Remove(previousPlayer);
                    _authenticatedSince.Remove(previousPlayer);
                    _unreconciledActivity.Remove(previousPlayer);
                }
                _peerToPlayer[peer] = req.playerId;
                _playerToPeer[req.playerId] = peer;
                _peerToName[peer] = name;
                // Every change to who is online bumps the presence revision.
                _presenceRevision++;
                _authenticatedSince[req.playerId] = authenticatedSince;
                clan = Db.ByPlayer(req.playerId);
                // While economic recovery is required, stored member names are left unchanged so
                // the saved records are not written to.
                if (clan != null && !Db.EconomicRecoveryRequired)
                {
                    var member = clan.Find(req.playerId);
                    if (member != null && member.name != req.playerName)
                    {
                        member.name = req.playerName;
                        Db.Dirty = true;
                    }
                }
            }
            Log.Debug("Registered peer " + peer + " as " + req.playerName + " (" + req.playerId + ")");
            // A player with a clan or honours shows in everyone's snapshot, so everyone gets the
            // new one; anyone else only needs their own copy.
            if (clan != null || HasHonours(req.playerId)) Rpc.BroadcastSnapshot(BuildSnapshot());
            else Rpc.SendSnapshotTo(peer, BuildSnapshot());
            Rpc.SendState(peer, BuildStateFor(req.playerId));
            TellHealth(peer);
            // During recovery the battle welcome and caravan notice are skipped, and a player who
            // rejoins a fight is sent home instead.
            if (Db.EconomicRecoveryRequired)
            {
                TellRecovery(peer);
                TellPauseToAdmin(peer);
                var battle = Db.Store.clanBattles.FirstOrDefault(b => b.State == ClanBattleState.Fighting && b.FighterOf(req.playerId) != null);
                if (battle != null) SendHomeWhilePaused(battle, battle.FighterOf(req.playerId));
                return;
            }
            ClanBattleWelcome(req.playerId);
            waiting = clan != null ? Db.Store.shipments.Count(sh => sh.toClan == clan.id && sh.State == ShipmentState.WaitingForSpace) : 0;
            if (waiting > 0)
                Rpc.SendText(peer, "<color=orange>" + waiting + " caravan(s) are waiting for room in your trade posts. They unload by themselves once there is space.</color>");
        }

        static long EscrowTimeoutSeconds
        {
            // The configured timeout is never allowed below MinEscrowTimeoutSeconds.
            get { return Mathf.Max(MinEscrowTimeoutSeconds, ModConfig.EscrowTimeoutSeconds.Value); }
        }

        void TellRecovery(long peer)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            // The recovery notice goes to a peer at most once a minute.
            if (_recoveryToldAt.TryGetValue(peer, out last) && now - last < TellRecoveryEverySeconds) return;
            _recoveryToldAt[peer] = now;
            Rpc.SendText(peer, "Clan changes are paused because economic save recovery is required. Ask the server administrator to inspect the database and its economic seal.");
        }

        void TellPauseToAdmin(long peer)
        {
            // An admin is told the pause reason once per connection; the set is cleared when the
            // peer is forgotten.
            if (!IsAdminPeer(peer) || !_pauseToldAdmin.Add(peer)) return;
            Rpc.SendText(peer, LocalizationRuntime.SourceText("server.economy.paused_admin",
                new Dictionary<string, string> { ["reason"] = Db.RecoveryReason ?? "unknown" }));
        }

        void PausedTick(float dt)
        {
            // With unreadable records nothing else in the pause is done; RefusedUnreadable tells
            // peers instead.
            if (Db.Unreadable) return;
            // The announcement runs once per pause: fighters are sent home, every registered peer
            // is told, and every playing character is noted.
            if (!_pauseAnnounced)
            {
                _pauseAnnounced = true;
                Broadcast();
                foreach (var battle in Db.Store.clanBattles.Where(b => b.State == ClanBattleState.Fighting))
                {
                    foreach (var fighter in battle.fighters)
                        SendHomeWhilePaused(battle, fighter);
                }
                foreach (long peer in _peerToPlayer.Keys.ToList())
                {
                    TellRecovery(peer);
                    TellPauseToAdmin(peer);
                }
                foreach (long player in _peerToPlayer.Values.ToList())
                    CharacterRegistry.NotePlayedWhilePaused(player);
                PushStateToAll(true);
            }
            _pausedPushTimer += dt;
            // While paused, state is pushed at most every 2 seconds. Departures noted by
            // ForgetPeer are broadcast on this same timer rather than at once.
            if (_pausedPushTimer >= 2f)
            {
                _pausedPushTimer = 0f;
                if (_departuresPending)
                {
                    _departuresPending = false;
                    Broadcast();
                }
                PushStateToAll(false);
            }
        }

        /// <summary>Tells an administrator, once, which optional world features are off on this host.</summary>
        void TellHealth(long peer)
        {
            if (!WorldHealth.Any || !IsAdminPeer(peer) || !_healthTold.Add(peer)) return;
            Rpc.SendText(peer, LocalizationRuntime.SourceText("server.health.features_off",
                new Dictionary<string, string> { ["features"] = WorldHealth.Features() }));
        }

        /// <summary>Forget everything about a peer - called when its process is gone entirely.</summary>
        public void ForgetPeer(long peer)
        {
            // Per-peer notices and caches are cleared before the lock, and are cleared even when
            // the peer never registered a character.
            _toldUnreadable.Remove(peer);
            _awaitingCharacter.Remove(peer);
            _peerToName.Remove(peer);
            _lastStatePushed.Remove(peer);
            _lastStateKey.Remove(peer);
            _recoveryToldAt.Remove(peer);
            _pauseToldAdmin.Remove(peer);
            _healthTold.Remove(peer);
            long character;
            lock (_clanMutationLock)
            {
                if (!_peerToPlayer.TryGetValue(peer, out character)) return;
                // A stale peer-exit must not clear a character that a newer connection now holds.
                long currentPeer;
                // The stale peer's own mapping is still removed, but the character's state is left
                // for its newer connection.
                if (!_playerToPeer.TryGetValue(character, out currentPeer) || currentPeer != peer)
                {
                    _peerToPlayer.Remove(peer);
                    return;
                }
                CloseActivityCoverage(character, ClanDatabase.Now(), true);
                _playerToPeer.Remove(character);
                _presenceRevision++;
                _authenticatedSince.Remove(character);
                _unreconciledActivity.Remove(character);
                _hallWatchers.Remove(character);
                _peerToPlayer.Remove(peer);
            }
            if (Db.ByPlayer(character) != null || HasHonours(character)) _departuresPending = true;   // when play is next ticked
            // During recovery, battles, relics and the character registry are not updated when a
            // player leaves.
            if (!Db.EconomicRecoveryRequired)
            {
                BattlePlayerLeft(character);
                RelicHolderLeft(character);
                CharacterRegistry.Left(Db, character);
            }
        }

        /// <summary>
        /// The clan of the character behind this world object, read from the player id it carries, or null.
        /// </summary>
        public string ClanIdOfCharacter(ZDOID character)
        {
            // An empty world-object id names no character.
            if (character.UserID == 0 && character.ID == 0) return null;
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(character) : null;
            long playerId = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
            if (playerId == 0) return null;
            return Db.ByPlayer(playerId)?.id;
        }

        public string ClanIdOfPeer(long peer)
        {
            long player = PlayerOf(peer);
            return player == 0 ? null : Db.ByPlayer(player)?.id;
        }

        long PlayerOf(long peer)
        {
            long p; return _peerToPlayer.TryGetValue(peer, out p) ? p : 0;
        }

        public bool IsOnline(long playerId) { return _playerToPeer.ContainsKey(playerId); }

        public void PushNow() { _pushPending = true; Broadcast(); }

        void Broadcast()
        {
            Rpc.BroadcastSnapshot(BuildSnapshot());
            _pushPending = true;
        }

        public Snapshot BuildSnapshot()
        {
            var snap = Db.BuildSnapshot(IsOnline, delegate(long pid) { long p; return _playerToPeer.TryGetValue(pid, out p) ? p : 0L; });
            // The two claims live as world objects, so their answers are read at the moment of building rather than carried in the database.
            snap.raids.RemoveAll(r => r.onOutpost ? !ClanOutpostFlag.IsAvailable : !ClanWard.IsAvailable);
            // What the host actually enforces, in case a client's build of the mod is not the server's.
            snap.config = ModConfig.ToSync(true);
            AddMoshpitsToSnapshot(snap);
            AddHonoursToSnapshot(snap);
            AddRenownToSnapshot(snap);
            snap.bossAltars.AddRange(KeepAwayPlaces.BossAltars());
            return snap;
        }

        // -------- cards and extension announcements --------

        internal DiscordFeed Discord { get; private set; }
        internal int OnlinePlayerCount { get { return _peerToPlayer.Count; } }
        internal void RefreshViews() { _pushPending = true; }

        internal void TellPlayer(long playerId, string message)
        {
            long peer;
            if (_playerToPeer.TryGetValue(playerId, out peer)) Rpc.SendText(peer, message);
        }

        void NotifyClan(Clan clan, string message, long exceptPlayer = 0, bool center = false)
        {
            if (clan == null) return;
            foreach (var m in clan.members)
            {
                if (m.playerId == exceptPlayer) continue;
                long peer;
                if (_playerToPeer.TryGetValue(m.playerId, out peer))
                {
                    Rpc.SendText(peer, message);
                    if (center) { var r = new TextResponse(); r.lines.Add(message); Rpc.SendResponse(peer, "announce", Wire.ToJson(r)); }
                }
            }
        }

        /// <summary>Whether the clan currently holds the ground at this point.</summary>
        bool ClanHoldsGround(Clan clan, Vector3 at)
        {
            return clan != null && HolderOfGround(at) == clan.id;
        }

        /// <summary>
        /// The clan holding the ground at this point - through a ward claim or an outpost claim - or null.
        /// </summary>
        internal string HolderOfGround(Vector3 at)
        {
            // The ward claim is checked first, so where a ward and an outpost claim overlap, the
            // ward's clan holds the ground. Each radius is at least 1.
            var w = WardClaims.ClaimAt(Db, at, Mathf.Max(1f, ModConfig.WardClaimRadius.Value));
            if (w != null) return w.clanId;
            var o = OutpostClaims.OutpostAt(Db, at, Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value));
            return o?.clanId;
        }

        /// <summary>
        /// The server-local fallback post: the post nearest the player's current position when they have one,
        /// otherwise the clan's first post.
        /// </summary>
        bool DefaultPost(long peer, Clan clan, out string error, out TradePost post)
        {
            error = null;
            post = null;
            if (clan == null || !clan.HasTradePost)
            {
                error = "Your clan has no trade posts. Open a chest and press Set trade post.";
                return false;
            }
            var znetPeer = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            // The peer's reference position is used first. Without a peer, the local player's
            // position is used, and without either, the world origin.
            Vector3 at = znetPeer != null ? znetPeer.m_refPos : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Falls back to the clan's first post when NearestPost finds none; HasTradePost has
            // been checked above.
            post = clan.NearestPost(Compat.Flat(at)) ?? clan.tradePosts[0];
            return true;
        }

        static bool EconomicCommand(string verb)
        {
            // The verb match ignores case, and a null verb is not economic.
            switch ((verb ?? string.Empty).ToLowerInvariant())
            {
                case "leave": case "route": case "trade": case "raven": case "kick":
                case "disband": case "decline": case "counter": case "unally": case "accept":
                case "cancel": case "tradepost": case "store_buy": case "tradepost_remove":
                case "hacksilver_grant": case "route_close": case "deed_turnin": case "counter_accept":
                case "counter_reject": case "clanbattle_answer": case "clanbattle_cancel":
                case "clanbattle_confirm": case "clanbattle_commence": case "clanbattle_withdraw":
                case "battle_setup": case "workshop_buy":
                    return true;
                default:
                    return false;
            }
        }

    }
}
