/*
 * Builds the JSON trees exchanged with the Discord side as JNode objects, and none of its methods
 * keep any state. Feed wraps a health block, an event array and an optional roster, which may be
 * built with Roster and Event, under a header carrying the contract and world fields. The link,
 * unlink and test payloads share one header from Common. Every header stamps sentAt with
 * ClanDatabase.Now() at the moment of the call.
 */
using System;
using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;

namespace ClanWars.Server
{
    // Pure construction of the Discord contract payloads, kept free of the Unity and
    // BepInEx references the seam itself carries.
    internal static class DiscordWire
    {
        /// <summary>The feed payload. <paramref name="roster"/> is included only when given.</summary>
        public static JNode Feed(string worldId, string worldName, string version, string language,
            bool economyPaused, bool storeUnreadable, int playersOnline, float uptimeSeconds,
            JNode roster, IEnumerable<JNode> events, long lastSeqSent)
        {
            // The cast truncates uptime to whole seconds, so 12.9 seconds is sent as 12.
            var health = JNode.Object()
                .Set("economyPaused", economyPaused)
                .Set("storeUnreadable", storeUnreadable)
                .Set("playersOnline", playersOnline)
                .Set("uptimeSeconds", (long)uptimeSeconds);
            var array = JNode.Array();
            // Events are copied into the array in the order the sequence yields them.
            foreach (var e in events) array.Add(e);
            var payload = JNode.Object()
                .Set("contract", DiscordFeed.Contract)
                .Set("clanWarsVersion", version)
                .Set("worldId", worldId)
                .Set("worldName", worldName)
                .Set("language", language)
                .Set("sentAt", ClanDatabase.Now())
                .Set("health", health)
                .Set("events", array)
                .Set("lastSeqSent", lastSeqSent);
            // When no roster is passed, the key is left out entirely rather than written as a null
            // value.
            if (roster != null) payload.Set("roster", roster);
            return payload;
        }

        /// <summary>
        /// Walks every clan in the store and emits each one with its members, allies and colour
        /// fields under the given revision number. With a null isOnline callback, every member is
        /// reported offline.
        /// </summary>
        public static JNode Roster(ClanDatabase db, long revision, Func<long, bool> isOnline)
        {
            var clans = JNode.Array();
            foreach (var clan in db.Store.clans)
            {
                // Entries that are null or have no id are skipped, so they never reach the array.
                if (clan == null || string.IsNullOrEmpty(clan.id)) continue;
                var members = JNode.Array();
                foreach (var m in clan.members)
                    members.Add(JNode.Object()
                        .Set("playerId", m.playerId)
                        .Set("name", m.name ?? "")
                        .Set("rank", m.rank)
                        .Set("online", isOnline != null && isOnline(m.playerId)));
                var allies = JNode.Array();
                if (clan.allies != null)
                    foreach (var a in clan.allies) allies.Add(JNode.Str(a));
                clans.Add(JNode.Object()
                    .Set("id", clan.id)
                    .Set("tag", clan.tag ?? "")
                    .Set("name", clan.name ?? "")
                    .Set("colourId", clan.colourId)
                    .Set("colourHex", ClanColours.HexOf(clan.colourId) ?? "")
                    .Set("emblemId", clan.emblemId)
                    .Set("warbound", clan.warbound)
                    .Set("createdAt", clan.createdAt)
                    .Set("members", members)
                    .Set("allies", allies));
            }
            return JNode.Object().Set("revision", revision).Set("clans", clans);
        }

        /// <summary>
        /// Null optional inputs still give a complete object. Null clanIds gives an empty array,
        /// null fields gives an empty object, and a null scope becomes "admin".
        /// </summary>
        public static JNode Event(long seq, long at, string kind, string scope, List<string> clanIds,
            string text, Dictionary<string, string> fields, string groupKey)
        {
            var ids = JNode.Array();
            if (clanIds != null) foreach (var c in clanIds) ids.Add(JNode.Str(c));
            var f = JNode.Object();
            // Null field values are written as empty strings, so every entry in fields is a
            // string.
            if (fields != null) foreach (var kv in fields) f.Set(kv.Key, kv.Value ?? "");
            var e = JNode.Object()
                .Set("seq", seq)
                .Set("at", at)
                .Set("kind", kind ?? "")
                .Set("scope", scope ?? "admin")
                .Set("clanIds", ids)
                .Set("text", text ?? "")
                .Set("fields", f);
            // groupKey is only present when it is non-empty, and receivers see no key otherwise.
            if (!string.IsNullOrEmpty(groupKey)) e.Set("groupKey", groupKey);
            return e;
        }

        public static JNode LinkStart(string worldId, long playerId, string playerName, string discordUsername)
            => Common(worldId)
                .Set("playerId", playerId)
                .Set("playerName", playerName ?? "")
                .Set("discordUsername", discordUsername ?? "");

        public static JNode LinkCode(string worldId, long playerId, string code)
            => Common(worldId).Set("playerId", playerId).Set("code", code ?? "");

        public static JNode Unlink(string worldId, long playerId)
            => Common(worldId).Set("playerId", playerId);

        public static JNode Test(string worldId, string version)
            => Common(worldId).Set("clanWarsVersion", version ?? "");

        /// <summary>
        /// Shared header for the link, unlink and test payloads. A null worldId becomes an empty
        /// string.
        /// </summary>
        private static JNode Common(string worldId)
            => JNode.Object()
                .Set("contract", DiscordFeed.Contract)
                .Set("worldId", worldId ?? "")
                .Set("sentAt", ClanDatabase.Now());
    }
}
