/*
 * Builds a JSON snapshot of every damage-dealing item in ObjectDB. ExportAllWeapons walks the
 * loaded item prefabs and copies each weapon's base damages and its primary and secondary attack
 * settings into an AttackDataExport. It also adds the per-step default multipliers taken from
 * WeaponAttackRegistry.GetProfile. SimpleJsonSerialize then writes the collected list out as JSON
 * by hand, passing the localized name through Escape, and the text replaces the content of a
 * single file. ObjectDB must be populated before the call; otherwise nothing is written and a
 * status string is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingLib.Combat.Attacks
{
    /// <summary>
    /// Static utility to export dry weapon multiplier profiles from vanilla ObjectDB items.
    /// External authors can run ExportAllWeapons() to auto-generate baseline JSON profiles.
    /// </summary>
    public static class WeaponAttackExtractor
    {
        /// <summary>
        /// One weapon's exported record, filled once for each qualifying item by ExportAllWeapons.
        /// </summary>
        [Serializable]
        public class AttackDataExport
        {
            public string PrefabName = "";
            public string LocalizedName = "";
            public string ItemType = "";
            public string SkillType = "";

            /// <summary>
            /// Holds only the damage types whose value is above zero, keyed by names such as
            /// "Blunt" and "Fire".
            /// </summary>
            public Dictionary<string, float> BaseDamages = new Dictionary<string, float>();
            /// <summary>
            /// Starts as an all-zero instance and keeps those zeros when the item has no primary
            /// attack.
            /// </summary>
            public PrimaryAttackExport PrimaryAttack = new PrimaryAttackExport();
            /// <summary>
            /// Left null unless the item has a secondary attack with a non-empty animation name;
            /// the serializer checks for null before writing it.
            /// </summary>
            public SecondaryAttackExport SecondaryAttack;

            /// <summary>
            /// Maps each step key to its DefaultMultiplier, copied from the profile that GetProfile
            /// returns for the item.
            /// </summary>
            public Dictionary<string, float> VikingLibStepMultipliers = new Dictionary<string, float>();
        }

        [Serializable]
        public class PrimaryAttackExport
        {
            public int ChainLevels;
            public float DamageMultiplier;
            public float LastChainMultiplier;
            public float ForceMultiplier;
            public float StaggerMultiplier;
            public string AttackAnimation = "";
        }

        [Serializable]
        public class SecondaryAttackExport
        {
            public float DamageMultiplier;
            public float ForceMultiplier;
            public float StaggerMultiplier;
            public string AttackAnimation = "";
        }

        /// <summary>
        /// Exports all weapons from ObjectDB to a JSON file in the user's config folder.
        /// </summary>
        /// <param name="customPath">Optional custom output file path. Defaults to BepInEx/config/VanillaWeaponAttacks.json.</param>
        /// <returns>A success or error status message.</returns>
        public static string ExportAllWeapons(string customPath = null)
        {
            // These null and empty checks guard the foreach below. This is the only failure that
            // comes back as a returned string.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                return "ObjectDB is not loaded or contains no items.";
            }

            // A null customPath selects VanillaWeaponAttacks.json in the BepInEx config folder.
            string path = customPath ?? Path.Combine(Paths.ConfigPath, "VanillaWeaponAttacks.json");

            var exports = new List<AttackDataExport>();

            foreach (var itemPrefab in ObjectDB.instance.m_items)
            {
                // Prefabs without an ItemDrop, or without shared item data, are skipped silently.
                if (itemPrefab == null) continue;

                var itemDrop = itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;

                var shared = itemDrop.m_itemData?.m_shared;
                if (shared == null) continue;

                // Export only weapon item types or items that deal damage
                bool isWeapon = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                                shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                                shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                                shared.m_itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir ||
                                shared.m_damages.GetTotalDamage() > 0f;

                // An item passes if its type is one of the four listed weapon types, or else if
                // its total base damage is positive, so items of other types that deal damage are
                // exported as well.
                if (!isWeapon) continue;

                // When no Localization instance exists yet, the raw m_name token is stored
                // unchanged as the display name.
                var export = new AttackDataExport
                {
                    PrefabName = itemPrefab.name,
                    LocalizedName = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name,
                    ItemType = shared.m_itemType.ToString(),
                    SkillType = shared.m_skillType.ToString()
                };

                // Export vanilla base damages
                var dmg = shared.m_damages;
                // Zero and negative values are left out, so an item with no base damage gets an
                // empty BaseDamages map.
                if (dmg.m_blunt > 0) export.BaseDamages["Blunt"] = dmg.m_blunt;
                if (dmg.m_slash > 0) export.BaseDamages["Slash"] = dmg.m_slash;
                if (dmg.m_pierce > 0) export.BaseDamages["Pierce"] = dmg.m_pierce;
                if (dmg.m_chop > 0) export.BaseDamages["Chop"] = dmg.m_chop;
                if (dmg.m_pickaxe > 0) export.BaseDamages["Pickaxe"] = dmg.m_pickaxe;
                if (dmg.m_fire > 0) export.BaseDamages["Fire"] = dmg.m_fire;
                if (dmg.m_frost > 0) export.BaseDamages["Frost"] = dmg.m_frost;
                if (dmg.m_lightning > 0) export.BaseDamages["Lightning"] = dmg.m_lightning;
                if (dmg.m_poison > 0) export.BaseDamages["Poison"] = dmg.m_poison;
                if (dmg.m_spirit > 0) export.BaseDamages["Spirit"] = dmg.m_spirit;

                // Export primary vanilla attack configuration
                if (shared.m_attack != null)
                {
                    // Primary values are copied raw. The fallbacks SynthesizeFromNativeAttack
                    // applies to multipliers at or below 0.01 are not applied here, so a
                    // LastChainMultiplier of 0 is exported as 0 while the matching step multiplier
                    // is 2.
                    export.PrimaryAttack = new PrimaryAttackExport
                    {
                        ChainLevels = shared.m_attack.m_attackChainLevels,
                        DamageMultiplier = shared.m_attack.m_damageMultiplier,
                        LastChainMultiplier = shared.m_attack.m_lastChainDamageMultiplier,
                        ForceMultiplier = shared.m_attack.m_forceMultiplier,
                        StaggerMultiplier = shared.m_attack.m_staggerMultiplier,
                        AttackAnimation = shared.m_attack.m_attackAnimation ?? ""
                    };
                }

                // Export secondary vanilla attack configuration
                if (shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation))
                {
                    // This condition matches the one SynthesizeFromNativeAttack checks before it
                    // adds a "secondary" step.
                    export.SecondaryAttack = new SecondaryAttackExport
                    {
                        DamageMultiplier = shared.m_secondaryAttack.m_damageMultiplier,
                        ForceMultiplier = shared.m_secondaryAttack.m_forceMultiplier,
                        StaggerMultiplier = shared.m_secondaryAttack.m_staggerMultiplier,
                        AttackAnimation = shared.m_secondaryAttack.m_attackAnimation
                    };
                }

                // Synthesize the VikingLib profile to generate default cardinal multipliers
                var profile = WeaponAttackRegistry.GetProfile(itemDrop.m_itemData);
                // GetProfile may store a newly synthesized profile in the registry cache, so an
                // export also fills that cache for items that have no registered profile. For a
                // weapon without a secondary attack, the returned profile already has its
                // "secondary" step stripped.
                foreach (var kvp in profile.Steps)
                {
                    // Only DefaultMultiplier is exported; each step's cleave and per-type
                    // multipliers are not.
                    export.VikingLibStepMultipliers[kvp.Key] = kvp.Value.DefaultMultiplier;
                }

                exports.Add(export);
            }

            // Save serialized JSON to disk
            string json = SimpleJsonSerialize(exports);
            // Overwrites any existing file at path. An I/O failure propagates as an exception
            // rather than as a status string.
            File.WriteAllText(path, json);

            // The count covers only items that passed every filter above.
            return $"Successfully exported {exports.Count} weapon attack profiles to: {path}";
        }

        /// <summary>
        /// Standard custom JSON serializer to export weapon profiles without requiring extra dependencies.
        /// </summary>
        private static string SimpleJsonSerialize(List<AttackDataExport> list)
        {
            // Writes one object per entry, in list order, with two-space indentation. An empty
            // list yields just "[" and "]" on separate lines.
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                sb.AppendLine("  {");
                sb.AppendLine("    \"PrefabName\": \"" + item.PrefabName + "\",");
                sb.AppendLine("    \"LocalizedName\": \"" + Escape(item.LocalizedName) + "\",");
                sb.AppendLine("    \"ItemType\": \"" + item.ItemType + "\",");
                sb.AppendLine("    \"SkillType\": \"" + item.SkillType + "\",");

                // Primary fields
                sb.AppendLine($"    \"PrimaryChainLevels\": {item.PrimaryAttack.ChainLevels},");
                // The F2 format uses the invariant culture, so the decimal separator is always a dot.
                sb.AppendLine($"    \"PrimaryDamageMult\": {item.PrimaryAttack.DamageMultiplier.ToString("F2", CultureInfo.InvariantCulture)},");
                // PrimaryFinisherMult and any SecondaryDamageMult line can keep their trailing
                // commas because the VikingLibSteps object always follows them.
                sb.AppendLine($"    \"PrimaryFinisherMult\": {item.PrimaryAttack.LastChainMultiplier.ToString("F2", CultureInfo.InvariantCulture)},");

                // For items without a secondary attack, the key is left out entirely rather than
                // written as null.
                if (item.SecondaryAttack != null)
                {
                    sb.AppendLine($"    \"SecondaryDamageMult\": {item.SecondaryAttack.DamageMultiplier.ToString("F2", CultureInfo.InvariantCulture)},");
                }

                // VikingLib Step Configuration
                sb.AppendLine("    \"VikingLibSteps\": {");
                int stepCount = 0;
                foreach (var kvp in item.VikingLibStepMultipliers)
                {
                    stepCount++;
                    // Every step except the last gets a comma. With three steps, steps one and two
                    // get one and step three gets none. An empty map writes an empty object.
                    string comma = stepCount < item.VikingLibStepMultipliers.Count ? "," : "";
                    // For example, a multiplier of 2 is written as 2.00 and 1.5 as 1.50.
                    sb.AppendLine($"      \"{kvp.Key}\": {kvp.Value.ToString("F2", CultureInfo.InvariantCulture)}{comma}");
                }
                sb.AppendLine("    }");

                // Uses the same last-element rule as the steps, applied to the array entries.
                string trailingComma = i < list.Count - 1 ? "," : "";
                sb.AppendLine("  }" + trailingComma);
            }
            sb.AppendLine("]");
            return sb.ToString();
        }

        private static string Escape(string s)
        {
            // Each double quote becomes \" so the value cannot close its JSON string early.
            // Newlines become a space, which keeps the field on its own line.
            return s.Replace("\"", "\\\"").Replace("\n", " ");
        }
    }
}
