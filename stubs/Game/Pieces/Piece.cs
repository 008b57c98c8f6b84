// Stand-in for the game's Piece and PieceTable (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel > 1 ? (qualityLevel - 1) * m_amountPerLevel : m_amount;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_harvest;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public long GetCreator()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_creator, uid);
    }

    /// <summary>
    /// Always true here; the game's piece refuses removal of, for example, a chest still holding
    /// items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        foreach (Requirement req in m_resources)
        {
            if (req == null || req.m_resItem == null || !req.m_recover) continue;
            for (int i = 0; i < req.m_amount; i++)
                Object.Instantiate(req.m_resItem.gameObject, transform.position, Quaternion.identity);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
