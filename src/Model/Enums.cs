namespace ClanWars.Model;

public enum RaidState
{
    Warning,
    Active,
    Over,
    AttackerVictory,
    DefenderVictory,
    WardDestroyed,
    // Other names: 0 is a state never set; a raid whose place is gone or changed hands is over.
    None = 0,
    Ended = Over,
    Aborted = Over
}

public enum RaidSide
{
    Neutral,
    Attacker,
    Defender,
    None = Neutral
}

public enum CaptureState
{
    Paused,
    Capturing,
    Reclaiming,
    Contested,
    // Nobody moves the bar: the shield is up or nobody is there.
    Holding = Paused
}

public enum Relation
{
    Self,
    SameClan,
    Ally,
    Rival,
    Neutral
}


public enum ClanRank { Member, Officer, Leader }

public enum RelicCategory
{
    Military,
    Economic,
    Buff = Military
}

public enum RelicPlace
{
    Shrine,
    Ground,
    Container,
    Cart,
    Ship,
    Tombstone,
    ItemStand,
    Carried,
    Equipped,
    Missing,
    // No known place.
    Unknown = Missing,
    // At its shrine, where the protection counts down.
    InTheWorld = Shrine
}

public enum RelicLifecycle
{
    /// <summary>
    /// Values start at 1, so a default of 0 is no lifecycle at all.
    /// </summary>
    Protected = 1,
    Available = 2,
    Claimed = 3
}

public enum ShipmentState
{
    InTransit,
    WaitingForSpace,
    Delivered,
    PreparedForDeposit,
    AwaitingWorldSave,
    Retired,
    Returned = Delivered
}

/// <summary>
/// The state of the inventory half of one Clan Store purchase.
/// </summary>
public enum InventoryTransactionState
{
    Prepared,
    AwaitingWorldSave,
    Settled,
    CleanupPending,
    Reserved = Prepared
}

public enum OfferState
{
    AwaitingProposerEscrow,
    Open,
    AwaitingAccepterEscrow,
    Completed,
    Cancelled,
    Countered
}

/// <summary>
/// How a clan matchup finished.
/// </summary>
public enum ClanBattleOutcome
{
    None,
    Won,
    Draw,
    Declined,
    Unanswered,
    Expired,
    Forfeited,
    Cancelled,
    Completed = Won
}

public enum BattleState
{
    Challenged,
    Accepted,
    Fighting,
    Over
}

/// <summary>
/// How a battle finished, once it has.
/// </summary>
public enum BattleOutcome
{
    None,
    Won,
    Forfeit,
    Declined,
    Cancelled,
    Expired,
    Draw,
    Unanswered,
    Withdrawn,
    LeftArena
}

/// <summary>
/// The kind of attack used. Numeric values are explicit: new values are
/// appended, never reordered.
/// </summary>
public enum AttackKind
{
    /// <summary>
    /// These values are sent or stored as numbers, so an existing one must never be renumbered.
    /// </summary>
    Normal = 0,
    FireArrow = 1,
    WarHammer = 2,
    BatteringRam = 3,
    Catapult = 4,
    General = Normal
}

public enum ClanBattleState
{
    Offered,
    Accepted,
    Fighting,
    Over,
    Countered,
    Pending = Offered,
    Challenged = Offered,
    Fought = Fighting
}

public enum DeedFamily
{
    Explore,
    Build,
    Hoard,
    Trophies,
    Beasts,
    Gear,
    Bosses,
    War
}

public enum DeedList
{
    /// <summary>
    /// Values start at 1, leaving 0 as no list.
    /// </summary>
    ClanPath = 1,
    Personal = 2,
    Board = 3,
    Season = 4,
    Feud = 5
}

public enum DeedState
{
    Open,
    Ready,
    Done,
    Active = Open,
    // A PvP deed once met and paid.
    Answered = Done
}

/// <summary>
/// Each family takes its own block of ten, such as Build at 10 to 18 and War at 70 to 80, so a new
/// kind goes inside its family's block without shifting the others.
/// </summary>
public enum DeedKind
{
    // Explore
    Reach = 1,
    Delve = 2,
    Find = 3,

    // Build
    Settle = 10,
    Fortify = 11,
    Workshop = 12,
    Fields = 13,
    PortalRoad = 14,
    Shipwright = 15,
    SiegeWorks = 16,
    Banner = 17,
    AlliesRoad = 18,

    // Hoard
    Stockpile = 20,
    Larder = 21,
    Apothecary = 22,
    Quiver = 23,

    // Trophies
    Trophies = 30,

    // Beasts
    Tame = 40,
    Breed = 41,
    Saddle = 42,
    Stable = 43,

    // Gear
    Arm = 50,
    Wear = 51,
    Wield = 52,
    Cape = 53,
    Belt = 54,

    // Bosses
    Seek = 60,
    Fight = 61,
    Rematch = 62,

    // War
    Conquest = 70,
    Outrider = 71,
    HoldTheLine = 72,
    Siege = 73,
    RelicKeeper = 74,
    RelicHunter = 75,
    Champion = 76,
    Bounty = 77,
    Scout = 78,
    Duellist = 79,
    BloodFeud = 80,

    // The same kinds under the names the catalogue rows use.
    Build = Workshop,
    Tend = Fields,
    Harvest = Fields,
    Make = Stockpile,
    Forge = Stockpile,
    Smelt = Stockpile,
    Brew = Apothecary,
    Cook = Larder,
    Pass = Fight,
    WearSet = Wear,
    Capture = Conquest,
    Clear = Outrider,
    Kill = Duellist,
    Decisive = Conquest,
    DecisiveOutpost = Outrider
}

public enum MaterialClass
{
    Wood,
    Ashwood,
    Stone,
    BlackMarble,
    Heavy
}

public enum RavenState
{
    Scouting,
    Completed,
    Wandering = Scouting
}

public enum HonourBuff
{
    StaminaRegen,
    MaxStamina,
    MaxHealth,
    MeleeDamage,
    Armour,
    AttackStamina,
    PlayerDamage,
    MoveSpeed,
    WoodYield,
    StoneYield,
    OreYield,
    FarmingYield,
    GatheringYield,
    TraderSell,
    CarryWeight
}

public enum RenownPairKind
{
    Raid,
    Battle
}
