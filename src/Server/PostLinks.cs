using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>A trade post is tied to its chest by its `uid` stamp.
    /// `zdoUser`/`zdoId` is a cache of that chest's id, so when a world
    /// reload hands the chest back under a different id we search for it
    /// again rather than reporting the post as destroyed.</summary>
    public static class PostLinks
    {
        /// <summary>Drop the search throttle and the cached container
        /// prefab names.</summary>
        public static void Forget()
        {
            LastSearch.Clear();
            _containers = null;
        }

        /// <summary>The ZDO a post points at, if its stamp still reads
        /// back this post's stamp, or it is an unstamped container at the
        /// post's position.</summary>
        public static ZDO Resolve(TradePost post)
        {
            // A post that was never set has no chest id to look up, so it resolves to nothing
            // rather than to whatever ZDO holds id zero.
            if (post == null || !post.set || ZDOMan.instance == null) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(post.zdoUser, post.zdoId));
            if (zdo == null) return null;

            long stamp = StableIds.Read(zdo);
            // A stamp of zero never matches, so a post without a uid is only accepted through the
            // position test below.
            if (post.uid != 0 && stamp == post.uid) return zdo;

            // A stamp that is not ours means the id was reissued to
            // something else; an unstamped container at the post's
            // position is the original.
            if (stamp != 0 || !StableIds.Near(zdo, post.x, post.z, 1f) || !IsContainer(zdo))
            {
                return null;
            }
            return zdo;
        }

        private const float SearchCooldown = 60f;

        private static readonly Dictionary<TradePost, float> LastSearch = new();

        /// <summary>Try to bind a post that has lost its chest link to
        /// the chest still standing at its position. Throttled per post.
        /// Returns true once the link is good again.</summary>
        public static bool RelinkDetached(TradePost post)
        {
            if (post == null || !post.set) return false;
            if (Resolve(post) != null) return true;
            // At most one full prefab scan per post every SearchCooldown seconds; a post still
            // unresolved ten seconds after a failed scan returns false without scanning.
            if (LastSearch.TryGetValue(post, out float last)
                && Time.realtimeSinceStartup - last < SearchCooldown) return false;
            LastSearch[post] = Time.realtimeSinceStartup;
            ZDO chest = Find(post);
            if (chest == null) return false;
            post.zdoUser = chest.m_uid.UserID;
            post.zdoId = chest.m_uid.ID;
            Tag(post, chest);
            // Clearing the throttle once linked means a later loss is searched for at once, not a
            // minute later.
            LastSearch.Remove(post);
            return true;
        }

        private static bool IsPostChest(TradePost post, ZDO zdo)
        {
            long stamp = StableIds.Read(zdo);
            // Either the chest carries this post's stamp, or it is unstamped and within one metre
            // of the post on the x/z plane.
            if (post.uid != 0 && stamp == post.uid) return true; // adoption on a reload
            return stamp == 0 && StableIds.Near(zdo, post.x, post.z, 1f);
        }

        /// <summary>A chest you could trade on: a container prefab that is
        /// not a grave nor the clan ward's store, built as a piece by a
        /// player.</summary>
        public static bool IsTradeChest(ZDO zdo)
        {
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null
                && prefab.GetComponent<Container>() != null
                && prefab.GetComponent<TombStone>() == null
                && !IsWardStorePrefab(prefab)
                && prefab.GetComponent<Piece>() != null
                && zdo.GetLong(ZDOVars.s_creator) != 0;
        }

        /// <summary>The clan ward is a container too, so it must not be
        /// taken for a chest a trade post can be bound to.</summary>
        private static bool IsWardStorePrefab(GameObject go)
        {
            if (ClanWard.Is(go)) return true;
            // When the ward component is not registered, the prefab name is the only way left to
            // tell the ward's store apart.
            return go != null && !ClanWard.IsAvailable && !ClanWard.HasRegistrationCollision
                && Utils.GetPrefabName(go) == "ClanWard";
        }
        public static bool IsContainer(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab != null && prefab.GetComponent<Container>() != null;
        }

        /// <summary>Bind a post to a chest. `uid` is the identity that
        /// outlives a ZDO reload; the prefab id is kept so only chests
        /// of the same kind are searched for it.</summary>
        public static void Tag(TradePost post, ZDO zdo)
        {
            if (post == null || zdo == null) return;
            long stamp = StableIds.Read(zdo);
            // An existing stamp on the chest is adopted so that another record already pointing at
            // it keeps matching; a new one is minted only for a bare chest.
            if (post.uid == 0) post.uid = stamp != 0 ? stamp : StableIds.New();
            post.prefab = zdo.GetPrefab();
            // The write is skipped when the stamp already matches, so the ZDO is not touched
            // without need.
            if (StableIds.Read(zdo) != post.uid) StableIds.Write(zdo, post.uid);
        }

        public static void Untag(TradePost post)
        {
            if (post == null) return;
            ZDO zdo = Resolve(post);
            // The stamp is cleared only while it is still this post's own, so a chest restamped
            // for another post keeps its link.
            if (zdo != null && StableIds.Read(zdo) == post.uid) StableIds.Clear(zdo);
        }

        /// <summary>Drop any post whose chest has gone or is not a chest a
        /// player built, move each bound post to where its chest now
        /// stands, and rebind lost posts whose chest is found again.
        /// Returns whether anything changed.</summary>
        public static bool Relink(ClanDatabase db, Action<Clan, string> notify = null)
        {
            var pending = new List<KeyValuePair<TradePost, ZDO>>();
            var nonContainers = new List<KeyValuePair<Clan, TradePost>>();
            var stale = new List<KeyValuePair<Clan, TradePost>>();
            // Duplicates go first, so two records of one post cannot both be moved, rebound or
            // reported lost below.
            bool changed = Dedupe(db);

            foreach (Clan clanEntry in db.Store.clans)
            {
                foreach (TradePost post in clanEntry.tradePosts)
                {
                    if (post == null || !post.set) continue;
                    ZDO bound = Resolve(post);
                    if (bound != null && !IsTradeChest(bound))
                    {
                        // Bound to something that is not a chest a player built.
                        nonContainers.Add(new KeyValuePair<Clan, TradePost>(clanEntry, post));
                        continue;
                    }
                    if (bound != null)
                    {
                        // A chest moved away keeps its stamp, so the post
                        // follows it.
                        Vector3 at = bound.GetPosition();
                        Vector3 was = new Vector3(post.x, post.y, post.z);
                        // 0.25 is the square of half a metre, so a chest must have moved more than
                        // 0.5 m before the post is moved and the change saved.
                        if ((was - at).sqrMagnitude > 0.25f)
                        {
                            post.x = at.x;
                            post.y = at.y;
                            post.z = at.z;
                            changed = true;
                        }
                        // A stamp already held by something else is left alone, so two posts never
                        // end up sharing one stamp.
                        if ((post.uid == 0 || post.prefab == 0 || StableIds.Read(bound) != post.uid)
                            && !StableIds.InUse(bound))
                        {
                            Tag(post, bound);
                            changed = true;
                        }
                    }
                    else
                    {
                        // A throttled post is neither rebound nor dropped on this pass, so one
                        // failed search only reports a post lost when its turn comes again.
                        if (LastSearch.TryGetValue(post, out float last)
                            && Time.realtimeSinceStartup - last < SearchCooldown) continue;
                        LastSearch[post] = Time.realtimeSinceStartup;
                        ZDO chest = Find(post);
                        if (chest != null) pending.Add(new KeyValuePair<TradePost, ZDO>(post, chest));
                        else stale.Add(new KeyValuePair<Clan, TradePost>(clanEntry, post));
                    }
                }
            }

            // A post whose chest was not found again is gone.
            foreach (var gone in stale)
            {
                gone.Key.tradePosts.Remove(gone.Value);
                LastSearch.Remove(gone.Value);
                db.LogTrade(gone.Key.id, "Post lost", "",
                    gone.Value.Label + " was destroyed or taken down.");
                notify?.Invoke(gone.Key,
                    $"<color=orange>Trade post {gone.Value.Label} was destroyed or taken down, " +
                    $"so it is no longer a trade post.</color>");
                Log.Info($"[{gone.Key.tag}] trade post {gone.Value.Label} is gone from the world; unregistered.");
                changed = true;
            }

            // Not a chest a player built: release the registration rather
            // than keep it as a post.
            foreach (var wrong in nonContainers)
            {
                wrong.Key.tradePosts.Remove(wrong.Value);
                LastSearch.Remove(wrong.Value);
                db.LogTrade(wrong.Key.id, "Post removed", "",
                    wrong.Value.Label + " was not a chest a player built.");
                notify?.Invoke(wrong.Key,
                    $"<color=orange>Trade post {wrong.Value.Label} was not a chest a player built " +
                    $"(a grave, or a chest from a dungeon or crypt), so it is no longer a trade post.</color>");
                Log.Info($"[{wrong.Key.tag}] trade post {wrong.Value.Label} was not a player-built chest; unregistered.");
                changed = true;
            }

            if (pending.Count == 0)
            {
                // With nothing found again, no remap is needed, and the database is marked dirty
                // only if a removal or move happened.
                if (changed) db.Dirty = true;
                return changed;
            }

            // Lost posts whose chest was found again. A key still held by
            // a resolved post is not remapped.
            var resolvedKeys = new HashSet<(long, uint)>(
                db.Store.clans.SelectMany(c => c.tradePosts)
                    .Where(p => p != null && p.set && Resolve(p) != null)
                    .Select(p => (p.zdoUser, p.zdoId)));

            var resolvedLinks = new Dictionary<(long, uint), (long, uint)>();
            foreach (KeyValuePair<TradePost, ZDO> nextTrade in pending)
            {
                TradePost post = nextTrade.Key;
                ZDOID chest = nextTrade.Value.m_uid;

                var oldKey = (post.zdoUser, post.zdoId);

                if (!resolvedKeys.Contains(oldKey))
                {
                    // Only the first post to claim an old key sets its mapping; a later post with
                    // the same old key overwrites it.
                    resolvedLinks[oldKey] = (chest.UserID, chest.ID);
                }
                post.zdoUser = chest.UserID;
                post.zdoId = chest.ID;
                Tag(post, nextTrade.Value);
                LastSearch.Remove(post);
                Log.Info($"Trade post {post.Label} found again after the world reload.");
            }

            db.RemapPostRefs(resolvedLinks);
            db.Dirty = true;
            return true;
        }

        /// <summary>Two records with the same stamp or at the same spot
        /// are one post. The first record is kept unless only the later
        /// one still resolves to its ZDO.</summary>
        private static bool Dedupe(ClanDatabase db)
        {
            bool changed = false;
            foreach (Clan clan in db.Store.clans)
            {
                var kept = new List<TradePost>();
                // A copy is enumerated because losers are removed from tradePosts inside the loop.
                foreach (TradePost post in clan.tradePosts.ToList())
                {
                    if (post == null) continue;
                    // Two records are one post if their stamps match, or if they lie within 0.5 m
                    // of each other on all three axes.
                    TradePost other = kept.FirstOrDefault(k => (k.uid != 0 && k.uid == post.uid)
                        || (Mathf.Abs(k.x - post.x) < 0.5f && Mathf.Abs(k.y - post.y) < 0.5f
                            && Mathf.Abs(k.z - post.z) < 0.5f));
                    if (other == null) { kept.Add(post); continue; }

                    // The later record wins only when the earlier one no longer resolves and the
                    // later one does; in every other case the later one is dropped.
                    TradePost loser = Resolve(other) == null && Resolve(post) != null ? other : post;
                    if (loser == other)
                    {
                        // The winner takes the loser's place in kept so that later records are
                        // compared against the record that stays.
                        kept.Remove(other);
                        kept.Add(post);
                    }
                    clan.tradePosts.Remove(loser);
                    LastSearch.Remove(loser);
                    Log.Info($"[{clan.tag}] dropped a second record of trade post {loser.Label}.");
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>A chest of the post's prefab that carries the post's
        /// stamp, or is unstamped and stands at the post's position.</summary>
        private static ZDO Find(TradePost post)
        {
            // Older saves have no prefab yet; they search every container
            // prefab.
            IEnumerable<string> prefabs = post.prefab != 0 && ZNetScene.instance != null
                && ZNetScene.instance.GetPrefab(post.prefab) != null
                    ? new[] { ZNetScene.instance.GetPrefab(post.prefab).name }
                    : Containers();

            foreach (string prefab in prefabs)
            {
                foreach (ZDO zdo in StableIds.AllWithPrefab(prefab))
                {
                    if (IsPostChest(post, zdo)) return zdo;
                }
            }
            return null;
        }

        private static List<string> _containers;

        private static List<string> Containers()
        {
            // An empty result is not cached, so a call made before prefabs are registered is tried
            // again on the next call.
            if (_containers == null || _containers.Count == 0)
                _containers = StableIds.PrefabsWith<Container>();
            return _containers;
        }
    }
}
