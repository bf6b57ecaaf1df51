/*
 * Plain data holders for a damage audit, filled in by other code. TierRecord keeps one damage
 * type's base and result values, its flat, increased and multiplier totals, and the names of their
 * sources. PoiseTraceRecord adds per-hit poise figures to those tier fields. MitigationRecord
 * keeps the armor and resistance figures for one type, and TraceStep is an immutable log entry.
 * The only logic is in the HasModifiers and HasMitigation flags and in TraceStep's text
 * formatting.
 */
using System;
using System.Collections.Generic;
using VikingLib.Configuration;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Represents the damage calculation steps of a specific tier (Blunt, Pierce, etc.).
    /// </summary>
    public class TierRecord
    {
        public DamageType Type { get; set; }
        public float BaseValue { get; set; }
        public float ResultingValue { get; set; }

        /// <summary>
        /// The sums start at 0 and the product at 1.0, so an untouched record adds nothing and
        /// scales by nothing.
        /// </summary>
        public float FlatSum { get; set; }
        public float IncreasedSum { get; set; }
        public float MultiplierProduct { get; set; } = 1.0f;

        public List<string> FlatSources { get; } = new List<string>();
        public List<string> IncreasedSources { get; } = new List<string>();
        public List<string> MultiplierSources { get; } = new List<string>();

        /// <summary>
        /// Only the source-name lists are checked; a sum or product set without adding a source
        /// name still reads as unmodified.
        /// </summary>
        public bool HasModifiers => (FlatSources.Count > 0 || IncreasedSources.Count > 0 || MultiplierSources.Count > 0);
    }

    /// <summary>
    /// Poise damage of a single hit against its target. The tier sums and sources come from
    /// <see cref="TierRecord"/>.
    /// </summary>
    public class PoiseTraceRecord : TierRecord
    {
        public string TargetName { get; set; } = "";
        /// <summary>
        /// Holds poise values separately from the inherited BaseValue and ResultingValue.
        /// </summary>
        public float BasePoiseDamage { get; set; }
        public float FinalPoiseDamage { get; set; }
        public float EffectiveThreshold { get; set; }
        public float CurrentPoise { get; set; }
        public bool BrokePoise { get; set; }
    }

    /// <summary>
    /// Represents mitigation (Armor or Resistance) hit on a tier.
    /// </summary>
    public class MitigationRecord
    {
        public DamageType Type { get; set; }
        public float IncomingDamage { get; set; }
        public float MitigatedDamage { get; set; }

        // Armor Mitigation
        public bool HasArmorMitigation { get; set; }
        public ArmorMitigationModel ArmorModel { get; set; }
        public float ArmorValue { get; set; }
        public float EffectiveArmor { get; set; }
        public float ArmorEfficiency { get; set; }
        public float ArmorPenetrationPercent { get; set; }
        public float ArmorPenetrationFlat { get; set; }
        public float ArmorReduction { get; set; }
        
        /// <summary>
        /// Defaults to 60 unless the filling code sets it.
        /// </summary>
        public float ArmorScaleConstant { get; set; } = 60.0f;
        public float LinearEhpTotalEfficiency { get; set; }
        public float ScaledPiecewiseArmor { get; set; }
        public bool IsPiecewiseQuadratic { get; set; }

        // Elemental Resistance Mitigation
        public float ResistanceMultiplier { get; set; } = 1.0f;
        public string ResistanceLabel { get; set; } = "Normal";

        /// <summary>
        /// Example: a resistance multiplier of 0.5 makes this true. A multiplier of 1.0005 with an
        /// ArmorReduction of 0.005 and no armor flag leaves it false.
        /// </summary>
        public bool HasMitigation => HasArmorMitigation || ArmorReduction > 0.01f || Math.Abs(ResistanceMultiplier - 1.0f) > 0.001f;
    }

    /// <summary>
    /// Snapshot of a history event.
    /// </summary>
    public class TraceStep
    {
        public DamagePhase Phase { get; }
        public string Source { get; }
        public string Operation { get; }
        public float Delta { get; }
        public string Details { get; }

        /// <summary>
        /// Details defaults to empty, which makes ToString show the delta instead.
        /// </summary>
        public TraceStep(DamagePhase phase, string source, string operation, float delta, string details = "")
        {
            Phase = phase;
            Source = source;
            Operation = operation;
            Delta = delta;
            Details = details;
        }

        public override string ToString()
        {
            // With no details, the output reads "[phase] Source: Operation (Delta: 3.46)" for a
            // delta of 3.456. With details, the details text replaces the delta.
            if (string.IsNullOrEmpty(Details))
            {
                return $"[{Phase}] {Source}: {Operation} (Delta: {Delta:F2})";
            }
            return $"[{Phase}] {Source}: {Operation} ({Details})";
        }
    }
}
