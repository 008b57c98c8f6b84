/*
 * Holds a fixed palette of fifteen clan colours and maps a colour id to its colour, name, hex code
 * or trim. Each lookup checks the id with IsColour first and falls back when it fails: a default
 * struct, the caller's colour, "no colour" or null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ClanWars.Model
{
    // A clan's colour. Ids run from one to fifteen; None (zero) means no colour was chosen.
    public struct ClanColour
    {
        public int Id;
        public string Name;
        public Color Colour;

        /// <summary>
        /// ToHtmlStringRGB leaves out alpha, so this gives "#RRGGBB".
        /// </summary>
        public string Hex => "#" + ColorUtility.ToHtmlStringRGB(Colour);
    }

    public static class ClanColours
    {
        private static ClanColour Make(int id, string name, byte r, byte g, byte b) =>
            new ClanColour { Id = id, Name = name, Colour = new Color32(r, g, b, 255) };

        public const int None = 0;
        public const int Count = 15;

        /// <summary>
        /// Each entry must sit at position id minus one, because every lookup reads All[id - 1].
        /// </summary>
        public static readonly ClanColour[] All =
        {
            Make(1,  "Oxblood",    143,  60,  60),
            Make(2,  "Ember",      189, 121,  53),
            Make(3,  "Amber",      184, 167,  55),
            Make(4,  "Moss",       110, 148,  67),
            Make(5,  "Pine",        58, 115,  77),
            Make(6,  "Verdigris",   73, 153, 142),
            Make(7,  "Sky",        101, 156, 184),
            Make(8,  "Woad",        59,  86, 148),
            Make(9,  "Indigo",      85,  67, 128),
            Make(10, "Heather",    134,  79, 143),
            Make(11, "Plum",       148,  77, 122),
            Make(12, "Rose",       179, 104, 117),
            Make(13, "Bone",       217, 207, 182),
            Make(14, "Iron",       126, 132, 138),
            Make(15, "Charcoal",    35,  40,  43)
        };

        /// <summary>
        /// None (zero), negative ids and ids above Count all fail here.
        /// </summary>
        public static bool IsColour(int id) => id >= 1 && id <= Count;

        public static bool TryGet(int id, out ClanColour colour)
        {
            if (IsColour(id)) { colour = All[id - 1]; return true; }
            colour = default;
            return false;
        }

        public static Color Of(int id, Color fallback) => IsColour(id) ? All[id - 1].Colour : fallback;

        public static string NameOf(int id) => IsColour(id) ? All[id - 1].Name : "no colour";

        public static string HexOf(int id) => IsColour(id) ? All[id - 1].Hex : null;

        // A dark trim on bright colours and a light one on the rest, chosen by luminance.
        public static Color TrimFor(int id)
        {
            // An unknown id is treated as grey (0.5 in each channel), which gives a luminance of
            // 0.5 and so a light trim.
            Color c = Of(id, Color.grey);
            // Bone (217, 207, 182) gives about 0.81 and gets the dark trim. Charcoal gives about
            // 0.15 and gets the light one.
            float luminance = (c.r * 0.299f) + (c.g * 0.587f) + (c.b * 0.114f);
            return luminance > 0.55f
                ? new Color(0.1f, 0.1f, 0.12f)
                : new Color(0.92f, 0.93f, 0.95f);
        }

        public static IEnumerable<ClanColour> Palette => All;
    }
}
