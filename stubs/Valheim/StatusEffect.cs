// Stand-in for Valheim's StatusEffect and SE_Stats (assembly_valheim): a timed effect on a character, and the one that changes its stats.
#nullable disable
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_category = "", m_tooltip = "";
    public Sprite m_icon;
    public bool m_hidden;
    public EffectList m_startEffects = new EffectList(), m_stopEffects = new EffectList();
    public float m_ttl, m_time;
    public short m_hitVariant;
    public Character m_character;
    int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffects.Create(character.GetCenterPoint(), Quaternion.identity, character.transform);
    }

    public virtual void Stop()
    {
        if (m_character != null) m_stopEffects.Create(m_character.GetCenterPoint(), Quaternion.identity);
    }

    public virtual void ResetTime() => m_time = 0f;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()) + "s" : "";
    public virtual string GetTooltipString() => m_tooltip;
    public float GetRemaningTime() => m_ttl - m_time;
    public void SetDuration(float time) => m_time = time;
}

/// <summary>
/// Only the modifier fields are kept. The game's SE_Stats also heals or drains over time in its
/// update, which this class does not override.
/// </summary>
public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f, m_healthRegenMultiplier = 1f;
    public float m_speedModifier, m_swimSpeedModifier, m_addMaxCarryWeight;
    public float m_runStaminaDrainModifier, m_jumpStaminaUseModifier, m_dodgeStaminaUseModifier, m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier, m_blockStaminaUseFlatValue, m_sneakStaminaUseModifier, m_swimStaminaUseModifier;
}
