using System;
using System.Collections.Generic;

namespace ClanWars.Model
{
    // A clan's age counts the bosses it has beaten, from zero up to the length of the boss list.
    public static class ClanAges
    {
        public static readonly string[] Lands =
        {
            "Meadows", "Black Forest", "Swamp", "Mountains",
            "Plains", "Mistlands", "Ashlands", "Deep North"
        };

        /// <summary>
        /// The top age is the boss count, not the land count.
        /// </summary>
        public static int Last => BossDef.All.Length;

        public static int Clamp(int age) => age < 0 ? 0 : age > Last ? Last : age;

        // The land a clan of this age has reached. Ages past the end of the list fall on the last land.
        public static string Land(int age)
        {
            age = Clamp(age);
            // With more bosses than lands, the extra ages stay on Deep North.
            return age < Lands.Length ? Lands[age] : Lands[Lands.Length - 1];
        }

        public static string ReachedLine(int age)
        {
            switch (Land(age))
            {
                case "Black Forest": return "Your clan has reached the Black Forest age.";
                case "Swamp":        return "Your clan has reached the Swamp age.";
                case "Mountains":    return "Your clan has reached the Mountains age.";
                case "Plains":       return "Your clan has reached the Plains age.";
                case "Mistlands":    return "Your clan has reached the Mistlands age.";
                case "Ashlands":     return "Your clan has reached the Ashlands age.";
                case "Deep North":
                    // Only a clan with every boss beaten gets this line. A lower age can also land
                    // here when the boss list is longer than Lands.
                    return age >= Last ? "Your clan has beaten every boss. The Deep North is yours."
                                       : "Your clan has reached the Deep North age.";
                // Meadows, age zero, falls through to here.
                default:             return "Your clan has reached the Meadows age.";
            }
        }

        // The boss to beat next. Null once there is none left.
        public static BossDef NextBoss(int age)
        {
            age = Clamp(age);
            // Clamp keeps negative ages at the first boss; at Last there is no next boss.
            return age < BossDef.All.Length ? BossDef.All[age] : null;
        }

        // The highest age a clan's kills put it in. Only bosses in the boss list count.
        public static int FromBosses(List<string> bossesKilled)
        {
            int age = 0;
            if (bossesKilled == null) return age;
            for (int i = 0; i < BossDef.All.Length; i++)
            {
                // Order of kills does not matter and gaps are skipped: a clan with only the third
                // boss killed still gets age 3. Duplicate or unknown keys change nothing.
                if (bossesKilled.Contains(BossDef.All[i].Key) && i + 1 > age) age = i + 1;
            }
            return age;
        }
    }
}
