using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ClanWars.Client
{
    /// Drives an open panel with a gamepad: a focus that moves between the panel's controls,
    /// A to use, B to step back, the shoulders to turn tabs, the right stick to scroll and the
    /// right trigger to close. One page is steered at a time, so the state is kept in static fields.
    public static class PadNav
    {
        /// One open panel and what it offers to the pad.
        ///
        /// <c>root</c> is the panel GameObject itself; every usable selectable below it is a
        /// candidate for the focus. Controls that live elsewhere are named through <c>extras</c>.
        public sealed class Page
        {
            public RectTransform root;
            public Selectable initialFocus;
            public Selectable[] extras;

            /// Whether a selectable counts, beyond being active and interactable.
            public Func<Selectable, bool> canUse;

            /// Steps out of a sub-screen; when null, B closes the page.
            public Action back;

            /// Takes the panel out the way its own close button does.
            public Action close;

            /// Moves to the next (1) or previous (-1) tab: the right and left shoulder on a pad.
            public Action<int> turn;

            /// Scrolls the panel's own list one step (right stick up or down).
            public Action<int> scroll;

            /// The left stick does not move the focus; only the d-pad does.
            public bool stickFree;

            /// When the focus is lost, it is picked up again at the control nearest to where it was.
            public bool keepPlace;

            /// Puts the focused control where the player can see it.
            public Action<Selectable> reveal;

            /// Whether the control is at the top of the list, where moving up scrolls the list
            /// instead of moving the focus.
            public Func<Selectable, bool> topOfList;

            /// Names the control a move (dx, dy) from the given one leads to, or null to leave it
            /// to the regular order.
            public Func<Selectable, int, int, Selectable> step;

            /// The control to focus first, when the page has one in mind.
            public Func<Selectable> first;
        }

        private static Page _page;
        private static readonly List<Selectable> _found = new List<Selectable>();
        private static Selectable _focus;
        private static Vector2? _focusWhere;
        private static float _nextMove;
        private static float _nextSweep;

        /// Controls closer than this vertically count as one row.
        private const float RowEps = 12f;

        /// How far a stick has to be pushed to count.
        private const float MoveThreshold = 0.5f;

        /// Presses are ignored until this time, so the press that opened the page or closed the
        /// keyboard does not land on the page.
        private static float _armed;

        /// The player was typing in the previous frame.
        private static bool _wasWriting;

        /// Valheim's text dialog was opened from here and may still have to be closed.
        private static bool _asked;

        /// The EventSystem's navigation events were switched off here and are to be switched back on.
        private static bool _heldNavigation;

        /// The page was closed with the right trigger.
        private static bool _shutByTrigger;

        /// When the page was closed with the right trigger.
        private static float _shutAt;
        private const float ShutHoldSeconds = 1f;

        /// The right trigger was down at the last reading. Set on opening, so a trigger held
        /// while the page opens has to be let go before it closes the page.
        private static bool _triggerHeld = true;

        private static readonly FieldInfo PanelF =
            AccessTools.Field(typeof(TextInput), "m_panel");

        private static readonly FieldInfo GamePressedF =
            AccessTools.Field(typeof(UIGamePad), "m_lastInteractFrame");

        private static readonly MethodInfo KeyboardShowsF =
            AccessTools.Method(typeof(GUIFramework.GuiInputField), "VirtualKeyboardAvailable");

        private static readonly MethodInfo OpenKeyboardF =
            AccessTools.Method(typeof(GUIFramework.GuiInputField), "OpenKeyboard");

        /// Whether the client is driven by a gamepad.
        public static bool Active
        {
            get
            {
                try { return ZInput.IsGamepadActive(); }
                catch { return false; }
            }
        }

        /// A page is open, and the pad is driving it.
        public static bool Steering => _page != null && Active;

        /// Starts steering a page that has just been opened. Presses are ignored for a moment, so
        /// the press that opened the page is not taken as one on it.
        public static void Open(Page page)
        {
            if (page?.root == null) return;
            _shutByTrigger = false;
            // A page that is still the one on screen keeps whatever the player last had focused.
            if (_page != null && _page.root == page.root) { _page = page; return; }
            Drop();
            _page = page;
            _found.Clear();
            _focus = null;
            _focusWhere = null;
            _nextSweep = 0f;
            // Presses are ignored for 0.3 s after opening.
            _armed = Time.unscaledTime + 0.3f;
            // A trigger already down must be released and pressed again before it closes this
            // page.
            _triggerHeld = true;
        }

        /// Sends the focus back to the top of the page on the next look.
        public static void ToTop()
        {
            if (_page == null) return;
            _focus = null;
            _focusWhere = null;
            _nextSweep = 0f;
        }

        /// Stops steering the page with this root; a null root closes whatever page is open.
        public static void Close(RectTransform root)
        {
            // A root that does not belong to the open page leaves it alone.
            if (_page != null && root != null && _page.root != root) return;
            StopAsking();
            Drop();
            _page = null;
            _found.Clear();
            _focus = null;
        }

        /// Takes the highlight off the page's controls and hands navigation back.
        private static void Drop()
        {
            Unmark();
            GiveBackNavigation();
        }

        /// Whether the player is typing: the platform keyboard is up, or Valheim's text dialog
        /// is shown.
        private static bool Writing()
        {
            if (KeyboardUp())
            {
                return true;
            }
            var text = TextInput.instance;
            var panel = text != null ? PanelF?.GetValue(text) as GameObject : null;
            return panel != null && panel.activeInHierarchy;
        }

        /// Whether the player is typing.
        public static bool IsWriting => Writing();

        private static bool KeyboardUp()
        {
            try { return ZInput.VirtualKeyboardOpen; }
            catch { return false; }
        }

        /// The page is there and on the screen.
        private static bool PageUp()
        {
            return _page != null
                   && _page.root != null
                   && _page.root.gameObject.activeInHierarchy;
        }

        /// Whether a page is there and on the screen.
        public static bool HasPageShown => PageUp();

        public static void Update()
        {
            if (!PageUp())
            {
                // The page is gone or hidden.
                GiveBackNavigation();
                return;
            }

            if (!Active)
            {
                if (_focus != null) { Unmark(); _focus = null; }
                // The pad is no longer in use.
                GiveBackNavigation();
                return;
            }

            if (Writing())
            {
                _wasWriting = true;
                // The focus stays where it is, but the keys belong to the text being written.
                GiveBackNavigation();
                return;
            }

            // Typing has just ended: the press that closed the keyboard must not land on the page.
            if (_wasWriting)
            {
                _wasWriting = false;
                _armed = Time.unscaledTime + 0.3f;
            }

            TakeNavigation();
            Sweep();
            // A listed control has gone away: look again at once.
            if (_found.Exists(s => s == null || !s.gameObject.activeInHierarchy))
            {
                _nextSweep = 0f;
                Sweep();
            }
            if (_found.Count > 0)
            {
                bool fresh = false;
                if (_focus == null || !Usable(_focus))
                {
                    // Without keepPlace, or before any position was remembered, the focus falls
                    // back to the page's first control or the top of the list.
                    if (_page.keepPlace && _focusWhere is Vector2 where)
                    {
                        _focus = Nearest(where);
                        // Nothing was focused, so moving is skipped for this frame rather than
                        // acting on a null focus.
                        fresh = _focus == null;
                        // Nothing usable near the old place yet: look again on the next frame.
                        if (fresh)
                        {
                            _nextSweep = 0f;
                        }
                    }
                    else
                    {
                        FocusFirst();
                    }
                }

                if (!fresh)
                {
                    Move();
                    // Remembered so a lost focus can be picked up again nearby.
                    if (_focus != null && Usable(_focus)) { _focusWhere = Where(_focus); }
                }
            }
            else if (_focus != null)
            { Unmark(); _focus = null; }
            Press();

            // The press may have closed the page.
            if (!PageUp())
            {
                GiveBackNavigation();
                return;
            }
            Mark();

            // Navigation is taken again after the press, since a callback may have handed it back
            // or a new EventSystem may be current.
            TakeNavigation();
        }

        /// Switches off the EventSystem's own navigation, so it does not move the selection
        /// alongside the pad steering here.
        private static void TakeNavigation()
        {
            var current = EventSystem.current;
            if (current == null || !current.sendNavigationEvents) return;
            current.sendNavigationEvents = false;
            _heldNavigation = true;
        }

        /// Switches the EventSystem's navigation back on, if it was switched off here.
        private static void GiveBackNavigation()
        {
            if (!_heldNavigation) return;
            _heldNavigation = false;
            var current = EventSystem.current;
            if (current != null) { current.sendNavigationEvents = true; }
        }

        /// Whether Valheim's own gamepad UI handled a press in the last frame, so it is not
        /// taken a second time here.
        private static bool GameTookPress()
        {
            // The game's last interact frame must be this frame or the one before; a value of two
            // or more frames back lets the press through.
            try { return GamePressedF != null && Time.frameCount - (int)GamePressedF.GetValue(null) < 2; }
            catch { return false; }
        }

        private static void Sweep()
        {
            // Sweeps run at most every 0.2 s; setting _nextSweep to 0 forces one on the next call.
            if (Time.unscaledTime < _nextSweep) return;
            _nextSweep = Time.unscaledTime + 0.2f;

            var before = _focus;
            _found.Clear();
            foreach (var selectable in _page.root.GetComponentsInChildren<Selectable>(false))
            {
                if (Usable(selectable)) { _found.Add(selectable); }
            }
            if (_page.extras != null)
            {
                foreach (var extra in _page.extras)
                {
                    if (Usable(extra) && !_found.Contains(extra)) { _found.Add(extra); }
                }
            }

            // Top to bottom, left to right. Controls less than RowEps apart vertically count as
            // one row.
            _found.Sort((a, b) =>
            {
                var pa = Where(a);
                var pb = Where(b);
                // Rows differ by more than RowEps, so the higher one (larger Unity y) sorts first;
                // within a row the smaller x comes first. Two controls at y 100 and 92 share a row
                // and sort by x.
                if (Mathf.Abs(pa.y - pb.y) > RowEps) { return pb.y.CompareTo(pa.y); }
                return pa.x.CompareTo(pb.x);
            });

            // The focus held before the sweep survives only when it is listed again; an unlisted
            // one is dropped so the next look picks a new one.
            if (before != null && _found.Contains(before)) { _focus = before; }
            else if (_focus != null && !_found.Contains(_focus)) { _focus = null; }

            // The page's initial focus applies once, on the first sweep that finds it usable, and
            // is cleared either way so later sweeps do not pull the focus back to it.
            if (_page.initialFocus != null)
            {
                if (_found.Contains(_page.initialFocus)) { _focus = _page.initialFocus; }
                _page.initialFocus = null;
            }
        }

        private static bool Usable(Selectable s) =>
            s != null
            && s.gameObject.activeInHierarchy
            && s.IsInteractable()
            && s.GetComponent<RectTransform>() != null
            && (_page?.canUse == null || _page.canUse(s));

        private static Vector2 Where(Selectable s)
        {
            var rt = s.GetComponent<RectTransform>();
            var c = rt.TransformPoint(rt.rect.center);
            return new Vector2(c.x, c.y);
        }

        private static void FocusFirst()
        {
            var wanted = _page?.first != null ? _page.first() : null;
            if (wanted != null && _found.Contains(wanted) && Usable(wanted)) { _focus = wanted; return; }
            Focus(0);
        }

        private static void Focus(int at)
        {
            if (_found.Count == 0)
            {
                _focus = null;
                return;
            }
            _focus = _found[Mathf.Clamp(at, 0, _found.Count - 1)];
        }

        private static Selectable Nearest(Vector2 at)
        {
            Selectable best = null;
            var bestDist = float.MaxValue;
            foreach (var s in _found)
            {
                if (!Usable(s)) { continue; }
                var d = (Where(s) - at).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        private static void Move()
        {
            if (Time.unscaledTime < _nextMove) return;

            var stick = _page.stickFree ? Vector2.zero : Stick();
            // Up is a step back in the sorted list (dy -1), down a step on (dy 1).
            int dx = 0, dy = 0;
            if (Held("JoyDPadLeft") || stick.x < -MoveThreshold) { dx = -1; }
            else if (Held("JoyDPadRight") || stick.x > MoveThreshold) { dx = 1; }
            else if (Held("JoyDPadUp") || stick.y > MoveThreshold) { dy = -1; }
            else if (Held("JoyDPadDown") || stick.y < -MoveThreshold) { dy = 1; }

            // The right stick scrolls the page's own list when it has one; the focus stays.
            var scrollBy = RightStickY();
            // A right stick push wins over a d-pad or left stick move in the same frame, and
            // repeats every 0.12 s while held.
            if (Mathf.Abs(scrollBy) > MoveThreshold && _page.scroll != null)
            {
                _nextMove = Time.unscaledTime + 0.12f;
                _page.scroll(scrollBy > 0f ? 1 : -1);
                return;
            }

            if (dx == 0 && dy == 0)
            {
                // With nothing held the delay is cleared, so the next push moves at once; a held
                // direction repeats every 0.16 s.
                _nextMove = 0f;
                return;
            }

            _nextMove = Time.unscaledTime + 0.16f;

            var at = _found.IndexOf(_focus);
            // The focus is not in the current list, so the move only lands it on the first
            // control.
            if (at < 0) { FocusFirst(); return; }

            // The page may name the control a move leads to itself.
            if (_page.step != null)
            {
                var onward = _page.step(_found[at], dx, dy);
                // The named control must be listed and usable and differ from the current one,
                // else the regular order applies.
                if (onward != null && onward != _found[at] && _found.Contains(onward) && Usable(onward))
                {
                    _focus = onward;
                    _page.reveal?.Invoke(_focus);
                    return;
                }
            }

            // Up from the top of the list scrolls the list rather than leaving it.
            if (dy < 0 && _page.scroll != null && _page.topOfList != null && _page.topOfList(_found[at]))
            { _page.scroll(-1); _nextSweep = 0f; return; }

            if (dx != 0)
            {
                // Left and right step through the sorted list, stopping at its ends.
                Focus(at + dx);
            }
            else
            {
                // Up and down go to the nearest control in the row above or below.
                Focus(RowStep(at, dy));
            }

            // A move off either end of the list scrolls it.
            if (_page.scroll != null)
            {
                // at is the index before the move, so this fires only when the focus was already
                // at the last (or first) control and the move could not leave it.
                if (dy > 0 && at == _found.Count - 1) { _page.scroll(1); _nextSweep = 0f; }
                else if (dy < 0 && at == 0) { _page.scroll(-1); _nextSweep = 0f; }
            }

            if (_page.reveal != null && _focus != null) { _page.reveal(_focus); }
        }

        /// The control on the row above (dy -1) or below (dy +1) whose column is closest to the
        /// one being left; the same control when there is no such row.
        private static int RowStep(int at, int dy)
        {
            var y = Where(_found[at]).y;
            var x = Where(_found[at]).x;

            // The first loop skips the rest of the current row; reaching either end of the list
            // means there is no row that way, and the focus stays.
            var row = at;
            do
            {
                row += dy;
                if (row < 0 || row >= _found.Count) { return at; }
            }
            while (Mathf.Abs(Where(_found[row]).y - y) <= RowEps);

            // Sorted rows run down the page, so Unity's own positions (upwards from the bottom)
            // decrease as dy increases.
            var ry = Where(_found[row]).y;
            var best = row;
            var bestX = Mathf.Abs(Where(_found[row]).x - x);
            // Controls of the target row are contiguous in the sorted list, so the walk goes on in
            // the move's direction until the y changes by more than RowEps. Ties keep the first
            // control met.
            for (int i = row; i >= 0 && i < _found.Count; i += dy)
            {
                if (Mathf.Abs(Where(_found[i]).y - ry) > RowEps) { break; }
                var dist = Mathf.Abs(Where(_found[i]).x - x);
                if (dist < bestX) { bestX = dist; best = i; }
            }

            return best;
        }

        private static void Press()
        {
            // Each press returns after its action, so one frame acts on at most one of A, B, a
            // shoulder or the trigger.
            if (Time.unscaledTime < _armed) return;
            // A press Valheim has already handled is not taken twice.
            if (GameTookPress()) return;

            // A uses the focused control, B steps back.
            if (Down("JoyButtonA") && Usable(_focus)) { Use(_focus); return; }
            if (Down("JoyButtonB")) { StepBack(); return; }

            // The shoulder buttons turn the page's tabs, wherever the focus stands.
            if (Turned(-1) && _page.turn != null) { _page.turn(-1); return; }
            if (Turned(1) && _page.turn != null) { _page.turn(1); return; }

            // Closing by trigger is noted with its time so ClosingTriggerHeld can tell the game
            // the still-held trigger belongs to the closing.
            if (Trigger() && _page.close != null)
            { _shutByTrigger = true; _shutAt = Time.unscaledTime; _page.close(); }
        }

        /// Whether the tab or bumper button on one side (way >= 0: right) was just pressed.
        private static bool Turned(int way)
        {
            return way >= 0 ? Down("JoyTabRight") || Down("JoyRBumper") : Down("JoyTabLeft") || Down("JoyLBumper");
        }

        /// B steps out of a sub-screen, or closes the page when there is none.
        private static void StepBack()
        {
            (_page.back ?? _page.close)?.Invoke();
        }

        /// The right trigger's edge: it was below half and is now past it.
        private static bool Trigger()
        {
            float reading;
            try { reading = ZInput.GetJoyRTrigger(); } catch { return false; }
            var down = reading > 0.5f;
            // Every call updates the held state, so the edge is reported on exactly one reading.
            var press = down && !_triggerHeld;
            _triggerHeld = down;
            return press;
        }

        /// The page was closed with the right trigger less than ShutHoldSeconds ago and the
        /// trigger is still held, so the press belongs to the closing.
        public static bool ClosingTriggerHeld
        {
            get
            {
                if (!_shutByTrigger) return false;
                float reading;
                try { reading = ZInput.GetJoyRTrigger(); } catch { reading = 0f; }
                if (reading > 0.5f && Time.unscaledTime - _shutAt < ShutHoldSeconds) { return true; }
                // Once the trigger is let go or a second has passed, the flag is cleared and stays
                // false until the next trigger close.
                _shutByTrigger = false;
                return false;
            }
        }

        /// Uses the focused control: a text field is typed into, a button is clicked.
        private static void Use(Selectable s)
        {
            if (s is TMP_InputField tmpField) { Type(tmpField); return; }
            if (s is Button b && b.onClick != null) { b.onClick.Invoke(); }
        }

        /// Asks for a field's text: through the platform keyboard where the field offers one,
        /// else through Valheim's text dialog, else by activating the field itself. The dialog
        /// is titled with the field's placeholder.
        private static void Type(TMP_InputField field)
        {
            if (field is GUIFramework.GuiInputField gui && OnKeyboard(gui))
            {
                return;
            }

            var text = TextInput.instance;
            if (text == null)
            {
                field.Select();
                field.ActivateInputField();
                return;
            }

            // A field without a character limit (0 or less) is offered 64 characters in the
            // dialog.
            var limit = field.characterLimit > 0 ? field.characterLimit : 64;
            // Marks the dialog as opened here so closing the page can hide it.
            _asked = true;
            text.RequestText(new FieldText(field), Topic(field), limit);
        }

        /// Writes into a field through the platform keyboard. Returns whether that keyboard was
        /// opened: when it was not, the caller falls back on the game's dialog.
        private static bool OnKeyboard(GUIFramework.GuiInputField field)
        {
            try
            {
                if (!(bool)KeyboardShowsF.Invoke(field, null))
                {
                    return false;
                }

                field.VirtualKeyboardTitle = Topic(field);

                // The edit is reported when the keyboard accepts it; the listener leaves once the
                // keyboard has closed.
                System.Action<GUIFramework.VirtualKeyboardState> heard = null;
                heard = state =>
                {
                    if (state == GUIFramework.VirtualKeyboardState.Accepted && field != null
                                                                            && field.onEndEdit != null)
                    {
                        field.onEndEdit.Invoke(field.text);
                    }

                    if (state == GUIFramework.VirtualKeyboardState.Closed && field != null)
                    {
                        field.VirtualKeyboardStateChange -= heard;
                    }
                };
                field.VirtualKeyboardStateChange += heard;

                if ((bool)OpenKeyboardF.Invoke(field, null))
                {
                    return true;
                }

                // The keyboard did not open, so the listener is removed at once; a later keyboard
                // would otherwise report edits to this field.
                field.VirtualKeyboardStateChange -= heard;
                return false;
            }
            catch (Exception e)
            {
                Log.Debug("Steam's keyboard could not be asked for: " + e.Message);
                return false;
            }
        }

        /// Closes a text dialog opened from here once no page is open any more.
        public static void StopStrandedAsking()
        {
            if (_asked && _page == null) StopAsking();
        }

        private static void StopAsking()
        {
            if (!_asked) return;
            _asked = false;
            try
            {
                var text = TextInput.instance;
                // The dialog is hidden only while someone is still typing, so a dialog already
                // gone is not touched.
                if (text != null && Writing()) text.Hide();
            }
            catch (Exception e) { Log.Debug("Valheim's text dialog would not close: " + e.Message); }
        }

        /// What the field is asking about, from its placeholder, defaulting to "Enter text".
        private static string Topic(TMP_InputField field)
        {
            var hint = field.placeholder as TMP_Text;
            var text = hint != null ? hint.text : null;
            return !string.IsNullOrEmpty(text) ? text : LocalizationRuntime.ByKey("ui.padnav.enter_text");
        }

        /// Makes the focused control the EventSystem's current selection, so it shows highlighted.
        private static void Mark()
        {
            var current = EventSystem.current;
            if (current == null || !Usable(_focus)) return;
            // Selecting again each frame would deactivate a text field every frame; an unchanged
            // selection is left as it is.
            if (current.currentSelectedGameObject == _focus.gameObject) return;

            current.SetSelectedGameObject(_focus.gameObject);

            // A text field is only highlighted here; typing into it goes through Use.
            if (_focus is TMP_InputField field) { field.DeactivateInputField(); }
        }

        private static void Unmark()
        {
            var current = EventSystem.current;
            if (current == null || _page == null || _page.root == null) return;
            var go = current.currentSelectedGameObject;
            if (go == null) return;
            // Only a selection inside the page or among its extras is cleared, so a selection made
            // by other UI is kept.
            var mine = go.transform.IsChildOf(_page.root);
            if (!mine && _page.extras != null)
            {
                foreach (var extra in _page.extras)
                {
                    if (extra != null && go == extra.gameObject) { mine = true; break; }
                }
            }
            if (mine)
            {
                current.SetSelectedGameObject(null);
            }
        }

        /// Text for a bar at the bottom of a page that is driven by a pad.
        public static string Hint(bool guide = true, bool tabs = true, bool scroll = true)
        {
            // the close trigger follows the game's trigger swap setting
            var swapped = ZInput.SwapTriggers;
            var use = "A";
            var back = "B";
            var left = "LB";
            var right = "RB";
            // With the game's trigger swap on, the closing trigger is shown on the left.
            var close = swapped ? "LT" : "RT";
            switch (Glyphs())
            {
                case GamepadGlyphs.PlayStation:
                    use = UseButton();
                    back = LocalizationRuntime.ByKey("ui.format.button.circle");
                    left = "L1";
                    right = "R1";
                    close = swapped ? "L2" : "R2";
                    break;
                case GamepadGlyphs.Switch:
                    // The Switch layout swaps the accept and back positions, so A and B are named
                    // the other way round.
                    use = "B"; back = "A";
                    left = "L"; right = "R";
                    close = swapped ? "ZL" : "ZR";
                    break;
            }

            return $"<color=#C9A24D>{use}</color> select   "
                   + $"<color=#C9A24D>{back}</color> back   "
                   + (tabs ? $"<color=#C9A24D>{left}/{right}</color> tabs   " : "")
                   + (scroll ? "<color=#C9A24D>Right stick</color> scroll   " : "")
                   + (guide ? $"<color=#C9A24D>{TopButton()}</color> guide   " : "")
                   + $"<color=#C9A24D>{close}</color> close";
        }

        /// The pad's accept button, in the glyphs the game shows.
        public static string UseButton()
        {
            switch (Glyphs())
            {
                case GamepadGlyphs.PlayStation: return LocalizationRuntime.ByKey("ui.format.button.cross");
                case GamepadGlyphs.Switch: return "B";
                default: return "A";
            }
        }

        /// One of the shoulder buttons (way >= 0: right) in the glyphs the game shows.
        public static string Shoulder(int way)
        {
            switch (Glyphs())
            {
                case GamepadGlyphs.PlayStation: return way >= 0 ? "R1" : "L1";
                case GamepadGlyphs.Switch: return way >= 0 ? "R" : "L";
                default: return way >= 0 ? "RB" : "LB";
            }
        }

        /// Whether the shoulder button of the given side was just pressed.
        public static bool ShoulderDown(int way) => Turned(way);

        /// The pad's top face button, so a hint can name it in the glyphs the game shows.
        public static string TopButton()
        {
            switch (Glyphs())
            {
                case GamepadGlyphs.PlayStation: return LocalizationRuntime.ByKey("ui.format.button.triangle");
                case GamepadGlyphs.Switch: return "X";
                default: return "Y";
            }
        }

        /// The glyphs of the pad in use: the chosen ones, else those of the connected pad, else Xbox.
        private static GamepadGlyphs Glyphs()
        {
            try
            {
                var glyph = ZInput.CurrentGlyph;
                if (glyph == GamepadGlyphs.NotMapped) { glyph = ZInput.ConnectedGamepadTypeGlyphs(); }
                if (glyph != GamepadGlyphs.NotMapped) { return glyph; }
            }
            catch { /* keep the default */ }
            return GamepadGlyphs.Xbox;
        }

        private static bool Down(string button)
        {
            try { return ZInput.GetButtonDown(button); } catch { return false; }
        }

        private static bool Held(string button)
        {
            try { return ZInput.GetButton(button); } catch { return false; }
        }

        private static Vector2 Stick()
        {
            try { return ZInput.GetJoyLeftStick(); } catch { return Vector2.zero; }
        }

        private static float RightStickY()
        {
            try { return ZInput.GetJoyRightStickY(); } catch { return 0f; }
        }

        /// Stops steering whatever page is open, whatever its root.
        public static void Forget()
        {
            StopAsking();
            Drop();
            _page = null;
            _found.Clear();
            _focus = null;
        }

        /// Hands the text from Valheim's dialog to a field and reports it as the end of an edit.
        private sealed class FieldText : TextReceiver
        {
            private readonly TMP_InputField _field;

            public FieldText(TMP_InputField field) { _field = field; }

            /// <summary>
            /// A destroyed or missing field gives the dialog an empty starting text.
            /// </summary>
            public string GetText() => _field != null ? _field.text : "";

            public void SetText(string text)
            {
                if (_field == null) return;
                _field.text = text;
                // SetText reports the edit like the platform keyboard's Accepted state does, so
                // both paths reach the same onEndEdit listeners.
                if (_field.onEndEdit != null) { _field.onEndEdit.Invoke(text); }
            }
        }
    }
}
