/*
 * Binds clan battle wagers to the world and moves battles through offer, counter, acceptance and
 * decline. A paid wager transfer is completed either into a new offered battle or a counter on an
 * existing one, or its items are queued back as returned wagers; the peer hears the outcome only
 * after the wager save succeeds. Every negotiation command first needs a live battle table
 * session. A session is a token that the client keeps renewing, tied to one peer, player and clan
 * and to a table within 5 units on ground that clan holds. Separately, boss damage is traced from
 * routed RPCs and owner reports into per-boss hitter sets, which drive age advancement.
 */
using System.Collections.Generic;
using System.Linq;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server {
    public partial class ClanServer {
        /// <summary>
        /// Finishes a wager transfer once the client reports whether the items left its inventory.
        /// A request whose id or sequence differs from the transfer's is ignored, so a report meant
        /// for another transfer cannot complete this one.
        /// </summary>
        private void CompleteBattleSetup(long peer, long playerId, WagerTransfer transfer, JNode request) {
            if (transfer == null || transfer.setup == null || transfer.id != request.Str("id") ||
                transfer.sequence != request.Long("sequence")) return;
            var applied = request.Bool("applied");
            // A transfer completes once. A repeated report with the same applied flag only resends
            // the transfer state; one with the opposite flag gets no answer at all.
            if (transfer.completed) {
                if (transfer.applied == applied) SendWagerTransfer(peer, playerId);
                return;
            }
            var setup = transfer.setup;
            // Items that ReplacedRelic flags are left out of both the stake and any refund.
            var wager = setup.items.Where(i => !ReplacedRelic(i)).ToList();
            Clan challenger = null, challenged = null;
            List<long> picks = null;
            ClanBattle reply = null;
            string reason = null;
            // Validation runs only when the client says the items were taken. Besides the verdict,
            // it yields the two clans, the roster picks and, when an existing offer is being
            // answered, that battle as reply; a null reply means a fresh challenge.
            var accepted = applied && ValidateBattleSetup(playerId, transfer.clanId, setup, transfer,
                out challenger, out challenged, out picks, out reply, out reason);
            if (accepted) {
                var when = ClanDatabase.Now();
                // The stake is made from clones of the wager items and then compacted.
                var stake = wager.Select(i => i.Clone()).ToList();
                CompactWagerStacks(stake);
                // A fresh challenge starts Offered, with AnswerWindow seconds for the other clan
                // to respond. An answer writes the picks and stake onto the existing battle, which
                // becomes Countered with a new deadline counted from now.
                if (reply == null) Db.Store.clanBattles.Add(new ClanBattle {
                    id = Db.NextId(),
                    challengerClan = challenger.id,
                    challengerTag = challenger.tag,
                    challengedClan = challenged.id,
                    challengedTag = challenged.tag,
                    challengerBy = playerId,
                    rosterSize = setup.roster,
                    createdAt = when,
                    answerBy = when + AnswerWindow(),
                    challengerWager = stake,
                    challengerPicked = picks,
                    State = ClanBattleState.Offered
                });
                else {
                    reply.challengedPicked = picks;
                    reply.challengedWager = stake;
                    reply.counteredAt = when;
                    reply.answerBy = when + AnswerWindow();
                    reply.State = ClanBattleState.Countered;
                }
            } else if (applied) {
                // Items were taken but validation failed, so they are queued as the clan's
                // returned wagers rather than put back into the player's inventory, and the
                // returns list is compacted afterwards.
                Log.Info("Clan battle setup " + transfer.id + " refunded to returned wagers after payment: " + reason);
                Db.Store.wagers.Return(transfer.clanId, wager);
                CompactWagerStacks(Db.Store.wagers.Account(transfer.clanId).returns);
            }
            // These flags are set on every path, accepted or not, so any later report for this
            // transfer lands in the early-return branch above.
            setup.accepted = accepted;
            transfer.applied = applied;
            transfer.completed = true;
            // Custody is recorded for each relic in the setup. If the wager store holds it, it is
            // marked as wager custody. Otherwise it is set as carried by this player, and if the
            // player has not reported holding it the server waits for a holder report. In both
            // cases the next relic scan is requested.
            foreach (var item in setup.items) {
                var r = WagerRelic(item);
                if (r == null) continue;
                if (HeldByWagers(r)) MarkWagerCustody(r, ClanDatabase.Now());
                else {
                    SetCarried(r, playerId, ClanDatabase.Now());
                    if (!ReportsHolding(playerId, r)) AwaitHolderReport(r);
                }
                _relicScanNeeded = true;
            }
            // Nothing is confirmed until the wagers are saved. On failure the peer is told about
            // recovery, and no confirmation, clan notice or broadcast is sent.
            if (!SaveWagers()) { TellRecovery(peer); return; }
            SendWagerTransfer(peer, playerId);
            // The reply is one of four texts: challenge confirmed, answer confirmed, refunded
            // after payment, or cannot transfer when the client reported nothing applied.
            Rpc.SendText(peer, LocalizationRuntime.SourceText(accepted
                ? (reply == null ? "ui.battleflow.confirmed" : "ui.battleflow.answer_confirmed")
                : applied ? "ui.battleflow.refunded" : "ui.wager.cannot_transfer"));
            // Only an accepted setup notifies the clan returned as challenged. The final argument
            // is true only for a fresh challenge.
            if (accepted) NotifyClan(challenged, LocalizationRuntime.SourceText(
                reply == null ? "ui.battleflow.challenge_received" : "ui.battleflow.answer_received",
                new Dictionary<string, string> { ["clan"] = challenger.tag }), 0L, reply == null);
            Broadcast();
        }

        /// <summary>
        /// Re-runs the opening checks on every use. The session must not have expired, and the
        /// player must still be on the same peer with a live position within 5 units of the table.
        /// The table must still exist with the table prefab. The player's clan must still be the
        /// session's clan, must not be in inactivity cleanup, and must hold the ground under the
        /// table.
        /// </summary>
        private bool BattleTableSessionValid(BattleTableSession session) {
            if (session.until < Time.realtimeSinceStartup ||
                !_playerToPeer.TryGetValue(session.player, out var current) || current != session.peer ||
                !TryLivePosition(current, session.player, out var at)) return false;
            var clan = Db.ByPlayer(session.player);
            var zdo = ZDOMan.instance?.GetZDO(session.table);
            return clan != null && clan.id == session.clan && clan.inactivityCleanupStartedAt == 0L &&
                zdo != null && zdo.GetPrefab() == TablePrefab.GetStableHashCode() &&
                Vector3.Distance(at, zdo.GetPosition()) <= 5f && ClanHoldsGround(clan, zdo.GetPosition());
        }

        // A wager discussed outside a table cannot be bound inside one. The table window only
        // proves a client believes it is open; exact settlement requires a retained table.
        private bool HasBattleTableSession(long peer, long playerId) => _battleTableSessions.Values.Any(
            s => s.peer == peer && s.player == playerId && BattleTableSessionValid(s));

        /// <summary>
        /// Handles the open, keep and close verbs. Sessions that fail validation are purged first,
        /// so a keep for a lapsed session finds nothing and is answered with open=false and the
        /// same token.
        /// </summary>
        private void CmdBattleTableSession(long peer, long playerId, string verb, List<string> args) {
            foreach (var stale in _battleTableSessions.Where(p => !BattleTableSessionValid(p.Value))
                .Select(p => p.Key).ToList()) _battleTableSessions.Remove(stale);
            if (verb != "battle_table_open") {
                if (args.Count != 1) return;
                // Keep and close must present the token issued at open, from the same peer and
                // player.
                var existing = _battleTableSessions.Values.FirstOrDefault(s => s.peer == peer && s.player == playerId && s.token == args[0]);
                if (existing == null) {
                    // Only keep gets an answer when nothing matches; a close for an unknown token
                    // is dropped silently.
                    if (verb == "battle_table_keep") Rpc.SendResponse(peer, "battle_table", JNode.Object().Set("open", false)
                        .Set("token", args[0]).ToJson());
                    return;
                }
                // Sessions are keyed by table, so removing existing.table removes exactly this
                // session.
                if (verb == "battle_table_close") _battleTableSessions.Remove(existing.table);
                else {
                    // Each keep extends the session by 15 seconds from now, so the client has
                    // to keep renewing it while the table window is open.
                    existing.until = Time.realtimeSinceStartup + 15f;
                    SendBattleTableSession(existing);
                }
                return;
            }
            // Open takes the table's user id, entity id and a request id that must be a Guid in
            // the 32-hex-digit "N" form. The request id is echoed back so the client can match the
            // answer to its request.
            if (args.Count != 3 || !long.TryParse(args[0], out var userId) ||
                !uint.TryParse(args[1], out var entityId) || !System.Guid.TryParseExact(args[2], "N", out _))
                return;
            var table = new ZDOID(userId, entityId);
            var clan = Db.ByPlayer(playerId);
            var zdo = ZDOMan.instance?.GetZDO(table);
            string refusal = null;
            // These are the same distance, prefab, clan and ground checks as
            // BattleTableSessionValid, applied to the requested table before any session exists.
            if (clan == null || clan.inactivityCleanupStartedAt != 0L || zdo == null
                || zdo.GetPrefab() != TablePrefab.GetStableHashCode()
                || !TryLivePosition(peer, playerId, out var at) || Vector3.Distance(at, zdo.GetPosition()) > 5f
                || !ClanHoldsGround(clan, zdo.GetPosition())) refusal = "ui.battleflow.table_required";
            else if (_battleTableSessions.TryGetValue(table, out var existing)
                && (existing.player != playerId || existing.peer != peer))
                refusal = "ui.battleflow.table_in_use";
            if (refusal != null) {
                Rpc.SendResponse(peer, "battle_table", JNode.Object().Set("open", false).Set("request", args[2]).ToJson());
                Rpc.SendText(peer, LocalizationRuntime.SourceText(refusal));
                return;
            }
            // A player keeps at most one session, so any earlier one, at this or another table, is
            // removed before the new one is stored.
            foreach (var existing in _battleTableSessions.Where(p => p.Value.player == playerId)
                .Select(p => p.Key).ToList()) _battleTableSessions.Remove(existing);
            // Every open issues a new token, so keeps carrying an older token stop matching. The
            // session lapses after 15 seconds unless kept.
            var session = new BattleTableSession {
                table = table, peer = peer, player = playerId, clan = clan.id, request = args[2],
                token = System.Guid.NewGuid().ToString("N"),
                until = Time.realtimeSinceStartup + 15f
            };
            _battleTableSessions[table] = session;
            SendBattleTableSession(session);
        }

        private void SendBattleTableSession(BattleTableSession session) => Rpc.SendResponse(
            session.peer, "battle_table", JNode.Object().Set("open", true)
                .Set("request", session.request).Set("token", session.token).ToJson());

        // Every connection's RoutedRPC passes through here headed for one peer or for none,
        // and everything here is paid for once per message - nothing scans the world.
        public void OnRoutedRpc(ZPackage pkg) {
            // Nothing is recorded while economic recovery is required. The read position is saved
            // so that the finally block can restore it, leaving the package where it was for the
            // next reader.
            if (pkg == null || Db.EconomicRecoveryRequired) return;
            int at = pkg.GetPos();
            try {
                // Fields are read in wire order. Of the three longs, only the second, the sending
                // peer, is kept.
                pkg.ReadLong();
                long sender = pkg.ReadLong();
                pkg.ReadLong();
                var target = pkg.ReadZDOID();
                // Only the damage RPC aimed at a real object is considered, and only when that
                // object is a known boss. Its parameter package is then unpacked as HitData.
                if (pkg.ReadInt() != DamageRpcHash || target.IsNone()) return;
                var boss = ZDOMan.instance?.GetZDO(target);
                if (boss == null || BossOfPrefab(boss.GetPrefab()) == null) return;
                var content = pkg.ReadPackage();
                var hit = new HitData();
                hit.Deserialize(ref content);
                // A hit whose total damage is zero or less does not count as taking part.
                if (hit.m_damage.GetTotalDamage() <= 0f) return;
                // The named source rides in the message; I have that message, not the attacker's
                // connection, so I check the attacker is owned by the sender rather than trusting
                // the field by itself.
                var attacker = hit.m_attacker.IsNone() ? null : ZDOMan.instance.GetZDO(hit.m_attacker);
                if (attacker == null || attacker.GetOwner() != sender) return;
                // HittersFor also refreshes the boss's lastHitAt, which keeps its entry out of the
                // sweep.
                var hitters = HittersFor(boss.m_uid);
                // A hit from a player is credited by player id. Any other source counts for a clan
                // only when it carries a non-empty tag under TameWar.ClanKey.
                long who = attacker.GetLong(ZDOVars.s_playerID, 0L);
                if (who != 0L) hitters.players.Add(who);
                else {
                    string tag = attacker.GetString(TameWar.ClanKey, "");
                    if (tag.Length > 0) hitters.clans.Add(tag);
                }
            } finally { pkg.SetPos(at); }
        }

        // A client names the fighters of a boss; only the client that owns the boss is heard.
        public void NoteBossHit(long sender, ZDOID bossId, string entry) {
            // An empty entry, or one longer than 64 characters, is dropped before parsing.
            if (Db.EconomicRecoveryRequired || bossId.IsNone() || string.IsNullOrEmpty(entry) || entry.Length > 64) return;
            var boss = ZDOMan.instance?.GetZDO(bossId);
            // The report counts only when the sender currently owns the boss object.
            if (boss == null || BossOfPrefab(boss.GetPrefab()) == null || boss.GetOwner() != sender) return;
            var hitters = HittersFor(bossId);
            BossFightTally.Read(entry, hitters.players, hitters.clans);
        }

        /// <summary>
        /// Returns the live hitter set for a boss, creating it on first use, and stamps it with the
        /// current time. Both callers are recording fresh activity, so the stamp marks the latest
        /// hit.
        /// </summary>
        private BossHitters HittersFor(ZDOID boss) {
            if (!_bossHits.TryGetValue(boss, out var hitters)) _bossHits[boss] = hitters = new BossHitters();
            hitters.lastHitAt = Time.realtimeSinceStartup;
            return hitters;
        }

        /// <summary>
        /// Builds a separate set merging the live hits with the tally stored on the boss under
        /// BossFightTally.Key, so a fight is still seen after its live entry has been swept. The
        /// live sets are not changed.
        /// </summary>
        private BossHitters HittersOf(ZDO boss) {
            var hitters = new BossHitters();
            if (boss == null) return hitters;
            if (_bossHits.TryGetValue(boss.m_uid, out var live)) {
                hitters.players.UnionWith(live.players);
                hitters.clans.UnionWith(live.clans);
            }
            BossFightTally.Read(boss.GetString(BossFightTally.Key, ""), hitters.players, hitters.clans);
            return hitters;
        }

        private void SweepBossHits() {
            float now = Time.realtimeSinceStartup;
            // The sweep runs at most once every 60 seconds and drops entries idle for longer than
            // BossHitsKeptSeconds.
            if (now - _bossHitsSweptAt < 60f) return;
            _bossHitsSweptAt = now;
            foreach (var stale in _bossHits.Where(kv => now - kv.Value.lastHitAt > BossHitsKeptSeconds)
                .Select(kv => kv.Key).ToList()) _bossHits.Remove(stale);
        }

        /// <summary>
        /// A clan advances only when this boss is the one its next age waits for and it took part
        /// in the fight, so one call raises any clan by at most one age. Deeds are recorded before
        /// the age changes.
        /// </summary>
        private void AdvanceAges(string bossKey, BossHitters hitters) {
            if (string.IsNullOrEmpty(bossKey) || hitters == null) return;
            foreach (var clan in Db.Store.clans) {
                var next = ClanAges.NextBoss(clan.age);
                if (next == null || next.Key != bossKey || !hitters.Fought(clan)) continue;
                DeedsOnAgeAdvanced(clan, bossKey, ClanDatabase.Now());
                // Clamp keeps the new age within ClanAges' range.
                clan.age = ClanAges.Clamp(clan.age + 1);
                Db.Dirty = true;
                _pushPending = true;
                NotifyClan(clan, ClanAges.ReachedLine(clan.age), 0L, false);
                Log.Info(LocalizationRuntime.Diagnostic("diagnostic.age.advanced",
                    new Dictionary<string, string> {
                        ["tag"] = clan.tag,
                        ["land"] = ClanAges.Land(clan.age),
                        ["boss"] = LocalizationRuntime.Term(next.Name, "relic.boss.")
                    }));
            }
        }

        /// <summary>
        /// Picks the clan's table that is nearest, on the ground plane, to any of its claims,
        /// falling back to outposts when it has no claims. With neither, every table scores 0 and
        /// the lowest ZDOID wins. For example, with claims at x=0 and x=100, a table at (10, 5)
        /// scores 10 and one at (95, 0) scores 5, so the second is chosen.
        /// </summary>
        private ZDO TableOf(Clan clan) {
            if (clan == null) return null;
            var tables = TablesOf(clan);
            if (tables.Count == 0) return null;
            var claims = Db.Store.claims.Where(c => c.clanId == clan.id)
                .Select(c => new Vector3(c.x, 0f, c.z)).ToList();
            if (claims.Count == 0) claims = Db.Store.outposts.Where(o => o.clanId == clan.id)
                .Select(o => new Vector3(o.x, 0f, o.z)).ToList();
            ZDO best = null;
            float bestDistance = float.MaxValue;
            foreach (var zdo in tables) {
                var at = zdo.GetPosition();
                float distance = claims.Count == 0 ? 0f
                    : claims.Min(h => Utils.DistanceXZ(h, at));
                // Equal distances go to the lower ZDOID, so the pick does not depend on the order
                // of the list.
                if (best == null || distance < bestDistance ||
                    (distance == bestDistance && IdBefore(zdo.m_uid, best.m_uid))) {
                    best = zdo;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Tables seen within TablesReadSeconds are grouped by the clan holding their ground. The
        /// grouping is rebuilt at most once per frame and shared by every call in that frame, and
        /// tables on unheld ground belong to no one. The returned list is the cached one or
        /// NoTables, so callers must not modify it.
        /// </summary>
        private List<ZDO> TablesOf(Clan clan) {
            if (clan == null) return NoTables;
            if (_tablesFrame != Time.frameCount) {
                _tablesFrame = Time.frameCount;
                _tablesByHolder.Clear();
                foreach (var zdo in StableIds.Recent(TablePrefab, TablesReadSeconds))
                {
                    if (zdo == null) continue;
                    var holder = HolderOfGround(zdo.GetPosition());
                    if (holder == null) continue;
                    if (!_tablesByHolder.TryGetValue(holder, out var tables))
                        _tablesByHolder[holder] = tables = new List<ZDO>();
                    tables.Add(zdo);
                }
            }
            return _tablesByHolder.TryGetValue(clan.id, out var owned) ? owned : NoTables;
        }

        /// <summary>
        /// Orders by user id, then by id; for example, (1, 9) comes before (2, 0), and (2, 3)
        /// before (2, 7).
        /// </summary>
        private static bool IdBefore(ZDOID a, ZDOID b) => a.UserID == b.UserID ? a.ID < b.ID : a.UserID < b.UserID;

        private bool HasTable(Clan clan) => TableOf(clan) != null;

        /// <summary>
        /// A null reason becomes empty text inside the refusal.
        /// </summary>
        private static string BattleRefusal(string reason) => LocalizationRuntime.SourceText(
            "server.clanbattle.refusal", new Dictionary<string, string> { ["reason"] = reason ?? "" });

        private void ReturnWager(Clan clan, List<ItemStack> wager, string recoveryClanId) {
            if (wager == null || wager.Count == 0) return;
            // When the clan is gone, the return goes to the account named by recoveryClanId
            // instead.
            string id = clan?.id ?? recoveryClanId;
            Db.Store.wagers.Return(id, wager);
            CompactWagerStacks(Db.Store.wagers.Account(id).returns);
            Db.Dirty = true;
        }

        // A clan's age, capped at the fifth; no clan stands at age 0.
        private static int AgeOf(Clan clan) => clan == null ? 0 : Mathf.Min(ClanAges.Clamp(clan.age), BossDef.BattleAges);

        // An age is keyed by the boss that brought it; age 0 has no key.
        private static string AgeKey(int age) => age <= 0 ? "" :
            ClanWars.Model.BossDef.All[Mathf.Min(age, Mathf.Min(BossDef.BattleAges, ClanWars.Model.BossDef.All.Length)) - 1].Key;

        // The biome an age's boss comes from, Meadows when there is none.
        private static Heightmap.Biome BiomeOfAge(string ageKey) {
            // The boss's biome name is parsed case-insensitively. An unknown key, or a name that
            // does not parse, gives Meadows.
            var boss = string.IsNullOrEmpty(ageKey) ? null : BossDef.ByKey(ageKey);
            return boss != null && System.Enum.TryParse(boss.DefaultBiome, true, out Heightmap.Biome biome)
                ? biome : Heightmap.Biome.Meadows;
        }

        // Records the boss against the clan of every player present at its death.
        private void CreditBossKill(string bossKey, IEnumerable<long> present) {
            // A clan with several members present is credited once, because the key is checked
            // before it is added.
            if (string.IsNullOrEmpty(bossKey) || present == null) return;
            foreach (long pid in present) {
                var clan = Db.ByPlayer(pid);
                if (clan == null || clan.bossesKilled.Contains(bossKey)) continue;
                clan.bossesKilled.Add(bossKey);
                Db.Dirty = true;
            }
        }

        // Folds bosses killed in older builds into the clans' own counts, once. The history
        // file remembers which clans were present when each one died.
        private void MigrateClanAges() {
            // The stored flag is set even when nothing was credited, so this runs at most once per
            // store.
            if (Db.Store.clanAgesMigrated) return;
            int credited = 0;
            foreach (var record in Db.Store.bossHistory) {
                if (record == null || string.IsNullOrEmpty(record.boss) || string.IsNullOrEmpty(record.present)) continue;
                // The present text is split on comma-and-space, and each entry must begin with a
                // bracketed tag; for example, "[ABC] Name" gives ABC. Entries not starting with
                // '[', or with an empty tag as in "[]", where close is 1, are skipped.
                foreach (var part in record.present.Split(new[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries)) {
                    int close = part.IndexOf(']');
                    if (!part.StartsWith("[") || close < 2) continue;
                    var clan = Db.ByTag(part.Substring(1, close - 1));
                    if (clan == null || clan.bossesKilled.Contains(record.boss)) continue;
                    clan.bossesKilled.Add(record.boss);
                    // Age only ever rises here, becoming the larger of the current age and the one
                    // implied by the bosses now listed.
                    clan.age = Mathf.Max(clan.age, ClanAges.FromBosses(clan.bossesKilled));
                    credited++;
                }
            }
            if (credited > 0) Log.Info("Clan ages read back from the boss history: " + credited + " boss(es) credited.");
            Db.Store.clanAgesMigrated = true;
            Db.Dirty = true;
        }

        // A clan mid-battle is committed to it. Changing the roster underneath that is how a
        // match is chosen rather than won, and it is how a member walks off holding relics.
        private bool RefuseDuringClanBattle(long peer, Clan clan, string what, bool disbanding = false) {
            // Returns true when the caller must stop, after the peer has been told why. A battle
            // being fought blocks any action named by what; an arranged battle that is not yet
            // fought blocks only disbanding.
            if (clan == null) return false;
            var battle = Db.Store.clanBattles.FirstOrDefault(b => b.Live && b.Involves(clan.id));
            if (battle == null) return false;
            if (battle.State == ClanBattleState.Fighting) {
                Rpc.SendText(peer, "<color=red>You cannot " + what + " while your clan's battle is being fought.</color>");
                return true;
            }
            if (disbanding) {
                Rpc.SendText(peer, "<color=red>You cannot disband the clan while it has a clan battle arranged. Withdraw or decline the challenge, or let it run out.</color>");
                return true;
            }
            return false;
        }

        private void SettleClanBattlesOf(Clan clan) {
            if (clan == null) return;
            // Ends every live battle of the clan. A battle being fought is forfeited to the
            // opponent. Any other battle is cancelled, and the opposing clan, looked up
            // beforehand, is notified.
            foreach (var battle in Db.Store.clanBattles
                .Where(b => b.Live && b.Involves(clan.id)).ToList()) {
                var other = Db.ById(battle.Opponent(clan.id));
                if (battle.State == ClanBattleState.Fighting)
                    EndClanBattle(battle, ClanBattleOutcome.Forfeited, battle.Opponent(clan.id), false);
                else {
                    EndClanBattle(battle, ClanBattleOutcome.Cancelled, null, false);
                    NotifyClan(other, "<color=orange>[" + clan.tag + "] is no more. The battle is off, and any saved wager is queued for return.</color>",
                        0L, false);
                }
            }
        }

        // Every step of negotiation sits behind the table; without a live table session
        // nothing is bound.
        private bool AtBattleTable(long peer, long playerId) {
            if (HasBattleTableSession(peer, playerId)) return true;
            Rpc.SendText(peer, LocalizationRuntime.SourceText("ui.battleflow.table_required"));
            return false;
        }

        /// <summary>
        /// Uses the configured seconds, but never fewer than 60; a setting of 30 gives 60, and
        /// fractions are truncated by the cast.
        /// </summary>
        private static long AnswerWindow() => (long)Mathf.Max(60f, ModConfig.BattleCommenceWindowSeconds.Value);

        /// <summary>
        /// Declines an offer made to this officer's clan. Every refusal here shows the client the
        /// same setup_changed text, except a pending setup transfer for the clan, which gets the
        /// transfer-pending message.
        /// </summary>
        public void CmdClanBattleAnswer(long peer, long playerId, List<string> args) {
            if (!AtBattleTable(peer, playerId)) return;
            var clan = Db.ByPlayer(playerId);
            if (clan == null || !clan.HasRank(playerId, ClanRank.Officer)) {
                Rpc.SendText(peer, LocalizationRuntime.SourceText("ui.battleflow.setup_changed"));
                return;
            }
            var battle = Db.Store.clanBattles.FirstOrDefault(b => b.Live && b.challengedClan == clan.id
                && b.State == ClanBattleState.Offered);
            if (battle == null) {
                Rpc.SendText(peer, LocalizationRuntime.SourceText("ui.battleflow.setup_changed"));
                return;
            }
            if (HasPendingBattleSetup(clan.id)) {
                Rpc.SendText(peer, BattleTransferPending);
                return;
            }
            // The challenger is looked up before the battle ends so that it can still be notified.
            var challenger = Db.ById(battle.challengerClan);
            EndClanBattle(battle, ClanBattleOutcome.Declined, null, false);
            // If ending the battle leaves the store needing economic recovery, the peer is told
            // and no clan notices or broadcast follow.
            if (Db.EconomicRecoveryRequired) {
                TellRecovery(peer);
                return;
            }
            NotifyClan(clan, LocalizationRuntime.SourceText(
                "server.clanserver_clanbattles.your_clan_declined_s_challenge", new Dictionary<string, string> { ["challengertag"] = battle.challengerTag }),
                0L, false);
            NotifyClan(challenger, LocalizationRuntime.SourceText(
                "server.clanserver_clanbattles.challenge_declined_wager_queued", new Dictionary<string, string> { ["tag"] = clan.tag }),
                0L, false);
            Broadcast();
        }

        /// <summary>
        /// The challenging clan's officer settles a countered battle. A first argument of "accept"
        /// accepts; anything else, including no arguments, walks away and declines.
        /// </summary>
        public void CmdClanBattleConfirm(long peer, long playerId, List<string> args) {
            if (!AtBattleTable(peer, playerId)) return;
            var clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "answer a wager")) return;
            var battle = Db.Store.clanBattles.FirstOrDefault(b => b.Live && b.challengerClan == clan.id
                && b.State == ClanBattleState.Countered);
            if (battle == null) { Rpc.SendText(peer, "<color=orange>No clan has answered your challenge.</color>"); return; }
            var other = Db.ById(battle.challengedClan);
            if (args.Count > 0 && args[0] == "accept") {
                var now = ClanDatabase.Now();
                // Acceptance is refused while an inventory transfer for this battle is still
                // pending.
                if (InventoryPending(battle.id)) { Rpc.SendText(peer, BattleTransferPending); return; }
                battle.acceptedAt = now;
                // The same window is granted again, now as the deadline for the fight to commence.
                battle.commenceBy = now + AnswerWindow();
                battle.State = ClanBattleState.Accepted;
                Db.Dirty = true;
                // The state change is saved before either clan is told. On failure the peer is
                // sent to recovery and no notices go out.
                if (!SaveWagers()) { TellRecovery(peer); return; }
                string when = Minutes(battle.commenceBy - now);
                NotifyClan(clan, LocalizationRuntime.SourceText(
                    "server.clanserver_clanbattles.the_wagers_are_set_against_commence_within", new Dictionary<string, string> { ["challengedtag"] = battle.challengedTag, ["when"] = when }),
                    0L, true);
                NotifyClan(other, LocalizationRuntime.SourceText(
                    "server.clanserver_clanbattles.took_your_wager_commence_within", new Dictionary<string, string> { ["tag"] = clan.tag, ["when"] = when }),
                    0L, true);
                Broadcast();
            } else {
                EndClanBattle(battle, ClanBattleOutcome.Declined, null, false);
                if (Db.EconomicRecoveryRequired) {
                    TellRecovery(peer);
                    return;
                }
                NotifyClan(clan, "<color=orange>Your clan walked away from [" + battle.challengedTag + "]'s wager.</color>", 0L, false);
                NotifyClan(other, "<color=orange>[" + clan.tag + "] would not take your wager. The battle is off.</color>", 0L, false);
                Broadcast();
            }
        }

        /// <summary>
        /// A null or empty wager is described with the fixed nothing-but-the-winning text instead
        /// of a list of items.
        /// </summary>
        private static string Staked(List<ItemStack> wager) =>
            wager == null || wager.Count == 0 ? LocalizationRuntime.SourceText("server.clanserver_clanbattles.nothing_but_the_winning") : Describe(wager);
    }
}
