// Stand-in for UnityEngine.Input and KeyCode, written from the mod's calls. Input reads state the host sets (Press/Hold/Release, NextFrame).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static void Press(KeyCode k) { if (_held.Add(k)) _down.Add(k); }
        public static void Release(KeyCode k) { if (_held.Remove(k)) _up.Add(k); }
        public static void Tap(KeyCode k) { Press(k); _held.Remove(k); _up.Add(k); }
        public static void SetAxis(string name, float value) => _axes[name] = value;
        public static void NextFrame() { _down.Clear(); _up.Clear(); mouseScrollDelta = Vector2.zero; }

        public static bool GetKey(KeyCode k) => _held.Contains(k) || _down.Contains(k);
        public static bool GetKeyDown(KeyCode k) => _down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => _up.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>
        /// An axis that was never set gives 0 here, whereas Unity throws an ArgumentException for
        /// an axis not defined in its input settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y : _axes.TryGetValue(axisName, out var v) ? v : 0f;
    }
}
