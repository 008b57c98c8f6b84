using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ClanWars.Util;

namespace ClanWars.Moshpits
{
    /// <summary>
    /// Lays the stones of 'MoshpitRuins': one solid collider mesh, and worn stone meshes
    /// batched by shade when drawing is on.
    ///
    /// The collider is the set of stone boxes merged into one static mesh. Both are kept per
    /// seed and shared by every view of the same middle.
    /// </summary>
    public class MoshpitRuinsView : MonoBehaviour
    {
        // Laying tens of stones in one frame is a noticeable hitch; a few frames split by
        // this is not seen.
        private const int StonesPerFrame = 40;

        // How many laid-out middles are kept after their last visitor has left.
        private const int MaxInactiveLayouts = 32;
        /// <summary>
        /// A counter that only grows, used to find the layout left unused the longest.
        /// </summary>
        private static long _use;

        /// <summary>Laid structures, keyed by seed, so that the next trip into the same
        /// middle reuses them: the middle's layout is a pure function of the seed.</summary>
        private static readonly Dictionary<int, Built> Kept = new Dictionary<int, Built>();

        private Built _held;

        private IEnumerator Start()
        {
            // Without the cube prefab nothing is built, and no layout is held.
            if (MoshpitPrefabs.Cube == null) yield break;
            int seed = MoshpitRuins.SeedFor(transform.position);
            int layer = gameObject.layer;

            List<MoshpitRuins.Stone> stones = null;
            Built built;
            if (!Kept.TryGetValue(seed, out built))
            {
                List<MoshpitRuins.Plot> plots;
                stones = MoshpitRuins.Stones(seed, out plots);
                List<CombineInstance> combines = new List<CombineInstance>(stones.Count);
                foreach (MoshpitRuins.Stone stone in stones)
                {
                    combines.Add(MoshpitPrefabs.Block(Centre(stone), stone.yaw, Size(stone)));
                }
                // The entry is stored before any yield, so views that start later in the same
                // frame share it.
                built = Kept[seed] = new Built
                {
                    solid = MoshpitPrefabs.SolidMesh(combines, "MoshpitRuinsSolid")
                };
                float footprint = 0f;
                foreach (MoshpitRuins.Plot plot in plots) footprint += plot.Area;
                Log.Debug("Moshpit ruins: " + plots.Count + " ruins of " + stones.Count + " stones, covering "
                    + Mathf.RoundToInt(footprint / MoshpitRuins.Area * 100f) + "% of the middle.");
            }
            _held = built;
            // Counted before any yield, so 'Trim' cannot evict a layout that a view is still
            // building.
            built.users++;
            built.lastUsed = ++_use;
            MoshpitPrefabs.AddSolid(transform, layer, built.solid, "Ruins_Solid");

            if (!MoshpitPrefabs.Drawn) yield break; // the graphics trim: the cover and the solidity above remain.
            if (built.drawn == null)
            {
                // A kept layout keeps no stones, so a view drawing it for the first time lays them
                // out again; the seed gives the same stones.
                if (stones == null)
                {
                    List<MoshpitRuins.Plot> plots;
                    stones = MoshpitRuins.Stones(seed, out plots);
                }
                Dictionary<int, MoshpitPrefabs.StoneBatch> batches = new Dictionary<int, MoshpitPrefabs.StoneBatch>();
                for (int index = 0; index < stones.Count; index++)
                {
                    MoshpitRuins.Stone stone = stones[index];
                    // Batched by seeded shade so each layout keeps its colour variation.
                    MoshpitPrefabs.AddWorn(batches, 0, Centre(stone), stone.yaw, Size(stone), stone.shade,
                        StoneWear.For(seed * 31 + index + 20000));
                    if ((index + 1) % StonesPerFrame == 0) { yield return null; }
                }
                // Another view may have finished drawing during the yields; the first result is
                // kept.
                if (built.drawn == null) built.drawn = MoshpitPrefabs.Meshes(batches, "MoshpitRuins_");
            }
            MoshpitPrefabs.Show(transform, layer, built.drawn, "Ruins_");
        }

        private void OnDestroy()
        {
            if (_held == null) return;
            _held.users = Mathf.Max(0, _held.users - 1);
            // A retired layout is no longer in 'Kept', so the last view to leave destroys it.
            if (_held.retired && _held.users == 0) DestroyBuilt(_held);
            _held = null;
            // May evict other layouts, never one still in use.
            Trim();
        }

        /// <summary>
        /// Retires every kept layout (options change: colliders and meshes no longer match the placed stones).
        /// </summary>
        public static void Forget()
        {
            foreach (Built built in Kept.Values)
            {
                built.retired = true;
                // Layouts still in use are destroyed later, by the last view leaving in
                // 'OnDestroy'.
                if (built.users == 0) DestroyBuilt(built);
            }
            Kept.Clear();
            _use = 0;
        }

        private static void Trim()
        {
            // Stops when only layouts still in use are left, even if more than MaxInactiveLayouts
            // are kept.
            while (Kept.Count > MaxInactiveLayouts)
            {
                int evict = 0;
                Built victim = null;
                foreach (KeyValuePair<int, Built> pair in Kept)
                {
                    if (pair.Value.users > 0 || pair.Value.retired) continue;
                    if (victim == null || pair.Value.lastUsed < victim.lastUsed)
                    {
                        evict = pair.Key;
                        victim = pair.Value;
                    }
                }
                if (victim == null) return; // everyone still visits.
                Kept.Remove(evict);
                victim.retired = true;
                DestroyBuilt(victim);
            }
        }

        private static void DestroyBuilt(Built built)
        {
            if (built == null) return;
            if (built.solid != null) Object.Destroy(built.solid);
            built.solid = null;
            if (built.drawn != null)
            {
                foreach (KeyValuePair<Mesh, int> drawn in built.drawn)
                {
                    // Meshes can already be gone when the scene unloads, hence the null check.
                    if (drawn.Key != null) Object.Destroy(drawn.Key);
                }
                built.drawn.Clear();
                built.drawn = null;
            }
        }

        private sealed class Built
        {
            public Mesh solid;
            public List<KeyValuePair<Mesh, int>> drawn;
            public int users;
            public long lastUsed;
            public bool retired;
        }

        private static Vector3 Centre(MoshpitRuins.Stone s) { return new Vector3(s.x, s.y, s.z); }
        private static Vector3 Size(MoshpitRuins.Stone s) { return new Vector3(s.w, s.h, s.d); }
    }
}
