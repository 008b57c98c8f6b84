/*
 * Manages which player holds each relic on the server and moves relics between players, the ground
 * and containers. Inventory reports from clients are kept per player in _relicReports and decide
 * whether a recorded holder still has an item. When a holder leaves, fails the start-up check or
 * must re-report, the relic's instance id goes into _leftBehind with a deadline, and
 * SettleLeftBehind later lays the relic down at the holder's position. HandOverRelics moves a
 * loser's relics to a battle winner, and relic_purge and relic_give messages tell both clients to
 * update their packs. Record changes set Db.Dirty and _pushPending so the store is saved and
 * pushed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using ClanWars.Relics;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// Removes one false copy of a relic from where it was sighted. Ground and carried copies
        /// are destroyed as world objects, item stands are emptied, and any other place is treated
        /// as a container. Exceptions are logged as warnings and not rethrown, so one bad sighting
        /// does not stop the caller's loop. The leave count is used only for containers.
        /// </summary>
        private void RemoveCopy(Sighting s, string why, int leave = 0)
        {
            try
            {
                switch (s.place)
                {
                    case RelicPlace.Ground:
                    case RelicPlace.Carried:
                        DestroyWorldObject(s.zdo); break;
                    case RelicPlace.ItemStand:
                        // Takes ownership with this session's id before writing the stand's
                        // fields; ReleaseOwner gives it up afterwards.
                        s.zdo.SetOwner(ZDOMan.GetSessionID());
                        s.zdo.Set(ZDOVars.s_item, 0);
                        s.zdo.Set(ZDOVars.s_item, "");
                        s.zdo.Set(ZDOVars.s_type, 0);
                        ReleaseOwner(s.zdo);
                        break;
                    default:
                        // If container removal reports failure, the method returns early and logs
                        // nothing.
                        if (!RemoveFromContainer(s.zdo, s.def, s.id, leave)) return;
                        break;
                }
                Log.Info("Removed a false " + s.def.Key + " relic (" + why + ").");
            }
            catch (Exception ex)
            {
                Log.Warn("Could not remove a false relic: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes every stored item whose relic definition is this exact def (reference equality)
        /// and whose instance id matches; a null id matches items with an empty id. The leave value
        /// is passed through to TryRemoveAll unchanged.
        /// </summary>
        private bool RemoveFromContainer(ZDO zdo, RelicDef def, string id, int leave)
        {
            return PostInventory.TryRemoveAll(zdo,
                item => ReferenceEquals(RelicItems.DefOf(item), def) && RelicItems.IdOf(item) == (id ?? ""),
                out _, leave);
        }

        private void Purge(long playerId, string key, string id, bool lost = false, string why = null)
        {
            // A player with no known peer gets no message, and no log line is written.
            if (!_playerToPeer.TryGetValue(playerId, out var peer)) return;
            var resp = new TextResponse();
            // Example: key "x", id "7" and lost true give the line "x|7|lost"; with lost false it
            // is "x|7".
            resp.lines.Add(key + "|" + id + (lost ? "|lost" : ""));
            Rpc.SendResponse(peer, "relic_purge", Wire.ToJson(resp));
            // The log text is chosen by lost and why: not lost means a false copy, lost with no
            // reason means a moshpit battle, otherwise the reason is shown.
            Log.Info(!lost
                ? "Told player " + playerId + " to give up a false " + key + " relic."
                : why == null
                    ? "Took the " + key + " relic from player " + playerId + ", who lost it in a moshpit battle."
                    : "Took the " + key + " relic from player " + playerId + ": " + why + ".");
        }

        /// <summary>
        /// Picks the relics that move from the loser to the battle winner, rewrites their records
        /// as carried by the winner, and returns the moved records. Candidates are records the
        /// store lists as carried or equipped by the loser, plus non-Protected relics named in the
        /// loser's fresh report. Relics held by wagers are excluded.
        /// </summary>
        private List<RelicRecord> HandOverRelics(long winner, string winnerName, long loser)
        {
            var won = new List<RelicRecord>();
            // A loser id of 0 means there is no loser, so nothing is handed over.
            if (!RelicItems.IsAvailable || loser == 0) return won;
            _relicReports.TryGetValue(loser, out var lost);
            // A stale report is ignored, so only the store's records count.
            if (!ReportFresh(lost)) lost = null;
            var wagered = WageredRelicIds();
            var candidates = Db.Store.relics
                .Where(r => (r.holderId == loser && (r.Place == RelicPlace.Carried || r.Place == RelicPlace.Equipped))
                    || (lost != null && r.Lifecycle != RelicLifecycle.Protected && lost.items.Any(i => i.key == r.key && i.instanceId == r.instanceId)))
                .Where(r => !HeldByWagers(r, wagered))
                .OrderBy(r => r.Place == RelicPlace.Equipped || (lost != null && lost.items.Any(i => i.instanceId == r.instanceId && i.Item3)) ? 0 : 1)
                .ToList();
            List<Sighting> seen = null;
            candidates = candidates.Where(r =>
            {
                // A store record of the loser's that their fresh report does not list is dropped
                // if another player's fresh report holds it. Otherwise it is dropped if a world
                // scan finds it off the ground. The scan runs at most once per call.
                if (lost == null || r.holderId != loser || lost.items.Any(i => i.instanceId == r.instanceId)) return true;
                if (_relicReports.Any(kv => kv.Key != loser && ReportFresh(kv.Value) && kv.Value.items.Any(i => i.instanceId == r.instanceId))) return false;
                if (seen == null) seen = ScanWorld();
                return !seen.Any(s => s.def.Key == r.key && s.id == r.instanceId && s.place != RelicPlace.Ground);
            }).ToList();
            // No candidates, or a winner with no connected peer, means nothing moves.
            if (candidates.Count == 0 || !_playerToPeer.TryGetValue(winner, out var peer)) return won;
            // With peaceful clans on, only combatants can win relics.
            if (ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(winner)) return won;
            // Example: a limit of 3 with two relics already carried or equipped gives room 1, so
            // only the first ordered candidate moves; a room of 0 or less moves none.
            var room = Mathf.RoundToInt(RelicConfig.Value("MaxCarriedRelicsPerPlayer"))
                - Db.Store.relics.Count(r => r.holderId == winner && (r.Place == RelicPlace.Carried || r.Place == RelicPlace.Equipped));
            if (room <= 0) return won;
            var now = ClanDatabase.Now();
            // The winner's live position is preferred; otherwise PositionOf works from the first
            // candidate's last known spot.
            if (!TryLivePosition(peer, winner, out var at))
                at = PositionOf(peer, winner, new Vector3(candidates[0].lastX, candidates[0].lastY, candidates[0].lastZ));
            var give = new TextResponse();
            _relicReports.TryGetValue(loser, out var loserReport);
            foreach (var rec in candidates.Take(room))
            {
                // Dropping the id from the loser's stored report stops later checks from treating
                // the loser as still holding it.
                if (loserReport != null) loserReport.items.RemoveAll(i => i.instanceId == rec.instanceId);
                Purge(loser, rec.key, rec.instanceId, true);
                rec.lastX = at.x; rec.lastY = at.y; rec.lastZ = at.z;
                rec.Place = RelicPlace.Carried; rec.holderId = winner; rec.holderName = winnerName;
                rec.objUser = 0; rec.objId = 0u;
                rec.lastSeenAt = now; rec.missingSince = 0; rec.conflictSince = 0;
                // Records the handover with an expiry HandoverSeconds from now, keyed by instance
                // id, with null stored as empty.
                _relicHandovers[rec.instanceId ?? ""] = new Handover { from = loser, to = winner, until = now + HandoverSeconds };
                // Any pending lay-down for this relic is cancelled, since it now has a new holder.
                _leftBehind.Remove(rec.instanceId ?? "");
                give.lines.Add(rec.key + "|" + rec.instanceId);
                won.Add(rec);
                Log.Info(winnerName + " won " + rec.key + " in a moshpit battle; it is on its way into their pack.");
            }
            if (candidates.Count > won.Count)
                Log.Info(winnerName + " may carry no more relics; " + (candidates.Count - won.Count) + " stay with the loser.");
            // One relic_give message lists every moved relic as a key|id line, and a world rescan
            // is requested.
            Rpc.SendResponse(peer, "relic_give", Wire.ToJson(give));
            _relicScanNeeded = true;
            Db.Dirty = true; _pushPending = true;
            return won;
        }

        /// <summary>
        /// Runs once per server run, guarded by the flag. Each carried or equipped relic whose
        /// holder has no fresh report holding it gets a lay-down deadline LeftBehindWait seconds
        /// away, so holders have time to report after start-up.
        /// </summary>
        private void SettleCarriedAfterStart()
        {
            if (_carriedAfterStartChecked) return;
            _carriedAfterStartChecked = true;
            foreach (var r in Db.Store.relics)
            {
                if ((r.Place == RelicPlace.Carried || r.Place == RelicPlace.Equipped)
                    && !ReportsHolding(r.holderId, r))
                {
                    _leftBehind[r.instanceId ?? ""] = Time.realtimeSinceStartup + LeftBehindWait;
                    _relicScanNeeded = true;
                }
            }
        }

        private void AwaitHolderReport(RelicRecord rec)
        {
            // Example: a tracking interval of 10 s gives 30 s of grace; a 5 s interval still gives
            // the 20 s minimum.
            float grace = Mathf.Max(20f, 3f * RelicConfig.TrackingIntervalSeconds.Value);
            _leftBehind[rec.instanceId ?? ""] = Time.realtimeSinceStartup + grace;
            _relicScanNeeded = true;
        }

        private void RelicHolderLeft(long playerId)
        {
            // The last report is read before removal so its final flag can be used below.
            _relicReports.TryGetValue(playerId, out var last);
            _relicReports.Remove(playerId);
            var held = Db.Store.relics.Where(r => r.holderId == playerId && (r.Place == RelicPlace.Carried || r.Place == RelicPlace.Equipped)).ToList();
            if (held.Count == 0) return;
            var now = ClanDatabase.Now();
            var owned = WageredRelicIds();
            foreach (var rec in held)
            {
                // Relics held by wagers go into wager custody and are not scheduled for lay-down.
                if (HeldByWagers(rec, owned))
                {
                    MarkWagerCustody(rec, now);
                    continue;
                }
                // If the final report listed the relic, the deadline is now, so the next settle
                // lays it down. Otherwise LeftBehindWait leaves time for the requested scan to
                // find it elsewhere.
                var leftWithPlayer = last != null && last.final && last.items.Any(i => i.key == rec.key && i.instanceId == rec.instanceId);
                _leftBehind[rec.instanceId ?? ""] = Time.realtimeSinceStartup + (leftWithPlayer ? 0f : LeftBehindWait);
                _relicScanNeeded = true;
                if (!leftWithPlayer) Log.Info(rec.holderName + " left, last seen with " + rec.key + "; looking for where they put it.");
            }
            Db.Dirty = true; _pushPending = true;
        }

        /// <summary>
        /// Entries are dropped if the relic record is gone, is no longer carried or equipped, or is
        /// reported as held again. Expired entries are laid down at the holder's current position
        /// if that holder is still connected, or else at the last recorded spot.
        /// </summary>
        private void SettleLeftBehind(long now)
        {
            if (_leftBehind.Count == 0) return;
            // ToList copies the entries, so removing from _leftBehind inside the loop is allowed.
            foreach (var kv in _leftBehind.ToList())
            {
                var rec = Db.Store.relics.FirstOrDefault(r => (r.instanceId ?? "") == kv.Key);
                if (rec == null || ((rec.Place != RelicPlace.Carried && rec.Place != RelicPlace.Equipped) || ReportsHolding(rec.holderId, rec)))
                { _leftBehind.Remove(kv.Key); continue; }
                if (Time.realtimeSinceStartup < kv.Value) continue;
                _leftBehind.Remove(kv.Key);
                if (_playerToPeer.TryGetValue(rec.holderId, out var peer))
                {
                    var where = PositionOf(peer, rec.holderId, new Vector3(rec.lastX, rec.lastY, rec.lastZ));
                    rec.lastX = where.x; rec.lastY = where.y; rec.lastZ = where.z;
                }
                LayDown(rec, now);
            }
        }

        /// <summary>
        /// Spawns a ground drop one unit above the last position and turns the record into a ground
        /// record with no holder. An unknown key leaves the record untouched. A null drop leaves
        /// the object ids at their old values.
        /// </summary>
        private void LayDown(RelicRecord rec, long now, string why = null)
        {
            var def = RelicDef.ByKey(rec.key);
            if (def == null) return;
            var placed = CreateRelicDrop(def, rec.instanceId, new Vector3(rec.lastX, rec.lastY + 1f, rec.lastZ));
            rec.Place = RelicPlace.Ground; rec.holderId = 0; rec.lastSeenAt = now; rec.missingSince = 0;
            if (placed != null) { rec.objUser = placed.m_uid.UserID; rec.objId = placed.m_uid.ID; }
            Db.Dirty = true; _pushPending = true;
            Log.Info(why ?? (rec.holderName + " left with " + rec.key + "; it stays in the world where they stood."));
        }

        /// <summary>
        /// Gives a fixed offset per instance id: seeding from the id's stable hash makes the angle
        /// and distance the same on every call. The distance is max times the square root of a
        /// value from 0.25 to 1, so it lies between half of max and max.
        /// </summary>
        private static Vector2 SearchOffset(string instanceId, float max)
        {
            var rnd = new System.Random((instanceId ?? "").GetStableHashCode());
            var a = (float)(rnd.NextDouble() * Math.PI * 2);
            var d = max * Mathf.Sqrt((float)(0.25 + 0.75 * rnd.NextDouble()));
            return new Vector2(Mathf.Cos(a) * d, Mathf.Sin(a) * d);
        }

        /// <summary>
        /// Fills a player's view with one entry per relic definition, using the first store record
        /// with that key. It also adds one entry per configured boss and the latest boss kills.
        /// </summary>
        private void AddRelicState(ClanStateView view, long playerId)
        {
            if (!RelicItems.IsAvailable) return;
            var now = ClanDatabase.Now();
            view.relicsKnown = true;
            foreach (var def in RelicDef.All)
            {
                var rec = Db.Store.relics.FirstOrDefault(r => r.key == def.Key);
                var u = new UiRelic { key = def.Key, exists = rec != null };
                if (rec != null)
                {
                    u.sourceBoss = rec.sourceBoss; u.lifecycle = rec.lifecycle;
                    // A missing relic is shown with place 9 instead of its stored place.
                    u.place = rec.missingSince > 0 ? 9 : rec.place;
                    u.holderName = rec.holderName ?? "";
                    // holderId is shown only for carried or equipped relics.
                    u.holderId = rec.Place == RelicPlace.Carried || rec.Place == RelicPlace.Equipped ? rec.holderId : 0;
                    u.protectionLeft = rec.Lifecycle == RelicLifecycle.Protected ? Math.Max(0L, rec.protectionEnd - now) : 0L;
                    u.x = Mathf.RoundToInt(rec.lastX); u.z = Mathf.RoundToInt(rec.lastZ);
                    // A ground relic that is not missing shows a position shifted by SearchOffset,
                    // within 80% of the search radius (at least 1), so players see an area rather
                    // than the exact spot.
                    if (rec.Place == RelicPlace.Ground && rec.missingSince == 0) { var g = SearchOffset(rec.instanceId, Mathf.Max(1f, RelicConfig.SearchAreaRadius.Value) * 0.8f); u.x = Mathf.RoundToInt(rec.lastX + g.x); u.z = Mathf.RoundToInt(rec.lastZ + g.y); }
                    // The viewer is authorized only for relics they hold, and under peaceful clans
                    // only if they are a combatant.
                    if (u.holderId == playerId && (!ModConfig.PeacefulClansEnabled.Value || Db.IsCombatant(playerId))) view.relicAuthorized.Add(rec.instanceId);
                }
                view.relics.Add(u);
            }
            // Example: a reward at 100 with a 60 s cooldown gives cooldownLeft 30 at now 130, and
            // 0 from 160 on.
            var cooldownSec = (long)Mathf.Max(0, RelicConfig.RewardCooldownSeconds.Value);
            foreach (var boss in BossDef.All)
            {
                if (!RelicConfig.Bosses.TryGetValue(boss.Key, out var cfg)) continue;
                RelicConfig.BandFor(boss.Key, out float min, out float max);
                var reward = Db.Store.bossRewards.FirstOrDefault(r => r.boss == boss.Key);
                var military = RelicConfig.RelicFor(boss.Key, RelicCategory.Military);
                var economic = RelicConfig.RelicFor(boss.Key, RelicCategory.Economic);
                view.bosses.Add(new UiBoss
                {
                    key = boss.Key,
                    name = boss.Name,
                    enabled = cfg.Enabled.Value && RelicConfig.Enabled.Value,
                    biome = Pretty(RelicConfig.BiomeFor(boss.Key).ToString()),
                    min = Mathf.RoundToInt(min),
                    max = Mathf.RoundToInt(max),
                    military = military?.Key ?? "",
                    economic = economic?.Key ?? "",
                    militarySeconds = RelicConfig.ProtectionSeconds(RelicCategory.Military),
                    economicSeconds = RelicConfig.ProtectionSeconds(RelicCategory.Economic),
                    cooldownLeft = reward != null ? Math.Max(0L, reward.at + cooldownSec - now) : 0L
                });
            }
            // Reverse then Take yields the last 40 history entries, last first.
            foreach (var k in Db.Store.bossHistory.AsEnumerable().Reverse().Take(40))
            {
                view.bossKills.Add(new UiBossKill
                {
                    at = k.at, day = k.day, boss = k.boss, present = k.present, destination = k.destination,
                    military = k.military, militarySpawned = k.militarySpawned,
                    economic = k.economic, economicSpawned = k.economicSpawned, outcome = k.outcome
                });
            }
        }

        private void AnnounceToAll(string headline, string detail = null)
        {
            var resp = new TextResponse();
            resp.lines.Add(headline);
            if (!string.IsNullOrEmpty(detail)) resp.lines.Add(detail);
            var json = Wire.ToJson(resp);
            // The peer keys are copied before sending, so the dictionary is not enumerated during
            // the RPC calls.
            foreach (var peer in _peerToPlayer.Keys.ToList())
                Rpc.SendResponse(peer, "announce", json);
        }

        private void VoiceToAll(RelicRecord rec)
        {
            // Formatting with "R" and the invariant culture lets the coordinates round-trip with a
            // dot separator on any server locale.
            var inv = CultureInfo.InvariantCulture;
            var json = Wire.ToJson(new TextResponse
            {
                lines = { rec.key, rec.lastX.ToString("R", inv), rec.lastY.ToString("R", inv), rec.lastZ.ToString("R", inv) }
            });
            foreach (var peer in _peerToPlayer.Keys.ToList())
                Rpc.SendResponse(peer, "relic_voice", json);
        }

        private void TickRenown()
        {
            var rules = ModConfig.Renown();
            // When renown is off, the tick clock is reset and the first off time is stored only
            // once.
            if (!rules.Enabled) { _lastRenownTick = -1f; if (Db.Store.renownOffSince == 0) { Db.Store.renownOffSince = ClanDatabase.Now(); Db.Dirty = true; } return; }
            var now = ClanDatabase.Now();
            TickSeason(rules, now);
            var t = Time.realtimeSinceStartup;
            // dt is clamped to 0–5 seconds. The first tick after a reset adds nothing, and a long
            // stall adds at most 5 seconds of holding.
            var dt = _lastRenownTick < 0 ? 0f : Mathf.Clamp(t - _lastRenownTick, 0f, 5f);
            _lastRenownTick = t;
            if (Db.Store.seasonRunning && now < Db.Store.seasonEndsAt && dt > 0) AccrueRelicHolding(rules, now, dt);
        }

        private void TellRelicsHandedOver(List<RelicRecord> relics, long winner, string winnerName, long loser, string loserName, string where)
        {
            if (relics.Count == 0) return;
            // toMe and fromMe have one line per relic, so index 0 exists after the empty check;
            // the remaining lines go out as extra lines.
            var one = relics.Count == 1;
            var head = one ? "RELIC GRANTED TO THE VICTOR" : "RELICS GRANTED TO THE VICTOR";
            var toMe = new List<string>(relics.Count);
            var fromMe = new List<string>(relics.Count);
            foreach (var r in relics)
            {
                var name = RelicDef.ByKey(r.key)?.Name ?? r.key;
                toMe.Add("<color=#FFD37A>" + name + " is yours: " + loserName + " lost it to you at " + where + ".</color>");
                fromMe.Add("<color=#FF6060>" + name + " went to " + winnerName + ", who beat you at " + where + ".</color>");
            }
            BattleAnnounce(winner, head, toMe[0], toMe.Skip(1).ToArray());
            BattleAnnounce(loser, head, fromMe[0], fromMe.Skip(1).ToArray());
        }

        private void DestroyRelic(RelicRecord rec)
        {
            Db.Store.relics.Remove(rec);
            Db.Dirty = true; _pushPending = true;
            var def = RelicDef.ByKey(rec.key);
            // The boss named is the configured boss whose relic for this category is this relic,
            // else the record's source boss, else "boss".
            var boss = (def != null ? RelicConfig.Bosses.Values.FirstOrDefault(b => RelicConfig.RelicFor(b.Def.Key, def.Category)?.Key == def.Key)?.Def.Name : null)
                ?? BossDef.ByKey(rec.sourceBoss)?.Name ?? "boss"; var name = def != null ? def.Name : rec.key;
            AnnounceToAll((name ?? "A relic").ToUpperInvariant() + " HAS BEEN DESTROYED",
                "<color=#FF9060>Odin may send it forth again after a future eligible " + boss + " victory.</color>");
            Log.Info("Relic " + rec.key + " is destroyed: found nowhere for " + Mathf.RoundToInt(RelicConfig.MissingGraceSeconds.Value) + " s.");
        }

        /// <summary>
        /// Lay every held relic down where its holder is, for server shutdown.
        /// </summary>
        public void LayDownCarriedForShutdown()
        {
            // Nothing is done while the database needs economic recovery or is unreadable, or
            // while relic items are unavailable.
            if (Db.EconomicRecoveryRequired || Db.Unreadable || !RelicItems.IsAvailable) return;
            var now = ClanDatabase.Now();
            var owned = WageredRelicIds();
            var seen = ScanWorld();
            foreach (var rec in Db.Store.relics.ToList())
            {
                // Protected and wagered relics are left as they are.
                if (rec.Lifecycle == RelicLifecycle.Protected) continue;
                if (HeldByWagers(rec, owned)) continue;
                var placed = rec.Place == RelicPlace.Carried || rec.Place == RelicPlace.Equipped;
                // A sighting with this id off the ground settles the record, preferring places
                // other than an item stand. Carried or equipped records take that world place, and
                // others are left unchanged.
                var seenPlaced = seen.Where(s => s.def.Key == rec.key && s.id == rec.instanceId && s.place != RelicPlace.Ground)
                    .OrderBy(s => s.place == RelicPlace.ItemStand ? 1 : 0).FirstOrDefault();
                if (seenPlaced != null) { if (placed) SetWorldPlace(rec, seenPlaced, now); continue; }
                // Failing that, a player whose fresh report holds it is used. With none, a carried
                // or equipped record may match a sighting with no id, or else falls back to its
                // recorded holder. Other records with no reporter are skipped.
                var h = HolderReporting(rec);
                if (h == 0) { if (!placed) continue; var seenLoose = seen.FirstOrDefault(s => s.def.Key == rec.key && string.IsNullOrEmpty(s.id) && s.place != RelicPlace.Ground); if (seenLoose != null) { SetWorldPlace(rec, seenLoose, now); continue; } h = rec.holderId; }
                if (_playerToPeer.TryGetValue(h, out var peer))
                {
                    var where = PositionOf(peer, h, new Vector3(rec.lastX, rec.lastY, rec.lastZ));
                    rec.lastX = where.x; rec.lastY = where.y; rec.lastZ = where.z;
                }
                LayDown(rec, now);
            }
        }

        /// <summary>A holder with a live character whose latest inventory report carries exactly this item.</summary>
        private long HolderReporting(RelicRecord rec)
        {
            // The recorded holder is checked first, then each reporting player in dictionary
            // order.
            if (ReportsHolding(rec.holderId, rec)) return rec.holderId;
            foreach (var kv in _relicReports) if (ReportsHolding(kv.Key, rec)) return kv.Key;
            return 0L;
        }

        /// <summary>Does this player have a live character whose latest fresh report includes the item?</summary>
        private bool ReportsHolding(long playerId, RelicRecord rec)
        {
            // Only the instance id is compared, not the key; player id 0 never counts as a holder.
            return playerId != 0 && _playerToPeer.ContainsKey(playerId)
                && _relicReports.TryGetValue(playerId, out var r) && ReportFresh(r)
                && r.items.Any(i => i.instanceId == rec.instanceId);
        }

    }
}
