using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UiButton = UnityEngine.UI.Button;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        private static void GuideKeys()
        {
            // Scrolling belongs to the Guide itself, once it is open.
            float wheel = Input.mouseScrollDelta.y;
            if (PointerOverGuide() && wheel != 0f) ScrollGuide(Mathf.Sign(wheel));

            bool pressed = false;
            // A failing config read counts as not pressed, so the pad button is still checked.
            try { pressed = ModConfig.GuideHotkey.Value.IsDown(); } catch { }

            // The hotkey wins in a frame where both are pressed, so the guide is toggled only
            // once.
            if (pressed) ToggleGuide();
            else GuidePadKey();
        }

        /// <summary>Y opens and shuts the Guide while the panel is there.</summary>
        internal static void GuidePadKey()
        {
            // The pad button is ignored while a wager quantity prompt or a text field has the
            // input.
            if (!IsVisible || _wagerQuantityRoot != null || AnyInputFocused()) return;
            if (!PadNav.Active || PadNav.IsWriting) return;
            // The button state is reset after it is read, so the same press cannot also act
            // elsewhere in this frame.
            try { if (!ZInput.GetButtonDown("JoyButtonY")) return; ZInput.ResetButtonStatus("JoyButtonY"); }
            catch { return; }
            ToggleGuide();
        }

        private static void PlaceGuide(RectTransform root, float panelHeight)
        {
            if (_guide == null) return;
            bool shown = GuideShown;
            _guide.gameObject.SetActive(shown);
            // stored as if anchored on the left only, or the panel beside it
            // drifts away from where the mod is used to seeing it
            root.anchoredPosition = new Vector2(shown ? -176f : 0f, 0f);
            if (!shown) return;

            _guide.sizeDelta = new Vector2(GuideW, panelHeight);
            float w = GuideW - GuidePad * 2f;
            float y = GuidePad;
            // the title may use two lines, so say which it has (the others
            // stay at their one, where TextMeshPro will leave them)
            UiStyle.Place(_guideTitle!.rectTransform, GuidePad, y, w, 30f);
            // The mesh is rebuilt at the final width before preferredHeight is read, or the height
            // comes from the previous text.
            _guideTitle.ForceMeshUpdate();
            float titleH = Mathf.Max(28f, _guideTitle.preferredHeight);
            UiStyle.Place(_guideTitle.rectTransform, GuidePad, y, w, titleH);
            y += titleH + 10f;

            // The key line is taken at its real height first, so the body can
            // only ever stop above it.  Measured at the width, and never less
            // than a fixed number of points, it keeps its two-line height at
            // every resolution: the same text at 1200 wide comes to two lines
            // or to three, and a height taken from one width is then too
            // small for the other.
            _guideKeys!.ForceMeshUpdate();
            // A height of zero for empty key text would collapse the line, so GuidePad is its
            // floor.
            float keysH = Mathf.Max(GuidePad, _guideKeys.GetPreferredValues(_guideKeys.text, w, 0f).y);
            float keysY = panelHeight - GuidePad - keysH;
            UiStyle.Place(_guideKeys.rectTransform, GuidePad, keysY, w, keysH);

            // The viewport ends 44 points above the key line to leave room for the scroll buttons,
            // and never falls below 40 even on a short panel.
            UiStyle.Place(_guideViewport!, GuidePad, y, w, Mathf.Max(40f, keysY - 44f - y));
            // its own wrap and its own top are kept while the scrolling is
            // being reset; the space is at least what the viewport holds
            float savedY = _guideBody!.rectTransform.anchoredPosition.y;
            // The body is never shorter than the viewport, so the clamp range above never goes
            // negative.
            float bodyH = Mathf.Max(
                _guideViewport!.rect.height,
                _guideBody.GetPreferredValues(_guideBody.text, w, float.PositiveInfinity).y + 6f);
            // The body's top is clamped between 0 and its overflow past the viewport, so a scroll
            // kept from longer text cannot leave the body pushed out of view once the text
            // shrinks; with a body of 500 and a viewport of 300 it stays within 0 to 200.
            UiStyle.Place(_guideBody.rectTransform, 0f, -Mathf.Clamp(savedY, 0f, bodyH - _guideViewport!.rect.height), w, bodyH);
            float btnY = keysY - SectionH;   // keeps its gap beneath the viewport's floor
            UiStyle.Place(_guideUp!.GetComponent<RectTransform>(), GuidePad, btnY, 40f, 26f);
            UiStyle.Place(_guideDown!.GetComponent<RectTransform>(), GuideW - GuidePad - 40f, btnY, 40f, 26f);
            // The one-point margin keeps rounding in measured heights from showing the scroll
            // buttons for text that fits.
            bool scrolls = bodyH > _guideViewport.rect.height + 1f;
            _guideUp!.gameObject.SetActive(scrolls);
            _guideDown!.gameObject.SetActive(scrolls);
        }

        private static void RefreshGuide(SyncClan? clan, ClanStateView? state)
        {
            // Cleared on every refresh, whether or not the guide is then filled.
            _guideTicks = false;
            if (_guide == null) return;
            if (_guideToggle != null)
            {
                var l = _guideToggle.GetComponentInChildren<TMP_Text>(true);
                if (l != null) l.color = GuideShown ? UiStyle.Gold : UiStyle.Dim;
            }
            // The toggle's colour is kept current even while the guide is hidden; the text is only
            // built when it shows.
            if (!GuideShown) return;

            var page = CurrentPage(clan);
            // Scrolling resets only when the page changes, so a refresh of the same page keeps the
            // reader's place.
            if (_guidePage != page) { _guidePage = page; _guideBody!.rectTransform.anchoredPosition = Vector2.zero; }

            string title;
            var lines = new List<string>();
            // A failure while writing one page's text leaves an empty body titled "Guide" rather
            // than stopping the refresh.
            try { title = GuideText(page, clan, state, lines); }
            catch (Exception e)
            {
                Util.Log.Warn($"The guide for {page} could not be written: {e.Message}");
                lines.Clear();
                title = "Guide";
            }
            LocalizationRuntime.SetLiteralText(_guideTitle!, LocalizationRuntime.Render(title));
            LocalizationRuntime.SetLiteralText(_guideBody!, Compose(lines));
            LocalizationRuntime.SetLiteralText(_guideKeys!, LocalizationRuntime.Render(
                $"{GuideKeyName()} shows or hides this guide."));
        }

        private static string GuideKeyName()
        {
            // A failed config read falls back to the key name "H" for the hint line.
            try { var k = ModConfig.GuideHotkey.Value; return k.ToString(); }
            catch { return "H"; }
        }

        private static string Compose(List<string> lines)
        {
            var sb = new StringBuilder();
            foreach (string raw in lines)
            {
                // The newline goes in before every line after the first, empty ones included, so
                // an empty entry still leaves a blank line.
                if (sb.Length > 0) sb.Append('\n');
                if (string.IsNullOrEmpty(raw)) continue;
                // A leading '#' marks a heading: the mark is dropped and the rest is drawn in
                // gold.
                if (raw[0] == '#')
                    sb.Append("<color=#C9A24D>").Append(LocalizationRuntime.Render(raw.Substring(1))).Append("</color>");
                else sb.Append(LocalizationRuntime.Render(raw));
            }
            return sb.ToString();
        }

        /// <summary>The page the panel is showing, read in the order a tab is
        /// hidden: the store, the Warlord, the Hall, then tabs.</summary>
        private static GuidePage CurrentPage(SyncClan? clan)
        {
            if (_storeMode) return GuidePage.Store;
            if (_warlordMode) return GuidePage.Warlord;
            if (_hallMode)
                return _hallView switch
                {
                    HallView.Clans => GuidePage.HallClans,
                    HallView.Board => GuidePage.HallBoard,
                    _ => GuidePage.Hall,
                };
            // Reached only when no store, Warlord or Hall page covers the tabs; an unlisted tab
            // falls to the rules page.
            switch (_tab)
            {
                case Tab.Roster:
                    if (clan == null) return GuidePage.NoClan;
                    return _invitePicker != null ? GuidePage.Invite : GuidePage.Roster;
                case Tab.Raids: return GuidePage.Raids;
                case Tab.Diplomacy: return GuidePage.Diplomacy;
                case Tab.Trade:
                    if (clan != null && TradeComposer.Open)
                        return PopupOpen ? GuidePage.ChestPick
                                         : (TradeComposer.IsCounter ? GuidePage.Counter : GuidePage.Composer);
                    return GuidePage.Trade;
                case Tab.Bases: return GuidePage.Bases;
                case Tab.Enemies: return GuidePage.Enemies;
                case Tab.Relics: return GuidePage.Relics;
                case Tab.Battles: return _battleTab == BattleTab.Clan ? GuidePage.ClanBattles : GuidePage.Duels;
                case Tab.Deeds: return GuidePage.Deeds;
                case Tab.Logs:
                    return _logTab switch
                    {
                        LogTab.Raids => GuidePage.RaidLog,
                        LogTab.Battles => GuidePage.BattleLog,
                        LogTab.Bosses => GuidePage.BossHistory,
                        LogTab.Seasons => GuidePage.SeasonLog,
                        _ => GuidePage.TradeLog,
                    };
                default: return GuidePage.Rules;
            }
        }
    }
}
