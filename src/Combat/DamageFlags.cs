using System;

namespace VikingLib.Combat
{
    /// <summary>
    /// Bitmask flags defining attack nature and state details.
    /// </summary>
    [Flags]
    public enum DamageFlags : ulong
    {
        /// <summary>No special flags.</summary>
        None = 0,

        /// <summary>Attack is melee.</summary>
        Melee = 1UL << 0,

        /// <summary>Attack is projectile/ranged.</summary>
        Ranged = 1UL << 1,

        /// <summary>Attack is magic-based (Eitr).</summary>
        Magic = 1UL << 2,

        /// <summary>Damage over time ticks.</summary>
        DoT = 1UL << 3,

        /// <summary>Area of effect hit.</summary>
        AreaOfEffect = 1UL << 4,

        /// <summary>Environmental hazard (fall, lava, spikes).</summary>
        Environmental = 1UL << 5,

        /// <summary>Critical strike landed.</summary>
        CriticalHit = 1UL << 6,

        /// <summary>Backstab triggered.</summary>
        Backstab = 1UL << 7,

        /// <summary>True mathematical damage. Bypasses all vanilla mitigations.</summary>
        TrueDamage = 1UL << 8,

        /// <summary>Bypasses armor protection.</summary>
        IgnoresArmor = 1UL << 9,

        /// <summary>Cannot be blocked by shields.</summary>
        CannotBeBlocked = 1UL << 10,

        /// <summary>Cannot be parried.</summary>
        CannotBeParried = 1UL << 11,

        /// <summary>Cannot be dodged.</summary>
        CannotBeDodged = 1UL << 12,

        /// <summary>Can trigger elemental/hit procs.</summary>
        CanTriggerProcs = 1UL << 13,

        /// <summary>Lifesteal triggered.</summary>
        Lifesteal = 1UL << 14,

        /// <summary>Stagger bonus applied.</summary>
        StaggerBonus = 1UL << 15,

        /// <summary>Death defied flag.</summary>
        DeathDefied = 1UL << 16,

        /// <summary>Damage was a reflected return.</summary>
        IsReflected = 1UL << 17
    }
}
