/*
 * Rebuilds the stat modifiers a humanoid gets from its equipped items and, for players, from their
 * skill levels. SyncEquipment first clears every modifier registered under EquipmentOwnerKey. It
 * then walks the equipped items and turns armor, movement, stamina and eitr fields into Flat or
 * Increased modifiers on CharacterStatManager, all tagged with that same key. For a Player with
 * skills it adds skill-scaled bonuses, each gated by a VanillaSkillIntegration switch, and
 * SyncWeaponSkillEfficiency supplies the per-weapon attack-cost curve. Because the clear and the
 * adds share one key, each call replaces the modifiers from the previous call instead of stacking
 * on them.
 */
using System;
using UnityEngine;
using VikingLib.SkillSystem;

namespace VikingLib.Stats
{
    /// <summary>
    /// Mirrors vanilla equipment bonuses into CharacterStatManager.
    /// </summary>
    public static class VanillaEquipmentAdapter
    {
        /// <summary>
        /// Ownership token: every modifier added in this class carries this instance, and the clear
        /// at the start of SyncEquipment matches on it. A plain object compares by reference, so no
        /// other adapter's key can equal it.
        /// </summary>
        public static readonly object EquipmentOwnerKey = new object();

        public static void SyncEquipment(Humanoid humanoid)
        {
            if (humanoid == null) return;

            // Must run before any add. Skipping it would leave the previous sync's modifiers in
            // place, so armor and bonuses would pile up on every call.
            CharacterStatManager.RemoveModifiersByOwner(humanoid, EquipmentOwnerKey);

            var equipped = CharacterStatsHelper.GetEquippedItems(humanoid);

            for (int i = 0; i < equipped.Count; i++)
            {
                var item = equipped[i];
                // Items without shared data are skipped, and the null-conditional also covers null
                // entries in the list.
                if (item?.m_shared == null) continue;

                var shared = item.m_shared;
                // This becomes the label on every modifier from this item. An unnamed item falls
                // back to "Equipment".
                var source = string.IsNullOrEmpty(shared.m_name) ? "Equipment" : shared.m_name;
                // A leading "$" marks a localization token. It is translated only when a
                // Localization instance exists; otherwise the raw token stays as the label.
                if (source.StartsWith("$") && Localization.instance != null)
                {
                    source = Localization.instance.Localize(source);
                }

                // Body armor
                if (IsWearableArmor(item))
                {
                    // In a running game the item's own GetArmor is used. Without a Game instance
                    // the value is rebuilt from shared data, adding m_armorPerLevel once for each
                    // quality level above 1. Example: m_armor 10, m_armorPerLevel 2 and quality 3
                    // give 10 + 2*2 = 14. Quality 0 or 1 adds nothing because of the Max(0, ...).
                    float armor = Game.instance != null ? item.GetArmor() : shared.m_armor + Mathf.Max(0, item.m_quality - 1) * shared.m_armorPerLevel;
                    if (armor > 0.001f)
                    {
                        // Each armor piece adds its own Flat modifier labelled with that piece's
                        // name, rather than one summed entry.
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Flat(
                            CharacterStats.BodyArmor, armor, source, null, EquipmentOwnerKey));
                    }
                }

                // Movement modifier → movement speeds
                if (Mathf.Abs(shared.m_movementModifier) > 0.0001f)
                {
                    // One item field drives both speeds, with run scaled by 1.5. A movement
                    // modifier of -0.05 gives -0.05 on jog and -0.075 on run, so the sign of the
                    // item field carries through to both.
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.JogSpeed, shared.m_movementModifier, source, null, EquipmentOwnerKey));
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.RunSpeed, shared.m_movementModifier * 1.5f, source, null, EquipmentOwnerKey));
                }

                // Stamina modifiers → efficiency stats
                if (Mathf.Abs(shared.m_runStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_runStaminaModifier; // negative in vanilla = reduced drain
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.SprintEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                // Jump, dodge, sneak, swim, attack and block stamina fields follow the run
                // pattern. Each is negated, so -0.2 on the item becomes +0.2 Increased on the
                // matching efficiency stat, and a positive field becomes a penalty.
                if (Mathf.Abs(shared.m_jumpStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_jumpStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.JumpEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                if (Mathf.Abs(shared.m_dodgeStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_dodgeStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.DodgeEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                if (Mathf.Abs(shared.m_sneakStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_sneakStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.SneakEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                if (Mathf.Abs(shared.m_swimStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_swimStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.SwimEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                if (Mathf.Abs(shared.m_attackStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_attackStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.AttackStaminaEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                if (Mathf.Abs(shared.m_blockStaminaModifier) > 0.0001f)
                {
                    float bonus = -shared.m_blockStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.BlockStaminaEfficiency, bonus, source, null, EquipmentOwnerKey));
                }

                // Eitr regen modifier
                if (Mathf.Abs(shared.m_eitrRegenModifier) > 0.0001f)
                {
                    // Eitr regen is passed through with its sign unchanged, unlike the stamina
                    // fields above.
                    CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                        CharacterStatType.EitrRegen, shared.m_eitrRegenModifier, source, null, EquipmentOwnerKey));
                }
            }

            // Skill-based bonuses
            var player = humanoid as Player;
            // Skill bonuses apply only to a Player whose skills object exists; other humanoids get
            // the equipment modifiers alone. These modifiers also carry EquipmentOwnerKey, so they
            // are cleared and rebuilt together with the gear.
            if (player != null && player.GetSkills() != null)
            {
                // Run skill → sprint efficiency and run speed
                float runSkill = player.GetSkillFactor(Skills.SkillType.Run);
                // A GetSkillFactor value at or below 0.0001 adds nothing, and the same threshold
                // guards every skill below. Labels show the factor times 100, rounded, so 0.37
                // becomes "Run Skill (37)".
                if (runSkill > 0.0001f)
                {
                    if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.SprintEfficiency, runSkill,
                            $"Run Skill ({Mathf.RoundToInt(runSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                    if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                    {
                        // Run speed gains a quarter of the factor, so a factor of 0.6 adds 0.15
                        // Increased RunSpeed. Sprint efficiency above takes the factor unscaled.
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.RunSpeed, 0.25f * runSkill,
                            $"Run Skill ({Mathf.RoundToInt(runSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Dodge skill → dodge stamina efficiency
                if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                {
                    // Dodge, sneak and swim efficiency all sit under the stamina switch; with it
                    // off, none of these skills is read.
                    float dodgeSkill = player.GetSkillFactor(Skills.SkillType.Dodge);
                    if (dodgeSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.DodgeEfficiency, dodgeSkill,
                            $"Dodge Skill ({Mathf.RoundToInt(dodgeSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    // Sneak skill → sneak stamina efficiency
                    float sneakSkill = player.GetSkillFactor(Skills.SkillType.Sneak);
                    if (sneakSkill > 0.0001f)
                    {
                        // Sneak uses a square-root curve scaled by 3, so most of the gain comes at
                        // low levels. Factor 0.25 gives 3 * 0.5 = 1.5, and factor 1 gives 3.
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.SneakEfficiency, 3f * Mathf.Pow(sneakSkill, 0.5f),
                            $"Sneak Skill ({Mathf.RoundToInt(sneakSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    // Swim skill → swim stamina efficiency
                    float swimSkill = player.GetSkillFactor(Skills.SkillType.Swim);
                    if (swimSkill > 0.0001f)
                    {
                        // Swim efficiency is linear at 1.5 times the factor, so 0.4 gives 0.6.
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.SwimEfficiency, 1.5f * swimSkill,
                            $"Swim Skill ({Mathf.RoundToInt(swimSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Stealth custom scaling from Sneak (if enabled)
                if (VanillaSkillIntegration.EnableStealthScaling)
                {
                    // Sneak is read again because this block has its own switch and can be on
                    // while the stamina block above is off. With both switches on, Sneak feeds
                    // SneakEfficiency and Concealment separately.
                    float sneakSkill = player.GetSkillFactor(Skills.SkillType.Sneak);
                    if (sneakSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.Concealment, sneakSkill,
                            $"Sneak Skill ({Mathf.RoundToInt(sneakSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Block power from Blocking skill
                if (VanillaSkillIntegration.EnableBlockPowerScaling)
                {
                    float blockingSkill = player.GetSkillFactor(Skills.SkillType.Blocking);
                    if (blockingSkill > 0.0001f)
                    {
                        // Half the factor is used, so 0.8 Blocking adds 0.4 Increased
                        // BlockPowerMultiplier.
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.BlockPowerMultiplier, 0.5f * blockingSkill,
                            $"Blocking Skill ({Mathf.RoundToInt(blockingSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Jump skill → jump height and jump efficiency
                float jumpSkill = player.GetSkillFactor(Skills.SkillType.Jump);
                // Jump height and jump efficiency sit under different switches, so either can
                // apply alone. Factor 0.5 gives 0.2 height and 0.25 efficiency.
                if (jumpSkill > 0.0001f)
                {
                    if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.JumpHeight, 0.4f * jumpSkill,
                            $"Jump Skill ({Mathf.RoundToInt(jumpSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                    if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.JumpEfficiency, 0.5f * jumpSkill,
                            $"Jump Skill ({Mathf.RoundToInt(jumpSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Ride skill → riding speed and efficiency
                if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                {
                    // Both riding bonuses, the stamina one included, depend only on the speed
                    // switch. Factor 0.4 adds 0.1 RidingSpeed and 0.4 RidingStaminaEfficiency.
                    float rideSkill = player.GetSkillFactor(Skills.SkillType.Ride);
                    if (rideSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.RidingSpeed, 0.25f * rideSkill,
                            $"Ride Skill ({Mathf.RoundToInt(rideSkill * 100f)})", null, EquipmentOwnerKey));
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.RidingStaminaEfficiency, 1f * rideSkill,
                            $"Ride Skill ({Mathf.RoundToInt(rideSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Ranged weapon skills: draw speed scaling for bows and crossbows
                if (VanillaSkillIntegration.EnableRangedDrawScaling)
                {
                    // Bows skill → bow draw speed and projectile precision
                    float bowsSkill = player.GetSkillFactor(Skills.SkillType.Bows);
                    if (bowsSkill > 0.0001f)
                    {
                        // Treats 0.8 * factor as a cut in draw time and turns it into a speed
                        // bonus: speed is 1 / (1 - 0.8 * factor), and subtracting 1 leaves the
                        // Increased amount. Factor 0.5 gives 1/0.6 - 1 ≈ 0.667, and factor 1 gives
                        // 1/0.2 - 1 = 4. The Max(0.01, ...) keeps the divisor positive and caps
                        // the bonus at 99 if the factor reaches 1.25 or more.
                        float drawSpeedBonus = 1f / Mathf.Max(0.01f, 1f - 0.8f * bowsSkill) - 1f;
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.BowDrawSpeed, drawSpeedBonus,
                            $"Bows Skill ({Mathf.RoundToInt(bowsSkill * 100f)})", null, EquipmentOwnerKey));

                        // Projectile accuracy: higher skill = tighter spread
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.ProjectilePrecision, bowsSkill,
                            $"Bows Skill ({Mathf.RoundToInt(bowsSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    // Crossbows skill → crossbow reload speed
                    float crossbowsSkill = player.GetSkillFactor(Skills.SkillType.Crossbows);
                    if (crossbowsSkill > 0.0001f)
                    {
                        // Same conversion with a 0.5 slope. Factor 0.5 gives 1/0.75 - 1 ≈ 0.333,
                        // and factor 1 gives 1/0.5 - 1 = 1.
                        float reloadSpeedBonus = 1f / Mathf.Max(0.01f, 1f - 0.5f * crossbowsSkill) - 1f;
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.CrossbowReloadSpeed, reloadSpeedBonus,
                            $"Crossbows Skill ({Mathf.RoundToInt(crossbowsSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Weapon attack stamina efficiency from weapon skills
                if (VanillaSkillIntegration.EnableAttackCostScaling)
                {
                    // Each weapon skill goes through the same curve into its own efficiency stat.
                    // When the ranged switch is also on, Bows and Crossbows get these modifiers on
                    // top of their draw and reload bonuses, since the two blocks are independent.
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Swords,     CharacterStats.SwordsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Knives,     CharacterStats.KnivesEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Clubs,      CharacterStats.ClubsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Polearms,   CharacterStats.PolearmsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Spears,     CharacterStats.SpearsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Axes,       CharacterStats.AxesEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Bows,       CharacterStats.BowsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Crossbows,  CharacterStats.CrossbowsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Unarmed,    CharacterStats.UnarmedEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.ElementalMagic, CharacterStats.ElementalMagicEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.BloodMagic, CharacterStats.BloodMagicEfficiency);
                }

                // Skill-based efficiency modifiers
                // Fishing skill → fishing stamina efficiency
                if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                {
                    // Fishing uses the 0.5-slope conversion, so factor 0.5 gives about 0.333 and
                    // factor 1 gives 1.
                    float fishingSkill = player.GetSkillFactor(Skills.SkillType.Fishing);
                    if (fishingSkill > 0.0001f)
                    {
                        float bonus = 1f / Mathf.Max(0.01f, 1f - 0.5f * fishingSkill) - 1f;
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStats.FishingStaminaEfficiency, bonus,
                            $"Fishing Skill ({Mathf.RoundToInt(fishingSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }

                // Resource yield skills → yield bonuses
                if (VanillaSkillIntegration.EnableDropYieldScaling)
                {
                    // Each skill in this block adds a quarter of its factor to a yield stat, so a
                    // factor of 1 gives 0.25. Farming feeds ForagingYield and Pickaxes feeds
                    // MiningYield.
                    float craftingSkill = player.GetSkillFactor(Skills.SkillType.Crafting);
                    if (craftingSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.CraftingYield, 0.25f * craftingSkill,
                            $"Crafting Skill ({Mathf.RoundToInt(craftingSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    float cookingSkill = player.GetSkillFactor(Skills.SkillType.Cooking);
                    if (cookingSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.CookingYield, 0.25f * cookingSkill,
                            $"Cooking Skill ({Mathf.RoundToInt(cookingSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    float farmingSkill = player.GetSkillFactor(Skills.SkillType.Farming);
                    if (farmingSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.ForagingYield, 0.25f * farmingSkill,
                            $"Farming Skill ({Mathf.RoundToInt(farmingSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    float pickaxesSkill = player.GetSkillFactor(Skills.SkillType.Pickaxes);
                    if (pickaxesSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.MiningYield, 0.25f * pickaxesSkill,
                            $"Pickaxes Skill ({Mathf.RoundToInt(pickaxesSkill * 100f)})", null, EquipmentOwnerKey));
                    }

                    float woodcuttingSkill = player.GetSkillFactor(Skills.SkillType.WoodCutting);
                    if (woodcuttingSkill > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                            CharacterStatType.WoodcuttingYield, 0.25f * woodcuttingSkill,
                            $"Woodcutting Skill ({Mathf.RoundToInt(woodcuttingSkill * 100f)})", null, EquipmentOwnerKey));
                    }
                }
            }
        }

        /// <summary>
        /// Adds one Increased modifier to the given efficiency stat using 1 / (1 - 0.33 * factor) -
        /// 1, where factor 0.5 gives about 0.198 and factor 1 about 0.493. Skills at or below
        /// 0.0001 add nothing. The label uses the enum name, for example "Swords Skill (50)".
        /// </summary>
        private static void SyncWeaponSkillEfficiency(Player player, Humanoid humanoid, Skills.SkillType skillType, EfficiencyStat stat)
        {
            float factor = player.GetSkillFactor(skillType);
            if (factor <= 0.0001f) return;

            // The Max(0.01, ...) only takes effect for a factor above about 3, where the divisor
            // would otherwise reach zero.
            float efficiencyBonus = (1f / Mathf.Max(0.01f, 1f - 0.33f * factor)) - 1f;
            var skillName = skillType.ToString();
            CharacterStatManager.AddModifier(humanoid, StatModifier.Increased(
                stat, efficiencyBonus,
                $"{skillName} Skill ({Mathf.RoundToInt(factor * 100f)})", null, EquipmentOwnerKey));
        }

        /// <summary>
        /// Determines whether an item counts as wearable armor for vanilla armor
        /// adaptation: helmets, chest, legs, shoulder pieces, utilities and trinkets.
        /// </summary>
        public static bool IsWearableArmor(ItemDrop.ItemData item)
        {
            // A null item, or one without shared data, counts as non-armor, so callers need no
            // null check of their own.
            if (item?.m_shared == null) return false;

            var type = item.m_shared.m_itemType;
            // Only these six types return true. Every other item type falls to default and gets no
            // armor modifier in SyncEquipment.
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }
    }
}
