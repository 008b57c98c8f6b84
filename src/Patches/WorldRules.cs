using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    /// <summary>
    /// Doors the world placed, rather than a player, ignore wards: their guard check is switched
    /// off for the duration of a call and put back afterwards.
    /// </summary>
    public static class WorldDoors
    {
        /// <summary>
        /// True when this door checks for wards but was not built by a player, so its guard
        /// check has been switched off and must be restored after the call.
        /// </summary>
        public static bool Spare(Door door)
        {
            // A door that never checks wards has nothing to switch off, and reporting false keeps
            // Restore from turning a check on that was never set.
            if (door == null || !door.m_checkGuardStone) return false;
            // Player-built doors keep their ward check.
            if (BuiltByAPlayer(door)) return false;
            // This changes the shared door instance, so it must be undone by Restore after the
            // same call.
            door.m_checkGuardStone = false;
            return true;
        }

        /// <summary>
        /// Only a door that Spare switched off is switched back; any other door is left as it was.
        /// </summary>
        public static void Restore(Door door, bool spared)
        {
            if (spared && door != null) door.m_checkGuardStone = true;
        }

        private static bool BuiltByAPlayer(Door door)
        {
            // A creator of 0 means no player placed the piece; a door with no Piece at all is
            // treated the same way.
            Piece piece = door.GetComponent<Piece>();
            return piece != null && piece.GetCreator() != 0L;
        }
    }

    [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
    public static class Door_Interact_WorldDoors
    {
        /// <summary>
        /// The result of Spare travels to the finalizer through __state, so each call restores
        /// exactly what it changed.
        /// </summary>
        static void Prefix(Door __instance, out bool __state) => __state = WorldDoors.Spare(__instance);
        /// <summary>
        /// A finalizer runs even when the original throws, so the guard check is never left
        /// switched off.
        /// </summary>
        static void Finalizer(Door __instance, bool __state) => WorldDoors.Restore(__instance, __state);
    }

    [HarmonyPatch(typeof(Door), nameof(Door.GetHoverText))]
    public static class Door_GetHoverText_WorldDoors
    {
        static void Prefix(Door __instance, out bool __state) => __state = WorldDoors.Spare(__instance);
        static void Finalizer(Door __instance, bool __state) => WorldDoors.Restore(__instance, __state);
    }

    [HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
    public static class Door_UseItem_WorldDoors
    {
        static void Prefix(Door __instance, out bool __state) => __state = WorldDoors.Spare(__instance);
        static void Finalizer(Door __instance, bool __state) => WorldDoors.Restore(__instance, __state);
    }

    /// <summary>
    /// Valheim clears and remakes a character's equipment whenever a piece goes on or off, and the
    /// clan colour goes with it. So the colour is put back after the remake has finished.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class VisEquipment_UpdateEquipmentVisuals_ClanStyle
    {
        static void Postfix(VisEquipment __instance)
        {
            Client.ClanStyle.Tend(__instance);
        }
    }

    /// <summary>
    /// Valheim rebuilds a character's shader block through MaterialMan, which rewrites the block
    /// and takes the clan colour with it. After each rebuild the colour is put back on the
    /// renderers the block was assigned to.
    /// </summary>
    [HarmonyPatch]
    public static class MaterialMan_UpdateBlock_ClanStyle
    {
        /// <summary>
        /// The inner type is private, so it is found by name; if it is missing, every member below
        /// resolves to null.
        /// </summary>
        private static readonly System.Type PropertyContainer =
            AccessTools.Inner(typeof(MaterialMan), "PropertyContainer");

        private static readonly System.Reflection.FieldInfo Renderers =
            PropertyContainer != null
                ? AccessTools.Field(PropertyContainer, "m_assignedRenderers")
                : null;

        private static readonly System.Reflection.MethodInfo Target =
            PropertyContainer != null
                ? AccessTools.Method(PropertyContainer, "UpdateBlock")
                : null;

        /// <summary>
        /// Returning false tells Harmony to skip this patch rather than fail when the target is
        /// missing.
        /// </summary>
        private static bool Prepare()
        {
            // A missing target means Valheim's layout has changed. Say so: the symptom is a
            // colour that fades, and without this note nothing would connect it to an update.
            if (Target == null || Renderers == null)
            {
                Util.Log.Warn("MaterialMan.PropertyContainer.UpdateBlock was not found; clan colours on "
                              + "body armour may fade after a piece of equipment is put on, until the "
                              + "wearer's clan or equipment next changes.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony patches whatever this returns; Prepare has already ensured it is not null.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod() => Target;

        private static void Postfix(object __instance)
        {
            try
            {
                // The renderer list is read after the rebuild, so the colour goes onto exactly the
                // renderers the block now covers.
                var held = Renderers.GetValue(__instance) as System.Collections.Generic.List<Renderer>;
                Client.ClanStyle.Reassert(held);
            }
            catch (System.Exception e)
            {
                // A broken renderer must not stop the game rebuilding someone's block: this runs
                // inside Valheim's own call and an escape here is an escape from the frame.
                if (Time.realtimeSinceStartup < _nextWarning) return;
                // Limits the warning to once every 60 seconds of real time, since a renderer that
                // fails on one rebuild will likely fail on every one.
                _nextWarning = Time.realtimeSinceStartup + 60f;
                Util.Log.Warn("Clan colours could not be put back on a character: " + e.Message);
            }
        }

        private static float _nextWarning;
    }
}
