/*
 * Builds a set of store trinket item prefabs and two trader prefabs, then registers them into the
 * live ZNetScene and ObjectDB. Each trinket is a clone of a base item with its own copy of the
 * shared data and its own SE_Trinket status effect. Each trader is a clone of the Player prefab,
 * stripped down and given network components. Harmony postfixes call Setup, which builds at most
 * once, registers the trinkets (undoing its changes if a step throws) and then registers each
 * trader on its own. The scene and database it registered into are recorded, so the lookup methods
 * answer only while those same instances are live. Shutdown takes everything out of the
 * registries, destroys it and resets all state, so a later Setup starts over.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ClanWars.Relics;
using ClanWars.Util;

namespace ClanWars.Store
{
    // -----------------------------------------------------------------------------------------
    //  StoreItems — the store's wares, registered into the game.
    //
    //  Each trinket is a clone of the base trinket RelicItems finds, with its own name, icon,
    //  description and status effect. The two traders are clones of the Player prefab, stripped
    //  of everything that makes a player.
    // -----------------------------------------------------------------------------------------
    public static class StoreItems
    {
        // Prefab names of the two traders; their hashes are what the world saves.
        public const string QuartermasterPrefabName = "CW_Quartermaster";
        public const string WarlordPrefabName = "CW_Warlord";

        /// <summary>
        /// Each NpcPrefab carries one trader's build state across Setup calls; the prefab objects
        /// are kept across scene changes and reused when Setup registers into a new scene.
        /// </summary>
        private static readonly NpcPrefab Qm = new NpcPrefab(QuartermasterPrefabName, typeof(Quartermaster), "The Viking Quartermaster");
        private static readonly NpcPrefab Wl = new NpcPrefab(WarlordPrefabName, typeof(ClanWars.Deeds.Warlord), "The Warlord");

        /// <summary>
        /// Reflection handles to non-public members: the hash-to-prefab map ZNetScene looks prefabs
        /// up by, the database method that rebuilds its lookups after m_items or m_StatusEffects
        /// change, and MemberwiseClone for a shallow copy of SharedData. If a lookup finds nothing
        /// the handle is null, and RegisterTrinkets throws rather than registering only halfway.
        /// </summary>
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        /// <summary>
        /// The clone is shallow: arrays and objects referenced by the copied SharedData are still
        /// shared with the base item, which is why Build assigns a new m_icons array instead of
        /// writing into the old one.
        /// </summary>
        private static readonly MethodInfo CloneM = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        // What is built, so that it is built once.
        private static GameObject _holder;
        /// <summary>
        /// _collision sticks once set: Setup then returns at once, until Shutdown clears it.
        /// </summary>
        private static bool _built;
        private static bool _collision;
        /// <summary>
        /// The scene and database the trinkets were last registered into. When a new instance
        /// replaces either one, IsAvailable turns false and the next Setup registers the already
        /// built prefabs into the new pair.
        /// </summary>
        private static ZNetScene _availableScene;
        private static ObjectDB _availableDb;

        // What is for sale: the prefab, and the status effect it gives.
        private static readonly Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, SE_Trinket> Effects = new Dictionary<string, SE_Trinket>();
        /// <summary>
        /// Stable hashes of the trinket prefab names, the same hashes the scene's name map is keyed
        /// by; IsTrinketPrefab reads this set.
        /// </summary>
        private static readonly HashSet<int> Hashes = new HashSet<int>();

        // The stable hashes of the traders' prefab names.
        public static int QuartermasterHash
        {
            get { return QuartermasterPrefabName.GetStableHashCode(); }
        }

        public static int WarlordHash
        {
            get { return WarlordPrefabName.GetStableHashCode(); }
        }

        /// <summary>
        /// Name is the prefab name and so its hash key, Behaviour the component type added last,
        /// and Label appears only in log lines. Tried is set before the first build attempt, so a
        /// trader whose build failed is not rebuilt until Shutdown resets it.
        /// </summary>
        private sealed class NpcPrefab
        {
            public readonly string Name;
            public readonly System.Type Behaviour;
            public readonly string Label;
            public GameObject Prefab;
            public bool Tried;
            public bool Available;

            public NpcPrefab(string name, System.Type behaviour, string label)
            {
                Name = name;
                Behaviour = behaviour;
                Label = label;
            }
        }

        // -------------------------------------------------------------------------------------
        //  Whether the trinkets are registered in the current scene and database, with no
        //  name collision.
        // -------------------------------------------------------------------------------------
        internal static bool IsAvailable
        {
            get
            {
                ZNetScene scene = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                // Unity's == treats a destroyed object as null, so a torn-down scene or database
                // makes this false even though the static fields still hold references.
                return scene != null && db != null && scene == _availableScene && db == _availableDb && !_collision;
            }
        }

        internal static bool QuartermasterAvailable
        {
            get { return IsAvailable && Qm.Available; }
        }

        internal static bool WarlordAvailable
        {
            get { return IsAvailable && Wl.Available; }
        }

        // The prefab of a trinket, or null where there is none.
        public static GameObject Trinket(string key)
        {
            GameObject go;
            // Gives null while the store is unavailable, for a null key, or for a key with no
            // built trinket.
            return IsAvailable && key != null && Items.TryGetValue(key, out go) ? go : null;
        }

        public static bool IsTrinketPrefab(int hash)
        {
            // The hash to pass is the stable hash of a prefab name, as stored by Build.
            return IsAvailable && Hashes.Contains(hash);
        }

        // The trinket an item is, by the prefab it came from, else by asking the database what it copied.
        public static StoreItem TrinketOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            // Trinket prefabs set m_dropPrefab to themselves, so an item copied from one still
            // carries the trinket's prefab name here.
            if (item.m_dropPrefab != null)
            {
                return StoreCatalog.TrinketOfPrefab(item.m_dropPrefab.name);
            }

            // With no drop prefab, the database is asked which item prefab owns this shared data;
            // with no database or no shared data the answer is null.
            GameObject source = ObjectDB.instance != null && item.m_shared != null
                ? ObjectDB.instance.GetItemPrefab(item.m_shared)
                : null;
            return source != null ? StoreCatalog.TrinketOfPrefab(source.name) : null;
        }

        // -------------------------------------------------------------------------------------
        //  Called when the scene and the database wake, and when the database is copied; it
        //  does nothing until both exist and the database holds items.
        // -------------------------------------------------------------------------------------
        public static void Setup()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // An empty database is skipped rather than marked as failed; a later call, for example
            // after CopyOtherDB fills it, does the work.
            if (scene == null || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            // Repeat calls for the same scene and database, or after a name collision, return
            // here, so calling Setup from several hooks costs little.
            if (_collision || IsAvailable)
            {
                return;
            }

            try
            {
                // Build returns false when no base trinket can be found; nothing is recorded, so
                // the next call tries again. If Build throws instead, the catch below logs the
                // error.
                if (!_built && !Build())
                {
                    return;
                }

                // False means a name collision, and _collision is already set. Any other failure
                // throws after RegisterTrinkets has undone its changes, and the next call retries.
                if (!RegisterTrinkets(scene, db))
                {
                    return;
                }

                // Recorded only after both steps succeed; from here on IsAvailable is true for
                // this scene and database.
                _availableScene = scene;
                _availableDb = db;
            }
            catch (System.Exception exception)
            {
                Log.Error("The clan store's trinkets could not be set up: " + exception);
                return;
            }

            // The traders are set up apart from the trinkets, so a failure with one leaves the trinkets alone.
            GameObject player = scene.GetPrefab("Player");
            foreach (NpcPrefab npc in new[] { Qm, Wl })
            {
                try
                {
                    npc.Available = RegisterNpc(scene, player, npc);
                }
                catch (System.Exception exception)
                {
                    npc.Available = false;
                    Log.Error(npc.Label + " could not be set up; the trinkets are unaffected: " + exception);
                }
            }
        }

        private static bool Build()
        {
            ItemDrop source = RelicItems.FindBase();
            if (source == null)
            {
                return false;
            }

            // The holder is inactive, so clones parented under it are inactive in the hierarchy
            // and their components do not wake as live world objects. DontDestroyOnLoad keeps the
            // clones alive across scene loads, so they can be registered into each new scene.
            GameObject holder = new GameObject("ClanWars_StorePrefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            // Without a graphics device nothing is drawn, so no art is loaded.
            bool headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

            // Built into locals first. On any exception, the effects made so far and the holder,
            // together with every clone under it, are destroyed and the exception is rethrown to
            // Setup.
            Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
            Dictionary<string, SE_Trinket> effects = new Dictionary<string, SE_Trinket>();

            try
            {
                foreach (StoreItem trinket in StoreCatalog.Trinkets)
                {
                    GameObject go = Object.Instantiate(source.gameObject, holder.transform);
                    // Instantiate appends a suffix to the name, so the name is set explicitly;
                    // collision checks, registration and the name hashes all go by this name.
                    go.name = trinket.Prefab;

                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // Each trinket gets its own copy of the shared data, so setting one does not change the others.
                    ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)CloneM.Invoke(drop.m_itemData.m_shared, null);
                    drop.m_itemData.m_shared = shared;
                    drop.m_itemData.m_dropPrefab = go; // has to refer to itself, or the item breaks on drop
                    drop.m_itemData.m_stack = 1;
                    shared.m_name = trinket.Name;
                    shared.m_maxStackSize = 1;
                    shared.m_value = 0;
                    shared.m_teleportable = true;
                    shared.m_questItem = false;
                    RelicItems.ClearFields(shared);

                    if (!headless)
                    {
                        // If no icon is found, the icons inherited from the base item stay in
                        // place.
                        Sprite icon = ClanArt.LoadSprite("trinkets/" + trinket.Key + ".png");
                        if (icon != null)
                        {
                            shared.m_icons = new[] { icon };
                        }

                        // Its own model, where it has one.
                        try
                        {
                            // A missing or broken model only logs a warning, so one trinket's art
                            // cannot stop the whole build.
                            if (!ClanWars.Relics.RelicModels.DressCharm(go, trinket.Key))
                            {
                                Log.Warn(trinket.Name + " has no model of its own; it keeps the plain trinket's look.");
                            }
                        }
                        catch (System.Exception exception)
                        {
                            Log.Warn(trinket.Name + " keeps the plain trinket's look: " + exception.Message);
                        }
                    }

                    // The lantern's light is added even when headless.
                    if (trinket.Key == StoreCatalog.Lantern)
                    {
                        Light(go);
                    }

                    // One effect per trinket, named "SE_" plus the prefab name. RegisterTrinkets
                    // checks that name for collisions. Setting it as the equip status effect ties
                    // the effect to wearing the item.
                    SE_Trinket effect = ScriptableObject.CreateInstance<SE_Trinket>();
                    effect.name = "SE_" + trinket.Prefab;
                    effect.m_trinketKey = trinket.Key;
                    effect.m_name = trinket.Name;
                    // Takes the first icon, whether it was just loaded or inherited from the base
                    // item, or null if there is none.
                    effect.m_icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                    shared.m_equipStatusEffect = effect;

                    effects[trinket.Key] = effect;
                    items[trinket.Key] = go;
                }
            }
            catch
            {
                foreach (SE_Trinket effect in effects.Values)
                {
                    if (effect != null)
                    {
                        Object.Destroy(effect);
                    }
                }
                Object.Destroy(holder);
                throw;
            }

            // Static state is committed only here, after every trinket was built. RefreshTexts
            // then fills in descriptions, tooltips and the lantern's range from the current
            // configuration.
            _holder = holder;
            foreach (KeyValuePair<string, GameObject> pair in items)
            {
                Items[pair.Key] = pair.Value;
                Hashes.Add(pair.Value.name.GetStableHashCode());
            }
            foreach (KeyValuePair<string, SE_Trinket> pair in effects)
            {
                Effects[pair.Key] = pair.Value;
            }

            _built = true;
            RefreshTexts();
            Log.Info("Clan store: " + StoreCatalog.Trinkets.Length + " trinkets created.");
            return true;
        }

        // -------------------------------------------------------------------------------------
        //  The lantern's light: a point light on an inactive child, with its glow behaviour.
        // -------------------------------------------------------------------------------------
        const string LanternAttachChild = "attach_Spine2";

        /// <summary>
        /// The light sits under an inactive child named by LanternAttachChild, so it stays off on
        /// the item prefab itself; RefreshTexts finds it again by that name. Range is floored at
        /// 0.01, so a configured 0 gives 0.01 here, and the RefreshTexts call at the end of Build
        /// then disables the light.
        /// </summary>
        private static void Light(GameObject item)
        {
            GameObject holder = new GameObject(LanternAttachChild);
            holder.transform.SetParent(item.transform, false);
            holder.SetActive(false);

            GameObject light = new GameObject("LanternLight");
            light.transform.SetParent(holder.transform, false);
            light.transform.localPosition = new Vector3(0f, 0.15f, 0f);

            Light point = light.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = new Color(1f, 0.86f, 0.62f);
            point.range = Mathf.Max(0.01f, StoreConfig.Fx(StoreCatalog.Lantern));
            point.intensity = 1.2f;
            point.shadows = LightShadows.None;

            light.AddComponent<LanternGlow>();
        }

        // -------------------------------------------------------------------------------------
        //  Wording, not behaviour: the description, the effect's tooltip and the lantern's
        //  range follow the current configuration without the trinket being remade.
        // -------------------------------------------------------------------------------------
        public static void RefreshTexts()
        {
            // Keys with no built trinket are skipped, so this does nothing before Build and can be
            // called again at any time to bring the wording up to date.
            foreach (StoreItem trinket in StoreCatalog.Trinkets)
            {
                GameObject go;
                if (!Items.TryGetValue(trinket.Key, out go) || go == null)
                {
                    continue;
                }

                // The same effect text goes into both the item description and the status effect
                // tooltip.
                string effect = StoreConfig.EffectText(trinket);
                ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;

                shared.m_description =
                    "<color=#D9DEE3>A trinket from the clan store.</color>\n\n" +
                    effect + ".\n\n" +
                    "<color=#FF9060>Bound to the one it was bought for: it cannot be dropped, traded or stored, and it stays with them when they die.</color>";

                SE_Trinket statusEffect;
                if (Effects.TryGetValue(trinket.Key, out statusEffect) && statusEffect != null)
                {
                    statusEffect.m_tooltip = effect;
                }

                if (trinket.Key == StoreCatalog.Lantern)
                {
                    // Find searches only direct children of the item; passing true to
                    // GetComponentInChildren is needed because that child is inactive.
                    Light light = go.transform.Find(LanternAttachChild)?.GetComponentInChildren<Light>(true);
                    if (light != null)
                    {
                        float radius = StoreConfig.Fx(StoreCatalog.Lantern);
                        light.range = Mathf.Max(0.01f, radius);
                        // For example, a radius of 6 gives range 6 with the light enabled, and a
                        // radius of 0 gives range 0.01 with the light disabled.
                        light.enabled = radius > 0f; // a radius of 0 turns the light off
                    }
                }
            }
        }

        // -------------------------------------------------------------------------------------
        //  The two traders: each is a clone of the Player prefab with every component but its
        //  look removed, then given a network view, a synced transform, an interaction trigger
        //  and its own behaviour.
        // -------------------------------------------------------------------------------------
        private static GameObject BuildNpc(GameObject player, NpcPrefab npc)
        {
            // Requires _holder, which Setup guarantees by handling traders only after the trinkets
            // were built. The clone is inactive under the holder.
            GameObject go = Object.Instantiate(player, _holder.transform);
            go.name = npc.Name;

            // Particle effects on children go.
            foreach (ParticleSystem effect in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (effect != null && effect.transform != go.transform)
                {
                    Object.DestroyImmediate(effect.gameObject);
                }
            }

            // A few passes, not one: a component another depends on can only be removed once that
            // one is gone.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (Component component in go.GetComponentsInChildren<Component>(true))
                {
                    if (component == null
                        || component is Transform
                        || component is VisEquipment
                        || component is Renderer
                        || component is MeshFilter
                        || component is Animator
                        || component is LODGroup
                        || component is Cloth
                        || (component.GetType().Namespace ?? "").StartsWith("MagicaCloth", System.StringComparison.Ordinal))
                    {
                        continue;
                    }

                    try
                    {
                        Object.DestroyImmediate(component);
                    }
                    catch
                    {
                    }
                }
            }

            // NameToLayer gives -1 for an unknown layer name, so layer 0 is the fallback here, and
            // the root's layer is the fallback for the trigger below.
            int npcLayer = LayerMask.NameToLayer("piece");
            go.layer = npcLayer >= 0 ? npcLayer : 0;

            // A persistent ZNetView lets placed traders be saved with the world, and
            // ZSyncTransform syncs their position and rotation across the network.
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Default;
            ZSyncTransform sync = go.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;

            // The interaction trigger lives on a child.
            GameObject trigger = new GameObject("Interact");
            trigger.transform.SetParent(go.transform, false);
            int interactLayer = LayerMask.NameToLayer("piece_nonsolid");
            trigger.layer = interactLayer >= 0 ? interactLayer : go.layer;
            // The capsule is 1.9 tall and centred at 0.95, so it spans from the root's origin up
            // to 1.9, with a radius of 0.4.
            CapsuleCollider capsule = trigger.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.95f, 0f);
            capsule.height = 1.9f;
            capsule.radius = 0.4f;

            // Added last, after the network and trigger components exist on the prefab.
            go.AddComponent(npc.Behaviour);
            return go;
        }

        // -------------------------------------------------------------------------------------
        //  Registration. A prefab must be in ZNetScene.m_namedPrefabs as well as in its list,
        //  and the items and their effects must be in the database. Another prefab with the
        //  same name hash is a collision.
        // -------------------------------------------------------------------------------------
        private static bool Collides(Dictionary<int, GameObject> named, ZNetScene scene, GameObject go)
        {
            // A clash is any other object at this name hash in the name map, or any other scene
            // prefab whose name hashes the same even if it is not in the map. The object's own
            // earlier registration does not count, so registering again into a scene does not trip
            // this.
            int hash = go.name.GetStableHashCode();

            GameObject existing;
            if (named.TryGetValue(hash, out existing) && existing != null && existing != go)
            {
                return true;
            }

            foreach (GameObject other in scene.m_prefabs)
            {
                if (other != null && other != go && other.name.GetStableHashCode() == hash)
                {
                    return true;
                }
            }
            return false;
        }

        // Registers the trinkets in the scene's list and name map and in the database, undoing
        // what was added if any step fails.
        private static bool RegisterTrinkets(ZNetScene scene, ObjectDB db)
        {
            // Unreadable registries throw rather than setting _collision, so Setup logs the error
            // and a later call can retry.
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null || db.m_StatusEffects == null || UpdateRegisters == null)
            {
                throw new System.InvalidOperationException("The game's registries could not be read.");
            }

            // All collision checks run before anything is changed. A clash with a scene prefab, or
            // with a database item of the same name, switches the store off for the rest of the
            // session through _collision and WorldHealth.
            foreach (GameObject go in Items.Values)
            {
                if (Collides(named, scene, go) || db.m_items.Exists(i => i != null && i != go && i.name == go.name))
                {
                    _collision = true;
                    WorldHealth.Off("Clan store");
                    Log.Error("The clan store is off: another mod already has a prefab called " + go.name + ".");
                    return false;
                }
            }

            foreach (SE_Trinket se in Effects.Values)
            {
                if (db.m_StatusEffects.Exists(s => s != null && s != se && s.name == se.name))
                {
                    _collision = true;
                    WorldHealth.Off("Clan store");
                    Log.Error("The clan store is off: another mod already has a status effect called " + se.name + ".");
                    return false;
                }
            }

            // These lists hold only what this call added, so a rollback removes exactly those
            // entries and leaves entries that were already present.
            List<GameObject> scenePrefabs = new List<GameObject>();
            List<GameObject> dbItems = new List<GameObject>();
            List<SE_Trinket> dbEffects = new List<SE_Trinket>();

            try
            {
                foreach (GameObject go in Items.Values)
                {
                    if (!scene.m_prefabs.Contains(go))
                    {
                        scene.m_prefabs.Add(go);
                        scenePrefabs.Add(go);
                    }

                    // The map entry is written unconditionally; the checks above already ruled out
                    // another object at this hash.
                    named[go.name.GetStableHashCode()] = go;

                    if (!db.m_items.Contains(go))
                    {
                        db.m_items.Add(go);
                        dbItems.Add(go);
                    }
                }

                foreach (SE_Trinket se in Effects.Values)
                {
                    if (!db.m_StatusEffects.Contains(se))
                    {
                        db.m_StatusEffects.Add(se);
                        dbEffects.Add(se);
                    }
                }

                // The database lookups are rebuilt only when its lists changed; additions to the
                // scene alone do not need it.
                if (dbItems.Count > 0 || dbEffects.Count > 0)
                {
                    UpdateRegisters.Invoke(db, null);
                }

                return true;
            }
            catch
            {
                // Rollback removes the added scene prefabs and any name-map entries pointing at
                // the trinkets, then the database entries, then rebuilds the lookups. A failure
                // while rebuilding is only logged, so the original exception is still rethrown.
                foreach (GameObject go in scenePrefabs)
                {
                    scene.m_prefabs.Remove(go);
                }
                foreach (GameObject go in Items.Values)
                {
                    GameObject at;
                    if (named.TryGetValue(go.name.GetStableHashCode(), out at) && at == go)
                    {
                        named.Remove(go.name.GetStableHashCode());
                    }
                }
                foreach (GameObject go in dbItems)
                {
                    db.m_items.Remove(go);
                }
                foreach (SE_Trinket se in dbEffects)
                {
                    db.m_StatusEffects.Remove(se);
                }
                try { UpdateRegisters.Invoke(db, null); } catch (System.Exception repair) { Log.Error(repair.ToString()); }
                throw;
            }
        }

        private static bool RegisterNpc(ZNetScene scene, GameObject player, NpcPrefab npc)
        {
            // The trader is built at most once between Shutdown calls; Tried is set first, so a
            // missing Player prefab or a throw from BuildNpc is not retried.
            if (npc.Prefab == null && !npc.Tried)
            {
                npc.Tried = true;
                if (player == null)
                {
                    return false;
                }
                npc.Prefab = BuildNpc(player, npc);
                Log.Info(npc.Label + " created.");
            }

            if (npc.Prefab == null)
            {
                return false;
            }

            // Unlike the trinkets, a trader with unreadable registries or a clashing name is
            // simply reported unavailable, and _collision is not set, so the next Setup checks
            // again.
            Dictionary<int, GameObject> named = NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null)
            {
                return false;
            }

            if (Collides(named, scene, npc.Prefab))
            {
                Log.Error(npc.Label + " is off: another mod already has a prefab called " + npc.Name + ".");
                return false;
            }

            // Traders go only into the scene's list and name map; they are not items, so the
            // database is not touched.
            if (!scene.m_prefabs.Contains(npc.Prefab))
            {
                scene.m_prefabs.Add(npc.Prefab);
            }
            named[npc.Name.GetStableHashCode()] = npc.Prefab;
            return true;
        }

        // Everything is taken out of the scene and the database, and destroyed.
        public static void Shutdown()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // Shutdown runs even with no scene or database present, and then skips the matching
            // removals.
            Dictionary<int, GameObject> named = scene != null ? NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject> : null;

            List<GameObject> all = new List<GameObject>(Items.Values);
            foreach (NpcPrefab l in new[] { Qm, Wl })
            {
                if (l.Prefab != null)
                {
                    all.Add(l.Prefab);
                }
            }

            foreach (GameObject go in all)
            {
                if (go == null)
                {
                    continue;
                }
                if (scene != null)
                {
                    scene.m_prefabs.Remove(go);
                }
                GameObject at;
                // A name-map entry is removed only while it still points at this object, so an
                // entry that now holds another object is left in place.
                if (named != null && named.TryGetValue(go.name.GetStableHashCode(), out at) && at == go)
                {
                    named.Remove(go.name.GetStableHashCode());
                }
            }

            if (db != null)
            {
                bool changed = false;
                // Only trinkets and their effects are in the database; the lookups are rebuilt
                // only if something was actually removed.
                foreach (GameObject go in Items.Values)
                {
                    changed |= db.m_items.Remove(go);
                }
                foreach (SE_Trinket se in Effects.Values)
                {
                    changed |= db.m_StatusEffects.Remove(se);
                }
                if (changed)
                {
                    try { UpdateRegisters?.Invoke(db, null); } catch (System.Exception exception) { Log.Error(exception.ToString()); }
                }
            }

            if (_holder != null)
            {
                // Destroying the holder takes every trinket clone and both traders with it, as
                // they are its children. The effects are not in the hierarchy, so they are
                // destroyed one by one.
                Object.Destroy(_holder);
            }
            foreach (SE_Trinket effect in Effects.Values)
            {
                if (effect != null)
                {
                    Object.Destroy(effect);
                }
            }

            _holder = null;
            // Resetting Tried and _collision as well means the next Setup rebuilds everything and
            // checks for collisions afresh.
            foreach (NpcPrefab l in new[] { Qm, Wl })
            {
                l.Prefab = null;
                l.Tried = false;
                l.Available = false;
            }
            Items.Clear();
            Effects.Clear();
            Hashes.Clear();
            _built = false;
            _collision = false;
            _availableScene = null;
            _availableDb = null;
        }
    }

    // -----------------------------------------------------------------------------------------
    //  Each setup point registers both the store's items and the kit items.
    // -----------------------------------------------------------------------------------------
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class ZNetScene_Awake_Store
    {
        /// <summary>
        /// These hooks can fire several times per load; Setup's early returns keep repeat calls
        /// cheap. CopyOtherDB is hooked because a database that was empty at Awake is filled by
        /// that copy.
        /// </summary>
        static void Postfix()
        {
            StoreItems.Setup();
            ClanWars.Deeds.KitItems.Setup();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_Store
    {
        static void Postfix()
        {
            StoreItems.Setup();
            ClanWars.Deeds.KitItems.Setup();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_CopyOtherDB_Store
    {
        static void Postfix()
        {
            StoreItems.Setup();
            ClanWars.Deeds.KitItems.Setup();
        }
    }
}
