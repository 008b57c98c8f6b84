// Stand-in for the game's ZoneSystem (assembly_valheim), written from the mod's calls: zones of m_zoneSize metres,
// sector and save-chunk indexes, locations, global keys. Every zone counts as loaded; ground height comes from
// WorldGenerator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { DeathKeepEquip, DeathDeleteUnequipped, NoBossPortals, activeBosses, defeated_dragon }

public class ZoneSystem : MonoBehaviour
{
    public const float c_zoneSize = 64f;

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;
        public Vector2s Zone;
        public bool Equals(SectorIndex o) => Sector == o.Sector && Zone == o.Zone;
        public override bool Equals(object obj) => obj is SectorIndex o && Equals(o);
        public override int GetHashCode() => Zone.GetHashCode();
    }

    // A save chunk: the zones (x, y) >> Size.
    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public int X;
        public int Y;
        public byte Size;
        public ChunkIndex(int x, int y, byte size) { X = x; Y = y; Size = size; }
        public bool Equals(ChunkIndex o) => X == o.X && Y == o.Y && Size == o.Size;
        public override bool Equals(object obj) => obj is ChunkIndex o && Equals(o);
        public override int GetHashCode() => X * 73856093 ^ Y * 19349663 ^ Size;
    }

    public class ZoneLocation
    {
        public string m_name = "";
        public string m_prefabName = "";
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public float m_zoneSize = c_zoneSize;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public bool LocationsGenerated { get; set; } = true;
    private HashSet<string> m_globalKeys = new HashSet<string>();
    private Dictionary<string, float> m_globalKeyValues = new Dictionary<string, float>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + c_zoneSize / 2f) / c_zoneSize), Mathf.FloorToInt((point.z + c_zoneSize / 2f) / c_zoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_zoneSize, 0f, zone.y * c_zoneSize);

    public static SectorIndex SectorOf(Vector2s zone)
    {
        int index = ZDOMan.SectorToIndex(zone);
        return new SectorIndex { Sector = index < 0 ? uint.MaxValue : (uint)index, Zone = zone };
    }

    public static ChunkIndex GetZonesChunk(SectorIndex sector) => new ChunkIndex(sector.Zone.x, sector.Zone.y, 0);
    public static ChunkIndex ChunkIndexFromIndexAndSize(ChunkIndex index, byte size) => new ChunkIndex(index.X >> size, index.Y >> size, size);

    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2s zone) => true;

    /// <summary>
    /// This stub always returns true, with height 0 when no WorldGenerator exists; the game's
    /// version raycasts against loaded terrain and returns false where nothing is hit.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out float h) ? h : p.y;

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// This stub takes the matching instance nearest the world origin; the game looks the name up
    /// in the location icons the server sends.
    /// </summary>
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        bool found = FindClosestLocation(name, Vector3.zero, out LocationInstance li);
        pos = found ? li.m_position : Vector3.zero;
        return found;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(GlobalKeys key, out float value) => GetGlobalKey(key.ToString(), out value);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(string name, out float value)
    {
        value = 0f;
        name = name.ToLowerInvariant();
        if (!m_globalKeys.Contains(name)) return false;
        m_globalKeyValues.TryGetValue(name, out value);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGlobalKey(string name)
    {
        string key = name.ToLowerInvariant();
        int space = key.IndexOf(' ');
        if (space > 0)
        {
            float.TryParse(key.Substring(space + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v);
            key = key.Substring(0, space);
            m_globalKeyValues[key] = v;
        }
        m_globalKeys.Add(key);
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name) => SetGlobalKey(name);

}
