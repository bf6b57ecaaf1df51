using System;
using System.Collections.Generic;

namespace VikingLib.UI.Hub.Core
{
	/// <summary>
	/// Immutable-ish node in the Hub component tree. Nodes are pure data: no
	/// UnityEngine references, no GUIFramework references. They can be built and
	/// inspected in unit tests.
	/// </summary>
	public abstract class HubNode
	{
		/// <summary>Stable id for selection / scroll persistence.</summary>
		public string Id { get; set; } = string.Empty;

		public bool Visible { get; set; } = true;

		/// <summary>
		/// If the parent is a vertical container (VBox), this node will expand to fill
		/// the remaining vertical space. (Weight relative to other flex nodes).
		/// </summary>
		public float FlexWeight { get; set; } = 1f;

		/// <summary>For grid parents, override the grid's uniform cell height per-row (uniform rows).</summary>
		public float? FixedHeight { get; set; }

		/// <summary>Hard pixel width cap (e.g. scroll list host so GUIFramework ScrollView.CalcSize matches virtual content).</summary>
		public float? FixedWidth { get; set; }

		/// <summary>Minimum pixel height when emitted into a vertical scroll list (multi-line rows).</summary>
		public float? MinHeight { get; set; }

		public int? PreferredColumn { get; set; }

		/// <summary>Optional tags for diffing/debug.</summary>
		public string? Tag { get; set; }

		/// <summary>
		/// Protected so only derived node types can be created; the base holds no state beyond
		/// settable layout and id properties.
		/// </summary>
		protected HubNode()
		{
		}

		/// <summary>
		/// Leaf default. Containers override this to expose their child slots in order, and tree
		/// walkers can enumerate any node without a null check.
		/// </summary>
		public virtual IEnumerable<HubNode> GetChildren()
		{
			// Array.Empty returns one cached instance per element type, so leaf nodes allocate
			// nothing per call.
			return Array.Empty<HubNode>();
		}
	}

	/// <summary>A navigation tab item, rendered by typed nodes so they inherit zoom and layout.</summary>
	public sealed class HubTabItem
	{
		/// <summary>
		/// A null id or label becomes an empty string, so renderers never see null there. The badge
		/// stays nullable, and null means no badge.
		/// </summary>
		public HubTabItem(string id, string label, bool isActive = false, string? badge = null)
		{
			Id = id ?? string.Empty;
			Label = label ?? string.Empty;
			IsActive = isActive;
			Badge = badge;
		}

		/// <summary>Stable id, e.g. "Home", "Vitals", "Build".</summary>
		public string Id { get; set; }

		/// <summary>User-facing label (already localized by the caller).</summary>
		public string Label { get; set; }

		/// <summary>True when this is the currently-selected tab.</summary>
		public bool IsActive { get; set; }

		/// <summary>Optional numeric/status badge, e.g. a level count.</summary>
		public string? Badge { get; set; }
	}

	/// <summary>Root of a tree rendered by the Hub modal.</summary>
	public sealed class HubView : HubNode
	{
		public HubNode? Root { get; set; }

		/// <summary>
		/// Used when the caller sets no title of its own.
		/// </summary>
		public string ViewTitle { get; set; } = "VikingHub";

		/// <summary>Shows the shared 'Back to Hub' header row when this view is not the Home screen.</summary>
		public bool ShowBackToHub { get; set; } = true;

		/// <summary>
		/// Legacy flat tab list.
		/// </summary>
		public List<HubTabItem> Tabs { get; } = new List<HubTabItem>();

		/// <summary>
		/// Only Root is a child. Tabs hold HubTabItem, which is not a HubNode, so tree walkers
		/// never visit tabs.
		/// </summary>
		public override IEnumerable<HubNode> GetChildren()
		{
			if (Root != null)
			{
				yield return Root;
			}
		}
	}

	/// <summary>Master list + detail pane (fixed split, no drag divider in MVP).</summary>
	public sealed class MasterDetailNode : HubNode
	{
		public HubNode? Master { get; set; }

		public HubNode? Detail { get; set; }

		/// <summary>0..1 width fraction for master when both children exist.</summary>
		public float MasterRatio { get; set; } = 0.34f;

		/// <summary>Pixel width for master column (wins over MasterRatio when set).</summary>
		public float? MasterFixedWidth { get; set; }

		/// <summary>
		/// Yields Master before Detail and skips null slots. A node with one slot set reports a
		/// single child, and the sequence alone does not say which slot it came from.
		/// </summary>
		public override IEnumerable<HubNode> GetChildren()
		{
			if (Master != null)
			{
				yield return Master;
			}
			if (Detail != null)
			{
				yield return Detail;
			}
		}
	}

	/// <summary>Non-scrolling fixed-column grid (Bento layout).</summary>
	public sealed class BentoGridNode : HubNode
	{
		public int Columns { get; set; } = 2;

		/// <summary>
		/// Get-only, so the list instance is fixed. Callers fill this list and cannot replace it.
		/// </summary>
		public List<HubNode> Items { get; } = new List<HubNode>();

		/// <summary>Min/max pixel height for each Bento grid cell.</summary>
		public float? CellMinHeight { get; set; }

		public float? CellMaxHeight { get; set; }

		/// <summary>Maximum pixel width of the grid table.</summary>
		public float? MaxWidth { get; set; }

		/// <summary>Center the grid horizontally within its container.</summary>
		public bool CenterHorizontally { get; set; }

		/// <summary>Center the grid vertically within its container.</summary>
		public bool CenterVertically { get; set; }

		public override IEnumerable<HubNode> GetChildren()
		{
			// Returns the live list, not a copy. Adding or removing items while a walker is
			// enumerating throws InvalidOperationException.
			return Items;
		}
	}

	/// <summary>One tile in an icon-forward grid.</summary>
	public sealed class IconTileItem
	{
		/// <summary>Optional stable id (e.g. stat key) for click -> breakdown overlay.</summary>
		public string Id { get; set; } = string.Empty;

		public IconTileItem(string iconKey, string label, string value, string? toneKey = null)
		{
			IconKey = iconKey ?? string.Empty;
			Label = label ?? string.Empty;
			Value = value ?? string.Empty;
			ToneKey = toneKey;
		}

		/// <summary>Icon key resolved by IconRegistry (e.g. "Health").</summary>
		public string IconKey { get; set; }

		/// <summary>Short user-facing label (e.g. "Moxie Boost").</summary>
		public string Label { get; set; }

		/// <summary>User-facing formatted value (e.g. "+10%").</summary>
		public string Value { get; set; }

		/// <summary>Tone key ("positive", "negative", "gold", "flat").</summary>
		public string? ToneKey { get; set; }

		/// <summary>Dim tile (search miss / filtered out).</summary>
		public bool IsDimmed { get; set; }

		/// <summary>Search hit - caller applies GoldHot frame border.</summary>
		public bool IsSearchMatch { get; set; }

		/// <summary>Non-null when stat uses the Synthesis breakdown overlay.</summary>
		public StatBreakdown? Breakdown { get; set; }

		/// <summary>Breakdown panel open on this tile.</summary>
		public bool IsExpanded { get; set; }
	}

	/// <summary>Icon-forward tile grid (Battle Planner field gear, dashboard checks, medals).</summary>
	public sealed class IconGridNode : HubNode
	{
		/// <summary>
		/// Items are IconTileItem, not HubNode, and GetChildren is not overridden. Tree walkers
		/// therefore treat the grid as a leaf and never reach the tiles.
		/// </summary>
		public int Columns { get; set; } = 3;

		public List<IconTileItem> Items { get; } = new List<IconTileItem>();

		/// <summary>Pixel height per tile row (diamonds + value + label).</summary>
		public float TileHeight { get; set; } = 84f;
	}

	/// <summary>Two-child horizontal or vertical split with adjustable ratio.</summary>
	public sealed class SplitPaneNode : HubNode
	{
		public HubNode? First { get; set; }

		public HubNode? Second { get; set; }

		/// <summary>true = HBox (first|second), false = VBox (first above second).</summary>
		public bool Horizontal { get; set; } = true;

		public float SplitRatio { get; set; } = 0.5f;

		/// <summary>
		/// Same order rule as MasterDetailNode: First before Second, with null slots skipped.
		/// </summary>
		public override IEnumerable<HubNode> GetChildren()
		{
			if (First != null)
			{
				yield return First;
			}
			if (Second != null)
			{
				yield return Second;
			}
		}
	}

	/// <summary>Unbounded vertical stack of child nodes (caller wraps in ScrollView).</summary>
	public sealed class ScrollColumnNode : HubNode
	{
		public List<HubNode> Children { get; } = new List<HubNode>();

		public float? ItemGap { get; set; }

		public override IEnumerable<HubNode> GetChildren()
		{
			// Live list, so the same rule as BentoGridNode.Items applies: no changes during
			// enumeration.
			return Children;
		}
	}

	/// <summary>Unbounded grid inside ScrollView - vertical wheel only.</summary>
	public sealed class ScrollGridNode : HubNode
	{
		public int Columns { get; set; } = 2;

		public List<HubNode> Children { get; } = new List<HubNode>();

		/// <summary>Pixel height per grid row (multi-line text cards).</summary>
		public float? RowHeight { get; set; }

		public override IEnumerable<HubNode> GetChildren()
		{
			// Live list; do not change it while it is being enumerated.
			return Children;
		}
	}

	/// <summary>A chip in a FilterBar (single-select in MVP).</summary>
	public sealed class FilterChip
	{
		/// <summary>
		/// Null id or label becomes an empty string, so chips compare and render without null
		/// checks.
		/// </summary>
		public FilterChip(string id, string label, bool isActive = false)
		{
			Id = id ?? string.Empty;
			Label = label ?? string.Empty;
			IsActive = isActive;
		}
		public string Id { get; set; }
		public string Label { get; set; }
		public bool IsActive { get; set; }
	}

	/// <summary>Search box + filter chip row.</summary>
	public sealed class FilterBarNode : HubNode
	{
		/// <summary>
		/// GetChildren is not overridden, so the chips are invisible to tree walkers.
		/// </summary>
		public bool ShowSearch { get; set; } = true;
		public string Placeholder { get; set; } = "Search...";
		public string SearchText { get; set; } = string.Empty;
		public List<FilterChip> Chips { get; } = new List<FilterChip>();

		/// <summary>
		/// When true, scroll position resets to top on filter change.
		/// </summary>
		public bool ResetScrollOnFilter { get; set; } = true;
	}

	/// <summary>Horizontal tab row; caller routes clicks via per-tab OnClick or the parent host.</summary>
	public sealed class SubTabBarNode : HubNode
	{
		/// <summary>
		/// Reuses FilterChip, so sub-tabs carry the same id, label and active shape as filter
		/// chips. They are not HubNodes and are not walked.
		/// </summary>
		public List<FilterChip> Tabs { get; } = new List<FilterChip>();

		/// <summary>Optional right-aligned summary text (e.g. "AVAILABLE / TOTAL").</summary>
		public string? SummaryText { get; set; }

		/// <summary>Tone for the summary text. Default = TextDim.</summary>
		public string? SummaryToneKey { get; set; }

		/// <summary>Optional callback invoked when a chip is selected (renderer wires onClick).</summary>
		public System.Action<string>? OnTabSelected { get; set; }
	}

	/// <summary>Hero header: monogram + title + optional passive badges + progress bar.</summary>
	public sealed class HeroHeaderNode : HubNode
	{
		/// <summary>Optional icon key (resolves to monogram painter). Empty -> no icon.</summary>
		public string IconKey { get; set; } = string.Empty;

		/// <summary>Large display name.</summary>
		public string Title { get; set; } = string.Empty;

		/// <summary>Optional secondary line.</summary>
		public string? Subtitle { get; set; }

		/// <summary>Passive badges row (e.g. "Lvl 25", "Rested 7200s", "+3 unspent").</summary>
		public List<BadgeNode> PassiveBadges { get; } = new List<BadgeNode>();

		/// <summary>Optional XP progress bar.</summary>
		public ProgressBarNode? Progress { get; set; }

		/// <summary>
		/// Progress is yielded before the badges, even though the badges row is listed first. A
		/// null Progress is skipped.
		/// </summary>
		public override IEnumerable<HubNode> GetChildren()
		{
			if (Progress != null)
			{
				yield return Progress;
			}
			foreach (var b in PassiveBadges)
			{
				yield return b;
			}
		}
	}

	/// <summary>Card with bronze border, icon, title, optional header badge, and optional collapsible body.</summary>
	public sealed class CardNode : HubNode
	{
		public string? IconKey { get; set; }
		public string? Title { get; set; }
		public string? Subtitle { get; set; }

		/// <summary>Pip count or caption shown right-aligned in the header.</summary>
		public string? HeaderBadge { get; set; }

		public bool IsExpandable { get; set; }

		/// <summary>When false and IsExpandable is true, hides body (AAA parity: Defenses collapsed default).</summary>
		public bool IsExpanded { get; set; } = true;

		public List<HubNode> Children { get; } = new List<HubNode>();

		public override IEnumerable<HubNode> GetChildren()
		{
			// Checks only IsExpanded, not IsExpandable. Any card with IsExpanded false hides its
			// body from every tree walk, so searches and id lookups through GetChildren never
			// reach nodes inside it. The cast is needed because the two branches have different
			// types.
			return IsExpanded ? Children : (IEnumerable<HubNode>)Array.Empty<HubNode>();
		}
	}

	/// <summary>Full-width clickable tile for overview links (Battle Planner, Dashboard).</summary>
	public sealed class PortalTileNode : HubNode
	{
		public string IconKey { get; set; } = string.Empty;
		public string Title { get; set; } = string.Empty;
		public string Description { get; set; } = string.Empty;
		public string ActionLabel { get; set; } = "Open ->";
		public string? AlertBadge { get; set; }
		public bool IsSelected { get; set; }
	}

	/// <summary>Clickable portrait-style card (Progression mastery, portal selections).</summary>
	public sealed class SelectableCardNode : HubNode
	{
		public string Title { get; set; } = string.Empty;
		public string? IconKey { get; set; }
		public string? Subtitle { get; set; }
		public string? StatusLine { get; set; }
		public string? AlertBadge { get; set; }
		public bool IsSelected { get; set; }
		public bool IsDimmed { get; set; }
		public List<HubPortalPip> Pips { get; } = new List<HubPortalPip>();

		/// <summary>Optional inner nodes stacked below icon row (mastery chips).</summary>
		public List<HubNode> Children { get; } = new List<HubNode>();

		/// <summary>Invoked on left-click (major-span upgrade tap).</summary>
		public Action? OnClick { get; set; }

		/// <summary>
		/// Only Children are walked. Pips and OnClick are not part of the tree.
		/// </summary>
		public override IEnumerable<HubNode> GetChildren()
		{
			return Children;
		}
	}

	/// <summary>
	/// One per-plugin source line in a stat tooltip ("AOEs" -> "+30%").
	/// ToneKey lets callers color-code independently of the parent stat.
	/// </summary>
	public sealed class StatBreakdownEntry
	{
		/// <summary>
		/// A null toneKey is also turned into "flat", so ToneKey is never null here, unlike
		/// StatRowNode.ToneKey.
		/// </summary>
		public StatBreakdownEntry(string source, string value, string toneKey = "flat")
		{
			Source = source ?? string.Empty;
			Value = value ?? string.Empty;
			ToneKey = toneKey ?? "flat";
		}

		/// <summary>Left column: source name (e.g. "Crit Chance AOEs").</summary>
		public string Source { get; set; }

		/// <summary>Right column: value + tier suffix (e.g. "+30%").</summary>
		public string Value { get; set; }

		/// <summary>Tone key: positive / negative / gold / flat. Default = flat.</summary>
		public string ToneKey { get; set; }
	}

	/// <summary>3-tier breakdown shown inside a StatRowNode hover tooltip.</summary>
	public sealed class StatBreakdown
	{
		/// <summary>Tier I headline (e.g. "+5% MOV FROM EQUIP"). Null = omit tier.</summary>
		public string? Tier1Flat { get; set; }

		/// <summary>Tier II headline. Null = omit tier.</summary>
		public string? Tier2Increased { get; set; }

		/// <summary>Tier III headline. Null = omit tier.</summary>
		public string? Tier3Multiplier { get; set; }

		/// <summary>Optional per-source buff lines (e.g. "POWER ATTACK: +30%").</summary>
		public List<string> Sources { get; } = new List<string>();

		/// <summary>
		/// Per-source value rows (Source + Value + Tone). Renderer uses these first
		/// (two-cell row with right-aligned value) and falls back to Sources only
		/// when this list is empty.
		/// </summary>
		public List<StatBreakdownEntry> Entries { get; } = new List<StatBreakdownEntry>();
	}

	/// <summary>A stat row: icon + label + value + optional progress bar + tone + breakdown.</summary>
	public sealed class StatRowNode : HubNode
	{
		public string Label { get; set; } = string.Empty;
		public string Value { get; set; } = string.Empty;

		/// <summary>Optional icon key resolved at render time by IconRegistry. Empty/null -> no icon.</summary>
		public string? IconKey { get; set; }

		/// <summary>
		/// Legacy single source line, "VALUE | SOURCE" (e.g. "MOV 1.00 | ACTIVE GEAR").
		/// Prefer the <see cref="Breakdown"/> tooltip; this stays as a no-tooltip fallback.
		/// </summary>
		public string? SingleSource { get; set; }

		/// <summary>Optional unit suffix (e.g. "PTS", "s"). Rendered after Value.</summary>
		public string? Unit { get; set; }

		/// <summary>Tone key: positive / negative / gold / flat. Default = flat.</summary>
		public string? ToneKey { get; set; }

		/// <summary>Optional highlight: when true, label rendered in Gold instead of TextMain.</summary>
		public bool Highlight { get; set; }

		/// <summary>Dim this row (search miss / breakdown overlay backdrop).</summary>
		public bool IsDimmed { get; set; }

		/// <summary>Search hit - caller applies GoldHot frame border.</summary>
		public bool IsSearchMatch { get; set; }

		/// <summary>3-tier breakdown rendered inside the row's hover/expanded tooltip.</summary>
		public StatBreakdown? Breakdown { get; set; }

		/// <summary>Tooltip visible (for test harness screenshots; production uses hover).</summary>
		public bool IsExpanded { get; set; }
	}

	/// <summary>Progress bar (filled / value).</summary>
	public sealed class ProgressBarNode : HubNode
	{
		public string? Label { get; set; }
		public float Value { get; set; }
		/// <summary>
		/// Defaults to 1, so a Value given as a fraction, such as 0.25, needs no Max.
		/// </summary>
		public float Max { get; set; } = 1f;

		/// <summary>If non-null, rendered as text instead of a numeric percentage.</summary>
		public string? ValueText { get; set; }
		public string? ToneKey { get; set; }
		public StatBreakdown? Breakdown { get; set; }
		public bool IsExpanded { get; set; }
	}

	/// <summary>Pill-shaped badge (rounded rect + label).</summary>
	public sealed class BadgeNode : HubNode
	{
		public string Text { get; set; } = string.Empty;
		/// <summary>
		/// The parameterless constructor keeps object-initializer construction available next to
		/// the text constructor.
		/// </summary>
		public BadgeNode() { }
		/// <summary>
		/// Null text becomes an empty string. A null tone is kept as null.
		/// </summary>
		public BadgeNode(string text, string? toneKey = null)
		{
			Text = text ?? string.Empty;
			ToneKey = toneKey;
		}
		public string? ToneKey { get; set; }
	}

	/// <summary>Button (optionally primary, optionally with click handler).</summary>
	public sealed class ButtonNode : HubNode
	{
		public string Label { get; set; } = string.Empty;
		public bool IsPrimary { get; set; }
		public bool IsDisabled { get; set; }
		public Action? OnClick { get; set; }

		/// <summary>
		/// The parameterless constructor leaves Label empty and the button non-primary.
		/// </summary>
		public ButtonNode() { }
		public ButtonNode(string label, bool isPrimary = false)
		{
			Label = label ?? string.Empty;
			IsPrimary = isPrimary;
		}
	}

	/// <summary>Text with style preset. Optionally with a click handler for tappable text.</summary>
	public sealed class TextNode : HubNode
	{
		public string Text { get; set; } = string.Empty;
		/// <summary>
		/// Matches the constructor's default style, so both construction paths start as Body.
		/// </summary>
		public TextStyle Style { get; set; } = TextStyle.Body;
		/// <summary>
		/// Has no initializer, so the parameterless path leaves the enum's zero value, while the
		/// constructor defaults to TextAlign.Left.
		/// </summary>
		public TextAlign Align { get; set; }

		public TextNode() { }
		public TextNode(string text, TextStyle style = TextStyle.Body, TextAlign align = TextAlign.Left)
		{
			Text = text ?? string.Empty;
			Style = style;
			Align = align;
		}
	}
}
