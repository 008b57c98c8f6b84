using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Patches;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Tame warfare: creatures tamed by or near a clan's members carry that clan's id in their
    /// own ZDO, and fight characters of clans at war with it under the clan rules.
    /// </summary>
    public static class TameWar
    {
        internal const string ClaimRpc = "cw_tame_claim";
        internal const HitData.HitType ButcherHit = (HitData.HitType)202;

        internal static readonly int ClanKey = "cw_tame_clan".GetStableHashCode();

        internal static Character Parent;

        private static readonly Dictionary<Character, Seen> _clans = new Dictionary<Character, Seen>();
        private static readonly Dictionary<Character, Claiming> _claiming = new Dictionary<Character, Claiming>();
        private static readonly List<Character> _claimsDone = new List<Character>();

        /// <summary>How long a claim request is waited on before it is given up.</summary>
        private const float ClaimWaitSeconds = 5f;

        private struct Claiming
        {
            public string Clan;
            public float Until;
        }

        private struct Seen
        {
            public string Clan;
            public string Tag;
            public object TagFor;
            public float Until;
        }

        /// <summary>The raw clan id written into a creature, or null if it has none (asked at most once a second).</summary>
        public static string WrittenClan(Character c)
        {
            if (c == null || c is Player) return null;
            float now = Time.time;
            Seen reading;
            // The lower bound also rejects an entry whose Until lies more than CacheSeconds ahead,
            // as after Time.time goes back, so such a reading is read again rather than trusted.
            if (_clans.TryGetValue(c, out reading) && now < reading.Until && now >= reading.Until - CacheSeconds)
                return reading.Clan;

            string clan = null;
            ZNetView view = Compat.GetNView(c);
            if (view != null && view.IsValid())
            {
                clan = view.GetZDO().GetString(ClanKey, "");
                ClanClient client = ClanClient.Instance;
                // An id that is set but names no known clan counts as no clan, but only once the
                // clan table has arrived; before that any non-empty id is taken as it stands.
                if (clan.Length == 0 || (client.HasClanTable && client.ClanById(clan) == null)) clan = null;
            }

            // Bounded, since a reading is only good for the second it took (see MostCached).
            if (_clans.Count >= MostCached) _clans.Clear();
            _clans[c] = new Seen { Clan = clan, Until = now + CacheSeconds };
            return clan;
        }

        // A read that answered "no clan" is as stale as one that answered a clan, so every
        // write drops the entry rather than updating it.
        private static void Forget(Character c)
        {
            if (c != null) _clans.Remove(c);
        }

        /// <summary>Tame warfare is switched off outright on a server running without the clan plugin.</summary>
        public static bool Owned
        {
            get
            {
                ClanClient client = ClanClient.Instance;
                return client.Rules.clanTamesEnabled && !client.ServerWithoutClanWars;
            }
        }
        public static bool Fights { get { return Owned && ClanClient.Instance.Rules.clanPvpEnabled; } }

        /// <summary>Whether c is a tame or a structure summon bearing a written clan. Players never are.</summary>
        public static bool IsClanCreature(Character c)
        {
            return Owned && c != null && !(c is Player) && (c.IsTamed() || StructureSummons.Spawned(c))
                && WrittenClan(c) != null;
        }

        // A player's clan is looked up by player id; a creature's is its written clan.
        public static string ClanOf(Character c)
        {
            if (c == null) return null;
            Player player = c as Player;
            if (player != null)
            {
                long id = Compat.GetPlayerId(player);
                return id == 0 ? null : ClanClient.Instance.ClanIdOf(id);
            }
            return IsClanCreature(c) ? WrittenClan(c) : null;
        }

        /// <summary>The clan of the local player.</summary>
        public static string MyClan()
        {
            Player me = Player.m_localPlayer;
            return me == null ? null : ClanOf(me);
        }

        private static void Write(Character c, string clan)
        {
            if (c == null || string.IsNullOrEmpty(clan)) return;
            ZNetView view = Compat.GetNView(c);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Forget(c);
            // Write never overwrites: a creature that already has a valid written clan keeps it.
            // The first Forget makes this check read the ZDO afresh, and the second keeps the
            // cache from serving the old "no clan" after the Set.
            if (WrittenClan(c) != null) return;
            view.GetZDO().Set(ClanKey, clan);
            Forget(c);
        }

        // A summon takes its caster's clan (or none), overwriting whatever was written before.
        internal static void SummonedBy(Character spawned, Character caster)
        {
            if (!Owned || spawned == null || spawned is Player || caster == null) return;
            string clan = caster is Player ? ClanOf(caster) : WrittenClan(caster);
            ZNetView view = Compat.GetNView(spawned);
            // Unlike Write, this sets the key even when the caster has no clan, writing "" so the
            // spawned creature reads back as having no clan.
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(ClanKey, clan ?? "");
            Forget(spawned);
        }

        // A new tame takes its parent's clan when it has a parent, otherwise the clan of the
        // nearest clan member within the claim radius. Only the owner of its ZDO writes.
        internal static void Tamed(Character c)
        {
            if (!Owned || c == null || c is Player) return;
            // With a parent the clan comes only from it; nearest-member lookup is not tried when
            // the parent has no clan.
            string clan = Parent != null ? WrittenClan(Parent) : NearestMemberClan(c.transform.position);
            if (clan == null) return;
            Write(c, clan);
            // A tame born of a clan creature also records the clan it was born into.
            if (Parent != null)
            {
                ZNetView view = Compat.GetNView(c);
                if (view != null && view.IsValid() && view.IsOwner()
                    && view.GetZDO().GetString(BornKey, "").Length == 0)
                    view.GetZDO().Set(BornKey, clan);
            }
        }

        private static string NearestMemberClan(Vector3 at)
        {
            // Nothing to look for with the radius at zero.
            float reach = Mathf.Max(0f, ClanClient.Instance.Rules.tameClaimRadius);
            if (reach <= 0f) return null;
            string found = null;
            // Starting from the squared radius means only players within it are accepted, without
            // taking a square root. With a radius of 10, a player 9 away (81) is accepted and one
            // 11 away (121) is not.
            float best = reach * reach;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                string clan = ClanOf(player);
                if (clan == null) continue;
                float d = (player.transform.position - at).sqrMagnitude;
                // On an equal distance the later player also wins, since only a greater one is
                // skipped.
                if (d > best) continue;
                best = d;
                found = clan;
            }
            return found;
        }

        /// <summary>Asks the owner of this creature's own ZDO to write a clan (see Write).</summary>
        internal static void Claim(Tameable tame, string clan)
        {
            ZNetView view = tame != null ? tame.GetComponent<ZNetView>() : null;
            Character c = tame != null ? tame.GetComponent<Character>() : null;
            if (view == null || !view.IsValid() || c == null || string.IsNullOrEmpty(clan)) return;
            // Only one claim at a time is outstanding per creature; a repeat within the wait
            // window sends no second RPC.
            if (_claiming.ContainsKey(c)) return;
            view.InvokeRPC(ClaimRpc, clan);
            // Until it is written or the creature is lost. See ClaimWaitSeconds.
            _claiming[c] = new Claiming { Clan = clan, Until = Time.time + ClaimWaitSeconds };
        }

        /// <summary>Reports the claims that arrived, and settles their waiting window.</summary>
        public static void Update()
        {
            WriteEngagements();
            if (_claiming.Count == 0) return;

            _claimsDone.Clear();
            float now = Time.time;
            foreach (KeyValuePair<Character, Claiming> pair in _claiming)
            {
                Character c = pair.Key;
                // A claim is dropped once its window has passed, when the creature is gone, or
                // when the clock has gone back before the window opened; otherwise the wait could
                // last indefinitely.
                if (c == null || now > pair.Value.Until || now < pair.Value.Until - ClaimWaitSeconds)
                {
                    _claimsDone.Add(c);
                    continue;
                }
                // The written clan is read fresh each frame, so a claim is reported once the
                // owner's write becomes visible here.
                Forget(c);
                if (WrittenClan(c) != pair.Value.Clan) continue;

                SyncClan owner = ClanClient.Instance.ClanById(pair.Value.Clan);
                if (owner != null) ClanClient.Print("<color=#7CFC00>" + c.GetHoverName() + " now belongs to [" + owner.tag + "].</color>");
                _claimsDone.Add(c);
            }
            foreach (Character c in _claimsDone) _claiming.Remove(c);
        }

        internal static void OnClaim(Tameable tame, long sender, string clan)
        {
            if (!Owned || tame == null || string.IsNullOrEmpty(clan)) return;
            Character c = tame.GetComponent<Character>();
            ZNetView view = tame.GetComponent<ZNetView>();
            if (c == null || view == null || !view.IsValid() || !view.IsOwner() || !c.IsTamed()) return;
            // Structure summons take their clan only from SummonedBy and cannot be claimed.
            if (StructureSummons.Spawned(c)) return;

            ClanClient client = ClanClient.Instance;
            long id = client.PlayerIdOfPeer(sender);
            // The owner writes only a clan that the sending peer's own player belongs to; an
            // unknown peer (id 0) is refused.
            if (id == 0 || client.ClanIdOf(id) != clan) return;
            Write(c, clan);
        }

        // ---- Feuding rules ----

        /// <summary>Whether clans a and b are at war with each other.</summary>
        public static bool AtWar(string a, string b)
        {
            if (a == null || b == null || a == b) return false;
            ClanClient client = ClanClient.Instance;
            SyncConfig rules = client.Rules;
            if (!rules.clanPvpEnabled) return false;
            if (!client.IsClanWarbound(a) || !client.IsClanWarbound(b)) return false;

            SyncClan theirs = client.ClanById(a);
            SyncClan mine = client.ClanById(b);
            if (theirs == null || mine == null) return false;
            // Clans are at peace only when each lists the other as an ally and protectAllies is
            // on; an ally listed by one side alone still means war.
            return !(theirs.allies.Contains(b) && mine.allies.Contains(a) && rules.protectAllies);
        }

        private static string Side(Character c)
        {
            string clan = ClanOf(c);
            if (clan == null) return null;
            Player player = c as Player;
            // A clan player who is not a combatant takes no side, so AtWar gets null and no fight
            // is allowed.
            return player != null && !ClanClient.Instance.IsCombatant(Compat.GetPlayerId(player)) ? null : clan;
        }

        /// <summary>Whether c stands where no fight may happen.</summary>
        private static bool Sheltered(Character c)
        {
            return Sanctuary.Covers(c) || RaidShield.Covers(c) || MoshpitBattles.Shielded(c)
                || ClanBattleField.OnField(c);
        }

        /// <summary>Whether `a` and `b` may fight right now, whatever they are and whose they are.</summary>
        public static bool MayFight(Character a, Character b)
        {
            if (!Fights || a == null || b == null || a == b) return false;
            if (!AtWar(Side(a), Side(b))) return false;
            return !Sheltered(a) && !Sheltered(b);
        }

        /// <summary>
        /// The verdict for one ordered pair, or null when the rule expresses no opinion and the
        /// default must stand.
        /// </summary>
        public static bool? Enemy(Character a, Character b)
        {
            if (!Fights || a == null || b == null || a == b) return null;

            bool aClan = IsClanCreature(a), bClan = IsClanCreature(b);

            if (!aClan && !bClan) return null;
            // The rule speaks only for pairs made of clan creatures and players; when either side
            // is some other character, the default stands.
            if (!aClan && !(a is Player) || !bClan && !(b is Player))
                return null;

            // A clan creature outside the capped census never takes a side, so followers past the
            // cap act as if the rule were not there.
            if (aClan && !Fighting(a)) return null;

            if (!MayFight(a, b)) return null;

            // A clan creature is counted as an enemy only when it is open to the attacker's clan,
            // so other clans' players cannot start a fight with an idle tame.
            if (bClan && !OpenTo(b, ClanOf(a))) return null;
            return true;
        }

        public static bool Shelters(Character victim, Character attacker, HitData hit)
        {
            if (!Owned || victim == null || attacker == null || victim == attacker || victim is Player) return false;
            string mine = IsClanCreature(victim) ? WrittenClan(victim) : null;
            if (mine == null) return false;

            string theirs = ClanOf(attacker);
            // An attacker with no clan is held off only when it is a player, a tame or a structure
            // summon; wild creatures may still hit a clan creature.
            if (theirs == null) return attacker is Player || attacker.IsTamed() || StructureSummons.Spawned(attacker);
            // Within one clan, creatures never hurt each other, while a player of the same clan is
            // let through only with the ButcherHit type.
            if (theirs == mine) return !(attacker is Player) || hit == null || hit.m_hitType != ButcherHit;

            // A clan creature can be hurt by another clan only when war rules allow it and it is
            // ridden or has engaged that clan within the grace window (see OpenTo).
            return !MayFight(victim, attacker) || !OpenTo(victim, theirs);
        }

        private const double EngagedGraceSeconds = 5.0;
        private static float _nextEngaged;

        /// <summary>
        /// Server net seconds, the same clock EngagedAt is written in. Zero away from a
        /// server connection.
        /// </summary>
        private static double NetNow
        {
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; }
        }

        /// <summary>
        /// Whether c may be attacked by the given clan: it is ridden, or it has engaged that
        /// clan within the grace window.
        /// </summary>
        public static bool OpenTo(Character c, string clan)
        {
            if (c == null || clan == null) return false;
            if (c.HaveRider()) return true;
            ZNetView view = Compat.GetNView(c);
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            if (zdo.GetString(EngagedKey, "") != clan) return false;
            // EngagedAt holds milliseconds, so it is divided by 1000 before it is compared with
            // NetNow in seconds. For example, stamped at 100000 and read at 104.5 seconds, it is
            // open at 4.5 ≤ 5.
            return NetNow - zdo.GetLong(EngagedAtKey, 0) / 1000.0 <= EngagedGraceSeconds;
        }

        // ---- Engagement, written by the owner of the creature's ZDO and read by everyone ----

        internal static readonly int EngagedKey = "cw_tame_engaged".GetStableHashCode();
        internal static readonly int EngagedAtKey = "cw_tame_engaged_at".GetStableHashCode();
        internal static readonly int BornKey = "cw_tame_born".GetStableHashCode();
        private static void WriteEngagements()
        {
            // Same backwards-clock guard as the census: a throttle time more than a second ahead
            // is treated as expired, so engagement writing cannot stall.
            if (Time.time < _nextEngaged && Time.time >= _nextEngaged - 1f) return;
            _nextEngaged = Time.time + 1f;
            if (!Fights) return;

            // Stored as whole milliseconds in a long, so that every reader can compare it against
            // its own NetNow.
            long now = (long)(NetNow * 1000);
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead()) continue;

                ZNetView view = Compat.GetNView(c);
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                // Only the owner of the creature's ZDO stamps its engagement, so one client writes
                // for each creature.
                if (!IsClanCreature(c)) continue;

                // The AI's current target, stamped with its clan and the time.
                BaseAI ai = c.GetBaseAI();
                Character target = ai != null ? ai.GetTargetCreature() : null;
                if (target == null || target.IsDead() || !MayFight(c, target)) continue;

                string theirs = ClanOf(target);
                if (theirs == null) continue;

                ZDO zdo = view.GetZDO();
                zdo.Set(EngagedKey, theirs);
                zdo.Set(EngagedAtKey, now);
            }
        }

        /// <summary>Whether a hit on a clan creature comes from another clan and is not sheltered.</summary>
        public static bool WarHit(Character victim, HitData hit)
        {
            if (!Fights || victim == null || hit == null) return false;
            if (victim is Player) return false;
            if (!IsClanCreature(victim)) return false;
            Character attacker = hit.GetAttacker();
            if (attacker == null) return false;
            string theirs = ClanOf(attacker);
            return theirs != null && theirs != WrittenClan(victim) && !Shelters(victim, attacker, hit);
        }

        /// <summary>Whether a clan creature is among those standing up to fight (see Census).</summary>
        public static bool Fighting(Character c)
        {
            Census();
            return c != null && _fighting.Contains(c);
        }

        private static readonly HashSet<Character> _fighting = new HashSet<Character>();
        private static readonly Dictionary<Player, List<Character>> _followers = new Dictionary<Player, List<Character>>();
        private static readonly Dictionary<object, List<Character>> _guards = new Dictionary<object, List<Character>>();
        private static float _censusAt = -100f;
        private static object _censusRules;

        /// <summary>The census is refreshed at most once a second, or when the rules change.</summary>
        private const float CensusSeconds = 1f;

        /// <summary>Written-clan readings kept this long; see WrittenClan and Forget.</summary>
        private const float CacheSeconds = 1f;

        /// <summary>A reading holds a Character, so the cache has to be told when to let one go.</summary>
        private const int MostCached = 1024;

        private static void Census()
        {
            ClanClient client = ClanClient.Instance;
            SyncConfig rules = client.Rules;
            float now = Time.time;
            // The census is reused only while the clock has not gone back past _censusAt and the
            // rules object is the same instance; any new rules object forces a rebuild even inside
            // the second.
            if (now < _censusAt + CensusSeconds && now >= _censusAt && _censusRules == (object)rules) return;
            _censusAt = now;
            _censusRules = rules;

            _fighting.Clear();
            _followers.Clear();
            _guards.Clear();
            if (!Fights) return;

            List<Player> players = Player.GetAllPlayers();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c is Player || c.IsDead()) continue;
                string clan = IsClanCreature(c) ? WrittenClan(c) : null;
                if (clan == null) continue;

                // Structure summons always fight.
                if (StructureSummons.Spawned(c)) { _fighting.Add(c); continue; }

                Player leader = LeaderOf(c, clan, players);
                if (leader != null)
                {
                    List<Character> led;
                    if (!_followers.TryGetValue(leader, out led)) _followers[leader] = led = new List<Character>();
                    led.Add(c);
                    continue;
                }

                // Otherwise it guards its own clan's claim or outpost, while a member is online.
                if (!AnyMemberOnline(clan)) continue;

                Vector3 at = c.transform.position;
                object keyed = null;
                SyncClaim claim = client.ClaimAt(at, 0f);
                // An own-clan claim takes precedence over an outpost at the same point, so each
                // guard is counted against one cap only.
                if (claim != null && claim.clanId == clan)
                {
                    keyed = claim;
                }
                else
                {
                    SyncOutpost outpost = client.OutpostAt(at, 0f);
                    if (outpost != null && outpost.clanId == clan) keyed = outpost;
                }
                if (keyed == null) continue;
                List<Character> guarding;
                if (!_guards.TryGetValue(keyed, out guarding)) _guards[keyed] = guarding = new List<Character>();
                guarding.Add(c);
            }

            // The order among them only has to stay deterministic and alike on every client.
            int following = Mathf.Max(0, rules.tameFollowersPerPlayer);
            foreach (List<Character> loyal in _followers.Values)
            {
                // Sorting makes every client pick the same followers up to the cap.
                loyal.Sort(RiddenThenStronger);
                for (int n = 0; n < loyal.Count && n < following; n++) _fighting.Add(loyal[n]);
            }
            foreach (KeyValuePair<object, List<Character>> guarding in _guards)
            {
                // Claims use the per-base cap and outposts the per-camp cap; a negative rule
                // counts as zero.
                int stood = Mathf.Max(0, guarding.Key is SyncClaim ? rules.tameGuardsPerBase : rules.tameGuardsPerCamp);
                guarding.Value.Sort(Stronger);
                for (int n = 0; n < guarding.Value.Count && n < stood; n++) _fighting.Add(guarding.Value[n]);
            }
        }

        // Which clan member a creature is following: its rider (by user id) or the player it
        // follows (by name), both read from the creature's own ZDO, and only one of its clan.
        private static Player LeaderOf(Character c, string clan, List<Player> players)
        {
            ZNetView view = Compat.GetNView(c);
            if (view == null || !view.IsValid()) return null;
            ZDO zdo = view.GetZDO();

            if (c.HaveRider())
            {
                long user = zdo.GetLong(ZDOVars.s_user, 0L);
                foreach (Player p in players)
                    if (p != null && user != 0L && p.GetZDOID().UserID == user && ClanOf(p) == clan) return p;
            }

            string name = zdo.GetString(ZDOVars.s_follow, "");
            if (name.Length == 0) return null;
            foreach (Player p in players)
                if (p != null && p.GetPlayerName() == name && ClanOf(p) == clan) return p;
            return null;
        }

        private static bool AnyMemberOnline(string clanId)
        {
            SyncClan clan = ClanClient.Instance.ClanById(clanId);
            if (clan == null) return false;
            foreach (SyncMember member in clan.members) if (member.online) return true;
            return false;
        }

        // Ridden creatures first, then the strongest of them.
        private static int RiddenThenStronger(Character x, Character y)
        {
            // Arguments are reversed so that ridden creatures (true) come first.
            int ridden = y.HaveRider().CompareTo(x.HaveRider());
            return ridden != 0 ? ridden : Stronger(x, y);
        }

        private static int Stronger(Character x, Character y)
        {
            int health = y.GetMaxHealth().CompareTo(x.GetMaxHealth());
            if (health != 0) return health;
            int level = y.GetLevel().CompareTo(x.GetLevel());
            if (level != 0) return level;
            ZDOID xid = x.GetZDOID(), yid = y.GetZDOID();
            int user = xid.UserID.CompareTo(yid.UserID);
            // The ZDOID is the final tie-break, so the order is total and the same on every
            // client.
            return user != 0 ? user : xid.ID.CompareTo(yid.ID);
        }

        // ---- Possession and ownership signs ----

        /// <summary>Whether c is free for the local player to use: unclaimed or of the player's own clan.</summary>
        public static bool Mine(Character c)
        {
            // Without the clan table, or with tames off, everything counts as usable so nothing is
            // refused too early.
            if (!Owned || c == null || !ClanClient.Instance.HasClanTable) return true;
            string clan = WrittenClan(c);
            return clan == null || clan == MyClan();
        }

        private static float _nextNotice;

        public static void Explain(Character c)
        {
            if (Time.time < _nextNotice) return;
            // The notice is shown at most once every three seconds.
            _nextNotice = Time.time + 3f;
            Compat.ShowCenterMessage("This belongs to [" + TagOf(c) + "]. It is not yours to use.");
        }

        public static string Hover(string name, Character c)
        {
            return name + "\n<color=#FF6060>Belongs to [" + TagOf(c) + "]</color>";
        }

        private static string TagOf(Character c)
        {
            SyncClan clan = ClanClient.Instance.ClanById(WrittenClan(c));
            return clan == null ? "?" : clan.tag;
        }

        /// <summary>
        /// "[TAG] " for the nameplate, coloured by the clan's relation to the local player's,
        /// and cached alongside the clan reading until the rules change.
        /// </summary>
        public static string Tag(Character c)
        {
            string clan = WrittenClan(c);
            object gen = ClanClient.Instance.Rules;
            Seen seen;
            // A cached tag is reused only while the rules object is the same instance, since its
            // colour depends on clan relations.
            if (_clans.TryGetValue(c, out seen) && seen.Tag != null && seen.TagFor == gen) return seen.Tag;
            string tag = WriteTag(clan);
            // The tag is kept only when WrittenClan has just left an entry; it is not stored on
            // its own.
            if (_clans.TryGetValue(c, out seen))
            {
                seen.Tag = tag;
                seen.TagFor = gen;
                _clans[c] = seen;
            }
            return tag;
        }

        private static string WriteTag(string clanId)
        {
            SyncClan clan = ClanClient.Instance.ClanById(clanId);
            if (clan == null) return "";
            string mine = MyClan();
            string color = mine == null ? "#C0C0C0" : mine == clanId ? "#7CFC00"
                : ClanClient.Instance.ClanById(mine) != null && ClanClient.Instance.ClanById(mine).allies.Contains(clanId) && clan.allies.Contains(mine) ? "#7FD8FF"
                : "#FF6060";
            return "<color=" + color + ">[" + clan.tag + "]</color> ";
        }
    }
}
