/*
 * Drives clan trading through chat commands, chest windows and world saves in a live session.
 * TwoClans builds the shared setup: two clans with Wards 520 m apart and a chest on each clan's
 * land, plus trade posts and an allied route when asked. Offer then adds one standing offer. The
 * tests follow each step as the server reports it: escrow that shows only after a world save,
 * counters, acceptance, caravans timed by distance, goods returned on decline, cancel or route
 * close, and receipts that count only once a save holds the receiving chest.
 */
using System.Linq;
using ClanWars.Model;
using ClanWars.Server;
using Host;
using UnityEngine;
using Xunit;

namespace ClanWars.Tests
{
    // Trade posts, routes, offers and caravans between two clans, each with a Ward and a chest on its land.
    public class TradeTests
    {
        // [WOLF] (the host) with a Ward at 300,0 (away from the spawn) and [BEAR] (Ann) with one at 820,0 and a chest beside each; with
        // posts (Dock, Harbor) when asked, and the two allied with a route between them when asked.
        static (Session s, Piece wolf, Piece bear) TwoClans(bool posts = true, bool route = true)
        {
            // If setup throws, the session is disposed before rethrowing, because the caller never
            // receives it and so cannot dispose it.
            var s = StartTests.Start();
            try { return Found(s, posts, route); }
            catch { s.Dispose(); throw; }
        }

        static (Session s, Piece wolf, Piece bear) Found(Session s, bool posts, bool route)
        {
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            // The Wards stand at x 300 and x 820, which gives the 520 m distance that the route
            // messages later report.
            s.Move("Host", 300, 0);
            s.Place("Host", "ClanWard", 300, 0);
            s.Move("Ann", 820, 0);
            s.Place("Ann", "ClanWard", 820, 0);
            s.Wait(6);
            // Each chest sits 3,3 off its Ward, inside its clan's land, which is where a trade
            // post has to stand.
            var wolf = s.Place("Host", "piece_chest_wood", 303, 3);
            var bear = s.Place("Ann", "piece_chest_wood", 823, 3);
            // If either placement fails, the server's shown messages become the failure text, so
            // the reason for the refusal is visible.
            Assert.True(wolf != null && bear != null, string.Join("\n", s.TakeShown()));
            if (posts)
            {
                s.Command("Host", "tradepost", Id(wolf, "Dock"));
                s.Command("Ann", "tradepost", Id(bear, "Harbor"));
            }
            if (route)
            {
                // Both clans must ally before a route can open. Only the host then opens it, and
                // Ann needs no step of her own.
                s.Command("Host", "ally", "BEAR");
                s.Command("Ann", "ally", "WOLF");
                s.Command("Host", "route", "BEAR");
            }
            // Discards the setup messages so that each test's TakeShown sees only its own.
            s.TakeShown();
            return (s, wolf, bear);
        }

        /// <summary>
        /// Builds the command arguments from the chest's id parts, as given by Session.ChestId,
        /// followed by any extra words such as a post name.
        /// </summary>
        static string[] Id(Piece chest, params string[] more) => Session.ChestId(chest).Concat(more).ToArray();

        // [WOLF] offers 10 Wood from Dock for 5 Stone; the game saves, so the escrow holds; returns the offer's id.
        static string Offer(Session s, Piece wolf, Piece bear)
        {
            // Each chest gets 20 items, so the offer leaves 10 Wood in Dock, and Harbor can pay
            // the 5 Stone when Ann accepts.
            s.PutIn(wolf, "Wood", 20);
            s.PutIn(bear, "Stone", 20);
            s.Command("Host", "trade", "BEAR", "Wood:10", "Stone:5");
            s.SaveWorld();
            // Exactly one offer must exist once the world is saved. Its id feeds the later accept,
            // cancel and counter commands.
            return Assert.Single(ClanServer.Instance.Db.Store.offers).id;
        }

        [Fact]
        public void ChestWindowButtonMakesATradePostAndTradepostRemoveUnmakesIt()
        {
            var (s, wolf, _) = TwoClans(posts: false, route: false);
            using var _s = s;
            s.Move("Host", 303, 3);
            Assert.True(s.OpenChest());
            // The button shows the posts set against the maximum: 0/3 before, and the reply
            // reports 1/3 after.
            Assert.Contains("Set trade post 0/3", s.Screen());
            Assert.True(s.Press("Set trade post"));
            Assert.True(s.Type("Dock"));
            Assert.Contains("Host: Trade post Dock set at 303, 3. (1/3)", s.TakeShown());
            s.Wait(3);
            // After the wait the reopened window offers removal, since this chest is now a post.
            Assert.Contains("Remove trade post", s.Screen());
            s.CloseInventory();

            s.Command("Host", "tradepost_remove", Session.ChestId(wolf));
            Assert.Contains("Host: Removed trade post Dock.", s.TakeShown());
            s.Command("Host", "info");
            Assert.Contains("Host: Trade posts: none set", s.TakeShown());
        }

        [Fact]
        public void ChestOffTheClansLandAndPostsBeyondMaxTradePostsAreRefused()
        {
            var (s, wolf, bear) = TwoClans(posts: false, route: false);
            using var _s = s;
            // With the maximum set to 1, Dock fills the only slot, so the Pier post is refused.
            // Another chest's window then reads "Posts full 1/1".
            ModConfig.MaxTradePosts.Value = 1;
            // Ann's chest at 823,3 lies on BEAR's land, so WOLF cannot make it a post.
            s.Command("Host", "tradepost", Id(bear, "Stolen"));
            Assert.Contains("Host: A trade post has to stand on your clan's own land, inside one of its Clan Wards or Clan Outposts.", s.TakeShown());

            var second = s.Place("Host", "piece_chest_wood", 306, 6);
            s.Command("Host", "tradepost", Id(wolf, "Dock"));
            s.Command("Host", "tradepost", Id(second, "Pier"));
            var shown = s.TakeShown();
            Assert.Contains("Host: Trade post Dock set at 303, 3. (1/1)", shown);
            Assert.Contains(shown, l => l.StartsWith("Host: Your clan already has 1 trade post(s)."));
            s.Move("Host", 306, 6);
            s.OpenChest();
            Assert.Contains("Posts full 1/1", s.Screen());
        }

        [Fact]
        public void RouteOpensOnlyBetweenAlliesIsListedAndCloses()
        {
            var (s, _, _) = TwoClans(route: false);
            using var _s = s;
            // The clans are not yet allied, so this first route request is refused.
            s.Command("Host", "route", "BEAR");
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: You can only open trade routes with allies."));
            s.Command("Host", "ally", "BEAR");
            s.Command("Ann", "ally", "WOLF");
            s.Command("Host", "route", "BEAR");
            // 2m 36s is 156 s for 520 m, which matches 300 seconds per km.
            Assert.Contains("Ann: Trade route open with [WOLF] - 520m, caravans take 2m 36s.", s.TakeShown());
            s.Command("Ann", "routes");
            Assert.Contains("Ann:   [WOLF] - 520m, 2m 36s each way", s.TakeShown());

            s.Command("Ann", "route_close", "WOLF");
            Assert.Contains("Host: [BEAR] closed the trade route between your clans.", s.TakeShown());
            s.Command("Host", "routes");
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: No open trade routes."));
        }

        [Fact]
        public void OfferIsHeldInEscrowSeenByTheOtherClanCounteredAndDeclined()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            s.PutIn(wolf, "Wood", 20);
            s.Command("Host", "trade", "BEAR", "Wood:10", "Stone:5");
            s.Command("Ann", "offers");
            Assert.Contains("Ann: No open trade offers.", s.TakeShown());   // the escrow waits on the world save
            s.SaveWorld();
            var id = Assert.Single(ClanServer.Instance.Db.Store.offers).id;
            // After the save, 10 of Dock's 20 Wood have moved into escrow.
            Assert.Equal(10, Session.CountIn(wolf, "Wood"));
            s.Command("Ann", "offers");
            Assert.Contains("Ann:   IN  #" + id + " from [WOLF]: you receive 10x Wood for 5x Stone", s.TakeShown());

            // A rejected counter of 2 Stone leaves the 5 Stone price in place. An accepted counter
            // of 3 Stone replaces it, as the next listing shows.
            s.Command("Ann", "counter", id, "Stone:2");
            s.Command("Host", "counter_reject", id);
            Assert.Contains("Ann: [WOLF] rejected your counter on #" + id + ". Their original offer still stands.", s.TakeShown());
            s.Command("Ann", "counter", id, "Stone:3");
            s.Command("Host", "counter_accept", id);
            s.Command("Ann", "offers");
            Assert.Contains("Ann:   IN  #" + id + " from [WOLF]: you receive 10x Wood for 3x Stone", s.TakeShown());

            s.Command("Ann", "decline", id);
            s.Wait(2);
            // Declining sends the escrowed 10 Wood back by a returning caravan, so Dock is back at
            // 20 Wood.
            Assert.Contains("Host: A returning caravan (declined) unloaded 10x Wood into Dock.", s.TakeShown());
            Assert.Equal(20, Session.CountIn(wolf, "Wood"));
        }

        [Fact]
        public void CancelReturnsTheGoodsAndOnlyTheProposerMayCancel()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            var id = Offer(s, wolf, bear);
            // Ann is the receiver, not the proposer, so her cancel finds no offer of hers.
            s.Command("Ann", "cancel", id);
            Assert.Contains("Ann: No open offer of yours with id " + id + ".", s.TakeShown());
            s.Command("Host", "cancel", id);
            s.Wait(2);
            var shown = s.TakeShown();
            Assert.Contains("Host: Cancelled offer #" + id + ". Your goods are being returned.", shown);
            Assert.Contains("Ann: [WOLF] withdrew trade #" + id + ".", shown);
            Assert.Equal(20, Session.CountIn(wolf, "Wood"));
        }

        [Fact]
        public void OfferAPostCannotPayForIsCancelledOrStaysOpenAndAPostInUseStays()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            s.PutIn(wolf, "Wood", 5);
            s.Command("Host", "trade", "BEAR", "Wood:10", "Stone:5");
            // Dock holds only 5 Wood, so a 10 Wood offer is refused at once and nothing is stored.
            // The next offer of 5 Wood is accepted.
            Assert.Contains("Host: Trade cancelled: there is not enough Wood", s.TakeShown());
            Assert.Empty(ClanServer.Instance.Db.Store.offers);

            s.Command("Host", "trade", "BEAR", "Wood:5", "Stone:5");
            s.SaveWorld();
            var id = Assert.Single(ClanServer.Instance.Db.Store.offers).id;
            s.Command("Ann", "accept", id);                                     // Harbor is empty
            // A failed accept leaves the offer open, as Ann's listing right after shows.
            Assert.Contains("Ann: Could not accept: the chest is empty", s.TakeShown());
            s.Command("Ann", "offers");
            Assert.Contains("Ann:   IN  #" + id + " from [WOLF]: you receive 5x Wood for 5x Stone", s.TakeShown());
            s.Command("Host", "tradepost_remove", Session.ChestId(wolf));
            // Dock still backs the open offer, so it cannot stop being a post.
            Assert.Contains("Host: An offer or a caravan still uses Dock. Settle or cancel it first.", s.TakeShown());
        }

        [Fact]
        public void AcceptedOfferTravelsByDistanceAndUnloadsIntoTheReceivingPostOnceTheWorldIsSaved()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            ModConfig.CaravanSecondsPerKm.Value = 1f;          // 520 m: the shortest caravan, 5 s
            var id = Offer(s, wolf, bear);
            s.Command("Ann", "accept", id);
            // Accepting takes Ann's 5 Stone out of Harbor at once, leaving 15 of 20.
            Assert.Equal(15, Session.CountIn(bear, "Stone"));
            s.SaveWorld();
            Assert.Contains("Ann: Trade #" + id + " agreed with [WOLF]. 10x Wood arrives in 5s.", s.TakeShown());
            s.Command("Ann", "deliveries");
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Ann: [WOLF] 10x ") && l.Contains(": arrives in"));

            // Six seconds covers the 5 s trip, and caravans unload in both directions: Wood into
            // Harbor and Stone into Dock.
            s.RealTime(6);
            var shown = s.TakeShown();
            Assert.Contains("Ann: The caravan from [WOLF] unloaded 10x Wood into Harbor.", shown);
            Assert.Contains("Host: The caravan from [BEAR] unloaded 5x Stone into Dock.", shown);
            Assert.Equal(10, Session.CountIn(bear, "Wood"));
            Assert.Equal(5, Session.CountIn(wolf, "Stone"));
            // The receipt counts once a world save holds the chest.
            var shipments = ClanServer.Instance.Db.Store.shipments;
            // Unloaded shipments stay AwaitingWorldSave until the next save turns every one of
            // them Delivered.
            Assert.All(shipments, sh => Assert.Equal(ShipmentState.AwaitingWorldSave, sh.State));
            s.SaveWorld();
            Assert.All(shipments, sh => Assert.Equal(ShipmentState.Delivered, sh.State));
            s.Command("Ann", "deliveries");
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Ann: [WOLF] 10x ") && l.EndsWith(": delivered"));
        }
    

        [Fact]
        public void ClosingTheRouteCallsOffItsOffersAndReturnsTheGoods()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            var id = Offer(s, wolf, bear);
            // The receiver closing the route cancels the offer and returns the Wood, so a later
            // accept finds no such offer.
            s.Command("Ann", "route_close", "WOLF");
            s.Wait(2);
            Assert.Contains("Host: A returning caravan (route closed) unloaded 10x Wood into Dock.", s.TakeShown());
            Assert.Equal(20, Session.CountIn(wolf, "Wood"));
            s.Command("Ann", "accept", id);
            Assert.Contains("Ann: No open offer with id " + id + ".", s.TakeShown());
        }

        [Fact]
        public void CaravanWaitsForSpaceInAFullPostAndUnloadsOnceThereIsRoom()
        {
            var (s, wolf, bear) = TwoClans();
            using var _s = s;
            ModConfig.CaravanSecondsPerKm.Value = 1f;
            var id = Offer(s, wolf, bear);
            s.Command("Ann", "accept", id);
            s.SaveWorld();
            var bin = bear.GetComponent<Container>();
            // Harbor's capacity is its cell count times 50 Stone, minus the 15 Stone left after
            // the accept.
            s.PutIn(bear, "Stone", bin.m_width * bin.m_height * 50 - Session.CountIn(bear, "Stone"));   // every cell full
            s.RealTime(6);
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Ann: The caravan from [WOLF] has arrived, but the chest is full."));
            s.Command("Ann", "deliveries");
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Ann: [WOLF] 10x ") && l.EndsWith(": waiting for space"));
            s.Move("Ann", 823, 3);
            // Taking out 50 Stone frees one cell, which gives the 10 Wood room to unload on the
            // caravan's next try.
            s.Take("Ann", "Stone", 50);                                    // out of her chest, as from its window
            s.RealTime(6);
            Assert.Contains("Ann: The caravan from [WOLF] unloaded 10x Wood into Harbor.", s.TakeShown());
            Assert.Equal(10, Session.CountIn(bear, "Wood"));
        }
    }
}
