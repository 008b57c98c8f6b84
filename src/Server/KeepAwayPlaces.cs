using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>Every place a player is told to keep their ward clear of - the
    /// world spawn, any location on a configured list (Valheim's own names: the
    /// boss altars, and the trader camps), matched by prefab or location name,
    /// and every location whose prefab name holds "Vendor".</summary>
    public static class KeepAwayPlaces
    {
        private const float RereadSeconds = 60f;
        private static float _readAt = -1000f;
        private static List<UnityEngine.Vector3> _known;
        private static string _readAltarNames, _readTraderNames;

        /// <summary>Where each keep-away location stands. The list is read
        /// again at most once a minute, or when the configured names change,
        /// and is only cached once the world has finished generating
        /// locations.</summary>
        public static List<UnityEngine.Vector3> Locations()
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Before the zone system exists there are no locations; an empty list is returned and
            // nothing is cached.
            if (zs == null || zs.m_locationInstances == null)
                return new List<UnityEngine.Vector3>();
            string altarNames = ModConfig.BossAltarLocationNames.Value ?? "";
            string traderNames = Relics.RelicConfig.TraderLocationNames.Value ?? "";
            // The cache is used only when both name lists are the same as at the last read and
            // that read is under 60 s old.
            if (_known != null && altarNames == _readAltarNames && traderNames == _readTraderNames
                && Time.realtimeSinceStartup - _readAt < RereadSeconds)
            {
                return _known;
            }

            // Altar and trader names are matched together as one case-insensitive set.
            HashSet<string> keys = new(ModConfig.List(altarNames + "," + traderNames),
                StringComparer.OrdinalIgnoreCase);
            var places = new List<UnityEngine.Vector3>();
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                ZoneSystem.ZoneLocation zl = li.m_location;
                if (zl == null) continue;
                string prefab = zl.m_prefabName ?? "";

                // A vendor's camp matches on "Vendor" in its prefab name,
                // whatever the configured lists hold.
                bool match = keys.Contains(prefab) || keys.Contains(zl.m_name ?? "")
                    || prefab.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0;
                if (match) places.Add(li.m_position);
            }
            // A list read while locations are still being placed is returned but not cached, so
            // the next call reads it again.
            if (zs.LocationsGenerated)
            {
                _known = places;
                _readAt = Time.realtimeSinceStartup;
                _readAltarNames = altarNames;
                _readTraderNames = traderNames;
            }
            return places;
        }

        private static List<SyncLandmark> _altars;
        private static float _altarsAt = -1000f;
        private static string _altarNames;

        /// <summary>Each boss altar's own key (the configured name it was found
        /// under) and where it stands. Cached only once the world has finished
        /// generating locations.</summary>
        public static List<SyncLandmark> BossAltars()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || zs.m_locationInstances == null)
                return new List<SyncLandmark>();
            string altarNames = ModConfig.BossAltarLocationNames.Value ?? "";
            // The cache is kept apart from the one in Locations because it depends on the altar
            // names alone.
            if (_altars != null && altarNames == _altarNames
                && Time.realtimeSinceStartup - _altarsAt < RereadSeconds)
            {
                return _altars;
            }

            HashSet<string> keys = new(ModConfig.List(altarNames),
                StringComparer.OrdinalIgnoreCase);
            var altars = new List<SyncLandmark>();
            foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
            {
                ZoneSystem.ZoneLocation zl = li.m_location;
                if (zl == null) continue;
                string prefab = zl.m_prefabName ?? "";
                // A match on the prefab name takes precedence, so the key is the prefab name
                // whenever both names are listed.
                string key = keys.Contains(prefab) ? prefab
                    : keys.Contains(zl.m_name ?? "") ? zl.m_name : null;
                if (key != null)
                    altars.Add(new SyncLandmark { key = key, x = li.m_position.x, z = li.m_position.z });
            }
            if (zs.LocationsGenerated)
            {
                _altars = altars;
                _altarsAt = Time.realtimeSinceStartup;
                _altarNames = altarNames;
            }
            return altars;
        }

        /// <summary>Drop the location lists so they are read again, for
        /// whenever the locations they come from may have changed, such as a
        /// new world. The configured names are compared at read time, so
        /// changing them alone needs nothing.</summary>
        public static void Forget()
        {
            _known = null;
            _altars = null;
        }

        /// <summary>Whether a point stands within `min` of the world spawn or
        /// of any place in <see cref="Locations"/>. A `min` of zero or less is
        /// off.</summary>
        public static bool TooClose(float x, float z, float min)
        {
            if (min <= 0f) return false;
            // Comparing squared distances avoids a square root; a min of 50 compares against 2500.
            if (ClanWard.WorldSpawn(out Vector3 spawn) &&
                FlatSq(spawn, x, z) < min * min) return true;
            foreach (Vector3 at in Locations())
            {
                if (FlatSq(at, x, z) < min * min) return true;
            }
            return false;
        }

        /// <summary>Squared planar distance between a place and a point.</summary>
        private static float FlatSq(Vector3 at, float x, float z)
        {
            float dx = at.x - x, dz = at.z - z;
            return dx * dx + dz * dz;
        }
    }
}
