// Stand-in for the game's ObjectDB (assembly_valheim), written from the mod's calls: the item prefabs and
// status effects, with lookups by name and name hash rebuilt by UpdateRegisters.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance => s_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        m_terrainOps.Clear();
        foreach (GameObject item in m_items)
        {
            TerrainOp op = item != null ? item.GetComponent<TerrainOp>() : null;
            if (op != null) m_terrainOps.Add(op);
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
    {
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared == shared) return item;
        }
        return null;
    }
}
