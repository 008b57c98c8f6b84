/*
 * Converts the plugin's state to and from JSON through the JNode builder from ClanWars.Util. Save
 * and LoadStore round-trip the persisted ClanStore, and ToJson(Snapshot) with ReadSnapshot carries
 * the shared world snapshot. Smaller writer and reader pairs carry a command, text lines, a bed
 * list, one point and one clan's ClanStateView. Writers chain Set calls into one object and finish
 * with ToJson; readers parse, then fill new objects key by key with a fallback for each absent
 * key. LoadStore adds strict shape, ledger and duplicate checks the other readers lack, and any
 * failure returns null rather than a partial store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ClanWars.Util;

namespace ClanWars.Model
{
	/// <summary>Lossless JSON encode/decode of the plugin's authoritative state (persistence
	/// and the server→client snapshot). Pure functions with inputs and outputs — no world
	/// state, so testable.</summary>
	public static class Wire
	{
		// ===== save file =====

		private static JNode StackNode(ItemStack s)
		{
			// Writes the three keys StrictStacks demands on load. A stack written here passes that
			// check when its prefab is a string and its amount lies between 1 and int.MaxValue; an
			// amount of 0 would make a version 5 or later file refuse to load.
			return JNode.Object().Set("prefab", s.prefab).Set("amount", s.amount).Set("itemData", s.itemData);
		}

		private static ItemStack ReadStack(JNode n)
		{
			// The tolerant counterpart of StackNode: an absent prefab becomes "" and an absent
			// amount becomes 0. itemData falls back to null rather than "", so a stack that had no
			// item data reads back without any.
			return new ItemStack(n.Str("prefab", ""), n.Int("amount", 0)) { itemData = n.Str("itemData", null) };
		}

		private static JNode StackArray(List<ItemStack> items)
		{
			// A null list is written as an empty array rather than left out, because
			// ValidStoreCollections refuses any listed key whose value is not an array.
			var a = JNode.Array();
			// Elements keep their list order, which the readers rebuild in the same order.
			if (items != null) foreach (var s in items) a.Add(StackNode(s));
			return a;
		}

		private static List<ItemStack> ReadStacks(JNode arr)
		{
			// A null node gives an empty list, so callers can assign the result without a null
			// check.
			var list = new List<ItemStack>();
			if (arr != null) foreach (var n in arr.Items) list.Add(ReadStack(n));
			return list;
		}

		private static JNode StringArray(List<string> values)
		{
			var a = JNode.Array();
			if (values != null) foreach (var v in values) a.Add(JNode.Str(v));
			return a;
		}

		// A character report is either one newline-joined string or an array of lines.
		private static List<string> ReadReport(JNode node)
		{
			// The single-string form is the one Save writes from version 8. Splitting drops empty
			// entries, so "a\n\nb" reads back as ["a","b"], and an empty string reads back as an
			// empty list.
			if (node != null && node.IsString)
				return new List<string>(node.AsString("").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
			// Anything other than a string or an array, such as a number, an object or a missing
			// key, goes to ReadStrings as null and yields an empty list.
			return ReadStrings(node != null && node.IsArray ? node : null);
		}

		private static List<string> ReadStrings(JNode arr)
		{
			var list = new List<string>();
			// Each element is read through AsString with "" as the fallback, so an element that
			// cannot give text still takes a slot and the list length is kept.
			if (arr != null) foreach (var n in arr.Items) list.Add(n.AsString(""));
			return list;
		}

		private static JNode LongArray(List<long> values)
		{
			var a = JNode.Array();
			// Values are written as JSON numbers, so ReadLongs can read them back with AsLong.
			if (values != null) foreach (var v in values) a.Add(JNode.Num(v));
			return a;
		}

		private static List<long> ReadLongs(JNode arr)
		{
			var list = new List<long>();
			// An element AsLong cannot read becomes 0 rather than being skipped, so positions in
			// the list are kept.
			if (arr != null) foreach (var n in arr.Items) list.Add(n.AsLong(0));
			return list;
		}

		/// <summary>
		/// Builds one root object for the whole store, section by section. Every list key written
		/// here is also named in ValidStoreCollections' NodeArrays or ScalarArrays; a new list key
		/// must be added there too, because keys absent from both lists are skipped by that check
		/// rather than validated. Nullable strings are mostly written as "", and the loader reads
		/// "" back, so a null string field does not survive a save and reload.
		/// </summary>
		public static string Save(ClanStore store)
		{
			// The store's own version is written, not the newest one. From version 5, LoadStore
			// refuses a file whose ledgerGeneration is not a string or whose ledgerWorld is 0, so
			// both must be set before such a store is saved.
			var root = JNode.Object()
				.Set("version", store.version)
				.Set("ledgerGeneration", store.ledgerGeneration)
				.Set("ledgerWorld", store.ledgerWorld)
				.Set("nextId", store.nextId);

			// Each transaction is written with every key StrictInventoryLedger requires: seven
			// string keys, preimage as a string or null, the payload and remainder arrays, and
			// integer state, containerPrefab and createdAt. The state enum is written as its int,
			// which the strict check limits to 0–3, and createdAt must be at least 1 to load
			// again.
			var transactions = JNode.Array();
			foreach (var t in store.inventoryTransactions)
				transactions.Add(JNode.Object()
					.Set("id", t.id).Set("operation", t.operation).Set("purpose", t.purpose)
					.Set("clanId", t.clanId).Set("parentId", t.parentId)
					.Set("containerIdentity", t.containerIdentity)
					.Set("containerPrefab", t.containerPrefab).Set("createdAt", t.createdAt)
					.Set("preimage", t.preimage).Set("postimage", t.postimage)
					.Set("state", (int)t.state)
					.Set("payload", StackArray(t.payload))
					.Set("remainder", StackArray(t.remainder)));
			root.Set("inventoryTransactions", transactions);

			// A return slot's row must lie between -1 and 255 and its goods must be a
			// non-empty-amount stack array, or a version 5 or later file containing it is refused
			// on load.
			var returns = JNode.Array();
			foreach (var g in store.inventoryReturns)
				returns.Add(JNode.Object()
					.Set("id", g.id).Set("clanId", g.clanId)
					.Set("containerIdentity", g.containerIdentity)
					.Set("containerPrefab", g.containerPrefab).Set("row", g.row)
					.Set("goods", StackArray(g.goods)));
			root.Set("inventoryReturns", returns);

			// The wager ledger writes itself. From version 6 LoadStore requires this value to be
			// an object, and the ledger it reads must be migrated exactly when the version is 6 or
			// above.
			root.Set("wagers", store.wagers.Write());

			var clans = JNode.Array();
			foreach (var c in store.clans)
			{
				// Members are nested inside their clan. LoadStore rebuilds each member's combatant
				// flag from the store-level combatants list, so the flag written here matters only
				// for members missing from that list.
				var members = JNode.Array();
				foreach (var m in c.members)
					members.Add(JNode.Object()
						.Set("playerId", m.playerId).Set("name", m.name)
						.Set("rank", m.rank).Set("combatant", m.combatant)
						.Set("joinedAt", m.joinedAt).Set("lastActiveAt", m.lastActiveAt)
						.Set("activityCoveredThrough", m.activityCoveredThrough)
						.Set("deeds", DeedArray(m.deeds))
						.Set("deedsAge", m.deedsAge).Set("pathPaidAge", m.pathPaidAge)
						.Set("coinsWaiting", m.coinsWaiting)
						.Set("bossesFought", StringArray(m.bossesFought)));
				// PostArray leaves out null and unset trade posts, and DeedArray leaves out deeds
				// without an id, so those never reach the file. The loader drops the same cases on
				// read, so both directions agree.
				clans.Add(JNode.Object()
					.Set("id", c.id).Set("tag", c.tag).Set("name", c.name)
					.Set("founderId", c.founderId).Set("createdAt", c.createdAt)
					.Set("members", members).Set("invites", LongArray(c.invites))
					.Set("allies", StringArray(c.allies))
					.Set("allyProposals", StringArray(c.allyProposals))
					.Set("lastRaidedAt", c.lastRaidedAt)
					.Set("lastDeclaredAt", c.lastDeclaredAt)
					.Set("protectedUntil", c.protectedUntil)
					.Set("lastMemberActiveAt", c.lastMemberActiveAt)
					.Set("activityCoveredThrough", c.activityCoveredThrough)
					.Set("leaderSince", c.leaderSince)
					.Set("leaderInactiveDeadline", c.leaderInactiveDeadline)
					.Set("abandonmentDeadline", c.abandonmentDeadline)
					.Set("inactivityCleanupStartedAt", c.inactivityCleanupStartedAt)
					.Set("cleanupMemberIds", LongArray(c.cleanupMemberIds))
					.Set("warbound", c.warbound).Set("wardLimit", c.wardLimit)
					.Set("colourId", c.colourId).Set("emblemId", c.emblemId)
					.Set("hacksilver", c.hacksilver).Set("storeRavens", c.storeRavens)
					.Set("storeTradePosts", c.storeTradePosts)
					.Set("storeCamps", c.storeCamps).Set("storeWardStore", c.storeWardStore)
					.Set("storeMembers", c.storeMembers).Set("storeBanners", c.storeBanners)
					.Set("bossesKilled", StringArray(c.bossesKilled))
					.Set("age", c.age).Set("gold", c.gold)
					.Set("deeds", DeedArray(c.deeds))
					.Set("deedsAge", c.deedsAge).Set("pathPaidAge", c.pathPaidAge)
					.Set("rematch", StringArray(c.rematch))
					.Set("tradePosts", PostArray(c.tradePosts))
					.Set("knownWards", KnownArray(c.knownWards)));
			}
			// The combatants list lives at the root, apart from the per-member flags; on load it
			// is the side that wins when the two disagree.
			root.Set("clans", clans).Set("combatants", LongArray(store.combatants));

			var routes = JNode.Array();
			// Routes hold the two clans by id and a float distance; nothing here checks that those
			// clans exist.
			foreach (var r in store.routes)
				routes.Add(JNode.Object().Set("id", r.id).Set("clanA", r.clanA)
					.Set("clanB", r.clanB).Set("createdAt", r.createdAt).Set("distance", r.distance));
			root.Set("routes", routes);

			var offers = JNode.Array();
			// Post ids are uint and are widened to long because the JSON numbers are written from
			// long. The loader narrows them back with a (uint) cast, so 4294967295 is written as
			// 4294967295 and reads back unchanged.
			foreach (var o in store.offers)
				offers.Add(JNode.Object().Set("id", o.id).Set("fromClan", o.fromClan)
					.Set("toClan", o.toClan).Set("proposerId", o.proposerId)
					.Set("proposerName", o.proposerName).Set("accepterId", o.accepterId)
					.Set("give", StackArray(o.give)).Set("want", StackArray(o.want))
					.Set("state", o.state).Set("createdAt", o.createdAt)
					.Set("escrowLockUntil", o.escrowLockUntil)
					.Set("counterWant", StackArray(o.counterWant))
					.Set("counteredBy", o.counteredBy)
					.Set("counteredByName", o.counteredByName ?? "")
					.Set("fromPostUser", o.fromPostUser).Set("fromPostId", (long)o.fromPostId)
					.Set("toPostUser", o.toPostUser).Set("toPostId", (long)o.toPostId));
			root.Set("offers", offers);

			var shipments = JNode.Array();
			// A shipment with no destination post writes an empty object. ReadPost turns that into
			// an unset TradePost with its width 8 and height 4 defaults, so a null destination
			// reads back as a non-null, unset post.
			foreach (var sh in store.shipments)
				shipments.Add(JNode.Object().Set("id", sh.id).Set("toClan", sh.toClan)
					.Set("fromClanTag", sh.fromClanTag).Set("items", StackArray(sh.items))
					.Set("departedAt", sh.departedAt).Set("arriveAt", sh.arriveAt)
					.Set("state", sh.state).Set("deliveredAt", sh.deliveredAt)
					.Set("waitReason", sh.waitReason ?? "").Set("waitNotified", sh.waitNotified)
					.Set("toPostUser", sh.toPostUser).Set("toPostId", (long)sh.toPostId)
					.Set("toPostLabel", sh.toPostLabel ?? "")
					.Set("destinationPost", sh.destinationPost != null ? PostNode(sh.destinationPost) : JNode.Object())
					.Set("routeKnown", sh.routeKnown)
					.Set("fromX", sh.fromX).Set("fromZ", sh.fromZ)
					.Set("toX", sh.toX).Set("toZ", sh.toZ)
					.Set("note", sh.note ?? ""));
			root.Set("shipments", shipments);

			var raids = JNode.Array();
			// Raid names and the capturing clan are written as "" when null; wardId is widened to
			// long like other ids.
			foreach (var rd in store.raids)
				raids.Add(JNode.Object().Set("id", rd.id).Set("attackerClan", rd.attackerClan)
					.Set("defenderClan", rd.defenderClan).Set("declaredAt", rd.declaredAt)
					.Set("startsAt", rd.startsAt).Set("endsAt", rd.endsAt).Set("state", rd.state)
					.Set("captureProgress", rd.captureProgress)
					.Set("capturingClan", rd.capturingClan ?? "")
					.Set("wardUser", rd.wardUser).Set("wardId", (long)rd.wardId)
					.Set("wardX", rd.wardX).Set("wardY", rd.wardY).Set("wardZ", rd.wardZ)
					.Set("announcedStart", rd.announcedStart).Set("announcedEnd", rd.announcedEnd)
					.Set("declaredBy", rd.declaredBy)
					.Set("declaredByName", rd.declaredByName ?? "")
					.Set("wardName", rd.wardName ?? "")
					.Set("onOutpost", rd.onOutpost)
					.Set("shieldUntil", rd.shieldUntil)
					.Set("peakCapture", rd.peakCapture)
					.Set("attackerHelpers", StringArray(rd.attackerHelpers))
					.Set("defenderHelpers", StringArray(rd.defenderHelpers))
					.Set("peakFighters", rd.peakFighters));
			root.Set("raids", raids);

			var claims = JNode.Array();
			// Claims store the ward's user and id pair, its position and a uid; the loader reads
			// them back one to one.
			foreach (var c in store.claims)
				claims.Add(JNode.Object().Set("wardUser", c.wardUser).Set("wardId", (long)c.wardId)
					.Set("clanId", c.clanId ?? "").Set("x", c.x).Set("y", c.y).Set("z", c.z)
					.Set("uid", c.uid).Set("name", c.name ?? ""));
			root.Set("claims", claims);

			var outposts = JNode.Array();
			// Outposts are keyed by their flag's user and id pair, with the piece count kept
			// alongside.
			foreach (var o in store.outposts)
				outposts.Add(JNode.Object().Set("flagUser", o.flagUser).Set("flagId", (long)o.flagId)
					.Set("uid", o.uid).Set("clanId", o.clanId ?? "").Set("x", o.x)
					.Set("y", o.y).Set("z", o.z).Set("name", o.name ?? "")
					.Set("raisedAt", o.raisedAt).Set("pieces", o.pieces));
			root.Set("outposts", outposts);

			var ravens = JNode.Array();
			// Raven missions keep their slot, origin ward and scan progress so a mission can
			// resume after a reload.
			foreach (var r in store.ravens)
				ravens.Add(JNode.Object().Set("id", r.id ?? "").Set("clanId", r.clanId ?? "")
					.Set("slot", r.slot)
					.Set("originWardUser", r.originWardUser).Set("originWardId", (long)r.originWardId)
					.Set("originX", r.originX).Set("originZ", r.originZ)
					.Set("destX", r.destX).Set("destZ", r.destZ)
					.Set("startedAt", r.startedAt).Set("endsAt", r.endsAt).Set("state", r.state)
					.Set("scannedTo", r.scannedTo).Set("found", StringArray(r.found))
					.Set("completedAt", r.completedAt)
					.Set("radius", r.radius).Set("cost", r.cost));
			root.Set("ravens", ravens);

			var raidLog = JNode.Array();
			// Raid log entries copy the tags and ward name at the time of the raid, so they stay
			// readable after a clan changes or disappears.
			foreach (var l in store.raidLog)
				raidLog.Add(JNode.Object().Set("id", l.id ?? "")
					.Set("attackerClan", l.attackerClan ?? "").Set("defenderClan", l.defenderClan ?? "")
					.Set("attackerTag", l.attackerTag ?? "").Set("defenderTag", l.defenderTag ?? "")
					.Set("startedAt", l.startedAt).Set("endedAt", l.endedAt).Set("result", l.result)
					.Set("wardName", l.wardName ?? "").Set("wardX", l.wardX).Set("wardZ", l.wardZ)
					.Set("startedByName", l.startedByName ?? "").Set("onOutpost", l.onOutpost));
			root.Set("raidLog", raidLog);

			var tradeLog = JNode.Array();
			// Trade log entries are per clan, with the other side kept only as a tag.
			foreach (var l in store.tradeLog)
				tradeLog.Add(JNode.Object().Set("clanId", l.clanId ?? "").Set("at", l.at)
					.Set("kind", l.kind ?? "").Set("otherTag", l.otherTag ?? "")
					.Set("text", l.text ?? ""));
			root.Set("tradeLog", tradeLog);

			var storeLog = JNode.Array();
			// Store purchases keep the balance after the purchase as written at the time; the
			// loader does not recompute it.
			foreach (var p in store.storeLog)
				storeLog.Add(JNode.Object().Set("clanId", p.clanId ?? "").Set("at", p.at)
					.Set("buyerId", p.buyerId).Set("buyerName", p.buyerName ?? "")
					.Set("item", p.item ?? "").Set("forId", p.forId).Set("forName", p.forName ?? "")
					.Set("price", p.price).Set("balanceAfter", p.balanceAfter));
			root.Set("storeLog", storeLog);

			var trinkets = JNode.Array();
			// Trinkets waiting for delivery, each tied to a clan and an owner.
			foreach (var t in store.trinketsWaiting)
				trinkets.Add(JNode.Object().Set("id", t.id ?? "").Set("clanId", t.clanId ?? "")
					.Set("ownerId", t.ownerId).Set("trinket", t.trinket ?? "")
					.Set("boughtAt", t.boughtAt).Set("boughtBy", t.boughtBy));
			root.Set("trinketsWaiting", trinkets);

			var kits = JNode.Array();
			// Kits waiting for delivery, each tied to a clan and an owner.
			foreach (var k in store.kitsWaiting)
				kits.Add(JNode.Object().Set("id", k.id ?? "").Set("clanId", k.clanId ?? "")
					.Set("ownerId", k.ownerId).Set("extension", k.extension ?? "")
					.Set("boughtAt", k.boughtAt));
			root.Set("kitsWaiting", kits);
			var ledgers = JNode.Array();
			foreach (var ledger in store.deedLedgers)
			{
				// Null ledgers, ledgers for player 0 and empty ledgers are left out of the file.
				// The loader also skips player 0 and any repeated player id, keeping the first.
				if (ledger == null || ledger.playerId == 0 || ledger.Empty) continue;
				var handOvers = JNode.Array();
				// Hand-over offers with a null or empty id are dropped here, matching the loader,
				// which also drops empty and repeated ids.
				foreach (var offer in ledger.handOvers)
					if (offer != null && !string.IsNullOrEmpty(offer.id))
						handOvers.Add(JNode.Object().Set("id", offer.id).Set("kind", offer.kind ?? "")
							.Set("prefab", offer.prefab ?? "").Set("amount", offer.amount).Set("at", offer.at));
				ledgers.Add(JNode.Object().Set("playerId", ledger.playerId)
					.Set("coinsWaiting", ledger.coinsWaiting)
					.Set("pathPaidAge", ledger.pathPaidAge)
					.Set("paidSteps", StringArray(ledger.paidSteps))
					.Set("handOvers", handOvers));
			}
			root.Set("deedLedgers", ledgers);

			var relics = JNode.Array();
			foreach (var r in store.relics)
				relics.Add(JNode.Object().Set("key", r.key ?? "").Set("instanceId", r.instanceId ?? "")
					.Set("sourceBoss", r.sourceBoss ?? "").Set("lifecycle", r.lifecycle)
					.Set("spawnBiome", r.spawnBiome ?? "")
					.Set("spawnX", r.spawnX).Set("spawnY", r.spawnY).Set("spawnZ", r.spawnZ)
					.Set("spawnedAt", r.spawnedAt).Set("protectionEnd", r.protectionEnd)
					.Set("place", r.place).Set("holderId", r.holderId)
					.Set("holderName", r.holderName ?? "")
					.Set("lastX", r.lastX).Set("lastY", r.lastY).Set("lastZ", r.lastZ)
					.Set("lastSeenAt", r.lastSeenAt).Set("missingSince", r.missingSince)
					.Set("claimAnnounced", r.claimAnnounced).Set("spotSettled", r.spotSettled)
					.Set("impactMarked", r.impactMarked));
			root.Set("relics", relics);

			var bossHistory = JNode.Array();
			// Boss history keeps the spawn names and spawned flags for both the military and the
			// economic side of each kill.
			foreach (var h in store.bossHistory)
				bossHistory.Add(JNode.Object().Set("id", h.id ?? "").Set("boss", h.boss ?? "")
					.Set("at", h.at).Set("day", h.day)
					.Set("present", h.present ?? "").Set("destination", h.destination ?? "")
					.Set("military", h.military ?? "").Set("militarySpawned", h.militarySpawned)
					.Set("economic", h.economic ?? "").Set("economicSpawned", h.economicSpawned)
					.Set("outcome", h.outcome ?? ""));
			root.Set("bossHistory", bossHistory);
			var bossRewards = JNode.Array();
			// Only the boss key and the time are kept for each reward.
			foreach (var reward in store.bossRewards)
				bossRewards.Add(JNode.Object().Set("boss", reward.boss ?? "").Set("at", reward.at));
			root.Set("bossRewards", bossRewards);

			var characters = JNode.Array();
			// The report's shape depends on the store version. From version 8 it is one string
			// joined with "\n"; before that it is an array. For example, ["a","b"] is written as
			// "a\nb" and ReadReport splits it back into ["a","b"]. Empty lines and lines holding a
			// newline do not survive the string form: ["a","","b"] reads back as ["a","b"].
			foreach (var ch in store.characters)
				characters.Add(JNode.Object().Set("playerId", ch.playerId).Set("name", ch.name ?? "")
					.Set("firstSeen", ch.firstSeen).Set("lastSeen", ch.lastSeen)
					.Set("reported", ch.reported)
					.Set("report", store.version >= 8
						? JNode.Str(string.Join("\n", (ch.report ?? new List<string>()).ToArray()))
						: StringArray(ch.report)));
			root.Set("characters", characters);
			// Migration flags are written as plain booleans so a reload does not repeat a finished
			// migration.
			root.Set("charactersMigrated", store.charactersMigrated);

			var moshpits = JNode.Array();
			// Moshpit positions and both cleared flags are written as they stand.
			foreach (var m in store.moshpits)
				moshpits.Add(JNode.Object().Set("id", m.id ?? "").Set("name", m.name ?? "")
					.Set("x", m.x).Set("y", m.y).Set("z", m.z).Set("cleared", m.cleared)
					.Set("roomCleared", m.roomCleared));
			root.Set("moshpits", moshpits);
			root.Set("moshpitsPlaced", store.moshpitsPlaced);
			// moderCredit is a scalar list of longs and is named in ScalarArrays, so it must stay
			// an array of numbers.
			root.Set("moderCredit", LongArray(store.moderCredit));
			root.Set("moderCreditMigrated", store.moderCreditMigrated);

			var battles = JNode.Array();
			// One-on-one battles are written at the root under "battles". There
			// ValidStoreCollections treats the value as an array of objects.
			foreach (var b in store.battles)
				battles.Add(JNode.Object().Set("id", b.id ?? "").Set("moshpitId", b.moshpitId ?? "")
					.Set("challengerId", b.challengerId).Set("challengerName", b.challengerName ?? "")
					.Set("challengedId", b.challengedId).Set("challengedName", b.challengedName ?? "")
					.Set("state", b.state).Set("createdAt", b.createdAt).Set("acceptedAt", b.acceptedAt)
					.Set("commenceBy", b.commenceBy).Set("challengerReady", b.challengerReady)
					.Set("challengedReady", b.challengedReady).Set("startedAt", b.startedAt));
			root.Set("battles", battles);

			var battleLog = JNode.Array();
			// Battle log entries keep names as written at the time, next to the ids.
			foreach (var l in store.battleLog)
				battleLog.Add(JNode.Object().Set("id", l.id ?? "").Set("at", l.at)
					.Set("moshpitName", l.moshpitName ?? "")
					.Set("challengerId", l.challengerId).Set("challengerName", l.challengerName ?? "")
					.Set("challengedId", l.challengedId).Set("challengedName", l.challengedName ?? "")
					.Set("outcome", l.outcome).Set("winnerId", l.winnerId).Set("byId", l.byId));
			root.Set("battleLog", battleLog);

			var moshpitRecords = JNode.Array();
			foreach (var r in store.moshpitRecords)
			{
				// Each recent qualifying win is written as an object pairing the opponent with a
				// time.
				var recent = JNode.Array();
				foreach (var w in r.recent)
					recent.Add(JNode.Object().Set("opponentId", w.opponentId).Set("at", w.at));
				// In a moshpit record, "battles" is an integer count, not an array.
				// ValidStoreCollections exempts that key only when its parent key is
				// moshpitRecords.
				moshpitRecords.Add(JNode.Object()
					.Set("playerId", r.playerId).Set("name", r.name ?? "")
					.Set("careerWins", r.careerWins).Set("qualifyingWins", r.qualifyingWins)
					.Set("losses", r.losses).Set("battles", r.battles)
					.Set("streak", r.streak).Set("bestStreak", r.bestStreak)
					.Set("beaten", LongArray(r.beaten)).Set("milestones", StringArray(r.milestones))
					.Set("recent", recent));
			}
			root.Set("moshpitRecords", moshpitRecords);

			var clanBattles = JNode.Array();
			foreach (var b in store.clanBattles)
			{
				var fighters = JNode.Array();
				// Fighters keep their home position, so a fighter can be sent back after the
				// battle.
				foreach (var f in b.fighters)
					fighters.Add(JNode.Object().Set("playerId", f.playerId).Set("name", f.name ?? "")
						.Set("clanId", f.clanId ?? "")
						.Set("homeX", f.homeX).Set("homeY", f.homeY).Set("homeZ", f.homeZ)
						.Set("onField", f.onField).Set("kills", f.kills));
				// Both clans' wagers, picked rosters and spawn points are written, so a battle in
				// progress can resume after a reload.
				clanBattles.Add(JNode.Object()
					.Set("id", b.id ?? "").Set("challengerClan", b.challengerClan ?? "")
					.Set("challengerTag", b.challengerTag ?? "").Set("challengedClan", b.challengedClan ?? "")
					.Set("challengedTag", b.challengedTag ?? "").Set("challengerBy", b.challengerBy)
					.Set("rosterSize", b.rosterSize).Set("state", b.state).Set("createdAt", b.createdAt)
					.Set("counteredAt", b.counteredAt).Set("answerBy", b.answerBy)
					.Set("acceptedAt", b.acceptedAt).Set("commenceBy", b.commenceBy)
					.Set("challengerReady", b.challengerReady).Set("challengedReady", b.challengedReady)
					.Set("startedAt", b.startedAt).Set("endsAt", b.endsAt)
					.Set("arrivalDeadline", b.arrivalDeadline).Set("ageKey", b.ageKey ?? "")
					.Set("fieldX", b.fieldX).Set("fieldY", b.fieldY).Set("fieldZ", b.fieldZ)
					.Set("fieldRadius", b.fieldRadius).Set("spawnRadius", b.spawnRadius)
					.Set("challengerSpawnX", b.challengerSpawnX).Set("challengerSpawnY", b.challengerSpawnY).Set("challengerSpawnZ", b.challengerSpawnZ)
					.Set("challengedSpawnX", b.challengedSpawnX).Set("challengedSpawnY", b.challengedSpawnY).Set("challengedSpawnZ", b.challengedSpawnZ)
					.Set("challengerWager", StackArray(b.challengerWager))
					.Set("challengedWager", StackArray(b.challengedWager))
					.Set("challengerPicked", LongArray(b.challengerPicked))
					.Set("challengedPicked", LongArray(b.challengedPicked))
					.Set("fighters", fighters));
			}
			root.Set("clanBattles", clanBattles);

			var clanBattleLog = JNode.Array();
			foreach (var l in store.clanBattleLog)
				clanBattleLog.Add(JNode.Object().Set("id", l.id ?? "").Set("at", l.at)
					.Set("challengerTag", l.challengerTag ?? "").Set("challengedTag", l.challengedTag ?? "")
					.Set("winnerTag", l.winnerTag ?? "")
					.Set("challengerKills", l.challengerKills).Set("challengedKills", l.challengedKills)
					.Set("outcome", l.outcome).Set("ageKey", l.ageKey ?? ""));
			root.Set("clanBattleLog", clanBattleLog);

			var clanBattleReturns = JNode.Array();
			// Pending returns keep both the home point and the field circle for each player.
			foreach (var r in store.clanBattleReturns)
				clanBattleReturns.Add(JNode.Object().Set("playerId", r.playerId).Set("clanId", r.clanId ?? "")
					.Set("at", r.at).Set("hasHome", r.hasHome)
					.Set("homeX", r.homeX).Set("homeY", r.homeY).Set("homeZ", r.homeZ)
					.Set("fieldX", r.fieldX).Set("fieldZ", r.fieldZ).Set("fieldRadius", r.fieldRadius));
			root.Set("clanBattleReturns", clanBattleReturns);

			var clanBattleWinnings = JNode.Array();
			foreach (var w in store.clanBattleWinnings)
				clanBattleWinnings.Add(JNode.Object().Set("clanId", w.clanId ?? "").Set("at", w.at)
					.Set("nextTry", w.nextTry).Set("chestPrint", w.chestPrint ?? "")
					.Set("goods", StackArray(w.goods)));
			root.Set("clanBattleWinnings", clanBattleWinnings);
			root.Set("clanAgesMigrated", store.clanAgesMigrated);
			root.Set("deedsSeasonDealt", store.deedsSeasonDealt);

			// Season fields are flat keys on the root rather than a nested object.
			root.Set("seasonNumber", store.seasonNumber).Set("seasonStartsAt", store.seasonStartsAt)
				.Set("seasonEndsAt", store.seasonEndsAt).Set("seasonRunning", store.seasonRunning)
				.Set("championClan", store.championClan ?? "").Set("championStreak", store.championStreak)
				.Set("renownOffSince", store.renownOffSince);
			root.Set("clockHighWater", store.clockHighWater);
			// Renown per clan is written through RenownArray, shared with nothing else in the
			// save.
			root.Set("clanRenown", RenownArray(store.clanRenown));
			var renownPairs = JNode.Array();
			foreach (var p in store.renownPairs)
				renownPairs.Add(JNode.Object().Set("a", p.a ?? "").Set("b", p.b ?? "").Set("kind", p.kind).Set("at", p.at));
			root.Set("renownPairs", renownPairs);
			var archive = JNode.Array();
			foreach (var r in store.seasonArchive)
				archive.Add(JNode.Object().Set("season", r.season).Set("startedAt", r.startedAt)
					.Set("endedAt", r.endedAt).Set("championStreak", r.championStreak)
					.Set("placings", PlacingArray(r.placings)).Set("standings", StandingArray(r.standings)));
			root.Set("seasonArchive", archive);
			var rewards = JNode.Array();
			foreach (var r in store.seasonRewards)
				rewards.Add(JNode.Object().Set("clanId", r.clanId ?? "").Set("percent", r.percent)
					.Set("lastSeason", r.lastSeason).Set("lastPlace", r.lastPlace).Set("streak", r.streak));
			root.Set("seasonRewards", rewards);
			// The raid recap is written only when one exists. On load a missing or non-object
			// value leaves recapRaid null.
			if (store.recapRaid != null)
				root.Set("recapRaid", JNode.Object().Set("attackerTag", store.recapRaid.attackerTag ?? "")
					.Set("defenderTag", store.recapRaid.defenderTag ?? "")
					.Set("result", store.recapRaid.result).Set("onOutpost", store.recapRaid.onOutpost)
					.Set("fighters", store.recapRaid.fighters).Set("at", store.recapRaid.at));
			var recapDuels = JNode.Array();
			// Duel recaps keep the player, the win counts and the last win time.
			foreach (var d in store.recapDuels)
				recapDuels.Add(JNode.Object().Set("playerId", d.playerId).Set("name", d.name ?? "")
					.Set("wins", d.wins).Set("qualifying", d.qualifying).Set("lastAt", d.lastAt));
			root.Set("recapDuels", recapDuels);
			return root.ToJson();
		}

		private static JNode RenownArray(List<ClanRenown> list)
		{
			// A null list is written as an empty array, like the other list writers.
			JNode arr = JNode.Array();
			// militarySeconds and economicSeconds are floats here, unlike the integer counters
			// beside them.
			if (list != null)
				foreach (var r in list)
					arr.Add(JNode.Object().Set("clanId", r.clanId ?? "").Set("renown", r.renown)
						.Set("raidsWon", r.raidsWon).Set("raidsHeld", r.raidsHeld)
						.Set("battlesWon", r.battlesWon).Set("relicHours", r.relicHours)
						.Set("militarySeconds", r.militarySeconds).Set("economicSeconds", r.economicSeconds)
						.Set("lastGainAt", r.lastGainAt));
			return arr;
		}

		private static List<ClanRenown> ReadRenown(JNode arr)
		{
			// A missing array gives an empty list rather than null.
			var list = new List<ClanRenown>();
			if (arr == null) return list;
			// Each missing counter reads as 0 and a missing clanId as "".
			foreach (var n in arr.Items)
				list.Add(new ClanRenown { clanId = n.Str("clanId", ""), renown = n.Int("renown", 0),
					raidsWon = n.Int("raidsWon", 0), raidsHeld = n.Int("raidsHeld", 0),
					battlesWon = n.Int("battlesWon", 0), relicHours = n.Int("relicHours", 0),
					militarySeconds = n.Float("militarySeconds", 0), economicSeconds = n.Float("economicSeconds", 0),
					lastGainAt = n.Long("lastGainAt", 0) });
			return list;
		}

		private static JNode PlacingArray(List<SeasonPlacing> list)
		{
			// A null list is written as an empty array.
			JNode arr = JNode.Array();
			if (list != null)
				foreach (var p in list)
					arr.Add(JNode.Object().Set("place", p.place).Set("clanId", p.clanId ?? "")
						.Set("tag", p.tag ?? "").Set("name", p.name ?? "").Set("renown", p.renown));
			return arr;
		}

		private static List<SeasonPlacing> ReadPlacings(JNode arr)
		{
			// A missing array gives an empty list.
			var list = new List<SeasonPlacing>();
			if (arr == null) return list;
			foreach (var n in arr.Items)
				list.Add(new SeasonPlacing { place = n.Int("place", 0), clanId = n.Str("clanId", ""),
					tag = n.Str("tag", ""), name = n.Str("name", ""), renown = n.Int("renown", 0) });
			return list;
		}

		private static JNode StandingArray(List<SeasonStanding> list)
		{
			// A null list is written as an empty array. SeasonArray reuses this writer for the
			// state view's archive.
			JNode arr = JNode.Array();
			if (list != null)
				foreach (var s in list)
					arr.Add(JNode.Object().Set("rank", s.rank).Set("clanId", s.clanId ?? "")
						.Set("tag", s.tag ?? "").Set("name", s.name ?? "").Set("renown", s.renown)
						.Set("raidsWon", s.raidsWon).Set("raidsHeld", s.raidsHeld)
						.Set("relicHours", s.relicHours).Set("battlesWon", s.battlesWon)
						.Set("placed", s.placed));
			return arr;
		}

		private static List<SeasonStanding> ReadStandings(JNode arr)
		{
			// A missing array gives an empty list; the same reader serves the store and the state
			// view.
			var list = new List<SeasonStanding>();
			if (arr == null) return list;
			foreach (var n in arr.Items)
				list.Add(new SeasonStanding { rank = n.Int("rank", 0), clanId = n.Str("clanId", ""),
					tag = n.Str("tag", ""), name = n.Str("name", ""), renown = n.Int("renown", 0),
					raidsWon = n.Int("raidsWon", 0), raidsHeld = n.Int("raidsHeld", 0),
					relicHours = n.Int("relicHours", 0), battlesWon = n.Int("battlesWon", 0),
					placed = n.Bool("placed", false) });
			return list;
		}


		// A store file is this format or nothing: a malformed document, a clans array of the
		// wrong shape, or a string where a number belongs is refused rather than defaulted
		// record by record.
		private static bool ValidStoreShape(JNode root)
		{
			// The root must be an object holding a clans array; no other top-level key is required
			// before the version checks.
			if (root == null || !root.IsObject || root.Get("clans") == null
				|| !root.Get("clans").IsArray)
				return false;
			// A missing version reads as the first format; a version outside the supported
			// range is refused.
			int version = root.Int("version",
				root.Get("version") == null ? 1 : -1);
			// LoadStore has already flagged versions above 11 as unsupported, but this bound is
			// repeated so the shape check holds when called on its own.
			if (version < 1
				|| version > 11)
				return false;
			// From version 6 the documents carry the wager ledger as a whole object.
			if (version >= 6)
			{
				// The pattern match both checks that the key exists and that its value is an
				// object.
				if (!(root.Get("wagers") is JNode w && w.IsObject)) return false;
			}
			// Version 5 sealed the inventory ledger: its keys are required, and the ledger's
			// world must be a non-zero integer.
			if (version >= 5 && (!StrictInventoryLedger(root)
				|| !(root.Get("ledgerGeneration") is JNode gn && gn.IsString)
				|| !StrictInteger(root, "ledgerWorld", long.MinValue, long.MaxValue)
				|| root.Long("ledgerWorld", 0) == 0))
				return false;
			// The collection element rules run last, after the header and ledger checks.
			return ValidStoreCollections(root);
		}

		// The strict form of the inventory ledger: every typed field parses strictly, so a
		// value the tolerant reader would default is refused here instead.
		private static bool StrictInventoryLedger(JNode root)
		{
			// Both ledger arrays must be present as arrays, even when they are empty.
			if (!(root.Get("inventoryTransactions") is JNode ts) || !ts.IsArray
				|| !(root.Get("inventoryReturns") is JNode rs) || !rs.IsArray)
				return false;
			foreach (var node in ts.Items)
			{
				// A non-object element makes the whole file fail rather than being skipped.
				if (node == null || !node.IsObject) return false;
				// A missing key or a non-string value under any of these keys refuses the file.
				foreach (var key in new[] { "id", "operation", "purpose", "clanId",
					"parentId", "containerIdentity", "postimage" })
					if (!(node.Get(key) is JNode v && v.IsString)) return false;
				var pre = node.Get("preimage");
				// preimage must be present. It may be a string or the literal JSON null; a number
				// or an object is refused.
				if (pre == null || !pre.IsString && pre.ToJson() != "null") return false;
				if (!(node.Get("payload") is JNode p && p.IsArray)) return false;
				if (!(node.Get("remainder") is JNode rm && rm.IsArray)) return false;
				// The state must lie in 0–3. createdAt must be at least 1, so 0 is refused. Each
				// stack in the payload and the remainder must also pass StrictStacks.
				if (!StrictInteger(node, "state", 0, 3)
					|| !StrictInteger(node, "containerPrefab", int.MinValue, int.MaxValue)
					|| !StrictInteger(node, "createdAt", 1, long.MaxValue)
					|| !StrictStacks(p) || !StrictStacks(rm)) return false;
			}
			foreach (var node in rs.Items)
			{
				// Strict: the tolerant reader defaults these (row to -1, goods to []), which
				// would install a forged record as a legal return slot.
				if (node == null || !node.IsObject
					|| !(node.Get("goods") is JNode g && g.IsArray)
					|| !StrictInteger(node, "row", -1, 255)
					|| !StrictInteger(node, "containerPrefab", int.MinValue, int.MaxValue)
					|| !StrictStacks(g)) return false;
				// A return's id, clanId and containerIdentity must each be a string.
				foreach (var key in new[] { "id", "clanId", "containerIdentity" })
					if (!(node.Get(key) is JNode v && v.IsString)) return false;
			}
			return true;
		}

		private static bool StrictInteger(JNode node, string key, long minimum, long maximum)
		{
			// ToJson preserves the raw JSON token, so a quoted "12" does not parse and is refused.
			if (node.Get(key) == null) return false;
			// The raw token is parsed with only a leading sign allowed. 12, -1 and +5 parse; 1.0,
			// 1e3, "12" in quotes, and any value beyond the range of long do not.
			if (!long.TryParse(node.Get(key).ToJson(), NumberStyles.AllowLeadingSign,
				CultureInfo.InvariantCulture, out long n)) return false;
			// The range check is inclusive at both ends; for example, with the range 0 to 3, a
			// state of 3 passes and 4 fails.
			return n >= minimum && n <= maximum;
		}

		private static bool StrictStacks(JNode array)
		{
			// Every stack needs a string prefab and a positive amount.
			foreach (var node in array.Items)
			{
				// An amount of 0 or a negative amount refuses the whole file, not just the stack.
				if (node == null || !node.IsObject
					|| !(node.Get("prefab") is JNode prefab && prefab.IsString)
					|| !StrictInteger(node, "amount", 1,
						int.MaxValue)) return false;
				// itemData must be present, as a string or null.
				var data = node.Get("itemData");
				// itemData has the same rule as preimage: it must be present, and it may be a
				// string or the JSON null literal.
				if (data == null || !data.IsString && data.ToJson() != "null") return false;
			}
			return true;
		}

		// Every other nested collection meets the same element rule: an array of objects,
		// or an array of scalars, depending on the key.
		private static bool ValidStoreCollections(JNode node, string parent = "")
		{
			// The keys are pipe-delimited and looked up as "|key|", so a key matches only whole.
			// For example, "raids" does not match inside "|raidLog|". The rule applies to these
			// key names at every depth, because each object element is checked again by recursion,
			// but for a moshpit record's battles, which is its count of duels.
			const string NodeArrays = "|clans|routes|offers|shipments|raids|claims|outposts|"
				+ "ravens|raidLog|tradeLog|relics|bossHistory|bossRewards|characters|moshpits|"
				+ "battles|battleLog|moshpitRecords|clanBattles|clanBattleLog|clanBattleReturns|"
				+ "clanBattleWinnings|members|knownWards|tradePosts|give|want|counterWant|items|recent|"
				+ "challengerWager|challengedWager|fighters|goods|inventoryTransactions|inventoryReturns|"
				+ "payload|remainder|clanRenown|renownPairs|seasonArchive|seasonRewards|placings|"
				+ "standings|recapDuels|storeLog|trinketsWaiting|deeds|kitsWaiting|deedLedgers|handOvers|";
			// Keys in this list hold arrays of plain values, such as ids, tags and names, instead
			// of objects.
			const string ScalarArrays = "|combatants|moderCredit|cleanupMemberIds|bossesKilled|"
				+ "invites|allies|allyProposals|found|report|beaten|milestones|challengerPicked|"
				+ "challengedPicked|attackerHelpers|defenderHelpers|rematch|bossesFought|seen|paidSteps|";
			// Only the node's own keys are checked here; deeper levels are reached through
			// recursion on object elements. Keys in neither list, including wagers and
			// destinationPost, are not examined.
			foreach (var kv in node.Properties)
			{
				bool nodes = NodeArrays.Contains("|" + kv.Key + "|");
				if (!nodes && !ScalarArrays.Contains("|" + kv.Key + "|")) continue;
				// Only report may be a string instead of an array, to match the two encodings Save
				// has written, and a moshpit record's battles is its count. Any other listed key
				// with a non-array value refuses the file.
				if (kv.Key == "report" && kv.Value != null && kv.Value.IsString) continue;
				// At the root, parent is "", so a top-level "battles" that is not an array still
				// refuses the file. For example, a moshpit record with battles equal to 5 passes,
				// while a root with battles equal to 5 fails.
				if (kv.Key == "battles" && parent == "moshpitRecords") continue;
				// A null, number, string or object value under a listed key refuses the file.
				if (kv.Value == null || !kv.Value.IsArray) return false;
				foreach (var item in kv.Value.Items)
				{
					if (nodes)
					{
						// The recursion passes the array's key as the parent, which is how the
						// moshpit-record exemption knows its context.
						if (item == null || !item.IsObject || !ValidStoreCollections(item, kv.Key)) return false;
					}
					// The scalar form of the same rule: nulls, objects and arrays are refused.
					else if (item == null || item.IsObject || item.IsArray || item.AsString(null) == null)
					{
						return false;
					}
				}
			}
			return true;
		}

		public static ClanStore LoadStore(string json)
		{
			// The discard form drops the unsupported-version flag; a caller that needs to tell a
			// newer file from a corrupt one must use the two-argument overload.
			return LoadStore(json, out var _);
		}

		// A format newer than this reader sets unsupportedVersion and returns null; a corrupt
		// file returns a plain null.
		public static ClanStore LoadStore(string json, out bool unsupportedVersion)
		{
			JNode root = JNode.Parse(json);
			// The flag is set before the shape check, so a newer file is reported as unsupported
			// even when its shape would also fail. Reading version with Long rather than Int lets
			// a very large version still count as newer.
			unsupportedVersion = root != null && root.IsObject
				&& root.Long("version", 0) > 11;
			if (unsupportedVersion)
				return null;
			if (!ValidStoreShape(root))
				return null;
			// nextId falls back to 1 and version to 1; the ledger fields fall back to "" and 0,
			// which ValidStoreShape has already refused for version 5 and later.
			var store = new ClanStore
			{
				version = root.Int("version", 1),
				ledgerGeneration = root.Str("ledgerGeneration", ""),
				ledgerWorld = root.Long("ledgerWorld", 0),
				nextId = root.Int("nextId", 1)
			};
			// Only FormatException is turned into a null result; any other exception from the
			// wager reader propagates to the caller.
			try { store.wagers = WagerLedger.Read(root.Get("wagers")); }
			catch (System.FormatException) { return null; }
			// From version 6 the wager ledger must be migrated; below it, it must not be.
			if ((store.version >= 6) != store.wagers.migrated) return null;
			// For version 5 and later these fields have already passed the strict check. Below 5
			// the fallbacks apply instead: an absent state becomes -1, outside the 0–3 range, and
			// Valid below decides whether the record is kept.
			foreach (var n in root.GetArray("inventoryTransactions").Items)
				store.inventoryTransactions.Add(new InventoryTransaction
				{
					id = n.Str("id", ""),
					operation = n.Str("operation", ""),
					purpose = n.Str("purpose", ""),
					clanId = n.Str("clanId", ""),
					parentId = n.Str("parentId", ""),
					containerIdentity = n.Str("containerIdentity", ""),
					containerPrefab = n.Int("containerPrefab", 0),
					createdAt = n.Long("createdAt", 0),
					preimage = n.Str("preimage", null),
					postimage = n.Str("postimage", ""),
					state = (InventoryTransactionState)n.Int("state", -1),
					payload = ReadStacks(n.GetArray("payload")),
					remainder = ReadStacks(n.GetArray("remainder")),
				});
			// An absent row falls back to -1 and absent goods to an empty list; the strict check
			// has already required both for version 5 and later.
			foreach (var n in root.GetArray("inventoryReturns").Items)
				store.inventoryReturns.Add(new InventoryReturn
				{
					id = n.Str("id", ""),
					clanId = n.Str("clanId", ""),
					containerIdentity = n.Str("containerIdentity", ""),
					containerPrefab = n.Int("containerPrefab", 0),
					row = n.Int("row", -1),
					goods = ReadStacks(n.GetArray("goods")),
				});
			// Every loaded record must be valid, and no transaction id, transaction operation
			// or return id may repeat.
			{
				// One bad or repeated ledger record fails the whole load instead of being dropped.
				// For example, two transactions that share the operation "x" make the second Add
				// return false, and LoadStore returns null.
				var txIds = new HashSet<string>();
				var txContainers = new HashSet<string>();
				foreach (var t in store.inventoryTransactions)
				{
					if (!t.Valid() || !txIds.Add(t.id) || !txContainers.Add(t.operation)) return null;
				}
				var returnSlots = new HashSet<string>();
				foreach (var g in store.inventoryReturns)
				{
					// Return slots are checked for validity and for unique ids only; two slots may
					// name the same container.
					if (!g.Valid() || !returnSlots.Add(g.id)) return null;
				}
			}

			foreach (var n in root.GetArray("clans").Items)
			{
				// Counters and balances are clamped at 0 through Math.Max, so a stored hacksilver
				// of -5 loads as 0. deedsAge and pathPaidAge fall back to -1, and age passes
				// through ClanAges.Clamp. warbound falls back to whether lastDeclaredAt is above
				// 0.
				var c = new Clan
				{
					id = n.Str("id", ""),
					tag = n.Str("tag", ""),
					name = n.Str("name", ""),
					founderId = n.Long("founderId", 0),
					createdAt = n.Long("createdAt", 0),
					lastRaidedAt = n.Long("lastRaidedAt", 0),
					lastDeclaredAt = n.Long("lastDeclaredAt", 0),
					protectedUntil = n.Long("protectedUntil", 0),
					lastMemberActiveAt = n.Long("lastMemberActiveAt", 0),
					activityCoveredThrough = n.Long("activityCoveredThrough", 0),
					leaderSince = n.Long("leaderSince", 0),
					leaderInactiveDeadline = n.Long("leaderInactiveDeadline", 0),
					abandonmentDeadline = n.Long("abandonmentDeadline", 0),
					inactivityCleanupStartedAt = n.Long("inactivityCleanupStartedAt", 0),
					cleanupMemberIds = ReadLongs(n.GetArray("cleanupMemberIds")),
					// Absent only in stores from before the key existed: exactly the clans
					// that had DECLARED (the declaration was the commitment — there was no
					// other), so their allegiance is migrated as given rather than revoked.
					warbound = n.Bool("warbound", n.Long("lastDeclaredAt", 0) > 0),
					wardLimit = n.Int("wardLimit", 0),
					colourId = n.Int("colourId", 0),
					emblemId = n.Int("emblemId", 0),
					hacksilver = System.Math.Max(0, n.Long("hacksilver", 0)),
					storeRavens = System.Math.Max(0, n.Int("storeRavens", 0)),
					storeTradePosts = System.Math.Max(0, n.Int("storeTradePosts", 0)),
					storeCamps = System.Math.Max(0, n.Int("storeCamps", 0)),
					storeWardStore = System.Math.Max(0, n.Int("storeWardStore", 0)),
					storeMembers = System.Math.Max(0, n.Int("storeMembers", 0)),
					storeBanners = n.Bool("storeBanners", false),
					bossesKilled = ReadStrings(n.GetArray("bossesKilled")),
					age = ClanAges.Clamp(n.Int("age", 0)),
					gold = System.Math.Max(0, n.Long("gold", 0)),
					deeds = ReadDeeds(n.GetArray("deeds")),
					deedsAge = n.Int("deedsAge", -1),
					pathPaidAge = n.Int("pathPaidAge", -1),
					rematch = ReadStrings(n.GetArray("rematch")),
					invites = ReadLongs(n.GetArray("invites")),
					allies = ReadStrings(n.GetArray("allies")),
					allyProposals = ReadStrings(n.GetArray("allyProposals")),
					knownWards = ReadKnown(n.GetArray("knownWards")),
				};
				// Each member's coinsWaiting is clamped at 0. Its combatant flag is provisional
				// until the roster reconciliation below.
				foreach (var m in n.GetArray("members").Items)
					c.members.Add(new ClanMember
					{
						playerId = m.Long("playerId", 0),
						name = m.Str("name", ""),
						rank = m.Int("rank", 0),
						combatant = m.Bool("combatant", false),
						joinedAt = m.Long("joinedAt", 0),
						lastActiveAt = m.Long("lastActiveAt", 0),
						activityCoveredThrough = m.Long("activityCoveredThrough", 0),
						deeds = ReadDeeds(m.GetArray("deeds")),
						deedsAge = m.Int("deedsAge", -1),
						pathPaidAge = m.Int("pathPaidAge", -1),
						coinsWaiting = System.Math.Max(0, m.Int("coinsWaiting", 0)),
						bossesFought = ReadStrings(m.GetArray("bossesFought")),
					});
				// Plural posts, with the singular legacy object migrated in.
				c.tradePosts = ReadPosts(n.GetArray("tradePosts"));
				var legacy = n.Get("tradePost");
				// The legacy single post is used only when the plural list came out empty and the
				// legacy object is marked set, so a store with both keys keeps the plural list.
				if (c.tradePosts.Count == 0 && legacy != null && legacy.Bool("set", false))
					c.tradePosts.Add(ReadPost(legacy));
				store.clans.Add(c);
			}

			// The combatant roster, reconciled against the roster flags: a record flagged
			// combatant but missing from the list re-enters the list, and every flag then
			// follows the list.
			store.combatants = ReadLongs(root.GetArray("combatants"));
			// This must run after every clan is loaded. For example, with the list [7], member 9
			// flagged combatant and member 7 unflagged: 9 is appended, giving [7,9], and both
			// flags become true. An unflagged member missing from the list stays false.
			foreach (var c in store.clans)
				foreach (var m in c.members)
				{
					if (m.combatant && !store.combatants.Contains(m.playerId)) store.combatants.Add(m.playerId);
					m.combatant = store.combatants.Contains(m.playerId);
				}

			foreach (var n in root.GetArray("routes").Items)
				store.routes.Add(new TradeRoute
				{
					id = n.Str("id", ""),
					clanA = n.Str("clanA", ""),
					clanB = n.Str("clanB", ""),
					createdAt = n.Long("createdAt", 0),
					distance = n.Float("distance", 0)
				});
			// Offer post ids are read as long and cast to uint, undoing the widening done by Save.
			foreach (var n in root.GetArray("offers").Items)
				store.offers.Add(new TradeOffer
				{
					id = n.Str("id", ""),
					fromClan = n.Str("fromClan", ""),
					toClan = n.Str("toClan", ""),
					proposerId = n.Long("proposerId", 0),
					proposerName = n.Str("proposerName", ""),
					accepterId = n.Long("accepterId", 0),
					give = ReadStacks(n.GetArray("give")),
					want = ReadStacks(n.GetArray("want")),
					state = n.Int("state", 0),
					createdAt = n.Long("createdAt", 0),
					escrowLockUntil = n.Long("escrowLockUntil", 0),
					counterWant = ReadStacks(n.GetArray("counterWant")),
					counteredBy = n.Long("counteredBy", 0),
					counteredByName = n.Str("counteredByName", ""),
					fromPostUser = n.Long("fromPostUser", 0),
					fromPostId = (uint)n.Long("fromPostId", 0),
					toPostUser = n.Long("toPostUser", 0),
					toPostId = (uint)n.Long("toPostId", 0)
				});
			// For an older shipment without a state key, an arrived flag of true maps to state 1
			// and anything else to 0. destinationPost goes through ReadPost, which gives an unset
			// post when the key is missing.
			foreach (var n in root.GetArray("shipments").Items)
				store.shipments.Add(new Shipment
				{
					id = n.Str("id", ""),
					toClan = n.Str("toClan", ""),
					fromClanTag = n.Str("fromClanTag", ""),
					items = ReadStacks(n.GetArray("items")),
					departedAt = n.Long("departedAt", 0),
					arriveAt = n.Long("arriveAt", 0),
					// An older store carries an arrived flag instead of the settlement state.
					state = n.Get("state") != null ? n.Int("state", 0)
						: (n.Bool("arrived", false) ? 1 : 0),
					deliveredAt = n.Long("deliveredAt", 0),
					waitReason = n.Str("waitReason", ""),
					waitNotified = n.Bool("waitNotified", false),
					toPostUser = n.Long("toPostUser", 0),
					toPostId = (uint)n.Long("toPostId", 0),
					toPostLabel = n.Str("toPostLabel", ""),
					destinationPost = ReadPost(n.Get("destinationPost")),
					routeKnown = n.Bool("routeKnown", false),
					fromX = n.Float("fromX", 0),
					fromZ = n.Float("fromZ", 0),
					toX = n.Float("toX", 0),
					toZ = n.Float("toZ", 0),
					note = n.Str("note", "")
				});
			// Raid fields read with fallbacks; a missing capturingClan becomes "", the same value
			// Save writes for null.
			foreach (var n in root.GetArray("raids").Items)
				store.raids.Add(new Raid
				{
					id = n.Str("id", ""),
					attackerClan = n.Str("attackerClan", ""),
					defenderClan = n.Str("defenderClan", ""),
					declaredAt = n.Long("declaredAt", 0),
					startsAt = n.Long("startsAt", 0),
					endsAt = n.Long("endsAt", 0),
					state = n.Int("state", 0),
					captureProgress = n.Float("captureProgress", 0),
					capturingClan = n.Str("capturingClan", ""),
					wardUser = n.Long("wardUser", 0),
					wardId = (uint)n.Long("wardId", 0),
					wardX = n.Float("wardX", 0),
					wardY = n.Float("wardY", 0),
					wardZ = n.Float("wardZ", 0),
					announcedStart = n.Bool("announcedStart", false),
					announcedEnd = n.Bool("announcedEnd", false),
					declaredBy = n.Long("declaredBy", 0),
					declaredByName = n.Str("declaredByName", ""),
					wardName = n.Str("wardName", ""),
					onOutpost = n.Bool("onOutpost", false),
					shieldUntil = n.Long("shieldUntil", 0),
					peakCapture = n.Float("peakCapture", 0),
					attackerHelpers = ReadStrings(n.GetArray("attackerHelpers")),
					defenderHelpers = ReadStrings(n.GetArray("defenderHelpers")),
					peakFighters = n.Int("peakFighters", 0)
				});
			// Claims, outposts and ravens below follow the same pattern: ids are read as long and
			// narrowed to uint, and positions are read as floats.
			foreach (var n in root.GetArray("claims").Items)
				store.claims.Add(new WardClaim
				{
					wardUser = n.Long("wardUser", 0),
					wardId = (uint)n.Long("wardId", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					y = n.Float("y", 0),
					z = n.Float("z", 0),
					uid = n.Long("uid", 0),
					name = n.Str("name", "")
				});
			foreach (var n in root.GetArray("outposts").Items)
				store.outposts.Add(new Outpost
				{
					flagUser = n.Long("flagUser", 0),
					flagId = (uint)n.Long("flagId", 0),
					uid = n.Long("uid", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					y = n.Float("y", 0),
					z = n.Float("z", 0),
					name = n.Str("name", ""),
					raisedAt = n.Long("raisedAt", 0),
					pieces = n.Int("pieces", 0)
				});
			foreach (var n in root.GetArray("ravens").Items)
				store.ravens.Add(new RavenMission
				{
					id = n.Str("id", ""),
					clanId = n.Str("clanId", ""),
					slot = n.Int("slot", 0),
					originWardUser = n.Long("originWardUser", 0),
					originWardId = (uint)n.Long("originWardId", 0),
					originX = n.Float("originX", 0),
					originZ = n.Float("originZ", 0),
					destX = n.Float("destX", 0),
					destZ = n.Float("destZ", 0),
					startedAt = n.Long("startedAt", 0),
					endsAt = n.Long("endsAt", 0),
					state = n.Int("state", 0),
					scannedTo = n.Float("scannedTo", 0),
					found = ReadStrings(n.GetArray("found")),
					completedAt = n.Long("completedAt", 0),
					radius = n.Float("radius", 0),
					cost = n.Int("cost", 0)
				});
			foreach (var n in root.GetArray("raidLog").Items)
				store.raidLog.Add(new RaidLogEntry
				{
					id = n.Str("id", ""),
					attackerClan = n.Str("attackerClan", ""),
					defenderClan = n.Str("defenderClan", ""),
					attackerTag = n.Str("attackerTag", ""),
					defenderTag = n.Str("defenderTag", ""),
					startedAt = n.Long("startedAt", 0),
					endedAt = n.Long("endedAt", 0),
					result = n.Int("result", 0),
					wardName = n.Str("wardName", ""),
					wardX = n.Float("wardX", 0),
					wardZ = n.Float("wardZ", 0),
					startedByName = n.Str("startedByName", ""),
					onOutpost = n.Bool("onOutpost", false)
				});
			foreach (var n in root.GetArray("tradeLog").Items)
				store.tradeLog.Add(new TradeLogEntry
				{
					clanId = n.Str("clanId", ""),
					at = n.Long("at", 0),
					kind = n.Str("kind", ""),
					otherTag = n.Str("otherTag", ""),
					text = n.Str("text", "")
				});
			foreach (var n in root.GetArray("storeLog").Items)
				store.storeLog.Add(new StorePurchase
				{
					clanId = n.Str("clanId", ""),
					at = n.Long("at", 0),
					buyerId = n.Long("buyerId", 0),
					buyerName = n.Str("buyerName", ""),
					item = n.Str("item", ""),
					forId = n.Long("forId", 0),
					forName = n.Str("forName", ""),
					price = n.Long("price", 0),
					balanceAfter = n.Long("balanceAfter", 0)
				});
			foreach (var n in root.GetArray("trinketsWaiting").Items)
				store.trinketsWaiting.Add(new WaitingTrinket
				{
					id = n.Str("id", ""),
					clanId = n.Str("clanId", ""),
					ownerId = n.Long("ownerId", 0),
					trinket = n.Str("trinket", ""),
					boughtAt = n.Long("boughtAt", 0),
					boughtBy = n.Long("boughtBy", 0)
				});
			foreach (var n in root.GetArray("kitsWaiting").Items)
				store.kitsWaiting.Add(new WaitingKit
				{
					id = n.Str("id", ""),
					clanId = n.Str("clanId", ""),
					ownerId = n.Long("ownerId", 0),
					extension = n.Str("extension", ""),
					boughtAt = n.Long("boughtAt", 0)
				});
			// Ledgers for player 0 are skipped, and so are repeats of a player already loaded; the
			// first entry for a player wins.
			foreach (var n in root.GetArray("deedLedgers").Items)
			{
				// Exists scans the ledgers loaded so far, so it only catches repeats of earlier
				// entries in the same array.
				long player = n.Long("playerId", 0);
				if (player == 0 || store.deedLedgers.Exists(l => l.playerId == player)) continue;
				var ledger = new DeedLedger
				{
					playerId = player,
					coinsWaiting = System.Math.Max(0, n.Int("coinsWaiting", 0)),
					pathPaidAge = System.Math.Max(-1, n.Int("pathPaidAge", -1)),
					paidSteps = ReadStrings(n.GetArray("paidSteps"))
				};
				foreach (var offer in n.GetArray("handOvers").Items)
				{
					// Offers with an empty id or one repeated within this ledger are skipped,
					// first one kept; amounts below 0 load as 0.
					string id = offer.Str("id", "");
					if (string.IsNullOrEmpty(id) || ledger.handOvers.Exists(x => x.id == id)) continue;
					ledger.handOvers.Add(new HandOverOffer
					{
						id = id,
						kind = offer.Str("kind", ""),
						prefab = offer.Str("prefab", ""),
						amount = System.Math.Max(0, offer.Int("amount", 0)),
						at = offer.Long("at", 0)
					});
				}
				store.deedLedgers.Add(ledger);
			}
			// Relic records load field by field without clamping or duplicate checks.
			foreach (var n in root.GetArray("relics").Items)
				store.relics.Add(new RelicRecord
				{
					key = n.Str("key", ""),
					instanceId = n.Str("instanceId", ""),
					sourceBoss = n.Str("sourceBoss", ""),
					lifecycle = n.Int("lifecycle", 0),
					spawnBiome = n.Str("spawnBiome", ""),
					spawnX = n.Float("spawnX", 0),
					spawnY = n.Float("spawnY", 0),
					spawnZ = n.Float("spawnZ", 0),
					spawnedAt = n.Long("spawnedAt", 0),
					protectionEnd = n.Long("protectionEnd", 0),
					place = n.Int("place", 0),
					holderId = n.Long("holderId", 0),
					holderName = n.Str("holderName", ""),
					lastX = n.Float("lastX", 0),
					lastY = n.Float("lastY", 0),
					lastZ = n.Float("lastZ", 0),
					lastSeenAt = n.Long("lastSeenAt", 0),
					missingSince = n.Long("missingSince", 0),
					claimAnnounced = n.Bool("claimAnnounced", false),
					spotSettled = n.Bool("spotSettled", false),
					impactMarked = n.Bool("impactMarked", false)
				});
			foreach (var n in root.GetArray("bossHistory").Items)
				store.bossHistory.Add(new BossKillRecord
				{
					id = n.Str("id", ""),
					boss = n.Str("boss", ""),
					at = n.Long("at", 0),
					day = n.Int("day", 0),
					present = n.Str("present", ""),
					destination = n.Str("destination", ""),
					military = n.Str("military", ""),
					militarySpawned = n.Bool("militarySpawned", false),
					economic = n.Str("economic", ""),
					economicSpawned = n.Bool("economicSpawned", false),
					outcome = n.Str("outcome", "")
				});
			foreach (var n in root.GetArray("bossRewards").Items)
				store.bossRewards.Add(new BossRewardTime
				{
					boss = n.Str("boss", ""),
					at = n.Long("at", 0)
				});
			// The report goes through ReadReport with the raw node, so both the string form from
			// version 8 and the older array load.
			foreach (var n in root.GetArray("characters").Items)
				store.characters.Add(new KnownCharacter
				{
					playerId = n.Long("playerId", 0),
					name = n.Str("name", ""),
					firstSeen = n.Long("firstSeen", 0),
					lastSeen = n.Long("lastSeen", 0),
					reported = n.Bool("reported", false),
					report = ReadReport(n.Get("report"))
				});
			// Missing migration flags read as false.
			store.charactersMigrated = root.Bool("charactersMigrated", false);
			foreach (var n in root.GetArray("moshpits").Items)
				store.moshpits.Add(new Moshpit
				{
					id = n.Str("id", ""),
					name = n.Str("name", ""),
					x = n.Float("x", 0),
					y = n.Float("y", 0),
					z = n.Float("z", 0),
					cleared = n.Bool("cleared", false),
					roomCleared = n.Bool("roomCleared", false)
				});
			store.moshpitsPlaced = root.Bool("moshpitsPlaced", false);
			store.moderCredit = ReadLongs(root.GetArray("moderCredit"));
			store.moderCreditMigrated = root.Bool("moderCreditMigrated", false);
			// Battles and battle log entries load without duplicate checks.
			foreach (var n in root.GetArray("battles").Items)
				store.battles.Add(new Battle
				{
					id = n.Str("id", ""),
					moshpitId = n.Str("moshpitId", ""),
					challengerId = n.Long("challengerId", 0),
					challengerName = n.Str("challengerName", ""),
					challengedId = n.Long("challengedId", 0),
					challengedName = n.Str("challengedName", ""),
					state = n.Int("state", 0),
					createdAt = n.Long("createdAt", 0),
					acceptedAt = n.Long("acceptedAt", 0),
					commenceBy = n.Long("commenceBy", 0),
					challengerReady = n.Bool("challengerReady", false),
					challengedReady = n.Bool("challengedReady", false),
					startedAt = n.Long("startedAt", 0)
				});
			foreach (var n in root.GetArray("battleLog").Items)
				store.battleLog.Add(new BattleLogEntry
				{
					id = n.Str("id", ""),
					at = n.Long("at", 0),
					moshpitName = n.Str("moshpitName", ""),
					challengerId = n.Long("challengerId", 0),
					challengerName = n.Str("challengerName", ""),
					challengedId = n.Long("challengedId", 0),
					challengedName = n.Str("challengedName", ""),
					outcome = n.Int("outcome", 0),
					winnerId = n.Long("winnerId", 0),
					byId = n.Long("byId", 0)
				});
			// Records for player 0 and repeated player ids are skipped, so the first record for a
			// player wins. Here "battles" is read as an integer count, which the shape check
			// allowed.
			foreach (var n in root.GetArray("moshpitRecords").Items)
			{
				long pid = n.Long("playerId", 0);
				if (pid == 0 || store.moshpitRecords.Exists(r => r.playerId == pid)) continue;
				var rec = new MoshpitRecord
				{
					playerId = pid,
					name = n.Str("name", ""),
					careerWins = n.Int("careerWins", 0),
					qualifyingWins = n.Int("qualifyingWins", 0),
					losses = n.Int("losses", 0),
					battles = n.Int("battles", 0),
					streak = n.Int("streak", 0),
					bestStreak = n.Int("bestStreak", 0),
					beaten = ReadLongs(n.GetArray("beaten")),
					milestones = ReadStrings(n.GetArray("milestones"))
				};
				// Recent wins are appended to the list the new record already holds.
				foreach (var w in n.GetArray("recent").Items)
					rec.recent.Add(new QualifyingWin
					{
						opponentId = w.Long("opponentId", 0),
						at = w.Long("at", 0)
					});
				store.moshpitRecords.Add(rec);
			}
			foreach (var n in root.GetArray("clanBattles").Items)
			{
				// rosterSize falls back to 1 rather than 0; the other counters fall back to 0 and
				// the flags to false.
				var row = new ClanBattle
				{
					id = n.Str("id", ""),
					challengerClan = n.Str("challengerClan", ""),
					challengerTag = n.Str("challengerTag", ""),
					challengedClan = n.Str("challengedClan", ""),
					challengedTag = n.Str("challengedTag", ""),
					challengerBy = n.Long("challengerBy", 0),
					rosterSize = n.Int("rosterSize", 1),
					state = n.Int("state", 0),
					createdAt = n.Long("createdAt", 0),
					counteredAt = n.Long("counteredAt", 0),
					answerBy = n.Long("answerBy", 0),
					acceptedAt = n.Long("acceptedAt", 0),
					commenceBy = n.Long("commenceBy", 0),
					challengerReady = n.Bool("challengerReady", false),
					challengedReady = n.Bool("challengedReady", false),
					startedAt = n.Long("startedAt", 0),
					endsAt = n.Long("endsAt", 0),
					arrivalDeadline = n.Long("arrivalDeadline", 0),
					ageKey = n.Str("ageKey", ""),
					fieldX = n.Float("fieldX", 0),
					fieldY = n.Float("fieldY", 0),
					fieldZ = n.Float("fieldZ", 0),
					fieldRadius = n.Float("fieldRadius", 0),
					spawnRadius = n.Float("spawnRadius", 0),
					challengerSpawnX = n.Float("challengerSpawnX", 0),
					challengerSpawnY = n.Float("challengerSpawnY", 0),
					challengerSpawnZ = n.Float("challengerSpawnZ", 0),
					challengedSpawnX = n.Float("challengedSpawnX", 0),
					challengedSpawnY = n.Float("challengedSpawnY", 0),
					challengedSpawnZ = n.Float("challengedSpawnZ", 0),
					challengerWager = ReadStacks(n.GetArray("challengerWager")),
					challengedWager = ReadStacks(n.GetArray("challengedWager")),
					challengerPicked = ReadLongs(n.GetArray("challengerPicked")),
					challengedPicked = ReadLongs(n.GetArray("challengedPicked"))
				};
				// Fighters are appended to the row's own list before the row joins the store.
				foreach (var f in n.GetArray("fighters").Items)
					row.fighters.Add(new ClanBattleFighter
					{
						playerId = f.Long("playerId", 0),
						name = f.Str("name", ""),
						clanId = f.Str("clanId", ""),
						homeX = f.Float("homeX", 0),
						homeY = f.Float("homeY", 0),
						homeZ = f.Float("homeZ", 0),
						onField = f.Bool("onField", false),
						kills = f.Int("kills", 0)
					});
				store.clanBattles.Add(row);
			}
			foreach (var n in root.GetArray("clanBattleLog").Items)
				store.clanBattleLog.Add(new ClanBattleLogEntry
				{
					id = n.Str("id", ""),
					at = n.Long("at", 0),
					challengerTag = n.Str("challengerTag", ""),
					challengedTag = n.Str("challengedTag", ""),
					winnerTag = n.Str("winnerTag", ""),
					challengerKills = n.Int("challengerKills", 0),
					challengedKills = n.Int("challengedKills", 0),
					outcome = n.Int("outcome", 0),
					ageKey = n.Str("ageKey", "")
				});
			foreach (var n in root.GetArray("clanBattleReturns").Items)
				store.clanBattleReturns.Add(new ClanBattleReturn
				{
					playerId = n.Long("playerId", 0),
					clanId = n.Str("clanId", ""),
					at = n.Long("at", 0),
					hasHome = n.Bool("hasHome", false),
					homeX = n.Float("homeX", 0),
					homeY = n.Float("homeY", 0),
					homeZ = n.Float("homeZ", 0),
					fieldX = n.Float("fieldX", 0),
					fieldZ = n.Float("fieldZ", 0),
					fieldRadius = n.Float("fieldRadius", 0)
				});
			foreach (var n in root.GetArray("clanBattleWinnings").Items)
				store.clanBattleWinnings.Add(new ClanBattleWinnings
				{
					clanId = n.Str("clanId", ""),
					at = n.Long("at", 0),
					nextTry = n.Long("nextTry", 0),
					chestPrint = n.Str("chestPrint", ""),
					goods = ReadStacks(n.GetArray("goods"))
				});
			// The remaining root scalars load with 0, "" or false as their fallbacks.
			store.clanAgesMigrated = root.Bool("clanAgesMigrated", false);
			store.deedsSeasonDealt = root.Int("deedsSeasonDealt", 0);
			store.seasonNumber = root.Int("seasonNumber", 0);
			store.seasonStartsAt = root.Long("seasonStartsAt", 0);
			store.seasonEndsAt = root.Long("seasonEndsAt", 0);
			store.seasonRunning = root.Bool("seasonRunning", false);
			store.championClan = root.Str("championClan", "");
			store.championStreak = root.Int("championStreak", 0);
			store.renownOffSince = root.Long("renownOffSince", 0);
			store.clockHighWater = root.Long("clockHighWater", 0);
			// Clan renown is rebuilt through ReadRenown, which gives an empty list when the key is
			// missing.
			store.clanRenown = ReadRenown(root.GetArray("clanRenown"));
			foreach (var n in root.GetArray("renownPairs").Items)
				store.renownPairs.Add(new RenownPair
				{
					a = n.Str("a", ""), b = n.Str("b", ""),
					kind = n.Int("kind", 0), at = n.Long("at", 0)
				});
			foreach (var n in root.GetArray("seasonArchive").Items)
				store.seasonArchive.Add(new SeasonRecord
				{
					season = n.Int("season", 0),
					startedAt = n.Long("startedAt", 0),
					endedAt = n.Long("endedAt", 0),
					championStreak = n.Int("championStreak", 0),
					placings = ReadPlacings(n.GetArray("placings")),
					standings = ReadStandings(n.GetArray("standings"))
				});
			foreach (var n in root.GetArray("seasonRewards").Items)
				store.seasonRewards.Add(new SeasonReward
				{
					clanId = n.Str("clanId", ""),
					percent = n.Int("percent", 0),
					lastSeason = n.Int("lastSeason", 0),
					lastPlace = n.Int("lastPlace", 0),
					streak = n.Int("streak", 0)
				});
			var recap = root.Get("recapRaid");
			// A missing or non-object recap leaves recapRaid as the new store holds it.
			if (recap != null && recap.IsObject)
				store.recapRaid = new RecapRaid
				{
					attackerTag = recap.Str("attackerTag", ""),
					defenderTag = recap.Str("defenderTag", ""),
					result = recap.Int("result", 0),
					onOutpost = recap.Bool("onOutpost", false),
					fighters = recap.Int("fighters", 0),
					at = recap.Long("at", 0)
				};
			foreach (var n in root.GetArray("recapDuels").Items)
				store.recapDuels.Add(new RecapDuel
				{
					playerId = n.Long("playerId", 0),
					name = n.Str("name", ""),
					wins = n.Int("wins", 0),
					qualifying = n.Int("qualifying", 0),
					lastAt = n.Long("lastAt", 0)
				});
			return store;
		}

		// ===== host → client snapshot =====

		public static string ToJson(Snapshot snap)
		{
			// Only the public part of each clan is sent: identity, warbound, colours, store
			// upgrades, allies and the member roster. Balances and deeds are not sent.
			var clans = JNode.Array();
			foreach (var c in snap.clans)
			{
				var members = JNode.Array();
				// online and peer exist only in the snapshot; the saved member has neither.
				foreach (var m in c.members)
					members.Add(JNode.Object().Set("playerId", m.playerId).Set("name", m.name)
						.Set("rank", m.rank).Set("combatant", m.combatant)
						.Set("online", m.online).Set("peer", m.peer));
				clans.Add(JNode.Object()
					.Set("id", c.id).Set("tag", c.tag).Set("name", c.name)
					.Set("warbound", c.warbound).Set("members", members)
					.Set("colourId", c.colourId).Set("emblemId", c.emblemId)
					.Set("storeCamps", c.storeCamps)
					.Set("storeWardStore", c.storeWardStore).Set("storeMembers", c.storeMembers)
					.Set("storeBanners", c.storeBanners)
					.Set("allies", StringArray(c.allies)));
			}
			var raids = JNode.Array();
			// The snapshot sends a raid's ward position as x and z only.
			foreach (var r in snap.raids)
				raids.Add(JNode.Object().Set("attackerClan", r.attackerClan)
					.Set("defenderClan", r.defenderClan).Set("active", r.active)
					.Set("endsAt", r.endsAt).Set("wardUser", r.wardUser)
					.Set("wardId", (long)r.wardId).Set("onOutpost", r.onOutpost)
					.Set("x", r.x).Set("z", r.z)
					.Set("shieldSecondsLeft", r.shieldSecondsLeft));
			var claims = JNode.Array();
			foreach (var c in snap.claims)
				claims.Add(JNode.Object().Set("wardUser", c.wardUser).Set("wardId", (long)c.wardId)
					.Set("clanId", c.clanId ?? "").Set("x", c.x).Set("z", c.z));
			var outposts = JNode.Array();
			foreach (var o in snap.outposts)
				outposts.Add(JNode.Object().Set("flagUser", o.flagUser).Set("flagId", (long)o.flagId)
					.Set("uid", o.uid).Set("clanId", o.clanId ?? "").Set("x", o.x).Set("z", o.z)
					.Set("pieces", o.pieces).Set("name", o.name ?? ""));
			var cfg = snap.config;
			// The damage multipliers are sent as a bare array of numbers, which ReadSnapshot reads
			// back in order.
			var mults = JNode.Array();
			foreach (var m in cfg.damage) mults.Add(JNode.Num(m));
			// valid is written as true, while the reader falls back to false. A config object that
			// lacks the key therefore reads as not valid.
			var cfgNode = JNode.Object()
				.Set("valid", true)
				.Set("clanPvpEnabled", cfg.clanPvpEnabled)
				.Set("peacefulClansEnabled", cfg.peacefulClansEnabled)
				.Set("protectAllies", cfg.protectAllies)
				.Set("pvpDamageMultiplier", cfg.pvpDamageMultiplier)
				.Set("pvpBowDamageMultiplier", cfg.pvpBowDamageMultiplier)
				.Set("pvpMagicDamageMultiplier", cfg.pvpMagicDamageMultiplier)
				.Set("maxClanSize", cfg.maxClanSize)
				.Set("claimRadius", cfg.claimRadius)
				.Set("captureSeconds", cfg.captureSeconds)
				.Set("captureRadius", cfg.captureRadius)
				.Set("friendlyWardDistance", cfg.friendlyWardDistance)
				.Set("otherWardDistance", cfg.otherWardDistance)
				.Set("spawnWardDistance", cfg.spawnWardDistance)
				.Set("spawnOutpostDistance", cfg.spawnOutpostDistance)
				.Set("spawnKnown", cfg.spawnKnown).Set("spawnX", cfg.spawnX).Set("spawnZ", cfg.spawnZ)
				.Set("spawnSafeRadius", cfg.spawnSafeRadius)
				.Set("clanColours", cfg.clanColours)
				.Set("buildRequiresTerritory", cfg.buildRequiresTerritory)
				.Set("chestsNeedClanGround", cfg.chestsNeedClanGround)
				.Set("outpostRadius", cfg.outpostRadius)
				.Set("outpostCaptureRadius", cfg.outpostCaptureRadius)
				.Set("outpostCaptureSeconds", cfg.outpostCaptureSeconds)
				.Set("outpostShieldSeconds", cfg.outpostShieldSeconds)
				.Set("outpostRaidSeconds", cfg.outpostRaidSeconds)
				.Set("outpostPieceLimit", cfg.outpostPieceLimit)
				.Set("peacefulOutpostPieceLimit", cfg.peacefulOutpostPieceLimit)
				.Set("outpostsPerWard", cfg.outpostsPerWard)
				.Set("outpostFriendlyWardDistance", cfg.outpostFriendlyWardDistance)
				.Set("outpostEnemyWardDistance", cfg.outpostEnemyWardDistance)
				.Set("moshpitRadius", cfg.moshpitRadius)
				.Set("battleWindowSeconds", cfg.battleWindowSeconds)
				.Set("moshpitShieldRadius", cfg.moshpitShieldRadius)
				.Set("clanBattlesEnabled", cfg.clanBattlesEnabled)
				.Set("clanTamesEnabled", cfg.clanTamesEnabled)
				.Set("tameGuardsPerBase", cfg.tameGuardsPerBase)
				.Set("tameGuardsPerCamp", cfg.tameGuardsPerCamp)
				.Set("tameFollowersPerPlayer", cfg.tameFollowersPerPlayer)
				.Set("tameClaimRadius", cfg.tameClaimRadius)
				.Set("clanBattleMaxRoster", cfg.clanBattleMaxRoster)
				.Set("clanBattleSeconds", cfg.clanBattleSeconds)
				.Set("clanBattleFieldRadius", cfg.clanBattleFieldRadius)
				.Set("clanBattleSpawnRadius", cfg.clanBattleSpawnRadius)
				.Set("clanBattleRespawnSeconds", cfg.clanBattleRespawnSeconds)
				.Set("wildernessPieces", StringArray(cfg.wildernessPieces))
				.Set("fireSpreads", cfg.fireSpreads)
				.Set("fireSpreadMetres", cfg.fireSpreadMetres)
				.Set("fireSpreadSeconds", cfg.fireSpreadSeconds)
				.Set("furnitureMultiplier", cfg.furnitureMultiplier)
				.Set("damage", mults)
				.Set("warHammerPrefabs", StringArray(cfg.warHammerPrefabs))
				.Set("woodPrefabs", StringArray(cfg.woodPrefabs))
				.Set("ashwoodPrefabs", StringArray(cfg.ashwoodPrefabs))
				.Set("stonePrefabs", StringArray(cfg.stonePrefabs))
				.Set("blackMarblePrefabs", StringArray(cfg.blackMarblePrefabs))
				.Set("heavyPrefabs", StringArray(cfg.heavyPrefabs))
				.Set("relicFx", cfg.relicFx ?? "")
				.Set("deeds", cfg.deeds ?? "")
				.Set("store", cfg.store ?? "")
				.Set("honours", cfg.honours ?? "")
				.Set("renownEnabled", cfg.renownEnabled)
				.Set("renownWarboundOnly", cfg.renownWarboundOnly)
				.Set("renownMinimumToPlace", cfg.renownMinimumToPlace)
				.Set("renownRewardFirst", cfg.renownRewardFirst)
				.Set("renownRewardSecond", cfg.renownRewardSecond)
				.Set("renownRewardThird", cfg.renownRewardThird)
				.Set("renownRewardCap", cfg.renownRewardCap)
				.Set("renownCaptureBase", cfg.renownCaptureBase)
				.Set("renownCaptureOutpost", cfg.renownCaptureOutpost)
				.Set("renownDestroyBase", cfg.renownDestroyBase)
				.Set("renownDestroyOutpost", cfg.renownDestroyOutpost)
				.Set("renownDefendBase", cfg.renownDefendBase)
				.Set("renownDefendOutpost", cfg.renownDefendOutpost)
				.Set("renownMilitaryPerHour", cfg.renownMilitaryPerHour)
				.Set("renownEconomicPerHour", cfg.renownEconomicPerHour)
				.Set("renownBattleWin", cfg.renownBattleWin)
				.Set("renownBattleWinPerFighter", cfg.renownBattleWinPerFighter)
				.Set("renownPairLimit", cfg.renownPairLimit)
				.Set("renownPairWindowSeconds", cfg.renownPairWindowSeconds)
				.Set("renownSeasonWeeks", cfg.renownSeasonWeeks)
				.Set("minTagLength", cfg.minTagLength)
				.Set("maxTagLength", cfg.maxTagLength)
				.Set("leaderInactivitySeconds", cfg.leaderInactivitySeconds)
				.Set("clanAbandonmentSeconds", cfg.clanAbandonmentSeconds)
				.Set("bedsNeedShelter", cfg.bedsNeedShelter)
				.Set("raidingEnabled", cfg.raidingEnabled)
				.Set("minClanWards", cfg.minClanWards)
				.Set("peacefulClanWards", cfg.peacefulClanWards)
				.Set("raidSeconds", cfg.raidSeconds)
				.Set("raidCooldownSeconds", cfg.raidCooldownSeconds)
				.Set("defenderPresenceRadius", cfg.defenderPresenceRadius)
				.Set("campRaidNeedsDefenderOnline", cfg.campRaidNeedsDefenderOnline)
				.Set("wardDiscoveryRadius", cfg.wardDiscoveryRadius)
				.Set("ravensPerClan", cfg.ravensPerClan)
				.Set("ravenSecondsPerKm", cfg.ravenSecondsPerKm)
				.Set("ravenFeathersPerKm", cfg.ravenFeathersPerKm)
				.Set("ravenRadii", cfg.ravenRadii ?? "")
				.Set("ravenCostMultipliers", cfg.ravenCostMultipliers ?? "")
				.Set("ravenFeatherItem", cfg.ravenFeatherItem ?? "")
				.Set("maxTradePosts", cfg.maxTradePosts)
				.Set("caravanSecondsPerKm", cfg.caravanSecondsPerKm)
				.Set("maxAmountPerStack", cfg.maxAmountPerStack)
				.Set("moshpitCount", cfg.moshpitCount)
				.Set("freshCharactersRequired", cfg.freshCharactersRequired)
				.Set("bindCharactersToServer", cfg.bindCharactersToServer)
				.Set("freshMaxSkillLevel", cfg.freshMaxSkillLevel)
				.Set("requireClanWarsMod", cfg.requireClanWarsMod);
			var battles = JNode.Array();
			foreach (var b in snap.battles)
				battles.Add(JNode.Object().Set("a", b.a).Set("b", b.b));
			var moshpits = JNode.Array();
			foreach (var m in snap.moshpits)
				moshpits.Add(JNode.Object().Set("x", m.x).Set("z", m.z));
			var altars = JNode.Array();
			foreach (var a in snap.bossAltars)
				altars.Add(JNode.Object().Set("key", a.key ?? "").Set("x", a.x).Set("z", a.z));
			var honours = JNode.Array();
			// The short keys p and m keep each honour entry small; ReadSnapshot reads the same
			// keys.
			foreach (var h in snap.honours)
				honours.Add(JNode.Object().Set("p", h.playerId).Set("m", h.mask));
			// `season` is always emitted; a host with nothing to say sends the disabled
			// placeholder rather than omitting the key.
			var s = snap.season ?? new SyncSeason();
			// The season node is written whether or not the host has a season. ReadSnapshot leaves
			// snap.season unset only when the key is missing or not an object.
			var seasonNode = JNode.Object().Set("enabled", s.enabled).Set("number", s.number)
				.Set("running", s.running).Set("secondsLeft", s.secondsLeft)
				.Set("championClan", s.championClan ?? "").Set("championStreak", s.championStreak);
			var rewards = JNode.Array();
			// Rewards also use short keys: c for the clan id, p for the percent, s for the season
			// and pl for the place.
			foreach (var r in snap.seasonRewards)
				rewards.Add(JNode.Object().Set("c", r.clanId ?? "").Set("p", r.percent)
					.Set("s", r.season).Set("pl", r.place));
			// The root key names must match the keys ReadSnapshot reads; a renamed key falls back
			// to its default on the client rather than failing.
			return JNode.Object()
				.Set("clans", clans).Set("combatants", LongArray(snap.combatants)).Set("raids", raids)
				.Set("claims", claims).Set("outposts", outposts)
				.Set("battles", battles).Set("moshpits", moshpits).Set("bossAltars", altars).Set("honours", honours)
				.Set("season", seasonNode).Set("seasonRewards", rewards).Set("config", cfgNode).ToJson();
		}

		public static Snapshot ReadSnapshot(string json)
		{
			var snap = new Snapshot();
			JNode root = JNode.Parse(json);
			// Anything other than a JSON object returns null. Within an object, any missing
			// section reads as empty.
			if (root == null || !root.IsObject) return null;
			foreach (var n in root.GetArray("clans").Items)
			{
				// A missing warbound key reads as true here, unlike the store loader, whose
				// fallback depends on lastDeclaredAt.
				var c = new SyncClan
				{
					id = n.Str("id", ""),
					tag = n.Str("tag", ""),
					name = n.Str("name", ""),
					warbound = n.Bool("warbound", true),
					colourId = n.Int("colourId", 0),
					emblemId = n.Int("emblemId", 0),
					storeCamps = n.Int("storeCamps", 0),
					storeWardStore = n.Int("storeWardStore", 0),
					storeMembers = n.Int("storeMembers", 0),
					storeBanners = n.Bool("storeBanners", false),
					allies = ReadStrings(n.GetArray("allies")),
				};
				// Members are appended to the new SyncClan's own list.
				foreach (var m in n.GetArray("members").Items)
					c.members.Add(new SyncMember { playerId = m.Long("playerId", 0),
						name = m.Str("name", ""), rank = m.Int("rank", 0),
						combatant = m.Bool("combatant", false),
						online = m.Bool("online", false), peer = m.Long("peer", 0) });
				snap.clans.Add(c);
			}
			// Combatants are read as plain longs; the snapshot does no reconciliation against the
			// member flags.
			snap.combatants = ReadLongs(root.GetArray("combatants"));
			foreach (var n in root.GetArray("raids").Items)
				snap.raids.Add(new SyncRaid
				{
					attackerClan = n.Str("attackerClan", ""),
					defenderClan = n.Str("defenderClan", ""),
					active = n.Bool("active", false),
					endsAt = n.Long("endsAt", 0),
					wardUser = n.Long("wardUser", 0),
					wardId = (uint)n.Long("wardId", 0),
					onOutpost = n.Bool("onOutpost", false),
					x = n.Float("x", 0),
					z = n.Float("z", 0),
					shieldSecondsLeft = n.Int("shieldSecondsLeft", 0)
				});
			foreach (var n in root.GetArray("claims").Items)
				snap.claims.Add(new SyncClaim
				{
					wardUser = n.Long("wardUser", 0),
					wardId = (uint)n.Long("wardId", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					z = n.Float("z", 0)
				});
			foreach (var n in root.GetArray("outposts").Items)
				snap.outposts.Add(new SyncOutpost
				{
					flagUser = n.Long("flagUser", 0),
					flagId = (uint)n.Long("flagId", 0),
					uid = n.Long("uid", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					z = n.Float("z", 0),
					pieces = n.Int("pieces", 0),
					name = n.Str("name", "")
				});
			foreach (var n in root.GetArray("battles").Items)
				snap.battles.Add(new SyncBattle { a = n.Long("a", 0), b = n.Long("b", 0) });
			foreach (var n in root.GetArray("moshpits").Items)
				snap.moshpits.Add(new SyncMoshpit { x = n.Float("x", 0), z = n.Float("z", 0) });
			foreach (var n in root.GetArray("bossAltars").Items)
				snap.bossAltars.Add(new SyncLandmark
				{
					key = n.Str("key", ""),
					x = n.Float("x", 0),
					z = n.Float("z", 0)
				});
			foreach (var n in root.GetArray("honours").Items)
				snap.honours.Add(new SyncHonour { playerId = n.Long("p", 0), mask = n.Int("m", 0) });
			// A season sent by ToJson(Snapshot) is always an object, so this branch is skipped
			// only for input from elsewhere.
			var seasonNode = root.Get("season");
			if (seasonNode != null && seasonNode.IsObject)
				snap.season = new SyncSeason
				{
					enabled = seasonNode.Bool("enabled", false),
					number = seasonNode.Int("number", 0),
					running = seasonNode.Bool("running", false),
					secondsLeft = seasonNode.Long("secondsLeft", 0),
					championClan = seasonNode.Str("championClan", ""),
					championStreak = seasonNode.Int("championStreak", 0)
				};
			foreach (var n in root.GetArray("seasonRewards").Items)
				snap.seasonRewards.Add(new SyncReward
				{
					clanId = n.Str("c", ""), percent = n.Int("p", 0),
					season = n.Int("s", 0), place = n.Int("pl", 0)
				});
			JNode cfg = root.Get("config");
			// Without a config key the block is skipped and snap.config stays as the new Snapshot
			// holds it. When the key is present, each setting falls back to its own default as
			// written below.
			if (cfg != null)
			{
				snap.config = new SyncConfig
				{
					valid = cfg.Bool("valid", false),
					clanPvpEnabled = cfg.Bool("clanPvpEnabled", true),
					peacefulClansEnabled = cfg.Bool("peacefulClansEnabled", false),
					protectAllies = cfg.Bool("protectAllies", true),
					pvpDamageMultiplier = cfg.Float("pvpDamageMultiplier", 5f),
					pvpBowDamageMultiplier = cfg.Float("pvpBowDamageMultiplier", 4f),
					pvpMagicDamageMultiplier = cfg.Float("pvpMagicDamageMultiplier", 3f),
					maxClanSize = cfg.Int("maxClanSize", 4),
					claimRadius = cfg.Float("claimRadius", 150f),
					captureSeconds = cfg.Float("captureSeconds", 300f),
					captureRadius = cfg.Float("captureRadius", 50f),
					friendlyWardDistance = cfg.Float("friendlyWardDistance", 305f),
					otherWardDistance = cfg.Float("otherWardDistance", 505f),
					spawnWardDistance = cfg.Float("spawnWardDistance", 200f),
					spawnOutpostDistance = cfg.Float("spawnOutpostDistance", 100f),
					spawnKnown = cfg.Bool("spawnKnown", false),
					spawnX = cfg.Float("spawnX", 0),
					spawnZ = cfg.Float("spawnZ", 0),
					spawnSafeRadius = cfg.Float("spawnSafeRadius", 50f),
					clanColours = cfg.Bool("clanColours", true),
					buildRequiresTerritory = cfg.Bool("buildRequiresTerritory", true),
					chestsNeedClanGround = cfg.Bool("chestsNeedClanGround", true),
					outpostRadius = cfg.Float("outpostRadius", 60f),
					outpostCaptureRadius = cfg.Float("outpostCaptureRadius", 20f),
					outpostCaptureSeconds = cfg.Float("outpostCaptureSeconds", 180f),
					outpostShieldSeconds = cfg.Float("outpostShieldSeconds", 300f),
					outpostRaidSeconds = cfg.Float("outpostRaidSeconds", 1500f),
					outpostPieceLimit = cfg.Int("outpostPieceLimit", 200),
					peacefulOutpostPieceLimit = cfg.Int("peacefulOutpostPieceLimit", 100),
					outpostsPerWard = cfg.Int("outpostsPerWard", 3),
					outpostFriendlyWardDistance = cfg.Float("outpostFriendlyWardDistance", 350f),
					outpostEnemyWardDistance = cfg.Float("outpostEnemyWardDistance", 210f),
					moshpitRadius = cfg.Float("moshpitRadius", 25f),
					battleWindowSeconds = cfg.Float("battleWindowSeconds", 1800f),
					moshpitShieldRadius = cfg.Float("moshpitShieldRadius", 72f),
					clanBattlesEnabled = cfg.Bool("clanBattlesEnabled", true),
					clanTamesEnabled = cfg.Bool("clanTamesEnabled", true),
					tameGuardsPerBase = cfg.Int("tameGuardsPerBase", 5),
					tameGuardsPerCamp = cfg.Int("tameGuardsPerCamp", 2),
					tameFollowersPerPlayer = cfg.Int("tameFollowersPerPlayer", 2),
					tameClaimRadius = cfg.Float("tameClaimRadius", 30f),
					clanBattleMaxRoster = cfg.Int("clanBattleMaxRoster", 4),
					clanBattleSeconds = cfg.Float("clanBattleSeconds", 900f),
					clanBattleFieldRadius = cfg.Float("clanBattleFieldRadius", 60f),
					clanBattleSpawnRadius = cfg.Float("clanBattleSpawnRadius", 10f),
					clanBattleRespawnSeconds = cfg.Float("clanBattleRespawnSeconds", 10f),
					wildernessPieces = ReadStrings(cfg.GetArray("wildernessPieces")),
					fireSpreads = cfg.Bool("fireSpreads", false),
					fireSpreadMetres = cfg.Float("fireSpreadMetres", 0.1f),
					fireSpreadSeconds = cfg.Float("fireSpreadSeconds", 5f),
					furnitureMultiplier = cfg.Float("furnitureMultiplier", 0.5f),
					warHammerPrefabs = ReadStrings(cfg.GetArray("warHammerPrefabs")),
					woodPrefabs = ReadStrings(cfg.GetArray("woodPrefabs")),
					ashwoodPrefabs = ReadStrings(cfg.GetArray("ashwoodPrefabs")),
					stonePrefabs = ReadStrings(cfg.GetArray("stonePrefabs")),
					blackMarblePrefabs = ReadStrings(cfg.GetArray("blackMarblePrefabs")),
					heavyPrefabs = ReadStrings(cfg.GetArray("heavyPrefabs")),
					relicFx = cfg.Str("relicFx", ""),
					deeds = cfg.Str("deeds", ""),
					store = cfg.Str("store", ""),
					honours = cfg.Str("honours", ""),
					renownEnabled = cfg.Bool("renownEnabled", false),
					renownWarboundOnly = cfg.Bool("renownWarboundOnly", true),
					renownMinimumToPlace = cfg.Int("renownMinimumToPlace", 50),
					renownRewardFirst = cfg.Int("renownRewardFirst", 5),
					renownRewardSecond = cfg.Int("renownRewardSecond", 3),
					renownRewardThird = cfg.Int("renownRewardThird", 2),
					renownRewardCap = cfg.Int("renownRewardCap", 15),
					renownCaptureBase = cfg.Int("renownCaptureBase", 100),
					renownCaptureOutpost = cfg.Int("renownCaptureOutpost", 40),
					renownDestroyBase = cfg.Int("renownDestroyBase", 60),
					renownDestroyOutpost = cfg.Int("renownDestroyOutpost", 25),
					renownDefendBase = cfg.Int("renownDefendBase", 60),
					renownDefendOutpost = cfg.Int("renownDefendOutpost", 25),
					renownMilitaryPerHour = cfg.Int("renownMilitaryPerHour", 5),
					renownEconomicPerHour = cfg.Int("renownEconomicPerHour", 3),
					renownBattleWin = cfg.Int("renownBattleWin", 30),
					renownBattleWinPerFighter = cfg.Int("renownBattleWinPerFighter", 10),
					renownPairLimit = cfg.Int("renownPairLimit", 2),
					renownPairWindowSeconds = cfg.Float("renownPairWindowSeconds", 86400f),
					renownSeasonWeeks = cfg.Int("renownSeasonWeeks", 1),
					minTagLength = cfg.Int("minTagLength", 2),
					maxTagLength = cfg.Int("maxTagLength", 5),
					leaderInactivitySeconds = cfg.Float("leaderInactivitySeconds", 259200f),
					clanAbandonmentSeconds = cfg.Float("clanAbandonmentSeconds", 604800f),
					bedsNeedShelter = cfg.Bool("bedsNeedShelter", false),
					raidingEnabled = cfg.Bool("raidingEnabled", true),
					minClanWards = cfg.Int("minClanWards", 3),
					peacefulClanWards = cfg.Int("peacefulClanWards", 1),
					raidSeconds = cfg.Float("raidSeconds", 1800f),
					raidCooldownSeconds = cfg.Float("raidCooldownSeconds", 7200f),
					defenderPresenceRadius = cfg.Float("defenderPresenceRadius", 250f),
					campRaidNeedsDefenderOnline = cfg.Bool("campRaidNeedsDefenderOnline", true),
					wardDiscoveryRadius = cfg.Float("wardDiscoveryRadius", 200f),
					ravensPerClan = cfg.Int("ravensPerClan", 3),
					ravenSecondsPerKm = cfg.Float("ravenSecondsPerKm", 300f),
					ravenFeathersPerKm = cfg.Float("ravenFeathersPerKm", 10f),
					ravenRadii = cfg.Str("ravenRadii", "250,500,1000"),
					ravenCostMultipliers = cfg.Str("ravenCostMultipliers", "1,1.25,1.5"),
					ravenFeatherItem = cfg.Str("ravenFeatherItem", "Feathers"),
					maxTradePosts = cfg.Int("maxTradePosts", 3),
					caravanSecondsPerKm = cfg.Float("caravanSecondsPerKm", 300f),
					maxAmountPerStack = cfg.Int("maxAmountPerStack", 9999),
					moshpitCount = cfg.Int("moshpitCount", 5),
					freshCharactersRequired = cfg.Bool("freshCharactersRequired", true),
					bindCharactersToServer = cfg.Bool("bindCharactersToServer", true),
					freshMaxSkillLevel = cfg.Float("freshMaxSkillLevel", 1f),
					requireClanWarsMod = cfg.Bool("requireClanWarsMod", true),
				};
				// Each multiplier that AsFloat cannot read becomes 1; entries are appended to the
				// list held by the new SyncConfig, in order.
				foreach (var n in cfg.GetArray("damage").Items)
					snap.config.damage.Add(n.AsFloat(1f));
			}
			return snap;
		}

		// ===== client → host command =====

		public static string ToJson(CommandRequest req)
		{
			// A command is the verb, the player and the arguments as a string array.
			return JNode.Object()
				.Set("verb", req.verb)
				.Set("playerId", req.playerId)
				.Set("playerName", req.playerName)
				.Set("args", StringArray(req.args))
				.ToJson();
		}

		public static CommandRequest ReadCommand(string json)
		{
			JNode root = JNode.Parse(json);
			// Only a failed parse returns null; a parsed value of any kind gives a request whose
			// missing fields are "", 0 or an empty list.
			if (root == null) return null;
			return new CommandRequest
			{
				verb = root.Str("verb", ""),
				playerId = root.Long("playerId", 0),
				playerName = root.Str("playerName", ""),
				args = ReadStrings(root.GetArray("args"))
			};
		}

		public static string ToJson(TextResponse t)
		{
			// The reply is one object holding a single array of lines.
			return JNode.Object().Set("lines", StringArray(t.lines)).ToJson();
		}

		public static TextResponse ReadText(string json)
		{
			var t = new TextResponse();
			JNode root = JNode.Parse(json);
			// A failed parse returns the new TextResponse as it is, never null.
			if (root != null) t.lines = ReadStrings(root.GetArray("lines"));
			return t;
		}

		private static JNode PostArray(List<TradePost> posts)
		{
			var arr = JNode.Array();
			if (posts != null)
				foreach (var p in posts)
					if (p != null && p.set) arr.Add(PostNode(p));
			return arr;
		}

		private static List<TradePost> ReadPosts(JNode arr)
		{
			var list = new List<TradePost>();
			if (arr != null)
				foreach (var n in arr.Items)
				{
					TradePost post = ReadPost(n);
					// Posts read as unset are dropped, so the list holds only set posts.
					if (post.set) list.Add(post);
				}
			return list;
		}

		private static JNode DeedArray(List<Deed> deeds)
		{
			var a = JNode.Array();
			if (deeds == null) return a;
			foreach (var d in deeds)
			{
				// Deeds that are null or have no id are left out; ReadDeeds would drop them on
				// load anyway.
				if (d == null || string.IsNullOrEmpty(d.id)) continue;
				a.Add(JNode.Object().Set("id", d.id).Set("kind", d.kind).Set("list", d.list)
					.Set("target", d.target ?? "").Set("amount", d.amount).Set("progress", d.progress)
					.Set("state", d.state).Set("age", d.age).Set("reward", d.reward)
					.Set("dealtAt", d.dealtAt).Set("doneAt", d.doneAt).Set("expiresAt", d.expiresAt)
					.Set("playerId", d.playerId).Set("rival", d.rival ?? "")
					.Set("seen", StringArray(d.seen)));
			}
			return a;
		}

		private static List<Deed> ReadDeeds(JNode arr)
		{
			var list = new List<Deed>();
			if (arr == null) return list;
			foreach (var n in arr.Items)
			{
				// Non-object elements are skipped instead of failing the load.
				if (n == null || !n.IsObject) continue;
				// amount and progress are clamped at 0, and reward at -1, so a stored reward of -5
				// loads as -1.
				var d = new Deed
				{
					id = n.Str("id", ""), kind = n.Int("kind", 0), list = n.Int("list", 0),
					target = n.Str("target", ""), amount = System.Math.Max(0, n.Int("amount", 0)),
					progress = System.Math.Max(0, n.Int("progress", 0)),
					state = n.Int("state", 0), age = n.Int("age", 0),
					reward = System.Math.Max(-1, n.Int("reward", 0)),
					dealtAt = n.Long("dealtAt", 0), doneAt = n.Long("doneAt", 0),
					expiresAt = n.Long("expiresAt", 0), playerId = n.Long("playerId", 0),
					rival = n.Str("rival", ""), seen = ReadStrings(n.GetArray("seen"))
				};
				// A deed is kept only if it has an id and its kind, list and state each name a
				// defined enum member. For example, a kind of 99 with no DeedKind member drops
				// that deed and keeps the rest.
				if (!string.IsNullOrEmpty(d.id) && System.Enum.IsDefined(typeof(DeedKind), d.kind)
					&& System.Enum.IsDefined(typeof(DeedList), d.list)
					&& System.Enum.IsDefined(typeof(DeedState), d.state))
					list.Add(d);
			}
			return list;
		}

		private static JNode UiDeedArray(List<UiDeed> deeds)
		{
			var a = JNode.Array();
			if (deeds == null) return a;
			// UI deeds are written as given, with no filtering; null strings become "".
			foreach (var d in deeds)
				a.Add(JNode.Object().Set("id", d.id ?? "").Set("kind", d.kind).Set("list", d.list)
					.Set("target", d.target ?? "").Set("amount", d.amount).Set("progress", d.progress)
					.Set("state", d.state).Set("reward", d.reward).Set("expiresAt", d.expiresAt)
					.Set("doneAt", d.doneAt).Set("rivalTag", d.rivalTag ?? "").Set("mine", d.mine));
			return a;
		}

		private static List<UiDeed> ReadUiDeeds(JNode arr)
		{
			var list = new List<UiDeed>();
			if (arr == null) return list;
			foreach (var n in arr.Items)
			{
				// Only non-objects are skipped; unlike ReadDeeds there is no clamping or enum
				// check.
				if (n == null || !n.IsObject) continue;
				list.Add(new UiDeed
				{
					id = n.Str("id", ""), kind = n.Int("kind", 0), list = n.Int("list", 0),
					target = n.Str("target", ""), amount = n.Int("amount", 0),
					progress = n.Int("progress", 0), state = n.Int("state", 0),
					reward = n.Int("reward", 0), expiresAt = n.Long("expiresAt", 0),
					doneAt = n.Long("doneAt", 0), rivalTag = n.Str("rivalTag", ""),
					mine = n.Bool("mine", false)
				});
			}
			return list;
		}

		private static JNode PostNode(TradePost p)
		{
			// The zdo id is widened to long, like the other ids; ReadPost narrows it back.
			return JNode.Object()
				.Set("set", p.set).Set("name", p.name ?? "")
				.Set("width", p.width).Set("height", p.height)
				.Set("zdoUser", p.zdoUser).Set("zdoId", (long)p.zdoId)
				.Set("uid", p.uid).Set("prefab", p.prefab)
				.Set("x", p.x).Set("y", p.y).Set("z", p.z);
		}

		// Tolerant reader for one post node: every field defaults rather than refusing the file.
		private static TradePost ReadPost(JNode n)
		{
			// A null node gives a default TradePost, which callers treat as unset.
			if (n == null) return new TradePost();
			// A missing set reads as false, so a node without it is dropped by ReadPosts. Width
			// and height fall back to 8 and 4.
			return new TradePost
			{
				set = n.Bool("set", false),
				name = n.Str("name", ""),
				width = n.Int("width", 8),
				height = n.Int("height", 4),
				zdoUser = n.Long("zdoUser", 0),
				zdoId = (uint)n.Long("zdoId", 0),
				uid = n.Long("uid", 0),
				prefab = n.Int("prefab", 0),
				x = n.Float("x", 0),
				y = n.Float("y", 0),
				z = n.Float("z", 0)
			};
		}

		// The bed list, sent on its own.
		public static string ToJson(List<UiBed> beds)
		{
			var entries = JNode.Array();
			// Each bed's id is widened to long and restingFor is written as is.
			foreach (var b in beds)
				entries.Add(JNode.Object().Set("user", b.user).Set("id", (long)b.id)
					.Set("x", b.x).Set("y", b.y).Set("z", b.z).Set("restingFor", b.restingFor));
			return JNode.Object().Set("beds", entries).ToJson();
		}

		public static List<UiBed> ReadBeds(string json)
		{
			var list = new List<UiBed>();
			var root = JNode.Parse(json);
			// A failed parse gives an empty list, not null.
			if (root == null) return list;
			foreach (var n in root.GetArray("beds").Items)
				list.Add(new UiBed
				{
					user = n.Long("user", 0), id = (uint)n.Long("id", 0),
					x = n.Float("x", 0), y = n.Float("y", 0), z = n.Float("z", 0),
					restingFor = n.Long("restingFor", 0)
				});
			return list;
		}

		// One point's coordinates, sent on their own.
		public static string ToJsonPoint(float x, float y, float z)
		{
			// The point is a single object with three float keys.
			return JNode.Object().Set("x", x).Set("y", y).Set("z", z).ToJson();
		}

		// A missing or unreadable point reads as the origin.
		public static void ReadPoint(string json, out float x, out float y, out float z)
		{
			var n = JNode.Parse(json);
			// Each coordinate falls back to 0 both when parsing fails and when its key is missing.
			x = n != null ? n.Float("x", 0) : 0;
			y = n != null ? n.Float("y", 0) : 0;
			z = n != null ? n.Float("z", 0) : 0;
		}

		public static string ToJson(ClanStateView v)
		{
			var routes = JNode.Array();
			// Each route is written with the other clan's tag, its distance and its time to
			// arrive.
			foreach (var r in v.routes)
				routes.Add(JNode.Object().Set("tag", r.tag).Set("distance", r.distance)
					.Set("etaSeconds", r.etaSeconds));
			var offers = JNode.Array();
			// Offer goods are written as strings here, not as stack arrays.
			foreach (var o in v.offers)
				offers.Add(JNode.Object().Set("id", o.id).Set("otherTag", o.otherTag)
					.Set("incoming", o.incoming).Set("give", o.give).Set("want", o.want)
					.Set("countered", o.countered).Set("counterWant", o.counterWant ?? "")
					.Set("counteredByName", o.counteredByName ?? "")
					.Set("mineToAnswer", o.mineToAnswer)
					.Set("inventoryPending", o.inventoryPending));
			var deliveries = JNode.Array();
			// Deliveries carry both end points and a duration, so a client can show progress along
			// the route.
			foreach (var d in v.deliveries)
				deliveries.Add(JNode.Object().Set("fromTag", d.fromTag).Set("items", d.items)
					.Set("secondsLeft", d.secondsLeft).Set("state", d.state)
					.Set("toPost", d.toPost ?? "")
					.Set("waitReason", d.waitReason ?? "")
					.Set("toPostUser", d.toPostUser).Set("toPostId", (long)d.toPostId)
					.Set("duration", d.duration)
					.Set("routeKnown", d.routeKnown)
					.Set("fromX", d.fromX).Set("fromZ", d.fromZ)
					.Set("toX", d.toX).Set("toZ", d.toZ)
					.Set("note", d.note ?? ""));
			var ally = JNode.Array();
			foreach (var a in v.allyOffers)
				ally.Add(JNode.Object().Set("tag", a.tag).Set("name", a.name)
					.Set("incoming", a.incoming));
			var online = JNode.Array();
			foreach (var p in v.onlinePlayers)
				online.Add(JNode.Object().Set("id", p.id).Set("name", p.name).Set("clanTag", p.clanTag));
			var moshpits = JNode.Array();
			foreach (var m in v.moshpits)
				moshpits.Add(JNode.Object().Set("id", m.id ?? "").Set("name", m.name ?? "")
					.Set("x", m.x).Set("y", m.y).Set("z", m.z));
			var portals = JNode.Array();
			// Clan portals keep a yaw and a place label along with their position.
			foreach (var q in v.clanPortals)
				portals.Add(JNode.Object().Set("user", q.user).Set("id", (long)q.id)
					.Set("x", q.x).Set("y", q.y).Set("z", q.z).Set("yaw", q.yaw)
					.Set("place", q.place ?? ""));
			var keepOut = JNode.Array();
			// keepAway points are sent as x and z only.
			foreach (var k in v.keepAway)
				keepOut.Add(JNode.Object().Set("x", k.x).Set("z", k.z));
			var battlesArr = JNode.Array();
			foreach (var b in v.battles)
				battlesArr.Add(JNode.Object().Set("id", b.id ?? "").Set("moshpitId", b.moshpitId ?? "")
					.Set("moshpitName", b.moshpitName ?? "").Set("x", b.x).Set("z", b.z)
					.Set("opponentId", b.opponentId).Set("opponentName", b.opponentName ?? "")
					.Set("outgoing", b.outgoing).Set("state", b.state).Set("secondsLeft", b.secondsLeft)
					.Set("meReady", b.meReady).Set("themReady", b.themReady));
			var battleLog = JNode.Array();
			foreach (var l in v.battleLog)
				battleLog.Add(JNode.Object().Set("at", l.at).Set("opponentName", l.opponentName ?? "")
					.Set("moshpitName", l.moshpitName ?? "").Set("outgoing", l.outgoing)
					.Set("outcome", l.outcome).Set("won", l.won).Set("byMe", l.byMe));
			var raidsArr = JNode.Array();
			// Each raid carries its own counts and a countsVisible flag, so the client shows them
			// only when that flag allows.
			foreach (var d in v.raids)
				raidsArr.Add(JNode.Object().Set("id", d.id).Set("otherTag", d.otherTag)
					.Set("weAreAttacker", d.weAreAttacker).Set("state", d.state)
					.Set("secondsLeft", d.secondsLeft)
					.Set("attackerTag", d.attackerTag ?? "").Set("defenderTag", d.defenderTag ?? "")
					.Set("wardX", d.wardX).Set("wardZ", d.wardZ)
					.Set("captureProgress", d.captureProgress).Set("captureTotal", d.captureTotal)
					.Set("captureState", d.captureState).Set("viewerSide", d.viewerSide)
					.Set("countsVisible", d.countsVisible)
					.Set("attackers", d.attackers).Set("defenders", d.defenders)
					.Set("contested", d.contested)
					.Set("onOutpost", d.onOutpost)
					.Set("shieldSecondsLeft", d.shieldSecondsLeft));
			var raidTargetsArr = JNode.Array();
			// Raid targets and allied wards are written with the same keys, and ReadState reads
			// both into UiRaidTarget.
			foreach (var t in v.raidTargets)
				raidTargetsArr.Add(JNode.Object().Set("tag", t.tag ?? "").Set("name", t.name ?? "")
					.Set("wardUser", t.wardUser).Set("wardId", (long)t.wardId)
					.Set("label", t.label ?? "").Set("defenderPresent", t.defenderPresent)
					.Set("protectionLeft", t.protectionLeft)
					.Set("wardName", t.wardName ?? "")
					.Set("onOutpost", t.onOutpost)
					.Set("x", t.x).Set("z", t.z));
			var claimsArr = JNode.Array();
			foreach (var c in v.claims)
				claimsArr.Add(JNode.Object().Set("wardUser", c.wardUser).Set("wardId", (long)c.wardId)
					.Set("clanId", c.clanId ?? "").Set("x", c.x).Set("z", c.z));
			var outpostsArr = JNode.Array();
			foreach (var o in v.outposts)
				outpostsArr.Add(JNode.Object().Set("flagUser", o.flagUser).Set("flagId", (long)o.flagId)
					.Set("uid", o.uid)
					.Set("clanId", o.clanId ?? "").Set("x", o.x).Set("z", o.z)
					.Set("pieces", o.pieces).Set("name", o.name ?? ""));
			var wardsArr = JNode.Array();
			foreach (var w in v.ownWards)
				wardsArr.Add(JNode.Object().Set("wardUser", w.wardUser).Set("wardId", (long)w.wardId)
					.Set("x", w.x).Set("z", w.z).Set("name", w.name ?? "")
					.Set("uid", w.uid).Set("feathers", w.feathers));
			var ravensArr = JNode.Array();
			foreach (var o in v.ravens)
				ravensArr.Add(JNode.Object().Set("slot", o.slot).Set("state", o.state)
					.Set("originX", o.originX).Set("originZ", o.originZ)
					.Set("destX", o.destX).Set("destZ", o.destZ)
					.Set("duration", o.duration).Set("secondsLeft", o.secondsLeft)
					.Set("found", o.found).Set("radius", o.radius));
			var alliedWardsArr = JNode.Array();
			foreach (var t in v.alliedWards)
				alliedWardsArr.Add(JNode.Object().Set("tag", t.tag ?? "").Set("name", t.name ?? "")
					.Set("wardName", t.wardName ?? "")
					.Set("wardUser", t.wardUser).Set("wardId", (long)t.wardId)
					.Set("label", t.label ?? "").Set("onOutpost", t.onOutpost)
					.Set("x", t.x).Set("z", t.z));
			var closedArr = JNode.Array();
			foreach (var c in v.closedPortals)
				closedArr.Add(JNode.Object().Set("user", c.user).Set("id", (long)c.id));
			var inviteArr = JNode.Array();
			// Invitations send only a tag and a name; ReadState marks each one as incoming.
			foreach (var c in v.invitations)
				inviteArr.Add(JNode.Object().Set("tag", c.tag ?? "").Set("name", c.name ?? ""));
			// The clan's own posts and its allies' posts share one writer and one reader.
			var postsArr = UiPostArray(v.tradePosts);
			var allyPostsArr = UiPostArray(v.allyPosts);
			// The key names here must match those ReadState reads; any key it does not find falls
			// back to its default without an error.
			return JNode.Object()
				.Set("allyPosts", allyPostsArr)
				.Set("raids", raidsArr).Set("canDeclareRaid", v.canDeclareRaid)
				.Set("firstRaidLeaderOnly", v.firstRaidLeaderOnly)
				.Set("raidCooldownLeft", v.raidCooldownLeft)
				.Set("clanId", v.clanId).Set("myRank", v.myRank)
				.Set("meCombatant", v.meCombatant)
				.Set("tradePosts", postsArr).Set("maxTradePosts", v.maxTradePosts)
				.Set("raidTargets", raidTargetsArr).Set("claims", claimsArr)
				.Set("outposts", outpostsArr).Set("ownWards", wardsArr)
				.Set("ravens", ravensArr).Set("ravenSlots", v.ravenSlots)
				.Set("maxClanWards", v.maxClanWards)
				.Set("alliedWards", alliedWardsArr).Set("invitations", inviteArr)
				.Set("closedPortals", closedArr)
				.Set("ravenRadii", v.ravenRadii ?? "")
				.Set("ravenCostMultipliers", v.ravenCostMultipliers ?? "")
				.Set("ravenFeathersPerKm", v.ravenFeathersPerKm)
				.Set("ravenSecondsPerKm", v.ravenSecondsPerKm)
				.Set("ravenFeatherItem", v.ravenFeatherItem ?? "")
				.Set("discordEnabled", v.discordEnabled)
				.Set("discordLinkedName", v.discordLinkedName ?? "")
				.Set("raidLog", RaidLogArray(v.raidLog))
				.Set("tradeLog", TradeLogArray(v.tradeLog))
				.Set("routes", routes).Set("offers", offers).Set("deliveries", deliveries)
				.Set("allyOffers", ally)
				.Set("relicsKnown", v.relicsKnown)
				.Set("relics", RelicArray(v.relics)).Set("bosses", BossArray(v.bosses))
				.Set("bossKills", KillArray(v.bossKills))
				.Set("relicAuthorized", StringArray(v.relicAuthorized))
				.Set("onlinePlayers", online)
				.Set("moshpits", moshpits)
				.Set("battles", battlesArr)
				.Set("battleLog", battleLog)
				.Set("honours", HonoursNode(v.honours))
				.Set("leaderboardSent", v.leaderboardSent)
				.Set("leaderboardTotal", v.leaderboardTotal)
				.Set("leaderboard", LeaderboardArray(v.leaderboard))
				.Set("renown", RenownNode(v.renown))
				.Set("hasTable", v.hasTable)
				.Set("clansWithTable", StringArray(v.clansWithTable))
				.Set("wagerLedgerReady", v.wagerLedgerReady)
				.Set("tableChest", StackArray(v.tableChest))
				.Set("tableWinnings", StackArray(v.tableWinnings))
				.Set("tableRefundStatus", v.tableRefundStatus)
				.Set("clanBattle", ClanBattleNode(v.clanBattle))
				.Set("clanBattleLog", ClanBattleLogArray(v.clanBattleLog))
				.Set("clanBoardSent", v.clanBoardSent)
				.Set("clanBoardTotal", v.clanBoardTotal)
				.Set("clanBoard", ClanBoardArray(v.clanBoard))
				.Set("seasonArchiveSent", v.seasonArchiveSent)
				.Set("seasonArchive", SeasonArray(v.seasonArchive))
				.Set("moderCredit", v.moderCredit)
				.Set("clanPortals", portals)
				.Set("keepAway", keepOut)
				.Set("hacksilver", v.hacksilver)
				.Set("storeRavens", v.storeRavens)
				.Set("storeTradePosts", v.storeTradePosts)
				.Set("trinketsWaiting", StringArray(v.trinketsWaiting))
				.Set("age", v.age)
				.Set("gold", v.gold)
				.Set("coinsWaiting", v.coinsWaiting)
				.Set("deeds", UiDeedArray(v.deeds))
				.Set("kitsWaiting", StringArray(v.kitsWaiting))
				.Set("handOversOpen", StringArray(v.handOversOpen))
				.Set("economyPaused", v.economyPaused)
				.ToJson();
		}

		// The clan battle as one nested object; no battle is sent as an empty id.
		private static JNode ClanBattleNode(UiClanBattle b)
		{
			// With no battle, an object whose id is "" is sent; ReadClanBattle turns an empty id
			// back into null, so a null battle survives the round trip.
			if (b == null) return JNode.Object().Set("id", "");
			return JNode.Object()
				.Set("id", b.id ?? "")
				.Set("theirTag", b.theirTag ?? "")
				.Set("outgoing", b.outgoing)
				.Set("state", b.state)
				.Set("rosterSize", b.rosterSize)
				.Set("secondsLeft", b.secondsLeft)
				.Set("weReady", b.weReady)
				.Set("theyReady", b.theyReady)
				.Set("theyWagered", b.theyWagered)
				.Set("ourWager", StackArray(b.ourWager))
				.Set("theirWager", StackArray(b.theirWager))
				.Set("ourKills", b.ourKills)
				.Set("theirKills", b.theirKills)
				.Set("ageName", b.ageName ?? "")
				.Set("fieldX", b.fieldX).Set("fieldY", b.fieldY).Set("fieldZ", b.fieldZ)
				.Set("fieldRadius", b.fieldRadius)
				.Set("meFighting", b.meFighting)
				.Set("arrivalPending", b.arrivalPending)
				.Set("inventoryPending", b.inventoryPending)
				.Set("ourRoster", StringArray(b.ourRoster))
				.Set("fighterIds", LongArray(b.fighterIds));
		}

		private static UiClanBattle ReadClanBattle(JNode n)
		{
			// A missing node or an empty id gives null, matching the placeholder ClanBattleNode
			// writes.
			if (n == null || string.IsNullOrEmpty(n.Str("id", ""))) return null;
			return new UiClanBattle
			{
				id = n.Str("id", ""),
				theirTag = n.Str("theirTag", ""),
				outgoing = n.Bool("outgoing", false),
				state = n.Int("state", 0),
				rosterSize = n.Int("rosterSize", 1),
				secondsLeft = n.Long("secondsLeft", 0),
				weReady = n.Bool("weReady", false),
				theyReady = n.Bool("theyReady", false),
				theyWagered = n.Bool("theyWagered", false),
				ourWager = ReadStacks(n.GetArray("ourWager")),
				theirWager = ReadStacks(n.GetArray("theirWager")),
				ourKills = n.Int("ourKills", 0),
				theirKills = n.Int("theirKills", 0),
				ageName = n.Str("ageName", ""),
				fieldX = n.Float("fieldX", 0f),
				fieldY = n.Float("fieldY", 0f),
				fieldZ = n.Float("fieldZ", 0f),
				fieldRadius = n.Float("fieldRadius", 0f),
				meFighting = n.Bool("meFighting", false),
				arrivalPending = n.Bool("arrivalPending", false),
				inventoryPending = n.Bool("inventoryPending", false),
				ourRoster = ReadStrings(n.GetArray("ourRoster")),
				fighterIds = ReadLongs(n.GetArray("fighterIds")),
			};
		}

		private static JNode ClanBattleLogArray(List<UiClanBattleLog> log)
		{
			var a = JNode.Array();
			// A null log is written as an empty array.
			if (log == null) return a;
			foreach (var l in log)
				a.Add(JNode.Object()
					.Set("at", l.at).Set("theirTag", l.theirTag ?? "")
					.Set("outgoing", l.outgoing).Set("won", l.won)
					.Set("outcome", l.outcome)
					.Set("ourKills", l.ourKills).Set("theirKills", l.theirKills));
			return a;
		}

		private static JNode UiPostArray(List<UiTradePost> posts)
		{
			var a = JNode.Array();
			// Each post sends both its stacked contents and its grid cells.
			foreach (var p in posts)
				a.Add(JNode.Object()
					.Set("name", p.name ?? "").Set("zdoUser", p.zdoUser).Set("zdoId", (long)p.zdoId)
					.Set("x", p.x).Set("z", p.z)
					.Set("ownerTag", p.ownerTag ?? "")
					.Set("width", p.width).Set("height", p.height)
					.Set("missing", p.missing).Set("locked", p.locked)
					.Set("contents", StackArray(p.contents))
					.Set("cells", CellArray(p.cells)));
			return a;
		}

		private static JNode RelicArray(List<UiRelic> list)
		{
			var a = JNode.Array();
			// Each relic goes out with its holder, protection time and position.
			foreach (var r in list)
				a.Add(JNode.Object().Set("key", r.key ?? "").Set("exists", r.exists)
					.Set("sourceBoss", r.sourceBoss ?? "").Set("lifecycle", r.lifecycle)
					.Set("place", r.place).Set("holderName", r.holderName ?? "")
					.Set("holderId", r.holderId).Set("protectionLeft", r.protectionLeft)
					.Set("x", r.x).Set("z", r.z));
			return a;
		}

		private static JNode BossArray(List<UiBoss> list)
		{
			var a = JNode.Array();
			// Each boss entry sends both cooldown timers and the spawn names.
			foreach (var b in list)
				a.Add(JNode.Object().Set("key", b.key ?? "").Set("name", b.name ?? "")
					.Set("enabled", b.enabled).Set("biome", b.biome ?? "")
					.Set("min", b.min).Set("max", b.max)
					.Set("military", b.military ?? "").Set("economic", b.economic ?? "")
					.Set("militarySeconds", b.militarySeconds)
					.Set("economicSeconds", b.economicSeconds)
					.Set("cooldownLeft", b.cooldownLeft));
			return a;
		}

		private static JNode KillArray(List<UiBossKill> list)
		{
			var a = JNode.Array();
			// Kill history mirrors the store's BossKillRecord fields, minus the id.
			foreach (var k in list)
				a.Add(JNode.Object().Set("at", k.at).Set("day", k.day)
					.Set("boss", k.boss ?? "").Set("present", k.present ?? "")
					.Set("destination", k.destination ?? "").Set("military", k.military ?? "")
					.Set("militarySpawned", k.militarySpawned)
					.Set("economic", k.economic ?? "").Set("economicSpawned", k.economicSpawned)
					.Set("outcome", k.outcome ?? ""));
			return a;
		}

		private static JNode RaidLogArray(List<UiRaidLog> list)
		{
			var a = JNode.Array();
			// Log entries send attack as a flag instead of both clan ids.
			foreach (var l in list)
				a.Add(JNode.Object().Set("at", l.at).Set("attack", l.attack)
					.Set("otherTag", l.otherTag ?? "").Set("result", l.result)
					.Set("wardName", l.wardName ?? "")
					.Set("startedByName", l.startedByName ?? "")
					.Set("onOutpost", l.onOutpost));
			return a;
		}

		private static JNode TradeLogArray(List<UiTradeLog> list)
		{
			var a = JNode.Array();
			// Trade log entries are sent as written in the store.
			foreach (var l in list)
				a.Add(JNode.Object().Set("at", l.at).Set("kind", l.kind ?? "")
					.Set("otherTag", l.otherTag ?? "").Set("text", l.text ?? ""));
			return a;
		}

		// Previously seen wards.
		private static JNode KnownArray(List<KnownWard> list)
		{
			var a = JNode.Array();
			// A null list is written as an empty array.
			if (list == null) return a;
			foreach (var k in list)
				a.Add(JNode.Object().Set("wardUser", k.wardUser).Set("wardId", (long)k.wardId)
					.Set("clanId", k.clanId ?? "").Set("x", k.x).Set("z", k.z)
					.Set("discoveredAt", k.discoveredAt).Set("onOutpost", k.onOutpost));
			return a;
		}

		private static List<KnownWard> ReadKnown(JNode arr)
		{
			var list = new List<KnownWard>();
			// The array node is iterated directly; a missing key here relies on what GetArray
			// returns.
			foreach (var n in arr.Items)
				list.Add(new KnownWard
				{
					wardUser = n.Long("wardUser", 0), wardId = (uint)n.Long("wardId", 0),
					clanId = n.Str("clanId", ""), x = n.Float("x", 0), z = n.Float("z", 0),
					discoveredAt = n.Long("discoveredAt", 0), onOutpost = n.Bool("onOutpost", false)
				});
			return list;
		}

		// The grid cells of a trade post's contents.
		private static JNode CellArray(List<ItemCell> cells)
		{
			var a = JNode.Array();
			if (cells == null) return a;
			// Cells are written with their grid position, prefab and amount.
			foreach (var c in cells)
				a.Add(JNode.Object().Set("x", c.x).Set("y", c.y)
					.Set("prefab", c.prefab ?? "").Set("amount", c.amount));
			return a;
		}

		private static List<ItemCell> ReadCells(JNode arr)
		{
			var list = new List<ItemCell>();
			// Each cell's position falls back to 0 and its prefab to "".
			foreach (var n in arr.Items)
				list.Add(new ItemCell { x = n.Int("x", 0), y = n.Int("y", 0),
					prefab = n.Str("prefab", ""), amount = n.Int("amount", 0) });
			return list;
		}

		private static void ReadUiPosts(JNode arr, List<UiTradePost> into)
		{
			// Posts are appended to the list passed in, so the view's own list is filled in place.
			foreach (var n in arr.Items)
				into.Add(new UiTradePost
				{
					name = n.Str("name", ""),
					zdoUser = n.Long("zdoUser", 0), zdoId = (uint)n.Long("zdoId", 0),
					x = n.Int("x", 0), z = n.Int("z", 0),
					ownerTag = n.Str("ownerTag", ""),
					width = n.Int("width", 8), height = n.Int("height", 4),
					missing = n.Bool("missing", false), locked = n.Bool("locked", false),
					contents = ReadStacks(n.GetArray("contents")),
					cells = ReadCells(n.GetArray("cells"))
				});
		}

		public static ClanStateView ReadState(string json)
		{
			var v = new ClanStateView();
			JNode root = JNode.Parse(json);
			// Anything other than a JSON object returns null.
			if (root == null || !root.IsObject) return null;
			v.clanId = root.Str("clanId", "");
			v.myRank = root.Int("myRank", 0);
			v.meCombatant = root.Bool("meCombatant", false);
			v.maxTradePosts = root.Int("maxTradePosts", 0);
			// Both post lists are filled in place through ReadUiPosts.
			ReadUiPosts(root.GetArray("tradePosts"), v.tradePosts);
			ReadUiPosts(root.GetArray("allyPosts"), v.allyPosts);
			foreach (var n in root.GetArray("raidTargets").Items)
				v.raidTargets.Add(new UiRaidTarget
				{
					tag = n.Str("tag", ""), name = n.Str("name", ""),
					wardUser = n.Long("wardUser", 0), wardId = (uint)n.Long("wardId", 0),
					label = n.Str("label", ""),
					defenderPresent = n.Bool("defenderPresent", false),
					protectionLeft = n.Long("protectionLeft", 0),
					wardName = n.Str("wardName", ""),
					onOutpost = n.Bool("onOutpost", false),
					x = n.Int("x", 0), z = n.Int("z", 0)
				});
			foreach (var n in root.GetArray("routes").Items)
				v.routes.Add(new UiRoute { tag = n.Str("tag", ""), distance = n.Int("distance", 0),
					etaSeconds = n.Int("etaSeconds", 0) });
			foreach (var n in root.GetArray("offers").Items)
				v.offers.Add(new UiOffer { id = n.Str("id", ""),
					otherTag = n.Str("otherTag", ""), incoming = n.Bool("incoming", false),
					give = n.Str("give", ""), want = n.Str("want", ""),
					countered = n.Bool("countered", false),
					counterWant = n.Str("counterWant", ""),
					counteredByName = n.Str("counteredByName", ""),
					mineToAnswer = n.Bool("mineToAnswer", false),
					inventoryPending = n.Bool("inventoryPending", false) });
			foreach (var n in root.GetArray("deliveries").Items)
				v.deliveries.Add(new UiDelivery { fromTag = n.Str("fromTag", ""),
					items = n.Str("items", ""), secondsLeft = n.Long("secondsLeft", 0),
					state = n.Int("state", 0),
					toPost = n.Str("toPost", ""),
					toPostUser = n.Long("toPostUser", 0), toPostId = (uint)n.Long("toPostId", 0),
					duration = n.Long("duration", 0),
					routeKnown = n.Bool("routeKnown", false),
					fromX = n.Float("fromX", 0), fromZ = n.Float("fromZ", 0),
					toX = n.Float("toX", 0), toZ = n.Float("toZ", 0),
					waitReason = n.Str("waitReason", ""), note = n.Str("note", "") });
			foreach (var n in root.GetArray("allyOffers").Items)
				v.allyOffers.Add(new UiAllyOffer { tag = n.Str("tag", ""), name = n.Str("name", ""),
					incoming = n.Bool("incoming", false) });
			v.canDeclareRaid = root.Bool("canDeclareRaid", false);
			v.firstRaidLeaderOnly = root.Bool("firstRaidLeaderOnly", false);
			v.raidCooldownLeft = root.Long("raidCooldownLeft", 0);
			foreach (var n in root.GetArray("raids").Items)
				v.raids.Add(new UiRaid { id = n.Str("id", ""), otherTag = n.Str("otherTag", ""),
					weAreAttacker = n.Bool("weAreAttacker", false), state = n.Int("state", 0),
					secondsLeft = n.Long("secondsLeft", 0),
					attackerTag = n.Str("attackerTag", ""),
					defenderTag = n.Str("defenderTag", ""),
					wardX = n.Int("wardX", 0), wardZ = n.Int("wardZ", 0),
					captureProgress = n.Float("captureProgress", 0),
					captureTotal = n.Float("captureTotal", 0),
					captureState = n.Int("captureState", 0),
					viewerSide = n.Int("viewerSide", 0),
					countsVisible = n.Bool("countsVisible", false),
					attackers = n.Int("attackers", 0), defenders = n.Int("defenders", 0),
					contested = n.Bool("contested", false),
					onOutpost = n.Bool("onOutpost", false),
					shieldSecondsLeft = n.Int("shieldSecondsLeft", 0) });
			foreach (var n in root.GetArray("alliedWards").Items)
				v.alliedWards.Add(new UiRaidTarget { tag = n.Str("tag", ""),
					name = n.Str("name", ""), wardName = n.Str("wardName", ""),
					wardUser = n.Long("wardUser", 0), wardId = (uint)n.Long("wardId", 0),
					label = n.Str("label", ""), onOutpost = n.Bool("onOutpost", false),
					x = n.Int("x", 0), z = n.Int("z", 0) });
			foreach (var n in root.GetArray("closedPortals").Items)
				v.closedPortals.Add(new UiPortal { user = n.Long("user", 0), id = (uint)n.Long("id", 0) });
			foreach (var n in root.GetArray("invitations").Items)
				v.invitations.Add(new UiAllyOffer { tag = n.Str("tag", ""), name = n.Str("name", ""),
					incoming = true });
			foreach (var n in root.GetArray("claims").Items)
				v.claims.Add(new SyncClaim
				{
					wardUser = n.Long("wardUser", 0),
					wardId = (uint)n.Long("wardId", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					z = n.Float("z", 0)
				});
			foreach (var n in root.GetArray("outposts").Items)
				v.outposts.Add(new SyncOutpost
				{
					flagUser = n.Long("flagUser", 0),
					flagId = (uint)n.Long("flagId", 0),
					uid = n.Long("uid", 0),
					clanId = n.Str("clanId", ""),
					x = n.Float("x", 0),
					z = n.Float("z", 0),
					pieces = n.Int("pieces", 0),
					name = n.Str("name", "")
				});
			foreach (var n in root.GetArray("ownWards").Items)
				v.ownWards.Add(new UiWard
				{
					name = n.Str("name", ""), uid = n.Long("uid", 0),
					feathers = n.Int("feathers", 0),
					wardUser = n.Long("wardUser", 0), wardId = (uint)n.Long("wardId", 0),
					x = n.Int("x", 0), z = n.Int("z", 0)
				});
			foreach (var n in root.GetArray("ravens").Items)
				v.ravens.Add(new UiRaven
				{
					slot = n.Int("slot", 0), state = n.Int("state", 0),
					originX = n.Int("originX", 0), originZ = n.Int("originZ", 0),
					destX = n.Int("destX", 0), destZ = n.Int("destZ", 0),
					duration = n.Long("duration", 0), secondsLeft = n.Long("secondsLeft", 0),
					found = n.Int("found", 0), radius = n.Int("radius", 0)
				});
			// ravenSlots and maxClanWards fall back to 3 when the host omits them.
			v.ravenSlots = root.Int("ravenSlots", 3);
			v.hacksilver = root.Long("hacksilver", 0);
			v.storeRavens = root.Int("storeRavens", 0);
			v.storeTradePosts = root.Int("storeTradePosts", 0);
			v.trinketsWaiting = ReadStrings(root.GetArray("trinketsWaiting"));
			// Age, gold and coins are clamped the same way the store loader clamps them.
			v.age = ClanAges.Clamp(root.Int("age", 0));
			v.gold = System.Math.Max(0, root.Long("gold", 0));
			v.coinsWaiting = System.Math.Max(0, root.Int("coinsWaiting", 0));
			v.deeds = ReadUiDeeds(root.GetArray("deeds"));
			v.kitsWaiting = ReadStrings(root.GetArray("kitsWaiting"));
			v.handOversOpen = ReadStrings(root.GetArray("handOversOpen"));
			v.economyPaused = root.Bool("economyPaused", false);
			v.maxClanWards = root.Int("maxClanWards", 3);
			// These raven fallbacks are the same strings and numbers ReadSnapshot uses for its
			// config.
			v.ravenRadii = root.Str("ravenRadii", "250,500,1000");
			v.ravenCostMultipliers = root.Str("ravenCostMultipliers", "1,1.25,1.5");
			v.ravenFeathersPerKm = root.Float("ravenFeathersPerKm", 10f);
			v.ravenSecondsPerKm = root.Float("ravenSecondsPerKm", 300f);
			v.ravenFeatherItem = root.Str("ravenFeatherItem", "Feathers");
			v.discordEnabled = root.Bool("discordEnabled", false);
			v.discordLinkedName = root.Str("discordLinkedName", "");
			// The writer sends "" for a null linked name, and an empty value is turned back into
			// null, so null survives the round trip.
			if (v.discordLinkedName.Length == 0) v.discordLinkedName = null;
			foreach (var n in root.GetArray("raidLog").Items)
			{
				v.raidLog.Add(new UiRaidLog
				{
					at = n.Long("at", 0), attack = n.Bool("attack", false),
					otherTag = n.Str("otherTag", ""), result = n.Int("result", 0),
					wardName = n.Str("wardName", ""),
					startedByName = n.Str("startedByName", ""),
					onOutpost = n.Bool("onOutpost", false)
				});
			}
			foreach (var n in root.GetArray("tradeLog").Items)
				v.tradeLog.Add(new UiTradeLog
				{
					at = n.Long("at", 0), kind = n.Str("kind", ""),
					otherTag = n.Str("otherTag", ""), text = n.Str("text", "")
				});
			// Relics, bosses and the boss kill history.
			v.relicsKnown = root.Bool("relicsKnown", false);
			foreach (var n in root.GetArray("relics").Items)
				v.relics.Add(new UiRelic
				{
					key = n.Str("key", ""), exists = n.Bool("exists", false),
					sourceBoss = n.Str("sourceBoss", ""), lifecycle = n.Int("lifecycle", 0),
					place = n.Int("place", 0),
					holderName = n.Str("holderName", ""), holderId = n.Long("holderId", 0),
					protectionLeft = n.Long("protectionLeft", 0),
					x = n.Int("x", 0), z = n.Int("z", 0)
				});
			foreach (var n in root.GetArray("bosses").Items)
				v.bosses.Add(new UiBoss
				{
					key = n.Str("key", ""), name = n.Str("name", ""), enabled = n.Bool("enabled", false),
					biome = n.Str("biome", ""), min = n.Int("min", 0), max = n.Int("max", 0),
					military = n.Str("military", ""), economic = n.Str("economic", ""),
					militarySeconds = n.Long("militarySeconds", 0),
					economicSeconds = n.Long("economicSeconds", 0),
					cooldownLeft = n.Long("cooldownLeft", 0)
				});
			foreach (var n in root.GetArray("bossKills").Items)
				v.bossKills.Add(new UiBossKill
				{
					at = n.Long("at", 0), day = n.Int("day", 0), boss = n.Str("boss", ""),
					present = n.Str("present", ""), destination = n.Str("destination", ""),
					military = n.Str("military", ""),
					militarySpawned = n.Bool("militarySpawned", false),
					economic = n.Str("economic", ""),
					economicSpawned = n.Bool("economicSpawned", false),
					outcome = n.Str("outcome", "")
				});
			v.relicAuthorized = ReadStrings(root.GetArray("relicAuthorized"));
			v.hasTable = root.Bool("hasTable", false);
			v.clansWithTable = ReadStrings(root.GetArray("clansWithTable"));
			// False when the host does not send the key.
			v.wagerLedgerReady = root.Bool("wagerLedgerReady", false);
			v.tableChest = ReadStacks(root.GetArray("tableChest"));
			v.tableWinnings = ReadStacks(root.GetArray("tableWinnings"));
			v.tableRefundStatus = root.Str("tableRefundStatus", "");
			// ReadClanBattle returns null for the empty-id placeholder.
			v.clanBattle = ReadClanBattle(root.Get("clanBattle"));
			foreach (var n in root.GetArray("clanBattleLog").Items)
				v.clanBattleLog.Add(new UiClanBattleLog
				{
					at = n.Long("at", 0), theirTag = n.Str("theirTag", ""),
					outgoing = n.Bool("outgoing", false), won = n.Bool("won", false),
					outcome = n.Int("outcome", 0),
					ourKills = n.Int("ourKills", 0), theirKills = n.Int("theirKills", 0)
				});
			foreach (var n in root.GetArray("onlinePlayers").Items)
				v.onlinePlayers.Add(new UiPlayer
				{
					id = n.Long("id", 0), name = n.Str("name", ""), clanTag = n.Str("clanTag", "")
				});
			foreach (var n in root.GetArray("moshpits").Items)
				v.moshpits.Add(new UiMoshpit
				{
					id = n.Str("id", ""), name = n.Str("name", ""),
					x = n.Float("x", 0), y = n.Float("y", 0), z = n.Float("z", 0)
				});
			foreach (var n in root.GetArray("clanPortals").Items)
				v.clanPortals.Add(new UiClanPortal
				{
					user = n.Long("user", 0), id = (uint)n.Long("id", 0),
					x = n.Float("x", 0), y = n.Float("y", 0), z = n.Float("z", 0),
					yaw = n.Float("yaw", 0), place = n.Str("place", "")
				});
			foreach (var n in root.GetArray("battles").Items)
				v.battles.Add(new UiBattle
				{
					id = n.Str("id", ""), moshpitId = n.Str("moshpitId", ""),
					moshpitName = n.Str("moshpitName", ""),
					x = n.Float("x", 0), z = n.Float("z", 0),
					opponentId = n.Long("opponentId", 0),
					opponentName = n.Str("opponentName", ""),
					outgoing = n.Bool("outgoing", false), state = n.Int("state", 0),
					secondsLeft = n.Long("secondsLeft", 0),
					meReady = n.Bool("meReady", false), themReady = n.Bool("themReady", false)
				});
			foreach (var n in root.GetArray("battleLog").Items)
				v.battleLog.Add(new UiBattleLog
				{
					at = n.Long("at", 0), opponentName = n.Str("opponentName", ""),
					moshpitName = n.Str("moshpitName", ""), outgoing = n.Bool("outgoing", false),
					outcome = n.Int("outcome", 0), won = n.Bool("won", false), byMe = n.Bool("byMe", false)
				});
			// HonoursNode writes JSON null when there are no honours; ReadHonours turns anything
			// other than an object back into null.
			v.honours = ReadHonours(root.Get("honours"));
			v.leaderboardSent = root.Bool("leaderboardSent", false);
			v.leaderboardTotal = root.Int("leaderboardTotal", 0);
			foreach (var n in root.GetArray("leaderboard").Items)
				v.leaderboard.Add(new UiLeaderRow
				{
					rank = n.Int("rank", 0), playerId = n.Long("playerId", 0), name = n.Str("name", ""),
					qualifyingWins = n.Int("qualifyingWins", 0), careerWins = n.Int("careerWins", 0),
					losses = n.Int("losses", 0), streak = n.Int("streak", 0),
					bestStreak = n.Int("bestStreak", 0), milestone = n.Str("milestone", "")
				});
			JNode renownNode = root.Get("renown");
			// Renown is set only when an object is present; otherwise v.renown stays as the new
			// view holds it.
			if (renownNode != null && renownNode.IsObject)
				v.renown = new UiRenown { renown = renownNode.Int("renown", 0), rank = renownNode.Int("rank", 0),
					running = renownNode.Bool("running", false), bonus = renownNode.Int("bonus", 0) };
			v.clanBoardSent = root.Bool("clanBoardSent", false);
			v.seasonArchiveSent = root.Bool("seasonArchiveSent", false);
			v.clanBoardTotal = root.Int("clanBoardTotal", 0);
			foreach (var n in root.GetArray("clanBoard").Items)
				v.clanBoard.Add(new UiClanRow { rank = n.Int("rank", 0), clanId = n.Str("clanId", ""),
					tag = n.Str("tag", ""), name = n.Str("name", ""), colourId = n.Int("colourId", 0),
					renown = n.Int("renown", 0),
					raidsWon = n.Int("raidsWon", 0), raidsHeld = n.Int("raidsHeld", 0),
					relicHours = n.Int("relicHours", 0),
					battlesWon = n.Int("battlesWon", 0), bonus = n.Int("bonus", 0),
					crown = n.Bool("crown", false), placed = n.Bool("placed", false) });
			foreach (var n in root.GetArray("seasonArchive").Items)
				v.seasonArchive.Add(new UiSeason { season = n.Int("season", 0),
					endedAt = n.Long("endedAt", 0), championStreak = n.Int("championStreak", 0),
					standings = ReadStandings(n.GetArray("standings")) });
			// In the view, moderCredit is a single flag rather than the store's list of ids.
			v.moderCredit = root.Bool("moderCredit", false);
			// keepAway points read only x and z.
			foreach (var n in root.GetArray("keepAway").Items)
				v.keepAway.Add(new SyncPoint { x = n.Float("x", 0), z = n.Float("z", 0) });
			return v;
		}

		private static JNode HonoursNode(UiHonours h)
		{
			// A null value is written as JSON null, not an empty object, so the reader can return
			// null for it.
			if (h == null) return JNode.Null();
			return JNode.Object().Set("careerWins", h.careerWins).Set("qualifyingWins", h.qualifyingWins)
				.Set("losses", h.losses).Set("battles", h.battles).Set("streak", h.streak)
				.Set("bestStreak", h.bestStreak).Set("beaten", h.beaten).Set("rank", h.rank)
				.Set("milestones", StringArray(h.milestones));
		}

		private static UiHonours ReadHonours(JNode n)
		{
			if (n == null || !n.IsObject) return null;
			return new UiHonours { careerWins = n.Int("careerWins", 0),
				qualifyingWins = n.Int("qualifyingWins", 0), losses = n.Int("losses", 0),
				battles = n.Int("battles", 0), streak = n.Int("streak", 0),
				bestStreak = n.Int("bestStreak", 0), beaten = n.Int("beaten", 0),
				rank = n.Int("rank", 0), milestones = ReadStrings(n.GetArray("milestones")) };
		}

		private static JNode RenownNode(UiRenown r)
		{
			// Same null rule as HonoursNode.
			if (r == null) return JNode.Null();
			return JNode.Object().Set("renown", r.renown).Set("rank", r.rank)
				.Set("running", r.running).Set("bonus", r.bonus);
		}

		private static JNode ClanBoardArray(List<UiClanRow> rows)
		{
			var arr = JNode.Array();
			// A null list is written as an empty array.
			if (rows == null) return arr;
			foreach (var r in rows)
				arr.Add(JNode.Object().Set("rank", r.rank).Set("clanId", r.clanId ?? "")
					.Set("tag", r.tag ?? "").Set("name", r.name ?? "").Set("colourId", r.colourId)
					.Set("renown", r.renown)
					.Set("raidsWon", r.raidsWon).Set("raidsHeld", r.raidsHeld)
					.Set("relicHours", r.relicHours).Set("battlesWon", r.battlesWon)
					.Set("bonus", r.bonus).Set("crown", r.crown).Set("placed", r.placed));
			return arr;
		}

		private static JNode SeasonArray(List<UiSeason> seasons)
		{
			var arr = JNode.Array();
			// Only the season number, end time, champion streak and standings are sent. Standings
			// reuse StandingArray, and ReadState reads them back with ReadStandings.
			if (seasons == null) return arr;
			foreach (var s in seasons)
				arr.Add(JNode.Object().Set("season", s.season).Set("endedAt", s.endedAt)
					.Set("championStreak", s.championStreak)
					.Set("standings", StandingArray(s.standings)));
			return arr;
		}

		private static JNode LeaderboardArray(List<UiLeaderRow> rows)
		{
			var arr = JNode.Array();
			// A null list is written as an empty array.
			if (rows == null) return arr;
			foreach (var r in rows)
				arr.Add(JNode.Object().Set("rank", r.rank).Set("playerId", r.playerId)
					.Set("name", r.name ?? "").Set("qualifyingWins", r.qualifyingWins)
					.Set("careerWins", r.careerWins).Set("losses", r.losses)
					.Set("streak", r.streak).Set("bestStreak", r.bestStreak)
					.Set("milestone", r.milestone ?? ""));
			return arr;
		}
	}
}
