/*
 * Builds two hidden template objects in code, an arena of merged stone blocks with colliders and
 * worn meshes and a standing stone with rune quads, and inserts them into the current ZNetScene's
 * prefab list and its private name-hash index. Setup is the entry point. It checks both name
 * hashes for foreign prefabs, builds the templates once under an inactive holder that survives
 * scene loads, and then registers both. The scene fields record which scene was attempted and
 * which one has the prefabs available, so a new ZNetScene instance clears old flags and is tried
 * again. Every mesh, material and texture made here is kept in a static so that Shutdown can
 * destroy it and reset all state. Painting work is skipped when there is no graphics device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Relics;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Moshpits;

/// <summary>
/// The two prefabs a moshpit is built from, made in code: the arena, a room of
/// worn stones with its portal, and the carved Vegvisir stone. Both are
/// persistent ZNets and are registered with the scene together or not at all.
/// </summary>
public static class MoshpitPrefabs
{
    public const string ArenaName = "ClanWars_Moshpit";
    public const string StoneName = "ClanWars_MoshpitStone";

    /// <summary>The arena's footprint.</summary>
    public const float Footprint = 36f;

    /// <summary>
    /// Computed once from a fixed key string with the same stable hash that the prefab names use.
    /// </summary>
    public static readonly int ZLevelled = "cw_moshpit_shaped_v3".GetStableHashCode();

    /// <summary>ZNetScene's private index of prefabs by name hash.</summary>
    private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

    /// <summary>Stable hashes of the prefab names.</summary>
    public static readonly int ArenaHash = ArenaName.GetStableHashCode();
    /// <summary>
    /// These must equal prefab.name.GetStableHashCode() of the templates, because Register and
    /// UnregisterFrom recompute the hash from the object's name rather than using these fields.
    /// </summary>
    public static readonly int StoneHash = StoneName.GetStableHashCode();

    /// <summary>
    /// Inactive parent of both templates, so the templates stay inactive in the hierarchy and their
    /// components do not wake while they serve as prefabs.
    /// </summary>
    private static GameObject _holder;
    private static GameObject _arena;
    private static GameObject _stone;

    /// <summary>
    /// _attemptedScene is the last scene Setup ran for, and the two flags below describe only that
    /// scene. _availableScene is set only after a full, successful registration.
    /// </summary>
    private static ZNetScene _attemptedScene;
    private static ZNetScene _availableScene;
    private static bool _registrationCollision;
    private static bool _setupFailed;

    /// <summary>True once this scene holds our prefabs and nothing went wrong setting them up.</summary>
    internal static bool IsAvailable
    {
        get
        {
            // Comparing with the live instance means a scene torn down and replaced reads as
            // unavailable until Setup runs for the new one.
            var scene = ZNetScene.instance;
            return scene != null && ReferenceEquals(_availableScene, scene) &&
                !_setupFailed && !_registrationCollision;
        }
    }

    /// <summary>True when another mod already owns one of our prefab names.</summary>
    internal static bool HasRegistrationCollision
    {
        get
        {
            // Scoped like IsAvailable: a collision seen in an earlier scene is not reported for
            // the current one.
            var scene = ZNetScene.instance;
            return scene != null && ReferenceEquals(_attemptedScene, scene) && _registrationCollision;
        }
    }

    /// <summary>One stone's pick of the material table: shade outermost, weathering within it.</summary>
    private static int MaterialIndex(int shade, int variant) => shade * StoneVariants + variant;

    /// <summary>
    /// Safe to call repeatedly. For a scene already attempted it stops once a collision or failure
    /// is recorded. Otherwise it checks collisions again and registers again, and Register skips
    /// entries that are already in place.
    /// </summary>
    public static void Setup()
    {
        var scene = ZNetScene.instance;
        if (scene == null) return;
        if (ReferenceEquals(_attemptedScene, scene))
        {
            if (_registrationCollision || _setupFailed) return;
        }

        // Records whether the templates predate this call, so that a failure only tears down what
        // this call itself built.
        bool hadPrefabs = _arena != null;
        try
        {
            // A different scene instance starts clean: earlier collisions and failures do not
            // carry over.
            if (!ReferenceEquals(_attemptedScene, scene))
            {
                _attemptedScene = scene;
                _availableScene = null;
                _registrationCollision = false;
                _setupFailed = false;
            }

            // The checks run before Build, so nothing is built when a name is taken. Passing our
            // own template, possibly null, keeps our earlier registration from counting as
            // foreign.
            if (FindCollision(scene, ArenaHash, _arena, out GameObject arenaForeign))
            {
                ReportCollision(ArenaName, ArenaHash, arenaForeign);
                _registrationCollision = true;
                // Removes only index entries that still point at our objects, leaving the foreign
                // prefab in place.
                UnregisterFrom(scene);
                return;
            }
            if (FindCollision(scene, StoneHash, _stone, out GameObject stoneForeign))
            {
                ReportCollision(StoneName, StoneHash, stoneForeign);
                _registrationCollision = true;
                UnregisterFrom(scene);
                return;
            }

            // Templates are built once and reused for every later scene until Shutdown clears
            // them.
            if (_arena == null) Build(scene);
            if (_arena == null || _stone == null)
            {
                _setupFailed = true;
                return;
            }
            // Register returns false only on a collision, and it has already set the flag and
            // reported it.
            if (!Register(scene))
            {
                UnregisterFrom(scene);
                return;
            }
            _availableScene = scene;
        }
        catch (Exception ex)
        {
            try { UnregisterFrom(scene); }
            catch (Exception cleanup) { Log.Error(cleanup.ToString()); }
            if (!hadPrefabs)
            {
                // Half a moshpit is worse than none at all: roll back whatever this call made.
                try { Shutdown(); }
                catch (Exception cleanup) { Log.Error(cleanup.ToString()); }
            }
            // Marking the scene attempted and failed makes later Setup calls for this scene return
            // at once instead of retrying.
            _attemptedScene = scene;
            _availableScene = null;
            _registrationCollision = false;
            _setupFailed = true;
            Log.Error("Could not set up the moshpit: " + ex);
        }
    }

    /// <summary>
    /// Order matters here. Cube must exist before BuildStones calls Block, and Drawn, Materials and
    /// _stoneRegion must be set before AddWorn and BuildVegvisir read them.
    /// </summary>
    private static void Build(ZNetScene scene)
    {
        _holder = new GameObject("ClanWars_MoshpitPrefabs");
        _holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_holder);

        // Falls back to layer 0 when no layer is named "piece".
        int pieceLayer = LayerMask.NameToLayer("piece");
        if (pieceLayer < 0) pieceLayer = 0;

        // The stones come from a real cube's mesh; the primitive itself is
        // destroyed as soon as its mesh is copied.
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        try
        {
            // Copies the primitive's mesh so the copy outlives the cube destroyed below; the copy
            // is tracked for Shutdown.
            Cube = UnityEngine.Object.Instantiate(box.GetComponent<MeshFilter>().sharedMesh);
            TemplateMeshes.Add(Cube);
        }
        finally { if (box != null) UnityEngine.Object.DestroyImmediate(box); }

        // A Null graphics device means nothing is rendered, so materials, worn meshes and runes
        // are skipped while colliders are still built.
        Drawn = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        var region = new Rect(0f, 0f, 1f, 1f);
        Materials = Drawn ? StoneMaterials(scene, out region) : null;
        _stoneRegion = region;

        _arena = new GameObject(ArenaName);
        _arena.transform.SetParent(_holder.transform, false);
        _arena.layer = pieceLayer;
        // Both templates are persistent ZNetViews, so their instances are saved with the world.
        _arena.AddComponent<ZNetView>().m_persistent = true;
        BuildStones(_arena.transform, pieceLayer);
        // A portal failure is logged and tolerated; the arena is still built without it.
        try { MoshpitPortals.AddArenaPortal(scene, _arena.transform); }
        catch (Exception ex) { Log.Warn("Moshpit: its portal could not be made; the room stands empty: " + ex.Message); }
        _arena.AddComponent<MoshpitArena>();
        _arena.AddComponent<MoshpitRuinsView>();

        _stone = new GameObject(StoneName);
        _stone.transform.SetParent(_holder.transform, false);
        _stone.layer = pieceLayer;
        _stone.AddComponent<ZNetView>().m_persistent = true;
        BuildVegvisir(_stone.transform, pieceLayer, Drawn, Materials);
        _stone.AddComponent<MoshpitStone>();

        Log.Info("Moshpit prefabs created: " + MoshpitLayout.Stones.Length + " stones.");
    }

    /// <summary>Stock stone pieces whose material the stones borrow, in order of preference.</summary>
    private static readonly string[] StoneSources =
    {
        "stone_wall_2x1", "stone_wall_1x1", "stone_wall_4x2", "stone_floor_2x2", "stone_arch", "stone_pillar",
    };

    /// <summary>
    /// Returns StoneShades.Length × StoneVariants copies of one borrowed material, each tinted by
    /// its shade and variant, or null when no source piece yields a material. The out region is the
    /// whole texture unless StoneRegion narrows it.
    /// </summary>
    private static Material[] StoneMaterials(ZNetScene scene, out Rect region)
    {
        region = new Rect(0f, 0f, 1f, 1f);
        // A textured stone is preferred; any stone material will do otherwise.
        var material = FindStone(scene, textured: true, out string from)
            ?? FindStone(scene, textured: false, out from);
        if (material == null)
        {
            Log.Warn("Moshpit: none of the game's stone pieces could lend their stone; the arena's stones stand unpainted.");
            return null;
        }
        region = StoneRegion(material);
        Log.Debug("Moshpit: the stones wear " + material.name + " (" + material.shader.name + ") from " + from +
            ", cut from the " + Mathf.RoundToInt(region.width * 100f) + "% by " +
            Mathf.RoundToInt(region.height * 100f) + "% of its texture that shows stone.");

        // 4 shades × 3 variants gives 12 materials, laid out by MaterialIndex as shade*3+variant.
        var materials = new Material[StoneShades.Length * StoneVariants];
        try
        {
            for (int shade = 0; shade < StoneShades.Length; shade++)
            {
                for (int variant = 0; variant < StoneVariants; variant++)
                {
                    var stone = new Material(material);
                    materials[MaterialIndex(shade, variant)] = stone;
                    stone.name = "Moshpit_Stone" + shade + "_" + variant;
                    string tint = stone.HasProperty("_Color") ? "_Color"
                        : (stone.HasProperty("_TintColor") ? "_TintColor" : null);
                    // A shader with neither tint property keeps an untinted copy, which still
                    // fills its slot.
                    if (tint == null) continue;
                    var colour = stone.GetColor(tint);
                    var shadeTint = StoneShades[shade];
                    var variantTint = VariantTints[variant];
                    // Multiplies the colours channel by channel and caps each at 1, keeping alpha.
                    // For example, base grey 0.5 with shade 3 (1.2, 1.18, 1.0) and variant 2 (1.1,
                    // 1.08, 1.02) gives (0.66, 0.637, 0.51).
                    stone.SetColor(tint, new Color(Mathf.Min(1f, colour.r * shadeTint.r * variantTint.r), Mathf.Min(1f, colour.g * shadeTint.g * variantTint.g), Mathf.Min(1f, colour.b * shadeTint.b * variantTint.b), colour.a));
                }
            }
            return materials;
        }
        catch
        {
            // Materials is not yet assigned at this point, so Shutdown could not reach these
            // copies; they are destroyed here before rethrowing.
            foreach (var m in materials) if (m != null) UnityEngine.Object.Destroy(m);
            throw;
        }
    }

    /// <summary>The first material on a stone source's mesh renderers that has a shader and is not snow, and, if asked, wears a texture.</summary>
    private static Material FindStone(ZNetScene scene, bool textured, out string from)
    {
        // Sources are scanned in StoneSources order, and renderers include inactive children; the
        // first material that passes every check wins.
        foreach (var source in StoneSources)
        {
            var prefab = scene.GetPrefab(source);
            if (prefab == null) continue;
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null || IsSnow(material)) continue;
                    if (textured && !(material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)) continue;
                    from = source;
                    return material;
                }
            }
        }
        // from is null exactly when no material is found.
        from = null;
        return null;
    }

    /// <summary>
    /// Set by Build from the graphics device, and read by BuildStones and AddWorn to decide whether
    /// worn meshes are made.
    /// </summary>
    internal static bool Drawn { get; private set; }

    /// <summary>
    /// Indexed by MaterialIndex. It is null when nothing is drawn or no stone material was found,
    /// and Show then leaves renderers without a material.
    /// </summary>
    internal static Material[] Materials { get; private set; }

    /// <summary>
    /// The shared source mesh for every Block; it must be set before any CombineInstance is made.
    /// </summary>
    internal static Mesh Cube { get; private set; }

    /// <summary>
    /// Case-insensitive substring match on the material's name or its shader's name.
    /// </summary>
    private static bool IsSnow(Material m) =>
        m.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
        m.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The patch of the stone's own texture the moshpit wears, picked by
    /// <see cref="StoneWear.Region"/> from the texture's brightness averaged
    /// over a 32 by 32 grid. The whole texture is used when it cannot be read.
    /// </summary>
    private static Rect StoneRegion(Material material)
    {
        var whole = new Rect(0f, 0f, 1f, 1f);
        var texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
        if (texture == null) return whole;

        // The active render target is restored in finally, whatever happens.
        var saved = RenderTexture.active;
        RenderTexture render = null;
        Texture2D pixels = null;
        try
        {
            // Blitting into a 128×128 target rescales the texture and lets ReadPixels read it even
            // when the source texture itself is not CPU-readable.
            render = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32);
            UnityEngine.Graphics.Blit(texture, render);
            RenderTexture.active = render;
            pixels = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            // ReadPixels copies from the active RenderTexture, which is why render is made active
            // first.
            pixels.ReadPixels(new Rect(0f, 0f, 128f, 128f), 0, 0, false);
            var shown = pixels.GetPixels32();

            var brightness = new float[32, 32];
            const float inverse = 1f / (255f * 16f);
            for (int i = 0; i < shown.Length; i++)
            {
                var c = shown[i];
                // Pixel i lies at x = i%128 and y = i/128. Each 4×4 block of pixels adds into one
                // of 32×32 cells, and luma is divided by 255×16, so each cell holds its mean
                // brightness from 0 to 1. For example, i = 1000 gives x 104, y 7, and so cell [26,
                // 1].
                brightness[(i % 128) / 4, (i / 128) / 4] += (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) * inverse;
            }
            return StoneWear.Region(brightness);
        }
        catch (Exception ex)
        {
            Log.Warn("Moshpit: the stone's texture could not be looked over (" + ex.Message + "); the whole of it is used.");
            return whole;
        }
        finally
        {
            RenderTexture.active = saved;
            if (render != null) RenderTexture.ReleaseTemporary(render);
            if (pixels != null) UnityEngine.Object.Destroy(pixels);
        }
    }

    /// <summary>
    /// The layout's stones as one collider per rotation group and, when drawn,
    /// one worn mesh per group and material.
    /// </summary>
    private static void BuildStones(Transform root, int layer)
    {
        // Stones are grouped by yaw so each group becomes one collider mesh and, per group and
        // material, one render mesh. This cuts the object count from one per stone to a few.
        var solid = new Dictionary<int, List<CombineInstance>>();
        var batches = new Dictionary<int, StoneBatch>();
        var stones = MoshpitLayout.Stones;
        for (int n = 0; n < stones.Length; n++)
        {
            var stone = stones[n];
            var at = new Vector3(stone.x, stone.y, stone.z);
            var size = new Vector3(stone.w, stone.h, stone.d);
            // Eight groups of 45 degrees each.
            int group = Mathf.Min(7,
                Mathf.FloorToInt(Mathf.Repeat(stone.yaw, 360f) / 45f));
            // Group keys are 0–7 for layout stones and 8 for the portal room, so at most nine
            // collider objects are made.
            if (!solid.TryGetValue(group, out var box)) solid[group] = box = new List<CombineInstance>();
            box.Add(Block(at, stone.yaw, size));
            // Each layout stone's wear comes from its index n, so the same layout always weathers
            // the same way.
            if (Drawn) AddWorn(batches, group, at, stone.yaw, size, stone.mat, StoneWear.For(n));
        }
        // The portals' room stones make a ninth group of their own.
        int next = stones.Length;
        MoshpitPortals.AddRoomStones((at, yaw, size, shade) =>
        {
            if (!solid.TryGetValue(8, out var box))
                solid[8] = box = new List<CombineInstance>();
            box.Add(Block(at, yaw, size));
            if (Drawn) AddWorn(batches, 8, at, yaw, size, shade, StoneWear.For(next++));
        });
        // Each collider mesh is tracked in TemplateMeshes, so Shutdown destroys it along with the
        // rest.
        foreach (var group in solid)
        {
            var all = SolidMesh(group.Value, "MoshpitSolid_" + group.Key);
            TemplateMeshes.Add(all);
            AddSolid(root, layer, all, "Solid_" + group.Key);
        }
        var worn = Meshes(batches, "Moshpit_");
        foreach (var (mesh, _) in worn) TemplateMeshes.Add(mesh);
        Show(root, layer, worn, "Stones_");
    }

    /// <summary>
    /// One stone as the combine asks for it: a unit cube turned and stretched
    /// by the transform alone.
    /// </summary>
    internal static CombineInstance Block(Vector3 at, float yaw, Vector3 size) => new CombineInstance
    {
        mesh = Cube,
        transform = Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), size),
    };

    /// <summary>
    /// Unity's cube primitive has 4 vertices per face across 6 faces.
    /// </summary>
    private const int CubeVertices = 24;

    /// <summary>
    /// Merges unit cubes placed by their transforms into one submesh. For example, 2800 blocks × 24
    /// = 67,200 vertices, which is over 65,000, so 32-bit indices are used. On failure the mesh is
    /// destroyed before rethrowing.
    /// </summary>
    internal static Mesh SolidMesh(List<CombineInstance> blocks, string name)
    {
        var mesh = new Mesh();
        try
        {
            mesh.name = name;
            // 32-bit indices only once the merged cubes pass 65000 vertices.
            mesh.indexFormat = blocks.Count * CubeVertices > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.CombineMeshes(blocks.ToArray(), true, true);
            mesh.RecalculateBounds();
            return mesh;
        }
        catch
        {
            UnityEngine.Object.Destroy(mesh);
            throw;
        }
    }

    /// <summary>
    /// A collider-only child with no renderer, so collision exists even when nothing is drawn.
    /// </summary>
    internal static void AddSolid(Transform root, int layer, Mesh mesh, string name)
    {
        var g = new GameObject(name);
        g.transform.SetParent(root, false);
        g.layer = layer;
        g.AddComponent<MeshCollider>().sharedMesh = mesh;
    }

    internal static void AddWorn(Dictionary<int, StoneBatch> batches, int group, Vector3 at, float yaw,
        Vector3 size, int shade, StoneWear.Weathering wear)
    {
        // One key per group and material; the material index is the key modulo the table's size.
        int key = group * StoneShades.Length * StoneVariants + MaterialIndex(Mathf.Clamp(shade, 0, StoneShades.Length - 1), wear.variant);
        if (!batches.TryGetValue(key, out var batch)) batches[key] = batch = new StoneBatch();

        // The hull is built around the origin, then turned and moved into place.
        int first = batch.vertices.Count;
        StoneWear.Build(new Vector3(size.x * wear.shrink.x, size.y * wear.shrink.y, size.z * wear.shrink.z),
            wear.seed, wear.wear, _stoneRegion,
            batch.vertices, batch.normals, batch.tangents, batch.uvs, batch.triangles);

        // The turn is only about the vertical axis, so the tangent's direction is rotated while
        // its w sign is kept.
        var q = Quaternion.Euler(0f, yaw + wear.turn, 0f);
        for (int i = first; i < batch.vertices.Count; i++)
        {
            batch.vertices[i] = at + q * batch.vertices[i];
            batch.normals[i] = q * batch.normals[i];
            var tangent = batch.tangents[i];
            var spun = q * new Vector3(tangent.x, tangent.y, tangent.z);
            batch.tangents[i] = new Vector4(spun.x, spun.y, spun.z, tangent.w);
        }
    }

    /// <summary>
    /// One mesh per batch, paired with the index of the material it wears.
    /// Everything made is destroyed again if any of it fails.
    /// </summary>
    internal static List<KeyValuePair<Mesh, int>> Meshes(Dictionary<int, StoneBatch> batches, string name)
    {
        // Batch keys are group×12 + material index, so the key modulo 12 gives back the material.
        int materialCount = StoneShades.Length * StoneVariants;
        var meshes = new List<KeyValuePair<Mesh, int>>();
        try
        {
            foreach (var group in batches)
            {
                var batch = group.Value;
                var mesh = new Mesh();
                try
                {
                    mesh.name = name + group.Key;
                    // The 32-bit check counts this batch's vertices, since each batch becomes its
                    // own mesh.
                    mesh.indexFormat = batch.vertices.Count > 65000
                        ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16;
                    mesh.SetVertices(batch.vertices);
                    mesh.SetNormals(batch.normals);
                    mesh.SetTangents(batch.tangents);
                    mesh.SetUVs(0, batch.uvs);
                    mesh.SetTriangles(batch.triangles, 0);
                    mesh.RecalculateBounds();
                    // Passing true drops the CPU-side copy after upload, so these render meshes
                    // can no longer be read from script.
                    mesh.UploadMeshData(true);
                    meshes.Add(new KeyValuePair<Mesh, int>(mesh, group.Key % materialCount));
                }
                catch
                {
                    UnityEngine.Object.Destroy(mesh);
                    throw;
                }
            }
            return meshes;
        }
        catch
        {
            foreach (var pair in meshes) if (pair.Key != null) UnityEngine.Object.Destroy(pair.Key);
            throw;
        }
    }

    /// <summary>One renderer per worn mesh, wearing its material when there is one.</summary>
    internal static void Show(Transform root, int layer, List<KeyValuePair<Mesh, int>> meshes, string name)
    {
        // Renderer names follow list order, so Stones_0, Stones_1 and so on match the order of the
        // batches' dictionary enumeration.
        for (int i = 0; i < meshes.Count; i++)
        {
            var g = new GameObject(name + i);
            g.transform.SetParent(root, false);
            g.layer = layer;
            g.AddComponent<MeshFilter>().sharedMesh = meshes[i].Key;
            var renderer = g.AddComponent<MeshRenderer>();
            if (Materials != null) renderer.sharedMaterial = Materials[meshes[i].Value];
        }
    }

    // --- the Vegvisir stone -------------------------------------------------
    //
    // A worn standing stone with glowing runes on its front and back faces.

    /// <summary>The standing stone's width, height and depth.</summary>
    public static readonly Vector3 VegvisirSize = new Vector3(3.6f, 8.4f, 1.5f);

    /// <summary>How far the stone sinks into the ground.</summary>
    private const float VegvisirSink = 0.3f;

    /// <summary>
    /// The collider is always added, while the drawn mesh and runes are skipped on a headless
    /// device.
    /// </summary>
    private static void BuildVegvisir(Transform root, int layer, bool drawn, Material[] materials)
    {
        var size = VegvisirSize;
        // The stone stands on the ground, sunk a little into it.
        var lift = new Vector3(0f, size.y / 2f - VegvisirSink, 0f);
        var box = root.gameObject.AddComponent<BoxCollider>();
        box.center = lift;
        box.size = size;
        Log.Debug("Moshpit Vegvisir: a carved standing stone, " + size.x.ToString("0.#", CultureInfo.InvariantCulture) +
            " by " + size.y.ToString("0.#", CultureInfo.InvariantCulture) + " m.");
        if (!drawn) return;

        var group = new GameObject("Vegvisir");
        group.transform.SetParent(root, false);
        group.transform.localPosition = lift;
        group.layer = layer;

        var points = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<Vector4>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        // A fixed seed and full wear make the standing stone look the same every time it is built.
        StoneWear.Build(size, 4242, 1f, _stoneRegion, points, normals, tangents, uvs, triangles);

        var mesh = new Mesh();
        TemplateMeshes.Add(mesh);
        mesh.name = "MoshpitVegvisir";
        mesh.SetVertices(points);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        mesh.UploadMeshData(true);

        var filter = group.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        var renderer = group.AddComponent<MeshRenderer>();
        // MaterialIndex(2, 0) = 6: the third shade with the first variant.
        if (materials != null) renderer.sharedMaterial = materials[MaterialIndex(2, 0)];

        var runes = RuneTexture();
        // Without a rune texture or sprite shader the stone stands uncarved and no error is
        // raised.
        if (runes == null || RelicFx.SpriteShader == null) return;
        foreach (float side in new[] { -1f, 1f })
        {
            var face = RelicFx.Quad(group.transform, side < 0f ? "Runes_Front" : "Runes_Back", runes, RuneGlow);
            face.layer = layer;
            // Faces sit at z = ±(0.75 + 0.035) = ±0.785, just outside the 1.5 m depth; the back
            // face is turned 180° so it faces away from the front.
            face.transform.localPosition = new Vector3(0f, 0.2f, side * (size.z / 2f + 0.035f));
            face.transform.localRotation = Quaternion.Euler(0f, side < 0f ? 0f : 180f, 0f);
            // With the default size the rune panel covers 2.59 by 6.55 m of the 3.6 by 8.4 m
            // stone.
            face.transform.localScale = new Vector3(size.x * 0.72f, size.y * 0.78f, 1f);
        }
    }

    /// <summary>
    /// Built once and cached in _runes across scenes until Shutdown destroys it.
    /// </summary>
    private static Texture2D RuneTexture()
    {
        if (_runes != null) return _runes;
        var mask = RuneCarving.Mask(256, 512, 7);
        var pixels = new Color32[256 * 512];
        for (int y = 0; y < 512; y++)
            for (int x = 0; x < 256; x++)
                pixels[y * 256 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(mask[x, y]) * 255f));
        var texture = new Texture2D(256, 512, TextureFormat.RGBA32, true);
        try
        {
            texture.name = "MoshpitRunes";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.SetPixels32(pixels);
            // Mipmaps are generated before the CPU copy is released; after this the texture cannot
            // be read or changed from script.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return _runes = texture;
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    private static Texture2D _runes;

    /// <summary>
    /// Registers both prefabs with the scene, or neither: a foreign prefab
    /// under either name stops it, and a failure part way rolls back.
    /// </summary>
    private static bool Register(ZNetScene scene)
    {
        // Throws if the index field cannot be read; Setup catches the exception and records the
        // scene as failed.
        var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>
            ?? throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");
        var owned = new[] { _arena, _stone };
        foreach (var prefab in owned)
        {
            // Collisions are checked again just before writing, so a name taken between Setup's
            // checks and here still stops registration with nothing added.
            int hash = prefab.name.GetStableHashCode();
            if (FindCollision(scene, hash, prefab, out GameObject foreign))
            {
                ReportCollision(prefab.name, hash, foreign);
                _registrationCollision = true;
                return false;
            }
        }

        var added = new List<GameObject>();
        var bound = new List<KeyValuePair<int, GameObject>>();
        try
        {
            foreach (var prefab in owned)
            {
                // Repeated registration in the same scene adds nothing that is already there.
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                    added.Add(prefab);
                }
                int hash = prefab.name.GetStableHashCode();
                // Only empty slots or slots holding a destroyed object are written, and only those
                // writes are recorded for rollback.
                if (!named.TryGetValue(hash, out GameObject existing) || existing == null)
                {
                    named[hash] = prefab;
                    bound.Add(new KeyValuePair<int, GameObject>(hash, prefab));
                }
            }
            return true;
        }
        catch
        {
            // Rollback removes only entries that this call bound and that still point at our
            // object.
            foreach (var pair in bound)
                if (named.TryGetValue(pair.Key, out GameObject now) && ReferenceEquals(now, pair.Value)) named.Remove(pair.Key);
            foreach (var prefab in added) scene.m_prefabs.Remove(prefab);
            throw;
        }
    }

    /// <summary>
    /// Checks the name index first, then scans the prefab list and recomputes each name's hash. The
    /// owned object itself never counts as foreign; when owned is null, any live prefab with that
    /// hash does.
    /// </summary>
    private static bool FindCollision(ZNetScene scene, int hash, GameObject owned, out GameObject foreign)
    {
        foreign = null;
        var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
        if (named != null && named.TryGetValue(hash, out GameObject indexed) && indexed != null &&
            !ReferenceEquals(indexed, owned))
        {
            foreign = indexed;
            return true;
        }
        foreach (var candidate in scene.m_prefabs)
        {
            if (candidate == null || ReferenceEquals(candidate, owned)) continue;
            if (candidate.name.GetStableHashCode() == hash)
            {
                foreign = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Switches off the "Moshpits" entry in WorldHealth and logs a localized diagnostic. When the
    /// foreign object has already been destroyed, its name is replaced by a localized placeholder.
    /// </summary>
    private static void ReportCollision(string prefabName, int hash, GameObject foreign)
    {
        WorldHealth.Off("Moshpits");
        Log.Error(LocalizationRuntime.Diagnostic("diagnostic.moshpit.collision", new()
        {
            ["prefab"] = prefabName,
            ["hash"] = hash.ToString(),
            ["foreign"] = foreign != null ? foreign.name : LocalizationRuntime.ByKey("diagnostic.object.destroyed")
        }));
    }

    /// <summary>
    /// Tolerates a null scene and an unreadable index. An index entry is removed only while it
    /// still points at our template, so a foreign prefab under the same hash is left alone.
    /// </summary>
    private static void UnregisterFrom(ZNetScene scene)
    {
        if (scene == null) return;
        var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
        foreach (var prefab in new[] { _arena, _stone })
        {
            if (prefab == null) continue;
            scene.m_prefabs.Remove(prefab);
            int hash = prefab.name.GetStableHashCode();
            if (named != null && named.TryGetValue(hash, out GameObject current) && ReferenceEquals(current, prefab))
                named.Remove(hash);
        }
    }

    /// <summary>
    /// Unregisters first so the scene holds no references to objects about to be destroyed.
    /// Destroying the holder also destroys both templates beneath it. Afterwards every field is
    /// back to its initial value, and the next Setup builds everything again.
    /// </summary>
    public static void Shutdown()
    {
        UnregisterFrom(ZNetScene.instance);
        if (_holder != null)
        {
            // Only materials found in our own tree are destroyed.
            RelicFx.DestroyOwnedMaterials(_holder);
            UnityEngine.Object.Destroy(_holder);
        }
        foreach (var mesh in TemplateMeshes)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        TemplateMeshes.Clear();
        if (Materials != null)
            foreach (var m in Materials)
                if (m != null) UnityEngine.Object.Destroy(m);
        if (_runes != null) UnityEngine.Object.Destroy(_runes);
        MoshpitPortals.Shutdown();
        _holder = null;
        _arena = null;
        _stone = null;
        _runes = null;
        Materials = null;
        Cube = null;
        Drawn = false;
        _stoneRegion = new Rect(0f, 0f, 1f, 1f);
        _attemptedScene = null;
        _availableScene = null;
        _registrationCollision = false;
        _setupFailed = false;
    }

    /// <summary>Tints of the stone material, one per shade.</summary>
    private static readonly Color[] StoneShades =
    {
        new Color(0.82f, 0.90f, 0.82f),
        new Color(1.00f, 1.05f, 0.92f),
        new Color(0.72f, 0.79f, 0.74f),
        new Color(1.20f, 1.18f, 1.00f),
    };

    /// <summary>How many weathering variants each shade has.</summary>
    internal const int StoneVariants = 3;

    /// <summary>How far apart the stones read within a shade.</summary>
    private static readonly Color[] VariantTints =
    {
        new Color(0.84f, 0.88f, 0.84f),
        new Color(1.00f, 1.00f, 1.00f),
        new Color(1.10f, 1.08f, 1.02f),
    };

    /// <summary>
    /// Every mesh made here is added, the copied cube included, so Shutdown can destroy them all;
    /// the set also prevents double entries.
    /// </summary>
    private static readonly HashSet<Mesh> TemplateMeshes = new HashSet<Mesh>();

    /// <summary>The part of the stone's texture its wall stones wear, chosen by <see cref="MoshpitPrefabs.StoneRegion"/>.</summary>
    private static Rect _stoneRegion = new Rect(0f, 0f, 1f, 1f);

    /// <summary>The runes' glow: a pale ice blue.</summary>
    private static readonly Color RuneGlow = new Color(0.55f, 0.85f, 1f, 0.90f);

    /// <summary>
    /// Parallel lists for one merged mesh; triangle indices refer to vertices in the same batch,
    /// and AddWorn places only the vertices each stone appends.
    /// </summary>
    internal sealed class StoneBatch
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<Vector3> normals = new List<Vector3>();
        public readonly List<Vector4> tangents = new List<Vector4>();
        public readonly List<Vector2> uvs = new List<Vector2>();
        public readonly List<int> triangles = new List<int>();
    }
}
