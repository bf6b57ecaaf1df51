namespace VikingLib.Configuration
{
    /// <summary>
    /// Bleed refresh regulation models.
    /// </summary>
    public enum BleedRefreshModel
    {
        /// <summary>Every hit refreshes duration.</summary>
        Independent,

        /// <summary>Refresh only when the new hit is severe enough.</summary>
        SeverityGatedRefresh
    }
}
