using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ClanWars.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClanWars
{
    /// <summary>
    /// Loads every picture, banner and model Clan Wars ships with. The art lives in
    /// one embedded resource per piece, so the mod is the single DLL and nothing
    /// alongside it.
    /// 
    /// A piece that cannot be loaded falls back to a plain stand-in or to nothing and
    /// is reported once, so a bad build still stands up. When the process has no
    /// graphics device at all, pictures and materials load as missing without being
    /// reported.
    /// </summary>
    public static class ClanArt
    {
        private const string Prefix = "ClanWars.Art/";

        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string[]> MeshMaterials = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static Dictionary<string, string> _resources;
        private static Sprite _plain;

        /// <summary>
        /// Whether the running game brought a graphics device up. A dedicated
        /// server running without graphics has none, and textures, materials and
        /// models are then not built.
        /// </summary>
        public static bool HasGraphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        #region Sprites

        /// <summary>A map pin, falling back to the stock pin and then to a plain disc.</summary>
        public static Sprite Pin(string name)
        {
            // An empty name returns nothing rather than the fallback pin.
            if (string.IsNullOrEmpty(name)) return null;
            return LoadSprite("mappins/" + name + ".png") ?? LoadSprite("mappins/cw_pin_fallback.png") ?? Plain();
        }

        /// <summary>The icon drawn for a relic.</summary>
        public static Sprite RelicIcon(string key) => LoadSprite("relics/" + key + "/icon.png");

        /// <summary>
        /// Any picture as a sprite, pixels-per-unit 100 and a 0.5 centred pivot.
        /// </summary>
        public static Sprite LoadSprite(string path)
        {
            if (Sprites.TryGetValue(path, out var cached)) return cached;
            var texture = Texture(path, false);
            // A failed load is cached as null too, so a missing picture is looked up once, not on
            // every call.
            cached = texture != null
                ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f)
                : null;
            if (cached != null) cached.name = Path.GetFileNameWithoutExtension(path);
            Sprites[path] = cached;
            return cached;
        }

        /// <summary>
        /// A greyscale copy of a picture: each pixel replaced by its luminance,
        /// its alpha kept.
        /// </summary>
        public static Sprite LoadGreySprite(string path)
        {
            var key = path + "#grey";
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            var texture = Texture(path, false);
            cached = null;
            // GetPixels32 needs CPU-readable pixels, so an unreadable texture yields a cached null
            // rather than a greyscale copy.
            if (texture != null && texture.isReadable)
            {
                var pixels = texture.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var px = pixels[i];
                    // Rec. 601 luma weights; they sum to 1, so white stays 255. Example: pure red
                    // (255,0,0) gives round(76.245) = 76.
                    var luma = (byte)Mathf.Clamp(Mathf.RoundToInt(px.r * 0.299f + px.g * 0.587f + px.b * 0.114f), 0, 255);
                    pixels[i] = new Color32(luma, luma, luma, px.a);
                }

                // The copy is made RGBA32 with mipmaps like the source textures, and keeps the
                // source's wrap, filter and anisotropy so it draws the same way.
                var grey = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true)
                {
                    name = path + " (grey)",
                    wrapMode = texture.wrapMode,
                    filterMode = texture.filterMode,
                    anisoLevel = texture.anisoLevel,
                };
                grey.SetPixels32(pixels);
                grey.Apply();
                cached = Sprite.Create(grey, new Rect(0, 0, grey.width, grey.height), new Vector2(0.5f, 0.5f), 100f);
                cached.name = Path.GetFileNameWithoutExtension(path) + "_grey";
            }
            Sprites[key] = cached;
            return cached;
        }

        /// <summary>A nine-sliced sprite with the same border on every side.</summary>
        public static Sprite LoadSliced(string path, float border)
        {
            // The border goes into the cache key with the invariant culture so the same border
            // always gives the same key regardless of the system's decimal separator.
            var key = path + "#" + border.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (Sprites.TryGetValue(key, out var cached)) return cached;
            var texture = Texture(path, false);
            cached = texture != null
                ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                    new Vector4(border, border, border, border))
                : null;
            if (cached != null) cached.name = Path.GetFileNameWithoutExtension(path);
            Sprites[key] = cached;
            return cached;
        }

        /// <summary>A parchment-coloured disc with a dark rim - the last fallback for a pin.</summary>
        private static Sprite Plain()
        {
            if (_plain != null) return _plain;
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[64 * 64];
            // 31.5 is the centre of a 64-pixel grid, so r is the distance from centre as a
            // fraction of the radius: above 1 is transparent, 0.8 to 1 is the dark rim.
            const float c = 31.5f;
            for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                pixels[y * 64 + x] = r > 1f
                    ? new Color32(0, 0, 0, 0)
                    : r > 0.8f
                        ? new Color32(30, 22, 15, 255)
                        : new Color32(234, 226, 208, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            _plain = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            return _plain;
        }

        #endregion

        #region Textures, materials, models

        /// <summary>A loaded, cached texture.</summary>
        public static Texture2D Texture(string path, bool repeat)
        {
            if (Textures.TryGetValue(path, out var cached)) return cached;
            cached = null;
            if (HasGraphics)
            {
                var bytes = Read(path);
                if (bytes != null)
                {
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        name = path,
                        wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp,
                        filterMode = FilterMode.Trilinear,
                        anisoLevel = 2,
                    };
                    // LoadImage resizes the 2x2 placeholder to the decoded image's size; on
                    // failure the unused texture is destroyed so it does not leak.
                    if (ImageConversion.LoadImage(texture, bytes)) cached = texture;
                    else UnityEngine.Object.Destroy(texture);
                }
                // Without graphics nothing is reported, so a server log stays quiet; the null is
                // still cached below.
                if (cached == null) Report(path);
            }
            Textures[path] = cached;
            return cached;
        }

        /// <summary>A named Clan Wars material, painted with its own picture where one ships.</summary>
        public static Material Material(string name)
        {
            if (Materials.TryGetValue(name, out var cached)) return cached;
            cached = null;
            if (HasGraphics)
            {
                // Falls back in order: the legacy diffuse shader, then a material borrowed from a
                // game item, then the sprite shader; if none exists the material is cached as
                // null.
                var shader = Usable(Shader.Find("Legacy Shaders/Diffuse"));
                var item = shader == null ? ItemSurface() : null;
                if (shader == null && item == null) shader = Usable(Shader.Find("Sprites/Default"));
                if (shader != null || item != null)
                {
                    // A material borrowed from a game item keeps its lighting but
                    // has its baked detail maps cleared before the picture goes on.
                    cached = item != null ? Plain(new Material(item)) : new Material(shader);
                    cached.name = "CW_" + name;
                    var albedo = Texture("materials/" + name + ".png", true);
                    if (albedo != null) cached.mainTexture = albedo;
                }
            }
            Materials[name] = cached;
            return cached;
        }

        /// <summary>A supported shader that is not a hidden one, or nothing.</summary>
        private static Shader Usable(Shader shader) =>
            shader != null && shader.isSupported && !shader.name.StartsWith("Hidden/", StringComparison.Ordinal)
                ? shader : null;

        /// <summary>The game's own surface material, borrowed off the mesh of an in-world item.</summary>
        private static Material ItemSurface()
        {
            // Before ObjectDB is up this gives nothing, and the null shader path is taken.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
            if (item == null) return null;
            foreach (var mesh in item.GetComponentsInChildren<MeshRenderer>(true))
                if (mesh.sharedMaterial != null && mesh.sharedMaterial.HasProperty("_MainTex"))
                    return mesh.sharedMaterial;
            return null;
        }

        /// <summary>A borrowed material with its detail maps cleared and its tint set to white.</summary>
        private static Material Plain(Material m)
        {
            // A borrowed material is a copy (new Material(item)), so clearing its maps here leaves
            // the item's own material untouched.
            foreach (var map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap" })
                if (m.HasProperty(map)) m.SetTexture(map, null);
            if (m.HasProperty("_Color")) m.color = Color.white;
            return m;
        }

        /// <summary>
        /// A simple Wavefront model, read into a mesh. The material names its parts
        /// give in "usemtl" come back out through the second result, one per sub-mesh
        /// and in order.
        /// </summary>
        public static Mesh Model(string path, out string[] materials)
        {
            if (Meshes.TryGetValue(path, out var cached))
            {
                // A cached mesh returns the materials recorded with it, which are null for a
                // failed load.
                MeshMaterials.TryGetValue(path, out materials);
                return cached;
            }
            cached = null;
            materials = null;
            var bytes = Read(path);
            if (bytes != null)
            {
                try
                {
                    // Any parse error in the text (bad number, index past the end) is caught and
                    // logged, and the model is treated as missing.
                    cached = ParseObj(Path.GetFileNameWithoutExtension(path), System.Text.Encoding.UTF8.GetString(bytes), out materials);
                }
                catch (Exception ex)
                {
                    Log.Warn("Clan Wars art " + path + " could not be read: " + ex.Message);
                }
            }
            if (cached == null) Report(path);
            Meshes[path] = cached;
            MeshMaterials[path] = materials;
            return cached;
        }

        /// <summary>A mesh and its named surfaces as one object under the given parent.</summary>
        public static GameObject Build(string path, string name, Transform parent, int layer)
        {
            var mesh = Model(path, out var names);
            // The mesh is built even without graphics so it is cached, but no object is made from
            // it.
            if (mesh == null || !HasGraphics) return null;
            var holder = new GameObject(name);
            holder.layer = layer;
            holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var shown = holder.AddComponent<MeshRenderer>();
            var shown_materials = new Material[names != null ? names.Length : 1];
            // Without material names, a single "iron" material is used for the one sub-mesh.
            for (var i = 0; i < shown_materials.Length; i++) shown_materials[i] = Material(names != null ? names[i] : "iron");
            shown.sharedMaterials = shown_materials;
            shown.shadowCastingMode = ShadowCastingMode.On;
            shown.receiveShadows = true;
            return holder;
        }

        /// <summary>
        /// Enough of the Wavefront format for a hand-modelled prop: positions, texture
        /// coordinates and faces, with a sub-mesh per material selection. Polygons are
        /// fanned into triangles, a slash's extra indices are ignored, and normals are
        /// recalculated.
        /// </summary>
        private static Mesh ParseObj(string name, string text, out string[] materials)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var outVertices = new List<Vector3>();
            var outUv = new List<Vector2>();
            var cache = new Dictionary<long, int>();
            var triangles = new List<List<int>>();
            var groups = new List<string>();
            List<int> current = null;
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "v":
                        vertices.Add(new Vector3(float.Parse(parts[1], culture), float.Parse(parts[2], culture), float.Parse(parts[3], culture)));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(float.Parse(parts[1], culture), float.Parse(parts[2], culture)));
                        break;
                    case "usemtl":
                        current = new List<int>();
                        triangles.Add(current);
                        // A bare "usemtl" with no name falls back to "iron", the same default
                        // Build uses.
                        groups.Add(parts.Length > 1 ? parts[1] : "iron");
                        break;
                    case "f":
                        // Faces before any "usemtl" still need a sub-mesh, so one named "iron" is
                        // opened for them; this keeps the material list one entry per sub-mesh.
                        if (current == null)
                        {
                            current = new List<int>();
                            triangles.Add(current);
                            groups.Add("iron");
                        }
                        var corners = new int[parts.Length - 1];
                        for (var c = 1; c < parts.Length; c++)
                        {
                            var slash = parts[c].Split('/');
                            // Indices are 1-based in the file. Negative (relative) indices are not
                            // handled and land out of range of the list.
                            var v = int.Parse(slash[0], culture) - 1;
                            var t = slash.Length > 1 && slash[1].Length > 0 ? int.Parse(slash[1], culture) - 1 : -1;
                            // The key packs the position index into the high 32 bits and the
                            // texture index plus one into the low 32, so a corner with no texture
                            // coordinate (t = -1) keys as 0 and never collides with one using the
                            // first coordinate (keyed as 1). Example: "5/3" gives v = 4, t = 2,
                            // key = (4 << 32) | 3.
                            var key = ((long)v << 32) | (uint)(t + 1);
                            // Each distinct position and texture pair becomes one output vertex,
                            // shared by every face that names the same pair, so a corner repeated
                            // across faces is written once.
                            if (!cache.TryGetValue(key, out var index))
                            {
                                index = outVertices.Count;
                                outVertices.Add(vertices[v]);
                                outUv.Add(t >= 0 ? uvs[t] : Vector2.zero);
                                cache[key] = index;
                            }
                            corners[c - 1] = index;
                        }
                        // Fans the polygon from its first corner: a quad 0,1,2,3 becomes triangles
                        // 0,1,2 and 0,2,3. A face with fewer than three corners adds nothing.
                        for (var c = 1; c + 1 < corners.Length; c++)
                        {
                            current.Add(corners[0]);
                            current.Add(corners[c]);
                            current.Add(corners[c + 1]);
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = name };
            // The default 16-bit index format holds at most 65535 vertices, so larger meshes
            // switch to 32-bit indices before any are set.
            if (outVertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(outVertices);
            mesh.SetUVs(0, outUv);
            // The sub-mesh count must be set before SetTriangles is called with an index up to it.
            mesh.subMeshCount = triangles.Count;
            for (var i = 0; i < triangles.Count; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            materials = groups.ToArray();
            return mesh;
        }

        /// <summary>
        /// Resource names are indexed once, on first read, with backslashes turned to forward
        /// slashes and the prefix stripped, so paths match case-insensitively whichever separator
        /// the build used.
        /// </summary>
        private static byte[] Read(string path)
        {
            if (_resources == null)
            {
                _resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var resource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    var normalised = resource.Replace('\\', '/');
                    if (normalised.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                        _resources[normalised.Substring(Prefix.Length)] = resource;
                }
            }
            // An unknown path returns null; callers report it as missing.
            if (!_resources.TryGetValue(path, out var full)) return null;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(full);
            if (stream == null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }

        private static void Report(string path)
        {
            // HashSet.Add returns false for a path already seen, so each missing piece is warned
            // about once until Shutdown clears the set.
            if (Missing.Add(path)) Log.Warn("Clan Wars art missing: " + path + " - a plain stand-in is used.");
        }

        #endregion

        /// <summary>
        /// Destroys every cached Unity object and empties all caches, so the next load after this
        /// starts over, including the resource index and the missing-piece reports.
        /// </summary>
        public static void Shutdown()
        {
            foreach (var sprite in Sprites.Values) if (sprite) UnityEngine.Object.Destroy(sprite);
            Sprites.Clear();
            // The plain disc's texture is not in the texture cache, so it is destroyed here
            // alongside its sprite.
            if (_plain) { var texture = _plain.texture; UnityEngine.Object.Destroy(_plain); if (texture) UnityEngine.Object.Destroy(texture); _plain = null; }
            foreach (var material in Materials.Values) if (material) UnityEngine.Object.Destroy(material);
            Materials.Clear();
            foreach (var mesh in Meshes.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            Meshes.Clear();
            MeshMaterials.Clear();
            // Textures go last, after the sprites and materials that use them.
            foreach (var texture in Textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
            Textures.Clear();
            Missing.Clear();
            _resources = null;
        }
    }
}
