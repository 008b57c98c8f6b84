// Stand-in for UnityEngine.UI's layout and masking components (LayoutGroup, VerticalLayoutGroup, GridLayoutGroup, RectMask2D), written from the mod's calls. Nothing lays out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour { }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup { }
    public class RectMask2D : UIBehaviour { }
}
