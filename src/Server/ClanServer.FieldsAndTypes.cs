/*
 * Runs the server side of the wager transfer exchange with a client, and holds the server's shared
 * fields and small nested types. CmdWager sends each request to one of three paths. wager_sync
 * tidies the caller's clan return stacks and replies with the current transfer. wager_ack finishes
 * a pending transfer and updates relic custody. Any other verb prepares a new withdrawal, but only
 * after checks on the table session, the caller's clan and the caller's position.
 * SendWagerTransfer writes every reply, and when a path saves and SaveWagers fails, the peer gets
 * TellRecovery instead of that reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClanWars.Model;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Server {
	public partial class ClanServer {
		/// <summary>
		/// Builds the reply from scope and player, adds setupReply only when it is non-empty, and
		/// adds the record's fields only when the player has a transfer, so a player with no
		/// transfer gets just scope and player.
		/// </summary>
		void SendWagerTransfer(long peer, long playerId, string setupReply = null) {
			var transfer = Db.Store.wagers.transfers.FirstOrDefault(t => t.playerId == playerId);
			var data = ClanWars.Util.JNode.Object().Set("scope", WagerScope).Set("player", playerId);
			if (!string.IsNullOrEmpty(setupReply)) data.Set("setupReply", setupReply);
			// Item and setup never both carry data: item is written as JSON null whenever a setup
			// exists, and setup is JSON null when it does not.
			if (transfer != null) data.Set("sequence", transfer.sequence).Set("id", transfer.id).Set("clan", transfer.clanId).Set("deposit", transfer.deposit)
				.Set("completed", transfer.completed).Set("applied", transfer.applied)
				.Set("item", transfer.setup == null ? WagerLedger.Item(transfer.item) : ClanWars.Util.JNode.Null())
				.Set("setup", transfer.setup?.Write() ?? ClanWars.Util.JNode.Null());
			Net.Rpc.SendResponse(peer, "wager_transfer", data.ToJson(false));
		}
		void CmdWager(long peer, long playerId, string verb, List<string> args) {
			// Until the wager store is migrated, every verb, sync included, gets only the pending
			// text.
			if (!Db.Store.wagers.migrated) { ClanWars.Net.Rpc.SendText(peer, BattleTransferPending); return; }
			if (verb == "wager_sync") {
				var own = Db.ByPlayer(playerId);
				var unpaid = own == null ? null : Db.Store.wagers.accounts.FirstOrDefault(a => a.clanId == own.id);
				// Saves and broadcasts only when CompactWagerStacks reports a change; a failed
				// save stops before any transfer is sent.
				if (unpaid != null && CompactWagerStacks(unpaid.returns)) {	if (!SaveWagers()) { TellRecovery(peer); return; } Broadcast(); }
				// setupReply is echoed only when the single argument parses as a 32-hex-digit Guid
				// in "N" form; anything else sends null.
				SendWagerTransfer(peer, playerId, args.Count == 1 && Guid.TryParseExact(args[0], "N", out _) ? args[0] : null); return;
			}
			// Ack and prepare both need exactly one JSON argument whose scope equals WagerScope;
			// anything else is dropped without a reply.
			if (args.Count != 1) return;
			var o = ClanWars.Util.JNode.Parse(args[0]);
			if (o == null || o.Str("scope", "") != WagerScope) return;
			if (verb == "wager_ack") {
				// applied must be an actual JSON boolean, so a missing value or a value given as a
				// string rejects the ack.
				if (o.Get("applied")?.IsBoolean != true) return;
				var record = Db.Store.wagers.transfers.FirstOrDefault(t => t.playerId == playerId);
				// Transfers that carry a battle setup are finished entirely by
				// CompleteBattleSetup.
				if (record?.setup != null) { CompleteBattleSetup(peer, playerId, record, o); return; }
				// Read before Complete so the custody and stack follow-up runs only on the first
				// ack; a repeated ack just resends the state without saving.
				var wasCompleted = record?.completed ?? false;
				// When the store refuses this id, sequence and applied flag, the ack is dropped
				// with no reply.
				if (!Db.Store.wagers.Complete(playerId, o.Str("id", ""), o.Long("sequence", 0), o.Bool("applied", false))) return;
				if (!wasCompleted) {
				// For a non-deposit transfer the client did not apply, the target row is
				// compacted: row 0 is the wager row and any other row is returns.
				if (!record.deposit && !record.applied) { var destination = Db.Store.wagers.Account(record.clanId); CompactWagerStacks(record.row == 0 ? destination.wager : destination.returns); }
				var replaced = WagerRelic(record.item);
				// A relic still held by wagers gets its custody time refreshed. Otherwise it is
				// marked as carried by this player and waits for a holder report unless the player
				// already reports it. Either way a relic scan is requested.
				if (replaced != null) { if (HeldByWagers(replaced)) MarkWagerCustody(replaced, ClanDatabase.Now()); else { SetCarried(replaced, playerId, ClanDatabase.Now()); if (!ReportsHolding(playerId, replaced)) AwaitHolderReport(replaced); } _relicScanNeeded = true; }
				else if (!record.deposit && !record.applied && ReplacedRelic(record.item)) {
					var destination = Db.Store.wagers.Account(record.clanId);
					var placed = record.row == 0 ? destination.wager : destination.returns;
					// Only the last stack matching both prefab and itemData is removed, so earlier
					// identical stacks stay in the ledger.
					var duplicate = placed.FindLastIndex(s => s.prefab == record.item.prefab && s.itemData == record.item.itemData);
					if (duplicate >= 0) placed.RemoveAt(duplicate);
				}
				}
				// Saving happens only when this ack completed the transfer.
				if (!wasCompleted && !SaveWagers()) { TellRecovery(peer); return; }
				SendWagerTransfer(peer, playerId); Broadcast(); return;
			}
			// Without a live battle table session the request is refused, and the current transfer
			// is resent so the client can catch up.
			if (!HasBattleTableSession(peer, playerId)) { ClanWars.Net.Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.battleflow.table_required")); SendWagerTransfer(peer, playerId); return; }
			// Deposits are refused on this path; only withdrawals are prepared here.
			if (o.Bool("deposit", false)) { ClanWars.Net.Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.battleflow.preview_only")); SendWagerTransfer(peer, playerId); return; }
			var owner = Db.ByPlayer(playerId);
			// These checks fail silently: the owner must exist and not be in inactivity cleanup,
			// and the caller must have a live position within 5 units of one of the clan's tables.
			if (owner == null || owner.inactivityCleanupStartedAt != 0 || !TryLivePosition(peer, playerId, out var at)
			    || !TablesOf(owner).Any(z => Vector3.Distance(at, z.GetPosition()) <= 5f)) return;
			try {
				// ReadItem can throw FormatException, which the catch at the end answers with the
				// ui.wager.changed text.
				var item = WagerLedger.ReadItem(o.Get("item"), false);
				var realItem = PostInventory.RestoreEscrowItem(item);
				// Refuses items that cannot be restored, and amounts above the item's max stack
				// size, e.g. 60 of an item that stacks to 50.
				if (realItem == null || item.amount > realItem.m_shared.m_maxStackSize) return;
				var def = Relics.RelicItems.DefOf(realItem);
				var record = def == null ? null : WagerRelic(item);
				// A relic item goes ahead only when it has a wager relic record whose lifecycle is
				// not Protected.
				if (def != null && (record == null || record.Lifecycle == RelicLifecycle.Protected)) { ClanWars.Net.Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.wager.changed")); return; }
				var unpaid = Db.Store.wagers.Account(owner.id);
				// Row 0 selects the wager row; any other value, including a missing row (-1),
				// selects returns.
				var destination = o.Int("row", -1) == 0 ? unpaid.wager : unpaid.returns;
				int offered = o.Int("index", -1);
				// When the offered slot has null itemData, the client's itemData is accepted only
				// if capturing the restored stored stack gives exactly that string. It is then
				// written into the ledger before Prepare runs.
				if (offered >= 0 && offered < destination.Count && destination[offered].itemData == null) {
					var saved = PostInventory.RestoreEscrowItem(destination[offered]);
					if (saved == null || PostInventory.CaptureEscrowItem(saved) != item.itemData) return;
					destination[offered].itemData = item.itemData;
				}
				var old = Db.Store.wagers.transfers.FirstOrDefault(t => t.playerId == playerId);
				// Prepare is passed deposit false and the item's max stack size; a null result
				// means the request no longer matches the store.
				var prepared = Db.Store.wagers.Prepare(playerId, o.Long("sequence", -1), o.Str("previous", ""), o.Str("id", ""), owner.id, false,
					o.Int("row", -1), o.Int("index", -1), item, realItem.m_shared.m_maxStackSize);
				if (prepared == null) { ClanWars.Net.Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.wager.changed")); SendWagerTransfer(peer, playerId); return; }
				// When Prepare returns the existing record, the request is a repeat, so custody is
				// not stamped again and nothing is saved.
				if (record != null && !ReferenceEquals(prepared, old)) MarkWagerCustody(record, ClanDatabase.Now());
				if (!ReferenceEquals(prepared, old) && !SaveWagers()) { TellRecovery(peer); return; }
				SendWagerTransfer(peer, playerId);
				return;
			} catch (FormatException) { ClanWars.Net.Rpc.SendText(peer, I18n.LocalizationRuntime.SourceText("ui.wager.changed")); }
		}

		readonly System.Random _pitRng = new();
		readonly List<Moshpit> _pitsFound = new();
		readonly Dictionary<string, float> _pitZoneSeenAt = new();		readonly Dictionary<string, float> _pitNextLook = new();
		readonly List<ZDO> _pitNear = new();	readonly List<ZDO> _pitFar = new();
		readonly Dictionary<int, bool> _tombstonePrefabs = new();
		readonly Dictionary<string, int> _outsideBeats = new();
		readonly Dictionary<ZDOID, BattleTableSession> _battleTableSessions = new();
		readonly Dictionary<ZDOID, BossHitters> _bossHits = new();
		readonly Dictionary<string, int> _fieldEmptyBeats = new();
		/// <summary>
		/// Keyed by battle and player; holds the falls counted so far and the time before which
		/// another fall is not counted.
		/// </summary>
		readonly Dictionary<(string, long), (int Count, float CooldownUntil)> _countedFalls = new();
		readonly HashSet<(string, long)> _sentHomeWhilePaused = new();
		readonly Dictionary<string, List<ZDO>> _tablesByHolder = new();
		/// <summary>
		/// Starts at -1, below any frame count Unity reports.
		/// </summary>
		int _tablesFrame = -1;
		float _fieldKeepOutAt = -1000;

		public readonly ClanDatabase Db = new ClanDatabase();
		/// <summary>
		/// Player links are stored in both directions so a peer can be found from a player and a
		/// player from a peer.
		/// </summary>
		readonly Dictionary<long, long> _peerToPlayer = new();
		readonly Dictionary<long, long> _playerToPeer = new();
		readonly Dictionary<long, string> _peerToName = new();
		readonly float _startedAt = Time.realtimeSinceStartup;
		float _lastCaptureTick = -1f;
		readonly HashSet<string> _shieldsLifted = new();
		readonly HashSet<string> _durablyCompactedDeliveryReceipts = new();
		readonly HashSet<string> _depositIntentDurable = new();
		readonly Dictionary<string, ZDOID> _depositedChest = new();
		readonly Dictionary<(long, uint), int> _feathers = new();
		int _feathersFrame = -1;
		readonly Dictionary<long, BedClaim> _bedClaims = new();
		readonly List<BrokenMark> _brokenMarks = new();
		readonly Dictionary<long, float> _refusedAt = new();
		readonly HashSet<long> _toldUnreadable = new();
		readonly Dictionary<long, CommandRequest> _awaitingCharacter = new();
		readonly Dictionary<long, float> _recoveryToldAt = new();
		readonly HashSet<long> _pauseToldAdmin = new();
		readonly HashSet<long> _healthTold = new();
		readonly Dictionary<long, KeyValuePair<string, float>> _notReadyTold = new();
		readonly Dictionary<TradePost, PostRead> _postReads = new();
		int _postReadsFrame = -1;
		readonly List<PortalInto> _portalsInto = new();
		float _portalsReadAt = -100f;
		readonly Dictionary<long, string> _lastStatePushed = new();
		readonly Dictionary<long, string> _lastStateKey = new();
		readonly HashSet<Raid> _capturesMoved = new();
		readonly Dictionary<string, int> _defendedKeys = new();
		int _defendedKeysFrame = -1;
		readonly Dictionary<string, float> _deedsMeasuredAt = new();
		readonly Dictionary<string, float> _handOversOut = new();
		readonly List<KeyValuePair<float, Action>> _later = new();
		readonly Dictionary<long, float> _hallWatchers = new();
		int _boardFrame = -1;
		readonly object _clanMutationLock = new();
		readonly HashSet<string> _inactivityDeferred = new();
		readonly HashSet<string> _inactivityTradeNeedsSave = new();
		readonly Dictionary<long, long> _authenticatedSince = new();
		readonly HashSet<long> _unreconciledActivity = new();
		readonly List<ClanPortalSeen> _clanPortals = new();
		float _clanPortalsReadAt = -100f;
		readonly Dictionary<long, float> _openLandAt = new();
		readonly List<KeyValuePair<long, Vector3>> _openLandOffers = new();
		readonly Dictionary<long, Report> _relicReports = new();
		readonly Dictionary<string, float> _leftBehind = new();
		readonly List<PendingBoss> _pendingBosses = new();
		readonly Dictionary<ZDOID, float> _bossesSeenLeaving = new();
		readonly Dictionary<string, float> _keysSeen = new();
		readonly System.Random _rng = new();
		bool _relicScanNeeded = true;
		float _bossPrefabsAt = -100f;
		float _lastFullScan = -100f;
		Dictionary<ZDOID, ContainerLook> _containerLooks = new();

		float _keepOutAt = -1000f;
		readonly Dictionary<string, float> _zoneSeenAt = new();
		readonly Dictionary<string, float> _impactAt = new();
		readonly Dictionary<string, Handover> _relicHandovers = new();
		float _lastRenownTick = -1f;
		int _renownBoardFrame = -1;
		/// <summary>
		/// The two keepers have opposite offsets, (4,0,4) and (-4,0,-4), so they sit on opposite
		/// diagonals around a shared point.
		/// </summary>
		readonly SanctuaryKeeper _quartermasterKeeper = new("CW_Quartermaster", "The Viking Quartermaster", new Vector3(4f, 0f, 4f));
		readonly SanctuaryKeeper _warlordKeeper = new("CW_Warlord", "The Warlord", new Vector3(-4f, 0f, -4f));
		readonly List<Action> _inventoryNotices = new();
		readonly Dictionary<string, (int fingerprint, float retry)> _returnsAwaitingPost = new();
		readonly Dictionary<string, Vector3> _wagerTables = new();

		/// <summary>
		/// Stable hashes are computed once, when the type is initialised, and reused as ZDO and RPC
		/// keys.
		/// </summary>
		static readonly int DamageRpcHash = "RPC_Damage".GetStableHashCode();
		static readonly List<ZDO> NoTables = new();
		static readonly ConcurrentQueue<DeliverySaveBatch> _successfulDeliverySaves = new();
		static readonly int RavenFeesKey = "ClanWars_RavenFees".GetStableHashCode();
		static readonly List<ZDO> MeasureNear = new(), MeasureDistant = new();
		static readonly Dictionary<int, string> ExtensionStations = new(), StationNames = new();
		static readonly Dictionary<string, HashSet<string>> GrownOf = new(StringComparer.OrdinalIgnoreCase);
		static float _prefabListsAt = -1000;
		static readonly int PortalSince = "cw_portal_since".GetStableHashCode();
		static readonly System.Reflection.FieldInfo ObjectsById = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
		static readonly int HealthKey = "health".GetStableHashCode();
		/// <summary>
		/// UTF-8 bytes of the text marker, for matching against raw byte data.
		/// </summary>
		static readonly byte[] RelicKeyMarker = System.Text.Encoding.UTF8.GetBytes("cw_relic");
		/// <summary>
		/// Holds the stable hash of every RelicDef prefab, built once from RelicDef.All.
		/// </summary>
		static readonly HashSet<int> RelicHashMarkers = new(RelicDef.All.Select(d => d.Prefab.GetStableHashCode()));
		static readonly List<ZDO> CorpseNearBuf = new(), CorpseFarBuf = new();

		/// <summary>
		/// Ties a battle table to the peer, player and clan using it, plus a token, a request and
		/// an expiry time.
		/// </summary>
		sealed class BattleTableSession {
			internal ZDOID table;
			internal long peer;
			internal long player;
			internal string clan;
			internal string token;
			internal string request;
			internal float until;
		}
		internal sealed class BossHitters { public float lastHitAt;
			public readonly HashSet<long> players = new(); public readonly HashSet<string> clans = new();
			/// <summary>
			/// True only for a non-null clan whose id was recorded, or when any recorded hitter is
			/// found among its members.
			/// </summary>
			public bool Fought(Clan clan) => clan != null && (clans.Contains(clan.id) || players.Any(p => clan.Find(p) != null)); }
		internal sealed class DeliverySaveBatch {
			internal readonly ClanServer owner;
			public readonly HashSet<string> receipts;
			public readonly HashSet<string> compactedReceipts;
			internal InventoryJournal.Saved inventory;
			/// <summary>
			/// Both sequences are copied into new sets, so later changes to the caller's
			/// collections do not change the batch.
			/// </summary>
			public DeliverySaveBatch(ClanServer owner, IEnumerable<string> values, IEnumerable<string> compacted) {
				this.owner = owner; receipts = new(values); compactedReceipts = new(compacted); }
		}
		struct Hold {
			public long user; public uint id; public string clanId;
			public float x, z;
			public string name; public bool named, camp;
			/// <summary>
			/// Wards get "a Ward" when unnamed, with named false and camp false.
			/// </summary>
			public static Hold Of(WardClaim c) => new() { user = c.wardUser, id = c.wardId, clanId = c.clanId, x = c.x, z = c.z,
				name = string.IsNullOrEmpty(c.name) ? "a Ward" : c.name, named = !string.IsNullOrEmpty(c.name), camp = false };
			/// <summary>
			/// Outposts get "a Clan Outpost" when unnamed and are always marked as camps.
			/// </summary>
			public static Hold Of(Outpost o) => new() { user = o.flagUser, id = o.flagId, clanId = o.clanId, x = o.x, z = o.z,
				name = string.IsNullOrEmpty(o.name) ? "a Clan Outpost" : o.name, named = !string.IsNullOrEmpty(o.name), camp = true };
			/// <summary>
			/// camp selects the display kind, so What reads "Clan Outpost" for outposts and "Ward"
			/// for wards.
			/// </summary>
			public string What => camp ? "Clan Outpost" : "Ward";
		}
		struct BedClaim { public ZDOID bed; public float until; }
		enum DiscoverySource { Raven, Player }
		sealed class BrokenMark {
			public string raidId; public int prefab; public Vector3 at; public Quaternion rotation;
			public ZDOID was;
		}
		sealed class LandLook {
			public readonly List<ZDO> Objects = new();
			public readonly Dictionary<string, int> InChests = new(StringComparer.OrdinalIgnoreCase);
			public readonly Dictionary<long, Dictionary<string, int>> Packs = new();
			public bool ChestsRead;
		}
		class Report { public long at; public string raw; public bool final;
			public readonly List<(string key, string instanceId, bool equipped)> items = new(); }

		class Sighting
		{
			public RelicDef def;
			public string id;
			public RelicPlace place;
			public ZDO zdo;			public Vector3 pos;
		}
		class PendingBoss {		public string boss;		public Vector3 pos;		public float at;		public bool dead;
			public BossHitters hitters;	}
		sealed class ContainerLook
		{
			/// <summary>
			/// Revision of the container that the relic list was read from.
			/// </summary>
			public uint revision;
			public List<KeyValuePair<RelicDef, string>> relics;
		}
		class Settling
		{
			public RelicRecord rec;
			public Vector3 at;
			public readonly List<ZDO> nearby = new();
		}
		sealed class Handover { public long from, to, until; }
		sealed class RecapLine { public string Key; public string English;
			public Dictionary<string, string> Args; public float Seconds; }

		internal sealed class SanctuaryKeeper {
			public readonly string Prefab; public readonly string Label; public readonly Vector3 Offset;
			/// <summary>
			/// Starts as ZDOID.None, meaning no keeper object has been linked yet.
			/// </summary>
			public ZDOID Id = ZDOID.None;
			public bool Sought;
			public float NextCheck;
			public float NextLookup;
			public SanctuaryKeeper(string prefab, string label, Vector3 offset) {
				Prefab = prefab; Label = label; Offset = offset; } }
	}
}
