/*
 * Runs the server side of moshpits and the battles fought in them. On each tick TickMoshpits first
 * lays the pits out: LayOutMoshpits draws random points spread evenly over a disc, with a budget
 * of samples per call, and keeps the ones TryPitSpot accepts. Only when sampling ends does it
 * create the arena and stone objects and record the pits. After that it watches each uncleared
 * pit, and ClearMoshpit removes natural objects from the ground once a player is near and the
 * surrounding zones have stayed loaded long enough. TickBattles moves battle state along from
 * player positions and death flags, and FinishBattle settles a fight, records honours, may hand
 * over relics and staggers announcements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ClanWars.Model;
using ClanWars.Util;
using ClanWars.Moshpits;
using ClanWars.Relics;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        public static ClanServer Instance;

        /// <summary>
        /// Each call to LayOutMoshpits tries at most this many places, and a layout stops after
        /// PitSamplesMax tries, so sampling spans at most 60 calls before it either records what it
        /// found or pauses to retry.
        /// </summary>
        private const int PitSamplesPerBeat = 1500;
        private const int PitSamplesMax = 90000;
        /// <summary>
        /// Sampling radius: candidate points are drawn inside a disc of this radius around the
        /// world origin.
        /// </summary>
        private const float PitWorldEdge = 9700f;
        private const float PitAwayFromSpawn = 300f;
        /// <summary>
        /// Seconds that all nine probed zones around a pit must stay loaded before its ground is
        /// cleared, timed from the first look that found them loaded.
        /// </summary>
        private const float PitSettleSeconds = 12f;
        private const float PitRetrySeconds = 600f;
        /// <summary>
        /// A pit is looked at every PitLookSeconds, or every second while its settle clock runs,
        /// and only when a player stands within PitLookReach of its centre on the horizontal plane.
        /// </summary>
        private const float PitLookSeconds = 10f;
        private const float PitLookReach = 400f;
        /// <summary>
        /// Half-width of the square a terrain record covers; PlayerMarksNear measures distance to
        /// that square's edge rather than to its centre.
        /// </summary>
        private const float PitZoneHalf = 32f;
        private const float ChallengeReach = 36f;
        /// <summary>
        /// A fighting player counts as outside only beyond arena radius plus this slack, well past
        /// the ready limit of radius plus 1, so a player near the rim is not flagged back and
        /// forth. LeftArenaBeats consecutive outside ticks lose the battle.
        /// </summary>
        private const float LeftArenaSlack = 6f;
        private const int LeftArenaBeats = 3;
        private int _pitSamples;                                       // places tried that layout
        private float _pitRetryAt;
        /// <summary>
        /// Stable hash of the terrain-record prefab, cached by PlayerMarksNear; 0 until it is
        /// found.
        /// </summary>
        private int _groundRecordHash;
        /// <summary>
        /// Set on the first TickBattles run so that restart recovery happens once.
        /// </summary>
        private bool _battlesResumed;
        private const string OpponentWithoutTable = "opponent has no cartography table";

        private const float BossHitsKeptSeconds = 900f;
        private float _bossHitsSweptAt;

        public const string TablePrefab = "piece_cartographytable";

        private const int FieldEmptyBeats = 3;

        private const long ReturnKeptSeconds = 86400L;
        private bool _clanBattlesResumed;

        private const float TablesReadSeconds = 10f;
        private float _fieldRadiusFound = -1f;
        private List<Vector3> _fieldKeepOut = new List<Vector3>();

        public const int ItemKindsPerSide = 5;

        private const float WorldEdge = 10500f;
        private const string RavenFeeMark = "fee-";
        private const float VisibleClaimMargin = 400f;
        private const float QuietConnectionSeconds = 10f;
        private const float RefusedQuietSeconds = 30f;
        private const int MinEscrowTimeoutSeconds = 10;
        private const float TellRecoveryEverySeconds = 60f;
        private const float NotReadyQuietSeconds = 5f;
        private const long InactivityPollSeconds = 60;
        private long _nextInactivityCheck;
        private bool _observedActivityUnsaved;
        private const float ModerCreditReach = 100f;
        private const float PortalReadSeconds = 10f;
        private const float PortalNear = 64f;
        private const float FullPushEverySeconds = 30f;
        private const float FindRadius = 40f;

        internal const string HandOverCoins = "coins";
        internal const string HandOverTrophies = "trophies";
        internal const string HandOverKits = "kits";
        internal const string HandOverTrinkets = "trinkets";
        private const float HandOverWait = 20f;
        private const float AfterBattleGap = 5f;
        private const float HallWatchSeconds = 20f;
        private List<MoshpitRecord> _board;
        private const float ClanPortalReadSeconds = 5f;
        private const float ClanPortalSweptWithin = 10f;
        private long _lastPortalStamp;
        private const float OpenLandLeastWait = 10f;
        private float _nextRelicTrack = -1f;
        private float _nextRelicScan = -1f;
        private Dictionary<int, string> _bossPrefabs;
        private Dictionary<int, RelicPlace> _containerKinds;
        private HashSet<int> _standPrefabs;
        private bool _firstSearchDone;
        private const float WardFloor = 500f;
        private List<Vector3> _keepOut = new List<Vector3>();
        private const float SettleGather = 140f;
        private const float ClearanceReach = 15f;
        private const long HandoverSeconds = 30L;
        private const float LeftBehindWait = 8f;
        private bool _carriedAfterStartChecked;
        private bool _seasonClockHeld;
        private const float SeasonAnnounceGap = 10f;
        private float _seasonSaveRetryAt;
        private const float SeasonSaveRetrySeconds = 10f;
        private const float RecapAfterSeconds = 4f;
        private List<ClanRenown> _renownBoard;
        private const int StoreLogPerClan = 200;
        private const int CollectAtOnce = 20;
        private InventoryJournal _inventoryJournal;
        private const string InventoryPendingMessage = "Your inventory transfer is pending a successful world save. Its goods cannot be spent until the save is confirmed.";

        internal const string GoldDepositPurpose = "gold-deposit";
        private const float ReturnsRetrySeconds = 10f;
        private float _nextReturnsTry;
        private bool _returnsDue;
        private const float AwaitingPostRetrySeconds = 600f;
        private const string PostTakenDown = "its trade post was taken down";
        private const string PostGroundLost = "its chest no longer stands on your clan's land";

        public static bool WorldLoaded;
        private float _tickTimer;
        private bool _pushPending;
        private int _idleTicks;
        private int _scanTicks;
        private bool _linked;
        private float _nextDiscovery;
        private float _nextDeliveryRetry;
        private bool _deliveryFinalizationNeedsSave;
        private bool _deliveriesReconciled;
        private bool _ravenFeesReconciled;
        private bool _pauseAnnounced;
        private float _pausedPushTimer;
        private bool _departuresPending;

        private long _presenceRevision;

        private float _nextFullPush;

        private List<string> _portalPrefabs;

        private static List<string> _tameablePrefabs;
        private static List<string> _deedPortalPrefabs;

        private const float DeedsTickSeconds = 5f;
        private float _nextDeedsTick;

        private const float DeedsMeasureSeconds = 60f;
        private const float DeedsMeasureOnOpenSeconds = 10f;

        /// <summary>
        /// Squared horizontal distance; callers compare it against a squared reach, which avoids
        /// square roots.
        /// </summary>
        private static float PitSq(float dx, float dz)
        {
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Zero when moshpit prefabs are unavailable; otherwise the configured shield radius, never
        /// below ChallengeReach, so a configured 20 gives 36. TryPitSpot adds it to every keep-away
        /// distance.
        /// </summary>
        internal static float PitShieldReach
        {
            get
            {
                if (!MoshpitPrefabs.IsAvailable) return 0f;
                return Mathf.Max(ChallengeReach, ModConfig.MoshpitShieldRadius.Value);
            }
        }

        /// <summary>
        /// Until the layout is recorded, each tick only advances LayOutMoshpits. After that, pits
        /// with both cleared flags are skipped, and the rest are throttled per id through
        /// _pitNextLook: one second after a look while _pitZoneSeenAt holds the pit, otherwise
        /// PitLookSeconds. A pit with no id shares the empty-string key.
        /// </summary>
        private void TickMoshpits()
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            MigrateModerCredit();
            if (!Db.Store.moshpitsPlaced)
            {
                LayOutMoshpits();
                return;
            }
            float now = Time.realtimeSinceStartup;
            foreach (Moshpit pit in Db.Store.moshpits)
            {
                if (pit.cleared && pit.roomCleared) continue;
                string key = pit.id ?? "";
                float lookAt;
                if (_pitNextLook.TryGetValue(key, out lookAt) && now < lookAt) continue;
                _pitNextLook[key] = now + (_pitZoneSeenAt.ContainsKey(key) ? 1f : PitLookSeconds);
                if (AnyoneNear(pit.x, pit.z, PitLookReach))
                    ClearMoshpit(pit);
            }
        }

        /// <summary>
        /// Checks every player-to-peer pair. Players whose live position can't be read are ignored,
        /// so an empty map or unknown positions give false. Distance is horizontal only.
        /// </summary>
        private bool AnyoneNear(float x, float z, float reach)
        {
            foreach (KeyValuePair<long, long> entry in _playerToPeer)
            {
                Vector3 at;
                if (TryLivePosition(entry.Value, entry.Key, out at) && PitSq(at.x - x, at.z - z) < reach * reach)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Called repeatedly until it records a layout. _pitsFound carries accepted spots between
        /// calls, so nothing is written to the world until sampling ends.
        /// </summary>
        private void LayOutMoshpits()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (WorldGenerator.instance == null || zones == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Generation must be complete and any retry pause over before sampling resumes.
            if (!zones.LocationsGenerated || Time.realtimeSinceStartup < _pitRetryAt) return;

            int wanted = Mathf.Max(0, ModConfig.MoshpitCount.Value);
            // Spacing between pits never drops below 72 m, whatever the config says.
            float apart = Mathf.Max(72f, ModConfig.MoshpitMinimumDistance.Value);
            Vector3 spawnPoint;
            // Without a world spawn point, the origin stands in as spawn for the keep-away test.
            Vector3 spawn = ClanWard.WorldSpawn(out spawnPoint) ? spawnPoint : Vector3.zero;

            for (int i = 0; i < PitSamplesPerBeat && _pitsFound.Count < wanted && _pitSamples < PitSamplesMax; i++)
            {
                _pitSamples++;
                // Taking the square root of a uniform draw spreads points evenly by area, whereas
                // a plain uniform radius would crowd them near the centre. For example, a draw of
                // 0.25 gives a radius of 0.5 × 9700 = 4850.
                float radius = Mathf.Sqrt((float)_pitRng.NextDouble()) * PitWorldEdge;
                float angle = (float)(_pitRng.NextDouble() * Math.PI * 2d);
                float x = Mathf.Cos(angle) * radius;
                float z = Mathf.Sin(angle) * radius;
                float height;
                if (TryPitSpot(x, z, apart, spawn, out height))
                    _pitsFound.Add(new Moshpit { x = x, y = height, z = z });
            }
            // Sampling continues on later calls while pits are still wanted and the try budget
            // lasts. Past this line, either enough spots were found or the budget is spent.
            if (_pitsFound.Count < wanted && _pitSamples < PitSamplesMax) return;

            // Finding none after the whole budget starts a fresh budget after a ten-minute pause
            // instead of marking the layout done. A wanted count of zero skips this and records an
            // empty layout as placed.
            if (wanted > 0 && _pitsFound.Count == 0)
            {
                Log.Warn("No ground on this world's Plains could hold a moshpit. Looking again in " + Mathf.RoundToInt(PitRetrySeconds / 60f) + " minutes; a lower MoshpitMinimumDistance helps on a small world.");
                _pitSamples = 0;
                _pitRetryAt = Time.realtimeSinceStartup + PitRetrySeconds;
                return;
            }

            // Each pit gets its id and name only here, and two world objects, arena and stone, are
            // created at its ground height.
            for (int i = 0; i < _pitsFound.Count; i++)
            {
                Moshpit pit = _pitsFound[i];
                pit.id = "pit" + Db.NextId();
                pit.name = "Moshpit " + (i + 1);
                Vector3 at = new Vector3(pit.x, pit.y, pit.z);
                PlacePitObject(MoshpitPrefabs.ArenaHash, at);
                PlacePitObject(MoshpitPrefabs.StoneHash, at);
                Db.Store.moshpits.Add(pit);
                Log.Info(pit.name + " laid out at " + Mathf.RoundToInt(pit.x) + ", " + Mathf.RoundToInt(pit.z) + ".");
            }
            // Fewer than wanted but at least one: the found pits are kept, and a warning reports
            // the shortfall.
            if (_pitsFound.Count < wanted)
                Log.Warn("Only " + _pitsFound.Count + " of " + wanted + " moshpits found room on this world's Plains, " + Mathf.RoundToInt(apart) + " m apart. Lower MoshpitMinimumDistance for more on a small world.");

            // Once this is set, TickMoshpits never lays out again. The found list is emptied
            // because its entries now live in the moshpit list.
            Db.Store.moshpitsPlaced = true;
            Db.Dirty = true;
            _pitsFound.Clear();
            Broadcast();
        }

        /// <summary>
        /// Creates a persistent world object record at the spot, so it is saved with the world,
        /// then passes it to ReleaseOwner.
        /// </summary>
        private static void PlacePitObject(int hash, Vector3 at)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
            zdo.SetPrefab(hash);
            zdo.Persistent = true;
            ReleaseOwner(zdo);
        }

        /// <summary>
        /// Cheap tests run first: spawn distance, centre biome and height, and a ring survey.
        /// Spacing against found pits, claims, outposts and relics comes next, and the location and
        /// player-mark searches run last. The out height is set only on success.
        /// </summary>
        private bool TryPitSpot(float x, float z, float apart, Vector3 spawn, out float height)
        {
            height = 0f;
            WorldGenerator world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            float shield = PitShieldReach;

            // The spawn keep-away is the larger of 300 m and the spawn safe radius plus shield
            // plus 20. With a safe radius of 100 and a shield of 36 that sum is 156, so 300
            // applies.
            float awayFromSpawn = Mathf.Max(PitAwayFromSpawn, Mathf.Max(0f, ModConfig.SpawnSafeRadius.Value) + shield + 20f);
            if (PitSq(x - spawn.x, z - spawn.z) < awayFromSpawn * awayFromSpawn) return false;
            if (world.GetBiome(new Vector3(x, 0f, z)) != Heightmap.Biome.Plains) return false;

            float ground = world.GetHeight(x, z);
            // The centre must stand at least 1.5 m above water.
            if (ground < water + 1.5f) return false;

            // Samples 8 directions on each of three rings, 24 points out to 38 m. Every point must
            // be Plains, at least 1 m above water and within 3 m of the centre height, so the
            // ground is flat and dry across the arena area.
            foreach (float ring in new float[] { 14f, 26f, 38f })
            {
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f;
                    float sx = x + Mathf.Cos(angle) * ring;
                    float sz = z + Mathf.Sin(angle) * ring;
                    if (world.GetBiome(new Vector3(sx, 0f, sz)) != Heightmap.Biome.Plains) return false;
                    float sampled = world.GetHeight(sx, sz);
                    if (sampled < water + 1f || Mathf.Abs(sampled - ground) > 3f) return false;
                }
            }

            // Spacing is checked only against spots accepted earlier in this layout.
            if (_pitsFound.Any(p => PitSq(p.x - x, p.z - z) < apart * apart)) return false;

            float ward = Mathf.Max(1f, ModConfig.WardClaimRadius.Value) + shield + 20f;
            // Each keep-away radius is the feature's own radius, floored at 1, plus shield plus 20
            // m. When a feature's registration collided, its records are not consulted at all.
            if (!ClanWard.HasRegistrationCollision && Db.Store.claims.Any(claim => PitSq(claim.x - x, claim.z - z) < ward * ward)) return false;

            float camp = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value) + shield + 20f;
            if (!ClanOutpostFlag.HasRegistrationCollision && Db.Store.outposts.Any(outpost => PitSq(outpost.x - x, outpost.z - z) < camp * camp)) return false;

            float relic = Mathf.Max(1f, RelicConfig.SearchAreaRadius.Value) + shield + 20f;
            if (!RelicItems.HasRegistrationCollision && Db.Store.relics.Any(record => PitSq(record.lastX - x, record.lastZ - z) < relic * relic)) return false;

            // Both the centre and eight points on a ring of ChallengeReach must lie outside every
            // location.
            if (InLocation(x, z)) return false;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                if (InLocation(x + Mathf.Cos(angle) * ChallengeReach, z + Mathf.Sin(angle) * ChallengeReach)) return false;
            }
            // Passing 0 selects the default 52 m search for player-made objects, terrain edits and
            // tombstones.
            if (PlayerMarksNear(x, z, 0f)) return false;

            height = ground;
            return true;
        }

        /// <summary>
        /// True when something a player left lies within reach: a terrain-modification record whose
        /// square comes near, an object with a creator id, or a tombstone.
        /// </summary>
        private bool PlayerMarksNear(float x, float z, float within = 0f)
        {
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null || ZNetScene.instance == null) return false;

            // Terrain records are recognised by the stable hash of the heightmap's terrain
            // compiler prefab, looked up once from the zone prefab; while the hash stays 0, that
            // test is skipped.
            if (_groundRecordHash == 0)
            {
                GameObject zonePrefab = ZoneSystem.instance != null ? ZoneSystem.instance.m_zonePrefab : null;
                Heightmap heightmap = zonePrefab != null ? zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
                if (heightmap != null && heightmap.m_terrainCompilerPrefab != null)
                    _groundRecordHash = heightmap.m_terrainCompilerPrefab.name.GetStableHashCode();
            }

            float reach = within > 0f ? within : 52f;
            // The search spans one sector per 64 m of reach. The default 52 gives one sector,
            // searched as a single neighbour ring, while a reach of 130 gives 3.
            int sectors = Mathf.Max(1, Mathf.CeilToInt(reach / PortalNear));
            SimulationDistance area = sectors == 1 ? new SimulationDistance(1, 1, false) : new SimulationDistance(sectors, 0, true);

            _pitNear.Clear();
            _pitFar.Clear();
            try
            {
                zdos.FindSectorObjects(ZoneSystem.GetZone(new Vector3(x, 0f, z)), area, _pitNear, _pitFar);
                foreach (ZDO zdo in _pitNear.Concat(_pitFar))
                {
                    if (zdo == null) continue;
                    Vector3 at = zdo.GetPosition();
                    int prefab = zdo.GetPrefab();
                    if (_groundRecordHash != 0 && prefab == _groundRecordHash)
                    {
                        // Distance from the point to the edge of the record's square, zero inside
                        // it: a record centred 40 m east counts as 8 m away.
                        float dx = Mathf.Max(Mathf.Abs(at.x - x) - PitZoneHalf, 0f);
                        float dz = Mathf.Max(Mathf.Abs(at.z - z) - PitZoneHalf, 0f);
                        if (dx * dx + dz * dz < reach * reach) return true;
                        continue;
                    }
                    // Other objects count only when they are within reach and either carry a
                    // creator id or are a tombstone.
                    if (PitSq(at.x - x, at.z - z) < reach * reach &&
                        (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L || IsTombstone(prefab)))
                        return true;
                }
                return false;
            }
            finally
            {
                _pitNear.Clear();
                _pitFar.Clear();
            }
        }

        /// <summary>
        /// Caches per prefab hash whether the prefab carries a TombStone component. An unknown
        /// prefab, or a missing scene, is cached as false.
        /// </summary>
        private bool IsTombstone(int prefab)
        {
            bool tombstone;
            if (!_tombstonePrefabs.TryGetValue(prefab, out tombstone))
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                tombstone = go != null && go.GetComponent<TombStone>() != null;
                _tombstonePrefabs[prefab] = tombstone;
            }
            return tombstone;
        }

        /// <summary>
        /// Called only while a player is near. It works in stages across calls: all nine probed
        /// zones must be loaded, the first time that is seen is recorded, and clearing happens only
        /// after they stayed loaded for PitSettleSeconds. Any gap resets the clock.
        /// </summary>
        private void ClearMoshpit(Moshpit pit)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZDOMan zdos = ZDOMan.instance;
            GameObject zoneCtrl = zones != null ? zones.m_zoneCtrlPrefab : null;
            if (zdos == null || zoneCtrl == null || ZNetScene.instance == null) return;

            // Loaded zones are found through their zone-control objects; a zone with none counts
            // as not loaded.
            int zoneCtrlHash = zoneCtrl.name.GetStableHashCode();
            Vector3 centre = new Vector3(pit.x, pit.y, pit.z);
            float groundReach = 38f;
            _pitNear.Clear();
            _pitFar.Clear();
            try
            {
                zdos.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(1, 1, false), _pitNear, _pitFar);
                HashSet<Vector2s> loaded = new HashSet<Vector2s>();
                foreach (ZDO zdo in _pitNear.Concat(_pitFar))
                {
                    if (zdo != null && zdo.GetPrefab() == zoneCtrlHash)
                        loaded.Add(ZoneSystem.GetZone(zdo.GetPosition()));
                }
                // Nine probes, at the centre and at 38 m offsets matching the ring survey, must
                // each fall in a loaded zone.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!loaded.Contains(ZoneSystem.GetZone(centre + new Vector3(dx * groundReach, 0f, dz * groundReach))))
                        {
                            _pitZoneSeenAt.Remove(pit.id);
                            return;
                        }
                    }
                }

                float now = Time.realtimeSinceStartup;
                float seenAt;
                if (!_pitZoneSeenAt.TryGetValue(pit.id, out seenAt))
                {
                    _pitZoneSeenAt[pit.id] = now;
                    return;
                }
                // Still within the settle time: the stamp is kept, so the next look one second
                // later checks again.
                if (now - seenAt < PitSettleSeconds) return;
                _pitZoneSeenAt.Remove(pit.id);

                int taken = 0;
                foreach (ZDO zdo in _pitNear.Concat(_pitFar))
                {
                    float craterRadius;
                    // Only objects with no creator that RelicCrater.Destroys accepts are removed;
                    // anything with a creator id is never touched here.
                    if (zdo != null && zdo.GetLong(ZDOVars.s_creator, 0L) == 0L &&
                        RelicCrater.Destroys(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo, out craterRadius))
                    {
                        // Larger craters widen the sweep. A crater radius of 15 gives a spill of
                        // 5, so matching objects up to 43 m away, or on room ground widened to 7
                        // m, are removed.
                        float spill = Mathf.Max(0f, craterRadius - 10f);
                        float clearReach = groundReach + spill;
                        Vector3 at = zdo.GetPosition();
                        if (PitSq(at.x - pit.x, at.z - pit.z) < clearReach * clearReach ||
                            MoshpitPortals.OnRoomGround(at.x - pit.x, at.z - pit.z, 2f + spill))
                        {
                            DestroyWorldObject(zdo);
                            taken++;
                        }
                    }
                }
                // Both flags are set together, so TickMoshpits stops looking at this pit.
                pit.cleared = true;
                pit.roomCleared = true;
                Db.Dirty = true;
                Log.Info(pit.name + "'s ground is cleared (" + taken + " objects taken away).");
            }
            catch (Exception ex)
            {
                Log.Warn("Could not clear " + pit.name + "'s ground: " + ex.Message);
            }
            finally
            {
                _pitNear.Clear();
                _pitFar.Clear();
            }
        }

        /// <summary>
        /// Works in order: a one-time recovery after start, withdrawing unanswered challenges,
        /// expiring battles never commenced, then position and death checks on accepted and
        /// fighting battles. Any change leads to a single Broadcast at the end.
        /// </summary>
        private void TickBattles()
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            long now = ClanDatabase.Now();
            // The commence window is floored at 60 seconds.
            long commenceWindow = (long)Mathf.Max(60f, ModConfig.BattleCommenceWindowSeconds.Value);
            bool changed = false;

            // On the first tick, running fights are cancelled with no winner and every ready flag
            // is cleared, so no battle carries a fight or readiness over from before this tick.
            if (!_battlesResumed)
            {
                _battlesResumed = true;
                _outsideBeats.Clear();
                foreach (Battle fighting in Db.Store.battles.Where(b => b.State == BattleState.Fighting).ToList())
                {
                    BattleBook.End(Db.Store, fighting, BattleOutcome.Cancelled, 0L, 0L, now);
                    changed = true;
                }
                foreach (Battle battle in Db.Store.battles)
                {
                    changed |= battle.challengerReady || battle.challengedReady;
                    battle.challengerReady = battle.challengedReady = false;
                }
            }

            // The challenger gets an announcement and the challenged player a plain text.
            foreach (Battle battle in BattleBook.Unanswered(Db.Store, now, commenceWindow))
            {
                BattleBook.End(Db.Store, battle, BattleOutcome.Unanswered, 0L, 0L, now);
                BattleAnnounce(battle.challengerId, "Your challenge went unanswered",
                    "<color=orange>" + Names.Caps(battle.challengedName) + " did not answer your challenge at " + PitName(battle) + " in time. It is withdrawn.</color>",
                    Array.Empty<string>());
                BattleText(battle.challengedId,
                    "<color=orange>" + Names.Caps(battle.challengerName) + "'s challenge at " + PitName(battle) + " was not answered in time and is withdrawn.</color>");
                changed = true;
            }

            // Battles whose commence time ran out end as Expired, and both sides are told.
            foreach (Battle battle in BattleBook.PastWindow(Db.Store, now))
            {
                BattleBook.End(Db.Store, battle, BattleOutcome.Expired, 0L, 0L, now);
                foreach (long playerId in new long[] { battle.challengerId, battle.challengedId })
                {
                    BattleAnnounce(playerId, "Your battle never began",
                        "<color=orange>The time to commence your battle with " + Names.Caps(battle.NameOf(battle.Opponent(playerId))) + " at " + PitName(battle) + " ran out. It is off.</color>",
                        Array.Empty<string>());
                }
                changed = true;
            }

            // Iterates a copy of the list, so ending battles inside the loop leaves the
            // enumeration intact.
            foreach (Battle battle in Db.Store.battles.ToList())
            {
                if (battle.State == BattleState.Accepted)
                {
                    Moshpit pit = BattleBook.Pit(Db.Store, battle.moshpitId);
                    foreach (long playerId in new long[] { battle.challengerId, battle.challengedId })
                    {
                        // A ready player who is not within arena radius plus 1 loses readiness. A
                        // player whose position can't be read counts as not inside.
                        if (BattleBook.IsReady(battle, playerId) && !InMoshpit(playerId, pit))
                        {
                            BattleBook.Uncommence(battle, playerId);
                            BattleText(playerId, "<color=orange>You left " + PitName(battle) + ", so you will need to commence again.</color>");
                            changed = true;
                        }
                    }
                }
                else if (battle.State == BattleState.Fighting)
                {
                    bool challengerDead = CharacterDead(battle.challengerId);
                    bool challengedDead = CharacterDead(battle.challengedId);
                    // A death decides the fight; if both are dead on the same tick, the challenger
                    // is taken as loser. relicsAtStake is false on this path, so no relics are
                    // handed over.
                    if (challengerDead || challengedDead)
                    {
                        FinishBattle(battle, challengerDead ? battle.challengerId : battle.challengedId, BattleOutcome.Won, false);
                        continue;
                    }
                    Moshpit pit = BattleBook.Pit(Db.Store, battle.moshpitId);
                    foreach (long playerId in new long[] { battle.challengerId, battle.challengedId })
                    {
                        string key = battle.id + ":" + playerId;
                        // An unreadable position does not count as outside, so it resets the
                        // count.
                        if (!OutOfMoshpit(playerId, pit))
                        {
                            _outsideBeats.Remove(key);
                            continue;
                        }
                        // Counts consecutive outside ticks per battle and player. With
                        // LeftArenaBeats at 3, the third tick in a row ends the battle.
                        int beats = (_outsideBeats.TryGetValue(key, out int seen) ? seen : 0) + 1;
                        _outsideBeats[key] = beats;
                        if (beats >= LeftArenaBeats)
                        {
                            FinishBattle(battle, playerId, BattleOutcome.LeftArena, true);
                            // Stops after one loss so the other player is not also judged in the
                            // same tick.
                            break;
                        }
                    }
                }
            }

            if (changed)
            {
                Db.Dirty = true;
                Broadcast();
            }
        }

        private string PitName(Battle battle)
        {
            Moshpit pit = BattleBook.Pit(Db.Store, battle.moshpitId);
            // A missing pit or empty name falls back to a generic phrase, so messages still read
            // as sentences.
            if (pit == null || string.IsNullOrEmpty(pit.name)) return "the moshpit";
            return pit.name;
        }

        private float ArenaRadius
        {
            // The configured radius is clamped to 5 to 25 m.
            get { return Mathf.Clamp(ModConfig.MoshpitArenaRadius.Value, 5f, 25f); }
        }

        private bool InMoshpit(long playerId, Moshpit pit)
        {
            long peerId;
            if (pit == null || !_playerToPeer.TryGetValue(playerId, out peerId)) return false;
            Vector3 at;
            if (!TryLivePosition(peerId, playerId, out at)) return false;
            float reach = ArenaRadius + 1f;
            return PitSq(at.x - pit.x, at.z - pit.z) <= reach * reach;
        }

        private bool OutOfMoshpit(long playerId, Moshpit pit)
        {
            long peerId;
            if (pit == null || !_playerToPeer.TryGetValue(playerId, out peerId)) return false;
            Vector3 at;
            if (!TryLivePosition(peerId, playerId, out at)) return false;
            float reach = ArenaRadius + LeftArenaSlack;
            return PitSq(at.x - pit.x, at.z - pit.z) > reach * reach;
        }

        /// <summary>
        /// Reads the dead flag on the peer's character object. With no peer, it falls back to the
        /// local player when the ids match. An unmapped player or missing object counts as alive.
        /// </summary>
        private bool CharacterDead(long playerId)
        {
            long peerId;
            if (!_playerToPeer.TryGetValue(playerId, out peerId)) return false;
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerId) : null;
            if (peer != null)
            {
                ZDO character = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                return character != null && character.GetBool(ZDOVars.s_dead, false);
            }
            Player local = Player.m_localPlayer;
            return local != null && local.GetPlayerID() == playerId && local.IsDead();
        }

        /// <summary>
        /// The winner is the loser's opponent. Honours are recorded, and relics are handed over
        /// when relicsAtStake is set, before any message is built, because the loser's text depends
        /// on whether relics moved.
        /// </summary>
        private void FinishBattle(Battle b, long loser, BattleOutcome outcome, bool relicsAtStake = true)
        {
            long winner = b.Opponent(loser);
            long now = ClanDatabase.Now();
            BattleBook.End(Db.Store, b, outcome, winner, 0L, now);
            _outsideBeats.Remove(b.id + ":" + b.challengerId);
            _outsideBeats.Remove(b.id + ":" + b.challengedId);

            string where = PitName(b);
            string winnerName = Names.Caps(b.NameOf(winner));
            string loserName = Names.Caps(b.NameOf(loser));

            // Honours may be null, and then no deeds update and no milestones follow.
            HonoursBook.Outcome honours = RecordBattle(b, winner, loser, now);
            NoteDuelForRecap(winner, b.NameOf(winner), honours);
            if (honours != null && honours.Qualifying)
                DeedsOnQualifyingWin(winner, now);

            string worth = WinWorth(honours, loserName);
            List<RelicRecord> relics = relicsAtStake ? HandOverRelics(winner, winnerName, loser) : new List<RelicRecord>();

            switch (outcome)
            {
                // A Forfeit loser is gone from the server, so only the winner is told.
                case BattleOutcome.Forfeit:
                    BattleAnnounce(winner, "Victory! " + loserName + " left the battle",
                        "<color=#7CFC00>" + loserName + " left the server during your battle at " + where + ". The battle is yours.</color>",
                        new string[] { worth });
                    break;
                case BattleOutcome.LeftArena:
                    BattleAnnounce(winner, "Victory! " + loserName + " left the moshpit",
                        "<color=#7CFC00>" + loserName + " got out of " + where + " during your battle. The battle is yours.</color>",
                        new string[] { worth });
                    BattleAnnounce(loser, "You left the moshpit",
                        "<color=#FF6060>You got out of " + where + " during your battle with " + winnerName + ", and lose it.</color>",
                        Array.Empty<string>());
                    break;
                default:
                    BattleAnnounce(winner, "Victory over " + loserName + "!",
                        "<color=#7CFC00>You beat " + loserName + " at " + where + ".</color>",
                        new string[] { worth });
                    BattleAnnounce(loser, "Defeated by " + winnerName,
                        relics.Count > 0
                            ? "<color=#FF6060>" + winnerName + " beat you at " + where + ". The fall cost you nothing but your relics.</color>"
                            : "<color=#FF6060>" + winnerName + " beat you at " + where + ". The fall cost you nothing.</color>",
                        Array.Empty<string>());
                    break;
            }

            string ending;
            switch (outcome)
            {
                case BattleOutcome.LeftArena:
                    ending = ", who left the moshpit.";
                    break;
                case BattleOutcome.Forfeit:
                    ending = ", who left the server.";
                    break;
                default:
                    ending = ".";
                    break;
            }
            Log.Info("Moshpit battle at " + where + ": " + winnerName + " beat " + loserName + ending);

            // Follow-up messages are spaced AfterBattleGap apart. With relics moved and two
            // milestones they arrive at 5, 10 and 15 seconds; without relics, the first milestone
            // comes at 5.
            float delay = 0f;
            if (relics.Count > 0)
            {
                delay += AfterBattleGap;
                Later(delay, () => TellRelicsHandedOver(relics, winner, winnerName, loser, loserName, where));
            }
            if (honours != null)
            {
                foreach (Milestone milestone in honours.Earned)
                {
                    delay += AfterBattleGap;
                    Milestone earned = milestone;
                    Later(delay, () => AnnounceMilestone(winnerName, earned));
                }
            }

            Db.Dirty = true;
            Broadcast();
        }
    }
}
