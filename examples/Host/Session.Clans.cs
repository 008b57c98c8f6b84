// The host example, clans and characters: the version a joining player's game sends, each player's character file
// (kept by name in the data folder, so a player who comes back brings the same character), and what a character gains
// away from this world.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // The Clan Wars version the joining players' games run.
        public string ClientVersion = ClanWars.Plugin.Version;

        readonly Dictionary<string, PlayerProfile> _profiles = new Dictionary<string, PlayerProfile>(System.StringComparer.OrdinalIgnoreCase);

        // A player's character file, in the data folder's characters/ as the game keeps it (saved when the player leaves
        // or the world ends): read at the join when the player has one, else made with an id of its own, so that a
        // character keeps its id when the world starts again.
        PlayerProfile Profile(string name)
        {
            if (_profiles.TryGetValue(name, out var profile)) return profile;
            profile = new PlayerProfile(name);
            if (!profile.Load()) profile.SetPlayerID(NextPlayerId(), name);
            return _profiles[name] = profile;
        }

        // One past every id the character files and this session's characters hold, and past the host's own (1).
        long NextPlayerId() => 1 + (Directory.Exists(PlayerProfile.s_folder) ? Directory.GetFiles(PlayerProfile.s_folder, "*.fch") : new string[0])
            .Select(f => { var p = new PlayerProfile(Path.GetFileNameWithoutExtension(f)); p.Load(); return p.GetPlayerID(); })
            .Concat(_profiles.Values.Select(p => p.GetPlayerID())).Append(1L).Max();

        // A player's character, played in another world, comes home with items: its file holds them.
        public void Carry(string name, string item, int amount)
        {
            var profile = Profile(name);
            var character = Object.Instantiate(Prefabs.transform.Find("Player").gameObject, new Vector3(0f, -100f, 0f), Quaternion.identity).GetComponent<Player>();
            character.SetPlayerID(profile.GetPlayerID(), name);
            Add(character.GetInventory(), item, amount);
            profile.SavePlayerData(character);
            profile.Save();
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
