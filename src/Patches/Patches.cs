/*
 * Three Harmony patches on Container shut chests for which ChestLock.Shut is true: access checks
 * fail, interaction is refused with an explanation, and the hover text says why.
 */
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Patches {
    // A chest on ground no clan holds stays shut: it cannot be opened, and its hover
    // text says why.
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    public static class Container_CheckAccess_Ground {
        private static void Postfix(Container __instance, ref bool __result) {
            // Only turns a granted access into a denial; an access already denied is left alone.
            if (__result && ChestLock.Shut(__instance)) {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class Container_Interact_Ground {
        private static bool Prefix(Container __instance, ref bool __result) {
            if (!ChestLock.Shut(__instance)) {
                return true;
            }
            ChestLock.Explain();
            __result = false;
            // Returning false skips the game's Interact, so the caller sees the false result set
            // here.
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    public static class Container_GetHoverText_Ground {
        private static void Postfix(Container __instance, ref string __result) {
            if (!ChestLock.Shut(__instance)) {
                return;
            }
            string text = __instance.GetHoverName()
                + "\n<color=#FF6060>Shut - no clan holds this ground</color>";
            // The note is passed through the game's localizer when it exists, and otherwise shown
            // as written.
            __result = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
    }
}
