namespace VikingLib.Combat
{
    /// <summary>
    /// High-level logical grouping of damage types for UI/tooltips and scaling routers.
    /// </summary>
    public enum DamageCategory
    {
        /// <summary>Physical damages: Blunt, Slash, Pierce, Chop, Pickaxe.</summary>
        Physical,

        /// <summary>Elemental damages: Fire, Frost, Lightning, Poison, Spirit.</summary>
        Elemental,

        /// <summary>Defensive/Status converted damages.</summary>
        Utility,

        /// <summary>Biological damages (Poison/Bleed).</summary>
        Biological,

        /// <summary>True mathematical ignoring of armor and skills.</summary>
        Pure
    }
}
