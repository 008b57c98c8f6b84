/*
 * Takes one clan command from a connected peer, passes it through ordered gates, and then runs it.
 * The gates are: journal and world-save readiness for economic verbs, resolving the player id
 * (with one retry of registration), and a check that the peer may speak for that id. While
 * economic recovery is required, a narrow switch lets only reads, reports and a few session verbs
 * through. Battle-table, wager, store and deed verbs return early under _clanMutationLock.
 * Everything else goes through activity touching and pause checks, then one switch inside the
 * lock, and marks _pushPending when Db.Revision moved or the verb is not passive. The same class
 * also throttles not-ready messages and handles founding, admin pardons, and colour or emblem
 * changes, which refuse a colour–emblem pair PairOwner reports as already held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Net;
using ClanWars.Util;
using ClanWars.Model;
using ClanWars.I18n;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// The order of the gates matters: identity is resolved before any lock is taken, recovery
        /// is decided before any verb-specific path, and only the final switch is wrapped in
        /// revision tracking and activity touching.
        /// </summary>
        public void HandleCommand(long peer, CommandRequest req)
        {
            // A null request is dropped with no reply.
            if (req == null) return;
            if (RefusedUnreadable(peer)) return;
            // Lower-casing with the invariant culture lets "INFO" and "info" reach the same case
            // label. A null verb becomes the empty string, which matches no label and falls to the
            // default answers.
            var verb = (req.verb ?? "").ToLowerInvariant();

            // The economy cannot be changed without somewhere to record the change.
            if (!Db.EconomicRecoveryRequired
                && (!Journal.Ready || WorldSaveContext.Blocked) && EconomicCommand(verb))
            {
                // The readiness gate is skipped while recovery is required, so economic verbs go
                // on to the recovery switch below and get TellRecovery instead. TellNotReady
                // suppresses repeats of this same text to the same peer.
                TellNotReady(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                return;
            }

            // Everything below is resolved from the claimed id, checked against the peer.
            var playerId = PlayerOf(peer);
            // Zero means no player id is bound to this peer yet.
            if (playerId == 0)
            {
                // The registration may have been lost, or may simply arrive in the same burst
                // as the UI's opening requests. Try once more from what this request carried
                // before refusing anything.
                if (req.playerId != 0) HandleRegister(peer, req);
                // Read again because HandleRegister may have just bound the peer from the id the
                // request carried.
                playerId = PlayerOf(peer);
                if (playerId == 0)
                {
                    // Requests the client sends on its own get no answer in chat.
                    if (!SentUnasked(verb))
                        Rpc.SendText(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                    // Refused with no retry beyond the one above; unasked verbs such as ui_refresh
                    // end silently here.
                    return;
                }
            }
            string wire;
            // MaySpeakFor fills wire with the refusal that Refuse sends, so a peer cannot act
            // under another player's id.
            if (!MaySpeakFor(peer, playerId, out wire)) { Refuse(peer, wire); return; }
            // In recovery mode this branch always returns, so no request reaches the mutating code
            // below. Any verb not listed, including battle_table_open and battle_table_keep, gets
            // TellRecovery.
            if (Db.EconomicRecoveryRequired)
            {
                // While the economy waits for recovery only reads and reports run.
                var rargs = req.args ?? new List<string>();
                switch (verb)
                {
                    case "info": CmdInfo(peer, playerId, rargs); break;
                    case "list": CmdList(peer); break;
                    case "routes": CmdRoutes(peer, playerId); break;
                    case "offers": CmdOffers(peer, playerId); break;
                    case "deliveries": CmdDeliveries(peer, playerId); break;
                    case "raids": CmdRaids(peer, playerId); break;
                    case "beds": CmdBeds(peer, playerId); break;
                    case "hall_watch": CmdHallWatch(peer, playerId); break;
                    case "open_land": CmdOpenLand(peer, playerId, rargs); break;
                    case "battle_table_close":
                        // Only closing the battle table is allowed in recovery, and it takes the
                        // same lock as the normal path.
                        lock (_clanMutationLock) { CmdBattleTableSession(peer, playerId, verb, rargs); }
                        break;
                    case "ui_refresh": Rpc.SendState(peer, BuildStateFor(playerId)); break;
                    case "char":
                        // In recovery, "char" only notes that the character was played; the full
                        // Record below is not run.
                        CharacterRegistry.NotePlayedWhilePaused(playerId);
                        break;
                    case "discord_link": case "discord_code": case "discord_test":
                    case "discord_unlink": case "discord_status":
                        // When Discord is null the command is dropped with no reply.
                        Discord?.HandleCommand(peer, playerId, req.playerName, verb, rargs, IsAdminPeer(peer));
                        break;
                    default: TellRecovery(peer); break;
                }
                return;
            }
            // Battle-table session verbs take the lock and return before activity touching, pause
            // checks and the revision-based push.
            if (verb == "battle_table_open" || verb == "battle_table_keep" || verb == "battle_table_close")
            {
                lock (_clanMutationLock)
                {
                    CmdBattleTableSession(peer, playerId, verb, req.args ?? new List<string>());
                }
                return;
            }
            if (verb == "battle_setup")
            {
                lock (_clanMutationLock)
                {
                    // Both blocks are checked inside the lock; either one answers with
                    // TellRecovery rather than TellNotReady.
                    if (Db.EconomicRecoveryRequired || Db.InactivityPersistenceBlocked) { TellRecovery(peer); return; }
                    // Setup needs an open battle-table session for this peer and player; otherwise
                    // only the table_required text is sent.
                    if (!HasBattleTableSession(peer, playerId))
                    {
                        Rpc.SendText(peer, LocalizationRuntime.SourceText(
                            "ui.battleflow.table_required",
                            "Keep the battlefield table open to move, rotate, send, or withdraw banked mounts."));
                        return;
                    }
                    CmdBattleSetup(peer, playerId, req.args ?? new List<string>());
                }
                return;
            }
            // These verbs are only gated on the session here and take no lock yet. When the
            // session exists they fall through to the main switch, which runs them under the lock.
            if ((verb == "clanbattle_answer" || verb == "clanbattle_confirm" ||
                 verb == "clanbattle_commence" || verb == "clanbattle_withdraw" ||
                 verb == "clanbattle_cancel") && !HasBattleTableSession(peer, playerId))
            {
                Rpc.SendText(peer, LocalizationRuntime.SourceText(
                    "ui.battleflow.table_required",
                    "Keep the battlefield table open to move, rotate, send, or withdraw banked mounts."));
                return;
            }
            // Wager verbs run under the lock with both blocks checked, then return before activity
            // touching and _pushPending, so any state update is left to CmdWager.
            if (verb == "wager_sync" || verb == "wager_begin" || verb == "wager_ack") { lock (_clanMutationLock) { if (Db.EconomicRecoveryRequired || Db.InactivityPersistenceBlocked) { TellRecovery(peer); return; } CmdWager(peer, playerId, verb, req.args ?? new List<string>()); } return; }
            // The collection report carries no peer, so CmdStoreCollected cannot answer in chat.
            if (verb == "store_collected") { lock (_clanMutationLock) { if (Db.EconomicRecoveryRequired || Db.InactivityPersistenceBlocked) { TellRecovery(peer); return; } CmdStoreCollected(playerId, req.args ?? new List<string>()); } return; }
            // The three client reports share one locked block. Only deed_handed passes the peer
            // on.
            if (verb == "deed_coins_taken" || verb == "deed_handed" || verb == "kit_collected")
            {
                lock (_clanMutationLock)
                {
                    var rargs = req.args ?? new List<string>();
                    // Checked after args are prepared but before any report is applied, so a
                    // blocked state applies none of them.
                    if (Db.EconomicRecoveryRequired || Db.InactivityPersistenceBlocked) { TellRecovery(peer); return; }
                    if (verb == "deed_coins_taken") CmdDeedCoinsTaken(playerId, rargs);
                    else if (verb == "deed_handed") CmdDeedHanded(peer, playerId, rargs);
                    else CmdKitCollected(playerId, rargs);
                }
                return;
            }

            // The name bound at registration wins over the one the client sent. req.playerName is
            // used only when no name, or an empty one, is known for the peer.
            var name = _peerToName.TryGetValue(peer, out var known) && !string.IsNullOrEmpty(known)
                ? known
                : req.playerName;
            var args = req.args ?? new List<string>();
            // Runs for every verb that reaches this point, outside the lock and before "char" is
            // handled.
            CharacterRegistry.SaveMeasures(Db);

            if (verb == "char")
            {
                // Character records are written without the lock and without marking a state push.
                CharacterRegistry.Record(Db, playerId, name, args);
                return;
            }

            lock (_clanMutationLock)
            {
            // Captured so that a change made by any handler below can be detected after the
            // switch.
            var revisionBeforeHandling = Db.Revision;

            bool readOrReport = ReadsOrReports(verb);
            // Reads touch activity only when saving is possible, and ignore the result. For writes
            // the touch always runs, and a failed touch refuses the command only while the world
            // save is blocked. A failed touch with saving possible lets the write continue.
            if (readOrReport)
            {
                // Asking about clans only counts as activity while saving is possible.
                if (!WorldSaveContext.Blocked && Journal.Ready
                    && !Db.InactivityPersistenceBlocked)
                    TouchClanActivity(playerId, 0, 0);
            }
            else if (!TouchClanActivity(playerId, 0, 0) && WorldSaveContext.Blocked)
            {
                // When the refusal is caused by recovery, the recovery message is sent instead of
                // the generic not-ready line.
                if (Db.EconomicRecoveryRequired)
                {
                    TellRecovery(peer);
                    return;
                }
                TellNotReady(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                return;
            }
            if (Db.EconomicRecoveryRequired)
            {
                TellRecovery(peer);
                return;
            }

            // Checks that apply only to writes: persistence of inactivity state, a pending battle
            // setup, and a committed inactivity cleanup.
            if (!readOrReport)
            {
                if (Db.InactivityPersistenceBlocked)
                {
                    TellNotReady(peer, "<color=red>Clan changes are paused until the server can save inactivity state safely.</color>");
                    return;
                }
                var ownClan = Db.ByPlayer(playerId);
                // Membership changes are held back while the player's own clan has a battle setup
                // pending. For example, "kick" from a member of such a clan gets the
                // pending_saving text, while "colour" passes this check.
                if (ownClan != null && HasPendingBattleSetup(ownClan.id) && new[] {
                        "leave", "kick", "promote", "demote", "disband" }.Contains(verb))
                {
                    Rpc.SendText(peer, LocalizationRuntime.SourceText(
                        "ui.wager.pending_saving",
                        "The reservation is being saved; try again in a moment."));
                    return;
                }
                // A non-zero start time means cleanup is underway, so every write from a member of
                // that clan is refused.
                if (ownClan != null && ownClan.inactivityCleanupStartedAt > 0)
                {
                    Rpc.SendText(peer, "<color=red>This clan's inactivity cleanup is already committed and is waiting to finish safely.</color>");
                    return;
                }
            }
            // Verbs already handled above (wager, store, deed and battle-table verbs, battle_setup
            // and "char") never reach this switch.
            switch (verb)
            {
                case "create": CmdCreate(peer, playerId, name, args); break;
                case "info": CmdInfo(peer, playerId, args); break;
                case "list": CmdList(peer); break;
                case "invite": CmdInvite(peer, playerId, args); break;
                case "join": CmdJoin(peer, playerId, name, args); break;
                case "leave": CmdLeave(peer, playerId); break;
                case "kick": CmdKick(peer, playerId, args); break;
                case "promote": CmdSetRank(peer, playerId, args, true); break;
                case "demote": CmdSetRank(peer, playerId, args, false); break;
                case "disband": CmdDisband(peer, playerId); break;
                case "colour": CmdSetColour(peer, playerId, args); break;
                case "emblem": CmdSetEmblem(peer, playerId, args); break;
                // The admin check is inside CmdPardon, so any member or non-member may send the
                // verb.
                case "pardon": CmdPardon(peer, args); break;
                case "relic_spawn": CmdRelicSpawn(peer, playerId, name, args); break;
                case "hacksilver_grant": CmdHacksilverGrant(peer, playerId, name, args); break;
                case "ally": CmdAlly(peer, playerId, args); break;
                case "unally": CmdUnally(peer, playerId, args); break;
                case "ally_reject": CmdAllyReject(peer, playerId, args); break;
                case "ally_withdraw": CmdAllyWithdraw(peer, playerId, args); break;
                case "tradepost": CmdSetTradePost(peer, playerId, args); break;
                case "tradepost_remove": CmdRemoveTradePost(peer, playerId, args); break;
                case "route": CmdOpenRoute(peer, playerId, args); break;
                case "route_close": CmdCloseRoute(peer, playerId, args); break;
                case "routes": CmdRoutes(peer, playerId); break;
                case "trade": CmdTrade(peer, playerId, name, args); break;
                case "offers": CmdOffers(peer, playerId); break;
                case "accept": CmdAccept(peer, playerId, args); break;
                case "decline": CmdDecline(peer, playerId, args); break;
                case "counter": CmdCounter(peer, playerId, name, args); break;
                case "counter_accept": CmdCounterAnswer(peer, playerId, args, true); break;
                case "counter_reject": CmdCounterAnswer(peer, playerId, args, false); break;
                case "cancel": CmdCancel(peer, playerId, args); break;
                case "deliveries": CmdDeliveries(peer, playerId); break;
                case "raid": CmdRaid(peer, playerId, name, args); break;
                case "join_war": CmdJoinWar(peer, playerId); break;
                case "enter_war": CmdEnterWar(peer, playerId); break;
                case "raids": CmdRaids(peer, playerId); break;
                case "raven": CmdRaven(peer, playerId, args); break;
                case "ward_rename": CmdRenameWard(peer, playerId, args); break;
                case "outpost_rename": CmdRenameOutpost(peer, playerId, args); break;
                case "relics": CmdRelicReport(playerId, args); break;
                case "beds": CmdBeds(peer, playerId); break;
                case "decline_invite": CmdDeclineInvite(peer, playerId, args); break;
                case "bed_spawn": CmdBedSpawn(peer, playerId, args); break;
                case "bed_claimed": CmdBedClaimed(peer, playerId, args); break;
                case "battle_challenge": CmdBattleChallenge(peer, playerId, name, args); break;
                case "battle_accept": CmdBattleAccept(peer, playerId, args); break;
                case "battle_decline": CmdBattleDecline(peer, playerId, args); break;
                case "battle_cancel": CmdBattleCancel(peer, playerId, args); break;
                case "battle_commence": CmdBattleCommence(peer, playerId, args); break;
                // Reports of a fall or kill carry no peer and cannot be answered in chat; they
                // still run during a pause because ReadsOrReports lists them.
                case "battle_fell": CmdBattleFell(playerId, args); break;
                case "hall_watch": CmdHallWatch(peer, playerId); break;
                case "open_land": CmdOpenLand(peer, playerId, args); break;
                case "store_buy": CmdStoreBuy(peer, playerId, name, args); break;
                case "store_collect": CmdStoreCollect(peer, playerId); break;
                case "deed_turnin": CmdDeedTurnIn(peer, playerId); break;
                case "deed_handin": CmdDeedHandIn(peer, playerId, args); break;
                case "deed_coins": CmdDeedCoins(peer, playerId); break;
                case "workshop_buy": CmdWorkshopBuy(peer, playerId, name, args); break;
                case "kit_collect": CmdKitCollect(peer, playerId); break;
                case "clanbattle_answer": CmdClanBattleAnswer(peer, playerId, args); break;
                case "clanbattle_confirm": CmdClanBattleConfirm(peer, playerId, args); break;
                case "clanbattle_commence": CmdClanBattleCommence(peer, playerId, args); break;
                case "clanbattle_withdraw": CmdClanBattleWithdraw(peer, playerId, args); break;
                case "clanbattle_cancel": CmdClanBattleCancel(peer, playerId, args); break;
                case "clanbattle_kill": CmdClanBattleKill(playerId, args); break;
                case "discord_unlink": case "discord_status": case "discord_link":
                case "discord_code": case "discord_test":
                    // Uses the registered name, unlike the recovery branch, which passes
                    // req.playerName.
                    Discord?.HandleCommand(peer, playerId, name, verb, args, IsAdminPeer(peer));
                    break;
                case "ui_refresh":
                    MeasureDeedsFor(Db.ByPlayer(playerId));
                    // always: true sends the state even when the posts revision is unchanged.
                    PushStateTo(peer, playerId, PostsRevision(), always: true);
                    break;
                // Reaches every verb not listed, including the empty string from a null verb.
                default: Rpc.SendText(peer, "Unknown clan action."); break;
            }
            // The player list is resent after any of these verbs, whether or not the handler
            // accepted the command.
            if (verb == "create" || verb == "join" || verb == "leave"
                || verb == "kick" || verb == "disband")
            {
                PlayerListFilter.Resend();
            }

            // A full snapshot only where something may have changed.
            if (Db.Revision != revisionBeforeHandling || !OnlyAsks(verb)) _pushPending = true;
            }
        }

        /// <summary>
        /// Commands the client sends without the player asking. Answering them with a line
        /// of chat reads as game text that was never said.
        /// </summary>
        private static readonly HashSet<string> UNASKED = new HashSet<string>
        {
            "char", "relics", "wager_sync", "hall_watch", "ui_refresh",
            "deed_handed", "deed_coins_taken", "kit_collected", "battle_table_keep",
        };

        /// <summary>
        /// Used only to keep a failed identity lookup from printing chat for background requests.
        /// </summary>
        private static bool SentUnasked(string verb) { return UNASKED.Contains(verb); }

        /// <summary>
        /// Requests that only ask: they need no write-through unless the revision moved.
        /// </summary>
        private static readonly HashSet<string> PASSIVE = new HashSet<string>
        {
            "info", "list", "beds", "routes", "offers",
            "relics", "deliveries", "hall_watch", "ui_refresh",
            "raids", "bed_spawn", "open_land", "bed_claimed", "discord_link", "discord_code", "discord_test", "discord_unlink", "discord_status"
        };
        /// <summary>
        /// Passive verbs mark a push only if Db.Revision moved. For example, "info" with no change
        /// pushes nothing, while a refused "colour" still sets _pushPending.
        /// </summary>
        private static bool OnlyAsks(string verb) => PASSIVE.Contains(verb);

        /// <summary>
        /// Reads and reports: they run even while clan changes are paused.
        /// </summary>
        private static readonly HashSet<string> RUNS_UNDER_A_PAUSE = new HashSet<string>
        {
            "info", "list", "beds", "routes", "offers", "relics", "deliveries", "hall_watch",
            "ui_refresh", "raids", "bed_spawn", "open_land", "bed_claimed",
            "battle_fell", "clanbattle_kill",
        };
        /// <summary>
        /// This set differs from PASSIVE. It adds battle_fell and clanbattle_kill and omits the
        /// discord verbs, so discord verbs count as writes: they must touch activity and are
        /// refused while inactivity persistence is blocked.
        /// </summary>
        private static bool ReadsOrReports(string verb) => RUNS_UNDER_A_PAUSE.Contains(verb);

        /// <summary>
        /// Throttles refusals per peer. The same message within NotReadyQuietSeconds is suppressed,
        /// while a different message is sent at once and replaces the stored one. If the quiet time
        /// were 5, the same text at 0s and 3s goes out once, and again at 6s.
        /// </summary>
        private void TellNotReady(long peer, string message)
        {
            // Real time since startup is used so the quiet period keeps running when the game's
            // time scale changes.
            var now = UnityEngine.Time.realtimeSinceStartup;
            if (_notReadyTold.TryGetValue(peer, out var last) && last.Key == message && now - last.Value < NotReadyQuietSeconds)
                return;
            // Expired entries for all peers are pruned on each send so the map does not grow with
            // every peer ever told. ToList is needed because removing while enumerating the
            // dictionary would throw.
            foreach (var k in _notReadyTold.Where(kv => now - kv.Value.Value >= NotReadyQuietSeconds).Select(kv => kv.Key).ToList())
                _notReadyTold.Remove(k);
            // Recorded before sending, so the stored time is the moment this message went out.
            _notReadyTold[peer] = new KeyValuePair<string, float>(message, now);
            Rpc.SendText(peer, message);
        }

        private void CmdCreate(long peer, long playerId, string name, List<string> args)
        {
            // The checks run in order (count, membership, tag, colour, emblem, pair) and the first
            // failure is the only reply.
            if (args.Count < 1)
            {
                Rpc.SendText(peer, "Enter a tag and a name on the Roster tab.");
                return;
            }
            if (Db.ByPlayer(playerId) != null)
            {
                Rpc.SendText(peer, "You are already in a clan. Leave it first from the Roster tab.");
                return;
            }

            // Spaces and surrounding brackets are stripped before upper-casing, so " [ab1] "
            // becomes "AB1"; brackets inside the tag stay and then fail the letter-or-digit test.
            var tag = args[0].Trim().Trim('[', ']').ToUpperInvariant();
            int tagMin = ModConfig.TagMin, tagMax = ModConfig.TagMax;
            // Both bounds are inclusive. char.IsLetterOrDigit also accepts non-ASCII letters and
            // digits.
            if (tag.Length < tagMin || tag.Length > tagMax || !tag.All(char.IsLetterOrDigit))
            {
                Rpc.SendText(peer, "Tag must be " + tagMin.ToString() + "-" + tagMax.ToString() + " letters or digits.");
                return;
            }
            // Uniqueness is tested on the normalised tag, so "ab1" and "[AB1]" collide.
            if (Db.ByTag(tag) != null)
            {
                Rpc.SendText(peer, "The tag [" + tag + "] is already taken.");
                return;
            }
            // The colour is taken from args[1] and the emblem from args[2]; a missing or
            // unparsable value gets the same prompt as an invalid one.
            if (!(args.Count >= 2 && int.TryParse(args[1], out var founderColour) && ClanColours.IsColour(founderColour)))
            {
                Rpc.SendText(peer, "Choose a clan colour on the Roster tab before founding.");
                return;
            }
            if (!(args.Count >= 3 && int.TryParse(args[2], out var founderEmblem) && ClanEmblems.IsEmblem(founderEmblem)))
            {
                Rpc.SendText(peer, "Choose a clan emblem on the Roster tab before founding.");
                return;
            }
            // The pair is checked rather than the colour alone. The reply names the emblem when
            // the holder has a valid one, and otherwise names only the colour.
            var colourHolder = Db.PairOwner(founderColour, founderEmblem);
            if (colourHolder != null)
            {
                Rpc.SendText(peer,
                    (ClanEmblems.IsEmblem(colourHolder.emblemId)
                        ? "[" + colourHolder.tag + "] already bears " + ClanEmblems.NameOf(founderEmblem) + " in " + ClanColours.NameOf(founderColour) + "."
                        : ClanColours.NameOf(founderColour) + " is already flown by [" + colourHolder.tag + "]."),
                    "Pick another emblem or colour on the Roster tab.");
                return;
            }
            // Everything after the emblem is the clan name, joined with spaces. For example, args
            // "AB1", "3", "7", "Iron", "Wolves" give "Iron Wolves". An empty result falls back to
            // the tag, and the name is cut to 32 characters.
            var givenName = args.Count > 3 ? Names.Plain(string.Join(" ", args.Skip(3).ToArray())) : "";
            if (givenName.Length == 0) givenName = tag;
            if (givenName.Length > 32) givenName = givenName.Substring(0, 32);

            var clan = Db.CreateClan(tag, givenName, playerId, name, founderColour, founderEmblem);
            var prepIssuedAt = ClanDatabase.Now();
            // The clan already exists in Db at this point. When the touch fails, the method
            // returns without Broadcast or any reply.
            if (!TouchClanActivity(playerId, prepIssuedAt, prepIssuedAt)) return;
            Broadcast();
            Rpc.SendText(peer,
                "<color=#7CFC00>Clan [" + clan.tag + "] " + clan.name + " founded.</color>",
                "You are its leader. Invite people from the Roster tab.");
            Log.Info(name + " founded clan [" + clan.tag + "].");
        }

        /// <summary>
        /// Is this peer a server admin? On a world that is not dedicated, the host itself counts.
        /// </summary>
        private static bool IsAdminPeer(long peer)
        {
            // Any exception is logged and counts as not admin, so a failed check always denies.
            try
            {
                var znet = ZNet.instance;
                if (znet == null) return false;
                var p = znet.GetPeer(peer);
                // A connected peer is an admin only when its socket exists and its host name is on
                // the admin list.
                if (p != null) return p.m_socket != null && znet.IsAdmin(p.m_socket.GetHostName());
                // With no peer entry, only the server's own peer id on a non-dedicated world
                // counts, which covers the host playing locally.
                return !znet.IsDedicated() && peer == ClanWars.Net.Origin.ServerPeerId();
            }
            catch (Exception e)
            {
                Log.Warn("Could not check whether a connection is a server admin: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Clear the report held against one character, named or numbered. Admins only.
        /// </summary>
        private void CmdPardon(long peer, List<string> args)
        {
            if (!IsAdminPeer(peer))
            {
                Rpc.SendText(peer, "Only a server admin can pardon a character.");
                return;
            }
            if (args.Count < 1 || string.IsNullOrEmpty(args[0]))
            {
                Rpc.SendText(peer, "Name the character to pardon.");
                return;
            }

            // All args are joined with spaces so that names containing spaces can be given.
            var wanted = string.Join(" ", args.ToArray()).Trim();
            long wantedId;
            // A numeric argument is tried as a player id first. If no id matches, the same text is
            // tried as a name, case-insensitively.
            var found = long.TryParse(wanted, NumberStyles.Integer, CultureInfo.InvariantCulture, out wantedId)
                ? Db.Store.characters.Where(c => c.playerId == wantedId).ToList()
                : new List<KnownCharacter>();
            // Names are not unique, so a name can match more than one character.
            if (found.Count == 0)
                found = Db.Store.characters.Where(c => string.Equals(c.name, wanted,
                    StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
            {
                Rpc.SendText(peer, "No character called " + wanted + " has ever joined this server.");
                return;
            }
            // Pardon takes exactly one: guessing between two would clear the wrong person.
            if (found.Count > 1)
            {
                var ids = string.Join(", ",
                    found.Select(c => c.playerId.ToString(CultureInfo.InvariantCulture)).ToArray());
                Rpc.SendText(peer, "More than one character is called " + wanted + ". Pardon one by its number: " + ids + ".");
                return;
            }

            var character = found[0];
            // Both the flag and the stored report are cleared, and Dirty marks the store for
            // saving.
            character.reported = false;
            if (character.report != null) character.report.Clear();
            Db.Dirty = true;
            Rpc.SendText(peer,
                "<color=#7CFC00>" + Names.Caps(character.name) + " is pardoned.</color>",
                "Their next join is accepted as they are, and what they carry is recorded from there.");
            Log.Info("Pardoned " + character.name + " (" + character.playerId.ToString() + "): what they carry is no longer held against them.");
        }

        private void CmdSetColour(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "You are not in a clan."); return; }
            // Only the leader rank passes; officers get the refusal.
            if (!clan.HasRank(playerId, ClanRank.Leader))
            { Rpc.SendText(peer, "Only the leader can set the clan's colour."); return; }
            if (!(args.Count >= 1 && int.TryParse(args[0], out var wantId)
                  && ClanColours.IsColour(wantId)))
            { Rpc.SendText(peer, "Pick a colour on the Roster tab."); return; }
            // Choosing the current colour is answered and changes nothing.
            if (clan.colourId == wantId)
            { Rpc.SendText(peer, "[" + clan.tag + "] already flies " + ClanColours.NameOf(wantId) + "."); return; }
            // Only the pair of the new colour and the clan's current emblem is tested; the clan is
            // passed as the third argument here, unlike in CmdCreate.
            var holder = Db.PairOwner(wantId, clan.emblemId, clan);
            if (holder != null)
            {
                Rpc.SendText(peer,
                    (ClanEmblems.IsEmblem(clan.emblemId) && ClanEmblems.IsEmblem(holder.emblemId)
                        ? "[" + holder.tag + "] already bears " + ClanEmblems.NameOf(clan.emblemId) + " in " + ClanColours.NameOf(wantId) + "."
                        : ClanColours.NameOf(wantId) + " is already flown by [" + holder.tag + "]."),
                    "Pick another colour on the Roster tab.");
                return;
            }

            // The write happens only after every check, so a refused request leaves the clan
            // untouched.
            clan.colourId = wantId;
            Db.Dirty = true;
            Broadcast();
            // The colour shows in its own hue.
            NotifyClan(clan, "<color=" + ClanColours.HexOf(wantId) + ">"
                + "[" + clan.tag + "] now flies " + ClanColours.NameOf(wantId) + "."
                + "</color>");
            Log.Info("[" + clan.tag + "] took colour " + wantId.ToString() + " (" + ClanColours.NameOf(wantId) + ").");
        }

        private void CmdSetEmblem(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "You are not in a clan."); return; }
            if (!clan.HasRank(playerId, ClanRank.Leader))
            { Rpc.SendText(peer, "Only the leader can set the clan's emblem."); return; }
            if (!(args.Count >= 1 && int.TryParse(args[0], out var wantId)
                  && ClanEmblems.IsEmblem(wantId)))
            { Rpc.SendText(peer, "Pick an emblem on the Roster tab."); return; }
            if (clan.emblemId == wantId)
            { Rpc.SendText(peer, "[" + clan.tag + "] already bears " + ClanEmblems.NameOf(wantId) + "."); return; }
            // Only the pair of the current colour and the new emblem is tested. Unlike the colour
            // and create replies, this reply has no second hint line.
            var holder = Db.PairOwner(clan.colourId, wantId, clan);
            if (holder != null)
            {
                Rpc.SendText(peer, ClanEmblems.IsEmblem(holder.emblemId)
                    ? "[" + holder.tag + "] already bears " + ClanEmblems.NameOf(wantId) + " in " + ClanColours.NameOf(clan.colourId) + "."
                    : ClanColours.NameOf(clan.colourId) + " is already flown by [" + holder.tag + "].");
                return;
            }

            clan.emblemId = wantId;
            Db.Dirty = true;
            Broadcast();
            // The ?? covers a null from HexOf for the clan's stored colour and falls back to a
            // fixed hue.
            NotifyClan(clan, "<color=" + (ClanColours.HexOf(clan.colourId) ?? "#C9A24D") + ">"
                + "[" + clan.tag + "] now bears " + ClanEmblems.NameOf(wantId) + "."
                + "</color>");
            Log.Info("[" + clan.tag + "] took emblem " + wantId.ToString() + " (" + ClanEmblems.NameOf(wantId) + ").");
        }
    }
}
