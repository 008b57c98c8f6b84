using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClanWars.Client
{
    // What your clan wears.
    //
    // Every player's worn pieces, held and carried items and body clothing are tinted with the
    // colour of their clan.  The texture is washed out first and then tinted, so dark leather
    // under a bright clan colour does not stay dark.  Accent pieces (hoods, cloth, capes, sashes,
    // tabards) take the colour at full strength, armour a little less and weapons least; a
    // shield in the left hand is coloured like cloth.  Metal materials on shoulder pieces are
    // left alone where the renderer carries something else as well.
    public static class ClanStyle
    {
        /// <summary>
        /// Accent and armour strength are lerp weights from white toward the clan colour: at 0.85
        /// with a pure red clan, the tint is (1, 0.15, 0.15).
        /// </summary>
        private const float AccentStrength = 1.0f; // hoods, cloth, capes, sashes, tabards
        private const float ArmourStrength = 0.85f; // chest, legs, utility, helmet
        private const float WeaponStrength = 0.7f;  // held and carried items
        /// <summary>
        /// Drain amounts are how far a texture is pulled toward its own grey before tinting: 0
        /// keeps its hue, 1 is fully grey.
        /// </summary>
        private const float AccentDrain = 0.75f;
        private const float ArmourDrain = 0.6f;
        private const float WeaponDrain = 0.45f;
        /// <summary>
        /// Emission is the clan colour times this, so a pure red clan glows at (0.35, 0, 0).
        /// </summary>
        private const float CapeGlow = 0.35f;       // a sliver of emission on shoulder pieces
        /// <summary>
        /// Characters are rechecked at most once a second from Update; Tend and Reassert repaint
        /// outside that beat.
        /// </summary>
        private const float RefreshSeconds = 1f;
        /// <summary>
        /// Target mean grey for a brightened drain; Lift scales toward it.
        /// </summary>
        private const float DrainedBrightness = 0.75f;

        private static float _due;
        private static MaterialPropertyBlock _block;
        private static float _nextWarning;

        private static readonly FieldInfo LeftInstance = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
        private static readonly FieldInfo RightInstance = AccessTools.Field(typeof(VisEquipment), "m_rightItemInstance");
        private static readonly FieldInfo LeftBackInstance = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
        private static readonly FieldInfo RightBackInstance = AccessTools.Field(typeof(VisEquipment), "m_rightBackItemInstance");
        private static readonly FieldInfo HelmetInstance = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");
        private static readonly FieldInfo ChestInstances = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
        private static readonly FieldInfo LegInstances = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
        private static readonly FieldInfo ShoulderInstances = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        private static readonly FieldInfo UtilityInstances = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
        private static readonly FieldInfo BodyModel = AccessTools.Field(typeof(VisEquipment), "m_bodyModel");
        private static readonly FieldInfo PlayerComponent = AccessTools.Field(typeof(VisEquipment), "m_playerComponent");

        // What is in each hand, as an item hash - 0 when nothing is.
        private static readonly FieldInfo LeftItemHash = AccessTools.Field(typeof(VisEquipment), "m_leftItem");
        /// <summary>
        /// A shield may be held or carried on the back, so both hashes are read to colour it like
        /// cloth.
        /// </summary>
        private static readonly FieldInfo LeftBackItemHash = AccessTools.Field(typeof(VisEquipment), "m_leftBackItem");

        // Every piece the player is wearing, by the name of the field it is hung on.
        private static AccessTools.FieldRef<VisEquipment, object> PartRef(string name)
        {
            // A missing field leaves a null entry; AsPainted and Remember read a null entry as a
            // null part rather than failing.
            try { return AccessTools.FieldRefAccess<VisEquipment, object>(name); }
            catch (Exception e)
            {
                Log.Warn("VisEquipment." + name + " could not be read (" + e.Message + "); clan colours may lag behind that part.");
                return null;
            }
        }

        /// <summary>
        /// Order matters: Look.Parts is indexed the same way, so adding or moving an entry changes
        /// both.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, object>[] PartRefs =
        {
            PartRef("m_leftItemInstance"), PartRef("m_rightItemInstance"),
            PartRef("m_leftBackItemInstance"), PartRef("m_rightBackItemInstance"),
            PartRef("m_helmetItemInstance"), PartRef("m_chestItemInstances"), PartRef("m_legItemInstances"),
            PartRef("m_shoulderItemInstances"), PartRef("m_utilityItemInstances"),
        };
        /// <summary>
        /// Null when the field cannot be read; a body change is then not noticed by AsPainted.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> ModelRef = ModelIndexRef();

        private static AccessTools.FieldRef<VisEquipment, int> ModelIndexRef()
        {
            try { return AccessTools.FieldRefAccess<VisEquipment, int>("m_currentModelIndex"); }
            catch (Exception e)
            {
                Log.Warn("VisEquipment.m_currentModelIndex could not be read (" + e.Message + "); a changed body may keep its old colour.");
                return null;
            }
        }

        private static readonly string[] AccentParts = { "hood", "cloth", "cape", "sash", "tabard" };
        /// <summary>
        /// Any renderer whose name holds one of these is never touched, even when it also names an
        /// accent part.
        /// </summary>
        private static readonly string[] NeverParts = { "hair", "beard", "mustache", "facial" };

        /// <summary>
        /// Without a graphics device (a headless server) nothing is painted, since textures cannot
        /// be blitted or read back.
        /// </summary>
        private static readonly bool HasGraphics = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        // What the last paint found on each character - its clan colour, body model and worn
        // pieces - so a change anywhere is noticed without something having to call for it.
        private sealed class Look { public Player Player; public long PlayerId; public int Colour; public int Model; public readonly object[] Parts = new object[PartRefs.Length]; }
        /// <summary>
        /// Keys are Unity objects; a destroyed one compares equal to null and is dropped in Sweep.
        /// </summary>
        private static readonly Dictionary<VisEquipment, Look> Painted = new Dictionary<VisEquipment, Look>();

        // Which character a body-model renderer belongs to, so a rebuilt renderer can be found
        // and painted again.
        private static readonly Dictionary<SkinnedMeshRenderer, VisEquipment> Bodies = new Dictionary<SkinnedMeshRenderer, VisEquipment>();

        // Textures drained of their own hue - see Drain.
        private static readonly Dictionary<string, Texture2D> Drained = new Dictionary<string, Texture2D>();

        // Body textures baked with a clan colour - see Bake.
        private static readonly Dictionary<string, Texture2D> Baked = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keys of Drain and Bake that threw once, so a texture that cannot be read back is not
        /// retried every refresh.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();

        // The clan colour id of a player, or 0 when there is none or colours are turned off.
        private static int ColourIdOf(Player player)
        {
            // Colours turned off read as 0, so every piece is put back to its own colour.
            if (player == null || !ClanClient.Instance.ColoursOnThings) return 0;
            long id = Compat.GetPlayerId(player);
            return id == 0 ? 0 : ClanClient.Instance.ColourIdOf(id);
        }

        // ColourIdOf, with the player id cached on the Look.
        private static int ColourIdOf(Look look)
        {
            if (look.Player == null || !ClanClient.Instance.ColoursOnThings) return 0;
            // 0 is not cached as an id, so a player whose id is not known yet is asked again next
            // time.
            if (look.PlayerId == 0) look.PlayerId = Compat.GetPlayerId(look.Player);
            return look.PlayerId == 0 ? 0 : ClanClient.Instance.ColourIdOf(look.PlayerId);
        }
        public static Color? ColourOf(Player player)
        {
            int id = ColourIdOf(player);
            // Ids are 1-based: id 1 is All[0].
            return ClanColours.IsColour(id) ? ClanColours.All[id - 1].Colour : (Color?)null;
        }

        public static void Update(float dt)
        {
            if (!HasGraphics) return;
            // Counts down by frame time; a long frame still triggers only one refresh.
            _due -= dt;
            if (_due > 0f) return;
            _due = RefreshSeconds;

            List<Player> players = Player.GetAllPlayers();
            if (players == null) return;

            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;
                VisEquipment vis = player.GetComponent<VisEquipment>();
                if (vis == null) continue;
                Look done;
                // Only a colour change is caught here; gear and body changes rely on Tend and
                // Reassert.
                if (!Painted.TryGetValue(vis, out done) || done.Colour != ColourIdOf(player)) Apply(vis);
            }

            // Run after the loop so that destroyed keys found by Apply's lookups are gone by the
            // next refresh.
            Sweep();
        }

        // Look entries for models that have been let go, and bodies nothing shows any more.  Destroyed
        // objects are weeded out here rather than being the thing every lookup pays for.
        private static void Sweep()
        {
            if (Painted.Count > 0)
            {
                List<VisEquipment> gone = null;
                // Removal is deferred to a second list because a dictionary cannot be changed
                // while it is enumerated.
                foreach (KeyValuePair<VisEquipment, Look> look in Painted) if (look.Key == null) { if (gone == null) gone = new List<VisEquipment>(); gone.Add(look.Key); }
                if (gone != null) for (int i = 0; i < gone.Count; i++) Painted.Remove(gone[i]);
            }
            if (Bodies.Count > 0)
            {
                List<SkinnedMeshRenderer> gone = null;
                foreach (KeyValuePair<SkinnedMeshRenderer, VisEquipment> body in Bodies) if (body.Key == null || body.Value == null) { if (gone == null) gone = new List<SkinnedMeshRenderer>(); gone.Add(body.Key); }
                if (gone != null) for (int i = 0; i < gone.Count; i++) Bodies.Remove(gone[i]);
            }
        }

        public static void Forget()
        {
            // The textures themselves stay; only the record of what was painted with them is
            // dropped.
            Painted.Clear();
            // Textures are kept in Drained and Baked so that repainting after this does not drain
            // or bake again.
            Bodies.Clear();
        }

        // Paints a player's equipment again, unless what it shows is what was last painted.
        public static void Tend(VisEquipment vis)
        {
            if (!HasGraphics || vis == null || !vis.m_isPlayer || vis.m_isArmorStand) return;
            Look look;
            // A Look with no player was recorded for a non-player rig and is never repainted from
            // here.
            if (Painted.TryGetValue(vis, out look) && (look.Player == null || AsPainted(vis, look))) return;
            Apply(vis);
        }

        // Whether the colour, body model and every worn piece are still the ones last painted.
        private static bool AsPainted(VisEquipment vis, Look look)
        {
            if (look.Colour != ColourIdOf(look)) return false;
            if (ModelRef != null && ModelRef(vis) != look.Model) return false;
            for (int i = 0; i < PartRefs.Length; i++)
            {
                // Reference comparison: a rebuilt instance or list is a new object, so even the
                // same item counts as a change.
                if ((PartRefs[i] != null ? PartRefs[i](vis) : null) != look.Parts[i]) return false;
            }
            return true;
        }

        // Records what a character shows now, and which body renderer belongs to it.
        private static Look Remember(VisEquipment vis, Player player)
        {
            Look look;
            // A Look for another player on the same VisEquipment is replaced, so a cached player
            // id never carries over.
            if (!Painted.TryGetValue(vis, out look) || look.Player != player)
            {
                look = new Look { Player = player };
                Painted[vis] = look;
            }
            // The colour is recorded before any painting, so a failure partway through is not
            // retried until something changes.
            look.Colour = ColourIdOf(look);
            look.Model = ModelRef != null ? ModelRef(vis) : 0;
            for (int i = 0; i < PartRefs.Length; i++) look.Parts[i] = PartRefs[i] != null ? PartRefs[i](vis) : null;
            SkinnedMeshRenderer body = player != null && BodyModel != null ? BodyModel.GetValue(vis) as SkinnedMeshRenderer : null;
            // Only bodies of characters with a player are recorded, so Reassert never repaints
            // anything else.
            if (body != null) Bodies[body] = vis;
            return look;
        }

        // Renderers that were just rebuilt: a body model among them is painted again.
        internal static void Reassert(List<Renderer> renderers)
        {
            if (renderers == null || Bodies.Count == 0) return;
            for (int i = 0; i < renderers.Count; i++)
            {
                var body = renderers[i] as SkinnedMeshRenderer;
                VisEquipment vis;
                // The entry is still followed when the renderer was rebuilt in place, as its key
                // stays the same.
                if (body != null && Bodies.TryGetValue(body, out vis) && vis != null) Apply(vis);
            }
        }

        // At exit: drops every record and destroys every texture made here.
        internal static void Shutdown()
        {
            Painted.Clear();
            Bodies.Clear();
            // Destroy, not DestroyImmediate: the textures go at the end of the frame.
            foreach (Texture2D texture in Drained.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
            Drained.Clear();
            foreach (Texture2D texture in Baked.Values) if (texture != null) UnityEngine.Object.Destroy(texture);
            Baked.Clear();
            Failed.Clear();
            // Cleared so that the next paint builds a fresh block.
            _block = null;
            _due = 0f;
        }

        // Paints every worn piece with the player's colour, or puts back the piece's own colour
        // when the player has none.
        public static void Apply(VisEquipment vis)
        {
            if (vis == null) return;
            try
            {
                Player player = PlayerComponent != null ? PlayerComponent.GetValue(vis) as Player : null;
                if (player == null) player = vis.GetComponentInParent<Player>();

                // Record what is being worn, whether or not it is being coloured.
                Look look = Remember(vis, player);
                // Without a player nothing is painted, but the Look is kept so Tend stops
                // retrying.
                if (player == null) return;

                int colour = look.Colour;
                Color? clan = ClanColours.IsColour(colour) ? (Color?)(ClanColours.All[colour - 1].Colour) : null;

                PaintList(ShoulderInstances, vis, clan, AccentStrength, AccentDrain, CapeGlow, true);
                PaintList(ChestInstances, vis, clan, ArmourStrength, ArmourDrain, 0f, false);
                PaintList(LegInstances, vis, clan, ArmourStrength, ArmourDrain, 0f, false);
                PaintList(UtilityInstances, vis, clan, ArmourStrength, ArmourDrain, 0f, false);
                PaintOne(HelmetInstance, vis, clan, ArmourStrength, ArmourDrain, 0f, false);

                bool leftShield = IsShield(HashOf(LeftItemHash, vis));
                bool leftBackShield = IsShield(HashOf(LeftBackItemHash, vis));
                // A shield takes accent strength and drain (1 and 0.75), so it matches the cloth.
                PaintOne(LeftInstance, vis, clan, leftShield ? AccentStrength : WeaponStrength, leftShield ? AccentDrain : WeaponDrain, 0f, false);
                PaintOne(LeftBackInstance, vis, clan, leftBackShield ? AccentStrength : WeaponStrength, leftBackShield ? AccentDrain : WeaponDrain, 0f, false);
                PaintOne(RightInstance, vis, clan, WeaponStrength, WeaponDrain, 0f, false);
                PaintOne(RightBackInstance, vis, clan, WeaponStrength, WeaponDrain, 0f, false);

                // Last, the body model's own chest and leg textures.
                PaintBody(vis, clan);
            }
            catch (Exception e)
            {
                // Warnings are held to one a minute so a character failing every refresh does not
                // flood the log.
                if (Time.realtimeSinceStartup < _nextWarning) return;
                _nextWarning = Time.realtimeSinceStartup + 60f;
                Log.Warn("Clan colours could not be put on a character: " + e.Message);
            }
        }

        // An item hash, read off a FieldInfo that may not exist on this build - 0 when the field
        // is missing or holds no hash.
        private static int HashOf(FieldInfo field, VisEquipment vis)
        {
            if (field == null) return 0;
            object value = field.GetValue(vis);
            // Anything other than a boxed int, including null, reads as no item.
            return value is int ? (int)value : 0;
        }

        private static void PaintOne(FieldInfo field, VisEquipment vis, Color? colour, float strength, float drain, float glow, bool filterMetal)
        {
            if (field == null) return;
            Paint(field.GetValue(vis) as GameObject, colour, strength, drain, glow, filterMetal);
        }

        private static void PaintList(FieldInfo field, VisEquipment vis, Color? colour, float strength, float drain, float glow, bool filterMetal)
        {
            List<GameObject> list = field != null ? field.GetValue(vis) as List<GameObject> : null;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++) Paint(list[i], colour, strength, drain, glow, filterMetal);
        }

        private static void Paint(GameObject instance, Color? colour, float strength, float drain, float glow, bool filterMetal)
        {
            if (instance == null) return;
            if (_block == null) _block = new MaterialPropertyBlock();

            // true includes inactive children, so a piece hidden now is already coloured when it
            // shows.
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);

            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                // Effect renderers are skipped; their materials are not the piece's own.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                string name = (renderer.name ?? "").ToLowerInvariant();
                if (Matches(name, NeverParts)) continue;

                bool named = Matches(name, AccentParts);
                // A renderer named as an accent overrides the strength and drain the caller
                // passed.
                float s = named ? AccentStrength : strength;
                float d = named ? AccentDrain : drain;

                // Each material slot keeps its own piece of the property block, so a renderer
                // that carries more than one material keeps them all.
                Material[] materials = renderer.sharedMaterials;
                if (materials == null) continue;

                bool[] tint = null;
                if (filterMetal)
                {
                    // Metal is never tinted - except on a renderer that carries nothing else.
                    tint = new bool[materials.Length];
                    int kept = 0;
                    for (int i = 0; i < materials.Length; i++) { tint[i] = !IsMetal(materials[i]); if (tint[i]) kept++; }
                    // If every material looks like metal, all are tinted, so a pure metal renderer
                    // still shows the clan.
                    if (kept == 0) for (int i = 0; i < tint.Length; i++) tint[i] = true;
                }

                for (int m = 0; m < materials.Length; m++)
                {
                    bool tinted = colour.HasValue && materials[m] != null && materials[m].HasProperty("_Color") && (tint == null || tint[m]);
                    // The block is shared; reading each slot's current values first keeps
                    // properties other than those set here.
                    renderer.GetPropertyBlock(_block, m);

                    if (tinted)
                    {
                        // Drained of its own hue first, or dark leather under a bright tint
                        // stays dark.
                        Texture2D faded = materials[m].HasProperty("_MainTex")
                            ? Drain(materials[m].GetTexture("_MainTex"), d, false)
                            : null;
                        if (faded != null) _block.SetTexture("_MainTex", faded);

                        Color baseColour = materials[m].GetColor("_Color");
                        // Multiplied by the prefab's own colour, so a piece that was darker stays
                        // darker than its neighbours.
                        _block.SetColor("_Color", baseColour * Color.Lerp(Color.white, colour.Value, s));
                        if (glow > 0f && materials[m].HasProperty("_EmissionColor"))
                            _block.SetColor("_EmissionColor", colour.Value * glow);
                    }
                    else
                    {
                        // Put back what the prefab carries, so a slot that is not tinted does not
                        // keep somebody else's colour from the last instance that used the block.
                        if (materials[m] != null && materials[m].HasProperty("_Color"))
                            _block.SetColor("_Color", materials[m].GetColor("_Color"));

                        Texture texture = materials[m] != null && materials[m].HasProperty("_MainTex") ? materials[m].GetTexture("_MainTex") : null;
                        if (texture != null) _block.SetTexture("_MainTex", texture);

                        if (glow > 0f && materials[m] != null && materials[m].HasProperty("_EmissionColor"))
                            _block.SetColor("_EmissionColor", materials[m].GetColor("_EmissionColor"));
                    }
                    renderer.SetPropertyBlock(_block, m);
                }
            }
        }

        // The body model's own chest and leg textures, which show where armour does not cover it.
        private static void PaintBody(VisEquipment vis, Color? colour)
        {
            SkinnedMeshRenderer model = BodyModel != null ? BodyModel.GetValue(vis) as SkinnedMeshRenderer : null;
            if (model == null) return;
            Material material = model.sharedMaterial;
            if (material == null) return;
            if (_block == null) _block = new MaterialPropertyBlock();
            // The body uses one block for the whole renderer, not one per material slot.
            model.GetPropertyBlock(_block);
            Swap(material, "_ChestTex", colour);
            Swap(material, "_LegsTex", colour);
            model.SetPropertyBlock(_block);
        }

        // One body texture, put back: baked with the clan colour, or the game's own.
        private static void Swap(Material material, string property, Color? colour)
        {
            if (!material.HasProperty(property)) return;
            Texture texture = material.GetTexture(property);
            if (texture == null) return;
            // Uses armour drain and strength regardless of what the piece over it gets.
            Texture2D baked = colour.HasValue ? Bake(texture, ArmourDrain, ArmourStrength, colour.Value) : null;
            _block.SetTexture(property, baked != null ? baked : texture);
        }

        // A body texture drained of its own hue and multiplied by the clan colour, cached per
        // texture, drain and colour.
        private static Texture2D Bake(Texture source, float drain, float strength, Color colour)
        {
            // Drain is rounded to hundredths and colour to its RGB hex, so two colours that differ
            // only in alpha share an entry.
            string key = source.GetInstanceID() + ":" + Mathf.RoundToInt(drain * 100f) + ":" + ColorUtility.ToHtmlStringRGB(colour);
            if (Failed.Contains(key)) return null;
            Texture2D made = null;
            if (Baked.TryGetValue(key, out made))
            {
                // A cached texture may have been destroyed underneath us.
                if (made != null) return made;
                Baked.Remove(key);
            }

            RenderTexture target = null;
            // Restored in finally, since ReadPixels reads from whatever render texture is active.
            RenderTexture previous = RenderTexture.active;
            try
            {
                // Blitting through a render texture lets even textures that are not readable be
                // read back on the CPU.
                target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target);
                RenderTexture.active = target;

                made = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                made.name = source.name + " (clan)";
                made.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

                Color tint = Color.Lerp(Color.white, colour, strength);
                Color[] pixels = made.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    float light = Light(c);
                    // Partial drain: at 0.6, a red (1,0,0) of luma 0.299 becomes (0.579, 0.179,
                    // 0.179) before the tint.
                    Color grey = Color.Lerp(c, new Color(light, light, light, c.a), drain);
                    pixels[i] = new Color(grey.r * tint.r, grey.g * tint.g, grey.b * tint.b, c.a);
                }
                made.SetPixels(pixels);
                made.Apply();
                // Compressing and then marking the texture not readable frees its CPU copy; pixels
                // cannot be read from it again after this.
                made.Compress(true);
                made.Apply(false, true);
            }
            catch (Exception e)
            {
                if (made != null) UnityEngine.Object.Destroy(made);
                made = null;
                Failed.Add(key);
                Log.Warn("Body armour could not take its clan colour: " + e.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
            if (made != null) Baked[key] = made;
            return made;
        }

        // Rec. 601 luma.
        private static float Light(Color c)
        {
            return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
        }

        // How far a texture's grey must be lifted for its visible pixels to average
        // DrainedBrightness, kept between 1 and 3.
        private static float Lift(Color[] pixels)
        {
            double sum = 0;
            int counted = 0;
            // Near-transparent pixels (alpha under 0.05) are left out so empty regions do not pull
            // the mean down.
            for (int i = 0; i < pixels.Length; i++) if (pixels[i].a >= 0.05f) { sum += Light(pixels[i]); counted++; }
            float mean = counted > 0 ? (float)(sum / counted) : DrainedBrightness;
            // A mean of 0.25 gives a lift of 3; 0.5 gives 1.5; a bright mean is not darkened.
            return Mathf.Clamp(DrainedBrightness / Mathf.Max(mean, 0.01f), 1f, 3f);
        }

        private static readonly string[] MetalHints =
        {
            "metal", "iron", "bronze", "silver", "steel", "copper", "brass", "chain",
            "nail", "stud", "rivet", "boss", "rim", "band"
        };

        private static bool Matches(string name, string[] hints)
        {
            // Plain substring match, so "band" also matches any longer name that holds it.
            for (int i = 0; i < hints.Length; i++) if (name.Contains(hints[i])) return true;
            return false;
        }

        // A texture drained of its own hue by `amount`, optionally brightened, so a tint put on
        // it afterwards reads as the tint.  Cached per texture, amount and brightening.
        internal static Texture2D Drain(Texture source, float amount, bool brighten = false)
        {
            // A zero drain needs no new texture; the caller keeps the original.
            if (source == null || amount <= 0f) return null;
            string key = source.GetInstanceID() + ":" + Mathf.RoundToInt(amount * 100f) + (brighten ? ":lit" : "");
            if (Failed.Contains(key)) return null;
            Texture2D made = null;
            if (Drained.TryGetValue(key, out made))
            {
                if (made != null) return made;
                Drained.Remove(key);
            }

            RenderTexture target = null;
            RenderTexture previous = RenderTexture.active;
            try
            {
                target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target);
                RenderTexture.active = target;

                made = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                made.name = source.name + " (drained)";
                made.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);

                Color[] all = made.GetPixels();
                float lift = brighten ? Lift(all) : 1f;
                for (int i = 0; i < all.Length; i++)
                {
                    Color c = all[i];
                    // Lifted grey is capped at 1, so bright pixels clip to white.
                    float g = Mathf.Min(1f, Light(c) * lift);
                    Color grey = new Color(g, g, g, c.a); // keep the map's own transparency
                    all[i] = amount >= 1f ? grey : Color.Lerp(c, grey, amount);
                }
                made.SetPixels(all);
                made.Apply();
                made.Compress(true);
                made.Apply(false, true);
            }
            catch (Exception e)
            {
                if (made != null) UnityEngine.Object.Destroy(made);
                made = null;
                Failed.Add(key);
                Log.Warn("A piece could not be made ready for its clan colour: " + e.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
            if (made != null) Drained[key] = made;
            return made;
        }

        private static bool IsMetal(Material material)
        {
            if (material == null) return false;
            return Matches((material.name ?? "").ToLowerInvariant(), MetalHints);
        }

        // Whether the item with this hash is a shield.
        private static bool IsShield(int hash)
        {
            // Hash 0 means an empty hand.
            if (hash == 0) return false;
            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;
            try
            {
                GameObject prefab = db.GetItemPrefab(hash);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Any lookup or data failure counts as not a shield, which colours the item as a
                // weapon.
                return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            }
            catch { return false; }
        }
    }
}
