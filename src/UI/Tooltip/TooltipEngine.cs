/*
 * Builds the rich-text tooltip for weapons and tools, in either a compact view or an expanded
 * combat view. FormatFullTooltip picks the view by calling IsExpanded on each call. Both views get
 * per-step damage ranges from DamagePipeline preview calls keyed by attack step names such as
 * "primary_1". The expanded view builds attack cards: one per group of identical primary chain
 * steps from GroupPrimarySteps, then one per secondary step. The first card is the baseline, and
 * later cards print only the values that differ from it. Two static registries, of sections and of
 * line providers, are kept sorted by priority and are appended only to the compact view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Attacks;
using VikingLib.Configuration;
using VikingLib.StatusEffects;
using VikingLib.Stats;

namespace VikingLib.UI.Tooltip
{
    public static class TooltipEngine
    {
        /// <summary>
        /// Registered sections, kept sorted by ascending Priority after every add, so the render
        /// loop can walk them in display order without sorting on each tooltip. A lower Priority
        /// renders earlier.
        /// </summary>
        private static readonly List<ITooltipSection> _sections = new List<ITooltipSection>();

        /// <summary>Registers a tooltip rendering class instance.</summary>
        public static void RegisterSection(ITooltipSection section)
        {
            // A null section is dropped rather than stored, so the render loop never has to
            // null-check entries.
            if (section == null) return;
            _sections.Add(section);
            // The whole list is re-sorted on each registration. List.Sort is not stable, so
            // sections that share a Priority have no guaranteed order relative to each other.
            // Registering the same instance twice keeps both entries, and it renders twice.
            _sections.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Returns extra lines for one item. Null or blank entries in the result are allowed,
        /// because GetCustomLines drops them.
        /// </summary>
        public delegate IEnumerable<string> CustomTooltipLineProvider(ItemTooltipContext context);

        /// <summary>
        /// Line providers wrapped with their priority, kept sorted in ascending order the same way
        /// as _sections.
        /// </summary>
        private static readonly List<PrioritizedLineProvider> _customLineProviders = new List<PrioritizedLineProvider>();

        /// <summary>
        /// Pairs a provider with the priority that is used only for sorting.
        /// </summary>
        private sealed class PrioritizedLineProvider
        {
            public int Priority { get; }
            public CustomTooltipLineProvider Provider { get; }
            public PrioritizedLineProvider(int priority, CustomTooltipLineProvider provider)
            {
                this.Priority = priority;
                this.Provider = provider;
            }
        }

        /// <summary>
        /// Flattens the output of every provider, in ascending priority order, into one list. A
        /// null sequence is skipped, and null or whitespace-only strings are filtered out, so a
        /// provider with nothing to say leaves no blank rows. With no providers, or a null context,
        /// an empty list comes back and no provider is called.
        /// </summary>
        public static List<string> GetCustomLines(ItemTooltipContext context)
        {
            var lines = new List<string>();
            if (_customLineProviders.Count == 0 || context == null) return lines;
            for (int i = 0; i < _customLineProviders.Count; i++)
            {
                var lp = _customLineProviders[i];
                // The returned sequence is enumerated right here, so any deferred provider code
                // runs while the tooltip is being built.
                var res = lp.Provider(context);
                if (res != null)
                {
                    foreach (var l in res)
                    {
                        if (!string.IsNullOrWhiteSpace(l))
                        {
                            lines.Add(l);
                        }
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// The default priority of 100 places providers registered without a priority after any
        /// provider registered with a lower number.
        /// </summary>
        public static void RegisterLineProvider(CustomTooltipLineProvider provider, int priority = 100)
        {
            if (provider == null) return;
            _customLineProviders.Add(new PrioritizedLineProvider(priority, provider));
            _customLineProviders.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Adapter for providers that need only the item and the player. The wrapping lambda reads
        /// ctx.Item and ctx.Player, then joins the same sorted list as the context-based overload.
        /// </summary>
        public static void RegisterLineProvider(Func<ItemDrop.ItemData, Player, IEnumerable<string>> provider, int priority = 100)
        {
            if (provider == null) return;
            RegisterLineProvider(ctx => provider(ctx.Item, ctx.Player), priority);
        }

        // ==========================================
        // Classification & Preview Calculations
        // ==========================================

        public static bool IsWeaponOrTool(ItemDrop.ItemData item)
        {
            // A null item, or an item without shared data, never counts as a weapon.
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return false;
            
            var type = item.m_shared.m_itemType;
            // These four item types count as weapons whatever their damage values are.
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.Bow ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return true;
            }
            
            // Torches and tools count only when they have an attack and some damage, chop damage
            // or pickaxe damage. For example, a tool with an m_attack but all-zero damages returns
            // false.
            if ((type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool) && item.m_shared.m_attack != null)
            {
                if (item.m_shared.m_damages.GetTotalDamage() > 0 || item.m_shared.m_damages.m_chop > 0 || item.m_shared.m_damages.m_pickaxe > 0)
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Chooses between the two layouts. In Toggle mode it returns the flag held in ModConfig.
        /// Otherwise it polls the configured key on every call, so in hold mode the layout follows
        /// the key frame by frame.
        /// </summary>
        public static bool IsExpanded()
        {
            if (ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle)
            {
                return ModConfig.IsTooltipToggleActive;
            }

            var key = ModConfig.TooltipExpandKey.Value;
            // If either Shift key is configured, holding either Shift key counts. A LeftShift
            // setting therefore also reacts to RightShift.
            if (key == KeyCode.LeftShift || key == KeyCode.RightShift)
                return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            
            return Input.GetKey(key);
        }

        /// <summary>
        /// Entry point for both layouts. It returns an empty string when the item has no shared
        /// data, and reads the expanded state once per call.
        /// </summary>
        public static string FormatFullTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            if (item?.m_shared == null) return string.Empty;
            
            if (!IsExpanded())
            {
                return FormatBaseWeaponTooltip(item, qualityLevel, crafting, worldLevel);
            }

            return FormatExtendedCombatDossier(item, qualityLevel, crafting, worldLevel);
        }

        /// <summary>
        /// Compact layout, appended in this order: description, quality, weight, crafter,
        /// durability, repair level, movement modifier, equip effect, first-hit damages with bleed
        /// and stagger, the expand hint, then registered sections and custom lines.
        /// </summary>
        private static string FormatBaseWeaponTooltip(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            var sb = new StringBuilder();

            var desc = item.m_shared.m_description;
            if (!string.IsNullOrEmpty(desc))
            {
                sb.Append(LocalizeSafe(desc));
                sb.Append("\n");
            }

            // Quality is shown only for items that can be upgraded past level 1.
            if (item.m_shared.m_maxQuality > 1)
                sb.Append($"\n$item_quality: <color=orange>{qualityLevel}</color>");
            sb.Append($"\n$item_weight: <color=orange>{item.GetWeight():0.0}</color>");

            if (!string.IsNullOrEmpty(item.m_crafterName))
                sb.Append($"\n$item_crafter: <color=orange>{item.m_crafterName}</color>");

            var maxDurability = item.GetMaxDurability(qualityLevel);
            if (maxDurability > 0)
            {
                // While crafting, only the maximum durability is shown. Otherwise current and
                // maximum are shown, e.g. "87/200".
                if (crafting)
                    sb.Append($"\n$item_durability: <color=orange>{maxDurability:0}</color>");
                else
                    sb.Append($"\n$item_durability: <color=orange>{item.m_durability:0}/{maxDurability:0}</color>");
            }

            // The repair station level needs ObjectDB and a recipe, and it appears only when that
            // level is above 0.
            if (item.m_shared.m_canBeReparied && !crafting && ObjectDB.instance != null)
            {
                var repairRecipe = ObjectDB.instance.GetRecipe(item);
                if (repairRecipe != null && repairRecipe.m_minStationLevel > 0)
                {
                    sb.Append($"\n$item_repairlevel: <color=orange>{repairRecipe.m_minStationLevel}</color>");
                }
            }

            // The threshold keeps near-zero modifiers from printing "+0%". A value of -0.05
            // becomes -5 and prints "-5%". The "+0;-0" format puts an explicit plus sign on
            // positive values.
            if (Mathf.Abs(item.m_shared.m_movementModifier) > 0.001f)
            {
                var val = item.m_shared.m_movementModifier * 100f;
                var str = val.ToString("+0;-0");
                sb.Append("\n$item_movement_modifier: <color=orange>" + str + "%</color>");
            }

            if (item.m_shared.m_equipStatusEffect != null)
            {
                sb.Append("\n" + item.m_shared.m_equipStatusEffect.GetTooltipString());
            }

            var player = GetLocalPlayerSafe();
            // Damages are taken for the requested quality and world level. The preview uses step
            // key "primary_1", so this view shows only the first hit of the primary chain.
            var damages = item.GetDamage(qualityLevel, worldLevel);
            DamagePipeline.EvaluatePreviewDamages(player, item, damages, item.m_shared.m_skillType, out var stepRanges, out _, out _, "primary_1");

            // Damage types whose minimum and maximum are both at or below 0.01 are skipped, so
            // zero entries from the pipeline do not print.
            foreach (var kvp in stepRanges.Where(kvp => kvp.Value.Min > 0.01f || kvp.Value.Max > 0.01f).ToList())
            {
                var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                var label = GetLocalizedDamageType(kvp.Key);
                var color = GetDamageTypeColor(kvp.Key);
                sb.Append("\n" + label + ": <color=" + color + ">" + range + "</color>");

                // Bleed and Stagger previews
                if (ModConfig.StaggerOverhaulEnabled.Value)
                {
                    if (kvp.Key == DamageType.Slash)
                    {
                        // The bleed fraction is the configured base plus the player's
                        // SlashBleedPercent stat, added together, then applied to the slash range.
                        // Slash 20-40 with 0.25 gives "Bleed: +5 - 10". With no local player, only
                        // the configured value applies.
                        var bleedPct = ModConfig.SlashBleedPercent.Value;
                        if (player != null) bleedPct += CharacterStatManager.GetStat(player, CharacterStatType.SlashBleedPercent);
                        if (bleedPct > 0.001f)
                        {
                            float bleedMin = kvp.Value.Min * bleedPct;
                            float bleedMax = kvp.Value.Max * bleedPct;
                            var bleedRange = FormatRange(bleedMin, bleedMax);
                            sb.Append("\n    <color=#B91C1C>Bleed: +" + bleedRange + "</color>");
                        }
                    }
                    else if (kvp.Key == DamageType.Blunt)
                    {
                        // Stagger takes the attack's stored multiplier, falling back to 1 only
                        // when there is no attack. It multiplies that by the player's
                        // StaggerDamage stat. Blunt 30 with multiplier 2 and stat 1 prints
                        // "Stagger: 60". BuildAttackCards, by contrast, replaces multipliers at or
                        // below 0.01 with 1.
                        float staggerMult = item.m_shared.m_attack?.m_staggerMultiplier ?? 1f;
                        if (player != null) staggerMult *= CharacterStatManager.GetStat(player, CharacterStatType.StaggerDamage);
                        float stagMin = kvp.Value.Min * staggerMult;
                        float stagMax = kvp.Value.Max * staggerMult;
                        var stagRange = FormatRange(stagMin, stagMax);
                        sb.Append("\n    <color=#F59E0B>Stagger: " + stagRange + "</color>");
                    }
                }
            }

            // The hint says "Press" for Toggle mode and "Hold" otherwise, matching the two
            // branches of IsExpanded.
            var expandKeyName = GetKeyLabel(ModConfig.TooltipExpandKey.Value);
            var action = ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle ? "Press" : "Hold";
            sb.Append("\n\n<color=#888888>[" + expandKeyName + "] " + action + ": Combat Details</color>");

            // The context is built after the base text. Sections are asked in priority order
            // whether to render, and empty renders add nothing.
            var context = new ItemTooltipContext(item, qualityLevel, crafting, worldLevel, GetLocalPlayerSafe());
            foreach (var s in _sections)
            {
                if (s.ShouldRender(context))
                {
                    var sectionText = s.Render(context);
                    if (!string.IsNullOrEmpty(sectionText))
                        sb.Append("\n" + sectionText);
                }
            }
            // Custom provider lines always follow the sections.
            foreach (var line in GetCustomLines(context))
                sb.Append("\n" + line);

            // The whole text goes through localization once, so $ tokens resolve, including any
            // tokens inside section or provider text.
            return LocalizeSafe(sb.ToString());
        }

        /// <summary>
        /// Inclusive, 1-based range of primary chain steps that share one attack card.
        /// </summary>
        internal class StepGroup
        {
            public int StartStep;
            public int EndStep;
        }

        /// <summary>
        /// Everything one attack card displays. BuildAttackCards fills it, and the dossier compares
        /// cards field by field against the baseline card.
        /// </summary>
        internal class AttackCardData
        {
            public string Title = "";
            public string StepKey = "";
            public Attack NativeAttack;
            public float Cleave;
            public float Stamina;
            public float Eitr;
            public int Knockback;
            public float StaggerMultiplier;
            /// <summary>
            /// Preview damage ranges per type for this card's step key. The map is replaced by the
            /// pipeline's output dictionary when the card is built.
            /// </summary>
            public Dictionary<DamageType, (float Min, float Max)> StepRanges = new Dictionary<DamageType, (float, float)>();
            public string OnHitStatusEffect;
            public float StatusEffectDuration;
            public string TraitLabel;
            public string TraitValue;
            public string TraitDescription;
        }

        /// <summary>
        /// Creates one card per group of identical adjacent primary steps, then one card per
        /// secondary step key when both the profile and the item have a secondary attack.
        /// GroupPrimarySteps always returns at least one group, so cards[0] is always the first
        /// primary group, which FormatExtendedCombatDossier uses as its baseline.
        /// </summary>
        internal static List<AttackCardData> BuildAttackCards(ItemDrop.ItemData item, int qualityLevel, float worldLevel, Character attacker)
        {
            var profile = WeaponAttackRegistry.GetProfile(item);
            var damages = item.GetDamage(qualityLevel, worldLevel);
            // Math.Max(1, …) makes a profile that reports a chain length of 0 or less still
            // produce a single primary step.
            int chainLength = Math.Max(1, profile.PrimaryChainLength);

            var active = GetActiveCombatTypes(damages);
            var groups = GroupPrimarySteps(profile, chainLength, active);

            var cards = new List<AttackCardData>();

            foreach (var grp in groups)
            {
                // Each card is keyed by the first step of its group. Later steps in the group are
                // not evaluated separately, because grouping found them identical.
                string stepKey = $"primary_{grp.StartStep}";
                string baseTitle;
                if (grp.StartStep == grp.EndStep)
                {
                    // Example: with chain length 3 grouped as [1-2] and [3], the titles are "Hit 1
                    // - 2" and "Hit 3 (Combo Finisher)". A single-step chain gets "Primary
                    // Attack". A single-step group that is not last gets "Hit 2".
                    baseTitle = (chainLength == 1) ? "Primary Attack" : 
                                (grp.StartStep == chainLength) ? $"Hit {grp.StartStep} (Combo Finisher)" : 
                                $"Hit {grp.StartStep}";
                }
                else
                {
                    baseTitle = $"Hit {grp.StartStep} - {grp.EndStep}";
                }

                // The preview is recomputed for each group from the same base damages, so per-step
                // differences come from the pipeline's handling of the step key.
                DamagePipeline.EvaluatePreviewDamages(attacker, item, damages, item.m_shared.m_skillType, out var stepRangesFull, out _, out _, stepKey);
                var atkAsset = item.m_shared.m_attack;
                // Force and stagger multipliers at or below 0.01, or a missing attack, become 1,
                // so an unset zero does not wipe out knockback or stagger.
                float forceMult = atkAsset != null && atkAsset.m_forceMultiplier > 0.01f ? atkAsset.m_forceMultiplier : 1f;
                float staggerMult = atkAsset != null && atkAsset.m_staggerMultiplier > 0.01f ? atkAsset.m_staggerMultiplier : 1f;
                float baseStam = atkAsset?.m_attackStamina ?? 0f;
                // The cost goes through the efficiency stat only when the base cost is positive
                // and there is an attacker; otherwise the raw cost is shown. The false argument
                // marks a primary attack.
                float stam = (baseStam > 0f && attacker != null) ? CharacterStatManager.GetEffectiveWeaponAttackCost(baseStam, attacker, item, false, CharacterStatType.AttackStaminaEfficiency) : baseStam;
                float baseEitr = atkAsset?.m_attackEitr ?? 0f;
                float eitr = (baseEitr > 0f && attacker != null) ? CharacterStatManager.GetEffectiveWeaponAttackCost(baseEitr, attacker, item, false, CharacterStatType.AttackEitrEfficiency) : baseEitr;

                // Cleave, the on-hit effect and the trait text come from the profile's modifiers
                // for the group's first step.
                var stepModifiers = profile.GetStep(stepKey);
                cards.Add(new AttackCardData
                {
                    Title = baseTitle,
                    StepKey = stepKey,
                    NativeAttack = atkAsset,
                    Cleave = stepModifiers.Cleave,
                    Stamina = stam,
                    Eitr = eitr,
                    Knockback = Mathf.RoundToInt(item.m_shared.m_attackForce * forceMult),
                    StaggerMultiplier = staggerMult,
                    OnHitStatusEffect = stepModifiers.OnHitStatusEffect,
                    StatusEffectDuration = stepModifiers.StatusEffectDuration,
                    TraitLabel = stepModifiers.TraitLabel,
                    TraitValue = stepModifiers.TraitValue,
                    TraitDescription = stepModifiers.TraitDescription,
                    StepRanges = stepRangesFull
                });
            }

            // Secondary cards need both the profile to declare a secondary and the item to
            // actually have one.
            if (profile.HasSecondary && item.HaveSecondaryAttack())
            {
                var secondaryAtkAsset = item.m_shared.m_secondaryAttack;
                // Each secondary step key gets its own card, in the order the profile returns the
                // keys.
                var secondaryStepKeys = profile.GetSecondaryStepKeys();

                foreach (var sKey in secondaryStepKeys)
                {
                    DamagePipeline.EvaluatePreviewDamages(attacker, item, damages, item.m_shared.m_skillType, out var stepRanges, out _, out _, sKey);
                    var sStepModifiers = profile.GetStep(sKey);
                    // Step modifiers may override force, stagger, stamina and eitr. A null
                    // override falls back to the secondary attack asset, then to 1 for multipliers
                    // or 0 for costs.
                    float forceMult = sStepModifiers.ForceMultiplier ?? (secondaryAtkAsset != null && secondaryAtkAsset.m_forceMultiplier > 0.01f ? secondaryAtkAsset.m_forceMultiplier : 1f);
                    float staggerMult = sStepModifiers.StaggerMultiplier ?? (secondaryAtkAsset != null && secondaryAtkAsset.m_staggerMultiplier > 0.01f ? secondaryAtkAsset.m_staggerMultiplier : 1f);
                    float baseStam = sStepModifiers.StaminaCost ?? (secondaryAtkAsset?.m_attackStamina ?? 0f);
                    // The true argument makes the efficiency calculation treat this as a secondary
                    // attack.
                    float stam = (baseStam > 0f && attacker != null) ? CharacterStatManager.GetEffectiveWeaponAttackCost(baseStam, attacker, item, true, CharacterStatType.AttackStaminaEfficiency) : baseStam;
                    float baseEitr = sStepModifiers.EitrCost ?? (secondaryAtkAsset?.m_attackEitr ?? 0f);
                    float eitr = (baseEitr > 0f && attacker != null) ? CharacterStatManager.GetEffectiveWeaponAttackCost(baseEitr, attacker, item, true, CharacterStatType.AttackEitrEfficiency) : baseEitr;

                    string sTitle;
                    // Any key other than the two special ones loses its first ten characters. For
                    // example, "secondary_slam" becomes "Secondary: slam", so such keys must carry
                    // that prefix.
                    if (sKey.Equals("secondary", StringComparison.OrdinalIgnoreCase))
                        sTitle = "Secondary Attack";
                    else if (sKey.Equals("secondary_pounce", StringComparison.OrdinalIgnoreCase))
                        sTitle = "Claw Pounce";
                    else
                        sTitle = "Secondary: " + sKey.Substring("secondary_".Length);

                    cards.Add(new AttackCardData
                    {
                        Title = sTitle,
                        StepKey = sKey,
                        NativeAttack = secondaryAtkAsset,
                        Cleave = sStepModifiers.Cleave,
                        Stamina = stam,
                        Eitr = eitr,
                        Knockback = Mathf.RoundToInt(item.m_shared.m_attackForce * forceMult),
                        StaggerMultiplier = staggerMult,
                        OnHitStatusEffect = sStepModifiers.OnHitStatusEffect,
                        StatusEffectDuration = sStepModifiers.StatusEffectDuration,
                        TraitLabel = sStepModifiers.TraitLabel,
                        TraitValue = sStepModifiers.TraitValue,
                        TraitDescription = sStepModifiers.TraitDescription,
                        StepRanges = stepRanges
                    });
                }
            }

            return cards;
        }

        /// <summary>
        /// Expanded layout: common properties, baseline damage, ranged metrics, baseline costs and
        /// knockback, then the differing values of every other card. Registered sections and custom
        /// lines are not appended here.
        /// </summary>
        private static string FormatExtendedCombatDossier(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            var sb = new StringBuilder();
            var player = GetLocalPlayerSafe();
            var profile = WeaponAttackRegistry.GetProfile(item);
            var damages = item.GetDamage(qualityLevel, worldLevel);
            int chainLength = Math.Max(1, profile.PrimaryChainLength);

            var active = GetActiveCombatTypes(damages);
            // Groups are recomputed from the same inputs BuildAttackCards uses. Here they only
            // label the baseline damage with the step span it covers.
            var groups = GroupPrimarySteps(profile, chainLength, active);
            var cards = BuildAttackCards(item, qualityLevel, worldLevel, player);
            // The card list is never empty, so index 0 is the first primary group.
            var baseline = cards[0];

            // 1. COMMON PROPERTIES
            sb.Append("<size=85%>");
            sb.Append("<color=#FFAA00><b>Common Properties:</b></color>");
            // Two-handed, bow and left-hand two-handed items are labelled two-handed. Everything
            // else, tools and torches included, is labelled one-handed.
            var weaponCategory = item.m_shared.m_itemType switch
            {
                ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => "$item_twohanded",
                _ => "$item_onehanded"
            };
            sb.Append("\nType: <color=#C0C0C0>" + weaponCategory + "</color>");

            // Block Power
            float blockSkill = player?.GetSkillFactor(Skills.SkillType.Blocking) ?? 0f;
            // Block power uses the Blocking skill factor, which is 0 without a player, then the
            // BlockPowerMultiplier stat, which is 1 without a player.
            float baseBlockPower = item.GetBlockPower(qualityLevel, blockSkill);
            float modBlock = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.BlockPowerMultiplier) : 1f;
            float blockPower = baseBlockPower * modBlock;
            // Parry Multiplier
            float timedBonus = item.m_shared.m_timedBlockBonus;
            float modParry = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.ParryMultiplier) : 1f;
            // Parry power is block × timed bonus × ParryMultiplier stat; 40 × 2 × 1 gives 80. It
            // is printed only when the timed bonus exceeds 1.
            float parryBlockPower = blockPower * timedBonus * modParry;
            // Backstab Bonus
            float backstabBonus = item.m_shared.m_backstabBonus;

            if (blockPower > 0)
            {
                if (timedBonus > 1f)
                    sb.Append($"\n$item_blockarmor: <color=orange>{blockPower:0}</color> (<color=yellow>Parry: {parryBlockPower:0}</color>)");
                else
                    sb.Append($"\n$item_blockarmor: <color=orange>{blockPower:0}</color>");
            }
            if (backstabBonus > 1f)
            {
                // The displayed backstab value is the raw bonus halved: a bonus of 3 prints
                // "1.5x". Bonuses of 1 or less are not shown.
                float mult = backstabBonus / 2f;
                sb.Append($"\n$item_backstab: <color=orange>{mult:F1}x</color>");
            }
            if (item.m_shared.m_equipStatusEffect != null)
            {
                // The effect's m_name is printed as stored. If it is a $ token, the final
                // localization pass resolves it.
                sb.Append($"\nBuff: <color=orange>{item.m_shared.m_equipStatusEffect.m_name}</color>");
            }

            // On-Hit Status Effect
            if (!string.IsNullOrEmpty(baseline.OnHitStatusEffect))
            {
                // The registry's display name is used when it exists; otherwise the raw effect id
                // is shown. The duration uses "0.#", so 6 prints "6s" and 2.5 prints "2.5s".
                var statusDef = StatusEffectRegistry.GetDefinition(baseline.OnHitStatusEffect);
                string statusName = !string.IsNullOrEmpty(statusDef?.DisplayName) ? statusDef.DisplayName : baseline.OnHitStatusEffect;
                sb.Append($"\nInflicts: <color=yellow>{statusName}</color> ({baseline.StatusEffectDuration:0.#}s)");
            }

            // Penetration/Trait details
            if (!string.IsNullOrEmpty(baseline.TraitValue))
            {
                // A trait value is shown with its label, defaulting to "Trait". The description is
                // shown only when there is no value.
                string traitLabel = !string.IsNullOrEmpty(baseline.TraitLabel) ? baseline.TraitLabel : "Trait";
                sb.Append($"\n{traitLabel}: <color=#EAA858>{baseline.TraitValue}</color>");
            }
            else if (!string.IsNullOrEmpty(baseline.TraitDescription))
            {
                sb.Append($"\n<color=#EAA858>{baseline.TraitDescription}</color>");
            }

            // The baseline ranges are filtered the same way as in the compact view, and this list
            // decides whether a damage block appears at all.
            var baselineFinalRanges = baseline.StepRanges.Where(kvp => kvp.Value.Min > 0.01f || kvp.Value.Max > 0.01f).ToList();

            // 2. DAMAGE
            if (baselineFinalRanges.Count > 0)
            {
                // With chain length 3 and a first group of [1-2], the label is "Damage (Hit 1 -
                // 2)". A single-step first group gives "Damage (Hit 1)". A one-step chain gives
                // plain "Damage".
                string dmgLabel = chainLength > 1 ? (groups[0].EndStep > 1 ? $"Damage (Hit 1 - {groups[0].EndStep})" : "Damage (Hit 1)") : "Damage";
                // A single damage type is printed inline, with its name in parentheses. Several
                // types are listed indented under the label.
                if (baselineFinalRanges.Count == 1)
                {
                    var kvp = baselineFinalRanges[0];
                    var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                    var label = GetLocalizedDamageType(kvp.Key);
                    var color = GetDamageTypeColor(kvp.Key);
                    sb.Append("\n" + dmgLabel + ": <color=" + color + ">" + range + "</color> (" + label + ")");
                    if (ModConfig.StaggerOverhaulEnabled.Value)
                    {
                        if (kvp.Key == DamageType.Slash)
                        {
                            // Bleed and stagger follow the same formulas as the compact view, so
                            // both layouts agree for the first primary hit.
                            float bleedPct = ModConfig.SlashBleedPercent.Value + (player != null ? CharacterStatManager.GetStat(player, CharacterStatType.SlashBleedPercent) : 0f);
                            if (bleedPct > 0.001f)
                            {
                                var bleedRange = FormatRange(kvp.Value.Min * bleedPct, kvp.Value.Max * bleedPct);
                                sb.Append($"\n    <color=#B91C1C>Bleed: +{bleedRange}</color>");
                            }
                        }
                        else if (kvp.Key == DamageType.Blunt)
                        {
                            float staggerMult = item.m_shared.m_attack?.m_staggerMultiplier ?? 1f;
                            if (player != null) staggerMult *= CharacterStatManager.GetStat(player, CharacterStatType.StaggerDamage);
                            var stagRange = FormatRange(kvp.Value.Min * staggerMult, kvp.Value.Max * staggerMult);
                            sb.Append($"\n    <color=#F59E0B>Stagger: {stagRange}</color>");
                        }
                    }
                }
                else
                {
                    sb.Append("\n" + dmgLabel + ":");
                    foreach (var kvp in baselineFinalRanges)
                    {
                        var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                        var label = GetLocalizedDamageType(kvp.Key);
                        var color = GetDamageTypeColor(kvp.Key);
                        sb.Append("\n  " + label + ": <color=" + color + ">" + range + "</color>");
                        if (ModConfig.StaggerOverhaulEnabled.Value)
                        {
                            if (kvp.Key == DamageType.Slash)
                            {
                                float bleedPct = ModConfig.SlashBleedPercent.Value + (player != null ? CharacterStatManager.GetStat(player, CharacterStatType.SlashBleedPercent) : 0f);
                                if (bleedPct > 0.001f)
                                {
                                    var bleedRange = FormatRange(kvp.Value.Min * bleedPct, kvp.Value.Max * bleedPct);
                                    sb.Append($"\n    <color=#B91C1C>Bleed: +{bleedRange}</color>");
                                }
                            }
                            else if (kvp.Key == DamageType.Blunt)
                            {
                                float staggerMult = item.m_shared.m_attack?.m_staggerMultiplier ?? 1f;
                                if (player != null) staggerMult *= CharacterStatManager.GetStat(player, CharacterStatType.StaggerDamage);
                                var stagRange = FormatRange(kvp.Value.Min * staggerMult, kvp.Value.Max * staggerMult);
                                sb.Append($"\n    <color=#F59E0B>Stagger: {stagRange}</color>");
                            }
                        }
                    }
                }
            }

            // 3. LONG-RANGE RANGED METRICS
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                // Bow-only metrics. Each one appears only when its source value is positive.
                if (item.m_shared.m_attack is { } atk)
                {
                    if (atk.m_drawDurationMin > 0)
                    {
                        float drawSpeed = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.BowDrawSpeed) : 1f;
                        // The draw time is divided by the BowDrawSpeed stat, clamped to at least
                        // 0.01 so a zero stat cannot divide by zero. A 0.8 s draw at speed 1.6
                        // prints "0.5s".
                        float effectiveDrawTime = atk.m_drawDurationMin / Mathf.Max(0.01f, drawSpeed);
                        sb.Append($"\nDraw Time: <color=yellow>{effectiveDrawTime:0.0}s</color>");
                    }
                    if (atk.m_drawStaminaDrain > 0)
                    {
                        float baseStam = atk.m_drawStaminaDrain;
                        // Draw stamina is a per-second drain, scaled by the draw-efficiency stat
                        // when a player exists.
                        float drawStamina = player != null ? CharacterStatManager.GetEffectiveActionCost(baseStam, player, CharacterStatType.BowDrawStaminaEfficiency) : baseStam;
                        sb.Append($"\nHold Stamina: <color=yellow>{drawStamina:0}/s</color>");
                    }
                    if (atk.m_projectileVel > 0)
                    {
                        sb.Append($"\nVelocity: <color=yellow>{atk.m_projectileVel:0}</color>");
                    }
                }
            }
            // Reload metrics apply to any weapon whose primary attack requires reloading, not only
            // bows.
            if (item.m_shared.m_attack?.m_requiresReload ?? false)
            {
                var srcAtk = item.m_shared.m_attack;
                if (srcAtk.m_reloadTime > 0)
                {
                    float reloadSpeed = player != null ? CharacterStatManager.GetStat(player, CharacterStatType.CrossbowReloadSpeed) : 1f;
                    // Same clamped division as the draw time, using the CrossbowReloadSpeed stat.
                    float effectiveReloadTime = srcAtk.m_reloadTime / Mathf.Max(0.01f, reloadSpeed);
                    sb.Append($"\nReload Time: <color=yellow>{effectiveReloadTime:0.0}s</color>");
                }
                if (srcAtk.m_reloadStaminaDrain > 0)
                {
                    float baseStam = srcAtk.m_reloadStaminaDrain;
                    float reloadStamina = player != null ? CharacterStatManager.GetEffectiveActionCost(baseStam, player, CharacterStatType.CrossbowReloadStaminaEfficiency) : baseStam;
                    sb.Append($"\nReload Stamina: <color=yellow>{reloadStamina:0}/s</color>");
                }
            }

            // 4. EXPANDED ADDITIONAL METRICS (Cleave, Stamina, Eitr, Knockback)
            bool isProjectileWeapon = (baseline.NativeAttack != null && (baseline.NativeAttack.m_attackType == Attack.AttackType.Projectile || baseline.NativeAttack.m_attackType == Attack.AttackType.TriggerProjectile || baseline.NativeAttack.m_attackProjectile != null)) ||
                                     item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_skillType == Skills.SkillType.Bows || item.m_shared.m_skillType == Skills.SkillType.Crossbows;
            // A weapon counts as projectile-based through its baseline attack type, a projectile
            // prefab, the bow item type or the bow or crossbow skill. Cleave is hidden for these.
            // Cleave is stored as a fraction, so 0.35 prints "35%".
            if (baseline.Cleave > 0.001f && !isProjectileWeapon)
            {
                sb.Append($"\nCleave: <color=yellow>{baseline.Cleave * 100f:F0}%</color>");
            }
            // Stamina and eitr are rounded to whole numbers for display, and values at or below
            // 0.01 are hidden.
            if (baseline.Stamina > 0.01f)
            {
                sb.Append($"\n$item_staminause: <color=yellow>{Mathf.RoundToInt(baseline.Stamina)}</color>");
            }
            if (baseline.Eitr > 0.01f)
            {
                sb.Append($"\n$item_eitruse: <color=yellow>{Mathf.RoundToInt(baseline.Eitr)}</color>");
            }
            if (baseline.Knockback > 0)
            {
                sb.Append($"\n$item_knockback: <color=yellow>{baseline.Knockback}</color>");
            }

            // 5. ATTACK PROFILE CARDS (Secondary attacks / Claw pounce)
            if (cards.Count > 1)
            {
                // The header appears only when at least one card exists beyond the baseline.
                sb.Append("\n\n<color=#FFAA00><b>Attack Profiles:</b></color>");
                foreach (var card in cards.Skip(1))
                {
                    // Each non-baseline card prints only what differs from the baseline.
                    RenderAttackCardOverrides(sb, card, baseline, player);
                }
            }

            // The footer mirrors the compact view's hint, pointing back to the standard view.
            var expandKeyName = GetKeyLabel(ModConfig.TooltipExpandKey.Value);
            var action = ModConfig.TooltipExpandBehavior.Value == TooltipExpandBehavior.Toggle ? "Press" : "Hold";
            sb.Append("\n\n<color=#888888>[" + expandKeyName + "] " + action + ": Standard View</color>");
            // Closes the size tag opened at the start, so all dossier text shares the reduced
            // size.
            sb.Append("</size>");

            return LocalizeSafe(sb.ToString());
        }

        /// <summary>
        /// Prints one card's title followed by only the values that differ from the baseline. A
        /// card identical to the baseline shows just its title.
        /// </summary>
        private static void RenderAttackCardOverrides(StringBuilder sb, AttackCardData card, AttackCardData baseline, Character attacker)
        {
            var cardRanges = card.StepRanges.Where(kvp => kvp.Value.Min > 0.01f || kvp.Value.Max > 0.01f).ToList();
            var baseRanges = baseline.StepRanges.Where(kvp => kvp.Value.Min > 0.01f || kvp.Value.Max > 0.01f).ToList();

            sb.Append($"\n\n<color=#FFD700>Attack: {card.Title}</color>");

            // Ranges are compared position by position: count, type at each index, and approximate
            // min and max. The same types listed in a different order therefore count as changed.
            bool damageChanged = cardRanges.Count != baseRanges.Count;
            if (!damageChanged)
            {
                for (int i = 0; i < cardRanges.Count; i++)
                {
                    if (cardRanges[i].Key != baseRanges[i].Key ||
                        !Mathf.Approximately(cardRanges[i].Value.Min, baseRanges[i].Value.Min) ||
                        !Mathf.Approximately(cardRanges[i].Value.Max, baseRanges[i].Value.Max))
                    {
                        damageChanged = true;
                        break;
                    }
                }
            }

            // This flag stops the stagger-only block further down from writing a second stagger
            // line when the damage block has already written one.
            bool staggerWrittenFromDamage = false;
            // Damage lines need both a change and at least one non-zero range. A card with no
            // ranges writes no damage.
            if (damageChanged && cardRanges.Count > 0)
            {
                if (cardRanges.Count == 1)
                {
                    var kvp = cardRanges[0];
                    var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                    var label = GetLocalizedDamageType(kvp.Key);
                    var color = GetDamageTypeColor(kvp.Key);
                    sb.Append("\n  Damage: <color=" + color + ">" + range + "</color> (" + label + ")");
                    if (ModConfig.StaggerOverhaulEnabled.Value)
                    {
                        if (kvp.Key == DamageType.Slash)
                        {
                            float bleedPct = ModConfig.SlashBleedPercent.Value + (attacker != null ? CharacterStatManager.GetStat(attacker, CharacterStatType.SlashBleedPercent) : 0f);
                            if (bleedPct > 0.001f)
                            {
                                var bleedRange = FormatRange(kvp.Value.Min * bleedPct, kvp.Value.Max * bleedPct);
                                sb.Append($"\n    <color=#B91C1C>Bleed: +{bleedRange}</color>");
                            }
                        }
                        else if (kvp.Key == DamageType.Blunt)
                        {
                            // Uses the card's own stagger multiplier times the attacker's
                            // StaggerDamage stat, or 1 without an attacker, so a secondary with
                            // its own multiplier shows its own stagger.
                            float staggerMult = card.StaggerMultiplier * (attacker != null ? CharacterStatManager.GetStat(attacker, CharacterStatType.StaggerDamage) : 1f);
                            var stagRange = FormatRange(kvp.Value.Min * staggerMult, kvp.Value.Max * staggerMult);
                            sb.Append($"\n    <color=#F59E0B>Stagger: {stagRange}</color>");
                            staggerWrittenFromDamage = true;
                        }
                    }
                }
                else
                {
                    sb.Append("\n  Damage:");
                    foreach (var kvp in cardRanges)
                    {
                        var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                        var label = GetLocalizedDamageType(kvp.Key);
                        var color = GetDamageTypeColor(kvp.Key);
                        sb.Append("\n    " + label + ": <color=" + color + ">" + range + "</color>");
                        if (ModConfig.StaggerOverhaulEnabled.Value)
                        {
                            if (kvp.Key == DamageType.Slash)
                            {
                                float bleedPct = ModConfig.SlashBleedPercent.Value + (attacker != null ? CharacterStatManager.GetStat(attacker, CharacterStatType.SlashBleedPercent) : 0f);
                                if (bleedPct > 0.001f)
                                {
                                    var bleedRange = FormatRange(kvp.Value.Min * bleedPct, kvp.Value.Max * bleedPct);
                                    sb.Append($"\n      <color=#B91C1C>Bleed: +{bleedRange}</color>");
                                }
                            }
                            else if (kvp.Key == DamageType.Blunt)
                            {
                                float staggerMult = card.StaggerMultiplier * (attacker != null ? CharacterStatManager.GetStat(attacker, CharacterStatType.StaggerDamage) : 1f);
                                var stagRange = FormatRange(kvp.Value.Min * staggerMult, kvp.Value.Max * staggerMult);
                                sb.Append($"\n      <color=#F59E0B>Stagger: {stagRange}</color>");
                                staggerWrittenFromDamage = true;
                            }
                        }
                    }
                }
            }

            // Reached when damage was unchanged or had no blunt line. Stagger can still differ
            // through the multiplier alone.
            if (!staggerWrittenFromDamage)
            {
                if (ModConfig.StaggerOverhaulEnabled.Value)
                {
                    // With the overhaul on, stagger prints only when the multiplier differs from
                    // the baseline and the card deals blunt damage.
                    if (!Mathf.Approximately(card.StaggerMultiplier, baseline.StaggerMultiplier))
                    {
                        // FirstOrDefault on the pair list returns a default pair with Max 0 when
                        // there is no blunt entry, so the check below skips it.
                        var bluntKvp = cardRanges.FirstOrDefault(k => k.Key == DamageType.Blunt);
                        if (bluntKvp.Value.Max > 0.01f)
                        {
                            float staggerMult = card.StaggerMultiplier * (attacker != null ? CharacterStatManager.GetStat(attacker, CharacterStatType.StaggerDamage) : 1f);
                            sb.Append($"\n  Stagger: <color=#F59E0B>{FormatRange(bluntKvp.Value.Min * staggerMult, bluntKvp.Value.Max * staggerMult)}</color>");
                        }
                    }
                }
                else
                {
                    // With the overhaul off, stagger shows when the multiplier exceeds 1.01 or
                    // differs from the baseline. It is the sum of non-chop, non-pickaxe ranges
                    // times the multiplier, with no player stat. Slash 10-20 plus fire 5 at
                    // multiplier 2 prints "30 - 50".
                    bool staggerSignificant = card.StaggerMultiplier > 1.01f || !Mathf.Approximately(card.StaggerMultiplier, baseline.StaggerMultiplier);
                    if (staggerSignificant)
                    {
                        var nonReactionRanges = cardRanges.Where(k => k.Key != DamageType.Chop && k.Key != DamageType.Pickaxe).ToList();
                        if (nonReactionRanges.Count > 0)
                        {
                            float sumMin = nonReactionRanges.Sum(k => k.Value.Min);
                            float sumMax = nonReactionRanges.Sum(k => k.Value.Max);
                            sb.Append($"\n  Stagger: <color=yellow>{FormatRange(sumMin * card.StaggerMultiplier, sumMax * card.StaggerMultiplier)}</color>");
                        }
                    }
                }
            }

            // Cleave prints only for non-projectile cards, and only when it differs from the
            // baseline's cleave.
            if (card.Cleave > 0.001f && (card.NativeAttack == null || (card.NativeAttack.m_attackType != Attack.AttackType.Projectile && card.NativeAttack.m_attackType != Attack.AttackType.TriggerProjectile && card.NativeAttack.m_attackProjectile == null)))
            {
                if (!Mathf.Approximately(card.Cleave, baseline.Cleave))
                {
                    sb.Append($"\n  Cleave: <color=yellow>{card.Cleave * 100f:F0}%</color>");
                }
            }
            // Costs are compared after rounding. A card at 10.4 against a baseline of 9.6 rounds
            // both to 10 and prints nothing.
            if (card.Stamina > 0.01f && Mathf.RoundToInt(card.Stamina) != Mathf.RoundToInt(baseline.Stamina))
            {
                sb.Append($"\n  $item_staminause: <color=yellow>{Mathf.RoundToInt(card.Stamina)}</color>");
            }
            if (card.Eitr > 0.01f && Mathf.RoundToInt(card.Eitr) != Mathf.RoundToInt(baseline.Eitr))
            {
                sb.Append($"\n  $item_eitruse: <color=yellow>{Mathf.RoundToInt(card.Eitr)}</color>");
            }
            if (card.Knockback > 0 && card.Knockback != baseline.Knockback)
            {
                sb.Append($"\n  $item_knockback: <color=yellow>{card.Knockback}</color>");
            }

            // The effect prints only when its id differs from the baseline's. The same effect with
            // a different duration is not repeated.
            if (!string.IsNullOrEmpty(card.OnHitStatusEffect) && card.OnHitStatusEffect != baseline.OnHitStatusEffect)
            {
                var statusDef = StatusEffectRegistry.GetDefinition(card.OnHitStatusEffect);
                string statusName = !string.IsNullOrEmpty(statusDef?.DisplayName) ? statusDef.DisplayName : card.OnHitStatusEffect;
                sb.Append($"\n  Inflicts: <color=yellow>{statusName}</color> ({card.StatusEffectDuration:0.#}s)");
            }

            // The trait value prints when it differs. The description branch runs when the value
            // is empty or equal to the baseline's, and the description itself differs.
            if (!string.IsNullOrEmpty(card.TraitValue) && card.TraitValue != baseline.TraitValue)
            {
                string traitLabel = !string.IsNullOrEmpty(card.TraitLabel) ? card.TraitLabel : "Trait";
                sb.Append($"\n  {traitLabel}: <color=#EAA858>{card.TraitValue}</color>");
            }
            else if (!string.IsNullOrEmpty(card.TraitDescription) && card.TraitDescription != baseline.TraitDescription)
            {
                sb.Append($"\n  <color=#EAA858>{card.TraitDescription}</color>");
            }
        }

        /// <summary>
        /// Damage lines only, from caller-supplied base damages and skill, always evaluated as step
        /// "primary_1". A null context sends the local player and a null item to the pipeline.
        /// Labels are localized individually and every line starts with a newline, ready to be
        /// appended.
        /// </summary>
        public static string FormatDamageTooltip(ItemTooltipContext context, HitData.DamageTypes baseDamages, Skills.SkillType skillType)
        {
            var player = context?.Player ?? GetLocalPlayerSafe();
            var item = context?.Item;
            DamagePipeline.EvaluatePreviewDamages(player, item, baseDamages, skillType, out var stepRanges, out _, out _, "primary_1");

            var finalRanges = stepRanges
                .Where(kvp => kvp.Value.Min > 0.01f || kvp.Value.Max > 0.01f)
                .ToList();

            var sb = new StringBuilder();
            foreach (var kvp in finalRanges)
            {
                var range = FormatRange(kvp.Value.Min, kvp.Value.Max);
                var label = GetLocalizedDamageType(kvp.Key);
                var color = GetDamageTypeColor(kvp.Key);
                sb.Append("\n" + label + ": <color=" + color + ">" + range + "</color>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits the primary chain into runs of adjacent steps with equal cleave, equal
        /// damage-type override and approximately equal multipliers for every active type. With
        /// chain length 3 where steps 1 and 2 match but 3 differs, the result is [1-2] and [3].
        /// </summary>
        internal static List<StepGroup> GroupPrimarySteps(WeaponAttackProfile profile, int chainLength, List<DamageType> activeTypes)
        {
            var groups = new List<StepGroup>();
            int currentStart = 1;

            // Each step is compared only with the step before it, so a step that matches a
            // non-adjacent step still starts a new group.
            for (int i = 2; i <= chainLength; i++)
            {
                var prevStep = $"primary_{i - 1}";
                var currStep = $"primary_{i}";

                bool identical = true;

                if (!Mathf.Approximately(profile.GetStep(prevStep).Cleave, profile.GetStep(currStep).Cleave))
                    identical = false;

                if (profile.GetStep(prevStep).OverrideDamageType != profile.GetStep(currStep).OverrideDamageType)
                    identical = false;

                foreach (var type in activeTypes)
                {
                    if (!Mathf.Approximately(profile.GetMultiplier(prevStep, type), profile.GetMultiplier(currStep, type)))
                    {
                        identical = false;
                        break;
                    }
                }

                // On a difference, the current run closes at the previous step and a new run opens
                // at this one.
                if (!identical)
                {
                    groups.Add(new StepGroup { StartStep = currentStart, EndStep = i - 1 });
                    currentStart = i;
                }
            }

            // The last run is always appended, so there is at least one group. A chain length of 1
            // skips the loop and yields [1-1].
            groups.Add(new StepGroup { StartStep = currentStart, EndStep = chainLength });
            return groups;
        }

        /// <summary>
        /// Lists the types with positive base damage, in a fixed order. Grouping uses this list to
        /// decide which per-type multipliers must match.
        /// </summary>
        internal static List<DamageType> GetActiveCombatTypes(HitData.DamageTypes d)
        {
            var active = new List<DamageType>();
            if (d.m_blunt > 0) active.Add(DamageType.Blunt);
            if (d.m_slash > 0) active.Add(DamageType.Slash);
            if (d.m_pierce > 0) active.Add(DamageType.Pierce);
            if (d.m_chop > 0) active.Add(DamageType.Chop);
            if (d.m_pickaxe > 0) active.Add(DamageType.Pickaxe);
            if (d.m_fire > 0) active.Add(DamageType.Fire);
            if (d.m_frost > 0) active.Add(DamageType.Frost);
            if (d.m_lightning > 0) active.Add(DamageType.Lightning);
            if (d.m_poison > 0) active.Add(DamageType.Poison);
            if (d.m_spirit > 0) active.Add(DamageType.Spirit);
            if (d.m_damage > 0) active.Add(DamageType.TrueDamage);
            // With no positive damage at all, Blunt stands in, so grouping still compares at least
            // one multiplier.
            if (active.Count == 0) active.Add(DamageType.Blunt);
            return active;
        }

        /// <summary>
        /// Both ends are rounded with Mathf.RoundToInt. When they round to the same integer, one
        /// number prints: 12.4 and 12.49 give "12", while 12.4 and 12.6 give "12 - 13".
        /// </summary>
        public static string FormatRange(float min, float max)
        {
            int minI = Mathf.RoundToInt(min);
            int maxI = Mathf.RoundToInt(max);
            return minI != maxI ? $"{minI} - {maxI}" : $"{minI}";
        }

        /// <summary>
        /// Left and right modifier keys collapse to one name. Any other key prints its KeyCode
        /// name, e.g. "Tab".
        /// </summary>
        public static string GetKeyLabel(KeyCode key)
        {
            return key switch
            {
                KeyCode.LeftShift or KeyCode.RightShift => "Shift",
                KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
                KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
                _ => key.ToString()
            };
        }

        /// <summary>
        /// Maps each type to its inventory token. Unlisted types, TrueDamage among them, use the
        /// enum name, which still passes through LocalizeSafe.
        /// </summary>
        public static string GetLocalizedDamageType(DamageType type)
        {
            var loc = type switch
            {
                DamageType.Blunt => "$inventory_blunt",
                DamageType.Slash => "$inventory_slash",
                DamageType.Pierce => "$inventory_pierce",
                DamageType.Chop => "$inventory_chop",
                DamageType.Pickaxe => "$inventory_pickaxe",
                DamageType.Fire => "$inventory_fire",
                DamageType.Frost => "$inventory_frost",
                DamageType.Lightning => "$inventory_lightning",
                DamageType.Poison => "$inventory_poison",
                DamageType.Spirit => "$inventory_spirit",
                _ => type.ToString()
            };
            var label = LocalizeSafe(loc);
            // The gray hint is appended after localization, so it stays untranslated text.
            if (type == DamageType.Chop) label += " <color=#888888>(Trees)</color>";
            else if (type == DamageType.Pickaxe) label += " <color=#888888>(Mining)</color>";
            return label;
        }

        /// <summary>
        /// Physical and tool types share yellow, and any unlisted type also falls back to yellow.
        /// </summary>
        public static string GetDamageTypeColor(DamageType type)
        {
            return type switch
            {
                DamageType.Blunt or DamageType.Slash or DamageType.Pierce or DamageType.Chop or DamageType.Pickaxe => "yellow",
                DamageType.Fire => "#FF7744",
                DamageType.Frost => "#88DDFF",
                DamageType.Lightning => "#C088FF",
                DamageType.Poison => "#66DD44",
                DamageType.Spirit => "#FFFFA0",
                DamageType.TrueDamage => "#FF4444",
                _ => "yellow"
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Player GetLocalPlayerSafe()
        {
            // Returns null if reading the local player throws. Callers treat null as having no
            // player and use base values in place of stats.
            try { return Player.m_localPlayer; } catch { return null; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string LocalizeSafe(string text)
        {
            // Null or empty input returns "". With no localization instance, or when Localize
            // throws, the input comes back unchanged.
            if (string.IsNullOrEmpty(text)) return "";
            try { return Localization.instance != null ? Localization.instance.Localize(text) : text; } catch { return text; }
        }
    }
}
