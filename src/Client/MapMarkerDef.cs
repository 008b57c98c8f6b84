using System.Collections.Generic;
using UnityEngine;

namespace ClanWars.Client
{
    /// <summary>
    /// Everything the HUD needs to draw a map marker of one kind, in one place: its icon,
    /// where it draws in the z order, and its scale.
    /// </summary>
    public sealed class MapMarkerDef
    {
        /// <summary>Icon stem without the trailing variant, or <c>cw_pin_fallback</c> for art not shipped yet.</summary>
        public readonly string Icon;
        /// <summary>Where this marker draws in the z order.</summary>
        public readonly int Priority;

        /// <summary>
        /// Big is the 1.5 base scale used in the table below.
        /// </summary>
        private const float Big = 1.5f;

        public readonly float Scale;

        public MapMarkerDef(string icon, int priority, float scale)
        {
            Icon = icon;
            Priority = priority;
            Scale = scale;
        }

        /// <summary>
        /// Throws KeyNotFoundException for any type missing from Defs, so every new kind needs a
        /// row.
        /// </summary>
        public static MapMarkerDef Of(MapMarkerType type) => Defs[type];

        private static readonly Dictionary<MapMarkerType, MapMarkerDef> Defs =
            new Dictionary<MapMarkerType, MapMarkerDef>
        {
            { MapMarkerType.OwnWard,          new MapMarkerDef("cw_pin_ward",           10, Big) },
            { MapMarkerType.AlliedWard,       new MapMarkerDef("cw_pin_ward",           10, 1.425f) },
            { MapMarkerType.EnemyWard,        new MapMarkerDef("cw_pin_ward",           12, Big) },
            { MapMarkerType.OwnOutpost,       new MapMarkerDef("cw_pin_outpost",         9, Big  * 0.85f) },
            { MapMarkerType.AlliedOutpost,    new MapMarkerDef("cw_pin_outpost",          9, Big  * 0.80f) },
            { MapMarkerType.EnemyOutpost,     new MapMarkerDef("cw_pin_outpost",        11, Big  * 0.85f) },
            { MapMarkerType.TradePost,        new MapMarkerDef("cw_pin_tradepost",      14, Big  * 0.85f) },
            { MapMarkerType.AllyTradePost,    new MapMarkerDef("cw_pin_tradepost",      14, Big  * 0.80f) },
            { MapMarkerType.Caravan,          new MapMarkerDef("cw_pin_caravan",        30, Big  * 0.9f) },
            { MapMarkerType.Raven,            new MapMarkerDef("cw_pin_raven",          40, Big  * 0.9f) },
            { MapMarkerType.Raid,             new MapMarkerDef("cw_pin_raid",           80, Big  * 1.15f) },
            { MapMarkerType.RelicMilitary,    new MapMarkerDef("cw_pin_relic_military",100, 1.15f) },
            { MapMarkerType.RelicEconomic,    new MapMarkerDef("cw_pin_relic_economic",100, 1.15f) },
            { MapMarkerType.Moshpit,          new MapMarkerDef("cw_pin_moshpit",        20, Big) },
            { MapMarkerType.ClanPortal,       new MapMarkerDef("cw_pin_portal",         13, Big  * 0.8f) },
            { MapMarkerType.WorldSpawn,       new MapMarkerDef("cw_pin_fallback",        2, Big) },
            { MapMarkerType.BossAltar,        new MapMarkerDef("cw_pin_fallback",        3, Big) },
        };

        /// <summary>The area an overlay paints, by its icon. Null for icons that are not overlays.</summary>
        public static string OverlayIcon(MapOverlay overlay)
        {
            switch (overlay)
            {
                // These names already include their variant, unlike the pin stems in Defs.
                case MapOverlay.Contested: return "cw_overlay_contested_white";
                case MapOverlay.OdinProtection: return "cw_overlay_odin_protection_white";
                case MapOverlay.Carried: return "cw_overlay_carried_white";
                default: return null;
            }
        }
    }
}
