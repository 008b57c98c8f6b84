namespace ClanWars.Model;

/// <summary>
/// One entry of the catalogue of Clan Emblems.
/// </summary>
public struct ClanEmblem
{
    /// <summary>The wire value, stable once issued.</summary>
    public int Id;

    /// <summary>Client-side atlas key.</summary>
    public string Key;

    /// <summary>What is shown to players.</summary>
    public string Name;
}
