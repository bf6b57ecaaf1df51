/*
 * Builds a per-hit record of how damage was formed, raised and reduced, and renders it as text in
 * one of three layouts. A caller creates a DamageTrace with attacker, target and starting damage,
 * then fills its settable properties and calls the Record methods, or adds to RollSteps directly,
 * while the hit resolves. Nothing is formatted until ToFormattedReport runs. That method picks the
 * Tree, Compact or Audit renderer from its argument or the configured log format. Every renderer
 * reads the same shared state: roll data, generic steps split by DamagePhase, per-type tier
 * records, mitigation records and an optional poise record. Static helpers format armor,
 * penetration, poise and damage types from only the values passed to them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VikingLib.Combat.Roll;
using VikingLib.Configuration;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Mutable trace for a single hit. Apart from the shared id counter, nothing here is
    /// synchronized, and the record collections are plain List&lt;T&gt; instances filled by
    /// callers.
    /// </summary>
    public class DamageTrace
    {
        /// <summary>
        /// Shared by every instance and only changed through Interlocked.Increment in the
        /// constructor, so traces built concurrently still get distinct ids. It starts at zero,
        /// which makes the first trace's id 1.
        /// </summary>
        private static long _hitCounter;

        /// <summary>
        /// Taken from _hitCounter at construction and printed in the header of every report layout.
        /// </summary>
        public ulong HitId { get; }
        /// <summary>
        /// Captured once in UTC at construction. None of the formatters below print it.
        /// </summary>
        public DateTime Timestamp { get; }
        public string AttackerName { get; }
        public string TargetName { get; }
        /// <summary>
        /// Read-only starting damage. It is printed only by the Tree layout, on the attacker-base
        /// line used when no weapon data is present.
        /// </summary>
        public HitData.DamageTypes InitialDamage { get; }
        /// <summary>
        /// Settable so callers can replace it as the hit resolves. Every layout prints it as the
        /// last damage line, and Audit also prints it for an unmodified hit.
        /// </summary>
        public HitData.DamageTypes FinalDamage { get; set; }

        /// <summary>
        /// Tree shows the weapon line only when this is non-empty and WeaponBaseDamage is set.
        /// Compact and Audit substitute "Unarmed" only for null, so an empty string prints as empty
        /// parentheses.
        /// </summary>
        public string WeaponName { get; set; }
        public string? AttackStepKey { get; set; }
        public string? AttackDisplayName { get; set; }
        /// <summary>
        /// Null selects Tree's attacker-base line instead of the weapon line and suppresses
        /// Compact's Origin line; Audit then omits its "[Weapon Base]" row.
        /// </summary>
        public HitData.DamageTypes? WeaponBaseDamage { get; set; }
        /// <summary>
        /// Defaults to 1.0, so reports show "1.00x" when no roll factor was set.
        /// </summary>
        public float SkillRollFactor { get; set; } = 1.0f;
        public Skills.SkillType SkillType { get; set; }
        public float SkillLevel { get; set; }
        /// <summary>
        /// The two bounds are printed only when both are strictly positive. Zero in either one
        /// hides them in the Tree and Compact headers and in the Audit attacker line. Audit's
        /// "[Roll Result]" row prints them regardless.
        /// </summary>
        public float RollLowerBound { get; set; }
        public float RollUpperBound { get; set; }
        
        /// <summary>
        /// Defaults to 1. A level above 1 adds AttackerLevel - 1 star characters to the header; for
        /// example, level 3 gives two stars and "Level 3".
        /// </summary>
        public int AttackerLevel { get; set; } = 1;
        /// <summary>
        /// Level-scaling text appears only above 1.001, so the default 1.0 and small float noise
        /// print nothing.
        /// </summary>
        public float CreatureLevelMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// There is no Record method for these; callers add steps directly. Each step formats
        /// itself: Tree and Compact call Format(0) and Audit calls Format(21). In Tree, any entry
        /// here also hides the skill text on the weapon line.
        /// </summary>
        public List<RollStepRecord> RollSteps { get; } = new List<RollStepRecord>();
        /// <summary>
        /// One record per damage type, holding base and resulting values plus flat, increased and
        /// multiplier sources. Entries are not deduplicated, so two records for the same type both
        /// print.
        /// </summary>
        public List<TierRecord> AttackerTierRecords { get; } = new List<TierRecord>();
        public List<MitigationRecord> MitigationRecords { get; } = new List<MitigationRecord>();
        /// <summary>
        /// Steps of all phases share one list. Each layout filters out the AttackerModifiers,
        /// TargetDefenses and PostHitProcs phases and prints only those. Steps keep the order they
        /// were recorded in.
        /// </summary>
        public List<TraceStep> GenericSteps { get; } = new List<TraceStep>();
        /// <summary>
        /// At most one poise record. When present, it is printed after the damage phases and before
        /// the final line in every layout.
        /// </summary>
        public PoiseTraceRecord? PoiseRecord { get; set; }

        public DamageTrace(string attackerName, string targetName, HitData.DamageTypes initialDamage)
        {
            // Interlocked.Increment returns the incremented value, so the id is read and bumped in
            // one atomic step. That value is then cast to ulong.
            HitId = (ulong)System.Threading.Interlocked.Increment(ref _hitCounter);
            Timestamp = DateTime.UtcNow;
            // Null or empty names get placeholders so report headers never show a blank attacker
            // or target.
            AttackerName = string.IsNullOrEmpty(attackerName) ? "Unknown Attacker" : attackerName;
            TargetName = string.IsNullOrEmpty(targetName) ? "Unknown Target" : targetName;
            // Both properties start from the same incoming damage, each from its own Clone() call.
            // Reassigning FinalDamage later leaves InitialDamage holding the starting figures.
            InitialDamage = initialDamage.Clone();
            FinalDamage = initialDamage.Clone();
        }

        /// <summary>
        /// Appends in call order, and that order is the order steps print within their phase.
        /// deltaHp and details are stored in the TraceStep, but the formatters here print only
        /// Source and Operation.
        /// </summary>
        public void RecordStep(DamagePhase phase, string source, string operation, float deltaHp, string details = "")
        {
            GenericSteps.Add(new TraceStep(phase, source, operation, deltaHp, details));
        }

        /// <summary>
        /// Appends without checking for an existing record of the same damage type.
        /// </summary>
        public void RecordTierModifiers(TierRecord record)
        {
            AttackerTierRecords.Add(record);
        }

        /// <summary>
        /// Appends in call order. Each layout prints one block per record in this order.
        /// </summary>
        public void RecordMitigation(MitigationRecord record)
        {
            MitigationRecords.Add(record);
        }

        /// <summary>
        /// Replaces any earlier poise record, since a trace holds only one.
        /// </summary>
        public void RecordPoise(PoiseTraceRecord record)
        {
            PoiseRecord = record;
        }

        /// <summary>
        /// Returns the whole report as one string, with every line ended by AppendLine. An explicit
        /// format wins over configuration.
        /// </summary>
        public string ToFormattedReport(DamageLogFormat? formatOverride = null)
        {
            // A null argument falls back to the configured log format, read at call time, so
            // configuration changes affect the next report.
            DamageLogFormat format = formatOverride ?? ModConfig.LogFormat.Value;

            switch (format)
            {
                case DamageLogFormat.Tree:
                    return FormatTree();
                case DamageLogFormat.Compact:
                    return FormatCompact();
                case DamageLogFormat.Audit:
                    return FormatAudit();
                // Any enum value not listed above also renders as a tree.
                default:
                    return FormatTree();
            }
        }

        /// <summary>
        /// Builds a box-drawn tree. It starts with a header and an origin line (weapon or attacker
        /// base) with an optional roll pipeline. Then come the sections AttackerModifiers,
        /// TargetDefenses, Mitigation and PostHitProcs in that fixed order, then poise. The
        /// final-damage line is the only top-level entry drawn with "└──", so it always closes the
        /// tree.
        /// </summary>
        private string FormatTree()
        {
            var sb = new StringBuilder();

            // Stays empty for level 1 or lower, so unleveled attackers get a bare name.
            string levelStr = "";
            if (AttackerLevel > 1)
            {
                int stars = AttackerLevel - 1;
                string starChars = new string('\u2605', stars);
                levelStr = $" [{starChars} Level {AttackerLevel}]";
            }

            sb.AppendLine($"[VikingLib Hit #{HitId}] {AttackerName}{levelStr} -> {TargetName}");

            // Both a non-empty weapon name and base damage are needed for the weapon line. Either
            // one missing falls through to the attacker-base line.
            if (!string.IsNullOrEmpty(WeaponName) && WeaponBaseDamage != null)
            {
                // Unlike the attacker-base branch, this branch always shows the roll factor and
                // adds the bounds only when both are set.
                string rollBound = (RollLowerBound > 0 && RollUpperBound > 0) 
                    ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])"
                    : $" (Roll: {SkillRollFactor:F2}x)";
                // Skill text appears only when a skill type is set and no roll pipeline follows.
                // When pipeline steps exist, only the roll text remains. SkillLevel prints with
                // F0, so 34.6 shows as 35.
                string skillStr = SkillType != Skills.SkillType.None && RollSteps.Count == 0 
                    ? $" | {SkillType} Skill {SkillLevel:F0}{rollBound}" : rollBound;
                // For example, a multiplier of 1.5 at AttackerLevel 3 appends " | Level Scaling:
                // x1.50 (2 Stars)".
                string levelScale = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
                string attackDisplay = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";
                sb.AppendLine($"├── Weapon: {WeaponName}{attackDisplay} | Base: {FormatDamageTypes(WeaponBaseDamage.Value)}{skillStr}{levelScale}");
                
                if (RollSteps.Count > 0)
                {
                    sb.AppendLine($"│   └── Roll Bounds Pipeline:");
                    for (int i = 0; i < RollSteps.Count; i++)
                    {
                        var step = RollSteps[i];
                        // Only the final pipeline step closes its branch with "└──".
                        string isLast = i == RollSteps.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│       {isLast} {step.Format(0)}");
                    }
                }
            }
            else
            {
                // Without weapon data, the roll text appears only when both bounds are set;
                // otherwise nothing about the roll is printed.
                string rollBound = (RollLowerBound > 0 && RollUpperBound > 0) 
                    ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])"
                    : "";
                string levelScale = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
                sb.AppendLine($"├── Attacker Base: {FormatDamageTypes(InitialDamage)}{rollBound}{levelScale}");
                
                if (RollSteps.Count > 0)
                {
                    sb.AppendLine($"│   └── Roll Bounds Pipeline:");
                    for (int i = 0; i < RollSteps.Count; i++)
                    {
                        var step = RollSteps[i];
                        string isLast = i == RollSteps.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│       {isLast} {step.Format(0)}");
                    }
                }
            }

            // Tier records and generic steps are tested separately because each can fill the
            // AttackerModifiers section by itself.
            bool hasAttackerTiers = AttackerTierRecords.Count > 0;
            bool hasMitigation = MitigationRecords.Count > 0;

            // FindAll keeps list order, so each phase prints steps in the order RecordStep
            // received them.
            var attackerSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var targetSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHitSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            // A hit counts as pure only when all five sources are empty. A poise record does not
            // affect this test and is still printed below.
            if (!hasAttackerTiers && attackerSteps.Count == 0 && !hasMitigation && targetSteps.Count == 0 && postHitSteps.Count == 0)
            {
                sb.AppendLine("├── No modifications applied (Pure Hit).");
            }
            else
            {
                // The section header appears when either generic steps or tier records exist;
                // generic steps print first.
                if (hasAttackerTiers || attackerSteps.Count > 0)
                {
                    sb.AppendLine("├── Phase: AttackerModifiers");
                    for (int i = 0; i < attackerSteps.Count; i++)
                    {
                        var step = attackerSteps[i];
                        // A generic step closes the branch only when it is last and no tier
                        // records follow it.
                        string isLast = i == attackerSteps.Count - 1 && !hasAttackerTiers ? "└──" : "├──";
                        sb.AppendLine($"│   {isLast} {step.Source}: {step.Operation}");
                    }

                    for (int i = 0; i < AttackerTierRecords.Count; i++)
                    {
                        var rec = AttackerTierRecords[i];
                        // The sign is added by hand only for non-negative values, since negative
                        // numbers format with their own minus. For example, base 20 and result
                        // 27.5 print "(+7.5)".
                        float net = rec.ResultingValue - rec.BaseValue;
                        string netSign = net >= 0 ? "+" : "";
                        sb.AppendLine($"│   └── {rec.Type}: {rec.BaseValue:F1} -> {rec.ResultingValue:F1} ({netSign}{net:F1})");

                        // Tiers are queued as deferred actions so each knows whether it is the
                        // last present tier before printing. If only Flat and Multiplier exist,
                        // Flat gets "├──" and Multiplier gets "└──".
                        var tierItems = new List<Action<bool>>();
                        if (rec.FlatSources.Count > 0)
                        {
                            tierItems.Add((isLast) =>
                            {
                                string iconTier = isLast ? "└──" : "├──";
                                string signFlat = rec.FlatSum >= 0 ? "+" : "";
                                sb.AppendLine($"│       {iconTier} Tier 1 (Flat: {signFlat}{rec.FlatSum:F1}):");
                                for (int j = 0; j < rec.FlatSources.Count; j++)
                                {
                                    string subIcon = (j == rec.FlatSources.Count - 1) ? "└──" : "├──";
                                    // Under a non-last tier the vertical bar continues so the next
                                    // tier's branch stays connected; under the last tier it
                                    // becomes blank.
                                    string indent = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {indent}{subIcon} {rec.FlatSources[j]}");
                                }
                            });
                        }
                        if (rec.IncreasedSources.Count > 0)
                        {
                            tierItems.Add((isLast) =>
                            {
                                string iconTier = isLast ? "└──" : "├──";
                                string signInc = rec.IncreasedSum >= 0 ? "+" : "";
                                // IncreasedSum is a fraction shown as a percentage, so 0.25 prints
                                // "+25%".
                                sb.AppendLine($"│       {iconTier} Tier 2 (Increased: {signInc}{(rec.IncreasedSum * 100f):F0}%):");
                                for (int j = 0; j < rec.IncreasedSources.Count; j++)
                                {
                                    string subIcon = (j == rec.IncreasedSources.Count - 1) ? "└──" : "├──";
                                    string indent = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {indent}{subIcon} {rec.IncreasedSources[j]}");
                                }
                            });
                        }
                        if (rec.MultiplierSources.Count > 0)
                        {
                            tierItems.Add((isLast) =>
                            {
                                string iconTier = isLast ? "└──" : "├──";
                                // The combined multiplier prints with two decimals, so a product
                                // of 1.2 shows "x1.20".
                                sb.AppendLine($"│       {iconTier} Tier 3 (Multipliers: x{rec.MultiplierProduct:F2}):");
                                for (int j = 0; j < rec.MultiplierSources.Count; j++)
                                {
                                    string subIcon = (j == rec.MultiplierSources.Count - 1) ? "└──" : "├──";
                                    string indent = isLast ? "    " : "│   ";
                                    sb.AppendLine($"│       {indent}{subIcon} {rec.MultiplierSources[j]}");
                                }
                            });
                        }
                        // Runs the queued tiers in Flat, Increased, Multiplier order, passing true
                        // only to the last one.
                        for (int j = 0; j < tierItems.Count; j++)
                        {
                            tierItems[j](j == tierItems.Count - 1);
                        }
                    }
                }

                if (targetSteps.Count > 0)
                {
                    sb.AppendLine("├── Phase: TargetDefenses");
                    for (int i = 0; i < targetSteps.Count; i++)
                    {
                        var step = targetSteps[i];
                        string isLast = i == targetSteps.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│   {isLast} {step.Source}: {step.Operation}");
                    }
                }

                if (hasMitigation)
                {
                    sb.AppendLine("├── Phase: Mitigation");
                    for (int i = 0; i < MitigationRecords.Count; i++)
                    {
                        var mit = MitigationRecords[i];
                        bool isLast = i == MitigationRecords.Count - 1;
                        string icon = isLast ? "└──" : "├──";
                        string indent = isLast ? "    " : "│   ";
                        // Reductions give a negative delta. For example, 40 incoming and 28
                        // mitigated print "(-12.0)".
                        float delta = mit.MitigatedDamage - mit.IncomingDamage;
                        string sign = delta >= 0 ? "+" : "";
                        sb.AppendLine($"│   {icon} {mit.Type}: {mit.IncomingDamage:F1} -> {mit.MitigatedDamage:F1} ({sign}{delta:F1})");
                        
                        // The armor line appears when the record flags armor mitigation or when
                        // reduction or armor value exceeds 0.01, so tiny leftovers do not add a
                        // line.
                        if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                        {
                            sb.AppendLine($"│   {indent}├── {FormatArmorTree(mit)}");
                        }
                        // The resistance line is always printed and always closes the record's
                        // sub-branch, which is why the armor line above uses "├──".
                        sb.AppendLine($"│   {indent}└── Resistance: x{mit.ResistanceMultiplier:F2} ({mit.ResistanceLabel})");
                    }
                }

                if (postHitSteps.Count > 0)
                {
                    sb.AppendLine("├── Phase: PostHitProcs");
                    for (int i = 0; i < postHitSteps.Count; i++)
                    {
                        var step = postHitSteps[i];
                        string isLast = i == postHitSteps.Count - 1 ? "└──" : "├──";
                        sb.AppendLine($"│   {isLast} {step.Source}: {step.Operation}");
                    }
                }
            }

            // Poise is appended after every damage phase, so it sits just above the final line.
            if (PoiseRecord != null)
            {
                FormatPoiseTree(sb, PoiseRecord);
            }

            sb.AppendLine($"└── Final Damage Dealt: {FormatDamageTypes(FinalDamage)}");

            return sb.ToString();
        }

        /// <summary>
        /// One-line-per-item layout. Its header names the weapon or "Unarmed", an origin or roll
        /// line follows, then each generic step, tier record and mitigation record is labelled with
        /// its phase, then poise and the final damage.
        /// </summary>
        private string FormatCompact()
        {
            var sb = new StringBuilder();
            string attackDisplay = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";

            string levelStr = "";
            if (AttackerLevel > 1)
            {
                int stars = AttackerLevel - 1;
                string starChars = new string('\u2605', stars);
                levelStr = $" [{starChars} Level {AttackerLevel}]";
            }

            // Only a null weapon name becomes "Unarmed"; an empty one leaves empty parentheses.
            sb.AppendLine($"[VikingLib Hit #{HitId}] {AttackerName}{levelStr} ({WeaponName ?? "Unarmed"}{attackDisplay}) -> {TargetName}");

            // With pipeline steps, their texts are joined with " -> ". Without steps but with
            // weapon base damage, an Origin line is printed instead. With neither, no origin line
            // appears.
            if (RollSteps.Count > 0)
            {
                var parts = new List<string>();
                foreach (var step in RollSteps) parts.Add(step.Format(0));
                string boundStr = (RollLowerBound > 0 && RollUpperBound > 0) 
                    ? $" in [{RollLowerBound:F2} .. {RollUpperBound:F2}]" : "";
                sb.AppendLine($"├── Roll Pipeline: {SkillRollFactor:F2}x{boundStr} [{string.Join(" -> ", parts)}]");
            }
            else if (WeaponBaseDamage != null)
            {
                string boundStr = (RollLowerBound > 0 && RollUpperBound > 0) 
                    ? $" in [{RollLowerBound:F2} .. {RollUpperBound:F2}]" : "";
                // Unlike Tree, this prints SkillType and SkillLevel even when the skill type is
                // None.
                sb.AppendLine($"├── Origin: {FormatDamageTypes(WeaponBaseDamage.Value)} * {SkillRollFactor:F2} Roll{boundStr} ({SkillType} {SkillLevel:F0})");
            }

            var attackerSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var targetSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHitSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            // Poise is left out of this test, so a hit with only a poise record still reports no
            // modifications above its poise breakdown.
            if (AttackerTierRecords.Count == 0 && attackerSteps.Count == 0 && MitigationRecords.Count == 0 && targetSteps.Count == 0 && postHitSteps.Count == 0)
            {
                sb.AppendLine("├── No modifications applied.");
            }
            else
            {
                foreach (var step in attackerSteps)
                {
                    sb.AppendLine($"├── Phase 1: AttackerModifiers [{step.Source}] {step.Operation}");
                }
                foreach (var rec in AttackerTierRecords)
                {
                    sb.AppendLine($"├── Phase 1: AttackerModifiers ({rec.Type}: {rec.BaseValue:F1} -> {rec.ResultingValue:F1})");
                    if (rec.FlatSources.Count > 0)
                    {
                        // The custom format gives an explicit sign on both sides: 5 prints "+5.0",
                        // -2 prints "-2.0", and zero uses the first section, "+0.0".
                        sb.AppendLine($"│   ├── [Tier 1: Flat {rec.FlatSum:+0.0;-0.0}] {string.Join(", ", rec.FlatSources)}");
                    }
                    if (rec.IncreasedSources.Count > 0)
                    {
                        sb.AppendLine($"│   ├── [Tier 2: Inc +{(rec.IncreasedSum * 100f):F0}%] {string.Join(", ", rec.IncreasedSources)}");
                    }
                    if (rec.MultiplierSources.Count > 0)
                    {
                        sb.AppendLine($"│   └── [Tier 3: Mult x{rec.MultiplierProduct:F2}] {string.Join(", ", rec.MultiplierSources)}");
                    }
                }
                foreach (var step in targetSteps)
                {
                    sb.AppendLine($"├── Phase 2: TargetDefenses [{step.Source}] {step.Operation}");
                }
                // Each mitigation record gets a header line, an optional armor line and an
                // always-present resistance line that closes the sub-branch.
                foreach (var mit in MitigationRecords)
                {
                    sb.AppendLine($"├── Phase 3: Mitigation ({mit.Type}: {mit.IncomingDamage:F1} -> {mit.MitigatedDamage:F1})");
                    if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                    {
                        sb.AppendLine($"│   ├── {FormatArmorCompact(mit)}");
                    }
                    sb.AppendLine($"│   └── [Resistance: {mit.ResistanceLabel}] x{mit.ResistanceMultiplier:F2}");
                }
                foreach (var step in postHitSteps)
                {
                    sb.AppendLine($"├── Phase 5: PostHitProcs [{step.Source}] {step.Operation}");
                }
            }

            if (PoiseRecord != null)
            {
                FormatPoiseCompact(sb, PoiseRecord);
            }

            sb.AppendLine($"└── Final: {FormatDamageTypes(FinalDamage)}");

            return sb.ToString();
        }

        /// <summary>
        /// Column-aligned audit layout. An attacker line always shows skill and roll, then come an
        /// optional roll-steps section, attacker steps, one block per damage type with base, tiers
        /// and result, target steps, per-type mitigation, post-hit steps and poise. Dashed rules
        /// separate the sections.
        /// </summary>
        private string FormatAudit()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"=== [VikingLib Combat Audit #{HitId}] ===========================================");
            // This line always shows the factor and adds the bounds only when both are positive.
            string rollBound = (RollLowerBound > 0 && RollUpperBound > 0) 
                ? $" (Roll: {SkillRollFactor:F2}x in [{RollLowerBound:F2} .. {RollUpperBound:F2}])"
                : $" (Roll: {SkillRollFactor:F2}x)";
            string attackDisplay = !string.IsNullOrEmpty(AttackDisplayName) ? " [" + AttackDisplayName + "]" : "";
            string levelStr = "";
            if (AttackerLevel > 1)
            {
                int stars = AttackerLevel - 1;
                string starChars = new string('\u2605', stars);
                levelStr = $" [{starChars} Level {AttackerLevel}]";
            }
            string levelScale = CreatureLevelMultiplier > 1.001f ? $" | Level Scaling: x{CreatureLevelMultiplier:F2} ({AttackerLevel - 1} Stars)" : "";
            sb.AppendLine($"Attacker : {AttackerName}{levelStr} ({WeaponName ?? "Unarmed"}{attackDisplay}) | {SkillType} Skill {SkillLevel:F0}{rollBound}{levelScale}");
            sb.AppendLine($"Target   : {TargetName}");
            sb.AppendLine("------------------------------------------------------------------------------");

            // The roll section appears only when pipeline steps exist. Its closing row prints the
            // factor and bounds even when the bounds are zero.
            if (RollSteps.Count > 0)
            {
                sb.AppendLine("DAMAGE ROLL STEPS:");
                if (WeaponBaseDamage != null)
                {
                    sb.AppendLine($"  [Weapon Base]      {FormatDamageTypes(WeaponBaseDamage.Value)}");
                }
                for (int i = 0; i < RollSteps.Count; i++)
                {
                    var step = RollSteps[i];
                    sb.AppendLine($"  {step.Format(21)}");
                }
                sb.AppendLine($"  [Roll Result]      {SkillRollFactor:F2}x factor (uniform roll in [{RollLowerBound:F2} .. {RollUpperBound:F2}])");
                sb.AppendLine("------------------------------------------------------------------------------");
            }

            var attackerSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.AttackerModifiers);
            var targetSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.TargetDefenses);
            var postHitSteps = GenericSteps.FindAll(s => s.Phase == DamagePhase.PostHitProcs);

            // With nothing recorded in any phase, a single line shows the final damage and the
            // per-section output below is skipped.
            if (AttackerTierRecords.Count == 0 && attackerSteps.Count == 0 && MitigationRecords.Count == 0 && targetSteps.Count == 0 && postHitSteps.Count == 0)
            {
                sb.AppendLine($"DAMAGE: {FormatDamageTypes(FinalDamage)} (Unmodified Hit)");
            }
            else
            {
                if (attackerSteps.Count > 0)
                {
                    sb.AppendLine("ATTACKER MODIFIERS:");
                    foreach (var step in attackerSteps)
                    {
                        sb.AppendLine($"  [{step.Source}] {step.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }

                // Each tier record prints as a small ledger: base value, any present tiers, then
                // the resulting value.
                foreach (var rec in AttackerTierRecords)
                {
                    sb.AppendLine($"DAMAGE TYPE: {rec.Type}");
                    sb.AppendLine($"  [Initial Roll]    Base: {rec.BaseValue:F1}");
                    if (rec.FlatSources.Count > 0)
                    {
                        sb.AppendLine($"  [Tier 1: Flat]    +{rec.FlatSum:F1} ({string.Join(", ", rec.FlatSources)})");
                    }
                    if (rec.IncreasedSources.Count > 0)
                    {
                        sb.AppendLine($"  [Tier 2: Inc %]   +{(rec.IncreasedSum * 100f):F0}% ({string.Join(", ", rec.IncreasedSources)})");
                    }
                    if (rec.MultiplierSources.Count > 0)
                    {
                        sb.AppendLine($"  [Tier 3: Mult]    x{rec.MultiplierProduct:F2} ({string.Join(", ", rec.MultiplierSources)})");
                    }
                    sb.AppendLine($"  [Outgoing Sub]    = {rec.ResultingValue:F1}");
                }

                if (targetSteps.Count > 0)
                {
                    sb.AppendLine("TARGET DEFENSES:");
                    foreach (var step in targetSteps)
                    {
                        sb.AppendLine($"  [{step.Source}] {step.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }

                // Mitigation rows have no section header; each record prints an optional armor
                // row, its resistance and the final value for its type.
                foreach (var mit in MitigationRecords)
                {
                    if (mit.HasArmorMitigation || mit.ArmorReduction > 0.01f || mit.ArmorValue > 0.01f)
                    {
                        sb.AppendLine(FormatArmorAudit(mit));
                    }
                    
                    sb.AppendLine($"  [Resistance]      x{mit.ResistanceMultiplier:F2} ({mit.ResistanceLabel})");
                    sb.AppendLine($"  [Final for Type]  = {mit.MitigatedDamage:F1} {mit.Type}");
                }

                if (postHitSteps.Count > 0)
                {
                    sb.AppendLine("POST-HIT PROCS:");
                    foreach (var step in postHitSteps)
                    {
                        sb.AppendLine($"  [{step.Source}] {step.Operation}");
                    }
                    sb.AppendLine("------------------------------------------------------------------------------");
                }
            }

            // The poise block gets its own closing rule before the shared rule above the final
            // line.
            if (PoiseRecord != null)
            {
                FormatPoiseAudit(sb, PoiseRecord);
                sb.AppendLine("------------------------------------------------------------------------------");
            }

            sb.AppendLine("------------------------------------------------------------------------------");
            sb.AppendLine($"FINAL DAMAGE DEALT: {FormatDamageTypes(FinalDamage)}");
            sb.AppendLine("==============================================================================");

            return sb.ToString();
        }

        /// <summary>
        /// Returns a suffix describing how penetration changed armor, or an empty string, so
        /// callers can append it unconditionally. Full bypass is checked first: base 30 with
        /// effective 0 prints the 100% text whatever the pen values are. With penPct 0.2, penFlat 5
        /// and effArmor 19, it prints " -&gt; 19.0 eff (-20% pen, -5.0 flat)".
        /// </summary>
        private static string FormatPenetration(float baseArmor, float effArmor, float penPct, float penFlat)
        {
            if (effArmor <= 0.001f && baseArmor > 0.001f)
            {
                return " -> 0.0 eff (100% bypassed by pen)";
            }
            if (penPct > 0.001f && penFlat > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{(penPct * 100f):F0}% pen, -{penFlat:F1} flat)";
            }
            if (penPct > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{(penPct * 100f):F0}% pen)";
            }
            if (penFlat > 0.001f)
            {
                return $" -> {effArmor:F1} eff (-{penFlat:F1} flat pen)";
            }
            return string.Empty;
        }

        /// <summary>
        /// Tree-style armor line. LinearEHP shows the scale constant, total efficiency and derived
        /// damage reduction; any other model is shown as piecewise with its chosen branch.
        /// </summary>
        private static string FormatArmorTree(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);
            if (mit.ArmorModel == ArmorMitigationModel.LinearEHP)
            {
                string effStr = "";
                // A bonus or penalty is named only beyond ±0.001. The penalty text relies on the
                // negative number's own minus sign.
                if (mit.ArmorEfficiency > 0.001f) effStr = $", incl. +{(mit.ArmorEfficiency * 100f):F0}% bonus";
                else if (mit.ArmorEfficiency < -0.001f) effStr = $", incl. {(mit.ArmorEfficiency * 100f):F0}% penalty";
                
                // Converts total efficiency e to a reduction percentage as e / (1 + e) * 100. For
                // example, e = 0.5 gives 33% and e = 1 gives 50%. Non-positive e yields 0.
                float drPercent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency) * 100f) : 0f;
                // With no effective armor left, a fixed "0% DR" text replaces the efficiency
                // figures.
                string drStr = mit.EffectiveArmor <= 0.001f ? "Eff: 0% -> 0% DR" : $"Eff: +{(mit.LinearEhpTotalEfficiency * 100f):F0}% -> {drPercent:F0}% DR{effStr}";

                return $"Armor [Linear EHP (K={mit.ArmorScaleConstant:F0})]: AC {mit.ArmorValue:F1}{penStr} ({drStr}) -> -{mit.ArmorReduction:F1} mitigation";
            }
            else
            {
                // The branch label comes only from IsPiecewiseQuadratic and names the condition
                // shown for that branch.
                string branch = mit.IsPiecewiseQuadratic ? "Quadratic: D < 2*AC" : "Subtraction: D >= 2*AC";
                string quadStr = "";
                // Scaled armor is shown only when efficiency differs from zero by more than 0.001;
                // positive values get an explicit "+".
                if (mit.ArmorEfficiency > 0.001f) quadStr = $" -> Scaled AC: {(mit.ScaledPiecewiseArmor):F1} (+{(mit.ArmorEfficiency * 100f):F0}% eff)";
                else if (mit.ArmorEfficiency < -0.001f) quadStr = $" -> Scaled AC: {(mit.ScaledPiecewiseArmor):F1} ({(mit.ArmorEfficiency * 100f):F0}% eff)";

                return $"Armor [Piecewise ({branch})]: AC {mit.ArmorValue:F1}{penStr}{quadStr} -> -{mit.ArmorReduction:F1} mitigation";
            }
        }

        /// <summary>
        /// Same inputs as the tree armor line in a shorter bracketed form. It leaves out the named
        /// bonus or penalty breakdown.
        /// </summary>
        private static string FormatArmorCompact(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);
            if (mit.ArmorModel == ArmorMitigationModel.LinearEHP)
            {
                float drPercent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency) * 100f) : 0f;
                string effStr = mit.EffectiveArmor <= 0.001f ? "Eff 0% (0% DR)" : $"Eff +{(mit.LinearEhpTotalEfficiency * 100f):F0}% ({drPercent:F0}% DR)";

                return $"[Armor: Linear EHP (K={mit.ArmorScaleConstant:F0}), AC {mit.ArmorValue:F1}{penStr}, {effStr}] -{mit.ArmorReduction:F1} mitigated";
            }
            else
            {
                string branch = mit.IsPiecewiseQuadratic ? "Quadratic" : "Subtraction";
                // One absolute-value test covers both positive and negative efficiency, and only
                // the scaled value is printed.
                string quadStr = System.Math.Abs(mit.ArmorEfficiency) > 0.001f ? $", Scaled {mit.ScaledPiecewiseArmor:F1}" : "";
                return $"[Armor: Piecewise ({branch}), AC {mit.ArmorValue:F1}{penStr}{quadStr}] -{mit.ArmorReduction:F1} mitigated";
            }
        }

        /// <summary>
        /// Audit armor row, indented to match the other audit rows. It leads with the reduction
        /// amount, and LinearEHP adds total efficiency and damage reduction.
        /// </summary>
        private static string FormatArmorAudit(MitigationRecord mit)
        {
            string penStr = FormatPenetration(mit.ArmorValue, mit.EffectiveArmor, mit.ArmorPenetrationPercent, mit.ArmorPenetrationFlat);
            if (mit.ArmorModel == ArmorMitigationModel.LinearEHP)
            {
                string effStr = "";
                if (mit.ArmorEfficiency > 0.001f) effStr = $", incl. +{(mit.ArmorEfficiency * 100f):F0}% bonus";
                else if (mit.ArmorEfficiency < -0.001f) effStr = $", incl. {(mit.ArmorEfficiency * 100f):F0}% penalty";

                float drPercent = mit.LinearEhpTotalEfficiency > 0.001f ? (mit.LinearEhpTotalEfficiency / (1f + mit.LinearEhpTotalEfficiency) * 100f) : 0f;
                // The "+" before Total Eff is literal, so a negative efficiency would print with
                // both signs.
                return $"  [Armor: Linear EHP] -{mit.ArmorReduction:F1} from Armor ({mit.ArmorValue:F1} AC{penStr}, K={mit.ArmorScaleConstant:F0}, Total Eff: +{mit.LinearEhpTotalEfficiency * 100f:F0}% -> {drPercent:F0}% DR{effStr})";
            }
            else
            {
                string branch = mit.IsPiecewiseQuadratic ? "Quadratic (D < 2*AC)" : "Subtraction (D >= 2*AC)";
                string quadStr = System.Math.Abs(mit.ArmorEfficiency) > 0.001f ? $", Scaled AC: {mit.ScaledPiecewiseArmor:F1} ({(mit.ArmorEfficiency * 100f):F0}% eff)" : "";
                return $"  [Armor: Piecewise]  -{mit.ArmorReduction:F1} from Armor ({mit.ArmorValue:F1} AC{penStr}{quadStr}, Branch: {branch})";
            }
        }

        /// <summary>
        /// Poise tree using the same deferred-action pattern as the tier breakdown. Because the
        /// meter group is always added last, it always takes "└──", and every present tier group
        /// draws "├──" with a continuing bar.
        /// </summary>
        private static void FormatPoiseTree(StringBuilder sb, PoiseTraceRecord rec)
        {
            float net = rec.FinalPoiseDamage - rec.BasePoiseDamage;
            string netSign = net >= 0 ? "+" : "";
            sb.AppendLine($"├── Poise & Stagger Breakdown: {rec.BasePoiseDamage:F1} -> {rec.FinalPoiseDamage:F1} ({netSign}{net:F1})");
            
            var groups = new List<Action<bool>>();
            if (rec.FlatSources.Count > 0)
            {
                groups.Add((isLast) =>
                {
                    string icon = isLast ? "└──" : "├──";
                    string sign = rec.FlatSum >= 0 ? "+" : "";
                    sb.AppendLine($"│   {icon} Tier 1 (Flat Poise: {sign}{rec.FlatSum:F1}):");
                    for (int i = 0; i < rec.FlatSources.Count; i++)
                    {
                        string subIcon = (i == rec.FlatSources.Count - 1) ? "└──" : "├──";
                        string indent = isLast ? "    " : "│   ";
                        sb.AppendLine($"│   {indent}{subIcon} {rec.FlatSources[i]}");
                    }
                });
            }
            if (rec.IncreasedSources.Count > 0)
            {
                groups.Add((isLast) =>
                {
                    string icon = isLast ? "└──" : "├──";
                    string sign = rec.IncreasedSum >= 0 ? "+" : "";
                    sb.AppendLine($"│   {icon} Tier 2 (Increased Stagger Power: {sign}{(rec.IncreasedSum * 100f):F0}%):");
                    for (int i = 0; i < rec.IncreasedSources.Count; i++)
                    {
                        string subIcon = (i == rec.IncreasedSources.Count - 1) ? "└──" : "├──";
                        string indent = isLast ? "    " : "│   ";
                        sb.AppendLine($"│   {indent}{subIcon} {rec.IncreasedSources[i]}");
                    }
                });
            }
            if (rec.MultiplierSources.Count > 0)
            {
                groups.Add((isLast) =>
                {
                    string icon = isLast ? "└──" : "├──";
                    sb.AppendLine($"│   {icon} Tier 3 (Stagger Multipliers: x{rec.MultiplierProduct:F2}):");
                    for (int i = 0; i < rec.MultiplierSources.Count; i++)
                    {
                        string subIcon = (i == rec.MultiplierSources.Count - 1) ? "└──" : "├──";
                        string indent = isLast ? "    " : "│   ";
                        sb.AppendLine($"│   {indent}{subIcon} {rec.MultiplierSources[i]}");
                    }
                });
            }
            
            groups.Add((isLast) =>
            {
                string icon = isLast ? "└──" : "├──";
                if (rec.BrokePoise)
                {
                    // When poise is broken, the meter shows the threshold over itself at 100%
                    // instead of CurrentPoise.
                    sb.AppendLine($"│   {icon} Target Poise Meter: {rec.EffectiveThreshold:F1}/{rec.EffectiveThreshold:F1} (100%) -> GUARD BROKEN / STAGGERED ({rec.TargetName})");
                }
                else
                {
                    // The threshold check avoids dividing by zero. For example, 12 current poise
                    // against a 40 threshold prints 30%.
                    float pct = rec.EffectiveThreshold > 0.001f ? (rec.CurrentPoise / rec.EffectiveThreshold * 100f) : 0f;
                    sb.AppendLine($"│   {icon} Target Poise Meter: {rec.CurrentPoise:F1}/{rec.EffectiveThreshold:F1} ({pct:F0}%) on {rec.TargetName}");
                }
            });

            for (int i = 0; i < groups.Count; i++)
            {
                groups[i](i == groups.Count - 1);
            }
        }

        /// <summary>
        /// Compact poise breakdown. Tier lines use "├──" and the meter line always closes the
        /// group.
        /// </summary>
        private static void FormatPoiseCompact(StringBuilder sb, PoiseTraceRecord rec)
        {
            sb.AppendLine($"├── Poise Breakdown: {rec.BasePoiseDamage:F1} -> {rec.FinalPoiseDamage:F1}");
            if (rec.FlatSources.Count > 0)
            {
                // Same signed custom format as the compact damage tiers: positive and zero get
                // "+", negative gets "-".
                sb.AppendLine($"│   ├── [Tier 1: Flat {rec.FlatSum:+0.0;-0.0}] {string.Join(", ", rec.FlatSources)}");
            }
            if (rec.IncreasedSources.Count > 0)
            {
                sb.AppendLine($"│   ├── [Tier 2: Inc +{(rec.IncreasedSum * 100f):F0}%] {string.Join(", ", rec.IncreasedSources)}");
            }
            if (rec.MultiplierSources.Count > 0)
            {
                sb.AppendLine($"│   ├── [Tier 3: Mult x{rec.MultiplierProduct:F2}] {string.Join(", ", rec.MultiplierSources)}");
            }
            if (rec.BrokePoise)
            {
                sb.AppendLine($"│   └── [Poise Meter] {rec.EffectiveThreshold:F1}/{rec.EffectiveThreshold:F1} (100%) -> STAGGERED ({rec.TargetName})");
            }
            else
            {
                float pct = rec.EffectiveThreshold > 0.001f ? (rec.CurrentPoise / rec.EffectiveThreshold * 100f) : 0f;
                sb.AppendLine($"│   └── [Poise Meter] {rec.CurrentPoise:F1}/{rec.EffectiveThreshold:F1} ({pct:F0}%) ({rec.TargetName})");
            }
        }

        /// <summary>
        /// Audit poise block: base, present tiers, the inflicted total, then the target meter, in
        /// the same column layout as the damage ledger.
        /// </summary>
        private static void FormatPoiseAudit(StringBuilder sb, PoiseTraceRecord rec)
        {
            sb.AppendLine("POISE & STAGGER BREAKDOWN:");
            sb.AppendLine($"  [Eligible Base]   {rec.BasePoiseDamage:F1} Poise (from Blunt/Physical)");
            if (rec.FlatSources.Count > 0)
            {
                sb.AppendLine($"  [Tier 1: Flat]    +{rec.FlatSum:F1} ({string.Join(", ", rec.FlatSources)})");
            }
            if (rec.IncreasedSources.Count > 0)
            {
                sb.AppendLine($"  [Tier 2: Inc %]   +{(rec.IncreasedSum * 100f):F0}% ({string.Join(", ", rec.IncreasedSources)})");
            }
            if (rec.MultiplierSources.Count > 0)
            {
                sb.AppendLine($"  [Tier 3: Mult]    x{rec.MultiplierProduct:F2} ({string.Join(", ", rec.MultiplierSources)})");
            }
            sb.AppendLine($"  [Inflicted Poise] = {rec.FinalPoiseDamage:F1}");
            if (rec.BrokePoise)
            {
                sb.AppendLine($"  [Target Poise]    {rec.EffectiveThreshold:F1}/{rec.EffectiveThreshold:F1} (100%) -> GUARD BROKEN / STAGGERED ({rec.TargetName})");
            }
            else
            {
                float pct = rec.EffectiveThreshold > 0.001f ? (rec.CurrentPoise / rec.EffectiveThreshold * 100f) : 0f;
                sb.AppendLine($"  [Target Poise]    {rec.CurrentPoise:F1}/{rec.EffectiveThreshold:F1} ({pct:F0}%) ({rec.TargetName})");
            }
        }

        /// <summary>
        /// Lists only damage types above 0.01, in a fixed order, so zero and negative values are
        /// dropped. For example, blunt 12 and fire 3.456 give "[Blunt: 12.0, Fire: 3.5]". When
        /// nothing qualifies, the result is "[0.0]".
        /// </summary>
        private static string FormatDamageTypes(HitData.DamageTypes dt)
        {
            var parts = new List<string>();
            if (dt.m_blunt > 0.01f) parts.Add($"Blunt: {dt.m_blunt:F1}");
            if (dt.m_slash > 0.01f) parts.Add($"Slash: {dt.m_slash:F1}");
            if (dt.m_pierce > 0.01f) parts.Add($"Pierce: {dt.m_pierce:F1}");
            if (dt.m_fire > 0.01f) parts.Add($"Fire: {dt.m_fire:F1}");
            if (dt.m_frost > 0.01f) parts.Add($"Frost: {dt.m_frost:F1}");
            if (dt.m_lightning > 0.01f) parts.Add($"Lightning: {dt.m_lightning:F1}");
            if (dt.m_poison > 0.01f) parts.Add($"Poison: {dt.m_poison:F1}");
            if (dt.m_spirit > 0.01f) parts.Add($"Spirit: {dt.m_spirit:F1}");
            if (dt.m_chop > 0.01f) parts.Add($"Chop: {dt.m_chop:F1}");
            if (dt.m_pickaxe > 0.01f) parts.Add($"Pickaxe: {dt.m_pickaxe:F1}");
            return parts.Count > 0 ? "[" + string.Join(", ", parts) + "]" : "[0.0]";
        }
    }
}
