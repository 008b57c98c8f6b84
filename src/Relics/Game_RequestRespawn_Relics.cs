using HarmonyLib;

namespace ClanWars.Relics
{
    // Lets the relic client act before the respawn request goes through.
    [HarmonyPatch(typeof(Game), "_RequestRespawn")]
    public static class Game_RequestRespawn_Relics
    {
        /// <summary>
        /// First so relic handling sees the state before other prefixes can alter or skip the
        /// respawn.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            RelicClient.BeforeRespawn();
        }
    }
}
