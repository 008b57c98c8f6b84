/*
 * Checks that a started session loads the mod as its only plugin, with every Harmony patch applied
 * and every setting written to the config file, and that the clan server answers chat commands
 * from joined players. Start gives each session a fresh folder under the temp directory, named
 * from a new GUID, and TradeTests builds its sessions through it too. Tests run one at a time
 * because they share static state such as ClanServer.Instance and the ModConfig settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ClanWars;
using ClanWars.Server;
using HarmonyLib;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClanWars.Tests
{
    // The mod started by the host as the loader and the game start it.
    public class StartTests
    {
        internal static Session Start() => Session.Start(Path.Combine(Path.GetTempPath(), "cw-test-" + Guid.NewGuid().ToString("N")));

        [Fact]
        public void PluginAppliesEveryPatchBindsEverySettingAndStartsTheServer()
        {
            using var s = Start();
            Assert.IsType<Plugin>(Assert.Single(s.Plugins));
            // Collects the declaring type of each prefix, postfix, transpiler and finalizer owned
            // by Plugin.Id, across every method Plugin.Patcher has patched.
            var applied = Plugin.Patcher.GetPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == Plugin.Id).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            // A type with a HarmonyPatch attribute counts as missing only if it has no Prepare
            // method, since Harmony's Prepare can turn a patch off at runtime.
            var missing = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any() && AccessTools.Method(t, "Prepare") == null && !applied.Contains(t))
                .Select(t => t.FullName).ToList();
            Assert.Empty(missing);

            var cfg = File.ReadAllText(s.Plugins[0].Config.ConfigFilePath);
            // Reads every static ConfigEntryBase field in the mod's assembly. Fields whose type
            // still has open generic parameters are skipped, as are null fields that were never
            // bound.
            var settings = typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => typeof(BepInEx.Configuration.ConfigEntryBase).IsAssignableFrom(f.FieldType) && !f.FieldType.ContainsGenericParameters)
                .Select(f => (BepInEx.Configuration.ConfigEntryBase)f.GetValue(null)).Where(e => e != null).ToList();
            Assert.True(settings.Count > 50);
            // Each bound setting must appear in the config file as its key followed by " = ".
            Assert.All(settings, e => Assert.Contains(e.Definition.Key + " = ", cfg));
            Assert.NotNull(ClanServer.Instance);
        }

        [Fact]
        public void JoinedPlayersCommandsAreAnsweredByTheServer()
        {
            using var s = Start();
            s.Join("Ann");
            // Clears the join messages so only the two command answers are checked.
            s.TakeShown();
            s.Command("Ann", "info");
            s.Command("Host", "list");
            var shown = s.TakeShown();
            Assert.Contains("Ann: You are not in a clan.", shown);
            Assert.Contains(shown, l => l.StartsWith("Host: No clans exist yet."));
        }
    }
}
