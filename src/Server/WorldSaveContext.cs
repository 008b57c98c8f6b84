/*
 * Harmony patches on the game's world save drive one Attempt per SaveWorld call through
 * WorldSaveContext. The SaveWorld prefix opens the attempt, and the ZDO or event preparation
 * postfix captures a clan snapshot into it. The worker prefix then claims it on the save thread,
 * while the chunk, OK-marker and EndSave postfixes record what was actually written. The worker
 * finalizer compares those records and hands the batch to ClanServer only when all of them agree.
 * Open attempts sit in a list guarded by Sync, and any mismatch sets a fault that keeps Blocked
 * true until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server;

using I18n = ClanWars.I18n.LocalizationRuntime;

/// <summary>
/// Verifies that the world written by an ordinary save contains exactly the
/// snapshot that was checked. Each save attempt is tracked from preparation to
/// the save worker, and its clan results are queued only when the world chunks
/// were written from the checked snapshot and the OK marker was written
/// successfully. Economic operations are blocked while a save is in progress
/// or after verification has failed.
/// </summary>
internal static class WorldSaveContext {
    private static readonly object Sync = new();
    /// <summary>
    /// Per-thread slots: _preparing is the attempt whose SaveWorld call is running on this thread,
    /// and _writing is the one the worker on this thread has claimed. An attempt's parent restores
    /// the outer attempt when SaveWorld calls nest.
    /// </summary>
    [ThreadStatic] private static Attempt _preparing;
    [ThreadStatic] private static Attempt _writing;
    /// <summary>
    /// Lets WorkerFinished tell a worker whose prefix ran but found no attempt from one whose
    /// prefix never ran at all.
    /// </summary>
    [ThreadStatic] private static bool _workerSeen;
    /// <summary>
    /// Seconds an attempt may stay open before Watch reports the save as stuck; 900 seconds is 15
    /// minutes.
    /// </summary>
    private const float StuckAfter = 900f;
    /// <summary>
    /// Counts attempts that have begun and are not yet released; Begin increments it, and Release
    /// decrements it once per attempt.
    /// </summary>
    private static int _active;
    private static volatile bool _faulted;
    private static volatile bool _hooksReady;
    private static string _faultReason;
    private static bool _faultReported;
    private static float _nextWatch;

    /// <summary>
    /// Binds ZNet's private save-thread field, or returns null when it cannot be bound, which keeps
    /// Reset from marking the hooks ready.
    /// </summary>
    private static AccessTools.FieldRef<ZNet, Thread> SaveThreadRef() {
        try { return AccessTools.FieldRefAccess<ZNet, Thread>("m_saveThread"); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Economic operations are refused until Reset has confirmed every hook, and also after any
    /// fault, while any attempt is open, or while the database needs recovery.
    /// </summary>
    internal static bool Blocked => !_hooksReady || _faulted || Volatile.Read(ref _active) != 0 ||
        (ClanServer.Instance?.Db.EconomicRecoveryRequired ?? false);
    /// <summary>
    /// True only when an open save is the sole cause of the block, so callers can tell a passing
    /// save from a lasting fault.
    /// </summary>
    internal static bool SavingOnly => _hooksReady && !_faulted && Volatile.Read(ref _active) != 0 &&
        (ClanServer.Instance?.Db.EconomicRecoveryRequired != true);

    private static void Fail(string reason) {
        // Only the first reason is kept; later failures still set the flag but leave the message
        // that explains the first cause.
        Interlocked.CompareExchange(ref _faultReason, reason, null);
        _faulted = true;
    }

    /// <summary>
    /// Main-thread report for a failure found by the save worker after an
    /// attempt context has already been released.
    /// </summary>
    internal static void ReportFault() {
        Watch();
        // The error is logged once per fault; Reset clears _faultReported so that a later fault is
        // logged again.
        if (!_faulted || _faultReported) return;
        _faultReported = true;
        Log.Error(I18n.FormatText(
            "diagnostic.worldsave.economy_paused",
            "Clan economic operations are paused because world-save verification failed: {reason}. Pending balances and receipts are retained. Check save errors and mod compatibility, correct the cause, then restart the server. Vanilla saves remain enabled.",
            new Dictionary<string, string> { ["reason"] = I18n.RenderDiagnostic(Volatile.Read(ref _faultReason)) }));
    }

    private static void Watch() {
        float now = Time.realtimeSinceStartup;
        // Checks at most every 30 seconds, and stops once a fault exists, since Fail would not
        // record a second reason.
        if (now < _nextWatch || _faulted) return;
        _nextWatch = now + 30f;
        lock (Sync) {
            foreach (var attempt in Open)
                if (attempt.startedAt > 0f && now - attempt.startedAt > StuckAfter) {
                    Fail("a world save started " + Mathf.RoundToInt((now - attempt.startedAt) / 60f) +
                         " minutes ago never finished");
                    return;
                }
        }
    }

    internal static void Reset() {
        _faulted = false; _faultReason = null; _faultReported = false;
        // The context is ready only if the save-thread field is readable and every patch below is
        // found on its target; one missing hook faults the context from the start.
        bool ready = SaveThread != null &&
            HasPatch(typeof(ZNet), "SaveWorld", typeof(WorldSaveBeginPatch), "Prefix") &&
            HasPatch(typeof(ZNet), "SaveWorld", typeof(WorldSaveBeginPatch), "Finalizer") &&
            HasPatch(typeof(ZNet), "SaveWorldThread", typeof(WorldSaveWorkerPatch), "Prefix") &&
            HasPatch(typeof(ZNet), "SaveWorldThread", typeof(WorldSaveWorkerPatch), "Finalizer") &&
            HasPatch(typeof(ZDOMan), "PrepareSave", typeof(WorldSavePreparePatch), "Postfix") &&
            HasPatch(typeof(PersistentEventSystem), "PrepareSave", typeof(WorldSaveEventsPreparedPatch), "Postfix") &&
            HasPatch(typeof(SaveSystem), "EndSave", typeof(WorldSaveCommitPatch), "Postfix") &&
            HasPatch(typeof(ZDOMan), "SaveChunks", typeof(WorldSaveChunksPatch), "Postfix") &&
            HasPatch(typeof(FileWriter), "Finish", typeof(WorldSaveMarkerPatch), "Postfix");
        _hooksReady = ready;
        if (!_hooksReady) Fail("a required world-save verification patch is missing");
    }

    /// <summary>
    /// Picks the patch list that matches the hook name and compares patch methods by identity, so a
    /// same-named hook from another patch class does not count.
    /// </summary>
    private static bool HasPatch(Type target, string method, Type patch, string hook) {
        var original = AccessTools.Method(target, method);
        var info = original == null ? null : Harmony.GetPatchInfo(original);
        if (info == null) return false;
        var expected = AccessTools.Method(patch, hook);
        var patches = hook == "Prefix" ? info.Prefixes :
            hook == "Finalizer" ? info.Finalizers : info.Postfixes;
        foreach (var candidate in patches)
            if (candidate.PatchMethod == expected) return true;
        return false;
    }

    /// <summary>
    /// runs is the __runOriginal seen by the last prefix; when SaveWorld is skipped, no revisions
    /// are recorded.
    /// </summary>
    internal static Attempt Begin(ZNet net, bool runs) {
        var attempt = new Attempt {
            net = net, owner = ClanServer.Instance, parent = _preparing,
            startedAt = Time.realtimeSinceStartup
        };
        // The counter and the Open entry are set before anything can throw, so a later Release
        // always has something to undo.
        Interlocked.Increment(ref _active);
        _preparing = attempt;
        lock (Sync) Open.Add(attempt);
        try {
            // The save thread seen before SaveWorld runs lets PreparedFinished tell whether this
            // call launched a new worker.
            attempt.threadBefore = SaveThread(net);
            var man = ZDOMan.instance;
            // When the original runs, record the data revision of each object
            // the save must cover, so a change during preparation is detected.
            if (runs && attempt.owner != null && man != null) {
                attempt.revisions = new Dictionary<ZDOID, uint>();
                foreach (var id in attempt.owner.WorldSaveTargets()) {
                    var zdo = man.GetZDO(id);
                    if (zdo != null) attempt.revisions[id] = zdo.DataRevision;
                }
            }
        }
        catch (Exception e) { attempt.invalid = true; Fail("snapshot isolation failed: " + e.Message); }
        // A failed snapshot still returns the attempt, marked invalid, so the SaveWorld finalizer
        // can release it.
        return attempt;
    }

    /// <summary>
    /// Off SaveWorld's own thread, this searches Open from its end for the newest attempt that has
    /// returned and was launched or claimed, and that is not yet prepared or invalid.
    /// </summary>
    private static Attempt Preparing(ZNet net) {
        if (_preparing != null) return _preparing;
        lock (Sync)
            for (int i = Open.Count - 1; i >= 0; i--) {
                var attempt = Open[i];
                if (attempt.net == net && attempt.returned && !attempt.prepared &&
                    !attempt.invalid && (attempt.launched || attempt.claimed)) return attempt;
            }
        return null;
    }

    internal static void Prepared(ZDOMan man) {
        var attempt = Preparing(ZNet.instance);
        if (attempt == null) { Fail("a world snapshot has no matching preparation context"); return; }
        // A second preparation makes the snapshot ambiguous, so only this attempt is invalidated
        // and its receipts are not queued; the whole context is not faulted.
        if (attempt.zdoPrepared || attempt.prepared) {
            attempt.invalid = true;
            Log.Warn("A world save was prepared twice; its clan receipts wait for the next save.");
            return;
        }
        // Marks that the snapshot came from the game's own ZDO preparation. WorkerFinished later
        // requires that the game wrote the chunks in exactly this case.
        attempt.zdoPrepared = true;
        try {
            if (attempt.owner != null)
                attempt.batch = attempt.owner.CaptureWorldSave(WorldSaveSnapshot
                    .Capture(man, attempt.owner.WorldSaveTargets()), false, null);
            // Set under Sync because Preparing reads this flag while holding that lock.
            lock (Sync) attempt.prepared = true;
        }
        catch (Exception e) { attempt.invalid = true; Fail("snapshot isolation failed: " + e.Message); }
    }

    /// <summary>
    /// Captures the snapshot after the event save when the ZDO preparation hook
    /// did not already do so, checked against the revisions recorded at Begin.
    /// </summary>
    internal static void EventsPrepared() {
        var attempt = Preparing(ZNet.instance);
        // This is only the fallback path: it is skipped once the ZDO hook has captured a snapshot,
        // or once the attempt is invalid.
        if (attempt == null || attempt.invalid || attempt.zdoPrepared || attempt.prepared) return;
        try {
            if (attempt.owner != null)
                attempt.batch = attempt.owner.CaptureWorldSave(WorldSaveSnapshot
                    .CaptureLive(ZDOMan.instance, attempt.revisions), true, attempt.revisions);
            lock (Sync) attempt.prepared = true;
        }
        catch (Exception e) { attempt.invalid = true; Fail("snapshot isolation failed: " + e.Message); }
    }

    /// <summary>
    /// Runs from SaveWorld's finalizer on the thread that called Begin, and restores the outer
    /// attempt for nested calls.
    /// </summary>
    internal static void PreparedFinished(Attempt attempt, Exception error) {
        if (attempt == null) return;
        _preparing = attempt.parent;
        lock (Sync) {
            attempt.returned = true;
            if (error != null) {
                attempt.invalid = true;
                Fail("world-save preparation or worker launch failed: " + error.Message);
                // An attempt that its worker has already claimed is left for WorkerFinished to
                // release.
                if (!attempt.claimed) Release(attempt);
                return;
            }
            Thread launched = null;
            try { launched = SaveThread(attempt.net); } catch (Exception) { }
            // A worker counts as launched only when the field now holds a different thread object
            // than before SaveWorld ran. Otherwise nothing will claim the attempt, so it is
            // released here.
            attempt.launched = launched != null && !ReferenceEquals(launched, attempt.threadBefore);
            if (!attempt.claimed && !attempt.launched) Release(attempt);
        }
    }

    /// <summary>
    /// Runs on the worker thread when SaveWorldThread starts.
    /// </summary>
    internal static Attempt WorkerStarted(ZNet net) {
        _workerSeen = true;
        lock (Sync) {
        Attempt attempt = null;
        foreach (var candidate in Open)
            if (candidate.net == net && !candidate.claimed && candidate.returned && candidate.launched) {
                attempt = candidate;
                break;
            }
        // A worker may start before SaveWorld has returned; only such an open
        // attempt on the same ZNet is accepted as a fallback.
        if (attempt == null)
            for (int i = Open.Count - 1; i >= 0; i--)
                if (Open[i].net == net && !Open[i].claimed && !Open[i].returned) {
                    attempt = Open[i];
                    break;
                }
        // This null reaches WorkerFinished as its state, and _workerSeen keeps it from being
        // reported a second time.
        if (attempt == null) {
            Fail("a world-save worker has no matching snapshot");
            return null;
        }
        attempt.claimed = true;
        _writing = attempt;
        return attempt;
        }
    }

    internal static void Ended(bool success) {
        var attempt = _writing;
        if (attempt == null) return;
        // EndSave may report only once per claimed attempt; a second result makes the outcome
        // ambiguous.
        if (attempt.result != null) {
            attempt.invalid = true;
            Fail("a world-save attempt received multiple completion results");
            return;
        }
        attempt.result = success;
    }

    internal static void WriterFinished(FileWriter writer) {
        var attempt = _writing;
        if (attempt == null) return;
        try {
            if (WriterPath == null) throw new MissingFieldException("FileWriter.m_path");
            // Only the writer of the main OK-marker file counts, matched by file name; other
            // writers that finish on this thread are ignored.
            if (System.IO.Path.GetFileName(WriterPath.GetValue(writer) as string) == SaveSystem.MainOKFileName(false))
                attempt.markerWritten = writer.Status == FileWriter.WriterStatus.Finished;
        }
        catch (Exception error) { attempt.invalid = true; Fail("save-marker verification failed: " + error.Message); }
    }

    internal static void ChunksWritten(bool byGame) {
        var attempt = _writing;
        if (attempt == null) return;
        // byGame is the __runOriginal seen by the last postfix, so false means another patch
        // replaced the chunk write.
        attempt.chunksSeen = true; attempt.vanillaChunks = byGame;
    }

    internal static void WorkerFinished(Attempt attempt, Exception error) {
        _writing = null;
        // Cleared so that the next worker on this thread starts fresh.
        bool seen = _workerSeen; _workerSeen = false;
        if (attempt == null && !seen) { Fail("a world-save worker ran without its verification"); return; }
        if (attempt == null) return;
        try {
            if (error != null) { attempt.invalid = true; Fail("world-save worker failed: " + error.Message); }
            // A result without a finished preparation means the worker wrote data that no snapshot
            // describes.
            if (attempt.result != null && !attempt.prepared && !attempt.invalid)
                { attempt.invalid = true; Fail("world-save preparation or worker launch failed"); }
            // This faults the context without invalidating the attempt. The batch is still
            // dropped, because the queue check below requires markerWritten.
            if (attempt.result == true && !attempt.markerWritten)
                Fail("the world save reported success without a verified successful OK-marker write");
            // Chunk writing must match the capture path: game-written chunks need a snapshot from
            // the ZDO hook, and replaced chunks need one from the live event fallback.
            if (attempt.result == true && attempt.prepared && !attempt.invalid &&
                (!attempt.chunksSeen || attempt.vanillaChunks != attempt.zdoPrepared)) {
                attempt.invalid = true; Fail("the world was written from a different snapshot than the one checked");
            }
            // Every condition is checked together, including the shared fault, so a failure in any
            // attempt withholds this batch.
            if (error == null && !attempt.invalid && !_faulted && attempt.prepared &&
                attempt.result == true && attempt.markerWritten && attempt.batch != null)
                ClanServer.QueueWorldSaveResult(attempt.batch);
        } finally { Release(attempt); }
    }

    private static void Release(Attempt attempt) {
        // Interlocked.Exchange makes release happen once, so _active cannot drop twice when both
        // finalizers reach the same attempt.
        if (Interlocked.Exchange(ref attempt.released, 1) != 0) return;
        lock (Sync) Open.Remove(attempt);
        Interlocked.Decrement(ref _active);
    }

    private static readonly List<Attempt> Open = new();
    /// <summary>
    /// Bound once when the class loads. A null SaveThread keeps Reset from marking the hooks ready,
    /// and a null WriterPath faults WriterFinished.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNet, Thread> SaveThread = SaveThreadRef();
    private static readonly FieldInfo WriterPath = AccessTools.Field(typeof(FileWriter), "m_path");

    /// <summary>
    /// Tracks one SaveWorld call from preparation to the worker; its volatile flags are set on one
    /// thread and read on another.
    /// </summary>
    internal sealed class Attempt {
        internal ZNet net;
        internal ClanServer owner;
        internal Attempt parent;
        internal Thread threadBefore;
        internal Dictionary<ZDOID, uint> revisions;
        internal ClanServer.DeliverySaveBatch batch;
        internal volatile bool prepared, zdoPrepared, claimed, returned, launched;
        internal volatile bool invalid, markerWritten;
        /// <summary>
        /// Stays null until EndSave reports, which lets Ended spot a second report.
        /// </summary>
        internal bool? result;
        internal bool chunksSeen, vanillaChunks;
        internal float startedAt;
        /// <summary>
        /// An int rather than a bool so that Interlocked.Exchange can swap it.
        /// </summary>
        internal int released;
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorld))]
internal static class WorldSaveBeginPatch {
    /// <summary>
    /// Priority.Last makes __runOriginal reflect any earlier prefix that chose to skip SaveWorld.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(ZNet __instance, bool __runOriginal, out WorldSaveContext.Attempt __state) {
        __state = WorldSaveContext.Begin(__instance, __runOriginal);
    }

    /// <summary>
    /// Returning __exception unchanged leaves the game's own exception flow as it was.
    /// </summary>
    private static Exception Finalizer(Exception __exception, WorldSaveContext.Attempt __state) {
        WorldSaveContext.PreparedFinished(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
internal static class WorldSaveWorkerPatch {
    private static void Prefix(ZNet __instance, out WorldSaveContext.Attempt __state) {
        __state = WorldSaveContext.WorkerStarted(__instance);
    }

    private static Exception Finalizer(Exception __exception, WorldSaveContext.Attempt __state) {
        WorldSaveContext.WorkerFinished(__state, __exception);
        return __exception;
    }
}

[HarmonyPatch(typeof(ZDOMan), "SaveChunks")]
internal static class WorldSaveChunksPatch {
    /// <summary>
    /// Priority.Last makes __runOriginal reflect whether any earlier prefix skipped the game's
    /// chunk write.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(bool __runOriginal) { WorldSaveContext.ChunksWritten(__runOriginal); }
}

[HarmonyPatch(typeof(FileWriter), nameof(FileWriter.Finish))]
internal static class WorldSaveMarkerPatch {
    private static void Postfix(FileWriter __instance) { WorldSaveContext.WriterFinished(__instance); }
}

[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave))]
internal static class WorldSaveCommitPatch {
    /// <summary>
    /// writeOK is EndSave's own argument, and it is recorded as the save's result.
    /// </summary>
    private static void Postfix(bool writeOK) { WorldSaveContext.Ended(writeOK); }
}

[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
internal static class WorldSavePreparePatch {
    /// <summary>
    /// Priority.First runs the capture before other postfixes on PrepareSave.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Postfix(ZDOMan __instance) { WorldSaveContext.Prepared(__instance); }
}

[HarmonyPatch(typeof(PersistentEventSystem), nameof(PersistentEventSystem.PrepareSave))]
internal static class WorldSaveEventsPreparedPatch {
    [HarmonyPriority(Priority.First)]
    private static void Postfix() { WorldSaveContext.EventsPrepared(); }
}
