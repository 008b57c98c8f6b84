/*
 * Hooks interaction, hover text and access checks of pieces, map-table switches, carts, ships,
 * containers, portals and tombstones, so ChestLock, ClaimLock, ClanPortals and GraveLock can
 * refuse them; a refusal skips the game method, sets a false result and lets the lock explain
 * itself. It also adapts death to MoshpitBattles: a fall can replace OnDeath, skill loss and hard
 * death are suppressed while DyingInBattle is set, and controls are cleared while kneeling.
 * MoshpitHonours multipliers raise health, stamina and armour, and a MeleeSwing flag is held
 * around melee and area attacks. The compendium's Active effects text is localized and extended,
 * and ships get a SailColour component.
 */
using System;
using ClanWars.Client;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using UnityEngine;
namespace ClanWars.Patches;

[HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
public static class Piece_CanBeRemoved_Ground
{
    private static void Postfix(Piece __instance, ref bool __result)
    {
        // Only a true result is narrowed; a piece already refused by the game is left alone.
        if (!__result || __instance == null)
        {
            return;
        }
        // The asker is the local player's id only during a local RemovePiece; otherwise 0 is
        // passed to ChestLock.
        long asker = PieceRemoval.Removing ? Compat.GetPlayerId(Player.m_localPlayer) : 0L;
        if (!ChestLock.Unbreakable(__instance, asker))
        {
            return;
        }
        __result = false;
        // During a removal the reason is stored in PieceRemoval so the Message patch can show it
        // in place of the generic text.
        if (PieceRemoval.Removing)
        {
            PieceRemoval.Refuse(ChestLock.WhyUnbreakable(__instance, asker));
        }
    }
}

[HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
public static class Switch_Interact_Claim
{
    private static bool Prefix(Switch __instance, Humanoid character, ref bool __result)
    {
        if (character != Player.m_localPlayer)
        {
            return true;
        }
        // Only switches under a MapTable are subject to the claim lock; any other switch works
        // normally.
        if (__instance == null || __instance.GetComponentInParent<MapTable>() == null)
        {
            return true;
        }
        if (!ClaimLock.Shut(__instance))
        {
            return true;
        }
        // The switch is passed to ClaimLock.Explain, and the interaction is then cancelled with a
        // false result.
        ClaimLock.Explain(__instance);
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
public static class Switch_GetHoverText_Claim
{
    private static void Postfix(Switch __instance, ref string __result)
    {
        if (__instance == null || __instance.GetComponentInParent<MapTable>() == null)
        {
            return;
        }
        if (!ClaimLock.Shut(__instance))
        {
            return;
        }
        // The game's hover text is replaced by the name plus the lock's note, then localized so
        // tokens in either part resolve; without Localization.instance the raw string is used.
        string note = __instance.GetHoverName() + ClaimLock.Note(__instance);
        __result = Localization.instance != null ? Localization.instance.Localize(note) : note;
    }
}
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
public static class Vagon_Interact_Claim
{
    private static bool Prefix(Vagon __instance, Humanoid character, ref bool __result)
    {
        if (character != Player.m_localPlayer)
        {
            return true;
        }
        if (!ClaimLock.Shut(__instance))
        {
            return true;
        }
        ClaimLock.Explain(__instance);
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(Vagon), nameof(Vagon.GetHoverText))]
public static class Vagon_GetHoverText_Claim
{
    private static void Postfix(Vagon __instance, ref string __result)
    {
        if (!ClaimLock.Shut(__instance))
        {
            return;
        }
        string note = __instance.GetHoverName() + ClaimLock.Note(__instance);
        __result = Localization.instance != null ? Localization.instance.Localize(note) : note;
    }
}
[HarmonyPatch(typeof(Vagon), nameof(Vagon.Awake))]
public static class Vagon_Awake_Claim
{
    /// <summary>
    /// Each cart is handed to ClaimLock.Track as it wakes, and the Ship patch below does the same
    /// for each ship.
    /// </summary>
    private static void Postfix(Vagon __instance) => ClaimLock.Track(__instance);
}
[HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
public static class Ship_Awake_Claim
{
    private static void Postfix(Ship __instance) => ClaimLock.Track(__instance);
}

[HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
public static class Container_CheckAccess_Claim
{
    private static void Postfix(Container __instance, long playerID, ref bool __result)
    {
        // Only containers for which ClaimLock.Vehicle finds something are checked. ShutFor is
        // given the asking playerID rather than the local player, so the check holds for whatever
        // id the game asks about.
        if (!__result || ClaimLock.Vehicle(__instance) == null)
        {
            return;
        }
        if (ClaimLock.ShutFor(__instance, playerID))
        {
            __result = false;
        }
    }
}
[HarmonyPatch(typeof(Container), nameof(Container.Interact))]
public static class Container_Interact_Claim
{
    private static bool Prefix(Container __instance, Humanoid character, ref bool __result)
    {
        if (character != Player.m_localPlayer)
        {
            return true;
        }
        // Same vehicle condition as in CheckAccess, but Shut is asked without an id and only the
        // local player's interaction is refused.
        if (ClaimLock.Vehicle(__instance) == null || !ClaimLock.Shut(__instance))
        {
            return true;
        }
        ClaimLock.Explain(__instance);
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
public static class Container_GetHoverText_Claim
{
    private static void Postfix(Container __instance, ref string __result)
    {
        if (ClaimLock.Vehicle(__instance) == null || !ClaimLock.Shut(__instance))
        {
            return;
        }
        string note = __instance.GetHoverName() + ClaimLock.Note(__instance);
        __result = Localization.instance != null ? Localization.instance.Localize(note) : note;
    }
}

[HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
public static class ShipControlls_Interact_Claim
{
    private static bool Prefix(ShipControlls __instance, Humanoid character, ref bool __result)
    {
        if (character != Player.m_localPlayer)
        {
            return true;
        }
        if (!ClaimLock.Shut(__instance))
        {
            return true;
        }
        ClaimLock.Explain(__instance);
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
public static class ShipControlls_GetHoverText_Claim
{
    private static void Postfix(ShipControlls __instance, ref string __result)
    {
        if (!ClaimLock.Shut(__instance))
        {
            return;
        }
        string note = __instance.GetHoverName() + ClaimLock.Note(__instance);
        __result = Localization.instance != null ? Localization.instance.Localize(note) : note;
    }
}

[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
public static class TeleportWorld_Teleport_Clan
{
    private static bool Prefix(TeleportWorld __instance, Player player)
    {
        if (player != Player.m_localPlayer)
        {
            return true;
        }
        // Both the portal's own position and its arrival must pass; otherwise the teleport is
        // skipped and the player is shown the refusal.
        if (ClanPortals.MayUse(__instance.transform.position) && ClanPortals.MayArrive(__instance))
        {
            return true;
        }
        ClanPortals.Refuse(player);
        return false;
    }
}
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
public static class TeleportWorld_Interact_Clan
{
    private static bool Prefix(TeleportWorld __instance, ref bool __result)
    {
        // There is no character check here, so the refusal always goes to the local player.
        if (ClanPortals.MayUse(__instance.transform.position))
        {
            return true;
        }
        ClanPortals.Refuse(Player.m_localPlayer);
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
public static class TombStone_Interact_Peaceful
{
    private static bool Prefix(TombStone __instance, Humanoid character, ref bool __result)
    {
        // Characters that are not players pass through; the seeker's id lets GraveLock decide per
        // player.
        Player seeker = character as Player;
        if (seeker == null)
        {
            return true;
        }
        long seekerId = Compat.GetPlayerId(seeker);
        if (!GraveLock.Shut(__instance, seekerId))
        {
            return true;
        }
        GraveLock.Explain(__instance, seekerId);
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
public static class TombStone_GetHoverText_Peaceful
{
    private static void Postfix(TombStone __instance, ref string __result)
    {
        Player seeker = Player.m_localPlayer;
        // An empty hover result is left empty. When GraveLock gives a note, the text is rebuilt
        // from the tombstone's text and owner name, with the note in red on the next line.
        if (seeker == null || string.IsNullOrEmpty(__result))
        {
            return;
        }
        string note = GraveLock.Note(__instance, Compat.GetPlayerId(seeker));
        if (note == null)
        {
            return;
        }
        string grave = __instance.m_text + " " + __instance.GetOwnerName() + "\n<color=#FF6060>" + note + "</color>";
        __result = Localization.instance != null ? Localization.instance.Localize(grave) : grave;
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
public static class Container_CheckAccess_Grave
{
    /// <summary>
    /// __0 binds by position to CheckAccess's first argument, the player id. This is a second patch
    /// on the same method, and it too only narrows a true result.
    /// </summary>
    private static void Postfix(Container __instance, long __0, ref bool __result)
    {
        if (__result && GraveLock.ShutFor(__instance, __0))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
public static class Player_OnDeath_Moshpit
{
    private static bool Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }
        // A true TakeFall skips the game's OnDeath entirely for the local player; otherwise
        // OnLocalDeath runs first and the normal death follows.
        if (MoshpitBattles.TakeFall(__instance))
        {
            return false;
        }
        MoshpitBattles.OnLocalDeath(__instance);
        return true;
    }

    private static Exception Finalizer(Exception __exception)
    {
        // The flag is reset after every OnDeath, even one that throws, so the HardDeath and Skills
        // patches cannot see a true value left over from an earlier death.
        MoshpitBattles.DyingInBattle = false;
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class Player_SetControls_MoshpitKneel
{
    private static void Prefix(Player __instance, ref Vector3 movedir,
        ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        // While kneeling, every movement and action input is cleared before the game applies it.
        if (!MoshpitBattles.Kneeling(__instance))
        {
            return;
        }
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HardDeath))]
public static class Player_HardDeath_Moshpit
{
    private static void Postfix(ref bool __result)
    {
        // Only a true result is turned false, and only while DyingInBattle is set.
        if (__result && MoshpitBattles.DyingInBattle)
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.Clear))]
public static class Skills_Clear_Moshpit
{
    /// <summary>
    /// Returning false skips the game's skill clearing while dying in battle; the Skills.OnDeath
    /// patch below does the same for death's skill loss.
    /// </summary>
    private static bool Prefix() => !MoshpitBattles.DyingInBattle;
}

[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
public static class Skills_OnDeath_Moshpit
{
    private static bool Prefix() => !MoshpitBattles.DyingInBattle;
}

[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class Player_GetTotalFoodValue_Honours
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina)
    {
        // Combat gives a fraction added to one. Example: 0.1 turns 200 health into 220; 0 leaves
        // the value unchanged.
        hp *= 1f + MoshpitHonours.Combat(__instance, HonourBuff.MaxHealth);
        stamina *= 1f + MoshpitHonours.Combat(__instance, HonourBuff.MaxStamina);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
public static class Player_GetBodyArmor_Honours
{
    private static void Postfix(Player __instance, ref float __result)
    {
        __result *= 1f + MoshpitHonours.Combat(__instance, HonourBuff.Armour);
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
public static class Attack_DoMeleeAttack_Honours
{
    private static void Prefix(out bool __state)
    {
        // The previous flag goes into __state and is restored by the Finalizer even if the attack
        // throws, so a nested swing does not clear the outer one's flag.
        __state = MoshpitHonours.MeleeSwing;
        MoshpitHonours.MeleeSwing = true;
    }

    private static Exception Finalizer(Exception __exception, bool __state)
    {
        MoshpitHonours.MeleeSwing = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
public static class Attack_DoAreaAttack_Honours
{
    private static void Prefix(out bool __state)
    {
        __state = MoshpitHonours.MeleeSwing;
        MoshpitHonours.MeleeSwing = true;
    }

    private static Exception Finalizer(Exception __exception, bool __state)
    {
        MoshpitHonours.MeleeSwing = __state;
        return __exception;
    }
}

[HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.AddActiveEffects))]
public static class TextsDialog_AddActiveEffects_ClanWars
{
    /// <summary>
    /// The field accessor is built once and is null when the lookup fails, which makes the postfix
    /// return early.
    /// </summary>
    private static readonly AccessTools.FieldRef<TextsDialog, System.Collections.Generic.List<TextsDialog.TextInfo>> TextsF = TextsField();

    private static AccessTools.FieldRef<TextsDialog, System.Collections.Generic.List<TextsDialog.TextInfo>> TextsField()
    {
        try
        {
            return AccessTools.FieldRefAccess<TextsDialog, System.Collections.Generic.List<TextsDialog.TextInfo>>("m_texts");
        }
        catch (Exception e)
        {
            Log.Warn("The Compendium's texts could not be found; Clan Wars' effects are not listed there: " + e.Message);
            return null;
        }
    }

    private static void Postfix(TextsDialog __instance)
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (player == null || TextsF == null)
            {
                return;
            }
            var texts = TextsF(__instance);
            if (texts == null || texts.Count == 0)
            {
                return;
            }
            // Only the first entry's text is edited, and the edited block is written back to it at
            // the end.
            TextsDialog.TextInfo info = texts[0];
            string block = info.m_text ?? "";
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                // Relic and trinket tooltips are swapped for their rendered translation, and
                // orange-wrapped effect names are rendered too.
                if (effect is Relics.SE_Relic || effect is Store.SE_Trinket)
                {
                    block = Translated(block, effect.m_tooltip);
                    if (!string.IsNullOrEmpty(effect.m_name))
                    {
                        block = block.Replace("<color=orange>" + effect.m_name + "</color>",
                            "<color=orange>" + LocalizationRuntime.Render(effect.m_name) + "</color>");
                    }
                }
            }
            foreach (string extra in new[] { MoshpitHonours.ActiveEffectsBlock(player), SeasonRewards.ActiveEffectsBlock(player) })
            {
                if (!string.IsNullOrEmpty(extra))
                {
                    // Each non-empty extra block is appended after a blank line, with trailing
                    // newlines trimmed first; on an empty base the block stands alone.
                    block = string.IsNullOrEmpty(block) ? extra : block.TrimEnd('\n') + "\n\n" + extra;
                }
            }
            info.m_text = block;
        }
        catch (Exception e)
        {
            Log.Warn("Clan Wars' effects could not be listed under Active effects: " + e.Message);
        }
    }

    private static string Translated(string text, string english)
    {
        if (string.IsNullOrEmpty(english))
        {
            return text;
        }
        string local = LocalizationRuntime.Render(english);
        // Text is replaced only when rendering changes it; if Render returns the English
        // unchanged, the text is returned as is.
        return local == english ? text : text.Replace(english, local);
    }
}

[HarmonyPatch(typeof(Ship), nameof(Ship.Awake))]
public static class Ship_Awake_SailColour
{
    private static void Postfix(Ship __instance)
    {
        if (__instance == null || __instance.m_sailObject == null)
        {
            return;
        }
        // With a Null graphics device type, no sail colour component is added.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }
        // The component is added only once per ship.
        if (__instance.GetComponent<SailColour>() == null)
        {
            __instance.gameObject.AddComponent<SailColour>();
        }
    }
}
