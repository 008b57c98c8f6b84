using System.Collections.Generic;

namespace ClanWars.Model;

//Configuration is sent to clients so UI can show accurate limits.
[System.Serializable]
public class SyncConfig
{
    public bool valid;
    public bool peacefulClansEnabled;
    public bool clanPvpEnabled = true;
    public bool protectAllies = true;
    public float pvpDamageMultiplier = 5f;
    public float pvpBowDamageMultiplier = 4f;
    public float pvpMagicDamageMultiplier = 3f;
    public int maxClanSize = 4;
    public float claimRadius = 150f;
    public float captureSeconds = 300f;
    public float captureRadius = 50f;
    public float friendlyWardDistance = 305f;
    public float otherWardDistance = 505f;
    //where clans spawn, so ward placement near it can be advised.
    public bool spawnKnown;
    public float spawnX;
    public float spawnZ;
    public float spawnWardDistance = 200f;
    public float spawnOutpostDistance = 100f;
    public float spawnSafeRadius = 50f;
    public bool clanColours = true;
    public bool buildRequiresTerritory = true;
    public bool chestsNeedClanGround = true;
    public bool fireSpreads;
    public bool bedsNeedShelter;
    public float outpostRadius = 60f;
    public float outpostCaptureRadius = 20f;
    public float outpostCaptureSeconds = 180f;
    public float outpostShieldSeconds = 300f;
    public float outpostRaidSeconds = 1500f;
    public int outpostPieceLimit = 200;
    public int peacefulOutpostPieceLimit = 100;
    public int outpostsPerWard = 3;
    public float outpostFriendlyWardDistance = 350f;
    public float outpostEnemyWardDistance = 210f;
    public float moshpitRadius = 25f;
    public float battleWindowSeconds = 1800f;
    public float moshpitShieldRadius = 72f;
    public bool clanBattlesEnabled = true;
    public int clanBattleMaxRoster = 4;
    public bool clanTamesEnabled = true;
    public int tameGuardsPerBase = 5;
    public int tameGuardsPerCamp = 2;
    public int tameFollowersPerPlayer = 2;
    public float tameClaimRadius = 30f;
    public float clanBattleSeconds = 900f;
    public float clanBattleSpawnRadius = 10f;
    public float clanBattleRespawnSeconds = 10f;
    public float clanBattleFieldRadius = 60f;
    /// <summary>
    /// Attacks and Materials fix the shape of the damage table, which must hold Attacks * Materials
    /// = 25 entries to cover every pair.
    /// </summary>
    public const int Attacks = 5;
    public const int Materials = 5;
    public List<float> damage = new();
    public float furnitureMultiplier = 0.5f;
    public float Damage(AttackKind attack, MaterialClass material)
    {
        // The table is row-major, one row of Materials entries per attack kind. For example,
        // attack 2 against material 3 reads entry 2 * 5 + 3 = 13.
        int i = (int)attack * Materials + (int)material;
        // An index outside the list, including any lookup while the list is empty, falls back to a
        // multiplier of 1, so a short or unsent table leaves damage unscaled.
        return i >= 0 && i < damage.Count ? damage[i] : 1f;
    }

    //the cap that applies when both ends are peaceful. 'limit' is the clan's
    //current cap (its own if set, otherwise the server's).
    public static int PeacefulCap(int limit, int peacefulLimit, bool peaceful)
    {
        // A clan that is not peaceful, or a peaceful limit of zero or below, keeps the current cap
        // unchanged.
        if (!peaceful || peacefulLimit <= 0) return limit;
        // A limit of zero or below counts as uncapped, so the peaceful limit alone applies. With
        // limit 200 and peacefulLimit 100 the result is 100, and with limit 0 it is also 100.
        return limit > 0 ? System.Math.Min(limit, peacefulLimit) : peacefulLimit;
    }

    public List<string> warHammerPrefabs = new();

    public List<string> woodPrefabs = new();
    public List<string> ashwoodPrefabs = new();
    public List<string> stonePrefabs = new();
    public List<string> blackMarblePrefabs = new();
    public List<string> heavyPrefabs = new();
    public List<string> wildernessPieces = new();
    public float fireSpreadMetres = 0.1f;
    public float fireSpreadSeconds = 5f;
    public string relicFx = "";
    public string store = "";
    public int ravensPerClan = 3;
    public float ravenSecondsPerKm = 300f;
    public float ravenFeathersPerKm = 10f;
    /// <summary>
    /// The three radii and the three multipliers below are read as matching comma-separated lists,
    /// so the counts should stay equal.
    /// </summary>
    public string ravenRadii = "250,500,1000";
    public string ravenCostMultipliers = "1,1.25,1.5";
    public string ravenFeatherItem = "Feathers";
    public int maxTradePosts = 3;
    public float caravanSecondsPerKm = 300f;
    public int maxAmountPerStack = 9999;
    public int moshpitCount = 5;
    public bool freshCharactersRequired = true;
    public bool bindCharactersToServer = true;
    public float freshMaxSkillLevel = 1f;
    public bool requireClanWarsMod = true;
    public bool renownEnabled;
    public string deeds = "";
    public string honours = "";
    public bool renownWarboundOnly = true;
    /// <summary>
    /// A clan below this much renown does not take a place on the board.
    /// </summary>
    public int renownMinimumToPlace = 50;

    public int renownRewardFirst = 5;
    public int renownRewardSecond = 3;
    public int renownRewardThird = 2;
    public int renownRewardCap = 15;

    public int renownCaptureBase = 100;
    public int renownCaptureOutpost = 40;
    public int renownDestroyBase = 60;
    public int renownDestroyOutpost = 25;
    public int renownDefendBase = 60;
    public int renownDefendOutpost = 25;
    public int renownMilitaryPerHour = 5;
    public int renownEconomicPerHour = 3;
    public int renownBattleWin = 30;
    public int renownBattleWinPerFighter = 10;
    public int renownPairLimit = 2;
    /// <summary>
    /// This window is 86400 seconds, which is one day.
    /// </summary>
    public float renownPairWindowSeconds = 86400f;
    public int renownSeasonWeeks = 1;

    public int minTagLength = 2;

    public int maxTagLength = 5;

    //leadership falls to a member who simply stops playing. One who is only
    //temporarily away should not have to explain themselves upon return.
    public float leaderInactivitySeconds = 259200f;

    //whole clans have gone into hiding with an unclaimed ward. Holding a clan to
    //account needs a threshold, and someone must eventually be able to restore it.
    public float clanAbandonmentSeconds = 604800f;

    public bool raidingEnabled = true;

    public int minClanWards = 3;

    public int peacefulClanWards = 1;
    public float raidSeconds = 1800f;
    public float raidCooldownSeconds = 7200f;
    public float defenderPresenceRadius = 250f;
    public bool campRaidNeedsDefenderOnline = true;

    public float wardDiscoveryRadius = 200f;
}

[System.Serializable]
public class SyncClaim
{
    public long wardUser;
    public uint wardId;
    public string clanId;
    public float x;
    public float z;
}

[System.Serializable]
public class SyncBattle
{
    /// <summary>
    /// a and b are the two sides of one battle.
    /// </summary>
    public long a;
    public long b;
}

[System.Serializable]
public class SyncMoshpit
{
    public float x;
    public float z;
}

[System.Serializable]
public class SyncHonour
{
    public long playerId;
    /// <summary>
    /// This is a bit mask, with each set bit standing for one honour the player holds.
    /// </summary>
    public int mask;
}

//a fixed point of the world, such as a boss's altar, for directions to it.
[System.Serializable]
public class SyncLandmark
{
    public string key = "";
    public float x;
    public float z;
}

[System.Serializable]
public class SyncPoint
{
    public float x;
    public float z;
}

[System.Serializable]
public class SyncSeason
{
    public bool enabled;
    public int number;
    public bool running;
    public long secondsLeft;

    public int championStreak;

    public string championClan = "";
}

[System.Serializable]
public class SyncReward
{
    public int percent;
    public int season;
    public int place;
    public string clanId = "";
}

[System.Serializable]
public class Snapshot
{
    public SyncSeason season = new();
    public List<SyncReward> seasonRewards = new();
    public List<SyncClan> clans = new();

    public List<SyncRaid> raids = new();

    public List<SyncBattle> battles = new();

    public List<SyncMoshpit> moshpits = new();
    public List<SyncHonour> honours = new();

    //Where a boss's altar is, so its whereabouts keeps pointing after every
    //record of the attempt has passed.
    public List<SyncLandmark> bossAltars = new();
    public List<SyncClaim>  claims = new();
    public List<SyncOutpost> outposts = new();
    /// <summary>
    /// Player ids that are currently counted as being in combat.
    /// </summary>
    public List<long> combatants = new();
    public SyncConfig config = new();
}

[System.Serializable]
public class CommandRequest
{
    public string verb;
    public long playerId;
    public string playerName;
    public List<string> args = new();
}

[System.Serializable]
public class TextResponse
{
    public List<string> lines = new();
}

/// <summary>Where a relic is, as the numbers UiRelic.place carries (RelicPlace).</summary>
public static class SyncRelic
{
    public const int InPit = (int)RelicPlace.Shrine;
    public const int Held = (int)RelicPlace.Equipped;
    public const int OnPlayer = (int)RelicPlace.Carried;
}

/// <summary>A raven's state as UiRaven.state carries it: 1 while on a mission, 2 once back.</summary>
public static class SyncRaven
{
    public const int Flying = 1;
}

/// <summary>A delivery's state as UiDelivery.state carries it (ShipmentState): on its way, or done.</summary>
public static class SyncDelivery
{
    public const int Travelling = (int)ShipmentState.InTransit;
    public const int Done = (int)ShipmentState.Delivered;
}
