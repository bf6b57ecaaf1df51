/*
 * Declares the mod's settings as static ConfigEntry properties and binds every one of them to a
 * BepInEx ConfigFile inside Init, so the properties hold no entry until Init has run. Every
 * binding goes through the private Bind helper. It wraps the description, an optional
 * acceptable-value range and a ConfigurationManagerAttributes object that carries the display
 * order, the category (always the section string) and an admin-only flag. Other code reads the
 * entries directly. The two hub appearance entries also forward their SettingChanged events into
 * OnHubAppearanceChanged. IsTooltipToggleActive is the only member not backed by the file and
 * holds in-memory state only.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using VikingLib.Combat.Telemetry;

namespace VikingLib.Configuration;

/// <summary>
/// Holds all user-configurable settings for VikingLib, bound to a BepInEx config file.
/// All values are exposed through the BepInEx Configuration Manager UI.
/// Configuration is organized into sections logically, and selected settings are flagged
/// as admin-only.
/// </summary>
public static class ModConfig
{
    // ===================================================================
    // 1 - General
    // ===================================================================
    public static ConfigEntry<bool> ModEnabled { get; private set; } = null!;
    /// <summary>
    /// The null! initializer only silences nullable warnings; each property holds a real entry only
    /// after Init assigns it, so reading .Value before Init throws a NullReferenceException.
    /// </summary>
    public static ConfigEntry<bool> CustomTooltipEnabled { get; private set; } = null!;
    /// <summary>
    /// Stores a Unity KeyCode enum; BepInEx writes enums to the file by name, so the default is
    /// saved as the text LeftShift.
    /// </summary>
    public static ConfigEntry<KeyCode> TooltipExpandKey { get; private set; } = null!;
    /// <summary>
    /// The property has the same name as the enum it wraps, which is why Init has to spell the enum
    /// out with its namespace when it gives the default.
    /// </summary>
    public static ConfigEntry<TooltipExpandBehavior> TooltipExpandBehavior { get; private set; } = null!;
    /// <summary>
    /// Plain auto-property with a public setter and no Bind call, so it is never written to the
    /// config file and starts as false each time the assembly loads.
    /// </summary>
    public static bool IsTooltipToggleActive { get; set; }

    public static ConfigEntry<bool> PersistStatusEffectsAcrossLogout { get; private set; } = null!;

    // ===================================================================
    // 2 - Telemetry
    // ===================================================================
    public static ConfigEntry<DamageLoggingMode> LoggingMode { get; private set; } = null!;
    /// <summary>
    /// Property name and file key differ here (LogFormat vs DamageLogFormat); the saved value is
    /// matched by the key string in Init, not by this name.
    /// </summary>
    public static ConfigEntry<DamageLogFormat> LogFormat { get; private set; } = null!;
    public static ConfigEntry<bool> ShowCombatChatFeedback { get; private set; } = null!;
    public static ConfigEntry<bool> LogDropYields { get; private set; } = null!;

    // ===================================================================
    // 3 - Combat Defaults
    // ===================================================================
    public static ConfigEntry<float> DefaultPlayerCritChance { get; private set; } = null!;
    public static ConfigEntry<float> DefaultCritMultiplier { get; private set; } = null!;
    /// <summary>
    /// Bound under the key CleaveScalingMode, so renaming this property leaves saved values intact
    /// while renaming the key string would not.
    /// </summary>
    public static ConfigEntry<CleaveScalingMode> CleaveMode { get; private set; } = null!;
    public static ConfigEntry<bool> TerrainReducesCleaveDamage { get; private set; } = null!;
    public static ConfigEntry<ArmorMitigationModel> ArmorModel { get; private set; } = null!;
    /// <summary>
    /// Constrained in Init to [1, 500], so any value read from this entry is at least 1 and never
    /// zero.
    /// </summary>
    public static ConfigEntry<float> ArmorScaleConstant { get; private set; } = null!;
    public static ConfigEntry<float> ElementalArmorAbsorptionRatio { get; private set; } = null!;

    // ===================================================================
    // 4 - Character Stats
    // ===================================================================
    public static ConfigEntry<bool> EnableCharacterStats { get; private set; } = null!;
    public static ConfigEntry<float> HealthRegenCombatDelay { get; private set; } = null!;
    public static ConfigEntry<float> HealthRegenCombatCooldownMultiplier { get; private set; } = null!;
    public static ConfigEntry<bool> ShowStatsInGlossary { get; private set; } = null!;
    /// <summary>
    /// Unlike most numeric settings here, this one is not admin-only, though it still has a clamped
    /// range.
    /// </summary>
    public static ConfigEntry<float> GlossaryRefreshInterval { get; private set; } = null!;

    // ===================================================================
    // 5 - Stagger & Physical Triad
    // ===================================================================
    public static ConfigEntry<bool> StaggerOverhaulEnabled { get; private set; } = null!;
    /// <summary>
    /// Shares the StaggerBarDisplayMode enum with EnemyStatusEffectsMode below, so both settings
    /// offer the same set of choices.
    /// </summary>
    public static ConfigEntry<StaggerBarDisplayMode> EnemyStaggerBarMode { get; private set; } = null!;
    public static ConfigEntry<StaggerBarDisplayMode> EnemyStatusEffectsMode { get; private set; } = null!;
    public static ConfigEntry<bool> EnemyStatusEffectsShowText { get; private set; } = null!;
    public static ConfigEntry<bool> EnemyPhysicalInflictsStagger { get; private set; } = null!;

    public static ConfigEntry<bool> EnablePiercePrecision { get; private set; } = null!;
    public static ConfigEntry<bool> EnableSlashBleed { get; private set; } = null!;
    public static ConfigEntry<float> PiercePrecisionMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> SlashBleedPercent { get; private set; } = null!;
    public static ConfigEntry<BleedRefreshModel> BleedRefreshMode { get; private set; } = null!;
    /// <summary>
    /// Read-only alias that returns the same entry object as BleedRefreshMode, so both names see
    /// one value and one SettingChanged event; it returns null until Init has assigned
    /// BleedRefreshMode.
    /// </summary>
    public static ConfigEntry<BleedRefreshModel> BleedRefreshModel => BleedRefreshMode;
    public static ConfigEntry<float> BleedMaxDpsAbsolute { get; private set; } = null!;
    /// <summary>
    /// Bound with a [0, 1] range, so a saved value such as 1.5 is read back as 1.0.
    /// </summary>
    public static ConfigEntry<float> BleedMaxDpsMaxHealthRatio { get; private set; } = null!;

    public static ConfigEntry<float> StaggerLingerSeconds { get; private set; } = null!;
    public static ConfigEntry<float> StaggerDecayRate { get; private set; } = null!;
    public static ConfigEntry<float> StaggerDropoffSeconds { get; private set; } = null!;
    /// <summary>
    /// Clamped in Init to [0.1, 5.0]; a saved 0 becomes 0.1, so the factor read from this entry is
    /// never zero.
    /// </summary>
    public static ConfigEntry<float> StaggerThresholdMultiplier { get; private set; } = null!;
    public static ConfigEntry<float> CreatureStaggerCoefficient { get; private set; } = null!;
    public static ConfigEntry<float> StaggerDurationSeconds { get; private set; } = null!;

    public static ConfigEntry<bool> ShieldPoiseRetaliationEnabled { get; private set; } = null!;
    public static ConfigEntry<float> ShieldBlockPoiseRatio { get; private set; } = null!;
    /// <summary>
    /// Bound with a lower bound of 1, so the value read is never below 1.0.
    /// </summary>
    public static ConfigEntry<float> ShieldParryPoiseMultiplier { get; private set; } = null!;

    // ===================================================================
    // 9 - UI & Auga Integration
    // ===================================================================
    public static ConfigEntry<bool> AugaIntegrationEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> AugaPlayerStatsTabEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> ShowStatsInAugaCompendium { get; private set; } = null!;
    public static ConfigEntry<bool> DossiersInCompendiumEnabled { get; private set; } = null!;
    public static ConfigEntry<bool> DossiersRequireTrophy { get; private set; } = null!;
    /// <summary>
    /// Entries in this block are bound without a range and with the default admin flag false.
    /// </summary>
    public static ConfigEntry<bool> EnrichAugaBestiary { get; private set; } = null!;

    // ===================================================================
    // 10 - VikingHub UI
    // ===================================================================
    public static ConfigEntry<HubThemePreset> HubTheme { get; private set; } = null!;
    /// <summary>
    /// Uses BepInEx's KeyboardShortcut type, which can hold a main key plus modifier keys rather
    /// than a single KeyCode.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> HubToggleHotkey { get; private set; } = null!;
    public static ConfigEntry<bool> EnableBackdropBlur { get; private set; } = null!;
    public static ConfigEntry<bool> PauseInSingleplayer { get; private set; } = null!;
    public static ConfigEntry<HubFontPreset> HubFont { get; private set; } = null!;
    public static ConfigEntry<bool> EnableLayoutValidator { get; private set; } = null!;
    /// <summary>
    /// Parameterless event raised from the SettingChanged handlers that Init attaches to HubTheme
    /// and HubFont; listeners must read those entries themselves to learn the new values.
    /// </summary>
    public static event Action? OnHubAppearanceChanged;

    /// <summary>
    /// Binds all configuration settings into the target configuration file.
    /// </summary>
    /// <param name="config">The BepInEx configuration file to bind values to.</param>
    public static void Init(ConfigFile config)
    {
        // ---------------------------------------------------------------
        // 1 - General
        // ---------------------------------------------------------------
        ModEnabled = Bind(config, "1 - General", "Enabled", true,
            "Master switch to enable or disable all features of VikingLib.", 100, null, true);

        // Stops after the order argument, so the helper's defaults apply: no acceptable-value
        // range and isAdminOnly false.
        CustomTooltipEnabled = Bind(config, "1 - General", "CustomTooltipEnabled", true,
            "If true, item tooltips display practical damage ranges calculated through VikingLib's modifier pipeline instead of vanilla's format.", 95);

        // Shown with order 93 in the General category; higher orders in the same category are
        // listed above lower ones in the Configuration Manager.
        TooltipExpandKey = Bind(config, "1 - General", "TooltipExpandKey", KeyCode.LeftShift,
            "Key to hold to expand the attack and combo scaling breakdown table on weapon tooltips. Default is LeftShift.", 93);

        // The namespace-qualified enum is needed: inside ModConfig the bare name
        // TooltipExpandBehavior binds to the property of that name, whose type is ConfigEntry, not
        // to the enum.
        TooltipExpandBehavior = Bind(config, "1 - General", "TooltipExpandBehavior", VikingLib.Configuration.TooltipExpandBehavior.Toggle,
            "Behavior of the TooltipExpandKey: 'Hold' displays the extended combat matrix while key is pressed down; 'Toggle' flips the view between standard and extended with each key press.", 92);

        // Not admin-only and with no range, like the tooltip settings above it.
        PersistStatusEffectsAcrossLogout = Bind(config, "1 - General", "PersistStatusEffectsAcrossLogout", true,
            "If true, preserves active temporary status effects (Forsaken powers, meads, potions, and custom VikingLib buffs) across world logout and reconnection.", 91);

        // ---------------------------------------------------------------
        // 2 - Telemetry
        // ---------------------------------------------------------------
        LoggingMode = Bind(config, "2 - Telemetry", "DamageLoggingMode", DamageLoggingMode.PlayerOnly,
            "Combat inspection logging mode. PlayerOnly logs all hits involving the local player to the BepInEx console. AllCombat logs all hits. Off disables logging with zero overhead.", 90);

        // Saved under the key DamageLogFormat, while the property is named LogFormat; changing
        // this key string would leave existing user values behind under the old key.
        LogFormat = Bind(config, "2 - Telemetry", "DamageLogFormat", DamageLogFormat.Tree,
            "Visual style for combat inspection telemetry. Tree = hierarchical breakdown with indented tier sub-nodes; Compact = dense one-line tier summaries; Audit = itemized receipt card.", 88);

        // Defaults to false, so this feedback is off until a user turns it on.
        ShowCombatChatFeedback = Bind(config, "2 - Telemetry", "ShowCombatChatFeedback", false,
            "If true, shows a concise one-line damage summary in the top-left HUD message when the player deals damage.", 85);

        // Plain boolean with order 84, placing it last in the Telemetry category.
        LogDropYields = Bind(config, "2 - Telemetry", "LogDropYields", true,
            "If true, logs extra drop yield calculations, bonus roll chances, and roll outcomes to the BepInEx console when items are dropped or gathered with an active yield multiplier.", 84);

        // ---------------------------------------------------------------
        // 3 - Combat Defaults
        // ---------------------------------------------------------------
        DefaultPlayerCritChance = Bind(config, "3 - Combat Defaults", "DefaultPlayerCritChance", 0.0f,
            "Base critical strike chance for players (0.0 = 0%). Defaults to 0% to match vanilla. Can be raised if random crits are desired.", 80, new AcceptableValueRange<float>(0.0f, 1.0f), true);

        // The range makes BepInEx clamp values into [1, 5]: a file value of 0.5 is read back as
        // 1.0 and 8.0 as 5.0.
        DefaultCritMultiplier = Bind(config, "3 - Combat Defaults", "DefaultCritMultiplier", 2.0f,
            "Base damage multiplier applied on a critical strike (e.g. 2.0 = 200% damage). Used for random crits, stagger punishes, and sneak attacks.", 75, new AcceptableValueRange<float>(1.0f, 5.0f), true);

        // Key is CleaveScalingMode but the property is CleaveMode; admin-only with no range, since
        // an enum already limits the choices.
        CleaveMode = Bind(config, "3 - Combat Defaults", "CleaveScalingMode", CleaveScalingMode.Geometric,
            "Multi-target damage scaling formula. Geometric = Target 0 takes 100%, Target 1 takes Cleave, Target 2 takes Cleave^2 in blade sweep order. Continuous = 1 / (Cleave + (1 - Cleave) * N). Vanilla = legacy 4 / (3 * N).", 70, null, true);

        // Admin-only boolean; its order 68 places it between CleaveScalingMode (70) and
        // ArmorMitigationModel (67).
        TerrainReducesCleaveDamage = Bind(config, "3 - Combat Defaults", "TerrainReducesCleaveDamage", true,
            "If true, melee attacks that collide with terrain/ground count the terrain as a hit target in multi-target scaling, reducing damage to subsequent targets in the swing (vanilla behavior). If false, terrain collisions still occur and log telemetry, but do not reduce damage to enemies or objects.", 68, null, true);

        // Saved under the key ArmorMitigationModel while the property is ArmorModel.
        ArmorModel = Bind(config, "3 - Combat Defaults", "ArmorMitigationModel", ArmorMitigationModel.LinearEHP,
            "Physical armor mitigation model. LinearEHP: Asymptotic linear effective health scaling (Damage = Incoming / (1 + Armor / K + Eff)). VanillaPiecewise: Native piecewise threshold scaling (Damage = Incoming^2 / (4*Armor) or Incoming - Armor).", 67, null, true);

        // The lower bound of 1.0 clamps a saved 0 to 1, so K taken from this entry is never zero;
        // 600 would be clamped to 500.
        ArmorScaleConstant = Bind(config, "3 - Combat Defaults", "ArmorScaleConstant", 60f,
            "Armor scale constant K used in LinearEHP mitigation mode (BaseEff = EffectiveArmor / K). Default 60 means 60 armor grants +100% effective HP against physical damage (50% damage reduction).", 66, new AcceptableValueRange<float>(1.0f, 500.0f), true);

        // Clamped to [0, 1]; a saved 1.2 reads back as 1.0 and -0.5 as 0.0.
        ElementalArmorAbsorptionRatio = Bind(config, "3 - Combat Defaults", "ElementalArmorAbsorptionRatio", 1.0f,
            "Ratio of physical body armor applied to absorb incoming elemental and magical damage (Fire, Frost, Lightning, Poison, Spirit). In vanilla Valheim, 100% of armor is pooled and mitigates all incoming damage types equally including elemental. Set to 1.0 for vanilla behavior, or 0.0 to make elemental damage fully bypass armor.", 65, new AcceptableValueRange<float>(0.0f, 1.0f), true);

        // ---------------------------------------------------------------
        // 4 - Character Stats
        // ---------------------------------------------------------------
        EnableCharacterStats = Bind(config, "4 - Character Stats", "EnableCharacterStats", true,
            "Master switch for VikingLib's 3-Tier Character Stat Engine. When false, all character stats revert to 100% native vanilla mechanics.", 65, null, true);

        // Range [0, 60] seconds; 0 is accepted, and a saved 90 is clamped to 60.
        HealthRegenCombatDelay = Bind(config, "4 - Character Stats", "HealthRegenCombatDelay", 15.0f,
            "Cooldown delay in seconds after taking direct physical or attacker combat damage during which continuous health regeneration is reduced. Fully blocked/parried hits and recurring damage-over-time ticks do not trigger or refresh this cooldown.", 64, new AcceptableValueRange<float>(0f, 60f), true);

        // Clamped to [0, 1]; the default 0.333 sits inside, and a saved 2.0 becomes 1.0.
        HealthRegenCombatCooldownMultiplier = Bind(config, "4 - Character Stats", "HealthRegenCombatCooldownMultiplier", 0.333f,
            "Fraction of health regeneration remaining while under the combat cooldown delay (default 0.333 = one third regen rate). Set to 0.0 to completely pause regen.", 63, new AcceptableValueRange<float>(0f, 1.0f), true);

        // Shares order 63 with HealthRegenCombatCooldownMultiplier in the same category, so Order
        // alone does not decide which of the two is shown first.
        ShowStatsInGlossary = Bind(config, "4 - Character Stats", "ShowStatsInGlossary", true,
            "If true, adds a 'Character Stats' entry into Hugin's Compendium (TextsDialog), showing real-time character statistics and itemized 3-tier modifier breakdowns.", 63);

        // Not admin-only; the lower bound clamps a saved 0.05 up to 0.2 seconds.
        GlossaryRefreshInterval = Bind(config, "4 - Character Stats", "GlossaryRefreshInterval", 1.5f,
            "Refresh interval in seconds for the live Character Stats page in Hugin's Compendium.", 62, new AcceptableValueRange<float>(0.2f, 10.0f));

        // ---------------------------------------------------------------
        // 5 - Stagger & Physical Triad
        // ---------------------------------------------------------------
        StaggerOverhaulEnabled = Bind(config, "5 - Stagger & Physical Triad", "StaggerOverhaulEnabled", true,
            "Master switch for the decoupled Stagger & Physical Damage Triad Overhaul. Blunt deals poise damage, Slash inflicts post-mitigation bleed, Pierce gains +18% damage, and stagger is pure crowd control (1.0x damage).", 60, null, true);

        // Passes false for isAdminOnly explicitly, which is the same as the helper's default.
        EnemyStaggerBarMode = Bind(config, "5 - Stagger & Physical Triad", "EnemyStaggerBarMode", StaggerBarDisplayMode.AllEnemies,
            "Controls the display of the amber poise bar under enemy and boss health bars in EnemyHud.", 58, null, false);

        // Bound under the section "4 - UI & Tooltips", not the stagger section around it; since
        // Category copies the section, it also appears in that group in the Configuration Manager.
        EnemyStatusEffectsMode = Bind(config, "4 - UI & Tooltips", "EnemyStatusEffectsMode", StaggerBarDisplayMode.AllEnemies,
            "Controls the display of active status effect chips (Bleed, Vulnerable, Crippled, Burning, etc.) under enemy and boss health bars in EnemyHud.", 60, null);

        // Same "4 - UI & Tooltips" section as EnemyStatusEffectsMode, so the two are grouped
        // together in both the file and the UI.
        EnemyStatusEffectsShowText = Bind(config, "4 - UI & Tooltips", "EnemyStatusEffectsShowText", true,
            "If true, displays values and timers on enemy status effect chips (e.g. remaining bleed damage, vulnerable percent, burning duration).", 59);

        // Shares order 58 with EnemyStaggerBarMode in the same category, so their relative
        // placement is not set by Order.
        EnemyPhysicalInflictsStagger = Bind(config, "5 - Stagger & Physical Triad", "EnemyPhysicalInflictsStagger", true,
            "If true, non-player enemies inflict poise/stagger damage with all physical damage types (Blunt, Slash, Pierce), and do not gain bonus pierce precision or inflict bleed on hit.", 58, null, true);

        // Bound before PiercePrecisionMultiplier even though the property declarations list
        // EnableSlashBleed first; only the Order values (57, 56) position them in the UI.
        EnablePiercePrecision = Bind(config, "5 - Stagger & Physical Triad", "EnablePiercePrecision", true,
            "If true, player melee pierce attacks gain the Pierce Precision multiplier (+25% damage) and do not inflict stagger. If false, player pierce attacks deal normal damage and inflict stagger damage.", 57, null, true);

        // The range floor of 1.0 means a saved 0.8 is read back as 1.0, so this multiplier read
        // from the entry never drops below 1.
        PiercePrecisionMultiplier = Bind(config, "5 - Stagger & Physical Triad", "PiercePrecisionMultiplier", 1.25f,
            "Innate Tier 3 damage multiplier applied across melee piercing damage hits (1.25 = +25%). Ranged attacks (Bows/Crossbows) are excluded.", 56, new AcceptableValueRange<float>(1.0f, 3.0f), true);

        // Admin-only toggle with order 55, placed between the pierce multiplier (56) and the slash
        // percentage (54).
        EnableSlashBleed = Bind(config, "5 - Stagger & Physical Triad", "EnableSlashBleed", true,
            "If true, player slash attacks apply post-mitigation bleed slices and do not inflict stagger. If false, player slash attacks do not bleed and inflict stagger damage.", 55, null, true);

        // Clamped to [0, 2]; a saved 3.0 becomes 2.0 and a negative value becomes 0.
        SlashBleedPercent = Bind(config, "5 - Stagger & Physical Triad", "SlashBleedPercent", 0.25f,
            "Base percentage of post-mitigation slash damage applied as a 10-second bleeding slice (0.25 = 25%).", 54, new AcceptableValueRange<float>(0.0f, 2.0f), true);

        // The key BleedRefreshModel matches the alias property rather than BleedRefreshMode. The
        // enum must be namespace-qualified because that alias property makes the bare name refer
        // to it.
        BleedRefreshMode = Bind(config, "5 - Stagger & Physical Triad", "BleedRefreshModel", VikingLib.Configuration.BleedRefreshModel.SeverityGatedRefresh,
            "Governs the stacking and refresh behavior of bleeding status effect slices. Independent creates concurrent slices on individual timers. SeverityGatedRefresh refreshes duration and remaining damage of equal-or-lower DPS slices while leaving higher-DPS wounds intact.", 53, null, true);

        // Range [0, 10000]; 0 lies inside the range, so it is kept as is rather than clamped.
        BleedMaxDpsAbsolute = Bind(config, "5 - Stagger & Physical Triad", "BleedMaxDpsAbsolute", 100f,
            "Maximum total bleed damage per second an entity can suffer across all combined bleed slices (default 100.0). Set to 0 to disable absolute cap.", 47, new AcceptableValueRange<float>(0f, 10000f), true);

        // Clamped to [0, 1]; shares order 46 with StaggerThresholdMultiplier in this category.
        BleedMaxDpsMaxHealthRatio = Bind(config, "5 - Stagger & Physical Triad", "BleedMaxDpsMaxHealthRatio", 0.05f,
            "Maximum total bleed damage per second an entity can suffer as a fraction of target's max HP (0.05 = 5% max HP/s). Set to 0 to disable relative cap.", 46, new AcceptableValueRange<float>(0f, 1f), true);

        // Range [0.5, 30]; a saved 0 is raised to 0.5 seconds.
        StaggerLingerSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerLingerSeconds", 8.0f,
            "Duration in seconds before accumulated poise begins decaying after the last blunt hit.", 52, new AcceptableValueRange<float>(0.5f, 30f), true);

        // The lower bound 0.01 means a saved 0 reads back as 0.01, so the rate from this entry is
        // never zero.
        StaggerDecayRate = Bind(config, "5 - Stagger & Physical Triad", "StaggerDecayRate", 0.15f,
            "Decay rate per second for accumulated poise after the linger period (0.15 = 15%/s).", 50, new AcceptableValueRange<float>(0.01f, 1.0f), true);

        // Range [5, 120] seconds; a saved 2 becomes 5.
        StaggerDropoffSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerDropoffSeconds", 30.0f,
            "Maximum time in seconds without taking blunt damage before all accumulated poise drops to zero completely.", 48, new AcceptableValueRange<float>(5f, 120f), true);

        // Same order 46 as BleedMaxDpsMaxHealthRatio, so Order does not decide which of the two is
        // listed first.
        StaggerThresholdMultiplier = Bind(config, "5 - Stagger & Physical Triad", "StaggerThresholdMultiplier", 1.0f,
            "Global scaling factor applied to all creature poise thresholds (0.5 = 50% threshold / easier stagger; 2.0 = 200% threshold / harder stagger).", 46, new AcceptableValueRange<float>(0.1f, 5.0f), true);

        // Clamped to [2, 15]: a saved 1 reads back as 2 and 20 reads back as 15.
        CreatureStaggerCoefficient = Bind(config, "5 - Stagger & Physical Triad", "CreatureStaggerCoefficient", 6.0f,
            "Base mathematical formula scaling coefficient (k) for calculating creature poise thresholds from MaxHealth: Poise = k * sqrt(MaxHealth) * MultiplierOffset.", 45, new AcceptableValueRange<float>(2f, 15f), true);

        // Shares order 44 with ShieldPoiseRetaliationEnabled below, so Order does not fix their
        // relative placement.
        StaggerDurationSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerDurationSeconds", 5.0f,
            "Uniform duration in seconds that a staggered creature or player remains stunned / immobilized.", 44, new AcceptableValueRange<float>(1f, 15f), true);

        // Admin-only boolean with no range.
        ShieldPoiseRetaliationEnabled = Bind(config, "5 - Stagger & Physical Triad", "ShieldPoiseRetaliationEnabled", true,
            "If true, blocking attacks with any shield retaliates with poise damage against the attacker (tower shields build up poise reliably over repeated blocks; non-tower shields retaliate modestly on block and burst heavily on parry).", 44, null, true);

        // Clamped to [0, 2]; the default 0.15 sits inside, and a saved 2.5 becomes 2.0.
        ShieldBlockPoiseRatio = Bind(config, "5 - Stagger & Physical Triad", "ShieldBlockPoiseRatio", 0.15f,
            "Ratio of shield block armor converted to baseline retaliatory poise damage when successfully blocking an attack (0.5 = 50% of block power).", 43, new AcceptableValueRange<float>(0f, 2.0f), true);

        // Range [1, 10]; a saved 0.5 is raised to 1.0, so the multiplier read here never drops
        // below 1.
        ShieldParryPoiseMultiplier = Bind(config, "5 - Stagger & Physical Triad", "ShieldParryPoiseMultiplier", 1.0f,
            "Multiplier applied to shield block power when executing a timed parry with parry-capable shields (amplified further by the shield's timed block bonus and parry poise stat).", 42, new AcceptableValueRange<float>(1f, 10f), true);

        // ---------------------------------------------------------------
        // 9 - UI & Auga Integration
        // ---------------------------------------------------------------
        AugaIntegrationEnabled = Bind(config, "9 - UI & Auga Integration", "AugaIntegrationEnabled", true,
            "Master switch for Project Auga UI integration. Automatically adapts character stats and dossiers into Auga's layout when Auga is present.", 30);

        // Entries in this section are neither admin-only nor range-limited; their orders fall from
        // 30 down to 24.
        AugaPlayerStatsTabEnabled = Bind(config, "9 - UI & Auga Integration", "AugaPlayerStatsTabEnabled", true,
            "Inject an extended character stats tab directly into Auga's Player/Inventory panel.", 29);

        // Defaults to false, unlike the other toggles in this section.
        ShowStatsInAugaCompendium = Bind(config, "9 - UI & Auga Integration", "ShowStatsInAugaCompendium", false,
            "Whether to also keep the raw Character Stats topic in Auga's Compendium alongside the Player panel tab. False keeps Auga's Compendium clean for dossiers and lore.", 27);

        DossiersInCompendiumEnabled = Bind(config, "9 - UI & Auga Integration", "DossiersInCompendiumEnabled", true,
            "Integrate Creature Combat Dossiers into the Compendium topics list.", 26);

        // Plain boolean with order 25, listed just above EnrichAugaBestiary (24).
        DossiersRequireTrophy = Bind(config, "9 - UI & Auga Integration", "DossiersRequireTrophy", true,
            "If true, creature dossiers only unlock in the Compendium once the player has acquired that creature's trophy or slain it. False reveals all creature dossiers immediately.", 25);

        EnrichAugaBestiary = Bind(config, "9 - UI & Auga Integration", "EnrichAugaBestiary", true,
            "Enrich Auga's Bestiary stat cards with VikingLib poise thresholds, stagger recovery timers, cleave resistance, and body armor data.", 24);

        // ---------------------------------------------------------------
        // 10 - VikingHub UI
        // ---------------------------------------------------------------
        HubTheme = Bind(config, "10 - VikingHub UI", "HubTheme", HubThemePreset.OakBronze,
            "Visual theme preset for the unified VikingHub UI. Hot-switches immediately while the Hub is open.", 100);

        // The default KeyboardShortcut holds only K with no modifier keys.
        HubToggleHotkey = Bind(config, "10 - VikingHub UI", "HubToggleHotkey", new KeyboardShortcut(KeyCode.K),
            "Direct hotkey to toggle the unified VikingHub UI in-game.", 95);

        EnableBackdropBlur = Bind(config, "10 - VikingHub UI", "EnableBackdropBlur", true,
            "Capture and softly blur the game world behind the VikingHub UI when opened.", 92);

        // Plain boolean with order 91, between EnableBackdropBlur (92) and HubFont (90).
        PauseInSingleplayer = Bind(config, "10 - VikingHub UI", "PauseInSingleplayer", true,
            "Pause the game in singleplayer while the VikingHub UI is open. Multiplayer sessions continue running normally.", 91);

        // HubFont is the second entry wired to OnHubAppearanceChanged at the end of Init.
        HubFont = Bind(config, "10 - VikingHub UI", "HubFont", HubFontPreset.Averia,
            "Typography font used across VikingHub UI panels. Defaults to Valheim's native Averia TMP font; hot-switches immediately.", 90);

        // Defaults to false and, with order 80, is listed last in its category.
        EnableLayoutValidator = Bind(config, "10 - VikingHub UI", "EnableLayoutValidator", false,
            "Developer diagnostic toggle: inspects built RectTransforms after Hub layout rebuilds and logs warnings for 0x0 collapses, sibling overlaps, or truncated TMP_Text.", 80);

        // Attached only after HubTheme is bound, since the property is null before. The lambda
        // reads OnHubAppearanceChanged when it fires, so later subscribers are still called, and
        // ?.Invoke does nothing if there are none.
        HubTheme.SettingChanged += (_, _) => OnHubAppearanceChanged?.Invoke();
        // Both entries raise the same parameterless event, so a listener cannot tell whether the
        // theme or the font changed.
        HubFont.SettingChanged += (_, _) => OnHubAppearanceChanged?.Invoke();
    }

    /// <summary>
    /// The entry's value type T is inferred from defaultValue, so the literal's type (for example
    /// 0.0f vs 60f, both float) fixes the stored type. Every setting in Init is routed through
    /// here.
    /// </summary>
    private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue,
        string description, int order = 0, AcceptableValueBase? acceptableValues = null, bool isAdminOnly = false)
    {
        // Category is always set to the section string, so the Configuration Manager grouping and
        // the file section cannot differ for an entry bound here.
        var attributes = new ConfigurationManagerAttributes
        {
            Order = order,
            Category = section,
            IsAdminOnly = isAdminOnly
        };
        // acceptableValues may be null, in which case the entry has no range and values are not
        // clamped.
        var configDescription = new ConfigDescription(description, acceptableValues, attributes);
        // ConfigFile.Bind returns the entry for this section and key; defaultValue applies only
        // when the file holds no saved value for it.
        return config.Bind(section, key, defaultValue, configDescription);
    }
}
