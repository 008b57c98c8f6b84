// Stand-in for the game's Ship, ShipControlls and Vagon (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// GetSailForce always returns Vector3.zero in this stub, unlike the game, which works the force
/// out from the wind and the sail, so a ship here gets no push from its sail.
/// </summary>
public class Ship : MonoBehaviour
{
    public GameObject m_sailObject;
    public ShipControlls m_shipControlls;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (m_shipControlls == null) m_shipControlls = GetComponentInChildren<ShipControlls>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt) => Vector3.zero;
}

public class ShipControlls : MonoBehaviour
{
    private string m_hoverText = "";
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    public long GetUser()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetLong(ZDOVars.s_user, 0L) : 0L;
    }

    public string GetHoverName() => m_hoverText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = character as Player;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (player == null || zdo == null) return false;
        long user = zdo.GetLong(ZDOVars.s_user, 0L);
        long id = player.GetPlayerID();
        if (user != 0L && user != id) return false;
        zdo.Set(ZDOVars.s_user, user == id ? 0L : id);
        return true;
    }
}

public class Vagon : MonoBehaviour
{
    public string m_name = "";
    private HashSet<Player> m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_attached = new HashSet<Player>();
    }

    public bool IsAttached(Character character) => character is Player p && m_attached != null && m_attached.Contains(p);

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player player = character as Player;
        if (hold || player == null || m_attached == null) return false;
        if (!m_attached.Remove(player)) m_attached.Add(player);
        return true;
    }
}
