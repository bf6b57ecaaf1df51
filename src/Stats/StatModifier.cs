using System;
using VikingLib.Combat;

namespace VikingLib.Stats;

/// <summary>
/// Represents a single modifier to a character stat.
/// Handles both built-in CharacterStatType enums and custom mod-defined stat keys.
/// </summary>
public class StatModifier
{
    /// <summary>The strongly-typed stat target (-1 if this is a custom stat modifier).</summary>
    public CharacterStatType StatType { get; }

    /// <summary>The custom stat key string target (null if this is a built-in stat modifier).</summary>
    public string? CustomStatKey { get; }

    /// <summary>
    /// Custom-ness is decided by the key alone. A custom modifier's StatType holds -1.
    /// </summary>
    public bool IsCustom => !string.IsNullOrEmpty(CustomStatKey);

    public ModifierTier Tier { get; }
    /// <summary>
    /// The meaning depends on Tier: Flat is an absolute amount, IncreasedPercent is a fraction
    /// (0.25 means +25%), and Multiplier is a factor (1.5 means x1.50).
    /// </summary>
    public float Value { get; }
    public string Source { get; }

    /// <summary>Optional condition — if it returns false the modifier is skipped.</summary>
    public Func<Character, bool>? Condition { get; }

    /// <summary>Optional reference to the owning buildable piece, for max-players-per-piece limiting.</summary>
    public object? Owner { get; }

    /// <summary>Creates a modifier targeting a built-in CharacterStatType.</summary>
    public StatModifier(CharacterStatType statType, ModifierTier tier, float value, string source,
                        Func<Character, bool>? condition = null, object? owner = null)
    {
        StatType = statType;
        CustomStatKey = null;
        Tier = tier;
        Value = value;
        // A null source becomes "Unknown", so Source is never null.
        Source = source ?? "Unknown";
        Condition = condition;
        Owner = owner;
    }

    /// <summary>Creates a modifier targeting a custom mod-defined stat key string.</summary>
    public StatModifier(string customStatKey, ModifierTier tier, float value, string source,
                        Func<Character, bool>? condition = null, object? owner = null)
    {
        // Only a null key throws here. An empty key is accepted and makes IsCustom false.
        CustomStatKey = customStatKey ?? throw new ArgumentNullException(nameof(customStatKey));
        StatType = (CharacterStatType)(-1); // Dummy value; ignored when IsCustom is true
        Tier = tier;
        Value = value;
        Source = source ?? "Unknown";
        Condition = condition;
        Owner = owner;
    }

    // Convenience factories

    public static StatModifier Flat(PhysicalStat stat, float amount, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        // Tier access is controlled by parameter types. Flat takes a PhysicalStat, Increased a
        // StatToken, and Multiplier any BaseStatToken. The CharacterStatType overloads accept
        // every stat.
        return new StatModifier(stat.Type, ModifierTier.Flat, amount, source, condition, owner);
    }

    [Obsolete("Prefer passing a PhysicalStat token from CharacterStats (e.g. CharacterStats.MaxHealth) for compile-time safety.")]
    public static StatModifier Flat(CharacterStatType stat, float amount, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(stat, ModifierTier.Flat, amount, source, condition, owner);
    }

    public static StatModifier Increased(StatToken stat, float percent, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(stat.Type, ModifierTier.IncreasedPercent, percent, source, condition, owner);
    }

    public static StatModifier Increased(CharacterStatType stat, float percent, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(stat, ModifierTier.IncreasedPercent, percent, source, condition, owner);
    }

    public static StatModifier Multiplier(BaseStatToken stat, float factor, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(stat.Type, ModifierTier.Multiplier, factor, source, condition, owner);
    }

    public static StatModifier Multiplier(CharacterStatType stat, float factor, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(stat, ModifierTier.Multiplier, factor, source, condition, owner);
    }

    // Custom stat convenience factories

    public static StatModifier CustomFlat(string key, float amount, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(key, ModifierTier.Flat, amount, source, condition, owner);
    }

    public static StatModifier CustomIncreased(string key, float percent, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(key, ModifierTier.IncreasedPercent, percent, source, condition, owner);
    }

    public static StatModifier CustomMultiplier(string key, float factor, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        return new StatModifier(key, ModifierTier.Multiplier, factor, source, condition, owner);
    }

    public override string ToString()
    {
        var statName = IsCustom ? CustomStatKey! : StatType.ToString();

        // A "+" is prefixed only for values >= 0, since negative numbers carry their own sign.
        // Examples: Flat 5 shows "+5.0", Increased 0.25 shows "+25.0%", and Multiplier 1.5 shows
        // "x1.50".
        return Tier switch
        {
            ModifierTier.Flat => $"{Source} -> {statName}: {(Value >= 0 ? "+" : "")}{Value:F1}",
            ModifierTier.IncreasedPercent => $"{Source} -> {statName}: {(Value >= 0 ? "+" : "")}{Value * 100f:F1}%",
            ModifierTier.Multiplier => $"{Source} -> {statName}: x{Value:F2}",
            _ => $"{Source} -> {statName}: {Value}"
        };
    }
}
