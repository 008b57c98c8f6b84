/*
 * Builds one set of relic item prefabs, a shrine, an impact object and a crater-paint terrain tool
 * under a hidden holder, then inserts them into the live ZNetScene and ObjectDB registries. Setup
 * drives the flow: it resets per-scene flags when the scene instance changes, runs Preflight to
 * find name-hash collisions, calls Build once, checks again and calls Register, and on any
 * collision removes its objects from the registries with UnregisterRegistries. DefOfPrefab,
 * IsRelicPrefab, Item and DefOf all go through IsAvailable, so they return null or false until
 * Setup has succeeded against the current scene and database. Shutdown unregisters, destroys the
 * holder and effects, and clears every cache and flag so a later Setup builds afresh. RefreshTexts
 * and EffectLines turn RelicConfig values into item descriptions and tooltips.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// The relic artifacts, built once ObjectDB and ZNetScene are ready. Each item clones a base
    /// trinket, gets its own copy of the shared data and points m_dropPrefab at itself.
    /// </summary>
    public static class RelicItems
    {
        public const string ShrinePrefabName = "CW_RelicShrine";
        public const string DataKey = "cw_relic";      // item custom data: the relic definition key
        public const string DataId = "cw_relic_id";    // item custom data: the per-item instance id
        /// <summary>
        /// Stable hashes of fixed key strings, computed once; ZId hashes the same string that
        /// DataId uses as the custom-data key, so both name the instance id.
        /// </summary>
        public static readonly int ZKey = "cw_relic_key".GetStableHashCode();
        public static readonly int ZId = DataId.GetStableHashCode();
        public static readonly int ZFade = "cw_relic_fade".GetStableHashCode();
        public static readonly int ZLand = "cw_relic_land".GetStableHashCode();
        public static readonly int ShrineHash = ShrinePrefabName.GetStableHashCode();
        public const string ImpactPrefabName = "CW_RelicImpact";
        private const string CraterPaintPrefabName = "CW_CraterPaint";
        public static readonly int ImpactHash = ImpactPrefabName.GetStableHashCode();
        /// <summary>
        /// These four objects are created by Build under _holder and registered as scene prefabs by
        /// Register; they stay null until Build runs and are reset by Shutdown.
        /// </summary>
        private static GameObject _impact;
        private static GameObject _craterPaint;
        public static GameObject CraterPaint => _craterPaint;
        private static GameObject _holder;
        private static GameObject _shrine;
        /// <summary>
        /// Set only as the last step of Build, so an exception part way through leaves it false and
        /// lets Setup's catch tear the partial build down.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// The scene the last Setup call ran against; when ZNetScene.instance is a different
        /// object, Setup clears the collision and failure flags and tries again.
        /// </summary>
        private static ZNetScene _attemptedScene;
        /// <summary>
        /// Set as a pair only after Register succeeds; IsAvailable compares them by reference with
        /// the live instances, so a reloaded scene or database makes the relics unavailable until
        /// Setup runs again.
        /// </summary>
        private static ZNetScene _availableScene;
        private static ObjectDB _availableDb;
        /// <summary>
        /// Set by Collision; once true for the attempted scene, Setup returns early and IsAvailable
        /// stays false.
        /// </summary>
        private static bool _registrationCollision;
        /// <summary>
        /// Set when Build finds no base trinket or when Setup catches an exception; cleared only by
        /// a scene change or Shutdown.
        /// </summary>
        private static bool _setupFailed;

        /// <summary>
        /// The three caches below are keyed by RelicDef.Key and filled together in Build, one entry
        /// per relic definition.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, GameObject> Visuals = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, SE_Relic> Effects = new Dictionary<string, SE_Relic>();
        // Keyed by the stable hash of each relic's prefab name.
        private static readonly Dictionary<int, RelicDef> ByHash = new Dictionary<int, RelicDef>();
        /// <summary>
        /// Reflection handles to members that are not public; any of them may be null, and
        /// Preflight and Register throw in that case, which Setup records as a failure rather than
        /// a collision.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly FieldInfo TerrainOpsF = AccessTools.Field(typeof(ObjectDB), "m_terrainOps");

        /// <summary>
        /// Fills ByHash once from RelicDef.All; if two definitions share a prefab hash, the later
        /// one wins.
        /// </summary>
        static RelicItems()
        {
            foreach (RelicDef d in RelicDef.All)
                ByHash[d.Prefab.GetStableHashCode()] = d;
        }

        /// <summary>Which artifact a prefab stands for (hash of the prefab name), or null.</summary>
        public static RelicDef DefOfPrefab(int hash)
        {
            // Even a known hash gives null while the relics are unavailable, so callers cannot act
            // on a half-registered or colliding set.
            return IsAvailable && ByHash.TryGetValue(hash, out RelicDef d) ? d : null;
        }

        /// <summary>True when that hash belongs to one of our artifact drops.</summary>
        public static bool IsRelicPrefab(int hash)
        {
            return IsAvailable && ByHash.ContainsKey(hash);
        }

        /// <summary>
        /// The built drop prefab for a relic key; null for a null or unknown key, or whenever
        /// IsAvailable is false.
        /// </summary>
        public static GameObject Item(string key)
        {
            return IsAvailable && key != null && Items.TryGetValue(key, out GameObject g) ? g : null;
        }

        /// <summary>
        /// The carried visual of the artifact (its own GameObject, separate to the drop prefab).
        /// </summary>
        public static GameObject Visual(string key)
        {
            // Unlike the other lookups this does not check IsAvailable: it answers from the cache
            // as long as Build has run and Shutdown has not cleared it.
            return key != null && Visuals.TryGetValue(key, out GameObject g) ? g : null;
        }

        /// <summary>
        /// True only when both live instances are the exact objects recorded by the last successful
        /// Setup and neither failure flag is set.
        /// </summary>
        internal static bool IsAvailable
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                return scene != null
                    && db != null
                    && ReferenceEquals(_availableScene, scene)
                    && ReferenceEquals(_availableDb, db)
                    && !_setupFailed
                    && !_registrationCollision;
            }
        }

        /// <summary>
        /// Reports a collision only if it was recorded for the current scene instance; a collision
        /// from an earlier scene reads as false.
        /// </summary>
        internal static bool HasRegistrationCollision
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                return scene != null
                    && ReferenceEquals(_attemptedScene, scene)
                    && _registrationCollision;
            }
        }

        /// <summary>
        /// The artifact an item stands for, by its identity - never its name. This resolves the
        /// drop prefab first, then the stamped key, and finally the item prefab in ObjectDB.
        /// </summary>
        public static RelicDef DefOf(ItemDrop.ItemData item)
        {
            // The relic state check comes first, so every path below returns null while the relics
            // are unavailable.
            if (!IsAvailable || item == null) return null;
            // Any non-null drop prefab settles the answer by its name alone; the stamped key is
            // not consulted even if ByPrefab finds nothing. Build points each relic's drop prefab
            // at itself, so a relic resolves here by its own prefab name.
            if (item.m_dropPrefab != null) return RelicDef.ByPrefab(item.m_dropPrefab.name);
            // Used only for items without a drop prefab, such as data loaded without one, using
            // the key written by Stamp.
            if (item.m_customData != null && item.m_customData.TryGetValue(DataKey, out string k))
                return RelicDef.ByKey(k);
            // Last resort: find the ObjectDB prefab that owns this SharedData and match its name.
            GameObject prefab = ObjectDB.instance != null && item.m_shared != null
                ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null;
            return prefab != null ? RelicDef.ByPrefab(prefab.name) : null;
        }

        public static string IdOf(ItemDrop.ItemData item)
        {
            // Gives an empty string for a null item, missing custom data, a missing key or a
            // stored null, so callers never see null.
            return item?.m_customData != null && item.m_customData.TryGetValue(DataId, out string id)
                ? (id ?? "") : "";
        }

        /// <summary>
        /// Overwrites both keys on every call. def must not be null since its Key is read; a null
        /// instance id is stored as an empty string.
        /// </summary>
        public static void Stamp(ItemDrop.ItemData item, RelicDef def, string instanceId)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[DataKey] = def.Key;
            item.m_customData[DataId] = instanceId ?? "";
        }

        /// <summary>
        /// Builds the relic drop prefabs and registers them with the current ZNetScene and ObjectDB.
        /// </summary>
        public static void Setup()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // Returns quietly until both instances exist and ObjectDB has items, so it can be
            // called repeatedly while the world loads.
            if (scene == null || db == null || db.m_items == null || db.m_items.Count == 0) return;
            // After a collision or failure on this scene, every further call is a no-op until the
            // scene instance changes or Shutdown resets the flags.
            if (ReferenceEquals(_attemptedScene, scene) && (_registrationCollision || _setupFailed)) return;

            // Remembers whether the prefabs existed before this call, so the catch only destroys
            // objects this call created.
            bool wasBuilt = _built;
            try
            {
                // Prefabs are built once and kept across scenes; only the per-scene flags and
                // availability references are reset here.
                if (!ReferenceEquals(_attemptedScene, scene))
                {
                    _attemptedScene = scene;
                    _availableScene = null;
                    _availableDb = null;
                    _registrationCollision = false;
                    _setupFailed = false;
                }
                // Checked before Build, with no owned objects yet, so nothing is created when
                // another object already uses one of the names.
                if (!Preflight(scene, db))
                {
                    // Another object already holds one of our exact names. Do not destroy our
                    // prefabs for that; only take them out of the registries.
                    UnregisterRegistries(scene, db);
                    _availableScene = null;
                    _availableDb = null;
                    return;
                }
                // Build returns without setting _built when no base trinket is found; that case is
                // recorded as a setup failure below.
                if (!_built) Build();
                if (!_built)
                {
                    _setupFailed = true;
                    return;
                }
                // Checks again now that owned objects exist and are excluded by reference; any
                // failure removes whatever of ours is registered and leaves the relics
                // unavailable.
                if (!Preflight(scene, db)) { UnregisterRegistries(scene, db); _availableScene = null; _availableDb = null; return; }
                if (!Register(scene, db)) { UnregisterRegistries(scene, db); _availableScene = null; _availableDb = null; return; }
                // The only place the availability pair is set, so IsAvailable turns true only
                // after Register succeeded.
                _availableScene = scene;
                _availableDb = db;
            }
            catch (Exception e)
            {
                // When the prefabs came from an earlier successful call they are kept; only a
                // build started by this call is torn down.
                if (!wasBuilt)
                {
                    try { Shutdown(); }
                    catch (Exception cleanupError) { Log.Error(cleanupError.ToString()); }
                    try { RelicLooks.Shutdown(); }
                    catch (Exception cleanupError) { Log.Error(cleanupError.ToString()); }
                }
                // Marks this scene as failed so later calls stop at the early return. The
                // collision flag is cleared here, so HasRegistrationCollision reads false after an
                // exception.
                _attemptedScene = scene;
                _availableScene = null;
                _availableDb = null;
                _registrationCollision = false;
                _setupFailed = true;
                Log.Error("Odin-Sent Relics could not be set up: " + e);
            }
        }

        // ---------- build ----------

        /// <summary>A trinket with complete shared data to clone the relics from.</summary>
        internal static ItemDrop FindBase()
        {
            // Look in both ObjectDB and ZNetScene: the preferred trinket first, then any
            // trinket that is not ours, then the strength belt.
            var candidates = new List<GameObject>();
            // Both registries are searched and may list the same object twice, which only repeats
            // a candidate.
            if (ObjectDB.instance != null) candidates.AddRange(ObjectDB.instance.m_items);
            if (ZNetScene.instance != null) candidates.AddRange(ZNetScene.instance.m_prefabs);

            // First pass: the preferred trinket by exact name, and only if it carries shared data.
            foreach (GameObject g in candidates)
            {
                ItemDrop d = g != null && g.name == BaseTrinket ? g.GetComponent<ItemDrop>() : null;
                if (d?.m_itemData?.m_shared != null) return d;
            }
            foreach (GameObject g in candidates)
            {
                // Second pass: any trinket with shared data whose name lacks the CW_ prefix, so a
                // relic is never cloned from another relic.
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                if (d?.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                    && !g.name.StartsWith("CW_")) return d;
            }
            // Final fallback by name; it returns whatever ItemDrop the object has, which may be
            // null or lack shared data. Null overall when nothing matches, and Build then does
            // nothing.
            foreach (GameObject g in candidates)
            {
                if (g != null && g.name == "BeltStrength") return g.GetComponent<ItemDrop>();
            }
            return null;
        }

        private static GameObject TerrainTool(string name, TerrainOp.Settings settings)
        {
            // Uses _holder, so it may only be called from Build after the holder exists; the new
            // object is inactive through its parent.
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            var t = go.AddComponent<TerrainOp>();
            t.m_settings = settings;
            // An empty effect list, so placing the tool never spawns an effect.
            t.m_onPlacedEffect = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };
            return go;
        }

        /// <summary>Every loaded prefab (and item) by name.</summary>
        private static Dictionary<string, GameObject> PrefabsByName()
        {
            // An ObjectDB item with the same name as a scene prefab replaces it, because the items
            // are added second.
            var all = new Dictionary<string, GameObject>();
            if (ZNetScene.instance != null)
                foreach (GameObject g in ZNetScene.instance.m_prefabs)
                    if (g != null) all[g.name] = g;
            if (ObjectDB.instance != null)
                foreach (GameObject g in ObjectDB.instance.m_items)
                    if (g != null) all[g.name] = g;
            return all;
        }

        private static void Build()
        {
            // No base means no build at all: _built stays false and Setup records a failure.
            ItemDrop baseDrop = FindBase();
            if (baseDrop == null) return;

            // The holder is inactive, so every clone placed under it stays inactive in the
            // hierarchy and does not start behaving as a live object in the world;
            // DontDestroyOnLoad keeps it across scene loads.
            _holder = new GameObject("ClanWars_RelicPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            var byName = PrefabsByName();
            // With no graphics device, the gold material, dressing and icons are skipped and the
            // relics keep the base trinket's data.
            bool render = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            Material gold = render ? RelicLooks.Gold(byName, baseDrop.gameObject) : null;

            foreach (RelicDef def in RelicDef.All)
            {
                // Cloned under the inactive holder; the clone is renamed to the relic prefab name,
                // which is the name every hash check below uses.
                GameObject go = UnityEngine.Object.Instantiate(baseDrop.gameObject, _holder.transform);
                go.name = def.Prefab;

                ItemDrop drop = go.GetComponent<ItemDrop>();
                drop.m_autoDestroy = false;
                // Keep the cloned ItemData, but give it its own SharedData so the base trinket is
                // never mutated.
                ItemDrop.ItemData.SharedData sharedClone = (ItemDrop.ItemData.SharedData)_cloneM.Invoke(drop.m_itemData.m_shared, null);
                drop.m_itemData.m_shared = sharedClone;
                ItemDrop.ItemData item = drop.m_itemData;
                // Pointing the drop prefab at the clone itself lets DefOf identify the item from
                // its drop prefab name.
                item.m_dropPrefab = go;
                item.m_stack = 1;
                sharedClone.m_name = def.Name;
                sharedClone.m_maxStackSize = 1;
                sharedClone.m_value = 0;
                sharedClone.m_teleportable = true;
                sharedClone.m_questItem = false;
                // Clears set-bonus and adrenaline fields by assignment, which also leaves the base
                // trinket's shared objects untouched.
                ClearFields(sharedClone);

                if (render)
                {
                    try
                    {
                        GameObject emblem = null;
                        // Authored models replace the drop look; relics without one fall back to
                        // the emblem-tinted gold trinket.
                        if (!RelicModels.Dress(go, def))
                        {
                            emblem = RelicLooks.EmblemOf(def, byName);
                            RelicLooks.Dress(go, def, emblem, gold);
                        }
                        // The authored icon wins over the emblem fallback.
                        Sprite art = ClanArt.RelicIcon(def.Key);
                        // When an authored model was used, emblem is still null, so the emblem is
                        // looked up here just for the icon fallback.
                        Sprite ic = art ?? RelicLooks.Icon(def, emblem ?? RelicLooks.EmblemOf(def, byName));
                        if (ic != null) sharedClone.m_icons = new[] { ic };
                    }
                    catch (Exception e) { Log.Warn("Relic " + def.Key + " keeps the plain trinket look: " + e.Message); }
                }

                // Each relic gets its own status effect, named SE_ plus the prefab name, which is
                // the name Preflight checks for collisions.
                var effect = ScriptableObject.CreateInstance<SE_Relic>();
                effect.name = "SE_" + def.Prefab;
                effect.m_relicKey = def.Key;
                effect.m_name = def.Name;
                // Taken after dressing so the effect shows the same icon as the item; null when no
                // icon exists.
                effect.m_icon = sharedClone.m_icons != null && sharedClone.m_icons.Length > 0 ? sharedClone.m_icons[0] : null;
                sharedClone.m_equipStatusEffect = effect;

                Effects[def.Key] = effect;
                Items[def.Key] = go;
                // Made after dressing so the carried visual copies the dressed look rather than
                // the plain trinket.
                Visuals[def.Key] = MakeVisual(go, def);
            }

            // Shrine and impact are empty objects with a persistent ZNetView plus their own
            // component; they become spawnable once Register adds them to the scene prefabs.
            _shrine = new GameObject(ShrinePrefabName);
            _shrine.transform.SetParent(_holder.transform, false);
            _shrine.AddComponent<ZNetView>().m_persistent = true;
            _shrine.AddComponent<RelicShrine>();

            _impact = new GameObject(ImpactPrefabName);
            _impact.transform.SetParent(_holder.transform, false);
            _impact.AddComponent<ZNetView>().m_persistent = true;
            _impact.AddComponent<RelicImpact>();

            // The landing-crater terrain tool: it only paints cleared dirt, it never changes height.
            _craterPaint = TerrainTool(CraterPaintPrefabName, new TerrainOp.Settings
            {
                m_square = false, m_level = false, m_raise = false, m_smooth = false,
                m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Dirt,
                m_paintRadius = 11.5f, m_paintStrength = 1f, m_paintHeightCheck = false,
            });
            // Runs after every relic is in Items and Effects, since it only fills entries that
            // already exist.
            RefreshTexts();
            // Set last: an exception anywhere above leaves it false.
            _built = true;
            Log.Info("Odin-Sent Relics: " + RelicDef.All.Length + " relic items and the protection shrine created.");
        }

        /// <summary>
        /// Reflection handle to the protected MemberwiseClone, used to copy SharedData.
        /// </summary>
        private static MethodInfo _cloneM = typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        private const string BaseTrinket = "TrinketBronzeStamina";

        /// <summary>
        /// Clears the set-bonus and adrenaline fields the clone copied from the base trinket, so a
        /// relic is never part of another item's set.
        /// </summary>
        internal static void ClearFields(ItemDrop.ItemData.SharedData shared)
        {
            // Only float, int, string and reference-type fields are cleared; bools, enums and
            // other value types keep the value copied from the base trinket.
            foreach (FieldInfo f in ExtraFields())
            {
                try
                {
                    Type t = f.FieldType;
                    if (t == typeof(float)) f.SetValue(shared, 0f);
                    else if (t == typeof(int)) f.SetValue(shared, 0);
                    else if (t == typeof(string)) f.SetValue(shared, "");
                    else if (!t.IsValueType) f.SetValue(shared, null);
                }
                catch { }
            }
        }

        private static FieldInfo[] _extraFields;

        private static FieldInfo[] ExtraFields()
        {
            // The field list is computed once and reused for every relic.
            if (_extraFields != null) return _extraFields;

            // The set fields, matched on the lowercased name, plus every field whose name
            // mentions adrenaline. Keys this game version lacks are reported.
            var setKeys = new List<string> { "m_setname", "m_setsize", "m_setstatuseffect" };
            var list = new List<FieldInfo>();
            bool sawAdrenaline = false;
            foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Compared in lower case, so a field named m_setName matches m_setname.
                string n = f.Name.ToLowerInvariant();
                if (n.Contains("adrenaline"))
                {
                    sawAdrenaline = true;
                    list.Add(f);
                }
                else if (setKeys.Remove(n))
                {
                    list.Add(f);
                }
            }
            // A placeholder is added when no adrenaline field exists at all, so the warning
            // mentions that too.
            if (!sawAdrenaline) setKeys.Add("*adrenaline*");
            if (setKeys.Count > 0)
                Log.Warn(I18n.LocalizationRuntime.Diagnostic("diagnostic.relic.fields_missing", new Dictionary<string, string>
                {
                    ["fields"] = string.Join(", ", setKeys.ToArray())
                }));
            _extraFields = list.ToArray();
            return _extraFields;
        }

        /// <summary>
        /// A copy of the dressed drop prefab with every component except transforms, renderers,
        /// mesh filters, lights, particle systems and LOD groups removed, kept as the carried visual.
        /// </summary>
        private static GameObject MakeVisual(GameObject source, RelicDef def)
        {
            // Cloned under the inactive holder from the already dressed drop prefab.
            GameObject v = UnityEngine.Object.Instantiate(source, _holder.transform);
            v.name = def.Prefab + "_visual";
            // Three passes because a component that another one depends on cannot be removed while
            // its dependent remains; it fails in one pass and goes in a later one. Anything still
            // left after three passes stays on the visual.
            for (int pass = 0; pass < 3; pass++)
            {
                // Includes inactive children, so hidden parts are stripped too.
                foreach (Component c in v.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is Renderer || c is MeshFilter
                        || c is Light || c is ParticleSystem || c is LODGroup) continue;
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch { /* a required component - try again next pass */ }
                }
            }
            return v;
        }

        /// <summary>
        /// Checks that no other object holds one of our names in ZNetScene, ObjectDB items, status
        /// effects or terrain ops. A collision is treated as a setup failure so relic-specific
        /// paths cannot run against a colliding registry.
        /// </summary>
        private static bool Preflight(ZNetScene scene, ObjectDB db)
        {
            // Missing registries throw rather than return false, so Setup's catch records a
            // failure instead of a collision.
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null) throw new InvalidOperationException("ZNetScene.m_namedPrefabs is unavailable.");
            if (db.m_StatusEffects == null)
                throw new InvalidOperationException("ObjectDB.m_StatusEffects is unavailable.");
            List<TerrainOp> terrainOps = TerrainOpsF?.GetValue(db) as List<TerrainOp>;
            if (terrainOps == null) throw new InvalidOperationException("ObjectDB.m_terrainOps is unavailable.");

            // For each relic: the scene name table and prefab list, then ObjectDB items, then
            // status effects. The first collision found ends the check. Owned objects are excluded
            // by reference, so our own earlier registrations never count; before Build they are
            // null and any live holder of the name collides.
            foreach (RelicDef def in RelicDef.All)
            {
                Items.TryGetValue(def.Key, out GameObject item);
                int itemHash = def.Prefab.GetStableHashCode();
                if (FindSceneCollision(scene, named, itemHash, item, out GameObject foreignItem))
                    return Collision(def.Prefab, itemHash, foreignItem);
                if (FindGameObjectCollision(db.m_items, itemHash, item, out GameObject foreignItemData))
                    return Collision(def.Prefab, itemHash, foreignItemData);

                Effects.TryGetValue(def.Key, out SE_Relic effect);
                string effectName = "SE_" + def.Prefab;
                int effectHash = effectName.GetStableHashCode();
                if (FindStatusCollision(db.m_StatusEffects, effectHash, effect, out UnityEngine.Object foreignEffect))
                    return Collision(effectName, effectHash, foreignEffect);
            }

            if (FindSceneCollision(scene, named, ShrineHash, _shrine, out GameObject foreign))
                return Collision(ShrinePrefabName, ShrineHash, foreign);
            if (FindSceneCollision(scene, named, ImpactHash, _impact, out foreign))
                return Collision(ImpactPrefabName, ImpactHash, foreign);
            int paintHash = CraterPaintPrefabName.GetStableHashCode();
            if (FindSceneCollision(scene, named, paintHash, _craterPaint, out foreign))
                return Collision(CraterPaintPrefabName, paintHash, foreign);

            // A terrain op whose object name hashes like the crater paint, other than our own, is
            // a collision even if it is not a scene prefab.
            TerrainOp ownedPaint = _craterPaint != null ? _craterPaint.GetComponent<TerrainOp>() : null;
            foreach (TerrainOp op in terrainOps)
            {
                if (op == null || op == ownedPaint) continue;
                if (op.gameObject.name.GetStableHashCode() == paintHash)
                    return Collision(CraterPaintPrefabName, paintHash, op.gameObject);
            }
            return true;
        }

        private static bool Register(ZNetScene scene, ObjectDB db)
        {
            // Checked again inside Register so nothing is added against a registry that gained a
            // clashing name.
            if (!Preflight(scene, db)) return false;
            if (UpdateRegisters == null)
                throw new System.MissingMethodException("ObjectDB.UpdateRegisters is unavailable.");

            // Every step below records exactly what it added, so the catch can undo only this
            // call's changes.
            var named = NamedPrefabs.GetValue(scene) as Dictionary<int, GameObject>;
            var terrainOps = TerrainOpsF.GetValue(db) as List<TerrainOp>;
            var scenePrefabs = RegisteredScenePrefabs();
            var addedScenePrefabs = new List<GameObject>();
            var addedNamed = new List<KeyValuePair<int, GameObject>>();
            var addedItems = new List<GameObject>();
            var addedEffects = new List<StatusEffect>();
            var addedTerrainOps = new List<TerrainOp>();
            try
            {
                foreach (GameObject prefab in scenePrefabs)
                {
                    // Already present prefabs are left as they are, which makes repeated Register
                    // calls add nothing new.
                    if (!scene.m_prefabs.Contains(prefab))
                    {
                        scene.m_prefabs.Add(prefab);
                        addedScenePrefabs.Add(prefab);
                    }
                    int nameHash = prefab.name.GetStableHashCode();
                    // Writes the name slot only when it is empty or holds a destroyed object; a
                    // live occupant is never overwritten.
                    if (!named.TryGetValue(nameHash, out GameObject occupied) || occupied == null)
                    {
                        named[nameHash] = prefab;
                        addedNamed.Add(new KeyValuePair<int, GameObject>(nameHash, prefab));
                    }
                }
                foreach (GameObject g in Items.Values)
                    if (!db.m_items.Contains(g)) { db.m_items.Add(g); addedItems.Add(g); }
                foreach (SE_Relic e in Effects.Values)
                    if (!db.m_StatusEffects.Contains(e)) { db.m_StatusEffects.Add(e); addedEffects.Add(e); }

                TerrainOp paint = _craterPaint != null ? _craterPaint.GetComponent<TerrainOp>() : null;
                if (paint != null && !terrainOps.Contains(paint))
                {
                    terrainOps.Add(paint);
                    addedTerrainOps.Add(paint);
                }

                // ObjectDB's lookup tables are rebuilt only when one of its lists changed; the
                // scene name table is written directly above.
                if (addedItems.Count > 0 || addedEffects.Count > 0 || addedTerrainOps.Count > 0)
                    UpdateRegisters.Invoke(db, null);
                return true;
            }
            catch
            {
                // A name slot is removed only if it still points at our prefab, so an entry
                // written by another object after ours is kept.
                foreach (var added in addedNamed)
                    if (named.TryGetValue(added.Key, out GameObject occupied) && ReferenceEquals(occupied, added.Value))
                        named.Remove(added.Key);
                foreach (GameObject prefab in addedScenePrefabs) scene.m_prefabs.Remove(prefab);
                foreach (GameObject item in addedItems) db.m_items.Remove(item);
                foreach (StatusEffect effect in addedEffects) db.m_StatusEffects.Remove(effect);
                foreach (TerrainOp op in addedTerrainOps) terrainOps.Remove(op);
                try
                {
                    if (addedItems.Count > 0 || addedEffects.Count > 0 || addedTerrainOps.Count > 0)
                        UpdateRegisters.Invoke(db, null);
                }
                catch (Exception e) { Log.Error("Relic registry rollback could not rebuild ObjectDB: " + e); }
                // Rethrown after the rollback so Setup's catch records the failure.
                throw;
            }
        }

        private static List<GameObject> RegisteredScenePrefabs()
        {
            // The relic items are also scene prefabs; the three helper objects are added only once
            // Build has created them.
            var list = new List<GameObject>(Items.Values);
            if (_shrine != null) list.Add(_shrine);
            if (_impact != null) list.Add(_impact);
            if (_craterPaint != null) list.Add(_craterPaint);
            return list;
        }

        private static bool FindSceneCollision(
            ZNetScene scene,
            Dictionary<int, GameObject> named,
            int hash,
            GameObject owned,
            out GameObject foreign)
        {
            foreign = null;
            // A collision is either a live object other than ours in the name slot, or any scene
            // prefab other than ours whose name has the same hash.
            if (named.TryGetValue(hash, out GameObject occupant) && occupant != null && !ReferenceEquals(occupant, owned))
            {
                foreign = occupant;
                return true;
            }
            foreach (GameObject prefab in scene.m_prefabs)
                if (prefab != null && !ReferenceEquals(prefab, owned)
                    && prefab.name.GetStableHashCode() == hash)
                { foreign = prefab; return true; }
            return false;
        }

        private static bool FindGameObjectCollision(
            List<GameObject> candidates,
            int hash,
            GameObject owned,
            out GameObject foreign)
        {
            foreign = null;
            // Scans by name hash rather than by name, so a different name with the same hash also
            // counts as a collision.
            foreach (GameObject candidate in candidates)
                if (candidate != null && !ReferenceEquals(candidate, owned)
                    && candidate.name.GetStableHashCode() == hash)
                { foreign = candidate; return true; }
            return false;
        }

        private static bool FindStatusCollision(
            List<StatusEffect> candidates,
            int hash,
            StatusEffect owned,
            out UnityEngine.Object foreign)
        {
            foreign = null;
            // Same by-hash scan as for items, over ObjectDB's status effects.
            foreach (StatusEffect candidate in candidates)
                if (candidate != null && !ReferenceEquals(candidate, owned)
                    && candidate.name.GetStableHashCode() == hash)
                { foreign = candidate; return true; }
            return false;
        }

        private static bool Collision(string prefabName, int hash, UnityEngine.Object foreign)
        {
            // Sets the flag that blocks Setup and IsAvailable for this scene, then returns false
            // so callers can return its result directly.
            _registrationCollision = true;
            // Every relic path uses a fixed ZNetScene name, so a name held by another object
            // switches the relic feature off.
            WorldHealth.Off("Odin-Sent Relics");
            Log.Error(I18n.LocalizationRuntime.Diagnostic("diagnostic.relic.collision", new Dictionary<string, string>
            {
                ["prefab"] = prefabName,
                ["hash"] = hash.ToString(),
                ["foreign"] = foreign != null ? foreign.name : I18n.LocalizationRuntime.ByKey("diagnostic.object.destroyed")
            }));
            return false;
        }

        private static void UnregisterRegistries(ZNetScene scene, ObjectDB db)
        {
            // Tolerates a null scene or database and a missing reflection handle, since it also
            // runs from Shutdown and after failures.
            var named = scene != null ? NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject> : null;
            if (scene != null)
            {
                foreach (GameObject prefab in RegisteredScenePrefabs())
                {
                    scene.m_prefabs.Remove(prefab);
                    int hash = prefab.name.GetStableHashCode();
                    // Removes the name slot only when it points at our prefab, so a foreign object
                    // holding the same name keeps its entry.
                    if (named != null && named.TryGetValue(hash, out GameObject occupant)
                        && ReferenceEquals(occupant, prefab)) named.Remove(hash);
                }
            }
            // Tracks whether any ObjectDB list changed, so its lookup tables are rebuilt only when
            // needed.
            bool changed = false;
            if (db != null)
            {
                if (db.m_items != null)
                    foreach (GameObject item in Items.Values) changed |= db.m_items.Remove(item);
                if (db.m_StatusEffects != null)
                    foreach (SE_Relic effect in Effects.Values) changed |= db.m_StatusEffects.Remove(effect);
                var terrainOps = TerrainOpsF?.GetValue(db) as List<TerrainOp>;
                if (terrainOps != null && _craterPaint != null)
                {
                    TerrainOp paint = _craterPaint.GetComponent<TerrainOp>();
                    if (paint != null) changed |= terrainOps.Remove(paint);
                }
                if (changed && UpdateRegisters != null)
                {
                    try { UpdateRegisters.Invoke(db, null); }
                    catch (Exception e) { Log.Error("Relic registry cleanup could not rebuild ObjectDB: " + e); }
                }
            }
        }

        public static void Shutdown()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // Registries are cleaned first, while the cached references still identify which
            // objects are ours.
            UnregisterRegistries(scene, db);

            // Destroying the holder removes every prefab, visual and helper object under it; the
            // status effects are separate assets and are destroyed one by one.
            if (_holder != null) UnityEngine.Object.Destroy(_holder);
            foreach (SE_Relic e in Effects.Values)
                if (e != null) UnityEngine.Object.Destroy(e);
            _holder = null;
            _shrine = null;
            _impact = null;
            _craterPaint = null;
            Items.Clear();
            Visuals.Clear();
            Effects.Clear();
            // Every flag and reference is reset, so the next Setup treats the scene as new and
            // builds everything again.
            _built = false;
            _attemptedScene = null;
            _availableScene = null;
            _availableDb = null;
            _registrationCollision = false;
            _setupFailed = false;
        }

        /// <summary>
        /// Rewrites the item descriptions and the status effect tooltips of every relic.
        /// </summary>
        public static void RefreshTexts()
        {
            // Before Build has run both lookups miss and nothing changes; after it, each
            // description and tooltip is rewritten from current config values.
            foreach (RelicDef d in RelicDef.All)
            {
                string lines = EffectLines(d);
                // The description holds only the category line and the map notice; the effect
                // lines go to the status effect tooltip alone.
                string desc = "<color=#FFD37A>Odin-Sent " + d.Category.ToString() + " Relic</color>\n\n<color=#FF9060>This relic is always visible to everyone on the War Map.</color>";
                if (Items.TryGetValue(d.Key, out GameObject g))
                {
                    ItemDrop.ItemData.SharedData s = g.GetComponent<ItemDrop>().m_itemData.m_shared;
                    s.m_description = desc;
                }
                if (Effects.TryGetValue(d.Key, out SE_Relic e)) e.m_tooltip = lines;
            }
        }

        public static string EffectLines(RelicDef def)
        {
            // Rounds the config value times 100 to a whole percent; Mathf.RoundToInt rounds halves
            // to even, so 0.125 gives 12.5 and prints as 12%, while 0.25 prints as 25%.
            string P(string key) => Mathf.RoundToInt(RelicConfig.Value(key) * 100f) + "%";
            // Each relic shows three lines; the signs come from the fixed text, not from the
            // config values. An unknown key gives an empty tooltip.
            switch (def.Key)
            {
                case "Ullr":   return "+" + P("UllrBowDamageBonus") + " bow damage\n" + P("UllrArrowPreservationChance") + " chance to preserve arrows\n+" + P("UllrLightArmorMovementBonus") + " movement speed in light armour";
                case "Loki":   return "+" + P("LokiKnifeDamageBonus") + " knife damage\n+" + P("LokiMovementBonus") + " movement speed unless in heavy armour\n-" + P("LokiSneakStaminaReduction") + " sneak stamina";
                case "Tyr":    return "+" + P("TyrSwordDamageBonus") + " sword damage\n+" + P("TyrBlockPowerBonus") + " block power\n-" + P("TyrBlockStaminaReduction") + " block and parry stamina";
                case "Thor":   return "+" + P("ThorBluntDamageBonus") + " blunt damage\n+" + P("ThorStaggerBonus") + " stagger\n+" + P("ThorHeavyArmorPhysicalResistance") + " physical resistance in heavy armour";
                case "Freyja": return "+" + P("FreyjaMagicDamageBonus") + " magic damage\n-" + P("FreyjaEitrCostReduction") + " eitr cost\n+" + P("FreyjaEitrRegenBonus") + " eitr regeneration";
                case "Vidarr": return "+" + P("VidarrWoodYieldBonus") + " wood yield\n+" + P("VidarrTreeDamageBonus") + " axe damage against trees\n-" + P("VidarrLoggingDurabilityReduction") + " axe durability use";
                case "Gefjon": return "+" + P("GefjonCropYieldBonus") + " cultivated crop yield\n" + P("GefjonSeedPreservationChance") + " chance to keep the seed when planting\n-" + P("GefjonFarmingStaminaReduction") + " cultivator stamina";
                case "Jord":   return "+" + P("JordMiningDamageBonus") + " pickaxe damage against rocks and ore\n+" + P("JordMiningYieldBonus") + " mining yield\n-" + P("JordMiningStaminaReduction") + " pickaxe stamina";
                case "Njord":  return "-" + P("NjordMerchantBuyDiscount") + " trader prices\n+" + P("NjordMerchantSellBonus") + " trader sale value\n+" + P("NjordSailingSpeedBonus") + " sailing speed while steering";
                case "Frigg":  return P("FriggConstructionMaterialSaving") + " building materials saved\n+" + P("FriggBuildRangeBonus") + " building reach\n" + P("FriggCraftingMaterialSaving") + " crafting materials saved";
                case "Heimdall": return "+" + P("HeimdallCrossbowDamageBonus") + " crossbow damage\n" + P("HeimdallBoltPreservationChance") + " chance to preserve bolts\n+" + P("HeimdallStaminaRegenBonus") + " stamina regeneration";
                case "Baldr":  return "+" + P("BaldrSpearPolearmDamageBonus") + " spear and polearm damage\n-" + P("BaldrSpearPolearmStaminaReduction") + " spear and polearm attack stamina\n-" + P("BaldrFireResistance") + " fire damage taken";
                case "Skadi":  return "+" + P("SkadiAxeDamageBonus") + " axe damage in combat\n-" + P("SkadiFrostResistance") + " frost damage taken\n+" + P("SkadiColdMovementBonus") + " movement speed in the Mountains and the Deep North";
                case "Idunn":  return "+" + P("IdunnFoodDurationBonus") + " food duration\n+" + P("IdunnHealthRegenBonus") + " health regeneration\n+" + P("IdunnWildFoodYieldBonus") + " wild food gathered";
                case "Aegir":  return "+" + P("AegirMeadDurationBonus") + " mead duration\n-" + P("AegirSwimStaminaReduction") + " swimming stamina\n+" + P("AegirSwimSpeedBonus") + " swimming speed";
                case "Mimir":  return "+" + P("MimirSkillGainBonus") + " skill experience\n+" + P("MimirCarryWeightBonus") + " carry weight\n-" + P("MimirRunStaminaReduction") + " running stamina";
                default:       return "";
            }
        }
    }
}
