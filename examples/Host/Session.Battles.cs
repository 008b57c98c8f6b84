// The host example, the game's part for moshpits, duels and clan battles: the world's land (its biome; the
// moshpits stand on the Plains) and Moder's fall (credit for the moshpits).
using System;
using UnityEngine;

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
