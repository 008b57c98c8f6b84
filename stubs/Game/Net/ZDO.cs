// Stand-in for the game's ZDO and ZDOExtraData (assembly_valheim), written from the mod's calls:
// typed values by key name (stable hash) and by key hash, owner, prefab, position, revisions.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Target = 3 }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> s_connections = new Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>>();
    // Copies taken by ZDOMan.PrepareSave, written by ZDOMan.SaveChunks.
    private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    // Key hashes that are never saved.
    private static HashSet<int> s_sessionOnly = new HashSet<int>();

    internal static bool TryGet<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        value = default;
        return table.TryGetValue(id, out var values) && values.TryGetValue(hash, out value);
    }

    internal static void Put<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out var values)) table[id] = values = new BinarySearchDictionary<int, T>();
        values[hash] = value;
    }

    internal static Dictionary<ZDOID, BinarySearchDictionary<int, float>> Floats => s_floats;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> Vec3s => s_vec3;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> Quats => s_quats;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, int>> Ints => s_ints;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, long>> Longs => s_longs;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, string>> Strings => s_strings;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> ByteArrays => s_byteArrays;
    internal static Dictionary<ZDOID, KeyValuePair<ConnectionType, ZDOID>> Connections => s_connections;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, string>> SaveStrings => s_saveStrings;
    internal static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> SaveByteArrays => s_saveByteArrays;
    public static bool IsSessionOnly(int hash) => s_sessionOnly.Contains(hash);

    public static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id);
        s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id); s_connections.Remove(id);
    }

    public static void Reset()
    {
        s_floats.Clear(); s_vec3.Clear(); s_quats.Clear(); s_ints.Clear(); s_longs.Clear(); s_strings.Clear();
        s_byteArrays.Clear(); s_connections.Clear(); s_saveStrings.Clear(); s_saveByteArrays.Clear(); s_sessionOnly.Clear();
    }
}

public class ZDO
{
    public enum ObjectType : byte { Default = 0, Prioritized = 1, Solid = 2, Terrain = 3 }

    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    internal bool m_destroyed;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public bool IsValid() => !m_destroyed && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    private void Changed() { DataRevision++; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; Changed(); } }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector) { ZDOMan.instance?.MoveSector(this, m_sector, sector); m_sector = sector; }
        Changed();
    }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; Changed(); }
    public Vector2s GetSector() => m_sector;
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.SectorOf(m_sector);

    // Setters by key name and by key hash.
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) { Set((name + "_u").GetStableHashCode(), value.UserID); Set((name + "_i").GetStableHashCode(), (long)value.ID); }
    public void Set(int hash, float value) { ZDOExtraData.Put(ZDOExtraData.Floats, m_uid, hash, value); Changed(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { ZDOExtraData.Put(ZDOExtraData.Ints, m_uid, hash, value); Changed(); }
    public void Set(int hash, long value) { ZDOExtraData.Put(ZDOExtraData.Longs, m_uid, hash, value); Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { ZDOExtraData.Put(ZDOExtraData.Strings, m_uid, hash, value); Changed(); }
    public void Set(int hash, byte[] value) { ZDOExtraData.Put(ZDOExtraData.ByteArrays, m_uid, hash, value); Changed(); }
    public void Set(int hash, Vector3 value) { ZDOExtraData.Put(ZDOExtraData.Vec3s, m_uid, hash, value); Changed(); }
    public void Set(int hash, Quaternion value) { ZDOExtraData.Put(ZDOExtraData.Quats, m_uid, hash, value); Changed(); }

    // Getters by key name and by key hash.
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name)
    {
        long user = GetLong((name + "_u").GetStableHashCode(), 0L);
        long id = GetLong((name + "_i").GetStableHashCode(), 0L);
        return new ZDOID(user, (uint)id);
    }
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.TryGet(ZDOExtraData.Floats, m_uid, hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.Ints, m_uid, hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.TryGet(ZDOExtraData.Longs, m_uid, hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ZDOExtraData.TryGet(ZDOExtraData.Ints, m_uid, hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.TryGet(ZDOExtraData.Strings, m_uid, hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.TryGet(ZDOExtraData.ByteArrays, m_uid, hash, out byte[] v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.Vec3s, m_uid, hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.Quats, m_uid, hash, out Quaternion v) ? v : defaultValue;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => ZDOExtraData.Connections.TryGetValue(m_uid, out var c) && c.Key == type ? c.Value : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (type == ZDOExtraData.ConnectionType.None || target.IsNone()) ZDOExtraData.Connections.Remove(m_uid);
        else ZDOExtraData.Connections[m_uid] = new KeyValuePair<ZDOExtraData.ConnectionType, ZDOID>(type, target);
        Changed();
    }

    public override string ToString() => m_uid.ToString();
}
