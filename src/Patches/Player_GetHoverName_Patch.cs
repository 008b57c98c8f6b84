using System;
using System.Collections.Generic;
using ClanWars.Client;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;

namespace ClanWars.Patches
{
    // GetHoverName is the base name drawn above a character, and the name cloud
    // comes from the same string, so this one patch is both nameplates and hover
    // text.
    //
    // The result is memoised per player: the hover text is recomputed several
    // times a second per character, and the resolution -- clan id to table row
    // to colour lookup -- is far too much work to do each time. A plate is kept
    // for one second.
    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    public static class Player_GetHoverName_Patch
    {
        const float PlateSeconds = 1f;
        const int MostPlates = 256;

        sealed class Plate
        {
            public string     Raw;
            public string     Shown;
            public object     Table;
            public long       Viewer;
            public bool       Tag;
            public float      Until;
        }

        static readonly Dictionary<long, Plate> Plates = new Dictionary<long, Plate>();

        static void Postfix(Player __instance, ref string __result)
        {
            long id = Compat.GetPlayerId(__instance);
            // A player with no id gets only the capitalisation: no colour, no tag and no cache
            // entry.
            if (id == 0) { __result = Names.Caps(__result); return; }

            // The table object is part of the key, so a swapped table is picked
            // up on the next lookup.
            object table    = ClanClient.Instance.Rules;
            Player viewing  = Player.m_localPlayer;
            long   viewer   = viewing != null ? Compat.GetPlayerId(viewing) : 0;
            bool   showTag  = ModConfig.ShowTagInNamePlate.Value;
            float  now      = UnityEngine.Time.unscaledTime;

            // A cached plate is reused only while it is fresh and every input that shaped it is
            // unchanged: the tag setting, the viewer, the table object and the raw name.
            if (Plates.TryGetValue(id, out Plate p)
                && now < p.Until
                && p.Tag == showTag && p.Viewer == viewer && p.Table == table
                && string.Equals(p.Raw, __result))
            {
                __result = p.Shown; return;
            }

            // A stale plate for the same player is rewritten in place rather than replaced.
            if (p == null)
            {
                // Past 256 players the whole cache is dropped instead of evicting one entry, so
                // memory stays bounded at the cost of one round of recomputation.
                if (Plates.Count >= MostPlates) { Plates.Clear(); }
                p = new Plate();
                Plates[id] = p;
            }
            p.Raw = __result; p.Table = table; p.Viewer = viewer;
            // For example, a plate written at unscaled time 12.3 is served until 13.3.
            p.Tag = showTag;  p.Until = now + PlateSeconds;
            p.Shown = Write(__result, id, showTag, viewer);
            __result = p.Shown;
        }

        static string Write(string name, long id, bool showTag, long viewer)
        {
            string text = Names.Caps(name);
            // The name colour depends on the player's combat state only; the clan relation colours
            // just the tag.
            string colour = ClanClient.Instance.IsCombatant(id) ? "#C86F6F" : "#E8E8E8";
            text = $"<color={colour}>{text}</color>";

            if (!showTag) return text;

            string tag = ClanClient.Instance.TagOf(id);
            // A player without a clan tag gets the coloured name alone, even with tags switched
            // on.
            if (string.IsNullOrEmpty(tag)) return text;

            string c = ColourFor(viewer, id);
            string crown = ClanClient.Instance.WearsCrown(id) ? CrownSprite.Tag : "";
            return $"{crown}<color={c}>[{tag}]</color>{ClanClient.Instance.StatusIcon(ClanClient.Instance.ClanIdOf(id))} {text}";
        }

        static string ColourFor(long viewer, long otherPlayerId)
        {
            // With no local player there is no viewer to compare against, so the neutral grey is
            // used.
            if (Player.m_localPlayer == null) return "#C0C0C0";

            return ClanClient.Instance.RelationBetween(viewer, otherPlayerId) switch
            {
                Relation.Self or Relation.SameClan => "#7CFC00",
                Relation.Ally                      => "#7FD8FF",
                Relation.Rival                     => "#FF6060",
                _                                  => "#C0C0C0",
            };
        }
    }
}
