namespace VikingLib.UI.Tooltip.Sections
{
    /// <summary>
    /// Tooltip section that renders the damage breakdown of an item.
    /// </summary>
    public class DamageTooltipSection : ITooltipSection
    {
        /// <summary>
        /// Display name of the section.
        /// </summary>
        public string SectionName => "Damage";

        /// <summary>
        /// Sorting priority of the section.
        /// </summary>
        public int Priority => 100;

        /// <summary>
        /// Renders only for items that deal damage at the current quality and world level.
        /// </summary>
        public bool ShouldRender(ItemTooltipContext context)
        {
            if (context?.Item?.m_shared == null)
            {
                return false;
            }

            // The quality and world level passed here are the same ones Render uses, so a section
            // is shown exactly when Render would have a non-zero total to format.
            return context.Item.GetDamage(context.QualityLevel, context.WorldLevel).GetTotalDamage() > 0f;
        }

        /// <summary>
        /// Builds the damage tooltip text for the item.
        /// </summary>
        public string Render(ItemTooltipContext context)
        {
            HitData.DamageTypes damages = context.Item.GetDamage(context.QualityLevel, context.WorldLevel);
            // Render relies on ShouldRender having run first; it does not recheck a null item or
            // shared data.
            return TooltipEngine.FormatDamageTooltip(context, damages, context.Item.m_shared.m_skillType);
        }
    }
}
