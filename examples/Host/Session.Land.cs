// The host example's land helpers: the vanilla pieces the building rules act on (door, cart, ship, the map table's
// switches), a player using the thing nearest a point, and the clan wards and outposts that stand in the server's
// ledger as a player's clan window lists them (their ids are what ward_rename and outpost_rename take).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ClanWars.Server;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // Pieces as the game builds them: chests and doors ask the wards, the map table's switches, a cart and a ship
        // with their cargo boxes.
        // The scene's prefabs that are no build pieces.
        readonly List<GameObject> WorldPrefabs = new List<GameObject>();

        void LandPieces()
        {
            Pieces["piece_chest_wood"].GetComponent<Container>().m_checkGuardStone = true;
            Pieces["piece_workbench"].GetComponent<CraftingStation>().m_name = "$piece_workbench";
            Pieces["wood_door"] = Prefab("wood_door", typeof(Piece), typeof(WearNTear), typeof(Door));
            var table = Pieces["piece_cartographytable"];
            foreach (var name in new[] { "ReadMap", "WriteMap" })
            {
                var sw = new GameObject(name);
                sw.transform.SetParent(table.transform);
                sw.AddComponent<Switch>().m_name = "$piece_cartographytable_" + name.ToLowerInvariant();
            }
            Pieces["Cart"] = Prefab("Cart", typeof(Piece), typeof(WearNTear), typeof(Vagon));
            Cargo(Pieces["Cart"]);
            Pieces["Karve"] = Prefab("Karve", typeof(Piece), typeof(WearNTear), typeof(Ship));
            var helm = new GameObject("controls");
            helm.transform.SetParent(Pieces["Karve"].transform);
            Pieces["Karve"].GetComponent<Ship>().m_shipControlls = helm.AddComponent<ShipControlls>();
            Cargo(Pieces["Karve"]);
            Prefab("Player_Tombstone", typeof(Container), typeof(TombStone));
            // Built pieces have colliders, which fire and area checks find; a cinder carries the house fire it lights.
            foreach (var piece in Pieces.Values) piece.AddComponent<BoxCollider>();
            var fire = Prefab("fire_house", typeof(Fire), typeof(CinderSpawner));
            var cinder = Prefab("Cinder", typeof(Cinder));
            cinder.GetComponent<Cinder>().m_houseFirePrefab = fire;
            var wolf = Prefab("Wolf", typeof(BaseAI), typeof(Tameable), typeof(Character));
            wolf.GetComponent<Character>().m_name = "$enemy_wolf";
            wolf.GetComponent<Tameable>().m_commandable = true;
            WorldPrefabs.Add(wolf);
            // A crop: the sapling that needs cultivated ground and the turnip it grows into.
            var turnip = Prefab("Pickable_Turnip", typeof(Pickable));
            turnip.GetComponent<Pickable>().m_overrideName = "$item_turnip";
            var sapling = Prefab("sapling_turnip", typeof(Plant));
            sapling.GetComponent<Plant>().m_needCultivatedGround = true;
            sapling.GetComponent<Plant>().m_grownPrefabs = new[] { turnip };
            WorldPrefabs.Add(turnip);
            WorldPrefabs.Add(sapling);
            WorldPrefabs.Add(fire);
            WorldPrefabs.Add(cinder);
        }

        // A creature of the scene's prefabs comes to a point (a wolf for taming).
        public Character Spawn(string prefab, float x, float z)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
            Frames(1);
            return go.GetComponent<Character>();
        }

        // The ground about a point is cultivated (a cultivator's work): a heightmap tile marked so.
        public void Cultivate(float x, float z)
        {
            var tile = new GameObject("Heightmap");
            tile.transform.position = new Vector3(x, 0f, z);
            tile.AddComponent<Heightmap>().m_cultivated = true;
            _roots.Add(tile);
        }

        // A player lands a blow made up as the caller says (a weapon's skill and damage types) on another player,
        // or on the piece or creature nearest a point.
        public void Strike(string name, string target, HitData hit, float x = 0f, float z = 0f)
        {
            var attacker = Players[name];
            hit.SetAttacker(attacker.Character);
            var at = new Vector3(x, 0f, z);
            IDestructible struck = target != null ? Players[target].Character
                : Object.FindObjectsOfType<WearNTear>().Cast<Component>().Concat(Object.FindObjectsOfType<Character>().Where(c => !(c is Player)))
                    .OrderBy(c => Vector3.Distance(c.transform.position, at)).Cast<IDestructible>().First();
            hit.m_point = ((Component)struck).transform.position;         // where the blow lands
            As(attacker, () => struck.Damage(hit));
            Frames(3);
        }

        // A player's grave where they fell, as the game leaves it: its owner on the ZDO.
        public TombStone Grave(string name, float x, float z)
        {
            var peer = Players[name];
            var grave = Object.Instantiate(Prefabs.transform.Find("Player_Tombstone").gameObject, new Vector3(x, 0f, z), Quaternion.identity);
            var zdo = grave.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_owner, peer.PlayerId);
            zdo.Set(ZDOVars.s_ownerName, peer.Name);
            Frames(1);
            return grave.GetComponent<TombStone>();
        }

        static void Cargo(GameObject vehicle)
        {
            var box = new GameObject("Container");
            box.transform.SetParent(vehicle.transform);
            box.AddComponent<Container>().m_name = "Storage";
        }

        // What a player's interact key reaches on an object, the most particular first (a grave before its box).
        static readonly System.Type[] Usable = { typeof(TombStone), typeof(Bed), typeof(Switch), typeof(ShipControlls), typeof(Vagon), typeof(Tameable),
            typeof(CraftingStation), typeof(TeleportWorld), typeof(Door), typeof(Pickable), typeof(Container), typeof(ClanWars.Store.SanctuaryNpc) };

        // A player uses (the interact key) the usable thing nearest a point; with alt, as with the alternative key held
        // (e.g. TargetPortal's mode); returns whether the game let it.
        public bool Use(string name, float x, float z, bool alt = false)
        {
            var peer = Players[name];
            var at = new Vector3(x, 0f, z);
            var thing = Usable.SelectMany((t, i) => Object.FindObjectsOfType(t).Cast<Component>().Select(c => (c, i)))
                .Where(u => u.c.gameObject.activeInHierarchy)
                .OrderBy(u => Vector3.Distance(u.c.transform.position, at)).ThenBy(u => u.i).FirstOrDefault().c;
            if (thing == null) return false;
            var interact = thing.GetType().GetMethod("Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            bool used = false;
            As(peer, () => used = (bool)interact.Invoke(thing, new object[] { peer.Character, false, alt }));
            Frames(3);
            return used;
        }

        public List<string> Land()
        {
            var db = ClanServer.Instance.Db;
            string Tag(string clanId) => db.ById(clanId)?.tag ?? "?";
            return db.Store.claims.Select(c => $"ward {c.uid} ({c.wardUser} {c.wardId}) [{Tag(c.clanId)}] '{c.name}' at {c.x:0},{c.z:0}")
                .Concat(db.Store.outposts.Select(o => $"outpost {o.uid} ({o.flagUser} {o.flagId}) [{Tag(o.clanId)}] '{o.name}' at {o.x:0},{o.z:0}, {o.pieces} piece(s)"))
                .ToList();
        }
    }
}
