/*
 * Adds a trade-post control row to the game's chest window for clan officers. The row has a button
 * that sets or removes the open chest as a clan trade post and, when the chest already is a post,
 * a second button that opens the trade composer. Update re-evaluates everything on each call: it
 * decides visibility from the open container and the clan state, builds the row lazily by cloning
 * the vanilla Take all button, and relabels it from ClanClient state. The row's root carries its
 * own UIGroupHandler, which is spliced into InventoryGui.m_uiGroups so gamepad navigation can
 * reach it and is taken out again in Destroy. Naming a new post uses either an inline input row
 * with Save and Cancel, or the game's TextInput dialog when a gamepad is active; both paths end in
 * EndNaming, which forwards the chest and name to ClanClient.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ClanWars.I18n;
using ClanWars.Model;
using ClanWars.Util;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static class TradePostButton
    {
        /// <summary>
        /// Reflected private field holding the open chest. If it is missing, every lookup below
        /// yields no container and the row stays hidden.
        /// </summary>
        static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        /// <summary>
        /// Captured from the cloned label in Build, so the "Set trade post" state goes back to the
        /// vanilla colour after being dimmed or recoloured.
        /// </summary>
        static Color _labelColour = Color.white;
        /// <summary>
        /// Reflected SetActiveGroup(int, bool). Show uses it to move the active group away from
        /// ours before hiding the frame.
        /// </summary>
        static readonly MethodInfo TurnTo = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) });

        static Button _button;
        static TMP_Text _label;
        static GameObject _hiddenContainerName;
        static Button _tradeButton;
        /// <summary>
        /// Centre of the single-cell layout inside the frame. Build sets both to zero, and LayOut
        /// offsets the two paired cells from this point.
        /// </summary>
        static float _slotX, _slotY;
        const string SetKey = "JoyButtonA";
        const string TradeKey = "JoyButtonX";

        /// <summary>
        /// Each pad hint text paired with its ZInput key name. PadKeys fills in the text; the list
        /// is cleared in Build and Destroy.
        /// </summary>
        static readonly List<KeyValuePair<TMP_Text, string>> _padHints = new List<KeyValuePair<TMP_Text, string>>();

        static GameObject _frame;
        static UIGroupHandler _window;
        /// <summary>
        /// Last gamepad state PadKeys acted on. Setting it to false makes the next gamepad check
        /// rewrite all hint texts.
        /// </summary>
        static bool _hintsForPad;
        /// <summary>
        /// True while the gamepad TextInput dialog is open for a post name. It blocks OnClick, and
        /// Update clears it once the dialog is gone.
        /// </summary>
        static bool _askingName;

        internal static UIGroupHandler Window { get { return _window; } }

        /// <summary>
        /// Appends our group handler to the window's group array unless it is already there. The
        /// array is copied into one that is one slot longer; for example, 3 groups become 4, with
        /// ours at index 3.
        /// </summary>
        private static void JoinWindows(InventoryGui gui)
        {
            // An empty or absent group array is left alone, so the handler is only added beside
            // existing groups.
            if (_window == null || gui.m_uiGroups == null || gui.m_uiGroups.Length == 0)
            {
                return;
            }
            if (Array.IndexOf(gui.m_uiGroups, _window) >= 0)
            {
                return;
            }
            UIGroupHandler[] grown = new UIGroupHandler[gui.m_uiGroups.Length + 1];
            gui.m_uiGroups.CopyTo(grown, 0);
            grown[grown.Length - 1] = _window;
            gui.m_uiGroups = grown;
            // Our group is active only when the window's active index already points at the slot
            // just added.
            _window.SetActive(grown.Length - 1 == gui.ActiveGroup);
        }
        /// <summary>
        /// Removes our handler by copying every other entry in order. For example, 4 groups with
        /// ours at index 2 become [0, 1, 3].
        /// </summary>
        private static void LeaveWindows(InventoryGui gui)
        {
            if (gui == null || _window == null || gui.m_uiGroups == null)
            {
                return;
            }
            int index = Array.IndexOf(gui.m_uiGroups, _window);
            if (index < 0)
            {
                return;
            }
            UIGroupHandler[] shrunk = new UIGroupHandler[gui.m_uiGroups.Length - 1];
            for (int i = 0, o = 0; i < gui.m_uiGroups.Length; i++)
            {
                if (i != index)
                {
                    shrunk[o++] = gui.m_uiGroups[i];
                }
            }
            gui.m_uiGroups = shrunk;
        }

        // Replace cloned UIGamePads with our own plus a hint when a key is given.
        private static void OwnPad(GameObject button, string key)
        {
            // DestroyImmediate removes the cloned pads and their hints right away, so they never
            // exist alongside the pad added below and the clone does not keep answering the
            // vanilla button's key.
            foreach (UIGamePad old in button.GetComponentsInChildren<UIGamePad>(true))
            {
                if (old.m_hint != null)
                {
                    UnityEngine.Object.DestroyImmediate(old.m_hint);
                }
                UnityEngine.Object.DestroyImmediate(old);
            }
            // ignoreParentGroups keeps a parent CanvasGroup from disabling or fading this button;
            // it is forced interactive, raycast-blocking and fully opaque.
            CanvasGroup cg = button.GetComponent<CanvasGroup>() ?? button.AddComponent<CanvasGroup>();
            cg.ignoreParentGroups = true;
            cg.interactable = true;
            cg.blocksRaycasts = true;
            cg.alpha = 1f;
            // With no key, as for Save and Cancel, the button gets no pad binding and no hint.
            if (key == null)
            {
                return;
            }

            UIGamePad pad = button.AddComponent<UIGamePad>();
            pad.m_zinputKey = key;
            TextInput text = TextInput.instance;
            // While the text input panel exists it is listed as blocking, so the pad key does not
            // fire this button during text entry.
            if (text != null && text.m_panel != null)
            {
                pad.m_blockingElements = new List<GameObject> { text.m_panel };
            }

            // Hint sits just left of the button: anchored at the left middle with a right pivot, 2
            // px out, 34 by 30. It starts hidden and is handed to the pad through m_hint.
            TextMeshProUGUI hint = UiStyle.MakeText(button.name + "_PadHint", button.transform, "",
                18, Color.white, false, TextAlignmentOptions.Right);
            _padHints.Add(new KeyValuePair<TMP_Text, string>(hint, key));
            _hintsForPad = false; // force a hint refresh on the next gamepad frame
            RectTransform hr = hint.rectTransform;
            hr.anchorMin = hr.anchorMax = new Vector2(0f, 0.5f);
            hr.pivot = new Vector2(1f, 0.5f);
            hr.anchoredPosition = new Vector2(-2f, 0f);
            hr.sizeDelta = new Vector2(34f, 30f);
            hint.raycastTarget = false;
            hint.gameObject.SetActive(false);
            pad.m_hint = hint.gameObject;
        }

        /// <summary>
        /// Does work only when the gamepad state changes. On switching to a pad, each hint's key
        /// name minus its first three characters is localised; for example, "JoyButtonA" becomes
        /// "$KEY_ButtonA".
        /// </summary>
        private static void PadKeys()
        {
            bool pad = ZInput.IsGamepadActive();
            if (pad == _hintsForPad)
            {
                return;
            }
            _hintsForPad = pad;
            // Switching back to keyboard only records the state; the hint texts are left as they
            // were.
            if (!pad)
            {
                return;
            }
            foreach (KeyValuePair<TMP_Text, string> h in _padHints)
            {
                if (h.Key != null)
                {
                    h.Key.text = LocalizationRuntime.LocalizeBindings("$KEY_" + h.Value.Substring(3));
                }
            }
        }

        /// <summary>
        /// Cancels the inline naming row when gamepad B is pressed. ZInput exceptions are swallowed
        /// and count as no press.
        /// </summary>
        internal static void PadBack()
        {
            if (!_naming)
            {
                return;
            }
            bool pressed = false;
            try { pressed = ZInput.GetButtonDown("JoyButtonB"); } catch { }
            if (!pressed)
            {
                return;
            }
            EndNaming(false);
            // The button status is reset after cancelling, so this same press is not seen as a B
            // press again.
            try { ZInput.ResetButtonStatus("JoyButtonB"); } catch { }
        }

        public static void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            // Clears a stale dialog flag once the TextInput has closed without SetText clearing
            // it.
            if (_askingName && !TextInput.IsVisible())
            {
                _askingName = false;
            }

            if (gui == null || gui.m_container == null)
            {
                Show(false);
                return;
            }

            // Every condition must hold. Evaluation stops at the first false one, so the clan
            // queries only run once a suitable chest is open.
            Container container = CurrentContainer != null ? CurrentContainer.GetValue(gui) as Container : null;
            bool show = container != null
                && container.GetComponent<TombStone>() == null
                && !ClanWard.Is(container.gameObject)
                && !BattleTable.Is(container.gameObject)
                && PlayerBuilt(container)
                && gui.IsContainerOpen()
                && ClanClient.Instance.MyClan() != null
                && ClanClient.Instance.MyRankAtLeast(ClanRank.Officer)
                && OnOwnGround(container);

            if (!show)
            {
                // Cancel the inline naming box too, or it's stranded when the chest closes.
                if (_naming)
                {
                    EndNaming(false);
                }
                Show(false);
                return;
            }

            // Lazy build. A failed build leaves _button null, so this call returns and the next
            // call tries again.
            if (_button == null)
            {
                Build(gui);
            }
            if (_button == null)
            {
                return;
            }

            // Cheap when our handler is already present; it re-adds the handler if the window's
            // group array was replaced.
            JoinWindows(gui);
            Show(true);
            PadKeys();

            // While the inline name box is up, the label and layout stay frozen, and Escape
            // cancels the naming.
            if (_naming)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    EndNaming(false);
                }
                return;
            }

            ClanStateView st = ClanClient.Instance.State;
            bool isPost = IsCurrentTradePost(container);
            // Max(1, …) treats a limit of zero or less as one. For example, with a limit of 0 and
            // 0 posts, 0 >= 1 is false, so the row is not full.
            bool full = st.tradePosts.Count >= Mathf.Max(1, st.maxTradePosts);
            LayOut(isPost);

            if (isPost)
            {
                bool locked = PostLocked(container);
                // A removal confirmation shows only for an unlocked post whose removal window is
                // still open and was armed on this same chest.
                bool confirming = !locked && Time.unscaledTime < _removeUntil && SameChest(container, _removeFor);
                _label.text = locked ? "Trade post ✓ (locked)" : confirming ? "Confirm removal?" : "Remove trade post";
                _label.color = locked ? UiStyle.Dim : confirming ? UiStyle.Rival : UiStyle.OwnClan;
            }
            else if (full)
            {
                // For example, "Posts full 3/3", dimmed, when the count has reached the limit.
                _label.text = "Posts full " + st.tradePosts.Count + "/" + st.maxTradePosts;
                _label.color = UiStyle.Dim;
            }
            else
            {
                _label.text = "Set trade post " + st.tradePosts.Count + "/" + st.maxTradePosts;
                _label.color = _labelColour;
            }
        }

        // A player placed this container, not one in the world.
        private static bool PlayerBuilt(Container container)
        {
            // Counts as player-built only when it has a Piece with a nonzero creator id.
            Piece piece = container.GetComponent<Piece>();
            return piece != null && piece.GetCreator() != 0L;
        }

        // Posts only exist on a clan's own land.
        private static bool OnOwnGround(Container container)
        {
            SyncClan clan = ClanClient.Instance.MyClan();
            if (clan == null)
            {
                return false;
            }
            // Compares the clan holding the chest's position, queried with a radius of 0, against
            // the player's clan id.
            return ClanClient.Instance.ClanHolding(container.transform.position, 0f) == clan.id;
        }

        /// <summary>
        /// Looks up the chest's ZDO id among the clan's posts and returns that post's locked flag.
        /// An unknown chest or invalid view counts as unlocked.
        /// </summary>
        private static bool PostLocked(Container container)
        {
            ZNetView nview = Compat.GetNView(container);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            ZDOID id = nview.GetZDO().m_uid;
            foreach (UiTradePost p in ClanClient.Instance.State.tradePosts)
            {
                if (p.zdoUser == id.UserID && p.zdoId == id.ID)
                {
                    return p.locked;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks ClanClient whether the chest's ZDO id is a post. On a miss it logs the known post
        /// ids once per chest.
        /// </summary>
        private static bool IsCurrentTradePost(Container container)
        {
            ZNetView nview = Compat.GetNView(container);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            ZDOID id = nview.GetZDO().m_uid;
            bool matched = ClanClient.Instance.IsTradePost(id.UserID, id.ID);
            // _loggedFor stops this debug line from repeating on every Update while the same
            // non-post chest stays open.
            if (!matched && !id.Equals(_loggedFor))
            {
                _loggedFor = id;
                List<UiTradePost> known = ClanClient.Instance.State.tradePosts;
                System.Text.StringBuilder knownIds = new System.Text.StringBuilder();
                foreach (UiTradePost p in known)
                {
                    knownIds.Append(" [").Append(p.zdoUser).Append('/').Append(p.zdoId).Append(']');
                }
                Log.Debug("Chest " + id.UserID + "/" + id.ID + " is not a known post. Known (" + known.Count + "):" + (knownIds.Length == 0 ? " " + I18n.LocalizationRuntime.ByKey("diagnostic.object.none") : knownIds.ToString()));
            }
            return matched;
        }

        /// <summary>
        /// Last chest id logged as not being a post; Destroy resets it.
        /// </summary>
        private static ZDOID _loggedFor;

        // A trade post shows two cells: set/remove on the left, initiate trade on the
        // right. Any other chest keeps one centred cell.
        private static void LayOut(bool pair)
        {
            if (_button == null)
            {
                return;
            }
            RectTransform rt = _button.GetComponent<RectTransform>();
            if (pair)
            {
                rt.sizeDelta = new Vector2(150f, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(_slotX - 78f, _slotY);
                if (_tradeButton != null)
                {
                    RectTransform t = _tradeButton.GetComponent<RectTransform>();
                    t.sizeDelta = new Vector2(150f, rt.sizeDelta.y);
                    t.anchoredPosition = new Vector2(_slotX + 78f, _slotY);
                    // The trade button is not re-shown while the naming row occupies the cells.
                    if (!_naming)
                    {
                        _tradeButton.gameObject.SetActive(true);
                    }
                }
            }
            else
            {
                rt.sizeDelta = new Vector2(Width, rt.sizeDelta.y);
                rt.anchoredPosition = new Vector2(_slotX, _slotY);
                if (_tradeButton != null)
                {
                    _tradeButton.gameObject.SetActive(false);
                }
            }
        }

        // Open the trade composer starting from the open chest's post.
        private static void OnInitiateTrade()
        {
            // Reads the open chest's ZDO id, seeds the composer with it, closes the inventory, and
            // then opens the clan trade UI. Any missing piece aborts silently.
            InventoryGui gui = InventoryGui.instance;
            Container container = CurrentContainer != null && gui != null ? CurrentContainer.GetValue(gui) as Container : null;
            if (container == null)
            {
                return;
            }
            ZNetView v = Compat.GetNView(container);
            if (v == null || !v.IsValid())
            {
                return;
            }
            ZDOID id = v.GetZDO().m_uid;
            TradeComposer.BeginFromPost(id.UserID, id.ID);
            gui.Hide();
            ClanUI.OpenTrade();
        }

        // Shows or hides our row, hiding the vanilla container name while shown.
        private static void Show(bool visible)
        {
            // Hiding forces naming off and restores Take all and Stack all; the name controls
            // themselves are deactivated further down.
            if (!visible && _naming)
            {
                _naming = false;
                HideVanillaRow(false);
            }
            if (_frame != null && _frame.activeSelf != visible)
            {
                // Hand the active group back to the game before hiding ours.
                InventoryGui igc = InventoryGui.instance;
                // Only when our group is the active one does it switch the window to group index
                // 1. Any failure of the reflected call is ignored.
                if (!visible && igc != null && _window != null && igc.m_uiGroups != null
                    && Array.IndexOf(igc.m_uiGroups, _window) == igc.ActiveGroup && TurnTo != null)
                {
                    try { TurnTo.Invoke(igc, new object[] { 1, false }); } catch { }
                }
                _frame.SetActive(visible);
            }
            // The main button is active only while the row is visible and not being used for
            // naming.
            if (_button != null && _button.gameObject.activeSelf != (visible && !_naming))
            {
                _button.gameObject.SetActive(visible && !_naming);
            }
            if (!visible)
            {
                if (_tradeButton != null)
                {
                    _tradeButton.gameObject.SetActive(false);
                }
                if (_nameField != null)
                {
                    _nameField.gameObject.SetActive(false);
                }
                if (_confirm != null)
                {
                    _confirm.gameObject.SetActive(false);
                }
                if (_cancel != null)
                {
                    _cancel.gameObject.SetActive(false);
                }
            }

            InventoryGui gui = InventoryGui.instance;
            GameObject vanillaName = gui != null && gui.m_containerName != null ? gui.m_containerName.gameObject : null;

            if (visible)
            {
                // Hides the vanilla name only if it is currently active, so an object that was
                // already hidden is never recorded and later wrongly re-shown. Restoring first
                // ensures a different remembered object is not lost.
                if (vanillaName != null && vanillaName.activeSelf)
                {
                    RestoreContainerName();
                    _hiddenContainerName = vanillaName;
                    vanillaName.SetActive(false);
                }
            }
            else
            {
                RestoreContainerName();
            }
        }

        /// <summary>
        /// Re-shows the vanilla name hidden by Show, if any, and forgets it, so a second call does
        /// nothing.
        /// </summary>
        private static void RestoreContainerName()
        {
            if (_hiddenContainerName != null)
            {
                _hiddenContainerName.SetActive(true);
            }
            _hiddenContainerName = null;
        }

        private static void Build(InventoryGui gui)
        {
            GameObject clone = null;
            // OwnPad adds to this list, so stale hints from an earlier build are dropped first.
            _padHints.Clear();
            try
            {
                RectTransform anchor = gui.m_takeAllButton != null ? gui.m_takeAllButton.GetComponent<RectTransform>() : null;
                // Returns with _button still null, so Update keeps retrying the build.
                if (anchor == null)
                {
                    Log.Warn("Chest window has no Take all button to anchor against.");
                    return;
                }

                // Our own root for the group handler, holding the cloned buttons.
                _frame = new GameObject("ClanWars_TradePostWindow", typeof(RectTransform));
                RectTransform frameRt = (RectTransform)_frame.transform;
                frameRt.SetParent(anchor.parent, false);
                RectTransform namingAnchor = gui.m_containerName != null ? gui.m_containerName.rectTransform : null;
                if (namingAnchor != null) // same cell as the vanilla container name
                {
                    frameRt.anchorMin = namingAnchor.anchorMin;
                    frameRt.anchorMax = namingAnchor.anchorMax;
                    frameRt.pivot = namingAnchor.pivot;
                    frameRt.anchoredPosition = namingAnchor.anchoredPosition;
                }
                else // beside the Take all button
                {
                    frameRt.anchorMin = anchor.anchorMin;
                    frameRt.anchorMax = anchor.anchorMax;
                    frameRt.pivot = anchor.pivot;
                    // Places the frame 12 px right of the Take all button. For example, with an
                    // anchor width of 200 and pivot.x 0.5, dx = 100 + 125 + 12 = 237; the anchor's
                    // right edge is at +100 and the frame's left edge at 237 - 125 = 112.
                    float dx = anchor.rect.width * (1f - anchor.pivot.x) + Width * anchor.pivot.x + 12f;
                    frameRt.anchoredPosition = anchor.anchoredPosition + new Vector2(dx, 0f);
                }
                frameRt.sizeDelta = new Vector2(Width, anchor.rect.height);

                clone = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject, frameRt);
                clone.name = "ClanWars_SetTradePost";
                clone.SetActive(true);
                _button = clone.GetComponent<Button>();
                // A fresh click event drops the listeners copied from Take all, so the clone only
                // runs OnClick.
                _button.onClick = new Button.ButtonClickedEvent();
                _button.onClick.AddListener(OnClick);
                UiStyle.NormaliseClone(_button);

                // The tooltip component is looked up by its type name and removed, so the clone
                // does not show Take all's tooltip.
                Component tooltip = clone.GetComponent("UITooltip");
                if (tooltip != null)
                {
                    UnityEngine.Object.Destroy(tooltip);
                }

                OwnPad(clone, SetKey);

                RectTransform rt = clone.GetComponent<RectTransform>();
                // The button is centred in the frame, which is why both slot coordinates are zero.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(Width, anchor.rect.height);
                _slotX = 0f;
                _slotY = 0f;

                _label = clone.GetComponentInChildren<TMP_Text>(true);
                if (_label != null)
                {
                    LocalizationRuntime.RegisterText(_label);
                    _labelColour = _label.color;
                    BoundedTextFit.AttachButton(_button, null, true);
                }

                // Must come after _button is set, because CloneVanillaButton parents its clone to
                // _button's parent.
                _tradeButton = CloneVanillaButton(gui, "ClanWars_InitiateTrade", "Initiate trade", OnInitiateTrade, TradeKey);
                // Temporary placement at the slot, 150 wide; LayOut repositions it on each Update.
                CopyPlacement(rt, _tradeButton.GetComponent<RectTransform>(), 0f, 150f);
                _tradeButton.gameObject.SetActive(false);

                // Group handler on our frame, with the main button as the default element.
                // Priority and the gamepad outline come from ClanInventoryButton.
                _window = _frame.AddComponent<UIGroupHandler>();
                _window.m_defaultElement = _button.gameObject;
                _window.m_resetActiveElementOnStateChange = true;
                _window.m_groupPriority = ClanInventoryButton.Rank(gui);
                _window.m_enableWhenActiveAndGamepad = ClanInventoryButton.Outline(gui, _frame);
                JoinWindows(gui);

                Log.Debug("Trade post button added to the chest window.");
            }
            catch (Exception e)
            {
                Log.Error("Could not add the trade post button: " + e);
                // The clone is destroyed here only if _button was never assigned; once assigned,
                // Destroy below removes it and resets all other state.
                if (_button == null && clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
                Destroy();
            }
        }

        private static void OnClick()
        {
            // Ignores clicks while the gamepad name dialog is open.
            if (_askingName)
            {
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            Container container = CurrentContainer != null && gui != null ? CurrentContainer.GetValue(gui) as Container : null;
            if (container == null)
            {
                ClanClient.Print("<color=red>No chest open.</color>");
                return;
            }
            ClanStateView st = ClanClient.Instance.State;
            if (IsCurrentTradePost(container))
            {
                if (PostLocked(container))
                {
                    ClanClient.Print("<color=orange>This post is in use by a route, offer or caravan. Close those first.</color>");
                    return;
                }
                // Remove needs two clicks.
                if (Time.unscaledTime >= _removeUntil || !SameChest(container, _removeFor))
                {
                    _removeFor = ChestId(container);
                    _removeArmedAt = Time.unscaledTime;
                    _removeUntil = Time.unscaledTime + RemoveSeconds;
                    return;
                }
                if (Time.unscaledTime - _removeArmedAt < RemoveGapSeconds)
                {
                    return; // second click too soon after the first
                }
                _removeUntil = 0f;
                // The removal path sends the chest with an empty name and disarms the window
                // first.
                ClanClient.Instance.SendTradePostFor(container, "");
                return;
            }
            // Uses the same Max(1, …) limit that Update uses for the "Posts full" label.
            if (st.tradePosts.Count >= Mathf.Max(1, st.maxTradePosts))
            {
                ClanClient.Print("<color=red>Your clan already has " + st.maxTradePosts + " trade posts. Remove one first.</color>");
                return;
            }
            BeginNaming();
        }

        /// <summary>
        /// Time the removal window was armed, used to enforce the minimum gap between the two
        /// clicks.
        /// </summary>
        static float _removeArmedAt;

        private const float Width = 250f;
        private const float RemoveSeconds = 4f;
        private const float RemoveGapSeconds = 0.4f;
        /// <summary>
        /// Chest the removal window was armed for; removal only proceeds while the open chest has
        /// this id.
        /// </summary>
        private static ZDOID _removeFor;
        private static float _removeUntil;

        private static bool _naming;
        private static TMP_InputField _nameField;
        private static Button _confirm;
        private static Button _cancel;
        /// <summary>
        /// Set while naming has hidden Take all and Stack all. _hidFor is the window they were
        /// hidden on, and the two WasActive flags hold their earlier states for restoring.
        /// </summary>
        private static bool _hidVanilla;
        private static bool _takeAllWasActive;
        private static bool _stackAllWasActive;
        private static InventoryGui _hidFor;

        private static ZDOID ChestId(Container container)
        {
            ZNetView nview = Compat.GetNView(container);
            // Returns ZDOID.None when the chest has no valid network view.
            return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
        }

        private static bool SameChest(Container container, ZDOID id)
        {
            // A None id never matches, so a removal window that was never armed cannot count as
            // armed for any chest.
            return !id.IsNone() && ChestId(container).Equals(id);
        }

        public static bool IsTyping
        {
            // True while text is being entered through either path: the inline field has focus, or
            // the gamepad dialog is showing.
            get { return (_naming && _nameField != null && _nameField.isFocused) || (_askingName && TextInput.IsVisible()); }
        }

        // A name box replaces the button row in place.
        private static void BeginNaming()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || _button == null)
            {
                return;
            }
            // With a gamepad, the game's text dialog collects the name, limited to 24 characters,
            // and PostName receives the result.
            if (ZInput.IsGamepadActive() && TextInput.instance != null)
            {
                _pendingName = "";
                _askingName = true;
                TextInput.instance.RequestText(new PostName(), "Name this trade post", 24);
                return;
            }
            // The inline row is built once and reused; if building fails, naming does not start.
            if (_nameField == null && !BuildNamingRow(gui))
            {
                return;
            }
            _naming = true;
            _pendingName = "";
            _nameField.text = "";
            SetNamingVisible(true);
            UpdateSaveEnabled();
            _nameField.ActivateInputField();
        }

        // Save: forward the chest for posting under its name. Cancel: nothing.
        private static void EndNaming(bool save)
        {
            // Saving a blank or whitespace-only name is ignored and the row stays open.
            if (save && string.IsNullOrWhiteSpace(_pendingName))
            {
                return; // Save grays out, but the field can still hold a space
            }
            string name = (_pendingName ?? "").Trim();
            // A duplicate name keeps the row open, shows a message and refocuses the field. Cancel
            // skips this check.
            if (save && KnownPostName(name))
            {
                Compat.ShowCenterMessage("A trade post called " + name + " already exists. Choose another name.");
                if (_nameField != null)
                {
                    _nameField.ActivateInputField();
                }
                return;
            }
            _naming = false;
            SetNamingVisible(false);

            if (!save)
            {
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            Container container = CurrentContainer != null && gui != null ? CurrentContainer.GetValue(gui) as Container : null;
            // The row is already closed here, so if the chest has meanwhile gone away nothing is
            // sent.
            if (container == null)
            {
                return;
            }
            ClanClient.Instance.SendTradePostFor(container, (_pendingName ?? "").Trim());
        }

        /// <summary>
        /// Compares trimmed names without regard to case across the clan's own and allied posts.
        /// For example, "Harbor " matches "harbor".
        /// </summary>
        private static bool KnownPostName(string name)
        {
            ClanStateView st = ClanClient.Instance.State;
            foreach (UiTradePost post in st.tradePosts)
            {
                if (string.Equals((post.name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            foreach (UiTradePost post in st.allyPosts)
            {
                if (string.Equals((post.name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // The naming box sits left, Save and Cancel to its right; Take all / Stack all
        // are hidden while it shows.
        private static string _pendingName = "";

        /// <summary>
        /// Receiver for the gamepad dialog. GetText returns empty, so the dialog opens blank.
        /// </summary>
        private sealed class PostName : TextReceiver
        {
            public string GetText() { return ""; }
            public void SetText(string text)
            {
                _askingName = false;
                _pendingName = text ?? "";
                // _naming is set so EndNaming proceeds as it does for the inline row. If EndNaming
                // returns early on a blank or duplicate name, _naming stays true, and the block
                // below clears it and restores the vanilla buttons.
                _naming = true;
                EndNaming(true);
                if (_naming)
                {
                    _naming = false;
                    SetNamingVisible(false);
                }
            }
        }

        /// <summary>
        /// Lays the row out relative to the main button's centre. The field is at -46 and 190 wide
        /// (-141 to 49), Save at 86 and 66 wide (53 to 119), and Cancel at 158 and 74 wide (121 to
        /// 195).
        /// </summary>
        private static bool BuildNamingRow(InventoryGui gui)
        {
            try
            {
                RectTransform left = _button.GetComponent<RectTransform>();
                Transform parent = left.parent;

                _nameField = UiStyle.MakeInput("ClanWars_PostName", parent, 190f, left.rect.height, "name this post");
                CopyPlacement(left, _nameField.GetComponent<RectTransform>(), -46f, 190f);
                _nameField.characterLimit = 24;
                // Each edit is mirrored into _pendingName and refreshes whether Save is enabled.
                _nameField.onValueChanged.AddListener(delegate(string v) { _pendingName = v; UpdateSaveEnabled(); });
                _nameField.onSubmit.AddListener(delegate { EndNaming(true); });

                _confirm = CloneVanillaButton(gui, "ClanWars_PostNameOk", "Save", delegate { EndNaming(true); });
                CopyPlacement(left, _confirm.GetComponent<RectTransform>(), 86f, 66f);

                _cancel = CloneVanillaButton(gui, "ClanWars_PostNameCancel", "Cancel", delegate { EndNaming(false); });
                CopyPlacement(left, _cancel.GetComponent<RectTransform>(), 158f, 74f);

                // Starts hidden; this also restores the vanilla row if it was hidden.
                SetNamingVisible(false);
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not build the trade post naming row: " + e);
                // Partially built pieces are removed so the next BeginNaming attempts a full
                // rebuild.
                DestroyNamingRow();
                return false;
            }
        }

        private static void DestroyNamingRow()
        {
            // Restores Take all and Stack all before the row's objects are destroyed.
            HideVanillaRow(false);
            if (_nameField != null)
            {
                UnityEngine.Object.Destroy(_nameField.gameObject);
            }
            if (_confirm != null)
            {
                UnityEngine.Object.Destroy(_confirm.gameObject);
            }
            if (_cancel != null)
            {
                UnityEngine.Object.Destroy(_cancel.gameObject);
            }
            _nameField = null;
            _confirm = null;
            _cancel = null;
            _naming = false;
            _pendingName = "";
        }

        /// <summary>
        /// Copies anchors and pivot from the anchor, uses the anchor's height with the given width,
        /// and shifts the position horizontally by dx.
        /// </summary>
        private static void CopyPlacement(RectTransform anchor, RectTransform rt, float dx, float width)
        {
            rt.anchorMin = anchor.anchorMin;
            rt.anchorMax = anchor.anchorMax;
            rt.pivot = anchor.pivot;
            rt.sizeDelta = new Vector2(width, anchor.rect.height);
            rt.anchoredPosition = anchor.anchoredPosition + new Vector2(dx, 0f);
        }

        /// <summary>
        /// Clones Take all into the same parent as _button, so _button must already exist. On
        /// failure the partial clone is destroyed and the exception is rethrown to the caller's
        /// handler.
        /// </summary>
        private static Button CloneVanillaButton(InventoryGui gui, string name, string text,
            UnityEngine.Events.UnityAction onClick, string padKey = null)
        {
            GameObject c = null;
            try
            {
                c = UnityEngine.Object.Instantiate(gui.m_takeAllButton.gameObject,
                    _button.GetComponent<RectTransform>().parent);
                c.name = name;
                c.SetActive(true);
                Button b = c.GetComponent<Button>();
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(onClick);
                UiStyle.NormaliseClone(b);
                Component tt = c.GetComponent("UITooltip");
                if (tt != null)
                {
                    UnityEngine.Object.Destroy(tt);
                }
                OwnPad(c, padKey);
                TMP_Text label = c.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                {
                    LocalizationRuntime.RegisterText(label);
                    // The text is assigned after registering with localisation and before the fit
                    // helper is attached.
                    label.text = text;
                    BoundedTextFit.AttachButton(b, null, true);
                }
                return b;
            }
            catch
            {
                if (c != null)
                {
                    UnityEngine.Object.Destroy(c);
                }
                throw;
            }
        }

        private static void UpdateSaveEnabled()
        {
            if (_confirm == null)
            {
                return;
            }
            // Save is disabled, with its label at 40% alpha, whenever the name is blank or
            // whitespace-only.
            bool canSave = !string.IsNullOrWhiteSpace(_pendingName);
            _confirm.interactable = canSave;
            TMP_Text label = _confirm.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.alpha = canSave ? 1f : 0.4f;
            }
        }

        /// <summary>
        /// Hiding records the current active states of Take all and Stack all and the window they
        /// belong to; restoring applies those states only to that same window. For example, a Stack
        /// all that was already hidden stays hidden when restored.
        /// </summary>
        private static void HideVanillaRow(bool hide)
        {
            if (!hide)
            {
                if (_hidVanilla && _hidFor != null)
                {
                    if (_hidFor.m_takeAllButton != null)
                    {
                        _hidFor.m_takeAllButton.gameObject.SetActive(_takeAllWasActive);
                    }
                    if (_hidFor.m_stackAllButton != null)
                    {
                        _hidFor.m_stackAllButton.gameObject.SetActive(_stackAllWasActive);
                    }
                }
                _hidVanilla = false;
                _hidFor = null;
                _takeAllWasActive = false;
                _stackAllWasActive = false;
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            // Calling hide again for the same window does nothing, so the recorded states are not
            // overwritten with hidden ones.
            if (gui == null || (_hidVanilla && ReferenceEquals(gui, _hidFor)))
            {
                return;
            }
            // A different window first gets the previous one's buttons restored.
            HideVanillaRow(false);
            _hidFor = gui;
            _hidVanilla = true;
            _takeAllWasActive = gui.m_takeAllButton != null && gui.m_takeAllButton.gameObject.activeSelf;
            _stackAllWasActive = gui.m_stackAllButton != null && gui.m_stackAllButton.gameObject.activeSelf;
            if (gui.m_takeAllButton != null)
            {
                gui.m_takeAllButton.gameObject.SetActive(false);
            }
            if (gui.m_stackAllButton != null)
            {
                gui.m_stackAllButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the naming controls in place of the main button, or the reverse, and hides or
        /// restores Take all and Stack all to match.
        /// </summary>
        private static void SetNamingVisible(bool visible)
        {
            HideVanillaRow(visible);
            if (_nameField != null)
            {
                _nameField.gameObject.SetActive(visible);
            }
            if (_confirm != null)
            {
                _confirm.gameObject.SetActive(visible);
            }
            if (_cancel != null)
            {
                _cancel.gameObject.SetActive(visible);
            }
            if (_button != null)
            {
                _button.gameObject.SetActive(!visible);
            }
        }

        public static void Destroy()
        {
            // Our handler leaves the window's group array before the frame is destroyed, so the
            // array does not keep a destroyed handler.
            RestoreContainerName();
            LeaveWindows(InventoryGui.instance);
            if (_button != null)
            {
                UnityEngine.Object.Destroy(_button.gameObject);
            }
            DestroyNamingRow();
            if (_tradeButton != null)
            {
                UnityEngine.Object.Destroy(_tradeButton.gameObject);
            }
            if (_frame != null)
            {
                UnityEngine.Object.Destroy(_frame);
            }
            // Clearing these references lets the next Update rebuild the row from scratch.
            // _labelColour and the slot coordinates are set again by Build.
            _button = null;
            _tradeButton = null;
            _frame = null;
            _window = null;
            _askingName = false;
            _label = null;
            _loggedFor = default(ZDOID);
            _padHints.Clear();
            _hintsForPad = false;
            _removeUntil = 0f;
        }
    }
}
