/*
 * Builds the clan window's log pages, the two relic pages and the rule pages as lists of
 * row-drawing delegates. Each Build method appends Action<float> entries to a shared rows list,
 * and each entry later draws one row at the y it is given and records its layout in _drawingRow.
 * SubTabs adds a tab bar first and sets _pinned, so only the rows added after it scroll. Clicking
 * a tab stores the choice in a static tab field, resets _scroll and sets _dirty. Relic and boss
 * countdowns subtract WarMap.SinceState from the remaining-time fields in the state. The rule
 * pages turn the SyncConfig settings into sentences, and Lines drops any sentence that came back
 * null or empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Store;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    // The Clan tab's log pages, the Relics tab's two lists and the rule pages.
    public static partial class ClanUI
    {
        // ----- battle log -----

        private static void BuildBattleLog(List<Action<float>> rows, ClanStateView state)
        {
            // The entry counter comes from battleLog.Count, so it reads zero on an empty log
            // rather than being left out.
            PageHead(rows, "battle_log", "Battle Log", new[] { new Counter(state.battleLog.Count, "ui.counter.entries") });

            // An empty log stops after the page head, so no table header is drawn above the "No
            // battles yet." card.
            if (state.battleLog.Count == 0) { EmptyCard(rows, "battle_log", "No battles yet."); return; }

            // Each Col pairs an x position with a width, and the Label calls in each row repeat
            // the same pairs. A column change has to be made in both places or the cells drift
            // away from their headers.
            TableHead(rows, new[] { new Col("Time", CardPad, 120f), new Col("Opponent", 146f, 200f),
                new Col("Moshpit", 356f, 130f), new Col("Result", 496f, 300f) });
            for (int i = 0; i < state.battleLog.Count; i++)
            {
                // b is declared inside the loop body, so it is a fresh variable on every pass and
                // each delegate keeps its own log entry when it is drawn later.
                var b = state.battleLog[i];
                // The second flag is true only for the final entry.
                TableLine(rows, i, i == state.battleLog.Count - 1, (y) =>
                {
                    Label(y, CardPad,   120f, When(b.at), UiStyle.Dim, true);
                    Label(y, 146f,      200f,      Names.Caps(b.opponentName), UiStyle.Parchment, true);
                    // A null or empty moshpit name is shown as "-".
                    Label(y, 356f,      130f,      string.IsNullOrEmpty(b.moshpitName) ? "-" : b.moshpitName, UiStyle.Parchment);
                    Label(y, 496f,      300f,      BattleResult(b), UiStyle.Parchment);
                });
            }
        }

        /// <summary>
        /// Turns one log entry into result text told from the viewing player's side. The won, byMe
        /// and outgoing flags pick the wording for each outcome.
        /// </summary>
        private static string BattleResult(UiBattleLog b)
        {
            // outcome is cast from a number, so any value not named in the cases below falls to
            // the default and shows "-".
            switch ((BattleOutcome)b.outcome)
            {
                // The Won outcome only marks a battle that was fought to the end. Which side won
                // comes from b.won, which picks green "Won" or red "Lost".
                case BattleOutcome.Won:
                    return b.won ? "<color=#7CFC00>Won</color>" : "<color=#FF6060>Lost</color>";
                case BattleOutcome.Forfeit:
                    return b.won ? "<color=#7CFC00>Won</color> - they left the server"
                        : "<color=#FF6060>Lost</color> - you left the server";
                // byMe separates a decline made by this player from one made by the other side.
                case BattleOutcome.Declined: return b.byMe ? "You declined" : "Declined";
                case BattleOutcome.Cancelled:return b.byMe ? "You called it off" : "Called off";
                case BattleOutcome.Expired:return "Never fought - the time to commence ran out";
                case BattleOutcome.Draw: return "Draw - you both fell";
                // outgoing picks the side: if this clan sent the challenge the other side failed
                // to answer; otherwise this player failed to.
                case BattleOutcome.Unanswered:return b.outgoing ? "Not answered in time" : "You did not answer in time";
                case BattleOutcome.Withdrawn:return b.byMe ? "Called off - you accepted another battle" : "Called off - another battle was accepted";
                case BattleOutcome.LeftArena:
                    return b.won ? "<color=#7CFC00>Won</color> - they left the moshpit"
                        : "<color=#FF6060>Lost</color> - you left the moshpit";
                default:
                    return "-";
            }
        }

        // ----- relics -----

        private static void BuildRelics(List<Action<float>> rows, ClanStateView state)
        {
            // The relic sub-tab bar comes first. Only the Bosses tab has its own page, and every
            // other tab value shows the active relics.
            SubTabs(rows, RelicTabNames, (int)_relicTab, (i) => _relicTab = (RelicTab)i);
            if (_relicTab == RelicTab.Bosses) { BuildBossProgression(rows, state); return; }
            BuildActiveRelics(rows, state);
        }

        private static void BuildActiveRelics(List<Action<float>> rows, ClanStateView state)
        {
            // since is subtracted from protectionLeft below, so the protection shown counts down
            // as SinceState grows.
            float since = WarMap.SinceState;
            // Until the relics are known, the page gets a head with no counters and a waiting
            // card, and no table.
            if (!state.relicsKnown)
            {
                PageHead(rows, "knot", "Odin Relics", null);
                EmptyCard(rows, "knot", "Waiting for the server...");
                return;
            }
            // Relics whose key has no RelicDef are dropped, and the counters and the table both
            // use this filtered list, so they always agree.
            var shown = state.relics.Where(r => RelicDef.ByKey(r.key) != null).ToList();
            int guarded = shown.Count(r => r.exists);
            // A relic counts as guarded only if it exists, sits in a pit and still has protection
            // left. With protectionLeft 600 and since 650 the difference is -50, so that relic is
            // not counted.
            int protectedRelics = shown.Count(r => r.exists && r.place == SyncRelic.InPit && r.protectionLeft - since > 0f);
            // The first counter reads existing over shown, for example "3 / 5".
            PageHead(rows, "knot", "Odin Relics",
                new[] { new Counter(guarded.ToString() + " / " + shown.Count.ToString(), "in the world"), new Counter(protectedRelics.ToString(), "guarded") });

            TableHead(rows, new[] { new Col("Relic", CardPad, 230f), new Col("Type", 256f, 90f),
                new Col("Status", 356f, 280f) });
            for (int i = 0; i < shown.Count; i++)
            {
                var r = shown[i];
                // The lookup is repeated here for the row. The filter above means def is never
                // null.
                var def = RelicDef.ByKey(r.key);
                TableLine(rows, i, i == shown.Count - 1, (y) =>
                {
                    _drawingRow.Placed = true;
                    // The relic name is coloured by category: MilitaryColour for military relics
                    // and EconomicColour for all others.
                    Label(y, CardPad, 230f, def.Name, def.Category == RelicCategory.Military ? MilitaryColour : EconomicColour);
                    Label(y, 256f,    90f,  def.Category.ToString(), UiStyle.Dim);
                    Label(y, 356f,    280f, RelicText.Where(r), UiStyle.Parchment);
                    if (!r.exists) return; // there is nothing to find, and nothing to send anyone after

                    // The button hides this window before the War Map is focused on the relic's
                    // key.
                    Btn(y, 644f, 150f, "View on War Map",
                        delegate { Hide(); WarMap.FocusRelic(r.key); }, null, true);
                    // The second line starts at the bottom RowBottom reports for y + 26, so the
                    // source text and the protection clock share one line below the first.
                    float secondLine = RowBottom(y + 26f);
                    Txt(secondLine - 3f, CardPad, 230f, GuidePad,
                        "Source: " + RelicText.Boss(r.sourceBoss),
                        UiStyle.Dim, 12f, TextAlignmentOptions.TopLeft);
                    // The protection clock is only shown for relics in a pit. It is clamped at
                    // zero and truncated to whole seconds: protectionLeft 120 with since 30.5
                    // gives 89.5, which shows as 89 seconds.
                    if (r.place == SyncRelic.InPit)
                        Label(secondLine, 356f, 280f, "Protection Remaining: " + RelicTime.Clock((long)Mathf.Max(0f, r.protectionLeft - since)), new Color32(0xFF, 0xD3, 0x7A, 0xFF));
                });
            }
        }

        /// <summary>
        /// Draws one row per boss with its number, name, destination biome and distance range, the
        /// two relics it rewards, and the state of its reward cooldown.
        /// </summary>
        private static void BuildBossProgression(List<Action<float>> rows, ClanStateView state)
        {
            float since = WarMap.SinceState;
            // The counter is only passed once the relics are known; before that the head has no
            // counters.
            PageHead(rows, "skull", "Boss Progression",
                state.relicsKnown ? new[] { new Counter(state.bosses.Count, "ui.counter.bosses") } : null);
            if (!state.relicsKnown) { EmptyCard(rows, "skull", "Waiting for the server..."); return; }
            for (int index = 0; index < state.bosses.Count; index++)
            {
                var b = state.bosses[index];
                // index is one variable shared by the whole for loop, so the delegate would see
                // its final value. bi and last are copied on each pass so every row keeps its own
                // number and last-row flag.
                int bi = index; bool last = index == state.bosses.Count - 1;
                rows.Add(delegate(float y)
                {
                    _drawingRow.Placed = true;
                    // 78 is the starting height. It is replaced at the end of the delegate with
                    // RowBottom(y + 78f).
                    _drawingRow.Height = 78f;
                    // Bosses are numbered from 1 for display, so the first boss in the list shows
                    // 1.
                    Numbered(y + GuideGap, 2f, AlertH, bi + 1, "ring", Bright);
                    // The boss name is drawn first, and the destination is placed 2 below the
                    // bottom that Below reports for the name.
                    var destination = Txt(Below(Txt(y + 6f, 46f, 220f, 22f, b.name, Bright, 18f, TextAlignmentOptions.TopLeft, bold: true), 2f),
                        46f, 220f, 20f, "Destination: " + b.biome, UiStyle.Parchment, 13f);
                    // The untranslated destination text set by Txt is replaced with the localized
                    // one. The biome is passed as a term under the "relic.biome." prefix.
                    LocalizationRuntime.SetTypedText(destination, "ui.relic.destination", "Destination: {biome}",
                        new Dictionary<string, LocalizedArgument> { ["biome"] = LocalizedArgument.Term(b.biome, "relic.biome.") });
                    // The range is stored in metres and shown in kilometres to one decimal with
                    // the invariant culture, so min 2500 and max 4000 read "2.5 – 4.0 km" whatever
                    // the local culture is.
                    Txt(Below(destination, 2f),
                        46f, 220f, 20f,
                        LocalizationRuntime.FormatText("ui.format.kilometre_range", "{min} – {max} km",
                            new Dictionary<string, string> { ["min"] = (b.min/1000f).ToString("0.0", CultureInfo.InvariantCulture), ["max"] = (b.max/1000f).ToString("0.0", CultureInfo.InvariantCulture) }),
                        UiStyle.Dim, 13f, TextAlignmentOptions.TopLeft, italic: true);
                    // The vertical rule divides the boss column from the relic column.
                    TallRule(282f, 8f);
                    // The military relic line is drawn first and the economic line is placed 5
                    // below it. Each shows its protection time in hours.
                    Txt(Below(Txt(y + 8f, 298f, GuideW, 22f,
                        RelicText.Relic(b.military) + " (" + RelicTime.Hours(b.militarySeconds) + " protection)", MilitaryColour, 15f), 5f),
                        298f, GuideW, 22f,
                        RelicText.Relic(b.economic) + " (" + RelicTime.Hours(b.economicSeconds) + " protection)", EconomicColour, 15f);
                    // The remaining cooldown is clamped at zero and truncated to whole seconds.
                    long left = (long)Mathf.Max(0f, b.cooldownLeft - since);
                    // The right column has three states. A disabled boss shows "Sends no relics",
                    // an enabled boss still cooling down shows a label and a clock, and an enabled
                    // boss that is ready leaves the column empty.
                    if (!b.enabled)
                        Txt(y + GuidePad, 666f, 134f, 36f, "Sends no relics", UiStyle.Dim, 13f, TextAlignmentOptions.TopLeft);
                    else if (left > 0L)
                        Txt(Below(Txt(y + 6f, 666f, 134f, 22f, "Reward cooldown", UiStyle.Gold, 13f), 2f), 666f, 134f, 24f, RelicTime.Clock(left), Bright, 18f, TextAlignmentOptions.TopLeft, italic: true);
                    // The final height comes from the bottom RowBottom reports for y + 78.
                    _drawingRow.Height = RowBottom(y + 78f);
                    // No separator is drawn under the last boss.
                    if (!last) FootRule(46f, 762f, RuleSoft);
                });
            }
        }

        /// <summary>
        /// Lists fallen bosses with the day and local time of each kill, any "Present" text, and
        /// what relics the kill produced.
        /// </summary>
        private static void BuildBossHistory(List<Action<float>> rows, ClanStateView state)
        {
            PageHead(rows, "boss_history", "Boss History",
                state.relicsKnown ? new[] { new Counter(state.bossKills.Count, "ui.counter.bosses_fallen") } : null);
            if (!state.relicsKnown) { EmptyCard(rows, "boss_history", "Waiting for the server..."); return; }
            // Once the relics are known, an empty kill list gets its own message, so waiting and
            // "none yet" read differently.
            if (state.bossKills.Count == 0)
            {
                EmptyCard(rows, "boss_history", "No boss has fallen yet.");
                return;
            }
            for (int i = 0; i < state.bossKills.Count; i++)
            {
                var k = state.bossKills[i];
                // The time is worked out once per kill, outside the delegate. Unix seconds are
                // converted to local time and formatted as 24-hour "HH:mm" with the invariant
                // culture.
                string when = System.DateTimeOffset.FromUnixTimeSeconds(k.at).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
                TableLine(rows, i, i == state.bossKills.Count - 1, delegate(float y)
                {
                    _drawingRow.Placed = true;
                    Txt(y + 2f, CardPad, 500f, 24f,
                        LocalizationRuntime.FormatTyped("ui.relic.boss_defeated", "{boss} defeated",
                            new Dictionary<string, LocalizedArgument> { ["boss"] = LocalizedArgument.Term(RelicText.Boss(k.boss), "relic.boss.") }),
                        Bright, 17f, TextAlignmentOptions.TopLeft, bold: true, italic: true, wrap: true);
                    Txt(y + 4f, 594f, 200f, 20f,
                        LocalizationRuntime.FormatText("ui.clanui.boss_day_time", "Day {day} - {time}",
                            new Dictionary<string, string> { ["day"] = k.day.ToString(CultureInfo.InvariantCulture), ["time"] = when }),
                        Caption, 13f, TextAlignmentOptions.TopRight, italic: true, wrap: true);
                    // lineY moves down row by row, so the optional Present line pushes the relic
                    // lines down below it.
                    float lineY = RowBottom(y + 28f);
                    // The Present line is only added when the text is non-empty, and lineY then
                    // moves below it.
                    if (!string.IsNullOrEmpty(k.present))
                    {
                        Label(lineY, CardPad, 780f, "Present: " + k.present, UiStyle.Dim);
                        lineY = RowBottom(lineY + 22f);
                    }
                    // If either relic was spawned, both relics are listed with their status,
                    // followed by a destination line. Otherwise a single line gives the outcome,
                    // or "none" if the outcome text is empty.
                    if (k.militarySpawned || k.economicSpawned)
                    {
                        Label(lineY, CardPad, 780f, "Military Relic: " + RelicText.Relic(k.military) + (k.militarySpawned ? " - Spawned" : " - not sent") + "     Economic Relic: " + RelicText.Relic(k.economic) + (k.economicSpawned ? " - Spawned" : " - not sent"), UiStyle.Parchment);
                        // The destination line is placed below the relic line using the same 22
                        // step.
                        Label(RowBottom(lineY + 22f), CardPad, 780f, "Destination: " + k.destination, UiStyle.Dim);
                    }
                    else
                        Label(lineY, CardPad, 780f, "Relic Reward: " + (string.IsNullOrEmpty(k.outcome) ? "none" : k.outcome) + ". No new relics generated.", UiStyle.Dim);
                }, first: i == 0);
            }
        }

        /// <summary>
        /// Choosing a log tab also resets _hallWatchAt to 0. Only the trade and raid logs take the
        /// clan, and a tab value not named in the switch adds nothing after the tab bar.
        /// </summary>
        private static void BuildLogs(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            SubTabs(rows, LogTabNames, (int)_logTab, (i) => { _logTab = (LogTab)i; _hallWatchAt = 0f; });
            switch (_logTab)
            {
                case LogTab.Trade:   BuildTradeLog(rows, clan, state); break;
                case LogTab.Raids:   BuildRaidLog(rows, clan, state); break;
                case LogTab.Battles: BuildBattleLog(rows, state); break;
                case LogTab.Bosses:  BuildBossHistory(rows, state); break;
                case LogTab.Seasons: BuildSeasonLog(rows, state); break;
            }
        }

        // Tabs across the page, `across` to a line when that is set, otherwise all on one line.
        // The tab bar is pinned: rows after it scroll, it stays put.
        private static void SubTabs(List<Action<float>> rows, string[] labels, int current, Action<int> select, int across = 0)
        {
            // per is the number of tabs on each line. With across 6 and 12 labels, per is 6 and
            // the tabs take two lines; with across 0 all labels share one line. Mathf.Max keeps
            // per at least 1 even for an empty labels array, so the division below never divides
            // by zero.
            int per = Mathf.Max(1, across > 0 ? Mathf.Min(across, labels.Length) : labels.Length);
            // Tabs share PageW with 6 between neighbours. With per 6 the five gaps take 30, and
            // each tab is (PageW - 30) / 6 wide.
            float w = (PageW - 6f * (per - 1)) / per;
            rows.Add(delegate(float y)
            {
                _drawingRow.Placed = true;
                _drawingRow.Height = SectionH;
                // line is the top of the tab line being drawn. underline becomes the bottom of the
                // line that holds the selected tab.
                float line = y, underline = y;
                for (int i = 0; i < labels.Length; i++)
                {
                    // index is copied on each pass because i is shared by the whole loop; the
                    // click handler would otherwise see i's final value.
                    int index = i;
                    // The column comes from i % per, and the line advances only when one has been
                    // completed.
                    Btn(line, (i % per) * (w + 6f), w, labels[i],
                        delegate { select(index); _scroll = 0; _dirty = true; },
                        index == current ? UiStyle.Gold : UiStyle.Dim, true);
                    // A line ends at its last column or at the last label, so a short final line
                    // still moves line down.
                    if (i % per == per - 1 || i == labels.Length - 1)
                    {
                        float bottom = RowBottom(line + 26f - 1f);
                        // The selected tab is on this line when current / per equals i / per. With
                        // current 7 and per 6, both give 1 when i is 11, so the underline sits
                        // under the second line.
                        if (current / per == i / per) underline = bottom;
                        line = bottom + 6f;
                    }
                }
                // The underline sits under the selected tab's column, inset 16 on each side: x is
                // column × (w + 6) + 16 and the width is w - 32, 2 high.
                UiStyle.Place(RowBlock("SubTabBar", Bright).rectTransform,
                    (current % per) * (w + 6f) + 16f, underline, w - 32f, 2f);
                // line has already moved 6 past the last bottom, so that 6 is taken back off and a
                // margin of 8 is added.
                _drawingRow.Height = (line - 6f) + 8f;
            });
            // _pinned is set after the bar is added, so the count includes the bar and every row
            // before it.
            _pinned = rows.Count;
        }

        // ----- rules -----

        private static void BuildRules(List<Action<float>> rows, ClanStateView state)
        {
            // Rule tabs wrap at six to a line.
            SubTabs(rows, RuleTabNames, (int)_ruleTab, (i) => _ruleTab = (RuleTab)i, across: 6);
            var r = ClanClient.Instance.Rules;
            // Each tab picks its own rule builder. Any tab value not listed falls through to
            // ClanRules.
            var rules = _ruleTab == RuleTab.Combat   ? CombatRules(r)
                      : _ruleTab == RuleTab.Territory ? TerritoryRules(r)
                      : _ruleTab == RuleTab.Raids    ? RaidRules(r)
                      : _ruleTab == RuleTab.Ravens   ? RavenRules(r)
                      : _ruleTab == RuleTab.Trade    ? TradeRules(r)
                      : _ruleTab == RuleTab.Relics   ? RelicRules()
                      : _ruleTab == RuleTab.Battles  ? BattleRules(r, state)
                      : _ruleTab == RuleTab.Renown     ? RenownRuleLines(r)
                      : _ruleTab == RuleTab.Store      ? StoreRuleLines(r)
                      : _ruleTab == RuleTab.Deeds      ? DeedRuleLines()
                      : _ruleTab == RuleTab.Characters ? CharacterRules(r)
                      : ClanRules(r);

            // RuleHeadings is indexed by the tab's number, so it needs an entry for every RuleTab
            // value.
            PageHead(rows, "book", RuleHeadings[(int)_ruleTab]);
            for (int i = 0; i < rules.Count; i++)
            {
                string rule = rules[i];
                // rule and last are copied on each pass so each delegate keeps its own text and
                // last-row flag.
                bool last = i == rules.Count - 1;
                rows.Add(delegate(float y)
                {
                    Icon(y + GuideGap, 2f, 10f, "chevron", null);
                    Label(y + 5f, 24f, 784f, rule, UiStyle.Parchment);
                    if (!last) FootRule(24f, 784f, RuleSoft);
                });
            }
        }

        /// <summary>
        /// Null and empty strings are dropped, which lets the rule builders use null for any
        /// sentence that does not apply to this server.
        /// </summary>
        private static List<string> Lines(params string[] lines)
        {
            return lines.Where(l => !string.IsNullOrEmpty(l)).ToList();
        }

        /// <summary>
        /// The value is rounded to whole metres: 12.6 reads "13 m".
        /// </summary>
        private static string Metres(float m) => Mathf.RoundToInt(m).ToString() + " m";
        private static string Duration(float seconds) => ClanWars.Server.ClanServer.FormatSeconds(seconds);
        /// <summary>
        /// The share is a fraction: 0.5 reads "50%" and 1 reads "100%".
        /// </summary>
        private static string Percent(float share) => Mathf.RoundToInt(share * 100f).ToString() + "%";
        /// <summary>
        /// Up to two decimals with the invariant culture: 1.5 reads "1.5" and 3 reads "3".
        /// </summary>
        private static string Number(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Only exactly 1 takes the singular: 1 gives "1 player", while 0 and 2 give "0 players"
        /// and "2 players".
        /// </summary>
        private static string Plural(int n, string one, string many) => n.ToString() + " " + (n == 1 ? one : many);

        private static string AllianceRule(SyncConfig r)
        {
            // The clause that allies cannot hurt each other is only added when protectAllies is
            // set.
            return "Allied clans can open trade routes to each other" + (r.protectAllies ? ", and cannot hurt each other." : ".");
        }

        private static string TradeRule()
        {
            return "Clans trade only with their allies, along a trade route. Officers and the leader open routes, make offers and answer them.";
        }

        private static string RaidStartRule(SyncConfig r)
        {
            // With peaceful clans enabled, only the leader may start the first raid, because that
            // raid turns the clan Warbound.
            return (r.peacefulClansEnabled ? "Only the leader initiates the clan's first raid; officers and the leader may start later raids. " : "Officers and the leader start raids. ")
                + "Raids begin from the War Map, on enemy bases and camps your clan has found. The Enemies tab lists them.";
        }

        private static string WardDiscoveryRule(SyncConfig r)
        {
            // Returns null when the radius is zero or less, so Lines leaves the sentence out.
            return r.wardDiscoveryRadius > 0f ? "Come within " + Metres(r.wardDiscoveryRadius) + " of an enemy Clan Ward and your whole clan finds it." : null;
        }

        private static List<string> ClanRules(SyncConfig r)
        {
            var mine = ClanClient.Instance.MyClan();
            // Inside a clan the cap is that clan's own member limit; outside one it is the
            // server's maxClanSize. A cap of zero or less is worded as having no limit.
            int cap = mine != null ? ClanClient.Instance.MemberLimit(mine) : r.maxClanSize;
            return Lines(
                "Anyone without a clan can found one, with a tag of " + r.minTagLength.ToString() + " to " + r.maxTagLength.ToString() + " characters, a name and a colour. A clan has a leader, officers and members.",
                "A clan also bears an emblem, picked when it is founded; only the leader changes it. Its emblem and colour together are its own: two clans may share one, never both.",
                cap > 0 ? "A clan holds at most " + Plural(cap, "player", "players") + ", every rank counted." : "A clan may take in as many players as it likes.",
                "Officers and the leader invite players who have no clan. Officers can kick members of a lower rank.",
                "Only the leader promotes and demotes, changes the clan's colour, disbands the clan and makes or breaks alliances.",
                "A leader cannot leave while the clan has other members: promote an officer to leader first, or disband the clan.",
                r.leaderInactivitySeconds > 0f ? "After " + Duration(r.leaderInactivitySeconds) + " without authenticated activity, the leader becomes an Officer and the oldest Officer, otherwise Member, becomes leader." : "Automatic leadership succession is disabled on this server.",
                r.clanAbandonmentSeconds > 0f ? "After " + Duration(r.clanAbandonmentSeconds) + " without authenticated activity from any member, the clan disbands. Its bed claims, Clan Wards and Outpost Flags are cleared; all ordinary property remains." : "Automatic inactive-clan abandonment is disabled on this server.",
                r.peacefulClansEnabled ? "Only the leader can initiate a peaceful clan's first raid. That makes the clan Warbound immediately and permanently." : null,
                AllianceRule(r),
                "While a raid is under way, clans in it and their allies cannot leave, kick, disband or take new members, and the two sides cannot ally.",
                "Only your own clan sees where you are on the map, and your map pings.",
                r.bedsNeedShelter ? "A bed must be under a roof and out of the weather to be claimed, as in Valheim." : "A bed can be claimed anywhere, roof or not. Sleeping through the night still needs a roof.");
        }

        private static List<string> CombatRules(SyncConfig r)
        {
            // With clan PvP off, the page is just this one sentence.
            if (!r.clanPvpEnabled) return Lines("Clan combat rules are switched off on this server.");
            // The player damage sentence has three cases: zero or less means no player harm, a
            // value close to 1 means the usual damage, and anything else is given as a percent, so
            // 0.5 reads "50% as hard". The bow and magic sentences have no zero case.
            return Lines(
                r.peacefulClansEnabled ? "Every player remains Peaceful until using the one-time Join the War button after their clan becomes Warbound. The choice is permanent." : null,
                r.peacefulClansEnabled ? "Peaceful players cannot harm or be harmed by players, carry relics, or count in or enter active raid territory. They may gather, build, trade and supply their clan normally." : null,
                r.peacefulClansEnabled ? "A Peaceful player cannot loot another clan's grave, and their own grave is shut to every other clan unless their clan is warbound. Clanmates always share their dead." : null,
                "Clanmates cannot hurt each other.",
                r.protectAllies ? "Members of allied clans cannot hurt each other." : "Members of allied clans can hurt each other.",
                r.peacefulClansEnabled ? "Combatants from rival clans can always hurt each other." : "Members of rival clans can always hurt each other.",
                "A player without a clan can hurt, and be hurt by, anyone.",
                r.pvpDamageMultiplier <= 0f
                    ? "Players cannot hurt each other at all on this server."
                    : Mathf.Approximately(r.pvpDamageMultiplier, 1f)
                        ? "A player hurts another player exactly as hard as in Valheim; armour and resistances protect as usual."
                        : "A player hurts other players " + Percent(r.pvpDamageMultiplier) + " as hard as in Valheim, after armour and resistances.",
                Mathf.Approximately(r.pvpBowDamageMultiplier, 1f)
                    ? "Bows and crossbows hurt other players exactly as hard as in Valheim, and never stagger them."
                    : "Bows and crossbows hurt other players " + Percent(r.pvpBowDamageMultiplier) + " as hard as in Valheim, and never stagger them.",
                Mathf.Approximately(r.pvpMagicDamageMultiplier, 1f)
                    ? "Magic hurts other players exactly as hard as in Valheim."
                    : "Magic hurts other players " + Percent(r.pvpMagicDamageMultiplier) + " as hard as in Valheim.",
                r.spawnSafeRadius > 0f
                    ? "Nobody can hurt another player within " + Metres(r.spawnSafeRadius) + " of the world spawn, and no blow crosses the edge of that peace either way. A dark dome, lit gold from within, shows where the peace ends."
                    : "The world spawn has no safe zone on this server.",
                r.moshpitShieldRadius > 0f ? "Under a moshpit's shield, " + Metres(r.moshpitShieldRadius) + " from its Vegvisir, only two players fighting a battle can hurt each other." : null,
                !r.clanTamesEnabled ? "Tamed creatures and summons stay out of fights between players."
                    : r.peacefulClansEnabled ? "Tamed creatures and summons belong to a clan and fight for it by the same rules as its members, against rival Warbound clans only."
                        : "Tamed creatures and summons belong to a clan and fight for it by the same rules as its members, against rival clans only.",
                r.clanTamesEnabled ? "A summon fights wherever its caster goes." : null,
                r.clanTamesEnabled ? "A tame following a clan member fights for them: at most " + r.tameFollowersPerPlayer.ToString() + " for each player, a ridden one first, then the strongest." : null,
                r.clanTamesEnabled ? "Tames left on their clan's land guard it while a clan member is online: at most " + r.tameGuardsPerBase.ToString() + " in a base and " + r.tameGuardsPerCamp.ToString() + " in a camp, the strongest first." : null,
                r.clanTamesEnabled && r.tameClaimRadius > 0f ? "A newly tamed creature joins the clan of the nearest clan member within " + Metres(r.tameClaimRadius) + "." : null,
                r.clanTamesEnabled ? "A tame of no clan joins the clan of the first member who commands it." : null,
                r.clanTamesEnabled ? "Only its own clan can command, ride, saddle or rename a clan's tame, and its own clan can hurt it only with a butcher's knife." : null,
                r.clanTamesEnabled ? "A clan's tame or summon can be hurt only by a rival clan it is attacking, or while it carries a rider." : null);
        }

        private static List<string> TerritoryRules(SyncConfig r)
        {
            // The wilderness piece names are built first, because the build sentence only lists
            // them when the string is non-empty.
            string build = WildernessPieces(r);
            var mine = ClanClient.Instance.MyClan();
            // The camp piece limit grows by StoreConfig.CampStep for each camp bought in the
            // store, but only when a base limit is set and the player is in a clan. A limit of 100
            // with storeCamps 2 gives 100 + 2 × CampStep. Otherwise the raw limit is used.
            int camps = r.outpostPieceLimit > 0 && mine != null ? r.outpostPieceLimit + mine.storeCamps * StoreConfig.CampStep : r.outpostPieceLimit;
            // The peaceful Ward and camp limits are only mentioned when they are set and lower
            // than the normal limits, or when the normal limit is zero or less.
            return Lines(
                "A Clan Ward claims " + Metres(r.claimRadius) + " around it for its clan. Outsiders, allies included, cannot build, open, claim beds or break anything there, except in a raid on that Ward.",
                r.minClanWards > 0 ? "A clan may hold " + Plural(r.minClanWards, "Clan Ward", "Clan Wards") + " to begin with. Every Ward it captures raises that by one and every Ward it loses lowers it by one, never below " + r.minClanWards.ToString() + ". A Ward past the limit claims no land." : "A clan may hold as many Clan Wards as it likes.",
                r.peacefulClansEnabled && r.peacefulClanWards > 0 && (r.minClanWards <= 0 || r.peacefulClanWards < r.minClanWards) ? "While a clan is Peaceful, its Clan Ward limit is " + r.peacefulClanWards.ToString() + ". Entering the war lifts it, and Wards a clan already holds keep their land." : null,
                "Your clan's Wards stand at least " + Metres(r.friendlyWardDistance) + " apart, and at least " + Metres(r.otherWardDistance) + " from any other clan's Ward, allies included.",
                "No Clan Ward may stand within " + Metres(r.spawnWardDistance) + " of the world spawn, a boss altar or a trader, and no Clan Outpost Flag within " + Metres(r.spawnOutpostDistance) + ".",
                "A Clan Outpost Flag claims " + Metres(r.outpostRadius) + " for a camp away from home" + (camps > 0 ? ", holding up to " + Plural(camps, "piece", "pieces") : "") + ". Your clan may raise " + r.outpostsPerWard.ToString() + " for every Clan Ward it holds.",
                r.peacefulClansEnabled && r.peacefulOutpostPieceLimit > 0 && (camps <= 0 || r.peacefulOutpostPieceLimit < camps) ? "While a clan is Peaceful, each of its camps has a piece limit of " + r.peacefulOutpostPieceLimit.ToString() + ". Entering the war lifts it." : null,
                "A camp stands at least " + Metres(r.outpostFriendlyWardDistance) + " from your own clan's Wards and " + Metres(r.outpostEnemyWardDistance) + " from other clans' Wards.",
                r.buildRequiresTerritory
                    ? "You can only build on your own clan's land. Out in the wilderness anyone may raise " + (build.Length > 0 ? build + ", " : "") + "beds, Clan Wards and Clan Outpost Flags."
                    : "Anyone may build out in the wilderness; only other clans' land is closed to you.",
                r.chestsNeedClanGround ? "A chest stands shut while no clan holds the ground under it, until a Ward or a Flag claims it again. Chests the world put down are never shut." : null,
                WardDiscoveryRule(r),
                "A player whose clan holds no Clan Ward, or who has no clan, can look for open land from the War Map: spots within 3 km where a Ward may stand now. A Ward refused for standing too close shows the same.");
        }

        /// <summary>
        /// Turns the configured wilderness prefab names into a comma-separated list of display
        /// names.
        /// </summary>
        private static string WildernessPieces(SyncConfig r)
        {
            var names = new List<string>();
            foreach (string prefab in r.wildernessPieces)
            {
                // Without a scene or a matching prefab, the raw prefab name is used.
                var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var piece = go != null ? go.GetComponent<Piece>() : null;
                // Localised the same way the build menu shows it, so the rule names what the build
                // menu names.
                names.Add(piece != null && Localization.instance != null
                    ? Localization.instance.Localize(piece.m_name) : prefab);
            }
            // An empty wilderness list gives an empty string, which the build sentence checks for.
            return string.Join(", ", names.ToArray());
        }
    }
}
