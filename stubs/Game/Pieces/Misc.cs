// Stand-in for the game's MapTable, ItemStand, ArmorStand, Sign, Switch, Plant, Trader, Vegvisir and CircleProjector (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MapTable : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
    /// <summary>
    /// Takes any item here; the game's stand checks its list of supported items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) => item != null;
}

public class ArmorStand : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) => item != null;
}

public class Sign : MonoBehaviour
{
}

public class Switch : MonoBehaviour
{
    public string m_name = "";

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
}

public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public int m_price = 1;
    }

    private List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
}

public class Vegvisir : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public GameObject m_prefab;
    public int m_nrOfSegments = 20;
}
