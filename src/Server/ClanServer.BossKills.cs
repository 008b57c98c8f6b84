/*
 * Detects boss defeats and turns them into relic rewards, answers players' requests for open land
 * to build a Clan Ward on, and gives admins a command that replaces a relic. A boss whose
 * networked object leaves the world is queued with its health and hitters. Global keys are stamped
 * with the time they were set. ProcessPendingBosses settles each queued boss as a death if it had
 * zero health, if its defeat key was set within 20 s, or if a death effect lies near where it
 * left. A settled death goes through HandleBossDeath, which writes the kill history, rolls relics
 * through RewardBoss and SendRelic, and credits the players present. All of these share Db.Store
 * and the _relicScanNeeded and _pushPending flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.I18n;
using ClanWars.Relics;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// A refused request within the cooldown still gets an open_land response, with a "wait=N"
        /// line and "keep". Quiet requests also skip the orange chat line.
        /// </summary>
        void SendOpenLand(long peer, long playerId, Vector3 at, bool quiet)
        {
            var now = Time.realtimeSinceStartup;
            // Whichever is larger wins, so the config can lengthen the wait but never bring it
            // below OpenLandLeastWait.
            var cooldown = Mathf.Max(OpenLandLeastWait, ModConfig.OpenLandCooldownSeconds.Value);
            if (_openLandAt.TryGetValue(playerId, out var last) && now - last < cooldown)
            {
                Rpc.SendResponse(peer, "open_land", Wire.ToJson(new TextResponse
                {
                    lines = new List<string> { OpenLandWait(cooldown - (now - last)), "keep" }
                }));
                if (!quiet) Rpc.SendText(peer, $"<color=orange>You can look for open land again in {FormatSeconds(cooldown - (now - last))}.</color>");
                return;
            }
            // The time is stamped before the search, so a search that finds nothing still starts
            // the cooldown.
            _openLandAt[playerId] = now;
            // Between 1 and 10 spots are asked for, whatever the config holds. A player in no clan
            // passes a null clan id.
            var spots = OpenLand.Find(Db, Db.ByPlayer(playerId)?.id, at, Mathf.Clamp(ModConfig.OpenLandSpots.Value, 1, 10), InLocation);
            var response = new TextResponse();
            // The first line always carries the full cooldown, so the client knows when to ask
            // again.
            response.lines.Add(OpenLandWait(cooldown));
            foreach (var spot in spots)
                response.lines.Add($"{spot.x.ToString("0.#", CultureInfo.InvariantCulture)};{spot.z.ToString("0.#", CultureInfo.InvariantCulture)}");
            Rpc.SendResponse(peer, "open_land", Wire.ToJson(response));
            // The response above has already been sent, with only the wait line, so the client
            // still learns the cooldown.
            if (spots.Count == 0)
            {
                Rpc.SendText(peer, "<color=orange>No open land for a Clan Ward within 3 km of you.</color>");
                return;
            }
            // The map marks it. If the best of them is at the player's own feet, no walking - say so
            // rather than pointing at where they already stand.
            if (quiet && Utils.DistanceXZ(at, spots[0]) < 10f)
            {
                Rpc.SendText(peer, "<color=#7CFC00>Open land for a Clan Ward is marked on your War Map.</color>");
                return;
            }
            // Non-quiet requests, and spots farther than 10 m, get directions from the player's
            // position to the first spot as well as the map note.
            Rpc.SendText(peer, OpenLand.Way(at, spots[0]), "<color=#7CFC00>Open land for a Clan Ward is marked on your War Map.</color>");
        }
        /// <summary>
        /// Entries are appended as they come, with no check for a player already queued.
        /// </summary>
        public void QueueOpenLandOffer(long playerId, Vector3 near) { _openLandOffers.Add(new KeyValuePair<long, Vector3>(playerId, near)); }

        /// <summary>
        /// Each call handles only the oldest queued offer. It is removed before it runs, so one
        /// that throws is logged and dropped, not retried.
        /// </summary>
        void FlushOpenLandOffers()
        {
            if (_openLandOffers.Count == 0) return;
            var job = _openLandOffers[0]; _openLandOffers.RemoveAt(0);
            try { OfferOpenLand(job.Key, job.Value); }
            catch (Exception e) { Log.Warn($"Open land could not be offered: {e.Message}"); }
        }

        /// <summary>
        /// The value is rounded up and never negative; for example 12.2 s gives "wait=13" and -3
        /// gives "wait=0".
        /// </summary>
        static string OpenLandWait(float seconds) => $"wait={Mathf.CeilToInt(Mathf.Max(0f, seconds)).ToString(CultureInfo.InvariantCulture)}";

        void CmdRelicSpawn(long peer, long playerId, string adminName, List<string> args)
        {
            if (!IsAdminPeer(peer)) { Rpc.SendText(peer, "Only a server admin can spawn a relic."); return; }
            if (!RelicItems.IsAvailable) { Rpc.SendText(peer, "Odin-Sent Relics are not running on this server."); return; }

            // Which one: named, else the first. The name is the key, so it does not need quoting.
            RelicDef def = args.Count > 0
                ? RelicDef.All.FirstOrDefault(d => string.Equals(d.Key, (args[0] ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            // With no argument, or a name that matches no key, def stays null and the admin is
            // shown every key.
            if (def == null) { Rpc.SendText(peer, $"Name a relic: {string.Join(", ", RelicDef.All.Select(d => d.Key).ToArray())}."); return; }

            if (!TryLivePosition(peer, playerId, out var here)) { Rpc.SendText(peer, "Spawn a relic while you are out in the world."); return; }

            // A wagered relic is still the clan's, and moving it would unstake their bet. Their
            // position is kept; the command can be run again once the battle is over.
            var existing = Db.Store.relics.FirstOrDefault(r => r.key == def.Key);
            // A wagered relic is refused unless HeldOnlyByAbsentTransfers clears it. In that case
            // the spawn goes ahead and the log explains why.
            bool wagered = existing != null && HeldByWagers(existing);
            if (wagered && !HeldOnlyByAbsentTransfers(existing))
            {
                Rpc.SendText(peer, $"<color=orange>{def.Name} is staked in a battle wager right now. Spawn it once the battle is settled.</color>");
                return;
            }

            // Every copy the mod is aware of goes: the one wherever it is now and the ones players
            // report carrying.
            int removed = 0;
            // Copies found by the world scan are removed and counted in removed.
            foreach (var s in ScanWorld().Where(s => s.def.Key == def.Key)) { RemoveCopy(s, "an admin spawned a new one", 0); removed++; }
            // Every carried item with this key that a player reported is purged, the carrier is
            // told, and each counts toward removed.
            foreach (var r in _relicReports.ToList())
                foreach (var it in r.Value.items.Where(i => i.Item1 == def.Key))
                {
                    Purge(r.Key, def.Key, it.Item2, true, "an admin spawned a new one");
                    TellPlayer(r.Key, $"<color=#FF9060>An admin has replaced {def.Name}. The one you carried is gone.</color>");
                    removed++;
                }
            // The old record and its bookkeeping keyed by the old instance id are dropped. A null
            // id becomes "".
            if (existing != null)
            {
                var oldId = existing.instanceId ?? "";
                Db.Store.relics.Remove(existing);
                _leftBehind.Remove(oldId);
                _relicHandovers.Remove(oldId);
                _impactAt.Remove(oldId);
            }

            long now = ClanDatabase.Now();
            // The new relic is placed half a metre above the admin's live position.
            var spot = here + Vector3.up * 0.5f;
            // A replacement keeps the old record's source boss, biome and claim flag; a first copy
            // derives them. protectionEnd equals now, so it starts Available on the Ground. Unlike
            // SendRelic, no impact or meteor is made.
            var relic = new RelicRecord
            {
                key = def.Key,
                instanceId = Guid.NewGuid().ToString("N"),
                sourceBoss = existing?.sourceBoss ?? SourceBossOf(def),
                spawnBiome = existing?.spawnBiome ?? (WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(spot).ToString() : ""),
                spawnX = spot.x, spawnY = spot.y, spawnZ = spot.z,
                spawnedAt = now, protectionEnd = now,
                lastX = spot.x, lastY = spot.y, lastZ = spot.z, lastSeenAt = now,
                claimAnnounced = existing?.claimAnnounced ?? true,
                spotSettled = true, impactMarked = true,
                Lifecycle = RelicLifecycle.Available, Place = RelicPlace.Ground
            };
            var drop = CreateRelicDrop(def, relic.instanceId, spot);
            // If no drop object was made, objUser and objId keep their defaults.
            if (drop != null) { relic.objUser = drop.m_uid.UserID; relic.objId = drop.m_uid.ID; }
            Db.Store.relics.Add(relic);
            Db.Dirty = true;
            // These flags ask for a rescan of relic copies and a push of the new state.
            _relicScanNeeded = true;
            _pushPending = true;

            Rpc.SendText(peer, $"<color=#7CFC00>{def.Name} lies at your feet, unprotected.</color>", existing != null ? "The old one is destroyed." : "There was no " + def.Name + " in the world before it.");
            // The count reads "1 copy" or "3 copies", following removed.
            Log.Info($"{adminName} spawned {def.Key} at {Mathf.RoundToInt(spot.x)}, {Mathf.RoundToInt(spot.z)}{(existing != null ? $"; the old one ({existing.instanceId}, {removed} cop{(removed == 1 ? "y" : "ies")} found) is destroyed" : "; there was none before it")}." +
                     (wagered ? " It was held only where nobody can ask for it: an unanswered wager transfer of a player who is away (which gives it up when it settles) or the wager balance of a clan that is no more." : ""));
        }

        /// <summary>
        /// The boss whose configured relic for this def's category has this def's key is the
        /// source. The first match wins, and "" means none.
        /// </summary>
        static string SourceBossOf(RelicDef def)
        {
            var boss = RelicConfig.Bosses.Values.FirstOrDefault(b => RelicConfig.RelicFor(b.Def.Key, def.Category)?.Key == def.Key);
            return boss?.Def.Key ?? "";
        }

        /// <summary>
        /// Which boss this prefab is, matched by the data's prefab name. The table is rebuilt
        /// every few seconds rather than on every departure.
        /// </summary>
        string BossOfPrefab(int prefab)
        {
            // The table is keyed by the stable hash of each trimmed prefab name, the same value
            // ZDO.GetPrefab returns. It is rebuilt once it is more than 10 s old. If two bosses
            // share a prefab, the later one in the loop wins. A non-boss gives null.
            if (_bossPrefabs == null || Time.realtimeSinceStartup - _bossPrefabsAt > 10f)
            {
                _bossPrefabs = new Dictionary<int, string>();
                foreach (var b in RelicConfig.Bosses.Values)
                    _bossPrefabs[b.Prefab.Value.Trim().GetStableHashCode()] = b.Def.Key;
                _bossPrefabsAt = Time.realtimeSinceStartup;
            }
            return _bossPrefabs.TryGetValue(prefab, out var key) ? key : null;
        }

        /// <summary>
        /// A boss leaving the world is queued once, with its health and hitters, until it can be
        /// told whether it died.
        /// </summary>
        public void OnZdoLeaving(ZDO zdo)
        {
            // While economic recovery is required, departures are not tracked at all.
            if (Db.EconomicRecoveryRequired)
                return;

            if (zdo == null) return;
            var boss = BossOfPrefab(zdo.GetPrefab());
            if (boss == null) return;

            float now = Time.realtimeSinceStartup;
            // The same ZDO leaving again within 60 s is ignored. Older stamps are pruned so the
            // dictionary does not grow without end.
            if (_bossesSeenLeaving.TryGetValue(zdo.m_uid, out var seen) && now - seen < 60f) return;
            foreach (var id in _bossesSeenLeaving.Where(kv => now - kv.Value >= 60f).Select(kv => kv.Key).ToList())
                _bossesSeenLeaving.Remove(id);
            _bossesSeenLeaving[zdo.m_uid] = now;

            // -12345 marks health that was never stored. Such a boss is not taken as dead here and
            // is left to the key and corpse checks.
            float health = zdo.GetFloat(HealthKey, -12345f);
            _pendingBosses.Add(new PendingBoss
            {
                boss = boss, pos = zdo.GetPosition(), at = Time.realtimeSinceStartup,
                dead = health != -12345f && health <= 0f, hitters = HittersOf(zdo)
            });
        }

        public void OnGlobalKey(string name)
        {
            if (Db.EconomicRecoveryRequired)
                return;

            // Only the server records keys. Names are trimmed and lowercased to match how
            // DefeatKeySeen looks them up.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(name)) return;
            _keysSeen[name.Trim().ToLowerInvariant()] = Time.realtimeSinceStartup;
        }

        void ProcessPendingBosses()
        {
            if (_pendingBosses.Count == 0) return;
            float now = Time.realtimeSinceStartup;
            // The loop runs over a copy because entries are removed while it goes. A boss that
            // shows no sign of dying is kept for later calls until 15 s have passed, then dropped.
            foreach (var pending in _pendingBosses.ToList())
            {
                if (pending.dead || DefeatKeySeen(pending) || CorpseNear(pending))
                {
                    _pendingBosses.Remove(pending);
                    HandleBossDeath(pending.boss, pending.pos, pending.hitters);
                }
                else if (now - pending.at > 15f)
                {
                    _pendingBosses.Remove(pending);
                    Log.Info($"{pending.boss} left the world without any sign of dying; not counted as a defeat.");
                }
            }
        }

        Character BossCharacter(string boss)
        {
            // Looks up the boss's prefab by its configured name and returns its Character, or null
            // when the boss or scene is unknown.
            if (!RelicConfig.Bosses.TryGetValue(boss, out var config) || ZNetScene.instance == null) return null;
            var prefab = ZNetScene.instance.GetPrefab(config.Prefab.Value.Trim());
            return prefab != null ? prefab.GetComponent<Character>() : null;
        }

        /// <summary>The boss's defeat key was set close to the time it left the world.</summary>
        bool DefeatKeySeen(PendingBoss p)
        {
            var character = BossCharacter(p.boss);
            string key = character != null ? (character.m_defeatSetGlobalKey ?? "").Trim().ToLowerInvariant() : "";
            // The window goes both ways. For example, a boss that left at 100 s with its key
            // stamped at 112 s gives |12| < 20, so it counts. A boss with no defeat key never
            // matches here.
            return key.Length > 0 && _keysSeen.TryGetValue(key, out var seen) && Mathf.Abs(seen - p.at) < 20f;
        }

        /// <summary>One of the boss's networked death effects lies near where it left.</summary>
        bool CorpseNear(PendingBoss p)
        {
            var effects = BossCharacter(p.boss)?.m_deathEffects?.m_effectPrefabs;
            var zdos = ZDOMan.instance;
            var zs = ZoneSystem.instance;
            if (effects == null || zdos == null || zs == null) return false;

            var prefabs = new HashSet<int>();
            // Only effect prefabs with a ZNetView exist as ZDOs that a sector search can find, so
            // only those are matched, by name hash.
            foreach (var effect in effects)
                if (effect?.m_prefab != null && effect.m_prefab.GetComponent<ZNetView>() != null)
                    prefabs.Add(effect.m_prefab.name.GetStableHashCode());
            if (prefabs.Count == 0) return false;

            float zone = zs.m_zoneSize > 0f ? zs.m_zoneSize : 64f;
            // Zone size defaults to 64 when unset. Reach is the number of zones that cover
            // FindRadius, from 1 to 4; for example a radius of 100 on 64 m zones gives ceil(1.56)
            // = 2.
            int reach = Mathf.Clamp(Mathf.CeilToInt(FindRadius / zone), 1, 4);
            // The shared buffers are cleared before the search and after it, so no ZDO stays
            // referenced between calls.
            CorpseNearBuf.Clear();
            CorpseFarBuf.Clear();
            try { zdos.FindSectorObjects(ZoneSystem.GetZone(p.pos), new SimulationDistance(reach, reach, false), CorpseNearBuf, CorpseFarBuf); }
            catch (Exception e) { Log.Warn($"Could not look for a boss's remains: {e.Message}"); return false; }
            bool found = Corpse(CorpseNearBuf, prefabs, p.pos) || Corpse(CorpseFarBuf, prefabs, p.pos);
            CorpseNearBuf.Clear();
            CorpseFarBuf.Clear();
            return found;
        }

        /// <summary>
        /// Distance here is full 3D and must be strictly below FindRadius.
        /// </summary>
        static bool Corpse(List<ZDO> zdos, HashSet<int> wanted, Vector3 at)
        {
            foreach (var zdo in zdos)
                if (zdo != null && wanted.Contains(zdo.GetPrefab()) && Vector3.Distance(zdo.GetPosition(), at) < FindRadius) return true;
            return false;
        }

        void HandleBossDeath(string bossKey, Vector3 at, BossHitters hitters)
        {
            var boss = BossDef.ByKey(bossKey);
            if (boss == null) return;
            // Any other boss dying within Kall's hall is skipped before anything is recorded,
            // credited or announced.
            if (bossKey != "Kall" && InKallsHall(at))
            {
                Log.Info($"{bossKey} fell in Kall Fimbulbringer's hall; part of his fight, not counted as a defeat.");
                return;
            }

            long now = ClanDatabase.Now();
            var record = new BossKillRecord
            {
                id = Db.NextId(), boss = bossKey, at = now,
                day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0,
                present = WitnessesAt(at)
            };
            // The destination biome is stored even when relics are off, so the history entry is
            // complete.
            record.destination = RelicConfig.BiomeFor(bossKey).ToString();
            string outcome;
            if (RelicItems.IsAvailable)
                outcome = RewardBoss(bossKey, record, now);
            else
            {
                record.military = RelicConfig.RelicFor(bossKey, RelicCategory.Military)?.Key ?? "";
                record.economic = RelicConfig.RelicFor(bossKey, RelicCategory.Economic)?.Key ?? "";
                outcome = "Odin-Sent Relics are switched off";
            }
            // RewardBoss returns null when everything was sent, which is stored as "".
            record.outcome = outcome ?? "";
            CreditBossKill(bossKey, WitnessIdsAt(at));
            AdvanceAges(bossKey, hitters);
            DeedsOnBossFell(bossKey, hitters, now);
            if (bossKey == "Moder") CreditModer(at);
            AnnounceToAll(DefeatNotice(boss.Name, record), null);
            Db.Store.bossHistory.Add(record);
            // The history is trimmed from the oldest. For example, with a maximum of 50 and 51
            // entries, index 0 is removed. The maximum is never below 1.
            int max = Mathf.Max(1, RelicConfig.BossHistoryMaximumEntries.Value);
            while (Db.Store.bossHistory.Count > max) Db.Store.bossHistory.RemoveAt(0);
            Db.Dirty = true; _pushPending = true;
            // Outcome parts joined by "; " are rendered one by one. An empty outcome uses the
            // "sent" text instead.
            var diagnostic = ClanWars.I18n.LocalizationRuntime.Diagnostic("diagnostic.relic.boss_defeated", new System.Collections.Generic.Dictionary<string, string> { ["boss"] = ClanWars.I18n.LocalizationRuntime.Term(boss.Name, "relic.boss."), ["outcome"] = string.IsNullOrEmpty(outcome) ? ClanWars.I18n.LocalizationRuntime.ByKey("diagnostic.relic.sent") : string.Join("; ", (outcome ?? "").Split(new string[] { "; " }, StringSplitOptions.None).Select(ClanWars.I18n.LocalizationRuntime.Render)) });
            Log.Info(diagnostic);
        }

        /// <summary>
        /// Whether the spot lies within 200 m of the Deep North boss room, found either as a
        /// location or among the known boss altars.
        /// </summary>
        static bool InKallsHall(Vector3 at)
        {
            var zs = ZoneSystem.instance;
            // Distance is taken on the ground plane, so height inside the hall does not matter.
            if (zs != null && zs.FindClosestLocation("DN_Bossroom", at, out var hall) && Utils.DistanceXZ(hall.m_position, at) < 200f) return true;
            foreach (var altar in KeepAwayPlaces.BossAltars())
                if (string.Equals(altar.key, "DN_Bossroom", StringComparison.OrdinalIgnoreCase))
                {
                    float dx = altar.x - at.x, dz = altar.z - at.z;
                    // The squared distance is compared with 200² = 40000, which avoids a square
                    // root.
                    if (dx * dx + dz * dz < 200f * 200f) return true;
                }
            return false;
        }

        static string DefeatNotice(string boss, BossKillRecord record)
        {
            var spawned = new System.Collections.Generic.List<string>();
            // At most two relics are named, military first. An unknown key falls back to the key
            // itself.
            if (record.militarySpawned) spawned.Add(RelicDef.ByKey(record.military)?.Name ?? record.military ?? "");
            if (record.economicSpawned) spawned.Add(RelicDef.ByKey(record.economic)?.Name ?? record.economic ?? "");
            string notice = boss + " defeated!";
            // With no relic spawned the notice is plain. Otherwise the one- or two-relic template
            // is used, and the second slot is "" when only one relic spawned.
            return spawned.Count == 0 ? notice : ClanWars.I18n.LocalizationRuntime.SourceText(spawned.Count == 1 ? "server.relic.spawn_notice_one" : "server.relic.spawn_notice_two", new System.Collections.Generic.Dictionary<string, string> { ["relicnotice"] = notice, ["firstrelic"] = spawned[0], ["secondrelic"] = spawned.Count > 1 ? spawned[1] : "" });
        }

        /// <summary>Players standing near the spot: includes every member, not only those who swung.</summary>
        List<long> WitnessIdsAt(Vector3 at)
        {
            float radius = Mathf.Max(1f, RelicConfig.BossWitnessRadius.Value);
            var ids = new List<long>();
            foreach (var kv in _playerToPeer)
                if (TryLivePosition(kv.Value, kv.Key, out var pos) && !(Vector3.Distance(Compat.Flat(pos), Compat.Flat(at)) > radius))
                    ids.Add(kv.Key);
            return ids;
        }

        string WitnessesAt(Vector3 at)
        {
            float radius = Mathf.Max(1f, RelicConfig.BossWitnessRadius.Value);
            var names = new List<string>();
            foreach (var kv in _playerToPeer)
            {
                if (!TryLivePosition(kv.Value, kv.Key, out var pos)) continue;
                if (Vector3.Distance(Compat.Flat(pos), Compat.Flat(at)) > radius) continue;
                var clan = Db.ByPlayer(kv.Key);
                // The clan member's name is preferred, then the peer's known name, then "?".
                string name = clan?.Find(kv.Key)?.name ?? (_peerToName.TryGetValue(kv.Value, out var fallback) ? fallback : "?");
                names.Add((clan != null ? $"[{clan.tag}] " : "") + name);
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// What a defeat sends where. One roll per copy: military may find a free spot where
        /// economic does not, or the other way about. A copy that already exists stays where it
        /// is and is not sent again. Returns what was left undone, for the history; null when
        /// everything went.
        /// </summary>
        string RewardBoss(string bossKey, BossKillRecord record, long now)
        {
            var boss = RelicConfig.Bosses[bossKey];
            var military = RelicConfig.RelicFor(bossKey, RelicCategory.Military);
            var economic = RelicConfig.RelicFor(bossKey, RelicCategory.Economic);
            // The chosen keys are recorded first, so the history names them even when an early
            // return sends nothing.
            record.military = military?.Key ?? "";
            record.economic = economic?.Key ?? "";

            if (!RelicConfig.Enabled.Value) return "Odin-Sent Relics are switched off";
            if (!boss.Enabled.Value) return "This boss sends no relics";

            long cooldown = (long)Mathf.Max(0f, RelicConfig.RewardCooldownSeconds.Value);
            var prior = Db.Store.bossRewards.FirstOrDefault(r => r.boss == bossKey);
            // The cooldown is per boss. For example, with a 3600 s cooldown, a last reward at 1000
            // and a kill at 4000, 3000 < 3600, so nothing is sent.
            if (prior != null && now - prior.at < cooldown) return "Relic Reward Cooldown Active";

            military = Available(military);
            economic = Available(economic);
            if (military == null && economic == null) return "Configured Relics Already Exist";

            // siblings is shared by both sends, so the economic spot is chosen knowing where the
            // military one went.
            var siblings = new List<Vector3>();
            var notes = new List<string>();
            record.militarySpawned = military != null && SendRelic(military, bossKey, siblings, notes, now);
            record.economicSpawned = economic != null && SendRelic(economic, bossKey, siblings, notes, now);
            // The record names what was chosen.
            if (military != null) record.military = military.Key;
            if (economic != null) record.economic = economic.Key;
            // The military note goes first and the economic note last, so the history reads in
            // category order.
            if (military == null) notes.Insert(0, RelicDef.ByKey(record.military)?.Name + " already exists");
            if (economic == null) notes.Add(RelicDef.ByKey(record.economic)?.Name + " already exists");

            // Only when something was actually sent; a defeat that sent nothing does not start
            // this boss's reward cooldown.
            if (record.militarySpawned || record.economicSpawned)
            {
                if (prior == null) Db.Store.bossRewards.Add(prior = new BossRewardTime { boss = bossKey });
                prior.at = now;
            }
            return notes.Count > 0 ? string.Join("; ", notes.ToArray()) : null;
        }

        /// <summary>
        /// A relic that already has a record gives its slot to a random free one from its
        /// category, where the config allows.
        /// </summary>
        RelicDef Available(RelicDef def)
        {
            if (def == null) return null;
            // A relic key with no record is free and kept as it is.
            if (Db.Store.relics.All(r => r.key != def.Key)) return def;
            if (!RelicConfig.SubstituteUnavailableRelics.Value) return null;
            // Any free relic in the same category may take the slot, chosen at random; null when
            // none is free.
            var free = RelicDef.All.Where(d => d.Category == def.Category
                && Db.Store.relics.All(r => r.key != d.Key)).ToList();
            return free.Count > 0 ? free[_rng.Next(free.Count)] : null;
        }

        bool SendRelic(RelicDef def, string bossKey, List<Vector3> siblings, List<string> notes, long now)
        {
            // A failed search adds a note and leaves siblings unchanged.
            if (!FindRelicSpot(bossKey, siblings, out var spot)) { notes.Add("No valid place found for " + def.Name); return false; }
            siblings.Add(spot);

            // A category with protection spawns Protected, in a shrine. One without it spawns
            // Available, as a drop 1 m above the spot.
            long protection = RelicConfig.ProtectionSeconds(def.Category);
            var relic = new RelicRecord
            {
                key = def.Key, instanceId = Guid.NewGuid().ToString("N"), sourceBoss = bossKey, spawnBiome = RelicConfig.BiomeFor(bossKey).ToString(),
                spawnX = spot.x, spawnY = spot.y, spawnZ = spot.z,
                spawnedAt = now, protectionEnd = now + protection,
                lastX = spot.x, lastY = spot.y, lastZ = spot.z, lastSeenAt = now,
                Lifecycle = protection > 0 ? RelicLifecycle.Protected : RelicLifecycle.Available
            };
            // The impact is timed 3.5 s ahead on both clocks: world milliseconds for the crater
            // and meteor, and real time in _impactAt for this instance.
            long worldMs = RelicCrater.WorldMs() + 3500L;
            _impactAt[relic.instanceId] = Time.realtimeSinceStartup + 3.5f;
            CreateImpact(relic, spot, worldMs, false);
            MeteorToAll(relic, spot, worldMs);
            _relicScanNeeded = true;
            if (relic.Lifecycle == RelicLifecycle.Protected)
            {
                var shrine = CreateShrine(relic, worldMs);
                relic.Place = RelicPlace.Shrine; relic.objUser = shrine.m_uid.UserID; relic.objId = shrine.m_uid.ID;
            }
            else
            {
                var drop = CreateRelicDrop(def, relic.instanceId, spot + Vector3.up);
                relic.Place = RelicPlace.Ground;
                if (drop != null) { relic.objUser = drop.m_uid.UserID; relic.objId = drop.m_uid.ID; }
            }
            Db.Store.relics.Add(relic);
            Db.Dirty = true;
            // The logged distance is measured on the ground plane from the world origin.
            Log.Info($"Relic {def.Key} sent to {Mathf.RoundToInt(spot.x)}, {Mathf.RoundToInt(spot.z)} ({Mathf.RoundToInt(Compat.Flat(spot).magnitude)} m from centre).");
            return true;
        }

        static string Pretty(string biome)
        {
            // Turns biome enum names into display text. Names not listed, such as "Swamp", come
            // back unchanged.
            switch (biome)
            {
                case "BlackForest": return "Black Forest";
                case "DeepNorth": return "Deep North";
                case "AshLands": return "Ashlands";
                case "Mountain": return "Mountains";
                default: return biome;
            }
        }
    }
}
