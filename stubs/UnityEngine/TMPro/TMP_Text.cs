// Stand-in for TextMeshPro's text components (TMP_Text, TextMeshProUGUI, TextMeshPro) and its text enums, written from the mod's calls.
// Text, colour, size and layout settings are plain members so a built window can be read back; GetPreferredValues gives a rough
// size estimate (half an em per character, 1.2 em per line). TMP_Text.text's setter is a Harmony target, so it is not inlined.
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, BottomRight = 1028,
        MidlineLeft = 4097,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        protected string m_text = "";

        public string text
        {
            get => m_text;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public Bounds textBounds
        {
            // The box is always centred on the origin and sized from the rough estimate;
            // TextMeshPro measures the laid-out glyphs, so there the position depends on
            // alignment.
            get { var s = GetPreferredValues(text); return new Bounds(Vector3.zero, new Vector3(s.x, s.y, 0f)); }
        }

        public float preferredHeight => GetPreferredValues(text, rectTransform != null ? rectTransform.rect.width : 0f, float.PositiveInfinity).y;

        /// <summary>
        /// Does nothing here; TextMeshPro regenerates the text mesh and its layout information.
        /// </summary>
        public void ForceMeshUpdate() { }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>
        /// Font metrics, fontStyle, auto-sizing and overflowMode play no part in this estimate,
        /// whereas TextMeshPro lays out the font's actual glyphs.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            float em = fontSize, charW = em * 0.5f + characterSpacing * em * 0.01f, lineH = em * 1.2f;
            float widest = 0f;
            int lines = 0;
            foreach (var raw in plain.Split('\n'))
            {
                float w = raw.Length * charW;
                int count = 1;
                if (enableWordWrapping && width > 0f && !float.IsInfinity(width) && w > width)
                {
                    count = (int)Math.Ceiling(w / width);
                    w = width;
                }
                widest = Math.Max(widest, w);
                lines += count;
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineH + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
