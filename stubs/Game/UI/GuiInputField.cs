// Stand-in for the game's GUIFramework.GuiInputField (assembly_valheim), written from the mod's calls: an input field
// that may open the platform's on-screen keyboard (none here).
using System;
using TMPro;

namespace GUIFramework
{
    public enum VirtualKeyboardState { Opened, Accepted, Cancelled, Closed }

    public class GuiInputField : TMP_InputField
    {
        public string VirtualKeyboardTitle;
        public bool VirtualKeyboardOnActivate = true;
        public bool CaretOnGamepadUsage;
        public bool shouldActivateOnSelect { get; set; } = true;
        public event Action<VirtualKeyboardState> VirtualKeyboardStateChange;

        public bool VirtualKeyboardAvailable() => false;

        public bool OpenKeyboard() => false;
    }
}
