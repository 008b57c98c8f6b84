using System;
using System.Reflection;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Who may rob a grave, settled in one place.
    ///
    /// A grave always opens for its owner and for the owner's clan-mates. With peaceful clans on, a Peaceful
    /// player's grave stays shut to others unless their clan is warbound, and a Peaceful player does not open
    /// anyone else's.
    /// </summary>
    public static class GraveLock
    {
        /// <summary>
        /// Open is the only outcome that lets a player in; the other two differ only in the wording
        /// of the notice shown.
        /// </summary>
        private enum Why { Open, TheirPeace, MyPeace }

        // The grave's network view is private to TombStone, so it is read by reflection.
        private static readonly FieldInfo ViewF =
            AccessTools.Field(typeof(TombStone), "m_nview");

        /// <summary>
        /// When the next notice may be shown - one line every three seconds at most, if a grave is
        /// asked about every frame.
        /// </summary>
        private static float _nextNotice;

        /// <summary>
        /// The grave's owner, read off its ZDO.
        /// 0 when none is set or it cannot be read - an owner of 0, which no player holds.
        /// </summary>
        private static long Owner(TombStone grave)
        {
            try
            {
                ZNetView view = ViewF?.GetValue(grave) as ZNetView;
                ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
                return z != null ? z.GetLong(ZDOVars.s_owner, 0L) : 0L;
            }
            catch (Exception e)
            {
                Log.Debug("Could not read a grave's owner: " + e.Message);
                return 0L;
            }
        }

        /// <summary>
        /// The order matters: a missing grave, no player, peaceful clans off, an unknown owner,
        /// one's own grave and a shared clan all open before either Peaceful test is asked. The
        /// owner's peace is tested before the player's, so a grave that is shut both ways reads as
        /// TheirPeace.
        /// </summary>
        private static Why Test(TombStone grave, long playerId)
        {
            ClanClient c = ClanClient.Instance;
            // A player id of 0 stands for no player, so the grave is left open rather than shut to
            // nobody in particular.
            if (grave == null || playerId == 0 || !c.Rules.peacefulClansEnabled)
                return Why.Open;
            long owner = Owner(grave);
            // An owner of 0 also covers a ZDO that could not be read, so a failed read opens the
            // grave rather than shutting it.
            if (owner == 0 || owner == playerId)
                return Why.Open;                    // their own grave still opens
            string mine = c.ClanIdOf(playerId), theirs = c.ClanIdOf(owner);
            // Two players without a clan never count as clan-mates here, because an empty or null
            // clan id is ruled out before the ids are compared.
            if (!string.IsNullOrEmpty(mine) && mine == theirs)
                return Why.Open;                    // and any clan-mate's
            // A warbound clan gives up its Peaceful members' protection, but only for their
            // graves; the player's own peace is still tested below.
            if (c.IsPeaceful(owner) && !c.IsClanWarbound(theirs))
                return Why.TheirPeace;              // not their grave if they did not choose war
            if (c.IsPeaceful(playerId))
                return Why.MyPeace;                 // not at someone else's expense
            return Why.Open;
        }

        /// <summary>Whether the grave stays shut for this player.</summary>
        public static bool Shut(TombStone grave, long playerId)
        {
            return Test(grave, playerId) != Why.Open;
        }

        /// <summary>The no-entry sign over a grave. Null when it opens.</summary>
        public static string Note(TombStone grave, long playerId)
        {
            switch (Test(grave, playerId))
            {
                case Why.TheirPeace: return "Shut - a Peaceful player's grave";
                case Why.MyPeace: return "Shut - a Peaceful clan does not rob the dead";
                default: return null;
            }
        }

        /// <summary>
        /// Shut, for a component that may carry a grave. False where it carries none.
        /// </summary>
        public static bool ShutFor(Component thing, long playerId)
        {
            TombStone g = thing != null ? thing.GetComponent<TombStone>() : null;
            return g != null && Shut(g, playerId);
        }

        /// <summary>
        /// Tells the player on screen why the grave stays shut, at most once every three seconds.
        /// </summary>
        public static void Explain(TombStone grave, long playerId)
        {
            Why why = Test(grave, playerId);
            if (why == Why.Open) return;
            // Time.time is scaled game time, so a paused or slowed game also stretches the
            // three-second gap between notices.
            if (Time.time < _nextNotice) return;
            _nextNotice = Time.time + 3f;
            Compat.ShowCenterMessage(why == Why.TheirPeace
                ? "This is a Peaceful player's grave. Only their own clan may take from it."
                : "A Peaceful clan does not rob another clan's dead. Take up arms first.");
        }
    }
}
