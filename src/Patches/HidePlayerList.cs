/*
 * Two player-side patches: the pvp toggle is hidden each time the inventory opens, unless the
 * server lacks Clan Wars, and player input is refused while a Clan Wars screen blocks it.
 */
using ClanWars.Client;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Patches
{
    // The vanilla pvp toggle is hidden, except on a server without Clan Wars.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class InventoryGui_HidePvpToggle_Patch
    {
        static void Postfix(InventoryGui __instance)
        {
            if (__instance?.m_pvp == null) return;
            // Restore gives back a toggle hidden earlier, for example after moving from a Clan
            // Wars server to one without it.
            if (ClanClient.Instance != null && ClanClient.Instance.ServerWithoutClanWars)
            {
                InventoryUiState.Restore();
                return;
            }
            InventoryUiState.HidePvp(__instance.m_pvp.gameObject);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    public static class Player_TakeInput_Patch
    {
        static void Postfix(ref bool __result)
        {
            if (ClanUI.BlocksPlayerInput || Store.StoreWindow.BlocksPlayerInput || Deeds.WarlordWindow.BlocksPlayerInput) __result = false;
        }
    }
}
