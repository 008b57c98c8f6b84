// Stand-in for the game's Destructible, TreeBase, TreeLog, MineRock and MineRock5 (assembly_valheim), written from the mod's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        TakeDamage(this, m_nview, m_health, hit, drops != null ? drops.m_dropWhenDestroyed : null);
    }

    // Lowers the health kept in the ZDO; at zero the drops are spawned and the object destroyed.
    internal static void TakeDamage(Component target, ZNetView nview, float maxHealth, HitData hit, DropTable drops)
    {
        // Damage comes straight from the hit's total, with no resistances from m_damages and no
        // tool-tier check, both of which the game's Destructible applies.
        ZDO zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null || hit == null) return;
        float health = zdo.GetFloat("health", maxHealth) - hit.m_damage.GetTotalDamage();
        zdo.Set("health", health);
        if (health > 0f) return;
        Vector3 at = target.transform.position;
        if (drops != null)
            foreach (GameObject drop in drops.GetDropList())
                if (drop != null) Object.Instantiate(drop, at, Quaternion.identity);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(target.gameObject);
        else Object.Destroy(target.gameObject);
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        Destructible.TakeDamage(this, m_nview, m_health, hit, m_dropWhenDestroyed);
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DropTable m_dropWhenDestroyed = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        Destructible.TakeDamage(this, m_nview, m_health, hit, m_dropWhenDestroyed);
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Hit(0L, hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        Destructible.TakeDamage(this, m_nview, m_health, hit, m_dropItems);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        Destructible.TakeDamage(this, m_nview, m_health, hit, m_dropItems);
    }
}
