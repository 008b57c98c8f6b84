using System;
using System.Collections.Generic;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client;

/// <summary>
/// Reads what the moshpit milestones reward, and keeps the status effect that carries those rewards on the local player.
/// </summary>
public static class MoshpitHonours
{
    /// <summary>
    /// Kept per thread, so a flag set on one thread is never seen on another.
    /// </summary>
    [ThreadStatic] internal static bool MeleeSwing;

    static SE_Honours _template;

    /// <summary>WOOD is the items an axe chops -- raw and milled and the wood the better axes give.</summary>
    static readonly HashSet<string> WoodItems = new(StringComparer.Ordinal)
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
    };
    /// <summary>
    /// Item names are compared exactly, case included.
    /// </summary>
    static readonly HashSet<string> StoneItems = new(StringComparer.Ordinal) { "Stone", "BlackMarble", "Grausten", "Obsidian" };
    static readonly HashSet<string> OreItems = new(StringComparer.Ordinal)
    {
        "CopperOre", "TinOre", "IronOre", "IronScrap", "CopperScrap", "SilverOre",
        "BlackMetalScrap", "FlametalOre", "FlametalOreNew",
    };

    /// <summary>
    /// Other is the first value, so a default Harvest is Other.
    /// </summary>
    public enum Harvest { Other, Wood, Stone, Ore, Crop_placeholder_removed }
}
