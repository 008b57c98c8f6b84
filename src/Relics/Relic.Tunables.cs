using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>With Idunn equipped, the local player's food timer runs slower by the configured bonus.</summary>
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    public static class Player_UpdateFood_Idunn
    {
        /// <summary>
        /// This is null if the game field is missing, and the patch then does nothing.
        /// </summary>
        private static readonly FieldInfo FoodTimer = AccessTools.Field(typeof(Player), "m_foodUpdateTimer");

        private static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            if (FoodTimer == null || forceUpdate || dt <= 0f ||
                __instance != Player.m_localPlayer || !RelicClient.LocalEquipped("Idunn")) return;
            float bonus = Fx.V("IdunnFoodDurationBonus"); if (bonus <= 0f) return;
            float timer = (float)FoodTimer.GetValue(__instance);
            // Taking off bonus/(1+bonus) of the timer's advance makes it run at 1/(1+bonus) speed;
            // with a bonus of 0.5, food lasts 1.5 times longer.
            FoodTimer.SetValue(__instance, timer - dt * Game.m_foodRate * (bonus / (1f + bonus)));
        }
    }

    /// <summary>With Aegir equipped, a status effect gained by consuming an item lasts longer by the configured bonus.
    /// Effects that restore health, stamina or eitr over time are excluded.</summary>
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    public static class Player_ConsumeItem_Aegir
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // The result from ConsumeItem is checked so that only a consumption that actually
            // succeeded is extended.
            if (!__result || item?.m_shared?.m_consumeStatusEffect == null) return;
            if (__instance != Player.m_localPlayer || !RelicClient.LocalEquipped("Aegir")) return;
            float bonus = Fx.V("AegirMeadDurationBonus");
            // The effect is looked up by name hash to get the instance that is actually active,
            // not the shared template.
            StatusEffect applied = __instance.GetSEMan()?.GetStatusEffect(item.m_shared.m_consumeStatusEffect.NameHash());
            if (bonus <= 0f || applied == null || applied.m_ttl <= 0f) return;
            // Effects that restore health, stamina or eitr over time are skipped, so their total
            // restoration does not grow with the bonus.
            if (applied is SE_Stats stats && (stats.m_healthOverTime != 0f || stats.m_staminaOverTime != 0f || stats.m_eitrOverTime != 0f)) return;
            applied.m_ttl *= 1f + bonus;
        }
    }
}
