/*
 * Runs every damage event through one shared context and up to three callbacks. Hits on
 * characters, pieces, destructibles and terrain each get a context. Handlers registered per phase
 * run on it in ascending priority, and a trace is built when logging allows it. Each Process*Hit
 * call sets CurrentContext and runs the phases up to write-back. FinalizeHit then runs the
 * post-hit handlers, raises the kill, critical and stagger events, logs the trace and clears
 * CurrentContext. Only the terrain path calls FinalizeHit itself. Helpers also preview damage
 * ranges for tooltips, reflect damage back to an attacker and apply on-hit status effects with
 * resistance scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingLib.Combat.Telemetry;
using VikingLib.Configuration;

namespace VikingLib.Combat;

public static class DamagePipeline
{
    /// <summary>
    /// True from the moment a Process*Hit call stores its context until FinalizeHit clears that
    /// same context.
    /// </summary>
    public static bool IsActive => CurrentContext != null;
    public static DamageContext? CurrentContext { get; private set; }
    /// <summary>
    /// Assigned only in FinalizeHit and only when the finished hit carried a trace, so it keeps the
    /// most recent logged hit rather than the most recent hit.
    /// </summary>
    public static DamageTrace? LastTrace { get; private set; }

    /// <summary>
    /// Invoked directly rather than through RaiseEvent, so a throwing subscriber is not caught per
    /// subscriber; the finally block in FinalizeHit still clears CurrentContext.
    /// </summary>
    public static event Action<DamageTrace>? OnHitTraced;

    public static event Action<DamageContext>? OnHitTaken;
    public static event Action<DamageContext>? OnLethalHit;
    public static event Action<Character, Character, DamageContext>? OnKill;
    public static event Action<Character, Character, DamageContext>? OnCauseStagger;
    public static event Action<Character, Character, DamageContext>? OnStaggerHit;
    public static event Action<Character, Character, DamageContext>? OnCriticalHit;
    public static event Action<Character, Character, HitData>? OnParry;
    public static event Action<Character, Character, HitData>? OnDodge;

    /// <summary>
    /// Raised in the same place and under the same condition as OnCauseStagger.
    /// </summary>
    [Obsolete("Use OnCauseStagger or OnStaggerHit directly.")]
    public static event Action<Character, Character, DamageContext>? OnStagger;

    public static HitData.DamageModifier CurrentSignificantModifier { get; internal set; } = HitData.DamageModifier.Normal;

    private class PrioritizedHandler
    {
        public int Priority { get; }
        public DamagePhaseHandler Handler { get; }
        public PrioritizedHandler(int priority, DamagePhaseHandler handler) { Priority = priority; Handler = handler; }
    }

    /// <summary>
    /// Holds one list per DamagePhase value, filled by the static constructor, so indexing with any
    /// defined phase finds a list; each list is kept sorted by ascending priority.
    /// </summary>
    private static readonly Dictionary<DamagePhase, List<PrioritizedHandler>> _phaseHandlers = new();

    /// <summary>
    /// The lists must exist before RegisterAll runs, because registration indexes the dictionary by
    /// phase.
    /// </summary>
    static DamagePipeline()
    {
        foreach (DamagePhase phase in Enum.GetValues(typeof(DamagePhase)))
        {
            _phaseHandlers[phase] = new List<PrioritizedHandler>();
        }
        
        DefaultPhaseHandlers.RegisterAll();
    }

    /// <summary>
    /// A null handler is ignored. The same handler may be added twice and will then run twice. The
    /// list is re-sorted after every add. List.Sort is not stable, so handlers with equal priority
    /// have no guaranteed relative order.
    /// </summary>
    public static void RegisterHandler(DamagePhase phase, int priority, DamagePhaseHandler handler)
    {
        if (handler == null) return;
        var handlers = _phaseHandlers[phase];
        handlers.Add(new PrioritizedHandler(priority, handler));
        handlers.Sort((a, b) => a.Priority.CompareTo(b.Priority));
    }

    /// <summary>
    /// These wrappers only fix the phase; priority ordering is shared with every other handler in
    /// that phase.
    /// </summary>
    public static void RegisterTargetFilter(int priority, DamagePhaseHandler handler) => RegisterHandler(DamagePhase.PreCheck, priority, handler);
    public static void RegisterAttackerModifier(int priority, DamagePhaseHandler handler) => RegisterHandler(DamagePhase.AttackerModifiers, priority, handler);
    public static void RegisterTargetModifier(int priority, DamagePhaseHandler handler) => RegisterHandler(DamagePhase.TargetDefenses, priority, handler);
    public static void RegisterMitigationHandler(int priority, DamagePhaseHandler handler) => RegisterHandler(DamagePhase.Mitigation, priority, handler);
    public static void RegisterPostHitProc(int priority, DamagePhaseHandler handler) => RegisterHandler(DamagePhase.PostHitProcs, priority, handler);
    /// <summary>
    /// Runs a single phase on its own, stopping at the first handler that cancels the context.
    /// Unlike ExecutePipeline, it does not resolve phase modifiers or raise any event.
    /// </summary>
    public static void ExecutePhaseHandlers(DamagePhase phase, DamageContext ctx)
    {
        if (ctx == null) return;
        ctx.CurrentPhase = phase;
        if (_phaseHandlers.TryGetValue(phase, out var handlers))
        {
            for (int i = 0; i < handlers.Count; i++)
            {
                handlers[i].Handler(ctx);
                if (ctx.IsCancelled) break;
            }
        }
    }

    public static void ApplyStepOnHitStatusEffect(DamageContext ctx) => DefaultPhaseHandlers.ApplyStepOnHitStatusEffect(ctx);

    public static void ApplyPiercePrecision(DamageContext ctx) => DefaultPhaseHandlers.ApplyPiercePrecision(ctx);

    public static void ApplySlashBleed(DamageContext ctx) => DefaultPhaseHandlers.ApplySlashBleed(ctx);

    /// <summary>
    /// Uses the hit's own attacker when it can be found. Otherwise it falls back to the local
    /// player, but only when the hit names no attacker or names the local player's id. A hit from
    /// an unknown remote id therefore stays attacker-less.
    /// </summary>
    public static Character? ResolveAttacker(HitData hit)
    {
        var attacker = hit.GetAttacker();
        if (attacker == null && Player.m_localPlayer != null)
        {
            if (hit.m_attacker.IsNone() || hit.m_attacker == Player.m_localPlayer.GetZDOID())
            {
                attacker = Player.m_localPlayer;
            }
        }
        return attacker;
    }

    /// <summary>
    /// The context is published in CurrentContext before the phases run, so handlers and patches
    /// can reach it. This method does not finalize the hit, so the caller is expected to call
    /// FinalizeHit to fire post-hit events and clear CurrentContext.
    /// </summary>
    public static DamageContext ProcessCharacterHit(Character target, HitData hit)
    {
        var attacker = ResolveAttacker(hit);

        DamageTrace? trace = ShouldLogTrace(attacker, target) ? new DamageTrace(attacker?.GetHoverName() ?? "Unknown", target.GetHoverName(), hit.m_damage) : null;
        PopulateWeaponTraceMetadata(trace, attacker, hit);

        var ctx = new DamageContext(hit, attacker, target, trace);
        CurrentContext = ctx;
        ExecutePipeline(ctx);
        return ctx;
    }

    public static DamageContext ProcessPieceHit(WearNTear piece, HitData hit)
    {
        var attacker = ResolveAttacker(hit);

        // The trace check passes no target, so in local-player logging mode a piece hit is traced
        // only when the local player is the attacker.
        DamageTrace? trace = ShouldLogTrace(attacker, null) ? new DamageTrace(attacker?.GetHoverName() ?? "Unknown", piece.gameObject.name, hit.m_damage) : null;
        PopulateWeaponTraceMetadata(trace, attacker, hit);

        var ctx = new DamageContext(hit, attacker, piece, trace);
        CurrentContext = ctx;
        ExecutePipeline(ctx);
        return ctx;
    }

    /// <summary>
    /// Unlike the character and piece paths, a missing attacker here falls back to the local player
    /// even when the hit names some other attacker id.
    /// </summary>
    public static DamageContext ProcessDestructibleHit(IDestructible destructible, HitData hit, string? targetDisplayName = null)
    {
        var attacker = ResolveAttacker(hit) ?? Player.m_localPlayer;

        // An explicit display name wins; otherwise a Unity component reports its GameObject name,
        // and any other implementation reports its type name.
        string displayName = targetDisplayName ?? (destructible is Component comp ? comp.gameObject.name : destructible.GetType().Name);

        DamageTrace? trace = ShouldLogTrace(attacker, null)
            ? new DamageTrace(attacker?.GetHoverName() ?? "Unknown", displayName, hit.m_damage)
            : null;

        PopulateWeaponTraceMetadata(trace, attacker, hit);

        // Defense values for the destructible come from the registry and are handed to the
        // context, so mitigation handlers see them.
        var defense = VikingLib.Combat.Defense.EntityDefenseRegistry.GetDefense(destructible);
        var ctx = new DamageContext(hit, attacker, destructible, defense, trace);

        CurrentContext = ctx;
        ExecutePipeline(ctx);
        return ctx;
    }

    /// <summary>
    /// Terrain has no target object and gets zero-valued defense data. This path finalizes the hit
    /// itself, so a caller must not call FinalizeHit again for the returned context.
    /// </summary>
    public static DamageContext ProcessTerrainHit(Character? attacker, HitData hit, string targetDisplayName = "Terrain (Ground)")
    {
        DamageTrace? trace = ShouldLogCombatTrace(attacker, null)
            ? new DamageTrace(attacker?.GetHoverName() ?? "Unknown", targetDisplayName, hit.m_damage)
            : null;

        PopulateWeaponTraceMetadata(trace, attacker, hit);

        var defense = new VikingLib.Combat.Defense.EntityDefenseData(0f, 0f);
        var ctx = new DamageContext(hit, attacker, (IDestructible?)null, defense, trace);

        CurrentContext = ctx;
        ExecutePipeline(ctx);
        FinalizeHit(ctx);
        return ctx;
    }

    /// <summary>
    /// Fills the trace with attacker level, weapon, skill, attack step, base damage and roll factor
    /// so the report can separate weapon stats from scaling. It does nothing when either the trace
    /// or the attacker is null.
    /// </summary>
    private static void PopulateWeaponTraceMetadata(DamageTrace? trace, Character? attacker, HitData hit)
    {
        if (trace == null || attacker == null) return;

        trace.AttackerLevel = attacker.GetLevel();
        if (!attacker.IsPlayer() && trace.AttackerLevel > 1)
        {
            // Example: a level 3 non-player attacker gets 1 + (3 - 1) * 0.5 = 2.0; players and
            // level 1 creatures leave the multiplier unset.
            trace.CreatureLevelMultiplier = 1f + ((trace.AttackerLevel - 1) * 0.5f);
        }

        ItemDrop.ItemData? weapon = null;
        VikingLib.Combat.Attacks.AttackStepModifiers? step = null;

        // 1. Resolve weapon and attack metadata first so initial trace damage matches the actual profile
        if (VikingLib.Combat.Attacks.WeaponAttackRegistry.TryGetHitAttack(hit, out var stepInfo))
        {
            weapon = stepInfo.Weapon;
            trace.AttackStepKey = stepInfo.StepKey;
            step = stepInfo.Profile.GetStep(stepInfo.StepKey);

            // TargetIndex is zero-based, so the first of three targets reads "(Target #1/3)"; a
            // multi-chunk pickaxe special takes precedence over the target count.
            if (stepInfo.IsPickaxeSpecial && stepInfo.PickaxeChunkCount > 1)
            {
                trace.AttackDisplayName = $"{stepInfo.DisplayName} (Chunk #{stepInfo.TargetIndex + 1}/{stepInfo.PickaxeChunkCount})";
            }
            else if (stepInfo.TargetCount > 1)
            {
                trace.AttackDisplayName = $"{stepInfo.DisplayName} (Target #{stepInfo.TargetIndex + 1}/{stepInfo.TargetCount})";
            }
            else
            {
                trace.AttackDisplayName = stepInfo.DisplayName;
            }
        }
        else if (VikingLib.Combat.Roll.DamageRollPipeline.LastRoll != null &&
                 !string.IsNullOrEmpty(VikingLib.Combat.Roll.DamageRollPipeline.LastRoll.AttackDisplayName))
        {
            // When the hit has no registered attack step, the last roll's attack key and name
            // label the trace instead.
            trace.AttackStepKey = VikingLib.Combat.Roll.DamageRollPipeline.LastRoll.AttackKey;
            trace.AttackDisplayName = VikingLib.Combat.Roll.DamageRollPipeline.LastRoll.AttackDisplayName;
        }

        // The equipped weapon is used only when the registry did not supply one.
        if (weapon == null && attacker is Humanoid humanoid)
        {
            weapon = humanoid.GetCurrentWeapon();
        }

        if (weapon != null)
        {
            // Falls back to the raw shared name when no localization instance exists.
            trace.WeaponName = Localization.instance != null ? Localization.instance.Localize(weapon.m_shared.m_name) : weapon.m_shared.m_name;
            trace.WeaponBaseDamage = weapon.GetDamage();
            trace.SkillType = weapon.m_shared.m_skillType;
            
            if (attacker is Player player)
            {
                trace.SkillLevel = player.GetSkillLevel(trace.SkillType);
            }

            // Pick up attack step from registry if hit didn't have it (fallback for attack logging)
            if (step == null && !string.IsNullOrEmpty(trace.AttackStepKey))
            {
                // With a step key but no step from the hit registration, the step is looked up
                // from the weapon's profile.
                step = VikingLib.Combat.Attacks.WeaponAttackRegistry.GetProfile(weapon).GetStep(trace.AttackStepKey);
            }
        }

        // 2. Evaluate unscaled base weapon damage for this attack step (to separate core weapon stats from level and skill bonuses)
        if (step != null)
        {
            // The step's base-damage adjustment is applied to a copy that is then stored back,
            // since the trace value is a nullable struct.
            if (trace.WeaponBaseDamage.HasValue)
            {
                var stepBaseDamage = trace.WeaponBaseDamage.Value;
                VikingLib.Patches.AttackModifierPatch.ApplyAttackStepBaseDamage(ref stepBaseDamage, step);
                trace.WeaponBaseDamage = stepBaseDamage;
            }
        }

        // 3. Verify and patch remaining damage gap (vanilla flat bonuses like Pickaxe Special chunks)
        if (trace.WeaponBaseDamage.HasValue)
        {
            // Only blunt, slash and pierce take part; elemental and other types in the base damage
            // are left as they were.
            var baseDmg = trace.WeaponBaseDamage.Value;
            float hitTotal = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            float baseTotal = baseDmg.m_blunt + baseDmg.m_slash + baseDmg.m_pierce;
            if (hitTotal > 0.001f && baseTotal > 0.001f)
            {
                bool hasOverride = step != null && step.OverrideDamageType.HasValue;
                // Skips rebalancing when the hit carries blunt that the base lacks, unless the
                // step overrides the damage type to blunt.
                if (baseDmg.m_blunt > 0.001f || (hasOverride && step!.OverrideDamageType!.Value == DamageType.Blunt) || hit.m_damage.m_blunt <= 0.001f)
                {
                    float hitBluntRatio = hit.m_damage.m_blunt / hitTotal;
                    float hitSlashRatio = hit.m_damage.m_slash / hitTotal;
                    float hitPierceRatio = hit.m_damage.m_pierce / hitTotal;
                    float baseBluntRatio = baseDmg.m_blunt / baseTotal;
                    float baseSlashRatio = baseDmg.m_slash / baseTotal;
                    float basePierceRatio = baseDmg.m_pierce / baseTotal;
                    // A gap above one percentage point in any share triggers the rebalance.
                    // Example: base slash 40 against a hit of slash 30 and pierce 10 gives shares
                    // 1.0/0 versus 0.75/0.25. The base becomes slash 30 and pierce 10, keeping the
                    // base total of 40.
                    if (Mathf.Abs(hitBluntRatio - baseBluntRatio) > 0.010f ||
                        Mathf.Abs(hitSlashRatio - baseSlashRatio) > 0.010f ||
                        Mathf.Abs(hitPierceRatio - basePierceRatio) > 0.010f)
                    {
                        baseDmg.m_blunt = baseTotal * hitBluntRatio;
                        baseDmg.m_slash = baseTotal * hitSlashRatio;
                        baseDmg.m_pierce = baseTotal * hitPierceRatio;
                        trace.WeaponBaseDamage = baseDmg;
                    }
                }
            }
        }

        // 4. Calculate combined skill/roll variance factor (captures all final damage scaling multipliers)
        var lastRoll = VikingLib.Combat.Roll.DamageRollPipeline.LastRoll;
        // The last roll is used only if it was made for this same attacker; otherwise a stale roll
        // from another character could be reported.
        if (lastRoll != null && lastRoll.Attacker == attacker)
        {
            trace.RollLowerBound = lastRoll.LowerBound;
            trace.RollUpperBound = lastRoll.UpperBound;
            trace.SkillRollFactor = lastRoll.RolledFactor;
            trace.RollSteps.Clear();
            trace.RollSteps.AddRange(lastRoll.Steps);
        }
        else
        {
            if (trace.WeaponBaseDamage.HasValue)
            {
                float baseTotal = trace.WeaponBaseDamage.Value.GetTotalDamage();
                if (baseTotal > 0.01f)
                {
                    // Derived as hit total over base total, so a hit of 60 against a base of 40
                    // reports a factor of 1.5; bases at or below 0.01 leave the factor unset.
                    trace.SkillRollFactor = hit.GetTotalDamage() / baseTotal;
                }
            }
        }
    }

    /// <summary>
    /// Runs the phases in numeric order 0 through 5 on the shared context. After each phase's
    /// handlers it resolves that phase's modifiers, and it writes the result back into the HitData
    /// at the end.
    /// </summary>
    private static void ExecutePipeline(DamageContext ctx)
    {
        // For character targets, capture stagger state BEFORE handlers run/state flags are changed.
        // This is required to correctly separate "hit stagger" from "victim hit-reactions".
        if (ctx.Target != null)
        {
            ctx.TargetWasStaggering = ctx.Target.IsStaggering();
        }

        // Phases are reached by casting the loop index, so their order follows the enum's numeric
        // values rather than the dictionary.
        for (int i = 0; i <= 5; i++)
        {
            var phase = (DamagePhase)i;
            ctx.CurrentPhase = phase;

            var handlers = _phaseHandlers[phase];
            for (int h = 0; h < handlers.Count; h++)
            {
                handlers[h].Handler(ctx);
                // Cancelling stops the remaining handlers of this phase, but the modifiers for the
                // phase are still resolved before the outer loop exits.
                if (ctx.IsCancelled) break;
            }

            // After Target Defenses: Let target develop intent/status if not cancelled (avoid firing for dummy terrain/structures)
            if (phase == DamagePhase.TargetDefenses && !ctx.IsCancelled && ctx.Target != null && !ctx.IsPreview)
            {
                // Fires after the defense handlers but before this phase's modifiers are resolved,
                // and never for previews, cancelled hits or non-character targets.
                RaiseEvent(OnHitTaken, ctx);
            }
            
            ctx.ResolvePhaseModifiers();
            if (ctx.IsCancelled) break;

            // After Final Damage Assembly: Check for lethal blow (skip for World/Environment targets and previews)
            if (phase == DamagePhase.Execution && ctx.Target != null && !ctx.IsPreview)
            {
                float health = ctx.Target.GetHealth();
                // The health > 0 test keeps an already-dead target from being flagged. Example:
                // health 50 and total damage 55 marks the hit lethal, and the event fires once.
                if (health > 0f && ctx.GetTotalDamage() >= health)
                {
                    ctx.IsLethal = true;
                    RaiseEvent(OnLethalHit, ctx);
                }
            }
        }

        // Reached after a cancellation break as well, so a cancelled hit still has its context
        // values written into the HitData.
        ctx.WriteBackToHitData();
    }

    /// <summary>
    /// Calls each subscriber separately, so one that throws is logged and the rest still run.
    /// </summary>
    private static void RaiseEvent(Action<DamageContext>? evt, DamageContext ctx)
    {
        if (evt == null) return;
        foreach (var del in evt.GetInvocationList())
        {
            try
            {
                ((Action<DamageContext>)del)(ctx);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log.LogError($"[VikingLib] Combat event subscriber threw: {ex}");
            }
        }
    }

    private static void RaiseEvent(Action<Character, Character, DamageContext>? evt, Character attacker, Character victim, DamageContext ctx)
    {
        if (evt == null) return;
        foreach (var del in evt.GetInvocationList())
        {
            try
            {
                ((Action<Character, Character, DamageContext>)del)(attacker, victim, ctx);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log.LogError($"[VikingLib] Combat event subscriber threw: {ex}");
            }
        }
    }

    /// <summary>
    /// Arguments are passed defender first, unlike the kill and stagger events, which pass attacker
    /// then victim.
    /// </summary>
    internal static void RaiseParry(Character defender, Character attacker, HitData hit)
    {
        if (OnParry == null) return;
        foreach (var del in OnParry.GetInvocationList())
        {
            try
            {
                ((Action<Character, Character, HitData>)del)(defender, attacker, hit);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log.LogError($"[VikingLib] OnParry subscriber threw: {ex}");
            }
        }
    }

    internal static void RaiseDodge(Character defender, Character attacker, HitData hit)
    {
        if (OnDodge == null) return;
        foreach (var del in OnDodge.GetInvocationList())
        {
            try
            {
                ((Action<Character, Character, HitData>)del)(defender, attacker, hit);
            }
            catch (Exception ex)
            {
                VikingLibPlugin.Log.LogError($"[VikingLib] OnDodge subscriber threw: {ex}");
            }
        }
    }

    /// <summary>
    /// Runs the post-hit handlers and raises the outcome events. It also logs and announces the
    /// trace, and always releases CurrentContext even if a step throws.
    /// </summary>
    public static void FinalizeHit(DamageContext ctx)
    {
        try
        {
            ctx.CurrentPhase = DamagePhase.PostHitProcs;

            if (ctx.Target != null && !ctx.IsPreview && !ctx.IsCancelled)
            {
                // Reads health at call time, so the flag reflects a kill only when the damage has
                // already reached the target.
                ctx.IsKillingBlow = ctx.Target.IsDead() || ctx.Target.GetHealth() <= 0f;
            }

            var handlers = _phaseHandlers[DamagePhase.PostHitProcs];
            // These handlers run without a cancellation check, so they see cancelled and preview
            // contexts too.
            for (int h = 0; h < handlers.Count; h++)
            {
                handlers[h].Handler(ctx);
            }

            ctx.ResolvePhaseModifiers();

            if (ctx.Target != null && ctx.Attacker != null && !ctx.IsPreview && !ctx.IsCancelled)
            {
                if (ctx.Flags.HasFlag(DamageFlags.CriticalHit))
                {
                    RaiseEvent(OnCriticalHit, ctx.Attacker, ctx.Target, ctx);
                }

                // Kill and stagger events are exclusive: a killing blow fires OnKill and no
                // stagger events.
                if (ctx.IsKillingBlow)
                {
                    RaiseEvent(OnKill, ctx.Attacker, ctx.Target, ctx);
                }
                else
                {
                    // Fire aggressive stagger metrics when attacker caused a fresh stagger (but not on killing blows)
                    if (ctx.CausedStagger)
                    {
                        RaiseEvent(OnCauseStagger, ctx.Attacker, ctx.Target, ctx);
                        RaiseEvent(OnStagger, ctx.Attacker, ctx.Target, ctx);
                    }

                    // Fire defensive reactive metric when target was already staggering at start of hit
                    if (ctx.TargetWasStaggering)
                    {
                        RaiseEvent(OnStaggerHit, ctx.Attacker, ctx.Target, ctx);
                    }
                }
            }

            if (ctx.Trace != null)
            {
                LastTrace = ctx.Trace;
                string report = ctx.Trace.ToFormattedReport();
                VikingLibPlugin.Log.LogInfo(report);

                // Player chat feedback with critical hit indicator
                if (ModConfig.ShowCombatChatFeedback.Value && ctx.Attacker is Player)
                {
                    // Terrain hits have none of the three targets, so they are logged but not
                    // announced in chat.
                    if (ctx.Target != null || ctx.DestructibleTarget != null || ctx.TargetPiece != null)
                    {
                        string chatMsg = $"[VikingLib] Dealt {ctx.GetTotalDamage():F1} dmg to {ctx.Trace.TargetName}";
                        if (ctx.Flags.HasFlag(DamageFlags.CriticalHit))
                        {
                            chatMsg += " (CRIT!)";
                        }
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, chatMsg);
                    }
                }

                OnHitTraced?.Invoke(ctx.Trace);
            }
        }
        finally
        {
            // Cleared only if no other hit has replaced the context in the meantime, so finalizing
            // an outer hit cannot erase a newer one.
            if (CurrentContext == ctx)
            {
                CurrentContext = null;
            }
        }
    }

    /// <summary>
    /// Off never logs and AllCombat always logs. Any other mode logs only hits where the local
    /// player is the attacker or the target, and always returns false when there is no local
    /// player.
    /// </summary>
    public static bool ShouldLogCombatTrace(Character? attacker, Character? target = null)
    {
        var mode = ModConfig.LoggingMode.Value;
        if (mode == DamageLoggingMode.Off) return false;
        if (mode == DamageLoggingMode.AllCombat) return true;

        if (Player.m_localPlayer != null)
        {
            if (attacker == Player.m_localPlayer || target == Player.m_localPlayer)
            {
                return true;
            }
        }

        return false;
    }

    private static bool ShouldLogTrace(Character? attacker, Character? target) => ShouldLogCombatTrace(attacker, target);

    /// <summary>
    /// Builds two target-less preview hits scaled to the lower and upper roll bounds. It applies
    /// the attack step and runs only the AttackerModifiers handlers on both, then reports per-type
    /// min/max ranges and totals.
    /// </summary>
    public static void EvaluatePreviewDamages(
        Character? attacker,
        ItemDrop.ItemData? weapon,
        HitData.DamageTypes baseDamages,
        Skills.SkillType skillType,
        out Dictionary<DamageType, (float Min, float Max)> ranges,
        out float totalMin,
        out float totalMax,
        string stepKey = "primary_1")
    {
        // The out values are set before any work, so callers get an empty result if a later call
        // throws.
        ranges = new Dictionary<DamageType, (float, float)>();
        totalMin = 0f;
        totalMax = 0f;

        // Calculate bounds factors using the static preview evaluator
        var rollBounds = VikingLib.Combat.Roll.DamageRollPipeline.EvaluateBounds(attacker, skillType, weapon);
        float lowerFactor = rollBounds.LowerBound;
        float upperFactor = rollBounds.UpperBound;

        // Construct temporary HitData clones scaled to lower/upper roll factors
        var hitMin = new HitData { m_damage = ScaleDamageTypes(baseDamages, lowerFactor), m_skill = skillType };
        if (attacker != null) hitMin.SetAttacker(attacker);

        var hitMax = new HitData { m_damage = ScaleDamageTypes(baseDamages, upperFactor), m_skill = skillType };
        if (attacker != null) hitMax.SetAttacker(attacker);

        // Apply attack step modifiers to ensure fraction and base scaling match exactly
        if (weapon != null)
        {
            var profile = VikingLib.Combat.Attacks.WeaponAttackRegistry.GetProfile(weapon);
            var step = profile.GetStep(stepKey);
            // Step adjustments are applied after roll scaling. Example: base slash 20 with bounds
            // 0.75 and 1.0 starts at 15 and 20 before the step and handlers act.
            VikingLib.Patches.AttackModifierPatch.ApplyAttackStepBaseDamage(ref hitMin.m_damage, step);
            VikingLib.Patches.AttackModifierPatch.ApplyAttackStepBaseDamage(ref hitMax.m_damage, step);

            var stepInfo = new VikingLib.Combat.Attacks.WeaponAttackInfo(stepKey, stepKey, weapon, profile);
            // Registering the step info lets handlers look up the attack for these preview hits as
            // they would for a real one.
            VikingLib.Combat.Attacks.WeaponAttackRegistry.RegisterHitAttack(hitMin, stepInfo);
            VikingLib.Combat.Attacks.WeaponAttackRegistry.RegisterHitAttack(hitMax, stepInfo);
        }

        var ctxMin = new DamageContext(hitMin, attacker, (Character?)null, null) { IsPreview = true, CurrentPhase = DamagePhase.AttackerModifiers };
        var ctxMax = new DamageContext(hitMax, attacker, (Character?)null, null) { IsPreview = true, CurrentPhase = DamagePhase.AttackerModifiers };

        // Execute AttackerModifiers phase handlers safely
        if (_phaseHandlers.TryGetValue(DamagePhase.AttackerModifiers, out var attackerHandlers))
        {
            for (int h = 0; h < attackerHandlers.Count; h++)
            {
                try
                {
                    attackerHandlers[h].Handler(ctxMin);
                    // Both contexts share one try, so if a handler throws on the minimum hit it is
                    // skipped for the maximum hit too.
                    attackerHandlers[h].Handler(ctxMax);
                }
                catch (Exception ex)
                {
                    VikingLibPlugin.Log?.LogWarning($"[VikingLib Tooltip Preview] Handler exception: {ex.Message}");
                }
            }
        }

        ctxMin.ResolvePhaseModifiers();
        ctxMax.ResolvePhaseModifiers();

        foreach (DamageType dt in Enum.GetValues(typeof(DamageType)))
        {
            float minDmg = ctxMin.GetDamage(dt);
            float maxDmg = ctxMax.GetDamage(dt);

            // A type is reported only when either end exceeds 0.01, so types absent from the
            // weapon do not appear in the result.
            if (minDmg > 0.01f || maxDmg > 0.01f)
            {
                ranges[dt] = (minDmg, maxDmg);
                totalMin += minDmg;
                totalMax += maxDmg;
            }
        }
    }

    /// <summary>
    /// Scales all eleven damage fields, including the untyped m_damage field, by the same factor.
    /// </summary>
    private static HitData.DamageTypes ScaleDamageTypes(HitData.DamageTypes dt, float factor)
    {
        var copy = dt.Clone();
        copy.m_blunt *= factor;
        copy.m_slash *= factor;
        copy.m_pierce *= factor;
        copy.m_chop *= factor;
        copy.m_pickaxe *= factor;
        copy.m_fire *= factor;
        copy.m_frost *= factor;
        copy.m_lightning *= factor;
        copy.m_poison *= factor;
        copy.m_spirit *= factor;
        copy.m_damage *= factor;
        return copy;
    }

    /// <summary>
    /// Reflects a percentage of damage back to the original attacker.
    /// </summary>
    /// <param name="defender">The character reflecting the damage.</param>
    /// <param name="attacker">The original attacker to receive the reflected damage.</param>
    /// <param name="originalCtx">The pipeline context of the incoming damage.</param>
    /// <param name="ratio">The percentage of damage to reflect (0.0 to 1.0).</param>
    /// <param name="overrideType">Optional override damage type (null reflects original damage types).</param>
    /// <param name="source">Source label for logging/telemetry.</param>
    /// <returns>True if reflected damage was applied to the attacker.</returns>
    public static bool ReflectDamage(
        Character defender,
        Character attacker,
        DamageContext originalCtx,
        float ratio,
        DamageType? overrideType = null,
        string source = "Damage Reflection")
    {
        if (defender == null || attacker == null || originalCtx == null) return false;
        if (attacker.IsDead() || defender.IsDead()) return false;

        // Exclude already-reflected hits to prevent infinite feedback loops
        if ((originalCtx.Flags & DamageFlags.IsReflected) != 0) return false;

        float incomingTotal = originalCtx.GetTotalDamage();
        // A negative ratio is clamped to zero. Example: 100 incoming at ratio 0.25 reflects 25. A
        // zero incoming total gives zero and returns at the threshold check before the division
        // below.
        float reflectDamageTotal = incomingTotal * Mathf.Max(0f, ratio);

        if (reflectDamageTotal <= 0.05f) return false;

        // The defender is set as the attacker of the new hit, so the reflected damage is
        // attributed to the defender.
        var reflectHit = new HitData
        {
            m_point = attacker.GetCenterPoint(),
            m_dir = (attacker.transform.position - defender.transform.position).normalized,
            m_hitType = HitData.HitType.Undefined,
            m_attacker = defender.GetZDOID(),
            m_blockable = true,
            m_dodgeable = true,
            m_pushForce = 0f
        };

        if (overrideType != null)
        {
            SetHitDamageByType(ref reflectHit.m_damage, overrideType.Value, reflectDamageTotal);
        }
        else
        {
            // Scale all original damage types proportionally
            float factor = reflectDamageTotal / incomingTotal;
            // Only the physical, elemental, poison and spirit types are copied; chop, pickaxe and
            // true damage are not reflected.
            reflectHit.m_damage.m_blunt = originalCtx.GetDamage(DamageType.Blunt) * factor;
            reflectHit.m_damage.m_slash = originalCtx.GetDamage(DamageType.Slash) * factor;
            reflectHit.m_damage.m_pierce = originalCtx.GetDamage(DamageType.Pierce) * factor;
            reflectHit.m_damage.m_fire = originalCtx.GetDamage(DamageType.Fire) * factor;
            reflectHit.m_damage.m_frost = originalCtx.GetDamage(DamageType.Frost) * factor;
            reflectHit.m_damage.m_lightning = originalCtx.GetDamage(DamageType.Lightning) * factor;
            reflectHit.m_damage.m_poison = originalCtx.GetDamage(DamageType.Poison) * factor;
            reflectHit.m_damage.m_spirit = originalCtx.GetDamage(DamageType.Spirit) * factor;
        }

        // The IsReflected flag on this registration is what the check above reads on the next
        // context, stopping reflections from bouncing back.
        var info = new VikingLib.Combat.Attacks.WeaponAttackInfo("reflected_retaliation", source)
        {
            Flags = DamageFlags.CanTriggerProcs | DamageFlags.IsReflected
        };
        VikingLib.Combat.Attacks.WeaponAttackRegistry.RegisterHitAttack(reflectHit, info);

        attacker.Damage(reflectHit);
        return true;
    }

    /// <summary>
    /// TrueDamage maps to the untyped m_damage field; any value not listed leaves the damage
    /// unchanged.
    /// </summary>
    private static void SetHitDamageByType(ref HitData.DamageTypes dt, DamageType type, float amount)
    {
        switch (type)
        {
            case DamageType.Blunt: dt.m_blunt = amount; break;
            case DamageType.Slash: dt.m_slash = amount; break;
            case DamageType.Pierce: dt.m_pierce = amount; break;
            case DamageType.Chop: dt.m_chop = amount; break;
            case DamageType.Pickaxe: dt.m_pickaxe = amount; break;
            case DamageType.Fire: dt.m_fire = amount; break;
            case DamageType.Frost: dt.m_frost = amount; break;
            case DamageType.Lightning: dt.m_lightning = amount; break;
            case DamageType.Poison: dt.m_poison = amount; break;
            case DamageType.Spirit: dt.m_spirit = amount; break;
            case DamageType.TrueDamage: dt.m_damage = amount; break;
        }
    }

    /// <summary>
    /// Applies a proper vanilla status effect to a target (e.g. "SE_Burning", "Burning", "Frost", "Poison", "SE_Wet", "Shield").
    /// </summary>
    /// <param name="attacker">The source attacker.</param>
    /// <param name="target">The character to receive the status effect.</param>
    /// <param name="effectNameOrId">SE prefab name (e.g. "Burning", "SE_Knockback") or sticky cosmetic ID (e.g. "SE_Bleed", "SE_Rot").</param>
    /// <param name="value">Damage tick / strength value (e.g. 5.0 fire tick).</param>
    /// <param name="duration">Optional duration in seconds (0 = use default).</param>
    public static bool ApplyOnHitStatus(Character attacker, Character target, string effectNameOrId, float value, float duration)
    {
        // Forwards to the main overload with the arguments reordered.
        return ApplyOnHitStatus(target, effectNameOrId, value, duration, attacker);
    }

    /// <summary>
    /// Returns whether the effect was applied. Bleed is checked first, so its immunity and scaling
    /// hold for both the registry path and the vanilla path.
    /// </summary>
    public static bool ApplyOnHitStatus(Character target, string effectNameOrId, float value, float duration, Character? attacker = null)
    {
        if (target == null || target.IsDead() || string.IsNullOrEmpty(effectNameOrId))
            return false;

        if (effectNameOrId.Equals("SE_Bleed", StringComparison.OrdinalIgnoreCase))
        {
            if (!VikingLib.Combat.Defense.EntityDefenseRegistry.CanBleed(target))
            {
                return false; // Immune to Bleed
            }

            // The resistance stat is used as a multiplier, not a percentage reduction. A value at
            // or below 0.001 blocks the effect, and a value of 0.5 halves a 10-point tick to 5.
            float bleedRes = VikingLib.Stats.CharacterStatManager.GetStat(target, VikingLib.Stats.CharacterStatType.ResistanceBleed);
            if (bleedRes <= 0.001f)
            {
                return false; // 100% bleed immunity via Equipment
            }
            value *= bleedRes; // Scale bleed tick damage
        }

        // 1. Check for Core-Slice Parent (Dynamically create/trigger slice)
        if (VikingLib.StatusEffects.StatusEffectRegistry.GetDefinition(effectNameOrId) != null)
        {
            VikingLib.StatusEffects.StatusEffectRegistry.ApplySlice(target, effectNameOrId, value, duration);
            return true;
        }

        // 2. Standard Vanilla SEMan Status Effect
        var seMan = target.GetSEMan();
        if (seMan != null)
        {
            if (effectNameOrId.Equals("Frost", StringComparison.OrdinalIgnoreCase))
            {
                float frostRes = VikingLib.Stats.CharacterStatManager.GetStat(target, VikingLib.Stats.CharacterStatType.ResistanceFrost);
                if (frostRes <= 0.001f)
                {
                    return false; // 100% frost immunity
                }
                // A zero duration stays zero after scaling, so the effect's default duration is
                // kept.
                duration *= frostRes; // Scale duration by Frost Resistance
            }
            else if (effectNameOrId.Equals("Poison", StringComparison.OrdinalIgnoreCase))
            {
                float poisonRes = VikingLib.Stats.CharacterStatManager.GetStat(target, VikingLib.Stats.CharacterStatType.ResistancePoison);
                if (poisonRes <= 0.001f)
                {
                    return false; // 100% poison immunity
                }
                duration *= poisonRes; // Scale duration by Poison Resistance
            }

            // The effect is looked up by the stable hash of the given name, and its timer is reset
            // if it is already active.
            var se = seMan.AddStatusEffect(StringExtensionMethods.GetStableHashCode(effectNameOrId), resetTime: true);
            if (se != null)
            {
                if (duration > 0f)
                {
                    se.m_ttl = duration;
                }
                return true;
            }
        }

        return false;
    }
}
