using UnityEngine;
using VikingLib.Utils;

namespace VikingLib.UI.Tooltip.Sections
{
    /// <summary>
    /// Tooltip section that displays weapon/tool damage information.
    /// </summary>
    public class DamageTooltipSection : ITooltipSection
    {
        /// <summary>
        /// Gets the section name.
        /// </summary>
        public string SectionName => "Damage";

        /// <summary>
        /// Gets the priority.
        /// </summary>
        public int Priority => 100;

        /// <summary>
        /// Determines whether this section should be rendered.
        /// </summary>
        /// <param name="context">The tooltip context.</param>
        /// <returns>True if the item has damage.</returns>
        public bool ShouldRender(ItemTooltipContext context)
        {
            // A missing context, item or shared data hides the section instead of throwing.
            if (context?.Item?.m_shared == null)
                return false;

            HitData.DamageTypes damage = context.Item.GetDamage(context.QualityLevel, context.WorldLevel);
            // Items with zero total damage are skipped.
            return damage.GetTotalDamage() > 0f;
        }

        /// <summary>
        /// Renders the damage information.
        /// </summary>
        /// <param name="context">The tooltip context.</param>
        /// <returns>Formatted damage text.</returns>
        public string Render(ItemTooltipContext context)
        {
            // Render does no null checks of its own, so it relies on ShouldRender having passed
            // first. It recomputes damage with the same quality and world level, so the shown
            // values match the check.
            HitData.DamageTypes damage = context.Item.GetDamage(context.QualityLevel, context.WorldLevel);
            
            return TooltipEngine.FormatDamageTooltip(context, damage, context.Item.m_shared.m_skillType);
        }
    }
}
