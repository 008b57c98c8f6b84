namespace ClanWars.Moshpits;

/// <summary>The runes carved on the Vegvisir's faces, as an alpha mask.</summary>
public static class RuneCarving
{
    /// <summary>The rune alpha, 0 to 1, for a face of w by h pixels: a blank face.</summary>
    public static float[,] Mask(int w, int h, int seed) => new float[w, h];
}
