using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClanWars.Server {
    /// <summary>The vanilla beds in the world, and the stamps that say when one was claimed and when it was slept in.</summary>
    public static class Beds {
        private static List<string> _prefabs;
        /// <summary>How recent a cached lookup may be for <see cref="All"/>.</summary>
        private const float SweptWithin = 10f;
        /// <summary>The stable hashes of the bed prefab names, built once and kept for the run.</summary>
        private static HashSet<int> _prefabHashes;

        private static List<string> Prefabs() {
            // An empty list is treated like no list and looked up again, so a lookup made before
            // prefabs were registered is not kept.
            if (_prefabs == null || _prefabs.Count == 0) _prefabs = StableIds.PrefabsWith<Bed>();
            return _prefabs;
        }

        /// <summary>Every bed in the world whose prefab carries the game's <c>Bed</c> component.</summary>
        public static List<ZDO> All() {
            List<ZDO> beds = new List<ZDO>();
            // This may return beds from a lookup up to SweptWithin old, while AllNow always
            // searches fresh.
            foreach (string prefab in Prefabs()) beds.AddRange(StableIds.Recent(prefab, SweptWithin));
            return beds;
        }

        /// <summary>Every bed in the world, looked up fresh.</summary>
        private static List<ZDO> AllNow() {
            List<ZDO> beds = new List<ZDO>();
            foreach (string prefab in Prefabs()) beds.AddRange(StableIds.AllWithPrefab(prefab));
            return beds;
        }

        /// <summary>The beds a player owns.</summary>
        public static List<ZDO> OwnedBy(long playerId) {
            // Zero is the owner value of an unclaimed bed, so it never matches a player.
            if (playerId == 0) return new List<ZDO>();
            return All().Where(z => z.GetLong(ZDOVars.s_owner, 0L) == playerId).ToList();
        }

        /// <summary>Drop the buffers and the cached prefab names and hashes.</summary>
        public static void Forget() {
            NearBuf.Clear();
            FarBuf.Clear();
            _prefabs = null;
            _prefabHashes = null;
        }

        /// <summary>The zone size used when the zone system reports none.</summary>
        private const float ZoneMetres = 64f;

        /// <summary>Cleared after each search, so they hold no beds between calls.</summary>
        private static readonly List<ZDO> NearBuf = new List<ZDO>();
        private static readonly List<ZDO> FarBuf = new List<ZDO>();

        /// <summary>The beds in the sectors around a point, found through the ZDO manager's sector lists and matched by prefab hash.
        ///   Falls back to every bed when the world is not ready or the search fails.</summary>
        private static List<ZDO> Near(Vector3 centre, float radius) {
            ZDOMan man = ZDOMan.instance;
            if (man == null || !ZoneSystem.instance) return AllNow();
            // The hashes are built lazily because the prefab names may not be available at
            // startup; an empty set is retried.
            if (_prefabHashes == null || _prefabHashes.Count == 0) _prefabHashes = new HashSet<int>(Prefabs().Select(n => n.GetStableHashCode()));
            if (_prefabHashes.Count == 0) return AllNow();
            float zone = ZoneSystem.instance.m_zoneSize > 0f ? ZoneSystem.instance.m_zoneSize : ZoneMetres;
            // The search spans whole zones around the centre, at least one and at most eight; a
            // 100 m radius in 64 m zones needs 2.
            int sectors = Mathf.Clamp(Mathf.CeilToInt(radius / zone), 1, 8);
            NearBuf.Clear();
            FarBuf.Clear();
            try {
                // The near and far lists both hold candidates; every match is then checked against
                // the radius by the caller.
                man.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(sectors, sectors, false), NearBuf, FarBuf);
            } catch (Exception ex) {
                ClanWars.Util.Log.Warn($"Could not look for beds nearby: {ex.Message}");
                NearBuf.Clear();
                FarBuf.Clear();
                return AllNow();
            }
            List<ZDO> all = new List<ZDO>();
            // Only bed prefabs are kept; everything else the sector search returned is dropped.
            foreach (ZDO zdo in NearBuf) if (zdo != null && _prefabHashes.Contains(zdo.GetPrefab())) all.Add(zdo);
            foreach (ZDO zdo in FarBuf) if (zdo != null && _prefabHashes.Contains(zdo.GetPrefab())) all.Add(zdo);
            NearBuf.Clear();
            FarBuf.Clear();
            return all;
        }

        private static readonly int ClaimedKey = StringExtensionMethods.GetStableHashCode("ClanWars_bedClaimedAt");
        private static readonly int WokeKey = StringExtensionMethods.GetStableHashCode("ClanWars_bedWokeAt");

        public static long ClaimedAt(ZDO zdo) => zdo == null ? 0L : zdo.GetLong(ClaimedKey, 0L);
        public static long WokeAt(ZDO zdo) => zdo == null ? 0L : zdo.GetLong(WokeKey, 0L);

        /// <summary>Stamp a bed with when it was claimed, so the oldest claims can be released first.</summary>
        public static void MarkClaimed(ZDO zdo, long when) => Stamp(zdo, ClaimedKey, when);
        /// <summary>Stamp a bed with when a character last rested in it; the rest cooldown counts from here.</summary>
        public static void MarkWoke(ZDO zdo, long when) => Stamp(zdo, WokeKey, when);

        private static void Stamp(ZDO zdo, int key, long when) {
            if (zdo == null) return;
            try {
                // The server takes ownership of the ZDO to write it, then hands it back to no
                // owner so any client may take it again.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(key, when);
                zdo.SetOwner(0L);
            } catch (Exception ex) {
                ClanWars.Util.Log.Debug($"A bed could not be marked: {ex.Message}");
            }
        }

        private static void Stamp(ZDO zdo, int key, string text) {
            if (zdo == null) return;
            try {
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(key, text ?? "");
                zdo.SetOwner(0L);
            } catch (Exception ex) {
                ClanWars.Util.Log.Debug($"A bed could not be marked: {ex.Message}");
            }
        }

        /// <summary>What is left of a bed's rest cooldown, read from the bed's own stamp so it survives a restart.</summary>
        public static long RestLeft(ZDO zdo, long now, float cooldown) {
            if (zdo == null || cooldown <= 0f) return 0L;
            long woke = WokeAt(zdo);
            if (woke <= 0L) return 0L;
            // A cooldown of 90.7 is truncated to 90 before adding, so the wait is in whole units
            // of the stamp's clock.
            long until = woke + (long)cooldown;
            return until <= now ? 0L : until - now;
        }

        /// <summary>Release the oldest beds a player holds beyond the allowance. Returns where each released bed was.</summary>
        public static List<Vector3> TrimTo(long playerId, int allowance) {
            List<Vector3> released = new List<Vector3>();
            // A zero or negative allowance releases nothing rather than every bed.
            if (playerId == 0 || allowance <= 0) return released;
            List<ZDO> mine = OwnedBy(playerId);
            if (mine.Count <= allowance) return released;
            // Beds with no claim stamp read as 0 and so count as oldest and are released first.
            mine.Sort((a, b) => ClaimedAt(a).CompareTo(ClaimedAt(b)));               // oldest first
            int over = mine.Count - allowance;
            for (int i = 0; i < over; i++) {
                ZDO zdo = mine[i];
                released.Add(zdo.GetPosition());
                // Owner and name are written in separate ownership rounds; a failure in one is
                // only logged and does not stop the rest.
                Stamp(zdo, ZDOVars.s_owner, 0L);
                Stamp(zdo, ZDOVars.s_ownerName, "");
                MarkClaimed(zdo, 0L);                                                // an unclaimed bed carries no claim time
            }
            return released;
        }

        /// <summary>Whether a ZDO is a bed.</summary>
        public static bool IsBed(ZDO zdo) {
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponent<Bed>() != null;
        }

        /// <summary>Whether the given id names a bed the player owns; if so, gives its position.</summary>
        public static bool Validate(long playerId, long user, uint id, out Vector3 position) {
            position = Vector3.zero;
            if (playerId == 0 || ZDOMan.instance == null) return false;
            // A ZDO id is the creating user together with a per-user number, so both must come
            // from the caller.
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (zdo == null || !IsBed(zdo)) return false;
            // A bed that exists but belongs to someone else is rejected the same way as a missing
            // one.
            if (zdo.GetLong(ZDOVars.s_owner, 0L) != playerId) return false;
            StableIds.Note(zdo);
            position = zdo.GetPosition();
            return true;
        }

        /// <summary>Release every owned bed within a radius of a point. Returns how many were released.</summary>
        public static int ClearNear(Vector3 centre, float radius) {
            int releasedSeats = 0;
            float limitSqr = radius * radius;
            foreach (ZDO zdo in Near(centre, radius)) {
                // Unowned beds are skipped before the distance test, so they are never counted.
                if (zdo.GetLong(ZDOVars.s_owner, 0L) == 0L) continue;
                Vector3 at = zdo.GetPosition();
                float dx = at.x - centre.x, dz = at.z - centre.z;
                // The sector search returns whole zones, so beds beyond the exact radius on the
                // ground plane are filtered out here.
                if (dx * dx + dz * dz > limitSqr) continue;
                try {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ZDOVars.s_owner, 0L);
                    zdo.Set(ZDOVars.s_ownerName, "");
                    zdo.Set(ClaimedKey, 0L);                                         // cleared along with the owner
                    zdo.SetOwner(0L);
                    releasedSeats++;
                } catch (Exception ex) {
                    ClanWars.Util.Log.Warn($"Could not clear a bed claim: {ex.Message}");
                }
            }
            return releasedSeats;
        }

        /// <summary>Release every bed owned by any of the given players. Returns false if any bed could not be cleared.</summary>
        public static bool ClearOwnedBy(IEnumerable<long> playerIds, out int cleared) {
            cleared = 0;
            // Zero ids are dropped so unowned beds are never matched; a null list is treated as
            // empty.
            HashSet<long> owners = new HashSet<long>((playerIds ?? Enumerable.Empty<long>()).Where(id => id != 0L));
            if (owners.Count == 0) return true;
            bool ok = true;
            // A fresh search is used so beds stamped in the last few seconds are not missed.
            foreach (ZDO zdo in AllNow()) {
                if (zdo == null || !owners.Contains(zdo.GetLong(ZDOVars.s_owner, 0L))) continue;
                try {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(ZDOVars.s_owner, 0L);
                    zdo.Set(ZDOVars.s_ownerName, "");
                    zdo.Set(ClaimedKey, 0L);
                    zdo.SetOwner(0L);
                    cleared++;
                } catch (Exception ex) {
                    // A failure is recorded but the loop continues, so the count covers every bed
                    // that was cleared.
                    ok = false;
                    ClanWars.Util.Log.Warn($"Could not clear an inactive clan member's bed claim: {ex.Message}");
                }
            }
            return ok;
        }
    }
}
