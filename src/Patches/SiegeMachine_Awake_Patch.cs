/*
 * Records each siege machine's aoe in the ram registry as soon as the machine wakes.
 */
using HarmonyLib;

namespace ClanWars.Patches
{
    [HarmonyPatch(typeof(SiegeMachine), "Awake")]
    public static class SiegeMachine_Awake_Patch
    {
        private static void Postfix(SiegeMachine __instance) => AttackClassifier.RegisterRam(__instance);
    }
}
