using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace ClanWars.Client
{
    /// <summary>
    /// Gives the ward's name, buttons and item grid room apiece. Valheim
    /// lays these out for ordinary chests, with the name sized for a single
    /// line. For a ward the panel is made taller, the name and buttons are
    /// laid out with room for every line they have, and the grid is moved
    /// down clear of them.
    /// </summary>
    public static class WardChestLayout
    {
        /// <summary>What a rect pins down, and where it pivots.</summary>
        private struct RectState
        {
            public Vector2 Min, Max, Pivot, Position, Size;

            public static RectState Read(RectTransform rect)
            {
                return new RectState {
                    Min     = rect.anchorMin,
                    Max     = rect.anchorMax,
                    Pivot   = rect.pivot,
                    Position = rect.anchoredPosition,
                    Size    = rect.sizeDelta
                };
            }
        }

        /// <summary>One rect we have pushed around, and the state we left it in.</summary>
        private struct BorrowedRect
        {
            public RectTransform Target;
            public RectState     Before;
            public RectState     Applied;
            public bool          Vertical;
        }

        /// <summary>
        /// The properties we borrowed from a text object, and the
        /// string it was left carrying, which is how we know Valheim
        /// has put something of its own there instead.
        /// </summary>
        private struct TextState
        {
            public TMP_Text        Target;
            public bool            Wrap;
            public bool            Auto;
            public TextOverflowModes Overflow;
            public TextAlignmentOptions Alignment;
            public string          Laid;
        }

        /// <summary>
        /// What a piece of text came to when measured, and the inputs it
        /// was measured from, so unchanged text is not measured again on
        /// every refresh.
        /// </summary>
        private struct Measurement
        {
            public string    Text;
            public TMP_FontAsset Font;
            public Material  Material;
            public Vector4   Margin;
            public float     Width;
            public float     Size, Scale;
            public float     Height;
        }

        /// <summary>Everything laid out, for as long as the panel is open.</summary>
        private static readonly List<BorrowedRect> Rects = new List<BorrowedRect>();
        private static readonly List<TextState>    Texts = new List<TextState>();
        private static readonly Dictionary<TMP_Text, Measurement> Measurements =
            new Dictionary<TMP_Text, Measurement>();
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// How each rect was first seen, so a rect that comes back
        /// (a second ward opened, or the panel reopened) starts from
        /// Valheim's numbers rather than from a layout already widened
        /// for the last ward.
        /// </summary>
        private static readonly Dictionary<RectTransform, RectState> RectBaseline =
            new Dictionary<RectTransform, RectState>();
        private static readonly Dictionary<TMP_Text, TextState> TextBaseline =
            new Dictionary<TMP_Text, TextState>();

        /// <summary>The inventory window the baselines were taken from.</summary>
        private static InventoryGui _baselineFor;

        private static Container _laidFor;
        private static Container _openedFor;
        private static int       _openedFrame;
        private static float     _laidWidth;
        private static float     _laidScale;

        /// <summary>Frames after a ward opens during which it is always laid out again (see Holds).</summary>
        private const int SettleFrames = 3;

        /// <summary>
        /// Whether the panel is exactly as we left it, so a refresh that
        /// changed nothing we laid out does not lay it out again.
        /// </summary>
        internal static bool Holds(InventoryGui gui, Container container)
        {
            // Nothing has been laid out yet, or it was laid out for another ward, so the layout
            // cannot be standing.
            if (_laidFor == null || _laidFor != container || Rects.Count == 0) return false;
            // A ward just opened is laid out again for its first few frames.
            if (Time.frameCount - _openedFrame < SettleFrames) return false;
            if (gui == null || !gui.IsContainerOpen() || gui.m_container == null
                || !gui.m_container.gameObject.activeInHierarchy) return false;

            foreach (var borrowed in Rects)
            {
                // Only the vertical layout is compared.
                var rect = borrowed.Target;
                if (rect == null) return false;
                var before = borrowed.Applied;
                var now    = RectState.Read(rect);
                // Only the y axis is compared, because Restore leaves x alone on the vertical
                // rects and x changes alone do not move anything this layout sets.
                if (!Mathf.Approximately(now.Min.y, before.Min.y)
                    || !Mathf.Approximately(now.Max.y, before.Max.y)
                    || !Mathf.Approximately(now.Pivot.y, before.Pivot.y)
                    || !Mathf.Approximately(now.Position.y, before.Position.y)
                    || !Mathf.Approximately(now.Size.y, before.Size.y))
                    return false;
            }
            foreach (var texted in Texts)
            {
                // The name or a button label changing means it must be measured again, since its
                // height may differ.
                if (texted.Target == null || texted.Target.text != texted.Laid) return false;
            }

            // A changed panel width or canvas scale changes how text wraps, so the stored heights
            // no longer hold.
            return Mathf.Approximately(Rects[0].Target.rect.width, _laidWidth)
                   && Mathf.Approximately(
                        Texts.Count > 0 && Texts[0].Target.canvas != null
                            ? Texts[0].Target.canvas.scaleFactor : 1f,
                       _laidScale);
        }

        /// <summary>Records a rect, and what it was before we touched it.</summary>
        private static void Borrow(RectTransform rect, bool vertical = false)
        {
            // A rect already recorded keeps its first Before, so Restore returns it to its state
            // before any of this session's changes.
            foreach (var borrowed in Rects)
                if (borrowed.Target == rect) return;

            // The baseline is taken only the first time a rect is seen in this window, so
            // reopening the panel never records a state that was widened for an earlier ward.
            if (!RectBaseline.TryGetValue(rect, out var before))
                RectBaseline[rect] = before = RectState.Read(rect);
            Rects.Add(new BorrowedRect { Target = rect, Before = before, Vertical = vertical });
        }

        /// <summary>Lets a text object show every line it has instead of truncating.</summary>
        private static void Wrap(TMP_Text text)
        {
            // As with rects, the text's first-seen settings are kept, so a wrapped label is never
            // recorded as its own baseline.
            if (!TextBaseline.TryGetValue(text, out var before))
                TextBaseline[text] = before = new TextState {
                    Target   = text,
                    Wrap     = text.enableWordWrapping,
                    Auto     = text.enableAutoSizing,
                    Overflow = text.overflowMode,
                    Alignment = text.alignment
                };
            // Texts is filled on every Apply, so it stays correct only because Restore clears it
            // before each call.
            Texts.Add(before);

            // Word wrapping with auto sizing off gives a stable height to measure at a fixed font
            // size; overflow keeps every line visible.
            text.enableWordWrapping = true;
            text.enableAutoSizing   = false;
            text.overflowMode       = TextOverflowModes.Overflow;
            text.alignment          = TextAlignmentOptions.Center;
        }

        /// <summary>
        /// What a piece of text comes to at <paramref name="width"/>.
        /// Taken from the last measurement wherever nothing it depends on
        /// has changed, because measuring with TextMesh Pro is slow.
        /// </summary>
        private static float Height(TMP_Text text, float width)
        {
            float scale = text.canvas != null ? text.canvas.scaleFactor : 1f;
            // A cached height is reused only when text, font, material, margin, width, font size
            // and canvas scale all match.
            if (Measurements.TryGetValue(text, out var known)
                && known.Text     == text.text
                && known.Font     == text.font
                && known.Material == text.fontSharedMaterial
                && known.Margin   == text.margin
                && Mathf.Approximately(known.Width, width)
                && Mathf.Approximately(known.Size,  text.fontSize)
                && Mathf.Approximately(known.Scale, scale))
                return known.Height;

            // The width is kept at 1 or more so an empty or collapsed panel cannot measure at zero
            // width. The extra 4 units allow for descenders. With no font, the current rect height
            // is used.
            float height = text.font != null
                ? text.GetPreferredValues(text.text ?? "", Mathf.Max(1f, width), Mathf.Infinity).y + 4f
                : text.rectTransform.rect.height;

            Measurements[text] = new Measurement {
                Text     = text.text,
                Font     = text.font,
                Material = text.fontSharedMaterial,
                Margin   = text.margin,
                Width    = width,
                Size     = text.fontSize,
                Scale    = scale,
                Height   = height
            };
            return height;
        }

        /// <summary>Where a rect lies, in the panel's own box.</summary>
        private static Rect Bounds(RectTransform rect, RectTransform root)
        {
            rect.GetWorldCorners(Corners);
            var a = root.InverseTransformPoint(Corners[0]);
            var b = root.InverseTransformPoint(Corners[2]);
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        /// <summary>
        /// Pins a rect by its top-left corner, in the panel's own box's
        /// terms (x right from the left edge, y down from the top). The
        /// result is converted into the rect's own parent, since that is
        /// the box the rect is positioned in.
        /// </summary>
        private static void Place(RectTransform rect, RectTransform root,
                                  float x, float y, float width, float height)
        {
            var parent = rect.parent as RectTransform;
            if (parent == null) return;

            // Both corners are converted through world space, so this works even when the parent
            // has its own offset or scale inside the panel.
            var topLeft     = parent.InverseTransformPoint(
                root.TransformPoint(new Vector3(root.rect.xMin + x,
                                                root.rect.yMax - y, 0f)));
            var bottomRight = parent.InverseTransformPoint(
                root.TransformPoint(new Vector3(root.rect.xMin + x + width,
                                                root.rect.yMax - y - height, 0f)));

            UiStyle.Place(rect,
                          topLeft.x - parent.rect.xMin,
                          parent.rect.yMax - topLeft.y,
                          bottomRight.x - topLeft.x,
                          topLeft.y - bottomRight.y);
        }

        /// <summary>
        /// Puts a rect's top and height in the panel's own box, keeping
        /// its left, right and width exactly as Valheim wrote them.
        /// </summary>
        private static void PlaceVertically(RectTransform rect, RectTransform root,
                                            float y, float height)
        {
            var parent = rect.parent as RectTransform;
            if (parent == null) return;

            var topLeft     = parent.InverseTransformPoint(
                root.TransformPoint(new Vector3(root.rect.xMin, root.rect.yMax - y, 0f)));
            var bottomRight = parent.InverseTransformPoint(
                root.TransformPoint(new Vector3(root.rect.xMin, root.rect.yMax - y - height, 0f)));

            float top    = topLeft.y;
            float bottom = bottomRight.y;
            var baseline = parent.rect;
            // Size and position are worked out from the anchors: sizeDelta.y is the height beyond
            // the anchor span, and anchoredPosition.y is measured from the bottom anchor to the
            // pivot.
            float baseBottom = baseline.yMin + rect.anchorMin.y * baseline.height;
            float localBottom = bottom - baseBottom;
            float localTop    = top - (baseline.yMin + rect.anchorMax.y * baseline.height) - localBottom;
            rect.sizeDelta       = new Vector2(rect.sizeDelta.x, localTop);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x,
                                                localBottom + localTop * rect.pivot.y);
        }

        /// <summary>
        /// Gives the open ward panel its room. A no-op for anything that
        /// is not a ward, and safe to call repeatedly (UpdateContainer
        /// fires on every drag, stack and take).
        /// </summary>
        internal static void Apply(InventoryGui gui, Container container)
        {
            if (container == null || !ClanWard.Is(container.gameObject)) return;
            // A closed or hidden panel has no rect sizes worth measuring.
            if (!gui.IsContainerOpen() || gui.m_container == null
                || !gui.m_container.gameObject.activeInHierarchy) return;

            var panel = gui.m_container;
            var name  = gui.m_containerName;
            var take  = gui.m_takeAllButton;
            var stack = gui.m_stackAllButton;
            var grid  = gui.ContainerGrid;
            if (name == null || take == null || stack == null || grid == null) return;

            var takeRect  = take.GetComponent<RectTransform>();
            var stackRect = stack.GetComponent<RectTransform>();
            var takeText  = take.GetComponentInChildren<TMP_Text>(true);
            var stackText = stack.GetComponentInChildren<TMP_Text>(true);
            var gridRect  = grid.transform as RectTransform;
            if (takeText == null || stackText == null || gridRect == null) return;

            // Only what lies inside the panel is laid out.
            if (!name.transform.IsChildOf(panel)
                || !takeRect.IsChildOf(panel) || !stackRect.IsChildOf(panel)
                || !gridRect.IsChildOf(panel)) return;

            // A different window's panel: the baselines of the last one
            // no longer apply.
            if (_baselineFor != gui)
            {
                // The baselines hold rects belonging to the old window, and its numbers would be
                // wrong for the new one.
                RectBaseline.Clear();
                TextBaseline.Clear();
                _baselineFor = gui;
            }

            // Only the panel and the grid are marked vertical: their x is left as Valheim has it,
            // and Restore puts back only their y.
            Borrow(panel, vertical: true);
            Borrow(name.rectTransform);
            Borrow(takeRect);
            Borrow(stackRect);
            Borrow(takeText.rectTransform);
            Borrow(stackText.rectTransform);
            Borrow(gridRect, vertical: true);

            Wrap(name);
            Wrap(takeText);
            Wrap(stackText);

            try
            {
                // There is a 16-unit margin on each side and a 12-unit gap between the buttons.
                // For a 400-wide panel that gives fullWidth 368 and halfWidth 178.
                float fullWidth = Mathf.Max(1f, panel.rect.width - 32f);
                float halfWidth = Mathf.Max(1f, (fullWidth - 12f) * 0.5f);
                float nameHeight = Height(name, fullWidth);
                // A button never shrinks below its own height. Its label gets 6 units of padding
                // on each side, matching the Stretch insets below.
                float buttonHeight = Mathf.Max(Mathf.Max(takeRect.rect.height, stackRect.rect.height),
                    Mathf.Max(Height(takeText, halfWidth - 12f),
                        Height(stackText, halfWidth - 12f)) + 12f);
                // Top margin of 16, then the name, then a 12-unit gap; for a 30-unit name the
                // buttons start at y 58.
                float buttonY = 16f + nameHeight + 12f;
                float contentTop = buttonY + buttonHeight + 12f;

                var contents = Bounds(gridRect, panel);
                float topSpace = panel.rect.yMax - contents.yMax;
                // The panel grows only by what the header needs beyond the space already above the
                // grid, and never shrinks. If contentTop is 110 and there are 80 units of space,
                // it grows by 30.
                float growth = Mathf.Max(0f, contentTop - topSpace);
                float height = panel.rect.height;

                // The panel grows by whatever the header needs above the grid.
                panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height + growth);
                // Moving by growth times (1 - pivot.y) keeps the panel's top edge where it was, so
                // all the extra height opens downward.
                panel.anchoredPosition -= new Vector2(0f, growth * (1f - panel.pivot.y));

                // Every rect here is positioned inside the panel's own box.
                Place(name.rectTransform, panel, 16f, 16f,
                    fullWidth, nameHeight);
                Place(takeRect, panel, 16f, buttonY, halfWidth, buttonHeight);
                Place(stackRect, panel, 16f + halfWidth + 12f, buttonY,
                    halfWidth, buttonHeight);
                UiStyle.Stretch(takeText.rectTransform, 6f);
                UiStyle.Stretch(stackText.rectTransform, 6f);
                // The grid keeps its height and moves down by exactly the growth.
                PlaceVertically(gridRect, panel, topSpace + growth, contents.height);
            }
            finally
            {
                // What the panel is as left, for Holds to compare against.
                for (int i = 0; i < Rects.Count; i++)
                {
                    var borrowed = Rects[i];
                    if (borrowed.Target != null) borrowed.Applied = RectState.Read(borrowed.Target);
                    Rects[i] = borrowed;
                }
                for (int i = 0; i < Texts.Count; i++)
                {
                    var texted = Texts[i];
                    texted.Laid = texted.Target != null ? texted.Target.text : null;
                    Texts[i] = texted;
                }
                // The settle window starts only when a different ward opens, not on each refresh.
                if (_openedFor != container)
                {
                    _openedFor = container;
                    _openedFrame = Time.frameCount;
                }
                _laidFor   = container;
                _laidWidth = panel.rect.width;
                _laidScale = name.canvas != null ? name.canvas.scaleFactor : 1f;
            }
        }

        /// <summary>Hands every rect and text object we borrowed back, exactly as found.</summary>
        internal static void Restore()
        {
            foreach (var borrowed in Rects)
            {
                var rect = borrowed.Target;
                if (rect == null) continue;
                var before = borrowed.Before;
                // Vertical rects had only their y changed, so writing back their old x would undo
                // whatever Valheim did horizontally in the meantime.
                if (borrowed.Vertical)
                {
                    // Only the vertical is put back; horizontally the rect
                    // stays as Valheim has it.
                    rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, before.Position.y);
                    rect.sizeDelta        = new Vector2(rect.sizeDelta.x, before.Size.y);
                }
                else
                {
                    rect.anchorMin        = before.Min;
                    rect.anchorMax        = before.Max;
                    rect.pivot            = before.Pivot;
                    rect.anchoredPosition = before.Position;
                    rect.sizeDelta        = before.Size;
                }
            }
            foreach (var texted in Texts)
            {
                if (texted.Target == null) continue;
                texted.Target.enableWordWrapping = texted.Wrap;
                texted.Target.enableAutoSizing   = texted.Auto;
                texted.Target.overflowMode       = texted.Overflow;
                texted.Target.alignment          = texted.Alignment;
            }
            Rects.Clear();
            Texts.Clear();
            _laidFor = null;
        }

        public static void Shutdown()
        {
            Restore();
            Measurements.Clear();
            _openedFor = null;
        }

        /// <summary>
        /// For when the panel's own tree is gone too (OnDestroy): the
        /// baselines are dropped so they do not keep the rects alive.
        /// </summary>
        internal static void Forget()
        {
            // Restore runs first, then the baselines are dropped, so nothing is left pointing into
            // the destroyed tree.
            Shutdown();
            RectBaseline.Clear();
            TextBaseline.Clear();
            _baselineFor = null;
        }
    }

    // UpdateContainer rebuilds the grid and updates the label on every
    // drag, stack, take and inventory change, so laying out here keeps
    // the panel laid out across them.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class WardChestLayout_Update
    {
        /// <summary>
        /// ___m_currentContainer is Harmony's injection of InventoryGui's private field of that
        /// name.
        /// </summary>
        static void Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            try
            {
                // A refresh that leaves the layout standing is left alone.
                if (WardChestLayout.Holds(__instance, ___m_currentContainer)) return;

                // The text has to be where Valheim put it before we can
                // measure what it needs.
                WardChestLayout.Restore();
                // Apply can return early for a non-ward, leaving the restored Valheim layout in
                // place.
                WardChestLayout.Apply(__instance, ___m_currentContainer);
            }
            catch
            {
                // Never leave the panel half laid out.
                WardChestLayout.Restore();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class WardChestLayout_Show
    {
        /// <summary>
        /// Every open, hide, close or disable hands everything back, so no other container inherits
        /// the ward layout.
        /// </summary>
        static void Prefix() => WardChestLayout.Shutdown();
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class WardChestLayout_Hide
    {
        static void Prefix() => WardChestLayout.Shutdown();
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    internal static class WardChestLayout_Close
    {
        static void Prefix() => WardChestLayout.Shutdown();
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDisable")]
    internal static class WardChestLayout_Disable
    {
        static void Prefix() => WardChestLayout.Shutdown();
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    internal static class WardChestLayout_Destroy
    {
        static void Prefix() => WardChestLayout.Forget();
    }
}
