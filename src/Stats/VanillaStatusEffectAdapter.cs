/*
 * Rebuilds a character's stat modifiers from its active SE_Stats status effects. SyncStatusEffects
 * clears everything under StatusEffectOwnerKey and ignores effects of any other type. For each
 * SE_Stats effect it turns the regen multipliers, speed modifiers, carry weight and stamina-use
 * modifiers into Increased, Flat or Multiplier modifiers tagged with that key. Regen multipliers
 * become their amount above 1, while stamina-use modifiers become inverse multipliers on the
 * matching efficiency stat.
 */
using UnityEngine;

namespace VikingLib.Stats
{
    /// <summary>
    /// Mirrors vanilla StatusEffect.SE_Stats bonuses into CharacterStatManager.
    /// </summary>
    public static class VanillaStatusEffectAdapter
    {
        public static readonly object StatusEffectOwnerKey = new object();

        public static void SyncStatusEffects(Character character)
        {
            if (character == null) return;

            // Done before the SEMan checks, so a character without a status effect manager still
            // loses its old status-effect modifiers.
            CharacterStatManager.RemoveModifiersByOwner(character, StatusEffectOwnerKey);

            var seMan = character.GetSEMan();
            if (seMan == null) return;

            var statusEffects = seMan.GetStatusEffects();
            if (statusEffects == null) return;

            for (int i = 0; i < statusEffects.Count; i++)
            {
                if (!(statusEffects[i] is SE_Stats seStats)) continue;

                // An effect with no m_name is labelled with its runtime type name.
                var source = string.IsNullOrEmpty(seStats.m_name) ? seStats.GetType().Name : seStats.m_name;

                // Stamina regen multiplier → stamina regen bonus
                if (Mathf.Abs(seStats.m_staminaRegenMultiplier - 1f) > 0.0001f)
                {
                    // A multiplier of 1.2 becomes a 0.2 Increased bonus and 0.8 becomes -0.2.
                    // Values within 0.0001 of 1 add nothing, and the eitr and health regen blocks
                    // below follow the same rule.
                    float bonus = seStats.m_staminaRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.StaminaRegen, bonus, source, null, StatusEffectOwnerKey));
                }

                // Eitr regen multiplier → eitr regen bonus
                if (Mathf.Abs(seStats.m_eitrRegenMultiplier - 1f) > 0.0001f)
                {
                    float bonus = seStats.m_eitrRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.EitrRegen, bonus, source, null, StatusEffectOwnerKey));
                }

                // Health regen multiplier → health regen bonus
                if (Mathf.Abs(seStats.m_healthRegenMultiplier - 1f) > 0.0001f)
                {
                    float bonus = seStats.m_healthRegenMultiplier - 1f;
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.HealthRegen, bonus, source, null, StatusEffectOwnerKey));
                }

                // Speed modifier → movement speed bonuses
                if (Mathf.Abs(seStats.m_speedModifier) > 0.0001f)
                {
                    // One speed value applies equally to jog, run, walk and crouch speed. The
                    // equipment adapter instead scales run speed by 1.5.
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.JogSpeed, seStats.m_speedModifier, source, null, StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.RunSpeed, seStats.m_speedModifier, source, null, StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.WalkSpeed, seStats.m_speedModifier, source, null, StatusEffectOwnerKey));
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.CrouchSpeed, seStats.m_speedModifier, source, null, StatusEffectOwnerKey));
                }

                // Swim speed modifier → swim speed bonus
                if (Mathf.Abs(seStats.m_swimSpeedModifier) > 0.0001f)
                {
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStatType.SwimSpeed, seStats.m_swimSpeedModifier, source, null, StatusEffectOwnerKey));
                }

                // Add max carry weight → flat max carry weight
                if (Mathf.Abs(seStats.m_addMaxCarryWeight) > 0.0001f)
                {
                    // Carry weight is the only Flat modifier in this method, and it keeps the
                    // effect's sign.
                    CharacterStatManager.AddModifier(character, StatModifier.Flat(
                        CharacterStats.MaxCarryWeight, seStats.m_addMaxCarryWeight, source, null, StatusEffectOwnerKey));
                }

                // Stamina use modifiers → efficiency bonuses
                if (Mathf.Abs(seStats.m_runStaminaDrainModifier) > 0.0001f)
                {
                    // The modifier is read as a 1 + m cost factor and inverted into a Multiplier:
                    // -0.25 gives 1/0.75 ≈ 1.33, and +0.5 gives 1/1.5 ≈ 0.67. The Max(0.01, ...)
                    // caps the result at 100 when the modifier is -0.99 or lower.
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_runStaminaDrainModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.SprintEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                // Jump, dodge, attack, block, sneak and swim apply the same inverse rule to their
                // own efficiency stats.
                if (Mathf.Abs(seStats.m_jumpStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_jumpStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.JumpEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                if (Mathf.Abs(seStats.m_dodgeStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_dodgeStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.DodgeEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                if (Mathf.Abs(seStats.m_attackStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_attackStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.AttackStaminaEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                if (Mathf.Abs(seStats.m_blockStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_blockStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.BlockStaminaEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                // BlockStaminaUse Flat: reduces per-block stamina. Divide by 10 to match EfficiencyPercent scale.
                if (Mathf.Abs(seStats.m_blockStaminaUseFlatValue) > 0.0001f)
                {
                    // The sign is flipped, so 5 becomes -0.5 and -5 becomes +0.5. This adds an
                    // Increased term through CharacterStats.BlockStaminaEfficiency, separate from
                    // the block Multiplier above, so one effect can contribute both.
                    float bonus = -seStats.m_blockStaminaUseFlatValue / 10f;
                    CharacterStatManager.AddModifier(character, StatModifier.Increased(
                        CharacterStats.BlockStaminaEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                if (Mathf.Abs(seStats.m_sneakStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_sneakStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.SneakEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }

                if (Mathf.Abs(seStats.m_swimStaminaUseModifier) > 0.0001f)
                {
                    float bonus = 1f / Mathf.Max(0.01f, 1f + seStats.m_swimStaminaUseModifier);
                    CharacterStatManager.AddModifier(character, StatModifier.Multiplier(
                        CharacterStatType.SwimEfficiency, bonus, source, null, StatusEffectOwnerKey));
                }
            }
        }
    }
}
