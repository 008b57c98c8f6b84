// Stand-in for the game's TombStone (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetOwnerName()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetString(ZDOVars.s_ownerName, "") : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetOwnerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null) return false;
        return m_container.Interact(character, false, false);
    }
}
