using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// The battlefield. A dome and a fence are raised around the field, each side's spawn gets a guard of its
    /// own, and a fighter who falls is stood back up at their own spawn instead of dying.
    /// </summary>
    public static class ClanBattleField
    {
        private const float WallHeight = 24f;
        private const int WallSegments = 40;
        private const int GuardSegments = 20;
        private const float SettleSeconds = 0.5f;
        private const float CreditSeconds = 15f;

        private static readonly List<Material> _painted = new List<Material>();

        private static readonly Color Green = new Color(0.25f, 0.78f, 0.32f, 1f);
        private static readonly Color Red = new Color(0.82f, 0.22f, 0.2f, 1f);

        private static GameObject _dome;

        /// <summary>The fence around the field.</summary>
        private static ShieldWall _wall;

        /// <summary>My side's spawn dome.</summary>
        private static GameObject _myGuard;

        private static ShieldWall _myGuardWall;
        private static ShieldWall _theirGuardWall;

        /// <summary>The opposite spawn's dome.</summary>
        private static GameObject _theirDome;

        /// <summary>When the domes and fences are next settled onto the ground.</summary>
        private static float _settleAt;

        private static float _insideSince;

        private static Vector3 _centre;
        private static float _radius;
        private static Vector3 _mySide;
        private static Vector3 _theirSide;
        private static float _guardRadius;

        /// <summary>The <see cref="Time.time"/> a fall lets the fighter back in at.</summary>
        private static float _downUntil;

        /// <summary>
        /// The fighter is kept alive for a while after a fall; until then their state is restored every frame.
        /// </summary>
        private static float _mendUntil;

        private static float _respawnSeconds = 10f;
        private static float _lingerSeconds = 30f;
        /// <summary>
        /// -1 matches no countdown value, so the first tick of a new countdown always shows its
        /// message; reset to -1 wherever a countdown starts or ends.
        /// </summary>
        private static int _counted = -1;
        private static int _fallSequence;

        /// <summary>The last player who hit us, with when; see <see cref="ReportFall"/>.</summary>
        private static long _struckBy;
        private static float _struckAt;

        /// <summary>The name the battle answers to, for telling one battle's falls from the next.</summary>
        private static string _battleId = "";

        /// <summary>The player whose death clock was cleared, and what it read when it was.</summary>
        private static Player _clockOf;
        private static float _keptSinceDeath;
        private static float _keptAt;

        private static readonly AccessTools.FieldRef<Player, float> SinceDeathF =
            FieldOf<Player, float>("m_timeSinceDeath");

        private static readonly BattleFall _fall = new BattleFall();

        /// <summary>
        /// A missing game field logs once and yields null; every user checks for null and goes
        /// without it.
        /// </summary>
        internal static AccessTools.FieldRef<T, F> FieldOf<T, F>(string name) where T : class
        {
            try
            {
                return AccessTools.FieldRefAccess<T, F>(name);
            }
            catch (Exception e)
            {
                Log.Warn(
                    $"The game's {typeof(T).Name}.{name} could not be found; the battlefield goes without it: " +
                    e.Message);
                return null;
            }
        }

        /// <summary>Whether a battle is running and the local player fights in it.</summary>
        public static bool Fighting
        {
            get
            {
                UiClanBattle b = ClanClient.Instance.State.clanBattle;
                return b != null && b.state == (int)ClanBattleState.Fighting && b.meFighting;
            }
        }

        /// <summary>A fight is over and everyone is home.</summary>
        public static void Forget()
        {
            GiveBackDeathClock();
            Drop(ref _dome);
            Drop(ref _wall);
            Drop(ref _myGuard);
            Drop(ref _myGuardWall);
            Drop(ref _theirGuardWall);
            Drop(ref _theirDome);
            foreach (Material m in _painted)
                if (m != null) UnityEngine.Object.Destroy(m);
            _painted.Clear();
            _battleId = "";
            _fallSequence = 0;
            _radius = 0f;
            _guardRadius = 0f;
            _downUntil = 0f;
            _mendUntil = 0f;
            _insideSince = 0f;
            _settleAt = 0f;
            _struckBy = 0;
            _struckAt = 0f;
            _counted = -1;
            _fall.Forget();
        }

        private static void Drop(ref GameObject go)
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            go = null;
        }

        private static void Drop(ref ShieldWall wall)
        {
            wall?.Drop();
            wall = null;
        }

        /// <summary>
        /// The world's word that the battle has begun, or that it is over and the player goes home.
        /// </summary>
        public static void OnFieldMessage(List<string> lines)
        {
            // Lines hold the battle name, my side and either "home" or the centre; anything
            // shorter is ignored.
            if (lines == null || lines.Count < 3) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;

            if (!TryPoint(lines[1], out Vector3 mySide)) return;
            Vector3 centre;

            // The world ends the battle by sending each player home the way it brought them.
            if (lines[2] == "home")
            {
                Forget();
                // An empty battle name on "home" means the battle ended while the player was away
                // from it.
                if (string.IsNullOrEmpty(lines[0]))
                {
                    // The way back is used only when the player cannot take a portal and the
                    // message carries a return point.
                    if (lines.Count > 3 && !p.IsTeleportable(false) && TryPoint(lines[3], out Vector3 back))
                    {
                        // A fighter carrying goods that cannot pass a portal is left where they
                        // stand when too far from the threshold: beyond one and a half field radii
                        // plus 20, e.g. 110 for a radius of 60.
                        if (lines.Count > 5 && TryPoint(lines[4], out Vector3 threshold) &&
                            Utils.DistanceXZ(p.transform.position, threshold) >
                            Number(lines, 5, 60f) * 1.5f + 20f)
                        {
                            Compat.ShowCenterMessage(
                                "<color=#FFD37A>The battle ended while you were away. What you carry " +
                                "cannot pass a portal, so you stay where you are.</color>");
                            return;
                        }
                        Send(p, back);
                        Compat.ShowCenterMessage(
                            "<color=#FFD37A>The battle ended while you were away. What you carry " +
                            "cannot pass a portal, so you are back where you stood before it.</color>");
                        return;
                    }
                    Send(p, mySide);
                    Compat.ShowCenterMessage(
                        "<color=#FFD37A>The battle ended while you were away. You are back at your " +
                        "clan's cartography table.</color>");
                    return;
                }
                Send(p, mySide);
                Compat.ShowCenterMessage("The battle is over. You are back where you stood.");
                return;
            }

            if (!TryPoint(lines[2], out centre)) return;

            // Falls are numbered per battle; the count restarts when the battle's name changes.
            if (_battleId != lines[0]) _fallSequence = 0;
            _battleId = lines[0];
            // The world may send a starting number; the count only moves up to it, never down, so
            // numbers already used in this battle are not reused.
            if (lines.Count > 8 && int.TryParse(
                lines[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int start))
                _fallSequence = Mathf.Max(_fallSequence, start);
            _centre = centre;
            _radius = Number(lines, 3, 60f);
            _mySide = mySide;
            // Without the far spawn, the far guard stands at the field centre.
            _theirSide = lines.Count >= 5 && TryPoint(lines[4], out Vector3 theirs) ? theirs : centre;
            _guardRadius = Number(lines, 5, 10f);
            _respawnSeconds = Number(lines, 6, 10f);
            _lingerSeconds = Number(lines, 7, 30f);
            _downUntil = 0f;
            _counted = -1;
            Send(p, mySide);
            Compat.ShowCenterMessage("The battle begins. Hold the field.");
        }

        private static void Send(Player player, Vector3 to)
        {
            Journey.Go(player, to, player.transform.rotation, 60f, "battlefield", null);
        }

        private static float Number(List<string> lines, int at, float fallback)
        {
            return lines.Count > at && float.TryParse(
                lines[at], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        private static bool TryPoint(string text, out Vector3 point)
        {
            point = Vector3.zero;
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split('|');
            if (parts.Length < 3) return false;
            CultureInfo c = CultureInfo.InvariantCulture;
            if (!float.TryParse(parts[0], NumberStyles.Float, c, out float x)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, c, out float y)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, c, out float z)) return false;
            point = new Vector3(x, y, z);
            return true;
        }

        /// <summary>drives the fences, the spawn guards, and the respawn</summary>
        public static void Update()
        {
            Player player = Player.m_localPlayer;
            UiClanBattle b = ClanClient.Instance.State.clanBattle;

            // Any gap in the battle state tears everything down, so nothing of a past battle stays
            // raised.
            if (b == null || b.state != (int)ClanBattleState.Fighting || b.fieldRadius <= 0f || player == null)
            {
                if (_wall != null || _dome != null) Forget();
                return;
            }

            // The field is read from the battle state each frame, so it follows a moved or resized
            // field.
            _centre = new Vector3(b.fieldX, b.fieldY, b.fieldZ);
            _radius = b.fieldRadius;

            if (_dome == null) _dome = RaiseDome("CW_BattleField", _centre, _radius);
            if (_wall == null || _wall.Root == null)
                _wall = RaiseWall("CW_BattleFieldWall", _centre, _radius, WallSegments, WallHeight);

            // Once a half second: settling every frame is needless work.
            bool settle = Time.time >= _settleAt;
            if (settle)
            {
                _settleAt = Time.time + SettleSeconds;
                _wall.Settle();
                Seat(_dome, _centre, _radius);
            }

            // A watcher standing on the field has the fence taken down around them.
            if (!b.meFighting)
            {
                bool onField = Utils.DistanceXZ(player.transform.position, _centre) <= _radius;
                // Toggled only when it differs, so SetActive is not called each frame.
                if (_wall.Root.activeSelf == onField) _wall.Root.SetActive(!onField);
                return;
            }

            if (!_wall.Root.activeSelf) _wall.Root.SetActive(true);

            if (_guardRadius > 0f)
            {
                if (_myGuard == null)
                {
                    _myGuard = RaiseDome("CW_BattleSpawn", _mySide, _guardRadius);
                    if (_myGuard != null) ShieldVisual.Paint(_myGuard, Green, _painted);
                }
                if (_myGuardWall == null || _myGuardWall.Root == null)
                    _myGuardWall = RaiseWall("CW_BattleSpawnMineWall", _mySide, _guardRadius,
                        GuardSegments, WallHeight);
                if (_theirGuardWall == null || _theirGuardWall.Root == null)
                    _theirGuardWall = RaiseWall("CW_BattleSpawnWall", _theirSide, _guardRadius,
                        GuardSegments, WallHeight);
                if (_theirDome == null)
                {
                    _theirDome = RaiseDome("CW_BattleSpawnFar", _theirSide, _guardRadius);
                    if (_theirDome != null) ShieldVisual.Paint(_theirDome, Red, _painted);
                }

                if (settle)
                {
                    _myGuardWall.Settle();
                    _theirGuardWall.Settle();
                    Seat(_myGuard, _mySide, _guardRadius);
                    Seat(_theirDome, _theirSide, _guardRadius);
                }
            }

            // Order matters: mending restores the fallen state before the countdown pins and heals
            // the fighter.
            NoCorpseRun(player);
            TickOwnGround(player);
            TickMend(player);
            TickDown(player);
        }

        /// <summary>
        /// A fighter may stand at their own spawn for a while; one who lingers past the limit is moved out
        /// toward the field.
        /// </summary>
        private static void TickOwnGround(Player player)
        {
            if (player == null || _guardRadius <= 0f) return;

            bool atOurs = Utils.DistanceXZ(player.transform.position, _mySide) <= _guardRadius;

            // Our own spawn's fence is down while we stand inside it.
            GameObject guard = _myGuardWall?.Root;
            if (guard != null && guard.activeSelf == atOurs) guard.SetActive(!atOurs);

            // A fighter waiting out a fall is not timed, and leaving the spawn restarts the count.
            if (!atOurs || _downUntil > 0f) { _insideSince = 0f; return; }

            // The first frame inside only starts the clock.
            if (_insideSince <= 0f) { _insideSince = Time.time; return; }
            // At least 5 seconds, even if the battle sends a shorter or zero limit.
            float hold = Mathf.Max(5f, _lingerSeconds);
            if (Time.time - _insideSince < hold) return;

            _insideSince = 0f;

            Vector3 away = (_centre - _mySide);
            away.y = 0f;
            // When both spawn and centre coincide, a fixed direction stands in so normalizing has
            // a length.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            // Two and a half units past the guard rim, so the fighter lands outside it and the
            // count does not restart at once.
            Vector3 there = _mySide + away.normalized * (_guardRadius + 2.5f);

            // Keeps the current height; the move is only across the ground.
            Send(player, new Vector3(there.x, player.transform.position.y, there.z));
            Compat.ShowCenterMessage("Your clan's ground is for standing up, not for waiting.");
        }

        /// <summary>
        /// The hard death timer and the soft-death effect are taken off anyone fighting here. The timer as it
        /// stood is kept, so it can be given back when the battle is over and lent to the save meanwhile.
        /// </summary>
        private static void NoCorpseRun(Player player)
        {
            if (player == null) return;

            try
            {
                // Without the field the timer cannot be kept, so it is only cleared and nothing is
                // given back later.
                if (SinceDeathF == null)
                {
                    player.ClearHardDeath();
                }
                else
                {
                    float since = SinceDeathF(player);
                    if (since <= player.m_hardDeathCooldown)
                    {
                        // Only the first clearing for a player is kept; later clears in the same
                        // battle would record the already-cleared value and lose the pre-battle
                        // clock.
                        if ((object)_clockOf != player)
                        {
                            _clockOf = player;
                            _keptSinceDeath = since;
                            _keptAt = Time.time;
                        }
                        player.ClearHardDeath();
                    }
                }

                SEMan sem = player.GetSEMan();
                if (sem != null) sem.RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, true);
            }
            catch (Exception e)
            {
                Log.Debug("The corpse run could not be taken off a fighter: " + e.Message);
            }
        }

        /// <summary>Puts back the death timer that <see cref="NoCorpseRun"/> cleared, as far as it has run since.</summary>
        private static void GiveBackDeathClock()
        {
            Player player = _clockOf;
            // Cleared before the checks so a clock is given back at most once, and never to a
            // different local player after a relog.
            _clockOf = null;
            if (player == null || SinceDeathF == null || (object)player != Player.m_localPlayer) return;

            try
            {
                if (SinceDeathF(player) < player.m_hardDeathCooldown) return;
                // The kept reading plus the time since it was kept, as if the clock had never been
                // cleared: kept at 12 and given back 40 seconds later, it reads 52. Left alone if
                // the clock already reads at or past the cooldown, so a fresh death after the
                // battle is not overwritten.
                SinceDeathF(player) = _keptSinceDeath + Mathf.Max(0f, Time.time - _keptAt);
            }
            catch (Exception e)
            {
                Log.Debug("A fighter's death clock could not be given back: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the kept death timer into the player for the save; the cleared value is handed back in
        /// <paramref name="clearedSinceDeath"/> for <see cref="TakeClockBackAfterSave"/>.
        /// </summary>
        internal static bool LendClockForSave(Player player, out float clearedSinceDeath)
        {
            clearedSinceDeath = 0f;
            if (player == null || SinceDeathF == null || (object)player != _clockOf) return false;

            try
            {
                clearedSinceDeath = SinceDeathF(player);
                // Below the cooldown means a hard death is pending that NoCorpseRun has not yet
                // cleared, so the save gets the real value and nothing is lent.
                if (clearedSinceDeath < player.m_hardDeathCooldown) return false;
                // Same sum as GiveBackDeathClock, but only for the save; the cleared value goes
                // out in clearedSinceDeath so the Finalizer can restore it and the fighter stays cleared in
                // play.
                SinceDeathF(player) = _keptSinceDeath + Mathf.Max(0f, Time.time - _keptAt);
                return true;
            }
            catch (Exception e)
            {
                Log.Debug("A fighter's death clock could not be lent to the save: " + e.Message);
                return false;
            }
        }

        internal static void TakeClockBackAfterSave(Player player, float clearedSinceDeath)
        {
            try
            {
                SinceDeathF(player) = clearedSinceDeath;
            }
            catch (Exception e)
            {
                Log.Debug("A fighter's death clock could not be taken back: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps the fighter alive and restores what they carried for a while after a fall.
        /// </summary>
        private static void TickMend(Player player)
        {
            if (_mendUntil <= 0f) return;
            if (Time.time <= _mendUntil)
            {
                BattleFall.Living(player);
                _fall.Restore(player);
                return;
            }
            _mendUntil = 0f;
            _fall.Forget();
        }

        /// <summary>
        /// Holds the fighter at their spawn through the wait a fall takes, counting it down, and then heals them.
        /// </summary>
        private static void TickDown(Player player)
        {
            if (_downUntil <= 0f || player == null) return;
            float left = _downUntil - Time.time;
            if (left > 0f)
            {
                // Pulled back only after straying more than half the guard radius, so small steps
                // are not snapped.
                if (_guardRadius > 0f && Utils.DistanceXZ(player.transform.position, _mySide) > _guardRadius * 0.5f)
                    player.transform.position = _mySide;

                // Rounded up, so 0.3 seconds left still shows 1 and the count never shows 0.
                int seconds = Mathf.CeilToInt(left);
                if (seconds != _counted)
                {
                    _counted = seconds;
                    Compat.ShowCenterMessage($"You fell. Back in {seconds}...");
                }
                return;
            }

            _downUntil = 0f;
            _counted = -1;
            // Both heal and set, so health ends at the maximum whatever the heal does.
            player.Heal(player.GetMaxHealth(), true);
            player.SetHealth(player.GetMaxHealth());
            Compat.ShowCenterMessage("Back into the battle.");
        }

        private static ShieldWall RaiseWall(string name, Vector3 centre, float radius, int segments, float height)
            => ShieldWall.Raise(name, centre, radius, segments, height);

        private static GameObject RaiseDome(string name, Vector3 centre, float radius)
        {
            if (!Sanctuary.TryLowestGround(centre, radius, out float low)) return null;
            return ShieldVisual.TryRaise(name, centre, low, radius, out GameObject go) ? go : null;
        }

        /// <summary>
        /// Re-seats a dome onto the lowest ground at its rim when the ground has moved.
        /// </summary>
        private static void Seat(GameObject dome, Vector3 centre, float radius)
        {
            if (dome == null || !Sanctuary.TryLowestGround(centre, radius, out float low, out bool shifted)) return;
            float level = dome.transform.position.y;
            // A dome is lowered whenever the ground falls below it, but raised only when the
            // ground is reported shifted.
            if (!shifted && low >= level) return;
            // Differences of five hundredths or less are left as they are, so the dome does not
            // jitter.
            if (Mathf.Abs(level - low) <= 0.05f) return;
            dome.transform.position = new Vector3(centre.x, ShieldGround.RootHeight(low), centre.z);
        }

        /// <summary>Whether a character stands inside the field's radius.</summary>
        internal static bool OnField(Character c)
        {
            return c != null && _radius > 0f && Utils.DistanceXZ(c.transform.position, _centre) <= _radius;
        }

        /// <summary>Whether the player is a fighter of this battle, on the field, with the arrival settled.</summary>
        public static bool CanFight(Player player)
        {
            UiClanBattle b = ClanClient.Instance.State.clanBattle;
            return player != null && b != null &&
                   b.id == _battleId && b.state == (int)ClanBattleState.Fighting && !b.arrivalPending &&
                   OnField(player) &&
                   b.fighterIds != null && b.fighterIds.Contains(Compat.GetPlayerId(player));
        }

        /// <summary>
        /// Whether the player is on the battle's roster and standing on the field.
        /// </summary>
        public static bool Rostered(Player player)
        {
            UiClanBattle b = ClanClient.Instance.State.clanBattle;
            return player != null && b != null && b.state == (int)ClanBattleState.Fighting && OnField(player) &&
                   b.fighterIds != null && b.fighterIds.Contains(Compat.GetPlayerId(player));
        }

        /// <summary>
        /// Whether they are standing on the ground of either spawn.
        /// </summary>
        private static bool OnGuarded(Character c)
        {
            if (c == null || _guardRadius <= 0f) return false;
            Vector3 at = c.transform.position;
            return Utils.DistanceXZ(at, _mySide) <= _guardRadius ||
                   Utils.DistanceXZ(at, _theirSide) <= _guardRadius;
        }

        /// <summary>
        /// Judges a hit on the field. Null leaves the call to the game; false is returned only for a hit
        /// between two fighters of the two clans in this battle, and true for every other hit here.
        /// </summary>
        public static bool? Judge(Player victim, Character attacker)
        {
            UiClanBattle b = ClanClient.Instance.State.clanBattle;
            if (b == null || b.state != (int)ClanBattleState.Fighting) return null;
            if (victim == null || attacker == null) return null;
            // Hits wholly off the field are left to the game; one side on the field is enough.
            if (!OnField(victim) && !OnField(attacker)) return null;
            if ((object)victim == attacker) return null;

            // While arrival is pending every hit is judged as not between fighters.
            if (b.arrivalPending) return true;

            // A spawn is not battle ground.
            if (OnGuarded(victim) || OnGuarded(attacker)) return true;

            // Only a player attacker can make a battle hit.
            if (!(attacker is Player who) || who == null) return true;
            ClanClient client = ClanClient.Instance;
            string mine = client.State.clanId;
            string theirs = client.ClanIdOfTag(b.theirTag);
            string attackerClan = client.ClanIdOf(Compat.GetPlayerId(who));
            string victimClan = client.ClanIdOf(Compat.GetPlayerId(victim));
            // A player of unknown clan never counts as a fighter.
            if (string.IsNullOrEmpty(attackerClan) || string.IsNullOrEmpty(victimClan)) return true;
            if (attackerClan == victimClan) return true;
            // Both must belong to one of the two clans in this battle.
            if (!((attackerClan == mine || attackerClan == theirs) && (victimClan == mine || victimClan == theirs))) return true;
            List<long> fighters = b.fighterIds;
            if (fighters == null || !fighters.Contains(Compat.GetPlayerId(who)) ||
                !fighters.Contains(Compat.GetPlayerId(victim))) return true;
            return false;
        }

        /// <summary>Remembers the last other player who hit us, for crediting a fall.</summary>
        internal static void Struck(Character attacker)
        {
            // Self-hits and players without an id are not remembered, so they cannot be credited.
            if (!(attacker is Player p) || p == null || (object)p == Player.m_localPlayer) return;
            long id = p.GetPlayerID();
            if (id == 0) return;
            _struckBy = id;
            _struckAt = Time.time;
        }

        /// <summary>
        /// Reports a fall to the world as a kill, credited to the player who killed us, or else to the last
        /// player who hit us within <see cref="CreditSeconds"/>. A fall no player can be credited with, or
        /// one while the fighter is still being mended, is not reported.
        /// </summary>
        internal static void ReportFall(Character killer)
        {
            Player who = killer as Player;
            long credited = who != null ? who.GetPlayerID() : 0L;
            // The last hit counts only when the killer is no player and it came within 15 seconds.
            if (who == null && _struckBy != 0 && Time.time - _struckAt <= CreditSeconds)
                credited = _struckBy;
            // Nothing is sent without a battle name, and a fall during mending is not counted, so
            // one death cannot be reported twice while Living keeps the fighter up.
            if (credited == 0 || string.IsNullOrEmpty(_battleId) || Time.time < _mendUntil) return;
            // Numbered per battle so the server can tell repeated reports of the same fall apart;
            // see the count's reset in OnFieldMessage.
            _fallSequence = _fallSequence + 1;
            ClanClient.Instance.Command("clanbattle_kill",
                credited.ToString(), _battleId, _fallSequence.ToString(CultureInfo.InvariantCulture));
        }

        internal static void StandUp(Player player)
        {
            if (player == null) return;

            // What the fighter carried is kept before anything changes, so mending restores the
            // state at the fall.
            _fall.Keep(player);
            BattleFall.Living(player);

            // Mending lasts at least 3 seconds, even when the respawn wait is shorter.
            _mendUntil = Time.time + Mathf.Max(3f, _respawnSeconds);
            // Cleared so an old hit is not credited with the next fall.
            _struckBy = 0;

            player.Heal(player.GetMaxHealth(), true);
            player.SetHealth(player.GetMaxHealth());

            MoshpitBattles.EaseHurts(player);

            // Sent home only while a battle field and name are known.
            if (_radius > 0f && !string.IsNullOrEmpty(_battleId))
                Send(player, _mySide);

            // With no wait the fighter is back at once and no countdown runs.
            if (_respawnSeconds <= 0f)
            {
                Compat.ShowCenterMessage("You fell. Back to your clan's ground.");
                return;
            }
            _downUntil = Time.time + _respawnSeconds;
            _counted = -1;
        }
    }

    /// <summary>
    /// The map is not explored while fighting.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) })]
    public static class Minimap_Explore_ClanBattle
    {
        private static bool Prefix(ref bool __result)
        {
            if (!ClanBattleField.Fighting) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// While fighting, the local player's death is skipped: the fall is reported and the fighter is stood
    /// back up at their spawn. If that fails, the game's own death goes ahead.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Player_OnDeath_ClanBattle
    {
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            ClanBattleField.FieldOf<Character, HitData>("m_lastHit");

        private static bool Prefix(Player __instance)
        {
            // Only the local fighter's death is replaced; all others go to the game.
            if (__instance != Player.m_localPlayer || !ClanBattleField.Fighting)
                return true;

            try
            {
                HitData lastHit = LastHit != null ? LastHit(__instance) : null;
                ClanBattleField.ReportFall(lastHit?.GetAttacker());
                ClanBattleField.StandUp(__instance);
            }
            catch (Exception ex)
            {
                Log.Warn("A battlefield fall could not be taken: " + ex.Message);
                // On failure the game's own death goes ahead, so the player is never left half
                // dead.
                return true;
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class Character_ApplyDamage_ClanBattle
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !hit.HaveAttacker() || (object)__instance != Player.m_localPlayer ||
                !ClanBattleField.Fighting)
                return;

            ClanBattleField.Struck(hit.GetAttacker());
        }
    }

    /// <summary>
    /// Saves a fighter with the death timer they had before the battle cleared it, and puts the cleared
    /// value back afterwards, also when the save throws.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    public static class Player_Save_BattleDeathClock
    {
        private static void Prefix(Player __instance, out float __state)
        {
            // -1 marks "nothing lent"; a real clearedSinceDeath is never negative, so the Finalizer can tell
            // the two apart.
            __state = ClanBattleField.LendClockForSave(__instance, out float clearedSinceDeath) ? clearedSinceDeath : -1f;
        }

        /// <summary>
        /// A Finalizer runs even when Save throws, so the cleared clock is always put back.
        /// </summary>
        private static void Finalizer(Player __instance, float __state)
        {
            if (__state >= 0f) ClanBattleField.TakeClockBackAfterSave(__instance, __state);
        }
    }
}
