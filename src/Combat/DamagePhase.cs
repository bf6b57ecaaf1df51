namespace VikingLib.Combat
{
    /// <summary>
    /// Sequential calculation phases defining chronological stat evaluation order.
    /// </summary>
    public enum DamagePhase
    {
        /// <summary>Early exit gates (blocked flags, player damage toggles, invulnerability, friendly fire).</summary>
        PreCheck,

        /// <summary>
        /// Attacker-side stat multipliers: skill scaling roll, player-damage modifiers,
        /// biome scaling, location debuffs, weapon scaling, StartAttack / skill hooks.
        /// </summary>
        AttackerModifiers,

        /// <summary>
        /// Target-side resistances and defenses applied after attacker modifiers.
        /// </summary>
        TargetDefenses,

        /// <summary>
        /// Mechanical defense macros using computed damage + target-defense context:
        /// block power, parry, backstab, perfect block, death door.
        /// </summary>
        Mitigation,

        /// <summary>Pre-health damage absorption.</summary>
        Absorption,

        /// <summary>Final HP subtraction.</summary>
        Execution,

        /// <summary>Post-hit hooks such as hit procs and telemetry.</summary>
        PostHitProcs,
    }
}
