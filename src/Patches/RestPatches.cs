/*
 * Ties bed ownership to clan lands. BedRules lets a player own a bed only when no clan holds its
 * spot or the player's clan does; Interact refuses and flashes the ward otherwise, and
 * RPC_SetOwner blocks owner changes that fail the rule. BedShelter.Claiming is set only during
 * Bed.Interact so that CheckExposure passes when the clan rules do not require shelter. After a
 * claiming interaction that moves the local player's spawn point to the bed, the bed's ZDO id is
 * sent as "bed_claimed".
 */
using System;
using System.Reflection;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
namespace ClanWars.Patches;

public static class BedRules
{
    public static bool MayClaim(Bed bed, long playerId)
    {
        // A null bed or a zero id is always allowed; while claims are still unknown every claim is
        // denied. Otherwise a bed in unheld land, or in the player's own clan's land, may be
        // claimed.
        if (bed == null || playerId == 0L)
        {
            return true;
        }
        if (!ClanClient.Instance.ClaimsKnown)
        {
            return false;
        }
        string holder = ClanClient.Instance.ClanHolding(bed.transform.position, 0f);
        return holder == null || ClanClient.Instance.ClanIdOf(playerId) == holder;
    }

    public static long Owner(Bed bed)
    {
        try
        {
            // The owner is read through the private GetOwner; 0 is returned when the method is
            // missing or the call throws.
            return OwnerM != null ? (long)OwnerM.Invoke(bed, null) : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    public static bool WakesHere(Bed bed)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (bed == null || profile == null || ZNet.instance == null)
        {
            return false;
        }
        try
        {
            // A custom spawn point within 1 unit of the bed's spawn point counts as waking here.
            return profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), bed.GetSpawnPoint()) < 1f;
        }
        catch
        {
            return false;
        }
    }

    private static readonly MethodInfo OwnerM = AccessTools.Method(typeof(Bed), "GetOwner");
}

[HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
public static class Bed_Interact_ClanClaim
{
    private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
    {
        Player player = human as Player;
        if (repeat || player == null || player != Player.m_localPlayer)
        {
            return true;
        }
        long player_id = player.GetPlayerID();
        // The current owner and any player allowed by MayClaim pass through to the game.
        if (BedRules.Owner(__instance) == player_id || BedRules.MayClaim(__instance, player_id))
        {
            return true;
        }
        // Unknown claims are reported separately, since MayClaim also refuses while they are
        // unknown.
        if (!ClanClient.Instance.ClaimsKnown)
        {
            ClanCenterNotice.Show("The clan lands around you are still arriving. Try again in a moment.");
            __result = false;
            return false;
        }
        ClanCenterNotice.Show("This bed lies in another clan's land. Only that clan can claim it.");
        Vector3 bed_at = __instance.transform.position;
        // The claim at the bed is flashed if there is one, otherwise the outpost there.
        SyncClaim claim = ClanClient.Instance.ClaimAt(bed_at);
        if (claim != null)
        {
            ClanWard.Flash(claim);
        }
        else
        {
            ClanWard.Flash(ClanClient.Instance.OutpostAt(bed_at));
        }
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(Bed), nameof(Bed.RPC_SetOwner))]
public static class Bed_RPC_SetOwner_ClanClaim
{
    /// <summary>
    /// Clearing the owner with uid 0 is always let through; any other owner must pass MayClaim,
    /// whoever sent the RPC.
    /// </summary>
    private static bool Prefix(Bed __instance, long uid) => uid == 0L || BedRules.MayClaim(__instance, uid);
}

public static class BedShelter
{
    public static bool Claiming;

    public static bool IsClaim(Bed bed)
    {
        if (bed == null)
        {
            return false;
        }
        try
        {
            // A bed counts as a claim when it is not the player's (or IsMine cannot be found) or
            // is not current; any exception counts as no claim.
            return !(MineM != null && (bool)MineM.Invoke(bed, null)) || !bed.IsCurrent();
        }
        catch
        {
            return false;
        }
    }

    private static readonly MethodInfo MineM = AccessTools.Method(typeof(Bed), "IsMine");
}

[HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
public static class Bed_Interact_Shelter
{
    /// <summary>
    /// Claiming is true only for a claiming interaction when the rules do not need shelter; the
    /// Finalizer clears it even if Interact throws.
    /// </summary>
    private static void Prefix(Bed __instance) => BedShelter.Claiming =
        !ClanClient.Instance.Rules.bedsNeedShelter && BedShelter.IsClaim(__instance);
    private static Exception Finalizer(Exception __exception) { BedShelter.Claiming = false; return __exception; }
}
[HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
public static class Bed_Interact_Claimed
{
    /// <summary>
    /// Decided before Interact runs: a claim, not a repeat, and either not yet the spawn point or
    /// without an owner; the postfix then sends only if the bed became the spawn point.
    /// </summary>
    private static void Prefix(Bed __instance, bool repeat, out bool __state) =>
        __state = !repeat && BedShelter.IsClaim(__instance) && (!BedRules.WakesHere(__instance) || BedRules.Owner(__instance) == 0L);
    private static void Postfix(Bed __instance, Humanoid human, bool __state)
    {
        if (!__state || human != Player.m_localPlayer || __instance == null)
        {
            return;
        }
        if (!BedRules.WakesHere(__instance))
        {
            return;
        }
        ZNetView view = __instance.GetComponent<ZNetView>();
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }
        ZDOID zid = zdo.m_uid;
        // The ZDO id is sent as its user id and id parts, each as a string.
        ClanClient.Instance.Command("bed_claimed",
            zid.UserID.ToString(), zid.ID.ToString());
    }
}
[HarmonyPatch(typeof(Bed), nameof(Bed.CheckExposure))]
public static class Bed_CheckExposure_Shelter
{
    private static bool Prefix(ref bool __result)
    {
        // While Claiming is set, CheckExposure is skipped and returns true; at any other time the
        // game's check runs.
        if (!BedShelter.Claiming)
        {
            return true;
        }
        __result = true;
        return false;
    }
}
