using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// One siege's capture state, worded and coloured the same wherever it is shown, from the
    /// viewer's own side.
    /// </summary>
    public static class CaptureText
    {
        /// <summary>The label for the capture state.</summary>
        public static string Label(UiRaid r) => (CaptureState)r.captureState switch
        {
            CaptureState.Capturing => "Capturing",
            CaptureState.Reclaiming => r.captureProgress > 0f ? "Defenders Reclaiming" : "Defenders hold the " + (r.onOutpost ? "Flag" : "Ward"),
            CaptureState.Contested => "Contested",
            _ => "Paused"
        };

        /// <summary>
        /// This maps to the same states as Label, given as localisation keys.
        /// </summary>
        public static string Key(UiRaid r) => (CaptureState)r.captureState switch
        {
            CaptureState.Capturing => "ui.capture.status.capturing",
            CaptureState.Reclaiming => r.captureProgress > 0f ? "ui.capturehud.defenders_reclaiming" : (r.onOutpost ? "ui.capturehud.defenders_hold_the_flag" : "ui.capturehud.defenders_hold_the_ward"),
            CaptureState.Contested => "ui.capture.status.contested",
            _ => "ui.capture.status.paused"
        };

        /// <summary>
        /// Green when the capture goes the viewer's way, red when it goes against him, white when
        /// contested or seen from neither side, grey when paused.
        /// </summary>
        public static readonly Color Mine = new(0.49f, 0.99f, 0f);
        /// <summary>
        /// These colours are compared by value in Variant, so Mine and Theirs must stay distinct
        /// from Even and Idle.
        /// </summary>
        public static readonly Color Theirs = new(1f, 0.38f, 0.38f);
        public static readonly Color Even = Color.white;
        public static readonly Color Idle = new(0.62f, 0.58f, 0.5f);

        public static Color Colour(UiRaid r)
        {
            CaptureState state = (CaptureState)r.captureState;
            if (state == CaptureState.Contested)
                return Even;
            if (state == CaptureState.Paused)
                return Idle;
            if (r.viewerSide == 0)
                return Even; // A viewer on neither side
            // Side 1 attacks and side 2 defends: Capturing favours side 1 and Reclaiming favours
            // side 2.
            int mine = state == CaptureState.Capturing ? 1 : 2;
            return mine == r.viewerSide ? Mine : Theirs;
        }

        public static string Variant(UiRaid r)
        {
            Color colour = Colour(r);
            if (colour == Theirs)
                return "red";
            // White stands for contested, paused and neutral alike.
            if (colour != Mine)
                return "white";

            SyncClan mine = ClanClient.Instance.MyClan();
            // A green that favours the viewer's own clan stays green; a viewer whose clan is on
            // neither tag gets blue.
            if (mine != null && (mine.tag == r.attackerTag || mine.tag == r.defenderTag))
                return "green";
            return "blue";
        }

        /// <summary>Whether the capture is paused.</summary>
        public static bool Stalled(UiRaid r) => r.captureState == (int)CaptureState.Paused;

        public static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    }
}
