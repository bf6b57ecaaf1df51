/*
 * Records how one hit's damage changes and renders that record as text in one of three layouts. A
 * caller creates a trace with the attacker, the target and the starting damage. It then sets the
 * weapon, skill, roll and level properties and appends to four lists: phase-tagged generic steps,
 * per-type tier records, mitigation records and roll steps. ToFormattedReport takes the layout
 * from an override or the configured value, and the tree, compact and audit formatters all read
 * the same state, doing only display arithmetic. Hit ids come from one counter shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using VikingLib.Configuration;
using VikingLib.Combat.Roll;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Records a single combat hit's chronological damage transformation pipeline.
    /// </summary>
    public class DamageTrace
    {
        /// <summary>
        /// Shared by all instances and advanced only through Interlocked.Increment in the
        /// constructor, so traces built on different threads still get distinct ids; the first
        /// trace receives 1 because Increment returns the new value.
        /// </summary>
        private static long _hitCounter = 0;

        // Identity & Metadata
        public ulong HitId { get; }
        /// <summary>
        /// Taken in UTC when the trace is constructed; none of the formatters print it.
        /// </summary>
        public DateTime Timestamp { get; }
        public string AttackerName { get; }
        public string TargetName { get; }

        // Damage Inputs & Outputs
        public HitData.DamageTypes InitialDamage { get; }
        /// <summary>
        /// Tier breakdowns (Flat / Increased / Multipliers) for each affected damage type.
        /// </summary>
        public List<TierRecord> AttackerTierRecords { get; } = new List<TierRecord>();
        /// <summary>
        /// Set from the starting damage in the constructor and changed only when a caller assigns
        /// it; every layout ends with whatever value this holds at formatting time.
        /// </summary>
        public HitData.DamageTypes FinalDamage { get; set; }

        /// <summary>
        /// One entry per RecordMitigation call, printed in insertion order; any entry makes the
        /// Mitigation section appear and counts as a modification in all layouts.
        /// </summary>
        public List<MitigationRecord> MitigationRecords { get; } = new List<MitigationRecord>();

        // Equipment & Progression Context
        public string? WeaponName { get; set; }
        public string? AttackStepKey { get; set; }
        /// <summary>
        /// Resolved attack animation name for debugging combo/attack identification.
        /// </summary>
        public string? AttackDisplayName { get; set; }
        /// <summary>
        /// The tree layout prints the Weapon line only when this has a value and WeaponName is
        /// non-empty; otherwise it falls back to an Attacker Base line built from InitialDamage.
        /// </summary>
        public HitData.DamageTypes? WeaponBaseDamage { get; set; }
        /// <summary>
        /// None acts as "no skill": the tree layout omits the skill text for it, while the compact
        /// and audit layouts print the value as it stands.
        /// </summary>
        public Skills.SkillType SkillType { get; set; } = Skills.SkillType.None;
        public float SkillLevel { get; set; } = 0f;

        // Progression Diagnostics (DPS random roll factor + Level scaling)
        public float SkillRollFactor { get; set; } = 1.0f;
        /// <summary>
        /// Together with RollUpperBound, the bounds are printed only when both are strictly
        /// positive, so the 0 defaults mean "no bounds recorded" in the tree and compact layouts;
        /// the audit roll result line prints them whenever roll steps exist.
        /// </summary>
        public float RollLowerBound { get; set; } = 0f;
        public float RollUpperBound { get; set; } = 0f;
        /// <summary>
        /// When non-empty, each layout prints these steps through their own Format method, passing
        /// 0 in the tree and compact layouts and 21 in the audit layout, and the tree layout drops
        /// the inline skill text.
        /// </summary>
        public List<RollStepRecord> RollSteps { get; } = new List<RollStepRecord>();
        /// <summary>
        /// Star count is this value minus one, so level 3 prints " [★★ Level 3]"; levels of 1 or
        /// below print nothing.
        /// </summary>
        public int AttackerLevel { get; set; } = 1;
        /// <summary>
        /// Shown only above 1.001 so values that differ from 1 only by float noise stay hidden;
        /// e.g. 1.5 at level 2 prints " | Level Scaling: x1.50 (1 Stars)".
        /// </summary>
        public float CreatureLevelMultiplier { get; set; } = 1.0f;

        // Generic Pipeline Steps (Telemetry - Phases 1, 2, and 5)
        public List<TraceStep> GenericSteps { get; } = new List<TraceStep>();

        /// <summary>
        /// Null or empty names are replaced with placeholders so report headers never show a blank
        /// attacker or target.
        /// </summary>
        public DamageTrace(string attackerName, string targetName, HitData.DamageTypes initialDamage)
        {
            // Atomic increment keeps ids unique across threads; the long result is cast to the
            // ulong HitId.
            HitId = (ulong)Interlocked.Increment(ref _hitCounter);
            Timestamp = DateTime.UtcNow;
            AttackerName = string.IsNullOrEmpty(attackerName) ? "Unknown Attacker" : attackerName;
            TargetName = string.IsNullOrEmpty(targetName) ? "Unknown Target" : targetName;
            // Both damage properties are taken from Clone() results, so InitialDamage and
            // FinalDamage hold equal values until FinalDamage is reassigned.
            InitialDamage = initialDamage.Clone();
            FinalDamage = initialDamage.Clone();
        }

        /// <summary>
        /// Records a generic pipeline step modification.
        /// </summary>
        public void RecordStep(DamagePhase phase, string source, string operation, float delta, string details = "")
        {
            // Steps keep insertion order, and each formatter filters them by phase, so order
            // within a phase is the printed order; only AttackerModifiers, TargetDefenses and
            // PostHitProcs steps are printed, so steps tagged with any other phase are stored but
            // never shown.
            GenericSteps.Add(new TraceStep(phase, source, operation, delta, details));
        }

        /// <summary>
        /// Records tier modifiers applied to a damage type.
        /// </summary>
        public void RecordTierModifiers(TierRecord record)
        {
            // No merging by damage type: two records for the same type both appear, each with its
            // own base, result and tier lines.
            AttackerTierRecords.Add(record);
        }


        /// <summary>
        /// Records defense mitigation.
        /// </summary>
        public void RecordMitigation(MitigationRecord record)
        {
            // Appended as given; each record becomes one block in the mitigation output of every
            // layout.
            MitigationRecords.Add(record);
        }


        /// <summary>
        /// Generates a formatted report using either the specified override format or the active configuration.
        /// </summary>
        public string ToFormattedReport(DamageLogFormat? formatOverride = null)
        {
            // An explicit override wins; otherwise the configured value is read on every call, so
            // a configuration change applies to the next report produced.
            DamageLogFormat format = formatOverride ?? ModConfig.LogFormat.Value;
            // Any value other than Compact or Audit, including unrecognized enum values, produces
            // the tree layout.
            return format switch
            {
                DamageLogFormat.Tree => FormatTree(),
                DamageLogFormat.Compact => FormatCompact(),
                DamageLogFormat.Audit => FormatAudit(),
                _ => FormatTree()
            };
        }

        /// <summary>
        /// Formats the trace as a clean SITREP hierarchical tree.
        /// </summary>
        private string FormatTree()
        {
            // Builds a box-drawing tree in which ├── marks a child with later siblings and └──
            // marks the last one.
            var sb = new StringBuilder();

            string levelStr = "";
            if (AttackerLevel > 1)
            {
                // Same star header as the other layouts: AttackerLevel 4 gives three stars and "
                // [★★★ Level 4]".
                int stars = AttackerLevel - 1;
                string starIcons = new string('★', stars);
                levelStr = $" [{starIcons} Level {AttackerLevel}]";
            }
            sb.AppendLine($"[VikingLib Hit #{HitId}] {AttackerName}{levelStr} -> {TargetName}");

            // Weapon & Skill diagnostics
            if (!string.IsNullOrEmpty(WeaponName) && WeaponBaseDamage.HasValue)
            {
                // The factor is always shown here; the range is appended only with both bounds
                // positive, e.g. factor 0.87 with bounds 0.75 and 1.00 gives " (Roll: 0.87x in
                // [0.75 .. 1.00])".
                string rollStr = RollLowerBound > 0f && RollUpperBound > 0f ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])" : $" (Roll: {SkillRollFactor:F2}x)";
                // The skill name and level appear only when a skill is set and no roll steps were
                // recorded; otherwise only the roll text remains, since the roll step list below
                // then shows the detail.
                string skillStr = SkillType != Skills.SkillType.None && RollSteps.Count == 0 ? $" | {SkillType} Skill {SkillLevel:F0}{rollStr}" : rollStr;
                string levelCreatureStr = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
                string styleStr = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";
                sb.AppendLine($"├── Weapon: {WeaponName}{styleStr} | Base: {FormatDamageTypes(WeaponBaseDamage.Value)}{skillStr}{levelCreatureStr}");
                if (RollSteps.Count > 0)
                {
                    // Roll steps nest under the weapon line; the final step is drawn with └── to
                    // close the sub-list.
                    sb.AppendLine("│   └── Roll Bounds Pipeline:");
                    for (int i = 0; i < RollSteps.Count; i++)
                    {
                        var step = RollSteps[i];
                        bool isLast = i == RollSteps.Count - 1;
                        string connector = isLast ? "└──" : "├──";
                        sb.AppendLine($"│       {connector} {step.Format(0)}");
                    }
                }
            }
            else
            {
                // Unlike the weapon branch, no roll text at all is printed here unless both bounds
                // are positive.
                string rollStr = RollLowerBound > 0f && RollUpperBound > 0f ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])" : "";
                string levelCreatureStr = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
                // Without weapon context the line shows InitialDamage, the damage given to the
                // constructor.
                sb.AppendLine($"├── Attacker Base: {FormatDamageTypes(InitialDamage)}{rollStr}{levelCreatureStr}");
                if (RollSteps.Count > 0)
                {
                    sb.AppendLine("│   └── Roll Bounds Pipeline:");
                    for (int i = 0; i < RollSteps.Count; i++)
                    {
                        var step = RollSteps[i];
                        bool isLast = i == RollSteps.Count - 1;
                        string connector = isLast ? "└──" : "├──";
                        sb.AppendLine($"│       {connector} {step.Format(0)}");
                    }
                }
            }

            // Phase lists are rebuilt with FindAll on every call, so the report always matches the
            // trace's current contents.
            bool hasAttackerMods = AttackerTierRecords.Count > 0;
            bool hasArmorMit = MitigationRecords.Count > 0;
            var attModifiers = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var defenses = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHits = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            // The "Pure Hit" line appears only when all five sources are empty; a trace with only
            // mitigation records still prints the phase sections.
            if (!hasAttackerMods && attModifiers.Count == 0 && !hasArmorMit && defenses.Count == 0 && postHits.Count == 0)
            {
                sb.AppendLine("├── No modifications applied (Pure Hit).");
            }
            else
            {
                // --- PHASE 1 ---
                if (hasAttackerMods || attModifiers.Count > 0)
                {
                    sb.AppendLine("├── Phase: AttackerModifiers");
                    for (int i = 0; i < attModifiers.Count; i++)
                    {
                        var step = attModifiers[i];
                        // A generic step is closed with └── only when it is last and no tier
                        // records follow, because tier records are printed under the same header
                        // afterwards.
                        bool isLast = i == attModifiers.Count - 1 && !hasAttackerMods;
                        string connector = isLast ? "└──" : "├──";
                        sb.AppendLine($"│   {connector} {step.Source}: {step.Operation}");
                    }

                    for (int i = 0; i < AttackerTierRecords.Count; i++)
                    {
                        var rec = AttackerTierRecords[i];
                        
                        // Shows the net change across all tiers, e.g. base 20.0 and result 26.5
                        // print "(+6.5)"; a negative delta carries its own minus, so no sign is
                        // added.
                        float totalDelta = rec.ResultingValue - rec.BaseValue;
                        string sign = totalDelta >= 0 ? "+" : "";
                        sb.AppendLine($"│   └── {rec.Type}: {rec.BaseValue:F1} -> {rec.ResultingValue:F1} ({sign}{totalDelta:F1})");

                        // Each non-empty tier is queued as a closure so the last one can be known
                        // before drawing; each receives a flag that selects └── and the
                        // indentation of its source lines.
                        var activeTiers = new List<Action<bool>>();

                        if (rec.FlatSources.Count > 0)
                        {
                            activeTiers.Add((isLast) =>
                            {
                                string sub1Conn = isLast ? "└──" : "├──";
                                string flatSign = rec.FlatSum >= 0 ? "+" : "";
                                sb.AppendLine($"│       {sub1Conn} Tier 1 (Flat: {flatSign}{rec.FlatSum:F1}):");
                                for (int j = 0; j < rec.FlatSources.Count; j++)
                                {
                                    string sConn = j == rec.FlatSources.Count - 1 ? "└──" : "├──";
                                    // Under a tier that has later siblings the vertical guide
                                    // continues; under the last tier it becomes blank space.
                                    string s1Ind = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {s1Ind}{sConn} {rec.FlatSources[j]}");
                                }
                            });
                        }

                        if (rec.IncreasedSources.Count > 0)
                        {
                            activeTiers.Add((isLast) =>
                            {
                                string sub2Conn = isLast ? "└──" : "├──";
                                string incSign = rec.IncreasedSum >= 0 ? "+" : "";
                                // IncreasedSum is a fraction, so 0.25 prints as "+25%".
                                sb.AppendLine($"│       {sub2Conn} Tier 2 (Increased: {incSign}{(rec.IncreasedSum * 100f):F0}%):");
                                for (int j = 0; j < rec.IncreasedSources.Count; j++)
                                {
                                    string sConn = j == rec.IncreasedSources.Count - 1 ? "└──" : "├──";
                                    string s2Ind = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {s2Ind}{sConn} {rec.IncreasedSources[j]}");
                                }
                            });
                        }

                        if (rec.MultiplierSources.Count > 0)
                        {
                            activeTiers.Add((isLast) =>
                            {
                                string sub3Conn = isLast ? "└──" : "├──";
                                sb.AppendLine($"│       {sub3Conn} Tier 3 (Multipliers: x{rec.MultiplierProduct:F2}):");
                                for (int j = 0; j < rec.MultiplierSources.Count; j++)
                                {
                                    string sConn = j == rec.MultiplierSources.Count - 1 ? "└──" : "├──";
                                    string s3Ind = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {s3Ind}{sConn} {rec.MultiplierSources[j]}");
                                }
                            });
                        }

                        for (int t = 0; t < activeTiers.Count; t++)
                        {
                            // Tiers are drawn in the order queued (Flat, Increased, Multipliers);
                            // e.g. with Flat and Multipliers only, Flat gets ├── and Multipliers
                            // gets └──.
                            activeTiers[t](t == activeTiers.Count - 1);
                        }
                    }
                }

                // --- PHASE 2 ---
                if (defenses.Count > 0)
                {
                    // Generic defense steps print as one line each, in insertion order, with the
                    // last closed by └──.
                    sb.AppendLine("├── Phase: TargetDefenses");
                    for (int i = 0; i < defenses.Count; i++)
                    {
                        var step = defenses[i];
                        string connector = i == defenses.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│   {connector} {step.Source}: {step.Operation}");
                    }
                }

                // --- PHASE 3 ---
                if (hasArmorMit)
                {
                    sb.AppendLine("├── Phase: Mitigation");
                    for (int i = 0; i < MitigationRecords.Count; i++)
                    {
                        var mit = MitigationRecords[i];
                        bool isLast = i == MitigationRecords.Count - 1;
                        string connector = isLast ? "└──" : "├──";
                        // Keeps the vertical guide under every record except the last, so its
                        // armor and resistance children line up.
                        string currentIndent = isLast ? "    " : "│   ";

                        // Negative when damage was reduced, e.g. 40.0 mitigated to 28.5 prints
                        // "(-11.5)".
                        float diff = mit.MitigatedDamage - mit.IncomingDamage;
                        string signStr = diff >= 0 ? "+" : "";
                        sb.AppendLine($"│   {connector} {mit.Type}: {mit.IncomingDamage:F1} -> {mit.MitigatedDamage:F1} ({signStr}{diff:F1})");

                        // The armor line appears when the record flags armor mitigation or when
                        // reduction or armor value exceed 0.01, so records with negligible armor
                        // show only resistance.
                        if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                        {
                            sb.AppendLine($"│   {currentIndent}├── {FormatArmorTree(mit)}");
                        }
                        // Resistance is printed for every record and is always the last child,
                        // hence └──.
                        sb.AppendLine($"│   {currentIndent}└── Resistance: x{mit.ResistanceMultiplier:F2} ({mit.ResistanceLabel})");
                    }
                }

                // --- PHASE 5 ---
                if (postHits.Count > 0)
                {
                    // Post-hit steps list the same way as defense steps, after mitigation.
                    sb.AppendLine("├── Phase: PostHitProcs");
                    for (int i = 0; i < postHits.Count; i++)
                    {
                        var step = postHits[i];
                        string connector = i == postHits.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│   {connector} {step.Source}: {step.Operation}");
                    }
                }
            }

            // Printed in every case, including the "Pure Hit" case.
            sb.AppendLine($"└── Final Damage Dealt: {FormatDamageTypes(FinalDamage)}");
            return sb.ToString();
        }

        /// <summary>
        /// Formats the trace as a single-line (or minimal) log entry.
        /// </summary>
        private string FormatCompact()
        {
            var sb = new StringBuilder();
            // The attack name is bracketed after the weapon, e.g. "(Sword [Slash1])", or omitted
            // when unset.
            string styleStr = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";
            string levelStr = "";
            if (AttackerLevel > 1)
            {
                int stars = AttackerLevel - 1;
                string starIcons = new string('★', stars);
                levelStr = $" [{starIcons} Level {AttackerLevel}]";
            }
            // "Unarmed" is substituted only when WeaponName is null.
            sb.AppendLine($"[VikingLib Hit #{HitId}] {AttackerName}{levelStr} ({WeaponName ?? "Unarmed"}{styleStr}) -> {TargetName}");

            // Roll steps take priority: joined with " -> " on one line, and the Origin line is
            // then skipped.
            if (RollSteps.Count > 0)
            {
                List<string> rollNotes = new List<string>();
                foreach (var s in RollSteps)
                {
                    rollNotes.Add(s.Format(0));
                }
                string bounds = RollLowerBound > 0f && RollUpperBound > 0f ? $" in [{RollLowerBound:F2} .. {RollUpperBound:F2}]" : "";
                sb.AppendLine($"├── Roll Pipeline: {SkillRollFactor:F2}x{bounds} [{string.Join(" -> ", rollNotes)}]");
            }
            else if (WeaponBaseDamage.HasValue)
            {
                string bounds = RollLowerBound > 0f && RollUpperBound > 0f ? $" in [{RollLowerBound:F2} .. {RollUpperBound:F2}]" : "";
                // The Origin line needs a known weapon base and no roll steps; it prints the skill
                // type even when it is None.
                sb.AppendLine($"├── Origin: {FormatDamageTypes(WeaponBaseDamage.Value)} * {SkillRollFactor:F2} Roll{bounds} ({SkillType} {SkillLevel:F0})");
            }

            var attModifiers = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var defenses = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHits = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            // Same emptiness test as the tree layout: any tier record, mitigation record or phase
            // step counts.
            bool hasAny = AttackerTierRecords.Count > 0 || attModifiers.Count > 0 || MitigationRecords.Count > 0 || defenses.Count > 0 || postHits.Count > 0;

            if (!hasAny)
            {
                sb.AppendLine("├── No modifications applied.");
            }
            else
            {
                // Sections print in a fixed order: attacker steps, tier records, defenses,
                // mitigation, post-hit procs, each line labelled with its phase number.
                foreach (var s in attModifiers)
                    sb.AppendLine($"├── Phase 1: AttackerModifiers [{s.Source}] {s.Operation}");

                foreach (var rec in AttackerTierRecords)
                {
                    sb.AppendLine($"├── Phase 1: AttackerModifiers ({rec.Type}: {rec.BaseValue:F1} -> {rec.ResultingValue:F1})");
                    if (rec.FlatSources.Count > 0)
                        sb.AppendLine($"│   ├── [Tier 1: Flat {rec.FlatSum:+0.0;-0.0}] {string.Join(", ", rec.FlatSources)}");
                    if (rec.IncreasedSources.Count > 0)
                        sb.AppendLine($"│   ├── [Tier 2: Inc +{rec.IncreasedSum * 100f:F0}%] {string.Join(", ", rec.IncreasedSources)}");
                    if (rec.MultiplierSources.Count > 0)
                        sb.AppendLine($"│   └── [Tier 3: Mult x{rec.MultiplierProduct:F2}] {string.Join(", ", rec.MultiplierSources)}");
                }

                foreach (var s in defenses)
                    sb.AppendLine($"├── Phase 2: TargetDefenses [{s.Source}] {s.Operation}");

                foreach (var mit in MitigationRecords)
                {
                    sb.AppendLine($"├── Phase 3: Mitigation ({mit.Type}: {mit.IncomingDamage:F1} -> {mit.MitigatedDamage:F1})");
                    // Same armor threshold as the tree layout; the resistance line always follows.
                    if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                    {
                        sb.AppendLine($"│   ├── {FormatArmorCompact(mit)}");
                    }
                    sb.AppendLine($"│   └── [Resistance: {mit.ResistanceLabel}] x{mit.ResistanceMultiplier:F2}");
                }

                // Post-hit steps close the list before the Final line.
                foreach (var s in postHits)
                    sb.AppendLine($"├── Phase 5: PostHitProcs [{s.Source}] {s.Operation}");
            }

            sb.AppendLine($"└── Final: {FormatDamageTypes(FinalDamage)}");
            return sb.ToString();
        }

        /// <summary>
        /// Formats the trace with step-by-step mathematical calculations and exact operator breakdowns.
        /// </summary>
        private string FormatAudit()
        {
            var sb = new StringBuilder();
            // Audit output is framed by banners and separator lines instead of tree connectors.
            sb.AppendLine($"=== [VikingLib Combat Audit #{HitId}] ===========================================");
            // Here the factor is always printed, with the range only when both bounds are
            // positive.
            string rollStr = RollLowerBound > 0f && RollUpperBound > 0f ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])" : $" (Roll: {SkillRollFactor:F2}x)";
            string styleStr = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";
            string levelStr = "";
            if (AttackerLevel > 1)
            {
                int stars = AttackerLevel - 1;
                string starIcons = new string('★', stars);
                levelStr = $" [{starIcons} Level {AttackerLevel}]";
            }
            string levelCreatureStr = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
            // Skill type and level are printed unconditionally in this layout, even when no skill
            // is set.
            sb.AppendLine($"Attacker : {AttackerName}{levelStr} ({WeaponName ?? "Unarmed"}{styleStr}) | {SkillType} Skill {SkillLevel:F0}{rollStr}{levelCreatureStr}");
            sb.AppendLine($"Target   : {TargetName}");
            sb.AppendLine("------------------------------------------------------------------------------");

            // The roll section appears only when roll steps exist, opening with the weapon base
            // when it is known.
            if (RollSteps.Count > 0)
            {
                sb.AppendLine("DAMAGE ROLL STEPS:");
                if (WeaponBaseDamage.HasValue)
                {
                    sb.AppendLine($"  [Weapon Base]      {FormatDamageTypes(WeaponBaseDamage.Value)}");
                }
                for (int i = 0; i < RollSteps.Count; i++)
                {
                    var s = RollSteps[i];
                    sb.AppendLine($"  {s.Format(21)}");
                }
                // Prints the bounds whether or not they were set, so an unset pair shows as [0.00
                // .. 0.00].
                sb.AppendLine($"  [Roll Result]      {SkillRollFactor:F2}x factor (uniform roll in [{RollLowerBound:F2} .. {RollUpperBound:F2}])");
                sb.AppendLine("------------------------------------------------------------------------------");
            }

            var attModifiers = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var defenses = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHits = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            bool hasAny = AttackerTierRecords.Count > 0 || attModifiers.Count > 0 || MitigationRecords.Count > 0 || defenses.Count > 0 || postHits.Count > 0;

            // With nothing recorded, the only damage line is the final damage, marked as
            // unmodified.
            if (!hasAny)
            {
                sb.AppendLine($"DAMAGE: {FormatDamageTypes(FinalDamage)} (Unmodified Hit)");
            }
            else
            {
                if (attModifiers.Count > 0)
                {
                    sb.AppendLine("ATTACKER MODIFIERS:");
                    foreach (var s in attModifiers)
                    {
                        sb.AppendLine($"  [{s.Source}] {s.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }

                // For each damage type: base, then each non-empty tier, then the resulting value,
                // in that order.
                foreach (var rec in AttackerTierRecords)
                {
                    sb.AppendLine($"DAMAGE TYPE: {rec.Type}");
                    sb.AppendLine($"  [Initial Roll]    Base: {rec.BaseValue:F1}");
                    
                    if (rec.FlatSources.Count > 0)
                        sb.AppendLine($"  [Tier 1: Flat]    +{rec.FlatSum:F1} ({string.Join(", ", rec.FlatSources)})");
                    
                    if (rec.IncreasedSources.Count > 0)
                        sb.AppendLine($"  [Tier 2: Inc %]   +{rec.IncreasedSum * 100f:F0}% ({string.Join(", ", rec.IncreasedSources)})");
                    
                    if (rec.MultiplierSources.Count > 0)
                        sb.AppendLine($"  [Tier 3: Mult]    x{rec.MultiplierProduct:F2} ({string.Join(", ", rec.MultiplierSources)})");

                    sb.AppendLine($"  [Outgoing Sub]    = {rec.ResultingValue:F1}");
                }

                if (defenses.Count > 0)
                {
                    sb.AppendLine("TARGET DEFENSES:");
                    foreach (var s in defenses)
                    {
                        sb.AppendLine($"  [{s.Source}] {s.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }

                // Mitigation records have no section header; each prints optional armor,
                // resistance, then the per-type final value.
                foreach (var mit in MitigationRecords)
                {
                    if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                    {
                        sb.AppendLine(FormatArmorAudit(mit));
                    }
                    sb.AppendLine($"  [Resistance]      x{mit.ResistanceMultiplier:F2} ({mit.ResistanceLabel})");
                    sb.AppendLine($"  [Final for Type]  = {mit.MitigatedDamage:F1} {mit.Type}");
                }

                if (postHits.Count > 0)
                {
                    sb.AppendLine("POST-HIT PROCS:");
                    foreach (var s in postHits)
                    {
                        sb.AppendLine($"  [{s.Source}] {s.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }
            }

            sb.AppendLine("------------------------------------------------------------------------------");
            // Always printed, whether or not any sections were shown.
            sb.AppendLine($"FINAL DAMAGE DEALT: {FormatDamageTypes(FinalDamage)}");
            sb.AppendLine("==============================================================================");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the penetration suffix appended after the armor value. Full bypass is checked
        /// first: effective armor at or below 0.001 with base armor above it reports 100% bypassed
        /// whatever the penetration values. Otherwise percent and flat penetration are reported if
        /// above 0.001, e.g. 0.25 and 5 with 10 effective give " -&gt; 10.0 eff (-25% pen, -5.0
        /// flat)"; with neither, the suffix is empty.
        /// </summary>
        private static string FormatPenetration(float baseArmor, float effArmor, float penPct, float penFlat)
        {
            if (effArmor <= 0.001f && baseArmor > 0.001f)
            {
                return " -> 0.0 eff (100% bypassed by pen)";
            }
            else if (penPct > 0.001f && penFlat > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{penPct * 100f:F0}% pen, -{penFlat:F1} flat)";
            }
            else if (penPct > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{penPct * 100f:F0}% pen)";
            }
            else if (penFlat > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{penFlat:F1} flat pen)";
            }
            return string.Empty;
        }

        /// <summary>
        /// Armor line for the tree layout; any ArmorModel other than LinearEhp is rendered with the
        /// piecewise wording.
        /// </summary>
        private static string FormatArmorTree(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);

            if (mit.ArmorModel == ArmorModel.LinearEhp)
            {
                string effStr = "";
                if (mit.ArmorEfficiency > 0.001f)
                {
                    // ArmorEfficiency is a fraction: 0.2 prints "+20% bonus", and -0.15 prints
                    // "-15% penalty" with the minus coming from the number; values within 0.001 of
                    // zero add nothing.
                    effStr = $", incl. +{mit.ArmorEfficiency * 100f:F0}% bonus";
                }
                else if (mit.ArmorEfficiency < -0.001f)
                {
                    effStr = $", incl. {mit.ArmorEfficiency * 100f:F0}% penalty";
                }

                // Converts total efficiency E into a damage-reduction percentage E/(1+E): E=0.5
                // gives 33%, E=1 gives 50%; E at or below 0.001 gives 0.
                float percent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency)) * 100f : 0f;
                // When penetration left no effective armor, 0% is shown regardless of the
                // efficiency values.
                string breakdownStr = mit.EffectiveArmor <= 0.001f ? $"Eff: 0% -> 0% DR" : $"Eff: +{mit.LinearEhpTotalEfficiency * 100f:F0}% -> {percent:F0}% DR{effStr}";
                
                return $"Armor [Linear EHP (K={mit.ArmorScaleConstant:F0})]: AC {mit.ArmorValue:F1}{penStr} ({breakdownStr}) -> -{mit.ArmorReduction:F1} mitigation";
            }
            else
            {
                // The label follows the IsPiecewiseQuadratic flag as recorded; the branch itself
                // is not recomputed from damage and armor here.
                string branchStr = mit.IsPiecewiseQuadratic ? "Quadratic: D < 2*AC" : "Subtraction: D >= 2*AC";
                string effStr = "";
                if (mit.ArmorEfficiency > 0.001f)
                {
                    // Scaled armor appears only when efficiency differs from zero by more than
                    // 0.001, with the sign shown explicitly for bonuses.
                    effStr = $" -> Scaled AC: {mit.ScaledPiecewiseArmor:F1} (+{mit.ArmorEfficiency * 100f:F0}% eff)";
                }
                else if (mit.ArmorEfficiency < -0.001f)
                {
                    effStr = $" -> Scaled AC: {mit.ScaledPiecewiseArmor:F1} ({mit.ArmorEfficiency * 100f:F0}% eff)";
                }
                
                return $"Armor [Piecewise ({branchStr})]: AC {mit.ArmorValue:F1}{penStr}{effStr} -> -{mit.ArmorReduction:F1} mitigation";
            }
        }

        /// <summary>
        /// Shorter armor summary using the same penetration suffix and E/(1+E) reduction as the
        /// tree version.
        /// </summary>
        private static string FormatArmorCompact(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);

            if (mit.ArmorModel == ArmorModel.LinearEhp)
            {
                float percent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency)) * 100f : 0f;
                string reductionStr = mit.EffectiveArmor <= 0.001f ? $"Eff 0% (0% DR)" : $"Eff +{mit.LinearEhpTotalEfficiency * 100f:F0}% ({percent:F0}% DR)";
                return $"[Armor: Linear EHP (K={mit.ArmorScaleConstant:F0}), AC {mit.ArmorValue:F1}{penStr}, {reductionStr}] -{mit.ArmorReduction:F1} mitigated";
            }
            else
            {
                string branchStr = mit.IsPiecewiseQuadratic ? "Quadratic" : "Subtraction";
                // Efficiency direction is not distinguished here; only whether its magnitude
                // exceeds 0.001 decides if the scaled armor is shown.
                string effStr = Math.Abs(mit.ArmorEfficiency) > 0.001f ? $", Scaled {mit.ScaledPiecewiseArmor:F1}" : "";
                return $"[Armor: Piecewise ({branchStr}), AC {mit.ArmorValue:F1}{penStr}{effStr}] -{mit.ArmorReduction:F1} mitigated";
            }
        }

        /// <summary>
        /// Armor line for the audit layout, indented to match the other audit rows.
        /// </summary>
        private static string FormatArmorAudit(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);

            if (mit.ArmorModel == ArmorModel.LinearEhp)
            {
                string effStr = "";
                if (mit.ArmorEfficiency > 0.001f)
                {
                    effStr = $", incl. +{mit.ArmorEfficiency * 100f:F0}% bonus";
                }
                else if (mit.ArmorEfficiency < -0.001f)
                {
                    effStr = $", incl. {mit.ArmorEfficiency * 100f:F0}% penalty";
                }

                // Same E/(1+E) conversion; this line prints the total efficiency even when
                // effective armor is zero.
                float percent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency)) * 100f : 0f;
                return $"  [Armor: Linear EHP] -{mit.ArmorReduction:F1} from Armor ({mit.ArmorValue:F1} AC{penStr}, K={mit.ArmorScaleConstant:F0}, Total Eff: +{mit.LinearEhpTotalEfficiency * 100f:F0}% -> {percent:F0}% DR{effStr})";
            }
            else
            {
                string branchStr = mit.IsPiecewiseQuadratic ? "Quadratic (D < 2*AC)" : "Subtraction (D >= 2*AC)";
                // Includes both the scaled armor and the signed efficiency percentage when
                // efficiency is non-negligible.
                string effStr = Math.Abs(mit.ArmorEfficiency) > 0.001f ? $", Scaled AC: {mit.ScaledPiecewiseArmor:F1} ({mit.ArmorEfficiency * 100f:F0}% eff)" : "";
                return $"  [Armor: Piecewise]  -{mit.ArmorReduction:F1} from Armor ({mit.ArmorValue:F1} AC{penStr}{effStr}, Branch: {branchStr})";
            }
        }

        /// <summary>
        /// Lists only components above 0.01, in a fixed order, each to one decimal; zero, tiny and
        /// negative components are dropped, e.g. blunt 12 and fire 3.456 give "[Blunt: 12.0, Fire:
        /// 3.5]", and nothing above the threshold gives "[0.0]".
        /// </summary>
        private static string FormatDamageTypes(HitData.DamageTypes dt)
        {
            var list = new List<string>();
            if (dt.m_blunt > 0.01f) list.Add($"Blunt: {dt.m_blunt:F1}");
            if (dt.m_slash > 0.01f) list.Add($"Slash: {dt.m_slash:F1}");
            if (dt.m_pierce > 0.01f) list.Add($"Pierce: {dt.m_pierce:F1}");
            if (dt.m_fire > 0.01f) list.Add($"Fire: {dt.m_fire:F1}");
            if (dt.m_frost > 0.01f) list.Add($"Frost: {dt.m_frost:F1}");
            if (dt.m_lightning > 0.01f) list.Add($"Lightning: {dt.m_lightning:F1}");
            if (dt.m_poison > 0.01f) list.Add($"Poison: {dt.m_poison:F1}");
            if (dt.m_spirit > 0.01f) list.Add($"Spirit: {dt.m_spirit:F1}");
            if (dt.m_chop > 0.01f) list.Add($"Chop: {dt.m_chop:F1}");
            if (dt.m_pickaxe > 0.01f) list.Add($"Pickaxe: {dt.m_pickaxe:F1}");

            if (list.Count == 0) return "[0.0]";
            return $"[{string.Join(", ", list)}]";
        }
    }
}
