/*
 * Chooses battlefield sites, moves each clan battle through its timed states, and closes battles
 * by returning or awarding wagers, logging them and announcing the result. It also fills the
 * client's battle view, starts and stops the server instance, and gathers shipment receipts for
 * world saves. TickClanBattles runs once per beat and hands live fights to TickFightingBattle. Any
 * branch that ends a battle goes through EndClanBattle, which removes the battle and clears the
 * per-battle counters in _fieldEmptyBeats and _countedFalls. Delivery capture builds on
 * DeliveryReceipt, the chests recorded in _depositedChest and the journal, and finished batches
 * wait in a static queue that Start empties.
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
    /// <summary>Server-side clan state and every server authority rule.</summary>
    public partial class ClanServer
    {
        /// <summary>
        /// A site passes only if every sample point is in the given biome and above a dry line, and
        /// it stays clear of spawn, claims, outposts, pits, relics, live fields, keep-away places,
        /// locations and player marks. On success, height is the highest sample. For example,
        /// radius 30 checks a 3x3 grid at ±21 m and a ring at 13.5 m.
        /// </summary>
        bool FieldSpot(WorldGenerator gen, Heightmap.Biome biome, float x, float z, float radius,
            Vector3 spawn, out float height)
        {
            height = 0f;
            float lo = float.MaxValue, hi = float.MinValue;
            // The dry line is water level plus a per-biome margin, and every sample must reach it.
            float dry = ZoneSystem.instance.m_waterLevel + DryEnough(biome);
            for (int ix = 0; ix < 9; ix++)
            {
                // ix % 3 - 1 gives the column and ix / 3 - 1 gives the row. For example, ix = 5
                // gives column +1 and row 0, so the sample is at (+0.7r, 0).
                float dx = (ix % 3 - 1) * radius * 0.7f;
                float dz = (ix / 3 - 1) * radius * 0.7f;
                if (gen.GetBiome(x + dx, z + dz, 0.02f, false) != biome) return false;
                float h = gen.GetHeight(x + dx, z + dz);
                if (h < dry) return false;
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            for (int k = 0; k < 12; k++)
            {
                // Twelve steps of π/6 put a sample every 30 degrees around the ring.
                float ang = k * (Mathf.PI / 6f);
                float dx = Mathf.Cos(ang) * radius * 0.45f;
                float dz = Mathf.Sin(ang) * radius * 0.45f;
                if (gen.GetBiome(x + dx, z + dz, 0.02f, false) != biome) return false;
                float h = gen.GetHeight(x + dx, z + dz);
                if (h < dry) return false;
                lo = Mathf.Min(lo, h);
                hi = Mathf.Max(hi, h);
            }
            // The ground is refused when its highest and lowest samples differ by more than
            // 12 m.
            if (hi - lo > 12f) return false;

            // The candidate sits at the highest sample, so the stored field height is the top of
            // the ground.
            var at = new Vector3(x, hi, z);
            // Every margin adds to the field radius. For example, radius 30 needs 230 m from spawn
            // and from each claim, outpost and pit.
            if (Utils.DistanceXZ(at, spawn) < radius + 200f) return false;
            if (HolderOfGround(at) != null) return false;
            foreach (var n in Db.Store.claims)
                if (Utils.DistanceXZ(at, new Vector3(n.x, 0f, n.z)) < radius + 200f) return false;
            foreach (var o in Db.Store.outposts)
                if (Utils.DistanceXZ(at, new Vector3(o.x, 0f, o.z)) < radius + 200f) return false;
            foreach (var mp in Db.Store.moshpits)
                if (Utils.DistanceXZ(at, new Vector3(mp.x, 0f, mp.z)) < radius + 200f) return false;
            // Relics are checked at their last known position, with a smaller 100 m margin.
            foreach (var r in Db.Store.relics)
                if (Utils.DistanceXZ(at, new Vector3(r.lastX, 0f, r.lastZ)) <
                    radius + 100f) return false;
            // Only fighting battles with a set radius block the site, and the gap is both radii
            // plus 50 m, so two fields never overlap.
            foreach (var battle in Db.Store.clanBattles)
                if (battle.State == ClanBattleState.Fighting && battle.fieldRadius > 0f &&
                    Utils.DistanceXZ(at, new Vector3(battle.fieldX, 0f, battle.fieldZ)) <
                    radius + battle.fieldRadius + 50f) return false;
            if (KeepAwayPlaces.TooClose(x, z, radius + 100f)) return false;
            if (LocationUnder(x, z, radius)) return false;
            if (PlayerMarksNear(x, z, radius)) return false;
            // height stays 0 on every refusal and is set only here.
            height = hi;
            return true;
        }

        /// <summary>True where a dungeon, tomb, cave, or camp footprint would reach under the field.</summary>
        bool LocationUnder(float x, float z, float radius)
        {
            // A missing zone system, or locations not yet generated, counts as covered, so no
            // field is placed before locations are known.
            var zones = ZoneSystem.instance;
            if (zones == null || !zones.LocationsGenerated) return true;
            // The keep-out list is rebuilt at most once every 60 seconds of real time and reused
            // between rebuilds.
            if (_fieldKeepOut == null ||
                Time.realtimeSinceStartup - _fieldKeepOutAt > 60f)
            {
                _fieldKeepOut = new List<Vector3>();
                _fieldKeepOutAt = Time.realtimeSinceStartup;
                if (zones.m_locationInstances != null)
                    foreach (var instance in zones.m_locationInstances.Values)
                    {
                        if (instance.m_location == null) continue;
                        // Each entry packs world x and z into the vector's x and y, and puts the
                        // keep-out radius in z: the larger of the exterior and interior radius,
                        // plus 12 m.
                        _fieldKeepOut.Add(new Vector3(instance.m_position.x, instance.m_position.z,
                            Mathf.Max(instance.m_location.m_exteriorRadius,
                                      instance.m_location.m_interiorRadius) + 12f));
                    }
            }
            foreach (var keep in _fieldKeepOut)
            {
                // The two circles overlap when the squared centre distance is less than the
                // squared sum of radii, so no square root is needed.
                float dx = keep.x - x, dz = keep.y - z, bound = keep.z + radius;
                if (dx * dx + dz * dz < bound * bound) return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back to the world origin when there is no zone system or no StartTemple icon.
        /// </summary>
        Vector3 SpawnPoint()
        {
            var zones = ZoneSystem.instance;
            return zones != null && zones.GetLocationIcon("StartTemple", out var pos)
                ? pos : Vector3.zero;
        }

        void TickClanBattles()
        {
            // Nothing advances while economic recovery is required.
            if (Db.EconomicRecoveryRequired) return;
            // While the world save is blocked, ages are not migrated and only fighting battles are
            // ticked.
            bool blocked = WorldSaveContext.Blocked;
            if (!blocked) MigrateClanAges();
            long now = ClanDatabase.Now();
            bool changed = false;

            // Runs on the first tick only. Fights that were live at load are cancelled with
            // everyone sent to their table, and all ready flags are cleared.
            if (!_clanBattlesResumed)
            {
                _clanBattlesResumed = true;
                foreach (var battle in Db.Store.clanBattles
                    .Where(b => b.State == ClanBattleState.Fighting).ToList())
                {
                    // A restart is not a forfeit: nobody left under their own volition.
                    EndClanBattle(battle, ClanBattleOutcome.Cancelled, null, everyoneToTable: true);
                    changed = true;
                }
                foreach (var battle in Db.Store.clanBattles)
                {
                    // Marks a change only if some flag was actually set.
                    changed |= battle.challengerReady || battle.challengedReady;
                    battle.challengerReady = battle.challengedReady = false;
                }
            }

            // Iterates a copy because EndClanBattle removes battles from the store's list.
            foreach (var battle in Db.Store.clanBattles.ToList())
            {
                if (blocked && battle.State != ClanBattleState.Fighting) continue;
                // A battle whose inventory work is still pending is left untouched this beat.
                if (InventoryPending(battle.id)) continue;
                if (battle.State == ClanBattleState.Pending)
                {
                    if (now >= battle.answerBy)
                    {
                        EndClanBattle(battle, ClanBattleOutcome.Unanswered, null);
                        // Ending a battle can put the economy into recovery. Returning here skips
                        // the notices and the broadcast.
                        if (Db.EconomicRecoveryRequired) return;
                        NotifyClan(Db.ById(battle.challengerClan),
                            $"<color=orange>[{battle.challengedTag}] never answered your challenge. " +
                            "Any saved wager is queued for return.</color>");
                        NotifyClan(Db.ById(battle.challengedClan),
                            $"<color=orange>[{battle.challengerTag}]'s challenge went unanswered and is withdrawn.</color>");
                        changed = true;
                    }
                }
                else if (battle.State == ClanBattleState.Countered)
                {
                    if (now >= battle.answerBy)
                    {
                        EndClanBattle(battle, ClanBattleOutcome.Unanswered, null);
                        if (Db.EconomicRecoveryRequired) return;
                        NotifyClan(Db.ById(battle.challengedClan),
                            $"<color=orange>[{battle.challengerTag}] never answered your wager. " +
                            "Any saved wager is queued for return.</color>");
                        NotifyClan(Db.ById(battle.challengerClan),
                            $"<color=orange>You let [{battle.challengedTag}]'s wager stand too long. The battle is off.</color>");
                        changed = true;
                    }
                }
                else if (battle.State == ClanBattleState.Accepted)
                {
                    if (now >= battle.commenceBy)
                    {
                        EndClanBattle(battle, ClanBattleOutcome.Expired, null);
                        if (Db.EconomicRecoveryRequired) return;
                        foreach (var clan in new[] { Db.ById(battle.challengerClan), Db.ById(battle.challengedClan) })
                            NotifyClan(clan, "<color=orange>The time to commence ran out. " +
                                "The battle is off and both wagers are home.</color>");
                        changed = true;
                    }
                }
                else if (battle.State == ClanBattleState.Fighting)
                {
                    changed |= TickFightingBattle(battle, now);
                }
            }

            // Changes from every battle lead to one dirty mark and one broadcast.
            if (changed) { Db.Dirty = true; Broadcast(); }
        }

        /// <summary>
        /// Returns true when fighter presence, timing or the battle itself changed.
        /// </summary>
        bool TickFightingBattle(ClanBattle battle, long now)
        {
            var field = new Vector3(battle.fieldX, battle.fieldY, battle.fieldZ);
            bool changed = false;
            // During the arrival window the reach is widened by half. For example, a 40 m field
            // counts fighters within 60 m.
            float reach = battle.arrivalDeadline != 0L ? battle.fieldRadius * 1.5f : battle.fieldRadius;

            foreach (var fighter in battle.fighters)
            {
                // A fighter whose position can't be found counts as off the field.
                bool here = FighterPosition(fighter.playerId, out var pos) &&
                            Utils.DistanceXZ(pos, field) <= reach;
                if (fighter.onField != here)
                {
                    fighter.onField = here;
                    changed = true;
                }
            }

            // One clan can arrive before the other. Waiting forever strands the early clan.
            if (battle.arrivalDeadline != 0L)
            {
                // The fight starts only when both rosters are non-empty and every fighter is
                // inside the reach.
                bool bothPresent = battle.Roster(battle.challengerClan).Any() &&
                    battle.Roster(battle.challengedClan).Any() &&
                    battle.fighters.All(f => f.onField);
                if (!bothPresent)
                {
                    // Before the deadline the battle keeps waiting. After it, the battle is
                    // cancelled with no winner.
                    if (now < battle.arrivalDeadline) return changed;
                    EndClanBattle(battle, ClanBattleOutcome.Cancelled, null);
                    return true;
                }

                // The fight keeps its planned length, measured from the arrival deadline to the
                // end and never less than HandoverSeconds, and that length restarts now.
                long fightSeconds = Math.Max(HandoverSeconds,
                    battle.endsAt - battle.arrivalDeadline);
                // Clears absence counts built up while fighters were still arriving.
                _fieldEmptyBeats.Remove(battle.id + ":" + battle.challengerClan);
                _fieldEmptyBeats.Remove(battle.id + ":" + battle.challengedClan);
                battle.arrivalDeadline = 0L;
                battle.startedAt = now;
                battle.endsAt = now + fightSeconds;
                changed = true;
            }

            // Both checks run before either result is used, so each clan's empty-beat counter
            // moves on this beat.
            bool challengersGone = FieldEmpty(battle, battle.challengerClan);
            bool challengedGone = FieldEmpty(battle, battle.challengedClan);

            if (challengersGone && challengedGone)
            {
                EndClanBattle(battle, ClanBattleOutcome.Cancelled, null);
                if (!Db.EconomicRecoveryRequired)
                    ClanBattleAnnounceAll(battle, null, "THE BATTLE IS OFF",
                        "<color=#FFD37A>Both clans left the field. Both wagers go home.</color>");
                return true;
            }
            // If only one clan has left, the clan still on the field wins by forfeit.
            if (challengersGone || challengedGone)
            {
                EndClanBattle(battle, ClanBattleOutcome.Forfeited,
                    challengersGone ? battle.challengedClan : battle.challengerClan);
                return true;
            }

            if (now < battle.endsAt) return changed;

            // theirKills is the challenger's count. Equal counts give a draw with no winner; for
            // example, 4 to 2 gives the win to the challenger.
            int theirKills = battle.KillsOf(battle.challengerClan);
            int ourKills = battle.KillsOf(battle.challengedClan);
            string verdict = theirKills == ourKills ? null
                : theirKills > ourKills ? battle.challengerClan : battle.challengedClan;
            EndClanBattle(battle, verdict == null ? ClanBattleOutcome.Draw : ClanBattleOutcome.Completed, verdict);
            return true;
        }

        /// <summary>True once a clan has left the field on every one of three consecutive beats.</summary>
        bool FieldEmpty(ClanBattle battle, string clanId)
        {
            // The counter is kept per battle and clan. Any fighter on the field resets it, and an
            // empty roster counts as gone.
            string key = battle.id + ":" + clanId;
            bool gone = battle.Roster(clanId).All(f => !f.onField);
            if (!gone) { _fieldEmptyBeats.Remove(key); return false; }
            _fieldEmptyBeats.TryGetValue(key, out int beats);
            // Stores the new count and reports gone once it reaches FieldEmptyBeats.
            return (_fieldEmptyBeats[key] = beats + 1) >= FieldEmptyBeats;
        }

        void EndClanBattle(ClanBattle battle, ClanBattleOutcome outcome, string winnerClan = null,
            bool everyoneToTable = false)
        {
            // Does nothing during recovery or once the battle has left the store, so a second call
            // for the same battle has no effect.
            if (Db.EconomicRecoveryRequired || !Db.Store.clanBattles.Contains(battle)) return;
            long now = ClanDatabase.Now();
            var challenger = Db.ById(battle.challengerClan);
            var challenged = Db.ById(battle.challengedClan);
            // A winner receives both wagers together. With no winner, each clan gets back only its
            // own.
            if (winnerClan != null)
                ReturnWager(Db.ById(winnerClan),
                    battle.challengerWager.Concat(battle.challengedWager).ToList(), winnerClan);
            else
            {
                ReturnWager(challenger, battle.challengerWager, battle.challengerClan);
                ReturnWager(challenged, battle.challengedWager, battle.challengedClan);
            }

            Db.Store.clanBattleLog.Add(new ClanBattleLogEntry
            {
                id = battle.id,
                at = now,
                challengerTag = battle.challengerTag,
                challengedTag = battle.challengedTag,
                winnerTag = winnerClan == null ? "" : battle.TagOf(winnerClan),
                challengerKills = battle.KillsOf(battle.challengerClan),
                challengedKills = battle.KillsOf(battle.challengedClan),
                outcome = (int)outcome,
                ageKey = battle.ageKey,
            });
            while (Db.Store.clanBattleLog.Count > 40) Db.Store.clanBattleLog.RemoveAt(0);
            // Only the newest 40 log entries are kept, dropping from the front.
            Discord?.OnClanBattleEnded(battle, outcome, winnerClan);

            // The order here is: mark the battle over, queue returns, remove it, clear counters,
            // and save wagers before anyone is sent home.
            battle.State = ClanBattleState.Over;
            foreach (var fighter in battle.fighters) QueueReturn(fighter, battle);
            Db.Store.clanBattles.Remove(battle);
            _fieldEmptyBeats.Remove(battle.id + ":" + battle.challengerClan);
            _fieldEmptyBeats.Remove(battle.id + ":" + battle.challengedClan);
            // Drops every recorded fall whose key belongs to this battle.
            foreach (var key in _countedFalls.Keys.Where(k => k.Item1 == battle.id).ToList())
                _countedFalls.Remove(key);
            Db.Dirty = true;
            // If the wagers can't be saved, the method stops before awards and announcements.
            bool wagersSaved = SaveWagers();
            bool queuedGrantSurvived = false;
            // A forced save follows if any fighter sent home still had a queued grant that
            // ForgetReturn reported.
            foreach (var fighter in battle.fighters)
                if (SendHome(battle, fighter, everyoneToTable))
                    queuedGrantSurvived |= ForgetReturn(fighter.playerId);
            if (!wagersSaved) return;
            if (queuedGrantSurvived) Db.Save(true);
            AwardClanBattle(battle, outcome, winnerClan);

            if (winnerClan != null)
            {
                var winner = Db.ById(winnerClan);
                var loser = Db.ById(battle.Opponent(winnerClan));
                // The combined wager list only decides whether the messages mention something at
                // stake.
                var both = new List<ItemStack>();
                both.AddRange(battle.challengerWager);
                both.AddRange(battle.challengedWager);
                NotifyClan(loser, both.Count > 0
                    ? "<color=#FF9060>Your clan lost the battle, and its wager with it.</color>"
                    : "<color=#FF9060>Your clan lost the battle.</color>");
                // The headline shows "?" when the winning clan can't be found.
                ClanBattleAnnounceAll(battle, null, $"[{winner?.tag ?? "?"}] WINS THE BATTLE",
                    $"<color=#FFD37A>{battle.KillsOf(battle.challengerClan)} - {battle.KillsOf(battle.challengedClan)}" +
                    (both.Count > 0 ? ". The wagers are theirs." : ". Fought for the winning alone.") + "</color>");
            }
            else if (outcome == ClanBattleOutcome.Draw)
                ClanBattleAnnounceAll(battle, null, "THE BATTLE IS DRAWN",
                    $"<color=#FFD37A>[{battle.challengerTag}] and [{battle.challengedTag}] are level. Both wagers go home.</color>");
        }

        /// <summary>
        /// Ledger readiness is filled in even without a clan. Everything else describes the clan,
        /// its wager account, the recent log and its one live battle.
        /// </summary>
        void AddClanBattleState(ClanStateView view, Clan clan, long playerId)
        {
            view.wagerLedgerReady = Db.Store.wagers.migrated;
            if (clan == null) return;
            var table = TableOf(clan);
            view.hasTable = table != null;
            // For the player's own clan the table already looked up is reused; other clans are
            // checked with HasTable.
            view.clansWithTable = Db.Store.clans
                .Where(c => c.id == clan.id ? table != null : HasTable(c))
                .Select(c => c.id).ToList();
            var account = Db.Store.wagers.accounts.FirstOrDefault(w => w.clanId == clan.id);
            if (account != null)
            {
                view.tableChest = account.wager.Select(i => i.Clone()).ToList();
                view.tableWinnings = account.returns.Select(i => i.Clone()).ToList();
            }
            // A pending-refund notice shows while the ledger is unmigrated or this clan has any
            // incomplete transfer.
            if (!Db.Store.wagers.migrated || Db.Store.wagers.transfers.Any(t => t.clanId == clan.id && !t.completed))
                view.tableRefundStatus = LocalizationRuntime.SourceText("ui.wager.pending_saving", null);

            // Walks the newest 20 entries. An entry is outgoing when this clan's tag was the
            // challenger, and kills are swapped so "ours" is this clan's side.
            foreach (var entry in Db.Store.clanBattleLog.AsEnumerable().Reverse().Take(20))
            {
                bool outgoing = entry.challengerTag == clan.tag;
                view.clanBattleLog.Add(new UiClanBattleLog
                {
                    at = entry.at,
                    theirTag = outgoing ? entry.challengedTag : entry.challengerTag,
                    outgoing = outgoing,
                    won = !string.IsNullOrEmpty(entry.winnerTag) && entry.winnerTag == clan.tag,
                    outcome = entry.outcome,
                    ourKills = outgoing ? entry.challengerKills : entry.challengedKills,
                    theirKills = outgoing ? entry.challengedKills : entry.challengerKills,
                });
            }

            // Shows the first live battle that involves the clan.
            var battle = Db.Store.clanBattles.FirstOrDefault(b => b.Live && b.Involves(clan.id));
            if (battle == null) return;
            // A fighting battle is hidden from the view while economic recovery is required.
            if (Db.EconomicRecoveryRequired && battle.State == ClanBattleState.Fighting) return;
            long now = ClanDatabase.Now();
            bool outgoingToYou = battle.IsChallenger(clan.id);
            string theirId = battle.Opponent(clan.id);
            // The countdown follows the deadline for the state. For example, an accepted battle
            // with commenceBy 90 s ahead shows 90, and overdue values are clamped to 0 below.
            long left = battle.State == ClanBattleState.Pending || battle.State == ClanBattleState.Countered
                ? battle.answerBy - now
                : battle.State == ClanBattleState.Accepted
                    ? battle.commenceBy - now
                    : battle.State == ClanBattleState.Fighting ? battle.endsAt - now : 0L;
            view.clanBattle = new UiClanBattle
            {
                inventoryPending = InventoryPending(battle.id),
                id = battle.id,
                theirTag = battle.TagOf(theirId),
                outgoing = outgoingToYou,
                state = battle.state,
                rosterSize = battle.rosterSize,
                secondsLeft = System.Math.Max(0L, left),
                weReady = battle.ReadyOf(clan.id),
                theyReady = battle.ReadyOf(theirId),
                theyWagered = battle.WagerOf(theirId).Count > 0,
                ourWager = battle.WagerOf(clan.id),
                theirWager = battle.WagerOf(theirId),
                ourKills = battle.KillsOf(clan.id),
                theirKills = battle.KillsOf(theirId),
                ageName = string.IsNullOrEmpty(battle.ageKey) ? "" : Pretty(BiomeOfAge(battle.ageKey).ToString()),
                fieldX = battle.fieldX, fieldY = battle.fieldY, fieldZ = battle.fieldZ,
                fieldRadius = battle.fieldRadius,
                meFighting = battle.State == ClanBattleState.Fighting && battle.FighterOf(playerId) != null,
                arrivalPending = battle.arrivalDeadline != 0L,
                ourRoster = RosterNames(battle, clan),
                fighterIds = battle.State == ClanBattleState.Fighting
                    ? battle.fighters.Select(f => f.playerId).ToList()
                    : new List<long>(),
            };
        }

        /// <summary>
        /// Lists actual fighters when there are any. Otherwise it resolves the picked ids to member
        /// names and skips ids no longer in the clan.
        /// </summary>
        List<string> RosterNames(ClanBattle battle, Clan clan)
        {
            var names = new List<string>();
            var fighters = battle.Roster(clan.id);
            if (fighters.Count > 0)
            {
                foreach (var fighter in fighters) names.Add(fighter.name);
                return names;
            }
            var picked = battle.IsChallenger(clan.id) ? battle.challengerPicked : battle.challengedPicked;
            if (picked == null) return names;
            foreach (long id in picked)
            {
                var member = clan.Find(id);
                if (member != null) names.Add(member.name);
            }
            return names;
        }

        /// <summary>Whole minutes, never zero for anything still left.</summary>
        static string Minutes(long seconds)
        {
            // Rounds to the nearest minute with a floor of one. For example, 20 s gives "1
            // minute", 200 s gives "3 minutes", and zero or negative input also gives "1 minute".
            long m = Mathf.Max(1, Mathf.RoundToInt(seconds / 60f));
            return m + (m == 1L ? " minute" : " minutes");
        }

        /// <summary>A chat line for the field and a headline for the whole clan.</summary>
        void ClanBattleAnnounceAll(ClanBattle battle, string line, string headline = null, string detail = null)
        {
            // Only members with a known peer are reached. The line goes out as chat text, and the
            // headline goes out as an "announce" response.
            foreach (string clanId in new[] { battle.challengerClan, battle.challengedClan })
            {
                var clan = Db.ById(clanId);
                if (clan == null) continue;
                foreach (var member in clan.members)
                {
                    if (!_playerToPeer.TryGetValue(member.playerId, out long peer)) continue;
                    if (line != null) Rpc.SendText(peer, new[] { line });
                    if (headline != null) Rpc.SendResponse(peer, "announce",
                        Wire.ToJson(Two(headline, detail)));
                }
            }
        }

        /// <summary>
        /// The second line is added only when it is non-empty.
        /// </summary>
        static TextResponse Two(string first, string second)
        {
            var r = new TextResponse();
            r.lines.Add(first);
            if (!string.IsNullOrEmpty(second)) r.lines.Add(second);
            return r;
        }

        public static void Start(string worldName)
        {
            // World-scoped registries and the save context are cleared, and stale save results
            // drained, before a new instance loads the world.
            ForgetWorld();
            WorldSaveContext.Reset();
            while (_successfulDeliverySaves.TryDequeue(out _)) { }
            Instance = new ClanServer();
            // A world UID of 0 is used when there is no network instance.
            Instance.Db.Load(worldName, ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);
            Instance.Discord = new DiscordFeed(Instance, worldName);
            // Removing the handler before adding it keeps it registered only once across restarts.
            ZNet.WorldSaveStarted -= OnWorldSaveStarted;
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
            Log.Info("Clan server started for world '" + worldName + "'. " +
                "Players discover enemy Wards within " +
                Mathf.RoundToInt(ModConfig.PlayerWardDiscoveryRadius.Value) + " m.");
        }

        public static void Stop()
        {
            if (Instance == null) return;
            // Activity coverage and the Discord feed are shut down while Instance still exists,
            // then the registries are forgotten.
            Instance.CloseAllActivityCoverage();
            Instance.Discord?.Stop();
            ZNet.WorldSaveStarted -= OnWorldSaveStarted;
            Instance = null;
            ForgetWorld();
            Log.Info("Clan server stopped.");
        }

        static void ForgetWorld()
        {
            CharacterRegistry.Forget();
            OutpostPieces.Forget();
            WardClaims.Forget();
            OutpostClaims.Forget();
            KeepAwayPlaces.Forget();
            PostLinks.Forget();
            Beds.Forget();
        }

        /// <summary>
        /// Each world save start also forces a clan database save.
        /// </summary>
        static void OnWorldSaveStarted() => Instance?.Db.Save(true);

        /// <summary>
        /// Uses the destination post's ids when present, and otherwise the ids stored on the
        /// shipment.
        /// </summary>
        static ZDOID DeliveryTargetId(Shipment s)
        {
            var post = s.destinationPost;
            return post == null ? new ZDOID(s.toPostUser, s.toPostId) : new ZDOID(post.zdoUser, post.zdoId);
        }

        /// <summary>
        /// These are the ids whose save state a world save needs: shipment targets, deposited
        /// chests and journal targets.
        /// </summary>
        internal IEnumerable<ZDOID> WorldSaveTargets() =>
            Db.Store.shipments.Select(DeliveryTargetId)
                .Concat(_depositedChest.Values)
                .Concat(Journal.Targets());

        /// <summary>
        /// The receipt is looked for in the chest the delivery was deposited into, if one is
        /// recorded, and otherwise at the delivery target.
        /// </summary>
        ZDOID ReceiptTarget(Shipment s) =>
            _depositedChest.TryGetValue(DeliveryReceipt(s), out var chest)
                ? chest : DeliveryTargetId(s);

        /// <summary>
        /// True when the recorded chest's ZDO no longer exists. In a live capture it must also be
        /// absent from the begun set.
        /// </summary>
        bool DeliveryChestGone(Shipment s, bool live, IReadOnlyDictionary<ZDOID, uint> begun)
        {
            return _depositedChest.TryGetValue(DeliveryReceipt(s), out var chest) && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(chest) == null
                && (!live || (begun != null && !begun.ContainsKey(chest)));
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, each filter reads (target in snapshot and
        /// receipt test) or chest gone. The first set is awaiting shipments whose receipt was
        /// saved, and the second is delivered or retired shipments whose receipt is missing.
        /// </summary>
        internal DeliverySaveBatch CaptureWorldSave(WorldSaveSnapshot snapshot, bool live = false,
            IReadOnlyDictionary<ZDOID, uint> begun = null) => new DeliverySaveBatch(this,
            Db.Store.shipments.Where(s => s.State == ShipmentState.AwaitingWorldSave &&
                    (snapshot.Includes(ReceiptTarget(s)) &&
                     snapshot.HasReceipt(ReceiptTarget(s), DeliveryReceipt(s)) ||
                     DeliveryChestGone(s, live, begun)))
                .Select(DeliveryReceipt),
            Db.Store.shipments.Where(s => (s.State == ShipmentState.Delivered || s.State == ShipmentState.Retired) &&
                    (snapshot.Includes(ReceiptTarget(s)) &&
                     !snapshot.HasReceipt(ReceiptTarget(s), DeliveryReceipt(s)) ||
                     DeliveryChestGone(s, live, begun)))
                .Select(DeliveryReceipt))
        {
            // The journal's inventory state is captured from the same snapshot.
            inventory = Journal.Capture(snapshot),
        };

        /// <summary>
        /// Results wait in a static queue, which Start empties for a new world.
        /// </summary>
        internal static void QueueWorldSaveResult(DeliverySaveBatch batch) =>
            _successfulDeliverySaves.Enqueue(batch);
    }
}
