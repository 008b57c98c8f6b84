// The host example, the game's part for moshpits, duels and clan battles: the world's land (its biome; the
// moshpits stand on the Plains), Moder's fall (credit for the moshpits), the host's HUD and map, looking at and using
// things, blows between players, and what a remote player's own game and client do at a table.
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

        // A player's blow on another player: it runs in the attacker's game first, and only a blow not refused there
        // goes on to the struck player's own game (the game routes RPC_Damage to the victim's owner), where a death is
        // the victim's own to handle.
        public void Blow(string name, string target, float damage, string kind = null) =>
            Strike(name, target, Blow(Players[name].Character, damage, kind));

        // The host's player looks at (hovers) the nearest usable thing or piece within reach, as the game's hover
        // ray finds it; returns it, or null when nothing is there.
        public MonoBehaviour Look()
        {
            var at = Me.Character.transform.position;
            var seen = Object.FindObjectsOfType<MonoBehaviour>().Where(m => (m is Interactable || m is Piece) && m.gameObject.activeInHierarchy)
                .OrderBy(m => (m is Interactable ? 0f : 0.01f) + Vector3.Distance(m.transform.position, at))
                .FirstOrDefault(m => Vector3.Distance(m.transform.position, at) < 5f);
            HarmonyLib.Traverse.Create(Me.Character).Field("m_hovering").SetValue(seen?.gameObject);
            return seen;
        }

        // The host's player turns the mouse wheel (steps down, negative up) over the open panel whose name holds the text.
        public bool Scroll(string panel, int steps)
        {
            var rect = Object.FindObjectsOfType<RectTransform>().FirstOrDefault(r => r.gameObject.activeInHierarchy && r.name.Contains(panel));
            if (rect == null) return false;
            Input.mousePosition = rect.TransformPoint(rect.rect.center);
            Input.mouseScrollDelta = new Vector2(0f, -steps);
            Frames(2);
            return true;
        }

        // The host's player uses (E) the nearest usable thing within reach; false when nothing is there.
        public bool Use()
        {
            if (!(Look() is Interactable use)) return false;
            use.Interact(Me.Character, false, false);
            Frames(5);
            return true;
        }

        // A remote player's own game has placed a piece (its own client's checks ran there, not in the host's
        // client): the piece stands in the world, its object owned by that player.
        public GameObject Built(string name, string prefab, float x, float z)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);
            go.GetComponent<ZNetView>().GetZDO().SetOwner(Players[name].Uid);
            Frames(5);
            return go;
        }

        // A remote player's client at its clan's cartography table (the nearest one): it opens the table, as F4 does.
        public void OpenTableAs(string name)
        {
            var peer = Players[name];
            var at = peer.Character.transform.position;
            var table = Object.FindObjectsOfType<MapTable>().OrderBy(t => Vector3.Distance(t.transform.position, at)).First();
            var id = table.GetComponent<ZNetView>().GetZDO().m_uid;
            Command(name, "battle_table_open", id.UserID.ToString(), id.ID.ToString(), Guid.NewGuid().ToString("N"));
            Command(name, "wager_sync");                 // as the client does once the table is open
            Command(name, "ui_refresh");
        }

        // A remote officer's client answers the challenge its clan was offered, at its table, with no wager of its own:
        // the setup it sends (battle_setup), then its acknowledgement once the server has reserved it (wager_ack). Scope,
        // sequence and receipt are those of the last wager_transfer reply the server sent that client; the battle and
        // the challenger those of its state and snapshot.
        public void AnswerAs(string name)
        {
            var peer = Players[name];
            var battle = ClanWars.Model.Wire.ReadState(peer.Last["state"]).clanBattle;
            string challenger = ClanWars.Model.Wire.ReadSnapshot(peer.Last[ClanWars.Net.Rpc.Sync]).clans.First(c => c.tag == battle.theirTag).id;
            var last = ClanWars.Util.JNode.Parse(peer.Last["wager_transfer"]);
            Command(name, "battle_setup", ClanWars.Util.JNode.Object().Set("scope", last.Str("scope", "")).Set("id", Guid.NewGuid().ToString("N"))
                .Set("sequence", last.Long("sequence", 0L)).Set("previous", last.Str("id", "")).Set("target", challenger)
                .Set("roster", battle.rosterSize).Set("picked", "").Set("answer", battle.id).ToJson(false));
            var reserved = ClanWars.Util.JNode.Parse(peer.Last["wager_transfer"]);
            Command(name, "wager_ack", ClanWars.Util.JNode.Object().Set("scope", reserved.Str("scope", "")).Set("id", reserved.Str("id", ""))
                .Set("sequence", reserved.Long("sequence", 0L)).Set("applied", true).ToJson(false));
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
