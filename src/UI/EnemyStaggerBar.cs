/*
 * Adds a thin amber stagger bar under each enemy's HUD health bar by cloning that health bar, and
 * keeps it in step with the stagger system every frame. The ShowHud postfix creates one bar per
 * character and stores it in a shared map. The UpdateHuds postfix walks that map to show, hide,
 * fill and colour each bar. The RemoveCharacterHud postfix drops entries from the map. Private HUD
 * fields are read through reflection, which EnsureReflected resolves lazily before any bar is
 * built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using VikingLib.Combat.Stagger;
using VikingLib.Configuration;

namespace VikingLib.UI
{
    [HarmonyPatch]
    public static class EnemyStaggerBar
    {
        /// <summary>
        /// Holds one cloned bar per character, so repeated ShowHud calls reuse a bar instead of
        /// cloning again; it is filled only by ShowHudPostfix.
        /// </summary>
        private static readonly Dictionary<Character, GuiBar> _bars = new Dictionary<Character, GuiBar>();
        
        private static readonly Color AmberColor = new Color(0.96f, 0.62f, 0.04f); // Amber/Gold

        /// <summary>
        /// RestoreBossName checks for this exact suffix, so it must match the text appended during
        /// a stagger.
        /// </summary>
        private const string StaggeredTag = " <color=#F59E0B>[STAGGERED]</color>";

        private static FieldInfo _mHudsField;
        private static FieldInfo _mHealthFastField;
        private static FieldInfo _mNameField;

        /// <summary>
        /// Lookups are cached and retried on every call until found; the result only requires the
        /// huds map and health bar field, so a missing name field just disables the boss name tag.
        /// </summary>
        private static bool EnsureReflected()
        {
            if (_mHudsField == null) _mHudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
            
            if (_mHealthFastField == null)
            {
                Type hudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (hudDataType != null) _mHealthFastField = AccessTools.Field(hudDataType, "m_healthFast");
            }

            if (_mNameField == null)
            {
                Type hudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
                if (hudDataType != null) _mNameField = AccessTools.Field(hudDataType, "m_name");
            }

            return _mHudsField != null && _mHealthFastField != null;
        }

        /// <summary>The character's name label in the enemy HUD, or null when it has none.</summary>
        private static TextMeshProUGUI? FindNameText(EnemyHud hud, Character c)
        {
            // Walks the private huds map by character to that entry's name label; any missing link
            // yields null rather than throwing.
            if (_mHudsField == null || _mNameField == null) return null;
            var hudsDict = (System.Collections.IDictionary)_mHudsField.GetValue(hud);
            if (hudsDict == null || !hudsDict.Contains(c)) return null;
            object hudData = hudsDict[c];
            return hudData != null ? (TextMeshProUGUI?)_mNameField.GetValue(hudData) : null;
        }

        private static void RestoreBossName(EnemyHud hud, Character c)
        {
            TextMeshProUGUI? nameText = FindNameText(hud, c);
            // The label is rewritten only when the tag is present, so names that were never tagged
            // are left untouched.
            if (nameText != null && nameText.text != null && nameText.text.EndsWith(StaggeredTag))
                nameText.text = Localization.instance.Localize(c.GetHoverName());
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        [HarmonyPostfix]
        public static void ShowHudPostfix(EnemyHud __instance, Character c, bool isMount)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.StaggerOverhaulEnabled.Value || c == null || __instance == null) return;
            
            StaggerBarDisplayMode mode = ModConfig.EnemyStaggerBarMode.Value;
            if (mode == StaggerBarDisplayMode.Off) return;
            if (mode == StaggerBarDisplayMode.BossesOnly && !c.IsBoss()) return;

            if (!EnsureReflected()) return;

            // An existing bar gets its 0–1 range and instant-update settings reapplied, then
            // returns so no second clone is made.
            if (_bars.TryGetValue(c, out GuiBar bar) && bar != null)
            {
                // Ensure always 0-1 mapping
                bar.SetMaxValue(1f);
                bar.m_smoothDrain = false;
                bar.m_smoothFill = false;
                bar.m_changeDelay = 0f;
                return;
            }

            try
            {
                var hudsDict = (System.Collections.IDictionary)_mHudsField.GetValue(__instance);
                if (hudsDict == null || !hudsDict.Contains(c)) return;

                object hudData = hudsDict[c];
                if (hudData == null) return;

                // The health bar is used as a template, and the clone shares its parent so it sits
                // in the same HUD layout.
                GuiBar healthFast = (GuiBar)_mHealthFastField.GetValue(hudData);
                if (healthFast == null) return;

                // Clone the existing health bar
                GameObject clone = UnityEngine.Object.Instantiate(healthFast.gameObject, healthFast.transform.parent);
                clone.name = "vikinglib_stagger_bar";

                // Reposition directly underneath the health bar
                RectTransform rt = clone.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // With a 10-unit-high health bar the height becomes max(2.5, 3.5) = 3.5 and
                    // the bar moves down 3.5 + 1.5 = 5; a 4-unit bar gives 1.4, clamped up to 2.5.
                    float thickHeight = Mathf.Max(2.5f, rt.sizeDelta.y * 0.35f);
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, thickHeight);
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, rt.anchoredPosition.y - thickHeight - 1.5f);
                }

                var staggerBar = clone.GetComponent<GuiBar>();
                if (staggerBar != null)
                {
                    staggerBar.SetMaxValue(1f);
                    staggerBar.m_smoothDrain = false;
                    staggerBar.m_smoothFill = false;
                    staggerBar.m_changeDelay = 0f;
                    staggerBar.SetColor(AmberColor);
                    staggerBar.SetValue(0f);
                    // The bar starts empty and hidden; UpdateHudsPostfix reveals it once poise is
                    // spent or a stagger begins.
                    clone.SetActive(false);

                    // The bar is stored only when the clone carries a GuiBar component.
                    _bars[c] = staggerBar;
                }
            }
            catch (Exception ex)
            {
                // Nothing is stored on failure, so the next ShowHud call for this character tries
                // again.
                VikingLibPlugin.Log?.LogWarning($"[VikingLib EnemyStaggerBar] Failed to attach stagger bar for '{c.name}': {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        public static void UpdateHudsPostfix(EnemyHud __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.StaggerOverhaulEnabled.Value || __instance == null) return;
            if (_bars.Count == 0) return;

            StaggerBarDisplayMode mode = ModConfig.EnemyStaggerBarMode.Value;
            // Removals are gathered here because the dictionary cannot be changed while it is
            // being enumerated.
            List<Character> toRemove = new List<Character>();

            foreach (var kvp in _bars)
            {
                Character c = kvp.Key;
                GuiBar staggerBar = kvp.Value;

                // Entries with a null character are skipped and kept in the map.
                if (c == null)
                {
                    continue;
                }

                // A destroyed bar is dropped once the loop ends.
                if (staggerBar == null)
                {
                    toRemove.Add(c);
                    continue;
                }

                // Hide completely if mode changes to Off or BossesOnly (and not a boss)
                if (mode == StaggerBarDisplayMode.Off || (mode == StaggerBarDisplayMode.BossesOnly && !c.IsBoss()))
                {
                    // The mode is read again each frame, so changing the setting hides existing
                    // bars without removing them.
                    if (staggerBar.gameObject.activeSelf)
                        staggerBar.gameObject.SetActive(false);
                    continue;
                }

                float poisePercent = StaggerManager.GetPoisePercentage(c);
                // A character counts as staggering if either the game or StaggerManager reports
                // it.
                bool isStaggering = c.IsStaggering() || StaggerManager.IsStaggering(c);

                // The 0.001 threshold keeps a bar with no meaningful poise damage hidden, for
                // example one at 0.0004.
                if (poisePercent > 0.001f || isStaggering)
                {
                    if (!staggerBar.gameObject.activeSelf)
                        staggerBar.gameObject.SetActive(true);

                    // Poise drain state vs Staggered state
                    if (isStaggering)
                    {
                        // Pulsing white-amber in Staggered state
                        float pulse = Mathf.PingPong(Time.time * 6f, 1f);
                        // PingPong of time × 6 runs 0→1 in 1/6 s and back, so the colour completes
                        // one amber-white pulse every third of a second.
                        staggerBar.SetColor(Color.Lerp(AmberColor, Color.white, pulse));

                        // Fraction of stagger elapsed
                        float progress = StaggerManager.GetStaggerFraction(c);
                        // While staggered, the bar shows elapsed stagger time in place of poise.
                        staggerBar.SetValue(progress);

                        // Append stagger indicator to boss name label
                        TextMeshProUGUI? nameText = c.IsBoss() ? FindNameText(__instance, c) : null;
                        if (nameText != null)
                        {
                            // The text is rebuilt from the localized name each frame rather than
                            // appended to the current text, so the tag never repeats.
                            nameText.text = Localization.instance.Localize(c.GetHoverName()) + StaggeredTag;
                        }
                    }
                    else
                    {
                        staggerBar.SetColor(AmberColor);
                        staggerBar.SetValue(poisePercent);
                        // Returning to the poise display removes any stagger tag left from the
                        // previous frame.
                        RestoreBossName(__instance, c);
                    }
                }
                else
                {
                    // Poise is full and not staggering: hide bar
                    if (staggerBar.gameObject.activeSelf)
                        staggerBar.gameObject.SetActive(false);
                    // A hidden bar also clears the tag, so the name is not left marked after poise
                    // resets.
                    RestoreBossName(__instance, c);
                }
            }

            // Cleanup nulls
            for (int i = 0; i < toRemove.Count; i++)
            {
                // Only entries whose bar was destroyed are removed here.
                _bars.Remove(toRemove[i]);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "RemoveCharacterHud")]
        [HarmonyPostfix]
        public static void RemoveCharacterHudPostfix(Character character)
        {
            if (character != null)
            {
                // This only drops the map entry and does not destroy the cloned object; removing
                // an absent key does nothing.
                _bars.Remove(character);
            }
        }
    }
}
