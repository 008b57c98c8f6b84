/*
 * Creates, registers and withdraws a buildable outpost piece cloned from the guard_stone ward
 * prefab, and supplies the client-side placement checks and hover text for it. Setup runs from
 * Harmony postfixes after the network scene or the object database wakes, and after the database
 * copies another one. It clones the prefab once, hides the ward's own model, borrows a spear and a
 * banner as visible parts, and injects the clone into the scene's prefab list and hash dictionary.
 * It then adds the clone, free of cost, to the Hammer's table and refreshes the local player's
 * known pieces. Static fields record the scene last attempted, the scene with a working
 * registration, and whether a collision or failure blocked it. Shutdown undoes all of this, and
 * further patches resize, adopt, relabel and lock each placed copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using Log = ClanWars.Util.Log;

namespace ClanWars
{
    /// <summary>
    /// A small camp away from your Clan Ward.
    ///
    /// Built on a copy of the vanilla Ward (guard_stone). Its own model is hidden
    /// and its ground circle kept, and a spear is stood up as the pole with a
    /// bleached banner hung from it. Physically it is a Guard Stone, so ClanWard.cs
    /// adopts it and it behaves like a ward.
    ///
    /// A Piece built from the Hammer must be reachable through ZNetScene.GetPrefab.
    /// This prefab does not exist until we create it, so it is added to the scene's
    /// prefab list and to the private m_namedPrefabs dictionary directly.
    /// </summary>
    public static class ClanOutpostFlag
    {
        /// <summary>
        /// Serves as the clone's object name and, through its stable hash, as the registration key;
        /// Is compares a placed object's prefab name against it.
        /// </summary>
        public const string PrefabName = "ClanOutpostFlag";
        /// <summary>
        /// Used for the piece name, the area name, the hover header and the WorldHealth call made
        /// on a collision.
        /// </summary>
        public const string DisplayName = "Clan Outpost Flag";

        // Pole height in metres; the banner's top and its height are fractions
        // of the pole's measured height.
        private const float PoleHeight = 2.80f;
        /// <summary>
        /// Worked example with the default pole of 2.8 m: the banner is scaled to 2.8 × 0.45 = 1.26
        /// m tall and raised until its top is at 2.8 × 0.88 = 2.464 m.
        /// </summary>
        private const float BannerTop = 0.88f;
        private const float BannerHeight = 0.45f;
        /// <summary>
        /// Handed to the WardColour component that Create adds to the prefab.
        /// </summary>
        private const float ClothStrength = 1.0f;

        /// <summary>
        /// Key under which the clone sits in m_namedPrefabs; FindCollision also compares it against
        /// the stable name hash of every listed prefab.
        /// </summary>
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(PrefabName);

        /// <summary>
        /// Both reflection handles are resolved once. If NamedPrefabs is null, RegisterWith throws
        /// and FindCollision only scans m_prefabs. If LearnPieces is null, Teach does nothing.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo LearnPieces = AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");

        // Prefabs tried in order for the pole and the banner; the first one
        // found is used.
        private static readonly string[] Poles =
        {
            "SpearElderbark", "SpearBronze", "SpearFlint",
            "SpearChitin", "SpearCarapace", "SpearWolfFang"
        };

        private static readonly string[] Banners =
        {
            "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner11",
            "piece_banner04", "piece_banner05", "piece_banner06", "piece_banner07",
            "piece_banner08", "piece_banner09", "piece_banner10"
        };

        // Renderer name parts that mark a banner's own pole; those renderers
        // are hidden on the copy.
        private static readonly string[] OwnPoleParts = { "pole", "stick", "stang", "rod", "wood" };

        /// <summary>
        /// Inactive holder kept across scene loads. Because the clone is parented under it, the
        /// clone's components do not wake as a live object would.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Outlives scene changes. Setup reuses an existing clone rather than building a new one
        /// for each scene.
        /// </summary>
        private static GameObject _prefab;
        /// <summary>
        /// The scene the last Setup call ran for. The two flags below describe only this scene and
        /// are reset when a different scene instance appears.
        /// </summary>
        private static ZNetScene _attemptedScene;
        /// <summary>
        /// Set only after RegisterWith succeeds, so IsAvailable stays false during a partial or
        /// failed setup.
        /// </summary>
        private static ZNetScene _availableScene;
        /// <summary>
        /// Once set for a scene, this flag or _setupFailed makes every later Setup for that same
        /// scene return at once.
        /// </summary>
        private static bool _registrationCollision;
        private static bool _setupFailed;

        // Materials cloned for the banner, destroyed on shutdown. The shared
        // prefab materials are never changed.
        private static readonly HashSet<Material> OwnedMaterials = new HashSet<Material>();

        /// <summary>
        /// True only when the current scene is the one the clone was registered with and nothing
        /// has blocked it. A registration left over from an earlier scene instance therefore does
        /// not count.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                return scene != null && ReferenceEquals(_availableScene, scene)
                    && !_setupFailed && !_registrationCollision;
            }
        }

        /// <summary>
        /// Reports a collision only for the current scene, so a flag left over from a previous
        /// scene is not shown.
        /// </summary>
        internal static bool HasRegistrationCollision
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                return scene != null && ReferenceEquals(_attemptedScene, scene) && _registrationCollision;
            }
        }

        /// <summary>
        /// Every patch below is gated on this check. When the flag is unavailable, even objects
        /// with this name are handled as ordinary PrivateAreas.
        /// </summary>
        public static bool Is(GameObject go)
        {
            return IsAvailable && go != null && go.GetPrefabName() == PrefabName;
        }

        /// <summary>
        /// Three postfixes call this, possibly several times per scene, so every step has to
        /// tolerate repeats. A successful run does not stop later calls, which re-check for
        /// collisions and redo the Hammer steps.
        /// </summary>
        public static void Setup()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return;
            if (ReferenceEquals(_attemptedScene, scene) && (_registrationCollision || _setupFailed))
                return;

            // Records whether the prefab existed before this call, so the catch block destroys
            // only a prefab that this call created.
            bool hadPrefab = _prefab != null;
            try
            {
                if (!ReferenceEquals(_attemptedScene, scene))
                {
                    _attemptedScene = scene;
                    _availableScene = null;
                    _registrationCollision = false;
                    _setupFailed = false;
                }

                GameObject foreign;
                // Runs before Create. If another prefab already owns the hash or hashes to it, the
                // clone is not built, and an existing clone is withdrawn from the scene and the
                // Hammer.
                if (FindCollision(scene, Hash, _prefab, out foreign))
                {
                    ReportCollision(foreign);
                    _registrationCollision = true;
                    UnregisterFrom(scene, _prefab);
                    RemoveFromHammer(ObjectDB.instance, _prefab);
                    return;
                }

                // Create leaves _prefab null when guard_stone is missing. The second check then
                // turns that into a permanent failure for this scene.
                if (_prefab == null)
                    Create(scene);
                if (_prefab == null)
                {
                    _setupFailed = true;
                    return;
                }

                // RegisterWith returns false only on a collision, and it has already set
                // _registrationCollision in that case.
                if (!RegisterWith(scene))
                {
                    UnregisterFrom(scene, _prefab);
                    RemoveFromHammer(ObjectDB.instance, _prefab);
                    return;
                }
                _availableScene = scene;

                ObjectDB db = ObjectDB.instance;
                // The database may exist with no items yet. The Hammer steps then wait for a later
                // ObjectDB Awake or CopyOtherDB call, while the scene registration still stands.
                if (db != null && db.m_items != null && db.m_items.Count > 0)
                {
                    MakeFree();
                    AddToHammer(db);
                    // Refreshes the local player's known recipes so the newly added piece can be
                    // offered without waiting for the game to do so.
                    if (Player.m_localPlayer != null)
                        Teach(Player.m_localPlayer);
                }
            }
            catch (Exception e)
            {
                // Each cleanup step has its own try, so one throwing does not skip the others.
                try { UnregisterFrom(scene, _prefab); } catch (Exception exception) { Log.Error(exception.ToString()); }
                try { RemoveFromHammer(ObjectDB.instance, _prefab); } catch (Exception exception) { Log.Error(exception.ToString()); }
                if (!hadPrefab)
                {
                    try { Shutdown(); } catch (Exception exception) { Log.Error(exception.ToString()); }
                }
                _attemptedScene = scene;
                _availableScene = null;
                _registrationCollision = false;
                _setupFailed = true;
                Log.Error("Could not set up the Clan Outpost Flag: " + e);
            }
        }

        // ------------------------------------------------------------------
        // The prefab itself
        // ------------------------------------------------------------------

        private static void Create(ZNetScene scene)
        {
            // The clone depends entirely on this prefab. Without it nothing is created and Setup
            // marks the scene as failed.
            GameObject guard = scene.GetPrefab("guard_stone");
            if (guard == null)
            {
                Log.Warn("The vanilla Ward (guard_stone) was not found; "
                         + "the Clan Outpost Flag cannot be made.");
                return;
            }

            // The holder is deactivated before Instantiate, so the copy is born inside an inactive
            // hierarchy.
            _holder = new GameObject("ClanWars_OutpostPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            _prefab = UnityEngine.Object.Instantiate(guard, _holder.transform);
            _prefab.name = PrefabName;

            // Sets the radius shown while placing the piece, at least 1 m. The PrivateArea Awake
            // patch replaces it on each placed copy with the synced outposts radius.
            float radius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);

            PrivateArea area = _prefab.GetComponent<PrivateArea>();
            if (area != null)
            {
                area.m_name = DisplayName;
                area.m_enabledByDefault = true;
                area.m_radius = radius;
                if (area.m_areaMarker != null)
                {
                    area.m_areaMarker.m_radius = radius;
                    // The marker's segment count is scaled with its radius so the
                    // gaps between segments keep their size.
                    if (ClanWard.VanillaRadius > 0f)
                        area.m_areaMarker.m_nrOfSegments = Mathf.Clamp(
                            Mathf.RoundToInt(area.m_areaMarker.m_nrOfSegments * radius / ClanWard.VanillaRadius),
                            8, 400);
                }
            }

            // Hide the guard stone's own model, keeping its ground circle, before
            // anything is attached.
            HideWard(_prefab);

            // The returned object is the banner's source prefab, used below only for its icon.
            GameObject banner = Raise(scene, _prefab);

            // The Piece starts out enabled and free of any crafting station; it
            // takes the banner's icon when there is one.
            Piece piece = _prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = DisplayName;
                piece.m_description = "Claims a small camp for your clan, away from its "
                                      + "Clan Ward. Only your clan may build inside it, "
                                      + "and only so much.";
                piece.m_craftingStation = null;
                piece.m_enabled = true;
                // If no banner was found, or it has no icon, the piece keeps the guard stone's
                // icon.
                Piece bannerPiece = banner != null ? banner.GetComponent<Piece>() : null;
                if (bannerPiece != null && bannerPiece.m_icon != null)
                    piece.m_icon = bannerPiece.m_icon;
            }

            // Added to the prefab, so every placed copy carries the component.
            _prefab.AddComponent<WardColour>().Strength = ClothStrength;
            Log.Info("Clan Outpost Flag prefab created.");
        }

        /// <summary>
        /// Includes inactive children. Renderers under a CircleProjector are skipped, so the radius
        /// ring stays visible.
        /// </summary>
        private static void HideWard(GameObject root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.GetComponentInParent<CircleProjector>() != null)
                    continue;
                r.enabled = false;
            }
        }

        /// <summary>
        /// Stands a pole and hangs a banner on it under <paramref name="root"/>.
        /// Returns the banner prefab that was used, or null if none was found.
        /// </summary>
        private static GameObject Raise(ZNetScene scene, GameObject root)
        {
            // The constant pole height is used when no spear is found or when its copy has no
            // visible mesh. Otherwise the height measured after scaling is used, and the banner is
            // sized from it.
            string poleName;
            GameObject pole = First(scene, Poles, out poleName);
            float poleHeight = PoleHeight;
            if (pole != null)
            {
                Transform poleCopy = Borrow(pole, root.transform, "Pole");
                if (poleCopy != null)
                    poleHeight = Stand(root.transform, poleCopy, PoleHeight);
            }

            string bannerName;
            GameObject banner = First(scene, Banners, out bannerName);
            if (banner != null)
            {
                Transform cloth = Borrow(banner, root.transform, "Banner");
                if (cloth != null)
                {
                    // Must run before Stand, because Measure counts only enabled renderers, so
                    // hidden pole parts do not affect the banner's size.
                    DropOwnPole(cloth);
                    Bleach(cloth);
                    // Stand leaves the banner resting on the ground and returns its real height.
                    // Example: a 1.26 m banner is lifted by 2.464 − 1.26 = 1.204 m, so it spans
                    // 1.204–2.464 m.
                    float height = Stand(root.transform, cloth, poleHeight * BannerHeight);
                    cloth.localPosition += new Vector3(0f, poleHeight * BannerTop - height, 0f);
                }
            }

            // Logs which pole and banner were chosen, with a localized placeholder for any part
            // that was missing.
            Log.Info(LocalizationRuntime.Diagnostic("diagnostic.outpost.parts", new Dictionary<string, string>
            {
                ["pole"] = poleName ?? LocalizationRuntime.ByKey("diagnostic.object.none"),
                ["banner"] = bannerName ?? LocalizationRuntime.ByKey("diagnostic.object.none")
            }));
            return banner;
        }

        /// <summary>The first prefab of <paramref name="names"/> the scene knows, with its name.</summary>
        private static GameObject First(ZNetScene scene, string[] names, out string found)
        {
            foreach (string name in names)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab != null)
                {
                    found = name;
                    return prefab;
                }
            }
            // When nothing is found, the name comes back null, and Raise logs it as none.
            found = null;
            return null;
        }

        /// <summary>
        /// Clones a prefab's attach child (or the prefab itself) under
        /// <paramref name="parent"/> with the identity pose, strips every component
        /// but its meshes, renderers and LOD groups, and switches every renderer on.
        /// </summary>
        private static Transform Borrow(GameObject source, Transform parent, string name)
        {
            // Uses a child named attach when the prefab has one; otherwise the whole prefab is
            // copied.
            Transform handle = source.transform.Find("attach") ?? source.transform;
            GameObject copy = UnityEngine.Object.Instantiate(handle.gameObject, parent);
            copy.name = name;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // Keeps the source scale, because Stand later multiplies this scale rather than
            // replacing it.
            copy.transform.localScale = handle.localScale;

            // A second pass removes components whose DestroyImmediate was refused or threw on the
            // first pass while another component still needed them. Any error is swallowed.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Component c in copy.GetComponentsInChildren<Component>(true))
                {
                    // Null entries are skipped so the type checks below do not fail.
                    if (c == null)
                        continue;
                    if (c is Transform || c is MeshFilter || c is MeshRenderer
                        || c is SkinnedMeshRenderer || c is LODGroup)
                        continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }

            // LODGroups can disable renderers below their screen-height cut-off
            // and Unity re-evaluates that per camera, not per copy.
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                r.enabled = true;

            return copy.transform;
        }

        /// <summary>
        /// Takes the painted colour out of a cloth: a clone per material with the
        /// texture run through <see cref="ClanStyle.Drain"/> and a white tint over
        /// it, so the colour rides on the tint rather than under a texture that
        /// would not change with it. Materials without a main texture are left as
        /// they are.
        /// </summary>
        private static void Bleach(Transform cloth)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return; // headless server: no materials to make

            foreach (Renderer r in cloth.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns an array copy in Unity, so the edited array is assigned
                // back at the end of each renderer.
                Material[] mats = r.sharedMaterials;
                if (mats == null)
                    continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || !m.HasProperty("_MainTex"))
                        continue;
                    // If Drain yields no texture, the original shared material stays in that slot.
                    Texture2D tex = ClanStyle.Drain(m.GetTexture("_MainTex"), 1f, true);
                    if (tex == null)
                        continue;

                    // The cloth gets its own clone, so the banner prefab's shared material is not
                    // altered. The clone is tracked so Shutdown can destroy it.
                    Material clone = new Material(m);
                    OwnedMaterials.Add(clone);
                    clone.name = m.name + " (Clan)";
                    clone.SetTexture("_MainTex", tex);
                    if (clone.HasProperty("_Color"))
                        clone.SetColor("_Color", Color.white);
                    mats[i] = clone;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>Hides the renderers of a banner copy's own pole.</summary>
        private static void DropOwnPole(Transform cloth)
        {
            foreach (Renderer r in cloth.GetComponentsInChildren<Renderer>(true))
            {
                // Matching is a lower-case substring test. For example, "Banner_Pole" becomes
                // "banner_pole", which contains "pole", so that renderer is disabled.
                string n = r.name.ToLowerInvariant();
                foreach (string part in OwnPoleParts)
                {
                    if (n.IndexOf(part, StringComparison.Ordinal) >= 0) { r.enabled = false; break; }
                }
            }
        }

        /// <summary>
        /// Turns <paramref name="model"/> so its longest axis stands upright,
        /// scales it to <paramref name="metres"/> high as seen from
        /// <paramref name="space"/>, and stands it on the ground there. Returns
        /// the resulting height, or <paramref name="metres"/> if the model has
        /// no visible mesh.
        /// </summary>
        private static float Stand(Transform space, Transform model, float metres)
        {
            // Measured in the model's own space, so the axis choice reflects the mesh itself and
            // not any earlier rotation.
            Bounds local = Measure(model, model);
            if (local.size == Vector3.zero)
                return metres;
            // Example: a size of (0.1, 0.1, 2.5) has Z longest, and −90° about X turns +Z onto +Y.
            // When X is longest, −90° about Z lays it along −Y. Ties prefer Z, then X.
            Vector3 d = local.size;
            // The longest axis is turned upright.
            model.localRotation = d.z >= d.x && d.z >= d.y ? Quaternion.Euler(-90f, 0, 0)
                : d.x >= d.y ? Quaternion.Euler(0, 0, -90f) : Quaternion.identity;

            // Measured again in the parent's space now that the rotation has changed the vertical
            // extent.
            Bounds placed = Measure(space, model);
            if (placed.size.y > 0.001f)
            {
                // Example: a 1.4 m spear asked to be 2.8 m is scaled by 2. Very large or small
                // ratios are clamped to 0.02–50, so the returned height can differ from the one
                // requested.
                model.localScale *= Mathf.Clamp(metres / placed.size.y, 0.02f, 50f);
                placed = Measure(space, model);
            }

            // Settle its lowest point on the ground.
            model.localPosition -= new Vector3(0, placed.min.y, 0);
            return placed.size.y;
        }

        /// <summary>Combined box of every visible mesh in the model, in the space object.</summary>
        private static Bounds Measure(Transform space, Transform model)
        {
            // Tracks whether any mesh counted. With none, the default zero-size Bounds is
            // returned, which Stand treats as no mesh.
            bool any = false;
            Bounds total = default(Bounds);

            foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                // Meshes without a renderer and disabled renderers are skipped, so parts hidden by
                // DropOwnPole do not count.
                if (f.sharedMesh == null || r == null || !r.enabled)
                    continue;
                Add(space, f.transform, f.sharedMesh.bounds, ref total, ref any);
            }

            foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.sharedMesh == null || !r.enabled)
                    continue;
                Add(space, r.transform, r.sharedMesh.bounds, ref total, ref any);
            }

            return any ? total : default(Bounds);
        }

        private static void Add(Transform space, Transform of, Bounds local, ref Bounds total, ref bool any)
        {
            // Mesh bounds are local to their transform; all eight corners are
            // carried into space.
            Matrix4x4 m = space.worldToLocalMatrix * of.localToWorldMatrix;
            Vector3 c = local.center, e = local.extents;
            // The three low bits of i pick the sign for each axis. For example, i = 5 (binary 101)
            // gives +x, −y, +z.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3(
                    c.x + (((i & 1) == 0) ? -e.x : e.x),
                    c.y + (((i & 2) == 0) ? -e.y : e.y),
                    c.z + (((i & 4) == 0) ? -e.z : e.z)));
                // The first corner starts the box with zero size. Encapsulating into the default
                // Bounds would wrongly include the origin.
                if (!any) { total = new Bounds(p, Vector3.zero); any = true; }
                else total.Encapsulate(p);
            }
        }

        // ------------------------------------------------------------------
        // ZNetScene wiring (see class summary)
        // ------------------------------------------------------------------

        private static bool RegisterWith(ZNetScene scene)
        {
            // Re-checks for a collision right before writing, and sets the flag that makes Setup
            // stop for this scene.
            GameObject foreign;
            if (FindCollision(scene, Hash, _prefab, out foreign))
            {
                ReportCollision(foreign);
                _registrationCollision = true;
                return false;
            }

            // A missing dictionary is thrown as an error. Setup's catch then marks the scene as
            // failed.
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null)
                throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");
            bool addedInstance = false;
            bool addedNamed = false;
            try
            {
                // Adds only what is absent, so repeated Setup calls add no duplicates. The two
                // flags let the catch block undo exactly what this call added.
                if (!scene.m_prefabs.Contains(_prefab))
                {
                    scene.m_prefabs.Add(_prefab);
                    addedInstance = true;
                }
                GameObject current;
                // An existing entry that already points at the clone is left alone. A null entry
                // is overwritten.
                if (!named.TryGetValue(Hash, out current) || current == null)
                {
                    named[Hash] = _prefab;
                    addedNamed = true;
                }
                return true;
            }
            catch
            {
                GameObject current;
                if (addedNamed && named.TryGetValue(Hash, out current) && ReferenceEquals(current, _prefab))
                    named.Remove(Hash);
                if (addedInstance)
                    scene.m_prefabs.Remove(_prefab);
                throw;
            }
        }

        /// <summary>
        /// Checks the dictionary by hash first, then the prefab list by name hash, which catches
        /// prefabs that are listed but not yet in the dictionary. owned is excluded, so the clone's
        /// own registration never counts.
        /// </summary>
        private static bool FindCollision(ZNetScene scene, int hash, GameObject owned, out GameObject foreign)
        {
            foreign = null;
            // A missing dictionary skips straight to the list scan.
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            GameObject current;
            if (named != null && named.TryGetValue(hash, out current)
                && current != null && !ReferenceEquals(current, owned))
            {
                foreign = current;
                return true;
            }

            foreach (GameObject candidate in scene.m_prefabs)
            {
                if (candidate == null || ReferenceEquals(candidate, owned)
                    || candidate.name.GetStableHashCode() != hash)
                    continue;
                foreign = candidate;
                return true;
            }
            return false;
        }

        private static void ReportCollision(GameObject foreign)
        {
            // foreign may already be destroyed. Unity's overloaded null test catches that, and a
            // placeholder is logged instead of its name.
            WorldHealth.Off(DisplayName);
            Log.Error(LocalizationRuntime.Diagnostic("diagnostic.outpost.collision", new Dictionary<string, string>
            {
                ["prefab"] = PrefabName,
                ["hash"] = Hash.ToString(),
                ["foreign"] = foreign != null ? foreign.name : LocalizationRuntime.ByKey("diagnostic.object.destroyed")
            }));
        }

        private static void UnregisterFrom(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null)
                return;
            // The dictionary entry is removed only if it still points at this prefab, so a foreign
            // prefab holding the same hash stays registered.
            scene.m_prefabs.Remove(prefab);
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            GameObject current;
            if (named != null && named.TryGetValue(Hash, out current) && ReferenceEquals(current, prefab))
                named.Remove(Hash);
        }

        private static void RemoveFromHammer(ObjectDB db, GameObject prefab)
        {
            if (db == null || prefab == null)
                return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            // Any missing link in the chain leaves the table null, and nothing is removed.
            PieceTable table = (hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null);
            if (table != null)
                table.m_pieces.Remove(prefab);
        }

        public static void Shutdown()
        {
            // The prefab is copied to a local before the fields are cleared, because it is still
            // needed for unregistering.
            GameObject prefab = _prefab;
            UnregisterFrom(ZNetScene.instance, prefab);
            RemoveFromHammer(ObjectDB.instance, prefab);

            // Destroying the holder also takes the prefab and its borrowed pole and banner, since
            // they are its children.
            if (_holder != null)
                UnityEngine.Object.Destroy(_holder);
            _holder = null;
            _prefab = null;
            _attemptedScene = null;
            _availableScene = null;
            _registrationCollision = false;
            _setupFailed = false;

            // Destroys the banner material clones made by Bleach. The set is cleared so a later
            // Create starts empty.
            foreach (Material m in OwnedMaterials)
            {
                if (m != null)
                    UnityEngine.Object.Destroy(m);
            }
            OwnedMaterials.Clear();
        }

        /// <summary>
        /// Puts the flag into the Hammer's build table, once.
        /// </summary>
        private static void AddToHammer(ObjectDB db)
        {
            GameObject hammer = db.GetItemPrefab("Hammer");
            PieceTable table = (hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                : null);
            if (table == null)
            {
                Log.Warn("The Hammer's build table was not found; the "
                         + "Clan Outpost Flag is not in the build menu.");
                return;
            }
            // The Contains check keeps a single entry however often Setup runs.
            if (!table.m_pieces.Contains(_prefab))
                table.m_pieces.Add(_prefab);
        }

        /// <summary>
        /// The flag costs nothing to build.
        /// </summary>
        private static void MakeFree()
        {
            Piece piece = _prefab.GetComponent<Piece>();
            if (piece != null)
                piece.m_resources = new Piece.Requirement[0];
        }

        public static void Teach(Player player)
        {
            // Calls the player's private recipe refresh through reflection. Failures are logged
            // only at debug level.
            if (player == null || _prefab == null || LearnPieces == null)
                return;
            try { LearnPieces.Invoke(player, null); }
            catch (Exception e)
            {
                Log.Debug("Could not teach the Clan Outpost Flag: " + e.Message);
            }
        }

        // ------------------------------------------------------------------
        // Placement rules (also used client-side to explain a refusal at once)
        // ------------------------------------------------------------------

        /// <summary>The player-facing line for the spawn guard.</summary>
        public static string SpawnRefusal(float metres)
        {
            // Rounds to whole metres. For example, 99.6 m is shown as 100 m.
            return "A Clan Outpost must be at least " + Mathf.RoundToInt(metres)
                + " m from the world spawn, every boss altar and every trader.";
        }

        /// <summary>
        /// Camp-spacing rules as far as the client can say: how far it must sit
        /// from the world spawn and the points it must keep clear of, from a
        /// moshpit, from your own wards, from another clan's ward, from other
        /// camps, and how many camps your own wards let you keep.
        /// </summary>
        public static bool SpacingLooksOk(Vector3 at, out string why)
        {
            // The checks run in a fixed order, and the first one that fails sets why and returns
            // false. All distances are horizontal, through Flat.
            why = null;
            ClanClient c = ClanClient.Instance;
            ClanStateView state = c.State;
            SyncConfig rules = c.Rules;

            float friendly = rules.outpostFriendlyWardDistance;
            float enemy = rules.outpostEnemyWardDistance;
            // Two camps must be at least two radii apart. Example: a radius of 15 m gives 30 m,
            // and a radius of 0 is raised to 1 m, giving 2 m.
            float camp = Mathf.Max(1f, rules.outpostRadius) * 2f;
            // A zero or negative spawn distance disables the spawn guard entirely.
            float keep = Mathf.Max(0f, rules.spawnOutpostDistance);

            // The spawn guard comes first.
            if (keep > 0f)
            {
                // The spawn point counts only when the rules know it. Each keep-away point is
                // tested against the same distance.
                bool tooClose = rules.spawnKnown && Flat(rules.spawnX, rules.spawnZ, at) < keep;
                foreach (SyncPoint kept in state.keepAway)
                    tooClose |= Flat(kept.x, kept.z, at) < keep;
                if (tooClose)
                {
                    why = SpawnRefusal(keep);
                    return false;
                }
            }

            // The camp's ground must stay clear of every moshpit's shield.
            float shield = Mathf.Max(1f, rules.outpostRadius) + MoshpitBattles.ShieldReach;
            foreach (SyncMoshpit m in c.AllMoshpits())
            {
                if (Flat(m.x, m.z, at) < shield)
                {
                    why = "A Clan Outpost must be at least " + Mathf.RoundToInt(shield)
                          + " m from a moshpit, so its ground stays clear of the moshpit's shield.";
                    return false;
                }
            }

            foreach (UiWard w in state.ownWards)
            {
                if (Flat(w.x, w.z, at) < friendly)
                {
                    why = "A Clan Outpost must be at least " + Mathf.RoundToInt(friendly)
                          + " m from your clan's own Clan Wards.";
                    return false;
                }
            }
            foreach (SyncClaim cl in state.claims)
            {
                // Claims of the player's own clan are skipped here; its wards were already checked
                // with the friendly distance.
                if (cl.clanId == state.clanId) continue;
                if (Flat(cl.x, cl.z, at) < enemy)
                {
                    why = "A Clan Outpost must be at least " + Mathf.RoundToInt(enemy)
                          + " m from another clan's Clan Ward.";
                    return false;
                }
            }
            foreach (UiRaidTarget t in state.raidTargets)
            {
                // Targets standing on an outpost use the camp spacing, and all other targets use
                // the enemy ward distance.
                bool onCamp = t.onOutpost;
                float need = onCamp ? camp : enemy;
                if (Flat(t.x, t.z, at) < need)
                {
                    why = onCamp
                        ? "Another Clan Outpost is too close. Camps must be at least " + Mathf.RoundToInt(camp) + " m apart."
                        : "A Clan Outpost must be at least " + Mathf.RoundToInt(enemy) + " m from another clan's Clan Ward.";
                    return false;
                }
            }
            // Checks every known outpost whatever clan holds it, including the player's own.
            foreach (SyncOutpost p in state.outposts)
            {
                if (Flat(p.x, p.z, at) < camp)
                {
                    why = "Another Clan Outpost is too close. Camps must be at least "
                          + Mathf.RoundToInt(camp) + " m apart.";
                    return false;
                }
            }

            // Example: 2 wards × 3 per ward = 6, so a clan already holding 6 outposts is refused.
            // With no wards, or a per-ward count of zero or less, owned is 0 and placement is
            // always refused.
            int owned = state.ownWards.Count * Mathf.Max(0, rules.outpostsPerWard);
            int mine = 0;
            foreach (SyncOutpost p in state.outposts)
                if (p.clanId == state.clanId) mine++;
            if (mine >= owned)
            {
                // The count text picks the singular key only when the quota is exactly one.
                why = owned != 0
                    ? "Your clan already holds "
                      + LocalizationRuntime.SourceText(owned == 1 ? "ui.format.count.outposts.one" : "ui.format.count.outposts.many",
                          new Dictionary<string, string> { ["number"] = owned.ToString(CultureInfo.InvariantCulture) })
                      + " - " + Mathf.Max(0, rules.outpostsPerWard)
                      + " for every Clan Ward it keeps."
                    : "Your clan holds no Clan Ward. Raise one before you camp away from home.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ignores height and compares positions on the X–Z plane only.
        /// </summary>
        private static float Flat(float x, float z, Vector3 at)
        {
            float dx = x - at.x, dz = z - at.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Hover text on an outpost in the world: who owns it.</summary>
        public static string HoverText(PrivateArea area)
        {
            ClanClient c = ClanClient.Instance;
            Vector3 at = area.transform.position;
            SyncOutpost mine = null;
            // Matches the first synced outpost within 2 m horizontally of this area, using squared
            // distance below 4.
            foreach (SyncOutpost p in c.State.outposts)
            {
                float dx = p.x - at.x, dz = p.z - at.z;
                if (dx * dx + dz * dz < 4f) { mine = p; break; }
            }

            string header = LocalizationRuntime.Render(DisplayName);
            SyncClan owner = mine != null ? c.ClanById(mine.clanId) : null;
            // An unmatched position, or an owner clan the client does not know, produces the
            // "Claims no land" line.
            if (owner == null)
                return header + "\n" + LocalizationRuntime.Render("<color=#9A8C74>Claims no land</color>");

            SyncClan mineClan = c.MyClan();
            // Green for the player's own clan, light blue for an ally, and red for everyone else.
            string colour = (mineClan != null && mineClan.id == owner.id) ? "#7CFC00"
                            : (mineClan != null && mineClan.allies.Contains(owner.id)) ? "#7FD8FF"
                            : "#FF6060";
            string text = header
                          + (string.IsNullOrEmpty(mine.name) ? "" : " - " + mine.name) + "\n"
                          + LocalizationRuntime.FormatText("ui.hover.owner_literal", "Owner: <color={colour}>[{clan_tag}] {clan_name}</color>", new Dictionary<string, string> { ["colour"] = colour, ["clan_tag"] = owner.tag, ["clan_name"] = owner.name });

            // The piece count and limit are shown only to the owning clan. A limit of zero or less
            // shows the count alone.
            if (mineClan != null && mineClan.id == owner.id)
            {
                int limit = c.OutpostPieceLimit(owner.id);
                string built = BuildTerritory.PiecesOn(mine).ToString(CultureInfo.InvariantCulture);
                text += "\n" + (limit > 0
                    ? LocalizationRuntime.FormatText("ui.hover.built_literal", "Built: {pieces} / {limit}", new Dictionary<string, string> { ["pieces"] = built, ["limit"] = limit.ToString(CultureInfo.InvariantCulture) })
                    : LocalizationRuntime.FormatText("ui.hover.built_no_limit_literal", "Built: {pieces}", new Dictionary<string, string> { ["pieces"] = built }));
            }
            return text;
        }
    }

    // ----------------------------------------------------------------------
    // Harmony: set the flag up, make it behave like a ward, and keep players
    // from interacting with it.
    // ----------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_OutpostFlag
    {
        /// <summary>
        /// Runs once the scene's prefab tables exist, so registration can happen even before the
        /// item database is filled.
        /// </summary>
        private static void Postfix()
        {
            ClanOutpostFlag.Setup();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_OutpostFlag
    {
        /// <summary>
        /// The Hammer steps in Setup need the item list, which this call may be the first to
        /// provide.
        /// </summary>
        private static void Postfix()
        {
            ClanOutpostFlag.Setup();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_OutpostFlag
    {
        /// <summary>
        /// A copied database has a fresh Hammer table, so the flag is added to it again.
        /// </summary>
        private static void Postfix()
        {
            ClanOutpostFlag.Setup();
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    public static class PrivateArea_Awake_OutpostFlag
    {
        /// <summary>
        /// Each placed copy takes the synced outposts radius, at least 1 m, in place of the
        /// prefab's configured value before ClanWard adopts it.
        /// </summary>
        private static void Postfix(PrivateArea __instance)
        {
            if (!ClanOutpostFlag.Is(__instance.gameObject))
                return;
            float radius = Mathf.Max(1f, ClanClient.Instance.Rules.outpostRadius);
            __instance.m_radius = radius;
            if (__instance.m_areaMarker != null)
                __instance.m_areaMarker.m_radius = radius;
            ClanWard.Adopt(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
    public static class PrivateArea_GetHoverText_OutpostFlag
    {
        private static void Postfix(PrivateArea __instance, ref string __result)
        {
            // Only outpost flags have their hover text replaced; other wards keep the original
            // result.
            if (ClanOutpostFlag.Is(__instance.gameObject))
                __result = ClanOutpostFlag.HoverText(__instance);
        }
    }

    // Interacting with the flag does nothing.
    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    public static class PrivateArea_Interact_OutpostFlag
    {
        /// <summary>
        /// Returning false skips the original Interact, and the interaction reports false.
        /// </summary>
        private static bool Prefix(PrivateArea __instance, ref bool __result)
        {
            if (!ClanOutpostFlag.Is(__instance.gameObject))
                return true;
            __result = false;
            return false;
        }
    }
}
