/*
 * Builds the chrome of the clan panel: page heads, section titles, table rows, empty cards, the
 * tab underline, a hand-drawn scroll bar, the raid alert strip and the store sheet. Most builders
 * do not draw at once. They append a closure to a row list, and the row host later calls it with
 * the row's top y, where y grows downward. Closures that set _drawingRow.Placed and
 * _drawingRow.Height report their own height so rows can be stacked. Shared static state such as
 * _tab, _scroll, _storePage, _storePick and _dirty ties these together: handlers change it and set
 * _dirty so the page is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        /* ------------------------------------------------ STRUCTURE -- */

        /// <summary>The page head: icon and title on the left, counters, an aside and an
        /// action button packed from the right, a rule underneath. Everything declared up
        /// to here is pinned.</summary>
        private static void PageHead(List<Action<float>> rows, string icon, string title, Counter[] counters = null,
            string action = null, Action onAction = null, Color? actionColour = null, string subtitle = null,
            string subtitleIcon = null, bool literalTitle = false)
        {
            // Layout packs from the right edge leftward: `right` starts at PageW and shrinks as
            // the button, the counters and the aside are placed, and the title gets whatever is
            // left.
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                // HeadH is only a provisional height; the real one is set at the end from the
                // measured bottom.
                _drawingRow.Height = HeadH;
                Icon(y + 8, 0, 32, icon, null);
                var right = PageW;
                if (action != null)
                {
                    Btn(y + 10, right - 210, 210, action, onAction, actionColour, true, false);
                    // 234 is the 210-wide button plus a 24-unit gap before the next item.
                    right -= 234;
                }
                if (counters != null)
                {
                    // Caps each counter's width so the counters leave 300 units for the title,
                    // after 28-unit gaps between them. For example, with right = 800 and three
                    // counters, (800 - 300 - 56) / 3 = 148, and the cap never drops below 48.
                    var most = Mathf.Max(48f, (right - 300 - 28f * (counters.Length - 1)) / Mathf.Max(1, counters.Length));
                    // Counters are walked from last to first so that, packed from the right, they
                    // still read in declared order left to right.
                    for (var i = counters.Length - 1; i >= 0; i--)
                    {
                        // Both texts are first created at x 0 and width 200 only so they can be
                        // measured; they are moved to their packed place below.
                        var value = Txt(y + 3, 0, 200, 26, counters[i].Value, Bright, 22,
                            TextAlignmentOptions.Top, true, true, false);
                        var caption = Txt(y + 30, 0, 200, GuidePad, counters[i].Caption, Caption, 13,
                            TextAlignmentOptions.Top, false, counters[i].LocalizedCaption, true);
                        // A counter is as wide as its wider text plus 10, at least 64, but never
                        // past the cap, so the cap can win and give 48.
                        var w = Mathf.Min(most, Mathf.Max(64f, Mathf.Max(WidthOf(value), WidthOf(caption)) + 10));
                        UiStyle.Place(value.rectTransform, right - w, y + 3, w, 26);
                        UiStyle.Place(caption.rectTransform, right - w, y + 30, w, GuidePad);
                        right -= w;
                        if (i > 0)
                        {
                            VRule(y + 6, right - 14, 38, Rule);
                            // Each gap is 28 wide with the vertical rule 14 in, at its centre; no
                            // rule goes to the left of the first counter.
                            right -= 28;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(subtitle))
                {
                    // The 24-unit gap is added only when something is already packed to the right
                    // of the aside.
                    if (counters != null || action != null) right -= 24;
                    var asideText = Txt(y + 9, 0, 420, 32, subtitle, Bright, 25, TextAlignmentOptions.TopRight, true, true, false);
                    // The aside may not eat into the 300 units kept for the title, so its width
                    // can shrink to zero.
                    var w = Mathf.Min(Mathf.Max(0, right - 300), WidthOf(asideText) + 8);
                    UiStyle.Place(asideText.rectTransform, right - w, y + 9, w, 32);
                    right -= w;
                    if (subtitleIcon != null)
                    {
                        Icon(y + 8, right - 36, 32, subtitleIcon, null);
                        right -= 40;
                    }
                }
                // The title starts at 46, clear of the 32-unit icon, and keeps at least 140 units
                // even if the right-hand items have crowded it.
                Txt(y + 9, 46, Mathf.Max(140f, right - 66), 32, title, Bright, 25, TextAlignmentOptions.TopLeft,
                    true, literalTitle, false);
                var bottom = RowBottom(y + HeadH - 7);
                HRule(bottom, 0, PageW, Rule, 2);
                // The row's height comes from the measured bottom rather than HeadH, so the rule
                // and the next row follow whatever RowBottom reports.
                _drawingRow.Height = bottom + 7;
            });
            // Records how many rows are pinned: every row added so far, the head included.
            _pinned = rows.Count;
        }

        /// <summary>Section titling: heading, an optional note, an optional action on the
        /// right, and a soft rule across whatever room is left.</summary>
        private static void Section(List<Action<float>> rows, string icon, string heading, string note = null,
            string action = null, Action onAction = null, Color? actionColour = null, bool enabled = true,
            float width = 150, bool noteLiteral = true)
        {
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                _drawingRow.Height = SectionH;
                float x = 0;
                if (icon != null)
                {
                    Icon(y + 8, 0, 20, icon, null);
                    x = 30;
                }
                // When there is an action, its width plus a 16-unit gap is kept free at the right;
                // the heading, note and rule must end before `end`.
                var end = PageW - (action != null ? width + 16 : 0);
                // A note reserves one BadgeCell of room so a long heading cannot push it off the
                // row.
                var noteRoom = string.IsNullOrEmpty(note) ? 0 : BadgeCell;
                var headW = Mathf.Max(60f, end - x - noteRoom - GuideGap);
                var head = Txt(y + 7, x, headW, 22, heading, Bright, 17, TextAlignmentOptions.TopLeft, false, false, true);
                // x advances by the heading's drawn width, not its box, so the note and rule start
                // right after the visible text.
                x += Mathf.Min(headW, WidthOf(head)) + GuideGap;
                if (!string.IsNullOrEmpty(note))
                {
                    var noteText = Txt(y + 8, x, Mathf.Max(1f, end - x), 22, note, Caption, 15,
                        TextAlignmentOptions.TopLeft, false, noteLiteral, false);
                    // The note is bounded by its box width as well as its text width, so a clipped
                    // note does not push x past `end`.
                    x += Mathf.Min(noteText.rectTransform.rect.width, WidthOf(noteText)) + GuideGap;
                }
                if (action != null)
                    Btn(y + 5, PageW - width, width, action, onAction, actionColour, enabled, false);
                // The soft rule is drawn only if more than 24 units remain; otherwise the row has
                // no rule at all.
                if (end - x > 24)
                    HRule(y + GuidePad, x, end - x, RuleSoft, 1.5f);
            });
        }

        private static void Divider(List<Action<float>> rows, float h = 24)
        {
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                _drawingRow.Height = h;
                // Centres the 1.5-thick rule in the row's height h.
                HRule(y + h / 2 - 1, 0, PageW, Rule, 1.5f);
            });
        }

        private static void Spacer(List<Action<float>> rows, float h)
        {
            rows.Add(y =>
            {
                // An empty row whose only job is to reserve height h.
                _drawingRow.Placed = true;
                _drawingRow.Height = h;
            });
        }

        /// <summary>The head of a data table: column captions over the card's top, with a
        /// rule between captioned columns.</summary>
        private static void TableHead(List<Action<float>> rows, params Col[] cols)
        {
            // Unlike most row builders here, this closure sets neither Placed nor Height.
            rows.Add(y =>
            {
                Inlaid(0, PageW, CardPart.Top);
                for (var i = 0; i < cols.Length; i++)
                {
                    // A tall rule goes 9 units left of each captioned column except the first;
                    // columns with no caption get neither rule nor text.
                    if (i > 0 && !string.IsNullOrEmpty(cols[i].Head)) TallRule(cols[i].X - 9, 9);
                    if (string.IsNullOrEmpty(cols[i].Head)) continue;
                    var head = Txt(y + 10, cols[i].X, cols[i].W, GuidePad, cols[i].Head, Caption, 13,
                        TextAlignmentOptions.TopLeft, false, false, true);
                    var rt = head.rectTransform;
                    // Measures the wrapped caption's height; if there is no font, the measure is
                    // skipped and needed stays 0.
                    var needed = head.font != null
                        ? head.GetPreferredValues(head.text, rt.rect.width, float.PositiveInfinity).y + 2
                        : 0;
                    // Grows the caption box only when it needs more than 4 units beyond its
                    // current height, and never past 36.
                    if (needed > rt.rect.height + 4)
                        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Min(needed, 36f));
                }
                FootRule(14, 780, RuleSoft);
            });
        }

        /// <summary>One line of a data table; odd lines are shaded.</summary>
        private static void TableLine(List<Action<float>> rows, int index, bool last, Action<float> draw, bool first = false)
        {
            rows.Add(y =>
            {
                // The card part follows the line's position: a line that is both first and last is
                // a Single card, and the others are Top, Bottom or Mid.
                Inlaid(0, PageW, first && last ? CardPart.Single
                    : first ? CardPart.Top
                    : last ? CardPart.Bottom
                    : CardPart.Mid);
                if (index % 2 == 1) Shaded(4, 800);
                // The first line sits 6 units into the card top, and later lines sit 3 units in.
                draw(y + (first ? 6 : 3));
                if (last)
                    UiStyle.Place(RowBlock("Air", Color.clear).rectTransform, 0, y + 36, 1, 1);
            });
        }

        /// <summary>A card saying there is nothing to show.</summary>
        private static void EmptyCard(List<Action<float>> rows, string icon, string text)
        {
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                // A fixed height of 88 holds the icon at 14 and the text at 52.
                _drawingRow.Height = 88;
                Inlaid(0, PageW, CardPart.Single);
                // The icon at x 389 with size 30 is centred on 404, the same centre as the text
                // box from 20 to 788.
                Icon(y + 14, 389, 30, icon, Faint);
                Txt(y + 52, 20, 768, 22, text, Caption, 15, TextAlignmentOptions.Top, false, false, false);
            });
        }

        /// <summary>A two-digit number drawn over a shape.</summary>
        private static void Numbered(float y, float x, float size, int number, string shape, Color text)
        {
            Icon(y, x, size, shape, null);
            // Format "00" pads to two digits, so 7 shows as "07"; 100 and above show in full.
            Txt(y + size * 0.24f, x, size, size * 0.6f, number.ToString("00"), text, size * 0.38f,
                TextAlignmentOptions.Top, true, true, false);
        }

        /// <summary>The underline of the current tab - under the raid strip while the raid
        /// page is open and the strip is shown.</summary>
        private static void PlaceTabBar()
        {
            if (_tabBar == null) return;
            // While the raid tab is open on the tabbed pages and the strip is on, the underline
            // sits 2 units under the strip, inset 40 on each side.
            if (!OwnPanel && _tab == Tab.Raids && _raidAlertOn && _raidAlert != null)
            {
                _tabBar.gameObject.SetActive(true);
                var alert = (RectTransform)_raidAlert.transform;
                // The anchored y is negated to turn it into the downward y that Place takes.
                UiStyle.Place(_tabBar.rectTransform, alert.anchoredPosition.x + 40,
                    -alert.anchoredPosition.y + alert.rect.height + 2, alert.rect.width - 80, 3);
                return;
            }
            Button button;
            // The bar is hidden on the own sheets, in battle table view, and when the current tab
            // has no button.
            if (OwnPanel || BattleTableView || !_tabButtons.TryGetValue(_tab, out button) || button == null)
            {
                _tabBar.gameObject.SetActive(false);
                return;
            }
            _tabBar.gameObject.SetActive(true);
            var rt = (RectTransform)button.transform;
            var at = rt.anchoredPosition;
            // Sits 2 units under the tab's button, inset 12 on each side.
            UiStyle.Place(_tabBar.rectTransform, at.x + 12, -at.y + rt.rect.height + 2, rt.rect.width - 24, 3);
        }

        /// <summary>The hand-drawn scroll bar: a thin track and a draggable thumb, shown
        /// only when the content overflows.</summary>
        private static void PlaceScrollBar(float available, float offset, float maximum)
        {
            if (_content == null) return;
            // Track and thumb are made once and reused on later calls.
            if (_scrollTrack == null)
            {
                _scrollTrack = UiStyle.MakeBlock("ScrollTrack", _content, RuleSoft);
                _scrollTrack.raycastTarget = false;
                // The thumb is a clear 14-wide hit area that carries the drag handler; the visible
                // part is the 4-wide bar centred inside it.
                var thumb = UiStyle.MakeBlock("ScrollThumb", _content, Color.clear);
                thumb.raycastTarget = true;
                thumb.gameObject.AddComponent<ScrollGrip>();
                var bar = UiStyle.MakeBlock("Bar", thumb.rectTransform, Bright);
                bar.raycastTarget = false;
                var barRt = bar.rectTransform;
                barRt.anchorMin = new Vector2(0.5f, 0);
                barRt.anchorMax = new Vector2(0.5f, 1);
                barRt.pivot = new Vector2(0.5f, 0.5f);
                barRt.sizeDelta = new Vector2(4, 0);
                barRt.anchoredPosition = Vector2.zero;
                _scrollThumb = thumb;
            }
            // Content counts as overflowing only when the scroll range is over half a unit.
            var scrolls = maximum > 0.5f;
            _scrollTrack.gameObject.SetActive(scrolls);
            _scrollThumb.gameObject.SetActive(scrolls);
            // These are stored before the early return so DragScroll works from the latest sizes.
            _scrollAvailable = available;
            _scrollMaximum = maximum;
            if (!scrolls) return;
            // The track stands 11 units right of the content's edge, below the pinned rows.
            var x = _content.rect.width + 11;
            UiStyle.Place(_scrollTrack.rectTransform, x, _pinnedHeight, 1.5f, available);
            // The thumb is sized by the visible share of the body. For example, 400 visible of
            // 1600 gives 400 × 400 / 1600 = 100. It is never under 28 or over the track.
            _scrollThumbH = Mathf.Min(available, Mathf.Max(28f, available * available / Mathf.Max(available, _bodyHeight)));
            // The thumb top moves over the free track in step with the offset: halfway down, (400
            // - 100) × 0.5 = 150.
            var top = (available - _scrollThumbH) * Mathf.Clamp01(offset / maximum);
            UiStyle.Place(_scrollThumb.rectTransform, x - 6, _pinnedHeight + top, 14, _scrollThumbH);
            // Moving both to the end keeps them drawn over the rows.
            _scrollTrack.transform.SetAsLastSibling();
            _scrollThumb.transform.SetAsLastSibling();
        }

        private static void BeginScrollDrag()
        {
            // Starts the drag from the current row position in units, capped at the scroll range.
            _dragOffset = Mathf.Min(_scroll * RowH, _scrollMaximum);
        }

        /// <summary>Dragging the thumb scrolls whole rows forward and back.</summary>
        private static void DragScroll(float down)
        {
            // travel is how far the thumb can move along the track; with no travel or no range,
            // dragging does nothing.
            var travel = _scrollAvailable - _scrollThumbH;
            if (travel <= 0 || _scrollMaximum <= 0) return;
            // Pointer movement is scaled from track to content: a 1200 range over 300 of travel
            // turns each unit dragged into 4.
            _dragOffset = Mathf.Clamp(_dragOffset + down * _scrollMaximum / travel, 0, _scrollMaximum);
            // At the very end it rounds up so the last part row can be reached. For example, a
            // 1210 range with RowH 40 gives 30.25, which becomes row 31. Elsewhere it snaps to the
            // nearest row.
            var row = _dragOffset >= _scrollMaximum - 0.5f
                ? Mathf.CeilToInt(_scrollMaximum / RowH)
                : Mathf.RoundToInt(_dragOffset / RowH);
            // Rows are re-laid out only when the row actually changes.
            if (row == _scroll) return;
            _scroll = row;
            ScrollRows();
        }

        private static bool RaidAlertShown
        {
            get { return _raidAlertOn; }
        }

        /// <summary>The raid strip: present exactly while a raid of one of our clans is
        /// under way.</summary>
        private static void BuildRaidAlert(RectTransform panel)
        {
            // The strip is a button that opens the raid tab; its text starts empty and is filled
            // each frame by PlaceRaidAlert.
            _raidAlert = UiStyle.MakeButton("RaidAlert", panel, "", PageW, AlertH,
                OpenRaids, RaidOnUs, null);
            _raidAlertText = _raidAlert.GetComponentInChildren<TMP_Text>(true);
            if (_raidAlertText != null)
            {
                _raidAlertText.fontSize = 16;
                _raidAlertText.alignment = TextAlignmentOptions.Center;
            }
            var flameRt = UiStyle.MakeRect("Flame", _raidAlert.transform);
            _raidAlertFlame = flameRt.gameObject.AddComponent<Image>();
            _raidAlertFlame.sprite = ClanArt.LoadSprite("ui/icons/flame.png");
            _raidAlertFlame.preserveAspect = true;
            _raidAlertFlame.raycastTarget = false;
            // The flame is anchored at the strip's left middle, CardPad in from the edge.
            flameRt.anchorMax = flameRt.anchorMin = new Vector2(0, 0.5f);
            flameRt.pivot = new Vector2(0, 0.5f);
            flameRt.sizeDelta = new Vector2(20, 20);
            flameRt.anchoredPosition = new Vector2(CardPad, 0);
            // Hidden until PlaceRaidAlert finds a live raid.
            _raidAlert.gameObject.SetActive(false);
        }

        /// <summary>Fill and place the strip: each frame - the text counts down and the
        /// left edge is the panel's. Returns the lift the pinned head should take.</summary>
        private static float PlaceRaidAlert()
        {
            var c = ClanClient.Instance;
            // No raids are looked up on the own sheets or when the player has no clan.
            var raids = OwnPanel || c.MyClan() == null ? null : LiveRaids();
            // The flag is set before the null check, so RaidAlertShown and PlaceTabBar follow the
            // raids even before the strip is built.
            _raidAlertOn = !BattleTableView && raids != null && raids.Count > 0;
            if (_raidAlert == null) return 0;
            _raidAlert.gameObject.SetActive(_raidAlertOn);
            if (!_raidAlertOn) return 0;
            var r = raids[0];
            // Time left is counted from the state's snapshot, minus the time since it, and floored
            // at 0.
            var left = (long)Mathf.Max(0, r.secondsLeft - WarMap.SinceState);
            // With several raids only the count is shown; a single raid is worded by whether we
            // attack or defend.
            var text = raids.Count > 1 ? raids.Count + " raids under way"
                : r.weAreAttacker ? "Your clan is raiding " + c.DecoratedTag(r.defenderTag) + " - " + Server.ClanServer.FormatSeconds(left) + " left"
                : "Raid on your clan by " + c.DecoratedTag(r.attackerTag) + " - " + Server.ClanServer.FormatSeconds(left) + " left";
            // The defending colour wins if any raid hits us, even when the first raid listed is
            // ours.
            bool taken = raids.Any(x => !x.weAreAttacker);
            var colour = taken ? RaidOnUs : RaidByUs;
            if (_raidAlertText != null)
            {
                _raidAlertText.text = text;
                _raidAlertText.color = colour;
            }
            if (_raidAlertFlame != null) _raidAlertFlame.color = colour;
            UiStyle.Place((RectTransform)_raidAlert.transform, 26, GuideGap, PageW, AlertH);
            BoundedTextFit.AttachButton(_raidAlert, RequestLayout, false);
            // Pushes the text's lower-left corner AlertLift in from the left and 6 up.
            if (_raidAlertText != null) _raidAlertText.rectTransform.offsetMin = new Vector2(AlertLift, 6);
            BoundedTextFit.Reflow(_raidAlert.transform);
            // The lift is how much the reflowed strip exceeds AlertH, plus AlertLift; with no
            // growth it is just AlertLift.
            return ((RectTransform)_raidAlert.transform).rect.height + AlertLift - AlertH;
        }

        /// <summary>The page's own heartbeat: the raid flame pulses.</summary>
        private static void BreatheRaidAlert()
        {
            if (!_raidAlertOn || _raidAlertFlame == null) return;
            var c = _raidAlertFlame.color;
            // The flame stays solid on the raid tab. Elsewhere its alpha swings between 0.45 and
            // 1, going up and back in about 1.43 seconds (2 / 1.4).
            c.a = _tab == Tab.Raids ? 1 : 0.45f + 0.55f * Mathf.PingPong(Time.unscaledTime * 1.4f, 1f);
            _raidAlertFlame.color = c;
        }

        private static void OpenRaids()
        {
            _tab = Tab.Raids;
            // Switching tab also returns to the top and marks the page for rebuilding.
            _scroll = 0;
            _dirty = true;
        }

        internal static bool StoreShown
        {
            get { return IsVisible && _storeMode; }
        }

        /// <summary>The panel is showing one of its own sheets (hall, store, warlord)
        /// rather than the tabbed clan pages.</summary>
        private static bool OwnPanel
        {
            get { return _hallMode || _storeMode || _warlordMode; }
        }

        internal static void OpenStore(bool collect)
        {
            // Leaves the warlord sheet and clears hall mode so only the store is active.
            LeaveWarlord();
            _storeMode = true;
            _hallMode = false;
            // Opening for collection starts on the Collect page; the stored pick and scroll are
            // reset.
            _storePage = collect ? StorePage.Collect : StorePage.Upgrades;
            _storePick = null;
            _scroll = 0;
            _dirty = true;
            if (!IsVisible) ShowPanel();
        }

        private static void LeaveStore()
        {
            // The guard keeps StoreWindow.Closed from firing when the store was not open.
            if (!_storeMode) return;
            _storeMode = false;
            Store.StoreWindow.Closed();
        }

        private static List<StorePage> StorePages(ClanStateView state)
        {
            var pages = new List<StorePage> { StorePage.Upgrades, StorePage.Trinkets };
            // Collect is offered only while trinkets are waiting, so the pages are either Upgrades
            // and Trinkets, or those two plus Collect.
            if (state.trinketsWaiting.Count > 0) pages.Add(StorePage.Collect);
            return pages;
        }

        private static string StorePageName(StorePage page, ClanStateView state)
        {
            switch (page)
            {
                case StorePage.Trinkets: return "Trinkets";
                case StorePage.Upgrades: return "Upgrades";
                // The default arm covers Collect and shows the waiting count.
                default: return "Collect (" + state.trinketsWaiting.Count + ")";
            }
        }

        private static void TurnStorePage(int step)
        {
            var pages = StorePages(ClanClient.Instance.State);
            // A page no longer listed (IndexOf returns -1) is treated as the first.
            var at = Mathf.Max(0, pages.IndexOf(_storePage));
            // Wraps both ways: with 3 pages at index 0 and step -1, (0 - 1 + 3) % 3 = 2, the last
            // page.
            _storePage = pages[(at + step % pages.Count + pages.Count) % pages.Count];
            _storePick = null;
            _scroll = 0;
            _dirty = true;
            PageTurned();
        }

        private static List<Store.StoreItem> StoreItemsOn(StorePage page, ClanStateView state)
        {
            switch (page)
            {
                case StorePage.Upgrades:
                    return Store.StoreCatalog.Upgrades.Concat(new[] { Store.StoreCatalog.BannerUnlock }).ToList();
                case StorePage.Trinkets:
                    return Store.StoreCatalog.Trinkets.ToList();
                default:
                    // One entry per trinket key; keys the catalog does not know are dropped.
                    return state.trinketsWaiting.Distinct().Select(Store.StoreCatalog.ByKey).Where(t => t != null).ToList();
            }
        }

        /// <summary>A store item's emblem, greyed once it is sold out.</summary>
        private static Sprite StoreIcon(Store.StoreItem item, bool soldOut = false)
        {
            var path = item.IsTrinket ? "trinkets/" + item.Key + ".png" : "store/" + item.Key + ".png";
            // A sold-out item falls back to the normal sprite if no grey one loads.
            return soldOut ? ClanArt.LoadGreySprite(path) ?? ClanArt.LoadSprite(path)
                           : ClanArt.LoadSprite(path);
        }

        private static bool SoldOut(Store.StoreItem item, SyncClan clan, ClanStateView state)
        {
            // Trinkets and anything on the collect page never sell out.
            if (_storePage == StorePage.Collect || item.IsTrinket) return false;
            return Store.StoreWindow.Owned(item, clan, state) >= item.Steps;
        }

        private static void BuildStore(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            var c = ClanClient.Instance;
            var pages = StorePages(state);
            // If the current page has vanished, for example Collect after the last trinket is
            // taken, it snaps back to the first page.
            if (!pages.Contains(_storePage)) _storePage = pages[0];
            var board = new List<Counter> { new Counter(LocalizationRuntime.Number(state.hacksilver), "hacksilver") };
            if (clan != null)
            {
                var upgrades = Store.StoreCatalog.Upgrades.Concat(new[] { Store.StoreCatalog.BannerUnlock }).ToList();
                // Each upgrade counts at most its Steps, so 5 owned of a 3-step upgrade counts as
                // 3.
                var bought = upgrades.Sum(u => Mathf.Min(u.Steps, Store.StoreWindow.Owned(u, clan, state)));
                board.Add(new Counter(bought + " / " + upgrades.Sum(u => u.Steps), "upgrades"));
            }
            if (state.trinketsWaiting.Count > 0)
                board.Add(new Counter(state.trinketsWaiting.Count.ToString(), "waiting"));
            // Only a clan's tag and name are shown verbatim as the title.
            PageHead(rows, "hacksilver", clan != null ? "[" + clan.tag + "] " + clan.name : "Viking Quartermaster",
                board.ToArray(), literalTitle: clan != null);
            SubTabs(rows, pages.Select(p => StorePageName(p, state)).ToArray(), pages.IndexOf(_storePage),
                i => { _storePage = pages[i]; _storePick = null; }, 0);

            // The collect page stays usable even when the store is closed on the server.
            if (!Store.StoreConfig.On && _storePage != StorePage.Collect)
            { EmptyCard(rows, "hacksilver", "The clan store is closed on this server."); return; }
            var items = StoreItemsOn(_storePage, state);
            if (items.Count == 0)
            { EmptyCard(rows, "hacksilver", "Nothing is waiting for you with the Quartermaster."); return; }
            // The pick survives only if it is still on this page; otherwise the first item becomes
            // the pick.
            var pick = items.FirstOrDefault(i => i.Key == _storePick) ?? items[0];
            _storePick = pick.Key;

            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                // Slot buttons are reused by item key across redraws and restyled each time to
                // show the pick and the sold-out icon.
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var b = Reuse<Button>("StoreSlot:" + item.Key, () => MakeStoreSlot(item));
                    StyleBadge(b, item.Key == pick.Key, true);
                    var icon = b.GetComponent<StoreSlotTag>().Icon;
                    if (icon != null) icon.sprite = StoreIcon(item, SoldOut(item, clan, state));
                    UiStyle.Place(b.GetComponent<RectTransform>(), CellX(i) + 30, y + 6 + StoreCellY(i), StoreSlotSize, StoreSlotSize);
                }
                // Names and status go down in a second pass, after all the slots.
                for (var i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    var nameY = y + 6 + StoreCellY(i) + StoreSlotSize + 5;
                    Txt(nameY, CellX(i) + 2, BadgeCell - 4, SectionH, item.Name,
                        item.Key == pick.Key ? Bright : UiStyle.Parchment,
                        14, TextAlignmentOptions.Top, false, false, false);
                    SlotStatus(nameY + 36f, CellX(i), item, clan, state);
                }
                // The picked card goes down last, over the shelf.
                StoreCard(y + 6, pick, items, clan, state);
            });
        }

        private static float StoreCellY(int i)
        {
            // Four slots per shelf row, by integer division: slot 5 is on row 1, at one StoreRowH
            // down.
            return i / 4 * StoreRowH;
        }

        /// <summary>Price under a badge; on the collect page, how many are waiting.</summary>
        private static void SlotStatus(float y, float cellX, Store.StoreItem item, SyncClan clan, ClanStateView state)
        {
            if (_storePage == StorePage.Collect)
            {
                // The waiting list can hold a key several times; the count shows how many are
                // waiting.
                var instock = state.trinketsWaiting.Count(k => k == item.Key);
                Txt(y, cellX + 2, BadgeCell - 4, GuidePad, "× " + instock, UiStyle.Parchment, 13,
                    TextAlignmentOptions.Top, false, true, false);
                return;
            }
            var owned = Store.StoreWindow.Owned(item, clan, state);
            // A sold-out item shows no price.
            if (SoldOut(item, clan, state)) return;
            // Upgrades are priced by their next step, owned + 1; trinkets are always priced as
            // step 1.
            var price = Store.StoreConfig.Price(item, item.IsTrinket ? 1 : owned + 1);
            var coin = Txt(y, cellX + 2, BadgeCell - 4, GuidePad, LocalizationRuntime.Number(price),
                state.hacksilver >= price ? Bright : UiStyle.Dim, 13, TextAlignmentOptions.Top, false, true, false);
            var width = WidthOf(coin);
            // Centres the coin icon and the price together in the cell, the icon taking GuidePad
            // before the text.
            var left = cellX + (BadgeCell - width - GuidePad) / 2;
            Icon(y + 1, left, CardPad, "hacksilver", state.hacksilver >= price ? Bright : Caption);
            UiStyle.Place(coin.rectTransform, left + GuidePad, y, width + 4, GuidePad);
            // Left alignment after placing makes the text start right beside the coin.
            coin.alignment = TextAlignmentOptions.TopLeft;
        }
    }
}
