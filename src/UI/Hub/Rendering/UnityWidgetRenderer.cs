/*
 * Turns a HubView tree of layout and widget nodes into live Unity UI objects under a container
 * RectTransform. Render records the focused input's caret and each ScrollRect's offset, destroys
 * the old children, and walks the tree through RenderNode's type switch into one Render* method
 * per node kind. It then forces layout and restores scroll offsets, fade masks and focus. Theme
 * and font are read from ModConfig on every render, and interactions go back through
 * HubViewContext calls or the portal and button callbacks passed in. The only shared instance
 * state is a chevron-gutter flag that card renderers set around their children and stat rows read.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;
using VikingLib.UI.Hub.Core;

namespace VikingLib.UI.Hub.Rendering
{
    /// <summary>
    /// Its only field is _reserveChevronGutter, which is restored after each card, so one instance
    /// can be reused across renders; every Render call rebuilds the container from scratch.
    /// </summary>
    public sealed class UnityWidgetRenderer
    {
        /// <summary>
        /// RenderCard (when expanded) and RenderSelectableCard set this to whether any visible
        /// direct child StatRowNode has breakdown data, and restore it in a finally block once
        /// their children are rendered. Nested cards therefore get their own scope, and the outer
        /// value comes back afterwards. RenderStatRow ORs it with its own breakdown check to decide
        /// whether to reserve the 12px chevron slot. It is false outside any card.
        /// </summary>
        private bool _reserveChevronGutter;
        /// <summary>
        /// Maps <see cref="HubThemePreset"/> from config to a concrete palette.
        /// Defaults to <see cref="OakBronzeTheme"/> when the ModConfig value is missing.
        /// </summary>
        public static IHubTheme ResolveActiveTheme()
        {
            // An enum value with no matching case also lands on the default branch and gets
            // OakBronze. A new theme object is created on every call, so nothing is cached between
            // renders.
            var preset = ModConfig.HubTheme != null ? ModConfig.HubTheme.Value : HubThemePreset.OakBronze;
            switch (preset)
            {
                case HubThemePreset.BasicPrototype:
                    return new BasicPrototypeTheme();
                case HubThemePreset.OakBronze:
                default:
                    return new OakBronzeTheme();
            }
        }

        /// <summary>
        /// Active hub font: Valheim's font by default, falling back to TMP's default font when it is not available.
        /// When the user picks <see cref="HubFontPreset.LiberationSans"/>, returns TMP's default font
        /// (or Valheim's font if no default is set).
        /// </summary>
        public static TMP_FontAsset ResolveActiveFont()
        {
            // A null config entry skips this branch and takes the default path below. Both paths
            // can return null when neither font exists; ConfigureText then leaves TMP's own font
            // in place.
            if (ModConfig.HubFont != null && ModConfig.HubFont.Value == HubFontPreset.LiberationSans)
            {
                return TMP_Settings.defaultFontAsset != null ? TMP_Settings.defaultFontAsset : VikingHubTheme.GetValheimFont();
            }

            return VikingHubTheme.GetValheimFont() ?? TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Each HubColor channel is divided by 255, so a component of 128 becomes about 0.502 and
        /// 255 becomes 1.0; alpha is converted the same way.
        /// </summary>
        public static Color ToUnityColor(HubColor c) => new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);

        /// <summary>
        /// Full rebuild entry point: every call discards the previous widget tree and builds a new
        /// one. ctx may be null, in which case chips, tabs, toggles and search edits do nothing
        /// beyond their own callbacks. A null view or container returns before anything is touched.
        /// </summary>
        public void Render(HubView view, RectTransform container, HubViewContext ctx = null, Action<string> onPortalClicked = null, Action<string> onButtonClicked = null)
        {
            if (view == null || container == null) return;
            // Called ahead of the tree walk, which reads HubSpriteAtlas sprites and icons
            // throughout.
            HubSpriteAtlas.EnsureInitialized();

            // Both are resolved per render, so a changed theme or font setting shows up on the
            // next rebuild with no other wiring.
            var theme = ResolveActiveTheme();
            var font = ResolveActiveFont();

            // Focus and caret are recorded before the old children are cleared, because the input
            // field that holds them is destroyed by the rebuild. Only the first focused field
            // found is recorded, inactive objects included through the true argument.
            bool wasFocused = false;
            int cursorPos = 0;
            var inputs = container.GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i] != null && inputs[i].isFocused)
                {
                    wasFocused = true;
                    cursorPos = inputs[i].caretPosition;
                    break;
                }
            }

            // Consuming the request clears it, so a reset applies to exactly this render. When it
            // is set, no offsets are saved and every new ScrollRect keeps its default top
            // position.
            bool resetRequested = ctx != null && ctx.ConsumeResetScrollRequested();

            Dictionary<string, float> savedScrollY = null;
            if (!resetRequested)
            {
                // Offsets are keyed by the ScrollRect GameObject's name, which for scroll columns
                // and grids is the node Id or a fixed default. Two scroll views with the same name
                // share one entry: the later one in traversal order overwrites the earlier, and on
                // restore both receive that value. Only the content's anchored Y is stored, and
                // scroll views with no content are skipped.
                var scrolls = container.GetComponentsInChildren<ScrollRect>(true);
                if (scrolls.Length > 0)
                {
                    savedScrollY = new Dictionary<string, float>(scrolls.Length, StringComparer.Ordinal);
                    for (int i = 0; i < scrolls.Length; i++)
                    {
                        var scroll = scrolls[i];
                        if (scroll != null && scroll.content != null)
                        {
                            savedScrollY[scroll.gameObject.name] = scroll.content.anchoredPosition.y;
                        }
                    }
                }
            }

            // Old children are removed before new ones are created, so the GetComponentsInChildren
            // calls after rendering see only the new tree.
            ClearChildrenImmediate(container);

            // An invisible root leaves the container empty; the layout, fade and validation steps
            // below still run on it.
            if (view.Root != null && view.Root.Visible)
            {
                var rendered = RenderNode(view.Root, container, theme, font, ctx, onPortalClicked, onButtonClicked);
                if (rendered != null)
                {
                    // The root is stretched over the whole container with zero insets, whatever
                    // anchors its own renderer set.
                    StretchToFill(rendered, 0f, 0f, 0f, 0f);
                }
            }

            // Layout and canvases are forced now instead of at the end of the frame, so content
            // and viewport heights are final before ApplyScrollPositions and the fade controllers
            // read them. Restoring earlier would compute max scroll from the initial sizes of the
            // freshly built objects.
            LayoutRebuilder.ForceRebuildLayoutImmediate(container);
            Canvas.ForceUpdateCanvases();

            if (savedScrollY != null && savedScrollY.Count > 0)
            {
                // clampToBounds is false here, so a saved offset survives even when the rebuilt
                // content is not taller than its viewport; in that case it is only kept
                // non-negative.
                ApplyScrollPositions(container, savedScrollY, clampToBounds: false);
            }

            // Fade masks were first computed in Bind, before layout had run; this recomputes them
            // from the final sizes and the restored offsets.
            RefreshScrollFades(container);
            RuntimeLayoutValidator.ValidateIfEnabled(container, view.ViewTitle);

            // Focus goes back to the first input field in the new tree in hierarchy order; it is
            // not matched by name to the field that had it. onFocusSelectAll is turned off so
            // activation does not select all the text. The caret is clamped to the new text
            // length: a saved caret of 12 with a 5-character text becomes 5, and null text clamps
            // to 0.
            if (wasFocused)
            {
                var newInputs = container.GetComponentsInChildren<TMP_InputField>(true);
                if (newInputs.Length > 0 && newInputs[0] != null)
                {
                    newInputs[0].onFocusSelectAll = false;
                    newInputs[0].ActivateInputField();
                    newInputs[0].caretPosition = Mathf.Clamp(cursorPos, 0, newInputs[0].text?.Length ?? 0);
                }
            }
        }

        /// <summary>
        /// Restores saved content offsets by matching each ScrollRect's GameObject name. Scroll
        /// views missing content or viewport, or with no saved entry, are left alone. It needs
        /// current rect sizes, since max scroll is content height minus viewport height.
        /// </summary>
        internal static void ApplyScrollPositions(RectTransform container, Dictionary<string, float> savedScrollY, bool clampToBounds)
        {
            if (container == null || savedScrollY == null || savedScrollY.Count == 0) return;

            var scrolls = container.GetComponentsInChildren<ScrollRect>(true);
            for (int i = 0; i < scrolls.Length; i++)
            {
                var scroll = scrolls[i];
                if (scroll == null || scroll.content == null || scroll.viewport == null) continue;
                if (!savedScrollY.TryGetValue(scroll.gameObject.name, out var y)) continue;

                // Worked example: content 1000 tall in a 400 viewport gives maxScroll 600. A saved
                // y of 150 stays 150, and the normalized position becomes 1 - 150/600 = 0.75,
                // where 1 is the top and 0 the bottom. A saved 900 clamps to 600, which is
                // normalized 0.
                var maxScroll = Mathf.Max(0f, scroll.content.rect.height - scroll.viewport.rect.height);
                // When content overflows by more than 0.01, y is always clamped into 0..maxScroll.
                // With no overflow, clampToBounds decides: true clamps to 0, pinning the top,
                // while false only removes negative values and keeps a positive offset.
                var clampedY = (clampToBounds || maxScroll > 0.01f)
                    ? Mathf.Clamp(y, 0f, maxScroll)
                    : Mathf.Max(0f, y);

                // StopMovement discards leftover inertia so the ScrollRect does not drift away
                // from the restored offset on its next update.
                scroll.StopMovement();
                var pos = scroll.content.anchoredPosition;
                pos.y = clampedY;
                scroll.content.anchoredPosition = pos;

                if (maxScroll > 0.01f)
                {
                    // The normalized position is set as well, so the ScrollRect's own value
                    // matches the anchored position just written. It is skipped when there is
                    // nothing to scroll, which also avoids dividing by a near-zero maxScroll.
                    scroll.verticalNormalizedPosition = Mathf.Clamp01(1f - (clampedY / maxScroll));
                }
                else if (clampToBounds)
                {
                    // Non-overflowing content with clamping requested is pinned to the top.
                    scroll.verticalNormalizedPosition = 1f;
                }
            }
        }

        /// <summary>
        /// Recomputes the fade padding of every ScrollFadeController under the container, inactive
        /// ones included; null entries are skipped.
        /// </summary>
        internal static void RefreshScrollFades(RectTransform container)
        {
            if (container == null) return;

            var controllers = container.GetComponentsInChildren<ScrollFadeController>(true);
            for (int i = 0; i < controllers.Length; i++)
            {
                controllers[i]?.UpdateMaskPadding();
            }
        }

        /// <summary>
        /// Children are visited from the last index down because each one is detached from the
        /// parent, which shifts later indices. Destroy only takes effect at the end of the frame,
        /// so each child is deactivated and unparented first. That removes it at once from layout
        /// and from the container's GetComponentsInChildren results. parent must not be null.
        /// </summary>
        public static void ClearChildrenImmediate(RectTransform parent)
        {
            for (var i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i).gameObject;
                child.SetActive(false);
                child.transform.SetParent(null, false);
                GameObject.Destroy(child);
            }
        }

        /// <summary>
        /// Central dispatch: invisible nodes and node types with no case return null, and callers
        /// that size the result check for null. Cases are tried top to bottom and the first
        /// matching type wins, so a type derived from another listed type must sit above it to
        /// reach its own renderer. The returned RectTransform is the node's root object.
        /// </summary>
        private RectTransform RenderNode(HubNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            if (!node.Visible) return null;

            switch (node)
            {
                case MasterDetailNode md: return RenderMasterDetail(md, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case BentoGridNode bg: return RenderBentoGrid(bg, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case FilterBarNode fb: return RenderFilterBar(fb, parent, theme, font, ctx);
                case SubTabBarNode stb: return RenderSubTabBar(stb, parent, theme, font, ctx, onButtonClicked);
                case ScrollColumnNode sc: return RenderScrollColumn(sc, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case ScrollGridNode sg: return RenderScrollGrid(sg, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case SplitPaneNode sp: return RenderSplitPane(sp, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case CardNode card: return RenderCard(card, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case IconGridNode ig: return RenderIconGrid(ig, parent, theme, font, ctx);
                case StatRowNode sr: return RenderStatRow(sr, parent, theme, font, ctx);
                case ProgressBarNode pb: return RenderProgressBar(pb, parent, theme, font, ctx);
                case BadgeNode badge: return RenderBadge(badge, parent, theme, font);
                case PortalTileNode pt: return RenderPortalTile(pt, parent, theme, font, onPortalClicked);
                case SelectableCardNode scn: return RenderSelectableCard(scn, parent, theme, font, ctx, onPortalClicked, onButtonClicked);
                case HeroHeaderNode hh: return RenderHeroHeader(hh, parent, theme, font);
                case ButtonNode btn: return RenderButton(btn, parent, theme, font, onButtonClicked);
                case TextNode txt: return RenderText(txt, parent, theme, font);
                default: return null;
            }
        }

        /// <summary>
        /// Master and detail sit side by side in a horizontal group, padded by PanelPadding left
        /// and right and by Gap top and bottom, with a fixed 16 spacing. Each pane is a vertical
        /// stack whose children take full width at their preferred heights, and both panes stretch
        /// to full height. A missing or invisible master or detail pane is simply not created.
        /// </summary>
        private RectTransform RenderMasterDetail(MasterDetailNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "MasterDetail" : node.Id, parent);
            var layout = go.AddComponent<HorizontalLayoutGroup>();
            // Theme padding values are rounded to whole pixels for RectOffset, so 14.6 becomes 15.
            int p = Mathf.RoundToInt(theme.PanelPadding);
            layout.padding = new RectOffset(p, p, Mathf.RoundToInt(theme.Gap), Mathf.RoundToInt(theme.Gap));
            layout.spacing = 16f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            if (node.Master != null && node.Master.Visible)
            {
                var masterPane = CreateRectObj("MasterPane", go.transform);
                var mpLayout = masterPane.AddComponent<VerticalLayoutGroup>();
                mpLayout.spacing = theme.Gap;
                mpLayout.childControlWidth = true;
                mpLayout.childControlHeight = true;
                mpLayout.childForceExpandWidth = true;
                mpLayout.childForceExpandHeight = false;

                var le = masterPane.AddComponent<LayoutElement>();
                // A fixed master width pins both min and preferred width and gives the master no
                // flexible share, so the detail pane (flexible 1) takes all the remaining width.
                if (node.MasterFixedWidth.HasValue)
                {
                    le.minWidth = node.MasterFixedWidth.Value;
                    le.preferredWidth = node.MasterFixedWidth.Value;
                    le.flexibleWidth = 0f;
                }
                else
                {
                    // In ratio mode the master gets min width 330 and a flexible weight clamped to
                    // 0.15..0.7, while the detail weight is derived from the unclamped ratio.
                    // Example: MasterRatio 0.35 gives weights 0.35 and 0.65. MasterRatio 0.9 gives
                    // 0.7 for the master and max(0.2, 0.1) = 0.2 for the detail. Width left over
                    // beyond the panes' own sizes is shared by those weights.
                    le.minWidth = 330f;
                    le.flexibleWidth = Mathf.Clamp(node.MasterRatio, 0.15f, 0.7f);
                }
                le.flexibleHeight = 1f;

                RenderNode(node.Master, masterPane.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
            }

            if (node.Detail != null && node.Detail.Visible)
            {
                var detailPane = CreateRectObj("DetailPane", go.transform);
                var dpLayout = detailPane.AddComponent<VerticalLayoutGroup>();
                dpLayout.spacing = theme.Gap;
                dpLayout.childControlWidth = true;
                dpLayout.childControlHeight = true;
                dpLayout.childForceExpandWidth = true;
                dpLayout.childForceExpandHeight = false;

                var le = detailPane.AddComponent<LayoutElement>();
                le.minWidth = 320f;
                // The detail pane keeps its 320 minimum width in both modes.
                le.flexibleWidth = node.MasterFixedWidth.HasValue ? 1f : Mathf.Max(0.2f, 1f - node.MasterRatio);
                le.flexibleHeight = 1f;

                RenderNode(node.Detail, detailPane.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Lays items out in one of two ways. A strict uniform grid is used when CellMinHeight and
        /// CellMaxHeight are both set and within 1.5 of each other. Otherwise items go into a
        /// masonry layout of equal-width columns filled by estimated height. Any centering option
        /// or a MaxWidth wraps the content in a centered, fixed-size container, and Columns below 1
        /// are treated as 1.
        /// </summary>
        private RectTransform RenderBentoGrid(BentoGridNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "BentoGrid" : node.Id, parent);

            var gridLayoutElement = go.AddComponent<LayoutElement>();
            gridLayoutElement.flexibleWidth = 1f;
            // Only vertical centering lets the grid take extra height from its parent, giving the
            // centered container room to sit in the middle.
            if (node.CenterVertically)
            {
                gridLayoutElement.flexibleHeight = 1f;
            }

            Transform columnsParent = go.transform;
            RectTransform containerRt = null;

            // The container is anchored and pivoted at the parent's center with a fixed size:
            // MaxWidth (or 920 when unset) by 520, so it does not follow the parent's width. The
            // uniform path later replaces the 520 with the computed grid height. The masonry path
            // keeps it and stretches the columns row over the container.
            if (node.CenterHorizontally || node.CenterVertically || node.MaxWidth.HasValue)
            {
                var containerGo = CreateRectObj("CenteredContainer", go.transform);
                containerRt = containerGo.GetComponent<RectTransform>();
                containerRt.anchorMin = new Vector2(0.5f, 0.5f);
                containerRt.anchorMax = new Vector2(0.5f, 0.5f);
                containerRt.pivot = new Vector2(0.5f, 0.5f);
                float mw = node.MaxWidth ?? 920f;
                containerRt.sizeDelta = new Vector2(mw, 520f); 
                columnsParent = containerGo.transform;
            }

            int columns = Mathf.Max(1, node.Columns);
            // Example: min 120 and max 121 count as uniform, since the difference of 1 is under
            // 1.5; min 120 and max 160 fall through to masonry. With only one bound set, the grid
            // is always masonry.
            bool strictUniformGrid = node.CellMinHeight.HasValue && node.CellMaxHeight.HasValue && Mathf.Abs(node.CellMinHeight.Value - node.CellMaxHeight.Value) < 1.5f;

            if (strictUniformGrid)
            {
                var gridGo = CreateRectObj("UniformGrid", columnsParent);
                var gRt = gridGo.GetComponent<RectTransform>();
                StretchToFill(gRt, 0f, 0f, 0f, 0f);
                
                var grid = gridGo.AddComponent<GridLayoutGroup>();
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = columns;
                // Cell width shares the target width among the columns after spacing, with a floor
                // of 140. Example with Gap 8: spacing is 12, so 920 wide in 3 columns gives (920 -
                // 24) / 3, about 298.7 per cell; 8 columns would give about 104.5, raised to 140.
                // The grid sizes every child to the cell, so the items' own preferred heights are
                // ignored here.
                grid.spacing = new Vector2(theme.Gap * 1.5f, theme.Gap * 1.5f);
                grid.childAlignment = TextAnchor.UpperCenter;
                
                float mw = node.MaxWidth ?? 920f;
                float cellWidth = (mw - grid.spacing.x * (columns - 1)) / columns;
                float cellHeight = node.CellMinHeight.Value;
                grid.cellSize = new Vector2(
                    Mathf.Max(140f, cellWidth),
                    cellHeight);

                int visibleItems = 0;
                for (int i = 0; i < node.Items.Count; i++)
                {
                    if (!node.Items[i].Visible) continue;
                    visibleItems++;
                    RenderNode(node.Items[i], gridGo.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                }

                // The grid's height is written onto the root's LayoutElement so the parent layout
                // reserves that space. Example: 7 visible items in 3 columns give ceil(7/3) = 3
                // rows; with cells 120 tall and spacing 12 that is 3*120 + 2*12 = 384. No visible
                // items give 0.
                int rowsCount = visibleItems > 0 ? Mathf.CeilToInt((float)visibleItems / columns) : 0;
                float totalHeight = rowsCount > 0 ? (rowsCount * cellHeight) + ((rowsCount - 1) * grid.spacing.y) : 0f;
                gridLayoutElement.minHeight = totalHeight;
                gridLayoutElement.preferredHeight = totalHeight;
                // When centered, the container takes exactly the grid's height instead of the
                // default 520.
                if (containerRt != null)
                {
                    containerRt.sizeDelta = new Vector2(mw, totalHeight);
                }
            }
            else
            {
                // needsArrangement is true only when no centering option and no MaxWidth are set.
                // In that case the root itself becomes a vertical group with a fitter, so it grows
                // to the columns row's preferred height. With a centered container, the columns
                // row is stretched over that container instead.
                bool needsArrangement = (!node.CenterHorizontally && !node.CenterVertically && !node.MaxWidth.HasValue);
                if (needsArrangement)
                {
                    var gridVertical = go.AddComponent<VerticalLayoutGroup>();
                    gridVertical.childControlWidth = true;
                    gridVertical.childControlHeight = true;
                    gridVertical.childForceExpandWidth = true;
                    gridVertical.childForceExpandHeight = false;

                    var fitter = go.AddComponent<ContentSizeFitter>();
                    fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                    fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                }

                // The row of columns fits its height to its tallest column, and columns are
                // top-aligned.
                var row = CreateRectObj("BentoColumns", columnsParent);
                if (!needsArrangement)
                {
                    StretchToFill(row.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
                }
                var rowLayout = row.AddComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = theme.Gap;
                rowLayout.childAlignment = TextAnchor.UpperCenter;
                rowLayout.childControlWidth = true;
                rowLayout.childControlHeight = true;
                rowLayout.childForceExpandWidth = true;
                rowLayout.childForceExpandHeight = false;
                var rowFitter = row.AddComponent<ContentSizeFitter>();
                rowFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                rowFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                var columnParents = new Transform[columns];
                for (var i = 0; i < columns; i++)
                {
                    var columnGo = CreateRectObj($"Column_{i}", row.transform);
                    var columnLayout = columnGo.AddComponent<VerticalLayoutGroup>();
                    columnLayout.spacing = theme.Gap;
                    columnLayout.childAlignment = TextAnchor.UpperCenter;
                    columnLayout.childControlWidth = true;
                    columnLayout.childControlHeight = true;
                    columnLayout.childForceExpandWidth = true;
                    columnLayout.childForceExpandHeight = false;
                    // Preferred width 0 with flexible 1 on every column makes the row split its
                    // width equally among them, whatever the cards inside would prefer.
                    var columnLayoutElement = columnGo.AddComponent<LayoutElement>();
                    columnLayoutElement.minWidth = 0f;
                    columnLayoutElement.preferredWidth = 0f;
                    columnLayoutElement.flexibleWidth = 1f;
                    columnParents[i] = columnGo.transform;
                }
                // Running estimated height per column, used only to choose where the next item
                // goes; real rendered heights are never read back.
                var columnHeights = new float[columns];
                for (var i = 0; i < node.Items.Count; i++)
                {
                    var item = node.Items[i];
                    if (!item.Visible) continue;
                    int chosen;
                    // An explicit PreferredColumn is clamped into range, so 5 with 3 columns lands
                    // in column 2 and -1 in column 0. Items without one go to the shortest column
                    // so far, and the strict comparison sends ties to the lowest index. Example:
                    // heights [200, 150, 150] pick column 1.
                    if (item.PreferredColumn.HasValue)
                    {
                        chosen = Mathf.Clamp(item.PreferredColumn.Value, 0, columns - 1);
                    }
                    else
                    {
                        chosen = 0;
                        for (int j = 1; j < columns; j++)
                        {
                            if (columnHeights[j] < columnHeights[chosen]) chosen = j;
                        }
                    }
                    RenderNode(item, columnParents[chosen], theme, font, ctx, onPortalClicked, onButtonClicked);
                    // ignoreExpanded leaves expanded stat-row and progress-bar breakdowns out of
                    // the estimate, so toggling a breakdown does not change which column later
                    // items land in on the next rebuild. Gap is added per item to match the
                    // column's spacing.
                    columnHeights[chosen] += EstimateNodeHeight(item, theme, ignoreExpanded: true) + theme.Gap;
                }
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Builds a fixed 44-tall bar holding an optional search box followed by one chip per
        /// category. The search box appears only when ShowSearch is set and Placeholder is
        /// non-empty. Chip clicks and search edits report through ctx and do nothing when ctx is
        /// null.
        /// </summary>
        private RectTransform RenderFilterBar(FilterBarNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "FilterBar" : node.Id, parent);
            var barLayout = go.AddComponent<LayoutElement>();
            barLayout.minHeight = 44f;
            barLayout.preferredHeight = 44f;
            barLayout.flexibleHeight = 0f;
            barLayout.flexibleWidth = 1f;

            var layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(4, 6, 4, 4);
            layout.spacing = theme.SmallGap;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            if (node.ShowSearch && !string.IsNullOrEmpty(node.Placeholder))
            {
                var searchGo = CreateRectObj("SearchBox", go.transform);
                var searchElement = searchGo.AddComponent<LayoutElement>();
                searchElement.minWidth = 170f;
                searchElement.preferredWidth = 220f;
                searchElement.flexibleWidth = 1f;

                var searchBg = searchGo.AddComponent<Image>();
                ApplySurfaceSprite(searchBg, theme, HubSpriteAtlas.SearchBg, theme.InputBg);

                // The Text Area child is inset 10 by 4 and clipped by a RectMask2D; it is the
                // viewport TMP_InputField scrolls text within, and the placeholder and text both
                // fill it.
                var textAreaGo = CreateRectObj("Text Area", searchGo.transform);
                var textAreaRt = textAreaGo.GetComponent<RectTransform>();
                textAreaRt.anchorMin = Vector2.zero;
                textAreaRt.anchorMax = Vector2.one;
                textAreaRt.offsetMin = new Vector2(10f, 4f);
                textAreaRt.offsetMax = new Vector2(-10f, -4f);
                textAreaGo.AddComponent<RectMask2D>();

                var phGo = CreateRectObj("Placeholder", textAreaGo.transform);
                var phRt = phGo.GetComponent<RectTransform>();
                StretchToFill(phRt, 0f, 0f, 0f, 0f);
                var placeholder = AddTmp(phGo, font, theme.FontBody, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineLeft);
                placeholder.text = node.Placeholder;
                placeholder.fontStyle = FontStyles.Italic;

                var txtGo = CreateRectObj("Text", textAreaGo.transform);
                var txtRt = txtGo.GetComponent<RectTransform>();
                StretchToFill(txtRt, 0f, 0f, 0f, 0f);
                var txtTmp = AddTmp(txtGo, font, theme.FontBody, ToUnityColor(theme.TextPrimary), TextAlignmentOptions.MidlineLeft);

                // The input field is added after its viewport, text and placeholder objects exist
                // so it can be wired to them. Its text is assigned before the listener is
                // attached, so filling in the current SearchText does not call SetSearch.
                var input = searchGo.AddComponent<TMP_InputField>();
                input.textViewport = textAreaRt;
                input.textComponent = txtTmp;
                input.placeholder = placeholder;
                input.targetGraphic = searchBg;
                input.text = node.SearchText ?? string.Empty;
                // Every edit forwards the whole current string to ctx.SetSearch.
                input.onValueChanged.AddListener(val => ctx?.SetSearch(val));
            }

            foreach (var chip in node.Chips)
            {
                var chipGo = CreateRectObj("Chip_" + chip.Id, go.transform);
                var chipBg = chipGo.AddComponent<Image>();
                // Falls back to the badge sprite when the tab sprite is missing.
                // ApplySurfaceSprite then falls back to the flat colour when that sprite is
                // missing too or the theme turns nine-slice sprites off.
                var chipSprite = chip.IsActive ? HubSpriteAtlas.TabActive : HubSpriteAtlas.TabInactive;
                ApplySurfaceSprite(chipBg, theme, chipSprite ?? HubSpriteAtlas.BadgeBg, chip.IsActive ? theme.SelectedCardBg : theme.ButtonBg);

                var btn = chipGo.AddComponent<Button>();
                btn.targetGraphic = chipBg;
                // Id and flag are copied into locals so each chip's lambda keeps its own values.
                string capturedId = chip.Id;
                bool resetScroll = node.ResetScrollOnFilter;
                // With ResetScrollOnFilter, the chip goes through ctx.SetCategory. Otherwise the
                // category is set directly: a null or blank id becomes "all", the comparison
                // ignores case, and a rebuild is requested only when the category actually
                // changes, so clicking the active chip does nothing.
                btn.onClick.AddListener(() =>
                {
                    if (ctx == null) return;
                    if (resetScroll)
                    {
                        ctx.SetCategory(capturedId);
                    }
                    else
                    {
                        string nextCat = string.IsNullOrWhiteSpace(capturedId) ? "all" : capturedId;
                        if (!string.Equals(ctx.ActiveCategory, nextCat, StringComparison.OrdinalIgnoreCase))
                        {
                            ctx.ActiveCategory = nextCat;
                            ctx.RequestRebuild();
                        }
                    }
                });

                var chipLabelGo = CreateRectObj("Label", chipGo.transform);
                StretchToFill(chipLabelGo.GetComponent<RectTransform>(), 10f, 4f, 10f, 4f);
                var label = AddTmp(chipLabelGo, font, theme.FontCaption, ToUnityColor(chip.IsActive ? theme.Accent : theme.TextMuted), TextAlignmentOptions.Center);
                label.text = chip.IsActive ? $"<b>{chip.Label}</b>" : chip.Label;
                label.textWrappingMode = TextWrappingModes.NoWrap;

                // Width is estimated from the character count rather than measured text: 7.5 per
                // character plus 22, at least 56. Example: "Weapons" (7 characters) gives 74.5,
                // while "Ax" gives 37, raised to 56.
                var approxWidth = Mathf.Max(56f, chip.Label.Length * 7.5f + 22f);
                var chipElement = chipGo.AddComponent<LayoutElement>();
                chipElement.minWidth = approxWidth;
                chipElement.preferredWidth = approxWidth;
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Tab strip. Each tab is a sprite-backed plate with a centered label; the active tab uses
        /// the active tab sprite and an accent-coloured bold label.
        ///
        /// When <see cref="SubTabBarNode.OnTabSelected"/> is set, each tab's click calls that lambda,
        /// requests a scroll reset and a rebuild. Otherwise the click goes to the button callback,
        /// or falls back to <c>ctx.SetCategory</c>.
        /// </summary>
        private RectTransform RenderSubTabBar(SubTabBarNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "SubTabBar" : node.Id, parent);

            var barLayout = go.AddComponent<LayoutElement>();
            barLayout.minHeight = 44f;
            barLayout.preferredHeight = 44f;
            barLayout.flexibleHeight = 0f;
            barLayout.flexibleWidth = 1f;

            var layout = go.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(4, 6, 4, 4);
            layout.spacing = theme.SmallGap;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            for (var i = 0; i < node.Tabs.Count; i++)
            {
                var tab = node.Tabs[i];
                var tabGo = CreateRectObj($"SubTab_{tab.Id}", go.transform);
                var tabBg = tabGo.AddComponent<Image>();
                var tabSprite = tab.IsActive ? HubSpriteAtlas.TabActive : HubSpriteAtlas.TabInactive;
                ApplySurfaceSprite(tabBg, theme, tabSprite ?? HubSpriteAtlas.BadgeBg, tab.IsActive ? theme.SelectedCardBg : theme.ButtonBg);

                var btn = tabGo.AddComponent<Button>();
                btn.targetGraphic = tabBg;
                string capturedId = tab.Id;
                btn.onClick.AddListener(() =>
                {
                    // Tab selections reset the view's scroll position back to top and rebuild
                    // so the newly-active tab styling applies.
                    if (node.OnTabSelected != null)
                    {
                        node.OnTabSelected(capturedId);
                        ctx?.RequestScrollReset();
                        ctx?.RequestRebuild();
                        return;
                    }

                    if (onButtonClicked != null)
                    {
                        onButtonClicked(capturedId);
                        return;
                    }

                    ctx?.SetCategory(capturedId);
                });

                var tabLabelGo = CreateRectObj("Label", tabGo.transform);
                StretchToFill(tabLabelGo.GetComponent<RectTransform>(), 12f, 4f, 12f, 4f);
                var tabLabel = AddTmp(tabLabelGo, font, theme.FontCaption, ToUnityColor(tab.IsActive ? theme.Accent : theme.TextMuted), TextAlignmentOptions.Center);
                tabLabel.text = tab.IsActive ? $"<b>{tab.Label}</b>" : tab.Label;
                tabLabel.textWrappingMode = TextWrappingModes.NoWrap;

                // Tabs use a wider minimum than chips: 7.5 per character plus 28, at least 84.
                // Example: "All" gives 50.5, raised to 84; "Equipment" (9 characters) gives 95.5.
                var approxWidth = Mathf.Max(84f, tab.Label.Length * 7.5f + 28f);
                var tabElement = tabGo.AddComponent<LayoutElement>();
                tabElement.minWidth = approxWidth;
                tabElement.preferredWidth = approxWidth;
            }

            if (!string.IsNullOrWhiteSpace(node.SummaryText))
            {
                // A flexible spacer takes up the free width so the summary badge sits at the right
                // end of the bar.
                var summarySpacer = CreateRectObj("Spacer", go.transform);
                var summarySpacerElement = summarySpacer.AddComponent<LayoutElement>();
                summarySpacerElement.flexibleWidth = 1f;

                var summaryGo = CreateRectObj("SummaryBadge", go.transform);
                var summaryLayoutElement = summaryGo.AddComponent<LayoutElement>();
                summaryLayoutElement.minWidth = 0f;
                var badge = summaryGo.AddComponent<Image>();
                // The summary badge uses the badge sprite only when the theme turns nine-slice
                // sprites on and the sprite exists; otherwise it uses a flat white pixel. Either
                // way it is tinted with a fixed hex colour rather than a theme colour, and it does
                // not catch clicks.
                if (theme.UseNineSliceSprites && HubSpriteAtlas.BadgeBg != null)
                {
                    badge.sprite = HubSpriteAtlas.BadgeBg;
                    badge.type = Image.Type.Sliced;
                }
                else
                {
                    badge.sprite = HubSpriteAtlas.WhitePixel;
                    badge.type = Image.Type.Simple;
                }
                badge.color = ToUnityColor(HubColor.FromHex("#2A1C12").WithAlpha(245));
                badge.raycastTarget = false;

                var summaryTextGo = CreateRectObj("Text", summaryGo.transform);
                var summaryTextElement = summaryTextGo.AddComponent<LayoutElement>();
                summaryTextElement.minWidth = 0f;
                var summaryLayout = summaryGo.AddComponent<HorizontalLayoutGroup>();
                summaryLayout.padding = new RectOffset(10, 10, 4, 4);
                summaryLayout.childAlignment = TextAnchor.MiddleCenter;
                summaryLayout.childControlWidth = true;
                summaryLayout.childControlHeight = true;
                summaryLayout.childForceExpandWidth = false;
                summaryLayout.childForceExpandHeight = false;

                // SummaryToneKey picks the text colour through ResolveToneColor, with TextPrimary
                // for an empty or unrecognised key.
                var summaryColor = ResolveToneColor(node.SummaryToneKey, theme, theme.TextPrimary);
                var summaryLabel = AddTmp(summaryTextGo, font, theme.FontCaption, summaryColor, TextAlignmentOptions.Center);
                summaryLabel.text = node.SummaryText;
                summaryLabel.textWrappingMode = TextWrappingModes.NoWrap;
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Builds a vertical-only ScrollRect in three levels: the root, a Viewport that clips with
        /// a soft RectMask2D, and a Content object that stacks the visible children. Content is
        /// anchored to the top edge and grows downward through its ContentSizeFitter, so its height
        /// equals the children's preferred heights plus padding and spacing.
        /// </summary>
        private RectTransform RenderScrollColumn(ScrollColumnNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "ScrollColumn" : node.Id, parent);
            var le = go.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.flexibleHeight = 1f;

            var scroll = go.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Sensitivity 140 sets how far one wheel step moves the content.
            scroll.scrollSensitivity = 140f;
            // Release momentum quickly and hard-stop at both ends
            // so trackpad/wheel flicks can't carry the content past the edges.
            scroll.decelerationRate = 0.05f;
            scroll.verticalScrollbar = null;

            var viewportGo = CreateRectObj("Viewport", go.transform);
            StretchToFill(viewportGo.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // Transparent hit surface over the whole viewport so wheel/drag events fire even over
            // padding gaps or at the bottom edge below short content.
            var viewportImage = viewportGo.AddComponent<Image>();
            viewportImage.color = Color.clear;
            viewportImage.raycastTarget = true;
            var viewportMask = viewportGo.AddComponent<RectMask2D>();
            // Softness 40 on Y fades the top and bottom 40 units of the viewport.
            // ScrollFadeController later cancels either fade with negative padding when that edge
            // is reached.
            viewportMask.softness = new Vector2Int(0, 40);
            scroll.viewport = viewportGo.GetComponent<RectTransform>();
            var fadeController = go.AddComponent<ScrollFadeController>();

            var contentGo = CreateRectObj("Content", viewportGo.transform);
            var contentRt = contentGo.GetComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            // The initial height of 100 is replaced by the ContentSizeFitter on the first layout
            // pass.
            contentRt.sizeDelta = new Vector2(0f, 100f);

            var vert = contentGo.AddComponent<VerticalLayoutGroup>();
            // Extra bottom padding keeps the last row comfortably above the viewport edge.
            vert.padding = new RectOffset(2, 2, 10, 20);
            // ItemGap overrides the theme gap whenever it is set, including to 0.
            vert.spacing = node.ItemGap ?? theme.Gap;
            vert.childControlWidth = true;
            vert.childControlHeight = true;
            vert.childForceExpandWidth = true;
            vert.childForceExpandHeight = false;

            var fitter = contentGo.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.content = contentRt;

            for (var i = 0; i < node.Children.Count; i++)
            {
                if (node.Children[i].Visible)
                {
                    RenderNode(node.Children[i], contentGo.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                }
            }

            // Bind runs once the children exist but before any layout pass; Render's
            // RefreshScrollFades call recomputes the fade once sizes are real.
            fadeController.Bind(scroll, viewportMask, 40f);

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Uses the same scroll, viewport, mask and fade structure as the scroll column, but the
        /// content is a fixed-column GridLayoutGroup. Every cell is 220 wide and RowHeight (or 110)
        /// tall whatever the child's own size, and Columns below 1 become 1.
        /// </summary>
        private RectTransform RenderScrollGrid(ScrollGridNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "ScrollGrid" : node.Id, parent);
            var le = go.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.flexibleHeight = 1f;

            var scroll = go.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 140f;
            // Release momentum quickly and hard-stop at both ends
            // so trackpad/wheel flicks can't carry the content past the edges.
            scroll.decelerationRate = 0.05f;

            var viewportGo = CreateRectObj("Viewport", go.transform);
            StretchToFill(viewportGo.GetComponent<RectTransform>(), 0f, 0f, 0f, 0f);
            // Transparent hit surface over the whole viewport so wheel/drag events fire even over
            // padding gaps or at the bottom edge below short content.
            var viewportImage = viewportGo.AddComponent<Image>();
            viewportImage.color = Color.clear;
            viewportImage.raycastTarget = true;
            var viewportMask = viewportGo.AddComponent<RectMask2D>();
            viewportMask.softness = new Vector2Int(0, 40);
            scroll.viewport = viewportGo.GetComponent<RectTransform>();
            var fadeController = go.AddComponent<ScrollFadeController>();

            var contentGo = CreateRectObj("Content", viewportGo.transform);
            var contentRt = contentGo.GetComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;

            var grid = contentGo.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = Mathf.Max(1, node.Columns);
            grid.spacing = new Vector2(theme.Gap, theme.Gap);
            grid.cellSize = new Vector2(220f, node.RowHeight ?? 110f);

            var fitter = contentGo.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.content = contentRt;

            for (var i = 0; i < node.Children.Count; i++)
            {
                if (node.Children[i].Visible)
                {
                    RenderNode(node.Children[i], contentGo.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                }
            }

            fadeController.Bind(scroll, viewportMask, 40f);

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Places First and Second either side by side (Horizontal) or stacked. It then overwrites
        /// the LayoutElement settings on each rendered child so SplitRatio sets their flexible
        /// weights. The root itself takes flexible space in both directions from its parent.
        /// </summary>
        private RectTransform RenderSplitPane(SplitPaneNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "SplitPane" : node.Id, parent);
            var container = go.AddComponent<LayoutElement>();
            container.flexibleWidth = 1f;
            container.flexibleHeight = 1f;

            if (node.Horizontal)
            {
                var layout = go.AddComponent<HorizontalLayoutGroup>();
                layout.spacing = 16f;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = true;
            }
            else
            {
                var layout = go.AddComponent<VerticalLayoutGroup>();
                layout.spacing = theme.Gap;
                layout.childControlWidth = true;
                layout.childControlHeight = true;
                layout.childForceExpandWidth = true;
                layout.childForceExpandHeight = false;
            }

            if (node.First != null && node.First.Visible)
            {
                var firstRt = RenderNode(node.First, go.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                if (firstRt != null)
                {
                    // The child's existing LayoutElement is reused when present, so the values set
                    // below replace what the child's own renderer put there for these axes.
                    var le = firstRt.gameObject.GetComponent<LayoutElement>() ?? firstRt.gameObject.AddComponent<LayoutElement>();
                    if (node.Horizontal)
                    {
                        le.minWidth = 0f;
                        le.preferredWidth = 0f;
                        le.flexibleWidth = node.SplitRatio;
                        le.flexibleHeight = 1f;
                        // Use flexible widths without preferred constraints so the split pane can resize cleanly
                        var fitter = firstRt.gameObject.GetComponent<ContentSizeFitter>();
                        if (fitter != null)
                        {
                            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                        }
                    }
                    else
                    {
                        // Vertical stacking: a FilterBarNode or SubTabBarNode first child keeps
                        // the fixed 44 height its renderer gave it. Any other first child gets
                        // SplitRatio as its flexible height weight, and the second child always
                        // gets 1 - SplitRatio. This replaces, for example, a scroll column's own
                        // flexible height of 1.
                        le.flexibleWidth = 1f;
                        if (!(node.First is FilterBarNode) && !(node.First is SubTabBarNode))
                        {
                            le.flexibleHeight = node.SplitRatio;
                        }
                    }
                }
            }

            if (node.Second != null && node.Second.Visible)
            {
                var secondRt = RenderNode(node.Second, go.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                if (secondRt != null)
                {
                    var le = secondRt.gameObject.GetComponent<LayoutElement>() ?? secondRt.gameObject.AddComponent<LayoutElement>();
                    if (node.Horizontal)
                    {
                        le.minWidth = 0f;
                        le.preferredWidth = 0f;
                        le.flexibleWidth = 1f - node.SplitRatio;
                        le.flexibleHeight = 1f;
                        // Use flexible widths without preferred constraints so the split pane can resize cleanly
                        var fitter = secondRt.gameObject.GetComponent<ContentSizeFitter>();
                        if (fitter != null)
                        {
                            fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                        }
                    }
                    else
                    {
                        le.flexibleWidth = 1f;
                        le.flexibleHeight = (1f - node.SplitRatio);
                    }
                }
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Draws a themed panel that stacks an optional title banner with a divider and, when
        /// expanded, its visible children at full width and preferred height. The panel's height
        /// follows its content through a ContentSizeFitter. A collapsed card still shows its
        /// banner, and a card without an Id is named after its title.
        /// </summary>
        private RectTransform RenderCard(CardNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "Card_" + node.Title : node.Id, parent);
            var containerLayout = go.AddComponent<LayoutElement>();
            containerLayout.minWidth = 0f;

            var bg = go.AddComponent<Image>();
            ApplySurfaceSprite(bg, theme, HubSpriteAtlas.CardBg, theme.CardBg);

            int p = Mathf.RoundToInt(theme.CardPadding);
            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(p, p, p, p);
            layout.spacing = theme.SmallGap;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            if (!string.IsNullOrWhiteSpace(node.Title))
            {
                // Header banner: optional icon, bold uppercase accent title and optional badge,
                // followed by a divider that separates the header from the body.
                var bannerGo = CreateRectObj("HeaderBanner", go.transform);
                var bannerLe = bannerGo.AddComponent<LayoutElement>();
                bannerLe.minHeight = 26f;
                bannerLe.preferredHeight = 26f;
                var bannerLayout = bannerGo.AddComponent<HorizontalLayoutGroup>();
                bannerLayout.spacing = 6f;
                bannerLayout.childAlignment = TextAnchor.MiddleCenter;
                bannerLayout.childControlWidth = true;
                bannerLayout.childControlHeight = true;
                bannerLayout.childForceExpandWidth = false;
                bannerLayout.childForceExpandHeight = false;

                // GetIcon returning null, as for an unknown or empty key, just drops the icon, and
                // the title stays centered.
                var headerIcon = HubSpriteAtlas.GetIcon(node.IconKey);
                if (headerIcon != null)
                {
                    var iconGo = CreateRectObj("Icon", bannerGo.transform);
                    var iconLe = iconGo.AddComponent<LayoutElement>();
                    iconLe.minWidth = 18f;
                    iconLe.minHeight = 18f;
                    iconLe.preferredWidth = 18f;
                    iconLe.preferredHeight = 18f;
                    var iconImg = iconGo.AddComponent<Image>();
                    iconImg.sprite = headerIcon;
                    iconImg.preserveAspect = true;
                    iconImg.raycastTarget = false;
                }

                var titleGo = CreateRectObj("Title", bannerGo.transform);
                var titleLe = titleGo.AddComponent<LayoutElement>();
                titleLe.minWidth = 0f;
                var titleColor = ToUnityColor(theme.Accent);
                var title = AddTmp(titleGo, font, theme.FontSubheading, titleColor, TextAlignmentOptions.Center);
                // The title is upper-cased, bolded and cut off with an ellipsis instead of
                // wrapping; the enclosing check guarantees it is not blank.
                title.text = $"<b>{node.Title.ToUpperInvariant()}</b>";
                title.textWrappingMode = TextWrappingModes.NoWrap;
                title.overflowMode = TextOverflowModes.Ellipsis;

                if (!string.IsNullOrWhiteSpace(node.HeaderBadge))
                {
                    // The header badge reuses RenderBadge with a fixed accent tone and sits after
                    // the title in the banner row.
                    RenderBadge(new BadgeNode(node.HeaderBadge, "accent"), bannerGo.transform, theme, font);
                }

                // Section divider — a 4px strip below the banner (nine-slice sprite or flat border colour).
                var dividerGo = CreateRectObj("Divider", go.transform);
                var dividerLe = dividerGo.AddComponent<LayoutElement>();
                dividerLe.minHeight = 4f;
                dividerLe.preferredHeight = 4f;
                var dividerImg = dividerGo.AddComponent<Image>();
                // The nine-slice divider keeps its own colours through a white tint; without it, a
                // flat strip takes the theme's border colour.
                var dividerNineSlice = theme.UseNineSliceSprites ? HubSpriteAtlas.Divider : null;
                dividerImg.sprite = dividerNineSlice ?? HubSpriteAtlas.WhitePixel;
                dividerImg.type = dividerNineSlice != null ? Image.Type.Sliced : Image.Type.Simple;
                dividerImg.color = dividerNineSlice != null ? Color.white : ToUnityColor(theme.Border);
                dividerImg.raycastTarget = false;
            }

            if (node.IsExpanded)
            {
                // When the card has at least one stat row with a native breakdown we reserve a
                // chevron gutter in every sibling stat row so values line up in a clean column.
                var previousGutter = _reserveChevronGutter;
                // The previous value is saved and restored in finally, so a nested card's setting
                // does not carry over to the stat rows rendered after it in the outer card.
                _reserveChevronGutter = HasAnyExpandableStatRow(node.Children);
                try
                {
                    for (int i = 0; i < node.Children.Count; i++)
                    {
                        if (node.Children[i].Visible)
                        {
                            RenderNode(node.Children[i], go.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                        }
                    }
                }
                finally
                {
                    _reserveChevronGutter = previousGutter;
                }
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Renders a grid of compact icon+value tiles. Optional <see cref="IconTileItem.Breakdown"/>
        /// expands under the grid as a single full-width panel.
        /// </summary>
        private RectTransform RenderIconGrid(IconGridNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx = null)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "IconGrid" : node.Id, parent);
            var outerLayout = go.AddComponent<VerticalLayoutGroup>();
            outerLayout.spacing = theme.SmallGap;
            outerLayout.childControlWidth = true;
            outerLayout.childControlHeight = true;
            outerLayout.childForceExpandWidth = true;
            outerLayout.childForceExpandHeight = false;

            var outerFitter = go.AddComponent<ContentSizeFitter>();
            outerFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            outerFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var gridGo = CreateRectObj("Grid", go.transform);
            int columns = Mathf.Max(1, node.Columns);
            var grid = gridGo.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            grid.spacing = new Vector2(theme.SmallGap, theme.SmallGap);
            grid.childAlignment = TextAnchor.UpperCenter;
            // Cells have a fixed size: 72 wide with four or more columns, 98 otherwise, and
            // TileHeight tall. The grid's height then follows its rows through its fitter.
            float cellWidth = columns >= 4 ? 72f : 98f;
            grid.cellSize = new Vector2(cellWidth, node.TileHeight);

            var gridFitter = gridGo.AddComponent<ContentSizeFitter>();
            gridFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            for (var i = 0; i < node.Items.Count; i++)
            {
                var item = node.Items[i];
                // A tile is clickable only when it has breakdown data (entries or sources) and a
                // non-empty Id. Clicks toggle that Id in ctx and do nothing when ctx is null.
                // Search matches and expanded tiles both use the selected surface.
                bool hasBreakdown = item.Breakdown != null && (item.Breakdown.Entries.Count > 0 || item.Breakdown.Sources.Count > 0);
                bool isHighlighted = item.IsSearchMatch || item.IsExpanded;

                var tileGo = CreateRectObj($"Tile_{item.Label}", gridGo.transform);
                var tileBg = tileGo.AddComponent<Image>();
                ApplySurfaceSprite(tileBg, theme, isHighlighted ? HubSpriteAtlas.CardSelected : HubSpriteAtlas.CardBg, isHighlighted ? theme.SelectedCardBg : theme.CardBg);

                if (hasBreakdown && !string.IsNullOrEmpty(item.Id))
                {
                    var tileBtn = tileGo.AddComponent<Button>();
                    tileBtn.targetGraphic = tileBg;
                    string capturedId = item.Id;
                    tileBtn.onClick.AddListener(() =>
                    {
                        ctx?.ToggleExpanded(capturedId);
                    });
                }

                if (item.IsDimmed)
                {
                    // A CanvasGroup alpha of 0.35 fades the whole tile, icon and text included.
                    tileGo.AddComponent<CanvasGroup>().alpha = 0.35f;
                }

                var tileLayout = tileGo.AddComponent<VerticalLayoutGroup>();
                tileLayout.padding = new RectOffset(6, 6, 6, 6);
                tileLayout.spacing = 3f;
                tileLayout.childAlignment = TextAnchor.MiddleCenter;
                tileLayout.childControlWidth = true;
                tileLayout.childControlHeight = true;
                tileLayout.childForceExpandWidth = true;
                tileLayout.childForceExpandHeight = false;

                var itemSprite = HubSpriteAtlas.GetIcon(item.IconKey);
                if (itemSprite != null)
                {
                    var iconGo = CreateRectObj("Icon", tileGo.transform);
                    var iconLayout = iconGo.AddComponent<LayoutElement>();
                    iconLayout.minHeight = 26f;
                    iconLayout.preferredHeight = 26f;
                    var iconImage = iconGo.AddComponent<Image>();
                    iconImage.sprite = itemSprite;
                    iconImage.preserveAspect = true;
                    iconImage.raycastTarget = false;
                }

                var labelGo = CreateRectObj("Label", tileGo.transform);
                var label = AddTmp(labelGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.Center);
                label.text = item.Label;
                label.textWrappingMode = TextWrappingModes.NoWrap;

                var valueGo = CreateRectObj("Value", tileGo.transform);
                var valueColor = ResolveToneColor(item.ToneKey, theme, theme.TextPrimary);
                var value = AddTmp(valueGo, font, theme.FontBody, valueColor, TextAlignmentOptions.Center);
                value.text = $"<b>{item.Value}</b>";
                value.textWrappingMode = TextWrappingModes.NoWrap;
            }

            // Inline breakdown panel for any item that expanded — rendered directly under the grid
            // as a single full-width panel.
            for (var i = 0; i < node.Items.Count; i++)
            {
                var item = node.Items[i];
                // Each expanded item with breakdown data gets its own panel, in item order, so
                // several can be open at once.
                if (!item.IsExpanded || item.Breakdown == null) continue;
                if (item.Breakdown.Entries.Count == 0 && item.Breakdown.Sources.Count == 0) continue;

                var panelGo = CreateRectObj($"Breakdown_{item.Label}", go.transform);
                var panelLayoutElement = panelGo.AddComponent<LayoutElement>();
                panelLayoutElement.minWidth = 0f;

                var panelLayout = panelGo.AddComponent<VerticalLayoutGroup>();
                panelLayout.padding = new RectOffset(2, 2, 4, 2);
                panelLayout.spacing = 3f;
                panelLayout.childControlWidth = true;
                panelLayout.childControlHeight = true;
                panelLayout.childForceExpandWidth = true;
                panelLayout.childForceExpandHeight = false;

                var topDividerGo = CreateRectObj("Divider", panelGo.transform);
                var topDividerLayout = topDividerGo.AddComponent<LayoutElement>();
                topDividerLayout.minHeight = 2f;
                topDividerLayout.preferredHeight = 2f;
                var topDividerImage = topDividerGo.AddComponent<Image>();
                var tileDivider = theme.UseNineSliceSprites ? HubSpriteAtlas.Divider : null;
                topDividerImage.sprite = tileDivider ?? HubSpriteAtlas.WhitePixel;
                topDividerImage.type = tileDivider != null ? Image.Type.Sliced : Image.Type.Simple;
                // Without the nine-slice sprite, the flat border colour is drawn at alpha 140 of
                // 255, about 0.55; the sprite itself is drawn at 0.7.
                topDividerImage.color = tileDivider != null ? new Color(1f, 1f, 1f, 0.7f) : ToUnityColor(theme.Border.WithAlpha(140));
                topDividerImage.raycastTarget = false;

                var panelHeader = CreateRectObj("Header", panelGo.transform);
                var headerLayoutElement = panelHeader.AddComponent<LayoutElement>();
                headerLayoutElement.minWidth = 0f;
                headerLayoutElement.minHeight = 24f;
                var headerBg = panelHeader.AddComponent<Image>();
                headerBg.sprite = HubSpriteAtlas.WhitePixel;
                // The header strip is tinted with the accent at alpha 24 of 255, about 9% opacity.
                headerBg.color = ToUnityColor(theme.Accent.WithAlpha(24));
                headerBg.raycastTarget = false;

                var headerLayout = panelHeader.AddComponent<HorizontalLayoutGroup>();
                headerLayout.padding = new RectOffset(6, 6, 3, 3);
                headerLayout.spacing = 6f;
                headerLayout.childAlignment = TextAnchor.MiddleLeft;
                headerLayout.childControlWidth = true;
                headerLayout.childControlHeight = true;
                headerLayout.childForceExpandWidth = false;
                headerLayout.childForceExpandHeight = false;

                var panelIcon = HubSpriteAtlas.GetIcon(item.IconKey);
                if (panelIcon != null)
                {
                    var headerIconGo = CreateRectObj("Icon", panelHeader.transform);
                    var headerIconLayout = headerIconGo.AddComponent<LayoutElement>();
                    headerIconLayout.minWidth = 18f;
                    headerIconLayout.preferredWidth = 18f;
                    headerIconLayout.minHeight = 18f;
                    headerIconLayout.preferredHeight = 18f;
                    var headerIconImage = headerIconGo.AddComponent<Image>();
                    headerIconImage.sprite = panelIcon;
                    headerIconImage.preserveAspect = true;
                    headerIconImage.raycastTarget = false;
                }

                var headerLabelGo = CreateRectObj("Label", panelHeader.transform);
                var headerLabelLayout = headerLabelGo.AddComponent<LayoutElement>();
                headerLabelLayout.minWidth = 0f;
                headerLabelLayout.flexibleWidth = 1f;
                var headerLabel = AddTmp(headerLabelGo, font, theme.FontCaption, ToUnityColor(theme.Accent), TextAlignmentOptions.MidlineLeft);
                headerLabel.text = $"<b>{item.Label}</b>";
                headerLabel.overflowMode = TextOverflowModes.Ellipsis;

                var headerValueGo = CreateRectObj("NetValue", panelHeader.transform);
                var headerValueLayout = headerValueGo.AddComponent<LayoutElement>();
                headerValueLayout.minWidth = 0f;
                // The net value in the header uses the item's tone colour, falling back to the
                // accent rather than TextPrimary.
                var headerValueColor = ResolveToneColor(item.ToneKey, theme, theme.Accent);
                var headerValue = AddTmp(headerValueGo, font, theme.FontCaption, headerValueColor, TextAlignmentOptions.MidlineRight);
                headerValue.text = $"<b>{item.Value}</b>";
                headerValue.textWrappingMode = TextWrappingModes.NoWrap;
                headerValue.overflowMode = TextOverflowModes.Ellipsis;

                // Entries are indented 10 from the panel edge; stat rows use 22 and progress bars
                // 4 for their own breakdowns.
                RenderBreakdownEntries(panelGo.transform, item.Breakdown, theme, font, leftPadding: 10);
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Draws one label/value row, optionally with a chevron and a source tag, plus the
        /// breakdown lines beneath it when expanded. The row is at least theme.RowHeight tall.
        /// Breakdown data, meaning entries or sources exist, both makes the row clickable and shows
        /// the chevron.
        /// </summary>
        private RectTransform RenderStatRow(StatRowNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "Stat_" + node.Label : node.Id, parent);
            var rootLayout = go.AddComponent<VerticalLayoutGroup>();
            rootLayout.spacing = 2f;
            rootLayout.childControlWidth = true;
            rootLayout.childControlHeight = true;
            rootLayout.childForceExpandWidth = true;
            rootLayout.childForceExpandHeight = false;

            if (node.IsDimmed)
            {
                // Dimmed rows fade to 0.32 alpha, slightly fainter than dimmed icon tiles at 0.35.
                go.AddComponent<CanvasGroup>().alpha = 0.32f;
            }

            bool hasBreakdown = HasStatBreakdown(node);

            // Reserve a left gutter whenever any sibling row in the same panel carries a breakdown so
            // labels/values line up on both expanded and collapsed rows. The chevron disappears on
            // rows with no breakdown; the gutter remains so text columns stay aligned.
            var reserveChevron = hasBreakdown || _reserveChevronGutter;

            var row = CreateRectObj("Row", go.transform);
            var rowLayout = row.AddComponent<LayoutElement>();
            rowLayout.minHeight = theme.RowHeight;

            if (hasBreakdown)
            {
                // Clickable surface for the expand/collapse toggle; tinted with the accent
                // when the row matches the search, transparent otherwise.
                var rowBg = row.AddComponent<Image>();
                rowBg.sprite = HubSpriteAtlas.WhitePixel;
                rowBg.color = node.IsSearchMatch ? ToUnityColor(theme.Accent.WithAlpha(28)) : Color.clear;

                // A click toggles expansion for node.Id through ctx and does nothing when ctx is
                // null.
                var rowButton = row.AddComponent<Button>();
                rowButton.targetGraphic = rowBg;
                string capturedId = node.Id;
                rowButton.onClick.AddListener(() =>
                {
                    ctx?.ToggleExpanded(capturedId);
                });
            }
            else if (node.IsSearchMatch)
            {
                var rowBg = row.AddComponent<Image>();
                rowBg.sprite = HubSpriteAtlas.WhitePixel;
                rowBg.color = ToUnityColor(theme.Accent.WithAlpha(28));
                // Search-match tint on a row that is not clickable; raycastTarget is off so the
                // tint does not catch clicks.
                rowBg.raycastTarget = false;
            }

            var inner = row.AddComponent<HorizontalLayoutGroup>();
            // Padding of 4 on both sides applies only when a chevron slot is reserved, so all rows
            // in a card that has any breakdown share the same inset.
            int contentLeft = reserveChevron ? 4 : 0;
            inner.padding = new RectOffset(contentLeft, contentLeft, 2, 2);
            inner.spacing = 6f;
            inner.childAlignment = TextAnchor.MiddleLeft;
            inner.childControlWidth = true;
            inner.childControlHeight = true;
            inner.childForceExpandWidth = false;
            inner.childForceExpandHeight = false;

            if (reserveChevron)
            {
                // Chevron sprite stays visible on rows with a breakdown; rows without one leave the
                // slot empty but keep its reserved width for alignment.
                var chevronGo = CreateRectObj("Chevron", row.transform);
                var chevronLayout = chevronGo.AddComponent<LayoutElement>();
                chevronLayout.minWidth = 12f;
                chevronLayout.preferredWidth = 12f;
                chevronLayout.minHeight = 12f;
                chevronLayout.preferredHeight = 12f;
                if (hasBreakdown)
                {
                    var chevronImage = chevronGo.AddComponent<Image>();
                    chevronImage.sprite = node.IsExpanded
                        ? HubSpriteAtlas.ChevronDown
                        : HubSpriteAtlas.ChevronRight;
                    chevronImage.color = ToUnityColor(theme.Accent);
                    chevronImage.preserveAspect = true;
                    chevronImage.raycastTarget = false;
                }
            }

            // Accent label when the row is highlighted, carries a breakdown (so users know it toggles)
            // or matched the search; otherwise the primary text colour.
            bool useAccent = node.Highlight || hasBreakdown;
            var labelColor = (node.IsSearchMatch || useAccent) ? ToUnityColor(theme.Accent) : ToUnityColor(theme.TextPrimary);
            var labelGo = CreateRectObj("Label", row.transform);
            var labelLayout = labelGo.AddComponent<LayoutElement>();
            labelLayout.minWidth = 0f;
            labelLayout.flexibleWidth = 1f;
            var label = AddTmp(labelGo, font, theme.FontBody, labelColor, TextAlignmentOptions.MidlineLeft);
            label.text = node.Label;
            label.overflowMode = TextOverflowModes.Ellipsis;

            // A single named source is shown as a muted, bracketed tag between label and value,
            // such as "[Ring]".
            if (!string.IsNullOrWhiteSpace(node.SingleSource))
            {
                var sourceGo = CreateRectObj("Source", row.transform);
                var sourceLayout = sourceGo.AddComponent<LayoutElement>();
                sourceLayout.minWidth = 0f;
                var source = AddTmp(sourceGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineRight);
                source.text = $"[{node.SingleSource}]";
                source.textWrappingMode = TextWrappingModes.NoWrap;
                source.overflowMode = TextOverflowModes.Ellipsis;
            }

            // Unit is appended after a space when present: Value "12" with Unit "kg" renders as a
            // bold "12 kg".
            var valueText = string.IsNullOrEmpty(node.Unit) ? node.Value : $"{node.Value} {node.Unit}";
            // The value colour comes from the tone key. It falls back to the accent when the row
            // is highlighted or expandable, and to TextPrimary otherwise.
            var valueColor = ResolveToneColor(node.ToneKey, theme, useAccent ? theme.Accent : theme.TextPrimary);
            var valueGo = CreateRectObj("Value", row.transform);
            var valueLayout = valueGo.AddComponent<LayoutElement>();
            valueLayout.minWidth = 0f;
            var value = AddTmp(valueGo, font, theme.FontBody, valueColor, TextAlignmentOptions.MidlineRight);
            value.text = $"<b>{valueText}</b>";
            value.textWrappingMode = TextWrappingModes.NoWrap;
            value.overflowMode = TextOverflowModes.Ellipsis;

            if (node.IsExpanded && hasBreakdown && node.Breakdown != null)
            {
                // The 22 indent lines the breakdown up with the label: 4 row padding + 12 chevron
                // slot + 6 spacing = 22. The lines go under the root, below the row, not inside
                // it.
                RenderBreakdownEntries(go.transform, node.Breakdown, theme, font, leftPadding: 22);
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Adds one horizontal line per breakdown entry under parent. Each line has a muted,
        /// ellipsized source on the left that takes the free width and, when the value is
        /// non-empty, a right-aligned coloured value. leftPadding sets the indent; right padding is
        /// a fixed 4.
        /// </summary>
        private static void RenderBreakdownEntries(Transform parent, StatBreakdown breakdown, IHubTheme theme, TMP_FontAsset font, int leftPadding)
        {
            var lines = BuildBreakdownLines(breakdown);
            for (var i = 0; i < lines.Count; i++)
            {
                var (source, value, toneKey) = lines[i];
                var entryGo = CreateRectObj($"Breakdown_{i}", parent);
                var entryLayout = entryGo.AddComponent<LayoutElement>();
                entryLayout.minWidth = 0f;
                var entryRow = entryGo.AddComponent<HorizontalLayoutGroup>();
                entryRow.padding = new RectOffset(leftPadding, 4, 1, 1);
                entryRow.spacing = 6f;
                entryRow.childAlignment = TextAnchor.MiddleLeft;
                entryRow.childControlWidth = true;
                entryRow.childControlHeight = true;
                entryRow.childForceExpandWidth = false;
                entryRow.childForceExpandHeight = false;

                var sGo = CreateRectObj("Source", entryGo.transform);
                var sLayout = sGo.AddComponent<LayoutElement>();
                sLayout.minWidth = 0f;
                sLayout.flexibleWidth = 1f;
                var sText = AddTmp(sGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineLeft);
                sText.text = source;
                sText.overflowMode = TextOverflowModes.Ellipsis;

                if (!string.IsNullOrEmpty(value))
                {
                    var vGo = CreateRectObj("Value", entryGo.transform);
                    var vLayout = vGo.AddComponent<LayoutElement>();
                    vLayout.minWidth = 0f;
                    var vColor = ResolveBreakdownToneColor(toneKey, theme);
                    var vText = AddTmp(vGo, font, theme.FontCaption, vColor, TextAlignmentOptions.MidlineRight);
                    vText.text = value;
                    vText.textWrappingMode = TextWrappingModes.NoWrap;
                    vText.overflowMode = TextOverflowModes.Ellipsis;
                }
            }
        }

        /// <summary>
        /// Entries take priority: with at least one entry, Sources is ignored entirely. Otherwise
        /// each source becomes a line with an empty value, so no value text is drawn, and the tone
        /// key "flat". Example: no entries and sources ["A", "B"] give two source-only lines.
        /// breakdown must not be null, and every caller checks first.
        /// </summary>
        private static List<(string source, string value, string toneKey)> BuildBreakdownLines(StatBreakdown breakdown)
        {
            var lines = new List<(string source, string value, string toneKey)>();
            if (breakdown.Entries.Count > 0)
            {
                for (var i = 0; i < breakdown.Entries.Count; i++)
                {
                    var entry = breakdown.Entries[i];
                    lines.Add((entry.Source, entry.Value, entry.ToneKey));
                }
            }
            else
            {
                for (var i = 0; i < breakdown.Sources.Count; i++)
                {
                    lines.Add((breakdown.Sources[i], string.Empty, "flat"));
                }
            }
            return lines;
        }

        /// <summary>
        /// Stacks a label/value header, an optional expanded breakdown box and a track with a
        /// proportional fill, in that order.
        /// </summary>
        private RectTransform RenderProgressBar(ProgressBarNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx = null)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "Bar_" + node.Label : node.Id, parent);
            var outerLayout = go.AddComponent<VerticalLayoutGroup>();
            outerLayout.spacing = 3f;
            outerLayout.childControlWidth = true;
            outerLayout.childControlHeight = true;
            outerLayout.childForceExpandWidth = true;
            outerLayout.childForceExpandHeight = false;

            bool hasBreakdown = node.Breakdown != null && (node.Breakdown.Entries.Count > 0 || node.Breakdown.Sources.Count > 0);
            // The header toggle exists only when there is breakdown data, a non-empty Id and a
            // non-null ctx.
            bool isClickable = hasBreakdown && !string.IsNullOrEmpty(node.Id) && ctx != null;

            // The header row is skipped when both Label and ValueText are blank; the track is
            // drawn either way.
            if (!string.IsNullOrWhiteSpace(node.Label) || !string.IsNullOrWhiteSpace(node.ValueText))
            {
                var headerRow = CreateRectObj("Labels", go.transform);
                var rowLayout = headerRow.AddComponent<HorizontalLayoutGroup>();
                rowLayout.spacing = 4f;
                rowLayout.childAlignment = TextAnchor.MiddleLeft;
                rowLayout.childControlWidth = true;
                rowLayout.childControlHeight = true;
                rowLayout.childForceExpandWidth = false;
                rowLayout.childForceExpandHeight = false;

                if (isClickable)
                {
                    // Transparent click target over the header row that toggles the breakdown.
                    var rowBg = headerRow.AddComponent<Image>();
                    rowBg.sprite = HubSpriteAtlas.WhitePixel;
                    rowBg.color = Color.clear;
                    var rowButton = headerRow.AddComponent<Button>();
                    rowButton.targetGraphic = rowBg;
                    string capturedId = node.Id;
                    // ctx cannot be null here because isClickable requires it.
                    rowButton.onClick.AddListener(() => ctx.ToggleExpanded(capturedId));

                    // Chevron shows whether the breakdown is expanded.
                    var chevron = CreateRectObj("Chevron", headerRow.transform);
                    var chevronLayout = chevron.AddComponent<LayoutElement>();
                    chevronLayout.minWidth = 10f;
                    chevronLayout.preferredWidth = 10f;
                    chevronLayout.minHeight = 10f;
                    chevronLayout.preferredHeight = 10f;
                    var chevronImage = chevron.AddComponent<Image>();
                    chevronImage.sprite = node.IsExpanded
                        ? HubSpriteAtlas.ChevronDown
                        : HubSpriteAtlas.ChevronRight;
                    chevronImage.color = ToUnityColor(theme.Accent);
                    chevronImage.preserveAspect = true;
                    chevronImage.raycastTarget = false;
                }

                var labelGo = CreateRectObj("Label", headerRow.transform);
                var labelLayout = labelGo.AddComponent<LayoutElement>();
                labelLayout.minWidth = 0f;
                labelLayout.flexibleWidth = 1f;
                var labelColor = isClickable ? ToUnityColor(theme.Accent) : ToUnityColor(theme.TextPrimary);
                var label = AddTmp(labelGo, font, theme.FontCaption, labelColor, TextAlignmentOptions.MidlineLeft);
                label.text = node.Label ?? string.Empty;
                label.overflowMode = TextOverflowModes.Ellipsis;

                var valueGo = CreateRectObj("ValueText", headerRow.transform);
                var valueLayout = valueGo.AddComponent<LayoutElement>();
                valueLayout.minWidth = 0f;
                var value = AddTmp(valueGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineRight);
                // ValueText wins whenever it is not null, even when empty. Otherwise Value and Max
                // are shown rounded to whole numbers, so 45.4 of 60 reads "45/60".
                value.text = node.ValueText ?? $"{node.Value:F0}/{node.Max:F0}";
                value.textWrappingMode = TextWrappingModes.NoWrap;
                value.overflowMode = TextOverflowModes.Ellipsis;
            }

            // The breakdown box sits between the header and the track, uses the track's surface
            // sprite or colour, and does not catch clicks.
            if (node.IsExpanded && hasBreakdown && node.Breakdown != null)
            {
                var panelGo = CreateRectObj("BreakdownBox", go.transform);
                var panelLayoutElement = panelGo.AddComponent<LayoutElement>();
                panelLayoutElement.minWidth = 0f;
                var panelBg = panelGo.AddComponent<Image>();
                ApplySurfaceSprite(panelBg, theme, HubSpriteAtlas.BarTrack, theme.ProgressTrack);
                panelBg.raycastTarget = false;

                var panelLayout = panelGo.AddComponent<VerticalLayoutGroup>();
                panelLayout.padding = new RectOffset(6, 6, 4, 4);
                panelLayout.spacing = 1f;
                panelLayout.childControlWidth = true;
                panelLayout.childControlHeight = true;
                panelLayout.childForceExpandWidth = true;
                panelLayout.childForceExpandHeight = false;

                RenderBreakdownEntries(panelGo.transform, node.Breakdown, theme, font, leftPadding: 4);
            }

            var track = CreateRectObj("Track", go.transform);
            var trackLayout = track.AddComponent<LayoutElement>();
            trackLayout.minHeight = theme.ProgressBarHeight;
            trackLayout.preferredHeight = theme.ProgressBarHeight;
            var trackBg = track.AddComponent<Image>();
            ApplySurfaceSprite(trackBg, theme, HubSpriteAtlas.BarTrack, theme.ProgressTrack);

            // The fill's right anchor is Value/Max clamped to 0..1: Value 45 and Max 60 give 0.75,
            // so the fill covers three quarters of the track, inset 1 on every side. A Max at or
            // below 0.0001 gives 0, ratios up to 0.001 draw no fill at all, and values past Max
            // draw a full bar.
            var ratio = node.Max > 0.0001f ? Mathf.Clamp01(node.Value / node.Max) : 0f;
            if (ratio > 0.001f)
            {
                var fill = CreateRectObj("Fill", track.transform);
                var fillRt = fill.GetComponent<RectTransform>();
                fillRt.anchorMin = Vector2.zero;
                fillRt.anchorMax = new Vector2(ratio, 1f);
                fillRt.offsetMin = new Vector2(1f, 1f);
                fillRt.offsetMax = new Vector2(-1f, -1f);
                var fillImg = fill.AddComponent<Image>();
                var fillSprite = theme.UseNineSliceSprites ? HubSpriteAtlas.BarFill : null;
                fillImg.sprite = fillSprite ?? HubSpriteAtlas.WhitePixel;
                fillImg.type = fillSprite != null ? Image.Type.Sliced : Image.Type.Simple;
                // The fill colour comes from the bar tone key (health, stamina, eitr, weight), or
                // the theme's general progress fill otherwise.
                fillImg.color = ResolveBarToneColor(node.ToneKey, theme);
                fillImg.raycastTarget = false;
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Sizes the badge to BadgeHeight with a width estimated from the text, and draws the text
        /// inset 8 by 2. The colour pair comes from ResolveBadgePalette rather than the theme, so
        /// it is the same under every theme.
        /// </summary>
        private RectTransform RenderBadge(BadgeNode node, Transform parent, IHubTheme theme, TMP_FontAsset font)
        {
            // Badge is a small pill with a background and label colour pair chosen by tone.
            // Minimum width scales with glyph count so short labels don't collapse.
            var go = CreateRectObj("Badge", parent);
            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = theme.BadgeHeight;
            layout.preferredHeight = theme.BadgeHeight;

            var (bgColor, labelColor) = ResolveBadgePalette(node.ToneKey);

            var bgImg = go.AddComponent<Image>();
            var badgeSlice = theme.UseNineSliceSprites ? HubSpriteAtlas.BadgeBg : null;
            if (badgeSlice != null)
            {
                bgImg.sprite = HubSpriteAtlas.BadgeBg;
                bgImg.type = Image.Type.Sliced;
            }
            else
            {
                bgImg.sprite = HubSpriteAtlas.WhitePixel;
                bgImg.type = Image.Type.Simple;
            }
            bgImg.color = bgColor;
            bgImg.raycastTarget = false;

            var textGo = CreateRectObj("Text", go.transform);
            StretchToFill(textGo.GetComponent<RectTransform>(), 8f, 2f, 8f, 2f);
            var tmp = AddTmp(textGo, font, theme.FontCaption, labelColor, TextAlignmentOptions.Center);
            tmp.text = $"<b>{node.Text}</b>";
            tmp.textWrappingMode = TextWrappingModes.NoWrap;

            // The width is 7.5 per character plus 18, at least 36: "3" gives 25.5, raised to 36,
            // and "NEW!" gives 48.
            var approxWidth = Mathf.Max(36f, node.Text.Length * 7.5f + 18f);
            layout.minWidth = approxWidth;
            layout.preferredWidth = approxWidth;

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// The key is trimmed and lower-cased, so " Positive " matches "positive"; null, empty and
        /// unknown keys all take the default pair. Four keys share one pair. Colours are fixed hex
        /// values with the given alpha out of 255.
        /// </summary>
        private static (Color bg, Color label) ResolveBadgePalette(string toneKey)
        {
            // Each tone pairs a dark background with a bright label colour so badges stand out
            // against the panel behind them.
            switch ((toneKey ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "gold":
                case "info":
                case "accent":
                case "alert":
                    return (ToUnityColor(HubColor.FromHex("#6E4716").WithAlpha(250)), ToUnityColor(HubColor.FromHex("#F7E3B5")));
                case "positive":
                    return (ToUnityColor(HubColor.FromHex("#1F3B24").WithAlpha(245)), ToUnityColor(HubColor.FromHex("#98D19B")));
                case "negative":
                    return (ToUnityColor(HubColor.FromHex("#451D1B").WithAlpha(245)), ToUnityColor(HubColor.FromHex("#E58C86")));
                case "muted":
                    return (ToUnityColor(HubColor.FromHex("#1C130D").WithAlpha(235)), ToUnityColor(HubColor.FromHex("#9A8870")));
                default:
                    return (ToUnityColor(HubColor.FromHex("#2A1C12").WithAlpha(245)), ToUnityColor(HubColor.FromHex("#E8D9BE")));
            }
        }

        /// <summary>
        /// Portal tile: sprite-backed (selected vs. unselected) clickable tile with an icon (or a
        /// first-letter fallback), an uppercase title, an optional description and an optional alert
        /// badge pinned to the top-right corner. The badge is built last and ignores layout so it
        /// stacks above the tile's content.
        /// </summary>
        private RectTransform RenderPortalTile(PortalTileNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, Action<string> onPortalClicked)
        {
            var go = CreateRectObj($"Portal_{node.Id}", parent);
            var bg = go.AddComponent<Image>();
            var portalSprite = node.IsSelected ? HubSpriteAtlas.CardSelected : HubSpriteAtlas.CardBg;
            ApplySurfaceSprite(bg, theme, portalSprite, node.IsSelected ? theme.SelectedCardBg : theme.CardBg);

            // Clicks pass the tile's Id to onPortalClicked and do nothing when the callback is
            // null.
            var button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            // Pressed/highlighted = warm tint shift rather than a hard color swap so hover reads gently.
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.14f, 1.08f, 0.96f, 1f);
            colors.pressedColor = new Color(0.84f, 0.80f, 0.76f, 1f);
            colors.selectedColor = Color.white;
            button.colors = colors;
            string capturedId = node.Id;
            button.onClick.AddListener(() => onPortalClicked?.Invoke(capturedId));

            // Padding is the card padding rounded, but never below 12; the alert badge uses the
            // same value as its corner inset.
            int p = Mathf.Max(12, Mathf.RoundToInt(theme.CardPadding));
            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(p, p, p, p);
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // The 68-tall icon slot is always reserved, so tiles with and without artwork keep
            // their text in the same place.
            var icon = HubSpriteAtlas.GetIcon(node.IconKey);
            {
                var iconWrap = CreateRectObj("IconWrap", go.transform);
                var wrapLayout = iconWrap.AddComponent<LayoutElement>();
                wrapLayout.minHeight = 68f;
                wrapLayout.preferredHeight = 68f;
                if (icon != null)
                {
                    var iconGo = CreateRectObj("Icon", iconWrap.transform);
                    var iconRt = iconGo.GetComponent<RectTransform>();
                    iconRt.anchorMin = new Vector2(0.5f, 0.5f);
                    iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                    iconRt.sizeDelta = new Vector2(68f, 68f);
                    var iconImage = iconGo.AddComponent<Image>();
                    iconImage.sprite = icon;
                    iconImage.preserveAspect = true;
                    iconImage.raycastTarget = false;
                }
                else
                {
                    // First-letter fallback when no icon is available
                    var iconLabel = AddTmp(iconWrap, font, 36f, ToUnityColor(theme.Accent), TextAlignmentOptions.Center);
                    // Example: Title "forge" shows a bold "F"; an empty or null title shows "?".
                    iconLabel.text = string.IsNullOrEmpty(node.Title) ? "?" : $"<b>{char.ToUpperInvariant(node.Title[0])}</b>";
                }
            }

            // Title: accent bold uppercase at FontHeading.
            var titleGo = CreateRectObj("Title", go.transform);
            var title = AddTmp(titleGo, font, theme.FontHeading, ToUnityColor(theme.Accent), TextAlignmentOptions.Center);
            title.text = $"<b>{node.Title.ToUpperInvariant()}</b>";
            title.textWrappingMode = TextWrappingModes.NoWrap;

            if (!string.IsNullOrWhiteSpace(node.Description))
            {
                var descGo = CreateRectObj("Description", go.transform);
                var desc = AddTmp(descGo, font, theme.FontBody, ToUnityColor(theme.TextMuted), TextAlignmentOptions.Center);
                desc.text = node.Description;
            }

            // Corner alert badge built last so it lives on top of the artwork and doesn't
            // resize with the tile's layout. Anchored to the top-right corner.
            if (!string.IsNullOrWhiteSpace(node.AlertBadge))
            {
                var alertGo = CreateRectObj("AlertOverlay", go.transform);
                var alertLayout = alertGo.AddComponent<LayoutElement>();
                // ignoreLayout takes the overlay out of the tile's vertical group so its own
                // anchors and position apply; the fitter then sizes it to the badge.
                alertLayout.ignoreLayout = true;
                var alertRt = alertGo.GetComponent<RectTransform>();
                alertRt.anchorMin = new Vector2(1f, 1f);
                alertRt.anchorMax = new Vector2(1f, 1f);
                alertRt.pivot = new Vector2(1f, 1f);
                alertRt.anchoredPosition = new Vector2(-p, -p);
                var alertLayoutGroup = alertGo.AddComponent<HorizontalLayoutGroup>();
                alertLayoutGroup.childAlignment = TextAnchor.MiddleRight;
                alertLayoutGroup.childControlWidth = true;
                alertLayoutGroup.childControlHeight = true;
                alertLayoutGroup.childForceExpandWidth = false;
                alertLayoutGroup.childForceExpandHeight = false;
                var alertFitter = alertGo.AddComponent<ContentSizeFitter>();
                alertFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                alertFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

                RenderBadge(new BadgeNode(node.AlertBadge, "alert"), alertRt, theme, font);
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// "Click-to-select" card. Renders as a title row with optional icon and alert badge,
        /// optional subtitle, optional status line, followed by the card's visible children.
        /// </summary>
        private RectTransform RenderSelectableCard(SelectableCardNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, HubViewContext ctx, Action<string> onPortalClicked, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "SelCard_" + node.Title : node.Id, parent);
            var containerLayout = go.AddComponent<LayoutElement>();
            containerLayout.minWidth = 0f;
            // MinHeight only sets a floor; the fitter still grows the card to fit its content.
            if (node.MinHeight.HasValue)
            {
                containerLayout.minHeight = node.MinHeight.Value;
            }

            var bg = go.AddComponent<Image>();
            ApplySurfaceSprite(bg, theme, node.IsSelected ? HubSpriteAtlas.CardSelected : HubSpriteAtlas.CardBg, node.IsSelected ? theme.SelectedCardBg : theme.CardBg);

            if (node.IsDimmed)
            {
                // Dimmed selectable cards fade to 0.55 alpha, lighter than dimmed rows and tiles.
                go.AddComponent<CanvasGroup>().alpha = 0.55f;
            }

            // Without an OnClick, the card gets no Button and only displays.
            if (node.OnClick != null)
            {
                var button = go.AddComponent<Button>();
                button.targetGraphic = bg;
                var capturedClick = node.OnClick;
                button.onClick.AddListener(() => capturedClick());
            }

            int p = Mathf.RoundToInt(theme.CardPadding);
            var layout = go.AddComponent<VerticalLayoutGroup>();
            // Vertical padding is two less than the card padding but at least 6: padding 12 gives
            // 10, and padding 7 gives 6.
            layout.padding = new RectOffset(p, p, Mathf.Max(6, p - 2), Mathf.Max(6, p - 2));
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var headerRow = CreateRectObj("HeaderRow", go.transform);
            var headerLayout = headerRow.AddComponent<HorizontalLayoutGroup>();
            headerLayout.spacing = 8f;
            headerLayout.childAlignment = TextAnchor.MiddleLeft;
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = false;

            var rowIcon = HubSpriteAtlas.GetIcon(node.IconKey);
            if (rowIcon != null)
            {
                var iconGo = CreateRectObj("Icon", headerRow.transform);
                var iconLayout = iconGo.AddComponent<LayoutElement>();
                iconLayout.minWidth = 22f;
                iconLayout.preferredWidth = 22f;
                iconLayout.minHeight = 22f;
                iconLayout.preferredHeight = 22f;
                var iconImage = iconGo.AddComponent<Image>();
                iconImage.sprite = rowIcon;
                iconImage.preserveAspect = true;
                iconImage.raycastTarget = false;
            }

            var titleGo = CreateRectObj("Title", headerRow.transform);
            var titleLayout = titleGo.AddComponent<LayoutElement>();
            titleLayout.minWidth = 0f;
            titleLayout.flexibleWidth = 1f;
            var titleColor = node.IsSelected ? ToUnityColor(theme.Accent) : ToUnityColor(theme.TextPrimary);
            var title = AddTmp(titleGo, font, theme.FontBody, titleColor, TextAlignmentOptions.MidlineLeft);
            title.text = $"<b>{node.Title}</b>";
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.overflowMode = TextOverflowModes.Ellipsis;

            if (!string.IsNullOrWhiteSpace(node.AlertBadge))
            {
                // The alert badge uses the accent palette when the card is selected and the muted
                // one otherwise.
                var tone = node.IsSelected ? "accent" : "muted";
                RenderBadge(new BadgeNode(node.AlertBadge, tone), headerRow.transform, theme, font);
            }

            if (!string.IsNullOrWhiteSpace(node.Subtitle))
            {
                var subtitleGo = CreateRectObj("Subtitle", go.transform);
                var subtitleLayout = subtitleGo.AddComponent<LayoutElement>();
                subtitleLayout.minWidth = 0f;
                var subtitle = AddTmp(subtitleGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineLeft);
                subtitle.text = node.Subtitle;
            }

            if (!string.IsNullOrWhiteSpace(node.StatusLine))
            {
                var statusGo = CreateRectObj("StatusLine", go.transform);
                var statusLayout = statusGo.AddComponent<LayoutElement>();
                statusLayout.minWidth = 0f;
                var status = AddTmp(statusGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineLeft);
                status.text = node.StatusLine;
            }

            // Uses the same save-and-restore scoping of the chevron gutter as RenderCard, but
            // applies it always, since selectable cards render their children without an expanded
            // check.
            var previousGutter = _reserveChevronGutter;
            _reserveChevronGutter = HasAnyExpandableStatRow(node.Children);
            try
            {
                for (int i = 0; i < node.Children.Count; i++)
                {
                    if (node.Children[i].Visible)
                    {
                        RenderNode(node.Children[i], go.transform, theme, font, ctx, onPortalClicked, onButtonClicked);
                    }
                }
            }
            finally
            {
                _reserveChevronGutter = previousGutter;
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Breakdown data means a non-null breakdown with at least one entry or source; an empty
        /// breakdown object counts as none.
        /// </summary>
        private static bool HasStatBreakdown(StatRowNode node)
        {
            return node.Breakdown != null && (node.Breakdown.Entries.Count > 0 || node.Breakdown.Sources.Count > 0);
        }

        /// <summary>
        /// Checks direct children only: stat rows nested deeper, such as inside a child card, do
        /// not count, and invisible rows are ignored.
        /// </summary>
        private static bool HasAnyExpandableStatRow(IReadOnlyList<HubNode> children)
        {
            for (var i = 0; i < children.Count; i++)
            {
                if (children[i] is StatRowNode sr && sr.Visible && HasStatBreakdown(sr))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a heading panel with the icon, title and optional subtitle in a top row, followed
        /// by an optional progress bar and the passive badges in rows of at most three.
        /// </summary>
        private RectTransform RenderHeroHeader(HeroHeaderNode node, Transform parent, IHubTheme theme, TMP_FontAsset font)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "HeroHeader" : node.Id, parent);
            var cont = go.AddComponent<LayoutElement>();
            cont.minWidth = 0f;
            var bg = go.AddComponent<Image>();
            ApplySurfaceSprite(bg, theme, HubSpriteAtlas.CardBg, theme.CardBg);

            int p = Mathf.RoundToInt(theme.CardPadding);
            var col = go.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(p, p, p, p);
            col.spacing = theme.SmallGap;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            var fitter = go.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var topRow = CreateRectObj("TopRow", go.transform);
            var rowLayout = topRow.AddComponent<HorizontalLayoutGroup>();
            rowLayout.spacing = 10f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;

            var icon = HubSpriteAtlas.GetIcon(node.IconKey);
            if (icon != null)
            {
                var iconGo = CreateRectObj("Icon", topRow.transform);
                var iconLayout = iconGo.AddComponent<LayoutElement>();
                iconLayout.minWidth = 40f;
                iconLayout.preferredWidth = 40f;
                iconLayout.minHeight = 40f;
                iconLayout.preferredHeight = 40f;
                var iconImg = iconGo.AddComponent<Image>();
                iconImg.sprite = icon;
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
            }

            var titleColGo = CreateRectObj("TitleCol", topRow.transform);
            var titleColLayout = titleColGo.AddComponent<LayoutElement>();
            titleColLayout.minWidth = 0f;
            titleColLayout.flexibleWidth = 1f;
            var titleCol = titleColGo.AddComponent<VerticalLayoutGroup>();
            titleCol.spacing = 2f;
            titleCol.childControlWidth = true;
            titleCol.childControlHeight = true;
            titleCol.childForceExpandWidth = true;
            titleCol.childForceExpandHeight = false;

            var titleGo = CreateRectObj("Title", titleColGo.transform);
            var title = AddTmp(titleGo, font, theme.FontHeading, ToUnityColor(theme.Accent), TextAlignmentOptions.MidlineLeft);
            title.text = $"<b>{node.Title}</b>";

            if (!string.IsNullOrWhiteSpace(node.Subtitle))
            {
                var subGo = CreateRectObj("Subtitle", titleColGo.transform);
                var sub = AddTmp(subGo, font, theme.FontCaption, ToUnityColor(theme.TextMuted), TextAlignmentOptions.MidlineLeft);
                sub.text = node.Subtitle;
            }

            if (node.Progress != null)
            {
                // No ctx is passed, so this progress bar never gets a click toggle, though an
                // expanded breakdown still shows.
                RenderProgressBar(node.Progress, go.transform, theme, font);
            }

            if (node.PassiveBadges.Count > 0)
            {
                const int perRow = 3;
                // Badges are split into rows of three: seven badges give PassiveRow_0 and
                // PassiveRow_1 with three each, and PassiveRow_2 with one.
                for (var i = 0; i < node.PassiveBadges.Count; i += perRow)
                {
                    var rowGo = CreateRectObj($"PassiveRow_{i / perRow}", go.transform);
                    var rowL = rowGo.AddComponent<HorizontalLayoutGroup>();
                    rowL.spacing = 6f;
                    rowL.childAlignment = TextAnchor.MiddleLeft;
                    rowL.childControlWidth = true;
                    rowL.childControlHeight = true;
                    rowL.childForceExpandWidth = false;
                    rowL.childForceExpandHeight = false;
                    var end = Mathf.Min(i + perRow, node.PassiveBadges.Count);
                    for (var j = i; j < end; j++)
                    {
                        RenderBadge(node.PassiveBadges[j], rowGo.transform, theme, font);
                    }
                }
            }

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Draws a fixed-height button whose surface uses the button sprite or, when flat,
        /// AccentMuted for primary buttons and ButtonBg otherwise.
        /// </summary>
        private RectTransform RenderButton(ButtonNode node, Transform parent, IHubTheme theme, TMP_FontAsset font, Action<string> onButtonClicked)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "Btn_" + node.Label : node.Id, parent);
            var layout = go.AddComponent<LayoutElement>();
            layout.minHeight = theme.ButtonHeight;
            layout.preferredHeight = theme.ButtonHeight;
            var bg = go.AddComponent<Image>();
            ApplySurfaceSprite(bg, theme, HubSpriteAtlas.ButtonBg, node.IsPrimary ? theme.AccentMuted : theme.ButtonBg);

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = bg;
            // With Transition set to None, the Button applies no hover or press tint; the disabled
            // look comes only from the manual darkening below.
            btn.transition = Selectable.Transition.None;
            btn.interactable = !node.IsDisabled;
            if (node.IsDisabled)
            {
                // Darkens RGB to 65% and alpha to 75% of the colour ApplySurfaceSprite set; with a
                // nine-slice sprite, whose tint is white, that gives (0.65, 0.65, 0.65, 0.75).
                bg.color = new Color(bg.color.r * 0.65f, bg.color.g * 0.65f, bg.color.b * 0.65f, bg.color.a * 0.75f);
            }

            string capturedId = node.Id;
            var capturedOnClick = node.OnClick;
            // node.OnClick runs first, then onButtonClicked receives the Id; either may be null. A
            // disabled button is not interactable, so neither runs.
            btn.onClick.AddListener(() =>
            {
                capturedOnClick?.Invoke();
                onButtonClicked?.Invoke(capturedId);
            });

            var labelGo = CreateRectObj("Label", go.transform);
            StretchToFill(labelGo.GetComponent<RectTransform>(), 10f, 4f, 10f, 4f);
            var label = AddTmp(labelGo, font, theme.FontBody, ToUnityColor(theme.TextPrimary), TextAlignmentOptions.Center);
            label.text = $"<b>{node.Label}</b>";

            return go.GetComponent<RectTransform>();
        }

        private RectTransform RenderText(TextNode node, Transform parent, IHubTheme theme, TMP_FontAsset font)
        {
            var go = CreateRectObj(string.IsNullOrEmpty(node.Id) ? "Text" : node.Id, parent);
            // Styles without a size case, Muted included, use FontBody.
            float fontSize = node.Style switch
            {
                TextStyle.Title => theme.FontTitle,
                TextStyle.Heading => theme.FontHeading,
                TextStyle.Subheading => theme.FontSubheading,
                TextStyle.Caption => theme.FontCaption,
                _ => theme.FontBody
            };
            // Muted style uses the theme's muted text colour.
            Color color = node.Style == TextStyle.Muted ? ToUnityColor(theme.TextMuted) : ToUnityColor(theme.TextPrimary);
            // Any other alignment value means left. Left and right are vertically centred on the
            // midline.
            TextAlignmentOptions alignment = node.Align switch
            {
                TextAlign.Center => TextAlignmentOptions.Center,
                TextAlign.Right => TextAlignmentOptions.MidlineRight,
                _ => TextAlignmentOptions.MidlineLeft
            };

            var tmp = AddTmp(go, font, fontSize, color, alignment);
            tmp.text = node.Text;

            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// With nine-slice on and a sprite available, the image is tinted white so the sprite shows
        /// its own colours; otherwise a one-pixel white sprite is tinted with flatColor. A theme
        /// with UseNineSliceSprites off therefore renders all these surfaces flat.
        /// </summary>
        private static void ApplySurfaceSprite(Image img, IHubTheme theme, Sprite nineSlice, HubColor flatColor)
        {
            if (theme.UseNineSliceSprites && nineSlice != null)
            {
                img.sprite = nineSlice;
                img.type = Image.Type.Sliced;
                img.color = Color.white;
            }
            else
            {
                img.sprite = HubSpriteAtlas.WhitePixel;
                img.type = Image.Type.Simple;
                img.color = ToUnityColor(flatColor);
            }
        }

        /// <summary>
        /// Tone keys are lower-cased but not trimmed, unlike badge tones; empty and unknown keys
        /// give the caller's fallback.
        /// </summary>
        private static Color ResolveToneColor(string toneKey, IHubTheme theme, HubColor fallback)
        {
            if (string.IsNullOrEmpty(toneKey)) return ToUnityColor(fallback);
            return toneKey.ToLowerInvariant() switch
            {
                "positive" => ToUnityColor(theme.PositiveText),
                "negative" => ToUnityColor(theme.NegativeText),
                "info" => ToUnityColor(theme.InfoText),
                "accent" => ToUnityColor(theme.Accent),
                "muted" => ToUnityColor(theme.TextMuted),
                _ => ToUnityColor(fallback)
            };
        }

        /// <summary>
        /// Breakdown tones have their own mapping: "increased" gives InfoText and "multiplier"
        /// gives the accent. The "flat" tone of source-only lines and any unknown key give
        /// TextPrimary.
        /// </summary>
        private static Color ResolveBreakdownToneColor(string toneKey, IHubTheme theme)
        {
            if (string.IsNullOrEmpty(toneKey)) return ToUnityColor(theme.TextPrimary);
            return toneKey.ToLowerInvariant() switch
            {
                "positive" => ToUnityColor(theme.PositiveText),
                "increased" => ToUnityColor(theme.InfoText),
                "multiplier" => ToUnityColor(theme.Accent),
                "negative" => ToUnityColor(theme.NegativeText),
                _ => ToUnityColor(theme.TextPrimary)
            };
        }

        /// <summary>
        /// Empty and unrecognised keys give the theme's ProgressFill.
        /// </summary>
        private static Color ResolveBarToneColor(string toneKey, IHubTheme theme)
        {
            if (string.IsNullOrEmpty(toneKey)) return ToUnityColor(theme.ProgressFill);
            return toneKey.ToLowerInvariant() switch
            {
                "health" => ToUnityColor(theme.HealthBarFill),
                "stamina" => ToUnityColor(theme.StaminaBarFill),
                "eitr" => ToUnityColor(theme.EitrBarFill),
                "weight" => ToUnityColor(theme.WeightBarFill),
                _ => ToUnityColor(theme.ProgressFill)
            };
        }

        /// <summary>
        /// Adds a configured TextMeshProUGUI to go and returns it; every label in this renderer is
        /// created through here.
        /// </summary>
        internal static TextMeshProUGUI AddTmp(GameObject go, TMP_FontAsset font, float fontSize, Color color, TextAlignmentOptions alignment)
        {
            // Deactivate the host while the TMP component is added and configured, so its
            // OnEnable runs only once the text is set up; then restore the host's active state.
            bool wasActive = go.activeSelf;
            if (wasActive) go.SetActive(false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            ConfigureText(tmp, font, fontSize, color, alignment);
            if (wasActive) go.SetActive(true);
            return tmp;
        }

        /// <summary>
        /// Shared defaults: rich text is on, so the &lt;b&gt; tags used throughout render as bold.
        /// raycastTarget is off, so labels never catch clicks meant for the Button on their parent.
        /// Wrapping is on, and callers switch it off per label. A null font leaves TMP's own font
        /// in place.
        /// </summary>
        private static void ConfigureText(TMP_Text tmp, TMP_FontAsset font, float fontSize, Color color, TextAlignmentOptions alignment)
        {
            if (font != null) tmp.font = font;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.richText = true;
            tmp.raycastTarget = false;
            tmp.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// Rough heights used only to balance bento columns; they never size anything on screen.
        /// Unknown node types count as 36 and plain text as 22.
        /// </summary>
        private static float EstimateNodeHeight(HubNode node, IHubTheme theme, bool ignoreExpanded = false)
        {
            switch (node)
            {
                case CardNode card:
                {
                    // Example with CardPadding 12 and SmallGap 4: a titled card with two visible
                    // stat rows of RowHeight 24 estimates 24 + (32 + 4) + 2 * (24 + 4) = 116.
                    float height = theme.CardPadding * 2;
                    if (!string.IsNullOrWhiteSpace(card.Title)) height += 32f + theme.SmallGap;
                    for (var i = 0; i < card.Children.Count; i++)
                    {
                        if (card.Children[i].Visible) height += EstimateNodeHeight(card.Children[i], theme, ignoreExpanded) + theme.SmallGap;
                    }
                    return height;
                }
                case SelectableCardNode sel:
                {
                    float height = theme.CardPadding * 2 + 24f;
                    if (!string.IsNullOrWhiteSpace(sel.Subtitle)) height += 18f;
                    if (!string.IsNullOrWhiteSpace(sel.StatusLine)) height += 18f;
                    for (var i = 0; i < sel.Children.Count; i++)
                    {
                        if (sel.Children[i].Visible) height += EstimateNodeHeight(sel.Children[i], theme, ignoreExpanded) + 4f;
                    }
                    return height;
                }
                case StatRowNode sr:
                {
                    float height = theme.RowHeight;
                    // Counted only when expansion is not ignored: each breakdown line adds 16,
                    // plus 4 once, so three entries add 52.
                    if (!ignoreExpanded && sr.IsExpanded && sr.Breakdown != null)
                    {
                        var lines = sr.Breakdown.Entries.Count > 0 ? sr.Breakdown.Entries.Count : sr.Breakdown.Sources.Count;
                        height += lines * 16f + 4f;
                    }
                    return height;
                }
                case ProgressBarNode pb:
                {
                    // The 18 covers the label row; expanded breakdown lines add 16 each plus 10.
                    float height = theme.ProgressBarHeight + 18f;
                    if (!ignoreExpanded && pb.IsExpanded && pb.Breakdown != null)
                    {
                        var lines = pb.Breakdown.Entries.Count > 0 ? pb.Breakdown.Entries.Count : pb.Breakdown.Sources.Count;
                        height += lines * 16f + 10f;
                    }
                    return height;
                }
                case IconGridNode grid:
                {
                    int columns = Math.Max(1, grid.Columns);
                    // Row count uses ceiling division: 7 items in 3 columns give (7 + 2) / 3 = 3
                    // rows, so the estimate is 3 * TileHeight + 2 * SmallGap. Expanded breakdown
                    // panels under the grid are not counted.
                    int rows = (grid.Items.Count + columns - 1) / columns;
                    return rows * grid.TileHeight + Math.Max(0, rows - 1) * theme.SmallGap;
                }
                case HeroHeaderNode _: return theme.HeroHeaderHeight;
                case BadgeNode _: return theme.BadgeHeight;
                case ButtonNode _: return theme.ButtonHeight;
                case TextNode _: return 22f;
                default: return 36f;
            }
        }

        /// <summary>
        /// Creates the object with a RectTransform from the start instead of a plain Transform, and
        /// parents it with worldPositionStays false. It therefore takes a default local placement
        /// under parent instead of being adjusted to keep a world position.
        /// </summary>
        internal static GameObject CreateRectObj(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// The arguments are insets from each edge in left, bottom, right, top order, and the far
        /// edges are negated into offsetMax. Example: (10, 4, 10, 4) gives offsetMin (10, 4) and
        /// offsetMax (-10, -4).
        /// </summary>
        private static void StretchToFill(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// Keeps the soft top and bottom edges of a viewport's RectMask2D in step with the scroll
        /// position; one is attached to each scroll column and scroll grid root.
        /// </summary>
        private sealed class ScrollFadeController : MonoBehaviour
        {
            public ScrollRect Scroll;
            public RectMask2D Mask;
            public float SoftnessHeight = 40f;

            public void Bind(ScrollRect scroll, RectMask2D mask, float softnessHeight)
            {
                Scroll = scroll;
                Mask = mask;
                SoftnessHeight = softnessHeight;
                // Every scroll change recomputes the padding, and Bind also computes it once
                // straight away.
                scroll.onValueChanged.AddListener(_ => UpdateMaskPadding());
                UpdateMaskPadding();
            }

            public void UpdateMaskPadding()
            {
                if (Scroll == null || Mask == null || Scroll.content == null || Scroll.viewport == null)
                {
                    return;
                }

                float contentHeight = Scroll.content.rect.height;
                float viewportHeight = Scroll.viewport.rect.height;
                // A 1-unit tolerance treats content up to 1 taller than the viewport as not
                // overflowing, which hides both fades.
                bool hasOverflow = contentHeight > (viewportHeight + 1f);
                // Near the top (normalized position at least 0.995) the top fade is hidden, and
                // near the bottom (at most 0.005) the bottom fade; in between both show. Example:
                // content 300 tall in a 400 viewport does not overflow, so neither edge fades.
                bool hideTopFade = !hasOverflow || Scroll.verticalNormalizedPosition >= 0.995f;
                bool hideBottomFade = !hasOverflow || Scroll.verticalNormalizedPosition <= 0.005f;

                // RectMask2D padding runs left, bottom, right, top. Padding by minus the softness
                // height pushes that soft edge outside the viewport, so content at that edge is
                // not faded; zero leaves the 40-unit fade in place.
                Mask.padding = new Vector4(
                    0f,
                    hideBottomFade ? -SoftnessHeight : 0f,
                    0f,
                    hideTopFade ? -SoftnessHeight : 0f);
            }
        }
    }
}
