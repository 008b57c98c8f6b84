// Stand-in for the game's ZRpc, ZNetPeer and ISocket (assembly_valheim), written from the mod's calls.
// A ZRpc is one end of an in-process connection: Invoke on one end runs the handler registered on the other end
// (the arguments go through a ZPackage, as on the wire).
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

// An in-process socket that only knows the remote host name (the platform user id).
public class ZLocalSocket : ISocket
{
    private readonly string m_hostName;
    public ZLocalSocket(string hostName) { m_hostName = hostName ?? ""; }
    public string GetHostName() => m_hostName;
}

public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private ZRpc m_remote;
    private ISocket m_socket;

    public ZRpc(ISocket socket = null) { m_socket = socket; }

    // Two connected ends: a.Invoke reaches b's handlers and b.Invoke reaches a's.
    public static void Connect(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }

    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_remote != null;
    public float GetTimeSinceLastPing() => 0f;
    public void Disconnect() { if (m_remote != null) { m_remote.m_remote = null; m_remote = null; } }

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters ?? new object[0]) pkg.WriteObject(p);
        m_remote?.Receive(method.GetStableHashCode(), new ZPackage(pkg.GetArray()));
    }

    private void Receive(int hash, ZPackage pkg)
    {
        if (!m_functions.TryGetValue(hash, out var f)) return;
        var generic = f.GetType().GetGenericArguments();
        var args = new object[generic.Length];
        args[0] = this;
        for (int i = 1; i < generic.Length; i++) args[i] = pkg.ReadObject(generic[i]);
        f.DynamicInvoke(args);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public bool m_ready;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_publicRefPos;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_ready;
}
