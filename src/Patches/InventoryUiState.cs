/*
 * Remembers one pvp toggle object and whether it was active, so it can be hidden again and again
 * and later returned to its first state.
 */
using UnityEngine;

namespace ClanWars.Patches
{
    // Hides the vanilla pvp toggle and gives it back as it was.
    public static class InventoryUiState
    {
        static GameObject _pvp;
        static bool _wasActive;

        public static void HidePvp(GameObject pvp)
        {
            if (pvp == null) return;
            // The state is taken only when a new object arrives; otherwise a second HidePvp on the
            // same, already hidden toggle would record it as inactive.
            if (_pvp != pvp)
            {
                Restore();
                _pvp = pvp;
                _wasActive = pvp.activeSelf;
            }
            pvp.SetActive(false);
        }

        public static void Restore()
        {
            if (_pvp != null) _pvp.SetActive(_wasActive);
            _pvp = null;
            _wasActive = false;
        }
    }
}
