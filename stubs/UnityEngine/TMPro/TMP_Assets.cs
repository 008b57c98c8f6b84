// Stand-in for TextMeshPro's assets (TMP_Asset, TMP_FontAsset, TMP_SpriteAsset with its glyphs and characters), ShaderUtilities and
// MaterialReferenceManager, written from the mod's calls. Assets keep their tables in plain lists; the manager keeps sprite assets by hash.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        private string m_Version;

        public int hashCode;
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_SpriteAsset : TMP_Asset
    {
        private readonly Dictionary<uint, int> _byUnicode = new Dictionary<uint, int>();
        private readonly Dictionary<string, int> _byName = new Dictionary<string, int>();

        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();

        public void UpdateLookupTables()
        {
            _byUnicode.Clear();
            _byName.Clear();
            for (int i = 0; i < spriteCharacterTable.Count; i++)
            {
                var c = spriteCharacterTable[i];
                if (c == null) continue;
                _byUnicode[c.unicode] = i;
                if (!string.IsNullOrEmpty(c.name)) _byName[c.name] = i;
            }
        }
    }

    public class TMP_SpriteGlyph
    {
        internal uint index;
        internal GlyphMetrics metrics;
        internal GlyphRect glyphRect;
        internal float scale;
        internal int atlasIndex;

        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index; this.metrics = metrics; this.glyphRect = glyphRect; this.scale = scale; this.atlasIndex = atlasIndex;
        }
    }

    public class TMP_SpriteCharacter
    {
        internal uint unicode;
        internal TMP_SpriteAsset textAsset;
        internal TMP_SpriteGlyph glyph;
        public string name;
        public float scale = 1f;

        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode; textAsset = spriteAsset; this.glyph = glyph;
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex => Shader.PropertyToID("_MainTex");
    }

    public class MaterialReferenceManager
    {
        private static readonly Dictionary<int, TMP_SpriteAsset> SpriteAssets = new Dictionary<int, TMP_SpriteAsset>();

        /// <summary>
        /// A repeated hash replaces the earlier asset here. TextMeshPro keeps the first asset
        /// registered under a hash and also records that asset's material.
        /// </summary>
        public static void AddSpriteAsset(int hashCode, TMP_SpriteAsset spriteAsset) => SpriteAssets[hashCode] = spriteAsset;
    }
}
