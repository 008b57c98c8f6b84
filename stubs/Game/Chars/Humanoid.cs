// Stand-in for the game's Humanoid (assembly_valheim), written from the mod's calls:
// an inventory and equipment slots (what is worn written to the character's data); equip, unequip, drop and pick up.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;

    // Each character its own inventory, as the game's Awake makes it (a copied character would share the prefab's).
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem
        || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem
        || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, as in UnequipItem, so no equip effects play,
    /// while the game plays the item's equip effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false); m_rightItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    // What is worn is written to the character's data (as the game's VisEquipment does), where others read it.
    private void SetupEquipment()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        int Hash(ItemDrop.ItemData i) => i?.m_dropPrefab != null ? i.m_dropPrefab.name.GetStableHashCode() : 0;
        zdo.Set(ZDOVars.s_rightItem, Hash(m_rightItem)); zdo.Set(ZDOVars.s_leftItem, Hash(m_leftItem));
        zdo.Set(ZDOVars.s_chestItem, Hash(m_chestItem)); zdo.Set(ZDOVars.s_legItem, Hash(m_legItem));
        zdo.Set(ZDOVars.s_helmetItem, Hash(m_helmetItem)); zdo.Set(ZDOVars.s_shoulderItem, Hash(m_shoulderItem));
        zdo.Set(ZDOVars.s_utilityItem, Hash(m_utilityItem)); zdo.Set(ZDOVars.s_trinketItem, Hash(m_trinketItem));
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    /// <summary>
    /// autoequip and autoPickupDelay are ignored in this stub, so a picked-up item is only added to
    /// the inventory; the game can equip a picked-up weapon when autoequip is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item)) return false;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null) nview.Destroy();
        else UnityEngine.Object.Destroy(go);
        return true;
    }
}
