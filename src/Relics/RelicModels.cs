/*
 * Builds the 3D models that show relic and trinket items and fits them to a character. DressFrom
 * prepares an item prefab: it hides the prefab's own renderers, lays a 2.6x pendant and cord flat
 * with a box collider for the dropped item, and stores an inactive necklace under the attach
 * child. OnTrinket later finds that necklace among a visual's trinket instances, or mounts a copy
 * of it on a bone, then calls Fit. Fit moves it to the chest and either hangs the pendant on the
 * armor's own strand (HangOnChain, which bakes, measures and cuts strand meshes) or stretches the
 * cord to the body sizes that Measure reads from the meshes. Kept mesh copies are handed to the
 * NecklaceFit component through Own when one is present; unused bakes are destroyed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ClanWars.Relics
{
    /// <summary>
    /// How a relic shows on a body and on the ground.
    ///   Worn: the pendant hangs at the bearer's neck, from the armor's own chain where there
    ///     is one, else from a cord sized to the neck and chest.
    ///   Dropped: the item shows the pendant lying flat, with a collider around it.
    /// </summary>
    public static class RelicModels
    {
        /// <summary>
        /// Root name given by NecklaceFrom. OnTrinket looks for a direct child of each trinket
        /// instance with exactly this name, so the two must stay in step.
        /// </summary>
        public const string NecklaceName = "CW_Necklace";

        /// <summary>Inside the item prefab the worn necklace waits, inactive, under a child with this name.</summary>
        public const string AttachChild = "attach_Neck";

        /// <summary>Laid down, the piece is drawn at 2.6x; the collider is measured after the scale, so it follows.</summary>
        public const float DropScale = 2.6f;

        /// <summary>Shared cord that ties the pendant around the neck.</summary>
        public const string CordPath = "relics/necklace_cord.obj";

        /// <summary>
        /// Each relic key has its own folder; for example, key "amber" gives
        /// "relics/amber/pendant.obj".
        /// </summary>
        public static string PendantPath(string key)
        {
            return "relics/" + key + "/pendant.obj";
        }

        /// <summary>
        /// Charms live flat in one folder, one model per key, with no cord of their own.
        /// </summary>
        public static string CharmPath(string key)
        {
            return "trinkets/" + key + ".obj";
        }

        public static GameObject Pendant(string key, Transform parent, int layer)
        {
            return PendantFrom(PendantPath(key), key, parent, layer);
        }

        /// <summary>
        /// The "Pendant_" prefix on the object's name is what Fit and HangOnChain search for among
        /// the necklace's children, so the prefix must be kept.
        /// </summary>
        static GameObject PendantFrom(string path, string key, Transform parent, int layer)
        {
            return ClanArt.Build(path, "Pendant_" + key, parent, layer);
        }

        /// <summary>Pendant and cord together, as worn at the neck.</summary>
        public static GameObject Necklace(string key, Transform parent, int layer)
        {
            // Relic entry point; charms reach NecklaceFrom only through DressFrom with their own
            // path.
            return NecklaceFrom(PendantPath(key), key, parent, layer);
        }

        static GameObject NecklaceFrom(string path, string key, Transform parent, int layer)
        {
            GameObject root = new GameObject(NecklaceName);
            root.layer = layer;
            // Passing false keeps the root's local pose at zero under the parent instead of
            // keeping its world position.
            root.transform.SetParent(parent, false);

            // The cord is built first and may be missing; only a missing pendant makes the whole
            // necklace fail.
            GameObject cord = ClanArt.Build(CordPath, "Cord", root.transform, layer);
            GameObject pendant = PendantFrom(path, key, root.transform, layer);
            if (pendant == null)
            {
                // The half-built root, cord included, is removed at once so callers that get null
                // see no leftover child in the hierarchy.
                Object.DestroyImmediate(root);
                return null;
            }

            // Default pose before any fitting: CordFront (0, -0.077, 0.09) plus (0, -0.002, 0.004)
            // puts the pendant at (0, -0.079, 0.094), just below and in front of the cord's front
            // end. It is tipped 8 degrees and scaled by 1.25. Fit later moves it along z to the
            // measured chest.
            pendant.transform.localPosition = CordFront + new Vector3(0f, -0.002f, 0.004f);
            pendant.transform.localRotation = Quaternion.Euler(8f, 0f, 0f);
            pendant.transform.localScale = Vector3.one * WornPendantScale;

            if (cord == null) Log.Warn("Relic necklace for " + key + " has no cord model; the pendant is shown alone.");

            return root;
        }

        /// <summary>
        /// Dresses the item as a relic: worn at the neck, and shown lying on the dropped item.
        /// </summary>
        public static bool Dress(GameObject item, RelicDef def)
        {
            // If dressing fails, the item gets no RelicDrop and the caller sees false.
            if (!DressFrom(item, PendantPath(def.Key), def.Key)) return false;
            item.AddComponent<RelicDrop>();
            return true;
        }

        /// <summary>Trinkets that are not relics: dressed the same way, without the relic's drop behaviour.</summary>
        public static bool DressCharm(GameObject item, string key)
        {
            // Same dressing as a relic, but it reads from the trinket path and adds no RelicDrop
            // component.
            return DressFrom(item, CharmPath(key), key);
        }

        static bool DressFrom(GameObject item, string path, string key)
        {
            string[] parts;
            // Checks that the model loads before any child is created, so a missing model leaves
            // the item untouched and returns false.
            if (ClanArt.Model(path, out parts) == null) return false;

            GameObject lying = new GameObject("RelicLying");
            lying.layer = item.layer;
            lying.transform.SetParent(item.transform, false);
            // Everything under this holder inherits the 2.6x scale, including the offsets set
            // below in its local space.
            lying.transform.localScale = Vector3.one * DropScale;

            GameObject pendant = PendantFrom(path, key, lying.transform, item.layer);
            if (pendant == null) { Object.DestroyImmediate(lying); return false; }
            // The pendant is turned 90 degrees about x to lie flat and is lifted by Clearance. In
            // holder space that is 0.012, which becomes 0.0312 in item space after the 2.6x scale.
            pendant.transform.localPosition = new Vector3(0f, Clearance, 0.1f);
            pendant.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

            // On the ground a missing cord is simply left out, with no warning.
            GameObject cord = ClanArt.Build(CordPath, "Cord", lying.transform, item.layer);
            if (cord != null) cord.transform.localPosition = new Vector3(0f, 0.04f, -0.02f);

            // Includes inactive children. Renderers are skipped and kept visible when they are
            // particle renderers, when they sit under an attach-named child (the wearable part),
            // or when they belong to the new lying models. Every other renderer is hidden.
            foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || Wearable(r.transform, item.transform) ||
                    r.transform.IsChildOf(lying.transform)) continue;
                r.enabled = false;
            }

            /// <summary>The prefab's own colliders are replaced by a box around the lying piece.</summary>
            foreach (Collider c in item.GetComponents<Collider>()) Object.DestroyImmediate(c);

            // The box is measured from the lying models in item space after DropScale has been
            // applied. When no bounds are found, the root keeps no collider, because its own
            // colliders were destroyed just above.
            if (RelicLooks.LocalBounds(lying.transform, item.transform, out Bounds body))
            {
                BoxCollider box = item.AddComponent<BoxCollider>();
                box.center = body.center;
                // Minimum sizes stop a very flat piece from getting a sliver collider; for
                // example, a pendant 0.02 high still gets a box 0.06 high.
                box.size = new Vector3(Mathf.Max(0.1f, body.size.x), Mathf.Max(0.06f, body.size.y), Mathf.Max(0.1f, body.size.z));
            }

            // The attach child holds the worn necklace and is switched off afterwards so it never
            // shows on the dropped item. OnTrinket copies this child from the prefab by name. The
            // result of NecklaceFrom is not checked, so an empty attach child still counts as
            // dressed.
            GameObject attach = new GameObject(AttachChild);
            attach.layer = item.layer;
            attach.transform.SetParent(item.transform, false);
            NecklaceFrom(path, key, attach.transform, item.layer);
            attach.SetActive(false);

            return true;
        }

        /// <summary>Renderers that belong to the wearable part, which sits under a child whose name starts with attach.</summary>
        static bool Wearable(Transform t, Transform item)
        {
            // Walks from the renderer up to, but not including, the item root. The renderer's own
            // object counts, and the match is case-insensitive.
            for (; t != null && t != item; t = t.parent)
            {
                if (t.name.StartsWith("attach", System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Called when trinket models are put on an equipment visual; finds or mounts the
        /// relic necklace and fits it to the body.
        /// </summary>
        public static void OnTrinket(VisEquipment vis, int hash, List<GameObject> instances, GameObject visual)
        {
            // Only prefabs that RelicItems or StoreItems recognise by hash are handled; every
            // other trinket is left as the caller built it.
            if (vis == null || instances == null || (!RelicItems.IsRelicPrefab(hash) && !StoreItems.IsTrinketPrefab(hash))) return;

            if (vis.GetComponent<Ragdoll>() != null)
            {
                /// <summary>A ragdoll wears no necklace.</summary>
                foreach (GameObject go in instances) if (go != null) Object.Destroy(go);
                // The instances are destroyed at the end of the frame, and the list is emptied now
                // so the caller keeps no references to them.
                instances.Clear();
                return;
            }

            // Transform.Find with a plain name searches only direct children, so the necklace must
            // sit directly under an instance root, as it does under the attach child built by
            // DressFrom.
            Transform necklace = null;
            foreach (GameObject go in instances)
            {
                Transform child = go != null ? go.transform.Find(NecklaceName) : null;
                if (child != null) { necklace = child; break; }
            }

            /// <summary>
            /// No necklace among the instances: mount a copy of the prefab's own on the first
            /// bone the body has, from the neck down.
            /// </summary>
            if (necklace == null && visual != null && ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
                Transform template = prefab != null ? prefab.transform.Find(AttachChild) : null;
                // The names are tried in this order and the first one found anywhere in the visual
                // wins. A body with no neck bone falls back to the spine bones and then the hips.
                Transform bone = FindBone(visual.transform, "Neck", "Spine2", "Spine1", "Spine", "Hips");
                // Without a template or a bone, the method returns quietly and no necklace is
                // shown.
                if (template == null || bone == null) return;

                // The copy keeps the template's local pose under the bone. It must be activated
                // because the template was stored inactive, and adding it to the instances list
                // lets the caller's own cleanup remove it with the other trinket objects.
                GameObject copy = Object.Instantiate(template.gameObject, bone, false);
                copy.SetActive(true);
                instances.Add(copy);
                necklace = copy.transform.Find(NecklaceName);
            }

            // The NecklaceFit on the necklace is reused when present, and its Vis is refreshed on
            // every call before Fit runs.
            if (necklace == null) return;
            (necklace.GetComponent<NecklaceFit>() ?? necklace.gameObject.AddComponent<NecklaceFit>()).Vis = vis;
            Fit(vis, necklace);
        }

        /// <summary>
        /// Places the necklace at the joint it was mounted on: on the armor's own chain where
        /// there is one, else on a cord sized to the measured neck and chest.
        /// </summary>
        public static void Fit(VisEquipment vis, Transform necklace)
        {
            // Assumes the layout necklace, then attach child, then mounted bone. If vis or the
            // joint is missing, nothing is moved.
            Transform attach = necklace.parent;
            Transform joint = attach != null ? attach.parent : null;
            if (vis == null || joint == null) return;

            /// <summary>A necklace mounted on a neck bone is moved to the bone above it in the hierarchy, the chest.</summary>
            Transform chest = joint.parent != null && joint.name.IndexOf("Neck", System.StringComparison.OrdinalIgnoreCase) >= 0 ? joint.parent : joint;
            // For example, a joint named "Neck" under "Spine2" gives Spine2 as the chest, while a
            // joint named "Spine1" is used as the chest itself. On later calls the attach child
            // already sits on the chest, so the joint and the chest are the same.
            if (attach.parent != chest) attach.SetParent(chest, false);

            // Resetting the attach pose makes the chest's frame the necklace's reference,
            // whichever path below is taken.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;

            /// <summary>Once hung on the chain it stays there.</summary>
            NecklaceFit attached = necklace.GetComponent<NecklaceFit>();
            // Later calls on a necklace already hung on the chain only redo the attach reset
            // above. The chain meshes are not cut a second time.
            if (attached != null && attached.OnChain) return;

            // The chain is tried first; when it succeeds, the cord measuring and stretching below
            // are skipped.
            if (HangOnChain(vis, necklace, attached)) return;

            Transform root = vis.transform;
            // The origin is the joint's position, which is the neck bone when the necklace was
            // mounted there, even after re-parenting to the chest. The facing follows the body
            // root, so measurements are taken in the body's own forward and up.
            Vector3 origin = joint.position;
            Quaternion facing = Quaternion.LookRotation(root.forward, root.up);
            Measure(vis, origin, facing, out float width, out float back, out float front);

            necklace.position = origin;
            necklace.rotation = facing;

            /// <summary>Undo the chest's scale so the necklace keeps its own size.</summary>
            Vector3 chestScale = chest.lossyScale;
            // For example, a chest lossy scale of 0.01 gives a local scale of 100 and a world
            // scale of 1. The 1e-4 floor keeps a zero scale from dividing by zero.
            necklace.localScale = new Vector3(
                1f / Mathf.Max(1e-4f, chestScale.x), 1f / Mathf.Max(1e-4f, chestScale.y), 1f / Mathf.Max(1e-4f, chestScale.z));

            // With the fallback measurements, the front is 0.13 + 0.012 = 0.142 and the back is
            // -0.06 - 0.012 = -0.072, giving the cord a span of 0.214 along the body's forward
            // axis.
            float from = front + Clearance;
            float to = back - Clearance;

            /// <summary>
            /// The cord is stretched from the back of the neck to the front of the chest,
            /// and widened to the neck.
            /// </summary>
            Transform cord = necklace.Find("Cord");
            MeshFilter filter = cord != null ? cord.GetComponentInChildren<MeshFilter>() : null;
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds b = filter.sharedMesh.bounds;
                float length = Mathf.Max(0.01f, b.max.z - b.min.z);
                // The stretch is the wanted span over the mesh's own depth; for example, 0.214 /
                // 0.2 gives a reach of 1.07. It is clamped to 0.6 to 3 so odd measurements cannot
                // collapse or overstretch the cord.
                float reach = Mathf.Clamp((from - to) / length, 0.6f, 3f);

                // The side scale pads the neck half width by Clearance and divides by the mesh's
                // half width. For example, (0.07 + 0.012) / 0.06 gives about 1.37, which lies
                // inside the 1 to 1.8 clamp. The height is left at 1.
                cord.localScale = new Vector3(Mathf.Clamp((width + Clearance) / Mathf.Max(0.01f, b.extents.x), 1f, 1.8f), 1f, reach);
                // The offset puts the mesh's rear edge, min.z scaled by reach, exactly at the back
                // end: position + min.z * reach = to.
                cord.localPosition = new Vector3(0f, 0f, to - b.min.z * reach);
            }

            /// <summary>The pendant hangs at the front end of the cord.</summary>
            foreach (Transform child in necklace)
            {
                // The pendant sits 4 mm in front of the cord's front end, at the default height of
                // -0.079.
                if (child.name.StartsWith("Pendant_", System.StringComparison.Ordinal))
                    child.localPosition = new Vector3(0f, CordFront.y - 0.002f, from + 0.004f);
            }

            // Report does nothing unless verbose logging is on.
            Report(vis, joint, chest, necklace, width, back, front);
        }

        /// <summary>
        /// Added to the end of the cord to find where the top of the pendant sits.
        /// </summary>
        public static readonly Vector3 LoopOnCord = new Vector3(0f, -0.003f, 0.003f);

        /// <summary>
        /// Private VisEquipment field read through Harmony. If the field is not found, this is null
        /// and HangOnChain gives up, so Fit falls back to the cord.
        /// </summary>
        static readonly FieldInfo TrinketPartsF = AccessTools.Field(typeof(VisEquipment), "m_trinketItemInstances");

        /// <summary>
        /// Facing of the worn pendant: the body's forward, tipped back by the tilt in degrees.
        /// </summary>
        public static Quaternion HangingFacing(Transform root, float tilt)
        {
            // A tilt of 0 gives the body's plain facing. The extra rotation is applied about the
            // pendant's own x axis after the look rotation.
            return Quaternion.LookRotation(root.forward, root.up) * Quaternion.Euler(-tilt, 0f, 0f);
        }

        /// <summary>
        /// The average of the given vertices that lie within 1 cm of the lowest of them:
        /// the end the pendant hangs from.
        /// </summary>
        public static bool CordEnd(System.Func<int, Vector3> at, int[] verts, out Vector3 end)
        {
            end = Vector3.zero;
            // The end stays at zero on failure. Because the lowest vertex always passes its own
            // test, false only comes from null or empty input.
            if (verts == null || verts.Length == 0) return false;

            float lowest = float.MaxValue;
            // Two passes over the vertices: the first finds the lowest height and the second
            // averages everything within 1 cm of it. For example, heights 0.10, 0.105 and 0.13
            // average only the first two.
            foreach (int v in verts) lowest = Mathf.Min(lowest, at(v).y);

            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (int v in verts)
            {
                Vector3 p = at(v);
                if (p.y > lowest + 0.01f) continue;
                sum += p;
                count++;
            }
            end = sum / Mathf.Max(1, count);
            return count > 0;
        }

        /// <summary>
        /// Bakes the skinned mesh and places it in body space three ways, keeping the reading
        /// whose height comes closest to the 0.2 m the chain was authored at.
        /// </summary>
        static ChainPart Bake(SkinnedMeshRenderer smr, Transform root)
        {
            // Both bakes are always made. The bake with useScale false leaves out the renderer's
            // scale, and the bake with true includes it.
            Mesh unscaledBake = new Mesh(), scaledBake = new Mesh();
            smr.BakeMesh(unscaledBake, false);
            smr.BakeMesh(scaledBake, true);

            Vector3 pos = smr.transform.position;
            Quaternion turn = smr.transform.rotation;
            Vector3 scale = smr.transform.lossyScale;

            Vector3[] authored = unscaledBake.vertices, baked = scaledBake.vertices;
            // The three readings are: the unscaled bake placed by position and rotation, the
            // unscaled bake with the lossy scale applied by hand, and the scaled bake placed by
            // position and rotation. All are moved into the body root's space.
            Vector3[][] placed =
            {
                Place(authored, p => pos + turn * p, root),
                Place(authored, p => pos + turn * Vector3.Scale(scale, p), root),
                Place(baked, p => pos + turn * p, root),
            };

            int best = 0;
            float far = float.MaxValue;
            var heights = new float[placed.Length];
            for (int i = 0; i < placed.Length; i++)
            {
                heights[i] = Span(placed[i]);
                // The score is the absolute log ratio to 0.2 m, so being twice and being half as
                // tall score the same. For example, heights 0.002, 0.2 and 0.02 score about 4.6, 0
                // and 2.3, and the second reading is kept.
                float off = Mathf.Abs(Mathf.Log(Mathf.Max(1e-5f, heights[i]) / 0.2f));
                if (off < far) { far = off; best = i; }
            }

            Log.Debug(LocalizationRuntime.Diagnostic("diagnostic.relic.chain_report", new Dictionary<string, string>
            {
                ["chain"] = smr.name, ["vertices"] = authored.Length.ToString(), ["parts"] = smr.sharedMesh.subMeshCount.ToString(),
                ["readable"] = smr.sharedMesh.isReadable.ToString(), ["scale"] = scale.x.ToString("0.###"),
                ["first"] = Metres(heights[0]), ["second"] = Metres(heights[1]), ["third"] = Metres(heights[2]),
                ["reading"] = (best + 1).ToString(),
            }));

            // Only the third reading needs the scaled bake; the other readings keep the unscaled
            // one. The bake not chosen is destroyed, and the one kept passes to the ChainPart for
            // the caller to destroy or hand on.
            Mesh kept = best == 2 ? scaledBake : unscaledBake;
            Object.Destroy(best == 2 ? unscaledBake : scaledBake);

            // CopyScale carries the lossy scale only for the second reading, whose vertices were
            // scaled by hand. Flip marks a scaled bake whose scale has a negative product, which
            // mirrors the mesh.
            return new ChainPart
            {
                Renderer = smr, Mesh = smr.sharedMesh, Baked = kept,
                Pos = pos, Turn = turn,
                CopyScale = best == 1 ? scale : Vector3.one,
                UseScale = best == 2, Flip = best == 2 && scale.x * scale.y * scale.z < 0f,
                At = placed[best],
            };
        }

        /// <summary>
        /// Indices are kept, so result[i] is the body-space position of mesh vertex i and triangle
        /// indices still apply.
        /// </summary>
        static Vector3[] Place(Vector3[] local, System.Func<Vector3, Vector3> toWorld, Transform root)
        {
            var result = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) result[i] = root.InverseTransformPoint(toWorld(local[i]));
            return result;
        }

        /// <summary>
        /// Returns the vertical extent, or 0 for an empty array.
        /// </summary>
        static float Span(Vector3[] at)
        {
            if (at.Length == 0) return 0f;
            float bottom = at[0].y, top = at[0].y;
            foreach (Vector3 p in at) { bottom = Mathf.Min(bottom, p.y); top = Mathf.Max(top, p.y); }
            return top - bottom;
        }

        /// <summary>The vertices joined to the start vertex through shared triangles or coinciding positions.</summary>
        static HashSet<int> PieceOf(Mesh mesh, Vector3[] at, int start)
        {
            // Rounds each coordinate to millimetres and keeps 21 bits of it, so three coordinates
            // pack into one 63-bit key. Vertices split at seams but standing in the same place
            // then share a key and count as connected.
            long Q(float r) { return Mathf.RoundToInt(r * 1000f) & 0x1FFFFF; }

            var parent = new int[at.Length];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Union-find with path halving. Join links the root of a to the root of b.
            int Find(int n) { while (parent[n] != n) n = parent[n] = parent[parent[n]]; return n; }
            void Join(int a, int b) { parent[Find(a)] = Find(b); }

            var touching = new Dictionary<long, int>();
            for (int i = 0; i < at.Length; i++)
            {
                long key = (Q(at[i].x) << 42) | (Q(at[i].y) << 21) | Q(at[i].z);
                // The first vertex seen at a position is stored, and each later vertex at that
                // position is joined to it.
                if (touching.TryGetValue(key, out int seen)) Join(i, seen);
                else touching[key] = i;
            }

            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // Triangle indices must match the order of the at array, which is why the caller
                // passes the mesh that at was read from.
                int[] t = mesh.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Join(t[i], t[i + 1]);
                    Join(t[i + 1], t[i + 2]);
                }
            }

            // The finds are done last so every vertex is compared against the final root of the
            // start vertex.
            int root = Find(start);
            var piece = new HashSet<int>();
            for (int i = 0; i < at.Length; i++) if (Find(i) == root) piece.Add(i);
            return piece;
        }

        /// <summary>
        /// Hangs the pendant off the equipment's own strand so the two read as one thing.
        /// </summary>
        static bool HangOnChain(VisEquipment vis, Transform necklace, NecklaceFit fit)
        {
            // Returns false when the private field cannot be read, so Fit falls back to the cord.
            var parts = TrinketPartsF?.GetValue(vis) as List<GameObject>;
            if (parts == null) return false;

            Transform root = vis.transform;
            var chain = new List<ChainPart>();
            try
            {
                foreach (GameObject group in parts)
                {
                    // The group that holds the necklace is skipped so its own cord and pendant are
                    // not read as part of the chain.
                    if (group == null || necklace.IsChildOf(group.transform)) continue;

                    foreach (SkinnedMeshRenderer smr in group.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // Skinned parts are baked so their posed shape is measured rather than the
                        // bind pose.
                        if (smr.sharedMesh != null) chain.Add(Bake(smr, root));
                    }

                    /// <summary>Plain meshes are read where they stand.</summary>
                    foreach (MeshFilter mf in group.GetComponentsInChildren<MeshFilter>(true))
                    {
                        MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                        // Plain parts must be readable because their vertex array is read
                        // directly.
                        if (mr == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;

                        Vector3[] at = mf.sharedMesh.vertices;
                        for (int i = 0; i < at.Length; i++)
                            at[i] = root.InverseTransformPoint(mf.transform.TransformPoint(at[i]));

                        // A plain part has no bake; its Baked stays null and its vertices are
                        // taken from the shared mesh.
                        chain.Add(new ChainPart { Renderer = mr, Mesh = mf.sharedMesh, At = at });
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug("Could not read the trinket's chain: " + ex.Message);
                // On any failure, the bakes made so far are freed before giving up.
                foreach (ChainPart part in chain) Object.Destroy(part.Baked);
                return false;
            }
            if (chain.Count == 0) return false;

            /// <summary>The lowest vertex of all strands marks where the pendant hangs.</summary>
            Vector3 low = Vector3.zero;
            ChainPart lowPart = null;
            int lowVertex = -1;
            bool haveLow = false;
            foreach (ChainPart part in chain)
            {
                for (int i = 0; i < part.At.Length; i++)
                {
                    // The comparison is strict, so on equal heights the first vertex found is
                    // kept.
                    if (haveLow && part.At[i].y >= low.y) continue;
                    low = part.At[i];
                    lowPart = part;
                    lowVertex = i;
                    haveLow = true;
                }
            }
            // This happens only when every part has no vertices.
            if (!haveLow) { foreach (ChainPart part in chain) Object.Destroy(part.Baked); return false; }

            // Connectivity is taken from the bake for skinned parts and from the shared mesh for
            // plain ones, matching the mesh that At was read from.
            var piece = PieceOf(lowPart.Baked ?? lowPart.Mesh, lowPart.At, lowVertex);

            /// <summary>
            /// When the lowest vertex is joined to most of its mesh, the pendant is part of the
            /// chain itself and is told apart by distance from that vertex instead.
            /// </summary>
            bool oneMesh = piece.Count > lowPart.At.Length * 0.6f;

            // In the first mode, only the lowest part's piece connected to the low vertex counts
            // as pendant. In the second mode, a vertex on any part counts when it is under 7 cm
            // above the low point and within 6 cm of it sideways. For example, a piece of 300 of
            // 1000 vertices (0.3) uses the first mode.
            bool InPendant(ChainPart of, int v)
            {
                if (!oneMesh) return of == lowPart && piece.Contains(v);
                return of.At[v].y < low.y + ChainPendantReach && Mathf.Abs(of.At[v].x - low.x) < 0.06f;
            }

            // Box around the pendant's vertices, seeded with the low point. The anchor is its top
            // centre.
            float top = low.y, zHigh = low.z, zLow = low.z, xLow = low.x, xHigh = low.x;
            var span = new List<Vector3>();
            foreach (ChainPart part in chain)
            {
                for (int i = 0; i < part.At.Length; i++)
                {
                    if (!InPendant(part, i)) continue;
                    Vector3 p = part.At[i];
                    span.Add(p);
                    top = Mathf.Max(top, p.y);
                    zHigh = Mathf.Max(zHigh, p.z);
                    zLow = Mathf.Min(zLow, p.z);
                    xLow = Mathf.Min(xLow, p.x);
                    xHigh = Mathf.Max(xHigh, p.x);
                }
            }

            Vector3 anchor = new Vector3((xLow + xHigh) * 0.5f, top, (zHigh + zLow) * 0.5f);

            // Largest distance between any two pendant vertices. Squared distances are compared
            // across all pairs and one square root is taken at the end, with a floor of 1 cm.
            float width = 0f;
            for (int i = 0; i < span.Count; i++)
            {
                for (int j = i + 1; j < span.Count; j++)
                {
                    float gap = (span[i] - span[j]).sqrMagnitude;
                    width = Mathf.Max(width, gap);
                }
            }
            width = Mathf.Max(0.01f, Mathf.Sqrt(width));

            // The necklace's own cord is hidden, and its first material is kept so the strands can
            // be repainted to match.
            Transform cord = necklace.Find("Cord");
            Material strandMaterial = null;
            if (cord != null)
            {
                foreach (Renderer r in cord.GetComponentsInChildren<Renderer>(true))
                {
                    if (strandMaterial == null) strandMaterial = r.sharedMaterial;
                    r.enabled = false;
                }
            }

            bool cut = false;
            int removed = 0;
            var lowKept = new HashSet<int>();
            foreach (ChainPart part in chain)
            {
                // Readable meshes are copied and the copy is cut, leaving the shared asset
                // unchanged. Unreadable ones are cut in their bake.
                bool keepMesh = part.Mesh.isReadable;
                Mesh mesh = keepMesh ? Object.Instantiate(part.Mesh) : part.Baked;
                bool twist = !keepMesh && part.Flip;

                /// <summary>
                /// A triangle is cut only where all three of its vertices belong to the pendant.
                /// </summary>
                bool wasCut = false;
                List<int[]> keep = new List<int[]>();
                if (mesh != null)
                {
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        int[] t = mesh.GetTriangles(sub);
                        var kept = new List<int>(t.Length);
                        for (int i = 0; i + 2 < t.Length; i += 3)
                        {
                            if (InPendant(part, t[i]) && InPendant(part, t[i + 1]) && InPendant(part, t[i + 2]))
                            { wasCut = true; removed++; continue; }
                            kept.Add(t[i]);
                            // When twist is set, the second and third indices of each kept
                            // triangle are swapped, which reverses its winding.
                            kept.Add(twist ? t[i + 2] : t[i + 1]);
                            kept.Add(twist ? t[i + 1] : t[i + 2]);
                        }
                        // The kept arrays are stored for Follow, and lowKept gathers every vertex
                        // of the lowest part still used by a kept triangle.
                        mesh.SetTriangles(kept, sub);
                        keep.Add(kept.ToArray());
                        if (part == lowPart) lowKept.UnionWith(kept);
                    }
                }

                Renderer renderer = part.Renderer;
                // An uncut part keeps its original mesh. The copy of a readable mesh is destroyed
                // here, and an unreadable part's bake is destroyed further down.
                if (!wasCut || mesh == null)
                {
                    if (keepMesh) Object.Destroy(mesh);
                }
                else if (keepMesh)
                {
                    // Readable case: the cut copy replaces the mesh on the original renderer
                    // itself.
                    if (part.Renderer is SkinnedMeshRenderer sk) sk.sharedMesh = mesh; else part.Renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
                    fit?.Own(mesh);
                    cut = true;
                }
                else
                {
                    /// <summary>
                    /// The mesh cannot be read, so the cut bake is drawn on a copy placed where the
                    /// part stands, and the original is hidden.
                    /// </summary>
                    mesh.RecalculateBounds();

                    // The copy goes under the necklace at the part's recorded world pose. Its
                    // scale is divided by the necklace's lossy scale so its world scale equals
                    // CopyScale; for example, a necklace lossy scale of 0.5 gives a local scale of
                    // 2.
                    GameObject copy = new GameObject("Chain", typeof(MeshFilter), typeof(MeshRenderer));
                    copy.layer = necklace.gameObject.layer;
                    copy.transform.SetParent(necklace, false);
                    copy.transform.SetPositionAndRotation(part.Pos, part.Turn);
                    Vector3 necklaceScale = necklace.lossyScale;
                    Vector3 copyScale = part.CopyScale;
                    copy.transform.localScale = new Vector3(
                        copyScale.x / Mathf.Max(1e-4f, necklaceScale.x), copyScale.y / Mathf.Max(1e-4f, necklaceScale.y), copyScale.z / Mathf.Max(1e-4f, necklaceScale.z));
                    copy.GetComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = copy.GetComponent<MeshRenderer>();
                    renderer.sharedMaterials = part.Renderer.sharedMaterials;
                    // forceRenderingOff hides the original while leaving its component enabled.
                    part.Renderer.forceRenderingOff = true;

                    // Skinned originals get the copy, the kept triangles and the scale choice
                    // passed to NecklaceFit.Follow.
                    if (part.Renderer is SkinnedMeshRenderer sk) fit?.Follow(sk, mesh, copy.transform, keep, part.UseScale);
                    fit?.Own(mesh);
                    // The bake is now drawn by the copy, so it is cleared here to keep the next
                    // step from destroying it.
                    part.Baked = null;
                    cut = true;
                }
                if (part.Baked != null) Object.Destroy(part.Baked);

                if (strandMaterial != null)
                {
                    // Every material slot of the drawing renderer, with at least one slot, gets
                    // the cord's material. This covers uncut parts as well as cut ones.
                    Material[] mats = new Material[Mathf.Max(1, renderer.sharedMaterials.Length)];
                    for (int i = 0; i < mats.Length; i++) mats[i] = strandMaterial;
                    renderer.sharedMaterials = mats;
                }
            }

            Transform slot = null;
            foreach (Transform child in necklace)
            {
                // If several children carry the prefix, the last one wins.
                if (child.name.StartsWith("Pendant_", System.StringComparison.Ordinal)) slot = child;
            }
            // A false return sends Fit on to fit the cord.
            if (slot == null) return false;

            float worn = WornPendantScale;
            float pendantSize = 0.08f;
            var hangPoint = Vector3.zero;
            // The pendant's largest size is scaled to match the strand width, clamped to 0.3 to 6.
            // For example, a width of 0.05 and a size of 0.04 give 1.25. Without usable bounds,
            // the defaults of 1.25 and 0.08 are kept.
            if (RelicLooks.LocalBounds(slot, slot, out Bounds pendant) && pendant.size.y > 1e-4f)
            {
                pendantSize = Mathf.Max(pendant.size.x, Mathf.Max(pendant.size.y, pendant.size.z));
                worn = Mathf.Clamp(width / pendantSize, 0.3f, 6f);

                /// <summary>The pendant hangs from the top centre of its own bounds.</summary>
                hangPoint = new Vector3(pendant.center.x, pendant.max.y, pendant.center.z);
            }
            // When nothing was cut, the pendant covers the strand instead and is made 15% larger;
            // for example, 1.25 becomes 1.4375.
            if (!cut) worn *= 1.15f;

            // The tilt is atan(0.015 / shown size). For example, 0.04 * 1.25 = 0.05 gives
            // atan(0.3), about 16.7 degrees.
            float hanging = Mathf.Atan2(PendantForward, Mathf.Max(0.01f, pendantSize * worn)) * Mathf.Rad2Deg;
            Quaternion facing = HangingFacing(root, hanging);

            // These are the lowest part's vertices still used by kept triangles. If all of them
            // were cut, this is empty and the pendant hangs from the anchor instead.
            int[] survivors = new int[lowKept.Count];
            lowKept.CopyTo(survivors);

            /// <summary>
            /// Hang from the end of what is left of the low strand, else from the anchor.
            /// </summary>
            Vector3 end = CordEnd(v => lowPart.At[v], survivors, out Vector3 knot) ? knot : anchor;

            // Dividing by the parent's lossy scale gives the slot a world scale of exactly worn.
            Vector3 parentScale = slot.parent != null ? slot.parent.lossyScale : Vector3.one;
            slot.rotation = facing;
            slot.localScale = new Vector3(
                worn / Mathf.Max(1e-4f, parentScale.x), worn / Mathf.Max(1e-4f, parentScale.y), worn / Mathf.Max(1e-4f, parentScale.z));
            // The end point, offset by LoopOnCord in body space, goes to world space. The rotated,
            // scaled hang point is then subtracted so the top of the pendant lands on it.
            slot.position = root.TransformPoint(end + LoopOnCord) - facing * (hangPoint * worn);

            // Only a skinned low strand with surviving vertices gets these values handed to
            // NecklaceFit.HangFrom.
            if (lowPart.Renderer is SkinnedMeshRenderer knotMesh && fit != null && survivors.Length > 0)
                fit.HangFrom(knotMesh, survivors, slot, hangPoint * worn, hanging);

            // Marks the necklace so later Fit calls return before touching the chain again.
            if (fit != null) fit.OnChain = true;

            Log.Debug(LocalizationRuntime.Diagnostic("diagnostic.relic.pendant_report", new Dictionary<string, string>
            {
                ["position"] = "(" + anchor.x.ToString("0.00") + ", " + anchor.y.ToString("0.00") + ", " + anchor.z.ToString("0.00") + ")",
                ["action"] = LocalizationRuntime.ByKey(cut ? "diagnostic.relic.removed" : "diagnostic.relic.covered"),
                ["triangles"] = removed.ToString(),
                ["method"] = LocalizationRuntime.ByKey(oneMesh ? "diagnostic.relic.chain_cut" : "diagnostic.relic.separate_part"),
                ["width"] = Metres(width), ["scale"] = worn.ToString("0.00"),
            }));
            return true;
        }

        static string Metres(float value)
        {
            // Uses invariant culture and at most three decimals, so 0.0712 becomes "0.071" before
            // it is put into the localized template.
            return LocalizationRuntime.Diagnostic("ui.format.metres", new Dictionary<string, string> { ["number"] = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) });
        }

        static void Report(VisEquipment vis, Transform joint, Transform chest, Transform necklace,
            float width, float back, float front)
        {
            // All of the reporting is wrapped in a try, so a failure while logging cannot stop the
            // fitting.
            if (!ModConfig.VerboseLogging.Value) return;

            try
            {
                Transform root = vis.transform;
                string At(Vector3 world)
                {
                    Vector3 local = root.InverseTransformPoint(world);
                    return "(" + local.x.ToString("0.00") + ", " + local.y.ToString("0.00") + ", " + local.z.ToString("0.00") + ")";
                }
                // Builds a slash path from just below the root down to the transform.
                string Path(Transform t)
                {
                    string p = t.name;
                    for (Transform x = t.parent; x != null && x != root; x = x.parent) p = x.name + "/" + p;
                    return p;
                }

                Transform head = FindBone(root, "Head");
                const string key = "diagnostic.relic.fit";
                var variables = new Dictionary<string, string>
                {
                    ["joint"] = Path(joint), ["position"] = At(joint.position),
                    ["head"] = head != null ? At(head.position) : LocalizationRuntime.ByKey("diagnostic.relic.absent"),
                    ["chest"] = chest.name,
                    ["chestscale"] = chest.lossyScale.x.ToString("0.###"),
                    ["width"] = width.ToString("0.###"),
                    ["back"] = back.ToString("0.###"),
                    ["front"] = front.ToString("0.###"),
                    ["necklace"] = At(necklace.position),
                    ["scale"] = necklace.lossyScale.x.ToString("0.###"),
                };
                var report = new System.Text.StringBuilder(LocalizationRuntime.Diagnostic(key, variables));
                // Appends one entry per renderer under the necklace, inactive ones included,
                // showing whether each is drawn.
                foreach (Renderer r in necklace.GetComponentsInChildren<Renderer>(true))
                {
                    const string rendererKey = "diagnostic.relic.fit_renderer";
                    var rendererVariables = new Dictionary<string, string>
                    {
                        ["renderer"] = r.name,
                        ["visibility"] = LocalizationRuntime.ByKey(r.enabled && r.gameObject.activeInHierarchy ? "diagnostic.relic.shown" : "diagnostic.relic.hidden"),
                        ["position"] = At(r.bounds.center),
                        ["size"] = r.bounds.size.magnitude.ToString("0.###"),
                    };
                    report.Append(' ').Append(LocalizationRuntime.Diagnostic(rendererKey, rendererVariables));
                }
                Log.Debug(report.ToString());
            }
            catch (System.Exception ex)
            {
                Log.Debug("Necklace report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// In one-mesh mode, vertices up to 7 cm above the lowest point count as pendant.
        /// </summary>
        const float ChainPendantReach = 0.07f;

        /// <summary>
        /// Front end of the cord in necklace space; its height also sets the pendant's height after
        /// fitting.
        /// </summary>
        static readonly Vector3 CordFront = new Vector3(0f, -0.077f, 0.09f);
        const float PendantForward = 0.015f;
        /// <summary>
        /// Used as the lift of the lying pendant, the gap between the cord ends and the body, and
        /// the padding on the neck width.
        /// </summary>
        const float Clearance = 0.012f;

        /// <summary>
        /// Default worn scale, also used by HangOnChain when the pendant has no usable bounds.
        /// </summary>
        public const float WornPendantScale = 1.25f;
        /// <summary>
        /// Height bands relative to the neck joint in the facing frame: 0 to 6 cm above it for the
        /// neck, and 6 to 14 cm below it for the chest.
        /// </summary>
        const float NeckLow = 0f, NeckHigh = 0.06f;
        const float PendantLow = -0.14f, PendantHigh = -0.06f;

        static readonly FieldInfo BodyF = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        static readonly FieldInfo ChestItemsF = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
        /// <summary>
        /// Shared buffer reused by every Measure call. GetVertices replaces its contents each time.
        /// </summary>
        static readonly List<Vector3> Verts = new List<Vector3>();

        /// <summary>
        /// Measures the neck's half width, the back of the neck and the front of the chest from
        /// the meshes of the body and its chest items, in the frame given by the facing.
        /// </summary>
        static void Measure(VisEquipment vis, Vector3 neck, Quaternion facing, out float neckHalf,
            out float neckBack, out float chestFront)
        {
            float half = 0f, rear = 0f, chestOut = 0f;
            bool haveNeck = false, haveBack = false, haveFront = false;
            Quaternion toLocal = Quaternion.Inverse(facing);

            void Take(Vector3 world)
            {
                // Moves the point into a frame centred on the neck joint, with x across the body,
                // y up and z forward.
                Vector3 v = toLocal * (world - neck);

                if (v.y > NeckLow && v.y < NeckHigh)
                {
                    // Within a 12 cm box, the widest sideways offset in the neck band gives the
                    // half width.
                    if (Mathf.Abs(v.x) < 0.12f && Mathf.Abs(v.z) < 0.12f)
                    {
                        half = Mathf.Max(half, Mathf.Abs(v.x));
                        haveNeck = true;
                    }

                    /// <summary>Only around the body's centreline.</summary>
                    if (Mathf.Abs(v.x) < 0.03f && v.z < 0f && v.z > -0.2f)
                    {
                        // Keeps the rearmost point behind the neck, within 3 cm of the centreline
                        // and at most 20 cm back.
                        if (!haveBack || v.z < rear) { rear = v.z; haveBack = true; }
                    }
                }

                /// <summary>Only near the centreline, below the neck.</summary>
                if (v.y > PendantLow && v.y < PendantHigh && Mathf.Abs(v.x) < 0.05f && v.z > 0f && v.z < 0.4f)
                {
                    // Keeps the foremost point in the chest band, within 5 cm of the centreline
                    // and up to 40 cm ahead.
                    if (!haveFront || v.z > chestOut) { chestOut = v.z; haveFront = true; }
                }
            }

            // One scratch mesh is reused for every bake and destroyed in the finally block, even
            // after an exception.
            Mesh mesh = new Mesh();
            try
            {
                var bodies = new List<SkinnedMeshRenderer>();
                var plain = new List<MeshFilter>();

                if (BodyF?.GetValue(vis) is SkinnedMeshRenderer body) bodies.Add(body);

                var worn = ChestItemsF?.GetValue(vis) as List<GameObject>;
                if (worn != null)
                {
                    foreach (GameObject item in worn)
                    {
                        if (item == null) continue;
                        // Without the includeInactive flag, only active children of each chest
                        // item are collected.
                        bodies.AddRange(item.GetComponentsInChildren<SkinnedMeshRenderer>());
                        plain.AddRange(item.GetComponentsInChildren<MeshFilter>());
                    }
                }

                foreach (SkinnedMeshRenderer smr in bodies)
                {
                    if (smr == null || !smr.enabled || !smr.gameObject.activeInHierarchy || smr.sharedMesh == null) continue;
                    // The bake already contains the scale, so only position and rotation are
                    // applied to place its vertices.
                    smr.BakeMesh(mesh, true);
                    mesh.GetVertices(Verts);

                    Vector3 origin = smr.transform.position;
                    Quaternion turn = smr.transform.rotation;
                    foreach (Vector3 v in Verts) Take(origin + turn * v);
                }

                foreach (MeshFilter mf in plain)
                {
                    MeshRenderer mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                    if (mr == null || !mr.enabled || !mf.gameObject.activeInHierarchy ||
                        mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    mf.sharedMesh.GetVertices(Verts);
                    Matrix4x4 m = mf.transform.localToWorldMatrix;
                    // Plain meshes are placed through their full local-to-world matrix.
                    foreach (Vector3 v in Verts) Take(m.MultiplyPoint3x4(v));
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug("Could not measure the body for a relic necklace: " + ex.Message);
            }
            finally { Object.Destroy(mesh); }

            // Clamps limit the readings, and fixed values stand in when nothing fell in a band.
            // For example, a measured half width of 0.2 becomes 0.13, and no neck points give
            // 0.07.
            neckHalf = haveNeck ? Mathf.Clamp(half, 0.04f, 0.13f) : 0.07f;
            neckBack = haveBack ? Mathf.Clamp(rear, -0.15f, -0.02f) : -0.06f;
            chestFront = haveFront ? Mathf.Clamp(chestOut, 0.04f, 0.3f) : 0.13f;
        }

        /// <summary>
        /// Names are tried in priority order, each with a full search of the hierarchy, so an
        /// earlier name found deep down beats a later name near the root.
        /// </summary>
        static Transform FindBone(Transform root, params string[] names)
        {
            foreach (string name in names)
            {
                Transform t = Find(root, name);
                if (t != null) return t;
            }
            return null;
        }

        static Transform Find(Transform t, string name)
        {
            // Matches a case-insensitive exact name or a suffix after a space or a colon. For
            // example, "rig:Neck" matches "Neck" but "Neck1" does not, and "Spine" does not match
            // "Spine2". The search is depth-first, parent before children.
            if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase) ||
                t.name.EndsWith(" " + name, System.StringComparison.OrdinalIgnoreCase) ||
                t.name.EndsWith(":" + name, System.StringComparison.OrdinalIgnoreCase)) return t;

            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Holds one strand mesh read by HangOnChain. At holds body-space positions indexed like
        /// the mesh's vertices, Baked is a bake owned by the part or null, and Pos and Turn are the
        /// renderer's world pose at bake time.
        /// </summary>
        class ChainPart
        {
            public Renderer Renderer;
            public Mesh Mesh;
            public Mesh Baked;
            public Vector3 Pos;
            public Quaternion Turn;
            public bool UseScale;
            public bool Flip;
            public Vector3[] At;
            public Vector3 CopyScale = Vector3.one;
        }
    }
}
