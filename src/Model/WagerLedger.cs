/*
 * Keeps clan wager and return balances, along with at most one tracked transfer per player, and
 * converts all of it to and from JNode. Prepare and PrepareSetup each open a transfer only if the
 * player's sequence chain continues and no incomplete transfer already reserves the clans
 * involved. A withdrawal is debited at once, while a deposit is only test-planned. Complete then
 * closes an item transfer by crediting an applied deposit or refunding an unapplied withdrawal.
 * Read checks the saved form strictly, including reservation conflicts, and Write always emits
 * schema 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClanWars.Util;

namespace ClanWars.Model
{
    /// <summary>Authoritative clan-wallet transactions.</summary>
    public sealed class WagerLedger
    {
        /// <summary>
        /// Holds at most one account per clan id, because Account reuses an existing entry and Read
        /// rejects duplicates.
        /// </summary>
        public List<WagerAccount> accounts = new List<WagerAccount>();
        /// <summary>
        /// Holds at most one transfer per player: Prepare and PrepareSetup replace the player's
        /// previous, completed transfer, and Read rejects a repeated player or id.
        /// </summary>
        public List<WagerTransfer> transfers = new List<WagerTransfer>();
        /// <summary>
        /// Read accepts only distinct Guids in "N" form (32 hex digits) here.
        /// </summary>
        public List<string> legacyIdentities = new List<string>();
        /// <summary>
        /// Each entry is an identity from legacyIdentities, a colon, then the text after it; Read
        /// enforces this.
        /// </summary>
        public List<string> legacyReceipts = new List<string>();
        /// <summary>
        /// Prepare and PrepareSetup refuse all requests while this is false, and Read rejects an
        /// unmigrated ledger that holds any entries.
        /// </summary>
        public bool migrated;
        /// <summary>
        /// Gets or creates the clan's account, so even a lookup can add an entry to accounts.
        /// </summary>
        public WagerAccount Account(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) throw new ArgumentException("Missing wager owner", "clanId");
            WagerAccount account = accounts.FirstOrDefault(a => a.clanId == clanId);
            if (account != null) return account;
            account = new WagerAccount { clanId = clanId };
            accounts.Add(account);
            return account;
        }
        public void Return(string clanId, IEnumerable<ItemStack> goods)
        {
            // Clones the incoming stacks so the ledger never shares them with the caller. If
            // validation throws, nothing is added. Valid stacks are appended to returns without
            // merging.
            List<ItemStack> copies = goods.Select(i => i.Clone()).ToList();
            if (!InventoryTransaction.ValidItems(copies)) throw new ArgumentException("Invalid returned wager", "goods");
            Account(clanId).returns.AddRange(copies);
        }
        public WagerTransfer Prepare(long playerId, long previousSequence, string previousId, string requestId, string clanId, bool deposit, int row, int index, ItemStack item, int stackLimit)
        {
            // Repeating the same player and request is idempotent, otherwise
            // the player's sequence must exactly match.
            Guid parsedId;
            // The request id must be a Guid in "N" form. Row 0 is the wager balance and row 1 the
            // returns, and deposits may only target row 0.
            if (!migrated || playerId == 0 || !Guid.TryParseExact(requestId, "N", out parsedId) ||
                string.IsNullOrEmpty(clanId) || row < 0 || row > 1 ||
                (deposit && row != 0) || item == null || item.itemData == null ||
                !InventoryTransaction.ValidItems(new List<ItemStack> { item })) return null;
            WagerTransfer current = transfers.FirstOrDefault(t => t.playerId == playerId);
            // A replay of the player's current request id returns that same transfer without
            // debiting again, but only for an item transfer; a setup transfer with that id gives
            // null.
            if (current?.id == requestId)
                return current.setup == null ? current : null;
            // A player's first request needs sequence 0 and no previous id. A later request must
            // name the player's completed transfer, so a completed transfer with sequence 3 and id
            // X admits previousSequence 3 with X and yields sequence 4. long.MaxValue is excluded
            // so the +1 below cannot overflow.
            bool initial = current == null && previousSequence == 0 && string.IsNullOrEmpty(previousId);
            bool next = previousSequence >= 0 && previousSequence != long.MaxValue &&
                current != null && current.completed && current.sequence == previousSequence && current.id == previousId;
            if (!initial && !next) return null;
            // Rejects an id already in use by any player, and any clan already reserved by an
            // incomplete transfer, whether as owner or as a setup target.
            if (transfers.Any(t => t.id == requestId || (!t.completed &&
                (t.clanId == clanId || t.setup?.targetClanId == clanId)))) return null;
            WagerAccount account = Account(clanId);
            List<ItemStack> bucket = row == 0 ? account.wager : account.returns;
            if (deposit)
            {
                // The planned balance is discarded here, because a deposit changes nothing until
                // Complete replans it against the balance as it is then.
                if (PlanDeposit(bucket, item, stackLimit) == null) return null;
            }
            else
            {
                // The stack at index must have the same prefab and itemData and at least the
                // requested amount. It is debited now: a stack of 10 with 4 taken leaves 6, and
                // taking all 10 removes it, shifting later indices.
                if (index < 0 || index >= bucket.Count || !Same(bucket[index], item)) return null;
                bucket[index].amount -= item.amount;
                if (bucket[index].amount == 0) bucket.RemoveAt(index);
            }
            // depositStackLimit stays 0 for withdrawals, which Read requires.
            WagerTransfer transfer = new WagerTransfer
            {
                playerId = playerId,
                sequence = previousSequence + 1,
                id = requestId,
                clanId = clanId,
                deposit = deposit,
                row = row,
                item = item.Clone(),
                depositStackLimit = deposit ? stackLimit : 0,
            };
            // Any transfer removed here is completed, since the chain check accepted it as the
            // previous one.
            if (current != null) transfers.Remove(current);
            transfers.Add(transfer);
            return transfer;
        }
        /// <summary>
        /// Works like Prepare, but reserves both the paying clan and the target clan, moves no
        /// items, and stores a copy of the setup made by a Write/Read round trip. A setup that
        /// targets its own clan, or is already accepted, is refused.
        /// </summary>
        public WagerTransfer PrepareSetup(long playerId, long previousSequence, string previousId,
            string requestId, string clanId, BattleSetupPayment setup)
        {
            Guid parsedId;
            if (!migrated || playerId == 0 || !Guid.TryParseExact(requestId, "N", out parsedId) ||
                string.IsNullOrEmpty(clanId) || setup == null || setup.targetClanId == clanId || setup.accepted) return null;
            WagerTransfer current = transfers.FirstOrDefault(t => t.playerId == playerId);
            if (current?.id == requestId)
                return current.setup != null ? current : null;
            bool initial = current == null && previousSequence == 0 && string.IsNullOrEmpty(previousId);
            bool next = previousSequence >= 0 && previousSequence != long.MaxValue &&
                current != null && current.completed && current.sequence == previousSequence && current.id == previousId;
            if (!initial && !next) return null;
            if (transfers.Any(t => t.id == requestId || (!t.completed &&
                (t.clanId == clanId || t.clanId == setup.targetClanId ||
                 t.setup?.targetClanId == clanId || t.setup?.targetClanId == setup.targetClanId)))) return null;
            // Makes sure the paying clan has an account, which Read requires for every transfer's
            // clan.
            Account(clanId);
            WagerTransfer transfer = new WagerTransfer
            {
                playerId = playerId,
                sequence = previousSequence + 1,
                id = requestId,
                clanId = clanId,
                deposit = true,
                setup = BattleSetupPayment.Read(setup.Write()),
            };
            if (current != null) transfers.Remove(current);
            transfers.Add(transfer);
            return transfer;
        }
        public bool Complete(long playerId, string id, long sequence, bool applied)
        {
            // Needs an exact match on player, id and sequence. Setup transfers are never completed
            // here. Repeating a completion succeeds only with the same applied flag it had the
            // first time.
            WagerTransfer t = transfers.FirstOrDefault(x => x.playerId == playerId && x.id == id && x.sequence == sequence);
            if (t == null || t.setup != null) return false;
            if (t.completed) return t.applied == applied;
            WagerAccount account = Account(t.clanId);
            if (t.deposit && applied)
            {
                // A limit of 0, which is also what Read gives when the field is absent, appends
                // the item as its own stack without any six-stack check.
                if (t.depositStackLimit == 0)
                    account.wager.Add(t.item.Clone());
                else
                {
                    // Replans against the current balance. If there is no room now, the call
                    // returns false and the transfer stays incomplete, so it can be retried.
                    List<ItemStack> updated = PlanDeposit(account.wager, t.item, t.depositStackLimit);
                    if (updated == null) return false;
                    account.wager = updated;
                }
            }
            // A withdrawal that was not applied is refunded as a new stack in its original row. An
            // applied withdrawal, or a deposit that was not applied, leaves the balances as they
            // are.
            if (!t.deposit && !applied)
                (t.row == 0 ? account.wager : account.returns).Add(t.item.Clone());
            t.applied = applied;
            t.completed = true;
            return true;
        }
        /// <summary>
        /// Asks whether b can be taken out of a: the prefab and data must match and a must hold at
        /// least b's amount.
        /// </summary>
        static bool Same(ItemStack a, ItemStack b)
        {
            return a.prefab == b.prefab && a.amount >= b.amount && a.itemData == b.itemData;
        }
        /// <summary>
        /// Works on clones and returns a new balance, or null, without touching the input. Matching
        /// stacks below the limit are topped up in order, and any remainder becomes one new stack.
        /// With limit 10, stacks of 7 and 9, and a deposit of 5, the first takes 3, the second
        /// takes 1, and a new stack of 1 is added.
        /// </summary>
        static List<ItemStack> PlanDeposit(List<ItemStack> balance, ItemStack item, int limit)
        {
            // Capping the amount at the limit guarantees that any remainder fits in a single new
            // stack.
            if (limit < 1 || item.amount < 1 || item.amount > limit) return null;
            List<ItemStack> next = balance.Select(i => i.Clone()).ToList();
            int remaining = item.amount;
            // With a limit of 1 no stack can grow, so merging is skipped.
            if (limit > 1)
                foreach (ItemStack old in next)
                {
                    if (remaining == 0) break;
                    if (old.prefab != item.prefab || old.itemData != item.itemData ||
                        old.amount >= limit) continue;
                    int room = limit - old.amount;
                    int take = Math.Min(remaining, room);
                    old.amount += take;
                    remaining -= take;
                }
            if (remaining > 0)
            {
                // A new stack is refused once the balance already has six.
                if (next.Count >= 6) return null;
                ItemStack split = item.Clone();
                split.amount = remaining;
                next.Add(split);
            }
            return next;
        }
        internal static JNode Items(List<ItemStack> items)
        {
            JNode node = JNode.Array();
            foreach (ItemStack item in items) node.Add(Item(item));
            return node;
        }
        internal static JNode Item(ItemStack item)
        {
            return JNode.Object().Set("prefab", item.prefab).Set("amount", item.amount).Set("itemData", item.itemData);
        }
        /// <summary>
        /// A legacy read also accepts an explicit null itemData, and only the balance reader asks
        /// for that. Transfer items need a string, and a missing itemData fails in both cases.
        /// </summary>
        internal static ItemStack ReadItem(JNode n, bool legacy = false)
        {
            if (n == null || !n.IsObject || n.Get("prefab")?.IsString != true ||
                n.Get("amount")?.IsNumber != true ||
                (n.Get("itemData")?.IsString != true && !(legacy && n.Get("itemData")?.ToJson(false) == "null")))
                throw new FormatException("Invalid wager item");
            ItemStack item = new ItemStack(n.Str("prefab", ""), n.Int("amount", 0)) { itemData = n.Str("itemData", null) };
            if (!InventoryTransaction.ValidItems(new List<ItemStack> { item }))
                throw new FormatException("Invalid wager item data");
            return item;
        }
        static List<ItemStack> ReadItems(JNode n)
        {
            if (n == null || !n.IsArray) throw new FormatException("Invalid wager balance");
            return n.Items.Select(v => ReadItem(v, true)).ToList();
        }
        public JNode Write()
        {
            // For item transfers "setup" is written as null, and for setup transfers "item" is
            // written as null; Read checks exactly this pairing.
            JNode accountsJson = JNode.Array();
            foreach (WagerAccount account in accounts)
                accountsJson.Add(JNode.Object().Set("clan", account.clanId)
                    .Set("wager", Items(account.wager)).Set("returns", Items(account.returns)));
            JNode transfersJson = JNode.Array();
            foreach (WagerTransfer transfer in transfers)
                transfersJson.Add(JNode.Object().Set("player", transfer.playerId)
                    .Set("sequence", transfer.sequence).Set("id", transfer.id).Set("clan", transfer.clanId)
                    .Set("row", transfer.row).Set("deposit", transfer.deposit).Set("completed", transfer.completed)
                    .Set("applied", transfer.applied).Set("item", transfer.setup == null ? Item(transfer.item) : JNode.Null())
                    .Set("setup", transfer.setup?.Write() ?? JNode.Null())
                    .Set("depositStackLimit", transfer.depositStackLimit));
            JNode identities = JNode.Array(), receipts = JNode.Array();
            foreach (string line in legacyIdentities) identities.Add(JNode.Str(line));
            foreach (string line in legacyReceipts) receipts.Add(JNode.Str(line));
            return JNode.Object().Set("schema", 2).Set("migrated", migrated)
                .Set("accounts", accountsJson).Set("transfers", transfersJson)
                .Set("legacyIdentities", identities).Set("legacyReceipts", receipts);
        }
        public static WagerLedger Read(JNode root)
        {
            // A null root yields an empty, unmigrated ledger. A root of any other shape must pass
            // the strict checks below.
            if (root == null) return new WagerLedger();
            // This is read before the type check, and a non-numeric schema is then rejected by the
            // condition that follows.
            int schema = root.Int("schema", 0);
            if (!root.IsObject || root.Get("schema")?.IsNumber != true ||
                (schema != 1 && schema != 2) || root.Get("migrated")?.IsBoolean != true ||
                root.Get("accounts")?.IsArray != true ||
                root.Get("transfers")?.IsArray != true ||
                root.Get("legacyIdentities")?.IsArray != true ||
                root.Get("legacyReceipts")?.IsArray != true)
                throw new FormatException("Invalid wager ledger");
            WagerLedger ledger = new WagerLedger { migrated = root.Bool("migrated", false) };
            foreach (JNode n in root.GetArray("accounts").Items)
            {
                if (!n.IsObject || n.Get("clan")?.IsString != true) throw new FormatException("Invalid wager account");
                string clan = n.Str("clan", "");
                // An empty clan id is rejected here under the same message as a duplicate.
                if (string.IsNullOrEmpty(clan) || ledger.accounts.Any(a => a.clanId == clan))
                    throw new FormatException("Duplicate wager account");
                ledger.accounts.Add(new WagerAccount { clanId = clan, wager = ReadItems(n.Get("wager")), returns = ReadItems(n.Get("returns")) });
            }
            foreach (JNode n in root.GetArray("transfers").Items)
            {
                if (!n.IsObject || n.Get("player")?.IsNumber != true ||
                    n.Get("sequence")?.IsNumber != true || n.Get("id")?.IsString != true ||
                    n.Get("clan")?.IsString != true || n.Get("row")?.IsNumber != true ||
                    n.Get("deposit")?.IsBoolean != true || n.Get("completed")?.IsBoolean != true ||
                    n.Get("applied")?.IsBoolean != true ||
                    (n.Get("depositStackLimit") != null && !n.Get("depositStackLimit").IsNumber))
                    throw new FormatException("Invalid wager transfer fields");
                JNode setupNode = n.Get("setup");
                BattleSetupPayment setup = setupNode == null || setupNode.ToJson(false) == "null"
                    ? null : BattleSetupPayment.Read(setupNode);
                // The item is read only when there is no setup, and ReadItem throws if it is
                // missing or invalid.
                WagerTransfer t = new WagerTransfer { playerId = n.Long("player", 0), sequence = n.Long("sequence", 0), id = n.Str("id", ""),
                    clanId = n.Str("clan", ""), row = n.Int("row", -1), deposit = n.Bool("deposit", false), completed = n.Bool("completed", false),
                    applied = n.Bool("applied", false), item = setup == null ? ReadItem(n.Get("item")) : null,
                    setup = setup, depositStackLimit = n.Int("depositStackLimit", 0) };
                Guid reservationId;
                // Besides the field ranges Prepare enforces, this requires: a positive sequence;
                // applied only when completed; a stack limit only on deposits, at least the item's
                // amount; setup transfers only in schema 2, and an accepted one must be completed
                // and applied; an account already read for the clan; and a player and id not seen
                // before.
                if (t.playerId == 0 || t.sequence <= 0 || !Guid.TryParseExact(t.id, "N", out reservationId) ||
                    string.IsNullOrEmpty(t.clanId) || t.row < 0 || t.row > 1 ||
                    (t.deposit && t.row != 0) || (!t.completed && t.applied) ||
                    t.depositStackLimit < 0 || (!t.deposit && t.depositStackLimit != 0) ||
                    (t.depositStackLimit > 0 &&
                     (t.item == null || t.item.amount > t.depositStackLimit)) ||
                    (setup != null && (schema != 2 || !t.deposit || t.row != 0 ||
                     t.depositStackLimit != 0 || setup.targetClanId == t.clanId ||
                     (setup.accepted && (!t.completed || !t.applied)) ||
                     n.Get("item")?.ToJson(false) != "null")) ||
                    !ledger.accounts.Any(a => a.clanId == t.clanId) ||
                    ledger.transfers.Any(x => x.playerId == t.playerId || x.id == t.id))
                    throw new FormatException("Invalid wager transfer");
                ledger.transfers.Add(t);
            }
            // Repeats the reservation rule of Prepare and PrepareSetup: each clan, counted as
            // owner or as a setup target, may belong to at most one incomplete transfer.
            HashSet<string> reserved = new HashSet<string>();
            foreach (WagerTransfer active in ledger.transfers.Where(t => !t.completed))
            {
                if (!reserved.Add(active.clanId) ||
                    (active.setup != null && !reserved.Add(active.setup.targetClanId)))
                    throw new FormatException("Conflicting wager reservations");
            }
            foreach (JNode n in root.GetArray("legacyIdentities").Items)
            {
                string value = n.AsString("");
                Guid parsed;
                if (!n.IsString || !Guid.TryParseExact(value, "N", out parsed) || ledger.legacyIdentities.Contains(value))
                    throw new FormatException("Invalid migrated wager identity");
                ledger.legacyIdentities.Add(value);
            }
            foreach (JNode n in root.GetArray("legacyReceipts").Items)
            {
                string value = n.AsString("");
                int colon = value.IndexOf(':');
                // The 32 characters before the first colon must be an identity already read, which
                // is why identities are loaded first. The text after the colon must start with the
                // fixed prefix, and the whole receipt must be new.
                if (!n.IsString || colon != 32 || !ledger.legacyIdentities.Contains(value.Substring(0, colon)) ||
                    !value.Substring(colon + 1).StartsWith("cwtx/1/", StringComparison.Ordinal) ||
                    ledger.legacyReceipts.Contains(value))
                    throw new FormatException("Invalid migrated wager receipt");
                ledger.legacyReceipts.Add(value);
            }
            // An unmigrated ledger is valid only when it is completely empty.
            if (!ledger.migrated && (ledger.accounts.Count != 0 || ledger.transfers.Count != 0 ||
                    ledger.legacyIdentities.Count != 0 || ledger.legacyReceipts.Count != 0))
                throw new FormatException("Unmigrated wager ledger contains balances");
            return ledger;
        }
    }
}
