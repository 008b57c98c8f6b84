using System.Linq;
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
            var s = StartTests.Start();
            s.Command("Host", "create", "WOLF", "3", "1", "Wolves");
            if (hacksilver > 0) s.Console("cw_hacksilver " + hacksilver + " WOLF");
            s.TakeShown();
            return s;
        }

        [Fact]
        public void MemberBuysATrinketCollectsItAndItsBonusAppliesWhileWorn()
        {
            using var s = Clan(9000);
            s.Command("Host", "store_buy", "member_slot", "1");
            s.Command("Host", "store_buy", "huntsman", "1", "9000");
            s.Command("Host", "store_collect");
            var shown = s.TakeShown();
            Assert.Contains("Host: One more member slot costs 12000 Hacksilver; your clan has 9000.", shown);
            Assert.Contains("Host: Host bought Huntsman's Tooth for Host (1500 Hacksilver).", shown);
            Assert.Contains("Host: You collect a trinket from the Quartermaster.", shown);
            Assert.Equal(7500, ClanServer.Instance.Db.ByTag("WOLF").hacksilver);
            Assert.Empty(ClanServer.Instance.Db.Store.trinketsWaiting);          // store_collected answered

            var boar = s.Creature("Boar", 2f, 0f, 1000f);
            HitCreature(s, boar, 100f);
            Assert.Equal(900f, boar.GetHealth());
            Assert.True(s.Equip("Host", "CW_Trinket_huntsman"));
            HitCreature(s, boar, 100f);
            Assert.Equal(900f - 100f * (1f + StoreConfig.Fx("huntsman")), boar.GetHealth(), 2);
        }

        static void HitCreature(Session s, Character target, float damage)
        {
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(s.Me.Character);
            target.Damage(hit);
            s.Frames(2);
        }

        [Fact]
        public void BannersBoughtStandOnlyOnTheClansLandAndFlyItsId()
        {
            using var s = Clan(9000);
            s.Command("Host", "store_buy", "banners", "1");
            s.Move("Host", 300f, 300f);
            s.Give("Host", "Wood", 10); s.Give("Host", "LeatherScraps", 5); s.Give("Host", "Resin", 5);
            Assert.Null(s.Place("Host", ClanBanner.PrefabName, 302f, 300f));
            Assert.Contains("Host (centre): Banners stand only on your clan's land", s.TakeShown());
            Assert.NotNull(s.Place("Host", "ClanWard", 300f, 300f));
            s.Wait(10f);
            var banner = s.Place("Host", ClanBanner.PrefabName, 302f, 300f);
            Assert.NotNull(banner);
            Assert.Equal(ClanServer.Instance.Db.ByTag("WOLF").id,
                banner.GetComponent<ZNetView>().GetZDO().GetString(ClanBanner.ClanKey, ""));
        }
    }
}
