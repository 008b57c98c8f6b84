/*
 * Builds UI that borrows the game's own look. Harvest copies a body and header font, a panel image
 * and a button from the game's inventory, store and text-viewer windows into static fields. The
 * Make* factories read those fields to create panels, text, buttons, slots, input fields and
 * choice rows, and use plain colours or hand-built parts while a field is still null. Harvest can
 * be called repeatedly and does nothing once IsComplete holds; Shutdown clears the fields so the
 * next Harvest searches again. Stretch and Place set the RectTransform layout, and the nested
 * ChoiceMark shows a marker on slots, inputs and choice rows while they are selected under
 * controller steering.
 */
using System;
using System.Collections.Generic;
using ClanWars.I18n;
using ClanWars.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    public static class UiStyle
    {
        /// <summary>
        /// Shared palette as 0–255 RGBA values. Gold marks selection on slots and choice rows, and
        /// FieldFrame and FieldFill form the sunken two-tone border used by inputs, slots and rows.
        /// </summary>
        public static readonly Color Parchment = new Color32(222, 198, 155, 255);
        public static readonly Color Gold = new Color32(201, 162, 77, 255);
        public static readonly Color Dim = new Color32(154, 140, 116, 255);
        public static readonly Color PanelFallback = new Color32(42, 33, 24, 250);
        public static readonly Color Separator = new Color32(201, 162, 77, 80);
        public static readonly Color FieldFill = new Color32(25, 28, 29, 255);
        public static readonly Color FieldFrame = new Color32(119, 101, 68, 255);
        /// <summary>
        /// Static initialisers run in textual order, so Parchment is already assigned when this
        /// alias is read.
        /// </summary>
        public static readonly Color FieldText = Parchment;
        public static readonly Color FieldHint = new Color32(174, 163, 142, 255);

        public static readonly Color OwnClan = new Color32(124, 252, 0, 255);
        public static readonly Color Allied = new Color32(127, 216, 255, 255);
        public static readonly Color Rival = new Color32(255, 96, 96, 255);
        public static readonly Color Clanless = new Color32(192, 192, 192, 255);
        public static readonly Color Online = new Color32(124, 252, 0, 255);
        public static readonly Color Offline = new Color32(96, 96, 96, 255);

        // Higher-contrast stroke for slot rings: the Valheim parchment highlight
        // is too low on a dark slot to read as "this is the one".
        private static readonly Color SlotMark = new Color32(255, 226, 138, 255);

        /// <summary>
        /// Filled by Harvest and cleared by Shutdown. A null font leaves TMP's own font on new
        /// text, a null PanelSource gives panels the flat PanelFallback colour, and a null
        /// ButtonTemplate makes MakeButton build a plain button.
        /// </summary>
        public static TMP_FontAsset FontBody;
        public static TMP_FontAsset FontHeader;
        public static Image PanelSource;
        public static Button ButtonTemplate;

        /// <summary>
        /// FontHeader is left out of the check because Harvest copies FontBody into it whenever the
        /// header font is missing.
        /// </summary>
        public static bool IsComplete =>
            FontBody != null && PanelSource != null && ButtonTemplate != null;

        /// <summary>
        /// Drops every harvested reference so nothing from an old UI scene is cloned, and so the
        /// next Harvest runs its full search again.
        /// </summary>
        public static void Shutdown()
        {
            FontBody = null;
            FontHeader = null;
            PanelSource = null;
            ButtonTemplate = null;
        }

        public static void Harvest()
        {
            // Once the required pieces are found, later calls cost nothing. Until then, each call
            // repeats the whole search and overwrites what earlier calls found.
            if (IsComplete) return;
            try
            {
                // Body font fallback order: the inventory's recipe description, then its container
                // name, then the store's coin text. The first label that exists wins.
                var inventory = InventoryGui.instance;
                if (inventory != null && inventory.m_recipeDecription != null)
                    FontBody = inventory.m_recipeDecription.font;
                else if (inventory != null && inventory.m_containerName != null)
                    FontBody = inventory.m_containerName.font;
                else if (StoreGui.instance != null && StoreGui.instance.m_coinText != null)
                    FontBody = StoreGui.instance.m_coinText.font;

                if (TextViewer.instance != null && TextViewer.instance.m_topic != null)
                    FontHeader = TextViewer.instance.m_topic.font;
                // Each font fills the other's gap, so both are null only when none of the four
                // source labels exists.
                if (FontHeader == null) FontHeader = FontBody;
                if (FontBody == null) FontBody = FontHeader;

                // Rescanned on every incomplete call, because the panels it searches may only
                // exist after the game opens those windows.
                PanelSource = FindPanelImage();

                if (inventory != null && inventory.m_takeAllButton != null)
                    ButtonTemplate = inventory.m_takeAllButton;
                else if (inventory != null && inventory.m_craftButton != null)
                    ButtonTemplate = inventory.m_craftButton;
                else if (StoreGui.instance != null)
                    ButtonTemplate = StoreGui.instance.m_buyButton;

                // Logs which pieces were found, so a partly harvested style can be spotted; "will
                // retry" refers to the next Harvest call.
                Log.Debug($"UI style: font={FontBody != null} panel={PanelSource != null} " +
                    $"button={ButtonTemplate != null}" + (IsComplete ? " (complete)" : " (incomplete, will retry)"));
            }
            catch (Exception ex)
            {
                // Any failure keeps the fields already set before the throw, and the factories use
                // their fallbacks for the rest.
                Log.Warn("Could not harvest Valheim UI style, falling back to plain: " + ex.Message);
            }
        }

        // Largest sprite-backed Image under the vanilla panels whose sprite is
        // named like wood or a panel.
        private static Image FindPanelImage()
        {
            // Search roots: the inventory's container, player and inventory-root transforms, plus
            // the store's root panel, with each one skipped when missing.
            var roots = new List<Transform>();
            var inventory = InventoryGui.instance;
            if (inventory != null)
            {
                if (inventory.m_container != null) roots.Add(inventory.m_container);
                if (inventory.m_player != null) roots.Add(inventory.m_player);
                if (inventory.m_inventoryRoot != null) roots.Add(inventory.m_inventoryRoot);
            }
            if (StoreGui.instance != null && StoreGui.instance.m_rootPanel != null)
                roots.Add(StoreGui.instance.m_rootPanel.transform);

            // Starting at zero with a "<=" test means zero-area images are never chosen, and on
            // equal areas the first image found is kept.
            Image best = null;
            var bestArea = 0f;
            foreach (var root in roots)
            {
                if (root == null) continue;
                // Passing true includes inactive children, since closed windows still hold their
                // panel art.
                foreach (var image in root.GetComponentsInChildren<Image>(true))
                {
                    if (image == null || image.sprite == null) continue;
                    // Matching is case-insensitive and by substring, so "WoodPanel_bkg" or
                    // "panel_dark" both qualify.
                    var name = image.sprite.name.ToLowerInvariant();
                    var woodish = name.Contains("wood") || name.Contains("panel");
                    if (!woodish) continue;
                    var size = image.rectTransform.rect.size;
                    // Abs keeps a rect with a negative width or height from producing a negative
                    // area.
                    var area = Mathf.Abs(size.x * size.y);
                    if (area <= bestArea) continue;
                    bestArea = area;
                    best = image;
                }
            }
            return best;
        }

        /// <summary>
        /// Creates a bare UI object. SetParent with false keeps the new RectTransform's local
        /// values instead of adjusting them to hold its world position.
        /// </summary>
        public static RectTransform MakeRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Returns the outer panel image, not the reading surface. Children added later draw above
        /// the surface because it is the panel's first child.
        /// </summary>
        public static Image MakePanel(string name, Transform parent)
        {
            var rt = MakeRect(name, parent);
            var image = rt.gameObject.AddComponent<Image>();
            if (PanelSource != null && PanelSource.sprite != null)
            {
                // Copies the harvested panel's sprite, tint, material and slicing so the new panel
                // matches the vanilla window frames.
                image.sprite = PanelSource.sprite;
                image.color = PanelSource.color;
                image.material = PanelSource.material;
                image.type = PanelSource.type;
                // fillCenter is forced on so a sliced sprite's middle is drawn, which the reading
                // surface and text sit on.
                image.fillCenter = true;
                image.pixelsPerUnitMultiplier = PanelSource.pixelsPerUnitMultiplier;
                // Simple or Filled sprites would stretch their borders across the whole panel, so
                // they are switched to Sliced to keep the frame edges at their native size.
                if (image.type != Image.Type.Sliced && image.type != Image.Type.Tiled)
                    image.type = Image.Type.Sliced;
            }
            else
            {
                image.color = PanelFallback;
            }

            // A dim surface behind the reading area so body text has a real
            // contrast floor on busy wood/parchment art. Plain, not interactive.
            var surface = MakeBlock("ReadingSurface", rt,
                new Color32(18, 22, 24, 189));
            // The surface is inset 10 units on every side, so the panel's frame art stays visible
            // around it.
            Stretch(surface.rectTransform, 10f);
            surface.raycastTarget = false;
            return image;
        }

        public static Image MakeBlock(string name, Transform parent, Color colour)
        {
            var rt = MakeRect(name, parent);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = colour;
            return image;
        }

        /// <summary>
        /// Text is made non-raycastable, so it never blocks clicks meant for the button or row
        /// beneath it.
        /// </summary>
        public static TextMeshProUGUI MakeText(string name, Transform parent, string text,
            int size, Color colour, bool heading = false,
            TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            // Built inactive and enabled only once font, text and fit are set.
            var go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            // The label is registered with LocalizationRuntime before its text is set.
            LocalizationRuntime.RegisterText(label);

            // heading picks FontHeader. If the chosen font is null, the assignment is skipped and
            // the label keeps its default font.
            var font = heading ? FontHeader : FontBody;
            if (font != null) label.font = font;

            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = align;
            label.richText = true;
            label.raycastTarget = false;
            // FitBox receives the requested size, so fitting starts from the size the caller asked
            // for.
            BoundedTextFit.FitBox(label, size);
            go.SetActive(true);
            return label;
        }

        // Cloned buttons carry the game's gamepad hint rig: hide each hint and
        // remove its UIGamePad component.
        private static void StripPadHint(GameObject clone)
        {
            try
            {
                // Passing true includes inactive hint objects. Destroy removes the component at
                // the end of the frame, and the hint was hidden first so it does not show before
                // then.
                foreach (var pad in clone.GetComponentsInChildren<UIGamePad>(true))
                {
                    if (pad.m_hint != null) pad.m_hint.SetActive(false);
                    UnityEngine.Object.Destroy(pad);
                }
            }
            catch (Exception ex)
            {
                // A failure here only logs at debug level, and the button stays usable with its
                // badge still attached.
                Log.Debug("A button's gamepad badge would not come off: " + ex.Message);
            }
        }

        /// <summary>
        /// A non-null like clones that button and keeps its colours and label layout. Otherwise
        /// ButtonTemplate is cloned and normalised, and if neither exists or cloning throws, a
        /// plain Image+Button is built. The caller owns the returned object.
        /// </summary>
        public static Button MakeButton(string name, Transform parent, string label,
            float width, float height, Action onClick = null,
            Color? labelColour = null, Button like = null)
        {
            Button button = null;
            GameObject go = null;
            var template = like != null ? like : ButtonTemplate;
            if (template != null)
            {
                try
                {
                    go = UnityEngine.Object.Instantiate(template.gameObject, parent);
                    go.name = name;
                    go.SetActive(true);
                    button = go.GetComponent<Button>();
                    // A fresh event object drops every listener the template carried, so clicking
                    // the clone never triggers the game's own action.
                    button.onClick = new Button.ButtonClickedEvent();
                    if (like == null)
                    {
                        // A default clone gets a plain colour block of its own.
                        NormaliseClone(button);

                        // Stale tooltip text from the template would pop up over these.
                        var tooltip = go.GetComponent("UITooltip");
                        if (tooltip != null) UnityEngine.Object.Destroy(tooltip);
                    }
                    else
                    {
                        // A styled variant keeps its transition colours: the template's
                        // are what make its state changes visible.
                        button.interactable = true;
                    }
                    StripPadHint(go);
                    // A styled variant keeps its label's position and size and only recolours when
                    // a colour is given. A default clone gets its label stretched over the whole
                    // button and centred.
                    var tmp = go.GetComponentInChildren<TMP_Text>(true);
                    if (tmp != null && like != null)
                    {
                        LocalizationRuntime.RegisterText(tmp);
                        tmp.text = label;
                        if (labelColour.HasValue) tmp.color = labelColour.Value;
                    }
                    else if (tmp != null)
                    {
                        LocalizationRuntime.RegisterText(tmp);
                        tmp.text = label;
                        tmp.color = labelColour ?? Parchment;
                        var lrt = tmp.rectTransform;
                        lrt.anchorMin = Vector2.zero;
                        lrt.anchorMax = Vector2.one;
                        lrt.offsetMin = Vector2.zero;
                        lrt.offsetMax = Vector2.zero;
                        tmp.alignment = TextAlignmentOptions.Center;
                        tmp.enableAutoSizing = false;
                        // The label size follows the button height. A height of 36 gives
                        // round(16.2) = 16, while 20 gives 9 and is raised to 12, and 50 gives 22
                        // and is capped at 18.
                        tmp.fontSize = Mathf.Clamp(Mathf.RoundToInt(height * 0.45f), 12, 18);
                    }
                }
                catch (Exception ex)
                {
                    // The half-built clone is removed so the fallback below does not leave a
                    // duplicate object under the parent.
                    if (go != null) UnityEngine.Object.Destroy(go);
                    go = null;
                    Log.Debug("Button clone failed, using fallback: " + ex.Message);
                    button = null;
                }
            }

            // rootGo tracks whichever object was created, clone or fallback, so the catch below
            // can remove it.
            var rootGo = go;
            try
            {
                if (button == null)
                {
                    var rt = MakeRect(name, parent);
                    rootGo = rt.gameObject;
                    var image = rt.gameObject.AddComponent<Image>();
                    button = rt.gameObject.AddComponent<Button>();
                    button.targetGraphic = image;
                    // NormaliseClone forces the target graphic to white, so the fallback's fill
                    // colour has to be set after it.
                    NormaliseClone(button);
                    image.color = new Color32(58, 47, 35, 255);
                    Stretch(MakeText(name + "_label", rt, label, 14, labelColour ?? Parchment,
                        align: TextAlignmentOptions.Center).rectTransform);
                }

                // The size is applied after cloning, because the template's own size comes along
                // with the clone.
                button.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
                // The template label keeps its auto-size settings, so fit it to
                // the new box at its current or maximum size.
                var fit = button.GetComponentInChildren<TMP_Text>(true);
                if (fit != null)
                {
                    // The fit uses fontSizeMax for auto-sized labels, which are usually template
                    // labels, and fontSize for fixed ones, such as the 12–18 size set above.
                    BoundedTextFit.FitBox(fit, fit.enableAutoSizing ? fit.fontSizeMax : fit.fontSize);
                }
                if (onClick != null)
                    button.onClick.AddListener(() => onClick());
                return button;
            }
            catch
            {
                // Any failure after creation destroys the button's object and rethrows, so no
                // half-configured button stays in the hierarchy.
                if (rootGo != null) UnityEngine.Object.Destroy(rootGo);
                throw;
            }
        }

        // Makes a button interactable with a plain colour block of its own and
        // a fully visible CanvasGroup.
        public static void NormaliseClone(Button button)
        {
            if (button == null) return;

            // The state is reset because a template may have been captured while disabled or
            // faded.
            button.interactable = true;

            // Own a plain colour block instead of sharing the template's.
            var colors = button.colors;
            colors.normalColor = Color.white;
            // Tint values above 1 brighten the sprite on hover, and values below 1 darken it when
            // pressed or disabled. The block is assigned back because ColorBlock is a struct
            // copied by value.
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            colors.colorMultiplier = 1f;
            button.colors = colors;
            // Because the graphic is reset to white, callers that want a coloured target graphic
            // must set its colour after this call.
            if (button.targetGraphic != null) button.targetGraphic.color = Color.white;

            // Undo any fade left on the button's CanvasGroup.
            var group = button.GetComponent<CanvasGroup>();
            if (group != null)
            {
                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
        }

        // A square choice slot for the equipment pads: bordered, either empty
        // (plus glyph) or carrying an icon with an optional stack count, with a
        // gold frame while selected and a ring under controller selection.
        public static Button MakeSlot(string name, Transform parent, Sprite icon, int count,
            bool selected, Action onClick = null)
        {
            // The frame shows as a 2-unit border around the fill, gold when selected. No size is
            // set here, so the parent's layout or the caller has to size the slot.
            var frameRt = MakeRect(name, parent);
            var frame = frameRt.gameObject.AddComponent<Image>();
            frame.color = selected ? Gold : FieldFrame;
            frame.raycastTarget = true;

            var fillRt = MakeRect("Fill", frameRt);
            Stretch(fillRt, 2f);
            var fill = fillRt.gameObject.AddComponent<Image>();
            fill.color = new Color(0f, 0f, 0f, 0.45f);
            fill.raycastTarget = true;

            var button = frameRt.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            NormaliseClone(button);
            // This reapplies the translucent black fill, because NormaliseClone just reset the
            // target graphic to white.
            fill.color = new Color(0f, 0f, 0f, 0.45f);
            if (onClick != null)
                button.onClick.AddListener(() => onClick());

            // An icon is inset 4 units inside the fill and keeps its aspect ratio. Without one, a
            // dim "+" marks the slot as empty.
            if (icon != null)
            {
                var iconRt = MakeRect("Icon", fillRt);
                Stretch(iconRt, 4f);
                var image = iconRt.gameObject.AddComponent<Image>();
                image.sprite = icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }
            else
            {
                Stretch(MakeText("Plus", fillRt, "+", 20, Dim, align: TextAlignmentOptions.Center).rectTransform);
            }

            // The count shows only for values above 1 or 0; zero and negative counts show nothing.
            if (count > 0)
            {
                Stretch(MakeText("Count", fillRt, count.ToString(), 13, Parchment,
                        align: TextAlignmentOptions.BottomRight).rectTransform, 3f);
            }

            // A 3-unit highlight ring is built hidden over the whole slot, and ChoiceMark shows it
            // on controller selection.
            var padMark = MakeRect("PadMark", frameRt);
            Stretch(padMark);
            Ring(padMark, SlotMark, 3f);
            padMark.gameObject.SetActive(false);
            frameRt.gameObject.AddComponent<ChoiceMark>().mark = padMark.gameObject;

            return button;
        }

        // Four thin edges drawn just inside the parent as an outline.
        private static void Ring(RectTransform parent, Color colour, float width)
        {
            // Sides 0 and 1 are the top and bottom strips, and sides 2 and 3 are the left and
            // right strips. farEdge marks top and right, which hang inward from the 1-anchor by a
            // negative offset. Horizontal strips span the full width, so corners overlap.
            for (var side = 0; side < 4; side++)
            {
                var edge = MakeBlock("Edge", parent, colour);
                edge.raycastTarget = false;
                var rt = edge.rectTransform;
                var horizontal = side < 2;
                var farEdge = side == 0 || side == 3;
                rt.anchorMin = horizontal ? new Vector2(0f, farEdge ? 1f : 0f) : new Vector2(farEdge ? 1f : 0f, 0f);
                rt.anchorMax = horizontal ? new Vector2(1f, farEdge ? 1f : 0f) : new Vector2(farEdge ? 1f : 0f, 1f);
                rt.offsetMin = horizontal ? new Vector2(0f, farEdge ? -width : 0f) : new Vector2(farEdge ? -width : 0f, 0f);
                rt.offsetMax = horizontal ? new Vector2(0f, farEdge ? 0f : width) : new Vector2(farEdge ? 0f : width, 0f);
            }
        }

        // Shows the selection mark while the selectable is selected under
        // controller steering; mouse hover adds no competing highlight.
        private sealed class ChoiceMark : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler, UnityEngine.EventSystems.IDeselectHandler
        {
            /// <summary>
            /// The object shown on selection. It is assigned right after AddComponent, and while it
            /// is null both handlers do nothing.
            /// </summary>
            public GameObject mark;

            public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
            {
                // The mark appears only while PadNav.Steering is true, so selection made by mouse
                // shows nothing extra.
                if (mark != null && PadNav.Steering) mark.SetActive(true);
            }

            public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
            {
                // Hiding does not check steering, so a mark shown under controller steering is
                // always cleared when selection leaves.
                if (mark != null) mark.SetActive(false);
            }
        }

        // Editable single-line field on a dark sunken frame, built on the game's
        // GuiInputField. Only the look and the keyboard entry point are set here.
        public static TMP_InputField MakeInput(string name, Transform parent, float w, float h, string placeholder)
        {
            // The object stays inactive while it is built so GuiInputField initialises only after
            // its viewport, text and placeholder are wired. Any exception destroys the whole
            // object and rethrows.
            var rt = MakeRect(name, parent);
            rt.sizeDelta = new Vector2(w, h);
            try
            {
                rt.gameObject.SetActive(false);
                var frame = rt.gameObject.AddComponent<Image>();
                frame.color = FieldFrame;
                frame.raycastTarget = true;

                var fillRt = MakeRect("Fill", rt);
                Stretch(fillRt, 2f);
                var fill = fillRt.gameObject.AddComponent<Image>();
                fill.color = FieldFill;
                fill.raycastTarget = true;

                // The 7-unit side insets keep text off the border, and RectMask2D clips text that
                // scrolls past the viewport.
                var textAreaRt = MakeRect("TextArea", fillRt);
                Stretch(textAreaRt);
                textAreaRt.offsetMin = new Vector2(7f, 0f);
                textAreaRt.offsetMax = new Vector2(-7f, 0f);
                textAreaRt.gameObject.AddComponent<RectMask2D>();

                // The font size follows the height: h 24 gives 14, and h 34 gives 24, which is
                // capped at 16.
                var fontSize = Mathf.Clamp(h - 10f, 11f, 16f);
                var text = MakeText("Text", textAreaRt, "", (int)fontSize, FieldText);
                Stretch(text.rectTransform);
                text.enableAutoSizing = false;
                // With no wrapping and Overflow mode, a long entry stays on one line and scrolls
                // sideways inside the mask instead of growing the field.
                text.enableWordWrapping = false;
                text.overflowMode = TextOverflowModes.Overflow;
                LocalizationRuntime.RegisterLiteralText(text);

                var hint = MakeText("Placeholder", textAreaRt, placeholder ?? "", (int)fontSize, FieldHint);
                Stretch(hint.rectTransform);
                hint.fontStyle = FontStyles.Normal;
                hint.overflowMode = TextOverflowModes.Ellipsis;

                var input = rt.gameObject.AddComponent<GUIFramework.GuiInputField>();
                // The caret on gamepad use, the virtual keyboard on activation, and activation on
                // select are all turned off, so moving the selection onto the field does not start
                // editing by itself.
                input.CaretOnGamepadUsage = false;
                input.VirtualKeyboardOnActivate = false;
                input.shouldActivateOnSelect = false;
                input.VirtualKeyboardTitle = placeholder ?? "";

                input.textViewport = textAreaRt;
                input.textComponent = text;
                input.placeholder = hint;
                input.targetGraphic = fill;
                if (FontBody != null) input.fontAsset = FontBody;
                input.pointSize = fontSize;
                input.lineType = TMP_InputField.LineType.SingleLine;
                // richText is off so typed angle brackets appear as literal characters.
                input.richText = false;
                input.customCaretColor = true;
                input.caretColor = FieldText;
                input.caretWidth = 2;
                input.selectionColor = new Color(0.79f, 0.64f, 0.3f, 0.55f);
                // The text is set once the components are wired, so the field starts empty and
                // shows the placeholder.
                input.text = "";

                var padMark = MakeRect("PadMark", rt);
                Stretch(padMark);
                Ring(padMark, SlotMark, 2f);
                padMark.gameObject.SetActive(false);
                rt.gameObject.AddComponent<ChoiceMark>().mark = padMark.gameObject;
                rt.gameObject.SetActive(true);
                return input;
            }
            catch
            {
                if (rt != null) UnityEngine.Object.Destroy(rt.gameObject);
                throw;
            }
        }

        /// <summary>
        /// Builds a 56-unit-high selectable row with a title, a right-aligned status and a details
        /// line. A disabled row is non-interactable and never calls choose.
        /// </summary>
        public static Button MakeChoice(string name, Transform parent, float width,
            string title, bool literalTitle, string details, string status,
            bool selected, bool enabled, Action choose,
            string detailsKey = null,
            IReadOnlyDictionary<string, LocalizedArgument> detailsArguments = null)
        {
            var frame = MakeBlock(name, parent, selected ? Gold : FieldFrame);
            frame.rectTransform.sizeDelta = new Vector2(width, 56f);

            var fill = MakeBlock("Fill", frame.transform, FieldFill);
            // A selected row's fill is inset 2 instead of 1, which doubles the visible gold
            // border.
            Stretch(fill.rectTransform, selected ? 2f : 1f);
            var button = frame.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            button.interactable = enabled;
            if (enabled)
                button.onClick.AddListener(() => choose());

            var colors = button.colors;
            // A near-white disabled tint keeps unavailable rows readable instead of greying them
            // out.
            colors.disabledColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            button.colors = colors;

            // Marker bar that appears only while the row has controller
            // selection, so movement feedback is visible at a glance.
            var mark = MakeBlock("Mark", frame.transform, Gold);
            var markRt = mark.rectTransform;
            markRt.anchorMin = new Vector2(0f, 0f);
            markRt.anchorMax = new Vector2(0f, 1f);
            markRt.pivot = new Vector2(0f, 0.5f);
            markRt.anchoredPosition = new Vector2(1f, 0f);
            // The bar is 6 wide, anchored to the left edge 1 unit in, and 2 units shorter than the
            // row, leaving 1 unit at the top and bottom.
            markRt.sizeDelta = new Vector2(6f, -2f);
            mark.raycastTarget = false;
            mark.gameObject.SetActive(false);
            frame.gameObject.AddComponent<ChoiceMark>().mark = mark.gameObject;

            var titleText = MakeText("Title", fill.transform, "", 16,
                selected ? Gold : Parchment);
            // literalTitle chooses between showing the title as given and treating it as a
            // localization key.
            if (literalTitle) LocalizationRuntime.SetLiteralText(titleText, title);
            else LocalizationRuntime.SetLocalizedText(titleText, title);
            // For width 400, the title covers x 10–260 and the status covers x 262–384, so the two
            // never overlap. The details span x 10–386.
            Place(titleText.rectTransform, 10f, 5f, width - 150f, 23f);

            Place(MakeText("L", fill.transform, status, 13, enabled ? Allied : Dim,
                align: TextAlignmentOptions.Right).rectTransform, width - 138f, 5f, 122f, 23f);

            var detailsText = MakeText("Details", fill.transform, "", 13, Dim);
            // A detailsKey takes precedence and is localized with detailsArguments. The plain
            // details string is used only when the key is null.
            if (detailsKey != null)
                LocalizationRuntime.SetTypedText(detailsText, detailsKey, null, detailsArguments);
            else
                LocalizationRuntime.SetLiteralText(detailsText, details);
            Place(detailsText.rectTransform, 10f, 30f, width - 24f, 20f);

            return button;
        }

        /// <summary>
        /// With a pad, the child is inset that many units on all four sides. With 0, it fills the
        /// parent exactly.
        /// </summary>
        public static void Stretch(RectTransform rt, float pad = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(pad, pad);
            rt.offsetMax = new Vector2(-pad, -pad);
        }

        /// <summary>
        /// Positions from the parent's top-left corner, with y counted downward. That is why the
        /// anchored y is negated: Place(rt, 10, 30, …) puts the top edge 30 units below the
        /// parent's top.
        /// </summary>
        public static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }
    }
}
