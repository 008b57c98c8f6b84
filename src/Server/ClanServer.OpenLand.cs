/*
 * Enforces two inactivity deadlines on clans, a leadership window and a whole-clan abandonment
 * window, by turning server-observed presence into persisted activity timestamps, and also keeps
 * Moder credit, clan portal lookups and open-land requests. TickClanInactivity polls every clan
 * under _clanMutationLock through ReconcileClanInactivityLocked, which refreshes deadlines,
 * records online members as active with a short rolling coverage window, and then either hands
 * leadership to a successor or commits an abandonment. A committed abandonment is finished by
 * TryCompleteInactivityCleanup, which is retried until trades, claims and bed claims are cleared
 * and the clan is disbanded. EnsureClanMutable runs the same reconciliation before a command acts,
 * and CloseActivityCoverage ends a member's coverage. Deadlines come from SafeDeadline, where 0
 * means disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// Records one member's observed session as activity; since is when that player's session
        /// was authenticated and leaving says whether coverage ends here. Returns false when
        /// nothing could be recorded or the save failed.
        /// </summary>
        private bool SaveObservedActivity(Clan clan, long playerId, long since, long now, bool leaving)
        {
            if (Db.EconomicRecoveryRequired || Db.InactivityPersistenceBlocked || clan.inactivityCleanupStartedAt > 0 ||
                since <= 0)
                return false;
            var member = clan.Find(playerId);
            if (member == null) return false;
            long leaderSeconds = EffectiveSeconds(ModConfig.LeaderInactivityDuration.Value);
            long memberSeconds = EffectiveSeconds(ModConfig.ClanAbandonmentDuration.Value);
            // The clan's deadline as it stood before this observation: the later of its last
            // activity and its covered time, plus the abandonment window.
            long clanGranted = memberSeconds > 0
                ? SafeDeadline(Math.Max(clan.lastMemberActiveAt, clan.activityCoveredThrough), memberSeconds)
                : 0L;
            // A session that began after an already-lapsed deadline cannot rescue it. Example:
            // window 86400, last activity 1000, coverage 1500, so the deadline is 87900; with now
            // 90000, a session from 88000 is refused, while one from 87000 was present at the
            // deadline and is accepted.
            if (clanGranted > 0 && clanGranted <= now && since > clanGranted) return false;
            if (member.Rank == ClanRank.Leader)
            {
                // The leader check uses the same rule with the leader's own clock, and leaderSince
                // keeps a freshly appointed leader from being judged on activity before the
                // appointment.
                long leaderGranted = leaderSeconds > 0
                    ? SafeDeadline(Math.Max(Math.Max(member.lastActiveAt, member.activityCoveredThrough), clan.leaderSince),
                        leaderSeconds)
                    : 0L;
                if (leaderGranted > 0 && leaderGranted <= now && since > leaderGranted) return false;
            }

            member.lastActiveAt = Math.Max(member.lastActiveAt, now);
            // A leaving member gets no forward coverage; a staying member is covered for one poll
            // interval plus a 60-second cushion, so the next tick must see them again to extend
            // it.
            member.activityCoveredThrough = leaving ? 0L : SafeDeadline(now, InactivityPollSeconds + 60L);
            clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, now);
            // The clan's coverage is recomputed from its members rather than maxed, so it can
            // shrink when this member's coverage is cleared.
            clan.activityCoveredThrough = clan.members.Max(m => m.activityCoveredThrough);
            RefreshInactivityDeadlines(clan, leaderSeconds, memberSeconds);
            Db.Dirty = true;
            // This lifecycle work arrives on the server world-save callback.  The
            // safe save refuses that Unity-unsafe context, so keep the already
            // evidenced timestamps in memory and let the next ordinary DB save
            // persist them.
            if (WorldSaveContext.SavingOnly)
            {
                _observedActivityUnsaved = true;
                return true;
            }
            return Db.SaveInactivityState();
        }
        /// <summary>
        /// Runs at most once per InactivityPollSeconds. Each clan is reconciled with deferred
        /// saving, so a whole sweep needs only one SaveInactivityState.
        /// </summary>
        private void TickClanInactivity()
        {
            long now = ClanDatabase.Now();
            if (now < _nextInactivityCheck) return;
            _nextInactivityCheck = SafeDeadline(now, InactivityPollSeconds);
            bool changed = false;
            bool activityNeedsSave = false;
            lock (_clanMutationLock)
            {
                // The loop walks a copy because reconciling can disband a clan and remove it from
                // the store, and the Contains check skips any clan removed earlier in the same
                // sweep.
                foreach (var clan in Db.Store.clans.ToList())
                {
                    if (clan == null || !Db.Store.clans.Contains(clan)) continue;
                    if (ReconcileClanInactivityLocked(clan, now, 0L, 0L, true, true, out bool eventNeedsSave))
                        changed = true;
                    activityNeedsSave |= eventNeedsSave;
                    // Once persistence is blocked, the remaining clans are left for a later tick
                    // instead of stacking unsaved changes.
                    if (Db.InactivityPersistenceBlocked) break;
                }

                // If the shared save fails, the sweep reports no change, so the broadcast below is
                // skipped.
                if (activityNeedsSave && !Db.InactivityPersistenceBlocked && !Db.SaveInactivityState())
                    changed = false;
            }

            // A transfer or abandonment is gameplay state; show it promptly even
            // though ordinary world saving remains the durability checkpoint.
            if (changed && !Db.EconomicRecoveryRequired)
            {
                _pushPending = true;
                Broadcast();
            }
        }

        /// <summary>
        /// Applies both inactivity deadlines to one clan and records currently present members as
        /// active. extraPlayerId and extraSince add a member who may not yet appear in the
        /// connection maps. recordPresenceActivity forces a presence refresh even when coverage is
        /// still current. deferActivitySave moves the save to the caller through activityNeedsSave.
        /// Returns whether clan state changed.
        /// </summary>
        private bool ReconcileClanInactivityLocked(Clan clan, long now, long extraPlayerId, long extraSince,
            bool recordPresenceActivity, bool deferActivitySave, out bool activityNeedsSave)
        {
            activityNeedsSave = false;
            if (WorldSaveContext.Blocked || !Journal.Ready) return false;
            if (clan == null || !Db.Store.clans.Contains(clan)) return false;
            // A challenge or battle has its own explicit setup/settlement rules.
            // Its members take inventory risk; do not also disband or reduce
            // the defender's claims while that ceremony is unresolved.
            if (HasPendingBattleSetup(clan.id)) return false;
            // A blocked persistence state must be cleared by a successful save before any deadline
            // is acted on here.
            if (Db.InactivityPersistenceBlocked && !Db.SaveInactivityState()) return false;
            long leaderSeconds = EffectiveSeconds(ModConfig.LeaderInactivityDuration.Value);
            long clanSeconds = EffectiveSeconds(ModConfig.ClanAbandonmentDuration.Value);
            RefreshInactivityDeadlines(clan, leaderSeconds, clanSeconds);
            // A clan whose cleanup was already committed only retries completing it; presence no
            // longer counts.
            if (clan.inactivityCleanupStartedAt > 0) return TryCompleteInactivityCleanup(clan, now);

            // Maps each member who is both connected and authenticated to the time their
            // authentication began.
            var present = new Dictionary<long, long>();
            foreach (var m in clan.members)
            {
                if (_playerToPeer.ContainsKey(m.playerId) && _authenticatedSince.TryGetValue(m.playerId, out var since))
                    present[m.playerId] = since;
            }

            // A member who connected during this tick may be observed only after a host freeze.
            if (extraPlayerId != 0L && clan.Find(extraPlayerId) != null && !present.ContainsKey(extraPlayerId))
            {
                long since = extraSince;
                // The session start comes from extraSince, then from _authenticatedSince, and
                // otherwise falls back to now.
                if (since <= 0 && !_authenticatedSince.TryGetValue(extraPlayerId, out since)) since = now;
                present[extraPlayerId] = since;
            }

            bool clanDue = clanSeconds > 0 && clan.abandonmentDeadline > 0 && now >= clan.abandonmentDeadline;
            // A due deadline is rescued only by someone whose session began at or before it.
            // Example: deadline 5000, now 5100; a member authenticated at 4900 keeps the clan, but
            // one authenticated at 5050 arrived too late, so the abandonment is committed.
            bool clanObserved = clanDue && present.Any(p => p.Value > 0 && p.Value <= clan.abandonmentDeadline);
            if (clanDue && !clanObserved) return CommitAbandonmentLocked(clan, now, clanSeconds);

            var leader = clan.members.FirstOrDefault(m => m.Rank == ClanRank.Leader);
            bool leaderDue = leaderSeconds > 0 && clan.leaderInactiveDeadline > 0 &&
                             now >= clan.leaderInactiveDeadline;
            // Same rule for the leader alone: only the leader's own session, started no later than
            // leaderInactiveDeadline, stops the handover.
            bool leaderObserved = leaderDue && leader != null && present.TryGetValue(leader.playerId, out long leaderSince) &&
                                  leaderSince > 0 && leaderSince <= clan.leaderInactiveDeadline;
            bool changed = false;
            // A failed transfer, such as when no officer or member exists, leaves changed false
            // and the clan continues.
            if (leaderDue && !leaderObserved && TryTransferInactiveLeadership(clan, now, leaderSeconds))
            {
                changed = true;
            }

            // An activity timestamp is refreshable evidence; never start
            // leadership or abandonment cleanup on top of a blocked save.
            if (Db.InactivityPersistenceBlocked) return false;

            bool activityChanged = false;
            // A present member whose coverage has reached now has lapsed, so their presence must
            // be recorded even when the caller did not ask for it; this is how EnsureClanMutable
            // still refreshes activity.
            bool newlyPresent = present.Any(p => clan.Find(p.Key).activityCoveredThrough <= now);
            if (recordPresenceActivity || newlyPresent)
            {
                foreach (var p in present)
                {
                    var member = clan.Find(p.Key);
                    if (member == null) continue;
                    if (member.lastActiveAt < now)
                    {
                        member.lastActiveAt = now;
                        activityChanged = true;
                    }

                    // Cover only the poll interval plus a startup/freeze cushion.
                    // If the next tick fails to prove dates, eligibility reverts.
                    long coveredUntil = SafeDeadline(now, InactivityPollSeconds + 60L);
                    if (member.activityCoveredThrough != coveredUntil)
                    {
                        member.activityCoveredThrough = coveredUntil;
                        activityChanged = true;
                    }
                }
                if (present.Count > 0 && clan.lastMemberActiveAt < now)
                {
                    clan.lastMemberActiveAt = now;
                    activityChanged = true;
                }

                // Whenever anyone is present, this block marks activityChanged, so the save and
                // deadline refresh below follow.
                if (present.Count > 0)
                {
                    clan.activityCoveredThrough = Math.Max(clan.activityCoveredThrough,
                        SafeDeadline(now, InactivityPollSeconds + 60L));
                    activityChanged = true;
                }

                if (activityChanged)
                {
                    Db.Dirty = true;
                    if (deferActivitySave)
                        activityNeedsSave = true;
                    else if (!Db.SaveInactivityState())
                        return false;
                    // Deadlines are recomputed only after the new timestamps are saved, or marked
                    // for the caller's deferred save.
                    RefreshInactivityDeadlines(clan, leaderSeconds, clanSeconds);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Snapshots the nonzero, distinct member IDs so that later cleanup retries can find their
        /// beds and claims even after the roster changes, then persists the started marker before
        /// any destructive step. Returns true once the commit is saved, whether or not the cleanup
        /// finishes in this call.
        /// </summary>
        private bool CommitAbandonmentLocked(Clan clan, long now, long abandonmentSeconds)
        {
            clan.cleanupMemberIds = clan.members.Select(m => m.playerId).Where(id => id != 0).Distinct().ToList();
            clan.inactivityCleanupStartedAt = now;
            Db.Dirty = true;
            if (!Db.SaveInactivityState())
            {
                // Under economic recovery the in-memory marker is left as is and nothing is logged
                // here.
                if (Db.EconomicRecoveryRequired) return false;
                // Leave a recoverable checkpoint. A later successful save can start
                // the same cleanup again; we deliberately do not disband from a memory
                // checkpoint that did not reach disk.
                clan.inactivityCleanupStartedAt = 0L;
                clan.cleanupMemberIds.Clear();
                Db.Dirty = true;
                Log.Error("Inactive clan cleanup for [" + clan.tag +
                          "] was deferred because its retry context could not be saved.");
                return false;
            }

            Log.Info("[" + clan.tag + "] reached its clan inactivity deadline at " + Utc(clan.abandonmentDeadline) +
                     " after " + FormatSeconds(abandonmentSeconds) + "; committed recoverable cleanup.");
            Discord?.NoteAbandonment(clan);
            // Runs the first cleanup attempt at once; any step it cannot finish is retried on
            // later ticks through the started marker.
            TryCompleteInactivityCleanup(clan, now);
            return true;
        }

        /// <summary>
        /// Gate for clan commands; peer receives any refusal message. It reconciles immediately
        /// with an undeferred save, then rereads the clan by id, because the reconciliation may
        /// have disbanded it or committed its cleanup.
        /// </summary>
        private bool EnsureClanMutable(long peer, Clan clan)
        {
            // This check applies inactivity policy before the command mutates
            // anything, so a late action cannot act on an already-expired
            // leadership or clan deadline.
            if (clan == null) return false;
            if (WorldSaveContext.Blocked || !Journal.Ready)
            {
                if (Db.EconomicRecoveryRequired)
                    TellRecovery(peer);
                else
                    Rpc.SendText(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                return false;
            }

            ReconcileClanInactivityLocked(clan, ClanDatabase.Now(), 0L, 0L, false, false, out bool loaded);
            var current = Db.ById(clan.id);
            // The checks run in this order: economic recovery, a blocked inactivity save,
            // disbandment, then pending cleanup. Each one sends its own message.
            if (Db.EconomicRecoveryRequired)
            {
                TellRecovery(peer);
                return false;
            }
            if (Db.InactivityPersistenceBlocked)
            {
                Rpc.SendText(peer, "<color=red>Clan changes are paused until the server can save inactivity state safely.</color>");
                return false;
            }
            if (current == null)
            {
                Rpc.SendText(peer, "<color=red>[" + clan.tag + "] has been disbanded for inactivity.</color>");
                return false;
            }

            if (current.inactivityCleanupStartedAt > 0)
            {
                Rpc.SendText(peer, "<color=red>This clan's inactivity cleanup is already committed and is waiting to finish safely.</color>");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Derives both deadlines from the stored timestamps and marks the database dirty only when
        /// one of them changes, so repeated calls with nothing new leave Dirty untouched.
        /// </summary>
        private void RefreshInactivityDeadlines(Clan clan, long leaderSeconds, long abandonmentSeconds)
        {
            var leader = clan.members.FirstOrDefault(m => m.Rank == ClanRank.Leader);
            // Both the abandonment and leader deadlines may rest only on a
            // shared timestamp the server has checkpointed.  In particular, a
            // crash/interruption before an offline observation timestamp reached
            // disk should not silently expire a member's full wall-clock window.
            long leaderActive = leader != null
                ? Math.Max(Math.Max(leader.lastActiveAt, leader.activityCoveredThrough), clan.leaderSince)
                : 0L;
            // Example: window 604800, leader lastActiveAt 1000, coverage 1360, leaderSince 500;
            // the latest of these is 1360, so the deadline is 605160. A non-positive window or a
            // clan without a leader yields 0, which disables the check.
            long leaderDeadline = leaderSeconds > 0 && leaderActive > 0
                ? SafeDeadline(leaderActive, leaderSeconds)
                : 0L;
            // A clan whose lastMemberActiveAt was never set gets no abandonment deadline, even if
            // it has coverage.
            long abandonmentDeadline = abandonmentSeconds > 0 && clan.lastMemberActiveAt > 0
                ? SafeDeadline(Math.Max(clan.lastMemberActiveAt, clan.activityCoveredThrough), abandonmentSeconds)
                : 0L;
            if (clan.leaderInactiveDeadline == leaderDeadline &&
                clan.abandonmentDeadline == abandonmentDeadline) return;
            clan.leaderInactiveDeadline = leaderDeadline;
            clan.abandonmentDeadline = abandonmentDeadline;
            Db.Dirty = true;
        }

        /// <summary>
        /// Chooses the earliest-joined officer, with ties broken by lower playerId, and otherwise
        /// the earliest-joined plain member; members of any other rank are never chosen. The
        /// outgoing leader becomes an officer, and leaderSince = now starts a full window for the
        /// successor.
        /// </summary>
        private bool TryTransferInactiveLeadership(Clan clan, long now, long duration)
        {
            var outgoing = clan.members.FirstOrDefault(m => m.Rank == ClanRank.Leader);
            if (outgoing == null) return false;
            var successor = clan.members.Where(m => m.playerId != outgoing.playerId)
                .Where(m => m.Rank == ClanRank.Officer)
                .OrderBy(m => m.joinedAt).ThenBy(m => m.playerId).FirstOrDefault()
                ?? clan.members.Where(m => m.playerId != outgoing.playerId)
                    .Where(m => m.Rank == ClanRank.Member)
                    .OrderBy(m => m.joinedAt).ThenBy(m => m.playerId).FirstOrDefault();
            if (successor == null) return false;

            outgoing.Rank = ClanRank.Officer;
            successor.Rank = ClanRank.Leader;
            clan.leaderSince = now;
            // Only a successor the server currently sees online refreshes the
            // new leader's clock or the shared clan clock.
            if (_authenticatedSince.ContainsKey(successor.playerId) && _playerToPeer.ContainsKey(successor.playerId))
            {
                successor.lastActiveAt = now;
                successor.activityCoveredThrough = SafeDeadline(now, InactivityPollSeconds + 60L);
                clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, now);
                clan.activityCoveredThrough = Math.Max(clan.activityCoveredThrough,
                    successor.activityCoveredThrough);
            }
            RefreshInactivityDeadlines(clan, duration,
                EffectiveSeconds(ModConfig.ClanAbandonmentDuration.Value));
            Db.Dirty = true;
            // Clan members are notified and the transfer is logged only after the new ranks are
            // saved; on a failed save it returns false with no message.
            if (!Db.SaveInactivityState()) return false;
            string deadline = Utc(clan.leaderInactiveDeadline);
            NotifyClan(clan, "<color=#FFD700>" + Names.Caps(outgoing.name) + " was inactive as leader for " +
                             FormatSeconds(duration) + ". " + Names.Caps(successor.name) + " is now leader, with a fresh leadership window until " + deadline + ".</color>");
            Log.Info("[" + clan.tag + "] leadership passed from " + outgoing.name + " (" + outgoing.playerId +
                     ") to " + successor.name + " (" + successor.playerId + "); next inactivity deadline " + deadline + ".");
            return true;
        }

        /// <summary>
        /// Ends a member's rolling coverage, keeping the latest activity time. save=false lets a
        /// caller batch many closes into one save.
        /// </summary>
        private void CloseActivityCoverage(long playerId, long now, bool save)
        {
            if (Db.EconomicRecoveryRequired) return;
            // A member left unreconciled by an earlier close during a blocked world save is first
            // repaired through TouchClanActivity; if that cannot run yet, nothing more is done.
            if (_unreconciledActivity.Contains(playerId))
            {
                // Repair the conservative interval before removing this member.
                if (WorldSaveContext.Blocked || !Journal.Ready || !TouchClanActivity(playerId, now, 0L))
                    return;
            }
            var clan = Db.ByPlayer(playerId);
            var member = clan?.Find(playerId);
            if (member == null || clan.inactivityCleanupStartedAt > 0) return;
            // While world saving blocks normal writes, the player is marked unreconciled. During a
            // save-only window, SaveObservedActivity with leaving=true can still record the
            // session in memory, and then the mark is removed.
            if (WorldSaveContext.Blocked)
            {
                _unreconciledActivity.Add(playerId);
                if (WorldSaveContext.SavingOnly && _authenticatedSince.TryGetValue(playerId, out long since) &&
                    SaveObservedActivity(clan, playerId, since, now, true))
                    _unreconciledActivity.Remove(playerId);
                return;
            }

            member.lastActiveAt = Math.Max(member.lastActiveAt, now);
            // Clearing coverage means the abandonment and leader deadlines rest on the observed
            // lastActiveAt, not on time beyond it.
            member.activityCoveredThrough = 0L;
            clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, now);
            clan.activityCoveredThrough = clan.members.Max(m => m.activityCoveredThrough);
            RefreshInactivityDeadlines(clan, EffectiveSeconds(ModConfig.LeaderInactivityDuration.Value),
                EffectiveSeconds(ModConfig.ClanAbandonmentDuration.Value));
            Db.Dirty = true;
            if (save) Db.SaveInactivityState();
        }

        /// <summary>
        /// Closes coverage for every authenticated player at one shared timestamp under the
        /// mutation lock, then saves once if any were authenticated.
        /// </summary>
        private void CloseAllActivityCoverage()
        {
            lock (_clanMutationLock)
            {
                long now = ClanDatabase.Now();
                foreach (long playerId in _authenticatedSince.Keys.ToList())
                    CloseActivityCoverage(playerId, now, false);
                if (_authenticatedSince.Count > 0) Db.SaveInactivityState();
            }
        }

        /// <summary>
        /// Each step is safe to repeat, and the method returns false at the first step that cannot
        /// finish, so later ticks resume it. Order matters: trades are settled and saved before
        /// claims are destroyed, claims are verified gone before beds, and beds are cleared before
        /// battles are settled and the clan is disbanded.
        /// </summary>
        private bool TryCompleteInactivityCleanup(Clan clan, long now)
        {
            // A trade cleanup whose save failed earlier must reach disk before anything else
            // proceeds.
            if (_inactivityTradeNeedsSave.Contains(clan.id))
            {
                if (!Db.Save(true)) return false;
                _inactivityTradeNeedsSave.Remove(clan.id);
                Log.Info("Inactive clan cleanup for [" + clan.tag + "] persisted its pending trade returns and can resume delivery.");
            }

            bool tradeChanged = false;
            foreach (var offer in Db.Store.offers
                         .Where(o => o.fromClan == clan.id || o.toClan == clan.id).ToList())
            {
                Db.Store.offers.Remove(offer);
                // Offers proposed by other clans give their held goods back to the proposer;
                // offers this clan proposed are dropped without a refund.
                if (offer.fromClan != clan.id && ClanDatabase.HoldsProposerGoods(offer))
                    Db.RefundOffer(offer, "clan inactivity cleanup");
                tradeChanged = true;
            }
            tradeChanged |= Db.RetireShipmentsFor(clan.id);
            if (tradeChanged)
            {
                Db.Dirty = true;
                if (!Db.Save(true))
                {
                    _inactivityTradeNeedsSave.Add(clan.id);
                    Log.Error("Inactive clan cleanup for [" + clan.tag +
                              "] is waiting because its trade returns could not be saved safely.");
                    return false;
                }

                Log.Info("Inactive clan cleanup for [" + clan.tag + "] discarded its pending goods and preserved other clans' escrow returns.");
            }

            // A claim that was not loaded at the observation instant cannot be
            // removed through ZDOMan locally. Wait for its safe registration.
            if (!ClanWard.IsAvailable || !ClanOutpostFlag.IsAvailable)
            {
                // Adding to _inactivityDeferred returns true only for a newly deferred clan, so
                // the warning is logged once per wait instead of on every tick.
                if (_inactivityDeferred.Add(clan.id))
                    Log.Warn("Inactive clan cleanup for [" + clan.tag + "] is waiting for safe Clan Ward and Outpost Flag registration.");
                return false;
            }

            _inactivityDeferred.Remove(clan.id);
            var members = clan.cleanupMemberIds ?? new List<long>();
            // Passing the snapshot member list to AnyOf also catches anchors tied to former
            // members; any one that remains stops disbanding until a retry.
            int wards = WardClaims.DestroyAllOf(Db, clan, 0L);
            int outposts = OutpostClaims.DestroyAllOf(Db, clan, 0L);
            if (WardClaims.AnyOf(Db, clan, members) || OutpostClaims.AnyOf(Db, clan, members))
            {
                Log.Warn("Inactive clan cleanup for [" + clan.tag + "] left an anchor in the world and will retry before disbanding.");
                return false;
            }

            if (!Beds.ClearOwnedBy(members, out int beds))
            {
                Log.Warn("Inactive clan cleanup for [" + clan.tag + "] could not clear every bed claim and will retry before disbanding.");
                return false;
            }

            // Tag and deadline are copied before Disband so the final log can still use them.
            string tag = clan.tag;
            long deadline = clan.abandonmentDeadline;
            // Inactive shutdown still settles the clan's battles; ordinary
            // buildings, portals and personal property remain untouched.
            SettleClanBattlesOf(clan);
            if (Db.EconomicRecoveryRequired) return false;
            // Capture the former member set before the clan is removed from the database.
            NoteWagerTables();
            Db.Disband(clan);
            ReleaseClanlessWagerRelics(now);
            _inactivityTradeNeedsSave.Remove(clan.id);
            _inactivityDeferred.Remove(clan.id);
            Log.Info("[" + tag + "] automatically disbanded at " + Utc(now) + " after its inactivity deadline " +
                     Utc(deadline) + ": " + wards + " Clan Ward(s), " + outposts + " Outpost Flag(s), and " +
                     beds + " bed claim(s) cleared; ordinary buildings, containers, items, portals, ships and carts preserved.");
            if (!Db.EconomicRecoveryRequired) Broadcast();
            return true;
        }

        /// <summary>
        /// Turns a configured duration into whole seconds: NaN, infinity or a value of zero or less
        /// gives 0 (disabled), fractions round up (0.2 gives 1, 3600.5 gives 3601), and huge values
        /// saturate at long.MaxValue.
        /// </summary>
        private static long EffectiveSeconds(float configured)
        {
            if (float.IsNaN(configured) || float.IsInfinity(configured) || configured <= 0f) return 0L;
            double seconds = Math.Ceiling(configured);
            return seconds >= long.MaxValue ? long.MaxValue : (long)seconds;
        }

        /// <summary>
        /// Adds a duration to a timestamp without overflow. Example: 1000 and 3600 give 4600. If
        /// either value is 0 or below the result is 0, and a sum past long.MaxValue is clamped to
        /// it, which Utc prints as never.
        /// </summary>
        private static long SafeDeadline(long origin, long seconds)
        {
            if (origin <= 0L || seconds <= 0L) return 0L;
            return origin > long.MaxValue - seconds ? long.MaxValue : origin + seconds;
        }

        private static string Utc(long unix)
        {
            if (unix <= 0) return "disabled";
            if (unix == long.MaxValue) return "never (duration overflow)";
            // FromUnixTimeSeconds throws for values beyond the year 9999, so the catch falls back
            // to printing the raw number.
            try { return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
                .ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture); }
            catch { return unix.ToString(System.Globalization.CultureInfo.InvariantCulture) + " UTC-seconds"; }
        }
        // ---- Moshpit Portal ---------------------------------------------
        internal bool HasModerCredit(long playerId)
        {
            // Player id 0 is never reported as credited.
            return playerId != 0 && Db.Store.moderCredit.Contains(playerId);
        }

        /// <summary>
        /// Credits each connected player whose live position lies within ModerCreditReach of at,
        /// compared through Compat.Flat. Players already credited are skipped, and the save and
        /// push are marked only if someone new was added.
        /// </summary>
        private void CreditModer(Vector3 at)
        {
            int credited = 0;
            foreach (var kv in _playerToPeer)
            {
                if (!TryLivePosition(kv.Value, kv.Key, out var p)) continue;
                if (Vector3.Distance(Compat.Flat(p), Compat.Flat(at)) > ModerCreditReach) continue;
                if (Db.Store.moderCredit.Contains(kv.Key)) continue;
                Db.Store.moderCredit.Add(kv.Key);
                TellPlayer(kv.Key,
                    "You were there when Moder fell. You have learned the Moshpit Portal.");
                credited++;
            }
            if (credited == 0) return;
            Db.Dirty = true;
            _pushPending = true;
            Log.Info("Moder fell: " + credited + " player(s) learned the Moshpit Portal.");
        }

        /// <summary>
        /// Runs once per world. If ZoneSystem is not ready it returns without setting the flag, so
        /// a later call tries again.
        /// </summary>
        private void MigrateModerCredit()
        {
            if (Db.Store.moderCreditMigrated) return;

            var zones = ZoneSystem.instance;
            if (zones == null) return;

            // No history of who killed her: credit every player the
            // server has known, once, so servers that already beat
            // Moder keep their reward on update.
            if (zones.GetGlobalKey(GlobalKeys.defeated_dragon))
            {
                // Known players are the union of stored characters and all clan members, with 0
                // removed.
                var known = new HashSet<long>(
                    Db.Store.characters.Select(c => c.playerId));
                foreach (var clan in Db.Store.clans)
                foreach (var member in clan.members)
                    known.Add(member.playerId);
                known.Remove(0L);
                foreach (var id in known)
                    if (!Db.Store.moderCredit.Contains(id))
                        Db.Store.moderCredit.Add(id);
                Log.Info("Moder was already dead on this world: " + known.Count +
                         " known player(s) learned the Moshpit Portal.");
                _pushPending = true;
            }

            // The flag latches even with nobody home so the old player
            // ledger can never be re-run in a later session.
            Db.Store.moderCreditMigrated = true;
            Db.Dirty = true;
        }

        /// Portal times have to outlive a server restart and order clan
        /// siblings that share a base, so only ever-increasing server
        /// time belongs in the ZDO.
        private void StampPortal(ZDO zdo)
        {
            long now = System.Math.Max(ClanDatabase.Now() * 1000L, _lastPortalStamp + 1L);
            _lastPortalStamp = now;
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(PortalSince, now);
            zdo.SetOwner(0L);
        }

        /// What's actually in the world: one portal per clan ward or
        /// outpost, the oldest standing in it.
        private List<ClanPortalSeen> ClanPortals()
        {
            if (Time.realtimeSinceStartup - _clanPortalsReadAt < ClanPortalReadSeconds)
                return _clanPortals;
            _clanPortalsReadAt = Time.realtimeSinceStartup;
            _clanPortals.Clear();
            if (!Moshpits.MoshpitPortals.IsAvailable) return _clanPortals;

            var places = new HashSet<string>();
            float reach = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            float campReach = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);

            // Sorting by UID first gives unstamped portals a deterministic stamping order when
            // several appear in one sweep.
            var fresh = StableIds.Recent("ClanWars_MoshpitPortal", ClanPortalSweptWithin).OrderBy(z => z.m_uid.UserID)
                .ThenBy(z => z.m_uid.ID).ToList();
            foreach (var z in fresh)
                if (z.GetLong(PortalSince) == 0)
                    StampPortal(z);

            // Portals are visited oldest stamp first, and any without a stamp count as newest, so
            // the places set keeps the oldest portal per claim.
            foreach (var z in fresh.OrderBy(z => z.GetLong(PortalSince, long.MaxValue)))
            {
                var pos = z.GetPosition();
                string clan;
                string place;
                string key;
                // A ward claim wins over an outpost at the same spot; a portal inside neither is
                // skipped.
                var ward = WardClaims.ClaimAt(Db, pos, reach);
                if (ward != null)
                {
                    clan = ward.clanId;
                    place = ward.name;
                    // The key is built from the claim's anchor identity, not its name, so two
                    // claims that share a name stay distinct.
                    key = "ward:" + ward.wardUser + ":" + ward.wardId;
                }
                else
                {
                    var camp = OutpostClaims.OutpostAt(Db, pos, campReach);
                    if (camp == null) continue;
                    clan = camp.clanId;
                    place = camp.name;
                    key = "camp:" + camp.flagUser + ":" + camp.flagId;
                }
                if (!places.Add(key)) continue;
                _clanPortals.Add(new ClanPortalSeen
                {
                    id = z.m_uid,
                    at = pos,
                    yaw = z.GetRotation().eulerAngles.y,
                    clanId = clan,
                    place = place ?? ""
                });
            }
            return _clanPortals;
        }

        /// <summary>
        /// Moder credit is filled in for every player, clanless ones included; portals are added
        /// only for the viewer's own clan.
        /// </summary>
        private void AddMoshpitPortalState(ClanStateView view, Clan clan, long playerId)
        {
            view.moderCredit = HasModerCredit(playerId);
            if (clan == null) return;
            foreach (var p in ClanPortals())
                if (p.clanId == clan.id)
                    view.clanPortals.Add(new UiClanPortal
                        { user = p.id.UserID, id = p.id.ID, x = p.at.x, y = p.at.y, z = p.at.z, yaw = p.yaw, place = p.place });
        }

        /// quiet: an automatic lookup stays silent when the player is
        /// not out in the world.
        private void CmdOpenLand(long peer, long playerId, List<string> args)
        {
            // Only a first argument exactly equal to "quiet" enables quiet mode.
            bool quiet = args != null && args.Count > 0 && args[0] == "quiet";
            if (!TryLivePosition(peer, playerId, out var pos))
            {
                if (!quiet)
                    Rpc.SendText(peer, "<color=orange>Open land can be found only while you are out in the world.</color>");
                return;
            }
            SendOpenLand(peer, playerId, pos, quiet);
        }

        /// <summary>
        /// Offers open land near a given point to a connected player; it does nothing for id 0 or a
        /// player without a peer, and always runs quietly.
        /// </summary>
        public void OfferOpenLand(long playerId, Vector3 near)
        {
            if (playerId == 0 || !_playerToPeer.TryGetValue(playerId, out var peer)) return;
            SendOpenLand(peer, playerId, near, true);
        }

        /// <summary>
        /// One standing clan portal as ClanPortals reports it: its ZDO id, its position, its Y-axis
        /// rotation from eulerAngles, the owning clan id, and the claim name, with "" when the
        /// claim has none.
        /// </summary>
        internal struct ClanPortalSeen
        {
            public ZDOID id;
            public Vector3 at;
            public float yaw;
            public string clanId;
            public string place;
        }
    }
}
