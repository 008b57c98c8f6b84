// The host example, the game's part for moshpits, duels and clan battles: the world's land (its biome; the
// moshpits stand on the Plains) and Moder's fall (credit for the moshpits).
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // The land of the whole world becomes the given biome (the stand-in's world is one flat biome).
        public void Biome(string biome)
        {
            WorldGenerator.instance.m_biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome, true);
            Frames(5);
        }

        // A player walks to the n-th moshpit (1 first) that the host's map lists; returns its id.
        public string ToMoshpit(string name, int n, float offset = 0f)
        {
            var pit = ClanWars.Client.ClanClient.Instance.State.moshpits[n - 1];
            Move(name, pit.x + offset, pit.z);
            return pit.id;
        }

        // A player's blow as it lands in the struck player's own game (the game runs RPC_Damage on the victim's
        // owner, where the victim is the local player): there a death is the victim's own to handle.
        public void Blow(string name, string target, float damage)
        {
            var attacker = Players[name];
            var victim = Players[target];
            var hit = new HitData { m_point = attacker.Character.transform.position };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker.Character);
            As(victim, () => victim.Character.RPC_Damage(attacker.Uid, hit));
            Frames(3);
        }

        // The game's map on the host's screen: its large view with the map image the pickers draw over.
        void Map()
        {
            var map = Root("_Minimap").AddComponent<Minimap>();
            map.m_largeRoot = new GameObject("large", typeof(RectTransform));
            map.m_largeRoot.transform.SetParent(map.transform, false);
            map.m_mapImageLarge = new GameObject("map_large", typeof(RectTransform)).AddComponent<UnityEngine.UI.RawImage>();
            map.m_mapImageLarge.transform.SetParent(map.m_largeRoot.transform, false);
            map.SetMapMode(Minimap.MapMode.Small);
        }

        // The host's player uses (E) the nearest usable thing within reach; false when nothing is there.
        public bool Use()
        {
            if (Minimap.instance == null) Map();
            var at = Me.Character.transform.position;
            var use = Object.FindObjectsOfType<MonoBehaviour>().Where(m => m is Interactable && m.gameObject.activeInHierarchy)
                .OrderBy(m => Vector3.Distance(m.transform.position, at)).FirstOrDefault(m => Vector3.Distance(m.transform.position, at) < 5f);
            if (use == null) return false;
            ((Interactable)use).Interact(Me.Character, false, false);
            Frames(5);
            return true;
        }

        // Moder (the game's boss "Dragon") dies at a point: her object, its health at 0, leaves the world as the game
        // removes a slain boss; those near are credited by the server.
        public void ModerFalls(float x, float z)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "Dragon".GetStableHashCode());
            zdo.SetPrefab("Dragon".GetStableHashCode());
            zdo.Set("health", 0f);
            ZDOMan.instance.DestroyZDO(zdo);
            Wait(3f);
        }
    }
}
