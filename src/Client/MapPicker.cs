using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// A panel that sits over the real Minimap's big map, with place markers drawn on an overlay
    /// under the big map image. Panning and zooming feed the Minimap's own view, and centering
    /// goes through Valheim's own Minimap.CenterMap, bound once.
    /// </summary>
    internal sealed class MapPicker<T> where T : class
    {
        /// <summary>The column the panel occupies. Fixed; only its height changes.</summary>
        public const float PanelW = 380f;

        /// <summary>
        /// Pin size in overlay pixels, width and height alike.
        /// </summary>
        private const float PinPx = 32f;
        /// <summary>
        /// How far a press may drift and still count as a click rather than a drag.
        /// </summary>
        private const float ClickSlop = 6f;

        /// <summary>
        /// Any of these may be null if the game's private members differ; every use below checks
        /// first, falling back to Invoke or a fixed speed.
        /// </summary>
        private static readonly MethodInfo CenterMapM = AccessTools.Method(typeof(Minimap), "CenterMap");
        private static readonly MethodInfo ScreenToWorldM = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly FieldInfo GamepadSpeedF = AccessTools.Field(typeof(Minimap), "m_gamepadMoveSpeed");

        /// <summary>
        /// Minimap.CenterMap is private, so the panel binds it once rather than invoking it by
        /// reflection every frame.
        /// </summary>
        private static readonly Action<Minimap, Vector3> CenterMap = BindCenterMap();

        private static Action<Minimap, Vector3> BindCenterMap()
        {
            if (CenterMapM == null) return null;
            // Binding can fail if the signature differs, and then CenterMap stays null and the
            // reflective Invoke is used instead.
            try { return (Action<Minimap, Vector3>)Delegate.CreateDelegate(typeof(Action<Minimap, Vector3>), CenterMapM); }
            catch { return null; }
        }

        private Action<int> _scroll;
        private readonly string _name;
        private readonly float _height;
        private readonly float _shortest;

        private Image _panel;
        private RectTransform _body;
        private RectTransform _overlay;
        private readonly List<KeyValuePair<RectTransform, Vector3>> _marks = new List<KeyValuePair<RectTransform, Vector3>>();
        private readonly List<KeyValuePair<RectTransform, T>> _pins = new List<KeyValuePair<RectTransform, T>>();
        public readonly ListWindow Window = new ListWindow();

        public MapPicker(string name, float height, float shortest)
        {
            _name = name;
            _height = height;
            _shortest = shortest;
        }

        public Vector3 View;
        public bool Dirty;
        private bool _padShown;
        private float _wheelSum;
        private float _y;
        public float Y { get => _y; set => _y = value; }

        private bool _dragging;
        private Vector3 _grabbed;
        private Vector2 _pressedAt;

        /// <summary>Where the gamepad's crosshair sits, in screen space.</summary>
        public static Vector2 Crosshair => new Vector2(Screen.width / 2, Screen.height / 2);

        /// <summary>Opening always starts on a clean slate.</summary>
        public void Open(Vector3 view)
        {
            View = view;
            Window.Reset();
            _wheelSum = 0f;
            _dragging = false;
            _padShown = PadNav.Active;
            Dirty = true;
        }

        /// <summary>
        /// Keep the panel alive this frame. The map must be in its large mode while we are open.
        /// </summary>
        public void Tick(Minimap map, PadNav.Page page, bool canPick, Action<T> pick, Func<T, bool> isSelected, Action rebuild)
        {
            // The panel only makes sense over the large map, so it is forced back if anything
            // switched the mode.
            if (map.m_mode != Minimap.MapMode.Large)
            {
                map.SetMapMode(Minimap.MapMode.Large);
            }
            // Build returns at once when both objects still exist, so calling it every frame is
            // cheap.
            Build(map);
            WarMap.RefreshMapTools(map);
            _panel.gameObject.SetActive(true);
            _overlay.gameObject.SetActive(true);
            page.root = _panel.rectTransform;
            page.stickFree = true;
            page.keepPlace = true;
            // Bind the list scroll once, so the page keeps a stable delegate.
            if (_scroll == null) _scroll = step => { if (Window.Scroll(step)) Dirty = true; };
            page.scroll = _scroll;
            PadNav.Open(page);

            // Over the panel the wheel scrolls its list. Over the map itself it is the map's
            // zoom, and Pan handles that.
            bool overPanel = RectTransformUtility.RectangleContainsScreenPoint(_panel.rectTransform, Input.mousePosition);
            if (overPanel)
            {
                // Wheel deltas are summed so fractional scrolls from smooth wheels add up to whole
                // steps; the remainder stays, e.g. 0.4 then 0.7 gives one step and keeps 0.1.
                _wheelSum += Input.mouseScrollDelta.y;
                int steps = (int)_wheelSum;
                // Wheel up is positive, and scrolling up moves the list back, hence the minus.
                if (steps != 0) { _wheelSum -= steps; if (Window.Scroll(-steps)) Dirty = true; }
            }
            else
            {
                _wheelSum = 0f;
            }

            bool pad = PadNav.Active;
            if (map.m_gamepadCrosshair != null && map.m_gamepadCrosshair.gameObject.activeSelf != pad)
            {
                map.m_gamepadCrosshair.gameObject.SetActive(pad);
            }
            // Rebuild the rows only when the input device changes.
            if (pad != _padShown)
            {
                _padShown = pad;
                Dirty = true;
            }

            // The left shoulder picks the tile the crosshair is on, but not while text is being written.
            if (pad && canPick && !PadNav.IsWriting && PadNav.ShoulderDown(-1))
            {
                // Pick fires on the press frame only, since ShoulderDown is queried once per
                // frame.
                if (PinUnder(Crosshair) is T picked) pick(picked);
            }

            Pan(map, canPick, pick);

            // View is pushed to the map after Pan has moved it, so the map follows the same frame.
            if (CenterMap != null) CenterMap(map, View);
            else if (CenterMapM != null) CenterMapM.Invoke(map, new object[] { View });

            // Dirty is cleared before rebuild, so a rebuild that sets it again runs next frame
            // rather than being lost.
            if (Dirty)
            {
                Dirty = false;
                ClearRows();
                rebuild();
            }

            // Every frame, so the markers follow the map as it pans and zooms.
            foreach (var mark in _marks)
            {
                if (mark.Key != null) mark.Key.anchoredPosition = WarMap.GuiPos(map, mark.Value);
            }

            // Hover is the pointer on a mouse, the crosshair on a pad.
            T under = (canPick && !_dragging) ? PinUnder(pad ? Crosshair : (Vector2)Input.mousePosition) : default(T);
            foreach (var pin in _pins)
            {
                if (pin.Key == null) continue;
                // Selected beats hovered: 1.5 for the chosen place, 1.25 under the cursor, 1
                // otherwise.
                pin.Key.localScale = Vector3.one * (isSelected(pin.Value) ? 1.5f : ReferenceEquals(pin.Value, under) ? 1.25f : 1f);
            }
        }

        /// <summary>
        /// Holding the left button drags the world under the cursor; a press that lands on a
        /// place and is let go without moving picks it. Scrolling and the zoom buttons zoom the map.
        /// </summary>
        private void Pan(Minimap map, bool canPick, Action<T> pick)
        {
            Vector3 mouse = Input.mousePosition;
            bool mapped = RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, mouse);
            bool panel = RectTransformUtility.RectangleContainsScreenPoint(_panel.rectTransform, mouse);

            // A press over the panel never starts a drag, even where the panel covers the map.
            if (Input.GetMouseButtonDown(0) && mapped && !panel && ScreenToWorldM != null)
            {
                _dragging = true;
                _grabbed = ScreenToWorld(map, mouse);
                _pressedAt = mouse;
            }
            else if (!Input.GetMouseButton(0))
            {
                // Only a release within ClickSlop pixels of the press counts; 6 px means a squared
                // distance of at most 36.
                if (_dragging && Input.GetMouseButtonUp(0) && canPick && ((Vector2)mouse - _pressedAt).sqrMagnitude <= ClickSlop * ClickSlop)
                {
                    if (PinUnder(mouse) is T picked) pick(picked);
                }
                _dragging = false;
            }

            if (_dragging)
            {
                // Keep the world point under the cursor under the cursor.
                View += _grabbed - ScreenToWorld(map, mouse);
            }

            // 0.33 stands in when the game field cannot be read.
            float speed = GamepadSpeedF != null ? (float)GamepadSpeedF.GetValue(map) : 0.33f;
            // Stick movement scales with LargeZoom, so panning covers the same screen distance at
            // any zoom.
            View.x += ZInput.GetJoyLeftStickX() * Time.deltaTime * 50000f * map.LargeZoom * speed;
            View.z -= ZInput.GetJoyLeftStickY() * Time.deltaTime * 50000f * map.LargeZoom * speed;

            float zoom = 0f;
            // Each scroll tick is capped to ±0.05 so one fast wheel flick cannot jump the zoom.
            if (mapped && !panel) zoom += Mathf.Clamp(ZInput.GetMouseScrollWheel(), -0.05f, 0.05f) * map.LargeZoom * 2f;
            if (ZInput.GetButtonDown("MapZoomOut")) zoom -= map.LargeZoom * 0.5f;
            if (ZInput.GetButtonDown("MapZoomIn")) zoom += map.LargeZoom * 0.5f;
            // The pad zoom buttons are signed opposite to the keyboard ones, as the game binds
            // them.
            if (ZInput.GetButton("JoyMapZoomIn")) zoom -= map.LargeZoom * Time.deltaTime * 2f;
            if (ZInput.GetButton("JoyMapZoomOut")) zoom += map.LargeZoom * Time.deltaTime * 2f;
            // The sum is subtracted, so a positive wheel zooms in by lowering LargeZoom.
            if (zoom != 0f) map.LargeZoom -= zoom;
        }

        /// <summary>The tile the cursor (or crosshair) is on, if any; nearest to it if two overlap.</summary>
        private T PinUnder(Vector2 screen)
        {
            // With no pin under the point this is null, since T is a class.
            T best = default(T);
            float bestD = float.MaxValue;
            foreach (var pin in _pins)
            {
                if (pin.Key == null || !RectTransformUtility.RectangleContainsScreenPoint(pin.Key, screen)) continue;
                // Overlapping pins are judged by distance from their centres to the point.
                float d = ((Vector2)pin.Key.position - screen).sqrMagnitude;
                if (d < bestD) { bestD = d; best = pin.Value; }
            }
            return best;
        }

        private static Vector3 ScreenToWorld(Minimap map, Vector3 screen)
        {
            return (Vector3)ScreenToWorldM.Invoke(map, new object[] { screen });
        }

        private void Build(Minimap map)
        {
            // If the game has destroyed either of ours since we built them, rebuild both.
            if (_panel != null && _overlay != null) return;
            // Whichever survived is destroyed too, so the pair is always rebuilt together with
            // fresh references.
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            _panel = null;
            _overlay = null;

            UiStyle.Harvest();

            _panel = UiStyle.MakePanel(_name + "Panel", map.m_largeRoot.transform);
            // The panel catches the clicks that land on it, so they do not reach the map below.
            _panel.raycastTarget = true;
            var panel = _panel.rectTransform;
            // Anchored to the left middle and 24 px in from the edge, so height changes grow the
            // panel evenly up and down.
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 0.5f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.anchoredPosition = new Vector2(24f, 0f);
            panel.sizeDelta = new Vector2(PanelW, _height);

            _body = UiStyle.MakeRect("Body", panel);
            UiStyle.Stretch(_body, 16f);

            // The overlay is a child of the big map image, stretched over it and clipped to it.
            var mapRect = map.m_mapImageLarge.rectTransform;
            // RectMask2D clips the markers to the map image, so pins past the edge are not drawn
            // over the rest of the screen.
            var go = new GameObject(_name + "Overlay", typeof(RectTransform), typeof(RectMask2D));
            _overlay = go.transform as RectTransform;
            _overlay.SetParent(mapRect, false);
            _overlay.anchorMin = Vector2.zero;
            _overlay.anchorMax = Vector2.one;
            _overlay.offsetMin = Vector2.zero;
            _overlay.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Hide the panel and the overlay, handing the map tools back first unless asked not to.
        /// </summary>
        public void Hide(bool restoreMapTools = true)
        {
            if (restoreMapTools)
            {
                WarMap.RefreshMapTools(Minimap.instance);
            }
            if (_panel != null) _panel.gameObject.SetActive(false);
            if (_overlay != null) _overlay.gameObject.SetActive(false);
        }

        public void Destroy()
        {
            _marks.Clear();
            _pins.Clear();
            if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
            if (_overlay != null) UnityEngine.Object.Destroy(_overlay.gameObject);
            _panel = null;
            _overlay = null;
            _body = null;
        }

        /// <summary>
        /// Rows are rebuilt on demand as a view of current state. The markers are rebuilt with
        /// them, since they describe the same things.
        /// </summary>
        private void ClearRows()
        {
            // Destroy is deferred to end of frame, so the old rows still exist while rebuild adds
            // new ones this frame.
            foreach (Transform child in _body) UnityEngine.Object.Destroy(child.gameObject);
            foreach (Transform child in _overlay) UnityEngine.Object.Destroy(child.gameObject);
            _marks.Clear();
            _pins.Clear();
            _y = 0f;
        }

        /// <summary>The most the panel's height may be, so it always fits between screen edges.</summary>
        public float Tallest()
        {
            var parent = _panel != null ? _panel.rectTransform.parent as RectTransform : null;
            // Before layout a parent can report a near-zero height, so the screen height stands
            // in.
            float avail = parent != null && parent.rect.height > 1f ? parent.rect.height : Screen.height;
            // Never below the shortest height, even on a screen too small for the 48 px margin.
            return Mathf.Max(_shortest, avail - 48f);
        }

        /// <summary>Set the panel's height without changing its column.</summary>
        public void SetHeight(float height)
        {
            _panel.rectTransform.sizeDelta = new Vector2(PanelW, height);
        }

        /// <summary>
        /// Text that wraps, taking a row of the given height.
        /// </summary>
        public void Text(string text, int size, Color colour, float height)
        {
            var t = UiStyle.MakeText("T", _body, text, size, colour, false, TextAlignmentOptions.Left);
            t.enableWordWrapping = true;
            UiStyle.Place(t.rectTransform, 0f, _y, 348f, height);
            _y += height;
        }

        public void Button(string label, bool enabled, Action onClick, Color colour, bool literal = false, float height = 32f)
        {
            // The panel is 380 wide and the inner column is 348.
            const float width = 348f;
            var b = UiStyle.MakeButton("B", _body, label, width, height, enabled ? onClick : null, enabled ? colour : UiStyle.Dim);
            b.interactable = enabled;
            // A literal label is shown as it is rather than localized.
            if (literal)
            {
                var literalLabel = b.GetComponentInChildren<TMP_Text>(true);
                if (literalLabel != null)
                    I18n.LocalizationRuntime.SetLiteralText(literalLabel, label);
            }
            UiStyle.Place(b.GetComponent<RectTransform>(), 0f, _y + 2f, width, height);
            // Each button takes its height plus 8 px of gap, drawn 2 px down inside that slot.
            _y += height + 8f;
        }

        /// <summary>Put a choice (MakeChoice) where the next button would have gone.</summary>
        public void Choice(Button choice)
        {
            // The inner column; 56 is the choice's own height.
            UiStyle.Place(choice.GetComponent<RectTransform>(), 0f, _y, 348f, 56f);
        }

        /// <summary>The panel's inner column, which the rows are placed in.</summary>
        public Transform Body => _body;

        public void Marker(Vector3 at, string label, bool literal, T place, bool picked, Sprite icon, Color tint)
        {
            var go = new GameObject("Place", typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(_overlay, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(PinPx, PinPx);

            var image = go.GetComponent<Image>();
            image.sprite = icon;
            // The pin comes white and is tinted here, so one pin serves every colour.
            image.color = tint;
            image.preserveAspect = true;
            // Pins take no raycasts; picking goes through PinUnder instead, so clicks still reach
            // the map for dragging.
            image.raycastTarget = false;
            _marks.Add(new KeyValuePair<RectTransform, Vector3>(rt, at));
            // The pin is added to both lists, but its label only to _marks, so labels move with
            // the map yet can never be picked.
            _pins.Add(new KeyValuePair<RectTransform, T>(rt, place));

            // A label above the pin, saying what it is.
            var text = UiStyle.MakeText("Label", _overlay, "", picked ? 15 : 13,
                picked ? UiStyle.OwnClan : UiStyle.Parchment, false, TextAlignmentOptions.Center);
            if (literal) I18n.LocalizationRuntime.SetLiteralText(text, label);
            else I18n.LocalizationRuntime.SetLocalizedText(text, label);
            text.raycastTarget = false;
            var lt = text.rectTransform;
            lt.anchorMin = lt.anchorMax = Vector2.zero;
            // A pivot below its own bottom lifts the label a little over one label-height above
            // the point, clear of the pin.
            lt.pivot = new Vector2(0.5f, -1.1f);
            lt.sizeDelta = new Vector2(180f, 20f);
            _marks.Add(new KeyValuePair<RectTransform, Vector3>(lt, at));
        }
    }
}
