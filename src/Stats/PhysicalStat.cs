using System;

namespace VikingLib.Stats;

/// <summary>Represents a physical, scalable stat with a real-world unit.</summary>
public class PhysicalStat : StatToken
{
    /// <summary>e.g. "kg", "m/s", "%", "HP"</summary>
    public string Unit { get; }
    public PhysicalStat(CharacterStatType type, string name, string unit, string description = "")
        : base(type, name, description)
    {
        // The unit is stored as display text only and is not used in any calculation here.
        Unit = unit;
    }

    /// <summary>Adds a Tier 1 Flat modifier.</summary>
    public void AddFlat(Character character, float flatAmount, string source,
                        Func<Character, bool>? condition = null, object? owner = null)
    {
        // Only PhysicalStat gets a Flat helper, because the typed Flat factory accepts only a
        // PhysicalStat.
        CharacterStatManager.AddModifier(character, StatModifier.Flat(this, flatAmount, source, condition, owner));
    }
}
