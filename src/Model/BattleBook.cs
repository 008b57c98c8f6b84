using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Util;

namespace ClanWars.Model
{
    /// <summary>
    /// The rules of moshpit duels between two players: challenge, answer, commence, fight and the
    /// log of how each one ended. The server keeps the battles in the store; the client asks
    /// <see cref="Blow"/> about each hit.
    /// </summary>
    public static class BattleBook
    {
        public static Moshpit Pit(ClanStore s, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return s.moshpits.FirstOrDefault(m => m.id == id);
        }

        public static Battle Find(ClanStore s, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return s.battles.FirstOrDefault(b => b.id == id);
        }

        /// <summary>The battle this player is fighting right now, or null.</summary>
        public static Battle Fighting(ClanStore s, long playerId)
        {
            return s.battles.FirstOrDefault(b => b.State == BattleState.Fighting && b.Involves(playerId));
        }

        /// <summary>A battle agreed or under way holds a player; open challenges do not.</summary>
        private static Battle Agreed(ClanStore s, long playerId, Battle except = null)
        {
            return s.battles.FirstOrDefault(b => b != except && b.Involves(playerId)
                && (b.State == BattleState.Accepted || b.State == BattleState.Fighting));
        }

        /// <summary>Why this challenge cannot be sent, or null when it can.</summary>
        public static string WhyNotChallenge(ClanStore s, long me, long rival, string rivalName)
        {
            if (me == 0 || rival == 0) return "That player is not known.";
            if (me == rival) return "You cannot challenge yourself.";
            if (Agreed(s, me) != null) return "You already have a battle agreed. Fight it or call it off first.";
            if (Agreed(s, rival) != null) return rivalName + " already has a battle agreed.";
            if (s.battles.Any(b => b.Involves(me) && b.Involves(rival)))
                return "There is already a challenge between you and " + rivalName + ".";
            return null;
        }

        public static Battle Challenge(ClanStore s, string id, Moshpit pit, long me, string myName,
            long rival, string rivalName, long now)
        {
            var battle = new Battle
            {
                id = id,
                moshpitId = pit != null ? pit.id : "",
                challengerId = me,
                challengerName = myName ?? "",
                challengedId = rival,
                challengedName = rivalName ?? "",
                State = BattleState.Challenged,
                createdAt = now
            };
            s.battles.Add(battle);
            return battle;
        }

        /// <summary>The challenged player takes the challenge up; both then have the window to commence.</summary>
        public static string Accept(ClanStore s, Battle b, long playerId, long now, long commenceWindowSecs)
        {
            if (b == null || b.State != BattleState.Challenged) return "That challenge is no longer open.";
            if (b.challengedId != playerId) return "Only the challenged player can accept.";
            if (Agreed(s, playerId, b) != null) return "You already have a battle agreed. Fight it or call it off first.";
            var other = Agreed(s, b.challengerId, b);
            if (other != null) return Names.Caps(b.challengerName) + " already has a battle agreed.";
            b.State = BattleState.Accepted;
            b.acceptedAt = now;
            b.commenceBy = now + Math.Max(0L, commenceWindowSecs);
            b.challengerReady = b.challengedReady = false;
            return null;
        }

        /// <summary>
        /// The other challenges, still waiting for an answer, of either player of an accepted
        /// battle. A copy: the caller ends them.
        /// </summary>
        public static List<Battle> Superseded(ClanStore s, Battle accepted)
        {
            if (accepted == null) return new List<Battle>();
            return s.battles.Where(b => b != accepted && b.State == BattleState.Challenged
                && (b.Involves(accepted.challengerId) || b.Involves(accepted.challengedId))).ToList();
        }

        public static string WhyNotDecline(Battle b, long playerId)
        {
            if (b == null || b.State != BattleState.Challenged) return "That challenge is no longer open.";
            if (b.challengedId != playerId) return "Only the challenged player can decline.";
            return null;
        }

        /// <summary>The challenger withdraws a challenge; either side calls off an accepted battle.</summary>
        public static string WhyNotCancel(Battle b, long playerId)
        {
            if (b == null || !b.Involves(playerId) || b.State == BattleState.Over)
                return "That battle is not yours, or it is already over.";
            if (b.State == BattleState.Fighting) return "The battle has begun. It cannot be called off.";
            if (b.State == BattleState.Challenged && b.challengerId != playerId)
                return "Only the challenger can withdraw a challenge. Decline it instead.";
            return null;
        }

        public static bool IsReady(Battle b, long playerId)
        {
            if (b == null || playerId == 0) return false;
            if (playerId == b.challengerId) return b.challengerReady;
            if (playerId == b.challengedId) return b.challengedReady;
            return false;
        }

        /// <summary>Enters a player's commencement; once both have commenced the fight begins.</summary>
        public static string Commence(Battle b, long playerId, long now, out bool fightStarted)
        {
            fightStarted = false;
            if (b == null || !b.Involves(playerId)) return "That battle is not yours, or it is already over.";
            if (b.State != BattleState.Accepted) return "That battle is not waiting to commence.";
            if (now > b.commenceBy) return "The time to commence has run out.";
            if (IsReady(b, playerId)) return "You have already commenced.";
            if (playerId == b.challengerId) b.challengerReady = true;
            else b.challengedReady = true;
            if (b.challengerReady && b.challengedReady)
            {
                b.State = BattleState.Fighting;
                b.startedAt = now;
                fightStarted = true;
            }
            return null;
        }

        /// <summary>Takes a player's commencement back; true when there was one to take.</summary>
        public static bool Uncommence(Battle b, long playerId)
        {
            if (b == null || b.State != BattleState.Accepted || !IsReady(b, playerId)) return false;
            if (playerId == b.challengerId) b.challengerReady = false;
            else b.challengedReady = false;
            return true;
        }

        /// <summary>Challenges not answered within the window. A copy, so the caller may end them.</summary>
        public static List<Battle> Unanswered(ClanStore s, long now, long window)
        {
            return s.battles.Where(b => b.State == BattleState.Challenged && now - b.createdAt >= window).ToList();
        }

        /// <summary>Accepted battles whose time to commence has run out. A copy, so the caller may end them.</summary>
        public static List<Battle> PastWindow(ClanStore s, long now)
        {
            return s.battles.Where(b => b.State == BattleState.Accepted && now > b.commenceBy).ToList();
        }

        /// <summary>Ends a battle: it is logged with its outcome and taken off the store.</summary>
        public static void End(ClanStore s, Battle b, BattleOutcome outcome, long winnerId, long byId, long now)
        {
            if (b == null) return;
            b.State = BattleState.Over;
            var pit = Pit(s, b.moshpitId);
            s.battleLog.Add(new BattleLogEntry
            {
                id = b.id,
                at = now,
                moshpitName = pit != null ? pit.name : "",
                challengerId = b.challengerId,
                challengerName = b.challengerName,
                challengedId = b.challengedId,
                challengedName = b.challengedName,
                outcome = (int)outcome,
                winnerId = winnerId,
                byId = byId
            });
            s.battles.Remove(b);
        }

        /// <summary>A player's log, newest first, at most <paramref name="max"/> entries.</summary>
        public static IEnumerable<BattleLogEntry> LogOf(ClanStore s, long playerId, int max)
        {
            return s.battleLog.Where(e => e.Involves(playerId)).Reverse().Take(Math.Max(0, max)).ToList();
        }

        /// <summary>
        /// Rules on a blow at a player: false lets it land, true turns it away, null leaves it to the
        /// clan rules. Rivals of one battle may always strike each other; nobody else may strike a
        /// fighter, nor may a fighter strike anyone else; inside a moshpit's shield only rivals fight.
        /// Wild creatures and a player's own hurts are not ruled on.
        /// </summary>
        public static bool? Blow(bool isPlayer, bool isCreature, bool causedByMe,
            bool victimFighting, bool attackerFighting, bool sameFight, bool shielded)
        {
            if (causedByMe || (!isPlayer && !isCreature)) return null;
            if (sameFight) return false;
            if (victimFighting || attackerFighting || shielded) return true;
            return null;
        }
    }
}
