/*
 * Builds the Warlord pages of the clan window and declares the static state, colours and small
 * helper types the partial class shares. WarlordCollectRows, BuildArmoury, BuildWorkshop and
 * BuildSell each append drawing delegates to a row list, and each delegate is called later with
 * the row's top y. The Armoury spends the player's own Coins, the Workshop spends clan gold
 * through a server command, and Sell turns carried valuables into Coins. The current Armoury and
 * Workshop picks live in static fields that survive between builds, and clicks store a new pick
 * and set _dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static partial class ClanUI
    {
        /// <summary>
        /// Adds at most two full-width rows, one when coins are waiting and one when kits are
        /// waiting. With nothing waiting, the list is left as it was.
        /// </summary>
        private static void WarlordCollectRows(System.Collections.Generic.List<Action<float>> rows, ClanStateView state)
        {
            if (state.coinsWaiting > 0)
            {
                rows.Add(delegate(float y)
                {
                    // Each row delegate marks the row placed and 36 high. The button sits 2 below
                    // the row top, and it is enabled only while WarlordWindow.Near() holds at draw
                    // time.
                    _drawingRow.Placed = true;
                    _drawingRow.Height = 36f;
                    Btn(y + 2f, 0f, PageW, "Collect Coins", ClanWars.Deeds.DeedExchange.CollectCoins,
                        colour: UiStyle.OwnClan, enabled: ClanWars.Deeds.WarlordWindow.Near());
                });
            }
            if (state.kitsWaiting.Count > 0)
            {
                rows.Add(delegate(float y)
                {
                    _drawingRow.Placed = true;
                    _drawingRow.Height = 36f;
                    // The kit count is read from the captured state when the row is drawn, not
                    // when it is added. The click sends the bare "kit_collect" command.
                    Btn(y + 2f, 0f, PageW, "Collect kits (" + state.kitsWaiting.Count + ")",
                        () => ClanClient.Instance.Command("kit_collect"),
                        colour: UiStyle.OwnClan, enabled: ClanWars.Deeds.WarlordWindow.Near());
                });
            }
        }

        // The Armoury: a store-shaped surface for starting gear, paid in Coins.
        private static void BuildArmoury(System.Collections.Generic.List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // Only gear whose prefab resolves on this client is offered. An unresolved entry is
            // dropped, so it never gets a cell.
            var items = ClanWars.Deeds.WarlordCatalogue.GearFor(state.age)
                .Where(i => ClanClient.ResolvePrefab(i.Prefab) != null).ToList();
            // An empty list gives an empty card and no grid, and ArmouryCard is not reached.
            if (items.Count == 0) { EmptyCard(rows, "armoury", "The Armoury has nothing for your clan's age."); return; }
            // The previous pick is kept if it is still offered. Otherwise the first item is picked
            // and written back. For example, if _armouryPick names gear not sold at the clan's
            // current age, items[0] becomes both the pick and the stored value.
            var pick = items.FirstOrDefault(i => i.Prefab == _armouryPick) ?? items[0];
            _armouryPick = pick.Prefab;

            // Cells and captions with their prices.
            rows.Add(delegate(float y)
            {
                _drawingRow.Placed = true;
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    // The slot's key is tied to its prefab. The factory builds a picture slot
                    // whose click only records the prefab as the pick and sets _dirty.
                    var slot = Reuse<Button>("ArmourySlot:" + item.Prefab,
                        () => MakePictureSlot("ArmourySlot_" + item.Prefab, ClanClient.IconFor(item.Prefab), () =>
                        {
                            _armouryPick = item.Prefab; _dirty = true;
                        }));
                    // Only the picked prefab's slot is styled as selected.
                    StyleBadge(slot, item.Prefab == pick.Prefab, true);
                    // The tag's image can be null when the slot had no "Fill/Icon" child. When it
                    // exists, its sprite is set again on every draw.
                    var slotIcon = slot.GetComponent<StoreSlotTag>().Icon;
                    if (slotIcon != null) slotIcon.sprite = ClanClient.IconFor(item.Prefab);
                    // Slots are square. Each is placed 30 right of its cell's left edge and 6 plus
                    // the cell's row offset below the row top.
                    UiStyle.Place(slot.GetComponent<RectTransform>(), CellX(i) + 30f, y + 6f + StoreCellY(i), StoreSlotSize, StoreSlotSize);
                }
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    // A caption starts 5 below its slot's bottom, and the price sits 36 below the
                    // caption top.
                    var capTop = y + 6f + StoreCellY(i) + StoreSlotSize + 5f;
                    Txt(capTop, CellX(i) + 2f, BadgeCell - 4f, SectionH, ClanClient.ItemName(item.Prefab), item.Prefab == pick.Prefab ? Bright : UiStyle.Parchment, 14f, TMPro.TextAlignmentOptions.Top);
                    // The price looks affordable when the player's Coins are at least the item
                    // price. For example, 40 Coins against a price of 50 is drawn dim.
                    PriceUnder(capTop + 36f, CellX(i), item.Price, "coins", ClanWars.Deeds.DeedExchange.MyCoins() >= item.Price);
                }

                // One guide card for the selected cell.
                ArmouryCard(y + 6f, pick, items, state);
            });
        }

        // The selected item's card: name, biome, price, the player's Coins and the buy button.
        private static void ArmouryCard(float y, ClanWars.Deeds.ArmouryItem pick, List<ClanWars.Deeds.ArmouryItem> items, ClanStateView state)
        {
            // The card is the Armoury's single guide card. The grid passes it the row top plus 6.
            float card = CardX;
            var plate = Art("StoreInlay", "single", Inlay, 16f);
            var plateRect = plate.rectTransform;
            // The plate is placed only 1 high here and is stretched at the end of the method, once
            // the card's full height is known.
            UiStyle.Place(plateRect, card, y, CardW, 1f);
            Picture(y + GuideGap, card + GuideGap, EmblemCell, ClanClient.IconFor(pick.Prefab), Color.white);
            // Every offered item name is handed to ReserveChoices along with the name label, not
            // only the picked one.
            var name = Txt(y + CardPad, card + 86f, CardW - 98f, 26f, ClanClient.ItemName(pick.Prefab), Bright, 18f, TMPro.TextAlignmentOptions.TopLeft, bold: true); ReserveChoices(name, items.Select(i => ClanClient.ItemName(i.Prefab)));
            // The clan age is clamped into 0..7 before it indexes Biomes. An age of 9 reads
            // Biomes[7], and a negative age reads Biomes[0]. The biome text is localised with the
            // "relic.biome." prefix.
            var biome = Txt(Below(name, 2f), card + 86f, CardW - 98f, GuidePad, I18n.LocalizationRuntime.Term(ClanWars.Deeds.DeedCatalogue.Biomes[Mathf.Clamp(pick.Age, 0, 7)].ToString(), "relic.biome."), Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, italic: true);
            // The divider goes 10 below whichever ends lower, the emblem or the biome line plus 4.
            float yy = Mathf.Max(y + GuideGap + EmblemCell, Below(biome, 4f)) + 10f;
            HRule(yy, card + 16f, CardW - 32f, RuleSoft, 1.5f);
            yy += 10f;
            // The Coin balance is read once, and that one value drives the table colour, the
            // reason line and the button state.
            int coins = ClanWars.Deeds.DeedExchange.MyCoins();

            // Two-entry price table: the item's Coin price and the spender's own Coin balance.
            Txt(yy, card + 16f, 130f, 22f, "Price", Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false, italic: true);
            Icon(yy + 2f, card + 150f, GuidePad, "coins");
            Txt(yy, card + 174f, CardW - 190f, 22f, I18n.LocalizationRuntime.Number(pick.Price), Bright, 16f, TMPro.TextAlignmentOptions.TopLeft);
            yy += 24f;
            Txt(yy, card + 16f, 130f, 22f, "Your Coins", Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false, italic: true);
            Txt(yy, card + 150f, CardW - 166f, 22f, I18n.LocalizationRuntime.Number(coins), coins >= pick.Price ? Bright : UiStyle.Rival, 15f, TMPro.TextAlignmentOptions.TopLeft);
            yy += 28f;
            // The reasons are checked in order: distance first, then funds. An empty reason is the
            // only case that enables Buy.
            string reason = !ClanWars.Deeds.WarlordWindow.Near() ? "Stand closer to the Warlord." : coins < pick.Price ? "Not enough Coins." : "";
            var hint = Txt(yy, card + 16f, CardW - 32f, 20f, reason, UiStyle.Rival, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false);
            // ReserveChoices is given both possible messages, so the hint is handled the same way
            // whichever one is shown.
            ReserveChoices(hint, new[] { "Stand closer to the Warlord.", "Not enough Coins." });
            yy = Below(hint, 4f);
            // The click buys the item captured for this card. Only a true result from BuyGear sets
            // _dirty.
            Btn(yy, card + 16f, CardW - 32f, "Buy", () => { if (ClanWars.Deeds.DeedExchange.BuyGear(pick)) _dirty = true; }, colour: UiStyle.OwnClan, enabled: reason.Length == 0);
            yy += SectionH;
            // The plate is resized to run from the card top to 6 past the button section.
            UiStyle.Place(plateRect, card, y, CardW, yy - y + 6f);
        }

        // The Workshop: building kits, paid from clan gold.
        private static void BuildWorkshop(System.Collections.Generic.List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // Only kits whose extension maps to a kit item are offered.
            var kits = ClanWars.Deeds.WarlordCatalogue.KitsFor(state.age)
                .Where(k => ClanWars.Deeds.KitItems.Kit(k.Extension) != null).ToList();
            // This collect row is added before the empty check. Waiting kits can still be
            // collected when nothing is for sale at the clan's age.
            if (state.kitsWaiting.Count > 0)
            {
                rows.Add(delegate(float y)
                {
                    _drawingRow.Placed = true; _drawingRow.Height = 36f;
                    Btn(y + 2f, 0f, PageW, "Collect kits (" + state.kitsWaiting.Count + ")",
                        () => ClanClient.Instance.Command("kit_collect"),
                        colour: UiStyle.OwnClan, enabled: ClanWars.Deeds.WarlordWindow.Near());
                });
            }

            if (kits.Count == 0) { EmptyCard(rows, "workshop", "The Workshop has nothing for your clan's age."); return; }
            // The same keep-or-fall-back rule as the Armoury applies, keyed by the kit's Key.
            var pick = kits.FirstOrDefault(k => k.Key == _workshopPick) ?? kits[0];
            _workshopPick = pick.Key;

            // Cells and captions with their prices.
            rows.Add(delegate(float y)
            {
                _drawingRow.Placed = true;
                // Every kit cell and the card share this one sprite, so unlike the Armoury no
                // per-slot icon refresh follows.
                var icon = ClanArt.LoadSprite("kits/kit.png");
                for (int i = 0; i < kits.Count; i++)
                {
                    var kit = kits[i];
                    var slot = Reuse<Button>("WorkshopSlot:" + kit.Key,
                        () => MakePictureSlot("WorkshopSlot_" + kit.Key, icon, () =>
                        {
                            _workshopPick = kit.Key; _dirty = true;
                        }));
                    StyleBadge(slot, kit.Key == pick.Key, true);
                    UiStyle.Place(slot.GetComponent<RectTransform>(), CellX(i) + 30f, y + 6f + StoreCellY(i), StoreSlotSize, StoreSlotSize);
                }
                for (int i = 0; i < kits.Count; i++)
                {
                    var kit = kits[i];
                    var capTop = y + 6f + StoreCellY(i) + StoreSlotSize + 5f;
                    // Captions use the piece's display name from PieceLabel.
                    Txt(capTop, CellX(i) + 2f, BadgeCell - 4f, SectionH, PieceLabel(kit.Extension), kit.Key == pick.Key ? Bright : UiStyle.Parchment, 14f, TMPro.TextAlignmentOptions.Top);
                    // Affordability here is checked against clan gold, not the player's Coins.
                    PriceUnder(capTop + 36f, CellX(i), kit.Price, "gold", state.gold >= kit.Price);
                }
                WorkshopCard(y + 6f, pick, kits, clan, state);
            });
        }

        /// <summary>
        /// Lays out the card the way ArmouryCard does. It differs in the station line, the clan
        /// gold balance, a rank check, and a buy that goes out as a server command.
        /// </summary>
        private static void WorkshopCard(float y, ClanWars.Deeds.WorkshopKit pick, List<ClanWars.Deeds.WorkshopKit> kits, SyncClan clan, ClanStateView state)
        {
            float card = CardX;
            var plate = Art("StoreInlay", "single", Inlay, 16f);
            var plateRect = plate.rectTransform;
            UiStyle.Place(plateRect, card, y, CardW, 1f);
            Picture(y + GuideGap, card + GuideGap, EmblemCell, ClanArt.LoadSprite("kits/kit.png"), Color.white);
            var name = Txt(y + CardPad, card + 86f, CardW - 98f, 26f, PieceLabel(pick.Extension), Bright, 18f, TMPro.TextAlignmentOptions.TopLeft, bold: true); ReserveChoices(name, kits.Select(k => PieceLabel(k.Extension)));
            // The second line names the station piece the kit belongs to.
            var station = Txt(Below(name, 2f), card + 86f, CardW - 98f, GuidePad, PieceLabel(pick.Station), Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, italic: true);
            float yy = Mathf.Max(y + GuideGap + EmblemCell, Below(station, 4f)) + 10f;
            HRule(yy, card + 16f, CardW - 32f, RuleSoft, 1.5f);
            yy += 10f;
            Txt(yy, card + 16f, 130f, 22f, "Price", Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false, italic: true);
            Icon(yy + 2f, card + 150f, GuidePad, "gold");
            Txt(yy, card + 174f, CardW - 190f, 22f, I18n.LocalizationRuntime.Number(pick.Price), Bright, 16f, TMPro.TextAlignmentOptions.TopLeft);
            yy += 24f;
            Txt(yy, card + 16f, 130f, 22f, "Clan gold", Caption, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false, italic: true);
            Txt(yy, card + 150f, CardW - 166f, 22f, I18n.LocalizationRuntime.Number(state.gold), state.gold >= pick.Price ? Bright : UiStyle.Rival, 15f, TMPro.TextAlignmentOptions.TopLeft);
            yy += 28f;
            // The reasons are checked in order: no clan or a rank below Officer, then distance,
            // then clan gold. A member who lacks rank sees the rank message even while standing
            // far away.
            string reason = clan == null || !ClanClient.Instance.MyRankAtLeast(ClanRank.Officer) ? "Only the leader and officers buy from the Workshop."
                : !ClanWars.Deeds.WarlordWindow.Near() ? "Stand closer to the Warlord." : state.gold < pick.Price ? "Not enough clan gold." : "";
            var hint = Txt(yy, card + 16f, CardW - 32f, 20f, reason, UiStyle.Rival, 13f, TMPro.TextAlignmentOptions.TopLeft, wrap: false);
            ReserveChoices(hint, new[] { "Only the leader and officers buy from the Workshop.", "Stand closer to the Warlord.", "Not enough clan gold." });
            yy = Below(hint, 4f);
            // The gold value shown is copied at draw time and sent with the command as an
            // invariant-culture string. For example, 12500 is sent as "12500" whatever the
            // player's locale.
            long shownGold = state.gold;
            // The command carries the kit key and that copied gold, not a value re-read at click
            // time.
            Btn(yy, card + 16f, CardW - 32f, "Buy", () => ClanClient.Instance.Command("workshop_buy", pick.Key, shownGold.ToString(System.Globalization.CultureInfo.InvariantCulture)), colour: UiStyle.OwnClan, enabled: reason.Length == 0);
            yy += SectionH;
            UiStyle.Place(plateRect, card, y, CardW, yy - y + 6f);
        }

        // Every kind the Warlord buys, with the carried stacks of it.
        private static void BuildSell(System.Collections.Generic.List<Action<float>> rows, SyncClan clan, ClanStateView state)
        {
            // The carried valuables and the kinds the Warlord buys come from DeedExchange. Each
            // wanted entry supplies a prefab key and a template item.
            var valuables = ClanWars.Deeds.DeedExchange.Valuables();
            var wanted = ClanWars.Deeds.DeedExchange.Buys();
            // An empty card is added only when both lists are empty.
            if (wanted.Count == 0 && valuables.Count == 0) { EmptyCard(rows, "sell", "You carry nothing the Warlord buys."); return; }

            foreach (var kind in wanted)
            {
                var prefab = kind.Key;
                // One row per carried stack. A kind with no carried stack still
                // gets one row, shown as missing.
                var matching = valuables.Where(v => Util.Items.PrefabNameOf(v) == prefab).ToList();
                // A null placeholder gives a kind that is not carried exactly one row.
                if (matching.Count == 0) matching.Add(null);
                foreach (var item in matching)
                {
                    // A carried stack supplies its own shared data. The placeholder falls back to
                    // the kind's template.
                    var itemShared = item != null ? item.m_shared : kind.Value.m_shared;

                    rows.Add(delegate(float y)
                    {
                        _drawingRow.Placed = true;
                        _drawingRow.Height = MsgH;
                        Inlaid(0f, PageW, CardPart.Single);
                        // The soft rule is drawn from 16 to 776.
                        FootRule(16f, 776f, RuleSoft);

                        // A faded icon when not carried; the real icon and the
                        // stack's value when carried.
                        bool have = item != null;
                        // The first icon is shown, or none if the item has no icons.
                        var icon = itemShared.m_icons != null && itemShared.m_icons.Length != 0 ? itemShared.m_icons[0] : null;
                        Picture(y + 6f, 8f, 28f, icon, have ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                        // The raw item name is shown when no localisation instance exists.
                        var displayName = Localization.instance != null ? Localization.instance.Localize(itemShared.m_name) : itemShared.m_name;
                        // The " × N" suffix appears only for a carried stack of more than one.
                        Txt(y + 9f, 48f, 388f, 22f, displayName + (have && item.m_stack > 1 ? " × " + item.m_stack : ""),
                            have ? Bright : UiStyle.Dim);
                        // A carried stack is worth its unit value times the stack size. A missing
                        // kind shows the unit value. For example, a unit value of 20 with a stack
                        // of 5 shows 100.
                        int value = have ? itemShared.m_value * item.m_stack : itemShared.m_value;
                        Icon(y + 11f, 508f, 16f, "coins", have ? Bright : Faint);
                        Txt(y + 9f, 528f, 120f, 22f, I18n.LocalizationRuntime.Number(value), have ? UiStyle.Parchment : UiStyle.Dim);
                        // The click checks again that the stack exists before selling, and only a
                        // successful Sell sets _dirty.
                        Btn(y + 5f, 696f, 104f, "Sell", () => { if (have && ClanWars.Deeds.DeedExchange.Sell(item)) _dirty = true; },
                            colour: UiStyle.OwnClan, enabled: have && ClanWars.Deeds.WarlordWindow.Near());
                    });
                }
            }
        }

        /// <summary>
        /// Builds a slot under _content with no count and no selection. It tags the slot with the
        /// Image at "Fill/Icon", or null if that path is absent.
        /// </summary>
        private static Button MakePictureSlot(string name, Sprite icon, System.Action pick)
        {
            var slot = UiStyle.MakeSlot(name, _content, icon, 0, false, pick);
            slot.gameObject.AddComponent<StoreSlotTag>().Icon = slot.transform.Find("Fill/Icon")?.GetComponent<Image>();
            return slot;
        }
        /// <summary>
        /// Centres an icon followed by the number under a cell, dimming both when the price is not
        /// affordable.
        /// </summary>
        private static void PriceUnder(float y, float cellX, long price, string icon, bool afford)
        {
            // The number is first drawn centred across the cell, so its text width can be
            // measured.
            var text = Txt(y, cellX + 2f, BadgeCell - 4f, GuidePad, I18n.LocalizationRuntime.Number(price), afford ? Bright : UiStyle.Dim, 13f, TMPro.TextAlignmentOptions.Top);
            // The icon plus text block is centred in the cell. For example, with a cell 120 wide,
            // text 30 wide and a pad of 20, start is cellX + 35, and the text begins at cellX +
            // 55.
            float width = WidthOf(text); float start = cellX + (BadgeCell - width - GuidePad) / 2f;
            Icon(y + 1f, start, CardPad, icon, afford ? Bright : Caption);
            UiStyle.Place(text.rectTransform, start + GuidePad, y, width + 4f, GuidePad);
            // Once the text has been moved beside the icon, it is switched to left alignment.
            text.alignment = TMPro.TextAlignmentOptions.TopLeft;
        }

        // The piece's own name, not its prefab identity.
        private static string PieceLabel(string prefab)
        {
            // Falls back to the prefab name when there is no scene, no such prefab, no Piece
            // component, an empty piece name, or a localisation call that throws.
            var prefabAsset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var piece = prefabAsset != null ? prefabAsset.GetComponent<Piece>() : null;
            if (piece == null || string.IsNullOrEmpty(piece.m_name)) return prefab;
            try { return Localization.instance.Localize(piece.m_name); } catch { return prefab; }
        }

        private static int _battleRevealRow = -1;
        static readonly List<ItemStack> _battleDraftItems = new List<ItemStack>();
        /// <summary>
        /// LogTabNames holds five entries.
        /// </summary>
        static readonly string[] LogTabNames = { "Trade Log", "Raid Log", "Battle Log", "Boss History", "Season Log" };
        /// <summary>
        /// RuleTabNames and RuleHeadings both hold twelve entries in matching order.
        /// </summary>
        static readonly string[] RuleTabNames = { "Clans", "Combat", "Territory", "Raids", "Ravens", "Trade", "Relics", "Battles", "Renown", "Store", "Deeds", "Characters" };
        static readonly string[] RuleHeadings = { "Clan Rules", "Combat Rules", "Territory Rules", "Raid Rules", "Scout Raven Rules", "Trade Rules", "Odin-Sent Relic Rules", "Battle Rules", "Renown Rules", "Clan Store Rules", "Deed Rules", "Character Rules" };

        static readonly List<RetainedRow> _retainedRows = new List<RetainedRow>();
        static readonly Dictionary<Tab, Button> _tabButtons = new Dictionary<Tab, Button>();
        static readonly List<float> _bodyEnds = new List<float>();

        static Tab _tab = Tab.Roster;
        static LogTab _logTab = LogTab.Trade;
        static BattleTab _battleTab = BattleTab.Duels;
        static RuleTab _ruleTab = RuleTab.Clans;
        /// <summary>
        /// The window starts out dirty.
        /// </summary>
        static bool _dirty = true;
        static string _createTag = "", _createName = "";
        static readonly List<TMPro.TMP_InputField> _inputs = new List<TMPro.TMP_InputField>();
        /// <summary>
        /// Trade slot indices run 0..4, so -1 matches no slot.
        /// </summary>
        static int _refocusSlot = -1;
        static string _inviteName = "";
        static string _battleSearch = "", _battleFilter = "";
        static int _rosterWanted = 1;

        static readonly System.Collections.Generic.HashSet<long> _picked = new System.Collections.Generic.HashSet<long>();
        static readonly string[] RelicTabNames = { "Active Relics", "Boss Progression" };
        static RelicTab _relicTab = RelicTab.Active;

        static readonly Color MilitaryColour = UiStyle.Rival;
        static readonly Color EconomicColour = UiStyle.Allied;
        static readonly Color Unearned = new Color(0.43f, 0.47f, 0.49f, 0.8f);

        static string _wardName = "", _outpostName = "";
        static readonly System.Collections.Generic.HashSet<string> FoldedSections = new System.Collections.Generic.HashSet<string>();
        static string _discordUser = "", _discordCode = "";
        static readonly string[] HallViewNames = { "Milestones", "Leaderboard", "Clan Leaderboard" };
        static HallView _hallView = HallView.Ladder;

        /// <summary>
        /// Bright is internal and is the highlight colour used throughout these pages.
        /// </summary>
        internal static readonly Color Bright = new Color32(242, 210, 122, 255);
        static readonly Color Rule = new Color32(224, 184, 85, 230);
        static readonly Color RuleSoft = new Color32(224, 184, 85, 120);
        static readonly Color Caption = new Color32(185, 166, 130, 255);
        static readonly Color Inlay = new Color(0f, 0f, 0f, 0.24f);
        static readonly Color Shade = new Color(0f, 0f, 0f, 0.14f);
        static readonly Color Faint = new Color32(242, 210, 122, 112);
        static readonly Color RaidOnUs = new Color32(255, 96, 96, 255);
        static readonly Color RaidByUs = new Color32(255, 176, 0, 255);

        static StorePage _storePage = StorePage.Upgrades;

        static WarlordPage _warlordPage = WarlordPage.Deeds;
        /// <summary>
        /// The four Warlord page names run in the order Deeds, Armoury, Workshop, Sell.
        /// </summary>
        static readonly string[] WarlordPageNames = { "Deeds", "Armoury", "Workshop", "Sell" };

        /// <summary>
        /// Looks up the store entry by key, prices it at the given step, and formats the number.
        /// </summary>
        internal static string PriceText(string key, int step = 1) { return I18n.LocalizationRuntime.Number(Store.StoreConfig.Price(Store.StoreCatalog.ByKey(key), step)); }

        sealed class RowControl { internal string Key, Source; internal bool Literal; internal Component Value; }

        /// <summary>
        /// Placed and Height have the same names as the fields the row delegates above set on
        /// _drawingRow.
        /// </summary>
        sealed class RetainedRow
        {
            internal RectTransform Root;
            internal int Cursor;
            internal bool Placed;
            internal float Height;
            internal readonly List<RowControl> Controls = new List<RowControl>();
        }

        /// <summary>
        /// Draws one row of five trade slots, so slots must hold at least five entries. Send tells
        /// the outgoing row from the other one.
        /// </summary>
        sealed class TradeSlotRow
        {
            public ItemStack[] slots;
            public bool enabled;
            public bool send;

            internal void Draw(float y)
            {
                for (int s = 0; s < 5; s++)
                {
                    var cell = new TradeSlotCell();
                    cell.row = this;
                    cell.index = s;
                    cell.slot = slots[s];
                    // A cell shows as picking only on an enabled row whose slot index and side
                    // both match the composer's current pick.
                    cell.picking = enabled && TradeComposer.PickingSlot == cell.index && TradeComposer.PickingSend == send;
                    cell.icon = cell.slot != null ? ClanClient.IconFor(cell.slot.prefab) : null;
                    // The key folds in the prefab, amount, picking state, enabled flag and side,
                    // so cells that differ in any of these get different keys.
                    var b = Reuse<Button>("Slot" + cell.index + ":" + (cell.slot != null ? cell.slot.prefab + ":" + cell.slot.amount : "") + ":" + cell.picking + ":" + enabled + ":" + send, cell.Make);
                    // Keep the caret through a rebuild, the same way the name
                    // fields keep theirs.
                    if (cell.index == ClanUI._refocusSlot && send == ClanUI._refocusSend) ClanUI._padFocus = b;
                    // A disabled row keeps its buttons but makes them non-interactable and fades
                    // them to 55% alpha through a CanvasGroup.
                    b.interactable = enabled;
                    if (!enabled)
                    {
                        var grey = b.GetComponent<CanvasGroup>() ?? b.gameObject.AddComponent<CanvasGroup>();
                        grey.alpha = 0.55f;
                    }
                    // Cells are 62 apart, starting at GuideGap, and sit 1 below the row top.
                    UiStyle.Place(b.GetComponent<RectTransform>(), ClanUI.GuideGap + s * 62f, y + 1f, ClanUI.CellSize, ClanUI.CellSize);
                }
            }
        }

        /// <summary>
        /// Holds one cell's values for a single draw. Make is the factory passed to Reuse.
        /// </summary>
        sealed class TradeSlotCell
        {
            public int index;
            public Sprite icon;
            public ItemStack slot;
            public bool picking;
            public TradeSlotRow row;
            public System.Action onClick;

            internal Button Make()
            {
                var name = "Slot" + index;
                var parent = ClanUI._content;
                var sprite = icon;
                var amount = slot != null ? slot.amount : 0;
                var selected = picking;
                System.Action click;

                // A disabled row builds its slot with no click handler.
                if (row.enabled)
                {
                    click = onClick;
                    // The handler is created once per cell object. Clicking the cell that is
                    // already picking closes the popup; clicking any other cell makes it the
                    // composer's pick. Either way _dirty is set.
                    if (click == null) click = onClick = () =>
                    {
                        if (picking) ClanUI.ClosePopup();
                        else { TradeComposer.PickingSlot = index; TradeComposer.PickingSend = row.send; }
                        ClanUI._dirty = true;
                    };
                }
                else
                    click = null;
                return UiStyle.MakeSlot(name, parent, sprite, amount, selected, click);
            }
        }

        sealed partial class TradeSlotPick
        {
            public ItemStack slot;
            public int index;
            public TradeSlotRow row;
            public System.Action onClick;
        }

        /// <summary>
        /// The string constructor takes its caption as given. The int constructor asks CountCaption
        /// for a caption that fits the number and marks it localised.
        /// </summary>
        struct Counter
        {
            public readonly string Value, Caption;
            public readonly bool LocalizedCaption;
            public Counter(string value, string caption) { Value = value; Caption = caption; LocalizedCaption = false; }
            // A headline count that is also a plural resolves its caption from the number.
            public Counter(int value, string captionKey) { Value = value.ToString(); Caption = I18n.LocalizationRuntime.CountCaption(value, captionKey); LocalizedCaption = true; }
        }
        /// <summary>
        /// Holds a column heading with its x position and width.
        /// </summary>
        struct Col
        {
            public readonly string Head; public readonly float X, W;
            public Col(string head, float x, float w) { Head = head; X = x; W = w; }
        }
        // Drag anywhere on the page to scroll it: the delta between the previous
        // and the current pointer position, converted into content space.
        internal sealed class ScrollGrip : MonoBehaviour, IBeginDragHandler, IDragHandler
        {
            /// <summary>
            /// A drag starting anywhere on the grip calls BeginScrollDrag.
            /// </summary>
            public void OnBeginDrag(PointerEventData eventData) { BeginScrollDrag(); }

            public void OnDrag(PointerEventData eventData)
            {
                // Without content, drags are ignored.
                if (_content == null) return;
                Vector2 before, now;
                // Both the previous point (position minus delta) and the current point are
                // converted into content space, and nothing scrolls unless both conversions
                // succeed.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, eventData.position - eventData.delta, eventData.pressEventCamera, out before) &&
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, eventData.position, eventData.pressEventCamera, out now))
                {
                    // The scroll amount is previous y minus current y. For example, a pointer
                    // moving from local y 50 to 80 calls DragScroll(-30).
                    DragScroll(before.y - now.y);
                }
            }
        }

        /// <summary>
        /// Holds one stack offered for a wager. The minimum defaults to 1 and the initial amount to
        /// -1.
        /// </summary>
        sealed class WagerInventorySlot
        {
            internal ItemStack Stack; internal Sprite Icon; internal int Maximum; internal int Minimum = 1; internal int Initial = -1;
            internal string ActionText; internal bool Selected; internal Action<int> Activate;
        }
    }
}
