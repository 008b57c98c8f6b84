/*
 * Shows the player's clan renown, Hacksilver and clan gold beside the crafting station's name. A
 * Harmony postfix on InventoryGui.Update calls Tend on every frame. Tend refreshes at most twice a
 * second. It builds the block on first use, or when a different InventoryGui is passed, then works
 * out each line from ClanClient state and the feature switches. Show turns each row on or off and
 * rewrites its text, and Place lays out the rows that are visible. The built objects and the
 * last-shown strings live in static fields that Build fills and Destroy clears.
 */
namespace ClanWars.Client;

using System;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the clan's renown, its Hacksilver and its gold on the crafting panel.
///
/// The block is anchored to the panel's top right and placed to the right of
/// the crafting station's name. A line is left out when the player has no clan
/// or when its feature is off.
/// </summary>
public static class CraftingPanelInfo
{
    private const float LineH = 22f;
    private const float IconSize = 20f;
    private const float Gap = 6f;
    private const float Inset = 18f;

    private static RectTransform _block;
    private static TMP_Text _season, _silver, _gold;
    private static Image _crown, _coin, _ingot;
    /// <summary>The panel's text as last shown, so the words are only rebuilt when
    /// they would change.</summary>
    private static string _seasonShown, _silverShown, _goldShown;
    private static InventoryGui _builtOn;
    private static float _next;

    internal static void Tend(InventoryGui gui)
    {
        if (gui == null || gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy) return;
        // A refresh happens at most every half second of unscaled time, so it keeps running while
        // the game is paused. A missing block skips this wait.
        if (Time.unscaledTime < _next && _block != null) return;
        _next = Time.unscaledTime + 0.5f;

        // Build destroys any earlier block first, so a block made for an older InventoryGui is
        // never left behind.
        if (_block == null || _builtOn != gui) Build(gui);
        // Build can fail and leave _block null; Tend then tries Build again on its next call.
        if (_block == null) return;

        ClanClient client = ClanClient.Instance;
        ClanStateView state = client.State;
        bool clanned = client.MyClan() != null;

        // Each line is null when it is hidden. A null line hides its row in Show and also leaves
        // it out of the layout in Place.
        string renown = clanned && client.Rules.renownEnabled && state.renown != null
            ? Standing(state.renown) : null;
        string silver = clanned && StoreConfig.On
            ? LocalizationRuntime.Render("Hacksilver " + LocalizationRuntime.Number(state.hacksilver)) : null;
        string gold = clanned && DeedsConfig.On
            ? LocalizationRuntime.Render("Clan gold " + LocalizationRuntime.Number(state.gold)) : null;

        Show(_season, _crown, renown, ref _seasonShown);
        Show(_silver, _coin, silver, ref _silverShown);
        Show(_gold, _ingot, gold, ref _goldShown);
        // Place runs on every refresh, because the position follows the station name, whose width
        // can change.
        Place(gui, renown != null, silver != null, gold != null);
    }

    /// <summary>The clan's renown and its rank in the running season.</summary>
    private static string Standing(UiRenown renown)
    {
        string points = LocalizationRuntime.Number(renown.renown);
        // The running check comes first, so a stopped season shows no points even when the clan
        // has renown.
        if (!renown.running) return LocalizationRuntime.Render("No season is running");
        // A rank of zero or below is treated as unranked.
        if (renown.rank <= 0) return LocalizationRuntime.Render("Renown " + points + " · not ranked this season");
        return LocalizationRuntime.FormatText("ui.clanui.renown_this_season", "Renown {renown} · {rank} this season",
            new System.Collections.Generic.Dictionary<string, string>
        {
            ["renown"] = points,
            ["rank"] = LocalizationRuntime.Ordinal(renown.rank),
        });
    }

    private static void Show(TMP_Text text, Image icon, string line, ref string shown)
    {
        bool on = line != null;
        if (text.gameObject.activeSelf != on) text.gameObject.SetActive(on);
        if (icon.gameObject.activeSelf != on) icon.gameObject.SetActive(on);
        // While a row is hidden, shown becomes null. When the row comes back, its text is written
        // again even if it matches the old text.
        if (on && line != shown) LocalizationRuntime.SetLiteralText(text, line);
        shown = line;
    }

    private static void Build(InventoryGui gui)
    {
        Destroy();

        try
        {
            UiStyle.Harvest();

            _block = UiStyle.MakeRect("ClanWars_CraftingInfo", gui.m_crafting);
            _block.anchorMin = _block.anchorMax = new Vector2(1f, 1f);
            _block.pivot = new Vector2(1f, 0.5f);

            _crown = MakeIcon("Crown", "ui/icons/crown.png");
            _coin = MakeIcon("Hacksilver", "ui/icons/hacksilver.png");
            _ingot = MakeIcon("Gold", "ui/icons/gold.png");

            _season = MakeLine("Season");
            _silver = MakeLine("Silver");
            _gold = MakeLine("Gold");

            _builtOn = gui;
            // Clearing the cache makes the first Show after a rebuild fill in the new, empty
            // texts.
            _goldShown = _silverShown = _seasonShown = null;
        }
        catch (Exception ex)
        {
            // Removes whatever was half built, so _block is null and Tend draws nothing this
            // round.
            Destroy();
            Log.Warn("Could not add the clan's renown and Hacksilver to the crafting panel: " + ex.Message);
        }
    }

    private static Image MakeIcon(string name, string path)
    {
        Image icon = UiStyle.MakeRect(name, _block).gameObject.AddComponent<Image>();
        icon.sprite = ClanArt.LoadSprite(path);
        icon.color = ClanUI.Bright;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        return icon;
    }

    private static TMP_Text MakeLine(string name)
    {
        TextMeshProUGUI text = UiStyle.MakeText(name, _block, "",
            17, ClanUI.Bright, false, TextAlignmentOptions.Left);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        // The text never wraps. It first shrinks, down to 11 from 17, then is cut with an
        // ellipsis.
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.enableAutoSizing = true;
        text.fontSizeMin = 11f;
        text.fontSizeMax = 17f;
        text.raycastTarget = false;
        return text;
    }

    private static void Place(InventoryGui gui, bool season, bool silver, bool gold)
    {
        RectTransform crafting = gui.m_crafting;
        float right = crafting.rect.xMax - Inset;

        // These are the fallbacks used when the station name is hidden or has no rendered text: 90
        // units right of the panel's centre and 40 below its top.
        float left = crafting.rect.center.x + 90f;
        float top = crafting.rect.yMax - 40f;
        TMP_Text station = gui.m_craftingStationName;
        if (station != null && station.gameObject.activeInHierarchy)
        {
            Bounds bounds = station.textBounds;
            if (bounds.size.x > 0f)
            {
                // Takes the right-middle point of the rendered station name and converts it
                // through world space into the crafting panel's space. The block starts 24 units
                // past it and is centred on it, because the pivot's y is 0.5.
                Vector3 corner = crafting.InverseTransformPoint(station.rectTransform.TransformPoint(
                    new Vector3(bounds.max.x, bounds.center.y, 0f)));
                left = corner.x + 24f;
                top = corner.y;
            }
        }
        // Width is at least 140. Since the pivot is on the right, a short gap makes the block
        // reach further left; a 100-unit gap still gives 140.
        float width = Mathf.Max(140f, right - left);

        int lines = (season ? 1 : 0) + (silver ? 1 : 0) + (gold ? 1 : 0);
        // Two visible lines give a height of 44. With no lines, the height stays at 22 so the
        // block keeps a size.
        float height = Mathf.Max(1, lines) * LineH;
        _block.sizeDelta = new Vector2(width, height);
        // The offset is measured from the panel's top-right anchor, so x works out to -Inset,
        // which is -18.
        _block.anchoredPosition = new Vector2(right - crafting.rect.xMax, top - crafting.rect.yMax);

        // Visible rows take consecutive slots one LineH apart, so hidden rows leave no gaps.
        float y = 0f;
        if (season) { PlaceLine(_crown, _season, y, width); y += LineH; }
        if (silver) { PlaceLine(_coin, _silver, y, width); y += LineH; }
        if (gold) PlaceLine(_ingot, _gold, y, width);
    }

    private static void PlaceLine(Image icon, TMP_Text text, float y, float width)
    {
        UiStyle.Place(icon.rectTransform, 0f, y + 1f, IconSize, IconSize);
        // The text gets the width left after the icon and gap: a 140-wide block gives 114.
        UiStyle.Place(text.rectTransform, IconSize + Gap,  y, width - IconSize - Gap, LineH);
    }

    public static void Destroy()
    {
        // Destroying the block's GameObject also removes the icons and texts made as its children.
        if (_block != null) UnityEngine.Object.Destroy(_block.gameObject);
        _block = null;
        _season = _silver = _gold = null;
        _crown = _coin = _ingot = null;
        _builtOn = null;
    }
}

/// <summary>
/// Refreshes the clan's lines on the crafting panel each frame the inventory is
/// updated, and gives up after the first failure.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Update")]
public static class InventoryGui_Update_CraftingInfo
{
    private static bool _failed;

    private static void Postfix(InventoryGui __instance)
    {
        // Once a failure is caught, this patch does nothing more, because nothing resets the flag.
        if (_failed) return;
        try { CraftingPanelInfo.Tend(__instance); }
        catch (Exception ex)
        {
            _failed = true;
            Log.Warn("The clan's renown and Hacksilver could not be shown in the crafting panel: " + ex.Message);
        }
    }
}
