namespace VikingLib.Combat
{
    /// <summary>
    /// Callback signature for handlers run during a damage phase.
    /// </summary>
    public delegate void DamagePhaseHandler(DamageContext context);
}
