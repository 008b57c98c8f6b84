/*
 * Client-side Harmony patches that stop the local player from harvesting or using objects on land
 * held by a clan they are not in. They also keep the inventory closed while clan windows are open
 * and drop pings from outside the player's clan. ClaimHarvest holds the shared checks: Shut and
 * ShutFor decide whether a position is foreign land, IsCrop narrows pickables to cultivated crops,
 * Explain shows a throttled reason and NoAccess builds replacement hover text. Most Prefix patches
 * here call Shut, then Explain, and return false with __result set false, so the original is
 * skipped and reports failure. Postfix patches rewrite hover text after the original has run.
 */
using HarmonyLib;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Store;
using ClanWars.Util;
using UnityEngine;

namespace ClanWars.Patches
{
    public static class ClaimHarvest
    {
        /// <summary>
        /// Earliest Time.time at which Explain may show another message; one value shared by every
        /// patched object, so refusals on different objects within 3 seconds show only the first
        /// message.
        /// </summary>
        private static float _nextNotice;

        /// <summary>
        /// Stable hashes of the prefab names of grown forms of plants that need cultivated ground;
        /// built lazily on the first IsCrop call.
        /// </summary>
        private static System.Collections.Generic.HashSet<int> _crops;
        /// <summary>
        /// Scene the cache was built from; when ZNetScene.instance is a different object the cache
        /// is rebuilt from the new scene's prefab list.
        /// </summary>
        private static ZNetScene _cropsScene;

        /// <summary>
        /// True only when the pickable's prefab is the grown form of a plant needing cultivated
        /// ground and it stands on cultivated terrain; a wild pickable, or a crop prefab on ground
        /// the heightmap does not report as cultivated, is not a crop.
        /// </summary>
        public static bool IsCrop(Pickable pickable)
        {
            var scene = ZNetScene.instance;
            // Without a scene there is no prefab list to build the cache from, so nothing counts
            // as a crop.
            if (pickable == null || scene == null) return false;

            if (_crops == null || _cropsScene != scene)
            {
                _crops = new System.Collections.Generic.HashSet<int>();
                _cropsScene = scene;
                var allPlants = scene.m_prefabs;
                for (var i = 0; i < allPlants.Count; i++)
                {
                    var prefab = allPlants[i];
                    var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                    // Skips prefabs without a Plant, plants that grow on any ground, and plants
                    // with no grown prefabs.
                    if (plant == null || !plant.m_needCultivatedGround || plant.m_grownPrefabs == null) continue;
                    var grown = plant.m_grownPrefabs;
                    for (var j = 0; j < grown.Length; j++)
                    {
                        // Only grown forms that are themselves Pickable are cached, since Pickable
                        // instances are what the patches below pass in.
                        if (grown[j] != null && grown[j].GetComponent<Pickable>() != null)
                            _crops.Add(grown[j].name.GetStableHashCode());
                    }
                }
            }

            // The scene object's name is reduced to its prefab name before hashing, so it matches
            // the prefab names hashed into the cache.
            if (!_crops.Contains(Utils.GetPrefabName(pickable.gameObject).GetStableHashCode())) return false;

            var position = pickable.transform.position;
            var hmap = Heightmap.FindHeightmap(position);
            return hmap != null && hmap.IsCultivated(position);
        }

        public static bool Shut(Component thing)
        {
            var player = Player.m_localPlayer;
            return thing != null && player != null && ShutFor(thing, player.GetPlayerID());
        }

        /// <summary>
        /// True when the object's position is held by a clan other than the player's; unclaimed
        /// land is open, and a null object or zero id is never shut. A player with no clan is shut
        /// out of all claimed land, because a missing clan id never equals the holding clan.
        /// </summary>
        public static bool ShutFor(Component thing, long playerId)
        {
            if (thing == null || playerId == 0L) return false;

            var client = ClanClient.Instance;
            // Until claim data is known every object counts as shut, so nothing passes on an empty
            // claim list.
            if (!client.ClaimsKnown) return true;

            var holdingClan = client.ClanHolding(thing.transform.position, 0f);
            return holdingClan != null && client.ClanIdOf(playerId) != holdingClan;
        }

        /// <summary>
        /// The 3 second timestamp is advanced before any lookup, so even a call that ends without a
        /// message (no claim or outpost) starts the quiet period; e.g. a call at Time.time 10.0
        /// silences every call until 13.0.
        /// </summary>
        public static void Explain(Component thing)
        {
            if (thing == null || Time.time < _nextNotice) return;
            _nextNotice = Time.time + 3f;

            var client = ClanClient.Instance;
            if (!client.ClaimsKnown)
            {
                Compat.ShowCenterMessage("The clan lands around you are still arriving. Try again in a moment.");
                return;
            }

            var position = thing.transform.position;
            var claim = client.ClaimAt(position, 0f);
            // Outposts are only looked up when no claim covers the point, so a claim decides the
            // clan and the land wording over the camp wording.
            var outpost = claim == null ? client.OutpostAt(position, 0f) : null;
            var clanId = claim != null ? claim.clanId : outpost != null ? outpost.clanId : null;
            // Neither a claim nor an outpost owns the point, so no message is shown.
            if (clanId == null) return;

            // Only claims are flashed; an outpost gets the message alone.
            if (claim != null) ClanWard.Flash(claim);
            var clan = client.ClanById(clanId);
            // A clan id missing from the client's clan list is shown with the tag ?.
            var args = new System.Collections.Generic.Dictionary<string, string>
            {
                ["tag"] = clan != null ? clan.tag : "?",
            };
            Compat.ShowCenterMessage(claim != null ? LocalizationRuntime.FormatText("message.wardpatches.this_land_is_claimed_by", "This land is claimed by [{tag}]", args) : LocalizationRuntime.FormatText("message.wardpatches.this_camp_is_claimed_by", "This camp is claimed by [{tag}]", args));
        }

        /// <summary>
        /// Puts the game's $piece_noaccess token on a new line after the name and localizes the
        /// result; before Localization.instance exists the text is returned with the raw token.
        /// </summary>
        public static string NoAccess(string name)
        {
            var message = name + "\n$piece_noaccess";
            return Localization.instance != null ? Localization.instance.Localize(message) : message;
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    public static class Pickable_Interact_ClaimHarvest
    {
        /// <summary>
        /// Only the local player's picks of unpicked objects are examined. Shut runs before IsCrop,
        /// so the crop cache is only consulted for objects on foreign land.
        /// </summary>
        private static bool Prefix(Pickable __instance, Humanoid character, ref bool __result)
        {
            if (character != Player.m_localPlayer || __instance == null || __instance.GetPicked()) return true;
            if (!ClaimHarvest.Shut(__instance) || !ClaimHarvest.IsCrop(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            // Returning false skips Pickable.Interact, and __result false reports that nothing was
            // picked.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Pickable), "GetHoverText")]
    public static class Pickable_GetHoverText_ClaimHarvest
    {
        /// <summary>
        /// Empty hover text is left empty; otherwise the whole text, including any pick prompt,
        /// becomes the name plus the no-access line.
        /// </summary>
        private static void Postfix(Pickable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !ClaimHarvest.Shut(__instance) || !ClaimHarvest.IsCrop(__instance)) return;
            __result = ClaimHarvest.NoAccess(__instance.GetHoverName());
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnInteract")]
    public static class CookingStation_OnInteract_ClaimHarvest
    {
        /// <summary>
        /// Unlike pickables, every cooking station on foreign land is refused, not only crops.
        /// </summary>
        private static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
    public static class CookingStation_OnUseItem_ClaimHarvest
    {
        /// <summary>
        /// Refuses placing items onto a cooking station on foreign land.
        /// </summary>
        private static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CookingStation), "GetHoverText")]
    public static class CookingStation_GetHoverText_ClaimHarvest
    {
        private static void Postfix(CookingStation __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !ClaimHarvest.Shut(__instance)) return;
            __result = ClaimHarvest.NoAccess(__instance.GetHoverName());
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnEmpty")]
    public static class Smelter_OnEmpty_ClaimHarvest
    {
        /// <summary>
        /// Refuses emptying a smelter on foreign land.
        /// </summary>
        private static bool Prefix(Smelter __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Feast), "Interact")]
    public static class Feast_Interact_ClaimHarvest
    {
        /// <summary>
        /// Hold interactions pass through; only a plain press on a feast on foreign land is
        /// refused.
        /// </summary>
        private static bool Prefix(Feast __instance, Humanoid human, bool hold, ref bool __result)
        {
            if (hold || human != Player.m_localPlayer || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Turret), "UseItem")]
    public static class Turret_UseItem_ClaimHarvest
    {
        private static bool Prefix(Turret __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Items that match none of the turret's configured targets are left to the original.
            if (item == null || user != Player.m_localPlayer || !Trophy(__instance, item) || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            __result = false;
            return false;
        }

        /// <summary>
        /// Matches by the shared item name token, so any item whose m_name equals a configured
        /// target's item name counts.
        /// </summary>
        private static bool Trophy(Turret turret, ItemDrop.ItemData item)
        {
            if (turret.m_configTargets == null || item.m_shared == null) return false;
            foreach (var target in turret.m_configTargets)
            {
                if (target.m_item != null && target.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    public static class Destructible_Damage_ClaimHarvest
    {
        /// <summary>
        /// Skips Destructible.Damage for the local player's own hits on objects carrying a Plant
        /// component on foreign land, with a message.
        /// </summary>
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (hit == null || player == null || __instance == null || hit.GetAttacker() != player) return true;
            if (__instance.GetComponent<Plant>() == null || !ClaimHarvest.Shut(__instance)) return true;
            ClaimHarvest.Explain(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    public static class Destructible_RPC_Damage_ClaimHarvest
    {
        /// <summary>
        /// Same rule for any Player attacker where the damage RPC is handled, using the attacker's
        /// id with ShutFor; nothing is shown here. Because ShutFor reports shut before claims are
        /// known, players' plant hits are dropped until then.
        /// </summary>
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            var attacker = hit != null ? hit.GetAttacker() as Player : null;
            if (attacker == null || __instance == null || __instance.GetComponent<Plant>() == null) return true;
            return !ClaimHarvest.ShutFor(__instance, Compat.GetPlayerId(attacker));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class InventoryGui_Show_NotUnderClanPanel
    {
        /// <summary>
        /// Priority.First runs this ahead of other Show prefixes; returning false stops the
        /// inventory from opening while the clan panel, store or warlord window is open.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix()
        {
            return !ClanUI.IsVisible && !StoreWindow.IsOpen && !ClanWars.Deeds.WarlordWindow.IsOpen;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    public static class InventoryGui_Show_ClanButton
    {
        /// <summary>
        /// Ensure is called on each Show, after the original has built the inventory.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            ClanInventoryButton.Ensure(__instance);
            HallInventoryButton.Ensure(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
    public static class InventoryGui_UpdateGamepad_ClanButton
    {
        /// <summary>
        /// Turning marks SetActiveGroup calls made from inside UpdateGamepad; the Finalizer clears
        /// it even if UpdateGamepad throws, so later SetActiveGroup calls do not see a stale flag.
        /// </summary>
        private static void Prefix() { ClanInventoryButton.Turning = true; }
        private static void Finalizer() { ClanInventoryButton.Turning = false; }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetActiveGroup", new System.Type[] { typeof(int), typeof(bool) })]
    public static class InventoryGui_SetActiveGroup_ClanButton
    {
        // While the flag is set, Steer may change the group index by reference before the original
        // uses it.
        private static void Prefix(InventoryGui __instance, ref int index)
        {
            if (ClanInventoryButton.Turning) ClanInventoryButton.Steer(__instance, ref index);
        }
    }

    [HarmonyPatch(typeof(Chat), "RPC_ChatMessage")]
    public static class Chat_RPC_ChatMessage_Ping
    {
        /// <summary>
        /// Non-ping chat, and pings arriving before the local player exists, pass through. The
        /// local player's own pings pass; others are kept only when both sides have the same
        /// non-null clan, so a clanless player sees no pings from others.
        /// </summary>
        private static bool Prefix(long sender, int type)
        {
            if (type != (int)Talker.Type.Ping) return true;
            var local = Player.m_localPlayer;
            if (local == null) return true;

            var client = ClanClient.Instance;
            var player = client.PlayerIdOfPeer(sender);
            if (player == local.GetPlayerID()) return true;
            var mine = client.ClanIdOf(local.GetPlayerID());
            var theirs = client.ClanIdOf(player);
            return mine != null && theirs == mine;
        }
    }
}
