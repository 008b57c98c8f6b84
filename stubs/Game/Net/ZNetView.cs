// Stand-in for the game's ZNetView (assembly_valheim), written from the mod's calls: the network view of an object,
// holding its ZDO (a new one when the object is made, or the ZDO ZNetScene is spawning it for) and its RPC handlers.
// InvokeRPC delivers to this view's own handlers (one world per process), the sender being the local peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene while it instantiates an object for an existing ZDO.
    internal static ZDO s_nextZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null || !gameObject.activeInHierarchy) return;
        if (s_nextZDO != null) { m_zdo = s_nextZDO; s_nextZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        var pkg = new ZPackage();
        foreach (var p in parameters ?? new object[0]) pkg.WriteObject(p);
        long sender = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetID() : ZDOMan.GetSessionID();
        HandleRoutedRPC(sender, method.GetStableHashCode(), new ZPackage(pkg.GetArray()));
    }

    internal void HandleRoutedRPC(long sender, int hash, ZPackage args)
    {
        if (m_functions.TryGetValue(hash, out var f)) ZRoutedRpc.Call(f, sender, args);
    }
}
