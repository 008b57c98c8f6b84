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
            // A workbench extension (what the Warlord's first Workshop kit builds), a trophy and a weapon the deeds ask for.
            var ext = Pieces["piece_workbench_ext1"] = Prefab("piece_workbench_ext1", typeof(Piece), typeof(WearNTear));
            ext.GetComponent<Piece>().m_name = "$piece_workbench_ext1";
            var bench = Pieces["piece_workbench"].GetComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            ext.AddComponent<StationExtension>().m_craftingStation = bench;
            table.m_pieces.Add(ext);
            items.Add(Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy, 20));
            items.Add(Item("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1));
        }
    
        // The world's lands, around its spawn (the start temple, where the Quartermaster and the Warlord stand).
        void StoreWorld()
        {
            // The world's lands lie in rings around its centre, as the bosses' relics expect them.
            var lands = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };
            for (int i = 0; i < lands.Length; i++) WorldGenerator.instance.m_rings.Add(new KeyValuePair<float, Heightmap.Biome>(1000f * (i + 1), lands[i]));
        }
    
        // A creature of the game's kind comes into the world at a point (the game's bosses by their prefab names).
        static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };

        public Character Creature(string name, float x, float z, float health = 100f)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            c.m_health = health;
            c.m_boss = Bosses.Contains(name);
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
    
        // A player strikes the nearest live creature of that prefab with a blow of the given damage.
        public void Strike(string name, string creature, float damage)
        {
            var attacker = Players[name];
            var target = Character.GetAllCharacters().Where(c => !c.IsPlayer() && !c.IsDead() && c.name.StartsWith(creature))
                .OrderBy(c => Vector3.Distance(c.transform.position, attacker.Character.transform.position)).First();
            Hit(target, name, damage);
        }
    
        // A player takes up the nearest item of that prefab lying in the world (the game's Interact on it).
        public bool PickUp(string name, string prefab)
        {
            var peer = Players[name];
            var drop = Object.FindObjectsOfType<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && Utils.GetPrefabName(d.gameObject) == prefab)
                .OrderBy(d => Vector3.Distance(d.transform.position, peer.Character.transform.position)).FirstOrDefault();
            bool taken = false;
            if (drop != null) As(peer, () => taken = drop.Interact(peer.Character, false, false));
            Frames(3);
            return taken;
        }
    
        // A tree of the game's kind stands at a point; a player chops the nearest one with an axe's blow.
        public TreeBase Tree(float x, float z, float health)
        {
            var go = new GameObject("Beech1");
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<TreeBase>().m_health = health;
            go.transform.position = new Vector3(x, 0f, z);
            go.SetActive(true);
            return go.GetComponent<TreeBase>();
        }

        public void Chop(string name, float damage)
        {
            var peer = Players[name];
            var tree = Object.FindObjectsOfType<TreeBase>().OrderBy(t => Vector3.Distance(t.transform.position, peer.Character.transform.position)).First();
            var hit = new HitData { m_point = tree.transform.position };
            hit.m_damage.m_chop = damage;
            hit.SetAttacker(peer.Character);
            As(peer, () => tree.Damage(hit));
            Frames(2);
        }
    
        // Long stretches of play pass in frames of the given length (the game runs on when a frame is slow).
        public void Pass(float seconds, float frame)
        {
            for (float t = 0f; t < seconds; t += frame) MonoBehaviour.RunFrame(frame);
        }
    
        // A player uses (the game's use key) the nearest object of that prefab: a trader, a shrine, a chest.
        public bool Use(string name, string prefab)
        {
            var peer = Players[name];
            var target = Object.FindObjectsOfType<MonoBehaviour>().OfType<Interactable>().Cast<MonoBehaviour>()
                .Where(m => m.gameObject.activeInHierarchy && Utils.GetPrefabName(m.gameObject) == prefab)
                .OrderBy(m => Vector3.Distance(m.transform.position, peer.Character.transform.position)).FirstOrDefault();
            bool used = false;
            if (target != null) As(peer, () => used = ((Interactable)target).Interact(peer.Character, false, false));
            Frames(5);
            return used;
        }
    }
}
