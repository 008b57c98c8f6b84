/*
 * Runs the clan menu's battle-table session and the three-step clan battle setup (opponent, team,
 * wager). RequestBattleTable asks the server for a table lease under a fresh request id.
 * ReceiveBattleTableSession matches each reply by session token or request id, releases any grant
 * it cannot match, and opens the Battles tab. TickBattleTableSession then drops stale requests,
 * hides the menu when reach, permission, tab or lease fails, and sends keep-alives;
 * CloseBattleTableSession releases the token and clears the draft. The Build methods append row
 * delegates that draw at a given y while _drawingRow is set. The wager draft is split into stacks
 * and rechecked against the inventory before it is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Server;
using ClanWars.Store;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    // The clan menu: battle-table sessions and the clan battle setup flow.
    public static partial class ClanUI
    {
        /// <summary>
        /// Furthest step the setup has reached; steps are compared with 0, ordered and decremented
        /// numerically, so Opponent, Team and Wager must keep that order.
        /// </summary>
        static ClanUI.BattleFlowStep _battleFlowStep = ClanUI.BattleFlowStep.Opponent;
        /// <summary>
        /// Step whose section the next build should scroll to; null when no scroll is pending, and
        /// cleared once FocusBattleSection uses it.
        /// </summary>
        static ClanUI.BattleFlowStep? _battleRevealStep;
        /// <summary>
        /// _battleSubmitting is true from the confirm click until BattleSetupCompleted or a failed
        /// ConfirmBattleSetup call clears it; while it is set, the flow shows only a waiting line
        /// and back cannot step.
        /// </summary>
        static bool _battleFlowActive, _battleSubmitting;
        /// <summary>
        /// _battleAnswer holds the battle id when answering a challenge and is null when starting
        /// one; _battleLeaseRequest is the id of an open request still awaiting a reply,
        /// _battleLeaseToken the granted session.
        /// </summary>
        static string _battleOpponent, _battleAnswer, _battleLeaseToken, _battleLeaseRequest;
        /// <summary>
        /// Table named in the pending request; it becomes _battleTable only when a matching open
        /// reply arrives.
        /// </summary>
        static GameObject _battleRequestedTable;
        /// <summary>
        /// _battleLeaseUntil is a realtime deadline: 10 s for a pending request, 12 s for a granted
        /// lease, renewed by each reply carrying the session token; _battleLeaseNext is when the
        /// next keep-alive is due.
        /// </summary>
        static float _battleLeaseUntil, _battleLeaseNext;

        static RectTransform _colourDropdown;
        static Selectable _colourDropdownFrom;

        // ---- world panel sizing ----------------------------------------------------------------
        const float PanelW = 860f, PanelH = 690f, Pad = 26f, ContentTop = 108f, RowH = 26f, MsgH = 40f;

        // ---- state -----------------------------------------------------------------------------
        static GameObject _root;
        static RectTransform _content;
        // scrolling region between title and footer
        static RectTransform _bodyViewport, _body;
        // row being assembled while it is recorded (null outside a row)
        static ClanUI.RetainedRow _drawingRow;
        static float _bodyHeight, _pinnedHeight;
        static TextMeshProUGUI _title, _footer, _messages;
        static int _pinned;

        static bool _visible;
        static int _scroll;
        static float _refreshTimer;
        static int _createColour = -1;
        static bool _colourPicker;
        static float _inputBlockUntil;
        static bool _builtComplete, _external, _wasWriting;
        static float _wheelSum;
        static string _shownPage;
        static bool _refocusSend;
        static Selectable _padFocus;
        static int _footerFor;

        const float HeaderW = 78f, HeaderGap = 6f, ConfirmSeconds = 4f, ConfirmGapSeconds = 0.4f;

        static string _confirming;
        static float _confirmUntil, _confirmArmedAt;

        const int TagFieldMost = 16;

        static List<UiPlayer> _invitePicker;

        const int TradeSlots = 5;
        static string _popupChest;
        const float CellSize = 56f, CellGap = 6f, ChallengeReach = 36f;
        static string _challengeAt;
        static GameObject _battleTable;
        const int WagerAcross = 12;
        static long _renamingWard, _renamingOutpost;
        static float _protectedNotice;
        const float ProseW = 500f;
        const string ProseName = "Prose";
        const float DeedRowH = 66f;
        static RectTransform _emblemPicker;
        static Selectable _emblemPickerFrom;
        static int _createEmblem;
        static bool _askedEmblem;
        const int EmblemCols = 6;
        const float EmblemCell = 64f, EmblemGap = 8f;
        const float GuideW = 340f, GuideGap = 12f, GuidePad = 18f;
        static RectTransform _guide;
        static TextMeshProUGUI _guideTitle, _guideBody, _guideKeys;
        static Button _guideToggle, _guideUp, _guideDown;
        static RectTransform _guideViewport;
        static ScrollRect _guideScroll;
        static ClanUI.GuidePage? _guidePage;
        static bool _guideTicks;
        static bool _hallMode;
        static float _hallWatchAt;
        static string _hallPick;
        const float HallWatchEvery = 8f;
        const float BadgeSize = 66f, BadgeCell = 120f, BadgeRowH = 124f;
        const float CardX = 500f, CardW = 308f, PageW = 808f, CardPad = 14f, HeadH = 58f, SectionH = 34f;
        static Image _tabBar, _scrollTrack, _scrollThumb;
        static float _scrollAvailable, _scrollMaximum, _scrollThumbH, _dragOffset;
        const float AlertH = 32f, AlertLift = 42f;
        static Button _raidAlert;
        static TMP_Text _raidAlertText;
        static Image _raidAlertFlame;
        static bool _raidAlertOn;
        static bool _storeMode;
        static string _storePick;
        const float StoreSlotSize = 60f, StoreRowH = 140f;
        static bool _wagerInventoryOpen;
        static RectTransform _wagerQuantityRoot;
        static TMP_InputField _wagerQuantityInput;
        static Selectable _wagerQuantityReturn;
        static bool _warlordMode;
        static string _armouryPick, _workshopPick;

        /// <summary>
        /// True only while a table is held and the server has granted a token.
        /// </summary>
        static bool BattleTableView => _battleTable != null && !string.IsNullOrEmpty(_battleLeaseToken);

        static string FlowText(string key) => I18n.LocalizationRuntime.SourceText("ui.battleflow." + key);

        /// <summary>
        /// Clears only the draft and flow position; the lease token and table are left alone, so a
        /// live session survives a reset.
        /// </summary>
        static void ResetBattleDraft()
        {
            _battleDraftItems.Clear();
            _picked.Clear();
            _rosterWanted = 1;
            _battleAnswer = _battleOpponent = null;
            _battleSubmitting = _battleFlowActive = false;
            _battleFlowStep = ClanUI.BattleFlowStep.Opponent;
            _battleRevealStep = null;
            _battleRevealRow = -1;
        }

        /// <summary>
        /// Reach and permission are checked locally before asking; an open session is hidden first
        /// so only one lease is held.
        /// </summary>
        static void RequestBattleTable(GameObject table)
        {
            if (!BattleTable.WithinReach(table, Player.m_localPlayer) || !BattleTable.MayArrange(table))
            {
                return;
            }
            if (BattleTableView)
            {
                Hide();
            }
            // The table is identified to the server by its ZDO uid; invariant culture keeps the
            // numbers free of locale separators.
            ZDO zdo = table.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            _battleRequestedTable = table;
            // A 32-digit hex GUID, so only the reply to this exact request can open the session.
            _battleLeaseRequest = System.Guid.NewGuid().ToString("N");
            // If no reply comes within 10 s, TickBattleTableSession forgets the request.
            _battleLeaseUntil = Time.realtimeSinceStartup + 10f;
            string encodedUserId = zdo.m_uid.UserID.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            string encodedId = zdo.m_uid.ID.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            ClanClient.Instance.Command("battle_table_open",
                encodedUserId, encodedId, _battleLeaseRequest);
        }

        /// <summary>
        /// Handles three kinds of reply: an update for the current session, an unmatched reply, and
        /// the answer to the pending request.
        /// </summary>
        internal static void ReceiveBattleTableSession(string json)
        {
            JNode node = JNode.Parse(json);
            if (node == null)
            {
                return;
            }
            string token = node.Str("token", "");
            // Reply for the session already open: a closed lease hides the menu, an open one
            // extends it by 12 s.
            if (!string.IsNullOrEmpty(_battleLeaseToken) && token == _battleLeaseToken)
            {
                if (!node.Bool("open", false))
                {
                    Hide();
                }
                else
                {
                    _battleLeaseUntil = Time.realtimeSinceStartup + 12f;
                }
                return;
            }
            // Neither the current token nor the pending request id matches, so the reply is not
            // ours to use.
            if (string.IsNullOrEmpty(_battleLeaseRequest) ||
                node.Str("request", "") != _battleLeaseRequest)
            {
                if (node.Bool("open", false) && !string.IsNullOrEmpty(token))
                {
                    // No matching request exists, including the response arriving
                    // after a scene/player change. Never let a leaked grant live.
                    ClanClient.Instance.Command("battle_table_close", token);
                }
                return;
            }
            // Consumed at once, so a repeated reply with the same request id falls into the
            // unmatched branch and its grant is closed.
            _battleLeaseRequest = null;
            if (!node.Bool("open", false))
            {
                _battleRequestedTable = null;
                return;
            }
            // The player may have walked away or lost permission while waiting, so the grant is
            // released instead of used.
            if (!BattleTable.WithinReach(_battleRequestedTable, Player.m_localPlayer) ||
                !BattleTable.MayArrange(_battleRequestedTable))
            {
                ClanClient.Instance.Command("battle_table_close", token);
                _battleRequestedTable = null;
                return;
            }

            // Starts from an empty draft; the flow is shown only when the clan has no clan battle
            // in its state.
            ResetBattleDraft();
            _battleTable = _battleRequestedTable;
            _battleRequestedTable = null;
            _battleLeaseToken = token;
            _battleLeaseUntil = Time.realtimeSinceStartup + 12f;
            _battleLeaseNext = Time.realtimeSinceStartup + 3f;
            _hallMode = false;
            LeaveStore();
            _wagerInventoryOpen = false;
            _tab = ClanUI.Tab.Battles;
            _battleTab = BattleTab.Clan;
            _battleFlowActive = ClanClient.Instance.State.clanBattle == null;
            _scroll = 0;
            _dirty = true;
            if (!IsVisible)
            {
                Show();
            }
            // Asks the server for wager and menu data so the new page is built from current state.
            ClanClient.Instance.Command("wager_sync");
            ClanClient.Instance.Command("ui_refresh");
        }

        /// <summary>
        /// On each call, expires the pending request and enforces the open session's conditions and
        /// keep-alive.
        /// </summary>
        static void TickBattleTableSession()
        {
            // A pending request ends after its 10-second window or once the requested table is out
            // of reach.
            if (_battleLeaseRequest != null)
            {
                if (Time.realtimeSinceStartup > _battleLeaseUntil ||
                    !BattleTable.WithinReach(_battleRequestedTable, Player.m_localPlayer))
                {
                    _battleLeaseRequest = null;
                    _battleRequestedTable = null;
                }
            }
            if (string.IsNullOrEmpty(_battleLeaseToken))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Any failed condition, including switching away from the Battles tab or the lease
            // running out, hides the menu.
            if (!IsVisible || player == null || player.IsDead() || _tab != ClanUI.Tab.Battles ||
                !BattleTable.WithinReach(_battleTable, player) ||
                !BattleTable.MayArrange(_battleTable) ||
                Time.realtimeSinceStartup > _battleLeaseUntil)
            {
                Hide();
                return;
            }
            // Keep-alive every 3 s, well inside the 12 s lease that the server's replies renew.
            if (Time.realtimeSinceStartup >= _battleLeaseNext)
            {
                _battleLeaseNext = Time.realtimeSinceStartup + 3f;
                ClanClient.Instance.Command("battle_table_keep", _battleLeaseToken);
            }
        }

        /// <summary>
        /// Sends close only when RPC is ready; local state is cleared either way, so nothing stays
        /// bound to the table.
        /// </summary>
        static void CloseBattleTableSession()
        {
            if (!string.IsNullOrEmpty(_battleLeaseToken) && Rpc.Ready)
            {
                ClanClient.Instance.Command("battle_table_close", _battleLeaseToken);
            }
            _battleLeaseRequest = null;
            _battleLeaseToken = null;
            _battleTable = null;
            _battleRequestedTable = null;
            _wagerInventoryOpen = false;
            // Battles tab falls back to Duels, since the Clan view needs a table session.
            _battleTab = BattleTab.Duels;
            ResetBattleDraft();
        }

        /// <summary>
        /// Outcome of a submitted setup; when nothing was being submitted it only marks the page
        /// for rebuilding.
        /// </summary>
        internal static void BattleSetupCompleted(bool accepted)
        {
            if (!_battleSubmitting)
            {
                _dirty = true;
                return;
            }
            _battleSubmitting = false;
            // Accepted leaves the flow with an empty draft; a rejection keeps the draft so the
            // officer can adjust and confirm again.
            if (accepted)
            {
                ResetBattleDraft();
                _battleFlowActive = false;
            }
            _dirty = true;
        }

        /// <summary>
        /// Answering a challenge fixes the opponent (found by tag, null if no clan has it) and
        /// roster size from the battle, then jumps to the Team step.
        /// </summary>
        static void StartBattleAnswer(UiClanBattle battle)
        {
            ResetBattleDraft();
            _battleAnswer = battle.id;
            _battleOpponent = ClanClient.Instance.AllClans()
                .FirstOrDefault(c => c.tag == battle.theirTag)?.id;
            _rosterWanted = battle.rosterSize;
            _battleFlowActive = true;
            SetBattleStep(ClanUI.BattleFlowStep.Team);
        }

        /// <summary>
        /// Advances the current step and scrolls to it.
        /// </summary>
        static void SetBattleStep(ClanUI.BattleFlowStep step)
        {
            _battleFlowStep = step;
            RevealBattleStep(step);
        }

        /// <summary>
        /// Only scrolls to a section without changing the current step, so back buttons leave later
        /// sections built.
        /// </summary>
        static void RevealBattleStep(ClanUI.BattleFlowStep step)
        {
            _battleRevealStep = step;
            _dirty = true;
        }

        /// <summary>
        /// Back closes the wager inventory first, else steps back one; at the Opponent step or
        /// while submitting it hides the menu.
        /// </summary>
        static void BattleFlowBack()
        {
            if (_wagerInventoryOpen)
            {
                CloseWagerInventory();
            }
            else if (_battleFlowActive && !_battleSubmitting && _battleFlowStep > 0)
            {
                SetBattleStep(_battleFlowStep - 1);
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Three numbered markers joined by two lines. StepWidth is (808 - 36) / 2 = 386, so
        /// markers sit at x 0, 386 and 772 and each line spans 350 after a marker; a line turns
        /// gold once the stage has passed it.
        /// </summary>
        static void BattleProgress(List<Action<float>> rows)
        {
            int stage = (int)_battleFlowStep;
            rows.Add(delegate(float y)
            {
                _drawingRow.Placed = true;
                _drawingRow.Height = 76f;
                for (int index = 0; index < 3; index++)
                {
                    const float StepWidth = (PageW - 36f) / 2f;
                    float x = index * StepWidth;
                    if (index < 2)
                    {
                        Image connector = RowBlock("FlowLine" + index,
                            stage > index ? UiStyle.Gold : UiStyle.Dim);
                        connector.raycastTarget = false;
                        UiStyle.Place(connector.rectTransform,
                            x + 36f, y + 21f, StepWidth - 36f, 3f);
                    }
                    Icon(y + 4f, x, 36f, "ring").color =
                        stage >= index ? UiStyle.Gold : UiStyle.Dim;
                    Txt(y + 9f, x, 36f, 24f, (index + 1).ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                        stage >= index ? UiStyle.Gold : UiStyle.Dim, 17f,
                        TextAlignmentOptions.Center, false, true, false);
                    string name = index == 0 ? "opponent" :
                        index == 1 ? "team" : "wager";
                    // Labels use equal thirds of the page (about 269 each), aligned left, centre
                    // and right so they sit under the outer and middle markers.
                    float labelX = index * (PageW / 3f);
                    Txt(y + 43f, labelX, PageW / 3f, 26f, FlowText(name),
                        stage >= index ? UiStyle.Parchment : UiStyle.Dim, 17f,
                        index == 0 ? TextAlignmentOptions.TopLeft :
                            index == 1 ? TextAlignmentOptions.Top : TextAlignmentOptions.TopRight);
                }
            });
            // The row count up to and including the progress bar is stored in _pinned.
            _pinned = rows.Count;
        }

        /// <summary>
        /// Sections accumulate: at Team the Opponent section stays above it, and at Wager all three
        /// show. The reveal index is reset so a stale row from the last build is never used.
        /// </summary>
        static void BuildBattleFlow(List<Action<float>> rows, ClanStateView state)
        {
            _battleRevealRow = -1;
            PageHead(rows, "shieldwall", FlowText("title"), null, FlowText("cancel"), Hide);
            BattleProgress(rows);
            if (_battleSubmitting)
            {
                rows.Add(y => Label(y, 0, PageW, FlowText("confirming"), UiStyle.Gold));
                return;
            }
            if (!ClanClient.Instance.Rules.clanBattlesEnabled)
            {
                EmptyCard(rows, "shieldwall", FlowText("disabled"));
                BattleClaimsAction(rows, state);
                return;
            }
            if (state.myRank < (int)ClanRank.Officer)
            {
                EmptyCard(rows, "shieldwall", FlowText("officer_required"));
                BattleClaimsAction(rows, state);
                return;
            }
            // Recomputed on every build, so if the opponent's clan or its table disappears, Next
            // and Confirm become disabled.
            bool selected = !string.IsNullOrEmpty(_battleOpponent) &&
                ClanClient.Instance.AllClans().Any(c => c.id == _battleOpponent) &&
                state.clansWithTable.Contains(_battleOpponent);

            BattleFlowSection(rows, ClanUI.BattleFlowStep.Opponent, FlowText("choose_opponent"));
            BuildBattleOpponent(rows, state);
            // Step 0 is Opponent; Next appears only there.
            if (_battleFlowStep == 0)
            {
                rows.Add(y => Btn(y, 588, 220, FlowText("next"),
                    () => SetBattleStep(ClanUI.BattleFlowStep.Team), UiStyle.Gold,
                    enabled: selected));
            }
            if (_battleFlowStep >= ClanUI.BattleFlowStep.Team)
            {
                Spacer(rows, GuideGap);
                BattleFlowSection(rows, ClanUI.BattleFlowStep.Team, FlowText("prepare_team"));
                BuildBattleTeam(rows, state);
                rows.Add(y =>
                {
                    Btn(y, 0, 170, FlowText("back"),
                        () => RevealBattleStep(ClanUI.BattleFlowStep.Opponent), enabled: true);
                    if (_battleFlowStep == ClanUI.BattleFlowStep.Team)
                    {
                        Btn(y, 588, 220, FlowText("next"),
                            () => SetBattleStep(ClanUI.BattleFlowStep.Wager),
                            UiStyle.Gold, enabled: selected);
                    }
                });
            }
            // The opponent's wager is shown only when answering and the state's clan battle is
            // that same battle.
            if (_battleFlowStep == ClanUI.BattleFlowStep.Wager)
            {
                Spacer(rows, GuideGap);
                BattleFlowSection(rows, ClanUI.BattleFlowStep.Wager, FlowText("wager"));
                BuildBattleDraftWager(rows);
                if (_battleAnswer != null && state.clanBattle?.id == _battleAnswer)
                {
                    WagerGrid(rows, FlowText("opponent_wager"),
                        state.clanBattle.theirWager, UiStyle.Dim);
                }
                bool available = BattleDraftAvailable();
                if (!available)
                {
                    rows.Add(y => Label(y, 0, PageW, FlowText("inventory_changed"), UiStyle.Gold));
                }
                if (!selected)
                {
                    rows.Add(y => Label(y, 0, PageW, FlowText("setup_changed"), UiStyle.Gold));
                }
                Spacer(rows, GuideGap);
                rows.Add(y =>
                {
                    Btn(y, 0, 170, FlowText("back"),
                        () => RevealBattleStep(ClanUI.BattleFlowStep.Team), enabled: true);
                    Btn(y, 588, 220, FlowText("confirm"), () =>
                    {
                        // Checked again at click time, since the inventory or lease can change
                        // after the row was built.
                        if (!BattleDraftAvailable() || !BattleTableView)
                        {
                            return;
                        }
                        // Set before the call; a false return clears it so the button works again.
                        _battleSubmitting = true;
                        if (!WagerTransfers.ConfirmBattleSetup(_battleOpponent, _rosterWanted,
                            PickedList(), BattleDraftPayload(), _battleAnswer))
                        {
                            _battleSubmitting = false;
                        }
                        _dirty = true;
                    }, UiStyle.Gold, enabled: selected && available && WagerTransfers.Ready);
                });
            }
            BattleClaimsAction(rows, state);
        }

        static void BattleClaimsAction(List<Action<float>> rows, ClanStateView state)
        {
            // The null-conditional compare is false for a null list, so the button shows only when
            // chest or winnings hold entries.
            if (state.tableChest?.Count > 0 || state.tableWinnings?.Count > 0)
            {
                Spacer(rows, GuideGap);
                rows.Add(y => Btn(y, 0, 240, FlowText("claims_action"),
                    () => OpenWagerInventory(_battleTable), enabled: true));
            }
        }

        /// <summary>
        /// Heading row for one step; if it is the step awaiting reveal, its row index is recorded
        /// for FocusBattleSection.
        /// </summary>
        static void BattleFlowSection(List<Action<float>> rows,
            ClanUI.BattleFlowStep step, string heading)
        {
            if (_battleRevealStep == step)
            {
                _battleRevealRow = rows.Count;
            }
            rows.Add(y =>
            {
                _drawingRow.Placed = true;
                Icon(y + 3f, 0, 30f, "ring", UiStyle.Gold);
                Txt(y + 7f, 0, 30f, 24f, ((int)step + 1).ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                    UiStyle.Gold, 17f, TextAlignmentOptions.Center, false, true, false);
                Txt(y + 7f, 42f, PageW - 42f, 26f, heading,
                    Bright, 19f, TextAlignmentOptions.TopLeft, bold: true);
                // Row height follows the heading's real bottom plus an 8 px margin, so long text
                // pushes the rule down.
                float bottom = RowBottom(y + 37f);
                HRule(bottom, 0, PageW, RuleSoft, 1.5f);
                _drawingRow.Height = bottom + 8f;
            });
        }

        /// <summary>
        /// Scrolls to the revealed section once, then with a gamepad focuses its first usable
        /// control.
        /// </summary>
        static void FocusBattleSection()
        {
            if (!BattleTableView || !_battleFlowActive || _wagerInventoryOpen ||
                _battleSubmitting || _battleRevealRow < 0 ||
                _battleRevealRow >= _retainedRows.Count)
            {
                return;
            }
            int row = _battleRevealRow;
            _battleRevealRow = -1;
            _battleRevealStep = null;
            // Rows sit at negative y, so the offset is positive; e.g. a row at -520 gives 520 / 26
            // = scroll 20.
            float offset = -_retainedRows[row].Root.anchoredPosition.y;
            _scroll = Mathf.Max(0, Mathf.FloorToInt(offset / RowH));
            ScrollRows();
            if (!PadNav.Active)
            {
                return;
            }
            // Searches rows after the heading, as the heading itself has no controls.
            for (int index = row + 1; index < _retainedRows.Count; index++)
            {
                Selectable first = _retainedRows[index].Root.GetComponentsInChildren<Selectable>()
                    .FirstOrDefault(s => s.IsActive() && s.IsInteractable());
                if (first != null)
                {
                    OpenToPad(first);
                    return;
                }
            }
        }

        /// <summary>
        /// Lists every other clan by name, case-insensitively; when answering, only the challenger
        /// is kept, and select buttons are omitted.
        /// </summary>
        static void BuildBattleOpponent(List<Action<float>> rows, ClanStateView state)
        {
            List<SyncClan> rivals = ClanClient.Instance.AllClans()
                .Where(c => c.id != state.clanId &&
                    (_battleAnswer == null || c.id == _battleOpponent))
                .OrderBy(c => c.name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (rivals.Count == 0)
            {
                EmptyCard(rows, "shieldwall", FlowText("no_opponents"));
                return;
            }
            foreach (SyncClan rival in rivals)
            {
                rows.Add(y =>
                {
                    bool hasTable = state.clansWithTable.Contains(rival.id);
                    Label(y, 0, 320f, "[" + rival.tag + "] " + rival.name,
                        hasTable ? UiStyle.Parchment : UiStyle.Dim, bold: true);
                    if (!hasTable)
                    {
                        Label(y, 330f, 300f,
                            FlowText("no_cartography_table"), UiStyle.Dim);
                    }
                    if (_battleAnswer == null)
                    {
                        // A clan counts as selected only if it also has a table, so a stale choice
                        // shows as unselected.
                        Btn(y, 638f, 170, FlowText(
                                rival.id == _battleOpponent && hasTable ?
                                "selected" : "select"),
                            () => { _battleOpponent = rival.id; _dirty = true; },
                            rival.id == _battleOpponent && hasTable ? UiStyle.Gold : (Color?)null,
                            enabled: hasTable);
                    }
                });
            }
        }

        static void BuildBattleTeam(List<Action<float>> rows, ClanStateView state)
        {
            // The rule is clamped to 1–10, e.g. 0 gives 1 and 25 gives 10; the wanted size is then
            // clamped to that range.
            int max = Mathf.Clamp(ClanClient.Instance.Rules.clanBattleMaxRoster, 1, 10);
            _rosterWanted = Mathf.Clamp(_rosterWanted, 1, max);
            rows.Add(y =>
            {
                Label(y, 0, 300f, FlowText("fighters"), UiStyle.Parchment);
                Btn(y, 320f, 40f, WagerText("decrease"), () =>
                {
                    // Shrinking the roster trims picked fighters to fit.
                    _rosterWanted = System.Math.Max(1, _rosterWanted - 1);
                    TrimPicked(_rosterWanted);
                    _dirty = true;
                }, enabled: _battleAnswer == null);
                Label(y, 374f, 70f,
                    _rosterWanted.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    UiStyle.Gold, bold: true);
                Btn(y, 448f, 40f, WagerText("increase"), () =>
                {
                    _rosterWanted = System.Math.Min(max, _rosterWanted + 1);
                    _dirty = true;
                }, enabled: _battleAnswer == null);
            });
            BuildFighterPicker(rows, state, _rosterWanted, true);
        }

        /// <summary>
        /// Unequipped, non-trinket items merged by prefab and captured item data, so identical
        /// items count as one entry.
        /// </summary>
        static List<ItemStack> BattleInventoryItems()
        {
            List<ItemStack> result = new List<ItemStack>();
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return result;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()
                .Where(i => !i.m_equipped && !StoreTrinkets.IsTrinket(i)))
            {
                string prefab = Items.PrefabNameOf(item);
                string data = PostInventory.CaptureEscrowItem(item);
                ItemStack existing = result.FirstOrDefault(i =>
                    i.prefab == prefab && i.itemData == data);
                if (existing != null)
                {
                    // The sum is done in long and capped at int.MaxValue so a huge merge cannot
                    // overflow.
                    existing.amount = (int)System.Math.Min(int.MaxValue,
                        (long)existing.amount + item.m_stack);
                }
                else
                {
                    result.Add(new ItemStack(prefab, item.m_stack) { itemData = data });
                }
            }
            return result;
        }

        /// <summary>
        /// Splits each draft entry into stacks no larger than the item's maximum; e.g. 250 with a
        /// maximum of 100 gives 100, 100 and 50. Returns null if an item cannot be restored or the
        /// stacks exceed MaxSetupItems.
        /// </summary>
        static List<ItemStack> BattleDraftPayload()
        {
            List<ItemStack> result = new List<ItemStack>();
            foreach (ItemStack stored in _battleDraftItems)
            {
                ItemDrop.ItemData template = PostInventory.RestoreEscrowItem(stored);
                if (template == null || template.m_shared.m_maxStackSize < 1)
                {
                    return null;
                }
                int remaining = stored.amount;
                while (remaining > 0)
                {
                    if (result.Count >= WagerTransfers.MaxSetupItems)
                    {
                        return null;
                    }
                    ItemStack slot = stored.Clone();
                    slot.amount = System.Math.Min(remaining, template.m_shared.m_maxStackSize);
                    result.Add(slot);
                    remaining -= slot.amount;
                }
            }
            return result;
        }

        /// <summary>
        /// Fails when there is no player or the payload is invalid; otherwise each draft entry
        /// needs a merged inventory entry with the same prefab and data and at least its amount.
        /// </summary>
        static bool BattleDraftAvailable()
        {
            if (Player.m_localPlayer == null || BattleDraftPayload() == null)
            {
                return false;
            }
            List<ItemStack> available = BattleInventoryItems();
            return _battleDraftItems.All(s => available.Any(a =>
                a.prefab == s.prefab && a.itemData == s.itemData && a.amount >= s.amount));
        }
    }
}
