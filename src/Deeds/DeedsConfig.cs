/*
 * Binds the deed settings to a BepInEx config file and reads them back in two layers. The Server*
 * properties clamp each local entry, or fall back to its built-in default when Bind has not run.
 * SyncString writes the synced values as "key=value" pairs joined by ';'. The short-named
 * properties read that string from the client's clan rules, parse it once into Parsed and cache it
 * by reference, and fall back to the local Server* value for any key they cannot read. The three
 * Size* knobs appear only as Server* properties and are not part of the synced string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using ClanWars.Client;
using ClanWars.Model;
using UnityEngine;

namespace ClanWars.Deeds
{
    /// <summary>
    /// The deeds' knobs.
    /// </summary>
    public static class DeedsConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> WarlordRange;

        /// <summary>
        /// ServerSize* clamps these to 1-50 base members, 0-1 of the base per extra member and a
        /// cap of 1-10 times the base.
        /// </summary>
        public static ConfigEntry<int> SizeBaseMembers;
        public static ConfigEntry<float> SizePerMember;
        public static ConfigEntry<float> SizeCap;

        /// <summary>
        /// Reward amounts, each floored at zero by its Server* property.
        /// </summary>
        public static ConfigEntry<int> GoldPathStep;
        public static ConfigEntry<int> GoldPathFinished;
        public static ConfigEntry<int> CoinsPersonalStep;
        public static ConfigEntry<int> CoinsPersonalFinished;
        public static ConfigEntry<float> RewardPerAge;

        /// <summary>
        /// Season PvP knobs. The count of deeds dealt is clamped to 0-10 and the feud length to
        /// 1-672 hours on the server side.
        /// </summary>
        public static ConfigEntry<int> SeasonPvpDeeds;
        public static ConfigEntry<int> RenownPvpDeed;
        public static ConfigEntry<int> HacksilverDuellist;
        public static ConfigEntry<int> RenownBloodFeud;
        public static ConfigEntry<int> BloodFeudHours;

        /// <summary>
        /// The exact string instance last parsed into Parsed. Value compares it by reference so
        /// that an unchanged rules string is not split again on every read.
        /// </summary>
        private static string _parsedFrom;

        public static void Bind(ConfigFile cfg)
        {
            // BepInEx keys each entry by section and key, so renaming one of these starts a new
            // entry at its default and leaves the saved value behind.
            Enabled = cfg.Bind("Deeds", "DeedsEnabled", true,
                "Master switch for clan deeds. false = no deeds are dealt, and the Warlord does not stand at the spawn.");
            WarlordRange = cfg.Bind("Deeds", "WarlordRange", 12f,
                "How close to the Warlord a player must stand to hand in, turn in, buy or sell, in metres.");
            SizeBaseMembers = cfg.Bind("Deeds", "SizeBaseMembers", 3,
                "The clan size a clan deed's amount is written for; bigger clans are asked for more.");
            SizePerMember = cfg.Bind("Deeds", "SizePerMember", 0.25f,
                "How much of the base amount each member beyond the base size adds. (0-1, 0.25 = a quarter)");
            SizeCap = cfg.Bind("Deeds", "SizeCap", 3f,
                "The most a clan deed's amount grows with size, as a multiple of the base. (1-10)");
            GoldPathStep = cfg.Bind("Deeds", "GoldPathStep", 100,
                "Clan gold an easy step of the clan path pays when turned in. A harder step pays two or three times this.");
            GoldPathFinished = cfg.Bind("Deeds", "GoldPathFinished", 400,
                "Clan gold the whole clan path pays on top when its last step is turned in.");
            CoinsPersonalStep = cfg.Bind("Deeds", "CoinsPersonalStep", 30,
                "Coins an easy step of a member's personal path pays when turned in. A harder step pays two or three times this.");
            CoinsPersonalFinished = cfg.Bind("Deeds", "CoinsPersonalFinished", 100,
                "Coins the whole personal path pays on top when its last step is turned in.");
            RewardPerAge = cfg.Bind("Deeds", "RewardPerAge", 0.25f,
                "How much more every age pays than the Meadows, as a share of the amounts above. (0-2, 0.25 = a quarter more per age)");
            SeasonPvpDeeds = cfg.Bind("Deeds", "SeasonPvpDeeds", 3,
                "PvP deeds dealt to every Warbound clan when a season starts.");
            RenownPvpDeed = cfg.Bind("Deeds", "RenownPvpDeed", 40,
                "Renown a PvP deed pays the moment it is done.");
            HacksilverDuellist = cfg.Bind("Deeds", "HacksilverDuellist", 120,
                "Hacksilver the Duellist deed pays; duels never earn renown.");
            RenownBloodFeud = cfg.Bind("Deeds", "RenownBloodFeud", 80,
                "Renown a Blood Feud pays when the rival's base or camp is captured back.");
            BloodFeudHours = cfg.Bind("Deeds", "BloodFeudHours", 72,
                "Hours a Blood Feud stays open.");
        }

        /// <summary>
        /// Only the four float entries are passed to ModConfig.NormalizeFinite; the int entries
        /// cannot hold NaN or infinity.
        /// </summary>
        internal static void NormalizeFiniteValues()
        {
            ModConfig.NormalizeFinite(WarlordRange);
            ModConfig.NormalizeFinite(SizePerMember);
            ModConfig.NormalizeFinite(SizeCap);
            ModConfig.NormalizeFinite(RewardPerAge);
        }

        /// <summary>
        /// Before Bind has run, Enabled is null and deeds count as on.
        /// </summary>
        public static bool ServerEnabled => Enabled == null || Enabled.Value;
        /// <summary>
        /// Each Server* property uses the same default as Bind when its entry is null, then clamps
        /// it. For example, a SizeCap of 15 reads as 10 and a SizePerMember of -0.3 reads as 0.
        /// </summary>
        public static int ServerSizeBaseMembers => Mathf.Clamp(SizeBaseMembers?.Value ?? 3, 1, 50);
        public static float ServerSizePerMember => Mathf.Clamp01(SizePerMember?.Value ?? 0.25f);
        public static float ServerSizeCap => Mathf.Clamp(SizeCap?.Value ?? 3f, 1f, 10f);
        public static int ServerGoldPathStep => Mathf.Max(0, GoldPathStep?.Value ?? 100);
        public static int ServerGoldPathFinished => Mathf.Max(0, GoldPathFinished?.Value ?? 400);
        public static int ServerCoinsPersonalStep => Mathf.Max(0, CoinsPersonalStep?.Value ?? 30);
        public static int ServerCoinsPersonalFinished => Mathf.Max(0, CoinsPersonalFinished?.Value ?? 100);
        public static float ServerRewardPerAge => Mathf.Clamp(RewardPerAge?.Value ?? 0.25f, 0f, 2f);
        public static int ServerSeasonPvpDeeds => Mathf.Clamp(SeasonPvpDeeds?.Value ?? 3, 0, 10);
        public static int ServerRenownPvpDeed => Mathf.Max(0, RenownPvpDeed?.Value ?? 40);
        public static int ServerHacksilverDuellist => Mathf.Max(0, HacksilverDuellist?.Value ?? 120);
        public static int ServerRenownBloodFeud => Mathf.Max(0, RenownBloodFeud?.Value ?? 80);
        /// <summary>
        /// 24 * 28 caps a feud at 672 hours, that is four weeks.
        /// </summary>
        public static int ServerBloodFeudHours => Mathf.Clamp(BloodFeudHours?.Value ?? 72, 1, 24 * 28);
        /// <summary>
        /// The Warlord range never drops below 2 metres.
        /// </summary>
        public static float ServerWarlordRange => Mathf.Max(2f, WarlordRange?.Value ?? 12f);

        /// <summary>Every knob the deeds are dealt from, as pairs, so the server's value
        /// is told the client and every dealing uses one number.</summary>
        public static string SyncString()
        {
            // With the defaults the result begins "enabled=1;range=12;goldStep=100;goldPath=400;"
            // and ends with "feudHours=72".
            StringBuilder sb = new StringBuilder();
            Append(sb, "enabled", ServerEnabled ? 1 : 0);
            Append(sb, "range", ServerWarlordRange);
            Append(sb, "goldStep", ServerGoldPathStep);
            Append(sb, "goldPath", ServerGoldPathFinished);
            Append(sb, "coinsStep", ServerCoinsPersonalStep);
            Append(sb, "coinsPath", ServerCoinsPersonalFinished);
            Append(sb, "perAge", ServerRewardPerAge);
            Append(sb, "pvp", ServerSeasonPvpDeeds);
            Append(sb, "renownPvp", ServerRenownPvpDeed);
            Append(sb, "duellist", ServerHacksilverDuellist);
            Append(sb, "renownFeud", ServerRenownBloodFeud);
            Append(sb, "feudHours", ServerBloodFeudHours);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, string key, double value)
        {
            // A separator goes before every pair except the first, so the string has no leading or
            // trailing ';'.
            if (sb.Length > 0) sb.Append(';');
            // The "R" format with the invariant culture writes 0.25 as "0.25", always with a dot,
            // so it parses back to the same double on any client locale. Ints arrive as doubles
            // and print without decimals, so 100 becomes "100".
            sb.Append(key).Append('=').Append(value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static double Value(string key, double fallback)
        {
            ClanClient c = ClanClient.Instance;
            // The server's string is used only when a client instance exists, has its clan table
            // and holds valid rules. Otherwise every key returns its fallback.
            string s = c != null && c.HasClanTable && c.Rules.valid ? c.Rules.deeds : null;
            if (!string.IsNullOrEmpty(s))
            {
                // A new string instance with the same content as the cached one is adopted as the
                // cached reference, so equal text is not parsed again.
                if (!ReferenceEquals(s, _parsedFrom) && s == _parsedFrom) { _parsedFrom = s; }
                // Parsing runs only when the rules string is a different instance with different
                // content from the last one parsed.
                if (!ReferenceEquals(s, _parsedFrom))
                {
                    // Clearing first means a key missing from the new string falls back to its
                    // local value rather than keeping an old synced one.
                    Parsed.Clear();
                    foreach (string pair in s.Split(';'))
                    {
                        // A pair with no '=', or with '=' first (an empty key), is skipped. So is
                        // a value that does not parse or is NaN or infinite. A later duplicate key
                        // overwrites an earlier one.
                        int eq = pair.IndexOf('=');
                        if (eq > 0 && double.TryParse(pair.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                                && !double.IsNaN(v) && !double.IsInfinity(v))
                            Parsed[pair.Substring(0, eq)] = v;
                    }
                    // The string is recorded even when no pair parsed, so a malformed string is
                    // not split again on the next read.
                    _parsedFrom = s;
                }
                // A key the server did not send, or sent unreadable, returns the caller's
                // fallback.
                if (Parsed.TryGetValue(key, out double value)) return value;
            }
            return fallback;
        }

        /// <summary>
        /// Rounds to the nearest whole number and floors at zero, so a received "40.6" gives 41 and
        /// "-5" gives 0. The fallback passes through the same rounding.
        /// </summary>
        private static int Whole(string key, int fallback)
            => Mathf.Max(0, Mathf.RoundToInt((float)Value(key, fallback)));

        /// <summary>
        /// Holds the last parsed pairs by key. It is shared by every property and rebuilt only when
        /// _parsedFrom changes.
        /// </summary>
        private static readonly Dictionary<string, double> Parsed = new Dictionary<string, double>();

        // The values the server sent where the client has them, the local ones otherwise.
        public static bool On => Value("enabled", ServerEnabled ? 1 : 0) >= 0.5;
        /// <summary>
        /// Range reapplies the 2-metre floor and PerAge the 0-2 clamp to the received values, as On
        /// reads the 1/0 flag against 0.5.
        /// </summary>
        public static float Range => Mathf.Max(2f, (float)Value("range", ServerWarlordRange));
        public static int GoldStep => Whole("goldStep", ServerGoldPathStep);
        public static int GoldPath => Whole("goldPath", ServerGoldPathFinished);
        public static int CoinsStep => Whole("coinsStep", ServerCoinsPersonalStep);
        public static int CoinsPath => Whole("coinsPath", ServerCoinsPersonalFinished);
        public static float PerAge => Mathf.Clamp((float)Value("perAge", ServerRewardPerAge), 0f, 2f);
        /// <summary>
        /// Whole floors only at zero. The upper bounds of ServerSeasonPvpDeeds and
        /// ServerBloodFeudHours are not reapplied to the values received.
        /// </summary>
        public static int Pvp => Whole("pvp", ServerSeasonPvpDeeds);
        public static int RenownPvp => Whole("renownPvp", ServerRenownPvpDeed);
        public static int Duellist => Whole("duellist", ServerHacksilverDuellist);
        public static int RenownFeud => Whole("renownFeud", ServerRenownBloodFeud);
        public static int FeudHours => Whole("feudHours", ServerBloodFeudHours);
    }
}
