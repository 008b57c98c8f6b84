// Stand-in for UnityEngine.UI's selectables (Selectable, Navigation, ColorBlock, Button, Toggle, Scrollbar), written from the mod's calls.
// Flags, colours and links are plain; onClick/onValueChanged keep their listeners so the host can press a button with onClick.Invoke().
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f,
        };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        internal static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            foreach (var g in GetComponentsInParent<CanvasGroup>(true))
            {
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        internal override Component CloneForInstantiate()
        {
            var c = (Button)base.CloneForInstantiate();
            // Every listener is dropped. Unity's Instantiate also drops listeners added with
            // AddListener, but keeps persistent ones set in the editor.
            c.onClick = new ButtonClickedEvent();
            return c;
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            // The graphic is not faded and no toggle group is told, unlike Unity.
            set { if (_isOn == value) return; _isOn = value; onValueChanged?.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        internal override Component CloneForInstantiate()
        {
            var c = (Toggle)base.CloneForInstantiate();
            c.onValueChanged = new ToggleEvent();
            return c;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get; set; }
        /// <summary>
        /// Size is not clamped to 0..1 here, unlike Unity.
        /// </summary>
        public float size { get; set; } = 0.2f;
    }
}
