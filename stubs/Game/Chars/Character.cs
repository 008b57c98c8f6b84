// Stand-in for the game's Character (assembly_valheim), written from the mod's calls:
// health for damage (Damage, in the attacker's game, hands the blow to the game of the character's owner, as the
// game's routed RPC does; there RPC_Damage -> ApplyDamage lowers health; a dead creature leaves the world), the list
// of live characters, tamed state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;
    public EffectList m_deathEffects = new EffectList();
    public ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    private bool m_tamed;
    private bool m_isDead;
    private float m_currentHealth = -1f;
    private int m_level = 1;
    private HitData m_lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public bool InInterior() => InInterior(transform.position);

    public virtual bool IsPlayer() => false;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public SEMan GetSEMan() => m_seman;

    public BaseAI GetBaseAI() => m_baseAI;

    public int GetLevel() => m_level;

    public bool IsBoss() => m_boss;

    /// <summary>
    /// Fixed false in this stub, while the game reports whether a rider sits on the creature;
    /// IsSwimming below is likewise always false here.
    /// </summary>
    public bool HaveRider() => false;

    public bool IsSwimming() => false;

    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() => m_name;

    public float GetMaxHealth() => m_health;

    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_health);
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set("health", m_currentHealth);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public bool IsDead() => m_isDead;

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed) => RPC_SetTamed(0L, tamed);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (m_tamed == tamed) return;
        m_tamed = tamed;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_tamed, tamed);
    }

    private void StopEmote() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        long owner = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
        if (owner == 0L || owner == ZDOMan.GetSessionID() || ZRoutedRpc.instance == null) RPC_Damage(ZDOMan.GetSessionID(), hit);
        else ZRoutedRpc.instance.InvokeRoutedRPC(owner, GetZDOID(), "RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        m_lastHit = hit;
        Character attacker = hit.GetAttacker();
        if (m_seman != null) m_seman.OnDamaged(hit, attacker);
        AddStaggerDamage(hit.m_damage.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (hit == null || IsDead()) return;
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(GetHealth() - total);
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>
    /// Stagger and the fire, poison and spirit helpers do nothing in this stub, so RPC_Damage only
    /// lowers health; in the game they build stagger and damage over time.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddFireDamage(float damage) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddPoisonDamage(float damage) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddSpiritDamage(float damage) { }

    /// <summary>
    /// Here death only marks the data and removes a creature; m_deathEffects is never played in
    /// this stub, unlike the game, which plays the death effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_isDead = true;
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo != null) zdo.Set(ZDOVars.s_dead, true);
        // A creature that dies leaves the world (a player stays for its tombstone).
        if (!IsPlayer() && m_nview != null && m_nview.IsValid()) m_nview.Destroy();
    }
}
