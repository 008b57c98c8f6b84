/*
 * Tests that play the clan store, deeds, relics and seasons end to end: each builds a session
 * through Clan, where the host's player founds [WOLF], then drives it with commands, console
 * lines, key and button presses, moves and waits. They check three things: the lines shown to
 * players, the server's records read from ClanServer.Instance.Db, and item counts or creature
 * health. HitCreature gives a fixed slash hit from the local player's character, so any change in
 * health beyond the hit's value is a trinket's or reward's bonus. The waits stand between a step
 * and what it causes on the server, so each assertion sits after the wait it needs.
 */
using System.Linq;
using ClanWars.Deeds;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Server;
using ClanWars.Store;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // The Quartermaster's store, the deeds at the Warlord, the relics, renown and seasons, as players meet them.
    public class StoreTests
    {
        // The host's player founds [WOLF] and an admin gives it Hacksilver.
        static Session Clan(long hacksilver)
        {
            // Each call starts a fresh session, so no clan, treasury or relic carries over from
            // one test to another.
            var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "3", "1", "Wolves");
            // The admin grant is skipped at zero, so Clan(0) leaves the treasury empty.
            if (hacksilver > 0) s.Console("cw_hacksilver " + hacksilver + " WOLF");
            // Drains the lines shown so far, so the founding and the grant do not show up in the
            // test's own TakeShown checks.
            s.TakeShown();
            return s;
        }

        [Fact]
        public void AtTheQuartermastersWindowALeaderBuysATrinketCollectsItAndItsBonusAppliesWhileWorn()
        {
            using var s = Clan(9000);
            // Refused: a member slot costs 12000 and the treasury holds 9000, which the first
            // shown line checks.
            s.Command("Host", "store_buy", "member_slot", "1");
            s.Move("Host", 5f, 4f);                                                     // by the Quartermaster, who stands at the spawn
            Assert.True(s.Use("Host", StoreItems.QuartermasterPrefabName));
            Assert.Contains("Ingolf Silverhand, Viking Quartermaster", s.Screen());
            Assert.True(s.Press("Trinkets"));
            Assert.True(s.Press("Buy"));                                                // the Huntsman's Tooth, for Host
            Assert.True(s.Press("Buy for HOST?"));                                     // the confirmation
            s.Wait(1f);
            Assert.True(s.Press("Collect (1)"));
            Assert.True(s.Press("Collect"));
            var shown = s.TakeShown();
            Assert.Contains("Host: One more member slot costs 12000 Hacksilver; your clan has 9000.", shown);
            Assert.Contains("Host: Host bought Huntsman's Tooth for Host (1500 Hacksilver).", shown);
            Assert.Contains("Host: You collect a trinket from the Quartermaster.", shown);
            // 9000 less the trinket's 1500 gives 7500. The refused member slot took nothing.
            Assert.Equal(7500, ClanServer.Instance.Db.ByTag("WOLF").hacksilver);
            // Collecting answers the server, which then clears the waiting trinket from the
            // store's record.
            Assert.Empty(ClanServer.Instance.Db.Store.trinketsWaiting);          // store_collected answered
            Assert.Equal(1, s.Count("Host", "CW_Trinket_huntsman"));

            var boar = s.Creature("Boar", 2f, 0f, 1000f);
            // Without the trinket the boar loses the plain 100: 1000 becomes 900.
            HitCreature(s, boar, 100f);
            Assert.Equal(900f, boar.GetHealth());
            Assert.True(s.Equip("Host", "CW_Trinket_huntsman"));
            HitCreature(s, boar, 100f);
            // Worn, the trinket makes the same hit 105, so 900 drops to 795; the tolerance of two
            // decimals allows for float rounding.
            Assert.Equal(795f, boar.GetHealth(), 2);                                 // 5% more damage to creatures
        }

        /// <summary>
        /// A hit with slash damage only, set at the target's position and credited to the local
        /// player's character, so bonuses keyed to the attacker apply to it.
        /// </summary>
        static void HitCreature(Session s, Character target, float damage)
        {
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(s.Me.Character);
            target.Damage(hit);
            // Two frames pass before health is read, so the hit is applied by the time the caller
            // asserts.
            s.Frames(2);
        }

        [Fact]
        public void BannersBoughtStandOnlyOnClanLandAndTheCataloguesBannerAndWorkshopDeedsAreMet()
        {
            using var s = Clan(9000);
            s.Command("Host", "store_buy", "banners", "1");
            s.Move("Host", 300f, 300f);
            s.Give("Host", "Wood", 10); s.Give("Host", "LeatherScraps", 5); s.Give("Host", "Resin", 5);
            // The clan owns no land here yet, so placing the banner is refused, with the centre
            // message checked next.
            Assert.Null(s.Place("Host", ClanBanner.PrefabName, 302f, 300f));
            Assert.Contains("Host (centre): Banners stand only on your clan's land", s.TakeShown());
            Assert.NotNull(s.Place("Host", "ClanWard", 300f, 300f));
            s.Wait(10f);
            // Once the ward has stood for a while, the same spot takes the banner.
            var banner = s.Place("Host", ClanBanner.PrefabName, 302f, 300f);
            Assert.NotNull(banner);
            var clan = ClanServer.Instance.Db.ByTag("WOLF");
            // A placed banner records its clan's id in its ZDO under ClanBanner.ClanKey.
            Assert.Equal(clan.id, banner.GetComponent<ZNetView>().GetZDO().GetString(ClanBanner.ClanKey, ""));

            // The first age's clan path (DeedCatalogue.ClanPaths[0]) asks for a workbench upgraded and a banner raised.
            Assert.NotNull(s.Place("Host", "piece_workbench", 298f, 300f));
            Assert.NotNull(s.Place("Host", "piece_workbench_ext1", 297f, 302f));
            // A long wait, so the deed checks can see the upgraded workbench and the banner before
            // the states are read.
            s.Wait(65f);
            foreach (var kind in new[] { DeedKind.Build, DeedKind.Banner })
            {
                // The row of each kind is found in the first age's path, and the clan's deed is
                // matched on both kind and target. A second row of the same kind would make Single
                // throw.
                var row = DeedCatalogue.ClanPaths[0].Single(t => t.Kind == kind);
                Assert.Equal(DeedState.Ready, clan.deeds.Single(d => d.Kind == row.Kind && d.target == row.Target).State);
            }
            Assert.Contains("Host: Your clan has finished a deed. Turn it in to the Warlord.", s.TakeShown());

            // With the altar found and the Meadows reached, the whole path is turned in: 500 for its steps, 400 on top.
            s.Move("Host", -4f, -4f);
            s.Vegvisir("Host", "Eikthyrnir");
            s.Command("Host", "deed_turnin");
            Assert.Contains("Host: Host turned in the clan's deeds: 900 clan gold (900 in all).", s.TakeShown());
            // After the turn-in, no deed of the first age's clan path is left on the clan.
            Assert.DoesNotContain(clan.deeds, d => d.List == DeedList.ClanPath && d.age == 0);
        }
    
        [Fact]
        public void MetDeedsAreFollowedOnTheHudAndTurnedInAtTheWarlordForGoldCoinsAndAKit()
        {
            using var s = Clan(0);
            s.Give("Host", "TrophyBoar", 1);
            s.Give("Host", "Club", 1);
            Assert.True(s.Equip("Host", "Club"));                                      // my path: wield a weapon of the age
            s.Wait(10f);                                                             // the paths are dealt; Host stands in the Meadows
            s.Vegvisir("Host", "Eikthyrnir");                                        // the clan path's altar is found
            // F6 opens the window, where the first deed is followed. The second F6 closes it, so
            // the followed deed is read from the HUD.
            s.Key(UnityEngine.KeyCode.F6);
            Assert.True(s.Press("Deeds"));
            Assert.True(s.Press("Follow"));
            s.Key(UnityEngine.KeyCode.F6);
            // The followed deed is the path's Meadows step, already met since Host stands in the
            // Meadows.
            Assert.Contains("Reach - Meadows  Ready for the Warlord", s.Screen());
            s.TakeShown();

            s.Move("Host", 40f, 0f);
            // Refused at 40 m out: "Stand by the Warlord", checked below.
            s.Command("Host", "deed_turnin");                                        // away from the Warlord
            s.Move("Host", -5f, -4f);                                                   // by the Warlord
            Assert.True(s.Use("Host", StoreItems.WarlordPrefabName));
            Assert.True(s.Press("Hand in"));
            Assert.True(s.Press("Turn in"));
            s.Wait(1f);
            // The Coins were paid straight into the pack, so asking for them answers that none
            // wait.
            s.Command("Host", "deed_coins");
            Assert.True(s.Press("Workshop"));
            Assert.True(s.Press("Buy"));                                                // the first kit, a workbench upgrade
            s.Wait(1f);
            // The kit was delivered when it was bought, so kit_collect finds none waiting, while
            // the pack already holds one.
            s.Command("Host", "kit_collect");
            var shown = s.TakeShown();
            Assert.Contains("Host: Stand by the Warlord to deal with him.", shown);
            Assert.Contains("Host (centre): You hand a trophy to the Warlord.", shown);
            Assert.Contains("Host: Host turned in the clan's deeds: 200 clan gold (200 in all).", shown);
            Assert.Contains("Host (centre): The Warlord pays you 90 Coins.", shown);
            Assert.Contains("Host: No Coins wait for you with the Warlord.", shown);
            // 200 clan gold from the turn-in, less the kit's 180, leaves 20.
            Assert.Contains("Host: Host bought a Workshop kit for 180 clan gold (20 left).", shown);
            Assert.Contains("Host: No kit waits for you with the Warlord.", shown);
            Assert.Equal(0, s.Count("Host", "TrophyBoar"));
            Assert.Equal(90, s.Count("Host", "Coins"));
            Assert.Equal(1, s.Count("Host", "CW_Kit_piece_workbench_ext1"));
            var path = ClanServer.Instance.Db.ByTag("WOLF").deeds.Where(d => d.List == DeedList.ClanPath).ToList();
            // Two of the path's four steps were met and turned in; the other two stay Open.
            Assert.Equal(new[] { DeedState.Done, DeedState.Done, DeedState.Open, DeedState.Open }, path.Select(d => d.State));  // the unfinished steps stay dealt
        }
    
        [Fact]
        public void ABossKillSendsRelicsIntoShrinesAndAWarboundPlayerClaimsWearsAndUsesOne()
        {
            using var s = Clan(0);
            s.Creature("Eikthyr", 10f, 0f, 500f);
            s.Strike("Host", "Eikthyr", 600f);
            s.Wait(5f);
            var relics = ClanServer.Instance.Db.Store.relics;
            // Eikthyr's kill sends two relics, Ullr's and Víðarr's. They are sorted here so the
            // check does not hang on the order they were made in.
            Assert.Equal(new[] { "Ullr", "Vidarr" }, relics.Select(r => r.key).OrderBy(k => k));
            Assert.All(relics, r => Assert.Equal((RelicPlace.Shrine, RelicLifecycle.Protected), (r.Place, r.Lifecycle)));
            // Each relic has its own shrine object in the world, so two ZNetViews carry the shrine
            // prefab.
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<ZNetView>().Count(v => v.GetZDO()?.GetPrefab() == RelicItems.ShrineHash));

            RelicConfig.EconomicProtectionSeconds.Value = 0f;                           // the admin shortens Vidarr's protection
            s.Wait(3f);
            var vidarr = relics.Single(r => r.key == "Vidarr");
            // With protection set to zero, three seconds are enough for Víðarr's relic to turn
            // Available.
            Assert.Equal(RelicLifecycle.Available, vidarr.Lifecycle);
            s.Move("Host", vidarr.spawnX, vidarr.spawnZ);
            Assert.False(s.PickUp("Host", "CW_Relic_Vidarr"));                          // still peaceful
            s.Command("Host", "enter_war");
            s.Command("Host", "join_war");
            Assert.True(s.PickUp("Host", "CW_Relic_Vidarr"));
            // Picking up sends a report, and until the server has it, the relic can't be worn; the
            // twelve-second wait lets it arrive.
            Assert.False(s.Equip("Host", "CW_Relic_Vidarr"));                           // its report has not reached the server yet
            s.Wait(12f);
            Assert.True(s.Equip("Host", "CW_Relic_Vidarr"));
            s.Wait(6f);
            // Worn, the relic is Equipped and Claimed, with holder id 1.
            Assert.Equal((RelicPlace.Equipped, RelicLifecycle.Claimed, 1L), (vidarr.Place, vidarr.Lifecycle, vidarr.holderId));

            var tree = s.Tree(vidarr.spawnX + 2f, vidarr.spawnZ, 1000f);
            s.Chop("Host", 100f);
            // Víðarr's bonus makes a 100 chop 125, so the tree's 1000 health falls to 875.
            Assert.Equal(875f, tree.GetComponent<ZNetView>().GetZDO().GetFloat("health", 0f));  // a quarter more axe damage against trees
            var shown = s.TakeShown();
            Assert.Contains("Host (centre): Eikthyr defeated! Ullr's Trinket and Víðarr's Trinket have been sent into the world.", shown);
            Assert.Contains("Host (centre): ODIN'S PROTECTION HAS FADED", shown);
            Assert.Contains("Host (centre): Peaceful players cannot carry relics. Join the war from the Roster page first.", shown);
            Assert.Contains("Host (centre): Odin does not recognise this Víðarr's Trinket yet. Give it a moment.", shown);
            Assert.Contains("Host (centre): HOST HAS CLAIMED VÍÐARR'S TRINKET", shown);
        }

        [Fact]
        public void ABossHitThatAClientSendsInAnotherPeersNameIsDropped()
        {
            using var s = Clan(0);
            var ann = s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            var boss = s.Creature("Eikthyr", 10f, 0f, 500f).GetComponent<ZNetView>().GetZDO();
            // The forged arguments name Eikthyr's ZDO and Ann's player id, with a "p" in front.
            var args = new ZPackage();
            args.Write(boss.m_uid);
            args.Write("p" + ann.PlayerId);
            var forged = new ZPackage();                                                // Ann's game names the host, who owns Eikthyr, as sender
            // The routed package: message id 1, then the host's uid as both sender and target, no
            // ZDO, the hash of the BossHit name, and the arguments.
            forged.Write(1L); forged.Write(s.Me.Uid); forged.Write(s.Me.Uid); forged.Write(ZDOID.None);
            forged.Write(Net.Rpc.BossHit.GetStableHashCode()); forged.Write(args);
            // It is handed to the host's router as if it came over Ann's peer, though it names the
            // host as sender.
            ZRoutedRpc.Get(s.Me.Uid).RPC_RoutedRPC(ann.NetPeer.m_rpc, new ZPackage(forged.GetArray()));
            s.Strike("Host", "Eikthyr", 100f);                                          // the host fights Eikthyr and fells him
            s.Strike("Host", "Eikthyr", 500f);
            s.Wait(5f);
            // Only the host's clan moves on to age 1. BEAR stays at age 0, so the forged hit
            // credited Ann's clan with nothing.
            Assert.Equal((1, 0), (ClanServer.Instance.Db.ByTag("WOLF").age, ClanServer.Instance.Db.ByTag("BEAR").age));
        }

        [Fact]
        public void AnAdminsRelicsLieAtHisFeetAndCarryAndWearLimitsHold()
        {
            using var s = Clan(0);
            s.Command("Host", "enter_war");
            s.Command("Host", "join_war");
            s.Join("Ann");
            // Refused, because Ann is no admin; the reply is checked at the end.
            s.Command("Ann", "relic_spawn", "Ullr");                                    // not an admin
            // An admin's relics are spawned at his feet, unprotected, so Host can pick them up at
            // once.
            foreach (var key in new[] { "Ullr", "Thor", "Tyr" }) s.Console("cw_relic " + key);
            s.Wait(2f);
            Assert.True(s.PickUp("Host", "CW_Relic_Ullr"));
            Assert.True(s.PickUp("Host", "CW_Relic_Thor"));
            // A third relic is refused while two are carried.
            Assert.False(s.PickUp("Host", "CW_Relic_Tyr"));                             // MaxCarriedRelicsPerPlayer = 2
            s.Wait(12f);
            // The wait after pickup lets both reports reach the server; only then can either be
            // worn.
            Assert.True(s.Equip("Host", "CW_Relic_Ullr"));
            Assert.True(s.Equip("Host", "CW_Relic_Thor"));                              // MaxEquippedRelicsPerPlayer = 1: Ullr comes off
            var worn = s.Me.Character.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => i.m_dropPrefab.name);
            // Only Thor is worn after both equips, so equipping the second took the first off.
            Assert.Equal(new[] { "CW_Relic_Thor" }, worn);
            var shown = s.TakeShown();
            Assert.Contains("Host: Ullr's Trinket lies at your feet, unprotected.", shown);
            Assert.Contains("Host (centre): You can carry only 2 relics at once.", shown);
            Assert.Contains("Ann: Only a server admin can spawn a relic.", shown);
        }
    
        [Fact]
        public void ASeasonStartsOnItsClockCountsRenownFromHeldRelicsAndEndsWithRecapAndRewards()
        {
            using var s = Clan(0);
            s.Command("Host", "enter_war");
            s.Command("Host", "join_war");
            ModConfig.RenownMinimumToPlace.Value = 5;                                  // one relic-hour places a clan
            // Before the start, the HUD counts down to season 1.
            Assert.Contains(s.Screen(), t => t.StartsWith("Clan Wars season 1 starts in: "));   // the countdown on the HUD
            var store = ClanServer.Instance.Db.Store;
            store.seasonStartsAt = ClanDatabase.Now();                                  // the season's clock reaches its start (the wall clock can't be moved)
            s.Wait(3f);
            // Three seconds after the start time is reached, season 1 is running and the HUD
            // counts down to its end.
            Assert.Contains("Clan Wars season 1 ends in: 6d 23h", s.Screen());

            s.Console("cw_relic Ullr");
            s.Wait(2f);
            Assert.True(s.PickUp("Host", "CW_Relic_Ullr"));
            s.Wait(12f);
            // 3700 seconds is just over an hour of holding Ullr, which the recap shows as 1h 1m.
            s.Pass(3700f, 5f);                                                          // an hour and more holding a military relic
            var clan = ClanServer.Instance.Db.ByTag("WOLF");
            // One relic-hour gives 5 renown, exactly the minimum set above, so the clan is placed.
            Assert.Equal(5, store.clanRenown.Single(r => r.clanId == clan.id).renown);
            // 5 renown at 3 Hacksilver a point gives 15.
            Assert.Equal(15, clan.hacksilver);                                          // renown mints Hacksilver for the store, 3 a point

            store.seasonEndsAt = ClanDatabase.Now();                                    // ... and its end
            s.Wait(20f);
            // After the end time is reached, the wait covers the recap and the rollover, and
            // season 2 runs.
            Assert.Equal((2, true), (store.seasonNumber, store.seasonRunning));
            // The clan's reward is 5 percent, the +5% and -5% named in its line below.
            Assert.Equal(5, store.seasonRewards.Single(r => r.clanId == clan.id).percent);
            Assert.Contains("Clan Wars season 2 ends in: 6d 23h", s.Screen());
            var shown = s.TakeShown();
            Assert.Contains("Host (centre): Clan Wars season 1 has begun", shown);
            Assert.Contains("Host: 1. [WOLF] Wolves · 5 renown", shown);
            Assert.Contains("Host: Your clan's season reward: +5% damage to creatures and -5% damage from creatures until the end of next season.", shown);
            Assert.Contains("Host: Most relic-hours: [WOLF] Wolves (1h 1m).", shown);
            Assert.Contains("Host (centre): Clan Wars season 2 has begun", shown);

            // A fresh boar, and no trinket is worn, so any bonus comes from the season reward
            // alone.
            var boar = s.Creature("Boar", 2f, 0f, 1000f);
            HitCreature(s, boar, 100f);
            // The reward makes a 100 hit 105, so 1000 becomes 895.
            Assert.Equal(895f, boar.GetHealth(), 2);                                     // the reward at work
        }
    
        [Fact]
        public void CoinsThatFindNoRoomWaitWithTheWarlordUntilAskedFor()
        {
            using var s = Clan(0);
            s.Give("Host", "TrophyBoar", 1);
            // The wait lets the personal path be dealt, so a deed asks for the boar trophy.
            s.Wait(6f);                                                                 // my path is dealt
            s.Move("Host", -4f, -4f);
            s.Command("Host", "deed_handin", "TrophyBoar");
            s.Give("Host", "Stone", 32 * 50);                                           // a full pack
            s.Command("Host", "deed_turnin");
            // The pack has no room, so the turn-in tells Host to make room, and the Coins stay
            // with the Warlord.
            Assert.Contains("Host (centre): Make room in your pack for your Coins.", s.TakeShown());
            // The 60 Coins are kept in the ledger for id 1, which is Host's here.
            Assert.Equal(60, ClanServer.Instance.Db.LedgerOf(1, false).coinsWaiting);
            var inventory = s.Me.Character.GetInventory();
            // Removing 50 of the first stack frees a slot for the Coins.
            inventory.RemoveItem(inventory.GetAllItems().First(), 50);                 // the player drops a stack
            s.Command("Host", "deed_coins");
            Assert.Contains("Host (centre): The Warlord pays you 60 Coins.", s.TakeShown());
            // Asking again pays all 60 and empties the ledger's waiting Coins.
            Assert.Equal((60, 0), (s.Count("Host", "Coins"), ClanServer.Instance.Db.LedgerOf(1, false).coinsWaiting));
        }

        [Fact]
        public void TheQuartermasterAndTheWarlordRefuseWhatTheRulesForbid()
        {
            using var s = Clan(20000);
            s.Join("Ann");
            s.Command("Host", "invite", "Ann");
            s.Command("Ann", "join", "WOLF");
            s.TakeShown();
            s.Command("Ann", "store_buy", "huntsman", "2", "20000");                    // a plain member
            // Slot 7 names no member of the clan.
            s.Command("Host", "store_buy", "huntsman", "7", "20000");                   // for no member of the clan
            // 19999 does not match the treasury of 20000, so the store is taken as changed and the
            // buy is refused.
            s.Command("Host", "store_buy", "huntsman", "2", "19999");                   // a treasury not as it is
            s.Command("Host", "store_buy", "banners", "1");
            // Banners are a one-time buy per clan, so the second is refused.
            s.Command("Host", "store_buy", "banners", "2");
            s.Command("Host", "store_buy", "crown", "1");
            s.Command("Ann", "workshop_buy", "piece_workbench_ext1", "0");
            // The forge upgrade belongs to a later age than the clan's first.
            s.Command("Host", "workshop_buy", "forge_ext1", "0");                       // a kit of a later age
            s.Command("Host", "deed_handin", "TrophyDeer");
            s.Move("Host", 40f, 0f);
            // 18500 matches the treasury after the banners, so only the distance from the
            // Quartermaster refuses this buy.
            s.Command("Host", "store_buy", "huntsman", "2", "18500");
            var shown = s.TakeShown();
            foreach (var line in new[]
            {
                "Ann: You must be an officer to buy from the clan store.",
                "Host: Choose a member of your clan for the trinket.",
                "Host: The store has changed since you looked; look again.",
                "Host: Host bought Clan banners for [WOLF] (1500 Hacksilver).",
                "Host: [WOLF] already has Clan banners.",
                "Host: The Quartermaster does not sell that.",
                "Ann: Only the leader and officers buy from the Workshop.",
                "Host: That kit is beyond your clan's age.",
                "Host: No open deed asks for that trophy.",
                "Host: Stand by the Viking Quartermaster to trade with him.",
            }) Assert.Contains(line, shown);
            // 20000 less the banners' 1500 gives 18500; none of the refused buys took anything.
            Assert.Equal(18500, ClanServer.Instance.Db.ByTag("WOLF").hacksilver);
        }
    }
}
