using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;

namespace VikingLib.UI.Dossiers
{
    /// <summary>
    /// Represents a custom lore/treatise dossier entry.
    /// </summary>
    public class LoreDossier
    {
        /// <summary>
        /// Unique identifier for the lore dossier.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Display title in the compendium book list.
        /// </summary>
        public string Title { get; }

        /// <summary>
        /// Category name (e.g. "Faction History", "Weapon Treatises").
        /// </summary>
        public string Category { get; }

        /// <summary>
        /// The rich-text encyclopedic body content.
        /// </summary>
        public string Content { get; }

        /// <summary>
        /// Sorting priority within the category (lower numbers come first).
        /// </summary>
        public int Priority { get; }

        /// <summary>
        /// Factory constructor for lore books and treatises.
        /// </summary>
        public LoreDossier(string id, string title, string category, string content, int priority = 100)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Title = title ?? throw new ArgumentNullException(nameof(title));
            // A null category defaults to "Tactics & Treatises" and null content to empty, while a
            // null id or title throws.
            Category = category ?? "Tactics & Treatises";
            Content = content ?? string.Empty;
            Priority = priority;
        }
    }

    /// <summary>
    /// Modular archival registry for creature, miniboss, and major lore dossiers.
    /// </summary>
    public static class DossierRegistry
    {
        /// <summary>
        /// Keys ignore case, so registering "eikthyr" replaces "Eikthyr".
        /// </summary>
        private static readonly Dictionary<string, CreatureDossier> _creatureDossiers = new Dictionary<string, CreatureDossier>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<LoreDossier> _loreDossiers = new List<LoreDossier>();
        private static bool _defaultsInitialized = false;

        static DossierRegistry()
        {
            EnsureDefaultDossiers();
        }

        /// <summary>
        /// Registers a custom creature/boss/miniboss dossier.
        /// </summary>
        public static void RegisterCreatureDossier(CreatureDossier dossier)
        {
            if (dossier == null)
            {
                throw new ArgumentNullException(nameof(dossier));
            }

            _creatureDossiers[dossier.PrefabName] = dossier;
        }

        /// <summary>
        /// Registers a custom lore/treatise/faction dossier.
        /// </summary>
        public static void RegisterLoreDossier(LoreDossier dossier)
        {
            if (dossier == null)
            {
                throw new ArgumentNullException(nameof(dossier));
            }

            // Ids compare case-sensitively here, unlike the creature keys; re-registering the same
            // id replaces the entry.
            _loreDossiers.RemoveAll(x => x.Id == dossier.Id);
            _loreDossiers.Add(dossier);

            // Sort by priority so categories are well-organized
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
        /// Retrieves unlocked creature dossiers for a player.
        /// </summary>
        public static IEnumerable<CreatureDossier> GetUnlockedCreatureDossiers(Player player)
        {
            // This is an iterator, so nothing here runs until the result is enumerated, and the
            // trophy set is read at that moment.
            EnsureDefaultDossiers();

            if (player == null)
            {
                yield break;
            }

            // Criteria to unlock:
            // 1. Player has the matching creature/boss trophy
            // 2. Or "Dossiers Require Trophy" config is false (default unlocked)
            bool requireTrophy = ModConfig.DossiersRequireTrophy.Value;
            // The trophy set is built only when trophies are required; null then means every
            // registered dossier is unlocked.
            HashSet<string>? trophies = requireTrophy ? new HashSet<string>(player.GetTrophies(), StringComparer.OrdinalIgnoreCase) : null;

            // Include static dossiers:
            foreach (KeyValuePair<string, CreatureDossier> kvp in _creatureDossiers)
            {
                // A creature key unlocks by its own name or its "Trophy"-prefixed name, e.g.
                // "Eikthyr" via "TrophyEikthyr".
                if (!requireTrophy || trophies == null || trophies.Contains(kvp.Key) || trophies.Contains("Trophy" + kvp.Key))
                {
                    yield return kvp.Value;
                }
            }

            // Include dynamic trophy extensibility:
            if (trophies != null && ObjectDB.instance != null && ZNetScene.instance != null)
            {
                // Trophies are scanned only when required; with trophies off, only registered
                // dossiers are returned.
                foreach (string trophyPrefab in trophies)
                {
                    // Strip "Trophy" prefix if present
                    string creaturePrefab = trophyPrefab.StartsWith("Trophy", StringComparison.OrdinalIgnoreCase)
                        ? trophyPrefab.Substring(6)
                        : trophyPrefab;

                    // Registered dossiers take precedence, so no duplicate is generated for them.
                    if (!_creatureDossiers.ContainsKey(creaturePrefab) && !_creatureDossiers.ContainsKey(trophyPrefab))
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(creaturePrefab);
                        if (prefab != null)
                        {
                            Character character = prefab.GetComponent<Character>();
                            if (character != null)
                            {
                                GameObject trophyObj = ObjectDB.instance.GetItemPrefab(trophyPrefab);
                                // The lore key is the trophy's item name plus "_lore"; a missing
                                // item component yields just "_lore".
                                string loreText = trophyObj != null ? trophyObj.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name + "_lore" : string.Empty;

                                // Pass clean prefab and display name separately for telemetry resolution
                                yield return new CreatureDossier(creaturePrefab, character.m_name, "Discovered Wilds", loreText ?? string.Empty);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the default dossier set as initialized.
        /// </summary>
        public static void EnsureDefaultDossiers()
        {
            // The static constructor already calls this, so later calls return at once.
            if (_defaultsInitialized)
            {
                return;
            }

            // No creature stats are registered here; creature dossiers are generated
            // at runtime from loaded prefabs and the player's trophies.
            _defaultsInitialized = true;
        }
    }
}
