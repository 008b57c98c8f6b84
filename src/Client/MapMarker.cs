using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// One thing that can be on the map, however it comes to be there. Every source hands the
    /// HUD markers of this one shape, and the HUD paints them without asking where they came from.
    /// </summary>
    public sealed class MapMarker
    {
        public MapMarkerType Type;
        /// <summary>
        /// Where the marker is right now, rather than where it was when something noticed it.
        /// </summary>
        public Func<Vector3> At;
        /// <summary>
        /// What the marker is for, written out for the label beside the pin.
        /// </summary>
        public string Label;
        public bool LiteralLabel;
        public string LabelKey;
        public string LabelFallback;
        public IReadOnlyDictionary<string, string> LabelArguments;
        /// <summary>Which overlay this marker is, where it is one.</summary>
        public MapOverlay Overlay;
        public bool Held;

        /// <summary>
        /// A marker's own identity, stable across frames, where it has one; null otherwise.
        /// </summary>
        public string Id;
        /// <summary>The marker's emblem and its colour, separately, where there are any.</summary>
        public int EmblemId;
        public int EmblemColour;
        /// <summary>
        /// A picture handed in for this marker; when set it is drawn instead of the shipped pin.
        /// </summary>
        public Sprite Sprite;
        /// <summary>This marker's place on the war map only, never a minimap pin.</summary>
        public bool WarMapOnly;

        public void SetLabel(TMPro.TMP_Text target)
        {
            // A key takes precedence over Label and LiteralLabel, which are then ignored.
            if (LabelKey != null)
            {
                I18n.LocalizationRuntime.SetFormattedText(target, LabelKey, LabelFallback, LabelArguments);
                return;
            }
            if (LiteralLabel) I18n.LocalizationRuntime.SetLiteralText(target, Label);
            else I18n.LocalizationRuntime.SetLocalizedText(target, Label);
        }

        public MapMarkerDef Def => MapMarkerDef.Of(Type);

        /// <summary>
        /// The kind by its icon and the colour by its variant, so the same icon is the same file.
        /// </summary>
        public string PinName => Def.Icon + "_" + Variant;

        /// <summary>
        /// The map pin's picture: the one handed in, or else the shipped pin (ClanArt.Pin).
        /// </summary>
        public Sprite Icon => Sprite != null ? Sprite : ClanArt.Pin(PinName);

        /// <summary>
        /// The colour the pin is tinted with at paint time.
        /// </summary>
        public Color Tint = Color.white;

        /// <summary>
        /// Icon asset suffix.
        /// </summary>
        public string Variant = "white";

        public float Dim = 1f;
    }
}
