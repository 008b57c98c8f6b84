using System;
using System.IO;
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
            Assert.NotNull(s.Place("Host", "ClanWard", 30f, 30f));
            s.Wait(5);
            Assert.NotNull(s.Place("Host", "portal_wood", 32f, 30f));
            s.Use("Host", 32f, 30f, alt: true);                 // TargetPortal: private
            s.Use("Host", 32f, 30f, alt: true);                 // back to public, which Clan Wars makes Clan mode
            s.Map(true);
            Assert.Equal(new[] { " (32, 30)" }, s.MapPins());
            s.Map(false);
            s.Command("Host", "leave");
            s.Map(true);
            Assert.Empty(s.MapPins());
            s.Map(false);
            s.Use("Host", 32f, 30f, alt: true);                 // one outside the clan turns it public: taken back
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
            var wolf = s.Tame("Host");
            s.Engage(wolf, "Ann");                              // the tame fights Ann: Ann's blows on it are war
            s.Hit(wolf, "Ann", 20f);
            Assert.Equal(80f, wolf.GetHealth());                // not scaled by Valheim Plus
            s.Hit(wolf, null, 20f);
            Assert.Equal(70f, wolf.GetHealth());                // scaled to half
        }
    }
}
