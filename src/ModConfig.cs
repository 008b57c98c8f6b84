using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ClanWars.Deeds;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Store;
using UnityEngine;

namespace ClanWars
{
    /// <summary>
    /// Every setting, bound to the BepInEx configuration file on first start. The
    /// server's values are sent to every client when one connects.
    /// </summary>
    public static class ModConfig
    {
        // --- Combat -------------------------------------------------------------
        public static ConfigEntry<bool> ClanPvpEnabled;
        public static ConfigEntry<bool> ProtectAllies;
        public static ConfigEntry<float> PvpDamageMultiplier;
        public static ConfigEntry<float> PvpBowDamageMultiplier;
        public static ConfigEntry<float> PvpMagicDamageMultiplier;
        public static ConfigEntry<float> SpawnSafeRadius;
        public static ConfigEntry<bool> PeacefulClansEnabled;

        // --- Clans --------------------------------------------------------------
        public static ConfigEntry<int> MinTagLength;
        public static ConfigEntry<int> MaxTagLength;
        public static ConfigEntry<int> MaxClanSize;
        public static ConfigEntry<float> LeaderInactivityDuration;
        public static ConfigEntry<float> ClanAbandonmentDuration;
        public static ConfigEntry<bool> ShowTagInNamePlate;
        public static ConfigEntry<bool> ShowTagInChat;
        public static ConfigEntry<bool> ShowClanColours;

        public static ConfigEntry<KeyboardShortcut> UiHotkey;
        public static ConfigEntry<KeyboardShortcut> BattleTableHotkey;
        public static ConfigEntry<KeyboardShortcut> GuideHotkey;
        public static ConfigEntry<bool> ShowGuide;

        // --- Beds ---------------------------------------------------------------
        public static ConfigEntry<int> MaxClaimedBeds;
        public static ConfigEntry<float> BedSpawnCooldownSeconds;

        // --- Trade --------------------------------------------------------------
        public static ConfigEntry<int> MaxTradePosts;
        public static ConfigEntry<float> CaravanSecondsPerKm;
        public static ConfigEntry<float> DeliveredCaravanShownSeconds;
        public static ConfigEntry<int> MaxAmountPerStack;

        public static ConfigEntry<int> EscrowTimeoutSeconds;
        public static ConfigEntry<float> DeliveryRetryIntervalSeconds;

        // --- Raiding ------------------------------------------------------------
        public static ConfigEntry<bool> RaidingEnabled;
        public static ConfigEntry<float> WardClaimRadius;
        public static ConfigEntry<int> MinClanWards;
        public static ConfigEntry<int> PeacefulClanWards;
        public static ConfigEntry<float> OpenLandCooldownSeconds;
        public static ConfigEntry<int> OpenLandSpots;
        public static ConfigEntry<float> FriendlyWardMinimumDistance;
        public static ConfigEntry<float> OtherClanWardMinimumDistance;
        public static ConfigEntry<float> WardMinimumDistanceFromSpawn;
        public static ConfigEntry<string> BossAltarLocationNames;

        // --- Outposts -----------------------------------------------------------
        public static ConfigEntry<float> ClanOutpostMinimumDistanceFromSpawn;
        public static ConfigEntry<int> ClanOutpostsPerClanWard;
        public static ConfigEntry<float> ClanOutpostFlagTerritoryClaim;
        public static ConfigEntry<int> ClanOutpostFlagPieceLimit;
        public static ConfigEntry<int> PeacefulOutpostPieceLimit;
        public static ConfigEntry<float> ClanOutpostMinimumDistanceFromFriendlyWard;
        public static ConfigEntry<float> ClanOutpostMinimumDistanceFromEnemyWard;
        public static ConfigEntry<float> ClanOutpostCaptureRadius;
        public static ConfigEntry<bool> BuildingRequiresClanTerritory;
        public static ConfigEntry<bool> ChestsNeedClanGroundToOpen;
        public static ConfigEntry<bool> ClanOutpostRaidRequiresDefenderOnline;
        public static ConfigEntry<float> ClanOutpostRaidShieldSeconds;
        public static ConfigEntry<float> ClanOutpostCaptureSeconds;
        public static ConfigEntry<float> ClanOutpostRaidMaxDurationSeconds;
        public static ConfigEntry<string> WildernessPieces;

        public static ConfigEntry<float> RaidDefenderPresenceRadius;
        public static ConfigEntry<float> RaidMaxDurationSeconds;
        public static ConfigEntry<float> RaidCooldownSeconds;
        public static ConfigEntry<float> WardCaptureSeconds;
        public static ConfigEntry<float> RaidCaptureRadius;
        public static ConfigEntry<float> PlayerWardDiscoveryRadius;
        public static ConfigEntry<float> PlayerWardDiscoveryCheckIntervalSeconds;

        // --- Ravens -------------------------------------------------------------
        public static ConfigEntry<int> RavensPerClan;
        public static ConfigEntry<float> RavenSecondsPerKm;
        public static ConfigEntry<string> RavenScoutRadii;
        public static ConfigEntry<string> RavenRadiusCostMultipliers;
        public static ConfigEntry<float> RavenFeatherCostPerKm;
        public static ConfigEntry<string> RavenFeatherItem;

        // --- Damage ---------------------------------------------------------------
        public static ConfigEntry<float> GeneralWeaponStructureDamageMultiplier;
        public static ConfigEntry<float> FurnitureDamageMultiplier;
        public static ConfigEntry<string> ExtraWarHammerPrefabs;
        public static ConfigEntry<string> WoodPrefabs;
        public static ConfigEntry<string> AshwoodPrefabs;
        public static ConfigEntry<string> StonePrefabs;
        public static ConfigEntry<string> BlackMarblePrefabs;
        public static ConfigEntry<string> HeavyPrefabs;
        public static ConfigEntry<bool> FireSpreads;
        public static ConfigEntry<float> FireSpreadMetres;
        public static ConfigEntry<float> FireSpreadIntervalSeconds;

        // --- Moshpits -------------------------------------------------------------
        public static ConfigEntry<int> MoshpitCount;
        public static ConfigEntry<float> MoshpitMinimumDistance;
        public static ConfigEntry<float> MoshpitArenaRadius;
        public static ConfigEntry<float> MoshpitShieldRadius;
        public static ConfigEntry<float> BattleCommenceWindowSeconds;

        public static ConfigEntry<bool> MoshpitMilestonesEnabled;
        public static ConfigEntry<int> QualifyingWinsPerOpponent;
        public static ConfigEntry<float> QualifyingWindowSeconds;
        public static ConfigEntry<int> LeaderboardSize;

        // --- Clan battles ---------------------------------------------------------
        /// <summary>
        /// Keyed by the milestone's id, which never changes; its name in the config,
        /// which can.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> MilestoneWins =
            new Dictionary<string, ConfigEntry<int>>();

        private static readonly Dictionary<string, List<ConfigEntry<float>>> MilestoneRewards =
            new Dictionary<string, List<ConfigEntry<float>>>();

        public static ConfigEntry<bool> ClanBattlesEnabled;
        public static ConfigEntry<int> ClanBattleMaxRoster;
        public static ConfigEntry<float> ClanBattleSeconds;
        public static ConfigEntry<float> ClanBattleFieldRadius;
        public static ConfigEntry<float> ClanBattleSpawnRadius;
        public static ConfigEntry<float> ClanBattleRespawnSeconds;
        public static ConfigEntry<float> ClanBattleSpawnLingerSeconds;

        // --- Tames ----------------------------------------------------------------
        public static ConfigEntry<bool> ClanTamesEnabled;
        public static ConfigEntry<int> TameGuardsPerBase;
        public static ConfigEntry<int> TameGuardsPerCamp;
        public static ConfigEntry<int> FightingFollowersPerPlayer;
        public static ConfigEntry<float> TameClaimRadius;

        // --- Renown ---------------------------------------------------------------
        public static ConfigEntry<bool> RenownEnabled;
        public static ConfigEntry<bool> RenownWarboundOnly;

        public static ConfigEntry<int> RenownRaidCaptureBase;
        public static ConfigEntry<int> RenownRaidCaptureOutpost;
        public static ConfigEntry<int> RenownRaidDestroyBase;
        public static ConfigEntry<int> RenownRaidDestroyOutpost;
        public static ConfigEntry<int> RenownRaidDefendBase;
        public static ConfigEntry<int> RenownRaidDefendOutpost;
        public static ConfigEntry<int> RenownRelicMilitaryPerHour;
        public static ConfigEntry<int> RenownRelicEconomicPerHour;
        public static ConfigEntry<int> RenownBattleWin;
        public static ConfigEntry<int> RenownBattleWinPerFighter;

        public static ConfigEntry<int> RenownPairLimit;
        public static ConfigEntry<int> RenownPairWindowSeconds;

        public static ConfigEntry<int> RenownSeasonWeeks;
        public static ConfigEntry<int> RenownMinimumToPlace;
        public static ConfigEntry<int> RenownRewardFirst;
        public static ConfigEntry<int> RenownRewardSecond;
        public static ConfigEntry<int> RenownRewardThird;
        public static ConfigEntry<int> RenownRewardCap;
        public static ConfigEntry<int> ClanLeaderboardSize;

        // --- Discord --------------------------------------------------------------
        public static ConfigEntry<bool> DiscordEnabled;
        public static ConfigEntry<string> DiscordBotUrl;

        // --- Fresh start ----------------------------------------------------------
        public static ConfigEntry<bool> FreshCharactersRequired;
        public static ConfigEntry<bool> BindCharactersToServer;
        public static ConfigEntry<float> FreshMaxSkillLevel;
        public static ConfigEntry<string> FreshStarterItems;
        public static ConfigEntry<float> ReturnSkillTolerance;
        public static ConfigEntry<int> ReturnItemTolerance;
        public static ConfigEntry<bool> RefuseUnreadableCharacters;

        public static ConfigEntry<bool> BedsNeedShelter;

        public static ConfigEntry<string> ExemptPlayers;

        // --- Server -------------------------------------------------------------
        public static ConfigEntry<int> RaidLogSize;
        public static ConfigEntry<int> TradeLogSize;
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<string> DefaultLanguage;

        public static ConfigEntry<int> ConfigVersion;
        private const int CurrentConfigVersion = 5;

        private static ConfigFile _file;

        // --- Safe reads ----------------------------------------------------------

        public static int TagMin { get { return Mathf.Max(1, MinTagLength.Value); } }
        public static int TagMax { get { return Mathf.Max(TagMin, MaxTagLength.Value); } }

        /// <summary>
        /// Rereads the configuration file from disk. Every reader of these values runs
        /// server side at run time, so a reloaded file takes effect immediately. Values
        /// synced to clients at connection are resent the next time one connects.
        /// </summary>
        public static void Reload()
        {
            if (_file == null) return;
            try
            {
                _file.Reload();
                NormalizeFiniteValues();
                NormalizeDurations();
                Util.Log.Info(I18n.LocalizationRuntime.Diagnostic(
                    "diagnostic.config.reloaded",
                    new Dictionary<string, string> { { "path", _file.ConfigFilePath } }));
            }
            catch (Exception e)
            {
                Util.Log.Warn(I18n.LocalizationRuntime.Diagnostic(
                    "diagnostic.config.reload_failed",
                    new Dictionary<string, string> { { "detail", e.Message } }));
            }
        }

        /// <summary>
        /// Binds every setting to the configuration file, upgrades old values once and
        /// repairs values that cannot be used.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            _file = cfg;

            ClanPvpEnabled = cfg.Bind("Combat", "ClanPvpEnabled", true,
                "Master switch for Clan Wars combat rules. false = players cannot fight each other outside moshpit duels and clan battles.");
            ProtectAllies = cfg.Bind("Combat", "ProtectAllies", true,
                "Members of allied clans cannot damage each other.");
            PvpDamageMultiplier = cfg.Bind("Combat", "PvpDamageMultiplier", 5f,
                "Multiplier on the damage one player deals to another, including the fire, poison and spirit damage it leaves over time. Applied after armour and resistances, so those still protect as usual. 1 = vanilla, 2 = double, 0.5 = half, 0 = players cannot hurt each other.");
            PvpBowDamageMultiplier = cfg.Bind("Combat", "PvpBowDamageMultiplier", 4f,
                "Multiplier on the damage a bow or crossbow shot deals to another player, used in place of PvpDamageMultiplier for those shots, applied the same way. Arrows and bolts never stagger a player. 1 = vanilla, 2 = double, 0.5 = half, 0 = bows cannot hurt players.");
            PvpMagicDamageMultiplier = cfg.Bind("Combat", "PvpMagicDamageMultiplier", 3f,
                "Multiplier on the damage a staff's magic deals to another player, used in place of PvpDamageMultiplier for elemental and blood magic, applied the same way. 1 = vanilla, 2 = double, 0.5 = half, 0 = magic cannot hurt players.");
            SpawnSafeRadius = cfg.Bind("Combat", "SpawnSafeRadius", 50f,
                "Radius of the safe zone around the world spawn, in metres. No player can harm another inside it, and no blow crosses its edge either way, so nobody can be attacked from outside their safety or strike out from within it. A pale dome shows where the peace ends, and anyone may walk through it. 0 = no safe zone.");
            PeacefulClansEnabled = cfg.Bind("Combat", "PeacefulClansEnabled", true,
                "New clans and their claims remain peaceful until the leader enters the war or initiates the first raid. Each member may permanently opt into combat after the clan becomes warbound. The server's setting is authoritative.");

            MinTagLength = cfg.Bind("Clans", "MinTagLength", 2, "Fewest characters a clan tag may have.");
            MaxTagLength = cfg.Bind("Clans", "MaxTagLength", 5, "Most characters a clan tag may have.");
            MaxClanSize = cfg.Bind("Clans", "MaxClanSize", 4,
                "Most players in one clan, every rank counted, plus any steps bought at the clan store. 0 = unlimited. A clan over the limit keeps its members but takes no new ones.");
            LeaderInactivityDuration = cfg.Bind("Clans", "LeaderInactivityDuration", 259200f,
                "Authenticated-inactivity seconds before a clan leader becomes an Officer and the oldest eligible Officer, otherwise Member, becomes leader. 259200 = 72 hours. 0 disables automatic succession.");
            ClanAbandonmentDuration = cfg.Bind("Clans", "ClanAbandonmentDuration", 604800f,
                "Authenticated-inactivity seconds across every current member before the clan is disbanded and only its Clan Wards and Outpost Flags are removed. 604800 = 168 hours. 0 disables automatic abandonment cleanup.");
            ShowTagInNamePlate = cfg.Bind("Clans", "ShowTagInNamePlate", true,
                "Show [TAG] before player names above characters.");
            ShowTagInChat = cfg.Bind("Clans", "ShowTagInChat", true,
                "Show [TAG] before player names in chat.");
            ShowClanColours = cfg.Bind("Clans", "ClanColours", true,
                "Paint clan colours on members' gear, Clan Wards, Outpost Flags, ship sails and banners. Off leaves them as Valheim made them.");

            UiHotkey = cfg.Bind("Interface", "UiHotkey", new KeyboardShortcut(KeyCode.F6),
                "Key that opens the clan panel. Per player.");
            BattleTableHotkey = cfg.Bind("Interface", "BattleTableHotkey", new KeyboardShortcut(KeyCode.F4),
                "Key that opens the clan's battles while looking at your clan's cartography table. Per player.");
            GuideHotkey = cfg.Bind("Interface", "GuideHotkey", new KeyboardShortcut(KeyCode.H),
                "Key that shows or hides the guide beside the clan panel, while the panel is open and nothing is being typed. On a controller it is the top face button (Y, Triangle or X). Per player.");
            ShowGuide = cfg.Bind("Interface", "ShowGuide", true,
                "Whether the guide beside the clan panel is shown. The guide key and the Guide button change it. Per player.");

            MaxTradePosts = cfg.Bind("Trade", "MaxTradePosts", 3,
                "Most chests a clan may register as trade posts, plus any steps bought at the clan store.");
            CaravanSecondsPerKm = cfg.Bind("Trade", "CaravanSecondsPerKm", 300f,
                "Seconds a caravan takes per kilometre between the two trade posts (300 = 5 minutes per km).");
            DeliveredCaravanShownSeconds = cfg.Bind("Trade", "DeliveredCaravanShownSeconds", 900f,
                "Seconds a delivered caravan stays on the Trade tab (900 = 15 minutes). It stays in the Trade Log either way.");
            MaxAmountPerStack = cfg.Bind("Trade", "MaxAmountPerStack", 9999,
                "Most of one item type a single trade may carry.");
            EscrowTimeoutSeconds = cfg.Bind("Trade", "EscrowTimeoutSeconds", 60,
                "Seconds a proposed or accepted trade may wait for the server to start taking its goods from the trade post before it is called off. The goods are normally taken at once; this is only a safety net. Never less than 10.");
            DeliveryRetryIntervalSeconds = cfg.Bind("Trade", "DeliveryRetryIntervalSeconds", 5f,
                "Seconds between unload attempts while a caravan waits for room in a full trade post.");

            RaidingEnabled = cfg.Bind("Raiding", "RaidingEnabled", true, "Master switch for raids.");
            WardClaimRadius = cfg.Bind("Raiding", "WardClaimRadius", 150f,
                "Radius of the land a Clan Ward claims, in metres. Outsiders, allies included, cannot build, open, claim beds or damage anything inside it, except in a raid on that Ward.");
            MinClanWards = cfg.Bind("Raiding", "MinClanWards", 3,
                "Clan Wards a clan may hold to begin with, and the lowest its limit can fall. Every Ward the clan captures raises its limit by one and every Ward it loses lowers it by one; there is no upper limit. A Ward past the limit claims no land. 0 = unlimited.");
            PeacefulClanWards = cfg.Bind("Raiding", "PeacefulClanWards", 1,
                "Clan Wards a Peaceful clan may hold. Entering the war lifts it to the limit every Warbound clan has (MinClanWards). Wards a clan already holds keep their land; only new ones claim nothing while the clan is at the limit. 0 = the same limit as a Warbound clan.");
            OpenLandCooldownSeconds = cfg.Bind("Raiding", "OpenLandCooldownSeconds", 300f,
                "Seconds a player waits between two looks for open land on the War Map. A Clan Ward refused for standing too close counts as a look. 300 = 5 minutes. The lowest is 10.");
            OpenLandSpots = cfg.Bind("Raiding", "OpenLandSpots", 3,
                "Spots of open land one look marks on the player's War Map, nearest first. 1 to 10.");
            FriendlyWardMinimumDistance = cfg.Bind("Raiding", "FriendlyWardMinimumDistance", 305f,
                "Minimum distance between two Clan Wards of the same clan, in metres, centre to centre.");
            OtherClanWardMinimumDistance = cfg.Bind("Raiding", "OtherClanWardMinimumDistance", 505f,
                "Minimum distance between Clan Wards of different clans, allies included, in metres, centre to centre.");
            WardMinimumDistanceFromSpawn = cfg.Bind("Raiding", "WardMinimumDistanceFromSpawn", 200f,
                "Minimum distance between a Clan Ward and the world spawn, any boss altar (BossAltarLocationNames) and any trader (TraderLocationNames), in metres. Wards already standing are left as they are.");
            BossAltarLocationNames = cfg.Bind("Raiding", "BossAltarLocationNames",
                "Eikthyrnir,GDKing,Bonemass,Dragonqueen,GoblinKing,Mistlands_DvergrBossEntrance1,FaderLocation,DN_Bossroom",
                "The world locations that count as boss altars, which Clan Wards and Clan Outposts keep their distance from as they do from the world spawn and traders. Comma-separated location names.");

            ClanOutpostsPerClanWard = cfg.Bind("Outposts", "ClanOutpostsPerClanWard", 3,
                "Clan Outpost Flags a clan may have standing for every Clan Ward it holds. Lose a Ward and the Outposts already raised stay, but no new one may be raised until the clan is back within its allowance.");
            ClanOutpostFlagTerritoryClaim = cfg.Bind("Outposts", "ClanOutpostFlagTerritoryClaim", 60f,
                "Radius of the land a Clan Outpost Flag claims, in metres. Only the owning clan may build inside it.");
            ClanOutpostFlagPieceLimit = cfg.Bind("Outposts", "ClanOutpostFlagPieceLimit", 200,
                "Most pieces that may stand on one Outpost, plus any steps bought at the clan store. Counted per Outpost, not per clan, and counted as pieces are placed and taken down rather than by sweeping the world.");
            PeacefulOutpostPieceLimit = cfg.Bind("Outposts", "PeacefulOutpostPieceLimit", 100,
                "Most pieces that may stand on one Outpost of a Peaceful clan. Entering the war lifts it to ClanOutpostFlagPieceLimit. Pieces already standing stay; only new ones are refused. 0 = the same limit as a Warbound clan's.");
            ClanOutpostMinimumDistanceFromFriendlyWard = cfg.Bind("Outposts", "ClanOutpostMinimumDistanceFromFriendlyWard", 350f,
                "Metres between a Clan Outpost and a Clan Ward of the same clan, centre to centre, enforced both ways: no camp may be raised this close to one of its clan's Wards, and no Ward may be raised this close to one of its clan's camps. The claim radius is not added to this.");
            ClanOutpostMinimumDistanceFromEnemyWard = cfg.Bind("Outposts", "ClanOutpostMinimumDistanceFromEnemyWard", 210f,
                "Metres between a Clan Outpost and another clan's Clan Ward, centre to centre, enforced both ways as above. The claim radius is not added to this.");
            ClanOutpostMinimumDistanceFromSpawn = cfg.Bind("Outposts", "ClanOutpostMinimumDistanceFromSpawn", 100f,
                "Minimum distance between a Clan Outpost Flag and the world spawn, any boss altar (BossAltarLocationNames) and any trader (TraderLocationNames), in metres. Camps already standing are left as they are.");
            ClanOutpostCaptureRadius = cfg.Bind("Outposts", "ClanOutpostCaptureRadius", 20f,
                "Radius of the capture zone around a raided Outpost, in metres. Smaller than a Ward's, but the same capture otherwise.");
            ClanOutpostRaidRequiresDefenderOnline = cfg.Bind("Outposts", "ClanOutpostRaidRequiresDefenderOnline", true,
                "A raid on a Clan Outpost can only be started while a member of the owning clan is on the server. Unlike a Clan Ward, they do not have to be anywhere near the camp: nobody keeps watch over a forward position far from home, and asking them to would mean camps could almost never be raided. Turn this off to let camps be taken while their owners are away entirely.");
            ClanOutpostRaidMaxDurationSeconds = cfg.Bind("Outposts", "ClanOutpostRaidMaxDurationSeconds", 1500f,
                "How long a raid on a Clan Outpost may last, in seconds, before the defenders win by holding out. Shorter than a raid on a base (RaidMaxDurationSeconds), and note that the camp's shield is spent out of it: with the defaults, five of the twenty-five minutes pass before the camp can be touched.");
            ClanOutpostCaptureSeconds = cfg.Bind("Outposts", "ClanOutpostCaptureSeconds", 180f,
                "How long a Clan Outpost must be held without a break to capture it, in seconds. Shorter than a Clan Ward's (WardCaptureSeconds): a camp is a smaller prize on tighter ground, and its shield has already bought its owners time to arrive.");
            ClanOutpostRaidShieldSeconds = cfg.Bind("Outposts", "ClanOutpostRaidShieldSeconds", 300f,
                "How long a Clan Outpost is shielded when a raid on it begins, in seconds. A dome closes over the camp: nobody but the owning clan can enter, nobody can harm anybody through it or within it, nothing on the camp can be destroyed and the capture does not move. It is the warning a camp far from home would otherwise never get. 0 turns it off entirely.");
            BuildingRequiresClanTerritory = cfg.Bind("Outposts", "BuildingRequiresClanTerritory", true,
                "Building is only allowed on your own clan's land - inside one of its Clan Wards or Clan Outposts. Out in the wilderness only the few pieces in WildernessPieces may be raised. Turn this off to let anyone build anywhere, as Valheim normally does.");
            ChestsNeedClanGroundToOpen = cfg.Bind("Outposts", "ChestsNeedClanGroundToOpen", true,
                "A chest a player built stays shut while no clan holds the ground it stands on - after the Clan Ward or Clan Outpost Flag over it has fallen, say. It opens again for whoever claims that ground next. Chests the world put down itself, out in ruins and abandoned camps, are never affected.");
            WildernessPieces = cfg.Bind("Outposts", "WildernessPieces", "fire_pit,piece_workbench,piece_cookingstation",
                "The pieces anyone may raise out in the wilderness, by prefab name, separated by commas. By default a Campfire, a Workbench and a wooden Cooking Station - enough to survive a journey, not enough to settle. Beds of every kind are always allowed too, so anyone can set a place to wake up, and so are Clan Wards and Clan Outpost Flags: they are how land is claimed in the first place.");

            RaidDefenderPresenceRadius = cfg.Bind("Raiding", "RaidDefenderPresenceRadius", 250f,
                "A raid can start only while a member of the defending clan is online within this many metres of the Ward. Allies do not count.");
            RaidMaxDurationSeconds = cfg.Bind("Raiding", "RaidMaxDurationSeconds", 1800f,
                "Seconds a raid lasts. If the Ward is not fully captured by then, the defenders win.");
            RaidCooldownSeconds = cfg.Bind("Raiding", "RaidCooldownSeconds", 7200f,
                "Seconds of protection only the defending clan receives when a raid ends. Protected clans cannot be targeted, but may initiate a valid raid immediately; doing so ends their protection. 7200 = 2 hours. 0 disables it.");
            WardCaptureSeconds = cfg.Bind("Raiding", "WardCaptureSeconds", 300f,
                "Seconds of attacker control needed to capture a Ward from 0% to 100%. Defender control winds it back at the same rate.");
            RaidCaptureRadius = cfg.Bind("Raiding", "RaidCaptureRadius", 50f,
                "Radius of the capture zone around a raided Ward, in metres.");
            PlayerWardDiscoveryRadius = cfg.Bind("Discovery", "PlayerWardDiscoveryRadius", 200f,
                "A player within this many metres of an enemy Clan Ward discovers it for their whole clan.");
            PlayerWardDiscoveryCheckIntervalSeconds = cfg.Bind("Discovery", "PlayerWardDiscoveryCheckIntervalSeconds", 5f,
                "Seconds between discovery checks.");

            RavensPerClan = cfg.Bind("Ravens", "RavensPerClan", 3,
                "Scout Ravens each clan owns, plus any steps bought at the clan store. A Raven that is out cannot be sent again until it returns.");
            RavenSecondsPerKm = cfg.Bind("Ravens", "RavenSecondsPerKm", 300f,
                "Seconds a Raven takes per kilometre, each way (300 = 5 minutes per km).");
            RavenScoutRadii = cfg.Bind("Ravens", "RavenScoutRadii", "250,500,1000",
                "Scout radius choices in metres, comma-separated. A Raven searches only this circle around its destination.");
            RavenRadiusCostMultipliers = cfg.Bind("Ravens", "RavenRadiusCostMultipliers", "1,1.25,1.5",
                "Feather cost multiplier for each scout radius above, in the same order (1.5 = 150% of the base cost).");
            RavenFeatherCostPerKm = cfg.Bind("Ravens", "RavenFeatherCostPerKm", 10f,
                "Feathers per kilometre from the launching Ward to the destination, before the radius multiplier, rounded up. 0 = free.");
            RavenFeatherItem = cfg.Bind("Ravens", "RavenFeatherItem", "Feathers",
                "Item prefab Ravens are paid in, taken from the launching Clan Ward's store (five slots, plus any steps bought at the clan store; this item only).");

            GeneralWeaponStructureDamageMultiplier = cfg.Bind("Raiding.Damage", "GeneralWeaponStructureDamageMultiplier", 0.1f,
                "Share of normal damage ordinary weapons deal to a raided base's structures (0-1, 0.1 = 10%).");
            FurnitureDamageMultiplier = cfg.Bind("Raiding.Damage", "FurnitureDamageMultiplier", 0.5f,
                "Share of that damage furniture takes, on top of its material's multiplier (0-1, 0.5 = 50%).");
            ExtraWarHammerPrefabs = cfg.Bind("Raiding.Damage", "ExtraWarHammerPrefabs", "",
                "Weapon prefabs treated as war hammers, besides every two-handed Clubs weapon. Comma-separated.");
            WoodPrefabs = cfg.Bind("Raiding.Damage", "WoodPrefabs", "",
                "Build pieces forced into the Wood class. Comma-separated prefab names.");
            AshwoodPrefabs = cfg.Bind("Raiding.Damage", "AshwoodPrefabs", "",
                "Build pieces forced into the Ashwood class. Comma-separated prefab names.");
            StonePrefabs = cfg.Bind("Raiding.Damage", "StonePrefabs", "",
                "Build pieces forced into the Stone class. Comma-separated prefab names.");
            BlackMarblePrefabs = cfg.Bind("Raiding.Damage", "BlackMarblePrefabs", "",
                "Build pieces forced into the Black Marble class. Comma-separated prefab names.");
            HeavyPrefabs = cfg.Bind("Raiding.Damage", "HeavyPrefabs", "",
                "Build pieces forced into the Grausten / Reinforced class. Comma-separated prefab names.");
            BindRow(cfg, AttackKind.FireArrow, "FireArrow", 1f, 0.25f, 0.05f, 0.05f, 0.05f,
                "Fire arrows and the fires they light. The Wood value is the fire damage multiplier for wooden structures and furniture.");
            BindRow(cfg, AttackKind.WarHammer, "WarHammer", 1f, 1f, 1f, 0.75f, 0.5f,
                "War hammers: two-handed Clubs weapons and ExtraWarHammerPrefabs.");
            BindRow(cfg, AttackKind.BatteringRam, "BatteringRam", 1f, 1f, 1f, 1f, 1f, "The battering ram.");
            BindRow(cfg, AttackKind.Catapult, "Catapult", 1f, 1f, 1f, 1f, 1f, "The catapult.");
            FireSpreads = cfg.Bind("Fire", "FireSpreads", false,
                "Fire lit by a fire arrow spreads to nearby wooden pieces. false = only the piece hit burns.");
            FireSpreadMetres = cfg.Bind("Fire", "FireSpreadMetres", 0.1f,
                "How far a spreading fire reaches out each step, in metres.");
            FireSpreadIntervalSeconds = cfg.Bind("Fire", "FireSpreadIntervalSeconds", 5f,
                "Seconds between the steps of a spreading fire.");

            MoshpitCount = cfg.Bind("Moshpits", "MoshpitCount", 5,
                "Moshpits laid out on the Plains the first time a world runs with them. Laid out once in a world's life: changing this later neither adds nor takes any away.");
            MoshpitMinimumDistance = cfg.Bind("Moshpits", "MoshpitMinimumDistance", 750f,
                "Metres between two moshpits, centre to centre.");
            MoshpitArenaRadius = cfg.Bind("Moshpits", "MoshpitArenaRadius", 25f,
                "How far from a moshpit's Vegvisir a player must stand to commence a battle, in metres, and how far its two fighters are held within until one falls. At most 25, the arena's clear ground.");
            MoshpitShieldRadius = cfg.Bind("Moshpits", "MoshpitShieldRadius", 72f,
                "How far a moshpit's shield reaches from its Vegvisir, in metres. 72 is twice the moshpit's own reach. Under the shield nobody can harm anybody, and no blow crosses its edge either way - except between two players fighting each other in a battle. 0 = no shield.");
            BattleCommenceWindowSeconds = cfg.Bind("Moshpits", "BattleCommenceWindowSeconds", 1800f,
                "Seconds a challenge waits for an answer before it is dropped, and then, once it is accepted, seconds the two players have to both press Commence at the moshpit. Clan battles use the same window for each of their steps: answering a challenge, taking the answering wager, and commencing. 1800 = 30 minutes.");

            MoshpitMilestonesEnabled = cfg.Bind("MoshpitMilestones", "MoshpitMilestonesEnabled", true,
                "Moshpit battles keep a record for every character, and qualifying wins earn milestones with permanent rewards. false = no records, milestones or rewards.");
            QualifyingWinsPerOpponent = cfg.Bind("MoshpitMilestones", "QualifyingWinsPerOpponent", 3,
                "Most qualifying wins a player can earn over the same opponent within QualifyingWindowSeconds. More wins over them still count as career wins. 0 = no limit.");
            QualifyingWindowSeconds = cfg.Bind("MoshpitMilestones", "QualifyingWindowSeconds", 86400f,
                "The rolling window for QualifyingWinsPerOpponent. 86400 = a day.");
            LeaderboardSize = cfg.Bind("MoshpitMilestones", "LeaderboardSize", 0,
                "Players the Hall of Champions leaderboard shows, from the top. A player below the cut still sees their own place. 0 = every player who has fought a battle.");
            MilestoneWins.Clear();
            MilestoneRewards.Clear();
            foreach (Model.MoshpitMilestones.Step step in Model.MoshpitMilestones.Steps)
            {
                MilestoneWins[step.Key] = cfg.Bind<int>("MoshpitMilestones", step.ConfigName + "Wins", step.Wins,
                    step.Name + ": qualifying wins needed to earn it. Raising this later takes nothing from players who already have it.");
                List<ConfigEntry<float>> costs = new List<ConfigEntry<float>>();
                foreach (HonourReward reward in step.Build().Rewards)
                    costs.Add(cfg.Bind<float>("MoshpitMilestones",
                        step.ConfigName + Model.MoshpitMilestones.ConfigSuffix(reward.Buff), reward.Amount,
                        Model.MoshpitMilestones.ConfigDescription(step.Name, reward.Buff)));
                MilestoneRewards[step.Key] = costs;
            }

            ClanBattlesEnabled = cfg.Bind("ClanBattles", "ClanBattlesEnabled", true,
                "Clans may challenge each other to a battle from a cartography table built on their own land. Both clans wager items from their inventories, and the winner claims both wagers at the table.");
            ClanBattleMaxRoster = cfg.Bind("ClanBattles", "ClanBattleMaxRoster", 4,
                "Most fighters a clan may field in a battle. The challenging clan chooses the roster size, from 1 to this. At most 10.");
            ClanBattleSeconds = cfg.Bind("ClanBattles", "ClanBattleSeconds", 900f,
                "Seconds a battle lasts. The clan with the most kills when the time runs out wins. 900 = 15 minutes.");
            ClanBattleFieldRadius = cfg.Bind("ClanBattles", "ClanBattleFieldRadius", 60f,
                "How far the battlefield reaches from its centre, in metres. Its shield holds the fighters in and everything else out; wildlife and loose items inside are cleared away when it is raised.");
            ClanBattleSpawnRadius = cfg.Bind("ClanBattles", "ClanBattleSpawnRadius", 10f,
                "How far each clan's standing-up ground reaches, in metres. The two lie on opposite sides of the field, each under a shield of its own that the other clan cannot enter or strike into.");
            ClanBattleRespawnSeconds = cfg.Bind("ClanBattles", "ClanBattleRespawnSeconds", 10f,
                "Seconds a fallen fighter waits on their clan's ground before they are back in the battle.");
            ClanBattleSpawnLingerSeconds = cfg.Bind("ClanBattles", "ClanBattleSpawnLingerSeconds", 30f,
                "Seconds a fighter may stand on their clan's own ground before they are set down just outside it. The wait to stand up again after a fall does not count against this.");

            ClanTamesEnabled = cfg.Bind("Tames", "ClanTamesEnabled", true,
                "Tamed creatures and summons belong to a clan and fight for it, by the same rules as its members: only against rival Warbound clans. Only their own clan may command, ride, saddle or rename them. false = tames and summons stay out of fights between players, as in Valheim.");
            TameGuardsPerBase = cfg.Bind("Tames", "TameGuardsPerBase", 5,
                "Most tames that guard each Clan Ward's land: the strongest of those standing on it without following anyone. Guards fight only while a member of their clan is online. 0 = none.");
            TameGuardsPerCamp = cfg.Bind("Tames", "TameGuardsPerCamp", 2,
                "The same for each Clan Outpost's ground. 0 = none.");
            FightingFollowersPerPlayer = cfg.Bind("Tames", "FightingFollowersPerPlayer", 2,
                "Most tames following one player that fight: a ridden one first, then the strongest. The rest only follow. Summons are not counted. 0 = none.");
            TameClaimRadius = cfg.Bind("Tames", "TameClaimRadius", 30f,
                "A newly tamed creature joins the clan of the nearest clan member within this many metres. A tame of no clan joins the clan of the first member who commands it. 0 = only by command.");

            RenownEnabled = cfg.Bind("Renown", "RenownEnabled", true,
                "Clans earn renown for raids, relic holding and clan battles, ranked on the Clan Leaderboard in the Hall of Champions, in weekly seasons. false = no renown and no seasons; season rewards already given run to their end.");
            RenownWarboundOnly = cfg.Bind("Renown", "RenownWarboundOnly", true,
                "Only Warbound clans earn renown, and only battles between two Warbound clans count. Has no effect when PeacefulClansEnabled is false.");
            RenownRaidCaptureBase = cfg.Bind("Renown", "RenownRaidCaptureBase", 100,
                "Renown for capturing a rival's Clan Ward in a raid.");
            RenownRaidCaptureOutpost = cfg.Bind("Renown", "RenownRaidCaptureOutpost", 40,
                "Renown for capturing a rival's Clan Outpost Flag in a raid.");
            RenownRaidDestroyBase = cfg.Bind("Renown", "RenownRaidDestroyBase", 60,
                "Renown for a rival's Clan Ward broken in a raid when the raiders' own could not be raised in its place. Rarely used: breaking a Ward is a capture.");
            RenownRaidDestroyOutpost = cfg.Bind("Renown", "RenownRaidDestroyOutpost", 25,
                "Renown for a rival's Clan Outpost Flag broken in a raid when the raiders' own could not be raised in its place. Rarely used: breaking a Flag is a capture.");
            RenownRaidDefendBase = cfg.Bind("Renown", "RenownRaidDefendBase", 60,
                "Renown for holding a base until a raid runs out. Only counts if the attackers made some capture progress.");
            RenownRaidDefendOutpost = cfg.Bind("Renown", "RenownRaidDefendOutpost", 25,
                "Renown for holding a camp until a raid runs out. Only counts if the attackers made some capture progress.");
            RenownRelicMilitaryPerHour = cfg.Bind("Renown", "RenownRelicMilitaryPerHour", 5,
                "Renown for each hour a clan holds a Military relic while at least one of its members is online.");
            RenownRelicEconomicPerHour = cfg.Bind("Renown", "RenownRelicEconomicPerHour", 3,
                "Renown for each hour a clan holds an Economic relic while at least one of its members is online.");
            RenownBattleWin = cfg.Bind("Renown", "RenownBattleWin", 30,
                "Renown for winning a clan battle, before the roster bonus.");
            RenownBattleWinPerFighter = cfg.Bind("Renown", "RenownBattleWinPerFighter", 10,
                "Extra renown for a won clan battle for each fighter on the smaller side: a 1v1 adds this once, a 5v5 five times, a 3v5 three times.");
            RenownPairLimit = cfg.Bind("Renown", "RenownPairLimit", 2,
                "Most raid results, and separately most battle results, between the same two clans that earn renown within RenownPairWindowSeconds. Later results still happen but earn nothing. 0 = no limit.");
            RenownPairWindowSeconds = cfg.Bind("Renown", "RenownPairWindowSeconds", 86400,
                "The rolling window for RenownPairLimit. 86400 = a day.");
            RenownSeasonWeeks = cfg.Bind("Renown", "RenownSeasonWeeks", 1,
                "How many whole weeks a season lasts. Seasons start and end on a Monday at 00:00 UTC; a change takes effect from the next season. At least 1.");
            RenownMinimumToPlace = cfg.Bind("Renown", "RenownMinimumToPlace", 50,
                "Season renown a clan needs to be champion, be archived or earn a season reward.");
            RenownRewardFirst = cfg.Bind("Renown", "RenownRewardFirst", 5,
                "Percent more damage to creatures and less damage from them for the next season, for the season's champion. Stacks while the clan keeps finishing in the top 3. 0 = no reward for this place.");
            RenownRewardSecond = cfg.Bind("Renown", "RenownRewardSecond", 3,
                "The same for the clan in second place.");
            RenownRewardThird = cfg.Bind("Renown", "RenownRewardThird", 2,
                "The same for the clan in third place.");
            RenownRewardCap = cfg.Bind("Renown", "RenownRewardCap", 15,
                "The most a clan's stacked season reward can reach, in percent. Relic and milestone bonuses add on top.");
            ClanLeaderboardSize = cfg.Bind("Renown", "ClanLeaderboardSize", 0,
                "Clans the Clan Leaderboard shows, from the top. A clan below the cut still sees its own place. 0 = every clan with renown.");

            DiscordEnabled = cfg.Bind("Discord", "DiscordEnabled", false,
                "Mirror this server's clans into a Discord server through Clan Wars Herald: a role and private channels per clan, a war log, raid alerts and the season result. Needs the key that /cw setup shows in Discord, saved on its own in BepInEx/ClanWars/clanwarsdiscord.key - never in this file.");
            DiscordBotUrl = cfg.Bind("Discord", "DiscordBotUrl", "",
                "Where Clan Wars Herald answers, as an https:// address. Empty = the built-in address.");
            if (DiscordBotUrl.Value.Trim().TrimEnd('/') == "https://herald.example")
                DiscordBotUrl.Value = "";

            FreshCharactersRequired = cfg.Bind("FreshStart", "FreshCharactersRequired", true,
                "A character joining this server for the first time must be fresh - no items, no forsaken power, no skill above FreshMaxSkillLevel - or it is turned away before it connects. Characters already of this world are kept as they are.");
            BindCharactersToServer = cfg.Bind("FreshStart", "BindCharactersToServer", true,
                "A character that has played here is turned away if it comes back with gear, a better piece, a forsaken power or higher skills than it had when it left.");
            FreshMaxSkillLevel = cfg.Bind("FreshStart", "FreshMaxSkillLevel", 1f,
                "Highest level any skill of a fresh character may have.");
            FreshStarterItems = cfg.Bind("FreshStart", "FreshStarterItems", "ArmorRagsChest,Torch",
                "The starting kit every new character gets; a fresh character may carry one of each. Comma-separated item prefabs.");
            ReturnSkillTolerance = cfg.Bind("FreshStart", "ReturnSkillTolerance", 0.5f,
                "Skill levels a returning character may have gained that the server did not see, as after a crash.");
            ReturnItemTolerance = cfg.Bind("FreshStart", "ReturnItemTolerance", 20,
                "Extra materials and food a returning character may bring that the server did not see, as after a crash. Gear is never allowed.");
            RefuseUnreadableCharacters = cfg.Bind("FreshStart", "RefuseUnreadableCharacters", true,
                "Turn away a character whose save file could not be read at all. True is the safe answer and the default. Set it to false if a Valheim update changes the save format and new players are being turned away for it - the log says so plainly - and put it back once Clan Wars has caught up.");
            ExemptPlayers = cfg.Bind("FreshStart", "ExemptPlayers", "",
                "Players whose characters are never checked, for admins and testing, by the ID the server log and adminlist.txt use for them (for example Steam_76561198000000000). Comma-separated. Listed by ID rather than character name, because anyone can give a character any name.");

            BedsNeedShelter = cfg.Bind("Clans", "BedsNeedShelter", false,
                "Vanilla refuses to let a bed be claimed unless it is under a roof and out of the weather. False (the default here) sets that aside: a bed in the open can be claimed and woken at like any other. Sleeping through the night still wants a roof either way. True restores Valheim's rule.");
            MaxClaimedBeds = cfg.Bind("Clans", "MaxClaimedBeds", 15,
                "How many beds one player may have claimed at once. Vanilla never lets go of a bed, so claims pile up until a player can wake anywhere. Claiming past this lets the oldest claim go; the bed itself stays standing and belongs to nobody until it is claimed again. 0 = no limit.");
            BedSpawnCooldownSeconds = cfg.Bind("Clans", "BedSpawnCooldownSeconds", 300f,
                "Seconds a bed must rest after someone wakes in it before it can be woken in again. Stops a bed being used to drop back into the same fight over and over. Each bed rests on its own, and the ordinary spawn never rests. 300 = 5 minutes. 0 = no wait.");

            RaidLogSize = cfg.Bind("Server", "RaidLogSize", 200,
                "Ended raids kept for the raid log, all clans together.");
            TradeLogSize = cfg.Bind("Server", "TradeLogSize", 150,
                "Trade Log lines kept per clan.");
            VerboseLogging = cfg.Bind("Server", "VerboseLogging", false,
                "Extra log output for troubleshooting.");
            DefaultLanguage = cfg.Bind("Server", "DefaultLanguage", "English",
                "Server language for newly generated Clan Ward and Outpost Flag names and for the Discord posts, for example English, French or Polish. Missing or unsupported language catalogs fall back to English. Existing names are preserved; players keep their own game language for the interface.");
            ConfigVersion = cfg.Bind("Server", "ConfigVersion", 0,
                "Internal: upgrades old settings once. Do not edit.");

            RelicConfig.Bind(cfg);
            StoreConfig.Bind(cfg);
            DeedsConfig.Bind(cfg);
            Migrate(cfg);
            RenamedKeys(cfg);
            NormalizeFiniteValues();
            NormalizeDurations();
        }

        /// <summary>
        /// Durations that would mean nothing below zero are set to zero, which each
        /// of them reads as "off".
        /// </summary>
        private static void NormalizeDurations()
        {
            NonNegativeDuration(LeaderInactivityDuration);
            NonNegativeDuration(ClanAbandonmentDuration);
            NonNegativeDuration(RaidCooldownSeconds);
            NonNegativeDuration(OpenLandCooldownSeconds);
        }

        private static void NonNegativeDuration(ConfigEntry<float> entry)
        {
            if (entry == null || entry.Value >= 0f) return;
            Util.Log.Warn(I18n.LocalizationRuntime.Diagnostic(
                "diagnostic.config.negative_duration",
                new Dictionary<string, string>
                {
                    { "key", entry.Definition.Section + "." + entry.Definition.Key }
                }));
            entry.Value = 0f;
        }

        /// <summary>
        /// Any BepInEx entry holding one of the finite values the gameplay formulas
        /// require. NaN compares false in inclusive range checks and then poisons them.
        /// </summary>
        private static void NormalizeFiniteValues()
        {
            foreach (FieldInfo field in typeof(ModConfig).GetFields(
                BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(ConfigEntry<float>)) continue;
                NormalizeFinite(field.GetValue(null) as ConfigEntry<float>);
            }
            for (int a = 0; a < Damage.GetLength(0); a++)
                for (int m = 0; m < Damage.GetLength(1); m++)
                    NormalizeFinite(Damage[a, m]);
            foreach (List<ConfigEntry<float>> costs in MilestoneRewards.Values)
                foreach (ConfigEntry<float> entry in costs) NormalizeFinite(entry);
            RelicConfig.NormalizeFiniteValues();
            StoreConfig.NormalizeFiniteValues();
            DeedsConfig.NormalizeFiniteValues();
        }

        internal static void NormalizeFinite(ConfigEntry<float> entry)
        {
            if (entry == null) return;
            if (!float.IsNaN(entry.Value) && !float.IsInfinity(entry.Value)) return;
            float fallback = (float)entry.DefaultValue;
            Util.Log.Warn(I18n.LocalizationRuntime.Diagnostic(
                "diagnostic.config.nonfinite",
                new Dictionary<string, string>
                {
                    { "key", entry.Definition.Section + "." + entry.Definition.Key },
                    { "value", fallback.ToString("R", CultureInfo.InvariantCulture) }
                }));
            entry.Value = fallback;
        }

        /// <summary>
        /// A renamed key whose old value must survive the upgrade. Stored in the file's
        /// orphaned-entry list, which is how BepInEx already remembers settings it no
        /// longer knows about.
        /// </summary>
        private static void RenamedKeys(ConfigFile cfg)
        {
            string defender = Orphan(cfg, "Outposts", "ClanOutpostRaidRequiresDefenderPresent");
            if (string.Equals(defender, "false", StringComparison.OrdinalIgnoreCase))
            {
                ClanOutpostRaidRequiresDefenderOnline.Value = false;
                Util.Log.Info(I18n.LocalizationRuntime.Diagnostic("diagnostic.config.defender_migrated", null));
            }
            float oldRadius;
            if (Number(Orphan(cfg, "OdinRelics", "RelicBubbleRadius"), out oldRadius))
                RelicConfig.SearchAreaRadius.Value = oldRadius;
            string oldExempt = Orphan(cfg, "FreshStart", "ExemptCharacters");
            if (!string.IsNullOrEmpty(oldExempt) && oldExempt.Trim().Length > 0)
                Util.Log.Warn(I18n.LocalizationRuntime.Diagnostic(
                    "diagnostic.config.exemptions_changed",
                    new Dictionary<string, string> { { "names", oldExempt.Trim() } }));
        }

        // --- Damage tables ---------------------------------------------------------

        /// <summary>
        /// Share of vanilla structure damage, `[attack, material]`, indexed by
        /// <see cref="AttackKind"/> and <see cref="Model.MaterialClass"/>.
        /// </summary>
        public static readonly ConfigEntry<float>[,] Damage =
            new ConfigEntry<float>[5, 5];

        private static readonly string[] MaterialNames =
            { "Wood", "Ashwood", "Stone", "BlackMarble", "Heavy" };

        private static readonly string[] MaterialLabels =
            { "Wood", "Ashwood", "Stone", "Black Marble", "Grausten / Reinforced" };

        private static void BindRow(ConfigFile cfg, AttackKind attack, string name,
            float wood, float ashwood, float stone, float marble, float heavy, string about)
        {
            float[] row = { wood, ashwood, stone, marble, heavy };
            for (int m = 0; m < 5; m++)
                Damage[(int)attack, m] = cfg.Bind(
                    "Raiding.Damage." + name, MaterialNames[m], row[m],
                    about + " Share of vanilla damage against " + MaterialLabels[m]
                    + " structures (0-1, " + Share(row[m]) + ").");
        }

        /// <summary>
        /// The share of full damage, written both as a number and as a percentage,
        /// so the configuration file is unambiguous.
        /// </summary>
        public static string Share(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " = "
                + Mathf.RoundToInt(value * 100f) + "%";
        }

        private static void Migrate(ConfigFile cfg)
        {
            if (ConfigVersion.Value >= CurrentConfigVersion) return;

            // Old defaults move to the new ones. Anything a server admin set deliberately
            // is left alone, even an old default: this cannot tell the two apart.
            if (MaxClanSize.Value == 20) MaxClanSize.Value = 4;
            if (Mathf.Approximately(WardClaimRadius.Value, 100f)) WardClaimRadius.Value = 150f;
            if (Mathf.Approximately(RaidCaptureRadius.Value, 12f)) RaidCaptureRadius.Value = 50f;
            if (Mathf.Approximately(PlayerWardDiscoveryRadius.Value, 2000f))
                PlayerWardDiscoveryRadius.Value = 200f;
            if (RelicConfig.MinimumDistanceFromClanWard != null
                && Mathf.Approximately(RelicConfig.MinimumDistanceFromClanWard.Value, 300f))
                RelicConfig.MinimumDistanceFromClanWard.Value = 500f;

            string structureBreakers = Orphan(cfg, "Raiding", "StructureBreakerWeapons");
            if (!string.IsNullOrEmpty(structureBreakers)
                && string.IsNullOrEmpty(ExtraWarHammerPrefabs.Value))
                ExtraWarHammerPrefabs.Value = structureBreakers;

            float oldMinutes;
            if (Number(Orphan(cfg, "Trade", "DeliveredCaravanShownMinutes"), out oldMinutes))
                DeliveredCaravanShownSeconds.Value = Mathf.Max(0f, oldMinutes) * 60f;

            float relicCooldown;
            if (Number(Orphan(cfg, "OdinRelics", "BossRelicRewardCooldownMinutes"), out relicCooldown))
                RelicConfig.RewardCooldownSeconds.Value = Mathf.Max(0f, relicCooldown) * 60f;

            ConfigVersion.Value = CurrentConfigVersion;
        }

        // --- Orphaned entry access ---------------------------------------------------
        // BepInEx removes from the working entries anything the file no longer maps, but
        // keeps the raw text. Read only, so a rename can carry its value over once.

        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile cfg)
        {
            PropertyInfo p = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return p?.GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
        }

        private static string Orphan(ConfigFile cfg, string section, string key)
        {
            try
            {
                Dictionary<ConfigDefinition, string> orphans = Orphans(cfg);
                string value;
                return orphans != null && orphans.TryGetValue(new ConfigDefinition(section, key), out value)
                    ? value
                    : null;
            }
            catch { return null; }
        }

        private static bool Number(string text, out float value)
        {
            value = 0f;
            return !string.IsNullOrEmpty(text)
                && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A comma separated value split into entries, trimmed, empty ones dropped.
        /// </summary>
        public static List<string> List(string csv)
        {
            List<string> list = new List<string>();
            foreach (string part in (csv ?? "").Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) list.Add(trimmed);
            }
            return list;
        }

        /// <summary>
        /// A comma separated list of floats; entries that do not parse are skipped.
        /// </summary>
        public static List<float> Floats(string csv)
        {
            List<float> list = new List<float>();
            foreach (string part in List(csv))
            {
                float v;
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !float.IsNaN(v) && !float.IsInfinity(v)) list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// The scout radius choices parsed from RavenScoutRadii, never empty.
        /// </summary>
        public static List<float> RavenRadii()
        {
            List<float> radii = Floats(RavenScoutRadii.Value)
                .FindAll(delegate (float r) { return r > 0f; });
            if (radii.Count == 0) radii.Add(250f);
            return radii;
        }

        /// <summary>
        /// The multiplier for the radius at <paramref name="radiusIndex"/>, 1 when the
        /// list runs out or was left empty.
        /// </summary>
        public static float RavenCostMultiplier(int radiusIndex)
        {
            List<float> factors = Floats(RavenRadiusCostMultipliers.Value);
            if (factors.Count == 0) return 1f;
            return Mathf.Max(0f, factors[Mathf.Clamp(radiusIndex, 0, factors.Count - 1)]);
        }

        /// <summary>
        /// How many feathers a Raven costs over this distance at this radius. 0 when
        /// the server makes Ravens free.
        /// </summary>
        public static int RavenFeatherCost(float distance, int radiusIndex)
        {
            float perKm = Mathf.Max(0f, RavenFeatherCostPerKm.Value);
            if (perKm <= 0f) return 0;
            return Mathf.Max(1, Mathf.CeilToInt(perKm * distance / 1000f
                * RavenCostMultiplier(radiusIndex)));
        }

        /// <summary>
        /// The share of damage one attack kind deals to one material.
        /// </summary>
        public static float DamageMultiplier(AttackKind attack, MaterialClass material)
        {
            if (attack == AttackKind.General)
                return Mathf.Clamp01(GeneralWeaponStructureDamageMultiplier.Value);
            ConfigEntry<float> entry = Damage[(int)attack, (int)material];
            return entry == null ? 1f : Mathf.Clamp01(entry.Value);
        }

        public static RenownRules Renown()
        {
            int Positive(ConfigEntry<int> e, int fallback)
            {
                return e == null ? fallback : Mathf.Max(0, e.Value);
            }
            return new RenownRules
            {
                Enabled = RenownEnabled != null && RenownEnabled.Value,
                WarboundOnly = RenownWarboundOnly == null || RenownWarboundOnly.Value,
                PeacefulSystem = PeacefulClansEnabled != null && PeacefulClansEnabled.Value,
                CaptureBase = Positive(RenownRaidCaptureBase, 100),
                CaptureOutpost = Positive(RenownRaidCaptureOutpost, 40),
                DestroyBase = Positive(RenownRaidDestroyBase, 60),
                DestroyOutpost = Positive(RenownRaidDestroyOutpost, 25),
                DefendBase = Positive(RenownRaidDefendBase, 60),
                DefendOutpost = Positive(RenownRaidDefendOutpost, 25),
                MilitaryPerHour = Positive(RenownRelicMilitaryPerHour, 5),
                EconomicPerHour = Positive(RenownRelicEconomicPerHour, 3),
                BattleWin = Positive(RenownBattleWin, 30),
                BattleWinPerFighter = Positive(RenownBattleWinPerFighter, 10),
                PairLimit = Positive(RenownPairLimit, 2),
                PairWindowSeconds = Mathf.Max(60, Positive(RenownPairWindowSeconds, 86400)),
                SeasonWeeks = Mathf.Clamp(
                    RenownSeasonWeeks == null ? 1 : RenownSeasonWeeks.Value, 1, 52),
                MinimumToPlace = Mathf.Max(1, Positive(RenownMinimumToPlace, 50)),
                RewardFirst = Positive(RenownRewardFirst, 5),
                RewardSecond = Positive(RenownRewardSecond, 3),
                RewardThird = Positive(RenownRewardThird, 2),
                RewardCap = Mathf.Min(100, Positive(RenownRewardCap, 15)),
                BoardSize = Positive(ClanLeaderboardSize, 0)
            };
        }

        public static bool IsPeaceful(Clan clan)
        {
            return clan != null && PeacefulClansEnabled.Value && !clan.warbound;
        }

        public static int OutpostPieceLimit(Clan clan)
        {
            int limit = Mathf.Max(0, ClanOutpostFlagPieceLimit.Value);
            if (limit > 0 && clan != null)
                limit += clan.storeCamps * Mathf.Max(0, StoreConfig.CampPiecesPerStep.Value);
            return SyncConfig.PeacefulCap(limit, Mathf.Max(0, PeacefulOutpostPieceLimit.Value),
                IsPeaceful(clan));
        }

        /// <summary>
        /// This server's milestone ladder, with whatever wins counts and rewards the
        /// config file names.
        /// </summary>
        public static HonourRules Honours()
        {
            HonourRules h = new HonourRules();
            h.Enabled = MoshpitMilestonesEnabled != null && MoshpitMilestonesEnabled.Value;
            h.PerOpponent = QualifyingWinsPerOpponent != null
                ? Mathf.Max(0, QualifyingWinsPerOpponent.Value) : 3;
            h.WindowSeconds = QualifyingWindowSeconds != null
                ? (long)Mathf.Max(60f, QualifyingWindowSeconds.Value) : 86400L;
            h.BoardSize = LeaderboardSize != null ? Mathf.Max(0, LeaderboardSize.Value) : 0;
            foreach (Model.MoshpitMilestones.Step step in Model.MoshpitMilestones.Steps)
            {
                Milestone ms = step.Build();
                ConfigEntry<int> winsConfig;
                if (MilestoneWins.TryGetValue(step.Key, out winsConfig))
                    ms.Wins = Mathf.Max(1, winsConfig.Value);
                List<ConfigEntry<float>> costs;
                if (MilestoneRewards.TryGetValue(step.Key, out costs))
                {
                    int i = 0;
                    foreach (HonourReward reward in ms.Rewards)
                    {
                        if (i < costs.Count)
                            reward.Amount = Mathf.Max(0f, costs[i].Value);
                        i++;
                    }
                }
                h.Ladder.Add(ms);
            }
            return h;
        }

        /// <summary>
        /// The settings clients need, with every value brought into its usable range.
        /// </summary>
        public static SyncConfig ToSync(bool valid)
        {
            SyncConfig s = new SyncConfig
            {
                valid = valid,
                clanPvpEnabled = ClanPvpEnabled.Value,
                protectAllies = ProtectAllies.Value,
                pvpDamageMultiplier = Mathf.Max(0f, PvpDamageMultiplier.Value),
                pvpBowDamageMultiplier = Mathf.Max(0f, PvpBowDamageMultiplier.Value),
                pvpMagicDamageMultiplier = Mathf.Max(0f, PvpMagicDamageMultiplier.Value),
                peacefulClansEnabled = PeacefulClansEnabled.Value,
                spawnSafeRadius = Mathf.Max(0f, SpawnSafeRadius.Value),
                clanColours = ShowClanColours.Value,
                maxClanSize = Mathf.Max(0, MaxClanSize.Value),
                claimRadius = Mathf.Max(1f, WardClaimRadius.Value),
                captureSeconds = Mathf.Max(1f, WardCaptureSeconds.Value),
                captureRadius = Mathf.Max(1f, RaidCaptureRadius.Value),
                friendlyWardDistance = Mathf.Max(0f, FriendlyWardMinimumDistance.Value),
                otherWardDistance = Mathf.Max(0f, OtherClanWardMinimumDistance.Value),
                spawnWardDistance = Mathf.Max(0f, WardMinimumDistanceFromSpawn.Value),
                spawnOutpostDistance = Mathf.Max(0f, ClanOutpostMinimumDistanceFromSpawn.Value),
                buildRequiresTerritory = BuildingRequiresClanTerritory.Value,
                chestsNeedClanGround = ChestsNeedClanGroundToOpen.Value,
                outpostRadius = Mathf.Max(1f, ClanOutpostFlagTerritoryClaim.Value),
                outpostCaptureRadius = Mathf.Max(1f, ClanOutpostCaptureRadius.Value),
                outpostCaptureSeconds = Mathf.Max(1f, ClanOutpostCaptureSeconds.Value),
                outpostShieldSeconds = Mathf.Min(
                    Mathf.Max(0f, ClanOutpostRaidShieldSeconds.Value),
                    Mathf.Max(0f, Mathf.Max(60f, ClanOutpostRaidMaxDurationSeconds.Value)
                        - Mathf.Max(1f, ClanOutpostCaptureSeconds.Value))),
                outpostRaidSeconds = Mathf.Max(60f, ClanOutpostRaidMaxDurationSeconds.Value),
                outpostPieceLimit = Mathf.Max(0, ClanOutpostFlagPieceLimit.Value),
                peacefulOutpostPieceLimit = Mathf.Max(0, PeacefulOutpostPieceLimit.Value),
                outpostsPerWard = Mathf.Max(0, ClanOutpostsPerClanWard.Value),
                outpostFriendlyWardDistance = Mathf.Max(0f, ClanOutpostMinimumDistanceFromFriendlyWard.Value),
                outpostEnemyWardDistance = Mathf.Max(0f, ClanOutpostMinimumDistanceFromEnemyWard.Value),
                moshpitRadius = Mathf.Clamp(MoshpitArenaRadius.Value, 5f, 25f),
                battleWindowSeconds = Mathf.Max(60f, BattleCommenceWindowSeconds.Value),
                moshpitShieldRadius = Mathf.Max(0f, MoshpitShieldRadius.Value),
                clanBattlesEnabled = ClanBattlesEnabled.Value,
                clanBattleMaxRoster = Mathf.Clamp(ClanBattleMaxRoster.Value, 1, 10),
                clanBattleSeconds = Mathf.Max(30f, ClanBattleSeconds.Value),
                clanBattleFieldRadius = Mathf.Clamp(ClanBattleFieldRadius.Value, 20f, 200f),
                clanBattleSpawnRadius = Mathf.Clamp(ClanBattleSpawnRadius.Value,
                    3f, Mathf.Clamp(ClanBattleFieldRadius.Value, 20f, 200f) * 0.4f),
                clanBattleRespawnSeconds = Mathf.Clamp(ClanBattleRespawnSeconds.Value, 0f, 120f),
                clanTamesEnabled = ClanTamesEnabled.Value,
                tameGuardsPerBase = Mathf.Max(0, TameGuardsPerBase.Value),
                tameGuardsPerCamp = Mathf.Max(0, TameGuardsPerCamp.Value),
                tameFollowersPerPlayer = Mathf.Max(0, FightingFollowersPerPlayer.Value),
                tameClaimRadius = Mathf.Max(0f, TameClaimRadius.Value),
                wildernessPieces = List(WildernessPieces.Value),
                furnitureMultiplier = Mathf.Clamp01(FurnitureDamageMultiplier.Value),
                warHammerPrefabs = List(ExtraWarHammerPrefabs.Value),
                woodPrefabs = List(WoodPrefabs.Value),
                ashwoodPrefabs = List(AshwoodPrefabs.Value),
                stonePrefabs = List(StonePrefabs.Value),
                blackMarblePrefabs = List(BlackMarblePrefabs.Value),
                heavyPrefabs = List(HeavyPrefabs.Value),
                fireSpreads = FireSpreads.Value,
                fireSpreadMetres = Mathf.Max(0f, FireSpreadMetres.Value),
                fireSpreadSeconds = Mathf.Max(0.5f, FireSpreadIntervalSeconds.Value),
                minTagLength = TagMin,
                maxTagLength = TagMax,
                leaderInactivitySeconds = Mathf.Max(0f, LeaderInactivityDuration.Value),
                clanAbandonmentSeconds = Mathf.Max(0f, ClanAbandonmentDuration.Value),
                bedsNeedShelter = BedsNeedShelter.Value,
                raidingEnabled = RaidingEnabled.Value,
                minClanWards = Mathf.Max(0, MinClanWards.Value),
                peacefulClanWards = Mathf.Max(0, PeacefulClanWards.Value),
                raidSeconds = Mathf.Max(60f, RaidMaxDurationSeconds.Value),
                raidCooldownSeconds = Mathf.Max(0f, RaidCooldownSeconds.Value),
                defenderPresenceRadius = Mathf.Max(1f, RaidDefenderPresenceRadius.Value),
                campRaidNeedsDefenderOnline = ClanOutpostRaidRequiresDefenderOnline.Value,
                wardDiscoveryRadius = Mathf.Max(0f, PlayerWardDiscoveryRadius.Value),
                ravensPerClan = Mathf.Max(1, RavensPerClan.Value),
                ravenSecondsPerKm = Mathf.Max(1f, RavenSecondsPerKm.Value),
                ravenFeathersPerKm = Mathf.Max(0f, RavenFeatherCostPerKm.Value),
                ravenRadii = string.Join(",", RavenRadii().ConvertAll(
                    delegate (float r) { return r.ToString(CultureInfo.InvariantCulture); }).ToArray()),
                ravenCostMultipliers = RavenRadiusCostMultipliers.Value ?? "",
                ravenFeatherItem = RavenFeatherItem.Value ?? "",
                maxTradePosts = Mathf.Max(1, MaxTradePosts.Value),
                caravanSecondsPerKm = Mathf.Max(0f, CaravanSecondsPerKm.Value),
                maxAmountPerStack = Mathf.Max(1, MaxAmountPerStack.Value),
                moshpitCount = Mathf.Max(0, MoshpitCount.Value),
                freshCharactersRequired = FreshCharactersRequired.Value,
                bindCharactersToServer = BindCharactersToServer.Value,
                freshMaxSkillLevel = Mathf.Max(0f, FreshMaxSkillLevel.Value),
                requireClanWarsMod = true
            };
            Vector3 spawn;
            if (ClanWard.WorldSpawn(out spawn))
            {
                s.spawnKnown = true;
                s.spawnX = spawn.x;
                s.spawnZ = spawn.z;
            }
            s.relicFx = RelicConfig.FxString();
            s.store = StoreConfig.SyncString();
            s.deeds = DeedsConfig.SyncString();
            s.honours = Honours().Encode();
            RenownRules ren = Renown();
            s.renownEnabled = ren.Enabled;
            s.renownWarboundOnly = ren.WarboundOnly;
            s.renownMinimumToPlace = ren.MinimumToPlace;
            s.renownRewardFirst = ren.RewardFirst;
            s.renownRewardSecond = ren.RewardSecond;
            s.renownRewardThird = ren.RewardThird;
            s.renownRewardCap = ren.RewardCap;
            s.renownCaptureBase = ren.CaptureBase;
            s.renownCaptureOutpost = ren.CaptureOutpost;
            s.renownDestroyBase = ren.DestroyBase;
            s.renownDestroyOutpost = ren.DestroyOutpost;
            s.renownDefendBase = ren.DefendBase;
            s.renownDefendOutpost = ren.DefendOutpost;
            s.renownMilitaryPerHour = ren.MilitaryPerHour;
            s.renownEconomicPerHour = ren.EconomicPerHour;
            s.renownBattleWin = ren.BattleWin;
            s.renownBattleWinPerFighter = ren.BattleWinPerFighter;
            s.renownPairLimit = ren.PairLimit;
            s.renownPairWindowSeconds = ren.PairWindowSeconds;
            s.renownSeasonWeeks = ren.SeasonWeeks;
            for (int a = 0; a < 5; a++)
                for (int m = 0; m < 5; m++)
                    s.damage.Add(DamageMultiplier((AttackKind)a, (MaterialClass)m));
            return s;
        }
    }
}
