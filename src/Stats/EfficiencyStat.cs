namespace VikingLib.Stats;

/// <summary>Represents a qualitative efficiency stat. Only supports Tier 2 (Increased).</summary>
public class EfficiencyStat : StatToken
{
    /// <summary>
    /// Inherits both AddIncreased and AddMultiplier from StatToken.
    /// </summary>
    public EfficiencyStat(CharacterStatType type, string name, string description = "")
        : base(type, name, description)
    {
    }
}
