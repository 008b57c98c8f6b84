/*
 * Runs one-on-one moshpit battles between online players and takes in officers' wagered setups for
 * clan battles. A battle is challenged from near a pit, then accepted, then commenced by both
 * players while standing in the pit. It ends when a fighter reports a fall, when someone forfeits
 * by leaving, or earlier by decline, cancel or being superseded. Each command asks BattleBook for
 * a reason string, where null means allowed. Only then does it change Db.Store, set Db.Dirty and
 * message players through _playerToPeer. The setup path checks the request envelope, the clans and
 * the items, then reserves the wager with PrepareSetup before saving and echoing the transfer
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.Model;
using ClanWars.Moshpits;
using ClanWars.Net;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        /// <summary>
        /// Clears whatever a player was doing with a moshpit when they stopped being there: a live battle ends
        /// as a forfeit, and their commencement of any accepted battle is taken back. Logout is a
        /// cheap way out otherwise - log off mid-fight and the other one is left waiting forever.
        /// </summary>
        private void BattlePlayerLeft(long playerId)
        {
            // Each moshpit entry point returns early without the prefabs, so battle state is
            // neither read nor changed then.
            if (!MoshpitPrefabs.IsAvailable) return;
            Battle fighting = BattleBook.Fighting(Db.Store, playerId);
            // The leaver goes in the faller position that CmdBattleFell also uses, so their
            // opponent takes the fight as a forfeit, with caught passed as true.
            if (fighting != null) FinishBattle(fighting, playerId, BattleOutcome.Forfeit, true);
            // Only battles in the Accepted state are walked. Challenges that are still pending are
            // left alone, and Db.Dirty is set only when Uncommence reports that it took something
            // back.
            foreach (Battle battle in Db.Store.battles.Where(b => b.State == BattleState.Accepted && b.Involves(playerId)))
            {
                if (BattleBook.Uncommence(battle, playerId)) Db.Dirty = true;
            }
        }

        /// <summary>The two-line notice a battle decision is announced with (challenge, accept, decline, cancel, commence).</summary>
        private void BattleAnnounce(long playerId, string headline, string detail, params string[] more)
        {
            // Offline players are skipped silently, and nothing is queued for them.
            if (!_playerToPeer.TryGetValue(playerId, out long peer)) return;
            TextResponse response = new TextResponse();
            response.lines.Add(headline);
            response.lines.Add(detail);
            // Extra lines that are null or empty are dropped, so callers can pass optional lines
            // without checking them.
            foreach (string line in more) if (!string.IsNullOrEmpty(line)) response.lines.Add(line);
            // The notice is serialized to JSON and sent under the "announce" response name rather
            // than as chat.
            Rpc.SendResponse(peer, "announce", Wire.ToJson(response));
        }

        /// <summary>Plain chat to one player, when they are online.</summary>
        private void BattleText(long playerId, string line)
        {
            if (_playerToPeer.TryGetValue(playerId, out long peer)) Rpc.SendText(peer, line);
        }

        /// <summary>What the server remembers about a player's name, or nothing if they are no longer here.</summary>
        private string OnlineName(long playerId) => _playerToPeer.TryGetValue(playerId, out long peer) && _peerToName.TryGetValue(peer, out string name) ? name : "";

        // ------------------------------------------------------------------
        // Moshpit battles, challenge by challenge
        // ------------------------------------------------------------------

        /// <summary>
        /// "Battle Challenge": sent from a moshpit's Vegvisir to another player who is online.
        /// </summary>
        private void CmdBattleChallenge(long peer, long playerId, string name, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            // args[0] is the pit id. A missing argument is passed on as null, and a null pit ends
            // the command.
            Moshpit pit = BattleBook.Pit(Db.Store, args.Count > 0 ? args[0] : null);
            if (pit == null)
            {
                Rpc.SendText(peer, "<color=red>That moshpit is not known.</color>");
                return;
            }
            // The rival must be given as a whole number and be online right now. Any other rival
            // gets the same refusal.
            if (args.Count < 2 || !long.TryParse(args[1], out long rival) || !_playerToPeer.ContainsKey(rival))
            {
                Rpc.SendText(peer, "<color=red>That player is not online.</color>");
                return;
            }
            // A fight is settled where the Vegvisir is, so a challenge is issued from there too.
            if (!TryLivePosition(peer, playerId, out Vector3 at) || PitSq(at.x - pit.x, at.z - pit.z) > 1296f)
            {
                Rpc.SendText(peer, "<color=red>Challenges are sent from a moshpit's Vegvisir. Go to " + pit.name + " to send one.</color>");
                return;
            }
            string rivalName = OnlineName(rival);
            // The rival's name is capitalised before the check so any reason shown in red reads
            // properly. A null reason means the challenge may go ahead.
            string why = BattleBook.WhyNotChallenge(Db.Store, playerId, rival, rivalName.Caps());
            if (why != null)
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }
            // Moder credit is only required while MoshpitShieldRadius is positive. The challenger
            // is checked first, so when both lack it the challenger only hears about themselves.
            if (ModConfig.MoshpitShieldRadius.Value > 0f && !HasModerCredit(playerId)) { Rpc.SendText(peer, "<color=red>You were not there when Moder fell, so you cannot enter a moshpit to fight.</color>"); return; }
            if (ModConfig.MoshpitShieldRadius.Value > 0f && !HasModerCredit(rival)) { Rpc.SendText(peer, "<color=red>" + rivalName.Caps() + " was not there when Moder fell, so they cannot enter a moshpit to fight.</color>"); return; }
            // The battle id is "b" followed by the next database id. Setting Db.Dirty afterwards
            // is what gets the new challenge saved.
            BattleBook.Challenge(Db.Store, "b" + Db.NextId(), pit, playerId, name, rival, rivalName, ClanDatabase.Now());
            Db.Dirty = true;
            Rpc.SendText(peer, "<color=#7CFC00>Your challenge to " + rivalName.Caps() + " at " + pit.name + " is sent. It waits for their answer; you can cancel it on the Battles tab.</color>");
            // The challenger gets a chat line while the rival gets the two-line announce. This
            // only reaches the rival if they are still online.
            BattleAnnounce(rival,
                name.Caps() + " challenges you to battle!",
                "<color=#FFB000>" + name.Caps() + " challenges you to battle at " + pit.name + ". Open the clan panel's Battles tab to accept or decline.</color>");
        }

        /// <summary>
        /// Accepting calls off every other challenge it supersedes, without asking. The pair then have a
        /// limited time to commence at the pit.
        /// </summary>
        private void CmdBattleAccept(long peer, long playerId, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            Battle battle = BattleBook.Find(Db.Store, args.Count > 0 ? args[0] : null);
            long now = ClanDatabase.Now();
            // The Moder check runs only when the accepter is the challenged player. Every other
            // refusal, including a null or foreign battle, comes from Accept.
            if (battle != null && battle.challengedId == playerId && ModConfig.MoshpitShieldRadius.Value > 0f && !HasModerCredit(playerId)) { Rpc.SendText(peer, "<color=red>You were not there when Moder fell, so you cannot enter a moshpit to fight.</color>"); return; }
            // The commence window is at least 60 seconds: a setting of 30 gives 60, and 300 gives
            // 300. The cast to long drops fractions.
            string why = BattleBook.Accept(Db.Store, battle, playerId, now, (long)Mathf.Max(60f, ModConfig.BattleCommenceWindowSeconds.Value));
            if (why != null)
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }
            Db.Dirty = true;

            // Superseded challenges are gathered only after Accept succeeds. Each one is ended as
            // Withdrawn with no winner, and the accepter is recorded as the one who ended it.
            List<Battle> superseded = BattleBook.Superseded(Db.Store, battle);
            foreach (Battle o in superseded)
            {
                BattleBook.End(Db.Store, o, BattleOutcome.Withdrawn, 0L, playerId, now);
                foreach (long other in new[] { o.challengerId, o.challengedId })
                {
                    // Players in the accepted battle are skipped here because they get their own
                    // summary below. Only third parties get an announce for each cancelled
                    // challenge.
                    if (battle.Involves(other)) continue;
                    BattleAnnounce(other, "A challenge was called off",
                        "<color=orange>" + o.NameOf(o.Opponent(other)).Caps() + " has accepted another battle, so the challenge between you at " + PitName(o) + " is called off.</color>");
                }
            }

            // commenceBy was set by Accept, so this gives the remaining window, which is the full
            // window at this moment.
            string commenceWithin = FormatSeconds(battle.commenceBy - now);
            string pitName = PitName(battle);
            Rpc.SendText(peer, "<color=#7CFC00>You accepted. Go to " + pitName + " within " + commenceWithin + ", stand by its Vegvisir and press Commence on the Battles tab.</color>");
            BattleAnnounce(battle.challengerId, battle.challengedName.Caps() + " accepts your challenge!",
                "<color=#7CFC00>" + battle.challengedName.Caps() + " accepted your challenge. You both have " + commenceWithin + " to commence at " + pitName + ".</color>");
            // These summary lines go only to a member of the pair who actually lost other
            // challenges, whether the accepter or the challenger.
            if (superseded.Any(o => o.Involves(playerId)))
                Rpc.SendText(peer, "Your other challenges still waiting for an answer are called off.");
            if (superseded.Any(o => o.Involves(battle.challengerId)))
                BattleText(battle.challengerId, "<color=orange>Your other challenges still waiting for an answer are called off.</color>");
        }

        private void CmdBattleDecline(long peer, long playerId, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            Battle battle = BattleBook.Find(Db.Store, args.Count > 0 ? args[0] : null);
            // WhyNotDecline is the only gate here. It covers a null battle as well as a player who
            // may not decline.
            string why = BattleBook.WhyNotDecline(battle, playerId);
            if (why != null)
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }
            // A decline records no winner, with the decliner as the one who ended it.
            BattleBook.End(Db.Store, battle, BattleOutcome.Declined, 0L, playerId, ClanDatabase.Now());
            Db.Dirty = true;
            Rpc.SendText(peer, "You declined " + battle.challengerName.Caps() + "'s challenge.");
            BattleAnnounce(battle.challengerId, battle.challengedName.Caps() + " declines your challenge",
                "<color=orange>" + battle.challengedName.Caps() + " declined your challenge at " + PitName(battle) + ".</color>");
        }

        /// <summary>Withdrawing a challenge, or calling off a battle both parties had accepted.</summary>
        private void CmdBattleCancel(long peer, long playerId, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            Battle battle = BattleBook.Find(Db.Store, args.Count > 0 ? args[0] : null);
            string why = BattleBook.WhyNotCancel(battle, playerId);
            if (why != null)
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }
            // The state is read before End so the messages match what the battle was when it was
            // cancelled. That state is either a pending challenge or an agreed battle.
            bool agreed = battle.State == BattleState.Accepted;
            long other = battle.Opponent(playerId);
            BattleBook.End(Db.Store, battle, BattleOutcome.Cancelled, 0L, playerId, ClanDatabase.Now());
            Db.Dirty = true;
            Rpc.SendText(peer, agreed ? "You called off your battle with " + battle.NameOf(other).Caps() + "." : "You withdrew your challenge to " + battle.NameOf(other).Caps() + ".");
            BattleAnnounce(other, agreed ? "Your battle is called off" : "A challenge was withdrawn",
                "<color=orange>" + battle.NameOf(playerId).Caps() + (agreed ? " called off your battle at " : " withdrew their challenge at ") + PitName(battle) + ".</color>");
        }

        /// <summary>
        /// Commence is the button, but the place is the rule: the player has to be stood in the pit
        /// before their commencement is entered. When that leaves one of the pair still on their way,
        /// the battle waits until the other commences too, and the fight then begins at once.
        /// </summary>
        private void CmdBattleCommence(long peer, long playerId, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            Battle battle = BattleBook.Find(Db.Store, args.Count > 0 ? args[0] : null);
            // A missing battle and a battle belonging to others get the same refusal, so ids of
            // other players' battles reveal nothing.
            if (battle == null || !battle.Involves(playerId))
            {
                Rpc.SendText(peer, "<color=red>That battle is not yours, or it is already over.</color>");
                return;
            }
            Moshpit pit = BattleBook.Pit(Db.Store, battle.moshpitId);
            // The distance check comes before Commence, so a player standing out of range never
            // gets a commencement entered.
            if (!InMoshpit(playerId, pit))
            {
                Rpc.SendText(peer, "<color=red>Stand within " + Mathf.RoundToInt(ArenaRadius) + " m of the Vegvisir at " + PitName(battle) + " to commence.</color>");
                return;
            }

            // fightStarted is true only when this commencement completes the pair. A first
            // commencement leaves it false and only waits for the other player.
            string why = BattleBook.Commence(battle, playerId, ClanDatabase.Now(), out bool fightStarted);
            if (why != null)
            {
                Rpc.SendText(peer, "<color=red>" + why + "</color>");
                return;
            }
            Db.Dirty = true;

            long other = battle.Opponent(playerId);
            if (!fightStarted)
            {
                Rpc.SendText(peer, "You have commenced. The battle begins when " + battle.NameOf(other).Caps() + " commences too.");
                BattleText(other, "<color=#FFB000>" + battle.NameOf(playerId).Caps() + " has commenced at " + PitName(battle) + ". The battle begins when you do.</color>");
                return;
            }

            // Both fighters get the same announce, each naming their own opponent.
            foreach (long me in new[] { battle.challengerId, battle.challengedId })
                BattleAnnounce(me, "The battle begins!",
                    "<color=#FF6060>Your battle with " + battle.NameOf(battle.Opponent(me)).Caps() + " at " + PitName(battle) + " has begun. Neither of you can leave the moshpit until one of you falls, and nobody else can harm either of you.</color>");
            Log.Info("Moshpit battle at " + PitName(battle) + ": " + battle.challengerName.Caps() + " against " + battle.challengedName.Caps() + " has begun.");
            // Broadcast runs only when a fight actually begins, since that is when a new Fighting
            // pair exists for the snapshot.
            Broadcast();
        }

        /// <summary>
        /// A fighter reports that they fell: the battle they are fighting is finished as won by the other.
        /// </summary>
        private void CmdBattleFell(long playerId, List<string> args)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            // A fall report from someone not in a fight is ignored without a reply.
            Battle battle = BattleBook.Fighting(Db.Store, playerId);
            if (battle == null) return;
            // The client reports whether the faller was caught.
            bool caught = args != null && args.Count > 0 && args[0] == "caught";
            FinishBattle(battle, playerId, BattleOutcome.Won, caught);
        }

        /// <summary>
        /// The moshpits, this player's battles with their countdowns and readiness, and their battle log,
        /// for the clan panel's Battles tab.
        /// </summary>
        private void AddBattleState(ClanStateView view, long playerId)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            // Every pit is listed, whether or not this player has battles there.
            foreach (Moshpit pit in Db.Store.moshpits) view.moshpits.Add(new UiMoshpit { id = pit.id, name = pit.name, x = pit.x, y = pit.y, z = pit.z });
            long now = ClanDatabase.Now();
            // Battles in every state that involve the player are listed, both outgoing and
            // incoming.
            foreach (Battle battle in Db.Store.battles.Where(b => b.Involves(playerId)))
            {
                // A battle whose pit is no longer found still appears, with an empty pit name and
                // zero coordinates.
                Moshpit pit = BattleBook.Pit(Db.Store, battle.moshpitId);
                long other = battle.Opponent(playerId);
                view.battles.Add(new UiBattle
                {
                    id = battle.id,
                    moshpitId = battle.moshpitId,
                    moshpitName = pit != null ? pit.name : "",
                    x = pit != null ? pit.x : 0f,
                    z = pit != null ? pit.z : 0f,
                    opponentId = other,
                    opponentName = battle.NameOf(other),
                    outgoing = battle.challengerId == playerId,
                    state = battle.state,
                    secondsLeft = battle.State == BattleState.Accepted ? Math.Max(0L, battle.commenceBy - now) : 0L,
                    meReady = BattleBook.IsReady(battle, playerId),
                    themReady = BattleBook.IsReady(battle, other)
                });
            }
            // LogOf is asked for this player's entries with a limit of 50.
            foreach (BattleLogEntry entry in BattleBook.LogOf(Db.Store, playerId, 50))
            {
                // outgoing means this player issued the challenge, so the opponent's name is read
                // from the other side of the entry.
                bool outgoing = entry.challengerId == playerId;
                view.battleLog.Add(new UiBattleLog
                {
                    at = entry.at,
                    opponentName = outgoing ? entry.challengedName : entry.challengerName,
                    moshpitName = entry.moshpitName,
                    outgoing = outgoing,
                    outcome = entry.outcome,
                    won = entry.winnerId == playerId,
                    byMe = entry.byId == playerId
                });
            }
        }

        /// <summary>
        /// Every moshpit's position, and - unless economic recovery is required - the pairs that are
        /// fighting right now.
        /// </summary>
        private void AddMoshpitsToSnapshot(Snapshot snap)
        {
            if (!MoshpitPrefabs.IsAvailable) return;
            foreach (Moshpit pit in Db.Store.moshpits)
                snap.moshpits.Add(new SyncMoshpit { x = pit.x, z = pit.z });
            // Pit positions still go out during economic recovery. Only the list of fighting pairs
            // is held back.
            if (Db.EconomicRecoveryRequired) return;
            foreach (Battle battle in Db.Store.battles.Where(b => b.State == BattleState.Fighting))
                snap.battles.Add(new SyncBattle { a = battle.challengerId, b = battle.challengedId });
        }

        // ------------------------------------------------------------------
        // Setup receipt
        // ------------------------------------------------------------------

        private bool HasPendingBattleSetup(string clanId) =>
            Db.Store.wagers.transfers.Any(t => !t.completed && t.setup != null && (t.clanId == clanId || t.setup.targetClanId == clanId));

        /// <summary>
        /// Every out value is assigned first, so callers always get defined results even on
        /// refusal. The reason chain below reports only the first failing check. reservation is the
        /// caller's own transfer, which the pending check ignores.
        /// </summary>
        private bool ValidateBattleSetup(long playerId, string clanId, BattleSetupPayment setup, WagerTransfer reservation, out Clan clan, out Clan target, out List<long> picked, out ClanBattle answer, out string reason)
        {
            clan = Db.ById(clanId);
            target = Db.ById(setup.targetClanId);
            picked = new List<long>();
            answer = null;
            reason = null;
            if (!ModConfig.ClanBattlesEnabled.Value) reason = "clan battles are disabled";
            else if (clan == null) reason = "clan " + clanId + " no longer exists";
            else if (target == null) reason = "opponent clan " + setup.targetClanId + " no longer exists";
            else if (clan.id == target.id) reason = "a clan cannot challenge itself";
            else if (Db.ByPlayer(playerId)?.id != clan.id) reason = "player " + playerId + " is not in the clan";
            else if (!clan.HasRank(playerId, ClanRank.Officer)) reason = "player " + playerId + " is not an officer";
            else if (clan.inactivityCleanupStartedAt != 0L) reason = "the clan is being cleaned up for inactivity";
            else if (target.inactivityCleanupStartedAt != 0L) reason = "the opponent is being cleaned up for inactivity";
            else if (!HasTable(clan)) reason = "the clan has no cartography table";
            else if (!HasTable(target)) reason = OpponentWithoutTable;
            else if (setup.roster < 1 || setup.roster > Math.Min(10, Math.Max(1, ModConfig.ClanBattleMaxRoster.Value))) reason = "roster " + setup.roster + " is out of range";
            if (reason != null) return false;

            // The ids are copied into locals because C# lambdas cannot capture out parameters such
            // as clan and target.
            string ownerId = clan.id;
            string targetId = target.id;
            // Any other incomplete transfer blocks the setup if either clan is its owner or its
            // target. This means a clan has at most one wager in flight.
            if (Db.Store.wagers.transfers.Any(t => !ReferenceEquals(t, reservation) && !t.completed && (t.clanId == ownerId || t.clanId == targetId || t.setup?.targetClanId == ownerId || t.setup?.targetClanId == targetId)))
            {
                reason = "another wager transfer is pending for one of the clans";
                return false;
            }
            // An answer must match an open challenge from the target to this clan. That challenge
            // must still be live, unexpired, of the same roster size and free of pending inventory
            // work.
            if (!string.IsNullOrEmpty(setup.answerBattleId))
            {
                answer = Db.Store.clanBattles.FirstOrDefault(b => b.id == setup.answerBattleId && b.Live && b.State == ClanBattleState.Challenged && b.challengedClan == ownerId && b.challengerClan == targetId);
                if (answer == null) { reason = "the answered challenge " + setup.answerBattleId + " is no longer open"; return false; }
                // A deadline equal to now already counts as expired.
                if (answer.answerBy <= ClanDatabase.Now()) { reason = "the answered challenge has expired"; return false; }
                if (answer.rosterSize != setup.roster) { reason = "the answer roster does not match the challenge"; return false; }
                if (InventoryPending(answer.id)) { reason = "the answered challenge has a pending inventory transaction"; return false; }
            }
            // The answer is copied to a local for the lambda for the same out-parameter reason. A
            // battle being answered does not count as the clans' existing live battle.
            ClanBattle existingAnswer = answer;
            if (Db.Store.clanBattles.Any(b => !ReferenceEquals(b, existingAnswer) && b.Live && (b.Involves(ownerId) || b.Involves(targetId))))
            {
                reason = "one of the clans already has a live battle";
                return false;
            }
            // An empty list names no fighters. Otherwise each id is checked in order and the first
            // failure is reported, so "7,7" fails as named twice.
            if (setup.pickedCsv.Length > 0)
            {
                foreach (string part in setup.pickedCsv.Split(','))
                {
                    if (!long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) { reason = "fighter id '" + part + "' is not a number"; return false; }
                    if (picked.Contains(id)) { reason = "fighter " + id + " is named twice"; return false; }
                    if (clan.Find(id) == null) { reason = "fighter " + id + " is not a clan member"; return false; }
                    if (!_playerToPeer.ContainsKey(id)) { reason = "fighter " + id + " is offline"; return false; }
                    if (CharacterDead(id)) { reason = "fighter " + id + " is dead"; return false; }
                    if (BusyElsewhere(id)) { reason = "fighter " + id + " is in a duel or indoors"; return false; }
                    picked.Add(id);
                }
            }
            // Fewer fighters than the roster is accepted; only more is refused. For example,
            // roster 3 with four ids is refused.
            if (picked.Count > setup.roster) { reason = "more fighters named than the roster allows"; return false; }
            return true;
        }

        /// <summary>
        /// An officer's wager for a clan battle, reserved under a receipt id. Repeating the id of the
        /// player's pending reservation only sends it again.
        /// </summary>
        private void CmdBattleSetup(long peer, long playerId, List<string> args)
        {
            // An unmigrated wager store or a pending recovery refuses before anything is parsed.
            if (!Db.Store.wagers.migrated || Db.EconomicRecoveryRequired) { Rpc.SendText(peer, BattleTransferPending); return; }
            // Without a table session the player is told so and still gets their current transfer
            // state.
            if (!HasBattleTableSession(peer, playerId)) { Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.battleflow.table_required")); SendWagerTransfer(peer, playerId); return; }
            try
            {
                // Size limits allow 1 to 7 arguments, each at most 4096 characters and at most
                // 131072 in total. The request comes first, leaving up to six item arguments.
                if (args.Count < 1 || args.Count > 7 || args.Any(a => a == null || a.Length > 4096) || args.Sum(a => a.Length) > 131072)
                { RefuseBattleSetup(peer, playerId, "malformed request size"); return; }
                JNode request = JNode.Parse(args[0]);
                // The envelope needs the wager scope, a numeric sequence, a string previous id and
                // an id that is a GUID in the 32-digit "N" form.
                if (request?.IsObject != true || request.Str("scope") != WagerScope || request.Get("sequence")?.IsNumber != true || request.Get("previous")?.IsString != true || request.Get("id")?.IsString != true || !Guid.TryParseExact(request.Str("id"), "N", out _))
                { RefuseBattleSetup(peer, playerId, "malformed request envelope"); return; }
                // Resending the id of the player's first transfer only repeats the current state,
                // so retried requests do not reserve twice.
                if (Db.Store.wagers.transfers.FirstOrDefault(t => t.playerId == playerId)?.id == request.Str("id"))
                { SendWagerTransfer(peer, playerId); return; }
                JNode itemsNode = JNode.Array();
                foreach (string item in args.Skip(1)) itemsNode.Add(JNode.Parse(item));
                // accepted is always forced to false, whatever the request carried.
                BattleSetupPayment payment = BattleSetupPayment.Read(JNode.Object().Set("target", request.Get("target")).Set("answer", request.Get("answer")).Set("picked", request.Get("picked")).Set("roster", request.Get("roster")).Set("accepted", false).Set("items", itemsNode));
                // Reads do not insert table entries. The reservation below is the mutation boundary.
                Clan clan = Db.ByPlayer(playerId);
                Clan target = Db.ById(payment.targetClanId);
                // Checks run in this order: journal, own clan, target, mutability, then the full
                // validation. A clan that is not mutable resends state rather than refusing.
                if (!Journal.Ready) { RefuseBattleSetup(peer, playerId, "the inventory journal is not ready"); return; }
                if (clan == null) { RefuseBattleSetup(peer, playerId, "player " + playerId + " is not in a clan"); return; }
                if (target == null) { RefuseBattleSetup(peer, playerId, "opponent clan " + payment.targetClanId + " does not exist"); return; }
                if (!EnsureClanMutable(peer, clan) || !EnsureClanMutable(peer, target)) { SendWagerTransfer(peer, playerId); return; }
                // A null reservation means every pending transfer, including one of this player's,
                // counts against the setup.
                if (!ValidateBattleSetup(playerId, clan.id, payment, null, out _, out _, out _, out _, out string why)) { RefuseBattleSetup(peer, playerId, why, target); return; }
                // This set catches the same relic instance being wagered twice in one setup.
                HashSet<string> wagerRelics = new HashSet<string>();
                foreach (ItemStack item in payment.items)
                {
                    // Each item must restore, must not be a store trinket and must fit in one
                    // stack. It must also capture back to exactly its original item data.
                    ItemDrop.ItemData restored = PostInventory.RestoreEscrowItem(item);
                    if (restored == null) { RefuseBattleSetup(peer, playerId, "wagered item " + item.prefab + " cannot be restored"); return; }
                    if (StoreCatalog.TrinketOfPrefab(item.prefab) != null) { RefuseBattleSetup(peer, playerId, "wagered item " + item.prefab + " is a bound store trinket"); return; }
                    if (item.amount > restored.m_shared.m_maxStackSize) { RefuseBattleSetup(peer, playerId, "wagered " + item.prefab + " x" + item.amount + " exceeds one stack"); return; }
                    if (PostInventory.CaptureEscrowItem(restored) != item.itemData) { RefuseBattleSetup(peer, playerId, "wagered item " + item.prefab + " did not survive re-serialization"); return; }
                    if (Relics.RelicItems.DefOf(restored) != null)
                    {
                        RelicRecord relic = WagerRelic(item);
                        // A relic may only be wagered once, by its current holder. It must not be
                        // protected or held by another wager.
                        if (item.amount != 1 || relic == null || relic.Lifecycle == RelicLifecycle.Protected || relic.holderId != playerId || this.HeldByWagers(relic) || !wagerRelics.Add(relic.instanceId)) { RefuseBattleSetup(peer, playerId, "wagered relic " + item.prefab + " is not held by the player or is not wagerable"); return; }
                    }
                }
                // A null result means the sequence or previous id did not match the player's
                // receipt chain, and nothing is reserved.
                if (Db.Store.wagers.PrepareSetup(playerId, request.Long("sequence", -1L), request.Str("previous", ""), request.Str("id", ""), clan.id, payment) == null)
                { RefuseBattleSetup(peer, playerId, "the receipt sequence or previous id does not match"); return; }
                // Relic custody is marked only after the reservation succeeds and before the save.
                // Items that are not relics are passed over.
                foreach (ItemStack item in payment.items)
                {
                    RelicRecord relic = WagerRelic(item);
                    if (relic != null) MarkWagerCustody(relic, ClanDatabase.Now());
                }
                // When the save fails the player is sent recovery text instead of the transfer.
                if (!SaveWagers()) { TellRecovery(peer); return; }
                SendWagerTransfer(peer, playerId);
            }
            catch (FormatException error) { RefuseBattleSetup(peer, playerId, "malformed payload: " + error.Message); }
        }

        /// <summary>
        /// The detailed reason only goes to the log, prefixed by clan tag. The player sees the
        /// opponent-without-table text when that constant comes with an opponent, and otherwise the
        /// generic setup-changed text. Their transfer state is resent either way.
        /// </summary>
        private void RefuseBattleSetup(long peer, long playerId, string reason, Clan opponent = null)
        {
            Clan clan = Db.ByPlayer(playerId);
            Log.Info("Clan battle setup refused for " + (clan != null ? "[" + clan.tag + "]" : "clanless player") + " (player " + playerId + "): " + reason);
            Rpc.SendText(peer, reason == OpponentWithoutTable && opponent != null ? I18n.LocalizationRuntime.SourceText("ui.battleflow.opponent_no_table", new Dictionary<string, string> { ["tag"] = opponent.tag }) : I18n.LocalizationRuntime.SourceText("ui.battleflow.setup_changed"));
            SendWagerTransfer(peer, playerId);
        }
    }
}
