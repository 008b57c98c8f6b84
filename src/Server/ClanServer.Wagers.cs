/*
 * Handles clan wagers on the server: paying held returns through trade posts, moving
 * cartography-table journal rows and table inventories into a new WagerLedger in one pass, saving
 * that ledger, and answering relic-custody questions about escrowed goods. MigrateWagers builds
 * the ledger from cloned data, and writes to Db.Store only after every table and row has passed
 * its checks, then ends with SaveWagers. Each failure goes through WagerFailure, which flags
 * economic recovery and returns false. The relic helpers scan account balances, battle wagers and
 * unfinished transfers, restore each stack with PostInventory.RestoreEscrowItem and compare
 * instance ids; they report nothing until the ledger is marked migrated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.I18n;
using UnityEngine;

namespace ClanWars.Server
{
    /// <summary>
    /// Clan state on the server: held returns, the wager ledger and escrowed relics.
    /// </summary>
    public partial class ClanServer
    {
        /// <summary>Gives a forgotten return back through a placed trade post on ground the clan holds.</summary>
        private bool RehomeReturn (InventoryReturn held, Clan clan, string why)
        {
            // Takes the first post in list order that is set, still has an inventory and stands on
            // ground the clan holds; when none qualifies, the return stays held and false is
            // returned.
            var t = clan.tradePosts.FirstOrDefault(p => p != null && p.set && PostInventory.Exists(p) && PostOnHeldGround(clan, p));
            if (t == null) return false;
            // The payment reference is "return-" plus the held id, for example "return-7" for id
            // 7.
            Db.ReturnPaid(clan, held.goods, t.zdoUser, t.zdoId, "return-" + held.id, why);
            // The row is removed after the payment call, so later sweeps do not offer the same
            // return again.
            Db.Store.inventoryReturns.Remove(held); Db.Dirty = true; _pushPending = true;
            return true;
        }

        /// <summary>
        /// A hash of the claimed ground: every claim and outpost, by clan and position.
        /// </summary>
        private int GroundFingerprint()
        {
            // Lets the multiply-and-add wrap on overflow instead of throwing in a checked build.
            unchecked
            {
                // Each field is folded in with a factor of 31, so the hash depends on list order
                // as well as contents: the same claims in another order give a different value.
                int h = 17;
                foreach (var c in Db.Store.claims)
                    h = ((h * 31 + (c.clanId ?? "").GetHashCode()) * 31 + c.x.GetHashCode()) * 31 + c.z.GetHashCode();
                foreach (var o in Db.Store.outposts)
                    h = ((h * 31 + (o.clanId ?? "").GetHashCode()) * 31 + o.x.GetHashCode()) * 31 + o.z.GetHashCode();
                // Folds in the counts as well, for example 2 claims and 1 outpost add 2*7+1 = 15.
                return h * 31 + Db.Store.claims.Count * 7 + Db.Store.outposts.Count;
            }
        }

        /// <summary>Clears the posts awaiting held returns and has the next sweep offer them again.</summary>
        private void OfferHeldReturns ()
        {
            // Emptying the set lets returns that were waiting for a post be tried against every
            // post again.
            _returnsAwaitingPost.Clear(); _returnsDue = true;
        }

        /// <summary>Requires durable storage before the caller reports success.</summary>
        private bool SaveWagers ()
        {
            // Raises the version to at least 10 and never lowers a newer one.
            if (Db.Store.version < 10)
                Db.Store.version = 10;
            Db.Dirty = true;
            // Save(true) is required to succeed; on failure WagerFailure flags recovery, and the
            // method still returns false.
            return Db.Save(true) || WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.save_failed"));
        }
        private bool WagerFailure(string detail)
        {
            // Fills the detail into the recovery text and always returns false, so callers can
            // write "return WagerFailure(...)".
            Db.RequireEconomicRecovery(LocalizationRuntime.SourceText("diagnostic.wager.recovery",
                new System.Collections.Generic.Dictionary<string, string> { { "detail", detail } }));
            return false;
        }
        /// <summary>
        /// Packs stacks up to their maximum stack size; true when the list changed.
        /// </summary>
        private static bool CompactWagerStacks(List<ItemStack> balance)
        {
            var packed = new List<ItemStack>();
            // Caches, per (prefab, raw data), the normalised data and maximum stack size, so each
            // distinct kind is restored only once.
            var maximums = new Dictionary<(string prefab, string data), (string data, int maximum)>();
            var sameLineage = new Dictionary<(string prefab, string data, int maximum), ItemStack>();
            foreach (var stack in balance)
            {
                var key = (stack.prefab, stack.itemData);
                if (!maximums.TryGetValue(key, out var shape))
                {
                    // A maximum of 0 marks a kind as unstackable; it stays that way when restoring
                    // throws, returns null or gives a maximum of 1.
                    shape = (stack.itemData, 0);
                    try
                    {
                        var probe = PostInventory.RestoreEscrowItem(stack);
                        if (probe != null && probe.m_shared.m_maxStackSize > 1)
                        {
                            // Uses the re-captured data of the restored item, so stacks whose raw
                            // data differs but captures alike join one lineage.
                            shape = (PostInventory.CaptureEscrowItem(probe), probe.m_shared.m_maxStackSize);
                        }
                    }
                    catch (Exception) { }
                    maximums.Add(key, shape);
                }
                // Unstackable entries are copied through unchanged.
                if (shape.maximum <= 1) { packed.Add(stack.Clone()); continue; }

                var lineage = (stack.prefab, shape.data, shape.maximum);
                int remaining = stack.amount;
                if (sameLineage.TryGetValue(lineage, out var target))
                {
                    // Tops up the last stack created for this lineage before making new ones. With
                    // a maximum of 50, stacks of 30 and 40 become 50 and 20.
                    int taken = Math.Min(remaining, shape.maximum - target.amount);
                    target.amount += taken; remaining -= taken;
                }
                while (remaining > 0)
                {
                    var create = stack.Clone();
                    create.itemData = shape.data;
                    create.amount = Math.Min(remaining, shape.maximum);
                    packed.Add(create); sameLineage[lineage] = create;
                    remaining -= create.amount;
                }
            }
            // Compares the counts first, then prefab, amount and data pairwise; the list is
            // rewritten only when something differs.
            bool changed = balance.Count != packed.Count;
            for (int i = 0; !changed && i < balance.Count; i++)
                changed = balance[i].prefab != packed[i].prefab || balance[i].amount != packed[i].amount
                    || balance[i].itemData != packed[i].itemData;
            if (!changed) return false;
            // The list now holds clones rather than the caller's original stack objects.
            balance.Clear(); balance.AddRange(packed);
            return true;
        }
        /// <summary>Recognises v1.2.2 cartography-table journal rows.</summary>
        private static bool LegacyWagerTransaction(InventoryTransaction t)
        {
            // Matches rows whose container is the table prefab's stable hash and whose purpose is
            // one of the four wager purposes.
            return t.containerPrefab == TablePrefab.GetStableHashCode()
                && (t.purpose == "battle-challenge" || t.purpose == "battle-answer"
                   || t.purpose == "winnings-credit" || t.purpose == "return-credit");
        }
        /// <summary>Moves the v1.2.2 cartography-table wagers, winnings and held returns into
        /// the wager ledger, once; false when the world is not ready or the migration failed.</summary>
        private bool MigrateWagers()
        {
            // Once migrated, later calls succeed at once without touching the store.
            if (Db.Store.wagers.migrated) return true;
            // Restoring items needs the world, ObjectDB and ZNetScene; this returns false without
            // flagging recovery, so the call can be made again later.
            if (!WorldLoaded || WorldSaveContext.Blocked
                || ObjectDB.instance == null || ZNetScene.instance == null) return false;
            try
            {
                var w = new WagerLedger();
                var legacy = Db.Store.inventoryTransactions.Where(LegacyWagerTransaction).ToList();
                var imported = new HashSet<string>();
                var recovered = new Dictionary<string, List<ItemStack>>();
                // Winnings and held returns are cloned so that ConsumeSlices can draw them down
                // without changing the store before commit.
                var winnings = Db.Store.clanBattleWinnings.ToDictionary(p => p.clanId,
                    p => p.goods.Select(g => g.Clone()).ToList());
                var heldReturns = Db.Store.inventoryReturns
                    .Where(r => r.containerPrefab == TablePrefab.GetStableHashCode())
                    .ToDictionary(r => r.id, r => r.goods.Select(g => g.Clone()).ToList());
                foreach (var table in StableIds.AllWithPrefab(TablePrefab).Where(z => z != null).ToList())
                {
                    string identity = table.GetString("ClanWars_InventoryIdentity", "");
                    if (identity.Length > 0)
                    {
                        // A non-empty identity must be a 32-digit GUID in "N" form and unique
                        // among tables; an empty identity is allowed.
                        if (!Guid.TryParseExact(identity, "N", out _) || w.legacyIdentities.Contains(identity))
                            return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.identity"));
                        w.legacyIdentities.Add(identity);
                    }
                    // A table with an empty identity matches rows whose containerIdentity is empty
                    // as well.
                    var matches = legacy.Where(t => t.containerIdentity == identity).ToList();
                    if (matches.Count > 1) return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.multiple"));
                    var transaction = matches.SingleOrDefault();
                    string receipts = table.GetString("ClanWars_InventoryReceipts", "") ?? "";
                    var journal = table.GetByteArray(ZDOVars.s_items, null);
                    var journaled = receipts.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var receipt in journaled)
                    {
                        // Every receipt on the table must be the receipt of this table's own row;
                        // a stray receipt stops the migration.
                        if (transaction == null || receipt != Journal.Receipt(transaction))
                            return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.unknown_receipt"));
                        w.legacyReceipts.Add(identity + ":" + receipt);
                    }
                    if (transaction != null)
                    {
                        imported.Add(transaction.id);
                        bool receipted = journaled.Contains(Journal.Receipt(transaction));
                        bool changing = transaction.state == InventoryTransactionState.Prepared
                            || transaction.state == InventoryTransactionState.AwaitingWorldSave;
                        // An unreceipted row that was mid-change requires the table bytes to still
                        // equal the preimage, and the postimage is then read instead, completing
                        // the change.
                        if (!receipted && changing)
                        {
                            if ((journal == null ? null : Convert.ToBase64String(journal)) != transaction.preimage)
                                return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.image"));
                            journal = Convert.FromBase64String(transaction.postimage);
                        }
                        else if (!receipted && transaction.state != InventoryTransactionState.CleanupPending)
                            return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.receipt_missing"));
                        if (changing)
                        {
                            if (transaction.purpose == "winnings-credit")
                            {
                                // The credit was not finished, so its payload is taken out of the
                                // source pool here; otherwise it would be paid twice when the rest
                                // of the pool is returned.
                                if (!winnings.TryGetValue(transaction.parentId, out var earned) || !ConsumeSlices(earned, transaction.payload))
                                    return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.winnings_missing"));
                            }
                            else if (transaction.purpose == "return-credit")
                            {
                                if (!heldReturns.TryGetValue(transaction.parentId, out var held) || !ConsumeSlices(held, transaction.payload))
                                    return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.return_missing"));
                            }
                            else
                            {
                                var battle = Db.Store.clanBattles.FirstOrDefault(b => b.id == transaction.parentId);
                                bool chal = transaction.purpose == "battle-challenge";
                                // When the battle is gone, the staked goods go to the clan's
                                // returns.
                                if (battle == null)
                                {
                                    w.Return(transaction.clanId, transaction.payload);
                                }
                                else
                                {
                                    // The staking side must belong to this clan and its wager must
                                    // still be empty; the escrow is written back only after all
                                    // tables pass.
                                    if ((chal ? battle.challengerClan : battle.challengedClan) != transaction.clanId
                                        || (chal ? battle.challengerWager : battle.challengedWager).Count != 0)
                                        return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.escrow"));
                                    recovered.Add(transaction.id, transaction.payload.Select(g => g.Clone()).ToList());
                                }
                            }
                        }
                    }
                    // Reads the chosen journal, which may be the postimage, into a balance and a
                    // returns list.
                    if (!PostInventory.ReadWagerImage(journal, out var balance, out var ret))
                        return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.inventory"));
                    if (balance.Count != 0 || ret.Count != 0)
                    {
                        // The goods go to the one clan whose ground holds the table; zero or
                        // several owners stop the migration.
                        var owners = Db.Store.clans.Where(c => ClanHoldsGround(c, table.GetPosition())).ToList();
                        if (owners.Count != 1) return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.owner"));
                        var account = w.Account(owners[0].id);
                        account.wager.AddRange(balance); account.returns.AddRange(ret);
                    }
                }
                // Every wager row must have been claimed by some table.
                if (legacy.Any(t => !imported.Contains(t.id)))
                    return WagerFailure(LocalizationRuntime.SourceText("diagnostic.wager.target"));
                foreach (var pool in winnings) w.Return(pool.Key, pool.Value);
                // Walks the store rows for their clanId, but credits the cloned, drawn-down goods.
                foreach (var row in Db.Store.inventoryReturns.Where(r => heldReturns.ContainsKey(r.id))) w.Return(row.clanId, heldReturns[row.id]);
                // Only returns are compacted; wager balances keep the stacks as read.
                foreach (var acc in w.accounts) CompactWagerStacks(acc.returns);
                foreach (var held in legacy)
                {
                    var receipt = held.containerIdentity + ":" + Journal.Receipt(held);
                    // Records a receipt for every row, without duplicates, including rows whose
                    // table held no receipt.
                    if (!w.legacyReceipts.Contains(receipt)) w.legacyReceipts.Add(receipt);
                    if (!recovered.TryGetValue(held.id, out var escrow)) continue;
                    // recovered has entries only where the battle was found earlier, so this
                    // lookup finds it.
                    var b = Db.Store.clanBattles.First(x => x.id == held.parentId);
                    if (held.purpose == "battle-challenge") b.challengerWager = escrow;
                    else { b.challengedWager = escrow; b.State = ClanBattleState.Countered; b.counteredAt = ClanDatabase.Now(); b.answerBy = b.counteredAt + AnswerWindow(); }
                }
                // The ledger is committed and the old rows removed only after every check has
                // passed.
                w.migrated = true;
                Db.Store.wagers = w;
                if (Db.Store.version < 10)
                    Db.Store.version = 10;
                Db.Store.inventoryTransactions.RemoveAll(LegacyWagerTransaction);
                Db.Store.inventoryReturns.RemoveAll(r => heldReturns.ContainsKey(r.id));
                Db.Store.clanBattleWinnings.Clear();
                // If this save fails, the in-memory store is already migrated and recovery has
                // been flagged.
                return SaveWagers();
            }
            catch (Exception e) { return WagerFailure(e.ToString()); }
        }
        /// <summary>
        /// (world, generation) of the ledger.
        /// </summary>
        private string WagerScope => Db.Store.ledgerWorld.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + Db.Store.ledgerGeneration;
        /// <summary>Every escrowed stack, in one sequence: account balances and returns,
        /// battle wagers and unfinished transfers.</summary>
        private IEnumerable<ItemStack> WagerRelicItems ()
        {
            // Lazy: the live lists are enumerated, so they must not be changed while a caller is
            // still iterating.
            foreach (var a in Db.Store.wagers.accounts)
                foreach (var s in a.wager.Concat(a.returns)) yield return s;
            foreach (var b in Db.Store.clanBattles)
                foreach (var s in b.challengerWager.Concat(b.challengedWager)) yield return s;
            foreach (var t in Db.Store.wagers.transfers.Where(t => !t.completed))
            {
                // An unfinished transfer yields its setup items when it has a setup, otherwise its
                // single item.
                if (t.setup != null) foreach (var s in t.setup.items) yield return s;
                else yield return t.item;
            }
        }
        private bool HeldByWagers(RelicRecord record)
        {
            var def = RelicDef.ByKey(record.key);
            if (def == null || !Db.Store.wagers.migrated) return false;
            foreach (var stack in WagerRelicItems())
            {
                // The prefab test avoids restoring stacks that cannot be this relic.
                if (stack.prefab != def.Prefab) continue;
                var it = PostInventory.RestoreEscrowItem(stack);
                if (it != null && RelicItems.IdOf(it) == record.instanceId) return true;
            }
            return false;
        }

        /// <summary>
        /// The instance ids wagers hold now, gathered once per scan rather than decoded
        /// once per relic.
        /// </summary>
        private HashSet<string> WageredRelicIds()
        {
            // Gathered once per scan, so that each relic check is only a set lookup.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (!Db.Store.wagers.migrated) return ids;
            foreach (var stack in WagerRelicItems())
            {
                if (RelicDef.ByPrefab(stack.prefab) == null) continue;
                var it = PostInventory.RestoreEscrowItem(stack);
                var id = it != null ? RelicItems.IdOf(it) : null;
                // Empty ids are left out, and the overload below also rejects records with an
                // empty id.
                if (!string.IsNullOrEmpty(id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>For one relic, when the ids are already to hand.</summary>
        private static bool HeldByWagers(RelicRecord record, HashSet<string> wagered)
            => !string.IsNullOrEmpty(record.instanceId) && wagered.Contains(record.instanceId);

        /// <summary>
        /// Puts the record in container custody: clears the holder and object link, resets the
        /// missing timer and stamps now as last seen.
        /// </summary>
        private void MarkWagerCustody(RelicRecord record, long now)
        {
            record.Place = RelicPlace.Container;
            record.holderId = 0; record.holderName = "";
            record.objUser = 0; record.objId = 0;
            record.missingSince = 0; record.lastSeenAt = now;
            // A null instance id is treated as the empty string for removal from the left-behind
            // set.
            _leftBehind.Remove(record.instanceId ?? "");
            Db.Dirty = true;
        }

        /// <summary>The record an escrowed stack points at, matched by key and instance.</summary>
        private RelicRecord WagerRelic(ItemStack stack)
        {
            // Returns null when the stack cannot be restored, is not a relic, or no record matches
            // both key and instance id.
            var it = PostInventory.RestoreEscrowItem(stack);
            var def = it != null ? RelicItems.DefOf(it) : null;
            return def == null ? null
                : Db.Store.relics.FirstOrDefault(r => r.key == def.Key && r.instanceId == RelicItems.IdOf(it));
        }

        private static bool IsRelicStack(ItemStack stack, RelicDef def, string instanceId)
        {
            // Checks the prefab before the restore, so most stacks are never decoded.
            if (stack == null || stack.prefab != def.Prefab) return false;
            var it = PostInventory.RestoreEscrowItem(stack);
            return it != null && RelicItems.IdOf(it) == instanceId;
        }

        /// <summary>
        /// True when the relic is held only in the balances of clans that no longer exist
        /// or in unfinished transfers of players who are not connected; false when a
        /// living clan's balance or a battle holds it.
        /// </summary>
        private bool HeldOnlyByAbsentTransfers(RelicRecord record)
        {
            var def = RelicDef.ByKey(record.key);
            if (def == null || !Db.Store.wagers.migrated) return false;
            // Stays false when the relic is found nowhere, so a relic held by no wager gives
            // false.
            bool absent = false;
            foreach (var a in Db.Store.wagers.accounts)
                if (a.wager.Concat(a.returns).Any(s => IsRelicStack(s, def, record.instanceId)))
                { if (Db.ById(a.clanId) != null) return false; absent = true; }
            foreach (var b in Db.Store.clanBattles)
                if (b.challengerWager.Concat(b.challengedWager).Any(s => IsRelicStack(s, def, record.instanceId)))
                    return false;
            foreach (var t in Db.Store.wagers.transfers.Where(t => !t.completed))
            {
                if ((t.setup != null ? t.setup.items.AsEnumerable() : new[] { t.item })
                    .Any(s => IsRelicStack(s, def, record.instanceId)))
                {
                    // A connected player's transfer counts as present. A relic held by a deleted
                    // clan and by an offline player's transfer gives true.
                    if (_playerToPeer.ContainsKey(t.playerId)) return false;
                    absent = true;
                }
            }
            return absent;
        }

        /// <summary>Each clan's battle-table position, kept for clans whose wager
        /// balance holds a relic.</summary>
        private void NoteWagerTables()
        {
            if (!Db.Store.wagers.migrated) return;
            foreach (var a in Db.Store.wagers.accounts)
            {
                var clan = Db.ById(a.clanId);
                // Deleted clans are skipped, so their last known table position survives for
                // ReleaseClanlessWagerRelics.
                if (clan == null) continue;
                // TableOf is looked up only when some stack is a relic; otherwise the entry is
                // dropped.
                var table = a.wager.Concat(a.returns).Any(s => RelicDef.ByPrefab(s.prefab) != null) ? TableOf(clan) : null;
                if (table != null) _wagerTables[clan.id] = table.GetPosition(); else _wagerTables.Remove(clan.id);
            }
        }

        /// <summary>
        /// Lays down relics left in the wager balance of a clan that no longer exists:
        /// at its battle table when that position is known, otherwise where the relic
        /// was last known to be. Relics still held by another wager stay where they are.
        /// </summary>
        private void ReleaseClanlessWagerRelics(long now)
        {
            // Does nothing while economic recovery is required or relic items cannot be resolved.
            if (!Db.Store.wagers.migrated || Db.EconomicRecoveryRequired || !RelicItems.IsAvailable) return;
            // Table positions are noted before any clan's account is handled.
            NoteWagerTables();
            foreach (var account in Db.Store.wagers.accounts)
            {
                if (Db.ById(account.clanId) != null) continue;
                bool known = _wagerTables.TryGetValue(account.clanId, out var table);
                foreach (var list in new[] { account.wager, account.returns })
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        if (RelicDef.ByPrefab(list[i].prefab) == null) continue;
                        var record = WagerRelic(list[i]);
                        // Protected relics and stacks without a record stay in the balance.
                        if (record == null || record.Lifecycle == RelicLifecycle.Protected) continue;
                        list.RemoveAt(i); Db.Dirty = true;
                        // The stack is removed first, so it no longer counts; a relic still held
                        // by another wager is not laid down.
                        if (HeldByWagers(record)) continue;
                        if (known) { record.lastX = table.x; record.lastY = table.y; record.lastZ = table.z; }
                        LayDown(record, now, "Relic " + record.key + " was left in the wager balance of a clan that is no more; "
                            + (known ? "it is laid down at its battle table." : "it is laid down where it was last known to be."));
                        _relicScanNeeded = true;
                    }
                // Dropping the entry makes later releases for this clan use the last known
                // position, since NoteWagerTables does not restore it.
                _wagerTables.Remove(account.clanId);
            }
        }
        private bool ReplacedRelic(ItemStack stack)
        {
            var it = stack != null ? PostInventory.RestoreEscrowItem(stack) : null;
            if (it == null || RelicItems.DefOf(it) == null) return false;
            string id = RelicItems.IdOf(it);
            // True when the stack decodes to a relic whose non-empty id matches no record; a null
            // or undecodable stack gives false.
            return !string.IsNullOrEmpty(id) && Db.Store.relics.All(r => r.instanceId != id);
        }
    }
}
