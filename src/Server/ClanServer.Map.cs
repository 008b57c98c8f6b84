/*
 * Adds to a player's state view the keep-away places near that player.
 */
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        private void AddKeepAway(ClanStateView view, long playerId)
        {
            var player = PositionOfPlayer(playerId);
            foreach (var location in KeepAwayPlaces.Locations()) {
                float dx = location.x - player.x, dz = location.z - player.z;
                // Squared distance on the XZ plane skips a square root. For example, dx 300 and dz
                // 400 give 250000, under 360000, so the place is kept.
                if ((dx * dx + dz * dz) >= 600f * 600f) continue;
                view.keepAway.Add(new SyncPoint { x = location.x, z = location.z });
            }
        }
    }
}
