/*
 * Adds two hooks that feed clan code without changing game behaviour: every Character.RPC_Damage
 * hit is passed to BossFightTally.Record, and on a server with a ClanServer instance every
 * incoming routed RPC package is given to OnRoutedRpc first. Any exception is caught and logged
 * through Log.ErrorSeldom under its own key at most once a minute, so a failing hook cannot break
 * damage handling or RPC routing.
 */
using System;
using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
namespace ClanWars.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class Character_RPC_Damage_BossTally
{
    private static void Postfix(Character __instance, HitData hit)
    {
        try
        {
            BossFightTally.Record(__instance, hit);
        }
        catch (Exception e)
        {
            Log.ErrorSeldom("bossfight/tally",
                LocalizationRuntime.Diagnostic("diagnostic.age.tally_failed", new Dictionary<string, string> { ["detail"] = e.ToString() }),
                TimeSpan.FromMinutes(1));
        }
    }
}

[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
public static class ZRoutedRpc_RPC_RoutedRPC_BossFights
{
    private static void Prefix(ZPackage pkg)
    {
        try
        {
            // Clients, a missing ZNet and a missing ClanServer are skipped silently.
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer() || Server.ClanServer.Instance == null)
            {
                return;
            }
            Server.ClanServer.Instance.OnRoutedRpc(pkg);
        }
        catch (Exception e)
        {
            Log.ErrorSeldom("bossfight/relay",
                LocalizationRuntime.Diagnostic("diagnostic.age.relay_failed", new Dictionary<string, string> { ["detail"] = e.ToString() }),
                TimeSpan.FromMinutes(1));
        }
    }
}
