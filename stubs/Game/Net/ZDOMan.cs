// Stand-in for the game's ZDOMan (assembly_valheim), written from the mod's calls: the world's object table
// (create, find by id, destroy, sector queries), plus the save steps the mod patches (PrepareSave, SaveChunks).
// One ZDOMan holds the whole world; peers in the same process share it, m_sessionID is the local peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public struct SimulationDistance
{
    public int m_area;
    public int m_distantArea;
    public bool m_minimum;
    public SimulationDistance(int area, int distantArea, bool minimum) { m_area = area; m_distantArea = distantArea; m_minimum = minimum; }
}

public class ZDOMan
{
    public const int c_sectorWidth = 512;

    public class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        public Dictionary<ZDO, byte[]> m_fixed = new Dictionary<ZDO, byte[]>();
    }

    private static ZDOMan s_instance;
    public static ZDOMan instance => s_instance;

    private long m_sessionID;
    private uint m_nextUid = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[c_sectorWidth * c_sectorWidth];
    private Dictionary<Vector2s, List<ZDO>> m_objectsByOutsideSector = new Dictionary<Vector2s, List<ZDO>>();
    private SaveData m_saveData;

    // A new world: fresh object and value tables.
    public ZDOMan(long sessionID)
    {
        ZDOExtraData.Reset();
        m_sessionID = sessionID;
        s_instance = this;
    }

    public static long GetSessionID() => s_instance != null ? s_instance.m_sessionID : 0L;
    public void SetSessionID(long sessionID) => m_sessionID = sessionID;
    public int NrOfObjects() => m_objectsByID.Count;
    public IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values;

    public static int SectorToIndex(Vector2s s)
    {
        int x = s.x + c_sectorWidth / 2, y = s.y + c_sectorWidth / 2;
        return x < 0 || y < 0 || x >= c_sectorWidth || y >= c_sectorWidth ? -1 : y * c_sectorWidth + x;
    }

    private List<ZDO> SectorList(Vector2s sector, bool create)
    {
        int index = SectorToIndex(sector);
        if (index >= 0)
        {
            if (m_objectsBySector[index] == null && create) m_objectsBySector[index] = new List<ZDO>();
            return m_objectsBySector[index];
        }
        if (!m_objectsByOutsideSector.TryGetValue(sector, out var list) && create) m_objectsByOutsideSector[sector] = list = new List<ZDO>();
        return list;
    }

    internal void MoveSector(ZDO zdo, Vector2s from, Vector2s to)
    {
        SectorList(from, false)?.Remove(zdo);
        SectorList(to, true).Add(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(m_sessionID, m_nextUid++);
        return CreateNewZDO(id, position, prefabHash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO(uid, position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHashIn);
        m_objectsByID[uid] = zdo;
        SectorList(zdo.GetSector(), true).Add(zdo);
        if (uid.UserID == m_sessionID && uid.ID >= m_nextUid) m_nextUid = uid.ID + 1;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    }

    // The owner removes its object; an object owned by another peer leaves as that peer's destroy message would.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.ContainsKey(zdo.m_uid)) return;
        if (zdo.HasOwner() && !zdo.IsOwner()) { HandleDestroyedZDO(zdo.m_uid); return; }
        Remove(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo != null) Remove(zdo);
    }

    private void Remove(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        SectorList(zdo.GetSector(), false)?.Remove(zdo);
        ZDOExtraData.Release(zdo.m_uid);
        zdo.m_destroyed = true;
        ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null)
        {
            ZNetScene.instance.RemoveInstance(zdo, view);
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = Math.Max(0, distance.m_area);
        int far = near + Math.Max(0, distance.m_distantArea);
        for (int dy = -far; dy <= far; dy++)
            for (int dx = -far; dx <= far; dx++)
            {
                var list = SectorList(new Vector2s(sector.x + dx, sector.y + dy), false);
                if (list == null) continue;
                bool inNear = Math.Abs(dx) <= near && Math.Abs(dy) <= near;
                foreach (var zdo in list)
                {
                    if (inNear) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
    }

    // Walks the table from index; returns true when the walk is complete.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    // Save, step 1 (main thread): groups the persistent objects by chunk, writes each one's fixed values and copies
    // its string and byte-array tables (ZDOExtraData's save tables).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        var data = new SaveData();
        var chunks = new Dictionary<ZoneSystem.ChunkIndex, List<ZDO>>();
        ZDOExtraData.SaveStrings.Clear();
        ZDOExtraData.SaveByteArrays.Clear();
        foreach (var zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            var chunk = ZoneSystem.GetZonesChunk(zdo.GetSectorIndex());
            if (!chunks.TryGetValue(chunk, out var list))
            {
                chunks[chunk] = list = new List<ZDO>();
                data.m_objectsByChunk.Add(Tuple.Create(chunk, list));
            }
            list.Add(zdo);
            data.m_fixed[zdo] = FixedPart(zdo);
            ZDOExtraData.SaveStrings[zdo.m_uid] = Copy(ZDOExtraData.Strings, zdo.m_uid);
            ZDOExtraData.SaveByteArrays[zdo.m_uid] = Copy(ZDOExtraData.ByteArrays, zdo.m_uid);
        }
        m_saveData = data;
    }

    // Save, step 2 (save thread): writes the prepared chunks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveChunks(BinaryWriter writer)
    {
        var data = m_saveData ?? new SaveData();
        int count = 0;
        foreach (var chunk in data.m_objectsByChunk) count += chunk.Item2.Count;
        writer.Write(m_nextUid);
        writer.Write(count);
        foreach (var chunk in data.m_objectsByChunk)
            foreach (var zdo in chunk.Item2)
            {
                var pkg = new ZPackage();
                pkg.Write(data.m_fixed[zdo]);
                ZDOExtraData.SaveStrings.TryGetValue(zdo.m_uid, out var strings);
                ZDOExtraData.SaveByteArrays.TryGetValue(zdo.m_uid, out var bytes);
                WriteTable(pkg, strings, pkg.Write);
                WriteTable(pkg, bytes, v => pkg.Write(v ?? new byte[0]));
                byte[] record = pkg.GetArray();
                writer.Write(record.Length);
                writer.Write(record);
            }
    }

    private static BinarySearchDictionary<int, T> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id)
    {
        var copy = new BinarySearchDictionary<int, T>();
        if (table.TryGetValue(id, out var values)) foreach (var kv in values) copy.Add(kv.Key, kv.Value);
        return copy;
    }

    private static byte[] FixedPart(ZDO zdo)
    {
        var id = zdo.m_uid;
        var pkg = new ZPackage();
        pkg.Write(id); pkg.Write(zdo.GetPrefab()); pkg.Write(zdo.GetPosition()); pkg.Write(zdo.GetRotation());
        pkg.Write(zdo.Distant); pkg.Write((int)zdo.Type);
        ZDOExtraData.Floats.TryGetValue(id, out var floats); WriteTable(pkg, floats, pkg.Write);
        ZDOExtraData.Vec3s.TryGetValue(id, out var vecs); WriteTable(pkg, vecs, pkg.Write);
        ZDOExtraData.Quats.TryGetValue(id, out var quats); WriteTable(pkg, quats, pkg.Write);
        ZDOExtraData.Ints.TryGetValue(id, out var ints); WriteTable(pkg, ints, pkg.Write);
        ZDOExtraData.Longs.TryGetValue(id, out var longs); WriteTable(pkg, longs, pkg.Write);
        var link = ZDOExtraData.Connections.TryGetValue(id, out var c) ? c : default;
        pkg.Write((int)link.Key); pkg.Write(link.Value);
        return pkg.GetArray();
    }

    // Session-only keys are left out.
    private static void WriteTable<T>(ZPackage pkg, BinarySearchDictionary<int, T> values, Action<T> write)
    {
        var list = new List<KeyValuePair<int, T>>();
        if (values != null) foreach (var kv in values) if (!ZDOExtraData.IsSessionOnly(kv.Key)) list.Add(kv);
        pkg.Write(list.Count);
        foreach (var kv in list) { pkg.Write(kv.Key); write(kv.Value); }
    }

    // Reads what SaveChunks wrote (the world load); loaded objects have no owner.
    public void Load(BinaryReader reader)
    {
        uint next = reader.ReadUInt32();
        int count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var pkg = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
            var head = pkg.ReadPackage();
            ZDOID id = head.ReadZDOID();
            int prefab = head.ReadInt();
            var zdo = CreateNewZDO(id, head.ReadVector3(), prefab);
            zdo.SetOwner(0L);
            zdo.SetRotation(head.ReadQuaternion());
            zdo.Distant = head.ReadBool();
            zdo.Type = (ZDO.ObjectType)head.ReadInt();
            zdo.Persistent = true;
            for (int n = head.ReadInt(); n > 0; n--) zdo.Set(head.ReadInt(), head.ReadSingle());
            for (int n = head.ReadInt(); n > 0; n--) zdo.Set(head.ReadInt(), head.ReadVector3());
            for (int n = head.ReadInt(); n > 0; n--) zdo.Set(head.ReadInt(), head.ReadQuaternion());
            for (int n = head.ReadInt(); n > 0; n--) zdo.Set(head.ReadInt(), head.ReadInt());
            for (int n = head.ReadInt(); n > 0; n--) zdo.Set(head.ReadInt(), head.ReadLong());
            var type = (ZDOExtraData.ConnectionType)head.ReadInt();
            zdo.SetConnection(type, head.ReadZDOID());
            for (int n = pkg.ReadInt(); n > 0; n--) zdo.Set(pkg.ReadInt(), pkg.ReadString());
            for (int n = pkg.ReadInt(); n > 0; n--) zdo.Set(pkg.ReadInt(), pkg.ReadByteArray());
        }
        if (next > m_nextUid) m_nextUid = next;
    }

    public void Shutdown()
    {
        if (s_instance == this) s_instance = null;
    }
}
