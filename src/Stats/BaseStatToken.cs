using System;

namespace VikingLib.Stats;

/// <summary>Base class for all stat tokens including resistances.</summary>
public abstract class BaseStatToken
{
    public CharacterStatType Type { get; }
    public string Name { get; }
    public string Description { get; }
    protected BaseStatToken(CharacterStatType type, string name, string description = "")
    {
        Type = type;
        Name = name;
        Description = description;
    }

    /// <summary>
    /// Unlike CustomStatToken, no default value is passed here.
    /// </summary>
    public float Get(Character character) => CharacterStatManager.GetStat(character, Type);

    public StatTrace GetTrace(Character character) => CharacterStatManager.GetTrace(character, Type);

    /// <summary>Adds a Tier 3 Multiplier compounding modifier (works for all stat types).</summary>
    public void AddMultiplier(Character character, float multiplier, string source,
                              Func<Character, bool>? condition = null, object? owner = null)
    {
        // This is the only tier offered on the base class, so every subclass, including
        // ResistanceStat, can take multipliers.
        CharacterStatManager.AddModifier(character, StatModifier.Multiplier(this, multiplier, source, condition, owner));
    }

    /// <summary>
    /// Removes all modifiers for this stat from the given source.
    /// </summary>
    /// <param name="character">The target character.</param>
    /// <param name="source">The source ID to remove modifiers from.</param>
    public void RemoveFromSource(Character character, string source)
    {
        // Only this stat's modifiers from that source are removed.
        CharacterStatManager.RemoveModifiersFromSource(character, source, Type);
    }

    public override string ToString() => Name;
    /// <summary>
    /// Because of this conversion, a token with no typed overload for a tier still binds to that
    /// tier's CharacterStatType factory.
    /// </summary>
    public static implicit operator CharacterStatType(BaseStatToken token) => token.Type;
}
