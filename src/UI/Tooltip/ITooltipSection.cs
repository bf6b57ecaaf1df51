/*
 * One tooltip section: a name, a priority, a render check and the rendered text.
 */
namespace VikingLib.UI.Tooltip
{
    public interface ITooltipSection
    {
        string SectionName { get; }
        int Priority { get; }
        bool ShouldRender(ItemTooltipContext context);
        string Render(ItemTooltipContext context);
    }
}
