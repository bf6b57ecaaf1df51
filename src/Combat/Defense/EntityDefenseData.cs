using System.Collections.Generic;
using HarmonyLib;
using VikingLib.Configuration;
using VikingLib.SkillSystem;
using VikingLib.Stats;

namespace VikingLib.Combat.Defense
{
    /// <summary>
    /// Structured defense profile for an entity (Players, Creatures, Destructibles, Tree Logs, Rocks).
    /// Supports arbitrary number-based physical and magic armors, as well as multiplier-based resistances/vulnerabilities.
    /// </summary>
    public class EntityDefenseData
    {
        /// <summary>
        /// Flat Armor (AC) applied to physical damage types.
        /// </summary>
        public float PhysicalArmor { get; set; }

        /// <summary>
        /// Flat Armor (AC) applied to magical/elemental damage types.
        /// </summary>
        public float MagicArmor { get; set; }

        /// <summary>
        /// Overrides the base Physical or Magic armor specifically for a certain DamageType.
        /// E.g. Chop = 5 for Fell Tree, Pickaxe = 10 for Stone Nodes, etc.
        /// </summary>
        public Dictionary<DamageType, float> TypeArmorOverrides { get; } = new Dictionary<DamageType, float>();

        /// <summary>
        /// Damage type resistance/vulnerability multipliers (1.0x = normal, 0.5x = resist, 1.5x = weak, 0 = immune).
        /// </summary>
        public Dictionary<DamageType, float> Resistances { get; } = new Dictionary<DamageType, float>();

        public EntityDefenseData(float physicalArmor = 0f, float magicArmor = 0f)
        {
            PhysicalArmor = physicalArmor;
            MagicArmor = magicArmor;
        }

        /// <summary>
        /// Gets the resolved armor amount for a given DamageType.
        /// </summary>
        public float GetArmorForType(DamageType type)
        {
            // True damage always ignores armor, even when an override for it is set.
            if (type == DamageType.TrueDamage) return 0f;

            // A per-type override beats the physical and magic armor, even when its value is 0.
            if (TypeArmorOverrides.TryGetValue(type, out float overrideAc))
            {
                return overrideAc;
            }

            if (type.IsPhysical())
            {
                return PhysicalArmor;
            }
            if (type.IsElemental() || type == DamageType.Poison || type == DamageType.Spirit)
            {
                return MagicArmor;
            }

            // Types that are neither physical, elemental, poison nor spirit get no armor.
            return 0f;
        }

        /// <summary>
        /// Gets the resistance multiplier for a given DamageType.
        /// </summary>
        public float GetResistanceForType(DamageType type)
        {
            // True damage is always taken at 1x, ignoring any registered resistance.
            if (type == DamageType.TrueDamage) return 1f;

            if (Resistances.TryGetValue(type, out float mult))
            {
                return mult;
            }
            return 1f;
        }

        /// <summary>
        /// Convenience method to set a cold/fire/blunt/etc resistance multiplier.
        /// </summary>
        public EntityDefenseData SetResistance(DamageType type, float multiplier)
        {
            Resistances[type] = multiplier;
            return this;
        }

        /// <summary>
        /// Convenience method to set a specific flat armor override for one type.
        /// </summary>
        public EntityDefenseData SetTypeArmor(DamageType type, float armor)
        {
            TypeArmorOverrides[type] = armor;
            return this;
        }
    }
}
