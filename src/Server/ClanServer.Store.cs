/*
 * Runs the clan renown season, the Hacksilver economy and the Viking Quartermaster store for the
 * server. Battle wins and relic holding add renown through RenownBook and mint Hacksilver in
 * proportion. Snapshot and per-player state builders turn the same book into season, reward and
 * standings data for clients. Store purchases spend that Hacksilver and are rolled back if saving
 * fails, and bought trinkets wait in the store until the player collects them at the spawn NPC.
 * Most changes mark Db.Dirty, set _pushPending and clear the cached _renownBoard, so that saving,
 * client pushes and the standings rebuild follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server;

public partial class ClanServer
{
    private void AwardClanBattle(ClanBattle battle, ClanBattleOutcome outcome, string winnerClan)
    {
        var rules = ModConfig.Renown();
        if (!rules.Enabled || battle == null || winnerClan == null) return;
        // Only a won or forfeited battle pays out. Any other outcome falls through the switch and
        // awards nothing.
        switch (outcome)
        {
            case ClanBattleOutcome.Won or ClanBattleOutcome.Forfeited:
                var winner = Db.ById(winnerClan);
                var loser = Db.ById(battle.Opponent(winnerClan));
                if (winner == null || loser == null) return;
                var book = Db.Store;
                var now = ClanDatabase.Now();
                // Pays for the smaller of the two rosters, with a floor of 1. For example, rosters
                // of 5 and 3 give 3 fighters and earned = BattleWin + 3 × BattleWinPerFighter, and
                // two empty rosters still count as 1.
                var fighters = Math.Max(1,
                    Math.Min(battle.Roster(winner.id).Count, battle.Roster(loser.id).Count));
                var earned = rules.BattleWin + rules.BattleWinPerFighter * fighters;
                if (earned <= 0) return;
                // Each refusal below tells only the winning clan why it got no renown, and it
                // returns before anything is recorded.
                if (!SeasonOpen(rules, now))
                {
                    NotifyClan(winner,
                        "<color=orange>No renown for this battle: no season is running.</color>");
                    return;
                }

                if (!RenownBook.Earns(winner, rules) || !RenownBook.Earns(loser, rules))
                {
                    NotifyClan(winner,
                        "<color=orange>No renown for this battle: only battles between two Warbound clans earn renown.</color>");
                    return;
                }

                if (!RenownBook.PairAllowed(book, rules, winner.id, loser.id, RenownPairKind.Battle, now))
                {
                    NotifyClan(winner, PairLimitLine("battle", loser.tag, rules));
                    return;
                }

                // Bounty standing is read before the pair is recorded and the renown is added, so
                // it sees the book as it was before this award.
                var bounty = BountyStanding(winner, loser);
                RenownBook.RecordPair(book, rules, winner.id, loser.id, RenownPairKind.Battle, now);
                RenownBook.Add(book, winner.id, earned, now).battlesWon++;
                NotifyClan(winner,
                    $"<color=#FFD37A>Your clan earned {earned} renown.</color>");
                // The Hacksilver minted here is tied to the same renown amount. TellHacksilver
                // stays silent when the store is off and nothing was minted.
                TellHacksilver(winner, MintHacksilver(winner, earned));
                DeedsOnBattleRenown(winner, bounty, now);
                // Nulling the cached standings forces RenownNow to rebuild them with the new
                // totals.
                _renownBoard = null;
                Db.Dirty = true;
                _pushPending = true;
                break;
        }
    }

    /// <summary>
    /// Called with the seconds elapsed since the last accrual. A relic pays only while it is
    /// unprotected, not missing, has a known definition, and is held by an earning clan that has at
    /// least one member online.
    /// </summary>
    private void AccrueRelicHolding(RenownRules rules, long now, float elapsed)
    {
        var awarded = false;
        foreach (var relic in Db.Store.relics)
        {
            if (relic.Lifecycle == RelicLifecycle.Protected || relic.missingSince > 0) continue;
            var def = RelicDef.ByKey(relic.key);
            if (def == null) continue;
            var holderId = HolderOfRelic(relic);
            var holder = holderId != null ? Db.ById(holderId) : null;
            if (holder == null || !RenownBook.Earns(holder, rules) || !AnyMemberOnline(holder)) continue;
            // The relicHours value from before the accrual is kept so that deeds receive only the
            // hours added by this call, not the running total.
            var before = RenownBook.Find(Db.Store, holder.id)?.relicHours ?? 0;
            var gained = RenownBook.AddHolding(Db.Store, holder.id,
                def.Category == RelicCategory.Military, elapsed, rules, now);
            if (gained <= 0) continue;
            MintHacksilver(holder, gained);
            DeedsOnRelicHours(holder,
                (RenownBook.Find(Db.Store, holder.id)?.relicHours ?? before) - before, now);
            awarded = true;
        }

        // The dirty, push and board flags are set once for the whole pass and only if some relic
        // paid out.
        if (!awarded) return;
        _renownBoard = null;
        Db.Dirty = true;
        _pushPending = true;
    }

    /// <summary>
    /// Resolves which clan id counts as holding a relic, or null. Carried and equipped relics go to
    /// the carrier's clan. Placed relics go to whoever owns the ground at their last X/Z, with the
    /// height ignored. Carts and ships go to the clan booked on the vehicle, or else to the
    /// creator's clan. Any other place yields null.
    /// </summary>
    private string HolderOfRelic(RelicRecord rec)
    {
        switch (rec.Place)
        {
            case RelicPlace.Carried or RelicPlace.Equipped:
                return rec.holderId == 0 ? null : Db.ByPlayer(rec.holderId)?.id;
            case RelicPlace.Container or RelicPlace.ItemStand:
                return HolderOfGround(new Vector3(rec.lastX, 0, rec.lastZ));
            case RelicPlace.Cart or RelicPlace.Ship:
                var zdo = ZDOMan.instance != null && rec.objId != 0
                    ? ZDOMan.instance.GetZDO(new ZDOID(rec.objUser, rec.objId))
                    : null;
                if (zdo == null) return null;
                var booked = zdo.GetString(ClaimLock.ClanKey, "");
                // A booked clan that no longer exists yields null. It does not fall back to the
                // creator.
                if (!string.IsNullOrEmpty(booked)) return Db.ById(booked) == null ? null : booked;
                var creator = zdo.GetLong(ZDOVars.s_creator, 0);
                return creator == 0 ? null : Db.ByPlayer(creator)?.id;
        }

        return null;
    }

    private void AddRenownToSnapshot(Snapshot snap)
    {
        var rules = ModConfig.Renown();
        var book = Db.Store;
        // Seasons are numbered from 1, so a number of 0 or less means no season was ever started
        // and the snapshot gets nothing.
        if (book.seasonNumber <= 0) return;
        var now = ClanDatabase.Now();
        if (!rules.Enabled)
        {
            // With renown disabled, rewards keep being sent until the current season would have
            // ended. When no season is running, that point is the start time plus SeasonWeeks
            // weeks, with at least 1 week. For example, SeasonWeeks 0 gives start + 604800
            // seconds.
            var wakesAt = book.seasonRunning
                ? book.seasonEndsAt
                : book.seasonStartsAt + Math.Max(1, rules.SeasonWeeks) * 7L * 24 * 60 * 60;
            if (now >= wakesAt) return;
            AddRewards(snap, rules);
            return;
        }

        snap.season = new SyncSeason
        {
            enabled = true,
            number = book.seasonNumber,
            running = book.seasonRunning,
            secondsLeft = Math.Max(0,
                (book.seasonRunning ? book.seasonEndsAt : book.seasonStartsAt) - now),
            championClan = Db.ById(book.championClan) != null ? book.championClan : "",
            championStreak = book.championStreak,
        };
        AddRewards(snap, rules);
    }

    private void AddRewards(Snapshot snap, RenownRules rules)
    {
        foreach (var reward in Db.Store.seasonRewards)
        {
            // Rewards with no positive percent, or whose clan is gone, are left out of the
            // snapshot.
            var percent = RenownBook.RewardOf(Db.Store, reward.clanId, rules);
            if (percent <= 0 || Db.ById(reward.clanId) == null) continue;
            snap.seasonRewards.Add(new SyncReward
            {
                clanId = reward.clanId,
                percent = percent,
                season = reward.lastSeason,
                place = reward.streak > 1 ? 0 : reward.lastPlace,
            });
        }
    }

    /// <summary>
    /// Standings are cached for one frame. They are rebuilt when the frame changes or when an award
    /// has nulled _renownBoard. Outside a running season the list is empty, and clans that no
    /// longer exist are filtered out.
    /// </summary>
    private List<ClanRenown> RenownNow()
    {
        if (_renownBoardFrame != Time.frameCount || _renownBoard == null)
        {
            var book = Db.Store;
            _renownBoard = book.seasonRunning
                ? RenownBook.Standings(book.clanRenown, id => Db.ById(id) != null)
                : new List<ClanRenown>();
            _renownBoardFrame = Time.frameCount;
        }

        return _renownBoard;
    }

    private void AddRenownState(ClanStateView view, long playerId)
    {
        var rules = ModConfig.Renown();
        var book = Db.Store;
        bool reading;
        // The player counts as reading the hall only while their _hallWatchers entry holds a time
        // that has not yet passed. Only then are the archive and the full board attached.
        if (reading = _hallWatchers.TryGetValue(playerId, out var since) && Time.realtimeSinceStartup <= since)
        {
            view.seasonArchiveSent = true;
            // The archive is sent newest season first.
            foreach (var record in book.seasonArchive.AsEnumerable().Reverse())
                view.seasonArchive.Add(new UiSeason
                {
                    season = record.season,
                    endedAt = record.endedAt,
                    championStreak = record.championStreak,
                    standings = record.standings,
                });
        }

        if (!rules.Enabled) return;
        var standings = RenownNow();
        var mine = Db.ByPlayer(playerId);
        if (mine != null)
        {
            // Outside a running season no row is looked up, so the clan shows renown 0 and rank 0
            // (spot −1 + 1).
            var spot = book.seasonRunning
                ? standings.FindIndex(r => r.clanId == mine.id)
                : -1;
            var row = spot >= 0 ? standings[spot] : null;
            view.renown = new UiRenown
            {
                renown = row != null ? row.renown : 0,
                rank = spot + 1,
                running = book.seasonRunning,
                bonus = RenownBook.RewardOf(book, mine.id, rules),
            };
        }

        if (!reading) return;
        view.clanBoardSent = true;
        view.clanBoardTotal = standings.Count;
        var size = rules.BoardSize;
        var mineAt = mine != null ? standings.FindIndex(r => r.clanId == mine.id) : -1;
        // A BoardSize of 0 or less sends every clan. Otherwise only the top BoardSize clans are
        // sent. If the player's clan falls below the cut, its row is appended with its true rank.
        // For example, size 10 and the clan at index 14 add an 11th row ranked 15.
        for (var i = 0; i < standings.Count && (size <= 0 || i < size); i++)
            view.clanBoard.Add(ClanRow(standings[i], i + 1, rules));
        if (size > 0 && mineAt >= size) view.clanBoard.Add(ClanRow(standings[mineAt], mineAt + 1, rules));
    }

    /// <summary>
    /// Clan data missing for a standings row gives an empty tag and name and colour 0. The renown
    /// figures still come from the standings entry.
    /// </summary>
    private UiClanRow ClanRow(ClanRenown r, int rank, RenownRules rules)
    {
        var clan = Db.ById(r.clanId);
        return new UiClanRow
        {
            rank = rank,
            clanId = r.clanId,
            tag = clan != null ? clan.tag : "",
            name = clan != null ? clan.name : "",
            colourId = clan != null ? clan.colourId : 0,
            renown = r.renown,
            raidsWon = r.raidsWon,
            raidsHeld = r.raidsHeld,
            relicHours = r.relicHours,
            battlesWon = r.battlesWon,
            bonus = RenownBook.RewardOf(Db.Store, r.clanId, rules),
            crown = !string.IsNullOrEmpty(Db.Store.championClan) && r.clanId == Db.Store.championClan,
            placed = r.renown >= rules.MinimumToPlace,
        };
    }

    /// <summary>
    /// The season number is formatted with the invariant culture so that digits don't vary with the
    /// catalogue's language.
    /// </summary>
    private static string SeasonPostTitle(SeasonRecord record, I18n.TranslationCatalog words)
    {
        return I18n.LocalizationRuntime.FormatIn(words, "server.renown.discord_title", "Clan Wars season {season}",
            new Dictionary<string, string> { ["season"] = record.season.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Builds the season-end post from the placings, an optional recap, and a date range. All clan
    /// names and recap values pass through Escape before being inserted into the markdown.
    /// </summary>
    private static string SeasonPostText(SeasonRecord record, int streak, List<RecapLine> recap, I18n.TranslationCatalog words)
    {
        var lines = new List<string>();
        for (var i = 0; i < record.placings.Count; i++)
        {
            var placing = record.placings[i];
            var clan = "**[" + Escape(placing.tag) + "] " + Escape(placing.name) + "**";
            // Renown uses the catalogue language's culture with group separators, so 12345 may
            // read as "12,345" or "12.345".
            var renown = placing.renown.ToString("N0",
                I18n.LanguageFiles.Culture(words.Language));
            if (i == 0)
            {
                lines.Add(I18n.LocalizationRuntime.FormatIn(words, "server.renown.discord_champion", "Champion: {clan} · {renown} renown",
                    new Dictionary<string, string> { ["clan"] = clan, ["renown"] = renown }));
                // The streak shown is at least 1 season, even when the stored streak is 0.
                lines.Add(I18n.LocalizationRuntime.FormatIn(words, "server.renown.discord_streak", "Win Streak: {streak}",
                    new Dictionary<string, string> { ["streak"] = words.Count(Math.Max(1, streak), "seasons") }));
            }
            else
            {
                // Index 1 uses the second-place text, and every later index uses the third-place
                // text.
                lines.Add(I18n.LocalizationRuntime.FormatIn(words, i == 1 ? "server.renown.discord_second" : "server.renown.discord_third",
                    i == 1 ? "2nd: {clan} · {renown} renown" : "3rd: {clan} · {renown} renown",
                    new Dictionary<string, string> { ["clan"] = clan, ["renown"] = renown }));
            }
        }

        if (recap != null && recap.Count > 0)
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add("**" + I18n.LocalizationRuntime.FormatIn(words, "server.renown.discord_recap", "Season {season} recap",
                new Dictionary<string, string> { ["season"] = record.season.ToString(CultureInfo.InvariantCulture) }) + "**");
            foreach (var row in recap)
            {
                var fields = row.Args.ToDictionary(kv => kv.Key, kv => Escape(kv.Value));
                // Only rows with a positive Seconds value and a "time" field get their time
                // replaced by a localised duration. Otherwise the escaped argument is kept.
                if (row.Seconds > 0 && fields.ContainsKey("time"))
                    fields["time"] = words.Duration(row.Seconds);
                lines.Add(I18n.LocalizationRuntime.FormatIn(words, row.Key, row.English, fields));
            }
        }

        lines.Add("");
        lines.Add(SeasonDay(record.startedAt) + " – " + SeasonDay(record.endedAt));
        return string.Join("\n", lines.ToArray());
    }

    private static string SeasonDay(long unix)
    {
        // Timestamps of 0 or below print "?" instead of the 1970 epoch.
        if (unix <= 0) return "?";
        return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length + 8);
        foreach (var c in text)
        {
            if ("\\*_~`|>#[]()".IndexOf(c) >= 0) sb.Append('\\');
            sb.Append(c);
            if (c is '@' or '.' or ':' or '/') sb.Append('\u200B');
        }

        return sb.ToString();
    }
    /// <summary>
    /// Keeps at most one instance of a keeper's NPC at the world spawn, checking every 30 seconds.
    /// The throttle is advanced before the availability test, so an unavailable NPC is also checked
    /// only every 30 seconds.
    /// </summary>
    private void TickSanctuaryNpc(SanctuaryKeeper k, bool available, bool wanted, Action<ZDO> dress)
    {
        if (Time.realtimeSinceStartup < k.NextCheck) return;
        k.NextCheck = Time.realtimeSinceStartup + 30f;
        if (!available || ZDOMan.instance == null) return;
        var prefab = k.Prefab.GetStableHashCode();
        var existing = k.Id.IsNone() ? null : ZDOMan.instance.GetZDO(k.Id);
        // The fast path uses the remembered id. A wanted NPC is left alone. An unwanted one is
        // taken over by this session before being destroyed.
        if (existing != null && existing.GetPrefab() == prefab)
        {
            if (wanted) return;
            existing.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(existing);
            k.Id = ZDOID.None;
            return;
        }

        // Once a search has run, an unwanted NPC with no remembered object needs no further scan.
        if (!wanted && k.Sought) return;
        var leftovers = StableIds.AllWithPrefab(k.Prefab);
        k.Sought = true;
        k.Id = leftovers.Count > 0 ? leftovers[0].m_uid : ZDOID.None;
        // When the NPC is wanted, the first leftover is kept and adopted and the rest are
        // destroyed. When it is not wanted, every leftover is destroyed, starting from index 0.
        for (var i = wanted ? 1 : 0; i < leftovers.Count; i++)
        {
            leftovers[i].SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(leftovers[i]);
        }

        if (!wanted) k.Id = ZDOID.None;
        // A new NPC is spawned only when one is wanted and no copy was found. Nothing is spawned
        // if the world spawn can't be resolved.
        if (!wanted || leftovers.Count > 0) return;
        if (!ClanWard.WorldSpawn(out var spawn)) return;
        var at = spawn + k.Offset;
        // The object is made persistent and dressed while this session owns it. Ownership is
        // released afterwards.
        var zdo = ZDOMan.instance.CreateNewZDO(at, prefab);
        zdo.SetPrefab(prefab);
        zdo.Persistent = true;
        dress(zdo);
        ReleaseOwner(zdo);
        k.Id = zdo.m_uid;
        Log.Info($"{k.Label} stands at the world spawn.");
    }

    /// <summary>
    /// Reports the NPC's position. When the remembered id no longer resolves, it searches by prefab
    /// at most every 5 seconds and adopts the first match it finds.
    /// </summary>
    private bool SanctuaryNpcAt(SanctuaryKeeper k, bool available, out Vector3 at)
    {
        at = Vector3.zero;
        var zdos = ZDOMan.instance;
        var zdo = zdos != null && !k.Id.IsNone() ? zdos.GetZDO(k.Id) : null;
        if (zdo == null)
        {
            if (!available || Time.realtimeSinceStartup < k.NextLookup) return false;
            k.NextLookup = Time.realtimeSinceStartup + 5f;
            var found = StableIds.AllWithPrefab(k.Prefab);
            if (found.Count == 0) return false;
            zdo = found[0];
            k.Id = zdo.m_uid;
        }

        at = zdo.GetPosition();
        return true;
    }

    private bool AtSanctuaryNpc(SanctuaryKeeper k, bool available, float range, long peer, long playerId, string missing, string farAway)
    {
        if (!SanctuaryNpcAt(k, available, out var stall))
        {
            Rpc.SendText(peer, missing);
            return false;
        }

        // The distance is measured on the ground plane, and the range is never below 2. A player
        // whose live position is unknown counts as too far away.
        if (!TryLivePosition(peer, playerId, out var pos) ||
            Utils.DistanceXZ(pos, stall) > Mathf.Max(2f, range))
        {
            Rpc.SendText(peer, farAway);
            return false;
        }

        return true;
    }
    /// <summary>
    /// Turns renown into Hacksilver at the configured rate, with negative rates treated as 0. The
    /// product is taken as a long so that large amounts don't overflow an int. For example, 12
    /// renown at 5 per renown mints 60. Returns 0 when the store is off or nothing is minted.
    /// </summary>
    private long MintHacksilver(Clan clan, int renown)
    {
        if (clan == null || renown <= 0 || StoreConfig.Enabled == null || !StoreConfig.Enabled.Value) return 0;
        var minted = (long)renown * Mathf.Max(0, StoreConfig.HacksilverPerRenown.Value);
        if (minted <= 0) return 0;
        // The balance saturates at long.MaxValue instead of wrapping.
        clan.hacksilver = clan.hacksilver > long.MaxValue - minted ? long.MaxValue : clan.hacksilver + minted;
        Db.Dirty = true;
        return minted;
    }

    private void TellHacksilver(Clan clan, long minted)
    {
        if (clan == null || minted <= 0) return;
        NotifyClan(clan,
            $"<color=#D9DEE3>Your clan earned {minted} Hacksilver ({clan.hacksilver} in all).</color>");
    }

    private void TickQuartermaster()
    {
        // The NPC stays wanted while the store is enabled or while any trinket is still waiting.
        // This lets bought trinkets be collected after the store is turned off.
        TickSanctuaryNpc(_quartermasterKeeper, StoreItems.QuartermasterAvailable,
            StoreConfig.Enabled != null && StoreConfig.Enabled.Value || Db.Store.trinketsWaiting.Count > 0,
            Quartermaster.Dress);
    }
    private bool AtQuartermaster(long peer, long playerId)
    {
        return AtSanctuaryNpc(_quartermasterKeeper, StoreItems.QuartermasterAvailable,
            StoreConfig.QuartermasterBuyRange.Value, peer, playerId,
            "<color=orange>The Viking Quartermaster is not at the spawn right now.</color>",
            "<color=orange>Stand by the Viking Quartermaster to trade with him.</color>");
    }
    /// <summary>
    /// Handles a purchase by a clan officer standing by the Quartermaster. For a trinket, args[1]
    /// is the recipient's player id and args[2] is the treasury the client saw. For an upgrade,
    /// args[1] is the step being bought. A stale value refuses the purchase instead of charging a
    /// price the buyer didn't see.
    /// </summary>
    private void CmdStoreBuy(long peer, long playerId, string buyerName, List<string> args)
    {
        if (StoreConfig.Enabled == null || !StoreConfig.Enabled.Value)
        {
            Rpc.SendText(peer, "The clan store is closed on this server.");
            return;
        }

        var clan = Db.ByPlayer(playerId);
        if (!Require(peer, clan, playerId, ClanRank.Officer, "buy from the clan store")) return;
        var item = args.Count > 0 ? StoreCatalog.ByKey(args[0]) : null;
        if (item == null)
        {
            Rpc.SendText(peer, "The Quartermaster does not sell that.");
            return;
        }

        if (!AtQuartermaster(peer, playerId)) return;
        ClanMember recipient = null;
        long price;
        if (item.IsTrinket)
        {
            var forId = 0L;
            // The recipient must be a current member of the buyer's clan.
            if (args.Count < 2 || !long.TryParse(args[1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out forId) ||
                (recipient = clan.Find(forId)) == null)
            {
                Rpc.SendText(peer, "Choose a member of your clan for the trinket.");
                return;
            }

            // The treasury sent by the client must equal the current balance exactly. Any change
            // since the client looked refuses the purchase.
            if (args.Count < 3 || !long.TryParse(args[2],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var treasury) ||
                treasury != clan.hacksilver)
            {
                Rpc.SendText(peer, "The store has changed since you looked; look again.");
                return;
            }

            // Trinkets have a single price, the first entry.
            price = StoreConfig.LocalPrices(item)[0];
        }
        else
        {
            var bought = StoreCatalog.StepsOwned(clan, item.Key);
            if (bought >= item.Steps)
            {
                Rpc.SendText(peer, $"[{clan.tag}] already has {item.Name}.");
                return;
            }

            // The requested step must be the next one. For example, with 1 of 3 steps owned the
            // client must send 2, and the price is LocalPrices(item)[1].
            if (args.Count < 2 || !int.TryParse(args[1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var steps) ||
                steps != bought + 1)
            {
                Rpc.SendText(peer, "The store has changed since you looked; look again.");
                return;
            }

            // Upgrades that the current server settings make pointless are refused before any
            // money is taken.
            if (ChangesNothing(item.Key))
            {
                Rpc.SendText(peer, $"{item.Name} would change nothing on this server.");
                return;
            }

            price = StoreConfig.LocalPrices(item)[bought];
        }

        if (clan.hacksilver < price)
        {
            Rpc.SendText(peer,
                $"<color=orange>{item.Name} costs {price} Hacksilver; your clan has {clan.hacksilver}.</color>");
            return;
        }

        // The balance and the log are captured before any change so that a failed save can restore
        // the treasury, the waiting trinket or step, and the log.
        var spent = clan.hacksilver;
        clan.hacksilver -= price;
        WaitingTrinket waiting = null;
        if (item.IsTrinket)
        {
            waiting = new WaitingTrinket
            {
                id = Guid.NewGuid().ToString("N").Substring(0, 12),
                clanId = clan.id,
                ownerId = recipient.playerId,
                trinket = item.Key,
                boughtAt = ClanDatabase.Now(),
                boughtBy = playerId,
            };
            Db.Store.trinketsWaiting.Add(waiting);
        }
        else
            StoreCatalog.TakeStep(clan, item.Key);

        var wasInLog = Db.Store.storeLog.ToList();
        LogPurchase(clan, playerId, buyerName, item.Key, recipient, price);
        Db.Dirty = true;
        // Saving is forced here. If it fails, every change above is reversed and the buyer is told
        // nothing was bought.
        if (!Db.Save(true))
        {
            clan.hacksilver = spent;
            if (waiting != null) Db.Store.trinketsWaiting.Remove(waiting);
            else StoreCatalog.UndoStep(clan, item.Key);
            Db.Store.storeLog.Clear();
            Db.Store.storeLog.AddRange(wasInLog);
            _pushPending = true;
            Rpc.SendText(peer,
                "<color=orange>The store could not keep your purchase, so nothing was bought. Try again in a moment.</color>");
            Log.Warn($"[{clan.tag}] {buyerName}'s purchase of {item.Key} was undone: the clan database could not be saved.");
            return;
        }

        Discord?.OnPurchase(clan, buyerName, item.Key, recipient?.name, price);
        // Upgrades that other players' clients depend on are broadcast at once. Everything else
        // waits for the next push.
        if (SharedUpgrade(item.Key)) Broadcast();
        else _pushPending = true;
        if (item.IsTrinket)
        {
            NotifyClan(clan,
                $"<color=#D9DEE3>{buyerName} bought {item.Name} for {recipient.name} ({price} Hacksilver).</color>");
            TellPlayer(recipient.playerId,
                $"<color=#7CFC00>{item.Name} is waiting for you with the Viking Quartermaster.</color>");
        }
        else
        {
            NotifyClan(clan,
                $"<color=#7CFC00>{buyerName} bought {item.Name} for [{clan.tag}] ({price} Hacksilver).</color>");
        }

        Log.Info($"[{clan.tag}] {buyerName} bought {item.Key} for {price} Hacksilver; {clan.hacksilver} left.");
    }

    /// <summary>
    /// True when buying would have no effect: member slots when MaxClanSize is 0 or less, and
    /// bigger camps when the outpost flag piece limit is not positive.
    /// </summary>
    private static bool ChangesNothing(string key)
    {
        return key == "member_slot" && ModConfig.MaxClanSize.Value <= 0 ||
               key == "bigger_camps" && !(ModConfig.ClanOutpostFlagPieceLimit.Value > 0);
    }

    private static bool SharedUpgrade(string key)
    {
        return key is "bigger_camps" or "ward_store" or "member_slot" or "banners";
    }

    private void LogPurchase(Clan clan, long buyerId, string buyerName, string key, ClanMember recipient, long price)
    {
        var log = Db.Store.storeLog;
        log.Add(new StorePurchase
        {
            clanId = clan.id,
            at = ClanDatabase.Now(),
            buyerId = buyerId,
            buyerName = buyerName ?? "",
            item = key,
            forId = recipient?.playerId ?? 0,
            forName = recipient?.name ?? "",
            price = price,
            balanceAfter = clan.hacksilver,
        });
        // The log keeps only the newest StoreLogPerClan entries per clan. Entries are appended in
        // order, so the oldest of this clan's entries are removed first. For example, 52 entries
        // with a limit of 50 drop the first 2.
        var ours = Db.Store.storeLog.Where(e => e.clanId == clan.id).ToList();
        for (var i = 0; i < ours.Count - StoreLogPerClan; i++) log.Remove(ours[i]);
    }

    private void CmdStoreCollect(long peer, long playerId)
    {
        var mine = Db.Store.trinketsWaiting.Where(t => t.ownerId == playerId).ToList();
        if (mine.Count == 0)
        {
            Rpc.SendText(peer, "Nothing is waiting for you with the Quartermaster.");
            return;
        }

        if (!AtQuartermaster(peer, playerId)) return;
        // Only one hand-over can be outstanding at a time. A second request waits until the client
        // has answered the first.
        if (HandOverOut(playerId, HandOverTrinkets))
        {
            Rpc.SendText(peer, "Your trinkets are on their way; try again in a moment.");
            return;
        }

        // At most CollectAtOnce trinkets are sent, as "id|trinket" lines. They stay in the waiting
        // list until the client confirms receipt through CmdStoreCollected.
        var handingOver = mine.Take(CollectAtOnce).ToList();
        HandOverSent(playerId, HandOverTrinkets);
        var lines = handingOver.Select(t => t.id + "|" + t.trinket).ToList();
        Rpc.SendResponse(peer, "trinket_give",
            Wire.ToJson(new TextResponse { lines = lines }));
    }

    private void CmdStoreCollected(long playerId, List<string> args)
    {
        HandOverAnswered(playerId, HandOverTrinkets);
        var received = 0;
        // Duplicate ids are ignored, and only trinkets owned by this player are removed. If
        // nothing matched, nothing is marked dirty.
        foreach (var id in args.Distinct())
            received += Db.Store.trinketsWaiting
                .RemoveAll(t => t.id == id && t.ownerId == playerId);
        if (received == 0) return;
        Db.Dirty = true;
        KeepAnswer();
    }

    /// <summary>
    /// Each of these limits is the configured base plus what the clan bought. The raven and trade
    /// post bases never drop below 1.
    /// </summary>
    internal static int RavenSlots(Clan clan)
    {
        return Mathf.Max(1, ModConfig.RavensPerClan.Value) + (clan != null ? clan.storeRavens : 0);
    }

    internal static int TradePostLimit(Clan clan)
    {
        return Mathf.Max(1, ModConfig.MaxTradePosts.Value) + (clan != null ? clan.storeTradePosts : 0);
    }

    internal static int MemberLimit(Clan clan)
    {
        var configured = ModConfig.MaxClanSize.Value;
        // A non-positive MaxClanSize yields 0 whatever slots were bought. This is the same case in
        // which ChangesNothing refuses member_slot.
        return configured <= 0 ? 0 : configured + (clan != null ? clan.storeMembers : 0);
    }

    private void AddStoreState(ClanStateView view, long playerId, Clan clan)
    {
        // Waiting trinkets are listed for the player even without a clan. Each one opens a
        // hand-over entry keyed as "<HandOverTrinkets>|<id>".
        foreach (var waiting in Db.Store.trinketsWaiting)
            if (waiting.ownerId == playerId)
            {
                view.trinketsWaiting.Add(waiting.trinket);
                view.handOversOpen.Add(HandOverTrinkets + "|" + waiting.id);
            }

        if (clan == null) return;
        view.hacksilver = clan.hacksilver;
        view.storeRavens = clan.storeRavens;
        view.storeTradePosts = clan.storeTradePosts;
        view.age = clan.age;
    }
}
