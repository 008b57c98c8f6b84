/*
 * Manages the clan economy. Admins can adjust Hacksilver, and officers buy Workshop kits that wait
 * with the Warlord until the buyer collects them. The same code settles inventory transactions for
 * battle winnings, held returns, trades, battle wagers and gold deposits, using the validate and
 * abandon callbacks given to the journal. Commands that save at once put the in-memory change back
 * when Db.Save(true) fails. Settlement queues player notices in _inventoryNotices, and
 * FlushInventoryNotices tells them only after economic recovery is no longer required.
 * TickInventoryReturns stages held goods back into containers, and rehomes a return whose
 * container is gone or stands off the clan's land.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Deeds;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Store;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// Admin-only. It parses a signed, non-zero amount, then applies it to the clan named by
        /// tag or, without a tag, to the caller's own clan. It saves at once and reports the amount
        /// actually applied, not the amount requested.
        /// </summary>
        private void CmdHacksilverGrant(long peer, long playerId,
            string adminName, List<string> args) {
            if (!IsAdminPeer(peer)) {
                Rpc.SendText(peer,
                    "Only a server admin can give Hacksilver.");
                return;
            }
            long amount;
            // A sign is allowed on purpose: the same command corrects a
            // misfire by taking Hacksilver away again.
            if (args.Count < 1
                || !long.TryParse((args[0] ?? "").Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out amount)
                || amount == 0) {
                Rpc.SendText(peer,
                    "Name an amount: cw_hacksilver [amount] [clan tag].");
                return;
            }
            // A non-empty second argument picks the clan by tag. Otherwise the caller's own clan
            // is used, and the error text below follows the same choice.
            var clan = args.Count > 1 && !string.IsNullOrEmpty(args[1])
                ? Db.ByTag(args[1])
                : Db.ByPlayer(playerId);
            if (clan == null) {
                // Brackets, spaces and case are normalised here only for the message, not for the
                // lookup.
                Rpc.SendText(peer, args.Count > 1 && !string.IsNullOrEmpty(args[1])
                    ? "No clan has the tag [" + args[1].Trim()
                        .Trim('[', ']').ToUpperInvariant() + "]."
                    : "You are not in a clan: name one, " +
                      "cw_hacksilver [amount] [clan tag].");
                return;
            }
            long before = clan.hacksilver;
            // Earning caps at the ceiling; a correction (negative) stops at
            // zero. The change is only counted when the save holds it.
            clan.hacksilver = amount > 0
                ? (before > long.MaxValue - amount
                    ? long.MaxValue : before + amount)
                : before + amount < 0 ? 0 : before + amount;
            // The actual change can be smaller than the request. For example, before 10 and amount
            // -25 floors at 0, so done is -10, and the notices and log say 10, not 25. A grant to
            // a clan already at long.MaxValue gives a done of 0.
            long done = clan.hacksilver - before;
            Db.Dirty = true;
            if (!Db.Save(true)) {
                // Putting the old value back keeps memory in step with the last saved state.
                // Db.Dirty stays set.
                clan.hacksilver = before;
                Rpc.SendText(peer,
                    "<color=orange>The clan database could not be saved, " +
                        "so nothing changed.</color>");
                return;
            }
            // Clients are only flagged for a push after the save succeeded.
            _pushPending = true;
            if (done > 0) {
                NotifyClan(clan, "<color=#D9DEE3>An admin gave your clan " +
                    done + " Hacksilver (" + clan.hacksilver + " in all)." +
                    "</color>");
            }
            else if (done < 0) {
                NotifyClan(clan, "<color=#D9DEE3>An admin took " +
                    (-done) + " Hacksilver from your clan (" +
                    clan.hacksilver + " left).</color>");
            }
            // The admin gets a summary when they are outside the clan, since the clan notice never
            // reached them. They also get it when done is 0, because then no clan notice was sent
            // at all, for example when taking from a clan already at zero.
            if (clan.Find(playerId) == null || done == 0) {
                // (When the granting admin is in the clan the clan notice
                //  above has already said this; never say it twice.)
                Rpc.SendText(peer, "[" + clan.tag + "] now has " +
                    clan.hacksilver + " Hacksilver.");
            }
            Util.Log.Info("Admin " + adminName + " changed [" + clan.tag +
                "]'s Hacksilver by " + done + ": " + before + " -> " +
                clan.hacksilver + ".");
        }

        // The Warlord stays at the spawn while clan deeds are on, or while a
        // kit or coins still wait with him.
        private void TickWarlord() {
            // The Warlord is present while deeds are on, while any kit waits, or while any
            // non-null deed ledger still has coins waiting.
            TickSanctuaryNpc(_warlordKeeper, StoreItems.WarlordAvailable,
                DeedsConfig.ServerEnabled || Db.Store.kitsWaiting.Count > 0
                    || Db.Store.deedLedgers.Any(l => l != null
                        && l.coinsWaiting > 0),
                Warlord.Dress);
        }

        /// <summary>
        /// The two refusal texts are handed to AtSanctuaryNpc. Callers return on false without a
        /// message of their own.
        /// </summary>
        private bool AtWarlord(long peer, long playerId) {
            return AtSanctuaryNpc(_warlordKeeper,
                StoreItems.WarlordAvailable, DeedsConfig.ServerWarlordRange,
                peer, playerId, "<color=orange>The Warlord is not at " +
                    "the spawn right now.</color>", "<color=orange>Stand by " +
                    "the Warlord to deal with him.</color>");
        }

        // ---------------------------------------------------------------
        // The Warlord (clan deeds)
        // ---------------------------------------------------------------

        // Clan gold pays the Warlord for a kit; the kit waits with him until
        // it has been handed over.
        private void CmdWorkshopBuy(long peer, long playerId, string name,
            List<string> args) {
            if (!DeedsConfig.ServerEnabled) {
                Rpc.SendText(peer, "<color=orange>Clan deeds are " +
                    "switched off on this server.</color>");
                return;
            }
            // Exactly two arguments are expected: the kit key and the gold balance the client saw.
            // Any other count is ignored without a reply.
            if (args.Count != 2) {
                return;
            }
            var clan = Db.ByPlayer(playerId);
            if (clan == null) {
                Rpc.SendText(peer, "<color=orange>Join a clan to deal " +
                    "with the Warlord.</color>");
                return;
            }
            var member = clan.Find(playerId);
            // A member without a rank entry or below ClanRank.Officer is refused.
            if (member == null || member.Rank < ClanRank.Officer) {
                Rpc.SendText(peer, "<color=orange>Only the leader and " +
                    "officers buy from the Workshop.</color>");
                return;
            }
            var kit = WarlordCatalogue.KitByKey(args[0]);
            if (kit == null) {
                Rpc.SendText(peer, "<color=orange>The Workshop sells " +
                    "no such kit.</color>");
                return;
            }
            // The clan's age is clamped before the comparison, so an out-of-range stored age is
            // compared in the clamped range.
            if (kit.Age > ClanAges.Clamp(clan.age)) {
                Rpc.SendText(peer, "<color=orange>That kit is beyond " +
                    "your clan's age.</color>");
                return;
            }
            // Position is checked only after the clan, rank, kit and age checks have passed.
            if (!AtWarlord(peer, playerId)) {
                return;
            }
            // This guards against a stale view. If the client saw 500 gold but another officer has
            // since spent 200, gold is 300 and the buy is refused rather than charged against a
            // balance the buyer never saw.
            long sawBalance;
            if (!long.TryParse(args[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out sawBalance)
                || sawBalance != clan.gold) {
                Rpc.SendText(peer, "The store has changed since you " +
                    "looked; look again.");
                return;
            }
            if (clan.gold < kit.Price) {
                Rpc.SendText(peer, "<color=orange>Not enough clan " +
                    "gold.</color>");
                return;
            }
            // Kept so that a failed save can restore the gold.
            long before = clan.gold;
            clan.gold -= kit.Price;
            // The kit gets a fresh id and is owned by the buying player. Only that player can
            // collect it or clear it with CmdKitCollected.
            var waiting = new WaitingKit {
                id = Db.NextId(),
                clanId = clan.id,
                ownerId = playerId,
                extension = kit.Extension,
                boughtAt = ClanDatabase.Now()
            };
            Db.Store.kitsWaiting.Add(waiting);
            Db.Dirty = true;
            if (!Db.Save(true)) {
                // A buy the database refused must not stand anywhere, or it
                // outlives a restart it was never paid for.
                clan.gold = before;
                Db.Store.kitsWaiting.Remove(waiting);
                Db.Dirty = true;
                TellRecovery(peer);
                return;
            }
            _pushPending = true;

            NotifyClan(clan, "<color=#FFD37A>" + (member.name ?? name) +
                " bought a Workshop kit for " +
                kit.Price.ToString(CultureInfo.InvariantCulture) +
                " clan gold (" +
                clan.gold.ToString(CultureInfo.InvariantCulture) +
                " left).</color>");
            // The buyer has just passed the Warlord check, so the handover is tried at once.
            HandKits(peer, playerId);
        }

        // Hands a player the kits waiting for them, at most CollectAtOnce
        // in one message.
        private void HandKits(long peer, long playerId) {
            // When HandOverOut returns true, nothing is sent for this player on the kit channel. A
            // send is recorded with HandOverSent, and CmdKitCollected calls HandOverAnswered when
            // the client replies.
            if (HandOverOut(playerId, HandOverKits)) {
                return;
            }
            // Kits are taken in list order, at most CollectAtOnce of them. Nothing is removed
            // here: they stay in kitsWaiting until the client confirms them, and any beyond the
            // cap wait for a later call.
            var held = Db.Store.kitsWaiting
                .Where((k) => k.ownerId == playerId).Take(CollectAtOnce)
                .ToList();
            if (held.Count == 0) {
                return;
            }
            HandOverSent(playerId, HandOverKits);
            // Each line is id, a pipe, then the extension, the same form AddWorkshopState uses.
            Rpc.SendResponse(peer, "kit_give",
                Wire.ToJson(new TextResponse { lines =
                    held.Select((k) => k.id + "|" + k.extension).ToList() }));
        }

        /// <summary>
        /// The waiting check comes before the position check. A player with nothing waiting gets
        /// this message even when away from the Warlord.
        /// </summary>
        private void CmdKitCollect(long peer, long playerId) {
            if (!Db.Store.kitsWaiting.Any((k) => k.ownerId == playerId)) {
                Rpc.SendText(peer,
                    "<color=orange>No kit waits for you with the Warlord." +
                        "</color>");
                return;
            }
            if (!AtWarlord(peer, playerId)) {
                return;
            }
            HandKits(peer, playerId);
        }

        // The client names the kits it received; only those are removed. An
        // id that is not named keeps waiting with the Workshop.
        private void CmdKitCollected(long playerId, List<string> args) {
            // The handover counts as answered even if none of the named ids match.
            HandOverAnswered(playerId, HandOverKits);
            int taken = 0;
            // Duplicate ids are handled once. The owner test means an id belonging to another
            // player's kit removes nothing.
            foreach (var id in args.Distinct()) {
                taken += Db.Store.kitsWaiting.RemoveAll(
                    (k) => k.id == id && k.ownerId == playerId);
            }
            // When nothing was removed, no save is flagged and KeepAnswer is not called.
            if (taken == 0) {
                return;
            }
            Db.Dirty = true;
            KeepAnswer();
        }

        // Each player sees the kits still waiting for them.
        private void AddWorkshopState(ClanStateView view, long playerId) {
            // Unlike the handover, this lists every waiting kit of the player with no
            // CollectAtOnce cap.
            foreach (var k in Db.Store.kitsWaiting) {
                if (k.ownerId == playerId) {
                    view.kitsWaiting.Add(k.id + "|" + k.extension);
                }
            }
        }

        /// <summary>
        /// The journal is created on first use and cached in _inventoryJournal. It is wired with
        /// ValidInventoryReservation and AbandonInventoryTransaction as its callbacks.
        /// </summary>
        private InventoryJournal Journal
        {
            get
            {
                return _inventoryJournal ?? (_inventoryJournal = new InventoryJournal(Db, ValidInventoryReservation, AbandonInventoryTransaction));
            }
        }

        private static string BattleTransferPending
        {
            // The localized text is looked up again on each read.
            get { return LocalizationRuntime.SourceText("server.wager.transfer_pending", null); }
        }

        // Notices collected while transactions were settled are told once
        // the database no longer needs economic recovery.
        private void FlushInventoryNotices() {
            // While recovery is required the notices wait for the loaded
            // state instead of telling players something still provisional.
            if (Db.EconomicRecoveryRequired) {
                return;
            }

            // The queue is copied and cleared before any notice runs, so each queued notice runs
            // at most once per flush.
            var notices = _inventoryNotices.ToArray();
            _inventoryNotices.Clear();
            foreach (var notice in notices) {
                notice();
            }
        }
        /// <summary>
        /// Only Reserved and AwaitingWorldSave count as pending; Settled and CleanupPending entries
        /// for the same parent do not.
        /// </summary>
        private bool InventoryPending(string parent) { return Db.Store.inventoryTransactions.Any((t)=>t.parentId==parent && (t.state==InventoryTransactionState.Reserved||t.state==InventoryTransactionState.AwaitingWorldSave)); }
        /// <summary>
        /// The operation key is the purpose and parent joined by a slash. For example, purpose
        /// "trade-proposer" and parent "42" give "trade-proposer/42", so two debits for the same
        /// purpose and parent share a key.
        /// </summary>
        private InventoryTransaction Debit(string purpose,string clanId,string parent){ return new InventoryTransaction { purpose=purpose, clanId=clanId, parentId=parent, operation=purpose+"/"+parent }; }
        // A retained credit reservation must still be covered by the held
        // goods it draws from; other reservations are always kept.
        private bool ValidInventoryReservation(InventoryTransaction transaction)
        {
            if(transaction.state==InventoryTransactionState.Settled || transaction.state==InventoryTransactionState.CleanupPending) return true;
            if(transaction.purpose!="winnings-credit" && transaction.purpose!="return-credit") return true;
            // Only one pending child may credit a winnings aggregate or a
            // return.
            if(Db.Store.inventoryTransactions.Count(t=>t.purpose==transaction.purpose && t.parentId==transaction.parentId && (t.state==InventoryTransactionState.Reserved||t.state==InventoryTransactionState.AwaitingWorldSave))!=1) return false;
            List<ItemStack> balance;
            if(transaction.purpose=="winnings-credit")
            {
                // A winnings aggregate is keyed by clan id, so a winnings credit is valid only for
                // the clan that owns it.
                if(transaction.clanId!=transaction.parentId) return false;
                balance=Db.Store.clanBattleWinnings.FirstOrDefault(w=>w.clanId==transaction.parentId)?.goods;
            }
            else
            {
                var held=Db.Store.inventoryReturns.FirstOrDefault(w=>w.id==transaction.parentId);
                // A return credit must go to the same clan and the same container, by identity and
                // prefab, that the return was held for.
                if(held==null || held.clanId!=transaction.clanId || held.containerIdentity!=transaction.containerIdentity || held.containerPrefab!=transaction.containerPrefab) return false;
                balance=held.goods;
            }
            // The check runs on a clone of the balance, so validation never changes the stored
            // goods. It passes only when the whole payload is still covered.
            return balance!=null && ConsumeSlices(balance.ConvertAll(s=>s.Clone()),transaction.payload);
        }
        // A settled transaction carries out what it was reserved for; when
        // that is no longer possible its goods are held for a return.
        private void SettleInventoryTransaction(InventoryTransaction transaction)
        {
            var clan=Db.ById(transaction.clanId);
            // A clan counts as active only when it exists and its inactivity cleanup has not
            // started (0).
            bool active=clan!=null && clan.inactivityCleanupStartedAt==0;
            long now=ClanDatabase.Now();
            if(transaction.purpose=="winnings-credit")
            {
                var winnings=Db.Store.clanBattleWinnings.FirstOrDefault(w=>w.clanId==transaction.parentId);
                // The reservation was validated against these goods. Missing them at settle time
                // aborts with an exception rather than crediting goods that are not there.
                if(winnings==null || !ConsumeSlices(winnings.goods,transaction.payload)) throw new InvalidOperationException("reserved winnings are missing");
                // An aggregate drained to nothing is dropped from the store.
                if(winnings.goods.Count==0) Db.Store.clanBattleWinnings.Remove(winnings);
                _inventoryNotices.Add(()=>NotifyClan(clan,"<color=#7CFC00>Your winnings transfer has been saved.</color>"));
            }
            else if(transaction.purpose=="return-credit")
            {
                var held=Db.Store.inventoryReturns.FirstOrDefault(w=>w.id==transaction.parentId);
                if(held==null || !ConsumeSlices(held.goods,transaction.payload)) throw new InvalidOperationException("reserved inventory return is missing");
                if(held.goods.Count==0) Db.Store.inventoryReturns.Remove(held);
                _inventoryNotices.Add(()=>NotifyClan(clan,"<color=#7CFC00>Your returned goods transfer has been saved.</color>"));
            }
            else if(transaction.purpose=="trade-proposer" || transaction.purpose=="trade-accepter")
            {
                bool proposer=transaction.purpose=="trade-proposer";
                var offer=Db.Store.offers.FirstOrDefault(o=>o.id==transaction.parentId);
                var from=offer==null?null:Db.ById(offer.fromClan);
                var to=offer==null?null:Db.ById(offer.toClan);
                // Both clans must still exist, be out of cleanup and be allied, and the offer must
                // still wait for this side's escrow. Otherwise the escrowed payload becomes a held
                // return with row -1.
                if(!(active && from!=null && to!=null && from.inactivityCleanupStartedAt==0 && to.inactivityCleanupStartedAt==0 && Db.AreAllied(from,to) && offer.State==(proposer?OfferState.AwaitingProposerEscrow:OfferState.AwaitingAccepterEscrow)))
                    HoldInventoryReturn(transaction,-1);
                else if(proposer)
                {
                    // The proposer's escrow becomes the offer's give list, and the offer opens
                    // with its escrow lock cleared.
                    offer.give=transaction.payload.ConvertAll(s=>s.Clone()); offer.State=OfferState.Open; offer.escrowLockUntil=0;
                    Db.LogTrade(from.id,"Offer sent",to.tag,"#"+offer.id+": you send "+Describe(offer.give)+" for "+Describe(offer.want)+".");
                    Db.LogTrade(to.id,"Offer received",from.tag,"#"+offer.id+": they send "+Describe(offer.give)+" for "+Describe(offer.want)+".");
                    _inventoryNotices.Add(()=>{NotifyClan(from,"<color=#7CFC00>Offer #"+offer.id+" sent to [" + to.tag + "].</color>");
                        NotifyClan(to,"<color=orange>["+from.tag+"] offers trade #"+offer.id+":</color> they send "+Describe(offer.give)+" for "+Describe(offer.want)+". Accept it on the Trade tab.");});
                }
                else
                {
                    // The accepter's escrow becomes the want list, and the trade completes here.
                    offer.want=transaction.payload.ConvertAll(s=>s.Clone());
                    var fromPost=from.FindPost(offer.fromPostUser,offer.fromPostId);
                    var toPost=to.FindPost(offer.toPostUser,offer.toPostId);
                    // Distance comes from the two posts when both are found. Otherwise it uses the
                    // route between the clans, or 0 when there is no route.
                    float distance=fromPost==null || toPost==null?(Db.RouteBetween(from.id,to.id)?.distance??0):ClanDatabase.DistanceBetween(fromPost,toPost);
                    // Each clan is dispatched the goods the other side escrowed.
                    Db.Dispatch(to,from.tag,offer.give,distance,toPost,fromPost);
                    Db.Dispatch(from,to.tag,offer.want,distance,fromPost,toPost);
                    Db.LogTrade(from.id,"Trade agreed",to.tag,"#"+offer.id+": you send "+Describe(offer.give)+", you receive "+Describe(offer.want)+".");
                    Db.LogTrade(to.id,"Trade agreed",from.tag,"#"+offer.id+": you send "+Describe(offer.want)+", you receive "+Describe(offer.give)+".");
                    // The offer is removed after dispatch and logging. The queued notices still
                    // hold the offer object for its id and goods.
                    Db.Store.offers.Remove(offer);
                    string eta=FormatSeconds(Db.TransitSeconds(distance));
                    _inventoryNotices.Add(()=>{NotifyClan(from,"<color=#7FD8FF>Trade #"+offer.id+" agreed with [" + to.tag + "]. " + Describe(offer.want) + " arrives in " + eta + ".</color>");
                        NotifyClan(to,"<color=#7FD8FF>Trade #"+offer.id+" agreed with [" + from.tag + "]. " + Describe(offer.give) + " arrives in " + eta + ".</color>");});
                }
            }
            else if(transaction.purpose=="battle-challenge" || transaction.purpose=="battle-answer")
            {
                bool challenger=transaction.purpose=="battle-challenge";
                var battle=Db.Store.clanBattles.FirstOrDefault(b=>b.id==transaction.parentId);
                var other=battle==null?null:Db.ById(challenger?battle.challengedClan:battle.challengerClan);
                // The battle must still be Offered, battles must be enabled, and the other clan
                // must exist and be out of cleanup. Otherwise the wager becomes a held return with
                // row 1.
                if(!(active && other!=null && other.inactivityCleanupStartedAt==0 && ModConfig.ClanBattlesEnabled.Value && battle.State==ClanBattleState.Offered))
                    HoldInventoryReturn(transaction,1);
                else if(challenger)
                {
                    // The challenger's wager is stored and the answer deadline is set, while the
                    // state stays Offered.
                    battle.challengerWager=transaction.payload.ConvertAll(s=>s.Clone()); battle.answerBy=now+AnswerWindow();
                    _inventoryNotices.Add(()=>{NotifyClan(clan,"<color=#7CFC00>You have challenged [" + other.tag + "] to a battle of " + battle.rosterSize + " against " + battle.rosterSize + ".</color>");
                        // The announcement reaches only members of the other clan with an entry in
                        // _playerToPeer.
                        foreach(var member in other.members){ if(_playerToPeer.TryGetValue(member.playerId,out var peer)) Rpc.SendResponse(peer,"announce",Wire.ToJson(Two("["+clan.tag+"] CHALLENGES YOU TO BATTLE","<color=#FFD37A>"+battle.rosterSize+" against "+battle.rosterSize+". Answer with your own wager at your cartography table.</color>")));}});
                }
                else
                {
                    // The answer stores the challenged wager, moves the battle to Countered and
                    // restarts the answer window from now.
                    battle.challengedWager=transaction.payload.ConvertAll(s=>s.Clone()); battle.counteredAt=now; battle.answerBy=now+AnswerWindow(); battle.State=ClanBattleState.Countered;
                    // This equals the answer window, since answerBy was just set to now plus it.
                    string when=Minutes(battle.answerBy-now);
                    _inventoryNotices.Add(()=>{NotifyClan(clan,"<color=#7CFC00>Your clan answered [" + battle.challengerTag + "] with " + Staked(battle.challengedWager) + ". They have " + when + " to take it.</color>");
                        NotifyClan(other,"<color=#FFD37A>[" + clan.tag + "] answers your challenge with " + Staked(battle.challengedWager) + ". Take it or walk away within " + when + ".</color>");});
                }
            }
            else if(transaction.purpose==GoldDepositPurpose)
            {
                // A stack of anything but Coins is counted as nothing rather
                // than as gold, so a foreign prefab never becomes clan gold.
                long total,coins=0;
                // Coins are summed case-insensitively, with negative amounts counted as 0 and the
                // total capped at long.MaxValue. For example, stacks of 50 "Coins", 30 "coins" and
                // -5 "Coins" give 80.
                foreach(var stack in transaction.payload)
                    if(stack!=null && string.Equals(stack.prefab,"Coins",StringComparison.OrdinalIgnoreCase))
                        coins=coins>long.MaxValue-Math.Max(0,stack.amount)?long.MaxValue:coins+Math.Max(0,stack.amount);
                // With no clan or no coins, nothing is credited, but the transaction still
                // settles.
                if(clan!=null && coins>0)
                {
                    clan.gold=clan.gold>long.MaxValue-coins?long.MaxValue:clan.gold+coins; total=clan.gold;
                    _inventoryNotices.Add(()=>NotifyClan(clan,ClanWars.Deeds.DeedLines.DepositLine(coins,total)));
                }
            }
            else throw new InvalidOperationException("unknown inventory continuation");
            Db.Dirty=true; _pushPending=true;
        }
        /// <summary>
        /// Called by the journal when a transaction is abandoned. It undoes the waiting step that
        /// the transaction would have advanced.
        /// </summary>
        private void AbandonInventoryTransaction(InventoryTransaction transaction)
        {
            if(transaction.purpose=="trade-proposer" || transaction.purpose=="trade-accepter")
            {
                var offer=Db.Store.offers.FirstOrDefault(o=>o.id==transaction.parentId);
                // An abandoned proposer escrow removes the offer still waiting for it. An
                // abandoned accepter escrow reopens the offer and clears its lock and accepter.
                if(offer!=null && transaction.purpose=="trade-proposer" && offer.State==OfferState.AwaitingProposerEscrow) Db.Store.offers.Remove(offer);
                else if(offer!=null && transaction.purpose=="trade-accepter" && offer.State==OfferState.AwaitingAccepterEscrow){offer.State=OfferState.Open;offer.escrowLockUntil=0;offer.accepterId=0;}
            }
            else if(transaction.purpose=="return-credit") _returnsDue=true;
            Db.Dirty=true;_pushPending=true;
        }
        private void HoldInventoryReturn(InventoryTransaction transaction,int row)
        {
            // The return takes the transaction's id, so holding the same transaction twice is
            // refused with an exception.
            if(Db.Store.inventoryReturns.Any(r=>r.id==transaction.id)) throw new InvalidOperationException("duplicate inventory return");
            _returnsDue=true;
            // The row value is passed through unchanged. The goods are cloned so the return does
            // not share stacks with the transaction payload.
            Db.Store.inventoryReturns.Add(new InventoryReturn{id=transaction.id,clanId=transaction.clanId,containerIdentity=transaction.containerIdentity,containerPrefab=transaction.containerPrefab,row=row,goods=transaction.payload.ConvertAll(s=>s.Clone())});
            _inventoryNotices.Add(()=>NotifyClan(Db.ById(transaction.clanId),"The pending operation was cancelled. Its saved goods are held for a separate return transfer."));
        }
        /// <summary>
        /// Each slice is drained from stacks with the same prefab and itemData, in list order. For
        /// example, balance [Wood 10, Wood 5] and slice Wood 12 leave [Wood 3]. A slice of Wood 20
        /// returns false and leaves the balance untouched, because all the work happens on a copy.
        /// </summary>
        private static bool ConsumeSlices(List<ItemStack> balance,List<ItemStack> slices)
        {
            var copy=balance.ConvertAll(s=>s.Clone());
            foreach(var slice in slices)
            {
                int left=slice.amount;
                foreach(var held in copy)
                {
                    if(held.prefab!=slice.prefab || held.itemData!=slice.itemData)continue;
                    int used=Math.Min(held.amount,left); held.amount-=used; left-=used;
                    if(left==0)break;
                }
                if(left!=0)return false;
            }
            // Only on success is the balance replaced, dropping stacks that reached zero.
            balance.Clear(); balance.AddRange(copy.Where(s=>s.amount>0));return true;
        }

        // Each pass stages held returns back into their own clan's container.
        // A return whose container was taken down, or no longer stands on the
        // clan's land, is rehomed; if that fails it waits until the ground
        // changes or its wait has passed.
        private void TickInventoryReturns()
        {
            // Nothing is staged while the journal is not ready or world saves are blocked.
            if(!Journal.Ready || WorldSaveContext.Blocked) return;
            if(Db.Store.inventoryReturns.Count==0)return;
            float now=Time.realtimeSinceStartup;
            // A pass runs when returns are flagged as due or the retry time has passed.
            if(!_returnsDue && now<_nextReturnsTry)return;
            _returnsDue=false;_nextReturnsTry=now+ReturnsRetrySeconds;
            // A held return is revisited after a while or when the ground
            // fingerprint changes.
            int fingerprint=_returnsAwaitingPost.Count>0
                ?GroundFingerprint():0;
            // Waiting entries for returns that no longer exist are pruned.
            foreach(var id in _returnsAwaitingPost.Keys.Where(
                    (id)=>!Db.Store.inventoryReturns.Any(
                        (r)=>r.id==id)).ToList())
                _returnsAwaitingPost.Remove(id);
            foreach(var held in Db.Store.inventoryReturns.ToList()) {
                var clan=Db.ById(held.clanId);
                // A missing or draining clan's goods are left where they are.
                if(clan==null || clan.inactivityCleanupStartedAt>0
                        || held.goods.Count==0)continue;
                // A return that already has any journal entry for its credit is left to that
                // entry.
                if(Db.Store.inventoryTransactions.Any(
                    t=>t.purpose=="return-credit" && t.parentId==held.id))continue;
                // A waiting return is tried again once the ground changes or
                // its wait has passed.
                if(_returnsAwaitingPost.TryGetValue(held.id,out var due)) {
                    // A waiting return is skipped until the ground fingerprint differs or its
                    // retry time has passed.
                    if(due.fingerprint==fingerprint && now<due.retry)
                        continue;
                    _returnsAwaitingPost.Remove(held.id);
                }
                // A fresh Guid makes the operation key unique for each staging attempt of the same
                // return.
                var transaction=new InventoryTransaction {
                    purpose="return-credit",clanId=held.clanId,parentId=held.id,
                    operation="return/"+held.id+"/"+Guid.NewGuid().ToString("N"),
                    containerIdentity=held.containerIdentity,
                    containerPrefab=held.containerPrefab
                };
                bool gone;
                // Find reports gone when the container was taken down, which differs from a null
                // target with gone false.
                var target=Journal.Find(transaction,out gone);
                if(gone || (target!=null && !ClanHoldsGround(clan,target.GetPosition()))) {
                    // When rehoming fails, the current fingerprint and a retry time are recorded,
                    // and the return waits for either to change.
                    if(!RehomeReturn(held,clan,
                            gone?PostTakenDown:PostGroundLost))
                        _returnsAwaitingPost[held.id]=(GroundFingerprint(),
                            now + AwaitingPostRetrySeconds);
                    continue;
                }
                // A target that is neither found nor gone ends the whole pass, and the remaining
                // returns wait for the next one.
                if(target==null)return;
                PostInventory.StageRowCredit(target,held.goods,held.row,transaction,Journal);
                // The pass stops as soon as economic recovery is required, so no further returns
                // are staged on top of it.
                if(Db.EconomicRecoveryRequired) return;
            }
        }
    }
}
