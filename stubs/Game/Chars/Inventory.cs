// Stand-in for the game's Inventory (assembly_valheim), written from the mod's calls:
// a grid of item stacks with add, remove, count and find, saved and loaded through a ZPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private const int SaveVersion = 108;

    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is dropped in this stub, while the game's inventory keeps it for its
    /// UI.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(true, false); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public int GetEmptySlots()
    {
        int free = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) free++;
        return free;
    }

    public bool HaveEmptySlot() => FindEmptySlot(out _);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a != null && b != null && a.m_shared != null && b.m_shared != null && a.m_shared.m_name == b.m_shared.m_name
           && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private int FreeStackSpace(ItemDrop.ItemData like)
    {
        int space = 0;
        foreach (var item in m_inventory)
            if (item != like && SameKind(item, like)) space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    /// <summary>
    /// matchWorldLevel is ignored here, so stacks of every world level are counted; the game's
    /// version can restrict the count by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared != null && item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        int room = FreeStackSpace(item) + GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        if (room < item.m_stack) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var held in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (held == item || !SameKind(held, item)) continue;
                int move = Math.Min(item.m_stack, held.m_shared.m_maxStackSize - held.m_stack);
                if (move <= 0) continue;
                held.m_stack += move;
                item.m_stack -= move;
            }
        }
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            int size = Math.Max(1, item.m_shared.m_maxStackSize);
            ItemDrop.ItemData put = item.m_stack > size ? item.Clone() : item;
            put.m_stack = Math.Min(item.m_stack, size);
            put.m_gridPos = pos;
            m_inventory.Add(put);
            if (put == item) break;
            item.m_stack -= put.m_stack;
        }
        Changed(true, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    /// <summary>
    /// setPickedUp is ignored in this stub, so no picked-up flag is ever set on the item, unlike
    /// the game's version.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool setPickedUp)
    {
        if (item == null || item.m_shared == null || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData put = amount < item.m_stack ? item.Clone() : item;
            put.m_stack = amount;
            put.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(put);
        }
        else
        {
            if (!SameKind(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        Changed(true, false);
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool noStack, bool silent)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, Math.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = Game.m_worldLevel;
        bool added = position.x >= 0 && position.y >= 0 ? AddItem(item, position) : AddItem(item);
        return added ? item : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null) return;
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        if (!AddItem(moved, amount, x, y, false)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        if (fromInventory == null) return;
        foreach (var item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
            if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed(true, false);
        fromInventory.Changed(true, false);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored here, so stacks of any world level are taken, unlike the game's
    /// version.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared == null || item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed(true, false);
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var item in m_inventory)
            if (item.m_shared != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && item.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
                return item;
        return null;
    }

    /// <summary>
    /// Both flags are ignored and no total weight is kept; the game's version also recomputes the
    /// inventory's weight before notifying listeners.
    /// </summary>
    private void Changed(bool updateWeight, bool silent)
    {
        m_onChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var item in m_inventory) item.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var loaded = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            GameObject prefab = ObjectDB.instance != null && loaded.Item1 != 0 ? ObjectDB.instance.GetItemPrefab(loaded.Item1) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = loaded.Item2;
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
            if (item.m_variant >= Math.Max(1, item.m_shared.m_variants)) item.m_variant = 0;
            m_inventory.Add(item);
        }
        Changed(true, true);
    }
}
