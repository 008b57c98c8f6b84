/*
 * After the networked scene wakes, a Harmony postfix sets up moshpit prefabs, then portals.
 */
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Moshpits
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Moshpit
    {
        private static void Postfix()
        {
            MoshpitPrefabs.Setup();
            MoshpitPortals.Setup();
        }
    }
}
