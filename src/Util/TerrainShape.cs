using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Util
{
  /// <summary>
  /// Writes terrain as a delta on top of the generated terrain, saved through the
  /// terrain compiler so it reaches other players through the game's own zone sync.
  /// Every heightmap within reach is shaped, since a change may cross zone borders.
  /// </summary>
  public static class TerrainShape
  {
    /// <summary>
    /// Returns the wanted absolute height at world (x, z), or null to leave that vertex alone.
    /// current is the existing delta, not the height.
    /// </summary>
    public delegate float? Shaper(float x, float z, float natural, float current);

    /// <summary>
    /// If any of these private members is missing, Apply returns false on every call, with one
    /// warning.
    /// </summary>
    private static readonly FieldInfo HeightsF = AccessTools.Field(typeof(Heightmap), "m_heights");
    private static readonly FieldInfo MapWidthF = AccessTools.Field(typeof(Heightmap), "m_width");
    private static readonly FieldInfo ScaleF = AccessTools.Field(typeof(Heightmap), "m_scale");
    private static readonly FieldInfo LevelF = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo SmoothF = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo ModifiedF = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
    private static readonly FieldInfo InitialisedF = AccessTools.Field(typeof(TerrainComp), "m_initialized");
    private static readonly FieldInfo ViewF = AccessTools.Field(typeof(TerrainComp), "m_nview");
    private static readonly MethodInfo SaveM = AccessTools.Method(typeof(TerrainComp), "Save");
    private static readonly MethodInfo PokeM = AccessTools.Method(typeof(Heightmap), "Poke");
    private static bool _complained;

    /// <summary>
    /// Shape every heightmap within reach.  The delta is applied AND saved, then the
    /// heightmaps are poked to rebuild.
    /// Returns false untouched when any of it is not ready - the caller retries.
    /// </summary>
    public static bool Apply(Vector3 centre, float radius, Shaper shape)
    {
      if (HeightsF == null || MapWidthF == null || ScaleF == null || LevelF == null || SmoothF == null ||
          ModifiedF == null || InitialisedF == null || ViewF == null || SaveM == null || PokeM == null)
      {
        // Warns once per process; the flag is never reset.
        if (!_complained)
        {
          _complained = true;
          WorldHealth.Off("relic craters and moshpit floors");
          Log.Warn(I18n.LocalizationRuntime.Diagnostic("diagnostic.terrain.unsupported"));
        }
        return false;
      }

      if (!AreaReady(centre, radius)) return false;
      var maps = new List<Heightmap>();
      Heightmap.FindHeightmap(centre, radius, maps);
      if (maps.Count == 0) return false;

      var comps = new List<TerrainComp>();
      var ready = true;
      foreach (var map in maps)
      {
        var comp = map != null ? map.GetAndCreateTerrainCompiler() : null;
        var view = comp != null ? ViewF.GetValue(comp) as ZNetView : null;
        // A map that is not ready does not stop the loop, so ownership of the others is still
        // claimed in this pass.
        if (comp == null || view == null || !view.IsValid() || !(InitialisedF.GetValue(comp) is bool initialised) || !initialised)
        {
          ready = false;
          continue;
        }
        // Shaping only proceeds as owner. Ownership is asked for now, and a later retry does the
        // work.
        if (!view.IsOwner()) { view.ClaimOwnership(); ready = false; continue; }
        comps.Add(comp);
      }
      // All or nothing: past this point comps lines up index for index with maps.
      if (!ready) return false;

      // Every map is shaped before any is saved.
      for (var i = 0; i < maps.Count; i++) Shape(maps[i], comps[i], centre, radius, shape);
      for (var i = 0; i < maps.Count; i++)
      {
        SaveM.Invoke(comps[i], new object[] { false });
        PokeM.Invoke(maps[i], new object[] { 1, false });
      }
      // Reset the grass in the shaped area so it follows the new terrain.
      if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(centre, radius);
      return true;
    }

    /// <summary>
    /// A shaped area is not "loaded" until every zone touched is loaded and its area is ready.
    /// </summary>
    private static bool AreaReady(Vector3 centre, float radius)
    {
      var zs = ZoneSystem.instance;
      var scene = ZNetScene.instance;
      if (zs == null || scene == null) return false;

      // The zones cover the square around the circle, ends inclusive. World z maps to zone y.
      var min = ZoneSystem.GetZone(new Vector3(centre.x - radius, 0, centre.z - radius));
      var max = ZoneSystem.GetZone(new Vector3(centre.x + radius, 0, centre.z + radius));
      for (var zx = min.x; zx <= max.x; zx++)
        for (var zy = min.y; zy <= max.y; zy++)
        {
          var zone = new Vector2s(zx, zy);
          if (!zs.IsZoneLoaded(zone) || !scene.IsAreaReady(ZoneSystem.GetZonePos(zone))) return false;
        }
      return true;
    }
    private static void Shape(Heightmap map, TerrainComp comp, Vector3 centre, float radius, Shaper shape)
    {
      int width = (int)MapWidthF.GetValue(map);
      float scale = (float)ScaleF.GetValue(map);
      var levels = LevelF.GetValue(comp) as float[];
      var smooths = SmoothF.GetValue(comp) as float[];
      var modified = ModifiedF.GetValue(comp) as bool[];
      // A map whose fields have unexpected types is skipped without a warning.
      if (!(HeightsF.GetValue(map) is List<float> heights) || levels == null || smooths == null || modified == null || scale <= 0f) return;

      // A width of 64 gives 65 vertices per row and half 32, so vertex (x, z) is at index z*65 +
      // x.
      int w = width + 1, half = width / 2;
      // The heightmap's position is its centre vertex, so a world point lands on
      // vertex (floor(dx/scale + 1/2) + half).
      Vector3 origin = map.transform.position;
      // With scale 1, a centre 3.6 east of the origin lands on floor(4.1) + 32 = vertex 36.
      int cx = Mathf.FloorToInt((centre.x - origin.x) / scale + 0.5f) + half;
      int cz = Mathf.FloorToInt((centre.z - origin.z) / scale + 0.5f) + half;
      // Generous by one vertex.
      int reach = Mathf.CeilToInt(radius / scale) + 1;

      // Clamped to this map's vertices; neighbouring maps shape their own share.
      for (int z = Mathf.Max(0, cz - reach); z <= Mathf.Min(width, cz + reach); z++)
        for (int x = Mathf.Max(0, cx - reach); x <= Mathf.Min(width, cx + reach); x++)
        {
          float px = origin.x + (x - half) * scale, pz = origin.z + (z - half) * scale;
          // Only vertices within the radius.
          if ((px - centre.x) * (px - centre.x) + (pz - centre.z) * (pz - centre.z) > radius * radius) continue;

          int i = z * w + x;
          if (i >= heights.Count || i >= levels.Length || i >= smooths.Length || i >= modified.Length) continue;

          float level = TerrainChange.Changed(levels[i], smooths[i]);
          // natural is the stored height less the clamped delta.
          float natural = heights[i] - level;
          float? wanted = shape(px, pz, natural, level);
          if (!wanted.HasValue) continue;
          // The result is clamped: natural 10 and wanted 25 give delta 8, so the height becomes
          // 18.
          levels[i] = TerrainChange.LevelFor(wanted.Value, natural);
          // Zeroing smooth leaves the whole delta in level.
          smooths[i] = 0f;
          modified[i] = true;
        }
    }
  }
}
