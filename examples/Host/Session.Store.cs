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
        }
    
        // The world's spawn (the start temple, at the origin), where the Quartermaster and the Warlord stand.
        void StoreWorld()
        {
            var temple = new ZoneSystem.ZoneLocation { m_name = "StartTemple", m_prefabName = "StartTemple" };
            ZoneSystem.instance.m_locationInstances[new Vector2s(0, 0)] = new ZoneSystem.LocationInstance { m_location = temple, m_position = Vector3.zero };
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
    }
}
