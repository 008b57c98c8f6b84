/*
 * Defines the Warlord, a sanctuary NPC whose interaction opens his window, and writes his looks
 * onto his object's data. WarlordCatalogue turns per-age tables into priced gear and Workshop kit
 * lists, builds them on first read and filters them by clan age. WarlordWindow keeps the Warlord
 * being visited in static state. Open sets that state, and Close, Closed and Destroy clear it.
 * When Update is called, it ends the visit once the window is hidden or the player is gone, hidden
 * or out of reach, and otherwise has him talk about once a second.
 */
using ClanWars.Model;
using ClanWars.Store;
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Client;
using ClanWars.Util;
using SoftReferenceableAssets;
using static ClanWars.Client.ClanUI;

namespace ClanWars.Deeds {
    // The Warlord: a sanctuary NPC who sells gear and Workshop kits. His name and
    // lines are English on purpose.
    public class Warlord : SanctuaryNpc {
        public static string DisplayName => "Warlord";

        public static string Name => "Bjorn the Great";

        public override string PersonName => Name;

        public override string Title => DisplayName;

        protected override string Verb => "Talk";

        protected override string TalkRpc => "CW_WL_Talk";

        protected override void OnInteract() {
            // Open can refuse, for example while another clan, store or travel screen is up, so
            // interacting does not always show the window.
            WarlordWindow.Open(this);
        }

        // His looks and gear, set on his object's data.
        public static void Dress(ZDO zdo) {
            // Every item slot stores the stable hash of a prefab name rather than the name itself.
            zdo.Set(ZDOVars.s_modelIndex, 0);
            zdo.Set(ZDOVars.s_skinColor, new Vector3(0.8f, 0.64f, 0.52f));
            zdo.Set(ZDOVars.s_hairColor, new Vector3(0.16f, 0.11f, 0.08f));
            zdo.Set(ZDOVars.s_hairItem, "Hair7".GetStableHashCode());
            zdo.Set(ZDOVars.s_beardItem, "Beard6".GetStableHashCode());
            zdo.Set(ZDOVars.s_helmetItem, "HelmetFlametal".GetStableHashCode());
            zdo.Set(ZDOVars.s_chestItem, "ArmorFlametalChest".GetStableHashCode());
            zdo.Set(ZDOVars.s_legItem, "ArmorFlametalLegs".GetStableHashCode());
            zdo.Set(ZDOVars.s_shoulderItem, "CapeLox".GetStableHashCode());
            zdo.Set(ZDOVars.s_rightItem, "THSwordSlayer".GetStableHashCode());
        }
    }

    // An item the Warlord sells: its prefab, the first age it is sold at, and its price.
    public sealed class ArmouryItem {
        public readonly string Prefab;
        /// <summary>
        /// The row of the Gear table the item came from, 0 to 7; GearFor compares it against the
        /// clan age.
        /// </summary>
        public readonly int Age;
        /// <summary>
        /// Worked out once by WarlordCatalogue.Price from that age's baseline and the prefab's
        /// kind.
        /// </summary>
        public readonly int Price;
        public ArmouryItem(string prefab, int age, int price) {
            Prefab = prefab;
            Age = age;
            Price = price;
        }
    }

    // A Workshop kit: the upgrade's prefab, the station it extends, the first age it
    // is sold at, and its price.
    public sealed class WorkshopKit {
        public readonly string Extension;
        public readonly string Station;
        public readonly int Age;
        public readonly int Price;
        public WorkshopKit(string extension, string station, int age, int price) {
            Extension = extension;
            Station = station;
            Age = age;
            Price = price;
        }

        /// <summary>
        /// The extension prefab name doubles as the kit's identity, which is what KitByKey matches
        /// on.
        /// </summary>
        public string Key => Extension;

        /// <summary>
        /// With the prefix "CW_Kit_", the kit for forge_ext1 is the item prefab
        /// "CW_Kit_forge_ext1".
        /// </summary>
        public string ItemPrefab => KitItems.Prefix + Extension;
    }

    // What the Warlord stocks, by clan age.
    public static class WarlordCatalogue {
        /// <summary>
        /// Indexed by age, in step with the rows of Gear (eight entries for eight rows). Kit ages
        /// are clamped to KitBase's last index before lookup.
        /// </summary>
        private static readonly int[] GearBase = { 50, 120, 250, 400, 600, 850, 1200, 1200 };
        private static readonly int[] KitBase = { 180, 320, 480, 650, 850, 1050, 1350, 1350 };

        // Per age.
        private static readonly string[][] Gear = {
            // Leather and flint.
            new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide",
                    "AxeFlint", "KnifeFlint", "SpearFlint", "Club", "Bow", "ShieldWood" },
            // Copper; Trollhide.
            new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze",
                    "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather",
                    "CapeTrollHide", "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze",
                    "AtgeirBronze", "BowFineWood", "ShieldBronzeBuckler" },
            // Iron; Root.
            new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "ArmorRootChest",
                    "ArmorRootLegs", "HelmetRoot", "SwordIron", "AxeIron", "MaceIron",
                    "AtgeirIron", "SledgeIron", "Battleaxe", "BowHuntsman", "ShieldBanded",
                    "ShieldIronTower" },
            // Silver; Wolf.
            new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf",
                    "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "SwordSilver",
                    "MaceSilver", "SpearWolfFang", "KnifeSilver", "BowDraugrFang",
                    "ShieldSilver", "ShieldSerpentscale" },
            // Black metal; Padded.
            new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox",
                    "CapeLinen", "SwordBlackmetal", "AxeBlackMetal", "AtgeirBlackmetal",
                    "KnifeBlackMetal", "ShieldBlackmetal", "ShieldBlackmetalTower",
                    "CrossbowArbalest" },
            // Carapace; Mage.
            new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace",
                    "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather",
                    "SwordMistwalker", "AxeJotunBane", "AtgeirHimminAfl", "KnifeSkollAndHati",
                    "SpearCarapace", "THSwordKrom", "SledgeDemolisher", "BowSpineSnap",
                    "ShieldCarapace", "ShieldCarapaceBuckler", "StaffFireball", "StaffIceShards",
                    "StaffShield", "StaffSkeleton" },
            // Flametal; Ashlands.
            new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal",
                    "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs",
                    "HelmetAshlandsMediumHood", "ArmorMageChest_Ashlands",
                    "ArmorMageLegs_Ashlands", "HelmetMage_Ashlands", "CapeAsh", "CapeAsksvin",
                    "SwordNiedhogg", "AxeBerzerkr", "MaceEldner", "SpearSplitner", "THSwordSlayer",
                    "CrossbowRipper", "BowAshlands", "ShieldFlametal", "ShieldFlametalTower",
                    "StaffLightning", "StaffClusterbomb", "StaffGreenRoots", "StaffRedTroll" },
            // Past Ashlands: none.
            new string[0],
        };

        // Kits: extension, station prefab, first age.
        private static readonly (string Ext, string Station, int Age)[] Kits = {
            ("piece_workbench_ext1", "piece_workbench", 0),
            ("piece_workbench_ext2", "piece_workbench", 0),
            ("piece_workbench_ext3", "piece_workbench", 0),
            ("piece_workbench_ext4", "piece_workbench", 0),
            ("forge_ext1", "forge", 1),
            ("forge_ext2", "forge", 1),
            ("forge_ext3", "forge", 1),
            ("forge_ext4", "forge", 1),
            ("forge_ext5", "forge", 1),
            ("forge_ext6", "forge", 1),
            (string.Concat("cauldron_ext1_spice"), "piece_cauldron", 1),
            (string.Concat("cauldron_ext3_butchertable"), "piece_cauldron", 2),
            (string.Concat("cauldron_ext4_", "pots"), "piece_cauldron", 3),
            (string.Concat("cauldron_ext5_m", "ortarandpestle"), "piece_cauldron", 4),
            (string.Concat("artisan_ext1"), "piece_artisanstation", 5),
            (string.Concat("blackforge_ext1"), "blackforge", 5),
            (string.Concat("blackforge_ext2_vise"), "blackforge", 5),
            (string.Concat("blackforge_ext3_metalcutter"), "blackforge", 5),
            (string.Concat("blackforge_ext4_gemcutter"), "blackforge", 5),
            (string.Concat("blackforge_ext5_apron"), "blackforge", 5),
            (string.Concat("piece_magetable_ext"), "piece_magetable", 5),
            (string.Concat("piece_magetable_ext2"), "piece_magetable", 5),
            (string.Concat("piece_magetable_ext3"), "piece_magetable", 5),
            (string.Concat("piece_magetable_ext4"), "piece_magetable", 5),
            (string.Concat("cauldron_ext6_", "rollingpins"), "piece_cauldron", 5),
            (string.Concat("cauldron_ext7_", "smoker"), "piece_cauldron", 6),
        };

        /// <summary>
        /// Null until first read of Armoury or Workshop; nothing ever resets them, so the prices
        /// are fixed for the session.
        /// </summary>
        private static List<ArmouryItem> _gear;
        private static List<WorkshopKit> _kits;

        public static IReadOnlyList<ArmouryItem> Armoury =>
            _gear ?? (_gear = BuildGear());

        public static IReadOnlyList<WorkshopKit> Workshop =>
            _kits ?? (_kits = BuildKits());

        private static List<ArmouryItem> BuildGear() {
            List<ArmouryItem> list = new List<ArmouryItem>();
            for (int age = 0; age < Gear.Length; age++) {
                foreach (string prefab in Gear[age]) {
                    // Items come out ordered by age and then by their order in the row, with Age
                    // set to the row index. For example, ArmorIronChest at age 2 gets Price(250,
                    // ...) = 325.
                    list.Add(new ArmouryItem(prefab, age, Price(GearBase[age], prefab)));
                }
            }
            return list;
        }

        /// <summary>
        /// A kit's price is the KitBase entry at its age and is not weighted by kind. For example,
        /// forge_ext1 at age 1 costs 320.
        /// </summary>
        private static List<WorkshopKit> BuildKits() =>
            Kits
                .Select(k => new WorkshopKit(k.Ext, k.Station, k.Age,
                    KitBase[Math.Min(k.Age, KitBase.Length - 1)]))
                .ToList();

        /// <summary>
        /// The weight comes from the prefix. Chest or cuirass armour gets 1.3, other armour 1.1,
        /// helmets and shields 0.9, capes 0.8, and anything else 1. The result is rounded to a
        /// multiple of 5 and kept at least 5. For example, HelmetBronze at 120 × 0.9 = 108 gives
        /// 108 / 5 = 21.6, which rounds to 22, for a price of 110.
        /// </summary>
        private static int Price(int baseline, string prefab) {
            float weight = 1f;
            if (prefab.StartsWith("Armor", StringComparison.Ordinal)) {
                weight = prefab.Contains("Chest") || prefab.Contains("Cuirass") ? 1.3f : 1.1f;
            } else if (prefab.StartsWith("Helmet", StringComparison.Ordinal)) {
                weight = 0.9f;
            } else if (prefab.StartsWith("Cape", StringComparison.Ordinal)) {
                weight = 0.8f;
            } else if (prefab.StartsWith("Shield", StringComparison.Ordinal)) {
                weight = 0.9f;
            }
            int price = (int)Math.Round(baseline * weight / 5d) * 5;
            return Math.Max(5, price);
        }

        /// <summary>
        /// The stock is cumulative: age 2 yields every item of rows 0, 1 and 2. The age is first
        /// passed through ClanAges.Clamp.
        /// </summary>
        public static IEnumerable<ArmouryItem> GearFor(int age) =>
            Armoury.Where(i => i.Age <= ClanAges.Clamp(age));

        public static IEnumerable<WorkshopKit> KitsFor(int age) =>
            Workshop.Where(k => k.Age <= ClanAges.Clamp(age));

        /// <summary>
        /// Returns null when no kit has that extension, including for a null key.
        /// </summary>
        public static WorkshopKit KitByKey(string key) =>
            Workshop.FirstOrDefault(k => k.Key == key);
    }

    // The Warlord's window, opened by talking to him.
    public static class WarlordWindow {
        /// <summary>
        /// Seconds between the Warlord's Talk calls while the window stays open.
        /// </summary>
        private const float TalkEvery = 1f;

        /// <summary>
        /// A non-null value means a visit is in progress; Update and Near measure distance to this
        /// object.
        /// </summary>
        private static Warlord _warlord;
        private static float _nextTalk;

        /// <summary>
        /// Both must hold, because the window can be hidden elsewhere before Update gets to clear
        /// _warlord.
        /// </summary>
        public static bool IsOpen => _warlord != null && ClanUI.WarlordShown;
        public static bool BlocksPlayerInput => IsOpen;

        public static void Open(Warlord warlord) {
            if (warlord == null || ClanUI.IsVisible || MoshpitTravel.Active
                    || StoreGui.IsVisible()) {
                return;
            }
            if (InventoryGui.IsVisible()) {
                // Hides the inventory so it does not stay open under the Warlord's window.
                InventoryGui.instance?.Hide();
            }
            _warlord = warlord;
            // Zero lets the first Update after opening make him talk at once.
            _nextTalk = 0f;
            OpenWarlord();
        }

        public static void Close() {
            // Hides only if still shown, but clears the state either way, so calling Close twice
            // is harmless.
            if (ClanUI.WarlordShown) {
                Hide();
            }
            Closed();
        }

        internal static void Closed() {
            _warlord = null;
        }

        public static void Destroy() => Closed();

        public static void Update() {
            if (_warlord == null) {
                return;
            }
            // The window was hidden by other means, so the visit ends without hiding again.
            if (!ClanUI.WarlordShown) {
                Closed();
                return;
            }
            Player player = Player.m_localPlayer;
            // The close distance is a 3D distance of Range plus 4, looser than Near's horizontal
            // Range check. With Range 5, for example, the window stays open up to 9 units away.
            if (player == null || Hud.IsUserHidden()
                    || Vector3.Distance(player.transform.position, _warlord.transform.position)
                        > DeedsConfig.Range + 4f) {
                Close();
                return;
            }
            if (Time.time >= _nextTalk) {
                // Scheduling from the current time rather than adding to the old deadline means
                // one Talk per second at most, even after a frame hitch.
                _nextTalk = Time.time + TalkEvery;
                _warlord.Talk();
            }
        }

        // Whether the local player stands within range of the Warlord.
        internal static bool Near() {
            Player player = Player.m_localPlayer;
            // Measures only the horizontal distance, so a height difference does not count against
            // the player.
            return player != null && _warlord != null
                && Utils.DistanceXZ(player.transform.position, _warlord.transform.position)
                    <= DeedsConfig.Range;
        }

        /// <summary>
        /// Can stay true for a while after the window is hidden, until Update clears it.
        /// </summary>
        internal static bool Visiting => _warlord != null;
    }
}
