using System;
using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// Builds a relic's look: the inventory icon, drawn as a gold medallion carrying the
    /// emblem item's own icon, and the ground item, dressed as a gold pendant with an
    /// enamel face on each side and the emblem on both faces. Everything created here is
    /// owned by the plugin and released in Shutdown.
    /// </summary>
    public static class RelicLooks
    {
        /// <summary>
        /// These sets hold every object made here so Shutdown can destroy them; a HashSet keeps an
        /// object from being counted twice.
        /// </summary>
        private static readonly HashSet<Material> OwnedMaterials = new HashSet<Material>();
        private static readonly HashSet<Sprite> OwnedSprites = new HashSet<Sprite>();
        private static readonly HashSet<Texture2D> OwnedTextures = new HashSet<Texture2D>();

        /// <summary>
        /// Each list is ordered by preference; EmblemOf takes the first name that exists as a
        /// prefab carrying an ItemDrop. A key absent from this table gets no emblem.
        /// </summary>
        private static readonly Dictionary<string, string[]> Emblems = new Dictionary<string, string[]>
        {
            { "Ullr", new[] { "BowHuntsman", "BowFineWood", "Bow" } },
            { "Loki", new[] { "KnifeSkollAndHati", "KnifeBlackMetal", "KnifeCopper", "KnifeFlint" } },
            { "Tyr", new[] { "SwordIron", "SwordSilver", "SwordBronze" } },
            { "Thor", new[] { "SledgeIron", "MaceIron", "MaceBronze", "Club" } },
            { "Freyja", new[] { "StaffFireball", "StaffIceShards", "StaffGreenRoots" } },
            { "Vidarr", new[] { "AxeIron", "AxeBronze", "AxeFlint" } },
            { "Gefjon", new[] { "Barley", "Cultivator" } },
            { "Jord", new[] { "PickaxeIron", "PickaxeBronze", "PickaxeAntler" } },
            { "Njord", new[] { "Coins" } },
            { "Frigg", new[] { "Hammer" } },
            { "Heimdall", new[] { "CrossbowArbalest" } },
            { "Baldr", new[] { "AtgeirBlackmetal", "AtgeirIron", "SpearBronze" } },
            { "Skadi", new[] { "AxeBlackMetal", "Battleaxe", "AxeIron" } },
            { "Idunn", new[] { "Cloudberry", "Blueberries", "Raspberry" } },
            { "Aegir", new[] { "MeadTasty", "MeadHealthMinor" } },
            { "Mimir", new[] { "Eitr", "BlackCore", "Crystal" } },
        };

        private static readonly Color GoldTint = new Color(1f, 0.8f, 0.35f);
        private static readonly Color DarkGold = new Color(0.5f, 0.32f, 0.09f);
        private static readonly Color LightGold = new Color(1f, 0.9f, 0.52f);
        private static readonly Color Groove = new Color(0.3f, 0.18f, 0.05f);

        /// <summary>The relic's enamel colour: dark red for the first category, green for the others.</summary>
        public static Color EnamelOf(RelicCategory c)
        {
            switch (c)
            {
                // Every category except Buff falls to the default green, including any category
                // added later.
                case RelicCategory.Buff: return new Color(0.62f, 0.14f, 0.08f);
                default: return new Color(0.12f, 0.45f, 0.24f);
            }
        }

        /// <summary>
        /// The component emblem for a definition, found by walking its emblem list in order
        /// and taking the first prefab that exists and carries an ItemDrop. A relic whose
        /// list names nothing found gets no emblem at all.
        /// </summary>
        public static GameObject EmblemOf(RelicDef def, Dictionary<string, GameObject> prefabs)
        {
            string[] ids;
            // A key missing from the table has no emblem and returns null, as does a list where no
            // name resolves.
            if (!Emblems.TryGetValue(def.Key, out ids)) return null;
            foreach (var id in ids)
            {
                GameObject prefab;
                if (prefabs.TryGetValue(id, out prefab) && prefab != null && prefab.GetComponent<ItemDrop>() != null)
                    return prefab;
            }
            return null;
        }

        /// <summary>
        /// The shared gold material: a copy of the coin prefab's first material, otherwise a
        /// gold-tinted "Legacy Shaders/Diffuse" material, otherwise a copy of the base
        /// item's own material.
        /// </summary>
        public static Material Gold(Dictionary<string, GameObject> prefabs, GameObject baseItem)
        {
            // The coin material is copied, never changed in place, so the coin prefab keeps its
            // own look.
            var coin = prefabs.TryGetValue("Coins", out var c) && c != null ? FirstMaterial(c) : null;
            Material gold = null;
            if (coin != null) gold = new Material(coin);
            else
            {
                // no coin material to copy: use the diffuse shader explicitly tinted,
                // rather than a new material with no shader
                var shader = Shader.Find("Legacy Shaders/Diffuse");
                if (shader != null)
                    gold = new Material(shader) { color = GoldTint };
                else if (baseItem != null && FirstMaterial(baseItem) != null)
                    gold = new Material(FirstMaterial(baseItem));
            }
            // Callers must accept a null result when there is no coin material, no diffuse shader
            // and no base item material.
            if (gold == null) return null;
            gold.name = "CW_RelicGold";
            Glow(gold, GoldTint * 0.2f);
            OwnedMaterials.Add(gold);
            return gold;
        }

        /// <summary>
        /// The medallion's enamel material: the same gold with its colour changed to the
        /// enamel, and a faint glow of it.
        /// </summary>
        private static Material Enamel(Material gold, RelicCategory category)
        {
            var colour = EnamelOf(category);
            Material m;
            // The enamel is a copy of the gold with a new colour, so it keeps the gold's shader;
            // without a _Color property it falls back to Sprites/Default.
            if (gold != null && gold.HasProperty("_Color")) m = new Material(gold) { color = colour };
            else
            {
                var shader = Shader.Find("Sprites/Default");
                // With no shader at all the gold itself is returned, so the faces show gold and
                // nothing new is created.
                if (shader == null) return gold;
                m = new Material(shader) { color = colour };
            }
            m.name = "CW_RelicEnamel_" + category;
            Glow(m, colour * 0.25f);
            // The returned gold belongs to Gold and is already tracked; only a new enamel material
            // is added.
            if (!ReferenceEquals(m, gold)) OwnedMaterials.Add(m);
            return m;
        }

        private static void Glow(Material m, Color c)
        {
            // Shaders with no emission property are left without glow.
            if (!m.HasProperty("_EmissionColor")) return;
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c);
        }

        private static Material FirstMaterial(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        /// <summary>
        /// Turns one relic item into its visible ground form: the item's own renderers are
        /// hidden and a pendant is added, a gold disc with an enamel face on each side and a
        /// gold bail on top, carrying the emblem on both faces when one was found.
        /// </summary>
        public static void Dress(GameObject item, RelicDef def, GameObject emblem, Material gold)
        {
            // The pendant is centred on the mesh bounds of the hidden item; with no meshes it sits
            // at the item's origin.
            var centre = LocalBounds(item.transform, item.transform, out var itemBounds) ? itemBounds.center : Vector3.zero;
            foreach (var r in item.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers stay on so the item's effects remain visible while its meshes
                // are hidden.
                if (r is ParticleSystemRenderer) continue;
                r.enabled = false;
            }
            var pendant = new GameObject("Pendant").transform;
            pendant.SetParent(item.transform, false);
            pendant.localPosition = centre;
            pendant.gameObject.layer = item.layer;
            var enamel = Enamel(gold, def.Category);
            // A Unity cylinder stands along Y; rotating 90 degrees about X lays it so its faces
            // point along local Z.
            var flat = Quaternion.Euler(90f, 0f, 0f);
            Part(PrimitiveType.Cylinder, pendant, Vector3.zero, flat, new Vector3(0.24f, 0.012f, 0.24f), gold);
            // The enamel discs sit 0.0125 either side of centre, just beyond the gold disc, whose
            // half height of 0.012 scale (cylinder height 2) is 0.012, so they show on top and
            // avoid z-fighting.
            Part(PrimitiveType.Cylinder, pendant, new Vector3(0f, 0f, -0.0125f), flat, new Vector3(0.19f, 0.002f, 0.19f), enamel);
            Part(PrimitiveType.Cylinder, pendant, new Vector3(0f, 0f, 0.0125f), flat, new Vector3(0.19f, 0.002f, 0.19f), enamel);
            Part(PrimitiveType.Sphere, pendant, new Vector3(0f, 0.132f, 0f), Quaternion.identity, Vector3.one * 0.045f, gold);
            if (emblem == null) return;
            Emblem(emblem, pendant, -1f, gold);
            Emblem(emblem, pendant, 1f, gold);
        }

        /// <summary>One primitive part of the medallion, without a collider, given a shared material.</summary>
        private static void Part(PrimitiveType type, Transform parent, Vector3 pos,
            Quaternion rot, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once, so no physics shape from the
            // decoration affects the item.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = type.ToString();
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            if (mat != null)
                go.GetComponent<Renderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// The emblem on one face of the pendant: a clone of the item prefab, stripped to its
        /// meshes and renderers and given the gold material. It is turned so that its
        /// thinnest axis faces out, tilted 45 degrees when it is long and narrow, turned
        /// about for the back face, scaled to fit and laid against that face.
        /// </summary>
        private static void Emblem(GameObject source, Transform root, float side, Material gold)
        {
            var clone = UnityEngine.Object.Instantiate(source, root);
            clone.name = "Emblem";
            Strip(clone);
            // All parts take the root's layer so they render and are culled with the item.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.gameObject.layer;
            if (gold != null)
            {
                foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                {
                    var shared = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                    // Every slot gets the gold, and a renderer with no materials still gets one
                    // slot.
                    for (int i = 0; i < shared.Length; i++) shared[i] = gold;
                    r.sharedMaterials = shared;
                }
            }
            var local = clone.transform;
            local.localPosition = Vector3.zero;
            local.localRotation = Quaternion.identity;
            // A clone with no meshes has nothing to place and is destroyed.
            if (!LocalBounds(local, root, out var b)) { UnityEngine.Object.DestroyImmediate(clone); return; }
            var size = b.size;
            // The smallest bounds axis is turned to local Z, the face normal, so the emblem lies
            // flat against the disc.
            var upright = size.x <= size.y && size.x <= size.z ? Quaternion.Euler(0f, 90f, 0f)
                : size.y <= size.z ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            local.localRotation = upright;
            LocalBounds(local, root, out b);
            // An emblem more than 1.6 times as long as it is wide is tilted 45 degrees so it fits
            // the round face diagonally; the 0.0001 floor avoids dividing by zero.
            var tilt = Mathf.Max(b.size.x, b.size.y) > 1.6f * Mathf.Max(0.0001f, Mathf.Min(b.size.x, b.size.y))
                ? Quaternion.Euler(0f, 0f, b.size.x >= b.size.y ? 45f : -45f) : Quaternion.identity;
            // Side +1 turns the emblem 180 degrees about Y so it faces out of the back face.
            local.localRotation = Quaternion.Euler(0f, side > 0f ? 180f : 0f, 0f) * tilt * upright;
            LocalBounds(local, root, out b);
            float diameter = Mathf.Max(b.size.x, b.size.y);
            // Scaling makes the larger in-face extent 0.165, within the enamel's 0.19 scale so it
            // stays inside the disc; a 0.33 wide sword is halved.
            if (diameter > 0.0001f) local.localScale *= 0.165f / diameter;
            LocalBounds(local, root, out b);
            // Bounds are measured again after scaling, then the emblem is centred and set 0.0145
            // out plus half its depth, so its back just clears the enamel.
            float offset = 0.0145f + b.size.z * 0.5f;
            local.localPosition += new Vector3(-b.center.x, -b.center.y, side * offset - b.center.z);
        }

        /// <summary>Removes every component but transforms, meshes, mesh renderers and LOD groups.</summary>
        private static void Strip(GameObject go)
        {
            // Three passes because some components cannot be destroyed while another that requires
            // them still exists; a failed destroy is ignored and retried next pass.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer
                        || c is SkinnedMeshRenderer || c is LODGroup) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch { }
                }
            }
        }

        /// <summary>The bounds of all meshes under <paramref name="root"/>, in the space of <paramref name="space"/>.</summary>
        public static bool LocalBounds(Transform root, Transform space, out Bounds bounds)
        {
            // Bounds start from the first corner found, not from the origin, so an off-centre mesh
            // does not stretch them to include zero.
            bounds = default(Bounds);
            bool any = false;
            foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
                Encapsulate(f.sharedMesh, f.transform, space, ref bounds, ref any);
            foreach (var s in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                Encapsulate(s.sharedMesh, s.transform, space, ref bounds, ref any);
            return any;
        }

        private static void Encapsulate(Mesh mesh, Transform t, Transform space, ref Bounds bounds, ref bool any)
        {
            if (mesh == null) return;
            var box = mesh.bounds;
            // All eight corners of the mesh box are transformed, so rotated meshes are bounded
            // correctly in the target space; bits 1, 2 and 4 of i choose the sign on X, Y and Z.
            for (int i = 0; i < 8; i++)
            {
                var corner = box.center + Vector3.Scale(box.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var p = space.InverseTransformPoint(t.TransformPoint(corner));
                if (!any)
                {
                    bounds = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else bounds.Encapsulate(p);
            }
        }

        /// <summary>
        /// The inventory icon: a medallion in the relic's enamel carrying the emblem item's
        /// own first icon, or a plain medallion when that icon cannot be read.
        /// </summary>
        public static Sprite Icon(RelicDef def, GameObject emblem)
        {
            Texture2D symbol = null;
            Texture2D texture;
            try
            {
                var icons = emblem != null ? emblem.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
                // Only the first icon is used; a missing or empty icon list gives a plain
                // medallion.
                if (icons != null && icons.Length != 0 && icons[0] != null) symbol = ReadSprite(icons[0]);
            }
            catch (Exception e)
            {
                Log.Warn("Relic " + def.Key + ": the emblem icon could not be read (" + e.Message + "); a plain medallion is used.");
            }
            try
            {
                texture = Medallion(EnamelOf(def.Category), symbol);
            }
            finally
            {
                // The symbol copy is only needed while drawing, so it is destroyed even if drawing
                // throws.
                if (symbol != null) UnityEngine.Object.Destroy(symbol);
            }
            texture.name = def.Prefab + "_icon";
            try
            {
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                // Texture and sprite are registered only after Sprite.Create succeeds; on failure
                // the texture is destroyed and the exception passes on.
                OwnedTextures.Add(texture);
                OwnedSprites.Add(sprite);
                return sprite;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        /// <summary>Destroys every sprite, texture and material created here.</summary>
        internal static void Shutdown()
        {
            foreach (var s in OwnedSprites)
                if (s != null) UnityEngine.Object.Destroy(s);
            OwnedSprites.Clear();
            foreach (var t in OwnedTextures)
                if (t != null) UnityEngine.Object.Destroy(t);
            OwnedTextures.Clear();
            foreach (var m in OwnedMaterials)
                if (m != null) UnityEngine.Object.Destroy(m);
            OwnedMaterials.Clear();
        }

        /// <summary>A readable copy of a sprite's pixels, taken through a temporary render texture.</summary>
        private static Texture2D ReadSprite(Sprite sprite)
        {
            var source = sprite.texture;
            var rect = sprite.textureRect;
            int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // Icon textures are often not readable, so the pixels go through a render texture;
            // sRGB keeps the colours as drawn.
            var temp = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                // Scale and offset cut the sprite's rectangle out of a shared atlas; a 64 wide
                // rect at x 128 on a 512 texture gives scale 0.125 and offset 0.25.
                Graphics.Blit(source, temp,
                    new Vector2(rect.width / source.width, rect.height / source.height),
                    new Vector2(rect.x / source.width, rect.y / source.height));
                RenderTexture.active = temp;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                copy.Apply();
                return copy;
            }
            catch
            {
                if (copy != null) UnityEngine.Object.Destroy(copy);
                throw;
            }
            finally
            {
                // The previous active render texture is restored and the temporary released on
                // every path.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        /// <summary>
        /// Draws the 128x128 medallion: a drop shadow, a gold bail on top, a gold rim with
        /// sixteen grooves, a groove ring, the enamel center, and the symbol in gold with
        /// its own shadow.
        /// </summary>
        private static Texture2D Medallion(Color enamel, Texture2D symbol)
        {
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Pixel centres map to -1..1, so the 128 pixels span the icon evenly with 0 in
                    // the middle.
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    var colour = Color.clear;
                    // The shadow disc is offset right and down by 0.05 and 0.06 and blurred over
                    // 0.1.
                    float shadowDist = Mathf.Sqrt((u - 0.05f) * (u - 0.05f) + (v + 0.06f) * (v + 0.06f));
                    colour = Over(colour, new Color(0f, 0f, 0f, 0.45f * Edge(0.84f - shadowDist, 0.1f)));
                    float bailDist = Mathf.Sqrt(u * u + (v - 0.86f) * (v - 0.86f));
                    // The bail is a ring from radius 0.065 to 0.12 centred at v 0.86, the min of
                    // two soft edges.
                    float bail = Mathf.Min(Edge(0.12f - bailDist, 1f / 64f), Edge(bailDist - 0.065f, 1f / 64f));
                    colour = Over(colour, WithA(Color.Lerp(DarkGold, LightGold, Mathf.Clamp01(0.5f + (v - 0.86f) * 4f)), bail));
                    float radius = Mathf.Sqrt(u * u + v * v);
                    float disc = Edge(0.8f - radius, 1f / 64f);
                    if (disc > 0f)
                    {
                        float light = Mathf.Clamp01(0.5f + 0.45f * (-u * 0.55f + v * 0.83f));
                        Color fill;
                        if (radius > 0.66f)
                        {
                            fill = Color.Lerp(DarkGold, LightGold, light);
                            // The angle is split into 16 sectors and the distance from each
                            // sector's centre is turned into arc length at radius 0.73, so every
                            // groove is a round spot of radius 0.022.
                            float arc = (Mathf.Repeat(Mathf.Atan2(v, u) / (Mathf.PI * 2f) * 16f, 1f) - 0.5f) * Mathf.PI * 2f * 0.73f / 16f;
                            float groove = Mathf.Sqrt(arc * arc + (radius - 0.73f) * (radius - 0.73f));
                            fill = Color.Lerp(fill, Groove, Edge(0.022f - groove, 1f / 64f) * 0.85f);
                        }
                        else if (radius > 0.62f)
                        {
                            fill = Groove;
                        }
                        else
                        {
                            fill = enamel * (0.6f + 0.7f * light);
                        }
                        colour = Over(colour, WithA(fill, disc));
                    }
                    // The symbol spans 0.56 either side of centre and is drawn only inside 0.64,
                    // so it never covers the rim; its brightness becomes gold shade while its
                    // alpha is kept.
                    if (symbol != null && radius < 0.64f)
                    {
                        float shadow = Sample(symbol, u - 0.035f, v + 0.035f, 0.56f).a;
                        colour = Over(colour, new Color(0f, 0f, 0f, 0.55f * shadow));
                        var sample = Sample(symbol, u, v, 0.56f);
                        float luma = sample.r * 0.3f + sample.g * 0.59f + sample.b * 0.11f;
                        colour = Over(colour, WithA(Color.Lerp(DarkGold, LightGold, Mathf.Clamp01(0.25f + luma * 1.2f)), sample.a));
                    }
                    pixels[y * 128 + x] = colour;
                }
            }
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static Color Sample(Texture2D t, float u, float v, float span)
        {
            float su = 0.5f + u / (2f * span);
            float sv = 0.5f + v / (2f * span);
            // Points outside the symbol's span read as clear instead of clamped edge pixels.
            if (su < 0f || su > 1f || sv < 0f || sv > 1f) return Color.clear;
            return t.GetPixelBilinear(su, sv);
        }

        private static float Edge(float x, float w)
        {
            // A soft edge: 0 at x = -w/2, 1 at x = w/2, 0.5 on the boundary; the width floor
            // avoids dividing by zero.
            return Mathf.Clamp01(x / Mathf.Max(0.0001f, w) + 0.5f);
        }

        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        private static Color Over(Color dst, Color src)
        {
            // The standard over operator with straight alpha; a result with almost no alpha
            // returns clear rather than dividing by near zero.
            float alpha = src.a + dst.a * (1f - src.a);
            if (alpha <= 0.0001f) return Color.clear;
            var result = (src * src.a + dst * (dst.a * (1f - src.a))) / alpha;
            result.a = alpha;
            return result;
        }
    }
}
