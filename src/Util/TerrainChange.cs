using UnityEngine;

namespace ClanWars.Util
{
  /// <summary>
  /// A terrain change is one signed vertical delta per vertex.  Positive raises, negative
  /// lowers; the combined delta is always kept within plus or minus MaxChange.
  /// </summary>
  public static class TerrainChange
  {
    /// <summary>
    /// Both directions clamp to this: level 6 with smooth 5 counts as 8.
    /// </summary>
    public const float MaxChange = 8f;

    public static float Changed(float level, float smooth) => Mathf.Clamp(level + smooth, -MaxChange, MaxChange);
    public static float Natural(float height, float level, float smooth) => height - Changed(level, smooth);
    public static float LevelFor(float wanted, float natural) => Mathf.Clamp(wanted - natural, -MaxChange, MaxChange);
  }
}
