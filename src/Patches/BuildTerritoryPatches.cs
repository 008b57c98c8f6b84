/*
 * Enforces territory build rules for the local player only, by asking BuildTerritory.Refusal for a
 * reason at the point where a piece would go; a null reason means the piece is allowed. The
 * TryPlacePiece and PlacePiece prefixes block a refused placement and show the reason, and the
 * TryPlacePiece postfix passes each successful placement to NotePlaced. The HaveRequirements and
 * UpdatePlacementGhost postfixes make the build menu and the ghost show a refused piece as
 * unavailable, and the Message prefix swaps generic game messages for the specific reason.
 * PieceRemoval is a depth counter held around RemovePiece, so the Piece.CanBeRemoved patch can
 * record why a removal was refused and Message can show that reason.
 */
using System.Reflection;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
namespace ClanWars.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class Player_TryPlacePiece_Territory
{
    /// <summary>
    /// Returning false skips the game's TryPlacePiece, and the false __result makes the placement
    /// fail. Other players' calls fall through unchanged.
    /// </summary>
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }
        // The same PlacementPoint is used by the postfix, so the point that was checked is the
        // point that gets recorded.
        string refusal = BuildTerritory.Refusal(piece, BuildTerritory.PlacementPoint(__instance, piece));
        if (refusal == null)
        {
            return true;
        }
        Compat.ShowCenterMessage(refusal);
        __result = false;
        return false;
    }

    /// <summary>
    /// Postfixes run even when the prefix skipped the original, but __result is then false, so
    /// refused or failed placements never reach NotePlaced.
    /// </summary>
    private static void Postfix(Player __instance, Piece piece, bool __result)
    {
        if (__result && __instance == Player.m_localPlayer)
        {
            BuildTerritory.NotePlaced(piece, BuildTerritory.PlacementPoint(__instance, piece));
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
public static class Player_PlacePiece_Territory
{
    private static bool Prefix(Player __instance, Piece piece, Vector3 pos, bool doAttack)
    {
        // Calls with doAttack set and null pieces are passed straight to the game.
        if (doAttack || piece == null || __instance != Player.m_localPlayer)
        {
            return true;
        }
        string refusal = BuildTerritory.Refusal(piece, pos);
        // Even with no territory refusal, placement is skipped when PrivateArea.CheckAccess denies
        // pos; in that case this prefix shows no message of its own.
        if (refusal == null && PrivateArea.CheckAccess(pos, 0f, true, false))
        {
            return true;
        }
        if (refusal != null)
        {
            Compat.ShowCenterMessage(refusal);
        }
        return false;
    }
}

/// <summary>Keeps the reason a piece could not be removed while the local player is removing one.</summary>
public static class PieceRemoval
{
    /// <summary>
    /// _depth counts nested RemovePiece calls made by the local player; _why keeps the latest
    /// refusal reason while _depth is above zero.
    /// </summary>
    private static int _depth;
    private static string _why;

    public static bool Removing => _depth > 0;

    public static void Refuse(string why)
    {
        // Calls outside a removal and null or empty reasons are ignored, so a later reason
        // overwrites an earlier one but nothing can clear it early.
        if (Removing && !string.IsNullOrEmpty(why))
        {
            _why = why;
        }
    }

    /// <summary>
    /// Null outside a removal, so a reason from an earlier removal cannot reach a later message.
    /// </summary>
    internal static string Reason => Removing ? _why : null;

    internal static void Enter()
    {
        _depth++;
    }

    internal static void Leave()
    {
        // Only a positive count is decremented, so an unmatched Leave cannot push it below zero.
        // Example: Enter, Enter, Leave leaves depth 1 and keeps the reason; the next Leave reaches
        // 0 and clears it.
        if (_depth > 0 && --_depth == 0)
        {
            _why = null;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
public static class Player_RemovePiece_Asking
{
    private static void Prefix(Player __instance, out bool __state)
    {
        // __state records whether Enter was called, so the Finalizer calls Leave only for the
        // local player's calls and the pair stays balanced.
        __state = __instance == Player.m_localPlayer;
        if (__state)
        {
            PieceRemoval.Enter();
        }
    }

    /// <summary>
    /// A finalizer runs even when RemovePiece throws, so the depth is still restored; returning
    /// __exception rethrows it unchanged.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, bool __state)
    {
        if (__state)
        {
            PieceRemoval.Leave();
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
public static class Player_HaveRequirements_Territory
{
    private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        // Only a true result is ever narrowed to false. IsKnown mode is left alone, so refused
        // pieces stay listed.
        if (!__result || __instance != Player.m_localPlayer)
        {
            return;
        }
        if (mode == Player.RequirementMode.IsKnown)
        {
            return;
        }
        // CanBuild mode checks at the build point; the other modes check at the player's own
        // position.
        Vector3 point = mode == Player.RequirementMode.CanBuild ? BuildTerritory.BuildPoint(__instance) : __instance.transform.position;
        if (BuildTerritory.Refusal(piece, point) != null)
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Message))]
public static class Player_Message_Territory
{
    private static void Prefix(Player __instance, ref string msg)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        // PieceRemoval.Reason is only non-null during a local removal, so the generic message is
        // replaced only by a reason recorded in that removal.
        if (msg == "$msg_cantremovenow")
        {
            string why = PieceRemoval.Reason;
            if (why != null)
            {
                msg = why;
            }
            return;
        }
        if (msg != "$msg_missingrequirement")
        {
            return;
        }
        // A missing-requirement message can come from the territory check in HaveRequirements;
        // recomputing the refusal for the selected piece at the build point puts the specific
        // reason in its place, otherwise the game's text stays.
        Piece piece = __instance.GetSelectedPiece();
        if (piece == null)
        {
            return;
        }
        string refusal = BuildTerritory.Refusal(piece, BuildTerritory.BuildPoint(__instance));
        if (refusal != null)
        {
            msg = refusal;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class Player_UpdatePlacementGhost_Territory
{
    /// <summary>
    /// The private members are looked up by name once; if any lookup fails, the postfix does
    /// nothing.
    /// </summary>
    private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
    private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static readonly MethodInfo MarkInvalid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || Status == null || Ghost == null || MarkInvalid == null)
        {
            return;
        }
        // Only a ghost the game already judged valid is examined, so other statuses and their
        // messages stay as they are.
        if (__instance.GetPlacementStatus() != Player.PlacementStatus.Valid)
        {
            return;
        }
        GameObject ghost = Ghost.GetValue(__instance) as GameObject;
        Piece piece = ghost != null ? ghost.GetComponent<Piece>() : null;
        if (piece == null || BuildTerritory.Refusal(piece, ghost.transform.position) == null)
        {
            return;
        }
        // The ghost is marked invalid and the status set to the existing PrivateZone value, so the
        // game treats the spot as blocked.
        MarkInvalid.Invoke(__instance, new object[] { false });
        Status.SetValue(__instance, Player.PlacementStatus.PrivateZone);
    }
}
