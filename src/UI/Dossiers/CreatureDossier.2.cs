/*
 * Describes a creature dossier and turns it into rich-text encyclopedia content. A CreatureDossier
 * holds prefab name, display name, biome and description; GetContent returns its custom provider's
 * text when one is set and otherwise hands these fields to CreatureDossierFormatter.Format. Format
 * resolves a Character from the scene prefab when none is given, writes a header, and only when a
 * character was found adds sections for health by star level, stagger, cleave, armor, resistances,
 * default items and drops, read from the stagger, cleave and defense tables.
 * FormatBestiaryCombatSummary prints a shorter stagger, cleave and armor block for a given
 * character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;

namespace VikingLib.UI.Dossiers
{
    /// <summary>
    /// Represents a core Creature/Boss/Miniboss encyclopedia dossier entry.
    /// Can be instantiated with static lore text or dynamic combat stat formulas.
    /// </summary>
    public class CreatureDossier
    {
        /// <summary>
        /// The exact internal prefab name of the creature (e.g. "Eikthyr", "GoblinBruteAxe").
        /// </summary>
        public string PrefabName { get; }

        /// <summary>
        /// The display name for the dossier entry.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Biome location of the creature binding (e.g. "Meadows", "Mistlands").
        /// </summary>
        public string Biome { get; }

        /// <summary>
        /// General narrative lore or description of the creature.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Optional custom provider function for complex dynamic text formatting beyond standard telemetry.
        /// </summary>
        public Func<string>? CustomContentProvider { get; }

        /// <summary>
        /// Factory constructor for creating a dynamic creature dossier entry.
        /// </summary>
        public CreatureDossier(string prefabName, string displayName, string biome = "Unknown", string description = "", Func<string>? customContentProvider = null)
        {
            // A null prefab name throws because Format uses it for the scene prefab lookup and the
            // bleed check; a null display name falls back to the prefab name.
            PrefabName = prefabName ?? throw new ArgumentNullException(nameof(prefabName));
            DisplayName = displayName ?? prefabName;
            Biome = biome;
            Description = description;
            CustomContentProvider = customContentProvider;
        }

        /// <summary>
        /// Builds the formatted content text string for the GUI.
        /// </summary>
        public string GetContent(Character? characterInstance = null)
        {
            // When a custom provider is set it replaces all generated content and the character
            // argument is ignored.
            if (CustomContentProvider != null)
            {
                return CustomContentProvider();
            }

            return CreatureDossierFormatter.Format(characterInstance, PrefabName, DisplayName, Biome, Description);
        }
    }

    /// <summary>
    /// Dynamically calculates and formats creature vitals, scaling, poise, damage matrices,
    /// and drop loot tables into cozy, clean encyclopedia writing.
    /// </summary>
    public static class CreatureDossierFormatter
    {
        /// <summary>
        /// Formats combat and scaling telemetry for a given creature.
        /// </summary>
        public static string Format(Character? character, string prefabName, string displayName, string biome, string description)
        {
            // 1. Resolve Character instance from prefab name if runtime instance is null
            if (character == null && ZNetScene.instance != null)
            {
                // Runs only when no instance was passed; a missing scene or unknown prefab leaves
                // character null, and the output then stops after the header and description.
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab != null)
                {
                    character = prefab.GetComponent<Character>();
                }
            }

            StringBuilder sb = new StringBuilder();

            // Header & Biome
            string cleanName = !string.IsNullOrEmpty(displayName) ? Localization.instance.Localize(displayName) : prefabName;
            // An empty display name shows the raw prefab name; either is upper-cased with
            // invariant rules, so the header does not vary with the current culture.
            sb.AppendLine($"<size=125%><color=#FFCC00><b>CREATURE DOSSIER: {cleanName.ToUpperInvariant()}</b></color></size>");

            // Faction reads "Unknown" whenever no character could be resolved.
            string faction = character != null ? character.GetFaction().ToString() : "Unknown";
            sb.AppendLine($"<color=#A0A0A0>[ Biome: {biome} | Faction: {faction} ]</color>\n");

            if (!string.IsNullOrEmpty(description))
            {
                sb.AppendLine($"<i>\"{Localization.instance.Localize(description)}\"</i>\n");
            }

            if (character == null)
            {
                // Returns early so none of the sections below run without a character.
                sb.AppendLine("<color=red>Combat telemetry unavailable: creature prefab not loaded in memory.</color>");
                return sb.ToString();
            }

            // Vitals & Scaling
            sb.AppendLine("<color=orange><b>[ VITALS & LEVEL SCALING ]</b></color>");
            // The 0-star line reads the unlevelled health field; live max health on an owned
            // starred instance already includes its level.
            float baseHealth = character.m_health > 0.001f ? character.m_health : GetSafeMaxHealth(character);
            // The star lines multiply the base by 2 and 3; a base of 200 prints 200, 400 and 600
            // HP.
            float veteranHealth = baseHealth * 2.0f;
            float eliteHealth = baseHealth * 3.0f;

            sb.AppendLine($"• <b>Base Health (0-Star)</b>: <color=yellow>{baseHealth:F0} HP</color>");
            sb.AppendLine($"• <b>Veteran Health (1-Star)</b>: <color=yellow>{veteranHealth:F0} HP</color>");
            sb.AppendLine($"• <b>Elite Health (2-Star)</b>: <color=yellow>{eliteHealth:F0} HP</color>");
            sb.AppendLine();

            // Poise & Stagger dynamics
            sb.AppendLine("<color=orange><b>[ POISE & STAGGER DYNAMICS ]</b></color>");
            float threshold = CreatureStaggerTable.GetThreshold(character);
            StaggerProfile? profile = CreatureStaggerTable.GetProfile(character);
            // Duration is the configured stagger seconds, or 5 when the setting is absent, times
            // the profile's multiplier, or 1 without a profile; e.g. 5 × 1.5 prints 7.5s.
            float duration = (ModConfig.StaggerDurationSeconds?.Value ?? 5.0f) * (profile?.DurationMultiplier ?? 1.0f);

            // A threshold of zero or less is reported as immunity, and the duration and
            // vulnerability lines are left out.
            if (threshold <= 0f)
            {
                sb.AppendLine("• <b>Stagger Poise</b>: <color=red>IMMUNE (Cannot be poise-broken)</color>");
            }
            else
            {
                // The percentage divides by health clamped to at least 1; a 60-point threshold on
                // 300 HP prints 20% HP.
                sb.AppendLine($"• <b>Poise Stagger Threshold</b>: <color=yellow>{threshold:F0} pts</color> ({threshold / Mathf.Max(1f, baseHealth) * 100f:F0}% HP)");
                sb.AppendLine($"• <b>Poise Stun Duration</b>: <color=yellow>{duration:F1}s</color> immobilize window");
                sb.AppendLine("• <b>Stagger Vulnerability</b>: <color=#FFE082>2.0x Damage Taken while staggered</color>");
            }

            float cleaveMultiplier = CreatureCleaveTable.GetCleave(character);
            // Cleave is a multiplier shown as a percentage; 0.75 prints 75%.
            sb.AppendLine($"• <b>Cleave Power</b>: <color=yellow>{cleaveMultiplier * 100f:F0}%</color> multi-target blade efficiency");
            sb.AppendLine();

            // Defense Matrix
            sb.AppendLine("<color=orange><b>[ DEFENSE & MITIGATION ]</b></color>");
            EntityDefenseData defense = EntityDefenseRegistry.GetDefense(character);
            // Bleed vulnerability is looked up by the prefab name string, not by the character, so
            // it depends on the name matching the registry's key.
            bool isBloodless = EntityDefenseRegistry.IsBloodless(prefabName);

            sb.AppendLine($"• <b>Physical Armor</b>: <color=yellow>{defense.PhysicalArmor:F0} pts</color> (Blunt, Slash, Pierce)");
            // The magic armor line appears only for values above zero.
            if (defense.MagicArmor > 0f)
            {
                sb.AppendLine($"• <b>Elemental / Magic Armor</b>: <color=yellow>{defense.MagicArmor:F0} pts</color>");
            }
            sb.AppendLine($"• <b>Vulnerable to Bleed</b>: {(isBloodless ? "<color=red>NO (Bloodless / Inorganic)</color>" : "<color=green>YES</color>")}");
            sb.AppendLine();

            // Resistance & Immunity Matrix
            sb.AppendLine("<color=orange><b>[ DAMAGE RESISTANCE MATRIX ]</b></color>");
            AppendResistanceMatrix(sb, character, defense);
            sb.AppendLine();

            // Combat Arsenal & Loot Tables:
            if (character is Humanoid humanoid && humanoid.m_defaultItems != null && humanoid.m_defaultItems.Length > 0)
            {
                sb.AppendLine("<color=orange><b>[ COMBAT ARSENAL & ABILITIES ]</b></color>");
                foreach (GameObject item in humanoid.m_defaultItems)
                {
                    if (item != null)
                    {
                        ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                        if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                        {
                            // An empty shared name falls back to the GameObject's name, which is
                            // not localized.
                            string itemName = !string.IsNullOrEmpty(itemDrop.m_itemData.m_shared.m_name)
                                ? itemDrop.m_itemData.m_shared.m_name
                                : item.name;
                            string localizedItemName = Localization.instance != null
                                ? Localization.instance.Localize(itemName)
                                : itemName;

                            // Power is the shared damage values' total, rounded to a whole number,
                            // with no quality or level applied.
                            float powerBase = itemDrop.m_itemData.m_shared.m_damages.GetTotalDamage();
                            sb.AppendLine($"• <b>{localizedItemName}</b>: ~{powerBase:F0} Base Power");
                        }
                    }
                }
                sb.AppendLine();
            }

            // Drops and Harvest Loot Tables:
            CharacterDrop characterDrop = character.GetComponent<CharacterDrop>();
            if (characterDrop != null && characterDrop.m_drops != null && characterDrop.m_drops.Count > 0)
            {
                sb.AppendLine("<color=orange><b>[ HARVEST & DROPS ]</b></color>");
                foreach (CharacterDrop.Drop drop in characterDrop.m_drops)
                {
                    if (drop != null && drop.m_prefab != null)
                    {
                        ItemDrop itemDrop = drop.m_prefab.GetComponent<ItemDrop>();
                        // The localized shared item name is used when present, else the drop
                        // prefab's GameObject name.
                        string dropName = itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null && !string.IsNullOrEmpty(itemDrop.m_itemData.m_shared.m_name)
                            ? (Localization.instance != null ? Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name) : itemDrop.m_itemData.m_shared.m_name)
                            : drop.m_prefab.name;

                        int min = drop.m_amountMin;
                        int max = drop.m_amountMax;
                        // Equal bounds print one number, e.g. 2; otherwise a range such as 1-3.
                        string amountString = min == max ? $"{min}" : $"{min}-{max}";
                        // Chance is a 0 to 1 fraction rounded up to a whole percent, so 0.333
                        // prints 34%.
                        int chance = Mathf.CeilToInt(drop.m_chance * 100f);
                        sb.AppendLine($"• <b>{dropName}</b>: {amountString} ({chance}% chance)");
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats a compact, dynamic combat briefing summary for standard HoverText bestiary entries.
        /// </summary>
        public static string FormatBestiaryCombatSummary(Character? character)
        {
            // A null character gives an empty string, so callers get no header at all.
            if (character == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<color=#FFCC00><b>[ VIKINGLIB COMBAT DOSSIER ]</b></color>");

            // Strips the suffix Unity adds to instantiated copies, so "Wolf(Clone)" becomes "Wolf"
            // for the prefab-keyed bleed lookup.
            string prefabName = character.gameObject.name.Replace("(Clone)", "").Trim();

            // Poise / Stagger
            float threshold = CreatureStaggerTable.GetThreshold(character);
            StaggerProfile? profile = CreatureStaggerTable.GetProfile(character);
            float duration = (ModConfig.StaggerDurationSeconds?.Value ?? 5.0f) * (profile?.DurationMultiplier ?? 1.0f);

            if (threshold <= 0f)
            {
                sb.AppendLine("<b>Poise / Stagger</b>: <color=red>Immune to Stagger</color>");
            }
            else
            {
                // Unlike Format, health here comes from GetSafeMaxHealth first, which prefers live
                // max health when this client owns the instance, and is clamped to at least 1.
                float baseHealth = Mathf.Max(1f, GetSafeMaxHealth(character));
                sb.AppendLine($"<b>Poise Stagger</b>: <color=yellow>{threshold:F0} pts</color> ({threshold / baseHealth * 100f:F0}% HP, {duration:F1}s stun)");
            }

            // Cleave
            float cleave = CreatureCleaveTable.GetCleave(character);
            sb.AppendLine($"<b>Cleave Power</b>: <color=yellow>{cleave * 100f:F0}%</color>");

            // Armor / Defense
            EntityDefenseData defense = EntityDefenseRegistry.GetDefense(character);
            bool isBloodless = EntityDefenseRegistry.IsBloodless(prefabName);
            sb.AppendLine($"<b>Physical Armor</b>: <color=yellow>{defense.PhysicalArmor:F0}</color> | <b>Bleedable</b>: {(isBloodless ? "<color=red>No</color>" : "<color=green>Yes</color>")}");

            return sb.ToString();
        }

        /// <summary>
        /// Sorts eight damage types into four lists by the defense multiplier with a 0.001
        /// tolerance: at most 0.001 is immune, below 0.999 a resistance, above 1.001 a
        /// vulnerability, anything else neutral; e.g. 0.5 for Slash lists as "Slash (0.50x)". All
        /// four lines are always written, showing None when a list is empty, with entries in the
        /// array's order.
        /// </summary>
        private static void AppendResistanceMatrix(StringBuilder sb, Character character, EntityDefenseData defense)
        {
            VikingLib.Combat.DamageType[] damageTypes = new[]
            {
                VikingLib.Combat.DamageType.Blunt,
                VikingLib.Combat.DamageType.Slash,
                VikingLib.Combat.DamageType.Pierce,
                VikingLib.Combat.DamageType.Fire,
                VikingLib.Combat.DamageType.Frost,
                VikingLib.Combat.DamageType.Lightning,
                VikingLib.Combat.DamageType.Poison,
                VikingLib.Combat.DamageType.Spirit
            };

            var vulnerabilities = new List<string>();
            var resistances = new List<string>();
            var immunities = new List<string>();
            var neutral = new List<string>();

            foreach (VikingLib.Combat.DamageType type in damageTypes)
            {
                float multiplier = defense.GetResistanceForType(type);
                string typeName = type.ToString();

                if (multiplier <= 0.001f)
                {
                    immunities.Add(typeName);
                }
                else if (multiplier < 0.999f)
                {
                    resistances.Add($"{typeName} ({multiplier:F2}x)");
                }
                else if (multiplier > 1.001f)
                {
                    vulnerabilities.Add($"{typeName} ({multiplier:F2}x)");
                }
                else
                {
                    neutral.Add(typeName);
                }
            }

            sb.AppendLine($"• <color=#FF6666><b>Vulnerabilities</b></color>: {(vulnerabilities.Count > 0 ? string.Join(", ", vulnerabilities) : "None")}");
            sb.AppendLine($"• <color=#66CCFF><b>Resistances</b></color>: {(resistances.Count > 0 ? string.Join(", ", resistances) : "None")}");
            sb.AppendLine($"• <color=#CCCCCC><b>Immunities</b></color>: {(immunities.Count > 0 ? string.Join(", ", immunities) : "None")}");
            sb.AppendLine($"• <color=#A0A0A0><b>Neutral Damage</b></color>: {(neutral.Count > 0 ? string.Join(", ", neutral) : "None")}");
        }

        /// <summary>
        /// Returns live max health only when this client owns the character; for a non-owner, or
        /// when that call throws (the exception is swallowed), it falls back to the health field if
        /// above 0.001, and otherwise to 100, which is also returned for null.
        /// </summary>
        private static float GetSafeMaxHealth(Character character)
        {
            if (character == null)
            {
                return 100f;
            }

            try
            {
                if (character.IsOwner())
                {
                    return character.GetMaxHealth();
                }
            }
            catch
            {
            }

            if (character.m_health > 0.001f)
            {
                return character.m_health;
            }

            return 100f;
        }
    }
}
