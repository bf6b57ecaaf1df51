using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Combat;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Stagger;
using VikingLib.Combat.Defense;

namespace VikingLib.UI.Dossiers;

/// <summary>
/// Central registry managing Creature Dossiers and Lore Dossiers.
/// </summary>
public static class DossierRegistry
{
	/// <summary>
	/// Keys ignore case, so "neck" and "Neck" are one entry. Registering the same prefab again
	/// replaces the earlier dossier.
	/// </summary>
	private static readonly Dictionary<string, CreatureDossier> _creatureDossiers = 
		new Dictionary<string, CreatureDossier>(StringComparer.OrdinalIgnoreCase);

	private static readonly List<LoreDossier> _loreDossiers = new List<LoreDossier>();

	private static bool _defaultsInitialized;

	static DossierRegistry()
	{
		EnsureDefaultDossiers();
	}

	/// <summary>
	/// Registers a custom creature dossier.
	/// </summary>
	public static void RegisterCreatureDossier(CreatureDossier dossier)
	{
		if (dossier == null) throw new ArgumentNullException(nameof(dossier));
		_creatureDossiers[dossier.PrefabName] = dossier;
	}

	/// <summary>
	/// Registers a lore dossier (Biomes, Tactics, lore).
	/// </summary>
	public static void RegisterLoreDossier(LoreDossier dossier)
	{
		if (dossier == null) throw new ArgumentNullException(nameof(dossier));
		// Removing by Id first keeps one entry per id, and the sort keeps the list in Priority
		// order. List.Sort is not stable, so entries with equal priority may change order.
		_loreDossiers.RemoveAll(x => x.Id == dossier.Id);
		_loreDossiers.Add(dossier);
		_loreDossiers.Sort((a, b) => a.Priority.CompareTo(b.Priority));
	}

	/// <summary>
	/// Gets all registered lore dossiers.
	/// </summary>
	public static IReadOnlyList<LoreDossier> GetLoreDossiers()
	{
		EnsureDefaultDossiers();
		return _loreDossiers;
	}

	/// <summary>
	/// Gets all unlocked creature dossiers for the player.
	/// </summary>
	public static IEnumerable<CreatureDossier> GetUnlockedCreatureDossiers(Player player)
	{
		// This is an iterator: the defaults check, the null check and the trophy snapshot run only
		// when the caller starts enumerating. Changing the registry during enumeration throws.
		EnsureDefaultDossiers();

		if (player == null)
		{
			yield break;
		}

		bool requireTrophy = ModConfig.DossiersRequireTrophy.Value;
		// Trophy names are matched case-insensitively. When trophies are not required, no set is
		// built and step 2 is skipped.
		HashSet<string>? trophies = requireTrophy ? new HashSet<string>(player.GetTrophies(), StringComparer.OrdinalIgnoreCase) : null;

		// 1. Return registered predefined dossiers
		foreach (var kv in _creatureDossiers)
		{
			// Check unlock state
			if (!requireTrophy || trophies == null || trophies.Contains(kv.Key) || trophies.Contains("Trophy" + kv.Key))
			{
				// A key unlocks by its own name or with a "Trophy" prefix, e.g. key "Neck" matches
				// trophy "TrophyNeck". With the requirement off, every registered dossier is
				// yielded.
				yield return kv.Value;
			}
		}

		// 2. Build dossiers dynamically for collected trophies that are not in the registry.
		if (trophies != null && ObjectDB.instance != null && ZNetScene.instance != null)
		{
			foreach (var trophy in trophies)
			{
				// Strips the six-character "Trophy" prefix, so "TrophyDeer" becomes "Deer". Other
				// names are used as they are.
				string trophyKey = trophy.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase) ? trophy.Substring(6) : trophy;
				// Skipped when registered under either form, so step 1 and step 2 never yield the
				// same creature.
				if (!_creatureDossiers.ContainsKey(trophyKey) && !_creatureDossiers.ContainsKey(trophy))
				{
					// Unregistered creature in trophies! Build custom dossier dynamically from ObjectDB.
					GameObject prefab = ZNetScene.instance.GetPrefab(trophyKey);
					if (prefab != null)
					{
						Character c = prefab.GetComponent<Character>();
						if (c != null)
						{
							GameObject trophyPrefab = ObjectDB.instance.GetItemPrefab(trophy);
							// The description key is the trophy item's name plus "_lore". Without
							// a trophy item the description is empty.
							string? lore = trophyPrefab != null ? trophyPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name + "_lore" : string.Empty;
							// Built fresh on each enumeration and never stored in the registry.
							yield return new CreatureDossier(trophyKey, c.m_name, "Discovered Wilds", lore ?? string.Empty);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Initializes default dossiers.
	/// </summary>
	public static void EnsureDefaultDossiers()
	{
		// Runs its body once; later calls return immediately.
		if (_defaultsInitialized) return;
		_defaultsInitialized = true;
	}
}
