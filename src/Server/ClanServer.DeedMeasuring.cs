/*
 * Measures a clan's progress on its open deeds by reading the live world: where online members
 * stand, what they wear, what is built or stored on the clan's claimed land, and which tames,
 * vehicles, banners and portals belong to the clan. Each measure turns into a number passed to
 * Advance, and MeasureDeeds reports whether any deed moved. A LandLook travels by ref through one
 * MeasureDeeds pass. It is built on first need, so land objects, chest totals and member packs are
 * gathered at most once per pass. Static caches keep station, extension and crop lookups, and the
 * tameable and portal prefab lists are rebuilt at most every 300 seconds. The same part also
 * parses 'item:amount' specs and formats names, positions and durations for text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Deeds;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server
{
    public partial class ClanServer
    {
        // An exact name (case aside) wins; otherwise the one online player whose name holds it. Two candidates give 0.
        long FindOnlinePlayerId(string name, out string realName)
        {
            // realName starts as the typed name, so a caller that gets 0 from the substring pass
            // still has what was asked for.
            realName = name;
            long exact = 0;
            // Only peers listed in both _peerToName and _peerToPlayer can match, so a connected
            // peer without a known player id is ignored.
            foreach (KeyValuePair<long, string> peer in _peerToName)
            {
                long id;
                if (string.Equals(peer.Value, name, StringComparison.OrdinalIgnoreCase)
                    && _peerToPlayer.TryGetValue(peer.Key, out id))
                {
                    // A second exact match makes the name ambiguous and returns 0 at once without
                    // trying substrings. realName then holds the first exact match's spelling.
                    if (exact != 0) return 0;
                    exact    = id;
                    realName = peer.Value;
                }
            }
            if (exact != 0) return exact;

            long   found = 0;
            string best  = null;
            // Substring pass, used only when no exact match exists. For the online names "Ann" and
            // "Anna", "ann" hits "Ann" exactly in the first pass, while "an" matches both here and
            // gives 0. An empty name is contained in every name, so it matches only when one
            // player is online.
            foreach (KeyValuePair<long, string> peer in _peerToName)
            {
                long id;
                // The null check guards IndexOf, which would throw on a null peer name; the exact
                // pass uses string.Equals, which accepts null.
                if (peer.Value != null
                    && peer.Value.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                    && _peerToPlayer.TryGetValue(peer.Key, out id))
                {
                    if (found != 0) return 0;
                    found = id;
                    best  = peer.Value;
                }
            }
            if (found != 0) realName = best;
            return found;
        }

        // What a string of 'item:amount' names, as a list of stacks; the same prefab does not appear twice on one side,
        // for a caravan that counted it once and deducted it twice would be spending what was never there.
        List<ItemStack> ParseItems(string spec, out string error)
        {
            error = null;
            var list  = new List<ItemStack>();
            // The limit is at least 1, so a zero or negative config value still allows single
            // items.
            int limit = Mathf.Max(1, ModConfig.MaxAmountPerStack.Value);
            if (string.IsNullOrEmpty(spec)) { error = "Nothing specified."; return null; }

            foreach (string part in spec.Split(','))
            {
                string p = part.Trim();
                // Blank entries, as in "Wood:10,,Stone:5" or a trailing comma, are skipped rather
                // than rejected.
                if (p.Length == 0) continue;
                // Each entry needs exactly one colon: "Wood:1:2" and "Wood" both fail here.
                string[] kv = p.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1], out int amount))
                {
                    error = "Bad item '" + p + "'. Use prefab:amount, e.g. Wood:100";
                    return null;
                }
                // The range is checked per entry before merging, and checked again after merging.
                if (amount < 1 || amount > limit) { error = "Amount for '" + kv[0] + "' must be 1-" + limit + "."; return null; }

                var prefab = Items.Prefab(kv[0].Trim());
                if (prefab == null || !Items.Tradable(prefab))
                {
                    error = "'" + kv[0].Trim() + "' cannot go by caravan. Only goods that stack travel: materials, food and ammunition.";
                    return null;
                }

                // Duplicates are found by the resolved prefab name, ignoring case. With a limit of
                // 100, "wood:50,Wood:60" adds 50, then finds the existing stack, sees 50+60=110 >
                // 100 and fails. The long cast keeps that sum from overflowing int.
                var existing = list.FirstOrDefault(i => string.Equals(i.prefab, prefab.name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    if ((long)existing.amount + amount > limit) { error = "Amount for '" + prefab.name + "' must be 1-" + limit + "."; return null; }
                    existing.amount += amount;
                }
                else
                {
                    list.Add(new ItemStack(prefab.name, amount));
                }
            }
            // Reached when the spec held only commas or spaces.
            if (list.Count == 0) { error = "Nothing specified."; return null; }

            // A final pass over the merged list rejects any stack above the limit.
            var over = list.FirstOrDefault(s => s.amount > limit);
            if (over != null) { error = "Amount for '" + over.prefab + "' must be 1-" + limit + "."; return null; }
            // The kind count is taken after merging, so "Wood:10,Wood:20" counts as one type.
            if (list.Count > ItemKindsPerSide) { error = "At most " + ItemKindsPerSide + " item types per side."; return null; }
            return list;
        }

        public static string Describe(List<ItemStack> items)
        {
            // Null and empty lists both read "nothing"; otherwise stacks join as "100x Wood, 5x
            // Stone" in list order.
            if (items == null || items.Count == 0) return "nothing";
            return string.Join(", ", items.Select(i => i.amount + "x " + i.prefab).ToArray());
        }

        static string ClanInfoLine(string key, Clan clan)
        {
            // The singular key is used only for exactly one member, and the count is formatted in
            // the invariant culture so digits don't follow the server locale.
            string members = LocalizationRuntime.SourceText(
                clan.members.Count == 1 ? "ui.format.count.members.one" : "ui.format.count.members.many",
                new Dictionary<string, string> { ["number"] = clan.members.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            // The resulting text fills the key's template with the tag, name and member phrase.
            return LocalizationRuntime.SourceText(key,
                new Dictionary<string, string> { ["tag"] = clan.tag, ["name"] = clan.name, ["members"] = members });
        }

        /// <summary>
        /// Only the horizontal x and z are shown, each rounded, with height dropped: (10.6, 3,
        /// -2.4) gives "11, -2".
        /// </summary>
        static string Fmt(Vector3 v) => Mathf.RoundToInt(v.x) + ", " + Mathf.RoundToInt(v.z);

        public static string FormatSeconds(double s)
        {
            // Zero and negative inputs show as "0s". Math.Round rounds midpoints to even, so 0.5
            // gives 0 and 1.5 gives 2, and 59.6 rounds to 60, which shows as "1m 0s".
            long t = s <= 0.0 ? 0 : (long)Math.Round(s);
            if (t < 60L) return t + "s";
            // Minutes and seconds both come from division by 60; e.g. 3725 gives "1h 2m".
            if (t < 60 * 60L) return (t / 60L) + "m " + (t % 60L) + "s";
            // From one hour up the seconds are dropped.
            return (t / (60 * 60L)) + "h " + ((t / 60L) % 60L) + "m";
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads the same on any server locale.
        /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding spaces.
        /// </summary>
        static bool TryFloat(string s, out float f) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f);

        // Walks a clan's open deeds and the personal deeds of its online members; true if any of them moved.
        bool MeasureDeeds(Clan clan, long now)
        {
            // The time is stored before the world check, so a pass that ends early still counts as
            // a measurement.
            _deedsMeasuredAt[clan.id] = Time.realtimeSinceStartup;
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return false;

            bool     changed = false;
            // Stays null until a deed kind needs land data; Land then fills it and later deeds in
            // this pass reuse it.
            LandLook land    = null;
            try
            {
                // PvP deeds are not measured here. Looping over a ToList copy keeps changes to
                // clan.deeds during Advance from breaking the loop. The non-short-circuit |=
                // measures every deed even after one has moved.
                foreach (Deed deed in clan.deeds.Where(d => d.Open && !d.IsPvp).ToList())
                    changed |= MeasureClanDeed(clan, deed, ref land, now);

                foreach (ClanMember member in clan.members)
                {
                    // Personal deeds of offline members are left untouched.
                    if (!_playerToPeer.ContainsKey(member.playerId)) continue;
                    foreach (Deed deed in member.deeds.Where(d => d.Open).ToList())
                        changed |= MeasurePersonalDeed(clan, member, deed, ref land, now);
                }
            }
            catch (Exception e)
            {
                // An exception ends the whole pass, but progress made before it stays and changed
                // is still returned. The log entry is limited to one per minute under its key.
                Log.ErrorSeldom("deeds/measure",
                    LocalizationRuntime.Diagnostic("diagnostic.deeds.measure_failed", new Dictionary<string, string> { ["detail"] = e.ToString() }),
                    TimeSpan.FromMinutes(1));
            }
            return changed;
        }

        bool MeasureClanDeed(Clan clan, Deed deed, ref LandLook land, long now)
        {
            // Each case reduces world state to a progress number for Advance and returns what
            // Advance returns, except where noted.
            switch (deed.Kind)
            {
                case DeedKind.Reach:
                case DeedKind.Delve:
                case DeedKind.Find:
                {
                    bool moved = false;
                    // A clan-wide place deed is measured against every online member, and any one
                    // of them standing in the right spot can move it.
                    foreach (ClanMember member in clan.members)
                        if (_playerToPeer.ContainsKey(member.playerId))
                            moved |= MeasureWhere(clan, deed, member.playerId, now);
                    return moved;
                }
                case DeedKind.Settle:
                    // Settle scores 1 when any claim or outpost of the clan lies in the target
                    // biome, otherwise 0.
                    return Advance(clan, deed, HoldsIn(clan, deed.target) ? 1 : 0, now);
                case DeedKind.Fortify:
                    // Counts player-built objects on the land whose prefab name starts with one of
                    // the sturdy prefixes.
                    return Advance(clan, deed, Land(clan, ref land).Objects.Count(z => Built(z) && Sturdy(PrefabName(z))), now);
                case DeedKind.Workshop:
                    return Advance(clan, deed, WorkshopLevel(Land(clan, ref land), deed.target), now);
                case DeedKind.Fields:
                    // Counts the target sapling together with anything it has grown into.
                    return Advance(clan, deed, Land(clan, ref land).Objects.Count(z => IsCropOf(z, deed.target)), now);
                case DeedKind.PortalRoad:
                    return Advance(clan, deed, PortalRoad(clan) ? 1 : 0, now);
                case DeedKind.Shipwright:
                    return Advance(clan, deed,
                        OwnsVehicle(clan, deed.target.Length > 0 ? new string[] { deed.target } : DeedCatalogue.Ships[DealAge(clan.age)]) ? 1 : 0, now);
                case DeedKind.SiegeWorks:
                    return Advance(clan, deed, OwnsVehicle(clan, DeedCatalogue.SiegeEngines) ? 1 : 0, now);
                case DeedKind.Banner:
                    return Advance(clan, deed,
                        StableIds.Recent("CW_ClanBanner", 30f).Any(z => z.GetString("cw_banner_clan", "") == clan.id) ? 1 : 0, now);
                case DeedKind.Stockpile:
                case DeedKind.Larder:
                case DeedKind.Apothecary:
                case DeedKind.Quiver:
                    // These four kinds share one measure: the target prefab held in chests on the
                    // land plus what online members carry.
                    return Advance(clan, deed, Hoarded(clan, Land(clan, ref land), deed.target), now);
                case DeedKind.Tame:
                    // An empty target counts every clan tame, whatever its prefab.
                    return Advance(clan, deed, ClanTames(clan).Count(z => deed.target.Length == 0 || PrefabIs(z, deed.target)), now);
                case DeedKind.Breed:
                {
                    bool added = false;
                    // Breed reads tames by the born key rather than the clan key. Each creature's
                    // uid is remembered in deed.seen, so the count never drops when a creature
                    // dies or leaves.
                    foreach (ZDO z in ClanTames(clan, true))
                    {
                        string uid = z.m_uid.ToString();
                        if (deed.seen.Contains(uid)) continue;
                        deed.seen.Add(uid);
                        added = true;
                    }
                    // The single | makes sure Advance runs, and newly seen uids report a change
                    // even if Advance itself reports none.
                    return Advance(clan, deed, deed.seen.Count, now) | added;
                }
                case DeedKind.Saddle:
                    return Advance(clan, deed,
                        ClanTames(clan).Any(z => (deed.target.Length == 0 || PrefabIs(z, deed.target)) && z.GetBool(ZDOVars.s_haveSaddleHash, false)) ? 1 : 0, now);
                case DeedKind.Stable:
                    // Counts clan tames standing on ground the clan holds, wherever that ground
                    // is.
                    return Advance(clan, deed, ClanTames(clan).Count(z => HolderOfGround(z.GetPosition()) == clan.id), now);
                case DeedKind.Arm:
                {
                    // Counts online members who wear the full set of the clamped tier; offline
                    // members never count.
                    int tier  = Tier(deed.target);
                    int armed = 0;
                    foreach (ClanMember member in clan.members)
                        if (_playerToPeer.ContainsKey(member.playerId) && DeedCatalogue.WearsSetOf(tier, Worn(member.playerId)))
                            armed++;
                    return Advance(clan, deed, armed, now);
                }
                default:
                    return false;
            }
        }

        bool MeasurePersonalDeed(Clan clan, ClanMember m, Deed deed, ref LandLook land, long now)
        {
            // Personal deeds score only the one member, and only the kinds listed here.
            switch (deed.Kind)
            {
                case DeedKind.Reach:
                case DeedKind.Delve:
                case DeedKind.Find:
                    return MeasureWhere(clan, deed, m.playerId, now);
                case DeedKind.Wear:
                    return Advance(clan, deed, DeedCatalogue.WearsSetOf(Tier(deed.target), Worn(m.playerId)) ? 1 : 0, now);
                case DeedKind.Wield:
                    return Advance(clan, deed, DeedCatalogue.WieldsOf(Tier(deed.target), Worn(m.playerId)) ? 1 : 0, now);
                case DeedKind.Cape:
                    return Advance(clan, deed, DeedCatalogue.WearsCapeOf(Tier(deed.target), Worn(m.playerId)) ? 1 : 0, now);
                case DeedKind.Belt:
                    // The set from Worn ignores case, so any casing of this prefab name matches.
                    return Advance(clan, deed, Worn(m.playerId).Contains("BeltStrength") ? 1 : 0, now);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Non-numeric targets give 0 and numbers clamp to 0–7: "9" gives 7 and "-3" gives 0.
        /// </summary>
        static int Tier(string target) => int.TryParse(target, out int t) ? Mathf.Clamp(t, 0, 7) : 0;

        // Deeds that turn on where a player stands: a biome reached, a dungeon entered, a location found.
        bool MeasureWhere(Clan clan, Deed deed, long playerId, long now)
        {
            long    peerId;
            Vector3 pos;
            // An offline player, or one with no live position, leaves the deed unchanged.
            if (!_playerToPeer.TryGetValue(playerId, out peerId) || !TryLivePosition(peerId, playerId, out pos)) return false;

            ZoneSystem zones = ZoneSystem.instance;
            switch (deed.Kind)
            {
                case DeedKind.Reach:
                {
                    // Reach counts only outdoors, where the biome under the position applies.
                    if (Character.InInterior(pos) || WorldGenerator.instance == null) return false;
                    Heightmap.Biome biome = WorldGenerator.instance.GetBiome(pos);
                    // The biome's enum name is compared with the target ignoring case, so
                    // "meadows" matches Meadows.
                    return Advance(clan, deed, string.Equals(biome.ToString(), deed.target, StringComparison.OrdinalIgnoreCase) ? 1 : 0, now);
                }
                case DeedKind.Delve:
                {
                    // Delve needs the player indoors. The location is looked up by the zone that
                    // holds the position.
                    if (!Character.InInterior(pos) || zones.m_locationInstances == null) return false;
                    ZoneSystem.LocationInstance location;
                    if (!zones.m_locationInstances.TryGetValue(ZoneSystem.GetZone(pos), out location) || location.m_location == null) return false;
                    if (!DeedCatalogue.DungeonMatches(deed.target, location.m_location.m_prefabName)) return false;
                    // The key is the location's rounded x and z, so each dungeon counts once per
                    // deed and entering it again adds nothing.
                    string key = Mathf.RoundToInt(location.m_position.x) + "," + Mathf.RoundToInt(location.m_position.z);
                    if (deed.seen.Contains(key)) return false;
                    deed.seen.Add(key);
                    // Returns true whatever Advance reports, because deed.seen itself has changed.
                    Advance(clan, deed, deed.seen.Count, now);
                    return true;
                }
                case DeedKind.Find:
                {
                    // Altar targets are skipped, and so is any player who is indoors.
                    if (DeedCatalogue.IsAltar(deed.target)) return false;
                    if (Character.InInterior(pos)) return false;
                    ZoneSystem.LocationInstance closest;
                    if (!zones.FindClosestLocation(deed.target, pos, out closest)) return false;
                    // Scores 1 while the player is within FindRadius of the nearest location of
                    // that name, measured horizontally only.
                    return Advance(clan, deed, Utils.DistanceXZ(closest.m_position, pos) <= FindRadius ? 1 : 0, now);
                }
                default:
                    return false;
            }
        }

        // The prefab names of what a player has equipped, read from his character.
        HashSet<string> Worn(long playerId)
        {
            var worn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ZDO zdo = CharacterZdo(playerId);
            // An unknown character, or a missing ObjectDB, gives an empty set rather than null.
            if (zdo == null || ObjectDB.instance == null) return worn;

            // Each slot holds the hash of an equipped item prefab. A hash of 0 means the slot is
            // empty, and a hash with no prefab is left out.
            foreach (int slot in new int[]
            {
                ZDOVars.s_helmetItem, ZDOVars.s_chestItem, ZDOVars.s_legItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem,
                ZDOVars.s_rightItem, ZDOVars.s_leftItem, ZDOVars.s_rightBackItem, ZDOVars.s_leftBackItem
            })
            {
                int hash = zdo.GetInt(slot, 0);
                if (hash == 0) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(hash);
                if (item != null) worn.Add(item.name);
            }
            return worn;
        }

        ZDO CharacterZdo(long playerId)
        {
            long peerId;
            // Offline players have no character object here.
            if (!_playerToPeer.TryGetValue(playerId, out peerId)) return null;

            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(peerId) : null;
            if (peer != null) return ZDOMan.instance?.GetZDO(peer.m_characterID);

            // When ZNet has no peer for the id, the local player's own character is used if its id
            // matches.
            Player local = Player.m_localPlayer;
            if (local != null && Compat.GetPlayerId(local) == playerId)
                return Compat.GetNView(local)?.GetZDO();
            return null;
        }

        // Everything standing within a clan's ward claims and outposts, gathered once per measuring.
        LandLook Land(Clan clan, ref LandLook land)
        {
            // The first call fills the ref slot and later calls in the same pass return it
            // unchanged.
            if (land != null) return land;
            land = new LandLook();
            // A single seen set spans every claim and outpost, so an object inside two overlapping
            // areas is listed once.
            var   seen         = new HashSet<ZDOID>();
            float wardRadius   = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            float outpostRadius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);

            // Claims and outposts are centred at their x and z, with y set to 0; Gather measures
            // distance horizontally only.
            foreach (WardClaim claim in Db.Store.claims)
                if (claim.clanId == clan.id)
                    Gather(new Vector3(claim.x, 0f, claim.z), wardRadius, land.Objects, seen);

            foreach (Outpost outpost in Db.Store.outposts)
                if (outpost.clanId == clan.id)
                    Gather(new Vector3(outpost.x, 0f, outpost.z), outpostRadius, land.Objects, seen);

            return land;
        }

        static void Gather(Vector3 centre, float radius, List<ZDO> into, HashSet<ZDOID> seen)
        {
            ZDOMan     zdoMan   = ZDOMan.instance;
            ZoneSystem zones    = ZoneSystem.instance;
            // Falls back to 64 when the zone size is unset.
            float      zoneSize = zones.m_zoneSize > 0f ? zones.m_zoneSize : 64f;
            // Zone rings to search, clamped to 1–8: a radius of 100 with 64-unit zones gives
            // ceil(1.56)=2.
            int        area     = Mathf.Clamp(Mathf.CeilToInt(radius / zoneSize), 1, 8);
            // MeasureNear and MeasureDistant are shared static buffers. They are emptied before
            // filling, and emptied again at the end so they hold no objects between calls.
            MeasureNear.Clear();
            MeasureDistant.Clear();
            try
            {
                zdoMan.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(area, area, false), MeasureNear, MeasureDistant);
            }
            catch (Exception e)
            {
                // A failed read adds nothing for this centre, and the other centres are still
                // gathered.
                Log.Warn("Could not read what stands on a clan's land: " + e.Message);
                return;
            }

            // Compares squared distances. With a radius of 30, an object at dx 20, dz 25 gives
            // 400+625=1025 > 900 and is left out.
            float r2 = radius * radius;
            foreach (List<ZDO> batch in new List<ZDO>[] { MeasureNear, MeasureDistant })
            {
                foreach (ZDO z in batch)
                {
                    if (z == null || seen.Contains(z.m_uid)) continue;
                    Vector3 p  = z.GetPosition();
                    float   dx = p.x - centre.x;
                    float   dz = p.z - centre.z;
                    if (dx * dx + dz * dz > r2) continue;
                    seen.Add(z.m_uid);
                    into.Add(z);
                }
            }
            MeasureNear.Clear();
            MeasureDistant.Clear();
        }

        /// <summary>
        /// A nonzero creator marks a player-placed object, and that is all Fortify, Workshop and
        /// the vehicle fallback count.
        /// </summary>
        static bool Built(ZDO z) => z.GetLong(ZDOVars.s_creator, 0L) != 0L;

        static string PrefabName(ZDO z)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            // Unknown prefabs give "", which matches no prefix or name.
            return prefab != null ? prefab.name : "";
        }

        static bool PrefabIs(ZDO z, string prefab) => string.Equals(PrefabName(z), prefab, StringComparison.OrdinalIgnoreCase);

        static bool Sturdy(string prefab)
        {
            // Matching is by name prefix, ignoring case.
            foreach (string prefix in DeedCatalogue.SturdyPrefixes)
                if (prefab.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Whether any of the clan's claims or outposts lies in the named biome.
        bool HoldsIn(Clan clan, string biome)
        {
            WorldGenerator world = WorldGenerator.instance;
            if (world == null) return false;

            foreach (WardClaim claim in Db.Store.claims)
            {
                if (claim.clanId != clan.id) continue;
                // The biome is read at the claim or outpost centre only, not across its radius.
                Heightmap.Biome here = world.GetBiome(claim.x, claim.z, 0.02f, false);
                if (string.Equals(here.ToString(), biome, StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (Outpost outpost in Db.Store.outposts)
            {
                if (outpost.clanId != clan.id) continue;
                Heightmap.Biome here = world.GetBiome(outpost.x, outpost.z, 0.02f, false);
                if (string.Equals(here.ToString(), biome, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // The number of built extensions around a station, or 0 when the station itself is not built on the land.
        static int WorkshopLevel(LandLook land, string station)
        {
            // The target prefab is turned into its crafting station's name; an unknown prefab or
            // one without a station gives 0.
            string name = StationNameOf(station);
            if (string.IsNullOrEmpty(name)) return 0;

            bool hasStation = false;
            int  extensions = 0;
            foreach (ZDO z in land.Objects)
            {
                if (!Built(z)) continue;
                int hash = z.GetPrefab();
                // Extensions are matched by the name of the station they extend. A forge with
                // three built forge extensions gives 3, and extensions with no built forge give 0.
                if (StationNameOfHash(hash) == name) hasStation = true;
                else if (ExtensionStationOf(hash) == name) extensions++;
            }
            return hasStation ? extensions : 0;
        }

        static string StationNameOf(string prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return null;
            // Goes through the same cached hash lookup as land objects, so target and object
            // resolve alike.
            return StationNameOfHash(prefab.GetStableHashCode());
        }

        static string StationNameOfHash(int prefab)
        {
            string name;
            // Results are cached per hash, including null for prefabs without a station. Nothing
            // is cached while the prefab can't be found, so that lookup is retried later.
            if (StationNames.TryGetValue(prefab, out name)) return name;
            GameObject      go      = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            CraftingStation station = go != null ? go.GetComponentInChildren<CraftingStation>(true) : null;
            name = station != null ? station.m_name : null;
            if (go != null) StationNames[prefab] = name;
            return name;
        }

        static string ExtensionStationOf(int prefab)
        {
            string name;
            // Same caching rule as StationNameOfHash: a null result is kept only for prefabs that
            // were found.
            if (ExtensionStations.TryGetValue(prefab, out name)) return name;
            GameObject       go        = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            StationExtension extension = go != null ? go.GetComponentInChildren<StationExtension>(true) : null;
            name = extension != null && extension.m_craftingStation != null ? extension.m_craftingStation.m_name : null;
            if (go != null) ExtensionStations[prefab] = name;
            return name;
        }

        // A sapling counts as itself and as anything it grows into.
        static bool IsCropOf(ZDO z, string sapling)
        {
            string name = PrefabName(z);
            if (string.Equals(name, sapling, StringComparison.OrdinalIgnoreCase)) return true;

            HashSet<string> grown;
            // The grown forms of each sapling name are collected once and kept, including an empty
            // set when the sapling has no Plant.
            if (!GrownOf.TryGetValue(sapling, out grown))
            {
                grown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                GameObject go    = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sapling) : null;
                Plant      plant = go != null ? go.GetComponent<Plant>() : null;
                if (plant?.m_grownPrefabs != null)
                {
                    foreach (GameObject g in plant.m_grownPrefabs)
                        if (g != null) grown.Add(g.name);
                }
                GrownOf[sapling] = grown;
            }
            return grown.Contains(name);
        }

        // How much of a prefab the clan keeps in chests on its land plus what its online members carry.
        int Hoarded(Clan clan, LandLook land, string prefab)
        {
            // The first Hoarded call in a pass totals every prefab in every chest at once, so
            // later stock deeds in the same pass only look up their prefab.
            if (!land.ChestsRead)
            {
                land.ChestsRead = true;
                foreach (ZDO z in land.Objects)
                {
                    // Ward objects and non-containers are skipped, and a container whose contents
                    // can't be read is passed over.
                    if (z.GetPrefab() == ClanWard.Hash || !PostLinks.IsContainer(z)) continue;
                    List<ItemStack> contents;
                    try
                    {
                        contents = PostInventory.Contents(z);
                    }
                    catch
                    {
                        continue;
                    }
                    if (contents == null) continue;
                    foreach (ItemStack stack in contents)
                    {
                        if (stack == null || string.IsNullOrEmpty(stack.prefab)) continue;
                        int have;
                        land.InChests.TryGetValue(stack.prefab, out have);
                        // Negative stack amounts add 0.
                        land.InChests[stack.prefab] = have + Mathf.Max(0, stack.amount);
                    }
                }
            }

            int total;
            // A prefab absent from every chest starts at 0.
            land.InChests.TryGetValue(prefab, out total);
            foreach (ClanMember member in clan.members)
            {
                if (!_playerToPeer.ContainsKey(member.playerId)) continue;
                Dictionary<string, int> pack;
                if (!land.Packs.TryGetValue(member.playerId, out pack))
                    land.Packs[member.playerId] = pack = CharacterRegistry.Carried(Db, member.playerId);
                int carried;
                if (pack.TryGetValue(prefab, out carried)) total += carried;
            }
            return total;
        }

        static void RefreshPrefabLists()
        {
            // Rebuilt when never built or when 300 seconds of real time have passed since the last
            // build.
            if (Time.realtimeSinceStartup - _prefabListsAt < 300f && _tameablePrefabs != null) return;
            _prefabListsAt     = Time.realtimeSinceStartup;
            _tameablePrefabs   = StableIds.PrefabsWith<Tameable>();
            // Any prefab with a TeleportWorld component, at any depth, counts as a portal for
            // PortalRoad.
            _deedPortalPrefabs = ZNetScene.instance != null
                ? ZNetScene.instance.m_prefabs
                    .Where(go => go != null && go.GetComponentInChildren<TeleportWorld>(true) != null)
                    .Select(go => go.name)
                    .ToList()
                : new List<string>();
        }

        /// <summary>
        /// Lazy: the tame lists are scanned only as the caller enumerates. born=true matches the
        /// born key instead of the clan key, and untamed creatures are skipped.
        /// </summary>
        IEnumerable<ZDO> ClanTames(Clan clan, bool born = false)
        {
            RefreshPrefabLists();
            foreach (string prefab in _tameablePrefabs)
            {
                foreach (ZDO z in StableIds.Recent(prefab, 30f))
                {
                    if (!z.GetBool(ZDOVars.s_tamed, false)) continue;
                    if (z.GetString(born ? ClanWars.Client.TameWar.BornKey : ClanWars.Client.TameWar.ClanKey, "") != clan.id) continue;
                    yield return z;
                }
            }
        }

        bool OwnsVehicle(Clan clan, IEnumerable<string> prefabs)
        {
            // Stops at the first object found that belongs to the clan.
            foreach (string prefab in prefabs)
                foreach (ZDO z in StableIds.Recent(prefab, 30f))
                    if (VehicleClan(z) == clan.id)
                        return true;
            return false;
        }

        string VehicleClan(ZDO z)
        {
            string clanId = z.GetString(ClanWars.Client.ClaimLock.ClanKey, "");
            // An explicit clan tag counts only while that clan exists, and the creator is then not
            // consulted.
            if (clanId.Length > 0) return Db.ById(clanId) == null ? null : clanId;
            long creator = z.GetLong(ZDOVars.s_creator, 0L);
            if (creator == 0L) return null;
            // Untagged vehicles fall back to their creator's clan, or null when the creator has
            // none.
            return Db.ByPlayer(creator)?.id;
        }

        // A portal on the clan's warded land linked to one at the clan's outpost.
        bool PortalRoad(Clan clan)
        {
            RefreshPrefabLists();
            ZDOMan zdoMan        = ZDOMan.instance;
            float  wardRadius    = Mathf.Max(1f, ModConfig.WardClaimRadius.Value);
            float  outpostRadius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
            foreach (string prefab in _deedPortalPrefabs)
            {
                foreach (ZDO portal in StableIds.Recent(prefab, 30f))
                {
                    ZDOID linked = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    // Unlinked portals, and links whose other end isn't loaded, are skipped.
                    if (linked.IsNone()) continue;
                    ZDO other = zdoMan.GetZDO(linked);
                    if (other == null) continue;
                    // Direction matters: this portal must stand in a clan ward claim and its
                    // partner at a clan outpost. A pair is therefore found when the ward-side
                    // portal is scanned.
                    bool atWard    = WardClaims.ClaimAt(Db, portal.GetPosition(), wardRadius)?.clanId == clan.id;
                    bool atOutpost = OutpostClaims.OutpostAt(Db, other.GetPosition(), outpostRadius)?.clanId == clan.id;
                    if (atWard && atOutpost) return true;
                }
            }
            return false;
        }
    }
}
