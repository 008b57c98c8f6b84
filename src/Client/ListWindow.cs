using UnityEngine;

namespace ClanWars.Client
{
    // One window onto a list, and nothing else: how far the list is scrolled, and how many
    // rows the window shows.
    internal sealed class ListWindow
    {
        public int First { get; private set; }
        public int Shown { get; private set; }
        public int Count { get; private set; }

        public int Above { get { return First; } }
        /// <summary>
        /// Never negative, even when the window is larger than the rest of the list.
        /// </summary>
        public int Below { get { return Mathf.Max(0, Count - First - Shown); } }

        public bool Scrolls { get { return Count > Shown; } }

        // Fit to the list and to how many rows actually fit on this screen.
        public void Fit(int count, int fits)
        {
            Count = Mathf.Max(0, count);
            // At least one row is shown when the list has any, but never more rows than the list
            // has; an empty list shows 0.
            Shown = Mathf.Min(Count, Mathf.Max(1, fits));
            // The scroll position is kept within range after the list shrinks, e.g. First 8, count
            // 10, shown 5 becomes 5.
            First = Mathf.Clamp(First, 0, Mathf.Max(0, Count - Shown));
        }

        public bool Scroll(int by)
        {
            int was = First;
            // Returns whether anything moved, so a scroll at either end can be ignored.
            First = Mathf.Clamp(First + by, 0, Mathf.Max(0, Count - Shown));
            return First != was;
        }

        // Bring one row into the window, if it is not in it now, scrolling no further than
        // needed.
        public void Show(int index)
        {
            if (index < 0) return;
            if (index < First) First = index;
            else if (Shown > 0 && index >= First + Shown) First = index - Shown + 1;
            // Clamped again in case the index is past the end of the list.
            First = Mathf.Clamp(First, 0, Mathf.Max(0, Count - Shown));
        }

        // Whether a row is in the window now.
        public bool Holds(int index) { return index >= First && index < First + Shown; }

        public void Reset() { First = 0; }
    }
}
