using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.Client;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Deeds
{
    /// <summary>Trophy hand-ins, coin payouts, and buying and selling at the Warlord.</summary>
    public static class DeedExchange
    {
        /// <summary>Asks the server to count a carried trophy towards its deed.</summary>
        public static void HandIn(string prefab)
        {
            // An empty prefab is dropped here rather than sent.
            if (string.IsNullOrEmpty(prefab)) return;
            ClanClient.Instance.Command("deed_handin", prefab);
        }

        /// <summary>Lines 0 to 2 are the handover id, the item's prefab and the amount asked for.</summary>
        public static void Take(List<string> lines)
        {
            Player player = Player.m_localPlayer;
            if (player == null || lines == null || lines.Count < 3) return;
            string id = lines[0] ?? ""; string prefab = lines[1] ?? "";
            // A blank or non-positive amount is something the server cannot apply, so it is not worth sending home as a confirmation either.
            if (id.Length == 0 || prefab.Length == 0 || !int.TryParse(lines[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted) || wanted <= 0) return;
            // A stored receipt means this handover id was already carried out. The earlier amount
            // is sent again and nothing more is taken, so a repeated request cannot take trophies
            // twice.
            if (HandOverReceipts.Holds(player, "trophies", id, out int finalAmount)) { Answer("deed_handed", "trophies", id, finalAmount); return; }
            Inventory inventory = player.GetInventory();
            // The player is never asked for more than the server wanted.
            int held = Mathf.Min(Carried(inventory, prefab), wanted);
            if (held <= 0)
            {
                Compat.ShowCenterMessage("You carry none of that trophy.");
                // The server is still answered with 0, so the handover does not stay open.
                Answer("deed_handed", "trophies", id, 0);
                return;
            }
            int remaining = held, stack = 1;
            // The loop walks over a copy, because RemoveItem changes the inventory's own list
            // while it runs.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (remaining <= 0) break;
                if (!string.Equals(Util.Items.PrefabNameOf(item), prefab, StringComparison.OrdinalIgnoreCase)) continue;
                int take = Mathf.Min(item.m_stack, remaining);
                stack = Mathf.Max(1, item.m_shared.m_maxStackSize);
                inventory.RemoveItem(item, take);
                remaining -= take;
            }
            // This is the amount actually taken, which can be below held if a stack could not be
            // removed in full.
            int removed = held - remaining;
            // If the receipt cannot be saved, the trophies are given back in whole stacks, and
            // the server is told only of those that could not be given back.
            if (removed > 0 && !HandOverReceipts.RecordAndSave(player, "trophies", id, removed))
            {
                int before = Carried(inventory, prefab);
                for (int given = 0; given < removed; )
                {
                    int grant = Mathf.Min(stack, removed - given);
                    if (AddWhole(inventory, prefab, grant, 1, 0) == null) break;
                    given += grant;
                }
                Compat.ShowCenterMessage("Your character could not be saved; hand in again in a moment.");
                removed -= Mathf.Clamp(Carried(inventory, prefab) - before, 0, removed);
            }
            // The character report is sent before the answer, so the server sees the new
            // inventory.
            CharacterReport.SendNow();
            Answer("deed_handed", "trophies", id, removed);
            if (removed > 0) Compat.ShowCenterMessage(removed == 1 ? "You hand a trophy to the Warlord." : "You hand " + removed + " trophies to the Warlord.");
        }

        private static void Answer(string verb, string kind, string id, int amount)
        {
            // The receipt is marked answered before the command goes out.
            HandOverReceipts.Answered(kind, id);
            ClanClient.Instance.Command(verb, id, amount.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>How many of an item an inventory holds.</summary>
        public static int Carried(Inventory inventory, string prefab)
        {
            int count = 0;
            if (inventory == null) return 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (string.Equals(Util.Items.PrefabNameOf(item), prefab, StringComparison.OrdinalIgnoreCase)) count += item.m_stack;
            return count;
        }

        /// <summary>Asks the server to pay out what is owed.</summary>
        public static void CollectCoins() => ClanClient.Instance.Command("deed_coins");

        /// <summary>The <c>deed_coins</c> lines are the handover id and the amount the server paid out.</summary>
        public static void GiveCoins(List<string> lines)
        {
            Player player = Player.m_localPlayer;
            if (player == null || lines == null || lines.Count < 2 || ObjectDB.instance == null) return;
            string id = lines[0] ?? "";
            // A blank or non-positive amount is nothing the server would have set out, so it is not worth declaring handed.
            if (id.Length == 0 || !int.TryParse(lines[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted) || wanted <= 0) return;
            // A receipt for this id means the coins were already given. The same amount is
            // repeated and no more coins are added.
            if (HandOverReceipts.Holds(player, "coins", id, out int finalAmount)) { Answer("deed_coins_taken", "coins", id, finalAmount); return; }
            Inventory inventory = player.GetInventory();
            // The result can be below wanted when the pack fills up. Only what actually landed is
            // recorded and reported.
            int granted = AddCoins(inventory, wanted);
            if (granted <= 0)
            {
                Compat.ShowCenterMessage("Make room in your pack for your Coins.");
                Answer("deed_coins_taken", "coins", id, 0);
                return;
            }
            if (!HandOverReceipts.RecordAndSave(player, "coins", id, granted))
            {
                string coins = CoinsName();
                // When saving fails, the coins just added are taken back and the server is told 0,
                // so a later collect can pay again.
                if (coins != null) inventory.RemoveItem(coins, granted);
                Compat.ShowCenterMessage("Your character could not be saved; collect again in a moment.");
                Answer("deed_coins_taken", "coins", id, 0);
                return;
            }
            CharacterReport.SendNow();
            Answer("deed_coins_taken", "coins", id, granted);
            Compat.ShowCenterMessage("The Warlord pays you " + granted + " Coins.");
            // The rest of the payout is not recorded on this id.
            if (granted < wanted) Compat.ShowCenterMessage("Make room in your pack for the rest of your Coins.");
        }

        /// <summary>Fills what room there is with Coins, in stacks of the prefab's stack size.</summary>
        private static int AddCoins(Inventory inventory, int amount)
        {
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(DeedCatalogue.Coins) : null;
            ItemDrop drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null || amount <= 0) return 0;
            string name = drop.m_itemData.m_shared.m_name;
            // The count is read back rather than inferred, and adding stops at the first stack that does not fit.
            int before = inventory.CountItems(name);
            // A max stack size of 0 would otherwise loop forever, so it is treated as 1.
            int done = 0, stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (done < amount)
            {
                int grant = Mathf.Min(stack, amount - done);
                // Adding stops at the first stack the inventory refuses, and the remaining amount
                // is not added.
                if (AddWhole(inventory, coins.name, grant, drop.m_itemData.m_quality, drop.m_itemData.m_variant) == null) break;
                done += grant;
            }
            // The clamp keeps the result between 0 and amount, even if the count changed by some
            // other means.
            return Mathf.Clamp(inventory.CountItems(name) - before, 0, amount);
        }

        /// <summary>Adds one stack of a prefab, with no crafter.</summary>
        private static ItemDrop.ItemData AddWhole(Inventory inventory, string prefab, int stack, int quality, int variant)
            => inventory.AddItem(prefab, stack, quality, variant, 0L, "", new Vector2i(-1, -1), false, false, false);

        /// <summary>
        /// Inventories count items by display name, not by prefab name, so this returns the shared
        /// name. It returns null when there is no world database or no Coins prefab.
        /// </summary>
        private static string CoinsName()
        {
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(DeedCatalogue.Coins) : null;
            ItemDrop drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>How many Coins a player is holding (0 out of a world).</summary>
        public static int MyCoins()
        {
            Player player = Player.m_localPlayer;
            string name = CoinsName();
            return player != null && name != null ? player.GetInventory().CountItems(name) : 0;
        }

        /// <summary>Buys one piece of armoury gear with Coins at the Warlord, and stows it in the buyer's pack.</summary>
        public static bool BuyGear(ArmouryItem item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null || !WarlordWindow.Near()) return false;
            // Gear above the clan's current age cannot be bought.
            if (item.Age > ClanClient.Instance.State.age) return false;
            GameObject prefab = ClanClient.ResolvePrefab(item.Prefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string coins = CoinsName();
            if (drop == null || coins == null) return false;
            Inventory inventory = player.GetInventory();
            // Both checks run before anything is removed, so a refusal changes nothing.
            if (inventory.CountItems(coins) < item.Price)
            {
                Compat.ShowCenterMessage("Not enough Coins.");
                return false;
            }
            // An empty slot is required even if the item could stack with one already held.
            if (!inventory.HaveEmptySlot())
            {
                Compat.ShowCenterMessage("Make room in your pack first.");
                return false;
            }
            // The Coins are taken first and given back if the item cannot be added.
            inventory.RemoveItem(coins, item.Price);
            // The item always comes at quality 1 and keeps its prefab's variant.
            if (AddWhole(inventory, prefab.name, 1, 1, drop.m_itemData.m_variant) == null)
            {
                AddCoins(inventory, item.Price);
                return false;
            }
            CharacterReport.SendNow();
            Compat.ShowCenterMessage("Bought: " + ClanClient.ItemName(item.Prefab));
            return true;
        }

        /// <summary>Everything unequipped a player is carrying that has a trade value, Coins aside.</summary>
        public static List<ItemDrop.ItemData> Valuables()
        {
            List<ItemDrop.ItemData> values = new List<ItemDrop.ItemData>();
            Player player = Player.m_localPlayer;
            if (player == null) return values;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item?.m_shared != null && item.m_shared.m_value > 0 && !item.m_equipped && Util.Items.PrefabNameOf(item) != DeedCatalogue.Coins) values.Add(item);
            return values;
        }

        /// <summary>Everything in the game's own item table with value, cheapest first.</summary>
        public static List<System.Collections.Generic.KeyValuePair<string, ItemDrop.ItemData>> Buys()
        {
            List<System.Collections.Generic.KeyValuePair<string, ItemDrop.ItemData>> values = new List<System.Collections.Generic.KeyValuePair<string, ItemDrop.ItemData>>();
            ObjectDB database = ObjectDB.instance;
            if (database == null) return values;
            foreach (GameObject prefab in database.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData data = drop != null ? drop.m_itemData : null;
                if (data?.m_shared != null && data.m_shared.m_value > 0 && prefab.name != DeedCatalogue.Coins) values.Add(new System.Collections.Generic.KeyValuePair<string, ItemDrop.ItemData>(prefab.name, data));
            }
            // Cheaper items come first, and equal prices are ordered by prefab name, so the list
            // is always in the same order.
            values.Sort((a, b) => a.Value.m_shared.m_value != b.Value.m_shared.m_value ? a.Value.m_shared.m_value.CompareTo(b.Value.m_shared.m_value) : string.CompareOrdinal(a.Key, b.Key));
            return values;
        }

        public static bool Sell(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // An item is only sold when its value is positive, the item is still in the inventory,
            // and the Warlord is near.
            if (player == null || item == null || item.m_shared == null || item.m_shared.m_value <= 0 || !WarlordWindow.Near()) return false;
            Inventory inventory = player.GetInventory();
            if (!inventory.ContainsItem(item)) return false;
            int price = item.m_shared.m_value;
            // The relic's share is paid on top of the item's value.
            float share = Mathf.Max(0f, Relics.StoreGui_SellItem_Njord.Share());
            // The share is floored and added to the base price. With a price of 10, a share of 0.5
            // and 3 items, the pay is 30 + 15 = 45. The long keeps n × price from overflowing.
            long Pay(int n) => (long)n * price + Mathf.FloorToInt((long)n * price * share);
            // This is the coin capacity before the item is removed. The extra stack added in the
            // next test allows for the slot the sold stack frees.
            int room = RoomForCoins(inventory, out int stack);
            int sold = item.m_stack;
            if (Pay(sold) > (long)room + stack)
            {
                // As many as the room for Coins can pay for.
                sold = Mathf.Min(item.m_stack - 1, (int)(room / (price * (1f + share))));
                while (sold > 0 && Pay(sold) > room) sold--;
                while (sold + 1 < item.m_stack && Pay(sold + 1) <= room) sold++;
            }
            // Sold is 0 when not even one item fits, and the sale is then refused.
            if (sold <= 0)
            {
                Compat.ShowCenterMessage("Make room in your pack first.");
                return false;
            }
            // The pay is capped at int.MaxValue because AddCoins takes an int.
            int granted = (int)Math.Min(int.MaxValue, Pay(sold));
            // The item is removed before the Coins are added, so its slot can hold them. Coins
            // that do not fit are not paid later.
            if (sold >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, sold);
            int done = AddCoins(inventory, granted);
            CharacterReport.SendNow();
            Compat.ShowCenterMessage("Sold for " + granted + " Coins.");
            if (done < granted) Compat.ShowCenterMessage("Make room in your pack for the rest of your Coins.");
            return true;
        }

        private static int RoomForCoins(Inventory inventory, out int stackSize)
        {
            stackSize = 1;
            GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(DeedCatalogue.Coins) : null;
            ItemDrop drop = coins != null ? coins.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null) return 0;
            stackSize = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            string name = drop.m_itemData.m_shared.m_name;
            // Empty slots, plus the slack in coin stacks of the same quality and world level.
            int quality = drop.m_itemData.m_quality;
            // Space is counted as empty slots times the stack size, plus the free room in stacks
            // that match this item's name, quality and world level. Stacks of another quality or
            // world level are skipped, because new Coins would not merge into them.
            long room = (long)inventory.GetEmptySlots() * stackSize;
            foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                if (stack?.m_shared != null && stack.m_shared.m_name == name && stack.m_quality == quality && stack.m_worldLevel == Game.m_worldLevel)
                    room += Mathf.Max(0, stackSize - stack.m_stack);
            // The total is capped at int.MaxValue.
            return (int)Math.Min(room, int.MaxValue);
        }
    }
}
