/*
 * Turns a deed's kind, target and counts into the text players read. Title and Asks map each
 * DeedKind to a fixed heading and a fixed instruction. Target resolves the deed's raw target key
 * in a way chosen by its kind: through localization terms, the dungeon and place tables here, the
 * boss definitions, or prefab lookups in ZNetScene. Progress gives "progress / amount" or nothing,
 * and Line joins the rendered title, target and progress into one string. Each lookup that fails
 * falls back to the raw key, or to an empty string, and does not throw.
 */
using System.Globalization;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Deeds
{
    /// <summary>
    /// What a deed says about itself. The card, the personal goal, the clan path and
    /// the chat line all read the same two or three functions, so a word is written once.
    /// </summary>
    public static class DeedNames
    {
        /// <summary>The card's heading for a kind of deed.</summary>
        public static string Title(DeedKind kind)
        {
            // Kinds with a multi-word heading differ from their enum names, such as PortalRoad and
            // "Portal road". The headings are English here; Line passes them through
            // LocalizationRuntime.Render before showing them.
            switch (kind)
            {
                case DeedKind.Reach:      return "Reach";
                case DeedKind.Delve:      return "Delve";
                case DeedKind.Find:       return "Find";
                case DeedKind.Settle:     return "Settle";
                case DeedKind.Fortify:    return "Fortify";
                case DeedKind.Workshop:   return "Workshop";
                case DeedKind.Fields:     return "Fields";
                case DeedKind.PortalRoad: return "Portal road";
                case DeedKind.Shipwright: return "Shipwright";
                case DeedKind.SiegeWorks: return "Siege works";
                case DeedKind.Banner:     return "Banner";
                case DeedKind.AlliesRoad: return "Allies' road";
                case DeedKind.Stockpile:  return "Stockpile";
                case DeedKind.Larder:     return "Larder";
                case DeedKind.Apothecary: return "Apothecary";
                case DeedKind.Quiver:     return "Quiver";
                case DeedKind.Trophies:   return "Trophies";
                case DeedKind.Tame:       return "Tame";
                case DeedKind.Breed:      return "Breed";
                case DeedKind.Saddle:     return "Saddle";
                case DeedKind.Stable:     return "Stable";
                case DeedKind.Arm:        return "Arm the clan";
                case DeedKind.Wear:       return "Wear";
                case DeedKind.Wield:      return "Wield";
                case DeedKind.Cape:       return "Cape";
                case DeedKind.Belt:       return "Belt";
                case DeedKind.Seek:       return "Seek";
                case DeedKind.Fight:      return "Fight";
                case DeedKind.Rematch:     return "Rematch";
                case DeedKind.Conquest:    return "Conquest";
                case DeedKind.Outrider:    return "Outrider";
                case DeedKind.HoldTheLine: return "Hold the line";
                case DeedKind.Siege:       return "Siege";
                case DeedKind.RelicKeeper: return "Relic keeper";
                case DeedKind.RelicHunter: return "Relic hunter";
                case DeedKind.Champion:    return "Champion";
                case DeedKind.Bounty:      return "Bounty";
                case DeedKind.Scout:       return "Scout";
                case DeedKind.Duellist:    return "Duellist";
                case DeedKind.BloodFeud:   return "Blood Feud";
                // A kind with no case still gets a heading: its enum member name. A new DeedKind
                // therefore shows its raw name until a case is added.
                default:                   return kind.ToString();
            }
        }

        /// <summary>What that kind actually asks. Every label, page and chat line
        /// says this, so the words tell the player what they are choosing.</summary>
        public static string Asks(DeedKind kind, string target)
        {
            // An altar is found through a Vegvisir, not by its key.
            if (kind == DeedKind.Find && DeedCatalogue.IsAltar(target)) return "Read a Vegvisir that points to it.";
            // Only a Find deed whose target DeedCatalogue.IsAltar accepts gets the Vegvisir
            // wording. Every other kind and target, including a Find at a trader, falls through to
            // the kind-only text.
            return Asks(kind);
        }

        /// <summary>
        /// This overload depends on the kind alone. The two-argument overload calls it for
        /// everything except altar Find deeds.
        /// </summary>
        public static string Asks(DeedKind kind)
        {
            switch (kind)
            {
                case DeedKind.Reach:       return "Set foot in this land.";
                case DeedKind.Delve:       return "Go down into these dungeons.";
                case DeedKind.Find:        return "Stand at this place.";
                case DeedKind.Settle:      return "Hold a base or a camp in this land.";
                case DeedKind.Fortify:     return "Stone, marble, log and core wood pieces standing on the clan's land.";
                case DeedKind.Workshop:    return "Upgrades standing by this station on the clan's land.";
                case DeedKind.Fields:      return "Crops planted on the clan's land.";
                case DeedKind.PortalRoad:  return "Two linked portals, one at a base and one at a camp.";
                case DeedKind.Shipwright:  return "A ship of the clan's, built by a member.";
                case DeedKind.SiegeWorks:  return "A battering ram or a catapult of the clan's.";
                case DeedKind.Banner:      return "A clan banner raised.";
                case DeedKind.AlliesRoad:  return "A caravan delivered to an ally.";
                case DeedKind.Stockpile:   return "Metal in the clan's chests and packs.";
                case DeedKind.Larder:      return "Cooked food in the clan's chests and packs.";
                case DeedKind.Apothecary:  return "Meads in the clan's chests and packs.";
                case DeedKind.Quiver:      return "Ammunition in the clan's chests and packs.";
                case DeedKind.Trophies:    return "Trophies handed to the Warlord.";
                case DeedKind.Tame:        return "Creatures tamed for the clan.";
                case DeedKind.Breed:       return "Young born to the clan's tames.";
                case DeedKind.Saddle:      return "One of the clan's tames saddled.";
                case DeedKind.Stable:      return "The clan's tames standing on its land.";
                case DeedKind.Arm:         return "Members wearing a full set of the age's armour, or better.";
                case DeedKind.Wear:        return "Wear a full set of the age's armour, or better.";
                case DeedKind.Wield:       return "Carry a weapon of the age, or better.";
                case DeedKind.Cape:        return "Wear the age's cape, or better.";
                case DeedKind.Belt:        return "Wear Megingjord.";
                case DeedKind.Seek:        return "Fell the boss and move the clan into the next age.";
                case DeedKind.Fight:       return "Deal this boss damage in a fight that fells it.";
                case DeedKind.Rematch:     return "Fell this boss again with more members striking it than last time.";
                case DeedKind.Conquest:    return "Capture a base.";
                case DeedKind.Outrider:    return "Capture a camp.";
                case DeedKind.HoldTheLine: return "Hold a base or a camp against a raid that made capture progress.";
                case DeedKind.Siege:       return "Bring down this many pieces in one raid.";
                case DeedKind.RelicKeeper: return "Hold relics for this many hours.";
                case DeedKind.RelicHunter: return "Be the first to take a relic after it falls.";
                case DeedKind.Champion:    return "Win a clan battle.";
                case DeedKind.Bounty:      return "Win a raid or a battle against a clan above yours on the Clan Leaderboard.";
                case DeedKind.Scout:       return "Find rival Wards with Scout Ravens.";
                case DeedKind.Duellist:    return "Win qualifying moshpit battles. No renown: Hacksilver only.";
                case DeedKind.BloodFeud:   return "Capture a base or a camp of theirs before the feud lapses.";
                // Unlike Title, an unknown kind gets an empty string here rather than its enum
                // name.
                default:                   return "";
            }
        }

        /// <summary>The deed's target, in words: a dungeon's name, a thing, a creature, a biome,
        /// a boss. Empty when the kind carries no target or when nothing resolves it.</summary>
        public static string Target(UiDeed d)
        {
            // A null target becomes "" so that the branches below can call Length and StartsWith
            // on it without a null check.
            string t = d.target ?? "";
            switch (d.Kind)
            {
                case DeedKind.Reach:
                case DeedKind.Settle:
                    // Biome targets are looked up with the "relic.biome." prefix; the boss branch
                    // uses "relic.boss." instead.
                    return LocalizationRuntime.Term(t, "relic.biome.");
                case DeedKind.Delve:
                    return LocalizationRuntime.Render(DungeonName(t));
                case DeedKind.Find:
                    return LocalizationRuntime.Render(PlaceName(t));
                case DeedKind.Workshop:
                case DeedKind.Fields:
                case DeedKind.Shipwright:
                    return PieceName(t);
                case DeedKind.Stockpile:
                case DeedKind.Larder:
                case DeedKind.Apothecary:
                case DeedKind.Quiver:
                case DeedKind.Trophies:
                    return ClanClient.ItemName(t);
                case DeedKind.Tame:
                case DeedKind.Saddle:
                    // An empty target returns "" at once, with no prefab lookup. A target that
                    // cannot be resolved comes back as its prefab key.
                    return t.Length == 0 ? "" : CreatureName(t);
                case DeedKind.Arm:
                case DeedKind.Wear:
                case DeedKind.Wield:
                case DeedKind.Cape:
                    // The target holds an age tier as a number, and the tier picks a biome name.
                    // The index is clamped to 0..7, so "9" reads Biomes[7], "-2" reads Biomes[0]
                    // and "abc" gives "". DeedCatalogue.Biomes must hold at least eight entries.
                    return int.TryParse(t, out int tier)
                        ? LocalizationRuntime.Term(DeedCatalogue.Biomes[Mathf.Clamp(tier, 0, 7)].ToString(), "relic.biome.")
                        : "";
                case DeedKind.Seek:
                case DeedKind.Fight:
                case DeedKind.Rematch:
                    return BossName(t);
                case DeedKind.BloodFeud:
                    // A Blood Feud shows the rival clan's tag in brackets, such as "[ABC]", or
                    // nothing when the deed carries no tag.
                    return string.IsNullOrEmpty(d.rivalTag) ? "" : "[" + d.rivalTag + "]";
                default:
                    // Kinds such as Fortify, Conquest or Scout have no target in words, so Line
                    // shows only their heading and progress.
                    return "";
            }
        }

        /// <summary>A deed's amount is never shown as "1", nor as a count that never advances.</summary>
        public static string Progress(UiDeed d)
        {
            // No count is shown when the amount is 1 or less and the kind is not one
            // DeedFamilies.Counted names. Amount 5 with progress 2 gives "2 / 5". A counted kind
            // with amount 1 still shows "0 / 1", and an uncounted kind with amount 1 shows "".
            if (d.amount <= 1 && !DeedFamilies.Counted(d.Kind)) return "";
            return d.progress.ToString(CultureInfo.InvariantCulture) + " / " + d.amount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>One line for the deed: its heading, its target, and how far it is.</summary>
        public static string Line(UiDeed d)
        {
            // Only the heading goes through Render here. Target already renders or localizes its
            // own text, and Progress gives plain digits.
            string line = LocalizationRuntime.Render(Title(d.Kind));
            string target = Target(d);
            // The separator is added only when a target exists. A Delve deed at a "Crypt..."
            // prefab, two of five done, gives the rendered heading, " - ", the rendered "Burial
            // Chambers", then " 2 / 5".
            if (target.Length > 0) line = line + " - " + target;
            string progress = Progress(d);
            if (progress.Length > 0) line = line + " " + progress;
            return line;
        }

        /// <summary>A dungeon's name, not its prefab's.</summary>
        public static string DungeonName(string prefab)
        {
            // These are prefix matches tried in order. "SunkenCrypt..." does not start with
            // "Crypt", so the first test does not catch it. An unmatched prefab comes back
            // unchanged.
            if (prefab.StartsWith("Crypt")) return "Burial Chambers";
            if (prefab.StartsWith("TrollCave")) return "Troll Caves";
            if (prefab.StartsWith("SunkenCrypt")) return "Sunken Crypts";
            if (prefab.StartsWith("MountainCave")) return "Frost Caves";
            if (prefab.StartsWith("Mistlands_DvergrTownEntrance")) return "Infested Mines";
            if (prefab.StartsWith("CharredFortress")) return "Charred Fortresses";
            if (prefab.StartsWith("MorgenHole")) return "Morgen Holes";
            return prefab;
        }

        /// <summary>A "find me a place" deed's place, in words.</summary>
        public static string PlaceName(string prefab)
        {
            // Exact matches only, with the DeedCatalogue names used as constant case labels. Any
            // other prefab is returned as it stands.
            switch (prefab)
            {
                case "Eikthyrnir":                         return "Eikthyr's altar";
                case "GDKing":                             return "The Elder's altar";
                case "Bonemass":                           return "Bonemass's altar";
                case "Dragonqueen":                        return "Moder's altar";
                case "GoblinKing":                         return "Yagluth's altar";
                case "Mistlands_DvergrBossEntrance1":      return "The Queen's lair";
                case "FaderLocation":                      return "Fader's altar";
                case "DN_Bossroom":                        return "Kall Fimbulbringer's hall";
                case DeedCatalogue.Haldor:                 return "Haldor";
                case DeedCatalogue.Hildir:                 return "Hildir";
                case DeedCatalogue.BogWitch:               return "The Bog Witch";
                default:                                   return prefab;
            }
        }

        private static string BossName(string key)
        {
            // An unknown boss key is shown as the key itself; a known one is looked up by its Name
            // with the "relic.boss." prefix.
            BossDef b = BossDef.ByKey(key);
            return b == null ? key : LocalizationRuntime.Term(b.Name, "relic.boss.");
        }

        private static string PieceName(string prefab)
        {
            // There is no lookup while no ZNetScene instance exists, and the prefab key is then
            // returned.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            string raw = p != null ? p.m_name : null;
            // A missing prefab, a prefab with no Piece component, or an empty m_name all fall back
            // to the prefab key.
            if (string.IsNullOrEmpty(raw)) return prefab;
            // An exception from Localize also falls back to the prefab key, so a name lookup never
            // breaks a deed's line.
            try { return Localization.instance.Localize(raw); } catch { return prefab; }
        }

        private static string CreatureName(string prefab)
        {
            // Same fallback chain as PieceName, read from the prefab's Character component instead
            // of its Piece.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            string raw = c != null ? c.m_name : null;
            if (string.IsNullOrEmpty(raw)) return prefab;
            // As in PieceName, any exception during localization returns the raw prefab key.
            try { return Localization.instance.Localize(raw); } catch { return prefab; }
        }
    }
}
