/*
 * Pins a RectTransform by its top-left corner, pad inside the panel's right edge.
 */
using UnityEngine;

namespace ClanWars.Client
{
  internal static class RectExtensions
  {
    public static void SetPositionTopRight(this RectTransform rt, float panelWidth, float pad, float y, float w, float h)
    {
      rt.anchorMin = new Vector2(0f, 1f);
      rt.anchorMax = new Vector2(0f, 1f);
      rt.pivot = new Vector2(0f, 1f);
      // Width 300, pad 10 and w 80 give x 210.
      rt.anchoredPosition = new Vector2(panelWidth - pad - w, -y);
      rt.sizeDelta = new Vector2(w, h);
    }
  }
}
