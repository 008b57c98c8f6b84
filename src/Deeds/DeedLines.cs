using System.Globalization;
using ClanWars.Model;

namespace ClanWars.Deeds
{
    /// <summary>The server's deed-flow notices, phrased for the local player.</summary>
    public static class DeedLines
    {
        /// <summary>Numbers are written the same way on every system.</summary>
        private static string N(long n) => n.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Personal deeds are addressed to the player, and every other list to the clan.
        /// </summary>
        public static string ReadyLine(Deed deed)
            => deed.List == DeedList.Personal
                ? "<color=#FFD37A>A step of your path is done. Turn it in to the Warlord.</color>"
                : "<color=#FFD37A>Your clan has finished a deed. Turn it in to the Warlord.</color>";

        /// <summary>Names the player who turned the deeds in, when there is one.</summary>
        public static string GoldLine(string by, long gold, long total)
            => string.IsNullOrEmpty(by)
                ? "<color=#FFD37A>Your clan earned " + N(gold) + " clan gold (" + N(total) + " in all).</color>"
                : "<color=#FFD37A>" + by + " turned in the clan's deeds: " + N(gold) + " clan gold (" + N(total) + " in all).</color>";

        public static string CoinsLine(int coins)
            => "<color=#FFD37A>Your path pays " + N(coins) + " Coins. They go into your pack as it has room.</color>";

        /// <summary>
        /// Feud deeds get a settlement line, and every other list gets the war-deed line.
        /// </summary>
        public static string PaidRenownLine(Deed deed, int renown)
            => deed.List == DeedList.Feud
                ? "<color=#FFD37A>Your clan's Blood Feud is settled: " + N(renown) + " renown.</color>"
                : "<color=#FFD37A>Your clan's war deed is done: " + N(renown) + " renown.</color>";

        public static string PaidHacksilverLine(Deed deed, long hacksilver)
            => "<color=#FFD37A>Your clan's Duellist deed is done: " + N(hacksilver) + " Hacksilver.</color>";

        /// <summary>The warning that a rival clan took one of the clan's holds.</summary>
        public static string FeudLine(string rivalTag) => "<color=#FF7A7A>[" + rivalTag + "] took one of your holds. A Blood Feud is sworn: capture a base or a camp of theirs before it lapses.</color>";

        /// <summary>Coins from a ward that went into the clan gold.</summary>
        public static string DepositLine(long coins, long total)
            => "<color=#FFD37A>" + N(coins) + " Coins from a Clan Ward went into the clan gold (" + N(total) + " in all).</color>";

        /// <summary>Coins from a ward that count once the world is saved.</summary>
        public static string DepositStagedLine(long coins)
            => "<color=#FFD37A>" + N(coins) + " Coins from a Clan Ward are on their way to the clan gold. They count once the world is saved.</color>";
    }
}
