/*
 * Holds the fixed names of biomes, locations, stations, items and creatures, mostly as arrays
 * where the index is an age or tier, and builds the clan, personal and war deed templates from
 * them. Static fields initialise in the order they are written, so ClanPaths and PersonalPaths
 * must stay below every array they index; otherwise those arrays are still null when the rows are
 * built and the type initialiser throws. WearsSetOf, WieldsOf and WearsCapeOf check a player's
 * gear against a tier and every tier above it. Effort weights a deed kind, AgeOfBiome maps a biome
 * name back to its index, and DungeonMatches compares prefab names by their start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClanWars.Deeds
{
    /// <summary>One thing a deed can be about: its kind, its target, and the amount it asks for.</summary>
    public sealed class DeedTemplate
    {
        /// <summary>
        /// Fixed at construction; together with Target it makes up Key, and Amount is left out of
        /// that key.
        /// </summary>
        public readonly Model.DeedKind Kind;
        /// <summary>
        /// Never null, because the constructor turns null into "". Depending on the kind it holds a
        /// biome name, a location or prefab name, a digit string such as "1" or "6", or "" as in
        /// the Banner row.
        /// </summary>
        public readonly string Target;
        /// <summary>
        /// Defaults to 1, so a template that names no amount asks for one. Two templates that
        /// differ only in Amount still share the same Key.
        /// </summary>
        public readonly int Amount;

        /// <summary>
        /// Nothing here checks the amount, so zero or a negative value is stored as given. Only the
        /// target is cleaned, so later comparisons on Target never see null.
        /// </summary>
        public DeedTemplate(Model.DeedKind kind, string target, int amount = 1) { Kind = kind; Target = target ?? ""; Amount = amount; }

        /// <summary>The kind's number and the target, which is what a template is known by.</summary>
        public string Key => ((int)Kind) + ":" + Target;
    }

    /// <summary>What can be asked for, per age.</summary>
    public static class DeedCatalogue
    {
        /// <summary>Ordered as the world grows, so a test for 'past this age' is a comparison of indices.</summary>
        public static readonly Heightmap.Biome[] Biomes =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        /// <summary>Dungeons, per age: the location names of the dungeons in that age's land.</summary>
        public static readonly string[][] Dungeons =
        {
            new string[0],
            new[] {"Crypt2", "Crypt3", "Crypt4"},
            new[] {"SunkenCrypt4"},
            new[] {"MountainCave02"},
            new string[0],
            new[] {"Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2"},
            new[] {"CharredFortress"}
        };

        /// <summary>
        /// The troll cave is kept as a constant because AllDungeons lists it apart from Dungeons.
        /// </summary>
        public const string TrollCave = "TrollCave02";

        /// <summary>The altar locations, the ones a Vegvisir points to, in the order of their bosses.</summary>
        public static readonly string[] Altars = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation", "DN_Bossroom" };
        /// <summary>Haldor's location.</summary>
        public const string Haldor = "Vendor_BlackForest";
        /// <summary>Hildir's location.</summary>
        public const string Hildir = "Hildir_camp";
        /// <summary>The Bog Witch's location.</summary>
        public const string BogWitch = "BogWitch_Camp";

        /// <summary>
        /// Array.IndexOf uses the string's default equality, which is ordinal and case-sensitive,
        /// so "eikthyrnir" is not counted as an altar while "Eikthyrnir" is.
        /// </summary>
        public static bool IsAltar(string location) => System.Array.IndexOf(Altars, location) >= 0;

        /// <summary>
        /// The Build deeds in ClanPaths pick from this list by index: row 0 uses index 0 (the
        /// workbench) and row 4 uses index 2 (the cauldron). Reordering the list would change what
        /// those deeds ask the clan to build.
        /// </summary>
        public static readonly string[] Stations =
        {
            "piece_workbench", "forge", "piece_cauldron", "blackforge", "piece_magetable"
        };

        /// <summary>The saplings of an age's crops: the one grown to eat and the one grown for seed
        /// (or a second crop).</summary>
        public static readonly string[][] Crops =
        {
            new[] {"sapling_carrot", "sapling_seedcarrot"},
            new[] {"sapling_turnip", "sapling_seedturnip"},
            new[] {"sapling_onion", "sapling_seedonion"},
            new[] {"sapling_barley", "sapling_flax"},
            new[] {"sapling_jotunpuffs", "sapling_magecap"}
        };

        /// <summary>The metals, an age at a time.</summary>
        public static readonly string[] Metals =
        {
            "Copper", "Bronze", "Iron", "Silver", "Tin", "BlackMetal", "FlametalNew"
        };

        /// <summary>
        /// The last ClanPaths row takes Foods[4] as its Cook target, so inserting an entry before
        /// it would change which dish is asked for.
        /// </summary>
        public static readonly string[] Foods =
        {
            "CookedMeat", "QueensJam", "CarrotSoup", "TurnipStew", "Sausages", "OnionSoup", "WolfJerky", "LoxPie",
            "FishWraps", "BloodPudding", "Bread", "MeatPlatter", "Salad", "MushroomOmelette", "YggdrasilPorridge"
        };

        /// <summary>
        /// The Brew deed in ClanPaths row 3 takes Meads[0], so the first entry decides that deed.
        /// </summary>
        public static readonly string[] Meads =
        {
            "MeadHealthMinor", "MeadStaminaMinor", "MeadPoisonResist", "MeadFrostResist", "MeadHealthMedium",
            "MeadStaminaMedium", "MeadTasty", "MeadEitrMinor", "MeadHealthMajor"
        };

        /// <summary>Ammunition: the item, and the amount asked for.</summary>
        public static readonly string[][] Ammo =
        {
            new[] {"ArrowWood", "50"},
            new[] {"BoltBone", "12"},
            new[] {"ArrowFire", "10"},
            new[] {"BoltIron", "10"}
        };

        /// <summary>
        /// The list is not ordered by age. ClanPaths takes index 0, and PersonalPaths takes indices
        /// 2, 3, 5, 7, 8, 9 and 10, so any reorder or insertion silently changes those deeds'
        /// targets. Removing entries could push index 10 out of range and make the type initialiser
        /// throw.
        /// </summary>
        public static readonly string[] Trophies =
        {
            "TrophyEikthyr", "TrophyDragonQueen", "TrophyGrowth", "TrophyBlob", "TrophyDeer", "TrophyWraith",
            "TrophyGjall", "TrophyHare", "TrophyHatchling", "TrophyUlv", "TrophyFenring"
        };

        /// <summary>Creatures to tame.</summary>
        public static readonly string[] Tames =
        {
            "Wolf", "Boar", "Lox", "Hen", "Asksvin"
        };

        /// <summary>
        /// The young of the creatures in Tames.
        /// </summary>
        public static readonly string[] Young = { "Wolf_cub", "Boar_piggy", "Lox_Calf", "Chicken", "Asksvin_hatchling" };
        /// <summary>
        /// Both names also appear in Tames, and they are the only two listed here.
        /// </summary>
        public static readonly string[] Saddled = { "Lox", "Asksvin" };

        /// <summary>Armour sets per tier, lowest tier first; a set counts once every piece of it is worn.</summary>
        public static readonly string[][][] Armour =
        {
            new[] {new[] {"HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs"}, new[] {"ArmorRagsChest", "ArmorRagsLegs"}},
            new[] {new[] {"HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs"}, new[] {"HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs"}},
            new[] {new[] {"HelmetIron", "ArmorIronChest", "ArmorIronLegs"}, new[] {"HelmetRoot", "ArmorRootChest", "ArmorRootLegs"}},
            new[] {new[] {"HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs"}, new[] {"HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs"}},
            new[] {new[] {"HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves"}},
            new[] {new[] {"HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs"}, new[] {"HelmetMage", "ArmorMageChest", "ArmorMageLegs"}},
            new[] {new[] {"HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs"}}
        };

        /// <summary>Prefab name starts of stone, marble, log and core wood pieces.</summary>
        public static readonly string[] SturdyPrefixes =
        {
            "stone_", "blackmarble_", "wood_log", "wood_pole_log", "wood_wall_log"
        };

        /// <summary>Weapons per tier, lowest tier first.</summary>
        public static readonly string[][] Weapons =
        {
            new[] {"Club", "AxeFlint", "SpearFlint", "KnifeFlint", "Bow"},
            new[] {"SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "BowFineWood", "KnifeCopper"},
            new[] {"SwordIron", "AxeIron", "MaceIron", "SpearElderbark", "AtgeirIron", "BowHuntsman", "Battleaxe", "SledgeIron"},
            new[] {"SwordSilver", "MaceSilver", "SpearWolfFang", "BowDraugrFang", "KnifeSilver"},
            new[] {"SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "AtgeirBlackmetal", "KnifeBlackMetal"},
            new[] {"SwordMistwalker", "AxeJotunBane", "THSwordKrom", "SpearCarapace", "KnifeSkollAndHati", "BowSpineSnap", "CrossbowArbalest", "SledgeDemolisher", "AtgeirHimminAfl"},
            new[] {"SwordNiedhogg", "AxeBerzerkr", "MaceEldner", "SpearSplitner", "BowAshlands", "CrossbowRipper", "THSwordSlayer"}
        };

        /// <summary>Capes per tier, lowest tier first.</summary>
        public static readonly string[][] Capes =
        {
            new[] {"CapeDeerHide"},
            new[] {"CapeTrollHide"},
            new string[0],
            new[] {"CapeWolf"},
            new[] {"CapeLox", "CapeLinen"},
            new[] {"CapeFeather"},
            new[] {"CapeAsksvin", "CapeAsh"}
        };

        /// <summary>
        /// Both Belt deeds in PersonalPaths use this prefab name as their target.
        /// </summary>
        public const string Megingjord = "BeltStrength";
        /// <summary>
        /// The item prefab name that is looked up when Coins are counted, granted or kept out of
        /// trade lists.
        /// </summary>
        public const string Coins = "Coins";

        /// <summary>The ships a clan of each age may build, one row per age as in ClanPaths.</summary>
        public static readonly string[][] Ships =
        {
            new[] {"Raft", "Karve", "VikingShip", "VikingShip_Ashlands"},
            new[] {"Karve", "VikingShip", "VikingShip_Ashlands"},
            new[] {"VikingShip", "VikingShip_Ashlands"},
            new[] {"VikingShip", "VikingShip_Ashlands"},
            new[] {"VikingShip", "VikingShip_Ashlands"},
            new[] {"VikingShip", "VikingShip_Ashlands"},
            new[] {"VikingShip_Ashlands"}
        };

        /// <summary>
        /// Two piece prefab names. Unlike Stations, neither path array uses them.
        /// </summary>
        public static readonly string[] SiegeEngines = { "piece_catapult", "piece_ballista" };

        /// <summary>Every dungeon prefab the catalogue knows.</summary>
        public static IEnumerable<string> AllDungeons()
        {
            // This yields every age's dungeons in age order, and the troll cave last, which is
            // listed apart from Dungeons.
            foreach (string[] age in Dungeons) foreach (string dungeon in age) yield return dungeon;
            // Dungeons has no entry for the troll cave, so it is added once at the end. With the
            // current rows the sequence is 3 + 1 + 1 + 2 + 1 age dungeons followed by this one,
            // which makes nine names.
            yield return TrollCave;
        }
        /// <summary>
        /// One row per age, seven in all, so the rows line up with the seven rows of Dungeons,
        /// Ships and Capes. Biomes has eight entries, and the last row reaches Biomes[7] as its
        /// final step. Reach targets are made with Biome.ToString(), which is the same text
        /// AgeOfBiome compares against, so a target can be mapped back to its age.
        /// </summary>
        public static readonly DeedTemplate[][] ClanPaths =
        {
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Find, Altars[0]), new DeedTemplate(Model.DeedKind.Build, Stations[0]), new DeedTemplate(Model.DeedKind.Banner, "")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][0]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[0]), new DeedTemplate(Model.DeedKind.Tend, Crops[0][0]), new DeedTemplate(Model.DeedKind.Harvest, Crops[0][1]), new DeedTemplate(Model.DeedKind.Settle, Biomes[1].ToString())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][0]), new DeedTemplate(Model.DeedKind.Make, Metals[0]), new DeedTemplate(Model.DeedKind.Forge, Metals[1]), new DeedTemplate(Model.DeedKind.Arm, "1", 2)},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[3].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[3][0]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyWolf"), new DeedTemplate(Model.DeedKind.Seek, "Moder", 1), new DeedTemplate(Model.DeedKind.Brew, Meads[0])},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[4].ToString()), new DeedTemplate(Model.DeedKind.Build, Stations[2]), new DeedTemplate(Model.DeedKind.Find, Altars[4]), new DeedTemplate(Model.DeedKind.Find, Altars[3]), new DeedTemplate(Model.DeedKind.Tend, Crops[3][0]), new DeedTemplate(Model.DeedKind.Forge, Metals[2]), new DeedTemplate(Model.DeedKind.Quiver, Ammo[3][0], 10)},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][0]), new DeedTemplate(Model.DeedKind.Tend, Crops[4][0]), new DeedTemplate(Model.DeedKind.Find, Altars[5]), new DeedTemplate(Model.DeedKind.Make, Metals[5]), new DeedTemplate(Model.DeedKind.Forge, Metals[3])},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[6].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][0]), new DeedTemplate(Model.DeedKind.Find, Altars[6]), new DeedTemplate(Model.DeedKind.Cook, Foods[4]), new DeedTemplate(Model.DeedKind.Smelt, Metals[6]), new DeedTemplate(Model.DeedKind.Arm, "5", 3), new DeedTemplate(Model.DeedKind.Reach, Biomes[7].ToString())}
        };

        /// <summary>
        /// Personal steps follow each row in order. Only the kinds the server measures for one
        /// player stand here: Reach, Delve, Find, Wear, Wield, Cape, Belt, Fight (a boss key) and
        /// Trophies. Every index into Dungeons, Altars, Trophies and Biomes must stay within range,
        /// or the type initialiser throws.
        /// </summary>
        public static readonly DeedTemplate[][] PersonalPaths =
        {
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][0]), new DeedTemplate(Model.DeedKind.Wear, "0", 1), new DeedTemplate(Model.DeedKind.Wield, "0"), new DeedTemplate(Model.DeedKind.WearSet, "1"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyBoar"), new DeedTemplate(Model.DeedKind.Delve, "Crypt"), new DeedTemplate(Model.DeedKind.Cape, "0")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][0]), new DeedTemplate(Model.DeedKind.Wield, "1"), new DeedTemplate(Model.DeedKind.Pass, "Elder"), new DeedTemplate(Model.DeedKind.Wear, "1"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyGreydwarfBrute"), new DeedTemplate(Model.DeedKind.Trophies, "TrophySkeleton")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[3].ToString()), new DeedTemplate(Model.DeedKind.Trophies, Trophies[3], 2), new DeedTemplate(Model.DeedKind.Wear, "2"), new DeedTemplate(Model.DeedKind.Delve, "SunkenCrypt"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyFrostTroll"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyLeech"), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyBoar"), new DeedTemplate(Model.DeedKind.Wield, "2")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Wield, "3"), new DeedTemplate(Model.DeedKind.Pass, "Moder", 1), new DeedTemplate(Model.DeedKind.Cape, "3")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[4].ToString()), new DeedTemplate(Model.DeedKind.Delve, "MountainCave", 2), new DeedTemplate(Model.DeedKind.Pass, "Moder"), new DeedTemplate(Model.DeedKind.Find, Altars[4]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[2]), new DeedTemplate(Model.DeedKind.Cape, "4")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][0]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyGoblin"), new DeedTemplate(Model.DeedKind.Trophies, "TrophySeeker"), new DeedTemplate(Model.DeedKind.Wield, "5"), new DeedTemplate(Model.DeedKind.Cape, "5")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][0]), new DeedTemplate(Model.DeedKind.Cape, "6"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyDeathsquito"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyLox"), new DeedTemplate(Model.DeedKind.Find, Altars[6]), new DeedTemplate(Model.DeedKind.Trophies, "TrophySurtling"), new DeedTemplate(Model.DeedKind.WearSet, "6"), new DeedTemplate(Model.DeedKind.Wield, "6")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Delve, "MorgenHole", 3), new DeedTemplate(Model.DeedKind.Trophies, "TrophyFallenValkyrie"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyCharredMelee"), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[9]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[10]), new DeedTemplate(Model.DeedKind.WearSet, "6"), new DeedTemplate(Model.DeedKind.Cape, "1")},
            new[] {new DeedTemplate(Model.DeedKind.Belt, Megingjord), new DeedTemplate(Model.DeedKind.Pass, "Queen"), new DeedTemplate(Model.DeedKind.Cape, "4", 1), new DeedTemplate(Model.DeedKind.Wield, "6"), new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][1]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyBonemass"), new DeedTemplate(Model.DeedKind.Trophies, Trophies[2]), new DeedTemplate(Model.DeedKind.WearSet, "6"), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Wield, "5", 1), new DeedTemplate(Model.DeedKind.Trophies, Trophies[3]), new DeedTemplate(Model.DeedKind.Cape, "5"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyGreydwarfShaman"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyDeathsquito")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][0]), new DeedTemplate(Model.DeedKind.Wield, "5"), new DeedTemplate(Model.DeedKind.Trophies, Trophies[5]), new DeedTemplate(Model.DeedKind.Find, Altars[5]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyAbomination"), new DeedTemplate(Model.DeedKind.Belt, Megingjord), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][1]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyTick"), new DeedTemplate(Model.DeedKind.Wield, "6"), new DeedTemplate(Model.DeedKind.Delve, "Mistlands_DvergrTownEntrance"), new DeedTemplate(Model.DeedKind.Cape, "5"), new DeedTemplate(Model.DeedKind.Trophies, Trophies[7]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[8]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyFrostTroll"), new DeedTemplate(Model.DeedKind.Trophies, "TrophyLox")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[6].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][0]), new DeedTemplate(Model.DeedKind.Trophies, Trophies[10]), new DeedTemplate(Model.DeedKind.Wield, "6", 1), new DeedTemplate(Model.DeedKind.Find, Altars[6]), new DeedTemplate(Model.DeedKind.Trophies, "TrophyCultist"), new DeedTemplate(Model.DeedKind.Cape, "6"), new DeedTemplate(Model.DeedKind.Delve, "MorgenHole"), new DeedTemplate(Model.DeedKind.Trophies, "TrophySeekerQueen"), new DeedTemplate(Model.DeedKind.Cape, "5"), new DeedTemplate(Model.DeedKind.Wear, "3"), new DeedTemplate(Model.DeedKind.WearSet, "6", 1)}
        };

        /// <summary>The deeds of war between clans.</summary>
        public static readonly DeedTemplate[] WarDeeds =
        {
            new DeedTemplate(Model.DeedKind.Capture, "Base"),
            new DeedTemplate(Model.DeedKind.Clear, "Camp"),
            new DeedTemplate(Model.DeedKind.HoldTheLine, "Raid", 3),
            new DeedTemplate(Model.DeedKind.Kill, "Player")
        };

        /// <summary>True once what a player is dressed in is every piece of some set of the given tier or higher.</summary>
        public static bool WearsSetOf(int tier, HashSet<string> worn)
        {
            // The loop starts at the given tier and runs to the last one, so a complete set from
            // any higher tier also passes. For example, tier 4 checks the padded set, then the
            // carapace and mage sets, then the flametal set; a full iron set does not pass. A set
            // counts only when every piece of it is in worn. Whether names match case-sensitively
            // depends on the comparer the caller gave the HashSet. A negative tier indexes
            // Armour[-1] and throws.
            for (int age = tier; age < Armour.Length; age++) foreach (string[] set in Armour[age]) if (set.All(worn.Contains)) return true;
            // This is reached when no tier from the given one upward has a set whose pieces are
            // all worn. It is also reached at once when the tier is Armour.Length (7) or more,
            // because the loop never runs.
            return false;
        }

        /// <summary>
        /// A single weapon is enough, and it may come from this tier or any tier above it.
        /// </summary>
        public static bool WieldsOf(int tier, HashSet<string> held)
        {
            // For example, tier 2 with held holding only "SwordSilver" returns true, because that
            // sword is in tier 3. A negative tier throws on Weapons[-1].
            for (int age = tier; age < Weapons.Length; age++) foreach (string weapon in Weapons[age]) if (held.Contains(weapon)) return true;
            // False when none of the held names appears in any tier from the given one upward, and
            // also for any tier of 7 or more.
            return false;
        }

        /// <summary>
        /// Any one cape from this tier or a higher one counts.
        /// </summary>
        public static bool WearsCapeOf(int tier, HashSet<string> worn)
        {
            // Capes[2] is empty, so asking for tier 2 gives the same answer as asking for tier 3.
            // For example, worn holding only "CapeTrollHide" (tier 1) fails both of them.
            for (int age = tier; age < Capes.Length; age++) foreach (string cape in Capes[age]) if (worn.Contains(cape)) return true;
            // False when no cape from the tier upward is worn, and also for any tier of 7 or more.
            return false;
        }

        /// <summary>A dungeon is matched by the start of its prefab name rather than the whole.</summary>
        public static bool DungeonMatches(string wanted, string prefab)
            => !string.IsNullOrEmpty(wanted) && !string.IsNullOrEmpty(prefab) && prefab.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);

        /// <summary>How much a deed of this kind counts for.</summary>
        public static int Effort(Model.DeedKind kind)
        {
            // Deed kinds fall into three weights. Any kind not named in a case, including kinds
            // added to the enum later, gets the middle weight.
            switch (kind)
            {
                // The six kinds listed across this line and the next one weigh 1.
                case Model.DeedKind.Reach: case Model.DeedKind.Find: case Model.DeedKind.Settle:
                case Model.DeedKind.Banner: case Model.DeedKind.Wield: case Model.DeedKind.Cape: return 1;
                // These four kinds weigh 3, the most any deed kind is given here.
                case Model.DeedKind.Saddle: case Model.DeedKind.Wear: case Model.DeedKind.Seek:
                case Model.DeedKind.Fight: return 3;
                // Every other kind weighs 2, for example Trophies, Make, Forge, Capture and Kill.
                default: return 2;
            }
        }

        /// <summary>
        /// Maps a biome name to its age index by comparing each enum value's ToString without
        /// regard to case. For example, "swamp" gives 2 and "DeepNorth" gives 7, which is one past
        /// the last ClanPaths row.
        /// </summary>
        public static int AgeOfBiome(string name)
        {
            // The first match wins, and matching is case-insensitive. A null name never equals an
            // enum string, so it falls through to the final return.
            for (int i = 0; i < Biomes.Length; i++) if (string.Equals(Biomes[i].ToString(), name, StringComparison.OrdinalIgnoreCase)) return i;
            // -1 means the name is not in Biomes, or that it was null or empty. Callers have to
            // check for it before using the result as an index.
            return -1;
        }
    }
}
