// Stand-in for the game's ZRoutedRpc (assembly_valheim), written from the mod's calls.
// Several peers can live in one process: each peer has its own ZRoutedRpc (its own handlers), kept in a static
// registry by peer id. A message is written to a ZPackage (id, sender, target, target object, method hash,
// arguments); a client's message passes through the server's RPC_RoutedRPC (on the server's ZRpc for that peer,
// found in ZNet.instance's peers) and is then delivered to the target peer, or to every peer for Everybody (0).
// While a handler runs, ZRoutedRpc.instance, the session id and the local player (the player whose character the
// peer owns) are the receiving peer's, as in that peer's own game, so its replies carry that peer's id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private static readonly Dictionary<long, ZRoutedRpc> s_peers = new Dictionary<long, ZRoutedRpc>();
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly bool m_server;
    private long m_id;
    private long m_rpcMsgID = 1;

    // Creates this peer's routed RPC and adds it to the registry; the first one made becomes instance.
    public ZRoutedRpc(long peerID, bool server)
    {
        m_id = peerID;
        m_server = server;
        s_peers[peerID] = this;
        if (instance == null) instance = this;
    }

    public long GetID() => m_id;
    public bool IsServer() => m_server;
    public static ZRoutedRpc Get(long peerID) => s_peers.TryGetValue(peerID, out var r) ? r : null;
    public static IEnumerable<ZRoutedRpc> All => new List<ZRoutedRpc>(s_peers.Values);

    // Removes this peer from the registry (disconnect or shutdown).
    public void Remove()
    {
        if (s_peers.TryGetValue(m_id, out var r) && r == this) s_peers.Remove(m_id);
        if (instance == this) instance = null;
    }

    public static void Reset() { s_peers.Clear(); instance = null; }

    private long GetServerPeerID()
    {
        foreach (var r in s_peers.Values) if (r.m_server) return r.m_id;
        return 0L;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (var p in parameters ?? new object[0]) args.WriteObject(p);
        var pkg = new ZPackage();
        pkg.Write(m_rpcMsgID++);
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(targetZDO);
        pkg.Write(methodName.GetStableHashCode());
        pkg.Write(args);
        byte[] data = pkg.GetArray();

        // The sender handles a message to everybody, or to itself, at once.
        if (targetPeerID == Everybody || targetPeerID == m_id) Deliver(this, data);
        if (targetPeerID == m_id) return;
        if (m_server) { Route(data); return; }
        ZRoutedRpc server = Get(GetServerPeerID());
        if (server == null) return;
        ZRpc rpc = ZNet.instance != null ? ZNet.instance.GetPeer(m_id)?.m_rpc : null;
        server.RPC_RoutedRPC(rpc, new ZPackage(data));
    }

    // Server side: a routed message arriving from a client connection.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        var head = new ZPackage(data);
        head.ReadLong();
        head.ReadLong();
        long target = head.ReadLong();
        if (target == m_id || target == Everybody) Deliver(this, data);
        if (target != m_id) Route(data);
    }

    private void Route(byte[] data)
    {
        var head = new ZPackage(data);
        head.ReadLong();
        long sender = head.ReadLong();
        long target = head.ReadLong();
        if (target == Everybody)
        {
            foreach (var peer in All)
                if (peer != this && peer.m_id != sender) Deliver(peer, data);
        }
        else if (s_peers.TryGetValue(target, out var peer) && peer != this) Deliver(peer, data);
    }

    private static void Deliver(ZRoutedRpc peer, byte[] data) => peer.HandleRoutedRPC(new ZPackage(data));

    private void HandleRoutedRPC(ZPackage pkg)
    {
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        ZDOID targetZDO = pkg.ReadZDOID();
        int hash = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        ZRoutedRpc before = instance;
        long session = ZDOMan.GetSessionID();
        Player local = Player.m_localPlayer;
        instance = this;
        ZDOMan.instance?.SetSessionID(m_id);
        Player.m_localPlayer = Player.GetAllPlayers().Find(p => p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == m_id) ?? local;
        try
        {
            if (!targetZDO.IsNone())
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
                ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                view?.HandleRoutedRPC(sender, hash, args);
            }
            else if (m_functions.TryGetValue(hash, out var f)) Call(f, sender, args);
        }
        finally { instance = before; ZDOMan.instance?.SetSessionID(session); Player.m_localPlayer = local; }
    }

    // Runs a handler whose first parameter is the sender id, reading the rest from the package by type.
    internal static void Call(Delegate f, long sender, ZPackage args)
    {
        var generic = f.GetType().GetGenericArguments();
        var values = new object[generic.Length];
        values[0] = sender;
        for (int i = 1; i < generic.Length; i++) values[i] = args.ReadObject(generic[i]);
        // As in the game, a failing handler is logged and does not reach the sender.
        try { f.DynamicInvoke(values); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogError("RPC handler failed: " + (e.InnerException ?? e)); }
    }
}
