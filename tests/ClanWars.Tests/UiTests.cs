/*
 * Drives the Clan Wars interface through a Session, as the host's own player would use it. Each
 * test starts a session with StartTests.Start, or on a server without the mod, and disposes it
 * through using. It then sends keys, presses buttons by their labels, types into fields, runs chat
 * commands as named players, moves them, places pieces and waits game seconds. Assertions read the
 * texts now on screen through Screen and the messages gathered through TakeShown. Game.m_noMap and
 * the game's language are shared static state, so tests that change them restore them in finally
 * blocks.
 */
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ClanWars.Tests
{
    // The clan window, the war map, the HUDs and pickers, and the languages, as the host's player sees them.
    public class UiTests
    {
        // A placed Ward claims its land at the server's next scan of the Wards.
        const float WardScan = 6f;

        [Fact]
        public void HotkeyOpensTheClanWindowWhoseRosterButtonsFoundAClan()
        {
            // The window starts closed: the first F6 opens it, and the F6 at the end of the test
            // closes it again.
            using var s = StartTests.Start();
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Roster"));                 // the window opens on the page it was left on
            Assert.Contains("No clan has been founded yet.", s.Screen());

            // Founding as the page offers it: tag, name, a colour and an emblem, then Found clan.
            Assert.True(s.Type("Tag", "WOLF"));
            Assert.True(s.Type("Name", "Wolves"));
            Assert.True(s.Press("no colour"));
            Assert.True(s.Press("Moss"));
            Assert.True(s.Press("Emblem"));
            Assert.True(s.Press("fenrir"));                 // a crest, pressed by its name
            Assert.True(s.Press("Found clan"));
            Assert.Contains("Host: Clan [WOLF] Wolves founded.", s.TakeShown());
            var screen = s.Screen();
            Assert.Contains(screen, t => t.StartsWith("[WOLF]") && t.EndsWith("Wolves"));
            // Where keeps the screen's order, so this checks that the colour, the host marked as
            // you and the Leader rank each appear once, in this order.
            Assert.Equal(new[] { "Moss", "HOST  (you)", "Leader" }, screen.Where(t => t == "Moss" || t == "HOST  (you)" || t == "Leader"));

            // Ann joins only after the clan exists, so she is online and clanless when the invite
            // list is drawn.
            s.Join("Ann");
            Assert.True(s.Press("Invite"));
            Assert.Contains("ONLINE AND CLANLESS", s.Screen());
            Assert.True(s.Press("Invite", 1));              // the one beside Ann (the first invites the typed name)
            Assert.Contains("Ann: [WOLF] Wolves has invited you.", s.TakeShown());

            // Closing the window removes its heading from the screen texts.
            s.Key(KeyCode.F6);
            Assert.DoesNotContain("Clan Roster", s.Screen());
        }

        [Fact]
        public void InventoryClanButtonOpensTheWindowAndThePvpSwitchGivesWayToTheHall()
        {
            using var s = StartTests.Start();
            s.OpenInventory();
            var screen = s.Screen();
            // With the mod on the server, the inventory offers the Hall of Champions where the PvP
            // switch would be; the plain-server test at the end checks the reverse.
            Assert.DoesNotContain("PvP", screen);
            Assert.Contains("Hall of Champions", screen);
            Assert.True(s.Press("Open Clan UI"));
            Assert.True(s.Press("Roster"));
            screen = s.Screen();
            Assert.Contains("Found clan", screen);
            // Once the clan window is open, the inventory's button is no longer among the screen
            // texts.
            Assert.DoesNotContain("Open Clan UI", screen);
        }

        [Fact]
        public void DiplomacyButtonsOfferAndAcceptAnAlliance()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "3", "Bears");
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Diplomacy"));
            Assert.Contains("No allies yet.", s.Screen());
            // Emptying the shown messages here means the next TakeShown holds only what the offer
            // produces.
            s.TakeShown();
            Assert.True(s.Press("Offer alliance"));
            // The offer appears in Ann's messages only after a few game seconds have passed.
            s.Wait(3);
            Assert.Contains("Ann: [WOLF] Wolves offers an alliance. Your leader can accept it on the Diplomacy tab.", s.TakeShown());
            Assert.Contains("awaiting their answer", s.Screen());
            // Ann accepts by chat command, so both clans have now offered. The page then lists the
            // ally with a Break button and no trade route yet.
            s.Command("Ann", "ally", "WOLF");
            s.Wait(3);
            var screen = s.Screen();
            Assert.Contains("no trade route", screen);
            Assert.Contains("Break", screen);
        }

        [Fact]
        public void TradeComposerBuildsAnOfferFromBothTradePosts()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "3", "Bears");
            // Each clan offers to the other, which the Diplomacy test shows is how an alliance
            // forms; the route opened below is with this ally.
            s.Command("Host", "ally", "BEAR");
            s.Command("Ann", "ally", "WOLF");
            s.Move("Host", 1000, 0);                        // away from the spawn
            s.Place("Host", "ClanWard", 1000, 0);
            // Waiting one Ward scan lets the host's Ward claim its land before anything is built
            // there.
            s.Wait(WardScan);
            s.Move("Ann", 1400, 400);
            s.Place("Ann", "ClanWard", 1400, 400);
            s.Wait(WardScan);
            // Ann's own game runs inside the host's here, and its build check reads the host's map: the host finds her Ward.
            s.Move("Host", 1390, 390);
            s.Wait(3);
            s.Move("Host", 1000, 0);
            // The tradepost command names the chest by the two parts of its ZDO id, its UserID and
            // its ID.
            var id = s.Place("Ann", "piece_chest_wood", 1403, 403).GetComponent<ZNetView>().GetZDO().m_uid;
            s.Command("Ann", "tradepost", id.UserID.ToString(), id.ID.ToString(), "Bearden", "5", "4");
            // Each player stands beside their own chest before Put fills it: 30 Stone in Ann's and
            // 20 Wood in the host's. These counts show up in the composer later.
            s.Move("Ann", 1404, 404);
            s.Put("Ann", "Stone", 30);
            s.Place("Host", "piece_chest_wood", 1003, 3);
            s.Move("Host", 1004, 4);
            s.Put("Host", "Wood", 20);

            // The trade post button in the chest's window.
            s.OpenChest();
            Assert.True(s.Press("Set trade post 0/3"));
            Assert.True(s.Type("name this post", "Riverside"));
            s.Wait(3);
            Assert.Contains("Remove trade post", s.Screen());
            Assert.True(s.Press("Initiate trade"));
            // The picker lists the new post by its name and the chest's position, 1003, 3.
            Assert.Contains("Riverside  (1003, 3)", s.Screen());
            Assert.True(s.Press("Cancel"));
            Assert.True(s.Press("Open route"));
            s.Wait(3);
            // Cancel leaves the picker, and Open route starts the route with the ally, announced a
            // few seconds later.
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: Trade route open with [BEAR]"));

            Assert.True(s.Press("New offer"));
            Assert.True(s.Press("Choose their chest"));
            Assert.True(s.Press("Bearden"));
            Assert.True(s.Press("+"));                       // the first slot of You send: our chest opens
            Assert.Contains("20", s.Screen());
            // Pressing the first cell of the open chest takes one from that stack, which is why
            // the summary at the end reads 1x Wood for 1x Stone.
            Assert.True(s.Press("Cell0_0"));
            Assert.True(s.Press("+", 4));                    // the first slot of You want: their chest opens
            Assert.Contains("30", s.Screen());
            Assert.True(s.Press("Cell0_0"));
            Assert.True(s.Press("Send offer"));
            s.Wait(3);
            Assert.Contains("you send 1x Wood  for  1x Stone", s.Screen());
        }

        [Fact]
        public void HallOfChampionsOpensFromTheBattlesPageAndTheGuideKeyShowsHelp()
        {
            using var s = StartTests.Start();
            s.Key(KeyCode.F6);
            // The guide shows when the window opens. The first H hides it, and the second brings
            // it back before the Battles page is opened.
            Assert.Contains("H shows or hides this guide.", s.Screen());
            s.Key(KeyCode.H);
            Assert.DoesNotContain("H shows or hides this guide.", s.Screen());
            s.Key(KeyCode.H);
            Assert.True(s.Press("Battles"));
            Assert.True(s.Press("Hall of Champions"));
            Assert.Contains("Your Record", s.Screen());
            Assert.True(s.Press("Leaderboard"));
            Assert.Contains("Nobody has fought a moshpit battle yet.", s.Screen());
        }

        [Fact]
        public void RelicsPageListsEveryRelicAndEveryBoss()
        {
            using var s = StartTests.Start();
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Odin Relics"));
            var screen = s.Screen();
            // A fresh world holds none of the relics, so the counter reads 0 of 16 and each of the
            // 16 rows says it is not in the world.
            Assert.Contains("0 / 16", screen);
            Assert.Equal(16, screen.Count(t => t == "Not in the world"));
            Assert.True(s.Press("Boss Progression"));
            Assert.Contains("Ullr's Trinket (6h protection)", s.Screen());
        }

        [Fact]
        public void NamesAndChatCarryClanTags()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "3", "Bears");
            // Bob founds no clan, so the name over him has no tag and is shown in capitals.
            s.Join("Bob");
            Assert.StartsWith("[BEAR]", s.NameOver("Ann"));
            // Ann's hover name carries the colour as markup, and the comparison ignores the case
            // of the hex digits.
            Assert.Contains("#FF6060", s.Players["Ann"].Character.GetHoverName(), System.StringComparison.OrdinalIgnoreCase);
            Assert.Equal("BOB", s.NameOver("Bob"));
            s.TakeShown();
            s.Say("Ann", "hello");
            // The host sees the chat line with Ann's tag in front and her name in capitals before
            // the text.
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: [BEAR]") && l.EndsWith("ANN: hello"));
        }

        [Fact]
        public void MapStaysOnAndTheClanWindowHoldsTheGamesInput()
        {
            using var s = StartTests.Start();
            // On this server the console's nomap is refused with a message, and Game.m_noMap stays
            // false.
            s.Console("nomap");
            Assert.Contains("Host (console): Clan Wars keeps the map on in this world.", s.TakeShown());
            Assert.False(Game.m_noMap);
            Assert.True(s.Me.Character.TakeInput());
            s.Key(KeyCode.F6);
            // While the clan window is open, the character takes no input from the game.
            Assert.False(s.Me.Character.TakeInput());
            s.Key(KeyCode.F6);
            s.Wait(0.5f);                                   // a quarter second after closing, so the closing key does not reach the game
            Assert.True(s.Me.Character.TakeInput());
        }
    

        [Fact]
        public void WarMapPanelsFindOpenLandAndSendARaven()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Move("Host", 1000, 0);                        // away from the spawn
            // Map opens the large map, and the War Map button switches it to the war panels.
            s.Map();
            Assert.True(s.Press("War Map"));
            s.TakeShown();
            Assert.True(s.Press("Find open land"));
            Assert.Contains("Host: You are standing on open land.", s.TakeShown());

            // The map is closed before the Ward is placed and opened again after the scan.
            s.Map(false);
            s.Place("Host", "ClanWard", 1000, 0);
            s.Wait(WardScan);
            s.Map();
            // A right click 150 m east of the Ward offers a raven. It costs 2 Feathers and the
            // Ward holds none, so the send button cannot be pressed.
            s.ClickMap(1150, 80, right: true);
            Assert.Contains("Cost: 2 Feathers    0 in this Ward", s.Screen());
            Assert.False(s.Press("Send Scout Raven"));
            // After Feathers are added, the panel is reopened through Normal Map and War Map so
            // that it shows a fresh state.
            s.Put("Host", "Feathers", 10);
            s.Press("Normal Map");
            Assert.True(s.Press("War Map"));                // opening the War Map asks for a fresh state
            s.ClickMap(1150, 80, right: true);
            Assert.True(s.Press("Send Scout Raven"));
            // The raven scouts a 250 m circle around the clicked point and leaves from the host's
            // first Ward.
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: Scout Raven I leaves WOLF Ward 1 to scout 250 m around 1150, 80"));
            s.Wait(3);                                      // the state with the raven out comes back
            Assert.Contains(s.Screen(), t => t.StartsWith("Raven I   Scouting"));
        }

        [Fact]
        public void RaidFromTheWarMapShowsTheCaptureBandAndTheRaidsPage()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Move("Host", 1000, 0);                        // away from the spawn
            s.Place("Host", "ClanWard", 1000, 0);
            s.Wait(WardScan);
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "3", "Bears");
            // Ann's clan enters the war and she joins it. The host's clan does not, until the raid
            // makes it Warbound.
            s.Command("Ann", "enter_war");
            s.Command("Ann", "join_war");
            s.Move("Ann", 1600, 0);
            s.Place("Ann", "ClanWard", 1600, 0);
            s.Wait(WardScan);
            s.Move("Host", 1450, 0);                         // the host comes near and finds their Ward
            s.Wait(WardScan);
            s.Move("Host", 1000, 0);
            var pins = s.MinimapPins();                     // the small map marks both Wards, theirs east of ours
            // Both Wards lie on y = 0, at 1000 and 1600, so some pin has another pin on the same y
            // further east.
            Assert.Contains(pins, a => pins.Any(b => b.y == a.y && b.x > a.x));
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Enemies"));
            Assert.Contains("BEAR Ward 1", s.Screen());
            Assert.True(s.Press("Bases"));
            // Renaming through the Bases page announces the Ward's new name to the host.
            Assert.True(s.Press("Rename"));
            Assert.True(s.Type("Ward name", "Wolfhold"));
            Assert.True(s.Press("Save"));
            Assert.Contains("Host: WOLF Ward 1 is now called Wolfhold.", s.TakeShown());
            s.Key(KeyCode.F6);
            s.Map();
            s.Press("War Map");
            // A left click on Ann's Ward at 1600, 0 shows the raid panel while she stands there
            // defending.
            s.ClickMap(1600, 0);
            Assert.Contains("Defenders Present - Raid Available", s.Screen());
            s.TakeShown();
            Assert.True(s.Press("Initiate Raid"));
            var shown = s.TakeShown();
            Assert.Contains("Host (centre): Your raid on [BEAR] has begun!", shown);
            Assert.Contains("Ann: [WOLF] is raiding your base!", shown);
            s.Wait(2);
            Assert.Contains("RAID UNDER WAY", s.Screen());

            s.Map(false);
            s.Command("Host", "join_war");                  // the raid has made the clan Warbound: its leader may fight in it
            s.Move("Host", 1590, 0);
            s.Wait(3);
            // The host stands 10 m from Ann's Ward while Ann stays at it, so the band shows one
            // attacker and one defender, no progress yet and a contested capture.
            Assert.Contains(s.Screen(), t => t.StartsWith("Ward Capture: 0%  -  Contested") && t.Contains("Attackers: 1 | Defenders: 1"));
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Your clan is raiding"));
            // The Raids page shows the same capture state as the band, with the count written as 1
            // v 1.
            Assert.Contains("0%  -  Contested   (1 v 1)", s.Screen());
        }

        [Fact]
        public void FollowedDeedAndSeasonCountdownStayOnTheHud()
        {
            using var s = StartTests.Start();
            // At first the only text on screen is the season countdown. The pattern accepts starts
            // or ends and two time units, such as 3d 4h.
            Assert.Matches(@"^Clan Wars season 1 (starts|ends) in: \d+[dhm] \d+[hms]$", Assert.Single(s.Screen()));
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Wait(10);
            s.Key(KeyCode.F6);
            Assert.True(s.Press("Deeds"));
            s.Wait(2);
            Assert.True(s.Press("Follow"));
            Assert.Contains("Following", s.Screen());
            s.Key(KeyCode.F6);
            s.Wait(2);
            var hud = s.Screen();
            // After following a deed, the HUD holds exactly two lines: the countdown first, then
            // the followed deed.
            Assert.Equal(2, hud.Count);
            Assert.StartsWith("Clan Wars season 1 ", hud[0]);
            Assert.StartsWith("Reach - Meadows", hud[1]);            // the first deed of the path, followed
        }

        [Fact]
        public void BattleTableKeyOpensTheClanBattleSetupWithItsSteps()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            s.Move("Host", 1000, 0);                        // away from the spawn
            s.Place("Host", "ClanWard", 1000, 0);
            s.Wait(WardScan);
            // The host stands 1 m from the cartography table and looks at it before F4 opens the
            // battle setup.
            s.Place("Host", "piece_cartographytable", 1003, 0);
            s.Move("Host", 1002, 0);
            s.Look("Host", 1003, 0);
            s.Key(KeyCode.F4);
            var screen = s.Screen();
            // The host's clan is the only one in the world, so no opponent can be picked.
            Assert.Contains("There is no other clan to challenge.", screen);
            // The setup's three steps appear once each, in this order.
            Assert.Equal(new[] { "Opponent", "Team", "Wager" }, screen.Where(t => t == "Opponent" || t == "Team" || t == "Wager"));
        }

        [Fact]
        public void DeathOpensTheBedRespawnPicker()
        {
            using var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "4", "1", "Wolves");
            // One second after death, the respawn picker is on screen.
            s.Die("Host");
            s.Wait(1);
            var screen = s.Screen();
            Assert.Contains("CHOOSE WHERE TO RESPAWN", screen);
            Assert.Contains("You have no claimed beds.", screen);
            Assert.False(s.Press("Respawn here"));          // nothing chosen yet
            Assert.True(s.Press("Default spawn"));
            Assert.True(s.Press("Respawn here"));
            s.Wait(2);
            Assert.DoesNotContain("CHOOSE WHERE TO RESPAWN", s.Screen());
            // After choosing the default spawn and respawning, the picker is gone and the local
            // player is alive.
            Assert.False(Player.m_localPlayer.IsDead());
        }

        [Fact]
        public void OnAServerWithoutTheModTheGameKeepsItsOwnRules()
        {
            // Each run gets its own world folder in the temp directory, named by a new GUID.
            using var s = Session.StartOnPlainServer(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cw-test-" + System.Guid.NewGuid().ToString("N")));
            try
            {
                s.Wait(3);
                // The client records that the server lacks the mod, and the season countdown is
                // not shown.
                Assert.True(ClanWars.Client.ClanClient.Instance.ServerWithoutClanWars);
                Assert.DoesNotContain(s.Screen(), t => t.StartsWith("Clan Wars season"));
                s.OpenInventory();
                var screen = s.Screen();
                Assert.Contains("PvP", screen);
                Assert.DoesNotContain("Hall of Champions", screen);
                // On a plain server the game's own nomap runs, so the map goes off. The finally
                // block turns it back on, because Game.m_noMap is static and would carry over into
                // the next test.
                s.Console("nomap");
                Assert.Contains("Host (console): Map off", s.TakeShown());
                Assert.True(Game.m_noMap);
            }
            finally { Game.m_noMap = false; }
        }

        // A language file in the config folder's localization folder, and the game's language switched to it.
        static string Speak(Session s, string language, string json)
        {
            // Language files are read from ClanWars/localization under BepInEx's config path; the
            // folder is created if it does not exist yet.
            var folder = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ClanWars", "localization");
            System.IO.Directory.CreateDirectory(folder);
            // With json null no file is written, so whatever file is already there for that
            // language, or none at all, decides the result.
            if (json != null) System.IO.File.WriteAllText(System.IO.Path.Combine(folder, language + ".json"), json);
            var log = new System.IO.StringWriter();
            var output = System.Console.Out;
            // Console output is redirected while the language switches and three frames run, so
            // the translation messages printed then are returned. The finally block puts the old
            // writer back even if the switch throws.
            System.Console.SetOut(log);
            try { Localization.instance.SetLanguage(language); s.Frames(3); }
            finally { System.Console.SetOut(output); }
            return log.ToString();
        }

        [Fact]
        public void LanguageFileChangesTheWindowAndTheSettingsDescriptions()
        {
            using var s = StartTests.Start();
            try
            {
                // The file translates the clan counter's one, few and many forms, a setting
                // description with its {share} placeholder, a tab, a page heading and one server
                // reply.
                Speak(s, "German", "{\"ui.counter.clans.one\":\"Sippe\",\"ui.counter.clans.few\":\"Sippen\",\"ui.counter.clans.many\":\"Sippen\"," +
                    "\"config.relic.effects.AegirSwimSpeedBonus\":\"Ägirs Schmuck: schneller schwimmen ({share}).\"," +
                    "\"ui.clanui.diplomacy\":\"Diplomatie\",\"ui.clanui.clans_on_this_server\":\"Sippen dieser Welt\",\"server.clanserver.you_are_not_in_a_clan\":\"Du bist in keiner Sippe.\"}");
                s.Key(KeyCode.F6);
                Assert.True(s.Press("Roster"));
                // The counter heading shows the translated word in capitals, and the page heading
                // is also in capitals.
                Assert.Contains("SIPPEN", s.Screen());
                Assert.Contains("SIPPEN DIESER WELT", s.Screen());   // a heading of the page
                s.Command("Host", "info");
                Assert.Contains("Host: Du bist in keiner Sippe.", s.TakeShown());   // the server's reply
                Assert.True(s.Press("Diplomatie"));                  // a tab name
                Assert.True(s.Press("Roster"));
                // The setting's description is rewritten in German, with {share} filled as 0.25 =
                // 25%.
                var setting = s.Plugins[0].Config.GetConfigEntries().First(e => e.Definition.Key == "AegirSwimSpeedBonus");
                Assert.Equal("Ägirs Schmuck: schneller schwimmen (0.25 = 25%).", setting.Description.Description);

                // Switching back to English without writing a file brings the English counter and
                // description back.
                Speak(s, "English", null);
                Assert.Contains("CLANS", s.Screen());
                Assert.StartsWith("Ægir's Trinket: extra swimming speed", setting.Description.Description);
            }
            finally { Localization.instance.SetLanguage("English"); }
        }

        [Fact]
        public void TranslationDiagnosticsArePrintedInEnglish()
        {
            using var s = StartTests.Start();
            try
            {
                // Klingon has no file, so a message is printed and English is used.
                Assert.Contains("No Clan Wars translation for Klingon was found; English is used.", Speak(s, "Klingon", null));
                // This file has one good entry and two faulty ones. The chest entry drops the
                // {post} placeholder, and ui.nope is a key the mod does not know.
                var log = Speak(s, "German", "{\"ui.counter.clans.one\":\"Sippe\",\"ui.clanui.your_chest\":\"Deine Truhe\",\"ui.nope\":\"x\"}");
                Assert.Contains("Translation problem: The German translation of ui.clanui.your_chest changes its placeholders or markup; the English text is used instead.", log);
                Assert.Contains("Translation problem: The German translation has an entry for ui.nope, which Clan Wars does not use.", log);
                // Because the German chest text was rejected, FormatText falls back to the English
                // text and fills {post} with Riverside.
                Assert.Equal("Your chest: Riverside", ClanWars.I18n.LocalizationRuntime.FormatText("ui.clanui.your_chest", null,
                    new System.Collections.Generic.Dictionary<string, string> { ["post"] = "Riverside" }));
            }
            finally { Localization.instance.SetLanguage("English"); }
        }
    }
}
