using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server;

/// <summary>
/// Reads and writes a trade post's chest.
///
/// A post is an ordinary container, so its contents live in one of its own ZDO fields rather than in a
/// separate record: the chest itself is the inventory. Every write takes ownership of the container's
/// ZDO, checks that its contents are still what was read, and lets go again.
/// </summary>
public static class PostInventory
{
    /// <summary>
    /// The ZDO field that names the packages already recorded against this chest. It is written in the
    /// same commit as the stock, so a retried delivery can tell whether its package already happened.
    /// </summary>
    internal const string ShipmentReceipts = "ClanWars_ShipmentReceipts";

    private const int MaxGrid = 16;

    /// <summary>The container settings of a placeable, read from its prefab rather than remembered — what a chest of this kind holds.</summary>
    private static Container ContainerOf(GameObject prefab) =>
        prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;

    /// <summary>What the chest holds: whole-stack totals for escrow movement and cell records for receiving the post's layout.</summary>
    public static void Snapshot(TradePost post, out List<ItemStack> totals, out List<ItemCell> cells)
    {
        totals = new List<ItemStack>();
        cells = new List<ItemCell>();
        var inv = Load(post);
        if (inv == null) return;
        foreach (var item in inv.GetAllItems())
        {
            // Only tradable items are listed, so the snapshot leaves out things that cannot be
            // moved.
            if (item?.m_shared == null || !Items.Tradable(item)) continue;
            var prefab = Items.PrefabNameOf(item);
            // Records store the prefab by name, so the name must resolve.
            if (string.IsNullOrEmpty(prefab) || item.m_stack <= 0) continue;
            Add(totals, prefab, item.m_stack);
            cells.Add(new ItemCell
            {
                x = item.m_gridPos.x, y = item.m_gridPos.y, prefab = prefab, amount = item.m_stack
            });
        }
    }

    /// <summary>
    /// The post's grid: the chest's own size, at least as tall as the post's recorded rows, and stretched
    /// to wherever its contents actually reach. Returns false where the chest or its prefab is not loaded;
    /// the out values then hold the post's recorded size, or 8×4.
    /// </summary>
    public static bool Dimensions(TradePost post, out int width, out int height)
    {
        // These are the fallbacks returned on false: the post's recorded size, else 8×4.
        width = post != null && post.width > 0 ? post.width : 8;
        height = post != null && post.height > 0 ? post.height : 4;
        if (post == null || !post.set) return false;
        try
        {
            var zdo = PostLinks.Resolve(post);
            if (zdo == null || ZNetScene.instance == null) return false;
            var container = ContainerOf(ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
            if (container == null || container.m_width <= 0 || container.m_height <= 0) return false;
            width = container.m_width;
            // A post recorded with more rows than its chest has keeps the taller grid.
            height = Mathf.Max(container.m_height, ReportedRows(post));
            Stretch(post, ref width, ref height);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Grow a grid to cover every item the chest currently holds, within the largest grid allowed.</summary>
    private static void Stretch(TradePost post, ref int width, ref int height)
    {
        var inv = Load(post);
        if (inv == null) return;
        foreach (var item in inv.GetAllItems())
        {
            if (item == null) continue;
            // A grid too small to cover every item would drop some of them when loaded, so it
            // grows to reach the furthest item.
            if (item.m_gridPos.x >= width) width = item.m_gridPos.x + 1;
            if (item.m_gridPos.y >= height) height = item.m_gridPos.y + 1;
        }
        // Limited to 1..MaxGrid whatever the items' positions.
        width = Mathf.Clamp(width, 1, MaxGrid);
        height = Mathf.Clamp(height, 1, MaxGrid);
    }

    /// <summary>
    /// A post's recorded row height, capped at the largest grid — or 0 where there is no post or it still
    /// holds the default 8×4 record.
    /// </summary>
    private static int ReportedRows(TradePost post)
        => post == null || post is { width: 8, height: 4 } ? 0 : Mathf.Min(post.height, MaxGrid); // 8×4 is the default a post is recorded with

    /// <summary>
    /// Raise a container's height to the recorded rows of the trade post it belongs to, if any.
    /// </summary>
    private static void RowsOfPost(ZDO zdo, ref int height)
    {
        var db = ClanServer.Instance?.Db;
        if (db == null || zdo == null) return;
        foreach (var clan in db.Store.clans)
        {
            if (clan?.tradePosts == null) continue;
            foreach (var post in clan.tradePosts)
                if (post != null && post.set && PostLinks.Resolve(post) == zdo)
                {
                    height = Mathf.Max(height, ReportedRows(post));
                    return;
                }
        }
    }

    private static Inventory Load(TradePost post)
    {
        if (post == null || !post.set) return null;
        try
        {
            if (ZDOMan.instance == null) return null;
            var zdo = PostLinks.Resolve(post);
            if (zdo == null) return null;
            // Reads into a 100×100 grid so that no item is dropped for lying outside a smaller
            // one.
            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes == null || bytes.Length == 0) return null;
            var inv = new Inventory("clanwars_read", null, 100, 100);
            inv.Load(new ZPackage(bytes));
            return inv;
        }
        catch (Exception ex)
        {
            Log.Debug($"Could not read trade post contents: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Put goods into a post's chest. Returns false if the chest cannot take them; nothing is then written.
    /// A package whose receipt is already on the chest counts as delivered.
    /// </summary>
    public static bool TryDeposit(TradePost post, List<ItemStack> items, string shipmentId, out string reason)
    {
        reason = null;
        ZDO committedOwner = null;
        try
        {
            var zdo = PostLinks.Resolve(post);
            if (zdo == null)
            {
                reason = "the trade post is gone";
                return false;
            }
            // A retry of a package that already committed succeeds without adding the goods a
            // second time.
            if (!string.IsNullOrEmpty(shipmentId) && HasReceipt(zdo, shipmentId))
                return true; // the last response was lost after this exact package committed

            if (zdo.GetBool(ZDOVars.s_inUse, false))
            {
                reason = "the chest is in use";
                return false;
            }
            // Sizes the working inventory to the real grid, so slots are only found inside the
            // chest.
            if (!Dimensions(post, out var width, out var height)) { reason = "the chest is not loaded yet"; return false; }
            if (ObjectDB.instance == null) { reason = "items are not loaded yet"; return false; }
            // Ownership is held from here on; the finally releases it on every exit after this
            // point.
            if (!Take(zdo)) { reason = "the chest could not be written"; return false; }
            committedOwner = zdo;

            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            // Loading into the chest-sized grid can drop items that lie outside it. The two checks
            // below refuse the write instead of letting those items be lost.
            var inv = new Inventory("clanwars_deposit", null, width, height);
            if (bytes != null && bytes.Length > 0)
            {
                inv.Load(new ZPackage(bytes));
                if (!ReadWithoutLoss(bytes, inv)) { reason = "the chest could not be read safely"; return false; }
                // Loads a second time into a 100×100 grid that drops nothing; equal totals show
                // the sized grid kept every stack.
                var exact = new Inventory("clanwars_check", null, 100, 100);
                exact.Load(new ZPackage(bytes));
                if (Total(exact) != Total(inv)) { reason = "the chest could not be read safely"; return false; }
            }

            foreach (var want in items)
            {
                var template = RestoreEscrowItem(want);
                if (template == null) { reason = $"unknown item {want.prefab}"; return false; }
                // A max stack size of 0 or less is treated as 1 so the placement loops always make
                // progress.
                int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
                // Goods only merge into stacks whose whole capture equals the template's, so items
                // with different data never end up in one stack.
                string identity = CaptureEscrowItem(template);
                int left = want.amount;
                foreach (var stack in inv.GetAllItems())
                {
                    if (left <= 0) break;
                    if (!IsPrefab(stack, want.prefab) || CaptureEscrowItem(stack) != identity) continue;
                    // A stack already at or over the maximum gets nothing added; the Max(0, ...)
                    // keeps the amount from going negative.
                    int add = Mathf.Min(left, Mathf.Max(0, max - stack.m_stack));
                    stack.m_stack += add;
                    left -= add;
                }
                // Whatever is left goes into empty cells row by row, at most one maximum stack per
                // cell. For example, 120 with a maximum of 50 fills three cells with 50, 50 and
                // 20.
                for (int y = 0; y < height && left > 0; y++)
                    for (int x = 0; x < width && left > 0; x++)
                        if (inv.GetItemAt(x, y) == null)
                        {
                            var clone = template.Clone();
                            clone.m_stack = Mathf.Min(left, max);
                            clone.m_gridPos = new Vector2i(x, y);
                            inv.GetAllItems().Add(clone);
                            left -= clone.m_stack;
                        }
                // One item that does not fit fails the whole deposit before Commit, so nothing is
                // written.
                if (left > 0) { reason = "the chest is full"; return false; }
            }

            return Commit(zdo, bytes, inv, shipmentId, out reason);
        }
        catch (Exception ex)
        {
            Log.Warn($"Deposit into trade post failed: {ex.Message}");
            reason = "the chest could not be written";
            return false;
        }
        finally
        {
            Release(committedOwner);
        }
    }

    public static bool HasShipmentReceipt(TradePost post, string shipmentId)
    {
        if (post == null || string.IsNullOrEmpty(shipmentId)) return false;
        try
        {
            var zdo = PostLinks.Resolve(post);
            return zdo != null && HasReceipt(zdo, shipmentId);
        }
        catch (Exception ex)
        {
            Log.Debug($"A shipment receipt could not be read: {ex.Message}");
            return false;
        }
    }

    public static bool RemoveShipmentReceipt(TradePost post, string shipmentId)
    {
        // The receipt list is not changed while world saving is blocked; the caller sees false and
        // may try again.
        if (WorldSaveContext.Blocked) return false;
        // With no post or no id there is no receipt to remove, so this counts as done.
        if (post == null || string.IsNullOrEmpty(shipmentId)) return true;
        ZDO committedOwner = null;
        try
        {
            var zdo = PostLinks.Resolve(post);
            if (zdo == null || !HasReceipt(zdo, shipmentId)) return true;
            if (!Take(zdo)) return false;
            committedOwner = zdo;

            // Rebuild the whole list without this receipt and without empty entries.
            var current = zdo.GetString(ShipmentReceipts, "");
            var kept = new List<string>();
            // Using <= lets a trailing empty entry be visited; empty entries are dropped from the
            // rebuilt list.
            for (int at = 0; at <= current.Length;)
            {
                int end = current.IndexOf('\n', at);
                if (end < 0) end = current.Length;
                int length = end - at;
                if (!EqualsReceipt(current, at, length, shipmentId) && length > 0)
                    kept.Add(current.Substring(at, length));
                if (end == current.Length) break;
                at = end + 1;
            }
            zdo.Set(ShipmentReceipts, string.Join("\n", kept));
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug($"A completed shipment receipt could not be compacted: {ex.Message}");
            return false;
        }
        finally { Release(committedOwner); }
    }

    public static List<ItemStack> Contents(ZDO zdo)
    {
        var list = new List<ItemStack>();
        var inv = LoadZdo(zdo);
        if (inv == null) return list;
        foreach (var item in inv.GetAllItems())
        {
            if (item == null || item.m_stack <= 0) continue;
            var prefab = Items.PrefabNameOf(item);
            if (!string.IsNullOrEmpty(prefab)) Add(list, prefab, item.m_stack);
        }
        return list;
    }

    // ----- whole items, as held in escrow ------------------------------------

    /// <summary>
    /// One item, whole — captured the way the game saves a chest: a one-slot inventory holding a single
    /// copy of it, as base64.
    /// </summary>
    internal static string CaptureEscrowItem(ItemDrop.ItemData item)
    {
        var copy = item.Clone();
        // A single copy at cell 0,0 means two captures of the same kind of item compare equal
        // whatever the stack size or position.
        copy.m_stack = 1;
        copy.m_gridPos = new Vector2i(0, 0);
        var inv = new Inventory("clanwars_escrow", null, 1, 1);
        inv.GetAllItems().Add(copy);
        var zpackage = new ZPackage();
        inv.Save(zpackage);
        return Convert.ToBase64String(zpackage.GetArray());
    }

    /// <summary>
    /// A wager image read back: the first row is the wager, the second what is to be returned. Returns
    /// false where the image cannot be read exactly or holds anything outside those two rows of six.
    /// </summary>
    internal static bool ReadWagerImage(byte[] bytes, out List<ItemStack> wager, out List<ItemStack> returns)
    {
        wager = new List<ItemStack>();
        returns = new List<ItemStack>();
        // No image at all reads as an empty wager and empty returns, not as a failure.
        if (bytes == null) return true;
        var inventory = FromBytes(bytes);
        if (inventory == null || !ReadWithoutLoss(bytes, inventory)) return false;
        foreach (var item in inventory.GetAllItems())
        {
            // The wager is always two rows of six: anything outside that is not ours.
            if (item.m_gridPos.y < 0 || item.m_gridPos.y > 1 || item.m_gridPos.x < 0 || item.m_gridPos.x >= 6)
                return false;
            (item.m_gridPos.y == 0 ? wager : returns).Add(
                new ItemStack(Items.PrefabNameOf(item), item.m_stack) { itemData = CaptureEscrowItem(item) });
        }
        return true;
    }

    /// <summary>
    /// One held item back as the item it was, from its whole capture — or <c>null</c> where the capture
    /// does not hold exactly one item, is not the prefab it names, or cannot be read. With no capture, a
    /// fresh item of the named prefab is made.
    /// </summary>
    internal static ItemDrop.ItemData RestoreEscrowItem(ItemStack stack)
    {
        if (stack.itemData != null)
        {
            try
            {
                var inventory = FromBytes(Convert.FromBase64String(stack.itemData));
                // A capture must hold exactly one item of the named prefab; anything else gives
                // null so the goods are not taken as some other item.
                if (inventory == null || inventory.GetAllItems().Count != 1) return null;
                var restored = inventory.GetAllItems()[0];
                return IsPrefab(restored, stack.prefab) ? restored : null;
            }
            catch (Exception) { return null; }
        }
        var prefab = Items.Prefab(stack.prefab);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var copy = drop.m_itemData.Clone();
        // A fresh item is tied to its prefab and given empty custom data, so its capture matches
        // other fresh items of the same kind.
        copy.m_dropPrefab = prefab;
        copy.m_customData = new Dictionary<string, string>();
        return copy;
    }

    /// <summary>
    /// Stage goods into a container's rows — the given row, or every row of the chest where the row is
    /// negative. What does not fit is kept as the transaction's remainder; nothing is ever lost. Returns
    /// false without a prepared transaction when nothing could be placed.
    /// </summary>
    internal static bool StageRowCredit(ZDO zdo, List<ItemStack> items, int row,
        InventoryTransaction transaction, InventoryJournal journal)
    {
        var remainder = new List<ItemStack>();
        if (zdo == null || items == null || items.Count == 0 || transaction == null || journal == null) return false;
        ZDO committedOwner = null;
        try
        {
            // An open chest is left alone so that a player's changes cannot fall between the read
            // and the staged write.
            if (zdo.GetBool(ZDOVars.s_inUse, false)) return false;
            if (!Take(zdo)) return false;
            committedOwner = zdo;

            var before = zdo.GetByteArray(ZDOVars.s_items, null);
            bool hasContents = before != null && before.Length > 0;
            var inv = FromBytes(before);
            // Bytes that exist but cannot be read stop the credit, so a blank inventory never
            // replaces the chest's contents.
            if (inv == null && hasContents) return false;
            if (inv == null) inv = new Inventory("clanwars_row", null, 100, 100);
            if (hasContents && !ReadWithoutLoss(before, inv)) return false;

            int width = RowWidth(zdo);
            var container = ContainerOf(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null);
            int height = container != null ? container.m_height : 0;
            // For a negative row, the chest's rows are extended to those its post has on record.
            if (row < 0 && container != null) RowsOfPost(zdo, ref height);
            int first = row < 0 ? 0 : row;
            int last = row < 0 ? height - 1 : row;
            // An unknown container or a row outside 0..height-1 places nothing.
            if (container == null || first < 0 || last >= height || last < first) return false;

            var placed = new List<ItemStack>();
            foreach (var want in items)
            {
                var template = RestoreEscrowItem(want);
                // An item that cannot be restored is kept whole in the remainder instead of being
                // dropped.
                if (template == null) { remainder.Add(want.Clone()); continue; }
                int max = Mathf.Max(1, template.m_shared.m_maxStackSize);
                int left = want.amount;
                string identity = CaptureEscrowItem(template);
                foreach (var stack in inv.GetAllItems())
                {
                    if (left <= 0) break;
                    if (stack.m_gridPos.y < first || stack.m_gridPos.y > last) continue;
                    if (!IsPrefab(stack, want.prefab) || CaptureEscrowItem(stack) != identity) continue;
                    int room = max - stack.m_stack;
                    if (room <= 0) continue;
                    int add = Mathf.Min(room, left);
                    stack.m_stack += add;
                    left -= add;
                }
                for (int y = first; y <= last && left > 0; y++)
                    for (int x = 0; x < width && left > 0; x++)
                        if (inv.GetItemAt(x, y) == null)
                        {
                            var clone = template.Clone();
                            clone.m_stack = Mathf.Min(max, left);
                            clone.m_gridPos = new Vector2i(x, y);
                            inv.GetAllItems().Add(clone);
                            left -= clone.m_stack;
                        }
                if (left > 0)
                {
                    var rest = want.Clone();
                    rest.amount = left;
                    remainder.Add(rest);
                }
                // Only the amount actually placed becomes the payload; the part that did not fit
                // goes to the remainder.
                if (left < want.amount)
                {
                    var put = want.Clone();
                    put.amount -= left;
                    placed.Add(put);
                }
            }
            // With nothing placed, no transaction is prepared.
            if (placed.Count == 0) return false;
            transaction.payload = placed;
            transaction.remainder = remainder.ConvertAll(stack => stack.Clone());
            // The images before and after are stored on the transaction so that recovery can tell
            // whether the write happened.
            Images(transaction, before, inv);
            return journal.Prepare(zdo, transaction);
        }
        catch (Exception ex)
        {
            Log.Warn($"Putting goods into a container's row failed: {ex.Message}");
            return false;
        }
        finally
        {
            // If ownership cannot be let go once the transaction is in the store, the economy is
            // flagged for recovery.
            if (!Release(committedOwner) && transaction != null
                && (ClanServer.Instance?.Db.Store.inventoryTransactions.Contains(transaction) ?? false))
                ClanServer.Instance.Db.RequireEconomicRecovery("an inventory transaction could not release container ownership");
        }
    }

    /// <summary>Record a container's contents before and after a staged change on its transaction.</summary>
    private static void Images(InventoryTransaction transaction, byte[] before, Inventory after)
    {
        transaction.preimage = before == null ? null : Convert.ToBase64String(before);
        var zpackage = new ZPackage(); after.Save(zpackage);
        transaction.postimage = Convert.ToBase64String(zpackage.GetArray());
    }

    /// <summary>
    /// Stage taking goods out of a container: a whole row where the row is given, else the requested
    /// tradeable amounts. Each taken stack keeps its whole-item capture. Returns false without a prepared
    /// transaction if the container is in use, unreadable, or does not hold enough.
    /// </summary>
    internal static bool StageDebit(ZDO zdo, List<ItemStack> requested, int row,
        InventoryTransaction transaction, InventoryJournal journal, out string reason)
    {
        reason = "the chest could not be written";
        // The in-use check comes before taking ownership, so an open chest is never claimed.
        if (zdo != null && zdo.GetBool(ZDOVars.s_inUse, false)) { reason = "the chest is in use"; return false; }
        if (zdo == null || !Take(zdo)) return false;
        try
        {
            var before = zdo.GetByteArray(ZDOVars.s_items, null);
            var inv = FromBytes(before);
            if (inv == null) { reason = "the chest is empty"; return false; }
            if (!ReadWithoutLoss(before, inv)) { reason = "the chest could not be read safely"; return false; }
            var removed = new List<ItemStack>();
            if (row >= 0)
            {
                // Iterates over a copy because the loop removes items from the inventory.
                foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (item.m_gridPos.y != row || item.m_stack <= 0) continue;
                    var prefab = Items.PrefabNameOf(item);
                    // A row holding an item whose prefab name cannot be resolved is not taken,
                    // rather than taken in part.
                    if (string.IsNullOrEmpty(prefab)) return false;
                    removed.Add(new ItemStack(prefab, item.m_stack) { itemData = CaptureEscrowItem(item) });
                    inv.RemoveItem(item);
                }
            }
            else foreach (var stack in requested)
            {
                // A request for zero or fewer fails the whole debit.
                if (stack.amount <= 0) return false;
                int left = stack.amount;
                foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (left == 0) break;
                    if (!Takes(item, stack.prefab)) continue;
                    int take = Mathf.Min(left, item.m_stack);
                    // Each part removed keeps its own whole capture, so a credit later can give
                    // back the exact item.
                    removed.Add(new ItemStack(Items.PrefabNameOf(item), take) { itemData = CaptureEscrowItem(item) });
                    inv.RemoveItem(item, take);
                    left -= take;
                }
                // Taking too little of any one request fails the whole debit; since nothing was
                // prepared, the chest is left as it was.
                if (left > 0) { reason = $"there is not enough {stack.prefab}"; return false; }
            }
            if (removed.Count == 0) { reason = "the chest is empty"; return false; }
            // The payload's order follows the chest's item order, not the order of the request.
            transaction.payload = removed;
            Images(transaction, before, inv);
            return journal.Prepare(zdo, transaction);
        }
        catch (Exception ex)
        {
            // After preparation, recovery owns the exact row.
            if (ClanServer.Instance?.Db.Store.inventoryTransactions.Contains(transaction) ?? false)
                ClanServer.Instance.Db.RequireEconomicRecovery("an inventory debit failed after its intent was prepared");
            Log.Warn($"Taking trade goods from a trade post failed: {ex.Message}");
            return false;
        }
        finally
        {
            if (!Release(zdo) && transaction != null
                && (ClanServer.Instance?.Db.Store.inventoryTransactions.Contains(transaction) ?? false))
                ClanServer.Instance.Db.RequireEconomicRecovery("an inventory transaction could not release container ownership");
        }
    }

    /// <summary>A container's row width from its prefab, or 8 where that is not known.</summary>
    private static int RowWidth(ZDO zdo)
    {
        var container = ContainerOf(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null);
        return container != null && container.m_width > 0 ? container.m_width : 8;
    }

    /// <summary>How many of a prefab a container holds.</summary>
    public static int CountIn(ZDO zdo, string prefab)
    {
        var inv = LoadZdo(zdo);
        if (inv == null) return 0;
        int total = 0;
        foreach (var item in inv.GetAllItems())
            if (IsPrefab(item, prefab)) total += item.m_stack;
        return total;
    }

    /// <summary>Remove goods from a Ward's store in one checked write.</summary>
    public static bool TryWithdraw(ZDO zdo, string prefab, int amount, out string reason)
    {
        reason = null;
        // Withdrawing zero or less succeeds without touching the Ward.
        if (amount <= 0) return true;
        ZDO committedOwner = null;
        try
        {
            if (zdo == null) { reason = "the Ward is gone"; return false; }
            if (zdo.GetBool(ZDOVars.s_inUse, false)) { reason = "someone has the Ward's store open"; return false; }
            if (!Take(zdo)) { reason = "the Ward's store could not be written"; return false; }
            committedOwner = zdo;

            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            var inv = FromBytes(bytes);
            if (inv == null) { reason = "the Ward's store is empty"; return false; }
            if (!ReadWithoutLoss(bytes, inv)) { reason = "the Ward's store could not be read safely"; return false; }
            int left = amount;
            // Iterates over a copy because the loop removes items from the inventory.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (left <= 0) break;
                if (!IsPrefab(item, prefab)) continue;
                int take = Mathf.Min(left, item.m_stack);
                inv.RemoveItem(item, take);
                left -= take;
            }
            if (left > 0) { reason = $"there is not enough {prefab}"; return false; }
            return Commit(zdo, bytes, inv, out reason);
        }
        catch (Exception ex)
        {
            Log.Warn($"Taking {prefab} from a Clan Ward failed: {ex.Message}");
            reason = "the Ward's store could not be written";
            return false;
        }
        finally
        {
            Release(committedOwner);
        }
    }

    private static bool IsPrefab(ItemDrop.ItemData item, string prefab)
        => item != null && item.m_stack > 0 && string.Equals(Items.PrefabNameOf(item), prefab, StringComparison.OrdinalIgnoreCase);

    private static bool Takes(ItemDrop.ItemData item, string prefab)
        => IsPrefab(item, prefab) && Items.Tradable(item);

    private static Inventory LoadZdo(ZDO zdo)
        => FromBytes(zdo?.GetByteArray(ZDOVars.s_items, null));

    /// <summary>
    /// Checks that loading into the given inventory lost nothing: each saved record is read again
    /// on its own and must re-save byte for byte as the item the inventory placed at the same cell.
    /// A duplicate cell, a prefab hash that differs, a count mismatch or bytes left over after the
    /// last record all return false.
    /// </summary>
    private static bool ReadWithoutLoss(byte[] data, Inventory inv)
    {
        try
        {
            var zpackage = new ZPackage(data);
            int version = zpackage.ReadInt();
            // Only item formats from 108 up to the newest the game writes are read; anything else
            // is refused rather than guessed at.
            if (version < 108 || version > Items.NewestItemVersion) return false;
            ushort count = zpackage.ReadUShort();
            // A record the inventory dropped on load would leave its count smaller than the
            // header's, so the two must match.
            if (count != inv.GetAllItems().Count) return false;

            var exact = new HashSet<Vector2i>();
            for (int i = 0; i < count; i++)
            {
                var loaded = ItemDrop.ItemData.Load(zpackage, (Version.Item)version);
                var item = loaded.Item2;
                // Two records on one cell would both compare against the single item loaded there,
                // so a repeated cell is refused.
                if (!exact.Add(item.m_gridPos)) return false;
                var source = inv.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                // The record's prefab hash must match the item the inventory loaded at the same cell.
                if (source?.m_dropPrefab == null || loaded.Item1 != (source.m_dropPrefab.name).GetStableHashCode())
                    return false;
                // The standalone record has no prefab of its own; borrowing the loaded item's lets
                // both save the same way.
                item.m_dropPrefab = source.m_dropPrefab;
                // A variant the item's shared data does not have reads as 0 in the loaded inventory.
                if (item.m_variant > 0 && source.m_variant == 0
                    && source.m_shared != null && item.m_variant >= source.m_shared.m_variants)
                    item.m_variant = 0;

                var clone = new ZPackage();
                var actual = new ZPackage();
                item.Save(clone);
                source.Save(actual);
                if (!Same(clone.GetArray(), actual.GetArray())) return false;
            }
            // Trailing bytes after the last record mean the data holds more than the inventory
            // loaded.
            return zpackage.GetPos() == zpackage.Size();
        }
        catch { return false; }
    }

    /// <summary>
    /// A container's contents with the records a rule picked out left out, other records copied byte for
    /// byte — unless nothing matched, when the data comes back as it was. Returns false where the records
    /// cannot be read.
    /// </summary>
    private static bool WithoutRecords(byte[] data, Func<ItemDrop.ItemData, bool> match, int leave, out byte[] result)
    {
        // Works on the raw records so that kept items are never loaded and re-saved; only the
        // removed records are dropped.
        result = null;
        try
        {
            var zpackage = new ZPackage(data);
            int version = zpackage.ReadInt();
            if (version < 108 || version > Items.NewestItemVersion) return false;
            int count = zpackage.ReadUShort();
            var prefabs = ObjectDB.instance;
            var keep = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < count; i++)
            {
                // Each record's start and length are noted so it can be copied whole later.
                int start = zpackage.GetPos();
                var loaded = ItemDrop.ItemData.Load(zpackage, (Version.Item)version);
                int length = zpackage.GetPos() - start;
                // A record whose hash resolves to no item prefab can never match, so it is always
                // kept.
                var prefab = prefabs != null && loaded.Item1 != 0 ? prefabs.GetItemPrefab(loaded.Item1) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                bool take = false;
                if (drop != null)
                {
                    // The prefab and its shared data come from the record's hash.
                    var item = loaded.Item2;
                    item.m_dropPrefab = prefab;
                    item.m_shared = drop.m_itemData.m_shared;
                    // The first `leave` matches stay in the container.
                    if (match(item))
                    {
                        if (leave > 0) leave--;
                        else take = true;
                    }
                }
                if (!take) keep.Add(new KeyValuePair<int, int>(start, length));
            }
            // Returning the same array lets the caller see by reference that nothing changed and
            // skip the write.
            if (keep.Count == count) { result = data; return true; } // nothing matched: byte for byte what it was
            // Whatever follows the last record is copied after them unchanged.
            int dataEnd = zpackage.GetPos();
            using (var output = new MemoryStream(data.Length))
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(version);
                // The count header is rewritten for the kept records; for example 5 records with 2
                // taken are written as 3.
                writer.Write((ushort)keep.Count);
                foreach (var part in keep)
                    writer.Write(data, part.Key, part.Value); // a record copied whole, not rebuilt
                writer.Write(data, dataEnd, data.Length - dataEnd);
                writer.Flush();
                result = output.ToArray();
            }
            return true;
        }
        catch { result = null; return false; }
    }

    private static Inventory FromBytes(byte[] data)
    {
        if (data == null || data.Length == 0) return null;
        try
        {
            var inv = new Inventory("clanwars_read", null, 100, 100);
            inv.Load(new ZPackage(data));
            return inv;
        }
        catch (Exception ex)
        {
            Log.Debug($"A container's contents could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>Take every item matching a rule out of one container, leaving the first <paramref name="leave"/> matches in place.</summary>
    public static bool TryRemoveAll(ZDO zdo, Func<ItemDrop.ItemData, bool> match, out string reason, int leave = 0)
    {
        reason = null;
        if (zdo == null) { reason = "the container is gone"; return false; }
        ZDO committedOwner = null;
        try
        {
            if (zdo.GetBool(ZDOVars.s_inUse, false)) { reason = "someone has it open"; return false; }
            if (!Take(zdo)) { reason = "it could not be written"; return false; }
            committedOwner = zdo;

            var bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            byte[] kept;
            if (bytes == null || bytes.Length == 0 || !WithoutRecords(bytes, match, leave, out kept))
            { reason = "its contents could not be read"; return false; }
            // Nothing matched, so nothing is written.
            if (kept == bytes) return true;
            return CommitRaw(zdo, bytes, kept, out reason);
        }
        catch (Exception ex)
        {
            Log.Warn($"Taking items out of a container failed: {ex.Message}");
            reason = "it could not be written";
            return false;
        }
        finally
        {
            Release(committedOwner);
        }
    }

    // ----- ownership ---------------------------------------------------------

    private static bool Take(ZDO zdo)
    {
        // Ownership is not taken while world saving is blocked, and each write path then fails
        // before reading.
        if (WorldSaveContext.Blocked) return false;
        try { zdo.SetOwner(ZDOMan.GetSessionID()); return true; }
        catch (Exception ex) { Log.Warn($"Could not take hold of a container: {ex.Message}"); return false; }
    }

    private static bool Release(ZDO zdo)
    {
        try { if (zdo != null) zdo.SetOwner(0L); return true; }
        catch (Exception ex) { Log.Warn($"Could not let go of a container: {ex.Message}"); return false; }
    }

    // Writes that only go through when the container still holds exactly what was read and nobody has it open.

    private static bool Commit(ZDO zdo, byte[] asRead, Inventory inv, out string reason)
        => Commit(zdo, asRead, inv, null, out reason);

    /// <summary>
    /// Commits only if the stored bytes still equal what was read and nobody has the chest open, so
    /// a change made meanwhile by a player is never overwritten.
    /// </summary>
    private static bool Commit(ZDO zdo, byte[] asRead, Inventory inv, string shipmentId, out string reason)
    {
        reason = null;
        if (WorldSaveContext.Blocked) { reason = "the chest could not be written"; return false; }
        var current = zdo.GetByteArray(ZDOVars.s_items, null);
        // Null on both sides counts as equal, so a chest that was empty when read and is still
        // empty can be written.
        if (!Same(asRead, current) || zdo.GetBool(ZDOVars.s_inUse, false))
        { reason = "the chest changed while it was being written; try again in a moment"; return false; }
        var pkg = new ZPackage();
        inv.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        // The receipt rides the same checked write as the stock: if the stock write loses a race,
        // neither the goods nor the receipt have changed.
        if (!string.IsNullOrEmpty(shipmentId) && !HasReceipt(zdo, shipmentId))
        {
            var list = zdo.GetString(ShipmentReceipts, "");
            zdo.Set(ShipmentReceipts, list.Length == 0 ? shipmentId : list + "\n" + shipmentId);
        }
        return true;
    }

    /// <summary>
    /// Same check as Commit, but it writes bytes that were built directly and never passed through
    /// an inventory.
    /// </summary>
    private static bool CommitRaw(ZDO zdo, byte[] asRead, byte[] goods, out string reason)
    {
        reason = null;
        if (WorldSaveContext.Blocked) { reason = "the chest could not be written"; return false; }
        var current = zdo.GetByteArray(ZDOVars.s_items, null);
        if (!Same(asRead, current) || zdo.GetBool(ZDOVars.s_inUse, false))
        { reason = "the chest changed while it was being written; try again in a moment"; return false; }
        zdo.Set(ZDOVars.s_items, goods);
        return true;
    }

    /// <summary>Whether a chest has already had this package committed to it — written in the same write as its stock, so it and the goods cannot disagree.</summary>
    private static bool HasReceipt(ZDO zdo, string shipmentId)
    {
        if (zdo == null || string.IsNullOrEmpty(shipmentId)) return false;
        var list = zdo.GetString(ShipmentReceipts, "");
        if (list.Length == 0) return false;
        for (int at = 0; at <= list.Length;)
        {
            int end = list.IndexOf('\n', at);
            if (end < 0) end = list.Length;
            if (EqualsReceipt(list, at, end - at, shipmentId)) return true;
            if (end == list.Length) break;
            at = end + 1;
        }
        return false;
    }

    /// <summary>An exact-length, ordinal comparison of one entry of the receipt list with a shipment id.</summary>
    private static bool EqualsReceipt(string receipts, int at, int length, string shipmentId)
        => length == shipmentId.Length
            && string.CompareOrdinal(receipts, at, shipmentId, 0, length) == 0;

    private static bool Same(byte[] a, byte[] b)
    {
        // Two nulls are the same; one null and one array are not.
        if (a == null || b == null) return a == null && b == null;
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    private static int Total(Inventory inv)
    {
        int total = 0;
        foreach (var item in inv.GetAllItems()) total += item.m_stack;
        return total;
    }

    public static bool Exists(TradePost post)
    {
        if (post == null || !post.set) return false;
        try { return PostLinks.Resolve(post) != null; }
        catch (Exception ex) { Log.Debug($"A trade post could not be looked up: {ex.Message}"); return false; }
    }

    private static void Add(List<ItemStack> list, string prefab, int amount)
    {
        // Zero and negative amounts are skipped, so totals only hold positive counts.
        if (amount <= 0) return;
        // Merges entries by prefab name, ignoring case.
        foreach (var s in list)
            if (string.Equals(s.prefab, prefab, StringComparison.OrdinalIgnoreCase)) { s.amount += amount; return; }
        list.Add(new ItemStack(prefab, amount));
    }
}
