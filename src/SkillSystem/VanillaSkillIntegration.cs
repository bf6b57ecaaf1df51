using UnityEngine;

namespace VikingLib.SkillSystem
{
    /// <summary>
    /// Integrates VikingLib with vanilla skill-derived stat synchronization.
    /// </summary>
    public static class VanillaSkillIntegration
    {
        /// <summary>
        /// Disables combat-related bonuses that vanilla skills apply.
        /// </summary>
        public static void DisableCombatScaling()
        {
            // Damage roll bounds are kept as they are; only the switches change.
            EnableDamageRollScaling = false;
            EnableAttackCostScaling = false;
            EnableBlockPowerScaling = false;
            EnableRangedDrawScaling = false;
        }

        /// <summary>
        /// Disables movement-related bonuses that vanilla skills apply.
        /// </summary>
        public static void DisableLocomotionScaling()
        {
            EnableLocomotionStaminaScaling = false;
            EnableLocomotionSpeedScaling = false;
            EnableStealthScaling = false;
        }

        /// <summary>
        /// Disables all vanilla skill integration synchronization.
        /// </summary>
        public static void DisableAll()
        {
            DisableCombatScaling();
            DisableLocomotionScaling();
            // Build-and-craft and drop-yield scaling belong to neither the combat nor the
            // locomotion group, so they are turned off here explicitly.
            EnableBuildAndCraftScaling = false;
            EnableDropYieldScaling = false;
        }

        /// <summary>
        /// Resets the integration to default settings.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Restores the bounds as well as the switches, matching the property initializers.
            EnableDamageRollScaling = true;
            FixedDamageRollLowerBound = 0.25f;
            FixedDamageRollUpperBound = 0.4f;
            CreatureDamageRollLowerBound = 0.75f;
            CreatureDamageRollUpperBound = 1.0f;
            EnableAttackCostScaling = true;
            EnableLocomotionStaminaScaling = true;
            EnableLocomotionSpeedScaling = true;
            EnableBlockPowerScaling = true;
            EnableRangedDrawScaling = true;
            EnableStealthScaling = true;
            EnableBuildAndCraftScaling = true;
            EnableDropYieldScaling = true;
        }

        /// <summary>
        /// Gets or sets whether skill-based damage roll scaling is enabled (default: true).
        /// </summary>
        public static bool EnableDamageRollScaling { get; set; } = true;

        /// <summary>
        /// Default damage roll multiplier bounds for weapons (0.25x to 0.4x).
        /// </summary>
        public static float FixedDamageRollLowerBound { get; set; } = 0.25f;

        /// <summary>
        /// Default damage roll multiplier bounds for weapons (0.25x to 0.4x).
        /// </summary>
        public static float FixedDamageRollUpperBound { get; set; } = 0.4f;

        /// <summary>
        /// Damage roll multiplier bounds for target creatures/harmless damage (0.75x  to 1.0x).
        /// </summary>
        public static float CreatureDamageRollLowerBound { get; set; } = 0.75f;

        /// <summary>
        /// Damage roll multiplier bounds for target creatures/harmless damage (0.75x  to 1.0x).
        /// </summary>
        public static float CreatureDamageRollUpperBound { get; set; } = 1.0f;

        /// <summary>
        /// Gets or sets whether to enable vanilla attack stamina cost scaling for weapon skills (default: true).
        /// </summary>
        public static bool EnableAttackCostScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable stamina cost scaling using locomotion skills: Run, Sprint, Dodge, Jump, Swim (default: true).
        /// </summary>
        public static bool EnableLocomotionStaminaScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether vanilla movement-speed bonuses from locomotion skills (run, jump, ride) sync into temporary
        /// stat modifiers. Disabling suppresses only the speed bonuses; locomotion stamina-efficiency bonuses remain controlled
        /// by EnableLocomotionStaminaScaling. Pseudo-vanilla sync only — does not affect the vanilla skill model itself.
        /// </summary>
        public static bool EnableLocomotionSpeedScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable vanilla block-power scaling synchronization (default: true).
        /// </summary>
        public static bool EnableBlockPowerScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable bow/crossbow scaling from skill (default: true).
        /// </summary>
        public static bool EnableRangedDrawScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable stealth/detection scaling using the sneak skill (default: true).
        /// </summary>
        public static bool EnableStealthScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable stamina cost scaling using the build and craft effort skills (cooking, farming, pickaxes, woodcutting, crafting, and others) (default: true).
        /// </summary>
        public static bool EnableBuildAndCraftScaling { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to enable yield scaling for farming, cooking, crafting, mining and woodcutting (default: true).
        /// </summary>
        public static bool EnableDropYieldScaling { get; set; } = true;
    }
}
