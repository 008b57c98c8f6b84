using ClanWars.Util;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClanWars.Model
{
    /// <summary>
    /// Tamper evidence for the economic database.  A sidecar file
    /// `&lt;database&gt;.economy-seal` records the schema, world, ledger generation
    /// and SHA-256 of the last saved database file.
    ///
    /// Validation criteria on load, in order:
    ///  1. a stable world identity is known and the file was not recovered from a backup;
    ///  2. no recovery marker `&lt;database&gt;.economy-recovery` exists;
    ///  3. the database and its seal both exist (bar the first-upgrade shape);
    ///  4. `schema`, `world` and `generation` match, and the sealed `sha256`
    ///     matches the file on disk.
    /// Any failure leaves the file untouched; the caller latches the recovery
    /// marker, and `tools/economy_release.ps1` is the way to inspect and release it.
    /// </summary>
    internal static class EconomySeal
    {
        internal static string SealPath(string path)
        {
            return path + ".economy-seal";
        }

        internal static string RecoveryPath(string path)
        {
            return path + ".economy-recovery";
        }

        internal static bool RecoveryExists(string path)
        {
            return Exists(RecoveryPath(path));
        }

        internal static bool SealExists(string path)
        {
            return Exists(SealPath(path));
        }

        internal static bool Exists(string path)
        {
            try
            {
                File.GetAttributes(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>Validates the database just read from disk.  On failure the
        /// file is left untouched and the caller latches.
        ///
        /// `firstUpgrade` is true when no seal exists and the database predates
        /// schema 5 with no ledger generation, no inventory transaction and no
        /// inventory return - the only missing-seal case admitted.
        ///
        /// `interrupted` is true when the file matches the next state an atomic
        /// intent recorded rather than the sealed one.</summary>
        internal static bool Validate(string path, byte[] primary, ClanStore store, long world,
            bool fromBackup, out bool firstUpgrade, out string reason)
        {
            bool interrupted;
            return Validate(path, primary, store, world, fromBackup, out firstUpgrade, out interrupted, out reason);
        }

        internal static bool Validate(string path, byte[] primary, ClanStore store, long world,
            bool fromBackup, out bool firstUpgrade, out bool interrupted, out string reason)
        {
            firstUpgrade = false;
            interrupted = false;
            reason = null;
            try
            {
                if (world == 0)
                    throw new InvalidDataException("stable world identity is unavailable");
                if (fromBackup)
                    throw new InvalidDataException("the clan database was recovered from a backup");
                if (Exists(RecoveryPath(path)))
                    throw new InvalidDataException("an unresolved economic recovery latch exists");

                // Only a database below schema 5 with no ledger generation, no inventory
                // transactions and no inventory returns may load without a seal; everything else
                // needs a seal or latches.
                bool sealPresent = Exists(SealPath(path));
                if (!sealPresent && store.version < 5
                    && string.IsNullOrEmpty(store.ledgerGeneration) && store.inventoryTransactions.Count == 0
                    && store.inventoryReturns.Count == 0)
                {
                    firstUpgrade = true;
                    return true;
                }
                // A seal with no primary bytes is rejected too, because there is nothing to hash
                // against it.
                if (!sealPresent || primary == null)
                    throw new InvalidDataException("the economic database seal is missing");

                JNode seal = JNode.Parse(File.ReadAllText(SealPath(path)));
                if (seal == null || !seal.IsObject)
                    throw new InvalidDataException("the economic seal could not be read");

                var mismatched = new System.Collections.Generic.List<string>();
                string hash = Hash(primary);
                // Two shapes are admitted: the state the seal names, or the next
                // state an atomic intent recorded before it was written.
                interrupted = IsNext(seal, hash, store.version);
                int sealedSchema = interrupted ? seal.Int("nextSchema", 0) : seal.Int("schema", 0);

                // Schema below 5 fails here even when the seal agrees, so an old file cannot pass
                // under a forged seal.
                if (store.version < 5)
                    mismatched.Add("the database schema " + store.version + " predates the seal");
                if (sealedSchema != store.version)
                    mismatched.Add("schema (seal " + sealedSchema + ", database "
                        + store.version + ")");
                // The seal, the database and this world must all carry the same identity; a copy
                // from another world fails on either side.
                if (seal.Long("world", 0) != world || store.ledgerWorld != world)
                    mismatched.Add("world (seal " + seal.Long("world", 0)
                        + ", database " + store.ledgerWorld + ", this world " + world + ")");
                // An empty ledger generation always mismatches, even when the seal's generation is
                // empty as well.
                if (string.IsNullOrEmpty(store.ledgerGeneration)
                    || seal.Str("generation", "") != store.ledgerGeneration)
                    mismatched.Add("generation (seal " + seal.Str("generation", "")
                        + ", database " + store.ledgerGeneration + ")");
                if (!interrupted && seal.Str("sha256", "") != hash)
                    mismatched.Add("sha256 (the database file changed since its last sealed save)");

                // All mismatches are gathered before throwing, so one reason lists every failed
                // field.
                if (mismatched.Count > 0)
                    throw new InvalidDataException("the database does not match its economic seal: "
                        + string.Join("; ", mismatched) + ". Run tools/economy_release.ps1"
                        + " against the database to inspect and release it");
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>The seal naming the just-written database.</summary>
        internal static byte[] Build(ClanStore store, byte[] primary)
        {
            return Encoding.UTF8.GetBytes(JNode.Object()
                .Set("schema", store.version)
                .Set("world", store.ledgerWorld)
                .Set("generation", store.ledgerGeneration)
                .Set("sha256", Hash(primary))
                .ToJson(false));
        }

        /// <summary>The atomic-save intent naming BOTH halves of a transaction -
        /// the state being replaced and the state about to be written.</summary>
        internal static byte[] BuildIntent(int sealedSchema, string sealedHash,
            ClanStore store, byte[] next)
        {
            return Encoding.UTF8.GetBytes(JNode.Object()
                .Set("schema", sealedSchema)
                .Set("world", store.ledgerWorld)
                .Set("generation", store.ledgerGeneration)
                .Set("sha256", sealedHash)
                .Set("nextSchema", store.version)
                .Set("nextSha256", Hash(next))
                .ToJson(false));
        }

        private static bool IsNext(JNode seal, string hash, int schema)
        {
            // An empty nextSha256 never matches, so a plain seal is never read as an intent.
            return !string.IsNullOrEmpty(seal.Str("nextSha256", ""))
                && seal.Str("nextSha256", "") == hash
                && seal.Int("nextSchema", 0) == schema;
        }

        /// <summary>Whether the file and its seal agree: both absent, or the
        /// file's hash matches the sealed or the intended next hash, in which
        /// case the matching schema and hash are returned.  Reads only; writes
        /// nothing.</summary>
        internal static bool Consistent(string path, out string hash, out int schema)
        {
            hash = null;
            schema = 0;
            try
            {
                // Both files absent counts as consistent; exactly one absent never does.
                bool databaseHere = Exists(path), sealHere = Exists(SealPath(path));
                if (!databaseHere && !sealHere)
                    return true;
                if (!databaseHere || !sealHere)
                    return false;
                JNode seal = JNode.Parse(File.ReadAllText(SealPath(path)));
                if (seal == null || !seal.IsObject)
                    return false;
                string actual = Hash(File.ReadAllBytes(path));
                if (seal.Str("sha256", "") == actual)
                {
                    schema = seal.Int("schema", 0);
                    hash = actual;
                    return true;
                }
                // Unlike IsNext, this does not compare nextSchema; the schema is taken from the
                // intent.
                if (!string.IsNullOrEmpty(seal.Str("nextSha256", ""))
                    && seal.Str("nextSha256", "") == actual)
                {
                    schema = seal.Int("nextSchema", 0);
                    hash = actual;
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string Hash(byte[] bytes)
        {
            // Base64 of SHA-256 is 44 characters and is what both seals and intents store.
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>Write through a sibling file so an interrupted write leaves
        /// the previous file intact rather than a truncated one.  An existing
        /// target is swapped with `File.Replace`, optionally keeping `backup`.</summary>
        internal static void AtomicWrite(string path, byte[] bytes, string backup = null)
        {
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the temporary file to disk before the swap, so the rename
                // never exposes unwritten data.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so a first write moves the file instead.
            if (Exists(path))
                File.Replace(temp, path, backup);
            else
                File.Move(temp, path);
            // Reopening with write-through and flushing again is meant to make the renamed file
            // durable as well.
            using (var durable = new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read, 4096, FileOptions.WriteThrough))
                durable.Flush(true);
        }

        /// <summary>Marks the world unsafe.</summary>
        internal static void Latch(string path, string reason)
        {
            // An existing recovery marker is kept as it is, so the first reason recorded survives
            // later latches.
            if (Exists(RecoveryPath(path)))
                return;
            // The directory is created because a latch can happen before the database directory
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            AtomicWrite(RecoveryPath(path), Encoding.UTF8.GetBytes(reason ?? "economic recovery required"));
        }
    }
}
