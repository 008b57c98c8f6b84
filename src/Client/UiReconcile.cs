using ClanWars.I18n;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// In-place refresh of a UGUI tree from a freshly built tree of the same shape. Copies
    /// placement, texts, colours, sprites, fill amounts, click handlers and interactability;
    /// a text field being typed in keeps its text.
    public static class UiReconcile
    {
        /// Refreshes the current tree from a fresh one. Returns false when the two differ in shape.
        public static bool TryCopy(Transform current, Transform fresh)
        {
            if (current == null || fresh == null || !SameShape(current, fresh)) { return false; }
            Copy(current, fresh);
            return true;
        }

        private static bool SameShape(Transform a, Transform b)
        {
            // Kind gives a bit per component: text 1, button 2, input field 4, image 8. A text
            // with an image gives 9, and a change of kind breaks the shape.
            if (a.name != b.name || Kind(a) != Kind(b)) return false;
            // An input field's children belong to the field itself and are not compared.
            if (a.GetComponent<TMP_InputField>() != null) return true;
            if (a.childCount != b.childCount) return false;
            for (var i = 0; i < a.childCount; i++)
            {
                if (!SameShape(a.GetChild(i), b.GetChild(i))) return false;
            }

            return true;
        }

        private static int Kind(Transform t)
            => (t.GetComponent<TMP_Text>() != null ? 1 : 0)
               | (t.GetComponent<Button>() != null ? 2 : 0)
               | (t.GetComponent<TMP_InputField>() != null ? 4 : 0)
               | (t.GetComponent<Image>() != null ? 8 : 0);

        private static void Copy(Transform a, Transform b)
        {
            if (a is RectTransform ra && b is RectTransform rb)
            {
                // Values are written only when they differ, so an unchanged tree causes no layout
                // rebuilds.
                if (ra.anchoredPosition != rb.anchoredPosition) ra.anchoredPosition = rb.anchoredPosition;
                if (ra.sizeDelta != rb.sizeDelta) ra.sizeDelta = rb.sizeDelta;
            }

            // A field being typed in keeps its text; its children are not copied.
            var ia = a.GetComponent<TMP_InputField>();
            var ib = b.GetComponent<TMP_InputField>();
            if (ia != null && ib != null)
            {
                // The text is set without notify so no onValueChanged listener fires from a
                // refresh; a field being typed in keeps the player's text.
                if (!ia.isFocused && ia.text != ib.text) ia.SetTextWithoutNotify(ib.text);
                return;
            }

            var ta = a.GetComponent<TMP_Text>();
            var tb = b.GetComponent<TMP_Text>();
            if (ta != null && tb != null)
            {
                LocalizationRuntime.CopyText(ta, tb);
                if (ta.color != tb.color) ta.color = tb.color;
            }

            var ga = a.GetComponent<Image>();
            var gb = b.GetComponent<Image>();
            if (ga != null && gb != null)
            {
                if (ga.color != gb.color) ga.color = gb.color;
                if (ga.sprite != gb.sprite) ga.sprite = gb.sprite;

                // A bar's own fraction: its sprite can stay the same while the ratio it shows
                // does not.
                if (!Mathf.Approximately(ga.fillAmount, gb.fillAmount)) { ga.fillAmount = gb.fillAmount; }
            }

            var ba = a.GetComponent<Button>();
            var bb = b.GetComponent<Button>();
            if (ba != null && bb != null)
            {
                // The click handlers move over; the fresh tree is left with an empty event.
                ba.onClick = bb.onClick;
                bb.onClick = new Button.ButtonClickedEvent();
                if (ba.interactable != bb.interactable) ba.interactable = bb.interactable;
            }

            // Child counts match because SameShape passed, except below input fields, which return
            // before this loop.
            for (var i = 0; i < a.childCount; i++) Copy(a.GetChild(i), b.GetChild(i));
        }
    }
}
