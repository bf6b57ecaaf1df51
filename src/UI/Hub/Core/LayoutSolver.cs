/*
 * Computes rectangles for the visible nodes of a hub view tree and then checks the result for
 * layout problems. Solve splits the viewport into an outer-margin content area, an optional top
 * bar and a padded panel. SolveNode then walks the tree from the root down, giving each node its
 * bounds and handing container types to per-type solvers that stack, split or grid their children.
 * Those solvers call MeasureHeight, a separate recursive pass that estimates a node's natural
 * height from theme metrics without writing rects, so one subtree can be measured several times.
 * Grid, column and master-detail solvers also record a total content height per node in a second
 * dictionary. After placement, three validators read the finished rects and collect zero-size,
 * sibling-overlap and text-overflow diagnostics, and Solve returns all of it in one LayoutResult.
 */
using System;
using System.Collections.Generic;

namespace VikingLib.UI.Hub.Core
{
    /// <summary>
    /// Holds no fields, and Solve creates every dictionary and list per call. One instance can
    /// therefore serve repeated solves without results leaking between them.
    /// </summary>
    public sealed class LayoutSolver
    {
        /// <summary>
        /// Solves the layout geometry of the given HubView for the specified viewport dimensions.
        /// Allocates and populates a LayoutResult containing child hierarchical bounding boxes and measured heights.
        /// </summary>
        public LayoutResult Solve(HubView view, float viewportWidth, float viewportHeight, IHubTheme theme,
            bool includeTopBarChrome = true, Func<string, float, float> textWidthMeasurer = null)
        {
            // The view and the theme are required. The measurer is optional and falls back to a
            // character-count estimate.
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (theme == null) throw new ArgumentNullException(nameof(theme));

            // The chosen measurer is used only by the text-overflow validator. Placement and
            // height measurement rely on theme metrics and fixed factors.
            var measure = textWidthMeasurer ?? DefaultMeasureTextWidth;

            // Both maps are keyed by node reference, and the returned LayoutResult receives them.
            // Nodes that are never placed, such as children of a collapsed card or of leaf types,
            // get no entry.
            Dictionary<HubNode, LayoutRect> rects = new Dictionary<HubNode, LayoutRect>();
            Dictionary<HubNode, float> contentHeights = new Dictionary<HubNode, float>();
            // Filled only by the three Validate passes after placement has finished.
            List<LayoutDiagnostic> diagnostics = new List<LayoutDiagnostic>();

            // Negative viewport sizes are clamped to zero, so every derived rect starts from a
            // non-negative size.
            LayoutRect viewport = new LayoutRect(0, 0, Math.Max(0f, viewportWidth), Math.Max(0f, viewportHeight));

            LayoutRect content = viewport.Inset(theme.OuterMargin);

            // The top bar is capped at the content height. For example, a content height of 50
            // with a TopBarHeight of 64 gives a 50-high bar and leaves the panel 0 high. Without
            // chrome the bar has zero height, so the panel starts at the content top.
            LayoutRect topBarRect = includeTopBarChrome
                ? new LayoutRect(content.X, content.Y, content.Width, Math.Min(theme.TopBarHeight, content.Height))
                : new LayoutRect(content.X, content.Y, content.Width, 0f);

            float panelTop = topBarRect.Bottom;
            // The panel takes whatever height lies below the top bar, clamped so that it never
            // goes negative.
            LayoutRect panelRect = new LayoutRect(content.X, panelTop, content.Width, Math.Max(0f, content.Bottom - panelTop));

            LayoutRect panelContent = panelRect.Inset(theme.PanelPadding);

            // The view itself maps to the content rect, not the panel rect. The validators start
            // their recursion at the view, so it needs an entry of its own.
            rects[view] = content;

            // With no root, or a hidden one, only the view rect is recorded, and the validators
            // run over that single entry.
            if (view.Root != null && view.Root.Visible)
            {
                // The root always receives the full panel-content height as its bounds, unless it
                // has a FixedHeight. Children are sized inside that space by the per-type solvers.
                SolveNode(view.Root, panelContent, theme, rects, contentHeights);
            }

            // The three validators run in this order, so zero-size diagnostics come before overlap
            // diagnostics, which come before text-overflow diagnostics.
            ValidateZeroSizes(view, rects, diagnostics);
            ValidateSiblingOverlaps(view, rects, diagnostics);
            ValidateTextOverflows(view, topBarRect, theme, rects, measure, diagnostics, includeTopBarChrome);

            return new LayoutResult(rects, contentHeights, diagnostics, viewport, content, topBarRect, panelContent);
        }

        /// <summary>
        /// Estimates width as length × font size × 0.54. For example, a 6-character label at size
        /// 14 gives 6 × 14 × 0.54 = 45.36. Null or empty text measures as 0.
        /// </summary>
        private static float DefaultMeasureTextWidth(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            return text.Length * fontSize * 0.54f;
        }

        /// <summary>
        /// Returns an estimated natural height without touching the rect map. Hidden nodes measure
        /// 0. A FixedHeight overrides the per-type rule but is still raised to MinHeight. The
        /// solvers use this value to size the slots they hand to SolveNode.
        /// </summary>
        private float MeasureHeight(HubNode node, float availableWidth, IHubTheme theme)
        {
            if (!node.Visible) return 0f;
            // A FixedHeight of 30 with a MinHeight of 40 gives 40. A FixedHeight above MinHeight
            // is returned as is.
            if (node.FixedHeight.HasValue) return Math.Max(node.FixedHeight.Value, node.MinHeight ?? 0);

            float height;
            switch (node)
            {
                case StatRowNode row:
                    height = MeasureStatRowHeight(row, theme);
                    break;
                case ProgressBarNode progress:
                    // A bare bar takes only ProgressBarHeight. Any label or value text adds a
                    // caption line plus a small gap.
                    height = string.IsNullOrEmpty(progress.Label) && string.IsNullOrEmpty(progress.ValueText)
                        ? theme.ProgressBarHeight
                        : theme.ProgressBarHeight + theme.FontCaption + theme.SmallGap;
                    break;
                case BadgeNode _:
                    height = theme.BadgeHeight;
                    break;
                case ButtonNode _:
                    height = theme.ButtonHeight;
                    break;
                case TextNode text:
                    // Text is measured as a single line at 1.4 × its style's font size, whatever
                    // its length.
                    height = GetFontSize(text.Style, theme) * 1.4f;
                    break;
                case FilterBarNode _:
                case SubTabBarNode _:
                    height = theme.FilterBarHeight;
                    break;
                case HeroHeaderNode hero:
                    height = MeasureHeroHeight(hero, theme);
                    break;
                case CardNode card:
                    height = MeasureCardHeight(card, availableWidth, theme);
                    break;
                case SelectableCardNode selectable:
                    height = MeasureSelectableCardHeight(selectable, availableWidth, theme);
                    break;
                case PortalTileNode _:
                    // With a CardPadding of 16, the padded term is 16 × 2 + 96 = 128, so the 145
                    // floor wins. Padding above 24.5 would exceed it.
                    height = Math.Max(theme.CardPadding * 2 + 96f, 145f);
                    break;
                case IconGridNode iconGrid:
                    height = MeasureIconGridHeight(iconGrid, theme);
                    break;
                case ScrollColumnNode col:
                    height = MeasureScrollColumnHeight(col, availableWidth, theme);
                    break;
                case BentoGridNode grid:
                    height = MeasureBentoGridHeight(grid, availableWidth, theme);
                    break;
                case ScrollGridNode grid:
                    height = MeasureScrollGridHeight(grid, availableWidth, theme);
                    break;
                case SplitPaneNode split:
                    height = MeasureSplitPaneHeight(split, availableWidth, theme);
                    break;
                case MasterDetailNode md:
                    height = MeasureMasterDetailHeight(md, availableWidth, theme);
                    break;
                default:
                    // Any node type not listed above is given a fixed 40 height.
                    height = 40f;
                    break;
            }

            // MinHeight acts as a floor for every per-type branch. A missing MinHeight means no
            // floor.
            return Math.Max(height, node.MinHeight ?? 0f);
        }

        /// <summary>
        /// Rows are the ceiling of items over columns, and a column count of zero or less is
        /// treated as 1. For example, 7 items in 3 columns make 3 rows, and with a TileHeight of 48
        /// and a SmallGap of 4 that gives 3 × 48 + 2 × 4 = 152. Item visibility is not considered
        /// here.
        /// </summary>
        private static float MeasureIconGridHeight(IconGridNode grid, IHubTheme theme)
        {
            if (grid.Items.Count == 0) return 0f;
            int columns = Math.Max(1, grid.Columns);
            int rows = (grid.Items.Count + columns - 1) / columns;
            return rows * grid.TileHeight + Math.Max(0, rows - 1) * theme.SmallGap;
        }

        private static float MeasureStatRowHeight(StatRowNode row, IHubTheme theme)
        {
            // A collapsed row, or one without a breakdown, takes one RowHeight.
            if (row.Breakdown == null || !row.IsExpanded)
                return theme.RowHeight;

            // The line count comes from explicit entries first. Failing that it counts the
            // non-empty tier strings, and failing those the number of sources. If all of these are
            // empty, the row stays at a single RowHeight.
            int lines = row.Breakdown.Entries.Count;
            if (lines == 0)
            {
                if (!string.IsNullOrEmpty(row.Breakdown.Tier1Flat)) lines++;
                if (!string.IsNullOrEmpty(row.Breakdown.Tier2Increased)) lines++;
                if (!string.IsNullOrEmpty(row.Breakdown.Tier3Multiplier)) lines++;
                if (lines == 0) lines = row.Breakdown.Sources.Count;
            }

            if (lines == 0)
                return theme.RowHeight;

            float lineHeight = theme.FontCaption * 1.45f;
            // For example, with a RowHeight of 32, a FontCaption of 12 and 3 lines: 12 × 1.45 =
            // 17.4 per line, so 32 + 10 + 52.2 = 94.2.
            return theme.RowHeight + 10f + lines * lineHeight;
        }

        /// <summary>
        /// Stacks padding, a title line, an optional subtitle, an optional progress node and an
        /// optional badge row, in the same order SolveHeroHeader places them. The result never
        /// drops below the theme's HeroHeaderHeight.
        /// </summary>
        private float MeasureHeroHeight(HeroHeaderNode hero, IHubTheme theme)
        {
            float height = theme.CardPadding * 2 + theme.FontTitle * 1.3f;
            if (!string.IsNullOrEmpty(hero.Subtitle)) height += theme.FontBody * 1.3f + theme.SmallGap;
            // The progress node is measured at a fixed width of 400, not at the hero's real
            // text-column width.
            if (hero.Progress != null && hero.Progress.Visible) height += MeasureHeight(hero.Progress, 400f, theme) + theme.SmallGap;
            if (hero.PassiveBadges.Count > 0) height += theme.BadgeHeight + theme.SmallGap;
            return Math.Max(height, theme.HeroHeaderHeight);
        }

        /// <summary>
        /// Mirrors SolveCard. Top padding, a fixed 34-high header when a title or header badge
        /// exists, an optional subtitle line, then the visible children when expanded, and bottom
        /// padding. A collapsed card keeps its header and subtitle height but drops all children.
        /// </summary>
        private float MeasureCardHeight(CardNode card, float availableWidth, IHubTheme theme)
        {
            // Children are measured at the card width minus padding on both sides, clamped at
            // zero.
            float innerWidth = Math.Max(0f, availableWidth - theme.CardPadding * 2f);
            float height = theme.CardPadding;

            bool hasHeader = !string.IsNullOrEmpty(card.Title) || !string.IsNullOrEmpty(card.HeaderBadge);
            if (hasHeader) height += 34f;
            if (!string.IsNullOrEmpty(card.Subtitle)) height += theme.FontCaption * 1.3f + 6f;

            if (card.IsExpanded)
            {
                int visibleCount = 0;
                foreach (var child in card.Children)
                {
                    if (!child.Visible) continue;
                    // A SmallGap goes between visible children, and also before the first one when
                    // a header exists.
                    if (visibleCount > 0 || hasHeader)
                        height += theme.SmallGap;

                    height += MeasureHeight(child, innerWidth, theme);
                    visibleCount++;
                }
            }
            return height + theme.CardPadding;
        }

        /// <summary>
        /// Padding, a title row as tall as the larger of a heading line and a badge, optional
        /// subtitle and status lines, and a pip row when pips exist. Then a SmallGap plus height
        /// for each visible child, including the first, which matches SolveSelectableCard.
        /// </summary>
        private float MeasureSelectableCardHeight(SelectableCardNode card, float availableWidth, IHubTheme theme)
        {
            float innerWidth = Math.Max(0f, availableWidth - theme.CardPadding * 2f);
            float height = theme.CardPadding * 2;
            height += Math.Max(theme.FontHeading * 1.35f, theme.BadgeHeight);
            if (!string.IsNullOrEmpty(card.Subtitle)) height += theme.SmallGap + theme.FontBody * 1.3f;
            if (!string.IsNullOrEmpty(card.StatusLine)) height += theme.SmallGap + theme.FontBody * 1.3f;
            if (card.Pips.Count > 0) height += theme.Gap + theme.BadgeHeight;

            foreach (var child in card.Children)
            {
                if (!child.Visible) continue;
                height += theme.SmallGap + MeasureHeight(child, innerWidth, theme);
            }
            return height;
        }

        /// <summary>
        /// Sums the visible children's heights with the item gap between them, not before the first
        /// or after the last. ItemGap overrides the theme gap. Flex containers are measured at
        /// their natural height here, because the stretching only happens in SolveScrollColumn.
        /// </summary>
        private float MeasureScrollColumnHeight(ScrollColumnNode col, float availableWidth, IHubTheme theme)
        {
            float gap = col.ItemGap ?? theme.Gap;
            float height = 0;
            int visibleCount = 0;
            foreach (var child in col.Children)
            {
                if (!child.Visible) continue;
                if (visibleCount > 0) height += gap;
                height += MeasureHeight(child, availableWidth, theme);
                visibleCount++;
            }
            return height;
        }

        /// <summary>
        /// Must agree with SolveBentoGrid's placement rules so that a parent reserves the same
        /// height the grid later fills. Cell width divides the width left after the gaps. For
        /// example, a width of 620 with a gap of 10 and 3 columns gives (620 − 20) / 3 = 200.
        /// </summary>
        private float MeasureBentoGridHeight(BentoGridNode grid, float availableWidth, IHubTheme theme)
        {
            int columns = Math.Max(1, grid.Columns);
            float cellWidth = Math.Max(0f, (availableWidth - theme.Gap * (columns - 1)) / columns);
            List<HubNode> visibleItems = GetVisibleList(grid.Items);
            if (visibleItems.Count == 0) return 0f;

            // The grid uses uniform rows only when both cell bounds are set and lie within 1.5 of
            // each other. Otherwise it uses masonry column stacking.
            bool uniformRows = grid.CellMinHeight.HasValue && grid.CellMaxHeight.HasValue
                && Math.Abs(grid.CellMinHeight.Value - grid.CellMaxHeight.Value) < 1.5f;

            if (!uniformRows)
            {
                float[] columnHeights = new float[columns];
                // Masonry: an item goes to its PreferredColumn, clamped into range, or else to the
                // currently shortest column. Ties go to the lowest index. The returned height is
                // the tallest column.
                for (int i = 0; i < visibleItems.Count; i++)
                {
                    int col;
                    if (visibleItems[i].PreferredColumn.HasValue)
                    {
                        col = Math.Max(0, Math.Min(columns - 1, visibleItems[i].PreferredColumn.Value));
                    }
                    else
                    {
                        col = 0;
                        for (int c = 1; c < columns; c++)
                        {
                            if (columnHeights[c] < columnHeights[col]) col = c;
                        }
                    }

                    // The gap is added only once a column already has height, so the first item in
                    // a column carries no leading gap.
                    if (columnHeights[col] > 0f) columnHeights[col] += theme.Gap;
                    float h = MeasureHeight(visibleItems[i], cellWidth, theme);
                    columnHeights[col] += h;
                }

                float maxH = 0;
                for (int c = 0; c < columns; c++) maxH = Math.Max(maxH, columnHeights[c]);
                return maxH;
            }

            // Uniform rows: each row is as tall as its tallest child, but never shorter than
            // CellMinHeight. Rows are joined by the theme gap.
            float totalHeight = 0;
            int rows = (visibleItems.Count + columns - 1) / columns;
            for (int r = 0; r < rows; r++)
            {
                float maxRowH = grid.CellMinHeight ?? 0f;
                for (int c = 0; c < columns; c++)
                {
                    int idx = r * columns + c;
                    if (idx >= visibleItems.Count) break;
                    
                    float childH = MeasureHeight(visibleItems[idx], cellWidth, theme);
                    maxRowH = Math.Max(maxRowH, childH);
                }

                if (r > 0) totalHeight += theme.Gap;
                totalHeight += maxRowH;
            }
            return totalHeight;
        }

        /// <summary>
        /// Every row gets the same height. That is RowHeight when set, otherwise the tallest
        /// visible child across the whole grid. For example, 5 items in 2 columns with a row height
        /// of 80 and a gap of 12 make 3 rows, giving 3 × 80 + 2 × 12 = 264.
        /// </summary>
        private float MeasureScrollGridHeight(ScrollGridNode grid, float availableWidth, IHubTheme theme)
        {
            int columns = Math.Max(1, grid.Columns);
            float cellWidth = Math.Max(0f, (availableWidth - theme.Gap * (columns - 1)) / columns);
            List<HubNode> visibleItems = GetVisibleList(grid.Children);
            if (visibleItems.Count == 0) return 0f;

            float fixedRowH = grid.RowHeight ?? 0f;
            if (!grid.RowHeight.HasValue)
            {
                foreach (var child in visibleItems)
                {
                    fixedRowH = Math.Max(fixedRowH, MeasureHeight(child, cellWidth, theme));
                }
            }

            int rows = (visibleItems.Count + columns - 1) / columns;
            return rows * fixedRowH + Math.Max(0, rows - 1) * theme.Gap;
        }

        private float MeasureSplitPaneHeight(SplitPaneNode split, float availableWidth, IHubTheme theme)
        {
            // Side by side: the ratio divides the width left after one gap, and the taller pane
            // sets the height. Stacked: the heights add, with a gap only when both panes are
            // non-zero.
            if (split.Horizontal)
            {
                float firstW = Math.Max(0f, (availableWidth - theme.Gap) * split.SplitRatio);
                float secondW = Math.Max(0f, availableWidth - theme.Gap - firstW);
                float h1 = split.First != null ? MeasureHeight(split.First, firstW, theme) : 0f;
                float h2 = split.Second != null ? MeasureHeight(split.Second, secondW, theme) : 0f;
                return Math.Max(h1, h2);
            }
            else
            {
                float h1 = split.First != null ? MeasureHeight(split.First, availableWidth, theme) : 0f;
                float h2 = split.Second != null ? MeasureHeight(split.Second, availableWidth, theme) : 0f;
                return h1 + (h1 > 0f && h2 > 0f ? theme.Gap : 0f) + h2;
            }
        }

        /// <summary>
        /// The master width is MasterFixedWidth, or else the ratio of the width after the gap,
        /// clamped into [0, width − gap]. For example, a width of 810 with a gap of 10 and a ratio
        /// of 0.3 gives a master of 240 and a detail of 560. The taller pane sets the height.
        /// </summary>
        private float MeasureMasterDetailHeight(MasterDetailNode md, float availableWidth, IHubTheme theme)
        {
            float masterW = md.MasterFixedWidth ?? (availableWidth - theme.Gap) * md.MasterRatio;
            masterW = Math.Clamp(masterW, 0f, Math.Max(0f, availableWidth - theme.Gap));
            float detailW = Math.Max(0f, availableWidth - theme.Gap - masterW);

            float hMaster = md.Master != null ? MeasureHeight(md.Master, masterW, theme) : 0f;
            float hDetail = md.Detail != null ? MeasureHeight(md.Detail, detailW, theme) : 0f;
            return Math.Max(hMaster, hDetail);
        }

        /// <summary>
        /// Places a node at the top-left of its bounds and records the rect, then lets containers
        /// lay out their children. Width is the bounds width, or FixedWidth capped by it. Height is
        /// FixedHeight when set, uncapped, or else the full bounds height. A later placement of the
        /// same node overwrites its earlier rect.
        /// </summary>
        private void SolveNode(HubNode node, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            if (!node.Visible) return;

            float width = node.FixedWidth.HasValue ? Math.Min(node.FixedWidth.Value, bounds.Width) : bounds.Width;
            float height = node.FixedHeight.HasValue ? node.FixedHeight.Value : bounds.Height;
            LayoutRect rect = new LayoutRect(bounds.X, bounds.Y, Math.Max(0f, width), Math.Max(0f, height));
            rects[node] = rect;

            // Types without a case here are leaves. Their rect is final, and none of their
            // children are placed.
            switch (node)
            {
                case MasterDetailNode md:
                    SolveMasterDetail(md, rect, theme, rects, contentHeights);
                    break;
                case SplitPaneNode split:
                    SolveSplitPane(split, rect, theme, rects, contentHeights);
                    break;
                case BentoGridNode grid:
                    SolveBentoGrid(grid, rect, theme, rects, contentHeights);
                    break;
                case ScrollGridNode grid:
                    SolveScrollGrid(grid, rect, theme, rects, contentHeights);
                    break;
                case ScrollColumnNode col:
                    SolveScrollColumn(col, rect, theme, rects, contentHeights);
                    break;
                case CardNode card:
                    SolveCard(card, rect, theme, rects, contentHeights);
                    break;
                case SelectableCardNode selectable:
                    SolveSelectableCard(selectable, rect, theme, rects, contentHeights);
                    break;
                case HeroHeaderNode hero:
                    SolveHeroHeader(hero, rect, theme, rects, contentHeights);
                    break;
            }
        }

        /// <summary>
        /// When both panes are visible they sit side by side, and the ratio is clamped to 0.1–0.9
        /// before the fixed-width and bounds clamps apply. With only one pane visible, that pane
        /// takes the whole bounds and no content height is recorded for this node.
        /// </summary>
        private void SolveMasterDetail(MasterDetailNode md, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            bool hasMaster = md.Master != null && md.Master.Visible;
            bool hasDetail = md.Detail != null && md.Detail.Visible;

            if (hasMaster && hasDetail)
            {
                float totalW = Math.Max(0f, bounds.Width - theme.Gap);
                float masterW = md.MasterFixedWidth ?? totalW * Math.Clamp(md.MasterRatio, 0.1f, 0.9f);
                masterW = Math.Clamp(masterW, 0f, totalW);
                float detailW = Math.Max(0f, totalW - masterW);

                SolveNode(md.Master, new LayoutRect(bounds.X, bounds.Y, masterW, bounds.Height), theme, rects, contentHeights);
                SolveNode(md.Detail, new LayoutRect(bounds.X + masterW + theme.Gap, bounds.Y, detailW, bounds.Height), theme, rects, contentHeights);

                // Prefers a content height that a pane's own solver has just recorded, such as a
                // grid or column. Otherwise it falls back to measuring the pane at its assigned
                // width. The taller of the two becomes this node's content height.
                float mHeight = contentHeights.TryGetValue(md.Master!, out float mh) ? mh : MeasureHeight(md.Master!, masterW, theme);
                float dHeight = contentHeights.TryGetValue(md.Detail!, out float dh) ? dh : MeasureHeight(md.Detail!, detailW, theme);
                contentHeights[md] = Math.Max(mHeight, dHeight);
            }
            else if (hasMaster)
            {
                SolveNode(md.Master!, bounds, theme, rects, contentHeights);
            }
            else if (hasDetail)
            {
                SolveNode(md.Detail!, bounds, theme, rects, contentHeights);
            }
        }

        /// <summary>
        /// Splits the bounds width (horizontal) or height (vertical) after one gap, with the ratio
        /// clamped to 0.1–0.9. For example, a height of 410 with a gap of 10 and a ratio of 0.5
        /// gives two 200-high panes, the second starting at y + 210. A lone visible pane takes the
        /// whole bounds. No content height is recorded.
        /// </summary>
        private void SolveSplitPane(SplitPaneNode split, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            bool hasFirst = split.First != null && split.First.Visible;
            bool hasSecond = split.Second != null && split.Second.Visible;

            if (hasFirst && hasSecond)
            {
                float ratio = Math.Clamp(split.SplitRatio, 0.1f, 0.9f);
                if (split.Horizontal)
                {
                    float totalW = Math.Max(0f, bounds.Width - theme.Gap);
                    float w1 = totalW * ratio;
                    float w2 = Math.Max(0f, totalW - w1);
                    SolveNode(split.First, new LayoutRect(bounds.X, bounds.Y, w1, bounds.Height), theme, rects, contentHeights);
                    SolveNode(split.Second, new LayoutRect(bounds.X + w1 + theme.Gap, bounds.Y, w2, bounds.Height), theme, rects, contentHeights);
                }
                else
                {
                    float totalH = Math.Max(0f, bounds.Height - theme.Gap);
                    float h1 = totalH * ratio;
                    float h2 = Math.Max(0f, totalH - h1);
                    SolveNode(split.First, new LayoutRect(bounds.X, bounds.Y, bounds.Width, h1), theme, rects, contentHeights);
                    SolveNode(split.Second, new LayoutRect(bounds.X, bounds.Y + h1 + theme.Gap, bounds.Width, h2), theme, rects, contentHeights);
                }
            }
            else if (hasFirst)
            {
                SolveNode(split.First!, bounds, theme, rects, contentHeights);
            }
            else if (hasSecond)
            {
                SolveNode(split.Second!, bounds, theme, rects, contentHeights);
            }
        }

        /// <summary>
        /// Lays out visible items either as masonry columns or as uniform rows, using the same test
        /// as MeasureBentoGridHeight. The usable width is capped by MaxWidth and optionally
        /// centred. For example, a width of 1000 with a MaxWidth of 800 and centring starts the
        /// grid at x + 100.
        /// </summary>
        private void SolveBentoGrid(BentoGridNode grid, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            List<HubNode> visibleItems = GetVisibleList(grid.Items);
            if (visibleItems.Count == 0) return;

            float effectiveW = grid.MaxWidth.HasValue ? Math.Min(bounds.Width, grid.MaxWidth.Value) : bounds.Width;
            float startX = grid.CenterHorizontally && effectiveW < bounds.Width 
                ? bounds.X + (bounds.Width - effectiveW) * 0.5f 
                : bounds.X;

            int columns = Math.Max(1, grid.Columns);
            float cellWidth = Math.Max(0f, (effectiveW - theme.Gap * (columns - 1)) / columns);

            bool uniformRows = grid.CellMinHeight.HasValue && grid.CellMaxHeight.HasValue
                && Math.Abs(grid.CellMinHeight.Value - grid.CellMaxHeight.Value) < 1.5f;

            if (!uniformRows)
            {
                // columnY holds each column's next free offset from the top of the bounds,
                // including the trailing gap after its last item. Each item keeps its measured
                // height, not the bounds height.
                float[] columnY = new float[columns];
                for (int i = 0; i < visibleItems.Count; i++)
                {
                    int col;
                    if (visibleItems[i].PreferredColumn.HasValue)
                    {
                        col = Math.Max(0, Math.Min(columns - 1, visibleItems[i].PreferredColumn.Value));
                    }
                    else
                    {
                        col = 0;
                        for (int c = 1; c < columns; c++)
                        {
                            if (columnY[c] < columnY[col]) col = c;
                        }
                    }

                    float h = MeasureHeight(visibleItems[i], cellWidth, theme);
                    float y = bounds.Y + columnY[col];
                    float x = startX + col * (cellWidth + theme.Gap);

                    SolveNode(visibleItems[i], new LayoutRect(x, y, cellWidth, h), theme, rects, contentHeights);
                    columnY[col] += h + theme.Gap;
                }

                float maxColBottom = 0f;
                for (int c = 0; c < columns; c++)
                {
                    // Removes the trailing gap from each non-empty column. For example, items of
                    // 100 and 50 with a gap of 10 leave columnY at 170, giving a content height of
                    // 160. Columns that were never used are skipped.
                    if (columnY[c] > 0f) maxColBottom = Math.Max(maxColBottom, columnY[c] - theme.Gap);
                }
                contentHeights[grid] = maxColBottom;
                return;
            }

            int rows = (visibleItems.Count + columns - 1) / columns;
            float[] rowHeights = new float[rows];
            float totalHeight = 0;

            for (int r = 0; r < rows; r++)
            {
                float maxRowH = grid.CellMinHeight ?? 0f;
                for (int c = 0; c < columns; c++)
                {
                    int idx = r * columns + c;
                    if (idx >= visibleItems.Count) break;
                    maxRowH = Math.Max(maxRowH, MeasureHeight(visibleItems[idx], cellWidth, theme));
                }

                // Rows are clamped to CellMaxHeight, so a child measured taller is still given
                // only the row height.
                if (grid.CellMaxHeight.HasValue)
                    maxRowH = Math.Min(maxRowH, grid.CellMaxHeight.Value);

                rowHeights[r] = maxRowH;
                if (r > 0) totalHeight += theme.Gap;
                totalHeight += maxRowH;
            }

            contentHeights[grid] = totalHeight;

            // Vertical centring applies only when the rows are shorter than the bounds. For
            // example, a 300 total in 500-high bounds starts the rows 100 down.
            float startY = grid.CenterVertically && totalHeight < bounds.Height
                ? bounds.Y + (bounds.Height - totalHeight) * 0.5f
                : bounds.Y;

            for (int r = 0; r < rows; r++)
            {
                float currentH = rowHeights[r];
                for (int c = 0; c < columns; c++)
                {
                    int idx = r * columns + c;
                    if (idx >= visibleItems.Count) break;

                    float x = startX + c * (cellWidth + theme.Gap);
                    SolveNode(visibleItems[idx], new LayoutRect(x, startY, cellWidth, currentH), theme, rects, contentHeights);
                }
                startY += currentH + theme.Gap;
            }
        }

        /// <summary>
        /// Places visible children row by row in equal cells. The row height is RowHeight or the
        /// tallest measured child, as in MeasureScrollGridHeight. Rows continue past the bounds
        /// bottom when needed, and the full stacked height is recorded as content height.
        /// </summary>
        private void SolveScrollGrid(ScrollGridNode grid, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            List<HubNode> visibleItems = GetVisibleList(grid.Children);
            if (visibleItems.Count == 0) return;

            int columns = Math.Max(1, grid.Columns);
            float cellWidth = Math.Max(0f, (bounds.Width - theme.Gap * (columns - 1)) / columns);

            float fixedRowH = grid.RowHeight ?? 0f;
            if (!grid.RowHeight.HasValue)
            {
                foreach (var child in visibleItems)
                {
                    fixedRowH = Math.Max(fixedRowH, MeasureHeight(child, cellWidth, theme));
                }
            }

            int rows = (visibleItems.Count + columns - 1) / columns;
            contentHeights[grid] = rows * fixedRowH + Math.Max(0, rows - 1) * theme.Gap;

            float currentY = bounds.Y;
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    int idx = r * columns + c;
                    if (idx >= visibleItems.Count) break;

                    float x = bounds.X + c * (cellWidth + theme.Gap);
                    SolveNode(visibleItems[idx], new LayoutRect(x, currentY, cellWidth, fixedRowH), theme, rects, contentHeights);
                }
                currentY += fixedRowH + theme.Gap;
            }
        }

        /// <summary>
        /// Stacks visible children top to bottom at their measured heights, separated by the gap. A
        /// flex container without FixedHeight grows to fill the space left down to the bounds
        /// bottom. For example, with the bottom at 600, the current y at 200 and a measured height
        /// of 150, it gets 400.
        /// </summary>
        private void SolveScrollColumn(ScrollColumnNode col, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            float gap = col.ItemGap ?? theme.Gap;
            float currentY = bounds.Y;
            float totalHeight = 0f;
            int visibleCount = 0;

            foreach (var child in col.Children)
            {
                if (!child.Visible) continue;

                float h = MeasureHeight(child, bounds.Width, theme);
                if (IsFlexContainer(child))
                {
                    float? fH = child.FixedHeight;
                    if (!fH.HasValue)
                    {
                        float remaining = Math.Max(0f, bounds.Bottom - currentY);
                        // A flex container is only ever enlarged, never shrunk. Once it has filled
                        // the rest, any later children start at or below the bounds bottom.
                        if (remaining > h) h = remaining;
                    }
                }

                SolveNode(child, new LayoutRect(bounds.X, currentY, bounds.Width, h), theme, rects, contentHeights);

                // The recorded total counts gaps only between visible children. currentY still
                // advances by a gap after each child, but nothing reads that final gap.
                if (visibleCount > 0) totalHeight += gap;
                totalHeight += h;
                currentY += h + gap;
                visibleCount++;
            }

            contentHeights[col] = totalHeight;
        }

        /// <summary>
        /// A collapsed card places no children, so they get no rects and the validators skip them.
        /// An expanded card offsets its children below a 34-high header and the optional subtitle,
        /// with one SmallGap after that block and one between children.
        /// </summary>
        private void SolveCard(CardNode card, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            if (!card.IsExpanded) return;

            LayoutRect inner = bounds.Inset(theme.CardPadding);
            float currentY = inner.Y;

            bool hasHeader = !string.IsNullOrEmpty(card.Title) || !string.IsNullOrEmpty(card.HeaderBadge);
            if (hasHeader)
            {
                currentY = inner.Y + 34f;
            }

            if (!string.IsNullOrEmpty(card.Subtitle))
            {
                currentY += theme.FontCaption * 1.3f + 6f;
            }

            if (hasHeader || !string.IsNullOrEmpty(card.Subtitle))
            {
                currentY += theme.SmallGap;
            }

            bool first = true;
            foreach (var child in card.Children)
            {
                if (!child.Visible) continue;
                if (!first) currentY += theme.SmallGap;

                float h = MeasureHeight(child, inner.Width, theme);
                SolveNode(child, new LayoutRect(inner.X, currentY, inner.Width, h), theme, rects, contentHeights);
                currentY += h;
                first = false;
            }
        }

        /// <summary>
        /// Returns early when the card has no children at all. Otherwise it skips the title row,
        /// subtitle, status line and pip row exactly as MeasureSelectableCardHeight counts them.
        /// Each visible child, including the first, is then preceded by a SmallGap.
        /// </summary>
        private void SolveSelectableCard(SelectableCardNode card, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            if (card.Children.Count == 0) return;

            LayoutRect inner = bounds.Inset(theme.CardPadding);
            float currentY = inner.Y + Math.Max(theme.FontHeading * 1.35f, theme.BadgeHeight);

            if (!string.IsNullOrEmpty(card.Subtitle)) currentY += theme.SmallGap + theme.FontBody * 1.3f;
            if (!string.IsNullOrEmpty(card.StatusLine)) currentY += theme.SmallGap + theme.FontBody * 1.3f;
            if (card.Pips.Count > 0) currentY += theme.Gap + theme.BadgeHeight;

            foreach (var child in card.Children)
            {
                if (!child.Visible) continue;
                currentY += theme.SmallGap;

                float h = MeasureHeight(child, inner.Width, theme);
                SolveNode(child, new LayoutRect(inner.X, currentY, inner.Width, h), theme, rects, contentHeights);
                currentY += h;
            }
        }

        /// <summary>
        /// Only the progress node and the passive badges are placed here, inside a text column.
        /// That column starts past a 56-wide icon area plus a gap when an icon key exists. Vertical
        /// offsets follow MeasureHeroHeight: a title line, then an optional subtitle.
        /// </summary>
        private void SolveHeroHeader(HeroHeaderNode hero, LayoutRect bounds, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights)
        {
            LayoutRect inner = bounds.Inset(theme.CardPadding);
            float iconW = string.IsNullOrEmpty(hero.IconKey) ? 0f : 56f;
            float textOffsetX = iconW > 0f ? iconW + theme.Gap : 0f;

            float textInnerX = inner.X + textOffsetX;
            float textInnerW = Math.Max(0f, inner.Width - textOffsetX);
            float currentY = inner.Y + theme.FontTitle * 1.3f;

            if (!string.IsNullOrEmpty(hero.Subtitle))
            {
                currentY += theme.FontBody * 1.3f + theme.SmallGap;
            }

            if (hero.Progress != null && hero.Progress.Visible)
            {
                float progressH = MeasureHeight(hero.Progress, textInnerW, theme);
                SolveNode(hero.Progress, new LayoutRect(textInnerX, currentY, textInnerW, progressH), theme, rects, contentHeights);
                currentY += progressH + theme.SmallGap;
            }

            if (hero.PassiveBadges.Count > 0)
            {
                float badgeX = textInnerX;
                foreach (var badge in hero.PassiveBadges)
                {
                    if (!badge.Visible) continue;
                    // The badge width is estimated as text length × caption size × 0.62 + 18, with
                    // a 64 floor, and capped by the room left in the text column. For example, 4
                    // characters at caption size 12 give 47.76, so the width is 64. Once the row
                    // runs out of room, later badges get zero width.
                    float badgeW = Math.Min(Math.Max(64f, badge.Text.Length * theme.FontCaption * 0.62f + 18f), Math.Max(0f, textInnerX + textInnerW - badgeX));
                    SolveNode(badge, new LayoutRect(badgeX, currentY, badgeW, theme.BadgeHeight), theme, rects, contentHeights);
                    badgeX += badgeW + theme.SmallGap;
                }
            }
        }

        /// <summary>
        /// Lists the containers that SolveScrollColumn stretches to fill the remaining column
        /// height.
        /// </summary>
        private static bool IsFlexContainer(HubNode node)
        {
            return node is BentoGridNode || node is MasterDetailNode || node is SplitPaneNode || node is ScrollGridNode;
        }

        /// <summary>
        /// Copies the visible items into a new list, keeping their order. Grid indices and row
        /// counts are based on this filtered list, not on the source.
        /// </summary>
        private static List<HubNode> GetVisibleList(IEnumerable<HubNode> source)
        {
            List<HubNode> list = new List<HubNode>();
            foreach (var item in source)
            {
                if (item.Visible) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Caption and Muted share the caption size, and any style not listed falls back to the
        /// body size.
        /// </summary>
        private static float GetFontSize(TextStyle style, IHubTheme theme)
        {
            return style switch
            {
                TextStyle.Title => theme.FontTitle,
                TextStyle.Heading => theme.FontHeading,
                TextStyle.Subheading => theme.FontSubheading,
                TextStyle.Caption or TextStyle.Muted => theme.FontCaption,
                _ => theme.FontBody
            };
        }

        /// <summary>
        /// Produces "TypeName#Id" when an Id is set, otherwise just the type name. This labels each
        /// diagnostic.
        /// </summary>
        private static string GetNodeLabel(HubNode node)
        {
            return !string.IsNullOrEmpty(node.Id) ? node.GetType().Name + "#" + node.Id : node.GetType().Name;
        }

        /// <summary>
        /// Walks the tree depth-first from the given node. A hidden node stops the walk for its
        /// whole subtree. Nodes without a rect are not reported, but their children are still
        /// visited. A rect is reported when LayoutRect.IsEmpty is true for it.
        /// </summary>
        private static void ValidateZeroSizes(HubNode node, Dictionary<HubNode, LayoutRect> rects, List<LayoutDiagnostic> diagnostics)
        {
            if (!node.Visible) return;

            if (rects.TryGetValue(node, out LayoutRect rect) && rect.IsEmpty)
            {
                diagnostics.Add(new LayoutDiagnostic(
                    DiagnosticKind.ZeroSizeNode,
                    DiagnosticSeverity.Error,
                    GetNodeLabel(node),
                    "Visible node resolved to zero width or height.",
                    rect));
            }

            foreach (var child in node.GetChildren())
            {
                ValidateZeroSizes(child, rects, diagnostics);
            }
        }

        /// <summary>
        /// Compares every pair of visible siblings that have rects, passing a 0.5 tolerance to
        /// Intersects. Each overlapping pair is reported once, on the earlier sibling. Recursion
        /// continues only into those placed, visible children.
        /// </summary>
        private static void ValidateSiblingOverlaps(HubNode node, Dictionary<HubNode, LayoutRect> rects, List<LayoutDiagnostic> diagnostics)
        {
            if (!node.Visible) return;

            List<HubNode> children = new List<HubNode>();
            foreach (var child in node.GetChildren())
            {
                if (child.Visible && rects.ContainsKey(child)) children.Add(child);
            }

            for (int i = 0; i < children.Count; i++)
            {
                LayoutRect a = rects[children[i]];
                for (int j = i + 1; j < children.Count; j++)
                {
                    LayoutRect b = rects[children[j]];
                    if (a.Intersects(b, 0.5f))
                    {
                        diagnostics.Add(new LayoutDiagnostic(
                            DiagnosticKind.SiblingOverlap,
                            DiagnosticSeverity.Error,
                            GetNodeLabel(children[i]),
                            $"Overlaps sibling {GetNodeLabel(children[j])} ({b}).",
                            a));
                    }
                }
            }

            foreach (var child in children)
            {
                ValidateSiblingOverlaps(child, rects, diagnostics);
            }
        }

        /// <summary>
        /// First checks whether the top bar leaves room for its tab strip, then checks each placed
        /// visible node for text wider than its rect. Widths come from the injected measurer.
        /// StatRow, Button and Badge overflows are errors; the rest are warnings.
        /// </summary>
        private static void ValidateTextOverflows(HubView view, LayoutRect topBarRect, IHubTheme theme, Dictionary<HubNode, LayoutRect> rects, Func<string, float, float> measure, List<LayoutDiagnostic> diagnostics, bool includeTopBarChrome)
        {
            if (includeTopBarChrome && view.Tabs.Count > 0 && !topBarRect.IsEmpty)
            {
                // Fixed reservations total 180 + 44 + 72 = 296, or 406 with the back button. For
                // example, a 450-wide bar with the back button leaves a 44-wide strip, which is
                // under 60, so one warning is added.
                float reservedRight = (view.ShowBackToHub ? 110f : 0f) + 180f + 44f + 72f;
                float tabStripWidth = Math.Max(0f, topBarRect.Width - reservedRight);
                float naturalTabWidth = 0f;
                foreach (var tab in view.Tabs)
                {
                    naturalTabWidth += measure(tab.Label, theme.FontBody) + 28f;
                }

                if (tabStripWidth < 60f && naturalTabWidth > 0f)
                {
                    diagnostics.Add(new LayoutDiagnostic(
                        DiagnosticKind.TextOverflow,
                        DiagnosticSeverity.Warning,
                        "TopBar.TabStrip",
                        "TopBar tab strip has insufficient width for navigation.",
                        topBarRect));
                }
            }

            // Goes through every placed node, including the view's own entry. The order of these
            // diagnostics follows the dictionary's enumeration order.
            foreach (var kvp in rects)
            {
                HubNode node = kvp.Key;
                LayoutRect rect = kvp.Value;
                if (!node.Visible || rect.IsEmpty) continue;

                switch (node)
                {
                    case StatRowNode row:
                        // Label width is the label text plus 24 for an icon, 16 when a breakdown
                        // exists, and any " (source)" suffix at caption size. It must fit together
                        // with the value (and unit) plus 12 of spacing. Unlike the other checks
                        // here, there is no 1-pixel tolerance.
                        float iconWidth = string.IsNullOrEmpty(row.IconKey) ? 0f : 24f;
                        float indicatorWidth = row.Breakdown != null ? 16f : 0f;
                        float labelW = measure(row.Label, theme.FontBody) + iconWidth + indicatorWidth;
                        float singleSourceW = string.IsNullOrEmpty(row.SingleSource) ? 0f : measure(" (" + row.SingleSource + ")", theme.FontCaption);
                        labelW += singleSourceW;
                        string displayValue = string.IsNullOrEmpty(row.Unit) ? row.Value : row.Value + " " + row.Unit;
                        float valueW = measure(displayValue, theme.FontBody);
                        if (labelW + valueW + 12f > rect.Width)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Error,
                                GetNodeLabel(row),
                                $"StatRow '{row.Label}' + '{displayValue}' ({labelW + valueW:F0}px) overflows width ({rect.Width:F0}px).",
                                rect));
                        }
                        break;

                    case PortalTileNode tile:
                        // The tile's background area is its height minus the padding, kept between
                        // 76 and 128. For example, a height of 145 with padding 16 gives 113. The
                        // title plus any alert badge must fit in the width left after the padding,
                        // the background area and one gap.
                        float bgW = Math.Min(128f, Math.Max(76f, rect.Height - theme.CardPadding * 2f));
                        float textW = Math.Max(0f, rect.Width - theme.CardPadding * 2f - bgW - theme.Gap);
                        float badgeW = string.IsNullOrEmpty(tile.AlertBadge) ? 0f : measure(tile.AlertBadge, theme.FontCaption) + 22f;
                        float titleRowW = measure(tile.Title, theme.FontHeading) + badgeW;
                        if (titleRowW > textW + 1f)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Warning,
                                GetNodeLabel(tile),
                                $"PortalTile '{tile.Title}' overflows text column width ({textW:F0}px).",
                                rect));
                        }
                        break;

                    case TextNode text:
                        // A single line of text at its style's font size is compared against the
                        // rect width, allowing 1 pixel of slack.
                        float textWidth = measure(text.Text, GetFontSize(text.Style, theme));
                        if (textWidth > rect.Width + 1f)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Warning,
                                GetNodeLabel(text),
                                $"Text '{text.Text}' ({textWidth:F0}px) overflows width ({rect.Width:F0}px).",
                                rect));
                        }
                        break;

                    case ButtonNode buttonNode:
                        // A label plus 16 must fit the button width, within 1 pixel.
                        float btnW = measure(buttonNode.Label, theme.FontBody) + 16f;
                        if (btnW > rect.Width + 1f)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Error,
                                GetNodeLabel(buttonNode),
                                $"Button '{buttonNode.Label}' ({btnW:F0}px) overflows width ({rect.Width:F0}px).",
                                rect));
                        }
                        break;

                    case BadgeNode badge:
                        // The text at caption size plus 14 must fit the badge width, within 1
                        // pixel. This is the width SolveHeroHeader assigned for passive badges.
                        float bW = measure(badge.Text, theme.FontCaption) + 14f;
                        if (bW > rect.Width + 1f)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Error,
                                GetNodeLabel(badge),
                                $"Badge '{badge.Text}' ({bW:F0}px) overflows width ({rect.Width:F0}px).",
                                rect));
                        }
                        break;

                    case CardNode cardNode:
                        // Only cards with a title are checked. The title at heading size, plus 28
                        // for an icon and any header badge plus 22, must fit inside the padded
                        // width.
                        if (!string.IsNullOrEmpty(cardNode.Title))
                        {
                            float cardIconW = !string.IsNullOrEmpty(cardNode.IconKey) ? 28f : 0f;
                            float cardTitleW = measure(cardNode.Title, theme.FontHeading) + cardIconW;
                            float cardBadgeW = string.IsNullOrEmpty(cardNode.HeaderBadge) ? 0f : measure(cardNode.HeaderBadge, theme.FontCaption) + 22f;
                            float innerW = Math.Max(0f, rect.Width - theme.CardPadding * 2f);
                            if (cardTitleW + cardBadgeW > innerW + 1f)
                            {
                                diagnostics.Add(new LayoutDiagnostic(
                                    DiagnosticKind.TextOverflow,
                                    DiagnosticSeverity.Warning,
                                    GetNodeLabel(cardNode),
                                    $"Card header '{cardNode.Title}' overflows inner width ({innerW:F0}px).",
                                    rect));
                            }
                        }
                        break;

                    case SelectableCardNode selCard:
                        // The title at heading size plus any alert badge (caption size plus 24)
                        // must fit inside the padded width, within 1 pixel.
                        float innerW2 = Math.Max(0f, rect.Width - theme.CardPadding * 2f);
                        float selBadgeW = string.IsNullOrEmpty(selCard.AlertBadge) ? 0f : measure(selCard.AlertBadge, theme.FontCaption) + 24f;
                        float titleRowW2 = measure(selCard.Title, theme.FontHeading) + selBadgeW;
                        if (titleRowW2 > innerW2 + 1f)
                        {
                            diagnostics.Add(new LayoutDiagnostic(
                                DiagnosticKind.TextOverflow,
                                DiagnosticSeverity.Warning,
                                GetNodeLabel(selCard),
                                $"SelectableCard '{selCard.Title}' header overflows inner width ({innerW2:F0}px).",
                                rect));
                        }
                        break;
                }
            }
        }
    }
}
