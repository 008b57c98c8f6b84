using System;
using HarmonyLib;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Net;

namespace ClanWars.Patches
{
    /// <summary>
    /// In a world running Clan Wars the map is always on: it is where a clan's standard is looked
    /// for, and where other clans' standards show. The no-map option - Game.m_noMap, the same flag
    /// behind Valheim's `nomap` console command - would hide all of it, so here it is held off for
    /// as long as a server that enforces this is connected. Without one, the player's choice stands.
    /// </summary>
    internal static class ForcedMap
    {
        /// <summary>
        /// A host counts as the server, and a client holds the map once the handshake has welcomed
        /// it or a clan table has arrived.
        /// </summary>
        internal static bool Holds => ClanWars.Util.Compat.IsServer() || Handshake.Welcomed || ClanClient.Instance.HasClanTable;

        /// <summary>Turns the no-map flag back off and, when the map was hidden, brings the small
        /// map back. Only when a server enforces it - without one the player's setting stands.</summary>
        internal static void Keep()
        {
            // Does nothing if the map is already on, so a player with no enforcing server keeps
            // their own choice.
            if (!Game.m_noMap || !Holds) return;
            Game.m_noMap = false;
            Minimap map = Minimap.instance;
            // A hidden map is brought back as the small map, and a map the player opened large is
            // left open.
            if (map != null && map.m_mode == Minimap.MapMode.None)
                map.SetMapMode(Minimap.MapMode.Small);
        }
    }

    /// <summary>Whenever the game updates the no-map flag, it is put back.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.UpdateNoMap))]
    public static class Game_UpdateNoMap_ForcedMap
    {
        /// <summary>
        /// Runs after every update of the flag, so no game path can leave it switched on.
        /// </summary>
        static void Postfix() => ForcedMap.Keep();
    }

    /// <summary>And the `nomap` console command sets that same flag, so it is refused in the same
    /// way - out loud, rather than turning the map off behind the player's back.</summary>
    [HarmonyPatch(typeof(Terminal.ConsoleCommand), nameof(Terminal.ConsoleCommand.RunAction))]
    public static class Terminal_ConsoleCommand_RunAction_ForcedMap
    {
        static bool Prefix(Terminal.ConsoleCommand __instance, Terminal.ConsoleEventArgs args)
        {
            // Any other command, or `nomap` while the map is not held, runs as usual.
            if (__instance == null || !string.Equals(__instance.Command, "nomap", StringComparison.OrdinalIgnoreCase)
                || !ForcedMap.Holds)
                return true;
            // The command is refused, and the reason is told to the player in the console.
            args?.Context?.AddString(LocalizationRuntime.Render("Clan Wars keeps the map on in this world."));
            return false;
        }
    }
}
