using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using ClanWars.Deeds;

namespace ClanWars.Server
{
    /// <summary>
    /// The clan authority and battle log.
    /// </summary>
    public partial class ClanServer
    {
        /// <summary>
        /// A qualifying win moves every open season duellist deed by exactly one. Unlike the siege
        /// path, this does not set Db.Dirty itself, so saving rests on what Advance does.
        /// </summary>
        private void DeedsOnQualifyingWin(long playerId, long now)
        {
            if (!DeedsConfig.ServerEnabled || playerId == 0) { return; }
            Clan clan = Db.ByPlayer(playerId);
            if (clan == null) { return; }

            // A winning night counts once however many opponents fall inside it.
            List<Deed> open = clan.deeds
                .Where(d => d.Open && d.Kind == DeedKind.Duellist && d.List == DeedList.Season)
                .ToList();
            foreach (Deed d in open) { Advance(clan, d, d.progress + 1, now); }
        }

        /// <summary>
        /// A piece of a building this clan raids just came down.
        /// </summary>
        internal void DeedsOnPieceBrokenInRaid(Raid raid)
        {
            if (!DeedsConfig.ServerEnabled || raid == null) { return; }
            Clan clan = Db.ById(raid.attackerClan);
            if (clan == null) { return; }
            long now = ClanDatabase.Now();
            bool advanced = false;

            List<Deed> open = clan.deeds
                .Where(d => d.Open && d.Kind == DeedKind.Siege && d.List == DeedList.Season)
                .ToList();
            // Each open siege deed keeps the id of the raid it is counting in seen[0]. A piece
            // from any other raid resets that deed to a count of one for the new raid.
            foreach (Deed d in open)
            {
                // A different raid starts the count over.
                if (d.seen.Count == 0 || d.seen[0] != raid.id)
                {
                    // Only the current raid id is kept, so the list holds at most one entry after
                    // this step.
                    d.seen.Clear();
                    d.seen.Add(raid.id);
                    d.progress = 0;
                }
                // The results are or-ed, so one deed that moves is enough to mark the database
                // dirty and queue a push.
                advanced |= Advance(clan, d, d.progress + 1, now);
            }
            if (advanced) { Db.Dirty = true; _pushPending = true; }
        }

        /// <summary>
        /// Turns in every ready deed at the Warlord: gold to the clan, Coins to
        /// the player.
        /// </summary>
        private void CmdDeedTurnIn(long peer, long playerId)
        {
            if (!DeedsConfig.ServerEnabled)
            {
                Rpc.SendText(peer, "<color=orange>Clan deeds are switched off on this server.</color>");
                return;
            }
            Clan clan = Db.ByPlayer(playerId);
            if (clan == null)
            {
                Rpc.SendText(peer, "<color=orange>Join a clan to deal with the Warlord.</color>");
                return;
            }
            // AtWarlord handles its own refusal, so a failed check simply returns here.
            if (!AtWarlord(peer, playerId)) { return; }

            long now = ClanDatabase.Now();
            ClanMember me = clan.Find(playerId);
            long goldEarned = 0;
            int coins = 0;
            int handed = 0;

            // Clan-wide work first, then the player's own list.
            List<Deed> finished = clan.deeds.Where(d => d.Ready && !d.IsPvp).ToList();
            foreach (Deed d in finished)
            {
                d.State = DeedState.Done;
                d.doneAt = now;
                goldEarned += RewardOf(d.List, d.Kind, d.age);
                handed++;
            }

            // The path finished: gold to the clan, Coins to the player, once.
            long pathGold = PathFinished(clan.deeds, DeedList.ClanPath, DeedCatalogue.ClanPaths,
                DeedsConfig.ServerGoldPathFinished, clan.deedsAge, ref clan.pathPaidAge);
            if (pathGold > 0) { goldEarned += pathGold; handed++; }

            DeedLedger ledger = null;
            bool personalChanged = false;
            if (me != null)
            {
                // The ledger is created if it is missing, because it carries the paid-step keys
                // and the Coins owed, and those must outlive the member's deed list.
                ledger = Db.LedgerOf(playerId, true);
                // Whichever of the member and the ledger reached the higher paid age wins. This
                // stops a stale ledger from paying an age the member already settled.
                if (me.pathPaidAge > ledger.pathPaidAge)
                {
                    ledger.pathPaidAge = me.pathPaidAge;
                }
                foreach (Deed d in me.deeds.Where(d => d.Ready).ToList())
                {
                    d.State = DeedState.Done;
                    d.doneAt = now;
                    personalChanged = true;
                    // The age, kind and target key means a deed that comes back with the same step
                    // is marked Done but is not paid a second time.
                    string key = DeedLedger.StepKey(d.age, d.kind, d.target);
                    if (ledger.paidSteps.Contains(key)) { continue; }
                    ledger.paidSteps.Add(key);
                    coins += RewardOf(d.List, d.Kind, d.age);
                    handed++;
                }
                // PathFinished returns a long. It is capped at int.MaxValue before the cast so
                // that a huge bonus cannot wrap into a negative Coin count.
                int coinPath = (int)Math.Min(int.MaxValue, PathFinished(me.deeds, DeedList.Personal,
                    DeedCatalogue.PersonalPaths, DeedsConfig.ServerCoinsPersonalFinished, me.deedsAge,
                    ref ledger.pathPaidAge));
                // The member is synced back to the ledger's paid age, so both records agree on the
                // next turn-in.
                me.pathPaidAge = ledger.pathPaidAge;
                if (coinPath > 0) { coins += coinPath; handed++; }
            }

            // handed counts only paid items. Deeds that were flipped to Done but skipped as
            // already paid leave it at zero.
            if (handed == 0)
            {
                // A ready personal deed that was already paid still changed state.
                if (personalChanged)
                {
                    Db.Dirty = true;
                    _pushPending = true;
                }
                Rpc.SendText(peer, "<color=orange>Nothing is ready to turn in.</color>");
                return;
            }

            if (goldEarned > 0)
            {
                // Saturating add: for example, gold at long.MaxValue - 5 plus 10 stays at
                // long.MaxValue instead of overflowing.
                clan.gold = clan.gold > long.MaxValue - goldEarned
                    ? long.MaxValue
                    : clan.gold + goldEarned;
                NotifyClan(clan, DeedLines.GoldLine(me?.name ?? "", goldEarned, clan.gold), 0, false);
            }
            if (coins > 0 && ledger != null)
            {
                // The same saturation applies to waiting Coins, which are capped at int.MaxValue.
                ledger.coinsWaiting = ledger.coinsWaiting > int.MaxValue - coins
                    ? int.MaxValue
                    : ledger.coinsWaiting + coins;
                Rpc.SendText(peer, DeedLines.CoinsLine(coins));
            }
            Db.Dirty = true;
            _pushPending = true;
            // The Coins are offered right away. If a send is already out or the world cannot be
            // saved, they stay waiting for CmdDeedCoins.
            if (ledger != null && ledger.coinsWaiting > 0) { SendCoins(peer, ledger); }
        }

        /// <summary>
        /// Pays every age of a list whose work is all in, in order, and removes
        /// the settled ages from the list.
        /// </summary>
        private static long PathFinished(List<Deed> deeds, DeedList list, DeedTemplate[][] paths,
            int bonus, int currentAge, ref int paidAge)
        {
            long gold = 0;
            // Ages are walked in ascending order, so paidAge only moves forward. An age that is
            // not yet complete does not stop later ages from being checked.
            foreach (int age in deeds.Where(d => list.Is(d)).Select(d => d.age)
                .Distinct().OrderBy(x => x).ToList())
            {
                if (age <= paidAge) { continue; }
                List<Deed> gotten = deeds.Where(d => d.age == age && list.Is(d)).ToList();
                // An age outside the paths table asks for int.MaxValue deeds, so it can never be
                // counted as complete and paid.
                int asked = unchecked(age >= 0 && age < paths.Length
                    ? paths[age].Length : int.MaxValue);
                // An age the list has moved past may hold fewer deeds than its path asks.
                if (age < currentAge && gotten.Count < asked)
                {
                    // A past age that is short of deeds and fully Done is dropped without a bonus.
                    // When it is not all Done it stays for a later pass.
                    if (gotten.All(d => d.State == DeedState.Done))
                    {
                        deeds.RemoveAll(d => d.age == age && list.Is(d));
                        continue;
                    }
                    continue;
                }
                // A complete age pays only when every deed in it is Done. For example, age 2 with
                // bonus b adds ByAge(b, 2).
                if (gotten.Count < asked) { continue; }
                if (!gotten.All(d => d.State == DeedState.Done)) { continue; }
                gold += ByAge(bonus, age);
                paidAge = age;
            }
            int settled = paidAge;
            HashSet<int> stillOpen = new HashSet<int>(deeds.Where(d => list.Is(d) && d.Open).Select(d => d.age));
            // Everything at or below the final paid age is removed from the list, except ages that
            // still hold open deeds. The `age <= paidAge` check at the top of the loop then skips
            // those ages for good.
            deeds.RemoveAll(d => d.age <= settled && list.Is(d) && !stillOpen.Contains(d.age));
            return gold;
        }

        /// <summary>
        /// Opens one handover and puts the coins on the line. A closed send must
        /// not announce coins: the offer and count stay open for the next ask.
        /// </summary>
        private void SendCoins(long peer, DeedLedger ledger)
        {
            // Only one Coins send may be out at a time. A recent unanswered send blocks a second
            // one.
            if (ledger == null || ledger.coinsWaiting <= 0 ||
                HandOverOut(ledger.playerId, HandOverCoins)) { return; }
            // An existing open offer is sent again as it is. A new one is opened for the full
            // waiting amount only when none is open.
            HandOverOffer open = OpenHandOver(ledger, HandOverCoins) ??
                OpenAndKeep(peer, ledger, HandOverCoins, "Coins", ledger.coinsWaiting);
            if (open == null) { return; }
            // The send is marked out before the response goes, so a quick repeat ask within twenty
            // seconds is ignored.
            HandOverSent(ledger.playerId, HandOverCoins);
            TextResponse r = new TextResponse();
            r.lines.Add(open.id);
            r.lines.Add(open.amount.ToString(CultureInfo.InvariantCulture));
            Rpc.SendResponse(peer, "coins_give", Wire.ToJson(r));
        }

        private void CmdDeedCoins(long peer, long playerId)
        {
            DeedLedger ledger = Db.LedgerOf(playerId, false);
            if (ledger == null || ledger.coinsWaiting <= 0)
            {
                Rpc.SendText(peer, "<color=orange>No Coins wait for you with the Warlord.</color>");
                return;
            }
            // Asking over is still the Warlord's receipt.
            if (!AtWarlord(peer, playerId)) { return; }
            SendCoins(peer, ledger);
        }

        /// <summary>
        /// How many Coins the client took out of an open offer. Never more than
        /// the offer promised or than is still waiting.
        /// </summary>
        private void CmdDeedCoinsTaken(long playerId, List<string> args)
        {
            // Answered either way: an answer we cannot match is the same as none.
            HandOverAnswered(playerId, HandOverCoins);
            DeedLedger ledger = Db.LedgerOf(playerId, false);
            if (ledger == null || args.Count != 2 ||
                !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int got)) { return; }
            // The offer is closed by id. A late answer to an offer that has already been replaced
            // finds nothing and pays nothing.
            HandOverOffer closed = CloseHandOver(ledger, HandOverCoins, args[0]);
            if (closed == null) { return; }
            // The taken amount is clamped to 0..min(offer, waiting). For example, an offer of 50
            // with 30 waiting and a claim of 99 takes 30.
            got = Mathf.Clamp(got, 0, Mathf.Min(closed.amount, ledger.coinsWaiting));
            ledger.coinsWaiting -= got;
            KeepAnswer();
        }

        /// <summary>
        /// A trophy hand-over for the open trophy deeds. One offer is out at a
        /// time: the next ask goes out when this one comes back.
        /// </summary>
        private void CmdDeedHandIn(long peer, long playerId, List<string> args)
        {
            // A prefab name that is empty or longer than 64 characters is rejected before any
            // lookup.
            if (!DeedsConfig.ServerEnabled || args.Count != 1 || string.IsNullOrEmpty(args[0]) ||
                args[0].Length > 64) { return; }
            Clan clan = Db.ByPlayer(playerId);
            if (clan == null)
            {
                Rpc.SendText(peer, "<color=orange>Join a clan to deal with the Warlord.</color>");
                return;
            }
            // Our answer to this send is still out: nothing moves until it comes
            // back, and the client must answer it.
            if (HandOverOut(playerId, HandOverTrophies))
            {
                return;
            }
            if (!AtWarlord(peer, playerId)) { return; }
            string prefab = args[0];
            DeedLedger ledger = Db.LedgerOf(playerId, true);
            HandOverOffer open = OpenHandOver(ledger, HandOverTrophies);
            // An open offer for a different trophy is dropped, so only one trophy offer is open
            // per player.
            if (open != null && !string.Equals(open.prefab, prefab, StringComparison.OrdinalIgnoreCase))
            {
                CloseHandOver(ledger, HandOverTrophies, open.id);
                open = null;
            }
            if (open == null)
            {
                int wanted = 0;
                foreach (Deed d in TrophyDeedsWanting(clan, playerId, prefab))
                {
                    // The offer asks for the total still missing across all matching deeds. For
                    // example, deeds at 3/10 and 0/5 ask for 12.
                    wanted += d.amount - d.progress;
                }
                if (wanted <= 0)
                {
                    Rpc.SendText(peer, "<color=orange>No open deed asks for that trophy.</color>");
                    return;
                }
                open = OpenAndKeep(peer, ledger, HandOverTrophies, prefab, wanted);
                if (open == null) { return; }
            }
            HandOverSent(playerId, HandOverTrophies);
            TextResponse r = new TextResponse();
            r.lines.Add(open.id);
            r.lines.Add(open.prefab);
            r.lines.Add(open.amount.ToString(CultureInfo.InvariantCulture));
            Rpc.SendResponse(peer, "deed_take", Wire.ToJson(r));
        }

        /// <summary>
        /// What the client pulled out for the deal. Only what an open hand-over
        /// asked for counts, and any answer closes the offer.
        /// </summary>
        private void CmdDeedHanded(long peer, long playerId, List<string> args)
        {
            HandOverAnswered(playerId, HandOverTrophies);
            DeedLedger ledger = Db.LedgerOf(playerId, false);
            if (ledger == null || args.Count != 2 ||
                !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int got)) { return; }
            HandOverOffer offer = CloseHandOver(ledger, HandOverTrophies, args[0]);
            if (offer == null) { return; }
            // The client's count is capped at what the offer asked for. Negative counts become
            // zero.
            got = Mathf.Clamp(got, 0, offer.amount);
            Clan clan = Db.ByPlayer(playerId);
            if (got > 0 && clan != null && DeedsConfig.ServerEnabled)
            {
                long now = ClanDatabase.Now();
                // The items are spent on personal deeds first and then on clan deeds, in the order
                // TrophyDeedsWanting yields them. ToList fixes that order before Advance changes
                // the deeds.
                foreach (Deed d in TrophyDeedsWanting(clan, playerId, offer.prefab).ToList())
                {
                    if (got <= 0) { break; }
                    int step = Mathf.Min(d.amount - d.progress, got);
                    got -= step;
                    Advance(clan, d, d.progress + step, now);
                }
            }
            KeepAnswer();
        }

        /// <summary>
        /// Every open trophy deed on this player's list or on the clan's that
        /// wants the prefab.
        /// </summary>
        private IEnumerable<Deed> TrophyDeedsWanting(Clan clan, long playerId, string prefab)
        {
            ClanMember me = clan.Find(playerId);
            if (me != null)
            {
                foreach (Deed d in me.deeds)
                {
                    if (d.Open && d.Kind == DeedKind.Trophies &&
                        string.Equals(d.target, prefab, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return d;
                    }
                }
            }
            foreach (Deed d in OpenClanDeeds(clan, DeedKind.Trophies))
            {
                if (string.Equals(d.target, prefab, StringComparison.OrdinalIgnoreCase))
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// Adds the player's waiting Coins, open hand-overs, the clan's gold and
        /// both deed lists to the state view.
        /// </summary>
        private void AddDeedsState(ClanStateView view, long playerId, Clan clan)
        {
            view.coinsWaiting = Db.LedgerOf(playerId, false)?.coinsWaiting ?? 0;
            AddHandOverState(view, playerId);
            if (clan == null) { return; }
            view.gold = clan.gold;
            ClanMember me = clan.Find(playerId);
            foreach (Deed d in clan.deeds) { view.deeds.Add(UiOf(d, false)); }
            if (me != null) { foreach (Deed d in me.deeds) { view.deeds.Add(UiOf(d, true)); } }
        }

        private UiDeed UiOf(Deed d, bool mine) => new UiDeed
        {
            id = d.id,
            kind = d.kind,
            list = d.list,
            target = d.target ?? "",
            amount = d.amount,
            progress = d.progress,
            state = d.state,
            reward = RewardOf(d.List, d.Kind, d.age),
            expiresAt = d.expiresAt,
            doneAt = d.doneAt,
            rivalTag = string.IsNullOrEmpty(d.rival) ? "" : Db.ById(d.rival)?.tag ?? "",
            mine = mine
        };

        /// <summary>
        /// Key of a player's send of one hand-over kind. Offer ids live in the
        /// ledger, and every answer carries the id it answers, so a late one
        /// cannot pay a new ask.
        /// </summary>
        private static string HandOverKey(long playerId, string kind) =>
            playerId.ToString() + "|" + kind;

        private bool HandOverOut(long playerId, string kind)
        {
            // A send older than twenty seconds no longer counts as out.
            return _handOversOut.TryGetValue(HandOverKey(playerId, kind), out float at) &&
                   Time.realtimeSinceStartup - at < HandOverWait;
        }

        private void HandOverSent(long playerId, string kind)
        {
            _handOversOut[HandOverKey(playerId, kind)] = Time.realtimeSinceStartup;
        }

        private void HandOverAnswered(long playerId, string kind)
        {
            _handOversOut.Remove(HandOverKey(playerId, kind));
        }

        private static HandOverOffer OpenHandOver(DeedLedger ledger, string kind)
        {
            return ledger?.handOvers.FirstOrDefault(h => h != null && h.kind == kind);
        }

        /// <summary>
        /// Opens one and keeps it: in memory first so the world push that rides
        /// along already lists it, then saved. A save that cannot be written
        /// takes the memory copy back out, so a later push never lists an offer
        /// no restart would remember.
        /// </summary>
        private HandOverOffer OpenAndKeep(long peer, DeedLedger ledger, string kind,
            string prefab, int amount)
        {
            // No offer is opened for zero or a negative amount, so an offer always asks for at
            // least one.
            if (ledger == null || amount <= 0) { return null; }
            // Nothing new is opened while the world cannot be saved; the player is told.
            if (WorldSaveContext.Blocked)
            {
                TellNotReady(peer, "<color=red>Clan system is not ready yet, try again in a moment.</color>");
                return null;
            }
            HandOverOffer offer = new HandOverOffer
            {
                id = Guid.NewGuid().ToString("N").Substring(0, 16),
                kind = kind,
                prefab = prefab ?? "",
                amount = amount,
                at = ClanDatabase.Now()
            };
            ledger.handOvers.Add(offer);
            Db.Dirty = true;
            // The offer is added to memory before the save, so the push that follows already lists
            // it. On a failed save it is removed again and the database is marked dirty once more.
            if (Db.Save(true)) { return offer; }
            ledger.handOvers.Remove(offer);
            Db.Dirty = true;
            TellRecovery(peer);
            return null;
        }

        private HandOverOffer CloseHandOver(DeedLedger ledger, string kind, string id)
        {
            if (ledger == null || string.IsNullOrEmpty(id)) { return null; }
            HandOverOffer offer = ledger.handOvers.FirstOrDefault(
                h => h != null && h.kind == kind && h.id == id);
            if (offer == null) { return null; }
            ledger.handOvers.Remove(offer);
            Db.Dirty = true;
            return offer;
        }

        /// <summary>
        /// The answer is already applied; the push only tells the books. Saved
        /// when the world allows, and the push rides the next save otherwise.
        /// </summary>
        private void KeepAnswer()
        {
            _pushPending = true;
            // While saving is blocked, only the pending push flag is set, and the change is
            // written by the next allowed save.
            if (!WorldSaveContext.Blocked) { Db.Save(true); }
        }

        /// <summary>
        /// Lists every open hand-over as kind and id, so a client that is owed
        /// only one of the kinds does not ask for the other.
        /// </summary>
        private void AddHandOverState(ClanStateView view, long playerId)
        {
            DeedLedger ledger = Db.LedgerOf(playerId, false);
            if (ledger == null) { return; }
            foreach (HandOverOffer h in ledger.handOvers)
            {
                if (h != null && !string.IsNullOrEmpty(h.id))
                {
                    view.handOversOpen.Add(h.kind + "|" + h.id);
                }
            }
        }

        /// <summary>
        /// Something to do a given number of seconds after the frame that
        /// decided it.
        /// </summary>
        private void Later(float seconds, Action send)
        {
            _later.Add(new KeyValuePair<float, Action>(Time.realtimeSinceStartup + seconds, send));
        }

        private void TickLater()
        {
            if (_later.Count == 0) { return; }
            float now = Time.realtimeSinceStartup;
            // The index moves forward only past items that are not yet due. RemoveAt on a due item
            // leaves i on the next entry.
            for (int i = 0; i < _later.Count; )
            {
                if (_later[i].Key > now)
                {
                    i++;
                    continue;
                }
                Action send = _later[i].Value;
                _later.RemoveAt(i);
                // One failing action is logged and does not stop the rest of the queue.
                try
                {
                    send();
                }
                catch (Exception e)
                {
                    Log.Warn("A message held back after a battle could not be sent: " + e.Message);
                }
            }
        }

        private HonoursBook.Outcome RecordBattle(Battle b, long winner, long loser, long now)
        {
            HonourRules rules = ModConfig.Honours();
            if (!rules.Enabled) { return null; }
            HonoursBook.Outcome o = HonoursBook.Record(Db.Store, rules, winner, b.NameOf(winner),
                loser, b.NameOf(loser), now);
            // The log runs after Record, so the counts shown already include this battle.
            Log.Info("Moshpit record: " + Names.Caps(b.NameOf(winner)) +
                " now has " + o.Winner.careerWins + " career and " + o.Winner.qualifyingWins +
                " qualifying wins" + (o.Qualifying ? "." : "; this one did not qualify."));
            foreach (Milestone m in o.Earned)
            {
                Log.Info(Names.Caps(b.NameOf(winner)) + " earned the moshpit milestone " + m.Name + ".");
            }
            Db.Dirty = true;
            return o;
        }

        /// <summary>
        /// What a fought win was worth in wins on the board, for the warlord's
        /// line to the fighters. Null when honours are switched off.
        /// </summary>
        private static string WinWorth(HonoursBook.Outcome o, string loserName)
        {
            if (o == null) { return null; }
            if (o.Qualifying)
            {
                Milestone next = HonoursBook.Next(o.Winner, o.Rules);
                if (next == null) { return "<color=#7CFC00>Qualifying win: " + o.Winner.qualifyingWins + ". Every milestone is yours.</color>"; }
                return "<color=#7CFC00>Qualifying win: " + o.Winner.qualifyingWins +
                    " / " + next.Wins + " to " + next.Name + ".</color>";
            }
            return "<color=orange>Not a qualifying win: you already have " + o.Rules.PerOpponent +
                " over " + loserName + " in the last " + FormatSeconds(o.Rules.WindowSeconds) +
                ". It still counts as a career win.</color>";
        }

        /// <summary>
        /// A fighter's milestone steps as the wire mask the clients read: bit i
        /// stands for step i of the ladder.
        /// </summary>
        private static int MaskOf(MoshpitRecord rec)
        {
            int mask = 0;
            if (rec == null) { return mask; }
            foreach (string key in rec.milestones)
            {
                int order = MoshpitMilestones.Order(key);
                // Orders at or beyond the ladder length are skipped. This keeps the shift inside
                // the ladder, and unknown keys set no bit.
                if (order < MoshpitMilestones.Steps.Length)
                {
                    // Step i sets bit i. For example, steps 0 and 2 give a mask of 5.
                    mask |= 1 << order;
                }
            }
            return mask;
        }

        private bool HasHonours(long playerId)
        {
            return ModConfig.Honours().Enabled && MaskOf(HonoursBook.Find(Db.Store, playerId)) != 0;
        }

        /// <summary>
        /// Grants any milestone an online fighter's count now reaches and
        /// announces each one a few seconds after the last.
        /// </summary>
        private void TickHonours()
        {
            HonourRules rules = ModConfig.Honours();
            if (!rules.Enabled) { return; }
            bool changed = false;
            float offset = 0f;
            // Only online players are checked. A milestone reached while offline is granted on a
            // later tick once the player is online again.
            foreach (long pid in _playerToPeer.Keys.ToList())
            {
                MoshpitRecord rec = HonoursBook.Find(Db.Store, pid);
                if (rec == null) { continue; }
                foreach (Milestone m in HonoursBook.Earn(rec, rules))
                {
                    changed = true;
                    // Announcements are spread out so each one is seen.
                    offset += 5f;
                    // Copies are taken for the closure so that each delayed call announces its own
                    // milestone.
                    Milestone earned = m;
                    string name = Names.Caps(rec.name);
                    Log.Info(name + " earned the moshpit milestone " + m.Name +
                        ", which now needs fewer qualifying wins.");
                    Later(offset, () => AnnounceMilestone(name, earned));
                }
            }
            if (!changed) { return; }
            Db.Dirty = true;
            Broadcast();
        }

        private void AddHonoursToSnapshot(Snapshot snap)
        {
            if (!ModConfig.Honours().Enabled) { return; }
            // Every online player with at least one milestone.
            foreach (long pid in _playerToPeer.Keys)
            {
                int mask = MaskOf(HonoursBook.Find(Db.Store, pid));
                if (mask == 0) { continue; }
                snap.honours.Add(new SyncHonour { playerId = pid, mask = mask });
            }
        }

        private void AddHonoursState(ClanStateView view, long playerId)
        {
            HonourRules rules = ModConfig.Honours();
            if (!rules.Enabled) { return; }
            List<MoshpitRecord> all = LeaderboardNow();
            // FindIndex returns -1 when the player is not on the board, so rank becomes 0.
            int rank = all.FindIndex(r => r.playerId == playerId) + 1;
            MoshpitRecord me = HonoursBook.Find(Db.Store, playerId);
            view.honours = new UiHonours
            {
                careerWins = me != null ? me.careerWins : 0,
                qualifyingWins = me != null ? me.qualifyingWins : 0,
                losses = me != null ? me.losses : 0,
                battles = me != null ? me.battles : 0,
                streak = me != null ? me.streak : 0,
                bestStreak = me != null ? me.bestStreak : 0,
                beaten = me != null ? me.beaten.Count : 0,
                rank = rank,
                milestones = me != null ? new List<string>(me.milestones) : new List<string>()
            };
            // The board itself rides along only while the hall watch is open.
            if (!_hallWatchers.TryGetValue(playerId, out float until) ||
                Time.realtimeSinceStartup > until) { return; }
            view.leaderboardSent = true;
            view.leaderboardTotal = all.Count;
            int cap = rules.BoardSize;
            for (int i = 0; i < all.Count && (cap <= 0 || i < cap); i++)
            {
                view.leaderboard.Add(Row(all[i], i + 1, rules));
            }
            // A player ranked below the cap is added as one extra row after the top rows, so they
            // always see their own place.
            if (cap > 0 && rank > cap) { view.leaderboard.Add(Row(all[rank - 1], rank, rules)); }
        }

        // One sort per frame however many banners stamp and rows ride.
        private List<MoshpitRecord> LeaderboardNow()
        {
            // The cache is rebuilt when the frame changes, and repeat calls within the same frame
            // reuse one sorted list.
            if (_boardFrame != Time.frameCount || _board == null)
            {
                _board = HonoursBook.Leaderboard(Db.Store, 0);
                _boardFrame = Time.frameCount;
            }
            return _board;
        }

        private static UiLeaderRow Row(MoshpitRecord r, int rank, HonourRules rules)
        {
            return new UiLeaderRow
            {
                rank = rank,
                playerId = r.playerId,
                name = r.name ?? "",
                qualifyingWins = r.qualifyingWins,
                careerWins = r.careerWins,
                losses = r.losses,
                streak = r.streak,
                bestStreak = r.bestStreak,
                milestone = HonoursBook.Highest(r, rules)?.Key ?? ""
            };
        }

        private void CmdHallWatch(long peer, long playerId)
        {
            float now = Time.realtimeSinceStartup;
            // Only a watch that is new or has run out sends the state at once. A refresh within
            // the window just extends it by twenty seconds.
            bool fresh = !_hallWatchers.TryGetValue(playerId, out float until) || now > until;
            _hallWatchers[playerId] = now + HallWatchSeconds;
            if (fresh) { Rpc.SendState(peer, BuildStateFor(playerId)); }
        }

        // Everyone online hears it, not just the winner.
        private void AnnounceMilestone(string playerName, Milestone m)
        {
            TextResponse tr = new TextResponse();
            tr.lines.Add("MOSHPIT MILESTONE");
            tr.lines.Add("<color=#FFD37A>" + playerName + " has earned the title <uppercase>" +
                m.Name + "</uppercase>!</color>");
            tr.lines.Add(m.Wins == 1 ? "1 qualifying moshpit victory" :
                m.Wins + " qualifying moshpit victories");
            tr.lines.Add("Permanent rewards unlocked:");
            foreach (HonourReward reward in m.Rewards)
            {
                tr.lines.Add(MoshpitMilestones.Line(reward.Buff, reward.Amount));
            }
            string body = Wire.ToJson(tr);
            // Every connected peer.
            foreach (long peer in _peerToPlayer.Keys.ToList())
            {
                Rpc.SendResponse(peer, "announce", body);
            }
        }

        // -------------------------------------------------------------
        // Clan activity and inactivity cleanup

        /// <summary>
        /// Records a player's activity on their clan's lifecycle. Returns whether
        /// the activity is fully reconciled; otherwise the player stays marked
        /// for a later pass.
        /// </summary>
        private bool TouchClanActivity(long playerId, long now = 0, long newlyAuthenticatedAt = 0)
        {
            // Nothing is reconciled while economic recovery is needed, and the caller keeps the
            // player marked.
            if (Db.EconomicRecoveryRequired) { return false; }
            if (playerId == 0) { return false; }
            // No time given means now.
            if (now <= 0) { now = ClanDatabase.Now(); }
            Clan clan;
            // The clan lookup and the inactivity changes happen under one lock, so a clan cannot
            // be changed between being read and being updated.
            lock (_clanMutationLock)
            {
                clan = Db.ByPlayer(playerId);
                if (clan == null) { return true; }
                // While reconciliation is not possible yet, only the observed
                // activity is saved and the player stays marked until it is.
                if (WorldSaveContext.Blocked || !Journal.Ready)
                {
                    // The earliest activity time is the new login time if given, then the recorded
                    // session start, and otherwise now.
                    long earlier = newlyAuthenticatedAt > 0
                        ? newlyAuthenticatedAt
                        : _authenticatedSince.TryGetValue(playerId, out long since) ? since : now;
                    _unreconciledActivity.Add(playerId);
                    // While the world is blocked for more than just saving, nothing is written and
                    // the player stays marked.
                    if (WorldSaveContext.Blocked && !WorldSaveContext.SavingOnly ||
                        !SaveObservedActivity(clan, playerId, earlier, now, false)) { return false; }
                    _unreconciledActivity.Remove(playerId);
                    return true;
                }
                ReconcileClanInactivityLocked(clan, now, playerId, newlyAuthenticatedAt,
                    newlyAuthenticatedAt > 0, false, out _);
                // The clan is looked up again because reconciliation may have moved the player or
                // dissolved the clan.
                Clan currentClan = Db.ByPlayer(playerId);
                // Activity counts as complete only when inactivity persistence is not blocked and
                // no cleanup is left started on the player's current clan.
                bool complete = !Db.InactivityPersistenceBlocked &&
                    (currentClan == null || currentClan.inactivityCleanupStartedAt == 0);
                if (complete) { _unreconciledActivity.Remove(playerId); }
                else { _unreconciledActivity.Add(playerId); }
                return complete;
            }
        }
    }
}
