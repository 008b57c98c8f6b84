/*
 * Draws the Hall of Champions pages of the clan panel: BuildHall picks a sub-view from the
 * server's honour rules and the player's record, then queues drawing actions into rows that are
 * later called with a y position. The milestones view shows the player's figures, a four-column
 * shelf of badges with the picked milestone's card laid over it, and the summed rewards; the
 * leaderboard view shows a ranked table. Each drawing helper fetches its element through Reuse
 * under a key and then restyles and places it. Picking a badge, by click or by pad selection, sets
 * _hallPick and _dirty. Text helpers measure laid-out heights (Below, ReserveChoices, RowBottom)
 * so later elements sit under the tallest text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        /// <summary>
        /// Draws a square sprite at (x, y); the image is disabled when the sprite is null, and
        /// raycastTarget is off so it never catches clicks meant for controls under it.
        /// </summary>
        private static void Picture(float y, float x, float size, Sprite sprite, Color tint)
        {
            var image = Reuse("Picture", () =>
            {
                var i = UiStyle.MakeRect("Picture", _content).gameObject.AddComponent<Image>();
                i.preserveAspect = true;
                i.raycastTarget = false;
                return i;
            });
            image.sprite = sprite;
            image.color = tint;
            image.enabled = sprite != null;
            UiStyle.Place(image.rectTransform, x, y, size, size);
        }
        private static void BuildHall(List<Action<float>> rows, ClanStateView state)
        {
            var rules = ClanClient.Instance.Honours;
            var mine = state.honours;
            var tabs = HallViews();
            // Ladder and Board need honours to be enabled and the state to carry the player's
            // record; without either, both tabs are dropped and only the other views from
            // HallViews remain.
            if (!rules.Enabled || mine == null) tabs.Remove(HallView.Ladder);
            if (!rules.Enabled || mine == null) tabs.Remove(HallView.Board);
            if (tabs.Count == 0)
            {
                PageHead(rows, "hall_of_champions.png", "Hall of Champions");
                EmptyCard(rows, "medal", "This server keeps no moshpit records.");
                return;
            }
            // A remembered view that is no longer offered falls back to the first remaining tab.
            if (!tabs.Contains(_hallView)) _hallView = tabs[0];
            // The strip appears only when there is a choice; the callback's index points into the
            // filtered tabs list, while the names are looked up by the enum's value.
            if (tabs.Count > 1) SubTabs(rows, tabs.Select(v => HallViewNames[(int)v]).ToArray(), tabs.IndexOf(_hallView), i => _hallView = tabs[i]);
            if (_hallView == HallView.Clans) { BuildClanBoard(rows, state); return; }
            if (_hallView == HallView.Board) { BuildLeaderboard(rows, state, rules); return; }
            // Only the Ladder view reaches this point.
            BuildMilestones(rows, mine, rules);
        }

        private static void BuildMilestones(List<Action<float>> rows, UiHonours mine, HonourRules rules)
        {
            var player = Player.m_localPlayer;
            var attempts = mine.careerWins + mine.losses;
            // For example 7 career wins and 3 losses give round(70.0) = 70; with no attempts the
            // division is skipped and the figure shows "-".
            var winPercent = attempts > 0 ? Mathf.RoundToInt(100f * mine.careerWins / attempts) : 0;
            var ladder = rules.Climb.ToList();
            // The first milestone in Climb order that is not yet earned; null once every milestone
            // is earned.
            var next = ladder.FirstOrDefault(m => !mine.milestones.Contains(m.Key));
            // Precedence: the badge the player picked, else the next to earn, else the last one
            // when all are earned; null only when the ladder is empty.
            var pick = ladder.FirstOrDefault(m => m.Key == _hallPick)
                    ?? next
                    ?? ladder.LastOrDefault();
            PageHead(rows, "hall_of_champions.png", "Your Record", new[]
            {
                new Counter(mine.qualifyingWins.ToString(), "qualifying wins"),
                new Counter(mine.milestones.Count + " / " + ladder.Count, "milestones"),
                new Counter(mine.rank > 0 ? "#" + mine.rank : "-", "rank")
            });
            var figures = new[]
            {
                new Counter(mine.careerWins.ToString(), "career wins"),
                new Counter(mine.losses.ToString(), "losses"),
                new Counter(attempts > 0 ? winPercent + "%" : "-", "win rate"),
                new Counter(mine.battles.ToString(), "battles"),
                new Counter(mine.streak.ToString(), "current streak"),
                new Counter(mine.bestStreak.ToString(), "best streak"),
                new Counter(mine.beaten.ToString(), "opponents beaten")
            };
            rows.Add(y => FigureRow(y, figures));

            Section(rows, "medal", "Milestones", mine.milestones.Count + " / " + ladder.Count);
            // The largest economy-reward count of any milestone, at least 1, so every card has the
            // same number of economy lines and its height stays the same whichever badge is
            // picked; the empty check keeps Max from running on an empty ladder.
            var economyLines = Mathf.Max(1, ladder.Count == 0 ? 1 : ladder.Max(m => m.Economy.Count));
            rows.Add(y => CardRow(y, mine, ladder, next, pick, economyLines));
            Section(rows, "medal", "Rewards earned");
            // Shown only while a local player exists and MoshpitHonours reports combat rewards as
            // off for them.
            if (player != null && MoshpitHonours.CombatOff(player))
                rows.Add(y => Label(y, 0f, 780f, "Combat rewards are off during your moshpit battle.", UiStyle.Rival, false));
            var earned = MoshpitHonours.Totals(mine.milestones, rules).ToList();
            if (earned.Count == 0)
            {
                EmptyCard(rows, "medal", "None yet.");
                return;
            }
            var half = (earned.Count + 1) / 2;
            for (var i = 0; i < earned.Count; i += 2)
            {
                var left = earned[i];
                // Nullable so that, with an odd count, the final line draws only its left column.
                var right = i + 1 < earned.Count ? (KeyValuePair<HonourBuff, float>?)earned[i + 1] : null;
                TableLine(rows, i / 2, i / 2 == half - 1, y =>
                {
                    Label(y, CardPad, 380f, MoshpitMilestones.Line(left.Key, left.Value), UiStyle.Parchment, false);
                    if (right != null) Label(y, 418f, 380f, MoshpitMilestones.Line(right.Value.Key, right.Value.Value), UiStyle.Parchment, false);
                }, i / 2 == 0);
            }
        }
        /// <summary>
        /// Four badges per row: index 5 gives column 1 here and row 1 in CellY.
        /// </summary>
        private static float CellX(int i) => i % 4 * BadgeCell;
        private static float CellY(int i) => i / 4 * BadgeRowH;
        /// <summary>
        /// Draws the picked milestone's card; the inlay is placed with height 1 first and stretched
        /// at the end, once the text below has given the real height.
        /// </summary>
        private static void Card(float y, Milestone pick, UiHonours mine, int economyLines, List<Milestone> ladder)
        {
            var got = mine.milestones.Contains(pick.Key);
            const float px = CardX;
            var inlay = Art("CardInlay", "single", Inlay, 16f);
            UiStyle.Place(inlay.rectTransform, px, y, CardW, 1f);
            Picture(y + 10f, px + 12f, 42f, Medallion(pick.Key), got ? Color.white : Unearned);
            var nameText = Txt(y + CardPad, px + 64f, 232f, 30f, pick.Name, got ? Bright : UiStyle.Parchment, 18f, TextAlignmentOptions.Top, true);
            // Sizes the name box for the tallest name on the ladder, so the card's layout does not
            // shift when another badge is picked.
            ReserveChoices(nameText, ladder.Select(m => m.Name));
            var milestoneWins = Txt(Below(nameText), px + 12f, 284f, 20f, LocalizationRuntime.Count(pick.Wins, "qualifying_wins"), UiStyle.Dim, 14f, TextAlignmentOptions.Top, literal: true);
            ReserveChoices(milestoneWins, ladder.Select(m => LocalizationRuntime.Count(m.Wins, "qualifying_wins")));
            // Until earned, shows the player's qualifying wins over the milestone's requirement;
            // the UNLOCKED text carries colour markup, which is why literal is false only for it.
            var progress = Txt(Below(milestoneWins), px + 12f, 284f, 20f,
                got ? "<color=#7CFC00>UNLOCKED</color>" : mine.qualifyingWins + " / " + pick.Wins, got ? UiStyle.Parchment : Bright, size: 15f, align: TextAlignmentOptions.Top, literal: !got);
            ReserveChoices(progress, ladder.Select(m => mine.qualifyingWins + " / " + m.Wins).Concat(new[] { "<color=#7CFC00>UNLOCKED</color>" }));
            var barTop = Below(progress, 7f);
            // For example 3 of 5 wins gives 0.6, so the fill is 120 of the bar's 200 pixels; more
            // wins than needed clamp to a full bar, and a requirement of zero counts as full.
            var fill = pick.Wins > 0 ? Mathf.Clamp01((float)mine.qualifyingWins / pick.Wins) : 1f;
            // An earned milestone's bar is made transparent rather than removed.
            UiStyle.Place(RowBlock("BarBack", got ? Color.clear : new Color(0f, 0f, 0f, 0.35f)).rectTransform, px + 54f, barTop, 200f, 6f);
            UiStyle.Place(RowBlock("BarFill", got ? Color.clear : Bright).rectTransform, px + 54f, barTop, Mathf.Max(0f, 200f * fill), 6f);
            HRule(barTop + 16f, px + 16f, 276f, RuleSoft);
            var yy = barTop + 28f;
            var combatType = Txt(yy, px + 16f, 84f, 22f, "Combat", Caption, 13f, caps: true);
            var combatLine = Txt(yy, px + 104f, 192f, 22f, MoshpitMilestones.Line(pick.Combat.Buff, pick.Combat.Amount), UiStyle.Parchment, 15f);
            ReserveChoices(combatLine, ladder.Select(m => MoshpitMilestones.Line(m.Combat.Buff, m.Combat.Amount)));
            // The next line starts under whichever of caption and value flowed taller.
            yy = Mathf.Max(Below(combatType), Below(combatLine)) + 4;
            // Runs economyLines times even when the pick has fewer rewards; the extra lines are
            // drawn blank so the card keeps its height.
            for (var i = 0; i < economyLines; i++)
            {
                var line = i < pick.Economy.Count ? pick.Economy[i] : null;
                var type = Txt(yy, px + 16f, 84f, 22f, i == 0 ? "Economy" : "", Caption, 13f, caps: true);
                var text = Txt(yy, px + 104f, 192f, 22f, line != null ? MoshpitMilestones.Line(line.Buff, line.Amount) : "", UiStyle.Parchment, 15f);
                // Reserves height for every economy line of every milestone on the ladder, not
                // just this row's.
                ReserveChoices(text, ladder.SelectMany(m => m.Economy).Select(r => MoshpitMilestones.Line(r.Buff, r.Amount)));
                yy = Mathf.Max(Below(type), Below(text)) + 4;
            }
            UiStyle.Place(inlay.rectTransform, px, y, CardW, yy - y + 8f);
        }
        /// <summary>A row of figures, each a value over its caption, sharing the page's width evenly.</summary>
        private static void FigureRow(float y, Counter[] figures)
        {
            _drawingRow.Placed = true;
            // Equal columns: a page width of 800 with 7 figures gives columns of about 114 pixels;
            // dividers go between figures, never before the first.
            var w = PageW / Mathf.Max(1, figures.Length);
            for (var i = 0; i < figures.Length; i++)
            {
                if (i > 0) VRule(y + 8, i * w, 38, Rule);
                Txt(y + 6, i * w, w, 26, figures[i].Value, Bright, 22, TextAlignmentOptions.Top, true, true, false);
                Txt(y + 33, i * w, w, GuidePad, figures[i].Caption, Caption, 13, TextAlignmentOptions.Top, false, figures[i].LocalizedCaption, true);
            }
            // Height is the lowest flowed text drawn in this row, at least y + 56, plus a margin
            // of 6.
            _drawingRow.Height = RowBottom(y + 56) + 6;
        }
        /// <summary>
        /// The ladder's badges four to a row, each named under it and the next one to earn named
        /// brightest, with the picked milestone's card beside them.
        /// </summary>
        private static void CardRow(float y, UiHonours mine, List<Milestone> ladder, Milestone next, Milestone pick, int economyLines)
        {
            _drawingRow.Placed = true;
            for (var i = 0; i < ladder.Count; i++)
            {
                var m = ladder[i];
                var got = mine.milestones.Contains(m.Key);
                var b = Reuse<UnityEngine.UI.Button>("Badge:" + m.Key, () => MakeBadge(m.Key));
                // Pick may be null on an empty ladder, in which case no badge is styled as picked.
                StyleBadge(b, pick != null && m.Key == pick.Key, got);
                UiStyle.Place(b.GetComponent<RectTransform>(), CellX(i) + (BadgeCell - BadgeSize) / 2, y + 6 + CellY(i), BadgeSize, BadgeSize);
                // Name colour: the next milestone to earn is brightest, earned ones parchment, the
                // rest dim; next is compared by reference with the ladder entry.
                Txt(y + 6 + CellY(i) + BadgeSize + 5, CellX(i) + 2, BadgeCell - 4, SectionH, m.Name,
                    m == next ? Bright : got ? UiStyle.Parchment : UiStyle.Dim, 14, TextAlignmentOptions.Top, false, false, false);
            }
            // The picked card goes down last, over the shelf.
            if (pick != null) Card(y + 6, pick, mine, economyLines, ladder);
        }
        private static UnityEngine.UI.Button MakeBadge(string key)
        {
            // Clicking the slot picks its milestone; the HallBadge component carries the key so
            // FollowHallMark can recover it from a selected object.
            var slot = UiStyle.MakeSlot("Badge_" + key, _content, Medallion(key), 0, false, () => LookAtMilestone(key));
            slot.gameObject.AddComponent<HallBadge>().Key = key;
            return slot;
        }
        // Mark one badge as the subject.
        internal static void LookAtMilestone(string key)
        {
            // Empty keys and repeat picks return early, so _dirty is set only when the pick really
            // changes.
            if (string.IsNullOrEmpty(key) || key == _hallPick) return;
            _hallPick = key;
            _dirty = true;
        }
        private static void FollowHallMark()
        {
            // Only in hall mode on the Ladder view while PadNav is steering: moving the pad
            // selection onto a badge picks it as a click would.
            if (!_hallMode || _hallView != HallView.Ladder || !PadNav.Steering) return;
            var system = EventSystem.current;
            var current = system != null ? system.currentSelectedGameObject : null;
            var mark = current != null ? current.GetComponent<HallBadge>() : null;
            if (mark != null) LookAtMilestone(mark.Key);
        }
        internal static void CloseHallOnInventoryKey()
        {
            // Does nothing when another panel owns the screen or a text field has focus, so typing
            // the inventory key into a field does not close the hall.
            if (!IsVisible || !OwnPanel || AnyInputFocused()) return;
            try
            {
                // The press is cleared before hiding; if reading or clearing input throws, the
                // panel stays open.
                if (!ZInput.GetButtonDown("Inventory")) return;
                ZInput.ResetButtonStatus("Inventory");
            }
            catch
            {
                return;
            }
            Hide();
        }

        // Keep the normal tint white and let the highlight wash toward white.
        private static void StyleBadge(UnityEngine.UI.Button slot, bool picked, bool got)
        {
            var back = slot.GetComponent<Image>();
            // The back image acts as a gold frame for the picked badge and is transparent
            // otherwise.
            if (back != null) back.color = picked ? UiStyle.Gold : Color.clear;
            var fill = slot.transform.Find("Fill")?.GetComponent<Image>();
            if (fill != null)
            {
                // Button tinting is redirected to the inner fill, so state colours apply there and
                // not to the frame.
                slot.targetGraphic = fill;
                fill.color = UiStyle.FieldFill;
            }
            var colours = slot.colors;
            colours.normalColor = Color.white;
            colours.highlightedColor = new Color(1.5f, 1.5f, 1.5f, 1f);
            // Selected matches highlighted, so a badge chosen by pad looks the same as one under
            // the pointer.
            colours.selectedColor = colours.highlightedColor;
            colours.pressedColor = Color.grey;
            colours.colorMultiplier = 1f;
            slot.colors = colours;
            var medal = slot.transform.Find("Fill/Icon")?.GetComponent<Image>();
            // Unearned medals are tinted with Unearned; earned ones show their own colours.
            if (medal != null) medal.color = got ? Color.white : Unearned;
        }


        private static void BuildLeaderboard(List<Action<float>> rows, ClanStateView state, HonourRules rules)
        {
            // The ranked-players counter appears only after the server has sent the leaderboard.
            PageHead(rows, "podium", "Leaderboard", state.leaderboardSent ? new[] { new Counter(state.leaderboardTotal, "ui.counter.players_ranked") } : null);
            if (!state.leaderboardSent)
            {
                EmptyCard(rows, "podium", "Asking the server for the leaderboard...");
                return;
            }
            if (state.leaderboard.Count == 0)
            {
                EmptyCard(rows, "podium", "Nobody has fought a moshpit battle yet.");
                return;
            }
            var player = Player.m_localPlayer;
            // With no local player the id to match is 0.
            var me = player != null ? player.GetPlayerID() : 0L;
            TableHead(rows, new[]
            {
                new Col("Rank", CardPad, 50f),
                new Col("Player", 72f, 190f),
                new Col("QW", 272f, 52f),
                new Col("Wins", 332f, 56f),
                new Col("Losses", 396f, 64f),
                new Col("Win %", 468f, 58f),
                new Col("Streak", 534f, 60f),
                new Col("Best", 602f, 50f),
                new Col("Milestone", 660f, 140f)
            });
            var data = new List<Action<float>>();
            var last = 0;
            foreach (var row in state.leaderboard)
            {
                // A jump in the numbering means rows were left out: show the reader that instead of pretending
                // the list is continuous.
                if (last > 0 && row.rank > last + 1) data.Add(y => Label(y, CardPad, 50f, "...", UiStyle.Dim, true));
                // For example ranks 3 then 17 put a "..." line before 17; the first row never gets
                // one because last starts at 0.
                last = row.rank;
                var isMe = row.playerId == me;
                var colour = isMe ? Bright : UiStyle.Parchment;
                var attempts = row.careerWins + row.losses;
                var rate = attempts > 0 ? Mathf.RoundToInt(100f * row.careerWins / attempts) + "%" : "-";
                // The row's highest milestone looked up by key; when it is not found the column
                // shows "-".
                var highest = rules.ByKey(row.milestone);
                data.Add(y =>
                {
                    Label(y, CardPad, 50f, row.rank.ToString(), colour, true);
                    Label(y, 72f, 190f, Names.Caps(row.name), colour, true);
                    Label(y, 272f, 52f, row.qualifyingWins.ToString(), colour, true);
                    Label(y, 332f, 56f, row.careerWins.ToString(), colour, true);
                    Label(y, 396f, 64f, row.losses.ToString(), colour, true);
                    Label(y, 468f, 58f, rate, colour, true);
                    Label(y, 534f, 60f, row.streak.ToString(), colour, true);
                    Label(y, 602f, 50f, row.bestStreak.ToString(), colour, true);
                    if (highest != null)
                    {
                        Picture(y + 1f, 660f, 22f, Medallion(highest.Key), Color.white);
                        Label(y, 686f, 118f, highest.Name, colour, false);
                    }
                    else Label(y, 660f, 140f, "-", colour, true);
                });
            }
            // Ellipsis lines count as table lines too; only the final entry is flagged as the
            // last.
            for (var i = 0; i < data.Count; i++) TableLine(rows, i, i == data.Count - 1, data[i], false);
        }

        /// <summary>
        /// A name ending in .png is loaded from ui/, anything else from ui/icons/ with .png added,
        /// so "medal" loads ui/icons/medal.png; the tint defaults to Bright.
        /// </summary>
        private static Image Icon(float y, float x, float size, string name, Color? tint = null)
        {
            var image = Reuse("Icon", () =>
            {
                var i = UiStyle.MakeRect("Icon", _content).gameObject.AddComponent<Image>();
                i.preserveAspect = true;
                i.raycastTarget = false;
                return i;
            });
            image.sprite = ClanArt.LoadSprite(name.EndsWith(".png") ? "ui/" + name : "ui/icons/" + name + ".png");
            image.color = tint ?? Bright;
            image.enabled = image.sprite != null;
            UiStyle.Place(image.rectTransform, x, y, size, size);
            return image;
        }

        private static TMP_Text Txt(float y, float x, float w, float h, string text, Color colour, float size = 15f, TextAlignmentOptions align = TextAlignmentOptions.TopLeft, bool heading = false, bool literal = false, bool caps = false, bool bold = false, bool italic = false, bool wrap = true)
        {
            // Headings and body text use separate Reuse keys because the heading flag is fixed
            // when the text is made; size, colour and style are set again on every call.
            var t = Reuse(heading ? "TxtH" : "TxtB", () => UiStyle.MakeText("T", _content, "", Mathf.RoundToInt(size), colour, heading, TextAlignmentOptions.Left));
            // Small capitals keep mixed case legible.
            if (caps) SetRowText(t, SmallCapitals(literal ? text : LocalizationRuntime.Render(text)), true);
            else SetRowText(t, text, literal);
            t.color = colour;
            t.fontSize = size;
            // The SmallCaps font style is used only for an empty caps text; otherwise small
            // capitals come from the markup SmallCapitals writes.
            t.fontStyle = (caps && string.IsNullOrEmpty(text) ? FontStyles.SmallCaps : FontStyles.Normal)
                | (bold ? FontStyles.Bold : FontStyles.Normal) | (italic ? FontStyles.Italic : FontStyles.Normal);
            t.enableWordWrapping = wrap;
            t.characterSpacing = caps ? 3f : 0f;
            t.alignment = align;
            UiStyle.Place(t.rectTransform, x, y, w, h);
            // Attached on every call with the requested size and RequestLayout as callback.
            BoundedTextFit.Attach(t, size, RequestLayout, false);
            return t;
        }

        /// <summary>
        /// Upper-cases each lowercase letter and wraps runs of them in 80% size spans: "Combat"
        /// becomes "C&lt;size=80%&gt;OMBAT&lt;/size&gt;". Upper-casing follows the current
        /// language's culture.
        /// </summary>
        private static string SmallCapitals(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var culture = LanguageFiles.Culture(LocalizationRuntime.Language);
            var output = new System.Text.StringBuilder(text.Length + 32);
            var inside = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A '<' with a later '>' is copied through as a whole tag after closing any open
                // span; a '<' with no '>' is treated as an ordinary character.
                var close = c == '<' ? text.IndexOf('>', i) : -1;
                if (close > i)
                {
                    if (inside) output.Append("</size>");
                    inside = false;
                    output.Append(text, i, close - i + 1);
                    i = close;
                    continue;
                }
                var lower = char.IsLower(c);
                if (lower != inside) output.Append(lower ? "<size=80%>" : "</size>");
                inside = lower;
                output.Append(lower ? char.ToUpper(c, culture) : c);
            }
            // Closes the span when the text ends inside a lowercase run.
            if (inside) output.Append("</size>");
            return output.ToString();
        }
        private static float WidthOf(TMP_Text t)
        {
            // Null or empty text measures as 0; otherwise the preferred width is measured inside a
            // 2000 by 200 box.
            return t == null || string.IsNullOrEmpty(t.text) ? 0f : t.GetPreferredValues(t.text, 2000, 200).x;
        }
        // The live line's true extent.
        private static float Below(TMP_Text text, float gap = 4f)
        {
            BoundedTextFit.Reflow(text.transform);
            // Reflows first so the height is the fitted one; anchored y is negative downward, so a
            // text at y 40 with height 22 gives 40 + 22 + 4 = 66.
            return -text.rectTransform.anchoredPosition.y + text.rectTransform.rect.height + gap;
        }
        private static float ReserveChoices(TMP_Text text, IEnumerable<string> choices)
        {
            var height = text.rectTransform.rect.height;
            // Each choice is rendered and measured at the box's width with unlimited height, plus
            // 2; the box only grows, never shrinks below its current height.
            foreach (var choice in choices) height = Mathf.Max(height, text.GetPreferredValues(LocalizationRuntime.Render(choice), text.rectTransform.rect.width, float.PositiveInfinity).y + 2f);
            text.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            BoundedTextFit.Attach(text, text.fontSize, RequestLayout, false);
            return height;
        }
        // The flowed height of the most recent batch, including text a cell's margin box used to cover.
        private static float RowBottom(float minimum = 0)
        {
            var bottom = minimum;
            // Walks only the controls drawn in the current row, up to Cursor; decorations are
            // skipped and prose blocks are fitted before their height is read.
            for (var i = 0; i < _drawingRow.Cursor; i++)
            {
                var child = _drawingRow.Controls[i].Value.transform as RectTransform;
                if (child == null || Decoration(child)) continue;
                BoundedTextFit.Reflow(child);
                if (child.name == ProseName && child.GetComponent<TMP_Text>() is { } prose) FitProse(prose);
                bottom = Mathf.Max(bottom, -child.anchoredPosition.y + child.rect.height + 4);
            }
            return bottom;
        }

        // Sliced when given a border.
        private static Image Art(string key, string sprite, Color colour, float border = 0f)
        {
            var image = Reuse("Art:" + key, () =>
            {
                var i = UiStyle.MakeRect(key, _content).gameObject.AddComponent<Image>();
                i.raycastTarget = false;
                return i;
            });
            var name = "ui/cards/" + sprite + ".png";
            // With a border the sprite is loaded sliced and drawn as a nine-slice; the 1.6
            // multiplier scales how the border is drawn.
            image.sprite = border > 0f ? ClanArt.LoadSliced(name, border) : ClanArt.LoadSprite(name);
            image.type = border > 0f ? Image.Type.Sliced : Image.Type.Simple;
            image.pixelsPerUnitMultiplier = 1.6f;
            image.color = colour;
            return image;
        }

        private static void HRule(float y, float x, float w, Color colour, float thick = 1.5f)
        {
            UiStyle.Place(Art("HRule", "rule", colour).rectTransform, x, y, w, thick);
        }
        private static void VRule(float y, float x, float h, Color colour)
        {
            UiStyle.Place(Art("VRule", "vrule", colour).rectTransform, x, y, 1.5f, h);
        }

        private static void Inlaid(float x, float w, CardPart part)
        {
            // Mid, Top and Single map to their sprites; any other part draws the bottom piece.
            var name = part == CardPart.Mid ? "mid" : part == CardPart.Top ? "top" : part == CardPart.Single ? "single" : "bottom";
            var image = Art("Card", name, Inlay, 16f);
            StretchTall(image.rectTransform, x, w, 0f, 0f);
        }
        // A shaded column, stretched to the full height.
        private static void Shaded(float x, float w)
        {
            var image = Art("Shade", "mid", Shade, 16f);
            StretchTall(image.rectTransform, x, w, 1f, 1f);
        }
        // A lone hairline under the table.
        private static void FootRule(float x, float w, Color colour)
        {
            var image = Art("Foot", "rule", colour, 0f);
            var rect = image.rectTransform;
            var width = _content.rect.width;
            // Anchored along the content's bottom edge; the right offset makes the rule span x to
            // x + w, so width 800, x 20 and w 760 give offsetMax.x = -20.
            rect.anchorMin = new Vector2(0f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(x, 0f);
            rect.offsetMax = new Vector2(-(width - x - w), 1.5f);
        }
        // A vertical divider, stretched to its column the same way Shaded stretches one.
        private static void TallRule(float x, float inset = 6f)
        {
            var image = Art("Tall", "vrule", RuleSoft, 0f);
            StretchTall(image.rectTransform, x, 1.5f, inset, inset);
        }
        private static void StretchTall(RectTransform rt, float x, float w, float top, float bottom)
        {
            // Pins the rect to the left edge and stretches it over the parent's full height, from
            // x to x + w, inset by top and bottom; Shaded insets 1 pixel, TallRule 6 by default.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.offsetMin = new Vector2(x, bottom);
            rt.offsetMax = new Vector2(x + w, -top);
        }
    }

}
