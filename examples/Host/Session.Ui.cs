// The host's part for the mod's windows: the game's HUD (the root the clan window hangs on), its inventory window
// (the fonts and buttons the mod copies, the PvP switch, the player pane the Clan button sits on) and its map,
// as the game has them once a world is up.
using System.Collections.Generic;
using Object = UnityEngine.Object;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public sealed partial class Session
    {
        public InventoryGui Inventory;

        // The host's player plays on a server that does not run the mod: the world runs without its server part.
        public bool PlainServer;

        public static Session StartOnPlainServer(string folder)
        {
            var s = new Session(folder) { PlainServer = true };
            s.LoadPlugins();
            s.StartWorld("Midgard", "Host");
            return s;
        }

        // The game's HUD under the game's main object, built as the game's scene holds it.
        void StartHud(GameObject main)
        {
            var hud = main.AddComponent<Hud>();
            hud.m_rootObject = Child(main.transform, "hudroot").gameObject;
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "AveriaSerifLibre-Bold";

            var gui = Child(main.transform, "InventoryGui");
            gui.gameObject.SetActive(false);
            Inventory = gui.gameObject.AddComponent<InventoryGui>();
            Inventory.m_inventoryRoot = Child(gui, "root");
            Inventory.m_player = Child(Inventory.m_inventoryRoot, "Player");
            Inventory.m_container = Child(Inventory.m_inventoryRoot, "Container");
            Inventory.m_crafting = Child(Inventory.m_inventoryRoot, "Crafting");
            var panel = Child(Inventory.m_player, "Bkg").gameObject.AddComponent<Image>();
            panel.sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero);
            panel.sprite.name = "woodpanel_playerinventory";
            panel.rectTransform.sizeDelta = new Vector2(600f, 400f);
            Inventory.m_recipeDecription = Text(Inventory.m_crafting, "Description", font);
            Inventory.m_containerName = Text(Inventory.m_container, "Name", font);
            Inventory.m_takeAllButton = ButtonOf(Inventory.m_container, "TakeAll", "Take all", font);
            Inventory.m_stackAllButton = ButtonOf(Inventory.m_container, "StackAll", "Place stacks", font);
            Inventory.m_craftButton = ButtonOf(Inventory.m_crafting, "Craft", "Craft", font);
            // The player pane's row of buttons, the PvP switch among them.
            var row = Child(Inventory.m_player, "Buttons");
            ButtonOf(row, "Trophies", "Trophies", font);
            ButtonOf(row, "Skills", "Skills", font);
            Inventory.m_pvp = Child(row, "PVP").gameObject.AddComponent<Toggle>();
            Text(Inventory.m_pvp.transform, "Label", font).text = "PvP";
            ButtonOf(row, "Texts", "Compendium", font);
            gui.gameObject.SetActive(true);
            Inventory.m_inventoryRoot.gameObject.SetActive(false);    // shut until the player opens it

            var viewer = Child(main.transform, "TextViewer").gameObject.AddComponent<TextViewer>();
            viewer.m_topic = Text(viewer.transform, "Topic", font);

            var map = Child(main.transform, "Minimap");
            map.gameObject.SetActive(false);
            var minimap = map.gameObject.AddComponent<Minimap>();
            minimap.m_smallRoot = Child(map, "small").gameObject;
            minimap.m_largeRoot = Child(map, "large").gameObject;
            minimap.m_mapImageSmall = Child(minimap.m_smallRoot.transform, "map").gameObject.AddComponent<RawImage>();
            minimap.m_mapImageLarge = Child(minimap.m_largeRoot.transform, "map").gameObject.AddComponent<RawImage>();
            minimap.m_pinRootLarge = Child(minimap.m_largeRoot.transform, "pins");
            minimap.m_pinNameRootLarge = Child(minimap.m_largeRoot.transform, "pinnames");
            minimap.m_biomeNameLarge = Text(minimap.m_largeRoot.transform, "biome", font);
            minimap.m_mode = Minimap.MapMode.Small;
            map.gameObject.SetActive(true);

            // The game's words for the items of the world, as its Localization holds them.
            foreach (var item in ObjectDB.instance.m_items)
            {
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (shared.m_name.StartsWith("$")) Localization.instance.AddWord(shared.m_name.Substring(1), item.name);
            }

            // The game's own console command that turns the map off.
            new Terminal.ConsoleCommand("nomap", "turns the map off", args =>
            {
                Game.m_noMap = !Game.m_noMap;
                Minimap.instance?.SetMapMode(Game.m_noMap ? Minimap.MapMode.None : Minimap.MapMode.Small);
                args.Context?.AddString("Map " + (Game.m_noMap ? "off" : "on"));
            });
        }

        static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static TMP_Text Text(Transform parent, string name, TMP_FontAsset font)
        {
            var text = Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            return text;
        }

        static Button ButtonOf(Transform parent, string name, string label, TMP_FontAsset font)
        {
            var go = Child(parent, name).gameObject;
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            Text(go.transform, "Text", font).text = label;
            return button;
        }

        // The host's player types into the open field whose hint (or current text) holds the given text, and submits it.
        public bool Type(string field, string text)
        {
            var input = Object.FindObjectsOfType<TMP_InputField>().FirstOrDefault(f => f.gameObject.activeInHierarchy && f.interactable &&
                new[] { (f.placeholder as TMP_Text)?.text, f.text }.Any(t => t != null && Strip(t).IndexOf(field, System.StringComparison.OrdinalIgnoreCase) >= 0));
            if (input == null) return false;
            input.ActivateInputField();
            input.text = text;
            input.onSubmit.Invoke(text);
            input.DeactivateInputField();
            Frames(5);
            return true;
        }

        // A player says a line in chat; the host's chat shows it as the game delivers it to each client.
        public void Say(string name, string text)
        {
            var peer = Players[name];
            Chat.instance.RPC_ChatMessage(peer.Uid, peer.Character.transform.position, (int)Talker.Type.Normal, new UserInfo { Name = peer.Name }, text);
            Frames(2);
        }

        // The name the host's player sees over another player (its hover text and nameplate).
        public string NameOver(string name) => Strip(Players[name].Character.GetHoverName());

        // The host's player opens the large map (the game's Map key), or goes back to the small one.
        public void Map(bool large = true)
        {
            Minimap.instance.SetMapMode(large ? Minimap.MapMode.Large : Minimap.MapMode.Small);
            Frames(3);
        }

        // The marks the mod draws on the small map (its markers' pins), where the player sees them on it.
        public List<Vector2> MinimapPins() => Minimap.instance.m_mapImageSmall.GetComponentsInChildren<Image>()
            .Where(i => i.name == "Pin" && i.gameObject.activeInHierarchy).Select(i => i.rectTransform.anchoredPosition).ToList();

        // The host's player clicks the open large map over a world point (right: the game's right click, which
        // removes the pin under the pointer).
        public void ClickMap(float x, float z, bool right = false)
        {
            var map = Minimap.instance;
            var offset = (Vector3)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_mapOffset").GetValue(map);
            float span = map.m_textureSize * map.m_pixelSize * map.m_largeZoom;
            Input.mousePosition = new Vector3(((x - offset.x) / span + 0.5f) * UnityEngine.Screen.width, ((z - offset.z) / span + 0.5f) * UnityEngine.Screen.height, 0f);
            if (right) HarmonyLib.AccessTools.Method(typeof(Minimap), "RemovePinUnderPointer").Invoke(map, null);
            else map.OnMapLeftClick();
            Frames(3);
        }

        // A player dies of the world (a fall, the cold): a blow without an attacker that takes all its health.
        public void Die(string name)
        {
            var peer = Players[name];
            var hit = new HitData { m_point = peer.Character.transform.position };
            hit.m_damage.m_damage = peer.Character.GetHealth() + 1000f;
            As(peer, () => peer.Character.Damage(hit));
            Frames(3);
        }

        // The host's player opens the game's inventory (Tab).
        public void OpenInventory()
        {
            Inventory.Show(null);
            Frames(3);
        }

        public void CloseInventory()
        {
            Inventory.Hide();
            Frames(3);
        }
    }
}
