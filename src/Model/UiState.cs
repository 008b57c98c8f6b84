/*
 * Serializable records that describe one clan's state for its menus, with ClanStateView holding
 * lists or single values of most of the other types here. Most fields are plain data. World
 * objects are named by a user and id pair (wardUser/wardId, zdoUser/zdoId, user/id), and most
 * positions are given by x and z alone. Integer state fields carry the numbers that the Sync*
 * constant classes name. HasInbound is the only member here that computes anything.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ClanWars.Model;

//Clients need the same route result as the server. Tag included so menus can show it directly
[System.Serializable]
public class UiRoute
{
    public string tag;
    public int distance;
    public int etaSeconds;
}

[System.Serializable]
public class UiOffer
{
    public bool inventoryPending;
    public string id;
    public string otherTag;
    public bool incoming;
    public string give;
    public string want;
    public bool countered;
    /// <summary>
    /// counterWant and counteredByName have no initialiser and start null, so a reader should check
    /// countered before showing them.
    /// </summary>
    public string counterWant;
    public string counteredByName;

    //tells the recipient whether the counter is waiting on them.
    public bool mineToAnswer;
}

[System.Serializable]
public class UiDelivery
{
    public string fromTag;
    public string items;
    public long secondsLeft;
    /// <summary>
    /// Holds ShipmentState numbers as SyncDelivery names them; HasInbound treats every value other
    /// than SyncDelivery.Done as still inbound.
    /// </summary>
    public int state;

    //Who the next hop aims at, for arrow icons. User and id for the same reason
    //post.Match uses both, and zero means it goes to the caravan.
    public string toPost;
    public long toPostUser;
    public uint toPostId;
    public string waitReason;

    public string note;
    public long duration;

    //so the client can aim its arrow itself with the camera.
    public bool routeKnown;
    public float fromX;
    public float fromZ;
    public float toX;
    public float toZ;
}

[System.Serializable]
public class UiAllyOffer
{
    public string tag;
    public string name;
    public bool incoming;
}

[System.Serializable]
public class UiRaid
{
    public string id;
    public string otherTag;
    public bool weAreAttacker;
    public int state;
    public long secondsLeft;
    public string attackerTag;
    public string defenderTag;
    /// <summary>
    /// The ward position is carried as whole numbers, unlike the float x and z that moshpits and
    /// beds use.
    /// </summary>
    public int wardX;
    public int wardZ;
    public float captureProgress;
    /// <summary>
    /// captureProgress counts toward captureTotal, so 150 of 300 means half captured; captureState
    /// is a separate int code beside them.
    /// </summary>
    public float captureTotal;
    public int captureState;
    public int viewerSide;
    /// <summary>
    /// attackers and defenders are plain ints that read 0 whether or not counts were sent, so
    /// countsVisible is what tells the two cases apart.
    /// </summary>
    public bool countsVisible;
    public int attackers;
    public int defenders;
    public bool contested;

    public bool onOutpost;
    public int shieldSecondsLeft;
}

[System.Serializable]
public class UiRaidTarget
{
    public string tag;
    public string name;
    public long wardUser;
    /// <summary>
    /// Together with wardUser, this names one ward by the same pair that SyncClaim and UiWard
    /// carry, so a target can be matched to a claim only when both values agree.
    /// </summary>
    public uint wardId;
    public string label;
    public bool defenderPresent;
    public long protectionLeft;
    public int x;
    public int z;
    public string wardName;

    //a camp is held by its outposts, not by the ward's raid. Raiding this one
    //starts a contest there, so the sign should say so.
    public bool onOutpost;
}

[System.Serializable]
public class UiBed
{
    public long user;
    public uint id;
    public float x;
    public float y;
    public float z;
    public long restingFor;
}

[System.Serializable]
public class UiWard
{
    public long wardUser;
    public uint wardId;
    public int x;
    public int z;
    public string name;

    public long uid;
    public int feathers;
}

[System.Serializable]
public class UiPortal
{
    public long user;
    public uint id;
}

//Ravens run by a clan and what each is doing.
[System.Serializable]
public class UiRaven
{
    public int slot;
    /// <summary>
    /// Carries the numbers SyncRaven describes: 1 while on a mission and 2 once back.
    /// </summary>
    public int state;
    public int originX;
    public int originZ;
    public int destX;
    public int destZ;
    public long duration;
    public long secondsLeft;
    public int found;
    public int radius;
}

[System.Serializable]
public class UiTradePost
{
    public string name;
    public List<ItemStack> contents = new();

    //Enough for a client to draw the chest itself rather than show it as a flat list
    public long zdoUser;

    public uint zdoId;
    public int x;
    public int z;
    public List<ItemCell> cells = new();
    /// <summary>
    /// The defaults give an 8 by 4 grid of 32 places for cells to fill, while contents keeps the
    /// plain list of stacks beside it.
    /// </summary>
    public int width = 8;
    public int height = 4;
    public bool missing;
    public bool locked;
    public string ownerTag;
}

[System.Serializable]
public class UiPlayer
{
    public long id;
    public string name;
    public string clanTag;
}

[System.Serializable]
public class UiMoshpit
{
    public string id;
    public string name;
    public float x;
    public float z;
    public float y;
}

[System.Serializable]
public class UiClanPortal
{
    public long user;
    public uint id;
    public float x;
    public float y;
    public float z;
    public float yaw;
    public string place;
}

[System.Serializable]
public class UiBattle
{
    public string id;
    public string moshpitId;
    public string moshpitName;
    public float x;
    public float z;
    public long opponentId;
    public string opponentName;
    public bool outgoing;
    public int state;
    public long secondsLeft;
    public bool meReady;
    public bool themReady;
    /// <summary>Falls each side has taken in a fight under way; a duel ends at the first fall, so both stay 0 until the server counts more.</summary>
    public int firstKills;
    public int secondKills;
}

[System.Serializable]
public class UiBattleLog
{
    public long at;
    public string opponentName;
    public string moshpitName;
    public bool outgoing;
    /// <summary>
    /// outcome is a coded int kept alongside the won and byMe flags, so won alone does not say how
    /// the fight ended.
    /// </summary>
    public int outcome;
    public bool won;
    public bool byMe;
}

[System.Serializable]
public class UiHonours
{
    public int careerWins;
    public int qualifyingWins;
    public int losses;
    public int battles;
    public int streak;
    public int bestStreak;

    public int beaten;

    public int rank;

    public List<string> milestones = new();
}

[System.Serializable]
public class UiLeaderRow
{
    public int rank;
    public long playerId;
    public string name;

    //their career record beside it, so a board entry is not a puzzle.
    public int qualifyingWins;

    public int careerWins;
    public int losses;
    public int streak;
    public int bestStreak;
    /// <summary>
    /// A single milestone string per board row, where UiHonours keeps a whole list of them.
    /// </summary>
    public string milestone;
}

[System.Serializable]
public class UiClanRow
{
    public string clanId = "";
    public string tag = "";
    public string name = "";
    public int rank;
    public int colourId;
    public int renown;
    public int raidsWon;
    public int raidsHeld;
    public int relicHours;
    public int battlesWon;
    public int bonus;
    public bool crown;
    public bool placed;
}

[System.Serializable]
public class UiSeason
{
    public int season;
    public long endedAt;
    public int championStreak;
    /// <summary>
    /// Starts as an empty list, so a season with no standings reads as zero rows rather than null.
    /// </summary>
    public List<SeasonStanding> standings = new();
}

[System.Serializable]
public class UiRenown
{
    public int renown;
    public int rank;
    public bool running;
    public int bonus;
}

[System.Serializable]
public class UiRaidLog
{
    public long at;
    public bool attack;
    public string otherTag;
    public int result;
    public string wardName;
    public string startedByName;

    //an attack held by its outposts rather than the ward itself.
    public bool onOutpost;
}

[System.Serializable]
public class UiTradeLog
{
    public long at;
    public string kind;
    public string otherTag;
    public string text;
}

[System.Serializable]
public class ClanStateView
{
    public string clanId;
    public int myRank;

    public SyncConfig config = new();
    public List<UiTradePost> tradePosts = new();
    public List<UiTradePost> allyPosts = new();
    public List<UiRoute> routes = new();
    public List<UiOffer> offers = new();
    public List<UiDelivery> deliveries = new();
    public List<UiAllyOffer> allyOffers = new();
    public List<UiPlayer> onlinePlayers = new();
    public List<UiRaid> raids = new();
    public List<UiRaidTarget> raidTargets = new();
    public List<UiRaidTarget> alliedWards = new();
    public List<UiAllyOffer> invitations = new();
    public List<SyncClaim> claims = new();
    public List<SyncOutpost> outposts = new();
    public List<UiPortal> closedPortals = new();
    public List<UiWard> ownWards = new();
    public List<UiRaven> ravens = new();
    /// <summary>
    /// The raven fields below share their names and defaults with SyncConfig; both strings hold
    /// three comma-separated values by default, "250,500,1000" and "1,1.25,1.5".
    /// </summary>
    public int ravenSlots;
    public string ravenRadii = "250,500,1000";
    public string ravenCostMultipliers = "1,1.25,1.5";
    public float ravenFeathersPerKm = 10f;
    public float ravenSecondsPerKm = 300f;
    public string ravenFeatherItem = "Feathers";
    public List<UiRaidLog> raidLog = new();
    public List<UiTradeLog> tradeLog = new();
    public List<UiMoshpit> moshpits = new();
    public List<UiBattle> battles = new();
    public List<UiBattleLog> battleLog = new();
    public List<UiLeaderRow> leaderboard = new();
    public List<UiClanRow> clanBoard = new();
    public List<UiSeason> seasonArchive = new();
    public List<UiClanPortal> clanPortals = new();
    /// <summary>
    /// honours has no initialiser, so it stays null until something assigns it; the same holds for
    /// renown and clanBattle.
    /// </summary>
    public UiHonours honours;

    //the pane reads these to tell "nothing yet" apart from "still asking".
    public bool leaderboardSent;

    public int leaderboardTotal;
    public UiRenown renown;
    public bool clanBoardSent;
    public int clanBoardTotal;
    public bool seasonArchiveSent;

    /// <summary>
    /// Unlike honours, renown and clanBattle, every list in this class is created empty, so callers
    /// can loop over them without a null check.
    /// </summary>
    public bool moderCredit;

    public bool canDeclareRaid;

    public bool firstRaidLeaderOnly;
    public long raidCooldownLeft;
    public bool discordEnabled;
    public string discordLinkedName;

    public bool meCombatant;
    public List<SyncPoint> keepAway = new();
    public List<UiRelic> relics = new();
    public List<UiBoss> bosses = new();
    public List<UiBossKill> bossKills = new();
    public List<string> relicAuthorized = new();
    public List<string> clansWithTable = new();
    public bool relicsKnown;
    public bool hasTable;
    public bool wagerLedgerReady;
    public List<ItemStack> tableChest = new();
    public List<ItemStack> tableWinnings = new();
    public string tableRefundStatus = "";

    //for the card game, which holds bets the way combat does.
    public UiClanBattle clanBattle;

    public long hacksilver;

    public int storeRavens;
    public int storeTradePosts;
    public int maxTradePosts;
    public int maxClanWards;

    public List<UiClanBattleLog> clanBattleLog = new();

    public int age;

    public List<string> trinketsWaiting = new();

    public List<UiDeed> deeds = new();
    public List<string> kitsWaiting = new();
    public List<string> handOversOpen = new();

    public long gold;

    public int coinsWaiting;
    public bool economyPaused;

    /// <summary>
    /// Loops through deliveries and returns true at the first one not in the Done state. For
    /// example, states [Done, Travelling] give true, and an empty list gives false.
    /// </summary>
    public bool HasInbound
    {
        get
        {
            foreach (var d in deliveries)
                if (d.state != SyncDelivery.Done)
                    return true;
            return false;
        }
    }
}

[System.Serializable]
public class UiClanBattle
{
    public bool inventoryPending;
    public string id;
    public bool outgoing;
    public int state;
    /// <summary>
    /// rosterSize is a plain count sent alongside ourRoster, which lists names as strings, and
    /// fighterIds, which holds player ids as longs.
    /// </summary>
    public int rosterSize;
    public long secondsLeft;
    public bool weReady;
    public bool theyReady;
    public bool theyWagered;
    public int ourKills;
    public int theirKills;
    public float fieldX;
    public float fieldY;
    public float fieldZ;
    public float fieldRadius;
    public bool meFighting;
    public bool arrivalPending;
    public string theirTag = "";
    /// <summary>
    /// Both wager lists start empty, so a side that has not wagered shows as no stacks rather than
    /// null.
    /// </summary>
    public List<ItemStack> ourWager = new();
    public List<ItemStack> theirWager = new();
    public string ageName = "";
    public List<string> ourRoster = new();
    public List<long> fighterIds = new();
}

[System.Serializable]
public class UiClanBattleLog
{
    public long at;
    public bool outgoing;
    public bool won;
    /// <summary>
    /// outcome is a coded int kept beside won and the two kill counts, so the result can be read
    /// without comparing ourKills with theirKills.
    /// </summary>
    public int outcome;
    public int ourKills;
    public int theirKills;
    public string theirTag = "";
}
