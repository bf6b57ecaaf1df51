using UnityEngine;
using VikingLib.UI.Hub.Core;

namespace VikingLib.UI.Hub
{
    /// <summary>
    /// A page of the VikingHub, registered through <see cref="VikingHubRegistry.RegisterTab"/>.
    /// A plain tab builds its own Unity objects in <see cref="BuildContent"/>.
    /// </summary>
    public interface IVikingHubTab
    {
        /// <summary>Unique id, compared without regard to case.</summary>
        string Id { get; }
        string DisplayName { get; }

        /// <summary>Tabs are shown in ascending order, ties broken by Id.</summary>
        int SortOrder { get; }
        Sprite HubIcon { get; }

        HubPortalSummary GetPortalSummary();

        /// <summary>Fills the (already cleared) content area when the tab is shown or refreshed.</summary>
        void BuildContent(RectTransform container);
        void OnShow();
        void OnHide();
        void OnRefresh();

        /// <summary>Back / Escape while the tab is shown; true when the tab consumed it.</summary>
        bool HandleBack();
    }

    /// <summary>
    /// A tab that describes its page as a node tree; the hub renders it with the active theme
    /// and calls BuildView again whenever its view context changes.
    /// </summary>
    public interface IStructuredHubTab : IVikingHubTab
    {
        HubView BuildView(HubViewContext ctx);
    }

    /// <summary>Short per-tab status shown on the tab's hub entry.</summary>
    public sealed class HubPortalSummary
    {
        public HubPortalSummary(string statusLine, string? alertBadge, string subtitle)
        {
            StatusLine = statusLine;
            AlertBadge = alertBadge;
        }

        /// <summary>One-line live status, e.g. "HP 120/150 • Stam 80/100".</summary>
        public string StatusLine { get; }

        /// <summary>Optional attention badge; null for none.</summary>
        public string? AlertBadge { get; }
    }
}
