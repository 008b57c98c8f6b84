// Stand-in for the game's ZNetScene (assembly_valheim), written from the mod's calls: the network prefabs by name
// hash, the live object of each ZDO, and (each Update) an object spawned for every ZDO that has none yet.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    // Registers the prefab lists by name hash; the mod's Awake postfixes add their own prefabs after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo); }

    // Destroys the object and, for a networked one, its ZDO.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            if (zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => true;

    private void Update() => CreateObjects();

    // Spawns the object of every ZDO whose prefab is known and that has no live object yet.
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.AllZDOs()))
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
        ZNetView.s_nextZDO = zdo;
        try
        {
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            if (!m_instances.ContainsKey(zdo)) m_instances[zdo] = go.GetComponent<ZNetView>();
            return go;
        }
        finally { ZNetView.s_nextZDO = null; }
    }
}
