/*
 * Handles the player commands for inbound caravans, starting raids, joining or entering the war,
 * renaming Wards and Outposts, and checking raid status. Most commands first look up the caller's
 * clan with Db.ByPlayer and check rank with Require. Each failed check replies with Rpc.SendText
 * and returns early, so no state changes before the checks pass. Commands that change state edit
 * Db.Store records in place, set Db.Dirty, call Broadcast, and then tell the clan through
 * NotifyClan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// Lists shipments for the caller's clan, one localized line each, under a gold header. The
        /// header and all entries go out in a single message.
        /// </summary>
        private void CmdDeliveries(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) {
                Rpc.SendText(peer, "You are not in a clan.");
                return;
            }

            // Only Retired shipments are dropped, so delivered caravans still show until they are
            // retired.
            var pending = Db.Store.shipments
                .Where(s => s.toClan == clan.id &&
                            s.State != ShipmentState.Retired).ToList();
            if (pending.Count == 0) {
                Rpc.SendText(peer, "No caravans inbound.");
                return;
            }
            long now = ClanDatabase.Now();
            var lines = new List<string> { "<color=#FFD700>Caravans</color>" };
            foreach (var s in pending) {
                // Delivered and AwaitingWorldSave both read as delivered, and WaitingForSpace has
                // its own text. Any other state shows the time left, arriveAt minus now. For
                // example, arriveAt 1000 with now 940 gives 60 seconds to FormatSeconds.
                string status = s.State == ShipmentState.Delivered || s.State == ShipmentState.AwaitingWorldSave
                    ? LocalizationRuntime.SourceText("server.delivery.delivered", null)
                    : s.State == ShipmentState.WaitingForSpace
                        ? LocalizationRuntime.SourceText("server.clanserver.waiting_for_space", null)
                        : LocalizationRuntime.SourceText("server.clanserver.arrives_in", new Dictionary<string,string>{{"duration",FormatSeconds(s.arriveAt - now)}});
                // A fromClanTag of "REFUND" marks a returned shipment and picks the refund
                // template instead of the normal entry.
                lines.Add(LocalizationRuntime.SourceText(
                    s.fromClanTag == "REFUND" ? "server.delivery.refund" : "server.delivery.entry",
                    new Dictionary<string,string>{{"tag",s.fromClanTag},{"items",Describe(s.items)},{"status",status}}));
            }
            Rpc.SendText(peer, lines);
        }

        /// <summary>
        /// Starts a raid at once, with no warm-up, against a Ward (base) or Outpost (camp) the
        /// caller picked on the War Map. The checks run in order: rank, server setting, arguments,
        /// target exists, discovered, rival, mutable, peaceful, allied, busy, protected, defender
        /// presence.
        /// </summary>
        private void CmdRaid(long peer, long playerId, string name, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            // A clan's first raid under peaceful rules needs the Leader. After that an Officer is
            // enough, because this method sets lastDeclaredAt.
            var raidingRank = FirstRaidLeaderOnly(clan) ? ClanRank.Leader : ClanRank.Officer;
            if (!Require(peer, clan, playerId, raidingRank, raidingRank == ClanRank.Leader ? "initiate your clan's first raid" : "start a raid"))
                return;
            if (!ModConfig.RaidingEnabled.Value) {
                Rpc.SendText(peer, "<color=red>Raiding is disabled on this server.</color>");
                return;
            }
            // args[0] is the Ward owner's user id and args[1] the Ward id, and both must parse.
            if (args.Count < 2 || !long.TryParse(args[0], out long wardUser) ||
                !uint.TryParse(args[1], out uint wardId)) {
                Rpc.SendText(peer, "Select an enemy Ward on the War Map.");
                return;
            }
            // The target is looked up as a base claim first. Outposts are searched only when no
            // claim matches, so at most one of the two is non-null.
            var claim = Db.FindClaim(wardUser, wardId);
            var outpost = claim == null ? Db.Store.outposts.FirstOrDefault(o => o.SameFlag(wardUser, wardId)) : null;
            // A record whose world object can no longer be found is treated as gone.
            if (claim != null && WardClaims.ZdoOf(claim) == null) claim = null;
            if (outpost != null && OutpostClaims.ZdoOf(outpost) == null) outpost = null;
            if (claim == null && outpost == null) { Rpc.SendText(peer, "<color=red>That no longer stands.</color>"); return; }
            // A clan can only raid targets it has already discovered.
            if (!clan.knownWards.Any(k => k.wardUser == wardUser && k.wardId == wardId)) {
                Rpc.SendText(peer, "<color=red>Your clan has not discovered that " + (claim != null ? "base" : "camp") + " yet.</color>");
                return;
            }
            Vector3 wardPos = claim != null ? new Vector3(claim.x, claim.y, claim.z)
                                           : new Vector3(outpost.x, outpost.y, outpost.z);
            // The defending clan comes from whichever record matched. A missing clan, or the
            // caller's own clan, is rejected.
            var target = Db.ById(claim != null ? claim.clanId : outpost.clanId);
            if (target == null || target.id == clan.id) {
                Rpc.SendText(peer, "<color=red>That is not a rival's " + (claim != null ? "base" : "camp") + ".</color>");
                return;
            }
            // EnsureClanMutable replies and returns false when the target clan cannot be changed
            // right now.
            if (!EnsureClanMutable(peer, target)) return;
            // Non-warbound clans are immune only while the peaceful clans setting is on.
            if (ModConfig.PeacefulClansEnabled.Value && !target.warbound) {
                Rpc.SendText(peer, $"<color=red>That clan is peaceful and cannot be raided.</color>");
                return;
            }
            if (Db.AreAllied(clan, target)) {
                Rpc.SendText(peer, $"<color=red>You are allied with [{target.tag}]. Break the alliance before raiding them.</color>");
                return;
            }
            // A clan can be in only one raid at a time, whether it is attacking or defending.
            if (Db.RaidInvolving(clan.id) != null || Db.RaidInvolving(target.id) != null) {
                Rpc.SendText(peer, "<color=red>A raid involving one of those clans is already under way.</color>");
                return;
            }
            if (Db.Store.clanBattles.Any(b => b.State == ClanBattleState.Fighting &&
                                              (b.Involves(clan.id) || b.Involves(target.id)))) {
                Rpc.SendText(peer, "<color=red>One of those clans is fighting a clan battle. Raid when it is over.</color>");
                return;
            }
            long now = ClanDatabase.Now();
            // Clamping at zero means an expired protection time gives 0 and does not block the
            // raid.
            long protectionLeft = System.Math.Max(0L, target.protectedUntil - now);
            if (protectionLeft > 0L) {
                Rpc.SendText(peer, "<color=red>["+target.tag+"] has post-raid protection for "+FormatSeconds(protectionLeft)+", until "+Utc(target.protectedUntil)+".</color>");
                return;
            }
            // A base needs a defender nearby; a camp may need a defender online.
            float radius = Mathf.Max(1f, ModConfig.RaidDefenderPresenceRadius.Value);
            // A base needs a target member within the configured radius of the flattened Ward
            // position. A camp needs a member online only when that setting is enabled.
            if (claim != null) {
                if (!AnyMemberWithin(target, Compat.Flat(wardPos), radius)) {
                    Rpc.SendText(peer, "<color=red>Raid cannot be started. No defending clan member is currently present near this base.</color>");
                    return;
                }
            } else if (ModConfig.ClanOutpostRaidRequiresDefenderOnline.Value && !AnyMemberOnline(target)) {
                Rpc.SendText(peer, $"<color=red>Raid cannot be started. Nobody from [{target.tag}] is online to defend the camp.</color>");
                return;
            }
            // The raid length depends on whether the target is a camp. Only camps get a starting
            // shield.
            float duration = RaidSeconds(claim == null);
            float shield = claim != null ? 0f : Mathf.Max(0f, ModConfig.ClanOutpostRaidShieldSeconds.Value);
            // The shield is capped so capture time remains before the raid ends. For example, a
            // 600 s raid with 120 s capture holds a 540 s shield to 480 s. A negative cap becomes
            // 0, which means no shield.
            float maxShield = duration - CaptureSeconds(true);
            if (shield > maxShield) {
                Log.Warn($"A camp's shield ({FormatSeconds(shield)}) leaves no time to capture inside a {FormatSeconds(duration)} raid; holding it to {FormatSeconds(Mathf.Max(0f, maxShield))}. Lower ClanOutpostRaidShieldSeconds or raise ClanOutpostRaidMaxDurationSeconds.");
                shield = Mathf.Max(0f, maxShield);
            }
            // A shieldUntil of 0 marks no shield. A null Ward name is stored as an empty string.
            var raid = new Raid {
                id = Db.NextId(), shieldUntil = shield > 0f ? now + (long)shield : 0L,
                attackerClan = clan.id, defenderClan = target.id,
                declaredAt = now, startsAt = now, endsAt = now + (long)duration,
                wardUser = wardUser, wardId = wardId,
                wardX = wardPos.x, wardY = wardPos.y, wardZ = wardPos.z,
                onOutpost = claim == null,
                wardName = (claim != null ? claim.name : outpost.name) ?? "",
                declaredBy = playerId, declaredByName = name,
                announcedStart = true
            };
            raid.State = RaidState.Active;
            Db.Store.raids.Add(raid);
            // The Discord hook is optional and skipped when null.
            Discord?.OnRaidDeclared(raid, clan, target);
            // Raiding makes the attacker warbound permanently and records the declaration time,
            // which ends first-raid leader gating.
            clan.warbound = true;
            clan.lastDeclaredAt = now;
            // Clicking Raid is a deliberate choice to abandon protection in exchange for an attack window.
            bool lostProtection = clan.protectedUntil > now;
            clan.protectedUntil = 0L;
            // Dirty is set before Broadcast so the saved state and the state sent to clients
            // match.
            Db.Dirty = true;
            Broadcast();
            AnnounceRaid(raid);
            // Only a clan that actually had protection left gets told it was lost.
            if (lostProtection) NotifyClan(clan, "<color=orange>Your clan's post-raid protection ended because it successfully initiated a raid.</color>", 0L, false);
            NotifyPeacefulDefenders(target);
            Log.Info($"{name} started a raid: [{clan.tag}] -> [{target.tag}]");
        }

        /// <summary>Tells online defenders who have not joined the war that they may do so, without changing their state.</summary>
        private void NotifyPeacefulDefenders(Clan defender)
        {
            // Nothing is sent when peace rules are off, because then every member is already a
            // combatant.
            if (!ModConfig.PeacefulClansEnabled.Value || defender == null) return;
            foreach (var member in defender.members) {
                long peer;
                // Combatants and members with no peer mapping (offline) are skipped.
                if (Db.IsCombatant(member.playerId) || !_playerToPeer.TryGetValue(member.playerId, out peer)) continue;
                var announcement = new TextResponse();
                announcement.lines.Add("YOUR CLAN IS UNDER RAID — ACTION AVAILABLE");
                announcement.lines.Add("<color=#FFB000>You are still Peaceful.</color> Open the Roster page and choose Join the War if you want to defend. The choice is permanent. Until then you cannot fight, enter the raid area, count as a defender, or carry relics.");
                Rpc.SendResponse(peer, "announce", Wire.ToJson(announcement));
            }
        }

        /// <summary>
        /// Lets any member of a warbound clan become a combatant. Their clan must already have
        /// entered the war.
        /// </summary>
        private void CmdJoinWar(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "<color=red>You must be in a clan to join the war.</color>"); return; }
            if (!ModConfig.PeacefulClansEnabled.Value) { Rpc.SendText(peer, "Clan peace is disabled on this server; all clan members are combatants."); return; }
            if (!clan.warbound) { Rpc.SendText(peer, "<color=red>Your clan is still peaceful. Its leader must enter it into the war first.</color>"); return; }
            // A false result from MakeCombatant is reported as the player having joined already.
            if (!Db.MakeCombatant(playerId)) { Rpc.SendText(peer, "You have already joined the war."); return; }
            Broadcast();
            var member = clan.Find(playerId);
            NotifyClan(clan, "<color=#C86F6F>" + (member != null ? member.name : "A clan member") + " has permanently joined the war.</color>", 0L, false);
        }

        /// <summary>
        /// True only when peace rules are on and the clan has never declared a raid (lastDeclaredAt
        /// still 0).
        /// </summary>
        private static bool FirstRaidLeaderOnly(Clan clan) =>
            ModConfig.PeacefulClansEnabled.Value && clan != null && clan.lastDeclaredAt == 0L;

        /// <summary>
        /// Leader-only and one-way. Nothing here clears warbound again.
        /// </summary>
        private void CmdEnterWar(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Leader, "enter the war")) return;
            if (!ModConfig.PeacefulClansEnabled.Value) { Rpc.SendText(peer, "Clan peace is disabled on this server."); return; }
            if (clan.warbound) { Rpc.SendText(peer, "Your clan is already Warbound."); return; }
            clan.warbound = true;
            Db.Dirty = true;
            Broadcast();
            NotifyClan(clan, "<color=#C86F6F>Your leader has permanently entered the clan into the war. Its peace shields have fallen.</color>", 0L, false);
        }

        private void CmdRenameWard(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "rename a Ward")) return;
            // While a registration collision is flagged, every rename is refused with the same
            // not-yours reply.
            if (ClanWard.HasRegistrationCollision) {
                Rpc.SendText(peer, "<color=red>That is not one of your Wards.</color>");
                return;
            }
            // args[0] is the claim uid and args[1] the new name.
            if (args.Count < 2 || !long.TryParse(args[0], out long uid)) {
                Rpc.SendText(peer, "Rename a Ward from the Raids tab.");
                return;
            }
            // Matching on clanId means officers can only rename their own clan's Wards.
            var claim = Db.Store.claims.FirstOrDefault(c => c.clanId == clan.id && c.uid == uid);
            if (claim == null) { Rpc.SendText(peer, "<color=red>That is not one of your Wards.</color>"); return; }
            // The name is stripped by Names.Plain, cut to 24 characters, and trimmed. The length
            // check comes after the trim, so a cut that leaves only trailing spaces can fall under
            // 2.
            string wardName = Names.Plain(args[1]);
            if (wardName.Length > 24) wardName = wardName.Substring(0, 24).Trim();
            if (wardName.Length < 2) { Rpc.SendText(peer, "<color=red>A Ward name needs at least 2 characters.</color>"); return; }
            // The claim being renamed is passed along with the name.
            if (Db.WardNameTaken(wardName, claim)) {
                Rpc.SendText(peer, "<color=red>A Ward called " + wardName + " already exists. Choose another name.</color>");
                return;
            }
            string oldName = claim.name;
            claim.name = wardName;
            Db.Dirty = true;
            Broadcast();
            // An unnamed Ward is announced as "A Ward".
            NotifyClan(clan, "<color=#7CFC00>" + (string.IsNullOrEmpty(oldName) ? "A Ward" : oldName) + " is now called " + wardName + ".</color>", 0L, false);
        }

        /// <summary>
        /// Works the same as CmdRenameWard for Outposts, with the same length limits.
        /// </summary>
        private void CmdRenameOutpost(long peer, long playerId, List<string> args)
        {
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "rename an Outpost")) return;
            if (ClanOutpostFlag.HasRegistrationCollision) {
                Rpc.SendText(peer, "<color=red>That is not one of your Outposts.</color>");
                return;
            }
            if (args.Count < 2 || !long.TryParse(args[0], out long uid)) {
                Rpc.SendText(peer, "Rename an Outpost from the Bases tab.");
                return;
            }
            var outpost = Db.Store.outposts.FirstOrDefault(o => o.clanId == clan.id && o.uid == uid);
            if (outpost == null) { Rpc.SendText(peer, "<color=red>That is not one of your Outposts.</color>"); return; }
            string outpostName = Names.Plain(args[1]);
            if (outpostName.Length > 24) outpostName = outpostName.Substring(0, 24).Trim();
            if (outpostName.Length < 2) { Rpc.SendText(peer, "<color=red>An Outpost name needs at least 2 characters.</color>"); return; }
            // This check's reply names both Wards and Outposts, so an Outpost name can clash with
            // either.
            if (Db.OutpostNameTaken(outpostName, outpost)) {
                Rpc.SendText(peer, "<color=red>A Ward or Outpost called " + outpostName + " already exists. Choose another name.</color>");
                return;
            }
            string oldName = outpost.name;
            outpost.name = outpostName;
            Db.Dirty = true;
            Broadcast();
            NotifyClan(clan, "<color=#7CFC00>" + (string.IsNullOrEmpty(oldName) ? "An Outpost" : oldName) + " is now called " + outpostName + ".</color>", 0L, false);
        }

        /// <summary>
        /// Shows the caller's current raid, its direction, the opponent's tag ("?" if that clan is
        /// gone) and the time until endsAt.
        /// </summary>
        private void CmdRaids(long peer, long playerId)
        {
            var clan = Db.ByPlayer(playerId);
            if (clan == null) { Rpc.SendText(peer, "You are not in a clan."); return; }
            var raid = Db.RaidInvolving(clan.id);
            if (raid == null) { Rpc.SendText(peer, "No raid under way. Start one from the War Map."); return; }
            var other = Db.ById(raid.Other(clan.id));
            Rpc.SendText(peer, (raid.attackerClan == clan.id ? "Raiding " : "Raided by ") +
                $"[{other?.tag ?? "?"}] - {FormatSeconds(raid.endsAt - ClanDatabase.Now())} left.");
        }
    }
}
