/*
 * Describes one mod-defined stat by its key and forwards reads and modifier changes for that key
 * to CharacterStatManager. Reads pass DefaultValue along as the fallback value. Each Add method
 * first checks its tier's Permits flag and throws InvalidOperationException when that tier is off,
 * so a forbidden modifier never reaches the manager. All properties are set only in the
 * constructor, so a token's rules stay fixed after creation.
 */
using System;

namespace VikingLib.Stats;

/// <summary>
/// A mod-defined custom stat token with universal three-tier semantics.
/// </summary>
public class CustomStatToken
{
    public string Key { get; }
    public string Name { get; }
    public string Description { get; }
    public string Unit { get; }
    public float DefaultValue { get; }

    public bool PermitsFlat { get; }
    public bool PermitsAdditive { get; }
    public bool PermitsMultiplier { get; }

    public CustomStatToken(string key, string name, float defaultValue = 0f,
                           bool permitsFlat = false, bool permitsAdditive = true, bool permitsMultiplier = true,
                           string unit = "", string description = "")
    {
        // Whitespace-only keys are rejected as well, because the key is the only identity passed
        // to the manager.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Custom stat key cannot be null or empty.", nameof(key));

        Key = key;
        // A blank name falls back to the key, so ToString never returns an empty display name.
        Name = string.IsNullOrWhiteSpace(name) ? key : name;
        DefaultValue = defaultValue;
        PermitsFlat = permitsFlat;
        PermitsAdditive = permitsAdditive;
        PermitsMultiplier = permitsMultiplier;
        Unit = unit;
        Description = description;
    }

    public float Get(Character character)
    {
        // The key alone carries no base value, so DefaultValue is passed along with it.
        return CharacterStatManager.GetStat(character, Key, DefaultValue);
    }

    public StatTrace GetTrace(Character character)
    {
        return CharacterStatManager.GetTrace(character, Key, DefaultValue);
    }

    public void AddFlat(Character character, float amount, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        // permitsFlat defaults to false, so this throws unless the token was created with Flat
        // enabled.
        if (!PermitsFlat)
            throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 1 (Flat) modifiers.");

        CharacterStatManager.AddModifier(character, StatModifier.CustomFlat(Key, amount, source, condition, owner));
    }

    public void AddIncreased(Character character, float percent, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        if (!PermitsAdditive)
            throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 2 (Additive Percentage) modifiers.");

        CharacterStatManager.AddModifier(character, StatModifier.CustomIncreased(Key, percent, source, condition, owner));
    }

    public void AddMultiplier(Character character, float multiplier, string source, Func<Character, bool>? condition = null, object? owner = null)
    {
        if (!PermitsMultiplier)
            throw new InvalidOperationException($"Custom stat '{Key}' does not permit Tier 3 (Compounding Multiplier) modifiers.");

        CharacterStatManager.AddModifier(character, StatModifier.CustomMultiplier(Key, multiplier, source, condition, owner));
    }

    public void RemoveFromSource(Character character, string source)
    {
        CharacterStatManager.RemoveModifiersFromSource(character, source, Key);
    }

    public override string ToString()
    {
        return Name;
    }
}
