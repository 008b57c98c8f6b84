using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace ClanWars.Tests
{
    // Clan Wars with the other mods it looks up by assembly name (stand-ins in stubs/), each put in the world's
    // BepInEx/plugins as a server owner installs it.
    public class ModsTests
    {
        static Session Start(params string[] mods)
        {
            var folder = Path.Combine(Path.GetTempPath(), "cw-test-" + Guid.NewGuid().ToString("N"));
            var plugins = Path.Combine(folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            foreach (var mod in mods) File.Copy(Path.Combine(AppContext.BaseDirectory, "mods", mod + ".dll"), Path.Combine(plugins, mod + ".dll"));
            return Session.StartWithMods(folder);
        }

        [Fact]
        public void APortalInClanModeShowsOnTheMapToItsClanAsPublicAndToOthersNot()
        {
            using var s = Start("TargetPortal");
            Assert.Equal(2, s.Plugins.Count);
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            Assert.NotNull(s.Place("Host", "ClanWard", 330f, 30f));
            s.Wait(5);
            Assert.NotNull(s.Place("Host", "portal_wood", 332f, 30f));
            s.Use("Host", 332f, 30f, alt: true);                 // TargetPortal: private
            s.Use("Host", 332f, 30f, alt: true);                 // back to public, which Clan Wars makes Clan mode
            s.Map(true);
            Assert.Equal(new[] { " (332, 30)" }, s.MapPins());
            s.Map(false);
            s.Command("Host", "leave");
            s.Map(true);
            Assert.Empty(s.MapPins());
            s.Map(false);
            s.Use("Host", 332f, 30f, alt: true);                 // one outside the clan turns it public: taken back
            s.Map(true);
            Assert.Empty(s.MapPins());
        }

        [Fact]
        public void AClanWarHitOnATameIsNotScaledAnotherHitIs()
        {
            using var s = Start("ValheimPlus");
            s.Join("Ann");
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            foreach (var p in new[] { "Host", "Ann" }) { s.Command(p, "enter_war"); s.Command(p, "join_war"); }
            s.Move("Host", 300f, 0f);                           // away from the spawn, where no blow lands
            s.Move("Ann", 310f, 0f);
            var wolf = s.Tame("Host");
            s.Engage(wolf, "Ann");                              // the tame fights Ann: Ann's blows on it are war
            s.Hit(wolf, "Ann", 20f);
            Assert.Equal(80f, wolf.GetHealth());                // not scaled by Valheim Plus
            s.Hit(wolf, null, 20f);
            Assert.Equal(70f, wolf.GetHealth());                // scaled to half
        }

        [Fact]
        public void AWagerTransferWaitsForAsyncSavesDrain()
        {
            using var s = Start("AsyncSave");
            s.Join("Ann");
            s.Command("Host", "create", "WOLF", "1", "1", "Wolves");
            s.Command("Ann", "create", "BEAR", "2", "2", "Bears");
            Assert.NotNull(s.Place("Host", "ClanWard", 330f, 30f));
            Assert.NotNull(s.Place("Ann", "ClanWard", 1000f, 30f));
            s.Wait(5);
            Assert.NotNull(s.Place("Host", "piece_cartographytable", 332f, 30f));
            s.Move("Host", 900f, 30f);                         // the Host discovers BEAR's Ward
            s.Wait(5);
            s.Move("Ann", 1001f, 30f);
            Assert.NotNull(s.Place("Ann", "piece_cartographytable", 1002f, 30f));
            s.Move("Host", 332f, 31f);
            s.Look("Host", 332f, 30f);
            s.Give("Host", "Wood", 10);
            s.Wait(6);
            s.Key(UnityEngine.KeyCode.F4);
            s.TakeShown();
            Assert.True(s.Press("Select"));                     // [BEAR]
            Assert.True(s.Press("Next"));
            Assert.True(s.Press("Next"));
            Assert.True(s.Press("10"));                         // the Wood, all 10
            Assert.True(s.Press("Set amount"));
            Game.instance.SavePlayerProfile(false, false);      // a save AsyncSave writes in the background
            Assert.True(s.Press("Confirm"));
            s.Wait(5);
            Assert.Contains("Host: Your challenge is sent, with your wager.", s.TakeShown());
            Assert.Equal(0, s.Players["Host"].Character.GetInventory().CountItems("$item_wood"));
            var journal = (List<string>)AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "AsyncSave")
                .GetType("AsyncSave.Profile.ProfileSave").GetField("Journal").GetValue(null);
            Assert.Equal(new[] { "queued", "written", "drained", "sync" }, journal);   // the wager's save came after the drain
        }
    }
}
