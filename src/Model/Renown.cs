/*
 * Scores clan renown over a season and turns the final standings into an archived record and
 * capped reward percentages. RenownRules carries the tunables, and RenownBook's static helpers
 * read and change a ClanStore passed in by the caller. Add and AddHolding award points.
 * PairAllowed and RecordPair limit how often the same two clans can score against each other
 * within a time window. Standings and Placings rank clans, and EndSeason snapshots the results and
 * then clears the season's scores. BattleSetupPayment writes a battle answer to JSON and strictly
 * checks it when read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Util;

namespace ClanWars.Model
{
    /// <summary>Tunable renown scoring and season reward settings.</summary>
    public sealed class RenownRules
    {
        public bool   Enabled              = true;
        /// <summary>
        /// Read by Earns together with PeacefulSystem; warbound status matters only when both are
        /// true.
        /// </summary>
        public bool   WarboundOnly         = true;
        public bool   PeacefulSystem       = true;
        public int    CaptureBase          = 100;
        public int    CaptureOutpost       = 40;
        public int    DestroyBase          = 60;
        public int    DestroyOutpost       = 25;
        public int    DefendBase           = 60;
        public int    DefendOutpost        = 25;
        public int    MilitaryPerHour      = 5;
        public int    EconomicPerHour      = 3;
        public int    BattleWin            = 30;
        public int    BattleWinPerFighter  = 10;
        /// <summary>
        /// Zero or less turns off pair throttling entirely; see PairAllowed and RecordPair.
        /// </summary>
        public int    PairLimit            = 2;
        /// <summary>
        /// PrunePairs raises this window to at least 60 seconds.
        /// </summary>
        public long   PairWindowSeconds    = 86400;
        public const float AllyShare       = .5f;
        public int    SeasonWeeks          = 1;
        /// <summary>
        /// Placings and EndSeason raise this minimum to at least 1.
        /// </summary>
        public int    MinimumToPlace       = 50;
        public int    RewardFirst          = 5;
        public int    RewardSecond         = 3;
        public int    RewardThird          = 2;
        /// <summary>
        /// Limits a clan's accumulated reward percent, both when it is stored and when RewardOf
        /// reads it.
        /// </summary>
        public int    RewardCap            = 15;
        public int    BoardSize;

        /// <summary>
        /// Only places 1 to 3 pay out and any other place returns 0. EndSeason clamps negative
        /// configured rewards to 0.
        /// </summary>
        public int RewardFor(int place)
        {
            switch (place)
            {
                case 3:  return RewardThird;
                case 2:  return RewardSecond;
                case 1:  return RewardFirst;
                default: return 0;
            }
        }
    }

    public static class RenownBook
    {
        /// <summary>
        /// Day is 86400 seconds and Week is 604800 seconds.
        /// </summary>
        public const long Day = 24L * 60 * 60, Week = 7L * Day;
        public const int ArchiveSeasons = 3;
        public const long MaxClockAhead = 5L * 60;              // 300 s
        public const long MaxClockBehind = 7L * 24 * 60 * 60;   // 1 week

        /// <summary>
        /// Returns UTC midnight of the next Monday strictly after the current UTC day. DayOfWeek
        /// counts Sunday as 0, so for a Wednesday (3) the offset is (1-3+7)%7 = 5 days. On a Monday
        /// the offset is 0 and is forced to 7, giving the following week's Monday.
        /// </summary>
        public static long NextMonday(long now)
        {
            DateTime d = DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime;
            int days = (1 - (int)d.DayOfWeek + 7) % 7;
            DateTime today = new DateTime(d.Year, d.Month, d.Day, 0, 0, 0, DateTimeKind.Utc);
            if (days == 0) days = 7;
            return new DateTimeOffset(today.AddDays(days)).ToUnixTimeSeconds();
        }

        /// <summary>
        /// On a Monday this gives that day's UTC midnight, because NextMonday then lies exactly one
        /// week ahead.
        /// </summary>
        public static long ThisMonday(long now) { return NextMonday(now) - Week; }

        public static ClanRenown Find(ClanStore s, string clanId)
        {
            return string.IsNullOrEmpty(clanId)
                ? null
                : s.clanRenown.FirstOrDefault(r => r.clanId == clanId);
        }

        /// <summary>
        /// Creates and appends an empty entry when none exists, so callers such as Add leave an
        /// entry behind even when they award nothing.
        /// </summary>
        public static ClanRenown Of(ClanStore s, string clanId)
        {
            ClanRenown r = Find(s, clanId);
            if (r == null) { r = new ClanRenown { clanId = clanId }; s.clanRenown.Add(r); }
            return r;
        }

        public static bool Earns(Clan clan, RenownRules rules)
        {
            // A clan earns renown unless WarboundOnly and PeacefulSystem are both on and the clan
            // is not warbound. Enabled is not checked here.
            return clan != null && (!rules.WarboundOnly || !rules.PeacefulSystem || clan.warbound);
        }

        public static ClanRenown Add(ClanStore s, string clanId, int amount, long now)
        {
            ClanRenown r = Of(s, clanId);
            if (amount <= 0) return r;
            // Adds in long and saturates at int.MaxValue instead of wrapping. lastGainAt moves
            // only on positive gains and later serves as a tiebreak in Standings.
            r.renown = (int)Math.Min(int.MaxValue, (long)r.renown + amount);
            r.lastGainAt = now;
            return r;
        }

        private static void Order(string x, string y, out string a, out string b)
        {
            // Sorts the two ids in ordinal order and maps null to empty, so (x, y) and (y, x) give
            // the same pair key.
            if (string.CompareOrdinal(x ?? "", y ?? "") <= 0) { a = x ?? ""; b = y ?? ""; }
            else { a = y ?? ""; b = x ?? ""; }
        }

        public static void PrunePairs(ClanStore s, RenownRules rules, long now)
        {
            bool behind = ClockBehind(s, now);
            // Drops pairs older than the window, and pairs stamped more than 300 seconds ahead of
            // now. Future-stamped pairs are kept while ClockBehind holds, so a clock set back does
            // not erase recent throttle entries.
            s.renownPairs.RemoveAll(p => now - p.at >= Math.Max(60, rules.PairWindowSeconds)
                || (!behind && p.at - now > MaxClockAhead));
        }

        public static bool ClockBehind(ClanStore s, long now)
        {
            // True only when now trails the store's highest seen clock by more than a day and at
            // most a week. For example, high water 1,000,000 and now 900,000 give a gap of
            // 100,000, which is true.
            long gap = s.clockHighWater - now;
            return gap > Day && gap <= Week;
        }

        public static bool PairAllowed(ClanStore s, RenownRules rules, string x, string y,
            RenownPairKind kind, long now)
        {
            // With throttling off, this returns before pruning and allows every pair.
            if (rules.PairLimit <= 0) return true;
            PrunePairs(s, rules, now);
            string a, b; Order(x, y, out a, out b);
            // Counts only earlier awards of the same kind for the same unordered pair. The award
            // is allowed while that count is below PairLimit.
            return s.renownPairs.Count(p => p.a == a && p.b == b && p.kind == (int)kind) < rules.PairLimit;
        }

        public static void RecordPair(ClanStore s, RenownRules rules, string x, string y,
            RenownPairKind kind, long now)
        {
            // Prunes even when throttling is off. This method does not check the limit itself; it
            // only appends a new entry.
            PrunePairs(s, rules, now);
            if (rules.PairLimit <= 0) return;
            string a, b; Order(x, y, out a, out b);
            s.renownPairs.Add(new RenownPair { a = a, b = b, kind = (int)kind, at = now });
        }

        public static int AddHolding(ClanStore s, string clanId, bool military, float seconds,
            RenownRules rules, long now)
        {
            if (seconds <= 0f) return 0;
            ClanRenown r = Of(s, clanId);
            // Adds the seconds to a running remainder kept separately for military and economic
            // holding. Whole hours become renown and the leftover stays stored. For example, 3000
            // stored plus 1000 new gives 4000, which is 1 hour (5 points at the default military
            // rate) with 400 seconds kept.
            float total = (military ? r.militarySeconds : r.economicSeconds) + seconds;
            int hours = (int)(total / 3600f);
            total -= hours * 3600f;
            if (military) r.militarySeconds = total; else r.economicSeconds = total;
            if (hours <= 0) return 0;
            int rate = Math.Max(0, military ? rules.MilitaryPerHour : rules.EconomicPerHour);
            int gained = hours * rate;
            // relicHours counts hours even when a rate of zero or less makes gained zero, in which
            // case Add awards nothing.
            r.relicHours += hours;
            Add(s, clanId, gained, now);
            return gained;
        }

        public static List<ClanRenown> Standings(IEnumerable<ClanRenown> board,
            Func<string, bool> exists)
        {
            // Drops null entries, scores of zero or less, and clans that exists rejects. Ties are
            // broken by more raids won plus held, then by the earlier last gain, then by ordinal
            // clan id, so the order is deterministic.
            return board.Where(r => r != null && r.renown > 0 && (exists == null || exists(r.clanId)))
                .OrderByDescending(r => r.renown)
                .ThenByDescending(r => r.raidsWon + r.raidsHeld)
                .ThenBy(r => r.lastGainAt)
                .ThenBy(r => r.clanId, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The top three that reach the placing minimum.</summary>
        public static List<ClanRenown> Placings(List<ClanRenown> standings, RenownRules rules)
        {
            // Filters on the minimum before taking three, so a top-ranked clan below the minimum
            // is skipped and the next qualifying clan takes its place.
            return standings.Where(r => r.renown >= Math.Max(1, rules.MinimumToPlace))
                .Take(3).ToList();
        }

        public sealed class SeasonEnd
        {
            public SeasonRecord Record;
            public string ChampionClan;
            public int ChampionStreak;
        }

        public static SeasonEnd EndSeason(ClanStore s, RenownRules rules, long endedAt,
            Func<string, Clan> clanOf)
        {
            // Only clans that clanOf resolves are ranked. clanOf is called again later, and those
            // later calls fall back to empty tag and name if it returns null.
            List<ClanRenown> standings = Standings(s.clanRenown, id => clanOf(id) != null);
            List<ClanRenown> placings = Placings(standings, rules);
            var result = new SeasonEnd();
            var record = new SeasonRecord
            {
                season = s.seasonNumber, startedAt = s.seasonStartsAt, endedAt = endedAt
            };

            for (int i = 0; i < placings.Count; i++)
            {
                Clan clan = clanOf(placings[i].clanId);
                record.placings.Add(new SeasonPlacing
                {
                    place = i + 1,
                    clanId = placings[i].clanId,
                    tag = clan != null ? clan.tag : "",
                    name = clan != null ? clan.name : "",
                    renown = placings[i].renown
                });
            }

            if (placings.Count > 0)
            {
                string champion = placings[0].clanId;
                // The streak grows only when the same clan wins consecutive seasons. A season with
                // no placings resets both champion fields.
                s.championStreak = champion == s.championClan ? s.championStreak + 1 : 1;
                s.championClan = champion;
                result.ChampionClan = champion;
            }
            else
            {
                s.championClan = ""; s.championStreak = 0;
            }
            result.ChampionStreak = s.championStreak;
            record.championStreak = s.championStreak;

            var rewards = new List<SeasonReward>();
            for (int i = 0; i < placings.Count; i++)
            {
                string clan = placings[i].clanId;
                // The reward list is replaced wholesale below, so a clan that fails to place loses
                // its reward. An old entry therefore exists only for a clan that placed last
                // season.
                SeasonReward old = s.seasonRewards.FirstOrDefault(r => r.clanId == clan);
                int add = Math.Max(0, rules.RewardFor(i + 1));
                int cap = Math.Max(0, rules.RewardCap);
                rewards.Add(new SeasonReward
                {
                    clanId = clan,
                    percent = Math.Min(cap, (old != null ? old.percent : 0) + add),
                    lastSeason = s.seasonNumber,
                    lastPlace = i + 1,
                    streak = (old != null ? old.streak : 0) + 1
                });
            }
            s.seasonRewards = rewards;

            // Every ranked clan is recorded. placed uses only the minimum, without the top-three
            // limit, so a fourth clan with enough renown is still marked placed.
            for (int i = 0; i < standings.Count; i++)
            {
                ClanRenown r = standings[i];
                Clan clan = clanOf(r.clanId);
                record.standings.Add(new SeasonStanding
                {
                    rank = i + 1,
                    clanId = r.clanId,
                    tag = clan != null ? clan.tag : "",
                    name = clan != null ? clan.name : "",
                    renown = r.renown,
                    raidsWon = r.raidsWon,
                    raidsHeld = r.raidsHeld,
                    relicHours = r.relicHours,
                    battlesWon = r.battlesWon,
                    placed = r.renown >= Math.Max(1, rules.MinimumToPlace)
                });
            }
            // A season is archived only if someone placed, and only the newest three records are
            // kept, with the oldest removed first.
            if (record.placings.Count > 0)
            {
                s.seasonArchive.Add(record);
                while (s.seasonArchive.Count > ArchiveSeasons) s.seasonArchive.RemoveAt(0);
            }
            result.Record = record;

            // Clears all scores and stops the season. seasonNumber and seasonStartsAt are not
            // advanced here.
            s.clanRenown.Clear();
            s.seasonRunning = false;
            s.seasonEndsAt = 0;
            return result;
        }

        public static int RewardOf(ClanStore s, string clanId, RenownRules rules)
        {
            if (string.IsNullOrEmpty(clanId)) return 0;
            SeasonReward r = s.seasonRewards.FirstOrDefault(x => x.clanId == clanId);
            // Clamps the stored percent to the current RewardCap and to zero, so lowering the cap
            // reduces payouts without rewriting stored rewards. With null rules the stored value
            // is used as is.
            return r == null ? 0 : Math.Max(0, Math.Min(r.percent, rules != null ? rules.RewardCap : r.percent));
        }
    }

    /// <summary>A clan's wagered items and the items due back to it.</summary>
    public sealed class WagerAccount
    {
        public string clanId = "";
        public List<ItemStack> wager = new List<ItemStack>();
        public List<ItemStack> returns = new List<ItemStack>();
    }

    /// <summary>A single wager item transfer requested for a player.</summary>
        public sealed class WagerTransfer
        {
            public string id = "";
            public string clanId = "";
            public long playerId;
            public long sequence;
            public int row;
            public int depositStackLimit;
            public bool deposit;
            public bool completed, applied;
            public ItemStack item;
            public BattleSetupPayment setup;
        }

    /// <summary>A battle setup answer with its wagered items, read and written
    /// as JSON with bounded values.</summary>
    public sealed class BattleSetupPayment
    {
        /// <summary>
        /// Enforced only by Read; Write does not check it.
        /// </summary>
        public const int MaxItems = 6;
        public string targetClanId = "";
        public string answerBattleId = "";
        public string pickedCsv = "";
        public int roster;
        public bool accepted;
        public List<ItemStack> items = new List<ItemStack>();
        /// <summary>
        /// These key names must match the ones Read checks.
        /// </summary>
        public JNode Write()
        {
            return JNode.Object().Set("target", targetClanId).Set("answer", answerBattleId)
                .Set("picked", pickedCsv).Set("roster", roster).Set("accepted", accepted)
                .Set("items", WagerLedger.Items(items));
        }
        public static BattleSetupPayment Read(JNode node)
        {
            // All six keys must be present with the exact JSON type; anything missing or mistyped
            // throws FormatException.
            if (node == null || !node.IsObject || node.Get("target")?.IsString != true
                || node.Get("answer")?.IsString != true || node.Get("picked")?.IsString != true
                || node.Get("roster")?.IsNumber != true || node.Get("accepted")?.IsBoolean != true
                || node.Get("items")?.IsArray != true)
                throw new FormatException("Invalid battle payment");
            var value = new BattleSetupPayment
            {
                targetClanId = node.Str("target", ""), answerBattleId = node.Str("answer", ""),
                pickedCsv = node.Str("picked", ""), roster = node.Int("roster", 0),
                accepted = node.Bool("accepted", false),
                items = node.GetArray("items").Items.Select(n => WagerLedger.ReadItem(n, false)).ToList()
            };
            // The target must be non-empty and at most 128 characters, answer at most 128, picked
            // at most 256, roster from 1 to 10, and no more than MaxItems items. Write does not
            // validate, so an object written with roster 0 will fail to read back.
            if (string.IsNullOrEmpty(value.targetClanId) || value.targetClanId.Length > 128
                || value.answerBattleId.Length > 128 || value.pickedCsv.Length > 256
                || value.roster < 1 || value.roster > 10 || value.items.Count > MaxItems)
                throw new FormatException("Invalid battle payment data");
            return value;
        }
    }
}
