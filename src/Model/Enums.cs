namespace ClanWars.Model;

public enum RaidState
{
    Warning,
    Active,
    Over,
    AttackerVictory,
    DefenderVictory,
    WardDestroyed
}

public enum RaidSide
{
    Neutral,
    Attacker,
    Defender
}

public enum CaptureState
{
    Paused,
    Capturing,
    Reclaiming,
    Contested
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
    Economic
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
    Missing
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
    Retired
}

/// <summary>
/// The state of the inventory half of one Clan Store purchase.
/// </summary>
public enum InventoryTransactionState
{
    Prepared,
    AwaitingWorldSave,
    Settled,
    CleanupPending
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
    Cancelled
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
    Catapult = 4
}

public enum ClanBattleState
{
    Offered,
    Accepted,
    Fighting,
    Over,
    Countered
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
    Done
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
    BloodFeud = 80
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
    Completed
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
