using ClanWars.Client;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars;

/// If player tries to place a Clan Outpost Flag without a clan, or too close to another Clan Outpost Flag, deny it.
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
public static class Player_TryPlacePiece_OutpostFlag
{
  static bool Prefix(Player __instance, Piece piece, ref bool __result)
  {
    // Non-flag pieces pass straight through, leaving other building unaffected.
    if (piece == null || !ClanOutpostFlag.Is(piece.gameObject))
      return true; // Let vanilla run.

    if (Player.m_localPlayer == null)
      return true;

    string errorMessage = null; // Stays null if no errors, so we let vanilla code run afterwards.

    if (ClanClient.Instance.MyClan() == null)
      errorMessage = "Join a clan to raise a Clan Outpost Flag";
    else
    {
      // Spacing is checked at the placement point, not the player's position.
      var flagPos = BuildTerritory.PlacementPoint(__instance, piece);
      if (!ClanOutpostFlag.SpacingLooksOk(flagPos, out var newErrorMessage))
        errorMessage = newErrorMessage;
    }

    if (errorMessage == null)
      return true;

    // Can't place here.
    Compat.ShowCenterMessage(errorMessage);
    // Placement is reported as failed to the caller; without this, the default false would still
    // be returned but set explicitly to match the refusal.
    __result = false;
    // Returning false skips vanilla TryPlacePiece, so the flag is never built.
    return false;
  }
}
