// Stand-in for the game's small services (assembly_valheim): ZInput, Localization, LocalizationSettings, AudioMan,
// MaterialMan, PlatformPrefs, ZSyncTransform, ZDOVars, written from the mod's calls. Input reads buttons the host sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_pvp = "pvp".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_modelIndex = "ModelIndex".GetStableHashCode();
    public static readonly int s_skinColor = "SkinColor".GetStableHashCode();
    public static readonly int s_hairColor = "HairColor".GetStableHashCode();
    public static readonly int s_hairItem = "HairItem".GetStableHashCode();
    public static readonly int s_beardItem = "BeardItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_trinketItem = "TrinketItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
}

public static class ZInput
{
    // Buttons the host holds down this frame, and those pressed / released this frame.
    public static readonly HashSet<string> s_held = new HashSet<string>();
    public static readonly HashSet<string> s_down = new HashSet<string>();
    public static readonly HashSet<string> s_up = new HashSet<string>();
    public static float s_mouseScrollWheel;

    /// <summary>
    /// Fixed at false here, unlike the game, which reports true while a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
    public static bool VirtualKeyboardOpen => false;
    public static bool SwapTriggers => false;
    public static GamepadGlyphs CurrentGlyph => GamepadGlyphs.NotMapped;
    public static GamepadGlyphs ConnectedGamepadTypeGlyphs() => GamepadGlyphs.NotMapped;

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static bool GetButtonUp(string name) => s_up.Contains(name);
    /// <summary>
    /// Gives 0 while the button is held and -1 otherwise; the game returns the time since the
    /// button was last pressed.
    /// </summary>
    public static float GetButtonLastPressedTimer(string name) => s_held.Contains(name) ? 0f : -1f;
    public static void ResetButtonStatus(string name) { s_down.Remove(name); s_up.Remove(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => s_mouseScrollWheel;

    public static Vector2 GetJoyLeftStick() => Vector2.zero;
    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
    public static float GetJoyRightStickY() => 0f;
    public static float GetJoyRTrigger() => 0f;

    // The host's frame end: pressed and released marks last one frame.
    public static void EndFrame() { s_down.Clear(); s_up.Clear(); s_mouseScrollWheel = 0f; }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    public static event Action OnLanguageChange;

    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Replaces each $token with its translation; unknown tokens stay as they are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
    }
}

public class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public class AudioMan : MonoBehaviour
{
    private static AudioMan m_instance;
    public AudioMixerGroup m_ambientMixer;
    private void Awake() { m_instance = this; }
}

public class MaterialMan : MonoBehaviour
{
    private class PropertyContainer
    {
        public List<Renderer> m_assignedRenderers = new List<Renderer>();
        /// <summary>
        /// Empty in this stub; the game applies the container's material properties to its assigned
        /// renderers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBlock() { }
    }
}

public static class PlatformPrefs
{
    /// <summary>
    /// Values are kept in memory only and are lost when the process ends, unlike the game's stored
    /// preferences.
    /// </summary>
    private static readonly Dictionary<string, int> s_ints = new Dictionary<string, int>();
    public static int GetInt(string key, int defaultValue = 0) => s_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public static void SetInt(string key, int value) => s_ints[key] = value;
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}
