using System;
using System.Collections.Generic;
using ClanWars.Net;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Notes who hurt a boss, on the client that owns it, on the boss's own ZDO, and tells the server
    /// of each new dealer. Players are written as "p" and their id, creatures fighting for a clan as
    /// "c" and the clan.
    /// </summary>
    public static class BossFightTally
    {
        /// <summary>
        /// The tally is capped at 96 entries, which bounds how long the ZDO string can grow.
        /// </summary>
        const int MostEntries = 96;

        internal static readonly int Key = "cw_boss_hits".GetStableHashCode();

        /// <summary>Adds the dealer of a damaging hit on a boss to its tally, once each.</summary>
        public static void Record(Character victim, HitData hit)
        {
            if (victim == null || hit == null || !victim.IsBoss())
                return;
            ZNetView nview = Compat.GetNView(victim);
            // Only the owner writes the tally, so two clients never overwrite each other's string.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            if (hit.m_damage.GetTotalDamage() <= 0f)
                return;

            string entry = EntryFor(hit.GetAttacker());
            if (entry == null)
                return; // Starvation, falls, fire and the like are nothing anyone did

            ZDO zdo = nview.GetZDO();
            string tally = zdo.GetString(Key, "");
            if (Contains(tally, entry))
                return;
            // A full tally takes no new dealers, but those already in it stay.
            if (tally.Length > 0 && Count(tally) >= MostEntries)
                return;

            // Entries are joined by ';', as in "p123;cWolves", and each dealer is written once, so
            // the server is told of each only once.
            zdo.Set(Key, tally.Length == 0 ? entry : tally + ";" + entry);
            Tell(zdo.m_uid, entry);
        }

        static void Tell(ZDOID boss, string entry)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || !Rpc.Ready)
                return;

            routed.InvokeRoutedRPC("ClanWars_BossHit", boss, entry);
        }

        /// <summary>This dealer's name in the tally, or null if there is nothing to credit there.</summary>
        static string EntryFor(Character attacker)
        {
            if (attacker == null)
                return null;

            if (attacker is Player player)
            {
                long id = Compat.GetPlayerId(player);
                if (id == 0L)
                    return null;
                return "p" + id;
            }

            string clan = TameWar.WrittenClan(attacker);
            return string.IsNullOrEmpty(clan) ? null : "c" + clan;
        }

        /// <summary>Whether this dealer's name is already behind an earlier hit.</summary>
        static bool Contains(string tally, string entry)
        {
            if (tally.Length == 0)
                return false;

            int from = 0;
            // The loop runs to from == Length, so an empty last entry is still looked at; the
            // whole-length test keeps "p12" from matching "p123".
            while (from <= tally.Length)
            {
                int to = tally.IndexOf(';', from);
                if (to < 0)
                    to = tally.Length;
                if (to - from == entry.Length && string.CompareOrdinal(tally, from, entry, 0, entry.Length) == 0)
                    return true;
                from = to + 1;
            }

            return false;
        }

        // How many entries a tally holds.
        static int Count(string tally)
        {
            // A non-empty tally with no ';' still holds one entry; the caller checks the length
            // first.
            int count = 1;
            for (int i = 0; i < tally.Length; i++)
                if (tally[i] == ';')
                    count++;

            return count;
        }

        /// <summary>Every dealer named in a finished tally, as the players and as the clans, into two sets.</summary>
        public static void Read(string tally, HashSet<long> players, HashSet<string> clans)
        {
            if (string.IsNullOrEmpty(tally))
                return;

            foreach (string entry in tally.Split(';'))
            {
                // Entries too short to hold a prefix and a name are skipped.
                if (entry.Length < 2)
                    continue;

                if (entry[0] == 'p')
                {
                    // An id of 0 is not a player, the same as in EntryFor.
                    if (long.TryParse(entry.Substring(1), out long id) && id != 0)
                        players.Add(id);
                }
                else if (entry[0] == 'c')
                    clans.Add(entry.Substring(1));
            }
        }
    }
}
