/*
 * Bit flags for the events that can consume a charge; several combine with bitwise OR.
 */
using System;

namespace VikingLib.StatusEffects
{
    [Flags]
    public enum ChargeConsumeTrigger
    {
        None = 0,
        MeleeHitDelivered = 1 << 0,
        RangedHitDelivered = 1 << 1,
        /// <summary>
        /// Both hit bits together, so a test against it matches either one.
        /// </summary>
        AnyHitDelivered = MeleeHitDelivered | RangedHitDelivered,
        DamageTaken = 1 << 2,
        AttackInitiated = 1 << 3,
        BlockParry = 1 << 4
    }
}
