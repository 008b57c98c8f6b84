// The host example's part for trade: a chest's id as a player's client sends it, goods put into a chest or taken out
// of the nearest one, time passing on the wall clock too, the world save the game makes (its autosave, or the
// console's save), and the chest window the host's player opens on a chest.
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed partial class Session
    {
        // The chest's ZDOID as the client sends it: its user id and its id.
        public static string[] ChestId(Component chest)
        {
            var id = chest.GetComponent<ZNetView>().GetZDO().m_uid;
            return new[] { id.UserID.ToString(CultureInfo.InvariantCulture), id.ID.ToString(CultureInfo.InvariantCulture) };
        }

        // A player puts items into the given chest.
        public void PutIn(Component chest, string item, int amount)
        {
            Add(chest.GetComponent<Container>().GetInventory(), item, amount);
            Frames(2);
        }

        // A player takes items out of the chest nearest it, into its inventory: what left the chest, at most the amount.
        public void Take(string name, string item, int amount)
        {
            var chest = NearestChest(name).GetInventory();
            string shared = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int held = chest.CountItems(shared);
            chest.RemoveItem(shared, amount);
            Give(name, item, held - chest.CountItems(shared));
            Frames(2);
        }

        public static int CountIn(Component chest, string item) =>
            chest.GetComponent<Container>().GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == item).Sum(i => i.m_stack);

        // The host's player opens the chest nearest it (the game's Interact), which shows the game's chest window.
        public bool OpenChest()
        {
            var chest = NearestChest(Me.Name);
            bool open = false;
            As(Me, () => open = chest.Interact(Me.Character, false, false));
            Frames(3);
            return open;
        }

        // The host's player types into the text box that has the focus, then presses Enter.
        public bool Type(string text)
        {
            var field = Object.FindObjectsOfType<TMPro.TMP_InputField>().FirstOrDefault(f => f.gameObject.activeInHierarchy && f.isFocused);
            if (field == null) return false;
            field.text = text;
            field.onSubmit.Invoke(field.text);
            Frames(5);
            return true;
        }

        // The game saves the world (as its autosave or the `save` console command does).
        public void SaveWorld()
        {
            ZNet.instance.SaveWorld(true);
            Frames(15);                                  // the server reads the save's result on its next beat
        }
    }
}
