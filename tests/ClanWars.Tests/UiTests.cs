using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace ClanWars.Tests
{
    // The clan window, the war map, the HUDs and pickers, and the languages, as the host's player sees them.
    public class UiTests
    {
        // The host's player founds a clan the way the Roster page offers it: tag, name, a colour and an emblem, then Found clan.
        static void Found(Session s, string tag, string name, string colour = "Moss", string emblem = "fenrir")
        {
            if (!s.Screen().Contains("Found clan")) s.Key(KeyCode.F6);
            Assert.True(s.Type("Tag", tag));
            Assert.True(s.Type("Name", name));
            Assert.True(s.Press("no colour"));
            Assert.True(s.Press(colour));
            Assert.True(s.Press("Emblem"));
            Assert.True(s.Press(emblem));
            Assert.True(s.Press("Found clan"));
        }

        [Fact]
        public void HotkeyOpensTheClanWindowOnTheRosterAndItsButtonsFoundAClan()
        {
            using var s = StartTests.Start();
            s.Key(KeyCode.F6);
            var screen = s.Screen();
            Assert.Contains("No clan has been founded yet.", screen);
            Assert.Contains("Found clan", screen);

            Found(s, "WOLF", "Wolves");
            Assert.Contains("Host: Clan [WOLF] Wolves founded.", s.TakeShown());
            screen = s.Screen();
            Assert.Contains(screen, t => t.StartsWith("[WOLF]") && t.EndsWith("Wolves"));
            Assert.Contains("HOST  (you)", screen);
            Assert.Contains("Leader", screen);
            Assert.Contains("Moss", screen);

            s.Key(KeyCode.F6);
            Assert.DoesNotContain("Clan Roster", s.Screen());
        }

        [Fact]
        public void InventoryClanButtonOpensTheWindowAndThePvpSwitchGivesWayToTheHall()
        {
            using var s = StartTests.Start();
            s.OpenInventory();
            var screen = s.Screen();
            Assert.DoesNotContain("PvP", screen);
            Assert.Contains("Hall of Champions", screen);
            Assert.True(s.Press("Open Clan UI"));
            screen = s.Screen();
            Assert.Contains("Found clan", screen);
            Assert.DoesNotContain("Open Clan UI", screen);
        }
    }
}
