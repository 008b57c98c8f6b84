/*
 * Builds the JSON state blob each linked player's browser draws, and decides when to send it to
 * them. BuildStateFor starts with the sections every player gets, then returns early for a
 * clanless player or fills in the clan's posts, routes, offers, deliveries, raids, wards, ravens
 * and logs. PushStateToAll and PushStateTo fold everything an answer depends on into a key string
 * built by StateKey. They rebuild only when that key changes or a full push is due, and they skip
 * a send whose JSON matches the last one sent. Post reads and defended keys are cached for one
 * frame, keyed on Time.frameCount, and portal links are cached on a timer. PushCaptureViews drains
 * the set of moved raid captures and answers only the players whose view shows one of those raids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    // Builds the blob a player's browser draws, and pushes it around. Lives apart from the rule
    // passes because it is large and not about a rule taking effect.
    public partial class ClanServer
    {
        // The work a state publish does once is kept the frame it is done: every visitor in a moshpit
        // read its clan's every post, so with thirty-something visitors the same post was read that
        // many times a frame.
        private sealed class PostRead
        {
            /// <summary>
            /// The same list instances go into every UiTradePost built from this read during the
            /// frame, for own posts and ally posts alike.
            /// </summary>
            public List<ItemStack> totals;
            public List<ItemCell> cells;
            public int width, height;
            /// <summary>
            /// True when PostInventory.Exists reports no post; the snapshot and dimensions are read
            /// anyway and kept alongside.
            /// </summary>
            public bool missing;
        }

        // A portal standing on this park whose other end lies on ground a clan holds.
        private sealed class PortalInto { public ZDOID id; public Vector3 at; public string holder; }

        /// <summary>The blob a player's browser draws: who is online, and for a clan member the clan's
        /// posts, routes, offers, deliveries, raids, raid targets, ravens and logs.</summary>
        public ClanStateView BuildStateFor(long playerId)
        {
            // Only peers with both a non-empty name and a known player id are listed, and a player
            // without a clan gets an empty tag.
            var view = new ClanStateView();
            foreach (var pair in _peerToName)
            {
                if (string.IsNullOrEmpty(pair.Value)) continue;
                if (!_peerToPlayer.TryGetValue(pair.Key, out var holderId)) continue;
                var holderClan = Db.ByPlayer(holderId);
                view.onlinePlayers.Add(new UiPlayer
                {
                    id = holderId, name = pair.Value, clanTag = holderClan != null ? holderClan.tag : ""
                });
            }

            // These sections are filled for every viewer, clanless ones included, before the
            // viewer's clan is looked up.
            AddRelicState(view, playerId);
            AddBattleState(view, playerId);
            AddHonoursState(view, playerId);
            AddRenownState(view, playerId);
            AddKeepAway(view, playerId);

            // The clan may be null here, and the helpers below are handed it as is, since they run
            // before the clanless early return.
            var clan = Db.ByPlayer(playerId);
            view.economyPaused = Db.EconomicRecoveryRequired;
            view.discordEnabled = Discord != null && DiscordFeed.Configured;
            view.discordLinkedName = Discord?.LinkedName(playerId);
            AddStoreState(view, playerId, clan);
            AddDeedsState(view, playerId, clan);
            AddWorkshopState(view, playerId);
            AddClanBattleState(view, clan, playerId);
            AddVisibleClaims(view, clan, playerId);
            view.maxClanWards = Db.WardLimit(clan);
            // Portals leading into a clan's holdings, for anyone standing near them.
            AddClosedPortals(view, clan, playerId);
            AddMoshpitPortalState(view, clan, playerId);
            // A clanless viewer gets only the invitations from clans whose invite list holds their
            // id, each marked incoming.
            if (clan == null)
            {
                foreach (var mine in Db.Store.clans.Where(c => c.invites.Contains(playerId)))
                    view.invitations.Add(new UiAllyOffer { tag = mine.tag, name = mine.name, incoming = true });
                return view;
            }

            view.clanId = clan.id;
            var member = clan.Find(playerId);
            // Rank is 0 when clan.Find does not return a member for this player.
            view.myRank = member != null ? member.rank : 0;
            // With peaceful clans switched off, every member counts as a combatant.
            view.meCombatant = !ModConfig.PeacefulClansEnabled.Value || Db.IsCombatant(playerId);
            view.maxTradePosts = TradePostLimit(clan);

            foreach (var tp in clan.tradePosts)
            {
                // Null slots and slots never set are skipped here and in the ally pass below.
                if (tp == null || !tp.set) continue;
                var v = ViewOfPost(tp, clan.tag);
                // The locked flag is worked out only for the clan's own posts; ally post views
                // leave it at its default.
                v.locked = PostLocked(clan, tp);
                view.tradePosts.Add(v);
            }

            // Every route partner's set posts are shown as ally posts under the partner's tag; a
            // route whose other clan no longer exists adds nothing.
            foreach (var route in Db.Store.routes.Where(r => r.clanA == clan.id || r.clanB == clan.id))
            {
                var other = Db.ById(route.Other(clan.id));
                if (other == null) continue;
                foreach (var tp in other.tradePosts)
                    if (tp != null && tp.set) view.allyPosts.Add(ViewOfPost(tp, other.tag));
            }

            foreach (var route in Db.Store.routes.Where(r => r.clanA == clan.id || r.clanB == clan.id))
            {
                var other = Db.ById(route.Other(clan.id));
                if (other != null)
                {
                    // The shortest known distance is preferred and the stored route distance is
                    // the fallback; the ETA comes from that same distance, and both are rounded to
                    // whole numbers.
                    var routeDistance = Db.TryShortestDistance(clan, other, out var shortest) ? shortest : route.distance;
                    view.routes.Add(new UiRoute
                    {
                        tag = other.tag,
                        distance = Mathf.RoundToInt(routeDistance),
                        etaSeconds = Mathf.RoundToInt(Db.TransitSeconds(routeDistance)),
                    });
                }
            }

            // An offer is listed while it is open or countered, or at any state while its
            // inventory is still pending, and only when this clan is on one side of it.
            foreach (var o in Db.Store.offers.Where(o => (o.State == OfferState.Open ||
                     o.State == OfferState.Countered || InventoryPending(o.id)) &&
                     (o.fromClan == clan.id || o.toClan == clan.id)))
            {
                // The clan that must answer flips on a counter: for an offer A→B, B answers while
                // it is open, and A answers once B has countered.
                bool toMe = o.toClan == clan.id;
                // A clan that has since vanished shows as "?".
                var other = Db.ById(toMe ? o.fromClan : o.toClan);
                bool countered = o.State == OfferState.Countered;
                view.offers.Add(new UiOffer
                {
                    inventoryPending = InventoryPending(o.id),
                    id = o.id, otherTag = other != null ? other.tag : "?", incoming = toMe,
                    give = Describe(o.give), want = Describe(o.want),
                    countered = countered, counterWant = countered ? Describe(o.counterWant) : "",
                    counteredByName = o.counteredByName,
                    mineToAnswer = countered ? !toMe : toMe,
                });
            }

            var now = ClanDatabase.Now();
            foreach (var s in Db.Store.shipments)
            {
                // Only shipments heading to this clan are listed, and retired ones are left out.
                if (s.toClan != clan.id || s.State == ShipmentState.Retired) continue;
                // A shipment awaiting a world save is shown as done; duration and time left are
                // clamped at zero, so an arrival 100 s in the past shows 0 left.
                view.deliveries.Add(new UiDelivery
                {
                    fromTag = s.fromClanTag,
                    items = Describe(s.items),
                    duration = System.Math.Max(0L, s.arriveAt - s.departedAt),
                    secondsLeft = System.Math.Max(0L, s.arriveAt - now),
                    state = s.State == ShipmentState.AwaitingWorldSave ? SyncDelivery.Done : s.state,
                    toPost = s.toPostLabel ?? "",
                    toPostUser = s.toPostUser, toPostId = s.toPostId,
                    routeKnown = s.routeKnown, fromX = s.fromX, fromZ = s.fromZ,
                    toX = s.toX, toZ = s.toZ,
                    waitReason = s.waitReason ?? "", note = s.note ?? "",
                });
            }

            // The viewer's flattened position, used for every proximity test on raids below.
            Vector3 here = Compat.Flat(PositionOfPlayer(playerId));
            // Both claim radii are floored at 1 m so a zero or negative setting still gives a
            // usable circle.
            float wardRun = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            float outpostRun = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
            foreach (var raid in Db.Store.raids)
            {
                // While economic recovery is required, active raids are hidden; finished ones
                // still show.
                if (raid.State == RaidState.Active && Db.EconomicRecoveryRequired) continue;
                var mine = raid.Involves(clan.id);
                var side = SideOf(clan, raid);
                // Nearness counts only for an active raid, measured against the outpost radius or
                // the ward radius depending on what is under attack.
                bool here_ = raid.State == RaidState.Active &&
                             Vector3.Distance(here, new Vector3(raid.wardX, 0f, raid.wardZ)) <= (raid.onOutpost ? outpostRun : wardRun);
                // A raid between other clans is shown only to a viewer standing inside it whose
                // clan SideOf places on a side.
                if (!mine && !(here_ && side != RaidSide.None)) continue;
                if (raid.Finished && now - raid.endsAt > 1800) continue; // fell unclaimed: gone after half an hour

                var attacker = Db.ById(raid.attackerClan);
                var defender = Db.ById(raid.defenderClan);
                // Any side other than Attacker, None included, makes the attacker the "other"
                // clan.
                bool asAttacker = side == RaidSide.Attacker;
                var other = asAttacker ? defender : attacker;
                // Live head counts are sent only when the viewer is near; the shield time is
                // clamped at zero.
                view.raids.Add(new UiRaid
                {
                    id = raid.id,
                    otherTag = other != null ? other.tag : "?",
                    weAreAttacker = asAttacker,
                    attackerTag = attacker != null ? attacker.tag : "?",
                    defenderTag = defender != null ? defender.tag : "?",
                    state = raid.state,
                    secondsLeft = raid.State == RaidState.Active ? Math.Max(0L, raid.endsAt - now) : 0L,
                    wardX = Mathf.RoundToInt(raid.wardX),
                    wardZ = Mathf.RoundToInt(raid.wardZ),
                    captureProgress = raid.captureProgress,
                    captureTotal = CaptureSeconds(raid.onOutpost),
                    captureState = raid.stateNow,
                    viewerSide = (int)side,
                    countsVisible = here_,
                    attackers = here_ ? raid.attackersNow : 0,
                    defenders = here_ ? raid.defendersNow : 0,
                    contested = raid.stateNow == (int)CaptureState.Contested,
                    onOutpost = raid.onOutpost,
                    shieldSecondsLeft = (int)Math.Max(0L, raid.shieldUntil - now),
                });
            }
            // Known wards of other clans: allied ones, and raid targets with whether a defender is present.
            float defenceRun = Mathf.Max(1f, ModConfig.RaidDefenderPresenceRadius.Value);
            // Each known ward is resolved to an outpost flag or a claim; unresolved ones, the
            // clan's own, and ones whose owner clan is gone are skipped.
            foreach (var kw in clan.knownWards)
            {
                // This flag is read off the type, not off the ward, so while it is set every known
                // holding of that kind is left out.
                bool poleHeld = kw.onOutpost
                    ? ClanOutpostFlag.HasRegistrationCollision
                    : ClanWard.HasRegistrationCollision;
                if (poleHeld) continue;

                Hold hold;
                if (kw.onOutpost)
                {
                    var o = Db.Store.outposts.FirstOrDefault(f => f.SameFlag(kw.wardUser, kw.wardId));
                    if (o == null) continue;
                    hold = Hold.Of(o);
                }
                else
                {
                    var claim = Db.FindClaim(kw.wardUser, kw.wardId);
                    if (claim == null) continue;
                    hold = Hold.Of(claim);
                }
                if (hold.clanId == clan.id) continue;
                var theirs = Db.ById(hold.clanId);
                if (theirs == null) continue;
                // Allied holdings are listed without defender presence or protection time.
                if (Db.AreAllied(clan, theirs))
                {
                    view.alliedWards.Add(new UiRaidTarget
                    {
                        tag = theirs.tag, name = theirs.name, wardUser = kw.wardUser, wardId = kw.wardId,
                        wardName = hold.named ? hold.name : "", label = ("Allied " + hold.What),
                        onOutpost = hold.camp,
                        x = Mathf.RoundToInt(hold.x), z = Mathf.RoundToInt(hold.z),
                    });
                    continue;
                }
                // A peaceful target never shows a defender as present.
                bool peaceful = ModConfig.PeacefulClansEnabled.Value && !theirs.warbound;
                // For an outpost, a defender counts as present when the online requirement is off
                // or any owner is online; for a ward, an owner must be within the defence radius
                // of it.
                bool defender = !peaceful && (hold.camp ? !ModConfig.ClanOutpostRaidRequiresDefenderOnline.Value
                    || AnyMemberOnline(theirs) : AnyMemberWithin(theirs, new Vector3(hold.x, 0f, hold.z), defenceRun));
                view.raidTargets.Add(new UiRaidTarget
                {
                    tag = theirs.tag, name = theirs.name, wardUser = kw.wardUser, wardId = kw.wardId,
                    wardName = hold.named ? hold.name : "", label = (peaceful ? "Peaceful " : "Enemy ") + hold.What,
                    onOutpost = hold.camp, defenderPresent = defender,
                    protectionLeft = Math.Max(0L, theirs.protectedUntil - now),
                    x = Mathf.RoundToInt(hold.x), z = Mathf.RoundToInt(hold.z),
                });
            }

            // One raven entry is sent per slot, whether or not that slot has ever flown.
            int slots = RavenSlots(clan);
            view.ravenSlots = slots;
            view.ravenRadii = string.Join(",", ModConfig.RavenRadii().Select(r => r.ToString(CultureInfo.InvariantCulture)).ToArray());
            view.ravenCostMultipliers = ModConfig.RavenRadiusCostMultipliers.Value ?? "";
            view.ravenFeathersPerKm = Mathf.Max(0f, ModConfig.RavenFeatherCostPerKm.Value);
            view.ravenSecondsPerKm = Mathf.Max(1f, ModConfig.RavenSecondsPerKm.Value);
            view.ravenFeatherItem = ModConfig.RavenFeatherItem.Value;
            for (int slot = 0; slot < slots; slot++)
            {
                int s = slot;
                // The slot shows its mission in flight if one exists; otherwise it shows its most
                // recently completed one by completedAt. The state sent is Flying, 2 for completed
                // only, or 0 for neither.
                var mission = Db.Store.ravens.FirstOrDefault(r => r.clanId == clan.id && r.slot == s &&
                    r.State == RavenState.Scouting);
                var last = mission == null ? Db.Store.ravens
                    .Where(r => r.clanId == clan.id && r.slot == s && r.State == RavenState.Completed)
                    .OrderByDescending(r => r.completedAt).FirstOrDefault() : null;
                var show = mission ?? last;
                var raven = new UiRaven
                {
                    slot = slot,
                    state = mission != null ? SyncRaven.Flying : (last != null ? 2 : 0),
                };
                if (show != null)
                {
                    raven.originX = Mathf.RoundToInt(show.originX); raven.originZ = Mathf.RoundToInt(show.originZ);
                    raven.destX = Mathf.RoundToInt(show.destX); raven.destZ = Mathf.RoundToInt(show.destZ);
                    // Duration is at least 1 s; time left is zero once the raven is back.
                    raven.duration = Math.Max(1L, show.endsAt - show.startedAt);
                    raven.secondsLeft = mission != null ? Math.Max(0L, show.endsAt - now) : 0L;
                    raven.found = show.found.Count; raven.radius = Mathf.RoundToInt(show.radius);
                }
                view.ravens.Add(raven);
            }

            // The 40 newest raid entries with this clan on either side; when the clan attacked,
            // the other tag is the defender's.
            foreach (var entry in Db.Store.raidLog.Where(e => e.attackerClan == clan.id || e.defenderClan == clan.id)
                .OrderByDescending(e => e.endedAt).Take(40))
            {
                var atk = entry.attackerClan == clan.id;
                view.raidLog.Add(new UiRaidLog
                {
                    at = entry.endedAt,
                    attack = atk,
                    otherTag = atk ? entry.defenderTag : entry.attackerTag,
                    result = entry.result,
                    wardName = entry.wardName, startedByName = entry.startedByName,
                    onOutpost = entry.onOutpost,
                });
            }

            // The 80 newest trade log entries for this clan, newest first.
            foreach (var e in Db.Store.tradeLog.Where(e => e.clanId == clan.id)
                .OrderByDescending(e => e.at).Take(80))
            {
                view.tradeLog.Add(new UiTradeLog
                {
                    at = e.at, kind = e.kind, otherTag = e.otherTag, text = e.text,
                });
            }

            view.raidCooldownLeft = Math.Max(0L, clan.protectedUntil - now);
            // A raid can be declared only while raiding is enabled and the clan is in no raid at
            // all.
            view.canDeclareRaid = ModConfig.RaidingEnabled.Value && Db.RaidInvolving(clan.id) == null;
            view.firstRaidLeaderOnly = FirstRaidLeaderOnly(clan);
            // Outgoing proposals are listed while the target still exists and is not yet an ally.
            // The loop after this adds incoming ones, so a pair proposing to each other shows both
            // ways.
            foreach (var proposal in clan.allyProposals)
            {
                var other = Db.ById(proposal);
                if (other != null && !clan.allies.Contains(proposal))
                    view.allyOffers.Add(new UiAllyOffer { tag = other.tag, name = other.name, incoming = false });
            }
            foreach (var other in Db.Store.clans.Where(c => c.id != clan.id &&
                     c.allyProposals.Contains(clan.id) && !clan.allies.Contains(c.id)))
                view.allyOffers.Add(new UiAllyOffer { tag = other.tag, name = other.name, incoming = true });

            return view;
        }

        /// <summary>One read of a player's post per frame, shared by the totals, the page and the cells.</summary>
        private PostRead ReadPost(TradePost tp)
        {
            // The first call in a new frame empties the cache, so a read is never served from an
            // earlier frame; entries are keyed on the TradePost object itself.
            if (_postReadsFrame != Time.frameCount) { _postReadsFrame = Time.frameCount; _postReads.Clear(); }
            if (_postReads.TryGetValue(tp, out var hit)) return hit;
            // The snapshot, the dimensions and the existence check happen once per post per frame,
            // however many views ask.
            PostInventory.Snapshot(tp, out List<ItemStack> totals, out List<ItemCell> cells);
            PostInventory.Dimensions(tp, out int w, out int h);
            var r = new PostRead { totals = totals, cells = cells, width = w, height = h,
                                   missing = !PostInventory.Exists(tp) };
            _postReads[tp] = r;
            return r;
        }

        /// <summary>The portals here whose other end lies on ground a clan holds, read again at most
        /// every ten seconds.</summary>
        private List<PortalInto> PortalsIntoClanGround()
        {
            // Inside the interval the cached list is returned; it is the same instance this method
            // clears and refills.
            if (Time.realtimeSinceStartup - _portalsReadAt < PortalReadSeconds) return _portalsInto;
            // The timestamp moves before the null checks, so with no ZDOMan or ZNetScene the
            // emptied list stands until the next interval.
            _portalsReadAt = Time.realtimeSinceStartup;
            _portalsInto.Clear();
            var zm = ZDOMan.instance;
            if (zm == null || ZNetScene.instance == null) return _portalsInto;
            // Prefab names holding a TeleportWorld are gathered once, and gathered again only
            // while the list is null or empty.
            if (_portalPrefabs == null || _portalPrefabs.Count == 0)
                _portalPrefabs = ZNetScene.instance.m_prefabs
                    .Where(go => go != null && go.GetComponentInChildren<TeleportWorld>(true) != null)
                    .Select(go => go.name).ToList();
            foreach (var name in _portalPrefabs)
                foreach (var zdo in StableIds.Recent(name, 10f))
                {
                    var other = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (other.IsNone()) continue;
                    var dest = zm.GetZDO(other);
                    if (dest == null) continue;
                    string holder = HolderOfGround(dest.GetPosition());
                    if (holder != null)
                        _portalsInto.Add(new PortalInto { id = zdo.m_uid, at = zdo.GetPosition(), holder = holder });
                }
            return _portalsInto;
        }

        /// <summary>Portals into another clan's ground within reach of the player, unless that clan
        /// is the player's own or an ally.</summary>
        private void AddClosedPortals(ClanStateView view, Clan clan, long playerId)
        {
            // This is the shared cached list; it is only read here.
            var pairs = PortalsIntoClanGround();
            if (pairs.Count == 0) return;
            Vector3 me = Compat.Flat(PositionOfPlayer(playerId));
            foreach (var p in pairs)
            {
                if (Vector3.Distance(me, Compat.Flat(p.at)) > PortalNear) continue;
                // A clanless viewer sees every nearby portal into held ground; a member skips
                // those into their own or an allied clan's ground.
                if (clan != null && (p.holder == clan.id || Db.AreAllied(clan, Db.ById(p.holder)))) continue;
                view.closedPortals.Add(new UiPortal { user = p.id.UserID, id = p.id.ID });
            }
        }

        /// <summary>
        /// Builds a post view from the per-frame read; the same ViewOfPost serves own posts and
        /// ally posts, and only the tag passed in differs.
        /// </summary>
        private UiTradePost ViewOfPost(TradePost tp, string ownerTag)
        {
            var read = ReadPost(tp);
            var contents = read.totals; var cells = read.cells;
            int w = read.width, h = read.height;
            var post = new UiTradePost
            {
                name = tp.name,
                zdoUser = tp.zdoUser, zdoId = tp.zdoId,
                x = Mathf.RoundToInt(tp.x), z = Mathf.RoundToInt(tp.z),
                ownerTag = ownerTag,
                width = w, height = h,
                missing = read.missing,
                contents = contents, cells = cells,
            };
            return post;
        }

        /// <summary>Push state to every linked player whose answer key changed since last answered;
        /// when forced, or every thirty seconds, every player is answered regardless of the key.
        /// An answer identical to the last one sent is not sent again.</summary>
        private void PushStateToAll(bool forced)
        {
            // When a full push falls due, the next one is scheduled FullPushEverySeconds from now.
            float now = Time.realtimeSinceStartup;
            bool full = forced || now >= _nextFullPush;
            if (full) _nextFullPush = now + FullPushEverySeconds;
            // The posts hash is worked out once per push and shared by every peer's key.
            uint posts = PostsRevision();
            foreach (var pair in _peerToPlayer)
            {
                var key = StateKey(pair.Key, pair.Value, posts);
                // The key is stored before the build, so a peer counts as answered at this key
                // even when the JSON below turns out unchanged.
                if (!full && _lastStateKey.TryGetValue(pair.Key, out var previousKey) && previousKey == key) continue;
                _lastStateKey[pair.Key] = key;
                var json = Wire.ToJson(BuildStateFor(pair.Value));
                // Even in a full push, JSON identical to the last send is not sent again.
                if (_lastStatePushed.TryGetValue(pair.Key, out var previous) && previous == json) continue;
                _lastStatePushed[pair.Key] = json;
                Rpc.SendResponse(pair.Key, "state", json);
            }
        }

        /// <summary>
        /// With always set, the state is sent even when it matches the last send; the caller
        /// supplies the posts revision.
        /// </summary>
        private void PushStateTo(long peer, long playerId, uint posts, bool always)
        {
            // Remember the key this peer was answered at even when the answer itself is unchanged.
            _lastStateKey[peer] = StateKey(peer, playerId, posts);
            var json = Wire.ToJson(BuildStateFor(playerId));
            if (!always && _lastStatePushed.TryGetValue(peer, out var previous) && previous == json) return;
            _lastStatePushed[peer] = json;
            Rpc.SendResponse(peer, "state", json);
        }

        // Answer the people looking at a raid whose capture just changed. Nothing watching → nothing
        // to send, so a quiet raid costs nothing.
        private void PushCaptureViews()
        {
            // The moved set is copied and then cleared, so captures moving during the pushes below
            // are kept for the next call.
            if (_capturesMoved.Count == 0) return;
            var changed = _capturesMoved.ToList();
            _capturesMoved.Clear();
            uint revision = PostsRevision();
            foreach (var pair in _peerToPlayer.ToList())
            {
                var clan = Db.ByPlayer(pair.Value);
                // Clanless players are never answered here.
                if (clan == null) continue;
                var here = Compat.Flat(PositionOfPlayer(pair.Value));
                if (!changed.Any(r => ViewShowsRaid(clan, r, here))) continue;
                // Identical JSON is suppressed here, since always is false.
                PushStateTo(pair.Key, pair.Value, revision, false);
            }
        }

        /// <summary>Whether a clan's view of the world includes this raid's claim: theirs always, anyone
        /// else's when they are inside its radius — the same test the state itself makes.</summary>
        private bool ViewShowsRaid(Clan clan, Raid r, Vector3 here)
        {
            // A clan always sees its own raids; anyone else sees only an active raid they stand
            // inside and on which SideOf gives them a side.
            if (clan == null || r == null) return false;
            if (r.Involves(clan.id)) return true;
            if (r.State != RaidState.Active) return false;
            float run = r.onOutpost ? Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value)
                                    : Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            return Vector3.Distance(here, new Vector3(r.wardX, 0f, r.wardZ)) <= run && SideOf(clan, r) != RaidSide.None;
        }

        // Everything a peer's answer depends on, as one string: the database and presence revisions,
        // the post revisions, the eight-metre cell the player stands in, whether a hall card is being
        // watched, and which enemy claims the player's clan knows of are currently defended.
        private string StateKey(long peer, long playerId, uint posts)
        {
            // The position is quantised to 8 m cells, so x = -3 gives cell -1 and x = 15 gives
            // cell 1, and walking within one cell leaves the key as it was.
            TryLivePosition(peer, playerId, out var here);
            int cellX = Mathf.FloorToInt(here.x / 8f);
            int cellZ = Mathf.FloorToInt(here.z / 8f);
            // A hall card counts as watched while now is at or before the stored deadline.
            bool watching = _hallWatchers.TryGetValue(playerId, out float until) && Time.realtimeSinceStartup <= until;
            var defendedKey = DefendedKey(Db.ByPlayer(playerId));
            // A key reads like "12/4/987/1:-1/0/17", and any part that differs makes
            // PushStateToAll rebuild for that peer.
            return Db.Revision + "/" + _presenceRevision + "/" + posts + "/" + cellX + ":" + cellZ + "/" +
                   (watching ? 1 : 0) + "/" + defendedKey;
        }

        // Whether each enemy claim a clan knows of is currently defended by a member of its owner.
        // Cached for one frame per clan, since every visitor of the same clan asks this.
        private int DefendedKey(Clan clan)
        {
            // 0 is returned for no clan or no known wards; 17 is the result when wards exist but
            // none of them count.
            if (clan == null || clan.knownWards.Count == 0) return 0;
            if (_defendedKeysFrame != Time.frameCount) { _defendedKeysFrame = Time.frameCount; _defendedKeys.Clear(); }
            if (_defendedKeys.TryGetValue(clan.id, out var hit)) return hit;
            float reach = Mathf.Max(1f, ModConfig.RaidDefenderPresenceRadius.Value);
            int key = 17;
            // Only wards on claims count; outposts are skipped, as are own, allied and
            // peaceful-owned claims.
            foreach (var ward in clan.knownWards)
            {
                if (ward.onOutpost) continue;
                var claim = Db.FindClaim(ward.wardUser, ward.wardId);
                if (claim == null || claim.clanId == clan.id) continue;
                var owner = Db.ById(claim.clanId);
                if (owner == null || Db.AreAllied(clan, owner) || ModConfig.IsPeaceful(owner)) continue;
                bool here = AnyMemberWithin(owner, new Vector3(claim.x, 0f, claim.z), reach);
                // Each counted claim folds in 2 when defended and 1 when not; with two claims, the
                // first defended and the second not, 17 becomes 17*31+2 = 529, then 529*31+1 =
                // 16400.
                key = key * 31 + (here ? 2 : 1);
            }
            _defendedKeys[clan.id] = key;
            return key;
        }

        /// <summary>A hash of every post ZDO's data revision on the world — the cheapest way, short of
        /// reading the posts, to know nothing inside any post has changed since last answered.</summary>
        private uint PostsRevision()
        {
            // Each set post folds in its ZDO's DataRevision+1, or 0 when the ZDO is not loaded, so
            // a loaded post at revision 0 differs from a missing one; the result is 0 when there
            // is no ZDOMan.
            uint total = 0;
            var zm = ZDOMan.instance;
            if (zm == null) return total;
            foreach (var c in Db.Store.clans)
            foreach (var tp in c.tradePosts)
            {
                if (tp == null || !tp.set) continue;
                var zdo = zm.GetZDO(new ZDOID(tp.zdoUser, tp.zdoId));
                total = total * 31 + (uint)(zdo != null ? zdo.DataRevision + 1 : 0);
            }
            return total;
        }

        /// <summary>
        /// On failure it tells the peer why and returns false: no clan, or too low a rank, where
        /// Leader reads "the clan leader" and any other rank reads "an officer".
        /// </summary>
        private bool Require(long peer, Clan clan, long playerId, ClanRank rank, string what)
        {
            if (clan == null)
            {
                Rpc.SendText(peer, "You are not in a clan.");
                return false;
            }
            if (!clan.HasRank(playerId, rank))
            {
                Rpc.SendText(peer, "<color=red>You must be " + (rank == ClanRank.Leader ? "the clan leader" : "an officer") + " to " + what + ".</color>");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A numeric target is tried as a player id first; if no member has that id it falls back
        /// to a case-insensitive name match, and zero or several name matches send a message and
        /// return null.
        /// </summary>
        private ClanMember MemberNamed(long peer, Clan clan, string target)
        {
            if (long.TryParse(target, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            {
                var byId = clan.members.FirstOrDefault(m => m.playerId == id);
                if (byId != null) return byId;
            }
            var named = clan.members.Where(m => string.Equals(m.name, target, StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 1) return named[0];
            Rpc.SendText(peer, named.Count == 0 ? "No clan member called '" + target + "'."
                : "More than one member is called '" + target + "'. Choose them on the Roster tab.");
            return null;
        }
    }
}
