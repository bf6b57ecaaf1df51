namespace VikingLib.Combat
{
    /// <summary>
    /// Stacking tiers for damage modifiers.
    /// </summary>
    public enum ModifierTier
    {
        /// <summary>
        /// Stacking tiers for modifiers; the resolver that applies them is not defined here.
        /// </summary>
        Flat,
        IncreasedPercent,
        Multiplier
    }
}
