namespace VikingLib.Configuration
{
    /// <summary>
    /// Interaction models for toggling equipment tooltip details.
    /// </summary>
    public enum TooltipExpandBehavior
    {
        /// <summary>Hold a key to temporarily show expanded details.</summary>
        Hold,

        /// <summary>Toggle a key to show expanded details until changed.</summary>
        Toggle
    }
}
