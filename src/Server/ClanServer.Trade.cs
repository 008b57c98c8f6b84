/*
 * Runs the trade side of the clan server: officers open and close routes between allied clans,
 * then propose, counter, accept, decline and cancel offers carried over those routes. An offer
 * moves through states in order. It starts waiting for the proposer's escrow, becomes Open, may go
 * to Countered and back, and then waits for the accepter's escrow. TakeEscrow stages a chest debit
 * for whichever side is paying, and EscrowFailed undoes the state change when staging fails
 * outright. Every command reads and changes the shared Db.Store lists and sets Db.Dirty after a
 * change. PostLocked reads those same lists to decide whether a post's chest is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.I18n;

namespace ClanWars.Server
{
    /// <summary>
    /// Trade routes and offers.
    ///
    /// A route links two allied clans that both have a trade post. The proposer's goods go into
    /// escrow when an offer is made, the accepting clan's goods when it is accepted. While either
    /// side's goods are held, the post they came from counts as locked.
    /// </summary>
    public partial class ClanServer
    {
        // A post is locked while a pending inventory transaction, an undelivered shipment or a live
        // offer involves its chest.
        public bool PostLocked(Clan clan, TradePost post)
        {
            // A missing clan or post never counts as locked.
            if (clan == null || post == null) return false;
            ZDO zdo = PostLinks.Resolve(post);
            // The chest identity is read from the post's world object; with no object or no stored
            // identity the pending-transaction check is skipped and only shipments and offers are
            // checked.
            string identity = zdo?.GetString("ClanWars_InventoryIdentity", "");
            if (!string.IsNullOrEmpty(identity)
                && Db.Store.inventoryTransactions.Any(t => t.containerIdentity == identity))
                return true;
            // Only shipments heading to this clan lock a post, and only until they are delivered:
            // the receiving chest must stay put while goods are on the way.
            if (Db.Store.shipments.Any(sh => sh.toClan == clan.id && sh.State != ShipmentState.Delivered
                    && post.SameChest(sh.toPostUser, sh.toPostId)))
                return true;
            // Every live offer state locks, including the two escrow states and Countered, on
            // whichever side's post the offer names. Other states do not lock.
            return Db.Store.offers.Any(o =>
                (o.State == OfferState.Open || o.State == OfferState.Countered
                 || o.State == OfferState.AwaitingProposerEscrow || o.State == OfferState.AwaitingAccepterEscrow)
                && ((o.fromClan == clan.id && post.SameChest(o.fromPostUser, o.fromPostId))
                    || (o.toClan == clan.id && post.SameChest(o.toPostUser, o.toPostId))));
        }

        private bool PostNameTaken(string name, TradePost except)
        {
            // A null name counts as empty. Both sides are trimmed and compared without case, so "
            // Harbor " collides with "harbor".
            string wanted = (name ?? "").Trim();
            // The post passed as except is skipped by reference, so renaming a post to its current
            // name is not reported as taken. Names must be unique across all clans, not just
            // within one.
            return Db.Store.clans.SelectMany(c => c.tradePosts)
                .Any(p => p != null && !ReferenceEquals(p, except)
                    && string.Equals((p.name ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        // ---- routes ----

        private void CmdOpenRoute(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            // Each command returns at once when Require or EnsureClanMutable turns the request
            // down; those calls send their own reply.
            if (!Require(peer, clan, playerId, ClanRank.Officer, "open trade routes")) return;
            if (args.Count < 1) { Rpc.SendText(peer, "Open a route from the Trade tab."); return; }
            var other = Db.ByTag(args[0]);
            if (other == null || other.id == clan.id) { Rpc.SendText(peer, "No other clan with that tag."); return; }
            if (!EnsureClanMutable(peer, other)) return;

            // The checks run in this order: alliance, trade posts on both sides, no existing
            // route. The first one that fails is the only one reported.
            if (!Db.AreAllied(clan, other))
            {
                Rpc.SendText(peer, "<color=red>You can only open trade routes with allies.</color> Form an alliance first on the Diplomacy tab.");
                return;
            }
            if (!clan.HasTradePost || !other.HasTradePost)
            {
                Rpc.SendText(peer, "Both clans need at least one trade post first.");
                return;
            }
            if (Db.RouteBetween(clan.id, other.id) != null)
            {
                Rpc.SendText(peer, "A trade route with [" + other.tag + "] is already open.");
                return;
            }

            // One distance for a pair of clans: the shortest between any of their posts.
            float distance;
            // The shortest distance is found again here rather than trusted from the post check
            // above. A false result gets the same reply as having no posts.
            if (!Db.TryShortestDistance(clan, other, out distance))
            {
                Rpc.SendText(peer, "Both clans need at least one trade post first.");
                return;
            }

            // The distance is fixed on the route when it opens. CmdRoutes recomputes it for
            // display and only falls back to this stored value.
            var route = new TradeRoute
            {
                id = Db.NextId(),
                clanA = clan.id,
                clanB = other.id,
                createdAt = ClanDatabase.Now(),
                distance = distance,
            };
            Db.Store.routes.Add(route);
            Db.Dirty = true;
            // Distances are rounded only for display, so 152.6 is shown as "153 m". The stored
            // float is not rounded.
            Db.LogTrade(clan.id, "Route opened", other.tag, Mathf.RoundToInt(distance) + " m between your posts.");
            Db.LogTrade(other.id, "Route opened", clan.tag, Mathf.RoundToInt(distance) + " m between your posts.");

            // One ETA string goes to both clans because transit time depends only on the shared
            // distance.
            string eta = FormatSeconds(Db.TransitSeconds(distance));
            NotifyClan(clan, "<color=#7FD8FF>Trade route open with [" + other.tag + "] - "
                + Mathf.RoundToInt(distance) + "m, caravans take " + eta + ".</color>");
            NotifyClan(other, "<color=#7FD8FF>Trade route open with [" + clan.tag + "] - "
                + Mathf.RoundToInt(distance) + "m, caravans take " + eta + ".</color>");
        }

        private void CmdCloseRoute(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "close trade routes")) return;
            // With no argument, or an unknown tag, other stays null and no route is found, so the
            // reply is the same "no open route" message.
            var other = args.Count > 0 ? Db.ByTag(args[0]) : null;
            var route = other != null ? Db.RouteBetween(clan.id, other.id) : null;
            if (route == null)
            {
                Rpc.SendText(peer, "There is no open trade route with that clan.");
                return;
            }
            if (!EnsureClanMutable(peer, other)) return;

            // Closing a route leaves nowhere for its offers to be accepted, so they go too. What someone
            // had on the table is handed back first - their goods are theirs.
            var strandedOffers = Db.Store.offers
                .Where(o => (o.fromClan == clan.id && o.toClan == other.id)
                         || (o.fromClan == other.id && o.toClan == clan.id)).ToList();
            // Offers whose escrow is still being taken cannot be called off.
            if (strandedOffers.Any(o => o.State == OfferState.AwaitingProposerEscrow
                                     || o.State == OfferState.AwaitingAccepterEscrow))
            {
                Rpc.SendText(peer, "<color=orange>A trade with [" + other.tag + "] is being loaded right now. Try again in a moment.</color>");
                return;
            }

            // Only offers whose proposer's goods are actually held get a refund.
            foreach (var offer in strandedOffers)
            {
                // An offer removed without held goods gets no refund. For example, one whose
                // proposer escrow was never taken has nothing to hand back.
                if (ClanDatabase.HoldsProposerGoods(offer))
                    Db.RefundOffer(offer, "route closed");
                Db.Store.offers.Remove(offer);
            }

            Db.Store.routes.Remove(route);
            var closer = NameOf(clan, playerId);
            // When the closer's name is empty, the log text comes from a localized string chosen
            // by whether any offers were called off, with the count filled in as invariant-culture
            // digits.
            Db.LogTrade(clan.id, "Route closed", other.tag, string.IsNullOrEmpty(closer)
                ? LocalizationRuntime.SourceText(strandedOffers.Count > 0 ? "server.clanserver.route_closed_unknown_offers" : "server.clanserver.route_closed_unknown", new Dictionary<string, string> { ["count"] = strandedOffers.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                : "Closed by " + closer + (strandedOffers.Count > 0 ? "; " + strandedOffers.Count + " open offer(s) called off." : "."));
            Db.LogTrade(other.id, "Route closed", clan.tag, "[" + clan.tag + "] closed the route"
                + (strandedOffers.Count > 0 ? "; " + strandedOffers.Count + " open offer(s) called off." : "."));
            Db.Dirty = true;
            // Broadcast runs after the route and offers are removed, so whatever it sends reflects
            // the closed state.
            Broadcast();

            NotifyClan(clan, "<color=orange>The trade route with [" + other.tag + "] is closed.</color>");
            NotifyClan(other, "<color=orange>[" + clan.tag + "] closed the trade route between your clans.</color>");
        }

        private void CmdRoutes(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "You are not in a clan."); return; }
            var mine = Db.Store.routes.Where(r => r.clanA == clan.id || r.clanB == clan.id).ToList();
            if (mine.Count == 0)
            {
                Rpc.SendText(peer, "No open trade routes. Ally with a clan, then open a route on the Trade tab.");
                return;
            }
            var lines = new List<string> { "<color=#FFD700>Trade routes</color>" };
            foreach (var r in mine)
            {
                // Routes whose other clan can no longer be found are left out of the list without
                // a message.
                var other = Db.ById(r.Other(clan.id));
                if (other == null) continue;
                // The current shortest distance between the posts, or the stored one if there is none.
                float d = Db.TryShortestDistance(clan, other, out float choice) ? choice : r.distance;
                lines.Add("  [" + other.tag + "] - " + Mathf.RoundToInt(d) + "m, "
                    + FormatSeconds(Db.TransitSeconds(d)) + " each way");
            }
            Rpc.SendText(peer, lines);
        }

        // ---- offers ----

        private void CmdTrade(long peer, long playerId, string name, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "start trades")) return;
            // [target] [give-a,b] [want-c] [sourcePostUser sourcePostId] [toPostUser toPostId]
            if (args.Count < 3) { Rpc.SendText(peer, "Start a trade from a trade post on the Trade tab."); return; }

            var other = Db.ByTag(args[0]);
            if (other == null || other.id == clan.id) { Rpc.SendText(peer, "No other clan with that tag."); return; }
            if (!EnsureClanMutable(peer, other)) return;
            if (Db.RouteBetween(clan.id, other.id) == null)
            {
                Rpc.SendText(peer, "<color=red>No trade route to [" + other.tag + "].</color> Open one on the Trade tab.");
                return;
            }

            // The source post. The card sends it; a lone [target] [give] [want] trade uses the clan's
            // default post.
            TradePost source = null;
            long sPost; uint sId;
            // If the post arguments are missing or fail to parse, the clan's default post is used
            // without warning. The source post must belong to the proposing clan.
            if (args.Count >= 5 && long.TryParse(args[3], out sPost) && uint.TryParse(args[4], out sId))
            {
                source = clan.FindPost(sPost, sId);
                if (source == null) { Rpc.SendText(peer, "<color=red>That is not one of your trade posts.</color>"); return; }
            }
            else
            {
                string why;
                // DefaultPost explains a failure through why, and that text is shown in red.
                if (!DefaultPost(peer, clan, out why, out source))
                { Rpc.SendText(peer, "<color=red>" + why + "</color>"); return; }
            }

            // The destination post, if given; otherwise it is fixed when the offer is accepted.
            TradePost dest = null;
            long dPost; uint dId;
            // The destination post needs all seven arguments. When it is left out, the offer's
            // receiving post stays unset until a counter or an acceptance sets one.
            if (args.Count >= 7 && long.TryParse(args[5], out dPost) && uint.TryParse(args[6], out dId))
            {
                dest = other.FindPost(dPost, dId);
                if (dest == null) { Rpc.SendText(peer, "<color=red>[" + other.tag + "] has no such trade post.</color>"); return; }
            }

            var give = ParseItems(args[1], out string giveError);
            var want = ParseItems(args[2], out string wantError);
            // When both item lists fail to parse, only the give error is shown.
            if (give == null || want == null) { Rpc.SendText(peer, "<color=red>" + (giveError ?? wantError) + "</color>"); return; }

            var offer = new TradeOffer
            {
                id = Db.NextId(),
                fromClan = clan.id,
                toClan = other.id,
                proposerId = playerId,
                proposerName = name,
                give = give,
                want = want,
                createdAt = ClanDatabase.Now(),
                escrowLockUntil = ClanDatabase.Now() + EscrowTimeoutSeconds,
            };
            // The offer starts waiting for the proposer's goods and is added to the store before
            // escrow is attempted. That way PostLocked already treats the source post as busy
            // while the debit is staged.
            offer.State = OfferState.AwaitingProposerEscrow;
            offer.fromPostUser = source.zdoUser; offer.fromPostId = source.zdoId;
            if (dest != null) { offer.toPostUser = dest.zdoUser; offer.toPostId = dest.zdoId; }
            Db.Store.offers.Add(offer);
            Db.Dirty = true;

            // TakeEscrow reads the state set above to decide that the proposer pays.
            TakeEscrow(peer, offer);
        }

        /// <summary>
        /// Stage the debit of the paying side's goods from its trade post's chest. The proposer pays
        /// what it gives, the accepter what is wanted.
        /// </summary>
        private void TakeEscrow(long peer, TradeOffer offer)
        {
            // The paying side is decided by state alone. Any state other than the two
            // awaiting-escrow ones leaves the offer untouched.
            bool proposerPays = offer.State == OfferState.AwaitingProposerEscrow;
            if (!proposerPays && offer.State != OfferState.AwaitingAccepterEscrow) return;

            // The proposer pays from its from-post and the accepter from its to-post. A missing
            // clan or post passes null on, and the land check below is skipped when no world
            // object is found.
            var payingClan = Db.ById(proposerPays ? offer.fromClan : offer.toClan);
            var post = proposerPays
                ? payingClan?.FindPost(offer.fromPostUser, offer.fromPostId)
                : payingClan?.FindPost(offer.toPostUser, offer.toPostId);

            ZDO postZdo = PostLinks.Resolve(post);
            string why;
            // A post that now stands outside the paying clan's held ground fails escrow with that
            // reason before any debit is staged.
            if (postZdo != null && !ClanHoldsGround(payingClan, postZdo.GetPosition()))
            {
                why = "that trade post no longer stands on your clan's land";
            }
            else if (PostInventory.StageDebit(postZdo,
                proposerPays ? offer.give : offer.want, -1,
                Debit(proposerPays ? "trade-proposer" : "trade-accepter", payingClan?.id ?? "", offer.id),
                Journal, out why))
            {
                // The debit is staged and waits for a successful world save.
                if (Db.EconomicRecoveryRequired) { TellRecovery(peer); return; }
                // On a successful stage the offer keeps its awaiting-escrow state; nothing here
                // moves it on.
                Rpc.SendText(peer, "Your inventory transfer is pending a successful world save. Its goods cannot be spent until the save is confirmed.");
                return;
            }
            // When economic recovery is required, or a transaction for this offer is still
            // pending, a failed stage does not count as a failure. The offer is left waiting
            // rather than being cancelled or reopened.
            if (Db.EconomicRecoveryRequired || InventoryPending(offer.id)) return;
            EscrowFailed(peer, offer, why);
        }

        private void EscrowFailed(long peer, TradeOffer offer, string reason)
        {
            // A failure with no reason still gives the player a message.
            if (string.IsNullOrEmpty(reason)) reason = "goods unavailable";
            if (offer.State == OfferState.AwaitingProposerEscrow)
            {
                // The offer never got its goods: it goes.
                Db.Store.offers.Remove(offer);
                Rpc.SendText(peer, "<color=red>Trade cancelled: " + reason + "</color>");
            }
            else if (offer.State == OfferState.AwaitingAccepterEscrow)
            {
                // The acceptance did not go through: the offer is open again.
                offer.State = OfferState.Open;
                offer.escrowLockUntil = 0L;
                offer.accepterId = 0L;
                Rpc.SendText(peer, "<color=red>Could not accept: " + reason + "</color>");
            }
            Db.Dirty = true;
        }

        private void CmdOffers(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "You are not in a clan."); return; }
            // Only Open offers are listed. Countered offers and those waiting on escrow do not
            // appear.
            var incoming = Db.Store.offers.Where(o => o.toClan == clan.id && o.State == OfferState.Open).ToList();
            var outgoing = Db.Store.offers.Where(o => o.fromClan == clan.id && o.State == OfferState.Open).ToList();
            if (incoming.Count == 0 && outgoing.Count == 0)
            {
                Rpc.SendText(peer, "No open trade offers.");
                return;
            }
            var lines = new List<string> { "<color=#FFD700>Trade offers</color>" };
            foreach (var o in incoming)
            {
                var from = Db.ById(o.fromClan);
                // For an incoming offer, the proposer's give is what this clan receives and want
                // is what it pays.
                lines.Add("  <color=orange>IN  #" + o.id + "</color> from [" + (from?.tag ?? "?") + "]: you receive "
                    + Describe(o.give) + " for " + Describe(o.want));
            }
            foreach (var o in outgoing)
            {
                var to = Db.ById(o.toClan);
                lines.Add("  OUT #" + o.id + " to [" + (to?.tag ?? "?") + "]: you send "
                    + Describe(o.give) + " for " + Describe(o.want));
            }
            lines.Add("Accept or decline on the Trade tab.");
            Rpc.SendText(peer, lines);
        }

        private void CmdAccept(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "accept trades")) return;
            if (args.Count < 1) { Rpc.SendText(peer, "Accept the offer from the Trade tab."); return; }

            // Offer ids are matched as strings, and only offers addressed to this clan can be
            // accepted.
            var offer = Db.Store.offers.FirstOrDefault(o => o.id == args[0] && o.toClan == clan.id);
            if (offer == null || offer.State != OfferState.Open)
            {
                // A Countered offer gets its own reply because it is waiting for the proposer's
                // answer, not this clan's.
                Rpc.SendText(peer, offer != null && offer.State == OfferState.Countered
                    ? "Your counter on #" + offer.id + " is still with them."
                    : "No open offer with id " + args[0] + ".");
                return;
            }
            var proposer = Db.ById(offer.fromClan);
            if (!EnsureClanMutable(peer, proposer)) return;
            if (Db.RouteBetween(offer.fromClan, offer.toClan) == null)
            {
                Rpc.SendText(peer, "<color=red>The trade route is closed.</color>");
                return;
            }

            // A counter-offer may already have fixed the receiving post; otherwise the default post.
            TradePost post = clan.FindPost(offer.toPostUser, offer.toPostId);
            string why;
            if (post == null && !DefaultPost(peer, clan, out why, out post))
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }

            // The state, accepter, receiving post and deadline are all set before TakeEscrow runs.
            // TakeEscrow finds the paying post through these fields and chooses the accepter side
            // from the state.
            offer.State = OfferState.AwaitingAccepterEscrow;
            offer.accepterId = playerId;
            offer.toPostUser = post.zdoUser;
            offer.toPostId = post.zdoId;
            offer.escrowLockUntil = ClanDatabase.Now() + EscrowTimeoutSeconds;
            Db.Dirty = true;

            TakeEscrow(peer, offer);
        }

        private void CmdDecline(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "decline trades")) return;
            // A missing id is ignored without a reply.
            if (args.Count < 1) return;

            var offer = Db.Store.offers.FirstOrDefault(o => o.id == args[0] && o.toClan == clan.id);
            if (offer == null || offer.State != OfferState.Open)
            {
                Rpc.SendText(peer, "No open offer with id " + args[0] + ".");
                return;
            }
            var proposer = Db.ById(offer.fromClan);
            if (!EnsureClanMutable(peer, proposer)) return;

            // A decline always asks for a refund, with no HoldsProposerGoods check. Only Open
            // offers reach this point.
            Db.RefundOffer(offer, "declined");
            Db.Store.offers.Remove(offer);
            // The log lines use the offer object after it has been removed from the store.
            Db.LogTrade(clan.id, "Declined", proposer?.tag,
                "You declined #" + offer.id + ": " + Describe(offer.give) + " for " + Describe(offer.want) + ".");
            Db.LogTrade(offer.fromClan, "Declined", clan.tag,
                "#" + offer.id + " was declined. " + Describe(offer.give) + " is on its way back.");
            Db.Dirty = true;

            Rpc.SendText(peer, "Declined offer #" + offer.id + ".");
            NotifyClan(proposer, "<color=red>[" + clan.tag + "] declined trade #" + offer.id + ". Your goods are on their way back.</color>");
        }

        private void CmdCounter(long peer, long playerId, string name, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "counter a trade")) return;
            // [offer id] [counter-want] [toPostUser toPostId]
            if (args.Count < 2) { Rpc.SendText(peer, "Compose a counter from the Trade tab."); return; }

            var offer = Db.Store.offers.FirstOrDefault(o => o.id == args[0] && o.toClan == clan.id);
            if (offer == null || offer.State != OfferState.Open)
            {
                Rpc.SendText(peer, "No open offer with id " + args[0] + ".");
                return;
            }
            if (!EnsureClanMutable(peer, Db.ById(offer.fromClan))) return;

            // The counter replaces only what this clan would send. Want stays unchanged until the
            // proposer accepts the counter.
            var counter = ParseItems(args[1], out string err);
            if (counter == null) { Rpc.SendText(peer, "<color=red>" + err + "</color>"); return; }

            // A receiving post is taken only when both post arguments are present. If they fail to
            // parse or name no post of this clan, the whole counter is refused and the offer is
            // left unchanged.
            if (args.Count >= 4)
            {
                TradePost post = long.TryParse(args[2], out long postUser) && uint.TryParse(args[3], out uint postId)
                    ? clan.FindPost(postUser, postId)
                    : null;
                if (post == null) { Rpc.SendText(peer, "<color=red>That is not one of your trade posts.</color>"); return; }
                offer.toPostUser = post.zdoUser;
                offer.toPostId = post.zdoId;
            }

            offer.counterWant = counter;
            offer.counteredBy = playerId;
            offer.counteredByName = name;
            // While Countered, CmdAccept and CmdDecline refuse the offer, but PostLocked still
            // treats its posts as locked.
            offer.State = OfferState.Countered;
            Db.Dirty = true;
            Db.LogTrade(clan.id, "Countered", Db.ById(offer.fromClan)?.tag,
                "#" + offer.id + ": you asked to send " + Describe(counter) + " instead.");
            Db.LogTrade(offer.fromClan, "Countered", clan.tag,
                "#" + offer.id + ": they will send " + Describe(counter) + " instead of " + Describe(offer.want) + ".");

            var proposer = Db.ById(offer.fromClan);
            Rpc.SendText(peer, "<color=orange>Counter sent on #" + offer.id + ": you offer " + Describe(counter) + " instead.</color>");
            NotifyClan(proposer, "<color=orange>[" + clan.tag + "] countered trade #" + offer.id + ": they will send "
                + Describe(counter) + " instead of " + Describe(offer.want) + ". Accept or reject it on the Trade tab.</color>");
        }

        private void CmdCounterAnswer(long peer, long playerId, List<string> args, bool accept)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "answer a counter")) return;
            if (args.Count < 1) return;

            // Only the proposing clan can answer, so the lookup matches on fromClan instead of
            // toClan.
            var offer = Db.Store.offers.FirstOrDefault(o => o.id == args[0] && o.fromClan == clan.id);
            if (offer == null || offer.State != OfferState.Countered)
            {
                Rpc.SendText(peer, "No countered offer with id " + args[0] + ".");
                return;
            }
            var accepter = Db.ById(offer.toClan);
            if (!EnsureClanMutable(peer, accepter)) return;

            if (accept)
            {
                // A new list is built from the counter items before counterWant is cleared, so
                // clearing it does not empty want. After this the offer is Open on the countered
                // terms and the other clan still has to accept it to pay.
                offer.want = offer.counterWant.Select(i => i.Clone()).ToList();
                offer.counterWant.Clear();
                offer.counteredBy = 0L;
                offer.counteredByName = null;
                offer.State = OfferState.Open;
                Db.Dirty = true;
                Rpc.SendText(peer, "<color=#7CFC00>Counter accepted on #" + offer.id + ".</color> Waiting for ["
                    + (accepter != null ? accepter.tag : "?") + "] to hand the goods over.");
                NotifyClan(accepter, "<color=#7CFC00>[" + clan.tag + "] accepted your counter on #" + offer.id
                    + ". Go to one of your trade posts and accept to complete it.</color>");
                return;
            }

            // A rejected counter restores the original want. A receiving post that the counter set
            // stays on the offer.
            offer.counterWant.Clear();
            offer.counteredBy = 0L;
            offer.counteredByName = null;
            offer.State = OfferState.Open;
            Db.Dirty = true;
            Rpc.SendText(peer, "Counter rejected on #" + offer.id + ". The original terms stand.");
            NotifyClan(accepter, "<color=orange>[" + clan.tag + "] rejected your counter on #" + offer.id
                + ". Their original offer still stands.</color>");
        }

        private void CmdCancel(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "cancel trades")) return;
            if (args.Count < 1) return;

            var offer = Db.Store.offers.FirstOrDefault(o => o.id == args[0] && o.fromClan == clan.id);
            // Any live state can be cancelled, including the two escrow states that CmdCloseRoute
            // refuses to touch.
            if (offer == null || (offer.State != OfferState.Open && offer.State != OfferState.Countered
                && offer.State != OfferState.AwaitingProposerEscrow && offer.State != OfferState.AwaitingAccepterEscrow))
            {
                Rpc.SendText(peer, "No open offer of yours with id " + args[0] + ".");
                return;
            }
            var target = Db.ById(offer.toClan);
            if (!EnsureClanMutable(peer, target)) return;

            // Goods are refunded only if they are held. For example, cancelling while the
            // proposer's escrow is still unconfirmed may return nothing.
            if (ClanDatabase.HoldsProposerGoods(offer))
                Db.RefundOffer(offer, "cancelled");
            Db.Store.offers.Remove(offer);
            Db.LogTrade(clan.id, "Cancelled", target?.tag,
                "You withdrew #" + offer.id + ". " + Describe(offer.give) + " is on its way back.");
            Db.LogTrade(offer.toClan, "Withdrawn", clan.tag, "#" + offer.id + " was withdrawn.");
            Db.Dirty = true;

            Rpc.SendText(peer, "Cancelled offer #" + offer.id + ". Your goods are being returned.");
            NotifyClan(Db.ById(offer.toClan), "<color=orange>[" + clan.tag + "] withdrew trade #" + offer.id + ".</color>");
        }
    }
}
