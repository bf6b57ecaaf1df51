namespace VikingLib.Configuration
{
    /// <summary>
    /// Typography presets for the VikingHub UI.
    /// </summary>
    public enum HubFontPreset
    {
        /// <summary>The game's Averia TMP font.</summary>
        Averia,

        /// <summary>TMP's default font.</summary>
        LiberationSans
    }
}
