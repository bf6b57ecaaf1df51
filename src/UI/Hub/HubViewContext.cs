using System;
using System.Collections.Generic;

namespace VikingLib.UI.Hub
{
    /// <summary>
    /// Shared widget state handed to every collapsible widget (<see cref="HubKpiWidget"/>,
    /// <see cref="HubActivityListWidget"/>). Owns the per-session expand-state HashSet,
    /// current search query, and active category. Widgets read these fields and call
    /// <see cref="RequestRebuild"/> after mutating; the panel registers its rebuild
    /// pipeline as the rebuild delegate.
    /// </summary>
    /// <remarks>
    /// All state is session-only (not persisted to disk).
    /// </remarks>
    public sealed class HubViewContext
    {
        private readonly Action _onStateChanged;
        private bool _resetScrollOnNextBuild;

        /// <summary>
        /// Session-only set of widget ids currently expanded.
        /// Stored in a HashSet for O(1) lookups during render passes.
        /// </summary>
        public HashSet<string> ExpandedStatIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Current search query string. Empty string means "match all widgets".</summary>
        public string SearchQuery { get; set; } = string.Empty;

        /// <summary>
        /// Active category filter id. <c>"all"</c> means show every widget regardless of its category.
        /// </summary>
        public string ActiveCategory { get; set; } = "all";

        /// <summary>
        /// Creates a new context wired to a rebuild delegate.
        /// </summary>
        /// <param name="onStateChanged">Delegate invoked whenever expand/search/category state changes.</param>
        /// <exception cref="ArgumentNullException"><paramref name="onStateChanged"/> is null.</exception>
        public HubViewContext(Action onStateChanged)
        {
            _onStateChanged = onStateChanged ?? throw new ArgumentNullException(nameof(onStateChanged));
        }

        /// <summary>Returns true when <paramref name="id"/> is currently expanded.</summary>
        public bool IsExpanded(string id) => !string.IsNullOrEmpty(id) && ExpandedStatIds.Contains(id);

        /// <summary>
        /// Toggles the expanded state of the widget with the given id and requests a rebuild.
        /// </summary>
        public void ToggleExpanded(string id)
        {
            // Null or empty ids are ignored without a rebuild. IsExpanded likewise reports them as
            // collapsed.
            if (string.IsNullOrEmpty(id)) return;
            // Remove returning false means the id was absent, so a single lookup decides the
            // toggle. The set ignores case, so "Foo" and "foo" share one state.
            if (!ExpandedStatIds.Remove(id)) ExpandedStatIds.Add(id);
            RequestRebuild();
        }

        /// <summary>
        /// Updates the search query and requests a rebuild when the value changes.
        /// </summary>
        public void SetSearch(string query)
        {
            var next = query ?? string.Empty;
            // Ordinal, so a change in letter case alone still triggers a rebuild. Null is already
            // mapped to empty, so null and empty never differ.
            if (string.Equals(SearchQuery, next, StringComparison.Ordinal)) return;
            SearchQuery = next;
            RequestRebuild();
        }

        /// <summary>
        /// Updates the active category filter and requests a rebuild when the value changes.
        /// Also requests a scroll reset so switching tabs always starts at the top.
        /// A null or whitespace value is normalized to "all".
        /// </summary>
        public void SetCategory(string categoryId)
        {
            var next = string.IsNullOrWhiteSpace(categoryId) ? "all" : categoryId;
            // Case-insensitive, so switching between "All" and "all" causes no rebuild and no
            // scroll reset, and the stored casing stays unchanged.
            if (string.Equals(ActiveCategory, next, StringComparison.OrdinalIgnoreCase)) return;
            ActiveCategory = next;
            // The flag is set before the rebuild request so that a rebuild running synchronously
            // inside the delegate can already consume it. Otherwise the reset would land on the
            // following build.
            _resetScrollOnNextBuild = true;
            RequestRebuild();
        }

        /// <summary>
        /// Flags the next panel rebuild to reset the scroll position to the top.
        /// Called by tab switches so the user doesn't jump back to a stale scroll offset.
        /// </summary>
        public void RequestScrollReset() => _resetScrollOnNextBuild = true;

        /// <summary>
        /// Returns and clears the scroll-reset flag. Called by the panel rebuild pipeline.
        /// </summary>
        internal bool ConsumeResetScrollRequested()
        {
            // Read and clear together so one request resets the scroll for exactly one build.
            var requested = _resetScrollOnNextBuild;
            _resetScrollOnNextBuild = false;
            return requested;
        }

        /// <summary>Invokes the rebuild delegate.</summary>
        public void RequestRebuild() => _onStateChanged();
    }
}
