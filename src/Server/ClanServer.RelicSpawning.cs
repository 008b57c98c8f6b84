/*
 * Picks spawn points for relics and keeps the relic objects in the world up to date. FindRelicSpot
 * draws random points from a distance band around the world centre with RingPoint, and TrySpot
 * accepts only those that pass terrain and distance checks. If nothing in the band passes,
 * FindRelicSpot widens the band step by step. Shrines, impact markers and relic drops are created
 * as ZDOs and then given up by this server. TickRelics ends protection and fading on a timer and
 * runs tracking at a set interval. CmdRelicReport stores what each player says they carry, and
 * ScanWorld walks every placed object to find relics in shrines, on the ground, on item stands and
 * in containers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Relics;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server
{
	public partial class ClanServer
	{
		/// <summary>
		/// Returns false only when the world generator or zone system is missing, or when neither
		/// the band nor any of the 40 widening steps gives a spot that passes TrySpot. siblings are
		/// positions that a new spot must stay MinimumRelicSeparation away from.
		/// </summary>
		private bool FindRelicSpot(string bossKey, List<Vector3> siblings, out Vector3 spot)
		{
			spot = Vector3.zero;
			if (WorldGenerator.instance == null || ZoneSystem.instance == null) { return false; }
			var biome = RelicConfig.BiomeFor(bossKey);
			RelicConfig.BandFor(bossKey, out float min, out float max);
			// The attempt count is never below 10, even when the configured value is lower.
			int tries = Mathf.Max(10, RelicConfig.MaximumSpawnSearchAttempts.Value);
			// A pit must fit inside the world's radius, with the search area and a margin
			// kept clear of the edge.
			var worldLimit = 10000f - Mathf.Max(1f, RelicConfig.SearchAreaRadius.Value)
				- 100f;
			var traders = TraderCamps();
			var candidates = new List<Vector3>();
			// Stops at 12 accepted candidates or when the attempts run out, whichever comes first.
			for (int i = 0; i < tries && candidates.Count < 12; i++)
			{
				if (TrySpot(RingPoint(min, Mathf.Min(max, worldLimit)), biome, siblings, traders,
					out var s))
				{ candidates.Add(s); }
			}
			if (candidates.Count > 0)
			{
				// Any place inside the band is as good as any other.
				spot = candidates[_rng.Next(candidates.Count)];
				return true;
			}
			// Inside the band nothing fits, and the band is only the preference: widen the
			// search ring by ring and take the candidate nearest to the band.
			for (int s = 1; s <= 40; s++)
			{
				var found = new List<Vector3>();
				// Step s searches the inner ring [min - s*250, min - (s-1)*250] and the outer ring
				// [max + (s-1)*250, max + s*250]. With min 2000 and max 3000, step 1 searches
				// 1750–2000 and 3000–3250.
				float innerMin = min - (s - 1) * 250f;
				float innerMax = Mathf.Max(0f, min - s * 250f);
				float outerMin = max + (s - 1) * 250f;
				float outerMax = Mathf.Min(worldLimit, max + s * 250f);
				// innerMax is clamped at 0, so the inner ring stops once it reaches the centre.
				// With min 400: step 1 searches 150–400, step 2 searches 0–150, and at step 3
				// innerMin is -100, so this test fails and no inner search runs.
				if (innerMin > innerMax)
				{
					for (int i = 0; i < tries; i++)
					{
						// The arguments are in swapped order because innerMax is the smaller
						// radius of the inner ring.
						if (TrySpot(RingPoint(innerMax, innerMin), biome, siblings, traders,
							out var v))
						{ found.Add(v); }
					}
				}
				if (outerMax > outerMin)
				{
					for (int i = 0; i < tries; i++)
					{
						if (TrySpot(RingPoint(outerMin, outerMax), biome, siblings, traders,
							out var v))
						{ found.Add(v); }
					}
				}
				if (found.Count == 0)
				{
					// The search ends early only when both directions are used up, with the inner
					// ring at the centre and the outer ring at worldLimit.
					if (innerMin <= 0f && outerMin >= worldLimit) { break; }
					continue;
				}
				// The inner and outer candidates of the same step are compared together, and the
				// one whose distance from the centre is closest to the band wins.
				spot = found.OrderBy(p => BandDistance(Util.Compat.Flat(p).magnitude, min, max)).First();
				Util.Log.Info($"No usable {biome} between {min} and {max} m; the nearest was " +
					$"{Mathf.RoundToInt(BandDistance(Util.Compat.Flat(spot).magnitude, min, max))} " +
					"m outside the band.");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns 0 inside [min, max], otherwise the distance to the nearer edge. For example, d
		/// 3100 with band 2000–3000 gives 100, and d 1500 gives 500.
		/// </summary>
		private static float BandDistance(float d, float min, float max)
		{
			if (d < min) { return min - d; }
			return d > max ? d - max : 0f;
		}

		/// <summary>
		/// Taking the square root of a value drawn uniformly between min² and max² spreads points
		/// evenly over the ring's area; drawing the radius itself uniformly would crowd points
		/// toward the inner edge. With min 0 and max 100, half of the points land beyond about 70.7
		/// m. The result is centred on the world origin and has y = 0.
		/// </summary>
		private Vector3 RingPoint(float min, float max)
		{
			float radius = Mathf.Sqrt((float)(_rng.NextDouble() * (max * max - min * min) + min * min));
			float angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
			return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
		}

		/// <summary>
		/// Reads the location table through reflection as a non-generic dictionary and returns an
		/// empty list when that field is not a dictionary. A camp counts when its prefab name
		/// contains "Vendor" in any case, or exactly matches a configured name, ignoring case.
		/// </summary>
		private List<Vector3> TraderCamps()
		{
			var camps = new List<Vector3>();
			var names = ModConfig.List(RelicConfig.TraderLocationNames.Value);
			if (Traverse.Create(ZoneSystem.instance).Field("m_locationInstances")
				.GetValue() is not System.Collections.IDictionary instances) { return camps; }
			foreach (var value in instances.Values)
			{
				if (value is not ZoneSystem.LocationInstance instance) { continue; }
				if (instance.m_location == null) { continue; }
				var prefab = instance.m_location.m_prefabName ?? "";
				// Every vendor camp, by name or by the configured location names.
				if (prefab.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0
					|| names.Any(n => string.Equals(n, prefab, StringComparison.OrdinalIgnoreCase))) { camps.Add(instance.m_position); }
			}
			return camps;
		}

		/// <summary>
		/// Runs the cheap biome and height tests first and the list-wide distance tests last. On
		/// any rejection, spot is left as the flat input. On success, its y is the ground height
		/// raised to sea level.
		/// </summary>
		private bool TrySpot(Vector3 flat, Heightmap.Biome biome, List<Vector3> siblings,
			List<Vector3> traders, out Vector3 spot)
		{
			spot = flat;
			var wg = WorldGenerator.instance;
			float x = flat.x;
			float z = flat.z;
			if (wg.GetBiome(new Vector3(x, 0f, z)) != biome) { return false; }
			float sea = ZoneSystem.instance.m_waterLevel;
			float height = wg.GetHeight(x, z);
			if (height < sea - 1f) { return false; } // dry land, not the sea floor
			foreach (var step in new[] { new Vector2(4f, 0f), new Vector2(-4f, 0f),
				new Vector2(0f, 4f), new Vector2(0f, -4f) })
			{
				// The four points 4 m away must be within 1.5 m of the centre height. With a
				// centre at 30 m, a neighbour at 32 m rejects the spot.
				if (Mathf.Abs(wg.GetHeight(x + step.x, z + step.y) - height) > 1.5f) { return false; }
			}
			// The ground a little further out must be roughly level as well.
			foreach (var step in new[] { new Vector2(9f, 0f), new Vector2(-9f, 0f),
				new Vector2(0f, 9f), new Vector2(0f, -9f) })
			{
				if (Mathf.Abs(wg.GetHeight(x + step.x, z + step.y) - height) > 3f) { return false; }
			}
			if (biome == Heightmap.Biome.AshLands && LavaNear(wg, x, z)) { return false; }
			float radius = Mathf.Max(1f, RelicConfig.SearchAreaRadius.Value);
			// Eight rim points, 45° apart, are sampled at the search radius. A point counts as dry
			// at or above sea - 1.5, so at most two of them may be under water.
			int dry = 0;
			for (int i = 0; i < 8; i++)
			{
				float a = i * Mathf.PI / 4f;
				float ox = x + Mathf.Cos(a) * radius;
				float oz = z + Mathf.Sin(a) * radius;
				if (wg.GetHeight(ox, oz) >= sea - 1.5f) { dry++; }
			}
			// Most of the rim around the search area must be dry land.
			if (dry < 6) { return false; }
			// Spawning next to a trader would put a boss on top of its camp.
			if (traders.Any(t => Vector2.Distance(new Vector2(t.x, t.z), new Vector2(x, z))
				< RelicConfig.TraderExclusionRadius.Value)) { return false; }
			if (NearClanGround(x, z)) { return false; }
			// Pits are compared by squared distance against pitClear squared, so no square root is
			// needed.
			float pitClear = PitShieldReach + radius + 20f;
			if (Db.Store.moshpits.Any(m => (m.x - x) * (m.x - x) + (m.z - z) * (m.z - z) < pitClear * pitClear))
			{ return false; }
			// Only players whose live position TryLivePosition can supply are measured; a player
			// without a known position does not block the spot.
			if (_playerToPeer.Any(pair => TryLivePosition(pair.Value, pair.Key, out var p)
				&& Vector2.Distance(new Vector2(p.x, p.z), new Vector2(x, z))
					< RelicConfig.MinimumDistanceFromOnlinePlayer.Value)) { return false; }
			// Active relics are measured from their last recorded position, not from where they
			// spawned.
			if (Db.Store.relics.Any(r => Vector2.Distance(new Vector2(r.lastX, r.lastZ), new Vector2(x, z))
				< RelicConfig.MinimumActiveEventSeparation.Value)) { return false; }
			if (siblings.Any(s => Vector2.Distance(new Vector2(s.x, s.z), new Vector2(x, z))
				< RelicConfig.MinimumRelicSeparation.Value)) { return false; }
			if (InLocation(x, z)) { return false; }
			if (PlayerMarksNear(x, z, 14f)) { return false; }
			spot = new Vector3(x, Mathf.Max(height, sea), z);
			return true;
		}

		// Lava anywhere around a spot the boss may be cast at, tested at the centre and on
		// two rings around it.
		private static bool LavaNear(WorldGenerator wg, float x, float z)
		{
			// The alpha channel of the height mask above 0.35 counts as lava. Seventeen points are
			// tested: the centre plus eight on each ring.
			wg.GetHeight(x, z, out var mask);
			if (mask.a > 0.35f) { return true; }
			foreach (float ring in new[] { 10f, 20f })
			{
				for (int s = 0; s < 8; s++)
				{
					float a = s * Mathf.PI / 4f;
					wg.GetHeight(x + Mathf.Cos(a) * ring, z + Mathf.Sin(a) * ring, out var m);
					if (m.a > 0.35f) { return true; }
				}
			}
			return false;
		}

		// A ground-placed relic must not touch a clan's own ground.
		private bool NearClanGround(float x, float z)
		{
			// The keep-out distance from claims is never below WardFloor, whatever is configured.
			float ward = Mathf.Max(WardFloor, RelicConfig.MinimumDistanceFromClanWard.Value);
			// Claims are skipped entirely while ClanWard.HasRegistrationCollision is set, and
			// outposts are skipped while ClanOutpostFlag.HasRegistrationCollision is set.
			if (!ClanWard.HasRegistrationCollision
				&& Db.Store.claims.Any(c => (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z) < ward * ward)) { return true; }
			// A camp flag's own border, plus the room a pit needs about itself.
			float campGround = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value)
				+ Mathf.Max(1f, RelicConfig.SearchAreaRadius.Value);
			return !ClanOutpostFlag.HasRegistrationCollision
				&& Db.Store.outposts.Any(o
					=> (o.x - x) * (o.x - x) + (o.z - z) * (o.z - z) < campGround * campGround);
		}

		/// <summary>
		/// Returns true, meaning the point is blocked, while locations are not yet generated, so no
		/// spot passes before then. The keep-out circles are rebuilt at most once every 60 s of
		/// real time.
		/// </summary>
		internal bool InLocation(float x, float z)
		{
			if (ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) { return true; }
			if (_keepOut == null || Time.realtimeSinceStartup - _keepOutAt > 60f)
			{
				_keepOut = new List<Vector3>();
				_keepOutAt = Time.realtimeSinceStartup;
				if (ZoneSystem.instance?.m_locationInstances != null)
				{
					foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
					{
						if (instance.m_location == null) { continue; }
						// Each entry packs x and z into the vector's x and y, and the keep-out
						// radius into its z. The radius is the larger of the exterior and interior
						// radius plus 12, so an exterior radius of 32 gives 44.
						_keepOut.Add(new Vector3(instance.m_position.x, instance.m_position.z,
							Mathf.Max(instance.m_location.m_exteriorRadius, instance.m_location.m_interiorRadius) + 12f));
					}
				}
			}
			foreach (var keepOut in _keepOut)
			{
				float dx = keepOut.x - x;
				float dz = keepOut.y - z;
				if (dx * dx + dz * dz < keepOut.z * keepOut.z) { return true; }
			}
			return false;
		}

		private static void ReleaseOwner(ZDO zdo)
		{
			// Sets the owner id to 0, so this server no longer holds the object.
			zdo.SetOwner(0L);
		}

		/// <summary>
		/// The landing time is written only when it is positive; the default of 0 leaves that key
		/// off the object.
		/// </summary>
		private ZDO CreateShrine(RelicRecord rec, long landsAtMs = 0L)
		{
			// A registered object at the relic's spawn point, released from this server's
			// ownership once written.
			ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(rec.spawnX, rec.spawnY, rec.spawnZ), RelicItems.ShrineHash);
			zdo.SetPrefab(RelicItems.ShrineHash);
			zdo.Persistent = true;
			zdo.Set(RelicItems.ZKey, rec.key);
			zdo.Set(RelicItems.ZId, rec.instanceId);
			if (landsAtMs > 0L) { zdo.Set(RelicItems.ZLand, landsAtMs); }
			ReleaseOwner(zdo);
			return zdo;
		}

		// The impact marker a meteor leaves behind at its landing site, released from this
		// server's ownership straight away.
		private void CreateImpact(RelicRecord rec, Vector3 at, long landsAtMs, bool struck = false)
		{
			ZDO zdo = ZDOMan.instance.CreateNewZDO(at, RelicItems.ImpactHash);
			zdo.SetPrefab(RelicItems.ImpactHash);
			zdo.Persistent = true;
			zdo.Set(RelicItems.ZId, rec.instanceId);
			zdo.Set(RelicItems.ZLand, landsAtMs);
			// Also sets impactMarked on the record, so the record shows that its marker exists.
			if (struck) { zdo.Set(RelicCrater.ZStruck, true); }
			ReleaseOwner(zdo);
			rec.impactMarked = true;
		}

		/// <summary>
		/// Does nothing for a null marker or one already struck. Otherwise it takes ownership with
		/// this session's id before writing, then gives the marker up again; DestroyWorldObject and
		/// ReleaseRelic follow the same pattern.
		/// </summary>
		private static void MarkStruck(ZDO impact)
		{
			if (impact == null || impact.GetBool(RelicCrater.ZStruck, false)) { return; }
			impact.SetOwner(ZDOMan.GetSessionID());
			impact.Set(RelicCrater.ZStruck, true);
			ReleaseOwner(impact);
		}

		/// <summary>
		/// Returns true when the record is gone or its spot has settled. Otherwise the marker
		/// counts as struck unless the relic is Protected or is Available on the ground.
		/// </summary>
		private bool ImpactStruck(string instanceId)
		{
			var rec = Db.Store.relics.FirstOrDefault(r => r.instanceId == instanceId);
			if (rec == null || rec.spotSettled) { return true; }
			return rec.Lifecycle != RelicLifecycle.Protected
				&& (rec.Lifecycle != RelicLifecycle.Available || rec.Place != RelicPlace.Ground);
		}

		private void MeteorToAll(RelicRecord rec, Vector3 at, long landsAtMs)
		{
			var info = CultureInfo.InvariantCulture;
			// Sends five lines: the relic key, x, y and z as round-trip invariant-culture numbers,
			// and the landing time. Receivers must read them in that order.
			var wire = Wire.ToJson(new TextResponse
			{
				lines =
				{
					rec.key,
					at.x.ToString("R", info),
					at.y.ToString("R", info),
					at.z.ToString("R", info),
					landsAtMs.ToString(info),
				},
			});
			// Copying the peer keys first keeps the loop independent of changes to the peer table.
			foreach (var peer in _peerToPlayer.Keys.ToList()) { Rpc.SendResponse(peer, "relic_meteor", wire); }
		}

		/// <summary>
		/// Returns null when the relic item prefab is not loaded. Network flags are copied from the
		/// prefab's ZNetView only when it has one.
		/// </summary>
		private ZDO CreateRelicDrop(RelicDef def, string instanceId, Vector3 pos)
		{
			var prefab = RelicItems.Item(def.Key);
			if (prefab == null)
			{
				Util.Log.Warn($"Relic item {def.Prefab} is not loaded; cannot put it in the world.");
				return null;
			}
			var view = prefab.GetComponent<ZNetView>();
			ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, def.Prefab.GetStableHashCode());
			zdo.SetPrefab(def.Prefab.GetStableHashCode());
			if (view != null)
			{
				zdo.Persistent = view.m_persistent;
				zdo.Distant = view.m_distant;
				zdo.Type = view.m_type;
			}

			// A cloned item gets fresh custom data and a stack of 1 before it is stamped with the
			// relic definition and instance id, so no data carries over from the prefab's template
			// item.
			var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
			item.m_customData = new Dictionary<string, string>();
			item.m_stack = 1;
			RelicItems.Stamp(item, def, instanceId);
			ItemDrop.SaveToZDO(item, zdo);
			ReleaseOwner(zdo);
			return zdo;
		}

		private static void DestroyWorldObject(ZDO zdo)
		{
			if (zdo == null || ZDOMan.instance == null) { return; }
			zdo.SetOwner(ZDOMan.GetSessionID());
			ZDOMan.instance.DestroyZDO(zdo);
		}

		/// <summary>
		/// Pending bosses and boss hits are handled first, even when the relic item is not loaded.
		/// Protection, release and fading are checked on every call. Settling, clanless releases
		/// and tracking run at most once per TrackingIntervalSeconds, which is never less than 1 s.
		/// </summary>
		private void TickRelics()
		{
			ProcessPendingBosses();
			SweepBossHits();

			// Without the relic item loaded, nothing below can proceed.
			if (!RelicItems.IsAvailable) { return; }
			long now = ClanDatabase.Now();
			// Iterates over a copy, so the loop is not affected if the stored relic list changes
			// while it runs.
			foreach (var rec in Db.Store.relics.ToList())
			{
				// An operator may change a relic's protection after it spawned; it is
				// corrected here.
				FollowProtectionConfig(rec);
				if (rec.Lifecycle == RelicLifecycle.Protected && now >= rec.protectionEnd)
				{
					ReleaseRelic(rec, now);
				}

				// Once the fade period has passed, the relic's shrine is destroyed.
				if (rec.fadeUntil > 0L && now >= rec.fadeUntil)
				{
					// fadeUntil is cleared first, so every shrine with this instance id is
					// destroyed in this single pass.
					rec.fadeUntil = 0L;
					foreach (var z in StableIds.AllWithPrefab("CW_RelicShrine"))
					{
						if (z.GetString(RelicItems.ZId, "") == rec.instanceId) { DestroyWorldObject(z); }
					}
				}
			}

			if (Time.realtimeSinceStartup < _nextRelicTrack) { return; }
			_nextRelicTrack = Time.realtimeSinceStartup + Mathf.Max(1f, RelicConfig.TrackingIntervalSeconds.Value);
			SettleCarriedAfterStart();
			ReleaseClanlessWagerRelics(now);
			TrackRelics(now);
		}

		/// <summary>
		/// Applies only to protected relics with a known spawn time. The end of protection is
		/// recomputed as spawn time plus the configured duration for the relic's category; for
		/// example, a spawn at 1000 with 600 configured gives 1600. The record is marked dirty and
		/// queued for push only when that value changes.
		/// </summary>
		private void FollowProtectionConfig(RelicRecord rec)
		{
			if (rec.Lifecycle != RelicLifecycle.Protected || rec.spawnedAt <= 0L) { return; }
			var def = RelicDef.ByKey(rec.key);
			if (def == null) { return; }
			long want = RelicConfig.ProtectionSeconds(def.Category);
			long end = rec.spawnedAt + want;
			if (end == rec.protectionEnd) { return; }
			rec.protectionEnd = end;
			Db.Dirty = true;
			_pushPending = true;
			Util.Log.Info($"Relic {rec.key}: protection is now {want} s from landing, as configured.");
		}

		/// <summary>
		/// Does nothing when the key has no definition. The drop is placed at the shrine's
		/// position, or at the recorded spawn point when no shrine is found.
		/// </summary>
		private void ReleaseRelic(RelicRecord rec, long now)
		{
			var def = RelicDef.ByKey(rec.key);
			if (def == null) { return; }

			var shrine = StableIds.AllWithPrefab("CW_RelicShrine").FirstOrDefault(z
				=> z.GetString(RelicItems.ZId, "") == rec.instanceId);
			var pos = shrine?.GetPosition()
				?? new Vector3(rec.spawnX, rec.spawnY, rec.spawnZ);

			// The drop lands just above the shrine base, centred on the pillar.
			var drop = CreateRelicDrop(def, rec.instanceId, pos + Vector3.up * 1.3f);

			rec.Lifecycle = RelicLifecycle.Available;
			rec.Place = RelicPlace.Ground;
			rec.lastX = pos.x;
			rec.lastY = pos.y;
			rec.lastZ = pos.z;
			rec.lastSeenAt = now;
			// The drop's object id is stored only when a drop was created; if none was, the
			// previous id stays in the record.
			if (drop != null) { rec.objUser = drop.m_uid.UserID; rec.objId = drop.m_uid.ID; }

			// The fade flag on the shrine marks when its protection ended.
			if (shrine != null)
			{
				shrine.SetOwner(ZDOMan.GetSessionID());
				shrine.Set(RelicItems.ZFade, now);
				ReleaseOwner(shrine);
			}
			// The fade period is rounded up and one second is added. A BubbleFadeSeconds of 2.5
			// sets fadeUntil to now + 4.
			rec.fadeUntil = now + (long)Mathf.Ceil(Mathf.Max(0f, RelicConfig.BubbleFadeSeconds.Value)) + 1;

			Db.Dirty = true;
			_pushPending = true;
			AnnounceToAll("ODIN'S PROTECTION HAS FADED", $"<color=#FFD37A>{def.Name} may now be claimed.</color>");
		}

		/// <summary>
		/// args[0] holds semicolon-separated key|id|flag entries, and args[1] equal to "final"
		/// marks a final report. An entry needs at least three fields and a known key; only a flag
		/// of "1" counts as true.
		/// </summary>
		public void CmdRelicReport(long playerId, List<string> args)
		{
			if (!RelicItems.IsAvailable) { return; } // without the prefab nobody can carry it
			var report = new Report
			{
				at = ClanDatabase.Now(),
				raw = args.Count > 0 ? args[0] ?? "" : "",
				final = args.Count > 1 && args[1] == "final",
			};

			bool peaceful = ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(playerId);
			var seenHeld = new HashSet<string>(StringComparer.Ordinal);
			foreach (var pair in report.raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var fields = pair.Split('|');
				if (fields.Length < 3 || RelicDef.ByKey(fields[0]) == null) { continue; }
				var def = RelicDef.ByKey(fields[0]);
				string instanceId = fields[1] ?? "";
				// Duplicate (key,id) must not each add a row or each purge.
				string seenKey = def.Key + "|" + instanceId;
				// With "A|x1|1;A|x1|0", the second entry is skipped because its key and id were
				// already seen.
				if (!seenHeld.Add(seenKey)) { continue; }
				// Entries from a peaceful player are never recorded. An entry that matches no
				// stored relic by key and id is purged.
				if (peaceful)
				{
					if (!Db.Store.relics.Any(r => r.key == def.Key && r.instanceId == instanceId))
					{
						Purge(playerId, def.Key, instanceId, false);
					}
					continue;
				}
				// While a handover from this player is still pending, the reported copy is purged
				// and not recorded.
				if (_relicHandovers.TryGetValue(instanceId, out var pending)
					&& pending.from == playerId && report.at < pending.until)
				{
					Purge(playerId, def.Key, instanceId, true);
					continue;
				}
				report.items.Add((def.Key, instanceId, fields[2] == "1"));
			}
			_relicReports.TryGetValue(playerId, out var previous);
			// A world scan is requested when a player reports for the first time or when the set
			// of relics they hold changes.
			if (previous == null || Held(previous) != Held(report)) { _relicScanNeeded = true; }
			_relicReports[playerId] = report;
		}

		/// <summary>
		/// Builds a sorted key|id list and ignores the flag, so a change to the flag alone does not
		/// count as a change in held relics.
		/// </summary>
		private static string Held(Report report)
		{
			if (report == null || report.items.Count == 0) { return ""; }
			var items = report.items.Select(i => i.Item1 + "|" + i.Item2).ToList();
			items.Sort(StringComparer.Ordinal);
			return string.Join(";", items);
		}

		/// <summary>
		/// Built once, and only after ZNetScene exists. Container kinds are chosen in this order:
		/// tombstone, then cart, then ship, then any other container. A prefab may appear in both
		/// the stand and the container tables.
		/// </summary>
		private void BuildScanTables()
		{
			if (_containerKinds != null || ZNetScene.instance == null) { return; }
			_containerKinds = new Dictionary<int, RelicPlace>();
			_standPrefabs = new HashSet<int>();
			foreach (var prefab in ZNetScene.instance.m_prefabs)
			{
				if (prefab == null) { continue; }
				int hash = prefab.name.GetStableHashCode();
				if (prefab.GetComponentInChildren<ItemStand>(true) != null) { _standPrefabs.Add(hash); }
				if (prefab.GetComponentInChildren<Container>(true) == null) { continue; }
				_containerKinds[hash] = prefab.GetComponent<TombStone>() != null ? RelicPlace.Tombstone
					: prefab.GetComponent<Vagon>() != null ? RelicPlace.Cart
						: prefab.GetComponent<Ship>() != null ? RelicPlace.Ship : RelicPlace.Container;
			}
		}

		private List<Sighting> ScanWorld() => ScanWorld(out _);

		// Whether every object was seen.
		private List<Sighting> ScanWorld(out bool complete)
		{
			// complete stays false and the list stays empty when the tables or the object index
			// cannot be read.
			var found = new List<Sighting>();
			complete = false;
			// Walks the game's placed-object index.
			BuildScanTables();
			if (_containerKinds == null
				|| ObjectsById?.GetValue(ZDOMan.instance)
					is not Dictionary<ZDOID, ZDO> placed) { return found; }
			complete = true;
			// A container's contents are looked inside again only when the container changed
			// since it was last looked at.
			var newLooks = new Dictionary<ZDOID, ContainerLook>(_containerLooks.Count);
			var ungeneratedCrates = new List<ZDO>();
			List<ZDO> struckImpacts = null;
			List<Settling> unsettled = SettlingShrines();
			foreach (var zdo in placed.Values)
			{
				if (zdo == null) { continue; }
				int prefab = zdo.GetPrefab();
				// Every object within SettleGather of a settling shrine is added to that shrine's
				// nearby list, before any of the checks below can skip the object.
				if (unsettled != null)
				{
					// Gathered here, while the object is already in hand.
					var p = zdo.GetPosition();
					foreach (var round in unsettled)
					{
						float dx = p.x - round.at.x;
						float dz = p.z - round.at.z;
						if (dx * dx + dz * dz < SettleGather * SettleGather)
						{ round.nearby.Add(zdo); }
					}
				}
				// An object with no prefab but a relic key is set aside for RepairGhostShrines
				// after the loop.
				if (prefab == 0 && zdo.GetString(RelicItems.ZKey, "") != "")
				{
					ungeneratedCrates.Add(zdo);
					continue;
				}
				if (prefab == RelicItems.ShrineHash)
				{
					var d = RelicDef.ByKey(zdo.GetString(RelicItems.ZKey, ""));
					// A shrine whose protection has faded holds its relic no more; it only fades
					// until it is taken down.
					if (d != null && zdo.GetLong(RelicItems.ZFade, 0L) == 0L)
					{
						found.Add(new Sighting
						{
							def = d, id = zdo.GetString(RelicItems.ZId, ""),
							place = RelicPlace.Shrine, zdo = zdo, pos = zdo.GetPosition(),
						});
					}
					continue;
				}
				if (prefab == RelicItems.ImpactHash)
				{
					// A marker is queued only when it is not yet struck and ImpactStruck says its
					// relic no longer holds it there.
					if (!zdo.GetBool(RelicCrater.ZStruck, false)
						&& ImpactStruck(zdo.GetString(RelicItems.ZId, "")))
					{
						if (struckImpacts == null) { struckImpacts = new List<ZDO>(); }
						struckImpacts.Add(zdo);
					}
					continue;
				}
				var def = RelicItems.DefOfPrefab(prefab);
				if (def != null)
				{
					found.Add(new Sighting
					{
						def = def, id = IdOfDrop(def, zdo),
						place = RelicPlace.Ground, zdo = zdo, pos = zdo.GetPosition(),
					});
					continue;
				}
				// This is not followed by continue, so a prefab that is both a stand and a
				// container is checked both ways.
				if (_standPrefabs.Contains(prefab))
				{
					// The held item is looked up first by its prefab name and then by its hash.
					var held = RelicDef.ByPrefab(zdo.GetString(ZDOVars.s_item, ""))
						?? RelicItems.DefOfPrefab(zdo.GetInt(ZDOVars.s_item, 0));
					if (held != null) { found.Add(new Sighting { def = held, id = IdOfDrop(held, zdo), place = RelicPlace.ItemStand, zdo = zdo, pos = zdo.GetPosition() }); }
				}
				if (_containerKinds.TryGetValue(prefab, out var kind))
				{
					_containerLooks.TryGetValue(zdo.m_uid, out var look);
					// A container's cached look is reused only while its data revision is
					// unchanged.
					if (look == null || look.revision != zdo.DataRevision)
					{
						look = LookInContainer(zdo);
					}
					newLooks[zdo.m_uid] = look;
					if (look.relics != null)
					{
						var pos = zdo.GetPosition();
						foreach (var held in look.relics)
						{
							found.Add(new Sighting { def = held.Key, id = held.Value, place = kind, zdo = zdo, pos = pos });
						}
					}
				}
			}
			// Swapping in the new table drops cached looks for containers that were not seen in
			// this scan.
			_containerLooks = newLooks;
			if (ungeneratedCrates.Count > 0) { RepairGhostShrines(ungeneratedCrates, found); }
			if (unsettled != null) { SettleShrines(unsettled); }
			// Struck off after the scan, so every rule above read the flag as it was.
			if (struckImpacts != null) { foreach (var zdo in struckImpacts) { MarkStruck(zdo); } }
			return found;
		}
	}
}
