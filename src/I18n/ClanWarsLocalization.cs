/*
 * Harmony patches pass game and mod text through LocalizationRuntime before it is shown. Localize
 * input, center notices and moshpit hover names are rendered whole. This mod's trinket and relic
 * tooltips have their description and equip-effect text swapped for rendered forms. Every
 * TextMeshPro text assignment goes through PrepareText. Name plate and map pin drawing is wrapped
 * in EnterPlayerText and LeavePlayerText calls, which tell the runtime that player-written names
 * are being drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ClanWars.Util;
using TMPro;
using UnityEngine;

namespace ClanWars.I18n;

[HarmonyPatch(typeof(Localization), nameof(Localization.Localize), typeof(string))]
internal static class ClanWarsLocalizationPatch
{
    private static void Prefix(ref string text)
    {
        // When BindingOnly is set, the text reaches Localize unchanged.
        if (!LocalizationRuntime.BindingOnly)
            text = LocalizationRuntime.Render(text);
    }
}

[HarmonyPatch]
internal static class ClanWarsPlayerTextLocalizationPatch
{
    private static List<MethodBase> Targets()
    {
        var methods = new List<MethodBase>();
        foreach (var method in new MethodBase[]
        {
            AccessTools.Method(typeof(EnemyHud), "ShowHud"),
            AccessTools.Method(typeof(EnemyHud), "UpdateHuds"),
            AccessTools.Method(typeof(Minimap.PinNameData), nameof(Minimap.PinNameData.SetTextAndGameObject)),
        })
        {
            // AccessTools.Method gives null for a method this game lacks; dropping nulls lets the
            // remaining targets still be patched.
            if (method != null) methods.Add(method);
        }
        return methods;
    }

    private static bool Prepare()
    {
        // Returning false makes Harmony skip the whole class, so TargetMethods is never asked for
        // an empty list.
        if (Targets().Count > 0)
            return true;

        Log.Warn("Player-written names on name plates and map pins could not be kept out of translation: this game has none of the methods that draw them.");
        return false;
    }

    private static IEnumerable<MethodBase> TargetMethods() => Targets();

    private static void Prefix(out bool __state)
    {
        LocalizationRuntime.EnterPlayerText();
        // __state is set only after EnterPlayerText has returned, so the finalizer leaves only a
        // section that was entered.
        __state = true;
    }

    /// <summary>
    /// A finalizer runs even when the patched method throws, so every enter gets its matching
    /// leave.
    /// </summary>
    private static void Finalizer(bool __state)
    {
        if (__state)
            LocalizationRuntime.LeavePlayerText();
    }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ClanWarsItemTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        try
        {
            if (item?.m_shared == null || string.IsNullOrEmpty(__result))
                return;
            // Only this mod's own items: their description and effect text come from this mod.
            if (Store.StoreItems.TrinketOf(item) == null && Relics.RelicItems.DefOf(item) == null)
                return;

            string description = item.m_shared.m_description;
            // Only the leading copy of the raw description is swapped: with description "abc" and
            // result "abc\nStats", the result becomes Render("abc") + "\nStats".
            if (!string.IsNullOrEmpty(description) && __result.StartsWith(description, StringComparison.Ordinal))
                __result = LocalizationRuntime.Render(description) + __result.Substring(description.Length);

            var effect = item.m_shared.m_equipStatusEffect;
            if (effect == null)
                return;

            // Matching the orange color tags limits the swap to the spot where the effect name is
            // shown.
            if (!string.IsNullOrEmpty(effect.m_name))
                __result = __result.Replace("<color=orange>" + effect.m_name + "</color>",
                    "<color=orange>" + LocalizationRuntime.Render(effect.m_name) + "</color>");
            if (!string.IsNullOrEmpty(effect.m_tooltip))
            {
                string rendered = LocalizationRuntime.Render(effect.m_tooltip);
                // When Render hands back the same text, the Replace scan over the tooltip is
                // skipped.
                if (!ReferenceEquals(rendered, effect.m_tooltip) && rendered != effect.m_tooltip)
                    __result = __result.Replace(effect.m_tooltip, rendered);
            }
        }
        catch (Exception)
        {
            // Tooltip text is decoration: never break the game's own rendering.
        }
    }
}

[HarmonyPatch(typeof(ClanWars.Client.ClanCenterNotice), nameof(ClanWars.Client.ClanCenterNotice.Show))]
internal static class ClanWarsCenterNoticeLocalizationPatch
{
    private static void Prefix(ref string text)
    {
        text = LocalizationRuntime.Render(text);
    }
}

[HarmonyPatch(typeof(ClanWars.Moshpits.MoshpitStone), nameof(ClanWars.Moshpits.MoshpitStone.GetHoverName))]
internal static class ClanWarsMoshpitHoverNameLocalizationPatch
{
    private static void Postfix(ref string __result)
    {
        __result = LocalizationRuntime.Render(__result);
    }
}

[HarmonyPatch(typeof(TMP_Text), "set_text")]
internal static class ClanWarsTmpTextPatch
{
    private static void Prefix(TMP_Text __instance, ref string value)
    {
        // PrepareText can rewrite value before the setter stores it.
        LocalizationRuntime.PrepareText(__instance, ref value);
    }
}
