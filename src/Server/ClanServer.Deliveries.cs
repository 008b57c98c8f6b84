using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        public void Update(float dt)
        {
            WorldSaveContext.ReportFault();
            try
            {
                if (Discord != null) Discord.Update(dt);
            }
            catch (Exception e)
            {
                Log.WarnSeldom("discord-beat",
                    "Discord: the feed's beat failed: " + e.Message, TimeSpan.FromMinutes(1));
            }

            // An unfinished money transfer must finish before ANYTHING else in
            // the day - the leadership engine included.
            if (Db.EconomicRecoveryRequired) { ResumeAwaitingCharacters(); PausedTick(dt); return; }
            if (!Db.Store.charactersMigrated) CharacterRegistry.EnsureMigrated(Db);
            // Unreadable: sweeping would overwrite the backup, the scan would
            // reassign wards the save still owns, and the leadership engine
            // would seed or apply verdicts against an empty database - the very
            // cleanup that deletes the clan on next save.
            if (Db.Unreadable) return;
            // A failed wager migration stops the whole tick so nothing reads wagers in the old
            // shape.
            if (!MigrateWagers()) return;
            if (!Journal.Load(SettleInventoryTransaction)) return;
            FlushInventoryNotices();
            // Loading the journal or settling its transactions can itself demand economic
            // recovery; nothing may run on after that.
            if (Db.EconomicRecoveryRequired) return;

            TickLater();

            _tickTimer += dt;
            if (_tickTimer < 1f) return;
            // Keeps the remainder so ticks stay on a one-second beat, capped at one second so a
            // long stall catches up with at most one extra tick and not a burst. Example: dt 3.4
            // gives 2.4, capped to 1, so the next frame ticks again and then the beat resumes.
            _tickTimer = Mathf.Min(_tickTimer - 1f, 1f);

            ResumeAwaitingCharacters();
            if (Db.EconomicRecoveryRequired) return;

            Journal.RetryPrepared();
            if (Db.EconomicRecoveryRequired) return;

            if (WorldReady())
            {
                RaiseBrokenMarks();
                // A blocked world snapshot is no verdict: the database's sweeps
                // wait for the first live tick.
                if (!WorldSaveContext.Blocked) Db.Tick();
                // Rescan every five ticks while players are online, and every
                // tick until the first scan has linked.
                if (++_scanTicks >= 5 && _peerToPlayer.Count > 0 || !_linked)
                {
                    _scanTicks = 0;
                    StableIds.BeginSweep();
                    bool changed;
                    try
                    {
                        changed = WardClaims.Scan(Db,
                            (c, msg) => NotifyClan(c, msg));
                        changed |= OutpostClaims.Scan(Db,
                            (c, msg) => NotifyClan(c, msg));
                        // After the wards scan, so a post may relink to a claim
                        // this same pass just re-identified with its new uid.
                        changed |= PostLinks.Relink(Db,
                            (c, msg) => NotifyClan(c, msg));
                    }
                    finally { StableIds.EndSweep(); }
                    if (changed) Broadcast();
                    PruneKnownWards();
                    _linked = true;
                    // Adopt money flights orphaned by a crash or an upgrade.
                    ReconcileRavenFees();
                }

                FlushOpenLandOffers();
                TickDeliveries();
                if (Db.EconomicRecoveryRequired) return;
                TickInventoryReturns();
                if (Db.EconomicRecoveryRequired) return;
                Journal.Cleanup();
                if (Db.EconomicRecoveryRequired) return;
                TickRavens();
                TickDiscovery();
                // A parked snapshot still needs the hostile-land mark raised
                // above, but this day cannot prove a member remained absent.
                if (!WorldSaveContext.Blocked) TickClanInactivity();
                if (Db.EconomicRecoveryRequired) return;
                // After the sweeps above, so a piece a dying post just
                // disbanded does not pay out a final sweep in a clan that no
                // longer holds the land it stood on.
                OutpostPieces.Settle(Db, (c, msg) => NotifyClan(c, msg));
                TickCaptures();
                TickRelics();
                TickMoshpits();
                TickQuartermaster();
                Guarded("warlord", () => TickWarlord());
                Guarded("deeds", () => TickDeeds());
                if (Db.EconomicRecoveryRequired) return;
                TickBattles();
                TickHonours();
                TickClanBattles();
                if (Db.EconomicRecoveryRequired) return;
                TickRenown();
                TickBedClaims();
            }

            if (++_idleTicks >= 2) { _idleTicks = 0; PushStateToAll(false); }
            // Raid defenders are announced off the Db's own eviction results,
            // not discovery: an expiry between map opens still tells them.
            bool anyUpdated = false;
            // Each raid returned here changed state this tick; all four steps run per raid before
            // the one broadcast below.
            foreach (Raid raid in Db.TickRaids(RaidFeatureAvailable))
            {
                ApplyDefenderProtection(raid);
                AnnounceRaid(raid);
                AwardRaid(raid);
                NoteRaidForRecap(raid);
                anyUpdated = true;
            }
            if (anyUpdated) { _pushPending = true; Broadcast(); }
            if (_departuresPending) { _departuresPending = false; Broadcast(); }

            // A full push already carries capture positions, so the moved set is cleared and no
            // separate capture view is sent.
            if (_pushPending)
            {
                _pushPending = false;
                _capturesMoved.Clear();
                PushStateToAll(true);
            }
            else
            {
                PushCaptureViews();
            }
        }

        // One broken tick must not sever the rest of the beat. Seldom-throttled
        // per tick, once a minute.
        private static void Guarded(string what, Action tick)
        {
            try { tick(); }
            catch (Exception e)
            {
                Log.ErrorSeldom("tick/" + what, "Clan Wars: the " + what + " tick failed: " + e,
                    TimeSpan.FromMinutes(1));
            }
        }

        private void TickDeliveries()
        {
            // A blocked world snapshot cannot confirm any chest write, so no delivery moves while
            // it holds.
            if (WorldSaveContext.Blocked) return;
            if (_observedActivityUnsaved || Db.InactivityPersistenceBlocked)
            {
                if (!Db.SaveInactivityState()) return;
                _observedActivityUnsaved = false;
            }
            // This batch is out; cleanup-origin trade notices written by the
            // committed snapshot may now join the ordinary delivery save path.
            if (_inactivityTradeNeedsSave.Count > 0)
            {
                // Trade notices from inactivity cleanup must be durable before their clans'
                // shipments move; those clans are skipped below until this save clears the set.
                if (!Db.Save(true)) return;
                _inactivityTradeNeedsSave.Clear();
            }
            bool retired = false;
            foreach (string clanId in Db.Store.shipments
                .Select(s => s.toClan).Distinct().ToList())
            {
                Clan receiving = Db.ById(clanId);
                // A missing clan or one being cleaned up for inactivity cannot receive goods, so
                // its shipments are retired rather than left waiting.
                if (receiving == null || receiving.inactivityCleanupStartedAt > 0L)
                    retired |= Db.RetireShipmentsFor(clanId);
            }
            if (retired) { _deliveryFinalizationNeedsSave = true; _pushPending = true; }
            if (_deliveryFinalizationNeedsSave)
            {
                if (!Db.Save(true)) return;
                _deliveryFinalizationNeedsSave = false;
            }
            // World saves are acknowledged before receipts are pruned, so a shipment just
            // finalized still has its receipt on record for compaction.
            if (!AcknowledgeWorldSaves(true)) return;
            // Forget receipts of shipments that no longer exist.
            HashSet<string> existingReceipts =
                new HashSet<string>(Db.Store.shipments.Select(DeliveryReceipt));
            _durablyCompactedDeliveryReceipts.RemoveWhere(
                receipt => !existingReceipts.Contains(receipt));
            _depositIntentDurable.RemoveWhere(receipt => !existingReceipts.Contains(receipt));
            foreach (string receipt in _depositedChest.Keys
                .Where(receipt => !existingReceipts.Contains(receipt)).ToList())
                _depositedChest.Remove(receipt);
            // Acknowledging world saves can set this flag again, so the save is retried here
            // before moving on.
            if (_deliveryFinalizationNeedsSave)
            {
                if (!Db.Save(true)) return;
                _deliveryFinalizationNeedsSave = false;
            }
            // Reconciliation runs once per load and must succeed before any new deposit, or a
            // payload already in a chest could be deposited a second time.
            if (!_deliveriesReconciled && !ReconcileLoadedDeliveries()) return;
            // Only WaitingForSpace shipments honour this interval; arrivals still in transit check
            // every tick. The interval has a one-second floor.
            bool retryNow = Time.realtimeSinceStartup >= _nextDeliveryRetry;
            if (retryNow)
                _nextDeliveryRetry = Time.realtimeSinceStartup +
                    Mathf.Max(1f, ModConfig.DeliveryRetryIntervalSeconds.Value);
            long now = ClanDatabase.Now();
            foreach (Shipment s in Db.Store.shipments.ToList())
            {
                if (_inactivityTradeNeedsSave.Contains(s.toClan)) continue;
                if (s.State == ShipmentState.Delivered || s.State == ShipmentState.Retired)
                {
                    string receipt = DeliveryReceipt(s);
                    // The chest receipt is removed before the shipment may leave the list, and
                    // only once that removal is durable is the entry dropped.
                    if (!_durablyCompactedDeliveryReceipts.Contains(receipt))
                        CompactDeliveryReceipt(s);
                    if (_durablyCompactedDeliveryReceipts.Contains(receipt) &&
                        (s.State == ShipmentState.Retired ||
                         now - s.deliveredAt >
                         (long)Mathf.Max(0f, ModConfig.DeliveredCaravanShownSeconds.Value)))
                    {
                        Db.Store.shipments.Remove(s);
                        _durablyCompactedDeliveryReceipts.Remove(receipt);
                        Db.Dirty = true; _pushPending = true;
                    }
                    continue;
                }
                // Do not start another save while one is in flight.
                if (s.State == ShipmentState.AwaitingWorldSave) continue;
                if (s.State == ShipmentState.InTransit && now < s.arriveAt) continue;
                if (s.State == ShipmentState.WaitingForSpace && !retryNow) continue;
                Clan clan = Db.ById(s.toClan);
                TradePost post = DepositPost(s, clan, out bool offHeldGround);
                string reason;
                if (post == null)
                    reason = offHeldGround
                        ? "none of your trade posts stands on your clan's land"
                        : "there is no trade post to unload into";
                else
                {
                    if (!_depositIntentDurable.Contains(DeliveryReceipt(s)))
                    {
                        s.State = ShipmentState.PreparedForDeposit;
                        s.waitReason = null;
                        Db.Dirty = true;
                        // The intent is saved before the chest is touched: if the deposit lands
                        // and the process dies, reconciliation on load finds the chest receipt and
                        // completes instead of depositing twice. If this save fails the shipment
                        // stays PreparedForDeposit and the loop stops for this tick.
                        if (!Db.Save(true)) return;
                        _depositIntentDurable.Add(DeliveryReceipt(s));
                    }
                    // The chest write carries the delivery receipt so a later reconciliation can
                    // tell whether this payload already landed.
                    if (PostInventory.TryDeposit(post, s.items, DeliveryReceipt(s), out reason))
                    {
                        s.toPostUser = post.zdoUser;
                        s.toPostId = post.zdoId;
                        s.destinationPost = post;
                        _depositedChest[DeliveryReceipt(s)] = new ZDOID(post.zdoUser, post.zdoId);
                        // Not Delivered yet: the deposit counts only once a world save containing
                        // the chest succeeds, which AcknowledgeWorldSaves reports and
                        // FinalizeWorldSavedDeliveries completes.
                        s.State = ShipmentState.AwaitingWorldSave;
                        s.toPostLabel = post.Label;
                        s.waitReason = null; Db.Dirty = true; _pushPending = true;
                        if (clan != null)
                            NotifyClan(clan, "<color=#7FD8FF>" + CaravanName(s) +
                                " unloaded " + Describe(s.items) + " into " +
                                post.Label + ".</color>");
                        continue;
                    }
                }

                // Saving and pushing happen only when the state or the reason changes, so a
                // waiting caravan does not dirty the database every tick.
                if (s.State != ShipmentState.WaitingForSpace || s.waitReason != reason)
                { s.State = ShipmentState.WaitingForSpace; s.waitReason = reason;
                  Db.Dirty = true; _pushPending = true; }
                // The arrival notice goes to the clan once per shipment, not on each retry.
                if (!s.waitNotified)
                {
                    s.waitNotified = true;
                    if (clan != null)
                        NotifyClan(clan, "<color=orange>" + CaravanName(s) +
                            " has arrived, but " + reason + ". The goods are kept safe and will unload as soon as they can.</color>");
                }
            }
        }

        /// <summary>
        /// The receipt joins id, departure time and recipient, so a shipment id reused for a later
        /// departure or another clan never matches an older chest receipt.
        /// </summary>
        private static string DeliveryReceipt(Shipment s) =>
            s.id + ":" + s.departedAt + ":" + s.toClan;

        // The recorded post on the living clan, else any standing post of the
        // clan, else the post the caravan last went to (a retired clan has no
        // posts to find).
        private TradePost DeliveryPost(Shipment s, Clan clan)
        {
            TradePost post = clan?.FindPost(s.toPostUser, s.toPostId);
            // A recorded post that no longer has an inventory falls back to any standing post of
            // the clan.
            if (clan != null && (post == null || !PostInventory.Exists(post)))
                post = clan.tradePosts.FirstOrDefault(p => p != null && p.set && PostInventory.Exists(p));
            if ((post == null || !PostInventory.Exists(post)) &&
                s.destinationPost != null && s.destinationPost.set)
            {
                post = s.destinationPost;
                long oldUser = post.zdoUser;
                uint oldId = post.zdoId;
                // Relinking may give the post a new identity; the shipment follows it so later
                // receipt lookups hit the same chest.
                PostLinks.RelinkDetached(post);
                if (post.zdoUser != oldUser || post.zdoId != oldId)
                { s.toPostUser = post.zdoUser; s.toPostId = post.zdoId; Db.Dirty = true; }
            }
            return post;
        }

        // A post standing off the clan's land is no place to unload: the
        // deposit only lands on a post over the recipient's controlled land;
        // otherwise the goods wait until a post stands on its ground.
        // offHeldGround distinguishes "nowhere to unload" from "unload
        // somewhere else" so the caravan can say why it waits.
        private TradePost DepositPost(Shipment s, Clan clan, out bool offHeldGround)
        {
            offHeldGround = false;
            TradePost post = DeliveryPost(s, clan);
            // With no post or no living clan there is no held ground to test, so the post is
            // returned as found.
            if (post == null || clan == null || PostOnHeldGround(clan, post)) return post;
            // Prefer a sibling on the clan's own ground; absent one, the
            // caravan stays put rather than handing its goods to a spot clan
            // members cannot reach.
            TradePost held = clan.tradePosts.FirstOrDefault(p => p != null && p.set &&
                PostInventory.Exists(p) && PostOnHeldGround(clan, p));
            offHeldGround = held == null;
            return held;
        }

        private bool PostOnHeldGround(Clan clan, TradePost post) =>
            post != null && ClanHoldsGround(clan, new Vector3(post.x, 0, post.z));

        private TradePost ReceiptPost(Shipment s)
        {
            TradePost post = s.destinationPost;
            if (post == null)
            {
                Clan clan = Db.ById(s.toClan);
                post = clan?.FindPost(s.toPostUser, s.toPostId);
            }
            if (post != null) PostLinks.RelinkDetached(post);
            return post;
        }

        private bool DeliveryReceiptExists(Shipment s)
        {
            TradePost post = ReceiptPost(s);
            return post != null && PostInventory.HasShipmentReceipt(post, DeliveryReceipt(s));
        }

        private void CompactDeliveryReceipt(Shipment s)
        {
            TradePost post = ReceiptPost(s);
            if (post != null) PostInventory.RemoveShipmentReceipt(post, DeliveryReceipt(s));
        }

        // A payload remains out of every live inventory journal until its
        // receipt finalizes. Finding that receipt here completes an old write
        // whose status save failed; not finding one means no chest ever wrote
        // and the payload may safely be deposited again.
        private bool ReconcileLoadedDeliveries()
        {
            bool changed = false;
            foreach (Shipment s in Db.Store.shipments.Where(s =>
                s.State == ShipmentState.Delivered || s.State == ShipmentState.Retired))
            {
                // A finished shipment with no receipt left in its chest has already been
                // compacted, so it is marked as such and may be dropped once shown long enough.
                if (!DeliveryReceiptExists(s))
                    _durablyCompactedDeliveryReceipts.Add(DeliveryReceipt(s));
            }
            foreach (Shipment s in Db.Store.shipments.Where(s =>
                s.State == ShipmentState.PreparedForDeposit ||
                s.State == ShipmentState.AwaitingWorldSave ||
                s.State == ShipmentState.WaitingForSpace).ToList())
            {
                string receipt = DeliveryReceipt(s);
                TradePost post = ReceiptPost(s);
                // The recorded post may have moved or vanished; the fallback post is searched too
                // before deciding that no chest ever wrote this payload.
                if (post == null || !PostInventory.HasShipmentReceipt(post, receipt))
                    post = DeliveryPost(s, Db.ById(s.toClan));
                if (post != null && PostInventory.HasShipmentReceipt(post, receipt))
                {
                    CompleteDelivery(s, post, ClanDatabase.Now());
                    changed = true;
                    continue;
                }

                // No receipt anywhere means no chest holds these goods, so the deposit intent
                // counts as durable and a retry may deposit again without another save first.
                _depositIntentDurable.Add(receipt);
                if (s.State != ShipmentState.WaitingForSpace)
                {
                    // An AwaitingWorldSave shipment whose chest write never reached a world save
                    // is sent back to the prepared state to be deposited again.
                    if (s.State == ShipmentState.AwaitingWorldSave)
                    {
                        s.State = ShipmentState.PreparedForDeposit;
                        Db.Dirty = true;
                    }
                    changed = true;
                }
            }
            // A database write failure must not release the one-shot
            // reconciliation gate. The completions above are still in memory;
            // the ordinary delivery retry persists them and then re-enters with
            // every flag that this attempt failed to report.
            if (changed && !Db.Save(true))
            {
                _deliveryFinalizationNeedsSave = true;
                return false;
            }
            _deliveriesReconciled = true;
            return true;
        }

        private bool AcknowledgeWorldSaves(bool notify)
        {
            while (_successfulDeliverySaves.TryDequeue(out DeliverySaveBatch done))
            {
                // Batches queued by another server instance, such as one from before a reload, are
                // skipped.
                if (done.owner != this) continue;
                if (done.inventory != null &&
                    !Journal.Acknowledge(done.inventory, SettleInventoryTransaction))
                    return false;
                if (notify) FlushInventoryNotices();
                FinalizeWorldSavedDeliveries(done.receipts);
                if (Db.EconomicRecoveryRequired) return false;
                _durablyCompactedDeliveryReceipts.UnionWith(done.compactedReceipts);
            }
            return true;
        }

        /// <summary>
        /// Called at shutdown without notices, so pending finalizations and activity state get one
        /// last chance to reach disk.
        /// </summary>
        public static void AcknowledgeShutdownSave()
        {
            ClanServer current = Instance;
            if (current == null || current.Db.Unreadable ||
                current.Db.EconomicRecoveryRequired) return;
            current.AcknowledgeWorldSaves(false);
            if (current._deliveryFinalizationNeedsSave && current.Db.Save(true))
                current._deliveryFinalizationNeedsSave = false;
            if (current._observedActivityUnsaved && current.Db.SaveInactivityState())
                current._observedActivityUnsaved = false;
        }

        private void FinalizeWorldSavedDeliveries(HashSet<string> savedReceipts)
        {
            if (Db.Unreadable) return;
            bool changed = false;
            foreach (Shipment s in Db.Store.shipments.Where(s =>
                s.State == ShipmentState.AwaitingWorldSave &&
                savedReceipts.Contains(DeliveryReceipt(s))).ToList())
            {
                // With no recorded destination post the label falls back to whichever post the
                // delivery would use now.
                TradePost post = s.destinationPost ?? DeliveryPost(s, Db.ById(s.toClan));
                CompleteDelivery(s, post, ClanDatabase.Now());
                changed = true;
            }
            if (changed && !Db.Save(true)) _deliveryFinalizationNeedsSave = true;
        }

        private void CompleteDelivery(Shipment s, TradePost post, long now)
        {
            // Completing twice would log the trade and award deeds twice, so a second call
            // returns.
            if (s.State == ShipmentState.Delivered) return;
            Clan clan = Db.ById(s.toClan);
            string postLabel = post == null || string.IsNullOrEmpty(post.Label)
                ? (s.toPostLabel ?? "") : post.Label;
            s.State = ShipmentState.Delivered; s.deliveredAt = now;
            s.toPostLabel = postLabel; s.waitReason = null; Db.Dirty = true; _pushPending = true;
            DeedsOnCaravanDelivered(s, now);
            if (clan != null)
            {
                // Refunds are logged as goods returned, not as a delivery from another clan.
                if (s.fromClanTag == "REFUND")
                    Db.LogTrade(clan.id, "Returned",
                        "", string.IsNullOrEmpty(postLabel)
                            ? LocalizationRuntime.SourceText(string.IsNullOrEmpty(s.note)
                                    ? "server.clanserver.returned_unnamed_post"
                                    : "server.clanserver.returned_unnamed_post_note",
                                new Dictionary<string, string>
                                {
                                    ["items"] = Describe(s.items), ["note"] = s.note ?? ""
                                })
                            : Describe(s.items) + " back in " +
                              postLabel + (string.IsNullOrEmpty(s.note) ? "." : " (" + s.note + ")."));
                else
                    Db.LogTrade(clan.id, "Delivered", s.fromClanTag, string.IsNullOrEmpty(postLabel)
                        ? LocalizationRuntime.SourceText("server.clanserver.delivered_unnamed_post",
                            new Dictionary<string, string> { ["items"] = Describe(s.items) })
                        : Describe(s.items) + " unloaded into " + postLabel + ".");
            }
            Log.Info("Delivered shipment " + s.id + " to " +
                     (clan != null ? "[" + clan.tag + "] " : "retired clan chest ") +
                     (string.IsNullOrEmpty(postLabel) ? "recorded trade post" : postLabel) + ".");
        }

        private static string CaravanName(Shipment s)
        {
            if (s.fromClanTag != "REFUND")
                return "The caravan from [" + s.fromClanTag + "]";
            return string.IsNullOrEmpty(s.note)
                ? "A returning caravan"
                : "A returning caravan (" + s.note + ")";
        }

        // ---- scout ravens ---------------------------------------------------
        //
        // A raven flies from one of the clan's Wards. A flight with a feather
        // cost is paid out of that Ward's store at departure, never when it
        // lands.
        private void CmdRaven(long peer, long playerId, List<string> args)
        {
            Clan clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "send a Scout Raven")) return;
            if (args.Count < 3 || !int.TryParse(args[0], out int slot) ||
                !TryFloat(args[1], out float x) || !TryFloat(args[2], out float z) ||
                float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z) ||
                Mathf.Abs(x) > WorldEdge || Mathf.Abs(z) > WorldEdge)
            {
                Rpc.SendText(peer, "<color=red>Pick a place on the War Map to send the Raven to.</color>");
                return;
            }
            x = Mathf.Round(x); z = Mathf.Round(z);
            List<float> radii = ModConfig.RavenRadii();
            int level = 0;
            if (args.Count > 3 && int.TryParse(args[3], out int requested))
                level = Mathf.Clamp(requested, 0, radii.Count - 1);
            float radius = radii[level];
            int slots = RavenSlots(clan);
            List<RavenMission> flying = Db.Store.ravens
                .Where(r => r.clanId == clan.id && r.State == RavenState.Scouting).ToList();
            if (flying.Count >= slots)
            {
                Rpc.SendText(peer, "<color=red>All " + slots + " of your Scout Ravens are already out.</color>");
                return;
            }
            if (slot < 0 || slot >= slots || flying.Any(r => r.slot == slot))
                slot = Enumerable.Range(0, slots).First(s => flying.All(r => r.slot != s));
            Vector3 dest = new Vector3(x, 0, z);
            // The officer's chosen Ward, else the clan's Ward nearest the
            // destination.
            WardClaim origin = null;
            // A chosen Ward counts only if the clan owns it; otherwise the nearest owned Ward is
            // used.
            if (args.Count > 4 && long.TryParse(args[4], out long originUid) && originUid != 0L)
                origin = Db.Store.claims.FirstOrDefault(c => c.clanId == clan.id && c.uid == originUid);
            if (origin == null)
                origin = Db.Store.claims.Where(c => c.clanId == clan.id)
                    .OrderBy(c => (new Vector3(c.x, 0, c.z) - dest).sqrMagnitude).FirstOrDefault();
            if (origin == null)
            {
                Rpc.SendText(peer, "<color=red>Your clan needs a Ward: Scout Ravens fly from your Wards.</color>");
                return;
            }
            ZDO box = WardClaims.ZdoOf(origin);
            if (box == null)
            {
                Rpc.SendText(peer, "<color=red>" + WardLabel(origin) + " no longer stands.</color>");
                return;
            }
            // A money flight is paid before it is accepted. The check and the
            // record stay on one server tick so two officers cannot reserve
            // the same feathers for two different missions.
            float distance = Vector3.Distance(
                new Vector3(Mathf.Round(origin.x), 0, Mathf.Round(origin.z)), dest);
            string item = ModConfig.RavenFeatherItem.Value;
            int cost = ModConfig.RavenFeatherCost(distance, level);
            if (cost > 0)
            {
                int stock = PostInventory.CountIn(box, item);
                if (stock < cost)
                {
                    Rpc.SendText(peer, "<color=red>This flight costs " + cost + " " + item + ", and " +
                        WardLabel(origin) + " holds " + stock + ".</color> Put " + item +
                        " in the Ward's store - it takes nothing else.");
                    return;
                }
            }
            long now = ClanDatabase.Now();
            RavenMission mission = new RavenMission
            {
                id = (cost > 0 ? RavenFeeMark : "") + Db.NextId(), clanId = clan.id, slot = slot,
                originWardUser = origin.wardUser, originWardId = origin.wardId,
                originX = origin.x, originZ = origin.z, destX = x, destZ = z,
                radius = radius, cost = cost, startedAt = now,
                endsAt = now + Mathf.CeilToInt(RavenSeconds(distance))
            };
            mission.State = RavenState.Scouting;
            if (cost > 0)
            {
                // Paid flights must be durable before any feather is taken; a failed save puts the
                // list back as it was and charges nothing.
                Db.Store.ravens.Add(mission);
                Db.Dirty = true;
                if (!Db.Save(true))
                {
                    Db.Store.ravens.Remove(mission);
                    Rpc.SendText(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                    return;
                }

                // The mission is saved before the feathers leave the Ward. The receipt is written
                // into the box before the withdrawal, so a crash between the two leaves a flight
                // that ReconcileRavenFees can match to its box. If either step fails the mission
                // is removed again and no feathers are kept.
                if (!WriteRavenReceipt(box, mission.id, out string error) ||
                    !PostInventory.TryWithdraw(box, item, cost, out error))
                {
                    Db.Store.ravens.Remove(mission);
                    Db.Dirty = true;
                    Rpc.SendText(peer, "<color=red>The Raven could not take its " + item + ": " +
                        error + ". Try again in a moment.</color>");
                    return;
                }
            }
            else Db.Store.ravens.Add(mission);
            // That slot's earlier report leaves when the new flight does.
            Db.Store.ravens.RemoveAll(r =>
                r.clanId == clan.id && r.slot == slot && r.State == RavenState.Completed);
            Db.Dirty = true; _pushPending = true;
            NotifyClan(clan, "<color=#7FD8FF>Scout Raven " + Roman(slot) + " leaves " + WardLabel(origin) +
                " to scout " + Mathf.RoundToInt(radius) + " m around " +
                Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z) +
                (cost > 0 ? ", for " + cost + " " + item : "") + " - back in " +
                FormatSeconds(mission.endsAt - now) + ".</color>");
        }

        // Flight time grows with distance, there and back, with a ten-second
        // floor.
        private static float RavenSeconds(float distance) =>
            Mathf.Max(10f, 2f * distance / 1000f * Mathf.Max(1f, ModConfig.RavenSecondsPerKm.Value));

        private static string WardLabel(WardClaim c) =>
            c == null || string.IsNullOrEmpty(c.name) ? "your Ward" : c.name;

        // The mission ids whose fees this Ward's box has recorded.
        private static HashSet<string> RavenReceipts(ZDO ward) =>
            new HashSet<string>((ward != null ? ward.GetString(RavenFeesKey, "") : "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
    }
}
