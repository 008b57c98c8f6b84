/*
 * Defines the store's goods as fixed item tables, plus the lookups and clan counters that go with
 * them. Items sit in three places (the Upgrades array, the single BannerUnlock and the Trinkets
 * array), and All walks them in that order. ByKey builds a key-indexed dictionary from All on
 * first use, and TrinketOfPrefab relies on it to map a wearable's prefab name back to its item.
 * StepsOwned, TakeStep and UndoStep turn an upgrade or banner key into the matching counter or
 * flag on a Clan; any other key reads as zero and changes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;

namespace ClanWars.Store;

/// One purchasable. `ClanWars.Store.StoreCatalog`.
public sealed class StoreItem
{
    /// Save key. A trinket's own key is `ClanWars.Store.StoreCatalog.TrinketOfPrefab`'s.
    public string Key;

    /// <summary>
    /// A Trinket kind makes IsTrinket true, and StoreConfig then prices the item as a single step
    /// whatever Steps says.
    /// </summary>
    public StoreKind Kind;
    /// <summary>
    /// Used as-is in the descriptions of the price and effect settings that StoreConfig.Bind
    /// creates.
    /// </summary>
    public string Name;

    /// The shipped price of each step, in Hacksilver. Steps past the last entry cost the
    /// last entry.
    public long[] DefaultPrices;

    /// A trinket's effect, `{amount}` filled in, shown where its Description goes.
    public string Effect;

    /// A trinket's shipped strength.
    public float DefaultAmount;
    public bool IsTrinket => Kind == StoreKind.Trinket;

    /// The wearable that embodies it: a chest item whose status effect is `ClanWars.Store.SE_Trinket`.
    public string Prefab => "CW_Trinket_" + Key;
    /// <summary>
    /// How many priced steps an upgrade has: 1 unless set to 2 below. T sets trinkets to 0, and
    /// price lookups treat them as one step instead.
    /// </summary>
    public int Steps = 1;
}

/// Every good in the store. `ClanWars.Store.StoreCatalog`.
public static class StoreCatalog
{
    /// <summary>
    /// Each key is also a suffix in the setting "Price_&lt;key&gt;", the sync key
    /// "price.&lt;key&gt;.&lt;step&gt;" and the prefab "CW_Trinket_&lt;key&gt;", so changing a
    /// value renames all of them.
    /// </summary>
    public const string FourthRaven = "fourth_raven";
    public const string TradePost = "trade_post";
    public const string BiggerCamps = "bigger_camps";
    public const string WardStore = "ward_store";
    public const string MemberSlot = "member_slot";
    public const string Banners = "banners";

    /// <summary>
    /// Trinket keys also name their strength setting under "ClanStore.Trinkets" and the sync key
    /// "fx.&lt;key&gt;".
    /// </summary>
    public const string Huntsman = "huntsman";
    public const string Ironbark = "ironbark";
    public const string Miner = "miner";
    public const string Hearth = "hearth";
    public const string Sailor = "sailor";
    public const string Featherfall = "featherfall";
    public const string Swimmer = "swimmer";
    public const string Lantern = "lantern";
    public const string Tamer = "tamer";
    public const string Fletcher = "fletcher";

    /// The clan upgrades the Viking Quartermaster sells.
    public static readonly StoreItem[] Upgrades =
    {
        new() { Key = FourthRaven,  Kind = StoreKind.Upgrade, Name = "Fourth Raven",         DefaultPrices = new[] { 8000L } },
        new() { Key = TradePost,    Kind = StoreKind.Upgrade, Name = "One more trade post",  DefaultPrices = new[] { 6000L } },
        new() { Key = BiggerCamps,  Kind = StoreKind.Upgrade, Name = "Bigger camps",         Steps = 2, DefaultPrices = new[] { 4000L, 8000L } },
        new() { Key = WardStore,    Kind = StoreKind.Upgrade, Name = "Ward store",           Steps = 2, DefaultPrices = new[] { 2000L, 4000L } },
        new() { Key = MemberSlot,   Kind = StoreKind.Upgrade, Name = "One more member slot", DefaultPrices = new[] { 12000L } },
    };

    /// <summary>
    /// A single step, which StepsOwned reports as 1 or 0 from a bool on the clan.
    /// </summary>
    public static readonly StoreItem BannerUnlock = new()
        { Key = Banners, Kind = StoreKind.Unlock, Name = "Clan banners", DefaultPrices = new[] { 1500L } };

    /// <summary>
    /// Builds a trinket with a one-entry price list, Steps 0 and its effect text and strength.
    /// </summary>
    private static StoreItem T(string key, string name, long price, string effect, float amount)
    {
        return new StoreItem
        {
            Key = key, Kind = StoreKind.Trinket, Name = name, Steps = 0,
            DefaultPrices = new[] { price }, Effect = effect, DefaultAmount = amount,
        };
    }

    /// <summary>
    /// Lantern's amount is in metres; every other amount is a fraction, so 0.05 shows as 5%, and Fx
    /// clamps them to 0–30 and 0–1 respectively.
    /// </summary>
    public static readonly StoreItem[] Trinkets =
    {
        T(Huntsman,    "Huntsman's Tooth",   1500, "{amount} more damage to creatures",       0.05f),
        T(Ironbark,    "Ironbark Charm",      800, "{amount} more damage to trees",           0.10f),
        T(Miner,       "Miner's Knuckle",     800, "{amount} more damage to rock and ore",    0.10f),
        T(Hearth,      "Hearth Ember",       1200, "Food lasts {amount} longer",              0.10f),
        T(Sailor,      "Sailor's Knot",      1000, "{amount} faster sailing",                 0.08f),
        T(Featherfall, "Featherfall Charm",   800, "{amount} less fall damage",               0.30f),
        T(Swimmer,     "Swimmer's Scale",     600, "{amount} less stamina used swimming",     0.25f),
        T(Lantern,     "Lantern Stone",       600, "A soft light around you, {amount}",       6f),
        T(Tamer,       "Tamer's Whistle",     800, "Creatures tame {amount} faster",          0.15f),
        T(Fletcher,    "Fletcher's Notch",   1200, "{amount} chance an arrow or bolt is not used up", 0.20f),
    };

    /// All of them. Upgrades, then the banner unlock, then every trinket.
    public static IEnumerable<StoreItem> All
    {
        // An iterator that is re-run on each enumeration. Its order fixes the order of config
        // binding and of the sync string.
        get
        {
            foreach (var u in Upgrades) yield return u;
            yield return BannerUnlock;
            foreach (var t in Trinkets) yield return t;
        }
    }

    /// <summary>
    /// Filled on the first ByKey call and not rebuilt afterwards.
    /// </summary>
    private static Dictionary<string, StoreItem> _byKey;

    public static StoreItem ByKey(string key)
    {
        if (_byKey == null)
        {
            _byKey = new Dictionary<string, StoreItem>();
            // The indexer overwrites rather than throws, so a duplicated key would keep the later
            // item.
            foreach (var i in All) _byKey[i.Key] = i;
        }
        // A null key returns null instead of reaching TryGetValue, and an unknown key returns null
        // too.
        return key != null && _byKey.TryGetValue(key, out var found) ? found : null;
    }

    /// The trinket a wearable's prefab name stands for, or null if it is not one.
    public static StoreItem TrinketOfPrefab(string prefab)
    {
        // Ordinal match on the prefix; "CW_Trinket_swimmer" leaves "swimmer" for the lookup.
        if (string.IsNullOrEmpty(prefab) || !prefab.StartsWith("CW_Trinket_", System.StringComparison.Ordinal)) return null;
        var t = ByKey(prefab.Substring("CW_Trinket_".Length));
        // A prefab that names a non-trinket, such as "CW_Trinket_banners", gives null.
        return t is { IsTrinket: true } ? t : null;
    }

    /// <summary>
    /// A null clan reads as zero. Trinkets and unknown keys also read as zero, since nothing on the
    /// clan counts them.
    /// </summary>
    public static int StepsOwned(Clan clan, string key) => clan == null ? 0 : key switch
    {
        FourthRaven => clan.storeRavens,
        TradePost   => clan.storeTradePosts,
        BiggerCamps => clan.storeCamps,
        WardStore   => clan.storeWardStore,
        MemberSlot  => clan.storeMembers,
        Banners     => clan.storeBanners ? 1 : 0,
        _ => 0,
    };

    /// <summary>
    /// The clan is dereferenced, so it must not be null. Keys outside the six cases, trinkets
    /// included, leave the clan unchanged.
    /// </summary>
    public static void TakeStep(Clan clan, string key)
    {
        switch (key)
        {
            case FourthRaven: clan.storeRavens++; break;
            case TradePost:   clan.storeTradePosts++; break;
            case BiggerCamps: clan.storeCamps++; break;
            case WardStore:   clan.storeWardStore++; break;
            case MemberSlot:  clan.storeMembers++; break;
            case Banners:     clan.storeBanners = true; break;
        }
    }

    /// <summary>
    /// Counters floor at zero, so undoing a step that was never taken leaves 0. The banner flag is
    /// simply cleared.
    /// </summary>
    public static void UndoStep(Clan clan, string key)
    {
        switch (key)
        {
            case FourthRaven: clan.storeRavens = System.Math.Max(0, clan.storeRavens - 1); break;
            case TradePost:   clan.storeTradePosts = System.Math.Max(0, clan.storeTradePosts - 1); break;
            case BiggerCamps: clan.storeCamps = System.Math.Max(0, clan.storeCamps - 1); break;
            case WardStore:   clan.storeWardStore = System.Math.Max(0, clan.storeWardStore - 1); break;
            case MemberSlot:  clan.storeMembers = System.Math.Max(0, clan.storeMembers - 1); break;
            case Banners:     clan.storeBanners = false; break;
        }
    }
}
