// Stand-in for the Valheim Plus mod (assembly ValheimPlus), which Clan Wars looks up by assembly name
// (src/Patches/TamesPatches.cs, ValheimPlusTameBypass), written from that lookup: the class
// ValheimPlus.GameClasses.Character_Damage_Patch with its Prefix and Postfix on Character.Damage. Its plain part: the
// Prefix scales the damage a tamed creature takes by the Tameable setting (TameDamageTaken); the Postfix does nothing.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace ValheimPlus
{
    [BepInPlugin("org.bepinex.plugins.valheim_plus", "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.PatchAll(typeof(ValheimPlusPlugin).Assembly);
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);
    }
}

namespace ValheimPlus.GameClasses
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class Character_Damage_Patch
    {
        // The share of a hit a tame takes ([Tameable] damage taken).
        public static float TameDamageTaken = 0.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(Character __instance, ref HitData hit)
        {
            if (__instance != null && hit != null && __instance.IsTamed()) hit.ApplyModifier(TameDamageTaken);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(Character __instance, ref HitData hit)
        {
        }
    }
}
