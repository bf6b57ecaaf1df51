namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Layout formatting enumeration for damage debug logs.
    /// </summary>
    public enum DamageLogFormat
    {
        /// <summary>Visual indented hierarchy tree.</summary>
        Tree,

        /// <summary>Condensed single-line target summary.</summary>
        Compact,

        /// <summary>Audit summary entries.</summary>
        Audit
    }
}
