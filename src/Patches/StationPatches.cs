/*
 * Client-side patches that restrict crafting stations to the clan that owns them and its allies.
 * StationRules.CanUse decides ownership, Refuse shows a throttled message, and UsableInRange finds
 * another station of the same name the player may use. The Interact and UseItem prefixes refuse
 * direct use, and the HaveBuildStationInRange postfix swaps a forbidden station for a usable one
 * or null.
 */
using System.Reflection;
using HarmonyLib;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Patches
{
    public static class StationRules
    {
        private static float _nextNotice;

        /// <summary>
        /// The clan holding the station's position owns it; on unclaimed land the creator's clan
        /// does, and own pieces, pieces with no creator or a clanless creator are open. On claimed
        /// land the creator is not consulted, so a player's own station inside another clan's claim
        /// is refused. Members and allies of the owner pass; on refusal ownerTag is the owner's
        /// tag, or null if that clan is unknown.
        /// </summary>
        public static bool CanUse(CraftingStation station, out string ownerTag)
        {
            ownerTag = null;
            var player = Player.m_localPlayer;
            if (station == null || player == null) return true;

            var client = ClanClient.Instance;
            var owningClan = client.ClanHolding(station.transform.position, 0f);
            if (owningClan == null)
            {
                var piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
                var creator = piece != null ? piece.GetCreator() : 0L;
                if (creator == 0L || creator == player.GetPlayerID()) return true;
                owningClan = client.ClanIdOf(creator);
                if (owningClan == null) return true;
            }

            var mine = client.ClanIdOf(player.GetPlayerID());
            var myClan = client.MyClan();
            if (mine != null && (owningClan == mine || (myClan != null && myClan.allies.Contains(owningClan)))) return true;

            var clan = client.ClanById(owningClan);
            ownerTag = clan != null ? clan.tag : null;
            return false;
        }

        /// <summary>
        /// Shows at most one message every 2 seconds; a null tag selects the unknown-owner text,
        /// and the fallback name key is used when the station or Localization.instance is missing.
        /// </summary>
        public static void Refuse(CraftingStation station, string ownerTag)
        {
            if (Time.time < _nextNotice) return;
            _nextNotice = Time.time + 2f;
            var stationName = station != null && Localization.instance != null ? Localization.instance.Localize(station.m_name) : LocalizationRuntime.ByKey("message.station.fallback_name");
            Compat.ShowCenterMessage(LocalizationRuntime.FormatText(ownerTag == null ? "message.station.unknown_owner" : "message.clanrulespatches.this_belongs_to_only_its_clan_and_their_allies", null, new System.Collections.Generic.Dictionary<string, string> { ["what"] = stationName, ["ownertag"] = ownerTag }));
        }

        private static readonly FieldInfo AllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");

        /// <summary>
        /// Returns the first station in the game's static list with the same m_name, within its
        /// build range of the point and allowed by CanUse, or null. Heights are ignored: station
        /// (0,10,0) with range 20 and point (15,40,0) gives distance 15, so it counts.
        /// </summary>
        public static CraftingStation UsableInRange(string name, Vector3 point)
        {
            var all = AllStations?.GetValue(null) as System.Collections.Generic.List<CraftingStation>;
            if (all == null) return null;
            foreach (var other in all)
            {
                if (other == null || other.m_name != name) continue;
                var above = point;
                above.y = other.transform.position.y;
                if (Vector3.Distance(other.transform.position, above) >= other.GetStationBuildRange()) continue;
                if (CanUse(other, out _)) return other;
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    public static class CraftingStation_Interact_Clan
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || StationRules.CanUse(__instance, out var owner)) return true;
            StationRules.Refuse(__instance, owner);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "UseItem")]
    public static class CraftingStation_UseItem_Clan
    {
        private static bool Prefix(CraftingStation __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || StationRules.CanUse(__instance, out var owner)) return true;
            StationRules.Refuse(__instance, owner);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    public static class CraftingStation_HaveBuildStationInRange_Clan
    {
        /// <summary>
        /// The game's choice is kept when usable; otherwise it is replaced with another usable
        /// station or null, so callers see no station in range.
        /// </summary>
        private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
        {
            if (__result == null || StationRules.CanUse(__result, out var owner)) return;
            __result = StationRules.UsableInRange(name, point);
        }
    }
}
