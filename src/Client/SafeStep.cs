using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>Moves a player only to a spot whose ground can be found; where it cannot, the
    /// player is left where they are.</summary>
    public static class SafeStep
    {
        /// <summary>
        /// Layer mask of surfaces to stand on, built on first use; zero means not built yet.
        /// </summary>
        private static int _standOn;

        /// <summary>Put the player at the target, standing on the ground, the sea surface or
        /// whatever solid lies there. Returns false, and moves nothing, where no ground height can
        /// be found or the result is not a sound height.</summary>
        public static bool To(Player player, Vector3 target)
        {
            if (player == null) return false;
            // Players indoors are not moved.
            if (player.InInterior()) return false;

            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            if (!zs.GetGroundHeight(target, out float ground)) return false;
            float sea = zs.m_waterLevel;
            // Half a metre above the higher of ground and sea, so a spot over water puts the
            // player on its surface.
            target.y = Mathf.Max(ground, sea) + 0.5f;

            // Stand on whatever solid lies at that spot — a deck, a floor — rather than beneath it.
            if (_standOn == 0)
                _standOn = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            // Casts from 40 m above down 80 m, so a deck or floor within 40 m either side of that
            // height is found; the player only ever goes up onto it, never down.
            if (Physics.Raycast(target + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 80f,
                    _standOn, QueryTriggerInteraction.Ignore))
                target.y = Mathf.Max(target.y, hit.point.y + 0.5f);

            // Refuse a height that is not finite or lies far below the sea.
            if (float.IsNaN(target.y) || float.IsInfinity(target.y) || target.y < sea - 200f)
                return false;

            // Let go of whatever the player is attached to, so it is not dragged along.
            if (player.IsAttached()) player.AttachStop();
            player.transform.position = target;
            return true;
        }

        /// <summary>Step a player to a spot just outside a circle of that radius, on the side
        /// they are already on.</summary>
        public static bool Outside(Player player, Vector3 centre, float radius,
            float clearance = 1.5f)
        {
            if (player == null) return false;
            var here = player.transform.position;

            Vector3 outward = here - new Vector3(centre.x, here.y, centre.z);
            outward.y = 0f;
            // At the centre there is no side; the player's facing is used, or world forward if
            // that is vertical.
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = player.transform.forward;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f) outward = Vector3.forward;
            }
            outward = outward.normalized;

            // Straight out first, then round the circle in 45° steps, taking the first spot
            // whose ground can be found.
            for (int a = 0; a < 8; a++)
            {
                Vector3 step = Quaternion.Euler(0f, a * 45f, 0f) * outward;
                // Height is recomputed by To; here.y only seeds it.
                var at = new Vector3(centre.x, here.y, centre.z) + step * (radius + clearance);
                if (To(player, at)) return true;
            }

            return false;
        }

        /// <summary>Step a player to a spot just inside the edge of a circle of that radius, on
        /// the side they are on.</summary>
        public static bool Inside(Player player, Vector3 centre, float radius, float clearance = 1.5f)
        {
            // A radius no bigger than the clearance leaves no spot inside the edge.
            if (player == null || radius <= clearance) return false;
            var here = player.transform.position;

            Vector3 toward = here - new Vector3(centre.x, here.y, centre.z);
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.01f) return false;      // at the centre — no side to go by

            var at = new Vector3(centre.x, here.y, centre.z) + toward.normalized * (radius - clearance);
            return To(player, at);
        }
    }
}
