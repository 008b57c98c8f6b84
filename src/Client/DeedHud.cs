namespace ClanWars.Client;

using System;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The deed the player has chosen to follow, kept on the game's HUD under the
/// minimap until it is done, so the clan panel need not be kept open for it.
/// </summary>
public static class DeedHud
{
    /// <summary>How long a deed that has just been done stays up.</summary>
    private const float DoneShownSeconds = 8f;

    private static GameObject _root;
    private static TextMeshProUGUI _text;
    /// <summary>Sorted above the clan panel while that panel is open.</summary>
    private static Canvas _canvas;
    /// <summary>The line now showing, so the words are only rebuilt when they would change.</summary>
    private static string _shown, _shownLanguage;
    /// <summary>Where the block was last put, so an unchanged spot is not rewritten
    /// every second.</summary>
    private static Vector2 _underMinimap;

    public static void Update()
    {
        Hud hud = Hud.instance;
        UiDeed deed = DeedFollow.Followed();
        // Hidden when there is nothing to follow, during respawn, travel or a loading fade, while
        // the large map is open, or once a done deed is cleared.
        if (deed == null || !DeedsConfig.On || hud == null || hud.m_rootObject == null || Player.m_localPlayer == null
            || BedRespawn.Active || MoshpitTravel.Active || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
            || Fading(hud) || Cleared(deed))
        {
            if (_root != null) _root.SetActive(false);
            return;
        }

        if (_text == null) Build(hud);
        if (_text == null) return;

        _root.SetActive(true);
        // Kept just under the small minimap.
        PlaceUnderMinimap();
        // While the clan panel is open, the line is drawn above it.
        bool raised = ClanUI.IsVisible;
        // The sorting flag is only written when it changes.
        if (_canvas != null && _canvas.overrideSorting != raised) _canvas.overrideSorting = raised;

        string line = Line(deed);
        string language = LocalizationRuntime.Language;
        // The language is compared by reference, so a language change redraws the same words in
        // the new language.
        if (line == _shown && ReferenceEquals(language, _shownLanguage)) return;
        _shown = line;
        _shownLanguage = language;
        LocalizationRuntime.SetLiteralText(_text, line);
    }

    /// <summary>A player-versus-player deed that was done long enough ago is no
    /// longer shown.</summary>
    private static bool Cleared(UiDeed deed)
        => deed.State == DeedState.Done && deed.IsPvp
           && ClanDatabase.Now() - deed.doneAt > DoneShownSeconds;

    private static string Line(UiDeed deed)
    {
        string line = DeedNames.Line(deed);
        if (deed.State == DeedState.Ready)
            line += "  <color=#7CFC00>" + LocalizationRuntime.Render("Ready for the Warlord") + "</color>";
        else if (deed.State == DeedState.Done)
            line += "  <color=#7CFC00>" + LocalizationRuntime.Render("Done") + "</color>";
        return line;
    }

    private static void PlaceUnderMinimap()
    {
        Minimap map = Minimap.instance;
        RectTransform small = map != null && map.m_smallRoot != null
            ? map.m_smallRoot.GetComponent<RectTransform>() : null;
        RectTransform box = _root.GetComponent<RectTransform>();

        Vector2 position;
        float width;
        if (small != null)
        {
            Vector3[] corners = new Vector3[4];
            small.GetWorldCorners(corners);
            RectTransform hud = Hud.instance.m_rootObject.GetComponent<RectTransform>();
            Vector2 bottomLeft = hud.InverseTransformPoint(corners[0]);
            // Corner 0 is bottom left and corner 3 is bottom right of the minimap in world space;
            // both are moved into the HUD's space.
            Vector2 bottomRight = hud.InverseTransformPoint(corners[3]);

            width = Mathf.Max(260f, bottomRight.x - bottomLeft.x);
            // Pinned to the HUD's top right with the block's top 6 units below the minimap's
            // bottom edge.
            position = new Vector2(bottomRight.x - hud.rect.xMax, bottomRight.y - hud.rect.yMax - 6f);
        }
        else
        {
            // Without a small minimap, a fixed spot near the top right is used.
            position = new Vector2(-20f, -230f);
            width = 260f;
        }

        // Skipped when position and width are unchanged, so the layout is not dirtied every frame.
        if (position == _underMinimap && Mathf.Approximately(box.sizeDelta.x, width)) return;
        _underMinimap = position;

        box.anchorMax = box.anchorMin = new Vector2(1f, 1f);
        box.pivot = new Vector2(1f, 1f);
        box.anchoredPosition = position;
        box.sizeDelta = new Vector2(width, 26f);
    }

    private static bool Fading(Hud hud)
        => hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy
           && hud.m_loadingScreen.alpha > 0.01f;

    private static void Build(Hud hud)
    {
        try
        {
            UiStyle.Harvest();
            Image block = UiStyle.MakeBlock("ClanWars_DeedHud", hud.m_rootObject.transform,
                new Color(0.04f, 0.05f, 0.06f, 0.6f));
            block.raycastTarget = false;
            _root = block.gameObject;

            _text = UiStyle.MakeText("L", block.transform, "",
                14, ClanUI.Bright, false, TextAlignmentOptions.Center);
            _text.raycastTarget = false;
            UiStyle.Stretch(_text.rectTransform, 3f);

            // A canvas of its own, so it can be sorted above the clan panel.
            _canvas = _root.AddComponent<Canvas>();
            _canvas.sortingOrder = 5001;
            _canvas.overrideSorting = false;
            _shown = null;
            // NaN never equals any position, so the first placement always goes through.
            _underMinimap = new Vector2(float.NaN, float.NaN);
        }
        catch { Destroy(); throw; }
    }

    public static void Destroy()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _canvas = null;
        _text = null;
        _shown = null;
    }
}
