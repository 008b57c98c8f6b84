using System.Linq;
using ClanWars.Client;
using ClanWars.Model;

namespace ClanWars.Deeds
{
    /// <summary>Which deed the minimap shows an arrow for, kept with the character rather than with the game.</summary>
    /// <remarks>
    /// The choice is stored in the player's custom data, so it travels with the character.
    /// </remarks>
    public static class DeedFollow
    {
        private const string Key = "ClanWars_FollowedDeed";

        /// <summary>The id of the deed being followed, or "" for none.</summary>
        public static string FollowedId
        {
            // With no local player or no custom data, the getter gives "", meaning nothing is
            // followed.
            get => Player.m_localPlayer?.m_customData != null && Player.m_localPlayer.m_customData.TryGetValue(Key, out string id) ? id : "";
            set
            {
                if (Player.m_localPlayer?.m_customData == null) return;
                // Setting null or "" removes the key rather than storing an empty value.
                if (string.IsNullOrEmpty(value)) Player.m_localPlayer.m_customData.Remove(Key);
                else Player.m_localPlayer.m_customData[Key] = value;
            }
        }

        /// <summary>
        /// An empty id never counts as followed, even while nothing is followed.
        /// </summary>
        public static bool Follows(string id) => !string.IsNullOrEmpty(id) && FollowedId == id;

        /// <summary>
        /// Toggling the followed deed clears the choice, and toggling any other deed follows it
        /// instead.
        /// </summary>
        public static void Toggle(string id) => FollowedId = Follows(id) ? "" : id;

        /// <summary>The deed being followed, or null; a finished deed that is not PvP stops being followed.</summary>
        public static UiDeed Followed()
        {
            string id = FollowedId;
            if (string.IsNullOrEmpty(id)) return null;
            // State is null until the first answer has arrived, so a follow must not be read (or wiped) before then.
            ClanStateView state = ClanClient.Instance.State;
            // The check also waits for the clan table, so a follow is never wiped before the deed
            // list is known.
            if (state?.deeds == null || !ClanClient.Instance.HasClanTable) return null;
            UiDeed deed = state.deeds.FirstOrDefault(d => d.id == id);
            // A follow for a deed missing from the list is cleared as well. A PvP deed stays
            // followed after it is done.
            if (deed == null || (deed.State == DeedState.Done && !deed.IsPvp))
            {
                FollowedId = "";
                return null;
            }
            return deed;
        }
    }
}
