using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;

namespace ClanWars.Store
{
    // The dialogue with the Quartermaster is his window.
    public static class StoreWindow
    {
        const float TalkEvery = 1f;

        public const string PurchaseKey = "cw_trinket";

        static Quartermaster _qm;
        static float _nextTalk;
        // The last buy waits only until the server answers. If it never does, the player buys again.
        static object _awaiting;
        static float _awaitUntil;
        // Who a camp upgrade improves: one name in the window, with the choice passed along on the click. Any member pays for it. Session-only, like everything here.
        internal static long RecipientId;

        public static bool IsOpen => _qm != null && ClanUI.StoreShown;

        public static bool BlocksPlayerInput => IsOpen;

        public static void Open(Quartermaster qm)
        {
            // Opening is refused while the clan window, travel or the game's own trader is up, so
            // only one of them ever holds the screen.
            if (qm == null || ClanUI.IsVisible || MoshpitTravel.Active || StoreGui.IsVisible()) return;
            if (InventoryGui.IsVisible()) InventoryGui.instance?.Hide();
            // Reopening resets the talk timer and forgets any pending buy, so a new visit never
            // inherits the last one's wait.
            _qm = qm;
            _nextTalk = 0f;
            _awaiting = null;
            var player = Player.m_localPlayer;
            // The recipient starts as the local player each time the window opens.
            if (player != null) RecipientId = player.GetPlayerID();
            // The flag tells the window whether approved trinkets are waiting to be collected.
            ClanUI.OpenStore(ClanClient.Instance.State.trinketsWaiting.Count > 0);
        }

        public static void Close()
        {
            if (ClanUI.StoreShown)
                ClanUI.Hide();
            Closed();
        }

        // Called by the window once it has gone away, whoever closed it.
        internal static void Closed()
        {
            _qm = null;
            _awaiting = null;
        }

        public static void Destroy() => Closed();

        public static void Update()
        {
            if (_qm == null) return;
            // The window can be closed from its own side; this notices that and clears the state
            // the same way Close would.
            if (!ClanUI.StoreShown)
            {
                Closed();
                return;
            }
            var player = Player.m_localPlayer;
            // Closing uses three-dimensional distance with four metres of slack, while Near uses
            // flat distance at the bare range, so a player at the edge keeps the window but may
            // not be able to buy.
            if (player == null || Hud.IsUserHidden()
                || Vector3.Distance(player.transform.position, _qm.transform.position) > StoreConfig.Range + 4f)
            {
                Close();
                return;
            }
            // The Quartermaster speaks at most once a second while the window is open.
            if (Time.time >= _nextTalk)
            {
                _nextTalk = Time.time + TalkEvery;
                _qm.Talk();
            }
            // After three seconds with no answer the pending buy is dropped, so Buy works again.
            if (_awaiting != null && Time.time >= _awaitUntil) _awaiting = null;
        }

        internal static bool Near()
        {
            var player = Player.m_localPlayer;
            return player != null && _qm != null
                && Utils.DistanceXZ(player.transform.position, _qm.transform.position) <= StoreConfig.Range;
        }

        /// <summary>
        /// A buy counts as pending only while the client state is still the same object it was at
        /// purchase; once that object is replaced, the wait ends early.
        /// </summary>
        internal static bool Waiting => _awaiting != null && _awaiting == (object)ClanClient.Instance.State && Time.time < _awaitUntil;

        // Money on the table that the server would not take: services that still take a coin when there is no limit to lift.
        internal static string ChangesNothing(StoreItem item)
        {
            var limits = ClanClient.Instance.Rules;
            // A limit of zero or below means no limit, so these two upgrades would buy nothing.
            if (item.Key == StoreCatalog.MemberSlot && limits.maxClanSize <= 0)
                return "No member limit on this server.";
            if (item.Key == StoreCatalog.BiggerCamps && limits.outpostPieceLimit <= 0)
                return "No camp piece limit on this server.";
            return null;
        }

        internal static int Owned(StoreItem item, SyncClan clan, ClanStateView state)
        {
            // Without a clan nothing is owned, so an upgrade is offered at its first level.
            if (clan == null) return 0;
            switch (item.Key)
            {
                // Ravens and trade posts are counted from the client state; the other upgrades are
                // counted from the clan record.
                case StoreCatalog.FourthRaven:
                    return state.storeRavens;
                case StoreCatalog.TradePost:
                    return state.storeTradePosts;
                case StoreCatalog.BiggerCamps:
                    return clan.storeCamps;
                case StoreCatalog.WardStore:
                    return clan.storeWardStore;
                case StoreCatalog.MemberSlot:
                    return clan.storeMembers;
                case StoreCatalog.Banners:
                    // Banners are bought once, so ownership is reported as one or zero.
                    return clan.storeBanners ? 1 : 0;
                default:
                    return 0;
            }
        }

        internal static string UpgradeDetail(StoreItem item, SyncClan clan)
        {
            switch (item.Key)
            {
                case StoreCatalog.FourthRaven:
                    return "One more Scout Raven for the clan.";
                case StoreCatalog.TradePost:
                    return "One more trade post for the clan.";
                case StoreCatalog.BiggerCamps:
                    return StoreConfig.CampStep + " more pieces in every camp"
                        + (clan == null || clan.warbound || !ClanClient.Instance.Rules.peacefulClansEnabled
                            ? "." : ", once the clan enters the war.");
                case StoreCatalog.WardStore:
                    return "Five more feather slots in every Clan Ward.";
                case StoreCatalog.MemberSlot:
                    return "Room for one more member.";
                case StoreCatalog.Banners:
                    return "Members can build clan banners on the clan's land.";
                default:
                    return "";
            }
        }

        // The camp being improved. One name at a time turned with the arrows, who persists by player ID; when that person has left, the first member stands in, shown by name rather than left blank.
        internal static SyncMember Recipient(SyncClan clan)
        {
            if (clan == null || clan.members.Count == 0) return null;
            var chosen = clan.members.FirstOrDefault(m => m.playerId == RecipientId) ?? clan.members[0];
            RecipientId = chosen.playerId;
            return chosen;
        }

        internal static void TurnRecipient(SyncClan clan, int step)
        {
            var current = Recipient(clan);
            if (current == null) return;
            int count = clan.members.Count;
            int at = clan.members.IndexOf(current);
            // Adding count before the second modulo keeps negative steps in range: with 4 members,
            // at 0 and step -1 gives ((-1 % 4) + 4) % 4 = 3.
            RecipientId = clan.members[((at + step) % count + count) % count].playerId;
        }

        internal static void BuyUpgrade(StoreItem item, int owned)
        {
            // The server receives the level being bought, one above the level owned; at 2 owned it
            // is sent "3".
            Buy("store_buy", item.Key, (owned + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // A trinket is bound where it is bought, for the member the Quartermaster names.
        internal static void BuyTrinket(StoreItem item, long forId, long seen)
        {
            // The buyer's ID and the seen value are formatted invariantly so the server parses the
            // same digits in any locale.
            Buy("store_buy", item.Key,
                forId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                seen.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        static void Buy(params string[] args)
        {
            // Only one buy may be in flight; repeated clicks are ignored until the answer comes or
            // three seconds pass.
            if (Waiting) return;
            _awaiting = ClanClient.Instance.State;
            _awaitUntil = Time.time + 3f;
            ClanClient.Instance.Command(args[0], args.Skip(1).ToArray());
        }

        internal static void Collect() => ClanClient.Instance.Command("store_collect");

        // Whether a pack holds a trinket already bought in this name.
        internal static bool HoldsPurchase(Inventory inventory, string id)
        {
            return inventory != null && Holds(inventory, id);
        }

        static bool Holds(Inventory inventory, string id)
        {
            // Entries with no custom data are skipped; a match needs the purchase key to hold
            // exactly this ID.
            foreach (var held in inventory.GetAllItems())
            {
                if (held?.m_customData != null && held.m_customData.TryGetValue(PurchaseKey, out var bought)
                    && bought == id) return true;
            }
            return false;
        }

        // Front and centre, where a message means something, and in the chat log as well so it can be read back afterwards.
        static void Tell(string line)
        {
            Compat.ShowCenterMessage(line);
            ClanClient.Print(line);
        }

        // Server-approved trinkets land where they were bought. A pack without room keeps its turn; the server keeps it rather than ending at all.
        public static void Give(System.Collections.Generic.List<string> lines)
        {
            var player = Player.m_localPlayer;
            if (player == null || lines == null) return;
            var inventory = player.GetInventory();
            var collected = new System.Collections.Generic.List<string>();
            int placed = 0;
            bool noRoom = false;
            foreach (var line in lines)
            {
                // Each line is "purchaseId|trinketKey"; lines with fewer fields or an empty ID are
                // skipped.
                var fields = (line ?? "").Split('|');
                if (fields.Length < 2 || string.IsNullOrEmpty(fields[0])) continue;
                // A trinket already in the pack counts as collected, so a repeated answer does not
                // hand out a second copy.
                if (Holds(inventory, fields[0])) { collected.Add(fields[0]); continue; }
                var prefab = StoreItems.Trinket(fields[1]);
                // Unknown trinket keys are skipped and not reported as collected, so they stay
                // with the server.
                if (prefab == null) continue;
                // The item is not reported, so the server keeps it for the next collect.
                if (!inventory.HaveEmptySlot()) { noRoom = true; continue; }
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                // The crafter fields bind the trinket to its buyer for every ownership check.
                item.m_crafterID = player.GetPlayerID();
                item.m_crafterName = player.GetPlayerName();
                item.m_worldLevel = Game.m_worldLevel;
                // The custom data is copied before the purchase ID is added, so the prefab's
                // dictionary is left untouched.
                item.m_customData = new System.Collections.Generic.Dictionary<string, string>(item.m_customData ?? new System.Collections.Generic.Dictionary<string, string>())
                    { [PurchaseKey] = fields[0] };
                // A refused add leaves the purchase uncollected.
                if (!inventory.AddItem(item)) continue;
                collected.Add(fields[0]);
                placed++;
            }
            if (collected.Count > 0)
            {
                // A server command saves nothing, so a write that stopped on a lock would answer the buyer while the character stayed as it was. Put it down on the spot.
                CharacterReport.SendNow();
                bool saved; try { saved = WagerTransfers.SaveCharacter(player); } catch (Exception e) { Log.Warn("The character could not be saved after collecting trinkets: " + e.Message); saved = false; }
                if (!saved)
                {
                    Tell("Your character could not be saved; collect again in a moment.");
                    // Returning here withholds store_collected, so the server keeps the trinkets
                    // and the next collect finds them in the pack by ID.
                    return;
                }
                if (placed > 0) Tell(placed == 1
                    ? "You collect a trinket from the Quartermaster."
                    : "You collect " + placed + " trinkets from the Quartermaster.");
            }
            // The server never re-answers, so a kept copy could not be collected twice.
            foreach (var key in collected) HandOverReceipts.Answered("trinkets", key);
            // This is sent even when empty, which tells the server the answer was handled.
            ClanClient.Instance.Command("store_collected", collected.ToArray());
            if (noRoom) Tell("Make room in your pack to collect your trinkets.");
        }
    }

    // A lantern gives off no light while its wearer is fighting, whoever decides the fight: the Trial or the war, on this machine or any seen from it.
    internal class LanternGlow : MonoBehaviour
    {
        Light _light;
        Player _wearer;
        float _next;

        void Awake()
        {
            _light = GetComponent<Light>();
            _wearer = GetComponentInParent<Player>();
        }

        void Update()
        {
            // The light is rechecked only twice a second.
            if (_light == null || Time.time < _next) return;
            _next = Time.time + 0.5f;
            float range = StoreConfig.Fx(StoreCatalog.Lantern);
            // The range is kept above zero even when the configured value turns the light off.
            _light.range = Mathf.Max(0.01f, range);
            _light.enabled = range > 0 && _wearer != null && !Fighting(_wearer);
        }

        static bool Fighting(Player p)
        {
            if (MoshpitHonours.CombatOff(p)) return true;
            // The local player's fight is known here directly; anyone else is judged from the
            // synced clan battle, where state 2 marks a fight in progress.
            if (p == Player.m_localPlayer) return ClanBattleField.Fighting;
            var cb = ClanClient.Instance.State.clanBattle;
            return cb != null && cb.state == (int)ClanBattleState.Fighting && cb.fighterIds != null && cb.fighterIds.Contains(p.GetPlayerID());
        }
    }
}
