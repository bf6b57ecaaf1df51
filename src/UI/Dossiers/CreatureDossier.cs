using System;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;

namespace VikingLib.UI.Dossiers;

/// <summary>
/// Represents a detailed Creature Dossier (Knowledge Tablet).
/// Dossiers detail creature stats, poise, cleave, resistances, and rewards.
/// </summary>
public class CreatureDossier
{
	/// <summary>Prefab name (e.g. "Neck" or "Greydwarf").</summary>
	public string PrefabName { get; }

	/// <summary>Display name shown as tablet title.</summary>
	public string DisplayName { get; }

	/// <summary>Short biomes/locations descriptor.</summary>
	public string Biome { get; }

	/// <summary>Short lore/description.</summary>
	public string Description { get; }

	/// <summary>
	/// Optional custom content provider that returns custom Rich Text content.
	/// </summary>
	public Func<string>? CustomContentProvider { get; }

	/// <summary>
	/// Only prefabName is required, and a null displayName falls back to it. biome and description
	/// are stored as given, null included.
	/// </summary>
	public CreatureDossier(string prefabName, string displayName, string biome = "Unknown", string description = "", Func<string>? customContentProvider = null)
	{
		PrefabName = prefabName ?? throw new ArgumentNullException(nameof(prefabName));
		DisplayName = displayName ?? prefabName;
		Biome = biome;
		Description = description;
		CustomContentProvider = customContentProvider;
	}

	/// <summary>
	/// Builds the tablet Rich Text content. If a custom content provider is registered,
	/// it uses the provided content. Otherwise, generates dynamic content.
	/// </summary>
	public string GetContent(Character? characterInstance = null)
	{
		// A custom provider replaces the generated sheet entirely and ignores characterInstance.
		if (CustomContentProvider != null)
		{
			return CustomContentProvider();
		}
		// A null characterInstance lets Format look up the prefab by name itself.
		return CreatureDossierFormatter.Format(characterInstance, PrefabName, DisplayName, Biome, Description);
	}
}
