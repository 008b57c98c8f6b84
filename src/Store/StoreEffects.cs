using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Store {
    /// <summary>Fletcher: a chance to keep the arrow. Hooks <c>Attack.UseAmmo</c> for the local player's bows and crossbows;
    ///   when the roll succeeds, the ammo is picked as usual but not used up.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    public static class Attack_UseAmmo_Fletcher {
        private static readonly System.Reflection.FieldInfo AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly System.Reflection.FieldInfo AttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly System.Reflection.FieldInfo AttackAmmo = AccessTools.Field(typeof(Attack), "m_ammoItem");

        /// <summary>
        /// Returning true lets the game's own UseAmmo run and spend ammo as normal; only a
        /// successful roll returns false, which skips it and reports success.
        /// </summary>
        private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result) {
            // If any of the private fields could not be found by name, the patch stays out of the
            // way entirely.
            if (AttackCharacter == null || AttackWeapon == null || AttackAmmo == null) return true;
            Humanoid character = AttackCharacter.GetValue(__instance) as Humanoid;
            ItemDrop.ItemData weapon = AttackWeapon.GetValue(__instance) as ItemDrop.ItemData;
            // Only the local player's attacks are touched, so a roll happens once, on the
            // shooter's own client.
            if (character == null || character != Player.m_localPlayer || weapon?.m_shared == null) return true;
            if (string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType)) return true;
            Skills.SkillType skill = weapon.m_shared.m_skillType;
            if (skill != Skills.SkillType.Bows && skill != Skills.SkillType.Crossbows) return true;     // ammo users only
            float chance = StoreTrinkets.Bonus(StoreCatalog.Fletcher);
            // Random.value lies in [0, 1], so a bonus of 0.25 saves about one shot in four, and a
            // bonus of 1 or more saves every shot.
            if (chance <= 0f || Random.value >= chance) return true;                          // off, or just unlucky
            ItemDrop.ItemData ammo = character.GetAmmoItem();
            // The equipped ammo is used only if it is still in the inventory and matches the
            // weapon's ammo type; otherwise the first matching stack is searched for.
            if (ammo == null || !character.GetInventory().ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
                ammo = character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            // Consumable ammo is left to the normal path, which spends it.
            if (ammo == null || ammo.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return true;   // nothing to save
            // The attack reads its ammo from this field later, so it must be set here even though
            // the item is never removed.
            AttackAmmo.SetValue(__instance, ammo);                                            // the attack fires this ammo without removing it
            ammoItem = ammo;
            __result = true;
            return false;
        }
    }

    /// <summary>Tamer: a taming near a wearer counts for more. Hooks <c>Tameable.DecreaseRemainingTime</c> and
    ///   scales the time taken off for every wearer within range.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    public static class Tameable_Tamer {
        private const float Near = 30f;
        private static readonly List<Player> Around = new List<Player>();

        private static void Prefix(Tameable __instance, ref float time) {
            // A zero or negative time is left alone, so scaling never turns it into a larger
            // reduction.
            if (time <= 0f) return;
            float fx = StoreConfig.Fx(StoreCatalog.Tamer);
            if (fx <= 0f) return;
            // The list is shared between calls and cleared first so players from the last lookup
            // are not counted twice.
            Around.Clear();
            Player.GetPlayersInRange(__instance.transform.position, Near, Around);
            foreach (Player player in Around) {
                if (player == null || !StoreTrinkets.Wears(player, StoreCatalog.Tamer)) continue;
                // Each wearer multiplies again, so with a bonus of 0.5 two wearers give 1.5 × 1.5
                // = 2.25 times the time taken off.
                time *= 1f + fx;
            }
        }
    }
}
