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
        private void TickSeason(RenownRules rules, long now)
        {
            ClanStore st = Db.Store;
            bool atHighest;
            // The high-water check runs before any schedule repair. A clock that is far behind can
            // then never pull a season start back or end a season early.
            if (!SeasonClockKeeps(now, out atHighest)) return; //a clock read behind the latest one seen proves nothing, so the season makes no change, in either direction

            if (st.seasonNumber <= 0 || st.seasonStartsAt <= 0L)
            {
                // A missing or bad number is raised to at least 1, and the first season is set for
                // next Monday instead of starting now.
                st.seasonNumber = Math.Max(1, st.seasonNumber);
                st.seasonStartsAt = RenownBook.NextMonday(now);
                st.seasonEndsAt = 0L;
                st.seasonRunning = false;
                Db.Dirty = true;
                Broadcast();
                Log.Info("Clan Wars season " + st.seasonNumber + " begins " + Utc(st.seasonStartsAt) + ".");
                return;
            }
            //A season that starts far ahead of the clock is brought back in line, so it does not
            //stay away until the stored time comes around.
            long highWater;
            bool wasRunning;
            // This only acts when the reading is at or above every earlier one. A reading that is
            // merely behind is handled by the wait above, not by moving the season.
            if (atHighest && st.seasonRunning && st.seasonStartsAt - now > RenownBook.Day)
            {
                //a running season that starts more than a day ahead of a clock at its highest yet
                //can only come from a clock that ran ahead and is back, so it is pulled in to this week
                long span = Math.Max(RenownBook.Week, st.seasonEndsAt - st.seasonStartsAt);
                st.seasonStartsAt = RenownBook.ThisMonday(now);
                st.seasonEndsAt = st.seasonStartsAt + span;
                if (st.seasonEndsAt <= now) st.seasonEndsAt = RenownBook.NextMonday(now);
                Db.Dirty = true;
                Broadcast();
                Log.Warn("Clan Wars season " + st.seasonNumber + " was set to start in the future; the server clock must have run ahead. It now runs from " + Utc(st.seasonStartsAt) + " to " + Utc(st.seasonEndsAt) + ".");
            }
            if (atHighest && !st.seasonRunning && st.seasonStartsAt - now > 691200L)
            {
                //scheduled more than eight days ahead of a clock at its highest yet: that can only be a clock that ran ahead and is back
                st.seasonStartsAt = RenownBook.NextMonday(now);
                Db.Dirty = true;
                Broadcast();
                Log.Warn("Clan Wars season " + st.seasonNumber + " was set to begin far in the future; the server clock must have run ahead. It now begins " + Utc(st.seasonStartsAt) + ".");
            }
            highWater = st.renownOffSince;
            wasRunning = false;
            if (st.seasonRunning && now >= st.seasonEndsAt)
            {
                // If the save fails, nothing changes and the season stays running. The same end is
                // tried again on a later tick after the backoff, so it is neither lost nor ended
                // twice.
                if (!SeasonChangeSaveable()) return;
                // The gap is measured from the due end, not from when renown was switched off. A
                // season that fell due within one poll of the switch-off carries straight on into
                // the next one.
                bool long_gone = highWater > 0L && now - st.seasonEndsAt > InactivityPollSeconds; //renown was switched off when the season fell due, so the next season waits for a Monday
                ClearRenownOff();
                EndSeason(rules, now, long_gone);
                // Only a season that hands over at its due end counts as just ended. That tells
                // the start below to hold its announcement back so the end message goes out first.
                wasRunning = !long_gone;
            }
            else if (!st.seasonRunning && now >= st.seasonStartsAt && highWater > 0L && now - st.seasonStartsAt > InactivityPollSeconds)
            {
                //the season was due while renown was switched off, so it waits for the next Monday
                st.seasonStartsAt = RenownBook.NextMonday(now);
                ClearRenownOff();
                Db.Dirty = true;
                Broadcast();
                Log.Info("Clan Wars season " + st.seasonNumber + " was due while renown was switched off; it begins " + Utc(st.seasonStartsAt) + ".");
                return;
            }
            ClearRenownOff();
            // Taking the save before starting means a failed save leaves the season not running.
            // It is retried later instead of starting without being written to disk.
            if (!st.seasonRunning && now >= st.seasonStartsAt && SeasonChangeSaveable())
            {
                //A season that begins right after one ended is announced a little later, after the end
                StartSeason(rules, now, wasRunning ? SeasonAnnounceGap : 0f);
            }
        }

        /// <summary>Drops the note that the system was switched off for a while.</summary>
        private void ClearRenownOff()
        {
            // This only marks data dirty when there was a switch-off note to clear.
            if (Db.Store.renownOffSince == 0L) return;
            Db.Store.renownOffSince = 0L;
            Db.Dirty = true;
        }

        /// <summary>
        /// False, leaving the season as it is, while the clock reads more than a day behind the latest
        /// time seen. atHighest tells whether the reading is at or above every earlier one.
        /// </summary>
        private bool SeasonClockKeeps(long now, out bool atHighest)
        {
            ClanStore st = Db.Store;
            atHighest = false;
            if (RenownBook.ClockBehind(st, now))
            {
                // The warning is logged once per stretch of lagging. The flag is cleared when the
                // clock catches up, or when the high water is reset.
                if (!_seasonClockHeld)
                {
                    _seasonClockHeld = true;
                    Log.Warn("The server clock reads " + Utc(now) + ", more than a day before " + Utc(st.clockHighWater) + ", the latest time Clan Wars has seen it show. It is taken to be running behind: the season waits for it to catch up rather than going back with it.");
                }
                return false;
            }
            // When the high water is more than a week ahead, it is reset to now. Otherwise every
            // later reading would stay behind it, and the season would wait until that future time
            // came around.
            if (st.clockHighWater - now > RenownBook.Week)
            {
                //A latest time more than a week ahead is taken for a clock that ran ahead rather than one running behind.
                Log.Warn("The server clock reads " + Utc(now) + ", more than a week before " + Utc(st.clockHighWater) + ", the latest time Clan Wars has seen it show. That time is taken for a clock that ran ahead, and the season goes by the clock as it is now.");
                st.clockHighWater = now;
                _seasonClockHeld = false;
            }
            else if (_seasonClockHeld)
            {
                _seasonClockHeld = false;
                Log.Info("The server clock has caught up; the season runs on.");
            }
            // This must be read before the high water is raised below. A reading equal to the old
            // high water still counts as at the highest.
            atHighest = now >= st.clockHighWater;
            if (now > st.clockHighWater)
            {
                st.clockHighWater = now;
            }
            return true;
        }

        /// <summary>Brings the season up to date and tells whether one is running now.</summary>
        private bool SeasonOpen(RenownRules rules, long now)
        {
            TickSeason(rules, now);
            return Db.Store.seasonRunning && now < Db.Store.seasonEndsAt;
        }

        private void StartSeason(RenownRules rules, long now, float announceAfter = 0f)
        {
            ClanStore st = Db.Store;
            long start = st.seasonStartsAt;
            // Example: a season due on a Monday, started nine days later, begins from this week's
            // Monday. Its end is then counted from there, not from a date already mostly gone.
            if (now - start >= RenownBook.Week)
            {
                //A season marked to begin a week or more ago starts from this week's Monday instead.
                start = RenownBook.ThisMonday(now);
            }
            st.seasonStartsAt = start;
            st.seasonEndsAt = start + rules.SeasonWeeks * RenownBook.Week;
            // With SeasonWeeks at zero or below, the computed end is not after now. The season
            // then ends next Monday instead of ending on the next tick.
            if (st.seasonEndsAt <= now) st.seasonEndsAt = RenownBook.NextMonday(now);
            st.seasonRunning = true;
            st.clanRenown.Clear(); //each season scores afresh
            st.recapRaid = null;
            st.recapDuels.Clear();
            _renownBoard = null;
            Db.Dirty = true;
            if (Deeds.DeedsConfig.ServerEnabled) DealSeasonDeeds(now);
            Broadcast();
            Log.Info("Clan Wars season " + st.seasonNumber + " has begun; it ends " + Utc(st.seasonEndsAt) + ".");
            if (!SavedForAnnouncing(st.seasonNumber, "start")) return; //the season is running without this announcement, so it cannot be hailed a second time after a later start
            if (Discord != null) Discord.OnSeasonStarted(st.seasonNumber, st.seasonEndsAt);
            int saidNumber = st.seasonNumber;
            List<string> said = new List<string>
            {
                "start",
                saidNumber.ToString(CultureInfo.InvariantCulture),
                Math.Max(0L, st.seasonEndsAt - now).ToString(CultureInfo.InvariantCulture)
            };
            // The start and end lines are built now, so the number and remaining seconds are as of
            // this tick. They are not recomputed when the delayed send fires.
            if (announceAfter > 0f) Later(announceAfter, delegate
            {
                // The delayed announcement is dropped if the season has moved on or stopped during
                // the wait. This way an old start is never announced over a newer state.
                if (Db.Store.seasonNumber != saidNumber || !Db.Store.seasonRunning) return;
                SendSeasonToAll(said);
            });
            else SendSeasonToAll(said);
        }

        /// <summary>Saves the data for a season step that is about to be announced, waiting out a short backoff if that save keeps failing. False, without losing the step, while it is still not proven kept.</summary>
        private bool SeasonChangeSaveable()
        {
            // The backoff uses real time since startup. Example: a failed save at 100 seconds
            // blocks retries until 110.
            if (Time.realtimeSinceStartup < _seasonSaveRetryAt) return false;
            if (Db.Save(true)) return true;
            _seasonSaveRetryAt = Time.realtimeSinceStartup + SeasonSaveRetrySeconds;
            return false;
        }

        /// <summary>Whether the seasons file was written just now, and logs the fact when it was not. An announcement is said only once what it says is on the disk, so that a restart can never say the same thing again.</summary>
        private bool SavedForAnnouncing(int season, string what)
        {
            if (Db.Save(true)) return true;
            Log.Warn("Clan Wars season " + season + " " + (what == "start" ? "began" : "ended") + " but could not be saved; it is not announced" + (what == "end" ? " or posted to Discord" : "") + ", so it can never be announced twice.");
            return false;
        }

        private void EndSeason(RenownRules rules, long now, bool waitForMonday)
        {
            ClanStore st = Db.Store;
            long was_due = st.seasonEndsAt;
            int season = st.seasonNumber;
            // Clans with a reward before the book is rewritten are captured here. The later notice
            // can then tell those who lost it apart from those who keep it.
            List<string> before = st.seasonRewards.Where(r => r.percent > 0).Select(r => r.clanId).ToList();
            // Scoring closes at the due end even when the tick runs late. Example: due at 1000 and
            // ticked at 1300, so the season is closed at 1000.
            long closed_at = was_due <= 0L ? now : Math.Min(now, was_due);
            List<RecapLine> recap = SeasonRecap(); //taken before the season's recap records are cleared
            st.recapRaid = null;
            st.recapDuels.Clear();
            RenownBook.SeasonEnd end = RenownBook.EndSeason(st, rules, closed_at, id => Db.ById(id));
            LapseSeasonDeeds();
            //The next season begins when this one was due to end, or on the next Monday
            st.seasonNumber = season + 1;
            // The next start is the old due end, so seasons chain without a gap. It waits for a
            // Monday only after a long switch-off, or when no end was ever set.
            st.seasonStartsAt = waitForMonday || was_due <= 0L ? RenownBook.NextMonday(now) : was_due;
            _renownBoard = null;
            Db.Dirty = true;
            Broadcast();
            SeasonRecord rec = end.Record;
            Log.Info("Clan Wars season " + season + " has ended" + (waitForMonday ? "; the next begins " + Utc(st.seasonStartsAt) : "") + ". " + (rec.placings.Count > 0 ? "Champion: [" + rec.placings[0].tag + "] with " + rec.placings[0].renown + " renown." : "Nobody reached the renown it takes to place."));
            List<string> said = new List<string>
            {
                "end", season.ToString(CultureInfo.InvariantCulture), end.ChampionStreak.ToString(CultureInfo.InvariantCulture)
            };
            foreach (var placing in rec.placings)
            {
                said.Add(placing.tag ?? "");
                said.Add(placing.name ?? "");
                said.Add(placing.renown.ToString(CultureInfo.InvariantCulture));
            }
            // When this save fails, the players, the rewards notice and the recap are all skipped
            // together. A restart that reloads older data must not announce this season once more.
            if (!SavedForAnnouncing(season, "end")) return; //the book and the records are updated and the next season runs, but saying the season out again would be read as the very same season a second time
            SendSeasonToAll(said);
            TellSeasonRewards(rec, before, rules);
            if (recap.Count > 0)
            {
                // The recap is sent a few seconds after the end and reward lines, so it arrives
                // after them.
                Later(RecapAfterSeconds, delegate { SendRecapToAll(season, recap); });
            }
            if (rec.placings.Count > 0 || recap.Count > 0)
            {
                if (Discord != null) Discord.OnSeasonEnded(season, SeasonPostTitle(rec, Discord.Words()), SeasonPostText(rec, end.ChampionStreak, recap, Discord.Words()));
            }
        }

        /// <summary>Keeps the season's biggest raid for the recap: the most fighters, and on a tie the more decisive end.</summary>
        private void NoteRaidForRecap(Raid raid)
        {
            ClanStore st = Db.Store;
            // The check uses the stored end, not a tick. A season that is past due but not yet
            // ended by a tick still records nothing.
            if (raid == null || !ModConfig.Renown().Enabled || !st.seasonRunning || ClanDatabase.Now() >= st.seasonEndsAt) return;
            RaidState end = raid.State;
            if (end != RaidState.AttackerVictory && end != RaidState.DefenderVictory && end != RaidState.WardDestroyed) return;
            if (raid.peakFighters <= 0) return;
            // This matches the renown rule, so a defence that earned nothing cannot become the
            // season's biggest raid.
            if (end == RaidState.DefenderVictory && raid.peakCapture <= 0f) return; //nobody came to take it: nothing to count
            Clan a = Db.ById(raid.attackerClan);
            Clan d = Db.ById(raid.defenderClan);
            if (a == null || d == null) return; //a clan is gone
            RecapRaid cur = st.recapRaid;
            // A raid replaces the kept one only with strictly more fighters, or with the same
            // fighters and a higher weight. On a full tie, the earlier raid stays.
            if (cur != null && (raid.peakFighters < cur.fighters || (raid.peakFighters == cur.fighters && RecapWeight(end) <= RecapWeight((RaidState)cur.result)))) return; //neither more fighters nor a more decisive end
            st.recapRaid = new RecapRaid
            {
                attackerTag = a.tag,
                defenderTag = d.tag,
                result = (int)end,
                onOutpost = raid.onOutpost,
                fighters = raid.peakFighters,
                at = ClanDatabase.Now()
            };
            Db.Dirty = true;
        }

        /// <summary>
        /// Weights: attacker victory 3, ward destroyed 2, anything else (a held defence) 1.
        /// </summary>
        private static int RecapWeight(RaidState state)
        {
            switch (state)
            {
                case RaidState.WardDestroyed: return 2; //outranks a defence with the same crowd
                case RaidState.AttackerVictory: return 3;
            }
            return 1;
        }

        /// <summary>Counts a duel win, and whether it qualified, toward the season's top duellist.</summary>
        private void NoteDuelForRecap(long winner, string name, HonoursBook.Outcome honours)
        {
            ClanStore st = Db.Store;
            long now = ClanDatabase.Now();
            if (winner == 0L || !ModConfig.Renown().Enabled || !st.seasonRunning || now >= st.seasonEndsAt) return;
            RecapDuel d = st.recapDuels.FirstOrDefault(x => x.playerId == winner);
            // There is one record per winning player. A null name keeps the name seen earlier.
            if (d == null) st.recapDuels.Add(d = new RecapDuel { playerId = winner });
            d.name = name ?? d.name;
            d.wins++;
            if (honours != null && honours.Qualifying) d.qualifying++;
            d.lastAt = now;
            Db.Dirty = true;
        }

        /// <summary>
        /// The season's recap lines, with their English text. The relic-hours line reads each clan's
        /// renown book, so it needs no record of its own.
        /// </summary>
        private List<RecapLine> SeasonRecap()
        {
            ClanStore st = Db.Store;
            List<RecapLine> lines = new List<RecapLine>();
            RecapRaid best = st.recapRaid;
            if (best != null && best.fighters > 0)
            {
                string key;
                string english;
                switch ((RaidState)best.result)
                {
                    case RaidState.AttackerVictory:
                        key = best.onOutpost ? "server.renown.recap_raid_captured_camp" : "server.renown.recap_raid_captured_base";
                        english = "Biggest raid: [{attacker}] captured a " + (best.onOutpost ? "camp" : "base") + " from [{defender}] (fighters: {fighters}).";
                        break;
                    case RaidState.WardDestroyed:
                        key = best.onOutpost ? "server.renown.recap_raid_destroyed_camp" : "server.renown.recap_raid_destroyed_base";
                        english = "Biggest raid: [{attacker}] destroyed a " + (best.onOutpost ? "Clan Outpost Flag" : "Clan Ward") + " of [{defender}] (fighters: {fighters}).";
                        break;
                    default:
                        key = best.onOutpost ? "server.renown.recap_raid_held_camp" : "server.renown.recap_raid_held_base";
                        english = "Biggest raid: [{defender}] held their " + (best.onOutpost ? "camp" : "base") + " against [{attacker}] (fighters: {fighters}).";
                        break;
                }
                lines.Add(Recap(key, english, new Dictionary<string, string>
                {
                    ["attacker"] = best.attackerTag,
                    ["defender"] = best.defenderTag,
                    ["fighters"] = best.fighters.ToString(CultureInfo.InvariantCulture)
                }));
            }
            // Relic time sums relic hours (as seconds) with the military and economic seconds.
            // Example: 2 relic hours plus 90 and 30 seconds gives 7320 seconds. Clans under a
            // minute or since removed are left out.
            var relic = st.clanRenown.Select(r => new { r, clan = Db.ById(r.clanId), seconds = (float)r.relicHours * 3600f + r.militarySeconds + r.economicSeconds })
                .Where(x => x.clan != null && x.seconds >= 60f)
                .OrderByDescending(x => x.seconds).ThenBy(x => x.r.lastGainAt)
                .FirstOrDefault();
            if (relic != null)
            {
                RecapLine l = Recap("server.renown.recap_relic_hours", "Most relic-hours: [{tag}] {name} ({time}).", new Dictionary<string, string>
                {
                    ["tag"] = relic.clan.tag, ["name"] = relic.clan.name, ["time"] = FormatSeconds(relic.seconds)
                });
                l.Seconds = relic.seconds;
                lines.Add(l);
            }
            bool qualifying = ModConfig.Honours().Enabled;
            // With honours on, ranking goes by qualifying wins, then all wins. With honours off,
            // only all wins count. Players with no counted wins are skipped.
            var dz = st.recapDuels.Where(d => (qualifying ? d.qualifying : d.wins) > 0)
                .OrderByDescending(d => qualifying ? d.qualifying : d.wins).ThenByDescending(d => d.wins).ThenBy(d => d.lastAt)
                .FirstOrDefault(); //on a tie, the one who got there first
            if (dz != null)
            {
                Clan tagged = Db.ByPlayer(dz.playerId);
                string who = (tagged != null ? "[" + tagged.tag + "] " : "") + Names.Caps(dz.name);
                lines.Add(qualifying
                    ? Recap("server.renown.recap_duellist_qualifying", "Top duellist: {who} (qualifying wins: {wins}).", new Dictionary<string, string>
                    {
                        ["who"] = who, ["wins"] = dz.qualifying.ToString(CultureInfo.InvariantCulture)
                    })
                    : Recap("server.renown.recap_duellist", "Top duellist: {who} (moshpit wins: {wins}).", new Dictionary<string, string>
                    {
                        ["who"] = who, ["wins"] = dz.wins.ToString(CultureInfo.InvariantCulture)
                    }));
            }
            return lines;
        }

        private static RecapLine Recap(string key, string english, Dictionary<string, string> args)
        {
            return new RecapLine { Key = key, English = english, Args = args };
        }

        /// <summary>Sends the season recap to every connected player.</summary>
        private void SendRecapToAll(int season, List<RecapLine> recap)
        {
            List<string> heading = new List<string>();
            // A null language is passed, so every player gets the same text, built once.
            heading.Add(LocalizationRuntime.FormatIn(null, "server.renown.recap_heading", "<color=#FFD37A>Season {season} recap</color>", new Dictionary<string, string>
            {
                ["season"] = season.ToString(CultureInfo.InvariantCulture)
            }));
            foreach (RecapLine line in recap)
            {
                heading.Add(LocalizationRuntime.FormatIn(null, line.Key, line.English, line.Args));
            }
            // The keys are copied first, so sending cannot disturb the dictionary being walked.
            foreach (long peer in _peerToPlayer.Keys.ToList())
            {
                Rpc.SendText(peer, heading);
            }
        }

        private void SendSeasonToAll(List<string> lines)
        {
            string json = Wire.ToJson(new TextResponse { lines = lines });
            foreach (long peer in _peerToPlayer.Keys.ToList())
            {
                Rpc.SendResponse(peer, "season", json);
            }
        }

        /// <summary>Letting every clan that finished the season with a reward know what it is, and every clan that lost its reward know that.</summary>
        private void TellSeasonRewards(SeasonRecord rec, List<string> hadReward, RenownRules rules)
        {
            foreach (SeasonPlacing placing in rec.placings)
            {
                Clan c = Db.ById(placing.clanId);
                // The reward is read from the book after the season closed, not from the placing.
                // A placed clan with no reward percent gets no notice.
                int percent = RenownBook.RewardOf(Db.Store, placing.clanId, rules);
                if (c == null || percent <= 0) continue;
                NotifyClan(c, RewardLine(percent), 0L, false);
            }
            foreach (string id in hadReward)
            {
                // A clan that had a reward and still has one, whether by placing again or another
                // way, is not told that it ended.
                if (RenownBook.RewardOf(Db.Store, id, rules) > 0) continue;
                Clan c = Db.ById(id);
                if (c == null) continue;
                NotifyClan(c, "<color=orange>Your clan did not finish in the top 3, and its season reward has ended.</color>", 0L, false);
            }
        }

        private static string RewardLine(int percent, bool thisSeason = false)
        {
            if (!thisSeason)
            {
                return "<color=#FFD37A>Your clan's season reward: +" + percent + "% damage to creatures and -" + percent + "% damage from creatures until the end of next season.</color>";
            }
            return "<color=#FFD37A>Your clan's season reward: +" + percent + "% damage to creatures and -" + percent + "% damage from creatures until the end of this season.</color>";
        }

        /// <summary>Saying to a player what they walked into (or away from) when they join or leave a clan that already carries a season's reward.</summary>
        private void TellRewardOnMembership(long playerId, Clan clan, bool joined)
        {
            if (clan == null) return;
            RenownRules rules = ModConfig.Renown();
            int percent = RenownBook.RewardOf(Db.Store, clan.id, rules);
            if (percent <= 0) return;
            if (!rules.Enabled)
            {
                //With renown switched off, the reward is told only until the season it belongs to would have ended
                ClanStore st = Db.Store;
                // With renown off and no season running, the reward's end is estimated as the next
                // start plus at least one season length. This keeps the join or leave notice alive
                // until then.
                long off_until = st.seasonRunning ? st.seasonEndsAt : st.seasonStartsAt + Math.Max(1, rules.SeasonWeeks) * RenownBook.Week;
                if (ClanDatabase.Now() >= off_until)
                {
                    return;
                }
            }
            // A join while a season runs says the reward lasts until the end of this season.
            // Otherwise it says the end of next season.
            TellPlayer(playerId, joined ? RewardLine(percent, Db.Store.seasonRunning) : "<color=orange>Your season reward from [" + clan.tag + "] has ended.</color>");
            Broadcast(); //the reward follows the membership
        }

        /// <summary>Notes as helpers the clans, other than the two in the raid, that side with one of them and have a member near the raid.</summary>
        private void TrackRaidHelpers(Raid raid, Vector3 middle, float radius)
        {
            if (!ModConfig.Renown().Enabled) return;
            foreach (var kv in _playerToPeer)
            {
                if (ModConfig.PeacefulClansEnabled.Value && !Db.IsCombatant(kv.Key)) continue;
                Clan c = Db.ByPlayer(kv.Key);
                if (c == null || c.id == raid.attackerClan || c.id == raid.defenderClan) continue;
                RaidSide side = SideOf(c, raid);
                if (side == RaidSide.Neutral) continue;
                List<string> helpers = side == RaidSide.Attacker ? raid.attackerHelpers : raid.defenderHelpers;
                // A clan already listed is skipped before the position lookup. Each clan is added
                // at most once per side, however many members stand near.
                if (helpers.Contains(c.id)) continue;
                Vector3 pos;
                // Members inside interiors or without a live position do not count. Distance is
                // measured on the flat plane against the raid middle.
                if (!TryLivePosition(kv.Value, kv.Key, out pos) || Character.InInterior(pos)) continue;
                if (Vector3.Distance(Compat.Flat(pos), middle) > radius) continue;
                helpers.Add(c.id);
                Db.Dirty = true;
            }
        }

        /// <summary>
        /// Gives renown when a raid ends: the winning clan gets the full award, and each clan that
        /// helped the winning side gets half of it, rounded down.
        /// </summary>
        private void AwardRaid(Raid raid)
        {
            RenownRules rules = ModConfig.Renown();
            if (!rules.Enabled || raid == null) return;
            Clan attacker = Db.ById(raid.attackerClan);
            Clan defender = Db.ById(raid.defenderClan);
            if (attacker == null || defender == null) return;
            bool attackerWon;
            int amount;
            switch (raid.State)
            {
                case RaidState.AttackerVictory:
                    attackerWon = true;
                    amount = raid.onOutpost ? rules.CaptureOutpost : rules.CaptureBase;
                    break;
                case RaidState.WardDestroyed:
                    attackerWon = true;
                    amount = raid.onOutpost ? rules.DestroyOutpost : rules.DestroyBase;
                    break;
                case RaidState.DefenderVictory:
                    attackerWon = false;
                    amount = raid.onOutpost ? rules.DefendOutpost : rules.DefendBase;
                    break;
                default: return;
            }
            Clan winner = attackerWon ? attacker : defender;
            Clan loser = attackerWon ? defender : attacker;
            ClanStore store = Db.Store;
            long now = ClanDatabase.Now();
            if (amount <= 0) return;
            // Opening the season here also ticks it. A raid ending right at the season boundary
            // can therefore close the season and be refused renown.
            if (!SeasonOpen(rules, now))
            {
                NotifyClan(winner, "<color=orange>No renown for this raid: no season is running.</color>", 0L, false);
                return;
            }
            //A defence against attackers who never made any capture progress earns nothing
            if (!attackerWon && raid.peakCapture <= 0f)
            {
                NotifyClan(winner, "<color=orange>No renown for this defence: the attackers never made any capture progress.</color>", 0L, false);
                return;
            }
            if (!RenownBook.Earns(winner, rules))
            {
                NotifyClan(winner, "<color=orange>No renown for this raid: Peaceful clans don't earn renown.</color>", 0L, false);
                return;
            }
            if (!RenownBook.PairAllowed(store, rules, winner.id, loser.id, RenownPairKind.Raid, now))
            {
                NotifyClan(winner, PairLimitLine("raid", loser.tag, rules), 0L, false);
                return;
            }
            bool standing = BountyStanding(winner, loser);
            // The pair is recorded before the award is added. The award always counts against the
            // pair limit once granted.
            RenownBook.RecordPair(store, rules, winner.id, loser.id, RenownPairKind.Raid, now);
            ClanRenown scored = RenownBook.Add(store, winner.id, amount, now);
            if (attackerWon) scored.raidsWon++; else scored.raidsHeld++;
            NotifyClan(winner, "<color=#FFD37A>Your clan earned " + amount + " renown.</color>", 0L, false);
            TellHacksilver(winner, MintHacksilver(winner, amount));
            DeedsOnRaidRenown(winner, loser, raid, attackerWon, standing, now);
            //The clans that helped the winning side get half the award, rounded down.
            int helperAmount = Mathf.FloorToInt(amount * RenownRules.AllyShare);
            RaidSide winSide = attackerWon ? RaidSide.Attacker : RaidSide.Defender;
            // Duplicates are removed, and each helper's side is checked again at award time. A
            // clan that switched sides since being noted gets nothing.
            List<string> helperIds = (attackerWon ? raid.attackerHelpers : raid.defenderHelpers).Distinct().ToList();
            foreach (string helperId in helperIds)
            {
                Clan helper = Db.ById(helperId);
                if (helper == null || SideOf(helper, raid) != winSide || !RenownBook.Earns(helper, rules) || helperAmount <= 0) continue;
                // Each helper has its own pair limit against the loser, separate from the
                // winner's.
                if (!RenownBook.PairAllowed(store, rules, helper.id, loser.id, RenownPairKind.Raid, now))
                {
                    NotifyClan(helper, PairLimitLine("raid", loser.tag, rules), 0L, false);
                    continue;
                }
                RenownBook.RecordPair(store, rules, helper.id, loser.id, RenownPairKind.Raid, now);
                RenownBook.Add(store, helper.id, helperAmount, now);
                if (attackerWon)
                {
                    NotifyClan(helper, "<color=#FFD37A>Your clan earned " + helperAmount + " renown helping [" + winner.tag + "] in their raid against [" + loser.tag + "].</color>", 0L, false);
                }
                else if (raid.onOutpost)
                {
                    NotifyClan(helper, "<color=#FFD37A>Your clan earned " + helperAmount + " renown helping [" + winner.tag + "] hold their camp against [" + loser.tag + "].</color>", 0L, false);
                }
                else
                {
                    NotifyClan(helper, "<color=#FFD37A>Your clan earned " + helperAmount + " renown helping [" + winner.tag + "] hold their base against [" + loser.tag + "].</color>", 0L, false);
                }
                TellHacksilver(helper, MintHacksilver(helper, helperAmount));
            }
            _renownBoard = null;
            Db.Dirty = true;
            // The board cache is cleared, and data is marked for saving only after all awards, so
            // one push covers the winner and every helper.
            _pushPending = true;
        }

        /// <summary>The line a clan gets when the limit on a pair stops the battle from scoring.</summary>
        private static string PairLimitLine(string what, string otherTag, RenownRules rules)
        {
            string window = FormatSeconds(rules.PairWindowSeconds);
            if (what == "raid") return "<color=orange>No renown for this raid: your clan has already earned renown from " + rules.PairLimit + " raids with [" + otherTag + "] in the last " + window + ".</color>";
            return "<color=orange>No renown for this battle: your clan has already earned renown from " + rules.PairLimit + " battles with [" + otherTag + "] in the last " + window + ".</color>";
        }
    }
}
