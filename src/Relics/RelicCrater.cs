using System.Collections.Generic;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// The crater: a relic arriving from above strikes a hollow in the ground.
    /// </summary>
    public static class RelicCrater
    {
        // The relic falls, the ground is struck, then the paint finishes the scar.
        public const float FallSeconds = 3.5f;
        /// <summary>
        /// Radius and MaxDepth are in metres.
        /// </summary>
        public const float Radius = 10f;
        public const float MaxDepth = 1f;

        // The world clock in milliseconds, not real milliseconds.
        public static long WorldMs()
        {
            // Before the network is up the clock reads 0.
            return ZNet.instance == null ? 0L : (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        }

        /// <summary>
        /// The suffix is part of the hashed key; changing the text gives a different hash.
        /// </summary>
        public static readonly int ZShaped = "cw_crater_shaped_v2".GetStableHashCode();
        public static readonly int ZStruck = "cw_relic_struck".GetStableHashCode();

        /// <summary>
        /// Filled lazily from Destroys; never cleared, as a prefab's components are fixed.
        /// </summary>
        static readonly Dictionary<int, float> ReachOf = new Dictionary<int, float>();

        // Shrines, moshpit arenas, wards and the relics themselves are never destroyed.
        public static bool Destroys(GameObject prefab, ZDO zdo, out float reach)
        {
            reach = 0f;
            // Null input is reported as not destroyed with reach 0.
            if (prefab == null || zdo == null) return false;
            int hash = zdo.GetPrefab();
            // These protected hashes are checked only when their systems report available, and
            // before the cache, so they are never stored in it.
            if (RelicItems.IsAvailable && (hash == RelicItems.ShrineHash || hash == RelicItems.ImpactHash
                    || RelicItems.IsRelicPrefab(hash)) ||
                ClanWard.IsAvailable && hash == ClanWard.Hash ||
                ClanWars.Moshpits.MoshpitPrefabs.IsAvailable &&
                    (hash == ClanWars.Moshpits.MoshpitPrefabs.ArenaHash || hash == ClanWars.Moshpits.MoshpitPrefabs.StoneHash))
                return false;

            // A prefab's componentry never changes, so the verdict is cached by hash.
            if (!ReachOf.TryGetValue(hash, out reach))
            {
                reach = Classify(prefab);
                ReachOf[hash] = reach;
            }
            // The reach is cached but HoldsItems is not: it depends on each object's current
            // contents.
            return reach > 0f && !HoldsItems(prefab, zdo);
        }

        // Creatures, items, tombstones, wards, ships, carts, portals and armour stands
        // are spared (0). Large rocks reach further; other solid objects use Radius.
        static float Classify(GameObject go)
        {
            // The children searches with inactive children included catch portals and armour
            // stands whose component sits below the root.
            if (go.GetComponent<Character>() != null || go.GetComponent<ItemDrop>() != null ||
                go.GetComponent<TombStone>() != null || go.GetComponent<PrivateArea>() != null ||
                go.GetComponent<Ship>() != null || go.GetComponent<Vagon>() != null ||
                go.GetComponentInChildren<TeleportWorld>(true) != null ||
                go.GetComponentInChildren<ArmorStand>(true) != null)
                return 0f;
            // MineRock5 is checked first, so a large rock that would also match the list below
            // gets 14 m rather than Radius.
            if (go.GetComponent<MineRock5>() != null) return 14f;
            if (go.GetComponent<TreeBase>() != null || go.GetComponent<TreeLog>() != null ||
                go.GetComponent<MineRock>() != null || go.GetComponent<Destructible>() != null ||
                go.GetComponent<Pickable>() != null || go.GetComponent<Piece>() != null ||
                go.GetComponent<WearNTear>() != null)
                return Radius;
            // An otherwise unknown prefab counts as solid only if it has a collider that is not a
            // trigger.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (!c.isTrigger) return Radius;
            }
            return 0f;
        }

        // A holder of items is removed only when it is empty.
        static bool HoldsItems(GameObject prefab, ZDO zdo)
        {
            if (prefab.GetComponentInChildren<ItemStand>(true) != null)
                return zdo.GetInt(ZDOVars.s_item, 0) != 0 || zdo.GetString(ZDOVars.s_item, "") != "";
            if (prefab.GetComponentInChildren<Container>(true) == null) return false;
            byte[] raw = zdo.GetByteArray(ZDOVars.s_items, null);
            if (raw == null || raw.Length == 0) return false;
            try
            {
                // 16 by 16 is roomy enough to load the saved items; the inventory is thrown away
                // after counting.
                var inv = new Inventory("cw_impact", null, 16, 16);
                inv.Load(new ZPackage(raw));
                return inv.NrOfItems() > 0;
            }
            catch
            {
                // Unreadable contents count as holding items, so the container is kept rather than
                // destroyed.
                return true;
            }
        }

        public static void HideStruck(Vector3 centre)
        {
            if (ZNetScene.instance == null) return;
            var seen = new HashSet<ZNetView>();
            // 14 m matches the largest reach Classify gives, so every candidate lies inside the
            // sphere.
            foreach (var c in Physics.OverlapSphere(centre, 14f))
            {
                var z = c != null ? c.GetComponentInParent<ZNetView>() : null;
                // Several colliders share one ZNetView; seen keeps each object to a single check.
                if (z == null || !seen.Add(z) || !z.IsValid()) continue;
                var zdo = z.GetZDO();
                float reach;
                if (!Destroys(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo, out reach)) continue;
                Vector3 at = zdo.GetPosition();
                float dx = at.x - centre.x, dz = at.z - centre.z;
                float limit = Mathf.Max(Radius, reach);
                // Distance is measured flat in x and z, so height differences do not spare an
                // object; the object is hidden, not removed.
                if (dx * dx + dz * dz < limit * limit) z.gameObject.SetActive(false);
            }
        }

        // Deepest at the centre, falling off to nothing at the rim, and never
        // below the floor.
        public static float DepthAt(float fraction, float natural, float floor)
        {
            if (fraction >= 1f) return 0f;
            // Example: at half the radius f = 0.75, depth = 1 × 0.5625 = 0.5625 m; at the centre
            // the full 1 m.
            float f = 1f - fraction * fraction;
            // Where the ground already lies at or below the floor the depth is 0, so the crater
            // never digs a hole into water.
            return Mathf.Clamp(MaxDepth * f * f, 0f, Mathf.Max(0f, natural - floor));
        }

        // Inside the crater the natural height minus the depth; outside, untouched.
        public static float? HeightFor(float fraction, float natural, float current, float floor)
        {
            // Returning null leaves terrain outside the radius untouched; current is not used.
            if (fraction >= 1f) return null;
            return natural - DepthAt(fraction, natural, floor);
        }

        // The crater stays just above the water level.
        public static bool Dig(Vector3 centre)
        {
            // Without a zone system the floor is effectively unlimited at -1000 m.
            float floor = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -1000f;
            floor += 0.3f;
            // If shaping fails no paint is placed and false is returned.
            if (!TerrainShape.Apply(centre, Radius,
                    (x, z, natural, current) =>
                    {
                        float dx = x - centre.x, dz = z - centre.z;
                        return HeightFor(Mathf.Sqrt(dx * dx + dz * dz) / Radius, natural, current, floor);
                    })) return false;
            float ground;
            // Paint goes at the terrain height after digging, falling back to the centre's own
            // height.
            float y = Heightmap.GetHeight(centre, out ground) ? ground : centre.y;
            Apply(new Vector3(centre.x, y, centre.z), RelicItems.CraterPaint);
            return true;
        }

        static void Apply(Vector3 at, GameObject tool)
        {
            if (tool != null) Object.Instantiate(tool, at, Quaternion.identity);
        }

    }
}
