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
    /// <summary>
    /// The clan against clan battle on the server: commencing, calling off and withdrawing battles, counting
    /// falls, sending fighters to the field and home again, and finding and clearing the field.
    /// </summary>
    public partial class ClanServer
    {
        // === THE BATTLE ===

        /// <summary> One of the clan's officers asks the battle to begin. </summary>
        public void CmdClanBattleCommence(long peer, long playerId, List<string> args)
        {
            if (!AtBattleTable(peer, playerId)) return;
            Clan clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "commence a battle")) return;

            if (!ModConfig.ClanBattlesEnabled.Value)
            {
                Rpc.SendText(peer, "<color=orange>Clan battles are switched off on this server.</color>");
                return;
            }
            ClanBattle battle = Db.Store.clanBattles.FirstOrDefault(b =>
                b.Live && b.Involves(clan.id) && b.State == ClanBattleState.Accepted);
            if (battle == null)
            {
                Rpc.SendText(peer, "<color=orange>Your clan has no battle waiting to commence.</color>");
                return;
            }
            if (InventoryPending(battle.id))
            {
                Rpc.SendText(peer, BattleTransferPending);
                return;
            }
            if (Db.RaidInvolving(clan.id) != null)
            {
                Rpc.SendText(peer, "<color=orange>Your clan is in a raid. Commence when it is over.</color>");
                return;
            }
            // This check comes before readiness is set, so a clan with nobody free never becomes
            // ready.
            if (RosterOf(battle, clan).Count == 0)
            {
                bool someoneHome = clan.members.Any(m => _playerToPeer.ContainsKey(m.playerId));
                Rpc.SendText(peer, someoneHome
                    ? "<color=red>Nobody of your clan is free to fight. Members in a moshpit battle or a dungeon are left where they are.</color>"
                    : "<color=red>Nobody of your clan is online to fight.</color>");
                return;
            }

            if (battle.IsChallenger(clan.id)) battle.challengerReady = true;
            else battle.challengedReady = true;
            Db.Dirty = true;

            Clan opponent = Db.ById(battle.Opponent(clan.id));
            // Only the second clan to commence starts the battle. StartClanBattle can still hold
            // it up and reset both.
            if (!battle.challengerReady || !battle.challengedReady)
            {
                NotifyClan(clan, "<color=#7CFC00>Your clan is ready. Waiting for [" + battle.TagOf(battle.Opponent(clan.id)) + "].</color>");
                NotifyClan(opponent, "<color=#FFD37A>[" + clan.tag + "] is ready to battle. Commence when your clan is.</color>");
                Broadcast();
                return;
            }

            StartClanBattle(battle);
            Broadcast();
        }

        /// <summary> An officer of either clan calls off an accepted battle. </summary>
        public void CmdClanBattleCancel(long peer, long playerId, List<string> args)
        {
            if (!AtBattleTable(peer, playerId)) return;
            Clan clan = Db.ByPlayer(playerId);
            if (clan == null || !clan.HasRank(playerId, ClanRank.Officer))
            {
                Rpc.SendText(peer, LocalizationRuntime.SourceText("server.clanbattle.cancel_requires_officer"));
                return;
            }
            // Exactly one argument, the battle id, is accepted. Any other count finds no battle.
            ClanBattle battle = args.Count == 1
                ? Db.Store.clanBattles.FirstOrDefault(b => b.id == args[0] && b.Live && b.Involves(clan.id) && b.State == ClanBattleState.Accepted)
                : null;
            if (battle == null)
            {
                Rpc.SendText(peer, LocalizationRuntime.SourceText("server.clanbattle.cancel_unavailable"));
                return;
            }
            // A pending setup for either clan blocks the cancel as well as a pending transfer for
            // this battle.
            if (InventoryPending(battle.id)
                || HasPendingBattleSetup(battle.challengerClan)
                || HasPendingBattleSetup(battle.challengedClan))
            {
                Rpc.SendText(peer, BattleTransferPending);
                return;
            }
            EndClanBattle(battle, ClanBattleOutcome.Cancelled);
            // While economic recovery is required, only the recovery notice goes out. Neither clan
            // is told of the cancel.
            if (Db.EconomicRecoveryRequired)
            {
                TellRecovery(peer);
                return;
            }
            string message = LocalizationRuntime.SourceText("server.clanbattle.cancelled",
                new Dictionary<string, string> { ["tag"] = clan.tag });
            NotifyClan(clan, message);
            NotifyClan(Db.ById(battle.Opponent(clan.id)), message);
            Broadcast();
        }

        /// <summary> The challenging clan withdraws a challenge nobody has taken. </summary>
        public void CmdClanBattleWithdraw(long peer, long playerId, List<string> args)
        {
            if (!AtBattleTable(peer, playerId)) return;
            Clan clan = Db.ByPlayer(playerId);
            if (!Require(peer, clan, playerId, ClanRank.Officer, "withdraw a challenge")) return;

            // Only the challenger can withdraw, and only while the challenge is still Offered.
            ClanBattle battle = Db.Store.clanBattles.FirstOrDefault(
                b => b.Live && b.challengerClan == clan.id && b.State == ClanBattleState.Offered);
            if (battle == null)
            {
                Rpc.SendText(peer, "<color=orange>Your clan has no challenge out to withdraw.</color>");
                return;
            }
            EndClanBattle(battle, ClanBattleOutcome.Cancelled);
            if (Db.EconomicRecoveryRequired)
            {
                TellRecovery(peer);
                return;
            }
            NotifyClan(clan, "<color=orange>Your challenge to [" + battle.challengedTag + "] is withdrawn.</color>");
            NotifyClan(Db.ById(battle.challengedClan), "<color=orange>[" + clan.tag + "] withdrew their challenge.</color>");
            Broadcast();
        }

        /// <summary>
        /// A fighter on the field reports that a fighter of the rival clan struck them down, with the id of the
        /// one who dealt the blow. Falls are never counted during the start count.
        /// </summary>
        public void CmdClanBattleKill(long playerId, List<string> args)
        {
            // A report without a readable killer id is ignored.
            if (args.Count < 1 || !long.TryParse(args[0], out long killerId)) return;
            // The battle is found by the fallen fighter. The killer must be a fighter of the same
            // battle.
            ClanBattle battle = Db.Store.clanBattles.FirstOrDefault(b =>
                b.State == ClanBattleState.Fighting && b.FighterOf(playerId) != null);
            if (battle == null || battle.arrivalDeadline != 0) return; // the start count, or not in a battle
            ClanBattleFighter fallen = battle.FighterOf(playerId);
            ClanBattleFighter killer = battle.FighterOf(killerId);
            // A self-kill gives killer and fallen in the same clan, so it is ignored along with
            // falls to a clanmate.
            if (killer == null || fallen == null || fallen.clanId == killer.clanId) return;
            // On the battlefield, not beyond the walls or on the way there.
            if (!killer.onField || !fallen.onField) return;
            // Falls reported after the end time are not counted.
            if (ClanDatabase.Now() >= battle.endsAt) return;
            // A fall is counted once per fallen fighter within the respawn window. The optional battle id and
            // running count of falls let a repeated report of the same fall be ignored.
            int fallCount = 0;
            if (args.Count > 1)
            {
                // With more than one argument, the report must carry this battle's id and a
                // positive count as the second and third arguments. Anything else drops the whole
                // report.
                if (args.Count < 3 || args[1] != battle.id || !int.TryParse(args[2], out fallCount) || fallCount <= 0)
                    return;
            }
            (string BattleId, long VictimId) countedKey = (battle.id, playerId);
            float realtimeNow = Time.realtimeSinceStartup;
            if (_countedFalls.TryGetValue(countedKey, out var countedFall))
            {
                // A report is dropped while the victim's respawn window is still open. A report
                // that carries a count is also dropped unless that count is higher than the
                // highest one counted so far. A report without a count (fallCount 0) is held back
                // only by the window.
                if (realtimeNow < countedFall.CooldownUntil || (fallCount > 0 && fallCount <= countedFall.Count))
                    return;
            }
            // The configured respawn time is clamped to 0–120 s and then raised to at least 3 s. A
            // setting of 0 gives 3 s, and a setting of 500 gives 120 s.
            float respawnWindow = Mathf.Max(3f, Mathf.Clamp(ModConfig.ClanBattleRespawnSeconds.Value, 0f, 120f));
            // The stored count only ever rises. When no entry existed, countedFall is the default
            // tuple, so the stored count is just fallCount. With a respawn window of 3 s, a fall
            // counted at 10.0 s blocks further reports for this victim until 13.0 s.
            _countedFalls[countedKey] = (Math.Max(countedFall.Count, fallCount), realtimeNow + respawnWindow);

            killer.kills++;
            Db.Dirty = true;
            // The key depends on which of the two names is missing, so the text never shows an
            // empty name.
            string key = string.IsNullOrEmpty(killer.name)
                ? string.IsNullOrEmpty(fallen.name)
                    ? "server.clanbattle.fall_unknown_both"
                    : "server.clanbattle.fall_unknown_killer"
                : string.IsNullOrEmpty(fallen.name)
                    ? "server.clanbattle.fall_unknown_fallen"
                    : "server.clanserver_clanbattles.struck_down";
            string clanFall = LocalizationRuntime.SourceText(key, new Dictionary<string, string>
            {
                ["killer"] = Names.Caps(killer.name) ?? "", ["fallen"] = Names.Caps(fallen.name) ?? "",
            });
            ClanBattleAnnounceAll(battle, clanFall);
            Broadcast();
        }

        /// <summary>
        /// Who fights for a clan: the chosen fighters where there are any, else the clan's members, up to the
        /// agreed size. Only members online and free to fight are taken; a member in a moshpit battle or a
        /// dungeon is left where they are.
        /// </summary>
        private List<long> RosterOf(ClanBattle battle, Clan clan)
        {
            var roster = new List<long>();
            var chosen = battle.IsChallenger(clan.id) ? battle.challengerPicked : battle.challengedPicked;
            IEnumerable<long> ranked = chosen != null && chosen.Count > 0
                ? chosen
                : clan.members.Select(m => m.playerId).ToList();
            foreach (long id in ranked)
            {
                // The roster is cut at the agreed size. A rosterSize of 0 gives an empty roster.
                if (roster.Count >= battle.rosterSize) break;
                // Chosen players who have since left the clan, or who are offline, are skipped.
                // The next one in order takes their place.
                if (clan.Find(id) == null || !_playerToPeer.ContainsKey(id)) continue;
                if (CharacterDead(id) || BusyElsewhere(id)) continue;
                roster.Add(id);
            }
            return roster;
        }

        /// <summary> True when a player takes part in an accepted or running battle, or is inside an interior. </summary>
        private bool BusyElsewhere(long playerId)
        {
            if (Db.Store.battles.Any(b => b.Involves(playerId)
                && (b.State == BattleState.Accepted || b.State == BattleState.Fighting))) return true;
            // A player whose live position cannot be read counts as not busy.
            return _playerToPeer.TryGetValue(playerId, out long peer) && TryLivePosition(peer, playerId, out Vector3 at)
                && Character.InInterior(at);
        }

        /// <summary>
        /// Both clans commenced: a field is found and cleared, the fighters are taken down with where each
        /// stood, the wagers are saved, every fighter is sent to their side and the countdown opens.
        /// </summary>
        private void StartClanBattle(ClanBattle battle)
        {
            Clan challenger = Db.ById(battle.challengerClan);
            Clan challenged = Db.ById(battle.challengedClan);
            if (challenger == null || challenged == null)
            {
                EndClanBattle(battle, ClanBattleOutcome.Cancelled);
                return;
            }
            // A clan in a raid or with nobody free to fight holds the battle up: both clans' readiness is reset
            // and the battle stays as it is, with a word to both clans.
            foreach (Clan clan in new[] { challenger, challenged })
            {
                bool raided = Db.RaidInvolving(clan.id) != null;
                if (raided || RosterOf(battle, clan).Count <= 0)
                {
                    // The readiness of both clans is reset, even when only one clan holds the
                    // battle up. The first clan that blocks ends the check, so only one reason is
                    // sent.
                    battle.challengerReady = battle.challengedReady = false;
                    Db.Dirty = true;
                    string reason = raided
                        ? "<color=orange>[" + clan.tag + "] is in a raid, so the battle cannot begin. Both clans commence again once it is over.</color>"
                        : "<color=orange>[" + clan.tag + "] has nobody free to fight, so the battle cannot begin. Both clans commence again when they are ready.</color>";
                    NotifyClan(challenger, reason);
                    NotifyClan(challenged, reason);
                    return;
                }
            }

            // The battle is fought in the biome of the lower of the two clans' ages; where no field is found
            // there, the earlier ages are tried in turn.
            int age = Mathf.Min(AgeOf(challenger), AgeOf(challenged));
            float fieldRadius = Mathf.Clamp(ModConfig.ClanBattleFieldRadius.Value, 20f, 200f);
            Vector3 center = Vector3.zero;
            bool found = false;
            // The search steps down from the lower age to age 0 and stops at the first age where a
            // field is found.
            for (int a = age; a >= 0 && !found; a--)
            {
                _fieldRadiusFound = fieldRadius;
                found = FindBattlefield(BiomeOfAge(AgeKey(a)), fieldRadius, out center);
                if (found)
                {
                    battle.ageKey = AgeKey(a);
                    if (a < age)
                        Log.Info("No field could be found on the " + Pretty(BiomeOfAge(AgeKey(age)).ToString()) + "; the battle is fought on the " + Pretty(BiomeOfAge(battle.ageKey).ToString()) + ".");
                }
            }
            // When no age gives a field, the battle is cancelled.
            if (!found)
            {
                NotifyClan(challenger, "<color=orange>No field could be found for the battle. It is off, and both wagers are back.</color>");
                NotifyClan(challenged, "<color=orange>No field could be found for the battle. It is off, and both wagers are back.</color>");
                EndClanBattle(battle, ClanBattleOutcome.Cancelled);
                return;
            }

            long now = ClanDatabase.Now();
            // FindBattlefield may have shrunk the field to 0.75 or 0.55 of the configured radius,
            // with a floor of 25. The found size is what is stored and used from here on.
            fieldRadius = _fieldRadiusFound;
            battle.fieldX = center.x; battle.fieldY = center.y; battle.fieldZ = center.z;
            battle.fieldRadius = fieldRadius;
            // The spawn radius is at most 0.4 of the field radius actually found. A found radius
            // is never under 25, so the upper bound is at least 10 and never falls below the
            // minimum of 3.
            float spawnRadius = Mathf.Clamp(ModConfig.ClanBattleSpawnRadius.Value, 3f, fieldRadius * 0.4f);
            // The spawn centres lie 2 × halfSpread apart, and the floor keeps the two spawn
            // circles at least 12 m apart. For a field of 60 and a spawn radius of 10: halfSpread
            // = max(16, 46) = 46, so the centres are 92 m apart.
            float halfSpread = Mathf.Max(spawnRadius + 6f, fieldRadius - spawnRadius - 4f);
            battle.spawnRadius = spawnRadius;
            battle.challengerSpawnX = center.x - halfSpread; battle.challengerSpawnZ = center.z;
            battle.challengedSpawnX = center.x + halfSpread; battle.challengedSpawnZ = center.z;
            battle.challengerSpawnY = GroundAt(battle.challengerSpawnX, battle.challengerSpawnZ, center.y);
            battle.challengedSpawnY = GroundAt(battle.challengedSpawnX, battle.challengedSpawnZ, center.y);
            battle.startedAt = now;
            // The 65 seconds cover the countdown and the walk out. Falls are not counted until
            // arrivalDeadline is back to 0.
            battle.arrivalDeadline = now + 65; // the countdown, and the time to walk out to the field
            // The fight lasts at least 30 s after arrival. With a setting of 600, the battle ends
            // 665 s after it starts.
            battle.endsAt = battle.arrivalDeadline + (long)Mathf.Max(30f, ModConfig.ClanBattleSeconds.Value);
            battle.State = ClanBattleState.Fighting;
            // Fighters left from an earlier attempt are dropped before the rosters are taken down.
            battle.fighters.Clear();
            foreach (Clan clan in new[] { challenger, challenged })
            {
                // The roster is worked out again at this moment, so it can differ from the one
                // checked at commence time.
                foreach (long id in RosterOf(battle, clan))
                {
                    // A fighter's home is their live position where one is known, else the
                    // position PositionOfPlayer gives.
                    Vector3 pos = FighterPosition(id, out Vector3 live) ? live : PositionOfPlayer(id);
                    battle.fighters.Add(new ClanBattleFighter
                    {
                        playerId = id, name = Db.ByPlayer(id)?.Find(id)?.name ?? "", clanId = clan.id,
                        homeX = pos.x, homeY = pos.y, homeZ = pos.z,
                        onField = false,
                    });
                }
            }
            Db.Dirty = true;
            // When the wagers cannot be saved, the battle goes back to Accepted with no fighters
            // and no readiness. Both clans must commence again, and nobody has been sent anywhere
            // yet.
            if (!SaveWagers())
            {
                battle.fighters.Clear();
                battle.State = ClanBattleState.Accepted;
                battle.challengerReady = battle.challengedReady = false;
                return;
            }

            // The field is cleared before anyone is sent to it.
            ClearField(battle);
            // Each fighter is sent to their own clan's side of the field.
            foreach (ClanBattleFighter fighter in battle.fighters)
                SendToField(battle, fighter, fighter.clanId == battle.challengerClan);

            string ground = Pretty(BiomeOfAge(battle.ageKey).ToString());
            ClanBattleAnnounceAll(battle, null,
                "[" + battle.challengerTag + "] MEETS [" + battle.challengedTag + "] IN BATTLE",
                "<color=#FFD37A>" + battle.Roster(battle.challengerClan).Count + " against " + battle.Roster(battle.challengedClan).Count + " on the " + ground + ", for " + Minutes(battle.endsAt - now) + ".</color>");
            Log.Info("Clan battle " + battle.id + ": [" + battle.challengerTag + "] against [" + battle.challengedTag + "] on the " + ground + " at " + Fmt(center) + ".");
        }

        private bool FighterPosition(long playerId, out Vector3 at)
        {
            at = Vector3.zero;
            return _playerToPeer.TryGetValue(playerId, out long peer) && TryLivePosition(peer, playerId, out at);
        }

        /// <summary>
        /// Ground to put a fighter down on: the generated terrain height, never more than six metres below the
        /// given height. Without a world generator the given height is used.
        /// </summary>
        private static float GroundAt(float x, float z, float fallback)
        {
            WorldGenerator gen = WorldGenerator.instance;
            // Terrain lower than six metres under the fallback gives way to fallback − 6. For a
            // fallback of 40 over terrain at 30, the fighter is put down at 34.
            return gen == null ? fallback : Mathf.Max(gen.GetHeight(x, z), fallback - 6f);
        }

        private void SendToField(ClanBattle battle, ClanBattleFighter fighter, bool challengerSide)
        {
            if (!_playerToPeer.TryGetValue(fighter.playerId, out long peer)) return;
            Vector3 center = new Vector3(battle.fieldX, battle.fieldY, battle.fieldZ);
            Vector3 spawn = challengerSide ? ChallengerSpawn(battle) : ChallengedSpawn(battle);
            Vector3 apart = challengerSide ? ChallengedSpawn(battle) : ChallengerSpawn(battle);
            // The line order is the message layout: id, spawn, centre, field radius, other spawn,
            // spawn radius, respawn seconds, linger seconds, counted falls. The home messages use
            // the same "battle_field" name but carry "home" as their third line.
            var to = new TextResponse();
            to.lines.Add(battle.id);
            to.lines.Add(Point(spawn));
            to.lines.Add(Point(center));
            to.lines.Add(battle.fieldRadius.ToString("R", CultureInfo.InvariantCulture));
            // The other side's spawn.
            to.lines.Add(Point(apart));
            to.lines.Add(battle.spawnRadius.ToString("R", CultureInfo.InvariantCulture));
            // This is the 0–120 s clamp only. The counting window in CmdClanBattleKill is raised
            // to at least 3 s on top of it.
            to.lines.Add(Mathf.Clamp(ModConfig.ClanBattleRespawnSeconds.Value, 0f, 120f).ToString("R", CultureInfo.InvariantCulture));
            // The linger time is never sent as less than 5 s.
            to.lines.Add(Mathf.Max(5f, ModConfig.ClanBattleSpawnLingerSeconds.Value).ToString("R", CultureInfo.InvariantCulture));
            // The falls counted for this fighter so far.
            int countedFalls = _countedFalls.TryGetValue((battle.id, fighter.playerId), out var countedFall)
                ? countedFall.Count : 0;
            to.lines.Add(countedFalls.ToString(CultureInfo.InvariantCulture));
            Rpc.SendResponse(peer, "battle_field", Wire.ToJson(to));
        }

        private static Vector3 ChallengerSpawn(ClanBattle b) => new Vector3(b.challengerSpawnX, b.challengerSpawnY, b.challengerSpawnZ);
        private static Vector3 ChallengedSpawn(ClanBattle b) => new Vector3(b.challengedSpawnX, b.challengedSpawnY, b.challengedSpawnZ);
        private static string Point(Vector3 at)
            => at.x.ToString("R", CultureInfo.InvariantCulture) + "|" + at.y.ToString("R", CultureInfo.InvariantCulture) + "|" + at.z.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Sends a fighter back to the point they were fetched from. A fighter who is offline, or who is to be
        /// brought to the table, gets a note to be brought home later instead, and false is returned.
        /// </summary>
        private bool SendHome(ClanBattle battle, ClanBattleFighter fighter, bool toTable = false)
        {
            if (fighter == null) return false;
            // A fighter who is offline, or who is bound for the table, is noted for a later
            // return. Nothing is sent now.
            if (toTable || !_playerToPeer.TryGetValue(fighter.playerId, out long peer))
            {
                QueueReturn(fighter, battle);
                return false;
            }
            var to = new TextResponse();
            to.lines.Add(battle.id);
            to.lines.Add(Point(new Vector3(fighter.homeX, fighter.homeY, fighter.homeZ)));
            to.lines.Add("home");
            Rpc.SendResponse(peer, "battle_field", Wire.ToJson(to));
            return true;
        }

        /// <summary> Drops any note that the player is to be brought home. False when there was no note to drop. </summary>
        private bool ForgetReturn(long playerId)
        {
            if (Db.Store.clanBattleReturns.RemoveAll(r => r.playerId == playerId) == 0) return false;
            Db.Dirty = true;
            return true;
        }

        /// <summary> Sends an online fighter home while their battle is paused. </summary>
        private void SendHomeWhilePaused(ClanBattle battle, ClanBattleFighter fighter)
        {
            if (battle == null || fighter == null || !_playerToPeer.ContainsKey(fighter.playerId)) return;
            // Once per fighter and battle.
            if (!_sentHomeWhilePaused.Add((battle.id, fighter.playerId))) return;
            SendHome(battle, fighter);
        }

        private void QueueReturn(ClanBattleFighter fighter, ClanBattle battle = null)
        {
            // A fighter with player id 0 gets no note.
            if (fighter == null || fighter.playerId == 0) return;
            // There is at most one note per player. A later call overwrites the home, the clan and
            // the time.
            ClanBattleReturn note = Db.Store.clanBattleReturns.FirstOrDefault(r => r.playerId == fighter.playerId);
            if (note == null)
            {
                note = new ClanBattleReturn { playerId = fighter.playerId };
                Db.Store.clanBattleReturns.Add(note);
            }
            note.clanId = fighter.clanId ?? "";
            // The time is checked against ReturnKeptSeconds when the player next comes in.
            note.at = ClanDatabase.Now();
            note.hasHome = true;
            note.homeX = fighter.homeX; note.homeY = fighter.homeY; note.homeZ = fighter.homeZ;
            // The battle's field, when there is a battle.
            if (battle != null)
            {
                note.fieldX = battle.fieldX; note.fieldZ = battle.fieldZ; note.fieldRadius = battle.fieldRadius;
            }
            Db.Dirty = true;
        }

        /// <summary>
        /// A player has come to the server. A fighter of a running battle is sent to the field again; one with a
        /// note to be brought home is sent to their clan's table with their home point and the battle's field.
        /// </summary>
        public void ClanBattleWelcome(long playerId)
        {
            // A fighter who reconnects while their battle is on is sent back to the field.
            ClanBattle resumed = ModConfig.ClanBattlesEnabled.Value && _clanBattlesResumed
                ? Db.Store.clanBattles.FirstOrDefault(b => b.State == ClanBattleState.Fighting && b.FighterOf(playerId) != null) : null;
            if (resumed != null)
            {
                ClanBattleReturn waiting = Db.Store.clanBattleReturns.FirstOrDefault(r => r.playerId == playerId);
                // A running battle takes precedence, so any note to go home is dropped.
                if (waiting != null) { Db.Store.clanBattleReturns.Remove(waiting); Db.Dirty = true; }
                ClanBattleFighter fighter = resumed.FighterOf(playerId);
                SendToField(resumed, fighter, fighter.clanId == resumed.challengerClan);
                return;
            }
            var note = Db.Store.clanBattleReturns.FirstOrDefault(r => r.playerId == playerId);
            if (note == null) return;
            // An expired note is dropped without sending anything.
            if (ClanDatabase.Now() - note.at > ReturnKeptSeconds) { ForgetReturn(playerId); return; }
            // The note is kept until the player has a peer.
            if (!_playerToPeer.TryGetValue(playerId, out long peer)) return; // still to sign in
            Clan clan = Db.ById(note.clanId) ?? Db.ByPlayer(playerId);
            ZDO table = TableOf(clan);
            // The note is kept and is tried again at the player's next arrival.
            if (table == null) return; // the clan has nowhere to stand
            ForgetReturn(playerId);
            var to = new TextResponse();
            to.lines.Add(""); // battle id: empty, so the client simply restores
            // The player is put half a metre above the table's position.
            to.lines.Add(Point(table.GetPosition() + Vector3.up * 0.5f));
            to.lines.Add("home");
            to.lines.Add(note.hasHome ? Point(new Vector3(note.homeX, note.homeY, note.homeZ)) : "");
            // The field of the fight, when the note holds one.
            if (note.fieldRadius > 0f)
            {
                // Only x and z of the field are noted, so y is sent as 0.
                to.lines.Add(Point(new Vector3(note.fieldX, 0f, note.fieldZ)));
                to.lines.Add(note.fieldRadius.ToString("R", CultureInfo.InvariantCulture));
            }
            Rpc.SendResponse(peer, "battle_field", Wire.ToJson(to));
        }

        // === THE FIELD ITSELF ===

        private void ClearField(ClanBattle battle)
        {
            ZDOMan zdos = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (zdos == null || scene == null) return;
            Vector3 center = new Vector3(battle.fieldX, battle.fieldY, battle.fieldZ);
            float reach = battle.fieldRadius;
            int cleared = 0;
            // Creatures other than players and tamed ones, and items lying about on the ground. Relic items are
            // left where they lie.
            foreach (ZDO zdo in AllZdosNear(center, reach))
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;
                // Players are not counted as creatures, so they are never removed.
                bool creature = prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null;
                // Tamed creatures stay.
                if (creature && zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                bool loose = prefab.GetComponent<ItemDrop>() != null;
                if (!creature && !loose) continue;
                if (ClanWars.Relics.RelicItems.IsAvailable && loose
                    && ClanWars.Relics.RelicItems.DefOfPrefab(zdo.GetPrefab()) != null) continue;
                DestroyWorldObject(zdo);
                cleared++;
            }
            if (cleared > 0) Log.Info("Battlefield cleared: " + cleared + " creature(s) and loose item(s) taken away.");
        }

        private List<ZDO> AllZdosNear(Vector3 at, float reach)
        {
            var result = new List<ZDO>();
            // When the object table cannot be read, the list is empty and nothing is cleared.
            var objects = ObjectsById?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
            if (objects == null) return result;
            float reach2 = reach * reach;
            foreach (ZDO zdo in objects.Values)
            {
                if (zdo == null) continue;
                Vector3 p = zdo.GetPosition();
                float dx = p.x - at.x, dz = p.z - at.z;
                // Only horizontal distance counts; height is ignored.
                if (dx * dx + dz * dz <= reach2) result.Add(zdo);
            }
            return result;
        }

        private bool FindBattlefield(Heightmap.Biome biome, float radius, out Vector3 field)
        {
            field = Vector3.zero;
            // Random spots between 600 and 9000 metres out are tried, first at the full radius and then at
            // smaller ones.
            ZoneSystem zones = ZoneSystem.instance;
            WorldGenerator gen = WorldGenerator.instance;
            if (zones == null || gen == null) return false;
            Vector3 spawn = SpawnPoint();
            // A configured radius of 100 tries 100, then 75, then 55. Each size gets up to 900
            // random spots, so up to 2700 tries per biome.
            foreach (float size in new[] { radius, radius * 0.75f, radius * 0.55f })
            {
                float reach = Mathf.Max(25f, size);
                for (int attempt = 0; attempt < 900; attempt++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    // The distance is measured from the world origin, not from the spawn point.
                    // The spawn point is only passed on to FieldSpot.
                    float distance = UnityEngine.Random.Range(600f, 9000f);
                    float x = Mathf.Cos(angle) * distance;
                    float z = Mathf.Sin(angle) * distance;
                    if (!FieldSpot(gen, biome, x, z, reach, spawn, out float y)) continue;
                    field = new Vector3(x, y, z);
                    // The 0.5 m slack keeps a full-sized field from being logged as shrunk.
                    if (reach < radius - 0.5f)
                        Log.Info("No full-sized field could be found on the " + Pretty(biome.ToString()) + "; the battle is fought on one of " + Mathf.RoundToInt(reach).ToString() + " metres.");
                    _fieldRadiusFound = reach;
                    return true;
                }
            }
            return false;
        }

        /// <summary> The dryness threshold for a biome: lower in the swamp than anywhere else. </summary>
        private static float DryEnough(Heightmap.Biome biome) => biome != Heightmap.Biome.Swamp ? 2f : 0.3f;
    }
}
