using UnityEngine;

namespace VikingLib.Combat.Roll
{
    /// <summary>
    /// Reproduces vanilla Valheim player skill-based scaling: a skill factor (0.4f to 1.0f)
    /// dictated by skill levels, spread into lower and upper bound multipliers.
    /// </summary>
    public class VanillaSkillScalingProvider : ISkillScalingProvider
    {
        /// <inheritdoc />
        public void CalculateBounds(DamageRollContext context, out float lowerMult, out float upperMult)
        {
            bool isPlayer = context.Attacker != null ? context.Attacker.IsPlayer() : Player.m_localPlayer != null;

            if (isPlayer)
            {
                // Calculate vanilla skill factor (0.4 to 1.0) and spread it by 0.15 on either side, capped at 1.0.
                var skillFactor = context.Attacker != null ? context.Attacker.GetSkillFactor(context.SkillType) : (Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(context.SkillType) : 0f);
                // Example: skill factor 0.5 gives 0.7, so the bounds are 0.55 and 0.85; at full
                // skill the upper bound is capped at 1.0, giving 0.85 to 1.0.
                float factor = Mathf.Lerp(0.4f, 1f, skillFactor);
                lowerMult = Mathf.Max(0.0f, factor - 0.15f);
                upperMult = Mathf.Min(1.0f, factor + 0.15f);
            }
            else
            {
                // Creature scaling path: use the fixed creature roll bounds.
                lowerMult = VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollLowerBound;
                // Non-player attackers never read a skill here; they always get the fixed creature
                // bounds.
                upperMult = VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollUpperBound;
            }
        }
    }
}
