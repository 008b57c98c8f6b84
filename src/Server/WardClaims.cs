using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>
    /// Keeps the Clan Ward claims in the database in step with the Clan Wards that stand in the world:
    /// claims are matched to their Wards, new Wards are claimed or refused, and claims whose Ward is
    /// gone are released.
    /// </summary>
    public static class WardClaims
    {
        /// <summary>Nonzero while this class takes a Ward down itself, so the Destroyed hook knows our own cleanup from a real one.</summary>
        internal static int ServerTakedown;

        /// <summary>Everything a new session must re-decide from scratch.</summary>
        public static void Forget()
        {
            Refused.Clear();
            Waiting.Clear();
        }

        public static ZDO ZdoOf(WardClaim claim)
        {
            if (!ClanWard.IsAvailable || claim == null || ZDOMan.instance == null) return null;

            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(claim.wardUser, claim.wardId));
            if (zdo == null) return null;

            long known = StableIds.Read(zdo);

            // A Ward that knows it is this one, and still is.
            if (claim.uid != 0 && known == claim.uid) return zdo;

            // One planted before it carried an identity: accepted when it is a Clan Ward standing
            // where the claim says it stands.
            if (known == 0 && zdo.GetPrefab() == ClanWard.Hash && StableIds.Near(zdo, claim.x, claim.z, 1f))
                return zdo;

            return null;
        }

        /// <summary>
        /// Runs on the server: every Clan Ward in the world is matched to its claim, any claim whose
        /// Ward is gone is released, and Wards without a claim are claimed, refused or left waiting.
        /// Returns whether the claims changed.
        /// </summary>
        public static bool Scan(ClanDatabase db, Action<Clan, string> notify = null)
        {
            if (!ClanWard.IsAvailable || ZDOMan.instance == null) return false;

            var changed = false;
            var matched = new List<KeyValuePair<WardClaim, ZDOID>>();
            var wards = StableIds.AllWithPrefab("ClanWard");

            // A Ward's ZDOID is not stable: the game may renumber it on a later reload. So a claim is
            // matched back by its Ward's STABLE tag, which never changes.
            var standing = new HashSet<long>(wards.Select(StableIds.Read).Where(t => t != 0));
            // A claim is dropped only when three lookups all fail: its stable tag is not on any
            // standing Ward, its ZDOID no longer resolves, and no untagged Ward stands within 1 m
            // of its recorded spot (any Ward, for a claim without a uid). Any one of these keeps the
            // claim, so a reload that renumbers ZDOIDs does not release land.
            int orphaned = db.Store.claims.RemoveAll(c => (c.uid == 0 || !standing.Contains(c.uid))
                && ZdoOf(c) == null
                && !wards.Any(z => (StableIds.Read(z) == 0 || c.uid == 0) && StableIds.Near(z, c.x, c.z, 1f)));
            if (orphaned > 0)
            {
                Log.Info(orphaned + " Ward claim(s) released: their Ward no longer stands.");
                changed = true;
            }

            foreach (var zdo in wards)
            {
                var id = zdo.m_uid;
                var pos = zdo.GetPosition();
                long tag = StableIds.Read(zdo);

                var existing = tag != 0 ? db.Store.claims.FirstOrDefault(c => c.uid == tag) : null;
                // A Ward with no tag, or a tagged Ward with no claim of its tag, is matched to a
                // claim within 1 m (the squared distance is under 1), the same tolerance ZdoOf
                // uses; a tagged Ward only to a claim without a uid.
                if (existing == null)
                    existing = db.Store.claims.FirstOrDefault(c => (tag == 0 || c.uid == 0)
                        && (c.x - pos.x) * (c.x - pos.x) + (c.z - pos.z) * (c.z - pos.z) < 1f);

                if (existing != null)
                {
                    if (existing.wardUser != id.UserID || existing.wardId != id.ID)
                        matched.Add(new KeyValuePair<WardClaim, ZDOID>(existing, id));
                    bool wasLegacy = existing.uid == 0;
                    // A claim from before a Ward carried an identity adopts the standing Ward's own
                    // tag; one stamped by a previous build already agrees with it.
                    if (wasLegacy) { existing.uid = tag != 0 ? tag : StableIds.New(); changed = true; }
                    // This also covers a Ward whose tag differs from the claim's, for example one
                    // matched by position. The claim's uid wins.
                    if (tag != existing.uid)
                        StableIds.Write(zdo, existing.uid);
                    // A drift of more than 0.5 m (a squared distance of 0.25) updates the stored
                    // spot. A smaller wobble leaves the claim unchanged and does not mark the
                    // database dirty.
                    if ((new Vector3(existing.x, existing.y, existing.z) - pos).sqrMagnitude > 0.25f)
                    {
                        existing.x = pos.x;
                        existing.y = pos.y;
                        existing.z = pos.z;
                        changed = true;
                    }
                    continue;
                }

                long creator = zdo.GetLong(ZDOVars.s_creator);
                var clan = db.ByPlayer(creator);
                // A Ward whose raiser belongs to no clan is left standing and is never claimed.
                if (clan == null) continue;

                string refuse;
                if (!SpacingOk(db, clan.id, pos.x, pos.z, out refuse))
                {
                    // A Ward raised too close to the spawn point, another Clan Ward, a Clan Outpost or
                    // a moshpit is taken down rather than claiming land. The clan is told.
                    Log.Info(I18n.LocalizationRuntime.Diagnostic(
                        "diagnostic.ward.refused",
                        new Dictionary<string, string>
                        {
                            ["tag"] = clan.tag,
                            ["x"] = Mathf.RoundToInt(pos.x).ToString(),
                            ["z"] = Mathf.RoundToInt(pos.z).ToString(),
                            ["reason"] = LocalizationRuntime.Render(refuse)
                        }));
                    if (notify != null)
                        notify(clan, "<color=orange>" + refuse + " The Clan Ward was taken down.</color>");
                    // A refused Ward is destroyed. Spacing is checked before battle and limit, so
                    // a misplaced Ward never waits or counts toward the limit.
                    Destroy(zdo);

                    ClanServer.Instance?.QueueOpenLandOffer(creator, pos);
                    continue;
                }

                string hold;
                // A waiting Ward keeps its place in Waiting. Each later Scan checks again, and the
                // one that finds the spot clear goes on to claim it.
                if (Waits(db, clan.id, pos.x, pos.z, out hold))
                {
                    // Its land is under battle: a Ward raised there claims NOTHING until that goes away.
                    // Let it stand, and say so once. It is claimed by the first pass that finds it clear.
                    if (Waiting.Add(id))
                    {
                        Log.Info("[" + clan.tag + "] raised a Clan Ward on ground kept for now; it claims nothing yet.");
                        if (notify != null) notify(clan, hold);
                    }
                    continue;
                }
                // Once the spot is clear, the Ward leaves Waiting. If it is later put under battle
                // again, the clan is told again.
                Waiting.Remove(id);

                // A clan may hold only as many Clan Wards as its limit allows; any ward raised past
                // that limit claims no land. The clan is told why, once.
                int limit = db.WardLimit(clan);
                // A limit of 0 or less means no cap.
                if (limit > 0
                    && db.Store.claims.Count(x => x.clanId == clan.id) >= limit)
                {
                    // Refused and Waiting only keep one message per Ward across passes. They are
                    // pruned to standing Wards at the end of Scan, and cleared by Forget.
                    if (Refused.Add(id))
                    {
                        Log.Info("[" + clan.tag + "] is at its limit of " + limit + " Clan Wards; a new one claims nothing.");
                        if (notify != null)
                            notify(clan, ModConfig.IsPeaceful(clan)
                                ? "<color=orange>Your clan has reached a Peaceful clan's Clan Ward limit (" + limit
                                    + "). The new one claims no land while your clan holds that many Wards, or until it enters the war.</color>"
                                : "<color=orange>Your clan already has "
                                    + LocalizationRuntime.SourceText(
                                        limit == 1 ? "ui.format.count.wards.one" : "ui.format.count.wards.many",
                                        new Dictionary<string, string>
                                        {
                                            ["number"] = limit.ToString(CultureInfo.InvariantCulture)
                                        })
                                    + ". The new one claims no land until another is taken down or your clan captures a Ward.</color>");
                    }
                    continue;
                }
                Refused.Remove(id);

                var claim = new WardClaim
                {
                    wardUser = id.UserID,
                    wardId = id.ID,
                    clanId = clan.id,
                    x = pos.x,
                    y = pos.y,
                    z = pos.z,
                    // A Ward without a tag of its own gets a new one.
                    uid = tag != 0 ? tag : StableIds.New(),
                    name = db.NewWardName(clan)
                };
                db.Store.claims.Add(claim);
                // A Ward that already carried a tag keeps it, and nothing is written to it.
                if (tag != claim.uid) StableIds.Write(zdo, claim.uid);

                // Stamp the ward too, so its permission block lists the clan's members.
                WritePermitted(zdo, clan, null, true);
                Log.Info("[" + clan.tag + "] claims the land around a Ward at "
                    + Mathf.RoundToInt(pos.x) + ", " + Mathf.RoundToInt(pos.z) + ".");
                changed = true;
            }

            if (matched.Count > 0)
            {
                // A Ward's old reference is remapped to its new ZDOID only when no claim that stayed
                // put still names that old reference.
                var moving = new HashSet<WardClaim>(matched.Select(m => m.Key));
                // Old references still held by claims that are not moving are left out of the map.
                // Otherwise a Ward that took over a ZDOID another claim still uses would pull that
                // other claim's references along with it.
                var blocked = new HashSet<(long u, uint i)>(
                    db.Store.claims.Where(c => !moving.Contains(c)).Select(c => (c.wardUser, c.wardId)));
                var map = new Dictionary<(long u, uint i), (long u, uint i)>();
                foreach (var m in matched)
                {
                    var from = (m.Key.wardUser, m.Key.wardId);
                    if (!blocked.Contains(from)) map[from] = (m.Value.UserID, m.Value.ID);
                    // The claim itself always takes the new ZDOID, even when its old reference is
                    // blocked from the map, so ZdoOf finds the Ward on the next lookup.
                    m.Key.wardUser = m.Value.UserID;
                    m.Key.wardId = m.Value.ID;
                }
                db.RemapWardRefs(map);
                Log.Info(matched.Count + " Clan Ward(s) matched back to their claims after the world reload.");
                changed = true;
            }

            var present = new HashSet<ZDOID>(wards.Select(z => z.m_uid));
            // Entries for Wards that are gone are dropped so the sets do not grow without limit. A
            // ZDOID reused later gets its message again.
            Refused.RemoveWhere(id => !present.Contains(id));
            Waiting.RemoveWhere(id => !present.Contains(id));

            // This runs after the remap, so claims already point at current ZDOIDs. What is
            // dropped here is a claim whose Ward still does not resolve, or whose clan no longer
            // exists.
            if (db.Store.claims.RemoveAll(c => ZdoOf(c) == null || db.ById(c.clanId) == null) > 0)
                changed = true;

            // A Ward keeps whatever permission block it carries, so a clan gaining, losing or
            // replacing a member must be re-stamped.
            foreach (var claim in db.Store.claims)
            {
                var zdo = ZdoOf(claim);
                var clan = db.ById(claim.clanId);
                // Permissions are re-stamped only when they differ, so an unchanged clan causes no
                // writes to the ZDO on each pass.
                if (zdo != null && clan != null && !PermittedMatches(zdo, clan))
                    WritePermitted(zdo, clan, null, true);
            }

            if (changed) db.Dirty = true;
            return changed;
        }

        /// <summary>
        /// A Ward is no longer there: release its claim. Returns whether any claim was released.
        /// </summary>
        public static bool Released(ClanDatabase db, ZDO zdo)
        {
            // Only Clan Wards release claims, so destroying any other piece is ignored here.
            if (!ClanWard.IsAvailable || db == null || zdo == null || zdo.GetPrefab() != ClanWard.Hash)
                return false;

            // The claim is matched by the Ward's STABLE tag, with the renumberable ZDOID as the
            // fallback.
            long tag = StableIds.Read(zdo);
            var id = zdo.m_uid;
            // The tag and the ZDOID are each enough to match. This can release more than one claim
            // when several point at the same Ward.
            int dropped = db.Store.claims.RemoveAll(c => (tag != 0 && c.uid == tag)
                || (c.wardUser == id.UserID && c.wardId == id.ID));
            if (dropped == 0) return false;

            Log.Info(dropped + " Ward claim(s) released: the Ward was destroyed.");
            db.Dirty = true;
            return true;
        }

        /// <summary>
        /// A Clan Ward may only be raised inside the world, at least ModConfig.WardMinimumDistanceFromSpawn
        /// metres from the spawn clearance, far enough from every other Clan Ward (friendly or of
        /// another clan), from Clan Outposts, and from moshpits.
        /// </summary>
        public static bool SpacingOk(ClanDatabase db, string clanId, float x, float z, out string why)
        {
            why = null;
            if (!ValidMapPoint(x, z))
            {
                why = "A Clan Ward cannot be placed outside the world.";
                return false;
            }

            // Negative config values are clamped to 0, so they turn the check off rather than
            // inverting it.
            float minSpawn = Mathf.Max(0f, ModConfig.WardMinimumDistanceFromSpawn.Value);
            if (KeepAwayPlaces.TooClose(x, z, minSpawn))
            {
                why = ClanWard.SpawnRefusal(minSpawn);
                return false;
            }

            float friendlyMinimum = Mathf.Max(0f, ModConfig.FriendlyWardMinimumDistance.Value);
            float enemyMinimum = Mathf.Max(0f, ModConfig.OtherClanWardMinimumDistance.Value);
            foreach (var claim in db.Store.claims)
            {
                bool friendly = claim.clanId == clanId;
                float minimum = friendly ? friendlyMinimum : enemyMinimum;
                float dx = claim.x - x;
                float dz = claim.z - z;
                // The comparison uses squared distances to avoid a square root. A distance exactly
                // equal to the minimum is allowed.
                if (dx * dx + dz * dz >= minimum * minimum) continue;

                why = friendly
                    ? "Another Clan Ward is too close. Friendly Wards must be at least " + Mathf.RoundToInt(friendlyMinimum)
                        + " m apart."
                    : "Clan Ward cannot be placed here because another Clan Ward is too close. Wards of different clans must be at least "
                        + Mathf.RoundToInt(enemyMinimum) + " m apart.";
                return false;
            }

            float outpostMinimum = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromFriendlyWard.Value);
            float outpostEnemyMinimum = Mathf.Max(0f, ModConfig.ClanOutpostMinimumDistanceFromEnemyWard.Value);
            // Outpost spacing is skipped entirely while ClanOutpostFlag reports a registration
            // collision.
            if (!ClanOutpostFlag.HasRegistrationCollision)
                foreach (var outpost in db.Store.outposts)
                {
                    bool friendly = outpost.clanId == clanId;
                    float minimum = friendly ? outpostMinimum : outpostEnemyMinimum;
                    float dx = outpost.x - x;
                    float dz = outpost.z - z;
                    if (dx * dx + dz * dz >= minimum * minimum) continue;

                    why = "A Clan Ward must be at least " + Mathf.RoundToInt(minimum)
                        + " m from " + (friendly ? "your clan's own Clan Outposts." : "another clan's Clan Outpost.");
                    return false;
                }

            if (ClanWars.Moshpits.MoshpitPrefabs.IsAvailable)
            {
                // A Ward's claim radius plus the moshpit shield's reach, so the Ward's land stays
                // clear of the shield.
                float keepOut = Mathf.Max(1f, ModConfig.WardClaimRadius.Value) + ClanServer.PitShieldReach;
                foreach (var pit in db.Store.moshpits)
                {
                    float dx = pit.x - x;
                    float dz = pit.z - z;
                    if (dx * dx + dz * dz >= keepOut * keepOut) continue;
                    why = "A Clan Ward must be at least " + Mathf.RoundToInt(keepOut)
                        + " m from a moshpit, so its land stays clear of the moshpit's shield.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Should a new Ward wait, claiming nothing, because a clan battle is being fought on its land?
        /// Returns false when the spot is clear, and then nothing is written.
        /// </summary>
        public static bool Waits(ClanDatabase db, string clanId, float x, float z, out string why)
        {
            why = null;

            if (OverBattle(db, x, z, Mathf.Max(1f, ModConfig.WardClaimRadius.Value)))
            {
                why = "<color=orange>A clan battle is being fought on the new Clan Ward's land. "
                    + "It claims no land until the battle is over.</color>";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Is a clan battle being fought on this land? A ward claim must not start there.
        /// </summary>
        internal static bool OverBattle(ClanDatabase db, float x, float z, float claimRadius)
        {
            if (db == null) return false;

            foreach (var b in db.Store.clanBattles)
            {
                // Only battles in the Fighting state with a positive field radius count. A field
                // of radius 0 blocks nothing.
                if (b.State != ClanBattleState.Fighting || b.fieldRadius <= 0f) continue;
                // Close enough that the battle field and the Ward's claim would overlap.
                float reach = b.fieldRadius + claimRadius;
                float dx = b.fieldX - x, dz = b.fieldZ - z;
                // The check is a strict less-than, so a Ward whose claim only touches the field's
                // edge is not held back.
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        private static bool ValidMapPoint(float x, float z)
        {
            // A finite point within the world's bounds.
            return !float.IsNaN(x) && !float.IsNaN(z)
                && !float.IsInfinity(x) && !float.IsInfinity(z)
                && Mathf.Abs(x) <= 11000f && Mathf.Abs(z) <= 11000f;
        }

        /// <summary>
        /// Take down every Clan Ward of a clan, for a clan that is being dissolved.
        ///
        /// The Wards are found both ways - by their claim, and by who raised them.
        /// <c>alsoPlayer</c> names one more player whose unclaimed Wards go down too.
        /// Returns the number destroyed.
        /// </summary>
        public static int DestroyAllOf(ClanDatabase db, Clan clan, long alsoPlayer = 0)
        {
            if (!ClanWard.IsAvailable) return 0;

            var seen = new HashSet<ZDOID>();

            // 1. The Wards this clan actually claims.
            foreach (var claim in db.Store.claims.Where(c => c.clanId == clan.id).ToList())
            {
                var zdo = ZdoOf(claim);
                // The seen set stops the second pass from destroying a Ward again, and it makes
                // the returned count one per Ward.
                if (zdo != null && seen.Add(zdo.m_uid)) Destroy(zdo);
            }

            // 2. Any other Ward, by who raised it, unless another clan claims it.
            var raisers = new HashSet<long>(clan.members.Select(m => m.playerId));
            if (alsoPlayer != 0) raisers.Add(alsoPlayer);

            // A Ward raised by a member but claimed by another clan, for example one taken over
            // through Transfer, is left alone.
            var claimedElsewhere = new HashSet<ZDOID>(
                db.Store.claims.Where(c => c.clanId != clan.id).Select(ZdoOf).Where(z => z != null).Select(z => z.m_uid));

            foreach (var wardZdo in StableIds.AllWithPrefab("ClanWard"))
            {
                if (seen.Contains(wardZdo.m_uid) || claimedElsewhere.Contains(wardZdo.m_uid)) continue;
                if (!raisers.Contains(wardZdo.GetLong(ZDOVars.s_creator))) continue;
                seen.Add(wardZdo.m_uid);
                Destroy(wardZdo);
            }

            return seen.Count;
        }

        /// <summary>
        /// Does this clan hold any Clan Ward at all, by claim or by who raised the world's Wards?
        /// </summary>
        public static bool AnyOf(ClanDatabase db, Clan clan, IEnumerable<long> memberIds)
        {
            // When the check cannot be made, this answers true, as if the clan holds a Ward.
            if (!ClanWard.IsAvailable || db == null || clan == null) return true;

            if (db.Store.claims.Where(c => c.clanId == clan.id).Select(ZdoOf).Any(z => z != null)) return true;

            // A player id of 0 is dropped, so Wards with no recorded raiser never count for the
            // clan.
            var builders = new HashSet<long>((memberIds ?? Enumerable.Empty<long>()).Where(id => id != 0));
            var heldByOthers = new HashSet<ZDOID>(
                db.Store.claims.Where(c => c.clanId != clan.id).Select(ZdoOf).Where(z => z != null).Select(z => z.m_uid));

            return StableIds.AllWithPrefab("ClanWard").Any(zdo =>
                zdo != null && !heldByOthers.Contains(zdo.m_uid)
                && builders.Contains(zdo.GetLong(ZDOVars.s_creator)));
        }

        private static void Destroy(ZDO zdo)
        {
            // The counter is raised before the destroy, so the Destroyed hook called inside
            // DestroyZDO sees it. The finally restores it even when the destroy throws.
            ServerTakedown++;
            try
            {
                // The server takes ownership first so that its destroy takes effect.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception e)
            {
                Log.Warn("Could not take down a misplaced Clan Ward: " + e.Message);
            }
            finally { ServerTakedown--; }
        }

        /// <summary>Wards refused for a clan at its Ward limit: the message is sent once per Ward.</summary>
        private static readonly HashSet<ZDOID> Refused = new HashSet<ZDOID>();

        /// <summary>Wards whose land is under battle: the message is sent once, the claim waits.</summary>
        private static readonly HashSet<ZDOID> Waiting = new HashSet<ZDOID>();

        /// <summary>
        /// The nearest Ward claim within the given radius of this point, or null.
        /// </summary>
        public static WardClaim ClaimAt(ClanDatabase db, Vector3 point, float radius)
        {
            // While the Ward prefab reports a registration collision, no point counts as claimed.
            if (ClanWard.HasRegistrationCollision)
                return null;

            if (db == null) return null;

            WardClaim best = null;
            float bestD2 = radius * radius;
            foreach (var claim in db.Store.claims)
            {
                float dx = claim.x - point.x;
                float dz = claim.z - point.z;
                float d2 = dx * dx + dz * dz;
                // With <=, a later claim at equal distance replaces an earlier one. A claim
                // exactly on the radius still counts.
                if (d2 <= bestD2)
                {
                    bestD2 = d2;
                    best = claim;
                }
            }

            return best;
        }

        /// <summary>
        /// Hands a claim to another clan. If the ward still stands it is re-stamped: enabled,
        /// the new creator recorded, and the new clan's members as its permitted list.
        /// </summary>
        public static void Transfer(WardClaim claim, Clan to, ClanMember newCreator)
        {
            if (!ClanWard.IsAvailable || claim == null || to == null) return;

            // The clan changes even when the Ward no longer stands. A later Scan then drops the
            // claim as having no Ward.
            claim.clanId = to.id;
            var zdo = ZdoOf(claim);
            if (zdo != null) WritePermitted(zdo, to, newCreator, true);
        }

        private static bool PermittedMatches(ZDO zdo, Clan clan)
        {
            // A disabled Ward always counts as out of date, so a Scan re-enables it.
            if (!zdo.GetBool(ZDOVars.s_enabled, false)) return false;
            int count = zdo.GetInt(ZDOVars.s_permitted, 0);
            if (count != clan.members.Count) return false;
            for (int i = 0; i < count; i++)
                if (zdo.GetLong("pu_id" + i) != clan.members[i].playerId) return false;
            return true;
        }

        private static void WritePermitted(ZDO zdo, Clan clan, ClanMember newCreator, bool activate)
        {
            try
            {
                // The server takes ownership for the writes, then hands it back with SetOwner(0)
                // at the end. A failure partway leaves the ZDO owned by the server and only partly
                // written.
                zdo.SetOwner(ZDOMan.GetSessionID());
                if (newCreator != null)
                {
                    zdo.Set(ZDOVars.s_creator, newCreator.playerId);
                    zdo.Set(ZDOVars.s_creatorName, newCreator.name ?? "");
                }
                if (activate) zdo.Set(ZDOVars.s_enabled, true);
                // Entries beyond the new count are not cleared. The count is what limits which
                // pu_id entries PermittedMatches reads.
                zdo.Set(ZDOVars.s_permitted, clan.members.Count, true);
                for (int i = 0; i < clan.members.Count; i++)
                {
                    zdo.Set("pu_id" + i, clan.members[i].playerId);
                    zdo.Set("pu_name" + i, clan.members[i].name ?? "");
                }
                zdo.SetOwner(0);
            }
            catch (Exception e) { Log.Warn("Could not update a Clan Ward: " + e.Message); }
        }
    }
}
