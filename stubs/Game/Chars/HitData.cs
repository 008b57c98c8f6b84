// Stand-in for the game's HitData (assembly_valheim), written from the mod's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType { Undefined, Fall, Drowning, Burning, Freezing, Water, EdgeOfWorld, Structural, Catapult, CinderFire, AshlandsOcean }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public bool HaveDamage() => GetTotalDamage() > 0f;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe
            + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public short m_toolTier;
    public bool m_ignorePVP;
    public int m_statusEffectHash;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public bool HaveAttacker() => !m_attacker.IsNone();

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>
    /// Searches the list of live characters for the attacker's ZDOID, so an attacker missing from
    /// that list gives null; the game finds the attacker's instance through ZNetScene instead.
    /// </summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.GetZDOID() == m_attacker) return c;
        return null;
    }

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_blunt); pkg.Write(m_damage.m_slash); pkg.Write(m_damage.m_pierce);
        pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe); pkg.Write(m_damage.m_fire); pkg.Write(m_damage.m_frost);
        pkg.Write(m_damage.m_lightning); pkg.Write(m_damage.m_poison); pkg.Write(m_damage.m_spirit);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_pushForce); pkg.Write(m_staggerMultiplier); pkg.Write(m_toolTier);
        pkg.Write(m_ignorePVP); pkg.Write(m_statusEffectHash); pkg.Write((int)m_skill); pkg.Write((int)m_hitType); pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_pushForce = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_toolTier = pkg.ReadShort(); m_ignorePVP = pkg.ReadBool(); m_statusEffectHash = pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_hitType = (HitType)pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
    }
}
