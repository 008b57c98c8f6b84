using System.Linq;
using ClanWars.Server;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // Land, building rules, raids, ravens, beds, open land and combat between players, as players meet them.
    public class LandTests
    {
        static Session.Peer Found(Session s, string name, string tag, int colour)
        {
            var p = s.Players.TryGetValue(name, out var had) ? had : s.Join(name);
            s.Command(name, "create", tag, colour.ToString(), colour.ToString(), tag);
            return p;
        }

        static void Ward(Session s, string name, float x, float z, string prefab = "ClanWard")
        {
            Assert.NotNull(s.Place(name, prefab, x, z));
            s.Wait(6);
        }

        static ClanWars.Model.ClanDatabase Db => ClanServer.Instance.Db;

        [Fact]
        public void WardsClaimLandByTheSpacingAndLimitRulesAndAreRenamed()
        {
            using var s = Start();
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Host", 100, 0);                                     // too near the spawn
            Ward(s, "Host", 300, 300);
            Ward(s, "Host", 900, 900);                                   // a peaceful clan holds one
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("Wards must be at least 200 m from the world spawn") && l.Contains("taken down"));
            Assert.Contains(shown, l => l.Contains("reached a Peaceful clan's Clan Ward limit (1)"));
            var ward = Assert.Single(Db.Store.claims);
            Assert.Equal(300f, ward.x);

            s.Place("Host", "ClanOutpostFlag", 340, 300);                 // too near its own ward
            Assert.Contains(s.TakeShown(), l => l.Contains("at least 350 m from your clan's own Clan Wards"));
            Ward(s, "Host", 700, 300, "ClanOutpostFlag");
            var outpost = Assert.Single(Db.Store.outposts);

            s.Command("Host", "ward_rename", ward.uid.ToString(), "Den");
            s.Command("Host", "outpost_rename", outpost.uid.ToString(), "Den");
            s.Command("Host", "outpost_rename", outpost.uid.ToString(), "Lookout");
            shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("WOLF Ward 1 is now called Den."));
            Assert.Contains(shown, l => l.Contains("A Ward or Outpost called Den already exists"));
            Assert.Equal("Lookout", outpost.name);
        }

        static Session Start() => StartTests.Start();
    }
}
