using System.Collections.Generic;
using BepInEx.Configuration;
using ClanWars.I18n;
using HarmonyLib;
using UnityEngine;

namespace ClanWars
{
    public static class BattleTable
    {
        /// <summary>The piece that doubles as the clan battle table.</summary>
        public const string PrefabName = "piece_cartographytable";

        /// <summary>Wager grid: row 0 holds the wagers, row 1 the winnings.</summary>
        public const int WagerCols = 6;
        public const int WagerRow = 0;
        public const int WinningsRow = 1;

        /// <summary>Whether the object is a battle table, judged by its prefab name.</summary>
        public static bool Is(GameObject go) =>
            go != null && Utils.GetPrefabName(go) == PrefabName;

        /// <summary>Open the clan's wager inventory at a table, if the user is close enough and the clan may arrange battles there.</summary>
        public static bool OpenWagers(GameObject table, Humanoid user)
        {
            // Reach is checked before MayArrange, so the cheaper distance test fails first for far
            // users.
            if (user == null || !WithinReach(table, user) || !MayArrange(table)) return false;

            Client.ClanUI.OpenWagerInventory(table);
            return true;
        }

        /// <summary>Whether the user stands within 5 m of the table.</summary>
        public static bool WithinReach(GameObject table, Humanoid user) =>
            table != null && user != null && Utils.GetPrefabName(table) == PrefabName
            && Vector3.Distance(table.transform.position, user.transform.position) <= 5f;

        /// <summary>The configured hotkey opens the clan battles menu for the hovered table the clan holds.</summary>
        public static void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null || Client.ClanUI.IsVisible) return;
            if (!ModConfig.BattleTableHotkey.Value.IsDown()) return;

            // Typing the hotkey into chat, the console, a text box or any open menu must not open
            // the battle menu.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || StoreGui.IsVisible()) return;
            if (InventoryGui.IsVisible()) return;

            var go = player.GetHoverObject();
            // The hover hit may be a child collider, so the table is looked up on the parents.
            var table = go != null ? go.GetComponentInParent<MapTable>() : null;
            if (table == null || !MayArrange(table.gameObject)) return;

            Client.ClanUI.OpenClanBattles(table.gameObject);
        }

        /// <summary>On a gamepad, the alt interaction on a table the clan holds opens the clan battles menu.</summary>
        internal static bool PadOpen(GameObject table, bool hold)
        {
            if (!ZInput.IsGamepadActive() || table == null || !MayArrange(table)) return false;
            // A hold, or a menu already open, still counts as handled so the vanilla alt action
            // never fires underneath the clan menu.
            if (hold || Client.ClanUI.IsVisible) return true;

            Client.ClanUI.OpenClanBattles(table);
            // the press belongs to the GUI now; otherwise the menu opens and shuts again on the same held button
            try
            {
                ZInput.ResetButtonStatus("JoyUse");
                ZInput.ResetButtonStatus("JoyButtonA");
                ZInput.ResetButtonStatus("JoyButtonX");
            }
            catch
            {
            }
            return true;
        }

        /// <summary>The key for the same, for the hover text and the options page.</summary>
        public static string KeyName()
        {
            try
            {
                if (ZInput.IsGamepadActive())
                    return LocalizationRuntime.LocalizeBindings(
                        ZInput.IsNonClassicFunctionality() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use");
                var keyboard = ModConfig.BattleTableHotkey.Value;
                // An unbound hotkey shows the unbound label instead of the name of KeyCode.None.
                return keyboard.MainKey == KeyCode.None ? LocalizationRuntime.ByKey("ui.input.unbound") : keyboard.ToString();
            }
            catch
            {
                // Any failure reading bindings or config falls back to the unbound label so the
                // hover text still builds.
                return LocalizationRuntime.ByKey("ui.input.unbound");
            }
        }

        /// <summary>The local player's clan may arrange battles at a table that lies in the area the clan holds.</summary>
        public static bool MayArrange(GameObject table)
        {
            var client = Client.ClanClient.Instance;
            var player = Player.m_localPlayer;
            if (table == null || player == null) return false;
            // A player with no clan holds nothing, even where the holding lookup would also return
            // an empty id.
            if (string.IsNullOrEmpty(client.State.clanId)) return false;
            return client.ClanHolding(table.transform.position, 0f) == client.State.clanId;
        }
    }

    // Adds the clan battles hint to the hover text of a table the clan holds.
    [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
    public static class Switch_GetHoverText_BattleTable
    {
        static void Postfix(Switch __instance, ref string __result)
        {
            var table = __instance.GetComponentInParent<MapTable>();
            if (table == null || !BattleTable.MayArrange(table.gameObject)) return;

            __result += LocalizationRuntime.FormatText(
                "core.battletable.clan_battles",
                "\n[<color=yellow><b>{keyname}</b></color>] Clan battles",
                new Dictionary<string, string> { ["keyname"] = BattleTable.KeyName() });
        }
    }

    // On a gamepad the alt interaction on a table opens the clan battles menu instead of the vanilla one.
    [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
    public static class Switch_Interact_BattleTable
    {
        static bool Prefix(Switch __instance, bool hold, bool alt, ref bool __result)
        {
            if (!alt) return true;
            var table = __instance.GetComponentInParent<MapTable>();
            // Returning true runs the vanilla interaction, so any table the clan does not hold
            // keeps its normal alt behaviour.
            if (table == null || !BattleTable.PadOpen(table.gameObject, hold)) return true;

            // A tap reports the interaction as handled; a hold reports false so the game does not
            // treat the repeated hold frames as a new use.
            __result = !hold;
            return false;
        }
    }

    // A table that still stores items may not be removed until the wager ledger is ready.
    [HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
    public static class Piece_CanBeRemoved_BattleTable
    {
        /// <summary>Whether a table still holds stored items that the wager ledger has not taken over yet.</summary>
        internal static bool Holding(GameObject go)
        {
            if (go == null || Utils.GetPrefabName(go) != BattleTable.PrefabName) return false;
            // On the server, once the stored wagers are migrated, no table is held back, whatever
            // the client state says.
            if (ZNet.instance != null && ZNet.instance.IsServer() &&
                (Server.ClanServer.Instance?.Db.Store.wagers.migrated ?? false)) return false;
            if (Client.ClanClient.Instance.State.wagerLedgerReady) return false;
            // Any item array on the table's ZDO counts, even an empty one; only a missing array
            // lets the piece go.
            return go.GetComponent<ZNetView>()?.GetZDO()?.GetByteArray(ZDOVars.s_items) != null;
        }

        static void Postfix(Piece __instance, ref bool __result)
        {
            // Only narrows the answer: a piece the game already refuses stays refused.
            if (__result && Holding(__instance.gameObject)) __result = false;
        }
    }

    // Removal requests for such a table are refused as well.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
    public static class WearNTear_RPC_Remove_BattleTable
    {
        /// <summary>
        /// Skipping the original drops the removal request outright, so a stale client cannot
        /// remove what CanBeRemoved would forbid.
        /// </summary>
        static bool Prefix(WearNTear __instance) =>
            !Piece_CanBeRemoved_BattleTable.Holding(__instance.gameObject);
    }
}
