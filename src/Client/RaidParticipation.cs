using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    // While a raid is live, no peaceful player may enter its area: the
    // outpost's radius for a raid on an outpost, the claim's otherwise. A
    // peaceful player found inside is stepped back out and told why.
    public static class RaidParticipation
    {
        /// <summary>
        /// Its own clock, apart from MoshpitShield's.
        /// </summary>
        private static float _toldAt;

        // How far outside the rim the player is set.
        private const float StepOutside = 1.5f;

        public static void Update()
        {
            Player player = Player.m_localPlayer;
            // Inside an interior the player is not checked.
            if (player == null || player.InInterior()) return;

            ClanClient client = ClanClient.Instance;
            long playerId = Compat.GetPlayerId(player);
            if (!client.IsPeaceful(playerId)) return;

            foreach (SyncRaid raid in client.AllRaids())
            {
                if (!raid.active) continue;

                float radius = raid.onOutpost ? client.Rules.outpostRadius : client.Rules.claimRadius;
                Vector3 at = player.transform.position;
                Vector3 centre = new Vector3(raid.x, at.y, raid.z);
                Vector3 flat = at - centre;
                flat.y = 0f;
                // Flat distance; on the rim itself counts as outside.
                if (flat.sqrMagnitude >= radius * radius) continue;

                // If the step out fails, nothing is said and the player is checked again on the
                // next Update.
                if (!SafeStep.Outside(player, centre, radius, StepOutside)) return;
                if (Time.time - _toldAt > 3f)
                {
                    _toldAt = Time.time;
                    ClanCenterNotice.Show("Peaceful players cannot enter an active raid area.");
                }
                // One raid per Update; any other raid the player is in is handled on a later one.
                return;
            }
        }
    }
}
