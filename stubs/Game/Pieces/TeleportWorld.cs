// Stand-in for the game's TeleportWorld and TeleportWorldTrigger (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 5f;
    public float m_hoverOffset;
    public Transform m_proximityRoot;
    public EffectFade m_target_found;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetString("tag", "") : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetText();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => !hold;

    /// <summary>
    /// Empty here; the game's portal sends the player to its paired portal.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player) { }
}

public class TeleportWorldTrigger : MonoBehaviour
{
}
