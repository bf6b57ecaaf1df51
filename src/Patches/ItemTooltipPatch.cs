/*
 * Harmony patches that change item tooltips, movement speeds and native damage mitigation. The
 * item GetTooltip prefix stores an ItemTooltipContext in a shared static, and the damage
 * GetTooltipString prefix reads it back while the tooltip is being built. The GetTooltip postfix
 * then clears that context, rewrites food stat and duration lines, and appends shield poise lines.
 * Inventory GUI patches redraw the open tooltip when the expand key changes state, and reset the
 * toggle when the GUI hides. The locomotion patches return CharacterStatManager values in place of
 * the game's speed values, and the mitigation patches skip native resistance and armor while
 * DamagePipeline is active.
 */
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Stats;
using VikingLib.Combat.Stagger;

namespace VikingLib.Patches
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's PatchAll scan this class for the
    /// method-level patches.
    /// </summary>
    [HarmonyPatch]
    public static class ItemTooltipPatch
    {
        /// <summary>
        /// Intercepts ItemData.GetTooltip to:
        ///   * set ItemTooltipContext.Current so damage/armor patches can read item quality/equipped state.
        ///   * on weapons and tools only, replace the vanilla output entirely with our custom layout.
        ///     Other items keep vanilla lines.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPrefix]
        public static bool PrefixGetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending, ref string __result)
        {
            // The context is set only when both toggles are on and the item exists. In any other
            // case the original runs and ItemTooltipContext.Current keeps whatever value it had,
            // which is null after an earlier postfix has run.
            if (ModConfig.ModEnabled.Value && ModConfig.CustomTooltipEnabled.Value && item != null)
            {
                // Set up the tooltip context for all items (for food, block, etc.)
                UI.Tooltip.ItemTooltipContext.Current = new UI.Tooltip.ItemTooltipContext(item, qualityLevel, crafting, worldLevel, Player.m_localPlayer);

                // Let Auga (or another external tooltip manager) build the tooltip;
                // our ItemData.GetTooltip postfix will modify the result afterwards,
                // so both Auga and our extras appear in the right order.
                if (Auga.API.IsLoaded())
                    return true;

                // Only weapons and tools get the custom layout; every other item falls through to
                // the original method. The context set above still applies to them.
                if (UI.Tooltip.TooltipEngine.IsWeaponOrTool(item))
                {
                    // Returning false skips the original GetTooltip. Harmony still runs postfixes
                    // for a skipped original, so PostfixGetTooltip still clears the context and
                    // adds food and shield lines to this result.
                    __result = UI.Tooltip.TooltipEngine.FormatFullTooltip(item, qualityLevel, crafting, worldLevel);
                    return false;
                }
            }
            // Returning true lets the original GetTooltip build the text. Any nested
            // DamageTypes.GetTooltipString call then sees the context set above.
            return true;
        }

        /// <summary>
        /// After ItemData.GetTooltip has returned (for any item type), clear the tooltip context,
        /// adjust food stat lines and duration for items with food stats, and append
        /// poise lines for shields.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        [HarmonyPostfix]
        public static void PostfixGetTooltip(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            // Always clear the tooltip context
            UI.Tooltip.ItemTooltipContext.Current = null;

            // Handle food modifications if the item has food stats.
            // This must run regardless of custom tooltip toggle state.
            if (item != null && item.m_shared != null && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f))
            {
                // Food lines are only rewritten when at least one modifier is registered;
                // otherwise the vanilla values already match.
                if (ModConfig.ModEnabled.Value && Stats.FoodModifierRegistry.HasModifiers)
                {
                    if (!string.IsNullOrEmpty(__result))
                    {
                        // The out values are the modified stats. ReplaceFoodStatLine receives them
                        // as modifiedValue, and the m_shared fields as the vanilla values to
                        // search for.
                        Stats.FoodModifierRegistry.EvaluateBaseValues(item, out float healthBase, out float staminaBase, out float eitrBase, out float regenBase);

                        // Replace vanilla food stat lines with modified values
                        ReplaceFoodStatLine(ref __result, "$item_food_health", "#ff8080ff", item.m_shared.m_food, healthBase, "");
                        // Each stat is matched with the same colour tag the vanilla line uses,
                        // because the whole line, colour included, is found by exact string match.
                        ReplaceFoodStatLine(ref __result, "$item_food_stamina", "#ffff80ff", item.m_shared.m_foodStamina, staminaBase, "");
                        ReplaceFoodStatLine(ref __result, "$item_food_eitr", "#9090ffff", item.m_shared.m_foodEitr, eitrBase, "");
                        // Regen lines end in " hp/tick", so the suffix must be part of both the
                        // search and replacement strings.
                        ReplaceFoodStatLine(ref __result, "$item_food_regen", "orange", item.m_shared.m_foodRegen, regenBase, " hp/tick");
                    }
                }

                // Modify Duration if character stat is active
                Player player = Player.m_localPlayer;
                if (player != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value && !string.IsNullOrEmpty(__result))
                {
                    // The multiplier counts as active only when it differs from 1 by more than
                    // 0.001. For example, 1.0005 leaves the line untouched.
                    float durationMult = CharacterStatManager.GetStat(player, CharacterStatType.FoodDurationMultiplier);
                    if (Mathf.Abs(durationMult - 1.0f) > 0.001f)
                    {
                        float vBurnTime = item.m_shared.m_foodBurnTime;
                        // Example: a burn time of 1800 with a multiplier of 1.5 gives 2700, and
                        // the difference appended below is 900.
                        float modBurnTime = vBurnTime * durationMult;

                        string vBurnStr = ItemDrop.ItemData.GetDurationString(vBurnTime);
                        string modBurnStr = ItemDrop.ItemData.GetDurationString(modBurnTime);

                        // The search string must match the vanilla duration line exactly,
                        // including the orange colour tag. The replacement recolours the value
                        // yellow.
                        string vanillaDurLine = $"$item_food_duration: <color=orange>{vBurnStr}</color>";
                        string modDurLine = $"$item_food_duration: <color=yellow>{modBurnStr}</color>";
                        // Only increases get a green "+difference" suffix; a multiplier below 1
                        // just shows the shorter duration.
                        if (durationMult > 1f)
                        {
                            string diffStr = ItemDrop.ItemData.GetDurationString(modBurnTime - vBurnTime);
                            modDurLine += $" (<color=#1B9B37>+{diffStr}</color>)";
                        }

                        // The raw token is tried first, for text that is not yet localized. The
                        // localized label is the fallback.
                        if (__result.Contains(vanillaDurLine))
                        {
                            __result = __result.Replace(vanillaDurLine, modDurLine);
                        }
                        else
                        {
                            // Fallback for localized tooltips
                            string locDur = Localization.instance != null ? Localization.instance.Localize("$item_food_duration") : "Duration";
                            string vanillaLocLine = $"{locDur}: <color=orange>{vBurnStr}</color>";
                            string modLocLine = $"{locDur}: <color=yellow>{modBurnStr}</color>";
                            if (durationMult > 1f)
                            {
                                string diffStr = ItemDrop.ItemData.GetDurationString(modBurnTime - vBurnTime);
                                modLocLine += $" (<color=#1B9B37>+{diffStr}</color>)";
                            }
                            // If neither form is found, Replace leaves the tooltip unchanged.
                            __result = __result.Replace(vanillaLocLine, modLocLine);
                        }
                    }
                }
            }

            // Shield blocking poise display + parry poise bonus line
            if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield &&
                ModConfig.ModEnabled.Value && ModConfig.ShieldPoiseRetaliationEnabled.Value && !string.IsNullOrEmpty(__result))
            {
                // Shield poise lines are added to whatever text exists by now, whether the
                // original built it or another tooltip manager changed it.
                Player player = Player.m_localPlayer;
                // With no local player, the skill factor is 0, so the line shows block power with
                // no skill bonus.
                float blockSkill = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                // Block power is taken at the quality the tooltip shows, which can differ from the
                // item's current quality.
                float poiseBlocking = item.GetBlockPower(qualityLevel, blockSkill);
                // Passing false asks for the normal-block multiplier; the parry line below passes
                // true.
                float shieldPoiseMult = StaggerManager.GetShieldPoiseMultiplier(item, false);
                float poisePerBlock = poiseBlocking * shieldPoiseMult;

                // The parry line is shown only when the timed block bonus is above 1.01.
                bool hasParryWindow = item.m_shared.m_timedBlockBonus > 1.01f;

                // Append a line showing the poise dealt per block.
                string poiseLine = string.Format("\n$item_blockarmor (poise): <color=#F59E0B>{0:0}</color>",
                    poisePerBlock);

                // Add parry poise bonus line if parry window exists
                if (hasParryWindow && item.m_shared.m_timedBlockBonus > 1f)
                {
                    float parryMultiplier = item.m_shared.m_timedBlockBonus;
                    float charPoiseMult = player != null
                        ? CharacterStatManager.GetStat(player, CharacterStatType.ParryPoiseMultiplier)
                        : 1f;
                    float parryShieldMult = StaggerManager.GetShieldPoiseMultiplier(item, true);
                    // Example: block power 40, timed bonus 1.5, character multiplier 1 and parry
                    // shield multiplier 1.2 give 40 × 1.5 × 1 × 1.2 = 72.
                    float parryPoise = poiseBlocking * parryMultiplier * charPoiseMult * parryShieldMult;

                    // The "{0:0}" format rounds poise to a whole number.
                    poiseLine += string.Format("\n$item_parrybonus (poise): <color=#F59E0B>{0:0}</color>",
                        parryPoise);
                }

                // The poise lines always go at the very end of the tooltip, after all vanilla and
                // food lines.
                __result += poiseLine;
            }
        }

        /// <summary>
        /// Replaces HitData.DamageTypes.GetTooltipString.
        /// Delegates to TooltipEngine for all formatting logic.
        /// </summary>
        [HarmonyPatch(typeof(HitData.DamageTypes), "GetTooltipString", new Type[] { typeof(Skills.SkillType) })]
        [HarmonyPrefix]
        public static bool PrefixDamageGetTooltipString(
            HitData.DamageTypes __instance,
            Skills.SkillType skillType,
            ref string __result)
        {
            // With either toggle off, the original damage text is used, even when a context was
            // set.
            if (!ModConfig.ModEnabled.Value || !ModConfig.CustomTooltipEnabled.Value)
                return true;

            // Current is non-null only inside an enabled GetTooltip call. Damage text requested
            // anywhere else passes null to the engine.
            __result = UI.Tooltip.TooltipEngine.FormatDamageTooltip(
                UI.Tooltip.ItemTooltipContext.Current, __instance, skillType);
            return false;
        }

        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        public static void PostfixInventoryGuiUpdate(InventoryGui __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.CustomTooltipEnabled.Value)
                return;

            UnityEngine.KeyCode expandKey = ModConfig.TooltipExpandKey.Value;
            // When either Shift key is the expand key, presses and releases of both Shift keys
            // count.
            bool isCombo = (expandKey == UnityEngine.KeyCode.LeftShift || expandKey == UnityEngine.KeyCode.RightShift);

            bool updateRequired = false;

            // A key press always forces a refresh. In Toggle mode it also flips the shared toggle
            // flag.
            if (UnityEngine.Input.GetKeyDown(expandKey) || (isCombo && (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightShift))))
            {
                if (ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle)
                {
                    // IsTooltipToggleActive persists across frames until pressed again or reset by
                    // PostfixInventoryGuiHide.
                    ModConfig.IsTooltipToggleActive = !ModConfig.IsTooltipToggleActive;
                }
                updateRequired = true;
            }
            else if (UnityEngine.Input.GetKeyUp(expandKey) || (isCombo && (UnityEngine.Input.GetKeyUp(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKeyUp(UnityEngine.KeyCode.RightShift))))
            {
                // A release only matters in Hold mode; in Toggle mode the state changed on the
                // press.
                if (ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Hold)
                {
                    updateRequired = true;
                }
            }

            // Redrawing is done only on the frame the key state changes, not every Update.
            if (updateRequired)
            {
                // Nothing is redrawn without a local player, because both grids are filled from
                // that player.
                if (Player.m_localPlayer != null)
                {
                    // Refresh the grids and tooltips if visible
                    if (__instance.m_playerGrid != null)
                    {
                        // The player grid is refreshed with the same inventory and player, so its
                        // contents are redrawn under the new expand state.
                        __instance.m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
                    }
                    // The container grid is refreshed only while a container is actually open.
                    if (__instance.ContainerGrid != null && __instance.IsContainerOpen())
                    {
                        __instance.ContainerGrid.UpdateInventory(__instance.ContainerGrid.GetInventory(), Player.m_localPlayer, null);
                    }

                    // If Auga is loaded, let Auga manage the tooltip refresh.
                    if (Auga.API.IsLoaded())
                    {
                        // When the external tooltip API reports it is loaded, redrawing goes
                        // through the adapter instead of the game's tooltip object.
                        UI.Auga.AugaTooltipAdapter.RefreshActiveTooltip();
                    }
                    else
                    {
                        // Refresh active tooltip if any
                        var currentTooltipField = AccessTools.Field(typeof(UITooltip), "m_current");
                        // m_current is read as a static field through reflection. If the field is
                        // not found, or holds nothing, no tooltip is redrawn.
                        UITooltip currentTooltip = currentTooltipField != null ? currentTooltipField.GetValue(null) as UITooltip : null;
                        if (currentTooltip != null)
                        {
                            // UpdateTextElements is found and invoked by reflection with no
                            // arguments; if the method is not found, the null-conditional call
                            // does nothing.
                            var updateMethod = AccessTools.Method(typeof(UITooltip), "UpdateTextElements");
                            updateMethod?.Invoke(currentTooltip, null);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        public static void PostfixInventoryGuiHide()
        {
            // Hiding the inventory clears the toggle, so the next opening starts collapsed.
            ModConfig.IsTooltipToggleActive = false;
        }

        /// <summary>
        /// Replaces a single food stat line in the tooltip string.
        /// The vanillaValue comes from ItemData.m_shared.
        /// Formats the modified value with FormatFoodValue.
        /// Skips replacement if values are nearly identical to avoid unnecessary changes.
        /// </summary>
        private static void ReplaceFoodStatLine(ref string tooltip, string token, string colorTag,
            float vanillaValue, float modifiedValue, string suffix = "")
        {
            // A stat the food does not give (zero or negative) has no vanilla line to replace.
            if (vanillaValue <= 0f) return;
            // Don't modify if values are nearly identical (floating point noise < 0.01)
            if (Mathf.Abs(modifiedValue - vanillaValue) <= 0.01f) return;

            // Only the new value is reformatted. The vanilla value below keeps default float
            // formatting, because that is what the search must match: for example, 20 prints as
            // "20".
            string modVal = FormatFoodValue(modifiedValue);
            // The whole line, token, colour tag, value and suffix, must match exactly; any
            // difference in formatting means no replacement.
            string vanillaLine = $"{token}: <color={colorTag}>{vanillaValue}{suffix}</color>";
            string modLine = $"{token}: <color={colorTag}>{modVal}{suffix}</color>";

            if (tooltip.Contains(vanillaLine))
            {
                tooltip = tooltip.Replace(vanillaLine, modLine);
            }
            else
            {
                // Try localized label if token didn't match directly (e.g. non-English clients)
                if (Localization.instance != null)
                {
                    // This fallback is for text whose token was already turned into the client's
                    // language; if the localized line is also absent, the tooltip stays as it was.
                    string label = Localization.instance.Localize(token);
                    string locVanLine = $"{label}: <color={colorTag}>{vanillaValue}{suffix}</color>";
                    string locModLine = $"{label}: <color={colorTag}>{modVal}{suffix}</color>";
                    if (tooltip.Contains(locVanLine))
                    {
                        tooltip = tooltip.Replace(locVanLine, locModLine);
                    }
                }
            }
        }

        /// <summary>
        /// Formats a food stat value: as a whole number when within 0.05 of one,
        /// otherwise with 1 decimal place (e.g. 10.5 → "10.5", 11.0 → "11").
        /// </summary>
        internal static string FormatFoodValue(float value)
        {
            // Example: 10.97 rounds to 11, the gap of 0.03 is under 0.05, so it returns "11". For
            // 10.5 the gap is 0.5, so it returns "10.5".
            float rounded = Mathf.Round(value);
            if (Mathf.Abs(value - rounded) < 0.05f)
                return rounded.ToString("0");
            return value.ToString("0.0");
        }
    }

    /// <summary>
    /// Movement speed patches. While the mod and character stats are on, jog, run, crouch, walk and
    /// swim speeds come from character stats instead of the game's values.
    /// </summary>
    [HarmonyPatch]
    public static class LocomotionSpeedPatch
    {
        /// <summary>
        /// Each speed prefix follows the same rule: with both toggles on it returns the stat value
        /// and skips the original; otherwise the original runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        [HarmonyPrefix]
        public static bool PrefixCharacterGetJogSpeedFactor(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return true;
            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.JogSpeed);
            return false;
        }

        /// <summary>
        /// This mirrors the Character prefix for the Player declaration, with the same JogSpeed
        /// stat.
        /// </summary>
        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        [HarmonyPrefix]
        public static bool PrefixPlayerGetJogSpeedFactor(Player __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return true;
            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.JogSpeed);
            return false;
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        [HarmonyPrefix]
        public static bool PrefixCharacterGetRunSpeedFactor(Character __instance, ref float __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return true;
            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.RunSpeed);
            return false;
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        [HarmonyPrefix]
        public static bool PrefixPlayerGetRunSpeedFactor(Player __instance, ref float __result)
        {
            // When this scaling flag is off and the mod or stats are disabled, the original is
            // still skipped. The result becomes 1 + equipment modifier × 1.5; for example, a
            // modifier of -0.05 gives 0.925.
            if (!SkillSystem.VanillaSkillIntegration.EnableLocomotionSpeedScaling) {
                if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
                {
                    __result = 1f * (1f + __instance.GetEquipmentMovementModifier() * 1.5f);
                    return false;
                }
            }
            // In every other case this behaves like the Character run-speed prefix.
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value) return true;
            __result = CharacterStatManager.GetStat(__instance, CharacterStatType.RunSpeed);
            return false;
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyTranspiler]
        public static System.Collections.Generic.IEnumerable<CodeInstruction> TranspileUpdateWalking(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // The transpiler swaps the first ldfld of each speed field for a static call. The call
            // takes the Character that ldfld would have consumed and returns a float, so the stack
            // stays the same.
            var matcher = new CodeMatcher(instructions);
            matcher.MatchForward(false,
                new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Character), "m_crouchSpeed"))
            );
            // If the crouch field load is not found, that load stays unpatched.
            if (matcher.IsValid)
            {
                matcher.Set(OpCodes.Call, AccessTools.Method(typeof(LocomotionSpeedPatch), nameof(GetCrouchSpeed)));
            }
            // The first loads of m_walkSpeed and m_swimSpeed become GetWalkSpeed and GetSwimSpeed the same way.
            foreach (var (field, getter) in new[] { ("m_walkSpeed", nameof(GetWalkSpeed)), ("m_swimSpeed", nameof(GetSwimSpeed)) })
            {
                // Start() rewinds the matcher, so each field search scans from the first
                // instruction. Only its first load is replaced.
                matcher.Start().MatchForward(false, new CodeMatch(OpCodes.Ldfld, AccessTools.Field(typeof(Character), field)));
                if (matcher.IsValid)
                {
                    // Set replaces the opcode and operand in place, so the instruction count and
                    // any branch targets are unchanged.
                    matcher.Set(OpCodes.Call, AccessTools.Method(typeof(LocomotionSpeedPatch), getter));
                }
            }
            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// With the toggles off these getters return the raw field, so the patched IL then behaves
        /// like the original.
        /// </summary>
        public static float GetCrouchSpeed(Character character)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value)
            {
                return character.m_crouchSpeed;
            }
            return CharacterStatManager.GetStat(character, CharacterStatType.CrouchSpeed);
        }

        public static float GetWalkSpeed(Character character) =>
            !ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value ? character.m_walkSpeed : CharacterStatManager.GetStat(character, CharacterStatType.WalkSpeed);

        public static float GetSwimSpeed(Character character) =>
            !ModConfig.ModEnabled.Value || !ModConfig.EnableCharacterStats.Value ? character.m_swimSpeed : CharacterStatManager.GetStat(character, CharacterStatType.SwimSpeed);

        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        [HarmonyPrefix]
        public static bool PrefixApplyStatusEffectSpeedMods()
        {
            // With character stats on, status-effect speed modifiers are skipped entirely; speed
            // then comes from the stat values above.
            if (ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value) return false;
            return true;
        }
    }

    [HarmonyPatch]
    public static class NativeMitigationBypassPatch
    {
        [HarmonyPatch(typeof(HitData), "ApplyResistance")]
        [HarmonyPrefix]
        public static bool PrefixApplyResistance(ref HitData.DamageModifier significantModifier)
        {
            // While the pipeline is active, native resistance is skipped. The reported modifier is
            // taken from the pipeline's current value, and the damage numbers are left as they
            // are.
            if (Combat.DamagePipeline.IsActive)
            {
                significantModifier = Combat.DamagePipeline.CurrentSignificantModifier;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(HitData), "ApplyArmor")]
        [HarmonyPrefix]
        public static bool PrefixApplyArmor(float ac)
        {
            // Armor is also left out while the pipeline runs; outside it, native armor applies
            // normally.
            if (Combat.DamagePipeline.IsActive)
            {
                // Skip native armor application while our damage pipeline is active
                return false;
            }
            return true;
        }
    }
}
