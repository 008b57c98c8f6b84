/*
 * Harmony patches that keep the game from acting on keyboard, mouse and gamepad input while a Clan
 * Wars screen is open, and that add clan tags to chat sender names. Each input patch reads the
 * screens' static open or blocking flags and either overrides the game's answer afterwards or
 * clears input before the hotbar reads it. Chat names are changed along two paths.
 * OnNewChatMessage swaps the UserInfo name and puts it back in a finalizer. AddString raises a
 * thread-local flag that the next ZNet player lookup uses up.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using ClanWars.Client;
using ClanWars.Store;
using ClanWars.Deeds;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    public static class TextInput_IsVisible_Patch
    {
        static void Postfix(ref bool __result)
        {
            // Reporting a text input as visible makes any game code that asks whether a text box
            // is open behave as though one is.
            if (ClanUI.BlocksPlayerInput || MoshpitTravel.Active || StoreWindow.BlocksPlayerInput || WarlordWindow.BlocksPlayerInput) __result = true;
        }
    }

    [HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.Update))]
    public static class HotkeyBar_Update_Patch
    {
        static void Prefix()
        {
            if (!ClanUI.BlocksPlayerInput && !MoshpitTravel.Active && !StoreWindow.BlocksPlayerInput && !WarlordWindow.BlocksPlayerInput) return;
            try
            {
                // Clears the gamepad hotbar buttons before HotkeyBar.Update reads them; any
                // exception here is ignored.
                ZInput.ResetButtonStatus("JoyHotbarUse");
                ZInput.ResetButtonStatus("JoyHotbarLeft");
                ZInput.ResetButtonStatus("JoyHotbarRight");
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    public static class GameCamera_UpdateMouseCapture_Patch
    {
        static void Postfix()
        {
            // BedRespawn frees the cursor here but, unlike the other screens, blocks no other
            // input in these patches.
            if (!ClanUI.IsVisible && !BedRespawn.Active && !MoshpitTravel.Active && !StoreWindow.IsOpen && !WarlordWindow.IsOpen) return;
            // As a postfix this runs after the game has set its capture, so the cursor is unlocked
            // and shown whatever the game chose.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    public static class ZInput_GetMouseScrollWheel_Patch
    {
        static void Postfix(ref float __result)
        {
            if (ClanUI.IsVisible || StoreWindow.IsOpen || WarlordWindow.IsOpen) __result = 0f;
        }
    }

    /// <summary>
    /// The same zeroing applied to the internal reader, which is found by name.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
    public static class ZInput_InternalGetMouseScrollWheel_Patch
    {
        static void Postfix(ref float __result)
        {
            if (ClanUI.IsVisible || StoreWindow.IsOpen || WarlordWindow.IsOpen) __result = 0f;
        }
    }

    [HarmonyPatch]
    public static class Input_GetAxis_ScrollWheel_Patch
    {
        // The axis Valheim and the camera read.
        const string Wheel = "Mouse ScrollWheel";

        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            var found = new System.Collections.Generic.List<MethodBase>();
            // The public Input.GetAxis and the internal unsafe-utility GetAxis are each patched if
            // present; either may be absent, so only the ones found are returned.
            var inputClass = AccessTools.Method(typeof(UnityEngine.Input), "GetAxis", new[] { typeof(string) });
            if (inputClass != null) found.Add(inputClass);
            var unsafeUtil = AccessTools.TypeByName("UnityEngine.Internal.InputUnsafeUtility");
            var method = unsafeUtil != null
                ? AccessTools.Method(unsafeUtil, "GetAxis", new[] { typeof(string) })
                : null;
            if (method != null) found.Add(method);
            if (found.Count == 0)
                Log.Warn("Could not find the old mouse-wheel reading; the camera may zoom behind the clan panel.");
            return found;
        }

        static void Postfix(string axisName, ref float __result)
        {
            // Only a nonzero scroll-wheel reading is zeroed; every other axis passes through
            // untouched.
            if (__result == 0f || axisName != Wheel) return;
            if (ClanUI.IsVisible || StoreWindow.IsOpen || WarlordWindow.IsOpen) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.HasFocus))]
    public static class Chat_HasFocus_Patch
    {
        static void Postfix(ref bool __result)
        {
            if (__result) return;
            if (ClanUI.AnyInputFocused() || TradePostButton.IsTyping) __result = true;
        }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
    public static class Menu_Show_Patch
    {
        /// <summary>
        /// Returning false skips the game's menu. One press closes only the first open screen in
        /// the order travel, store, warlord window, clan panel; the next press reaches the next
        /// one.
        /// </summary>
        static bool Prefix()
        {
            // Escape belongs to Clan Wars while one of its screens is open.
            if (MoshpitTravel.Active) { MoshpitTravel.Close(); return false; }
            if (StoreWindow.IsOpen) { StoreWindow.Close(); return false; }
            if (WarlordWindow.IsOpen) { WarlordWindow.Close(); return false; }
            if (!ClanUI.IsVisible) return true;
            ClanUI.Hide();
            return false;
        }
    }

    // A chat sender's name with the clan's tag and a colour for fighters.
    static class ChatName
    {
        public static string Decorate(long peer, string name)
        {
            var client = ClanClient.Instance;
            // Resolves peer to player to clan. A combatant with a clan gets the first colour and
            // everyone else the second; the tag and status icon are added only when the option is
            // on and the clan is found.
            var playerId = client.PlayerIdOfPeer(peer);
            var clanId = client.ClanIdOf(playerId);
            var colour = clanId != null && client.IsCombatant(playerId) ? "#C86F6F" : "#E8E8E8";
            string line = $"<color={colour}>{Names.Caps(name)}</color>";
            var clan = client.ClanById(clanId);
            if (ModConfig.ShowTagInChat.Value && clan != null)
                line = $"[{clan.tag}]{client.StatusIcon(clanId)} {line}";
            return line;
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.OnNewChatMessage))]
    public static class Chat_OnNewChatMessage_Patch
    {
        static void Prefix(long senderID, UserInfo sender, out string __state)
        {
            __state = null;
            if (sender == null || string.IsNullOrEmpty(sender.Name)) return;
            // The original name is kept in __state so the finalizer can put it back.
            __state = sender.Name;
            sender.Name = ChatName.Decorate(senderID, sender.Name);
        }

        static Exception Finalizer(UserInfo sender, string __state, Exception __exception)
        {
            // Runs even when the chat method throws, so the shared UserInfo never keeps the
            // decorated name; the exception is passed on unchanged.
            if (__state != null && sender != null) sender.Name = __state;
            return __exception;
        }
    }

    // While the chat adds a line, the sender's name looked up by ZNet is decorated.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.AddString),
        new[] { typeof(Splatform.PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) })]
    public static class Chat_AddString_Patch
    {
        // Thread-local, so a lookup on another thread never sees it; it is true only between a
        // Chat's AddString prefix and either the first ZNet lookup or the finalizer.
        [ThreadStatic] internal static bool Composing;

        static void Prefix(Terminal __instance)
        {
            Composing = __instance is Chat;
        }

        static Exception Finalizer(Exception __exception)
        {
            Composing = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.TryGetPlayerByPlatformUserID))]
    public static class ZNet_TryGetPlayerByPlatformUserID_Patch
    {
        static void Postfix(bool __result, ref ZNet.PlayerInfo playerInfo)
        {
            if (!Chat_AddString_Patch.Composing) return;
            // Cleared at once, so only the first lookup during one AddString gets a decorated
            // name.
            Chat_AddString_Patch.Composing = false;
            if (!__result || string.IsNullOrEmpty(playerInfo.m_name)) return;
            playerInfo.m_name = ChatName.Decorate(playerInfo.m_characterID.UserID, playerInfo.m_name);
        }
    }
}
