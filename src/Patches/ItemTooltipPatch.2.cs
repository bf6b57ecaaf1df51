/*
 * Replaces and extends Valheim item tooltips, and keeps the expandable view in sync with a hotkey.
 * The GetTooltip prefix stores an ItemTooltipContext for the item being described. It then either
 * builds the whole text through TooltipEngine for weapons and tools, or lets vanilla run. While
 * that static context is set, the DamageTypes tooltip prefix can read it. The GetTooltip postfix
 * clears the context, rewrites the food duration line and appends shield poise figures. The
 * InventoryGui Update postfix forces visible tooltips to rebuild when the expand key changes
 * state, and the Hide postfix resets the toggle.
 */
using HarmonyLib;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Combat.Stagger;
using VikingLib.Stats;
using VikingLib.UI.Auga;
using VikingLib.UI.Tooltip;

namespace VikingLib.Patches
{
    /// <summary>
    /// Intercepts Valheim's dynamic item tooltips to replace them with the custom TooltipEngine output.
    /// Also implements expandable tooltips that dynamically update via KeyCode while hovering.
    /// </summary>
    [HarmonyPatch]
    public static class ItemTooltipPatch
    {
        /// <summary>
        /// Prefix for ItemData.GetTooltip. This is called every frame when hovering over an item if the UITooltip dynamically updates.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPrefix]
        public static bool PrefixGetTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending, ref string __result)
        {
            // When the mod or custom tooltips are off, or the item is null, no context is stored
            // and vanilla runs unchanged.
            if (ModConfig.ModEnabled.Value && ModConfig.CustomTooltipEnabled.Value && item != null)
            {
                // The context is set before the Auga check, so it is in place even when the
                // original method still runs and builds damage text.
                ItemTooltipContext.Current = new ItemTooltipContext(item, qualityLevel, crafting, worldLevel, Player.m_localPlayer);

                // With Auga loaded, vanilla always builds the text, even for weapons, while the
                // stored context stays available to the damage tooltip prefix.
                if (Auga.API.IsLoaded())
                {
                    return true;
                }
                    
                // Only weapons and tools get a full replacement; all other items fall through to
                // vanilla with the context still set.
                if (TooltipEngine.IsWeaponOrTool(item))
                {
                    __result = TooltipEngine.FormatFullTooltip(item, qualityLevel, crafting, worldLevel);
                    return false; // Skip original method since we just formatted it entirely
                }
            }
            return true;
        }

        /// <summary>
        /// Postfix for ItemData.GetTooltip - Resets context and handles additional details like food duration and parry bonus.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        [HarmonyPostfix]
        public static void PostfixGetTooltip(ItemDrop.ItemData item, ref string __result)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so the context set
            // in the prefix is cleared on every path.
            ItemTooltipContext.Current = null; // Clean up context

            // 1. Intercept Food Duration and apply multipliers dynamically to the tooltip
            if (item?.m_shared != null && (item.m_shared.m_food > 0 || item.m_shared.m_foodStamina > 0 || item.m_shared.m_foodEitr > 0))
            {
                Player player = Player.m_localPlayer;
                // Food items are rewritten only when character stats are enabled and vanilla
                // produced some text.
                if (player != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value && !string.IsNullOrEmpty(__result))
                {
                    float duration = CharacterStatManager.GetStat(player, CharacterStatType.FoodDurationMultiplier);
                    // A multiplier within 0.001 of 1 leaves the tooltip untouched.
                    if (Mathf.Abs(duration - 1.0f) > 0.001f)
                    {
                        float originalDuration = item.m_shared.m_foodBurnTime;
                        // Example: a burn time of 1800 s with multiplier 1.5 gives 2700 s, and a
                        // bonus of 900 s is shown in green.
                        float newDuration = originalDuration * duration;
                        string originalDurationString = ItemDrop.ItemData.GetDurationString(originalDuration);
                        string newDurationString = ItemDrop.ItemData.GetDurationString(newDuration);
                        
                        // These strings must match vanilla's duration line character for
                        // character, orange colour tag included, or the replacement finds nothing.
                        string originalFmt = "$item_food_duration: <color=orange>" + originalDurationString + "</color>";
                        string newFmt = "$item_food_duration: <color=yellow>" + newDurationString + "</color>";

                        // A bonus suffix appears only for increases; a shorter duration is shown
                        // in yellow with no suffix.
                        if (duration > 1.0f)
                        {
                            string bonusString = ItemDrop.ItemData.GetDurationString(newDuration - originalDuration);
                            newFmt += " (<color=#1B9B37>+" + bonusString + "</color>)";
                        }
                        
                        // The unlocalized token form is tried first; if the text already holds the
                        // localized label, the fallback below builds that form instead.
                        if (__result.Contains(originalFmt))
                        {
                            __result = __result.Replace(originalFmt, newFmt);
                        }
                        else 
                        {
                            // Fallback if not localized
                            string fallbackOriginalFmt = (Localization.instance != null ? Localization.instance.Localize("$item_food_duration") : "Duration") + ": <color=orange>" + originalDurationString + "</color>";
                            // With no Localization instance, the literal label "Duration" is used
                            // for matching.
                            string fallbackNewFmt = (Localization.instance != null ? Localization.instance.Localize("$item_food_duration") : "Duration") + ": <color=yellow>" + newDurationString + "</color>";
                            
                            if (duration > 1.0f)
                            {
                                string bonusString = ItemDrop.ItemData.GetDurationString(newDuration - originalDuration);
                                fallbackNewFmt += " (<color=#1B9B37>+" + bonusString + "</color>)";
                            }
                            
                            // If neither form is found, Replace leaves the text unchanged.
                            __result = __result.Replace(fallbackOriginalFmt, fallbackNewFmt);
                        }
                    }
                }
            }

            // 2. Append Shield Poise and Parry block poise to shields
            if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                // Poise lines are appended to every shield tooltip while shield poise retaliation
                // is enabled, whatever the item quality.
                if (ModConfig.ModEnabled.Value && ModConfig.ShieldPoiseRetaliationEnabled.Value && !string.IsNullOrEmpty(__result))
                {
                    Player player = Player.m_localPlayer;
                    // With no local player, the Blocking skill factor counts as 0, so the block
                    // power below ignores skill.
                    float skillFactor = player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                    
                    // Block power is taken at the item's own quality, not at the qualityLevel the
                    // tooltip was asked for.
                    float baseBlockArmor = item.GetBlockPower(item.m_quality, skillFactor);
                    
                    // Normal Block Poise
                    float blockPoiseMult = StaggerManager.GetShieldPoiseMultiplier(item, isParry: false);
                    float normalBlockPoise = baseBlockArmor * blockPoiseMult;
                    
                    // A timed block bonus of 1.01 or less counts as no parry, so the parry line
                    // needs a bonus above 1.01.
                    bool timingDisabled = item.m_shared.m_timedBlockBonus <= 1.01f;
                    string appendage = $"\n$item_blockarmor (poise): <color=#F59E0B>{normalBlockPoise:0}</color>";
                    
                    if (!timingDisabled && item.m_shared.m_timedBlockBonus > 1f)
                    {
                        // Parry Block Poise
                        float parryMult = item.m_shared.m_timedBlockBonus;
                        // Example: base block 40, timed bonus 2, parry stat 1.2 and shield parry
                        // multiplier 1.5 give 40 × 2 × 1.2 × 1.5 = 144 parry poise.
                        float parryPoiseMult = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.ParryPoiseMultiplier) : 1.0f;
                        float parryPoiseMult2 = StaggerManager.GetShieldPoiseMultiplier(item, isParry: true);
                        
                        float parryBlockPoise = baseBlockArmor * parryMult * parryPoiseMult * parryPoiseMult2;
                        
                        appendage += $"\n$item_parrybonus (poise): <color=#F59E0B>{parryBlockPoise:0}</color>";
                    }
                    
                    // Both poise lines go at the end of the tooltip, rounded to whole numbers by
                    // the "0" format.
                    __result += appendage;
                }
            }
        }

        /// <summary>
        /// Intercepts Valheim's native DamageTypes tooltip and replaces it with the custom TooltipEngine breakdown.
        /// </summary>
        [HarmonyPatch(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.GetTooltipString), typeof(Skills.SkillType))]
        [HarmonyPrefix]
        public static bool PrefixDamageGetTooltipString(HitData.DamageTypes __instance, Skills.SkillType skillType, ref string __result)
        {
            // With the mod or custom tooltips off, vanilla builds the damage text.
            if (!ModConfig.ModEnabled.Value || !ModConfig.CustomTooltipEnabled.Value)
            {
                return true;
            }

            // Current is null when this runs outside a GetTooltip call, and it is passed to
            // FormatDamageTooltip as it is.
            __result = TooltipEngine.FormatDamageTooltip(ItemTooltipContext.Current, __instance, skillType);
            return false; // Skip original Valheim tooltip generation
        }

        /// <summary>
        /// Force refreshes the tooltip if the hotkey state changes.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPostfix]
        public static void PostfixInventoryGuiUpdate(InventoryGui __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.CustomTooltipEnabled.Value)
            {
                return;
            }

            KeyCode key = ModConfig.TooltipExpandKey.Value;
            // When the configured key is either Shift, both Shift keys count, so pressing the
            // other one still works.
            bool isModifier = key == KeyCode.LeftShift || key == KeyCode.RightShift;
            bool stateChanged = false;

            // We check GetKeyDown and GetKeyUp. Also accommodate windows L/R shift mapping (if config is KeyCode.LeftShift, accommodate RightShift too)
            if (Input.GetKeyDown(key) || (isModifier && (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift))))
            {
                // In Toggle mode, the stored flag flips only on key down; a release is ignored.
                if (ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle)
                {
                    ModConfig.IsTooltipToggleActive = !ModConfig.IsTooltipToggleActive;
                }
                stateChanged = true;
            }
            else if (Input.GetKeyUp(key) || (isModifier && (Input.GetKeyUp(KeyCode.LeftShift) || Input.GetKeyUp(KeyCode.RightShift))))
            {
                // In Hold mode, both press and release trigger a refresh, and the flag itself is
                // not changed here.
                if (ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Hold)
                {
                    stateChanged = true;
                }
            }

            // Refreshing only when the state changes keeps grid rebuilds and reflection calls out
            // of frames where nothing happened.
            if (stateChanged && Player.m_localPlayer != null)
            {
                // Update hover elements to refresh the tooltip text instantly
                if (__instance.m_playerGrid != null)
                {
                    // The player grid is rebuilt from the local player's inventory so its elements
                    // pick up the new expand state.
                    __instance.m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
                }
                // The container grid is rebuilt only while a container is open, using the
                // inventory it already shows.
                if (__instance.ContainerGrid != null && __instance.IsContainerOpen())
                {
                    __instance.ContainerGrid.UpdateInventory(__instance.ContainerGrid.GetInventory(), Player.m_localPlayer, null);
                }
                
                // If Auga tooltips are active, ask Auga to explicitly refresh the current tooltip
                if (Auga.API.IsLoaded())
                {
                    // With Auga loaded, refreshing is left to the adapter and the vanilla
                    // UITooltip path below is skipped.
                    AugaTooltipAdapter.RefreshActiveTooltip();
                }
                else
                {
                    // m_current is read by reflection as a static field; if the field or its value
                    // is missing, nothing is refreshed.
                    var cached = AccessTools.Field(typeof(UITooltip), "m_current")?.GetValue(null) as UITooltip;
                    if (cached != null)
                    {
                        // UpdateTextElements is invoked on the current tooltip so its shown text
                        // is rebuilt at once.
                        AccessTools.Method(typeof(UITooltip), "UpdateTextElements")?.Invoke(cached, null);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        public static void PostfixInventoryGuiHide()
        {
            // Closing the inventory turns the toggle off, so the next time it opens, tooltips
            // start collapsed in Toggle mode.
            ModConfig.IsTooltipToggleActive = false;
        }
    }
}
