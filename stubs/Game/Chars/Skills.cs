// Stand-in for the game's Skills (assembly_valheim), written from the mod's calls: skill levels by type.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Crossbows, Pickaxes, Unarmed, ElementalMagic, BloodMagic }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void SetSkillLevel(SkillType skillType, float level)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s))
            m_skillData[skillType] = s = new Skill { m_info = new SkillDef { m_skill = skillType } };
        s.m_level = level;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (Skill s in m_skillData.Values) { pkg.Write((int)s.m_info.m_skill); pkg.Write(s.m_level); pkg.Write(s.m_accumulator); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() => m_skillData.Clear();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (Skill s in m_skillData.Values) s.m_level = Mathf.Max(0f, s.m_level * 0.95f);
    }
}
