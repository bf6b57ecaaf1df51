/*
 * Rebuilds modifiers from the character's active SE_Stats status effects, first removing every
 * modifier tagged StatusEffectOwnerKey. For each SE_Stats, regen multipliers become increased
 * percentages, speed becomes increased bonuses, and carry weight becomes a flat bonus. Stamina-use
 * modifiers become efficiency multipliers. Status effects of any other type are ignored.
 */
using UnityEngine;

namespace VikingLib.Stats
{
    /// <summary>
    /// Translates vanilla stat-status-effects into temporary modifiers.
    /// </summary>
    public static class VanillaStatusEffectAdapter
    {
        /// <summary>
        /// Owner tag on every modifier added here, so each sync replaces only this adapter's
        /// previous output.
        /// </summary>
        public static readonly object StatusEffectOwnerKey = new();

        /// <summary>
        /// Rebuilds temporary status-effect-derived stat bonuses for a character.
        /// </summary>
        public static void SyncStatusEffects(Character character)
        {
            if (character == null)
                return;

            // Cleared before the SEMan and list checks, so a character without either ends up with
            // no status-effect modifiers from this adapter.
            CharacterStatManager.RemoveModifiersByOwner(character, StatusEffectOwnerKey);

            var seMan = character.GetSEMan();
            if (seMan == null)
                return;

            var statusEffects = seMan.GetStatusEffects();
            if (statusEffects == null)
                return;

            for (var i = 0; i < statusEffects.Count; i++)
            {
                // The type pattern skips nulls and non-SE_Stats entries in one test.
                if (statusEffects[i] is not SE_Stats stat)
                    continue;

                // The label falls back to the runtime type name when m_name is empty, and it is
                // not localized here.
                var source = string.IsNullOrEmpty(stat.m_name) ? stat.GetType().Name : stat.m_name;

                if (Mathf.Abs(stat.m_staminaRegenMultiplier - 1f) > 0.0001f)
                {
                    // Regen multipliers are relative to 1, so 1.5 becomes +0.5 (50% increased) and
                    // 0.75 becomes −0.25. A value of exactly 1 adds nothing. Eitr and health regen
                    // below work the same way.
                    var multiplier = stat.m_staminaRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.StaminaRegen, multiplier, source, owner: StatusEffectOwnerKey));
                }

                if (Mathf.Abs(stat.m_eitrRegenMultiplier - 1f) > 0.0001f)
                {
                    var multiplier = stat.m_eitrRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.EitrRegen, multiplier, source, owner: StatusEffectOwnerKey));
                }

                if (Mathf.Abs(stat.m_healthRegenMultiplier - 1f) > 0.0001f)
                {
                    var multiplier = stat.m_healthRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.HealthRegen, multiplier, source, owner: StatusEffectOwnerKey));
                }

                // The one speed value goes to jog, run, walk and crouch speed alike; swimming uses
                // its own field below.
                if (Mathf.Abs(stat.m_speedModifier) > 0.0001f)
                {
                    // Apply to all movement speeds.
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.JogSpeed, stat.m_speedModifier, source, owner: StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.RunSpeed, stat.m_speedModifier, source, owner: StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.WalkSpeed, stat.m_speedModifier, source, owner: StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.CrouchSpeed, stat.m_speedModifier, source, owner: StatusEffectOwnerKey));
                }

                if (Mathf.Abs(stat.m_swimSpeedModifier) > 0.0001f)
                {
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStatType.SwimSpeed, stat.m_swimSpeedModifier, source, owner: StatusEffectOwnerKey));
                }

                if (Mathf.Abs(stat.m_addMaxCarryWeight) > 0.0001f)
                {
                    // Carry weight is added as a flat amount and may be negative.
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Flat(CharacterStats.MaxCarryWeight, stat.m_addMaxCarryWeight, source, owner: StatusEffectOwnerKey));
                }


                // === STAMINA MODIFIERS (all cost multipliers convert to efficiency) ===
                
                if (Mathf.Abs(stat.m_runStaminaDrainModifier) > 0.0001f)
                {
                    // e.g. -0.8 (stamina drain to 20%) → sprint efficiency ×5
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_runStaminaDrainModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.SprintEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_jumpStaminaUseModifier) > 0.0001f)
                {
                    // Jump, dodge, attack, block, sneak and swim below use the same inversion,
                    // each into its matching efficiency stat, and all as Multiplier modifiers.
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_jumpStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.JumpEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_dodgeStaminaUseModifier) > 0.0001f)
                {
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_dodgeStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.DodgeEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_attackStaminaUseModifier) > 0.0001f)
                {
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_attackStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.AttackStaminaEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_blockStaminaUseModifier) > 0.0001f)
                {
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_blockStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.BlockStaminaEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_blockStaminaUseFlatValue) > 0.0001f)
                {
                    // Flat stamina per block → convert to efficiency (flat value / assumed base block cost of 10)
                    var blockCostReductionPercent = -stat.m_blockStaminaUseFlatValue / 10f;
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Increased(CharacterStats.BlockStaminaEfficiency, blockCostReductionPercent, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_sneakStaminaUseModifier) > 0.0001f)
                {
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_sneakStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.SneakEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
                
                if (Mathf.Abs(stat.m_swimStaminaUseModifier) > 0.0001f)
                {
                    var effMul = 1f / Mathf.Max(0.01f, (1f + stat.m_swimStaminaUseModifier));
                    CharacterStatManager.AddModifier(character,
                        StatModifier.Multiplier(CharacterStatType.SwimEfficiency, effMul, source, owner: StatusEffectOwnerKey));
                }
            }
        }
    }
}
