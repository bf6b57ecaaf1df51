/*
 * Connects the mod to the Auga UI's complex tooltip API and rewrites what those tooltips show.
 * Init registers three callbacks with Auga. The first rewrites single stat rows as they are built:
 * previewed damage ranges with Bleed and Stagger extras, and an adjusted block value. The second
 * runs after an item tooltip is built and sends food to duration scaling, shields to a Block and
 * Parry Poise box, and weapons or tools to a compact hint or a full combat dossier. The third
 * handles tooltips of eaten food. RefreshActiveTooltip uses reflection to make the visible tooltip
 * rebuild, so the callbacks run again when the expand key changes the view.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Auga;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Stagger;
using VikingLib.StatusEffects;
using VikingLib.Configuration;
using VikingLib.Stats;
using VikingLib.UI.Tooltip;

namespace VikingLib.UI.Auga
{
    /// <summary>
    /// Native Auga Complex Tooltip integration for VikingLib.
    /// Handles dynamic tooltip section injection based on modifier keys.
    /// </summary>
    public static class AugaTooltipAdapter
    {
        /// <summary>
        /// Set only once registration is actually attempted, so later Init calls never add the same
        /// listeners twice.
        /// </summary>
        private static bool _initialized;

        public static void Init()
        {
            // The three early exits leave _initialized false, so a later call can still register
            // once the config is enabled and Auga is loaded.
            if (_initialized) return;
            if (!ModConfig.ModEnabled.Value || !ModConfig.CustomTooltipEnabled.Value) return;
            if (!API.IsLoaded()) return;

            // The flag is set before the three registrations. Each registration has its own
            // try/catch, so one failing does not block the others, and a failed one is not
            // retried.
            _initialized = true;

            try
            {
                // The explicit delegate casts fix the exact delegate type passed to the Auga API
                // for each method group.
                API.ComplexTooltip_AddItemTooltipCreatedListener(
                    (Action<GameObject, ItemDrop.ItemData>)OnItemTooltipCreated);
                VikingLibPlugin.Log?.LogInfo("[Auga Tooltip] Registered ComplexTooltip item creation listener.");
            }
            catch (Exception e)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Tooltip] Failed to register ComplexTooltip listener: {e.Message}");
            }

            try
            {
                API.ComplexTooltip_AddFoodTooltipCreatedListener(
                    (Action<GameObject, Player.Food>)OnFoodTooltipCreated);
                VikingLibPlugin.Log?.LogInfo("[Auga Tooltip] Registered ComplexTooltip food creation listener.");
            }
            catch (Exception e)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Tooltip] Failed to register ComplexTooltip food listener: {e.Message}");
            }

            try
            {
                // The preprocessor receives each stat label and value pair before Auga displays
                // it, and returns the pair to show instead.
                API.ComplexTooltip_AddItemStatPreprocessor(
                    (Func<ItemDrop.ItemData, string, string, Tuple<string, string>>)PreprocessItemStat);
                VikingLibPlugin.Log?.LogInfo("[Auga Tooltip] Registered ComplexTooltip stat preprocessor for practical damage.");
            }
            catch (Exception e)
            {
                VikingLibPlugin.Log?.LogWarning($"[Auga Tooltip] Failed to register stat preprocessor: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the original pair unchanged for items that are not weapons or tools, for labels
        /// it does not know, and for damage types whose previewed range is effectively zero. Only
        /// these two kinds of rows are rewritten: the ten damage-type labels and
        /// "$item_blockarmor".
        /// </summary>
        public static Tuple<string, string> PreprocessItemStat(ItemDrop.ItemData item, string label, string value)
        {
            // The block-armor branch below also sits behind this guard, so it only runs for items
            // that IsWeaponOrTool accepts.
            if (item?.m_shared == null || !TooltipEngine.IsWeaponOrTool(item))
                return new Tuple<string, string>(label, value);
            
            // Maps Auga's localization tokens for damage rows to DamageType. Any other label gives
            // null and falls through to the block-armor check.
            DamageType? modifiedDt = label switch
            {
                "$inventory_blunt" => DamageType.Blunt,
                "$inventory_slash" => DamageType.Slash,
                "$inventory_pierce" => DamageType.Pierce,
                "$inventory_chop" => DamageType.Chop,
                "$inventory_pickaxe" => DamageType.Pickaxe,
                "$inventory_fire" => DamageType.Fire,
                "$inventory_frost" => DamageType.Frost,
                "$inventory_lightning" => DamageType.Lightning,
                "$inventory_poison" => DamageType.Poison,
                "$inventory_spirit" => DamageType.Spirit,
                _ => null
            };
            
            if (modifiedDt is DamageType dt)
            {
                Player player = TooltipEngine.GetLocalPlayerSafe();
                // Damage is read at the item's own quality and world level. The tooltip's preview
                // quality is not used here.
                var damages = item.GetDamage(item.m_quality, item.m_worldLevel);
                
                // Base evaluation with step 1 evaluation (primary_1)
                DamagePipeline.EvaluatePreviewDamages(player, item, damages, item.m_shared.m_skillType, out var stepRanges, out _, out _, "primary_1");
                
                // A range counts as present if either end is above 0.01. Otherwise the method
                // falls through to the final return and keeps Auga's original value.
                if (stepRanges.TryGetValue(dt, out var range) && (range.Min > 0.01f || range.Max > 0.01f))
                {
                    string rangeStr = TooltipEngine.FormatRange(range.Min, range.Max);
                    
                    if (ModConfig.StaggerOverhaulEnabled.Value)
                    {
                        if (dt == DamageType.Slash)
                        {
                            // The bleed fraction is the configured base plus the player's
                            // SlashBleedPercent stat, or the base alone when there is no player.
                            // With 0.25 and a range of 10 to 14, the bleed range is 2.5 to 3.5
                            // before formatting.
                            float slashPercent = ModConfig.SlashBleedPercent.Value + (player != null ? CharacterStatManager.GetStat(player, CharacterStatType.SlashBleedPercent) : 0f);
                            if (slashPercent > 0.001f)
                            {
                                string bleedRange = TooltipEngine.FormatRange(range.Min * slashPercent, range.Max * slashPercent);
                                return Tuple.Create(label, $"{rangeStr} <color=#B91C1C>(+{bleedRange} Bleed)</color>");
                            }
                        }
                        else if (dt == DamageType.Blunt)
                        {
                            // The stagger range is the damage range times the weapon's stagger
                            // multiplier times the player's StaggerDamage stat. Each defaults to
                            // 1. For example, 1.5 × 1.2 = 1.8, so a blunt range of 20 to 30 gives
                            // a stagger range of 36 to 54.
                            float wMult = item.m_shared.m_attack?.m_staggerMultiplier ?? 1f;
                            float staggerStat = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.StaggerDamage) : 1f;
                            float combinedMult = wMult * staggerStat;
                            string staggerRange = TooltipEngine.FormatRange(range.Min * combinedMult, range.Max * combinedMult);
                            return Tuple.Create(label, $"{rangeStr} <color=#F59E0B>({staggerRange} Stagger)</color>");
                        }
                    }
                    
                    // Reached when the stagger overhaul is off, when the type is neither Slash nor
                    // Blunt, or when the slash bleed fraction is 0.001 or less. Only the plain
                    // range is shown.
                    return Tuple.Create(label, rangeStr);
                }
            }
            else if (label == "$item_blockarmor")
            {
                Player player = TooltipEngine.GetLocalPlayerSafe();
                // With no local player the Blocking skill factor is 0 and the stat multiplier
                // below is 1.
                float blockSkillFactor = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                float rawBlockPoise = item.GetBlockPower(item.m_quality, blockSkillFactor);
                
                float blockStat = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.BlockPowerMultiplier) : 1f;
                float adjustedBlockPoise = rawBlockPoise * blockStat;
                
                // Replaces the native block value with the stat-scaled block power, rounded to a
                // whole number.
                return Tuple.Create(label, $"{adjustedBlockPoise:0}");
            }

            return new Tuple<string, string>(label, value);
        }

        /// <summary>
        /// Called after a native Auga ComplexTooltip has finished building for an item.
        /// Injects a fixed combat-dossier section for weapons/tools directly into that
        /// tooltip instance so the entries stay within native Auga borders.
        /// </summary>
        private static void OnItemTooltipCreated(GameObject tooltipGO, ItemDrop.ItemData item)
        {
            // Handles items in a fixed order: food first, then shields, then weapons and tools.
            // Neither the food path nor the shield path checks CustomTooltipEnabled.
            if (tooltipGO == null || item?.m_shared == null) return;
            if (!ModConfig.ModEnabled.Value) return;

            if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f)
            {
                // A null food argument makes ScaleFoodDurationInAuga look up a currently eaten
                // food of the same name.
                ScaleFoodDurationInAuga(tooltipGO, item, null);
                return;
            }

            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && ModConfig.ShieldPoiseRetaliationEnabled.Value)
            {
                Player player = TooltipEngine.GetLocalPlayerSafe();
                float blockSkillFactor = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                // Block power uses the quality stored in Auga's tooltip, so an upgrade preview
                // shows the next level's value. If that quality cannot be read, the item's own
                // quality is used.
                float rawBlockPoise = item.GetBlockPower(GetPreviewQuality(FindComplexTooltip(tooltipGO), item.m_quality), blockSkillFactor);
                // The shield multiplier is asked twice: with false for block here, and with true
                // for parry below.
                float shieldMult = StaggerManager.GetShieldPoiseMultiplier(item, false);
                float blockPoise = rawBlockPoise * shieldMult;

                API.ComplexTooltip_AddDivider(tooltipGO);
                GameObject twoCol = API.ComplexTooltip_AddTwoColumnTextBox(tooltipGO);
                if (twoCol != null)
                {
                    // The Parry row is added only when the timed block bonus is above 1.01.
                    bool addParry = item.m_shared.m_timedBlockBonus > 1.01f;
                    string labels = "<color=#EAE1D9>Block Poise</color>";
                    string values = $"<color=#F59E0B>{blockPoise:0}</color>";
                    if (addParry && item.m_shared.m_timedBlockBonus > 1f)
                    {
                        float parryBonus = item.m_shared.m_timedBlockBonus;
                        float parryMult = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.ParryPoiseMultiplier) : 1f;
                        float shieldParryMult = StaggerManager.GetShieldPoiseMultiplier(item, true);
                        // Example: raw block power 40, timed bonus 2, parry stat 1 and shield
                        // parry multiplier 1.5 give a Parry Poise of 40 × 2 × 1 × 1.5 = 120.
                        float parryPoise = rawBlockPoise * parryBonus * parryMult * shieldParryMult;
                        labels += "\n<color=#EAE1D9>Parry Poise</color>";
                        values += $"\n<color=#F59E0B>{parryPoise:0}</color>";
                    }

                    // The first TMP_Text found in the two-column box is treated as the label
                    // column and the second as the value column. If there are fewer than two, the
                    // box is left as Auga created it.
                    TMPro.TMP_Text[] texts = twoCol.GetComponentsInChildren<TMPro.TMP_Text>(true);
                    if (texts.Length >= 2)
                    {
                        texts[0].text = labels;
                        texts[1].text = values;
                    }
                }
                // Shields stop here and never get the compact hint or the combat dossier.
                return;
            }

            if (!ModConfig.CustomTooltipEnabled.Value) return;
            
            bool isWeapon = TooltipEngine.IsWeaponOrTool(item);
            if (!isWeapon) return;
            
            // Check if this tooltip is showing an upgrade preview (next quality level)
            bool isUpgradePreview = GetPreviewQuality(FindComplexTooltip(tooltipGO), item.m_quality) > item.m_quality;

            bool isExpanded = TooltipEngine.IsExpanded();

            // The expanded dossier is never built for a preview. A preview goes to the compact
            // builder, which adds nothing in that case.
            if (isExpanded && !isUpgradePreview)
            {
                BuildExtendedDossier(tooltipGO, item);
            }
            else
            {
                BuildCompactCombatSection(tooltipGO, item, isUpgradePreview);
            }
        }

        /// <summary>
        /// Called for the tooltip of food that has been eaten. Passing the Food entry lets the
        /// remaining time be shown alongside the total.
        /// </summary>
        private static void OnFoodTooltipCreated(GameObject tooltipGO, Player.Food food)
        {
            if (tooltipGO == null || food?.m_item?.m_shared == null) return;
            if (!ModConfig.ModEnabled.Value) return;
            ScaleFoodDurationInAuga(tooltipGO, food.m_item, food);
        }

        private static void ScaleFoodDurationInAuga(GameObject tooltipGO, ItemDrop.ItemData item, Player.Food activeFood)
        {
            if (tooltipGO == null || item?.m_shared == null) return;
            // Items with no health, stamina or eitr value are not food and are left alone.
            if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return;

            Player player = Player.m_localPlayer;
            if (player == null || !ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return;

            float durMult = CharacterStatManager.GetStat(player, CharacterStatType.FoodDurationMultiplier);
            // When the duration multiplier is within 0.001 of 1, Auga's native text stays as it
            // is.
            if (Mathf.Abs(durMult - 1f) <= 0.001f) return;

            float baseTime = item.m_shared.m_foodBurnTime;
            float scaledTime = baseTime * durMult;

            // Example: a burn time of 1200 s with a multiplier of 1.25 gives 1500 s, which shows
            // as "25:00".
            string scaledTimeStr = TimeSpan.FromSeconds(Mathf.CeilToInt(scaledTime)).ToString("m\\:ss");

            // In that example the increase is 300 s and shows as "(+5:00)". The suffix appears
            // only for a positive increase, so a multiplier below 1 shows the shortened time with
            // no delta.
            int durationIncrease = Mathf.RoundToInt(scaledTime - baseTime);
            string durationIncreaseStr = durationIncrease > 0 
                ? $" <color=#1B9B37>(+{TimeSpan.FromSeconds(durationIncrease):m\\:ss})</color>" 
                : "";

            string labelId = "$item_food_duration";
            // A text line can match either the raw token or its localized form. When there is no
            // Localization instance, the literal "Duration" is used.
            string localizedDuration = Localization.instance != null ? Localization.instance.Localize(labelId) : "Duration";

            // Looks up an eaten food by shared item name when none was passed in. The result is
            // null if the player has not eaten this food.
            var activeF = activeFood ?? player.GetFoods()?.Find(x => x.m_item.m_shared.m_name == item.m_shared.m_name);

            // Finds the text (including inactive ones) holding the Duration label and the index of
            // that line. It then writes the new value into the same line index of a sibling text
            // under the same parent, which is treated as the value column.
            var texts = tooltipGO.GetComponentsInChildren<TMPro.TMP_Text>(true);
            foreach (var text in texts)
            {
                if (string.IsNullOrEmpty(text.text)) continue;
                if (!text.text.Contains(labelId) && !text.text.Contains(localizedDuration)) continue;

                var lines = text.text.Split('\n');
                int durationLineIndex = -1;

                for (int j = 0; j < lines.Length; j++)
                {
                    if (lines[j].Contains(labelId) || lines[j].Contains(localizedDuration))
                    {
                        durationLineIndex = j;
                        break;
                    }
                }

                if (durationLineIndex >= 0)
                {
                    var parent = text.transform.parent;
                    if (parent == null) continue;

                    // This search covers every descendant of the parent, including the label text
                    // itself, which is skipped. The first sibling with enough lines is used.
                    var siblings = parent.GetComponentsInChildren<TMPro.TMP_Text>(true);
                    foreach (var other in siblings)
                    {
                        if (other == text) continue;
                        if (string.IsNullOrEmpty(other.text)) continue;

                        var otherLines = other.text.Split('\n');
                        if (otherLines.Length > durationLineIndex)
                        {
                            if (activeF != null)
                            {
                                // The remaining time is the food's m_time scaled by the same
                                // multiplier. For example, 600 s × 1.25 shows as "12:30 / 25:00".
                                string remainingTimeStr = TimeSpan.FromSeconds(Mathf.CeilToInt(activeF.m_time * durMult)).ToString("m\\:ss");
                                otherLines[durationLineIndex] = $"{remainingTimeStr} / <color=yellow>{scaledTimeStr}</color>";
                            }
                            else
                            {
                                otherLines[durationLineIndex] = $"<color=yellow>{scaledTimeStr}</color>{durationIncreaseStr}";
                            }
                            other.text = string.Join("\n", otherLines);
                            // Stops after the first rewrite, so at most one duration line is
                            // changed.
                            return;
                        }
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  Compact Section — expand hint inside the native
        //  Auga tooltip frame.
        // ══════════════════════════════════════════════════════════════
        private static void BuildCompactCombatSection(GameObject tooltipGO, ItemDrop.ItemData item, bool isUpgradePreview = false)
        {
            // In an upgrade preview nothing is added, so the preview keeps only Auga's native
            // content.
            if (!isUpgradePreview)
            {
                API.ComplexTooltip_AddDivider(tooltipGO);

                GameObject expandHintBox = API.ComplexTooltip_AddCenteredTextBox(tooltipGO);
                if (expandHintBox != null)
                {
                    string keyLabel = TooltipEngine.GetKeyLabel(ModConfig.TooltipExpandKey.Value);
                    // The wording follows the configured expand behavior: "Press" for Toggle and
                    // "Hold" for anything else.
                    string actionLabel = ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle
                        ? "Press"
                        : "Hold";

                    API.TooltipTextBox_AddLine(expandHintBox,
                        $"<color=#888888>[{keyLabel}] {actionLabel}: Extended Combat Dossier</color>",
                        isHeader: false);
                }
            }
        }

        /// <summary>
        /// Clears Auga's native text boxes first, so the dossier replaces the stock stats. It then
        /// adds a header, a box of general stats, one titled section per attack card, and a footer
        /// hint for returning to the compact view.
        /// </summary>
        private static void BuildExtendedDossier(GameObject tooltipGO, ItemDrop.ItemData item)
        {
            API.ComplexTooltip_ClearTextBoxes(tooltipGO);

            API.ComplexTooltip_AddDivider(tooltipGO);

            GameObject headerBox = API.ComplexTooltip_AddCenteredTextBox(tooltipGO);
            if (headerBox != null)
            {
                API.TooltipTextBox_AddLine(headerBox, "<color=#FFAA00><b>EXTENDED COMBAT DOSSIER</b></color>", isHeader: false);
            }

            GameObject statsBox = API.ComplexTooltip_AddTwoColumnTextBox(tooltipGO);
            if (statsBox != null)
            {
                // Bows count as two-handed for the Type row.
                bool isTwohanded = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                   || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                                   || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

                API.TooltipTextBox_AddLine(statsBox, "Type", isTwohanded ? "$item_twohanded" : "$item_onehanded", isHeader: true);

                Player player = TooltipEngine.GetLocalPlayerSafe();
                float blockSkillFactor = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                // Uses the item's own quality. This is safe because the dossier is only built when
                // the tooltip is not an upgrade preview.
                float rawBlockPoise = item.GetBlockPower(item.m_quality, blockSkillFactor);
                float blockStat = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.BlockPowerMultiplier) : 1f;
                float blockPoise = rawBlockPoise * blockStat;

                float blockBonus = item.m_shared.m_timedBlockBonus;
                float parryStat = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.ParryMultiplier) : 1f;
                // This parry value multiplies the already stat-scaled block power by the timed
                // bonus and the ParryMultiplier stat. For example, 50 × 2 × 1 = 100. The shield
                // path uses ParryPoiseMultiplier and the shield multiplier instead.
                float parryPoise = blockPoise * blockBonus * parryStat;

                if (blockPoise > 0f)
                {
                    // Parry is shown beside block only when the timed block bonus is above 1. The
                    // whole row is skipped when block power is 0.
                    if (blockBonus > 1f)
                    {
                        API.TooltipTextBox_AddLine(statsBox, "$item_blockarmor", $"{blockPoise:0}", $"Parry: {parryPoise:0}", isHeader: true);
                    }
                    else
                    {
                        API.TooltipTextBox_AddLine(statsBox, "$item_blockarmor", $"{blockPoise:0}", isHeader: true);
                    }
                }

                if (item.m_shared.m_backstabBonus > 1f)
                {
                    // The backstab bonus is shown halved, so a bonus of 3 displays as "1.5x".
                    API.TooltipTextBox_AddLine(statsBox, "$item_backstab", $"{item.m_shared.m_backstabBonus / 2f:F1}x", isHeader: true);
                }

                if (Mathf.Abs(item.m_shared.m_movementModifier) > 0.001f)
                {
                    // The format "+0;-0" always prints a sign. A modifier of -0.05 becomes "-5%".
                    string sign = (item.m_shared.m_movementModifier * 100f).ToString("+0;-0");
                    API.TooltipTextBox_AddLine(statsBox, "$item_movement_modifier", sign + "%", isHeader: true);
                }

                if (item.m_shared.m_equipStatusEffect != null)
                {
                    API.TooltipTextBox_AddLine(statsBox, "Buff", item.m_shared.m_equipStatusEffect.m_name, isHeader: true);
                }
            }

            Player player2 = TooltipEngine.GetLocalPlayerSafe();
            // Each attack card from TooltipEngine becomes a divider, a gold title and its own
            // two-column stats box.
            var attackCards = TooltipEngine.BuildAttackCards(item, item.m_quality, item.m_worldLevel, player2);
            foreach (var card in attackCards)
            {
                API.ComplexTooltip_AddDivider(tooltipGO);

                GameObject titleBox = API.ComplexTooltip_AddCenteredTextBox(tooltipGO);
                if (titleBox != null)
                {
                    API.TooltipTextBox_AddLine(titleBox, $"<color=#FFD700><b>{card.Title}</b></color>", isHeader: false);
                }

                GameObject attackStatsBox = API.ComplexTooltip_AddTwoColumnTextBox(tooltipGO);
                if (attackStatsBox != null)
                {
                    // Damage types whose range is 0.01 or less at both ends are left out of the
                    // card.
                    foreach (var kvp in card.StepRanges.Where(k => k.Value.Min > 0.01f || k.Value.Max > 0.01f))
                    {
                        string rangeStr = TooltipEngine.FormatRange(kvp.Value.Min, kvp.Value.Max);
                        string label = TooltipEngine.GetLocalizedDamageType(kvp.Key);
                        string colorHex = TooltipEngine.GetDamageTypeColor(kvp.Key);
                        API.TooltipTextBox_AddLine(attackStatsBox, label, $"<color={colorHex}>{rangeStr}</color>", isHeader: false);

                        if (ModConfig.StaggerOverhaulEnabled.Value)
                        {
                            if (kvp.Key == DamageType.Slash)
                            {
                                float slashPercent = ModConfig.SlashBleedPercent.Value + (player2 != null ? CharacterStatManager.GetStat(player2, CharacterStatType.SlashBleedPercent) : 0f);
                                if (slashPercent > 0.001f)
                                {
                                    string bleedRange = TooltipEngine.FormatRange(kvp.Value.Min * slashPercent, kvp.Value.Max * slashPercent);
                                    API.TooltipTextBox_AddLine(attackStatsBox, "  <color=#B91C1C>Bleed</color>", $"<color=#B91C1C>+{bleedRange}</color>", isHeader: false);
                                }
                            }
                            else if (kvp.Key == DamageType.Blunt)
                            {
                                // The card's own stagger multiplier is used when above 0.01.
                                // Otherwise the native attack's multiplier is used, or 1 if there
                                // is none.
                                float wMult = card.StaggerMultiplier > 0.01f ? card.StaggerMultiplier : (card.NativeAttack?.m_staggerMultiplier ?? 1f);
                                float staggerStat = player2 != null ? CharacterStatManager.GetStat(player2, CharacterStatType.StaggerDamage) : 1f;
                                float combinedMult = wMult * staggerStat;
                                string staggerRange = TooltipEngine.FormatRange(kvp.Value.Min * combinedMult, kvp.Value.Max * combinedMult);
                                API.TooltipTextBox_AddLine(attackStatsBox, "  <color=#F59E0B>Stagger</color>", $"<color=#F59E0B>{staggerRange}</color>", isHeader: false);
                            }
                        }
                    }

                    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && card.NativeAttack != null)
                    {
                        if (card.NativeAttack.m_drawDurationMin > 0f)
                        {
                            float drawSpeed = player2 != null ? CharacterStatManager.GetStat(player2, CharacterStatType.BowDrawSpeed) : 1f;
                            // Draw time is divided by the BowDrawSpeed stat, with the divisor
                            // floored at 0.01 so a zero stat cannot divide by zero. For example,
                            // 1.0 s / 1.25 = 0.8 s.
                            float effectiveDrawTime = card.NativeAttack.m_drawDurationMin / Mathf.Max(0.01f, drawSpeed);
                            API.TooltipTextBox_AddLine(attackStatsBox, "Draw Time", $"{effectiveDrawTime:0.0}s", isHeader: false);
                        }
                        if (card.NativeAttack.m_drawStaminaDrain > 0f)
                        {
                            // Without a player, the raw drain per second is shown instead of the
                            // stat-adjusted cost.
                            float effectiveDrawStamina = player2 != null
                                ? CharacterStatManager.GetEffectiveActionCost(card.NativeAttack.m_drawStaminaDrain, player2, CharacterStatType.BowDrawStaminaEfficiency)
                                : card.NativeAttack.m_drawStaminaDrain;
                            API.TooltipTextBox_AddLine(attackStatsBox, "Hold Stamina", $"{effectiveDrawStamina:0}/s", isHeader: false);
                        }
                        if (card.NativeAttack.m_projectileVel > 0f)
                        {
                            API.TooltipTextBox_AddLine(attackStatsBox, "Velocity", $"{card.NativeAttack.m_projectileVel:0}", isHeader: false);
                        }
                    }

                    // Cleave is hidden for projectile attacks, for attacks that carry a
                    // projectile, and for bow or crossbow items, even when the card reports a
                    // cleave value.
                    bool shouldShowCleave = card.Cleave > 0.001f
                        && !(card.NativeAttack != null && (
                            card.NativeAttack.m_attackType == Attack.AttackType.Projectile
                            || card.NativeAttack.m_attackType == Attack.AttackType.TriggerProjectile
                            || card.NativeAttack.m_attackProjectile != null))
                        && !(item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                            || item.m_shared.m_skillType == Skills.SkillType.Bows
                            || item.m_shared.m_skillType == Skills.SkillType.Crossbows);

                    if (shouldShowCleave)
                    {
                        // The cleave fraction is shown as a percentage, so 0.3 displays as "30%".
                        API.TooltipTextBox_AddLine(attackStatsBox, "Cleave", $"{card.Cleave * 100f:F0}%", isHeader: false);
                    }

                    if (card.Stamina > 0.01f)
                    {
                        API.TooltipTextBox_AddLine(attackStatsBox, "$item_staminause", $"{Mathf.RoundToInt(card.Stamina)}", isHeader: true);
                    }

                    if (card.Eitr > 0.01f)
                    {
                        API.TooltipTextBox_AddLine(attackStatsBox, "$item_eitruse", $"{Mathf.RoundToInt(card.Eitr)}", isHeader: true);
                    }

                    if (card.Knockback > 0)
                    {
                        API.TooltipTextBox_AddLine(attackStatsBox, "$item_knockback", $"{card.Knockback}", isHeader: true);
                    }

                    if (!string.IsNullOrEmpty(card.OnHitStatusEffect))
                    {
                        var statusDef = StatusEffectRegistry.GetDefinition(card.OnHitStatusEffect);
                        // Falls back to the raw status-effect id when the registry has no
                        // definition or no display name for it.
                        string displayName = !string.IsNullOrEmpty(statusDef?.DisplayName) ? statusDef.DisplayName : card.OnHitStatusEffect;
                        string durationStr = $"{card.StatusEffectDuration:0.#}s";
                        API.TooltipTextBox_AddLine(attackStatsBox, "Inflicts", displayName, durationStr, isHeader: false);
                    }

                    // A trait value takes precedence over a trait description. When only a
                    // description exists, it is shown under the generic "Trait" label.
                    if (!string.IsNullOrEmpty(card.TraitValue))
                    {
                        string label = !string.IsNullOrEmpty(card.TraitLabel) ? card.TraitLabel : "Trait";
                        API.TooltipTextBox_AddLine(attackStatsBox, label, $"<color=#EAA858>{card.TraitValue}</color>", isHeader: false);
                    }
                    else if (!string.IsNullOrEmpty(card.TraitDescription))
                    {
                        API.TooltipTextBox_AddLine(attackStatsBox, "Trait", $"<color=#EAA858>{card.TraitDescription}</color>", isHeader: false);
                    }
                }
            }

            // The footer mirrors the compact hint, but tells the player how to return to the
            // compact view.
            API.ComplexTooltip_AddDivider(tooltipGO);

            GameObject footerBox = API.ComplexTooltip_AddCenteredTextBox(tooltipGO);
            if (footerBox != null)
            {
                string keyLabel = TooltipEngine.GetKeyLabel(ModConfig.TooltipExpandKey.Value);
                string actionLabel = ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle
                    ? "Press"
                    : "Hold";

                API.TooltipTextBox_AddLine(footerBox,
                    $"<color=#888888>[{keyLabel}] {actionLabel}: Compact View</color>",
                    isHeader: false);
            }
        }

        /// <summary>
        /// Matches the Auga component by type name string. It checks the root object first, then
        /// all children including inactive ones, and returns the first match or null.
        /// </summary>
        internal static MonoBehaviour FindComplexTooltip(GameObject go)
        {
            if (go == null)
                return null;

            var components = go.GetComponents<MonoBehaviour>();
            for (int i = 0; i < components.Length; i++)
            {
                var comp = components[i];
                if (comp != null && comp.GetType().Name == "ComplexTooltip")
                    return comp;
            }

            var childComponents = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < childComponents.Length; i++)
            {
                var comp = childComponents[i];
                if (comp != null && comp.GetType().Name == "ComplexTooltip")
                    return comp;
            }

            return null;
        }

        /// <summary>
        /// Reads Auga's _quality field by reflection. It returns the fallback if the tooltip or
        /// field is missing or the stored value is not a positive int.
        /// </summary>
        private static int GetPreviewQuality(MonoBehaviour complexTooltip, int fallback)
        {
            if (complexTooltip == null)
                return fallback;

            FieldInfo qualityField = complexTooltip.GetType().GetField(
                "_quality",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            if (qualityField != null)
            {
                object value = qualityField.GetValue(complexTooltip);
                if (value is int quality && quality > 0)
                    return quality;
            }

            return fallback;
        }

        /// <summary>
        /// Reads the m_tooltip field of UITooltip once. The field is later read with a null
        /// instance, so it is used as a static field.
        /// </summary>
        private static readonly FieldInfo s_activeTooltipField = AccessTools.Field(typeof(UITooltip), "m_tooltip");

        /// <summary>
        /// Acts only when a tooltip object exists and is active. It re-feeds the same item, quality
        /// and variant to Auga's SetItem, so the tooltip is rebuilt and this class's callbacks run
        /// again.
        /// </summary>
        public static void RefreshActiveTooltip()
        {
            if (s_activeTooltipField?.GetValue(null) is GameObject current && current.activeSelf)
            {
                var complexTooltip = FindComplexTooltip(current);
                if (complexTooltip != null)
                {
                    var type = complexTooltip.GetType();
                    var itemField = type.GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var qualityField = type.GetField("_quality", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var variantField = type.GetField("_variant", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var originalTooltipField = type.GetField("_originalTooltip", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                    var item = itemField?.GetValue(complexTooltip) as ItemDrop.ItemData;
                    // A quality or variant field that is missing becomes -1 before being passed to
                    // SetItem.
                    int quality = qualityField != null ? (int)qualityField.GetValue(complexTooltip) : -1;
                    int variant = variantField != null ? (int)variantField.GetValue(complexTooltip) : -1;

                    if (item != null)
                    {
                        // Clears _item and _originalTooltip on the component before SetItem is
                        // called again with the saved values.
                        itemField?.SetValue(complexTooltip, null);
                        originalTooltipField?.SetValue(complexTooltip, null);
                        var setItem = type.GetMethod("SetItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int) }, null);
                        if (setItem != null)
                        {
                            setItem.Invoke(complexTooltip, new object[] { item, quality, variant });
                            return;
                        }
                    }

                    // Falls back to Regenerate when no item was stored or no matching SetItem
                    // overload was found.
                    var regenerate = type.GetMethod("Regenerate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    regenerate?.Invoke(complexTooltip, null);
                }
            }
        }
    }
}
