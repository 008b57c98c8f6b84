/*
 * Serializable model of a clan game: clans and their members, trade posts, routes, offers and
 * shipments, raids and ward claims, ravens, player and clan battles, seasons and renown, store
 * sales, and the flattened "Sync" copies. ClanStore is the root that holds every list, so a save
 * or load moves the whole world state through that one object. Fields typed by an enum are stored
 * as plain ints, and a State or Rank property casts to and from the enum. Helper methods only read
 * or compare fields, find entries by linear search and keep the first match, and change nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ClanWars.Model
{
    // Clan emblems. Id 0 is "no emblem" (the default for a clan that has never set one).
    public static class ClanEmblems
    {
        /// <summary>
        /// IsEmblem rejects this value, so Of returns null for it and NameOf returns "no emblem".
        /// </summary>
        public const int None = 0;

        /// <summary>
        /// Ordered so that position i holds id i + 1, and every lookup indexes with id - 1: id 5
        /// reads All[4], Sleipnir. Inserting or reordering an entry so ids stop running 1, 2, 3 in
        /// step with position would make lookups return the wrong emblem.
        /// </summary>
        public static readonly ClanEmblem[] All = new ClanEmblem[]
        {
            E(1, "fenrir", "Fenrir"),
            E(2, "skoll_hati", "Sköll and Hati"),
            E(3, "huginn_muninn", "Huginn and Muninn"),
            E(4, "hraesvelgr", "Hræsvelgr"),
            E(5, "sleipnir", "Sleipnir"),
            E(6, "gullinbursti", "Gullinbursti"),
            E(7, "tanngrisnir", "Tanngrisnir"),
            E(8, "eikthyrnir", "Eikþyrnir"),
            E(9, "ratatoskr", "Ratatoskr"),
            E(10, "nidhoggr", "Níðhöggr"),
            E(11, "hafgufa", "Hafgufa"),
            E(12, "freyja_cats", "Freyja's cats"),
            E(13, "berserker", "The Berserker"),
            E(14, "ymir", "Ymir"),
            E(15, "surtr", "Surtr"),
            E(16, "hel", "Hel"),
            E(17, "valkyrie", "The Valkyrie"),
            E(18, "troll", "The Troll"),
            E(19, "gungnir", "Gungnir"),
            E(20, "draupnir", "Draupnir"),
            E(21, "jarngreipr", "Járngreipr"),
            E(22, "mistletoe", "Mistletoe"),
            E(23, "hlidskjalf", "Hliðskjálf"),
            E(24, "bifrost", "Bifröst"),
            E(25, "volva", "The Völva"),
            E(26, "anvil", "Brokkr's anvil"),
            E(27, "crossed_axes", "Crossed axes"),
            E(28, "jarl_helm", "The Jarl's helm"),
            E(29, "ran_net", "Rán's net"),
            E(30, "norns", "The Norns"),
        };

        /// <summary>
        /// Because ids run without gaps from 1, this is also the highest valid id (30 with the
        /// table as it stands).
        /// </summary>
        public static int Count
        {
            get
            {
                return All.Length;
            }
        }

        /// <summary>
        /// Builds one table entry; used only by the initializer above.
        /// </summary>
        private static ClanEmblem E(int id, string key, string name)
        {
            return new ClanEmblem { Id = id, Key = key, Name = name };
        }

        /// <summary>
        /// Valid ids are 1 through All.Length inclusive, so 0, negatives and anything past the end
        /// (31 with 30 entries) are rejected.
        /// </summary>
        public static bool IsEmblem(int id)
        {
            return id >= 1 && id <= All.Length;
        }

        // The emblem with this id, or null for 0 and for ids this build doesn't know.
        public static ClanEmblem? Of(int id)
        {
            // The range check has to come first; without it id 0 would index All[-1] and throw.
            if (!IsEmblem(id))
            {
                return null;
            }
            // Ids are 1-based and the array is 0-based: id 1 returns All[0], Fenrir.
            return All[id - 1];
        }

        public static string NameOf(int id)
        {
            // Unknown ids as well as 0 fall back to the same text, so a caller can't tell them
            // apart from the result.
            return IsEmblem(id) ? All[id - 1].Name : "no emblem";
        }

        public static string KeyOf(int id)
        {
            // Unlike NameOf, an invalid id gives null here, so callers must handle null before
            // using the key.
            return IsEmblem(id) ? All[id - 1].Key : null;
        }
    }

    // One bundle of goods.
    [Serializable]
    public class ItemStack
    {
        /// <summary>
        /// The item kind; Matches compares it by string value along with itemData.
        /// </summary>
        public string prefab;
        public int amount;
        // Serialized item data, or null for a plain stack.
        public string itemData;

        /// <summary>
        /// Leaves prefab and itemData null and amount 0.
        /// </summary>
        public ItemStack() { }

        /// <summary>
        /// itemData stays null, which makes this a plain stack.
        /// </summary>
        public ItemStack(string prefab, int amount)
        {
            this.prefab = prefab;
            this.amount = amount;
        }

        /// <summary>
        /// A new object with all three fields copied; strings are immutable, so changing the
        /// clone's fields never alters this stack.
        /// </summary>
        public ItemStack Clone()
        {
            return new ItemStack(prefab, amount) { itemData = itemData };
        }

        /// <summary>The same kind of item as another stack: same prefab and same item data, whatever the amounts.</summary>
        public bool Matches(ItemStack other)
        {
            // String == compares by value, so two stacks with null itemData match, but null and ""
            // do not. Amounts are ignored, so 3 and 7 of the same item match.
            return other != null && prefab == other.prefab && itemData == other.itemData;
        }

        public override string ToString()
        {
            // The amount comes first, then "x " and the prefab, e.g. 3 and "Stone" give "3x
            // Stone"; itemData is left out.
            return amount + "x " + prefab;
        }
    }

    // A stack on a specific grid cell.
    [Serializable]
    public class ItemCell
    {
        /// <summary>
        /// Cell coordinates on the grid; unlike ItemStack, this type carries no item data.
        /// </summary>
        public int x;
        public int y;
        public string prefab;
        public int amount;
    }

    [Serializable]
    public class ClanMember
    {
        public long playerId;
        public string name;
        /// <summary>
        /// Read and write through Rank, which casts this int.
        /// </summary>
        public int rank;       // ClanRank
        public bool combatant;

        public long joinedAt;
        public long lastActiveAt;

        /// <summary>
        /// Compare Clan.ActivityCoverageSeconds, the clan-level counterpart.
        /// </summary>
        public long activityCoveredThrough;
        public List<Deed> deeds = new List<Deed>();
        public int deedsAge = -1;
        public int pathPaidAge = -1;
        public List<string> bossesFought = new List<string>();

        public int coinsWaiting;

        /// <summary>
        /// A cast in both directions; an int that matches no ClanRank member still comes back as
        /// that raw number.
        /// </summary>
        public ClanRank Rank
        {
            get { return (ClanRank)rank; }
            set { rank = (int)value; }
        }
    }

    // A trade post, identified by its chest's world owner and network id, with its position.
    [Serializable]
    public class TradePost
    {
        /// <summary>
        /// Only posts with this true are found by SameChest, FindPost and NearestPost, so a
        /// default-constructed post matches nothing.
        /// </summary>
        public bool set;
        /// <summary>
        /// Together with zdoId, identifies the chest; both must match in SameChest.
        /// </summary>
        public long zdoUser;
        public uint zdoId;
        public float x;
        public float y;
        public float z;
        public long uid;
        public int prefab;
        // The chosen post name ("" = unnamed, shown by position).
        public string name = "";

        public int width = 8;
        public int height = 4;

        /// <summary>
        /// A new Vector3 built on each read; changing it does not move the post.
        /// </summary>
        public Vector3 Position
        {
            get { return new Vector3(x, y, z); }
        }

        /// <summary>
        /// Checks set first, so an unset post never matches even if its ids happen to be equal.
        /// </summary>
        public bool SameChest(long user, uint id)
        {
            return set && zdoUser == user && zdoId == id;
        }

        // The given name if there is one, else this post's position on X/Z.
        public string Label
        {
            get
            {
                // IsNullOrEmpty treats a null name the same as "" and falls back to the position.
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
                // Y is left out. x = 12.6 and z = -3.4 give "13, -3"; Mathf.RoundToInt sends exact
                // halves to the even neighbour, so 2.5 gives 2.
                return Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z);
            }
        }
    }

    [Serializable]
    public class Clan
    {
        /// <summary>
        /// The key other records use for a clan (ally lists, routes, raids); tag and name are for
        /// display.
        /// </summary>
        public string id;
        public string tag;      // the short [TAG]
        public string name;     // full name

        public long founderId;
        public long createdAt;
        public long lastRaidedAt;
        public long lastDeclaredAt;
        public long protectedUntil;
        public long lastMemberActiveAt;
        public long activityCoveredThrough;

        /// <summary>
        /// 2 * 60 = 120 seconds, computed in long arithmetic.
        /// </summary>
        public const long ActivityCoverageSeconds = 2L * 60L;

        public long leaderSince;
        public long leaderInactiveDeadline;
        public long abandonmentDeadline;
        public long inactivityCleanupStartedAt;
        public List<long> cleanupMemberIds = new List<long>();
        /// <summary>
        /// Linear search that returns the first member with the id, so a duplicate entry later in
        /// the list is never returned; null when there is none.
        /// </summary>
        public ClanMember Find(long playerId)
        {
            for (var i = 0; i < members.Count; ++i)
                if (members[i].playerId == playerId) return members[i];
            return null;
        }

        public bool IsMember(long playerId)
        {
            return Find(playerId) != null;
        }

        /// <summary>
        /// Compares the numeric values of ClanRank, so it depends on higher ranks having larger
        /// numbers. A non-member is always false.
        /// </summary>
        public bool HasRank(long playerId, ClanRank min)
        {
            ClanMember m = Find(playerId);
            return m != null && (int)m.Rank >= (int)min;
        }

        /// <summary>
        /// Returns the first member ranked Leader. If there is none, it falls back to the first
        /// member whatever that member's rank is, so the result is not always a Leader; it is null
        /// only when the list is empty.
        /// </summary>
        public ClanMember Leader()
        {
            for (var i = 0; i < members.Count; ++i)
                if (members[i].Rank == ClanRank.Leader) return members[i];
            return members.Count > 0 ? members[0] : null;
        }

        public int wardLimit;

        public int colourId;
        public bool warbound;

        /// <summary>
        /// Compare the deedsAge and pathPaidAge fields here and on ClanMember.
        /// </summary>
        public int age;

        // Emblem id (ClanEmblems). 0 = none.
        public int emblemId;

        public long gold;
        public long hacksilver;

        public List<Deed> deeds = new List<Deed>();
        public int deedsAge = -1;
        public int pathPaidAge = -1;

        public List<KnownWard> knownWards = new List<KnownWard>();
        public List<string> bossesKilled = new List<string>();
        /// <summary>
        /// Besides knownWards, these lists hold strings and their meaning is set elsewhere.
        /// </summary>
        public List<string> rematch = new List<string>();

        public List<ClanMember> members = new List<ClanMember>();
        public List<long> invites = new List<long>();
        public List<string> allies = new List<string>();
        public List<string> allyProposals = new List<string>();  // clanIds that asked this one

        // The clan's trade posts.
        public List<TradePost> tradePosts = new List<TradePost>();
        /// <summary>
        /// Counts entries, including null and unset ones, which NearestPost and FindPost skip; so
        /// this can be true while NearestPost returns null.
        /// </summary>
        public bool HasTradePost => tradePosts.Count > 0;

        /// <summary>
        /// Only posts with set true are considered. Strict less-than keeps the earlier post on a
        /// tie. Example: posts at X/Z (0, 10) and (3, 4), point (0, 0, 0): distances 10 and 5, so
        /// the second wins. The result is null if no post is set.
        /// </summary>
        public TradePost NearestPost(Vector3 flatPoint)
        {
            TradePost best = null;
            var bestDistance = float.MaxValue;
            foreach (var post in tradePosts)
            {
                if (post == null || !post.set)
                {
                    continue;
                }
                // Measured on X/Z only.
                var distance = Vector3.Distance(new Vector3(post.x, 0f, post.z), flatPoint);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = post;
                }
            }
            return best;
        }

        /// <summary>
        /// The first set post whose chest pair matches, via SameChest; null otherwise.
        /// </summary>
        public TradePost FindPost(long zdoUser, uint zdoId)
        {
            foreach (var post in tradePosts)
            {
                if (post != null && post.SameChest(zdoUser, zdoId))
                {
                    return post;
                }
            }
            return null;
        }

        /// <summary>
        /// Counters kept on the clan; SyncClan copies only camps, ward store, members and banners.
        /// </summary>
        public int storeRavens;
        public int storeTradePosts;
        public int storeCamps;
        public int storeWardStore;

        public int storeMembers;
        public bool storeBanners;
    }

    [Serializable]
    public class TradeRoute
    {
        public string id;
        public string clanA;
        public string clanB;
        public long createdAt;
        public float distance;

        /// <summary>
        /// Order-insensitive: (a, b) and (b, a) both match.
        /// </summary>
        public bool Connects(string a, string b)
        {
            return (clanA == a && clanB == b) || (clanA == b && clanB == a);
        }

        /// <summary>
        /// Any value other than clanA, including a clan on neither end, gets clanA back.
        /// </summary>
        public string Other(string mine)
        {
            return clanA == mine ? clanB : clanA;
        }
    }

    [Serializable]
    public class TradeOffer
    {
        public string id;
        public string fromClan;
        public string toClan;
        public long proposerId;
        public string proposerName;
        public long accepterId;

        // OfferState. Read State, never this directly.
        public int state;

        public long createdAt;
        public long escrowLockUntil;

        public List<ItemStack> give = new List<ItemStack>();
        public List<ItemStack> want = new List<ItemStack>();
        /// <summary>
        /// Post references as world-owner and id pairs, in the form Clan.FindPost takes.
        /// </summary>
        public long fromPostUser;
        public uint fromPostId;
        public long toPostUser;
        public uint toPostId;

        /// <summary>
        /// A counter-request, kept apart from want along with who made it.
        /// </summary>
        public List<ItemStack> counterWant = new List<ItemStack>();
        public long counteredBy;
        public string counteredByName;

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public OfferState State
        {
            get { return (OfferState)state; }
            set { state = (int)value; }
        }
    }

    // Goods in transit.
    [Serializable]
    public class Shipment
    {
        public string id;
        public string toClan;
        public string fromClanTag;
        public long departedAt;
        public long arriveAt;

        // ShipmentState; an int for the same reason as TradeOffer.state.
        public int state;
        public long deliveredAt;
        public string waitReason;
        public bool waitNotified;
        public string note;

        public long toPostUser;
        public uint toPostId;
        public string toPostLabel;
        /// <summary>
        /// A whole TradePost copy, held alongside the toPostUser and toPostId pair.
        /// </summary>
        public TradePost destinationPost;
        public bool routeKnown;

        /// <summary>
        /// Endpoints on X/Z only; no height is stored.
        /// </summary>
        public float fromX;
        public float fromZ;
        public float toX;
        public float toZ;

        public List<ItemStack> items = new List<ItemStack>();

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public ShipmentState State
        {
            get { return (ShipmentState)state; }
            set { state = (int)value; }
        }
    }

    // A ward a clan has captured.
    [Serializable]
    public class WardClaim
    {
        /// <summary>
        /// The ward's identity pair, the same form Raid.TargetsWard compares.
        /// </summary>
        public long wardUser;
        public uint wardId;
        public string clanId;
        public float x;

        public float y;
        public float z;
        public long uid;
        public string name = "";
    }

    [Serializable]
    public class Outpost
    {
        public long flagUser;
        public uint flagId;
        public string clanId;
        public float x;

        public float y;
        public float z;
        /// <summary>
        /// Compare raisedAt and pieces, which SyncOutpost also carries.
        /// </summary>
        public long uid;
        public long raisedAt;
        public int pieces;
        // The chosen outpost name ("" = unnamed).
        public string name = "";

        /// <summary>
        /// Unlike TradePost.SameChest, no set flag is checked; both ids must match.
        /// </summary>
        public bool SameFlag(long user, uint id)
        {
            return flagUser == user && flagId == id;
        }
    }
    [Serializable]
    public class SyncOutpost
    {
        /// <summary>
        /// A reduced copy of Outpost without height or raisedAt.
        /// </summary>
        public long flagUser;
        public uint flagId;
        public long uid;
        public string clanId;
        public float x;
        public float z;
        public int pieces;
        public string name = "";
    }

    // A siege in progress.
    [Serializable]
    public class Raid
    {
        public string id;
        public string attackerClan;
        public string defenderClan;
        /// <summary>
        /// Neither Involves nor Other looks at these helper lists.
        /// </summary>
        public List<string> attackerHelpers = new List<string>();
        public List<string> defenderHelpers = new List<string>();
        public long declaredAt;
        public long startsAt;
        public long endsAt;

        // RaidState. int for the same reason as TradeOffer.state.
        public int state;
        // The contested ward, by world identity.
        public long wardUser;
        public uint wardId;

        /// <summary>
        /// Ward position; its height and depth are wardY and wardZ, declared a little further down.
        /// </summary>
        public float wardX;
        public bool onOutpost;

        public float wardY; public float wardZ;

        public float captureProgress;
        public string capturingClan;
        public long shieldUntil;

        /// <summary>
        /// [NonSerialized] fields are skipped by serialization, so this group does not survive a
        /// save and load.
        /// </summary>
        [NonSerialized]
        public int stateNow;
        [NonSerialized]
        public int attackersNow;
        [NonSerialized]
        public int defendersNow;
        public float peakCapture;
        public int peakFighters;

        /// <summary>
        /// Starts at -1 rather than the int default of 0.
        /// </summary>
        [NonSerialized]
        public int noticeState = -1;
        [NonSerialized]
        public float noticeAt;
        public bool announcedStart;
        public bool announcedEnd;

        // Who declared, frozen at declaration.
        public long declaredBy;
        public string declaredByName;

        public string wardName;

        /// <summary>
        /// True for the listed end states and also for the numeric value 0, so a raid whose state
        /// was never assigned counts as finished.
        /// </summary>
        public bool Finished
        {
            get
            {
                return State == RaidState.Over
                    || State == RaidState.AttackerVictory
                    || State == RaidState.DefenderVictory
                    || (int)State == 0
                    || State == RaidState.WardDestroyed;
            }
        }

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public RaidState State
        {
            get { return (RaidState)state; }
            set { state = (int)value; }
        }

        // True if this raid is against the ward identified (user, id).
        public bool TargetsWard(long user, uint id)
        {
            return wardUser == user && wardId == id;
        }

        /// <summary>
        /// Only the two main clans count; helpers are not checked.
        /// </summary>
        public bool Involves(string clanId)
        {
            return attackerClan == clanId || defenderClan == clanId;
        }

        /// <summary>
        /// Any id that isn't the attacker, including an unrelated clan, gets the attacker back.
        /// </summary>
        public string Other(string clanId)
        {
            return attackerClan == clanId ? defenderClan : attackerClan;
        }
    }

    [Serializable]
    public class KnownWard
    {
        public long wardUser;
        public uint wardId;

        public string clanId;
        public float x;
        public float z;
        public long discoveredAt;
        public bool onOutpost;
    }

    // One raven out on a clan's behalf.
    [Serializable]
    public class RavenMission
    {
        public string id;
        public string clanId;
        /// <summary>
        /// Compare Clan.storeRavens, the clan's raven count.
        /// </summary>
        public int slot;

        public long originWardUser;
        public uint originWardId;

        public float originX;
        public float originZ;

        public float destX;
        public float destZ;
        public long startedAt;
        public long endsAt;

        // RavenState. int for the same reason as TradeOffer.state.
        public int state;

        public float scannedTo;

        public long completedAt;
        public float radius;

        public int cost;

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public RavenState State
        {
            get { return (RavenState)state; }
            set { state = (int)value; }
        }

        /// <summary>
        /// The decimal values joined with a colon: user 7 and id 42 give "7:42", and a negative
        /// user keeps its sign, "-7:42".
        /// </summary>
        public static string Key(long user, uint id)
        {
            return user + ":" + id;
        }

        public List<string> found = new List<string>();
    }

    [Serializable]
    public class ClanStore
    {
        /// <summary>
        /// A freshly created store starts at 5; a loaded one keeps whatever value it was saved
        /// with.
        /// </summary>
        public int version = 5;

        public string ledgerGeneration = "";

        public long ledgerWorld;

        /// <summary>
        /// The migration and setup flags below start false on a new store.
        /// </summary>
        public bool charactersMigrated;

        public bool moshpitsPlaced;

        public bool moderCreditMigrated;

        public bool clanAgesMigrated;

        public int deedsSeasonDealt;

        public int seasonNumber;
        public long seasonStartsAt;
        public long seasonEndsAt;
        public bool seasonRunning;
        public int championStreak;
        public long renownOffSince;

        public long clockHighWater;

        /// <summary>
        /// Starts at 1, so a freshly created store never yields 0 as its first value.
        /// </summary>
        public int nextId = 1;
        /// <summary>
        /// Every list starts empty and non-null on a new instance.
        /// </summary>
        public List<Clan> clans = new List<Clan>();
        public List<TradeRoute> routes = new List<TradeRoute>();
        public List<TradeOffer> offers = new List<TradeOffer>();
        public List<Shipment> shipments = new List<Shipment>();
        public List<Raid> raids = new List<Raid>();
        public List<WardClaim> claims = new List<WardClaim>();
        public List<Outpost> outposts = new List<Outpost>();
        public List<RavenMission> ravens = new List<RavenMission>();
        public List<RaidLogEntry> raidLog = new List<RaidLogEntry>();
        public List<TradeLogEntry> tradeLog = new List<TradeLogEntry>();
        public List<RelicRecord> relics = new List<RelicRecord>();
        public List<BossKillRecord> bossHistory = new List<BossKillRecord>();
        public List<BossRewardTime> bossRewards = new List<BossRewardTime>();
        public List<KnownCharacter> characters = new List<KnownCharacter>();
        public List<Moshpit> moshpits = new List<Moshpit>();
        public List<long> moderCredit = new List<long>();
        public List<Battle> battles = new List<Battle>();
        public List<BattleLogEntry> battleLog = new List<BattleLogEntry>();
        public List<MoshpitRecord> moshpitRecords = new List<MoshpitRecord>();

        public List<long> combatants = new List<long>();

        // Clan battles — duels and wars.
        public List<ClanBattle> clanBattles = new List<ClanBattle>();
        public List<ClanBattleLogEntry> clanBattleLog = new List<ClanBattleLogEntry>();
        public List<ClanBattleReturn> clanBattleReturns = new List<ClanBattleReturn>();
        public List<ClanBattleWinnings> clanBattleWinnings = new List<ClanBattleWinnings>();

        // The clan tag holding the championship ("" = vacant).
        public string championClan = "";
        public List<ClanRenown> clanRenown = new List<ClanRenown>();
        public List<RenownPair> renownPairs = new List<RenownPair>();
        public List<SeasonRecord> seasonArchive = new List<SeasonRecord>();
        public List<SeasonReward> seasonRewards = new List<SeasonReward>();
        public List<StorePurchase> storeLog = new List<StorePurchase>();
        public List<WaitingTrinket> trinketsWaiting = new List<WaitingTrinket>();
        public List<WaitingKit> kitsWaiting = new List<WaitingKit>();
        public List<InventoryTransaction> inventoryTransactions = new List<InventoryTransaction>();
        public List<InventoryReturn> inventoryReturns = new List<InventoryReturn>();
        /// <summary>
        /// Created with the store, unlike recapRaid below, which starts null and must be checked
        /// before use.
        /// </summary>
        public WagerLedger wagers = new WagerLedger();
        public RecapRaid recapRaid;
        public List<RecapDuel> recapDuels = new List<RecapDuel>();

        public List<DeedLedger> deedLedgers = new List<DeedLedger>();
    }
    [Serializable]
    public class RecapRaid
    {
        /// <summary>
        /// Raid results elsewhere are RaidState values stored as ints; compare RaidLogEntry.result.
        /// </summary>
        public int result;
        public bool onOutpost;
        public int fighters;
        public long at;
        public string attackerTag = "";
        public string defenderTag = "";
    }

    [Serializable]
    public class RecapDuel
    {
        public long playerId;
        public string name = "";
        public int wins;
        public int qualifying;
        public long lastAt;
    }

    // Clan renown: a clan's standing count and the split it sums.
    [Serializable]
    public class ClanRenown
    {
        public string clanId = "";
        public int renown;
        public int raidsWon;
        public int raidsHeld;
        public int battlesWon;
        public int relicHours;
        /// <summary>
        /// Floats, unlike the whole-number counters above.
        /// </summary>
        public float militarySeconds;
        public float economicSeconds;
        public long lastGainAt;         // last credit of any kind
    }

    [Serializable]
    public class RenownPair
    {
        /// <summary>
        /// A plain int; its values are not defined here.
        /// </summary>
        public int kind;
        public long at;
        public string a = "";
        public string b = "";
    }

    [Serializable]
    public class SeasonPlacing
    {
        /// <summary>
        /// Compare SeasonStanding, which carries rank and the split counters alongside renown.
        /// </summary>
        public int place;
        public string clanId = "";
        public string tag = "";
        public string name = "";
        public int renown;
    }

    // A closed season's archive entry.
    [Serializable]
    public class SeasonRecord
    {
        public int season;
        public long startedAt;
        public long endedAt;
        public int championStreak;
        public List<SeasonPlacing> placings = new List<SeasonPlacing>();
        public List<SeasonStanding> standings = new List<SeasonStanding>();
    }

    // One season's final standing.
    [Serializable]
    public class SeasonStanding
    {
        /// <summary>
        /// The standing's rank, kept apart from the placed flag below.
        /// </summary>
        public int rank;
        public string clanId = "";
        public string tag = "";
        public string name = "";
        public int renown;
        public int raidsWon;
        public int raidsHeld;
        public int relicHours;
        public int battlesWon;
        public bool placed;
    }

    // Last-season placing per clan.
    [Serializable]
    public class SeasonReward
    {
        public string clanId = "";
        public int lastSeason;
        public int lastPlace;
        /// <summary>
        /// Compare ClanStore.championStreak and SeasonRecord.championStreak.
        /// </summary>
        public int streak;
        public int percent;
    }

    [Serializable]
    public class ClanBattleReturn
    {
        public string clanId = "";
        public long playerId;
        public long at;
        /// <summary>
        /// The home coordinates below are only meaningful when this is true.
        /// </summary>
        public bool hasHome;
        public float homeX;
        public float homeY;
        public float homeZ;
        /// <summary>
        /// The battlefield's centre on X/Z and its radius, matching the field fields on ClanBattle.
        /// </summary>
        public float fieldX;
        public float fieldZ;
        public float fieldRadius;
    }

    [Serializable]
    public class ClanBattleWinnings
    {
        public string clanId = "";
        public long at;
        /// <summary>
        /// A time stored next to at.
        /// </summary>
        public long nextTry;
        public string chestPrint = "";
        public List<ItemStack> goods = new List<ItemStack>();
    }

    [Serializable]
    public class ClanBattleFighter
    {
        public long playerId;
        public string name = "";
        public string clanId = "";
        public float homeX;
        public float homeY;
        public float homeZ;
        /// <summary>
        /// kills is summed per clan by ClanBattle.KillsOf.
        /// </summary>
        public bool onField;
        public int kills;
    }

    // A clan battle (duel or war), stored per battle.
    [Serializable]
    public class ClanBattle
    {
        public string id;
        public string challengerClan = "";
        public string challengerTag = "";
        public string challengedClan = "";
        public string challengedTag = "";
        /// <summary>
        /// A player id, unlike the clan ids beside it.
        /// </summary>
        public long challengerBy; // who issued the challenge
        public int state; // ClanBattleState
        public long createdAt;
        public long counteredAt;
        public long answerBy;
        public long acceptedAt;
        public long commenceBy;
        public bool challengerReady;
        public bool challengedReady;
        public long startedAt;
        public long endsAt;
        public long arrivalDeadline;
        /// <summary>
        /// Starts at 1.
        /// </summary>
        public int rosterSize = 1;
        public float fieldX;
        public float fieldY;
        public float fieldZ;
        public float fieldRadius;
        public float spawnRadius;
        public float challengerSpawnX;
        public float challengerSpawnY;
        public float challengerSpawnZ;
        public float challengedSpawnX;
        public float challengedSpawnY;
        public float challengedSpawnZ;
        public List<ItemStack> challengerWager = new List<ItemStack>();
        public List<ItemStack> challengedWager = new List<ItemStack>();
        public List<long> challengerPicked = new List<long>();
        public List<long> challengedPicked = new List<long>();
        public string ageKey = "";
        public List<ClanBattleFighter> fighters = new List<ClanBattleFighter>();

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public ClanBattleState State
        {
            get { return (ClanBattleState)state; }
            set { state = (int)value; }
        }

        /// <summary>
        /// Any state other than Over, including the default 0, counts as live.
        /// </summary>
        public bool Live
        {
            get { return State != ClanBattleState.Over; }
        }

        /// <summary>
        /// Rejects null and "", so an empty argument can't match an unset side, whose clan fields
        /// default to "".
        /// </summary>
        public bool Involves(string clanId)
        {
            return !string.IsNullOrEmpty(clanId)
                && (challengerClan == clanId || challengedClan == clanId);
        }

        /// <summary>
        /// Any id that isn't the challenger gets the challenger back.
        /// </summary>
        public string Opponent(string clanId)
        {
            return challengerClan == clanId ? challengedClan : challengerClan;
        }

        /// <summary>
        /// Any id that isn't the challenger, including an unrelated one, gets the challenged tag.
        /// </summary>
        public string TagOf(string clanId)
        {
            return clanId == challengerClan ? challengerTag : challengedTag;
        }

        public bool IsChallenger(string clanId)
        {
            return clanId == challengerClan;
        }

        /// <summary>
        /// Returns the battle's own list, not a copy, so adding to the result changes the wager
        /// stored on the battle.
        /// </summary>
        public List<ItemStack> WagerOf(string clanId)
        {
            return clanId == challengerClan ? challengerWager : challengedWager;
        }

        /// <summary>
        /// An id on neither side reads challengedReady.
        /// </summary>
        public bool ReadyOf(string clanId)
        {
            return clanId == challengerClan ? challengerReady : challengedReady;
        }

        /// <summary>
        /// Sums kills over every fighter with this clan id. Example: fighters of clan A with 2 and
        /// 3 kills and one of clan B with 1 give KillsOf(A) = 5; a clan with no fighters gives 0.
        /// </summary>
        public int KillsOf(string clanId)
        {
            var total = 0;
            foreach (var fighter in fighters)
            {
                if (fighter.clanId == clanId)
                {
                    total += fighter.kills;
                }
            }
            return total;
        }

        /// <summary>
        /// A new list each call, but it holds the same fighter objects, so editing one edits the
        /// battle.
        /// </summary>
        public List<ClanBattleFighter> Roster(string clanId)
        {
            var roster = new List<ClanBattleFighter>();
            foreach (var fighter in fighters)
            {
                if (fighter.clanId == clanId)
                {
                    roster.Add(fighter);
                }
            }
            return roster;
        }

        /// <summary>
        /// The first fighter with this player id, or null.
        /// </summary>
        public ClanBattleFighter FighterOf(long playerId)
        {
            foreach (var fighter in fighters)
            {
                if (fighter.playerId == playerId)
                {
                    return fighter;
                }
            }
            return null;
        }
    }

    [Serializable]
    public class ClanBattleLogEntry
    {
        public string id;
        public long at;
        public string challengerTag = "";
        public string challengedTag = "";
        public int challengerKills;
        public int challengedKills;
        public string winnerTag = "";
        /// <summary>
        /// Stored as an int, like the outcome fields on the other log entries.
        /// </summary>
        public int outcome; // ClanBattleOutcome
        public string ageKey = "";
    }

    [Serializable]
    public class Moshpit
    {
        public string id;
        public string name;
        public float x;
        public float y; public float z;
        public bool cleared; public bool roomCleared;
    }

    // A battle between two players.
    [Serializable]
    public class Battle
    {
        public string id;
        public string moshpitId;
        public long challengerId;
        public string challengerName;
        public long challengedId;
        public string challengedName;
        /// <summary>
        /// Read through State, which casts this int.
        /// </summary>
        public int state;
        public long createdAt;
        public long acceptedAt;
        public long commenceBy;
        public bool challengerReady;
        public bool challengedReady;
        public long startedAt;

        /// <summary>
        /// Casts to and from the stored int.
        /// </summary>
        public BattleState State
        {
            get { return (BattleState)state; }
            set { state = (int)value; }
        }

        /// <summary>
        /// Player id 0 never matches, so an unset side (long default 0) can't be mistaken for a
        /// player.
        /// </summary>
        public bool Involves(long playerId)
        {
            return playerId != 0 && (challengerId == playerId || challengedId == playerId);
        }

        /// <summary>
        /// Any id that isn't the challenger gets the challenger back.
        /// </summary>
        public long Opponent(long playerId)
        {
            return challengerId == playerId ? challengedId : challengerId;
        }

        /// <summary>
        /// An id on neither side gets challengedName.
        /// </summary>
        public string NameOf(long playerId)
        {
            return playerId == challengerId ? challengerName : challengedName;
        }

        /// <summary>
        /// Every state except Over counts as live.
        /// </summary>
        public bool Live
        {
            get { return State != BattleState.Over; }
        }
    }

    [Serializable]
    public class BattleLogEntry
    {
        public string id;
        public long at;
        public string moshpitName;
        public long challengerId;
        public string challengerName;
        public long challengedId;
        public string challengedName;
        public int outcome; // BattleOutcome
        public long winnerId;
        public long byId;

        /// <summary>
        /// Uses the same 0 guard as Battle.Involves.
        /// </summary>
        public bool Involves(long playerId)
        {
            return playerId != 0 && (challengerId == playerId || challengedId == playerId);
        }
    }

    [Serializable]
    public class QualifyingWin
    {
        public long opponentId;
        public long at;
    }

    [Serializable]
    public class MoshpitRecord
    {
        public long playerId;
        public string name = "";
        /// <summary>
        /// Wins are counted apart from qualifying wins, whose individual entries sit in recent.
        /// </summary>
        public int careerWins;
        public int qualifyingWins;
        public int losses;
        public int battles;
        public int streak;
        public int bestStreak;
        /// <summary>
        /// Player ids, as longs.
        /// </summary>
        public List<long> beaten = new List<long>();
        public List<string> milestones = new List<string>();

        public List<QualifyingWin> recent = new List<QualifyingWin>();
    }

    [Serializable]
    public class KnownCharacter
    {
        public long playerId;
        public string name;
        public long firstSeen;
        public long lastSeen;

        public bool reported;

        public List<string> report = new List<string>();
    }

    // One raid's end record.
    [Serializable]
    public class RaidLogEntry
    {
        public string id;
        public string attackerClan;
        public string defenderClan;
        public string attackerTag;
        public string defenderTag;
        public long startedAt;
        public long endedAt;
        /// <summary>
        /// RaidState values stored as ints, as on Raid.state.
        /// </summary>
        public int result;          // RaidState
        public string wardName;
        public float wardX;
        public float wardZ;
        public string startedByName;

        public bool onOutpost;
    }
    // One store sale.
    [Serializable]
    public class StorePurchase
    {
        public string clanId;
        public long at;
        public long buyerId;
        public string buyerName;
        public string item;
        public long forId;
        public string forName;
        /// <summary>
        /// The sale price and the clan's balance recorded after it.
        /// </summary>
        public long price;
        public long balanceAfter;
    }

    [Serializable]
    public class WaitingTrinket
    {
        public string id;
        public string clanId;
        public long ownerId;
        public string trinket;
        public long boughtAt;
        public long boughtBy;
    }

    [Serializable]
    public class WaitingKit
    {
        public string id;
        public string clanId;
        public long ownerId;
        /// <summary>
        /// The @ only escapes the identifier; the field is named extension.
        /// </summary>
        public string @extension;
        public long boughtAt;
    }
    [Serializable]
    public class TradeLogEntry
    {
        public string clanId;
        public long at;
        /// <summary>
        /// A free-form string rather than an enum.
        /// </summary>
        public string kind;
        public string otherTag;
        public string text;
    }

    [Serializable]
    public class SyncMember
    {
        public long playerId;
        public string name;
        public int rank;          // ClanRank
        public bool online;
        public bool combatant;
        /// <summary>
        /// Stored alongside playerId as a separate long.
        /// </summary>
        public long peer;
    }

    [Serializable]
    public class SyncClan
    {
        /// <summary>
        /// Copies only some of Clan's fields, with members flattened into SyncMember entries.
        /// </summary>
        public string id;
        public string tag;
        public string name;
        public int colourId;
        public bool warbound;
        public int emblemId;
        public int storeCamps;
        public int storeWardStore;
        public int storeMembers;
        public bool storeBanners;
        public List<SyncMember> members = new List<SyncMember>();
        public List<string> allies = new List<string>();
    }

    [Serializable]
    public class SyncRaid
    {
        /// <summary>The state number of a raid under way (RaidState.Active), as the UI rows carry it.</summary>
        public const int Active = (int)RaidState.Active;
        public long wardUser;
        public uint wardId;
        public string attackerClan;
        public string defenderClan;
        /// <summary>
        /// A bool, separate from the Active constant above.
        /// </summary>
        public bool active;
        public long endsAt;
        public bool onOutpost;
        public float x;
        public float z;
        /// <summary>
        /// Whole seconds at the time the row was built; ShieldLeftAfter counts down from it.
        /// </summary>
        public int shieldSecondsLeft;
        /// <summary>
        /// Negative elapsed time is clamped to 0 and the result never drops below 0. Example with
        /// 30 seconds left: 12 elapsed gives 18, 40 gives 0, and -5 gives 30. The int is widened to
        /// float for the arithmetic.
        /// </summary>
        public float ShieldLeftAfter(float secondsSinceArrival)
        {
            return Math.Max(0f, shieldSecondsLeft - Math.Max(0f, secondsSinceArrival));
        }
    }
}
