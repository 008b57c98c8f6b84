/*
 * Binds the clan store's settings to a BepInEx config file and turns them into the values the game
 * uses, preferring whatever the server syncs. Bind creates the global entries, one price list per
 * catalog item and one strength per trinket; until it runs, the readers fall back to shipped
 * defaults. SyncString flattens the settings into semicolon-separated "key=value" pairs. Value
 * parses such a string from the client's rules, caches the parse in Parsed against the string's
 * reference, and returns a local fallback when the string or the key is missing. On, Rate,
 * CampStep, Range, Price and Fx clamp what Value returns.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using ClanWars.Client;
using UnityEngine;

namespace ClanWars.Store;

/// The clan store's numbers. `ClanWars.Store.StoreConfig`.
public static class StoreConfig
{
    /// <summary>
    /// These stay null until Bind runs; the readers below substitute 3, 50 and 12 for a null entry,
    /// and treat a null Enabled as on.
    /// </summary>
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<int> HacksilverPerRenown;
    public static ConfigEntry<int> CampPiecesPerStep;
    public static ConfigEntry<float> QuartermasterBuyRange;

    /// One price setting per item: a comma-separated list, one price per step.
    public static readonly Dictionary<string, ConfigEntry<string>> Prices = new();

    /// One effect per trinket.
    public static readonly Dictionary<string, ConfigEntry<float>> Effects = new();

    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind("ClanStore", "ClanStoreEnabled", true,
            "Master switch for the clan store. false = no Hacksilver is earned, and the Viking Quartermaster sells nothing.");
        HacksilverPerRenown = cfg.Bind("ClanStore", "HacksilverPerRenown", 3,
            "Hacksilver a clan earns for every point of renown it gains.");
        CampPiecesPerStep = cfg.Bind("ClanStore", "BiggerCampsPiecesPerStep", 50,
            "Pieces each step of the Bigger camps upgrade adds to a camp's limit.");
        QuartermasterBuyRange = cfg.Bind("ClanStore", "QuartermasterBuyRange", 12f,
            "How close to the Viking Quartermaster a player must stand to buy or collect, in metres.");

        // Clearing first lets Bind run again without keeping entries for keys no longer in the
        // catalog.
        Prices.Clear();
        foreach (var item in StoreCatalog.All)
        {
            // The default is the shipped prices joined by commas, for example "4000,8000" for
            // Bigger camps.
            Prices[item.Key] = cfg.Bind("ClanStore", "Price_" + item.Key, Join(item.DefaultPrices),
                "Price of " + item.Name + " at the Viking Quartermaster, in Hacksilver; one price per step, comma-separated.");
        }

        Effects.Clear();
        foreach (var t in StoreCatalog.Trinkets)
        {
            // Trinket strengths go in their own section, named by the bare key.
            Effects[t.Key] = cfg.Bind("ClanStore.Trinkets", t.Key, t.DefaultAmount,
                t.Key == StoreCatalog.Lantern
                    ? "Lantern Stone: how far its light reaches, in metres."
                    : t.Name + ": how strong its effect is while worn. (0-1, " + ModConfig.Share(t.DefaultAmount) + ")");
        }
    }

    /// <summary>
    /// Invariant culture keeps group separators out, so LocalPrices can parse the string back.
    /// </summary>
    private static string Join(long[] prices)
    {
        var parts = new string[prices.Length];
        for (var i = 0; i < prices.Length; i++)
            parts[i] = prices[i].ToString(CultureInfo.InvariantCulture);
        return string.Join(",", parts);
    }

    /// Normalizes the store's float settings.
    internal static void NormalizeFiniteValues()
    {
        // Covers the buy range and every trinket strength; the integer and string settings are not
        // floats.
        ModConfig.NormalizeFinite(QuartermasterBuyRange);
        foreach (var entry in Effects.Values)
            ModConfig.NormalizeFinite(entry);
    }

    /// <summary>
    /// Produces, for example,
    /// "enabled=1;rate=3;campStep=50;range=12;price.fourth_raven.1=8000;...". The same floors as
    /// the readers are applied before sending, and prices come from LocalPrices, so a malformed
    /// setting sends the shipped price.
    /// </summary>
    public static string SyncString()
    {
        var sb = new StringBuilder();
        Append(sb, "enabled", (Enabled != null && Enabled.Value) ? 1f : 0f);
        Append(sb, "rate", Mathf.Max(0, HacksilverPerRenown?.Value ?? 3));
        Append(sb, "campStep", Mathf.Max(0, CampPiecesPerStep?.Value ?? 50));
        Append(sb, "range", Mathf.Max(2f, QuartermasterBuyRange?.Value ?? 12f));
        foreach (var item in StoreCatalog.All)
        {
            var prices = LocalPrices(item);
            // Steps are numbered from 1, so Bigger camps sends "price.bigger_camps.1" and
            // "price.bigger_camps.2".
            for (var i = 0; i < prices.Length; i++) Append(sb, "price." + item.Key + "." + (i + 1), prices[i]);
        }
        foreach (var e in Effects) Append(sb, "fx." + e.Key, e.Value.Value);
        return sb.ToString();
    }

    /// <summary>
    /// The "R" format lets the double read back exactly; the separator goes before every pair but
    /// the first.
    /// </summary>
    private static void Append(StringBuilder sb, string key, double value)
    {
        if (sb.Length > 0) sb.Append(';');
        sb.Append(key).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture));
    }

    /// The shipped prices with this machine's configured per-step prices laid over them: a
    /// step the setting does not name, or names badly, costs its shipped price.
    public static long[] LocalPrices(StoreItem item)
    {
        // A trinket is always one step.
        var steps = item.IsTrinket ? 1 : item.Steps;
        var prices = new long[steps];
        // A missing entry or null value means nothing is configured. For example, "5000, x" gives
        // step 1 a price of 5000, while step 2 fails to parse and keeps 8000.
        var configured = Prices.TryGetValue(item.Key, out var entry) && entry.Value != null ? entry.Value.Split(',') : new string[0];
        for (var i = 0; i < steps; i++)
        {
            // The index stops at the last shipped price, so extra steps reuse it.
            var fallback = item.DefaultPrices[Mathf.Min(i, item.DefaultPrices.Length - 1)];
            // A negative configured price becomes 0.
            prices[i] = i < configured.Length && long.TryParse(configured[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)
                ? System.Math.Max(0, p) : fallback;
        }
        return prices;
    }

    /// <summary>
    /// The synced string is used only once the client has its clan table and valid rules; otherwise
    /// every reader gets its local fallback.
    /// </summary>
    private static double Value(string key, double fallback)
    {
        var inst = ClanClient.Instance;
        var store = inst != null && inst.HasClanTable && inst.Rules.valid ? inst.Rules.store : null;
        if (!string.IsNullOrEmpty(store))
        {
            // Cache the parse across calls: reparse only when the synced string changes.
            if (!ReferenceEquals(store, _parsedFrom) && store == _parsedFrom)
            {
                // Distinct reference, same content. Adopt the equality reference and keep the parse.
                _parsedFrom = store;
            }
            // After the adoption above, this is true only on the first parse or when the content
            // has changed.
            if (!ReferenceEquals(store, _parsedFrom))
            {
                Parsed.Clear();
                foreach (var part in store.Split(';'))
                {
                    // "eq > 0" skips parts with no '=' or an empty key. NaN and infinite values
                    // are dropped so that their fallback applies, and a repeated key keeps its
                    // last value.
                    var eq = part.IndexOf('=');
                    if (eq > 0 && double.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        && !double.IsNaN(v) && !double.IsInfinity(v)) Parsed[part.Substring(0, eq)] = v;
                }
                // Recorded only after the whole parse, so Parsed always matches _parsedFrom.
                _parsedFrom = store;
            }
            // A key missing from a synced string still falls back to the local value.
            if (Parsed.TryGetValue(key, out var synced)) return synced;
        }
        return fallback;
    }

    /// <summary>
    /// "enabled" travels as 1 or 0, so 0.5 splits them.
    /// </summary>
    public static bool On => Value("enabled", (Enabled == null || Enabled.Value) ? 1f : 0f) >= 0.5;
    /// <summary>
    /// A synced 2.6 rounds to 3; negative values become 0.
    /// </summary>
    public static int Rate => Mathf.Max(0, Mathf.RoundToInt((float)Value("rate", HacksilverPerRenown?.Value ?? 3)));
    public static int CampStep => Mathf.Max(0, Mathf.RoundToInt((float)Value("campStep", CampPiecesPerStep?.Value ?? 50)));
    /// <summary>
    /// The buy range never drops below 2 metres.
    /// </summary>
    public static float Range => Mathf.Max(2f, (float)Value("range", QuartermasterBuyRange?.Value ?? 12f));

    /// <summary>
    /// Steps count from 1. Step 0 or below prices the first step, a step past the end prices the
    /// last, and trinkets always use step 1; for example, Bigger camps at step 5 reads
    /// "price.bigger_camps.2" with a local fallback of 8000.
    /// </summary>
    public static long Price(StoreItem item, int step)
    {
        if (item == null) return 0;
        if (item.IsTrinket) step = 1;
        var local = LocalPrices(item);
        var i = Mathf.Clamp(step, 1, local.Length) - 1;
        // Rounded: a synced price travels as a double.
        return (long)System.Math.Max(0, System.Math.Round(Value("price." + item.Key + "." + (i + 1), local[i])));
    }

    /// <summary>
    /// Parsed holds the pairs from the last parsed string, and _parsedFrom holds that string's
    /// reference.
    /// </summary>
    private static readonly Dictionary<string, double> Parsed = new();
    /// <summary>
    /// Keeps the "fx." key strings so they are built once per trinket key.
    /// </summary>
    private static readonly Dictionary<string, string> FxKeys = new();
    private static string _parsedFrom;

    /// The worn effect's strength at the server's value; the parse is cached above.
    public static float Fx(string trinketKey)
    {
        // An unknown key falls back to a strength of 0.
        var item = StoreCatalog.ByKey(trinketKey);
        var shippedDefault = item != null ? item.DefaultAmount : 0f;
        // Only the server falls back to its own configured strength; a client with no synced value
        // uses the shipped default, not its local setting.
        var fallback = ZNet.instance != null && ZNet.instance.IsServer() && Effects.TryGetValue(trinketKey, out var e)
            ? e.Value : shippedDefault;
        // Built once per trinket key.
        if (!FxKeys.TryGetValue(trinketKey, out var k)) FxKeys[trinketKey] = k = "fx." + trinketKey;
        var v = (float)Value(k, fallback);
        // A synced 1.5 for Swimmer becomes 1; Lantern is held between 0 and 30 metres.
        return trinketKey == StoreCatalog.Lantern ? Mathf.Clamp(v, 0f, 30f) : Mathf.Clamp01(v);
    }

    public static string EffectText(StoreItem t)
    {
        // Returns an empty string for null or non-trinket items.
        if (t == null || !t.IsTrinket) return "";
        var v = Fx(t.Key);
        // Featherfall at 0.3 renders as "30% less fall damage"; Lantern at 6 renders as "6 m".
        var amount = t.Key == StoreCatalog.Lantern ? Mathf.RoundToInt(v) + " m" : Mathf.RoundToInt(v * 100f) + "%";
        return t.Effect.Replace("{amount}", amount);
    }
}
