using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ClanWars.Model;
using ClanWars.Relics;
using ClanWars.Server;
using ClanWars.Util;

namespace ClanWars.Client
{
    /// <summary>
    /// The War Map, laid over Valheim's large map.
    ///
    /// Valheim's picture, fog and own pins stay as they are; this class adds a mode bar
    /// (Normal Map / War Map), a marker layer parented to the map picture, so markers
    /// follow the map when it is panned or zoomed, a clan panel on the left, a panel of
    /// active raids on the right and a foldable legend. Vanilla pins other than players
    /// and pings are hidden while the War Map is up.
    /// </summary>
    public static class WarMap
    {
        /// <summary>The map is in War Map mode.</summary>
        public static bool WarMode;

        /// <summary>The mode bar at the top of the map, with Normal Map and War Map.</summary>
        private static GameObject _modes;

        /// <summary>Normal Map.</summary>
        private static Button _normalButton;

        /// <summary>War Map.</summary>
        private static Button _warButton;

        /// <summary>Where this map's own markers are drawn: stretched over the map picture,
        /// in its own frame.</summary>
        private static RectTransform _overlay;

        /// <summary>The clan's panel, pinned to the left of the map and scrolling on its own.</summary>
        private static Image _panel;

        /// <summary>What the panel being built is laid out in.</summary>
        private static RectTransform _panelBody;

        /// <summary>A second panel, pinned to the map's top-right with its own scroller,
        /// listing the raids under way.</summary>
        private static Image _raidPanel;

        /// <summary>The scroller round the clan's panel.</summary>
        private static ScrollRect _panelScroll;

        /// <summary>The same, for the right-hand panel of active raids.</summary>
        private static ScrollRect _raidScroll;

        /// <summary>The legend's list of markers and what each colour means.</summary>
        private static ScrollRect _legendScroll;

        /// <summary>Opens and closes the legend.</summary>
        private static Button _legendToggle;

        /// <summary>Everything else on the map the gamepad can move to besides the clan's
        /// panel (PadNav.Page.extras; null until the map has been built once).</summary>
        private static Selectable[] _mapExtras;

        private static bool _legendExpanded;

        /// <summary>The public-position switch as it was when it was locked, so it can be
        /// put back exactly.</summary>
        private static Toggle _lockedToggle;
        private static Minimap _lockedMap;
        private static TMP_Text _lockedLabel;
        private static bool _sharingCaptured;
        private static bool _sharingWasActive;
        private static bool _sharingWasInteractable;
        private static bool _sharingWasOn;
        private static string _sharingLabelText;

        /// <summary>The War Map's own hint pill along the bottom, and the vanilla hint bar it
        /// stands in for while the War Map is up.</summary>
        private static GameObject _hintPill;
        private static Transform _hintBar;

        /// <summary>The next time the markers and panels are rebuilt; once a second, or at
        /// once when set to zero.</summary>
        private static float _nextRefresh;

        /// <summary>When the last clan state arrived.</summary>
        private static float _stateTime;

        /// <summary>The earliest time the next failure is logged.</summary>
        private static float _nextWarning;

        /// <summary>A scout destination has been placed.</summary>
        private static bool _hasPoint;

        /// <summary>The point a Raven would fly to.</summary>
        private static Vector3 _point;

        /// <summary>An enemy or allied Ward or camp marker has been clicked open.</summary>
        private static bool _hasWard;

        /// <summary>Which marker was clicked, and whether it was an allied or an enemy one.</summary>
        private static long _wardUser;
        private static uint _wardId;
        private static bool _wardAllied;

        /// <summary>One of the clan's own Wards or outposts has been clicked open.</summary>
        private static bool _hasOwn;
        private static bool _ownCamp;

        /// <summary>A relic's marker clicked open.</summary>
        private static string _focusRelic;

        /// <summary>The ground known to be free for a new Ward, when the player asked about
        /// it, shown until this many seconds on.</summary>
        private const float OpenLandShownSeconds = 600f;
        private static float _openLandUntil;
        private static float _openLandReady;
        private static float _openLandAskedUntil;

        /// <summary>Generated circle sprites: a thin ring for radii without their own art,
        /// and a filled dot.</summary>
        private static Sprite _ring;
        private static Sprite _dot;

        /// <summary>The page's gamepad view, kept from one frame to the next; rebuilt when
        /// the panel it names is gone.</summary>
        private static PadNav.Page _padPage;

        /// <summary>The gamepad's map switch hint under the mode bar.</summary>
        private static TMP_Text _padSwitch;

        /// <summary>The actions hint, and what it is showing, so it is only re-laid when it
        /// changes.</summary>
        private static TMP_Text _hintText;
        private static string _hintShown;
        private static string _switchShown;

        private static GameObject _legend;

        /// <summary>The containers of Valheim's pin-type selector icons on the large map,
        /// hidden while the War Map is up. Found once per map.</summary>
        private static List<Transform> _iconPanels;

        /// <summary>The container holding Valheim's public-position toggle.</summary>
        private static Transform _sharingPanel;

        /// <summary>Which map the containers above were looked up for, so they are searched
        /// for again if Valheim built its map afresh.</summary>
        private static Minimap _panelsFor;

        private static Transform[] _iconSources;
        private static bool _sharingLooked;

        /// <summary>The base size of a marker pin, in pixels on the large map.</summary>
        private const float PinPx = 26f;

        /// <summary>How many of the pooled marker images the current rebuild is using.</summary>
        private static int _markPoolUsed;

        /// <summary>Where the next row of the panel being built goes.</summary>
        private static float _y;

        /// <summary>What the panel was built from, so it is only rebuilt when something it
        /// shows has changed.</summary>
        private static ClanStateView _panelState;
        private static object _panelRules;
        private static bool _panelTicks;

        /// <summary>Which scout range is selected, as an index into the clan's list of ranges.</summary>
        private static int _radiusIndex;

        /// <summary>Which of the clan's Wards a launch flies from, by its uid, or 0 for the
        /// one nearest the destination.</summary>
        private static long _launchUid;

        private static readonly MethodInfo WorldToMapPointM =
            AccessTools.Method(typeof(Minimap), "WorldToMapPoint");
        private static readonly MethodInfo MapPointToGuiM =
            AccessTools.Method(typeof(Minimap), "MapPointToLocalGuiPos",
                new[] { typeof(float), typeof(float), typeof(RawImage) });
        private static readonly WorldToMapPointCall ToMapPoint =
            Bind<WorldToMapPointCall>(WorldToMapPointM, "WorldToMapPoint");
        private static readonly MapPointToGuiCall ToGuiPos =
            Bind<MapPointToGuiCall>(MapPointToGuiM, "MapPointToLocalGuiPos");
        private static readonly MethodInfo ScreenToWorldM =
            AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
        private static readonly FieldInfo PinsF = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly FieldInfo PinUpdateF = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
        private static readonly FieldInfo NameInputF = AccessTools.Field(typeof(Minimap), "m_nameInput");

        private static readonly List<RectTransform> _legendRows = new List<RectTransform>();
        private static readonly List<Vector3> _openLand = new List<Vector3>();
        private static readonly Dictionary<string, Vector2> _relicPins = new Dictionary<string, Vector2>();
        private static readonly Dictionary<string, Mark> _holdingPins = new Dictionary<string, Mark>();
        private static readonly Dictionary<long, Mark> _raidPins = new Dictionary<long, Mark>();
        private static readonly List<Mark> _marks = new List<Mark>();
        private static readonly HashSet<GameObject> _hiddenBorrowed = new HashSet<GameObject>();
        private static readonly List<KeptMark> _markPool = new List<KeptMark>();

        private static readonly UnityEngine.Color Painted = new UnityEngine.Color(1f, 1f, 1f, 0.95f);
        private static readonly UnityEngine.Color Faded = new UnityEngine.Color(1f, 1f, 1f, 0.6f);

        /// <summary>One marker on the overlay: a pin or circle at a world point, or a line
        /// between two.</summary>
        private class Mark
        {
            public RectTransform rt;
            public Func<Vector3> at;
            public Func<Vector3> to;
            public float worldRadius;
            public Vector2 offset;
        }

        /// <summary>A pooled marker image.</summary>
        private sealed class KeptMark
        {
            public RectTransform rt;
            public Image image;
        }

        private delegate Vector2 MapPointToGuiCall(Minimap self, float mx, float my, RawImage img);
        private delegate void WorldToMapPointCall(Minimap self, Vector3 p, out float mx, out float my);

        /// <summary>Binds one of Minimap's private coordinate conversions as a delegate, or
        /// returns null, in which case the conversion goes through reflection.</summary>
        private static T Bind<T>(MethodInfo m, string what) where T : class
        {
            if (m == null)
            {
                Log.Warn("Minimap." + what
                         + " was not found; the War Map cannot place its marks.");
                return null;
            }
            try
            {
                // CreateDelegate throws when the signature differs from the delegate's, for
                // example if Minimap's method changes shape. That case falls back to reflection
                // rather than failing the class load.
                return Delegate.CreateDelegate(typeof(T), m) as T;
            }
            catch (Exception e)
            {
                Log.Warn("Minimap." + what + " could not be bound (" + e.Message
                         + "); falling back to reflection.");
                return null;
            }
        }

        /// <summary>The server's answer to a request for open land: a wait time, a "keep"
        /// marker, or one "x;z" line per free spot.</summary>
        public static void OnOpenLand(List<string> lines)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The answer ends the 5 s "asked" lock that the Find open land button set, whatever it
            // holds.
            _openLandAskedUntil = 0f;
            _nextRefresh = 0f;
            if (lines == null) return;
            bool keep = false;
            foreach (string line in lines)
            {
                float waitSeconds;
                // "wait=N" sets when the next request may be sent. Negative waits count as zero. A
                // bad number makes the line fall through to the "keep" check and then to the spot
                // parse, where it is skipped.
                if (line != null && line.StartsWith("wait=", StringComparison.Ordinal)
                    && float.TryParse(line.Substring(5), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out waitSeconds))
                    _openLandReady = now + UnityEngine.Mathf.Max(0f, waitSeconds);
                else if (line == "keep") keep = true;
            }
            // "keep" leaves the previous listing and its expiry as they were; only the wait time
            // from this answer is applied.
            if (keep) return;
            // Any other answer replaces the listing. An answer with no valid "x;z" lines still
            // restarts the 600 s window, but OpenLandShown stays false because the list is empty.
            _openLand.Clear();
            foreach (string l in lines)
            {
                string[] p = (l ?? "").Split(';');
                float x, z;
                // Only lines with exactly two invariant-culture numbers are spots; "wait=" and
                // "keep" lines are skipped here.
                if (p.Length != 2
                    || !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    continue;
                _openLand.Add(new Vector3(x, 0f, z));
            }
            _openLandUntil = now + OpenLandShownSeconds;
        }

        /// <summary>The ground for a new Ward is shown: there is a listing and it is still
        /// in time.</summary>
        private static bool OpenLandShown
        {
            get
            {
                return _openLand.Count > 0 && UnityEngine.Time.realtimeSinceStartup < _openLandUntil;
            }
        }

        public static void OnState()
        {
            _stateTime = UnityEngine.Time.realtimeSinceStartup;
            _nextRefresh = 0f;
        }

        /// <summary>Seconds since the last clan state arrived, for counting its timers down.</summary>
        public static float SinceState
        {
            get { return UnityEngine.Time.realtimeSinceStartup - _stateTime; }
        }

        /// <summary>One of the clan's marker art sprites.</summary>
        private static Sprite Area(string name)
        {
            return ClanArt.Pin(name);
        }

        /// <summary>The War Map is what is showing: War Mode, the large map, and neither a
        /// bed respawn nor a Moshpit trip using the map.</summary>
        public static bool IsWarView(Minimap map)
        {
            return WarMode && !BedRespawn.Active && !MoshpitTravel.Active
                   && map != null && map.m_mode == Minimap.MapMode.Large;
        }

        /// <summary>Where a world position lands on the large map picture.</summary>
        public static Vector2 GuiPos(Minimap map, Vector3 world)
        {
            return Gui(map, world);
        }

        /// <summary>Where a world position lands on the given map picture, through Valheim's
        /// own conversion.</summary>
        public static Vector2 GuiPos(Minimap map, Vector3 world, RawImage image)
        {
            // The bound delegates are used when both could be made. Otherwise the same private
            // methods are invoked through reflection, boxing the out values in the args array.
            if (ToMapPoint != null && ToGuiPos != null)
            {
                float mx, my;
                ToMapPoint(map, world, out mx, out my);
                return ToGuiPos(map, mx, my, image);
            }
            object[] args = { world, 0f, 0f };
            WorldToMapPointM.Invoke(map, args);
            // args[1] and args[2] receive the out parameters of WorldToMapPoint after Invoke.
            return (Vector2) MapPointToGuiM.Invoke(map, new object[] { (float) args[1], (float) args[2], image });
        }

        /// <summary>A filled dot sprite.</summary>
        public static Sprite MarkerSprite
        {
            get { return DotSprite(); }
        }

        /// <summary>Called every frame the map is up: builds the War Map's widgets once,
        /// shows or hides them, and redraws the markers and panels.</summary>
        public static void Tick(Minimap map)
        {
            if (map == null) return;
            // Outside the large map, and while a bed respawn or Moshpit trip uses the map, every
            // War Map widget is hidden. The map tools are still refreshed for the bed and Moshpit
            // cases so their own hint pill and hidden vanilla panels stay right.
            if (map.m_mode != Minimap.MapMode.Large || BedRespawn.Active || MoshpitTravel.Active)
            {
                if (BedRespawn.Active || MoshpitTravel.Active) RefreshMapTools(map);
                if (_modes != null) _modes.SetActive(false);
                if (_overlay != null) _overlay.gameObject.SetActive(false);
                if (_panel != null)
                {
                    // The gamepad page is closed only if the panel was showing, before the panel
                    // itself is hidden.
                    if (_panel.gameObject.activeSelf) PadNav.Close(_panel.rectTransform);
                    _panel.gameObject.SetActive(false);
                }
                if (_legend != null) _legend.SetActive(false);
                if (_raidPanel != null) _raidPanel.gameObject.SetActive(false);
                // The hint pill stays up on the large map during a bed respawn or Moshpit trip,
                // where ShowHints decides whether it shows.
                if (_hintPill != null && map.m_mode != Minimap.MapMode.Large) _hintPill.SetActive(false);
                return;
            }
            try
            {
                // Build is a no-op once every widget exists. It runs again only after ShutdownUi,
                // or after Unity destroyed one of the widgets.
                Build(map);
                // Sharing is locked every frame in either mode, not only on the War Map.
                LockSharing(map);
                VanillaPanels(map);
                ShowHints(map);
                _modes.SetActive(true);
                _overlay.gameObject.SetActive(WarMode);
                _panel.gameObject.SetActive(WarMode);
                _legend.SetActive(WarMode);
                // The raids panel shows only on the War Map and only while at least one raid has
                // state 1.
                if (_raidPanel != null)
                    _raidPanel.gameObject.SetActive(WarMode && AnyActiveRaid(ClanClient.Instance.State));
                LayoutLegend();
                // While ClanUI is open it owns the gamepad, so the map page is closed rather than
                // opened over it.
                if (WarMode && !ClanUI.IsVisible) PadNav.Open(PadPage());
                else PadNav.Close(_panel.rectTransform);
                PadKeys(map);
                PadHints();
                // Everything past here is War Map only. In Normal Map mode vanilla pins are left
                // as the last FilterPins call set them; SetMode asks Valheim to refresh pins
                // instead.
                if (!WarMode) return;
                ScrollRect scrolled = PointerScrollPanel();
                float wheel = UnityEngine.Input.mouseScrollDelta.y;
                // The panels scroll one step per wheel notch in the opposite direction of the
                // wheel's sign, regardless of how far it moved. Their own ScrollRect sensitivity
                // is zero, so this is the only wheel scrolling they get.
                if (scrolled != null && wheel != 0f)
                    ScrollPanel(scrolled, -Math.Sign(wheel));
                FilterPins(map);
                if (UnityEngine.Time.realtimeSinceStartup >= _nextRefresh)
                {
                    // A refresh time of zero is how every other method asks for an immediate
                    // redraw. That same signal also forces the panel rebuild, even when PanelStale
                    // would say nothing changed.
                    bool first = _nextRefresh == 0f;
                    // Until something zeroes the refresh time again, markers and panels are
                    // rebuilt once a second. Between rebuilds PlaceMarks only moves the existing
                    // marks as the map is panned or zoomed.
                    _nextRefresh = UnityEngine.Time.realtimeSinceStartup + 1f;
                    RebuildOverlay();
                    ReflowLegend();
                    if (first || PanelStale()) RebuildPanel();
                }
                // This runs every frame, outside the once-a-second rebuild, so markers keep up
                // with pan and zoom.
                PlaceMarks(map);
            }
            catch (Exception e)
            {
                // Only the first failure in any 60-second window is logged, so an error that
                // repeats every frame does not flood the log.
                if (UnityEngine.Time.realtimeSinceStartup < _nextWarning) return; // a minute apart
                _nextWarning = UnityEngine.Time.realtimeSinceStartup + 60f;
                Log.Error("War Map failed: " + e);
            }
        }

        /// <summary>Whether any raid is under way, which is what the second panel is shown for.</summary>
        private static bool AnyActiveRaid(ClanStateView state)
        {
            if (state == null || state.raids == null) return false;
            foreach (UiRaid r in state.raids)
                if (r.state == SyncRaid.Active) return true;
            return false;
        }

        /// <summary>The map as the gamepad sees it: the clan's panel, with the legend toggle
        /// as an extra.</summary>
        private static PadNav.Page PadPage()
        {
            // The page is kept while the panel it names is the same object. After ShutdownUi and a
            // rebuild the panel is new, so a fresh page is made with the new extras.
            if (_padPage != null && _padPage.root == _panel.rectTransform) return _padPage;
            _padPage = new PadNav.Page
            {
                root = _panel.rectTransform,
                extras = _mapExtras,
                stickFree = true,
                keepPlace = true,
                scroll = ScrollPanels,
                reveal = RevealPanelControl,
            };
            return _padPage;
        }

        /// <summary>Scrolls the legend while it is open; otherwise the clan's panel, and the
        /// raids panel with it when it is showing.</summary>
        private static void ScrollPanels(int step)
        {
            // While the legend is open the gamepad scroll moves only the legend, and the panels
            // stay put.
            if (_legendExpanded) ScrollPanel(_legendScroll, step);
            else
            {
                ScrollPanel(_panelScroll, step);
                // The raids panel scrolls in step with the clan panel, by the same fraction of its
                // own height.
                if (_raidPanel != null && _raidPanel.gameObject.activeInHierarchy)
                    ScrollPanel(_raidScroll, step);
            }
        }

        /// <summary>The gamepad on the map: Y switches between Normal Map and War Map; on the
        /// War Map the left shoulder selects under the crosshair and the right places the
        /// scout destination there.</summary>
        private static void PadKeys(Minimap map)
        {
            if (!PadNav.Active || ClanUI.IsVisible || PadNav.IsWriting || Minimap.InTextInput())
                return;
            // Y toggles the mode even before the War Map has drawn anything. The frame's other pad
            // actions are skipped so one press does one thing.
            if (Pressed("JoyButtonY"))
            {
                SetMode(!WarMode);
                return;
            }
            if (!WarMode) return;
            if (PadNav.ShoulderDown(-1))
            {
                PickAt(map, Crosshair);
                return;
            }
            if (PadNav.ShoulderDown(1))
            {
                ScoutAt(map, Crosshair);
            }
        }


        private static bool Pressed(string button)
        {
            // A button name ZInput does not know throws. It is read as not pressed so the map
            // keeps working.
            try { return ZInput.GetButtonDown(button); }
            catch { return false; }
        }

        // -- The game's own map buttons that the War Map takes over while it is up. --------
        private static readonly HashSet<string> TakenOnWarMap = new HashSet<string>
        {
            "JoyButtonA", "JoyTabLeft", "JoyTabRight", "JoyLBumper", "JoyRBumper",
            "JoyDPadUp", "JoyDPadDown", "JoyDPadRight", "JoyDPadLeft",
        };

        private static bool Taken(string button)
        {
            // Buttons are taken only while the War Map view is actually up. In Normal Map mode,
            // and during a bed respawn or Moshpit trip, Valheim keeps all of them.
            return button != null && TakenOnWarMap.Contains(button) && IsWarView(Minimap.instance);
        }

        /// <summary>ZInput.GetButtonDown for the map's own input: false for the buttons the
        /// War Map takes while it is up.</summary>
        public static bool VanillaButtonDown(string button)
        {
            return !Taken(button) && ZInput.GetButtonDown(button);
        }

        /// <summary>The same, for GetButtonUp.</summary>
        public static bool VanillaButtonUp(string button)
        {
            return !Taken(button) && ZInput.GetButtonUp(button);
        }

        /// <summary>The mouse wheel as the map sees it: nothing while the pointer is over one
        /// of the War Map's panels, which scroll instead.</summary>
        public static float VanillaMapWheel()
        {
            // The map does not zoom while the wheel is over a War Map panel. Tick scrolls that
            // panel with the same wheel.
            return IsWarView(Minimap.instance) && PointerScrollPanel() != null
                ? 0f
                : ZInput.GetMouseScrollWheel();
        }

        /// <summary>The panel under the pointer, or null where there is none: the open
        /// legend, the active-raids panel and the clan's own panel.</summary>
        private static ScrollRect PointerScrollPanel()
        {
            // Panels are tested front to back, legend first, since the open legend can overlap the
            // raids panel's column.
            if (_legendScroll != null && _legendExpanded && _legend != null && _legend.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)_legend.transform, UnityEngine.Input.mousePosition, null))
                return _legendScroll;
            if (_raidPanel != null && _raidPanel.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(
                    _raidPanel.rectTransform, UnityEngine.Input.mousePosition, null))
                return _raidScroll;
            if (_panel != null && _panel.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(
                    _panel.rectTransform, UnityEngine.Input.mousePosition, null))
                return _panelScroll;
            return null;
        }

        /// <summary>The map switch hint and the actions hint, worded for the gamepad or the
        /// mouse, whichever is in use.</summary>
        private static void PadHints()
        {
            bool pad = PadNav.Active;
            if (_padSwitch != null)
            {
                string left = pad ? "<color=#FFD37A>" + PadNav.TopButton() + "</color>   Switch map" : "";
                if (left != _switchShown)
                {
                    _switchShown = left;
                    ClanWars.I18n.LocalizationRuntime.SetLocalizedText(_padSwitch, left);
                }
                // The switch hint shows only while the gamepad is in use. Its text is empty for
                // the mouse anyway.
                if (_padSwitch.gameObject.activeSelf != pad)
                    _padSwitch.gameObject.SetActive(pad);
            }
            if (_hintText == null) return;
            string text = BedRespawn.Active || MoshpitTravel.Active
                ? "<color=#FFD37A>" + PadNav.Shoulder(-1) + "</color>   "
                    + "Select under the crosshair"
                : pad
                ? "<color=#FFD37A>" + PadNav.Shoulder(-1) + "</color>   Select      "
                    + "<color=#FFD37A>" + PadNav.Shoulder(1) + "</color>   "
                    + "Place Scout Destination      "
                    + "<color=#FFD37A>D-pad</color>   Move in panel      "
                    + "<color=#FFD37A>" + PadNav.UseButton() + "</color>   Press"
                : "<color=#FFD37A>Left Click</color>   Select      "
                    + "<color=#FFD37A>Right Click</color>   Place Scout Destination";
            // The hint is re-laid only when its wording changes, since measuring TextMeshPro text
            // every frame is avoidable work.
            if (text == _hintShown) return;
            _hintShown = text;
            ClanWars.I18n.LocalizationRuntime.SetLocalizedText(_hintText, text);
            Vector2 size = _hintText.GetPreferredValues(_hintText.text);
            _hintPill.GetComponent<RectTransform>().sizeDelta = new Vector2(
                Mathf.Max(size.x + 44f, 240f), Mathf.Max(size.y, 22f) + 14f);
        }

        /// <summary>Valheim's own pins, other than players and pings, are hidden while the
        /// War Map is up and shown again when it is not. Runs every frame the map is up, so
        /// a pin Valheim creates afresh is caught too.</summary>
        public static void FilterPins(Minimap map)
        {
            if (map == null || PinsF == null) return;
            List<Minimap.PinData> pins = PinsF.GetValue(map) as List<Minimap.PinData>;
            if (pins == null) return;
            bool war = IsWarView(map);
            foreach (Minimap.PinData pin in pins)
            {
                // On the War Map only player and ping pins stay visible. Everywhere else every pin
                // is shown, which also undoes an earlier hide.
                bool show = !war || pin.m_type == Minimap.PinType.Player
                            || pin.m_type == Minimap.PinType.Ping;
                if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf != show)
                    pin.m_uiElement.gameObject.SetActive(show);
                // A hidden pin's name label is hidden too. It is not turned back on here;
                // Valheim's own pin update shows names again.
                if (!show && pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
                    pin.m_NamePinData.PinNameGameObject.SetActive(false);
            }
        }

        /// <summary>A left click while the War Map is up opens the panel for the marker
        /// under the cursor. Returns true if it was the War Map's to answer.</summary>
        public static bool HandleClick(Minimap map)
        {
            return PickAt(map, Input.mousePosition);
        }

        /// <summary>The centre of the screen, where the gamepad's crosshair sits.</summary>
        private static Vector3 Crosshair
        {
            // The halves use integer division, so an odd screen width puts the crosshair half a
            // pixel left of the exact centre, at a whole pixel.
            get { return new Vector3(UnityEngine.Screen.width / 2, UnityEngine.Screen.height / 2, 0f); }
        }

        /// <summary>Selects the marker under a screen position: a relic first, then the
        /// nearest enemy or allied holding, then the nearest of the clan's own.</summary>
        private static bool PickAt(Minimap map, Vector3 screen)
        {
            if (!IsWarView(map)) return false;
            try
            {
                var world = (Vector3) ScreenToWorldM.Invoke(map, new object[] {screen});
                Vector2 at = Gui(map, world);
                // Relics are answered for first.
                string relic = null;
                // Pick radii are in map-picture pixels: a relic within 16.9 px of the pointer.
                // Holdings are checked within 22 px of their pin.
                var relicNear = 16.9f;
                foreach (var relicPin in ClanClient.Instance.State.relics)
                {
                    if (!relicPin.exists) continue;
                    // Relic pins may be staggered off their spot by MapEvents.Offsets. The click
                    // is measured to where the pin was drawn, taken from the last rebuild.
                    Vector2 pinOffset = _relicPins.TryGetValue(relicPin.key, out var placedPin)
                        ? placedPin : Vector2.zero;
                    var d = ((Gui(map, new Vector3(relicPin.x, 0, relicPin.z)) + pinOffset) - at)
                        .magnitude;
                    if (d < relicNear)
                    {
                        relicNear = d;
                        relic = relicPin.key;
                    }
                }
                // A relic under the pointer wins outright over any holding, however close that
                // holding is.
                if (relic != null)
                {
                    _focusRelic = relic;
                    _hasWard = false;
                    _hasOwn = false;
                    _hasPoint = false;
                    _nextRefresh = 0f;
                    return true;
                }
                _focusRelic = null;
                _hasOwn = false;
                bool ownCamp = false;
                long ownUser = 0;
                uint ownId = 0;
                float ownNear = 22f;
                // A holding is clicked on its pin, which may be offset from its centre.
                foreach (var ward in ClanClient.Instance.State.ownWards)
                {
                    Vector2 d = HoldingPoint(map, "own:" + ward.uid, new Vector3(ward.x, 0, ward.z)) - at;
                    float dist = d.magnitude;
                    if (dist < ownNear)
                    {
                        ownNear = dist;
                        ownUser = ward.wardUser;
                        ownId = ward.wardId;
                        ownCamp = false;
                    }
                }
                foreach (var outpost in ClanClient.Instance.State.outposts)
                {
                    if (outpost.clanId != ClanClient.Instance.State.clanId) continue;
                    Vector2 d = HoldingPoint(map, "camp:" + outpost.flagUser + ":"
                                                  + outpost.flagId, new Vector3(outpost.x, 0, outpost.z)) - at;
                    float dist = d.magnitude;
                    if (dist < ownNear)
                    {
                        ownNear = dist;
                        ownUser = outpost.flagUser;
                        ownId = outpost.flagId;
                        ownCamp = true;
                    }
                }
                UiRaidTarget best = null;
                bool bestAllied = false;
                // Enemy and allied holdings start from the nearest own distance, so they win only
                // when strictly closer than the clan's own nearest pin.
                var nearest = ownNear;
                foreach (var t in ClanClient.Instance.State.raidTargets)
                {
                    Vector2 d = HoldingPoint(map, "enemy:" + t.wardUser + ":" + t.wardId,
                        new Vector3(t.x, 0, t.z)) - at;
                    float dist = d.magnitude;
                    if (dist < nearest) { nearest = dist; best = t; bestAllied = false; }
                }
                foreach (var t in ClanClient.Instance.State.alliedWards)
                {
                    Vector2 d = HoldingPoint(map, "ally:" + t.wardUser + ":" + t.wardId,
                        new Vector3(t.x, 0, t.z)) - at;
                    float dist = d.magnitude;
                    if (dist < nearest) { nearest = dist; best = t; bestAllied = true; }
                }
                if (best != null)
                {
                    _hasWard = true;
                    _wardUser = best.wardUser;
                    _wardId = best.wardId;
                    _wardAllied = bestAllied;
                    _hasPoint = false;
                }
                else if (ownUser != 0 || ownId != 0)
                {
                    _hasWard = false;
                    _hasOwn = true;
                    _wardUser = ownUser;
                    _wardId = ownId;
                    _ownCamp = ownCamp;
                    _hasPoint = false;
                }
                else
                {
                    _hasWard = false;
                    _hasPoint = false;
                }
                _nextRefresh = 0f;
            }
            catch (Exception e)
            {
                Log.Debug("War Map click failed: " + e.Message);
            }
            // A click on the War Map counts as handled even when it hit nothing or the lookup
            // threw. The caller gets true and does not pass the click on.
            return true;
        }

        /// <summary>Where a holding's pin sits now: from the placed pin when there is one,
        /// otherwise at the holding's own position.</summary>
        private static Vector2 HoldingPoint(Minimap map, string id, Vector3 otherwise)
        {
            // Holdings are looked up by their "own:", "camp:", "enemy:" or "ally:" id. A raid pin
            // drawn at the same spot is found by the spot key of the holding's position.
            if (_holdingPins.TryGetValue(id, out var pin) || _raidPins.TryGetValue(MapEvents.SpotKey(otherwise), out pin))
                return Gui(map, pin.at()) + pin.offset;
            return Gui(map, otherwise);
        }

        /// <summary>A right click while the War Map is up marks where a Raven would fly to.
        /// Returns true if the click was the War Map's.</summary>
        public static bool HandleScoutClick(Minimap map)
        {
            return ScoutAt(map, Input.mousePosition);
        }

        /// <summary>Places the scout destination under a screen position.</summary>
        private static bool ScoutAt(Minimap map, Vector3 screen)
        {
            if (!IsWarView(map)) return false;
            try
            {
                // ScreenToWorldPoint is private to Minimap and called through reflection. If it is
                // missing, the invoke throws and the catch below logs it.
                var world = (Vector3) ScreenToWorldM.Invoke(map, new object[] {screen});
                _focusRelic = null;
                _hasWard = false;
                _hasOwn = false;
                _hasPoint = true;
                // The height is dropped: the destination is kept on the ground plane like every
                // other marked point.
                _point = new Vector3(world.x, 0f, world.z);
                _nextRefresh = 0f;
            }
            catch (Exception e)
            {
                Log.Debug("War Map scout click failed: " + e.Message);
            }
            // Like PickAt, the right click is always taken while the War Map is up.
            return true;
        }

        private static void Build(Minimap map)
        {
            if (_modes != null && _overlay != null && _panel != null && _legend != null
                && _panelBody != null && _panelScroll != null && _raidPanel != null
                && _raidScroll != null && _legendScroll != null)
                return;
            UiStyle.Harvest();
            Transform root = map.m_largeRoot.transform;
            _modes = new GameObject("ClanWars_MapModes", typeof(RectTransform));
            var bar = (RectTransform) _modes.transform;
            bar.SetParent(root, false);
            bar.anchorMin = new Vector2(0.5f, 1f);
            bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            bar.anchoredPosition = new Vector2(0f, -14f);
            bar.sizeDelta = new Vector2(340f, 36f);
            _normalButton = UiStyle.MakeButton("NormalMap", bar, "Normal Map", 160f, 34f, () => SetMode(false));
            _warButton = UiStyle.MakeButton("WarMap", bar, "War Map", 160f, 34f, () => SetMode(true));
            UiStyle.Place(_normalButton.GetComponent<RectTransform>(), 0f, 0f, 160f, 34f);
            UiStyle.Place(_warButton.GetComponent<RectTransform>(), 180f, 0f, 160f, 34f);
            PaintModes();
            // The gamepad's map switch hint, hung under the mode bar.
            _padSwitch = UiStyle.MakeText("PadSwitch", bar, "", 15, UiStyle.Parchment, align: TextAlignmentOptions.Center);
            _padSwitch.raycastTarget = false;
            _padSwitch.enableWordWrapping = false;
            RectTransform padSwitch = _padSwitch.rectTransform;
            padSwitch.anchorMin = new Vector2(0.5f, 0f);
            padSwitch.anchorMax = new Vector2(0.5f, 0f);
            padSwitch.pivot = new Vector2(0.5f, 1f);
            padSwitch.anchoredPosition = new Vector2(0f, -4f);
            padSwitch.sizeDelta = new Vector2(340f, 22f);
            _padSwitch.gameObject.SetActive(false);
            _switchShown = null;
            RectTransform picture = map.m_mapImageLarge.rectTransform;
            var overlay = new GameObject("ClanWars_WarOverlay",
                typeof(RectTransform), typeof(RectMask2D));
            _overlay = (RectTransform) overlay.transform;
            // The overlay is a child of the map picture, so pan and zoom move and scale it with
            // the picture. The RectMask2D clips marks at the picture's edges.
            _overlay.SetParent(picture, false);
            _overlay.anchorMin = Vector2.zero;
            _overlay.anchorMax = Vector2.one;
            _overlay.offsetMin = Vector2.zero;
            _overlay.offsetMax = Vector2.zero;
            // The overlay's pivot matches the picture's, so the local GUI positions from
            // MapPointToLocalGuiPos land in the same frame.
            _overlay.pivot = picture.pivot;
            _panel = UiStyle.MakePanel("ClanWars_WarPanel", root);
            // The panel image takes raycasts so a click in the gaps between rows is not passed to
            // the map beneath.
            _panel.raycastTarget = true; // an empty gap between rows would otherwise pass a click to the map beneath
            RectTransform rt = _panel.rectTransform;
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(24f, 0f);
            rt.sizeDelta = new Vector2(PanelW, PanelH);
            _panelScroll = PanelScroll(rt);
            _panelBody = _panelScroll.content;
            _raidPanel = UiStyle.MakePanel("ClanWars_ActiveRaids", root);
            RectTransform ra = _raidPanel.rectTransform;
            ra.anchorMin = new Vector2(1f, 1f);
            ra.anchorMax = new Vector2(1f, 1f);
            ra.pivot = new Vector2(1f, 1f);
            // This 140 px top offset is also assumed by LayoutLegend's room sum.
            ra.anchoredPosition = new Vector2(-24f, -140f);
            ra.sizeDelta = new Vector2(PanelW, PanelW);
            _raidScroll = PanelScroll(ra);
            _legend = BuildLegend(root);
            // The legend toggle is the only gamepad extra besides the panel. PadPage reads this
            // array when it makes its page.
            _mapExtras = new Selectable[] { _legendToggle };
        }

        private static ScrollRect PanelScroll(RectTransform panel)
        {
            var area = UiStyle.MakeRect("Viewport", panel);
            UiStyle.Stretch(area, 16f);
            area.gameObject.AddComponent<RectMask2D>();
            // A clear image lets the viewport catch pointer events across its whole area.
            area.gameObject.AddComponent<UnityEngine.UI.Image>().color = UnityEngine.Color.clear;
            var scroll = area.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = area;
            scroll.content = UiStyle.MakeRect("Body", area);
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // The wheel is handled in Tick, so the scroll rect takes none of its own.
            scroll.scrollSensitivity = 0f;
            scroll.inertia = false;
            return scroll;
        }

        private const float PanelH = 600f;
        private const float PanelW = 330f;

        /// <summary>The legend: each kind of marker and what its colours mean.</summary>
        private static GameObject BuildLegend(Transform root)
        {
            (string[] Icons, string Text)[] rows =
            {
                (new[] { "cw_pin_ward_green", "cw_pin_ward_blue", "cw_pin_ward_red", "cw_pin_ward_white" }, "Clan Ward - ours, allied, enemy, peaceful"),
                (new[] { "cw_pin_outpost_green", "cw_pin_outpost_blue", "cw_pin_outpost_red", "cw_pin_outpost_white" }, "Clan Outpost - ours, allied, enemy, peaceful"),
                (new[] { "cw_area_claim_green", "cw_area_claim_blue", "cw_area_claim_red" }, "Territory - ours, allied, enemy"),
                (new[] { "cw_pin_raid_green", "cw_pin_raid_blue", "cw_pin_raid_red", "cw_pin_raid_white" }, "Raid - held by us, for allies, them, contested"),
                (new[] { "cw_overlay_capture_white" }, "Capture zone"),
                (new[] { "cw_overlay_contested_white" }, "Capture contested"),
                (new[] { "cw_pin_moshpit_white" }, "Moshpit - battle arena"),
                (new[] { "cw_pin_portal_green" }, "Moshpit Portal - ours"),
                (new[] { "cw_pin_raven_green", "cw_pin_raven_white" }, "Scout Raven, and where to scout"),
                (new[] { "cw_pin_tradepost_green", "cw_pin_tradepost_blue" }, "Trade Post - ours, allied"),
                (new[] { "cw_pin_caravan_green" }, "Caravan on its way"),
                (new[] { "cw_pin_relic_military_white" }, "Military Relic"),
                (new[] { "cw_pin_relic_economic_white" }, "Economic Relic"),
                (new[] { "cw_overlay_odin_protection_white" }, "Protected by Odin"),
            };
            // The icon column holds up to four 30 px icons at a 32 px pitch from x = 12, ending at
            // 138. The text starts at 146.
            const float legendRowTextLeft = 146f;
            var panel = UiStyle.MakePanel("ClanWars_WarLegend", root);
            panel.raycastTarget = true; // an empty gap between rows would otherwise pass a click to the map beneath
            RectTransform rt = panel.rectTransform;
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-24f, 70f);
            rt.sizeDelta = new Vector2(420f, 44f);
            _legendScroll = PanelScroll(rt);
            // The viewport leaves 42 px at the top for the toggle and 12 px at the bottom and
            // right for the scrollbar track.
            _legendScroll.viewport.offsetMin = new Vector2(0f, 12f);
            _legendScroll.viewport.offsetMax = new Vector2(-12f, -42f);
            RectTransform body = _legendScroll.content;
            // This is the initial height before ReflowLegend measures the wrapped rows: 34 px per
            // row plus 10 px of margin on each end.
            UiStyle.Place(body, 0f, 0f, 408f, rows.Length * 34f + 20f);
            _legendScroll.gameObject.SetActive(_legendExpanded);
            var track = UiStyle.MakeBlock("LegendTrack", rt, new UnityEngine.Color(0f, 0f, 0f, 0.4f));
            track.rectTransform.anchorMin = new Vector2(1f, 0f);
            track.rectTransform.anchorMax = new Vector2(1f, 1f);
            track.rectTransform.offsetMin = new Vector2(-10f, 12f);
            track.rectTransform.offsetMax = new Vector2(-5f, -42f);
            var knob = UiStyle.MakeBlock("Handle", track.transform, UiStyle.Dim);
            UiStyle.Stretch(knob.rectTransform, 0f);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = knob.rectTransform;
            bar.targetGraphic = knob;
            bar.direction = Scrollbar.Direction.BottomToTop;
            _legendScroll.verticalScrollbar = bar;
            _legendScroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _legendToggle = UiStyle.MakeButton("B_LegendToggle", rt, "Map legend", 396f, 28f,
                () =>
                {
                    _legendExpanded = !_legendExpanded;
                    LayoutLegend();
                });
            UiStyle.Place(_legendToggle.GetComponent<RectTransform>(), 12f, 8f, 396f, 28f);
            _legendRows.Clear();
            for (int r = 0; r < rows.Length; r++)
            {
                RectTransform rowRoot = UiStyle.MakeRect("LegendRow", body);
                _legendRows.Add(rowRoot);
                UiStyle.Place(rowRoot, 0f, 10f + r * 34f, 408f, 34f);
                for (int i = 0; i < rows[r].Icons.Length; i++)
                {
                    var icon = new GameObject("Icon",
                        typeof(RectTransform), typeof(UnityEngine.UI.Image));
                    var d = (RectTransform) icon.transform;
                    d.SetParent(rowRoot, false);
                    d.anchorMin = new Vector2(0f, 1f);
                    d.anchorMax = new Vector2(0f, 1f);
                    d.pivot = new Vector2(0f, 1f);
                    d.anchoredPosition = new Vector2(12f + i * 32f, 0f);
                    d.sizeDelta = new Vector2(30f, 30f);
                    var img = icon.GetComponent<UnityEngine.UI.Image>();
                    img.sprite = ClanArt.Pin(rows[r].Icons[i]);
                    img.color = UnityEngine.Color.white;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                }
                TextMeshProUGUI txt = UiStyle.MakeText("Label", rowRoot, rows[r].Text, 14,
                    UiStyle.Parchment, align: TextAlignmentOptions.Left);
                txt.raycastTarget = false;
                RectTransform tr = txt.rectTransform;
                tr.anchorMin = new Vector2(0f, 1f);
                tr.anchorMax = new Vector2(0f, 1f);
                tr.pivot = new Vector2(0f, 1f);
                tr.anchoredPosition = new Vector2(legendRowTextLeft, -4f);
                // 420 − 146 − 20 = 254 px of text width. The longer labels wrap to two lines,
                // which ReflowLegend measures.
                float wrapWidth = 420f - legendRowTextLeft - 20f;
                txt.enableWordWrapping = true;
                txt.overflowMode = TextOverflowModes.Overflow;
                tr.sizeDelta = new Vector2(wrapWidth, 24f);
            }
            return panel.gameObject;
        }

        /// <summary>Lays every legend row out at its text's wrapped height.</summary>
        private static void ReflowLegend()
        {
            // The legend's preferred heights are measured only while it is open and laid out. A
            // folded legend keeps its last layout until opened.
            if (_legendScroll == null || !_legendExpanded) return;
            float top = 10f;
            foreach (RectTransform row in _legendRows)
            {
                var label = row.GetComponentInChildren<TMP_Text>(true);
                // Each row is as tall as its wrapped label plus 3 px, and at least 24 px. The row
                // adds 8 px and is at least 34 px. Example: a two-line label of 38 px gives a 46
                // px row.
                float height = Mathf.Max(24f, label.GetPreferredValues(label.text,
                    label.rectTransform.rect.width, float.PositiveInfinity).y + 3f);
                label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                var rowHeight = Mathf.Max(34f, height + 8f);
                UiStyle.Place(row, 0f, top, row.rect.width, rowHeight);
                top += rowHeight;
            }
            // 10 px above the first row and 10 px below the last.
            _legendScroll.content.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical, top + 10f);
        }

        /// <summary>The legend grows to fit its rows but never past the room left beside the
        /// raids panel, with its own scroller past that. Folded away it is its toggle alone.</summary>
        private static void LayoutLegend()
        {
            if (_legend == null || _legendScroll == null) return;
            var legend = (RectTransform) _legend.transform;
            // The legend may grow up the right side from its 70 px bottom offset to the 140 px the
            // raids panel sits below the top. When the raids panel shows, its height and a 12 px
            // gap are taken too.
            float room = ((RectTransform) legend.parent).rect.height - 140f - 70f;
            if (_raidPanel != null && _raidPanel.gameObject.activeSelf)
                room -= _raidPanel.rectTransform.rect.height + 12f;
            float height = _legendExpanded
                ? Mathf.Min(_legendScroll.content.rect.height + 54f, Mathf.Max(100f, room))
                : 44f;
            legend.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            _legendScroll.gameObject.SetActive(_legendExpanded);
            // The scrollbar shows only when the rows are taller than the space left for them.
            _legendScroll.verticalScrollbar.gameObject.SetActive(
                _legendExpanded && _legendScroll.content.rect.height
                    > height - 54f);
        }

        /// <summary>Scrolls one of the map's panels by three quarters of its height, either
        /// way.</summary>
        private static void ScrollPanel(ScrollRect scroll, int step)
        {
            if (scroll == null) return;
            float hidden = scroll.content.rect.height - scroll.viewport.rect.height;
            // Each step moves three quarters of the viewport. Example: content 900 and viewport
            // 600 leave 300 hidden, so one step moves 450/300 = 1.5 of the range and clamps to an
            // end. Content that fits never scrolls.
            if (hidden > 0f)
                scroll.verticalNormalizedPosition = Mathf.Clamp01(
                    scroll.verticalNormalizedPosition - step * scroll.viewport.rect.height * 0.75f / hidden);
        }

        private static void RevealPanelControl(Selectable control)
        {
            if (control == null) return;
            ScrollRect scroll = control.GetComponentInParent<ScrollRect>();
            if (scroll == null || scroll.content == null || scroll.viewport == null) return;
            var corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            // aboveTop is how far the control's top pokes above the viewport; belowBottom is
            // negative by how far its bottom falls below it. The scroll moves by just that
            // distance, as a share of the hidden height, and the top edge is checked first.
            float aboveTop = scroll.viewport.InverseTransformPoint(corners[1]).y - scroll.viewport.rect.yMax;
            float belowBottom = scroll.viewport.InverseTransformPoint(corners[0]).y - scroll.viewport.rect.yMin;
            float hidden = scroll.content.rect.height - scroll.viewport.rect.height;
            if (hidden > 0f)
                scroll.verticalNormalizedPosition = Mathf.Clamp01(
                    scroll.verticalNormalizedPosition + (aboveTop > 0f ? aboveTop : belowBottom < 0f ? belowBottom : 0f) / hidden);
        }

        public static void ShowNormalMap()
        {
            if (WarMode) SetMode(false);
        }

        /// <summary>
        /// Every mode change asks Valheim to redo its pins, so pins FilterPins hid are put back in
        /// Normal Map mode and hidden again in War mode.
        /// </summary>
        private static void SetMode(bool war)
        {
            WarMode = war;
            if (war)
            {
                // Ask for a fresh state when the War Map is opened.
                ClanClient.Instance.Command("ui_refresh");
            }
            PaintModes();
            _nextRefresh = 0f;
            Minimap map = Minimap.instance;
            if (map != null && PinUpdateF != null) PinUpdateF.SetValue(map, true);
        }
        /// <summary>The current mode's button is painted gold, the other dim.</summary>
        private static void PaintModes()
        {
            Paint(_normalButton, !WarMode);
            Paint(_warButton, WarMode);
        }
        private static void Paint(Button b, bool active)
        {
            TMP_Text t = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
            if (t != null) t.color = active ? UiStyle.Gold : UiStyle.Dim;
        }

        /// <summary>The public-position switch is hidden, locked and kept on while the map is
        /// up, its label saying so; its previous state is captured so RestoreUiState can put
        /// it back.</summary>
        private static void LockSharing(Minimap map)
        {
            Toggle sharingToggle = map.m_publicPosition;
            if (sharingToggle == null) return;
            bool opened = false;
            bool switchChanged = false;
            // A different toggle, or the first one seen, means a new map or a rebuilt one. The old
            // switch is restored first, then this one's look is captured once. Later frames only
            // re-enforce the lock.
            if (!ReferenceEquals(_lockedToggle, sharingToggle))
            {
                RestoreUiState();
                opened = true;
                _lockedMap = map;
                _lockedToggle = sharingToggle;
                _sharingCaptured = true;
                _sharingWasActive = sharingToggle.gameObject.activeSelf;
                _sharingWasInteractable = sharingToggle.interactable;
                _sharingWasOn = sharingToggle.isOn;
                switchChanged = CaptureSharingLabel(sharingToggle);
            }
            else if (_lockedLabel == null)
                switchChanged = CaptureSharingLabel(sharingToggle);
            // Each property is set only when it differs, so the lock costs nothing on frames where
            // it already holds.
            if (sharingToggle.gameObject.activeSelf) sharingToggle.gameObject.SetActive(false);
            // SetIsOnWithoutNotify keeps the toggle's listeners from firing; the server is told
            // once below instead.
            if (!sharingToggle.isOn) sharingToggle.SetIsOnWithoutNotify(true);
            if (sharingToggle.interactable) sharingToggle.interactable = false;
            if (switchChanged)
            {
                ClanWars.I18n.LocalizationRuntime.RegisterText(_lockedLabel);
                _lockedLabel.text = "Visible to your clan (always on)";
            }
            // The public position is turned on only when a new switch is captured, not every
            // frame.
            if (opened && ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(true);
        }

        private static bool CaptureSharingLabel(Toggle toggle)
        {
            TMP_Text label = toggle != null ? toggle.GetComponentInChildren<TMP_Text>(true) : null;
            if (label == null) return false;
            _lockedLabel = label;
            _sharingLabelText = label.text;
            return true;
        }

        /// <summary>Puts back the public-position switch and its label as they were captured,
        /// once, and forgets them.</summary>
        public static void RestoreUiState()
        {
            Minimap savedMap = _lockedMap;
            Toggle savedToggle = _lockedToggle;
            TMP_Text savedLabel = _lockedLabel;
            // The switch is put back only if the same map still holds the same toggle. A map
            // Valheim rebuilt gets nothing written into its replacement.
            bool sameSwitch = _sharingCaptured && savedMap != null && savedToggle != null
                && savedMap.m_publicPosition == savedToggle;
            bool sameLabel = sameSwitch && savedLabel != null
                && savedToggle.GetComponentInChildren<TMP_Text>(true) == savedLabel;
            // The label is taken out of localization even when its text is not put back, so a
            // stale label is never re-translated.
            if (savedLabel != null)
                ClanWars.I18n.LocalizationRuntime.UnregisterText(savedLabel);
            // The captured text is put back only when the label is still that toggle's own child.
            if (sameLabel) savedLabel.text = _sharingLabelText ?? "";
            if (sameSwitch)
            {
                savedToggle.SetIsOnWithoutNotify(_sharingWasOn);
                savedToggle.interactable = _sharingWasInteractable;
                if (savedToggle.gameObject.activeSelf != _sharingWasActive)
                    savedToggle.gameObject.SetActive(_sharingWasActive);
            }
            _lockedMap = null;
            _lockedToggle = null;
            _lockedLabel = null;
            _sharingLabelText = null;
            _sharingCaptured = false;
            _sharingWasActive = false;
            _sharingWasInteractable = false;
            _sharingWasOn = false;
        }

        /// <summary>Removes everything the War Map put on the map: the hidden vanilla widgets
        /// are shown again, this class's own objects are destroyed and its state is reset.</summary>
        public static void ShutdownUi()
        {
            RestoreUiState();
            // Only widgets this class hid itself are shown again. Something Valheim hid on its own
            // stays hidden.
            foreach (var go in _hiddenBorrowed)
                if (go != null && !go.activeSelf) go.SetActive(true);
            _hiddenBorrowed.Clear();
            var ownedRoots = new List<GameObject>();
            AddOwnedRoot(ownedRoots, _modes);
            AddOwnedRoot(ownedRoots, _overlay != null ? _overlay.gameObject : null);
            AddOwnedRoot(ownedRoots, _panel != null ? _panel.gameObject : null);
            AddOwnedRoot(ownedRoots, _raidPanel != null ? _raidPanel.gameObject : null);
            AddOwnedRoot(ownedRoots, _legend);
            AddOwnedRoot(ownedRoots, _hintPill);
            // Images that hold the generated ring and dot drop them before their objects are
            // destroyed. The sprites stay owned by ReleaseOwnedResources.
            foreach (GameObject root in ownedRoots)
                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                    if (ReferenceEquals(image.sprite, _ring) || ReferenceEquals(image.sprite, _dot))
                        image.sprite = null;
            // Only the outermost roots are destroyed; their children go with them.
            foreach (GameObject root in ownedRoots)
            {
                bool ownedByLarger = false;
                // A root under another owned root is left to go with it, so no object is destroyed
                // twice. The overlay is a child of the map picture, which is not owned, so it is
                // destroyed on its own.
                foreach (GameObject outer in ownedRoots)
                    if (!ReferenceEquals(root, outer) && root.transform.IsChildOf(outer.transform)) { ownedByLarger = true; break; }
                if (!ownedByLarger) UnityEngine.Object.Destroy(root);
            }
            _modes = null;
            _normalButton = null;
            _warButton = null;
            _overlay = null;
            _panel = null;
            _panelBody = null;
            _raidPanel = null;
            _legendScroll = null;
            _raidScroll = null;
            _panelScroll = null;
            _legendToggle = null;
            _mapExtras = null;
            _legendRows.Clear();
            _legend = null;
            _hintPill = null;
            _hintBar = null;
            _hintText = null;
            _hintShown = null;
            _padSwitch = null;
            _switchShown = null;
            _iconPanels = null;
            _sharingPanel = null;
            _panelsFor = null;
            _iconSources = null;
            _sharingLooked = false;
            _padPage = null;
            _markPool.Clear();
            _markPoolUsed = 0;
            _panelState = null;
            _panelRules = null;
            _panelTicks = false;
            _marks.Clear();
            _relicPins.Clear();
            _holdingPins.Clear();
            _raidPins.Clear();
            _hasPoint = false;
            _point = Vector3.zero;
            _hasWard = false;
            _wardUser = 0;
            _wardId = 0;
            _wardAllied = false;
            _hasOwn = false;
            _ownCamp = false;
            _focusRelic = null;
            _openLand.Clear();
            _openLandUntil = 0f;
            _openLandReady = 0f;
            _openLandAskedUntil = 0f;
            _radiusIndex = 0;
            _launchUid = 0;
            _nextRefresh = 0f;
            _stateTime = 0f;
            _nextWarning = 0f;
            _y = 0f;
            // Leaving War mode last means the next frame after a shutdown starts in Normal Map
            // mode.
            WarMode = false;
        }

        private static void AddOwnedRoot(List<GameObject> roots, GameObject root)
        {
            if (root != null && !roots.Exists(candidate => ReferenceEquals(candidate, root))) roots.Add(root);
        }

        /// <summary>Hides the containers of Valheim's pin selector icons while the War Map
        /// (or a bed respawn or Moshpit trip) uses the map, and the public-position
        /// container always; shows the icons' containers again otherwise.</summary>
        private static void VanillaPanels(Minimap map)
        {
            Transform sharingToggle = map.m_publicPosition != null ? map.m_publicPosition.transform : null;
            // The containers are searched for again when the map object changed, or when any found
            // container has since been destroyed.
            if (!ReferenceEquals(_panelsFor, map) || _iconPanels != null && _iconPanels.Exists(t => t == null))
            {
                _iconPanels = null;
                _sharingPanel = null;
                _iconSources = null;
                _sharingLooked = false;
                _panelsFor = map;
            }
            if (_iconSources == null)
            {
                var sources = new List<Transform>();
                foreach (var icon in new[] { map.m_selectedIcon0, map.m_selectedIcon1,
                             map.m_selectedIcon2, map.m_selectedIcon3,
                             map.m_selectedIcon4, map.m_selectedIconDeath,
                             map.m_selectedIconBoss,
                             map.m_selectedIconPing })
                    if (icon != null) sources.Add(icon.transform);
                _iconSources = sources.ToArray();
            }
            if (_iconPanels == null)
            {
                _iconPanels = new List<Transform>();
                foreach (Transform icon in _iconSources)
                {
                    Transform panel = Container(map, icon, sharingToggle);
                    // Several icons can share one container, so each container is listed once.
                    if (panel != null && !_iconPanels.Contains(panel)) _iconPanels.Add(panel);
                }
            }
            // The public-position container is searched for once per map. A search that found
            // nothing is not repeated every frame.
            if (_sharingPanel == null && sharingToggle != null && !_sharingLooked)
            {
                // The icon sources count as things to avoid, so the climb stops below any parent
                // shared with the pin icons and only the switch's own group is hidden.
                _sharingPanel = Container(map, sharingToggle, _iconSources);
                _sharingLooked = true;
            }
            foreach (Transform panel in _iconPanels)
                if (panel != null)
                {
                    if (WarMode || BedRespawn.Active || MoshpitTravel.Active) HideBorrowed(panel.gameObject);
                    else RestoreBorrowed(panel.gameObject);
                }
            // The public-position container is hidden in both modes. It is skipped when it is the
            // same container as an icon group, which the loop above already shows or hides by
            // mode.
            if (_sharingPanel != null && !_iconPanels.Contains(_sharingPanel))
                HideBorrowed(_sharingPanel.gameObject);
        }

        /// <summary>The container to move aside for a control: its ancestor just below the
        /// large map's root, or the nearest one whose parent also holds the map picture,
        /// Valheim's other map widgets, this class's own objects or anything to avoid.</summary>
        private static Transform Container(Minimap map, Transform start, params Transform[] avoid)
        {
            Transform largeRoot = map.m_largeRoot != null ? map.m_largeRoot.transform : null;
            // Anything outside the large map root, or the root itself, gets no container, so
            // nothing outside the map is ever hidden.
            if (largeRoot == null || !start.IsChildOf(largeRoot) || start == largeRoot) return null;
            var own = new List<Transform>
            {
                map.m_mapImageLarge != null ? map.m_mapImageLarge.transform : null,
                map.m_pinRootLarge, map.m_pinNameRootLarge,
                map.m_biomeNameLarge != null ? map.m_biomeNameLarge.transform : null,
                map.m_largeMarker,
                map.m_largeShipMarker,
                map.m_windMarker,
                map.m_gamepadCrosshair,
                map.m_sharedMapHint != null ? map.m_sharedMapHint.transform : null,
                (NameInputF?.GetValue(map) as Component)?.transform,
                _modes != null ? _modes.transform : null,
                _overlay, _panel != null ? _panel.transform : null,
                _raidPanel != null ? _raidPanel.transform : null,
                _legend != null ? _legend.transform : null,
                _hintPill != null ? _hintPill.transform : null,
            };
            if (avoid != null) own.AddRange(avoid);
            Transform holder = start;
            // The loop climbs while the parent is not the large root and holds none of the map
            // picture, Valheim's other widgets, this class's objects or the avoided transforms.
            // The result is the largest group that holds the start control alone.
            while (holder.parent != null && holder.parent != largeRoot
                   && !own.Any(k => k != null && k.IsChildOf(holder.parent)))
                holder = holder.parent;
            return holder;
        }

        /// <summary>Hides Valheim's own map hints while the War Map (or a bed respawn or
        /// Moshpit trip) uses the map, and shows the War Map's hint pill instead.</summary>
        private static void ShowHints(Minimap map)
        {
            if (map.m_hints != null)
            {
                foreach (var path in map.m_hints)
                    if (path != null)
                    {
                        if (WarMode || BedRespawn.Active || MoshpitTravel.Active) HideBorrowed(path);
                        else RestoreBorrowed(path);
                    }
            }
            // The hint pill is built once, after the vanilla hint bar it stands in for is found.
            if (_hintPill == null)
            {
                _hintBar = FindHintBar(map);
                BuildHint(map);
            }
            if (_hintBar != null)
            {
                if (WarMode || BedRespawn.Active || MoshpitTravel.Active) HideBorrowed(_hintBar.gameObject);
                else RestoreBorrowed(_hintBar.gameObject);
            }
            // During a bed respawn or Moshpit trip the pill shows only with the gamepad, which
            // needs the crosshair hint. Otherwise it shows only on the War Map.
            _hintPill.SetActive(BedRespawn.Active || MoshpitTravel.Active
                ? PadNav.Active
                : WarMode);
        }

        internal static void RefreshMapTools(Minimap map)
        {
            if (map == null) return;
            VanillaPanels(map);
            ShowHints(map);
            PadHints();
        }

        private static void HideBorrowed(GameObject go)
        {
            // Only objects that were active when hidden are tracked. RestoreBorrowed then
            // reactivates just those, so this class never shows something it did not hide.
            if (go == null || !go.activeSelf) return;
            _hiddenBorrowed.Add(go);
            go.SetActive(false);
        }

        private static void RestoreBorrowed(GameObject go)
        {
            if (go == null || !_hiddenBorrowed.Remove(go)) return;
            if (!go.activeSelf) go.SetActive(true);
        }
        private static Transform FindHintBar(Minimap map)
        {
            Transform largeRoot = map.m_largeRoot.transform;
            if (map.m_hints == null) return null;
            foreach (var path in map.m_hints)
            {
                Transform holder = path != null ? path.transform.parent : null;
                // The hint bar is the parent of a hint that is not the large root and holds
                // neither the map picture nor this class's own widgets. The first match is taken.
                if (holder == null || holder == largeRoot) continue;
                if (map.m_mapImageLarge != null && map.m_mapImageLarge.transform.IsChildOf(holder)) continue;
                if (_overlay != null && _overlay.IsChildOf(holder)) continue;
                if (_modes != null && _modes.transform.IsChildOf(holder)) continue;
                if (_panel != null && _panel.transform.IsChildOf(holder)) continue;
                return holder;
            }
            return null;
        }

        /// <summary>The War Map's hint pill along the bottom of the map, styled after the
        /// vanilla hint bar when it has one; the hints found are logged for diagnosis.</summary>
        private static void BuildHint(Minimap map)
        {
            Transform holder = map.m_largeRoot.transform;
            var pill = UiStyle.MakeBlock("ClanWars_WarHint", holder, new UnityEngine.Color(0f, 0f, 0f, 0.55f));
            // The pill sits over the map and takes no raycasts, so clicks under it reach the map.
            pill.raycastTarget = false; // it sits over the map, where it would otherwise block clicks
            var bar = _hintBar != null ? _hintBar.GetComponent<UnityEngine.UI.Image>() : null;
            // The pill takes the vanilla bar's sprite, type and colour only when that bar has a
            // sprite. Otherwise it keeps its plain 55% black.
            if (bar != null && bar.sprite != null)
            {
                pill.sprite = bar.sprite;
                pill.type = bar.type;
                pill.color = bar.color;
            }
            _hintPill = pill.gameObject;
            TextMeshProUGUI text = UiStyle.MakeText("Text", pill.rectTransform,
                "<color=#FFD37A>Left Click</color>   Select      <color=#FFD37A>Right Click</color>   Place Scout Destination",
                18, UiStyle.Parchment, align: TextAlignmentOptions.Center);
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            UiStyle.Stretch(text.rectTransform, 0f);
            _hintText = text;
            _hintShown = null;
            Vector2 size = text.GetPreferredValues(text.text);
            RectTransform r = pill.rectTransform;
            r.anchorMin = new Vector2(0.5f, 0f);
            r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.anchoredPosition = new Vector2(0f, 18f);
            // The pill is its text's width plus 44 px, at least 240 px. Its height is the text's
            // height (at least 22 px) plus 14 px. PadHints resizes it the same way when the text
            // changes.
            r.sizeDelta = new Vector2(Mathf.Max(size.x + 44f, 240f),
                                      Mathf.Max(size.y, 22f) + 14f);
            var described = new System.Text.StringBuilder();
            if (map.m_hints != null)
            {
                foreach (var path in map.m_hints)
                    if (path != null) described.Append(ClanWars.I18n.LocalizationRuntime.Diagnostic(
                        "diagnostic.map.hint",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["path"] = PathOf(path.transform, holder),
                        }));
            }
            Log.Debug(ClanWars.I18n.LocalizationRuntime.Diagnostic(
                "diagnostic.map.hints",
                new System.Collections.Generic.Dictionary<string, string>
                {
                    ["bar"] = _hintBar != null ? PathOf(_hintBar, holder)
                        : ClanWars.I18n.LocalizationRuntime.ByKey("diagnostic.object.none"),
                    ["hints"] = described.ToString(),
                }));
        }

        private static string PathOf(Transform t, Transform stop)
        {
            var names = new List<string>();
            for (; t != null && t != stop; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names.ToArray());
        }

        // -- Drawing ------------------------------------------------------------------

        /// <summary>The colour of a raided claim's ring: green for the clan's own ground,
        /// blue for an ally's, red for anyone else's.</summary>
        private static string ClaimVariant(ClanClient client, UiRaid raid)
        {
            SyncClan mine = client.MyClan();
            if (mine == null) return "red";
            if (raid.defenderTag == mine.tag) return "green";
            foreach (string id in mine.allies)
            {
                SyncClan ally = client.ClanById(id);
                if (ally != null && ally.tag == raid.defenderTag) return "blue";
            }
            return "red";
        }

        private static void RebuildOverlay()
        {
            // A rebuild reuses pooled images from the start of the pool. The mark lists and the
            // pin hit-test tables are emptied so clicks never match pins from the last pass.
            _markPoolUsed = 0;
            _marks.Clear();
            _holdingPins.Clear();
            _raidPins.Clear();
            try
            {
                DrawOverlay();
            }
            finally
            {
                // However far the drawing got, the pooled marks it did not use are hidden.
                PutAwaySpareMarks();
            }
        }

        /// <summary>Everything the War Map adds to the overlay, back to front.</summary>
        private static void DrawOverlay()
        {
            ClanClient client = ClanClient.Instance;
            var state = client.State;
            var markers = MapEvents.Collect(state, SinceState);

            // Relic search areas first, so nothing else is hidden behind them.
            foreach (var relic in state.relics)
            {
                RelicDef def = RelicDef.ByKey(relic.key);
                // Only relics with place 0 get a search area. Their radius comes from config, and
                // Circle keeps it at least 1 m.
                if (!relic.exists || def == null || relic.place != SyncRelic.InPit) continue;
                var at = new Vector3(relic.x, 0f, relic.z);
                Circle(() => at, Mathf.Max(1f, RelicConfig.Value("RelicSearchAreaRadius")), Painted, Area("cw_area_relic_white"));
            }

            // Claims, raids, ravens, caravans and the scout point are drawn only for a player in a
            // clan.
            if (!string.IsNullOrEmpty(state.clanId))
            {
                // One claim circle per Ward and per Outpost of the clan.
                foreach (var ward in state.ownWards)
                {
                    var at = new Vector3(ward.x, 0f, ward.z);
                    Circle(() => at, client.Rules.claimRadius, Painted, Area("cw_area_claim_green"));
                }
                foreach (var outpost in state.outposts)
                {
                    if (outpost.clanId != state.clanId) continue;
                    var at = new Vector3(outpost.x, 0f, outpost.z);
                    Circle(() => at, client.Rules.outpostRadius, Painted, Area("cw_area_claim_green"));
                }
                foreach (var r in state.raids.Where(r => r.state == SyncRaid.Active))
                {
                    var at = new Vector3(r.wardX, 0f, r.wardZ);
                    // Progress is a 0..1 share of the capture total. A total of zero shows an
                    // empty fill rather than dividing by zero.
                    float progress = r.captureTotal > 0f ? Mathf.Clamp01(r.captureProgress / r.captureTotal) : 0f;
                    Color colour = CaptureText.Colour(r);
                    // An outpost raid uses the outpost radii; a Ward raid uses the claim and
                    // capture radii.
                    float ringMetres = r.onOutpost ? client.Rules.outpostRadius : client.Rules.claimRadius;
                    float breachMetres = r.onOutpost ? client.Rules.outpostCaptureRadius : client.Rules.captureRadius;
                    Circle(() => at, ringMetres, Painted,
                           Area("cw_area_claim_" + ClaimVariant(client, r)));
                    // The capture zone's fill is drawn radially from the top, clockwise, by the
                    // progress share. Example: 30 of 120 seconds fills a quarter turn.
                    RectTransform fillArea = Circle(() => at, breachMetres,
                           WithAlpha(colour, 0.6f), Area("cw_area_fill"), Image.Type.Filled);
                    var fill = fillArea.GetComponent<Image>();
                    fill.fillMethod = Image.FillMethod.Radial360;
                    fill.fillOrigin = (int) Image.Origin360.Top;
                    fill.fillClockwise = true;
                    fill.fillAmount = progress;
                    // The capture zone's boundary over its progress fill.
                    Circle(() => at, breachMetres,
                        CaptureText.Stalled(r) ? Faded : Painted,
                        Area("cw_area_capture_" + CaptureText.Variant(r)));
                }

                foreach (var r in state.ravens.Where(r => r.state == SyncRaven.Flying))
                {
                    var from = new Vector3(r.originX, 0f, r.originZ);
                    var to = new Vector3(r.destX, 0f, r.destZ);
                    Line(() => from, () => to, WithAlpha(UiStyle.OwnClan, 0.85f));
                    // A raven with no radius of its own is drawn at the first configured radius.
                    Circle(() => to, r.radius > 0 ? r.radius : Radii(state)[0], Painted,
                           Area("cw_area_scout_green"));
                }
                // Caravans with state 2, or with no known route, get no line.
                foreach (var del in state.deliveries.Where(d => d.state != SyncDelivery.Done && d.routeKnown))
                {
                    var from = new Vector3(del.fromX, 0f, del.fromZ);
                    var to = new Vector3(del.toX, 0f, del.toZ);
                    // The caravan's current place is worked out from the state's age, so the split
                    // between faint and bright legs moves between state updates.
                    Vector3 now = MapEvents.CaravanPosition(del, SinceState);
                    // The leg already covered is faint, the road still ahead bright.
                    Line(() => from, () => now, WithAlpha(UiStyle.OwnClan, 0.35f));
                    Line(() => now, () => to, WithAlpha(UiStyle.OwnClan, 0.9f));
                }
                if (_hasPoint)
                {
                    Vector3 at = _point;
                    // The route drawn from whichever Ward the launch would fly from.
                    UiWard from = LaunchWard(at);
                    if (from != null)
                    {
                        var there = new Vector3(from.x, 0f, from.z);
                        Line(() => there, () => at, WithAlpha(UiStyle.OwnClan, 0.8f));
                    }
                    List<float> radii = Radii(state);
                    // The selected radius index is clamped to the list, which may have shrunk
                    // since it was chosen.
                    Circle(() => at, radii[Mathf.Clamp(_radiusIndex, 0, radii.Count - 1)], Painted,
                           Area("cw_area_selection_green"));
                }
            }

            // Open land for a new Ward, when asked: a claim-sized circle and a faint Ward pin
            // per free spot.
            if (OpenLandShown)
                foreach (var spot in _openLand)
                {
                    Vector3 at = spot;
                    Circle(() => at, client.Rules.claimRadius, UnityEngine.Color.white, Area("cw_area_openland"));
                    PinSprite(() => at, ClanArt.Pin("cw_pin_ward_white"), new UnityEngine.Color(1f, 1f, 1f, 0.45f), 39f, Vector2.zero);
                }

            // Pins sharing a spot are staggered (MapEvents.Offsets); where each one lands is
            // kept so a click can find it.
            Dictionary<MapMarker, Vector2> sets = MapEvents.Offsets(markers, PinPx);
            _relicPins.Clear();
            foreach (MapMarker m in markers)
            {
                Vector2 offset = sets.TryGetValue(m, out Vector2 o) ? o : Vector2.zero;
                if ((m.Type == MapMarkerType.RelicMilitary || m.Type == MapMarkerType.RelicEconomic)
                    && m.Id != null) _relicPins[m.Id] = offset;
                if (m.Type == MapMarkerType.Raid)
                    _raidPins[MapEvents.SpotKey(m.At())] = new Mark { at = m.At, offset = offset };
                else if (m.Id != null && (m.Type == MapMarkerType.OwnWard || m.Type == MapMarkerType.OwnOutpost
                         || m.Type == MapMarkerType.AlliedWard || m.Type == MapMarkerType.AlliedOutpost
                         || m.Type == MapMarkerType.EnemyWard || m.Type == MapMarkerType.EnemyOutpost))
                    _holdingPins[m.Id] = new Mark { at = m.At, offset = offset };
            }

            // A selection ring behind whatever was clicked open.
            if (_hasWard)
            {
                UiRaidTarget t = (_wardAllied ? state.alliedWards : state.raidTargets)
                    .FirstOrDefault(w => w.wardUser == _wardUser && w.wardId == _wardId);
                if (t != null)
                {
                    var at = new Vector3(t.x, 0f, t.z);
                    // The ring is a fixed 67.6 px, whatever the zoom.
                    Ring(() => at, 67.6f, Painted);
                }
            }
            if (_hasOwn)
            {
                if (OwnPosition(state, out Vector3 own))
                    Ring(() => own, 67.6f, Painted);
            }
            // The pins themselves, over everything else.
            foreach (MapMarker m in markers)
            {
                Vector2 offset = sets.TryGetValue(m, out Vector2 o) ? o : Vector2.zero;
                Pin(m, offset);
            }
            if (_focusRelic != null)
            {
                UiRelic relic = state.relics.Find(r => r.key == _focusRelic && r.exists);
                if (relic != null)
                {
                    var at = new Vector3(relic.x, 0f, relic.z);
                    _relicPins.TryGetValue(relic.key, out Vector2 hangs);
                    // The relic's ring follows the relic pin's stagger offset, so it circles where
                    // the pin was drawn.
                    Ring(() => at, 61.1f, Painted, hangs);
                }
            }

            if (!string.IsNullOrEmpty(state.clanId) && _hasPoint)
            {
                Vector3 point = _point;
                PinSprite(() => point, ClanArt.Pin("cw_pin_raven_white"), UnityEngine.Color.white, 31.2f, Vector2.zero);
            }
        }

        /// <summary>A marker's pin, its clan emblem over the pin's upper right when it has
        /// one, and its overlay icon when it has one.</summary>
        private static void Pin(MapMarker m, Vector2 offset)
        {
            // A pin's size is PinPx (26) times the marker's scale. Example: scale 1.5 gives 39 px.
            float pin = PinPx * m.Def.Scale;
            PinSprite(m.At, m.Icon, new UnityEngine.Color(1f, 1f, 1f, m.Dim), pin, offset);
            Sprite letters = ClanWars.Model.ClanEmblems.IsEmblem(m.EmblemId)
                ? ClanArt.LoadSprite("emblems/cw_emblem_" + ClanWars.Model.ClanEmblems.KeyOf(m.EmblemId) + ".png")
                : null;
            if (letters != null)
            {
                // The emblem in the clan's colour, lightened towards white.
                UnityEngine.Color tinted = UnityEngine.Color.Lerp(
                    ClanWars.Model.ClanColours.Of(m.EmblemColour, UnityEngine.Color.white),
                    UnityEngine.Color.white, 0.3f);
                PinSprite(m.At, letters, new UnityEngine.Color(tinted.r, tinted.g, tinted.b, m.Dim),
                          pin * 0.6f, offset + new Vector2(pin * 0.42f, pin * 0.36f));
            }
            string over = MapMarkerDef.OverlayIcon(m.Overlay);
            if (over == null) return;
            RectTransform rt = NewMark("Overlay", ClanArt.Pin(over), UnityEngine.Color.white, Image.Type.Simple, true, 1f);
            // The overlay icon is 1.75 times the pin, about 45.5 px on a 26 px pin, centred on the
            // same offset.
            SizeMark(rt, pin * 1.75f);
            _marks.Add(new Mark { rt = rt, at = m.At, offset = offset });
        }
        /// <summary>A sprite pin at a world point, a fixed number of pixels across.</summary>
        private static void PinSprite(Func<Vector3> at, Sprite sprite, UnityEngine.Color tint, float px, Vector2 offset)
        {
            RectTransform rt = NewMark("Pin", sprite, tint, Image.Type.Simple, true, 1f);
            SizeMark(rt, px);
            _marks.Add(new Mark { rt = rt, at = at, offset = offset });
        }

        /// <summary>Sizes a marker to a square of the given pixels, only when it changed.</summary>
        private static void SizeMark(RectTransform rt, float px)
        {
            var side = new Vector2(px, px);
            if (rt.sizeDelta != side) rt.sizeDelta = side;
        }

        private static void PlaceMarks(Minimap map)
        {
            foreach (Mark m in _marks)
            {
                if (m.rt == null) continue;
                Vector2 start = Gui(map, m.at());
                if (m.to != null)
                {
                    Vector2 end = Gui(map, m.to());
                    // A line mark is centred between its ends, as long as their distance and 7 px
                    // thick, and turned to their angle. Its pivot is its centre, so rotation keeps
                    // both ends in place.
                    Vector2 d = end - start;
                    m.rt.anchoredPosition = (start + end) * 0.5f;
                    m.rt.sizeDelta = new Vector2(d.magnitude, 7f);
                    m.rt.localRotation = UnityEngine.Quaternion.Euler(
                        0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                }
                else
                {
                    // Pins and rings keep their fixed pixel size. Only circles are resized from
                    // their world radius.
                    m.rt.anchoredPosition = start + m.offset;
                    if (m.worldRadius > 0f)
                    {
                        // A circle's diameter is its world radius measured on the picture.
                        Vector2 edge = Gui(map, m.at() + new Vector3(m.worldRadius, 0f, 0f));
                        float diameter = (edge - start).magnitude * 2f;
                        m.rt.sizeDelta = new Vector2(diameter, diameter);
                    }
                }
            }
        }

        private static Vector2 Gui(Minimap map, Vector3 world)
        {
            return GuiPos(map, world, map.m_mapImageLarge);
        }

        private static Vector3? NearestOwnWard(Vector3 point)
        {
            Vector3? near = null;
            float nearest = float.MaxValue;
            foreach (var w in ClanClient.Instance.State.ownWards)
            {
                var pos = new Vector3(w.x, 0f, w.z);
                float d = (pos - point).sqrMagnitude;
                if (d < nearest) { nearest = d; near = pos; }
            }
            return near;
        }

        /// <summary>The next marker image from the pool, or a new one on the overlay, set to
        /// the given sprite and look; properties are only assigned when they change.</summary>
        private static RectTransform NewMark(string name, Sprite sprite, UnityEngine.Color colour,
            Image.Type type = Image.Type.Simple, bool preserveAspect = false, float pixelsPerUnit = 1f)
        {
            KeptMark kept = null;
            // Pool entries whose image was destroyed, or that no longer sit on the current overlay
            // (after a rebuild of the map), are dropped in place. The next entry is then tried at
            // the same index.
            while (_markPoolUsed < _markPool.Count)
            {
                kept = _markPool[_markPoolUsed];
                if (kept.rt != null && kept.image != null && kept.rt.parent == _overlay)
                    break;
                if (kept.rt != null) UnityEngine.Object.Destroy(kept.rt.gameObject);
                _markPool.RemoveAt(_markPoolUsed);
                kept = null;
            }
            if (kept == null)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Image));
                var rt0 = (RectTransform) go.transform;
                rt0.SetParent(_overlay, false);
                // Anchors at the overlay's lower-left corner mean anchoredPosition is measured
                // from it, matching the GUI positions PlaceMarks gets.
                rt0.anchorMin = rt0.anchorMax = Vector2.zero;
                rt0.pivot = new Vector2(0.5f, 0.5f);
                kept = new KeptMark { rt = rt0, image = go.GetComponent<Image>() };
                kept.image.raycastTarget = false;
                _markPool.Add(kept);
            }
            _markPoolUsed++;
            RectTransform rt = kept.rt;
            if (!rt.gameObject.activeSelf) rt.gameObject.SetActive(true);
            // A pooled image may have been a route line last pass, so its rotation is reset. Its
            // size is set by the caller or PlaceMarks.
            if (rt.localRotation != UnityEngine.Quaternion.identity) rt.localRotation = UnityEngine.Quaternion.identity;
            Image image = kept.image;
            // Image properties are set only when they differ, because assigning them marks the
            // graphic dirty even with the same value.
            if (image.sprite != sprite) image.sprite = sprite;
            if (image.color != colour) image.color = colour;
            if (image.type != type) image.type = type;
            if (image.preserveAspect != preserveAspect) image.preserveAspect = preserveAspect;
            if (!Mathf.Approximately(image.pixelsPerUnitMultiplier, pixelsPerUnit)) image.pixelsPerUnitMultiplier = pixelsPerUnit;
            return rt;
        }

        /// <summary>Hides the pooled marks the last rebuild did not use.</summary>
        private static void PutAwaySpareMarks()
        {
            // Unused pool entries are hidden, not destroyed, so the next rebuild can take them
            // back.
            for (int i = _markPoolUsed; i < _markPool.Count; i++)
            {
                var kept = _markPool[i];
                if (kept.rt != null && kept.rt.gameObject.activeSelf) kept.rt.gameObject.SetActive(false);
            }
        }

        /// <summary>A selection ring, a fixed number of pixels across.</summary>
        private static void Ring(Func<Vector3> at, float px, UnityEngine.Color colour, Vector2 offset = default(Vector2))
        {
            RectTransform rt = NewMark("Ring", Area("cw_area_selection_white"), colour, Image.Type.Simple, false, 1f);
            SizeMark(rt, px);
            _marks.Add(new Mark { rt = rt, at = at, offset = offset });
        }

        /// <summary>A circle at its radius in metres, at least one, sized on the picture as
        /// the map is panned and zoomed.</summary>
        private static RectTransform Circle(Func<Vector3> at, float metres, UnityEngine.Color colour,
            Sprite sprite = null, Image.Type type = Image.Type.Simple)
        {
            RectTransform rt = NewMark("Radius", sprite ?? RingSprite(), colour, type, false, 1f);
            // The world radius is at least 1 m. PlaceMarks treats a zero radius as a fixed-size
            // mark, so a zero here would leave a circle unsized.
            _marks.Add(new Mark { rt = rt, at = at, worldRadius = Mathf.Max(1f, metres) });
            return rt;
        }

        /// <summary>A dashed route between two world points.</summary>
        private static void Line(Func<Vector3> from, Func<Vector3> to, UnityEngine.Color colour)
        {
            // The dash sprite is tiled at 4 pixels per unit along the line's length.
            RectTransform rt = NewMark("Route", Area("cw_route_dash"), colour, Image.Type.Tiled, false, 4f);
            _marks.Add(new Mark { rt = rt, at = from, to = to });
        }

        private static UnityEngine.Color WithAlpha(UnityEngine.Color c, float a)
        {
            return new UnityEngine.Color(c.r, c.g, c.b, a);
        }

        /// <summary>The generated ring sprite, made once.</summary>
        private static Sprite RingSprite()
        {
            return _ring != null
                ? _ring
                : _ring = Circle(true);
        }

        /// <summary>The generated dot sprite, made once.</summary>
        private static Sprite DotSprite()
        {
            return _dot != null ? _dot : _dot = Circle(false);
        }

        /// <summary>Draws a white circle sprite: a filled disc, or a thin ring with a faint
        /// fill.</summary>
        private static Sprite Circle(bool ring)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // The centre is at 63.5, the middle between pixels 63 and 64, so the disc is symmetric
            // on a 128 px texture.
            float half = size / 2f - .5f;
            var pixels = new UnityEngine.Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - half) * (x - half) + (y - half) * (y - half)) / half;
                    // r is the distance from the centre as a share of 63.5 px. The ring is solid
                    // beyond 0.955 (the outer 2.9 px or so) with a 7% fill inside. The dot is
                    // solid out to the edge. Everything past r = 1 is transparent.
                    float a = r > 1f ? 0f : (ring ? (r > 0.955f ? 1f : 0.07f) : 1f);
                    pixels[y * size + x] = new UnityEngine.Color32(255, 255, 255, (byte) (a * 255f));
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new UnityEngine.Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Destroys the generated sprites and their textures.</summary>
        public static void ReleaseOwnedResources()
        {
            ReleaseOwned(ref _ring);
            ReleaseOwned(ref _dot);
        }

        private static void ReleaseOwned(ref Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D texture = sprite.texture;
            UnityEngine.Object.Destroy(sprite);
            // Sprite.Create does not take ownership of the texture, so the texture is destroyed
            // along with the sprite.
            if (texture != null) UnityEngine.Object.Destroy(texture);
            sprite = null;
        }

        // -- Panel ---------------------------------------------------------------------

        private static bool PanelStale()
        {
            // Any countdown on screen means the text changes every second, so the panel is rebuilt
            // on each refresh.
            if (_panelTicks) return true; // a countdown on screen is always rebuilt
            ClanClient client = ClanClient.Instance;
            // The state and rules are compared by reference: a new state object from the server
            // always counts as a change, even if it holds equal data.
            return !ReferenceEquals(client.State, _panelState) || !client.HasClanTable
                   || !ReferenceEquals(client.Rules, _panelRules);
        }

        private static void RebuildPanel()
        {
            ClanClient client = ClanClient.Instance;
            ClanStateView state = client.State;
            SyncConfig rules = client.HasClanTable ? client.Rules : null;
            // The panel is marked as built from nothing until both bodies are done. If building
            // throws, PanelStale sees a mismatch and the next refresh tries again.
            _panelState = null;
            // A section that shows a countdown sets this again while building. It makes PanelStale
            // rebuild every refresh.
            _panelTicks = false;
            RebuildPanelBody(_panelScroll, BuildPanel);
            _panel.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Clamp(_y + 36f, 260f, PanelH));
            // RebuildPanelBody points _panelBody at the raids panel's body. The clan panel's body
            // is held here and put back below, so later clicks that rebuild rows go to the right
            // panel.
            RectTransform clanPanelBody = _panelBody;
            RebuildPanelBody(_raidScroll, BuildActiveRaids);
            // The raids panel is between 80 and PanelW (330) tall. PanelW is used as a height
            // here, which keeps that panel square at most.
            float raidHeight = Mathf.Clamp(_y + 32f, 80f, PanelW);
            _raidPanel.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical, raidHeight);
            _panelBody = clanPanelBody;
            _panelState = state;
            // Rules are recorded as null when the clan table has not arrived. PanelStale reports a
            // rebuild as long as HasClanTable is false.
            _panelRules = rules;
        }

        /// <summary>A panel's contents, rebuilt into a fresh body with the scroll position
        /// kept; the old body is reused when the new one copies onto it, else destroyed.</summary>
        private static void RebuildPanelBody(ScrollRect scroll, Action build)
        {
            RectTransform oldBody = scroll.content;
            // This is the old scroll offset, read before the body is swapped, so the rebuilt panel
            // opens at the same place.
            float keptPosition = oldBody.anchoredPosition.y;
            // The row helpers (Text, Button, Choice, Picture) all build into _panelBody and lay
            // out from _y, so both are pointed at the fresh body before build() runs.
            _panelBody = UiStyle.MakeRect("Body", scroll.viewport);
            UiStyle.Place(_panelBody, 0f, 0f, PanelW - 32f, 1f);
            _y = 0f;
            build();

            // The body is at least as tall as the viewport. Example: rows ending at 200 in a 568
            // viewport give a 568 body, so nothing scrolls.
            float bodyHeight = Mathf.Max(_y + 4f, scroll.viewport.rect.height);
            // The kept offset is clamped to the new room. Example: offset 500 with a 900 body in a
            // 568 viewport becomes min(500, 332) = 332.
            float keep = Mathf.Clamp(keptPosition, 0f, Mathf.Max(0f, bodyHeight - scroll.viewport.rect.height));
            UiStyle.Place(_panelBody, 0f, -keep, PanelW - 32f, bodyHeight);
            // When UiReconcile.TryCopy manages to carry the new rows onto the old body, the old
            // body stays in the scroller and the fresh one is thrown away at once. Keeping the old
            // body holds its scroll position and any gamepad selection inside it. DestroyImmediate
            // is used so the discarded copy never lingers for a frame under the same viewport.
            if (UiReconcile.TryCopy(oldBody, _panelBody))
            {
                UnityEngine.Object.DestroyImmediate(_panelBody.gameObject);
                _panelBody = oldBody;
            }
            else UnityEngine.Object.Destroy(oldBody.gameObject);
            scroll.content = _panelBody;
        }

        private static void BuildPanel()
        {
            ClanClient client = ClanClient.Instance;
            ClanStateView state = client.State;
            Text("WAR MAP", 20, UiStyle.Gold, 30f);
            // With no Ward yet, the player can ask where there is open land.
            if (state.ownWards == null || state.ownWards.Count == 0)
            {
                Text("OPEN LAND", 15, UiStyle.Gold, 24f);
                float now = UnityEngine.Time.realtimeSinceStartup;
                float remainingCooldown = _openLandReady - now;
                // A running cooldown or a pending request counts as a countdown, so the button's
                // label and state refresh every second.
                if (remainingCooldown > 0f || now < _openLandAskedUntil) _panelTicks = true;
                Button find = Button("Find open land", remainingCooldown <= 0f
                    && now >= _openLandAskedUntil, () =>
                {
                    ClanClient.Instance.Command("open_land");
                    // After a request the button stays off for 5 s, or until the answer arrives
                    // and OnOpenLand clears the lock.
                    _openLandAskedUntil = UnityEngine.Time.realtimeSinceStartup + 5f;
                    _nextRefresh = 0f;
                });
                // The label shows the whole seconds left, rounded up, so it never reads zero while
                // still locked.
                if (remainingCooldown > 0f) ClanWars.I18n.LocalizationRuntime.SetFormattedText(
                    find.GetComponentInChildren<TMP_Text>(true), "ui.warmap.find_open_land_wait", "Find open land ({time})",
                    new System.Collections.Generic.Dictionary<string, string>
                        { {
                            "time", ClanWars.I18n.LocalizationRuntime.Duration(
                                UnityEngine.Mathf.Ceil(remainingCooldown)) } });
                _y += 10f;
            }
            if (string.IsNullOrEmpty(state.clanId))
            {
                Text("Join a clan to use the War Map.", 14, UiStyle.Dim, 24f);
                return;
            }

            bool officer = client.MyRankAtLeast(ClanRank.Officer);
            // The state's age, used to count the server's second counts down
            // between updates.
            float sinceState = SinceState;

            Text("SCOUT RAVENS", 15, UiStyle.Gold, 24f);
            foreach (var r in state.ravens)
            {
                string status;
                if (r.state == SyncRaven.Flying)
                {
                    _panelTicks = true;
                    // A scouting raven's time left is the server's value minus the state's age,
                    // floored at zero.
                    status = "<color=#7FD8FF>Scouting</color>  "
                             + ClanServer.FormatSeconds((long) Mathf.Max(0f, r.secondsLeft - sinceState)) + " remaining";
                }
                else if (r.state == 2)
                    status = "Available  <color=#9A8C74>(back: "
                             + (r.found == 0 ? "nothing found" : r.found + " discovered") + ")</color>";
                else status = "Available";
                Text("Raven " + ClanServer.Roman(r.slot) + "   " + status, 14, UiStyle.Parchment, 22f);
            }
            _y += 10f;

            // Only one section shows, in this order: a relic, then an own holding, then an allied
            // Ward, then an enemy Ward, then a scout point.
            if (_focusRelic != null) { RelicSection(state); return; }
            if (_hasOwn) { OwnSection(state); return; }
            if (_hasWard && _wardAllied) { AlliedSection(state); return; }
            if (_hasWard)
            {
                // When the server reserves the first raid for leaders, only the leader may start
                // it; otherwise officers and up may.
                bool leaderLock = state.firstRaidLeaderOnly;
                bool mayRaid = leaderLock
                    ? client.MyRankAtLeast(ClanRank.Leader)
                    : officer;
                WardSection(state, mayRaid, leaderLock);
                return;
            }
            if (_hasPoint) { PointSection(state, officer); return; }

            Text(state.raidTargets.Count > 0
                    ? "Right-click the map to pick a place to scout, or click an enemy base or camp to see its raid status."
                    : "Right-click the map to pick a place to scout.", 13, UiStyle.Dim, 40f);
        }

        /// <summary>The raids under way: who is attacking whom, the time left, and the
        /// capture progress or camp shield.</summary>
        private static void BuildActiveRaids()
        {
            ClanClient client = ClanClient.Instance;
            ClanStateView state = client.State;
            float sinceState = SinceState;
            foreach (var raid in state.raids.Where(r => r.state == SyncRaid.Active))
            {
                _panelTicks = true;
                _y += 10f;
                Text("RAID UNDER WAY", 15, UiStyle.Rival, 24f);
                Text(client.DecoratedTag(raid.attackerTag) + " attacking " + client.DecoratedTag(raid.defenderTag), 14, UiStyle.Parchment, 22f);
                Text("Raid Time Remaining: " + ClanServer.FormatSeconds((long) Mathf.Max(0f, raid.secondsLeft - sinceState)), 14, UiStyle.Parchment, 22f);
                float progress = raid.captureTotal > 0f ? Mathf.Clamp01(raid.captureProgress / raid.captureTotal) : 0f;
                // A camp shield that still has time left replaces the capture line.
                long shieldLeft = (long) Mathf.Max(0f, raid.shieldSecondsLeft - sinceState);
                if (shieldLeft > 0L) Text("Camp shielded: " + ClanServer.FormatSeconds(shieldLeft)
                    + " remaining", 14, UiStyle.Allied, 22f);
                else Text((raid.onOutpost ? "Flag Capture: " : "Ward Capture: ")
                    + Mathf.RoundToInt(progress * 100f) + "%  -  "
                    + CaptureText.Label(raid), 14, CaptureText.Colour(raid), 22f);
                if (raid.countsVisible)
                    Text("Attackers: " + raid.attackers + " | Defenders: " + raid.defenders, 13, UiStyle.Dim, 20f);
            }
        }

        private static void RelicSection(ClanStateView state)
        {
            UiRelic relic = state.relics.Find(r => r.key == _focusRelic && r.exists);
            RelicDef def = RelicDef.ByKey(_focusRelic);
            // A relic that is gone or has no definition closes its section. The panel shows only
            // the ravens this once and the default text from the next rebuild.
            if (relic == null || def == null) { _focusRelic = null; return; }

            Sprite picture = ClanArt.RelicIcon(def.Key);
            float top = _y;
            if (picture != null) Picture(picture, PanelW - 104f, _y, 72f);
            // The title column leaves room for the 72 px picture and a 12 px gap at the right: 330
            // − 32 − 84 = 214 px.
            float textWidth = PanelW - 32f - (picture != null ? 84f : 0f);
            Text(def.Name, 16, def.Category == RelicCategory.Military ? MapEvents.RelicMilitary : MapEvents.RelicEconomic, 26f, width: textWidth);
            Text("Odin-Sent " + def.Category + " Relic", 14, UiStyle.Parchment, 22f, width: textWidth);
            // The text beside the picture may be shorter than the picture, so the next row goes at
            // least 76 px below the section's top.
            if (picture != null) _y = Mathf.Max(_y, top + 76f);
            string effect = RelicItems.EffectLines(def);
            if (!string.IsNullOrEmpty(effect))
            {
                _y += 4f;
                // The effect box starts at 21 px per line plus 16, before Text grows it to the
                // wrapped height.
                Text(effect, 13, UiStyle.Parchment, 21f * effect.Split('\n').Length + 16f);
            }

            Text("Source: " + RelicText.Boss(relic.sourceBoss), 13, UiStyle.Dim, 20f);
            Text(RelicText.Where(relic), 14, UiStyle.Parchment, 22f);
            if (relic.place == SyncRelic.InPit)
            {
                _panelTicks = true;
                Text("Protection Remaining: "
                         + RelicTime.Clock((long) Mathf.Max(0f, relic.protectionLeft - SinceState)), 14, UiStyle.Gold, 22f);
            }
            Text("Every relic is shown to everyone, on the War Map and the minimap.", 12, UiStyle.Dim, 36f);
        }

        /// <summary>Opens the War Map on a relic, with its panel.</summary>
        public static void FocusRelic(string key)
        {
            UiRelic relic = ClanClient.Instance.State.relics.Find(r => r.key == key && r.exists);
            Minimap map = Minimap.instance;
            if (relic == null || map == null) return;
            _focusRelic = key;
            _hasWard = false;
            _hasOwn = false;
            _hasPoint = false;
            SetMode(true);
            map.ShowPointOnMap(new Vector3(relic.x, 0f, relic.z));
            _nextRefresh = 0f;
        }

        /// <summary>Opens the War Map on an enemy or allied Ward, with its panel.</summary>
        public static void FocusWard(long wardUser, uint wardId)
        {
            ClanStateView state = ClanClient.Instance.State;
            UiRaidTarget enemy = state.raidTargets.FirstOrDefault(t => t.wardUser == wardUser && t.wardId == wardId);
            UiRaidTarget target = enemy ??
                         state.alliedWards.FirstOrDefault(t => t.wardUser == wardUser && t.wardId == wardId);
            Minimap map = Minimap.instance;
            if (target == null || map == null) return;
            _focusRelic = null;
            _hasOwn = false;
            _hasWard = true;
            _wardUser = wardUser;
            _wardId = wardId;
            _wardAllied = enemy == null;
            _hasPoint = false;
            SetMode(true);
            map.ShowPointOnMap(new Vector3(target.x, 0f, target.z));
            _nextRefresh = 0f;
        }

        /// <summary>Opens the War Map on one of the clan's own Wards or outposts, with its
        /// panel.</summary>
        public static void FocusOwn(long user, uint id, bool camp)
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            _wardUser = user;
            _wardId = id;
            _ownCamp = camp;
            // Nothing opens if that own place is not in the state.
            if (!OwnPosition(ClanClient.Instance.State, out Vector3 at)) return;
            _focusRelic = null;
            _hasWard = false;
            _hasOwn = true;
            _hasPoint = false;
            SetMode(true);
            map.ShowPointOnMap(at);
            _nextRefresh = 0f;
        }

        /// <summary>Where the clicked-open place of the clan's own sits, or false once it is
        /// gone.</summary>
        private static bool OwnPosition(ClanStateView state, out Vector3 at)
        {
            at = Vector3.zero;
            if (_ownCamp)
            {
                SyncOutpost o = state.outposts.FirstOrDefault(c => c.clanId == state.clanId
                                && c.flagUser == _wardUser && c.flagId == _wardId);
                if (o == null) return false;
                at = new Vector3(o.x, 0f, o.z);
                return true;
            }
            UiWard w = state.ownWards.FirstOrDefault(m => m.wardUser == _wardUser && m.wardId == _wardId);
            if (w == null) return false;
            at = new Vector3(w.x, 0f, w.z);
            return true;
        }

        private static void PointSection(ClanStateView state, bool officer)
        {
            Text("Selected Scout Location", 15, UiStyle.Gold, 24f);
            Text(Mathf.RoundToInt(_point.x) + ", " + Mathf.RoundToInt(_point.z), 13, UiStyle.Dim, 20f);

            UiWard ward = LaunchWard(_point);
            if (ward == null)
            {
                Text("<color=#FF6060>Your clan has no Ward. Scout Ravens fly from your Wards.</color>", 13, UiStyle.Dim, 40f);
                return;
            }
            // The Ward button is clickable only when there is more than one Ward to cycle to.
            TMP_Text wardLabel = Button("", state.ownWards.Count > 1, () =>
            {
                // Cycles the launch Ward through the clan's own.
                int at = state.ownWards.FindIndex(m => m.uid == ward.uid);
                // The next Ward is taken after the one now shown, wrapping round. If the shown
                // Ward is no longer listed, FindIndex gives −1 and the cycle starts at the first.
                _launchUid = state.ownWards[(at + 1) % state.ownWards.Count].uid;
                _nextRefresh = 0f;
            }).GetComponentInChildren<TMP_Text>(true);
            if (string.IsNullOrEmpty(ward.name))
                ClanWars.I18n.LocalizationRuntime.SetFormattedText(wardLabel,
                    "ui.warmap.from_unnamed_ward", "From: Clan Ward",
                    new System.Collections.Generic.Dictionary<string, string>());
            else ClanWars.I18n.LocalizationRuntime.SetFormattedText(wardLabel, "ui.warmap.from",
                "From: {ward}", new System.Collections.Generic.Dictionary<string, string>
                    {{ "ward", ward.name }});

            List<float> radii = Radii(state);
            // The index is clamped here and kept, in case the configured list got shorter.
            _radiusIndex = Mathf.Clamp(_radiusIndex, 0, radii.Count - 1);
            Text("Scout radius", 13, UiStyle.Dim, 20f);
            Choice(radii.Select(r => Km(r)).ToList(), _radiusIndex, i =>
            {
                _radiusIndex = i;
                _nextRefresh = 0f;
            });

            // The spot is rounded to whole metres, the same values the raven command sends, so the
            // distance and cost shown match what is asked for.
            var spot = new Vector3(Mathf.Round(_point.x), 0f, Mathf.Round(_point.z));
            float distance = Vector3.Distance(new Vector3(ward.x, 0f, ward.z), spot);
            int cost = FeatherCost(state, distance, _radiusIndex);
            bool affordable = ward.feathers >= cost;
            Text("Distance: " + Km(distance) + "    Round trip: "
                    + ClanServer.FormatSeconds(Mathf.Max(10f, 2f * distance / 1000f * state.ravenSecondsPerKm)), 14, UiStyle.Parchment, 22f);
            Text("Cost: " + cost + " " + state.ravenFeatherItem + "    <color=" + (affordable ? "#7CFC00" : "#FF6060") + ">"
                    + ward.feathers + " in this Ward</color>", 14, UiStyle.Parchment, 22f);
            // Every raven not in state 1 counts as free, including those just back.
            int freeSlots = state.ravens.Count(r => r.state != SyncRaven.Flying);
            Text("Ravens Available: " + freeSlots + " / " + state.ravenSlots, 14, UiStyle.Parchment, 24f);

            // Sending needs an officer, a free raven and enough feathers in the launch Ward.
            bool canSend = officer && freeSlots > 0 && affordable;
            Button("Send Scout Raven", canSend, () =>
            {
                // The slot is picked again when clicked, from the state the panel was built with.
                UiRaven free = state.ravens.FirstOrDefault(r => r.state != SyncRaven.Flying);
                if (free == null) return;
                ClanClient.Instance.Command("raven", free.slot.ToString(CultureInfo.InvariantCulture),
                    spot.x.ToString("F0", CultureInfo.InvariantCulture),
                    spot.z.ToString("F0", CultureInfo.InvariantCulture),
                    _radiusIndex.ToString(CultureInfo.InvariantCulture),
                    ward.uid.ToString(CultureInfo.InvariantCulture));
                // The point is cleared after sending, so the panel goes back to its default text.
                _hasPoint = false;
                _nextRefresh = 0f;
            });
            if (!officer) Text("Only officers and the leader can send Ravens.", 12, UiStyle.Dim, 20f);
            else if (!affordable)
                Text("Put " + state.ravenFeatherItem + " in the Ward's store: use the Ward to open it. It takes nothing else.",
                    12, UiStyle.Dim, 36f);
        }

        /// <summary>The Ward the next launch would be flown from: the one the player has
        /// picked, or the clan's own Ward nearest the point.</summary>
        private static UiWard LaunchWard(Vector3 point)
        {
            List<UiWard> own = ClanClient.Instance.State.ownWards;
            // A picked Ward that is no longer the clan's falls back to the nearest one. With no
            // Wards at all the result is null.
            UiWard chosen = _launchUid != 0 ? own.FirstOrDefault(w => w.uid == _launchUid) : null;
            return chosen ?? own.OrderBy(w => (new Vector3(w.x, 0f, w.z) - point).sqrMagnitude)
                .FirstOrDefault();
        }

        // -- Radii and costs -------------------------------------------------------------

        private static List<float> Radii(ClanStateView state)
        {
            List<float> radii = ModConfig.Floats(state.ravenRadii).FindAll(v => v > 0f);
            // A list that is empty or holds no positive values falls back to a single 250 m
            // radius, so Radii(...)[0] is always valid.
            if (radii.Count == 0) radii.Add(250f);
            return radii;
        }

        private static int FeatherCost(ClanStateView state, float distance, int radiusIndex)
        {
            // A per-km price of zero or less makes scouting free.
            if (state.ravenFeathersPerKm <= 0f) return 0;
            float multiplier = CostMultiplier(state.ravenCostMultipliers, radiusIndex);
            // The cost is rounded up and is at least one feather. Example: 5 per km over 1200 m at
            // ×1.5 gives ceil(9.0) = 9.
            return Mathf.Max(1, Mathf.CeilToInt(state.ravenFeathersPerKm * distance / 1000f * multiplier));
        }

        /// <summary>The cost multiplier for a scout range: the configured factor for that
        /// range (the last one past the end), or 1 when none is configured.</summary>
        internal static float CostMultiplier(string multipliers, int radiusIndex)
        {
            List<float> list = ModConfig.Floats(multipliers);
            if (list.Count == 0) return 1f;
            // An index past the list uses the last factor. Negative factors count as zero, though
            // FeatherCost still charges at least one.
            return Mathf.Max(0f, list[Mathf.Clamp(radiusIndex, 0, list.Count - 1)]);
        }

        private static void Choice(List<string> labels, int selected, Action<int> pick)
        {
            // The buttons split the row with 6 px gaps. Example: three labels give (298 − 12) / 3
            // ≈ 95.3 px each.
            float width = (PanelW - 32f - (labels.Count - 1) * 6f) / Mathf.Max(1, labels.Count);
            for (int i = 0; i < labels.Count; i++)
            {
                int index = i;
                Button button = UiStyle.MakeButton("C_" + i, _panelBody, labels[i], width, 30f,
                    () => pick(index), i == selected ? UiStyle.Gold : UiStyle.Dim);
                string[] figure = labels[i].Split(' ');
                // A label of the form "number unit", with unit m or km, is re-set through the
                // number format so it follows the player's language.
                if (figure.Length == 2 && (figure[1] == "m" || figure[1] == "km"))
                    ClanWars.I18n.LocalizationRuntime.SetFormattedText(button.GetComponentInChildren<TMP_Text>(true),
                        figure[1] == "km" ? "ui.format.kilometres" : "ui.format.metres", "{number} " + figure[1],
                        new System.Collections.Generic.Dictionary<string, string> { ["number"] = figure[0] });
                UiStyle.Place(button.GetComponent<RectTransform>(), i * (width + 6f), _y + 2f, width, 30f);
            }
            _y += 38f;
        }

        private static void OwnSection(ClanStateView state)
        {
            SyncClan own = ClanClient.Instance.MyClan();
            string tag = own != null ? ClanClient.Instance.DecoratedTag(own.tag) + " " + own.name : "Our clan";
            if (_ownCamp)
            {
                SyncOutpost camp = state.outposts.FirstOrDefault(o => o.clanId == state.clanId
                                   && o.flagUser == _wardUser && o.flagId == _wardId);
                // The outpost is gone, so the own selection is dropped; the next rebuild shows the
                // default text.
                if (camp == null) { _hasOwn = false; return; }
                int pieces = ClanClient.Instance.OutpostPieceLimit(state.clanId);
                Text(tag, 16, UiStyle.OwnClan, 26f, literal: own != null);
                Text(string.IsNullOrEmpty(camp.name) ? "Clan Outpost" : camp.name, 14, UiStyle.Parchment, 22f, literal: !string.IsNullOrEmpty(camp.name));
                Text("Our Clan Outpost", 14, UiStyle.Parchment, 22f);
                Text("Pieces: " + camp.pieces + (pieces > 0 ? " / " + pieces : ""), 14, UiStyle.Parchment, 22f);
                Text("Location: " + Mathf.RoundToInt(camp.x) + ", " + Mathf.RoundToInt(camp.z), 13, UiStyle.Dim, 20f);
                return;
            }
            UiWard ward = state.ownWards.FirstOrDefault(w => w.wardUser == _wardUser && w.wardId == _wardId);
            if (ward == null) { _hasOwn = false; return; }
            Text(tag, 16, UiStyle.OwnClan, 26f, literal: own != null);
            Text(string.IsNullOrEmpty(ward.name) ? "Clan Ward" : ward.name, 14, UiStyle.Parchment, 22f, literal: !string.IsNullOrEmpty(ward.name));
            Text("Our Clan Ward", 14, UiStyle.Parchment, 22f);
            Text("Raven store: " + ward.feathers + " " + state.ravenFeatherItem, 14, UiStyle.Parchment, 22f);
            Text("Location: " + ward.x + ", " + ward.z, 13, UiStyle.Dim, 20f);
        }

        /// <summary>An allied Ward: who holds it, what it is, and where it is, with no way to
        /// raid it.</summary>
        private static void AlliedSection(ClanStateView state)
        {
            UiRaidTarget t = state.alliedWards.FirstOrDefault(x => x.wardUser == _wardUser && x.wardId == _wardId);
            if (t == null) { _hasWard = false; return; }
            Vector3 at = new Vector3(t.x, 0f, t.z);
            Text(ClanClient.Instance.DecoratedTag(t.tag) + " " + t.name, 16, UiStyle.Allied, 26f, literal: true);
            if (!string.IsNullOrEmpty(t.wardName)) Text(t.wardName, 14, UiStyle.Parchment, 22f, literal: true);
            Text(string.IsNullOrEmpty(t.label) ? "Allied Ward" : t.label, 14, UiStyle.Parchment, 22f);
            Vector3? near = NearestOwnWard(at);
            // The distance is measured to the clan's nearest Ward; "-" appears when the clan has
            // none.
            Text("Distance from our Ward: " + (near.HasValue ? Km(Vector3.Distance(near.Value, at)) : "-"), 14, UiStyle.Parchment, 22f);
            Text("Location: " + t.x + ", " + t.z, 13, UiStyle.Dim, 20f);
            Text("An ally's " + (t.onOutpost ? "camp" : "base") + " cannot be raided.", 13, UiStyle.Dim, 22f);
        }

        private static void WardSection(ClanStateView state, bool mayRaid, bool firstRaid)
        {
            UiRaidTarget target = state.raidTargets.FirstOrDefault(t => t.wardUser == _wardUser && t.wardId == _wardId);
            if (target == null) { _hasWard = false; return; }

            Text(ClanClient.Instance.DecoratedTag(target.tag) + " " + target.name, 16, UiStyle.Rival, 26f, literal: true);
            if (!string.IsNullOrEmpty(target.wardName)) Text(target.wardName, 14, UiStyle.Parchment, 22f, literal: true);
            Text(string.IsNullOrEmpty(target.label) ? "Enemy Ward" : target.label, 14, UiStyle.Parchment, 22f);
            Vector3? near = NearestOwnWard(new Vector3(target.x, 0f, target.z));
            Text("Distance from our Ward: "
                    + (near.HasValue ? Km(Vector3.Distance(near.Value, new Vector3(target.x, 0f, target.z))) : "-"), 14, UiStyle.Parchment, 22f);

            string blocker = RaidBlocker(state, target);
            if (blocker == null) Text("Raid Status: <color=#7CFC00>Available</color>", 14, UiStyle.Parchment, 22f);
            else Text("Raid Status: <color=#FF6060>Unavailable</color>", 14, UiStyle.Parchment, 22f);
            Text(blocker ?? (target.onOutpost ? "Defenders Online - Raid Available" : "Defenders Present - Raid Available"), 13, UiStyle.Dim, 40f);

            Button("Initiate Raid", mayRaid && blocker == null, () =>
            {
                ClanClient.Instance.Command("raid", target.wardUser.ToString(CultureInfo.InvariantCulture),
                    target.wardId.ToString(CultureInfo.InvariantCulture));
                _nextRefresh = 0f;
            });
            if (!mayRaid) Text(firstRaid
                    ? "Only the clan leader can initiate the first raid."
                    : "Only officers and the leader can start a raid.", 12, UiStyle.Dim, 20f);
        }

        /// <summary>Why the clan cannot raid a Ward right now, or null if it can. Shown on
        /// the panel so nobody has to wait for a refusal.</summary>
        private static string RaidBlocker(ClanStateView state, UiRaidTarget t)
        {
            if (!ClanClient.Instance.IsClanTagWarbound(t.tag)) return "Raid Unavailable - That clan is Peaceful and cannot be raided.";
            SyncClan mine = ClanClient.Instance.MyClan();
            // The checks run from the clan's own tag to the server switch and then to the target's
            // state. The first reason that applies is the one shown.
            if (mine != null && state.raids.Any(r => r.state == SyncRaid.Active && (r.attackerTag == mine.tag || r.defenderTag == mine.tag)))
                return "Your clan is already in a raid.";
            string target = ClanClient.Instance.ClanIdOfTag(t.tag);
            // The target clan is checked against every raid the client knows, not only those in
            // this state.
            if (!string.IsNullOrEmpty(target)
                && ClanClient.Instance.AllRaids().Any(r => r.active && (r.attackerClan == target || r.defenderClan == target)))
                return "Raid Unavailable - That clan is already in a raid.";
            if (!state.canDeclareRaid) return "Raiding is switched off on this server.";
            // Protection counts down from the state's age. While any is left the panel is rebuilt
            // each refresh, so the shown time keeps moving.
            long protection = (long) Math.Max(0d, t.protectionLeft - SinceState);
            if (protection > 0)
            {
                _panelTicks = true;
                return "Raid Unavailable - That clan has post-raid protection for "
                       + ClanServer.FormatSeconds(protection) + ".";
            }
            if (!t.defenderPresent)
                return t.onOutpost
                    ? "Raid Unavailable - Nobody from that clan is online to defend the camp."
                    : "Raid Unavailable - No defenders are currently present near this base.";
            return null;
        }

        /// <summary>A distance for the player, in their language's units.</summary>
        private static string Km(float metres)
        {
            return ClanWars.I18n.LocalizationRuntime.Distance(metres, true);
        }

        // -- UI primitives ---------------------------------------------------------------

        /// <summary>One line of text, wrapped to the panel; its box is as tall as the lines
        /// it actually takes, at least the given height, and the next row goes below it.</summary>
        private static void Text(string text, int size, UnityEngine.Color colour, float height, bool literal = false,
                                 float width = 0f)
        {
            float rowWidth = width > 0f ? width : PanelW - 32f;
            TextMeshProUGUI label = UiStyle.MakeText("T", _panelBody, "", size, colour, align: TextAlignmentOptions.Left);
            if (literal) ClanWars.I18n.LocalizationRuntime.SetLiteralText(label, text);
            else ClanWars.I18n.LocalizationRuntime.SetLocalizedText(label, text);
            label.enableWordWrapping = true;
            label.overflowMode = TextOverflowModes.Overflow;
            UiStyle.Place(label.rectTransform, 0f, _y, rowWidth, height);
            // The text box is at least the requested height and grows to the wrapped text plus 3
            // px, so long lines push the later rows down.
            float preferred = label.GetPreferredValues(label.text, rowWidth, float.PositiveInfinity).y + 3f;
            float rowHeight = Mathf.Max(height, preferred);
            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowHeight);
            _y += rowHeight;
        }

        /// <summary>A picture on the panel at the given place and size.</summary>
        private static void Picture(Sprite sprite, float x, float y, float size)
        {
            var icon = new GameObject("Picture", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            var d = (RectTransform) icon.transform;
            d.SetParent(_panelBody, false);
            UiStyle.Place(d, x, y, size, size);
            var img = icon.GetComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        private static Button Button(string label, bool enabled, Action onClick)
        {
            float width = PanelW - 32f;
            // A disabled button gets no click handler and is drawn dim, as well as being
            // non-interactable.
            Button b = UiStyle.MakeButton("B_" + label, _panelBody, label, width, 34f, enabled ? onClick : null, enabled ? UiStyle.OwnClan : UiStyle.Dim);
            b.interactable = enabled;
            // A button sits 4 px below the row and takes 44 px in all: 34 px tall plus 10 px of
            // spacing.
            UiStyle.Place(b.GetComponent<RectTransform>(), 0f, _y + 4f, width, 34f);
            _y += 44f;
            return b;
        }
    }
}
