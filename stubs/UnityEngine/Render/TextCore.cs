// Stand-in for UnityEngine.TextCore's GlyphMetrics and GlyphRect (used to build text sprite glyphs), written from the mod's calls.
namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;

        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance;
        }
    }

    public struct GlyphRect
    {
        public int x, y, width, height;

        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
