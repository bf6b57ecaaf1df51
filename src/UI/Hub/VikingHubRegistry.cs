/*
 * Keeps the set of hub tabs and provides the public entry points for opening, closing and
 * switching the hub, handing dialog work to VikingHubDialog. Each tab is stored twice: in a list
 * sorted by SortOrder then Id for display, and in a case-insensitive dictionary keyed by Id for
 * lookup. Every change must update both. OnTabsChanged fires after each successful register or
 * unregister, and OnActiveTabChanged is raised through NotifyActiveTabChanged.
 */
using System;
using System.Collections.Generic;

namespace VikingLib.UI.Hub
{
    public static class VikingHubRegistry
    {
        private static readonly List<IVikingHubTab> _tabs = new List<IVikingHubTab>();
        private static readonly Dictionary<string, IVikingHubTab> _tabsById = new Dictionary<string, IVikingHubTab>(StringComparer.OrdinalIgnoreCase);

        public static event Action OnTabsChanged;
        public static event Action<string> OnActiveTabChanged;

        public static bool HasTabs => _tabs.Count > 0;

        public static bool IsOpen => VikingHubDialog.IsOpen;

        public static string ActiveTabId => VikingHubDialog.ActiveTabId;

        /// <summary>
        /// An Id already present replaces the old tab, with Ids compared ignoring case, so
        /// registering "Map" and then "map" leaves one entry. A null tab or a blank Id is ignored
        /// and does not raise OnTabsChanged.
        /// </summary>
        public static void RegisterTab(IVikingHubTab tab)
        {
            if (tab == null || string.IsNullOrWhiteSpace(tab.Id))
            {
                return;
            }

            if (_tabsById.TryGetValue(tab.Id, out var existing))
            {
                _tabs.Remove(existing);
            }

            _tabsById[tab.Id] = tab;
            _tabs.Add(tab);
            // The list is fully re-sorted on every register. Ties in SortOrder fall back to Id
            // ignoring case: two tabs with order 10 and Ids "b" and "A" are listed "A", "b".
            _tabs.Sort((a, b) =>
            {
                int cmp = a.SortOrder.CompareTo(b.SortOrder);
                return cmp != 0 ? cmp : string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);
            });

            OnTabsChanged?.Invoke();
        }

        /// <summary>
        /// Returns false for a blank or unknown Id, and in that case raises no event.
        /// </summary>
        public static bool UnregisterTab(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            if (_tabsById.TryGetValue(id, out var tab))
            {
                _tabsById.Remove(id);
                _tabs.Remove(tab);
                OnTabsChanged?.Invoke();
                return true;
            }

            return false;
        }

        public static bool HasTab(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && _tabsById.ContainsKey(id);
        }

        public static IVikingHubTab GetTab(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            return _tabsById.TryGetValue(id, out var tab) ? tab : null;
        }

        public static IReadOnlyList<IVikingHubTab> GetTabs()
        {
            // Returns the live list, not a copy, so later registrations and removals show through
            // it.
            return _tabs;
        }

        public static void OpenHub(string tabId = null)
        {
            VikingHubDialog.Show(tabId);
        }

        /// <summary>
        /// Unlike OpenHub, this checks that the mod is enabled, that tabs exist and that a player
        /// exists. It hides the inventory with IsTransitioningInventory set so the Hide postfix
        /// leaves the hub alone, then asks Show to save pause state.
        /// </summary>
        public static void OpenHubFromInventory(string tabId = null)
        {
            if (!Configuration.ModConfig.ModEnabled.Value ||
                !HasTabs ||
                Player.m_localPlayer == null)
            {
                return;
            }

            VikingHubDialog.IsTransitioningInventory = true;
            try
            {
                InventoryGui.instance?.Hide();
            }
            finally
            {
                VikingHubDialog.IsTransitioningInventory = false;
            }

            VikingHubDialog.Show(tabId, savePauseState: true);
        }

        public static void CloseHub()
        {
            VikingHubDialog.ForceClose();
        }

        /// <summary>
        /// If the dialog is open, the tab is selected in place; otherwise the hub opens on that
        /// tab.
        /// </summary>
        public static void SwitchTab(string tabId)
        {
            if (VikingHubDialog.Instance != null && VikingHubDialog.IsOpen)
            {
                VikingHubDialog.Instance.SelectTab(tabId);
                return;
            }

            OpenHub(tabId);
        }

        public static void RefreshActiveTab()
        {
            VikingHubDialog.Instance?.RefreshCurrentTab();
        }

        internal static void NotifyActiveTabChanged(string activeTabId)
        {
            OnActiveTabChanged?.Invoke(activeTabId);
        }
    }
}
