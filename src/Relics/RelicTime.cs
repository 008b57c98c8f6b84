namespace ClanWars.Relics
{
    // Durations in seconds, as text.
    public static class RelicTime
    {
        // hh:mm:ss; a negative duration reads as zero.
        public static string Clock(long seconds)
        {
            // Clamping first keeps every field non-negative; -5 prints "00:00:00" rather than
            // "-0:00:-5".
            if (seconds < 0) seconds = 0;
            // Hours are not wrapped at 24, so 90061 seconds reads "25:01:01".
            return (seconds / 3600).ToString("00") + ":" + (seconds / 60 % 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }

        // The short form: "45s", "2h", "1h 30m", "12m".
        public static string Hours(long seconds)
        {
            // Below a minute only seconds are shown; a negative value reads "0s".
            if (seconds < 60) return (seconds < 0 ? 0 : seconds).ToString() + "s";
            // Whole hours drop the minutes: 7200 gives "2h", not "2h 0m".
            if (seconds % 3600 == 0) return (seconds / 3600).ToString() + "h";
            // Leftover seconds are dropped: 5430 gives "1h 30m".
            if (seconds >= 3600) return (seconds / 3600).ToString() + "h " + (seconds / 60 % 60).ToString() + "m";
            return (seconds / 60).ToString() + "m";
        }
    }
}
