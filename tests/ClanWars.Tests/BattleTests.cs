/*
 * Drives whole games through the host Session. Each test starts a session, moves and commands
 * players, lands blows, waits and presses window buttons, then checks three things: the lines
 * players were shown, the client's ClanClient state and the server's ClanServer store. Arena and
 * TwoClansWithTables build the two starting worlds, and each ends by taking the shown lines, so a
 * test's own checks start after setup. DuelBegun and DuelWonByAnn replay a duel's steps in order,
 * and ClanTests also uses DuelWonByAnn to leave a duel record for its save-and-load check. Here
 * the host has player id 1 and Ann has 2.
 */
using System.Linq;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Server;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // Moshpits, duels, honours, the moshpit portal and clan battles, as players meet them through the host.
    public class BattleTests
    {
        // A world of Plains with its moshpits laid out, Ann joined, and both players credited for Moder at the first pit.
        static (Session s, string pit) Arena()
        {
            // The tuple hands the session back for the caller to dispose. A deconstruction cannot
            // be a using declaration, so each test that calls this follows it with using var _.
            var s = StartTests.Start();
            return (s, Arena(s));
        }

        internal static string Arena(Session s)
        {
            // The layout test waits these same 20 s in the Plains before it finds the pits.
            s.Biome("Plains");
            s.Wait(20f);
            // Ann must join before Moder falls. Bob, who joins later in the decline test, is
            // refused a moshpit fight for not being there.
            s.Join("Ann");
            s.ModerFalls(0f, 0f);
            // The pit string returned here is what battle_challenge names.
            string pit = s.ToMoshpit("Host", 1);
            s.ToMoshpit("Ann", 1, 5f);
            // Drops the setup's lines so the tests read only their own.
            s.TakeShown();
            return pit;
        }

        // Ann challenges the host at the pit, the host accepts and both commence.
        static void DuelBegun(Session s, string pit)
        {
            // The last argument is the challenged player's id. 1 is the host, and when Ann names
            // 2, herself, the battle book test shows she is refused.
            s.Command("Ann", "battle_challenge", pit, "1");
            // The wait lets the new challenge reach the client state, where Single needs exactly
            // one battle.
            s.Wait(3f);
            var battle = ClanClient.Instance.State.battles.Single();
            s.Command("Host", "battle_accept", battle.id);
            s.Command("Ann", "battle_commence", battle.id);
            s.Command("Host", "battle_commence", battle.id);
        }

        // A duel begun, and Ann's blow fells the host: Ann wins.
        internal static void DuelWonByAnn(Session s, string pit)
        {
            DuelBegun(s, pit);
            // A 10000 blow is far beyond any health, so the host falls at once.
            s.Blow("Ann", "Host", 10000f);
            s.Wait(2f);
        }

        [Fact]
        public void ServerLaysOutTheMoshpitsOnThePlainsAndListsThemInTheSnapshot()
        {
            using var s = StartTests.Start();
            s.Biome("Plains");
            s.Wait(20f);
            // The nested Assert.All measures each ordered pair, so every pair is checked twice.
            // The distance is the plain x-z distance against the configured minimum.
            var pits = ClanClient.Instance.AllMoshpits();
            Assert.Equal(ModConfig.MoshpitCount.Value, pits.Count);
            Assert.All(pits, a => Assert.All(pits.Where(b => b != a), b =>
                Assert.True(UnityEngine.Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)) >= ModConfig.MoshpitMinimumDistance.Value)));
        }

        [Fact]
        public void DuelIsChallengedAcceptedCommencedAndWonWhenTheLoserFalls()
        {
            var (s, pit) = Arena();
            using var _ = s;
            DuelBegun(s, pit);
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.StartsWith("Host") && l.Contains("ANN challenges you to battle"));
            Assert.Contains("Ann: HOST accepts your challenge!", shown);
            Assert.Contains(shown, l => l.StartsWith("Host") && l.Contains("The battle begins!"));
            // Once both have commenced, PvP is on for the host's character.
            Assert.True(s.Me.Character.IsPVPEnabled());

            s.Blow("Ann", "Host", 10000f);
            s.Wait(2f);
            shown = s.TakeShown();
            // The host falls in the duel yet is not dead, so a duel ends in defeat rather than
            // death.
            Assert.False(s.Me.Character.IsDead());
            var log = ClanServer.Instance.Db.Store.battleLog.Last();
            Assert.Equal((int)BattleOutcome.Won, log.outcome);
            // 2 is Ann's player id.
            Assert.Equal(2L, log.winnerId);
            Assert.Contains("Ann: Victory over HOST!", shown);
            Assert.Contains("Host (centre): Defeated by ANN", shown);
        }

        [Fact]
        public void BattleBookRefusesASecondChallengeAndAnUnansweredOneLapses()
        {
            var (s, pit) = Arena();
            using var _ = s;
            // Ann names herself (id 2) and is refused. Her next challenge, to the host, stands.
            // The host's challenge back to Ann is then refused, since the pair already has one.
            s.Command("Ann", "battle_challenge", pit, "2");
            s.Command("Ann", "battle_challenge", pit, "1");
            s.Command("Host", "battle_challenge", pit, "2");
            var shown = s.TakeShown();
            Assert.Contains("Ann: You cannot challenge yourself.", shown);
            Assert.Contains("Host: There is already a challenge between you and ANN.", shown);

            // The challenge's answer window (wall-clock seconds) has passed.
            ClanServer.Instance.Db.Store.battles.Single().createdAt -= 3600;
            // The wait lets the server drop the lapsed challenge from battles and log it as
            // Unanswered.
            s.Wait(2f);
            shown = s.TakeShown();
            Assert.Empty(ClanServer.Instance.Db.Store.battles);
            Assert.Equal((int)BattleOutcome.Unanswered, ClanServer.Instance.Db.Store.battleLog.Single().outcome);
            Assert.Contains(shown, l => l.StartsWith("Ann") && l.Contains("Your challenge went unanswered"));
        }

        [Fact]
        public void DuelIsDeclinedRefusedAwayFromThePitAndCalledOff()
        {
            var (s, pit) = Arena();
            using var _ = s;
            s.Join("Bob");                               // not there when Moder fell
            // Player 3 is Bob. His refusal leaves only the challenge to the host, which Single
            // reads next.
            s.Command("Ann", "battle_challenge", pit, "3");
            s.Command("Ann", "battle_challenge", pit, "1");
            string first = ClanServer.Instance.Db.Store.battles.Single().id;
            // Ann, the challenger, is refused when she tries to decline. The host's decline then
            // ends the challenge.
            s.Command("Ann", "battle_decline", first);
            s.Command("Host", "battle_decline", first);
            var shown = s.TakeShown();
            Assert.Contains("Ann: BOB was not there when Moder fell, so they cannot enter a moshpit to fight.", shown);
            Assert.Contains("Ann: Only the challenged player can decline.", shown);
            Assert.Contains("Host: You declined ANN's challenge.", shown);
            Assert.Contains("Ann: HOST declines your challenge", shown);

            s.Command("Ann", "battle_challenge", pit, "1");
            string second = ClanServer.Instance.Db.Store.battles.Single().id;
            s.Command("Host", "battle_accept", second);
            // The host has already accepted, then steps 30 m east, past the 25 m the refusal
            // names, so commence fails.
            s.Move("Host", s.Me.Character.transform.position.x + 30f, s.Me.Character.transform.position.z);
            s.Command("Host", "battle_commence", second);
            // Calling off an accepted battle is allowed and is logged as Cancelled.
            s.Command("Host", "battle_cancel", second);
            shown = s.TakeShown();
            Assert.Contains("Host: Stand within 25 m of the Vegvisir at Moshpit 1 to commence.", shown);
            Assert.Contains("Host: You called off your battle with ANN.", shown);
            Assert.Contains("Ann: Your battle is called off", shown);
            // Only the declined and the called-off battles are logged, in that order. The refused
            // challenges leave no entry.
            Assert.Equal(new[] { (int)BattleOutcome.Declined, (int)BattleOutcome.Cancelled }, ClanServer.Instance.Db.Store.battleLog.Select(e => e.outcome));
        }

        [Fact]
        public void AWinEarnsTheMilestoneShownInTheHallAndItsRewards()
        {
            var (s, pit) = Arena();
            using var _ = s;
            // Setting the bound PitFighterWins value to 1 lets a single win earn the title. The 10
            // is only the default for a fresh bind.
            s.Plugins[0].Config.Bind("MoshpitMilestones", "PitFighterWins", 10).Value = 1;
            // The roles swap here: the host challenges Ann (id 2) and fells her.
            s.Command("Host", "battle_challenge", pit, "2");
            s.Wait(3f);
            string id = ClanServer.Instance.Db.Store.battles.Single().id;
            s.Command("Ann", "battle_accept", id);
            s.Command("Ann", "battle_commence", id);
            s.Command("Host", "battle_commence", id);
            s.Blow("Host", "Ann", 10000f);
            // The longer wait leaves time for the title and reward lines to be shown.
            s.Wait(8f);
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.StartsWith("Ann") && l.Contains("HOST has earned the title Pit Fighter!"));
            Assert.Contains("Ann: +5% wood yield", shown);

            s.Command("Host", "hall_watch");
            var hall = ClanClient.Instance.State;
            Assert.Contains("pit_fighter", hall.honours.milestones);
            Assert.Equal(1, hall.honours.careerWins);
            // The winner comes first on the leaderboard. Names are compared upper-cased.
            Assert.Equal(new[] { "HOST", "ANN" }, hall.leaderboard.Select(r => r.name.ToUpperInvariant()));
            // Player 1, the host, has the +5% wood yield as 0.05 and 0.03 stamina regeneration in
            // combat. Ann, player 2, gained no yield.
            Assert.Equal(0.05f, MoshpitHonours.Total(1, HonourBuff.WoodYield), 3);
            Assert.Equal(0.03f, MoshpitHonours.Combat(s.Me.Character, HonourBuff.StaminaRegen), 3);
            Assert.Equal(0f, MoshpitHonours.Total(2, HonourBuff.WoodYield));
        }
        [Fact]
        public void ACreditedClanBuildsTheMoshpitPortalAndTravelsThroughItToAMoshpitAndBackHome()
        {
            using var s = StartTests.Start();
            // The hammer's build pieces show whether the portal piece is offered.
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Move("Host", 300f, 0f);                   // away from the spawn
            s.Place("Host", "ClanWard", 300f, 0f);
            s.Wait(6f);
            Assert.DoesNotContain(hammer.m_pieces, p => p.name == "ClanWars_MoshpitPortal");
            // Until the clan is credited for Moder, the portal is absent from the list and Place
            // gives null.
            Assert.Null(s.Place("Host", "ClanWars_MoshpitPortal", 305f, 5f));
            // Moder falling at the clan's ward adds the portal piece to the hammer.
            s.ModerFalls(300f, 0f);
            Assert.Contains(hammer.m_pieces, p => p.name == "ClanWars_MoshpitPortal");
            Assert.NotNull(s.Place("Host", "ClanWars_MoshpitPortal", 305f, 5f));
            s.Biome("Plains");
            s.Wait(35f);                                 // the state, with the clan's portal, is pushed in full every 30 s

            // The host stands 2 m from the portal placed at (305, 5).
            s.Move("Host", 305f, 3f);
            Assert.True(s.Use());
            Assert.Contains("MOSHPIT PORTAL", s.Screen());
            Assert.True(s.Press("Moshpit 1"));
            Assert.True(s.Press("Travel"));
            s.Wait(3f);
            var pit = ClanClient.Instance.State.moshpits[0];
            // Subtracting the y part of the position drops the height, so only the x-z distance to
            // the first pit is measured, and it must be under 60 m.
            Assert.True(UnityEngine.Vector3.Distance(new UnityEngine.Vector3(pit.x, 0f, pit.z), s.Me.Character.transform.position - UnityEngine.Vector3.up * s.Me.Character.transform.position.y) < 60f);

            s.TakeShown();
            Assert.True(s.Use());                        // the arena's own gate, in the moshpit's portal room
            Assert.True(s.Scroll("MoshpitTravel", 4));   // home is below the other pits
            // If the home row is missing, the failure message lists the screen's lines.
            Assert.True(s.Press("WOLF Ward 1"), string.Join(" | ", s.Screen()));   // home: the clan's portal
            Assert.True(s.Press("Travel"));
            s.Wait(3f);
            // This check keeps the height: the player must land within 4 m of the portal's spot at
            // height 0.
            Assert.True(UnityEngine.Vector3.Distance(new UnityEngine.Vector3(305f, 0f, 5f), s.Me.Character.transform.position) < 4f);
        }
        [Fact]
        public void ClanBattleIsArrangedAtTheTableFoughtAndTheWinnerTakesTheWagers()
        {
            using var s = TwoClansWithTables();
            s.Look();
            s.Key(UnityEngine.KeyCode.F4);
            // The host's button run ends with a wager amount of 20 and Confirm. Each Press must
            // succeed, and the button's name is the failure message.
            foreach (var button in new[] { "Select", "Next", "Next", "20", "Set amount", "Confirm" }) Assert.True(s.Press(button), button);
            var shown = s.TakeShown();
            Assert.Contains("Host: Your challenge is sent, with your wager.", shown);
            Assert.Contains("Ann: [WOLF] challenges your clan to battle. Answer at your cartography table.", shown);
            // All 20 wood given in setup has gone into the wager.
            Assert.Equal(0, s.Me.Character.GetInventory().CountItems("$item_wood"));

            // Ann founded BEAR, so she answers the challenge from her own table.
            s.OpenTableAs("Ann");
            s.AnswerAs("Ann");
            s.Wait(3f);
            Assert.Contains(s.Screen(), l => l.StartsWith("[BEAR] answers your challenge."));
            // The host takes the answer. Then both commence, the host by button and Ann by
            // command.
            Assert.True(s.Press("Take it"));
            s.Wait(3f);
            Assert.True(s.Press("Commence"));
            s.Command("Ann", "clanbattle_commence");
            // Live picks the battle in play out of the store.
            var battle = ClanServer.Instance.Db.Store.clanBattles.Single(b => b.Live);
            Assert.Equal(ClanBattleState.Fighting, battle.State);
            Assert.Contains(s.TakeShown(), l => l == "Ann: [WOLF] MEETS [BEAR] IN BATTLE");
            // Commencing moved the host to its side: its x is within spawnRadius + 1 of the
            // challenger's spawn.
            Assert.True(UnityEngine.Mathf.Abs(s.Me.Character.transform.position.x - battle.challengerSpawnX) < battle.spawnRadius + 1f);

            // At fieldX + 1.2 × fieldRadius, Ann stands a fifth of a radius past the field's
            // radius. The test expects arrivalDeadline to stay 0 here.
            s.Move("Ann", battle.fieldX + battle.fieldRadius * 1.2f, battle.fieldZ);  // short of the edge while both arrive
            s.Wait(2f);
            Assert.Equal(0L, battle.arrivalDeadline);
            s.Move("Ann", battle.challengedSpawnX, battle.challengedSpawnZ);  // her client takes her to her side
            s.Wait(4f);
            s.Move("Host", battle.fieldX - 2f, battle.fieldZ);                // both walk out from their spawns
            s.Move("Ann", battle.fieldX + 2f, battle.fieldZ);
            s.Wait(3f);
            // Ann's blow inside the field is announced, and the host is again expected to stay
            // alive.
            s.Blow("Ann", "Host", 10000f);
            s.Wait(2f);
            Assert.False(s.Me.Character.IsDead());
            Assert.Contains("Ann: ANN struck down HOST.", s.TakeShown());
            battle.endsAt = ClanDatabase.Now() - 1;                           // the fight's time (wall-clock seconds) has run out
            // The first check after endsAt has passed ends the battle, and BEAR is declared the
            // winner.
            s.Wait(3f);
            shown = s.TakeShown();
            Assert.Contains("Ann: [BEAR] WINS THE BATTLE", shown);
            Assert.Contains("Host: Your clan lost the battle, and its wager with it.", shown);
            // Player 2 is Ann, so this is BEAR. Its wager account holds exactly one return, the
            // host's 20 wood.
            var bear = ClanServer.Instance.Db.ByPlayer(2);
            Assert.Equal("Wood x20", string.Join(",", ClanServer.Instance.Db.Store.wagers.Account(bear.id).returns.Select(i => i.prefab + " x" + i.amount)));
        }

        [Fact]
        public void AWithdrawnChallengesWagerIsClaimedAtTheChestAndACalledOffBattleEnds()
        {
            using var s = TwoClansWithTables();
            // With no table open, Ann's withdraw is refused with a pointer to the cartography
            // table.
            s.Command("Ann", "clanbattle_withdraw");
            Assert.Contains("Ann: Use a cartography table on your clan's land to arrange clan battles.", s.TakeShown());
            s.Look();
            s.Key(UnityEngine.KeyCode.F4);
            foreach (var button in new[] { "Select", "Next", "Next", "20", "Set amount", "Confirm" }) Assert.True(s.Press(button), button);
            s.OpenTableAs("Ann");
            // Ann's clan is the challenged one, so she has no challenge to withdraw and no answer
            // to accept. The host then withdraws with the button.
            s.Command("Ann", "clanbattle_withdraw");
            s.Command("Ann", "clanbattle_confirm", "accept");
            Assert.True(s.Press("Withdraw"));
            var shown = s.TakeShown();
            Assert.Contains("Ann: Your clan has no challenge out to withdraw.", shown);
            Assert.Contains("Ann: No clan has answered your challenge.", shown);
            Assert.Contains("Host: Your challenge to [BEAR] is withdrawn.", shown);
            Assert.Contains("Ann: [WOLF] withdrew their challenge.", shown);
            var store = ClanServer.Instance.Db.Store;
            Assert.Empty(store.clanBattles);
            // Withdrawing removes the battle and books the host's 20 wood as returns for its clan
            // to claim.
            Assert.Equal(20, store.wagers.Account(ClanServer.Instance.Db.ByPlayer(1).id).returns.Sum(i => i.amount));
            s.Wait(3f);
            // The returns are taken out at the wager chest, reached with Collect. Afterwards the
            // inventory holds the 20 wood and the returns are empty.
            Assert.True(s.Press("Collect"));
            Assert.True(s.Press("20"));
            Assert.True(s.Press("Withdraw"));            // the wager chest: the winnings row, its amount taken out
            s.Wait(3f);
            Assert.Equal(20, s.Me.Character.GetInventory().CountItems("$item_wood"));
            Assert.Empty(store.wagers.Account(ClanServer.Instance.Db.ByPlayer(1).id).returns);
            Assert.True(s.Press("Back"));

            // This second challenge skips the amount steps, so no wager is staked.
            foreach (var button in new[] { "Select", "Next", "Next", "Confirm" }) Assert.True(s.Press(button), button);
            s.OpenTableAs("Ann");
            s.AnswerAs("Ann");
            s.Wait(3f);
            Assert.True(s.Press("Take it"));
            string id = store.clanBattles.Single().id;
            s.OpenTableAs("Ann");
            // Ann calls off the taken battle from her table, and it is logged as Cancelled.
            s.Command("Ann", "clanbattle_cancel", id);
            shown = s.TakeShown();
            Assert.Contains(shown, l => l.StartsWith("Ann") && l.Contains("[BEAR]") && l.Contains("off"));
            Assert.Empty(store.clanBattles);
            Assert.Equal((int)ClanBattleOutcome.Cancelled, store.clanBattleLog.Last().outcome);
        }

        // Host's clan WOLF and Ann's clan BEAR, each with a ward and a cartography table on its land; the host at its table
        // with 20 wood.
        static Session TwoClansWithTables()
        {
            // WOLF's ward stands at (200, 0) and BEAR's at (500, 500). Each table stands 3 m from
            // its ward.
            var s = StartTests.Start();
            s.Join("Ann");
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            s.Move("Host", 200f, 3f);
            s.Place("Host", "ClanWard", 200f, 0f);
            s.Move("Ann", 500f, 500f);
            s.Place("Ann", "ClanWard", 500f, 500f);
            s.Wait(6f);
            s.Built("Ann", "piece_cartographytable", 503f, 500f);
            s.Place("Host", "piece_cartographytable", 203f, 3f);
            // The host ends 2 m from its table at (203, 3).
            s.Move("Host", 203f, 1f);
            // The battle tests stake this 20 wood as the wager.
            s.Give("Host", "Wood", 20);
            s.Wait(35f);                                 // the tables are seen, and the state pushed in full
            s.TakeShown();
            return s;
        }
    }
}
