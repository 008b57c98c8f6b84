/*
 * Adds a Clan mode to the TargetPortal mod, found at runtime by assembly name, in which a portal
 * belongs to one clan. A transpiler routes TargetPortal's map reads of portal modes through
 * ModeSeenBy, so members of the owning clan see such a portal as public. Patches on
 * TeleportWorld.Interact watch each mode change and undo or extend it with routed RPCs, and a
 * hover-text postfix names the mode. The owning clan is kept on the portal's ZDO under its own key
 * and is written through an RPC that RegisterRpc sets up only once Apply has fully succeeded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // TargetPortal's portals get a Clan mode: the clan that set it sees the portal as public.
    internal static class TargetPortalClanMode
    {
        public const string PluginGuid = "org.bepinex.plugins.targetportal";
        /// <summary>
        /// Mode numbers are TargetPortal's and are stored under ModeKey; ClanMode is the added one,
        /// and PublicMode is what clan members see in its place.
        /// </summary>
        public const int ClanMode = 5;
        const int PublicMode = 0;
        const string ModeKey = "TargetPortal PortalMode";
        const string OwnerIdKey = "TargetPortal PortalOwnerId";
        const string OwnerNameKey = "TargetPortal PortalOwnerName";
        const string ModeRpc = "TargetPortals ChangePortalMode";
        const string ClanKey = "ClanWars PortalClan";
        const string ClanRpc = "ClanWars TargetPortalClan";

        static readonly MethodInfo ReadMode = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetInt), new[] { typeof(string), typeof(int) });

        static bool _applied;
        static bool _active;
        static int _replaced;
        static ZDO _toggled;
        static int _before;
        static string _owner;
        static string _ownerName;

        internal static void Apply()
        {
            // Runs once: _applied is set before any lookup, so a failed attempt is never retried.
            if (_applied || Plugin.Patcher == null) return;
            _applied = true;

            Type map = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (assembly.GetName().Name == "TargetPortal")
                    map = assembly.GetType("TargetPortal.Map", false);
            if (map == null) return;

            try
            {
                var addPins = AccessTools.Method(map, "AddPortalPins");
                if (addPins == null)
                {
                    Log.Warn("TargetPortal is loaded but its portal map is not laid out as Clan Wars expects; its portals get no Clan mode.");
                    return;
                }
                Plugin.Patcher.Patch(addPins, transpiler: new HarmonyMethod(typeof(TargetPortalClanMode), nameof(SeeClanPortals)));
                // If the transpiler found no mode read, the other patches stay unapplied and
                // _active stays false, so no Clan mode appears anywhere.
                if (_replaced == 0)
                {
                    Log.Warn("TargetPortal's portal map reads portal modes differently than Clan Wars expects; its portals get no Clan mode.");
                    return;
                }

                var interact = AccessTools.Method(typeof(TeleportWorld), nameof(TeleportWorld.Interact));
                // Harmony runs higher priorities first, so the prefix reads the portal before most
                // other prefixes, and the postfix at 0 sees the mode after the other postfixes.
                Plugin.Patcher.Patch(interact, prefix: new HarmonyMethod(typeof(TargetPortalClanMode), nameof(BeforeToggle)) { priority = 800 });
                Plugin.Patcher.Patch(interact, postfix: new HarmonyMethod(typeof(TargetPortalClanMode), nameof(AfterToggle)) { priority = 0 });
                Plugin.Patcher.Patch(AccessTools.Method(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText)),
                    postfix: new HarmonyMethod(typeof(TargetPortalClanMode), nameof(NameClanMode)) { priority = 0 });

                _active = true;
                Log.Info("TargetPortal found: its portals gain a Clan mode.");
            }
            catch (Exception e)
            {
                Log.Warn("Could not give TargetPortal's portals a Clan mode: " + e.Message);
            }
        }

        internal static void RegisterRpc()
        {
            if (!_active || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.Register<ZDOID, string>(ClanRpc, OnClanWritten);
        }

        static void OnClanWritten(long sender, ZDOID portal, string clan)
        {
            // Each receiver writes the clan onto its own copy of the ZDO if it has one; a null
            // clan is stored as empty.
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(portal) : null;
            if (zdo != null) zdo.Set(ClanKey, clan ?? "");
        }

        // Every mode the portal map reads goes through ModeSeenBy.
        static IEnumerable<CodeInstruction> SeeClanPortals(IEnumerable<CodeInstruction> code)
        {
            foreach (var instruction in code)
            {
                if (instruction.Calls(ReadMode))
                {
                    // A static call that takes the ZDO as its first argument uses the same stack
                    // as the instance call it replaces.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(TargetPortalClanMode), nameof(ModeSeenBy));
                    _replaced++;
                }
                yield return instruction;
            }
        }

        public static int ModeSeenBy(ZDO zdo, string key, int fallback)
        {
            int mode = zdo.GetInt(key, fallback);
            // Only a Clan-mode read of the mode key is rewritten, and only for a member of the
            // clan stored on the portal: mode 5 with the clan key equal to my clan id reads as 0,
            // and for anyone else it stays 5.
            if (mode != ClanMode || key != ModeKey || !OpenToMe(zdo)) return mode;
            return PublicMode;
        }

        static bool OpenToMe(ZDO zdo)
        {
            var clan = ClanClient.Instance.MyClan();
            return clan != null && zdo.GetString(ClanKey, "") == clan.id;
        }

        static void BeforeToggle(TeleportWorld __instance)
        {
            _toggled = null;
            var view = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            _toggled = zdo;
            // The mode and owner from before the interaction are kept so that AfterToggle can undo
            // the change with the same owner.
            _before = zdo.GetInt(ModeKey, PublicMode);
            _owner = zdo.GetString(OwnerIdKey, "");
            _ownerName = zdo.GetString(OwnerNameKey, "");
        }

        static void AfterToggle(TeleportWorld __instance)
        {
            var zdo = _toggled;
            _toggled = null;
            if (zdo == null || ZRoutedRpc.instance == null) return;

            int mode = zdo.GetInt(ModeKey, PublicMode);
            if (mode == _before) return;

            var clan = ClanClient.Instance.MyClan();
            bool barred = !ClanPortals.MayUse(__instance.transform.position);
            // A change is undone when the portal's place bars clan portals, or when it was in Clan
            // mode and belongs to another clan or the toggler has none; the refusal message is
            // shown only in the first case.
            bool notOurs = _before == ClanMode && (clan == null || zdo.GetString(ClanKey, "") != clan.id);
            if (barred | notOurs)
            {
                // The change is taken back.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, ModeRpc, zdo.m_uid, _before, _owner, _ownerName);
                if (barred) ClanPortals.Refuse(Player.m_localPlayer);
                return;
            }

            // Turned to public from any mode but Clan: the portal becomes the toggler's clan's.
            if (mode != PublicMode || _before == ClanMode || clan == null) return;
            // Both RPCs go to every peer. First the clan is stored, then TargetPortal's own RPC
            // sets the mode to Clan with the current owner. So a cycle that lands on public from
            // another mode ends in Clan mode, while leaving Clan for public stays public.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ClanRpc, zdo.m_uid, clan.id);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ModeRpc, zdo.m_uid, ClanMode,
                zdo.GetString(OwnerIdKey, ""), zdo.GetString(OwnerNameKey, ""));
        }

        static void NameClanMode(TeleportWorld __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result)) return;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetInt(ModeKey, PublicMode) != ClanMode) return;
            // Where the hover text of a Clan-mode portal holds the bare number before " (Owner: ",
            // that piece is swapped for the rendered word Clan.
            string shown = ClanMode + " (Owner: ";
            if (__result.Contains(shown))
                __result = __result.Replace(shown, LocalizationRuntime.Render("Clan") + " (Owner: ");
        }
    }
}
