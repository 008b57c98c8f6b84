// Stand-in for TextMeshPro's TMP_InputField, written from the mod's calls. Text and settings are plain; setting text raises onValueChanged,
// ActivateInputField/DeactivateInputField set isFocused (deactivating raises onEndEdit). The host types by setting text and invoking onSubmit.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set { SetTextWithoutNotify(value); onValueChanged?.Invoke(_text); }
        }

        public void SetTextWithoutNotify(string input)
        {
            input = input ?? "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            _text = input;
            if (textComponent != null) textComponent.text = input;
        }

        /// <summary>
        /// Focus is set at once here; TextMeshPro defers activation to the field's next update, so
        /// isFocused only turns true a frame later there.
        /// </summary>
        public void ActivateInputField() { isFocused = true; }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit?.Invoke(_text);
        }

        internal override Component CloneForInstantiate()
        {
            var c = (TMP_InputField)base.CloneForInstantiate();
            c.onValueChanged = new OnChangeEvent();
            c.onEndEdit = new SubmitEvent();
            c.onSubmit = new SubmitEvent();
            c.isFocused = false;
            return c;
        }
    }
}
