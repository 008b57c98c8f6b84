using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client
{
    // Game-event markers (Sharks / AQ Race) showing on the STOCK minimap.
    // Our overlay is a child of the small map image, clipped to the minimap's
    // own rect by a RectMask2D — so it exists only while the small map is up
    // and vanishes with it.
    public static class MinimapEvents
    {
        class Shown
        {
            public MapMarker marker;
            public RectTransform pin, overlay;
            public Image pinImage, overlayImage;
            public bool ring;   // which overlay this marker wants this frame
            // Different events on one spot fan out so neither is hidden
            // behind the other.
            public Vector2 offset;
            public bool used;
        }

        static readonly List<Shown> _shown = new List<Shown>();
        static RectTransform _overlay;
        static float _nextRebuild, _nextWarning;

        public static void Tick(Minimap map)
        {
            if (map == null || map.m_mapImageSmall == null) return;
            // Not in small-map mode, no local player, or a travel overlay
            // is up: hidden.
            bool onScreen = map.m_mode == Minimap.MapMode.Small
                            && Player.m_localPlayer != null
                            && !BedRespawn.Active
                            && !MoshpitTravel.Active;
            if (!onScreen)
            {
                if (_overlay != null && _overlay.gameObject.activeSelf)
                    _overlay.gameObject.SetActive(false);
                return;
            }
            try
            {
                if (_overlay == null) Build(map);
                if (!_overlay.gameObject.activeSelf) _overlay.gameObject.SetActive(true);
                // Rebuild throttled so a new marker set shows within a second.
                if (Time.realtimeSinceStartup >= _nextRebuild)
                {
                    _nextRebuild = Time.realtimeSinceStartup + 1f;
                    Rebuild(map);
                }
                Place(map);
            }
            catch (System.Exception e)
            {
                // Failures are logged at most once a minute; between logs the exception is
                // swallowed so a per-frame error cannot flood the log.
                if (Time.realtimeSinceStartup < _nextWarning) return;
                _nextWarning = Time.realtimeSinceStartup + 60f;
                Util.Log.Error("Minimap events failed: " + e);
            }
        }

        static void Build(Minimap map)
        {
            RectTransform area = map.m_mapImageSmall.rectTransform;
            var go = new GameObject("ClanWars_MinimapEvents", typeof(RectTransform), typeof(RectMask2D));
            _overlay = go.transform as RectTransform;
            _overlay.SetParent(area, false);
            // Full-bleed over the map image, clipped to its rect
            // — markers stop at the minimap edge.
            _overlay.anchorMin = Vector2.zero;
            _overlay.anchorMax = Vector2.one;
            _overlay.offsetMin = Vector2.zero;
            _overlay.offsetMax = Vector2.zero;
            // The pivot matches the map image so anchored positions from GuiPos line up with the
            // image's own coordinates.
            _overlay.pivot = area.pivot;
            // A fresh overlay has no children, so any old pool entries point at destroyed objects
            // and must be dropped.
            _shown.Clear();
        }

        static void Rebuild(Minimap map)
        {
            // The pin size is floored at 16 px, so a tiny stock pin size still leaves markers
            // readable; the ring is drawn 1.75x larger, e.g. 16 px pin gives a 28 px ring.
            float basePx = Mathf.Max(16f, map.m_pinSizeSmall);
            var markers = MapEvents.Collect(ClanClient.Instance.State, WarMap.SinceState);
            // War-map-only markers are dropped before fanning, so offsets are computed only among
            // markers actually shown here.
            markers.RemoveAll(m => m.WarMapOnly);
            var fan = MapEvents.Offsets(markers, basePx);
            // A pin was destroyed while the overlay object survived:
            // rebuild the pool from scratch.
            if (_shown.Exists(s => s.pin == null || s.overlay == null))
            {
                foreach (var s in _shown)
                {
                    if (s.pin != null) Object.Destroy(s.pin.gameObject);
                    if (s.overlay != null) Object.Destroy(s.overlay.gameObject);
                }
                _shown.Clear();
            }
            for (int i = 0; i < markers.Count; i++)
            {
                var m = markers[i];
                // Pool entries are reused by index, so slot i always shows markers[i]; a slot is
                // created only when the marker list outgrows the pool.
                if (i == _shown.Count) _shown.Add(Make());
                var s = _shown[i];
                float px = basePx * m.Def.Scale;
                s.marker = m;
                s.offset = fan.TryGetValue(m, out var o) ? o : Vector2.zero;
                s.used = true;
                Dress(s.pin, s.pinImage, m.Icon, new Color(1, 1, 1, m.Dim), px);
                string ringName = MapMarkerDef.OverlayIcon(m.Overlay);
                s.ring = ringName != null;
                if (s.ring) Dress(s.overlay, s.overlayImage, ClanArt.Pin(ringName), Color.white, px * 1.75f);
                else if (s.overlay.gameObject.activeSelf) s.overlay.gameObject.SetActive(false);
            }
            // Leftover slots stay pooled but are parked: cleared and hidden so Place skips them
            // until a larger marker set reuses them.
            for (int i = markers.Count; i < _shown.Count; i++)
            {
                var s = _shown[i];
                s.used = false;
                s.ring = false;
                s.marker = null;
                if (s.pin.gameObject.activeSelf) s.pin.gameObject.SetActive(false);
                if (s.overlay.gameObject.activeSelf) s.overlay.gameObject.SetActive(false);
            }
        }

        static Shown Make()
        {
            var s = new Shown();
            s.pin = Make("Pin", out s.pinImage);
            s.overlay = Make("Overlay", out s.overlayImage);
            // The ring starts hidden until a marker asks for one.
            s.overlay.gameObject.SetActive(false);
            return s;
        }

        static RectTransform Make(string name, out Image img)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = go.transform as RectTransform;
            rt.SetParent(_overlay, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            img = go.GetComponent<Image>();
            // Markers never catch clicks, leaving input to the stock minimap beneath.
            img.raycastTarget = false;
            img.preserveAspect = true;
            return rt;
        }

        static void Dress(RectTransform rt, Image img, Sprite sprite, Color tint, float px)
        {
            // Each property is written only when changed, avoiding needless UI rebuilds on every
            // throttled pass.
            if (img.sprite != sprite) img.sprite = sprite;
            if (img.color != tint) img.color = tint;
            var sz = new Vector2(px, px);
            if (rt.sizeDelta != sz) rt.sizeDelta = sz;
        }

        // Same world->GUI-pin math as the War Map, in the small
        // minimap area. Off-map hides (the rect is the visible band).
        static void Place(Minimap map)
        {
            Rect area = map.m_mapImageSmall.rectTransform.rect;
            foreach (var s in _shown)
            {
                if (!s.used || s.pin == null || s.marker == null) continue;
                // The position is recomputed every frame from the marker's delegate, so moving
                // markers track between the one-second rebuilds.
                Vector2 p = WarMap.GuiPos(map, s.marker.At.Invoke(), map.m_mapImageSmall);
                // The bounds test runs before the fan offset is added, so a fanned marker whose
                // base point sits just inside the map may still poke past the edge; the RectMask2D
                // clips that part.
                bool on = p.x >= 0 && p.y >= 0 && p.x <= area.width && p.y <= area.height;
                if (s.pin.gameObject.activeSelf != on) s.pin.gameObject.SetActive(on);
                // The ring shows only when the pin is on-map and this frame's rebuild asked for
                // one.
                bool ringOn = on && s.ring && s.overlay != null;
                if (s.overlay != null && s.overlay.gameObject.activeSelf != ringOn)
                    s.overlay.gameObject.SetActive(ringOn);
                if (!on) continue;
                s.pin.anchoredPosition = p + s.offset;
                if (ringOn) s.overlay.anchoredPosition = p + s.offset;
            }
        }
    }
}
