/*
 * Copies ZDO state for a chosen set of object ids so that later questions about those objects are
 * answered from the copy rather than from the game's tables. Capture reads the save-side data:
 * objects grouped by chunk and the save copies of extra string and byte data. CaptureLive reads
 * the live tables instead, and keeps only objects whose data revision still equals the expected
 * one and whose sector lies in a chunk that has already been written. Both throw rather than
 * return a partial snapshot when a reflected table cannot be read, or when the item key or any of
 * the three receipt and identity keys is in the session-only set. A finished snapshot holds
 * membership, prefab hashes and string values, which callers then read per id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ClanWars.Server
{
    // Exact backend ZDO state for the persistent ids an economic file can mention.
    // Valheim's public ZDOMan.Save cannot limit the main ZDO table, and live ZDOs
    // may already be mutated or destroyed when the commit callback runs.
    internal sealed class WorldSaveSnapshot
    {
        /// <summary>
        /// Ids of persistent objects the snapshot covers; an id absent here makes Includes return
        /// false.
        /// </summary>
        private readonly HashSet<ZDOID> _included = new HashSet<ZDOID>();
        private readonly Dictionary<ZDOID, int> _prefabs = new Dictionary<ZDOID, int>();
        /// <summary>
        /// String values per object, keyed by stable hash; String and HasReceipt read only these
        /// copies.
        /// </summary>
        private readonly Dictionary<ZDOID, BinarySearchDictionary<int, string>> _strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();

        internal static WorldSaveSnapshot Capture(ZDOMan man, IEnumerable<ZDOID> targets)
        {
            var strings = AccessTools.Field(typeof(ZDOExtraData), "s_saveStrings")?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, string>>;
            var bytes = AccessTools.Field(typeof(ZDOExtraData), "s_saveByteArrays")?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
            var sessionOnly = AccessTools.Field(typeof(ZDOExtraData), "s_sessionOnly")?.GetValue(null) as HashSet<int>;
            object saveData = AccessTools.Field(typeof(ZDOMan), "m_saveData")?.GetValue(man);
            var byChunk = saveData == null ? null : AccessTools.Field(saveData.GetType(), "m_objectsByChunk")?.GetValue(saveData) as List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>;
            // Any null table or any listed key marked session-only ends the capture with an
            // exception.
            if (strings == null || bytes == null || sessionOnly == null || byChunk == null
                || sessionOnly.Contains(ZDOVars.s_items)
                || sessionOnly.Contains("ClanWars_ShipmentReceipts".GetStableHashCode())
                || sessionOnly.Contains("ClanWars_InventoryIdentity".GetStableHashCode())
                || sessionOnly.Contains("ClanWars_InventoryReceipts".GetStableHashCode()))
                throw new InvalidOperationException("Economic world snapshot is unavailable or session-only.");

            var scope = new HashSet<ZDOID>(targets);
            var snapshot = new WorldSaveSnapshot();
            // An empty target set skips the chunk walk, so nothing is included, and the string
            // loop below finds nothing to copy.
            if (scope.Count != 0)
                foreach (var chunk in byChunk)
                    foreach (var zdo in chunk.Item2)
                        if (zdo != null && zdo.Persistent && scope.Contains(zdo.m_uid))
                        {
                            snapshot._included.Add(zdo.m_uid);
                            snapshot._prefabs[zdo.m_uid] = zdo.GetPrefab();
                        }
            // Strings are copied for every target id, even one the chunk walk did not include.
            foreach (var id in scope)
            {
                if (strings.TryGetValue(id, out BinarySearchDictionary<int, string> text))
                {
                    var copy = new BinarySearchDictionary<int, string>();
                    foreach (var value in text) copy.Add(value.Key, value.Value);
                    // The save table is pointed at the fresh copy in place of the dictionary it
                    // held, and the snapshot keeps that same copy object.
                    strings[id] = copy;
                    snapshot._strings[id] = copy;
                }
                if (bytes.TryGetValue(id, out BinarySearchDictionary<int, byte[]> blobs))
                {
                    var copy = new BinarySearchDictionary<int, byte[]>();
                    // Each byte array is cloned into the replacement entry; these blobs are not
                    // kept in the snapshot itself.
                    foreach (var blob in blobs) copy.Add(blob.Key, blob.Value == null ? null : (byte[])blob.Value.Clone());
                    bytes[id] = copy;
                }
            }
            return snapshot;
        }

        internal static WorldSaveSnapshot CaptureLive(ZDOMan man, IReadOnlyDictionary<ZDOID, uint> revisions)
        {
            // Reads the live string table, not the save-side one used by Capture.
            var strings = AccessTools.Field(typeof(ZDOExtraData), "s_strings")?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, string>>;
            var sessionOnly = AccessTools.Field(typeof(ZDOExtraData), "s_sessionOnly")?.GetValue(null) as HashSet<int>;
            var sectors = man == null ? null : AccessTools.Field(typeof(ZDOMan), "m_objectsBySector")?.GetValue(man) as List<ZDO>[];
            object saveData = man == null ? null : AccessTools.Field(typeof(ZDOMan), "m_saveData")?.GetValue(man);
            var byChunk = saveData == null ? null : AccessTools.Field(saveData.GetType(), "m_objectsByChunk")?.GetValue(saveData) as List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>;
            var portalHashes = Game.instance == null ? null : Game.instance.PortalPrefabHash;
            if (strings == null || sessionOnly == null || sectors == null || byChunk == null || portalHashes == null
                || sessionOnly.Contains(ZDOVars.s_items)
                || sessionOnly.Contains("ClanWars_ShipmentReceipts".GetStableHashCode())
                || sessionOnly.Contains("ClanWars_InventoryIdentity".GetStableHashCode())
                || sessionOnly.Contains("ClanWars_InventoryReceipts".GetStableHashCode()))
                throw new InvalidOperationException("Economic world snapshot is unavailable or session-only.");

            // Exact coverage means every chunk Valheim has written, not only the
            // chunk an object currently sits in.
            var writtenChunks = new HashSet<ZoneSystem.ChunkIndex>();
            foreach (var chunk in byChunk)
                if (chunk != null) writtenChunks.Add(chunk.Item1);

            var snapshot = new WorldSaveSnapshot();
            // A null revision map still passes the availability checks above and then yields an
            // empty snapshot.
            if (revisions == null) return snapshot;
            foreach (var entry in revisions)
            {
                ZDO zdo = man.GetZDO(entry.Key);
                // Only objects whose current DataRevision equals the recorded one are taken; for
                // example, recorded 7 and now 8 skips the object.
                if (zdo == null || !zdo.Persistent || zdo.DataRevision != entry.Value) continue;
                int prefab = zdo.GetPrefab();
                // Objects whose prefab is in the game's portal prefab set are left out.
                if (portalHashes.Contains(prefab)) continue;
                ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
                // The bounds check runs before indexing, so a sector beyond the array is skipped;
                // the sector list must also hold this exact object.
                if (sector.Sector >= sectors.Length || sectors[(int)sector.Sector] == null || !sectors[(int)sector.Sector].Contains(zdo)
                    || !Written(writtenChunks, sector)) continue;

                snapshot._included.Add(entry.Key);
                snapshot._prefabs[entry.Key] = prefab;
                if (strings.TryGetValue(entry.Key, out BinarySearchDictionary<int, string> text))
                {
                    var copy = new BinarySearchDictionary<int, string>();
                    foreach (var value in text) copy.Add(value.Key, value.Value);
                    snapshot._strings[entry.Key] = copy;
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Checks the zone's own chunk first, then the chunks of size 1, 2 and 3 built from it,
        /// returning at the first one found written.
        /// </summary>
        private static bool Written(HashSet<ZoneSystem.ChunkIndex> written, ZoneSystem.SectorIndex sector)
        {
            ZoneSystem.ChunkIndex zone = ZoneSystem.GetZonesChunk(sector);
            if (written.Contains(zone)) return true;
            // The same object may have been saved under a surrounding chunk of
            // size 1 to 3 around its zone.
            for (byte distance = 1; distance <= 3; ++distance)
                if (written.Contains(ZoneSystem.ChunkIndexFromIndexAndSize(zone, distance))) return true;
            return false;
        }

        internal bool Includes(ZDOID id) => _included.Contains(id);
        /// <summary>
        /// An id that was never captured gives 0 rather than throwing.
        /// </summary>
        internal int Prefab(ZDOID id) => _prefabs.TryGetValue(id, out int prefab) ? prefab : 0;

        internal string String(ZDOID id, string key)
        {
            // The key is hashed with the same stable hash used when the values were stored, so the
            // lookup matches them.
            int hash = key.GetStableHashCode();
            return _strings.TryGetValue(id, out BinarySearchDictionary<int, string> values)
                && values.TryGetValue(hash, out string value) ? value : null;
        }

        internal bool HasReceipt(ZDOID id, string receipt)
        {
            if (!_strings.TryGetValue(id, out BinarySearchDictionary<int, string> values)
                || !values.TryGetValue("ClanWars_ShipmentReceipts".GetStableHashCode(), out string text)) return false;
            // Receipts are separated by newlines and must match a whole line exactly, so a receipt
            // "ab" does not match the line "abc"; a null value counts as having no receipts.
            foreach (string line in (text ?? "").Split('\n')) if (line == receipt) return true;
            return false;
        }
    }
}
