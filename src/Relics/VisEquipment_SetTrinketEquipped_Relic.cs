/*
 * When a trinket change goes through, reads the private trinket instance list and visual object by
 * reflection and passes them with the hash to RelicModels.OnTrinket. Exceptions are caught so
 * equipping continues, and a warning is logged.
 */
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics
{
    [HarmonyPatch(typeof(VisEquipment), "SetTrinketEquipped")]
    public static class VisEquipment_SetTrinketEquipped_Relic
    {
        private static readonly FieldInfo Instances = AccessTools.Field(typeof(VisEquipment), "m_trinketItemInstances");
        private static readonly FieldInfo Visual = AccessTools.Field(typeof(VisEquipment), "m_visual");

        private static float _nextWarning;

        /// <summary>
        /// When the trinket changes, hands the new trinket instances and the visual to the relic models.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int hash, bool __result)
        {
            // False means the original method made no change, so the relic models are left alone.
            if (!__result) return;
            try
            {
                // A missing field or wrongly typed value reaches OnTrinket as null.
                RelicModels.OnTrinket(__instance, hash,
                    Instances?.GetValue(__instance) as List<GameObject>,
                    Visual?.GetValue(__instance) as GameObject);
            }
            catch (System.Exception e)
            {
                // Warn at most once a minute.
                if (Time.realtimeSinceStartup < _nextWarning) return;
                // Example: a failure at 100 s logs, one at 130 s is dropped, and one at 161 s logs
                // again.
                _nextWarning = Time.realtimeSinceStartup + 60f;
                Log.Warn("Relic necklace could not be placed: " + e.Message);
            }
        }
    }
}
