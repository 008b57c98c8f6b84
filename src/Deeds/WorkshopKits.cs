using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Deeds {
    // The Workshop's upgrades are sold as kits: a small item in the player's
    // inventory that places the upgrade with the hammer in place of its resources.
    // Taking the upgrade down gives the kit back.
    public static class KitItems {
        // The kit's prefab: this prefix and then the upgrade's own prefab - the
        // piece it places. The kit is made from a copy of the game's wood.
        public const string Prefix = "CW_Kit_";
        /// <summary>
        /// Wood is looked up in the database, so the kits can only be built once the game's items
        /// are loaded; with no ItemDrop on it, Build returns false and Setup tries again later.
        /// </summary>
        private const string BaseItem = "Wood";

        // The key the kit is read back under, on the upgrade.
        private const string PlacedKey = "cw_kit";

        private static GameObject _holder;
        private static bool _built;
        private static bool _collision;
        // The scene and database these items were registered with. Another one (a
        // new game, a reload) has the registration remade.
        private static ZNetScene _availableScene;
        private static ObjectDB _availableDb;

        private static readonly FieldInfo NamedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo UpdateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly MethodInfo CloneM =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);

        // The kit prefabs built, by extension.
        private static readonly Dictionary<string, GameObject> Items =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Starts at -1 so that no frame count matches before the first placement.
        /// </summary>
        private static int _placingFrame = -1;

        // The upgrade placed with a kit in this frame, if any.
        private static string PlacingWith;

        // The purchase id a collected kit carries, so a delivery is not handed out
        // twice.
        public const string PurchaseKey = "cw_kit_purchase";

        // Whether the kits are registered with the current scene and database.
        internal static bool IsAvailable {
            // Holding a registration for an earlier scene or database counts as unavailable, so
            // Setup registers the same kits again with the new instances.
            get {
                ZNetScene scene = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                return scene != null && db != null
                    && scene == _availableScene && db == _availableDb
                    && !_collision;
            }
        }

        public static GameObject Kit(string extension) {
            GameObject prefab;
            // A null extension is checked first because the dictionary lookup would throw on a
            // null key.
            return IsAvailable && extension != null && Items.TryGetValue(extension, out prefab)
                ? prefab : null;
        }

        // The extension a kit item is for, if the item is one.
        public static string ExtensionOf(ItemDrop.ItemData item) {
            // Prefix is "CW_Kit_", 7 characters, so "CW_Kit_forge_ext1" gives "forge_ext1".
            string name = ClanWars.Util.Items.PrefabNameOf(item);
            return name != null && name.StartsWith(Prefix, StringComparison.Ordinal)
                ? name.Substring(Prefix.Length) : null;
        }

        public static void Setup() {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // An empty item list means the database has not loaded yet; returning here lets a
            // later call try again.
            if (scene == null || db == null || db.m_items == null || db.m_items.Count == 0) {
                return;
            }
            // A collision is only cleared by Shutdown, so once found it holds for every call until
            // then.
            if (_collision) {
                // Another mod claimed one of this mod's prefab names.
                return;
            }
            if (IsAvailable) {
                return;
            }

            try {
                // Building happens once; a later scene or database only re-registers the kits
                // already built.
                if (!_built && !Build(db)) {
                    return;
                }
                if (!Register(scene, db)) {
                    // Another mod holds one of this mod's prefab names; the Workshop
                    // stays off for the session.
                    return;
                }

                _availableScene = scene;
                _availableDb = db;
            } catch (Exception exception) {
                // Anything thrown leaves _availableScene unset, so the next call to Setup tries
                // again.
                Log.Error("The Workshop's kits could not be set up: " + exception);
                return;
            }
        }

        // The kit items, one per upgrade, built from the game's wood - copies of its
        // prefab, each with its own shared data.
        private static bool Build(ObjectDB db) {
            // Each kit is a copy of this prefab, so it keeps the wood's model and drop behaviour.
            GameObject baseItem = db.GetItemPrefab(BaseItem);
            ItemDrop baseDrop = baseItem != null ? baseItem.GetComponent<ItemDrop>() : null;
            if (baseDrop == null) {
                return false;
            }

            GameObject holder = new GameObject("ClanWars_KitPrefabs");
            // The holder is inactive, so the copies parented to it stay inactive templates and
            // never appear in the world.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // On a headless instance there is no graphics device to load the kit art
            // with; the kit keeps the wood's icon.
            bool headless =
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();
            try {
                foreach (WorkshopKit kit in WarlordCatalogue.Workshop) {
                    // Upgrade prefabs are looked up in the current scene, so a kit is only made
                    // for an upgrade that exists in this game.
                    GameObject pieceGo = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(kit.Extension) : null;
                    Piece piece = pieceGo != null ? pieceGo.GetComponent<Piece>() : null;
                    if (piece == null) {
                        // The upgrade's prefab is not in this game; that kind is not sold here.
                        continue;
                    }

                    // Instantiate copies the ItemDrop, but its m_shared still points to the wood's
                    // shared data.
                    GameObject go = UnityEngine.Object.Instantiate(
                        baseDrop.gameObject, holder.transform);
                    go.name = kit.ItemPrefab;
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // The shared data is cloned before it is edited, so the name, icon and stack
                    // size below do not change the game's wood.
                    ItemDrop.ItemData.SharedData data =
                        (ItemDrop.ItemData.SharedData) CloneM.Invoke(
                            drop.m_itemData.m_shared, null);
                    drop.m_itemData.m_shared = data;
                    // Points the item back at its own prefab; otherwise a dropped kit would spawn
                    // as wood.
                    drop.m_itemData.m_dropPrefab = go;
                    drop.m_itemData.m_stack = 1;
                    data.m_name = "Workshop kit: " + piece.m_name;
                    data.m_description =
                        "Place its upgrade with the hammer on the clan's land; it costs " +
                        "only the kit. Taking it down gives the kit back.";
                    // A stack size of 1 gives every kit its own slot, and lets one kit carry its
                    // own purchase id in its custom data.
                    data.m_maxStackSize = 1;
                    data.m_weight = 2f;
                    data.m_value = 0;
                    data.m_teleportable = true;
                    data.m_questItem = false;
                    if (!headless) {
                        Sprite icon = ClanArt.LoadSprite("kits/kit.png");
                        if (icon != null) {
                            data.m_icons = new[] { icon };
                        }
                    }

                    // Kits go into a local dictionary and are only published to Items once every
                    // kit has been built, so a throw partway leaves Items unchanged.
                    built[kit.Extension] = go;
                }
            } catch {
                // Tear down what was built this attempt; the next attempt rebuilds
                // from scratch.
                UnityEngine.Object.Destroy(holder);
                // The exception is thrown again so Setup logs it and leaves the kits unavailable.
                throw;
            }

            _holder = holder;
            foreach (KeyValuePair<string, GameObject> entry in built) {
                Items[entry.Key] = entry.Value;
            }
            // Build is not run again until Shutdown sets this back to false.
            _built = true;
            Log.Info("Workshop kits: " + built.Count + " kinds created.");
            return true;
        }

        // Puts the kits into the game's registries: the scene's prefab list, its
        // named-prefab dictionary and the database's items. A kit's name already
        // held by another object means another mod has it, and nothing is added then.
        private static bool Register(ZNetScene scene, ObjectDB db) {
            // The occupant of a kit's name is compared by identity, not merely by
            // name, in the named-prefab dictionary and in the database's items.
            Dictionary<int, GameObject> named =
                NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null || UpdateRegisters == null) {
                throw new InvalidOperationException("The game's registries could not be read.");
            }
            foreach (GameObject go in Items.Values) {
                // The named-prefab dictionary is keyed by the stable hash of the prefab name.
                int hash = go.name.GetStableHashCode();
                GameObject occupant;
                // An occupant that is this very kit, left over from an earlier registration, does
                // not count as taken.
                bool taken = (named.TryGetValue(hash, out occupant)
                                 && occupant != null && occupant != go)
                             || db.m_items.Exists(i =>
                                 i != null && i != go && i.name == go.name);
                if (taken) {
                    _collision = true;
                    Log.Error(
                        "The Workshop is off: another mod already has a prefab called " + go.name
                        + ".");
                    return false;
                }
            }

            bool databaseChanged = false;
            // Nothing is added until every name has been checked, so a collision leaves the
            // registries untouched.
            foreach (GameObject go in Items.Values) {
                // The Contains checks keep a second registration on the same scene from adding
                // duplicates.
                if (!scene.m_prefabs.Contains(go)) {
                    scene.m_prefabs.Add(go);
                }
                if (!db.m_items.Contains(go)) {
                    db.m_items.Add(go);
                    databaseChanged = true;
                }
                int hash = go.name.GetStableHashCode();
                named[hash] = go;
            }

            // The database re-reads its items when they changed.
            if (databaseChanged) {
                // Without this call the database's lookup by name would not find the new kits.
                UpdateRegisters.Invoke(db, null);
            }
            return true;
        }

        // Takes the kits back out of the game's registries, so a later game does not
        // find them.
        public static void Shutdown() {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            Dictionary<int, GameObject> named =
                scene != null ? NamedPrefabs?.GetValue(scene) as Dictionary<int, GameObject> : null;
            bool databaseChanged = false;
            foreach (GameObject go in Items.Values) {
                if (go == null) {
                    continue;
                }
                if (scene != null) {
                    scene.m_prefabs.Remove(go);
                }
                GameObject found;
                // An entry is only removed when it is this very kit, so a prefab of another mod
                // with the same hash stays.
                if (named != null && named.TryGetValue(go.name.GetStableHashCode(), out found)
                        && found == go) {
                    named.Remove(go.name.GetStableHashCode());
                }
                if (db != null) {
                    databaseChanged |= db.m_items.Remove(go);
                }
            }
            if (databaseChanged) {
                try {
                    // A failed refresh is logged and does not stop the teardown; the state below
                    // is still reset.
                    UpdateRegisters?.Invoke(db, null);
                } catch (Exception exception) {
                    Log.Error(exception.ToString());
                }
            }
            if (_holder != null) {
                UnityEngine.Object.Destroy(_holder);
            }
            _holder = null;
            Items.Clear();
            _built = false;
            _collision = false;
            _availableScene = null;
            _availableDb = null;
        }

        // The kit item in the player's inventory for an upgrade, if any.
        public static ItemDrop.ItemData KitFor(Player player, string extension) {
            if (player == null || string.IsNullOrEmpty(extension)) {
                return null;
            }
            // Kits are matched by exact, case-sensitive prefab name.
            string wanted = Prefix + extension;
            Inventory inventory = player.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                if (string.Equals(ClanWars.Util.Items.PrefabNameOf(item), wanted, StringComparison.Ordinal)) {
                    return item;
                }
            }
            return null;
        }

        // A piece the local player places while holding its kit records the kit on
        // the piece, so taking it down gives the kit back, and is noted as this
        // frame's placement.
        internal static void OnPlaced(Piece piece) {
            Player local = Player.m_localPlayer;
            if (piece == null || local == null
                    || piece.GetCreator() != Compat.GetPlayerId(local)) {
                return;
            }
            string prefab = Utils.GetPrefabName(piece.gameObject);
            // The player only has to hold the kit; the kit is not taken until ConsumeResources
            // runs in the same frame.
            if (KitFor(local, prefab) == null) {
                return;
            }
            ZNetView nview = piece.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) {
                return;
            }
            // The kit is stored on the piece's ZDO, so it survives saves and other clients see it
            // when they take the piece down.
            nview.GetZDO().Set(PlacedKey, prefab);
            PlacingWith = prefab;
            _placingFrame = Time.frameCount;
        }

        // Called where the game takes what a build consumed: takes the kit instead
        // of the resources, when the piece placed in this frame was placed with one.
        internal static bool TakeKitInstead(Player player) {
            // This only works in the same frame as OnPlaced, which means SetCreator must run
            // before ConsumeResources during one placement.
            if (PlacingWith == null || _placingFrame != Time.frameCount
                    || player == null || player != Player.m_localPlayer) {
                return false;
            }

            ItemDrop.ItemData kit = KitFor(player, PlacingWith);
            // Cleared before the lookup, so one placement takes at most one kit.
            PlacingWith = null;
            if (kit == null) {
                return false;
            }
            player.GetInventory().RemoveOneItem(kit);
            return true;
        }

        // A piece placed with a kit drops its kit instead of its resources when it
        // is taken down.
        internal static bool DropKitInstead(Piece piece) {
            ZNetView nview = piece != null ? piece.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid()) {
                return false;
            }
            string prefab = nview.GetZDO().GetString(PlacedKey, "");
            if (prefab.Length == 0) {
                return false;
            }
            // Kit returns null while the kits are unavailable; then the piece drops its ordinary
            // resources.
            GameObject asset = Kit(prefab);
            if (asset == null) {
                return false;
            }
            // The clone shares the prefab's shared data but gets no purchase id, so a kit given
            // back cannot be mistaken for an uncollected delivery.
            ItemDrop.ItemData kit = asset.GetComponent<ItemDrop>().m_itemData.Clone();
            kit.m_dropPrefab = asset;
            kit.m_stack = 1;
            // Lifted half a unit so the dropped kit does not spawn inside the ground.
            ItemDrop.DropItem(
                kit, 1, piece.transform.position + Vector3.up * 0.5f, piece.transform.rotation);
            return true;
        }

        // Collected kits carry the id of the purchase they were bought with; a
        // delivery is matched on the id, not on the kind.
        internal static bool HoldsPurchase(Inventory inventory, string id) {
            return inventory != null && Holds(inventory, id);
        }

        private static bool Holds(Inventory inventory, string id) {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                string key;
                if (item?.m_customData != null
                        && item.m_customData.TryGetValue(PurchaseKey, out key)
                        && key == id) {
                    return true;
                }
            }
            return false;
        }

        // The kits a delivery carries, by purchase id (for acknowledgement) - in
        // lines of "purchase|extension" (extensions never contain the bar).
        public static void Give(List<string> lines) {
            Player player = Player.m_localPlayer;
            if (player == null || lines == null) {
                return;
            }
            Inventory inventory = player.GetInventory();
            List<string> collected = new List<string>();
            int count = 0;
            bool full = false;
            foreach (string entry in lines) {
                // Example: "p42|forge_ext1" splits into id "p42" and extension "forge_ext1". An
                // entry that is null or has no bar is skipped.
                string[] fields = (entry ?? "").Split('|');
                if (fields.Length < 2 || string.IsNullOrEmpty(fields[0])) {
                    continue;
                }
                // Checked before the space check, so a kit already held is acknowledged even when
                // the pack is full.
                if (Holds(inventory, fields[0])) {
                    // Already collected (the server did not know, but this client
                    // did): acknowledged, so it stops offering.
                    collected.Add(fields[0]);
                    continue;
                }
                GameObject asset = Kit(fields[1]);
                if (asset == null) {
                    // The upgrade's prefab is not in this build: there is no item
                    // to hold; the delivery is not cleared for that kit.
                    continue;
                }
                // A kit that does not fit is not acknowledged, so it is offered again.
                if (!inventory.HaveEmptySlot()) {
                    full = true;
                    continue;
                }
                ItemDrop.ItemData item = asset.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = asset;
                item.m_stack = 1;
                // The custom data is copied into a new dictionary so the purchase id is not
                // written into the prefab's item data.
                item.m_customData = new Dictionary<string, string>(item.m_customData
                    ?? new Dictionary<string, string>()) { [PurchaseKey] = fields[0] };
                if (inventory.AddItem(item)) {
                    collected.Add(fields[0]);
                    count++;
                }
            }

            // Nothing is sent when nothing was collected. A failed save returns before the
            // command, so nothing is acknowledged.
            if (collected.Count > 0) {
                // The character is reported and saved at once; if the save fails,
                // nothing is acknowledged and the delivery is offered again.
                CharacterReport.SendNow();
                bool saved;
                try {
                    saved = WagerTransfers.SaveCharacter(player);
                } catch (Exception exception) {
                    Log.Warn("The character could not be saved after collecting kits: "
                        + exception.Message);
                    saved = false;
                }
                if (!saved) {
                    Compat.ShowCenterMessage(
                        "Your character could not be saved; collect again in a moment.");
                    return;
                } else if (count > 0) {
                    Compat.ShowCenterMessage(count == 1
                        ? "You collect a Workshop kit from the Warlord."
                        : "You collect " + count + " Workshop kits from the Warlord.");
                }
            }

            // Acknowledgement: collected, or already holding.
            ClanClient.Instance.Command("kit_collected", collected.ToArray());
            if (full) {
                Compat.ShowCenterMessage("Make room in your pack to collect your kits.");
            }
        }
    }

    // A piece whose kit the local player holds can be built without its resources.
    [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Piece), typeof(Player.RequirementMode) })]
    public static class Player_HaveRequirements_Kits {
        private static void Postfix(Player __instance, Piece piece, ref bool __result) {
            // Only answers that were false are changed, and only for the local player. A kit can
            // therefore unlock a piece even without the station or materials.
            if (__result || piece == null || __instance != Player.m_localPlayer) {
                return;
            }
            try {
                // Any exception leaves the game's own answer in place.
                if (KitItems.KitFor(__instance, Utils.GetPrefabName(piece.gameObject)) != null) {
                    __result = true;
                }
            } catch {
            }
        }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    public static class Piece_SetCreator_Kits {
        /// <summary>
        /// The game calls SetCreator when a player places a piece; this is where kit placement is
        /// detected.
        /// </summary>
        private static void Postfix(Piece __instance) {
            try {
                KitItems.OnPlaced(__instance);
            } catch (Exception exception) {
                Log.WarnSeldom("kits/placed",
                    "A kit's placing could not be noted: " + exception.Message,
                    TimeSpan.FromMinutes(1));
            }
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    public static class Player_ConsumeResources_Kits {
        /// <summary>
        /// Returning false skips the game's ConsumeResources, so the materials are kept when the
        /// kit is taken.
        /// </summary>
        private static bool Prefix(Player __instance) {
            try {
                return !KitItems.TakeKitInstead(__instance);
            } catch {
                return true;
            }
        }
    }

    /// <summary>
    /// When the piece carries a kit record, only the kit drops and the materials stay out.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "DropResources")]
    public static class Piece_DropResources_Kits {
        private static bool Prefix(Piece __instance) {
            try {
                return !KitItems.DropKitInstead(__instance);
            } catch {
                return true;
            }
        }
    }
}
