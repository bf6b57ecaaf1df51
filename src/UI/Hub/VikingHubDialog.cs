using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;
using VikingLib.UI.Hub.Core;
using VikingLib.UI.Hub.Rendering;

namespace VikingLib.UI.Hub
{
    /// <summary>
    /// The full-screen VikingHub: a backdrop, and a panel with the tab strip and close button on
    /// top and the active tab's page below. One instance is created on first Show and hidden,
    /// not destroyed, on close. The page is rebuilt whenever the view context, the registered
    /// tabs or the hub theme/font change.
    /// </summary>
    public sealed class VikingHubDialog : MonoBehaviour
    {
        public static VikingHubDialog? Instance { get; private set; }

        public static bool IsOpen { get; private set; }

        /// <summary>Id of the tab shown, or null while the hub is closed.</summary>
        public static string? ActiveTabId { get; private set; }

        /// <summary>
        /// Set by callers around InventoryGui.Hide, so the Hide postfix does not close the hub
        /// that is being opened.
        /// </summary>
        public static bool IsTransitioningInventory { get; set; }

        /// <summary>True during the frame in which the hub closed.</summary>
        public static bool WasClosedThisFrame => _closedFrame == Time.frameCount;

        private static int _closedFrame = -1;
        // Opened from the inventory: Back/Escape and the close button return to it.
        private static bool _openedFromInventory;

        private readonly UnityWidgetRenderer _renderer = new UnityWidgetRenderer();
        private HubViewContext _ctx = null!;
        private IVikingHubTab? _activeTab;
        private Image _backdrop = null!;
        private Image _panel = null!;
        private Image _close = null!;
        private RectTransform _topBar = null!;
        private RectTransform _content = null!;

        /// <summary>
        /// Opens the hub on <paramref name="tabId"/>; an unknown or null id keeps the shown tab,
        /// or takes the first one. <paramref name="savePauseState"/> is passed when opening from
        /// the inventory, which closing by Back then reopens.
        /// </summary>
        public static void Show(string? tabId = null, bool savePauseState = false)
        {
            if (Instance == null)
            {
                var go = new GameObject("VikingHubDialog", typeof(RectTransform));
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 100;
                go.AddComponent<GraphicRaycaster>();
                go.AddComponent<VikingHubDialog>();
            }

            _openedFromInventory = savePauseState;
            IsOpen = true;
            Instance!.gameObject.SetActive(true);
            Instance.SelectTab(tabId);
        }

        /// <summary>
        /// Closes the hub at once. With <paramref name="restoreInventory"/> the inventory is shown
        /// again. The game's pause follows <see cref="IsOpen"/> (VikingHubPausePatch), so it ends here.
        /// </summary>
        public static void ForceClose(bool restoreInventory = false)
        {
            if (!IsOpen) return;
            IsOpen = false;
            _closedFrame = Time.frameCount;
            if (Instance != null)
            {
                Instance._activeTab?.OnHide();
                Instance._activeTab = null;
                Instance.gameObject.SetActive(false);
            }

            ActiveTabId = null;
            VikingHubRegistry.NotifyActiveTabChanged(null!);
            if (restoreInventory && InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(null);
            }
        }

        public void SelectTab(string? tabId)
        {
            var tabs = VikingHubRegistry.GetTabs();
            var tab = VikingHubRegistry.GetTab(tabId!) ?? _activeTab ?? (tabs.Count > 0 ? tabs[0] : null);
            if (tab == null)
            {
                ForceClose();
                return;
            }

            if (tab != _activeTab)
            {
                _activeTab?.OnHide();
                _activeTab = tab;
                ActiveTabId = tab.Id;
                _ctx.RequestScrollReset();
                tab.OnShow();
                VikingHubRegistry.NotifyActiveTabChanged(tab.Id);
            }

            Rebuild();
        }

        public void RefreshCurrentTab()
        {
            _activeTab?.OnRefresh();
            Rebuild();
        }

        /// <summary>Escape / gamepad B: the tab may consume it, otherwise the hub closes.</summary>
        public void HandleBackOrClose()
        {
            if (_activeTab != null && _activeTab.HandleBack()) return;
            ForceClose(_openedFromInventory);
        }

        private void Awake()
        {
            Instance = this;
            _ctx = new HubViewContext(Rebuild);
            HubSpriteAtlas.EnsureInitialized();

            _backdrop = NewImage("Backdrop", transform);
            _panel = NewImage("Panel", transform);
            _topBar = NewRect("TopBar", _panel.transform);
            _content = NewRect("Content", _panel.transform);
            _close = NewImage("CloseButton", _panel.transform);
            _close.sprite = HubSpriteAtlas.CloseX;
            var button = _close.gameObject.AddComponent<Button>();
            button.targetGraphic = _close;
            button.onClick.AddListener(() => ForceClose(_openedFromInventory));

            ModConfig.OnHubAppearanceChanged += OnAppearanceChanged;
            VikingHubRegistry.OnTabsChanged += OnTabsChanged;
        }

        private void OnDestroy()
        {
            ModConfig.OnHubAppearanceChanged -= OnAppearanceChanged;
            VikingHubRegistry.OnTabsChanged -= OnTabsChanged;
            if (Instance != this) return;
            Instance = null;
            IsOpen = false;
            ActiveTabId = null;
        }

        private void OnAppearanceChanged()
        {
            VikingHubTheme.ResetCachedFont();
            Rebuild();
        }

        private void OnTabsChanged()
        {
            // A removed active tab gives way to the first remaining one (or closes the hub).
            if (IsOpen && _activeTab != null && VikingHubRegistry.GetTab(_activeTab.Id) != _activeTab)
            {
                _activeTab.OnHide();
                _activeTab = null;
                SelectTab(null);
                return;
            }

            Rebuild();
        }

        private void Rebuild()
        {
            if (!IsOpen || _activeTab == null) return;
            var theme = UnityWidgetRenderer.ResolveActiveTheme();
            LayoutChrome(theme);

            var tabBar = new SubTabBarNode { Id = "HubTabs", SummaryText = _activeTab.GetPortalSummary()?.StatusLine };
            foreach (var tab in VikingHubRegistry.GetTabs())
            {
                var badge = tab.GetPortalSummary()?.AlertBadge;
                tabBar.Tabs.Add(new FilterChip(tab.Id, badge == null ? tab.DisplayName : $"{tab.DisplayName} ({badge})", tab == _activeTab));
            }
            _renderer.Render(new HubView { ViewTitle = "VikingHub.TopBar", Root = tabBar }, _topBar, onButtonClicked: SelectTab);

            if (_activeTab is IStructuredHubTab structured)
            {
                _renderer.Render(structured.BuildView(_ctx), _content, _ctx, SelectTab);
            }
            else
            {
                UnityWidgetRenderer.ClearChildrenImmediate(_content);
                _activeTab.BuildContent(_content);
            }
        }

        private void LayoutChrome(IHubTheme theme)
        {
            // Without blur the world stays visible behind a light dim.
            _backdrop.color = ModConfig.EnableBackdropBlur.Value ? VikingHubTheme.PeatBackdrop : new Color(0f, 0f, 0f, 0.55f);
            Place(_backdrop, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

            float m = theme.OuterMargin, p = theme.PanelPadding, bar = theme.TopBarHeight, size = theme.ButtonHeight;
            var outer = theme.UseNineSliceSprites ? HubSpriteAtlas.PanelOuter : null;
            _panel.sprite = outer ?? HubSpriteAtlas.WhitePixel;
            _panel.type = outer != null ? Image.Type.Sliced : Image.Type.Simple;
            _panel.color = outer != null ? Color.white : UnityWidgetRenderer.ToUnityColor(theme.InputBg);
            Place(_panel, Vector2.zero, Vector2.one, new Vector2(m, m), new Vector2(-m, -m));

            Place(_topBar, new Vector2(0f, 1f), Vector2.one, new Vector2(p, -p - bar), new Vector2(-p - size - theme.Gap, -p));
            Place(_content, Vector2.zero, Vector2.one, new Vector2(p, p), new Vector2(-p, -p - bar - theme.Gap));
            float closeTop = -p - (bar - size) / 2f;
            Place(_close, Vector2.one, Vector2.one, new Vector2(-p - size, closeTop - size), new Vector2(-p, closeTop));
            _close.color = UnityWidgetRenderer.ToUnityColor(theme.TextMuted);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            return UnityWidgetRenderer.CreateRectObj(name, parent).GetComponent<RectTransform>();
        }

        private static Image NewImage(string name, Transform parent)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.sprite = HubSpriteAtlas.WhitePixel;
            return image;
        }

        private static void Place(Component c, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var rt = c.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }
    }
}
