/*
 * Drives container inventory changes as a two-step ledger: each transaction is first saved in the
 * clan database, then applied to a container's ZDO by replacing its item bytes (checked against a
 * pinned preimage) with a postimage and adding a receipt string. Containers are found by a GUID
 * identity stored on the ZDO, looked up through a per-frame index of every loaded world object.
 * Load audits all receipts in the world once, then rolls each transaction forward by applying,
 * settling through a caller continuation, abandoning or forgetting it. After a world save, Capture
 * compares the snapshot with the ledger, Acknowledge settles or compacts what that save covered,
 * and Cleanup strips receipts from containers. Any inconsistency calls RequireEconomicRecovery,
 * which makes Ready false and stops the later steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;

namespace ClanWars.Server
{
    // An application-level completion receipt in the container's own inventory data. Durable
    // stores are never rolled back, only rolled forward, so a missed prepared state replays and
    // a persisted receipt can never repeat its one-time item for either container.
    internal sealed class InventoryJournal
    {
        /// <summary>
        /// IdentityKey holds a GUID in "N" format (32 hex digits). ReceiptsKey holds
        /// newline-separated receipts kept in ordinal sort order.
        /// </summary>
        internal const string IdentityKey = "ClanWars_InventoryIdentity";
        internal const string ReceiptsKey = "ClanWars_InventoryReceipts";

        private readonly Model.ClanDatabase _db;
        /// <summary>
        /// _reservation must confirm a transaction's exclusive reservation during the Load audit
        /// and in Prepare. _abandon is optional, and when it is null, Abandon blocks instead of
        /// calling transfers off.
        /// </summary>
        private readonly Func<Model.InventoryTransaction, bool> _reservation;
        private readonly Action<Model.InventoryTransaction> _abandon;
        /// <summary>
        /// _scanned marks a passed world audit so retries skip it. _loaded marks a finished
        /// roll-forward, after which Load just reports Ready.
        /// </summary>
        private bool _loaded, _scanned;
        internal bool Ready { get { return _loaded && !_db.Unreadable && !_db.EconomicRecoveryRequired; } }
        // Only application receipts are retained; unrelated data from other mods or the vanilla
        // game is never mirrored into the journal.
        private readonly HashSet<string> _loadedReceipts = new HashSet<string>();
        /// <summary>
        /// Holds ids of CleanupPending transactions whose receipt was not found by the audit. Load
        /// can drop these from the ledger.
        /// </summary>
        private readonly HashSet<string> _loadedCompacted = new HashSet<string>();
        private readonly Dictionary<string, List<ZDO>> _byIdentity = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        /// <summary>
        /// A value of -1 never equals a frame count, so it forces the next IdentityIndex call to
        /// rebuild.
        /// </summary>
        private int _byIdentityFrame = -1;
        /// <summary>
        /// Maps a transaction id to the ZDOID that Find last returned for it, with ZDOID.None
        /// meaning the target was missing. Cleanup uses this to skip or shortcut lookups.
        /// </summary>
        private readonly Dictionary<string, ZDOID> _lastFound = new Dictionary<string, ZDOID>(StringComparer.Ordinal);

        internal InventoryJournal(Model.ClanDatabase db, Func<Model.InventoryTransaction, bool> reservation,
            Action<Model.InventoryTransaction> abandon = null) { _db = db; _reservation = reservation; _abandon = abandon; }

        /// <summary>
        /// Receipts are scoped to the ledger's world and generation. For example, world 7,
        /// generation 3 and id "ab12" give "cwtx/1/7/3/ab12". A receipt written under another world
        /// or generation matches no ledger entry and fails the Load audit.
        /// </summary>
        internal string Receipt(Model.InventoryTransaction transaction)
        {
            return "cwtx/1/" + _db.Store.ledgerWorld.ToString(CultureInfo.InvariantCulture) + "/"
                + _db.Store.ledgerGeneration + "/" + transaction.id;
        }

        private Dictionary<ZDOID, ZDO> WorldObjects()
        {
            // A null return means the full object set is unavailable. Each caller treats that as
            // not ready, or as a block.
            if (ZDOMan.instance == null) return null;
            // State recovery needs every ZDO rather than the saved subset, and a ZDOMan
            // instance has no enumeration API. m_objectsByID is its loaded-world index.
            return AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(ZDOMan.instance)
                as Dictionary<ZDOID, ZDO>;
        }

        /// <summary>
        /// Always returns false, so callers can return it directly after raising recovery.
        /// </summary>
        private bool Block(string reason) { _db.RequireEconomicRecovery(reason); return false; }
        /// <summary>
        /// Forces a durable save. A failed save blocks the economy and returns false.
        /// </summary>
        private bool Persist() { return _db.Save(true) || Block("an inventory ledger transition could not be saved durably"); }

        // Cached per frame so ordinary container scans do not become quadratic with world size and open chests.
        private Dictionary<string, List<ZDO>> IdentityIndex()
        {
            // Repeated calls within one frame reuse the index. Prepare calls ForgetIdentityIndex
            // after writing a new identity, so the rebuilt index includes it in the same frame.
            if (_byIdentityFrame == UnityEngine.Time.frameCount) return _byIdentity;
            var all = WorldObjects();
            if (all == null) return null;
            _byIdentity.Clear();
            foreach (var z in all.Values)
            {
                if (z == null) continue;
                string id = z.GetString(IdentityKey, "");
                if (id.Length == 0) continue;
                List<ZDO> zs;
                // Every holder of an identity is kept, so Find can detect duplicates instead of
                // picking one.
                if (!_byIdentity.TryGetValue(id, out zs)) _byIdentity[id] = zs = new List<ZDO>(1);
                zs.Add(z);
            }
            _byIdentityFrame = UnityEngine.Time.frameCount;
            return _byIdentity;
        }
        private void ForgetIdentityIndex() { _byIdentityFrame = -1; }

        /// <summary>
        /// Fast path for Cleanup: the cached ZDOID is accepted only if that ZDO is still
        /// persistent, has the transaction's prefab and carries its non-empty identity. Otherwise
        /// it returns null and the caller falls back to Find.
        /// </summary>
        private ZDO LastFound(Model.InventoryTransaction transaction)
        {
            ZDOID uid;
            if (ZDOMan.instance == null || !_lastFound.TryGetValue(transaction.id ?? "", out uid)) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            return zdo != null && zdo.Persistent && zdo.GetPrefab() == transaction.containerPrefab
                && !string.IsNullOrEmpty(transaction.containerIdentity)
                && zdo.GetString(IdentityKey, "") == transaction.containerIdentity ? zdo : null;
        }

        /// <summary>
        /// Like Find, but a missing target also blocks. Prepare uses this because a target it has
        /// just tagged must exist.
        /// </summary>
        internal ZDO Resolve(Model.InventoryTransaction transaction)
        {
            bool missing;
            ZDO found = Find(transaction, out missing);
            if (missing) Block("an inventory transaction target is missing");
            return found;
        }

        // Presence and uniqueness, waiting on neither an initiated world nor a complete audit.
        internal ZDO Find(Model.InventoryTransaction transaction, out bool missing)
        {
            // The cache entry is cleared first, so a blocked lookup leaves no stale ZDOID for
            // Cleanup.
            missing = false;
            string id = transaction.id ?? "";
            _lastFound.Remove(id);
            var index = IdentityIndex();
            if (index == null) { Block("the full inventory identity index is unavailable"); return null; }
            List<ZDO> found;
            // A null identity is looked up as "", which the index never holds because empty
            // identities are skipped, so such a transaction is always reported missing.
            if (!index.TryGetValue(transaction.containerIdentity ?? "", out found) || found.Count == 0)
            {
                missing = true;
                if (id.Length > 0) _lastFound[id] = ZDOID.None;
                return null;
            }
            // Callers tell outcomes apart by a null result: with missing false it means the ledger
            // is blocked, while with missing true the target is simply gone.
            ZDO zdo = found [0];
            // A fresh guid should be unique; a duplicate or re-prefabbed container cannot have an exactly-once receipt.
            if (found.Count > 1 || !zdo.Persistent || zdo.GetPrefab() != transaction.containerPrefab)
            { Block("an inventory transaction target has a duplicate identity or a different prefab"); return null; }
            if (id.Length > 0) _lastFound[id] = zdo.m_uid;
            return zdo;
        }

        // Missing targets are skipped; an unresolvable one ends the enumeration.
        internal IEnumerable<ZDOID> Targets()
        {
            // Because this is an iterator, these checks and every Find run only when the caller
            // enumerates, not when Targets is called.
            if (_db.Unreadable || _db.EconomicRecoveryRequired || !ClanServer.WorldLoaded) yield break;
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions)
            {
                bool missing;
                ZDO found = Find(transaction, out missing);
                if (missing) continue;
                if (found == null) break;
                yield return found.m_uid;
            }
        }

        // Only these purposes can be called off together with their reservation when their
        // container cannot complete the transfer.
        private static bool Abandonable(Model.InventoryTransaction transaction)
        {
            // Other purposes cannot be called off: Abandon blocks with the caller's fallback
            // reason instead.
            return transaction.purpose == "trade-proposer"
                || transaction.purpose == "trade-accepter"
                || transaction.purpose == "return-credit"
                || transaction.purpose == "gold-deposit";
        }

        /// <summary>
        /// The transaction is called off only after _abandon runs without throwing. It is then
        /// removed from the ledger, which is persisted, and the result is true only if that save
        /// succeeds. A null callback, an unlisted purpose or an exception blocks with the otherwise
        /// reason.
        /// </summary>
        private bool Abandon(Model.InventoryTransaction transaction, string reason, string otherwise)
        {
            if (_abandon == null || !Abandonable(transaction)) return Block(otherwise);
            try { _abandon(transaction); }
            catch (Exception) { return Block(otherwise); }
            _db.Store.inventoryTransactions.Remove(transaction);
            _lastFound.Remove(transaction.id ?? "");
            _db.Dirty = true;
            Util.Log.Warn("A pending " + transaction.purpose + " chest transfer for " + transaction.parentId + " was called off: "
                + reason + ". Nothing left or entered the chest.");
            return Persist();
        }

        /// <summary>
        /// Drops a transaction without any callback. Load uses it for Settled or CleanupPending
        /// entries whose container is gone and whose receipt was not seen in the audit.
        /// </summary>
        private bool Forget(Model.InventoryTransaction transaction)
        {
            _db.Store.inventoryTransactions.Remove(transaction);
            _lastFound.Remove(transaction.id ?? "");
            _db.Dirty = true;
            return Persist();
        }

        /// <summary>
        /// Empty entries are dropped, so an absent or empty receipts field gives an empty set.
        /// </summary>
        private static HashSet<string> Receipts(ZDO target)
        {
            return new HashSet<string>((target.GetString(ReceiptsKey, "") ?? "")
                .Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries));
        }

        private bool Valid(Model.InventoryTransaction transaction) { return transaction.Valid(); }

        internal bool RetryPrepared()
        {
            // Only Prepared entries are redriven. The list is copied because Abandon removes
            // entries while the loop runs.
            if (!Ready || WorldSaveContext.Blocked) return false;
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions.Where(t => t.state == Model.InventoryTransactionState.Prepared).ToList())
            {
                bool missing;
                ZDO target = Find(transaction, out missing);
                if (missing)
                {
                    if (Abandon(transaction, "its chest was taken down before the goods could move", "an inventory transaction target is missing")) continue;
                    return false;
                }
                // A target that is neither found nor missing has already blocked, so the retry
                // stops.
                if (target == null) return false;
                Apply(transaction, target);
                // Apply can block through Abandon or Release while still returning, so the
                // recovery flag is checked after each one.
                if (_db.EconomicRecoveryRequired) return false;
            }
            return true;
        }

        internal bool Load(Action<Model.InventoryTransaction> settle)
        {
            // After one complete run, Load only reports the current Ready state.
            if (_loaded) return Ready;
            if (!ClanServer.WorldLoaded || _db.Unreadable) return false;
            var all = WorldObjects();
            if (all == null) return false;
            if (!_scanned)
            {
                var generation = new Dictionary<string, Model.InventoryTransaction>();
                var operations = new HashSet<string>();
                foreach (Model.InventoryTransaction t in _db.Store.inventoryTransactions)
                {
                    // The audit needs a ledger where every entry is valid and reserved, and no two
                    // entries share a receipt (that is, an id) or an operation.
                    if (!Valid(t) || !_reservation(t) || generation.ContainsKey(Receipt(t)) || !operations.Add(t.operation))
                        return Block("the inventory transaction ledger contains an invalid or duplicate operation");
                    generation.Add(Receipt(t), t);
                }
                foreach (ZDO z in all.Values)
                {
                    if (z == null) continue;
                    // Every receipt on any loaded object must name a ledger transaction with the
                    // same identity and prefab on a persistent ZDO. Otherwise the world and the
                    // ledger disagree, and the code blocks.
                    foreach (string receipt in Receipts(z))
                    {
                        // Only the migrated legacy wager index is excepted, and only for its old whole-token table.
                        if (_db.Store.wagers.migrated && z.Persistent && z.GetPrefab() == "piece_cartographytable".GetStableHashCode()
                            && _db.Store.wagers.legacyReceipts.Contains(z.GetString(IdentityKey, "") + ":" + receipt)) continue;
                        Model.InventoryTransaction t;
                        if (!generation.TryGetValue(receipt, out t) || t.containerIdentity != z.GetString(IdentityKey, "")
                            || t.containerPrefab != z.GetPrefab() || !z.Persistent)
                            return Block("the loaded world contains an unknown inventory receipt or a mismatched ledger generation");
                        _loadedReceipts.Add(t.id);
                    }
                }
                // Every transaction target must resolve or be missing before the scan is accepted.
                foreach (Model.InventoryTransaction t in _db.Store.inventoryTransactions)
                {
                    bool missing;
                    // An unresolvable target returns false before _scanned is set, so the next
                    // Load repeats the whole audit. The sets are HashSets, so re-adding ids is
                    // harmless.
                    if (Find(t, out missing) == null && !missing) return false;
                    if (t.state == Model.InventoryTransactionState.CleanupPending && !_loadedReceipts.Contains(t.id))
                        _loadedCompacted.Add(t.id);
                }
                _scanned = true;
            }
            // While world saves are blocked, the audit result is kept but the roll-forward waits.
            // This returns true unless recovery is required, and _loaded stays false so a later
            // call resumes here.
            if (WorldSaveContext.Blocked) return !_db.EconomicRecoveryRequired;
            // Iterates over a copy, because Settle, Forget, Abandon and compaction change the
            // ledger.
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions.ToList())
            {
                bool missing;
                ZDO target = Find(transaction, out missing);
                if (missing)
                {
                    // The audit saw this receipt in the loaded world, so the change is in the save
                    // even though the chest is now gone, and the transaction is settled.
                    if (_loadedReceipts.Contains(transaction.id)) {
                        if (Settle(transaction, settle)) continue; return false;
                    }
                    // A world-save snapshot is acknowledgment/cleanup evidence, not permission to
                    // invent a prepared state. It cannot erase a failed prepared operation.
                    if (transaction.state == Model.InventoryTransactionState.Settled
                        || transaction.state == Model.InventoryTransactionState.CleanupPending)
                    { if (Forget(transaction)) continue; return false; }
                    // A Prepared or AwaitingWorldSave transfer whose chest is missing and whose
                    // receipt was never seen did not reach the save, so it is called off.
                    if (Abandon(transaction, "its chest is not in the saved world", "an inventory transaction target is missing")) continue;
                    return false;
                }
                if (target == null) return false;
                bool hasReceipt = Receipts(target).Contains(Receipt(transaction));
                // This main-thread loader is the only drain path that can reconcile container mutation, cleanup, and reservation release atomically.
                if (transaction.state == Model.InventoryTransactionState.Prepared || transaction.state == Model.InventoryTransactionState.AwaitingWorldSave)
                {
                    // A receipt seen by the audit means the postimage is already in the saved
                    // world, so only the continuation remains. Otherwise Apply either writes the
                    // change or returns true at once if the receipt is already on the chest.
                    if (_loadedReceipts.Contains(transaction.id)) {
                        if (Settle(transaction, settle)) continue; return false;
                    }
                    if (Apply(transaction, target)) continue; return false;
                }
                // Only CleanupPending entries whose receipt the audit did not find are compacted
                // here. Those with a receipt still on the chest stay for Cleanup.
                if (transaction.state == Model.InventoryTransactionState.CleanupPending && _loadedCompacted.Contains(transaction.id))
                {
                    // A complete audit that did not find the receipt compacts otherwise terminal state.
                    _db.Store.inventoryTransactions.Remove(transaction);
                    _lastFound.Remove(transaction.id ?? "");
                    _db.Dirty = true;
                    if (Persist()) continue; return false;
                }
                // What reaches this check is a Settled or CleanupPending entry that was not
                // compacted, and it must still carry its receipt. For example, a Settled entry
                // whose chest lacks it blocks.
                if (!hasReceipt)
                    return Block("a settled inventory transaction has lost its receipt before cleanup was persisted");
            }
            _loaded = true;
            return Ready;
        }

        // Records the transaction durably and applies it to its container. An incomplete or
        // mismatched state remains a durable error and blocks both economy and persistence.
        internal bool Prepare(ZDO target, Model.InventoryTransaction transaction)
        {
            // The caller must already own the persistent, unused container through this session.
            if (!Ready || WorldSaveContext.Blocked) return false;
            if (target == null || !target.Persistent || target.GetBool(ZDOVars.s_inUse, false) || target.GetOwner() != ZDOMan.GetSessionID()) return false;
            // An operation may have only one ledger entry. A repeat is refused without blocking.
            if (_db.Store.inventoryTransactions.Any(t => t.operation == transaction.operation)) return false;
            string identity = target.GetString(IdentityKey, "");
            Guid guid;
            if (identity.Length == 0)
            {
                // A container without an identity gets a fresh GUID, and the identity index is
                // invalidated so the next Find sees it this frame.
                guid = Guid.NewGuid(); identity = guid.ToString("N");
                target.Set(IdentityKey, identity);
                ForgetIdentityIndex();
            }
            else if (!Guid.TryParseExact(identity, "N", out guid)) return Block("a container has an invalid persistent inventory identity");
            // A container may hold only one transaction at a time, of any state.
            if (_db.Store.inventoryTransactions.Any(t => t.containerIdentity == identity)) return false;
            transaction.id = Guid.NewGuid().ToString("N");
            transaction.containerIdentity = identity;
            transaction.containerPrefab = target.GetPrefab();
            transaction.createdAt = Model.ClanDatabase.Now();
            transaction.state = Model.InventoryTransactionState.Prepared;
            // All ledger fields, including the new id, must be set before Valid is checked.
            if (!Valid(transaction)) return Block("an inventory transaction could not be prepared safely");
            // A concurrent claimant's identity, prefab, or preimage causes refusal rather than overwriting.
            if (Resolve(transaction) != target) return false;
            // The pinned preimage must still equal the container's current item bytes.
            if (!Matches(target.GetByteArray(ZDOVars.s_items, null), transaction.preimage)) return false;
            _db.Store.inventoryTransactions.Add(transaction);
            if (!_reservation(transaction)) return Block("an inventory transaction has no valid exclusive reservation");
            _db.Dirty = true;
            // The ledger is saved before the container changes, so a crash after this point
            // replays from Prepared instead of losing the transfer.
            if (!Persist()) return false;
            return Apply(transaction, target);
        }

        private static bool Matches(byte[] bytes, string image)
        {
            // Compares base64 text: null bytes match only a null image, while non-null bytes need
            // an equal base64 string.
            return bytes == null ? image == null : image != null && Convert.ToBase64String(bytes) == image;
        }

        private bool Apply(Model.InventoryTransaction transaction, ZDO target)
        {
            // Apply returns true without changes when the receipt is already present, which makes
            // replays harmless. An in-use chest returns false, and the transaction stays Prepared
            // for a later retry.
            if (WorldSaveContext.Blocked) return false;
            if (target.GetBool(ZDOVars.s_inUse, false)) return false;
            if (Receipts(target).Contains(Receipt(transaction))) return true;
            // A preimage mismatch before ownership is taken leads to Abandon, while the same
            // mismatch after taking ownership blocks instead.
            if (!Matches(target.GetByteArray(ZDOVars.s_items, null), transaction.preimage))
                // World-owned container contents may change without the reservation; this is not a
                // recoverable state, so the transaction must abandon instead of redriving forever.
                return Abandon(transaction, "the chest no longer holds what it held when the transfer was staged",
                    "an inventory transaction preimage no longer matches its pinned container");
            try
            {
                // Ownership is claimed first, and every pinned property is checked again, because
                // another claimant may have changed the chest in between.
                target.SetOwner(ZDOMan.GetSessionID());
                // A concurrent claimant's Own, Persistent, prefab, guid, or preimage always refuses.
                if (target.GetOwner() != ZDOMan.GetSessionID() || target.GetBool(ZDOVars.s_inUse, false)
                    || target.GetString(IdentityKey, "") != transaction.containerIdentity
                    || target.GetPrefab() != transaction.containerPrefab
                    || !Matches(target.GetByteArray(ZDOVars.s_items, null), transaction.preimage))
                    return Block("an inventory transaction target changed before mutation");
                var receipts = Receipts(target);
                receipts.Add(Receipt(transaction));
                // A malformed postimage throws here and is caught below as a block, so neither the
                // items nor the receipts are written.
                var updated = Convert.FromBase64String(transaction.postimage);
                target.Set(ZDOVars.s_items, updated);
                target.Set(ReceiptsKey, string.Join("\n", receipts.OrderBy(value => value, StringComparer.Ordinal)));
                // Only Dirty is set here and nothing is persisted. The ledger records
                // AwaitingWorldSave on the next save, and the receipt on the chest covers replays
                // until then.
                transaction.state = Model.InventoryTransactionState.AwaitingWorldSave;
                _db.Dirty = true;
            }
            catch (Exception) { return Block("an inventory transaction mutation failed; its prepared evidence is retained"); }
            finally { Release(target); }
            // Release in finally can block after a successful write, so the result rechecks the
            // recovery flag.
            return !_db.EconomicRecoveryRequired;
        }

        private void Release(ZDO target)
        {
            // Owner 0 gives up this session's claim. Every Apply and Cleanup calls it in finally.
            try { target.SetOwner(0); }
            catch (Exception) { Block("an inventory transaction could not release container ownership"); }
        }

        private bool Settle(Model.InventoryTransaction transaction, Action<Model.InventoryTransaction> continuation)
        {
            if (_db.EconomicRecoveryRequired) return false;
            // Entries already Settled or CleanupPending return true without running the
            // continuation again, so repeated acknowledgments are harmless.
            if (transaction.state != Model.InventoryTransactionState.Prepared && transaction.state != Model.InventoryTransactionState.AwaitingWorldSave) return true;
            try { continuation(transaction); }
            catch (Exception) { return Block("an inventory transaction continuation failed; its receipt and payload are retained"); }
            if (_db.EconomicRecoveryRequired) return false;
            // The state changes only after the continuation succeeds and the ledger is saved. A
            // throwing continuation leaves the entry pending, with its receipt still on the chest.
            transaction.state = Model.InventoryTransactionState.Settled;
            _db.Dirty = true;
            return Persist();
        }

        // Compares the ledger against a world-save snapshot to find which transactions that save covered.
        internal Saved Capture(WorldSaveSnapshot snapshot)
        {
            Saved result = new Saved();
            // Before the audit, or while blocked, an empty result is returned, so Acknowledge has
            // nothing to act on.
            if (!_scanned || _db.Unreadable || _db.EconomicRecoveryRequired) return result;
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions)
            {
                bool missing;
                ZDO target = Find(transaction, out missing);
                if (missing) {
                    // A missing chest counts as applied only for AwaitingWorldSave, and only after
                    // a complete Load. Settled and CleanupPending entries with a missing chest are
                    // compacted.
                    if (_loaded && transaction.state == Model.InventoryTransactionState.AwaitingWorldSave) result.applied.Add(transaction.id);
                    if (transaction.state == Model.InventoryTransactionState.Settled || transaction.state == Model.InventoryTransactionState.CleanupPending)
                        result.compacted.Add(transaction.id);
                    continue;
                }
                // One target that is neither found nor missing discards everything found so far,
                // to avoid a partial acknowledgment.
                if (target == null) return new Saved();
                // Require identity, prefab, and the exact saved receipt before accepting the stages.
                if (!snapshot.Includes(target.m_uid) || snapshot.Prefab(target.m_uid) != transaction.containerPrefab
                    || snapshot.String(target.m_uid, IdentityKey) != transaction.containerIdentity) continue;
                // The saved receipt list is split without dropping empty entries, which is
                // harmless because a receipt is never empty.
                bool savedReceipt = (snapshot.String(target.m_uid, ReceiptsKey) ?? "")
                    .Split('\n').Contains(Receipt(transaction));
                if (savedReceipt && (transaction.state == Model.InventoryTransactionState.Prepared || transaction.state == Model.InventoryTransactionState.AwaitingWorldSave))
                    result.applied.Add(transaction.id);
                // A CleanupPending entry whose saved chest lacks its receipt was covered by this
                // save after cleanup, so it can leave the ledger.
                if (!savedReceipt && transaction.state == Model.InventoryTransactionState.CleanupPending) result.compacted.Add(transaction.id);
            }
            return result;
        }

        internal bool Acknowledge(Saved saved, Action<Model.InventoryTransaction> continuation)
        {
            if (!Ready || WorldSaveContext.Blocked) return false;
            // Iterates over a copy, because compaction removes entries. An entry in both sets is
            // settled first and then compacted.
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions.ToList())
            {
                if (saved.applied.Contains(transaction.id) && !Settle(transaction, continuation)) return false;
                if (saved.compacted.Contains(transaction.id) && (transaction.state == Model.InventoryTransactionState.CleanupPending
                    || transaction.state == Model.InventoryTransactionState.Settled))
                {
                    _db.Store.inventoryTransactions.Remove(transaction);
                    _lastFound.Remove(transaction.id ?? "");
                    _db.Dirty = true; if (!Persist()) return false;
                }
            }
            return true;
        }

        // Removes receipts that were present for a world-save acknowledgment. A cleanup failure
        // only leaves extra completion metadata, so it cannot roll back an already covered save.
        internal bool Cleanup()
        {
            // Settled or CleanupPending entries are processed in ledger order, and entries are
            // never removed here, so no copy is needed. A chest last seen missing, one with its
            // receipt already gone, or one in use is skipped until a later pass.
            if (!Ready || WorldSaveContext.Blocked) return false;
            foreach (Model.InventoryTransaction transaction in _db.Store.inventoryTransactions)
            {
                if (transaction.state != Model.InventoryTransactionState.Settled && transaction.state != Model.InventoryTransactionState.CleanupPending) continue;
                ZDOID last;
                if (_lastFound.TryGetValue(transaction.id ?? "", out last) && last == ZDOID.None) continue;
                ZDO target = LastFound(transaction);
                if (target == null)
                {
                    bool missing;
                    target = Find(transaction, out missing);
                    if (missing) continue;
                    if (target == null) return false;
                }
                if (transaction.state == Model.InventoryTransactionState.CleanupPending && !Receipts(target).Contains(Receipt(transaction))) continue;
                if (target.GetBool(ZDOVars.s_inUse, false)) continue;
                // Keep a durable tombstone before mutating an at-least-once receipt list.
                if (transaction.state == Model.InventoryTransactionState.Settled)
                {
                    // The CleanupPending tombstone is saved before the receipt is touched, so a
                    // crash mid-cleanup cannot leave a Settled entry that no longer matches its
                    // chest.
                    transaction.state = Model.InventoryTransactionState.CleanupPending;
                    _db.Dirty = true;
                    if (!Persist()) return false;
                }
                try
                {
                    target.SetOwner(ZDOMan.GetSessionID());
                    // If ownership is not obtained or the chest is in use, the receipt stays and
                    // the tombstone leads to another try later.
                    if (target.GetOwner() == ZDOMan.GetSessionID() && !target.GetBool(ZDOVars.s_inUse, false))
                    {
                        var receipts = Receipts(target);
                        // The remaining receipts are rewritten in sorted order, matching the
                        // format Apply uses.
                        if (receipts.Remove(Receipt(transaction))) target.Set(ReceiptsKey,
                            string.Join("\n", receipts.OrderBy(value => value, StringComparer.Ordinal)));
                    }
                }
                catch (Exception) { return Block("an inventory receipt cleanup failed; its tombstone is retained"); }
                finally { Release(target); }
                if (_db.EconomicRecoveryRequired) return false;
            }
            return true;
        }

        /// <summary>
        /// Holds the transaction ids Capture found for one snapshot: applied ids are to be settled,
        /// and compacted ids are to be dropped by Acknowledge.
        /// </summary>
        internal sealed class Saved
        {
            internal readonly HashSet<string> applied = new HashSet<string>();
            internal readonly HashSet<string> compacted = new HashSet<string>();
        }
    }
}
