// Stand-in for Valheim's Skills (assembly_valheim): a player's skill levels, experience gain, damage rolls and the death penalty.
#nullable disable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.05f;
    Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    /// <summary>
    /// When no definitions are set, one with step 1 is made for each skill type except None and
    /// All. The game's Skills gets its definitions from the player prefab instead.
    /// </summary>
    void Awake()
    {
        if (m_skills.Count > 0) return;
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All) m_skills.Add(new SkillDef { m_skill = type });
    }

    SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        skill = new Skill(GetSkillDef(skillType));
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.m_info == null) return;
        if (skill.Raise(factor) && TryGetComponent(out Player player)) player.OnSkillLevelup(skillType, skill.m_level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float center = Mathf.Lerp(0.4f, 1f, GetSkillFactor(skillType));
        min = Mathf.Clamp01(center - 0.15f);
        max = Mathf.Clamp01(center + 0.15f);
    }

    public float GetRandomSkillFactor(SkillType skillType)
    {
        GetRandomSkillRange(out float min, out float max, skillType);
        return UnityEngine.Random.Range(min, max);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Unlike the game's Skills, no version number is written before the count, so this layout
        // does not match the game's saved skill data.
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            Skill skill = GetSkill((SkillType)pkg.ReadInt());
            skill.m_level = pkg.ReadSingle();
            skill.m_accumulator = pkg.ReadSingle();
        }
    }
}
