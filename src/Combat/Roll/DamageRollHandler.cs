namespace VikingLib.Combat.Roll
{
    /// <summary>
    /// Callback signature for damage roll handlers.
    /// </summary>
    public delegate void DamageRollHandler(DamageRollContext context);

    /// <summary>
    /// Extension point for modders to override or compute custom skill-scaling bounds.
    /// </summary>
    public interface ISkillScalingProvider
    {
        /// <summary>
        /// Calculates custom lower and upper bounds for the roll multiplier.
        /// </summary>
        void CalculateBounds(DamageRollContext context, out float lowerMult, out float upperMult);
    }
}
