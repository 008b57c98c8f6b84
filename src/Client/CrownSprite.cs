namespace ClanWars.Client;

using System;
using System.Linq;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;

/// <summary>
/// Exposes the champion's crown to the game's text as a TextMeshPro sprite, so
/// it can be placed beside a player's name.
///
/// The crown is drawn in gold in a sprite asset of its own. If it cannot be
/// made, its tag is empty and nothing is shown in its place.
/// </summary>
public static class CrownSprite
{
    private const string AssetName = "ClanWarsCrown";

    /// <summary>The crown has been read and added.</summary>
    private static TMP_SpriteAsset _asset;

    /// <summary>It has been tried and failed; do not redo it every frame.</summary>
    private static bool _tried;

    private static readonly Color32 Gold = new(242, 210, 122, 255);

    /// <summary>The crown, or nothing if it could not be made.</summary>
    public static string Tag => Ready() ? "<sprite=\"" + AssetName + "\" index=0>" : "";

    private static bool Ready()
    {
        if (_asset != null) return true;
        if (_tried) return false;
        // Marked before the attempt, so a failing build is tried once only and the tag stays empty
        // from then on.
        _tried = true;
        try { Build(); }
        catch (Exception ex) { Log.Warn("The champion's crown could not be made for name plates: " + ex.Message); _asset = null; }
        return _asset != null;
    }

    private static void Build()
    {
        Texture2D art = ClanArt.Texture("ui/icons/crown.png", false);
        if (art == null) return;

        Shader shader = Shader.Find("TextMeshPro/Sprite")
                        ?? Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>()
                            .Select(a => a != null && a.material != null ? a.material.shader : null)
                            .FirstOrDefault(s => s != null);
        if (shader == null)
        {
            Log.Warn("No text sprite shader was found, so the champion's crown is left out of name plates.");
            return;
        }

        int width = art.width;
        int height = art.height;
        Texture2D sheet = new(width, height, TextureFormat.RGBA32, false)
        {
            name = AssetName,
            wrapMode = TextureWrapMode.Clamp,
        };
        Color32[] pixels = art.GetPixels32();
        // Every pixel takes the gold colour and keeps only its own alpha, so the crown's shape
        // stays while its colours are lost.
        for (int i = 0; i < pixels.Length; i++)
        {
            byte strength = pixels[i].a;
            pixels[i] = new Color32(Gold.r, Gold.g, Gold.b, strength);
        }
        sheet.SetPixels32(pixels);
        // The pixels are uploaded and the CPU copy dropped, so the sheet cannot be read back
        // afterwards.
        sheet.Apply(false, true);

        Material material = new(shader) { name = AssetName, hideFlags = HideFlags.HideAndDontSave };
        material.SetTexture(ShaderUtilities.ID_MainTex, sheet);

        TMP_SpriteAsset asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        asset.name = AssetName;
        asset.hideFlags = HideFlags.HideAndDontSave;
        // The version field is written by reflection and skipped when it does not exist.
        AccessTools.Field(typeof(TMP_Asset), "m_Version")?.SetValue(asset, "1.1.0");
        asset.spriteSheet = sheet;
        asset.material = material;

        TMP_SpriteGlyph glyph = new(0,
            new UnityEngine.TextCore.GlyphMetrics(width, height, 0f, height * 0.85f, width),
            new UnityEngine.TextCore.GlyphRect(0, 0, width, height), 1f, 0);
        // The character takes a private use code point so it cannot clash with a real letter.
        TMP_SpriteCharacter character = new(0xE000, asset, glyph) { name = "crown" };
        character.scale = 1f;
        asset.spriteGlyphTable.Add(glyph);
        asset.spriteCharacterTable.Add(character);
        asset.UpdateLookupTables();

        // A sprite tag finds its asset by a hash of the asset's name, folded to
        // upper case one character at a time.
        int hash = TagHash(AssetName);
        asset.hashCode = hash;

        // Registered under that hash so a tag naming the asset finds it.
        MaterialReferenceManager.AddSpriteAsset(hash, asset);
        _asset = asset;
    }

    private static int TagHash(string name)
    {
        int hash = 0;
        // Multiplies by 33 and xors in each upper case character, so the tag's name is matched
        // without regard to case.
        foreach (char c in name)
            hash = ((hash << 5) + hash) ^ char.ToUpperInvariant(c);
        return hash;
    }
}
