using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>
    /// What a character is held accountable to.
    ///
    /// Fresh characters. A character that is new to this world must arrive carrying
    /// nothing beyond the starting kit, with no forsaken power and no skill above
    /// the configured cap. Characters already of this world when the restriction
    /// began are kept as they are.
    ///
    /// Characters bound to this world. A known character's report is remembered
    /// each time it is admitted; a character that comes back with more gear,
    /// materials, skill or power than it was last measured with is turned away,
    /// except for trinkets the store still holds for it.
    ///
    /// Measures live in the clan database; a measure that changed is written out
    /// no more often than once a minute, and at once when the character leaves.
    /// </summary>
    public static class CharacterRegistry
    {
        // How often the active measure may be written to disk.
        private static long _nextMeasureSave;
        private const long MeasureSaveSeconds = 60;

        // Characters that played while clan changes were paused, kept in a file of
        // their own next to the world's clan data.
        private static HashSet<long> _pausedPlay;
        private static string _pausedPlayPath;

        // Working out who already belongs to a world that has players in it. The
        // world's objects are read slice by slice so no step blocks for long.
        private static readonly System.Reflection.FieldInfo ObjectsById =
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static ZDO[] _reading;
        private static int _readAt;
        private static HashSet<long> _found;
        private const double SliceMs = 2.0;

        // ---- The join door ------------------------------------------------------

        /// <summary>Judge an arriving character.
        /// Returns the reason to refuse it, or null to let it through; a character
        /// let through is then recorded.</summary>
        public static string Judge(ClanDatabase db, long playerId, string name,
            string platformId, List<string> lines)
        {
            string reason = JudgeAtDoor(db, playerId, name, platformId, lines);
            // Only a character let through is recorded. A refused one leaves its stored measure
            // untouched.
            if (reason == null) Admitted(db, playerId, name, platformId, lines);
            return reason;
        }

        /// <summary>Whether a character may join, without recording anything.
        /// Returns the reason to refuse it, or null to let it through.</summary>
        public static string JudgeAtDoor(ClanDatabase db, long playerId, string name, string platformId,
            List<string> lines)
        {
            // A missing database or a player id of 0 cannot be judged, so the character is let
            // through.
            if (db == null || playerId == 0) return null;
            if (Exempt(platformId)) return null;
            // With both restrictions off there is nothing to enforce, and the migration below is
            // not started from here.
            if (!ModConfig.FreshCharactersRequired.Value && !ModConfig.BindCharactersToServer.Value) return null;

            // A database that could not be read holds nothing to judge a character on.
            if (db.Unreadable) return null;

            // Migration runs in slices across calls, so the first arrivals may be asked to wait
            // more than once.
            EnsureMigrated(db);

            // Until the world's existing characters have been found, nobody can be
            // judged, so the arrival is asked to come back shortly.
            if (!db.Store.charactersMigrated)
            {
                if (db.EconomicRecoveryRequired)
                    return "Clan changes are paused because economic save recovery is required. Ask the server administrator to inspect the database and its economic seal.";
                Log.Info("Fresh characters: the world is not ready yet, so " + name + " was asked to wait.");
                return "This server is still starting up. Try again in a moment.";
            }

            var persistent = CharacterRegistry.Report.Parse(lines);
            var known = Find(db, playerId);
            if (known == null)
            {
                // A character that played here while clan changes were paused is
                // not treated as a new arrival.
                if (PlayedWhilePaused(playerId)) return null;
                if (db.EconomicRecoveryRequired)
                    return "This server isn't taking new characters right now: its clan records are paused until an administrator has checked them. Try again later.";
                if (ModConfig.FreshCharactersRequired.Value)
                {
                    // An unreadable save is let in when the server has asked for
                    // that, and refused otherwise.
                    if (persistent.Unreadable && !ModConfig.RefuseUnreadableCharacters.Value)
                    {
                        Log.Warn(
                            "Fresh characters: could not read " + name + " (" + playerId +
                            "), and RefuseUnreadableCharacters is off - letting them in unchecked.");
                    }
                    else
                    {
                        // For an unreadable save, "could not be read" is used directly as the
                        // reason, since NotFresh needs parsed contents.
                        string why = persistent.Unreadable ? "could not be read" : NotFresh(persistent);
                        if (why != null)
                        {
                            if (persistent.Unreadable)
                            {
                                Log.Warn(
                                    "Fresh characters: could not read " + name + " (" + playerId +
                                    ")'s save file. If this happens to everyone, Valheim has changed " +
                                    "the save format and Clan Wars needs updating; set " +
                                    "RefuseUnreadableCharacters=false to keep the door open until then.");
                            }
                            else
                            {
                                Log.Info(
                                    "Fresh characters: turned away " + name + " (" + playerId +
                                    ") - new here, and " + why + ".");
                            }
                            return "This server only accepts fresh characters, and " + name + " " + why +
                                   ". Create a new character to join Clan Wars.";
                        }
                    }
                    // A report whose skills could not be read was judged on its
                    // items and power alone.
                    if (persistent.SkillsUnknown)
                    {
                        Log.Warn(
                            "Fresh characters: read " + name +
                            "'s pack but not their skills, so they were judged on what they carry alone. " +
                            "A Valheim update has most likely moved the save format.");
                    }
                }
                // A new character that passes, or when fresh arrival is not required, is let
                // through. Admitted then records it.
                return null;
            }
            // A known character whose save could not be understood is refused when
            // the server asks for that; see ModConfig.RefuseUnreadableCharacters.
            if (persistent.Unreadable && ModConfig.RefuseUnreadableCharacters.Value)
            {
                return "Clan Wars could not read your character. " +
                       "Make sure you run Clan Wars 1.2.3, then try again.";
            }
            // While clan changes are paused no measured decision is made.
            if (db.EconomicRecoveryRequired) return null;
            // A character that played while clan changes were paused is let through;
            // what it has now is what it is held to from here.
            if (PlayedWhilePaused(playerId)) return null;
            // A known character may not come back with more than it was last measured with.
            if (known.reported && ModConfig.BindCharactersToServer.Value && !persistent.Unreadable)
            {
                // The stored report is parsed fresh on each arrival. If it cannot be read, Parse
                // marks it unreadable, and its empty items mean anything carried now counts as
                // gained.
                string gained = Gained(CharacterRegistry.Report.Parse(known.report), persistent,
                    Due(db, playerId, persistent));
                if (gained != null)
                {
                    Log.Info("Fresh characters: turned away " + name + " (" + playerId + ") - came back with " + gained + ".");
                    return name + " has gained " + gained + " away from this server. " +
                           "Only what a character earns here may come here.";
                }
            }
            return null;
        }

        /// <summary>
        /// A character has been let in: write down what it arrived with. While clan
        /// changes are paused, or the database cannot be read, nothing is recorded and
        /// the character is noted as having played while paused instead.
        /// </summary>
        public static void Admitted(ClanDatabase db, long playerId, string name, string platformId, List<string> lines)
        {
            if (db == null || playerId == 0 || lines == null) return;

            // This must be read before Record runs, because Record adds an entry for a new
            // character.
            bool first = Find(db, playerId) == null;

            if (db.EconomicRecoveryRequired || db.Unreadable)
            {
                // A character never seen before that arrives during a pause is noted only when the
                // database is unreadable. Otherwise nothing is kept for it, and it is judged as
                // new once the pause ends.
                if (!first || db.Unreadable) NotePlayedWhilePaused(playerId);
                return;
            }
            Record(db, playerId, name, lines);
            db.Dirty = true;

            // A character that played while paused has now been measured afresh;
            // once that is saved it no longer needs to be remembered as such.
            if (PlayedWhilePaused(playerId) && !db.Unreadable && db.Save(true)
                && ForgetPlayedWhilePaused(playerId))
            {
                Log.Info("Fresh characters: " + name + " (" + playerId + ") played while clan changes were paused; what it has now is what it is held to from here.");
            }

            if (first && !Exempt(platformId) && (ModConfig.FreshCharactersRequired.Value
                || ModConfig.BindCharactersToServer.Value))
            {
                Log.Info("Fresh characters: " + name + " (" + playerId + ") joins for the first time, fresh.");
            }
        }

        /// <summary>Note what a character carries as this world's own. An unreadable
        /// save only updates the name and last-seen time, so the last good measure
        /// is kept.</summary>
        public static void Record(ClanDatabase db, long playerId, string name, List<string> lines)
        {
            // While clan changes are paused, nothing is written.
            if (db != null && db.EconomicRecoveryRequired) return;
            if (db == null || playerId == 0 || lines == null) return;

            var persistent = CharacterRegistry.Report.Parse(lines);
            var known = Find(db, playerId);

            if (persistent.Unreadable)
            {
                if (known == null)
                {
                    known = new KnownCharacter { playerId = playerId, firstSeen = ClanDatabase.Now() };
                    db.Store.characters.Add(known);
                }
                // An empty name does not overwrite a recorded one.
                if (!string.IsNullOrEmpty(name)) known.name = name;
                known.lastSeen = ClanDatabase.Now();
                return;
            }

            // A report without skills does not replace a recorded measure that has them.
            if (persistent.SkillsUnknown && known != null && known.reported
                && !CharacterRegistry.Report.Parse(known.report).SkillsUnknown)
            {
                known.lastSeen = ClanDatabase.Now();
                return;
            }

            if (known == null)
            {
                known = new KnownCharacter { playerId = playerId, firstSeen = ClanDatabase.Now() };
                db.Store.characters.Add(known);
            }
            // The report on disk is captured before known.report is overwritten below, and only
            // the first time since the last save. Growth is then measured against what would
            // survive a restart, not against the previous in-memory admission.
            if (!_durable.ContainsKey(playerId))
                _durable[playerId] = known.reported ? known.report : null;
            if (!string.IsNullOrEmpty(name)) known.name = name;
            known.lastSeen = ClanDatabase.Now();
            known.reported = true;
            known.report = new List<string>(lines);

            // A measure that has grown past what is on disk is due to be saved.
            if ((ModConfig.BindCharactersToServer.Value || ModConfig.FreshCharactersRequired.Value)
                && Gained(CharacterRegistry.Report.Parse(_durable[playerId]), persistent,
                    Due(db, playerId, persistent)) != null)
                _unsaved.Add(playerId);
            // A call on every record means queued measures go out as soon as the minute has
            // passed.
            SaveMeasures(db);
        }

        /// <summary>Write the active measures out, at most once per
        /// <see cref="MeasureSaveSeconds"/>.</summary>
        public static void SaveMeasures(ClanDatabase db)
        {
            // While paused or unreadable nothing is written, and _unsaved keeps its entries until
            // a later save succeeds.
            if (_unsaved.Count == 0 || db == null || db.Unreadable || db.EconomicRecoveryRequired) return;
            long now = ClanDatabase.Now();
            if (now < _nextMeasureSave) return;
            // The next allowed write time moves forward even if the save below fails, so a failing
            // disk is retried at most once per MeasureSaveSeconds.
            _nextMeasureSave = now + MeasureSaveSeconds;

            if (!db.Save(true)) return;
            _unsaved.Clear();
            foreach (var c in db.Store.characters)
                if (c != null && _durable.ContainsKey(c.playerId))
                    _durable[c.playerId] = c.reported ? c.report : null;
        }

        /// <summary>A character is leaving: any measure of it not yet on disk is
        /// written at once.</summary>
        public static void Left(ClanDatabase db, long playerId)
        {
            if (!_unsaved.Contains(playerId)) return;
            // Zeroing the write time lets a leaving character's measure bypass the once-a-minute
            // limit.
            _nextMeasureSave = 0;
            SaveMeasures(db);
        }

        private static string PausedPlayPath()
        {
            string folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "ClanWars");
            return System.IO.Path.Combine(folder,
                ClanWars.Util.Compat.WorldName() + ".clans.json.paused-play");
        }

        /// <summary>The characters that played while clan changes were paused, read
        /// once per world file and then kept in memory until <see cref="Forget"/>.</summary>
        private static HashSet<long> PausedPlay()
        {
            string path;
            try { path = PausedPlayPath(); }
            catch (Exception e)
            {
                Log.Warn("Fresh characters: no file for who played while clan changes were paused: " + e.Message);
                // Without a path, the set lives only in memory and is never written, because
                // _pausedPlayPath stays null.
                return _pausedPlay ?? (_pausedPlay = new HashSet<long>());
            }
            // The set is cached per path. A different world name reads a fresh file instead of
            // reusing the last world's set.
            if (_pausedPlay != null && _pausedPlayPath == path) return _pausedPlay;

            _pausedPlayPath = path;
            _pausedPlay = new HashSet<long>();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    foreach (string line in System.IO.File.ReadAllLines(path))
                    {
                        long id;
                        // Blank, malformed and zero lines are ignored rather than failing the
                        // whole file.
                        if (long.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id != 0)
                            _pausedPlay.Add(id);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Fresh characters: could not read who played while clan changes were paused (" + path + "): " + e.Message);
            }
            return _pausedPlay;
        }

        private static void SavePausedPlay()
        {
            string path = _pausedPlayPath;
            if (path == null) return;
            try
            {
                // Nothing left to remember: the file is removed.
                if (_pausedPlay == null || _pausedPlay.Count == 0)
                {
                    // An empty set deletes the file rather than leaving an empty one behind.
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    return;
                }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllLines(path,
                    _pausedPlay.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray());
            }
            catch (Exception e)
            {
                Log.Warn("Fresh characters: could not write who played while clan changes were paused (" + path + "): " + e.Message);
            }
        }

        public static bool PlayedWhilePaused(long playerId)
        {
            return playerId != 0 && PausedPlay().Contains(playerId);
        }

        public static void NotePlayedWhilePaused(long playerId)
        {
            if (playerId == 0) return;
            // HashSet.Add returns false for an id already listed, so the file is rewritten only
            // when the set changes.
            if (!PausedPlay().Add(playerId)) return;
            SavePausedPlay();
        }

        /// <summary>Drops a character from those who played while clan changes were
        /// paused. Returns whether it was one of them.</summary>
        private static bool ForgetPlayedWhilePaused(long playerId)
        {
            if (playerId == 0) return false;
            if (!PausedPlay().Remove(playerId)) return false;
            SavePausedPlay();
            return true;
        }

        /// <summary>Forget what has been read for this world.</summary>
        public static void Forget()
        {
            _reading = null;
            _readAt = 0;
            _found = null;

            _pausedPlay = null;
            _pausedPlayPath = null;
            _durable.Clear();
            _unsaved.Clear();
            // A later world must not inherit this one's write time.
            _nextMeasureSave = 0;
        }

        /// <summary>
        /// The once-only step that records every character already of this world -
        /// clan members, the creators and owners of the world's objects, and the
        /// local player - as known, so they are kept as they are. The world's
        /// objects are read in slices of at most <see cref="SliceMs"/> milliseconds.
        /// </summary>
        public static void EnsureMigrated(ClanDatabase db)
        {
            // While paused or unreadable the scan does not start, and a scan in progress does not
            // continue.
            if (db != null && (db.EconomicRecoveryRequired || db.Unreadable)) return;
            if (db == null || db.Store.charactersMigrated || ZDOMan.instance == null) return;

            // Nothing is read until the server says the world is ready.
            if (ClanServer.Instance == null || !ClanServer.Instance.WorldReady()) return;

            if (_reading == null)
            {
                var byId = ObjectsById?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
                if (byId == null) return;
                _reading = new ZDO[byId.Count];
                // The objects are copied into a snapshot, so the world can change between slices
                // without disturbing the read position held in _readAt.
                byId.Values.CopyTo(_reading, 0);
                _readAt = 0;
                _found = new HashSet<long>();
                // Clan members are counted as already of this world even if none of their objects
                // are found.
                foreach (var c in db.Store.clans)
                    foreach (var m in c.members)
                        if (m.playerId != 0) _found.Add(m.playerId);
                Log.Info("Fresh characters: reading " + _reading.Length +
                         " world objects to find who already belongs here.");
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (_readAt < _reading.Length)
            {
                var z = _reading[_readAt++];
                if (z != null)
                {
                    try
                    {
                        long creator = z.GetLong(ZDOVars.s_creator, 0L);
                        if (creator != 0L) _found.Add(creator);
                        long owner = z.GetLong(ZDOVars.s_owner, 0L);
                        if (owner != 0L) _found.Add(owner);
                    }
                    catch { }
                }
                // The clock is checked only once every 1024 objects, so a slice may run a little
                // past SliceMs.
                if ((_readAt & 1023) == 0)
                {
                    // Out of time for this slice: carry on next call.
                    if (clock.Elapsed.TotalMilliseconds >= SliceMs) return;
                }
            }
            // The local player is added for a server that is also a player's game.
            var me = Player.m_localPlayer;
            if (me != null) _found.Add(me.GetPlayerID());

            var known = new HashSet<long>(db.Store.characters.Select(c => c.playerId));
            int added = 0;
            foreach (long id in _found)
            {
                // HashSet.Add returns false for an id already known, so characters with a measure
                // keep it and no duplicates are added.
                if (!known.Add(id)) continue;
                db.Store.characters.Add(new KnownCharacter { playerId = id, firstSeen = ClanDatabase.Now() });
                added++;
            }
            // The flag is set only after every object has been read and the local player added.
            // Until then, JudgeAtDoor asks arrivals to wait.
            db.Store.charactersMigrated = true;
            db.Dirty = true;
            _reading = null;
            _found = null;
            Log.Info("Fresh characters: " + added + " character(s) already of this world are kept as they are.");
        }

        // ---- The two restrictions -----------------------------------------------

        private static KnownCharacter Find(ClanDatabase db, long playerId)
        {
            return db.Store.characters.FirstOrDefault(c => c.playerId == playerId);
        }

        /// <summary>
        /// What a character was last recorded carrying, by prefab, summed over all
        /// qualities and capped at int.MaxValue.
        /// </summary>
        internal static Dictionary<string, int> Carried(ClanDatabase db, long playerId)
        {
            var byPrefab = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var c = db == null ? null : Find(db, playerId);
            if (c == null || !c.reported) return byPrefab;

            foreach (var kv in Report.Parse(c.report).Items)
            {
                int total = 0;
                // A saturating add, so a total that would pass int.MaxValue is held at
                // int.MaxValue.
                foreach (int n in kv.Value.Values) total = total > int.MaxValue - n ? int.MaxValue : total + n;
                byPrefab[kv.Key] = total;
            }
            return byPrefab;
        }

        // ---- Exempt players -----------------------------------------------------

        /// <summary>Whether the platform id is on the exempt list. Ids are compared
        /// with any platform prefix (up to the last underscore) removed.</summary>
        private static bool Exempt(string platformId)
        {
            return !string.IsNullOrEmpty(platformId) &&
                   ModConfig.List(ModConfig.ExemptPlayers.Value).Any(id => SameId(id, platformId));
        }

        private static bool SameId(string a, string b)
        {
            return string.Equals(BareId(a), BareId(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string BareId(string id)
        {
            id = (id ?? "").Trim();
            int cut = id.LastIndexOf('_');
            // Only text after the last underscore is compared, so "Steam_123" and "123" match, and
            // "a_b_123" also becomes "123".
            return cut < 0 ? id : id.Substring(cut + 1);
        }

        // ---- Restriction one: arriving fresh -------------------------------------

        /// <summary>
        /// How far a character has moved on from where a new character stands, as a
        /// reason to refuse it, or null if it has not. One of each starting item at
        /// quality 1 is allowed; everything else counts. The reason says what kind of
        /// thing the character had, not which item.
        /// </summary>
        private static string NotFresh(CharacterRegistry.Report r)
        {
            var starter = StarterItems();

            int moved = 0;
            foreach (var kv in r.Items)
                foreach (var q in kv.Value)
                    moved += starter.Contains(kv.Key) && q.Key <= 1
                        ? Mathf.Max(0, q.Value - 1) : q.Value;
            if (moved > 0)
                return "carries " + moved + " item" + (moved == 1 ? "" : "s") + " beyond the starting kit";

            // A new character has no forsaken power.
            if (!string.IsNullOrEmpty(r.Power)) return "has a forsaken power";

            float cap = Mathf.Max(0f, ModConfig.FreshMaxSkillLevel.Value);
            foreach (var kv in r.Skills)
                if (kv.Value > cap + 0.001f)
                    return "has trained " + kv.Key + " to " + Mathf.FloorToInt(kv.Value);

            return null;
        }

        /// <summary>
        /// The items a new character may hold: the configured starter items plus the
        /// player prefab's default items.
        /// </summary>
        private static HashSet<string> StarterItems()
        {
            var starter = new HashSet<string>(
                ModConfig.List(ModConfig.FreshStarterItems.Value),
                StringComparer.OrdinalIgnoreCase);

            GameObject player = Game.instance != null ? Game.instance.m_playerPrefab : null;
            // Default items come from the player prefab's Humanoid. Without a running game, only
            // the configured list applies.
            GameObject[] giveAway = player != null ? player.GetComponent<Humanoid>()?.m_defaultItems : null;
            if (giveAway != null)
                foreach (var g in giveAway)
                    if (g != null) starter.Add(g.name);

            return starter;
        }

        // ---- Restriction two: carrying things back -------------------------------

        /// <summary>
        /// The trinkets still due to a character, by prefab: one for each waiting
        /// trinket it owns whose prefab and id the report also carries.
        /// </summary>
        private static Dictionary<string, int> Due(ClanDatabase db, long playerId, CharacterRegistry.Report has)
        {
            var due = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var t in db.Store.trinketsWaiting)
            {
                if (t == null || t.ownerId != playerId || string.IsNullOrEmpty(t.id)) continue;
                var item = StoreCatalog.ByKey(t.trinket);
                // A waiting trinket counts as due only when the report carries its exact
                // "prefab|id". Each one raises the gear allowance for that prefab by one.
                if (item == null || !item.IsTrinket || !has.Trinkets.Contains(item.Prefab + "|" + t.id)) continue;
                int count;
                due.TryGetValue(item.Prefab, out count);
                due[item.Prefab] = count + 1;
            }
            return due;
        }

        /// <summary>What a character holds that it did not have when last measured, as
        /// a reason to turn it away, or null. Gear is compared quality by quality, less
        /// the trinkets still due; materials and food may grow by the configured
        /// tolerance; skills by theirs; a new forsaken power is never allowed.</summary>
        private static string Gained(CharacterRegistry.Report had, CharacterRegistry.Report has,
            Dictionary<string, int> due)
        {
            int extra = 0;

            foreach (var kv in has.Items)
            {
                Dictionary<int, int> was;
                had.Items.TryGetValue(kv.Key, out was);

                if (IsGear(kv.Key))
                {
                    // For each quality, the pieces at that quality or better may not
                    // exceed what was measured plus the trinkets still due.
                    int owed;
                    due.TryGetValue(kv.Key, out owed);
                    foreach (int q in kv.Value.Keys)
                    {
                        // Gear is counted cumulatively from each quality upward, so an upgrade
                        // counts as a gain. For example, measured {q1:2} and now {q1:1, q2:1}: at
                        // q1 it is 2 against 2, which passes, but at q2 it is 1 against 0, which
                        // is refused unless a trinket of that prefab is owed.
                        int now = kv.Value.Where(x => x.Key >= q).Sum(x => x.Value);
                        int was_ = was == null ? 0 : was.Where(x => x.Key >= q).Sum(x => x.Value);
                        if (now > was_ + owed)
                            return LocalizationRuntime.SourceText("server.characterregistry.gained_equipment",
                                new Dictionary<string, string>
                                {
                                    ["prefab"] = kv.Key,
                                    ["quality"] = q.ToString(CultureInfo.InvariantCulture)
                                });
                    }
                    continue;
                }

                int quantity = kv.Value.Values.Sum();
                int before = was == null ? 0 : was.Values.Sum();
                // Materials and food are summed over all qualities, and only increases count. A
                // prefab that shrank or vanished does not offset another that grew. With a
                // tolerance of 10, gaining 6 wood and 5 stone makes 11, which is refused.
                extra += Mathf.Max(0, quantity - before);
            }

            // A negative tolerance is treated as 0.
            if (extra > Mathf.Max(0, ModConfig.ReturnItemTolerance.Value))
                return extra + " more materials and food";

            float skillSlack = Mathf.Max(0f, ModConfig.ReturnSkillTolerance.Value);

            // Skills are only compared when both reports could read them.
            if (!had.SkillsUnknown && !has.SkillsUnknown)
                foreach (var kv in has.Skills)
                {
                    float was;
                    // A skill missing from the earlier measure is compared against 0.
                    had.Skills.TryGetValue(kv.Key, out was);
                    if (kv.Value > was + skillSlack) return "a higher " + kv.Key + " skill";
                }

            // An unchanged power, or no power now, passes. Any other non-empty power is refused.
            if (!string.IsNullOrEmpty(has.Power) && has.Power != had.Power) return "a forsaken power";

            return null;
        }

        private static bool IsGear(string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item != null && item.m_itemData.IsEquipable();
        }

        /// <summary>Each character's report as last saved to disk, used to tell
        /// whether its current measure has grown since.</summary>
        private static readonly Dictionary<long, List<string>> _durable = new Dictionary<long, List<string>>();

        /// <summary>Characters whose active measure has grown and is not yet on disk.</summary>
        private static readonly HashSet<long> _unsaved = new HashSet<long>();

        private class Report
        {
            /// <summary>Whether any line in the report failed its checks.</summary>
            public bool Unreadable;

            /// <summary>Whether the report marks its skills as unknown.</summary>
            public bool SkillsUnknown;

            public static Report Parse(IEnumerable<string> lines)
            {
                var r = new Report();
                if (lines == null) return r;
                foreach (string line in lines)
                {
                    // Each line is a one-letter marker, a colon, then fields split on '|'. Lines
                    // in any other form, and unknown markers, are ignored.
                    if (string.IsNullOrEmpty(line) || line.Length < 2 || line[1] != ':') continue;
                    string rest = line.Substring(2);
                    string[] p = rest.Split('|');
                    switch (line[0])
                    {
                        case 'i':
                            if (p.Length < 3 || p[0].Length == 0 || p[0].Length > 256 ||
                                !int.TryParse(p[1], out int q) || !int.TryParse(p[2], out int n) ||
                                q < 1 || n < 1)
                            {
                                r.Unreadable = true;
                                break;
                            }

                            Dictionary<int, int> qualities;
                            if (!r.Items.TryGetValue(p[0], out qualities))
                                r.Items[p[0]] = qualities = new Dictionary<int, int>();

                            // Counts that would add up past int.MaxValue make the
                            // report unreadable rather than wrapping round.
                            qualities.TryGetValue(q, out int had);
                            long sum = (long)had + n;
                            // The sum is done in long so overflow can be detected; the quality
                            // keeps its previous count.
                            if (sum > int.MaxValue) { r.Unreadable = true; break; }
                            qualities[q] = (int)sum;
                            break;

                        case 's':
                            if (p.Length < 2 || p[0].Length == 0 || p[0].Length > 128 ||
                                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float level) ||
                                float.IsNaN(level) || float.IsInfinity(level) || level < 0f || level > 10000f)
                            {
                                r.Unreadable = true;
                                break;
                            }
                            r.Skills[p[0]] = level;
                            break;

                        case 'g':
                            // The whole text after the marker is the power name.
                            if (rest.Length > 256) { r.Unreadable = true; break; }
                            r.Power = rest;
                            break;

                        case 't':
                            // Exactly two non-empty fields, prefab and id; anything
                            // else is skipped rather than refused.
                            if (p.Length != 2 || p[0].Length <= 0 || p[0].Length > 256 ||
                                p[1].Length <= 0 || p[1].Length > 64) break;
                            // The trinket is stored as the raw "prefab|id" text, the same form Due
                            // builds to look it up.
                            r.Trinkets.Add(rest);
                            break;

                        case 'x':
                            // The one thing this format may mark unknown is the whole
                            // skill layout; anything else is damage.
                            if (rest == "noskills") r.SkillsUnknown = true;
                            else r.Unreadable = true;
                            break;
                    }
                }
                return r;
            }

            /// <summary>What the character was carrying, by prefab, with how many it
            /// had of each quality.</summary>
            public readonly Dictionary<string, Dictionary<int, int>> Items =
                new Dictionary<string, Dictionary<int, int>>();

            /// <summary>Skills as the report says they stand, by skill name.</summary>
            public readonly Dictionary<string, float> Skills = new Dictionary<string, float>();

            /// <summary>Trinkets the report says its character carries, as
            /// "prefab|id".</summary>
            public readonly HashSet<string> Trinkets =
                new HashSet<string>(StringComparer.Ordinal);

            public string Power = "";
        }
    }
}
