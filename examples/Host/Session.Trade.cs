// The host example's part for trade: a chest's id as a player's client sends it, the world save the game makes
// (its autosave, or the console's save), and the chest window the host's player opens on a chest.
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

        public static int CountIn(Component chest, string item) =>
            chest.GetComponent<Container>().GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == item).Sum(i => i.m_stack);

        // Time passes on the game's clock and on the wall clock alike (the server's deadlines read the wall clock).
        public void Pass(float seconds)
        {
            var until = System.DateTime.UtcNow.AddSeconds(seconds);
            while (System.DateTime.UtcNow < until) { System.Threading.Thread.Sleep(100); Frames(1); }
        }

        // The game saves the world (as its autosave or the `save` console command does).
        public void SaveWorld()
        {
            ZNet.instance.SaveWorld(true);
            Frames(5);
        }
    }
}
