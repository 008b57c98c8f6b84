using System.Collections.Generic;

namespace ClanWars.Util
{
    // The features switched off in this session.
    public static class WorldHealth
    {
        // Off until Forget is called.
        private static readonly List<string> _off = new List<string>();

        /// <summary>
        /// Null, empty and repeated names are ignored, so each feature is listed once, in the order
        /// it was first switched off.
        /// </summary>
        public static void Off(string feature)
        {
            if (string.IsNullOrEmpty(feature) || _off.Contains(feature)) return;
            _off.Add(feature);
        }
        public static bool Any => _off.Count > 0;
        public static string Features() => string.Join(", ", _off.ToArray());
        public static void Forget() => _off.Clear();
    }
}
