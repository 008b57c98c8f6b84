using System;
using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>Where unclaimed land is near a point, out to three kilometres:
    /// ground a ward could stand on, far enough from other clans' wards and
    /// outposts and from spots already offered, and not built over.</summary>
    public static class OpenLand
    {
        /// <summary>How far the search reaches.</summary>
        public const float Reach = 3000f;
        /// <summary>
        /// Checked against the distance from the world origin, so the bound is a circle, not a
        /// square.
        /// </summary>
        private const int Edge = 9800;            // past this is the world's edge
        private const float Step = 100f;          // distance between rings
        private const float Spacing = 60f;        // distance between points on a ring
        private const float MinApart = 300f;      // between any two offered spots
        private const float Blur = 250f;          // most random extra distance from other clans

        /// <summary>
        /// Ground is sampled 8 m out on each axis to test how flat the spot is.
        /// </summary>
        private static readonly Vector2[] Around =
        {
            new Vector2(8f, 0f), new Vector2(-8f, 0f), new Vector2(0f, 8f), new Vector2(0f, -8f),
        };

        /// <summary>What every point of one search is tested against.</summary>
        private sealed class Look
        {
            public ClanDatabase db;
            public string clanId;
            public WorldGenerator wg;
            public Func<float, float, bool> builtOver;
            public float apart;
            public float extra;
        }

        /// <summary>Up to `count` spots, nearest first, on land a ward has not
        /// claimed and could stand on. `builtOver` rules out anywhere a
        /// structure already occupies. The point itself is tried first, then
        /// rings every 100 metres out to <see cref="Reach"/>, starting at a
        /// random bearing.</summary>
        public static List<Vector3> Find(ClanDatabase db, string clanId, Vector3 from,
            int count, Func<float, float, bool> builtOver)
        {
            var found = new List<Vector3>();
            WorldGenerator wg = WorldGenerator.instance;
            if (db == null || wg == null || count <= 0) return found;
            // No ground can be read until locations are placed; before then
            // there is simply nothing to offer.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) return found;

            var look = new Look
            {
                db = db, clanId = clanId, wg = wg, builtOver = builtOver,
                apart = Mathf.Max(MinApart, ModConfig.FriendlyWardMinimumDistance.Value),
                extra = UnityEngine.Random.Range(0f, Blur),
            };

            Consider(found, look, from.x, from.z);
            // A random starting bearing means repeated searches do not always favour the same
            // direction.
            float start = UnityEngine.Random.value * Mathf.PI * 2f;
            for (float ring = Step; ring <= Reach && found.Count < count; ring += Step)
            {
                // About one point every 60 m of ring length, held between 8 and 128: ring 100
                // gives 11 points, and from ring 1300 on (about 136) every ring gets 128.
                int points = Mathf.Clamp(Mathf.CeilToInt(2f * Mathf.PI * ring / Spacing), 8, 128);
                for (int n = 0; n < points && found.Count < count; n++)
                {
                    float angle = start + n * 2f * Mathf.PI / points;
                    Consider(found, look, from.x + Mathf.Cos(angle) * ring,
                        from.z + Mathf.Sin(angle) * ring);
                }
            }
            return found;
        }

        /// <summary>Add a point to the spots found if it passes every test.</summary>
        private static void Consider(List<Vector3> found, Look look, float x, float z)
        {
            // The cheapest tests run first; the terrain reads and the builtOver callback run only
            // for points that pass them.
            if (TooCloseToFound(found, look.apart, x, z)) return;
            if (!WardClaims.SpacingOk(look.db, look.clanId, x, z, out _)) return;
            if (NearOthers(look, x, z)) return;
            if (!Settleable(look.wg, x, z, out float y)) return;
            if (look.builtOver != null && look.builtOver(x, z)) return;
            found.Add(new Vector3(x, y, z));
        }

        /// <summary>Whether another clan's ward or outpost is too close.</summary>
        private static bool NearOthers(Look look, float x, float z)
        {
            float wardMin = Mathf.Max(0f, ModConfig.OtherClanWardMinimumDistance.Value) + look.extra;
            foreach (WardClaim claim in look.db.Store.claims)
            {
                if (claim.clanId == look.clanId) continue;
                float dx = claim.x - x, dz = claim.z - z;
                if (dx * dx + dz * dz < wardMin * wardMin) return true;
            }

            float outpostMin = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromEnemyWard.Value) + look.extra;
            foreach (Outpost outpost in look.db.Store.outposts)
            {
                if (outpost.clanId == look.clanId) continue;
                float dx = outpost.x - x, dz = outpost.z - z;
                if (dx * dx + dz * dz < outpostMin * outpostMin) return true;
            }
            return false;
        }

        private static bool TooCloseToFound(List<Vector3> found, float apart, float x, float z)
        {
            foreach (Vector3 spot in found)
            {
                if ((spot.x - x) * (spot.x - x) + (spot.z - z) * (spot.z - z) < apart * apart) return true;
            }
            return false;
        }

        /// <summary>Dry, fairly flat land inside the world, not ocean and not
        /// lava; `y` is the ground height there.</summary>
        private static bool Settleable(WorldGenerator wg, float x, float z, out float y)
        {
            y = 0f;
            if (new Vector2(x, z).magnitude > Edge) return false;
            Heightmap.Biome biome = wg.GetBiome(x, z, 0.02f, false);
            if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None) return false;

            // 30 is used as the water level only when no zone system is loaded.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            y = wg.GetHeight(x, z, out Color mask);
            // Ground must stand at least one metre above water level.
            if (y < water + 1f) return false;
            // In the AshLands, a mask alpha above 0.35 rules the point out.
            if (biome == Heightmap.Biome.AshLands && mask.a > 0.35f) return false;

            foreach (Vector2 around in Around)
            {
                // Any sample more than 3 m above or below the centre makes the spot too steep.
                if (Mathf.Abs(wg.GetHeight(x + around.x, z + around.y) - y) > 3f) return false;
            }
            return true;
        }

        private static readonly string[] Directions =
        {
            "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east",
        };

        /// <summary>A message telling a player how far and which way the
        /// nearest open land lies.</summary>
        public static string Way(Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x, dz = to.z - from.z;
            // The distance is rounded to the nearest 10 m, so a spot 4 m away counts as where the
            // player already stands.
            int metres = Mathf.RoundToInt(new Vector2(dx, dz).magnitude / 10f) * 10;
            if (metres == 0) return "<color=#7CFC00>You are standing on open land.</color>";
            // The angle is measured from +x towards +z and rounded to the nearest 45 degrees,
            // which gives an octant from -4 to 4.
            int octant = Mathf.RoundToInt(Mathf.Atan2(dz, dx) / (Mathf.PI / 4f));
            return "<color=#7CFC00>Nearest open land: " + metres + " m "
                + Directions[(octant % 8 + 8) % 8] + ".</color>";
        }
    }
}
