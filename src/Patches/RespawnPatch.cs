using ClanWars.Client;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // Respawning in camp touches the game at three small hooks.
    //
    //   Game_RequestRespawn_Patch  a respawn request that BedRespawn takes over
    //                               is not passed on to the game.
    //   Minimap_Update_Respawn     while the picker is open it runs in place of
    //                               the minimap's own update.
    //   Hud_UpdateBlackScreen      while the picker is open the game's loading
    //                               screen is hidden.
    [HarmonyPatch(typeof(Game), nameof(Game.RequestRespawn))]
    public static class Game_RequestRespawn_Patch
    {
        /// <summary>
        /// A true return from Intercept means BedRespawn has taken the request, so the game never
        /// sees it.
        /// </summary>
        static bool Prefix(float delay, bool afterDeath) =>
            !BedRespawn.Intercept(delay, afterDeath);
    }

    // The picker's own map is drawn by BedRespawn itself, so the minimap's
    // update is skipped while it is open.
    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class Minimap_Update_Respawn
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Minimap __instance)
        {
            if (!BedRespawn.Active) return true;

            BedRespawn.MapTick(__instance);
            return false;
        }
    }

    // UpdateBlackScreen reconciles the loading screen with whatever fade is in
    // flight; while the picker is open the widget is forced clear and hidden.
    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    public static class Hud_UpdateBlackScreen_Respawn
    {
        static void Postfix(Hud __instance)
        {
            if (!BedRespawn.Active) return;
            if (__instance.m_loadingScreen == null) return;

            // The alpha is zeroed as well as the object hidden, so the screen stays invisible if
            // the object is re-enabled.
            __instance.m_loadingScreen.alpha = 0f;
            __instance.m_loadingScreen.gameObject.SetActive(false);
        }
    }

    // Only the player's own bed counts as a bed nearby; a bed someone else owns
    // is treated as no bed.
    [HarmonyPatch(typeof(Game), "FindBedNearby")]
    public static class Game_FindBedNearby_Patch
    {
        static void Postfix(ref Bed __result)
        {
            if (__result == null) return;

            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            long mine = profile != null ? profile.GetPlayerID() : 0L;
            // Without a known local id the game's choice is left alone.
            if (mine == 0) return;

            ZNetView view = __result.GetComponent<ZNetView>();
            // An invalid view counts as owner 0, so such a bed is dropped.
            long owner = view != null && view.IsValid()
                ? view.GetZDO().GetLong(ZDOVars.s_owner, 0L)
                : 0L;
            if (owner != mine) __result = null;
        }
    }
}
