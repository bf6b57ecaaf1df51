using System;
using System.Collections.Generic;

namespace VikingLib.UI.Hub.Core
{
	/// <summary>Axis-aligned rectangle, top-left origin, y grows downwards.</summary>
	public readonly struct LayoutRect
	{
		public float X { get; }
		public float Y { get; }
		public float Width { get; }
		public float Height { get; }

		public LayoutRect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public float Right => X + Width;
		public float Bottom => Y + Height;

		/// <summary>True when the rect has no area (zero or negative width or height).</summary>
		public bool IsEmpty => Width <= 0f || Height <= 0f;

		/// <summary>
		/// Shrinks all four sides by <paramref name="amount"/>; size never goes below zero.
		/// Example: (0, 0, 1920, 1080) inset by 20 gives (20, 20, 1880, 1040).
		/// </summary>
		public LayoutRect Inset(float amount)
		{
			return new LayoutRect(X + amount, Y + amount, Math.Max(0f, Width - amount * 2f), Math.Max(0f, Height - amount * 2f));
		}

		/// <summary>True when the overlap is deeper than <paramref name="tolerance"/> on both axes.</summary>
		public bool Intersects(LayoutRect other, float tolerance)
		{
			float overlapX = Math.Min(Right, other.Right) - Math.Max(X, other.X);
			float overlapY = Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y);
			return overlapX > tolerance && overlapY > tolerance;
		}
	}

	public enum DiagnosticKind
	{
		ZeroSizeNode,
		SiblingOverlap,
		TextOverflow
	}

	public enum DiagnosticSeverity
	{
		Warning,
		Error
	}

	/// <summary>One layout problem found by <see cref="LayoutSolver"/>.</summary>
	public sealed class LayoutDiagnostic
	{
		public LayoutDiagnostic(DiagnosticKind kind, DiagnosticSeverity severity, string nodeLabel, string message, LayoutRect rect)
		{
			Kind = kind;
			Severity = severity;
			NodeLabel = nodeLabel;
			Message = message;
			Rect = rect;
		}

		public DiagnosticKind Kind { get; }
		public DiagnosticSeverity Severity { get; }

		/// <summary>"Type#Id" of the node, or a chrome label such as "TopBar.TabStrip".</summary>
		public string NodeLabel { get; }
		public string Message { get; }
		public LayoutRect Rect { get; }
	}

	/// <summary>What <see cref="LayoutSolver.Solve"/> computed: a rect per node plus the chrome rects.</summary>
	public sealed class LayoutResult
	{
		public LayoutResult(Dictionary<HubNode, LayoutRect> rects, Dictionary<HubNode, float> contentHeights,
			List<LayoutDiagnostic> diagnostics, LayoutRect viewport, LayoutRect content, LayoutRect topBar, LayoutRect panelContent)
		{
			Rects = rects;
			ContentHeights = contentHeights;
			Diagnostics = diagnostics;
			Viewport = viewport;
			Content = content;
			TopBar = topBar;
			PanelContent = panelContent;
		}

		public IReadOnlyDictionary<HubNode, LayoutRect> Rects { get; }

		/// <summary>Measured content height of scrolling containers (may exceed their rect).</summary>
		public IReadOnlyDictionary<HubNode, float> ContentHeights { get; }
		public IReadOnlyList<LayoutDiagnostic> Diagnostics { get; }
		public LayoutRect Viewport { get; }

		/// <summary>Viewport inset by the theme's outer margin.</summary>
		public LayoutRect Content { get; }
		public LayoutRect TopBar { get; }
		public LayoutRect PanelContent { get; }
	}
}
