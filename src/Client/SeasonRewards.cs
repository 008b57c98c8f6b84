using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>
    /// A season's finishing places turned into damage: more dealt to creatures, and less
    /// taken from them.
    /// </summary>
    public static class SeasonRewards
    {
        /// <summary>
        /// The lines describing a player's season reward, or an empty string when there is none.
        /// </summary>
        public static string ActiveEffectsBlock(Player player)
        {
            int pct = Mathf.RoundToInt(ShareOf(player) * 100f);
            // Rounded to whole percent, so a share under 0.5% shows no block at all.
            if (pct <= 0) return "";
            string value = pct.ToString(CultureInfo.InvariantCulture);
            var block = new StringBuilder();
            block.Append("<color=orange>").Append(Heading(ClanClient.Instance.RewardEntryOf(Compat.GetPlayerId(player)))).Append("</color>\n");
            block.Append(LocalizationRuntime.Render("+" + value + "% damage to creatures")).Append('\n');
            block.Append(LocalizationRuntime.Render("-" + value + "% damage from creatures")).Append('\n');
            return block.ToString();
        }

        static string Heading(SyncReward reward)
        {
            var values = new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
            values["season"] = (reward != null ? reward.season : 0).ToString(CultureInfo.InvariantCulture);
            switch (reward != null ? reward.place : 0)
            {
                case 1: return LocalizationRuntime.FormatText("ui.seasonrewards.champions", "Season {season} champions", values);
                case 2: return LocalizationRuntime.FormatText("ui.seasonrewards.runners_up", "Season {season} runners-up", values);
                case 3: return LocalizationRuntime.FormatText("ui.seasonrewards.third_place", "Season {season} third place", values);
                // Any place other than 1 to 3, or no synced entry, gets the plain heading.
                default: return LocalizationRuntime.FormatText("ui.seasonrewards.season_reward", "Season reward", null);
            }
        }

        /// <summary>
        /// True for a creature: not a player, not tamed, and not summoned by a structure.
        /// </summary>
        public static bool IsCreature(Character c)
        {
            return c != null && !(c is Player) && !c.IsTamed() && !Patches.StructureSummons.IsSummon(c);
        }

        /// <summary>The player's share, 0-1, read from the synced reward.</summary>
        public static float ShareOf(Player p)
        {
            if (p == null) return 0f;
            // The synced value is a percent; it is clamped to 0-1, so 150 gives 1 and a negative
            // gives 0.
            return Mathf.Clamp01(ClanClient.Instance.RewardOf(Compat.GetPlayerId(p)) / 100f);
        }

        /// <summary>
        /// The damage multiplier for a blow landing on <paramref name="victim"/> from
        /// <paramref name="attacker"/>: up against a creature, down against a player.
        ///
        /// Returns 1 when neither end is eligible.
        /// </summary>
        public static float Multiplier(Character victim, Character attacker)
        {
            // Only a player's own share is used: up when a player hits a creature, down when a
            // creature hits a player.
            if (attacker is Player && IsCreature(victim))
                return 1f + ShareOf((Player)attacker);

            if (victim is Player && IsCreature(attacker))
                return Mathf.Max(0f, 1f - ShareOf((Player)victim));

            return 1f;
        }
    }
}
