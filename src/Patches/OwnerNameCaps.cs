using System;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Patches
{
    // Owner and creator names shown on beds, tombstones, wards and crafted items
    // get the same capitalisation as the nameplates.
    [HarmonyPatch(typeof(Bed), "GetOwnerName")]
    public static class Bed_GetOwnerName_Caps
    {
        static void Postfix(ref string __result) => __result = Names.Caps(__result);
    }

    [HarmonyPatch(typeof(TombStone), "GetOwnerName")]
    public static class TombStone_GetOwnerName_Caps
    {
        static void Postfix(ref string __result) => __result = Names.Caps(__result);
    }

    [HarmonyPatch(typeof(PrivateArea), "GetCreatorName")]
    public static class PrivateArea_GetCreatorName_Caps
    {
        static void Postfix(ref string __result) => __result = Names.Caps(__result);
    }

    // The crafter's name is swapped for the tooltip only and put back afterwards,
    // so the item itself keeps the name it was made with.
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class ItemData_GetTooltip_Caps
    {
        static void Prefix(ItemDrop.ItemData item, out string __state)
        {
            __state = null;
            // A null state tells the finalizer there is nothing to put back.
            if (item == null || string.IsNullOrEmpty(item.m_crafterName)) return;

            __state = item.m_crafterName;
            item.m_crafterName = Names.Caps(item.m_crafterName);
        }

        // A finalizer runs even if the tooltip throws, so the crafter's name is always restored;
        // the exception is passed on unchanged.
        static Exception Finalizer(Exception __exception, ItemDrop.ItemData item, string __state)
        {
            if (item != null && __state != null)
            {
                item.m_crafterName = __state;
            }
            return __exception;
        }
    }
}
