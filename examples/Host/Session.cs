// The host example: it does the mod loader's part (loads the [BepInPlugin] class of ClanWars.dll onto a GameObject)
// and the game's part (a listen server's world with the host's own player, remote players joining as peers, frames),
// on the stand-ins in stubs/. Tests drive the same world through this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session : IDisposable
    {
        public const float FrameSeconds = 0.1f;
        const long HostPeer = 1;

        // A player: the host's own (its client is the mod's ClanClient) or a remote peer (its replies recorded here).
        public sealed class Peer
        {
            public string Name;
            public long Uid;
            public long PlayerId;
            public Player Character;
            public ZNetPeer NetPeer;
            public string Refused;
            public readonly List<string> Shown = new List<string>();
            public int Read;
            public readonly Dictionary<string, string> Last = new Dictionary<string, string>();   // the last reply of each kind, and the snapshot
            public List<ZNet.PlayerInfo> Map;                                                     // the last player list the server sent
        }

        public readonly string Folder;
        public readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        public readonly Dictionary<string, Peer> Players = new Dictionary<string, Peer>(StringComparer.OrdinalIgnoreCase);
        public Peer Me;
        public GameObject Prefabs;
        public readonly Dictionary<string, GameObject> Pieces = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        int _chatRead, _centreRead, _consoleRead;
        long _joined = 1;                                // the host is the first player

        public Session(string folder) { Folder = Path.GetFullPath(folder); }

        // The loader's part: every assembly beside the host that holds a [BepInPlugin] class, ClanWars.dll first.
        public void LoadPlugins()
        {
            Directory.CreateDirectory(Folder);
            Paths.SetRoot(Folder);
            string here = AppContext.BaseDirectory;
            var files = new List<string> { Path.Combine(here, "ClanWars.dll") };
            foreach (var dll in Directory.GetFiles(here, "*.dll"))
                if (!files.Contains(dll)) files.Add(dll);
            // And, as the loader does, every assembly in the data folder's BepInEx/plugins.
            if (Directory.Exists(Paths.PluginPath)) files.AddRange(Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories));
            var loader = Root("BepInEx_Manager");
            Object.DontDestroyOnLoad(loader);
            foreach (var file in files)
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); } catch { continue; }
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    Plugins.Add((BaseUnityPlugin)loader.AddComponent(t));
            }
        }

        // The game's part: a listen server of the named world, its scene and item database, the world start,
        // and the host's own player spawned.
        public void StartWorld(string world, string hostName)
        {
            World.s_saveFolder = Path.Combine(Folder, "worlds");
            PlayerProfile.s_folder = Path.Combine(Folder, "characters");
            Prefabs = Root("_Prefabs");
            Prefabs.SetActive(false);
            var playerPrefab = Prefab("Player", typeof(Player));
            // The vanilla pieces the mod copies or looks up, and the items it trades in.
            Pieces["piece_chest_wood"] = Prefab("piece_chest_wood", typeof(Piece), typeof(WearNTear), typeof(Container));
            Pieces["bed"] = Prefab("bed", typeof(Piece), typeof(WearNTear), typeof(Bed));
            Pieces["guard_stone"] = Prefab("guard_stone", typeof(Piece), typeof(WearNTear), typeof(PrivateArea));
            Pieces["portal_wood"] = Prefab("portal_wood", typeof(Piece), typeof(WearNTear), typeof(TeleportWorld));
            Pieces["piece_cartographytable"] = Prefab("piece_cartographytable", typeof(Piece), typeof(WearNTear), typeof(MapTable));
            Pieces["piece_workbench"] = Prefab("piece_workbench", typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
            Pieces["wood_wall"] = Prefab("wood_wall", typeof(Piece), typeof(WearNTear));
            LandPieces();
            foreach (var p in Pieces.Values) p.GetComponent<Piece>().m_name = "$piece_" + p.name;
            var hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            var table = Prefabs.AddComponent<PieceTable>();
            table.m_pieces.AddRange(Pieces.Values);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            var items = new List<GameObject> { hammer };
            foreach (var name in new[] { "Coins", "Wood", "Stone", "Feathers", "Resin", "Flint", "LeatherScraps", "DeerHide" })
                items.Add(Item(name, ItemDrop.ItemData.ItemType.Material, name == "Coins" ? 999 : 50));
            StoreContent(items, table);

            var net = Root("_NetScene");
            var znet = net.AddComponent<ZNet>();
            znet.StartServer(new World(world, 1), HostPeer);
            if (PlainServer) znet.m_isServer = false;   // the host's game is then a client of a server without the mod
            // The scene's prefabs are in place before its Awake, which the mod's prefab patches follow.
            var sceneObject = Root("_ZNetScene");
            sceneObject.SetActive(false);
            var scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.Add(playerPrefab);
            scene.m_prefabs.AddRange(Pieces.Values);
            scene.m_prefabs.AddRange(WorldPrefabs);
            sceneObject.SetActive(true);
            var dbObject = Root("_ObjectDB");
            dbObject.SetActive(false);
            dbObject.AddComponent<ObjectDB>().m_items.AddRange(items);
            dbObject.SetActive(true);
            var zones = Root("_ZoneSystem").AddComponent<ZoneSystem>();
            // The world's spawn: the start temple at the origin.
            zones.m_locationInstances[ZoneSystem.GetZone(Vector3.zero)] = new ZoneSystem.LocationInstance
                { m_location = new ZoneSystem.ZoneLocation { m_name = "StartTemple", m_prefabName = "StartTemple" }, m_position = Vector3.zero };
            new WorldGenerator();
            StoreWorld();
            var hud = Root("_GameMain");
            hud.AddComponent<Chat>();
            hud.AddComponent<global::Console>();
            hud.AddComponent<MessageHud>();
            StartHud(hud);
            var game = hud.AddComponent<Game>();
            game.m_playerPrefab = playerPrefab;
            var profile = new PlayerProfile(hostName);   // the character file the game saves
            profile.SetPlayerID(1, hostName);
            game.SetPlayerProfile(profile);
            Frames(1);                                   // Game.Start runs before the first Update: the world starts
            var me = game.SpawnPlayer(Vector3.zero);
            Me = Players[hostName] = new Peer { Name = hostName, Uid = HostPeer, PlayerId = 1, Character = me };
            Frames(10);
        }

        readonly List<GameObject> _roots = new List<GameObject>();
        GameObject Root(string name)
        {
            var go = new GameObject(name);
            _roots.Add(go);
            return go;
        }

        GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = Prefab(name, typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            return go;
        }

        GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Prefabs.transform);
            go.AddComponent<ZNetView>().m_persistent = true;
            foreach (var c in components) go.AddComponent(c);
            return go;
        }

        public static Session Start(string folder, string world = "Midgard", string hostName = "Host")
        {
            var s = new Session(folder);
            s.LoadPlugins();
            s.StartWorld(world, hostName);
            return s;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(FrameSeconds);
            // After a death the game spawns the host's player a new character.
            if (Me != null && Player.m_localPlayer != null) Me.Character = Player.m_localPlayer;
        }

        public void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.CeilToInt(seconds / FrameSeconds)));

        // A remote player joins: its client says hello at the door (as the mod's client does), its character is
        // spawned, and it registers with the clan server.
        public Peer Join(string name)
        {
            long n = ++_joined;                          // a peer id of its own, never one still connected
            var profile = Profile(name);
            var peer = new Peer { Name = name, Uid = HostPeer + n, PlayerId = profile.GetPlayerID() };
            peer.NetPeer = ZNet.instance.AddPeer(peer.Uid, name, "player-" + n, ZDOID.None, client =>
            {
                client.Register<string>("ClanWars_Refused", (rpc, why) => peer.Refused = why);
                client.Register("ClanWars_Welcome", rpc => { });
                client.Register<ZPackage>("PlayerList", (rpc, list) => peer.Map = ZNet.ReadPlayerInfo(list));
                var hello = new ZPackage();
                hello.Write(ClientVersion);
                hello.Write(peer.PlayerId);
                hello.Write(name);
                var report = CharacterReport.Of(profile);
                hello.Write(report.Count);
                foreach (var line in report) hello.Write(line);
                hello.Write(0x43575733);                 // the wager protocol ('CWW3'), written last as Handshake.OnConnection does
                client.Invoke("ClanWars_Handshake", hello);
            });
            Players[name] = peer;
            var rpc = ZRoutedRpc.Get(peer.Uid);
            rpc.Register<string, string>(Rpc.Response, (sender, kind, json) => Record(peer, kind, json));
            rpc.Register<string>(Rpc.Sync, (sender, json) => peer.Last[Rpc.Sync] = json);
            if (peer.Refused != null) { peer.Shown.Add(Strip(peer.Refused)); return peer; }
            peer.Character = Object.Instantiate(Prefabs.transform.Find("Player").gameObject, new Vector3(5f * n, 0f, 0f), Quaternion.identity).GetComponent<Player>();
            peer.Character.SetPlayerID(peer.PlayerId, name);
            peer.Character.GetComponent<ZNetView>().GetZDO().SetOwner(peer.Uid);
            peer.NetPeer.m_characterID = peer.Character.GetComponent<ZNetView>().GetZDO().m_uid;
            peer.NetPeer.m_refPos = peer.Character.transform.position;
            As(peer, () => Rpc.SendRegister(peer.PlayerId, name));
            Frames(5);
            return peer;
        }

        public void Leave(string name)
        {
            var peer = Players[name];
            if (_profiles.TryGetValue(name, out var profile)) profile.Save();   // the player's game saves its character as it quits
            ZNet.instance.Disconnect(peer.NetPeer);
            if (peer.Character != null) Object.Destroy(peer.Character.gameObject);
            Players.Remove(name);
            Frames(5);
        }

        // A player's clan command: the host's own through its ClanClient, a remote player's as its client sends it.
        public void Command(string name, string verb, params string[] args)
        {
            var peer = Players[name];
            if (peer == Me) ClanClient.Instance.Command(verb, args);
            // The server handles it at once, in its own game (the routed RPC runs it there).
            else As(peer, () => Rpc.SendCommand(new CommandRequest { verb = verb, args = args.ToList(), playerId = peer.PlayerId, playerName = peer.Name }));
            Frames(5);
        }

        // The host's player types a line in the game's console.
        public void Console(string line)
        {
            global::Console.instance.TryRunCommand(line);
            Frames(5);
        }

        // Runs what a player's own game does as that player: its routed RPC, its session and its character are the
        // ones the mod's code reaches (the host's player is the local one otherwise).
        public void As(Peer peer, Action act)
        {
            var rpc = ZRoutedRpc.instance;
            var local = Player.m_localPlayer;
            ZRoutedRpc.instance = ZRoutedRpc.Get(peer.Uid);
            ZDOMan.instance.SetSessionID(peer.Uid);
            Player.m_localPlayer = peer.Character;
            try { act(); }
            finally { ZRoutedRpc.instance = rpc; ZDOMan.instance.SetSessionID(Me?.Uid ?? HostPeer); Player.m_localPlayer = local; }
        }

        // A player walks to a point.
        public void Move(string name, float x, float z)
        {
            var peer = Players[name];
            var at = new Vector3(x, 0f, z);
            peer.Character.transform.position = at;
            peer.Character.GetComponent<ZNetView>().GetZDO().SetPosition(at);
            if (peer.NetPeer != null) peer.NetPeer.m_refPos = at;
            else ZNet.instance.SetReferencePosition(at);
            Frames(5);
        }

        // A player places a piece through the game's placement (its ghost at the point, then TryPlacePiece), so the
        // build patches run; returns the placed piece, or null when the placement was refused.
        public Piece Place(string name, string prefab, float x, float z)
        {
            var peer = Players[name];
            var piece = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>() ?? throw new ArgumentException("No piece " + prefab);
            var before = new HashSet<Piece>(Object.FindObjectsOfType<Piece>());
            var ghost = new GameObject(prefab + "(ghost)");
            ghost.transform.position = new Vector3(x, 0f, z);
            var player = Traverse.Create(peer.Character);
            player.Field("m_placementGhost").SetValue(ghost);
            peer.Character.SetSelectedPiece(piece);
            As(peer, () =>
            {
                peer.Character.UpdatePlacementGhost(false);
                peer.Character.TryPlacePiece(piece);
            });
            player.Field("m_placementGhost").SetValue(null);
            Object.Destroy(ghost);
            Frames(5);
            return Object.FindObjectsOfType<Piece>().FirstOrDefault(p => !before.Contains(p) && p.transform.position.x == x && p.transform.position.z == z);
        }

        // Items given to a player's inventory, or put into the chest nearest the player.
        public void Give(string name, string item, int amount) => Add(Players[name].Character.GetInventory(), item, amount);

        static void Add(Inventory inventory, string item, int amount)
        {
            var data = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>().m_itemData ?? throw new ArgumentException("No item " + item);
            for (int left = amount; left > 0; left -= data.m_shared.m_maxStackSize)
            {
                var stack = data.Clone();
                stack.m_stack = Math.Min(left, data.m_shared.m_maxStackSize);
                inventory.AddItem(stack);
            }
        }

        public Container NearestChest(string name)
        {
            var at = Players[name].Character.transform.position;
            return Object.FindObjectsOfType<Container>().OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
        }

        public void Put(string name, string item, int amount)
        {
            Add(NearestChest(name).GetInventory(), item, amount);
            Frames(2);
        }

        // A player hits the piece or creature nearest a point with a blow of the given damage and kind.
        public void Hit(string name, float damage, float x, float z, string kind = null) =>
            Strike(name, null, Blow(Players[name].Character, damage, kind), x, z);

        // A blow of the given damage, of one of the game's damage types (slash when none is named); pierce and fire are
        // an arrow's, shot from a bow.
        static HitData Blow(Player attacker, float damage, string kind)
        {
            var hit = new HitData { m_point = attacker.transform.position };
            object types = hit.m_damage;
            (typeof(HitData.DamageTypes).GetField("m_" + (kind ?? "slash").ToLowerInvariant()) ?? throw new ArgumentException("No damage type " + kind)).SetValue(types, damage);
            hit.m_damage = (HitData.DamageTypes)types;
            if (kind == "pierce" || kind == "fire") hit.m_skill = Skills.SkillType.Bows;
            hit.SetAttacker(attacker);
            return hit;
        }

        // The host's player presses a key.
        public void Key(KeyCode key)
        {
            Input.Tap(key);
            Frames(3);
        }

        // The texts of what is open on the host's screen (every active text), in order.
        public List<string> Screen() => Object.FindObjectsOfType<TMPro.TMP_Text>()
            .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text))
            .Select(t => Strip(t.text)).ToList();

        // The host's player presses the active button whose text is the given text, or else holds it (or, for a button
        // without text such as a crest, whose name holds it).
        // nth picks among several such buttons, in the order they were made (0 the first).
        public bool Press(string text, int nth = 0)
        {
            var buttons = Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(b => b.gameObject.activeInHierarchy && b.interactable).ToList();
            var texts = buttons.ToDictionary(b => b, b => b.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => Strip(t.text).Trim()).ToList());
            var button = new[]
            {
                buttons.Where(b => texts[b].Any(t => string.Equals(t, text, StringComparison.OrdinalIgnoreCase))).ToList(),
                buttons.Where(b => texts[b].Any(t => t.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToList(),
                buttons.Where(b => b.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList(),
            }.FirstOrDefault(found => found.Count > 0)?.ElementAtOrDefault(nth);
            if (button == null) return false;
            button.onClick.Invoke();
            Frames(5);
            return true;
        }

        static void Record(Peer peer, string kind, string json)
        {
            if (kind == Rpc.KindText || kind == Rpc.KindAnnounce)
                foreach (var line in Wire.ReadText(json)?.lines ?? new List<string>()) peer.Shown.Add(Strip(line));
            else peer.Shown.Add("(" + kind + ")");
            peer.Last[kind] = json;
        }

        // What each player has been shown since the last call: "NAME: line".
        public List<string> TakeShown()
        {
            var lines = new List<string>();
            var chat = Chat.instance.m_chatBuffer;
            for (; _chatRead < chat.Count; _chatRead++) lines.Add(Me.Name + ": " + Strip(chat[_chatRead]));
            var centre = MessageHud.instance.m_centerMessages;
            var shownTo = MessageHud.instance.m_centerShownTo;           // under the player in whose game it was shown
            for (; _centreRead < centre.Count; _centreRead++)
                lines.Add((string.IsNullOrEmpty(shownTo[_centreRead]) ? Me.Name : shownTo[_centreRead]) + " (centre): " + Strip(centre[_centreRead]));
            var console = global::Console.instance.m_chatBuffer;
            for (; _consoleRead < console.Count; _consoleRead++) lines.Add(Me.Name + " (console): " + Strip(console[_consoleRead]));
            foreach (var p in Players.Values.Where(p => p != Me))
                for (; p.Read < p.Shown.Count; p.Read++) lines.Add(p.Name + ": " + p.Shown[p.Read]);
            return lines;
        }

        static string Strip(string text) => System.Text.RegularExpressions.Regex.Replace(ClanWars.I18n.LocalizationRuntime.Render(text ?? ""), "<[^>]+>", "");

        // The world ends as the game ends it, so the mod saves.
        public void End()
        {
            foreach (var profile in _profiles.Values) profile.Save();           // each player's game saves its character
            ZNet.instance?.Shutdown();
            Frames(1);
        }

        // Ends the world if it still runs and unloads everything, the plug-ins too (their OnDestroy).
        public void Dispose()
        {
            if (ZNet.instance != null) End();
            foreach (var view in Object.FindObjectsOfType<ZNetView>()) Object.Destroy(view.gameObject);   // the world's objects unload with it
            foreach (var p in Players.Values) if (p.Character != null) Object.Destroy(p.Character.gameObject);
            // The world's objects (placed pieces and what the mod built) go with the world.
            foreach (var view in Object.FindObjectsOfType<ZNetView>()) if (view.transform.root == view.transform) Object.Destroy(view.gameObject);
            for (int i = _roots.Count - 1; i >= 0; i--) Object.Destroy(_roots[i]);
            Frames(1);
        }
    }
}
