// Stand-in for the game's Door (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour
{
    public bool m_checkGuardStone = true;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        // Only 0 and 1 here; the game opens to 1 or -1 by side.
        if (zdo != null) zdo.Set("state", zdo.GetInt("state", 0) == 0 ? 1 : 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
