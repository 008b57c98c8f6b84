using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClanWars.Util;
using HarmonyLib;
using ClanWars.I18n;
using ClanWars.Model;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    /// <summary>
    /// A way to the Hall of Champions from the player's inventory window.
    /// The button is copied from a button of the row the PvP switch stands in, takes the switch's place in that row, and wears our own
    /// emblem. It never touches the switch's state.
    ///
    /// Where the row's buttons use `Navigation.Mode.Explicit`, the button is joined into that navigation: it links to both neighbours,
    /// and they - and every link that named the switch - link back to it. Every link changed is remembered and put back before the next join.
    /// </summary>
    public static class HallInventoryButton
    {
        // Our emblem for the button's face.
        private const string EmblemPath = "ui/hall_of_champions.png";

        private static UnityEngine.UI.Button _button;
        private static Image _emblem;

        /// <summary>What the row read when the door was joined, so the work is not done again while nothing has moved.</summary>
        private static string _joined;

        /// <summary>Said once, so the log says how the row is drawn without filling up.</summary>
        private static bool _told;

        /// <summary>The window we last gave up on, so a row that will not take the door is not rebuilt every time.</summary>
        private static InventoryGui _gaveUpOn;

        /// <summary>How often, at most, the row is read again once the door has joined it.</summary>
        private const float TendSeconds = 0.25f;

        private static float _nextTend;

        /// <summary>Adds the button when it is missing, and shows it only when there is a Hall to lead to.</summary>
        public static void Ensure(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null) return;

            // Remembering the window that failed stops the build being retried every frame; a new
            // InventoryGui instance gets one fresh try.
            if (_button == null && gui != _gaveUpOn)
            {
                // Destroy runs first so that links left from an earlier button are put back before
                // the new button is built.
                Destroy();
                Build(gui);
                if (_button == null) _gaveUpOn = gui;
            }
            if (_button == null) return;

            // Needs a clan table to lead to, and shows only with an Honours area or renown: otherwise there is nothing behind it.
            ClanClient c = ClanClient.Instance;
            bool shown = c.HasClanTable && (c.Honours.Enabled || c.Rules.renownEnabled);
            if (_button.gameObject.activeSelf != shown) _button.gameObject.SetActive(shown);
        }

        private static void Build(InventoryGui gui)
        {
            try
            {
                // Found by what the window is: the PvP switch, and the other buttons in its row.
                RectTransform pvp = gui.m_pvp != null ? gui.m_pvp.transform as RectTransform : null;
                RectTransform row = pvp != null ? pvp.parent as RectTransform : null;
                // Our own buttons are left out by their name prefix, so a leftover clone is never
                // taken as the model for a new one or counted among the neighbours.
                List<UnityEngine.UI.Button> neighbours = row != null
                    ? row.GetComponentsInChildren<UnityEngine.UI.Button>(true).Where(b => b != null && !b.name.StartsWith("ClanWars_")).ToList()
                    : new List<UnityEngine.UI.Button>();
                if (row == null || neighbours.Count == 0)
                {
                    Log.Warn("The inventory's PvP switch has no row of buttons beside it; the Hall of Champions button is left out. " +
                             "The Hall still opens from the clan panel's Battles tab.");
                    return;
                }

                // Read the live style before the first clone, so the button carries its panel's size and text treatment.
                UiStyle.Harvest();
                // The first neighbour is the model for the button: its size, pivot and look are
                // copied, while its position is taken from the PvP switch.
                UnityEngine.UI.Button like = neighbours[0];
                RectTransform likeRt = (RectTransform)like.transform;

                _button = UiStyle.MakeButton("ClanWars_HallOfChampions", row, "Hall of Champions", likeRt.sizeDelta.x, likeRt.sizeDelta.y, Open, null, like);

                RectTransform mine = (RectTransform)_button.transform;
                mine.anchorMin = pvp.anchorMin; mine.anchorMax = pvp.anchorMax; mine.pivot = likeRt.pivot;
                mine.anchoredPosition = pvp.anchoredPosition;
                mine.sizeDelta = likeRt.sizeDelta;
                // Taking the switch's sibling index puts the button at the switch's place in the
                // row's order, which is what a layout group lays out by.
                mine.SetSiblingIndex(pvp.GetSiblingIndex());

                Emblem(_button, like, neighbours);
                Tooltip(_button);

                // Still unjoined: the first Tend does the rest, from the row exactly as it then reads.
                _joined = null;
            }
            catch (Exception e)
            {
                Destroy();
                Log.Warn("Could not add the Hall of Champions button to the inventory: " + e.Message);
            }
        }

        /// <summary>
        /// The copied button's own art swapped for our emblem.
        ///
        /// The art swapped is chosen by how many buttons wear it - the image no other button wears - rather than by name;
        /// where every image is shared, a button with a single image gives that one.
        /// </summary>
        private static void Emblem(UnityEngine.UI.Button mine, UnityEngine.UI.Button like, List<UnityEngine.UI.Button> neighbours)
        {
            // Old neighbour images are cleared before the early return below, so a missing emblem
            // leaves Match nothing stale to size against.
            _theirs.Clear();

            Sprite art = ClanArt.LoadSprite(EmblemPath);
            if (art == null) return;

            // How common each sprite is across the other buttons' faces - the one worth swapping is
            // the one NO other button wears.
            Dictionary<Sprite, int> uses = new Dictionary<Sprite, int>();
            // Distinct counts each sprite once per button. A count of 1 therefore means exactly
            // one button wears it, not that it appears once.
            foreach (UnityEngine.UI.Button b in neighbours)
                foreach (Sprite s in b.GetComponentsInChildren<Image>(true).Select(i => i.sprite).Where(s => s != null).Distinct())
                    uses[s] = uses.TryGetValue(s, out int n) ? n + 1 : 1;

            // And each button's own art, which the emblem is later sized to.
            foreach (UnityEngine.UI.Button b in neighbours)
            {
                Image i = PickBase(b, uses);
                if (i != null) _theirs.Add(i);
            }

            Image baseImg = PickBase(like, uses);
            if (baseImg == null) return;     // no art of its own to swap -> stock icon kept

            // Every image on the clone that wears the base sprite is swapped. When several are
            // swapped, _emblem ends up as the last one.
            foreach (Image img in mine.GetComponentsInChildren<Image>(true))
                if (img.sprite == baseImg.sprite) { img.sprite = art; _emblem = img; }
        }

        /// <summary>A button's own image: the one NO other button wears, then - failing that - the only one it carries.</summary>
        private static Image PickBase(UnityEngine.UI.Button b, Dictionary<Sprite, int> uses)
        {
            List<Image> all = b.GetComponentsInChildren<Image>(true).Where(i => i.sprite != null).ToList();
            // Every sprite found here is already a key in uses, because the count was built over
            // the same images. That holds only for buttons that were in neighbours, and both
            // callers pass such buttons.
            Image picked = all.FirstOrDefault(i => uses[i.sprite] == 1);
            if (picked == null)
            {
                if (all.Count != 1) return null;               // nothing of its own
                picked = all[0];
            }
            return picked;
        }


        /// <summary>
        /// The tip a cursor resting on the door gets, through the UITooltip the copied button carries: its topic
        /// where it has one, its text otherwise.
        /// </summary>
        private static void Tooltip(UnityEngine.UI.Button mine)
        {
            UITooltip tip = mine.GetComponent<UITooltip>();
            if (tip == null) return;
            // Whichever field the copy already uses is the one replaced, so a topic-style tip
            // keeps its layout and the other field is left untouched.
            if (!string.IsNullOrEmpty(tip.m_topic)) tip.m_topic = "Hall of Champions";
            else tip.m_text = "Hall of Champions";
        }

        /// <summary>
        /// Seats the door in the row's navigation while the window is shown. The row is read as it now stands, and the join is
        /// done again only when that reading has changed: the old links are put back first, so nothing is done twice over.
        /// </summary>
        internal static void Tend(InventoryGui gui)
        {
            if (_button == null || !_button.gameObject.activeInHierarchy) return;
            // Once joined, the row is read again at most every TendSeconds.
            if (_joined != null && Time.unscaledTime < _nextTend) return;
            // Unscaled time is used so the row is still re-read while the game is paused with the
            // inventory open.
            _nextTend = Time.unscaledTime + TendSeconds;

            RectTransform row = _button.transform.parent as RectTransform;
            if (row == null) return;
            List<Selectable> line = RowOf(row);
            // A row not yet built says nothing worth keeping: the pass is tried again later.
            if (line.Count < 2) return;

            string shape = Shape(row, line);
            // An unchanged shape skips the unwire and rejoin, so links are not rewritten every
            // quarter second.
            if (shape == _joined) return;

            _joined = shape;
            // The old links are put back before the new join, so Rewire records each neighbour's
            // first reading again, not a link that already names the door.
            Unwire();
            Join(gui, line);
            Match();
            Tell(row, line);
        }

        /// <summary>Every active selectable standing on the same line as the door, left to right.</summary>
        private static List<Selectable> RowOf(RectTransform row)
        {
            RectTransform me = (RectTransform)_button.transform;
            float line = Centre(me).y;
            // The band is half the button's world-space height, with a floor of 4 units. For
            // example, a 40-unit-tall button at scale 1 gives a band of 20.
            float band = Mathf.Max(4f, me.rect.height * Mathf.Abs(me.lossyScale.y) * 0.5f);
            return row.GetComponentsInChildren<Selectable>(false)
                .Where(s => s != null && s.isActiveAndEnabled && Mathf.Abs(Centre(s.transform).y - line) <= band)
                .OrderBy(s => Centre(s.transform).x)
                .ToList();
        }

        /// <summary>A UI element's middle, in world space.</summary>
        private static Vector3 Centre(Transform t)
        {
            return t is RectTransform r ? r.TransformPoint(r.rect.center) : t.position;
        }

        /// <summary>The row as it stands - each button's instance id and position: what separates a row that moved from one that did not.</summary>
        private static string Shape(RectTransform row, List<Selectable> line)
        {
            StringBuilder s = new StringBuilder();
            foreach (Selectable b in line)
                s.Append(b.GetInstanceID()).Append('@').Append(Mathf.RoundToInt(row.InverseTransformPoint(Centre(b.transform)).x)).Append(' ');
            return s.ToString();
        }

        /// <summary>
        /// Takes the button into the row's navigation between its neighbours.
        ///
        /// Where the neighbour's navigation is not Explicit, the door takes the same mode and wrap-around and nothing more.
        /// Where it is Explicit, the door links left and right to its neighbours and up and down as its neighbour does; the
        /// neighbours link back to it, and every Explicit link in the window that named the PvP switch names the door instead.
        /// </summary>
        private static void Join(InventoryGui gui, List<Selectable> line)
        {
            int at = line.IndexOf(_button);
            if (at < 0) return;
            Selectable left = at > 0 ? line[at - 1] : null;
            Selectable right = at < line.Count - 1 ? line[at + 1] : null;
            // Tend keeps at least two entries on the line and the door is one of them, so at least
            // one of left and right is not null here.
            Selectable model = left ?? right;

            if (model.navigation.mode != Navigation.Mode.Explicit)
            {
                // A new Navigation also clears any explicit links the cloned button carried over
                // from its model.
                _button.navigation = new Navigation { mode = model.navigation.mode, wrapAround = model.navigation.wrapAround };
                return;
            }

            var nav = _button.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.wrapAround = model.navigation.wrapAround;
            nav.selectOnLeft = left;
            nav.selectOnRight = right;
            nav.selectOnUp = model.navigation.selectOnUp;
            nav.selectOnDown = model.navigation.selectOnDown;
            _button.navigation = nav;

            // Rewire is used rather than a direct write because Navigation is a struct: it has to
            // be read, changed and written back whole.
            if (left != null) Rewire(left, n => { n.selectOnRight = _button; return n; });
            if (right != null) Rewire(right, n => { n.selectOnLeft = _button; return n; });

            Toggle pvp = gui.m_pvp;
            if (pvp == null) return;
            // The search covers the whole window, including inactive objects, so links to the
            // switch from outside the row are also moved to the door.
            foreach (Selectable neighbour in gui.GetComponentsInChildren<Selectable>(true))
            {
                if (neighbour == null || neighbour == _button || neighbour == pvp) continue;
                if (neighbour.navigation.mode != Navigation.Mode.Explicit) continue;

                var n = neighbour.navigation;
                if (n.selectOnLeft != pvp && n.selectOnRight != pvp && n.selectOnUp != pvp && n.selectOnDown != pvp) continue;

                Rewire(neighbour, m =>
                {
                    if (m.selectOnLeft == pvp) m.selectOnLeft = _button;
                    if (m.selectOnRight == pvp) m.selectOnRight = _button;
                    if (m.selectOnUp == pvp) m.selectOnUp = _button;
                    if (m.selectOnDown == pvp) m.selectOnDown = _button;
                    return m;
                });
            }
        }

        /// <summary>Every link change remembered, with the first reading each was found at, so a join can be taken back.</summary>
        private static readonly List<KeyValuePair<Selectable, Navigation>> _rewired = new List<KeyValuePair<Selectable, Navigation>>();

        /// <summary>Reads one link and writes the change back - a struct comes out of the navigation by value, so the remembering, the reading and the writing are one unit.</summary>
        private static void Rewire(Selectable neighbour, Func<Navigation, Navigation> change)
        {
            // Only the first reading per selectable is kept, so after several rewires Unwire still
            // restores the state from before any join.
            if (!_rewired.Any(kv => kv.Key == neighbour)) _rewired.Add(new KeyValuePair<Selectable, Navigation>(neighbour, neighbour.navigation));
            neighbour.navigation = change(neighbour.navigation);
        }

        /// <summary>Puts every joined link back to the reading it was found at.</summary>
        private static void Unwire()
        {
            // A selectable destroyed since its link was changed is skipped, since its navigation
            // cannot be restored.
            foreach (var kv in _rewired) if (kv.Key != null) kv.Key.navigation = kv.Value;
            _rewired.Clear();
        }


        /// <summary>
        /// The emblem sized to the largest side of the art the other buttons wear, keeping its aspect.
        /// Done at every join; an emblem on the button's own object, or stretched by its anchors, is left as it is.
        /// </summary>
        private static void Match()
        {
            // An emblem on the button's own object would be resized along with the whole button,
            // so it is left alone.
            if (_emblem == null || _emblem.gameObject == _button.gameObject) return;
            RectTransform er = _emblem.rectTransform;
            // A stretched emblem is sized by its parent, not by sizeDelta.
            if (er.anchorMin != er.anchorMax) return;

            float ew = 0;
            foreach (Image img in _theirs)
            {
                if (img == null || !img.gameObject.activeInHierarchy) continue;
                RectTransform rt = img.rectTransform;
                ew = Mathf.Max(ew, Mathf.Max(rt.rect.width, rt.rect.height));
            }
            // An ew of 0 means no neighbour art is active and laid out yet; Match runs again at
            // the next join.
            if (ew <= 0) return;
            er.sizeDelta = new Vector2(ew, ew);
            _emblem.preserveAspect = true;
        }

        /// <summary>
        /// What the row came out as, logged once: each button's name, navigation mode and size, whether the row has a layout
        /// group, and the emblem's size.
        /// </summary>
        private static void Tell(RectTransform row, List<Selectable> line)
        {
            if (_told) return;
            _told = true;
            // This is logged only once per session, even across rebuilds, because _told is never
            // reset.
            string cells = string.Join(", ", line.Select(s => s.name + " " + s.navigation.mode.ToString() + " " + Size((RectTransform)s.transform)));
            Log.Debug("Hall of Champions button joined the inventory row " + row.name +
                " (layout group: " + (row.GetComponent<LayoutGroup>() != null) + "): " + cells +
                "; emblem " + (_emblem != null ? Size(_emblem.rectTransform) : LocalizationRuntime.ByKey("diagnostic.object.none")));
        }


        /// <summary>A rectangle's size, "width x height" in whole pixels.</summary>
        internal static string Size(RectTransform r) => Mathf.RoundToInt(r.rect.width) + "x" + Mathf.RoundToInt(r.rect.height);

        /// <summary>
        /// The door onward - the Hall of Champions, unless the clan panel is already showing.
        /// </summary>
        private static void Open()
        {
            // While the clan panel is open the button does nothing, so the Hall is not opened on
            // top of it.
            if (ClanUI.IsVisible) return;
            // Out of the bag first, then the Hall.
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            ClanUI.OpenHall();
        }

        /// <summary>Takes the window's button down and puts the row's links back.</summary>
        public static void Destroy()
        {
            Unwire();
            if (_button != null) UnityEngine.Object.Destroy(_button.gameObject);
            _button = null;
            _emblem = null;
            _theirs.Clear();
            _joined = null;
        }

        // The neighbours' art the emblem is sized to.
        private static readonly List<Image> _theirs = new List<Image>();

    }

    /// <summary>
    /// Tends the inventory button after the window's own Update. A failure is logged once, and the tending stops.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class InventoryGui_Update_HallButton
    {
        private static bool _failed;

        private static void Postfix(InventoryGui __instance)
        {
            if (_failed) return;
            try { HallInventoryButton.Tend(__instance); }
            catch (Exception e)
            {
                _failed = true;
                Log.Warn("The Hall of Champions button could not join its row: " + e.Message);
            }
        }
    }
}
