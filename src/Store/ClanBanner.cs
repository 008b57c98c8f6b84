using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;

namespace ClanWars.Store
{
    // A clan banner is a build piece cloned from a vanilla wooden pole, given its own pole and cloth
    // models, and painted with the owning clan's colour and emblem. It is unlocked by the clan's
    // purchase and placed only on the clan's own land.
    public static class ClanBanner
    {
        public const string PrefabName = "CW_ClanBanner";
        public const string DisplayName = "Clan Banner";

        // The ZDO key the owning clan's id is stored under.
        public const string ClanKey = "cw_banner_clan";

        // Vanilla poles to clone the banner from, in order of preference.
        private static readonly string[] Bases = { "wood_pole2", "wood_pole" };
        public static readonly int Hash = StringExtensionMethods.GetStableHashCode(PrefabName);

        private static readonly FieldInfo NamedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo LearnPieces =
            AccessTools.Method(typeof(Player), "UpdateKnownRecipesList");
        private static readonly MethodInfo ListPieces =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly FieldInfo KnownRecipes =
            AccessTools.Field(typeof(Player), "m_knownRecipes");

        // The player instance the recipe was last decided for, and what was decided; a new player
        // instance (after a respawn) starts over.
        private static Player _taughtTo;
        private static bool? _taught;
        private static float _nextLook;

        // The cloned prefab, kept under an inactive holder.
        private static GameObject _holder;
        private static GameObject _prefab;

        // Cloth materials per colour and emblem, and the textures painted for them.
        private static readonly Dictionary<int, Material> Cloths = new Dictionary<int, Material>();
        private static readonly List<Texture2D> OwnedTextures = new List<Texture2D>();

        // Whether the prefab was registered in the current scene without a name collision or failure.
        internal static bool IsAvailable
        {
            get
            {
                var scene = ZNetScene.instance;
                // Compares against the current scene, so a banner registered in an earlier scene
                // does not count until Setup runs again.
                return scene != null && _availableScene == scene && !_collision && !_failed;
            }
        }

        // The scene setup was last tried in, and the scene it succeeded in; a new scene starts over.
        private static ZNetScene _attemptedScene, _availableScene;

        public static bool Is(GameObject go) =>
            IsAvailable && go != null && Utils.GetPrefabName(go) == PrefabName;

        // Matches by the piece's name only; Is() also checks the prefab.
        public static bool MaybeIs(Piece piece) =>
            piece != null && piece.m_name == DisplayName;

        // Set when another prefab already has our name, or when setup threw; the mod keeps running
        // without the banner.
        private static bool _collision, _failed;

        // ---- the prefab --------------------------------------------- ->

        public static void Setup()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            // A new scene clears the collision and failure flags, so one bad scene does not keep
            // the banner off in the next.
            if (_attemptedScene != scene)
            {
                _attemptedScene = scene;
                _availableScene = null;
                _collision = false;
                _failed = false;
            }
            if (_collision || _failed) return;
            try
            {
                // The prefab outlives scenes under its DontDestroyOnLoad holder, so it is cloned
                // only once and re-registered in each scene.
                if (_prefab == null) Create(scene);
                if (_prefab == null) return;

                var named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
                if (named == null) throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");

                // Someone else's prefab under our name.
                bool taken = named.TryGetValue(Hash, out var existing) && existing != null && existing != _prefab;
                // The prefab list is scanned as well as the name table, since a clashing prefab
                // may not be in the table yet.
                foreach (var p in scene.m_prefabs)
                    if (p != null && p != _prefab && p.name.GetStableHashCode() == Hash) taken = true;
                if (taken)
                {
                    _collision = true;
                    WorldHealth.Off(DisplayName);
                    Log.Error("The clan banner is off: another mod already has a prefab called " + PrefabName + ".");
                    return;
                }

                // Both checks keep repeated Setup calls from adding the prefab or the hammer entry
                // twice.
                if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
                named[Hash] = _prefab;
                _availableScene = scene;

                // The price and the hammer's build table, once the items are loaded.
                var db = ObjectDB.instance;
                // The scene may come up before the items are loaded; the ObjectDB patches call
                // Setup again once they are.
                if (db == null || db.m_items == null || db.m_items.Count == 0) return;

                Price(db);
                var hammer = db.GetItemPrefab("Hammer");
                var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && !table.m_pieces.Contains(_prefab)) table.m_pieces.Add(_prefab);

                // Re-teach a player already in the world.
                if (Player.m_localPlayer != null && LearnPieces != null)
                {
                    try { LearnPieces.Invoke(Player.m_localPlayer, null); }
                    catch (Exception e) { Log.Debug("Could not teach the clan banner: " + e.Message); }
                }
            }
            catch (Exception e)
            {
                _failed = true;
                Log.Error("Could not set up the clan banner: " + e);
            }
        }

        private static void Create(ZNetScene scene)
        {
            GameObject proto = null;
            foreach (var name in Bases)
                if ((proto = scene.GetPrefab(name)) != null) break;
            if (proto == null)
            {
                Log.Warn("No wooden pole was found to stand the clan banner on; it cannot be built.");
                return;
            }

            _holder = new GameObject("ClanWars_BannerPrefabs");
            _holder.SetActive(false);
            // The inactive holder keeps the clone from running its components or showing in the
            // world while it serves as a prefab.
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            _prefab = UnityEngine.Object.Instantiate(proto, _holder.transform);
            _prefab.name = PrefabName;

            // The pole's piece, under our name.
            var piece = _prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = DisplayName;
                piece.m_description = "Flies your clan's colour and emblem. Built on your clan's land once the clan has bought banners from the Viking Quartermaster.";
                piece.m_category = Piece.PieceCategory.Furniture;
                piece.m_craftingStation = null;
                piece.m_enabled = true;
                var icon = ClanArt.LoadSprite("banner/icon.png");
                if (icon != null) piece.m_icon = icon;
            }

            // The banner's own pole and cloth models; the base's renderers are switched off rather
            // than destroyed, and only when both models were built.
            if (ClanArt.HasGraphics)
            {
                // The base's renderers are gathered before the new models are added, so only the
                // pole's own renderers are switched off later.
                var baseRenderers = _prefab.GetComponentsInChildren<Renderer>(true);
                var pole = ClanArt.Build("banner/pole.obj", "BannerPole", _prefab.transform, _prefab.layer);
                var cloth = ClanArt.Build("banner/cloth.obj", "BannerCloth", _prefab.transform, _prefab.layer);
                if (pole != null && cloth != null)
                {
                    foreach (var r in baseRenderers) r.enabled = false;
                    // The cloth casts shadows from both of its faces.
                    cloth.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.TwoSided;
                }
                else
                {
                    // A half-built pair is removed so the banner never shows a pole without its
                    // cloth, or cloth without a pole.
                    if (pole != null) UnityEngine.Object.DestroyImmediate(pole);
                    if (cloth != null) UnityEngine.Object.DestroyImmediate(cloth);
                    Log.Warn("The clan banner's models are missing; it stands as a plain pole.");
                }
            }

            // No snap points, and no fragments when it breaks.
            foreach (Transform t in _prefab.GetComponentsInChildren<Transform>(true))
                if (t != null && t != _prefab.transform && t.name.StartsWith("_snappoint", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(t.gameObject);
            var worn = _prefab.GetComponent<WearNTear>();
            if (worn != null) worn.m_fragmentRoots = null;

            // Hit test: a thin box the height of the banner.
            var hit = new GameObject("BannerHit") { layer = _prefab.layer };
            hit.transform.SetParent(_prefab.transform, false);
            var box = hit.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.65f, 0f);
            box.size = new Vector3(0.12f, 3.3f, 0.12f);

            _prefab.AddComponent<ClanBannerLook>();
        }

        // Three wood, two leather scraps and a resin, all recovered when the banner is taken down.
        private static void Price(ObjectDB db)
        {
            var piece = _prefab != null ? _prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            var cost = new List<Piece.Requirement>();
            void Need(string item, int amount)
            {
                var drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                // An item missing from the database is left out of the cost rather than failing
                // the price.
                if (drop != null) cost.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            Need("Wood", 3);
            Need("LeatherScraps", 2);
            Need("Resin", 1);
            piece.m_resources = cost.ToArray();
        }

        // ---- availability ------------------------------------------ ->

        // Unlocked once the player's clan has bought banners.
        internal static bool Unlocked()
        {
            var client = ClanClient.Instance;
            return client != null && client.HasClanTable && client.MyClan()?.storeBanners == true;
        }

        // Learns or forgets the banner recipe for the local player as the unlock changes; looked at
        // once a second.
        public static void Update()
        {
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 1f;
            var player = Player.m_localPlayer;
            var client = ClanClient.Instance;
            // Nothing is decided until the clan table has arrived, so a player is not made to
            // forget the recipe before the clan is known.
            if (!IsAvailable || player == null || client == null || !client.HasClanTable || KnownRecipes == null) return;

            // A respawned player is a new instance with its own recipe set, so the decision is
            // made afresh.
            if (_taughtTo != player)
            {
                _taughtTo = player;
                _taught = null;
            }
            bool learn = Unlocked();
            // Acts only when the unlock changes, so the recipe lists are not rebuilt every second.
            if (_taught == learn) return;
            _taught = learn;

            if (!(KnownRecipes.GetValue(player) is HashSet<string> known)) return;
            try
            {
                if (learn)
                {
                    if (!known.Contains(DisplayName)) LearnPieces?.Invoke(player, null);
                }
                else if (known.Remove(DisplayName))
                {
                    // After the recipe is removed, the piece list is rebuilt so the banner leaves
                    // the hammer menu.
                    ListPieces?.Invoke(player, null);
                }
            }
            catch (Exception e) { Log.Debug("Could not change whether the clan banner is known: " + e.Message); }
        }

        // ---- the colour and emblem --------------------------------- ->

        // Why a banner cannot be placed here, or null: it needs a clan that bought banners, and the
        // spot must be the clan's outpost or land the clan holds.
        public static string Refusal(Vector3 at)
        {
            var client = ClanClient.Instance;
            var mine = client.MyClan();
            if (mine == null) return "Join a clan to build here";
            if (!mine.storeBanners) return "Your clan buys banners from the Viking Quartermaster first";
            // Either the clan's own outpost at the spot or land the clan holds is enough.
            var site = client.OutpostAt(at, 0f);
            if (site == null || site.clanId != mine.id)
                if (client.ClanHolding(at, 0f) != mine.id) return "Banners stand only on your clan's land";
            return null;
        }

        internal static Material ClothMaterial(int colourId, int emblemId)
        {
            // The cache key assumes emblem ids stay below 100; colour 3 with emblem 7 gives key
            // 307.
            int key = colourId * 100 + emblemId;
            if (Cloths.TryGetValue(key, out var cached) && cached != null) return cached;

            // A copy of the shared cloth material, with the clan's painted texture.
            var source = ClanArt.Material("cloth");
            if (source == null) return null;
            var tex = Paint(colourId, emblemId);
            var mat = new Material(source) { name = "CW_BannerCloth_" + key };
            if (tex != null) mat.mainTexture = tex;
            return Cloths[key] = mat;
        }

        // The clan's colour with a darker hem, shaded by the linen texture, and the clan's emblem
        // over it, 128x192.
        private static Texture2D Paint(int colourId, int emblemId)
        {
            var linen = ClanArt.Texture("materials/cloth.png", true);
            var icon = ClanEmblems.IsEmblem(emblemId) ? ClanArt.Texture("emblems/cw_emblem_" + ClanEmblems.KeyOf(emblemId) + ".png", false) : null;
            var colour = ClanColours.Of(colourId, new Color(0.78f, 0.72f, 0.6f));
            var hem = colour * 0.5f; // the edges a shade deeper
            hem.a = 1f;

            const int W = 128, H = 192;
            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // The linen is sampled every 40 pixels per repeat and divided by 0.72, so
                    // mid-grey linen gives near 1 before the clamp to 0.7 to 1.25.
                    float g = linen != null ? linen.GetPixelBilinear(x / 40f, y / 40f).grayscale / 0.72f : 1f;
                    // A 7-pixel hem runs down both sides and along the rows from 185 up; the rows
                    // below 7 are not hemmed.
                    var c = (x < 7 || x >= W - 7 || y >= H - 7 ? hem : colour) * Mathf.Clamp(g, 0.7f, 1.25f);
                    if (icon != null)
                    {
                        // The emblem in an 88x88 square.
                        float u = (x - 20f) / 88f;
                        // The 88-pixel square starts at x 20 and ends at 108, leaving 20 pixels on
                        // each side of the 128-wide cloth.
                        float v = (y - 71.200005f) / 88f;
                        if (u >= 0f && u <= 1f && v >= 0f && v <= 1f)
                        {
                            var em = icon.GetPixelBilinear(u, v);
                            // The emblem's alpha blends it over the cloth, with a narrower linen
                            // shading than the cloth itself.
                            c = Color.Lerp(c, new Color(em.r, em.g, em.b) * Mathf.Clamp(g, 0.85f, 1.1f), em.a);
                        }
                    }
                    c.a = 1f;
                    px[y * W + x] = c;
                }
            }
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "CW_BannerCloth" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply(true, true);
            // Kept so Shutdown can destroy every painted texture.
            OwnedTextures.Add(tex);
            return tex;
        }

        // ---- lifecycle --------------------------------------------- ->

        public static void Shutdown()
        {
            var scene = ZNetScene.instance;
            if (scene != null && _prefab != null)
            {
                // Removes the name entry only while it still points to our prefab, so another
                // mod's entry is left alone.
                scene.m_prefabs.Remove(_prefab);
                if (NamedPrefabs?.GetValue(scene) is Dictionary<int, GameObject> named
                    && named.TryGetValue(Hash, out var ours) && ours == _prefab) named.Remove(Hash);
            }
            var db = ObjectDB.instance;
            var hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            var table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table != null && _prefab != null) table.m_pieces.Remove(_prefab);

            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            foreach (var m in Cloths.Values) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (var t in OwnedTextures) if (t != null) UnityEngine.Object.Destroy(t);
            Cloths.Clear();
            OwnedTextures.Clear();
            _holder = null;
            _prefab = null;
            // Clearing the scene fields lets a later Setup start over from scratch.
            _attemptedScene = null;
            _availableScene = null;
            _collision = false;
            _failed = false;
        }
    }

    // Paints the cloth when a banner wakes and re-reads it every two seconds: a placed banner shows
    // the clan stored on it, an unplaced build ghost shows the local player's clan.
    public class ClanBannerLook : MonoBehaviour
    {
        private ZNetView _nview;
        private Renderer _cloth;
        /// <summary>
        /// Starts at -1 so the first paint always sets the material.
        /// </summary>
        private int _shown = -1;
        private float _next;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            var t = transform.Find("BannerCloth");
            _cloth = t != null ? t.GetComponent<Renderer>() : null;
            Paint();
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            Paint();
        }

        private void Paint()
        {
            if (_cloth == null) return;
            var client = ClanClient.Instance;
            if (client == null) return;
            // A valid net view means a placed banner; a build ghost has none and shows the local
            // player's clan.
            bool placed = _nview != null && _nview.IsValid();
            string mark = placed ? _nview.GetZDO().GetString(ClanBanner.ClanKey, "") : null;
            var clan = placed
                ? (string.IsNullOrEmpty(mark) ? null : client.ClanById(mark))
                : client.MyClan();
            // With colours on things turned off, every banner uses colour 0 but keeps its emblem.
            int colourId = client.ColoursOnThings ? (clan != null ? clan.colourId : 0) : 0;
            int emblemId = clan != null ? clan.emblemId : 0;
            int key = colourId * 100 + emblemId;
            var material = ClanBanner.ClothMaterial(colourId, emblemId);
            if (material == null) return;

            // The material is checked as well as the key, since the cached material for a key can
            // be remade after being destroyed.
            if (key == _shown && _cloth.sharedMaterial == material) return;
            _shown = key;
            _cloth.sharedMaterial = material;
        }
    }

    // Stores the placer's clan on a banner this client owns.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    public static class Piece_SetCreator_ClanBanner
    {
        private static void Postfix(Piece __instance)
        {
            if (!ClanBanner.Is(__instance.gameObject)) return;
            var nview = __instance.GetComponent<ZNetView>();
            var clan = ClanClient.Instance.MyClan();
            // Only the owner writes the clan, so each banner's clan is written once, by the client
            // that placed it.
            if (nview != null && nview.IsValid() && nview.IsOwner() && clan != null)
                nview.GetZDO().Set(ClanBanner.ClanKey, clan.id);
        }
    }

    // The banner counts as unknown to the local player until the clan has unlocked it.
    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    public static class Player_HaveRequirements_ClanBanner
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // The cheap name check runs before the prefab check; only the local player's
            // known-piece test is changed.
            if (__result && mode == Player.RequirementMode.IsKnown && ClanBanner.MaybeIs(piece)
                && __instance == Player.m_localPlayer && ClanBanner.Is(piece.gameObject) && !ClanBanner.Unlocked())
                __result = false;
        }
    }

    // Sets the banner up whenever the scene or the item database comes up; running twice is harmless.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_ClanBanner
    {
        private static void Postfix() => ClanBanner.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_ClanBanner
    {
        private static void Postfix() => ClanBanner.Setup();
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_ClanBanner
    {
        private static void Postfix() => ClanBanner.Setup();
    }
}
