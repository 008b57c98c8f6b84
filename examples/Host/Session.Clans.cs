// The host example, clans and characters: the version a joining player's game sends, each player's character file
// (kept by name, so a player who comes back brings the same character), and what a character gains away from this world.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // The Clan Wars version the joining players' games run.
        public string ClientVersion = ClanWars.Plugin.Version;

        readonly Dictionary<string, PlayerProfile> _profiles = new Dictionary<string, PlayerProfile>(System.StringComparer.OrdinalIgnoreCase);

        // A player's character file: made when the player is first met, the same one on every later join.
        // Player ids count on from the host's own (1).
        PlayerProfile Profile(string name)
        {
            if (_profiles.TryGetValue(name, out var profile)) return profile;
            profile = new PlayerProfile();
            profile.SetPlayerID(_profiles.Count + 2, name);
            return _profiles[name] = profile;
        }

        // A player's character, played in another world, comes home with items: its file holds them.
        public void Carry(string name, string item, int amount)
        {
            var profile = Profile(name);
            var character = Object.Instantiate(Prefabs.transform.Find("Player").gameObject, new Vector3(0f, -100f, 0f), Quaternion.identity).GetComponent<Player>();
            character.SetPlayerID(profile.GetPlayerID(), name);
            Add(character.GetInventory(), item, amount);
            profile.SavePlayerData(character);
            Object.Destroy(character.gameObject);
            Frames(1);
        }

        // The players the host's own map shows (the game's list of other public players).
        public List<ZNet.PlayerInfo> HostMap()
        {
            var list = new List<ZNet.PlayerInfo>();
            ZNet.instance.GetOtherPublicPlayers(list);
            return list;
        }
    }
}
