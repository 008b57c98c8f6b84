using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;

namespace ClanWars.Model
{
    public class ClanDatabase
    {
        bool _dirty;

        public ClanStore Store = new ClanStore();

        /// <summary>Bumped every time the database is marked dirty.</summary>
        public long Revision { get; private set; }

        public bool Dirty
        {
            get { return _dirty; }
            set { _dirty = value; if (value) Revision++; }
        }

        /// <summary>True while inactivity time has advanced but not been committed.</summary>
        public bool InactivityPersistenceBlocked { get; private set; }
        public bool EconomicRecoveryRequired { get; private set; }
        public string RecoveryReason { get; private set; }
        public const string RecoveryMessage = "Clan changes are paused because economic save recovery is required. Ask the server administrator to inspect the database and its economic seal.";
        /// <summary>True when the database file existed but could not be parsed.</summary>
        public bool Unreadable { get; private set; }
        string _path;
        const long MaxFutureClockSkewSeconds = 300;
        /// <summary>Canonical hash of the last committed database bytes.</summary>
        string _sealedHash;
        int _sealedSchema;
        const int SaveAttempts = 3;
        const int SaveRetryMilliseconds = 100;
        long _inactivityRetryAt;
        const long InactivityRetrySeconds = 5;

        /// <summary>
        /// Order matters here. Recovery evidence is checked first, then the legacy move, then the
        /// read, and the seal is validated before any migration can set Dirty. Every early return
        /// leaves Unreadable or EconomicRecoveryRequired set, and either one keeps Save from
        /// writing.
        /// </summary>
        public void Load(string worldName, long worldUid)
        {
            _path = PathFor(worldName);
            Unreadable = false;
            InactivityPersistenceBlocked = false;
            EconomicRecoveryRequired = false;
            RecoveryReason = null;
            // Assigning false still goes through the Dirty setter, but Revision is bumped only on
            // a true value, so a reload does not move it.
            Store = new ClanStore(); Dirty = false;
            _sealedHash = null; _sealedSchema = 0;

            bool primaryExists;
            try
            {
                primaryExists = EconomySeal.Exists(_path);
                bool sealExists = EconomySeal.SealExists(_path), backupExists = EconomySeal.Exists(_path + ".bak");
                // A sentinel from an earlier session latches recovery again even when the files
                // now look fine. Only an operator clears it. The stored reason, when it can be
                // read, replaces the generic one.
                if (EconomySeal.RecoveryExists(_path))
                {
                    RequireEconomicRecovery("an unresolved recovery sentinel exists");
                    try { string marked = File.ReadAllText(EconomySeal.RecoveryPath(_path)).Trim(); if (marked.Length > 0) RecoveryReason = marked; }
                    catch (Exception) { }
                }
                // A missing primary next to a surviving .bak or seal is treated as lost data. It
                // is not taken as a new world, which would start empty and then seal over the
                // evidence.
                if (!primaryExists && (sealExists || backupExists))
                    RequireEconomicRecovery("the primary clan database is missing while its .bak or .economy-seal remains. To recover it, run tools/economy_release.ps1, which puts the backup back; to start this world's clans afresh, delete the .bak and .economy-seal as well");
            }
            catch (Exception ex)
            {
                RequireEconomicRecovery("recovery evidence could not be read: " + ex.Message);
                Unreadable = true; return;
            }
            // In this case there is nothing to load and nothing that may be created, so the store
            // stays empty and saving is blocked.
            if (!primaryExists && EconomicRecoveryRequired) { Unreadable = true; return; }

            // One folder for the whole server, kept outside BepInEx/config.
            // Before that these files sat in config/ClanWars, and anybody who
            // cleaned the config folder or shipped a profile lost every clan.
            if (!EconomicRecoveryRequired && !MigrateFromLegacy(worldName, _path))
            {
                Unreadable = true;
                Util.Log.Error("Clan database migration failed. The clan system is stopped for this session; repair the legacy database migration and restart the server.");
                return;
            }

            // A database file with nothing readable at it is not the same as
            // no file at all.
            bool created;
            // Any failure while probing the file is treated as evidence that cannot be read. It
            // never counts as "no file".
            try { created = !EconomySeal.Exists(_path); }
            catch (Exception x) { RequireEconomicRecovery("recovery evidence could not be read: " + x.Message); Unreadable = true; return; }
            if (created)
            {
                Store.version = 4;
                // A new world is validated with no bytes, so leftover seal or sentinel files that
                // point at lost data still force recovery.
                if (!EconomySeal.Validate(_path, null, Store, worldUid, false, out _, out string missingReason))
                    RequireEconomicRecovery(missingReason);
                if (!EconomicRecoveryRequired)
                    InitializeLedger(worldUid);
                if (EconomicRecoveryRequired) return;
                Util.Log.Info("No clan database yet; starting fresh at " + _path);
                return;
            }
            string why;
            bool foreignResetReady;
            byte[] raw;
            var store = ReadFile(_path, out why, out foreignResetReady, out raw);
            bool sealed_ = false;
            // A newer schema stops everything. Falling back to the .bak here could silently roll
            // back to an older state.
            if (foreignResetReady)
            {
                Unreadable = true;
                Util.Log.Error("The clan database uses a newer unsupported schema. The clan system is stopped; no older backup will be loaded and no clan data will be saved. Use a compatible mod version.");
                return;
            }
            if (store == null)
            {
                // It exists and could not be read. Keep a copy, try the backup,
                // and otherwise stop clan work for this session and leave the
                // file as it is, so the next start can still read it.
                var copy = KeepCopy(_path);
                Util.Log.Error(I18n.LocalizationRuntime.Diagnostic(copy != null ? "diagnostic.database.unreadable_copy" : "diagnostic.database.unreadable",
                    new Dictionary<string, string> { ["path"] = _path, ["detail"] = why, ["copy"] = copy }));
                var backup = _path + ".bak";
                store = System.IO.File.Exists(backup) ? ReadFile(backup, out _, out _, out raw) : null;
                // A store read from .bak counts as sealed state for validation, because the backup
                // must be the previous save.
                sealed_ = store != null; // the backup has to be the previous save
                if (store != null)
                    Util.Log.Warn("The clan database was restored from its backup, " + backup + ". Whatever changed after the save before last is missing.");
            }
            if (store == null)
            {
                Unreadable = true;
                Util.Log.Error("NO CLAN DATA COULD BE READ. The clan system is stopped for this session and will not save, so nothing on disk is overwritten. Put a readable " + Path.GetFileName(_path) + " back - the copy kept above, or its .bak - and restart the server.");
                return;
            }
            Store = store;
            // A pre-ledger primary must not sit beside a backup that already has ledger data. That
            // mix suggests a primary rolled back to an older file, so it needs recovery and no
            // silent upgrade.
            if (Store.version < 5 && string.IsNullOrEmpty(Store.ledgerGeneration) && Store.inventoryTransactions.Count == 0 && Store.inventoryReturns.Count == 0)
            {
                try
                {
                    if (EconomySeal.Exists(_path + ".bak"))
                    {
                        var backup = ReadFile(_path + ".bak", out _, out var backupForeign, out _);
                        if (backupForeign || backup == null || backup.version >= 5 || !string.IsNullOrEmpty(backup.ledgerGeneration) || backup.inventoryTransactions.Count > 0 || backup.inventoryReturns.Count > 0)
                            RequireEconomicRecovery("the legacy primary has contradictory or unreadable backup evidence");
                    }
                }
                catch (Exception x) { RequireEconomicRecovery("recovery evidence could not be read: " + x.Message); }
            }
            // Validation runs on the exact bytes that were read, before Normalise or any version
            // bump changes the store.
            if (!EconomySeal.Validate(_path, raw, Store, worldUid, sealed_, out var legacy, out var intentLatched, out string validationReason))
            {
                Util.Log.Info("This world's id is " + worldUid + "; the clan ledger was made for world " + Store.ledgerWorld + ".");
                RequireEconomicRecovery(validationReason);
            }
            if (EconomicRecoveryRequired) return;
            // Only a sealed store records its hash. A legacy store has no seal yet, so its first
            // save writes no intent.
            if (!legacy) { _sealedHash = EconomySeal.Hash(raw); _sealedSchema = Store.version; }
            // A completed intent is a newer committed state. It remains governed by
            // the old ledger until the next save, then resealing retires it.
            if (intentLatched) { Util.Log.Info("The last clan save was interrupted before its seal was finished. The database is the newer state and is resealed on the next save."); Dirty = true; }
            if (legacy)
            {
                // A legacy store gets a fresh ledger identity bound to this world.
                Store.ledgerGeneration = Guid.NewGuid().ToString("N"); Store.ledgerWorld = worldUid; Dirty = true;
            }
            // Normalise must run before the version steps below, because it lifts versions under 4
            // to 4.
            bool changed = Normalise();
            if (legacy) Store.version = 5;
            // The version steps form a chain. Each step feeds the next, so a version-7 store moves
            // through 8, 9 and 10 to 11 in one load. Version 11 is also the highest version Save
            // accepts.
            if (Store.version == 7) { Store.version = 8; Dirty = true; }
            if (Store.version >= 6 && Store.version < 9) { Store.version = 9; Dirty = true; }
            if (Store.version == 9) { Store.version = 10; Dirty = true; }
            // Clan ages are rebuilt from boss kills for every version-10 store; a null clan entry
            // is skipped.
            if (Store.version == 10) { foreach (var c in Store.clans) if (c != null) c.age = ClanAges.FromBosses(c.bossesKilled); Store.version = 11; Dirty = true; }
            // Timestamps repaired during Normalise are written at once. Otherwise a restart would
            // repair them again with a later "now".
            if ((legacy || changed) && !SaveInactivityState())
                Util.Log.Error("Clan inactivity timers are frozen because their migrated timestamps could not be saved safely.");
            Util.Log.Info("Loaded " + Store.clans.Count + " clan(s) from " + _path);
        }

        static ClanStore ReadFile(string path, out string why, out bool unsupportedVersion, out byte[] raw)
        {
            why = null; unsupportedVersion = false; raw = null;
            try
            {
                raw = File.ReadAllBytes(path);
                ClanStore store;
                // The reader is created with BOM detection on, so a UTF-8 byte order mark is
                // dropped before parsing. Here raw still holds the exact file bytes for hashing.
                using (var reader = new StreamReader(new MemoryStream(raw), Encoding.UTF8, true))
                    store = Wire.LoadStore(reader.ReadToEnd(), out unsupportedVersion);
                if (store == null) why = I18n.LocalizationRuntime.ByKey("diagnostic.database.unparseable");
                return store;
            }
            catch (Exception x) { why = x.Message; return null; }
        }

        static string KeepCopy(string path)
        {
            try
            {
                // The copy is named from local time to the second. A second failure within the
                // same second overwrites the earlier copy.
                var copy = path + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(path, copy, true);
                return copy;
            }
            catch (Exception x)
            {
                Util.Log.Warn("Could not keep a copy of the unreadable clan database: " + x.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the database only if something changed - unless forced.
        /// Return whether the database is now on disk. A save that FAILED
        /// reports that plainly: nothing is marked dirty (that would strand
        /// the work until there is a reason to save again), so the caller is
        /// the only one who will ever know it did not happen.
        /// </summary>
        public bool Save(bool force = false)
        {
            // Once recovery is required nothing is written at all, not even on a forced save, so
            // the evidence on disk stays as it was.
            if (EconomicRecoveryRequired) return false;
            // With no path (Load never ran), this reports false. With nothing to write, it reports
            // true, because the last save already put the state on disk.
            if (_path == null || (!Dirty && !force)) return _path != null;
            // Refuse to write a store we failed to read. It is empty, it would
            // be saved over the real one, and on the next load there would be
            // nothing left to recover from.
            if (Unreadable)
            {
                Util.Log.Error("Clan database not saved: it could not be read when the server started, and saving now would replace every clan with nothing.");
                return false;
            }

            byte[] bytes;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // A store without a ledger identity, or with a schema outside 5 to 11, is never
                // written. The throw lands in the catch below, so Save returns false without
                // touching any file.
                if (Store.version < 5 || Store.version > 11 || Store.ledgerWorld == 0 || string.IsNullOrEmpty(Store.ledgerGeneration))
                    throw new InvalidDataException("economic ledger identity has not been initialized");
                bytes = Encoding.UTF8.GetBytes(Wire.Save(Store));
            }
            catch (Exception x) { Util.Log.Error(I18n.LocalizationRuntime.FormatText("diagnostic.economy.save_failed", "Failed to save clan database: {detail}", new Dictionary<string, string> { ["detail"] = x.ToString() })); return false; }

            Exception last = null;
            for (int attempt = 0; attempt < SaveAttempts; attempt++)
            {
                // Backoff grows with each attempt: none, then 100 ms, then 200 ms, over three
                // attempts in all.
                if (attempt > 0) Thread.Sleep(SaveRetryMilliseconds * attempt);
                try
                {
                    WritePair(bytes);
                    // Dirty is cleared only after the whole pair has been written. A failed save
                    // leaves it set, so the work is still pending.
                    Dirty = false;
                    InactivityPersistenceBlocked = false;
                    Util.Log.Debug("Clan database saved.");
                    return true;
                }
                catch (Exception x)
                {
                    last = x;
                    // A failed attempt may have stopped partway through the pair. The retry goes
                    // on only when the files on disk still agree with each other, and it takes
                    // their actual hash and schema as the new sealed state. If they disagree,
                    // recovery is latched and no further write is tried.
                    if (!EconomySeal.Consistent(_path, out string actual, out int actualSchema))
                    { RequireEconomicRecovery("the database and economic seal could not both be saved durably: " + x.Message); break; }
                    // Without this update the next attempt's intent would name a hash that is no
                    // longer on disk.
                    _sealedHash = actual; _sealedSchema = actualSchema;
                }
            }
            Util.Log.Error(I18n.LocalizationRuntime.FormatText("diagnostic.economy.save_failed", "Failed to save clan database: {detail}", new Dictionary<string, string> { ["detail"] = last == null ? null : last.ToString() }));
            return false;
        }

        /// <summary>
        /// The three writes run in a fixed order: first an intent naming the last sealed hash and
        /// the new bytes, then the database itself (its previous copy going to .bak), then the
        /// final seal. A stop after any one step leaves the seal describing either the old or the
        /// new database, which Load can tell apart. When nothing has been sealed yet (_sealedHash
        /// is null) there is no prior state to name, so no intent is written.
        /// </summary>
        void WritePair(byte[] bytes)
        {
            var sealPath = EconomySeal.SealPath(_path);
            if (_sealedHash != null)
                EconomySeal.AtomicWrite(sealPath, EconomySeal.BuildIntent(_sealedSchema, _sealedHash, Store, bytes), null);
            EconomySeal.AtomicWrite(_path, bytes, _path + ".bak");
            EconomySeal.AtomicWrite(sealPath, EconomySeal.Build(Store, bytes), null);
            // These fields must follow every completed pair, because the next save's intent names
            // them as the state it replaces.
            _sealedHash = EconomySeal.Hash(bytes); _sealedSchema = Store.version;
        }

        void InitializeLedger(long worldUid)
        {
            Store.version = 5; Store.ledgerGeneration = Guid.NewGuid().ToString("N"); Store.ledgerWorld = worldUid; Dirty = true;
            if (!Save(true)) InactivityPersistenceBlocked = true;
        }

        public void RequireEconomicRecovery(string reason)
        {
            // Only the first reason is kept, latched to disk and logged. Later calls just keep
            // both flags set.
            bool first = !EconomicRecoveryRequired;
            EconomicRecoveryRequired = true; InactivityPersistenceBlocked = true;
            if (!first) return;
            RecoveryReason = reason;
            // The sentinel is written on disk, so recovery survives a restart. A write failure is
            // only logged, and the in-memory flag still blocks saving.
            try { if (_path != null) EconomySeal.Latch(_path, reason); }
            catch (Exception x) { Util.Log.Error(I18n.LocalizationRuntime.FormatText("diagnostic.economy.sentinel_write_failed", "Could not persist the economic recovery sentinel: {detail}", new Dictionary<string, string> { ["detail"] = x.Message })); }
            Util.Log.Error(I18n.LocalizationRuntime.FormatText("diagnostic.economy.recovery_required", "{message} {reason}", new Dictionary<string, string> { ["message"] = I18n.LocalizationRuntime.FormatText("core.clandatabase.economic_recovery_required", RecoveryMessage, null), ["reason"] = I18n.LocalizationRuntime.RenderDiagnostic(reason) }));
        }

        public bool SaveInactivityState()
        {
            // After a failure, forced saves for inactivity are spaced at least five seconds apart.
            // This keeps a failing disk from being hit on every tick.
            if (InactivityPersistenceBlocked && Now() < _inactivityRetryAt) return false;
            if (Save(true)) { _inactivityRetryAt = 0; return true; }
            InactivityPersistenceBlocked = true;
            _inactivityRetryAt = Now() + InactivityRetrySeconds;
            return false;
        }

        static string PathFor(string worldName)
        {
            return Path.Combine(Path.Combine(Paths.BepInExRootPath, "ClanWars"), worldName + ".clans.json");
        }

        static string LegacyPathFor(string worldName)
        {
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ClanWars"), worldName + ".clans.json");
        }

        /// <summary>
        /// Returns true when the database exists afterwards in either place -
        /// already-moved is as good as moving it just now - and false when the
        /// move failed, so the caller can leave the store marked unreadable:
        /// saving an empty store over a file the operator had not yet moved
        /// would delete every clan, which is the very thing this migration
        /// exists to stop.
        /// </summary>
        static bool MigrateFromLegacy(string worldName, string path)
        {
            try
            {
                var legacy = LegacyPathFor(worldName);
                // If a database already sits at the new path, the old location is not looked at
                // any further.
                if (EconomySeal.Exists(path)) return true; // already where it belongs
                var legacyPrimary = EconomySeal.Exists(legacy); bool legacyBackup = EconomySeal.Exists(legacy + ".bak");
                // A seal or recovery sentinel at the old location is not a plain
                // legacy database; the fail-closed load path owns that ambiguity.
                if (EconomySeal.SealExists(legacy) || EconomySeal.RecoveryExists(legacy)) return false;
                // With no old primary, the move succeeds only when no orphaned old .bak is left
                // either.
                if (!legacyPrimary) return !legacyBackup;
                var legacyStore = ReadFile(legacy, out _, out var foreignVersion, out _);
                // Only a true pre-ledger file moves (version under 4, no ledger data). Anything
                // newer at the old path is refused.
                if (foreignVersion || legacyStore == null || legacyStore.version >= 5 ||
                    !string.IsNullOrEmpty(legacyStore.ledgerGeneration) || legacyStore.inventoryTransactions.Count > 0 || legacyStore.inventoryReturns.Count > 0) return false;
                if (legacyBackup)
                {
                    var legacyBak = ReadFile(legacy + ".bak", out _, out var legacyBakForeign, out _);
                    if (legacyBakForeign || legacyBak == null || legacyBak.version >= 5 ||
                        !string.IsNullOrEmpty(legacyBak.ledgerGeneration) || legacyBak.inventoryTransactions.Count > 0 || legacyBak.inventoryReturns.Count > 0) return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Move(legacy, path);
                // The primary is moved before the backup. If the second move throws, this returns
                // false and the load stops.
                if (legacyBackup) File.Move(legacy + ".bak", path + ".bak");
                // Take the empty folder with it.
                var oldFolder = Path.GetDirectoryName(legacy);
                // The old folder is removed only when it is empty, so other files in it are never
                // deleted.
                if (Directory.Exists(oldFolder) && Directory.GetFileSystemEntries(oldFolder).Length == 0) Directory.Delete(oldFolder);
                Util.Log.Info("Moved the clan database out of BepInEx/config into " + path);
                return true;
            }
            catch (Exception x)
            {
                Util.Log.Warn("Could not move the clan database from its old location: " + x.Message);
                return false;
            }
        }

        /// <summary>Returns true when something was repaired and needs saving.</summary>
        bool Normalise()
        {
            bool repaired = false;
            if (Store.version < 4) { Store.version = 4; Dirty = true; repaired = true; }
            if (Store.clans == null) Store.clans = new List<Clan>();
            if (Store.routes == null) Store.routes = new List<TradeRoute>();
            if (Store.offers == null) Store.offers = new List<TradeOffer>();
            if (Store.shipments == null) Store.shipments = new List<Shipment>();
            if (Store.raids == null) Store.raids = new List<Raid>();
            if (Store.claims == null) Store.claims = new List<WardClaim>();
            if (Store.outposts == null) Store.outposts = new List<Outpost>();
            if (Store.characters == null) Store.characters = new List<KnownCharacter>();
            if (Store.ravens == null) Store.ravens = new List<RavenMission>();
            if (Store.raidLog == null) Store.raidLog = new List<RaidLogEntry>();
            if (Store.tradeLog == null) Store.tradeLog = new List<TradeLogEntry>();
            if (Store.storeLog == null) Store.storeLog = new List<StorePurchase>();
            if (Store.trinketsWaiting == null) Store.trinketsWaiting = new List<WaitingTrinket>();
            if (Store.kitsWaiting == null) Store.kitsWaiting = new List<WaitingKit>();
            if (Store.deedLedgers == null) Store.deedLedgers = new List<DeedLedger>();
            // Deed pay is taken in before the other collections are defaulted. AdoptMemberDeedPay
            // only reads clans, members and deedLedgers, and those were set up above.
            if (AdoptMemberDeedPay()) Dirty = true;
            if (Store.relics == null) Store.relics = new List<RelicRecord>();
            if (Store.bossHistory == null) Store.bossHistory = new List<BossKillRecord>();
            if (Store.bossRewards == null) Store.bossRewards = new List<BossRewardTime>();
            if (Store.moshpits == null) Store.moshpits = new List<Moshpit>();
            if (Store.battles == null) Store.battles = new List<Battle>();
            if (Store.battleLog == null) Store.battleLog = new List<BattleLogEntry>();
            if (Store.moshpitRecords == null) Store.moshpitRecords = new List<MoshpitRecord>();
            if (Store.combatants == null) Store.combatants = new List<long>();
            // A raid with no state, or an active raid with no ward id, cannot go on and is ended.
            foreach (var r in Store.raids) if (r.State == RaidState.None || (r.State == RaidState.Active && r.wardId == 0)) r.State = RaidState.Over;
            long now = Now();
            // Persisted server UTC may run ahead of an individual client clock, but
            // only by a bounded amount.
            long futureLimit = now >= long.MaxValue - MaxFutureClockSkewSeconds ? long.MaxValue : now + MaxFutureClockSkewSeconds;
            foreach (var c in Store.clans)
            {
                if (c.members == null) c.members = new List<ClanMember>();
                if (c.invites == null) c.invites = new List<long>();
                if (c.allies == null) c.allies = new List<string>();
                if (c.allyProposals == null) c.allyProposals = new List<string>();
                if (c.tradePosts == null) c.tradePosts = new List<TradePost>();
                if (c.knownWards == null) c.knownWards = new List<KnownWard>();
                if (c.cleanupMemberIds == null) c.cleanupMemberIds = new List<long>();
                // A started cleanup can have lost its original-member list.
                // The current members are put back on it.
                if (c.inactivityCleanupStartedAt > 0 && c.cleanupMemberIds.Count == 0)
                { c.cleanupMemberIds.AddRange(c.members.Select(m => m.playerId).Where(id => id != 0).Distinct()); Dirty = true; repaired = true; }
                // Activity timestamps are evidence, not permissions. A timestamp
                // too far in the future must never make an ordinary world immortal.
                if (c.lastMemberActiveAt <= 0 || c.lastMemberActiveAt > futureLimit)
                {
                    if (c.lastMemberActiveAt > futureLimit) Util.Log.Warn("[" + c.tag + "] had a clan activity timestamp too far in the future; repaired it to current UTC.");
                    c.lastMemberActiveAt = now; Dirty = true; repaired = true;
                }
                // A leader rank without a valid start time would be immortal by
                // construction. Start its clock now.
                if (c.leaderSince <= 0 || c.leaderSince > futureLimit)
                {
                    if (c.leaderSince > futureLimit) Util.Log.Warn("[" + c.tag + "] had a leader-start timestamp too far in the future; repaired it to current UTC.");
                    c.leaderSince = now; Dirty = true; repaired = true;
                }
                foreach (var m in c.members)
                {
                    if (m.joinedAt <= 0 || m.joinedAt > futureLimit)
                    {
                        if (m.joinedAt > futureLimit) Util.Log.Warn("[" + c.tag + "] member " + m.playerId + " had a join timestamp too far in the future; repaired it to current UTC.");
                        m.joinedAt = now; Dirty = true; repaired = true;
                    }
                    if (m.lastActiveAt <= 0 || m.lastActiveAt > futureLimit)
                    {
                        if (m.lastActiveAt > futureLimit) Util.Log.Warn("[" + c.tag + "] member " + m.playerId + " had an activity timestamp too far in the future; repaired it to current UTC.");
                        m.lastActiveAt = now; Dirty = true; repaired = true;
                    }
                    // The combatant flag is one-way. A member flagged true is added to the
                    // server-wide list, and then every member flag is copied from that list. So a
                    // stale true is never cleared, and a stale false is set whenever the list has
                    // the id.
                    if (m.combatant && !Store.combatants.Contains(m.playerId)) Store.combatants.Add(m.playerId);
                    m.combatant = Store.combatants.Contains(m.playerId);
                }
                // Coverage may run up to 120 s past the last activity, capped by the future limit.
                // For example, last activity at 1000 allows coverage up to 1120; a stored 1200 is
                // reset to 0.
                long clanObserved = Math.Min(futureLimit, c.lastMemberActiveAt > long.MaxValue - Clan.ActivityCoverageSeconds ? long.MaxValue : c.lastMemberActiveAt + Clan.ActivityCoverageSeconds);
                if (c.activityCoveredThrough < 0 || c.activityCoveredThrough > clanObserved) { c.activityCoveredThrough = 0; Dirty = true; repaired = true; }
                foreach (var memberCoverage in c.members)
                {
                    long memberObserved = Math.Min(futureLimit, memberCoverage.lastActiveAt > long.MaxValue - Clan.ActivityCoverageSeconds ? long.MaxValue : memberCoverage.lastActiveAt + Clan.ActivityCoverageSeconds);
                    if (memberCoverage.activityCoveredThrough < 0 || memberCoverage.activityCoveredThrough > memberObserved) { memberCoverage.activityCoveredThrough = 0; Dirty = true; repaired = true; }
                }
            }
            if (Store.nextId < 1) Store.nextId = 1;
            // Every claim and outpost needs a name; ones saved without one
            // take a generated default here.
            foreach (var cl in Store.clans) { cl.name = Util.Names.Plain(cl.name); if (cl.name.Length == 0) cl.name = cl.tag ?? ""; foreach (var p in cl.tradePosts) if (p != null) p.name = Util.Names.Plain(p.name); }
            foreach (var w in Store.claims) w.name = Util.Names.Plain(w.name);
            foreach (var b in Store.outposts) b.name = Util.Names.Plain(b.name);
            foreach (var w in Store.claims)
                if (string.IsNullOrEmpty(w.name)) w.name = NewWardName(ById(w.clanId));
            foreach (var b in Store.outposts)
                if (string.IsNullOrEmpty(b.name)) b.name = NewOutpostName(ById(b.clanId));
            // A clan that is already over the current member limit retains
            // everyone; it merely cannot accept a new member until the roster
            // falls back under the limit.
            foreach (var clan in Store.clans)
            {
                // A positive MaxClanSize plus purchased member slots gives the limit. A value of 0
                // or less means no limit.
                int limit = ModConfig.MaxClanSize.Value > 0
                    ? ModConfig.MaxClanSize.Value + clan.storeMembers : 0;
                if (limit > 0 && clan.members.Count > limit)
                    Util.Log.Warn("[" + clan.tag + "] has " + clan.members.Count +
                        " members, over the limit of " + limit +
                        ". Nobody is removed; the clan cannot take new members until it is below the limit.");
            }
            // A restored capture progress can be non-finite or past the current
            // threshold.
            foreach (var raid in Store.raids)
            {
                if (float.IsNaN(raid.captureProgress) || float.IsInfinity(raid.captureProgress))
                    raid.captureProgress = 0f;
                // NaN and infinity are zeroed before the clamp, so the clamp always gets a finite
                // value.
                raid.captureProgress = UnityEngine.Mathf.Clamp(raid.captureProgress, 0f, ClanWars.Server.ClanServer.CaptureSeconds(raid.onOutpost));
            }
            return repaired;
        }

        /// <summary>
        /// The most wards (or outposts) a clan is allowed to hold right now.
        /// The stored limit is the floor, so a gift of wards is kept even if
        /// the configured base later drops; peaceful mode caps what a clan can
        /// hold.
        /// </summary>
        public int WardLimit(Clan clan)
        {
            if (clan == null) return 0;
            // For example, a minimum of 3 and a stored limit of 5 give 5. Peaceful mode may then
            // lower it to the configured peaceful cap, and a negative cap counts as 0.
            int max = SyncConfig.PeacefulCap(WarboundWardLimit(clan),
                UnityEngine.Mathf.Max(0, ModConfig.PeacefulClanWards.Value), ModConfig.IsPeaceful(clan));
            return max;
        }

        /// <summary>The warbound ceiling, before peaceful mode has its say.</summary>
        static int WarboundWardLimit(Clan clan)
        {
            int min = ModConfig.MinClanWards.Value;
            // When the configured minimum is 0 or less, the ward limit is 0, whatever the stored
            // value is.
            if (min > 0)
                return UnityEngine.Mathf.Max(min, clan.wardLimit);
            return 0;
        }

        /// <summary>Moves the stored ward limit, never below the configured minimum.</summary>
        public void ShiftWardLimit(Clan clan, int by)
        {
            int min = ModConfig.MinClanWards.Value;
            if (min <= 0 || clan == null) return;
            // Applying a shift to the effective limit instead of the raw stored value keeps the
            // result at or above the minimum. For example, min 3, stored 1, by +1 gives 4, not 2.
            clan.wardLimit = UnityEngine.Mathf.Max(min, WarboundWardLimit(clan) + by);
            Dirty = true;
        }

        /// <summary>Hands out the next unique ID. Never reused, even after deletes.</summary>
        public string NextId()
        {
            var id = Store.nextId.ToString();
            Store.nextId++;
            Dirty = true;
            return id;
        }

        /// <summary>
        /// The plain automatic ward name, and suggested outpost name: the first
        /// numbered name not already used by any ward or outpost.
        /// </summary>
        public string NewWardName(Clan clan)
        {
            return NewHoldName(clan, false);
        }

        public string NewOutpostName(Clan clan)
        {
            return NewHoldName(clan, true);
        }

        string NewHoldName(Clan clan, bool outpost)
        {
            // Uses the server's default language.
            string language = ModConfig.DefaultLanguage?.Value ?? "English";
            // This loop has no upper bound. It stops at the first numbered name no claim or
            // outpost uses, and the name is compared case-insensitively after trimming.
            for (int n = 1; ; n++)
            {
                var text = ClanWars.I18n.LocalizationRuntime.ServerHoldName(language, clan?.tag, outpost, n);
                if (!HoldNameTaken(text, null, null)) return text;
            }
        }

        public bool WardNameTaken(string name, WardClaim except)
        {
            return HoldNameTaken(name, except, null);
        }

        public bool OutpostNameTaken(string name, Outpost except)
        {
            return HoldNameTaken(name, null, except);
        }

        bool HoldNameTaken(string name, WardClaim exceptClaim, Outpost exceptOutpost)
        {
            // A null name counts as empty, and an empty wanted name can match other unnamed holds.
            string wanted = (name ?? "").Trim();
            return Store.claims.Any(c => c != exceptClaim &&
                string.Equals((c.name ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase)) ||
                Store.outposts.Any(o => o != exceptOutpost &&
                string.Equals((o.name ?? "").Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The server mirrors this into the home clan's own log.</summary>
        public static event Action<string, string, string, string> TradeLogged;

        public void LogTrade(string clanId, string kind, string otherTag, string text)
        {
            if (string.IsNullOrEmpty(clanId)) return;
            // The event fires before the entry is stored and before trimming, so handlers see
            // every trade, even one trimmed away at once.
            TradeLogged?.Invoke(clanId, kind, otherTag, text);
            Store.tradeLog.Add(new TradeLogEntry { clanId = clanId, at = Now(), kind = kind,
                otherTag = otherTag ?? "", text = text ?? "" });
            // Keep the configured amount for each clan, not the whole server.
            int keep = Math.Max(10, ModConfig.TradeLogSize.Value);
            var mine = Store.tradeLog.Where(e => e.clanId == clanId).ToList();
            for (int i = 0; i < mine.Count - keep; i++) Store.tradeLog.Remove(mine[i]);
            Dirty = true;
        }

        /// <summary>
        /// Puts a finished raid on the clans' logs. There is nowhere else to
        /// look one up afterwards - the raid is gone once it is over.
        /// </summary>
        public void LogRaid(Raid r)
        {
            // The raid id prevents duplicates, so logging the same finished raid again does
            // nothing.
            if (r == null || Store.raidLog.Any(e => e.id == r.id)) return;
            var attacker = ById(r.attackerClan);
            var defender = ById(r.defenderClan);
            Store.raidLog.Add(new RaidLogEntry
            {
                id = r.id,
                attackerClan = r.attackerClan, defenderClan = r.defenderClan,
                attackerTag = attacker != null ? attacker.tag : "?",
                defenderTag = defender != null ? defender.tag : "?",
                startedAt = r.startsAt, endedAt = r.endsAt, result = r.state,
                wardName = r.wardName ?? "",
                wardX = r.wardX, wardZ = r.wardZ, startedByName = r.declaredByName ?? "", onOutpost = r.onOutpost
            });
            int keep = Math.Max(10, ModConfig.RaidLogSize.Value);
            while (Store.raidLog.Count > keep) Store.raidLog.RemoveAt(0);
            Dirty = true;
        }

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public Clan ById(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Store.clans.FirstOrDefault(c => c.id == id);
        }

        public Clan ByTag(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return null;
            // Brackets, spaces and case are dropped from the lookup, so "[abc] " finds tag "ABC".
            // Stored tags are compared exactly.
            var wanted = tag.Trim().Trim('[', ']').ToUpperInvariant();
            return Store.clans.FirstOrDefault(c => c.tag == wanted);
        }

        public Clan ByPlayer(long playerId)
        {
            return playerId == 0 ? null : Store.clans.FirstOrDefault(c => c.IsMember(playerId));
        }

        public bool IsCombatant(long playerId)
        {
            return playerId != 0 && Store.combatants.Contains(playerId);
        }

        /// <summary>The deed ledger for one player; null when it has none yet and none is to be created (or no id).</summary>
        public DeedLedger LedgerOf(long playerId, bool create)
        {
            if (playerId == 0) return null;
            var found = Store.deedLedgers.FirstOrDefault(l => l != null && l.playerId == playerId);
            // The ledger is created only on request, and a zero player id never gets one.
            if (found == null && create) Store.deedLedgers.Add(found = new DeedLedger { playerId = playerId });
            return found;
        }

        /// <summary>
        /// Copies member-owned deed history into the account ledgers after
        /// loading an old database. It keeps only the highest path state and
        /// records each paid step once, so no member is paid twice for a step.
        /// </summary>
        bool AdoptMemberDeedPay()
        {
            bool changed = false;
            foreach (var clan in Store.clans)
            {
                foreach (var m in clan?.members ?? new List<ClanMember>())
                {
                    if (m == null || m.playerId == 0) continue;
                    var paid = (m.deeds ?? new List<Deed>()).Where(d => d != null && d.List == DeedList.Personal && d.Done).ToList();
                    // Only path rewards (reward -1) raise the paid path age, and it only ever goes
                    // up. Every finished personal deed is recorded as a paid step.
                    int paidAge = m.pathPaidAge; foreach (var d in paid) if (d.reward == -1 && d.age > paidAge) paidAge = d.age;
                    if (m.coinsWaiting <= 0 && paidAge < 0 && paid.Count == 0) continue;
                    var ledger = LedgerOf(m.playerId, true);
                    if (m.coinsWaiting > 0)
                    {
                        // The sum of waiting coins is capped at int.MaxValue rather than wrapping.
                        // The member's own amount is cleared, so a second pass adds nothing.
                        ledger.coinsWaiting = ledger.coinsWaiting > int.MaxValue - m.coinsWaiting ? int.MaxValue : ledger.coinsWaiting + m.coinsWaiting;
                        m.coinsWaiting = 0; changed = true;
                    }
                    if (paidAge > ledger.pathPaidAge) { ledger.pathPaidAge = paidAge; changed = true; }
                    foreach (var d in paid)
                    {
                        var key = DeedLedger.StepKey(d.age, d.kind, d.target);
                        // The step key removes duplicates, so the same step from two clans' member
                        // records is paid once.
                        if (!ledger.paidSteps.Contains(key)) { ledger.paidSteps.Add(key); changed = true; }
                    }
                }
            }
            return changed;
        }

        /// <summary>Turns a player into a combatant for good.</summary>
        public bool MakeCombatant(long playerId)
        {
            // Becoming a combatant cannot be undone. A zero id or an existing combatant returns
            // false and changes nothing.
            if (playerId == 0 || IsCombatant(playerId)) return false;
            Store.combatants.Add(playerId);
            foreach (var c in Store.clans)
            {
                var m = c.Find(playerId);
                if (m != null) m.combatant = true;
            }
            Dirty = true;
            return true;
        }

        public bool AreAllied(Clan a, Clan b)
        {
            if (a == null || b == null || a.id == b.id) return false;
            // An alliance needs both sides to list each other. A one-sided entry counts as no
            // alliance.
            return a.allies.Contains(b.id) && b.allies.Contains(a.id);
        }

        public TradeRoute RouteBetween(string clanA, string clanB)
        {
            return Store.routes.FirstOrDefault(r => r.Connects(clanA, clanB));
        }

        public Clan CreateClan(string tag, string name, long founderId, string founderName, int colourId, int emblemId = 0)
        {
            var now = Now();
            var clan = new Clan
            {
                id = Guid.NewGuid().ToString("N").Substring(0, 12),
                tag = tag.ToUpperInvariant(),
                name = name,
                founderId = founderId,
                createdAt = now, lastMemberActiveAt = now, leaderSince = now,
                warbound = !ModConfig.PeacefulClansEnabled.Value,
                colourId = ClanColours.IsColour(colourId) ? colourId : 0,
                // A garbled emblem byte must not mint an invalid banner.
                emblemId = ClanEmblems.IsEmblem(emblemId) ? emblemId : 0
            };
            clan.members.Add(new ClanMember
            {
                playerId = founderId, name = founderName, rank = (int)ClanRank.Leader,
                combatant = IsCombatant(founderId), joinedAt = now, lastActiveAt = now
            });
            Store.clans.Add(clan);
            Dirty = true;
            return clan;
        }

        /// <summary>
        /// Another clan already flying this livery: the same colour and the
        /// same emblem, or either side without an emblem.
        /// </summary>
        public Clan PairOwner(int colourId, int emblemId, Clan except = null)
        {
            if (!ClanColours.IsColour(colourId)) return null;
            // An emblem id of 0 matches any emblem in the same colour, so a clan with no emblem
            // claims the whole colour.
            return Store.clans.FirstOrDefault(c => c != except && c.colourId == colourId &&
                (c.emblemId == emblemId || c.emblemId == ClanEmblems.None || emblemId == ClanEmblems.None));
        }

        public void Disband(Clan clan)
        {
            foreach (var c in Store.clans)
            {
                c.allies.Remove(clan.id);
                c.allyProposals.Remove(clan.id);
                c.knownWards.RemoveAll(k => k.clanId == clan.id);
            }
            Store.routes.RemoveAll(r => r.clanA == clan.id || r.clanB == clan.id);
            Store.raids.RemoveAll(r => r.Involves(clan.id));
            // The list is copied first, because offers are removed while looping. Goods are
            // refunded only for offers the disbanding clan did not make; its own stakes go with
            // it.
            foreach (var off in Store.offers.Where(o => o.fromClan == clan.id || o.toClan == clan.id).ToList())
            {
                Store.offers.Remove(off);
                if (off.fromClan != clan.id && HoldsProposerGoods(off)) RefundOffer(off, "counterparty disbanded");
            }
            // Shipments are retired before the clan is removed, while ById can still find it to
            // take snapshots of its posts.
            RetireShipmentsFor(clan.id);
            Store.tradeLog.RemoveAll(e => e.clanId == clan.id);
            Store.storeLog.RemoveAll(e => e.clanId == clan.id);
            Store.claims.RemoveAll(c => c.clanId == clan.id);
            Store.outposts.RemoveAll(o => o.clanId == clan.id);
            Store.ravens.RemoveAll(r => r.clanId == clan.id);
            Store.clans.Remove(clan);
            Dirty = true;
        }

        /// <summary>
        /// Ends one alliance completely: offers between them, their shared route
        /// and its stock. Without this a proposal aimed at an ally could still be
        /// accepted after the alliance was repudiated.
        /// </summary>
        public void BreakAlliance(Clan a, Clan b)
        {
            a.allies.Remove(b.id);
            b.allies.Remove(a.id);
            a.allyProposals.Remove(b.id);
            b.allyProposals.Remove(a.id);
            Store.routes.RemoveAll(r => r.Connects(a.id, b.id));
            foreach (var off in Store.offers.Where(o => (o.fromClan == a.id && o.toClan == b.id) ||
                                                        (o.fromClan == b.id && o.toClan == a.id)).ToList())
            {
                // Goods are refunded before the offer is removed. RefundOffer needs the offer's
                // fields.
                if (HoldsProposerGoods(off)) RefundOffer(off, "alliance ended");
                Store.offers.Remove(off);
            }
            Dirty = true;
        }

        public static bool HoldsProposerGoods(TradeOffer o)
        {
            // An open offer, a countered one and one waiting on the accepter's
            // escrow all hold the proposer's up-front goods.
            return o != null && (o.State == OfferState.Open || o.State == OfferState.Countered ||
                o.State == OfferState.AwaitingAccepterEscrow);
        }

        public void RefundOffer(TradeOffer offer, string reason)
        {
            var clan = ById(offer.fromClan);
            // A clan in inactivity cleanup gets no refund, because its goods are being wound up.
            if (clan == null || clan.inactivityCleanupStartedAt > 0) return;
            ReturnPaid(clan, offer.give, offer.fromPostUser, offer.fromPostId,
                "refund-" + offer.id, reason);
        }

        /// <summary>
        /// Puts up-front goods back at a post of the clan's, as a shipment of
        /// their own that arrives at once. Deterministic id, so a crash between
        /// queueing and saving cannot queue the same refund twice.
        /// </summary>
        public void ReturnPaid(Clan clan, List<ItemStack> items, long postUser, uint postId,
                               string refundId, string reason)
        {
            if (clan == null || items == null || items.Count == 0) return;
            // The refund id is fixed for each offer, so a refund queued again after a crash finds
            // the first one and stops.
            if (Store.shipments.Any(s => s.id == refundId)) return;
            var post = clan.FindPost(postUser, postId);
            Store.shipments.Add(new Shipment
            {
                id = refundId,
                toClan = clan.id,
                fromClanTag = "REFUND",
                items = items.Select(i => i.Clone()).ToList(),
                departedAt = Now(), arriveAt = Now(),
                state = (int)ShipmentState.InTransit,
                toPostUser = postUser, toPostId = postId,
                toPostLabel = post != null ? post.Label : null,
                destinationPost = Snapshot(post),
                note = reason
            });
            Dirty = true;
            Util.Log.Info(I18n.LocalizationRuntime.Diagnostic("diagnostic.trade.refunded", new Dictionary<string, string> { ["id"] = refundId, ["tag"] = clan.tag, ["reason"] = I18n.LocalizationRuntime.Term(reason, "ui.trade.reason.") }));
        }

        /// <summary>How one player sees another: rival, ally, self, or nothing shared.</summary>
        public Relation RelationBetween(long playerA, long playerB)
        {
            if (playerA == playerB) return Relation.Self;
            var ca = ByPlayer(playerA); var cb = ByPlayer(playerB);
            if (ca == null || cb == null) return Relation.Neutral;
            if (ca.id == cb.id) return Relation.SameClan;
            return AreAllied(ca, cb) ? Relation.Ally : Relation.Rival;
        }

        /// <summary>How long goods take to reach: distance over speed, never under five seconds.</summary>
        public float TransitSeconds(float distance)
        {
            // For example, 2500 m at 60 s per km takes 150 s. The speed is read as at least 1 s
            // per km, and the result is never below 5 s.
            return Math.Max(5f, distance / 1000f * Math.Max(1f, ModConfig.CaravanSecondsPerKm.Value));
        }

        /// <summary>
        /// Puts goods on their way: the deed is already settled, the goods
        /// just travel.
        ///
        /// When a destination post is wanted, its exact state is frozen INTO
        /// the shipment too: the claim object it points at can be dismantled
        /// or renamed between now and arrival.
        /// </summary>
        public Shipment Dispatch(Clan toClan, string fromTag, List<ItemStack> items, float distance,
            TradePost destination = null, TradePost source = null)
        {
            long now = Now();
            var shipment = new Shipment
            {
                id = NextId(),
                toClan = toClan.id,
                fromClanTag = fromTag,
                items = items.Select(i => i.Clone()).ToList(),
                departedAt = now,
                arriveAt = now + (long)TransitSeconds(distance),
                state = (int)ShipmentState.InTransit,
                toPostUser = destination != null ? destination.zdoUser : 0,
                toPostId = (uint)(destination != null ? destination.zdoId : 0),
                toPostLabel = destination != null ? destination.Label : null,
                destinationPost = Snapshot(destination),
                routeKnown = source != null && destination != null,
                fromX = source != null ? source.x : 0f, fromZ = source != null ? source.z : 0f,
                toX = destination != null ? destination.x : 0f, toZ = destination != null ? destination.z : 0f
            };
            Store.shipments.Add(shipment);
            Dirty = true;
            return shipment;
        }

        /// <summary>Periodic housekeeping: dead offers and stale invites.</summary>
        public void Tick()
        {
            long now = Now();
            foreach (var o in Store.offers.ToList())
            {
                // An offer whose trade inventory transaction is still pending
                // is left alone.
                if (Store.inventoryTransactions.Any(t => t.parentId == o.id &&
                    (t.purpose == "trade-proposer" || t.purpose == "trade-accepter") &&
                    (t.state == InventoryTransactionState.Prepared || t.state == InventoryTransactionState.AwaitingWorldSave))) continue;
                if ((o.State == OfferState.Open || o.State == OfferState.AwaitingAccepterEscrow) &&
                    o.escrowLockUntil > 0 && now > o.escrowLockUntil)
                {
                    // The accepter never paid. Give the proposer's goods back.
                    if (HoldsProposerGoods(o)) RefundOffer(o, "counterparty never paid");
                    Store.offers.Remove(o);
                    Dirty = true;
                    Util.Log.Debug("Offer " + o.id + " timed out waiting for escrow.");
                }
            }
            // An invite to someone who is already in a clan can never be accepted.
            foreach (var c in Store.clans)
            {
                // An invite is removed once its target belongs to any clan, including the inviting
                // one.
                if (c.invites.RemoveAll(id => ByPlayer(id) != null) > 0) Dirty = true;
            }
        }

        public WardClaim FindClaim(long wardUser, uint wardId)
        {
            return Store.claims.FirstOrDefault(c => c.wardUser == wardUser && c.wardId == wardId);
        }

        /// <summary>
        /// A moved camp leaves a new ZDO at the new spot. Raids, known wards and
        /// raven missions that pointed at the old ID follow it.
        /// <paramref name="map"/> is empty when the caller could not see the
        /// new ZDOs.
        /// </summary>
        public void RemapWardRefs(Dictionary<(long, uint), (long, uint)> map)
        {
            // An empty map means nothing changes, and Dirty stays unset.
            if (map.Count == 0) return;
            foreach (var c in Store.clans) foreach (var w in c.knownWards)
            {
                (long, uint) to;
                if (!w.onOutpost && map.TryGetValue((w.wardUser, w.wardId), out to)) { w.wardUser = to.Item1; w.wardId = to.Item2; }
            }
            foreach (var r in Store.raids)
            {
                (long, uint) to;
                if (!r.onOutpost && map.TryGetValue((r.wardUser, r.wardId), out to)) { r.wardUser = to.Item1; r.wardId = to.Item2; }
            }
            foreach (var k in Store.ravens)
            {
                (long, uint) to;
                // Raven origins are remapped whatever the onOutpost setting, unlike wards and
                // raids.
                if (map.TryGetValue((k.originWardUser, k.originWardId), out to)) { k.originWardUser = to.Item1; k.originWardId = to.Item2; }
            }
            Dirty = true;
        }

        /// <summary>See <see cref="RemapWardRefs"/>.</summary>
        public void RemapOutpostRefs(Dictionary<(long, uint), (long, uint)> map)
        {
            if (map.Count == 0) return;
            foreach (var c in Store.clans) foreach (var w in c.knownWards)
            {
                (long, uint) to;
                if (w.onOutpost && map.TryGetValue((w.wardUser, w.wardId), out to)) { w.wardUser = to.Item1; w.wardId = to.Item2; }
            }
            foreach (var r in Store.raids)
            {
                (long, uint) to;
                if (r.onOutpost && map.TryGetValue((r.wardUser, r.wardId), out to)) { r.wardUser = to.Item1; r.wardId = to.Item2; }
            }
            Dirty = true;
        }

        /// <summary>
        /// The same idea for trade posts: offers and shipments point at the
        /// post's ZDO, and follow it when it moves.
        /// </summary>
        public void RemapPostRefs(Dictionary<(long, uint), (long, uint)> map)
        {
            if (map.Count == 0) return;
            foreach (var o in Store.offers)
            {
                (long, uint) to;
                if (map.TryGetValue((o.fromPostUser, o.fromPostId), out to)) { o.fromPostUser = to.Item1; o.fromPostId = to.Item2; }
                if (map.TryGetValue((o.toPostUser, o.toPostId), out to)) { o.toPostUser = to.Item1; o.toPostId = to.Item2; }
            }
            foreach (var s in Store.shipments)
            {
                (long, uint) to;
                if (map.TryGetValue((s.toPostUser, s.toPostId), out to))
                {
                    s.toPostUser = to.Item1; s.toPostId = to.Item2;
                    // The frozen destination copy follows the move too, so a delivery still points
                    // at the live post.
                    if (s.destinationPost != null) { s.destinationPost.zdoUser = to.Item1; s.destinationPost.zdoId = to.Item2; }
                }
            }
            Dirty = true;
        }

        /// <summary>
        /// Retires every shipment addressed to a clan that is not yet delivered
        /// or retired, emptying its goods. Returns whether anything changed.
        /// </summary>
        public bool RetireShipmentsFor(string clanId)
        {
            var clan = ById(clanId);
            bool changed = false;
            foreach (var s in Store.shipments.Where(s => s.toClan == clanId && s.State != ShipmentState.Delivered && s.State != ShipmentState.Retired).ToList())
            {
                // A snapshot is taken before retiring, so the shipment still records where it was
                // headed.
                if (s.destinationPost == null && clan != null) s.destinationPost = Snapshot(clan.FindPost(s.toPostUser, s.toPostId));
                s.items.Clear(); s.State = ShipmentState.Retired; s.waitReason = null; s.note = null; s.routeKnown = false; changed = true;
            }
            if (changed) Dirty = true;
            return changed;
        }

        /// <summary>A frozen copy of a set post; null when there is none.</summary>
        static TradePost Snapshot(TradePost post)
        {
            if (post == null || !post.set) return null;
            return new TradePost { set = true, name = post.name, width = post.width,
                height = post.height, zdoUser = post.zdoUser, zdoId = post.zdoId,
                x = post.x, y = post.y, z = post.z, uid = post.uid, prefab = post.prefab };
        }

        public static float DistanceBetween(TradePost a, TradePost b)
        {
            if (a == null || b == null) return 0f;
            return UnityEngine.Vector3.Distance(
                new UnityEngine.Vector3(a.x, 0, a.z),
                new UnityEngine.Vector3(b.x, 0, b.z));
        }

        /// <summary>
        /// The shortest distance between any set post of one clan and any of
        /// another's. The return value is false when either clan has no set
        /// post at all, so the caller can say why rather than guessing.
        /// </summary>
        public bool TryShortestDistance(Clan a, Clan b, out float distance)
        {
            distance = 0f;
            if (a == null || b == null) return false;
            float best = 0f; bool any = false;
            foreach (var pa in a.tradePosts) foreach (var pb in b.tradePosts)
            {
                if (pa == null || pb == null || !pa.set || !pb.set) continue;
                float d = UnityEngine.Vector3.Distance(new UnityEngine.Vector3(pa.x, 0, pa.z),
                    new UnityEngine.Vector3(pb.x, 0, pb.z));
                // The first pair found sets the best distance. Unset or null posts never count, so
                // "any" reports whether a real pair existed.
                if (!any || d < best) { best = d; any = true; }
            }
            distance = best;
            return any;
        }

        public Raid ActiveRaidBetween(string clanA, string clanB)
        {
            return Store.raids.FirstOrDefault(r => r.State == RaidState.Active &&
                ((r.attackerClan == clanA && r.defenderClan == clanB) ||
                 (r.attackerClan == clanB && r.defenderClan == clanA)));
        }

        public Raid RaidInvolving(string clanId)
        {
            return Store.raids.FirstOrDefault(r => r.State == RaidState.Active && r.Involves(clanId));
        }

        /// <summary>
        /// Ends any raid whose timer has run out. Called on the server - the
        /// defender may be offline the whole time, which is the point.
        /// </summary>
        public List<Raid> TickRaids(Func<Raid, bool> canTick = null)
        {
            long now = Now();
            var ended = new List<Raid>();
            foreach (var r in Store.raids)
            {
                if (canTick != null && !canTick(r)) continue;
                if (r.State != RaidState.Active) continue;
                // A raid that reaches its end time without a capture counts as a defender win.
                if (now >= r.endsAt)
                {
                    r.State = RaidState.DefenderVictory;
                    r.captureProgress = 0;
                    r.capturingClan = null;
                    // The result is returned to the caller here; flagged so it
                    // is not announced again.
                    r.announcedEnd = true;
                    LogRaid(r);
                    ended.Add(r);
                    Dirty = true;
                }
            }
            // Keep recent results around for a while so everyone sees them.
            Store.raids.RemoveAll(r => r.Finished && now - r.endsAt > 3600);
            return ended;
        }

        public Snapshot BuildSnapshot(Func<long, bool> isOnline = null, Func<long, long> peerOf = null)
        {
            var snap = new Snapshot();
            foreach (var c in Store.clans)
            {
                var sc = new SyncClan
                {
                    id = c.id, tag = c.tag, name = c.name,
                    colourId = c.colourId, warbound = c.warbound, emblemId = c.emblemId,
                    storeCamps = c.storeCamps, storeWardStore = c.storeWardStore,
                    storeMembers = c.storeMembers, storeBanners = c.storeBanners
                };
                foreach (var m in c.members)
                {
                    sc.members.Add(new SyncMember
                    {
                        playerId = m.playerId, name = m.name, rank = m.rank,
                        combatant = IsCombatant(m.playerId),
                        online = isOnline != null && isOnline(m.playerId),
                        peer = peerOf != null ? peerOf(m.playerId) : 0
                    });
                }
                sc.allies.AddRange(c.allies);
                snap.clans.Add(sc);
            }
            snap.combatants.AddRange(Store.combatants);
            // Actual state only; no raid is sent while economic recovery is required.
            foreach (var r in Store.raids)
                if (r.State == RaidState.Active && !EconomicRecoveryRequired)
                    snap.raids.Add(new SyncRaid
                    {
                        attackerClan = r.attackerClan, defenderClan = r.defenderClan,
                        active = true, endsAt = r.endsAt,
                        wardUser = r.wardUser, wardId = r.wardId,
                        onOutpost = r.onOutpost, x = r.wardX, z = r.wardZ,
                        shieldSecondsLeft = (int)Math.Max(0, r.shieldUntil - Now())
                    });
            return snap;
        }
    }
}
