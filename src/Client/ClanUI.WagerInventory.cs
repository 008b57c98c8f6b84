/*
 * Draws three parts of the clan panel: the Quartermaster store card, the battle-table wager chest
 * with its amount popup, and the entry and page switching of the Warlord window. Build methods lay
 * out widgets top-down, or add per-row delegates that are drawn later; they share static fields
 * such as _dirty, which asks for a redraw, and _scroll. A wager flows from BuildWagerInventory
 * through WagerBalance, which turns stacks into slots, to WagerInventoryGrid, whose buttons open
 * OpenWagerQuantity; its confirm runs the slot's Activate, which calls WagerTransfers.Withdraw.
 * Only one amount popup exists at a time, tracked by _wagerQuantityRoot until CloseWagerQuantity
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client;

public static partial class ClanUI
{
	/// <summary>
	/// Builds the card for the picked item at height y, tracking the running bottom edge in top.
	/// items must hold at least one entry, because Max on an empty sequence throws. The name, kind,
	/// gives and reason fields are each also handed the value for every item in the list, not only
	/// the picked one.
	/// </summary>
	private static void StoreCard(float y, StoreItem pick, List<StoreItem> items, SyncClan clan, ClanStateView state)
	{
		ClanClient instance = ClanClient.Instance;
		float left = CardX;
		RectTransform inlay = Art("StoreInlay", "single", Inlay, 16f).rectTransform;
		// The inlay is placed with a height of 1 here and resized at the end of the method, once
		// the final top is known.
		UiStyle.Place(inlay, left, y, CardW, 1f);
		Picture(y + 12f, left + 12f, 64f, StoreIcon(pick, SoldOut(pick, clan, state)), Color.white);
		TMP_Text nameText = Txt(y + 14f, left + 86f, 210f, 26f, pick.Name, Bright, 18f, TextAlignmentOptions.TopLeft, true, false, false);
		ReserveChoices(nameText, items.Select((StoreItem i) => i.Name));
		TMP_Text kindText = Txt(Below(nameText, 2f), left + 86f, 210f, 18f, KindOf(pick), Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
		ReserveChoices(kindText, items.Select(KindOf));
		// Content restarts below whichever is lower: the bottom of the 64-pixel icon (y + 76) or
		// Below(kindText, 4f). Ten pixels of gap are then added.
		float top = Mathf.Max(y + 12f + 64f, Below(kindText, 4f)) + 10f;
		HRule(top, left + 16f, 276f, RuleSoft, 1.5f);
		top += 10f;
		TMP_Text givesText = Txt(top, left + 16f, 276f, 22f, GivesOf(pick, clan), UiStyle.Parchment, 15f, TextAlignmentOptions.TopLeft, false, pick.IsTrinket, false);
		ReserveChoices(givesText, items.Select((StoreItem i) => GivesOf(i, clan)));
		top = Below(givesText, 4f) + 6f;
		// Every card gets as many figure rows as the item with the most figures. Shorter lists are
		// padded with blank key/value pairs, so the price row sits at the same height on all
		// cards.
		int figureRows = items.Max((StoreItem i) => Figures(i, clan, state).Count);
		List<KeyValuePair<string, string>> figures = Figures(pick, clan, state);
		for (int j = 0; j < figureRows; j++)
		{
			KeyValuePair<string, string> figure = (j < figures.Count) ? figures[j] : new KeyValuePair<string, string>("", "");
			Txt(top, left + 16f, 130f, 20f, figure.Key, Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
			Txt(top, left + 150f, 142f, 20f, figure.Value, Bright, 15f, TextAlignmentOptions.TopLeft, false, true, false);
			top += 22f;
		}
		HRule(top + 2f, left + 16f, 276f, RuleSoft, 1.5f);
		top += 12f;
		bool collectMode = _storePage == StorePage.Collect;
		// Buying needs a clan and a rank of Officer or higher; without a clan, the rank is never
		// checked.
		bool buyer = clan != null && instance.MyRankAtLeast(ClanRank.Officer);
		int owned = StoreWindow.Owned(pick, clan, state);
		// Only upgrades can be done. Trinkets can be bought again and again, so owned never marks
		// them finished.
		bool done = !collectMode && !pick.IsTrinket && owned >= pick.Steps;
		// Trinkets are always priced as step 1. Upgrades are priced at the next step: with owned
		// 2, Price(pick, 3) is asked. A finished upgrade, or the collect page, shows a price of 0.
		long price = ((done || collectMode) ? 0 : StoreConfig.Price(pick, pick.IsTrinket ? 1 : (owned + 1)));
		Txt(top, left + 16f, 130f, 22f, collectMode ? "Waiting" : "Price", Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
		if (collectMode)
		{
			// Counts the waiting trinkets whose key matches this item, for example "× 2".
			Txt(top, left + 150f, 142f, 22f, "× " + state.trinketsWaiting.Count((string s) => s == pick.Key), Bright, 16f, TextAlignmentOptions.TopLeft, false, true, false);
		}
		else if (done)
		{
			Txt(top, left + 150f, 142f, 22f, "<color=#7CFC00>OWNED</color>", Bright, 16f, TextAlignmentOptions.TopLeft, false, false, false);
		}
		else
		{
			Icon(top + 2f, left + 150f, 18f, "hacksilver");
			Txt(top, left + 174f, 118f, 22f, ClanWars.I18n.LocalizationRuntime.Number(price), Bright, 16f, TextAlignmentOptions.TopLeft, false, true, false);
		}
		top += 26f;
		// The recipient picker appears only on the trinkets page. Its arrows work only for a buyer
		// in a clan with more than one member, and each turn sets _dirty so the card is drawn
		// again with the new name.
		if (_storePage == StorePage.Trinkets)
		{
			SyncMember member = StoreWindow.Recipient(clan);
			bool canSwitch = buyer && clan != null && clan.members.Count > 1;
			Txt(top + 4f, left + 16f, 44f, 22f, "For", Caption, 13f, TextAlignmentOptions.TopLeft, false, false, true);
			Btn(top, left + 62f, 30f, "<", delegate
			{
				StoreWindow.TurnRecipient(clan, -1);
				_dirty = true;
			}, null, canSwitch, true);
			Txt(top + 3f, left + 96f, 160f, 22f, (member != null) ? Names.Caps(member.name) : "-", Bright, 15f, TextAlignmentOptions.Top, false, true, false);
			Btn(top, left + CardW - 46f, 30f, ">", delegate
			{
				StoreWindow.TurnRecipient(clan, 1);
				_dirty = true;
			}, null, canSwitch, true);
			top += 32f;
		}
		// An empty string means nothing blocks the action. The collect page checks only distance
		// to the Quartermaster.
		string text = (collectMode ? (StoreWindow.Near() ? "" : "Stand closer to the Quartermaster.") : WhyNot(pick, clan, state, buyer, done, price));
		TMP_Text reasonText = Txt(top, left + 16f, 276f, 20f, text, UiStyle.Rival, 13f, TextAlignmentOptions.TopLeft, false, false, false);
		ReserveChoices(reasonText, collectMode ? new string[1] { "Stand closer to the Quartermaster." } : WhyNotChoices(items));
		top = Below(reasonText, 4f);
		// The button works only with no blocking reason and no finished upgrade. Buying also needs
		// StoreConfig.On; collecting does not.
		bool enabled = text.Length == 0 && !done && (collectMode || StoreConfig.On);
		string label = (collectMode ? "Collect" : (done ? "Owned" : "Buy"));
		Action onPress;
		// A purchase asks first, on the button itself; collecting does not.
		string ask = null;
		if (collectMode)
		{
			onPress = StoreWindow.Collect;
		}
		else if (pick.IsTrinket)
		{
			// The recipient id is captured when the card is drawn, falling back to 0 when there is
			// none. A later turn of the picker takes effect through the redraw that _dirty
			// requests.
			long forId = StoreWindow.Recipient(clan)?.playerId ?? 0;
			// The balance is captured when the button is drawn and travels with the purchase; the
			// server refuses it when the balance has changed since, so a confirm raised against an
			// older balance buys nothing.
			long seen = state.hacksilver;
			onPress = delegate
			{
				StoreWindow.BuyTrinket(pick, forId, seen);
			};
			ask = "Buy for " + Names.Caps(StoreWindow.Recipient(clan)?.name ?? "-") + "?";
		}
		else
		{
			onPress = delegate
			{
				// owned is the count captured when the card was drawn, and it is what gets sent
				// with the upgrade purchase.
				StoreWindow.BuyUpgrade(pick, owned);
			};
			ask = "Confirm purchase?";
		}
		if (ask == null) Btn(top, left + 16f, 276f, label, onPress, UiStyle.OwnClan, enabled, false);
		else ConfirmBtn(top, left + 16f, 276f, "store_buy:" + pick.Key, label, ask, onPress, UiStyle.OwnClan, enabled);
		top += 34f;
		// Final height covers everything drawn down to the button, plus 6 pixels of margin.
		UiStyle.Place(inlay, left, y, CardW, top - y + 6f);
	}

	/// <summary>
	/// The trinket test comes first. Any kind other than Unlock counts as an upgrade.
	/// </summary>
	private static string KindOf(StoreItem item)
	{
		if (item.IsTrinket)
		{
			return "Trinket";
		}
		if (item.Kind != StoreKind.Unlock)
		{
			return "Clan upgrade";
		}
		return "Clan unlock";
	}

	/// <summary>
	/// A trinket shows its rendered effect text with a closing period. Anything else shows the
	/// ChangesNothing message when there is one, and otherwise the upgrade detail for this clan.
	/// </summary>
	private static string GivesOf(StoreItem item, SyncClan clan)
	{
		if (item.IsTrinket)
		{
			return $"{ClanWars.I18n.LocalizationRuntime.Render(StoreConfig.EffectText(item))}.";
		}
		return StoreWindow.ChangesNothing(item) ?? StoreWindow.UpgradeDetail(item, clan);
	}

	/// <summary>
	/// Checks run in a fixed order and the first that fails is shown: no clan, not a buyer, an
	/// upgrade that changes nothing, too far away, then too little money. With 400 Hacksilver and a
	/// price of 500, "Not enough Hacksilver." is returned. Trinkets skip the changes-nothing test.
	/// </summary>
	private static string WhyNot(StoreItem item, SyncClan clan, ClanStateView state, bool buyer, bool done, long price)
	{
		if (done)
		{
			return "";
		}
		if (clan == null)
		{
			return "Join a clan to trade with the Quartermaster.";
		}
		if (!buyer)
		{
			return "Only the leader and officers buy from the Quartermaster.";
		}
		if (!item.IsTrinket && StoreWindow.ChangesNothing(item) != null)
		{
			return StoreWindow.ChangesNothing(item);
		}
		if (!StoreWindow.Near())
		{
			return "Stand closer to the Quartermaster.";
		}
		if (state.hacksilver < price)
		{
			return "Not enough Hacksilver.";
		}
		return "";
	}

	/// <summary>
	/// Gives every string WhyNot can return besides the empty one: the four fixed messages, plus
	/// each item's non-null ChangesNothing text.
	/// </summary>
	private static IEnumerable<string> WhyNotChoices(List<StoreItem> items)
	{
		return new string[] { "Join a clan to trade with the Quartermaster.", "Only the leader and officers buy from the Quartermaster.", "Stand closer to the Quartermaster.", "Not enough Hacksilver." }.Concat(from s in items.Select((StoreItem i) => StoreWindow.ChangesNothing(i))
			where s != null
			select s);
	}

	/// <summary>
	/// Returns label/value pairs for the picked upgrade. The list is empty for trinkets or when
	/// there is no clan. Keys not named in the switch get only the Bought row, if they have more
	/// than one step.
	/// </summary>
	private static List<KeyValuePair<string, string>> Figures(StoreItem item, SyncClan clan, ClanStateView state)
	{
		List<KeyValuePair<string, string>> list = [];
		if (clan == null || item.IsTrinket)
		{
			return list;
		}
		SyncConfig rules = ClanClient.Instance.Rules;
		int owned = StoreWindow.Owned(item, clan, state);
		bool more = owned < item.Steps;
		// While steps remain, the value shows as "now → next"; once the item is finished, only now
		// is shown. For example, 3 raven slots with a step left gives "3 → 4".
		string Change(int now, int step)
		{
			if (!more)
			{
				return now.ToString();
			}
			return now + " → " + (now + step);
		}
		switch (item.Key)
		{
		case "fourth_raven":
			list.Add(new KeyValuePair<string, string>("Scout Ravens", Change(state.ravenSlots, 1)));
			break;
		case "trade_post":
			list.Add(new KeyValuePair<string, string>("Trade posts", Change(state.maxTradePosts, 1)));
			break;
		case "bigger_camps":
			if (rules.outpostPieceLimit > 0)
			{
				ClanClient instance = ClanClient.Instance;
				int current = instance.OutpostPieceLimit(clan.id);
				// The next limit is the base limit plus (storeCamps + 1) times CampStep, passed
				// through PeacefulCap with a flag that is true when the clan is not warbound. If
				// the cap leaves it equal to the current limit, only the current value is shown.
				int next = SyncConfig.PeacefulCap(rules.outpostPieceLimit + (clan.storeCamps + 1) * StoreConfig.CampStep, rules.peacefulOutpostPieceLimit, !instance.IsClanWarbound(clan.id));
				list.Add(new KeyValuePair<string, string>("Camp pieces", (more && next != current) ? $"{current} → {next}" : current.ToString()));
			}
			break;
		case "ward_store":
			// Five feather slots per level: storeWardStore 1 gives "10 → 15" while more steps
			// remain.
			list.Add(new KeyValuePair<string, string>("Feather slots", Change(5 * (1 + clan.storeWardStore), 5)));
			break;
		case "member_slot":
			if (rules.maxClanSize > 0)
			{
				list.Add(new KeyValuePair<string, string>("Members", Change(rules.maxClanSize + clan.storeMembers, 1)));
			}
			break;
		case "banners":
			list.Add(new KeyValuePair<string, string>("Banners", ClanWars.I18n.LocalizationRuntime.Render(more ? "Locked" : "Unlocked")));
			break;
		}
		if (item.Steps > 1)
		{
			// owned is capped at Steps for display, so 4 owned of 3 steps reads "3 / 3".
			list.Add(new KeyValuePair<string, string>("Bought", Mathf.Min(owned, item.Steps) + " / " + item.Steps));
		}
		return list;
	}

	private static Button MakeStoreSlot(StoreItem item)
	{
		string key = item.Key;
		// key is copied into a local so the click handler picks this slot's item.
		Button button = UiStyle.MakeSlot("StoreSlot_" + key, _content, StoreIcon(item, false), 0, false, delegate
		{
			PickStoreItem(key);
		});
		// The tag holds the slot's Fill/Icon image, or null when that child or component is
		// absent.
		button.gameObject.AddComponent<StoreSlotTag>().Icon = button.transform.Find("Fill/Icon")?.GetComponent<Image>();
		return button;
	}

	private static void PickStoreItem(string key)
	{
		// Empty keys and the item already picked are ignored, so a redraw is requested only on a
		// real change.
		if (!string.IsNullOrEmpty(key) && !(key == _storePick))
		{
			_storePick = key;
			_dirty = true;
		}
	}

	/// <summary>
	/// Asks for a redraw only while the battle-table view is up.
	/// </summary>
	internal static void InvalidateWagers()
	{
		if (BattleTableView)
		{
			_dirty = true;
		}
	}

	private static void CloseWagerInventory()
	{
		_wagerInventoryOpen = false;
		_scroll = 0;
		_dirty = true;
	}

	public static void OpenWagerInventory(GameObject table)
	{
		// Opens only for the table the panel is showing. It sends the wager_sync and ui_refresh
		// commands and resets the scroll.
		if (BattleTableView && !(table != _battleTable))
		{
			_wagerInventoryOpen = true;
			_scroll = 0;
			ClanClient.Instance.Command("wager_sync");
			ClanClient.Instance.Command("ui_refresh");
			_dirty = true;
		}
	}

	private static string WagerText(string key)
	{
		return ClanWars.I18n.LocalizationRuntime.SourceText("ui.wager." + key);
	}

	private static void BuildWagerInventory(List<Action<float>> rows, ClanStateView state)
	{
		PageHead(rows, "chest", FlowText("claims"));
		rows.Add(delegate(float y)
		{
			Btn(y, 0f, 220f, WagerText("back"), CloseWagerInventory);
			Btn(y, 658f, 150f, FlowText("cancel"), Hide);
		});
		// Out of reach, not allowed to arrange, or without a clan id, the page keeps only its
		// header and buttons and shows an empty card.
		if (!BattleTable.WithinReach(_battleTable, Player.m_localPlayer) || !BattleTable.MayArrange(_battleTable) || string.IsNullOrEmpty(state.clanId))
		{
			EmptyCard(rows, "chest", WagerText("approach"));
			return;
		}
		rows.Add(delegate(float y)
		{
			// Shows the pending-saving note while transfers are not ready, and an empty label once
			// they are.
			Label(y, 0f, 700f, WagerTransfers.Ready ? "" : WagerText("pending_saving"), UiStyle.Dim);
		});
		Section(rows, "chest", FlowText("stored_wager"), null, null, null, null, true, 150f, true);
		// Row 0 is the stored wager and row 1 the winnings. The row number travels into every
		// Withdraw call made from that section.
		WagerBalance(rows, state.tableChest, 0);
		Section(rows, "chest", WagerText("chest_winnings"), null, null, null, null, true, 150f, true);
		WagerBalance(rows, state.tableWinnings, 1);
	}

	/// <summary>
	/// Each stack is cloned, so the list entries are not edited here. index is copied per pass, so
	/// each Activate keeps its own position.
	/// </summary>
	private static void WagerBalance(List<Action<float>> rows, List<ItemStack> items, int row)
	{
		List<WagerInventorySlot> slots = [];
		for (int i = 0; i < items.Count; i++)
		{
			int index = i;
			ItemStack stack = items[i].Clone();
			ItemDrop.ItemData itemData = ClanWars.Server.PostInventory.RestoreEscrowItem(stack);
			// A stack that carries no item data but restores to an item gets data captured from
			// that item.
			if (stack.itemData == null && itemData != null)
			{
				stack.itemData = ClanWars.Server.PostInventory.CaptureEscrowItem(itemData);
			}
			// Maximum is the smaller of the stack amount and the item's max stack size: 250 with a
			// max stack of 100 allows 100. It is 0 when the restore fails.
			slots.Add(new WagerInventorySlot
			{
				Stack = stack,
				Icon = WagerItemIcon(itemData, stack.prefab),
				Maximum = ((itemData != null) ? Math.Min(stack.amount, itemData.m_shared.m_maxStackSize) : 0),
				Activate = delegate(int amount)
				{
					// Activate restores a fresh clone again and withdraws only if that succeeds,
					// with the chosen amount set on it.
					ItemStack itemStack = stack.Clone();
					if (ClanWars.Server.PostInventory.RestoreEscrowItem(itemStack) != null)
					{
						itemStack.amount = amount;
						WagerTransfers.Withdraw(row, index, itemStack);
					}
				}
			});
		}
		WagerInventoryGrid(rows, slots, "withdraw:" + row);
	}

	private static Sprite WagerItemIcon(ItemDrop.ItemData item, string prefab)
	{
		Sprite[] icons = item?.m_shared?.m_icons;
		// The variant icon is used only when the variant index is inside the icon array and that
		// entry is not null; otherwise the prefab's icon is used.
		if (icons != null && item.m_variant >= 0 && item.m_variant < icons.Length && icons[item.m_variant] != null)
		{
			return icons[item.m_variant];
		}
		return ClanClient.IconFor(prefab);
	}

	private static void WagerInventoryGrid(List<Action<float>> rows, List<WagerInventorySlot> slots, string section)
	{
		if (slots.Count == 0)
		{
			rows.Add(delegate(float y)
			{
				Label(y, 0f, 700f, WagerText("empty"), UiStyle.Dim);
			});
			return;
		}
		// One drawn row per WagerAcross slots. With 14 slots and a WagerAcross of 6, rows start at
		// 0, 6 and 12, and the last row holds two.
		for (int start = 0; start < slots.Count; start += WagerAcross)
		{
			int from = start;
			rows.Add(delegate(float y)
			{
				_drawingRow.Placed = true;
				_drawingRow.Height = 58f;
				for (int i = from; i < Math.Min(from + WagerAcross, slots.Count); i++)
				{
					WagerInventorySlot entry = slots[i];
					// The key includes the section, position, prefab, amount, selection and icon
					// id, so a change in any of them gives a different key for Reuse.
					string key = "WagerInventory:" + section + ":" + i + ":" + entry.Stack.prefab + ":" + entry.Stack.amount + ":" + entry.Selected + ":" + ((entry.Icon != null) ? entry.Icon.GetInstanceID() : 0);
					Button button = Reuse(key, () => UiStyle.MakeSlot("WagerItem", _content, entry.Icon, entry.Stack.amount, entry.Selected));
					Transform plus = button.transform.Find("Fill/Plus");
					if (plus != null)
					{
						plus.gameObject.SetActive(value: false);
					}
					// A slot can be pressed only while transfers are ready, the stack has item
					// data and its range is not empty.
					button.interactable = WagerTransfers.Ready && entry.Stack.itemData != null && entry.Maximum >= entry.Minimum;
					// Old listeners are removed so a reused button ends up with exactly one click
					// handler.
					button.onClick.RemoveAllListeners();
					button.onClick.AddListener(delegate
					{
						// The same checks are repeated at press time, since readiness can change
						// after the row was drawn.
						if (WagerTransfers.Ready && entry.Stack.itemData != null)
						{
							OpenWagerQuantity(entry, button);
						}
					});
					UiStyle.Place(button.GetComponent<RectTransform>(), (float)(i - from) * 58f, y + 2f, 52f, 52f);
				}
			});
		}
	}

	/// <summary>
	/// Arranging needs the table view with either the wager inventory open or a battle flow that is
	/// not submitting, ready transfers, a living local player within reach, and permission to
	/// arrange at the table.
	/// </summary>
	private static bool WagerQuantityAllowed()
	{
		if (BattleTableView && (_wagerInventoryOpen || (_battleFlowActive && !_battleSubmitting)) && WagerTransfers.Ready && (Player.m_localPlayer != null) && !Player.m_localPlayer.IsDead() && BattleTable.WithinReach(_battleTable, Player.m_localPlayer))
		{
			return BattleTable.MayArrange(_battleTable);
		}
		return false;
	}

	private static void OpenWagerQuantity(WagerInventorySlot entry, Selectable origin)
	{
		// Nothing opens while a popup already exists, while arranging is not allowed, or when the
		// slot's range is empty.
		if (!_wagerQuantityRoot && WagerQuantityAllowed() && !(entry.Maximum < entry.Minimum))
		{
			_wagerQuantityReturn = origin;
			// A 65% black shade stretched over the whole root catches raycasts, so the panel
			// underneath cannot be clicked while the popup is up.
			Image shade = UiStyle.MakeBlock("WagerQuantityShade", _root.transform, new Color(0f, 0f, 0f, 0.65f));
			UiStyle.Stretch(shade.rectTransform);
			shade.raycastTarget = true;
			_wagerQuantityRoot = shade.rectTransform;
			Image panel = UiStyle.MakePanel("WagerQuantity", _wagerQuantityRoot);
			panel.raycastTarget = true;
			RectTransform rectTransform = panel.rectTransform;
			rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(0.5f, 0.5f);
			rectTransform.sizeDelta = new Vector2(400f, 206f);
			rectTransform.anchoredPosition = Vector2.zero;
			string text = entry.ActionText ?? ClanWars.I18n.LocalizationRuntime.SourceText("ui.clanui.withdraw");
			UiStyle.Place(UiStyle.MakeText("Title", rectTransform, text, 20, UiStyle.Parchment, false, TextAlignmentOptions.Left).rectTransform, 18f, 14f, 364f, 28f);
			UiStyle.Place(UiStyle.MakeText("Range", rectTransform, ClanWars.I18n.LocalizationRuntime.SourceText("ui.battleflow.amount_range", new Dictionary<string, string>
			{
				["min"] = entry.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture),
				["max"] = entry.Maximum.ToString(System.Globalization.CultureInfo.InvariantCulture)
			}), 16, UiStyle.Dim, false, TextAlignmentOptions.Left).rectTransform, 18f, 44f, 364f, 26f);
			Button button = UiStyle.MakeSlot("Item", rectTransform, entry.Icon, entry.Stack.amount, false);
			button.interactable = false;
			Transform plus = button.transform.Find("Fill/Plus");
			if (plus != null)
			{
				plus.gameObject.SetActive(value: false);
			}
			UiStyle.Place(button.GetComponent<RectTransform>(), 18f, 82f, 48f, 48f);
			_wagerQuantityInput = UiStyle.MakeInput("Amount", rectTransform, 140f, 38f, WagerText("quantity"));
			_wagerQuantityInput.contentType = TMP_InputField.ContentType.IntegerNumber;
			_wagerQuantityInput.characterLimit = 10;
			// An Initial below 0 means start at the Maximum; the value is then clamped into the
			// range. With Min 1, Max 100 and Initial -1, the box starts at "100".
			_wagerQuantityInput.text = Mathf.Clamp((entry.Initial < 0) ? entry.Maximum : entry.Initial, entry.Minimum, entry.Maximum).ToString(System.Globalization.CultureInfo.InvariantCulture);
			UiStyle.Place(_wagerQuantityInput.GetComponent<RectTransform>(), 140f, 87f, 140f, 38f);
			UiStyle.Place(UiStyle.MakeButton("Less", rectTransform, WagerText("decrease"), 44f, 38f, delegate
			{
				Step(-1);
			}).GetComponent<RectTransform>(), 86f, 87f, 44f, 38f);
			UiStyle.Place(UiStyle.MakeButton("More", rectTransform, WagerText("increase"), 44f, 38f, delegate
			{
				Step(1);
			}).GetComponent<RectTransform>(), 290f, 87f, 44f, 38f);
			Button confirm = UiStyle.MakeButton("Confirm", rectTransform, text, 176f, 38f, delegate
			{
				if (Commit())
				{
					CloseWagerQuantity(restoreFocus: false);
				}
			});
			UiStyle.Place(confirm.GetComponent<RectTransform>(), 18f, 150f, 176f, 38f);
			UiStyle.Place(UiStyle.MakeButton("Cancel", rectTransform, WagerText("cancel"), 176f, 38f, delegate
			{
				CloseWagerQuantity();
			}).GetComponent<RectTransform>(), 206f, 150f, 176f, 38f);
			_wagerQuantityInput.onValueChanged.AddListener(delegate(string _)
			{
				Validate();
			});
			// Back closes only the popup, while close hides the whole panel.
			PadNav.Open(new PadNav.Page
			{
				root = _wagerQuantityRoot,
				initialFocus = _wagerQuantityInput,
				back = delegate
				{
					CloseWagerQuantity();
				},
				close = Hide
			});

			// Steps the typed amount by one, kept inside the slot's range; an unreadable amount counts as none.
			void Step(int delta)
			{
				int.TryParse(_wagerQuantityInput.text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount);
				// With text "abc", Min 1 and Max 50, Step(1) clamps 0 + 1 and writes "1".
				_wagerQuantityInput.text = Mathf.Clamp(amount + delta, entry.Minimum, entry.Maximum).ToString(System.Globalization.CultureInfo.InvariantCulture);
			}

			// The confirm goes ahead only with an amount inside the slot's range, while arranging is still allowed.
			bool Commit()
			{
				if (!WagerQuantityAllowed() || !int.TryParse(_wagerQuantityInput.text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount)
					|| amount < entry.Minimum || amount > entry.Maximum)
				{
					return false;
				}
				// Activate runs only after all the checks; the caller then closes the popup
				// without restoring focus.
				entry.Activate(amount);
				return true;
			}

			// Confirm answers only while the typed amount is inside the range.
			void Validate()
			{
				confirm.interactable = int.TryParse(_wagerQuantityInput.text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount)
					&& amount >= entry.Minimum && amount <= entry.Maximum;
			}
		}
	}

	private static void CloseWagerQuantity(bool restoreFocus = true)
	{
		if (!(_wagerQuantityRoot == null))
		{
			// The return target is kept before the fields are cleared, so focus can still go back
			// to the slot that opened the popup.
			Selectable wagerQuantityReturn = _wagerQuantityReturn;
			PadNav.Close(_wagerQuantityRoot);
			// Unity destroys objects at the end of the frame, so the popup is hidden first to
			// vanish at once.
			_wagerQuantityRoot.gameObject.SetActive(value: false);
			UnityEngine.Object.Destroy(_wagerQuantityRoot.gameObject);
			_wagerQuantityRoot = null;
			_wagerQuantityInput = null;
			_wagerQuantityReturn = null;
			if (restoreFocus && IsVisible)
			{
				OpenToPad(wagerQuantityReturn);
			}
		}
	}

	internal static bool WarlordShown
	{
		get
		{
			// Warlord counts as shown only while the panel is visible.
			if (IsVisible)
			{
				return _warlordMode;
			}
			return false;
		}
	}

	internal static void OpenWarlord()
	{
		// Leaves the store first, then starts the Warlord window on the Deeds page at the top, and
		// opens the panel if it is hidden.
		LeaveStore();
		_warlordMode = true;
		_hallMode = false;
		_warlordPage = WarlordPage.Deeds;
		_scroll = 0;
		_dirty = true;
		if (!IsVisible)
		{
			ShowPanel();
		}
	}

	private static void LeaveWarlord()
	{
		// Tells the Warlord window it closed only when warlord mode was on, so repeated calls send
		// no extra notice.
		if (_warlordMode)
		{
			_warlordMode = false;
			ClanWars.Deeds.WarlordWindow.Closed();
		}
	}

	private static void TurnWarlordPage(int step)
	{
		WarlordPage[] pages = (WarlordPage[])Enum.GetValues(typeof(WarlordPage));
		int index = Array.IndexOf(pages, _warlordPage);
		// Wraps in both directions: with four pages, index 0 and a step of -1 give ((-1 % 4) + 4)
		// % 4 = 3.
		_warlordPage = pages[((index + step) % pages.Length + pages.Length) % pages.Length];
		_scroll = 0;
		_dirty = true;
		PageTurned();
	}

	private static void BuildWarlord(List<Action<float>> rows, SyncClan clan, ClanStateView state)
	{
		// The age counter names the biome for state.age, clamped to the range 0 to 7.
		Counter[] counters = new[]
		{
			new Counter(ClanWars.I18n.LocalizationRuntime.Term(ClanWars.Deeds.DeedCatalogue.Biomes[Mathf.Clamp(state.age, 0, 7)].ToString(), "relic.biome."), "age")
		};
		PageHead(rows, "warlord", (clan != null) ? ("[" + clan.tag + "] " + clan.name) : "Bjorn the Great", counters, null, null, default(Color?), null, null, clan != null);
		SubTabs(rows, WarlordPageNames, (int)_warlordPage, delegate(int i)
		{
			_warlordPage = (WarlordPage)i;
		});
		// With deeds switched off, or with no clan, only the collect rows and a notice are drawn,
		// whatever page is picked.
		if (!ClanWars.Deeds.DeedsConfig.On)
		{
			WarlordCollectRows(rows, state);
			EmptyCard(rows, "warlord", "Clan deeds are switched off on this server.");
		}
		else if (clan == null)
		{
			WarlordCollectRows(rows, state);
			EmptyCard(rows, "warlord", "Join a clan to deal with the Warlord.");
		}
		else
		{
			switch (_warlordPage)
			{
			case WarlordPage.Deeds:
				BuildDeedsPage(rows, clan, state, atWarlord: true);
				break;
			case WarlordPage.Armoury:
				BuildArmoury(rows, clan, state);
				break;
			case WarlordPage.Workshop:
				BuildWorkshop(rows, clan, state);
				break;
			// Any page other than the three named above draws the sell page.
			default:
				BuildSell(rows, clan, state);
				break;
			}
		}
	}
}
