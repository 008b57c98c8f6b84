/*
 * Adds clan ownership to creature and tame behaviour. Enmity falls back to the clan answer only
 * where the game says two characters are not enemies. A new tame gets its clan written when its
 * tamed state turns on, and breeding or growing exposes the parent through TameWar.Parent for the
 * duration of the call. Interacting with, feeding and riding a beast that is not the local
 * player's are refused with an explanation, and hover texts and names carry the clan tag. A
 * one-time step bypasses another mod's tame damage scaling for war hits.
 */
using ClanWars.Client;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Patches
{
    // Who is an enemy of whom, answered with clans first.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    public static class BaseAI_IsEnemy_Tames
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // The game's true is kept; only a false can be overridden, and a null from TameWar
            // leaves the result as it is.
            if (__result) return;
            bool? enemy = TameWar.Enemy(a, b);
            if (enemy.HasValue) __result = enemy.Value;
        }
    }

    // A tame sensing a player does so as a passive-aggressive creature.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget),
        new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character), typeof(bool), typeof(bool) })]
    public static class BaseAI_CanSenseTarget_Tames
    {
        private static void Prefix(Character target, bool isTamed, ref bool passiveAggresive)
        {
            // The flag is passed by reference, so the change is what the game's method itself
            // sees.
            if (isTamed && target is Player) passiveAggresive = true;
        }
    }

    // A creature that has just become tamed gets its clan written.
    [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
    public static class Character_RPC_SetTamed_Tames
    {
        private static void Prefix(bool ___m_tamed, out bool __state)
        {
            // Captures the tamed field before the RPC, so a creature that was already tamed is not
            // written again.
            __state = ___m_tamed;
        }

        private static void Postfix(Character __instance, bool tamed, bool ___m_tamed, bool __state)
        {
            // Example: a wild creature tamed by this RPC has __state false and ___m_tamed true, so
            // its clan is written; a repeated RPC finds __state true and returns.
            if (!tamed || __state || !___m_tamed) return;
            try { TameWar.Tamed(__instance); }
            catch (System.Exception e) { Log.Warn("A new tame's clan could not be written: " + e.Message); }
        }
    }

    // Breeding and growing create children, so the parent is held for the duration of the call.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    public static class Procreation_Procreate_Tames
    {
        private static void Prefix(Procreation __instance)
        {
            // Set in the prefix and cleared in a finalizer that runs even if the game method
            // throws, so no later spawn inherits a stale parent.
            TameWar.Parent = __instance.GetComponent<Character>();
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            TameWar.Parent = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    public static class Growup_GrowUpdate_Tames
    {
        private static void Prefix(Growup __instance)
        {
            // Uses the same bracketing as procreation, covering whatever GrowUpdate creates.
            TameWar.Parent = __instance.GetComponent<Character>();
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            TameWar.Parent = null;
            return __exception;
        }
    }

    // Registers the clan claim RPC on every tame.
    [HarmonyPatch(typeof(Tameable), "Awake")]
    public static class Tameable_Awake_Tames
    {
		private static void Postfix(Tameable __instance)
        {
            // Not every tame has a valid ZNetView.
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            Tameable tame = __instance;
            // The closure captures this tame, so each claim RPC reaches the creature it arrived
            // on, together with the sender's peer id.
            view.Register<string>("cw_tame_claim",
                (long sender, string clan) => TameWar.OnClaim(tame, sender, clan));
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    public static class Tameable_Interact_Tames
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Hold interactions, other users' interactions and a false TameWar.Owned all fall
            // through to the game unchanged.
            if (hold || user != Player.m_localPlayer || !TameWar.Owned) return true;
            Character beast = __instance.GetComponent<Character>();
            if (beast == null) return true;

            if (TameWar.WrittenClan(beast) == null)
            {
                // Nobody has taken it yet: a plain interact on a commandable tame claims it for
                // the player's clan.
                string own = TameWar.MyClan();
                // Alt-interact, a player without a clan, an untamed or non-commandable beast and a
                // flagged spawn are not claimed; the game's interaction runs either way.
                if (!alt && own != null && beast.IsTamed() && __instance.m_commandable
                    && !StructureSummons.Spawned(beast))
                    TameWar.Claim(__instance, own);
                return true;
            }
            if (TameWar.Mine(beast)) return true;
            TameWar.Explain(beast);
            // For a beast owned by another clan, the interaction is refused and reported as not
            // handled.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    public static class Tameable_UseItem_Tames
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer) return true;
            Character beast = __instance.GetComponent<Character>();
            if (TameWar.Mine(beast)) return true;
            TameWar.Explain(beast);
            // Here __result is set to true, so the refused item use is still reported as handled.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    public static class Sadle_Interact_Tames
    {
        private static bool Prefix(Sadle __instance, Humanoid character, ref bool __result)
        {
            if (character != Player.m_localPlayer) return true;
            Character beast = __instance.GetCharacter();
            if (TameWar.Mine(beast)) return true;
            TameWar.Explain(beast);
            __result = false;
            return false;
        }
    }

    // Said beside the name, where there is an object to point at (TameWar.Hover).
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    public static class Tameable_GetHoverText_Tames
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            Character beast = __instance.GetComponent<Character>();
            if (beast == null || TameWar.Mine(beast)) return;
            string text = TameWar.Hover(__instance.GetName(), beast);
            // The custom text replaces the game's hover text entirely, and is localised when
            // localisation is available.
            __result = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
    }

    [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
    public static class Sadle_GetHoverText_Tames
    {
        private static void Postfix(Sadle __instance, ref string __result)
        {
            Character beast = __instance.GetCharacter();
            if (beast == null || TameWar.Mine(beast)) return;
            string text = TameWar.Hover(__instance.GetHoverName(), beast);
            __result = Localization.instance != null ? Localization.instance.Localize(text) : text;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    public static class Character_GetHoverName_Tames
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (__instance is Player || !TameWar.IsClanCreature(__instance)) return;
            // The clan tag is prefixed to the name of every non-player clan creature.
            __result = TameWar.Tag(__instance) + __result;
        }
    }

    // Valheim Plus, where present, scales the damage tames take; its patches are skipped for
    // clan war hits.
    internal static class ValheimPlusTameBypass
    {
        private static bool _applied;

        internal static void Apply()
        {
            // Runs at most once, and not at all without a Harmony instance.
            if (_applied || Plugin.Patcher == null) return;
            _applied = true;
            System.Type scaler = null;
            // Every loaded assembly with the matching name is searched; if several match, the last
            // one's lookup wins.
            foreach (System.Reflection.Assembly loaded in System.AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.GetName().Name == "ValheimPlus")
                    scaler = loaded.GetType("ValheimPlus.GameClasses.Character_Damage_Patch", false);
            if (scaler == null) return;

            HarmonyLib.HarmonyMethod skip = new HarmonyLib.HarmonyMethod(
                typeof(ValheimPlusTameBypass), nameof(Skip));
            // Each of the two methods is patched separately, so one that is missing or fails to
            // patch leaves the other covered.
            foreach (string name in new[] { "Prefix", "Postfix" })
            {
                System.Reflection.MethodBase target =
                    HarmonyLib.AccessTools.Method(scaler, name);
                if (target == null)
                {
                    Log.Warn("Valheim Plus's " + name + " for tame damage was not found; its tame settings may soften clan war blows.");
                    continue;
                }
                try { Plugin.Patcher.Patch(target, prefix: skip); }
                catch (System.Exception e)
                {
                    Log.Warn("Could not pass Valheim Plus's tame damage " + name + " over for clan war blows: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Returns false for war hits, which makes Harmony skip the other mod's method; __0 and __1
        /// bind to that method's first two arguments.
        /// </summary>
        private static bool Skip(ref Character __0, ref HitData __1) => !TameWar.WarHit(__0, __1);
    }
}
