namespace VikingLib.Configuration
{
    /// <summary>
    /// Gating visibility states for stagger UI bar rendering.
    /// </summary>
    public enum StaggerBarDisplayMode
    {
        /// <summary>Rendered for all damaged targets.</summary>
        AllEnemies,

        /// <summary>Only rendered for bosses.</summary>
        BossesOnly,

        /// <summary>Never rendered.</summary>
        Off
    }
}
