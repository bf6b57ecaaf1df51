namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Log scope modes for determining who qualifies for telemetry entry creation.
    /// </summary>
    public enum DamageLoggingMode
    {
        /// <summary>
        /// Off disables telemetry entries; the other values widen who qualifies.
        /// </summary>
        Off,
        PlayerOnly,
        AllCombat
    }
}
