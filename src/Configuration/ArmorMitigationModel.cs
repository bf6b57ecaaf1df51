namespace VikingLib.Configuration
{
    /// <summary>
    /// Armor conversion routing models.
    /// </summary>
    public enum ArmorMitigationModel
    {
        /// <summary>Linear effective-HP model.</summary>
        LinearEHP,

        /// <summary>Legacy diminishing returns piecewise segments.</summary>
        VanillaPiecewise
    }
}
