/*
 * Defines the fixed tables of relic types and of the bosses whose kills spawn them, plus the
 * serializable records that track relics, kills and reward clocks, and flattened copies of them
 * for the UI. RelicDef and BossDef can only be built through private constructors into their
 * static All arrays. Lookups scan those arrays in order, case-insensitively. BossDef refers to its
 * default relics by RelicDef.Key strings, so renaming a relic key must be matched in the boss
 * table. RelicRecord stores its enums as ints and exposes typed properties over them.
 */
using System;

namespace ClanWars.Model
{
    /// <summary>A relic trinket type. Prefab is the stable asset identity;
    /// Name is only for display and chat.</summary>
    public sealed class RelicDef
    {
        /// <summary>
        /// Matched case-insensitively by ByKey and used to build Prefab, so changing a key also
        /// changes the relic's asset identity.
        /// </summary>
        public readonly string Key;
        public readonly string Prefab;
        public readonly string Name;
        public readonly RelicCategory Category;

        private RelicDef(string key, string name, RelicCategory category)
        {
            Key = key;
            // The prefab name is derived from the key; for example, key "Ullr" gives
            // "CW_Relic_Ullr".
            Prefab = "CW_Relic_" + key;
            Name = name;
            Category = category;
        }

        public static RelicDef ByKey(string key)
        {
            // Null or empty input returns null before Trim runs. A whitespace-only key trims to
            // empty, matches no entry, and also returns null.
            if (string.IsNullOrEmpty(key)) return null;
            // The input is trimmed but the stored key is not, and the first match in table order
            // wins.
            foreach (RelicDef def in All)
                if (string.Equals(def.Key, key.Trim(), StringComparison.OrdinalIgnoreCase)) return def;
            return null;
        }

        public static RelicDef ByPrefab(string prefab)
        {
            // Unlike ByKey, the prefab is not trimmed, so surrounding whitespace makes the lookup
            // fail.
            if (string.IsNullOrEmpty(prefab)) return null;
            foreach (RelicDef def in All)
                if (string.Equals(def.Prefab, prefab, StringComparison.OrdinalIgnoreCase)) return def;
            return null;
        }

        /// <summary>
        /// Sixteen entries: eight Military and eight Economic, one of each per boss in BossDef.All.
        /// </summary>
        public static readonly RelicDef[] All =
        {
            new RelicDef("Ullr",     "Ullr's Trinket",     RelicCategory.Military),
            new RelicDef("Loki",     "Loki's Trinket",     RelicCategory.Military),
            new RelicDef("Tyr",      "Týr's Trinket",      RelicCategory.Military),
            new RelicDef("Thor",     "Thor's Trinket",     RelicCategory.Military),
            new RelicDef("Freyja",   "Freyja's Trinket",   RelicCategory.Military),
            new RelicDef("Heimdall", "Heimdall's Trinket", RelicCategory.Military),
            new RelicDef("Baldr",    "Baldr's Trinket",    RelicCategory.Military),
            new RelicDef("Skadi",    "Skaði's Trinket",    RelicCategory.Military),
            new RelicDef("Vidarr",   "Víðarr's Trinket",   RelicCategory.Economic),
            new RelicDef("Gefjon",   "Gefjon's Trinket",   RelicCategory.Economic),
            new RelicDef("Jord",     "Jörð's Trinket",     RelicCategory.Economic),
            new RelicDef("Njord",    "Njörðr's Trinket",   RelicCategory.Economic),
            new RelicDef("Frigg",    "Frigg's Trinket",    RelicCategory.Economic),
            new RelicDef("Idunn",    "Iðunn's Trinket",    RelicCategory.Economic),
            new RelicDef("Aegir",    "Ægir's Trinket",     RelicCategory.Economic),
            new RelicDef("Mimir",    "Mímir's Trinket",    RelicCategory.Economic)
        };
    }

    /// <summary>A boss-kill spawn rule: the boss's default relics, biome and
    /// spawn window.</summary>
    public sealed class BossDef
    {
        public const int BattleAges = 5;

        public readonly string Key;
        public readonly string Name;
        /// <summary>
        /// The in-game boss prefab, which can differ from Key, as with Elder and "gd_king".
        /// </summary>
        public readonly string DefaultPrefab;
        /// <summary>
        /// DefaultMilitary and DefaultEconomic hold RelicDef.Key values, not prefabs or display
        /// names.
        /// </summary>
        public readonly string DefaultMilitary;
        public readonly string DefaultEconomic;
        public readonly string DefaultBiome;
        /// <summary>
        /// In every table entry DefaultMin is below DefaultMax, and both are whole numbers stored
        /// as floats.
        /// </summary>
        public readonly float DefaultMin;
        public readonly float DefaultMax;

        private BossDef(string key, string name, string prefab, string military, string economic, string biome,
            float min, float max)
        {
            Key = key; Name = name; DefaultPrefab = prefab; DefaultMilitary = military; DefaultEconomic = economic;
            DefaultBiome = biome; DefaultMin = min; DefaultMax = max;
        }

        /// <summary>
        /// There is no null check or trimming here. A null key compares unequal to every entry, so
        /// it returns null rather than throwing.
        /// </summary>
        public static BossDef ByKey(string key)
        {
            foreach (BossDef def in All)
                if (string.Equals(def.Key, key, StringComparison.OrdinalIgnoreCase)) return def;
            return null;
        }

        /// <summary>
        /// Queen and Fader share one min/max window, and Fader and Kall both use DeepNorth.
        /// </summary>
        public static readonly BossDef[] All =
        {
            new BossDef("Eikthyr",  "Eikthyr",            "Eikthyr",         "Ullr",     "Vidarr",   "BlackForest", 1000f, 2000f),
            new BossDef("Elder",    "The Elder",          "gd_king",         "Loki",     "Gefjon",   "Swamp",       2000f, 3000f),
            new BossDef("Bonemass", "Bonemass",           "Bonemass",        "Tyr",      "Jord",     "Mountain",    3000f, 4000f),
            new BossDef("Moder",    "Moder",              "Dragon",          "Thor",     "Njord",    "Plains",      4000f, 5000f),
            new BossDef("Yagluth",  "Yagluth",            "GoblinKing",      "Freyja",   "Frigg",    "Mistlands",   5000f, 6000f),
            new BossDef("Queen",    "The Queen",          "SeekerQueen",     "Heimdall", "Idunn",    "AshLands",    8000f, 9500f),
            new BossDef("Fader",    "Fader",              "Fader",           "Baldr",    "Aegir",    "DeepNorth",   8000f, 9500f),
            new BossDef("Kall",     "Kall Fimbulbringer", "FrozenKing_p3",   "Skadi",    "Mimir",    "DeepNorth",   8500f, 9800f)
        };
    }

    /// <summary>A relic's authoritative record. Where it is, who holds it, what it
    /// is worth.</summary>
    [Serializable]
    public class RelicRecord
    {
        public string key;
        public string instanceId;
        public string sourceBoss;          // BossDef.Key
        /// <summary>
        /// Raw int behind the Lifecycle property.
        /// </summary>
        public int    lifecycle;           // RelicLifecycle
        public string spawnBiome;
        public float  spawnX, spawnY, spawnZ;
        public long   spawnedAt;
        public long   protectionEnd;
        /// <summary>
        /// Raw int behind the Place property.
        /// </summary>
        public int    place;               // RelicPlace
        public long   holderId;
        public string holderName;
        public float  lastX, lastY, lastZ; // last seen position
        public long   lastSeenAt;
        public long   missingSince;
        public bool   claimAnnounced;
        public bool   spotSettled;
        public bool   impactMarked;

        /// <summary>
        /// These four fields are excluded from serialization, so they carry only in-memory state
        /// for the current session.
        /// </summary>
        [NonSerialized] public long objUser;
        [NonSerialized] public uint objId;
        [NonSerialized] public long conflictSince;
        [NonSerialized] public long fadeUntil;

        /// <summary>
        /// The casts do no range check, so a stored int outside the enum yields an undefined enum
        /// value without error.
        /// </summary>
        public RelicLifecycle Lifecycle { get => (RelicLifecycle)lifecycle; set => lifecycle = (int)value; }
        public RelicPlace     Place     { get => (RelicPlace)place;         set => place = (int)value; }
    }

    /// <summary>One boss kill and the relics it spawned.</summary>
    [Serializable]
    public class BossKillRecord
    {
        public string id;
        public string boss;               // BossDef.Key
        public long   at;
        public int    day;
        /// <summary>
        /// Free-form strings are copied unchanged into UiBossKill.
        /// </summary>
        public string present;
        public string destination;
        public string military;           // relic key
        public bool   militarySpawned;
        public string economic;
        public bool   economicSpawned;
        public string outcome;
    }

    /// <summary>Per-boss reward clock.</summary>
    [Serializable]
    public class BossRewardTime
    {
        /// <summary>
        /// The boss field holds a BossDef.Key.
        /// </summary>
        public string boss;
        public long   at;
    }

    // ============================================================
    // UI projections
    // ============================================================

    [Serializable]
    public class UiRelic
    {
        /// <summary>
        /// A flattened relic view for display; exists lets a slot be listed even when no relic
        /// record backs it.
        /// </summary>
        public string key;
        public bool   exists;
        public string sourceBoss;
        public int    lifecycle;
        public int    place;
        public string holderName;
        public long   holderId;
        public long   protectionLeft;   // seconds
        /// <summary>
        /// Only the horizontal position is projected, truncated to ints, and the height is dropped.
        /// </summary>
        public int    x, z;
    }

    [Serializable]
    public class UiBoss
    {
        public string key;
        public string name;
        public bool   enabled;
        public string biome;
        /// <summary>
        /// Ints here, although BossDef keeps its defaults as floats.
        /// </summary>
        public int    min, max;
        public string military;
        public string economic;
        public long   militarySeconds;  // remaining
        public long   economicSeconds;
        public long   cooldownLeft;
    }

    [Serializable]
    public class UiBossKill
    {
        /// <summary>
        /// Mirrors BossKillRecord field for field, except that the kill id is left out.
        /// </summary>
        public long   at;
        public int    day;
        public string boss;
        public string present;
        public string destination;
        public string military;
        public bool   militarySpawned;
        public string economic;
        public bool   economicSpawned;
        public string outcome;
    }
}
