/*
 * Runs the clan window's per-frame life: Update checks death, pad writing mode, an open wager
 * quantity box, the hotkeys, Escape, the mouse wheel and a once-a-second refresh on live tabs.
 * Changes are batched through the shared static `_dirty` flag, and Update alone turns it into a
 * Refresh call, at the end of a frame when the left mouse button is neither held nor released.
 * Show and Hide build or hide the root, register the content with PadNav and tear down overlays,
 * while StepBack unwinds one nested state at a time. The same partial class also lays out the
 * battle draft wager grid, the clan leaderboard and the season log. It also runs the colour
 * dropdown, which pushes its own PadNav page and hands focus back to the button that opened it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ClanWars.Model;
using ClanWars.Server;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ClanWars.I18n;

namespace ClanWars.Client
{
/// <summary>
/// ClanUI - the player-facing ClanWars window. Talks to the ClanClient singleton.
/// </summary>
public static partial class ClanUI
{
    /// <summary>
    /// Stays true for a short time after the window closes (0.25 s set in Hide, or 0.1 s per frame
    /// while the pad closing trigger is held), so the press that closed the window does not also
    /// reach the game.
    /// </summary>
    public static bool BlocksPlayerInput => IsVisible || Time.time < _inputBlockUntil;

    /// <summary>
    /// A destroyed root counts as hidden even when `_visible` is still set.
    /// </summary>
    public static bool IsVisible => _visible && _root != null;

    // =====================================================================================

    public static void MarkDirty()
    {
        // Sets `_external` rather than `_dirty`. Update turns it into `_dirty` only when no popup
        // is open or the popup's chest signature has changed, so an outside update does not
        // rebuild an unchanged open popup.
        _external = true;
    }

    private static void RequestLayout()
    {
        // Update performs the rebuild later, at the end of a frame without left-button activity.
        _dirty = true;
    }

    // =====================================================================================

    public static bool AnyInputFocused()
    {
        // The open colour dropdown and emblem picker count as focus holders, so Update skips the
        // hotkeys, wheel scrolling and the timed refresh while either is up.
        if (_colourDropdown != null) {
            return true;
        }

        if (_emblemPicker != null) {
            return true;
        }
        return AnyTextFocused();
    }

    private static bool AnyTextFocused()
    {
        // The wager quantity field is checked on its own, besides the `_inputs` list.
        if (_wagerQuantityInput != null && _wagerQuantityInput.isFocused) {
            return true;
        }

        // Null entries are skipped. Hide clears the list.
        for (int i = 0; i < _inputs.Count; i++) {
            if (_inputs[i] != null && _inputs[i].isFocused) {
                return true;
            }
        }
        return false;
    }

    public static void Update(float dt) {
        // Ticks before any early return, so the battle table session advances even while the
        // window is hidden or the player is dead.
        TickBattleTableSession();
        Character myCharacter = Player.m_localPlayer;
        // A dead player closes the window, and nothing else runs that frame.
        if (myCharacter != null && myCharacter.IsDead())
        {
            if (IsVisible) Hide();
            return;
        }

        // Mathf.Max keeps a longer block, such as Hide's 0.25 s, from being shortened by this 0.1
        // s extension.
        if (!IsVisible && PadNav.ClosingTriggerHeld) _inputBlockUntil = Mathf.Max(_inputBlockUntil, Time.time + 0.1f);

        // All further handling is skipped while pad writing mode is on and also on the frame it
        // toggles, so the key that ends writing is not read again as a command.
        bool writing = IsVisible && PadNav.IsWriting;
        bool changed = writing != _wasWriting;
        _wasWriting = writing;
        if (writing || changed) return;
        if (IsVisible) {
            // Bit mask of what the footer depends on: pad active (1), colour dropdown (2), emblem
            // picker (4), wager quantity (8), popup (16). The rows are only relaid when
            // this mask changes.
            int footer = (PadNav.Active ? 1 : 0) | (_colourDropdown != null ? 2 : 0) |
                         (_emblemPicker != null ? 4 : 0) | (_wagerQuantityRoot != null ? 8 : 0) |
                         (PopupOpen ? 16 : 0);

            // `_footerFor` holds the last mask. For example, opening the emblem picker with the
            // pad active changes the mask from 1 to 5 and causes exactly one ScrollRows call.
            if (footer != _footerFor) {
                _footerFor = footer;
                ScrollRows();
            }
        }
        // While the quantity box exists, it closes if the window is hidden, wagering is not
        // allowed or Escape is pressed. The early return keeps the hotkeys and all other input
        // away from the window meanwhile.
        if (_wagerQuantityRoot != null) {
            if (!IsVisible || !WagerQuantityAllowed() || Input.GetKeyDown(KeyCode.Escape)) {
                CloseWagerQuantity(true);
            }

            return;
        }

        // HandleHotkey may show or hide the window, so visibility is tested again right after.
        HandleHotkey();
        if (!IsVisible)
        {
            return;
        }

        // This call can also hide the window, hence the second check.
        CloseHallOnInventoryKey();
        if (!IsVisible) return;

        // Re-registers the content page when the pad is active but PadNav shows no page and no
        // overlay owns focus.
        if (PadNav.Active && !PadNav.HasPageShown && _colourDropdown == null &&
            _emblemPicker == null) OpenToPad();
        AskForEmblem();
        WatchHall();
        FollowHallMark();
        BreatheRaidAlert();
        // Unscaled time lets a pending confirmation expire even while game time is paused.
        // Clearing it forces a rebuild so the confirm state disappears from the rows.
        if (_confirming != null && Time.unscaledTime >= _confirmUntil)
        {
            _confirming = null;
            _dirty = true;
        }

        // Tabs with live data rebuild once per accumulated second. For example, at dt 0.016 that
        // is roughly every 63 frames. The timer pauses while a popup is open or an input has
        // focus, so rebuilds do not interrupt typing or picking.
        if (!PopupOpen && (
                OwnPanel || _tab == Tab.Trade || _tab == Tab.Bases ||
                _tab == Tab.Relics || _tab == Tab.Battles || _tab == Tab.Raids ||
                RaidAlertShown || _guideTicks || ClanClient.LiveNotices().Count > 0) && !AnyInputFocused())
        {
            _refreshTimer += dt;
            if (_refreshTimer >= 1f)
            {
                _refreshTimer = 0f;
                _dirty      = true;
            }
        }

        // Escape closes one layer per press, in this order: emblem picker, colour dropdown, then
        // focused text fields (deactivated, the window stays open), else StepBack.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (_emblemPicker != null)
            {
                CloseEmblemPicker();
                return;
            }
            if (_colourDropdown != null)
            {
                CloseColourDropdown();
                return;
            }
            if (AnyInputFocused())
            {
                foreach (TMP_InputField field in _inputs)
                {
                    if (field != null && field.isFocused)
                    {
                        field.DeactivateInputField();
                    }
                }
            }
            else
            {
                StepBack();
            }
            return;
        }

        // While a field or overlay holds focus, the guide keys and the wheel are ignored.
        if (AnyInputFocused()) return;

        GuideKeys();
        // Wheel input is zeroed while a popup is open or the pointer is over the guide, so it
        // cannot build up and jump later.
        if (!PopupOpen && !PointerOverGuide()) {
            _wheelSum += Input.mouseScrollDelta.y;
        } else {
            _wheelSum = 0f;
        }

        // The truncation keeps the fraction. For example, a sum of 1.4 gives one step and leaves
        // 0.4 for the next frame.
        int wheelSteps = (int)_wheelSum;

        if (wheelSteps != 0)
        {
            _wheelSum -= wheelSteps;
            float viewportHeight = _bodyViewport != null ? _bodyViewport.rect.height : 26f;
            // A step moves one page: the rows that fit in the viewport minus one, at least one.
            // For example, if ten rows fit, one step moves nine. Without a viewport a height of 26
            // is assumed, which usually yields the minimum of one.
            int visibleRows = Mathf.Max(1, Mathf.FloorToInt(viewportHeight / RowH) - 1);
            // Only the sign is used, so several steps in one frame still move one page. A positive
            // (upward) wheel delta lowers `_scroll`, which is clamped at 0 here.
            _scroll          = Mathf.Max(0, _scroll - Math.Sign(wheelSteps) * visibleRows);
            ScrollRows();
        }

        if (_external) {
            if (!PopupOpen || PopupChestSignature() != _popupChest) {
                _external = false;
                _dirty    = true;
            }
        }
        // Keeps Refresh from rebuilding a button while it is being clicked. `_dirty` stays set, so
        // the rebuild happens on the first frame without left-button activity.
        if (_dirty && !Input.GetMouseButton(0)
        &&           !Input.GetMouseButtonUp(0))
        {
            _dirty = false;
            Refresh();
        }
    }

/// <summary>
/// The pad chord can only open the window, while the keyboard hotkey toggles it. Both refuse to
/// open while chat has focus or the console, a text input, the menu or the store is visible, and
/// both close the inventory first.
/// </summary>
private static void HandleHotkey()
{
    Player localPlayer = Player.m_localPlayer;
    if (localPlayer == null) return;
    // Typing into the window's own fields must not trigger the hotkey with its key character.
    if (AnyTextFocused()) return;
    if (!IsVisible && PadOpenPressed()) {
        if (Chat.instance && Chat.instance.HasFocus()) return;
        PadNav.StopStrandedAsking();
        if (Console.IsVisible() || TextInput.IsVisible() ||
            Menu.IsVisible() || StoreGui.IsVisible()) return;
        if (InventoryGui.IsVisible() &&
            InventoryGui.instance != null) InventoryGui.instance.Hide();
        Show();
        return;
    }
    if (!ModConfig.UiHotkey.Value.IsDown()) return;

    // close hotkey when already open, matching every other window in Valheim
    if (IsVisible)
    {
        Hide();
        return;
    }

    if (Chat.instance && Chat.instance.HasFocus()) return;
    PadNav.StopStrandedAsking();

    if (Console.IsVisible() || TextInput.IsVisible()) return;
    if (Menu.IsVisible() || StoreGui.IsVisible()) return;
    if (InventoryGui.IsVisible() &&
        InventoryGui.instance != null) InventoryGui.instance.Hide();
    Show();
}

// Chord plus Hide. The map wins while the minimap is open.
private static bool PadOpenPressed() {
    // Any exception while reading input is treated as "not pressed".
    try {
        if (!ZInput.IsGamepadActive()) return false;
        // The Hide button must be released on this frame while the AltKeys button is still held.
        if (!ZInput.GetButton("JoyAltKeys") || !ZInput.GetButtonUp("JoyHide")) {
            return false;
        }
        // A Hide press lasting 0.33 s or longer does not count, so holding Hide keeps its game
        // meaning.
        if (ZInput.GetButtonLastPressedTimer("JoyHide") >= 0.33f) return false;
        Player player = Player.m_localPlayer;
        // The chord is ignored while dead, in placement mode or with the radial menu open.
        if (player == null || player.IsDead() || player.InPlaceMode() ||
            Hud.InRadial()) return false;
        if (Minimap.IsOpen()) return false;
        return true;
    } catch {
        return false;
    }
}

/// <summary>
/// Builds the prompt text for the open chord from the localized binding tokens.
/// </summary>
public static string PadOpenKeys() => LocalizationRuntime.LocalizeBindings("$KEY_AltKeys + $KEY_Hide");

// Opens the same window on the Trade tab.
public static void OpenTrade()
{
    // Resets the same side views that Show clears, but also forces the Trade tab and the top
    // scroll position. If the window is already open, only the tab switches and a rebuild is
    // queued.
    LeaveStore();
    LeaveWarlord();
    _hallMode = false;
    _tab = Tab.Trade;
    _scroll = 0;
    _dirty = true;
    if (!IsVisible) Show();
}

    /// <summary>
    /// Clears hall, store and warlord views first, so the window always opens on the normal panel.
    /// </summary>
    public static void Show() {
        _hallMode = false;
        LeaveStore();
        LeaveWarlord();
        ShowPanel();
    }

    private static void ShowPanel()
    {
        if (Player.m_localPlayer == null) return;
        UiStyle.Harvest();
        // A root built before UiStyle finished harvesting is destroyed and rebuilt once the style
        // is complete.
        if (_root != null && !_builtComplete && UiStyle.IsComplete) Destroy();
        if (_root == null) Build();
        // Build can leave the root null, in which case nothing is shown.
        if (_root == null) return;

        _root.SetActive(true);
        // Moving the root to the last sibling draws it above its siblings.
        _root.transform.SetAsLastSibling();

        // Per-opening state: no picker or confirmation, the emblem is asked for again, the top is
        // scrolled to, and no page is marked as shown.
        _invitePicker      = null;
        _confirming        = null;
        _askedEmblem       = false;
        _visible           = true;
        _scroll            = 0;
        _wheelSum          = 0f;
        _shownPage         = null;
        _dirty             = true;
        OpenToPad();

        // Asks the server for fresh state with an empty argument list. The reply is handled
        // elsewhere.
        ClanClient.Instance.Send("ui_refresh", new List<string>());
    }

    /// <summary>
    /// Overlays and sessions are closed before the flag drops, so each close routine still sees the
    /// window as it was.
    /// </summary>
    public static void Hide() {
        LeaveStore();
        LeaveWarlord();
        CloseWagerQuantity(false);
        CloseBattleTableSession();
        CloseColourDropdown();
        CloseEmblemPicker();
        _visible = false;
        // Starts the input block that BlocksPlayerInput reports.
        _inputBlockUntil = Time.time + 0.25f;
        _inputs.Clear();
        // Hands the content back to PadNav so its page is removed.
        PadNav.Close(_content);

        if (_root != null)
        {
            _root.SetActive(false);
        }
    }

    /// <summary>
    /// Registers the window's content with PadNav. An explicit initial focus wins over the top
    /// control, and the `first` delegate lets PadNav look up the top control again later.
    /// </summary>
    private static void OpenToPad(Selectable initialFocus = null) {
        if (_content == null) return;
        PadNav.Page page = new PadNav.Page();
        page.root = _content;
        page.initialFocus = initialFocus ?? TopControl();
        page.first = TopControl;
        // Controls outside the content root that pad navigation may still reach.
        page.extras = new Selectable[] {_raidAlert, _guideToggle, _guideUp, _guideDown};
        // While a popup is open, only selectables inside the chest viewport are usable. Otherwise
        // every selectable is.
        page.canUse = s => PopupOpen
                            ? _content != null &&
                              _content.Find("ChestViewport") is {} viewport &&
                              s.transform.IsChildOf(viewport) : true;

        page.back = StepBack;
        page.keepPlace = true;
        page.close = Hide;
        page.turn = step => TurnTab(step);

        // In a popup, each step scrolls the chest by 26 px converted to the normalized range. For
        // example, 526 px of content in a 266 px viewport gives a max of 260, so one step moves
        // 0.1, and a positive step moves down. Otherwise the step shifts the row index, clamped at
        // 0.
        page.scroll = step => {
            if (PopupOpen) {
                ScrollRect chest = _content.Find("ChestViewport")?.GetComponent<ScrollRect>();
                if (chest == null) return;
                float max = chest.content.rect.height -
                            chest.viewport.rect.height;
                if (max > 0f) {
                    chest.verticalNormalizedPosition = Mathf.Clamp01(
                        chest.verticalNormalizedPosition - step * 26f / max);
                }

                return;
            }

            _scroll = Mathf.Max(0, _scroll + step);
            ScrollRows();
        };
        page.reveal = Reveal;
        PadNav.Open(page);
    }

    /// <summary>
    /// Backs out of one nested state per call, checked in this order: popup, trade composer lists,
    /// trade composer, invite picker, colour picker, ward or outpost renaming, battle table flow.
    /// Anything else hides the window.
    /// </summary>
    private static void StepBack()
    {
        ClanClient client = ClanClient.Instance;
        // The inner home page states only apply outside the own panel and battle table view, and
        // only when the player has a clan.
        bool homePage = !OwnPanel && !BattleTableView && client.MyClan() != null;
        bool tradeComposer = homePage && _tab == Tab.Trade &&
                             TradeComposer.Open;
        if (PopupOpen) {
            ClosePopup();
        } else if (tradeComposer && (TradeComposer.AllyListOpen ||
                                     TradeComposer.PostListOpen ||
                                     TradeComposer.AllyPostListOpen)) {
            TradeComposer.AllyListOpen = false;
            TradeComposer.PostListOpen = false;
            TradeComposer.AllyPostListOpen = false;
            _dirty = true;
        } else if (tradeComposer) {
            TradeComposer.Reset();
            _dirty = true;
        } else if (homePage && _tab == Tab.Roster &&
                   _invitePicker != null) {
            _invitePicker = null;
            _dirty = true;
        } else if (homePage && _tab == Tab.Roster && _colourPicker &&
                   client.MyRankAtLeast(ClanRank.Leader)) {
            _colourPicker = false;
            _dirty = true;
        } else if (homePage && _tab == Tab.Bases && (_renamingWard != 0 || _renamingOutpost != 0) && client.MyRankAtLeast(ClanRank.Officer)) {
            _renamingWard = 0;
            _renamingOutpost = 0;
            _dirty = true;
        } else if (BattleTableView) {
            BattleFlowBack();
        } else {
            Hide();
        }
    }

    private static void PageTurned()
    {
        // Clearing the shown page lets the next refresh treat the page as new. ShowPanel does the
        // same on opening.
        _shownPage = null;
    }

    private static void ClosePopup()
    {
        // Remembers the picking slot and send so focus can return there, before PickingSlot is
        // reset to -1.
        _refocusSlot = TradeComposer.PickingSlot;
        _refocusSend = TradeComposer.PickingSend;
        TradeComposer.PickingSlot = -1;
        _dirty = true;
    }

/// <summary>
/// Lists the inventory stacks plus drafted stacks no longer in the inventory, so a draft can still
/// be edited or removed after its items are gone.
/// </summary>
private static void BuildBattleDraftWager(List<Action<float>> rows) {
    List<WagerInventorySlot> slots = new List<WagerInventorySlot>();
    var available = BattleInventoryItems();
    foreach (ItemStack stack in available.Concat(_battleDraftItems.Where(x => !available.Any(a => a.Matches(x)))).ToList()) {
        ItemStack draft = _battleDraftItems.FirstOrDefault(x => x.Matches(stack));
        ItemDrop.ItemData item = PostInventory.RestoreEscrowItem(stack); var free = available.FirstOrDefault(x => x.Matches(stack));
        long slotsUsed = 0;
        // Counts the setup slots used by the other drafted kinds as ceil(amount / stack size). For
        // example, 250 of a kind stacking to 100 uses 3. A kind whose item cannot be restored
        // counts as the whole MaxSetupItems budget.
        foreach (ItemStack queued in _battleDraftItems.Where(x => !x.Matches(stack))) {
            int stackLimit = PostInventory.RestoreEscrowItem(queued)?.m_shared.m_maxStackSize ?? 0;
            slotsUsed += stackLimit > 0 ? (queued.amount + stackLimit - 1L) / stackLimit : WagerTransfers.MaxSetupItems;
        }
        long slotsLeft = Math.Max(0, WagerTransfers.MaxSetupItems - slotsUsed);
        // The maximum is limited both by what the inventory holds and by the remaining slots times
        // this item's stack size. It is 0 when the item cannot be restored.
        int maximum = item == null ? 0 :
            (int)Math.Min(free?.amount ?? 0, item.m_shared.m_maxStackSize * slotsLeft);
        slots.Add(new WagerInventorySlot {
            Stack = stack, Icon = WagerItemIcon(item, stack.prefab),
            Maximum = maximum, Minimum = draft != null || maximum > 0 ? 0 : 1,
            Initial = Math.Min(draft?.amount ?? maximum, maximum),
            ActionText = FlowText("set_amount"), Selected = draft != null,
            Activate = amount => ChooseBattleDraftItem(stack, amount)
        });
    }
    WagerInventoryGrid(rows, slots, "draft");
    Section(rows, "chest", FlowText("selected_wager"));
    WagerGrid(rows, string.Empty, _battleDraftItems, UiStyle.Parchment);
}

    /// <summary>Sets the drafted amount of a stack's kind; an amount of zero takes it out of the draft.</summary>
    private static void ChooseBattleDraftItem(ItemStack stack, int amount)
    {
        // The draft keeps one entry per kind, found with Matches. A new entry is a clone, so
        // changing its amount does not touch the inventory stack.
        int at = _battleDraftItems.FindIndex(x => x.Matches(stack));
        if (amount <= 0) { if (at >= 0) _battleDraftItems.RemoveAt(at); }
        else if (at >= 0) _battleDraftItems[at].amount = amount;
        else { ItemStack draft = stack.Clone(); draft.amount = amount; _battleDraftItems.Add(draft); }
        _dirty = true;
    }

    /// <summary>
    /// Shows one of three states: still waiting for the server, an empty board (worded by season
    /// state), or the ranked table with the player's clan highlighted.
    /// </summary>
    private static void BuildClanBoard(List<Action<float>> rows, ClanStateView state) {
        ClanClient client = ClanClient.Instance;
        SyncSeason season = client.Season;
        var clans = state.clanBoard ?? new List<UiClanRow>();
        int totalClans = state.clanBoardTotal;
        // The countdown line appears only when seasons are enabled and a season number above 0
        // exists.
        string seasonLine = season.enabled && season.number > 0
            ? SeasonCountdown.Line(
                season.number, season.running, client.SeasonSecondsLeft)
            : null;
        PageHead(rows, "crown", "Clan Leaderboard",
            state.clanBoardSent ? new[] { new Counter(totalClans, "ui.counter.clans_ranked") } : null,
            subtitle: seasonLine, subtitleIcon: "hourglass");
        var clan = client.MyClan();
        Spacer(rows, 6f);
        if (!state.clanBoardSent) {
            EmptyCard(rows, "podium", "Asking the server for the leaderboard...");
            return;
        }
        if (clans.Count == 0) {
            EmptyCard(rows, "podium", season.enabled && !season.running
                ? "No season is running yet."
                : "No clan has earned renown this season yet.");
            return;
        }
        TableHead(rows, new Col("Rank", 14f, 44f), new Col("Clan", 64f, 228f),
            new Col("Renown", 300f, 70f), new Col("Raids won", 378f, 78f),
            new Col("Raids held", 462f, 78f), new Col("Relic hours", 546f, 82f),
            new Col("Battles won", 634f, 82f), new Col("Bonus", 722f, 60f));
        var current = clan == null ? null : clan.id;
        var lines = new List<Action<float>>();
        int previous = 0;
        foreach (UiClanRow row in clans) {
            // Inserts a "..." line where ranks skip. For example, rank 3 followed by rank 10 gets
            // a gap line between them.
            if (previous > 0 && row.rank > previous + 1) {
                lines.Add(y => Label(y, 14f, 44f, "...", UiStyle.Dim, true));
            }
            previous = row.rank;
            bool own = row.clanId == current;
            // The own clan is bright, placed clans use parchment, and unplaced clans are dimmed.
            var colour = own ? Bright : row.placed ? UiStyle.Parchment : UiStyle.Dim;
            lines.Add(y => {
                Label(y, 14f, 44f, row.rank.ToString(), colour, true);
                float x = 64f;
                if (ClanColours.IsColour(row.colourId)) {
                    // Colour ids are 1-based, checked with IsColour before indexing.
                    UiStyle.Place(RowBlock("Swatch", ClanColours.All[row.colourId - 1].Colour).rectTransform,
                                  x, y + 7f, 10f, 10f);
                }
                x += 16f;
                if (row.crown) {
                    Icon(y + 2f, x, 18f, "crown"); x += 22f;
                }
                // The name column ends at 292 px, so it narrows by 22 px when a crown is drawn.
                Label(y, x, 292f - x, "[" + row.tag + "] " + row.name, colour, true);
                Label(y, 300f, 70f, LocalizationRuntime.Number(row.renown), colour, true);
                Label(y, 378f, 78f, row.raidsWon.ToString(), colour, true);
                Label(y, 462f, 78f, row.raidsHeld.ToString(), colour, true);
                Label(y, 546f, 82f, row.relicHours.ToString(), colour, true);
                Label(y, 634f, 82f, row.battlesWon.ToString(), colour, true);
                // The percent uses the invariant culture, and a bonus of 0 or less shows "-".
                Label(y, 722f, 60f, row.bonus > 0
                    ? LocalizationRuntime.FormatText("ui.clanui_clanboard.bonus_percent", "{percent}%", new Dictionary<string, string> {{"percent", row.bonus.ToString(CultureInfo.InvariantCulture)}})
                    : "-", colour, true);
            });
        }
        // The last line is flagged so TableLine can close the table.
        for (int i = 0; i < lines.Count; i++)
            TableLine(rows, i, i == lines.Count - 1, lines[i]);
    }

    /// <summary>
    /// The "no seasons kept" message appears only when renown is disabled and the archive is empty.
    /// An archive sent with renown disabled still lists its seasons.
    /// </summary>
    private static void BuildSeasonLog(List<Action<float>> rows, ClanStateView state) {
        var seasons = state.seasonArchive ?? new List<UiSeason>();
        PageHead(rows, "season_log", "Season Log");
        if (!state.seasonArchiveSent) {
            EmptyCard(rows, "season_log", "Asking the server for the Season Log...");
            return;
        }
        if (!ClanClient.Instance.Rules.renownEnabled && seasons.Count == 0) {
            EmptyCard(rows, "season_log", "This server keeps no seasons.");
            return;
        }
        if (seasons.Count == 0) {
            EmptyCard(rows, "season_log", "No season has ended yet.");
            return;
        }
        foreach (var season in seasons) {
            Section(rows, null, "Season " + season.season, LocalizationRuntime.DateUtc(season.endedAt));
            if (season.standings.Count == 0) {
                EmptyCard(rows, "season_log", "No clan earned renown that season.");
                continue;
            }
            TableHead(rows, new Col("Rank", 14f, 44f), new Col("Clan", 64f, 290f),
                new Col("Renown", 362f, 70f), new Col("Raids won", 440f, 78f),
                new Col("Raids held", 524f, 78f), new Col("Relic hours", 608f, 82f),
                new Col("Battles won", 696f, 86f));
            for (int i = 0; i < season.standings.Count; i++) {
                var row = season.standings[i];
                // A crown and bright colour go only to rank 1 when that clan was placed.
                bool champion = row.rank == 1 && row.placed;
                var colour = champion ? Bright : row.placed ? UiStyle.Parchment : UiStyle.Dim;
                TableLine(rows, i, i == season.standings.Count - 1, y => {
                    Label(y, 14f, 44f, row.rank.ToString(), colour, true);
                    float x = 64f;
                    if (champion) {
                        Icon(y + 2f, x, 18f, "crown"); x += 22f;
                    }
                    Label(y, x, 354f - x, "[" + row.tag + "] " + row.name, colour, true);
                    Label(y, 362f, 70f, LocalizationRuntime.Number(row.renown), colour, true);
                    Label(y, 440f, 78f, row.raidsWon.ToString(), colour, true);
                    Label(y, 524f, 78f, row.raidsHeld.ToString(), colour, true);
                    Label(y, 608f, 82f, row.relicHours.ToString(), colour, true);
                    Label(y, 696f, 86f, row.battlesWon.ToString(), colour, true);
                });
            }
        }
    }

    private static void ColourField(float y, float x, float width, int selected, int emblemId,
                                    Action<int> pick, string ownClanId = null) {
        // The button is looked up by name across rebuilds, so its listeners are removed before the
        // new one is added to avoid stacking clicks.
        var button = Reuse<Button>("ColourDropdown", () => UiStyle.MakeButton("B_ColourDropdown", _content, "", width, 28f));
        TMP_Text field = button.GetComponentInChildren<TMP_Text>(true);
        LocalizationRuntime.SetLocalizedText(field, ClanColours.NameOf(selected));
        field.color = UiStyle.Parchment;
        UiStyle.Place(button.GetComponent<RectTransform>(), x, y, width, 28f);
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => {
            OpenColourDropdown(button, selected, emblemId, pick, ownClanId);
        });
        Swatch(y, x + 8f, ClanColours.Of(selected, UiStyle.Dim), false, true);
        UiStyle.Stretch(field.rectTransform, 0f);
        // The text insets leave room for the swatch on the left and the arrow on the right.
        field.rectTransform.offsetMin = new Vector2(38f, 2f);
        field.rectTransform.offsetMax = new Vector2(-24f, -2f);
        var arrow = button.transform.Find("DropdownArrow") as RectTransform;
        // The arrow is created once and found by name afterwards.
        if (arrow == null)
            arrow = UiStyle.MakeText("DropdownArrow", button.transform, "▼", 12,
                             UiStyle.Parchment, false, TextAlignmentOptions.Center).rectTransform;
        UiStyle.Place(arrow, width - 21f, 6f, 16f, 18f);
    }

private static void OpenColourDropdown(Button source, int selected, int emblemId,
                                       Action<int> pick, string ownClanId) {
    // Only one overlay is open at a time, and the source button is kept so focus can return to it
    // on close.
    CloseEmblemPicker();
    CloseColourDropdown();
    _colourDropdownFrom = source;

    RectTransform root = (RectTransform)_root.transform;
    _colourDropdown = UiStyle.MakeRect("ColourMenu", root);
    UiStyle.Stretch(_colourDropdown, 0f);
    // A transparent full-size blocker closes the menu when clicking anywhere outside it.
    Image blocker = UiStyle.MakeBlock("Dismiss", _colourDropdown, Color.clear);
    UiStyle.Stretch(blocker.rectTransform, 0f);
    blocker.gameObject.AddComponent<Button>().onClick.AddListener(CloseColourDropdown);

    RectTransform menu = UiStyle.MakePanel("Palette", _colourDropdown).rectTransform;
    var corners = new Vector3[4];
    source.GetComponent<RectTransform>().GetWorldCorners(corners);
    // Converts the source's bottom-left corner into root space, then shifts by half the root size
    // to measure from the top-left with y running down. The clamp keeps the 248 by 470 menu inside
    // the root with a GuideGap margin.
    Vector3 local = root.InverseTransformPoint(corners[0]);
    float menuX = Mathf.Clamp(local.x + root.rect.width / 2f,
                              GuideGap, root.rect.width - 248f - GuideGap);
    float menuY = Mathf.Clamp(root.rect.height / 2f - local.y + 4f,
                              GuideGap, root.rect.height - 470f - GuideGap);
    UiStyle.Place(menu, menuX, menuY, 248f, 470f);

    // Colours returned as taken for this emblem are shown dimmed and cannot be clicked.
    var blocked = ClanClient.Instance.TakenColours(emblemId, ownClanId);
    Selectable focus = null;
    for (int i = 0; i < ClanColours.All.Length; i++) {
        ClanColour entry = ClanColours.All[i];
        Button option = UiStyle.MakeButton("B_Colour_" + entry.Id, menu, entry.Name, 224f, 28f, () => {
            CloseColourDropdown();
            pick(entry.Id);
            _dirty = true;
        });
        option.interactable = !blocked.Contains(entry.Id);
        // Initial focus goes to the current colour only if it can still be picked, otherwise
        // PadNav chooses.
        if (option.interactable && selected == entry.Id) focus = option;
        // Options sit 30 px apart starting 10 px down, so every entry in ClanColours.All gets its
        // own row.
        UiStyle.Place(option.GetComponent<RectTransform>(), GuideGap, 10f + i * 30f, 224f, 28f);
        option.GetComponentInChildren<TMP_Text>(true).color = !option.interactable
            ? UiStyle.Dim : selected == entry.Id ? UiStyle.Gold : UiStyle.Parchment;
        Image swatch = UiStyle.MakeBlock("Swatch", option.transform, entry.Colour);
        swatch.raycastTarget = false;
        UiStyle.Place(swatch.rectTransform, 8f, 6f, 18f, 16f);
    }

    // Both back and close on the pad only close the menu, not the window.
    PadNav.Open(new PadNav.Page {
        root = menu, initialFocus = focus,
        back = CloseColourDropdown, close = CloseColourDropdown
    });
}

private static void CloseColourDropdown() {
    // Returns early when no menu is open, so Hide and Escape can call this freely.
    if (_colourDropdown == null) return;
    Selectable source = _colourDropdownFrom;
    _colourDropdownFrom = null;
    // The menu's pad page is dropped before the window's page is reopened with focus on the source
    // button.
    PadNav.Forget();
    UnityEngine.Object.Destroy(_colourDropdown.gameObject);
    _colourDropdown = null;
    if (IsVisible) OpenToPad(source);
    _dirty = true;
}
}
}
