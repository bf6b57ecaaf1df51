using System;
using System.Collections.Generic;
using UnityEngine;

namespace VikingLib.Combat.Roll
{
    /// <summary>
    /// Central pipeline for rolling damage factors.
    /// Aggregates skill scaling and registered modifier handlers.
    /// </summary>
    public static class DamageRollPipeline
    {
        // --- Modifier Registry ---
        private class PrioritizedRollHandler
        {
            public int Priority { get; }
            public DamageRollHandler Handler { get; }

            public PrioritizedRollHandler(int priority, DamageRollHandler handler)
            {
                Priority = priority;
                Handler = handler;
            }
        }

        /// <summary>
        /// Kept sorted by Priority after every registration, so evaluation can walk the list in
        /// order without re-sorting.
        /// </summary>
        private static readonly List<PrioritizedRollHandler> _handlers = new();

        /// <summary>
        /// The last evaluated damage roll context. Useful for debugging, HUD displays, and combat logs.
        /// </summary>
        public static DamageRollContext? LastRoll { get; private set; }

        static DamageRollPipeline()
        {
            // Runs once on first use of the type, so the skill scaling handler is present unless
            // ClearHandlers removes it.
            RegisterDefaultHandlers();
        }

        /// <summary>
        /// Clears all damage roll modifier handlers.
        /// </summary>
        public static void ClearHandlers() => _handlers.Clear();

        /// <summary>
        /// Resets the damage roll pipeline to its factory defaults.
        /// </summary>
        public static void ResetToDefaults()
        {
            // Clearing first matters, because RegisterDefaultHandlers appends and would otherwise
            // leave a second copy of the skill handler.
            _handlers.Clear();
            SkillScalingProvider = new VanillaSkillScalingProvider();
            EnableSkillScaling = true;
            RegisterDefaultHandlers();
        }

        /// <summary>
        /// Registers a custom damage roll modifier handler with a execution priority (lowest runs first).
        /// </summary>
        public static void RegisterHandler(int priority, DamageRollHandler handler)
        {
            if (handler == null) return;
            _handlers.Add(new PrioritizedRollHandler(priority, handler));
            // List.Sort is not stable, so handlers that share a priority have no guaranteed
            // relative order.
            _handlers.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        }

        /// <summary>
        /// Provider for skill level scaling. Users can override this to inject custom metrics.
        /// </summary>
        public static ISkillScalingProvider SkillScalingProvider { get; set; } = new VanillaSkillScalingProvider();

        /// <summary>
        /// If true, the pipeline will automatically apply the skill scaling provider.
        /// </summary>
        public static bool EnableSkillScaling { get; set; } = true;

        /// <summary>
        /// Pre-registered default pipeline handlers.
        /// </summary>
        private static void RegisterDefaultHandlers()
        {
            // (1) Skill scaling handler (Priority 100)
            RegisterHandler(100, (DamageRollContext ctx) =>
            {
                // Leaves the bounds untouched when scaling is switched off or the provider was set
                // to null.
                if (!EnableSkillScaling || SkillScalingProvider == null) return;

                // With no attacker, a roll counts as a player roll whenever a local player exists,
                // so previews outside combat use player scaling.
                bool actualIsPlayer = ctx.Attacker != null ? ctx.Attacker.IsPlayer() : Player.m_localPlayer != null;

                // --- Fixed bounds when vanilla skill scaling is disabled ---
                if (SkillScalingProvider is VanillaSkillScalingProvider && !VikingLib.SkillSystem.VanillaSkillIntegration.EnableDamageRollScaling)
                {
                    // This branch only applies to the vanilla provider with damage roll scaling
                    // turned off; a custom provider always takes the path below.
                    if (!actualIsPlayer)
                    {
                        ctx.LowerBound *= VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollLowerBound;
                        ctx.UpperBound *= VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollUpperBound;
                        ctx.RecordStep("Creature Variance",
                            $"Scale Lower x{VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollLowerBound:F2}, Upper x{VikingLib.SkillSystem.VanillaSkillIntegration.CreatureDamageRollUpperBound:F2}");
                    }
                    else
                    {
                        ctx.LowerBound *= VikingLib.SkillSystem.VanillaSkillIntegration.FixedDamageRollLowerBound;
                        ctx.UpperBound *= VikingLib.SkillSystem.VanillaSkillIntegration.FixedDamageRollUpperBound;
                        ctx.RecordStep("Fixed Roll Baseline",
                            $"Scale Lower x{VikingLib.SkillSystem.VanillaSkillIntegration.FixedDamageRollLowerBound:F2}, Upper x{VikingLib.SkillSystem.VanillaSkillIntegration.FixedDamageRollUpperBound:F2}");
                    }
                    // Returns so the provider is not applied on top of the fixed bounds.
                    return;
                }
                // --- End fixed bounds ---

                // Use the skill scaling provider
                SkillScalingProvider.CalculateBounds(ctx, out var lowerScale, out var upperScale);
                // Multiplies into whatever earlier handlers left, so lower-priority handlers see
                // unscaled bounds and higher ones see scaled bounds.
                ctx.LowerBound *= lowerScale;
                ctx.UpperBound *= upperScale;

                // Format log step
                if (actualIsPlayer)
                {
                    // Reads the level only for the log label; the scale itself comes from the
                    // provider.
                    float skillLevel = ctx.Attacker != null ? ctx.Attacker.GetSkillLevel(ctx.SkillType) : (Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillLevel(ctx.SkillType) : 0);
                    string skillName = ctx.SkillType != Skills.SkillType.None ? $"{ctx.SkillType} Skill ({skillLevel:F0})" : "Player Skill";
                    ctx.RecordStep(skillName, $"Scale Lower x{lowerScale:F2}, Upper x{upperScale:F2}");
                }
                else
                {
                    ctx.RecordStep("Creature Variance", $"Scale Lower x{lowerScale:F2}, Upper x{upperScale:F2}");
                }
            });
        }

        /// <summary>
        /// Evaluates the current roll bounds (LowerBound and UpperBound) without performing a random roll.
        /// Useful for UI tooltips, combat log statistics, and simulations.
        /// </summary>
        public static DamageRollContext EvaluateBounds(Character attacker, Skills.SkillType skillType, ItemDrop.ItemData? weapon = null)
        {
            // An explicit weapon wins; otherwise a humanoid's equipped weapon is used, and
            // non-humanoids keep null.
            if (weapon == null && attacker is Humanoid h)
            {
                weapon = h.GetCurrentWeapon();
            }

            var context = new DamageRollContext(attacker, weapon, skillType);

            // Extract attack key from current humanoid attack
            if (attacker is Humanoid humanoid)
            {
                var borneAttack = Attacks.HumanoidAttackHelper.GetCurrentAttack(humanoid);
                if (borneAttack != null)
                {
                    bool isSecondary = Attacks.HumanoidAttackHelper.IsCurrentAttackSecondary(humanoid);
                    if (isSecondary)
                    {
                        context.AttackKey = "secondary";
                        context.AttackDisplayName = "Secondary Attack";
                    }
                    else
                    {
                        // Example: with a three-hit chain, level 2 gives step 3, key "primary_3",
                        // which is the final hit.
                        int chainLevel = Attacks.HumanoidAttackHelper.GetCurrentAttackChainLevel(borneAttack); // 0-indexed chain level
                        int step = chainLevel + 1; // 1-indexed step (primary_1, primary_2, etc.)
                        context.AttackKey = $"primary_{step}";

                        // The last hit of the chain is a combo finisher if the chain is long or the step has a high multiplier
                        var stepMods = Attacks.WeaponAttackRegistry.GetProfile(weapon).GetStep(context.AttackKey);
                        // The final hit requires a chain; with m_attackChainLevels of 0 no hit is
                        // ever marked final.
                        bool isFinal = borneAttack.m_attackChainLevels > 0 && chainLevel == borneAttack.m_attackChainLevels - 1;
                        bool hasHighMult = stepMods.DefaultMultiplier > 1.05f;

                        // A final hit is labelled a finisher when the chain has at least 3 hits,
                        // or when its step multiplier is above 1.05.
                        bool isFinisher = isFinal && (borneAttack.m_attackChainLevels >= 3 || hasHighMult);
                        context.AttackDisplayName = isFinisher
                            ? $"Combo Finisher (Hit {step}/{borneAttack.m_attackChainLevels})"
                            : $"Primary Hit {step}";
                    }
                }
            }

            // Run all modifier handlers in sorted priority order
            for (int i = 0; i < _handlers.Count; i++)
            {
                // Handlers mutate the shared context in place, so each one sees the results of
                // those before it.
                _handlers[i].Handler(context);
            }

            // Sanity clamp bounds (Lower <= Upper, non-negative)
            if (context.LowerBound < 0 || context.UpperBound < 0 || context.LowerBound > context.UpperBound)
            {
                // Negative bounds drop to 0 first; if lower still exceeds upper it is pulled down
                // to upper. Example: [1.2, 0.8] becomes [0.8, 0.8].
                context.LowerBound = Mathf.Max(0f, context.LowerBound);
                context.UpperBound = Mathf.Max(0f, context.UpperBound);
                if (context.LowerBound > context.UpperBound)
                {
                    context.LowerBound = context.UpperBound;
                }
                context.RecordStep("Bounds Clamping", "Clamp to valid range [Lower <= Upper]");
            }

            return context;
        }

        /// <summary>
        /// Performs a damage roll, returning a random factor between the evaluated bounds.
        /// </summary>
        public static float RollFactor(Character attacker, Skills.SkillType skillType, ItemDrop.ItemData? weapon = null)
        {
            var context = EvaluateBounds(attacker, skillType, weapon);

            // Equal bounds skip the random draw, so the factor is exact rather than a lerp that
            // could drift by float error.
            if (Mathf.Approximately(context.LowerBound, context.UpperBound))
            {
                context.RolledFactor = context.LowerBound;
            }
            else
            {
                // Random.value is in [0,1], so the factor always stays within the clamped bounds.
                context.RolledFactor = Mathf.Lerp(context.LowerBound, context.UpperBound, UnityEngine.Random.value);
            }

            // Only real rolls update LastRoll; EvaluateBounds alone never does.
            LastRoll = context;
            return context.RolledFactor;
        }
    }
}
