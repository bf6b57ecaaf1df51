namespace VikingLib.Configuration
{
    /// <summary>
    /// Routing modes for diminishing damage returns as target counts increase.
    /// </summary>
    public enum CleaveScalingMode
    {
        /// <summary>Continuous scaling driven by the cleave value.</summary>
        Continuous,

        /// <summary>Geometric regression driven by the cleave value.</summary>
        Geometric,

        /// <summary>Vanilla discrete scaling by target count.</summary>
        Vanilla
    }
}
