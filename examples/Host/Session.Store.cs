// The host's part for the store, deeds and relics: the game's pieces and items they clone or look up.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // The game's stamina trinket (the base the store's trinkets and the relics are cloned from) and a
        // wooden pole (the base of the clan banner).
        void StoreContent(List<GameObject> items, PieceTable table)
        {
            items.Add(Item("TrinketBronzeStamina", ItemDrop.ItemData.ItemType.Trinket, 1));
            var pole = Pieces["wood_pole2"] = Prefab("wood_pole2", typeof(Piece), typeof(WearNTear));
            pole.GetComponent<Piece>().m_name = "$piece_wood_pole2";
            table.m_pieces.Add(pole);
            // A workbench extension (what the Warlord's first Workshop kit builds) and a trophy the deeds ask for.
            var ext = Pieces["piece_workbench_ext1"] = Prefab("piece_workbench_ext1", typeof(Piece), typeof(WearNTear));
            ext.GetComponent<Piece>().m_name = "$piece_workbench_ext1";
            var bench = Pieces["piece_workbench"].GetComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            ext.AddComponent<StationExtension>().m_craftingStation = bench;
            table.m_pieces.Add(ext);
            items.Add(Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 20));
        }
    
        // The world's spawn (the start temple, at the origin), where the Quartermaster and the Warlord stand.
        void StoreWorld()
        {
            var temple = new ZoneSystem.ZoneLocation { m_name = "StartTemple", m_prefabName = "StartTemple" };
            ZoneSystem.instance.m_locationInstances[new Vector2s(0, 0)] = new ZoneSystem.LocationInstance { m_location = temple, m_position = Vector3.zero };
            // The game's HUD, under which the followed deed and the season's countdown show.
            var hud = Root("_Hud").AddComponent<Hud>();
            hud.m_rootObject = new GameObject("hudroot");
            hud.m_rootObject.transform.SetParent(hud.transform);
        }
    
        // A creature of the game's kind comes into the world at a point (a boss when its name says so).
        public Character Creature(string name, float x, float z, float health = 100f, bool boss = false)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            c.m_health = health;
            c.m_boss = boss;
            go.transform.position = new Vector3(x, 0f, z);
            go.SetActive(true);
            return c;
        }

        // A player equips the first item of that name in its pack.
        public bool Equip(string name, string itemName)
        {
            var player = Players[name].Character;
            var item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == itemName || i.m_dropPrefab?.name == itemName);
            bool done = false;
            As(Players[name], () => done = item != null && player.EquipItem(item));
            Frames(2);
            return done;
        }
    
        // A player reads a Vegvisir: its game asks the server to reveal the location it points to.
        public void Vegvisir(string name, string location)
        {
            var peer = Players[name];
            As(peer, () => ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverClosestLocation", location, peer.Character.transform.position, "", 0));
            Frames(3);
        }

        // How many of an item a player carries.
        public int Count(string name, string prefab) =>
            Players[name].Character.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);
    }
}
