/*
 * Plays the clan game through the host Session and checks it from three views. These are the lines
 * shown to players, the host's ClanClient state, and the snapshots and state views each peer last
 * received, decoded with Wire. Do and Console empty the shown lines before and after one command,
 * so their result holds only what that command caused. Wolves founds the host's clan and brings
 * members in by invite and join. Two tests start sessions over a fresh temporary folder to see
 * what survives a restart, and one of them runs the economy release script through the dotnet
 * tool.
 */
using System.Collections.Generic;
using System.Linq;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Server;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // Clans, alliances, admin commands, joining and the state view, played through the host.
    public class ClanTests
    {
        static List<string> Do(Session s, string name, string verb, params string[] args)
        {
            // Taking the shown lines first drops anything left over from earlier steps.
            s.TakeShown();
            s.Command(name, verb, args);
            return s.TakeShown();
        }

        static List<string> Console(Session s, string line)
        {
            s.TakeShown();
            s.Console(line);
            return s.TakeShown();
        }

        // Host founds WOLF (colour 1, emblem 1); the named players join it by invitation.
        static void Wolves(Session s, params string[] members)
        {
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            foreach (var m in members) { s.Command("Host", "invite", m); s.Command(m, "join", "WOLF"); }
        }

        /// <summary>
        /// Decodes the last Sync message this peer received into a Snapshot.
        /// </summary>
        static Snapshot SnapshotOf(Session.Peer p) => Wire.ReadSnapshot(p.Last[Rpc.Sync]);

        [Fact]
        public void ClansAndDuelRecordsAreSavedWhenTheWorldEndsAndLoadedWhenItStartsAgain()
        {
            // A fresh folder for each run keeps saved worlds apart.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cw-test-" + System.Guid.NewGuid().ToString("N"));
            using (var first = Session.Start(folder))
            {
                first.Command("Host", "create", "WOLF", "1", "1", "Wolves");
                BattleTests.DuelWonByAnn(first, BattleTests.Arena(first));
                // End lets the world save before the session is disposed.
                first.End();
            }
            using var s = Session.Start(folder);
            s.Command("Host", "info");
            Assert.Contains(s.TakeShown(), l => l.Contains("[WOLF] Wolves"));
            // Ann, player 2, keeps one win in one battle from the duel.
            var ann = ClanServer.Instance.Db.Store.moshpitRecords.Single(r => r.playerId == 2L);
            Assert.Equal((1, 1), (ann.careerWins, ann.battles));
            Assert.NotEqual(2L, s.Join("Ketil").PlayerId);           // a new character, not Ann's, whose file holds her id
            Assert.Equal(2L, s.Join("Ann").PlayerId);
        }

        [Fact]
        public void AHandChangedDatabaseLatchesRecoveryUntilTheReleaseScriptSealsIt()
        {
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cw-test-" + System.Guid.NewGuid().ToString("N"));
            using (var first = Session.Start(folder)) first.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            // The clan database is a JSON file under BepInEx/ClanWars, named for the world.
            var file = System.IO.Path.Combine(folder, "BepInEx", "ClanWars", "Midgard.clans.json");
            // Raising hacksilver by hand changes the file without resealing it, so the next start
            // latches economic recovery.
            System.IO.File.WriteAllText(file, System.IO.File.ReadAllText(file).Replace("\"hacksilver\":0", "\"hacksilver\":5000"));
            using (var latched = Session.Start(folder)) Assert.True(ClanServer.Instance.Db.EconomicRecoveryRequired);

            // Without -Release, the script reports that the sha256 disagrees with the seal. With
            // -Release it reseals the file, and the next start no longer latches.
            Assert.Contains("Disagree: sha256 (seal ", Release(file));
            Release(file, "-Release");
            using var s = Session.Start(folder);
            Assert.False(ClanServer.Instance.Db.EconomicRecoveryRequired);
            // Commands work again: colour 3 is Amber.
            Assert.Contains("Host: [WOLF] now flies Amber.", Do(s, "Host", "colour", "3"));
        }

        // tools/economy_release.ps1 run on a database, as the README shows (PowerShell from the tool manifest).
        static string Release(string file, params string[] args)
        {
            // Climbs from the test binaries to the folder holding ClanWars.sln. If no folder up to
            // the root holds it, GetDirectoryName gives null and Path.Combine throws.
            var root = System.AppContext.BaseDirectory;
            while (!System.IO.File.Exists(System.IO.Path.Combine(root, "ClanWars.sln"))) root = System.IO.Path.GetDirectoryName(root);
            var run = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            // ArgumentList passes each argument whole, so a temporary path with spaces stays one
            // argument.
            foreach (var a in new[] { "tool", "run", "pwsh", "-NoProfile", "tools/economy_release.ps1", file }.Concat(args)) run.ArgumentList.Add(a);
            using var script = System.Diagnostics.Process.Start(run);
            // Reading all output before WaitForExit keeps the script from blocking on a full pipe.
            string output = script.StandardOutput.ReadToEnd();
            script.WaitForExit();
            Assert.Equal(0, script.ExitCode);
            return output;
        }

        [Fact]
        public void FoundingAClanTrimsTheTagAndListsIt()
        {
            using var s = StartTests.Start();
            // The tag " [wolf] " loses its spaces and brackets and is upper-cased to WOLF. The
            // name's words are joined with a space.
            var shown = Do(s, "Host", "create", " [wolf] ", "1", "1", "The", "Wolves");
            Assert.Contains("Host: Clan [WOLF] The Wolves founded.", shown);
            Assert.Contains("Host: [WOLF] The Wolves - 1 member", Do(s, "Host", "info"));
            Assert.Contains("Host: [WOLF] The Wolves - 1 member", Do(s, "Host", "list"));
        }

        [Fact]
        public void FoundingIsRefusedOnBadOrTakenTagsColoursAndWhenInAClan()
        {
            using var s = StartTests.Start();
            s.Join("Ann");
            Wolves(s);
            Assert.Contains("Ann: Enter a tag and a name on the Roster tab.", Do(s, "Ann", "create"));
            // W has 1 letter, WOLVES has 6 and W-1 has a hyphen, so each fails the 2-5
            // letters-or-digits rule.
            Assert.Contains("Ann: Tag must be 2-5 letters or digits.", Do(s, "Ann", "create", "W", "2", "2"));
            Assert.Contains("Ann: Tag must be 2-5 letters or digits.", Do(s, "Ann", "create", "WOLVES", "2", "2"));
            Assert.Contains("Ann: Tag must be 2-5 letters or digits.", Do(s, "Ann", "create", "W-1", "2", "2"));
            // The taken check ignores brackets and case, so [Wolf] matches WOLF.
            Assert.Contains("Ann: The tag [WOLF] is already taken.", Do(s, "Ann", "create", "[Wolf]", "2", "2"));
            Assert.Contains("Ann: Choose a clan colour on the Roster tab before founding.", Do(s, "Ann", "create", "BEAR"));
            Assert.Contains("Ann: Choose a clan emblem on the Roster tab before founding.", Do(s, "Ann", "create", "BEAR", "1"));
            // Colour 1 with emblem 1 is WOLF's pair and is refused. The next line shows that
            // another emblem in the same colour is allowed, and that with no name given the tag
            // becomes the name.
            Assert.Contains("Ann: [WOLF] already bears Fenrir in Oxblood.", Do(s, "Ann", "create", "BEAR", "1", "1"));
            Assert.Contains("Ann: Clan [BEAR] BEAR founded.", Do(s, "Ann", "create", "BEAR", "1", "2"));
            Assert.Contains("Ann: You are already in a clan. Leave it first from the Roster tab.", Do(s, "Ann", "create", "ELK", "3", "3"));
        }

        [Fact]
        public void InvitedPlayerJoinsAndEverySnapshotKnowsTheClanRankAndMembers()
        {
            using var s = StartTests.Start();
            var ann = s.Join("Ann");
            Wolves(s);
            var shown = Do(s, "Host", "invite", "Ann");
            Assert.Contains("Ann: [WOLF] Wolves has invited you.", shown);
            s.Wait(2.5f);                                       // the state is pushed on the server's beat
            // The invitation shows in Ann's state view, marked incoming.
            Assert.Contains(Wire.ReadState(ann.Last["state"]).invitations, i => i.tag == "WOLF" && i.incoming);
            shown = Do(s, "Ann", "join", "WOLF");
            Assert.Contains("Ann: You joined [WOLF] Wolves.", shown);
            Assert.Contains("Host: ANN joined the clan.", shown);
            // One promote raises Ann from member to officer.
            s.Command("Host", "promote", "Ann");

            var client = ClanClient.Instance;
            var wolf = client.ClanById(client.ClanIdOfTag("WOLF"));
            Assert.Equal(wolf.id, client.ClanIdOf(ann.PlayerId));
            Assert.Equal((int)ClanRank.Officer, wolf.members.Single(m => m.playerId == ann.PlayerId).rank);
            Assert.Equal(ClanRank.Leader, client.MyRank());
            var seen = SnapshotOf(ann).clans.Single(c => c.tag == "WOLF");
            // Members are listed in joining order, founder first.
            Assert.Equal(new[] { "Host", "Ann" }, seen.members.Select(m => m.name));
            Assert.Equal((int)ClanRank.Officer, seen.members[1].rank);
        }

        [Fact]
        public void DeclinedInvitationsAreSpentAndAFullClanTakesNobody()
        {
            using var s = StartTests.Start();
            s.Join("Ann"); s.Join("Bob");
            Wolves(s);
            s.Command("Host", "invite", "Ann");
            // A declined invitation is spent, so joining afterwards is refused.
            Assert.Contains("Ann: Declined the invitation from [WOLF].", Do(s, "Ann", "decline_invite", "WOLF"));
            Assert.Contains("Ann: You have not been invited to [WOLF].", Do(s, "Ann", "join", "WOLF"));
            // With a limit of 2, the host and Bob fill WOLF. Both Ann's join and a fresh invite to
            // her are then refused.
            ModConfig.MaxClanSize.Value = 2;
            s.Command("Host", "invite", "Ann");
            s.Command("Host", "invite", "Bob");
            s.Command("Bob", "join", "WOLF");
            Assert.Contains("Ann: Clan is full. Maximum clan roster size is 2 players.", Do(s, "Ann", "join", "WOLF"));
            Assert.Contains("Host: Your clan is full.", Do(s, "Host", "invite", "Ann"));
        }

        [Fact]
        public void RanksRuleKickPromoteDemoteLeaveAndDisband()
        {
            using var s = StartTests.Start();
            s.Join("Ann"); s.Join("Bob");
            Wolves(s, "Ann", "Bob");
            Assert.Contains("Ann: You must be the clan leader to change ranks.", Do(s, "Ann", "promote", "Bob"));
            var bob = s.Players["Bob"].PlayerId.ToString();     // the window names members by id, with the rank it shows
            // Promoting by id also sends the rank the window showed. Repeating it with that same
            // rank finds Bob already an officer, so nothing is done.
            Assert.Contains("Bob: BOB was promoted to officer.", Do(s, "Host", "promote", bob, "0"));
            Assert.Contains("Host: That member's rank has just changed. Nothing was done.", Do(s, "Host", "promote", bob, "0"));
            s.Command("Host", "demote", bob);
            s.Command("Host", "promote", "Ann");
            // Ann is an officer by now. She cannot kick the leader, but she can kick Bob, a
            // member.
            Assert.Contains("Ann: You cannot kick someone of equal or higher rank.", Do(s, "Ann", "kick", "Host"));
            Assert.Contains("Ann: Kicked Bob from [WOLF].", Do(s, "Ann", "kick", "Bob"));
            Assert.Null(ClanClient.Instance.ClanIdOf(s.Players["Bob"].PlayerId));
            // Bob's own snapshot still lists WOLF, now without him.
            Assert.DoesNotContain(SnapshotOf(s.Players["Bob"]).clans.Single().members, m => m.name == "Bob");
            Assert.Contains("Ann: You must be the clan leader to disband the clan.", Do(s, "Ann", "disband"));
            // The leader is refused leave while still leader.
            Assert.Contains("Host: Promote someone else to leader first, or disband the clan.", Do(s, "Host", "leave"));
            // Promoting an officer to leader hands the leadership over, after which the old leader
            // can be demoted and can leave.
            Assert.Contains("Host: ANN is now the leader of [WOLF].", Do(s, "Host", "promote", "Ann"));
            Assert.Contains("Ann: HOST was demoted to member.", Do(s, "Ann", "demote", "Host"));
            Assert.Contains("Ann: HOST left the clan.", Do(s, "Host", "leave"));
            Assert.Contains("Ann: Clan [WOLF] disbanded.", Do(s, "Ann", "disband"));
            // Once WOLF is disbanded, no clans are left.
            Assert.Contains("Host: No clans exist yet. Found one on the Roster tab.", Do(s, "Host", "list"));
        }

        [Fact]
        public void ColourAndEmblemChangeAndTakenPairsAreRefused()
        {
            using var s = StartTests.Start();
            s.Join("Ann");
            Wolves(s);
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            // Emblem 5 is Sleipnir and colour 2 is Ember.
            Assert.Contains("Host: [WOLF] now bears Sleipnir.", Do(s, "Host", "emblem", "5"));
            Assert.Contains("Host: [WOLF] now flies Ember.", Do(s, "Host", "colour", "2"));
            // BEAR bears emblem 2 in colour 2, so WOLF, now in colour 2, is refused emblem 2. Ann
            // is likewise refused WOLF's new pair. Only a full colour-and-emblem pair clashes.
            Assert.Contains("Host: [BEAR] already bears Sköll and Hati in Ember.", Do(s, "Host", "emblem", "2"));
            Assert.Contains("Ann: [WOLF] already bears Sleipnir in Ember.", Do(s, "Ann", "emblem", "5"));
            // WOLF keeps the emblem and colour it set.
            Assert.Equal(5, ClanClient.Instance.MyClan().emblemId);
            Assert.Equal(2, ClanClient.Instance.MyClan().colourId);
        }

        [Fact]
        public void EachPlayersMapShowsOnlyTheirOwnClan()
        {
            using var s = StartTests.Start();
            var ann = s.Join("Ann"); var bob = s.Join("Bob");
            Wolves(s, "Ann");
            // The host's position reaches Ann's map with height 0.
            s.Move("Host", 7f, 9f);
            s.Wait(2.5f);
            var annSees = ann.Map.Where(p => p.m_publicPosition).Select(p => p.m_name).ToList();
            Assert.Contains("HOST", annSees);
            Assert.Contains("ANN", annSees);
            Assert.DoesNotContain("BOB", annSees);
            Assert.Equal(new UnityEngine.Vector3(7f, 0f, 9f), ann.Map.Single(p => p.m_name == "HOST").m_position);
            // Bob is outside the clan and sees no one's position.
            Assert.DoesNotContain(bob.Map, p => p.m_publicPosition);
            // The host's own map lists its clanmates but not the host.
            Assert.Equal(new[] { "ANN" }, s.HostMap().Select(p => p.m_name));
            s.Command("Ann", "leave");                          // the list is sent again at once
            Assert.DoesNotContain(ann.Map, p => p.m_publicPosition);
            Assert.Empty(s.HostMap());
        }

        [Fact]
        public void AlliancesAreOfferedAcceptedRejectedWithdrawnAndBroken()
        {
            using var s = StartTests.Start();
            s.Join("Ann"); s.Join("Bob");
            Wolves(s);
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            s.Command("Bob", "create", "ELK", "3", "3", "Elks");
            Assert.Contains("Ann: [WOLF] Wolves offers an alliance. Your leader can accept it on the Diplomacy tab.", Do(s, "Host", "ally", "BEAR"));
            // Ann's offer back to WOLF accepts WOLF's standing offer and seals the alliance.
            Assert.Contains("Host: Alliance sealed with [BEAR]. Open a trade route on the Trade tab.", Do(s, "Ann", "ally", "WOLF"));
            // Player 1 is the host.
            Assert.Equal(Relation.Ally, ClanClient.Instance.RelationBetween(1, s.Players["Ann"].PlayerId));
            s.Command("Host", "ally", "ELK");
            Assert.Contains("Host: [ELK] rejected your alliance offer.", Do(s, "Bob", "ally_reject", "WOLF"));
            s.Command("Host", "ally", "ELK");
            Assert.Contains("Bob: [WOLF] withdrew its alliance offer.", Do(s, "Host", "ally_withdraw", "ELK"));
            // After WOLF withdrew, Bob's own offer stands as a new one.
            Assert.Contains("Bob: Alliance offered to [WOLF].", Do(s, "Bob", "ally", "WOLF"));
            Assert.Contains("Ann: [WOLF] has broken the alliance. Trade routes are closed.", Do(s, "Host", "unally", "BEAR"));
            // Breaking the alliance makes the two clans rivals.
            Assert.Equal(Relation.Rival, ClanClient.Instance.RelationBetween(1, s.Players["Ann"].PlayerId));
            Assert.Contains("Host: Allies: none", Do(s, "Host", "info"));
        }

        [Fact]
        public void AdminConsoleCommandsReachTheServer()
        {
            using var s = StartTests.Start();
            s.Join("Ann");
            Wolves(s);
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            // With no tag given, the grant goes to the admin's own clan.
            Assert.Contains("Host: An admin gave your clan 50 Hacksilver (50 in all).", Console(s, "cw_hacksilver 50"));
            Assert.Contains("Ann: An admin gave your clan 30 Hacksilver (30 in all).", Console(s, "cw_hacksilver 30 bear"));
            // Taking 45 from BEAR's 30 takes only the 30 there is, leaving 0.
            Assert.Contains("Ann: An admin took 30 Hacksilver from your clan (0 left).", Console(s, "cw_hacksilver -45 [BEAR]"));
            Assert.Contains("Host: ANN is pardoned.", Console(s, "cw_pardon Ann"));
            s.Move("Host", 30f, 40f);
            // The relic spawns where the host stands, at (30, 40).
            Assert.Contains("Host: Thor's Trinket lies at your feet, unprotected.", Console(s, "cw_relic Thor"));
            Assert.Contains(ClanServer.Instance.Db.Store.relics, r => r.key == "Thor" && r.spawnX == 30f && r.spawnZ == 40f);
            Assert.Contains("Host: Discord is not switched on for this server.", Console(s, "cw_discord"));
        }

        [Fact]
        public void AdminCommandsWithoutArgumentsShowUsageAndNonAdminsAreRefused()
        {
            using var s = StartTests.Start();
            s.Join("Ann");
            Assert.Contains("Host (console): Usage: cw_hacksilver [amount] [clan tag]. Without a tag it goes to your own clan.", Console(s, "cw_hacksilver"));
            Assert.Contains(Console(s, "cw_pardon"), l => l.StartsWith("Host (console): Usage: cw_pardon [character name or number]."));
            Assert.Contains(Console(s, "cw_relic"), l => l.StartsWith("Host (console): Usage: cw_relic [relic]. Relics: Ullr, Loki"));
            // Given an amount but no tag, a host with no clan is refused.
            Assert.Contains("Host: You are not in a clan: name one, cw_hacksilver [amount] [clan tag].", Console(s, "cw_hacksilver 5"));
            Assert.Contains("Ann: Only a server admin can give Hacksilver.", Do(s, "Ann", "hacksilver_grant", "100"));
            Assert.Contains("Ann: Only a server admin can pardon a character.", Do(s, "Ann", "pardon", "Host"));
            Assert.Contains("Ann: Only a server admin can spawn a relic.", Do(s, "Ann", "relic_spawn", "Thor"));
            ZNet.instance.AddAdmin("player-2");                 // Ann's platform id on the admin list
            // Ann founds a clan so that the grant has somewhere to go.
            s.Command("Ann", "create", "BEAR", "2", "2");
            Assert.Contains("Ann: An admin gave your clan 100 Hacksilver (100 in all).", Do(s, "Ann", "hacksilver_grant", "100"));
        }

        [Fact]
        public void APlayerOfAnotherVersionIsRefusedAndToldWhy()
        {
            using var s = StartTests.Start();
            // The server's 1.2.3 differs from this client's 1.0.0, so Ann is refused and her peer
            // never becomes ready.
            s.ClientVersion = "1.0.0";
            var ann = s.Join("Ann");
            Assert.Equal("This server runs Clan Wars 1.2.3 and you have 1.0.0. Install the same version to join.", ann.Refused);
            Assert.False(ann.NetPeer.IsReady());
            Assert.Contains("Ann: This server runs Clan Wars 1.2.3 and you have 1.0.0. Install the same version to join.", s.TakeShown());
        }

        [Fact]
        public void ANewCharacterCarryingItemsIsRefusedWhileFreshCharactersAreRequired()
        {
            using var s = StartTests.Start();
            // Cat carries the 10 stone before first joining.
            s.Carry("Cat", "Stone", 10);
            var cat = s.Join("Cat");
            Assert.Equal("This server only accepts fresh characters, and Cat carries 10 items beyond the starting kit. Create a new character to join Clan Wars.", cat.Refused);
            Assert.Contains("Cat: " + cat.Refused, s.TakeShown());
            Assert.DoesNotContain(ClanServer.Instance.Db.Store.characters, c => c.name == "Cat");
            ModConfig.FreshCharactersRequired.Value = false;
            // Cat must leave before joining again with the setting off.
            s.Leave("Cat");
            Assert.Null(s.Join("Cat").Refused);
        }

        [Fact]
        public void CharReportsAreRecordedAndHoldAReturningCharacterToThem()
        {
            using var s = StartTests.Start();
            s.Give("Host", "Wood", 5);
            s.Wait(3);                                          // the host's game reports its character itself
            // The host's report records its 5 wood in this form.
            Assert.Equal(new[] { "i:Wood|1|5" }, ClanServer.Instance.Db.Store.characters.Single(c => c.playerId == 1).report);
            var ann = s.Join("Ann");
            // A char command replaces Ann's recorded report.
            s.Command("Ann", "char", "i:Wood|1|20");
            Assert.Equal(new[] { "i:Wood|1|20" }, ClanServer.Instance.Db.Store.characters.Single(c => c.playerId == ann.PlayerId).report);
            s.Leave("Ann");
            s.Carry("Ann", "Wood", 40);                         // within the tolerance of 20
            Assert.Null(s.Join("Ann").Refused);
            s.Leave("Ann");
            s.Carry("Ann", "Wood", 61);
            // With 61 wood Ann is refused, and the message names 21 as gained.
            Assert.Equal("Ann has gained 21 more materials and food away from this server. Only what a character earns here may come here.", s.Join("Ann").Refused);
        }

        [Fact]
        public void GearGainedAwayIsRefusedUntilAnAdminPardonsTheCharacter()
        {
            using var s = StartTests.Start();
            s.Join("Ann");
            s.Leave("Ann");
            // A single hammer is refused outright, with no tolerance shown for gear.
            s.Carry("Ann", "Hammer", 1);
            Assert.Equal("Ann has gained Hammer (quality 1) away from this server. Only what a character earns here may come here.", s.Join("Ann").Refused);
            s.Leave("Ann");
            Assert.Contains("Host: ANN is pardoned.", Console(s, "cw_pardon Ann"));
            Assert.Null(s.Join("Ann").Refused);
            // After the pardon, the report records the hammer she came back with.
            Assert.Equal(new[] { "i:Hammer|1|1" }, ClanServer.Instance.Db.Store.characters.Single(c => c.name == "Ann").report);
        }

        [Fact]
        public void UiRefreshAnswersWithTheStateView()
        {
            using var s = StartTests.Start();
            var ann = s.Join("Ann");
            Wolves(s, "Ann");
            // Removing the last state makes the check below read the one this refresh sends.
            ann.Last.Remove("state");
            Assert.Contains("Ann: (state)", Do(s, "Ann", "ui_refresh"));
            var view = Wire.ReadState(ann.Last["state"]);
            Assert.Equal(ClanClient.Instance.ClanIdOfTag("WOLF"), view.clanId);
            Assert.Equal((int)ClanRank.Member, view.myRank);
            // The host's refresh updates its own ClanClient state, where it is leader.
            s.Command("Host", "ui_refresh");
            Assert.Equal(view.clanId, ClanClient.Instance.State.clanId);
            Assert.Equal((int)ClanRank.Leader, ClanClient.Instance.State.myRank);
        }
    }
}
