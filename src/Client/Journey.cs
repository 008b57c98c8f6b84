using System;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Moves the player through the game's own teleport, and keeps asking again every frame
    /// until the game accepts it, the patience runs out, or the reason for the move no longer
    /// holds.
    /// </summary>
    public static class Journey
    {
        private static Player _for;
        private static Vector3 _to;
        private static Quaternion _facing;
        private static float _until;
        private static string _what;
        private static Func<bool> _stillAllowed;

        public static bool Go(Player player, Vector3 to, Quaternion facing,
            float patience, string what, Func<bool> stillAllowed = null)
        {
            // Nothing is forgotten on a null player, so a journey already pending carries on.
            if (player == null) return false;

            // One destination at a time. Two journeys asking for different places must not
            // chase each other round the war map.
            Forget();

            // What the asking is about may no longer hold, and a journey that keeps asking after
            // that would pull the player out of somewhere they have since decided to stay.
            if (stillAllowed != null && !stillAllowed()) return false;

            // A move the game accepts straight away leaves nothing pending, and the caller sees
            // true.
            if (player.TeleportTo(to, facing, true)) return true;

            _for = player;
            _to = to;
            _facing = facing;
            // The wait is never shorter than half a second, so a zero or negative patience still
            // gets some frames of retrying; a patience of 3 at Time.time 10 gives up after 13.
            _until = Time.time + Mathf.Max(0.5f, patience);
            _what = what;
            _stillAllowed = stillAllowed;
            return false;
        }

        /// <summary>Keep asking until the player has been moved, or the journey is given up.</summary>
        public static void Update()
        {
            if (_for == null)
            {
                // No body to deliver to. Drop whatever it was about, so the next journey does not
                // inherit a question it never asked.
                _stillAllowed = null;
                return;
            }

            // A pending journey only ever belongs to the local player; any other body ends it.
            var player = Player.m_localPlayer;
            if (_for != player)
            {
                // A new session. The last one's body is gone with it.
                Forget();
                return;
            }

            if (Time.time > _until)
            {
                Forget();
                Util.Log.Warn("The game kept refusing a journey (" + _what + ") and it was given up.");
                ClanCenterNotice.Show(I18n.LocalizationRuntime.SourceText("ui.journey.given_up", null));
                return;
            }

            // Asked every frame until the moment it comes true. If the answer has turned while we
            // were waiting, this stops being delivering them somewhere and becomes imprisoning them.
            if (_stillAllowed != null && !_stillAllowed())
            {
                Forget();
                return;
            }

            // Patience is checked before the condition, so a journey that runs out always warns
            // even if its reason also lapsed that frame.
            if (player.TeleportTo(_to, _facing, true)) Forget();
        }

        public static void Forget()
        {
            // Clearing _for is what stops Update; the stored destination is left behind but is
            // never read without a new Go.
            _for = null;
            _stillAllowed = null;
        }
    }
}
