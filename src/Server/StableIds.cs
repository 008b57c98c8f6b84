using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server
{
    // A persistent object id Valheim reuses after destruction.
    public static class StableIds
    {
        public static readonly int Key = "ClanWars_uid".GetStableHashCode();
        /// <summary>
        /// System.Random is not thread-safe; the shown calls all run on the game's thread.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        // The stable id stamped on the ZDO, 0 when there is none.
        public static long Read(ZDO zdo) =>
            zdo == null ? 0 : zdo.GetLong(Key, 0);

        public static long New()
        {
            long u = 0;
            byte[] b = new byte[8];
            // The sign bit is masked so ids are positive; 0 is rerolled because 0 means "no id".
            while (u == 0) { Rng.NextBytes(b); u = BitConverter.ToInt64(b, 0) & long.MaxValue; }
            return u;
        }

        public static void Write(ZDO zdo, long uid)
        {
            if (zdo == null || uid == 0) return;
            // Never written while the object is in use.
            if (InUse(zdo)) return;
            // Taking ownership first lets the set go through as this session's write; ownership is
            // given back afterwards.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(Key, uid);
            zdo.SetOwner(0);
        }

        public static void Clear(ZDO zdo)
        {
            // The same in-use guard as Write.
            if (zdo == null || InUse(zdo) || Read(zdo) == 0) return;
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Setting 0 marks the id as gone, since Read treats 0 as none.
            zdo.Set(Key, 0L);
            zdo.SetOwner(0);
        }

        // True while the object is flagged as in use.
        public static bool InUse(ZDO zdo) =>
            zdo != null && zdo.GetBool(ZDOVars.s_inUse, false);

        // True when the ZDO lies within the tolerance of the given position;
        // deliberately prefab-free.
        public static bool Near(ZDO zdo, float x, float z, float within = 1f)
        {
            Vector3 p = zdo.GetPosition();
            float dx = p.x - x, dz = p.z - z;
            // Squared distances avoid a square root; a within of 2 compares against 4.
            return dx * dx + dz * dz <= within * within;
        }

        // Within a sweep, prefab queries share one pass over the id table
        // instead of walking it once per prefab.
        public static void BeginSweep()
        {
            _sweeping = true;
            // Dropping the index forces the first query in a sweep to rebuild it.
            _sweep = null;
        }

        public static void EndSweep()
        {
            // Nothing answers from the sweep index once the sweep ends.
            _sweeping = false;
            _sweep = null;
        }

        // Prefab hash to live ZDOs, built once per sweep.
        private static Dictionary<int, List<ZDO>> _sweep;
        private static bool _sweeping;

        public static List<ZDO> AllWithPrefab(string prefab)
        {
            var found = new List<ZDO>();
            ZDOMan man = ZDOMan.instance;
            if (man == null || string.IsNullOrEmpty(prefab)) return found;
            if (_sweeping)
            {
                // A prefab not yet registered rebuilds the index with it.
                int hash = prefab.GetStableHashCode();
                // A new prefab rebuilds the whole index, so early queries in a sweep each cost a
                // full table pass until the set of prefabs settles.
                if (_wanted.Add(hash) || _sweep == null) _sweep = Sweep(man);
                // Hand out a copy, never the live index list.
                if (_sweep != null)
                {
                    List<ZDO> hits;
                    return _sweep.TryGetValue(hash, out hits)
                        ? new List<ZDO>(hits) : found;
                }
            }
            int cursor = 0;
            // The iterative walk is capped at 10000 steps, so a very large table can return a
            // partial list.
            for (int i = 0; i < 10000 && !man.GetAllZDOsWithPrefabIterative(prefab, found, ref cursor); ++i) { }
            // Drop empty entries and duplicates the iterative walk may leave.
            return found.Where(z => z != null).Distinct().ToList();
        }

        // One id-table pass grouping every live ZDO by prefab hash, over just
        // the prefabs anyone has asked for.
        private static Dictionary<int, List<ZDO>> Sweep(ZDOMan man)
        {
            var objects = ObjectsById?.GetValue(man) as Dictionary<ZDOID, ZDO>;
            // A null return makes AllWithPrefab fall through to the iterative walk.
            if (objects == null) return null;
            var index = new Dictionary<int, List<ZDO>>();
            foreach (int hash in _wanted) index[hash] = new List<ZDO>();
            foreach (ZDO z in objects.Values)
            {
                List<ZDO> hits;
                if (z != null && index.TryGetValue(z.GetPrefab(), out hits)) hits.Add(z);
            }
            // Refresh the remembered lists of the prefabs Recent keeps.
            foreach (int hash in _kept)
                if (index.TryGetValue(hash, out List<ZDO> hits)) Remember(man, hash, hits);
            return index;
        }

        // Remembered instances belong to one ZDOMan; a different one starts
        // them over.
        private static readonly HashSet<int> _wanted = new HashSet<int>();
        private static readonly HashSet<int> _kept = new HashSet<int>();
        private static readonly Dictionary<int, HashSet<ZDOID>> _seen = new Dictionary<int, HashSet<ZDOID>>();
        private static readonly Dictionary<int, float> _seenAt = new Dictionary<int, float>();
        private static readonly WeakReference<ZDOMan> _seenIn = new WeakReference<ZDOMan>(null);
        private static readonly FieldInfo ObjectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        private static bool SeenIn(ZDOMan man) =>
            man != null && _seenIn.TryGetTarget(out ZDOMan seen) && ReferenceEquals(seen, man);

        private static void Remember(ZDOMan man, int hash, List<ZDO> found)
        {
            // A different ZDOMan instance, such as after a world reload, clears all remembered
            // lists before this one is stored.
            if (!SeenIn(man)) { _seen.Clear(); _seenAt.Clear(); _seenIn.SetTarget(man); }
            HashSet<ZDOID> ids;
            if (!_seen.TryGetValue(hash, out ids)) _seen[hash] = ids = new HashSet<ZDOID>();
            else ids.Clear();
            foreach (ZDO z in found) if (z != null) ids.Add(z.m_uid);
            _seenAt[hash] = Time.realtimeSinceStartup;
        }

        // AllWithPrefab re-walks Valheim's whole id table every call, so
        // remember what each prefab had and answer from that until it is older
        // than maxAge.
        public static List<ZDO> Recent(string prefab, float maxAge)
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || string.IsNullOrEmpty(prefab)) return new List<ZDO>();
            int hash = prefab.GetStableHashCode();
            // Prefabs asked for here join the next sweep's registry.
            _kept.Add(hash);
            // During a sweep the hash is not added, so this query does not trigger another
            // rebuild.
            if (!_sweeping) _wanted.Add(hash);
            HashSet<ZDOID> ids;
            float seenAt;
            // Inside a sweep the cache is bypassed and refreshed from the sweep index instead.
            if (_sweeping || !SeenIn(man) || !_seen.TryGetValue(hash, out ids) || !_seenAt.TryGetValue(hash, out seenAt)
                || Time.realtimeSinceStartup - seenAt > maxAge)
            {
                List<ZDO> full = AllWithPrefab(prefab);
                Remember(man, hash, full);
                return full;
            }
            List<ZDO> found = new List<ZDO>(ids.Count);
            foreach (ZDOID id in ids)
            {
                ZDO z = man.GetZDO(id);
                // Ids whose object was destroyed, or whose id now belongs to another prefab, are
                // dropped here.
                if (z != null && z.GetPrefab() == hash) found.Add(z);
            }
            return found;
        }

        // Instances that did not exist when the remembered list was taken join
        // it the first time they are seen.
        public static void Note(ZDO zdo)
        {
            if (zdo == null || !SeenIn(ZDOMan.instance)) return;
            HashSet<ZDOID> ids;
            // Only prefabs already remembered gain the instance; unknown prefabs are ignored.
            if (_seen.TryGetValue(zdo.GetPrefab(), out ids)) ids.Add(zdo.m_uid);
        }

        // Every prefab in the scene carrying the component.
        public static List<string> PrefabsWith<T>() where T : Component
        {
            var prefabs = new List<string>();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return prefabs;
            foreach (GameObject p in scene.m_prefabs)
                if (p != null && p.GetComponent<T>() != null) prefabs.Add(p.name);
            return prefabs;
        }
    }
}
