// Stand-in for the game's StatusEffect, SE_Stats, SE_Smoke, SE_Poison, SE_Burning and SEMan (assembly_valheim),
// written from the mod's calls: status effects kept by name hash on a character, with the hooks the mod overrides.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character) => m_character = character;

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_healthPerTick;
    public float m_staminaOverTime;
    public float m_eitrOverTime;
}

public class SE_Smoke : StatusEffect { }

public class SE_Poison : StatusEffect { }

public class SE_Burning : StatusEffect { }

public class SEMan
{
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// nview is ignored here, so the list is never shared over the network, unlike the game's
    /// SEMan, which keeps its effects in sync through it.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);

    /// <summary>
    /// resetTime, itemLevel and skillLevel are ignored in this stub, and an effect already present
    /// comes back untouched; the game resets the existing effect's time when resetTime is true.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) return have;
        StatusEffect copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && m_statusEffects.Remove(se);

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }
}
