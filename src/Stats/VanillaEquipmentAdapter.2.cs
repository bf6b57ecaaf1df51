/*
 * Rebuilds a humanoid's equipment- and skill-derived stat modifiers from scratch on each call. It
 * first removes every modifier tagged with EquipmentOwnerKey, then walks the equipped items and
 * adds flat armor plus increased speed, efficiency and eitr-regen modifiers. For players only, it
 * also turns skill factors into increased modifiers, each group switched on or off by a
 * VanillaSkillIntegration flag. Stamina-cost values are negated or inverted so they read as
 * efficiency, and weapon and magic skills go through SyncWeaponSkillEfficiency. Every added
 * modifier carries the same owner key, so calling SyncEquipment again replaces the earlier set
 * instead of stacking it.
 */
using UnityEngine;
using VikingLib.SkillSystem;

namespace VikingLib.Stats
{
    /// <summary>
    /// Translates vanilla equipment and vanilla skill state into temporary stat modifiers.
    /// </summary>
    public static class VanillaEquipmentAdapter
    {
        /// <summary>
        /// Identity-only token. Every modifier this class adds is tagged with it, and SyncEquipment
        /// passes it to RemoveModifiersByOwner. A sync therefore clears exactly this adapter's
        /// earlier output and leaves food and status-effect modifiers alone, since those carry
        /// their own keys.
        /// </summary>
        public static readonly object EquipmentOwnerKey = new();

        /// <summary>
        /// Rebuilds temporary equipment-derived bonuses for a humanoid.
        /// </summary>
        public static void SyncEquipment(Humanoid humanoid)
        {
            // A null humanoid is a no-op; nothing is removed either, so existing equipment
            // modifiers are not cleared.
            if (humanoid == null)
                return;

            // Clearing first means every modifier below is rebuilt from current equipment and
            // skills. Unequipping an item or changing a flag takes effect on the next call, and
            // repeated calls do not stack bonuses.
            CharacterStatManager.RemoveModifiersByOwner(humanoid, EquipmentOwnerKey);

            // Equipment bonuses
            var equippedItems = CharacterStatsHelper.GetEquippedItems(humanoid);
            for (var i = 0; i < equippedItems.Count; i++)
            {
                var item = equippedItems[i];
                // Items without shared data contribute nothing at all, not even armor.
                if (item?.m_shared == null)
                    continue;

                var shared = item.m_shared;
                // Source label for every modifier from this item. Empty names fall back to
                // "Equipment". Names starting with "$" are localization tokens and are translated
                // only when a Localization instance exists; otherwise the raw token is kept.
                var source = string.IsNullOrEmpty(shared.m_name) ? "Equipment" : shared.m_name;
                if (source.StartsWith("$") && Localization.instance != null)
                    source = Localization.instance.Localize(source);

                // Armor bonus (only wearable equipment)
                if (IsWearableArmor(item))
                {
                    // With a running Game the item's own GetArmor is used. Otherwise armor is base
                    // armor plus per-level armor for each quality step above 1: m_armor 10,
                    // quality 3, m_armorPerLevel 2 gives 10 + 2×2 = 14. Quality 0 or 1 adds
                    // nothing because of the Max(0, …).
                    var armorValue = (Game.instance != null) ? item.GetArmor() : (shared.m_armor + Mathf.Max(0, item.m_quality - 1) * shared.m_armorPerLevel);
                    // Zero or near-zero armor adds no modifier, so wearable items without armor
                    // leave no empty entry.
                    if (armorValue > 0.001f)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Flat(CharacterStats.BodyArmor, armorValue, source, owner: EquipmentOwnerKey));
                    }
                }

                // Movement speed modifier (e.g. boots moveSpeedModifier)
                if (Mathf.Abs(shared.m_movementModifier) > 0.0001f)
                {
                    // One movement modifier feeds two stats: jog speed at face value and run speed
                    // at 1.5 times. For example, −0.05 gives −5% jog speed and −7.5% run speed, so
                    // negative values slow the wearer.
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.JogSpeed, shared.m_movementModifier, source, owner: EquipmentOwnerKey));
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.RunSpeed, shared.m_movementModifier * 1.5f, source, owner: EquipmentOwnerKey));
                }

                // Stamina Efficiency effects - cost multipliers convert to efficiency.
                if (Mathf.Abs(shared.m_runStaminaModifier) > 0.0001f)
                {
                    // Item stamina fields are cost changes, so the sign is flipped to express
                    // efficiency. A value of −0.1 (10% less sprint stamina) becomes +0.1 increased
                    // sprint efficiency, and a positive cost penalty becomes a negative
                    // efficiency.
                    var efficiencyMul = -shared.m_runStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.SprintEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }
                // Jump, dodge, sneak and swim below use the same sign flip, each into its own
                // efficiency stat. The 0.0001 threshold skips items whose value is zero.
                if (Mathf.Abs(shared.m_jumpStaminaModifier) > 0.0001f)
                {
                    var efficiencyMul = -shared.m_jumpStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.JumpEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }
                if (Mathf.Abs(shared.m_dodgeStaminaModifier) > 0.0001f)
                {
                    var efficiencyMul = -shared.m_dodgeStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.DodgeEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }
                if (Mathf.Abs(shared.m_sneakStaminaModifier) > 0.0001f)
                {
                    var efficiencyMul = -shared.m_sneakStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.SneakEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }
                if (Mathf.Abs(shared.m_swimStaminaModifier) > 0.0001f)
                {
                    var efficiencyMul = -shared.m_swimStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.SwimEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }

                // Standard combat stamina cost maps directly to attack efficiency.
                if (Mathf.Abs(shared.m_attackStaminaModifier) > 0.0001f)
                {
                    // Attack and block stamina use the same negation; e.g. +0.2 attack cost
                    // becomes −20% attack stamina efficiency.
                    var efficiencyMul = -shared.m_attackStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.AttackStaminaEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }

                // Block stamina efficiency
                if (Mathf.Abs(shared.m_blockStaminaModifier) > 0.0001f)
                {
                    var efficiencyMul = -shared.m_blockStaminaModifier;
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.BlockStaminaEfficiency, efficiencyMul, source, owner: EquipmentOwnerKey));
                }

                // Eitr regen
                if (Mathf.Abs(shared.m_eitrRegenModifier) > 0.0001f)
                {
                    // Eitr regen is passed through unchanged as an increased percentage, with no
                    // sign flip, because it is already a bonus rather than a cost.
                    CharacterStatManager.AddModifier(humanoid,
                        StatModifier.Increased(CharacterStatType.EitrRegen, shared.m_eitrRegenModifier, source, owner: EquipmentOwnerKey));
                }
            }

            // Skill-based bonuses (player only)
            var player = humanoid as Player;
            // Skill bonuses apply only when the humanoid is a Player with a Skills component;
            // other humanoids receive equipment modifiers only.
            if (player != null && player.GetSkills() != null)
            {
                // Run skill
                var runFactor = player.GetSkillFactor(Skills.SkillType.Run);
                // Run skill feeds two stats under separate flags: the full factor as sprint
                // efficiency and a quarter of it as run speed. A factor of 0.4 gives +40% sprint
                // efficiency and +10% run speed, both labelled "Run Skill (40)".
                if (runFactor > 0.0001f)
                {
                    if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.SprintEfficiency, runFactor, $"Run Skill ({Mathf.RoundToInt(runFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                    if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.RunSpeed, 0.25f * runFactor, $"Run Skill ({Mathf.RoundToInt(runFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Locomotion efficiency from skills
                if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                {
                    // Dodge skill
                    var dodgeFactor = player.GetSkillFactor(Skills.SkillType.Dodge);
                    // Factors at or below 0.0001 add nothing, here and in the checks below, so an
                    // untrained skill leaves no zero-valued entry.
                    if (dodgeFactor > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.DodgeEfficiency, dodgeFactor, $"Dodge Skill ({Mathf.RoundToInt(dodgeFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    // Sneak skill
                    var sneakFactor = player.GetSkillFactor(Skills.SkillType.Sneak);
                    if (sneakFactor > 0.0001f)
                    {
                        float powExponent = 0.5f;
                        // The square root front-loads early levels. A factor of 0.25 becomes 0.5
                        // and then +150% sneak efficiency, while a factor of 1 gives the full
                        // +300%.
                        var factor = Mathf.Pow(sneakFactor, powExponent);
                        // Maxing Sneak translates to a 300% increase in sneak efficiency.
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.SneakEfficiency, 3f * factor, $"Sneak Skill ({Mathf.RoundToInt(sneakFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    // Swim skill
                    var swimFactor = player.GetSkillFactor(Skills.SkillType.Swim);
                    if (swimFactor > 0.0001f)
                    {
                        // Swim efficiency scales linearly at 1.5 times the factor; e.g. 0.6 gives
                        // +90%.
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.SwimEfficiency, 1.50f * swimFactor, $"Swim Skill ({Mathf.RoundToInt(swimFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Stealth
                if (VanillaSkillIntegration.EnableStealthScaling)
                {
                    // Sneak is read again so that concealment follows EnableStealthScaling
                    // independently of the stamina flag. With both flags on, the sneak skill
                    // produces two separate modifiers.
                    var factor = player.GetSkillFactor(Skills.SkillType.Sneak);
                    if (factor > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.Concealment, factor, $"Sneak Skill ({Mathf.RoundToInt(factor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Block Power
                if (VanillaSkillIntegration.EnableBlockPowerScaling)
                {
                    // Blocking adds half its factor as block power; e.g. 0.8 gives +40%.
                    var factor = player.GetSkillFactor(Skills.SkillType.Blocking);
                    if (factor > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.BlockPowerMultiplier, 0.5f * factor, $"Blocking Skill ({Mathf.RoundToInt(factor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Jump skill
                var jumpFactor = player.GetSkillFactor(Skills.SkillType.Jump);
                // Jump height and jump efficiency are gated separately by the speed and stamina
                // flags, so either can be turned off alone. A factor of 0.5 gives +20% height and
                // +25% efficiency.
                if (jumpFactor > 0.0001f)
                {
                    // Vanilla: stamina use *= 1 - skillFactor*0.5
                    if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.JumpHeight, 0.40f * jumpFactor, $"Jump Skill ({Mathf.RoundToInt(jumpFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                    if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.JumpEfficiency, 0.5f * jumpFactor, $"Jump Skill ({Mathf.RoundToInt(jumpFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Riding skill
                if (VanillaSkillIntegration.EnableLocomotionSpeedScaling)
                {
                    // Both riding modifiers, including riding stamina efficiency, depend only on
                    // EnableLocomotionSpeedScaling. A factor of 0.5 gives +12.5% riding speed and
                    // +50% riding stamina efficiency.
                    var ridingFactor = player.GetSkillFactor(Skills.SkillType.Ride);
                    if (ridingFactor > 0.0001f)
                    {
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.RidingSpeed, 0.25f * ridingFactor, $"Ride Skill ({Mathf.RoundToInt(ridingFactor * 100)})", owner: EquipmentOwnerKey));
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.RidingStaminaEfficiency, 1.0f * ridingFactor, $"Ride Skill ({Mathf.RoundToInt(ridingFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }

                // Bows/Crossbows skill
                if (VanillaSkillIntegration.EnableRangedDrawScaling)
                {
                    var factor = player.GetSkillFactor(Skills.SkillType.Bows);
                    if (factor > 0.0001f)
                    {
                        // Vanilla: get_DrawSpeedFactor() = 1 - getSkillFactor * 0.8
                        // Maximum speed increase = 1 / 0.2 = 5x
                        var multiplier = 1f / Mathf.Max(0.01f, (1f - 0.8f * factor)) - 1;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.BowDrawSpeed, multiplier, $"Bows Skill ({Mathf.RoundToInt(factor * 100)})", owner: EquipmentOwnerKey));
                        // The bows factor is also added one-for-one as projectile precision, under
                        // the same flag as draw speed.
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.ProjectilePrecision, factor, $"Bows Skill ({Mathf.RoundToInt(factor * 100)})", owner: EquipmentOwnerKey));
                    }
                    var crossbowFactor = player.GetSkillFactor(Skills.SkillType.Crossbows);
                    if (crossbowFactor > 0.0001f)
                    {
                        // Vanilla: get_DrawSpeedFactor() = 1 - getSkillFactor * 0.5f
                        var multiplier = 1f / Mathf.Max(0.01f, (1f - 0.5f * crossbowFactor)) - 1;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.CrossbowReloadSpeed, multiplier, $"Crossbows Skill ({Mathf.RoundToInt(crossbowFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }


                // === WEAPON SKILLS ===
                if (VanillaSkillIntegration.EnableAttackCostScaling)
                {
                    // Each call adds at most one efficiency modifier for a weapon or magic skill
                    // through the shared 0.33-slope conversion, skipping untrained skills. All
                    // eleven are controlled together by EnableAttackCostScaling.
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Swords, CharacterStats.SwordsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Knives, CharacterStats.KnivesEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Clubs, CharacterStats.ClubsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Polearms, CharacterStats.PolearmsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Spears, CharacterStats.SpearsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Axes, CharacterStats.AxesEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Bows, CharacterStats.BowsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Crossbows, CharacterStats.CrossbowsEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.Unarmed, CharacterStats.UnarmedEfficiency);

                    // Magic skills: ElementalMagic, BloodMagic
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.ElementalMagic, CharacterStats.ElementalMagicEfficiency);
                    SyncWeaponSkillEfficiency(player, humanoid, Skills.SkillType.BloodMagic, CharacterStats.BloodMagicEfficiency);
                }


                // === FISHING SKILL ===
                if (VanillaSkillIntegration.EnableLocomotionStaminaScaling)
                {
                    // Fishing stamina efficiency is controlled by the locomotion stamina flag
                    // rather than a flag of its own. A factor of 1 gives 1/0.5 − 1 = +100%.
                    var fishingFactor = player.GetSkillFactor(Skills.SkillType.Fishing);
                    if (fishingFactor > 0.0001f)
                    {
                        // Vanilla: getSkillFactor * 0.5f
                        var multiplier = 1f / Mathf.Max(0.01f, (1f - 0.5f * fishingFactor)) - 1;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStats.FishingStaminaEfficiency, multiplier, $"Fishing Skill ({Mathf.RoundToInt(fishingFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }


                // === DROP YIELD ===
                if (VanillaSkillIntegration.EnableDropYieldScaling)
                {
                    // Crafting, Cooking, Farming, Pickaxes, Woodcutting
                    var crFactor = player.GetSkillFactor(Skills.SkillType.Crafting);
                    // Each gathering or crafting skill adds a quarter of its factor to one yield
                    // stat; e.g. a crafting factor of 0.6 gives +15% crafting yield. Note that
                    // Farming feeds ForagingYield and Pickaxes feeds MiningYield.
                    if (crFactor > 0.0001f)
                    {
                        var bonus = 0.25f * crFactor;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.CraftingYield, bonus, $"Crafting Skill ({Mathf.RoundToInt(crFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    var clFactor = player.GetSkillFactor(Skills.SkillType.Cooking);
                    if (clFactor > 0.0001f)
                    {
                        var bonus = 0.25f * clFactor;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.CookingYield, bonus, $"Cooking Skill ({Mathf.RoundToInt(clFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    var frFactor = player.GetSkillFactor(Skills.SkillType.Farming);
                    if (frFactor > 0.0001f)
                    {
                        var bonus = 0.25f * frFactor;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.ForagingYield, bonus, $"Farming Skill ({Mathf.RoundToInt(frFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    var plFactor = player.GetSkillFactor(Skills.SkillType.Pickaxes);
                    if (plFactor > 0.0001f)
                    {
                        var bonus = 0.25f * plFactor;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.MiningYield, bonus, $"Pickaxes Skill ({Mathf.RoundToInt(plFactor * 100)})", owner: EquipmentOwnerKey));
                    }

                    var wcFactor = player.GetSkillFactor(Skills.SkillType.WoodCutting);
                    if (wcFactor > 0.0001f)
                    {
                        var bonus = 0.25f * wcFactor;
                        CharacterStatManager.AddModifier(humanoid,
                            StatModifier.Increased(CharacterStatType.WoodcuttingYield, bonus, $"Woodcutting Skill ({Mathf.RoundToInt(wcFactor * 100)})", owner: EquipmentOwnerKey));
                    }
                }
            }
        }

        // Vanilla ItemDrop.SkillBasedAttackCostScale: cost *= 1 - factor * 0.33f; efficiency = 1/(cost multiplier) - 1.
        private static void SyncWeaponSkillEfficiency(Player player, Humanoid humanoid, Skills.SkillType skillType, EfficiencyStat stat)
        {
            // Factors at or below 0.0001 return without adding anything.
            var factor = player.GetSkillFactor(skillType);
            if (factor <= 0.0001f)
                return;
            // Inverts the reduced cost multiplier into efficiency. A factor of 1 gives cost ×0.67,
            // so 1/0.67 − 1 ≈ 0.49, i.e. +49%; a factor of 0.5 gives 1/0.835 − 1 ≈ +19.8%.
            var efficiency = 1f / Mathf.Max(0.01f, (1f - 0.33f * factor)) - 1f;
            // The label uses the enum name; e.g. a Swords factor of 0.5 gives "Swords Skill (50)".
            var source = $"{skillType} Skill ({Mathf.RoundToInt(factor * 100)})";
            CharacterStatManager.AddModifier(humanoid,
                StatModifier.Increased(stat, efficiency, source, owner: EquipmentOwnerKey));
        }

        /// <summary>
        /// Whether the item is wearable equipment that counts toward body armor.
        /// </summary>
        public static bool IsWearableArmor(ItemDrop.ItemData item)
        {
            // Null items or items without shared data are never counted as armor.
            if (item?.m_shared == null)
                return false;
            var t = item.m_shared.m_itemType;
            // Only these six item types return true; weapons, shields, tools, consumables and any
            // other type return false and add no BodyArmor.
            return t == ItemDrop.ItemData.ItemType.Shoulder ||
                   t == ItemDrop.ItemData.ItemType.Helmet ||
                   t == ItemDrop.ItemData.ItemType.Chest ||
                   t == ItemDrop.ItemData.ItemType.Legs ||
                   t == ItemDrop.ItemData.ItemType.Utility ||
                   t == ItemDrop.ItemData.ItemType.Trinket;
        }
    }
}
