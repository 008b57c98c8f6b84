// Stand-in for the game's PrivateArea (ward) (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public bool m_enabledByDefault;
    public CircleProjector m_areaMarker;
    public EffectList m_flashEffect = new EffectList();
    public Piece m_piece;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetBool(ZDOVars.s_enabled, m_enabledByDefault) : m_enabledByDefault;
    }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.magnitude < m_radius + radius;
    }

    private bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        return player != null && m_piece != null && (m_piece.GetCreator() == player.GetPlayerID() || IsPermitted(player.GetPlayerID()));
    }

    // The players the ward's ZDO lists (pu_id0..n) share its access.
    private bool IsPermitted(long playerID)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        int count = zdo != null ? zdo.GetInt(ZDOVars.s_permitted, 0) : 0;
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool access = true;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius) || area.HaveLocalAccess()) continue;
            access = false;
            if (flash) area.FlashShield(false);
        }
        return access;
    }

    /// <summary>
    /// Empty in this stub; the game's ward plays its flash effect here.
    /// </summary>
    private void FlashShield(bool flashConsole) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetCreatorName()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetString(ZDOVars.s_creatorName, "") : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
}
