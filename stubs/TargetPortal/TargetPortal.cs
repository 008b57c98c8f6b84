// Stand-in for the TargetPortal mod (assembly TargetPortal), which Clan Wars looks up by assembly name
// (src/Patches/TargetPortalClanMode.cs), written from those lookups. Its plain part: each portal has a mode in its ZDO
// ("TargetPortal PortalMode", with its owner's id and name), changed through the routed RPC
// "TargetPortals ChangePortalMode"; using a portal with the alternative key switches it between public and private;
// and the map, when opened large, pins the portals its reader may use: the public ones and the reader's own private ones
// (TargetPortal.Map.AddPortalPins, which reads each mode with ZDO.GetInt(string, int)).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TargetPortal
{
    public enum PortalMode { Public, Private, Group, Admin, Guild }

    [BepInPlugin("org.bepinex.plugins.targetportal", "TargetPortal", "1.1.0")]
    public class TargetPortal : BaseUnityPlugin
    {
        internal const string ModeKey = "TargetPortal PortalMode";
        internal const string OwnerIdKey = "TargetPortal PortalOwnerId";
        internal const string OwnerNameKey = "TargetPortal PortalOwnerName";
        internal const string ModeRpc = "TargetPortals ChangePortalMode";
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Info.Metadata.GUID);
            _harmony.PatchAll(typeof(TargetPortal).Assembly);
        }

        private void OnDestroy() => _harmony?.UnpatchAll(_harmony.Id);

        internal static void OnChangeMode(long sender, ZDOID portal, int mode, string ownerId, string ownerName)
        {
            var zdo = ZDOMan.instance?.GetZDO(portal);
            if (zdo == null) return;
            zdo.Set(ModeKey, mode);
            zdo.Set(OwnerIdKey, ownerId ?? "");
            zdo.Set(OwnerNameKey, ownerName ?? "");
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class RegisterModeRpc
    {
        private static void Postfix() => ZRoutedRpc.instance?.Register<ZDOID, int, string, string>(TargetPortal.ModeRpc, TargetPortal.OnChangeMode);
    }

    // Using a portal with the alternative key switches its mode between public and private (the toggler's).
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class ToggleMode
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold) return true;
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            var player = human as Player;
            if (zdo == null || player == null || ZRoutedRpc.instance == null) return true;
            var next = zdo.GetInt(TargetPortal.ModeKey, (int)PortalMode.Public) == (int)PortalMode.Public ? PortalMode.Private : PortalMode.Public;
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, TargetPortal.ModeRpc, zdo.m_uid, (int)next, player.GetPlayerID().ToString(), player.GetPlayerName());
            __result = true;
            return false;
        }
    }

    // The portal pins on the map.
    public static class Map
    {
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddPortalPins()
        {
            RemovePortalPins();
            var map = Minimap.instance;
            var me = Player.m_localPlayer;
            if (map == null || ZDOMan.instance == null) return;
            var portals = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("portal_wood", portals, ref index)) { }
            foreach (var zdo in portals)
            {
                int mode = zdo.GetInt(TargetPortal.ModeKey, (int)PortalMode.Public);
                bool mine = me != null && zdo.GetString(TargetPortal.OwnerIdKey, "") == me.GetPlayerID().ToString();
                if (mode == (int)PortalMode.Public || (mode == (int)PortalMode.Private && mine))
                    Pins.Add(map.AddPin(zdo.GetPosition(), Minimap.PinType.Icon4, zdo.GetString("tag", ""), false, false));
            }
        }

        public static void RemovePortalPins()
        {
            foreach (var pin in Pins) Minimap.instance?.RemovePin(pin);
            Pins.Clear();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    internal static class PinsWithTheMap
    {
        private static void Postfix(Minimap.MapMode mode)
        {
            if (mode == Minimap.MapMode.Large) Map.AddPortalPins();
            else Map.RemovePortalPins();
        }
    }
}
