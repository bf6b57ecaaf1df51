namespace VikingLib.Configuration
{
    /// <summary>
    /// Palette presets for the VikingHub UI.
    /// </summary>
    public enum HubThemePreset
    {
        /// <summary>Dark oak panels with bronze trim.</summary>
        OakBronze,

        /// <summary>Plain prototype palette.</summary>
        BasicPrototype
    }
}
