using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.I18n;
using ClanWars.Net;
using ClanWars.Util;
using HarmonyLib;
using System.Xml.Serialization;
using Splatform;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>
    /// The server side of the mod. Listens to RPCs from clients, applies the rules,
    /// and pushes the resulting state back out. Everything here runs on the host.
    /// </summary>
    public partial class ClanServer
    {
        // ==================================================================
        //  Clans - everything about a clan as a whole.
        // ==================================================================

        private Raid RaidLocking(Clan clan)
        {
            // Returns the first active raid this clan is in directly or through an alliance with
            // either side. Returns null for a null clan or when there is none.
            if (clan == null) return null;
            foreach (var raid in Db.Store.raids)
            {
                if (raid.State != RaidState.Active) continue;
                if (raid.Involves(clan.id)) return raid;
                // An ally of either side counts as locked by the raid, even though its own id is
                // not on it.
                if (Db.AreAllied(clan, Db.ById(raid.attackerClan)) || Db.AreAllied(clan, Db.ById(raid.defenderClan))) return raid;
            }
            return null;
        }

        /// <summary>
        /// Returns false and stops at the first step that cannot be completed. The clan is then
        /// left in place to be tried again, with the pending save recorded in
        /// _inactivityTradeNeedsSave or _deliveryFinalizationNeedsSave.
        /// </summary>
        private bool DisbandClan(Clan clan, long lastPlayer)
        {
            // A pending battle references clan ids. Do not erase those clan ids before
            // the battle has either completed or been cancelled.
            if (HasPendingBattleSetup(clan.id)) { return false; }
            // Pin the list before removing the last player. This preserves current members
            // and the last player even once they become clanless.
            clan.cleanupMemberIds = clan.members
                .Select(m => m.playerId)
                .Concat(new[] { lastPlayer })
                .Where(id => id != 0L)
                .Distinct()
                .ToList();
            // With cleanupMemberIds, this start time is the cleanup state that SaveInactivityState
            // writes out before anything is removed.
            clan.inactivityCleanupStartedAt = ClanDatabase.Now();
            // Write the cleanup state before disbanding, so a crash in between leaves it
            // to be resumed.
            Db.Dirty = true;
            if (!Db.SaveInactivityState()) return false;
            // ToList copies the matches first, because offers are removed from the same collection
            // inside the loop.
            foreach (var offer in Db.Store.offers
                .Where(o => o.fromClan == clan.id || o.toClan == clan.id)
                .ToList())
            {
                Db.Store.offers.Remove(offer);
                // Only offers sent to this clan from another are refunded, and only while the
                // proposer's goods are held. Offers this clan made are simply dropped.
                if (offer.fromClan != clan.id && ClanDatabase.HoldsProposerGoods(offer))
                    Db.RefundOffer(offer, "counterparty disbanded");
            }
            Db.RetireShipmentsFor(clan.id);
            Db.Dirty = true;
            // Trade state must be on disk before wards and flags are destroyed. If that save
            // fails, the clan id is kept so the save can be retried.
            if (!Db.Save(true))
            {
                _inactivityTradeNeedsSave.Add(clan.id);
                return false;
            }

            var wards = WardClaims.DestroyAllOf(Db, clan, lastPlayer);
            var camps = OutpostClaims.DestroyAllOf(Db, clan, lastPlayer);
            NoteWagerTables();
            Db.Disband(clan);
            // The disband has already happened in memory here. A failed save only flags delivery
            // finalization for a later save and reports false.
            if (!Db.Save(true)) { _deliveryFinalizationNeedsSave = true; return false; }

            Log.Info($"[{clan.tag}] disbanded: {wards} Clan Ward(s) and {camps} Clan Outpost Flag(s) taken down, all its ground released.");
            ReleaseClanlessWagerRelics(ClanDatabase.Now());
            Broadcast();
            return true;
        }

        private void CmdDeclineInvite(long peer, long playerId, List<string> args)
        {
            var clan = args.Count > 0 ? Db.ByTag(args[0]) : null;
            if (clan == null || !clan.invites.Contains(playerId)) return;
            if (!EnsureClanMutable(peer, clan)) return;
            clan.invites.Remove(playerId);
            Db.Dirty = true;
            Rpc.SendText(peer, $"Declined the invitation from [{clan.tag}].");
        }

        // ==================================================================
        //  Beds.
        //
        //  A bed stops being yours when you hold more than the limit allows, or
        //  when the ground it stands on is captured.
        // ==================================================================

        /// <summary>Tell a client which beds are theirs, and where.</summary>
        private void CmdBeds(long peer, long playerId)
        {
            // Read live state, not the registry, so a player sees where beds really stand.
            var now = ClanDatabase.Now();
            // A negative configured cooldown is treated as zero, so no bed ever reports negative
            // rest time.
            var cooldown = Mathf.Max(0f, ModConfig.BedSpawnCooldownSeconds.Value);
            var list = new List<UiBed>();
            var mine = Db.ByPlayer(playerId);
            foreach (var zdo in Beds.OwnedBy(playerId))
            {
                var p = zdo.GetPosition();
                // A bed standing on another clan's ground is not offered, but it is not
                // disowned either.
                if (OnForeignGround(mine, p)) continue;
                // `id` is the bed's ZDOID. The dialog carries it back for us, and we check it.
                list.Add(new UiBed { user = zdo.m_uid.UserID, id = zdo.m_uid.ID, x = p.x, y = p.y, z = p.z,
                    restingFor = Beds.RestLeft(zdo, now, cooldown) });
            }
            Rpc.SendResponse(peer, "beds", Wire.ToJson(list));
        }

        private void CmdBedClaimed(long peer, long playerId, List<string> args)
        {
            // Strings, because the channel flattens everything to text: a uint64 does
            // not survive a double. The claim is validated before it is settled.
            if (args.Count < 2 || playerId == 0) return;
            long user; uint id;
            // Both ids must parse. The user part is signed and the id part is 32-bit unsigned,
            // which together form the ZDOID.
            if (!long.TryParse(args[0], out user) || !uint.TryParse(args[1], out id)) return;
            // A newer claim from the same player replaces the older one. The claim stays open for
            // 10 real-time seconds, measured by Time.realtimeSinceStartup.
            _bedClaims[playerId] = new BedClaim { bed = new ZDOID(user, id), until = Time.realtimeSinceStartup + 10f };
        }

        private void TickBedClaims()
        {
            if (_bedClaims.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            // The loop iterates over a copy because entries are removed while it runs.
            foreach (var kv in _bedClaims.ToList())
            {
                Vector3 at;
                if (!Beds.Validate(kv.Key, kv.Value.bed.UserID, kv.Value.bed.ID, out at))
                {
                    // A claim that does not validate yet is retried on later ticks until its 10
                    // seconds are up, then dropped silently.
                    if (now >= kv.Value.until) _bedClaims.Remove(kv.Key);
                    continue;
                }
                _bedClaims.Remove(kv.Key);
                SettleBedClaim(kv.Key, kv.Value.bed);
            }
        }

        /// <summary>
        /// Record when a bed was claimed, then trim the player's oldest beds down to
        /// the configured limit.
        /// </summary>
        private void SettleBedClaim(long playerId, ZDOID bed)
        {
            var zdo = ZDOMan.instance?.GetZDO(bed);
            if (zdo == null) return;   // the player removed it; nothing to count

            // A zero timestamp means unclaimed. Only the first claim is stamped, so re-claiming a
            // bed does not make it newer when the oldest beds are trimmed.
            if (Beds.ClaimedAt(zdo) == 0)
                Beds.MarkClaimed(zdo, ClanDatabase.Now());

            // The limit. The trimmed beds still stand and belong to nobody.
            var max = Mathf.Max(0, ModConfig.MaxClaimedBeds.Value);
            // A limit of zero or below, negative values included, means no limit.
            if (max <= 0) return;
            var dropped = Beds.TrimTo(playerId, max);
            if (dropped.Count == 0) return;
            // The message is only sent if the player is online. The log line that follows is
            // written either way.
            if (_playerToPeer.TryGetValue(playerId, out var peer))
                Rpc.SendText(peer,
                    $"<color=orange>You may keep {max} beds. " + (dropped.Count == 1
                        ? $"Your oldest, at {Fmt(dropped[0])}, is no longer yours."
                        : $"Your {dropped.Count} oldest are no longer yours.") + "</color>",
                    "The beds still stand. They belong to nobody until somebody claims them again.");
            Log.Info($"A player's bed claims were trimmed to {max}; {dropped.Count} let go.");
        }

        /// <summary>Prove a bed is yours and still lies where we said it does, and answer.</summary>
        private void CmdBedSpawn(long peer, long playerId, List<string> args)
        {
            // The ids come back as strings, because the RPC channel flattens everything
            // it cannot name. A uint64 does not survive a double.
            long user;
            uint id;
            if (args.Count >= 2
                && long.TryParse(args[0], out user)
                && uint.TryParse(args[1], out id)
                && Beds.Validate(playerId, user, id, out var at))
            {
                // A bed may be yours yet stand on ground another clan holds. Do not wake
                // the player in it.
                if (OnForeignGround(Db.ByPlayer(playerId), at))
                {
                    var resp = new TextResponse();
                    resp.lines.Add("That bed stands on ground another clan holds. You cannot wake in it.");
                    Rpc.SendResponse(peer, "bed_no", Wire.ToJson(resp));
                    return;
                }
                // Validate already confirmed this bed, so the lookup is expected to find it.
                // RestLeft and MarkWoke still receive whatever the lookup returns.
                var candidate = ZDOMan.instance?.GetZDO(new ZDOID(user, id));
                var now = ClanDatabase.Now();
                long resting = Beds.RestLeft(candidate, now,
                    Mathf.Max(0f, ModConfig.BedSpawnCooldownSeconds.Value));
                // Rest time is counted from the last wake recorded by MarkWoke below, not from
                // when the bed was claimed.
                if (resting > 0L)
                {
                    var resp = new TextResponse();
                    resp.lines.Add($"That bed is still resting. {FormatSeconds(resting)} before you can wake in it again.");
                    Rpc.SendResponse(peer, "bed_no", Wire.ToJson(resp));
                    return;
                }

                // This record starts the resting period. Claiming a bed does not start it.
                Beds.MarkWoke(candidate, now);
                Rpc.SendResponse(peer, "bed_ok", Wire.ToJsonPoint(at.x, at.y, at.z));
                return;
            }
            // This is reached when there are too few arguments, an id does not parse, or the bed
            // fails validation.
            var no = new TextResponse();
            no.lines.Add("That bed is no longer yours to wake in.");
            Rpc.SendResponse(peer, "bed_no", Wire.ToJson(no));
        }

        /// <summary>Somebody else holds the ground this lies on.</summary>
        private bool OnForeignGround(Clan mine, Vector3 at)
        {
            // Ground that no clan holds is never foreign.
            var holder = HolderOfGround(at);
            return holder != null
                && (mine == null || (holder != mine.id && !Db.AreAllied(mine, Db.ById(holder))));
        }

        // ==================================================================
        //  Raids.
        //
        //  Walking onto ground another clan holds is not a crime, so nothing
        //  here records trespass. Capturing is what decides who holds what.
        // ==================================================================

        /// <summary>Has anybody from this clan been near enough to count as defending?</summary>
        private bool AnyMemberWithin(Clan clan, Vector3 flatPoint, float radius)
        {
            foreach (var m in clan.members)
            {
                // With peaceful clans enabled, non-combatant members never count as defenders.
                if (ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(m.playerId)) continue;
                // Only online members with a live position count, and only while outdoors.
                // Distance is measured on the ground plane against the already flattened point.
                if (_playerToPeer.TryGetValue(m.playerId, out var peer)
                    && TryLivePosition(peer, m.playerId, out var p)
                    && !Character.InInterior(p)
                    && Vector3.Distance(p.Flat(), flatPoint) <= radius) return true;
            }
            return false;
        }

        /// <summary>Is any member of the clan even logged on?</summary>
        private bool AnyMemberOnline(Clan clan)
        {
            foreach (var m in clan.members)
            {
                // The same combatant filter applies here, so a clan whose only online members are
                // peaceful counts as offline.
                if (ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(m.playerId)) continue;
                if (_playerToPeer.ContainsKey(m.playerId)) return true;
            }
            return false;
        }

        private Vector3 PositionOf(long peer, long playerId, Vector3 fallback)
        {
            var np = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            // The peer's reference position is used when a network peer exists. Otherwise the
            // local player is used, and finally the caller's fallback.
            if (np != null) return np.m_refPos;

            // A host playing on its own server has no peer for itself.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId)
                return Player.m_localPlayer.transform.position;
            return fallback;
        }

        /// <summary>A Clan Ward was captured: hand it, its beds and its posts over, and end the raid.</summary>
        private void CompleteCapture(Raid raid, Clan attacker, Clan defender, WardClaim claim)
        {
            // The player who declared the raid receives the claim. If that player is no longer a
            // member, the highest-ranked member receives it. This can be null for an empty clan.
            var leader = attacker.members.FirstOrDefault(m => m.playerId == raid.declaredBy)
                ?? attacker.members.OrderByDescending(m => m.rank).FirstOrDefault();
            WardClaims.Transfer(claim, attacker, leader);
            claim.name = Db.NewWardName(attacker);
            Db.ShiftWardLimit(attacker, 1);
            Db.ShiftWardLimit(defender, -1);
            // Both clans are told their new limits only when the attacker's limit is positive.
            // When it is zero or below, neither clan hears anything.
            if (Db.WardLimit(attacker) > 0)
            {
                NotifyClan(attacker, $"<color=#7CFC00>Your clan may now hold {WardCount(Db.WardLimit(attacker))}.</color>", 0L, false);
                NotifyClan(defender, $"<color=orange>Your clan may now hold {WardCount(Db.WardLimit(defender))}.</color>", 0L, false);
            }

            var middle = new Vector3(claim.x, 0f, claim.z);
            // The radius is at least 1, so a zero or negative config still clears beds and posts
            // at the centre.
            var radius = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            int beds = Beds.ClearNear(middle, radius);
            if (beds > 0)
                NotifyClan(defender, $"<color=red>{beds} bed(s) inside the captured base no longer belong to anyone.</color>", 0L, false);
            TakePostsOn(defender, middle, radius, "base");
            EndRaid(raid, RaidState.AttackerVictory);
            Log.Info($"[{attacker.tag}] captured a Ward of [{defender.tag}].");
        }

        private static string WardCount(int n)
        {
            // Chooses the singular key only for exactly 1. Zero and every other number use the
            // plural key.
            return ClanWars.I18n.LocalizationRuntime.SourceText(n == 1 ? "ui.format.count.wards.one" : "ui.format.count.wards.many",
                new System.Collections.Generic.Dictionary<string, string> { ["number"] = n.ToString(CultureInfo.InvariantCulture) });
        }

        /// <summary>A Clan Outpost Flag was captured: hand it, its beds and its posts over, and end the raid.</summary>
        private void CompleteCampCapture(Raid raid, Clan attacker, Clan defender, Outpost camp)
        {
            var leader = attacker.members.FirstOrDefault(m => m.playerId == raid.declaredBy)
                ?? attacker.members.OrderByDescending(m => m.rank).FirstOrDefault();
            OutpostClaims.Transfer(camp, attacker, leader);
            camp.name = Db.NewOutpostName(attacker);

            var radius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
            var middle = new Vector3(camp.x, 0f, camp.z);
            int beds = Beds.ClearNear(middle, radius);
            if (beds > 0)
                NotifyClan(defender, $"<color=red>{beds} bed(s) in the captured camp no longer belong to anyone.</color>", 0L, false);
            TakePostsOn(defender, middle, radius, "camp");
            EndRaid(raid, RaidState.AttackerVictory);
            Log.Info($"[{attacker.tag}] captured a Clan Outpost of [{defender.tag}].");
        }

        /// <summary>
        /// A Clan Ward or a Clan Outpost Flag under raid was broken. We hold the raid
        /// open until the winners' own mark is raised on the same spot, so the
        /// announcement says what really happened: the winning clan raised, it did not
        /// merely destroy. Returns true if this was the raid on that claim.
        /// </summary>
        internal bool KeepBrokenInRaid(ZDO zdo)
        {
            // Bail out while the server itself is taking claims down, or while the store cannot be
            // read or is awaiting economic recovery. In those states a broken ward or flag is not
            // held open for a raid.
            if (zdo == null || WardClaims.ServerTakedown > 0 || Db.Unreadable || Db.EconomicRecoveryRequired) return false;
            int prefab = zdo.GetPrefab();
            // Outpost is tested first. The ward test only runs when this is not an outpost flag.
            bool outpost = ClanOutpostFlag.IsAvailable && prefab == ClanOutpostFlag.Hash;
            bool ward = !outpost && ClanWard.IsAvailable && prefab == ClanWard.Hash;
            if (!ward && !outpost) return false;          // neither a Clan Ward nor a Clan Outpost Flag

            var id = zdo.m_uid;
            var raid = Db.Store.raids.FirstOrDefault(r =>
                r.State == RaidState.Active && r.onOutpost == outpost
                && r.wardUser == id.UserID && r.wardId == id.ID);
            if (raid == null) return false;               // no raid on this claim
            // Either clan may already be gone. In that case the break is not held open.
            if (Db.ById(raid.attackerClan) == null || Db.ById(raid.defenderClan) == null)
                return false;

            // It must still be the claim the raid is about. Anything else is a decoy.
            var still = outpost
                ? Db.Store.outposts.FirstOrDefault(o => o.SameFlag(id.UserID, id.ID))?.clanId
                : Db.FindClaim(id.UserID, id.ID)?.clanId;
            // Comparing the current holder to the defender also rejects a claim that has changed
            // hands or is no longer registered.
            if (still != raid.defenderClan) return false;

            // Only one pending mark per raid. A second break report for the same raid before the
            // next raise pass does not queue a duplicate replacement.
            if (_brokenMarks.All(b => b.raidId != raid.id))
                _brokenMarks.Add(new BrokenMark { raidId = raid.id, prefab = prefab,
                    at = zdo.GetPosition(), rotation = zdo.GetRotation(), was = id });
            return true;
        }

        /// <summary>Raise the winners' marks where the losers' stood, and wake the raid.</summary>
        private void RaiseBrokenMarks()
        {
            if (_brokenMarks.Count == 0) return;
            // Snapshot and clear first. Anything added while marks are being raised waits for the
            // next pass instead of changing the list under the loop.
            var marks = _brokenMarks.ToList();
            _brokenMarks.Clear();

            foreach (var m in marks)
            {
                var raid = Db.Store.raids.FirstOrDefault(r => r.id == m.raidId);
                if (raid == null || raid.State != RaidState.Active) continue;

                var attacker = Db.ById(raid.attackerClan);
                var defender = Db.ById(raid.defenderClan);
                if (attacker == null || defender == null) continue;

                var claim = raid.onOutpost ? null : Db.FindClaim(m.was.UserID, m.was.ID);
                var camp = raid.onOutpost
                    ? Db.Store.outposts.FirstOrDefault(o => o.SameFlag(m.was.UserID, m.was.ID)) : null;
                // Neither a ward claim nor an outpost record still carries the broken object's id,
                // so there is nothing to hand over. The mark is dropped and the raid is left as it
                // is.
                if (claim == null && camp == null) continue;   // somebody else removed it

                // If the new mark cannot be made, leave the raid as it is and say so.
                ZDO zdo;
                try
                {
                    zdo = ZDOMan.instance.CreateNewZDO(m.at, m.prefab);
                    zdo.Persistent = true;

                    // Copy the network settings the prefab's own view would give it.
                    var prefabZnv = ZNetScene.instance != null
                        ? ZNetScene.instance.GetPrefab(m.prefab)?.GetComponent<ZNetView>() : null;
                    if (prefabZnv != null)
                    {
                        zdo.Type = prefabZnv.m_type;
                        zdo.Distant = prefabZnv.m_distant;
                    }
                    // Prefab and rotation are set after Type and Distant are copied from the
                    // prefab's own ZNetView, when one is found.
                    zdo.SetPrefab(m.prefab);
                    zdo.SetRotation(m.rotation);
                }
                catch (Exception e)
                {
                    Log.Warn($"Could not raise the winners' {Mark(raid)} where the broken one stood: {e.Message}");
                    continue;
                }

                // Maps the broken object's id to the replacement's, so stored references to the
                // old ward or flag follow it to the new one.
                var copied = new Dictionary<(long, uint), (long, uint)>
                {
                    [(m.was.UserID, m.was.ID)] = (zdo.m_uid.UserID, zdo.m_uid.ID)
                };

                if (claim != null)
                {
                    // A zero uid means the claim has no stable id yet. One is issued so the
                    // replacement object can be stamped with it and found again.
                    if (claim.uid == 0) claim.uid = StableIds.New();
                    StableIds.Write(zdo, claim.uid);
                    claim.wardUser = zdo.m_uid.UserID;
                    claim.wardId = zdo.m_uid.ID;
                    Db.RemapWardRefs(copied);

                    Log.Info($"[{attacker.tag}] broke a Ward of [{defender.tag}]; theirs rises in its place.");
                    CompleteCapture(raid, attacker, defender, claim);
                }
                else
                {
                    if (camp.uid == 0) camp.uid = StableIds.New();
                    StableIds.Write(zdo, camp.uid);
                    camp.flagUser = zdo.m_uid.UserID;
                    camp.flagId = zdo.m_uid.ID;
                    Db.RemapOutpostRefs(copied);

                    Log.Info($"[{attacker.tag}] broke a Clan Outpost Flag of [{defender.tag}]; theirs rises in its place.");
                    CompleteCampCapture(raid, attacker, defender, camp);
                }
                // Owner is cleared only after the capture is settled. This is also skipped when
                // creating the object threw, because that case already continued.
                zdo.SetOwner(0);
            }
        }


        /// <summary>
        /// Trade posts a clan set inside ground it just lost are lost with it.
        /// </summary>
        private void TakePostsOn(Clan defender, Vector3 middle, float radius, string what)
        {
            var lost = defender.tradePosts
                .Where(p => p != null && p.set
                    && Vector3.Distance(new Vector3(p.x, 0f, p.z), middle) <= radius)
                .ToList();
            if (lost.Count == 0) return;
            foreach (var p in lost) defender.tradePosts.Remove(p);

            NotifyClan(defender,
                $"<color=red>Lost with the {what}: trade post {string.Join(", ", lost.Select(p => p.Label).ToArray())}.</color>",
                0L, false);
        }

        /// <summary>End a raid, say so, and notify both sides.</summary>
        private void EndRaid(Raid raid, RaidState outcome)
        {
            raid.State = outcome;
            raid.endsAt = ClanDatabase.Now();
            // On a victory the capture progress and capturing clan are kept, so what is logged and
            // announced is the finished siege.
            if (outcome != RaidState.AttackerVictory)
            {
                // Nothing changed hands, so the siege restarts from empty. (Kept on a
                // victory: that record is what the message below reports.)
                raid.captureProgress = 0f;
                raid.capturingClan = null;
            }
            raid.announcedEnd = true;
            Db.Dirty = true;
            _pushPending = true;
            Db.LogRaid(raid);
            // Protection runs before the announcement and awards, so it applies on every outcome.
            ApplyDefenderProtection(raid);
            // Deeds are recorded for captures and destructions only. Defender wins and other
            // endings leave them untouched.
            if (outcome == RaidState.AttackerVictory || outcome == RaidState.WardDestroyed)
                DeedsOnCaptured(Db.ById(raid.defenderClan), Db.ById(raid.attackerClan), raid.endsAt);
            AnnounceRaid(raid);
            AwardRaid(raid);
            NoteRaidForRecap(raid);
            Broadcast();
        }

        private void ApplyDefenderProtection(Raid raid)
        {
            var defender = raid != null ? Db.ById(raid.defenderClan) : null;
            if (defender == null) return;
            var now = ClanDatabase.Now();
            var cooldown = EffectiveSeconds(ModConfig.RaidCooldownSeconds.Value);
            defender.lastRaidedAt = now;
            // A zero or negative cooldown clears protection instead of setting a deadline in the
            // past.
            defender.protectedUntil = cooldown > 0L ? SafeDeadline(now, cooldown) : 0L;
            Db.Dirty = true;
            if (defender.protectedUntil > now)
                NotifyClan(defender,
                    $"<color=#E8E8E8>Your clan is protected from new raids for {FormatSeconds(cooldown)}, until {Utc(defender.protectedUntil)}. Successfully initiating a raid ends this protection.</color>",
                    0L, false);
        }

        /// <summary>Say how a raid went, to both clans.</summary>
        private void AnnounceRaid(Raid raid)
        {
            var attacker = Db.ById(raid.attackerClan);
            var defender = Db.ById(raid.defenderClan);
            if (attacker == null || defender == null) return;

            string what = Mark(raid), where = Place(raid);
            switch (raid.State)
            {
                case RaidState.Active:
                    // This reads as the time left in the raid because, while a raid is active,
                    // endsAt holds its deadline.
                    var raidTimeLeft = FormatSeconds(raid.endsAt - ClanDatabase.Now());
                    var capture = FormatSeconds(CaptureSeconds(raid.onOutpost));
                    // Clamped at zero, so an expired shield reads as none and the shield sentence
                    // is left out.
                    long shielded = Math.Max(0L, raid.shieldUntil - ClanDatabase.Now());
                    string noShield = shielded > 0L
                        ? $" The camp is shielded for {FormatSeconds(shielded)}: nobody may enter it, and nothing on it can be harmed or taken until that runs out."
                        : "";
                    AnnounceToClan(attacker,
                        $"Your raid on [{defender.tag}] has begun!",
                        $"<color=#FFB000>The raid on [{defender.tag}] has begun. Capture their {what} within {raidTimeLeft} - hold it for {capture} without a break.{noShield}</color>");
                    AnnounceToClan(defender,
                        $"[{attacker.tag}] is raiding your {where}!",
                        $"<color=red>[{attacker.tag}] has started a raid on your {where}. Keep them off your {what} for {raidTimeLeft} and the {where} is yours.{noShield}</color>");
                    break;
                case RaidState.AttackerVictory:
                    AnnounceToClan(attacker,
                        $"Victory! The {where} of [{defender.tag}] is yours",
                        $"<color=#7CFC00>You captured the {what} of [{defender.tag}]. The {where}, its territory and everything in it now belong to your clan.</color>");
                    AnnounceToClan(defender,
                        $"Your {where} has fallen to [{attacker.tag}]",
                        $"<color=red>[{attacker.tag}] captured your {what}. The {where} and everything in it now belong to them.</color>");
                    break;
                case RaidState.DefenderVictory:
                    AnnounceToClan(attacker,
                        $"The raid on [{defender.tag}] has failed",
                        $"<color=orange>Time is up. [{defender.tag}] held their {what}, so the defenders win. Their {where} is protected again.</color>");
                    AnnounceToClan(defender,
                        $"You held! [{attacker.tag}]'s raid is over",
                        $"<color=#7CFC00>Time is up and your {what} held - the defenders win. Your {where} is protected again.</color>");
                    break;
                case RaidState.WardDestroyed:
                    AnnounceToClan(attacker,
                        $"Victory! You destroyed the {what} of [{defender.tag}]",
                        $"<color=#7CFC00>The {what} of [{defender.tag}] is destroyed. Its land belongs to nobody now.</color>");
                    AnnounceToClan(defender,
                        $"[{attacker.tag}] destroyed your {what}",
                        $"<color=red>[{attacker.tag}] destroyed your {what}. That {where} is no longer claimed.</color>");
                    break;
                default:
                    AnnounceToClan(attacker,
                        "The raid has ended",
                        $"<color=orange>The raid on [{defender.tag}] ended: the {what} is no longer theirs to fight over.</color>");
                    AnnounceToClan(defender,
                        "The raid has ended",
                        $"<color=orange>The raid by [{attacker.tag}] ended: the {what} is no longer yours to defend.</color>");
                    break;
            }

            Discord?.OnRaidState(raid, attacker, defender);
            TellServerRaidResult(raid, attacker, defender);
        }

        /// <summary>
        /// The in-game feed's version of the result. Only players who are in
        /// neither clan hear it - the clans have their own.
        /// </summary>
        private void TellServerRaidResult(Raid raid, Clan attacker, Clan defender)
        {
            string story;
            switch (raid.State)
            {
                case RaidState.AttackerVictory:
                    story = raid.onOutpost
                        ? $"<color=#FFD37A>[{attacker.tag}] captured a camp from [{defender.tag}].</color>"
                        : $"<color=#FFD37A>[{attacker.tag}] captured a base from [{defender.tag}].</color>";
                    break;
                case RaidState.DefenderVictory:
                    story = raid.onOutpost
                        ? $"<color=#FFD37A>[{defender.tag}] held their camp against [{attacker.tag}].</color>"
                        : $"<color=#FFD37A>[{defender.tag}] held their base against [{attacker.tag}].</color>";
                    break;
                case RaidState.WardDestroyed:
                    story = raid.onOutpost
                        ? $"<color=#FFD37A>[{attacker.tag}] destroyed a Clan Outpost Flag of [{defender.tag}].</color>"
                        : $"<color=#FFD37A>[{attacker.tag}] destroyed a Clan Ward of [{defender.tag}].</color>";
                    break;
                default:
                    // Any other state, Active included, is not reported to bystanders.
                    return;
            }
            // Members of either clan are skipped because AnnounceRaid already told them directly.
            foreach (var kv in _playerToPeer.ToList())
            {
                if (attacker.Find(kv.Key) != null) continue;
                if (defender.Find(kv.Key) != null) continue;
                Rpc.SendText(kv.Value, story);
            }
        }

        /// <summary>Tell every online member of a clan.</summary>
        private void AnnounceToClan(Clan clan, string headline, string detail)
        {
            var json = Wire.ToJson(new TextResponse { lines = { headline, detail } });
            foreach (var m in clan.members)
                if (_playerToPeer.TryGetValue(m.playerId, out var peer))
                    Rpc.SendResponse(peer, "announce", json);
        }

        /// <summary>The character a peer is actually playing.</summary>
        private static long TruePlayerOf(long peer)
        {
            var zn = ZNet.instance;
            if (zn == null) return 0;
            var np = zn.GetPeer(peer);
            if (np != null)
            {
                // The peer's character object says which character they are.
                var character = ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(np.m_characterID) : null;
                // A peer whose character object is not found resolves to 0 rather than to some
                // other player.
                if (character == null) return 0L;
                return character.GetLong(ZDOVars.s_playerID, 0L);
            }
            // A host playing on its own server has no network peer, so the local player stands in
            // only for the server's own peer id.
            var localPeer = Origin.ServerPeerId();
            var local = localPeer != 0L && peer == localPeer ? Player.m_localPlayer : null;
            return local != null ? local.GetPlayerID() : 0L;
        }
    }
}
