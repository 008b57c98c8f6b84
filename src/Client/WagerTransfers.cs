/*
 * Moves wager items between the local character's inventory and a server-held escrow, and records
 * each step as a receipt in the character's custom data so that a transaction is applied at most
 * once. Tick polls the server with wager_sync while no scope is known or a transaction is open.
 * Withdraw and ConfirmBattleSetup send requests chained to the current receipt. Receive checks
 * each server message, applies the transfer through Apply or ApplySetup, forces and verifies a
 * character save, then sends wager_ack. The static state is shared by all of these and is cleared
 * whenever the local player object changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Net;
using ClanWars.Server;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>Applies wager transactions in character saves.</summary>
    internal static class WagerTransfers
    {
        /// <summary>
        /// The receipt key is this prefix plus the scope, and Receive only accepts scopes of the
        /// form "playerId/guid".
        /// </summary>
        private const string ReceiptPrefix = "ClanWars_WagerReceipt/";
        /// <summary>
        /// Null until Receive accepts a valid server message, and while it is null Ready stays
        /// false.
        /// </summary>
        private static string _scope;
        private static Player _player;
        /// <summary>
        /// Seconds left before Tick sends the next sync poll.
        /// </summary>
        private static float _retry;
        /// <summary>
        /// Stays true from a request until Receive sees a matching completion, and also after any
        /// conflict or failure, so Ready blocks new requests.
        /// </summary>
        private static bool _busy;
        internal const int MaxSetupItems = 6;
        /// <summary>
        /// The profile's private serialized player data, which SaveCharacter compares between the
        /// live profile and a fresh reload from disk.
        /// </summary>
        private static readonly FieldInfo PlayerBytes = AccessTools.Field(typeof(PlayerProfile), "m_playerData");
        /// <summary>
        /// Needs a synced scope, no open transaction, and a tracked player that is still the local
        /// one.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return !_busy && !string.IsNullOrEmpty(_scope) && _player == Player.m_localPlayer;
            }
        }
        internal static void Reset()
        {
            // Also clears the notice throttle, which the player-change branch in Tick keeps.
            _player = null; _scope = null; _busy = false; _durableReceipt = null; _setupRequestId = null; _retry = 0f; _noticeAfter = 0f;
        }
        internal static void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            // A new or missing local player drops the scope and any pending transaction, so the
            // next server message must set them up again.
            if (p != _player)
            {
                _player = p; _scope = null; _retry = 0f; _busy = false; _durableReceipt = null; _setupRequestId = null;
            }
            if (p == null || !Rpc.Ready)
            {
                return;
            }
            // Polls every 5 seconds while unsynced or busy. Requests lower the countdown to 2 so
            // the first poll comes sooner.
            _retry -= dt;
            if (_retry <= 0f)
            {
                _retry = 5f;
                if (_scope == null || _busy)
                {
                    if (_setupRequestId == null)
                    {
                        ClanClient.Instance.Command("wager_sync");
                    }
                    else
                    {
                        // Sends the pending setup id so the server reply can carry the outcome
                        // that FinishSetup matches by "id" or "setupReply".
                        ClanClient.Instance.Command("wager_sync", _setupRequestId);
                    }
                }
            }
        }
        /// <summary>
        /// With no stored receipt it returns sequence 0 and an empty id, and Bool("applied") then
        /// reads false. A stored receipt that is malformed throws FormatException, which callers
        /// turn into a conflict notice or a busy state.
        /// </summary>
        private static JNode Receipt(Player player, string scope)
        {
            string raw;
            if (!player.m_customData.TryGetValue(ReceiptPrefix + scope, out raw))
            {
                return JNode.Object().Set("sequence", 0L).Set("id", "");
            }
            JNode node = JNode.Parse(raw);
            Guid id;
            // A stored receipt must have a positive numeric sequence, an id that is a 32-hex-digit
            // "N" Guid, and a boolean applied flag.
            if (node == null || node.Get("sequence")?.IsNumber != true || node.Long("sequence", 0L) <= 0L ||
                !Guid.TryParseExact(node.Str("id", ""), "N", out id) || node.Get("applied")?.IsBoolean != true)
            {
                throw new FormatException("Invalid character wager receipt");
            }
            return node;
        }
        /// <summary>
        /// Only asks the server to release the escrowed item. The inventory changes later, in
        /// Receive, once the server answers.
        /// </summary>
        internal static void Withdraw(int row, int index, ItemStack item)
        {
            if (!Ready || item == null)
            {
                return;
            }
            try
            {
                JNode receipt = Receipt(_player, _scope);
                // Chains to the last receipt. With a receipt at sequence 3 the request carries
                // sequence 3 and that id as previous, and Receive will then apply only a server
                // message numbered 4.
                string request = JNode.Object().Set("scope", _scope).Set("id", Guid.NewGuid().ToString("N"))
                    .Set("sequence", receipt.Long("sequence", 0L)).Set("previous", receipt.Str("id", ""))
                    .Set("deposit", false).Set("row", row).Set("index", index).Set("item", WagerLedger.Item(item))
                    .ToJson(false);
                // A single command part may not exceed 4096 characters.
                if (request.Length > 4096)
                {
                    Status("ui.wager.item_too_large");
                    return;
                }
                _busy = true; _retry = 2f;
                ClanClient.Instance.Command("wager_begin", request);
            }
            catch (Exception)
            {
                Status("ui.wager.receipt_conflict");
            }
        }
        /// <summary>
        /// Sends a header part plus one JSON part per item stack. It returns true only when the
        /// command was actually sent.
        /// </summary>
        internal static bool ConfirmBattleSetup(string targetClanId, int roster, string pickedCsv,
            List<ItemStack> items, string answerBattleId)
        {
            if (!Ready || items == null || items.Count > MaxSetupItems)
            {
                return false;
            }
            try
            {
                JNode receipt = Receipt(_player, _scope);
                string id = Guid.NewGuid().ToString("N");
                JNode head = JNode.Object().Set("scope", _scope).Set("id", id).Set("sequence", receipt.Long("sequence", 0L))
                    .Set("previous", receipt.Str("id", "")).Set("target", targetClanId).Set("roster", roster)
                    .Set("picked", pickedCsv ?? "").Set("answer", answerBattleId ?? "");
                List<string> parts = new List<string> { head.ToJson(false) };
                parts.AddRange(items.Select(i => WagerLedger.Item(i).ToJson(false)));
                // Each part is capped at 4096 characters and all parts together at 131072, with at
                // most MaxSetupItems item parts after the header.
                if (parts.Any(p => p.Length > 4096) || parts.Sum(p => p.Length) > 131072)
                {
                    Status("ui.wager.item_too_large"); return false;
                }
                // The request id lets Tick include it in polls and lets FinishSetup match the
                // reply.
                _busy = true; _setupRequestId = id; _retry = 2f;
                ClanClient.Instance.Command("battle_setup", parts.ToArray());
                return true;
            }
            catch (Exception)
            {
                Status("ui.wager.receipt_conflict"); return false;
            }
        }
        /// <summary>
        /// Reports the outcome to the UI once per pending setup and ignores messages about other
        /// requests.
        /// </summary>
        private static void FinishSetup(JNode message)
        {
            if (_setupRequestId == null)
            {
                return;
            }
            JNode setup = message.Get("setup");
            if (message.Str("id", "") != _setupRequestId && message.Str("setupReply", "") != _setupRequestId)
            {
                return;
            }
            // Counts as accepted only when this message's own id is the request and its setup
            // object says so. A match through setupReply alone is reported as not accepted.
            bool accepted = message.Str("id", "") == _setupRequestId && setup?.IsObject == true && setup.Bool("accepted", false);
            _setupRequestId = null;
            ClanUI.BattleSetupCompleted(accepted);
        }

        internal static void Receive(string json)
        {
            JNode m = JNode.Parse(json);
            Player player = Player.m_localPlayer;
            // Ignores any message that is not addressed to this character's player ID.
            if (m == null || player == null || m.Long("player", 0L) != player.GetPlayerID())
            {
                return;
            }
            string scope = m.Str("scope", "");
            string[] scopeParts = scope.Split('/');
            long scopePlayer;
            // The scope must be "<nonzero long>/<N Guid>", and anything else is dropped without
            // touching state.
            if (scopeParts.Length != 2 || !long.TryParse(scopeParts[0], out scopePlayer) || scopePlayer == 0 ||
                !Guid.TryParseExact(scopeParts[1], "N", out _))
            {
                return;
            }
            // An accepted message adopts the player and scope, which is what makes Ready possible.
            _player = player;
            _scope = scope;
            try
            {
                JNode receipt = Receipt(player, scope);
                long sequence = m.Long("sequence", 0L);
                string id = m.Str("id", "");
                // Sequence 0 means the server has no transaction. A local receipt with a nonzero
                // sequence then disagrees, so the client stays busy. Otherwise it stays busy only
                // while a setup is still pending.
                if (sequence == 0L)
                {
                    _busy = receipt.Long("sequence", 0L) != 0L;
                    if (_busy)
                    {
                        Status("ui.wager.receipt_conflict");
                    }
                    else
                    {
                        FinishSetup(m); _busy = _setupRequestId != null;
                    }
                    ClanUI.InvalidateWagers();
                    return;
                }
                if (!Guid.TryParseExact(id, "N", out _) || m.Get("completed")?.IsBoolean != true)
                {
                    return;
                }
                // True when the local receipt already records exactly this transaction.
                bool same = receipt.Long("sequence", 0L) == sequence && receipt.Str("id", "") == id;
                if (m.Bool("completed", false))
                {
                    // A completed transaction must match the local receipt, including its applied
                    // flag, or the client stays busy with a conflict notice.
                    _busy = !same || receipt.Bool("applied", false) != m.Bool("applied", false);
                    if (_busy)
                    {
                        Status("ui.wager.receipt_conflict");
                    }
                    else
                    {
                        FinishSetup(m); _busy = _setupRequestId != null; ClanClient.Instance.Command("ui_refresh");
                    }
                    ClanUI.InvalidateWagers();
                    return;
                }
                // An open transaction keeps the client busy until a completed message arrives.
                _busy = true;
                if (!same)
                {
                    long expected = receipt.Long("sequence", 0L);
                    // Only the next link in the chain is applied. With local 4, message 5 applies,
                    // while message 6, or message 4 with another id, is a conflict.
                    if (sequence <= 0L || expected != sequence - 1L)
                    {
                        Status("ui.wager.receipt_conflict");
                        return;
                    }
                    if (m.Get("deposit")?.IsBoolean != true)
                    {
                        return;
                    }
                    JNode setup = m.Get("setup");
                    bool isSetup = setup?.IsObject == true;
                    // A setup only takes items from the character, so a setup message whose
                    // deposit is false is ignored.
                    if (isSetup && !m.Bool("deposit", false))
                    {
                        return;
                    }
                    bool ok = isSetup ? ApplySetup(player, BattleSetupPayment.Read(setup), scope, sequence, id)
                        : Apply(player, WagerLedger.ReadItem(m.Get("item"), false), m.Bool("deposit", false), scope, sequence, id);
                    // Apply and ApplySetup write the receipt even when they fail, so it is read
                    // again to acknowledge the actual applied flag.
                    receipt = Receipt(player, scope);
                    if (!ok)
                    {
                        Status("ui.wager.cannot_transfer");
                    }
                }
                // Saving and verifying happen once per transaction. Repeated messages for the same
                // one go straight to the ack.
                string fingerprint = scope + "/" + id + "/" + sequence;
                if (_durableReceipt != fingerprint)
                {
                    if (!SaveCharacter(player))
                    {
                        Status("ui.wager.character_save_failed");
                        // With no ack sent and _busy still true, Tick keeps polling, so the
                        // message returns and the save is tried again.
                        return;
                    }
                    _durableReceipt = fingerprint;
                }
                ClanClient.Instance.Command("wager_ack", JNode.Object().Set("scope", scope).Set("id", id)
                    .Set("sequence", sequence).Set("applied", receipt.Bool("applied", false)).ToJson(false));
            }
            catch (Exception ex)
            {
                // Any exception leaves the client busy so that no new request starts. The warning
                // is logged at most once a minute.
                _busy = true;
                Log.WarnSeldom("wager-character", LocalizationRuntime.Diagnostic("diagnostic.wager.recovery",
                    new Dictionary<string, string>{{"detail", ex.ToString()}}), TimeSpan.FromMinutes(1));
                Status("ui.wager.character_save_failed");
            }
        }
        /// <summary>
        /// All or nothing: it gathers every entry from unequipped items that match by prefab and
        /// captured escrow data, possibly across several stacks. The selected map stops two entries
        /// from counting the same units twice. With entries of 30 and 20 against stacks of 40 and
        /// 15, the first takes 30 from the 40, and the second takes 10 more from it and 10 from the
        /// 15.
        /// </summary>
        private static bool ApplySetup(Player player, BattleSetupPayment setup, string scope, long sequence, string id)
        {
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            Dictionary<ItemDrop.ItemData, int> selected = new Dictionary<ItemDrop.ItemData, int>();
            bool ok = !player.IsDead();
            foreach (ItemStack s in setup.items)
            {
                int remaining = s.amount;
                foreach (ItemDrop.ItemData i in items)
                {
                    if (remaining == 0)
                    {
                        break;
                    }
                    if (i.m_equipped || Items.PrefabNameOf(i) != s.prefab ||
                        PostInventory.CaptureEscrowItem(i) != s.itemData)
                    {
                        continue;
                    }
                    int already; selected.TryGetValue(i, out already);
                    int usable = Math.Min(remaining, Math.Max(0, i.m_stack - already));
                    if (usable > 0)
                    {
                        selected[i] = already + usable; remaining -= usable;
                    }
                }
                if (remaining != 0)
                {
                    ok = false; break;
                }
            }
            // The receipt is written before any item changes. If any entry can't be covered or the
            // player is dead, it records applied false and nothing is removed.
            player.m_customData[ReceiptPrefix + scope] = JNode.Object().Set("sequence", sequence).Set("id", id).Set("applied", ok).ToJson(false);
            if (!ok)
            {
                return false;
            }
            foreach (KeyValuePair<ItemDrop.ItemData, int> pair in selected)
            {
                pair.Key.m_stack -= pair.Value;
                if (pair.Key.m_stack == 0)
                {
                    items.Remove(pair.Key);
                }
            }
            if (selected.Count > 0)
            {
                // Inventory.Changed is called by reflection once something was taken.
                AccessTools.Method(typeof(Inventory), "Changed", null, null).Invoke(inventory, new object[] { true, false });
            }
            return true;
        }
        /// <summary>
        /// A deposit takes from the first unequipped matching stack that holds the whole amount,
        /// and it never splits across stacks. A withdrawal rebuilds the item from escrow data, tops
        /// up partial matching stacks, and puts any rest in the first empty cell.
        /// </summary>
        private static bool Apply(Player player, ItemStack stack, bool deposit, string scope, long sequence, string id)
        {
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            ItemDrop.ItemData carried = null;
            Vector2i position = new Vector2i(-1, -1);
            List<KeyValuePair<ItemDrop.ItemData, int>> restored = new List<KeyValuePair<ItemDrop.ItemData, int>>();
            int restoreAmount = stack.amount;
            bool ok;
            if (deposit)
            {
                carried = items.FirstOrDefault(i => !i.m_equipped && i.m_stack >= stack.amount &&
                    Items.PrefabNameOf(i) == stack.prefab &&
                    PostInventory.CaptureEscrowItem(i) == stack.itemData);
            }
            else
            {
                carried = PostInventory.RestoreEscrowItem(stack);
                // The restored amount must fit within one stack of the rebuilt item.
                if (carried != null && stack.amount <= carried.m_shared.m_maxStackSize)
                {
                    string fingerprint = PostInventory.CaptureEscrowItem(carried);
                    if (carried.m_shared.m_maxStackSize > 1)
                    {
                        foreach (ItemDrop.ItemData existing in items)
                        {
                            if (restoreAmount == 0)
                            {
                                break;
                            }
                            // With a max stack of 50, an existing 45 and 20 to restore, 5 are
                            // added here and 15 are left for a new slot.
                            int max = Math.Min(carried.m_shared.m_maxStackSize, existing.m_shared.m_maxStackSize);
                            if (existing.m_stack <= 0 || existing.m_stack >= max ||
                                Items.PrefabNameOf(existing) != stack.prefab ||
                                PostInventory.CaptureEscrowItem(existing) != fingerprint)
                            {
                                continue;
                            }
                            int add = Math.Min(restoreAmount, max - existing.m_stack);
                            restored.Add(new KeyValuePair<ItemDrop.ItemData, int>(existing, add));
                            restoreAmount -= add;
                        }
                    }
                    if (restoreAmount > 0)
                    {
                        // Scans left to right and then top to bottom. The outer loop stops once a
                        // cell has been found.
                        for (int y = 0; y < inventory.GetHeight() && position.x < 0; y++)
                        {
                            for (int x = 0; x < inventory.GetWidth(); x++)
                            {
                                if (inventory.GetItemAt(x, y) == null)
                                {
                                    position = new Vector2i(x, y);
                                    break;
                                }
                            }
                        }
                    }
                    // With no free cell for the remainder the whole withdrawal is refused, so the
                    // top-ups planned in restored are never applied.
                    if (restoreAmount > 0 && position.x < 0)
                    {
                        carried = null;
                    }
                }
                else
                {
                    carried = null;
                }
                // Relic items also need enough relic carry room for the full amount.
                if (carried != null && ClanWars.Relics.RelicCarry.Is(carried) &&
                    ClanWars.Relics.RelicCarry.Room(inventory) < stack.amount)
                {
                    ClanWars.Relics.RelicCarry.Refuse();
                    carried = null;
                }
            }
            ok = carried != null && !player.IsDead();
            // Written whether or not the transfer can go ahead, so the ack always reports the
            // outcome.
            player.m_customData[ReceiptPrefix + scope] = JNode.Object().Set("sequence", sequence).Set("id", id).Set("applied", ok).ToJson(false);
            if (!ok)
            {
                return false;
            }
            if (deposit)
            {
                carried.m_stack -= stack.amount;
                if (carried.m_stack == 0)
                {
                    items.Remove(carried);
                }
            }
            else
            {
                foreach (KeyValuePair<ItemDrop.ItemData, int> existing in restored)
                {
                    existing.Key.m_stack += existing.Value;
                }
                if (restoreAmount > 0)
                {
                    // The rebuilt item takes only the count that no existing stack could absorb,
                    // placed unequipped at the free cell.
                    carried.m_stack = restoreAmount; carried.m_gridPos = position; carried.m_equipped = false; items.Add(carried);
                }
            }
            AccessTools.Method(typeof(Inventory), "Changed", null, null).Invoke(inventory, new object[] { true, false });
            return true;
        }
        /// <summary>
        /// Returns true only when a fresh reload of the profile file belongs to this player and
        /// holds exactly the same player data bytes as the live profile after saving. A read-only
        /// session, a missing profile or filename, or a refused save gives false.
        /// </summary>
        internal static bool SaveCharacter(Player player)
        {
            if (Game.instance == null || PlayerBytes == null || SaveSystem.HasSessionFlag(SaveSystemSessionFlags.ReadOnly))
            {
                return false;
            }
            PlayerProfile live = Game.instance.GetPlayerProfile();
            if (live == null || live.GetPlayerID() != player.GetPlayerID() || string.IsNullOrEmpty(live.m_filename) || !SaveProfileNow())
            {
                return false;
            }
            byte[] liveBytes = PlayerBytes.GetValue(live) as byte[];
            if (liveBytes == null)
            {
                return false;
            }
            bool mountedCloud = false;
            try
            {
                // When cloud storage is supported the load needs a mount, and the finally block
                // unmounts only a mount that this call made.
                if (FileHelpers.CloudStorageSupported)
                {
                    mountedCloud = FileHelpers.Mount(Splatform.SaveDataAccess.Cloud);
                    if (!mountedCloud)
                    {
                        return false;
                    }
                }
                PlayerProfile durable = new PlayerProfile(live.m_filename, live.m_fileSource);
                byte[] durableBytes;
                bool durableMatches = durable.Load() &&
                    durable.GetPlayerID() == player.GetPlayerID() &&
                    (durableBytes = PlayerBytes.GetValue(durable) as byte[]) != null && durableBytes.SequenceEqual(liveBytes);
                return durableMatches;
            }
            finally
            {
                if (mountedCloud)
                {
                    FileHelpers.Unmount(Splatform.UnmountMode.Auto);
                }
            }
        }
        /// <summary>
        /// Without the AsyncSave hooks it saves directly. With them it first drains queued
        /// background writes. It then forces a synchronous save when the writer is not busy, or
        /// when that can't be told, and restores the previous flag. It returns false while the
        /// writer is still busy.
        /// </summary>
        private static bool SaveProfileNow()
        {
            FindAsyncSave();
            if (_asyncDrain == null || _asyncForceSync == null)
            {
                Game.instance.SavePlayerProfile(false, false);
                return true;
            }
            _asyncDrain.Invoke(null, null);
            if ((_asyncBusy == null || !(_asyncBusy.GetValue(null, null) is bool) || !(bool)_asyncBusy.GetValue(null, null)))
            {
                object previous = _asyncForceSync.GetValue(null);
                _asyncForceSync.SetValue(null, true);
                try { Game.instance.SavePlayerProfile(false, false); } finally { _asyncForceSync.SetValue(null, previous); }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Looks the hooks up only once, since the flag is set before the try, and so a failed
        /// lookup is not repeated. DrainToDisk and a bool ForceSync must both be static, while Busy
        /// is optional.
        /// </summary>
        private static void FindAsyncSave()
        {
            if (_asyncLooked)
            {
                return;
            }
            _asyncLooked = true;
            try
            {
                Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AsyncSave");
                Type saver = assembly?.GetType("AsyncSave.Profile.ProfileSave", false);
                if (saver == null)
                {
                    return;
                }
                MethodInfo drain = AccessTools.Method(saver, "DrainToDisk", Type.EmptyTypes);
                FieldInfo force = AccessTools.Field(saver, "ForceSync");
                if (drain == null || !drain.IsStatic || force == null || !force.IsStatic || force.FieldType != typeof(bool))
                {
                    Log.Warn("AsyncSave's character saving has changed shape; battle wagers may wait on its background saves.");
                    return;
                }
                _asyncDrain = drain; _asyncForceSync = force;
                Type io = assembly.GetType("AsyncSave.Profile.SaveIo", false);
                PropertyInfo busy = io == null ? null : AccessTools.Property(io, "Busy");
                if (busy != null && busy.PropertyType == typeof(bool))
                {
                    var getter = busy.GetGetMethod(true);
                    if (getter != null && getter.IsStatic)
                    {
                        _asyncBusy = busy;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("AsyncSave's character saving could not be looked up: " + ex.Message);
            }
        }
        private static bool _asyncLooked;
        private static MethodInfo _asyncDrain;
        private static FieldInfo _asyncForceSync;
        private static PropertyInfo _asyncBusy;
        private static string _durableReceipt;
        private static string _setupRequestId;
        private static float _noticeAfter;
        /// <summary>
        /// Shows at most one centre message every 5 seconds of real time. Messages inside that
        /// window are dropped, not queued.
        /// </summary>
        private static void Status(string key)
        {
            if (Time.realtimeSinceStartup < _noticeAfter)
            {
                return;
            }
            _noticeAfter = Time.realtimeSinceStartup + 5f;
            Compat.ShowCenterMessage(LocalizationRuntime.SourceText(key));
        }
    }
}
