/*
 * Plays clan land, raids, ravens, beds, open land and player combat through session commands and
 * placements. Each test then checks the lines shown to players and the server's ClanDatabase
 * store, which Db reaches and some tests also edit directly. Steps depend on order: a ward needs
 * the six-second claim scan before its land rules apply, and a leader must enter the war before
 * members can join it. Several tests set ModConfig values first to shorten timers or lower limits.
 * WarOverAWard and Health serve the raid tests, and Hurt and Blow measure damage between players.
 */
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Server;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // Land, building rules, raids, ravens, beds, open land and combat between players, as players meet them.
    public class LandTests
    {
        /// <summary>
        /// Joins the player if absent, then founds a clan using the tag as both tag and name and
        /// the given number for both colour arguments.
        /// </summary>
        static void Found(Session s, string name, string tag, int colour)
        {
            if (!s.Players.ContainsKey(name)) s.Join(name);
            s.Command(name, "create", tag, colour.ToString(), colour.ToString(), tag);
        }

        // Each leader enters its clan into the war and joins it.
        static void War(Session s, params string[] leaders)
        {
            // enter_war must come first: join_war in a clan that is still peaceful is refused, as
            // the combat test shows.
            foreach (var who in leaders) { s.Command(who, "enter_war"); s.Command(who, "join_war"); }
        }

        static void Ward(Session s, string name, float x, float z, string prefab = "ClanWard")
        {
            s.Place(name, prefab, x, z);
            s.Wait(6);                                                   // the server's claim scan
        }

        /// <summary>
        /// The live server's database. Tests read its store and at times set fields on it, such as
        /// a raid's end time, to skip waiting.
        /// </summary>
        static ClanDatabase Db => ClanServer.Instance.Db;

        [Fact]
        public void WardsClaimLandByTheSpacingAndLimitRulesAndAreRenamed()
        {
            using var s = StartTests.Start();
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Host", 100, 0);                                     // too near the spawn
            Ward(s, "Host", 300, 300);
            Ward(s, "Host", 900, 900);                                   // a peaceful clan holds one
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("Wards must be at least 200 m from the world spawn") && l.Contains("taken down"));
            Assert.Contains(shown, l => l.Contains("reached a Peaceful clan's Clan Ward limit (1)"));
            // Of the three wards, only the one at 300,300 is kept as a claim.
            var ward = Assert.Single(Db.Store.claims);
            Assert.Equal(300f, ward.x);

            // 340,300 is 40 m from the clan's ward at 300,300, well inside the 350 m the refusal
            // names.
            s.Place("Host", "ClanOutpostFlag", 340, 300);                 // too near its own ward
            Assert.Contains(s.TakeShown(), l => l.Contains("at least 350 m from your clan's own Clan Wards"));
            // 700,300 is 400 m from the ward, so this outpost is accepted.
            Ward(s, "Host", 700, 300, "ClanOutpostFlag");
            var outpost = Assert.Single(Db.Store.outposts);

            s.Command("Host", "ward_rename", ward.uid.ToString(), "Den");
            // The ward has just been named Den, and names must be unique across wards and
            // outposts, so this rename is refused.
            s.Command("Host", "outpost_rename", outpost.uid.ToString(), "Den");
            s.Command("Host", "outpost_rename", outpost.uid.ToString(), "Lookout");
            shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("WOLF Ward 1 is now called Den."));
            Assert.Contains(shown, l => l.Contains("A Ward or Outpost called Den already exists"));
            Assert.Equal("Lookout", outpost.name);
            ward.uid = 0; outpost.uid = 0;                                // as a store saved before they carried identities
            // With the identities zeroed, another scan must match the pieces again; the names
            // still come back as Den and Lookout.
            s.Wait(6);
            Assert.Equal("Den", Assert.Single(Db.Store.claims).name);
            Assert.Equal("Lookout", Assert.Single(Db.Store.outposts).name);

            s.Command("Host", "enter_war");                               // a warbound clan holds MinClanWards
            s.Wait(6);
            // Once the clan is warbound, the claim count rises from 1 to 2.
            Assert.Equal(2, Db.Store.claims.Count);
        }

        [Fact]
        public void BuildingNeedsClanLandAndWhatStandsOnItServesItsClan()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Ann", 300, 300);
            Ward(s, "Host", 900, 900);
            // Every piece stands within 22 m of BEAR's ward at 300,300, so all of them stand on
            // BEAR's land.
            foreach (var (piece, x) in new[] { ("piece_chest_wood", 310), ("piece_workbench", 314), ("portal_wood", 316), ("piece_cartographytable", 318), ("Cart", 320), ("Karve", 322) })
                Assert.NotNull(s.Place("Ann", piece, x, 300));
            s.Cultivate(312, 310);
            s.Spawn("Pickable_Turnip", 312, 310);
            // 1045 is 145 m from WOLF's ward at 900, inside the radius; 1055 is 155 m out, so that
            // wall is refused with the "Needs a Clan Ward" line.
            Assert.NotNull(s.Place("Host", "wood_wall", 1045, 900));      // inside WardClaimRadius (150 m)
            Assert.Null(s.Place("Host", "wood_wall", 1055, 900));
            Assert.NotNull(s.Place("Host", "piece_chest_wood", 910, 900));
            Assert.Contains("Host (centre): Needs a Clan Ward or Clan Outpost", s.TakeShown());

            // Host can use a chest on the clan's own land.
            Assert.True(s.Use("Host", 910, 900));
            // Every BEAR piece refuses Host, one use at a time with a three-second wait between.
            foreach (var x in new[] { 310, 314, 316, 318, 320, 322 }) { Assert.False(s.Use("Host", x, 300)); s.Wait(3); }
            Assert.False(s.Use("Host", 312, 310));                        // a crop on their cultivated ground
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.Contains("belongs to [BEAR]. Only its clan and their allies can use it."));
            Assert.Contains("Host (centre): This portal belongs to another clan", shown);
            Assert.Contains("Host (centre): This stands on [BEAR]'s land. It is not yours to use.", shown);
            Assert.Contains("Host (centre): This land is claimed by [BEAR]", shown);
            Assert.Equal(2, shown.Count(l => l == "Host (centre): This belongs to [BEAR]. It is not yours to use."));   // cart, ship

            s.Command("Ann", "ally", "WOLF");
            s.Command("Host", "ally", "BEAR");
            Assert.True(s.Use("Host", 314, 300));                         // a station serves allies
            Assert.False(s.Use("Host", 310, 300));                        // a chest does not
        }

        [Fact]
        public void APeacefulPlayersGraveAndAPeacefulRobberStayShut()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            // The grave lies at 50,50 and belongs to Ann while BEAR is still peaceful.
            s.Grave("Ann", 50, 50);
            Assert.False(s.Use("Host", 50, 50));
            s.Command("Ann", "enter_war");
            s.Wait(3);
            // BEAR is now warbound but WOLF is still peaceful, so the grave stays shut, this time
            // with the "Take up arms first" line.
            Assert.False(s.Use("Host", 50, 50));
            var shown = s.TakeShown();
            Assert.Contains("Host (centre): This is a Peaceful player's grave. Only their own clan may take from it.", shown);
            Assert.Contains("Host (centre): A Peaceful clan does not rob another clan's dead. Take up arms first.", shown);
            War(s, "Host");
            // Once WOLF is warbound too, the grave opens.
            Assert.True(s.Use("Host", 50, 50));
        }

        // Ann's warbound clan BEAR holds a ward at 300,300 with a wall on it; Host's warbound WOLF has found it.
        static WardClaim WarOverAWard(Session s)
        {
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            War(s, "Ann", "Host");
            Ward(s, "Ann", 300, 300);
            // The wall at 320,300 is the piece the raid tests measure with Health.
            s.Place("Ann", "wood_wall", 320, 300);
            s.Move("Ann", 300, 300);
            // Host stands 10 m from the ward, close enough to discover it.
            s.Move("Host", 300, 290);
            s.Wait(6);                                                   // Host finds the ward by walking near
            // Only BEAR places a ward, so the store holds exactly one claim.
            return Db.Store.claims.Single();
        }

        /// <summary>
        /// Finds the single building piece at exactly that x and z and reads its networked "health"
        /// value, which counts as 100 when unset, so an untouched piece reads 100.
        /// </summary>
        static float Health(float x, float z) => UnityEngine.Object.FindObjectsOfType<WearNTear>()
            .Single(w => w.transform.position.x == x && w.transform.position.z == z).GetComponent<ZNetView>().GetZDO().GetFloat("health", 100f);

        [Fact]
        public void ARaidCapturesTheWardWhileAttackersHoldItAndOnlyTheyDamageItsPieces()
        {
            using var s = StartTests.Start();
            // Capture takes 20 s of unbroken holding in this test.
            ModConfig.WardCaptureSeconds.Value = 20f;
            var ward = WarOverAWard(s);
            // Before any raid, a 100-point hit leaves the wall at full health.
            s.Hit("Host", 100, 320, 300);
            Assert.Equal(100f, Health(320, 300));                         // no raid, no damage
            // A raid names its target by the ward's user and id pair.
            s.Command("Host", "raid", ward.wardUser.ToString(), ward.wardId.ToString());
            s.Command("Host", "raids");
            s.Wait(30);                                                  // both sides hold it: frozen
            Assert.Equal(0f, Db.Store.raids.Single().captureProgress);
            s.Hit("Host", 100, 320, 300);
            Assert.Equal(90f, Health(320, 300));                          // a plain weapon's share on wood
            // With Ann gone, only the attackers hold the ward and capture starts to fill.
            s.Move("Ann", 900, 900);
            s.Wait(10);
            var raid = Db.Store.raids.Single();
            float held = raid.captureProgress;
            // After 10 seconds of holding alone, progress has passed 5 of the 20 seconds.
            Assert.True(held > 5f);
            s.Move("Ann", 300, 300);
            s.Move("Host", 900, 900);
            s.Wait(5);
            Assert.True(raid.captureProgress < held);                    // the defenders wind it back
            s.Move("Ann", 900, 900);
            s.Move("Host", 300, 290);
            // Thirty more seconds of holding alone is longer than the 20 s needed, so the capture
            // completes.
            s.Wait(30);
            var shown = s.TakeShown();
            Assert.Contains("Host: The raid on [BEAR] has begun. Capture their Ward within 30m 0s - hold it for 20s without a break.", shown);
            Assert.Contains("Host: Host has discovered a Ward belonging to [BEAR] BEAR. It is on your War Map.", shown);
            Assert.Contains("Host: Raiding [BEAR] - 30m 0s left.", shown);
            Assert.Contains("Ann: The Ward is contested. The capture is frozen.", shown);
            Assert.Contains("Ann: [WOLF] captured your Ward. The base and everything in it now belong to them.", shown);
            // The ward now belongs to WOLF.
            Assert.Equal(Db.ByTag("WOLF").id, ward.clanId);
        }

        [Fact]
        public void RaidsAreRefusedByTheirRulesAndARaidThatRunsOutLeavesTheDefendersProtected()
        {
            using var s = StartTests.Start();
            var ward = WarOverAWard(s);
            Found(s, "Cid", "CAT", 3);
            War(s, "Cid");
            string[] at = { ward.wardUser.ToString(), ward.wardId.ToString() };
            ModConfig.RaidingEnabled.Value = false;
            // Refused while RaidingEnabled is off; the setting is switched back on at once for the
            // rest of the test.
            s.Command("Host", "raid", at);
            ModConfig.RaidingEnabled.Value = true;
            s.Command("Cid", "raid", at);                                 // CAT has not found it
            s.Move("Ann", 900, 900);
            // With Ann away, no defender is near the ward, so the raid cannot start.
            s.Command("Host", "raid", at);
            s.Move("Ann", 300, 300);
            // Ann is back, so this raid starts.
            s.Command("Host", "raid", at);
            s.Move("Cid", 318, 300);
            // Cid's clan is warbound but not the raid's attacker, so the hit does no damage.
            s.Hit("Cid", 100, 320, 300);
            Assert.Equal(100f, Health(320, 300));                         // not the raid's attackers
            var shown = s.TakeShown();
            Assert.Contains("Host: Raiding is disabled on this server.", shown);
            Assert.Contains("Cid: Your clan has not discovered that base yet.", shown);
            Assert.Contains("Host: Raid cannot be started. No defending clan member is currently present near this base.", shown);

            // Setting the end time to now makes the raid run out on the next wait.
            Db.Store.raids.Single().endsAt = ClanDatabase.Now();          // the raid's time runs out
            s.Wait(3);
            s.Move("Host", 0, 0);
            s.Wait(6);
            // The ended raid has left BEAR under post-raid protection, so Cid's request is
            // refused.
            s.Command("Cid", "raid", at);
            shown = s.TakeShown();
            Assert.Contains("Ann: You held! [WOLF]'s raid is over", shown);
            Assert.Contains(shown, l => l.StartsWith("Ann: Your clan is protected from new raids for 2h 0m"));
            // Counted on the wall clock from the raid's end, so a second may have passed since.
            Assert.Contains(shown, l => l.StartsWith("Cid: [BEAR] has post-raid protection for 2h 0m") || l.StartsWith("Cid: [BEAR] has post-raid protection for 1h 59m"));
            Assert.Equal(Db.ByTag("BEAR").id, ward.clanId);
        }

        [Fact]
        public void AFireArrowInARaidBurnsTheWoodAndClanFireSpreadsToTheNextPiece()
        {
            using var s = StartTests.Start();
            ModConfig.FireSpreads.Value = true;
            // Fire is set to spread up to 1 m every second, so a spread shows within the
            // five-second wait below.
            ModConfig.FireSpreadMetres.Value = 1f;
            ModConfig.FireSpreadIntervalSeconds.Value = 1f;
            var ward = WarOverAWard(s);
            s.Place("Ann", "wood_wall", 321.5f, 300);
            s.Command("Host", "raid", ward.wardUser.ToString(), ward.wardId.ToString());
            // A fire hit of only 10, carried on the "fire" damage type.
            s.Hit("Host", 10f, 320, 300, "fire");                        // a fire arrow
            s.Wait(5);
            Assert.True(Health(320, 300) < 60f);                          // burning, fire on wood at full share
            Assert.True(Health(321.5f, 300) < 100f);                     // the fire spread to the next wall
        }

        [Fact]
        public void ARavenPaidInFeathersFromTheWardFindsTheWardsAroundItsPoint()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Ann", 1300, 300);
            Ward(s, "Host", 300, 300);
            s.Move("Host", 300, 300);
            s.Put("Host", "Wood", 5);                                      // the ward's store takes feathers only
            s.Put("Host", "Feathers", 5);
            // The five Wood were refused, so the store holds none.
            Assert.Equal(0, s.NearestChest("Host").GetInventory().CountItems("$item_wood"));
            // The first flight fails: it costs 10 Feathers and only 5 are stored.
            s.Command("Host", "raven", "0", "1300", "300");
            s.Put("Host", "Feathers", 50);
            // The store now holds 55; the flight takes 10 and leaves 45, as checked below.
            s.Command("Host", "raven", "0", "1300", "300");
            var shown = s.TakeShown();
            Assert.Contains("Host: This flight costs 10 Feathers, and WOLF Ward 1 holds 5. Put Feathers in the Ward's store - it takes nothing else.", shown);
            Assert.Contains("Host: Scout Raven I leaves WOLF Ward 1 to scout 250 m around 1300, 300, for 10 Feathers - back in 10m 0s.", shown);
            Assert.Equal(45, s.NearestChest("Host").GetInventory().CountItems("$item_feathers"));

            // Setting the end time to now makes the raven return on the next wait.
            Db.Store.ravens.Single().endsAt = ClanDatabase.Now();         // its flight time passes
            s.Wait(3);
            // BEAR's ward at 1300,300 lies at the centre of the scouted point, so WOLF now knows
            // it.
            Assert.Contains(Db.ByTag("WOLF").knownWards, k => k.x == 1300f);
            Assert.Contains(s.TakeShown(), l => l.StartsWith("Host: Scout Raven I") && l.Contains("[BEAR]"));
        }

        [Fact]
        public void ABedOnOwnLandIsClaimedListedAndWokenInThenRests()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Ann", 1300, 300);
            Ward(s, "Host", 300, 300);
            // The bed stands 10 m from BEAR's ward at 1300,300.
            s.Place("Ann", "bed", 1310, 300);
            s.Move("Host", 1310, 300);
            s.Wait(3);                                                   // the land around arrives
            Assert.False(s.Use("Host", 1310, 300));                       // another clan's land
            Assert.True(s.Use("Ann", 1310, 300));
            s.Wait(2);
            s.Command("Ann", "beds");
            // Last holds the newest message of each kind sent to the player; ReadBeds decodes the
            // list, which holds the one bed.
            var bed = Assert.Single(Wire.ReadBeds(s.Players["Ann"].Last["beds"]));
            Assert.Equal(1310f, bed.x);
            // A bed is named by its user and id pair; the first spawn succeeds and the reply
            // carries its position.
            s.Command("Ann", "bed_spawn", bed.user.ToString(), bed.id.ToString());
            Assert.Contains("1310", s.Players["Ann"].Last["bed_ok"]);
            // Asked again straight after, the same bed is refused as still resting.
            s.Command("Ann", "bed_spawn", bed.user.ToString(), bed.id.ToString());
            Assert.Contains("That bed is still resting.", s.Players["Ann"].Last["bed_no"]);
            Assert.Contains("Host (centre): This bed lies in another clan's land. Only that clan can claim it.", s.TakeShown());
        }

        [Fact]
        public void OpenLandAnswersWithPlacesAWardMayStandAndThenWaits()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Ward(s, "Ann", 300, 300);
            s.Move("Ann", 320, 320);
            s.Command("Ann", "open_land");
            s.Command("Ann", "open_land");                               // the second ask waits
            var shown = s.TakeShown();
            Assert.Contains(shown, l => l.StartsWith("Ann: Nearest open land: "));
            Assert.Contains(shown, l => l.StartsWith("Ann: You can look for open land again in "));
            // After 301 seconds the third request is answered with spots.
            s.Wait(301);
            s.Command("Ann", "open_land");
            // The first line is skipped; each further line is "x;z", parsed with the invariant
            // culture so the decimal point is read the same on any machine.
            var spots = Wire.ReadText(s.Players["Ann"].Last["open_land"]).lines.Skip(1)
                .Select(l => l.Split(';').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
            Assert.NotEmpty(spots);
            // Every spot must be at least 305 m from BEAR's ward at 300,300 and 200 m from the
            // origin; e.g. 610,300 is 310 m from the ward and passes.
            Assert.All(spots, p => Assert.True(new UnityEngine.Vector2(p[0] - 300, p[1] - 300).magnitude >= 305f && new UnityEngine.Vector2(p[0], p[1]).magnitude >= 200f,
                string.Join(",", p)));
        }

        /// <summary>
        /// Sets the victim's health to 100 before the strike, so the damage dealt is 100 minus what
        /// is left.
        /// </summary>
        static float Hurt(Session s, string by, string whom, HitData hit)
        {
            var victim = s.Players[whom].Character;
            victim.SetHealth(100f);
            s.Strike(by, whom, hit);
            return 100f - victim.GetHealth();
        }

        /// <summary>
        /// A blow with only slash damage; the skill picks the weapon type the damage multipliers
        /// apply to.
        /// </summary>
        static HitData Blow(float damage, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_skill = skill };
            hit.m_damage.m_slash = damage;
            return hit;
        }

        [Fact]
        public void PlayersHurtRivalsOnlyWithTheirMultipliersAndNeverClanMatesPeacefulOnesOrAtTheSpawn()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            s.Join("Bob");
            s.Command("Ann", "invite", "Bob");
            s.Command("Bob", "join", "BEAR");
            Found(s, "Host", "WOLF", 1);
            foreach (var p in new[] { "Ann", "Bob", "Host" }) s.Move(p, 500, 500);
            Assert.Equal(0f, Hurt(s, "Host", "Ann", Blow(2)));           // both still peaceful
            s.Command("Bob", "join_war");
            // A member cannot join the war before the clan's leader has entered it.
            Assert.Contains("Bob: Your clan is still peaceful. Its leader must enter it into the war first.", s.TakeShown());
            War(s, "Ann", "Host");
            Assert.Equal(0f, Hurt(s, "Host", "Bob", Blow(2)));           // a member who has not joined the war
            s.Command("Bob", "join_war");
            // 2 slash times 5 gives 10, compared to three decimal places. A bow hit gives 8 and
            // elemental magic gives 6.
            Assert.Equal(10f, Hurt(s, "Host", "Ann", Blow(2)), 3);        // PvpDamageMultiplier 5
            Assert.Equal(8f, Hurt(s, "Host", "Ann", Blow(2, Skills.SkillType.Bows)), 3);
            Assert.Equal(6f, Hurt(s, "Host", "Ann", Blow(2, Skills.SkillType.ElementalMagic)), 3);
            Assert.Equal(0f, Hurt(s, "Bob", "Ann", Blow(2)));            // same clan
            s.Command("Ann", "ally", "WOLF");
            s.Command("Host", "ally", "BEAR");
            Assert.Equal(0f, Hurt(s, "Host", "Ann", Blow(2)));           // allies, ProtectAllies
            s.Command("Host", "unally", "BEAR");
            // Once the alliance is broken, damage is back to full.
            Assert.Equal(10f, Hurt(s, "Host", "Ann", Blow(2)), 3);
            s.Move("Ann", 60, 0);
            s.Move("Host", 40, 0);
            s.TakeShown();
            Assert.Equal(0f, Hurt(s, "Ann", "Host", Blow(2)));           // no blow crosses SpawnSafeRadius's edge,
            Assert.Contains("Ann (centre): Odin keeps the peace at the sacred stones.", s.TakeShown());   // refused in Ann's game
        }

        [Fact]
        public void ATameBelongsToTheClanThatClaimedItAndRivalsCannotHurtIt()
        {
            using var s = StartTests.Start();
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            War(s, "Ann", "Host");
            var wolf = s.Spawn("Wolf", 800, 800);
            wolf.SetTamed(true);                                         // tamed with no clan member near
            var zdo = wolf.GetComponent<ZNetView>().GetZDO();
            // A tame with no member near carries no clan.
            Assert.Equal("", zdo.GetString("cw_tame_clan", ""));
            // A 10-point strike aimed at the point 800,800 rather than at a player.
            s.Strike("Ann", null, Blow(10), 800, 800);
            // From 100 to 90: an unclaimed tame takes damage.
            Assert.Equal(90f, wolf.GetHealth());                         // nobody's tame yet
            s.Move("Host", 801, 800);
            // Host is 1 m away and commands the wolf, which claims it for WOLF.
            s.Use("Host", 800, 800);                                     // the first member to command it claims it
            s.Wait(1);
            Assert.Equal(Db.ByTag("WOLF").id, zdo.GetString("cw_tame_clan", ""));
            Assert.Contains("Host: [WOLF] $enemy_wolf now belongs to [WOLF].", s.TakeShown());
            s.Move("Ann", 799, 800);
            wolf.SetHealth(100f);
            // Both strikes now do nothing: Ann's clan is a rival, and Host's clan owns the tame.
            foreach (var who in new[] { "Ann", "Host" }) s.Strike(who, null, Blow(10), 800, 800);
            Assert.Equal(100f, wolf.GetHealth());
        }

        [Fact]
        public void OutpostsAreCountedPerWardAndACampStopsAtItsPieceLimit()
        {
            using var s = StartTests.Start();
            // One outpost per ward and two pieces per peaceful outpost keep both limits small
            // enough to reach.
            ModConfig.ClanOutpostsPerClanWard.Value = 1;
            ModConfig.PeacefulOutpostPieceLimit.Value = 2;
            Found(s, "Host", "WOLF", 1);
            Ward(s, "Host", 300, 300);
            Ward(s, "Host", 700, 300, "ClanOutpostFlag");
            // A second outpost goes past the one-per-ward limit and is refused.
            Ward(s, "Host", 700, 700, "ClanOutpostFlag");
            Assert.Contains(s.TakeShown(), l => l.Contains("Your clan already holds 1 Clan Outpost - 1 for every Clan Ward it keeps."));
            Assert.Single(Db.Store.outposts);
            s.Move("Host", 700, 300);
            // The wait lets the outpost's land load before pieces are placed.
            s.Wait(3);
            Assert.NotNull(s.Place("Host", "wood_wall", 705, 300));
            Assert.NotNull(s.Place("Host", "wood_wall", 706, 300));
            // The third wall goes past the two-piece limit.
            Assert.Null(s.Place("Host", "wood_wall", 707, 300));
            Assert.Contains("Host (centre): WOLF Outpost 1 is full at 2 pieces", s.TakeShown());
        }

        [Fact]
        public void ACampsShieldHoldsOffItsCaptureUntilItLifts()
        {
            using var s = StartTests.Start();
            ModConfig.ClanOutpostCaptureSeconds.Value = 10f;
            Found(s, "Ann", "BEAR", 2);
            Found(s, "Host", "WOLF", 1);
            War(s, "Ann", "Host");
            Ward(s, "Host", 1500, 300);
            Ward(s, "Host", 1500, 700, "ClanOutpostFlag");
            var camp = Db.Store.outposts.Single();
            // Ann stands 10 m from the flag, close enough to discover the camp.
            s.Move("Ann", 1500, 690);
            s.Wait(6);                                                   // Ann finds the camp
            s.Command("Ann", "raid", camp.flagUser.ToString(), camp.flagId.ToString());
            s.Wait(15);
            var raid = Db.Store.raids.Single();
            // After 15 seconds the shield still holds progress at 0.
            Assert.Equal(0f, raid.captureProgress);                      // the shield is up
            raid.shieldUntil = ClanDatabase.Now();                       // its time runs out
            // With the shield gone, 15 seconds is more than the 10 s capture time.
            s.Wait(15);
            var shown = s.TakeShown();
            Assert.Contains("Ann: The shield over the camp of [WOLF] has lifted. Take its Flag.", shown);
            // The camp now belongs to BEAR.
            Assert.Equal(Db.ByTag("BEAR").id, camp.clanId);
        }

        [Fact]
        public void BreakingTheRaidedWardRaisesTheRaidersOwnInItsPlace()
        {
            using var s = StartTests.Start();
            var ward = WarOverAWard(s);
            s.Hit("Host", 5000, 300, 300);                               // no raid: the ward stands
            Assert.Single(Db.Store.claims);
            s.Command("Host", "raid", ward.wardUser.ToString(), ward.wardId.ToString());
            // During the raid the same 5000-point hit breaks the ward.
            s.Hit("Host", 5000, 300, 300);
            s.Wait(3);
            // A single claim remains, now owned by WOLF.
            Assert.Equal(Db.ByTag("WOLF").id, Assert.Single(Db.Store.claims).clanId);
            Assert.Contains("Ann: [WOLF] captured your Ward. The base and everything in it now belong to them.", s.TakeShown());
        }
    }
}
