/*
 * Declares the mod's settings as BepInEx config entries and registers each one with its section,
 * key, default, description, display order, optional value range and admin flag. Init must run
 * once with the plugin's ConfigFile before any property is read, because every entry stays null
 * until then. Init routes each setting through the private Bind helper, which wraps the range and
 * a ConfigurationManagerAttributes object in a ConfigDescription and hands it to ConfigFile.Bind.
 * Other code reads current values through each entry's Value.
 */
using BepInEx.Configuration;
using UnityEngine;
using VikingLib.Combat.Telemetry;

namespace VikingLib.Configuration
{
    public static class ModConfig
    {
        /// <summary>
        /// Every entry uses a private setter, so only Init assigns it. Callers read
        /// ModEnabled.Value, not the entry itself, so they see edits made in the file or at runtime
        /// without rebinding. Before Init runs the property is null and reading Value throws
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled { get; private set; }
        public static ConfigEntry<bool> CustomTooltipEnabled { get; private set; }

        /// <summary>
        /// KeyCode is a Unity enum, so BepInEx stores it in the file as the member name, for
        /// example LeftShift, and parses it back on load.
        /// </summary>
        public static ConfigEntry<KeyCode> TooltipExpandKey { get; private set; }
        public static ConfigEntry<TooltipExpandBehavior> TooltipExpandBehavior { get; private set; }
        /// <summary>
        /// This is bound under "1 - General". IsTooltipToggleActive, declared below, is a plain
        /// static bool and not a ConfigEntry, so it is never written to the file and resets to
        /// false on every launch.
        /// </summary>
        public static ConfigEntry<bool> PersistStatusEffectsAcrossLogout { get; private set; }

        // Runtime toggle state when TooltipExpandBehavior is set to Toggle
        public static bool IsTooltipToggleActive { get; set; } = false;

        // Telemetry Options
        public static ConfigEntry<DamageLoggingMode> LoggingMode { get; private set; }
        /// <summary>
        /// The property names here do not match the file keys: LoggingMode is stored as
        /// "DamageLoggingMode" and LogFormat as "DamageLogFormat". Renaming a key string in Init
        /// makes BepInEx treat it as a new setting with its default value, and any value already
        /// saved under the old key is no longer read.
        /// </summary>
        public static ConfigEntry<DamageLogFormat> LogFormat { get; private set; }
        public static ConfigEntry<bool> ShowCombatChatFeedback { get; private set; }
        // Combat Defaults
        public static ConfigEntry<float> DefaultPlayerCritChance { get; private set; }
        public static ConfigEntry<float> DefaultCritMultiplier { get; private set; }
        /// <summary>
        /// Stored under the key "CleaveScalingMode". An enum-typed entry accepts only the enum's
        /// member names, so an unknown name in the file is not applied and the entry keeps its
        /// default.
        /// </summary>
        public static ConfigEntry<CleaveScalingMode> CleaveMode { get; private set; }
        public static ConfigEntry<bool> TerrainReducesCleaveDamage { get; private set; }
        /// <summary>
        /// Stored under the key "ArmorMitigationModel". ArmorScaleConstant below is bound with a
        /// range of 1 to 500, so any value the entry holds stays at or above 1.
        /// </summary>
        public static ConfigEntry<ArmorMitigationModel> ArmorModel { get; private set; }
        public static ConfigEntry<float> ArmorScaleConstant { get; private set; }
        public static ConfigEntry<float> ElementalArmorAbsorptionRatio { get; private set; }

        // Character Stats
        public static ConfigEntry<bool> EnableCharacterStats { get; private set; }
        public static ConfigEntry<float> HealthRegenCombatDelay { get; private set; }
        public static ConfigEntry<float> HealthRegenCombatCooldownMultiplier { get; private set; }
        public static ConfigEntry<bool> ShowStatsInGlossary { get; private set; }
        public static ConfigEntry<float> GlossaryRefreshInterval { get; private set; }

        // Stagger, Physical Triad & Poise Options
        public static ConfigEntry<bool> StaggerOverhaulEnabled { get; private set; }
        public static ConfigEntry<bool> EnemyPhysicalInflictsStagger { get; private set; }
        public static ConfigEntry<bool> EnablePiercePrecision { get; private set; }
        public static ConfigEntry<bool> EnableSlashBleed { get; private set; }
        public static ConfigEntry<StaggerBarDisplayMode> EnemyStaggerBarMode { get; private set; }
        public static ConfigEntry<float> PiercePrecisionMultiplier { get; private set; }
        public static ConfigEntry<float> SlashBleedPercent { get; private set; }
        public static ConfigEntry<BleedRefreshModel> BleedRefreshMode { get; private set; }

        /// <summary>
        /// Second, read-only name for the same entry. It returns whatever BleedRefreshMode holds,
        /// so it is null before Init and shares its value afterwards. It also takes the simple name
        /// BleedRefreshModel inside this class, which is why the enum must be fully qualified
        /// wherever its members are named here.
        /// </summary>
        public static ConfigEntry<BleedRefreshModel> BleedRefreshModel => BleedRefreshMode;

        public static ConfigEntry<float> BleedMaxDpsAbsolute { get; private set; }
        public static ConfigEntry<float> BleedMaxDpsMaxHealthRatio { get; private set; }
        public static ConfigEntry<float> StaggerLingerSeconds { get; private set; }
        public static ConfigEntry<float> StaggerDecayRate { get; private set; }
        public static ConfigEntry<float> StaggerDropoffSeconds { get; private set; }
        public static ConfigEntry<float> StaggerThresholdMultiplier { get; private set; }
        public static ConfigEntry<float> CreatureStaggerCoefficient { get; private set; }
        public static ConfigEntry<float> StaggerDurationSeconds { get; private set; }
        public static ConfigEntry<bool> ShieldPoiseRetaliationEnabled { get; private set; }
        public static ConfigEntry<float> ShieldBlockPoiseRatio { get; private set; }
        public static ConfigEntry<float> ShieldParryPoiseMultiplier { get; private set; }

        // Enemy Status Effects Bar
        public static ConfigEntry<StaggerBarDisplayMode> EnemyStatusEffectsMode { get; private set; }
        public static ConfigEntry<bool> EnemyStatusEffectsShowText { get; private set; }

        // Drops Configuration
        public static ConfigEntry<bool> LogDropYields { get; private set; }

        // Project Auga Integration
        public static ConfigEntry<bool> AugaIntegrationEnabled { get; private set; }
        public static ConfigEntry<bool> AugaPlayerStatsTabEnabled { get; private set; }
        public static ConfigEntry<bool> ShowStatsInAugaCompendium { get; private set; }
        public static ConfigEntry<bool> DossiersInCompendiumEnabled { get; private set; }
        public static ConfigEntry<bool> DossiersRequireTrophy { get; private set; }
        public static ConfigEntry<bool> EnrichAugaBestiary { get; private set; }

        /// <summary>
        /// Binds every setting once. Calling it again with the same ConfigFile makes BepInEx return
        /// the entries it already created for those section and key pairs, and a repeat bind with a
        /// different value type for an existing key throws. The order numbers are display hints for
        /// the configuration manager, which lists entries with higher Order first inside a
        /// category.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // Order 100 is the highest in the file, so the master switch sorts to the top of "1 -
            // General". The admin flag travels in the attributes object that Bind builds.
            ModEnabled = Bind(config, "1 - General", "Enabled", true,
                "Master switch to enable or disable all features of VikingLib.",
                order: 100,
                isAdminOnly: true);

            CustomTooltipEnabled = Bind(config, "1 - General", "CustomTooltipEnabled", true,
                "If true, item tooltips display practical damage ranges calculated through VikingLib's modifier pipeline instead of vanilla's format.",
                order: 95);

            // Not admin-only and has no range, so each client can pick its own key.
            TooltipExpandKey = Bind(config, "1 - General", "TooltipExpandKey", KeyCode.LeftShift,
                "Key to hold to expand the attack and combo scaling breakdown table on weapon tooltips. Default is LeftShift.",
                order: 93);

            // The enum must be fully qualified because the property named TooltipExpandBehavior
            // hides the type inside this class. Its own type is ConfigEntry<...> rather than the
            // enum, so a bare TooltipExpandBehavior.Toggle would look for a Toggle member on the
            // property and fail to compile.
            TooltipExpandBehavior = Bind(config, "1 - General", "TooltipExpandBehavior", VikingLib.Configuration.TooltipExpandBehavior.Toggle,
                "Behavior of the TooltipExpandKey: 'Hold' displays the extended combat matrix while key is pressed down; 'Toggle' flips the view between standard and extended with each key press.",
                order: 92);

            PersistStatusEffectsAcrossLogout = Bind(config, "1 - General", "PersistStatusEffectsAcrossLogout", true,
                "If true, preserves active temporary status effects (Forsaken powers, meads, potions, and custom VikingLib buffs) across world logout and reconnection.",
                order: 91);

            // The enum default is written as the member name "PlayerOnly" when BepInEx first
            // creates the entry.
            LoggingMode = Bind(config, "2 - Telemetry", "DamageLoggingMode", DamageLoggingMode.PlayerOnly,
                "Combat inspection logging mode. PlayerOnly logs all hits involving the local player to the BepInEx console. AllCombat logs all hits. Off disables logging with zero overhead.",
                order: 90);

            LogFormat = Bind(config, "2 - Telemetry", "DamageLogFormat", DamageLogFormat.Tree,
                "Visual style for combat inspection telemetry. Tree = hierarchical breakdown with indented tier sub-nodes; Compact = dense one-line tier summaries; Audit = itemized receipt card.",
                order: 88);

            ShowCombatChatFeedback = Bind(config, "2 - Telemetry", "ShowCombatChatFeedback", false,
                "If true, shows a concise one-line damage summary in the top-left HUD message when the player deals damage.",
                order: 85);

            // Bound under "2 - Telemetry", although its property is declared in the drops group
            // above.
            LogDropYields = Bind(config, "2 - Telemetry", "LogDropYields", true,
                "If true, logs extra drop yield calculations, bonus roll chances, and roll outcomes to the BepInEx console when items are dropped or gathered with an active yield multiplier.",
                order: 84);

            // The 0f literal makes Bind infer T as float, which matches the
            // AcceptableValueRange<float>. A plain 0 would infer int, and BepInEx rejects a range
            // whose value type does not match the setting type. Values outside 0 to 1 are clamped,
            // so 1.5 in the file is read as 1.
            DefaultPlayerCritChance = Bind(config, "3 - Combat Defaults", "DefaultPlayerCritChance", 0f,
                "Base critical strike chance for players (0.0 = 0%). Defaults to 0% to match vanilla. Can be raised if random crits are desired.",
                order: 80, acceptableValues: new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // The range 1 to 5 keeps the multiplier at or above 1. With the default 2.0, a
            // 50-damage hit scaled by this value becomes 100.
            DefaultCritMultiplier = Bind(config, "3 - Combat Defaults", "DefaultCritMultiplier", 2.0f,
                "Base damage multiplier applied on a critical strike (e.g. 2.0 = 200% damage). Used for random crits, stagger punishes, and sneak attacks.",
                order: 75, acceptableValues: new AcceptableValueRange<float>(1f, 5f), isAdminOnly: true);

            CleaveMode = Bind(config, "3 - Combat Defaults", "CleaveScalingMode", CleaveScalingMode.Geometric,
                "Multi-target damage scaling formula. Geometric = Target 0 takes 100%, Target 1 takes Cleave, Target 2 takes Cleave^2 in blade sweep order. Continuous = 1 / (Cleave + (1 - Cleave) * N). Vanilla = legacy 4 / (3 * N).",
                order: 70, isAdminOnly: true);

            // Boolean entries accept only true or false in the file.
            TerrainReducesCleaveDamage = Bind(config, "3 - Combat Defaults", "TerrainReducesCleaveDamage", true,
                "If true, melee attacks that collide with terrain/ground count the terrain as a hit target in multi-target scaling, reducing damage to subsequent targets in the swing (vanilla behavior). If false, terrain collisions still occur and log telemetry, but do not reduce damage to enemies or objects.",
                order: 68, isAdminOnly: true);

            ArmorModel = Bind(config, "3 - Combat Defaults", "ArmorMitigationModel", ArmorMitigationModel.LinearEHP,
                "Physical armor mitigation model. LinearEHP: Asymptotic linear effective health scaling (Damage = Incoming / (1 + Armor / K + Eff)). VanillaPiecewise: Native piecewise threshold scaling (Damage = Incoming^2 / (4*Armor) or Incoming - Armor).",
                order: 67, isAdminOnly: true);

            // Clamped to 1 to 500, so a value of 0 or a negative number in the file becomes 1. The
            // order values 67, 66 and 65 place the armor entries after CleaveMode and
            // TerrainReducesCleaveDamage in "3 - Combat Defaults".
            ArmorScaleConstant = Bind(config, "3 - Combat Defaults", "ArmorScaleConstant", 60f,
                "Armor scale constant K used in LinearEHP mitigation mode (BaseEff = EffectiveArmor / K). Default 60 means 60 armor grants +100% effective HP against physical damage (50% damage reduction).",
                order: 66, acceptableValues: new AcceptableValueRange<float>(1f, 500f), isAdminOnly: true);

            // The 0 to 1 range keeps the ratio a fraction. It is a float default of 1.0f, so T is
            // float and matches the range.
            ElementalArmorAbsorptionRatio = Bind(config, "3 - Combat Defaults", "ElementalArmorAbsorptionRatio", 1.0f,
                "Ratio of physical body armor applied to absorb incoming elemental and magical damage (Fire, Frost, Lightning, Poison, Spirit). In vanilla Valheim, 100% of armor is pooled and mitigates all incoming damage types equally including elemental. Set to 1.0 for vanilla behavior, or 0.0 to make elemental damage fully bypass armor.",
                order: 65, acceptableValues: new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // "4 - Character Stats" begins a new section here. Order 65 repeats the value used by
            // ElementalArmorAbsorptionRatio, but the two are in different categories, so they are
            // sorted separately.
            EnableCharacterStats = Bind(config, "4 - Character Stats", "EnableCharacterStats", true,
                "Master switch for VikingLib's 3-Tier Character Stat Engine. When false, all character stats revert to 100% native vanilla mechanics.",
                order: 65, isAdminOnly: true);

            // Clamped to 0 to 60 seconds. HealthRegenCombatCooldownMultiplier below is clamped to
            // 0 to 1, so with the defaults regeneration would run at 0.333 of its rate for 15
            // seconds.
            HealthRegenCombatDelay = Bind(config, "4 - Character Stats", "HealthRegenCombatDelay", 15f,
                "Cooldown delay in seconds after taking direct physical or attacker combat damage during which continuous health regeneration is reduced. Fully blocked/parried hits and recurring damage-over-time ticks do not trigger or refresh this cooldown.",
                order: 64, acceptableValues: new AcceptableValueRange<float>(0f, 60f), isAdminOnly: true);

            HealthRegenCombatCooldownMultiplier = Bind(config, "4 - Character Stats", "HealthRegenCombatCooldownMultiplier", 0.333f,
                "Fraction of health regeneration remaining while under the combat cooldown delay (default 0.333 = one third regen rate). Set to 0.0 to completely pause regen.",
                order: 63, acceptableValues: new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // Not admin-only. Order 63 matches the entry above, so the two are tied in sort order.
            ShowStatsInGlossary = Bind(config, "4 - Character Stats", "ShowStatsInGlossary", true,
                "If true, adds a 'Character Stats' entry into Hugin's Compendium (TextsDialog), showing real-time character statistics and itemized 3-tier modifier breakdowns.",
                order: 63);

            // The lower bound of 0.2 seconds limits the refresh rate to at most five times per
            // second. The upper bound of 10 keeps the page from going stale for long.
            GlossaryRefreshInterval = Bind(config, "4 - Character Stats", "GlossaryRefreshInterval", 1.5f,
                "Refresh interval in seconds for the live Character Stats page in Hugin's Compendium.",
                order: 62, acceptableValues: new AcceptableValueRange<float>(0.2f, 10f));

            // Starts "5 - Stagger & Physical Triad". Several entries in this section share order
            // values (58, 46, 44), so ties are left to the configuration manager's secondary sort.
            StaggerOverhaulEnabled = Bind(config, "5 - Stagger & Physical Triad", "StaggerOverhaulEnabled", true,
                "Master switch for the decoupled Stagger & Physical Damage Triad Overhaul. Blunt deals poise damage, Slash inflicts post-mitigation bleed, Pierce gains +18% damage, and stagger is pure crowd control (1.0x damage).",
                order: 60, isAdminOnly: true);

            EnemyStaggerBarMode = Bind(config, "5 - Stagger & Physical Triad", "EnemyStaggerBarMode", StaggerBarDisplayMode.AllEnemies,
                "Controls the display of the amber poise bar under enemy and boss health bars in EnemyHud.",
                order: 58);

            // The section string "4 - UI & Tooltips" differs from "4 - Character Stats", so these
            // two entries form their own group in the file even though they share the number
            // prefix. Both status-effect entries reuse the StaggerBarDisplayMode enum.
            EnemyStatusEffectsMode = Bind(config, "4 - UI & Tooltips", "EnemyStatusEffectsMode", StaggerBarDisplayMode.AllEnemies,
                "Controls the display of active status effect chips (Bleed, Vulnerable, Crippled, Burning, etc.) under enemy and boss health bars in EnemyHud.",
                order: 60);

            EnemyStatusEffectsShowText = Bind(config, "4 - UI & Tooltips", "EnemyStatusEffectsShowText", true,
                "If true, displays values and timers on enemy status effect chips (e.g. remaining bleed damage, vulnerable percent, burning duration).",
                order: 59);

            EnemyPhysicalInflictsStagger = Bind(config, "5 - Stagger & Physical Triad", "EnemyPhysicalInflictsStagger", true,
                "If true, non-player enemies inflict poise/stagger damage with all physical damage types (Blunt, Slash, Pierce), and do not gain bonus pierce precision or inflict bleed on hit.",
                order: 58, isAdminOnly: true);

            // The 1 to 3 range on PiercePrecisionMultiplier keeps the multiplier from falling
            // below 1 when it is applied. At the default 1.25, a 40-damage pierce hit becomes 50.
            EnablePiercePrecision = Bind(config, "5 - Stagger & Physical Triad", "EnablePiercePrecision", true,
                "If true, player melee pierce attacks gain the Pierce Precision multiplier (+25% damage) and do not inflict stagger. If false, player pierce attacks deal normal damage and inflict stagger damage.",
                order: 57, isAdminOnly: true);

            PiercePrecisionMultiplier = Bind(config, "5 - Stagger & Physical Triad", "PiercePrecisionMultiplier", 1.25f,
                "Innate Tier 3 damage multiplier applied across melee piercing damage hits (1.25 = +25%). Ranged attacks (Bows/Crossbows) are excluded.",
                order: 56, acceptableValues: new AcceptableValueRange<float>(1f, 3f), isAdminOnly: true);

            EnableSlashBleed = Bind(config, "5 - Stagger & Physical Triad", "EnableSlashBleed", true,
                "If true, player slash attacks apply post-mitigation bleed slices and do not inflict stagger. If false, player slash attacks do not bleed and inflict stagger damage.",
                order: 55, isAdminOnly: true);

            // Clamped to 0 to 2. At the default 0.25, a slash that deals 80 damage after
            // mitigation corresponds to a bleed amount of 20.
            SlashBleedPercent = Bind(config, "5 - Stagger & Physical Triad", "SlashBleedPercent", 0.25f,
                "Base percentage of post-mitigation slash damage applied as a 10-second bleeding slice (0.25 = 25%).",
                order: 54, acceptableValues: new AcceptableValueRange<float>(0f, 2f), isAdminOnly: true);

            BleedRefreshMode = Bind(config, "5 - Stagger & Physical Triad", "BleedRefreshModel", VikingLib.Configuration.BleedRefreshModel.SeverityGatedRefresh,
                "Governs the stacking and refresh behavior of bleeding status effect slices. Independent creates concurrent slices on individual timers. SeverityGatedRefresh refreshes duration and remaining damage of equal-or-lower DPS slices while leaving higher-DPS wounds intact.",
                order: 53, isAdminOnly: true);
            
            // Two separate caps are bound. The absolute one is clamped to 0 to 10000 and the
            // max-health ratio to 0 to 1. At the default ratio of 0.05, a target with 1000 max
            // health gives a relative value of 50, below the absolute default of 100.
            BleedMaxDpsAbsolute = Bind(config, "5 - Stagger & Physical Triad", "BleedMaxDpsAbsolute", 100f,
                "Maximum total bleed damage per second an entity can suffer across all combined bleed slices (default 100.0). Set to 0 to disable absolute cap.",
                order: 47, acceptableValues: new AcceptableValueRange<float>(0f, 10000f), isAdminOnly: true);

            BleedMaxDpsMaxHealthRatio = Bind(config, "5 - Stagger & Physical Triad", "BleedMaxDpsMaxHealthRatio", 0.05f,
                "Maximum total bleed damage per second an entity can suffer as a fraction of target's max HP (0.05 = 5% max HP/s). Set to 0 to disable relative cap.",
                order: 46, acceptableValues: new AcceptableValueRange<float>(0f, 1f), isAdminOnly: true);

            // These three timings are bound separately: linger (0.5 to 30 s), decay rate (0.01 to
            // 1 per second) and full drop-off (5 to 120 s). The ranges do not force linger to stay
            // below drop-off.
            StaggerLingerSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerLingerSeconds", 8f,
                "Duration in seconds before accumulated poise begins decaying after the last blunt hit.",
                order: 52, acceptableValues: new AcceptableValueRange<float>(0.5f, 30f), isAdminOnly: true);

            StaggerDecayRate = Bind(config, "5 - Stagger & Physical Triad", "StaggerDecayRate", 0.15f,
                "Decay rate per second for accumulated poise after the linger period (0.15 = 15%/s).",
                order: 50, acceptableValues: new AcceptableValueRange<float>(0.01f, 1f), isAdminOnly: true);

            StaggerDropoffSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerDropoffSeconds", 30f,
                "Maximum time in seconds without taking blunt damage before all accumulated poise drops to zero completely.",
                order: 48, acceptableValues: new AcceptableValueRange<float>(5f, 120f), isAdminOnly: true);

            // The 0.1 to 5 range keeps the threshold multiplier above zero.
            StaggerThresholdMultiplier = Bind(config, "5 - Stagger & Physical Triad", "StaggerThresholdMultiplier", 1.0f,
                "Global scaling factor applied to all creature poise thresholds (0.5 = 50% threshold / easier stagger; 2.0 = 200% threshold / harder stagger).",
                order: 46, acceptableValues: new AcceptableValueRange<float>(0.1f, 5f), isAdminOnly: true);

            // Clamped to 2 to 15. Using the formula in the description with the default k of 6 and
            // a multiplier offset of 1, a creature with 400 max health gets 6 × 20 = 120 poise.
            CreatureStaggerCoefficient = Bind(config, "5 - Stagger & Physical Triad", "CreatureStaggerCoefficient", 6.0f,
                "Base mathematical formula scaling coefficient (k) for calculating creature poise thresholds from MaxHealth: Poise = k * sqrt(MaxHealth) * MultiplierOffset.",
                order: 45, acceptableValues: new AcceptableValueRange<float>(2f, 15f), isAdminOnly: true);

            // Clamped to 1 to 15 seconds. The ranges guarantee at least one second of stagger and
            // never zero.
            StaggerDurationSeconds = Bind(config, "5 - Stagger & Physical Triad", "StaggerDurationSeconds", 5f,
                "Uniform duration in seconds that a staggered creature or player remains stunned / immobilized.",
                order: 44, acceptableValues: new AcceptableValueRange<float>(1f, 15f), isAdminOnly: true);

            ShieldPoiseRetaliationEnabled = Bind(config, "5 - Stagger & Physical Triad", "ShieldPoiseRetaliationEnabled", true,
                "If true, blocking attacks with any shield retaliates with poise damage against the attacker (tower shields build up poise reliably over repeated blocks; non-tower shields retaliate modestly on block and burst heavily on parry).",
                order: 44, isAdminOnly: true);

            // Clamped to 0 to 2. At the default 0.15, a shield with 40 block power gives 6
            // retaliatory poise on a block.
            ShieldBlockPoiseRatio = Bind(config, "5 - Stagger & Physical Triad", "ShieldBlockPoiseRatio", 0.15f,
                "Ratio of shield block armor converted to baseline retaliatory poise damage when successfully blocking an attack (0.5 = 50% of block power).",
                order: 43, acceptableValues: new AcceptableValueRange<float>(0f, 2f), isAdminOnly: true);

            // The lower bound of 1 means a parry never scales shield block power below its block
            // value.
            ShieldParryPoiseMultiplier = Bind(config, "5 - Stagger & Physical Triad", "ShieldParryPoiseMultiplier", 1.0f,
                "Multiplier applied to shield block power when executing a timed parry with parry-capable shields (amplified further by the shield's timed block bonus and parry poise stat).",
                order: 42, acceptableValues: new AcceptableValueRange<float>(1f, 10f), isAdminOnly: true);

            // Project Auga Integration
            AugaIntegrationEnabled = Bind(config, "9 - UI & Auga Integration", "AugaIntegrationEnabled", true,
                "Master switch for Project Auga UI integration. Automatically adapts character stats and dossiers into Auga's layout when Auga is present.",
                order: 30);

            // These Auga entries take no admin flag and no range, so each player sets them
            // locally. Their orders step down from 29 to 24 in the same sequence Init binds them,
            // so the configuration manager lists them in that order.
            AugaPlayerStatsTabEnabled = Bind(config, "9 - UI & Auga Integration", "AugaPlayerStatsTabEnabled", true,
                "Inject an extended character stats tab directly into Auga's Player/Inventory panel.",
                order: 29);

            ShowStatsInAugaCompendium = Bind(config, "9 - UI & Auga Integration", "ShowStatsInAugaCompendium", false,
                "Whether to also keep the raw Character Stats topic in Auga's Compendium alongside the Player panel tab. False keeps Auga's Compendium clean for dossiers and lore.",
                order: 27);

            DossiersInCompendiumEnabled = Bind(config, "9 - UI & Auga Integration", "DossiersInCompendiumEnabled", true,
                "Integrate Creature Combat Dossiers into the Compendium topics list.",
                order: 26);

            DossiersRequireTrophy = Bind(config, "9 - UI & Auga Integration", "DossiersRequireTrophy", true,
                "If true, creature dossiers only unlock in the Compendium once the player has acquired that creature's trophy or slain it. False reveals all creature dossiers immediately.",
                order: 25);

            EnrichAugaBestiary = Bind(config, "9 - UI & Auga Integration", "EnrichAugaBestiary", true,
                "Enrich Auga's Bestiary stat cards with VikingLib poise thresholds, stagger recovery timers, cleave resistance, and body armor data.",
                order: 24);
        }

        /// <summary>
        /// Turns each call into a ConfigFile.Bind. T is inferred from defaultValue, so the
        /// literal's type decides the setting type, and a non-null acceptableValues must have the
        /// same value type. Passing null leaves the entry unclamped. Section serves both as the
        /// file section and as the display category.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description,
            int order = 0, AcceptableValueBase acceptableValues = null, bool isAdminOnly = false)
        {
            // The attributes object is attached to the description as a tag. The configuration
            // manager finds Order, Category and IsAdminOnly on it by their field names, so these
            // names must stay unchanged.
            var attrs = new ConfigurationManagerAttributes
            {
                Order = order,
                Category = section,
                IsAdminOnly = isAdminOnly
            };

            // ConfigDescription takes any number of tag objects, and this call passes only the
            // attributes object.
            var descriptor = new ConfigDescription(description, acceptableValues, attrs);
            // BepInEx creates the entry with defaultValue if the file has none, or loads the saved
            // value for this section and key, clamping it through acceptableValues when a range
            // was given.
            return config.Bind(section, key, defaultValue, descriptor);
        }
    }
}
