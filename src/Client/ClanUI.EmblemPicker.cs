/*
 * Draws clan emblems and lets the player pick one from a grid. `EmblemIcon` and `EmblemField`
 * reuse named controls and retint them on every draw. The dropdown in `EmblemField` calls
 * `OpenEmblemPicker`, which builds an overlay under `_root` and records where pad focus came from.
 * `CloseEmblemPicker` destroys that overlay and hands focus back. `AskForEmblem` opens the picker
 * by itself, at most once per `_askedEmblem`, for a leader whose clan has no emblem. The same file
 * builds the guide side panel, its button-driven scrolling and its toggle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClanWars.Client;

public static partial class ClanUI
{
    /// <summary>
    /// Ids that are not emblems return null, and callers hide their `Image` when the sprite is
    /// null.
    /// </summary>
    private static Sprite EmblemSprite(int emblemId)
    {
        if (!ClanEmblems.IsEmblem(emblemId)) return null;
        return ClanArt.LoadSprite("emblems/cw_emblem_" + ClanEmblems.KeyOf(emblemId) + ".png");
    }

    // A crest in the clan's colour, hidden when the clan has none.
    private static Image EmblemIcon(float y, float x, float size, int emblemId, int colourId)
    {
        // The factory only creates a bare `Image`. Sprite, colour, visibility and placement are
        // set on every call.
        Image icon = Reuse("EmblemIcon", () =>
        {
            Image made = UiStyle.MakeRect("EmblemIcon", _content).gameObject.AddComponent<Image>();
            made.preserveAspect = true;
            made.raycastTarget = false;
            return made;
        });
        icon.sprite = EmblemSprite(emblemId);
        icon.color = ClanColours.Of(colourId, UiStyle.Parchment);
        icon.enabled = icon.sprite != null;
        UiStyle.Place(icon.rectTransform, x, y, size, size);
        return icon;
    }

    // The dropdown reads like the rest of the panel. The mark beside the name is tinted with the
    // clan's colour.
    private static void EmblemField(float y, float x, float width, int selected, int colourId,
                                    Action<int> pick, string ownClanId = null)
    {
        Button button = Reuse("EmblemDropdown", () => UiStyle.MakeButton("B_EmblemDropdown",
            _content, "", width, 28f, null));
        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        LocalizationRuntime.SetLocalizedText(label, ClanEmblems.IsEmblem(selected)
            ? ClanEmblems.NameOf(selected) : "Emblem");
        label.color = ClanEmblems.IsEmblem(selected) ? UiStyle.Parchment : UiStyle.Dim;
        UiStyle.Place(button.GetComponent<RectTransform>(), x, y, width, 28f);
        // The button is reused across redraws, so old listeners are cleared first. Without this,
        // each redraw would add another handler and one click would open the picker several times.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => OpenEmblemPicker(selected, colourId, pick, ownClanId, false, button));
        // The mark and the arrow are looked up by name and created only the first time, so
        // repeated draws do not stack children.
        RectTransform mark = button.transform.Find("EmblemMark") as RectTransform;
        if (mark == null)
        {
            mark = UiStyle.MakeRect("EmblemMark", button.transform);
            Image markArt = mark.gameObject.AddComponent<Image>();
            markArt.preserveAspect = true;
            markArt.raycastTarget = false;
        }
        Image img = mark.GetComponent<Image>();
        img.sprite = EmblemSprite(selected);
        img.color = ClanColours.Of(colourId, UiStyle.Parchment);
        img.enabled = img.sprite != null;
        UiStyle.Place(mark, 6f, 2f, 24f, 24f);
        UiStyle.Stretch(label.rectTransform, 0f);
        // The 36 px left inset clears the 24 px mark placed at x = 6, and the 24 px right inset
        // leaves room for the arrow.
        label.rectTransform.offsetMin = new Vector2(36f, 2f);
        label.rectTransform.offsetMax = new Vector2(-24f, -2f);
        RectTransform arrow = button.transform.Find("DropdownArrow") as RectTransform;
        if (arrow == null)
            arrow = UiStyle.MakeText("DropdownArrow", button.transform, "▼",
                12, UiStyle.Parchment, false, TextAlignmentOptions.Left).rectTransform;
        UiStyle.Place(arrow, width - GuidePad - 3f, 6f, 16f, GuidePad);
    }

    // A grid of the bundled crests. Crests already taken dim and do not answer.
    private static void OpenEmblemPicker(int selected, int colourId, Action<int> pick, string ownClanId,
                                         bool asked = false, Selectable from = null)
    {
        // When no source control is passed, the current event-system selection is recorded so
        // focus can return to it on close.
        if (from == null)
        {
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current != null)
                from = current.GetComponent<Selectable>();
        }
        // Any open colour dropdown or earlier picker is closed first, so only one overlay exists
        // at a time.
        CloseColourDropdown();
        CloseEmblemPicker();
        if (_root == null) return;
        _emblemPickerFrom = from;
        RectTransform parent = (RectTransform)_root.transform;
        _emblemPicker = UiStyle.MakeRect("EmblemMenu", parent);
        UiStyle.Stretch(_emblemPicker, 0f);
        // A full-screen backdrop closes the picker when clicked. It is darker when the picker was
        // opened by `AskForEmblem`.
        Image dismiss = UiStyle.MakeBlock("Dismiss", _emblemPicker,
            new Color(0f, 0f, 0f, asked ? 0.55f : 0.3f));
        UiStyle.Stretch(dismiss.rectTransform, 0f);
        dismiss.gameObject.AddComponent<Button>().onClick.AddListener(CloseEmblemPicker);
        // This is ceiling division. For example, 10 emblems in 4 columns give (10+3)/4 = 3 rows.
        int rows = (ClanEmblems.Count + EmblemCols - 1) / EmblemCols;
        float w = 424f + 40f;
        float h = 92f + rows * EmblemCell + (rows - 1) * EmblemGap + 20f;
        RectTransform box = UiStyle.MakePanel("Emblems", _emblemPicker).rectTransform;
        // The box is centred in `_root`. Its top never sits above `GuideGap` when the panel is
        // shorter than the box.
        UiStyle.Place(box, (parent.rect.width - w) / 2f,
                      Mathf.Max(GuideGap, (parent.rect.height - h) / 2f), w, h);
        UiStyle.Place(UiStyle.MakeText("Title", box, asked ? "Choose your clan's emblem" : "Clan emblem",
            20, UiStyle.Gold, true, TextAlignmentOptions.Left).rectTransform,
            20f, CardPad, w - 40f, 28f);
        TMP_Text caption = UiStyle.MakeText("T", box,
            ClanEmblems.IsEmblem(selected) ? ClanEmblems.NameOf(selected) : "", 16,
            UiStyle.Parchment, false, TextAlignmentOptions.Left);
        UiStyle.Place(caption.rectTransform, 20f, 46f, w - 40f, 26f);
        HashSet<int> taken = ClanClient.Instance.TakenEmblems(colourId, ownClanId);
        Color tint = ClanColours.Of(colourId, UiStyle.Parchment);
        Selectable first = null;
        for (int i = 0; i < ClanEmblems.Count; i++)
        {
            var e = ClanEmblems.All[i];
            float x = 20f + (i % EmblemCols) * (EmblemCell + EmblemGap);
            float ty = 84f + (i / EmblemCols) * (EmblemCell + EmblemGap);
            // The gold halo is created before the cell, so it sits behind the cell and shows as a
            // 3 px frame.
            if (e.Id == selected)
            {
                Image halo = UiStyle.MakeBlock("Picked", box, UiStyle.Gold);
                halo.raycastTarget = false;
                UiStyle.Place(halo.rectTransform, x - 3f, ty - 3f, EmblemCell + 6f, EmblemCell + 6f);
            }
            // Taken emblems stay visible but cannot be clicked. Their tint drops to 30% brightness
            // at 0.6 alpha.
            bool available = !taken.Contains(e.Id);
            Button cell = UiStyle.MakeButton($"B_Emblem_{e.Key}", box, "", EmblemCell, EmblemCell,
                () => { CloseEmblemPicker(); pick(e.Id); });
            cell.interactable = available;
            UiStyle.Place(cell.GetComponent<RectTransform>(), x, ty, EmblemCell, EmblemCell);
            RectTransform iconRT = UiStyle.MakeRect("Art", cell.transform);
            Image icon = iconRT.gameObject.AddComponent<Image>();
            icon.sprite = EmblemSprite(e.Id);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.color = available ? tint
                : new Color(tint.r * 0.3f, tint.g * 0.3f, tint.b * 0.3f, 0.6f);
            UiStyle.Place(iconRT, 6f, 6f, EmblemCell - 12f, EmblemCell - 12f);
            int id = e.Id;
            EventTrigger hover = cell.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry preview = new() { eventID = EventTriggerType.PointerEnter };
            preview.callback.AddListener(_ => caption.text = LocalizationRuntime.Render(ClanEmblems.NameOf(id)));
            hover.triggers.Add(preview);
            // Initial focus is the selected crest if it is available, otherwise the first
            // available one. If every crest is taken, focus is null.
            if (first == null && available) first = cell;
            if (id == selected && available) first = cell;
        }
        PadNav.Open(new PadNav.Page
        {
            root = box,
            initialFocus = first,
            back = CloseEmblemPicker,
            close = CloseEmblemPicker,
            // Pad focus names the crest the way the pointer does.
            reveal = s =>
            {
                // The focused control is matched to a crest by its `B_Emblem_` name, mirroring the
                // hover caption.
                if (s == null) return;
                for (int k = 0; k < ClanEmblems.Count; k++)
                    if (s.name == "B_Emblem_" + ClanEmblems.All[k].Key)
                        caption.text = LocalizationRuntime.Render(ClanEmblems.NameOf(ClanEmblems.All[k].Id));
            }
        });
    }

    /// <summary>
    /// Repeated calls do nothing once `_emblemPicker` is null, so the backdrop, a cell and pad back
    /// can all call this.
    /// </summary>
    private static void CloseEmblemPicker()
    {
        if (_emblemPicker == null) return;
        // The source control is read before the field is cleared, and focus goes back to it only
        // while the panel is still visible.
        Selectable back = _emblemPickerFrom;
        _emblemPickerFrom = null;
        PadNav.Forget();
        UnityEngine.Object.Destroy(_emblemPicker.gameObject);
        _emblemPicker = null;
        if (IsVisible) OpenToPad(back);
        _dirty = true;
    }

    private static void AskForEmblem()
    {
        // The auto-prompt never stacks on another overlay and never runs on the own-clan or
        // battle-table views.
        if (_askedEmblem || _emblemPicker != null || _colourDropdown != null || OwnPanel || BattleTableView)
            return;
        // The prompt waits until a pending rebuild has run.
        if (_dirty) return;
        ClanClient client = ClanClient.Instance;
        SyncClan mine = client.MyClan();
        if (mine == null || !client.HasClanTable || ClanEmblems.IsEmblem(mine.emblemId)
            || !client.MyRankAtLeast(ClanRank.Leader))
            return;
        // `_askedEmblem` is set before opening, so closing the picker without a pick does not
        // prompt again.
        _askedEmblem = true;
        _dirty = true;
        // The pick is sent as an `emblem` command, with the id formatted using invariant digits.
        OpenEmblemPicker(0, mine.colourId, id => Cmd("emblem",
            id.ToString(CultureInfo.InvariantCulture)), mine.id, true);
    }

    private static bool PointerOverGuide() => _guide != null && _guide.gameObject.activeInHierarchy
        && RectTransformUtility.RectangleContainsScreenPoint(_guide, Input.mousePosition, null);

    private static bool GuideShown => ModConfig.ShowGuide.Value;

    // The guide hangs off the panel's right edge.
    private static void BuildGuide(RectTransform panel)
    {
        Image art = UiStyle.MakePanel("ClanWarsGuide", panel);
        art.raycastTarget = true;
        _guide = art.rectTransform;
        // The guide is anchored to the panel's top-right corner with its pivot on its own left
        // edge. The positive `GuideGap` offset therefore places it just outside the panel's right
        // edge.
        _guide.anchorMin = _guide.anchorMax = new Vector2(1f, 1f);
        _guide.pivot = new Vector2(0f, 1f);
        _guide.anchoredPosition = new Vector2(GuideGap, 0f);
        _guide.sizeDelta = new Vector2(GuideW, PanelH);
        _guideTitle = UiStyle.MakeText("Title", _guide, "", 22, UiStyle.Gold, true,
                                       TextAlignmentOptions.Left);
        BoundedTextFit.Wrap(_guideTitle);
        // The lesson scrolls inside a mask with the arrow buttons rather than resizing to fit.
        _guideViewport = UiStyle.MakeRect("GuideViewport", _guide);
        // The mask clips the body to the viewport. The clear `Image` gives the viewport a graphic
        // without drawing anything.
        _guideViewport.gameObject.AddComponent<RectMask2D>();
        _guideViewport.gameObject.AddComponent<Image>().color = Color.clear;
        _guideBody = UiStyle.MakeText("Body", _guideViewport, "", 15, UiStyle.Parchment, false,
                                      TextAlignmentOptions.Left);
        _guideBody.alignment = TextAlignmentOptions.TopLeft;
        BoundedTextFit.Wrap(_guideBody);
        _guideScroll = _guideViewport.gameObject.AddComponent<ScrollRect>();
        _guideScroll.viewport = _guideViewport;
        _guideScroll.content = _guideBody.rectTransform;
        _guideScroll.horizontal = false;
        _guideScroll.movementType = ScrollRect.MovementType.Clamped;
        // Zero sensitivity turns off wheel scrolling, so only the arrow buttons move the lesson.
        _guideScroll.scrollSensitivity = 0f;
        _guideScroll.inertia = false;
        _guideKeys = UiStyle.MakeText("Keys", _guide, "", 13, UiStyle.Dim, false, TextAlignmentOptions.Left);
        BoundedTextFit.Wrap(_guideKeys);
        _guideUp = UiStyle.MakeButton("B_GuideUp", _guide, "▲", 40f, 26f,
            () => ScrollGuide(1f));
        _guideDown = UiStyle.MakeButton("B_GuideDown", _guide, "▼", 40f, 26f,
            () => ScrollGuide(-1f));
    }

    // Each press moves the lesson by three quarters of the view.
    private static void ScrollGuide(float direction)
    {
        // The step is three quarters of the viewport, converted to normalized units. With a 400 px
        // view and a 1000 px body, overflow is 600 and each press moves 300/600 = 0.5. Direction
        // +1 moves toward the top, and a body that fits is left alone.
        float overflow = _guideBody.rectTransform.rect.height - _guideViewport.rect.height;
        if (overflow > 0f)
            _guideScroll.verticalNormalizedPosition = Mathf.Clamp01(_guideScroll.verticalNormalizedPosition
                + direction * _guideViewport.rect.height * 0.75f / overflow);
    }

    private static void MakeGuideButton(RectTransform parent, int fromClose)
    {
        _guideToggle = UiStyle.MakeButton("GuideButton", parent, "Guide", HeaderW, 30f,
                                          ToggleGuide);
        // Each step of `fromClose` moves the button a further 84 px from the top-right corner.
        RectExtensions.SetPositionTopRight(_guideToggle.GetComponent<RectTransform>(),
            PanelW, 26f + fromClose * 84f, GuidePad, HeaderW, 30f);
        BoundedTextFit.AttachButton(_guideToggle, RequestLayout, true);
    }

    private static void ToggleGuide()
    {
        // The guide's visibility is stored in `ModConfig`, and `_dirty` is set so the panel
        // rebuilds with or without it.
        ModConfig.ShowGuide.Value = !ModConfig.ShowGuide.Value;
        _dirty = true;
    }
}
