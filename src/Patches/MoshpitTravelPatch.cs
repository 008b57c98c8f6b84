/*
 * Two Harmony patches serve Moshpit travel and Moshpit Portal building. The first takes over the
 * minimap's Update whenever MoshpitTravel.Active is set. The second checks a local player's portal
 * placement against clan membership, Moder credit, land held and existing clan portals, in that
 * order. The first check that fails supplies the refusal text and stops placement.
 */
using System.Reflection;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Moshpits;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // While the moshpit travel picker is open it runs in place of the minimap's
    // own update.
    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class Minimap_Update_MoshpitTravel
    {
        /// <summary>
        /// Priority.First places this prefix ahead of other prefixes on Minimap.Update.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Minimap __instance)
        {
            if (!MoshpitTravel.Active) return true;

            MoshpitTravel.MapTick(__instance);
            // Returning false skips the game's Update for this frame, so MapTick alone drives the
            // map.
            return false;
        }
    }

    // A Moshpit Portal may only be placed by a clan member who earned the Moder
    // credit, on the clan's own land, and once per territory.
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class Player_TryPlacePiece_MoshpitPortal
    {
        static readonly FieldInfo GhostF = AccessTools.Field(typeof(Player), "m_placementGhost");

        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // Any other piece, or a placement by a player who is not the local one, goes to the
            // game unchecked.
            if (piece == null || !MoshpitPortals.Is(piece.gameObject) || __instance != Player.m_localPlayer)
                return true;

            ClanClient client = ClanClient.Instance;
            SyncClan clan = client.MyClan();
            // The ghost's position is where the piece will stand; if the field or the ghost is
            // missing, the player's own position is checked instead.
            GameObject ghost = GhostF?.GetValue(__instance) as GameObject;
            Vector3 at = ghost != null ? ghost.transform.position : __instance.transform.position;

            string refusal = null;
            if (clan == null)
            {
                refusal = "Join a clan to build a Moshpit Portal.";
            }
            else if (!client.State.moderCredit)
            {
                refusal = "Only those who were there when Moder fell can build a Moshpit Portal.";
            }
            else if (client.ClanHolding(at, 0f) != clan.id)
            {
                refusal = "A Moshpit Portal must stand on your clan's land.";
            }
            else
            {
                string territory = Territory(client, at);
                // Two points outside every ward and outpost both give a null key and so count as
                // the same territory here.
                foreach (UiClanPortal portal in client.State.clanPortals)
                {
                    if (Territory(client, new Vector3(portal.x, portal.y, portal.z)) == territory)
                    {
                        refusal = "This territory already has a Moshpit Portal.";
                        break;
                    }
                }
            }

            if (refusal == null) return true;

            ClanCenterNotice.Show(refusal);
            // Setting __result and returning false reports a failed placement without running the
            // game's TryPlacePiece.
            __result = false;
            return false;
        }

        /// <summary>
        /// Ward claims are tried before outposts, so a point inside both is keyed by its ward, as
        /// "ward:" plus the ward user and ward id.
        /// </summary>
        static string Territory(ClanClient client, Vector3 at)
        {
            SyncClaim claim = client.ClaimAt(at, 0f);
            if (claim != null) return "ward:" + claim.wardUser + ":" + claim.wardId;

            SyncOutpost outpost = client.OutpostAt(at, 0f);
            if (outpost == null) return null;

            return "camp:" + outpost.flagUser + ":" + outpost.flagId;
        }
    }
}
