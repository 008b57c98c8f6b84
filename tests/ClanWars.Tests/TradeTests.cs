using System.Linq;
using Host;
using Xunit;
using Xunit.Abstractions;

namespace ClanWars.Tests
{
    public class TradeTests
    {
        readonly ITestOutputHelper _out;
        public TradeTests(ITestOutputHelper o) { _out = o; }

        void Dump(Session s) { foreach (var l in s.TakeShown()) _out.WriteLine(l); }

        [Fact]
        public void Explore()
        {
            using var s = StartTests.Start();
            ModConfig.CaravanSecondsPerKm.Value = 1f;
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Join("Ann");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            s.Place("Host", "ClanWard", 0, 0);
            s.Move("Ann", 520, 0);
            s.Place("Ann", "ClanWard", 520, 0);
            s.Wait(6);
            var hc = s.Place("Host", "piece_chest_wood", 3, 3);
            var ac = s.Place("Ann", "piece_chest_wood", 523, 3);
            _out.WriteLine("chests " + (hc != null) + " " + (ac != null));
            Dump(s);
            s.Command("Host", "tradepost", Session.ChestId(hc).Concat(new[] { "Dock" }).ToArray());
            s.Command("Ann", "tradepost", Session.ChestId(ac).Concat(new[] { "Harbor" }).ToArray());
            s.Command("Host", "ally", "BEAR");
            s.Command("Ann", "ally", "WOLF");
            s.Command("Host", "route", "BEAR");
            s.Command("Ann", "routes");
            Dump(s);
            s.PutIn(hc, "Wood", 20);
            s.PutIn(ac, "Stone", 20);
            s.Command("Host", "trade", "BEAR", "Wood:10", "Stone:5");
            Dump(s);
            s.SaveWorld();
            s.Wait(2);
            Dump(s);
            s.Command("Ann", "offers");
            Dump(s);
            var id = ClanWars.Server.ClanServer.Instance.Db.Store.offers.FirstOrDefault()?.id;
            _out.WriteLine("offer " + id + " wood " + Session.CountIn(hc, "Wood"));
            s.Command("Ann", "accept", id);
            Dump(s);
            s.SaveWorld(); s.Wait(2); Dump(s);
            s.Command("Ann", "deliveries");
            s.Command("Host", "deliveries");
            Dump(s);
            s.Pass(6); Dump(s);
            s.SaveWorld(); s.Wait(2); Dump(s);
            s.Command("Ann", "deliveries");
            _out.WriteLine("ann wood " + Session.CountIn(ac, "Wood") + " stone " + Session.CountIn(ac, "Stone") + " host stone " + Session.CountIn(hc, "Stone")+ " wood " + Session.CountIn(hc, "Wood"));
            Dump(s);
        }
    }
}
