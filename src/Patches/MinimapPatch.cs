using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using HarmonyLib;

namespace ClanWars.Patches
{
    // The minimap is touched at several points. Update is where the War Map is
    // drawn each frame. UpdatePins lets it filter the pins shown. OnMapLeftClick
    // and RemovePinUnderPointer hand clicks to the War Map first.
    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class Minimap_Update_Patch
    {
        static void Postfix(Minimap __instance)
        {
            WarMap.Tick(__instance);
            MinimapEvents.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    public static class Minimap_UpdatePins_Patch
    {
        static void Postfix(Minimap __instance) => WarMap.FilterPins(__instance);
    }

    // A random event sits on the map as two pins that live on the map instance
    // rather than in m_pins: the area ring and the event centre. Unless
    // MapEvents asks for them, both are removed and the game's update is skipped.
    [HarmonyPatch(typeof(Minimap), "UpdateEventPin")]
    public static class Minimap_UpdateEventPin_Patch
    {
        static readonly System.Reflection.FieldInfo AreaPinF =
            AccessTools.Field(typeof(Minimap), "m_randEventAreaPin");

        static readonly System.Reflection.FieldInfo EventPinF =
            AccessTools.Field(typeof(Minimap), "m_randEventPin");

        static bool Prefix(Minimap __instance)
        {
            // If either field cannot be found, the game's own event pin logic runs untouched.
            if (AreaPinF == null || EventPinF == null) return true;
            if (MapEvents.ShowEventPin())            return true;

            Drop(__instance, AreaPinF);
            Drop(__instance, EventPinF);
            return false;
        }

        static void Drop(Minimap map, System.Reflection.FieldInfo field)
        {
            // The field is cleared after removal so the game does not later act on a pin that is
            // no longer on the map.
            if (field.GetValue(map) is Minimap.PinData pin)
            {
                map.RemovePin(pin);
                field.SetValue(map, null);
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    public static class Minimap_OnMapLeftClick_Patch
    {
        /// <summary>
        /// When the War Map takes the click, the game's left-click handling is skipped.
        /// </summary>
        static bool Prefix(Minimap __instance) => !WarMap.HandleClick(__instance);
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
    public static class Minimap_OnMapDblClick_Patch
    {
        // On the War Map a double click does not open the game's pin dialog.
        static bool Prefix(Minimap __instance) => !WarMap.IsWarView(__instance);
    }

    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    public static class Minimap_RemovePinUnderPointer_Patch
    {
        // A right click over a scouted marker is handled by the War Map, and
        // then the game's own removal is skipped.
        static bool Prefix(Minimap __instance) => !WarMap.HandleScoutClick(__instance);
    }

    // The vegvisir travel flow ends on the real map, so leaving the War Map on
    // it puts the next normal open one click from the first clan view again.
    [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
    public static class Vegvisir_Interact_Patch
    {
        /// <summary>
        /// Only a tap is handled here; a held interaction leaves the current map view alone.
        /// </summary>
        static void Prefix(bool hold) { if (!hold) WarMap.ShowNormalMap(); }
    }

    // UpdateMap reads the game's map buttons and the mouse wheel directly. Each
    // of those calls is sent through WarMap instead, so the War Map can keep
    // them for its own controls while it is shown.
    //
    // A miss does not fail the patch; it is logged, so a game update that moves
    // these calls can be diagnosed from that line.
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    public static class Minimap_UpdateMap_PadButtons
    {
        static readonly System.Reflection.MethodInfo Down =
            AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });

        static readonly System.Reflection.MethodInfo Up =
            AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp), new[] { typeof(string) });

        static readonly System.Reflection.MethodInfo Wheel =
            AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Button presses and releases are counted together, but the wheel is counted apart
            // because exactly one wheel call is expected.
            int swapped = 0, wheels = 0;
            foreach (CodeInstruction instruction in code)
            {
                // Only the call operand is replaced; the substitutes must keep the same signatures
                // so the stack stays balanced.
                if (instruction.Calls(Down))
                {
                    instruction.operand = AccessTools.Method(
                        typeof(WarMap), nameof(WarMap.VanillaButtonDown));
                    swapped++;
                }
                else if (instruction.Calls(Up))
                {
                    instruction.operand = AccessTools.Method(
                        typeof(WarMap), nameof(WarMap.VanillaButtonUp));
                    swapped++;
                }
                else if (instruction.Calls(Wheel))
                {
                    instruction.operand = AccessTools.Method(
                        typeof(WarMap), nameof(WarMap.VanillaMapWheel));
                    wheels++;
                }
                // Every instruction is yielded, changed or not, so a miss leaves the game's method
                // intact.
                yield return instruction;
            }

            // These checks run only after the whole method has been enumerated, so the counts are
            // complete.
            if (swapped == 0)
            {
                Util.Log.Warn("War Map: the game's map buttons were not found; its pin buttons stay live on the War Map.");
            }
            if (wheels != 1)
            {
                Util.Log.Warn("War Map: unexpected map wheel call count; panel scrolling may also zoom the map.");
            }
        }
    }
}
