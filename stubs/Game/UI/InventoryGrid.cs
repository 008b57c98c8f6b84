// Stand-in for the game's InventoryGrid (assembly_valheim), written from the mod's calls: a grid view of an inventory.
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
