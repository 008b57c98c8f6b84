/*
 * Runs the server's raid-side work: Scout Raven missions, discovery of other clans' Wards and
 * camps, the claims shown to each player, and the timed capture of a raided Ward or Flag.
 * TickRavens waits for each mission's endsAt, then calls ScanArea, which goes through
 * DiscoverWard, and then CompleteRaven, which reports the keys that DiscoverWard put into the
 * mission's found list. Fee receipts are written into the origin Ward. ReconcileRavenFees later
 * drops fee-marked missions with no receipt and takes back their finds through ForgetRavenFinds.
 * TickCaptures counts fighters with CountSides, moves each active raid's progress and announces
 * changes through AnnounceControl. These parts share Db.Store, the _playerToPeer map and the
 * _pushPending flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        // -- Scout Raven lifecycle ----------------------------------------------------------

        /// <summary>Records the mission id in the Ward's receipt list, keeping only the receipts
        /// whose missions still exist.</summary>
        /// <param name="ward">The claimed Ward's ZDO.</param>
        /// <param name="missionId">The Scout Raven mission being recorded.</param>
        /// <param name="why">Set to the reason on failure, for the dropped-Raven warning.</param>
        private bool WriteRavenReceipt(ZDO ward, string missionId, out string why)
        {
            // The default reason is set first so that each early false return carries one. Only
            // the in-use case replaces it.
            why = "the Ward's store could not be written";
            if (ward == null || WorldSaveContext.Blocked) return false;
            if (StableIds.InUse(ward)) { why = "someone has the Ward's store open"; return false; }
            // Old receipts are kept only if a mission with that id is still in the store. The id
            // set is built once, when the Contains delegate is made. Example: the stored value is
            // "a;b;c", only missions a and c remain, and the new id is d, so the result is
            // "a;c;d".
            string received = string.Join(";", RavenReceipts(ward).Where(Db.Store.ravens.Select(r => r.id).ToHashSet().Contains).ToArray());
            // With no surviving receipts, the value is just the new id, so it never starts with a
            // separator.
            var receipt = received.Length == 0 ? missionId : received + ";" + missionId;
            try
            {
                // This session takes ownership of the Ward for the write, and ownership is set
                // back to 0 afterwards.
                ward.SetOwner(ZDOMan.GetSessionID());
                ward.Set(RavenFeesKey, receipt);
                ward.SetOwner(0);
                return true;
            }
            catch (Exception e) { Log.Warn("Could not write a Scout Raven's receipt into its Ward: " + e.Message); return false; }
        }

        /// <summary>Once per session, drops every fee-marked Scout Raven whose Ward holds no receipt
        /// for it: the world was not saved after its feathers were taken, so they are still there.</summary>
        private void ReconcileRavenFees()
        {
            // The flag is set before the loop, so any later call in the session returns at once.
            if (_ravenFeesReconciled) return;
            _ravenFeesReconciled = true;
            // Only missions that cost feathers and carry the fee mark are checked. ToList takes a
            // copy because the loop removes items from the store.
            foreach (var m in Db.Store.ravens.Where(r => r.cost > 0 && r.id != null && r.id.StartsWith(RavenFeeMark, StringComparison.Ordinal)).ToList())
            {
                var claim = Db.FindClaim(m.originWardUser, m.originWardId);
                var zdo = claim != null ? WardClaims.ZdoOf(claim) : null;
                // A mission is kept when its Ward can't be found, since there is nothing to check
                // against, and also when the Ward holds its receipt.
                if (zdo == null || RavenReceipts(zdo).Contains(m.id)) continue;
                Db.Store.ravens.Remove(m);
                // Only a completed mission has written discoveries, so only then are its finds
                // taken back and counted for the warning.
                var found = m.State == RavenState.Completed ? ForgetRavenFinds(m) : 0;
                Db.Dirty = true;
                _pushPending = true;
                Log.Warn("A Scout Raven of clan " + m.clanId + " was dropped" + (found > 0 ? " with the " + found + " place(s) it found" : "") + ": the world was not saved after its " + m.cost + " feathers were taken, so they are still in its Ward.");
            }
        }

        /// <summary>Takes back the places a Scout Raven wrote into the Clan's own record.</summary>
        /// <returns>How many places were taken back.</returns>
        private int ForgetRavenFinds(RavenMission m)
        {
            // A missing clan or an empty found list takes nothing back and returns 0.
            var clan = Db.ById(m.clanId);
            if (clan == null || m.found.Count == 0) return 0;
            // A mission without its own radius falls back to the largest configured radius, the
            // same rule ScanArea uses. The extra 1 in the distance test below gives some slack at
            // the edge.
            float r = m.radius > 0 ? m.radius : ModConfig.RavenRadii().Max();
            var c = new Vector2(m.destX, m.destZ);
            // Only the discoveries this Mission wrote: the earliest within five seconds of
            // completion, by where and when rather than by any link the store does not have.
            var taken = clan.knownWards
                .Where(k => k.discoveredAt >= m.completedAt && k.discoveredAt <= m.completedAt + 5 && Vector2.Distance(new Vector2(k.x, k.z), c) <= r + 1f)
                .OrderBy(k => k.discoveredAt).Take(m.found.Count).ToList();
            // Example: completedAt is 1000 and found holds 2 keys. Entries in range were
            // discovered at 1000, 1003 and 1007. The one at 1007 is outside the five-second
            // window, so the entries at 1000 and 1003 are removed and 2 is returned.
            foreach (var k in taken) clan.knownWards.Remove(k);
            return taken.Count;
        }

        public static string Roman(int slot) { string[] n = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" }; return slot >= 0 && slot < n.Length ? n[slot] : (slot + 1).ToString(); }

        private void TickRavens()
        {
            // Now() is in seconds, matching the five-second window used in ForgetRavenFinds.
            long now = ClanDatabase.Now();
            foreach (var m in Db.Store.ravens.ToList())
            {
                if (m.State != RavenState.Wandering)
                {
                    // A mission that is not wandering is kept for 1800 seconds (30 minutes) after
                    // completedAt and then removed.
                    if (now - m.completedAt > 1800) { Db.Store.ravens.Remove(m); Db.Dirty = true; }
                    continue;
                }
                var clan = Db.ById(m.clanId);
                // A mission whose clan no longer exists is removed without a report.
                if (clan == null) { Db.Store.ravens.Remove(m); Db.Dirty = true; continue; }
                if (now < m.endsAt) continue;
                // The scan must come before completion, because CompleteRaven reports the found
                // list that the scan fills.
                ScanArea(m, clan);
                CompleteRaven(m, clan, now);
            }
        }

        private void ScanArea(RavenMission m, Clan clan)
        {
            float radius = m.radius > 0 ? m.radius : ModConfig.RavenRadii().Max();
            var centre = new Vector2(m.destX, m.destZ);
            // The holds are copied to a list before the loop runs.
            foreach (var h in Holds().ToList())
            {
                // The raven's own clan is skipped, and so is any hold whose clan no longer exists.
                if (h.clanId == clan.id || Db.ById(h.clanId) == null) continue;
                if (Vector2.Distance(new Vector2(h.x, h.z), centre) > radius) continue;
                // Only a first discovery is logged. A rediscovery just refreshes the existing
                // entry and returns false.
                if (DiscoverWard(clan, h, DiscoverySource.Raven, null, m))
                    Log.Info(ClanWars.I18n.LocalizationRuntime.Diagnostic("diagnostic.server.raven_found", new Dictionary<string, string>
                    {
                        ["tag"] = clan.tag,
                        ["slot"] = Roman(m.slot),
                        ["hold"] = h.named ? h.name : (ClanWars.I18n.LocalizationRuntime.ByKey(h.camp ? "server.clanserver.a_clan_outpost" : "server.clanserver.a_ward")),
                    }));
            }
            // The whole area is scanned in one pass, so the mission is marked fully scanned
            // straight away.
            m.scannedTo = 1f;
            Db.Dirty = true;
        }

        private IEnumerable<Hold> Holds()
        {
            // Claims come first and then outposts. Each kind is left out entirely while its
            // registration collision flag is set.
            if (!ClanWard.HasRegistrationCollision) foreach (var c in Db.Store.claims) yield return Hold.Of(c);
            if (!ClanOutpostFlag.HasRegistrationCollision) foreach (var o in Db.Store.outposts) yield return Hold.Of(o);
        }

        private bool DiscoverWard(Clan clan, Hold hold, DiscoverySource source, string by, RavenMission mission)
        {
            // A hold is identified by the pair of wardUser and wardId.
            var already = clan.knownWards.FirstOrDefault(k => k.wardUser == hold.user && k.wardId == hold.id);
            // Refresh on rediscovery: the owner and the position may have moved since,
            // otherwise the War Map shows the old place forever.
            if (already != null)
            {
                already.clanId = hold.clanId; already.x = hold.x; already.z = hold.z; already.onOutpost = hold.camp;
                // False tells callers that nothing new was found, so nothing is logged, recorded
                // or announced.
                return false;
            }
            clan.knownWards.Add(new KnownWard
            {
                wardUser = hold.user, wardId = hold.id, clanId = hold.clanId,
                x = hold.x, z = hold.z, onOutpost = hold.camp, discoveredAt = ClanDatabase.Now(),
            });
            Db.Dirty = true;
            _pushPending = true;
            var owner = Db.ById(hold.clanId);
            string who = owner != null ? "[" + owner.tag + "] " + owner.name : "another clan";
            // When the owner is allied with the discovering clan, the wording changes to "Allied"
            // and "your ally".
            bool fromAlly = owner != null && Db.AreAllied(clan, owner);
            if (fromAlly) who = "your ally " + who;
            if (source == DiscoverySource.Raven && mission != null)
            {
                // A raven's find is not announced at this point. Its key is added once to the
                // mission, and CompleteRaven reports it on return.
                var key = RavenMission.Key(hold.user, hold.id);
                if (!mission.found.Contains(key)) mission.found.Add(key);
            }
            else
            {
                // A find from any other source is announced at once. A null or empty discoverer
                // name uses the localized unknown-discoverer text.
                AnnounceToClan(clan, (fromAlly ? "Allied " : "Enemy ") + hold.What + " discovered",
                    by == null || by.Length == 0
                    ? ClanWars.I18n.LocalizationRuntime.SourceText("server.clanserver.unknown_discoverer", new Dictionary<string, string>
                    {
                        ["what"] = hold.What, ["whose"] = who,
                    })
                    : "<color=#FFB000>" + by + " has discovered a " + hold.What + " belonging to " + who + ". It is on your War Map.</color>");
            }
            return true;
        }

        private void TickDiscovery()
        {
            if (Time.realtimeSinceStartup < _nextDiscovery) return;
            // The next check is scheduled in real time, at least 1 second later, whatever the
            // configured interval.
            _nextDiscovery = Time.realtimeSinceStartup + Mathf.Max(1f, ModConfig.PlayerWardDiscoveryCheckIntervalSeconds.Value);
            float radius = Mathf.Max(0f, ModConfig.PlayerWardDiscoveryRadius.Value);
            // A radius of 0 or less turns player discovery off. With no claims and no outposts
            // there is nothing to find.
            if (radius <= 0f || (Db.Store.claims.Count == 0 && Db.Store.outposts.Count == 0)) return;
            // Squared distances save a square root in the inner loop. Example: a radius of 30
            // gives 900. A hold at dx 20 and dz 25 gives 400 + 625 = 1025, so it is skipped.
            float r2 = radius * radius;
            foreach (var pair in _playerToPeer.ToList())
            {
                var clan = Db.ByPlayer(pair.Key);
                // Players without a clan, or without a live position, are skipped.
                if (clan == null || !TryLivePosition(pair.Value, pair.Key, out var p)) continue;
                string by = NameOf(clan, pair.Key);
                foreach (var h in Holds())
                {
                    if (h.clanId == clan.id) continue;
                    float dx = h.x - p.x, dz = h.z - p.z;
                    // Holds the clan already knows are skipped before DiscoverWard, so player
                    // discovery doesn't refresh their entries.
                    if (dx * dx + dz * dz > r2 || clan.knownWards.Any(k => k.wardUser == h.user && k.wardId == h.id)) continue;
                    var owner = Db.ById(h.clanId);
                    // Holds whose owning clan is gone are not discovered. A false return also
                    // skips the log.
                    if (owner == null || !DiscoverWard(clan, h, DiscoverySource.Player, by, null)) continue;
                        Log.Info(ClanWars.I18n.LocalizationRuntime.Diagnostic("diagnostic.server.discovered", new Dictionary<string, string>
                        {
                            ["tag"] = clan.tag,
                            ["owner"] = owner.tag,
                            ["hold"] = h.named ? h.name : (ClanWars.I18n.LocalizationRuntime.ByKey(h.camp ? "server.clanserver.a_clan_outpost" : "server.clanserver.a_ward")),
                            ["player"] = string.IsNullOrEmpty(by) ? ClanWars.I18n.LocalizationRuntime.ByKey("server.clanserver.a_clanmate") : by,
                            ["distance"] = Mathf.RoundToInt(Mathf.Sqrt(dx * dx + dz * dz)).ToString(CultureInfo.InvariantCulture),
                            ["radius"] = Mathf.RoundToInt(radius).ToString(CultureInfo.InvariantCulture),
                        }));
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the player is not a member or has no name. DiscoverWard
        /// treats that as an unknown discoverer.
        /// </summary>
        private static string NameOf(Clan clan, long playerId)
        {
            var m = clan.Find(playerId);
            return m == null ? "" : (m.name ?? "");
        }

        private void CompleteRaven(RavenMission m, Clan clan, long now)
        {
            // The state is marked completed before the report is built. TickRavens then removes
            // the mission 1800 seconds after completedAt.
            m.State = RavenState.Completed;
            m.completedAt = now;
            Db.Dirty = true;
            _pushPending = true;

            var lines = new List<string>();
            int rivals = 0;
            foreach (var key in m.found)
            {
                // Each found key is looked up again in the clan's known list. A key whose entry
                // has been pruned, or whose owner clan is gone, adds no line.
                var w = clan.knownWards.FirstOrDefault(x => RavenMission.Key(x.wardUser, x.wardId) == key);
                var owner = w != null ? Db.ById(w.clanId) : null;
                if (owner != null) lines.Add(ClanWars.I18n.LocalizationRuntime.SourceText(w.onOutpost ? "server.raven.found_camp" : "server.raven.found_base", new Dictionary<string, string>
                {
                    ["tag"] = owner.tag,
                    ["name"] = ClanWars.Util.Names.Plain(owner.name),
                }));
                // Only found holds that belong to clans neither this one nor allied with it count
                // as rivals for DeedsOnRavenFound.
                if (owner != null && owner.id != clan.id && !Db.AreAllied(clan, owner)) rivals++;
            }

            DeedsOnRavenFound(clan, rivals, now);
            // There are three reports: a list when lines exist, a "gone" text when keys were found
            // but none still resolve, and a "none" text when nothing was found.
            AnnounceToClan(clan, ClanWars.I18n.LocalizationRuntime.SourceText("server.clanserver.scout_raven_returned.37cc8aa3"),
                ClanWars.I18n.LocalizationRuntime.SourceText(lines.Count > 0 ? "server.raven.found_report" : (m.found.Count > 0 ? "server.raven.found_gone" : "server.raven.found_none"),
                new Dictionary<string, string> { ["number"] = Roman(m.slot), ["found"] = string.Join("\n", lines.ToArray()) }));
        }

        /// <summary>Drops the Wards and camps a clan knows of that are no longer there.</summary>
        private void PruneKnownWards()
        {
            foreach (var clan in Db.Store.clans)
            {
                // Camp entries are checked against outposts with SameFlag, and Ward entries
                // against claims with FindClaim.
                int n = clan.knownWards.RemoveAll(k =>
                    !k.onOutpost ? Db.FindClaim(k.wardUser, k.wardId) == null
                                 : !Db.Store.outposts.Any(o => o.SameFlag(k.wardUser, k.wardId)));
                if (n > 0) Db.Dirty = true;
            }
        }

        // A Ward's feathers are counted at most once per frame.
        private int FeathersIn(WardClaim claim)
        {
            // The cache is cleared on a new frame. Example: two players' views built in the same
            // frame count the same Ward's inventory only once.
            if (_feathersFrame != Time.frameCount) { _feathersFrame = Time.frameCount; _feathers.Clear(); }
            var k = (claim.wardUser, claim.wardId);
            if (_feathers.TryGetValue(k, out int n)) return n;
            n = PostInventory.CountIn(WardClaims.ZdoOf(claim), ModConfig.RavenFeatherItem.Value);
            _feathers[k] = n; return n;
        }

        private void AddVisibleClaims(ClanStateView view, Clan clan, long playerId)
        {
            // The margin makes claims visible a little beyond the claim radius itself.
            float radius = Mathf.Max(1f, ModConfig.WardClaimRadius.Value) + VisibleClaimMargin;
            bool have = _playerToPeer.TryGetValue(playerId, out var peer);
            Vector3 p = Vector3.zero;
            if (have)
            {
                // This position is passed as the fallback. Any result with x at or above 1,000,000
                // then counts as no position, so only the player's own claims are added.
                Vector3 nowhere = new Vector3(10000000f, 0, 10000000f); // far enough for no Claim
                p = Compat.Flat(PositionOf(peer, playerId, nowhere));
                have = p.x < 1000000f;
            }
            if (!ClanWard.HasRegistrationCollision) foreach (var c in Db.Store.claims)
            {
                // The clan's own claims are always sent. Other claims are sent only when the
                // player is near them, and only own claims go into ownWards with a feather count.
                bool own = clan != null && c.clanId == clan.id;
                bool near = have && Vector3.Distance(p, new Vector3(c.x, 0, c.z)) <= radius;
                if (!own && !near) continue;
                view.claims.Add(new SyncClaim { wardUser = c.wardUser, wardId = c.wardId, clanId = c.clanId, x = c.x, z = c.z });
                if (own) view.ownWards.Add(new UiWard { wardUser = c.wardUser, wardId = c.wardId, x = Mathf.RoundToInt(c.x), z = Mathf.RoundToInt(c.z), name = c.name ?? "", uid = c.uid, feathers = FeathersIn(c) });
            }

            float oRadius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value) + VisibleClaimMargin;
            if (!ClanOutpostFlag.HasRegistrationCollision) foreach (var o in Db.Store.outposts)
            {
                bool own = clan != null && o.clanId == clan.id;
                bool near = have && Vector3.Distance(p, new Vector3(o.x, 0, o.z)) <= oRadius;
                // The uid is sent only for the clan's own outposts. Other clans' outposts carry 0.
                if (own || near) view.outposts.Add(new SyncOutpost { flagUser = o.flagUser, flagId = o.flagId, uid = own ? o.uid : 0L, clanId = o.clanId, x = o.x, z = o.z, pieces = o.pieces, name = o.name ?? "" });
            }
        }

        private void TickCaptures()
        {
            float now = Time.realtimeSinceStartup;
            // The first tick after boot has no previous one to measure against, and a whole tick's
            // worth would be credited for time nobody held the Ward.
            float dt = _lastCaptureTick < 0 ? 0f : Mathf.Clamp(now - _lastCaptureTick, 0f, 5f);
            _lastCaptureTick = now;
            float radius = Mathf.Max(1f, ModConfig.RaidCaptureRadius.Value);
            float outpostRadius = Mathf.Max(1f, ModConfig.ClanOutpostCaptureRadius.Value);
            long now0 = ClanDatabase.Now();
            bool announced = false, broadcast = false;
            foreach (var raid in Db.Store.raids.ToList())
            {
                if (raid.State != RaidState.Active) continue;
                // A raid whose Ward or Flag no longer even registers in this process is over.
                bool wardAvailable = RaidFeatureAvailable(raid);
                // A raid ends as Over only when its feature is unavailable and its registration
                // also collided. If only the first holds, the raid is skipped this tick and keeps
                // its state.
                bool wardDead = raid.onOutpost ? ClanOutpostFlag.HasRegistrationCollision
                                               : ClanWard.HasRegistrationCollision;
                if (!wardAvailable && wardDead)
                {
                    raid.State = RaidState.Over;
                    raid.endsAt = now0;
                    raid.captureProgress = 0f;
                    raid.capturingClan = null;
                    raid.announcedEnd = true;
                    Db.LogRaid(raid);
                    ApplyDefenderProtection(raid);
                    Db.Dirty = true;
                    _pushPending = true;
                    broadcast = true;
                    continue;
                }
                if (!wardAvailable) continue; // the feature is unavailable; the raid keeps running
                // Once endsAt has passed, nothing in this loop moves the raid.
                if (now0 >= raid.endsAt) continue;
                var attacker = Db.ById(raid.attackerClan);
                var defender = Db.ById(raid.defenderClan);
                if (attacker == null || defender == null) continue;

                // A shield runs out on its own clock, and nobody reports it -- so its lifting is
                // announced here, once.
                if (raid.shieldUntil > 0 && raid.shieldUntil <= now0
                    && _shieldsLifted.Add(raid.id))
                {
                    announced = true;
                    // A lift noticed more than 5 seconds late still triggers the broadcast, but
                    // sends no notices.
                    if (now0 - raid.shieldUntil <= 5) // only if it lifted just now
                    {
                        NotifyClan(attacker, "<color=#FFB000>The shield over the camp of [" + defender.tag + "] has lifted. Take its Flag.</color>", 0, false);
                        NotifyClan(defender, "<color=red>The shield over your camp has lifted. [" + attacker.tag + "] can take its Flag now.</color>", 0, false);
                    }
                }

                var claim = raid.onOutpost ? null : Db.FindClaim(raid.wardUser, raid.wardId);
                var outpost = raid.onOutpost
                    ? Db.Store.outposts.FirstOrDefault(o => o.SameFlag(raid.wardUser, raid.wardId)) : null;
                // A record whose ZDO can't be found counts as gone.
                if (claim != null && WardClaims.ZdoOf(claim) == null) claim = null;
                if (outpost != null && OutpostClaims.ZdoOf(outpost) == null) outpost = null;
                string onHold = claim != null ? claim.clanId : (outpost != null ? outpost.clanId : null);
                // Example: the claim now belongs to another clan, so the raid ends as Ended. If
                // neither the claim nor the outpost resolves, it ends as Aborted.
                if (onHold == null || onHold != defender.id)
                {
                    // The place is gone or no longer the defender's: the raid ends.
                    EndRaid(raid, onHold == null ? RaidState.Aborted : RaidState.Ended);
                    continue;
                }
                float reach = claim != null ? radius : outpostRadius;
                float target = CaptureSeconds(raid.onOutpost);
                var center = claim != null ? new Vector3(claim.x, 0f, claim.z)
                                           : new Vector3(outpost.x, 0f, outpost.z);
                CountSides(raid, center, reach, out int attackers, out int defenders);
                // A change in either count marks the raid as moved, even when its progress stays
                // the same.
                bool sideMoved = attackers != raid.attackersNow || defenders != raid.defendersNow;
                raid.attackersNow = attackers;
                raid.defendersNow = defenders;
                // The most fighters both sides had within reach at once.
                if (attackers + defenders > raid.peakFighters)
                {
                    raid.peakFighters = attackers + defenders;
                    Db.Dirty = true;
                }
                // Helpers are tracked over the territory radius, not the capture reach.
                TrackRaidHelpers(raid, center, claim != null
                    ? Mathf.Max(1f, ModConfig.WardClaimRadius.Value)
                    : Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value));

                // While a shield is up the capture stops.
                if (raid.shieldUntil > now0)
                {
                    // Entering Holding is a status change and is pushed in full. While already
                    // holding, only a change in the counts queues the raid as moved.
                    if (raid.stateNow != (int)CaptureState.Holding) _pushPending = true; // its colour changes now
                    else if (sideMoved) _capturesMoved.Add(raid);
                    raid.stateNow = (int)CaptureState.Holding;
                    raid.capturingClan = null;
                    continue;
                }

                CaptureState next;
                // Example: 3 attackers and 2 defenders gives Capturing. 0 and 0 gives Holding, and
                // 2 and 2 gives Contested.
                if (attackers > defenders) next = CaptureState.Capturing;
                else if (defenders > attackers) next = CaptureState.Reclaiming;
                else next = attackers == 0 ? CaptureState.Holding : CaptureState.Contested;

                float was = raid.captureProgress;
                // Progress is measured in seconds and kept between 0 and target. Example: target
                // 60, progress 59.5 and dt 1 gives 60, which completes the capture below.
                if (next == CaptureState.Capturing) raid.captureProgress = Mathf.Min(target, was + dt);
                else if (next == CaptureState.Reclaiming) raid.captureProgress = Mathf.Max(0f, was - dt);
                // Holding and Contested move nothing, which is exactly what freezes it.

                raid.capturingClan = next == CaptureState.Capturing ? attacker.id : null;
                // peakCapture only ever rises, so it keeps the furthest point the bar reached.
                if (raid.captureProgress > raid.peakCapture) raid.peakCapture = raid.captureProgress;
                // A change of status is pushed in full.
                if ((int)next != raid.stateNow) _pushPending = true;
                raid.stateNow = (int)next;
                // Approximately avoids queuing the raid for float noise when progress hasn't
                // really moved.
                if (sideMoved || !Mathf.Approximately(was, raid.captureProgress)) _capturesMoved.Add(raid);
                AnnounceControl(raid, attacker, defender, next);

                // Filling the bar is what takes the object.
                if (raid.captureProgress >= target)
                {
                    if (claim != null) CompleteCapture(raid, attacker, defender, claim);
                    else CompleteCampCapture(raid, attacker, defender, outpost);
                }
            }
            // Tell everyone once a shield lifted or a raid was closed here.
            if (announced || broadcast) Broadcast();
        }

        /// <summary>
        /// A null raid counts as unavailable.
        /// </summary>
        private static bool RaidFeatureAvailable(Raid raid)
        {
            if (raid == null) return false;
            return raid.onOutpost ? ClanOutpostFlag.IsAvailable : ClanWard.IsAvailable;
        }

        // -- the fight between the two, worked out every interval --------------------------

        public static float CaptureSeconds(bool onOutpost) =>
            Mathf.Max(1f, onOutpost ? ModConfig.ClanOutpostCaptureSeconds.Value
                                    : ModConfig.WardCaptureSeconds.Value);

        /// <summary>
        /// A raid lasts at least 60 seconds, whatever the configuration says.
        /// </summary>
        public static float RaidSeconds(bool onOutpost) =>
            Mathf.Max(60f, onOutpost ? ModConfig.ClanOutpostRaidMaxDurationSeconds.Value
                                     : ModConfig.RaidMaxDurationSeconds.Value);

        // -- telling the parties what is happening --------
        // What the raided thing is called in messages: a Flag for a camp, a Ward for a base.
        private static string Mark(Raid raid) => raid != null && raid.onOutpost ? "Flag" : "Ward";
        private static string Place(Raid raid) => raid != null && raid.onOutpost ? "camp" : "base";

        // A new state is announced at most once every five seconds.
        private void AnnounceControl(Raid raid, Clan attacker, Clan defender, CaptureState state)
        {
            // A repeat of the state already noticed does nothing. A state held back by the
            // five-second gate is not recorded, so it is tried again on later ticks.
            if ((int)state == raid.noticeState) return;
            // Holding is recorded at once and never announced.
            if (state == CaptureState.Holding) { raid.noticeState = (int)state; return; }
            if (Time.realtimeSinceStartup < raid.noticeAt) return;
            raid.noticeState = (int)state;
            // Example: Capturing is announced at time t. A switch to Contested at t+2 waits until
            // a tick at t+5 or later, and is dropped if the state has gone back to Capturing by
            // then.
            raid.noticeAt = Time.realtimeSinceStartup + 5f;
            switch (state)
            {
                case CaptureState.Capturing:
                    NotifyClan(attacker, "<color=#7CFC00>You control their " + Mark(raid) + ". Capturing.</color>", 0, false);
                    NotifyClan(defender, "<color=red>[" + attacker.tag + "] controls your " + Mark(raid) + " and is capturing it!</color>", 0, false);
                    break;
                case CaptureState.Reclaiming:
                    NotifyClan(attacker, "<color=red>The defenders control the " + Mark(raid) + (raid.captureProgress > 0 ? " and are winding the capture back." : ".") + "</color>", 0, false);
                    NotifyClan(defender, "<color=#7CFC00>You control your " + Mark(raid) + (raid.captureProgress > 0 ? " and are reclaiming it." : ".") + "</color>", 0, false);
                    break;
                case CaptureState.Contested:
                    NotifyClan(attacker, "<color=white>The " + Mark(raid) + " is contested. The capture is frozen.</color>", 0, false);
                    NotifyClan(defender, "<color=white>The " + Mark(raid) + " is contested. The capture is frozen.</color>", 0, false);
                    break;
                default:
                    break;
            }
        }

        // -- which Clan the folk in the circle answer to ---------------------------------------------

        /// <summary>Counts the living fighters of each side, outdoors and within reach of the Ward.</summary>
        private void CountSides(Raid raid, Vector3 ward, float radius, out int attackers, out int defenders)
        {
            attackers = 0; defenders = 0;
            foreach (var pair in _playerToPeer)
            {
                // With peaceful clans enabled, non-combatants never count for either side.
                if (ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(pair.Key)) continue;
                var side = SideOf(Db.ByPlayer(pair.Key), raid);
                // A clan allied with both sides, or with neither, does not count.
                if (side == RaidSide.Neutral) continue;
                if (!TryLivePosition(pair.Value, pair.Key, out var pos)) continue;
                // Players inside an interior don't count, even when they are within reach.
                if (Character.InInterior(pos)) continue;
                // The position is flattened before the distance check, matching the centre, whose
                // y is 0.
                if (Vector3.Distance(Compat.Flat(pos), ward) > radius) continue;
                if (side == RaidSide.Attacker) attackers++; else defenders++;
            }
        }

        /// <summary>The side a clan fights on in a raid; an ally of only one side counts for it.</summary>
        public RaidSide SideOf(Clan clan, Raid raid)
        {
            if (clan == null || raid == null) return RaidSide.Neutral;
            if (clan.id == raid.attackerClan) return RaidSide.Attacker;
            if (clan.id == raid.defenderClan) return RaidSide.Defender;
            bool forA = Db.AreAllied(clan, Db.ById(raid.attackerClan));
            bool forD = Db.AreAllied(clan, Db.ById(raid.defenderClan));
            // An ally of both sides, or of neither, is neutral.
            return forA && !forD ? RaidSide.Attacker : forD && !forA ? RaidSide.Defender : RaidSide.Neutral;
        }

        // -- positions the server can be trusted with ----------------------------------------------

        private bool TryLivePosition(long peer, long playerId, out Vector3 pos)
        {
            pos = Vector3.zero;
            // A connected peer's position comes from its character ZDO. A missing ZDO or the dead
            // flag gives no position.
            var info = ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
            if (info != null)
            {
                var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
                if (zdo == null || zdo.GetBool(ZDOVars.s_dead, false)) return false;
                pos = zdo.GetPosition();
                return true;
            }
            // With no peer info, only the local player can supply a position, and only when alive
            // and matching the player id.
            var local = Player.m_localPlayer;
            if (local != null && local.GetPlayerID() == playerId && !local.IsDead())
            {
                pos = local.transform.position;
                return true;
            }
            return false;
        }

        /// <summary>Far away if unknown, so it never counts toward either side.</summary>
        private Vector3 PositionOfPlayer(long playerId)
        {
            // The far point lies well past the 1,000,000 cutoff that AddVisibleClaims uses for an
            // unknown position.
            var far = new Vector3(10000000f, 0, 10000000f);
            return _playerToPeer.TryGetValue(playerId, out var peer) ? PositionOf(peer, playerId, far) : far;
        }

        /// <summary>True once the world has loaded, or once it holds objects and the server has been
        /// up for a short while.</summary>
        public bool WorldReady()
        {
            if (WorldLoaded) return true;
            if (ZNet.m_loadError) return false;
            // Without the loaded flag, the world counts as ready only if there is no load error,
            // it holds objects and more than 15 seconds have passed since _startedAt.
            return ZDOMan.instance != null && ZDOMan.instance.NrOfObjects() > 0 && Time.realtimeSinceStartup - _startedAt > 15f;
        }

        private bool RefuseDuringRaid(long peer, Clan clan, string what)
        {
            // RaidLocking decides whether a raid blocks the action. With none, the caller goes
            // ahead.
            var raid = RaidLocking(clan);
            if (raid == null) return false;
            var attacker = Db.ById(raid.attackerClan);
            var defender = Db.ById(raid.defenderClan);
            // A side whose clan no longer resolves is shown as "?".
            Rpc.SendText(peer, "<color=red>You cannot " + what + " while the raid between [" + (attacker?.tag ?? "?") + "] and [" + (defender?.tag ?? "?") + "] is under way.</color>");
            return true;
        }
    }
}
