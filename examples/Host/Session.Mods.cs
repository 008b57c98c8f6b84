// The host's part for the other mods Clan Wars works with (TargetPortal, Valheim Plus, AsyncSave; stand-ins in stubs/):
// their assemblies are loaded as the loader loads plug-ins (LoadPlugins: beside the host, or in the data folder's
// BepInEx/plugins); here, the player actions their jobs need: using a portal, the host's map, a tame and hits on it.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // A new game process looks the other mods up afresh. The host runs many worlds in one process and unloads the
        // plug-ins between them, so the lookups the mod makes once per process are forgotten before a world starts.
        public static Session StartWithMods(string folder, string world = "Midgard", string hostName = "Host")
        {
            var s = new Session(folder);
            s.LoadPlugins();
            foreach (var (type, field) in new[] { (AccessTools.TypeByName("ClanWars.Patches.ValheimPlusTameBypass"), "_applied"), (AccessTools.TypeByName("ClanWars.Patches.TargetPortalClanMode"), "_applied"),
                (AccessTools.TypeByName("ClanWars.Patches.TargetPortalClanMode"), "_replaced"), (AccessTools.TypeByName("ClanWars.Client.WagerTransfers"), "_asyncLooked") })
                AccessTools.Field(type, field).SetValue(null, field == "_replaced" ? (object)0 : false);
            s.StartWorld(world, hostName);
            return s;
        }

        // The host's player opens the large map (or closes it), and the pins it shows: "name (x, z)".
        // The pins the open large map shows: "name (x, z)".
        public List<string> MapPins() => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>()
            .Select(p => p.m_name + " (" + p.m_pos.x + ", " + p.m_pos.z + ")").ToList();

        // A wolf tamed beside a player, as the game tames a creature (Character.SetTamed); returns it.
        public Character Tame(string name)
        {
            var prefab = Prefabs.transform.Find("Wolf").gameObject;
            var at = Players[name].Character.transform.position + new Vector3(2f, 0f, 0f);
            var wolf = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            wolf.m_name = "$enemy_wolf";
            wolf.SetTamed(true);
            Frames(3);
            return wolf;
        }

        // A creature's AI turns on a player (its target), as the game's AI does on an enemy it sees.
        public void Engage(Character creature, string target)
        {
            Traverse.Create(creature.GetBaseAI()).Field("m_targetCreature").SetValue(Players[target].Character);
            Wait(2f);
        }

        // A creature takes a blow of the given damage from a player, or from nothing (a fall, a fire) when name is null.
        public void Hit(Character creature, string name, float damage)
        {
            var hit = new HitData { m_point = creature.transform.position };
            hit.m_damage.m_slash = damage;
            if (name == null) { creature.Damage(hit); Frames(3); return; }
            var attacker = Players[name];
            hit.SetAttacker(attacker.Character);
            As(attacker, () => creature.Damage(hit));
            Frames(3);
        }

        // A player looks at the piece nearest a point (what its hover finds).
        public void Look(string name, float x, float z)
        {
            var at = new Vector3(x, 0f, z);
            var piece = Object.FindObjectsOfType<Piece>().OrderBy(p => Vector3.Distance(p.transform.position, at)).First();
            Traverse.Create(Players[name].Character).Field("m_hovering").SetValue(piece.gameObject);
            Frames(1);
        }
    }
}
