namespace ClanWars.Client;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>
/// Puts a clan's emblem in front of its tag wherever text shows <c>[tag]</c>, by
/// adding a TextMeshPro sprite tag in the clan's colour.
///
/// The emblems are built into a sprite asset of their own. Text in input fields
/// and on signs is left as it is.
/// </summary>
public static class EmblemText
{
    /// <summary>The name sprite tags use to find the emblems.</summary>
    private const string AssetName = "ClanWarsEmblems";
    private const int Cell = 64;
    private const int Cols = 6;
    /// <summary>How many decorated lines are kept before the cache is cleared.</summary>
    private const int CacheMost = 512;

    /// <summary>The emblem sprites, once made.</summary>
    private static TMP_SpriteAsset _asset;
    private static bool _tried, _broken, _stale = true;
    /// <summary>The longest among the clans' own tags, so a word longer than any of
    /// them is not looked up.</summary>
    private static int _longestTag;
    /// <summary>Each clan tag's emblem as text.</summary>
    private static readonly Dictionary<string, string> Glyphs =
        new(StringComparer.Ordinal);
    /// <summary>Lines already decorated, keyed by their undecorated text.</summary>
    private static readonly Dictionary<string, string> Done =
        new(StringComparer.Ordinal);
    /// <summary>Whether a text is one that must not be decorated, remembered per
    /// text.</summary>
    private static readonly Dictionary<int, bool> Plain = new();

    /// <summary>The clans' emblems were edited; redraw them and forget the words
    /// already drawn.</summary>
    public static void Invalidate() { _stale = true; Done.Clear(); Plain.Clear(); }

    /// <summary>An emblem drawn for a clan as text, or nothing when the emblem is
    /// absent or the font cannot draw it.</summary>
    public static string Glyph(int emblemId, int colourId)
    {
        if (!ClanEmblems.IsEmblem(emblemId) || !Ready()) return "";
        // Lightened toward white.
        Color ink = Color.Lerp(ClanColours.Of(colourId, new Color(0.91f, 0.88f, 0.78f)), Color.white, 0.3f);
        string hex = "#" + ColorUtility.ToHtmlStringRGB(ink);
        return "<color=" + hex + ">" +
               "<sprite=\"" + AssetName + "\" index=" + (emblemId - 1) + " tint=1></color>";
    }

    /// <summary>Puts each clan's emblem in front of its tag in a line.</summary>
    public static string Decorate(string line)
    {
        if (string.IsNullOrEmpty(line) || line.IndexOf('[') < 0) return line;
        if (_stale) Rebuild();
        // With no clan emblems to draw, a line is returned unchanged and not cached.
        if (Glyphs.Count == 0) return line;

        if (Done.TryGetValue(line, out string hit)) return hit;

        StringBuilder pasted = null;
        int copied = 0;
        for (int open = line.IndexOf('['); open >= 0; open = line.IndexOf('[', open + 1))
        {
            int close = line.IndexOf(']', open + 1);
            // An opening bracket with no closing one after it ends the scan, since no later tag
            // can close either.
            if (close < 0) break;

            int length = close - open - 1;
            // Empty tags and ones longer than any clan's tag are skipped without a lookup.
            if (length < 1 || length > _longestTag
                || !Glyphs.TryGetValue(line.Substring(open + 1, length), out var glyph))
                continue;

            // A tag already preceded by its emblem has been decorated before.
            if (open >= glyph.Length
                && string.CompareOrdinal(line, open - glyph.Length, glyph, 0, glyph.Length) == 0)
                continue;

            pasted ??= new StringBuilder(line.Length + 96);
            pasted.Append(line, copied, open - copied).Append(glyph);
            // The tag itself is not copied yet; copied points at its bracket so the next append
            // starts there.
            copied = open;
        }

        string done = pasted == null ? line : pasted.Append(line, copied, line.Length - copied).ToString();
        // The cache is emptied outright at 512 lines, so it cannot grow without end.
        if (Done.Count >= CacheMost) Done.Clear();
        Done[line] = done;
        return done;
    }

    /// <summary>Collects each clan's tag with its emblem.</summary>
    private static void Rebuild()
    {
        // Cleared first, so a failure partway leaves the half-built table until the next
        // Invalidate.
        _stale = false;
        Glyphs.Clear();
        _longestTag = 0;
        ClanClient client = ClanClient.Instance;
        if (client == null) return;
        foreach (SyncClan clan in client.AllClans())
        {
            if (clan == null || string.IsNullOrEmpty(clan.tag) || !ClanEmblems.IsEmblem(clan.emblemId)) continue;
            string glyph = Glyph(clan.emblemId, clan.colourId);
            if (glyph.Length == 0)
            {
                // Emblems cannot be drawn at all.
                return;
            }

            Glyphs[clan.tag] = glyph;
            _longestTag = Math.Max(_longestTag, clan.tag.Length);
        }
    }

    internal static void Prepare(TMP_Text text, ref string value)
    {
        if (_broken || text == null || !text.richText || string.IsNullOrEmpty(value)
            || value.IndexOf('[') < 0) return;
        try
        {
            string decorated = Decorate(value);
            // A string can contain a bracket without containing a tag; only a
            // different string needs the answer.
            if (ReferenceEquals(decorated, value) || decorated == value) return;

            // Text of an input field and of a sign is left as typed.
            int id = text.GetInstanceID();
            // Whether a text is plain is worked out once per text object, since searching its
            // parents on every set would cost each frame.
            if (!Plain.TryGetValue(id, out bool plain))
            {
                TMP_InputField field = text.GetComponentInParent<TMP_InputField>(true);
                plain = (field != null && (ReferenceEquals(field.textComponent, text) || ReferenceEquals(field.placeholder, text)))
                        || text.GetComponentInParent<Sign>(true) != null;
                Plain[id] = plain;
            }
            // Plain text keeps the value it was given; all others take the emblems.
            if (!plain) value = decorated;
        }
        catch (Exception ex)
        {
            // After one failure, every later text is left as given for the rest of the session.
            _broken = true;
            Log.Warn("Clan emblems are left out of text from now on: " + ex.Message);
        }
    }

    private static bool Ready()
    {
        if (_asset != null) return true;
        if (_tried) return false;
        _tried = true;
        try { Build(); }
        catch (Exception ex) { Log.Warn("Clan emblems could not be made for text: " + ex.Message); _asset = null; }
        return _asset != null;
    }

    private static void Build()
    {
        Texture2D atlas = ClanArt.Texture("emblems/cw_emblem_atlas.png", false);
        if (atlas == null) return;

        Shader shader = Shader.Find("TextMeshPro/Sprite")
                        ?? Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>()
                            .Select(a => a != null && a.material != null ? a.material.shader : null)
                            .FirstOrDefault(s => s != null);
        if (shader == null)
        {
            Log.Warn("No text sprite shader was found, so clan emblems are left out of text.");
            return;
        }

        var version = AccessTools.Field(typeof(TMP_SpriteAsset), "m_Version");
        // Without the version field the emblems are not built at all.
        if (version == null)
        {
            Log.Warn("The text sprite format could not be set, so clan emblems are left out of text.");
            return;
        }

        int width = atlas.width;
        int height = atlas.height;
        Texture2D sheet = new(width, height, TextureFormat.RGBA32, 3, false)
        {
            name = AssetName,
            wrapMode = TextureWrapMode.Clamp,
        };
        sheet.SetPixels32(atlas.GetPixels32());
        // Mipmaps are made before the CPU copy is dropped.
        sheet.Apply(true, true);

        Material material = new(shader) { name = AssetName, hideFlags = HideFlags.HideAndDontSave };
        material.SetTexture(ShaderUtilities.ID_MainTex, sheet);

        TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        asset.name = AssetName;
        asset.hideFlags = HideFlags.HideAndDontSave;
        version.SetValue(asset, "1.1.0");

        asset.spriteSheet = sheet;
        asset.material = material;
        for (int i = 0; i < ClanEmblems.Count; i++)
        {
            int x = (i % Cols) * Cell;
            // Cells are counted from the atlas's top left in rows of six, while texture rows count
            // from the bottom: emblem 7 is at x 64, y height − 128.
            int y = height - (i / Cols + 1) * Cell;
            TMP_SpriteGlyph glyph = new((uint)i,
                new UnityEngine.TextCore.GlyphMetrics(Cell, Cell, 0f, Cell * 0.86f, Cell * 1.1f),
                new UnityEngine.TextCore.GlyphRect(x, y, Cell, Cell), 1f, 0);
            // Each emblem takes its own private use code point from U+E100 on, named after its
            // key.
            TMP_SpriteCharacter character = new((uint)(0xE100 + i), asset, glyph)
                { name = ClanEmblems.All[i].Key };
            character.scale = 1f;
            asset.spriteGlyphTable.Add(glyph);
            asset.spriteCharacterTable.Add(character);
        }
        asset.UpdateLookupTables();

        // A sprite tag finds its asset by a hash of the asset's name:
        //   hash = ((hash << 5) + hash) ^ ToUpperInvariant(name[i])
        int hash = 0;
        foreach (char c in AssetName)
            hash = ((hash << 5) + hash) ^ char.ToUpperInvariant(c);
        asset.hashCode = hash;

        // Registered under that hash so a tag naming the asset finds it.
        MaterialReferenceManager.AddSpriteAsset(hash, asset);
        _asset = asset;
    }
}

[HarmonyPatch(typeof(TMP_Text), nameof(TMP_Text.text), MethodType.Setter)]
internal static class EmblemTextPatch
{
    /// <summary>
    /// Low priority makes this prefix run after most others, so the emblems go into the text those
    /// set.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(TMP_Text __instance, ref string value) => EmblemText.Prepare(__instance, ref value);
}
