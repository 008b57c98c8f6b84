// Stand-in for the game's Game (assembly_valheim), written from the mod's calls: the running world's session
// (player profile, respawn, logout) with the methods the mod patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public static int m_worldLevel;
    public static float m_foodRate = 1f;

    public GameObject m_playerPrefab;
    public List<int> PortalPrefabHash = new List<int>();
    private PlayerProfile m_playerProfile;
    private float m_respawnWait = -1f;
    private bool m_respawnAfterDeath;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The world start; the mod's postfix sets up its world state here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance?.Register<string, Vector3, string, int>("DiscoverClosestLocation", RPC_DiscoverClosestLocation);
        UpdateNoMap();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    // Spawns the local player's character from m_playerPrefab.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        // The character is the profile's: its id and name come from the character file.
        if (m_playerProfile != null) player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        Player.m_localPlayer = player;
        if (ZNet.instance != null) ZNet.instance.SetCharacterID(player.GetZDOID());
        return player;
    }

    /// <summary>
    /// setLogoutPoint and logout are ignored here; the game stores the player's position as the
    /// logout point when setLogoutPoint is true.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnWait = delay;
        m_respawnAfterDeath = afterDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _RequestRespawn()
    {
        m_respawnWait = -1f;
        Vector3 point = m_playerProfile != null && m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : Vector3.zero;
        Bed bed = FindBedNearby(point, 5f);
        if (bed != null) point = bed.transform.position;
        SpawnPlayer(point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Bed FindBedNearby(Vector3 point, float maxDistance)
    {
        foreach (Bed bed in Object.FindObjectsOfType<Bed>())
            if (Vector3.Distance(bed.transform.position, point) <= maxDistance) return bed;
        return null;
    }

    private void Update()
    {
        if (m_respawnWait < 0f) return;
        m_respawnWait -= Time.deltaTime;
        if (m_respawnWait <= 0f) _RequestRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        ContinueLogout(save, changeToStartScene);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ContinueLogout(bool save, bool shouldExit)
    {
        if (save) SavePlayerProfile(true, true);
        if (shouldExit && ZNet.instance != null) ZNet.instance.Shutdown(save);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit()
    {
        Logout(true, true);
    }

    /// <summary>
    /// Empty in this stub; the game finds the nearest location of that name and pins it on the map.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverClosestLocation(long sender, string name, Vector3 point, string pinName, int pinType)
    {
    }

    /// <summary>
    /// Empty in this stub, so m_noMap keeps whatever value was set; the game sets it from the
    /// world's nomap key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNoMap()
    {
    }
}
