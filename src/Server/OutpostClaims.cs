using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Moshpits;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>
    /// The other maintenance pass, for Clan Outposts: what the Valheim world still holds
    /// versus what the mod's ledger believes. A Flag whose record has gone is claiming
    /// ground that is its own again; a Flag raised where the rules would never allow one
    /// is refused; and a Flag that was missing during maintenance is found back by place.
    /// </summary>
    public static class OutpostClaims
    {
        private static readonly HashSet<ZDOID> Refused = new HashSet<ZDOID>();
        /// <summary>
        /// Flags standing on ground kept for now while a clan battle is in progress over
        /// the new footprint. Like Refused, discarded at world close.
        /// </summary>
        private static readonly HashSet<ZDOID> Waiting = new HashSet<ZDOID>();

        /// <summary>Discards the remembered flags. Called at world close.</summary>
        public static void Forget()
        {
            Refused.Clear();
            Waiting.Clear();
        }

        /// <summary>
        /// The live object an Outpost record stands for: the remembered ZDO when it still
        /// holds this identity, otherwise the Flag that now stands in its place.
        /// </summary>
        public static ZDO ZdoOf(Outpost post)
        {
            if (!ClanOutpostFlag.IsAvailable || post == null || ZDOMan.instance == null) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(post.flagUser, post.flagId));
            if (zdo == null) return null;
            long tag = StableIds.Read(zdo);
            if (post.uid != 0 && tag == post.uid) return zdo;
            // An untagged flag close to a record that never got its tag - found back by place.
            if (tag == 0 && zdo.GetPrefab() == ClanOutpostFlag.Hash
                && StableIds.Near(zdo, post.x, post.z, 1f))
                return zdo;
            return null;
        }

        /// <summary>
        /// Brings the record into line with the world. Server only. Returns true when
        /// anything changed. <paramref name="notify"/>, when given, reaches the raiser's clan.
        /// </summary>
        public static bool Scan(ClanDatabase db, Action<Clan, string> notify = null)
        {
            if (!ClanOutpostFlag.IsAvailable || ZDOMan.instance == null) return false;
            bool changed = false;
            var moved = new List<KeyValuePair<Outpost, ZDOID>>();
            // Found once, here, and handed to everything below: the index scans the whole
            // manager.
            var flags = StableIds.AllWithPrefab("ClanOutpostFlag");
            // Only a flag still standing spares its Outpost.
            var standing = new HashSet<long>(
                flags.Select(StableIds.Read).Where(t => t != 0));
            // A record survives if its tag is among the standing flags, if its remembered ZDO
            // still answers to it, or if an untagged flag (any flag, for a record without a tag)
            // stands within 1 m of it. Only a record failing all three is dropped, so an untagged
            // flag awaiting its tag is not mistaken for a lost one.
            int released = db.Store.outposts.RemoveAll(o => (o.uid == 0 || !standing.Contains(o.uid))
                && ZdoOf(o) == null && !flags.Any(z => (StableIds.Read(z) == 0 || o.uid == 0) && StableIds.Near(z, o.x, o.z, 1f)));
            if (released > 0)
            {
                Log.Info(released + " Clan Outpost(s) released: their Flag no longer stands.");
                changed = true;
            }
            foreach (var zdo in flags)
            {
                ZDOID id = zdo.m_uid;
                Vector3 pos = zdo.GetPosition();
                long tag = StableIds.Read(zdo);
                // Tag first, place second: a tagged flag is matched by its tag, or else only to a
                // record without a tag; an untagged one may be matched by lying within 1 m
                // (squared distance under 1) of a record.
                var matchedTag = tag != 0 ? db.Store.outposts.FirstOrDefault(o => o.uid == tag) : null;
                var matched = matchedTag
                    ?? db.Store.outposts.FirstOrDefault(o => (tag == 0 || o.uid == 0)
                        && (o.x - pos.x) * (o.x - pos.x) + (o.z - pos.z) * (o.z - pos.z) < 1f);
                if (matched != null)
                {
                    // Found again (after a world close or a marker rebuild): re-file it by
                    // identity so a later scan finds it at once. It keeps its raised-at and
                    // its name, which is the whole point of the identity.
                    if (matched.flagUser != id.UserID || matched.flagId != id.ID)
                        moved.Add(new KeyValuePair<Outpost, ZDOID>(matched, id));
                    // A record without a tag takes the flag's tag when it has one, so both sides
                    // end up sharing a single identity; otherwise a fresh one is minted and
                    // written onto the flag just below.
                    if (matched.uid == 0) { matched.uid = tag != 0 ? tag : StableIds.New(); changed = true; }
                    if (tag != matched.uid) StableIds.Write(zdo, matched.uid);
                    // 0.25 is 0.5 m squared: small drift is ignored and the record is rewritten
                    // only when the flag has moved more than half a metre.
                    if ((new Vector3(matched.x, matched.y, matched.z) - pos).sqrMagnitude > 0.25f)
                    {
                        matched.x = pos.x; matched.y = pos.y; matched.z = pos.z;
                        changed = true;
                    }
                    continue;
                }
                // Only a flag whose creator belongs to a clan is considered; a flag from a
                // clanless player is left standing and claims nothing, without any message.
                Clan owner = db.ByPlayer(zdo.GetLong(ZDOVars.s_creator, 0L));
                if (owner == null) continue;
                string refusal;
                // Spacing is checked before the battle wait and the allowance, so a misplaced flag
                // is torn down even while a battle runs or the clan is over its allowance.
                if (!SpacingOk(db, owner.id, pos.x, pos.z, out refusal))
                {
                    Log.Info(LocalizationRuntime.Diagnostic("diagnostic.outpost.refused", new Dictionary<string, string>
                    {
                        ["tag"] = owner.tag,
                        ["x"] = Mathf.RoundToInt(pos.x).ToString(),
                        ["z"] = Mathf.RoundToInt(pos.z).ToString(),
                        ["reason"] = LocalizationRuntime.Render(refusal)
                    }));
                    // Undone at once; the clan is told why.
                    if (notify != null) notify(owner, "<color=orange>" + refusal + " The Clan Outpost Flag was taken down.</color>");
                    Destroy(zdo);
                    continue;
                }
                if (OutpostClaims.Waits(db, owner.id, pos.x, pos.z, out var waited))
                {
                    // The record lands once the battle ends; the Flag stands on open
                    // ground until then and the raiser is told, once.
                    if (Waiting.Add(id))
                    {
                        Log.Info("[" + owner.tag + "] raised a Clan Outpost Flag on ground kept for now; it claims nothing yet.");
                        if (notify != null) notify(owner, waited);
                    }
                    continue;
                }
                // Once the battle has ended the flag drops out of Waiting; if it later waits
                // again, the clan is told again.
                Waiting.Remove(id);
                int claim = Allowance(db, owner);
                // The allowance is compared with the records already held, so a clan at 2 of 2
                // sees its third flag refused; it stays in Refused until a slot opens.
                if (db.Store.outposts.Count(o => o.clanId == owner.id) >= claim)
                {
                    // The Flag stays standing but claims nothing; the clan is told why once.
                    if (Refused.Add(id))
                    {
                        Log.Info("[" + owner.tag + "] is at its allowance of " + claim + " Clan Outposts; a new Flag claims nothing.");
                        if (notify != null)
                            notify(owner, "<color=orange>Your clan already holds " + LocalizationRuntime.SourceText(claim == 1 ? "ui.format.count.outposts.one" : "ui.format.count.outposts.many", new Dictionary<string, string> { ["number"] = claim.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                                + " - " + Mathf.Max(0, ModConfig.ClanOutpostsPerClanWard.Value)
                                + " for every Clan Ward it keeps. The new Flag claims no land until a camp is given up or another Clan Ward is raised.</color>");
                    }
                    continue;
                }
                else Refused.Remove(id);
                float claimRadius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
                // Pieces already inside the claim radius are counted up front so the new record
                // starts from what is really there; for example, 40 existing pieces against a
                // limit of 30 leaves the camp over its limit from the start.
                int found = OutpostPieces.CountStanding(pos, claimRadius);
                var post = new Outpost
                {
                    flagUser = id.UserID, flagId = id.ID, clanId = owner.id,
                    x = pos.x, y = pos.y, z = pos.z,
                    uid = tag != 0 ? tag : StableIds.New(),
                    name = db.NewOutpostName(owner),
                    raisedAt = ClanDatabase.Now(),
                    // What is already standing there is held from this moment: the count
                    // never begins at zero against what the world already has.
                    pieces = found
                };
                db.Store.outposts.Add(post);
                // The tag goes onto the flag only after the record is added, so the next scan
                // matches it by tag rather than by position.
                if (tag != post.uid) StableIds.Write(zdo, post.uid);
                Log.Info("[" + owner.tag + "] raises a Clan Outpost at " + Mathf.RoundToInt(pos.x) + ", " + Mathf.RoundToInt(pos.z)
                    + "; " + found + " piece(s) already stand there.");
                int limit = ModConfig.OutpostPieceLimit(owner);
                if (limit > 0 && found >= limit && notify != null)
                    notify(owner, "<color=orange>" + post.name + " already has " + found + " pieces standing on it, at or over the limit of " + limit + ". Nothing more can be built there until some of it comes down.</color>");
                changed = true;
            }
            // Flags that came back under a new ZDOID are re-pointed after the loop, so the record
            // list is not changed while it is being matched against.
            if (moved.Count > 0)
            {
                var heldMoving = new HashSet<Outpost>(moved.Select(m => m.Key));
                // An old (user, id) pair still held by some record that is not moving is left out
                // of the remap, so references belonging to that other record are not pulled onto
                // the moved flag.
                var heldElsewhere = new HashSet<ValueTuple<long, uint>>(db.Store.outposts.Where(o => !heldMoving.Contains(o))
                    .Select(o => new ValueTuple<long, uint>(o.flagUser, o.flagId)));
                var map = new Dictionary<ValueTuple<long, uint>, ValueTuple<long, uint>>();
                foreach (var m in moved)
                {
                    var key = new ValueTuple<long, uint>(m.Key.flagUser, m.Key.flagId);
                    // The record itself is always re-pointed, even when its old key is excluded
                    // from the map.
                    if (!heldElsewhere.Contains(key)) map[key] = new ValueTuple<long, uint>(m.Value.UserID, m.Value.ID);
                    m.Key.flagUser = m.Value.UserID;
                    m.Key.flagId = m.Value.ID;
                }
                db.RemapOutpostRefs(map);
                Log.Info(moved.Count + " Clan Outpost Flag(s) matched back to their camps after the world reload.");
                changed = true;
            }
            // A flag forgotten is a flag that stands again later and passes for new; and
            // a record whose flag vanished some other way stands for ground it no longer has.
            var present = new HashSet<ZDOID>(flags.Select(z => z.m_uid));
            // Ids whose flag no longer stands are dropped, otherwise a new flag given a reused id
            // would be silently refused or treated as waiting, with no message.
            Refused.RemoveWhere(id => !present.Contains(id));
            Waiting.RemoveWhere(id => !present.Contains(id));
            // A record whose Flag or owning clan is gone claims nothing.
            if (db.Store.outposts.RemoveAll(o => ZdoOf(o) == null || db.ById(o.clanId) == null) > 0) changed = true;
            if (changed) db.Dirty = true;
            return changed;
        }

        /// <summary>
        /// Destroying the Flag gives the claim back (vanilla) - and, server-side, the
        /// outpost with it, at once rather than at the next scan. False when no claim
        /// stood for this flag.
        /// </summary>
        public static bool Released(ClanDatabase db, ZDO zdo)
        {
            if (!ClanOutpostFlag.IsAvailable || db == null || zdo == null) return false;
            if (zdo.GetPrefab() != ClanOutpostFlag.Hash) return false;
            long tag = StableIds.Read(zdo);
            ZDOID id = zdo.m_uid;
            int n = db.Store.outposts.RemoveAll(o =>
                (tag != 0 && o.uid == tag) || o.SameFlag(id.UserID, id.ID));
            if (n == 0) return false;
            Log.Info(n + " Clan Outpost(s) released: the Flag was destroyed.");
            db.Dirty = true;
            return true;
        }

        /// <summary>
        /// How many Clan Outposts a clan may hold: a configured number for every Clan Ward
        /// it keeps. With a ward registration collision, exactly as many as it holds now.
        /// </summary>
        public static int Allowance(ClanDatabase db, Clan clan)
        {
            if (db == null || clan == null) return 0;
            if (ClanWard.HasRegistrationCollision)
                // No wards to count: the clan keeps what it has and gains no more.
                return db.Store.outposts.Count(o => o.clanId == clan.id);
            int wards = db.Store.claims.Count(c => c.clanId == clan.id);
            // For example, 3 wards with 2 per ward allows 6 outposts; a negative setting is
            // treated as 0, which blocks every new outpost.
            return wards * Mathf.Max(0, ModConfig.ClanOutpostsPerClanWard.Value);
        }

        /// <summary>
        /// Whether a new Flag at this point would be permitted: a floor against the spawn
        /// and other keep-away places, a distance against any ward (own or another
        /// clan's), against other Clan Outposts and against moshpits. Reason carries no
        /// colour; the caller decides whether to paint it.
        /// </summary>
        public static bool SpacingOk(ClanDatabase db, string clanId, float x, float z, out string why)
        {
            why = null;
            if (!ValidMapPoint(x, z)) { why = "A Clan Outpost cannot be placed outside the world."; return false; }
            float min = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromSpawn.Value);
            // The spawn floor comes before any ledger check, so that refusal wins even where a
            // ward is also too close.
            if (KeepAwayPlaces.TooClose(x, z, min)) { why = ClanOutpostFlag.SpawnRefusal(min); return false; }
            float ownMin = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromFriendlyWard.Value);
            float enemyMin = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromEnemyWard.Value);
            float claim = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
            // With a ward registration collision the ward ledger is not measured against.
            if (!ClanWard.HasRegistrationCollision)
            {
                foreach (var w in db.Store.claims)
                {
                    bool own = w.clanId == clanId;
                    float min2 = own ? ownMin : enemyMin;
                    float dx = w.x - x, dz = w.z - z;
                    // Squared distances are compared so no square root is needed; the minimum is
                    // strict, so a flag exactly at the limit passes.
                    if (dx * dx + dz * dz < min2 * min2)
                    {
                        why = own ? "A Clan Outpost must be at least " + Mathf.RoundToInt(ownMin) + " m from your clan's own Clan Wards."
                                  : "A Clan Outpost must be at least " + Mathf.RoundToInt(enemyMin) + " m from another clan's Clan Ward.";
                        return false;
                    }
                }
            }
            // Two claim radii apart means two neighbouring camps' claim circles can touch but
            // never overlap.
            float chain = claim * 2f;
            foreach (var o in db.Store.outposts)
            {
                float dx = o.x - x, dz = o.z - z;
                if (dx * dx + dz * dz < chain * chain)
                {
                    why = "Another Clan Outpost is too close. Camps must be at least " + Mathf.RoundToInt(chain) + " m apart.";
                    return false;
                }
            }
            // Moshpits: the Flag's own claim plus the moshpit's shield reach.
            if (MoshpitPrefabs.IsAvailable)
            {
                // A moshpit's shield reach plus this flag's own claim keeps the flag's ground
                // entirely outside the shield.
                float moshSafe = claim + ClanServer.PitShieldReach;
                foreach (var mp in db.Store.moshpits)
                {
                    float dx = mp.x - x, dz = mp.z - z;
                    if (dx * dx + dz * dz < moshSafe * moshSafe)
                    {
                        why = "A Clan Outpost must be at least " + Mathf.RoundToInt(moshSafe)
                            + " m from a moshpit, so its ground stays clear of the moshpit's shield.";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Valid placement is not immediate territory - a clan battle already in progress
        /// over this footprint gets to finish first; the record lands once the fight stops.
        /// </summary>
        public static bool Waits(ClanDatabase db, string clanId, float x, float z, out string why)
        {
            why = null;
            if (WardClaims.OverBattle(db, x, z, Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value)))
            { why = "<color=orange>A clan battle is being fought on the new Clan Outpost Flag's ground. It claims no ground until the battle is over.</color>"; return true; }
            return false;
        }

        private static bool ValidMapPoint(float x, float z)
            => !float.IsNaN(x) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(z)
               && Mathf.Abs(x) <= 11000f && Mathf.Abs(z) <= 11000f;

        public static Outpost OutpostAt(ClanDatabase db, Vector3 point, float radius)
        {
            // With a flag registration collision, or without a ledger, there is no outpost to find.
            if (ClanOutpostFlag.HasRegistrationCollision || db == null) return null;
            Outpost best = null;
            // Distances are squared and the test is <=, so a record exactly on the radius counts,
            // and the nearest of several wins.
            float bestDist = radius * radius;
            foreach (var o in db.Store.outposts)
            {
                float dx = o.x - point.x, dz = o.z - point.z;
                float d = dx * dx + dz * dz;
                if (d <= bestDist) { bestDist = d; best = o; }
            }
            return best;
        }

        /// <summary>
        /// Hands the outpost to another clan. The Flag's creator is handed over too, to
        /// the given member, when one is given.
        /// </summary>
        public static void Transfer(Outpost post, Clan to, ClanMember newCreator)
        {
            if (!ClanOutpostFlag.IsAvailable || post == null || to == null) return;
            post.clanId = to.id;
            ZDO zdo = ZdoOf(post);
            if (zdo == null) return;
            try
            {
                // The server takes ownership so that its writes to the ZDO are accepted; setting
                // the owner back to 0 afterwards leaves it free for the next client to claim.
                zdo.SetOwner(ZDOMan.GetSessionID());
                if (newCreator != null)
                {
                    zdo.Set(ZDOVars.s_creator, newCreator.playerId);
                    zdo.Set(ZDOVars.s_creatorName, newCreator.name ?? "");
                }
                // This runs only when nothing above has thrown; after a failure the change of clan
                // still stands in the record.
                zdo.SetOwner(0);
            }
            catch (Exception ex) { Log.Warn("Could not hand over a Clan Outpost: " + ex.Message); }
        }

        /// <summary>The Clan Outpost Flags a clan owns - and any built by one of its
        /// members (or by <paramref name="alsoPlayer"/>, when not 0) that no other clan's
        /// record holds. Server only. Returns how many went.</summary>
        public static int DestroyAllOf(ClanDatabase db, Clan clan, long alsoPlayer = 0)
        {
            if (!ClanOutpostFlag.IsAvailable) return 0;
            var destroyed = new HashSet<ZDOID>();
            // Own outposts.
            foreach (var post in db.Store.outposts.Where(o => o.clanId == clan.id).ToList())
            {
                ZDO zdo = ZdoOf(post);
                // Add returns false for an id already destroyed, so two records pointing at the
                // same flag tear it down only once.
                if (zdo == null || !destroyed.Add(zdo.m_uid)) continue;
                Destroy(zdo);
            }
            // And the orphans no longer in the ledger: a Flag whose record was lost still
            // names one of the clan's members as its creator.
            var memberIds = new HashSet<long>(clan.members.Select(m => m.playerId)); if (alsoPlayer != 0) memberIds.Add(alsoPlayer);
            // Flags that another clan's record resolves to are spared, even if one of this clan's
            // members built them.
            var elsewhere = new HashSet<ZDOID>(db.Store.outposts.Where(o => o.clanId != clan.id)
                .Select(ZdoOf).Where(z => z != null).Select(z => z.m_uid));
            foreach (var zdo in StableIds.AllWithPrefab("ClanOutpostFlag"))
            {
                if (destroyed.Contains(zdo.m_uid) || elsewhere.Contains(zdo.m_uid)) continue;
                if (memberIds.Contains(zdo.GetLong(ZDOVars.s_creator, 0L)))
                { destroyed.Add(zdo.m_uid); Destroy(zdo); }
            }
            return destroyed.Count;
        }

        /// <summary>
        /// Whether any Clan Outpost Flag of this clan stands: one of its own records, or
        /// a Flag built by one of the given members that no other clan's record holds.
        /// True when the feature is unavailable or nothing is given.
        /// </summary>
        public static bool AnyOf(ClanDatabase db, Clan clan, System.Collections.Generic.IEnumerable<long> memberIds)
        {
            // Answering true when nothing can be checked means a caller never concludes that a
            // clan has no flag when the feature or its inputs are missing.
            if (!ClanOutpostFlag.IsAvailable || db == null || clan == null) return true;
            if (db.Store.outposts.Where(o => o.clanId == clan.id).Select(ZdoOf).Any(z => z != null)) return true;
            // Orphans only: a Flag filed under another clan is not this clan's.
            var builders = new HashSet<long>((memberIds ?? Enumerable.Empty<long>()).Where(id => id != 0));
            var heldByOthers = new HashSet<ZDOID>(db.Store.outposts.Where(o => o.clanId != clan.id)
                .Select(ZdoOf).Where(z => z != null).Select(z => z.m_uid));
            return StableIds.AllWithPrefab("ClanOutpostFlag").Any(zdo => zdo != null
                && !heldByOthers.Contains(zdo.m_uid)
                && builders.Contains(zdo.GetLong(ZDOVars.s_creator, 0L)));
        }

        private static void Destroy(ZDO zdo)
        {
            // The counter stays raised for the whole teardown, including a failed one, so
            // WardClaims can tell this takedown apart from one done by a player.
            WardClaims.ServerTakedown++;
            try { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
            catch (Exception ex) { Log.Warn("Could not take down a misplaced Clan Outpost Flag: " + ex.Message); }
            finally { WardClaims.ServerTakedown--; }
        }
    }
}
