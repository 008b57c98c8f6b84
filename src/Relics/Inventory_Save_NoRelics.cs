/*
 * Keeps relic items out of the local player's saved inventory. The prefix copies the item list
 * into __state and strips relics before Save runs. The finalizer then puts the copy back, whether
 * or not Save threw. A null __state means nothing was stripped, so nothing is restored.
 */
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Relics
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Save))]
    public static class Inventory_Save_NoRelics
    {
        private static readonly FieldInfo Items = AccessTools.Field(typeof(Inventory), "m_inventory");

        /// <summary>
        /// Saves the local player's inventory without relic items; the finalizer puts the full list back.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            var player = Player.m_localPlayer;
            if (player == null || !RelicItems.IsAvailable || __instance != player.GetInventory()) return;

            // If the field lookup failed or the value is not an item list, the inventory is saved
            // unchanged.
            var items = Items?.GetValue(__instance) as List<ItemDrop.ItemData>;
            if (items == null || !items.Exists(i => RelicItems.DefOf(i) != null)) return;

            // The copy is taken before removal, so relics come back in their original order.
            __state = new List<ItemDrop.ItemData>(items);
            items.RemoveAll(i => RelicItems.DefOf(i) != null);
        }

        private static System.Exception Finalizer(Inventory __instance, List<ItemDrop.ItemData> __state, System.Exception __exception)
        {
            if (__state != null && Items?.GetValue(__instance) is List<ItemDrop.ItemData> items)
            {
                // Refilling the same list instance keeps every reference the inventory holds to it
                // valid.
                items.Clear();
                items.AddRange(__state);
            }
            // Returning the exception unchanged rethrows Save's failure; null means Save
            // succeeded.
            return __exception;
        }
    }
}
