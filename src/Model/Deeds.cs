/*
 * Holds the saved form of deeds, a ledger of what a player has been paid for them, and a lighter
 * copy sent to the client. Kind, list and state are kept as plain ints so the records serialize
 * simply, and enum properties cast them back and forth. DeedFamilies groups kinds by their number
 * and sorts them into counted and measured sets, while DeedLedger builds one text key per paid
 * step and looks it up in a list.
 */
using System.Collections.Generic;

namespace ClanWars.Model;

[System.Serializable]
public class Deed
{
    public string id;
    /// <summary>
    /// Raw enum values that the Kind, List and State properties cast to and from, so a number with
    /// no matching enum member still passes through unchanged.
    /// </summary>
    public int kind;
    public int list;
    public int amount;
    public int progress;
    public int state;
    public int age;
    public int reward;
    public long dealtAt;
    public long doneAt;
    public long expiresAt;
    public long playerId;
    public string target = "";
    public string rival = "";
    public List<string> seen = new();

    public DeedKind Kind
    {
        get => (DeedKind)kind;
        set => kind = (int)value;
    }

    public DeedList List
    {
        get => (DeedList)list;
        set => list = (int)value;
    }

    public DeedState State
    {
        get => (DeedState)state;
        set => state = (int)value;
    }

    public bool Open => State == DeedState.Open;
    public bool Ready => State == DeedState.Ready;
    public bool Done => State == DeedState.Done;
    public bool IsPvp => List == DeedList.Season || List == DeedList.Feud;
    public DeedFamily Family => DeedFamilies.Of(Kind);
}

public static class DeedFamilies
{
    //kinds are numbered in blocks of ten, one block per family.
    public static DeedFamily Of(DeedKind kind)
    {
        int n = (int)kind;
        // For example, kind 45 falls in the 40 to 49 block and gives Beasts; any value of 70 or
        // more lands on War, and a negative value lands on Explore.
        return n switch
        {
            < 10 => DeedFamily.Explore,
            < 20 => DeedFamily.Build,
            < 30 => DeedFamily.Hoard,
            < 40 => DeedFamily.Trophies,
            < 50 => DeedFamily.Beasts,
            < 60 => DeedFamily.Gear,
            < 70 => DeedFamily.Bosses,
            _ => DeedFamily.War,
        };
    }

    public static bool Counted(DeedKind kind)
    {
        // This is a negative test: it is true for any kind not among these fifteen, so an unlisted
        // kind counts by default.
        return kind is not (DeedKind.Reach or DeedKind.Find or DeedKind.Settle
            or DeedKind.PortalRoad or DeedKind.Shipwright or DeedKind.Banner
            or DeedKind.AlliesRoad or DeedKind.Saddle or DeedKind.Wear
            or DeedKind.Wield or DeedKind.Cape or DeedKind.Belt
            or DeedKind.Seek or DeedKind.Fight or DeedKind.Rematch);
    }

    public static bool Measured(DeedKind kind)
    {
        // This is a positive test: it is true only for these ten kinds, so an unlisted kind is not
        // measured.
        return kind is DeedKind.Fortify or DeedKind.Workshop or DeedKind.Fields
            or DeedKind.Stockpile or DeedKind.Larder or DeedKind.Apothecary
            or DeedKind.Quiver or DeedKind.Tame or DeedKind.Stable or DeedKind.Arm;
    }

    /// <summary>True when the deed stands on this list.</summary>
    public static bool Is(this DeedList list, Deed deed)
    {
        return deed != null && deed.List == list;
    }
}

[System.Serializable]
public class DeedLedger
{
    public long playerId;
    public int coinsWaiting;
    /// <summary>
    /// -1 marks no age as paid; Empty tests it with &lt; 0, so any negative value reads as unset.
    /// </summary>
    public int pathPaidAge = -1;
    public List<string> paidSteps = new();
    public List<HandOverOffer> handOvers = new();

    public static string StepKey(int age, int kind, string target)
    {
        // Joins the three parts with '|', so age 2, kind 14 and target "mill" give "2|14|mill";
        // Paid rebuilds the same key and needs an exact string match.
        return age + "|" + kind + "|" + target;
    }

    public bool Paid(int age, int kind, string target)
    {
        return paidSteps.Contains(StepKey(age, kind, target));
    }

    public bool Empty =>
        coinsWaiting <= 0 && pathPaidAge < 0 && paidSteps.Count == 0 && handOvers.Count == 0;
}

[System.Serializable]
public class HandOverOffer
{
    public int amount;
    public long at;
    public string id = "";
    public string kind = "";
    public string prefab = "";
}

[System.Serializable]
public class UiDeed
{
    public int kind;
    public int list;
    public int amount;
    public int progress;
    public int state;
    public int reward;
    public long expiresAt;
    public long doneAt;
    public bool mine;
    public string id = "";
    public string target = "";
    public string rivalTag = "";

    public DeedKind Kind => (DeedKind)kind;
    public DeedList List => (DeedList)list;
    public DeedState State => (DeedState)state;
    public bool IsPvp => List == DeedList.Season || List == DeedList.Feud;
}
