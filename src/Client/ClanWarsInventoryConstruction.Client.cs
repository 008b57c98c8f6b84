using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanWars.Client {
[HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
public static class InventoryGui_Update_TradePostBack {
  /// <summary>
  /// Runs before the inventory updates each frame so the pad back input reaches the trading panel
  /// first.
  /// </summary>
  private static void Prefix() { TradePostButton.PadBack(); }
}
// Runtime measurement for fixed UI boundaries. Text remains human-facing; only
// its font size is derived from the actual rendered area.
public static class BoundedTextFit {
  public static void FitBox(TMP_Text text, float baseSize) {
    if (text == null) return;
    // The base size is clamped to at least 1 so auto-sizing always has a valid range between 1 and
    // the maximum.
    text.fontSizeMax = Mathf.Max(1f, baseSize);
    text.fontSizeMin = 1f;
    text.fontSize = text.fontSizeMax;
    text.enableWordWrapping = true;
    text.enableAutoSizing = true;
    // Text that still does not fit at size 1 is cut with an ellipsis instead of spilling past the
    // fixed box.
    text.overflowMode = TextOverflowModes.Ellipsis;
  }
  public static void Wrap(TMP_Text text) {
    if (text == null) return;
    // Auto-sizing is switched off so the notice keeps one size and grows in height instead of
    // shrinking.
    text.enableAutoSizing = false;
    text.enableWordWrapping = true;
    text.overflowMode = TextOverflowModes.Overflow;
  }
  public static void Attach(TMP_Text text, float baseSize, Action relayout = null, bool measureNow = true) {
    if (text == null) return;
    var fitter = text.GetComponent<Fitter>() ?? text.gameObject.AddComponent<Fitter>();
    // Plain text boxes have no owning button, so the text's own rect is the height floor.
    fitter.Configure(baseSize, null, relayout, false, null, 0f, measureNow);
  }
  public static void AttachButton(Button button, Action relayout = null, bool measureNow = true) {
    if (button == null) return;
    var text = button.GetComponentInChildren<TMP_Text>(true);
    if (text == null) return;
    var fitter = text.GetComponent<Fitter>();
    if (fitter == null) fitter = text.gameObject.AddComponent<Fitter>();
    // Reflow measures the text's laid-out box, not the wider button. Expanding the
    // label inside the existing button therefore cannot feed back into its height.
    UiStyle.Stretch(text.rectTransform, 6f);
    // With auto-sizing already on, fontSize is the shrunk result, so the authored maximum is the
    // true base size.
    float baseSize = text.enableAutoSizing ? text.fontSizeMax : text.fontSize;
    fitter.Configure(baseSize, button.GetComponent<RectTransform>(), relayout, false, null, 0f, measureNow);
  }
  public static void Reflow(Transform root) {
    if (root == null) return;
    foreach (var fitter in root.GetComponentsInChildren<Fitter>(true)) fitter.Measure();
  }
  internal static Fitter AttachCenter(TMP_Text text, float expires) {
    var fitter = text.GetComponent<Fitter>() ?? text.gameObject.AddComponent<Fitter>();
    fitter.Configure(text.fontSize, null, null, true, text.text, expires);
    return fitter;
  }
  public static void Shutdown() { WardChestLayout.Shutdown(); ClanCenterNotice.Shutdown(); }
  internal sealed class Fitter : MonoBehaviour {
    TMP_Text _text;
    RectTransform _rect;
    RectTransform _button;
    float _baseSize;
    float _minimumHeight;
    Action _relayout;
    bool _center, _configured;
    string _expectedText, _lastText;
    float _expires, _lastScale;
    Vector2 _lastRect, _lastParent;
    TMP_FontAsset _lastFont;
    Material _lastMaterial;
    float _originalSize, _originalWidth;
    bool _originalWrap, _originalAuto;
    TextOverflowModes _originalOverflow;
    Vector2 _originalDelta, _appliedDelta;
    bool _hasMeasurement;
    float _measuredWidth, _measuredSize, _measuredHeight;
    internal bool IsConfigured { get { return _configured; } }
    internal void Configure(float size, RectTransform button, Action relayout, bool center, string expected, float expires, bool measureNow = true) {
      _text = GetComponent<TMP_Text>();
      _rect = _text.rectTransform;
      _button = button;
      _center = center;
      _relayout = relayout;
      _baseSize = size;
      // Height at configure time is the floor: measured text can make the box taller but never
      // smaller.
      _minimumHeight = button != null ? button.rect.height : _rect.rect.height;
      _expectedText = expected;
      _expires = expires;
      // Only the centre notice snapshots the look it changes, because only it is restored
      // afterwards.
      if (center) {
        _originalSize = _text.fontSize;
        _originalWrap = _text.enableWordWrapping;
        _originalAuto = _text.enableAutoSizing;
        _originalOverflow = _text.overflowMode;
        _originalDelta = _rect.sizeDelta;
        _originalWidth = _rect.rect.width;
      }
      _configured = true;
      // A fresh notice must not treat the previous notice's applied size as user changes.
      if (center) _hasMeasurement = false;
      enabled = true;
      // Render-driven fitters must publish a trustworthy first height. Measuring
      // only in LateUpdate can produce one cleared frame when a dialog opens.
      if (measureNow) Measure();
    }
    void LateUpdate() {
      if (!_configured || _text == null) return;
      // A replaced message or an elapsed deadline ends the temporary wrap; Restore also clears
      // _configured, so this fitter stays idle until configured again.
      if (_center && (_text.text != _expectedText || Time.realtimeSinceStartup >= _expires)) { Restore(); return; }
      var parent = _rect.parent as RectTransform;
      float scale = _text.canvas != null ? _text.canvas.scaleFactor : 1f;
      // Nothing that affects layout changed since the last pass, so skip the measurement and the
      // relayout callback entirely.
      if (_text.text == _lastText && _rect.rect.size == _lastRect && (parent == null || parent.rect.size == _lastParent) && Mathf.Approximately(scale, _lastScale) && _text.font == _lastFont && _text.fontSharedMaterial == _lastMaterial) return;
      Measure();
      _relayout?.Invoke();
    }
    internal void Measure() {
      if (!_configured || _text == null) return;
      // Render fitters can observe a transient capacity during a parent's initial
      // layout. Preserve a user's new geometry and foundation; do not replay the
      // first sample and clobber that change in a later frame.
      if (_center && _hasMeasurement) {
        var appliedNow = _rect.sizeDelta;
        // A width differing from what we applied means something else resized the label; adopt it
        // as the new original so Restore returns to it.
        if (!Mathf.Approximately(appliedNow.x, _appliedDelta.x)) {
          _originalDelta.x = appliedNow.x;
          _originalWidth = _rect.rect.width;
        }
        if (!Mathf.Approximately(appliedNow.y, _appliedDelta.y)) _originalDelta.y = appliedNow.y;
        // A font size other than the one we set is treated as the new base and the new restore
        // target.
        if (!Mathf.Approximately(_text.fontSize, _baseSize)) _baseSize = _originalSize = _text.fontSize;
      }
      if (!_center) {
        // Foundation/button text is rebuilt as the language changes. Re-measure,
        // but never disable shrink-to-fit because the fixed button remains the
        // outer clipping boundary.
        BoundedTextFit.FitBox(_text, _baseSize);
        RememberGeometry();
        return;
      }
      // Chat grows vertically and can be long; Valheim's center toast is a fixed,
      // single-size banner that can be clipped by nonzero spacing at its strict
      // pixel-height boundary. Give the temporary label the message area first,
      // then fit to that width. The original dialog relayout still owns the real
      // control geometry; this expansion is restored when the label is replaced.
      BoundedTextFit.Wrap(_text);
      _text.fontSize = _baseSize;
      var owner = _rect.parent as RectTransform;
      if (_center && owner != null) {
        // Valheim's top toast has a generous but fixed text area. Give the
        // temporary message that authored boundary first; never widen to the raw
        // screen, and never disable the binary height guard below.
        float width = Mathf.Max(owner.rect.width * .9f, _originalWidth);
        var rootCanvas = _text.canvas != null ? _text.canvas.rootCanvas : null;
        if (rootCanvas != null && rootCanvas.transform is RectTransform root) {
          var corners = new Vector3[4];
          root.GetWorldCorners(corners);
          float left = _rect.InverseTransformPoint(corners[0]).x, right = _rect.InverseTransformPoint(corners[2]).x;
          // Using the nearer screen edge keeps a label centred off-screen-middle inside both
          // edges; 1.8 times the shorter half-distance leaves a margin on each side.
          float center = _rect.rect.center.x, halfBound = 1.8f * Mathf.Min(center - left, right - center);
          // Keep Valheim's authored toast boundary, but never overhang either
          // edge. This makes center wrapping/box-fit follow the actual banner.
          width = Mathf.Min(Mathf.Max(_originalWidth, (right - left) * .6f), halfBound);
        }
        // Valheim's banner RectTransform can have a zero legacy sizeDelta, leaving
        // its laid-out width unusable. Resize only for measurement; original toast
        // geometry is restored when the text is replaced.
        _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(1f, width));
      }
      // Width is clamped to 1 so a collapsed rect still gives GetPreferredValues a positive wrap
      // width.
      float maxWidth = Mathf.Max(1f, _rect.rect.width);
      float scale = _text.canvas != null ? _text.canvas.scaleFactor : 1f;
      // Preferred-value calls are layout work. Do not rebuild text geometry each
      // LateUpdate while the rect, pixel scale, string, font and material are
      // unchanged.
      if (!_hasMeasurement || _text.text != _lastText || !Mathf.Approximately(maxWidth, _measuredWidth) || !Mathf.Approximately(_baseSize, _measuredSize) || !Mathf.Approximately(scale, _lastScale) || _text.font != _lastFont || _text.fontSharedMaterial != _lastMaterial) {
        // Without a font asset there is nothing to measure; keep the minimum height.
        _measuredHeight = _text.font != null ? _text.GetPreferredValues(_text.text ?? "", maxWidth, float.PositiveInfinity).y + 2f : _minimumHeight;
        _measuredWidth = maxWidth; _measuredSize = _baseSize;
      }
      float height = _measuredHeight;
      // A button grows to hold the text plus 12 units of padding but never shrinks below its
      // height at configure time.
      if (_button != null) _button.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_minimumHeight, height + 12f));
      else _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_minimumHeight, height));
      // Recorded so later passes and Restore can tell our own resize from one made by someone
      // else.
      _appliedDelta = _rect.sizeDelta;
      RememberGeometry(); _hasMeasurement = true;
    }
    void RememberGeometry() {
      var parent = _rect.parent as RectTransform;
      _lastText = _text.text; _lastRect = _rect.rect.size; _lastParent = parent != null ? parent.rect.size : Vector2.zero;
      _lastScale = _text.canvas != null ? _text.canvas.scaleFactor : 1f;
      _lastFont = _text.font; _lastMaterial = _text.fontSharedMaterial;
    }
    internal void Restore() {
      if (!_configured || !_center || _text == null) return;
      // Each field is put back only if it still holds the value this fitter applied, so a change
      // made by the game since then is kept rather than overwritten.
      if (Mathf.Approximately(_text.fontSize, _baseSize)) _text.fontSize = _originalSize;
      if (_text.enableWordWrapping) _text.enableWordWrapping = _originalWrap;
      if (!_text.enableAutoSizing) _text.enableAutoSizing = _originalAuto;
      if (_text.overflowMode == TextOverflowModes.Overflow) _text.overflowMode = _originalOverflow;
      var size = _rect.sizeDelta;
      // Same rule per axis: a width or height set by someone else after measuring is left alone;
      // only our own expansion reverts.
      if (Mathf.Approximately(size.x, _appliedDelta.x)) size.x = _originalDelta.x;
      if (Mathf.Approximately(size.y, _appliedDelta.y)) size.y = _originalDelta.y;
      _rect.sizeDelta = size;
      _configured = false;
      enabled = false;
    }
    void OnDisable() { if (_center) Restore(); }
    void OnDestroy() { if (_center) Restore(); }
  }
}

// Valheim's static top-of-screen toast does not use Text.resizeTextForBestFit.
// Therefore a long line can spill beyond the fixed toast box supplied by the
// game. This wraps only this center toast and restores Valheim's original
// appearance once the message is replaced or expires.
public static class ClanCenterNotice {
  static BoundedTextFit.Fitter _active;
  public static void Show(string text) {
    try {
      var hud = MessageHud.instance; if (hud == null) return;
      // The previous notice is restored before the game writes the new one, so its snapshot of the
      // original look is not lost.
      if (_active != null && _active.IsConfigured) _active.Restore();
      _active = null;
      hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
      // The deadline is 4.1 seconds of unscaled time, so pausing or slowed game time does not
      // stretch it.
      if (hud.m_messageCenterText != null) _active = BoundedTextFit.AttachCenter(hud.m_messageCenterText, Time.realtimeSinceStartup + 4.1f);
    } catch {}
  }
  public static void Shutdown() { if (_active != null) _active.Restore(); _active = null; }
}
}
