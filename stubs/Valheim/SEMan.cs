// Stand-in for Valheim's SEMan (assembly_valheim): a character's active status effects, their ticking and the stat modifiers they give.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    Character m_character;

    /// <summary>
    /// The view is ignored, so effects exist only on this object. The game's SEMan also syncs them
    /// to other clients through it.
    /// </summary>
    public SEMan(Character character, ZNetView nview) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return null;
        }
        StatusEffect added = Object.Instantiate(statusEffect);
        m_statusEffects.Add(added);
        added.Setup(m_character);
        return added;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        return AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel, variant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) RemoveStatusEffect(se, quiet);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se, false);
        }
    }

    IEnumerable<SE_Stats> Stats()
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats) yield return stats;
    }

    static void Scale(ref float value, float multiplier) => value = multiplier > 1f ? value + multiplier - 1f : value * multiplier;

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (SE_Stats s in Stats()) Scale(ref staminaMultiplier, s.m_staminaRegenMultiplier);
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (SE_Stats s in Stats()) Scale(ref eitrMultiplier, s.m_eitrRegenMultiplier);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (SE_Stats s in Stats()) Scale(ref regenMultiplier, s.m_healthRegenMultiplier);
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (SE_Stats s in Stats()) limit += s.m_addMaxCarryWeight;
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (SE_Stats s in Stats()) mods.Apply(s.m_mods);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (SE_Stats s in Stats()) speed += baseSpeed * s.m_speedModifier;
        speed = Mathf.Max(0f, speed);
    }

    float Usage(float baseUse, System.Func<SE_Stats, float> modifier, bool minZero)
    {
        float use = baseUse;
        foreach (SE_Stats s in Stats()) use += baseUse * modifier(s);
        return minZero ? Mathf.Max(0f, use) : use;
    }

    public void ModifyRunStaminaDrain(float baseDrain, out float drain, Vector3 dir, bool minZero = true) => drain = Usage(baseDrain, s => s.m_runStaminaDrainModifier, minZero);
    public void ModifyJumpStaminaUsage(float baseStaminaUse, out float staminaUse, bool minZero = true) => staminaUse = Usage(baseStaminaUse, s => s.m_jumpStaminaUseModifier, minZero);
    public void ModifySneakStaminaUsage(float baseStaminaUse, out float staminaUse, bool minZero = true) => staminaUse = Usage(baseStaminaUse, s => s.m_sneakStaminaUseModifier, minZero);
    public void ModifySwimStaminaUsage(float baseStaminaUse, out float staminaUse, bool minZero = true) => staminaUse = Usage(baseStaminaUse, s => s.m_swimStaminaUseModifier, minZero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (SE_Stats s in Stats()) staminaUse += baseStaminaUse * s.m_blockStaminaUseModifier + s.m_blockStaminaUseFlatValue;
        if (minZero) staminaUse = Mathf.Max(0f, staminaUse);
    }
}
