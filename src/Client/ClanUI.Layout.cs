/*
 * Builds, lays out and scrolls the clan panel on the game HUD, and moves pad focus and tabs
 * through it. Build creates the frame widgets once. Refresh picks a page and lets a page builder
 * append row-drawing actions. LayoutFrame then positions the frame, and DrawMeasuredRows draws
 * each action into a retained row, measures it, and stacks it as a pinned or a scrollable row.
 * Reuse and SetRowText let a redraw keep the controls a row made before, as long as their key and
 * type still match. ScrollRows turns the row-based `_scroll` into a pixel offset and a footer
 * hint, and Destroy resets all shared static state so Build can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client {
  public static partial class ClanUI {
    /// <summary>
    /// Finds the control nearest the top-left: highest centre first, with centres within GuideGap
    /// of each other vertically treated as one line, where the leftmost wins. For example, a
    /// control slightly lower but further left replaces the current best if the height difference
    /// is no more than GuideGap.
    /// </summary>
    private static Selectable TopControl() {
      Selectable best = null;
      Vector2 bestAt = Vector2.zero;
      void Consider(Selectable s) {
        if (s == null || !s.gameObject.activeInHierarchy || !s.IsInteractable()) return;
        RectTransform r = s.transform as RectTransform;
        if (r == null) return;
        // Compares world-space centres so that controls under different parents, such as row
        // content and the alert or guide buttons, are measured in one space.
        Vector2 at = r.TransformPoint(r.rect.center);
        if (best == null || at.y > bestAt.y + GuideGap
            || (Mathf.Abs(at.y - bestAt.y) <= GuideGap && at.x < bestAt.x)) {
          best = s;
          bestAt = at;
        }
      }
      // Passing false skips inactive children; the raid alert and guide arrows sit outside
      // `_content`, so they are considered separately below.
      if (_content != null)
        foreach (Selectable s in _content.GetComponentsInChildren<Selectable>(false))
          Consider(s);
      Consider(_raidAlert);
      Consider(_guideUp);
      Consider(_guideDown);
      return best;
    }

    /// <summary>
    /// Scrolls just enough to bring `s` fully into view: inside an open popup through its nearest
    /// ScrollRect, otherwise through the panel's own row scrolling.
    /// </summary>
    private static void Reveal(Selectable s) {
      if (PopupOpen && s != null) {
        ScrollRect popupScroll = s.GetComponentInParent<ScrollRect>();
        if (popupScroll == null || popupScroll.content == null || popupScroll.viewport == null) return;
        Vector3[] popupCorners = new Vector3[4];
        ((RectTransform)s.transform).GetWorldCorners(popupCorners);
        // GetWorldCorners gives bottom-left at index 0 and top-left at index 1, so popupAbove is
        // positive when the top pokes above the viewport and popupBelow is negative when the
        // bottom hangs below it.
        float popupAbove = popupScroll.viewport.InverseTransformPoint(popupCorners[1]).y - popupScroll.viewport.rect.yMax;
        float popupBelow = popupScroll.viewport.InverseTransformPoint(popupCorners[0]).y - popupScroll.viewport.rect.yMin;
        float popupRange = popupScroll.content.rect.height - popupScroll.viewport.rect.height;
        // When the content fits inside the viewport, the range is zero or less, there is nothing
        // to scroll, and dividing by it would be meaningless.
        if (popupRange > 0f) {
          // The pixel overshoot is converted to a normalised step. For example, with content 600
          // and viewport 200 the range is 400, so a widget 50 above the top adds 0.125, moving
          // toward 1, which is the top.
          float adjust = popupAbove > 0f ? popupAbove : (popupBelow < 0f ? popupBelow : 0f);
          popupScroll.verticalNormalizedPosition = Mathf.Clamp01(
            popupScroll.verticalNormalizedPosition + adjust / popupRange);
        }
        return;
      }
      // Only widgets under `_body` scroll; pinned rows are parented straight to `_content` and
      // never need revealing.
      if (s == null || _body == null || _bodyViewport == null || !s.transform.IsChildOf(_body)) return;
      RectTransform widget = s.transform as RectTransform;
      if (widget == null) return;
      Vector3[] corners = new Vector3[4];
      widget.GetWorldCorners(corners);
      // These checks treat local y 0 as the viewport top and -viewportHeight as its bottom; the
      // 0.5 tolerance ignores sub-pixel overhang.
      float above = _bodyViewport.InverseTransformPoint(corners[1]).y;
      float below = _bodyViewport.InverseTransformPoint(corners[0]).y;
      float viewportHeight = _bodyViewport.rect.height;
      int steps = 0;
      // Steps are whole RowH units, rounded up so that the widget ends fully inside the view. For
      // example, a top edge 1.2 rows above scrolls up by 2 rows.
      if (above > 0.5f) steps = -Mathf.CeilToInt(above / RowH);
      else if (below < -viewportHeight - 0.5f) steps = Mathf.CeilToInt((-viewportHeight - below) / RowH);
      if (steps == 0) return;
      // Only the lower bound is enforced here; ScrollRows clamps `_scroll` to the largest useful
      // value.
      _scroll = Mathf.Max(0, _scroll + steps);
      ScrollRows();
    }

    private static void TurnTab(int step) {
      // Popups and the battle table take the turning input for themselves, so tabs stay fixed
      // while they are open.
      if (PopupOpen || BattleTableView) return;
      // Within a sub-page, a step turns its pages and never changes tabs.
      if (_storeMode) { TurnStorePage(step); return; }
      if (_warlordMode) { TurnWarlordPage(step); return; }
      if (_hallMode) { TurnHallView(step); return; }
      // Raids joins the cycle only while its alert shows or it is already the current tab, so the
      // current index is always found and can be left normally.
      Tab[] order = ((Tab[])Enum.GetValues(typeof(Tab)))
        .Where(t => t != Tab.Raids || RaidAlertShown || _tab == Tab.Raids).ToArray();
      int current = Array.IndexOf<Tab>(order, _tab);
      if (current < 0) current = 0;
      // The double modulo keeps negative steps in range. With n tabs, current 0 and step -1, it
      // gives ((-1 % n) + n) % n = n - 1, wrapping to the last tab.
      int next = ((current + step) % order.Length + order.Length) % order.Length;
      _tab = order[next];
      // A new tab starts at the top and is marked for rebuilding.
      _scroll = 0;
      _dirty = true;
    }

    /// <summary>
    /// Closes the wager and battle-table sessions before the root is destroyed, then nulls every
    /// cached widget so later `_content == null` checks short-circuit and Build starts from
    /// nothing. Build's own failure path also calls this to clear a half-built panel.
    /// </summary>
    public static void Destroy() {
      CloseWagerQuantity(false);
      CloseBattleTableSession();
      // Destroying the root removes every child widget with it; the fields below only drop the
      // stale references.
      if (_root != null) UnityEngine.Object.Destroy(_root);
      TradeComposer.Reset();
      _emblemPicker = null;
      _colourDropdown = null;
      _root = null; _content = null; _body = null; _bodyViewport = null; _scrollThumb = null; _scrollTrack = null;
      _tabBar = null; _raidAlert = null; _raidAlertText = null; _raidAlertFlame = null; _raidAlertOn = false;
      _drawingRow = null;
      _retainedRows.Clear(); _bodyEnds.Clear();
      _title = null; _footer = null; _messages = null; _guide = null; _guideKeys = null;
      _guideBody = null; _guideTitle = null; _guideToggle = null; _visible = false;
      // Leaves the panel marked dirty so the next display rebuilds its content.
      _dirty = true;
      _external = false; _refreshTimer = 0; _inputBlockUntil = 0f; _builtComplete = false;
      _inputs.Clear(); _tabButtons.Clear();
    }

    private static void Build() {
      Hud hud = Hud.instance;
      // Nothing is created while the HUD root is missing, so `_root` stays null.
      if (hud == null || hud.m_rootObject == null) {
        Log.Warn("HUD not ready; cannot build the clan panel yet.");
        return;
      }
      try {
        Image panel = UiStyle.MakePanel("ClanWarsPanel", hud.m_rootObject.transform);
        _root = panel.gameObject;
        // A nested Canvas with overrideSorting and a high sorting order draws over other HUD
        // canvases; it needs its own GraphicRaycaster to receive clicks.
        Canvas rootCanvas = _root.AddComponent<Canvas>();
        rootCanvas.overrideSorting = true;
        rootCanvas.sortingOrder = 5000;
        _root.AddComponent<GraphicRaycaster>();
        CanvasGroup group = _root.AddComponent<CanvasGroup>();
        // ignoreParentGroups stops a HUD CanvasGroup above from fading this panel or disabling its
        // input.
        group.ignoreParentGroups = true;
        group.blocksRaycasts = true;
        group.interactable = true;
        group.alpha = 1f;
        panel.raycastTarget = true;
        RectTransform rt = panel.rectTransform;
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(PanelW, PanelH);

        _title = UiStyle.MakeText("Title", rt, "Clan", 30, UiStyle.Gold, heading: true,
          align: TextAlignmentOptions.Left);
        // These are starting positions only; LayoutFrame re-places the title, header buttons,
        // tabs, separators, content, messages and footer on every refresh.
        UiStyle.Place(_title.rectTransform, Pad, 16f, 466f, 38f);
        BoundedTextFit.Attach(_title, 30f, RequestLayout);
        Button close = UiStyle.MakeButton("Close", rt, "Close", HeaderW, 30f, Hide);
        close.GetComponent<RectTransform>().SetPositionTopRight(PanelW, 26f, GuidePad, HeaderW, 30f);
        BoundedTextFit.AttachButton(close, RequestLayout);

        Image rule = UiStyle.MakeBlock("Sep", rt, Rule);
        rule.sprite = ClanArt.LoadSprite("ui/cards/rule.png");
        rule.raycastTarget = false;
        UiStyle.Place(rule.rectTransform, Pad, 96f, PageW, 2f);
        // Strip tabs take slots 0 to 7 across the page. The header tabs and guide button count
        // 84-unit steps from the Close button along the header row, which LayoutFrame keeps at one
        // height.
        MakeTab(rt, Tab.Roster, "Roster", 0);
        MakeTab(rt, Tab.Diplomacy, "Diplomacy", 1);
        MakeTab(rt, Tab.Trade, "Trade", 2);
        MakeTab(rt, Tab.Bases, "Bases", 3);
        MakeTab(rt, Tab.Enemies, "Enemies", 4);
        MakeTab(rt, Tab.Relics, "Odin Relics", 5);
        MakeTab(rt, Tab.Battles, "Battles", 6);
        MakeTab(rt, Tab.Deeds, "Deeds", 7);
        MakeHeaderTab(rt, Tab.Rules, "Rules", 1);
        MakeHeaderTab(rt, Tab.Logs, "Logs", 2);
        MakeGuideButton(rt, 3);
        BuildGuide(rt);
        _tabBar = UiStyle.MakeBlock("TabBar", rt, Bright);
        _tabBar.raycastTarget = false;
        BuildRaidAlert(rt);

        _content = UiStyle.MakeRect("Content", rt);
        UiStyle.Place(_content, Pad, ContentTop, PageW, PanelH - ContentTop - 94f);
        Image msgRule = UiStyle.MakeBlock("MsgSep", rt, RuleSoft);
        msgRule.sprite = ClanArt.LoadSprite("ui/cards/rule.png");
        msgRule.raycastTarget = false;
        UiStyle.Place(msgRule.rectTransform, Pad, PanelH - 92f, PageW, 1f);
        _messages = UiStyle.MakeText("Messages", rt, "", 14, UiStyle.Parchment, false,
          TextAlignmentOptions.Left);
        _messages.alignment = TextAlignmentOptions.BottomLeft;
        UiStyle.Place(_messages.rectTransform, Pad, PanelH - 84f, PageW, MsgH);
        _messages.enableWordWrapping = true;
        _messages.overflowMode = TextOverflowModes.Ellipsis;
        _footer = UiStyle.MakeText("Footer", rt, "", 13, UiStyle.Dim, false, TextAlignmentOptions.Left);
        UiStyle.Place(_footer.rectTransform, Pad, PanelH - 36f, PageW, 24f);
        BoundedTextFit.Attach(_footer, 13f, RequestLayout);
        // Records whether UiStyle reported its styling complete.
        _builtComplete = UiStyle.IsComplete;
        Log.Debug("Clan panel built (styled=" + _builtComplete + ").");
      } catch (Exception e) {
        Log.Error("Failed to build the clan panel: " + e);
        Destroy();
      }
    }

    private static void MakeHeaderTab(RectTransform parent, Tab tab, string label, int fromClose) {
      // Clicking selects the tab, resets scrolling and marks the panel dirty, the same effect as
      // TurnTab.
      Button b = UiStyle.MakeButton("Tab_" + tab, parent, label, HeaderW, 30f, () => { _tab = tab; _scroll = 0; _dirty = true; });
      b.GetComponent<RectTransform>().SetPositionTopRight(PanelW, 26f + fromClose * 84f, GuidePad, HeaderW, 30f);
      BoundedTextFit.AttachButton(b, RequestLayout);
      // Keyed by tab, so a repeated build replaces rather than duplicates the entry.
      _tabButtons[tab] = b;
    }

    private static void MakeTab(RectTransform parent, Tab tab, string label, int index) {
      // Eight tabs share the page width less seven 6-unit gaps: 7 × 6 = 42, and the rest is
      // divided by 8.
      const float width = (PageW - 42f) / 8f;
      Button b = UiStyle.MakeButton("Tab_" + tab, parent, label, width, 30f, () => { _tab = tab; _scroll = 0; _dirty = true; });
      UiStyle.Place(b.GetComponent<RectTransform>(), Pad + index * (width + 6f), HeadH, width, 30f);
      BoundedTextFit.AttachButton(b, RequestLayout);
      _tabButtons[tab] = b;
    }

    // Rebuilds the visible tab from current state.
    private static void Refresh() {
      if (_content == null) return;
      _inputs.Clear();
      List<Action<float>> rows = new List<Action<float>>();
      ClanClient client = ClanClient.Instance;
      SyncClan clan = client.MyClan();
      ClanStateView view = client.State;
      // The page key tells store, warlord, hall and battle-table views apart from the plain tabs,
      // so switching between any of them counts as a page change.
      var page = _storeMode ? "store" : _warlordMode ? "warlord" : _hallMode ? "hall" : BattleTableView ? "table" : _tab.ToString();
      bool pageChanged = page != _shownPage;
      _shownPage = page;
      // A pending confirmation must not carry over to a different page.
      if (pageChanged) _confirming = null;
      // A pending invite choice belongs to the Roster page; any other view abandons it.
      if (OwnPanel || BattleTableView || _tab != Tab.Roster) _invitePicker = null;
      if (!OwnPanel && clan != null)
        LocalizationRuntime.SetLiteralText(_title, "<color=#C9A24D>[" + clan.tag + "]</color>" + client.StatusIcon(clan.id) + " " + clan.name);
      else
        LocalizationRuntime.SetLocalizedText(_title, _storeMode ? "Ingolf Silverhand, Viking Quartermaster"
          : _warlordMode ? "Bjorn the Great, Warlord" : _hallMode ? "Hall of Champions" : "Clan");
      // Tab buttons hide on the own panel and on the battle table; the current tab's label is gold
      // and the others are dim.
      foreach (KeyValuePair<Tab, Button> tb in _tabButtons) {
        bool visible = !OwnPanel && !BattleTableView;
        if (tb.Value.gameObject.activeSelf != visible) tb.Value.gameObject.SetActive(visible);
        TMP_Text lbl = tb.Value.GetComponentInChildren<TMP_Text>(true);
        if (lbl != null) lbl.color = tb.Key == _tab ? UiStyle.Gold : UiStyle.Dim;
      }
      // Page builders set how many leading rows stay pinned above the scrolling area; the count
      // starts at zero for each rebuild.
      _pinned = 0;
      if (_storeMode) BuildStore(rows, clan, view);
      else if (_warlordMode) BuildWarlord(rows, clan, view);
      else if (_hallMode) BuildHall(rows, view);
      else {
        switch (_tab) {
          case Tab.Raids: BuildRaids(rows, clan, view); break;
          case Tab.Roster: BuildRoster(rows, clan, view); break;
          case Tab.Diplomacy: BuildDiplomacy(rows, clan, view); break;
          case Tab.Trade: BuildTrade(rows, clan, view); break;
          case Tab.Bases: BuildBases(rows, clan, view); break;
          case Tab.Enemies: BuildEnemies(rows, clan, view); break;
          case Tab.Relics: BuildRelics(rows, view); break;
          case Tab.Battles: BuildBattles(rows, view); break;
          case Tab.Deeds: BuildDeedsTab(rows, clan, view); break;
          case Tab.Logs: BuildLogs(rows, clan, view); break;
          case Tab.Rules: BuildRules(rows, view); break;
        }
      }

      RefreshMessages();
      RefreshGuide(clan, view);
      LayoutFrame();
      PlaceTabBar();
      DrawMeasuredRows(rows);
      // Runs after the rows are drawn so TopControl can find the new page's controls.
      if (pageChanged && PadNav.Steering && !PopupOpen) OpenToPad(TopControl());
      FocusBattleSection();
      // Retained popups live under `_content`; clear them before redrawing.
      foreach (string name in new[] { "PopupShade", "ChestViewport" }) {
        Transform popup = _content.Find(name);
        if (popup != null) UnityEngine.Object.DestroyImmediate(popup.gameObject);
      }
      if (PopupOpen) DrawChestPopup();
      // A focus request lasts one rebuild: it is applied here if pad steering is active and no
      // popup is open, then cleared.
      if (_padFocus != null && !PopupOpen && PadNav.Steering) OpenToPad(_padFocus);
      _padFocus = null;
      _refocusSlot = -1;
    }
    private static void LayoutFrame() {
      RectTransform frame = (RectTransform)_root.transform;
      // The raid banner's height pushes the title, header buttons, tabs and everything below them
      // down.
      float banner = PlaceRaidAlert();
      RectTransform title = _title.rectTransform;
      title.anchoredPosition = new Vector2(title.anchoredPosition.x, -(16f + banner));
      BoundedTextFit.Reflow(_title.transform);
      // `action` ends as the lowest bottom edge of the title and header widgets, after each has
      // reflowed its text.
      float action = 16f + banner + _title.rectTransform.rect.height;
      foreach (string name in new[] { "Close", "Tab_Rules", "Tab_Logs", "GuideButton" }) {
        RectTransform widget = frame.Find(name) as RectTransform;
        if (widget == null) continue;
        widget.anchoredPosition = new Vector2(widget.anchoredPosition.x, -(GuidePad + banner));
        BoundedTextFit.Reflow(widget);
        action = Mathf.Max(action, GuidePad + banner + widget.rect.height);
      }
      float tabTop = action + 8f;
      float tabHeight = 30f;
      foreach (KeyValuePair<Tab, Button> item in _tabButtons) {
        if (item.Key == Tab.Rules || item.Key == Tab.Logs) continue;
        RectTransform tab = item.Value.GetComponent<RectTransform>();
        BoundedTextFit.Reflow(tab);
        tab.anchoredPosition = new Vector2(tab.anchoredPosition.x, -tabTop);
        tabHeight = Mathf.Max(tabHeight, tab.rect.height);
      }
      // Without the tab strip, the content starts just under the header; otherwise it starts under
      // the tallest reflowed tab.
      float contentTop = OwnPanel || BattleTableView ? action + 20f : tabTop + tabHeight + 20f;

      RectTransform separator = frame.Find("Sep") as RectTransform;
      if (separator != null) UiStyle.Place(separator, Pad, contentTop - 10f, PageW, 2f);

      BoundedTextFit.Reflow(_footer.transform);
      const float footerHeight = 22f;
      const float footerGap = GuideGap;
      // The frame is at least PanelH plus the banner, and grows further if the content top leaves
      // too little room for messages and footer.
      float frameHeight = Mathf.Max(PanelH + banner, contentTop + 78f + MsgH + footerHeight + 38f);
      frame.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, frameHeight);

      // The footer and messages are placed up from the frame's bottom, and the content fills
      // whatever space remains above them.
      float footerTop = frameHeight - footerHeight - footerGap;
      float messageTop = footerTop - MsgH - 8f;
      UiStyle.Place(_footer.rectTransform, Pad, footerTop, PageW, footerHeight);
      UiStyle.Place(_messages.rectTransform, Pad, messageTop, PageW, MsgH);
      RectTransform bottomSeparator = frame.Find("MsgSep") as RectTransform;
      if (bottomSeparator != null) UiStyle.Place(bottomSeparator, Pad, messageTop - 6f, PageW, 1f);
      UiStyle.Place(_content, Pad, contentTop, PageW,
        Mathf.Max(26f, messageTop - contentTop - 8f));
      PlaceGuide(frame, frameHeight);
    }

    private static void DrawMeasuredRows(List<Action<float>> rows) {
      RectTransform content = _content;
      // The viewport and body are created on first use; RectMask2D clips body rows that scroll
      // outside the viewport.
      if (_bodyViewport == null) {
        _bodyViewport = UiStyle.MakeRect("BodyViewport", content);
        _bodyViewport.gameObject.AddComponent<RectMask2D>();
        _body = UiStyle.MakeRect("Body", _bodyViewport);
      }
      int pinnedCount = Mathf.Clamp(_pinned, 0, rows.Count);
      _pinnedHeight = _bodyHeight = 0f;
      _bodyEnds.Clear();
      try {
        for (int i = 0; i < rows.Count; i++) {
          bool isPinned = i < pinnedCount;
          // `i` reaches the list's count at most one step at a time, so the retained list grows by
          // exactly one row when needed.
          if (i == _retainedRows.Count)
            _retainedRows.Add(new RetainedRow { Root = UiStyle.MakeRect("Row_" + i, content) });
          RetainedRow row = _retainedRows[i];
          RectTransform root = row.Root;
          // Pinned rows sit directly in content above the viewport and never scroll; the others
          // stack inside `_body`.
          root.SetParent(isPinned ? content : _body, false);
          UiStyle.Place(root, 0f, isPinned ? _pinnedHeight : _bodyHeight, content.rect.width, 26f);
          // While a row action runs, `_content` points at that row, so the helpers build into it;
          // the finally block restores it even if an action throws.
          _content = root;
          _drawingRow = row;
          // The cursor restarts at zero so Reuse walks the row's earlier controls in order.
          row.Cursor = 0;
          row.Placed = false;
          row.Height = 0f;
          rows[i](0f);
          // Controls that the action did not reach this time, left over from a longer earlier
          // draw, are destroyed.
          TrimControls(row, row.Cursor);
          // Rows that asked for an explicit height drop the 26 minimum, and the larger of the
          // measured and requested heights wins. Rows that placed their own controls skip width
          // narrowing.
          float height = MeasureRow(root, !row.Placed, row.Height > 0f ? 0f : 26f);
          if (row.Height > 0f) height = Mathf.Max(height, row.Height);
          root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
          BoundedTextFit.Reflow(root);
          if (isPinned) _pinnedHeight += height;
          else {
            _bodyHeight += height;
            // `_bodyEnds` holds cumulative row bottoms; heights 26, 40 and 26 give 26, 66 and 92.
            _bodyEnds.Add(_bodyHeight);
          }
        }
        // Rows beyond the new count, left from a longer previous page, are destroyed from the end.
        for (int i = _retainedRows.Count - 1; i >= rows.Count; i--) {
          UnityEngine.Object.DestroyImmediate(_retainedRows[i].Root.gameObject);
          _retainedRows.RemoveAt(i);
        }
      } finally {
        _content = content;
        _drawingRow = null;
      }
      ScrollRows();
    }

    private static void ScrollRows() {
      if (_bodyViewport == null || _content == null) return;
      // The scroll area is the content height less the pinned rows, and is never below 26.
      float available = Mathf.Max(26f, _content.rect.height - _pinnedHeight);
      float range = Mathf.Max(0f, _bodyHeight - available);
      // `_scroll` counts rows and is capped at ceil(range / RowH). The offset is capped at the
      // range so the last step never scrolls past the bottom.
      _scroll = Mathf.Clamp(_scroll, 0, Mathf.CeilToInt(range / RowH));
      float offset = Mathf.Min(_scroll * RowH, range);
      UiStyle.Place(_bodyViewport, 0f, _pinnedHeight, _content.rect.width, available);
      UiStyle.Place(_body, 0f, -offset, _content.rect.width, _bodyHeight);
      PlaceScrollBar(available, offset, range);
      // Counts rows whose bottom lies below the visible area. Ends of 26, 66 and 92 with offset 0
      // and 60 visible give 2.
      int hidden = _bodyEnds.Count(end => end > offset + available + 0.5f);
      if (PadNav.Active) {
        // While a colour, emblem or wager picker is open, the pad hints change to suit it.
        bool picking = _colourDropdown != null || _emblemPicker != null || _wagerQuantityRoot != null;
        _footer.text = (hidden > 0 ? hidden + " more below   " : "")
          + PadNav.Hint(!picking, !picking && !BattleTableView && !PopupOpen, !picking);
        return;
      }
      _footer.text = hidden > 0 ? hidden + " more below - scroll with the mouse wheel" : "";
    }

    private static void TrimControls(RetainedRow row, int count) {
      // Works from the end down to `count` so removal does not shift the indices still to visit.
      for (int i = row.Controls.Count - 1; i >= count; i--) {
        if (row.Controls[i].Value != null) UnityEngine.Object.DestroyImmediate(row.Controls[i].Value.gameObject);
        row.Controls.RemoveAt(i);
      }
    }

    private static T Reuse<T>(string key, Func<T> create) where T : Component {
      // Outside row drawing, every call creates a fresh control.
      if (_drawingRow == null) return create();
      int slot = _drawingRow.Cursor++;
      // A key or type mismatch at this slot drops it and every later slot, since their order no
      // longer matches. With slots A, B, C and a new draw of A then X, B and C go and X is
      // appended.
      if (slot < _drawingRow.Controls.Count
          && (_drawingRow.Controls[slot].Key != key || !(_drawingRow.Controls[slot].Value is T)))
        TrimControls(_drawingRow, slot);
      if (slot == _drawingRow.Controls.Count)
        _drawingRow.Controls.Add(new RowControl { Key = key, Value = create() });
      return (T)_drawingRow.Controls[slot].Value;
    }

    private static void SetRowText(TMP_Text target, string source, bool literal = false) {
      // Uses the slot Reuse just advanced past, so it must follow the Reuse call that returned
      // `target`.
      RowControl control = _drawingRow.Controls[_drawingRow.Cursor - 1];
      // Unchanged text and mode are skipped, which avoids resetting and relaying out the label on
      // every redraw.
      if (control.Source == source && control.Literal == literal) return;
      control.Source = source;
      control.Literal = literal;
      if (literal) LocalizationRuntime.SetLiteralText(target, source);
      else LocalizationRuntime.SetLocalizedText(target, source);
    }

    private static Image RowBlock(string name, Color colour) {
      Image block = Reuse<Image>("Block:" + name, () => UiStyle.MakeBlock(name, _content, colour));
      // A reused block keeps its old colour, because the create lambda's colour applies only when
      // the block is first made.
      block.color = colour;
      return block;
    }

    /// <summary>
    /// Returns a row's height from its children, first narrowing text widths when asked.
    /// </summary>
    private static float MeasureRow(RectTransform row, bool narrow = true, float minimum = 26f) {
      if (narrow) {
        // Each label's width is cut to end 6 units before the nearest non-decoration child
        // starting to its right, with a floor of 1.
        foreach (RectTransform text in row) {
          if (text.GetComponent<TMP_Text>() == null || Decoration(text)) continue;
          float right = row.rect.width;
          foreach (RectTransform other in row)
            if (other != text && !Decoration(other) && other.anchoredPosition.x > text.anchoredPosition.x + 0.5f)
              right = Mathf.Min(right, other.anchoredPosition.x - 6f);
          text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
            Mathf.Max(1f, Mathf.Min(text.rect.width, right - text.anchoredPosition.x)));
        }
      }
      BoundedTextFit.Reflow(row);
      foreach (RectTransform child in row)
        if (child.name == ProseName && child.GetComponent<TMP_Text>() is TMP_Text prose)
          FitProse(prose);
      // Height is the deepest child bottom plus 4, reading -anchoredPosition.y as the top offset.
      // A child at y -10 with height 20 gives 34, which beats the 26 minimum.
      float height = minimum;
      foreach (RectTransform child in row)
        if (!Decoration(child))
          height = Mathf.Max(height, -child.anchoredPosition.y + child.rect.height + 4f);
      return height;
    }

    private static bool Decoration(RectTransform r) {
      // Children with split anchors stretch with the row, so their size follows the row and would
      // only feed the row's height back into itself.
      return r.anchorMin != r.anchorMax;
    }

    private static void RefreshMessages() {
      if (_messages == null) return;
      List<ClanClient.Notice> notices = ClanClient.LiveNotices();
      if (notices.Count == 0) {
        _messages.text = "";
        return;
      }
      // `first` is the last index, so only the newest live notice is rendered.
      int first = Mathf.Max(0, notices.Count - 1);
      StringBuilder text = new StringBuilder();
      for (int i = first; i < notices.Count; i++) {
        if (text.Length > 0) text.AppendLine();
        text.Append(LocalizationRuntime.Render(notices[i].text));
      }
      _messages.text = text.ToString();
    }
  }
}
