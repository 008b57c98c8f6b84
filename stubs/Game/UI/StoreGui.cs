// Stand-in for the game's StoreGui (assembly_valheim), written from the mod's calls: the trader window; selling the
// chosen item removes it from the local player's inventory and pays its value in coins.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public TMP_Text m_coinText;
    public Button m_buyButton;
    public ItemDrop.ItemData m_sellItem;
    private ItemDrop m_coinPrefab;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        if (player == null || item == null || m_coinPrefab == null) return;
        int value = item.m_shared.m_value * item.m_stack;
        player.GetInventory().RemoveItem(item);
        m_sellItem = null;
        if (value <= 0) return;
        ItemDrop.ItemData coins = m_coinPrefab.m_itemData.Clone();
        coins.m_dropPrefab = m_coinPrefab.gameObject;
        coins.m_stack = value;
        player.GetInventory().AddItem(coins);
    }

    private ItemDrop.ItemData GetSellableItem() => m_sellItem;

    private int GetPlayerCoins()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_coinPrefab == null) return 0;
        return player.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);
    }
}
