using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ClanWars.Deeds;
using ClanWars.Model;
using ClanWars.Net;

namespace ClanWars.Server
{
    // Deeds on the server's books — the only place they count.
    //   Paths are dealt per age, season deeds per season; progress is measured
    // and paid here, where no client lives. Gold in a clan's ward box is staged
    // as a debit through the journal, and nothing is staged unless the journal
    // is ready.
    public partial class ClanServer
    {
        /// <summary>A piece broke; if it stood inside an active raid's ground,
        /// that raid hears of it.</summary>
        internal void NotePieceBroken(ZDO zdo)
        {
            if (zdo == null || !DeedsConfig.ServerEnabled) return;
            var raid = RaidOver(zdo.GetPosition()); if (raid != null) DeedsOnPieceBrokenInRaid(raid);
        }

        private Raid RaidOver(Vector3 at)
        {
            // Radii below 1 are raised to 1, so a zero or negative setting still claims a small
            // area.
            float r = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            float outR = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
            foreach (var raid in Db.Store.raids)
            {
                if (raid.State != RaidState.Active) continue;
                float cx, cz, radius;
                if (raid.onOutpost)
                {
                    var outpost = Db.Store.outposts.FirstOrDefault(o => o.SameFlag(raid.wardUser, raid.wardId));
                    // A raid whose outpost or claim no longer exists is skipped instead of
                    // matching.
                    if (outpost == null) continue;
                    cx = outpost.x; cz = outpost.z; radius = outR;
                }
                else
                {
                    var claim = Db.FindClaim(raid.wardUser, raid.wardId);
                    if (claim == null) continue;
                    cx = claim.x; cz = claim.z; radius = r;
                }
                float dx = at.x - cx, dz = at.z - cz;
                // Squared distances avoid a square root. A point exactly on the radius counts as
                // inside.
                if (dx * dx + dz * dz <= radius * radius) return raid;
            }
            return null;
        }

        // ===== the gold deposit ==========================================
        //   Coins dropped into the clan's OWN ward-box chest become a staged
        // debit in the journal, while a member of that clan is online and no
        // earlier transaction already holds that container.
        private void TakeGoldDeposits()
        {
            // Nothing is staged while recovery is required, the journal is not ready or world
            // saving is blocked, since a debit must pass through the journal.
            if (!DeedsConfig.ServerEnabled || Db.EconomicRecoveryRequired || !Journal.Ready || WorldSaveContext.Blocked) return;
            foreach (var claim in Db.Store.claims)
            {
                var clan = Db.ById(claim.clanId);
                // Deposits are taken only while a member of the owning clan is connected.
                if (clan == null || !AnyMemberHere(clan)) continue;
                var zdo = WardClaims.ZdoOf(claim);
                if (zdo == null) continue;
                int gold;
                // A chest whose inventory cannot be read is skipped for this pass and retried on
                // the next tick, rather than ending the whole sweep.
                try { gold = PostInventory.CountIn(zdo, "Coins"); } catch { continue; }
                if (gold <= 0) continue;
                string identity = zdo.GetString("ClanWars_InventoryIdentity", "");
                // A container whose identity is already held by an earlier inventory transaction
                // is left alone, so the same coins are never staged twice. An empty identity skips
                // this check.
                if (identity.Length > 0 && Db.Store.inventoryTransactions.Any(t => t.containerIdentity == identity)) continue;
                var debit = Debit(GoldDepositPurpose, clan.id,
                    "ward/" + claim.wardUser.ToString(CultureInfo.InvariantCulture) + "/" +
                    claim.wardId.ToString(CultureInfo.InvariantCulture) + "/" + Db.NextId());
                var items = new System.Collections.Generic.List<ItemStack> { new ItemStack("Coins", gold) };
                if (!PostInventory.StageDebit(zdo, items, -1, debit, Journal, out _)) continue;
                // StageDebit can itself put the database into economic recovery; once it has, no
                // further container is staged in this pass and the clan is not told of this
                // deposit.
                if (Db.EconomicRecoveryRequired) return;
                NotifyClan(clan, DeedLines.DepositStagedLine(gold), 0, false);
                _pushPending = true;
            }
        }

        /// <summary>The periodic measuring, on the server's own clock: season
        /// deeds dealt once, gold deposits taken, then every clan's paths dealt,
        /// its feuds expired and — while a member is online, at most once a
        /// minute — its deeds measured.</summary>
        private void TickDeeds()
        {
            if (Time.realtimeSinceStartup < _nextDeedsTick) return;
            // The next tick is scheduled before the checks, so the sweep runs at most every five
            // seconds even while it is disabled.
            _nextDeedsTick = Time.realtimeSinceStartup + DeedsTickSeconds;
            if (!DeedsConfig.ServerEnabled || Db.EconomicRecoveryRequired) return;
            long now = ClanDatabase.Now();
            bool any = false;

            if (Db.Store.seasonRunning && Db.Store.deedsSeasonDealt != Db.Store.seasonNumber)
            { DealSeasonDeeds(now); any = true; }

            TakeGoldDeposits();

            foreach (var clan in Db.Store.clans)
            {
                if (EnsureDealt(clan, now)) any = true;
                if (ExpireFeuds(clan, now)) any = true;
                if (!AnyMemberHere(clan)) continue;
                _deedsMeasuredAt.TryGetValue(clan.id, out float at);
                // At most one measuring per clan per minute on the tick; MeasureDeedsFor allows
                // one every ten seconds on demand. A clan never measured reads 0.
                if (Time.realtimeSinceStartup - at < DeedsMeasureSeconds) continue;
                if (MeasureDeeds(clan, now))
                    any = true;
            }
            if (any) { Db.Dirty = true; _pushPending = true; }
        }

        /// <summary>Measure one clan's deeds now, unless they were measured
        /// within the last ten seconds.</summary>
        private void MeasureDeedsFor(Clan clan)
        {
            if (clan == null || !DeedsConfig.ServerEnabled || Db.EconomicRecoveryRequired) return;
            _deedsMeasuredAt.TryGetValue(clan.id, out float at);
            if (Time.realtimeSinceStartup - at < DeedsMeasureOnOpenSeconds) return;
            if (MeasureDeeds(clan, ClanDatabase.Now())) { Db.Dirty = true; _pushPending = true; }
        }

        // A member counts as 'here' while their peer is connected.
        private bool AnyMemberHere(Clan clan)
        {
            foreach (var m in clan.members)
                if (_playerToPeer.ContainsKey(m.playerId)) return true;
            return false;
        }

        /// <summary>Set the clan path and every member's personal path up for
        /// the clan's current age. On a change of age, open deeds go, and Done
        /// ones go once their age is paid or their path is broken; PvP deeds
        /// are not a path and stay.</summary>
        private bool EnsureDealt(Clan clan, long now)
        {
            bool changed = false;
            int age = ClanAges.Clamp(clan.age);
            if (clan.deedsAge != age)
            {
                changed = true;
                var broken = BrokenPaths(clan.deeds, DeedList.ClanPath, DeedCatalogue.ClanPaths);
                // PvP deeds survive a change of age. Open path deeds are dropped, and Done ones
                // are dropped once their age is paid or their path for that age is broken.
                clan.deeds.RemoveAll(d => !d.IsPvp && (d.Open ||
                    (d.Done && (d.age <= clan.pathPaidAge || broken.Contains(d.age)))));
                clan.deedsAge = age;
                if (age < DeedCatalogue.ClanPaths.Length)
                    foreach (var t in DeedCatalogue.ClanPaths[age])
                        clan.deeds.Add(Deal(clan, t, DeedList.ClanPath, age, now, 0));
            }

            foreach (var m in clan.members)
            {
                if (m.deedsAge == age) continue;
                changed = true;
                var ledger = Db.LedgerOf(m.playerId, false);
                // The higher of the member's and the ledger's paid age counts, so a member who
                // left and rejoined is not paid twice for an age. A missing ledger counts as -1.
                int paidAge = Math.Max(m.pathPaidAge, ledger != null ? ledger.pathPaidAge : -1);
                var brokenP = BrokenPaths(m.deeds, DeedList.Personal, DeedCatalogue.PersonalPaths);
                m.deeds.RemoveAll(d => d.Open || (d.Done && (d.age <= paidAge || brokenP.Contains(d.age))));
                m.deedsAge = age;
                if (age < DeedCatalogue.PersonalPaths.Length)
                    foreach (var t in DeedCatalogue.PersonalPaths[age])
                    {
                        // A step the ledger already paid is dealt Done; a fight
                        // against a boss the member already fought is dealt
                        // finished.
                        var deed = Deal(clan, t, DeedList.Personal, age, now, m.playerId);
                        // A step the ledger already paid is forced to Done after Finish, so it is
                        // never paid again.
                        if (ledger != null && ledger.Paid(age, deed.kind, deed.target))
                        { Finish(deed, now); deed.State = DeedState.Done; }
                        else if (deed.Kind == DeedKind.Fight && m.bossesFought.Contains(deed.target))
                            Finish(deed, now);
                        m.deeds.Add(deed);
                    }
            }
            return changed;
        }

        /// <summary>The ages of a list whose paths are incomplete: a step still
        /// open, or fewer steps than the catalogue sets for that age.</summary>
        private static HashSet<int> BrokenPaths(List<Deed> deeds, DeedList list, DeedTemplate[][] paths)
        {
            var broken = new HashSet<int>();
            // Only deeds of the given list are grouped, so clan-path and personal deeds never
            // break each other's paths.
            foreach (var g in deeds.Where(d => d.List == list).GroupBy(d => d.age))
            {
                // An age outside the catalogue counts as needing int.MaxValue steps, so any group
                // at that age is always reported broken.
                int set = g.Key >= 0 && g.Key < paths.Length ? paths[g.Key].Length : int.MaxValue;
                if (g.Any(d => d.Open) || g.Count() < set) broken.Add(g.Key);
            }
            return broken;
        }

        private Deed Deal(Clan clan, DeedTemplate t, DeedList list, int age, long now, long playerId)
        {
            int amount = Mathf.Max(1, t.Amount);
            // A counted deed scales with its clan's size when it is dealt; the
            // personal path never does.
            if (list != DeedList.Personal && DeedFamilies.Counted(t.Kind))
                amount = Scaled(clan, amount);
            return new Deed
            {
                id = Db.NextId(), Kind = t.Kind, List = list, target = t.Target, amount = amount,
                age = age, reward = RewardOf(list, t.Kind, age), dealtAt = now, playerId = playerId
            };
        }

        // A kind's effort times the baseline, raised by age and rounded to a
        // multiple of five.
        private static int Weighed(int baseline, DeedKind kind, int age)
            => ByAge(baseline * DeedCatalogue.Effort(kind), age);

        private static int ByAge(int amount, int age)
            => Mathf.Max(0, Mathf.RoundToInt(amount * (1f + DeedsConfig.ServerRewardPerAge * Mathf.Max(0, age)) / 5f) * 5);

        // Each member above the baseline adds 'ServerSizePerMember' of the
        // amount, up to 'ServerSizeCap'.
        private static int Scaled(Clan clan, int baseAmount)
        {
            // Example: with 7 members, base 3, 0.1 per member and cap 1.5, by = 1.4, so an amount
            // of 10 becomes 14. The scale never falls below 1, and the result is at least 1.
            int members = Mathf.Max(0, clan.members.Count - DeedsConfig.ServerSizeBaseMembers);
            float by = Mathf.Clamp(1f + DeedsConfig.ServerSizePerMember * members,
                1f, DeedsConfig.ServerSizeCap);
            return Mathf.Max(1, Mathf.RoundToInt(baseAmount * by));
        }

        private static int RewardOf(DeedList list, DeedKind kind, int age)
        {
            switch (list)
            {
                case DeedList.ClanPath: return Weighed(DeedsConfig.ServerGoldPathStep, kind, age);
                case DeedList.Personal: return Weighed(DeedsConfig.ServerCoinsPersonalStep, kind, age);
                case DeedList.Feud: return DeedsConfig.ServerRenownBloodFeud;
                // A duellist deed is paid in hacksilver, every other season
                // deed in renown.
                case DeedList.Season: return kind == DeedKind.Duellist
                    ? DeedsConfig.ServerHacksilverDuellist : DeedsConfig.ServerRenownPvpDeed;
                default: return 0;
            }
        }

        /// <summary>Deal the season's PvP deeds to every war-bound clan, once
        /// per season: a random pick from the war deeds, never scaled by
        /// roster.</summary>
        private void DealSeasonDeeds(long now)
        {
            var store = Db.Store;
            // The season is marked dealt before any clan is touched, so the tick deals it once
            // even if some clans are skipped.
            store.deedsSeasonDealt = store.seasonNumber;
            foreach (var clan in store.clans)
            {
                // Last season's PvP deeds are removed from every clan, including clans that are
                // not war-bound.
                clan.deeds.RemoveAll(d => d.IsPvp);
                if (!clan.warbound || !DeedsConfig.ServerEnabled) continue;
                var pool = DeedCatalogue.WarDeeds.ToList();
                // Picks are removed from the pool, so a clan never gets the same war deed twice in
                // a season. When the pool is smaller than the configured count, only the pool's
                // size is dealt.
                for (int i = 0; i < DeedsConfig.ServerSeasonPvpDeeds && pool.Count > 0; i++)
                {
                    var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
                    pool.Remove(pick);
                    var deed = Deal(clan, pick, DeedList.Season, store.seasonNumber, now, 0);
                    // Deal may scale counted kinds by roster, so the template amount is set again
                    // here to keep every clan's season target equal.
                    deed.amount = Mathf.Max(1, pick.Amount); // never scaled by roster — the race stays even
                    clan.deeds.Add(deed);
                }
            }
            Db.Dirty = true; _pushPending = true;
        }

        private void LapseSeasonDeeds()
        {
            foreach (var clan in Db.Store.clans)
                clan.deeds.RemoveAll(d => d.IsPvp);
            Db.Dirty = true; _pushPending = true;
        }

        private static bool ExpireFeuds(Clan clan, long now)
            => clan.deeds.RemoveAll(d => d.List == DeedList.Feud && d.Open && d.expiresAt > 0 && now >= d.expiresAt) > 0;

        // One deed's progress, with the words the clan hears when it completes.
        private bool Advance(Clan clan, Deed deed, int progress, long now)
        {
            if (deed == null || !deed.Open) return false;
            // Progress is clamped to 0 through amount. An unchanged value reports no change, so
            // callers only mark the database dirty on real progress.
            progress = Mathf.Clamp(progress, 0, deed.amount);
            if (progress == deed.progress) return false;
            deed.progress = progress;
            if (progress >= deed.amount)
            {
                Finish(deed, now);
                // PvP deeds are paid at once. Path and personal deeds are only announced here;
                // their payment is left to other code.
                if (deed.IsPvp) PayPvpDeed(clan, deed, now);
                else if (deed.List != DeedList.Personal)
                    NotifyClan(clan, DeedLines.ReadyLine(deed), 0, false);
                else TellPlayer(deed.playerId, DeedLines.ReadyLine(deed));
            }
            return true;
        }

        // Completion fills the progress and stamps the time; a PvP deed ends
        // Answered, any other deed Ready for the Warlord.
        private static void Finish(Deed deed, long now)
        {
            deed.progress = deed.amount;
            deed.State = deed.IsPvp ? DeedState.Answered : DeedState.Ready;
            deed.doneAt = now;
        }

        // ----- paying a season deed -----------------------------------------
        // A duellist deed adds hacksilver to the clan; any other season deed
        // adds renown and mints the matching hacksilver.
        private void PayPvpDeed(Clan clan, Deed deed, long now)
        {
            var rules = ModConfig.Renown();
            int amount = RewardOf(deed.List, deed.Kind, deed.age);
            if (deed.Kind == DeedKind.Duellist)
            {
                if (!RenownBook.Earns(clan, rules) || amount <= 0) return;
                long sum = amount;
                // The hacksilver sum saturates at long.MaxValue instead of overflowing.
                clan.hacksilver = clan.hacksilver > long.MaxValue - sum ? long.MaxValue : clan.hacksilver + sum;
                NotifyClan(clan, DeedLines.PaidHacksilverLine(deed, sum), 0, false);
                return;
            }
            // Renown is only paid while the rules are enabled, the season is open and the clan
            // earns; otherwise the deed stays Answered and unpaid.
            if (!rules.Enabled || !SeasonOpen(rules, now) || !RenownBook.Earns(clan, rules) || amount <= 0) return;
            RenownBook.Add(Db.Store, clan.id, amount, now);
            NotifyClan(clan, DeedLines.PaidRenownLine(deed, amount), 0, false);
            TellHacksilver(clan, MintHacksilver(clan, amount));
            // The cached renown board is cleared because its order has just changed.
            _renownBoard = null; // the board's order just changed
        }

        // ----- the event hooks ----------------------------------------------

        private static int DealAge(int age) => Mathf.Min(ClanAges.Clamp(age), DeedCatalogue.ClanPaths.Length - 1);

        private static IEnumerable<Deed> OpenClanDeeds(Clan clan, DeedKind kind)
            => clan.deeds.Where(d => d.Open && d.Kind == kind && d.List == DeedList.ClanPath);

        private void DeedsOnBossFell(string bossKey, BossHitters hitters, long now)
        {
            if (!DeedsConfig.ServerEnabled || hitters == null) return;
            bool any = false;
            foreach (var clan in Db.Store.clans)
            {
                int present = 0;
                foreach (var m in clan.members)
                {
                    if (!hitters.players.Contains(m.playerId)) continue;
                    present++;
                    if (!m.bossesFought.Contains(bossKey)) { m.bossesFought.Add(bossKey); any = true; }
                    foreach (var d in m.deeds.Where(d => d.Open && d.Kind == DeedKind.Fight && d.target == bossKey).ToList())
                        any = Advance(clan, d, 1, now) || any;
                }
                if (present == 0) continue;
                // A rematch counts only when more members were present at this
                // boss's fall than the clan's remembered count.
                int already = RematchCount(clan, bossKey);
                foreach (var d in OpenClanDeeds(clan, DeedKind.Rematch).Where(d => d.target == bossKey).ToList())
                    if (present > already) any = Advance(clan, d, 1, now) || any;
                if (present > already) { SetRematchCount(clan, bossKey, present); any = true; }
            }
            if (any) { Db.Dirty = true; _pushPending = true; }
        }

        /// <summary>A player revealed a location. If it is an altar, every
        /// open Find deed for it — among the member's own deeds and the clan
        /// path — advances.</summary>
        internal void LocationRevealed(long peer, string location)
        {
            if (!DeedsConfig.ServerEnabled || string.IsNullOrEmpty(location) || !DeedCatalogue.IsAltar(location)) return;
            if (!_peerToPlayer.TryGetValue(peer, out long playerId)) return;
            long now = ClanDatabase.Now();
            bool any = false;
            foreach (var clan in Db.Store.clans)
            {
                var member = clan.members.FirstOrDefault(x => x.playerId == playerId);
                if (member == null) continue;
                foreach (var d in member.deeds.Where(d => d.Open && d.Kind == DeedKind.Find && d.target == location).ToList())
                    any = Advance(clan, d, 1, now) || any;
                foreach (var d in OpenClanDeeds(clan, DeedKind.Find).Where(d => d.target == location).ToList())
                    any = Advance(clan, d, 1, now) || any;
                // A player belongs to at most one clan, so the search stops at the first match.
                break;
            }
            if (any) { Db.Dirty = true; _pushPending = true; }
        }

        /// <summary>The clan's age advanced on this boss — every open Seek deed
        /// on the clan path for it advances.</summary>
        private void DeedsOnAgeAdvanced(Clan clan, string bossKey, long now)
        {
            if (!DeedsConfig.ServerEnabled) return;
            foreach (var d in OpenClanDeeds(clan, DeedKind.Seek).Where(d => d.target == bossKey).ToList())
                Advance(clan, d, 1, now);
        }

        // A rematch's memory: 'boss:count', one entry per boss — the most
        // members seen at that boss's fall.
        private static int RematchCount(Clan clan, string boss)
        {
            foreach (var e in clan.rematch)
                if (e.StartsWith(boss + ":", StringComparison.Ordinal)
                    && int.TryParse(e.Substring(boss.Length + 1),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    return n;
            return 0;
        }

        private static void SetRematchCount(Clan clan, string boss, int n)
        {
            // Old entries are removed before adding, so each boss keeps one entry.
            clan.rematch.RemoveAll(e => e.StartsWith(boss + ":", StringComparison.Ordinal));
            clan.rematch.Add(boss + ":" + n.ToString(CultureInfo.InvariantCulture));
        }

        private void DeedsOnCaravanDelivered(Shipment s, long now)
        {
            // Refund shipments carry the sender tag "REFUND" and never count toward a road deed.
            if (!DeedsConfig.ServerEnabled || s == null || s.fromClanTag == "REFUND") return;
            var sender = Db.ByTag(s.fromClanTag);
            var receiver = Db.ById(s.toClan);
            if (sender == null || receiver == null || sender.id == receiver.id) return;
            // Only a delivery between allied clans counts for the sender's
            // road deed.
            if (!Db.AreAllied(sender, receiver)) return;
            bool any = false;
            foreach (var d in OpenClanDeeds(sender, DeedKind.AlliesRoad).ToList())
                any = Advance(sender, d, 1, now) || any;
            if (any) { Db.Dirty = true; _pushPending = true; }
        }

        /// <summary>A raid settled. A won attack advances Decisive (or its
        /// outpost form), a defence Hold the Line; Bounty when one was
        /// collected; and a won attack on the rival advances the Blood Feud.</summary>
        private void DeedsOnRaidRenown(Clan winner, Clan loser, Raid raid,
            bool attackWon, bool bounty, long now)
        {
            if (!DeedsConfig.ServerEnabled || winner == null) return;
            var done = new System.Collections.Generic.List<DeedKind>();
            if (attackWon) done.Add(raid.onOutpost ? DeedKind.DecisiveOutpost : DeedKind.Decisive);
            else done.Add(DeedKind.HoldTheLine);
            if (bounty) done.Add(DeedKind.Bounty);
            foreach (var kind in done)
                foreach (var d in winner.deeds.Where(d => d.Open && d.Kind == kind && d.List == DeedList.Season).ToList())
                    Advance(winner, d, d.progress + 1, now);
            if (attackWon && loser != null)
                foreach (var d in winner.deeds.Where(d => d.Open && d.Kind == DeedKind.BloodFeud && d.rival == loser.id).ToList())
                    Advance(winner, d, 1, now);
        }

        /// <summary>A war-bound clan was captured by a rival during a running
        /// season: it is dealt one Blood Feud against that rival, unless one
        /// is already open.</summary>
        private void DeedsOnCaptured(Clan victim, Clan rival, long now)
        {
            if (!DeedsConfig.ServerEnabled || victim == null || rival == null || !victim.warbound || !Db.Store.seasonRunning) return;
            // A second capture by the same rival does not add a second open feud; a different
            // rival does get its own.
            if (victim.deeds.Any(d => d.Kind == DeedKind.BloodFeud && d.Open && d.rival == rival.id)) return;
            victim.deeds.Add(new Deed
            {
                id = Db.NextId(), Kind = DeedKind.BloodFeud, List = DeedList.Feud, target = "", amount = 1,
                age = Db.Store.seasonNumber, reward = DeedsConfig.ServerRenownBloodFeud, dealtAt = now,
                expiresAt = now + DeedsConfig.ServerBloodFeudHours * 3600L, rival = rival.id
            });
            NotifyClan(victim, DeedLines.FeudLine(rival.tag), 0, false);
            Db.Dirty = true; _pushPending = true;
        }

        /// <summary>A battle won: Champion advances, and Bounty when one was
        /// collected.</summary>
        private void DeedsOnBattleRenown(Clan winner, bool bounty, long now)
        {
            if (!DeedsConfig.ServerEnabled || winner == null) return;
            foreach (var d in winner.deeds.Where(d => d.Open && d.List == DeedList.Season &&
                (d.Kind == DeedKind.Champion || (bounty && d.Kind == DeedKind.Bounty))).ToList())
                Advance(winner, d, d.progress + 1, now);
        }

        // A bounty stands when the loser ranks above the winner on the renown
        // board, or the winner is not on it at all.
        private bool BountyStanding(Clan winner, Clan loser)
        {
            var board = RenownNow();
            int winnerAt = board.FindIndex(r => r.clanId == winner.id);
            int loserAt = board.FindIndex(r => r.clanId == loser.id);
            // A loser that is missing from the board never carries a bounty. A winner that is
            // missing from the board always ranks below the loser.
            return loserAt >= 0 && (winnerAt < 0 || loserAt < winnerAt);
        }

        /// <summary>A clan member claimed a relic — every open Relic Hunter
        /// season deed of the clan advances.</summary>
        private void DeedsOnRelicClaimed(long playerId, long now)
        {
            if (!DeedsConfig.ServerEnabled || playerId == 0) return;
            var clan = Db.ByPlayer(playerId); if (clan == null) return;
            foreach (var d in clan.deeds.Where(d => d.Open && d.Kind == DeedKind.RelicHunter && d.List == DeedList.Season).ToList())
                Advance(clan, d, d.progress + 1, now);
        }

        /// <summary>Hours the clan held a relic — every open Relic Keeper
        /// season deed advances by them.</summary>
        private void DeedsOnRelicHours(Clan clan, int hours, long now)
        {
            if (!DeedsConfig.ServerEnabled || clan == null || hours <= 0) return;
            foreach (var d in clan.deeds.Where(d => d.Open && d.Kind == DeedKind.RelicKeeper && d.List == DeedList.Season).ToList())
                Advance(clan, d, d.progress + hours, now);
        }

        /// <summary>Rival finds by the clan's ravens — every open Scout season
        /// deed advances by them.</summary>
        private void DeedsOnRavenFound(Clan clan, int rivalFinds, long now)
        {
            if (!DeedsConfig.ServerEnabled || clan == null || rivalFinds <= 0) return;
            foreach (var d in clan.deeds.Where(d => d.Open && d.Kind == DeedKind.Scout && d.List == DeedList.Season).ToList())
                Advance(clan, d, d.progress + rivalFinds, now);
        }
    }
}
