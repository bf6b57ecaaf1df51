namespace VikingLib.Stats;

/// <summary>Represents a quantified compounding limit or multiplier (e.g., projectile count, multi-hit chance). Only supports Tier 2 and Tier 3.</summary>
public class MultiplierStat : StatToken
{
    /// <summary>
    /// Inherits AddIncreased and AddMultiplier, with no Flat helper.
    /// </summary>
    public MultiplierStat(CharacterStatType type, string name, string description = "")
        : base(type, name, description)
    {
    }
}
