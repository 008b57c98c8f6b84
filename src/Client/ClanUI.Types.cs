/*
 * Declares the private enums naming the clan window's tabs, pages, views and flow steps, two
 * Harmony prefixes that run before InventoryGui.Update, and two small components attached to UI
 * objects. The prefixes hand the guide pad key and the hall's close-on-inventory-key check to
 * ClanUI before the inventory GUI updates. HallBadge forwards pointer hovers to ClanUI with its
 * Key.
 */
using System;
using BepInEx.Configuration;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Server;
using ClanWars.Store;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ClanWars.Client.UiStyle;

namespace ClanWars.Client
{
  public static partial class ClanUI
  {
    private enum Tab { Raids, Roster, Diplomacy, Trade, Bases, Enemies, Relics, Battles, Deeds, Logs, Rules }
    /// <summary>
    /// The declared order gives Opponent 0, Team 1 and Wager 2.
    /// </summary>
    private enum BattleFlowStep { Opponent, Team, Wager }
    private enum BattleTab { Duels, Clan }
    private enum GuidePage
    {
      NoClan, Roster, Invite, Diplomacy, Trade, Composer, Counter, ChestPick, Bases, Enemies, Relics, Duels,
      ClanBattles, Hall, HallBoard, HallClans, Raids, TradeLog, RaidLog, BattleLog, BossHistory, SeasonLog,
      Rules, Store, Warlord, Deeds
    }
    private enum HallView { Ladder, Board, Clans }
    private enum LogTab { Trade, Raids, Battles, Bosses, Seasons }
    private enum RelicTab { Active, Bosses }
    private enum StorePage { Upgrades, Trinkets, Collect }
    private enum WarlordPage { Deeds, Armoury, Workshop, Sell }
    private enum RuleTab
    {
      Clans, Combat, Territory, Raids, Ravens, Trade, Relics, Battles, Renown, Store, Deeds, Characters
    }
    private enum CardPart { Single, Top, Mid, Bottom }
  }

  /// <summary>
  /// Two separate patch classes target the same method, so both prefixes run before it.
  /// </summary>
  [HarmonyPatch(typeof(InventoryGui), "Update")]
  public static class InventoryGui_Update_GuideKey { static void Prefix() => ClanUI.GuidePadKey(); }

  [HarmonyPatch(typeof(InventoryGui), "Update")]
  public static class InventoryGui_Update_HallKey { static void Prefix() => ClanUI.CloseHallOnInventoryKey(); }

  /// <summary>
  /// Key must be set by whoever adds the component, because a hover passes it as is to
  /// LookAtMilestone.
  /// </summary>
  internal sealed class HallBadge : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler
  {
    internal string Key;
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) => ClanUI.LookAtMilestone(Key);
  }

  /// <summary>
  /// Holds a reference to the slot's icon Image so code can reach it from the slot object.
  /// </summary>
  internal sealed class StoreSlotTag : MonoBehaviour { internal Image Icon; }
}
