/*
 * Builds the clan window's Bases, Raids and Enemies pages, the trade composer's chest-picking
 * popup, and the step that sends a composed trade. The page builders do not draw directly: each
 * appends Action<float> row drawers to the caller's list, to be run later at a vertical offset,
 * and reads ClanClient.Instance and the ClanStateView snapshot. Clicks change static state such as
 * _renamingWard, _renamingOutpost, _refocusSlot and _dirty rather than editing rows in place. The
 * popup reads TradeComposer's picking side and slot, and a pick fills that slot through
 * TradeComposer.FillSlot. SendComposed turns the composer into a "counter" or "trade" command and
 * then calls TradeComposer.Sent.
 */
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        // ----------------------------------------------------- chest popup

        /// <summary>Lets the player pick an item for the composer's current slot
        /// from a trade post's chest, laid out cell by cell as the chest holds it.</summary>
        private static void DrawChestPopup()
        {
            // PickingSend picks the chest's source: our own post when choosing items to send, the
            // ally's post when choosing items we want.
            bool send = TradeComposer.PickingSend;
            UiTradePost post = send ? TradeComposer.MyPost() : TradeComposer.AllyPost();
            // With no post chosen on that side, PickingSlot is reset to -1 and the method returns
            // before any UI is built, so no popup appears.
            if (post == null) { TradeComposer.PickingSlot = -1; return; }
            _popupChest = PopupChestSignature();

            // Modal: it gates the whole composer behind it.
            Image shade = UiStyle.MakeBlock("PopupShade", _content, new Color(0f, 0f, 0f, 0.60f));
            UiStyle.Stretch(shade.rectTransform, 0);
            // Clicking the shade around the panel closes the popup. Transition None stops the
            // full-screen button from tinting on hover or press.
            Button dim = shade.gameObject.AddComponent<Button>();
            dim.transition = Selectable.Transition.None;
            dim.onClick.AddListener(ClosePopup);

            // Clamping to 1 gives at least one cell and keeps a zero-sized chest from dividing by
            // zero in the cell sizing below.
            int cols = Mathf.Max(1, post.width), rows = Mathf.Max(1, post.height);
            float headerH = SectionH;
            float footerH = 42f;
            // The cell edge is the smallest of three limits: CellSize, the width share and the
            // height share. Each share first takes off the margins, 32 more and the 6-unit gaps
            // between cells. For example, with a 5-column chest, an 800-wide content area and an
            // extra 32, the width share is (800 - 20 - 32 - 4*6) / 5 = 144.8. A large chest
            // shrinks its cells to fit.
            float avail = Mathf.Min(CellSize,
                Mathf.Min((_content.sizeDelta.x - 20f - 32f - (cols - 1) * 6f) / cols,
                          (_content.sizeDelta.y - 10f - 32f - headerH - footerH - (rows - 1) * 6f) / rows));
            // The step from one cell's origin to the next is the cell edge plus the 6-unit gap.
            float cell = avail + 6f;
            // The panel width is the grid (the trailing gap removed) plus 32 of padding, and at
            // least 360. For example, 5 columns with avail = 64 give cell = 70 and 5*70 - 6 + 32 =
            // 376.
            float w = Mathf.Max(cols * cell - 6f + 32f, 360f);
            // This first height uses the default header. It is worked out again once the heading
            // and footer have been fitted.
            float h = rows * cell - 6f + 32f + headerH + footerH;
            // The viewport fills the content area and masks its child, so a panel taller than the
            // content scrolls instead of spilling out.
            RectTransform viewport = UiStyle.MakeRect("ChestViewport", _content);
            UiStyle.Stretch(viewport, 0);
            viewport.gameObject.AddComponent<RectMask2D>();
            Image blk = UiStyle.MakePanel("ChestPopup", viewport);
            // The panel catches clicks on its own background, so they don't fall through to the
            // shade and close the popup.
            blk.raycastTarget = true;
            // This provisional placement gives the panel a real size before the heading is fitted.
            // The top is clamped at 0, so a tall panel starts at the top edge instead of above it.
            UiStyle.Place(blk.rectTransform, (_content.sizeDelta.x - w) / 2f, Mathf.Max(0f, (_content.sizeDelta.y - h) / 2f), w, h);

            TextMeshProUGUI heading = UiStyle.MakeText("Title", blk.rectTransform,
                "", 18, UiStyle.Parchment, false, TextAlignmentOptions.Top);
            // The heading key depends on the side being picked. Both variants get the owner's
            // decorated tag and the post's label.
            LocalizationRuntime.SetLiteralText(heading, LocalizationRuntime.FormatText(
                send ? "ui.clanui.your_chest" : "ui.clanui.s_chest", null,
                new Dictionary<string, string> { ["ownertag"] = ClanClient.Instance.DecoratedTag(post.ownerTag), ["post"] = PostLabel(post) }));
            UiStyle.Place(heading.rectTransform, 16f, GuideGap, w - 32f, 28f);
            heading.alignment = TextAlignmentOptions.TopLeft;
            // The heading is fitted to its text, and the header grows with it.
            BoundedTextFit.Attach(heading, GuidePad, RequestLayout, true);
            // The header never shrinks below SectionH. It grows to the fitted heading height plus
            // a 6-unit gap.
            headerH = Mathf.Max(headerH, heading.rectTransform.rect.height + 6f);
            h = rows * cell - 6f + 32f + headerH + footerH;

            // A chest item whose prefab is in this set is faded and cannot be picked, so the same
            // prefab can't be chosen twice on one side.
            HashSet<string> taken = TradeComposer.TakenPrefabs(send, TradeComposer.PickingSlot);
            // Centre the grid: the panel is at least 360 wide, so a narrower grid
            // floats in the middle of the row rather than hugging its left edge.
            float gridX = (w - (cols * cell - 6f)) / 2f;
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < cols; x++)
                {
                    // These are per-iteration copies. C# shares a for-loop variable across
                    // iterations, so closures must capture the copies.
                    int cx = x, cy = y;
                    // Chest cells are looked up by grid position. A position with no entry in
                    // post.cells is drawn as a blank cell.
                    ItemCell existing = post.cells.FirstOrDefault(c => c.x == cx && c.y == cy);
                    bool duplicate = existing != null && taken.Contains(existing.prefab);
                    // The prefab is captured when the popup is built, so a click fills the slot
                    // with the item this cell showed.
                    string pick = existing?.prefab;
                    // A blank or duplicate cell gets no pick action at all. The interactable check below
                    // relies on this null to disable the cell.
                    Action onPick = existing == null || duplicate ? (Action)null : delegate
                    {
                        // The slot and side are stored before FillSlot runs, and _dirty is set
                        // after it.
                        _refocusSlot = TradeComposer.PickingSlot;
                        _refocusSend = send;
                        TradeComposer.FillSlot(send, TradeComposer.PickingSlot, pick);
                        _dirty = true;
                    };
                    Button cellButton = UiStyle.MakeSlot("Cell" + cx + "_" + cy, blk.rectTransform,
                        existing != null ? ClanClient.IconFor(existing.prefab) : null,
                        existing != null ? existing.amount : 0,
                        false, onPick);
                    // A blank or duplicate cell stays visible but can't be clicked.
                    cellButton.interactable = onPick != null;
                    if (existing == null)
                    {
                        // A blank cell shows no plus mark.
                        Transform plus = cellButton.transform.Find("Fill/Plus");
                        if (plus != null) plus.gameObject.SetActive(false);
                    }
                    if (duplicate)
                    {
                        // A CanvasGroup fades the whole cell at once: frame, icon and count
                        // together.
                        CanvasGroup g = cellButton.gameObject.AddComponent<CanvasGroup>();
                        g.alpha = 0.3f;
                    }
                    // Each cell's top-left is offset by the grid centring and the header. For
                    // example, x = 2 with gridX = 78 and cell = 70 puts the cell at 218. Every
                    // cell is avail units square.
                    UiStyle.Place(cellButton.GetComponent<RectTransform>(),
                        gridX + x * cell, 16f + headerH + y * cell, avail, avail);
                }

            // The warning appears only for a chest with no cells. Otherwise the hint is empty but
            // still takes its place in the footer.
            string hintText = post.cells.Count == 0 ? "<color=#FF6060>This chest is empty.</color>" : "";
            TextMeshProUGUI hint = UiStyle.MakeText("Hint", blk.rectTransform, hintText,
                13, UiStyle.Dim, false, TextAlignmentOptions.Top);
            // The hint's width leaves 110 units on the right for the 100-wide Close button plus a
            // gap.
            UiStyle.Place(hint.rectTransform, 16f, h - footerH + 8f, w - 32f - 110f, 26f);
            hint.alignment = TextAlignmentOptions.TopLeft;
            BoundedTextFit.Attach(hint, 13, RequestLayout, true);

            Button close = UiStyle.MakeButton("Close", blk.rectTransform, "Close", 100, 28, ClosePopup);
            UiStyle.Place(close.GetComponent<RectTransform>(), w - 16f - 100f, h - footerH + 6f, 100, 28);
            BoundedTextFit.AttachButton(close, RequestLayout, true);
            // The footer grows to fit whichever is taller after fitting: the hint or the Close
            // button.
            footerH = Mathf.Max(footerH, Mathf.Max(hint.rectTransform.rect.height + 8f,
                close.GetComponent<RectTransform>().rect.height + 6f));
            // This is the final height, built from the fitted header and footer.
            h = rows * cell - 6f + 32f + headerH + footerH;

            // The panel is placed a second time, now that the header and footer sizes are known.
            UiStyle.Place(blk.rectTransform, (_content.sizeDelta.x - w) / 2f,
                Mathf.Max(0f, (_content.sizeDelta.y - h) / 2f), w, h);
            // Vertical only.
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = blk.rectTransform;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the panel at its edges with no elastic overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f;
        }

        // Whether the offer being countered still has its inventory pending.
        private static bool CounterInventoryPending()
        {
            // Only a counter-offer can be waiting on inventory; a new offer never is.
            if (!TradeComposer.IsCounter) return false;
            // The offer is found by id in the current state. If the offer is no longer listed,
            // this returns false.
            return ClanClient.Instance.State.offers.Any(o => o.id == TradeComposer.CounterOfferId && o.inventoryPending);
        }

        private static void SendComposed()
        {
            // One send per composer assembly: a click flood otherwise queues the
            // same counter or offer several times before the server can answer.
            if (TradeComposer.Sending) return;
            // While the countered offer's inventory is pending, or a new offer's own post is
            // locked, nothing is sent. Only _dirty is set.
            if (CounterInventoryPending() || (!TradeComposer.IsCounter && TradeComposer.MyPost()?.locked == true))
            {
                _dirty = true;
                return;
            }
            if (TradeComposer.IsCounter)
            {
                UiTradePost mine = TradeComposer.MyPost();
                // A counter needs only our paying post. The other side comes from the offer being
                // countered.
                if (mine == null) { ClanClient.Print("<color=red>Choose which of your trade posts pays.</color>"); return; }
                // Argument order: offer id, send spec, then our post's zdoUser and zdoId.
                Cmd("counter", new[] { TradeComposer.CounterOfferId, TradeComposer.SendSpec(),
                    mine.zdoUser.ToString(), mine.zdoId.ToString() });
            }
            else
            {
                UiTradePost mine = TradeComposer.MyPost(), allyPost = TradeComposer.AllyPost();
                if (mine == null || allyPost == null) { ClanClient.Print("<color=red>Choose a trade post on both sides.</color>"); return; }
                // Argument order: ally tag, send spec, want spec, our post's zdoUser and zdoId,
                // then the ally post's zdoUser and zdoId.
                Cmd("trade", new[] { TradeComposer.AllyTag, TradeComposer.SendSpec(), TradeComposer.WantSpec(),
                    mine.zdoUser.ToString(), mine.zdoId.ToString(), allyPost.zdoUser.ToString(), allyPost.zdoId.ToString() });
            }
            // Sent runs only after a command was issued. The early returns above skip it, so the
            // composer stays as it was.
            TradeComposer.Sent();
        }

        private static void BuildBases(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            ClanClient client = ClanClient.Instance;
            // Without a clan, the page shows a header with no counters and one empty card, then
            // stops.
            if (clan == null) { PageHead(rows, "tower", "Clan Bases", null); EmptyCard(rows, "tower", "Join a clan before making enemies."); return; }
            bool officer = client.MyRankAtLeast(ClanRank.Officer);
            List<SyncOutpost> camps = state.outposts.Where(o => o.clanId == state.clanId).ToList();
            // Outpost capacity is wards times outpostsPerWard, with a negative rule treated as 0.
            // For example, 3 wards at 2 per ward allow 6 outposts.
            int maxSites = state.ownWards.Count * Mathf.Max(0, client.Rules.outpostsPerWard);
            // A limit of 0 or less hides the "/ limit" part and never marks an outpost as full.
            int pieceLimit = client.OutpostPieceLimit(state.clanId);
            // With a ward cap, this reads like "2 / 5". With a cap of 0 or less, it is just the
            // count, "2".
            string wardCounter = state.ownWards.Count + (state.maxClanWards > 0 ? " / " + state.maxClanWards : "");
            PageHead(rows, "tower", "Clan Bases", new[] { new Counter(wardCounter, "wards"),
                new Counter(camps.Count + " / " + maxSites, "outposts") });

            Section(rows, "flag", "Our Wards", wardCounter, null, null);
            if (state.ownWards.Count == 0) { EmptyCard(rows, "flag", "None yet."); }
            else
            {
                TableHead(rows, new Col("Name", CardPad, 250f), new Col("Coordinates", 276f, 110f), new Col(ClanClient.ItemName(state.ravenFeatherItem), 396f, 100f));
                for (int i = 0; i < state.ownWards.Count; i++)
                {
                    UiWard ward = state.ownWards[i];
                    // Only officers get the edit row, and only on the ward whose uid matches
                    // _renamingWard. The value 0 means no ward is being renamed.
                    bool renaming = officer && _renamingWard != 0L && _renamingWard == ward.uid;
                    TableLine(rows, i, i == state.ownWards.Count - 1, y =>
                    {
                        if (renaming)
                        {
                            Field(y, CardPad, 260f, _wardName, v => _wardName = v, 24, "Ward name", true);
                            // Save sends the trimmed name, using an empty string if the field is
                            // null, and leaves rename mode.
                            Btn(y, 286f, 90f, "Save", () => { Cmd("ward_rename", new[] { ward.uid.ToString(), (_wardName ?? "").Trim() }); _renamingWard = 0L; }, UiStyle.OwnClan, true);
                            Btn(y, 382f, 90f, "Cancel", () => { _renamingWard = 0L; _dirty = true; }, null, true);
                        }
                        else
                        {
                            // An unnamed ward shows "Clan Ward" in place of its name.
                            Label(y, CardPad, 250f, string.IsNullOrEmpty(ward.name) ? "Clan Ward" : ward.name, UiStyle.OwnClan, !string.IsNullOrEmpty(ward.name));
                            Label(y, 276f, 110f, ward.x + ", " + ward.z, UiStyle.Dim);
                            Label(y, 396f, 100f, ward.feathers.ToString(), UiStyle.Parchment);
                            // Rename loads the ward's current name into the field and enters
                            // rename mode for this ward. View focuses the war map on the ward;
                            // false here marks a ward, while outposts pass true.
                            HoldingButtons(y, officer, () => { _renamingWard = ward.uid; _wardName = ward.name ?? ""; _dirty = true; }, () => WarMap.FocusOwn(ward.wardUser, ward.wardId, false));
                        }
                    }, false);
                }
            }

            Section(rows, "shield", "Our Outposts", camps.Count + " / " + maxSites, null, null);
            if (camps.Count == 0) { EmptyCard(rows, "shield", "None yet."); }
            else
            {
                TableHead(rows, new Col("Name", CardPad, 250f), new Col("Coordinates", 276f, 110f), new Col("Pieces", 396f, 100f));
                for (int i = 0; i < camps.Count; i++)
                {
                    SyncOutpost camp = camps[i];
                    // An outpost is full when a positive limit is set and its piece count has
                    // reached it. Its piece label then uses the Rival colour.
                    bool full = pieceLimit > 0 && camp.pieces >= pieceLimit;
                    bool renaming = officer && _renamingOutpost != 0L && _renamingOutpost == camp.uid;
                    TableLine(rows, i, i == camps.Count - 1, y =>
                    {
                        if (renaming)
                        {
                            Field(y, CardPad, 260f, _outpostName, v => _outpostName = v, 24, "Outpost name", true);
                            Btn(y, 286f, 90f, "Save", () => { Cmd("outpost_rename", new[] { camp.uid.ToString(), (_outpostName ?? "").Trim() }); _renamingOutpost = 0L; }, UiStyle.OwnClan, true);
                            Btn(y, 382f, 90f, "Cancel", () => { _renamingOutpost = 0L; _dirty = true; }, null, true);
                        }
                        else
                        {
                            Label(y, CardPad, 250f, string.IsNullOrEmpty(camp.name) ? "Clan Outpost" : camp.name, UiStyle.OwnClan, !string.IsNullOrEmpty(camp.name));
                            // Outpost coordinates are rounded to whole numbers; ward coordinates
                            // above are printed as they are.
                            Label(y, 276f, 110f, Mathf.RoundToInt(camp.x) + ", " + Mathf.RoundToInt(camp.z), UiStyle.Dim);
                            Label(y, 396f, 100f, camp.pieces + (pieceLimit > 0 ? " / " + pieceLimit : ""), full ? UiStyle.Rival : UiStyle.Parchment);
                            HoldingButtons(y, officer, () => { _renamingOutpost = camp.uid; _outpostName = camp.name ?? ""; _dirty = true; }, () => WarMap.FocusOwn(camp.flagUser, camp.flagId, true));
                        }
                    }, false);
                }
            }

            // Allied bases: an ally with no known ward or outpost still gets a
            // line saying so.
            List<SyncClan> allies = clan.allies.Select(client.ClanById).Where(c => c != null).OrderBy(c => c.tag, StringComparer.OrdinalIgnoreCase).ToList();
            // The section counter is the number of known allied holdings, not the number of
            // allies.
            int known = state.alliedWards.Count;
            Section(rows, "pennants", "Allied Wards and Outposts", known.ToString());
            if (allies.Count == 0) { EmptyCard(rows, "pennants", "No allies yet."); }
            else
            {
                List<Action<float>> alliedRows = new List<Action<float>>();
                foreach (SyncClan ally in allies)
                {
                    // Wards come before outposts, because false sorts before true. Each group is
                    // then ordered by name, ignoring case.
                    List<UiRaidTarget> holdings = state.alliedWards.Where(t => t.tag == ally.tag)
                        .OrderBy(t => t.onOutpost).ThenBy(t => t.wardName, StringComparer.OrdinalIgnoreCase).ToList();
                    // An ally with no known holdings gets a single placeholder line.
                    if (holdings.Count == 0) alliedRows.Add(y =>
                    {
                        Label(y, CardPad, 110f, client.DecoratedTag(ally.tag), UiStyle.Allied, false);
                        Label(y, 136f, 600f, "None of their bases or camps are known yet.", UiStyle.Dim, false);
                    });
                    foreach (UiRaidTarget holding in holdings)
                    {
                        UiRaidTarget target = holding;
                        alliedRows.Add(y =>
                        {
                            Label(y, CardPad, 110f, client.DecoratedTag(ally.tag), UiStyle.Allied, false);
                            Label(y, 136f, 130f, target.onOutpost ? "Clan Outpost" : "Clan Ward", UiStyle.Dim, false);
                            Label(y, 276f, 250f, string.IsNullOrEmpty(target.wardName) ? "-" : target.wardName, UiStyle.Parchment);
                            Label(y, 536f, 100f, target.x + ", " + target.z, UiStyle.Dim);
                            Btn(y, 644f, 150f, "View on War Map", () => { Hide(); WarMap.FocusWard(target.wardUser, target.wardId); }, null, true);
                        });
                    }
                }
                // The rows are collected before the header and lines are added, so the total is
                // known and the last line can be flagged.
                TableHead(rows, new Col("Clan", CardPad, 110f), new Col("Holding", 136f, 130f), new Col("Name", 276f, 250f), new Col("Coordinates", 536f, 100f));
                for (int i = 0; i < alliedRows.Count; i++) TableLine(rows, i, i == alliedRows.Count - 1, alliedRows[i], false);
            }
        }

        private static void HoldingButtons(float y, bool officer, Action rename, Action view)
        {
            // The View button sits at x = 644. Rename, shown to officers only, sits 116 units to
            // its left, at 528.
            float baseX = 644f;
            // The clan window is hidden before the war map view runs.
            Btn(y, baseX, 150f, "View on War Map", () => { Hide(); view(); }, null, true);
            if (officer) Btn(y, baseX - 116f, 110f, "Rename", rename, null, true);
        }

        // ----------------------------------------------------- raids

        // A copy of our clan's live raids: raids on us first, then by time left.
        private static List<UiRaid> LiveRaids()
        {
            ClanClient client = ClanClient.Instance;
            ClanStateView state = client.State;
            SyncClan clan = client.MyClan();
            // If the state, its raid list or our clan is missing, the result is an empty list
            // rather than null.
            if (state == null || state.raids == null || clan == null) return new List<UiRaid>();
            // Only active raids where our tag is the attacker or the defender are kept. Sorting on
            // weAreAttacker puts false first, so raids on us come first, then those with the least
            // time left.
            return state.raids.Where(r => r.state == SyncRaid.Active && (r.attackerTag == clan.tag || r.defenderTag == clan.tag))
                .OrderBy(r => r.weAreAttacker).ThenBy(r => r.secondsLeft).ToList();
        }

        private static void BuildRaids(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            ClanClient client = ClanClient.Instance;
            List<UiRaid> live = LiveRaids();

            // The two counters split the live raids into raids on our clan and raids by it.
            PageHead(rows, "flame", "Raids", new[]
            {
                new Counter(live.Count(r => !r.weAreAttacker), "ui.counter.on_clan"),
                new Counter(live.Count(r => r.weAreAttacker), "ui.counter.by_clan"),
            });
            // With no live raid, the page shows one empty card and returns.
            if (live.Count == 0) { EmptyCard(rows, "flame", "No raid is under way."); return; }

            // The time since the last snapshot is read once and applied to every raid's timers.
            float since = WarMap.SinceState;
            foreach (UiRaid raid in live)
            {
                string mark = raid.onOutpost ? "Flag" : "Ward";
                // The clock moves between server updates: drop what the last
                // snapshot already spent the moment you looked.
                long left = (long)Mathf.Max(0f, raid.secondsLeft - since);
                Section(rows, "flame", raid.weAreAttacker ? "Raid by your clan" : "Raid on your clan", LocalizationRuntime.Duration(left), null, null);
                // The row indices 0, 1 and 2 are passed to TableLine; only the third line is
                // marked as the last.
                TableLine(rows, 0, false, y =>
                {
                    Label(y, CardPad, 380f, raid.weAreAttacker ? "<color=#FFB000>Raiding</color> " + client.DecoratedTag(raid.defenderTag) + "'s " + (raid.onOutpost ? "camp" : "base") : "<color=#FF6060>Raided by</color> " + client.DecoratedTag(raid.attackerTag), raid.weAreAttacker ? UiStyle.Gold : UiStyle.Rival, false);
                    Label(y, 400f, 390f, "<color=#FF6060>UNDER WAY</color> - capture " + mark + " within " + ClanServer.FormatSeconds(left), UiStyle.Parchment, false);
                }, true);
                TableLine(rows, 1, false,
                    y => Label(y, CardPad, 780f, "Attacker " + client.DecoratedTag(raid.attackerTag) + "  -  defender " + client.DecoratedTag(raid.defenderTag) + "  -  " + mark + " at " + raid.wardX + ", " + raid.wardZ, UiStyle.Dim, false),
                    false);
                // The shield timer uses the same snapshot adjustment. While it is above 0, the
                // shield line replaces the capture bar.
                long shieldLeft = (long)Mathf.Max(0f, raid.shieldSecondsLeft - since);
                if (shieldLeft > 0)
                    TableLine(rows, 2, true,
                        y => Label(y, CardPad, 780f, "Camp shielded: " + ClanServer.FormatSeconds(shieldLeft) + " until it opens", UiStyle.Allied, false),
                        false);
                else
                    TableLine(rows, 2, true,
                        y =>
                        {
                            // A captureTotal of 0 gives a ratio of 0. Otherwise the ratio is
                            // clamped to 0..1; for example, 45 of 60 gives 0.75, shown as 75.
                            float ratio = raid.captureTotal > 0 ? Mathf.Clamp01(raid.captureProgress / raid.captureTotal) : 0f;
                            Txt(y + 5f, CardPad, 100f, GuidePad, "Capture", Caption, 13, TextAlignmentOptions.TopLeft, false, false, true);
                            Bar(y, BadgeCell, 300f, ratio, raid.weAreAttacker ? UiStyle.OwnClan : UiStyle.Rival);
                            TMP_Text text = Label(y, 434f, 360f, "", CaptureText.Colour(raid), false);
                            Dictionary<string, ClanWars.I18n.LocalizedArgument> captureArgs = new Dictionary<string, ClanWars.I18n.LocalizedArgument>
                            {
                                ["percent"] = ClanWars.I18n.LocalizedArgument.Literal(Mathf.RoundToInt(ratio * 100f).ToString()),
                                ["status"] = ClanWars.I18n.LocalizedArgument.Key(CaptureText.Key(raid), CaptureText.Label(raid)),
                                // The same values under the names the
                                // counts-visible text uses.
                                ["f"] = ClanWars.I18n.LocalizedArgument.Literal(Mathf.RoundToInt(ratio * 100f).ToString()),
                                ["raid"] = ClanWars.I18n.LocalizedArgument.Key(CaptureText.Key(raid), CaptureText.Label(raid)),
                                ["attackers"] = ClanWars.I18n.LocalizedArgument.Literal(raid.attackers.ToString()),
                                ["defenders"] = ClanWars.I18n.LocalizedArgument.Literal(raid.defenders.ToString()),
                            };
                            // When counts are visible, the text uses the key with attacker and
                            // defender numbers and the argument names f and raid. Otherwise it
                            // uses the progress-only key with percent and status.
                            LocalizationRuntime.SetTypedText(text, raid.countsVisible ? "ui.clanui.v" : "ui.capture.status.with_progress", raid.countsVisible ? "{f}%  -  {raid}   ({attackers} v {defenders})" : "{percent}%  -  {status}", captureArgs);
                        }, false);
            }
        }

        // ----------------------------------------------------- ENEMIES

        /// <summary>What the player can see of their enemies' wards and outpost
        /// flags.</summary>
        private static void BuildEnemies(List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // Without a clan, only the header and an empty card are shown.
            if (clan == null)
            {
                PageHead(rows, "eye", "Enemies", null);
                EmptyCard(rows, "eye", "Join a clan before making enemies.");
                return;
            }

            // Enemy targets are split into wards and outpost flags. Each list is ordered by tag
            // ignoring case, then by ward name with the default comparer.
            List<UiRaidTarget> wards = state.raidTargets.Where(t => !t.onOutpost)
                .OrderBy(t => t.tag, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.wardName).ToList();
            List<UiRaidTarget> flags = state.raidTargets.Where(t => t.onOutpost)
                .OrderBy(t => t.tag, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.wardName).ToList();

            // The counters show how many enemy wards and flags are known.
            PageHead(rows, "eye", "Enemies", new[] { new Counter(wards.Count, "ui.counter.wards_found"), new Counter(flags.Count, "ui.counter.flags_found") });
            EnemySection(rows, "ward", "Enemy Clan Wards", wards);
            EnemySection(rows, "banner", "Enemy Clan Outpost Flags", flags);
        }
    }
}
