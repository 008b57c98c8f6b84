using System;
using System.Collections.Generic;
using System.Linq;

namespace ClanWars.Deeds
{
    /// <summary>One thing a deed can be about: its kind, its target, and the amount it asks for.</summary>
    public sealed class DeedTemplate
    {
        public readonly Model.DeedKind Kind;
        public readonly string Target;
        public readonly int Amount;

        /// <summary>
        /// A null target is stored as "", so Key never holds "null". Amount is not checked, so zero
        /// or a negative value is kept as given.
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
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands
        };

        /// <summary>Dungeons, per age.</summary>
        public static readonly string[][] Dungeons =
        {
            new[] {"Crypt2", "Crypt3", "Crypt4", "SunkenCrypt4"},
            new[] {"Cave1", "Cave2", "Cave3", "MountainCave02"},
            new[] {"Runestone_Meadows", "Tar_Pit", "Goblin_Village"},
            new[] {"SoftTissueLab", "Vault1", "Vault2", "Vault3", "Warmder_Dungeon"},
            new[] {"Tower1", "Excavation2", "Runestone_Plains"},
            new[] {"Mistlands_CaveEntrance", "Gdungeon01"},
            new[] {"AshlandsDungeon_01", "AshlandsDungeon_02"}
        };

        /// <summary>
        /// This name is kept as a constant because Altars and AllDungeons both use it.
        /// </summary>
        public const string TrollCave = "TrollCave02";

        /// <summary>The altar locations.</summary>
        public static readonly string[] Altars = { TrollCave, "BossStone_Swamp", "BossStone_mountain", "BossStone_Plains" };
        /// <summary>Haldor's location.</summary>
        public const string Haldor = "Vendor_BlackForest";
        /// <summary>Hildir's location.</summary>
        public const string Hildir = "Hildir_camp";
        /// <summary>The Bog Witch's location.</summary>
        public const string BogWitch = "BogWitch_Camp";

        /// <summary>
        /// The match is exact and case-sensitive, unlike DungeonMatches.
        /// </summary>
        public static bool IsAltar(string location) => System.Array.IndexOf(Altars, location) >= 0;

        public static readonly string[] Stations =
        {
            "piece_workbench", "piece_cauldron", "piece_stonecutter", "piece_forge", "forge",
            "piece_artisanstation", "piece_stonecutter2", "forge_t2", "piece_oven"
        };

        /// <summary>A seed and the crop that grows from it.</summary>
        public static readonly string[][] Crops =
        {
            new[] {"CarrotSeeds", "Carrot"},
            new[] {"TurnipSeeds", "Turnip"},
            new[] {"Onionseeds", "Onion"},
            new[] {"BlackCarrotSeeds", "BlackCarrot"},
            new[] {"BeetSeeds", "Beet"},
            new[] {"SeedCarrot", "Carrot"},
            new[] {"SeedOnion", "Onion"},
            new[] {"SeedTurnip", "Turnip"},
            new[] {"SeedMagecarrot", "BlackCarrot"}
        };

        /// <summary>The metals, an age at a time.</summary>
        public static readonly string[] Metals =
        {
            "$item_copper", "$item_bronze", "$item_iron", "$item_silver", "$item_tin", "$item_blackmetal", "$item_flametal"
        };

        public static readonly string[][] Foods =
        {
            new[] {"Bread", "$item_bread"},
            new[] {"Tasty Mushroom Pizza", "$item_piemushroom"},
            new[] {"Piece of Cake", "$item_cakemushroom"},
            new[] {"Pickled Turnips", "$item_turnippickled"},
            new[] {"Spicy Sausages", "$item_sausagespicy"},
            new[] {"Rabbit Copper", "$item_hare_copper"},
            new[] {"Fancy Price Free Spike Chili", "$item_chilli_price"},
            new[] {"Candy Corn", "$item_candycorn"},
            new[] {"Mystery Mushroom Cream", "$item_creammushroom"},
            new[] {"Meat and cheese platter", "$item_fishwraphot"},
            new[] {"Roasted Gourd", "$item_gourdroast"},
            new[] {"Bread with Honey", "$item_breadhoney"},
            new[] {"Sour Turnip Salad", "$item_salad_turnip"},
            new[] {"Evil Straw Cotton Candy", "$item_cottoncandy"},
            new[] {"Sticky Mushroom Sweety", "$item_sweetmushroom"}
        };

        public static readonly string[][] Meads =
        {
            new[] {"Meadbase Primal", "$item_alelingon", "$item_raspberry"},
            new[] {"Mead Healthy Kjotr", "$item_alemeat", "$item_raspberry"},
            new[] {"Mead Tasty Dandelion", "$item_alemisthare", "$item_honey"},
            new[] {"Mead Eldrum", "$item_aleneck", "$item_magecap"},
            new[] {"Mead Bugwort", "$item_alegreydwarf", "$item_magecap"},
            new[] {"Mead Wood Nettle", "$item_aledeerschpeck", "$item_magecap"},
            new[] {"Mead Poison Potion", "$item_dvergrtwister", "$item_magecap"},
            new[] {"Mead Poison Resitance Myrtle", "$item_alepickle", "$item_magecap"},
            new[] {"Mead Quicksilver", "$item_alempoo", "$item_magecap"},
            new[] {"Mead Explorer", "$item_alefishlutefisk", "$item_magecap"},
            new[] {"Mead Frostresist", "$item_alemarehare", "$item_magecap"}
        };

        /// <summary>Ammunition: a label, the item, and the amount asked for.</summary>
        public static readonly string[][] Ammo =
        {
            new[] {"50 Arrows", "$item_arrow_wood", "50"},
            new[] {"12 Blunt Bolts", "$item_bolt", "12"},
            new[] {"10 Fire Arrows", "$item_arrow_fire", "10"},
            new[] {"10 Slime Bolts", "$item_bolt_slime", "10"}
        };

        public static readonly string[][] Trophies =
        {
            new[] {"<Trophy Eikthyr>", "$item_trophy_eikthyr"},
            new[] {"<Trophy Moder>", "$item_trophy_dragonqueen"},
            new[] {"<Trophy Freezer>", "$item_trophy_growth"},
            new[] {"<Trophy Blob Tar>", "$item_trophy_blob_tar"},
            new[] {"<Trophy Deer/Buck>", "$item_trophy_deer", "$item_trophy_fallen_deer"},
            new[] {"<Trophy Frizlands Wraith>", "$item_trophy_redwraith"},
            new[] {"<Trophy Gjall>", "$item_trophy_wolf"},
            new[] {"<Trophy Hare>", "$item_trophy_hare"},
            new[] {"<Trophy Drake>", "$item_trophy_hatchling"},
            new[] {"<Trophy Berserk>", "$item_trophy_ulv"},
            new[] {"<Trophy Fenring>", "$item_trophy_fenrir"}
        };

        /// <summary>Creatures to tame.</summary>
        public static readonly string[][] Tames =
        {
            new[] {"Hatchling", "$item_drakeegg"},
            new[] {"Baby Wolf", "$item_wolfpup"},
            new[] {"Berserk", "$item_hare"},
            new[] {"Gjall", "$item_lox"},
            new[] {"Fenring", "$item_gizmobox"},
            new[] {"Lox", "$item_tamedlox"},
            new[] {"Boar", "$item_boarp"},
            new[] {"Neck Tail", "$item_necktail"},
            new[] {"Tikling", "$item_tikling"},
            new[] {"Sturdy Prowler", "$item_sturdyprowler"}
        };

        /// <summary>
        /// These names must match the first entries of Tames exactly, as spelled there.
        /// </summary>
        public static readonly string[] Young = { "Hatchling", "Baby Wolf", "Berserk", "Gjall", "Fenring", "Lox" };
        public static readonly string[] Saddled = { "Hatchling", "Berserk", "Boar" };

        /// <summary>Armour sets per tier, lowest tier first; a set counts once every piece of it is worn.</summary>
        public static readonly string[][][] Armour =
        {
            new[] {new[] {"$item_capebasic"}, new[] {"$item_armor_bronze_chest", "$item_armor_bronze_legs"}, new[] {"$item_helmetbronzebarbute"}},
            new[] {new[] {"$item_helmetyule"}, new[] {"$item_capeforestmantle"}, new[] {"$item_armor_troll_chest", "$item_armor_troll_legs"}},
            new[] {new[] {"$item_helmetironguard"}, new[] {"$item_capedvergrtattered"}, new[] {"$item_armor_rag_chest", "$item_armor_rag_legs"}},
            new[] {new[] {"$item_argon_helmet"}, new[] {"$item_argon_chest"}, new[] {"$item_argon_legs"}},
            new[] {new[] {"$item_cape_yule_hat", "$item_yulehat"}, new[] {"$item_armor_wolf_chest", "$item_armor_wolf_legs"}, new[] {"$item_helmetdrake"}},
            new[] {new[] {"$item_jotunplayerhelmet"}, new[] {"$item_jotunarmor"}, new[] {"$item_jotunpants"}},
            new[] {new[] {"$item_dvergrhelmet"}, new[] {"$item_dvergrarmor"}, new[] {"$item_dvergrpants"}},
            new[] {new[] {"$item_fanghead"}, new[] {"$item_fangchest"}, new[] {"$item_fanglegs"}},
            new[] {new[] {"$item_legs_heiti", "$item_armor_leatherlegs_heidi"}, new[] {"$item_legs_mudpack", "$item_legs_conical"}}
        };

        public static readonly string[] SturdyPrefixes =
        {
            "QualityHelmetFlowerfence", "QualityArmorQualityVest", "QualityArms1Derived",
            "QualitySledge", "QualityBow3Bark"
        };

        public static readonly string[][] Weapons =
        {
            new[] {"Club", "$item_club"},
            new[] {"Axe", "$item_bronzeaxe"},
            new[] {"Sword", "$item_swordbronze"},
            new[] {"Fishing Rod", "$item_fishingrod"},
            new[] {"Spear", "$item_spear"},
            new[] {"Wooden Bow", "$item_bowfinewood"},
            new[] {"Hunting Spear", "$item_huntspear"},
            new[] {"Sharp spear", "$item_spear_flint"},
            new[] {"Spiked Club", "$item_roundclubspike"},
            new[] {"Sky Sabre", "$item_swordskysabre"},
            new[] {"Dverger flail", "$item_flailfolk"},
            new[] {"Well-oiled Blunderbuss", "$item_blunderbuss"},
            new[] {"Miners Catapick", "$item_pickaxecatapick"},
            new[] {"Daggar of ages", "$item_daggernorthwind"}
        };

        public static readonly string[][] Capes =
        {
            new[] {"Training Cape", "$item_cape_theelderseal", "$item_trainingcape"},
            new[] {"Forest Mantle", "$item_capeforestmantle"},
            new[] {"Dvergr Attire", "$item_capedvergrtattered"},
            new[] {"Crest of Frost", "$item_cape_logger", "$item_capeanglerhood"},
            new[] {"Wolf Mantle", "$item_capetest", "$item_capewolfpelt"},
            new[] {"Layered Mantle", "$item_cape_chitin", "$item_capejotun"},
            new[] {"Woven Wreath", "$item_fur_summer", "$item_cape_cultist"},
            new[] {"Serpent Hood", "$item_backsack", "$item_capelox"},
            new[] {"Wraith Rags", "$item_cape_shadow", "$item_capesilverrock"}
        };

        public const string Megingjord = "BeltStrength";
        public const string Coins = "Coins";

        public static readonly string[][] Ships =
        {
            new[] {"Karve", "$item_karve"},
            new[] {"Drakkar", "$item_drakkar"}
        };

        public static readonly string[] SiegeEngines = { "piece_catapult", "piece_ballista" };

        /// <summary>Every dungeon prefab the catalogue knows.</summary>
        public static IEnumerable<string> AllDungeons()
        {
            // This yields every age's dungeons in age order, and the troll cave last. The troll
            // cave is also an altar, so it is listed here apart from Dungeons.
            foreach (string[] age in Dungeons) foreach (string dungeon in age) yield return dungeon;
            yield return TrollCave;
        }
        /// <summary>
        /// There is one row per age, in the same order as Biomes. Every index used in these rows
        /// must stay within the array it reads from, or the class fails to initialise on first use.
        /// The same applies to the rows below.
        /// </summary>
        public static readonly DeedTemplate[][] ClanPaths =
        {
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[0][0]), new DeedTemplate(Model.DeedKind.Build, Stations[0]), new DeedTemplate(Model.DeedKind.Banner, "")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][2]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Eikthyr>"), new DeedTemplate(Model.DeedKind.Tend, "<Cultivated Soil>"), new DeedTemplate(Model.DeedKind.Harvest, "<Food from the field>"), new DeedTemplate(Model.DeedKind.Settle, "")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][1]), new DeedTemplate(Model.DeedKind.Make, "<Metal Ingot>"), new DeedTemplate(Model.DeedKind.Forge, Metals[1]), new DeedTemplate(Model.DeedKind.Wear, Armour[0][1].Join(), 2)},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[3].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][0]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Tar Beast>"), new DeedTemplate(Model.DeedKind.Pass, "<Dragon Queen>", 1), new DeedTemplate(Model.DeedKind.Brew, "<Brewed Mead>")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[4].ToString()), new DeedTemplate(Model.DeedKind.Find, Stations[3]), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][1]), new DeedTemplate(Model.DeedKind.Find, Altars[1]), new DeedTemplate(Model.DeedKind.Find, "<Seeker Camp>"), new DeedTemplate(Model.DeedKind.Forge, Metals[2]), new DeedTemplate(Model.DeedKind.Apply, "<Bell of the Storm Giants>")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][2]), new DeedTemplate(Model.DeedKind.Find, Crops[3][1]), new DeedTemplate(Model.DeedKind.Find, Altars[3]), new DeedTemplate(Model.DeedKind.Make, "<Black Metal>"), new DeedTemplate(Model.DeedKind.Forge, Metals[3])},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[6].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[3][2]), new DeedTemplate(Model.DeedKind.Find, Altars[2]), new DeedTemplate(Model.DeedKind.Cook, Foods[4][1]), new DeedTemplate(Model.DeedKind.Smelt, Metals[5]), new DeedTemplate(Model.DeedKind.Wear, Armour[5][0].Join(), 3), new DeedTemplate(Model.DeedKind.Reach, Biomes[6].ToString())}
        };

        /// <summary>
        /// Personal steps follow each row in order. Every index into Dungeons, Armour, Capes,
        /// Weapons, Trophies, Crops and Young must stay within range, or the type initialiser
        /// throws.
        /// </summary>
        public static readonly DeedTemplate[][] PersonalPaths =
        {
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[0][0]), new DeedTemplate(Model.DeedKind.Wear, "the same gear", 1), new DeedTemplate(Model.DeedKind.Make, Armour[0][1].Join()), new DeedTemplate(Model.DeedKind.WearSet, Armour[1][0].Join()), new DeedTemplate(Model.DeedKind.Wear, Armour[0][1].Join()), new DeedTemplate(Model.DeedKind.Find, Dungeons[0][1]), new DeedTemplate(Model.DeedKind.Wear, Capes[2].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][1]), new DeedTemplate(Model.DeedKind.Make, "<Metal Ingot>"), new DeedTemplate(Model.DeedKind.Forge, Metals[1]), new DeedTemplate(Model.DeedKind.Wear, Armour[1][0].Join()), new DeedTemplate(Model.DeedKind.Pass, "<Gjall>"), new DeedTemplate(Model.DeedKind.Pass, "<Goblin Brute>")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[3].ToString()), new DeedTemplate(Model.DeedKind.Find, Trophies[1][0], 2), new DeedTemplate(Model.DeedKind.Wear, Armour[2][0].Join()), new DeedTemplate(Model.DeedKind.Reach, Biomes[3].ToString()), new DeedTemplate(Model.DeedKind.Pass, "<Troll>"), new DeedTemplate(Model.DeedKind.Pass, "<Tick>"), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Boar>"), new DeedTemplate(Model.DeedKind.Wield, Weapons[9].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Wield, Weapons[4].Join()), new DeedTemplate(Model.DeedKind.Pass, "<Dragon Queen>", 1), new DeedTemplate(Model.DeedKind.Wear, Capes[5].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[4].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][0], 2), new DeedTemplate(Model.DeedKind.Pass, "<Moder>"), new DeedTemplate(Model.DeedKind.Find, "<Seeker Camp>"), new DeedTemplate(Model.DeedKind.Find, "<Bell of the Storm Giants>"), new DeedTemplate(Model.DeedKind.Wear, Capes[7].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][1]), new DeedTemplate(Model.DeedKind.Pass, "<Fuling>"), new DeedTemplate(Model.DeedKind.Pass, "<Seeker>"), new DeedTemplate(Model.DeedKind.Find, "<Swirl Shader Staff>"), new DeedTemplate(Model.DeedKind.Wear, Capes[3].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[1].ToString()), new DeedTemplate(Model.DeedKind.Find, "<Cave Colored Bones>"), new DeedTemplate(Model.DeedKind.Brew, "<Brewed Mead>"), new DeedTemplate(Model.DeedKind.Pass, "<Deathsquito>"), new DeedTemplate(Model.DeedKind.Pass, "<Lox>"), new DeedTemplate(Model.DeedKind.Find, Dungeons[2][2]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Surtling>"), new DeedTemplate(Model.DeedKind.WearSet, Armour[6][0].Join()), new DeedTemplate(Model.DeedKind.Wield, Weapons[11].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[2].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][0], 3), new DeedTemplate(Model.DeedKind.Pass, "<Fallen Valkyrie>"), new DeedTemplate(Model.DeedKind.Find, "<Crashed Meteor>"), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Berserk>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Fenring>"), new DeedTemplate(Model.DeedKind.WearSet, Armour[7][0].Join()), new DeedTemplate(Model.DeedKind.Wear, Capes[1].Join())},
            new[] {new DeedTemplate(Model.DeedKind.Build, Ships[0].Join()), new DeedTemplate(Model.DeedKind.Build, Ships[1].Join()), new DeedTemplate(Model.DeedKind.Wear, Capes[4].Join(), 2), new DeedTemplate(Model.DeedKind.Wield, Weapons[12].Join()), new DeedTemplate(Model.DeedKind.Reach, "Mistlands"), new DeedTemplate(Model.DeedKind.Reach, Biomes[0].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][2]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Bonemass>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Growth>"), new DeedTemplate(Model.DeedKind.WearSet, Armour[6][0].Join()), new DeedTemplate(Model.DeedKind.Find, Dungeons[1][1]), new DeedTemplate(Model.DeedKind.Wield, Weapons[11].Join(), 1), new DeedTemplate(Model.DeedKind.Find, "<Trophy Tar Beast>"), new DeedTemplate(Model.DeedKind.Find, Capes[7].Join()), new DeedTemplate(Model.DeedKind.Find, "<Trophy Greydwarf Shaman>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Deathsquito>")},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[5].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][1]), new DeedTemplate(Model.DeedKind.Find, "<Swirl Shader Staff>"), new DeedTemplate(Model.DeedKind.Find, Trophies[5][0]), new DeedTemplate(Model.DeedKind.Map, "<Map Coloured Like Mist>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Abomination>"), new DeedTemplate(Model.DeedKind.Rest, ""), new DeedTemplate(Model.DeedKind.Find, Dungeons[4][2]), new DeedTemplate(Model.DeedKind.Find, Crops[3][1]), new DeedTemplate(Model.DeedKind.Wield, Weapons[13].Join()), new DeedTemplate(Model.DeedKind.Find, Dungeons[5][0]), new DeedTemplate(Model.DeedKind.Find, Capes[3].Join()), new DeedTemplate(Model.DeedKind.Find, "<Trophy Hare>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Drake>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy Forest Troll>"), new DeedTemplate(Model.DeedKind.Find, Young[4])},
            new[] {new DeedTemplate(Model.DeedKind.Reach, Biomes[6].ToString()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][1]), new DeedTemplate(Model.DeedKind.Find, Trophies[10][0]), new DeedTemplate(Model.DeedKind.Wield, Weapons[11].Join(), 1), new DeedTemplate(Model.DeedKind.Map, "<Map Coloured Like Lava>"), new DeedTemplate(Model.DeedKind.Find, "<Trophy cultist>"), new DeedTemplate(Model.DeedKind.Find, Capes[5].Join()), new DeedTemplate(Model.DeedKind.Find, Dungeons[6][1]), new DeedTemplate(Model.DeedKind.Find, "<Trophy Seeker Queen>"), new DeedTemplate(Model.DeedKind.Find, Capes[6].Join()), new DeedTemplate(Model.DeedKind.Wear, Armour[3][0].Join()), new DeedTemplate(Model.DeedKind.WearSet, Armour[8][0].Join(), 2)}
        };

        /// <summary>The deeds of war between clans.</summary>
        public static readonly DeedTemplate[] WarDeeds =
        {
            new DeedTemplate(Model.DeedKind.Capture, "Base"),
            new DeedTemplate(Model.DeedKind.Clear, "Camp"),
            new DeedTemplate(Model.DeedKind.Fight, "Raid", 3),
            new DeedTemplate(Model.DeedKind.Kill, "Player")
        };

        /// <summary>True once what a player is dressed in is every piece of some set of the given tier or higher.</summary>
        public static bool WearsSetOf(int tier, HashSet<string> worn)
        {
            // This counts sets from the given tier up, so a higher tier always satisfies a lower
            // one. A set counts only when every piece of it is in worn. A tier at or past
            // Armour.Length always gives false.
            for (int age = tier; age < Armour.Length; age++) foreach (string[] set in Armour[age]) if (set.All(worn.Contains)) return true;
            return false;
        }

        public static bool WieldsOf(int tier, HashSet<string> held)
        {
            // As with armour, any row from tier upward counts. A tier at or past the end gives
            // false.
            for (int age = tier; age < Weapons.Length; age++) foreach (string weapon in Weapons[age]) if (held.Contains(weapon)) return true;
            return false;
        }

        public static bool WearsCapeOf(int tier, HashSet<string> worn)
        {
            // Any cape listed in a row from tier upward counts.
            for (int age = tier; age < Capes.Length; age++) foreach (string cape in Capes[age]) if (worn.Contains(cape)) return true;
            return false;
        }

        /// <summary>A dungeon is matched by the start of its prefab name rather than the whole.</summary>
        public static bool DungeonMatches(string wanted, string prefab)
            => !string.IsNullOrEmpty(wanted) && !string.IsNullOrEmpty(prefab) && prefab.StartsWith(wanted, StringComparison.OrdinalIgnoreCase);

        /// <summary>How much a deed of this kind counts for.</summary>
        public static int Effort(Model.DeedKind kind)
        {
            // These values are weights. A kind that is not listed, including any added later,
            // counts as 2.
            switch (kind)
            {
                case Model.DeedKind.Reach: case Model.DeedKind.Find: case Model.DeedKind.Settle:
                case Model.DeedKind.Banner: case Model.DeedKind.Wield: case Model.DeedKind.Cape: return 1;
                case Model.DeedKind.Saddle: case Model.DeedKind.Wear: case Model.DeedKind.Seek:
                case Model.DeedKind.Fight: return 3;
                default: return 2;
            }
        }

        public static int AgeOfBiome(string name)
        {
            // This compares against the enum's own name, ignoring case, so "swamp" gives 2. An
            // unknown name gives -1, which falls before every age in index comparisons.
            for (int i = 0; i < Biomes.Length; i++) if (string.Equals(Biomes[i].ToString(), name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }
}
