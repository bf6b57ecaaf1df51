/*
 * Adds the Tier 2 Increased entry point on top of BaseStatToken, building the modifier with
 * StatModifier.Increased and passing it to CharacterStatManager.
 */
using System;

namespace VikingLib.Stats;

/// <summary>Base class for stats that support Tier 2 (Increased).</summary>
public abstract class StatToken : BaseStatToken
{
    protected StatToken(CharacterStatType type, string name, string description = "")
        : base(type, name, description)
    {
    }

    public void AddIncreased(Character character, float percent, string source,
                             Func<Character, bool>? condition = null, object? owner = null)
    {
        CharacterStatManager.AddModifier(character, StatModifier.Increased(this, percent, source, condition, owner));
    }
}
