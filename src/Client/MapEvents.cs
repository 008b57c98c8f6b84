/*
 * Builds the list of map markers from a clan state snapshot. Relics, moshpits and landmarks are
 * added for any state, while wards, portals, outposts, trade posts, raids, ravens and caravans are
 * added only when the state names a clan. Each marker's position is a closure. Only ravens
 * recompute theirs on each call; the rest return a value fixed when Collect ran. Ward and outpost
 * spots under an active raid are matched through SpotKey, a 4-unit grid key, and skipped. The
 * result is ordered by marker priority, and Offsets uses the same grid to spread markers that
 * share a spot.
 */
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Server;
using UnityEngine;

namespace ClanWars.Client
{
    // Turns the clan state into the markers drawn on the map.
    public static class MapEvents
    {
        /// <summary>
        /// Tints for relics by category, for moshpits, and for wards or outposts whose clan is not
        /// warbound.
        /// </summary>
        public static readonly Color RelicMilitary = new Color(1f, 0.55f, 0.25f);
        public static readonly Color RelicEconomic = new Color(0.45f, 0.95f, 0.55f);
        public static readonly Color Moshpit       = new Color(0.93f, 0.62f, 0.32f);
        public static readonly Color Peaceful      = new Color(0.94f, 0.96f, 1f);

        /// <summary>
        /// sinceState is the number of seconds that have passed since the state snapshot arrived,
        /// and it ages the raven and caravan timers. A null state yields an empty list.
        /// </summary>
        public static List<MapMarker> Collect(ClanStateView state, float sinceState)
        {
            var list = new List<MapMarker>();
            if (state == null)
            {
                return list;
            }

            foreach (UiRelic r in state.relics)
            {
                UiRelic relic = r;
                // A relic produces no marker when it no longer exists or when its key has no
                // definition.
                RelicDef def = RelicDef.ByKey(relic.key);
                if (!relic.exists || def == null)
                {
                    continue;
                }
                // pos is declared inside the loop, so each At closure keeps its own relic's
                // position rather than the last one.
                var pos = new Vector3(relic.x, 0f, relic.z);
                bool military = def.Category == RelicCategory.Military;
                // A relic in a pit or held is unlabelled and flagged Held, which makes Offsets
                // lift it above the spot. A relic on a player keeps its label and gets the Carried
                // overlay.
                bool kept = relic.place == SyncRelic.InPit || relic.place == SyncRelic.Held;
                list.Add(new MapMarker
                {
                    Type    = military ? MapMarkerType.RelicMilitary : MapMarkerType.RelicEconomic,
                    At      = () => pos,
                    Label   = kept ? null : def.Name,
                    Held    = kept,
                    Overlay = relic.place == SyncRelic.OnPlayer ? MapOverlay.Carried : MapOverlay.None,
                    Tint    = military ? RelicMilitary : RelicEconomic,
                    Id      = relic.key,
                });
            }

            foreach (UiMoshpit mp in state.moshpits)
            {
                UiMoshpit pit = mp;
                var pos = new Vector3(pit.x, 0f, pit.z);
                // Moshpit ids carry a "moshpit:" prefix, which keeps them apart from relic keys
                // and other marker kinds in Id.
                list.Add(new MapMarker
                {
                    Type  = MapMarkerType.Moshpit,
                    At    = () => pos,
                    Tint  = Moshpit,
                    Label = string.IsNullOrEmpty(pit.name) ? "Moshpit" : pit.name,
                    Id    = "moshpit:" + pit.id,
                });
            }

            // Landmarks are added before the clan check, so a player without a clan still sees
            // them.
            AddLandmarks(list);

            // Everything below depends on clan membership, so a state with no clanId returns here.
            if (string.IsNullOrEmpty(state.clanId))
            {
                return Sorted(list);
            }

            var client = ClanClient.Instance;
            // While the clan is not warbound, its own wards and outposts are drawn white with the
            // Peaceful tint. Otherwise they are drawn green with the own-clan tint.
            bool ownInMercy = !client.IsClanWarbound(state.clanId);
            string variant = ownInMercy ? "white" : "green";
            Color ownTint = ownInMercy ? Peaceful : UiStyle.OwnClan;

            // A spot under an active raid is drawn by its raid marker alone.
            var raidedSpots = new HashSet<long>(state.raids
                .Where(r => r.state == SyncRaid.Active)
                .Select(r => SpotKey(new Vector3(r.wardX, 0f, r.wardZ))));
            // MyClan may be null, in which case the own-ward emblem and colour fall back to 0.
            SyncClan myClan = client.MyClan();

            foreach (UiWard w in state.ownWards)
            {
                UiWard ward = w;
                var pos = new Vector3(ward.x, 0f, ward.z);
                // The match is by grid cell, not by exact position. A ward at x=101, z=-3 falls in
                // cell (25,-1) and is hidden if an active raid's ward position rounds to that same
                // cell.
                if (raidedSpots.Contains(SpotKey(pos)))
                {
                    continue;
                }
                list.Add(new MapMarker
                {
                    Type        = MapMarkerType.OwnWard,
                    At          = () => pos,
                    Tint        = ownTint,
                    Variant     = variant,
                    Label       = string.IsNullOrEmpty(ward.name) ? "Our Ward" : ward.name,
                    Id          = "own:" + ward.uid,
                    LiteralLabel = !string.IsNullOrEmpty(ward.name),
                    EmblemId     = myClan?.emblemId ?? 0,
                    EmblemColour = myClan?.colourId ?? 0,
                });
            }

            // Portals are not checked against raided spots, so they stay visible during a raid.
            foreach (UiClanPortal portal in state.clanPortals)
            {
                UiClanPortal p = portal;
                var pos = new Vector3(p.x, 0f, p.z);
                list.Add(new MapMarker
                {
                    Type    = MapMarkerType.ClanPortal,
                    At      = () => pos,
                    Tint    = UiStyle.OwnClan,
                    Variant = "green",
                    Label   = "Moshpit Portal",
                    Id      = "portal:" + p.user + ":" + p.id,
                });
            }

            foreach (UiRaidTarget a in state.alliedWards)
            {
                UiRaidTarget ally = a;
                var pos = new Vector3(ally.x, 0f, ally.z);
                if (raidedSpots.Contains(SpotKey(pos)))
                {
                    continue;
                }
                // Each ally's tint and variant follow that ally's own warbound state, not the
                // player's clan.
                bool inMercy = !client.IsClanTagWarbound(ally.tag);
                // An unnamed allied ward gets a translation key plus LabelFallback, whose {tag}
                // placeholder is filled from LabelArguments. A named one sets LiteralLabel so its
                // name is shown as written. Outposts get emblem 0, but their colour is still
                // looked up from the clan.
                list.Add(new MapMarker
                {
                    Type         = ally.onOutpost ? MapMarkerType.AlliedOutpost : MapMarkerType.AlliedWard,
                    At           = () => pos,
                    Tint         = inMercy ? Peaceful : UiStyle.Allied,
                    Variant      = inMercy ? "white" : "blue",
                    Label        = client.DecoratedTag(ally.tag) + " " +
                        (string.IsNullOrEmpty(ally.wardName) ? (ally.onOutpost ? "allied Outpost" : "allied Ward") : ally.wardName),
                    LiteralLabel = !string.IsNullOrEmpty(ally.wardName),
                    LabelKey     = string.IsNullOrEmpty(ally.wardName)
                        ? (ally.onOutpost ? "ui.mapevents.allied_outpost" : "ui.mapevents.allied_ward")
                        : null,
                    LabelFallback = ally.onOutpost ? "{tag} allied Outpost" : "{tag} allied Ward",
                    LabelArguments = new Dictionary<string, string> { ["tag"] = client.DecoratedTag(ally.tag) },
                    Id           = "ally:" + ally.wardUser + ":" + ally.wardId,
                    EmblemId     = ally.onOutpost ? 0 : client.ClanByTag(ally.tag)?.emblemId ?? 0,
                    EmblemColour = client.ClanByTag(ally.tag)?.colourId ?? 0,
                });
            }

            foreach (UiRaidTarget t in state.raidTargets)
            {
                UiRaidTarget target = t;
                var pos = new Vector3(target.x, 0f, target.z);
                if (raidedSpots.Contains(SpotKey(pos)))
                {
                    continue;
                }
                bool inMercy = !client.IsClanTagWarbound(target.tag);
                // Enemy labels are always literal and fall back to the target's name when the ward
                // has none.
                list.Add(new MapMarker
                {
                    Type         = target.onOutpost ? MapMarkerType.EnemyOutpost : MapMarkerType.EnemyWard,
                    At           = () => pos,
                    Tint         = inMercy ? Peaceful : UiStyle.Rival,
                    Variant      = inMercy ? "white" : "red",
                    Label        = client.DecoratedTag(target.tag) + " " + (string.IsNullOrEmpty(target.wardName) ? target.name : target.wardName),
                    LiteralLabel = true,
                    Id           = "enemy:" + target.wardUser + ":" + target.wardId,
                    EmblemId     = target.onOutpost ? 0 : client.ClanByTag(target.tag)?.emblemId ?? 0,
                    EmblemColour = client.ClanByTag(target.tag)?.colourId ?? 0,
                });
            }

            foreach (SyncOutpost post in state.outposts)
            {
                // The outposts list can hold other clans' outposts, and only those belonging to
                // the player's clan are drawn.
                if (post.clanId != state.clanId)
                {
                    continue;
                }
                var pos = new Vector3(post.x, 0f, post.z);
                if (raidedSpots.Contains(SpotKey(pos)))
                {
                    continue;
                }
                list.Add(new MapMarker
                {
                    Type        = MapMarkerType.OwnOutpost,
                    At          = () => pos,
                    Tint        = ownTint,
                    Variant     = variant,
                    Label       = string.IsNullOrEmpty(post.name) ? "Clan Outpost" : post.name,
                    LiteralLabel = !string.IsNullOrEmpty(post.name),
                    Id          = "camp:" + post.flagUser + ":" + post.flagId,
                });
            }

            // Trade posts flagged missing are skipped. These markers get no Id.
            foreach (UiTradePost post in state.tradePosts.Where(p => !p.missing))
            {
                var pos = new Vector3(post.x, 0f, post.z);
                list.Add(new MapMarker
                {
                    Type        = MapMarkerType.TradePost,
                    At          = () => pos,
                    Tint        = UiStyle.OwnClan,
                    Variant     = "green",
                    Label       = string.IsNullOrEmpty(post.name) ? "Trade Post" : post.name,
                    LiteralLabel = !string.IsNullOrEmpty(post.name),
                });
            }

            foreach (UiTradePost post in state.allyPosts.Where(p => !p.missing))
            {
                var pos = new Vector3(post.x, 0f, post.z);
                // An unnamed ally trade post is labelled through the translation key, with the
                // owner's tag passed in LabelArguments.
                list.Add(new MapMarker
                {
                    Type          = MapMarkerType.AllyTradePost,
                    At            = () => pos,
                    Tint          = UiStyle.Allied,
                    Variant       = "blue",
                    Label         = client.DecoratedTag(post.ownerTag) + " " + post.name,
                    LiteralLabel  = !string.IsNullOrEmpty(post.name),
                    LabelKey      = string.IsNullOrEmpty(post.name) ? "ui.map.ally_trade_post" : null,
                    LabelArguments = new Dictionary<string, string> { ["tag"] = client.DecoratedTag(post.ownerTag) },
                });
            }

            foreach (UiRaid r in state.raids.Where(r => r.state == SyncRaid.Active))
            {
                UiRaid raid = r;
                var pos = new Vector3(raid.wardX, 0f, raid.wardZ);
                // Colour and variant come from CaptureText, and a stalled raid is dimmed to 60%
                // while it is still drawn.
                list.Add(new MapMarker
                {
                    Type    = MapMarkerType.Raid,
                    At      = () => pos,
                    Tint    = CaptureText.Colour(raid),
                    Variant = CaptureText.Variant(raid),
                    Dim     = CaptureText.Stalled(raid) ? 0.6f : 1f,
                    Label   = client.DecoratedTag(raid.attackerTag) + " raiding " + client.DecoratedTag(raid.defenderTag),
                    Overlay = raid.contested ? MapOverlay.Contested : MapOverlay.None,
                    Id      = "raid:" + raid.id,
                });
            }

            foreach (UiRaven r in state.ravens.Where(r => r.state == SyncRaven.Flying))
            {
                UiRaven raven = r;
                // At recomputes the position on each call, but with the sinceState captured here.
                // The raven therefore advances only when Collect is run again with a newer elapsed
                // time.
                list.Add(new MapMarker
                {
                    Type = MapMarkerType.Raven,
                    At = () => RavenPosition(raven, sinceState),
                    Tint = UiStyle.OwnClan,
                    Variant = "green",
                    Label = "Raven " + ClanServer.Roman(raven.slot),
                    Id = "raven:" + raven.slot,
                });
            }

            foreach (UiDelivery d in state.deliveries.Where(d => d.state != SyncDelivery.Done))
            {
                UiDelivery delivery = d;
                // The destination is looked up among the clan's own non-missing trade posts by the
                // post's zdo user and id.
                UiTradePost to = state.tradePosts.FirstOrDefault(p =>
                    !p.missing && p.zdoUser == delivery.toPostUser && p.zdoId == delivery.toPostId);
                // With no known route and no destination, there is no place to draw the caravan.
                if (!delivery.routeKnown && to == null)
                {
                    continue;
                }
                // The position is computed once, not on each draw. Without a route, the caravan is
                // placed 6 units up on x and 6 down on z from the destination post, next to the
                // post's marker.
                Vector3 pos = delivery.routeKnown
                    ? CaravanPosition(delivery, sinceState)
                    : new Vector3(to.x + 6f, 0f, to.z - 6f);
                list.Add(new MapMarker
                {
                    Type    = MapMarkerType.Caravan,
                    At      = () => pos,
                    Tint    = UiStyle.OwnClan,
                    Variant = "green",
                    Label   = "Caravan from [" + d.fromTag + "]",
                    LabelKey = d.fromTag == "REFUND" ? "ui.map.returning_caravan" : null,
                });
            }

            return Sorted(list);
        }


        /// <summary>
        /// Example: duration 100, secondsLeft 40 and sinceState 10 give left 30 and travelled 0.7,
        /// so the point lies 70% of the way from the start to the destination. A zero duration, or
        /// any state other than Travelling, puts it at the destination.
        /// </summary>
        public static Vector3 CaravanPosition(UiDelivery d, float sinceState)
        {
            if (d == null || !d.routeKnown)
            {
                return Vector3.zero;
            }
            // Clamped at zero so that an elapsed time longer than the remaining time cannot
            // overshoot.
            float left = Mathf.Max(0f, d.secondsLeft - sinceState);
            float travelled = d.duration > 0 ? Mathf.Clamp01(1f - left / d.duration) : 1f;
            if (d.state != SyncDelivery.Travelling)
            {
                travelled = 1f;
            }
            return new Vector3(Mathf.Lerp(d.fromX, d.toX, travelled), 0f, Mathf.Lerp(d.fromZ, d.toZ, travelled));
        }


        // World features with a fixed spot: the world spawn and the boss altars
        // the player has already found. They are shown on the war map only.
        private static void AddLandmarks(List<MapMarker> list)
        {
            // The spawn marker is added only when MapLandmarks can resolve a spawn point.
            if (MapLandmarks.Spawn(out Vector3 spawn))
            {
                list.Add(new MapMarker
                {
                    Type     = MapMarkerType.WorldSpawn,
                    At       = () => spawn,
                    Sprite   = MapLandmarks.SpawnIcon(),
                    Label    = "World spawn",
                    Tint     = UiStyle.Parchment,
                    WarMapOnly = true,
                });
            }

            // The boss icon is fetched once for all altars and may be null if the game's map is
            // unavailable.
            Sprite boss = MapLandmarks.BossIcon();
            foreach (SyncLandmark point in ClanClient.Instance.AllBossAltars())
            {
                var pos = new Vector3(point.x, 0f, point.z);
                // An altar is shown only once the player's own map has a boss pin near it.
                if (!MapLandmarks.Found(pos))
                {
                    continue;
                }
                list.Add(new MapMarker
                {
                    Type     = MapMarkerType.BossAltar,
                    At       = () => pos,
                    Sprite   = boss,
                    Label    = MapLandmarks.BossName(point.key),
                    Tint     = UiStyle.Parchment,
                    WarMapOnly = true,
                });
            }
        }

        // Every list the client draws comes out in one order, so the list and
        // the map always agree with each other: by the priority of each
        // marker's kind.
        private static List<MapMarker> Sorted(List<MapMarker> list)
        {
            // OrderBy is stable, so markers of equal priority keep the order in which Collect
            // added them.
            return list.OrderBy(m => m.Def.Priority).ToList();
        }

        // Markers that share a spot would draw on top of each other, so they are
        // spread side by side, and held markers are lifted above the spot.
        // A lone marker that is not held keeps its place.
        public static Dictionary<MapMarker, Vector2> Offsets(List<MapMarker> markers, float pin)
        {
            var offsets = new Dictionary<MapMarker, Vector2>();
            // The grouping key includes Held, so held and unheld markers on the same spot form
            // separate rows. At() is called here, so ravens are grouped by their current position.
            foreach (var group in markers.GroupBy(m => new { Held = m.Held, At = SpotKey(m.At()) }))
            {
                var row = group.ToList();
                if (row.Count < 2 && !group.Key.Held)
                {
                    continue;
                }
                for (int i = 0; i < row.Count; i++)
                {
                    // The row is centred on the spot. With 3 markers and pin 10, the x offsets are
                    // -8, 0 and 8. Held rows are lifted 11 on y, and a lone held marker gets (0,
                    // 11).
                    offsets[row[i]] = new Vector2((i - (row.Count - 1) / 2f) * pin * 0.8f, group.Key.Held ? pin * 1.1f : 0f);
                }
            }

            return offsets;
        }

        internal static long SpotKey(Vector3 p)
        {
            // This gives a 4-unit grid with the x cell in the upper 32 bits. The z cell is cast to
            // uint so that a negative value does not sign-extend over the x half. For example, x=8
            // and z=-4 give cells 2 and -1, which become (2<<32) ^ 0xFFFFFFFF.
            return ((long)Mathf.RoundToInt(p.x / 4f) << 32) ^ (uint)Mathf.RoundToInt(p.z / 4f);
        }

        /// <summary>
        /// The pin shows when the local player is within the current random event's range, or when
        /// the spot of the event is held by the player's own clan. With no event or no local
        /// player, it does not show.
        /// </summary>
        public static bool ShowEventPin()
        {
            RandEventSystem system = RandEventSystem.instance;
            RandomEvent ev = system != null ? system.GetCurrentRandomEvent() : null;
            Player player = Player.m_localPlayer;
            if (ev == null || player == null)
            {
                return false;
            }

            if (Utils.DistanceXZ(player.transform.position, ev.m_pos) < ev.m_eventRange)
            {
                return true;
            }

            string holder = ClanClient.Instance.ClanHolding(ev.m_pos, 0f);
            return holder != null && holder == ClanClient.Instance.ClanIdOf(player.GetPlayerID());
        }
        /// <summary>
        /// The raven flies out and back. leg rises from 0 to 1 over the first half of the flight
        /// and returns to 0 over the second. For example, duration 60, secondsLeft 45 and
        /// sinceState 0 give travelled 0.25 and leg 0.5, which is halfway to the destination. At
        /// 0.75, leg is 0.5 again on the way home.
        /// </summary>
        public static Vector3 RavenPosition(UiRaven r, float sinceState)
        {
            float since = r.duration - r.secondsLeft + sinceState;
            float travelled = r.duration > 0 ? Mathf.Clamp01(since / r.duration) : 1f;
            float leg = travelled < 0.5f ? travelled * 2f : (1f - travelled) * 2f;
            return new Vector3(
                Mathf.Lerp(r.originX, r.destX, leg),
                0f,
                Mathf.Lerp(r.originZ, r.destZ, leg));
        }
    }
}
