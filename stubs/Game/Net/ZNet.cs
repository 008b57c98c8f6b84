// Stand-in for the game's ZNet (assembly_valheim), written from the mod's calls: the server role, the world, the
// connected peers and the player list, and the world save (SaveWorld on the main thread, SaveWorldThread on a worker).
// A host runs one ZNet in-process (the server) and adds each other player as a peer with AddPeer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs one world in-process, with the host as the server. StartServer clears the routed-RPC
/// registry, creates the host's ZRoutedRpc and ZDOMan, then loads the DB file: a double net time
/// followed by ZDOMan's data, the same layout SaveWorldThread writes. AddPeer wires each joining
/// player through a connected ZRpc pair; RPC_PeerInfo marks that peer ready and rebuilds m_players.
/// On a server, Update rebuilds the list every 2 seconds and sends it as "PlayerList" to ready
/// peers, in the layout ReadPlayerInfo mirrors: count, then name, user id, ZDOID, a flag, and a
/// position only when the flag is set. SaveWorld waits for a running save thread before starting a
/// new one. Shutdown disconnects peers from a copy of the list, because Disconnect removes them
/// from m_peers.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected }

    public struct PlayerInfo
    {
        public string m_name;
        public Splatform.PlatformUserID m_userInfo;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private static ZNet s_instance;
    public static ZNet instance => s_instance;
    public static bool m_loadError;
    public static event Action WorldSaveStarted;

    public bool m_isServer = true;
    public bool m_isDedicated;
    public World m_world;
    private long m_uid;
    private List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private List<PlayerInfo> m_players = new List<PlayerInfo>();
    private HashSet<string> m_adminList = new HashSet<string>();
    private Vector3 m_referencePosition;
    private bool m_publicReferencePosition;
    private ZDOID m_characterID = ZDOID.None;
    private Thread m_saveThread;
    private double m_netTime;
    private float m_playerListTimer;

    private void Awake()
    {
        s_instance = this;
        m_loadError = false;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    // The host's start of a world as its server: this peer's id, its ZRoutedRpc and the world's ZDOMan.
    public void StartServer(World world, long uid, bool dedicated = false)
    {
        m_world = world;
        m_uid = uid;
        m_isServer = true;
        m_isDedicated = dedicated;
        ZRoutedRpc.Reset();
        ZRoutedRpc.instance = new ZRoutedRpc(uid, true);
        new ZDOMan(uid);
        ServerLoadWorld();
    }

    // Loads the world's objects saved by SaveWorld, if any.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        m_loadError = false;
        string path = m_world?.GetDBPath();
        if (path == null || !File.Exists(path) || ZDOMan.instance == null) return;
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                m_netTime = reader.ReadDouble();
                ZDOMan.instance.Load(reader);
            }
        }
        catch (Exception e) { m_loadError = true; Debug.LogError("World load failed: " + e); }
    }

    // A remote player joining: a connected ZRpc pair, the server's peer for it (in m_peers), the player's own
    // ZRoutedRpc, OnNewConnection, then the peer info. beforePeerInfo gets the client's end of the connection
    // (to register its handlers and send its introduction). Returns the server's peer; IsReady() unless refused.
    public ZNetPeer AddPeer(long uid, string playerName, string hostName, ZDOID characterID, Action<ZRpc> beforePeerInfo = null)
    {
        var socket = new ZLocalSocket(hostName);
        var peer = new ZNetPeer(socket, false) { m_uid = uid, m_playerName = playerName ?? "", m_characterID = characterID };
        var clientEnd = new ZRpc(socket);
        ZRpc.Connect(peer.m_rpc, clientEnd);
        m_peers.Add(peer);
        if (ZRoutedRpc.Get(uid) == null) new ZRoutedRpc(uid, false);
        OnNewConnection(peer);
        beforePeerInfo?.Invoke(clientEnd);
        RPC_PeerInfo(peer.m_rpc, new ZPackage());
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_ready = true;
        UpdatePlayerList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZRoutedRpc.Get(peer.m_uid)?.Remove();
        peer.m_rpc.Disconnect();
        UpdatePlayerList();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => m_uid;
    public ZDOID LocalPlayerCharacterID => m_characterID;
    public void SetCharacterID(ZDOID id) => m_characterID = id;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPublicReferencePosition(bool pub) => m_publicReferencePosition = pub;

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) { foreach (var p in m_peers) if (p.m_uid == uid) return p; return null; }
    public ZNetPeer GetPeer(ZRpc rpc) { foreach (var p in m_peers) if (p.m_rpc == rpc) return p; return null; }
    public ZNetPeer GetServerPeer() { foreach (var p in m_peers) if (p.m_server) return p; return null; }

    public string GetWorldName() => m_world?.m_name;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);
    public void AddAdmin(string hostName) => m_adminList.Add(hostName);

    // Network time, advanced by Update from Time.deltaTime.
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double seconds) => m_netTime = seconds;

    private void Update()
    {
        m_netTime += Time.deltaTime;
        m_playerListTimer += Time.deltaTime;
        if (m_isServer && m_playerListTimer >= 2f) { m_playerListTimer = 0f; SendPlayerList(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetPlayerByPlatformUserID(Splatform.PlatformUserID platformUserID, out PlayerInfo playerInfo)
    {
        foreach (var p in m_players)
            if (p.m_userInfo.m_userID == platformUserID.m_userID) { playerInfo = p; return true; }
        playerInfo = default;
        return false;
    }

    // Rebuilds m_players from the host's own character and the ready peers.
    private void UpdatePlayerList()
    {
        m_players.Clear();
        if (!m_isDedicated && Player.m_localPlayer != null)
            m_players.Add(new PlayerInfo
            {
                m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = m_characterID,
                m_publicPosition = m_publicReferencePosition, m_position = m_referencePosition
            });
        foreach (var peer in m_peers)
            if (peer.IsReady())
                m_players.Add(new PlayerInfo
                {
                    m_name = peer.m_playerName,
                    m_userInfo = new Splatform.PlatformUserID(peer.m_socket?.GetHostName()),
                    m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos, m_position = peer.m_refPos
                });
    }

    private ZPackage WritePlayerInfo(List<PlayerInfo> players)
    {
        var pkg = new ZPackage();
        pkg.Write(players.Count);
        foreach (var p in players)
        {
            pkg.Write(p.m_name ?? "");
            pkg.Write(p.m_userInfo.m_userID ?? "");
            pkg.Write(p.m_characterID);
            pkg.Write(p.m_publicPosition);
            if (p.m_publicPosition) pkg.Write(p.m_position);
        }
        return pkg;
    }

    public static List<PlayerInfo> ReadPlayerInfo(ZPackage pkg)
    {
        var list = new List<PlayerInfo>();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var p = new PlayerInfo { m_name = pkg.ReadString() };
            p.m_userInfo = new Splatform.PlatformUserID(pkg.ReadString());
            p.m_characterID = pkg.ReadZDOID();
            p.m_publicPosition = pkg.ReadBool();
            if (p.m_publicPosition) p.m_position = pkg.ReadVector3();
            list.Add(p);
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPlayerList()
    {
        UpdatePlayerList();
        if (m_peers.Count == 0) return;
        ZPackage pkg = WritePlayerInfo(m_players);
        foreach (var peer in m_peers) if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOtherPublicPlayers(List<PlayerInfo> playerList)
    {
        foreach (var p in m_players)
            if (p.m_publicPosition && p.m_characterID != m_characterID) playerList.Add(p);
    }

    // Saves the world: ZDOMan.PrepareSave on this thread, then the chunks and the OK marker on m_saveThread.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null && m_saveThread.IsAlive) { m_saveThread.Join(); }
        WorldSaveStarted?.Invoke();
        ZDOMan.instance?.PrepareSave();
        PersistentEventSystem.PrepareSave();
        m_saveThread = new Thread(SaveWorldThread);
        m_saveThread.Start();
        if (sync) m_saveThread.Join();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorldThread()
    {
        bool ok = false;
        SaveSystem.BeginSave();
        try
        {
            string path = m_world?.GetDBPath();
            if (path != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var writer = new FileWriter(path);
                writer.m_binary.Write(m_netTime);
                ZDOMan.instance?.SaveChunks(writer.m_binary);
                writer.Finish();
                var marker = new FileWriter(Path.Combine(Path.GetDirectoryName(path), SaveSystem.MainOKFileName(false)));
                marker.m_binary.Write(DateTime.UtcNow.Ticks);
                marker.Finish();
                ok = writer.Status == FileWriter.WriterStatus.Finished && marker.Status == FileWriter.WriterStatus.Finished;
            }
        }
        finally { SaveSystem.EndSave(ok); }
    }

    // Ends the world: saves it (on a server), lets peers go and drops the per-process network state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) SaveWorld(true);
        else if (m_saveThread != null && m_saveThread.IsAlive) m_saveThread.Join();
        foreach (var peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
        ZDOMan.instance?.Shutdown();
        ZRoutedRpc.Reset();
    }
}
