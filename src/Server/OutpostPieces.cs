using System;
using System.Collections.Generic;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server;

// Keeps the piece count of each Clan Outpost in step with what stands on it.
// A piece built inside an outpost counts against that outpost's limit; one built
// on ground held by another clan is taken down and its builder is told.
public static class OutpostPieces {
    // Whether a prefab is a player-built piece that counts, looked up once per prefab.
    private static readonly Dictionary<int, bool> Countable = new();

    // Whether a prefab is a cart or a ship, which are never counted.
    private static readonly Dictionary<int, bool> Vehicles = new();

    /// <summary>
    /// A piece counts only when a player created it, its prefab is a piece, and it is neither a
    /// cart nor a ship.
    /// </summary>
    public static bool Counts(ZDO zdo) =>
        Built(zdo) && !IsVehicle(zdo.GetPrefab());

    private static bool Built(ZDO zdo) =>
        zdo != null && zdo.GetLong(ZDOVars.s_creator) != 0L && Counts(zdo.GetPrefab());

    private static bool IsVehicle(int prefabHash) {
        if (prefabHash == 0) return false;
        if (Vehicles.TryGetValue(prefabHash, out bool known)) return known;
        var scene = ZNetScene.instance;
        if (scene == null) return false;
        var prefab = scene.GetPrefab(prefabHash);
        bool vehicle = prefab != null && (prefab.GetComponent<Vagon>() != null
            || prefab.GetComponent<Ship>() != null);
        Vehicles[prefabHash] = vehicle;
        return vehicle;
    }

    /// <summary>
    /// The clan ward and outpost flag are never cached, because whether they count depends on
    /// IsAvailable, which can change; other prefabs are looked up once.
    /// </summary>
    private static bool Counts(int prefabHash) {
        if (prefabHash == 0) return false;
        bool always = prefabHash == ClanWard.Hash || prefabHash == ClanOutpostFlag.Hash;
        if (!always && Countable.TryGetValue(prefabHash, out bool known)) return known;
        var scene = ZNetScene.instance;
        // Without a scene nothing is cached, so the lookup is tried again once the scene exists.
        if (scene == null) return false;
        var prefab = scene.GetPrefab(prefabHash);
        bool countable = prefab != null && prefab.GetComponent<Piece>() != null &&
                         !(ClanWard.IsAvailable && prefabHash == ClanWard.Hash) &&
                         !(ClanOutpostFlag.IsAvailable && prefabHash == ClanOutpostFlag.Hash);
        if (!always) Countable[prefabHash] = countable;
        return countable;
    }

    // What stands on the ground now, counted from the zones around the centre.
    // Pieces that have arrived but are not yet settled are left out, so they
    // are not counted twice.
    public static int CountStanding(Vector3 centre, float radius) =>
        TryCountStanding(centre, radius, out int n) ? n : 0;

    private static bool TryCountStanding(Vector3 centre, float radius, out int n) {
        n = 0;
        var man = ZDOMan.instance;
        var zones = ZoneSystem.instance;
        if (man == null || zones == null) return false;
        float size = zones.m_zoneSize > 0f ? zones.m_zoneSize : 64f;
        // The search reaches whole zones, at least one and at most eight: a radius of 100 with
        // 64-unit zones reaches 2 zones each way.
        int reach = Mathf.Clamp(Mathf.CeilToInt(radius / size), 1, 8);
        Near.Clear();
        Distant.Clear();
        try {
            // Near and Distant are shared lists, cleared before the search so stale results never
            // add to the count.
            man.FindSectorObjects(ZoneSystem.GetZone(centre),
                new SimulationDistance(reach, reach, false), Near, Distant);
        }
        catch (Exception e) {
            Log.Warn("Could not count what stands on a Clan Outpost: " + e.Message);
            return false;
        }
        n = Count(Near, centre, radius) + Count(Distant, centre, radius);
        Near.Clear();
        Distant.Clear();
        return true;
    }

    // Set once the recorded counts have been checked against the world.
    private static bool _recounted;

    /// <summary>
    /// The flag is set before counting, so a failed count is not retried until Forget clears it;
    /// the remaining outposts keep their recorded counts.
    /// </summary>
    private static void Recount(ClanDatabase db) {
        _recounted = true;
        float radius = Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value);
        foreach (var outpost in db.Store.outposts) {
            if (!TryCountStanding(new Vector3(outpost.x, outpost.y, outpost.z), radius,
                    out int n)) return;
            if (n == outpost.pieces) continue;
            Log.Info($"{(string.IsNullOrEmpty(outpost.name) ? "A Clan Outpost" : outpost.name)} counted again: " +
                     $"{n} piece(s) stand on it, {outpost.pieces} were recorded.");
            outpost.pieces = n;
            db.Dirty = true;
        }
    }

    private static int Count(List<ZDO> zdos, Vector3 centre, float radius) {
        int n = 0;
        float limit = radius * radius;
        foreach (var zdo in zdos) {
            // Pieces waiting in Arrived are skipped because Settle adds them itself; counting them
            // here would count them twice.
            if (!Counts(zdo) || Arrived.Contains(zdo.m_uid)) continue;
            var at = zdo.GetPosition();
            float dx = at.x - centre.x, dz = at.z - centre.z;
            // Distance is taken on the ground plane only, so height does not move a piece in or
            // out of the territory.
            if (dx * dx + dz * dz <= limit) n++;
        }
        return n;
    }

    // Objects that arrived since the last Settle, and those that left recently.
    private static readonly HashSet<ZDOID> Arrived = new();
    /// <summary>
    /// Departed remembers each destroyed object for DepartedKeptSeconds, so a second destroy report
    /// for the same object does not take a second piece off the count.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> Departed = new();
    private static readonly List<ZDOID> Expired = new();
    private static readonly List<ZDO> Near = new(), Distant = new();

    private const float DepartedKeptSeconds = 10f;

    public static void Arriving(ZDOID id) {
        var server = ClanServer.Instance;
        // Nothing is queued while the database is unreadable or awaiting economic recovery, or
        // while no outpost or claim exists, since Settle would have nothing to check it against.
        if (server == null || server.Db.Unreadable || server.Db.EconomicRecoveryRequired) return;
        bool recorded = server.Db.Store.outposts.Count > 0 || server.Db.Store.claims.Count > 0;
        if (!recorded) return;
        if (!id.IsNone()) Arrived.Add(id);
    }

    // An object was destroyed: release any claim it held, and take a counted
    // piece off the outpost it stood on.
    public static void Leaving(ZDO zdo) {
        var server = ClanServer.Instance;
        if (server == null || server.Db.EconomicRecoveryRequired || zdo == null) return;
        // A repeated report for an object already handled, including one taken down by Take, is
        // ignored.
        if (Departed.ContainsKey(zdo.m_uid)) return;
        Departed[zdo.m_uid] = Time.realtimeSinceStartup;
        // A piece kept as broken in a raid still holds its claim; both releases use a
        // non-short-circuit OR so each is always tried.
        bool claimReleased = server.KeepBrokenInRaid(zdo)
            ? false
            : OutpostClaims.Released(server.Db, zdo) | WardClaims.Released(server.Db, zdo);
        if (claimReleased) server.PushNow();
        if (!Counts(zdo)) return;
        server.NotePieceBroken(zdo);
        // A piece that was destroyed before Settle counted it was never added, so it is only
        // dropped from Arrived.
        if (Arrived.Remove(zdo.m_uid)) return;
        var outpost = CampAt(server.Db, zdo.GetPosition());
        // The count never goes below zero, even when the recorded count had drifted low.
        if (outpost == null || outpost.pieces <= 0) return;
        outpost.pieces--;
        server.Db.Dirty = true;
    }

    // Handles everything that arrived since the last call. A piece raised on
    // another clan's ground is taken down; one raised inside an outpost is
    // counted, or taken down when the outpost is already at its limit.
    public static void Settle(ClanDatabase db, Action<Clan, string> notify = null) {
        // Old departures are dropped first, and the one-time recount runs before new arrivals are
        // added, so they are not counted twice.
        ForgetDeparted();
        if (!_recounted) Recount(db);
        bool recorded = db.Store.outposts.Count > 0 || db.Store.claims.Count > 0;
        if (!recorded) {
            Arrived.Clear();
            return;
        }
        // Arrivals are read by id now, so an object destroyed since it arrived has no ZDO and is
        // skipped.
        if (Arrived.Count == 0) return;
        var man = ZDOMan.instance;
        var warnedDestroyed = new HashSet<string>();
        var warnedTakenDown = new HashSet<long>();
        foreach (var id in Arrived) {
            var zdo = man?.GetZDO(id);
            if (!Built(zdo)) continue;
            if (Trespassing(db, zdo, out long builder, out var holder)) {
                // Each builder is warned once per Settle, however many of their pieces are taken
                // down.
                if (warnedTakenDown.Add(builder)) {
                    var at = zdo.GetPosition();
                    Log.Info($"A piece raised by {(db.ByPlayer(builder) is Clan who ? $"[{who.tag}] " : "a clanless player ")}{builder} " +
                             $"on [{holder.tag}]'s land at {Mathf.RoundToInt(at.x)}, {Mathf.RoundToInt(at.z)} was taken down.");
                    ClanServer.Instance?.TellPlayer(builder,
                        $"<color=orange>This land is claimed by [{holder.tag}]. What you built on it was taken down.</color>");
                }
                Take(zdo);
            } else if (Counts(zdo) && CampAt(db, zdo.GetPosition()) is Outpost there) {
                var clan = db.ById(there.clanId);
                int limit = ModConfig.OutpostPieceLimit(clan);
                // A limit of zero or less means no limit. With a limit of 200 and 200 recorded,
                // the 201st piece is taken down.
                if (limit > 0 && there.pieces >= limit) {
                    var name = string.IsNullOrEmpty(there.name) ? "A Clan Outpost" : there.name;
                    // Each full outpost is reported once per Settle.
                    if (warnedDestroyed.Add(there.uid.ToString())) {
                        Log.Info($"A piece raised on {name} went past its limit of {limit} and was taken down.");
                        if (clan != null)
                            notify?.Invoke(clan,
                                $"<color=orange>{name} is full at {limit} pieces. " +
                                "Nothing more can be built there.</color>");
                    }
                    Take(zdo);
                    continue;
                }
                there.pieces++;
                db.Dirty = true;
            }
        }
        Arrived.Clear();
    }

    private static void ForgetDeparted() {
        if (Departed.Count == 0) return;
        float now = Time.realtimeSinceStartup;
        foreach (var pair in Departed)
            if (now - pair.Value > DepartedKeptSeconds) Expired.Add(pair.Key);
        foreach (var id in Expired) Departed.Remove(id);
        Expired.Clear();
    }

    public static void Forget() {
        Arrived.Clear();
        Departed.Clear();
        Expired.Clear();
        _recounted = false;
    }

    // The outpost whose flag's territory covers the given point, if any.
    private static Outpost CampAt(ClanDatabase db, Vector3 at) =>
        OutpostClaims.OutpostAt(db, at, Mathf.Max(1f, ModConfig.ClanOutpostFlagTerritoryClaim.Value));

    // True when the ground is held by a clan the builder does not belong to.
    private static bool Trespassing(ClanDatabase db, ZDO zdo, out long builder, out Clan holder) {
        builder = zdo.GetLong(ZDOVars.s_creator);
        holder = null;
        // Ground with no holder, or a holder missing from the database, is never trespassing; a
        // clanless builder on held ground always is.
        string owner = ClanServer.Instance?.HolderOfGround(zdo.GetPosition());
        if (owner == null) return false;
        holder = db.ById(owner);
        if (holder == null) return false;
        return db.ByPlayer(builder)?.id != owner;
    }

    // Destroys the piece; it is marked as departed so Leaving does not handle it again.
    private static void Take(ZDO zdo) {
        // The piece is marked before destruction so the Leaving that follows returns early and the
        // count is not lowered for a piece that was never added.
        Departed[zdo.m_uid] = Time.realtimeSinceStartup;
        try {
            // The server takes ownership first so that it may destroy the object.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
        catch (Exception e) { Log.Warn("Could not take down a piece: " + e.Message); }
    }
}
