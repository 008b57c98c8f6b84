/*
 * Resolves the world spawn point, the icons for spawn and boss altars, and whether a boss altar
 * has been discovered, for use by the war-map markers. Spawn prefers the server's rules and falls
 * back to the local world. The icon and discovery helpers reach private members of the game's
 * Minimap by reflection. They return null or false when the map is absent or the call fails, and
 * log the failure at debug level.
 */
using System.Collections;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Client
{
    // Where the fixed points of a world are, and which icon belongs to each.
    //
    // The world spawn comes from the server's rules when the server sends it;
    // otherwise the spot the player's own game knows stands in for it.
    public static class MapLandmarks
    {
        /// <summary>
        /// y is dropped to 0 in both branches to match the flat positions that every other marker
        /// uses.
        /// </summary>
        public static bool Spawn(out Vector3 at)
        {
            SyncConfig rules = ClanClient.Instance.Rules;
            if (rules.spawnKnown)
            {
                at = new Vector3(rules.spawnX, 0f, rules.spawnZ);
                return true;
            }

            if (ClanWard.WorldSpawn(out Vector3 local))
            {
                at = new Vector3(local.x, 0f, local.z);
                return true;
            }

            at = Vector3.zero;
            return false;
        }


        /// <summary>
        /// A boss pin within this many units of an altar on the XZ plane counts as finding that
        /// altar.
        /// </summary>
        private const float VegvisirPinReach = 80f;
        // Private members of the game's map, reached by reflection so the
        // markers reuse the icons the game already draws.
        private static readonly System.Reflection.MethodInfo GetSpriteM =
            AccessTools.Method(typeof(Minimap), "GetSprite");
        private static readonly System.Reflection.MethodInfo LocationIconM =
            AccessTools.Method(typeof(Minimap), "GetLocationIcon");
        /// <summary>
        /// m_pins is read as a plain IList, so Found does not depend on the field's generic type.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PinsF =
            AccessTools.Field(typeof(Minimap), "m_pins");


        // The start temple's icon, exactly as the game draws it.
        public static Sprite SpawnIcon()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return null;
            }
            try
            {
                // The start temple's location icon is tried first, then the Icon4 pin sprite. If
                // either reflection lookup failed, its ?. yields null instead of throwing.
                Sprite location = LocationIconM?.Invoke(map, new object[] { "StartTemple" })
                    as Sprite;
                return location ?? GetSpriteM?.Invoke(map, new object[] { Minimap.PinType.Icon4 })
                    as Sprite;
            }
            catch (System.Exception e)
            {
                Log.Debug("Spawn icon unavailable: " + e.Message);
                return null;
            }
        }

        public static Sprite BossIcon()
        {
            Minimap map = Minimap.instance;
            if (map == null || GetSpriteM == null)
            {
                return null;
            }
            try
            {
                return GetSpriteM.Invoke(map, new object[] { Minimap.PinType.Boss }) as Sprite;
            }
            catch (System.Exception e)
            {
                Log.Debug("Boss icon unavailable: " + e.Message);
                return null;
            }
        }

        public static bool Found(Vector3 at)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return false;
            }
            try
            {
                if (PinsF?.GetValue(map) is IList pins)
                {
                    foreach (object item in pins)
                    {
                        if (item is Minimap.PinData pin && pin.m_type == Minimap.PinType.Boss)
                        {
                            float dx = pin.m_pos.x - at.x;
                            float dz = pin.m_pos.z - at.z;
                            // Squared distances are compared, which avoids a square root. Height
                            // is ignored.
                            if (dx * dx + dz * dz < VegvisirPinReach * VegvisirPinReach)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any reflection failure is treated as not found, which keeps the altar off the
                // map.
                Log.Debug("Could not read the map for boss altars: " + e.Message);
            }
            return false;
        }

        public static string BossName(string key)
        {
            // Keys match case-insensitively, and a null key is treated as empty. Unknown keys get
            // the generic "Boss altar" name.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "eikthyrnir": return "Eikthyr";
                case "gdking":     return "The Elder";
                case "bonemass":   return "Bonemass";
                case "dragonqueen": return "Moder";
                case "goblinking": return "Yagluth";
                case "mistlands_dvergrbossentrance1": return "The Queen";
                case "faderlocation": return "Fader";
                case "dn_bossroom": return "Kall Fimbulbringer";
                default: return "Boss altar";
            }
        }
    }
}
