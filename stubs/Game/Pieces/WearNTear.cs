// Stand-in for the game's WearNTear (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType { Wood, Stone, Iron, Marble, Ashwood, Grausten, Ashstone }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_burnable = true;
    public GameObject[] m_fragmentRoots;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private float GetHealth()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.GetFloat("health", m_health) : m_health;
    }

    /// <summary>
    /// Always false in this stub, unlike the game, which counts a piece as wet in rain when nothing
    /// covers it.
    /// </summary>
    private bool IsWet() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    /// <summary>
    /// Damage here is simply subtracted from the stored health, unlike the game, which first
    /// applies the piece's resistances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || hit == null) return;
        float health = GetHealth() - hit.m_damage.GetTotalDamage();
        zdo.Set("health", health);
        if (health <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender)
    {
        Destroy();
    }

    public void Destroy()
    {
        Piece piece = GetComponent<Piece>();
        if (piece != null) piece.DropResources();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
