/*
 * Builds a rich-text report of the local player's stats and shows it as an extra topic in the
 * game's TextsDialog glossary through three Harmony patches. After UpdateTextsList fills the
 * dialog's topic list, an entry carrying the formatted report is appended. Before ShowText
 * displays that topic, its text is rebuilt, and Update rebuilds it again on a timer while the
 * topic stays selected; these two patches share the last-refresh timestamp. FormatCharacterStats
 * assembles fixed sections from CharacterStatManager traces, then resistances drawn from the
 * defense registry, equipped gear and status effects, then StatRegistry stats, then registered
 * custom categories in priority order, and finally the OnFormatCustomSections event. Most lines
 * are hidden when their value matches a baseline, and headings whose content ends up empty are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using VikingLib.Configuration;
using VikingLib.Stats;
using VikingLib.Combat;
using VikingLib.Combat.Defense;

namespace VikingLib.UI
{
    /// <summary>
    /// Marks the class for Harmony's attribute scanning; each patch method below names its own
    /// TextsDialog target and its prefix or postfix role.
    /// </summary>
    [HarmonyPatch]
    public static class CharacterStatsGlossaryPanel
    {
        /// <summary>
        /// Serves as both the displayed title and the lookup key. ShowText and Update recognise the
        /// entry only by comparing m_topic, or the dialog's header text, to this exact string, so
        /// changing it changes the title and the matching together.
        /// </summary>
        public const string TopicName = "Character Stats";
        /// <summary>
        /// Unscaled time of the last rebuild, written by both PrefixShowText and PostfixUpdate, so
        /// opening the topic also restarts the periodic timer. It starts at zero, so the first
        /// Update check passes as soon as unscaledTime exceeds the interval.
        /// </summary>
        private static float _lastRefreshTime = 0f;
        private const float RefreshInterval = 0.5f;

        /// <summary>
        /// Registers a custom category of stats to be displayed in the glossary.
        /// </summary>
        /// <param name="categoryTitle">Title of the category (e.g. "XP & Progression")</param>
        /// <param name="provider">A function taking the local Player and returning a collection of stat names and values</param>
        /// <param name="priority">Optional display priority (lower numbers appear earlier)</param>
        public static void RegisterCustomCategory(string categoryTitle, CustomGlossaryCategoryProvider provider, int priority = 100)
        {
            // An empty or null title, or a null provider, is dropped silently, with no error.
            // Duplicate titles are not merged; each registration renders its own section.
            if (string.IsNullOrEmpty(categoryTitle) || provider == null) return;
            _customCategories.Add(new PrioritizedCategoryProvider(categoryTitle, priority, provider));
            // Re-sorting after every add keeps the list in ascending priority, so
            // FormatCharacterStats only has to walk it. List.Sort is not a stable sort, so equal
            // priorities are not guaranteed to keep registration order. For example, registrations
            // with priorities 100, 50, 100 render the 50 first and then the two 100s in either
            // order.
            _customCategories.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Registers a custom category of stats to be displayed in the glossary (with string lines).
        /// </summary>
        public static void RegisterCustomCategory(string categoryTitle, Func<Player, IEnumerable<string>> lineProvider, int priority = 100)
        {
            // Same guard as the tuple overload: an empty title or a null line provider registers
            // nothing.
            if (string.IsNullOrEmpty(categoryTitle) || lineProvider == null) return;
            // Adapts a line-only provider to the name/value form by pairing each line with an
            // empty value. The renderer prints such an entry as a bare indented line without a
            // colon.
            RegisterCustomCategory(categoryTitle, (player) =>
            {
                // The wrapped enumeration is read only when FormatCharacterStats calls this
                // adapter. An exception from a lazily evaluated lineProvider therefore surfaces
                // inside that call's try block and is logged rather than thrown.
                var lines = lineProvider(player);
                // A null result is passed on as null, which the renderer treats as producing no
                // section.
                if (lines == null) return null;
                var list = new List<(string, string)>();
                foreach (var line in lines)
                {
                    // The empty string is what selects the no-colon rendering path later.
                    list.Add((line, string.Empty));
                }
                return list;
            }, priority);
        }

        /// <summary>
        /// Called on every glossary rebuild with the local player. Returning null, or only entries
        /// with blank names, yields no section. An empty value renders just the name; a non-empty
        /// value renders "name: value" with the value coloured.
        /// </summary>
        public delegate IEnumerable<(string name, string value)> CustomGlossaryCategoryProvider(Player player);

        /// <summary>
        /// Immutable record pairing a registered title, its sort key and its provider, stored in
        /// _customCategories.
        /// </summary>
        private sealed class PrioritizedCategoryProvider
        {
            public string CategoryTitle { get; }
            public int Priority { get; }
            public CustomGlossaryCategoryProvider Provider { get; }

            public PrioritizedCategoryProvider(string categoryTitle, int priority, CustomGlossaryCategoryProvider provider)
            {
                CategoryTitle = categoryTitle;
                Priority = priority;
                Provider = provider;
            }
        }

        /// <summary>
        /// Registered providers, kept sorted ascending by Priority by RegisterCustomCategory. Being
        /// static, registrations persist for the life of the process and apply to every rebuild of
        /// the report.
        /// </summary>
        private static readonly List<PrioritizedCategoryProvider> _customCategories = new List<PrioritizedCategoryProvider>();

        /// <summary>
        /// Fires after all built-in stats and custom categories are appended.
        /// </summary>
        public static event Action<Player, StringBuilder> OnFormatCustomSections;

        /// <summary>
        /// As a postfix this runs after the dialog has built its own topic list, so the stats entry
        /// is appended after the built-in entries.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), "UpdateTextsList")]
        [HarmonyPostfix]
        public static void PostfixUpdateTextsList(TextsDialog __instance)
        {
            // Both the master switch and the glossary switch must be on; otherwise the dialog's
            // list is left untouched.
            if (!ModConfig.ModEnabled.Value || !ModConfig.ShowStatsInGlossary.Value) return;
            // When the Auga API reports as loaded, the topic is added only if the Auga compendium
            // setting is enabled.
            if (global::Auga.API.IsLoaded() && !ModConfig.ShowStatsInAugaCompendium.Value) return;

            // Add our custom topic to the glossary text list
            string formattedStats = FormatCharacterStats(Player.m_localPlayer);
            // The report is built here from the current local player; a null player yields the "No
            // character currently active." message as the topic text.
            TextsDialog.TextInfo info = new TextsDialog.TextInfo(TopicName, formattedStats);
            // GetTexts supplies the dialog's backing list of topics; when it returns null, nothing
            // is added.
            var list = CharacterStatsHelper.GetTexts(__instance);
            list?.Add(info);
        }

        /// <summary>
        /// The Type array selects the ShowText overload taking a single TextInfo. As a prefix it
        /// runs before the dialog reads the entry, so the text written here is what gets displayed.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), "ShowText", new Type[] { typeof(TextsDialog.TextInfo) })]
        [HarmonyPrefix]
        public static void PrefixShowText(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.ShowStatsInGlossary.Value) return;
            // Only the stats topic is touched; a null entry or any other topic passes through
            // unchanged.
            if (text == null || text.m_topic != TopicName) return;

            // Update text with current stats
            string formattedStats = FormatCharacterStats(Player.m_localPlayer);
            // Writing into the entry itself means the later refresh in PostfixUpdate compares
            // against this freshly built text.
            text.m_text = formattedStats;
            // Stamping the time here makes the Update postfix wait a full interval after the topic
            // is opened before it rebuilds again.
            _lastRefreshTime = Time.unscaledTime;
        }

        /// <summary>
        /// Runs each time the dialog updates. The early exits keep the cost to a few comparisons
        /// until the interval has elapsed and the stats topic is the one shown.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), "Update")]
        [HarmonyPostfix]
        public static void PostfixUpdate(TextsDialog __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.ShowStatsInGlossary.Value) return;
            // Skips all work while the dialog object is hidden.
            if (!__instance.gameObject.activeInHierarchy) return;

            float interval = ModConfig.GlossaryRefreshInterval.Value;
            // An interval of 0.1 s or less is replaced with 1.5 s. For example, a configured 0.05
            // refreshes every 1.5 s, while 0.2 is kept as is.
            if (interval <= 0.1f) interval = 1.5f;

            // Unscaled time keeps the timer advancing even when the game's timescale is zero.
            if (Time.unscaledTime - _lastRefreshTime < interval) return;

            // Check if the currently selected text is our Character Stats text
            var texts = CharacterStatsHelper.GetTexts(__instance);
            // A null list means there are no topics to inspect this frame.
            if (texts == null) return;

            // The scan accepts the stats entry as current if its selection marker object is
            // active, or, failing that, if the dialog's topic header shows the same title. The
            // first match ends the scan.
            TextsDialog.TextInfo currentSelectedInfo = null;
            for (int i = 0; i < texts.Count; i++)
            {
                TextsDialog.TextInfo info = texts[i];
                if (info != null && info.m_topic == TopicName)
                {
                    if (info.m_selected != null && info.m_selected.activeSelf)
                    {
                        currentSelectedInfo = info;
                        break;
                    }
                    // Fallback to header topic check
                    if (__instance.m_textAreaTopic != null && __instance.m_textAreaTopic.text == TopicName)
                    {
                        currentSelectedInfo = info;
                        break;
                    }
                }
            }

            // Nothing is rebuilt, and the timer is not reset, unless the stats topic is the one on
            // screen; the next frame checks again.
            if (currentSelectedInfo == null) return;

            // The timer is reset before formatting, so even an unchanged report waits a full
            // interval before the next rebuild.
            _lastRefreshTime = Time.unscaledTime;

            string newText = FormatCharacterStats(Player.m_localPlayer);
            // Text is written only when the rebuilt report differs, so the text area is not
            // reassigned every interval when nothing changed.
            if (currentSelectedInfo.m_text != newText)
            {
                currentSelectedInfo.m_text = newText;
                if (__instance.m_textArea != null)
                {
                    // Preserve scroll position if user has scrolled down
                    float prevScroll = __instance.m_rightScrollbar != null ? __instance.m_rightScrollbar.value : 1f;
                    __instance.m_textArea.text = newText;
                    if (__instance.m_rightScrollbar != null)
                    {
                        __instance.m_rightScrollbar.value = prevScroll;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the full report as a single rich-text string. Sections are emitted in a fixed
        /// order. Fixed sections always print their headings. Grouped sections collect lines in
        /// child builders and add a heading only when a child produced text. Any caller can use it
        /// directly, not only the dialog patches.
        /// </summary>
        public static string FormatCharacterStats(Player player)
        {
            // A null player short-circuits to a plain message instead of the report.
            if (player == null) return "No character currently active.";

            StringBuilder sb = new StringBuilder();
            // The report relies on rich-text tags for size, colour and bold, so the text area must
            // render rich text for the formatting to appear.
            sb.AppendLine("<size=125%><color=#FFCC00><b>CHARACTER OVERVIEW</b></color></size>\n");

            // Max Attributes
            sb.AppendLine("<color=orange><b>[ MAXIMUM ATTRIBUTES ]</b></color>");
            // AppendStatLine always prints its stat. The IfModified calls below print only when
            // the trace carries modifiers or the final value differs from the given baseline by
            // 0.001 or more.
            AppendStatLine(sb, player, CharacterStatType.MaxHealth, "Max Health", "HP");
            AppendStatLine(sb, player, CharacterStatType.MaxStamina, "Max Stamina", "pts");
            AppendStatLine(sb, player, CharacterStatType.MaxEitr, "Max Eitr", "pts");
            AppendStatLine(sb, player, CharacterStatType.MaxCarryWeight, "Max Carry Weight", "kg");
            // Food effectiveness uses "+%" with a baseline of 1.0. Unless CharacterStatManager
            // classes the stat as an efficiency stat, a value of 1.2 prints as +20.0%.
            AppendStatLineIfModified(sb, player, CharacterStatType.FoodHealthEffectiveness, "Food Health Effectiveness", "+%", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.FoodHealthRegenEffectiveness, "Food HP Regen Effectiveness", "+%", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.FoodStaminaEffectiveness, "Food Stamina Effectiveness", "+%", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.FoodEitrEffectiveness, "Food Eitr Effectiveness", "+%", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.FoodDurationMultiplier, "Food Duration", "x", 1.0f);
            sb.AppendLine();

            // Regeneration and Recovery
            sb.AppendLine("<color=orange><b>[ REGENERATION & RECOVERY ]</b></color>");
            AppendStatLine(sb, player, CharacterStatType.HealthRegen, "Health Regeneration", "HP/s");
            AppendStatLine(sb, player, CharacterStatType.HealthRegenDelay, "Combat Health Regen Delay", "sec");
            // The remaining combat delay comes from PlayerStatsPatch. The status line appears only
            // above 0.05 s and is formatted to one decimal, so 3.27 prints "3.3s remaining".
            float remainingDelay = VikingLib.Patches.PlayerStatsPatch.GetRemainingRegenDelay(player);
            if (remainingDelay > 0.05f)
            {
                sb.AppendLine($"    <color=#FF9933>└─ Status: Paused in combat ({remainingDelay:F1}s remaining)</color>");
            }

            AppendStatLine(sb, player, CharacterStatType.StaminaRegen, "Stamina Regeneration", "pts/s");
            AppendStatLine(sb, player, CharacterStatType.EitrRegen, "Eitr Regeneration", "pts/s");
            AppendStatLine(sb, player, CharacterStatType.StaminaRegenDelay, "Stamina Recovery Delay", "sec");
            sb.AppendLine();

            // Defense & Resistances
            sb.AppendLine("<color=orange><b>[ DEFENSE & RESISTANCES ]</b></color>");
            AppendStatLine(sb, player, CharacterStatType.BodyArmor, "Body Armor", "pts");
            // Armor efficiency uses a baseline of 0.0, matching the efficiency form of "+%" in
            // which the stored value is the bonus itself; 0.15 would print +15.0% if the stat is
            // classed as efficiency.
            AppendStatLineIfModified(sb, player, CharacterStatType.ArmorEfficiency, "Armor Efficiency", "+%", 0.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.BluntArmorEfficiency, "Blunt Armor Efficiency", "+%", 0.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.SlashArmorEfficiency, "Slash Armor Efficiency", "+%", 0.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.PierceArmorEfficiency, "Pierce Armor Efficiency", "+%", 0.0f);

            // The defense registry supplies the per-type incoming damage multiplier for this
            // player; 1.0 means damage of that type is taken unchanged.
            var defense = EntityDefenseRegistry.GetDefense(player);
            // Each entry holds the type name, the effective multiplier, the vanilla-form label and
            // the list of contributing sources, gathered first and printed afterwards.
            var activeResistances = new List<(string DamageType, float Modifier, string VanillaStr, List<string> Sources)>();

            // Only these seven types are examined in the resistance block.
            DamageType[] checkTypes = new DamageType[]
            {
                DamageType.Blunt, DamageType.Slash, DamageType.Pierce,
                DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison
            };

            foreach (var type in checkTypes)
            {
                // Effective resistance is the registry value times the tier 3 stats: the
                // type-specific resistance stat when the manager maps one, then the physical or
                // elemental group stat. For example, Slash at 0.5 from the registry, with the
                // specific stat at 1.0 and the physical stat at 0.8, gives 0.5 × 1.0 × 0.8 = 0.40,
                // printed as "0.40x".
                float finalResistance = defense.GetResistanceForType(type);
                float tier3Multiplier = 1.0f;
                if (CharacterStatManager.GetResistanceStat(type) is CharacterStatType specificRes)
                    tier3Multiplier *= CharacterStatManager.GetStat(player, specificRes);
                // A type that is neither physical nor elemental receives no group multiplier.
                if (type.IsPhysical())
                    tier3Multiplier *= CharacterStatManager.GetStat(player, CharacterStatType.ResistancePhysical);
                else if (type.IsElemental())
                    tier3Multiplier *= CharacterStatManager.GetStat(player, CharacterStatType.ResistanceElemental);
                float effectiveResistance = finalResistance * tier3Multiplier;

                // Types within 0.001 of 1.0 count as unmodified and are left out, sources and all.
                if (Mathf.Abs(effectiveResistance - 1.0f) > 0.001f)
                {
                    // Sources begin with gear and status-effect entries, or "Innate Trait" when
                    // none match. The specific resistance stat's tier 3 multiplier entries are
                    // appended after them; the group stats are not listed as sources.
                    var sources = GetResistanceSources(player, type);
                    if (CharacterStatManager.GetResistanceStat(type) is CharacterStatType resStatType)
                    {
                        var resTrace = CharacterStatManager.GetTrace(player, resStatType);
                        foreach (var tier3 in resTrace.Multipliers)
                        {
                            // Each trace multiplier is shown with its source name and two
                            // decimals, for example "Potion (x0.80)" for a 0.8 entry.
                            sources.Add($"{tier3.Item1} (x{tier3.Item2:F2})");
                        }
                    }
                    // Converts the effective multiplier back to the registry's vanilla modifier
                    // form, used only for the bracketed label.
                    string vanillaModifier = EntityDefenseRegistry.ToVanillaModifier(effectiveResistance).ToString();
                    activeResistances.Add((type.ToString(), effectiveResistance, vanillaModifier, sources));
                }
            }

            // The Damage Resistances heading appears only if at least one type survived the 0.001
            // filter.
            if (activeResistances.Count > 0)
            {
                sb.AppendLine("• <b>Damage Resistances</b>:");
                for (int i = 0; i < activeResistances.Count; i++)
                {
                    var res = activeResistances[i];
                    sb.AppendLine($"    <color=yellow>{res.DamageType} Taken</color>: {res.Modifier:F2}x ({res.VanillaStr})");
                    for (int j = 0; j < res.Sources.Count; j++)
                    {
                        // Every source gets a branch glyph and the last gets a closing corner. All
                        // source lines carry the same tier 3 label, whether they came from gear,
                        // effects or the stat trace.
                        string prefix = (j == res.Sources.Count - 1) ? "        <color=#A0A0A0>└─ " : "        <color=#A0A0A0>├─ ";
                        sb.AppendLine(prefix + "[Tier 3 Multiplier] " + res.Sources[j] + "</color>");
                    }
                }
            }

            AppendStatLineIfModified(sb, player, CharacterStatType.BlockPowerMultiplier, "Block Power Multiplier", "x", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.ParryMultiplier, "Parry Bonus Multiplier", "x", 1.0f);
            // The parry window baseline is 0.25 s, so the line appears only when the window
            // differs from that or modifiers are recorded.
            AppendStatLineIfModified(sb, player, CharacterStatType.ParryWindow, "Parry Timing Window", "sec", 0.25f);
            AppendStatLineIfModified(sb, player, CharacterStatType.StaggerResistance, "Stagger Resistance", "x", 1.0f);
            sb.AppendLine();

            // Collects the five offensive subgroups. The top-level heading is written only if any
            // subgroup produced lines, and each subgroup heading only if its own builder is
            // non-empty.
            StringBuilder offensiveSb = new StringBuilder();

            StringBuilder stylesSb = new StringBuilder();
            // The four-space indent nests these stat lines under the subgroup heading; their trace
            // lines receive a further four spaces.
            AppendStatLineIfModified(stylesSb, player, CharacterStatType.DamageMelee, "Melee Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(stylesSb, player, CharacterStatType.DamageOneHanded, "One-Handed Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(stylesSb, player, CharacterStatType.DamageTwoHanded, "Two-Handed Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(stylesSb, player, CharacterStatType.DamageRanged, "Ranged Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(stylesSb, player, CharacterStatType.DamageMagic, "Magic Damage Bonus", "x", 1.0f, "    ");

            if (stylesSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Delivery & Stance ]</b></color>");
                offensiveSb.Append(stylesSb.ToString());
            }

            StringBuilder techSb = new StringBuilder();
            AppendStatLineIfModified(techSb, player, CharacterStatType.AttackSpeed, "Attack Speed", "x", 1.0f, "    ");
            // The crit baselines come from config, so these lines hide when the crit values equal
            // the configured defaults rather than a fixed 1.0.
            AppendStatLineIfModified(techSb, player, CharacterStatType.CriticalStrikeChance, "Critical Strike Chance", "%", ModConfig.DefaultPlayerCritChance.Value, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.CriticalStrikeMultiplier, "Critical Strike Multiplier", "x", ModConfig.DefaultCritMultiplier.Value, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.DamageSecondaryAttack, "Secondary Attack Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.DamageComboFinisher, "Combo Finisher Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.DamageSneak, "Sneak Attack Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.CleaveEfficiency, "Cleave Efficiency", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.StaggerDamage, "Stagger Power", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.KnockbackDealt, "Knockback Force", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.MeleeReach, "Melee Reach", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.BowDrawSpeed, "Bow Draw Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.CrossbowReloadSpeed, "Crossbow Reload Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(techSb, player, CharacterStatType.ProjectilePrecision, "Projectile Precision Rating", "x", 1.0f, "    ");

            if (techSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Attack Styles & Techniques ]</b></color>");
                offensiveSb.Append(techSb.ToString());
            }

            StringBuilder refundSb = new StringBuilder();
            AppendStatLineIfModified(refundSb, player, CharacterStatType.HealthOnKill, "Health On Kill", "HP", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.StaminaOnKill, "Stamina On Kill", "pts", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.EitrOnKill, "Eitr On Kill", "pts", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.HealthOnDamageTaken, "Health On Damage Taken", "HP", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.StaminaOnDamageTaken, "Stamina On Damage Taken", "pts", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.EitrOnDamageTaken, "Eitr On Damage Taken", "pts", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.HealthOnCauseStagger, "Health On Cause Stagger", "HP", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.StaminaOnCauseStagger, "Stamina On Cause Stagger", "pts", 0.0f, "    ");
            AppendStatLineIfModified(refundSb, player, CharacterStatType.EitrOnCauseStagger, "Eitr On Cause Stagger", "pts", 0.0f, "    ");

            if (refundSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Combat Resource Recovery ]</b></color>");
                offensiveSb.Append(refundSb.ToString());
            }

            StringBuilder subSb = new StringBuilder();
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageAgainstBosses, "Boss Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageAgainstStaggered, "Stagger Punish Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageAgainstAirborne, "Airborne Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageExecute, "Execute Damage (Target HP <= 35%)", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageFirstStrike, "First Strike (Target HP >= 90%)", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageBerserk, "Berserk Damage (Self HP <= 35%)", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageFlawless, "Flawless Damage (Self HP >= 90%)", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageAtNight, "Night Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageWhileAirborne, "Self-Airborne Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(subSb, player, CharacterStatType.DamageAgainstAfflicted, "Afflicted Target Damage", "x", 1.0f, "    ");

            if (subSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Situational & Target Contexts ]</b></color>");
                offensiveSb.Append(subSb.ToString());
            }

            StringBuilder familiesSb = new StringBuilder();
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageSwords, "Swords Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedSwords, "Swords Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageKnives, "Knives Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedKnives, "Knives Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageClubs, "Clubs Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedClubs, "Clubs Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamagePolearms, "Polearms Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedPolearms, "Polearms Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageSpears, "Spears Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedSpears, "Spears Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageAxes, "Axes Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedAxes, "Axes Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageBows, "Bows Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedBows, "Bows Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageCrossbows, "Crossbows Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedCrossbows, "Crossbows Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageUnarmed, "Unarmed & Fist Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedUnarmed, "Unarmed Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageElementalMagic, "Elemental Magic Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedElementalMagic, "Elemental Magic Attack Speed", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.DamageBloodMagic, "Blood Magic Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(familiesSb, player, CharacterStatType.AttackSpeedBloodMagic, "Blood Magic Attack Speed", "x", 1.0f, "    ");

            if (familiesSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Weapon Families ]</b></color>");
                offensiveSb.Append(familiesSb.ToString());
            }

            StringBuilder typesSb = new StringBuilder();
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamagePhysical, "Physical Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageSlashing, "Slashing Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageBlunt, "Blunt Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamagePiercing, "Piercing Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageElemental, "Elemental Damage Bonus", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageFire, "Fire Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageFrost, "Frost Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageLightning, "Lightning Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamagePoison, "Poison Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageSpirit, "Spirit Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamageChop, "Chop Damage", "x", 1.0f, "    ");
            AppendStatLineIfModified(typesSb, player, CharacterStatType.DamagePickaxe, "Pickaxe Damage", "x", 1.0f, "    ");

            if (typesSb.Length > 0)
            {
                offensiveSb.AppendLine("  <color=#FFE082><b>[ Damage Types & Archetypes ]</b></color>");
                offensiveSb.Append(typesSb.ToString());
            }

            // The blank separator line is added only when the section was written, so hidden
            // sections leave no gap.
            if (offensiveSb.Length > 0)
            {
                sb.AppendLine("<color=orange><b>[ OFFENSIVE PROFICIENCIES ]</b></color>");
                sb.Append(offensiveSb.ToString());
                sb.AppendLine();
            }

            // Uses the same two-level scheme as the offensive block: combat costs and activity
            // costs nest under one heading that appears only when either is non-empty.
            StringBuilder actionSb = new StringBuilder();
            StringBuilder combatSb = new StringBuilder();
            // Efficiency stats use a baseline of 0.0, so any non-zero bonus or any recorded
            // modifier shows the line.
            AppendStatLineIfModified(combatSb, player, CharacterStatType.AttackStaminaEfficiency, "Attack Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.MeleeStaminaEfficiency, "Melee Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.OneHandedStaminaEfficiency, "One-Handed Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.TwoHandedStaminaEfficiency, "Two-Handed Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.RangedStaminaEfficiency, "Ranged Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.SecondaryAttackStaminaEfficiency, "Secondary Attack Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.AttackEitrEfficiency, "Attack Eitr Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.AttackHealthEfficiency, "Attack Health Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.SwordsEfficiency, "Swords Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.KnivesEfficiency, "Knives Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.ClubsEfficiency, "Clubs Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.PolearmsEfficiency, "Polearms Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.SpearsEfficiency, "Spears Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.AxesEfficiency, "Axes Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.BowsEfficiency, "Bows Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.CrossbowReloadStaminaEfficiency, "Crossbow Reload Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.UnarmedEfficiency, "Unarmed Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.ElementalMagicEitrEfficiency, "Elemental Magic Eitr Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.BloodMagicHealthEfficiency, "Blood Magic Health Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(combatSb, player, CharacterStatType.BloodMagicEitrEfficiency, "Blood Magic Eitr Efficiency", "+%", 0.0f, "    ");

            if (combatSb.Length > 0)
            {
                actionSb.AppendLine("  <color=#FFE082><b>[ Combat & Attack Resource Costs ]</b></color>");
                actionSb.Append(combatSb.ToString());
            }

            StringBuilder mobilitySb = new StringBuilder();
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.SprintEfficiency, "Sprint Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.JumpEfficiency, "Jump Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.DodgeEfficiency, "Dodge Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.SneakEfficiency, "Sneak Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.SwimEfficiency, "Swim Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.BowDrawStaminaEfficiency, "Bow Hold Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.BowDrawEitrEfficiency, "Staff Hold Eitr Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.FishingStaminaEfficiency, "Fishing Reel Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.BlockStaminaEfficiency, "Block Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.RidingStaminaEfficiency, "Riding Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.ToolStaminaEfficiency, "Tool Stamina Efficiency", "+%", 0.0f, "    ");
            AppendStatLineIfModified(mobilitySb, player, CharacterStatType.DurabilityEfficiency, "Durability Efficiency", "+%", 0.0f, "    ");

            if (mobilitySb.Length > 0)
            {
                actionSb.AppendLine("  <color=#FFE082><b>[ Locomotion & World Activities ]</b></color>");
                actionSb.Append(mobilitySb.ToString());
            }

            if (actionSb.Length > 0)
            {
                sb.AppendLine("<color=orange><b>[ ACTION RESOURCE EFFICIENCIES ]</b></color>");
                sb.Append(actionSb.ToString());
                sb.AppendLine();
            }

            // Locomotion & Speeds
            sb.AppendLine("<color=orange><b>[ LOCOMOTION & SPEEDS ]</b></color>");
            // Jog and sprint are shown as absolute velocities: the player's base speed field times
            // the stat's final multiplier. For example, m_speed 4 with a multiplier of 1.25 prints
            // 5.0 m/s. These two lines always print.
            AppendVelocityStatLine(sb, player, CharacterStatType.JogSpeed, "Jog Speed", player.m_speed);
            AppendVelocityStatLine(sb, player, CharacterStatType.RunSpeed, "Sprint Speed", player.m_runSpeed);
            // Walk, crouch and swim print the stat value itself with an m/s label through the
            // default unit branch, not a velocity multiplied from a base field.
            AppendStatLine(sb, player, CharacterStatType.WalkSpeed, "Walk Speed", "m/s");
            AppendStatLine(sb, player, CharacterStatType.CrouchSpeed, "Crouch Speed", "m/s");
            AppendStatLine(sb, player, CharacterStatType.SwimSpeed, "Swim Speed", "m/s");
            // Jump height uses a 1.7 m baseline; the "m" unit formats it with two decimals.
            AppendStatLineIfModified(sb, player, CharacterStatType.JumpHeight, "Jump Apex Height", "m", 1.7f);
            AppendStatLineIfModified(sb, player, CharacterStatType.Concealment, "Stealth Concealment Rating", "x", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.RidingSpeed, "Mount Run Speed Factor", "x", 1.0f);
            // Riding control uses the "%" unit with a 0.0 baseline, so 0.3 prints as 30%.
            AppendStatLineIfModified(sb, player, CharacterStatType.RidingControl, "Mount Steering Obedience", "%", 0.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.ShipSailSpeed, "Ship Sail Speed (Wind)", "x", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.ShipRudderSpeed, "Ship Rudder Speed (Paddle)", "x", 1.0f);
            AppendStatLineIfModified(sb, player, CharacterStatType.CartWeightEfficiency, "Cart Weight Efficiency", "+%", 0.0f);
            sb.AppendLine();

            // Harvest & Yield
            StringBuilder yieldSb = new StringBuilder();
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.HarvestRadius, "Harvest & Agriculture Radius", "x", 1.0f);
            // Yield stats use "%" with a baseline of 1.0, so an unchanged yield of 1.0 is hidden
            // and 1.25 prints 125%.
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.CraftingYield, "Crafting Total Yield", "%", 1.0f);
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.CookingYield, "Cooking Total Yield", "%", 1.0f);
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.ForagingYield, "Foraging Total Yield", "%", 1.0f);
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.MiningYield, "Mining Mineral Yield", "%", 1.0f);
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.WoodcuttingYield, "Woodcutting Timber Yield", "%", 1.0f);
            AppendStatLineIfModified(yieldSb, player, CharacterStatType.MonsterDropYield, "Monster Slay Loot Yield", "%", 1.0f);
            
            // The yield heading and its trailing blank line appear only if at least one yield stat
            // was modified.
            if (yieldSb.Length > 0)
            {
                sb.AppendLine("<color=orange><b>[ GATHERING, CRAFTING & YIELDS ]</b></color>");
                sb.Append(yieldSb.ToString());
                sb.AppendLine();
            }

            // Custom / External Modded Additions Section
            var customTokens = StatRegistry.GetAll();
            // StatRegistry tokens carry their own key, default, name and unit. Each is traced with
            // its default as the base and is shown only when modified or away from the default by
            // more than 0.001.
            if (customTokens.Count > 0)
            {
                var customSb = new StringBuilder();
                foreach (var token in customTokens)
                {
                    // This overload passes the token's default so the trace's base and final
                    // values start from it rather than from a built-in stat definition.
                    var trace = CharacterStatManager.GetTrace(player, token.Key, token.DefaultValue);
                    if (trace.FlatModifiers.Count > 0 || trace.IncreasedModifiers.Count > 0 || trace.Multipliers.Count > 0 || Mathf.Abs(trace.FinalValue - token.DefaultValue) > 0.001f)
                    {
                        AppendStatLineWithTrace(customSb, trace, token.Name, token.Unit);
                    }
                }
                if (customSb.Length > 0)
                {
                    sb.AppendLine("<color=orange><b>[ CUSTOM & MODDED STATS ]</b></color>");
                    sb.Append(customSb.ToString());
                    sb.AppendLine();
                }
            }

            // Execute any registered dynamic category providers
            if (_customCategories.Count > 0)
            {
                // Providers run in sorted order, each inside its own try block, so one throwing
                // provider loses only its own section and the rest still render.
                for (int i = 0; i < _customCategories.Count; i++)
                {
                    var catProvider = _customCategories[i];
                    try
                    {
                        var stats = catProvider.Provider(player);
                        if (stats != null)
                        {
                            var customCatSb = new StringBuilder();
                            foreach (var (name, value) in stats)
                            {
                                // Entries with blank or whitespace-only names are skipped; a
                                // category whose entries are all skipped leaves no heading.
                                if (!string.IsNullOrWhiteSpace(name))
                                {
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        customCatSb.AppendLine("  " + name);
                                    }
                                    else
                                    {
                                        customCatSb.AppendLine("  " + name + ": <color=orange>" + value + "</color>");
                                    }
                                }
                            }
                            if (customCatSb.Length > 0)
                            {
                                // The heading upper-cases the title with the invariant culture, so
                                // "XP & Progression" becomes "[ XP & PROGRESSION ]".
                                sb.AppendLine("<color=orange><b>[ " + catProvider.CategoryTitle.ToUpperInvariant() + " ]</b></color>");
                                sb.Append(customCatSb.ToString());
                                sb.AppendLine();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged as warnings with only the exception message. Lines
                        // already gathered for this category are discarded, because its builder is
                        // appended only after enumeration completes.
                        VikingLibPlugin.Log?.LogWarning("Error rendering custom glossary category '" + catProvider.CategoryTitle + "': " + ex.Message);
                    }
                }
            }

            try
            {
                // The event runs last, so subscribers can append after everything else or edit the
                // builder directly. With several subscribers, an exception in one stops the
                // remaining handlers. The error is then logged with its stack trace, and the
                // report built so far is still returned.
                OnFormatCustomSections?.Invoke(player, sb);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log?.LogError($"Error in glossary custom sections hook: {ex}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints a velocity line: base speed times the trace's final value. When the trace has any
        /// modifier, it adds the base in italics, followed by one tree line per modifier in flat,
        /// additive, multiplier order.
        /// </summary>
        private static void AppendVelocityStatLine(StringBuilder sb, Player player, CharacterStatType statType, string label, float baseVelocity)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            float finalMultiplier = trace.FinalValue;
            float finalVelocity = baseVelocity * finalMultiplier;

            // With no modifiers, the line shows only the velocity, without base or trace.
            if (trace.FlatModifiers.Count == 0 && trace.IncreasedModifiers.Count == 0 && trace.Multipliers.Count == 0)
            {
                sb.AppendLine($"• <b>{label}</b>: <color=yellow>{finalVelocity:F1} m/s</color>");
                return;
            }

            sb.AppendLine($"• <b>{label}</b>: <color=yellow>{finalVelocity:F1} m/s</color> <i>(Base: {baseVelocity:F1} m/s)</i>");
            List<string> traceLines = new List<string>();
            
            foreach (var mod in trace.FlatModifiers)
            {
                string src = mod.Item1; float val = mod.Item2;
                // Negative values already carry their own minus sign, so only non-negative values
                // get an explicit plus.
                string sign = val >= 0 ? "+" : "";
                traceLines.Add($"[Tier 1 Flat] {src}: {sign}{val:F1}");
            }
            foreach (var mod in trace.IncreasedModifiers)
            {
                string src = mod.Item1; float val = mod.Item2;
                string sign = val >= 0 ? "+" : "";
                // Additive entries are stored as fractions and shown as percentages, so 0.1 prints
                // "+10.0%".
                traceLines.Add($"[Tier 2 Additive] {src}: {sign}{(val * 100f):F1}%");
            }
            foreach (var mod in trace.Multipliers)
            {
                string src = mod.Item1; float val = mod.Item2;
                // Multipliers print with two decimals after an x, so 1.1 prints "x1.10".
                traceLines.Add($"[Tier 3 Multiplier] {src}: x{val:F2}");
            }

            for (int i = 0; i < traceLines.Count; i++)
            {
                // The last trace line gets a closing corner glyph and earlier lines a branch
                // glyph. The indent is fixed at four spaces because velocity lines are never
                // nested.
                string prefix = (i == traceLines.Count - 1) ? "    <color=#A0A0A0>└─ " : "    <color=#A0A0A0>├─ ";
                sb.AppendLine(prefix + traceLines[i] + "</color>");
            }
        }

        /// <summary>
        /// Unconditional variant: always prints the stat, whether or not it is modified.
        /// </summary>
        private static void AppendStatLine(StringBuilder sb, Player player, CharacterStatType statType, string label, string unit)
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            AppendStatLineWithTrace(sb, trace, label, unit);
        }


        /// <summary>
        /// A stat is hidden only when all three modifier lists are empty and the final value is
        /// within 0.001 of the baseline. Any recorded modifier shows it, even one that cancels out.
        /// For example, final 1.0 with baseline 1.0 and no modifiers is hidden, while final 1.0
        /// built from +10% and x0.909 entries is shown.
        /// </summary>
        private static void AppendStatLineIfModified(StringBuilder sb, Player player, CharacterStatType statType, string label, string unit, float baseline, string indent = "")
        {
            var trace = CharacterStatManager.GetTrace(player, statType);
            if (trace.FlatModifiers.Count == 0 && trace.IncreasedModifiers.Count == 0 && trace.Multipliers.Count == 0 && Mathf.Abs(trace.FinalValue - baseline) < 0.001f)
                return;
            AppendStatLineWithTrace(sb, trace, label, unit, indent);
        }

        /// <summary>
        /// Formats the final value by unit, prints one line, and, if the trace has modifiers, adds
        /// the base value and one indented tree line per modifier. The custom-stat section calls
        /// this directly with a trace it already holds.
        /// </summary>
        private static void AppendStatLineWithTrace(StringBuilder sb, StatTrace trace, string label, string unit, string indent = "")
        {
            float finalValue = trace.FinalValue;
            // Efficiency stats store the bonus directly, so "+%" shows them as is; other stats
            // store a multiplier around 1, and 1 is subtracted first.
            bool isEfficiency = IsEfficiencyStat(trace.StatType);

            string formattedFinal;
            switch (unit)
            {
                case "x":
                    // The "x" unit uses two decimals, so 1.154 prints "1.15x".
                    formattedFinal = $"{finalValue:F2}x";
                    break;
                case "%":
                    // The "%" unit scales by 100 with no decimals, so 0.256 prints "26%".
                    formattedFinal = $"{(finalValue * 100f):F0}%";
                    break;
                case "+%":
                    float percentVal = isEfficiency ? finalValue : finalValue - 1f;
                    // The three-section format shows an explicit plus for positive values and a
                    // minus for negative ones. For example, a non-efficiency 1.15 becomes 0.15 and
                    // prints "+15.0%", and an efficiency value of 0.2 prints "+20.0%".
                    formattedFinal = $"{(percentVal * 100f):+0.0;-0.0;0}%";
                    break;
                case "m":
                    formattedFinal = $"{finalValue:F2}m";
                    break;
                default:
                    // Any other unit, including the empty string and custom token units, prints
                    // one decimal with the unit after a space, or the bare number when the unit is
                    // empty.
                    formattedFinal = string.IsNullOrEmpty(unit) ? $"{finalValue:F1}" : $"{finalValue:F1} {unit}";
                    break;
            }

            string valueText = formattedFinal;

            // An unmodified stat prints its value alone, with no base or trace.
            if (trace.FlatModifiers.Count == 0 && trace.IncreasedModifiers.Count == 0 && trace.Multipliers.Count == 0)
            {
                sb.AppendLine(indent + "• <b>" + label + "</b>: <color=yellow>" + valueText + "</color>");
                return;
            }

            string formattedBase;
            switch (unit)
            {
                case "x":
                    formattedBase = $"{trace.BaseValue:F2}x";
                    break;
                case "%":
                    formattedBase = $"{(trace.BaseValue * 100f):F0}%";
                    break;
                case "+%":
                    // For "+%" the base is always shown as 0%, whatever the trace's base value,
                    // since the displayed value is already a change from neutral.
                    formattedBase = "0%";
                    break;
                case "m":
                    formattedBase = $"{trace.BaseValue:F2}m";
                    break;
                default:
                    formattedBase = string.IsNullOrEmpty(unit) ? $"{trace.BaseValue:F1}" : $"{trace.BaseValue:F1} {unit}";
                    break;
            }

            string baseText = formattedBase;

            sb.AppendLine(indent + "• <b>" + label + "</b>: <color=yellow>" + valueText + "</color> <i>(Base: " + baseText + ")</i>");

            var traceLines = new List<string>();
            foreach (var mod in trace.FlatModifiers)
            {
                string src = mod.Item1; float val = mod.Item2;
                string sign = val >= 0 ? "+" : "";
                // Same sign rule as the velocity trace: only non-negative values get an explicit
                // plus, so -2 prints "-2.0" and 3 prints "+3.0".
                traceLines.Add($"[Tier 1 Flat] {src}: {sign}{val:F1}");
            }
            foreach (var mod in trace.IncreasedModifiers)
            {
                string src = mod.Item1; float val = mod.Item2;
                string sign = val >= 0 ? "+" : "";
                // Efficiency stats label their additive entries differently; the percentage
                // arithmetic is the same in both branches.
                if (isEfficiency)
                {
                    traceLines.Add($"[Tier 2 Efficiency] {src}: {sign}{(val * 100f):F1}%");
                }
                else
                {
                    traceLines.Add($"[Tier 2 Additive] {src}: {sign}{(val * 100f):F1}%");
                }
            }
            foreach (var mod in trace.Multipliers)
            {
                string src = mod.Item1; float val = mod.Item2;
                traceLines.Add($"[Tier 3 Multiplier] {src}: x{val:F2}");
            }

            for (int i = 0; i < traceLines.Count; i++)
            {
                // Trace lines add four spaces to the stat's own indent, so nested stats keep their
                // trace under them.
                string tracePrefix = (i == traceLines.Count - 1) ? indent + "    <color=#A0A0A0>└─ " : indent + "    <color=#A0A0A0>├─ ";
                sb.AppendLine(tracePrefix + traceLines[i] + "</color>");
            }
        }

        private static bool IsEfficiencyStat(CharacterStatType statType)
        {
            // Delegates the classification to CharacterStatManager; both the "+%" arithmetic and
            // the tier 2 label depend on this answer.
            return VikingLib.Stats.CharacterStatManager.IsEfficiencyStat(statType);
        }


        /// <summary>
        /// Lists gear and status-effect entries that alter the given damage type, each as "name:
        /// xN.NN (Modifier)". Falls back to a single "Innate Trait" entry when neither contributes.
        /// Returns a new list, which the caller extends with trace entries.
        /// </summary>
        private static List<string> GetResistanceSources(Player player, DamageType type)
        {
            List<string> sources = new List<string>();
            // Converts to the game's damage type so it can be compared with the modifier entries
            // on items and status effects.
            HitData.DamageType hitType = ToHitDataType(type);

            // 1. Check equipped items
            var equippedItems = CharacterStatsHelper.GetEquippedItems(player);
            for (int i = 0; i < equippedItems.Count; i++)
            {
                var item = equippedItems[i];
                // Null items, null shared data and null modifier lists are skipped.
                if (item?.m_shared?.m_damageModifiers != null)
                {
                    foreach (var mod in item.m_shared.m_damageModifiers)
                    {
                        // Normal modifiers are skipped; only entries that change this damage type
                        // count as sources.
                        if (mod.m_type == hitType && mod.m_modifier != HitData.DamageModifier.Normal)
                        {
                            // A null item name becomes "Gear". Names starting with "$" are
                            // localisation tokens and are translated only when a localisation
                            // instance exists; otherwise the raw token is kept.
                            string itemName = item.m_shared.m_name ?? "Gear";
                            if (itemName.StartsWith("$") && Localization.instance != null)
                            {
                                itemName = Localization.instance.Localize(itemName);
                            }
                            // The modifier enum is converted to the registry's float multiplier
                            // for display, with the enum name kept in brackets.
                            float multiplier = EntityDefenseRegistry.ToFloatMultiplier(mod.m_modifier);
                            sources.Add($"{itemName}: x{multiplier:F2} ({mod.m_modifier})");
                        }
                    }
                }
            }

            // 2. Check status effects (SE_Stats)
            var seman = player.GetSEMan();
            if (seman != null)
            {
                var statuses = seman.GetStatusEffects();
                for (int i = 0; i < statuses.Count; i++)
                {
                    var se = statuses[i];
                    // Only SE_Stats effects with a modifier list are inspected; other status
                    // effects are ignored.
                    if (se is SE_Stats statsSe && statsSe.m_mods != null)
                    {
                        foreach (var mod in statsSe.m_mods)
                        {
                            if (mod.m_type == hitType && mod.m_modifier != HitData.DamageModifier.Normal)
                            {
                                string seName = statsSe.m_name;
                                // An empty display name falls back to the Unity object name before
                                // localisation is attempted.
                                if (string.IsNullOrEmpty(seName))
                                {
                                    seName = statsSe.name;
                                }
                                if (seName.StartsWith("$") && Localization.instance != null)
                                {
                                    seName = Localization.instance.Localize(seName);
                                }
                                float multiplier = EntityDefenseRegistry.ToFloatMultiplier(mod.m_modifier);
                                sources.Add($"{seName}: x{multiplier:F2} ({mod.m_modifier})");
                            }
                        }
                    }
                }
            }

            // If no gear or effect matched, the resistance is attributed to the character itself,
            // so every listed type has at least one source.
            if (sources.Count == 0)
            {
                sources.Add("Innate Trait");
            }

            return sources;
        }

        /// <summary>
        /// Maps library damage types to the game's enum by name; any value not listed falls back to
        /// Physical.
        /// </summary>
        private static HitData.DamageType ToHitDataType(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt:     return HitData.DamageType.Blunt;
                case DamageType.Slash:     return HitData.DamageType.Slash;
                case DamageType.Pierce:    return HitData.DamageType.Pierce;
                case DamageType.Chop:      return HitData.DamageType.Chop;
                case DamageType.Pickaxe:   return HitData.DamageType.Pickaxe;
                case DamageType.Fire:      return HitData.DamageType.Fire;
                case DamageType.Frost:     return HitData.DamageType.Frost;
                case DamageType.Lightning: return HitData.DamageType.Lightning;
                case DamageType.Poison:    return HitData.DamageType.Poison;
                case DamageType.Spirit:    return HitData.DamageType.Spirit;
                default:                      return HitData.DamageType.Physical; // fallback
            }
        }
    }
}
