using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Relics;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>Opens a saved inventory and takes out every relic in it, with what its label says.</summary>
        static ContainerLook LookInContainer(ZDO zdo)
        {
            var look = new ContainerLook { revision = zdo.DataRevision };
            byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
            // The byte search avoids building an inventory for containers that hold no relic.
            if (data == null || !HasRelicMarker(data)) return look; // nothing of interest inside
            Inventory inventory = LoadInventory(data);
            if (inventory == null) return look;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                RelicDef def = RelicItems.DefOf(item);
                // The list is created only when a relic turns up, so a container with none leaves
                // relics null.
                if (def != null) (look.relics ??= new List<KeyValuePair<RelicDef, string>>()).Add(new KeyValuePair<RelicDef, string>(def, RelicItems.IdOf(item)));
            }
            return look;
        }
        
        /// <summary>Puts back ghost shrines: a protected relic with no other sighting of its id gets its shrine again, anything else is destroyed.</summary>
        void RepairGhostShrines(List<ZDO> ghosts, List<Sighting> found)
        {
            int restored = 0, removed = 0;
            foreach (ZDO ghost in ghosts)
            {
                RelicDef def = RelicDef.ByKey(ghost.GetString(RelicItems.ZKey, ""));
                string id = ghost.GetString(RelicItems.ZId, "");
                // A ghost is restored only when its key is known, its record is protected, and no
                // other sighting of the same id has a known place; otherwise it counts as a stray
                // copy.
                if (def != null &&
                    Db.Store.relics.Any(r => r.instanceId == id && r.Lifecycle == RelicLifecycle.Protected) &&
                    !found.Any(s => s.place != RelicPlace.Unknown && s.id == id))
                {
                    // The ZDO is taken over, changed and then released, so the owner does not
                    // overwrite the edit.
                    ghost.SetOwner(ZDOMan.GetSessionID());
                    ghost.SetPrefab(RelicItems.ShrineHash);
                    ghost.Persistent = true;
                    ReleaseOwner(ghost);
                    // Adding the restored shrine to found lets a later ghost with the same id be
                    // seen as a duplicate and removed.
                    found.Add(new Sighting { def = def, zdo = ghost, place = RelicPlace.Shrine, id = id, pos = ghost.GetPosition() });
                    restored++;
                }
                else
                {
                    DestroyWorldObject(ghost);
                    removed++;
                }
            }
            Log.Info($"Relic shrines repaired: {restored} restored, {removed} stray copies removed.");
        }

        /// <summary>The relics whose spot is not settled yet: a protected one at its spawn point,
        /// an available one lying on the ground where it was last seen.</summary>
        List<Settling> SettlingShrines()
        {
            List<Settling> all = null;
            foreach (RelicRecord rec in Db.Store.relics)
            {
                if (rec.spotSettled) continue;
                if (rec.Lifecycle == RelicLifecycle.Protected)
                    (all ??= new List<Settling>()).Add(new Settling
                        { rec = rec, at = new Vector3(rec.spawnX, rec.spawnY, rec.spawnZ) });
                else if (rec.Lifecycle == RelicLifecycle.Available && rec.Place == RelicPlace.Ground)
                    (all ??= new List<Settling>()).Add(new Settling
                        { rec = rec, at = new Vector3(rec.lastX, rec.lastY, rec.lastZ) });
            }
            // Returns null, not an empty list, when every spot is settled.
            return all;
        }

        /// <summary>
        /// Strikes the earth under each relic whose spot is not settled yet, once the zones around
        /// its spot have been made and have stood for <see cref="PitSettleSeconds"/> (or an impact
        /// has landed there recently), then marks the spot settled.
        /// </summary>
        void SettleShrines(List<Settling> settling)
        {
            GameObject zoneCtrl = ZoneSystem.instance != null ? ZoneSystem.instance.m_zoneCtrlPrefab : null;
            if (zoneCtrl == null) return;
            int controllerHash = zoneCtrl.name.GetStableHashCode();
            float now = Time.realtimeSinceStartup;
            foreach (Settling entry in settling)
            {
                string instanceId = entry.rec.instanceId;
                bool landed = _impactAt.TryGetValue(instanceId, out float at);
                // The impact has not landed yet, so a further scan is requested and the strike
                // waits.
                if (landed && now < at) { _relicScanNeeded = true; continue; }
                var zones = new HashSet<Vector2s>();
                foreach (ZDO zdo in entry.nearby)
                    if (zdo.GetPrefab() == controllerHash)
                        zones.Add(ZoneSystem.GetZone(zdo.GetPosition()));
                // Losing any surrounding zone restarts the settle timer, so the zones must stand
                // for PitSettleSeconds in a row.
                if (!ZonesMade(entry.at, ClearanceReach, zones)) { _zoneSeenAt.Remove(instanceId); continue; }
                // With a recent impact at this spot (up to 30 s after its landing time), the
                // settle wait is skipped. Remove runs only when landed is true, so the entry is
                // consumed on the first pass that gets this far.
                if (!(landed && _impactAt.Remove(instanceId) && now < at + 30f))
                {
                    // The first time all zones are seen only starts the clock; the strike comes on
                    // a later pass.
                    if (!_zoneSeenAt.TryGetValue(instanceId, out float seen))
                    {
                        _zoneSeenAt[instanceId] = now;
                        _relicScanNeeded = true;
                        continue;
                    }
                    if (now - seen < PitSettleSeconds) { _relicScanNeeded = true; continue; }
                }
                _zoneSeenAt.Remove(instanceId);
                Strike(entry.rec, entry.at, entry.nearby);
                if (!entry.rec.impactMarked) CreateImpact(entry.rec, entry.at, 0L, true);
                entry.rec.spotSettled = true;
                Db.Dirty = true;
            }
        }

        /// <summary>
        /// Destroys what the crater reaches around a settled relic and marks the relic's own
        /// impact marker as struck.
        /// </summary>
        void Strike(RelicRecord rec, Vector3 at, List<ZDO> nearby)
        {
            int struck = 0;
            foreach (ZDO zdo in nearby)
            {
                if (zdo.GetPrefab() == RelicItems.ImpactHash)
                {
                    if (zdo.GetString(RelicItems.ZId, "") == rec.instanceId) MarkStruck(zdo);
                    continue;
                }
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (!RelicCrater.Destroys(prefab, zdo, out float radius)) continue;
                Vector3 p = zdo.GetPosition();
                float dx = p.x - at.x, dz = p.z - at.z;
                // The crater reach is never below 10 m; a larger destroy radius from RelicCrater
                // widens it, a smaller one is ignored.
                float r = Mathf.Max(10f, radius); // only grows the reach
                // Compares squared horizontal distance with r squared, so height is ignored and no
                // square root is taken; an object exactly at r is spared.
                if (dx * dx + dz * dz >= r * r) continue;
                DestroyWorldObject(zdo);
                ++struck;
            }
            _pushPending = true;
            Log.Info($"Relic {rec.key} struck the earth" +
                     (struck > 0 ? $": {struck} thing(s) within {Mathf.RoundToInt(10f)} m destroyed." : "."));
        }

        static bool ZonesMade(Vector3 p, float reach, HashSet<Vector2s> made)
        {
            // Checks the zone at the spot and at the eight points one reach away on each axis and
            // diagonal, so a crater near a zone edge strikes only once its neighbours exist too.
            for (int dx = -1; dx <= 1; ++dx)
                for (int dz = -1; dz <= 1; ++dz)
                    if (!made.Contains(ZoneSystem.GetZone(p + new Vector3(dx * reach, 0f, dz * reach))))
                        return false;
            return true;
        }

        /// <summary>The instance id written on a dropped relic, or "" if it has none or can't be read.</summary>
        static string IdOfDrop(RelicDef def, ZDO zdo)
        {
            GameObject prefab = RelicItems.Item(def.Key);
            if (prefab == null) return "";
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_customData = new Dictionary<string, string>();
            try { ItemDrop.LoadFromZDO(item, zdo, -1); } catch { return ""; }
            return RelicItems.IdOf(item);
        }

        static bool HasRelicMarker(byte[] data)
        {
            byte firstByte = RelicKeyMarker[0];
            for (int i = 0; i < data.Length; ++i)
            {
                // Quick path: a relic item's hash as saved.
                if (i + 4 <= data.Length && RelicHashMarkers.Contains(BitConverter.ToInt32(data, i))) return true;
                // Slower path: the key marker in a label.
                if (data[i] == firstByte && StartsAt(data, i, RelicKeyMarker)) return true;
            }
            return false;
        }

        static bool StartsAt(byte[] data, int at, byte[] marker)
        {
            // A marker running past the end of the data never matches.
            if (at + marker.Length > data.Length) return false;
            for (int i = 0; i < marker.Length; ++i)
                if (data[at + i] != marker[i]) return false;
            return true;
        }

        /// <summary>Reads a piece of saved items into an inventory sized for any plausible container (many mods change vanilla sizes).</summary>
        static Inventory LoadInventory(byte[] data)
        {
            try
            {
                // A 100 by 100 grid holds whatever container the saved data came from; a save
                // larger than it makes Load fail.
                Inventory inventory = new Inventory("clanwars_relics", null, 100, 100);
                inventory.Load(new ZPackage(data));
                return inventory;
            }
            catch (Exception) { return null; } // unreadable
        }

        /// <summary>Is a player's report of their own gear recent enough to act on (see <see cref="_relicReports"/>)?</summary>
        bool ReportFresh(Report r) => r != null && (r.final || ClanDatabase.Now() - r.at <= ReportFreshSeconds);

        /// <summary>How many seconds a holder's report of their gear stays fresh: twice the tracking interval and five more, and never less than 15.</summary>
        static long ReportFreshSeconds => (long)Mathf.Ceil(Mathf.Max(15f, 2 * Mathf.Max(1f, RelicConfig.TrackingIntervalSeconds.Value) + 5f));

        void TrackRelics(long now)
        {
            // Requested rescans and relics left behind force a scan even before the timer runs
            // out.
            bool scan = _relicScanNeeded || _leftBehind.Count > 0 || Time.realtimeSinceStartup >= _nextRelicScan;

            var wagered = WageredRelicIds();
            if (!scan)
            {
                foreach (RelicRecord rec in Db.Store.relics)
                {
                    // A relic held by a wager is never tracked by place.
                    if (HeldByWagers(rec, wagered)) { MarkWagerCustody(rec, now); continue; }
                    if (rec.Place == RelicPlace.Carried || rec.Place == RelicPlace.Equipped)
                    {
                        // An offline holder keeps the record as it is, and this alone never calls
                        // for a scan.
                        if (!_playerToPeer.ContainsKey(rec.holderId)) continue;
                        int at = -1;
                        if (_relicReports.TryGetValue(rec.holderId, out Report report) && ReportFresh(report))
                            at = report.items.FindIndex(i => i.instanceId == rec.instanceId);
                        if (at >= 0 && _playerToPeer.TryGetValue(rec.holderId, out long peer))
                        {
                            Vector3 pos = PositionOf(peer, rec.holderId, new Vector3(rec.lastX, rec.lastY, rec.lastZ));
                            (rec.lastX, rec.lastY, rec.lastZ, rec.lastSeenAt) = (pos.x, pos.y, pos.z, now);
                            RelicPlace place = report.items[at].equipped ? RelicPlace.Equipped : RelicPlace.Carried;
                            if (rec.Place != place) { rec.Place = place; Db.Dirty = true; _pushPending = true; }
                        }
                        else scan = true; // the holder is there no longer — the scan decides what became of it
                    }
                    else
                    {
                        // objId 0 means no world object is known, which needs a scan to resolve.
                        ZDO zdo = rec.objId != 0 ? ZDOMan.instance.GetZDO(new ZDOID(rec.objUser, rec.objId)) : null;
                        if (zdo == null) { scan = true; continue; }
                        Vector3 p = zdo.GetPosition();
                        (rec.lastX, rec.lastY, rec.lastZ, rec.lastSeenAt) = (p.x, p.y, p.z, now);
                    }
                }
                if (!scan) return;
            }

            // At most one full scan every four seconds.
            if (Time.realtimeSinceStartup - _lastFullScan < 4f) return;
            _lastFullScan = Time.realtimeSinceStartup;
            // Cleared before scanning, so a request raised during this scan still forces the next
            // one.
            _relicScanNeeded = false; // anything that changes its answer asks for the next one again
            // The regular scan interval is never shorter than 5 s.
            _nextRelicScan = Time.realtimeSinceStartup + Mathf.Max(5f, RelicConfig.FullScanIntervalSeconds.Value);

            List<Sighting> seen = ScanWorld(out bool complete);
            // Relics found nowhere are laid down only on the first complete scan after start; an
            // incomplete scan does not count.
            bool first = complete && !_firstSearchDone;
            // A copy of the list, because Resolve can destroy records.
            foreach (RelicRecord rec in Db.Store.relics.ToList())
            {
                Resolve(rec, seen, now, wagered, afterStart: first);
            }
            if (complete) _firstSearchDone = true;
            SettleLeftBehind(now);
            foreach (Sighting s in seen.Where(s => Db.Store.relics.All(r => r.key != s.def.Key)))
                RemoveCopy(s, "no such relic is in the world");
            foreach (var kv in _relicReports.ToList())
                foreach (var i in kv.Value.items.Where(i => Db.Store.relics.All(r => r.key != i.key)))
                    Purge(kv.Key, i.key, i.instanceId); // a relic no record knows
            // Purges carried items with a known key but an instance id no record has.
            foreach (var kv in _relicReports.ToList())
                foreach (var i in kv.Value.items.Where(i => !string.IsNullOrEmpty(i.instanceId)
                    && Db.Store.relics.Any(r => r.key == i.key) && Db.Store.relics.All(r => r.key != i.key || r.instanceId != i.instanceId)))
                    Purge(kv.Key, i.key, i.instanceId); // an instance id from before a wipe or the claim was reset — a copy nothing of ours recognizes
        }

        void Resolve(RelicRecord rec, List<Sighting> seen, long now, HashSet<string> wagered, bool afterStart = false)
        {
            if (HeldByWagers(rec, wagered)) { MarkWagerCustody(rec, now); return; }
            List<Sighting> atKey = seen.Where(s => s.def.Key == rec.key).ToList();
            List<Sighting> ours = atKey.Where(s => s.id == rec.instanceId).ToList();
            // Items without an id and with a known place are unstamped copies. One of them may be
            // adopted as the real relic when nothing else is found.
            List<Sighting> imitations = atKey.Where(s => string.IsNullOrEmpty(s.id) && s.place != RelicPlace.Unknown).ToList();
            List<Sighting> foreigners = atKey.Where(s => !string.IsNullOrEmpty(s.id) && s.id != rec.instanceId).ToList();
            // The players whose fresh report carries this very relic.
            List<long> reporters = _relicReports.Where(kv => ReportFresh(kv.Value) && _playerToPeer.ContainsKey(kv.Key)
                && kv.Value.items.Any(i => i.instanceId == rec.instanceId)).Select(kv => kv.Key).ToList();

            foreach (Sighting s in foreigners) RemoveCopy(s, $"not the real {rec.key}"); // an imitation sharing the key but not the id

            // A handover ends once its receiver reports the relic or the relic is seen.
            _relicHandovers.TryGetValue(rec.instanceId ?? "", out Handover handover);
            if (handover != null && (reporters.Contains(handover.to) || ours.Count > 0))
            {
                _relicHandovers.Remove(rec.instanceId ?? ""); handover = null;
            }

            if (rec.Lifecycle == RelicLifecycle.Protected)
            {
                // A protected relic always ends in a shrine; one is created if none was seen, and
                // every other copy and carried copy goes.
                Sighting shrine = ours.FirstOrDefault(s => s.place == RelicPlace.Shrine)
                                  ?? new Sighting { zdo = CreateShrine(rec), place = RelicPlace.Shrine };
                foreach (Sighting s in ours.Where(s => s != shrine)) RemoveCopy(s, "the real one is under Odin's protection");
                foreach (Sighting s in imitations) RemoveCopy(s, "the real one is under Odin's protection");
                foreach (long p in reporters) Purge(p, rec.key, rec.instanceId);
                rec.Place = RelicPlace.Shrine; rec.objUser = shrine.zdo.m_uid.UserID; rec.objId = shrine.zdo.m_uid.ID; rec.lastSeenAt = now; rec.missingSince = 0;
                return;
            }

            List<Sighting> atPlace = ours.Where(s => s.place != RelicPlace.Unknown).ToList();
            // An item stand only counts when nothing else holds the relic.
            List<Sighting> placed = atPlace.Where(s => s.place != RelicPlace.ItemStand).ToList();
            // An item stand counts only when no other place holds the relic.
            List<Sighting> candidates = placed.Count > 0 ? placed : atPlace;
            // The object the record already points at is kept when it is among the candidates, so
            // the kept copy stays the same from scan to scan.
            Sighting keep = candidates.FirstOrDefault(s => s.zdo.m_uid.UserID == rec.objUser && s.zdo.m_uid.ID == rec.objId)
                            ?? candidates.FirstOrDefault();

            if (keep != null)
            {
                // duplicate is 1 when two sightings share a single ZDO.
                foreach (Sighting s in atPlace.Where(s => s != keep)) RemoveCopy(s, $"a second copy of {rec.key}", leave: s.zdo == keep.zdo ? 1 : 0);
                foreach (Sighting s in imitations) RemoveCopy(s, $"the real {rec.key} is elsewhere");
                SetWorldPlace(rec, keep, now);
                if (reporters.Count > 0)
                {
                    // The world says one place, a report another: settle for ten seconds before acting.
                    if (rec.conflictSince == 0) rec.conflictSince = now;
                    else if (now - rec.conflictSince > 10) { foreach (long p in reporters) Purge(p, rec.key, rec.instanceId); rec.conflictSince = 0; }
                }
                else rec.conflictSince = 0;
                return;
            }

            if (reporters.Count > 0)
            {
                // The recorded holder keeps the relic over other reporters.
                long holder = reporters.Contains(rec.holderId) ? rec.holderId : reporters[0];
                foreach (long extra in reporters.Where(h => h != holder)) // two carried copies — only one of them the real one
                {
                    if (rec.conflictSince == 0) rec.conflictSince = now;
                    else if (now - rec.conflictSince > 10) Purge(extra, rec.key, rec.instanceId);
                }
                // The conflict timer clears once only one reporter is left.
                if (reporters.Count == 1) rec.conflictSince = 0;
                foreach (Sighting s in imitations) RemoveCopy(s, $"the real {rec.key} is being carried");
                SetCarried(rec, holder, now);
                return;
            }

            if (imitations.Count > 0)
            {
                Sighting adopt = imitations.FirstOrDefault(s => s.place == RelicPlace.Ground) ?? imitations[0];
                // Only a dropped item on the ground is stamped with the id; others are adopted as
                // they are.
                if (adopt.place == RelicPlace.Ground) Mark(adopt.zdo, adopt.def, rec.instanceId);
                foreach (Sighting s in imitations.Where(s => s != adopt)) RemoveCopy(s, $"a second copy of {rec.key}", leave: s.zdo == adopt.zdo ? 1 : 0);
                SetWorldPlace(rec, adopt, now);
                return;
            }

            // A relic left behind or in a running handover keeps its place while the wait lasts.
            if (_leftBehind.ContainsKey(rec.instanceId ?? "")) return;
            if (handover != null)
            {
                if (now < handover.until) return;
                _relicHandovers.Remove(rec.instanceId ?? "");
                LayDown(rec, now); // nothing else took it by the time the wait ran out
                return;
            }

            // Nowhere: after the first complete scan it is laid down where it was last known to be;
            // a carried one's holder may simply have no fresh report yet; otherwise it is destroyed
            // once it has been missing for the grace time.
            if (afterStart) { foreach (Sighting s in atPlace.Where(s => s.place == RelicPlace.Shrine)) DestroyWorldObject(s.zdo); LayDown(rec, now, $"Relic {rec.key} was found nowhere after the start, the world being older than the clan file; it is laid down where it was last known to be."); return; }
            // An online holder without a fresh report is given time; the missing clock is reset.
            if ((rec.Place == RelicPlace.Carried || rec.Place == RelicPlace.Equipped) &&
                rec.holderId != 0 && _playerToPeer.ContainsKey(rec.holderId) &&
                    (!_relicReports.TryGetValue(rec.holderId, out Report r) || !ReportFresh(r)))
                { rec.missingSince = 0; return; }
            if (rec.missingSince == 0) rec.missingSince = now;
            // The grace time is never under 10 s.
            if (now - rec.missingSince >= (long)Mathf.Max(10f, RelicConfig.MissingGraceSeconds.Value)) DestroyRelic(rec);
        }

        /// <summary>Records a relic as found at a sighting in the world; one still available but not lying on the ground counts as claimed.</summary>
        void SetWorldPlace(RelicRecord rec, Sighting s, long now)
        {
            // Checked before the place changes, since Place is overwritten next.
            bool fresh = rec.Lifecycle == RelicLifecycle.Available && s.place != RelicPlace.Ground;
            rec.Place = s.place; rec.objUser = s.zdo.m_uid.UserID; rec.objId = s.zdo.m_uid.ID; rec.holderId = 0;
            (rec.lastX, rec.lastY, rec.lastZ, rec.lastSeenAt) = (s.pos.x, s.pos.y, s.pos.z, now);
            rec.missingSince = 0;
            if (fresh) Claim(rec, null);
            Db.Dirty = true;
        }

        void SetCarried(RelicRecord rec, long playerId, long now)
        {
            _relicReports.TryGetValue(playerId, out Report report);
            bool equipped = report != null && report.items.Any(i => i.instanceId == rec.instanceId && i.equipped);
            // The holder's name from the clan file, else from the session.
            string? byName = Db.ByPlayer(playerId)?.Find(playerId)?.name;
            string name = byName ?? (_playerToPeer.TryGetValue(playerId, out long peer) && _peerToName.TryGetValue(peer, out string n) ? n : "");
            rec.Place = equipped ? RelicPlace.Equipped : RelicPlace.Carried; rec.holderId = playerId; rec.holderName = name; rec.objUser = 0; rec.objId = 0;
            if (_playerToPeer.TryGetValue(playerId, out long peerId)) // a fresh answer from the holder is where the relic is
            {
                Vector3 pos = PositionOf(peerId, playerId, new Vector3(rec.lastX, rec.lastY, rec.lastZ));
                (rec.lastX, rec.lastY, rec.lastZ) = (pos.x, pos.y, pos.z);
            }
            rec.lastSeenAt = now; rec.missingSince = 0;
            if (rec.Lifecycle == RelicLifecycle.Available) { Claim(rec, name); DeedsOnRelicClaimed(playerId, now); }
            Db.Dirty = true;
        }

        void Claim(RelicRecord rec, string byName)
        {
            rec.Lifecycle = RelicLifecycle.Claimed;
            // Claimed is always set, but the announcement goes out once per record.
            if (rec.claimAnnounced) return;
            rec.claimAnnounced = true;
            var def = RelicDef.ByKey(rec.key);
            AnnounceToAll(
                !string.IsNullOrEmpty(byName) ? $"{byName.ToUpperInvariant()} HAS CLAIMED {def.Name.ToUpperInvariant()}" : $"{def.Name.ToUpperInvariant()} HAS BEEN CLAIMED",
                $"<color=#FFD37A>{def.Name} has left Odin's field. Its place stays on everyone's War Map.</color>");
            VoiceToAll(rec);
        }

        /// <summary>Stamps a dropped relic's item data with the given instance id.</summary>
        void Mark(ZDO zdo, RelicDef def, string instanceId)
        {
            GameObject? prefab = RelicItems.Item(def.Key);
            if (prefab == null || zdo is null) return;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_customData = new Dictionary<string, string>();
            // Loads the current item data first, so stamping keeps what is already saved on the
            // drop.
            ItemDrop.LoadFromZDO(item, zdo, -1); RelicItems.Stamp(item, def, instanceId);
            zdo.SetOwner(ZDOMan.GetSessionID());
            ItemDrop.SaveToZDO(item, zdo, -1);
            ReleaseOwner(zdo);
        }
    }
}
