/*
 * Holds a lore entry's id, title, category, text and sort priority. Id and title must be non-null,
 * a null category becomes "Tactics & Treatises", and null content becomes empty.
 */
using System;

namespace VikingLib.UI.Dossiers;

/// <summary>
/// Represents a LoreDossier.
/// </summary>
public class LoreDossier
{
	public string Id { get; }
	public string Title { get; }
	public string Category { get; }
	public string Content { get; }
	public int Priority { get; }

	public LoreDossier(string id, string title, string category, string content, int priority = 100)
	{
		Id = id ?? throw new ArgumentNullException(nameof(id));
		Title = title ?? throw new ArgumentNullException(nameof(title));
		Category = category ?? "Tactics & Treatises";
		Content = content ?? string.Empty;
		Priority = priority;
	}
}
