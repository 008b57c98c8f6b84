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
            s.Place(name, prefab, x, z);
            s.Wait(6);                                                   // the server's claim scan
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

        [Fact]
        public void BuildingNeedsClanLandAndWhatStandsOnItServesItsClan()
        {
            using var s = Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Ann", 300, 300);
            Ward(s, "Host", 900, 900);
            foreach (var (piece, x) in new[] { ("piece_chest_wood", 310), ("piece_workbench", 314), ("portal_wood", 316), ("piece_cartographytable", 318) })
                Assert.NotNull(s.Place("Ann", piece, x, 300));
            Assert.Null(s.Place("Host", "wood_wall", 2000, 2000));
            Assert.NotNull(s.Place("Host", "piece_chest_wood", 910, 900));
            Assert.Contains("Host (centre): Needs a Clan Ward or Clan Outpost", s.TakeShown());

            Assert.True(s.Use("Host", 910, 900));
            foreach (var x in new[] { 310, 314, 316, 318 }) { Assert.False(s.Use("Host", x, 300)); s.Wait(3); }
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("belongs to [BEAR]. Only its clan and their allies can use it."));
            Assert.Contains("Host (centre): This portal belongs to another clan", shown);
            Assert.Contains("Host (centre): This stands on [BEAR]'s land. It is not yours to use.", shown);

            s.Command("Ann", "ally", "WOLF");
            s.Command("Host", "ally", "BEAR");
            Assert.True(s.Use("Host", 314, 300));                         // a station serves allies
            Assert.False(s.Use("Host", 310, 300));                        // a chest does not
        }

        [Fact]
        public void APeacefulPlayersGraveAndAPeacefulRobberStayShut()
        {
            using var s = Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            s.Grave("Ann", 50, 50);
            Assert.False(s.Use("Host", 50, 50));
            s.Command("Ann", "enter_war");
            s.Wait(3);
            Assert.False(s.Use("Host", 50, 50));
            var shown = s.TakeShown();
            Assert.Contains("Host (centre): This is a Peaceful player's grave. Only their own clan may take from it.", shown);
            Assert.Contains("Host (centre): A Peaceful clan does not rob another clan's dead. Take up arms first.", shown);
            s.Command("Host", "enter_war");
            s.Command("Host", "join_war");
            Assert.True(s.Use("Host", 50, 50));
        }

        static Session Start() => StartTests.Start();
    }
}
