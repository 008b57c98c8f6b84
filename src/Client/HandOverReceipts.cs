using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// The Warlord's hand-overs, remembered on the CHARACTER in its custom data for as long as one of them may
    /// still need confirming, and saved with the character. While the server still lists a hand-over as open,
    /// the remembered answer is sent to it again at intervals.
    /// </summary>
    public static class HandOverReceipts
    {
        private const string Key = "ClanWars_HandOvers";

        /// <summary>How many receipts are kept at most; the oldest go first.</summary>
        private const int MostKept = 64;

        /// <summary>30 days - receipts older than this are dropped.</summary>
        private const long KeptSeconds = 60L * 60L * 24L * 30L;

        /// <summary>The gap between two repeats of the same answer.</summary>
        private const float AnswerAgainSeconds = 10f;

        internal const string Coins = "coins";
        internal const string Trophies = "trophies";
        internal const string Trinkets = "trinkets";

        private sealed class Receipt
        {
            public string Kind;
            public string Id;
            public int Amount;
            public long At;
        }

        private static List<Receipt> Read(Player p)
        {
            var all = new List<Receipt>();
            // A missing player, missing data or an empty value all read as no receipts at all, not
            // as an error.
            if (p?.m_customData == null || !p.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return all;
            // kind|id|amount|unix, repeated with ';' between; a malformed entry is skipped
            foreach (string one in raw.Split(';'))
            {
                string[] f = one.Split('|');
                // Kind and id must not be empty. A kind or id that itself contains '|' or ';'
                // would split wrongly when read back.
                if (f.Length != 4 || f[0].Length == 0 || f[1].Length == 0) continue;
                if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount)) continue;
                if (!long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out long at)) continue;
                all.Add(new Receipt { Kind = f[0], Id = f[1], Amount = amount, At = at });
            }
            return all;
        }

        private static void Write(Player p, List<Receipt> list)
        {
            if (p?.m_customData == null) return;
            long now = ClanDatabase.Now();
            // Receipts more than 30 days old (2,592,000 seconds) are dropped whenever the list is
            // written, including the write that adds a new one.
            list.RemoveAll(r => now - r.At > KeptSeconds);
            while (list.Count > MostKept) list.RemoveAt(0);
            // An empty list removes the key outright instead of storing an empty string.
            if (list.Count == 0) { p.m_customData.Remove(Key); return; }
            var raw = new StringBuilder();
            foreach (Receipt r in list)
            {
                if (raw.Length > 0) raw.Append(';');
                raw.Append(r.Kind).Append('|').Append(r.Id).Append('|')
                   .Append(r.Amount.ToString(CultureInfo.InvariantCulture)).Append('|')
                   .Append(r.At.ToString(CultureInfo.InvariantCulture));
            }
            p.m_customData[Key] = raw.ToString();
        }

        /// <summary>Whether this hand-over was already recorded, and the amount recorded with it.</summary>
        public static bool Holds(Player p, string kind, string id, out int amount)
        {
            amount = 0;
            foreach (Receipt r in Read(p)) if (r.Kind == kind && r.Id == id) { amount = r.Amount; return true; }
            return false;
        }

        /// <summary>
        /// Records the hand-over on the character, then saves the character. An earlier entry of the same kind
        /// and id is replaced rather than kept beside it. False (and the entry taken back out) where the save failed.
        /// </summary>
        public static bool RecordAndSave(Player p, string kind, string id, int amount)
        {
            if (p == null || string.IsNullOrEmpty(id)) return false;
            List<Receipt> list = Read(p);
            // Removing first keeps at most one receipt per kind and id; the new one goes to the
            // end as the newest.
            list.RemoveAll(r => r.Kind == kind && r.Id == id);
            list.Add(new Receipt { Kind = kind, Id = id, Amount = amount, At = ClanDatabase.Now() });
            Write(p, list);
            bool ok;
            try { ok = WagerTransfers.SaveCharacter(p); }
            catch (Exception e)
            {
                Log.Warn("The character could not be saved after a hand-over with the Warlord: " + e.Message);
                ok = false;
            }
            if (ok) return true;
            // nothing saved is nothing remembered
            list.RemoveAll(r => r.Kind == kind && r.Id == id);
            Write(p, list);
            return false;
        }

        /// <summary>
        /// Sends again the answer to each hand-over the server still lists as open: coins and trophies from the recorded
        /// receipt with its amount, trinkets and waiting kits where the purchase is already in the bag. Each is sent at most
        /// once every AnswerAgainSeconds.
        /// </summary>
        public static void AnswerAgain(ClanStateView state)
        {
            Player p = Player.m_localPlayer;
            if (p == null || state == null) return;
            float now = Time.realtimeSinceStartup;

            var collectedTrinkets = new List<string>();
            foreach (string one in state.handOversOpen)
            {
                int at = one.IndexOf('|');
                // An entry with no '|' or with an empty kind is skipped. Everything after the
                // first '|' is the id, even if it contains further '|'.
                if (at <= 0) continue;
                string kind = one.Substring(0, at), id = one.Substring(at + 1);
                if (kind == Trinkets)
                {
                    // Trinkets are reported from what is in the bag, not from receipts. The due
                    // key here is the whole entry, which for these entries is the same "kind|id"
                    // key that Answered writes.
                    if (id.Length > 0 && StoreWindow.HoldsPurchase(p.GetInventory(), id) && Due(one, now)) collectedTrinkets.Add(id);
                    continue;
                }
                // Coins and trophies are resent only when a receipt exists on this character.
                // Without one, the server's open entry is left alone.
                if (!Holds(p, kind, id, out int amt) || !Due(kind + "|" + id, now)) continue;
                string amount = amt.ToString(CultureInfo.InvariantCulture);
                if (kind == Coins) ClanClient.Instance.Command("deed_coins_taken", new[] { id, amount });
                else if (kind == Trophies) ClanClient.Instance.Command("deed_handed", new[] { id, amount });
            }
            // trinkets already in the bag are reported as collected
            if (collectedTrinkets.Count > 0) ClanClient.Instance.Command("store_collected", collectedTrinkets.ToArray());

            // the Warlord's kits waiting: those already in the bag are reported as collected
            var kits = new List<string>();
            foreach (string one in state.kitsWaiting)
            {
                int at = one.IndexOf('|');
                // A kit entry with no '|' is taken whole as the item name; anything after the
                // first '|' is ignored.
                string def = at > 0 ? one.Substring(0, at) : one;
                if (def.Length > 0 && Deeds.KitItems.HoldsPurchase(p.GetInventory(), def) && Due("kits|" + def, now)) kits.Add(def);
            }
            if (kits.Count > 0) ClanClient.Instance.Command("kit_collected", kits.ToArray());
        }

        /// <summary>When each answer was last sent, by kind and id.</summary>
        private static readonly Dictionary<string, float> AnsweredAt = new Dictionary<string, float>();

        /// <summary>
        /// A hand-over's answer, marked as just sent - for callers that send the command themselves, so it is not
        /// sent again straight away.
        /// </summary>
        public static void Answered(string kind, string id)
        {
            AnsweredAt[kind + "|" + id] = Time.realtimeSinceStartup;
        }

        /// <summary>Whether another answer is due for this key, marking it sent when one is.</summary>
        private static bool Due(string key, float now)
        {
            if (AnsweredAt.TryGetValue(key, out float at) && now - at < AnswerAgainSeconds) return false;
            AnsweredAt[key] = now;
            // Clearing everything past 256 keys can let an answer go out again before its 10
            // seconds are up. That costs one extra repeat, not a lost answer.
            if (AnsweredAt.Count > 256) AnsweredAt.Clear();                        // kept small - old stamps are long past
            return true;
        }

        /// <summary>Forgets when each answer was sent.</summary>
        public static void Forget()
        {
            AnsweredAt.Clear();
        }
    }
}
