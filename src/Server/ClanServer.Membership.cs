/*
 * Handles the clan chat and menu commands for a ClanServer: showing clan info and the clan list,
 * invites, joining, leaving, kicking, rank changes, disbanding, alliance offers, and trade posts.
 * Each Cmd method follows the same pattern. It resolves the caller's clan through Db, runs a chain
 * of guard checks that each reply and return early, changes the shared Db.Store model, sets
 * Db.Dirty, then calls Broadcast and sends replies through Rpc.SendText and NotifyClan. The guards
 * run in a fixed order, so the first check that fails is the only message the caller sees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Net;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        private void CmdInfo(long peer, long playerId, List<string> args)
        {
            // With an argument, the info is for the clan with that tag; without one, it is for the
            // caller's own clan. The null reply names whichever lookup failed.
            var clan = args.Count > 0 ? Db.ByTag(args[0]) : Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, new string[] { args.Count > 0 ? "No clan with that tag." : "You are not in a clan." }); return; }
            var lines = new List<string>{ ClanInfoLine("server.info.header", clan) };
            // Members are listed from the highest rank value down. The comparison in CmdKick
            // treats a higher value as a higher rank, so leaders come first, then officers, then
            // members.
            foreach (var m in clan.members.OrderByDescending(m => m.rank))
                lines.Add(I18n.LocalizationRuntime.SourceText(
                    m.Rank == ClanRank.Leader ? "server.info.leader" : m.Rank == ClanRank.Officer ? "server.info.officer" : "server.info.member",
                    new System.Collections.Generic.Dictionary<string, string> { ["name"] = m.name }));
            // Ally ids that no longer resolve to a clan are dropped, so a dangling id never
            // produces a null tag. The same filter applies to the outgoing proposals below.
            var allies = clan.allies.Select(Db.ById).Where(c => c != null).ToList();
            lines.Add(I18n.LocalizationRuntime.SourceText(allies.Count == 0 ? "server.info.no_allies" : "server.info.allies", new System.Collections.Generic.Dictionary<string, string> { ["tags"] = string.Join(", ", allies.Select(a => "[" + a.tag + "]").ToArray()) }));
            var offeringTo = clan.allyProposals.Select(Db.ById).Where(c => c != null).ToList();
            if (offeringTo.Count > 0)
                lines.Add("Alliance offers sent to: " + string.Join(", ", offeringTo.Select(a => "[" + a.tag + "]").ToArray()));
            // Incoming offers are found by scanning every clan's proposal list for this clan's id.
            // Clans already allied are excluded, so an offer left behind after an alliance is not
            // shown as pending.
            var offeredBy = Db.Store.clans.Where(c => c.allyProposals.Contains(clan.id) && !clan.allies.Contains(c.id)).ToList();
            if (offeredBy.Count > 0)
                lines.Add("<color=orange>Alliance offered by: " + string.Join(", ", offeredBy.Select(a => "[" + a.tag + "]").ToArray())
                          + " - answer on the Diplomacy tab</color>");
            var mine = Db.ByPlayer(playerId);
            // Viewers from another clan, and viewers in no clan, only see how many trade posts
            // there are. Labels and positions are shown only to members of the viewed clan.
            if (mine == null || mine.id != clan.id)
                lines.Add(I18n.LocalizationRuntime.SourceText("server.info.trade_post_count", new System.Collections.Generic.Dictionary<string, string> { ["count"] = clan.tradePosts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
            else if (!clan.HasTradePost)
                lines.Add("Trade posts: <color=orange>none set</color>");
            else
            {
                var posts = clan.tradePosts.Select(tp => tp.Label + " (" + Fmt(tp.Position) + ")").ToArray();
                // Shows the used and allowed counts, for example "Trade posts (2/3): ...", with
                // each post rendered as its label followed by its formatted position.
                lines.Add("Trade posts (" + clan.tradePosts.Count + "/" + TradePostLimit(clan) + "): " + string.Join("  |  ", posts));
            }
            Rpc.SendText(peer, lines);
        }
        
        private void CmdList(long peer)
        {
            if (Db.Store.clans.Count == 0) { Rpc.SendText(peer, new string[] { "No clans exist yet. Found one on the Roster tab." }); return; }
            var lines = new List<string> { "<color=#FFD700>Clans on this server</color>" };
            // Clans are ordered from the most members to the fewest. OrderByDescending is a stable
            // sort, so clans of equal size keep their stored order.
            foreach (var c in Db.Store.clans.OrderByDescending(c => c.members.Count))
                lines.Add(ClanInfoLine("server.info.list_entry", c));
            Rpc.SendText(peer, lines);
        }
        
        private void CmdInvite(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            // Inviting requires at least officer rank. Require also covers the case where the
            // caller has no clan, because clan is passed in unchecked.
            if (!Require(peer, clan, playerId, ClanRank.Officer, "invite players")) return;
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Choose a player from the Roster tab." }); return; }
            // The arguments are joined back together so that a player name containing spaces can
            // be matched as one query.
            var query = string.Join(" ", args.ToArray()).Trim();
            string name;
            // The reply below shows that a return of 0 means no online player matched the query,
            // or the match was ambiguous. The resolved display name comes back through the out
            // parameter.
            long tid = FindOnlinePlayerId(query, out name);
            if (tid == 0L) { Rpc.SendText(peer, new string[] { "Nobody online is called '" + query + "', or more than one player is." }); return; }
            if (Db.ByPlayer(tid) != null) { Rpc.SendText(peer, new string[] { name + " is already in a clan." }); return; }
            // A MemberLimit of zero or less means the roster has no cap. Otherwise the invite is
            // refused once the member count reaches the limit.
            if (MemberLimit(clan) > 0 && clan.members.Count >= MemberLimit(clan)) { Rpc.SendText(peer, new string[] { "Your clan is full." }); return; }
            // Invites are stored at most once per player. The store is marked changed only when a
            // new id is actually added.
            if (!clan.invites.Contains(tid)) { clan.invites.Add(tid); Db.Dirty = true; }
            Rpc.SendText(peer, new string[] { "<color=#7CFC00>Invited " + name + " to [" + clan.tag + "].</color>" });
            long tp;
            // The invitee is told only if their player id maps to a connected peer. The invite
            // itself is stored whether or not they are online.
            if (_playerToPeer.TryGetValue(tid, out tp))
                Rpc.SendText(tp, new string[] { "<color=#7CFC00>[" + clan.tag + "] " + clan.name + " has invited you.</color>",
                    "Accept it on the Roster tab." });
        }
        
        private void CmdJoin(long peer, long playerId, string name, List<string> args)
        {
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Join from the Roster tab." }); return; }
            if (Db.ByPlayer(playerId) != null) { Rpc.SendText(peer, new string[] { "You are already in a clan." }); return; }
            // The first argument is the tag of the clan the player wants to join. The caller's
            // name comes from the connection rather than from the arguments.
            var clan = Db.ByTag(args[0]);
            if (clan == null) { Rpc.SendText(peer, new string[] { "No clan with that tag." }); return; }
            if (!EnsureClanMutable(peer, clan)) return;
            // Joining needs a stored invite from CmdInvite; without one the join fails.
            if (!clan.invites.Contains(playerId)) { Rpc.SendText(peer, new string[] { "You have not been invited to [" + clan.tag + "]." }); return; }
            if (RefuseDuringRaid(peer, clan, "join [" + clan.tag + "]")) return;
            // The cap is checked again here because the roster may have grown since the invite was
            // sent.
            if (MemberLimit(clan) > 0 && clan.members.Count >= MemberLimit(clan)) { Rpc.SendText(peer, new string[] { "Clan is full. Maximum clan roster size is " + MemberLimit(clan) + " players." }); return; }
            // The invite is consumed before the member is added, so it cannot be used a second
            // time.
            clan.invites.Remove(playerId);
            var now = ClanDatabase.Now();
            // Every new member starts at Member rank. The join time and last-active time share one
            // timestamp, and that timestamp also becomes the clan's latest member activity.
            clan.members.Add(new ClanMember { playerId = playerId, name = name, rank = (int)ClanRank.Member, combatant = Db.IsCombatant(playerId), joinedAt = now, lastActiveAt = now });
            clan.lastMemberActiveAt = now;
            Db.Dirty = true;
            // If TouchClanActivity returns false, the method stops here. The member has already
            // been added and the store marked changed, but no broadcast, reply, or reward notice
            // is sent.
            if (!TouchClanActivity(playerId, now, now)) return;
            Broadcast();
            Rpc.SendText(peer, new string[] { "<color=#7CFC00>You joined [" + clan.tag + "] " + clan.name + ".</color>" });
            NotifyClan(clan, "<color=#7CFC00>" + Util.Names.Caps(name) + " joined the clan.</color>", playerId, false);
            TellRewardOnMembership(playerId, clan, true);
        }
        
        private void CmdLeave(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, new string[] { "You are not in a clan." }); return; }
            // Find is not null-checked. The caller was located through Db.ByPlayer, so they are
            // expected to be on this clan's roster.
            var m = clan.Find(playerId);
            if (RefuseDuringRaid(peer, clan, "leave the clan")) return;
            // The last argument tells the battle check whether leaving would end the clan, which
            // happens when the caller is the only member.
            if (RefuseDuringClanBattle(peer, clan, "leave the clan", clan.members.Count == 1)) return;
            // A leader can leave directly only when they are alone in the clan. Otherwise
            // leadership must first be handed over through CmdSetRank.
            if (m.Rank == ClanRank.Leader && clan.members.Count > 1) { Rpc.SendText(peer, new string[] { "Promote someone else to leader first, or disband the clan." }); return; }
            if (clan.members.Count == 1)
            {
                // A sole member leaving disbands the clan. If DisbandClan fails, nothing is sent
                // and Broadcast is skipped.
                if (!DisbandClan(clan, playerId)) return;
                Rpc.SendText(peer, new string[] { "You left; the clan is gone." });
            }
            else
            {
                clan.members.Remove(m);
                Db.Dirty = true;
                Rpc.SendText(peer, new string[] { "You left [" + clan.tag + "]." });
                NotifyClan(clan, Util.Names.Caps(m.name) + " left the clan.", 0, false);
                // Reward notices are sent for both joins and leaves; the boolean separates the two
                // cases.
                TellRewardOnMembership(playerId, clan, false);
            }
            // Broadcast runs after both branches, so every client's view is updated whether the
            // clan was disbanded or only lost one member.
            Broadcast();
        }
        
        private void CmdKick(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "kick players")) return;
            if (RefuseDuringRaid(peer, clan, "kick anyone")) return;
            // Passing false tells the battle check that a kick never ends the clan.
            if (RefuseDuringClanBattle(peer, clan, "kick anyone", false)) return;
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Choose a member on the Roster tab." }); return; }
            var query = string.Join(" ", args.ToArray()).Trim();
            // When the query does not match exactly one member, MemberNamed returns null, and the
            // method just returns.
            var target = MemberNamed(peer, clan, query);
            if (target == null) return;
            if (target.playerId == playerId) { Rpc.SendText(peer, new string[] { "Use Leave to remove yourself." }); return; }
            var me = clan.Find(playerId);
            // Rank values are compared directly, so the caller must strictly outrank the target.
            // An officer cannot kick another officer; only the leader can.
            if (target.Rank >= me.Rank) { Rpc.SendText(peer, new string[] { "You cannot kick someone of equal or higher rank." }); return; }
            // The kick is reported before the member is removed, so the target is still on the
            // roster when NoteKick sees it. NoteKick is skipped when Discord is null.
            Discord?.NoteKick(clan, target, me != null ? me.name : null);
            clan.members.Remove(target);
            Db.Dirty = true;
            Broadcast();
            Rpc.SendText(peer, new string[] { "Kicked " + target.name + " from [" + clan.tag + "]." });
            NotifyClan(clan, Util.Names.Caps(target.name) + " was removed from the clan.", 0, false);
            long tpk;
            if (_playerToPeer.TryGetValue(target.playerId, out tpk))
                Rpc.SendText(tpk, new string[] { "<color=red>You were removed from [" + clan.tag + "].</color>" });
            // The kicked player gets the same reward notice as a player who leaves on their own.
            TellRewardOnMembership(target.playerId, clan, false);
        }
        
        private void CmdSetRank(long peer, long playerId, List<string> args, bool promote)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "change ranks")) return;
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Choose a member on the Roster tab." }); return; }
            int expectedRank = -1;
            int parsedRank; long parsedTarget;
            // The two-argument form "<target> <rank>" carries the rank the client last saw. For
            // example, ["123", "1"] sets expectedRank to 1 and cuts args down to ["123"], and that
            // query is then used to find the member.
            if (args.Count == 2 && long.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedTarget) &&
                int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedRank))
            {
                expectedRank = parsedRank;
                args = new List<string> { args[0] };
            }
            var query = string.Join(" ", args.ToArray()).Trim();
            var target = MemberNamed(peer, clan, query);
            if (target == null) return;
            if (target.playerId == playerId) { Rpc.SendText(peer, new string[] { "You cannot change your own rank." }); return; }
            // If the member's current rank differs from the rank the client sent, nothing changes.
            // This prevents a stale screen from promoting someone twice. In the single-argument
            // form expectedRank stays -1 and the check is skipped.
            if ((expectedRank >= 0) && ((int)target.Rank != expectedRank))
            { Rpc.SendText(peer, new string[] { "That member's rank has just changed. Nothing was done." }); return; }
            if (promote)
            {
                // Promoting an officer hands over leadership. The caller, who must be the leader,
                // steps down to officer, so the clan still has exactly one leader.
                if (target.Rank == ClanRank.Officer)
                {
                    clan.Find(playerId).Rank = ClanRank.Officer;
                    target.Rank = ClanRank.Leader;
                    clan.leaderSince = ClanDatabase.Now();
                    // The new leader's activity clock is reset only if they are both authenticated
                    // and connected. Math.Max keeps the clan-wide timestamps from moving backward.
                    if (_authenticatedSince.ContainsKey(target.playerId) && _playerToPeer.ContainsKey(target.playerId))
                    {
                        target.lastActiveAt = clan.leaderSince;
                        target.activityCoveredThrough = SafeDeadline(clan.leaderSince, Clan.ActivityCoverageSeconds);
                        clan.lastMemberActiveAt = Math.Max(clan.lastMemberActiveAt, clan.leaderSince);
                        clan.activityCoveredThrough = Math.Max(clan.activityCoveredThrough, target.activityCoveredThrough);
                    }
                    // The inactivity deadlines are recalculated from the configured durations
                    // because the leader has changed.
                    RefreshInactivityDeadlines(clan, EffectiveSeconds(ModConfig.LeaderInactivityDuration.Value),
                        EffectiveSeconds(ModConfig.ClanAbandonmentDuration.Value));
                    Db.Dirty = true;
                    // If the inactivity state cannot be saved, the method returns before the
                    // leadership notice and the Broadcast.
                    if (!Db.SaveInactivityState()) return;
                    NotifyClan(clan, "<color=#FFD700>" + Util.Names.Caps(target.name) + " is now the leader of [" + clan.tag + "].</color>", 0, false);
                }
                else if (target.Rank == ClanRank.Member)
                {
                    target.Rank = ClanRank.Officer;
                    NotifyClan(clan, Util.Names.Caps(target.name) + " was promoted to officer.", 0, false);
                }
                else { Rpc.SendText(peer, new string[] { target.name + " is already the leader." }); return; }
            }
            else
            {
                // Demotion applies only to officers. The leader cannot be demoted this way, and
                // the caller cannot target themselves.
                if (target.Rank != ClanRank.Officer) { Rpc.SendText(peer, new string[] { target.name + " is not an officer." }); return; }
                target.Rank = ClanRank.Member;
                NotifyClan(clan, Util.Names.Caps(target.name) + " was demoted to member.", 0, false);
            }
            // The member-to-officer and officer-to-member branches reach this point directly. The
            // leadership branch reaches it after its own save.
            Db.Dirty = true;
            Broadcast();
        }
        
        private void CmdDisband(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "disband the clan")) return;
            if (RefuseDuringRaid(peer, clan, "disband the clan")) return;
            // Passing true tells the battle check that this action ends the clan.
            if (RefuseDuringClanBattle(peer, clan, "disband the clan", true)) return;
            // The tag is read before DisbandClan runs, so the notice and reply show the tag the
            // clan had.
            var tag = clan.tag;
            if (!DisbandClan(clan, playerId)) return;
            // NotifyClan still gets the clan object after the disband, so the roster it held can
            // be told.
            NotifyClan(clan, "<color=red>[" + tag + "] has been disbanded.</color>", playerId, false);
            Broadcast();
            Rpc.SendText(peer, new string[] { "<color=red>Clan [" + tag + "] disbanded.</color>" });
        }
        
        private void CmdAlly(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "manage alliances")) return;
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Choose a clan on the Diplomacy tab." }); return; }
            var target = Db.ByTag(args[0]);
            // A clan cannot ally with itself, so that case gets the same reply as an unknown tag.
            if (target == null || target.id == clan.id) { Rpc.SendText(peer, new string[] { "No other clan with that tag." }); return; }
            if (!EnsureClanMutable(peer, target)) return;
            if (Db.AreAllied(clan, target)) { Rpc.SendText(peer, new string[] { "You are already allied with [" + target.tag + "]." }); return; }
            // While a raid between the two clans is active, an alliance can be neither offered nor
            // accepted.
            if (Db.ActiveRaidBetween(clan.id, target.id) != null) { Rpc.SendText(peer, new string[] { "<color=orange>No alliance with [" + target.tag + "] while a raid between your clans is under way.</color>" }); return; }
            // If the target has already offered an alliance to this clan, this command accepts it.
            // Both pending offers are cleared and each clan records the other as an ally, so the
            // alliance is symmetric.
            if (target.allyProposals.Contains(clan.id))
            {
                target.allyProposals.Remove(clan.id);
                clan.allyProposals.Remove(target.id);
                clan.allies.Add(target.id);
                target.allies.Add(clan.id);
                Db.Dirty = true;
                Broadcast();
                NotifyClan(clan, "<color=#7CFC00>Alliance sealed with [" + target.tag + "]. Open a trade route on the Trade tab.</color>", 0, false);
                NotifyClan(target, "<color=#7CFC00>Alliance sealed with [" + clan.tag + "]. Open a trade route on the Trade tab.</color>", 0, false);
                return;
            }
            // Otherwise a new offer is recorded, at most once per target clan. The target clan is
            // notified rather than only the caller.
            if (clan.allyProposals.Contains(target.id)) { Rpc.SendText(peer, new string[] { "You have already offered an alliance to [" + target.tag + "]." }); return; }
            clan.allyProposals.Add(target.id);
            Db.Dirty = true;
            Rpc.SendText(peer, new string[] { "Alliance offered to [" + target.tag + "]." });
            NotifyClan(target, "<color=orange>[" + clan.tag + "] " + clan.name + " offers an alliance. Your leader can accept it on the Diplomacy tab.</color>", 0, false);
        }
        
        private void CmdUnally(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "manage alliances")) return;
            if (args.Count < 1) { Rpc.SendText(peer, new string[] { "Choose an ally on the Diplomacy tab." }); return; }
            var target = Db.ByTag(args[0]);
            // AreAllied must already hold, so the command cannot break an alliance that does not
            // exist. The trade-route cleanup mentioned in the messages is done by
            // Db.BreakAlliance.
            if (target == null || !Db.AreAllied(clan, target)) { Rpc.SendText(peer, new string[] { "You are not allied with that clan." }); return; }
            if (!EnsureClanMutable(peer, target)) return;
            Db.BreakAlliance(clan, target);
            Broadcast();
            NotifyClan(clan, "<color=red>The alliance with [" + target.tag + "] is over. Trade routes are closed.</color>", 0, false);
            NotifyClan(target, "<color=red>[" + clan.tag + "] has broken the alliance. Trade routes are closed.</color>", 0, false);
        }
        
        private void CmdAllyReject(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "manage alliances")) return;
            var target = args.Count > 0 ? Db.ByTag(args[0]) : null;
            // Rejecting removes the other clan's pending offer to this clan. It does nothing when
            // no such offer exists.
            if (target == null || !target.allyProposals.Contains(clan.id)) { Rpc.SendText(peer, new string[] { "There is no alliance offer from that clan." }); return; }
            if (!EnsureClanMutable(peer, target)) return;
            target.allyProposals.Remove(clan.id);
            Db.Dirty = true;
            Broadcast();
            NotifyClan(clan, "The alliance offer from [" + target.tag + "] was rejected.", 0, false);
            NotifyClan(target, "<color=orange>[" + clan.tag + "] rejected your alliance offer.</color>", 0, false);
        }

        private void CmdAllyWithdraw(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "manage alliances")) return;
            var target = args.Count > 0 ? Db.ByTag(args[0]) : null;
            // Withdrawing removes this clan's own outgoing offer. Unlike reject, it does not call
            // EnsureClanMutable on the target.
            if (target == null || !clan.allyProposals.Contains(target.id))
            { Rpc.SendText(peer, new string[] { I18n.LocalizationRuntime.SourceText("server.clanserver.there_is_no_alliance_offer_to_that_clan", null) }); return; }
            clan.allyProposals.Remove(target.id);
            Db.Dirty = true;
            Broadcast();
            NotifyClan(clan, I18n.LocalizationRuntime.SourceText("server.clanserver.the_alliance_offer_to_was_withdrawn", new System.Collections.Generic.Dictionary<string, string> { ["tag"] = target.tag }), 0, false);
            NotifyClan(target, I18n.LocalizationRuntime.SourceText("server.clanserver.withdrew_its_alliance_offer", new System.Collections.Generic.Dictionary<string, string> { ["tag"] = clan.tag }), 0, false);
        }
        
        private void CmdSetTradePost(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "set the trade post")) return;
            // The arguments are the chest's ZDO user id and ZDO id, then an optional name, then an
            // optional width and height.
            if (args.Count < 2) { Rpc.SendText(peer, new string[] { "Open a chest and press Set trade post." }); return; }
            long zdoUser; uint zdoId;
            if (!long.TryParse(args[0], out zdoUser) || !uint.TryParse(args[1], out zdoId))
            { Rpc.SendText(peer, new string[] { "<color=red>Could not read that container.</color>" }); return; }
            // The name is converted to plain text and cut to 24 characters. An empty name is
            // allowed here because it selects the remove path for an existing post.
            string name = args.Count > 2 ? Util.Names.Plain(args[2]) : "";
            if (name.Length > 24) name = name.Substring(0, 24);

            var existing = clan.FindPost(zdoUser, zdoId);
            // Running the command on a chest that is already a trade post works as a toggle. A
            // new, different name renames the post; an empty name or the same name removes it.
            if (existing != null)
            {
                if (name.Length > 0 && name != existing.name)
                {
                    // Name uniqueness is checked while ignoring the post being renamed.
                    if (PostNameTaken(name, existing))
                    { Rpc.SendText(peer, new string[] { "<color=red>A trade post called " + name + " already exists. Choose another name.</color>" }); return; }
                    string was = existing.Label;
                    existing.name = name;
                    Db.Dirty = true;
                    Rpc.SendText(peer, new string[] { "<color=#7CFC00>Renamed " + was + " to " + name + ".</color>" });
                    return;
                }
                string why;
                if (!CanRemovePost(clan, existing, out why))
                { Rpc.SendText(peer, new string[] { "<color=red>" + why + "</color>" }); return; }
                // The chest's link is removed before the post leaves the list. CmdRemoveTradePost
                // does these steps in the same order.
                PostLinks.Untag(existing);
                clan.tradePosts.Remove(existing);
                Db.Dirty = true;
                Rpc.SendText(peer, new string[] { "<color=orange>" + existing.Label + " is no longer a trade post.</color>" });
                NotifyClan(clan, "Trade post " + existing.Label + " was removed.", playerId, false);
                return;
            }

            // The chest must exist in the current ZDO manager and pass IsTradeChest. A null
            // manager counts as a missing chest.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(zdoUser, zdoId)) : null;
            if (zdo == null || !PostLinks.IsTradeChest(zdo))
            { Rpc.SendText(peer, new string[] { "<color=red>That cannot be a trade post. Only a chest a player built can be one.</color>" }); return; }
            var at = zdo.GetPosition();
            if (!ClanHoldsGround(clan, at))
            { Rpc.SendText(peer, new string[] { "<color=red>A trade post has to stand on your clan's own land, inside one of its Clan Wards or Clan Outposts.</color>" }); return; }
            // A chest is matched to existing posts by its ZDO id or by its stored stable uid. A
            // uid of 0 is ignored, so a chest without one is matched only by id. The search covers
            // every clan, so one chest cannot be a post for two clans.
            long chestTag = StableIds.Read(zdo);
            var already = Db.Store.clans.FirstOrDefault(c =>
                c.tradePosts.Any(p => p != null && (p.SameChest(zdoUser, zdoId) || (chestTag != 0L && p.uid == chestTag))));
            if (already != null)
            { Rpc.SendText(peer, new string[] { already == clan
                ? "<color=orange>That chest is already one of your trade posts.</color>"
                : "<color=red>That chest is already a trade post of [" + already.tag + "].</color>" }); return; }

            int limit = TradePostLimit(clan);
            if (clan.tradePosts.Count >= limit)
            { Rpc.SendText(peer, new string[] { "<color=red>Your clan already has " + limit + " trade post(s).</color> Remove one first - open it and press the button again." }); return; }
            // A name is required only when creating a post, and this check runs after the post
            // limit check.
            if (name.Length == 0)
            { Rpc.SendText(peer, new string[] { "<color=red>Give the trade post a name.</color>" }); return; }
            if (PostNameTaken(name, null))
            { Rpc.SendText(peer, new string[] { "<color=red>A trade post called " + name + " already exists. Choose another name.</color>" }); return; }

            var post = new TradePost { set = true, zdoUser = zdoUser, zdoId = zdoId, x = at.x, y = at.y, z = at.z, name = name };
            int w, h;
            // A size sent by the client is accepted only if both values are between 1 and 16.
            if (args.Count > 4 && int.TryParse(args[3], out w) && int.TryParse(args[4], out h) && w > 0 && h > 0 && w <= 16 && h <= 16)
            { post.width = w; post.height = h; }
            // If the inventory reports its real size, each dimension becomes the larger of the two
            // values, clamped to 1 through 16. For example, a client size of 8x4 and an inventory
            // size of 10x2 give 10x4.
            if (PostInventory.Dimensions(post, out w, out h))
            { post.width = Mathf.Clamp(Mathf.Max(post.width, w), 1, 16); post.height = Mathf.Clamp(Mathf.Max(post.height, h), 1, 16); }

            clan.tradePosts.Add(post);
            // The ZDO is fetched again after the post is added, and the chest is tagged only if it
            // is still present.
            ZDO bound = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(zdoUser, zdoId)) : null;
            if (bound != null) PostLinks.Tag(post, bound);
            Db.Dirty = true;
            // OfferHeldReturns runs after the new post is stored, so it can take the new post into
            // account.
            OfferHeldReturns();
            Rpc.SendText(peer, new string[] { "<color=#7CFC00>Trade post " + post.Label + " set at " + Fmt(post.Position) + ".</color> (" + clan.tradePosts.Count + "/" + limit + ")",
                "Trades are sent from the post you start them at; caravans unload into the post they are sent to by themselves." });
            NotifyClan(clan, "Trade post " + post.Label + " was set at " + Fmt(post.Position) + ".", playerId, false);
        }
        
        private void CmdRemoveTradePost(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "remove a trade post")) return;
            // Malformed requests are ignored with no reply, unlike the set command, which explains
            // the problem.
            if (args.Count < 2) return;
            long zdoUser; uint zdoId;
            if (!long.TryParse(args[0], out zdoUser) || !uint.TryParse(args[1], out zdoId)) return;
            var post = clan.FindPost(zdoUser, zdoId);
            if (post == null) { Rpc.SendText(peer, new string[] { "That is not one of your trade posts." }); return; }
            string why;
            if (!CanRemovePost(clan, post, out why)) { Rpc.SendText(peer, new string[] { "<color=red>" + why + "</color>" }); return; }
            PostLinks.Untag(post);
            clan.tradePosts.Remove(post);
            Db.Dirty = true;
            Rpc.SendText(peer, new string[] { "<color=orange>Removed trade post " + post.Label + ".</color>" });
            NotifyClan(clan, "Trade post " + post.Label + " was removed.", playerId, false);
        }
        
        /// <summary>
        /// Returns true when the post is not locked. When PostLocked reports that an offer or
        /// caravan still uses the post, it returns false and sets why to the message shown to the
        /// player.
        /// </summary>
        private bool CanRemovePost(Clan clan, TradePost post, out string why)
        {
            why = null;
            if (!PostLocked(clan, post)) return true;
            why = "An offer or a caravan still uses " + post.Label + ". Settle or cancel it first.";
            return false;
        }
    }
}
