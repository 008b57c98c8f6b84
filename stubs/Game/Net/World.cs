// Stand-in for the game's world and terrain classes (assembly_valheim): WorldGenerator, Heightmap, TerrainComp,
// TerrainOp, TerrainModifier, ClutterSystem, EnvMan, RandEventSystem, RandomEvent, LiquidType, written from the
// mod's calls. The land is a flat meadow at height 32 (above m_waterLevel 30), or rings of biomes, as the host sets it.
using System.Collections.Generic;
using UnityEngine;

public enum LiquidType { Water, Tar, Lava }

public class WorldGenerator
{
    public static WorldGenerator instance;
    public float m_height = 32f;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public WorldGenerator() { instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    // Rings of land around the world's centre, inner first (outer radius, biome); past the last, or with none, m_biome.
    public readonly List<KeyValuePair<float, Heightmap.Biome>> m_rings = new List<KeyValuePair<float, Heightmap.Biome>>();
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy);
        foreach (var ring in m_rings) if (d < ring.Key) return ring.Value;
        return m_biome;
    }
    /// <summary>
    /// Every point gets the same height, m_height, in this stub, unlike the game's generator, which
    /// gives each position its own height.
    /// </summary>
    public float GetHeight(float wx, float wy) => m_height;
    public float GetHeight(float wx, float wy, out Color mask) { mask = new Color(0f, 0f, 0f, 0f); return m_height; }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public GameObject m_terrainCompilerPrefab;
    private List<float> m_heights = new List<float>();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_cultivated;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var map in s_heightmaps)
        {
            Vector3 p = map.transform.position;
            float half = map.m_width * map.m_scale * 0.5f + radius;
            if (Mathf.Abs(point.x - p.x) <= half && Mathf.Abs(point.z - p.z) <= half) heightmaps.Add(map);
        }
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var map in s_heightmaps) if (map.IsPointInside(point)) return map;
        return null;
    }

    /// <summary>
    /// The position is ignored here and the one m_cultivated flag answers for the whole map, unlike
    /// the game, which looks up the cultivation at that point.
    /// </summary>
    public bool IsCultivated(Vector3 worldPos) => m_cultivated;

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z) : 0f;
        return WorldGenerator.instance != null;
    }

    public float GetHeight(int x, int y)
    {
        int i = y * (m_width + 1) + x;
        return i >= 0 && i < m_heights.Count ? m_heights[i] : 0f;
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        Vector3 p = transform.position;
        float half = m_width * m_scale * 0.5f;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    /// <summary>
    /// In this stub this only returns a TerrainComp already on this object, or null, unlike the
    /// game, which creates one from m_terrainCompilerPrefab when there is none.
    /// </summary>
    public TerrainComp GetAndCreateTerrainCompiler() => GetComponent<TerrainComp>();

    private void Poke(int pass, bool delayed) { }
}

public class TerrainComp : MonoBehaviour
{
    private ZNetView m_nview;
    private bool m_initialized;
    private float[] m_levelDelta = new float[65 * 65];
    private float[] m_smoothDelta = new float[65 * 65];
    private bool[] m_modifiedHeight = new bool[65 * 65];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_initialized = true;
    }

    private void Save(bool delayed) { }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_square = true;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 5f;
        public float m_paintStrength = 0.5f;
    }

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// Empty in this stub, so no grass is cleared or regrown, unlike the game, which resets the
    /// grass within the radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public int m_day;
    private void Awake() { instance = this; }
    public int GetDay() => m_day;
}

public class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_randomEvent;
    private RandomEvent m_bossEvent;
    private void Awake() { instance = this; }
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent GetBossEvent() => m_bossEvent;
    public void SetRandomEvent(RandomEvent ev) => m_randomEvent = ev;
    public void SetBossEvent(RandomEvent ev) => m_bossEvent = ev;
}
