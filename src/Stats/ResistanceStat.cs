namespace VikingLib.Stats;

/// <summary>Represents a damage resistance stat. Resistances are always multipliers.</summary>
public class ResistanceStat : BaseStatToken
{
    /// <summary>
    /// Derives from BaseStatToken directly, so it has only the AddMultiplier helper and no
    /// Increased or Flat helpers.
    /// </summary>
    public ResistanceStat(CharacterStatType type, string name, string description = "")
        : base(type, name, description)
    {
    }
}
