/*
 * Keeps per-player moshpit fight records inside a ClanStore, turns settled fights into qualifying
 * wins and milestone rewards under the server's rules, and defines the durable container
 * transaction and return records with their validation. HonoursBook.Record updates both fighters,
 * ages the winner's recent wins, and decides qualification from a per-opponent cap inside a time
 * window. It then hands the winner to Earn, which grants every milestone in Climb order whose
 * threshold is reached. HonourRules travels as semicolon-separated key=value text, and Decode
 * rebuilds its ladder from the MoshpitMilestones.Steps defaults. InventoryTransaction and
 * InventoryReturn reject malformed records by checking ids, purposes and base64 inventory images.
 */
using ClanWars.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ClanWars.Model
{
    /// <summary>
    /// The board, the rules, and a player's climb.  Records and rewards are
    /// per player; the name refreshes whenever one is supplied.
    /// </summary>
    public static class HonoursBook
    {
        /// <summary>
        /// Linear scan returning the first record with this id. Id 0 is never looked up and always
        /// yields null.
        /// </summary>
        public static MoshpitRecord Find(ClanStore s, long playerId)
        {
            if (playerId == 0)
                return null;
            return s.moshpitRecords.FirstOrDefault(r => r.playerId == playerId);
        }

        /// <summary>
        /// Returns the existing record or appends a new one to the store. The name is only
        /// overwritten by a non-empty value, so calls without a name keep the last known one.
        /// </summary>
        public static MoshpitRecord Of(ClanStore s, long playerId, string name)
        {
            var record = Find(s, playerId);
            if (record == null)
            {
                record = new MoshpitRecord { playerId = playerId };
                s.moshpitRecords.Add(record);
            }
            if (!string.IsNullOrEmpty(name))
                record.name = name;
            return record;
        }

        /// <summary>
        /// Result of one Record call. When Qualifying is false, Earned stays empty.
        /// </summary>
        public sealed class Outcome
        {
            public HonourRules Rules;
            public MoshpitRecord Winner;
            public MoshpitRecord Loser;
            public bool Qualifying;
            public readonly List<Milestone> Earned = new List<Milestone>();
        }

        /// <summary>Records one settled fight.</summary>
        public static Outcome Record(ClanStore s, HonourRules rules, long winner,
            string winnerName, long loser, string loserName, long now)
        {
            // Both records are resolved, and created if needed, before any counter changes.
            var w = Of(s, winner, winnerName);
            var l = Of(s, loser, loserName);
            var outcome = new Outcome { Rules = rules, Winner = w, Loser = l };

            // Career counters, streaks and the beaten list change on every settled fight,
            // qualifying or not. The beaten list holds each opponent once, and the loser's streak
            // resets to zero.
            w.careerWins++;
            w.battles++;
            w.streak++;
            if (w.streak > w.bestStreak)
                w.bestStreak = w.streak;
            if (!w.beaten.Contains(loser))
                w.beaten.Add(loser);
            l.losses++;
            l.battles++;
            l.streak = 0;

            // Age the recent wins out before judging qualification.  Unless the
            // clock is behind, wins dated more than five minutes ahead are
            // dropped as well.
            bool behind = RenownBook.ClockBehind(s, now);
            // Removes wins that have left the window. With WindowSeconds 86400 and now 100000, a
            // win at 10000 is dropped because 90000 >= 86400. A win at 100400 is also dropped,
            // being 400 > 300 seconds ahead, unless the store's clock is judged behind.
            w.recent.RemoveAll(q => now - q.at >= rules.WindowSeconds
                || (!behind && q.at - now > 300));
            // A PerOpponent of zero or less disables the cap. With PerOpponent 3 and three
            // surviving wins over this loser, the count of 3 is not < 3, so the fight does not
            // qualify and nothing is earned.
            outcome.Qualifying = rules.PerOpponent <= 0
                || w.recent.Count(q => q.opponentId == loser) < rules.PerOpponent;
            if (!outcome.Qualifying)
                return outcome;

            w.qualifyingWins++;
            // Recent wins are only tracked while the cap is active, so with the cap off the list
            // never grows.
            if (rules.PerOpponent > 0)
                w.recent.Add(new QualifyingWin { opponentId = loser, at = now });

            outcome.Earned.AddRange(Earn(w, rules));
            return outcome;
        }

        /// <summary>
        /// Walks Climb in ascending Wins order and grants every milestone whose threshold is at or
        /// below qualifyingWins and whose key is not yet held. A single call can grant several
        /// milestones: with the defaults, 25 qualifying wins and none held yield both pit_fighter
        /// and pit_veteran. Keys are added to the record, so repeat calls grant nothing twice.
        /// </summary>
        public static List<Milestone> Earn(MoshpitRecord r, HonourRules rules)
        {
            var earned = new List<Milestone>();
            foreach (var m in rules.Climb)
            {
                if (m.Wins > r.qualifyingWins || r.milestones.Contains(m.Key))
                    continue;
                r.milestones.Add(m.Key);
                earned.Add(m);
            }
            return earned;
        }

        /// <summary>
        /// Returns the first milestone in Climb order the record does not hold. A null record gets
        /// the lowest milestone, and the result is null once all are held or the ladder is empty.
        /// </summary>
        public static Milestone Next(MoshpitRecord r, HonourRules rules)
        {
            return rules.Climb.FirstOrDefault(m => r == null || !r.milestones.Contains(m.Key));
        }

        /// <summary>
        /// Last held milestone in Climb order, which is the held one with the highest Wins. Null
        /// for a null record or when none is held.
        /// </summary>
        public static Milestone Highest(MoshpitRecord r, HonourRules rules)
        {
            if (r == null)
                return null;
            return rules.Climb.LastOrDefault(m => r.milestones.Contains(m.Key));
        }

        /// <summary>Strongest record first.</summary>
        public static List<MoshpitRecord> Leaderboard(ClanStore s, int max)
        {
            // Only players who have fought appear. Ties are broken by more qualifying wins, then
            // more career wins, then fewer losses, then name ignoring case, then player id, so the
            // order is deterministic.
            var ordered = s.moshpitRecords.Where(r => r.battles > 0)
                .OrderByDescending(r => r.qualifyingWins)
                .ThenByDescending(r => r.careerWins)
                .ThenBy(r => r.losses)
                .ThenBy(r => r.name ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.playerId);
            // A max of zero or less returns the whole board.
            return max > 0 ? ordered.Take(max).ToList() : ordered.ToList();
        }
    }

    /// <summary>The durable container transaction.  `preimage` and `postimage` are
    /// serialized container inventories before and after the effect;
    /// `payload` and `remainder` are the goods moved and returned.</summary>
    [Serializable]
    public sealed class InventoryTransaction
    {
        public string id = "", operation = "", purpose = "";
        public string clanId = "", parentId = "", containerIdentity = "";
        public int containerPrefab;
        /// <summary>
        /// May be null, in which case Valid skips it. When set, it may also decode to an empty
        /// inventory.
        /// </summary>
        public string preimage;
        /// <summary>
        /// Must decode to a non-empty inventory image for Valid to pass.
        /// </summary>
        public string postimage = "";
        public List<ItemStack> payload = new List<ItemStack>();
        public List<ItemStack> remainder = new List<ItemStack>();
        public long createdAt;
        public InventoryTransactionState state;

        /// <summary>
        /// Both id and containerIdentity must be 32-digit GUIDs without separators, and state must
        /// be a defined enum value. Any purpose outside the seven listed below fails.
        /// </summary>
        public bool Valid()
        {
            Guid g;
            if (!Guid.TryParseExact(id, "N", out g) || !Guid.TryParseExact(containerIdentity, "N", out g)
                || string.IsNullOrEmpty(operation) || string.IsNullOrEmpty(clanId)
                || string.IsNullOrEmpty(parentId) || containerPrefab == 0 || createdAt <= 0
                || !Enum.IsDefined(typeof(InventoryTransactionState), state))
                return false;
            switch (purpose)
            {
                case "trade-proposer": case "trade-accepter": case "battle-challenge":
                case "battle-answer": case "return-credit": case "winnings-credit":
                case "gold-deposit":
                    try
                    {
                        if (preimage != null && !ValidImage(preimage, true))
                            return false;
                        if (!ValidImage(postimage, false))
                            return false;
                        // Payload must hold at least one valid stack, while remainder may be empty
                        // but must itself be valid.
                        return ValidItems(payload) && payload.Count > 0 && ValidItems(remainder);
                    }
                    catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// A null list fails and an empty list passes. Each stack needs a positive amount and a
        /// prefab name. Any itemData it carries must be an image of exactly one item of that same
        /// prefab with a stack of 1.
        /// </summary>
        internal static bool ValidItems(List<ItemStack> items)
        {
            if (items == null)
                return false;
            try
            {
                foreach (var i in items)
                    if (i == null || i.amount <= 0 || string.IsNullOrEmpty(i.prefab)
                        || (i.itemData != null && !ValidImage(i.itemData, false, i.prefab)))
                        return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes base64 into a ZPackage and reads a version, a ushort item count, and that many
        /// items. Bad base64, truncated data or any load exception returns false through the catch.
        /// </summary>
        internal static bool ValidImage(string encoded, bool allowEmpty,
            string singlePrefab = null)
        {
            try
            {
                if (encoded == null)
                    return false;
                var bytes = Convert.FromBase64String(encoded);
                // Zero bytes means an empty inventory, accepted only when the caller allows it.
                if (bytes.Length == 0)
                    return allowEmpty;

                var package = new ZPackage(bytes);
                int version = package.ReadInt();
                // Versions below 108 or above the newest item version the code knows are rejected.
                if (version < 108 || version > Items.NewestItemVersion)
                    return false;
                int count = package.ReadUShort();
                if (singlePrefab != null && count != 1)
                    return false;
                // No two items may share a grid position.
                var cells = new HashSet<Vector2i>();
                for (int i = 0; i < count; i++)
                {
                    var stack = ItemDrop.ItemData.Load(package, (Version.Item)version);
                    if (stack.Item1 == 0 || stack.Item2.m_stack <= 0 || stack.Item2.m_quality <= 0
                        || !cells.Add(stack.Item2.m_gridPos))
                        return false;
                    // With a single prefab, the item hash must equal the stable hash code of that
                    // prefab name.
                    if (singlePrefab != null && (stack.Item1 !=
                        StringExtensionMethods.GetStableHashCode(singlePrefab)
                        || stack.Item2.m_stack != 1))
                        return false;
                }
                // Every byte must be consumed, so trailing data makes the image invalid.
                return package.GetPos() == package.Size();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Durable evidence for goods stranded outside an arena, owed
    /// back to a clan.</summary>
    [Serializable]
    public sealed class InventoryReturn
    {
        /// <summary>
        /// Id and containerIdentity use the same GUID format as InventoryTransaction.
        /// </summary>
        public string id = "", clanId = "", containerIdentity = "";
        public int containerPrefab;
        public int row = -1;
        public List<ItemStack> goods = new List<ItemStack>();

        public bool Valid()
        {
            Guid g;
            // Row must lie in -1 through 255, and goods must be valid and non-empty.
            return Guid.TryParseExact(id, "N", out g) && !string.IsNullOrEmpty(clanId)
                && Guid.TryParseExact(containerIdentity, "N", out g)
                && containerPrefab != 0 && row >= -1 && row <= 255
                && InventoryTransaction.ValidItems(goods) && goods.Count > 0;
        }
    }

    /// <summary>What a milestone grants its holder.</summary>
    public sealed class HonourReward
    {
        public HonourBuff Buff;
        /// <summary>
        /// The fraction 0.05 is shown as 5% by MoshpitMilestones.Line. CarryWeight amounts are
        /// shown as raw units.
        /// </summary>
        public float Amount;     // fraction, or carry weight

        /// <summary>
        /// Relies on enum order: every buff at or below MoveSpeed counts as combat.
        /// </summary>
        public bool Combat { get { return MoshpitMilestones.IsCombat(Buff); } }
    }

    public sealed class Milestone
    {
        public string Key, Name;
        public int Wins;
        public HonourReward Combat;
        public readonly List<HonourReward> Economy = new List<HonourReward>();

        /// <summary>
        /// Yields the combat reward first, then economy rewards in list order. Encode writes
        /// amounts and Decode reads them back positionally in this order.
        /// </summary>
        public IEnumerable<HonourReward> Rewards
        {
            get
            {
                if (Combat != null)
                    yield return Combat;
                foreach (var r in Economy)
                    yield return r;
            }
        }
    }

    /// <summary>The server's rules, carried as text by Encode and Decode.</summary>
    public sealed class HonourRules
    {
        public bool Enabled;
        /// <summary>
        /// Defaults used when Decode finds no valid value: three qualifying wins per opponent
        /// within an 86400-second window.
        /// </summary>
        public int PerOpponent = 3;
        public long WindowSeconds = 86400;
        public int BoardSize;
        public readonly List<Milestone> Ladder = new List<Milestone>();

        /// <summary>
        /// Sorted by threshold, with ties broken by position in MoshpitMilestones.Steps. Keys
        /// missing from Steps sort after all known ones at equal Wins.
        /// </summary>
        public IEnumerable<Milestone> Climb
        {
            get { return Ladder.OrderBy(m => m.Wins).ThenBy(m => MoshpitMilestones.Order(m.Key)); }
        }

        public Milestone ByKey(string key)
        {
            return Ladder.FirstOrDefault(m => m.Key == key);
        }

        /// <summary>
        /// Writes Ladder in list order, not Climb order. With the defaults, one entry reads
        /// "pit_fighter=10:0.03:0.05". The "R" format keeps float amounts round-trippable.
        /// </summary>
        public string Encode()
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("on=").Append(Enabled ? "1" : "0")
              .Append(";per=").Append(PerOpponent.ToString(inv))
              .Append(";window=").Append(WindowSeconds.ToString(inv))
              .Append(";board=").Append(BoardSize.ToString(inv));
            foreach (var m in Ladder)
            {
                sb.Append(';').Append(m.Key).Append('=').Append(m.Wins.ToString(inv));
                foreach (var r in m.Rewards)
                    sb.Append(':').Append(r.Amount.ToString("R", inv));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty text returns a disabled rule set with an empty Ladder. Otherwise the ladder always
        /// holds every default Step in Steps order. Text values override a step's Wins and reward
        /// amounts, while unknown keys and ladder keys not in Steps are ignored.
        /// </summary>
        public static HonourRules Decode(string text)
        {
            var rules = new HonourRules();
            if (string.IsNullOrEmpty(text))
                return rules;
            var inv = CultureInfo.InvariantCulture;
            var kv = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in text.Split(';'))
            {
                // Parts without '=' or with an empty key are skipped, and a repeated key keeps its
                // last value.
                int eq = part.IndexOf('=');
                if (eq > 0)
                    kv[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            string on;
            // Only the exact value "1" enables the rules.
            rules.Enabled = kv.TryGetValue("on", out on) && on == "1";
            int n;
            string per, window, board;
            // Unparseable numbers leave the defaults in place. A negative per is accepted and
            // disables the cap in Record.
            if (kv.TryGetValue("per", out per) && int.TryParse(per, NumberStyles.Integer, inv, out n))
                rules.PerOpponent = n;
            long w2;
            if (kv.TryGetValue("window", out window) && long.TryParse(window, NumberStyles.Integer, inv, out w2))
                rules.WindowSeconds = w2;
            if (kv.TryGetValue("board", out board) && int.TryParse(board, NumberStyles.Integer, inv, out n))
                rules.BoardSize = n;
            foreach (var step in MoshpitMilestones.Steps)
            {
                var m = step.Build();
                string raw;
                if (kv.TryGetValue(step.Key, out raw))
                {
                    // The first field is Wins, and the rest are reward amounts matched by position
                    // to Rewards. Missing or non-finite amounts keep the default, and extra fields
                    // are ignored.
                    var bits = raw.Split(':');
                    if (bits.Length > 0 && int.TryParse(bits[0], NumberStyles.Integer, inv, out n))
                        m.Wins = n;
                    int j = 1;
                    foreach (var r in m.Rewards)
                    {
                        float a;
                        if (j < bits.Length && float.TryParse(bits[j], NumberStyles.Float, inv, out a)
                            && !float.IsNaN(a) && !float.IsInfinity(a))
                            r.Amount = a;
                        j++;
                    }
                }
                rules.Ladder.Add(m);
            }
            return rules;
        }
    }

    /// <summary>
    /// The eight milestones on the Honours Board.  Each pairs one combat
    /// reward with one or more economic rewards; the numbers here are defaults.
    /// </summary>
    public static class MoshpitMilestones
    {
        /// <summary>
        /// Immutable template. Build creates a fresh Milestone each time, so Decode can change Wins
        /// and amounts without touching Steps.
        /// </summary>
        public sealed class Step
        {
            public string Key, Name, ConfigName;
            public int Wins;
            public HonourBuff Combat;
            public float CombatAmount;
            public (HonourBuff Buff, float Amount)[] Economy;

            public Milestone Build()
            {
                var m = new Milestone { Key = Key, Name = Name, Wins = Wins,
                    Combat = new HonourReward { Buff = Combat, Amount = CombatAmount } };
                foreach (var e in Economy)
                    m.Economy.Add(new HonourReward { Buff = e.Buff, Amount = e.Amount });
                return m;
            }
        }

        /// <summary>
        /// Array order sets the tie-break in Order, the ladder order produced by Decode, and the
        /// order of Encode's output after a decode.
        /// </summary>
        public static readonly Step[] Steps =
        {
            new Step { Key = "pit_fighter", Name = "Pit Fighter", ConfigName = "PitFighter",
                Wins = 10, Combat = HonourBuff.StaminaRegen, CombatAmount = 0.03f,
                Economy = new[] { (HonourBuff.WoodYield, 0.05f) } },
            new Step { Key = "pit_veteran", Name = "Pit Veteran", ConfigName = "PitVeteran",
                Wins = 25, Combat = HonourBuff.MaxStamina, CombatAmount = 0.03f,
                Economy = new[] { (HonourBuff.StoneYield, 0.05f) } },
            new Step { Key = "pit_champion", Name = "Pit Champion", ConfigName = "PitChampion",
                Wins = 50, Combat = HonourBuff.MaxHealth, CombatAmount = 0.03f,
                Economy = new[] { (HonourBuff.TraderSell, 0.05f) } },
            new Step { Key = "warlord", Name = "Warlord", ConfigName = "Warlord",
                Wins = 100, Combat = HonourBuff.MeleeDamage, CombatAmount = 0.03f,
                Economy = new[] { (HonourBuff.OreYield, 0.05f) } },
            new Step { Key = "arena_master", Name = "Arena Master", ConfigName = "ArenaMaster",
                Wins = 200, Combat = HonourBuff.Armour, CombatAmount = 0.03f,
                Economy = new[] { (HonourBuff.FarmingYield, 0.05f) } },
            new Step { Key = "conqueror", Name = "Conqueror", ConfigName = "Conqueror",
                Wins = 300, Combat = HonourBuff.AttackStamina, CombatAmount = 0.05f,
                Economy = new[] { (HonourBuff.GatheringYield, 0.05f) } },
            new Step { Key = "legend_of_the_pit", Name = "Legend of the Pit", ConfigName = "LegendOfThePit",
                Wins = 500, Combat = HonourBuff.PlayerDamage, CombatAmount = 0.05f,
                Economy = new[] { (HonourBuff.CarryWeight, 100f), (HonourBuff.TraderSell, 0.10f) } },
            new Step { Key = "the_immortal", Name = "The Immortal", ConfigName = "TheImmortal",
                Wins = 1000, Combat = HonourBuff.MoveSpeed, CombatAmount = 0.05f,
                Economy = new[] { (HonourBuff.GatheringYield, 0.15f), (HonourBuff.TraderSell, 0.15f) } },
        };

        /// <summary>
        /// Index of the step with this key, or Steps.Length for unknown keys, which therefore sort
        /// last.
        /// </summary>
        public static int Order(string key)
        {
            for (int i = 0; i < Steps.Length; i++)
                if (Steps[i].Key == key)
                    return i;
            return Steps.Length;
        }

        public static bool IsCombat(HonourBuff buff)
        {
            return buff <= HonourBuff.MoveSpeed;
        }

        /// <summary>
        /// At most one decimal place, with a trailing .0 dropped. For example, 12.5 gives "12.5"
        /// and 3 gives "3".
        /// </summary>
        public static string Amount(float value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The player-facing description of one reward.</summary>
        public static string Line(HonourBuff buff, float amount)
        {
            // CarryWeight is shown as raw units, so 100 becomes "+100 carry weight". Every other
            // buff is a fraction scaled to percent, so 0.05 becomes "+5% ...".
            var v = Amount(buff == HonourBuff.CarryWeight ? amount : amount * 100);
            switch (buff)
            {
                case HonourBuff.StaminaRegen: return "+" + v + "% stamina regeneration";
                case HonourBuff.MaxStamina: return "+" + v + "% maximum stamina";
                case HonourBuff.MaxHealth: return "+" + v + "% maximum health";
                case HonourBuff.MeleeDamage: return "+" + v + "% melee damage";
                case HonourBuff.Armour: return "+" + v + "% armour";
                case HonourBuff.AttackStamina: return "-" + v + "% attack stamina use";
                case HonourBuff.PlayerDamage: return "+" + v + "% damage against players";
                case HonourBuff.MoveSpeed: return "+" + v + "% movement speed";
                case HonourBuff.WoodYield: return "+" + v + "% wood yield";
                case HonourBuff.StoneYield: return "+" + v + "% stone yield";
                case HonourBuff.OreYield: return "+" + v + "% ore yield";
                case HonourBuff.FarmingYield: return "+" + v + "% farming yield";
                case HonourBuff.GatheringYield: return "+" + v + "% yield from all gathering";
                case HonourBuff.TraderSell: return "+" + v + "% trader sell value";
                case HonourBuff.CarryWeight: return "+" + v + " carry weight";
            }
            // Buffs not listed produce an empty string.
            return "";
        }

        /// <summary>The configuration key suffix for a buff.</summary>
        public static string ConfigSuffix(HonourBuff buff)
        {
            switch (buff)
            {
                case HonourBuff.StaminaRegen: return "StaminaRegen";
                case HonourBuff.MaxStamina: return "MaxStamina";
                case HonourBuff.MaxHealth: return "MaxHealth";
                case HonourBuff.MeleeDamage: return "MeleeDamage";
                case HonourBuff.Armour: return "Armour";
                case HonourBuff.AttackStamina: return "AttackStaminaReduction";
                case HonourBuff.PlayerDamage: return "PlayerDamage";
                case HonourBuff.MoveSpeed: return "MovementSpeed";
                case HonourBuff.WoodYield: return "WoodYield";
                case HonourBuff.StoneYield: return "StoneYield";
                case HonourBuff.OreYield: return "OreYield";
                case HonourBuff.FarmingYield: return "FarmingYield";
                case HonourBuff.GatheringYield: return "GatheringYield";
                case HonourBuff.TraderSell: return "TraderSell";
                case HonourBuff.CarryWeight: return "CarryWeight";
                // Buffs not listed fall back to their enum name.
                default: return buff.ToString();
            }
        }

        public static string ConfigDescription(string milestone, HonourBuff buff)
        {
            switch (buff)
            {
                case HonourBuff.StaminaRegen: return milestone + ": extra stamina regeneration. Off during the player's own moshpit battles.";
                case HonourBuff.MaxStamina: return milestone + ": extra maximum stamina. Off during the player's own moshpit battles.";
                case HonourBuff.MaxHealth: return milestone + ": extra maximum health. Off during the player's own moshpit battles.";
                case HonourBuff.MeleeDamage: return milestone + ": extra damage with melee weapons. Off during the player's own moshpit battles.";
                case HonourBuff.Armour: return milestone + ": extra armour. Off during the player's own moshpit battles.";
                case HonourBuff.AttackStamina: return milestone + ": less stamina used by attacks. Off during the player's own moshpit battles.";
                case HonourBuff.PlayerDamage: return milestone + ": extra damage against players. Off during the player's own moshpit battles.";
                case HonourBuff.MoveSpeed: return milestone + ": extra movement speed. Off during the player's own moshpit battles.";
                case HonourBuff.WoodYield: return milestone + ": extra wood from trees, logs and stumps.";
                case HonourBuff.StoneYield: return milestone + ": extra stone, black marble, grausten and obsidian from rocks.";
                case HonourBuff.OreYield: return milestone + ": extra copper, tin, scrap, silver and flametal from deposits.";
                case HonourBuff.FarmingYield: return milestone + ": extra harvest from planted crops.";
                case HonourBuff.GatheringYield: return milestone + ": extra yield from all gathering - wood, stone, ore, planted crops and wild pickables.";
                case HonourBuff.TraderSell: return milestone + ": extra coins when selling to a trader.";
                case HonourBuff.CarryWeight: return milestone + ": extra carry weight.";
                default: return milestone + ".";
            }
        }
    }
}
