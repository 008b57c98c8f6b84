/*
 * Binds the Odin relic settings to a BepInEx config file and answers lookups against them. The
 * settings are global entries, one section per boss built from BossDef.All, and one share per
 * relic effect from a default table. Bind must run first, since every public entry is null until
 * then; NormalizeFiniteValues then repairs non-finite floats. RelicFor, BiomeFor, BandFor and
 * ProtectionSeconds read the local config, falling back to each boss's defaults and warning once
 * per bad value. FxString packs host-side values into a "Key=value;…" string; Value reads that
 * string back from the client's rules, caching the parse, and uses the local entries for any key
 * the string lacks.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// Settings for boss-linked Odin relics. Every one of them is configurable, and all
    /// timings are expressed in real seconds.
    /// </summary>
    public static class RelicConfig
    {
        /// <summary>
        /// Null until Bind runs; LocalValue treats a null entry here as enabled, while FxString and
        /// ProtectionSeconds dereference their entries without a null check.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> RewardCooldownSeconds;
        public static ConfigEntry<float> MilitaryProtectionSeconds;
        public static ConfigEntry<float> EconomicProtectionSeconds;
        public static ConfigEntry<float> SearchAreaRadius;
        public static ConfigEntry<float> BubbleFadeSeconds;
        public static ConfigEntry<float> MinimumRelicSeparation;
        public static ConfigEntry<float> MinimumActiveEventSeparation;
        public static ConfigEntry<float> MinimumDistanceFromClanWard;
        public static ConfigEntry<float> MinimumDistanceFromOnlinePlayer;
        public static ConfigEntry<int> MaximumSpawnSearchAttempts;
        public static ConfigEntry<float> TrackingIntervalSeconds;
        /// <summary>
        /// The entry keeps whatever number is typed; the 0..1 clamp happens when the value is read,
        /// in FxString and in Value, so 3 acts as 1 and -2 as 0.
        /// </summary>
        public static ConfigEntry<int> MaxEquippedRelicsPerPlayer;
        public static ConfigEntry<int> MaxCarriedRelicsPerPlayer;
        public static ConfigEntry<bool> ForceDropOnDeath;
        public static ConfigEntry<int> BossHistoryMaximumEntries;
        public static ConfigEntry<bool> SubstituteUnavailableRelics;
        public static ConfigEntry<float> MissingGraceSeconds;
        public static ConfigEntry<float> FullScanIntervalSeconds;
        public static ConfigEntry<float> BossWitnessRadius;

        public static ConfigEntry<float> TraderExclusionRadius;
        public static ConfigEntry<string> TraderLocationNames;

        public static ConfigEntry<float> HeavyArmorWeightThreshold;

        /// <summary>
        /// One per boss definition, holding the raw entries plus the BossDef whose defaults stand
        /// in whenever an entry's value cannot be used.
        /// </summary>
        public class BossConfig
        {
            public BossDef Def;
            public ConfigEntry<bool> Enabled;
            public ConfigEntry<string> Prefab;
            public ConfigEntry<string> Military;
            public ConfigEntry<string> Economic;
            public ConfigEntry<string> Biome;
            public ConfigEntry<float> Min;
            public ConfigEntry<float> Max;
        }

        /// <summary>
        /// Bosses is keyed by BossDef.Key, and a repeated key overwrites the earlier entry. Effects
        /// is keyed by effect name; its values are shares that Value clamps to 0..1.
        /// </summary>
        public static readonly Dictionary<string, BossConfig> Bosses = new Dictionary<string, BossConfig>();
        public static readonly Dictionary<string, ConfigEntry<float>> Effects = new Dictionary<string, ConfigEntry<float>>();

        /// <summary>
        /// Pairs of effect name and default share, written as invariant-culture text. Bind parses
        /// the second element with float.Parse, so a malformed number here throws during binding.
        /// </summary>
        private static readonly string[][] EffectDefaults = new[]
        {
            // Ullr
            new[] { "UllrBowDamageBonus", "0.25" },
            new[] { "UllrArrowPreservationChance", "0.50" },
            new[] { "UllrLightArmorMovementBonus", "0.15" },
            // Loki
            new[] { "LokiKnifeDamageBonus", "0.25" },
            new[] { "LokiMovementBonus", "0.20" },
            new[] { "LokiSneakStaminaReduction", "0.30" },
            // Tyr
            new[] { "TyrSwordDamageBonus", "0.20" },
            new[] { "TyrBlockPowerBonus", "0.20" },
            new[] { "TyrBlockStaminaReduction", "0.25" },
            // Thor
            new[] { "ThorBluntDamageBonus", "0.25" },
            new[] { "ThorStaggerBonus", "0.20" },
            new[] { "ThorHeavyArmorPhysicalResistance", "0.15" },
            // Freyja
            new[] { "FreyjaMagicDamageBonus", "0.20" },
            new[] { "FreyjaEitrCostReduction", "0.20" },
            new[] { "FreyjaEitrRegenBonus", "0.20" },
            // Heimdall
            new[] { "HeimdallCrossbowDamageBonus", "0.25" },
            new[] { "HeimdallBoltPreservationChance", "0.50" },
            new[] { "HeimdallStaminaRegenBonus", "0.20" },
            // Baldr
            new[] { "BaldrSpearPolearmDamageBonus", "0.20" },
            new[] { "BaldrSpearPolearmStaminaReduction", "0.20" },
            new[] { "BaldrFireResistance", "0.25" },
            // Skadi
            new[] { "SkadiAxeDamageBonus", "0.20" },
            new[] { "SkadiFrostResistance", "0.25" },
            new[] { "SkadiColdMovementBonus", "0.15" },
            // Vidarr
            new[] { "VidarrWoodYieldBonus", "0.30" },
            new[] { "VidarrTreeDamageBonus", "0.25" },
            new[] { "VidarrLoggingDurabilityReduction", "0.25" },
            // Gefjon
            new[] { "GefjonCropYieldBonus", "0.25" },
            new[] { "GefjonSeedPreservationChance", "0.50" },
            new[] { "GefjonFarmingStaminaReduction", "0.25" },
            // Jord
            new[] { "JordMiningDamageBonus", "0.25" },
            new[] { "JordMiningYieldBonus", "0.20" },
            new[] { "JordMiningStaminaReduction", "0.20" },
            // Njord
            new[] { "NjordMerchantBuyDiscount", "0.15" },
            new[] { "NjordMerchantSellBonus", "0.25" },
            new[] { "NjordSailingSpeedBonus", "0.20" },
            // Frigg
            new[] { "FriggConstructionMaterialSaving", "0.20" },
            new[] { "FriggBuildRangeBonus", "0.25" },
            new[] { "FriggCraftingMaterialSaving", "0.15" },
            // Idunn
            new[] { "IdunnFoodDurationBonus", "0.25" },
            new[] { "IdunnHealthRegenBonus", "0.20" },
            new[] { "IdunnWildFoodYieldBonus", "0.25" },
            // Aegir
            new[] { "AegirMeadDurationBonus", "0.30" },
            new[] { "AegirSwimStaminaReduction", "0.30" },
            new[] { "AegirSwimSpeedBonus", "0.25" },
            // Mimir
            new[] { "MimirSkillGainBonus", "0.20" },
            new[] { "MimirCarryWeightBonus", "0.15" },
            new[] { "MimirRunStaminaReduction", "0.20" },
        };

        /// <summary>
        /// Binding again replaces the static fields and overwrites the dictionary entries under the
        /// same keys.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            const string g = "OdinRelics";
            Enabled = cfg.Bind(g, "OdinRelicsEnabled", true,
                "Master switch for Odin-Sent Relics. false = bosses are still announced and logged, but send no relics.");
            RewardCooldownSeconds = cfg.Bind(g, "BossRelicRewardCooldownSeconds", 10800f,
                "Seconds after a boss sends relics before that same boss can send more (10800 = 3 hours). Each boss has its own cooldown.");
            MilitaryProtectionSeconds = cfg.Bind(g, "MilitaryRelicProtectionSeconds", 21600f,
                "Seconds Odin guards a newly sent Military relic before it can be taken (21600 = 6 hours).");
            EconomicProtectionSeconds = cfg.Bind(g, "EconomicRelicProtectionSeconds", 10800f,
                "Seconds Odin guards a newly sent Economic relic before it can be taken (10800 = 3 hours).");
            SearchAreaRadius = cfg.Bind(g, "RelicSearchAreaRadius", 75f,
                "Radius of the War Map area a guarded relic is hidden in, in metres: the relic lies somewhere inside it, and lands with this much clear ground around it. Odin's bubble itself is round the relic only.");
            BubbleFadeSeconds = cfg.Bind(g, "RelicBubbleFadeSeconds", 5f,
                "Seconds the protection field takes to fade once protection ends.");
            MinimumRelicSeparation = cfg.Bind(g, "MinimumRelicSeparation", 750f,
                "Minimum distance between the Military and Economic relic sent by one boss, in metres.");
            MinimumActiveEventSeparation = cfg.Bind(g, "MinimumActiveEventSeparation", 500f,
                "Minimum distance between a new relic and every other relic in the world, in metres.");
            // The 500-metre floor named in the description is applied on read, in FxString and
            // LocalValue, not here; the entry itself can hold a smaller number.
            MinimumDistanceFromClanWard = cfg.Bind(g, "MinimumRelicDistanceFromClanWard", 500f,
                "Minimum distance between a new relic and any Clan Ward, in metres (never below 500). Ward-to-Ward spacing is under [Raiding].");
            MinimumDistanceFromOnlinePlayer = cfg.Bind(g, "MinimumRelicDistanceFromOnlinePlayer", 150f,
                "Minimum distance between a new relic and every connected player, in metres.");
            MaximumSpawnSearchAttempts = cfg.Bind(g, "MaximumSpawnSearchAttempts", 100,
                "Places tried in the boss's spawn band before the search widens.");
            TrackingIntervalSeconds = cfg.Bind(g, "RelicTrackingUpdateIntervalSeconds", 2f,
                "Seconds between relic position updates on the War Map.");
            MaxEquippedRelicsPerPlayer = cfg.Bind(g, "MaxEquippedRelicsPerPlayer", 1,
                "Relics one player may wear at once: 0 or 1, as there is a single trinket slot (higher counts as 1). Equipping another swaps out the one worn.");
            MaxCarriedRelicsPerPlayer = cfg.Bind(g, "MaxCarriedRelicsPerPlayer", 2,
                "Relics one player may carry in their inventory, the worn one included.");
            ForceDropOnDeath = cfg.Bind(g, "ForceRelicDropOnDeath", true,
                "A player who dies leaves their relics in the world: in the tombstone, or on the ground if the world keeps or deletes items on death.");
            BossHistoryMaximumEntries = cfg.Bind(g, "BossHistoryMaximumEntries", 100,
                "Boss defeats kept in the boss history.");
            SubstituteUnavailableRelics = cfg.Bind(g, "SubstituteUnavailableRelics", false,
                "When a boss's relic already exists, send another free relic of the same kind instead. false = that boss sends none of that kind.");
            MissingGraceSeconds = cfg.Bind(g, "RelicMissingGraceSeconds", 120f,
                "Seconds a relic can be found nowhere - no chest, ground, stand or holder - before it counts as destroyed.");
            FullScanIntervalSeconds = cfg.Bind(g, "RelicFullScanIntervalSeconds", 30f,
                "Seconds between full world scans for relics and forged copies.");
            BossWitnessRadius = cfg.Bind(g, "BossWitnessRadius", 100f,
                "Players within this many metres of a boss when it dies are recorded as present.");
            TraderExclusionRadius = cfg.Bind(g, "TraderExclusionRadius", 150f,
                "Minimum distance between a new relic and a trader's camp, in metres.");
            TraderLocationNames = cfg.Bind(g, "TraderLocationNames",
                "Vendor_BlackForest,Hildir_camp,BogWitch_Camp",
                "Location prefabs counted as trader camps. Comma-separated; any name containing Vendor counts too.");
            HeavyArmorWeightThreshold = cfg.Bind(g, "HeavyArmorWeightThreshold", 20f,
                "Total weight of worn armour, cape included, in kg. Below it the outfit is light armour; at or above it, heavy armour.");

            // Each boss gets its own section, "OdinRelics.Bosses." plus its key, with every
            // default taken from its BossDef.
            foreach (var b in BossDef.All)
            {
                string sec = "OdinRelics.Bosses." + b.Key;
                var c = new BossConfig();
                c.Def = b;
                c.Enabled = cfg.Bind(sec, "Enabled", true,
                    "Whether " + b.Name + " sends relics.");
                c.Prefab = cfg.Bind(sec, "BossPrefab", b.DefaultPrefab, "Creature prefab that counts as " + b.Name + ".");
                c.Military = cfg.Bind(sec, "MilitaryRelic", b.DefaultMilitary,
                    "Military relic " + b.Name + " sends: Ullr, Loki, Tyr, Thor, Freyja, Heimdall, Baldr or Skadi.");
                c.Economic = cfg.Bind(sec, "EconomicRelic", b.DefaultEconomic,
                    "Economic relic " + b.Name + " sends: Vidarr, Gefjon, Jord, Njord, Frigg, Idunn, Aegir or Mimir.");
                c.Biome = cfg.Bind(sec, "SpawnBiome", b.DefaultBiome,
                    "Biome " + b.Name + "'s relics land in: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands or DeepNorth.");
                c.Min = cfg.Bind(sec, "SpawnRadiusMin", b.DefaultMin,
                    "Nearest " + b.Name + "'s relics land to the world centre, in metres.");
                c.Max = cfg.Bind(sec, "SpawnRadiusMax", b.DefaultMax,
                    "Furthest " + b.Name + "'s relics land from the world centre, in metres.");
                Bosses[b.Key] = c;
            }

            foreach (var d in EffectDefaults)
            {
                // Invariant culture makes "0.25" parse identically on machines whose locale uses a
                // decimal comma.
                float fallback = float.Parse(d[1], CultureInfo.InvariantCulture);
                // The description is localized under "config.relic.effects.<name>", with a "share"
                // placeholder that ModConfig.Share fills from the default, e.g. 0.25.
                Effects[d[0]] = LocalizationRuntime.BindConfig(cfg, "OdinRelics.Effects", d[0], fallback,
                    "config.relic.effects." + d[0],
                    new Dictionary<string, string> { { "share", ModConfig.Share(fallback) } });
            }
        }

        // Guarantee finite numeric entries before anything reaches Unity math or
        // persistence. Booleans and strings cannot be non-finite.
        internal static void NormalizeFiniteValues()
        {
            // Reflection picks up every public static ConfigEntry<float> field of this class; int
            // and bool entries are skipped, and the per-boss and per-effect entries live in
            // dictionaries, so the loops below cover those.
            foreach (var f in typeof(RelicConfig).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (f.FieldType == typeof(ConfigEntry<float>))
                    ModConfig.NormalizeFinite(f.GetValue(null) as ConfigEntry<float>);
            }
            foreach (var b in Bosses.Values)
            {
                // The null-conditional lets a null BossConfig pass a null entry through instead of
                // throwing here.
                ModConfig.NormalizeFinite(b?.Min);
                ModConfig.NormalizeFinite(b?.Max);
            }
            foreach (var e in Effects.Values) ModConfig.NormalizeFinite(e);
        }

        /// <summary>
        /// Returns null for an unknown boss key. Otherwise the configured name must resolve through
        /// RelicDef.ByKey and match the requested category; if not, the boss's default for that
        /// category is returned without the category being checked again.
        /// </summary>
        public static RelicDef RelicFor(string bossKey, RelicCategory category)
        {
            BossConfig b;
            if (!Bosses.TryGetValue(bossKey, out b)) return null;
            // For example, an EconomicRelic of "Thor" finds a Military relic, fails the category
            // check, and yields the boss's DefaultEconomic.
            string key = category == RelicCategory.Military ? b.Military.Value : b.Economic.Value;
            var found = RelicDef.ByKey(key);
            if (found != null && found.Category == category) return found;
            // Unknown or wrong-kind value: warn once per boss and kind, and fall back to the boss's default.
            string fallback = category == RelicCategory.Military ? b.Def.DefaultMilitary : b.Def.DefaultEconomic;
            // The warn key joins the boss key with the enum name, e.g. "…Military", so each boss
            // warns at most once per category.
            WarnOnce(bossKey + category, LocalizationRuntime.Diagnostic(category == RelicCategory.Military ? "diagnostic.relic.invalid_military" : "diagnostic.relic.invalid_economic",
                new Dictionary<string, string>{ { "boss", bossKey }, { "value", key }, { "fallback", fallback } }));
            return RelicDef.ByKey(fallback);
        }

        /// <summary>
        /// An unknown boss key gets BlackForest. The configured text is trimmed and parsed
        /// case-insensitively, and None, Ocean and All are rejected.
        /// </summary>
        public static Heightmap.Biome BiomeFor(string bossKey)
        {
            BossConfig b;
            if (!Bosses.TryGetValue(bossKey, out b)) return Heightmap.Biome.BlackForest;
            Heightmap.Biome parsed;
            // Enum.TryParse also accepts numeric text, so a plain number parses as that value of
            // the enum.
            if (System.Enum.TryParse(b.Biome.Value.Trim(), true, out parsed)
                && parsed != Heightmap.Biome.None && parsed != Heightmap.Biome.Ocean && parsed != Heightmap.Biome.All)
                return parsed;
            WarnOnce(bossKey + "biome", LocalizationRuntime.Diagnostic("diagnostic.relic.invalid_biome",
                new Dictionary<string, string>{ { "boss", bossKey }, { "value", b.Biome.Value }, { "fallback", b.Def.DefaultBiome } }));
            // The result of this parse is not checked; if the default itself fails to parse, the
            // enum's zero value is returned.
            System.Enum.TryParse(b.Def.DefaultBiome, true, out parsed);
            return parsed;
        }

        /// <summary>
        /// An unknown boss gets a band of 1000 to 2000 metres. Otherwise min is floored at 0 and
        /// max is kept at least 50 above min.
        /// </summary>
        public static void BandFor(string bossKey, out float min, out float max)
        {
            min = 1000f; max = 2000f;
            BossConfig b;
            if (!Bosses.TryGetValue(bossKey, out b)) return;
            min = Mathf.Max(0f, b.Min.Value);
            // For example, Min -20 and Max 10 give 0 and 50; Min 3000 and Max 2500 give 3000 and
            // 3050.
            max = Mathf.Max(min + 50f, b.Max.Value);
        }

        /// <summary>
        /// Reads the local entries directly rather than through Value. A negative setting becomes
        /// 0, and the cast drops the fraction, so 90.9 gives 90.
        /// </summary>
        public static long ProtectionSeconds(RelicCategory category)
        {
            float s = category == RelicCategory.Military ? MilitaryProtectionSeconds.Value : EconomicProtectionSeconds.Value;
            return (long)Mathf.Max(0f, s);
        }

        /// <summary>
        /// Keys are only added in this class and never removed, so a given warning appears once per
        /// process.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        private static void WarnOnce(string key, string message)
        {
            if (Warned.Add(key)) Log.Warn(message);
        }

        // --- Live values: the host's rules, normally -----------------------------

        // "Key=value;Key2=value2". Lives in the server rules - so a change takes effect
        // without a client restart - and is then read from Rules, cached while the
        // string is unchanged.
        public static string FxString()
        {
            // Effects are written first, then the fixed keys; every key here must match a case in
            // LocalValue for Value to resolve it without the host string.
            var b = new System.Text.StringBuilder();
            foreach (var kv in Effects) Append(b, kv.Key, kv.Value.Value);
            Append(b, "RelicSearchAreaRadius", SearchAreaRadius.Value);
            Append(b, "RelicBubbleFadeSeconds", BubbleFadeSeconds.Value);
            // Clamps and floors are applied before sending, so clients receive the same limits
            // that Value and LocalValue enforce.
            Append(b, "MaxEquippedRelicsPerPlayer", Mathf.Clamp(MaxEquippedRelicsPerPlayer.Value, 0, 1));
            Append(b, "MaxCarriedRelicsPerPlayer", MaxCarriedRelicsPerPlayer.Value);
            Append(b, "RelicTrackingUpdateIntervalSeconds", TrackingIntervalSeconds.Value);
            Append(b, "HeavyArmorWeightThreshold", HeavyArmorWeightThreshold.Value);
            // Bools travel as 1 or 0 because every value in the string is a float.
            Append(b, "ForceRelicDropOnDeath", ForceDropOnDeath.Value ? 1f : 0f);
            Append(b, "MilitaryRelicProtectionSeconds", MilitaryProtectionSeconds.Value);
            Append(b, "EconomicRelicProtectionSeconds", EconomicProtectionSeconds.Value);
            Append(b, "OdinRelicsEnabled", Enabled.Value ? 1f : 0f);
            Append(b, "BossRelicRewardCooldownSeconds", RewardCooldownSeconds.Value);
            Append(b, "RelicMissingGraceSeconds", MissingGraceSeconds.Value);
            Append(b, "SubstituteUnavailableRelics", SubstituteUnavailableRelics.Value ? 1f : 0f);
            Append(b, "MinimumRelicDistanceFromClanWard", Mathf.Max(500f, MinimumDistanceFromClanWard.Value));
            return b.ToString();
        }

        static void Append(System.Text.StringBuilder sb, string key, float value)
        {
            if (sb.Length > 0) sb.Append(';');
            // The "R" round-trip format in invariant culture lets RawValue's TryParse recover
            // exactly the same float, e.g. 0.15 rather than a rounded neighbour. A key holding ';'
            // or '=' would split wrongly when parsed.
            sb.Append(key).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// parsedFrom is the string instance whose pairs are currently in Parsed; comparing by
        /// reference avoids reparsing on every call.
        /// </summary>
        static string parsedFrom;
        static readonly Dictionary<string, float> Parsed = new Dictionary<string, float>();

        // Host rule first, local config otherwise. A bool travels as 0/1.
        public static float Value(string key)
        {
            // Only two clamps are applied after reading: the equipped cap to 0..1 and each effect
            // share to 0..1, so a host share of 1.5 reads as 1. All other keys pass through
            // unchanged.
            float v = RawValue(key);
            // Holding one relic per trinket slot is the rule, so the cap never goes the other way.
            if (key == "MaxEquippedRelicsPerPlayer") return Mathf.Clamp(v, 0f, 1f);
            return Effects.ContainsKey(key) ? Mathf.Clamp01(v) : v;
        }

        static float RawValue(string key)
        {
            // No client instance, or rules with a null or empty relicFx, means the local config
            // alone answers.
            string fx = ClanClient.Instance != null ? ClanClient.Instance.Rules.relicFx : null;
            if (!string.IsNullOrEmpty(fx))
            {
                // A new string instance with the same contents is adopted as parsedFrom, so the
                // reference test below sees a match and the cached Parsed is reused.
                if (!ReferenceEquals(fx, parsedFrom) && fx == parsedFrom) parsedFrom = fx;
                if (!ReferenceEquals(fx, parsedFrom))
                {
                    Parsed.Clear();
                    // Pairs without '=', or with '=' first, are skipped, as are values that fail
                    // to parse or are NaN or infinite. A repeated key keeps its last value;
                    // "LokiMovementBonus=0.2;=3;X" stores only LokiMovementBonus.
                    foreach (string pair in fx.Split(';'))
                    {
                        int eq = pair.IndexOf('=');
                        float v;
                        if (eq > 0 && float.TryParse(pair.Substring(eq + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v))
                            Parsed[pair.Substring(0, eq)] = v;
                    }
                    parsedFrom = fx;
                }
                float server;
                // A key the host did not send, or sent with a bad value, falls through to the
                // local config.
                if (Parsed.TryGetValue(key, out server)) return server;
            }
            return LocalValue(key);
        }

        // Local config - the baseline, and the whole story before the host hands out rules.
        static float LocalValue(string key)
        {
            ConfigEntry<float> e;
            // Effect names are checked before the fixed keys.
            if (Effects.TryGetValue(key, out e)) return e.Value;
            switch (key)
            {
                // The null-conditional defaults mirror the Bind defaults, so calls made before
                // Bind still get sensible numbers.
                case "RelicSearchAreaRadius": return SearchAreaRadius?.Value ?? 75f;
                case "RelicBubbleFadeSeconds": return BubbleFadeSeconds?.Value ?? 5f;
                case "MaxEquippedRelicsPerPlayer": return MaxEquippedRelicsPerPlayer?.Value ?? 1;
                case "MaxCarriedRelicsPerPlayer": return MaxCarriedRelicsPerPlayer?.Value ?? 2;
                case "RelicTrackingUpdateIntervalSeconds": return TrackingIntervalSeconds?.Value ?? 2f;
                case "HeavyArmorWeightThreshold": return HeavyArmorWeightThreshold?.Value ?? 20f;
                // A missing entry counts as true here and for OdinRelicsEnabled, but as false for
                // SubstituteUnavailableRelics, matching their Bind defaults.
                case "ForceRelicDropOnDeath": return ForceDropOnDeath == null || ForceDropOnDeath.Value ? 1f : 0f;
                case "MilitaryRelicProtectionSeconds": return MilitaryProtectionSeconds?.Value ?? 21600f;
                case "EconomicRelicProtectionSeconds": return EconomicProtectionSeconds?.Value ?? 10800f;
                case "OdinRelicsEnabled": return Enabled == null || Enabled.Value ? 1f : 0f;
                case "BossRelicRewardCooldownSeconds": return RewardCooldownSeconds?.Value ?? 10800f;
                case "RelicMissingGraceSeconds": return MissingGraceSeconds?.Value ?? 120f;
                case "SubstituteUnavailableRelics": return SubstituteUnavailableRelics == null || !SubstituteUnavailableRelics.Value ? 0f : 1f;
                case "MinimumRelicDistanceFromClanWard": return Mathf.Max(500f, MinimumDistanceFromClanWard?.Value ?? 500f);
            }
            // Any key not listed here, including settings FxString never sends, reads as 0.
            return 0f;
        }
    }
}
