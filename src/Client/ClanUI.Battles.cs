/*
 * Builds the rows of the battle pages: enemy wards and outposts, the raid log, one-on-one duels at
 * a moshpit, and clan battles run from a cartography table. Each builder appends Action<float>
 * closures to a rows list, and each closure draws its widgets at the y it is later given. Static
 * fields such as _tab, _challengeAt, _battleSearch, _battleFilter, _picked and _battleFlowActive
 * carry choices from one build to the next, and button handlers change them and set _dirty.
 * Actions reach the server as string commands through ClanClient.Command. Countdowns subtract
 * WarMap.SinceState from the seconds the last state reported. BuildBattles picks the clan-battle
 * or duel page by BattleTableView.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Util;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client {
    public static partial class ClanUI {
        /// The enemy clans' wards and outposts found so far, one line each.
        static void EnemySection(List<Action<float>> rows, string icon, string heading, List<UiRaidTarget> found) {
            // The section counter is the number of targets found, as text.
            Section(rows, icon, heading, found.Count.ToString());
            // With no targets there is a placeholder card and no table header, so the column row
            // never appears over an empty table.
            if (found.Count == 0) { EmptyCard(rows, icon, "None found yet."); return; }
            TableHead(rows, new[] {
                new Col("Clan", CardPad, 190f), new Col("Name", 214f, 180f),
                new Col("Location", 404f, 100f), new Col("Defenders", 514f, 120f) });
            // The third TableLine argument is true only for the final target.
            for (int i = 0; i < found.Count; i++) {
                // The target is declared inside the loop body, so each row's closures capture
                // their own target, and each button focuses its own ward.
                UiRaidTarget target = found[i];
                TableLine(rows, i, i == found.Count - 1, y => {
                    Label(y, CardPad, 190f, ClanClient.Instance.DecoratedTag(target.tag) + " " + target.name, UiStyle.Rival, true);
                    // Name column: the ward's own name if it has one, otherwise a generic label
                    // chosen by onOutpost. The last flag is true only when a real name is shown.
                    Label(y, 214f, 180f, !string.IsNullOrEmpty(target.wardName) ? target.wardName : target.onOutpost ? "Clan Outpost" : "Clan Ward",
                        UiStyle.Parchment, !string.IsNullOrEmpty(target.wardName));
                    Label(y, 404f, 100f, target.x.ToString() + ", " + target.z.ToString(), UiStyle.Dim, true);
                    // A tag that is not warbound shows Peaceful whatever the presence flag says.
                    // Otherwise presence is worded by kind: an outpost reads Online/Offline and a
                    // ward reads Present/Not nearby, coloured through rich-text tags.
                    Label(y, 514f, 120f, !ClanClient.Instance.IsClanTagWarbound(target.tag) ? "<color=#E8E8E8>Peaceful</color>"
                        : target.defenderPresent ? "<color=#7CFC00>" + (target.onOutpost ? "Online" : "Present") + "</color>"
                        : "<color=#9A8C74>" + (target.onOutpost ? "Offline" : "Not nearby") + "</color>", UiStyle.Parchment, false);
                    // The clan window is hidden before the war map is focused on the ward,
                    // identified by its owner and ward id.
                    Btn(y, 644f, 150f, "View on War Map", () => {
                        Hide();
                        WarMap.FocusWard(target.wardUser, target.wardId);
                    });
                }, false);
            }
        }

        /// <summary>
        /// A null clan gets the page head with no counter and a join prompt, and returns before
        /// state.raidLog is read.
        /// </summary>
        static void BuildRaidLog(List<Action<float>> rows, SyncClan clan, ClanStateView state) {
            if (clan == null) {
                PageHead(rows, "raid_log", "Raid Log", null);
                EmptyCard(rows, "raid_log", "Join a clan to raid and be raided.");
                return;
            }
            // The counter is the log length. The "Active raids" action is offered only while
            // LiveRaids() returns at least one raid, and OpenRaids is its handler.
            PageHead(rows, "raid_log", "Raid Log", new[] { new Counter(state.raidLog.Count, "ui.counter.entries") },
                LiveRaids().Count > 0 ? "Active raids" : null, OpenRaids);
            // No entries: one card covering both directions, and no table.
            if (state.raidLog.Count == 0) { EmptyCard(rows, "raid_log", "No raids yet - by your clan or against it."); return; }
            TableHead(rows, new[] {
                new Col("Time", CardPad, 120f), new Col("Type", 146f, 80f), new Col("Clan", 236f, 80f),
                new Col("Fought over", 326f, 170f), new Col("Result", 506f, 290f) });
            // Entries are listed in the order the state holds them. Nothing is sorted here.
            for (int i = 0; i < state.raidLog.Count; i++) {
                UiRaidLog entry = state.raidLog[i];
                TableLine(rows, i, i == state.raidLog.Count - 1, y => {
                    Label(y, CardPad, 120f, When(entry.at), UiStyle.Dim, true);
                    // The Type column is gold for raids the clan made and the allied colour for
                    // raids it defended.
                    Label(y, 146f, 80f, entry.attack ? "Attack" : "Defence", entry.attack ? UiStyle.Gold : UiStyle.Allied, false);
                    Label(y, 236f, 80f, ClanClient.Instance.DecoratedTag(entry.otherTag), UiStyle.Rival, false);
                    // A missing ward name shows as a dash, so the column never reads blank.
                    Label(y, 326f, 170f, string.IsNullOrEmpty(entry.wardName) ? "-" : entry.wardName, UiStyle.Parchment, true);
                    Label(y, 506f, 290f, LogResult(entry), UiStyle.Parchment, false);
                }, false);
            }
        }

        /// Opens the duels page, with the challenge picker for the moshpit given.
        public static void OpenBattles(string moshpitId) {
            // Forces the duel sub-tab and remembers which moshpit the challenge picker belongs to.
            // BuildDuels shows that picker only while the local player stands within
            // ChallengeReach of it.
            _tab = Tab.Battles;
            _battleTab = BattleTab.Duels;
            _challengeAt = moshpitId;
            // Search text and the applied filter are both cleared, so an earlier search cannot
            // hide players at the new moshpit.
            _battleSearch = "";
            _battleFilter = "";
            _scroll = 0;
            // Marks the page for building, and opens the window only if it is not already visible.
            _dirty = true;
            if (!IsVisible) Show();
        }

        /// Distance on the ground plane, height left out.
        static float FlatDistance(Vector3 p, float x, float z) {
            // Example: p at (3, 50, 4) against x = 0, z = 0 gives sqrt(9 + 16) = 5, whatever the
            // height of 50.
            float dx = p.x - x;
            float dz = p.z - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static void OpenClanBattles(GameObject table) {
            // Clan battles open only through a table request. The table view itself is built
            // elsewhere, once BattleTableView is set.
            RequestBattleTable(table);
        }

        /// The wager grid, shown as items rather than names.
        static void WagerGrid(List<Action<float>> rows, string label, List<ItemStack> stacks, Color colour) {
            // A list that is null or has no items counts as empty.
            bool empty = stacks == null || stacks.Count == 0;
            // A text row is added unless the list has items and there is no label. Empty with a
            // label reads "label  <empty text>", empty without one reads just the empty text, and
            // a filled list shows the label alone.
            if (empty || !string.IsNullOrEmpty(label))
                rows.Add(y => Label(y, GuideGap, 700f, empty
                    ? (string.IsNullOrEmpty(label) ? WagerText("empty") : label + "  " + WagerText("empty"))
                    : label, colour, false));
            if (empty) return;
            // Stacks are split into rows of WagerAcross. With WagerAcross of 4, ten stacks give
            // rows of 4, 4 and 2.
            for (int start = 0; start < stacks.Count; start += WagerAcross) {
                // from is a fresh local each pass because C# shares the for-loop variable across
                // iterations. A closure capturing start would see its final value, not this row's
                // start.
                int from = start;
                rows.Add(y => {
                    // The end of the row is clamped to the list length, so the last row may be
                    // short.
                    int to = Mathf.Min(from + WagerAcross, stacks.Count);
                    for (int i = from; i < to; i++) {
                        ItemStack stack = stacks[i];
                        // Slots are reused by a key of prefab and amount and are created through
                        // MakeSlot only when no slot with that key exists.
                        Button slot = Reuse($"Wager:{stack.prefab}:{stack.amount}",
                            () => UiStyle.MakeSlot("W", _content, ClanClient.IconFor(stack.prefab), stack.amount, false));
                        // Wager slots are display-only: not clickable, and the Plus child under
                        // Fill is hidden if present.
                        slot.interactable = false;
                        Transform plus = slot.transform.Find("Fill/Plus");
                        if (plus) plus.gameObject.SetActive(false);
                        // Each slot is 46 px square with a 50 px step, so column n starts at 24 +
                        // 50n and slots sit 4 px apart.
                        UiStyle.Place(slot.GetComponent<RectTransform>(), 24f + (i - from) * 50f, y + 1f, 46f, 46f);
                    }
                });
            }
        }

        /// <summary>
        /// Ids are written with the invariant culture and joined by commas. Picked ids 12 and 345
        /// give "12,345".
        /// </summary>
        private static string PickedList() => string.Join(",", _picked.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray());

        /// Cuts the picked fighters down to at most LIMIT.
        private static void TrimPicked(int limit) { while (_picked.Count > limit) _picked.Remove(_picked.Last()); }

        /// The fighter picker shared by a duel and a clan battle: your clan-mates who are online, no more
        /// than LIMIT of them picked.
        static void BuildFighterPicker(List<Action<float>> rows, ClanStateView state, int limit, bool enabled = true) {
            // Finds this player's clan among all known clans by state.clanId.
            SyncClan mine = ClanClient.Instance.AllClans().FirstOrDefault(c => c.id == state.clanId);
            var members = mine != null ? mine.members : null;
            // With no clan or no member list, the picker adds no rows at all.
            if (members == null) return;  // not in a clan (or the roster has not arrived)
            // Only online players who are members of that clan can be picked. They are listed by
            // name, ignoring case.
            List<UiPlayer> online = state.onlinePlayers
                .Where(p => members.Any(m => m.playerId == p.id))
                .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
            // Someone may have dropped out of the clan, or off the server, since picked.
            _picked.RemoveWhere(id => !online.Any(p => p.id == id));
            // The count line shows selected, limit and online counts, all formatted with the
            // invariant culture.
            rows.Add(y => Label(y, 0f, 700f, LocalizationRuntime.SourceText("ui.battleflow.fighter_counts",
                new Dictionary<string, string> { ["selected"] = _picked.Count.ToString(CultureInfo.InvariantCulture), ["limit"] = limit.ToString(CultureInfo.InvariantCulture), ["online"] = online.Count.ToString(CultureInfo.InvariantCulture) }),
                UiStyle.Parchment, false));
            // The card replaces the list when no clan-mate is online. The count line above is
            // still shown.
            if (online.Count == 0) { EmptyCard(rows, "shieldwall", FlowText("no_fighters")); return; }
            for (int i = 0; i < online.Count; i++) {
                UiPlayer member = online[i];
                // The last argument is true only for the first row, unlike the table builders
                // above, which pass false.
                TableLine(rows, i, i == online.Count - 1, y => {
                    // picked and acceptState are read when the row is drawn, so they follow the
                    // selection made since the last build.
                    bool picked = _picked.Contains(member.id);
                    // A picked row stays enabled so it can be unpicked, and an unpicked row is
                    // enabled only while there is room. With limit 3 and three picked, only the
                    // picked rows can be pressed. enabled = false turns off every row.
                    bool acceptState = enabled && (picked || _picked.Count < limit);
                    Label(y, CardPad, 400f, member.name, picked ? UiStyle.OwnClan : UiStyle.Parchment, true);
                    Btn(y, 654f, 140f, FlowText(picked ? "selected" : "select"), () => {
                        // The handler uses the picked value from the draw, and checks the limit
                        // again before adding.
                        if (picked) _picked.Remove(member.id);
                        else if (_picked.Count < limit) _picked.Add(member.id);
                        _dirty = true;
                    }, picked ? UiStyle.Gold : (Color?)null, acceptState);
                }, i == 0);
            }
        }

        static void BuildClanBattles(List<Action<float>> rows, ClanStateView state) {
            // Without the table view there is only a card saying a table is needed.
            if (!BattleTableView) { EmptyCard(rows, "shieldwall", FlowText("table_required")); return; }
            // The wager inventory, when open, replaces the whole page.
            if (_wagerInventoryOpen) { BuildWagerInventory(rows, state); return; }
            // With no clan battle on record, the step-by-step flow is switched on. This also means
            // the status code below is reached only with a battle present.
            if (!_battleFlowActive && state.clanBattle == null) _battleFlowActive = true;
            if (_battleFlowActive) {
                // The flow is left only when nothing is being submitted, a battle exists and no
                // answer is being prepared. In every other case the flow builds the page and the
                // status view is skipped.
                if (!_battleSubmitting && state.clanBattle != null && _battleAnswer == null) _battleFlowActive = false;
                else { BuildBattleFlow(rows, state); return; }
            }
            ClanClient client = ClanClient.Instance;
            // The roster limit shown is at least 1, even when the rule holds 0 or less.
            int roster = Mathf.Max(1, client.Rules.clanBattleMaxRoster);

            // The per-side counter appears only when clan battles are enabled.
            PageHead(rows, "shieldwall", "Clan Battles", client.Rules.clanBattlesEnabled
                ? new[] { new Counter(roster.ToString(), "fighters a side at most") } : null);
            // The claims section comes before the enabled check, so claims stay reachable while
            // battles are off. Its action is enabled only within reach of the table.
            if (!string.IsNullOrEmpty(state.clanId) && state.hasTable)
                Section(rows, "chest", FlowText("claims"), null, FlowText("claims_action"), () => BattleTable.OpenWagers(_battleTable, Player.m_localPlayer),
                    null, BattleTable.WithinReach(_battleTable, Player.m_localPlayer));
            // The guards run in order: battles disabled, then no clan, then no table on clan land.
            // Each ends the page with its own card.
            if (!client.Rules.clanBattlesEnabled) { EmptyCard(rows, "shieldwall", FlowText("disabled")); return; }
            if (string.IsNullOrEmpty(state.clanId)) { EmptyCard(rows, "shieldwall", "Join a clan to fight clan battles."); return; }
            if (!state.hasTable) { EmptyCard(rows, "chest", "Your clan has no cartography table on its own land."); return; }

            // battle is not null here, because a missing battle turned the flow on above and the
            // flow returned early.
            UiClanBattle battle = state.clanBattle;
            bool officer = state.myRank >= (int)ClanRank.Officer;
            string them = "[" + battle.theirTag + "]";
            // Computed once per build: 90 seconds left with 30 since the state arrived gives
            // Clock(60), and the result never goes below zero.
            string left = RelicTime.Clock((long)Mathf.Max(0f, battle.secondsLeft - WarMap.SinceState));

            Section(rows, "shieldwall", "Battle with " + them, null);
            // While the world save for the wagered items is pending, that label is shown and each
            // state's status sentence is left out.
            if (battle.inventoryPending) rows.Add(y => PendingWorldSaveLabel(y, 0f, 780f));
            // Our own outstanding offer: the wager and roster are shown, and only officers can
            // withdraw.
            if (battle.state == (int)ClanBattleState.Offered && battle.outgoing) {
                if (!battle.inventoryPending)
                    rows.Add(y => Label(y, 0f, 780f,
                        "Challenge sent to " + them + ", " + battle.rosterSize.ToString() + " against " + battle.rosterSize.ToString() + ". They have " + left + " to answer.",
                        UiStyle.Parchment, false));
                WagerGrid(rows, "Your wager:", battle.ourWager, UiStyle.Dim);
                RosterLine(rows, battle);
                Divider(rows, 24f);
                rows.Add(y => Btn(y, 0f, 200f, "Withdraw", () => client.Command("clanbattle_withdraw"), null, officer));
                return;
            }
            // An offer from the other clan: answering starts the answer flow for this battle, and
            // declining sends a decline.
            if (battle.state == (int)ClanBattleState.Offered) {
                if (!battle.inventoryPending)
                    rows.Add(y => Label(y, 0f, 780f,
                        them + " challenges your clan: " + battle.rosterSize.ToString() + " against " + battle.rosterSize.ToString() + ". " + left + " to answer.",
                        UiStyle.Parchment, false));
                WagerGrid(rows, "Their wager:", battle.theirWager, UiStyle.Dim);
                Divider(rows, 24f);
                rows.Add(y => {
                    // Preparing an answer is blocked while items are pending, but declining is
                    // not.
                    Btn(y, 0f, 160f, FlowText("prepare_answer"), () => StartBattleAnswer(battle), UiStyle.Gold, officer && !battle.inventoryPending);
                    Btn(y, 168f, 160f, "Decline", () => client.Command("clanbattle_answer", "decline"), null, officer);
                });
                return;
            }
            // The other clan has answered our challenge. Officers may take their wager or walk
            // away, and taking it waits for the pending save.
            if (battle.state == (int)ClanBattleState.Countered && battle.outgoing) {
                if (!battle.inventoryPending)
                    rows.Add(y => Label(y, 0f, 780f,
                        them + " answers your challenge. " + left + " to take it.", UiStyle.Parchment, false));
                WagerGrid(rows, "Their wager:", battle.theirWager, UiStyle.Parchment);
                WagerGrid(rows, "Yours:", battle.ourWager, UiStyle.Dim);
                RosterLine(rows, battle);
                Divider(rows, 24f);
                rows.Add(y => {
                    Btn(y, 0f, 160f, "Take it", () => client.Command("clanbattle_confirm", "accept"), UiStyle.Gold, officer && !battle.inventoryPending);
                    Btn(y, 168f, 160f, "Walk away", () => client.Command("clanbattle_confirm", "decline"), null, officer);
                });
                return;
            }
            // We have answered and are waiting on them. There is nothing to press.
            if (battle.state == (int)ClanBattleState.Countered) {
                if (!battle.inventoryPending)
                    rows.Add(y => Label(y, 0f, 780f,
                        "Your clan answered " + them + ". They have " + left + " to take the wager.", UiStyle.Parchment, false));
                WagerGrid(rows, "Yours:", battle.ourWager, UiStyle.Dim);
                WagerGrid(rows, "Theirs:", battle.theirWager, UiStyle.Dim);
                RosterLine(rows, battle);
                return;
            }
            // Accepted: each side's readiness is shown, and officers can commence or cancel.
            if (battle.state == (int)ClanBattleState.Accepted) {
                if (!battle.inventoryPending)
                    rows.Add(y => Label(y, 0f, 780f,
                        "Battle with " + them + " is set: " + battle.rosterSize.ToString() + " against " + battle.rosterSize.ToString() + ". " + left + " to commence.",
                        UiStyle.Parchment, false));
                WagerGrid(rows, "Yours:", battle.ourWager, UiStyle.Dim);
                WagerGrid(rows, "Theirs:", battle.theirWager, UiStyle.Dim);
                RosterLine(rows, battle);
                // The first status line is row 0 and flagged first. The second is row 1 and
                // flagged last.
                TableLine(rows, 0, false, y => Label(y, CardPad, 700f, battle.weReady ? "Your clan is ready." : "Your clan is not ready yet.",
                    battle.weReady ? UiStyle.OwnClan : UiStyle.Parchment, false), true);
                TableLine(rows, 1, true, y => Label(y, CardPad, 700f, battle.theyReady ? them + " is ready." : them + " is not ready yet.",
                    battle.theyReady ? UiStyle.OwnClan : UiStyle.Dim, false), false);
                Divider(rows, 24f);
                rows.Add(y => {
                    // Commence is disabled once this clan is ready, so it is not sent again.
                    Btn(y, 0f, 200f, "Commence", () => client.Command("clanbattle_commence"), UiStyle.Gold, officer && !battle.weReady && !battle.inventoryPending);
                    // Cancel names the battle by id, unlike the other clan-battle commands.
                    Btn(y, 216f, 200f, FlowText("cancel"), () => client.Command("clanbattle_cancel", battle.id), UiStyle.Rival, officer && !battle.inventoryPending);
                });
                return;
            }
            // Any state not matched above shows only the section heading and any pending label.
            if (battle.state == (int)ClanBattleState.Fighting) {
                rows.Add(y => Label(y, 0f, 780f,
                    "Battle on the " + battle.ageName + ": " + battle.ourKills.ToString() + " - " + battle.theirKills.ToString() + " against " + them + ", " + left + " left.",
                    UiStyle.Parchment, false));
                RosterLine(rows, battle);
                // The pot is a new list made of both wagers, so neither side's list is changed. It
                // is shown as what the winner takes.
                var pot = new List<ItemStack>(battle.ourWager);
                foreach (ItemStack stack in battle.theirWager) pot.Add(stack);
                WagerGrid(rows, "The winner takes:", pot, UiStyle.Gold);
            }
        }

        static void RosterLine(List<Action<float>> rows, UiClanBattle battle) {
            // Silent: without a roster the page is unchanged.
            if (battle.ourRoster == null || battle.ourRoster.Count == 0) return;
            // Fighter names are joined with commas. An empty name is replaced by the localized
            // unknown-fighter text.
            rows.Add(y => Label(y, 0f, 780f,
                LocalizationRuntime.FormatText("ui.clanui.your_fighters", null, new Dictionary<string, string> { ["names"] = string.Join(", ",
                    battle.ourRoster.Select(name => string.IsNullOrEmpty(name) ? LocalizationRuntime.ByKey("ui.clanbattle.unknown_fighter") : name).ToArray()) }),
                UiStyle.Dim, true));
        }

        static void BuildBattles(List<Action<float>> rows, ClanStateView state) {
            // The table view decides the page: clan battles at a table, duels otherwise.
            if (BattleTableView) BuildClanBattles(rows, state);
            else BuildDuels(rows, state);
        }

        static void BuildDuels(List<Action<float>> rows, ClanStateView state) {
            ClanClient client = ClanClient.Instance;
            Player me = Player.m_localPlayer;
            // With no local player the id is 0, which only affects who is left out of the
            // challenge list.
            long myId = me ? me.GetPlayerID() : 0;
            // The moshpit radius is rounded to whole metres, and that rounded value is both
            // checked and shown.
            int radius = Mathf.RoundToInt(client.Rules.moshpitRadius);
            float since = WarMap.SinceState;  // seconds since the last state arrived, to keep the countdowns moving
            bool waiting = state.battles.Any(b => b.outgoing && b.state == (int)BattleState.Challenged);
            bool committed = state.battles.Any(b => b.state == (int)BattleState.Accepted || b.state == (int)BattleState.Fighting);

            // The first counter is challenges, and the second is every battle past the challenge
            // stage. The Hall of Champions button appears when honours or renown is enabled.
            PageHead(rows, "swords", "Your Battles", new[] { new Counter(state.battles.Count(b => b.state == (int)BattleState.Challenged), "ui.counter.challenges"), new Counter(state.battles.Count(b => b.state != (int)BattleState.Challenged), "ui.counter.battles_set") },
                client.Honours.Enabled || client.Rules.renownEnabled ? "Hall of Champions" : null,
                OpenHall, UiStyle.Gold);

            // The picker, while you still stand at the moshpit it was opened at.
            UiMoshpit pit = state.moshpits.FirstOrDefault(m => m.id == _challengeAt);
            // The picker is dropped when there is no player or the player is beyond ChallengeReach
            // on the ground plane. _challengeAt is kept, so coming back in reach shows it again on
            // a later build.
            if (pit != null && (me == null || FlatDistance(me.transform.position, pit.x, pit.z) > ChallengeReach)) pit = null;
            if (pit != null) {
                string pitId = pit.id;
                // Filtering uses the applied filter, not the text being typed. Typed text takes
                // effect only on Search, and an empty filter matches everyone because IndexOf of
                // "" is 0.
                string filter = (_battleFilter ?? "").Trim();
                bool Hit(UiPlayer player) => player.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                // The local player is left out by id.
                List<UiPlayer> others = state.onlinePlayers.Where(p => p.id != myId).ToList();
                List<UiPlayer> shown = others.Where(Hit).OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase).ToList();
                Section(rows, "swords", "Challenge a player", pit.name, null, null, null, true, 150f, false);
                rows.Add(y => {
                    // Typing only stores the text. It does not mark the page dirty.
                    Field(y, 0f, 370f, _battleSearch, v => _battleSearch = v, 32, "player name", false);
                    Btn(y, 384f, 120f, "Search", () => { _battleFilter = _battleSearch ?? ""; _scroll = 0; _dirty = true; });
                    Btn(y, 510f, 120f, "Clear", () => { _battleSearch = ""; _battleFilter = ""; _scroll = 0; _dirty = true; });
                });
                Spacer(rows, 8f);
                // Separate messages for nobody online and for nobody matching the filter.
                if (others.Count == 0) EmptyCard(rows, "swords", "Nobody else is online.");
                else if (shown.Count == 0) EmptyCard(rows, "swords", "Nobody online matches \"" + filter + "\".");
                else {
                    TableHead(rows, new[] { new Col("Player", CardPad, 480f) });
                    for (int i = 0; i < shown.Count; i++) {
                        UiPlayer target = shown[i];
                        TableLine(rows, i, i == shown.Count - 1, y => {
                            Label(y, CardPad, 480f, target.name, UiStyle.Parchment, false);
                            // The challenge names the moshpit id and the target's id, written with
                            // the invariant culture.
                            Btn(y, 510f, 110f, FlowText("challenge"),
                                () => client.Command("battle_challenge", pitId, target.id.ToString(CultureInfo.InvariantCulture)));
                        }, false);
                    }
                }
            }

            Section(rows, "swords", "Challenges and battles", null);
            // Battles under way first, then accepted ones, then challenges; incoming before outgoing.
            var mine = state.battles.OrderByDescending(b => b.state).ThenBy(b => b.outgoing).ToList();
            if (mine.Count == 0) { EmptyCard(rows, "swords", "No challenges and no battles waiting."); return; }
            for (int i = 0; i < mine.Count; i++) {
                UiBattle battle = mine[i];
                bool first = i == 0, last = i == mine.Count - 1;
                // who and where are fixed per battle. A missing moshpit name reads "a moshpit".
                string who = Names.Caps(battle.opponentName);
                string where = string.IsNullOrEmpty(battle.moshpitName) ? "a moshpit" : battle.moshpitName;
                switch ((BattleState)battle.state) {
                    case BattleState.Challenged:
                        // Incoming challenges can be accepted or declined. Our own outgoing ones
                        // can only be cancelled.
                        if (!battle.outgoing)
                            TableLine(rows, i, last, y => {
                                // This countdown reads WarMap.SinceState when the row is drawn, so
                                // it keeps moving between builds.
                                Label(y, CardPad, 540f,
                                    LocalizationRuntime.FormatText("ui.clanui.your_battle_challenge", null,
                                        new Dictionary<string, string> { ["who"] = who, ["where"] = where, ["left"] = RelicTime.Clock((long)Mathf.Max(0f, battle.secondsLeft - WarMap.SinceState)) }), UiStyle.Parchment, false);
                                Btn(y, 568f, 110f, FlowText("accept"), () => client.Command("battle_accept", battle.id), UiStyle.Gold);
                                Btn(y, 684f, 110f, FlowText("decline"), () => client.Command("battle_decline", battle.id));
                            }, first);
                        else
                            TableLine(rows, i, last, y => {
                                Label(y, CardPad, 540f,
                                    LocalizationRuntime.FormatText("ui.clanui.battle_challenge_out", null,
                                        new Dictionary<string, string> { ["where"] = where, ["left"] = RelicTime.Clock((long)Mathf.Max(0f, battle.secondsLeft - WarMap.SinceState)) }), UiStyle.Parchment, false);
                                Btn(y, 684f, 110f, FlowText("cancel"), () => client.Command("battle_cancel", battle.id), UiStyle.Rival);
                            }, first);
                        break;

                    case BattleState.Accepted: {
                        // Unlike the challenge rows, this countdown is fixed when the page is
                        // built, using since.
                        long timeLeft = (long)Mathf.Max(0f, battle.secondsLeft - since);
                        // With no player the distance is float.MaxValue, which is never near and
                        // never under 1000 m, so the generic instruction is shown.
                        float distance = me != null ? FlatDistance(me.transform.position, battle.x, battle.z) : float.MaxValue;
                        // A dead player is never near, even standing inside the radius.
                        bool near = me != null && !me.IsDead() && distance <= radius;
                        // The status is chosen in order: commenced, inside the radius, under 1000
                        // m with the distance rounded up, then a generic instruction. At 312.4 m
                        // with a radius of 20 it reads "You are 313 m from the Vegvisir at …".
                        string myStatus = battle.meReady ? "You have commenced"
                                         : near ? "You are in the moshpit: press Commence"
                                         : distance < 1000f
                                             ? "You are " + Mathf.CeilToInt(distance).ToString() + " m from the Vegvisir at " + where + ": stand within " + radius.ToString() + " m to commence"
                                             : "Stand within " + radius.ToString() + " m of the Vegvisir at " + where + " to commence";
                        string theirStatus = who + (battle.themReady ? " has commenced" : " has not commenced yet");
                        TableLine(rows, i, last, y => {
                            Label(y, CardPad, 420f, myStatus, battle.meReady ? UiStyle.OwnClan : UiStyle.Parchment, false);
                            // The opponent's status goes on a second line, 22 px lower.
                            Label(RowBottom(y + 22f), CardPad, 420f, theirStatus, battle.themReady ? UiStyle.OwnClan : UiStyle.Dim, false);
                            Label(y, 440f, 120f, LocalizationRuntime.FormatText("ui.clanui.you_time_remaining", null, new Dictionary<string, string> { ["left"] = RelicTime.Clock(timeLeft) }), UiStyle.Dim, false);
                            // Commence stays off once this side has commenced, so the command is not sent twice.
                            Btn(y, 568f, 110f, "Commence", () => client.Command("battle_commence", battle.id), UiStyle.Gold, !battle.meReady);
                            Btn(y, 684f, 110f, FlowText("cancel"), () => client.Command("battle_cancel", battle.id), UiStyle.Rival);
                        }, first);
                        break;
                    }

                    case BattleState.Fighting:
                        // A fighting duel shows the time left and the first and second kill
                        // counts, with no buttons.
                        TableLine(rows, i, last, y => Label(y, CardPad, 780f,
                            LocalizationRuntime.FormatText("ui.clanui.set_progress", null,
                                new Dictionary<string, string> { ["left"] = RelicTime.Clock((long)Mathf.Max(0f, battle.secondsLeft - WarMap.SinceState)), ["first"] = battle.firstKills.ToString(CultureInfo.InvariantCulture), ["second"] = battle.secondKills.ToString(CultureInfo.InvariantCulture) }),
                            UiStyle.Parchment, false), first);
                        break;
                }
            }
        }
    }
}
