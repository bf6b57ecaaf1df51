/*
 * Builds a fixed catalogue of stat tokens, one static readonly field per built-in stat, each
 * pairing a CharacterStatType member with the label players read and, for PhysicalStat, a short
 * unit string. Other code passes these tokens instead of raw enum values, so the declared class of
 * a field limits which tiers a modifier can target. The runtime creates every token once, in
 * declaration order, the first time any field of the class is read. The fields can never be
 * reassigned, so each name always refers to one shared instance.
 */
namespace VikingLib.Stats;

/// <summary>
/// Catalogue of typed tokens for the built-in stats, each wrapping the CharacterStatType member
/// of the same name. The token class decides which tiers a caller can reach: PhysicalStat adds
/// Flat, StatToken subclasses add Increased, and every token takes Multipliers.
/// </summary>
public static class CharacterStats
{
    // ============== SURVIVAL & RESOURCES ==============
    public static readonly PhysicalStat MaxHealth = new(CharacterStatType.MaxHealth, "Max Health", "HP");
    /// <summary>
    /// Stamina and eitr share the unit "pts", so only the display name tells them apart.
    /// </summary>
    public static readonly PhysicalStat MaxStamina = new(CharacterStatType.MaxStamina, "Max Stamina", "pts");
    public static readonly PhysicalStat MaxEitr = new(CharacterStatType.MaxEitr, "Max Eitr", "pts");
    public static readonly PhysicalStat MaxCarryWeight = new(CharacterStatType.MaxCarryWeight, "Max Carry Weight", "kg");
    /// <summary>
    /// The unit "HP/s" marks a rate, unlike the pool sizes above, so a Flat amount on this token
    /// reads as health per second, not a one-off sum.
    /// </summary>
    public static readonly PhysicalStat HealthRegen = new(CharacterStatType.HealthRegen, "Health Regeneration", "HP/s");

    // ============== MOVEMENT ==============
    public static readonly PhysicalStat JumpHeight = new(CharacterStatType.JumpHeight, "Jump Apex Height", "m");
    /// <summary>
    /// Jog and sprint carry the unit "x", a factor, while WalkSpeed below carries "m/s", so equal
    /// Flat numbers on these tokens and on WalkSpeed describe different kinds of change.
    /// </summary>
    public static readonly PhysicalStat JogSpeed = new(CharacterStatType.JogSpeed, "Jog Speed", "x");
    public static readonly PhysicalStat RunSpeed = new(CharacterStatType.RunSpeed, "Sprint Speed", "x");
    public static readonly PhysicalStat WalkSpeed = new(CharacterStatType.WalkSpeed, "Walk Speed", "m/s");

    // ============== DEFENCE ==============
    public static readonly PhysicalStat BodyArmor = new(CharacterStatType.BodyArmor, "Body Armor", "pts");
    /// <summary>
    /// The three resistances share one token class, so whatever tiers it allows apply to all of
    /// them alike; ResistanceStat takes no unit argument.
    /// </summary>
    public static readonly ResistanceStat ResistancePhysical = new(CharacterStatType.ResistancePhysical, "Physical Resistance");
    public static readonly ResistanceStat ResistanceFire = new(CharacterStatType.ResistanceFire, "Fire Resistance");
    public static readonly ResistanceStat ResistancePoison = new(CharacterStatType.ResistancePoison, "Poison Resistance");
    /// <summary>
    /// Armour efficiency is grouped with defence but declared as EfficiencyStat, the class of the
    /// stamina-cost stats further down, so it reaches their tiers, not those of BodyArmor.
    /// </summary>
    public static readonly EfficiencyStat ArmorEfficiency = new(CharacterStatType.ArmorEfficiency, "Armor Efficiency");
    public static readonly EfficiencyStat SlashArmorEfficiency = new(CharacterStatType.SlashArmorEfficiency, "Slash Armor Efficiency");

    // ============== DAMAGE ==============
    public static readonly MultiplierStat DamageSlashing = new(CharacterStatType.DamageSlashing, "Slashing Damage");
    public static readonly MultiplierStat DamageFire = new(CharacterStatType.DamageFire, "Fire Damage");
    public static readonly MultiplierStat DamagePhysical = new(CharacterStatType.DamagePhysical, "Physical Damage Bonus");
    public static readonly MultiplierStat DamageMelee = new(CharacterStatType.DamageMelee, "Melee Damage Bonus");
    public static readonly MultiplierStat DamageMagic = new(CharacterStatType.DamageMagic, "Magic Damage Bonus");
    public static readonly MultiplierStat DamageOneHanded = new(CharacterStatType.DamageOneHanded, "One-Handed Damage Bonus");
    /// <summary>
    /// Attack speed is a rate, not a damage value, yet it is a MultiplierStat like the damage
    /// bonuses around it, so it takes the same tiers as they do.
    /// </summary>
    public static readonly MultiplierStat AttackSpeed = new(CharacterStatType.AttackSpeed, "Attack Speed");
    /// <summary>
    /// The one PhysicalStat among the damage stats, with unit "%": a chance rather than a scale
    /// factor, and the only stat in this group that reaches the Flat tier.
    /// </summary>
    public static readonly PhysicalStat CriticalStrikeChance = new(CharacterStatType.CriticalStrikeChance, "Critical Strike Chance", "%");
    /// <summary>
    /// This is a separate stat from the chance above and has a different class, so the two
    /// critical-strike stats accept different tiers.
    /// </summary>
    public static readonly MultiplierStat CriticalStrikeMultiplier = new(CharacterStatType.CriticalStrikeMultiplier, "Critical Strike Multiplier");
    public static readonly MultiplierStat DamageComboFinisher = new(CharacterStatType.DamageComboFinisher, "Combo Finisher Damage");
    public static readonly MultiplierStat DamageSecondaryAttack = new(CharacterStatType.DamageSecondaryAttack, "Secondary Attack Damage");
    /// <summary>
    /// The field name says damage but players see "Stagger Power"; search by either when tracing
    /// it.
    /// </summary>
    public static readonly MultiplierStat StaggerDamage = new(CharacterStatType.StaggerDamage, "Stagger Power");
    public static readonly MultiplierStat DamageAgainstBosses = new(CharacterStatType.DamageAgainstBosses, "Boss Damage Bonus");
    public static readonly MultiplierStat DamageAgainstStaggered = new(CharacterStatType.DamageAgainstStaggered, "Stagger Punish Bonus");
    /// <summary>
    /// The 35% threshold exists only in this label, since the token holds no number. The label must
    /// be kept in line by hand with the code that applies the execute rule.
    /// </summary>
    public static readonly MultiplierStat DamageExecute = new(CharacterStatType.DamageExecute, "Execute Damage (Target HP <= 35%)");
    public static readonly MultiplierStat DamageSwords = new(CharacterStatType.DamageSwords, "Swords Damage");
    public static readonly MultiplierStat DamageBows = new(CharacterStatType.DamageBows, "Bows Damage");
    public static readonly MultiplierStat DamageUnarmed = new(CharacterStatType.DamageUnarmed, "Unarmed & Fist Damage");

    // ============== EFFICIENCY (STAMINA COST REDUCTION) ==============
    public static readonly EfficiencyStat SprintEfficiency = new(CharacterStatType.SprintEfficiency, "Sprint Stamina Efficiency");
    /// <summary>
    /// This stat spends eitr rather than stamina, despite the section heading, and the display name
    /// is the only place that says so.
    /// </summary>
    public static readonly EfficiencyStat AttackEitrEfficiency = new(CharacterStatType.AttackEitrEfficiency, "Attack Eitr Efficiency");
    public static readonly EfficiencyStat FishingStaminaEfficiency = new(CharacterStatType.FishingStaminaEfficiency, "Fishing Reel Stamina Efficiency");
    public static readonly EfficiencyStat BlockStaminaEfficiency = new(CharacterStatType.BlockStaminaEfficiency, "Block Stamina Efficiency");
    public static readonly EfficiencyStat MeleeStaminaEfficiency = new(CharacterStatType.MeleeStaminaEfficiency, "Melee Stamina Efficiency");
    public static readonly EfficiencyStat SecondaryAttackStaminaEfficiency = new(CharacterStatType.SecondaryAttackStaminaEfficiency, "Secondary Attack Stamina Efficiency");

    // ============== EFFICIENCY BY WEAPON ==============
    public static readonly EfficiencyStat SwordsEfficiency = new(CharacterStatType.SwordsEfficiency, "Swords Stamina Efficiency");
    public static readonly EfficiencyStat KnivesEfficiency = new(CharacterStatType.KnivesEfficiency, "Knives Stamina Efficiency");
    public static readonly EfficiencyStat ClubsEfficiency = new(CharacterStatType.ClubsEfficiency, "Clubs Stamina Efficiency");
    public static readonly EfficiencyStat PolearmsEfficiency = new(CharacterStatType.PolearmsEfficiency, "Polearms Stamina Efficiency");
    public static readonly EfficiencyStat SpearsEfficiency = new(CharacterStatType.SpearsEfficiency, "Spears Stamina Efficiency");
    public static readonly EfficiencyStat AxesEfficiency = new(CharacterStatType.AxesEfficiency, "Axes Stamina Efficiency");
    public static readonly EfficiencyStat BowsEfficiency = new(CharacterStatType.BowsEfficiency, "Bows Stamina Efficiency");
    /// <summary>
    /// The crossbow stat has two tokens, this one and CrossbowsEfficiency below, each with its own
    /// label. If their enum members share a value, as the note on that field states, code keyed on
    /// CharacterStatType sees one stat and cannot tell which label was meant.
    /// </summary>
    public static readonly EfficiencyStat CrossbowReloadStaminaEfficiency = new(CharacterStatType.CrossbowReloadStaminaEfficiency, "Crossbow Reload Stamina Efficiency");
    /// <summary>Same stat as CrossbowReloadStaminaEfficiency (enum alias).</summary>
    public static readonly EfficiencyStat CrossbowsEfficiency = new(CharacterStatType.CrossbowsEfficiency, "Crossbows Stamina Efficiency");
    /// <summary>
    /// Pairs with DamageUnarmed above: that token scales unarmed damage, this one its stamina cost,
    /// and they are separate stats.
    /// </summary>
    public static readonly EfficiencyStat UnarmedEfficiency = new(CharacterStatType.UnarmedEfficiency, "Unarmed Stamina Efficiency");
    /// <summary>Same stat as ElementalMagicEitrEfficiency (enum alias).</summary>
    public static readonly EfficiencyStat ElementalMagicEfficiency = new(CharacterStatType.ElementalMagicEfficiency, "Elemental Magic Eitr Efficiency");
    /// <summary>Same stat as BloodMagicHealthEfficiency (enum alias).</summary>
    public static readonly EfficiencyStat BloodMagicEfficiency = new(CharacterStatType.BloodMagicEfficiency, "Blood Magic Health Efficiency");

    // ============== OTHER GAMEPLAY STATS ==============
    public static readonly MultiplierStat BowDrawSpeed = new(CharacterStatType.BowDrawSpeed, "Bow Draw Speed");
    /// <summary>
    /// The on-event gains below are all PhysicalStat with a unit, so each reaches the Flat tier and
    /// can be given as a plain amount in that unit.
    /// </summary>
    public static readonly PhysicalStat HealthOnKill = new(CharacterStatType.HealthOnKill, "Health On Kill", "HP");
    public static readonly PhysicalStat StaminaOnKill = new(CharacterStatType.StaminaOnKill, "Stamina On Kill", "pts");
    public static readonly PhysicalStat EitrOnKill = new(CharacterStatType.EitrOnKill, "Eitr On Kill", "pts");
    public static readonly PhysicalStat HealthOnDamageTaken = new(CharacterStatType.HealthOnDamageTaken, "Health On Damage Taken", "HP");
    public static readonly PhysicalStat StaminaOnCauseStagger = new(CharacterStatType.StaminaOnCauseStagger, "Stamina On Cause Stagger", "pts");
}
