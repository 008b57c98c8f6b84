using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ClanWars.I18n;
using ClanWars.Util;

namespace ClanWars.Client
{
    public static class ClanInventoryButton
    {
        private const string PressKey = "JoyButtonA"; // the "Jump" / "A" input
        private static Button _button; // open the Clan UI
        private static GameObject _frame; // the pane around the button

        private static UIGroupHandler _window; // the keyboard gets at the button through the inventory's group system
        private static bool _toldRanks; // the inventory's rank list, logged once per session

        private const int PanelButtons = 2;
        internal static bool Turning;

        /// The controller hint under the button, shown only while a gamepad is in use.
        private static TextMeshProUGUI _padKeys;

        public static void Ensure(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null) return;
            // Later passes only rejoin the groups and refresh the hint; the UI is built once,
            // while _button is null.
            if (_button != null) { JoinWindows(gui); ShowPadKeys(); return; }

            try
            {
                UiStyle.Harvest();
                _frame = new GameObject("ClanWars_ClanWindow", typeof(RectTransform));
                RectTransform frame = (RectTransform)_frame.transform;
                frame.SetParent(gui.m_player, false);
                frame.anchorMin = frame.anchorMax = new Vector2(1f, 1f); // measured from the player pane's top-right
                frame.pivot = new Vector2(0f, 1f);
                // Placed right of whatever the side boxes cover, plus a 14-unit gap.
                frame.anchoredPosition = new Vector2(SideBoxesReach(gui) + 14f, -14f);
                frame.sizeDelta = new Vector2(230f, 46f);

                _button = UiStyle.MakeButton("ClanWars_OpenClanUI", frame, "Open Clan UI", 230f, 46f, Open);
                RectTransform btn = _button.GetComponent<RectTransform>();
                btn.anchorMin = Vector2.zero; btn.anchorMax = Vector2.one;
                btn.pivot = new Vector2(0.5f, 0.5f); btn.anchoredPosition = Vector2.zero; btn.sizeDelta = Vector2.zero;
                CanvasGroup canvas = _button.gameObject.GetComponent<CanvasGroup>() ?? _button.gameObject.AddComponent<CanvasGroup>();
                canvas.ignoreParentGroups = true; // stays clickable whatever the parent groups say
                canvas.interactable = true; canvas.blocksRaycasts = true;

                // Hung on our own frame, not the button.
                _padKeys = UiStyle.MakeText("ClanWars_ClanPadKeys", frame, "", 13, UiStyle.Dim, false, TextAlignmentOptions.Center);
                RectTransform padRect = _padKeys.rectTransform;
                // Anchored along the frame's bottom edge with its top 4 units below it, so the
                // hint hangs under the button.
                padRect.anchorMin = new Vector2(0f, 0f); padRect.anchorMax = new Vector2(1f, 0f); padRect.pivot = new Vector2(0.5f, 1f);
                padRect.anchoredPosition = new Vector2(0f, -4f);
                padRect.sizeDelta = new Vector2(0f, 24f);
                _padKeys.raycastTarget = false;

                JoinWindows(gui);
                ShowPadKeys();
            }
            catch (System.Exception e)
            {
                // A half-built UI is torn down, leaving _button null so the next Ensure tries
                // again from scratch.
                Destroy();
                Log.Warn("Could not add the Open Clan UI button to the inventory: " + e.Message);
            }
        }

        /// Adds the button's frame to the inventory's window groups, so keyboard and controller users
        /// reach it through the game's own cycling. The group gets a copy of another window's outline.
        private static void JoinWindows(InventoryGui gui)
        {
            if (_button == null || _frame == null) return;
            if (gui.m_uiGroups == null || gui.m_uiGroups.Length == 0) return; // too early - the next pass does it
            // Already present in the current array; the game may replace the array, and then the
            // window is appended again.
            if (_window != null && System.Array.IndexOf(gui.m_uiGroups, _window) >= 0) return;

            if (_window == null)
            {
                _window = _frame.GetComponent<UIGroupHandler>() ?? _frame.AddComponent<UIGroupHandler>();
                _window.m_defaultElement = _button.gameObject;
                _window.m_resetActiveElementOnStateChange = true;
                // Equal to the highest priority among the other groups, never above it.
                _window.m_groupPriority = Rank(gui);
                // Null when no outline can be copied; the window then has no gamepad highlight.
                _window.m_enableWhenActiveAndGamepad = Outline(gui, _frame);
                _window.OnActiveStateChanged += delegate { Log.Debug("Open Clan UI window " + (_window != null && _window.IsActive ? "turned to." : "turned away from.")); };

                // The button is pressed with the window's own gamepad key while the window is active.
                foreach (var pad in _button.gameObject.GetComponents<UIGamePad>()) Object.DestroyImmediate(pad);
                _button.gameObject.AddComponent<UIGamePad>().m_zinputKey = PressKey;
            }

            // The array is replaced, not resized, so other code holding the old array is
            // unaffected. The clan window always goes last.
            UIGroupHandler[] next = new UIGroupHandler[gui.m_uiGroups.Length + 1];
            gui.m_uiGroups.CopyTo(next, 0);
            next[next.Length - 1] = _window;
            gui.m_uiGroups = next;
            // The new group starts active only if the game's active index already points at the
            // slot it took.
            _window.SetActive(next.Length - 1 == gui.ActiveGroup);
            TellRanks(gui); // a read-only log, nothing changed
        }

        /// The highest priority among the inventory's other window groups.
        internal static int Rank(InventoryGui gui)
        {
            // MinValue marks that no other group was seen.
            int rank = int.MinValue;
            foreach (UIGroupHandler g in gui.m_uiGroups) if (g != null && g != _window) rank = Mathf.Max(rank, g.m_groupPriority);
            return rank == int.MinValue ? 0 : rank; // no other groups - nothing to outrank
        }

        /// Copies another window group's gamepad outline onto the given frame, stripped of everything
        /// interactive, or returns null when no group has one.
        internal static GameObject Outline(InventoryGui gui, GameObject frame)
        {
            GameObject source = null;
            // Group 2's outline is preferred; any other group's serves only when group 2 has none.
            if (gui.m_uiGroups.Length > 2 && gui.m_uiGroups[2] != null) source = gui.m_uiGroups[2].m_enableWhenActiveAndGamepad;
            foreach (UIGroupHandler g in gui.m_uiGroups)
                if (source == null && g != null && g != _window) source = g.m_enableWhenActiveAndGamepad;

            if (source == null) { Log.Info("The inventory's windows have no frame to copy for the Open Clan UI button."); return null; }
            GameObject panel = Object.Instantiate(source, frame.transform, false);
            panel.name = "ClanWars_ClanWindowFrame";
            panel.SetActive(false); // inert until the button's own window turns it on
            // Copied handlers, gamepad keys and selectables would otherwise join the cycling or
            // take input as a second window.
            foreach (UIGroupHandler leftover in panel.GetComponentsInChildren<UIGroupHandler>(true)) Object.DestroyImmediate(leftover);
            foreach (UIGamePad pad in panel.GetComponentsInChildren<UIGamePad>(true)) Object.DestroyImmediate(pad);
            foreach (Selectable sel in panel.GetComponentsInChildren<Selectable>(true)) Object.DestroyImmediate(sel);
            foreach (Graphic g in panel.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false; // the copy only draws, it takes no clicks

            RectTransform mirrored = source.transform as RectTransform;
            RectTransform built = panel.transform as RectTransform;
            if (built != null)
            {
                // An outline that stretches over its own parent keeps its offsets; anything else
                // gets a 6-unit margin all round.
                bool onRect = mirrored != null && mirrored.anchorMin == Vector2.zero && mirrored.anchorMax == Vector2.one;
                built.anchorMin = Vector2.zero; built.anchorMax = Vector2.one; built.pivot = new Vector2(0.5f, 0.5f);
                built.offsetMin = onRect ? mirrored.offsetMin : new Vector2(-6f, -6f);
                built.offsetMax = onRect ? mirrored.offsetMax : new Vector2(6f, 6f);
                built.SetAsFirstSibling(); // behind the button
            }
            return panel;
        }

        /// Reads InventoryGui.m_inventoryGroupCycling; null when the field can't be bound, which Steer
        /// reads as nothing to steer.
        private static readonly AccessTools.FieldRef<InventoryGui, bool> Cycling = BindCycling();
        private static AccessTools.FieldRef<InventoryGui, bool> BindCycling()
        {
            try { return AccessTools.FieldRefAccess<InventoryGui, bool>("m_inventoryGroupCycling"); }
            catch (System.Exception e)
            {
                Log.Warn("InventoryGui.m_inventoryGroupCycling could not be read (" + e.Message
                    + "); the bumpers turn the inventory's windows in the game's own order.");
                return null;
            }
        }

        /// Rewrites the window group index the inventory is about to switch to, so that stepping through
        /// the groups follows a fixed order that includes the clan window: the container (when open),
        /// the trade post (when up with the container), group 1, the clan window, then the remaining
        /// groups. The step wraps or clamps as the game's cycling setting says.
        internal static void Steer(InventoryGui gui, ref int index)
        {
            // Without the cycling read, the game's order stands unchanged.
            if (gui == null || _window == null || gui.m_uiGroups == null || Cycling == null) return; // without the read there is nothing to steer by
            int own = System.Array.IndexOf(gui.m_uiGroups, _window);
            if (own < 0) return;
            int active = gui.ActiveGroup;
            // The same index means no switch is pending, so there is nothing to rewrite.
            if (index == active) return;

            UIGroupHandler tradePost = TradePostButton.Window;
            int trade = tradePost != null && tradePost.gameObject.activeInHierarchy ? System.Array.IndexOf(gui.m_uiGroups, tradePost) : -1;
            int tradeManager = tradePost != null ? System.Array.IndexOf(gui.m_uiGroups, tradePost) : -1;

            // Example: 5 groups with the clan window at 4 and the container open gives the order
            // [0, 1, 4, 2, 3]. Stepping forward from group 1 lands on 4, and stepping forward from
            // 3 wraps to 0 or stays at 3.
            List<int> order = new List<int>();
            if (gui.IsContainerOpen()) order.Add(0);
            if (trade >= 0 && gui.IsContainerOpen()) order.Add(trade); // only with the container open
            order.Add(1);
            order.Add(own);
            // The trade post group is left out even while hidden, so it can only appear at its
            // fixed place behind the container.
            for (int i = 2; i < gui.m_uiGroups.Length; i++) if (i != own && i != tradeManager) order.Add(i);

            int at = order.IndexOf(active);
            // An active group outside the order, such as a hidden trade post, leaves the game's
            // own choice alone.
            if (at < 0) return;

            // A target below the active index counts as a step back, any other as a step forward,
            // except a cycling wrap between the first and last slots, which keeps its own direction;
            // only the direction of the game's choice is kept, not its target.
            int last = gui.m_uiGroups.Length - 1;
            bool back = index < active;
            if (Cycling.Invoke(gui) && ((active == last && index == 0) || (active == 0 && index == last))) back = !back;
            int next = at + (back ? -1 : 1);
            // Double modulo keeps a negative step in range: with 5 entries, -1 becomes (-1 % 5 +
            // 5) % 5 = 4, so stepping back from the first entry wraps to the last. Without cycling
            // the step clamps, so it stops at 0 or Count - 1.
            next = Cycling.Invoke(gui) ? (next % order.Count + order.Count) % order.Count : Mathf.Clamp(next, 0, order.Count - 1);
            index = order[next];
        }

        /// Logs the inventory's window groups and their priorities, once per session.
        private static void TellRanks(InventoryGui gui)
        {
            if (_toldRanks) return;
            _toldRanks = true;

            System.Text.StringBuilder line = new System.Text.StringBuilder();
            for (int i = 0; i < gui.m_uiGroups.Length; i++)
            {
                UIGroupHandler g = gui.m_uiGroups[i];
                line.Append(i).Append('=').Append(g != null ? g.name + ":" + g.m_groupPriority : LocalizationRuntime.ByKey("diagnostic.object.none")).Append(' ');
            }
            string inventory = gui.m_inventoryGroup != null ? gui.m_inventoryGroup.m_groupPriority.ToString() : LocalizationRuntime.ByKey("diagnostic.object.none");
            Log.Debug("Inventory windows: " + line + "- the inventory itself ranks " + inventory + ".");
        }

        /// How far the info boxes (armor, weight) reach past the right edge of the player pane, so the
        /// button is placed clear of them.
        private static float SideBoxesReach(InventoryGui gui)
        {
            float reach = 0f;
            Vector3[] corners = new Vector3[4];
            foreach (TMP_Text label in new[] { gui.m_armor, gui.m_weight })
            {
                RectTransform holder = label != null ? label.transform.parent as RectTransform : null;
                if (holder == null || holder == gui.m_player) continue;
                holder.GetWorldCorners(corners);
                // The distance is taken in the player pane's local space, so a box ending 90 units
                // past the pane's right edge gives 90.
                reach = Mathf.Max(reach, gui.m_player.InverseTransformPoint(corners[2]).x - gui.m_player.rect.xMax); // corners: BL, TL, TR, BR
            }
            // Outside a sensible range the default stands.
            return reach > 0f && reach < 400f ? reach : 90f;
        }

        private static void ShowPadKeys()
        {
            if (_padKeys == null) return;
            // Checked on every Ensure, so the hint follows a switch between gamepad and mouse.
            bool padded = ZInput.IsGamepadActive();
            _padKeys.gameObject.SetActive(padded);
            if (padded) _padKeys.text = ClanUI.PadOpenKeys() + " opens it anywhere";
        }

        private static void Open()
        {
            // A second press while the clan screen is up does nothing, and the inventory stays as
            // it is.
            if (ClanUI.IsVisible) return;
            // Close the vanilla inventory first so the two panels don't overlap.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            ClanUI.Show();
        }

        /// Take each hook back out.
        public static void Destroy()
        {
            InventoryGui gui = InventoryGui.instance;
            // The group is taken out before the frame is destroyed, so the inventory's array never
            // holds a destroyed handler.
            if (gui != null && _window != null && gui.m_uiGroups != null)
            {
                int own = System.Array.IndexOf(gui.m_uiGroups, _window);
                if (own >= 0)
                {
                    // One shorter, copying every entry but ours in order, so the other groups keep
                    // their relative positions.
                    UIGroupHandler[] next = new UIGroupHandler[gui.m_uiGroups.Length - 1];
                    for (int i = 0, j = 0; i < gui.m_uiGroups.Length; i++) if (i != own) next[j++] = gui.m_uiGroups[i];
                    gui.m_uiGroups = next;
                }
            }
            // Destroying the frame takes the button, hint and copied outline with it; the button
            // alone is destroyed only when no frame exists.
            if (_frame != null) Object.Destroy(_frame);
            else if (_button != null) Object.Destroy(_button.gameObject);
            _button = null; _frame = null; _window = null; _padKeys = null;
        }
    }
}
