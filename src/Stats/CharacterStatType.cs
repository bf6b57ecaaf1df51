namespace VikingLib.Stats
{
    /// <summary>
    /// Members have no explicit values except the aliases, so each takes the next number from zero
    /// in declaration order. Inserting, removing or reordering a member shifts the value of every
    /// member after it, which changes anything stored or sent as the integer. Each alias at the end
    /// reuses the value of the member it names. Enum.GetValues therefore returns those values
    /// twice. ToString on such a value may give either name. A switch with case labels for both an
    /// alias and its target will not compile, because the labels are duplicates. An implicit member
    /// after an explicit one takes that value plus one. So a new member placed after
    /// BleedDamageMultiplier would get SlashBleedPercent + 1, the same value as
    /// ParryPoiseMultiplier. New stats belong before the alias block.
    /// </summary>
    public enum CharacterStatType
    {
        // ============== SURVIVAL & RESOURCES ==============
        /// <summary>
        /// Maximum Health Points. Represents the character's total resilience.
        /// </summary>
        MaxHealth,

        /// <summary>
        /// Maximum Stamina. Represents the character's total physical energy.
        /// </summary>
        MaxStamina,

        /// <summary>
        /// Maximum Eitr. Represents the character's total magical reserves.
        /// </summary>
        MaxEitr,

        /// <summary>
        /// Maximum Carry Weight. How much weight the character can carry before encumbrance.
        /// </summary>
        MaxCarryWeight,

        /// <summary>
        /// Multiplies health recovered from eating.
        /// </summary>
        FoodHealthEffectiveness,

        /// <summary>
        /// Multiplies healing over time (regeneration) from food buffs.
        /// </summary>
        FoodHealthRegenEffectiveness,

        /// <summary>
        /// Multiplies stamina recovered from eating.
        /// </summary>
        FoodStaminaEffectiveness,

        /// <summary>
        /// Multiplies eitr recovered from eating.
        /// </summary>
        FoodEitrEffectiveness,

        // ============== REGENERATION ==============
        /// <summary>
        /// Rate at which health regenerates over time.
        /// </summary>
        HealthRegen,

        /// <summary>
        /// Rate at which stamina regenerates over time.
        /// </summary>
        StaminaRegen,

        /// <summary>
        /// Rate at which eitr regenerates over time.
        /// </summary>
        EitrRegen,

        /// <summary>
        /// Delay (in seconds) before health regeneration begins after taking damage.
        /// </summary>
        HealthRegenDelay,

        /// <summary>
        /// Delay (in seconds) before stamina regeneration begins after use.
        /// </summary>
        StaminaRegenDelay,

        // ============== MOVEMENT ==============
        /// <summary>
        /// Multiplies how high the character jumps.
        /// </summary>
        JumpHeight,

        /// <summary>
        /// Movement speed while jogging (light running).
        /// </summary>
        JogSpeed,

        /// <summary>
        /// Movement speed while running.
        /// </summary>
        RunSpeed,

        /// <summary>
        /// Movement speed while walking.
        /// </summary>
        WalkSpeed,

        /// <summary>
        /// Movement speed while crouching.
        /// </summary>
        CrouchSpeed,

        /// <summary>
        /// Movement speed while swimming.
        /// </summary>
        SwimSpeed,

        /// <summary>
        /// Movement speed while riding mounts.
        /// </summary>
        RidingSpeed,

        /// <summary>
        /// Multiplies stamina drain from mount fatigue.
        /// </summary>
        RidingStaminaEfficiency,

        /// <summary>
        /// How well the character maintains balance and control while riding.
        /// </summary>
        RidingControl,

        // ============== DEFENCE ==============
        /// <summary>
        /// Flat physical damage reduction applied after resistance calculations.
        /// </summary>
        BodyArmor,

        /// <summary>
        /// Multiplies the amount of blocking power from shields.
        /// </summary>
        BlockPowerMultiplier,

        /// <summary>
        /// Multiplies the damage reflected by a successful parry.
        /// </summary>
        ParryMultiplier,

        /// <summary>
        /// Defines the time-frame in seconds for when a parry is successful.
        /// </summary>
        ParryWindow,

        /// <summary>
        /// Multiplies the buildup of stagger bar.
        /// </summary>
        StaggerResistance,

        /// <summary>
        /// Generic Physical Damage resistance for all attacks that count as physical.
        /// </summary>
        ResistancePhysical,

        /// <summary>
        /// Generic best available resistance to fire, frost and lightning.
        /// </summary>
        ResistanceElemental,

        /// <summary>
        /// Slash material resistance (chop, slashing).
        /// </summary>
        ResistanceSlashing,

        /// <summary>
        /// Blunt material resistance (blunt/chop).
        /// </summary>
        ResistanceBlunt,

        /// <summary>
        /// Piercing material resistance.
        /// </summary>
        ResistancePiercing,

        /// <summary>
        /// Fire damage resistance.
        /// </summary>
        ResistanceFire,

        /// <summary>
        /// Frost damage resistance.
        /// </summary>
        ResistanceFrost,

        /// <summary>
        /// Lightning damage resistance.
        /// </summary>
        ResistanceLightning,

        /// <summary>
        /// Poison damage resistance.
        /// </summary>
        ResistancePoison,

        /// <summary>
        /// Spirit (Eitr) damage resistance.
        /// </summary>
        ResistanceSpirit,

        /// <summary>
        /// Chop damage resistance (axe type attacks).
        /// </summary>
        ResistanceChop,

        /// <summary>
        /// Pickaxe damage resistance (mining tool attacks).
        /// </summary>
        ResistancePickaxe,

        /// <summary>
        /// Bleed damage resistance.
        /// </summary>
        ResistanceBleed,

        // ============== DAMAGE BY MATERIAL ==============
        /// <summary>
        /// Extra slashing damage dealt.
        /// </summary>
        DamageSlashing,

        /// <summary>
        /// Extra blunt damage dealt.
        /// </summary>
        DamageBlunt,

        /// <summary>
        /// Extra piercing damage dealt.
        /// </summary>
        DamagePiercing,

        /// <summary>
        /// Extra chop damage dealt (for axes).
        /// </summary>
        DamageChop,

        /// <summary>
        /// Extra pickaxe damage dealt.
        /// </summary>
        DamagePickaxe,

        /// <summary>
        /// Extra fire damage dealt.
        /// </summary>
        DamageFire,

        /// <summary>
        /// Extra frost damage dealt.
        /// </summary>
        DamageFrost,

        /// <summary>
        /// Extra lightning damage dealt.
        /// </summary>
        DamageLightning,

        /// <summary>
        /// Extra poison damage dealt.
        /// </summary>
        DamagePoison,

        /// <summary>
        /// Extra spirit (Eitr) damage dealt.
        /// </summary>
        DamageSpirit,

        // ============== DAMAGE BY TYPE ==============
        /// <summary>
        /// Extra Physical damage (all physical damage sources).
        /// </summary>
        DamagePhysical,

        /// <summary>
        /// Extra Elemental damage (fire, frost, lightning).
        /// </summary>
        DamageElemental,

        /// <summary>
        /// Extra melee damage contribution.
        /// </summary>
        DamageMelee,

        /// <summary>
        /// Extra ranged damage contribution.
        /// </summary>
        DamageRanged,

        /// <summary>
        /// Extra magic damage contribution.
        /// </summary>
        DamageMagic,

        /// <summary>
        /// Extra damage from one-handed skills (swords, knives, clubs, unarmed).
        /// </summary>
        DamageOneHanded,

        /// <summary>
        /// Extra damage from two-handed skills (polearms, spears, axes, bows, crossbows).
        /// </summary>
        DamageTwoHanded,

        /// <summary>
        /// Increases attack speed of equipped weapon.
        /// </summary>
        AttackSpeed,

        /// <summary>
        /// Extra sneak attack damage.
        /// </summary>
        DamageSneak,

        /// <summary>
        /// Critical strikes chance.
        /// </summary>
        CriticalStrikeChance,

        /// <summary>
        /// Damage multiplier on critical strikes.
        /// </summary>
        CriticalStrikeMultiplier,

        /// <summary>
        /// Efficiency of area of effect attacks.
        /// </summary>
        CleaveEfficiency,

        /// <summary>
        /// Damage multiplier for the 3rd consecutive light attack in combo.
        /// </summary>
        DamageComboFinisher,

        /// <summary>
        /// Special bonus that affects secondary attack or alt-attack abilities.
        /// </summary>
        DamageSecondaryAttack,

        /// <summary>
        /// Damage that determines how quickly a target becomes stunned.
        /// </summary>
        StaggerDamage,

        /// <summary>
        /// Special damage multiplier that acts against boss monsters.
        /// </summary>
        DamageAgainstBosses,

        /// <summary>
        /// Special damage multiplier that applies to monsters currently in a stun state.
        /// </summary>
        DamageAgainstStaggered,

        /// <summary>
        /// Multiplier applied when the target is not grounded.
        /// </summary>
        DamageAgainstAirborne,

        /// <summary>
        /// Deals bonus damage based on missing target health.
        /// </summary>
        DamageExecute,

        /// <summary>
        /// Bonus damage on the opening attack.
        /// </summary>
        DamageFirstStrike,

        /// <summary>
        /// Bonus damage while the player is at low health.
        /// </summary>
        DamageBerserk,

        /// <summary>
        /// Pure damage bonus without downsides.
        /// </summary>
        DamageFlawless,

        // ============== DAMAGE BY WEAPON TYPE ==============
        /// <summary>
        /// Extra damage from sword attacks.
        /// </summary>
        DamageSwords,

        /// <summary>
        /// Extra damage from knife attacks.
        /// </summary>
        DamageKnives,

        /// <summary>
        /// Extra damage from club attacks.
        /// </summary>
        DamageClubs,

        /// <summary>
        /// Extra damage from polearm attacks.
        /// </summary>
        DamagePolearms,

        /// <summary>
        /// Extra damage from spear attacks.
        /// </summary>
        DamageSpears,

        /// <summary>
        /// Extra damage from axe attacks.
        /// </summary>
        DamageAxes,

        /// <summary>
        /// Extra damage from bow attacks.
        /// </summary>
        DamageBows,

        /// <summary>
        /// Extra damage from crossbow attacks.
        /// </summary>
        DamageCrossbows,

        /// <summary>
        /// Extra damage from unarmed attacks.
        /// </summary>
        DamageUnarmed,

        /// <summary>
        /// Extra damage from elemental magic attacks.
        /// </summary>
        DamageElementalMagic,

        /// <summary>
        /// Extra damage from blood magic attacks.
        /// </summary>
        DamageBloodMagic,

        // ============== ATTACK SPEED BY WEAPON ==============
        /// <summary>
        /// Attack speed multiplier for sword attacks.
        /// </summary>
        AttackSpeedSwords,

        /// <summary>
        /// Attack speed multiplier for knife attacks.
        /// </summary>
        AttackSpeedKnives,

        /// <summary>
        /// Attack speed multiplier for club attacks.
        /// </summary>
        AttackSpeedClubs,

        /// <summary>
        /// Attack speed multiplier for polearm attacks.
        /// </summary>
        AttackSpeedPolearms,

        /// <summary>
        /// Attack speed multiplier for spear attacks.
        /// </summary>
        AttackSpeedSpears,

        /// <summary>
        /// Attack speed multiplier for axe attacks.
        /// </summary>
        AttackSpeedAxes,

        /// <summary>
        /// Attack speed multiplier for bow attacks.
        /// </summary>
        AttackSpeedBows,

        /// <summary>
        /// Attack speed multiplier for crossbow attacks.
        /// </summary>
        AttackSpeedCrossbows,

        /// <summary>
        /// Attack speed multiplier for unarmed attacks.
        /// </summary>
        AttackSpeedUnarmed,

        /// <summary>
        /// Attack speed multiplier for elemental magic attacks.
        /// </summary>
        AttackSpeedElementalMagic,

        /// <summary>
        /// Attack speed multiplier for blood magic attacks.
        /// </summary>
        AttackSpeedBloodMagic,

        // ============== EFFICIENCY (STAMINA COST REDUCTION) ==============
        /// <summary>
        /// Reduces stamina cost of sprinting.
        /// </summary>
        SprintEfficiency,

        /// <summary>
        /// Reduces stamina cost of jumping.
        /// </summary>
        JumpEfficiency,

        /// <summary>
        /// Reduces stamina cost of dodging/rolling.
        /// </summary>
        DodgeEfficiency,

        /// <summary>
        /// Reduces stamina cost of sneaking.
        /// </summary>
        SneakEfficiency,

        /// <summary>
        /// Reduces stamina cost of swimming.
        /// </summary>
        SwimEfficiency,

        /// <summary>
        /// Reduces stamina cost of attacking.
        /// </summary>
        AttackStaminaEfficiency,

        /// <summary>
        /// Reduces eitr cost of magical attacks.
        /// </summary>
        AttackEitrEfficiency,

        /// <summary>
        /// Reduces health cost of blood magic attacks.
        /// </summary>
        AttackHealthEfficiency,

        /// <summary>
        /// Reduces stamina cost of drawing a bow.
        /// </summary>
        BowDrawStaminaEfficiency,

        /// <summary>
        /// Reduces eitr cost of drawing a bow.
        /// </summary>
        BowDrawEitrEfficiency,

        /// <summary>
        /// Reduces stamina cost of using a fishing rod.
        /// </summary>
        FishingStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of blocking.
        /// </summary>
        BlockStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of melee attacks.
        /// </summary>
        MeleeStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of ranged attacks.
        /// </summary>
        RangedStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of one-handed weapon attacks.
        /// </summary>
        OneHandedStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of two-handed weapon attacks.
        /// </summary>
        TwoHandedStaminaEfficiency,

        /// <summary>
        /// Reduces the stamina cost of secondary attacks.
        /// </summary>
        SecondaryAttackStaminaEfficiency,

        // ============== EFFICIENCY BY WEAPON ==============
        /// <summary>
        /// Reduces stamina cost when attacking with a sword.
        /// </summary>
        SwordsEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with a knife.
        /// </summary>
        KnivesEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with a club.
        /// </summary>
        ClubsEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with a polearm.
        /// </summary>
        PolearmsEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with a spear.
        /// </summary>
        SpearsEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with an axe.
        /// </summary>
        AxesEfficiency,

        /// <summary>
        /// Reduces stamina cost when attacking with a bow.
        /// </summary>
        BowsEfficiency,

        /// <summary>
        /// Reduces stamina cost when reloading a crossbow.
        /// </summary>
        CrossbowReloadStaminaEfficiency,

        /// <summary>
        /// Reduces stamina cost during unarmed attacks.
        /// </summary>
        UnarmedEfficiency,

        /// <summary>
        /// Reduces eitr cost when using elemental magic attacks.
        /// </summary>
        ElementalMagicEitrEfficiency,

        /// <summary>
        /// Reduces health cost when using blood magic staff attacks.
        /// </summary>
        BloodMagicHealthEfficiency,

        /// <summary>
        /// Reduces eitr cost when using blood magic staff attacks.
        /// </summary>
        BloodMagicEitrEfficiency,

        // ============== OTHER GAMEPLAY STATS ==============
        /// <summary>
        /// Increases how quickly the player can draw their bow.
        /// </summary>
        BowDrawSpeed,

        /// <summary>
        /// Increases reloading speed of crossbows.
        /// </summary>
        CrossbowReloadSpeed,

        /// <summary>
        /// Improves the accuracy of fired projectiles, reducing spread and deviation.
        /// </summary>
        ProjectilePrecision,

        /// <summary>
        /// Reduces monster aggro distance.
        /// </summary>
        Concealment,

        /// <summary>
        /// Increases number of crafted items yield.
        /// </summary>
        CraftingYield,

        /// <summary>
        /// Increases food cooking yield.
        /// </summary>
        CookingYield,

        /// <summary>
        /// Increases foraging yield (berries, mushrooms).
        /// </summary>
        ForagingYield,

        /// <summary>
        /// Increases ore mining yield.
        /// </summary>
        MiningYield,

        /// <summary>
        /// Increases tree resource yield (wood, logs, sap).
        /// </summary>
        WoodcuttingYield,

        /// <summary>
        /// Increases a chance for a monster to drop more loot.
        /// </summary>
        MonsterDropYield,

        /// <summary>
        /// Allows the player to pick up items from a wider area that isn't overlapping the hitbox.
        /// </summary>
        HarvestRadius,

        /// <summary>
        /// Heals a small amount after killing a monster.
        /// </summary>
        HealthOnKill,

        /// <summary>
        /// Restores stamina a small amount after killing a monster.
        /// </summary>
        StaminaOnKill,

        /// <summary>
        /// Restores eitr a small amount after killing a monster.
        /// </summary>
        EitrOnKill,

        /// <summary>
        /// Chance to grant small health recovery when taking damage.
        /// </summary>
        HealthOnDamageTaken,

        /// <summary>
        /// Chance to grant small stamina recovery when taking damage.
        /// </summary>
        StaminaOnDamageTaken,

        /// <summary>
        /// Chance to grant small eitr recovery when taking damage.
        /// </summary>
        EitrOnDamageTaken,

        /// <summary>
        /// Chance to grant small health recovery when causing a stagger.
        /// </summary>
        HealthOnCauseStagger,

        /// <summary>
        /// Chance to grant small stamina recovery when causing a stagger.
        /// </summary>
        StaminaOnCauseStagger,

        /// <summary>
        /// Chance to grant small eitr recovery when causing a stagger.
        /// </summary>
        EitrOnCauseStagger,

        /// <summary>
        /// Reduces stamina cost of woodcutting, mining, etc.
        /// </summary>
        ToolStaminaEfficiency,

        /// <summary>
        /// Multiplier to duration of food buffs after eating.
        /// </summary>
        FoodDurationMultiplier,

        /// <summary>
        /// How much equipped tools and weapons lose durability.
        /// </summary>
        DurabilityEfficiency,

        /// <summary>
        /// Increases knockback power of melee attacks.
        /// </summary>
        KnockbackDealt,

        /// <summary>
        /// Increases sword and spear reach range.
        /// </summary>
        MeleeReach,

        /// <summary>
        /// Reduces fall damage.
        /// </summary>
        ResistanceFall,

        /// <summary>
        /// Increases sailing speed for all ships.
        /// </summary>
        ShipSailSpeed,

        /// <summary>
        /// Multiplies turning speed of ships.
        /// </summary>
        ShipRudderSpeed,

        /// <summary>
        /// Multiplies weight of items carried in carts.
        /// </summary>
        CartWeightEfficiency,

        /// <summary>
        /// Extra melee damage during night.
        /// </summary>
        DamageAtNight,

        /// <summary>
        /// Extra damage when a target is not grounded.
        /// </summary>
        DamageWhileAirborne,

        /// <summary>
        /// Extra damage against afflicted monsters.
        /// </summary>
        DamageAgainstAfflicted,

        /// <summary>
        /// Scales physical damage reduction from armor.
        /// </summary>
        ArmorEfficiency,

        /// <summary>
        /// Extra flat physical damage mitigation only to blunt damage, added to BodyArmor.
        /// </summary>
        BluntArmorEfficiency,

        /// <summary>
        /// Extra flat physical damage mitigation only to slash damage, added to BodyArmor.
        /// </summary>
        SlashArmorEfficiency,

        /// <summary>
        /// Extra flat physical damage mitigation only to pierce damage, added to BodyArmor.
        /// </summary>
        PierceArmorEfficiency,

        /// <summary>
        /// Percentage of slash damage that also applies bleeding.
        /// </summary>
        SlashBleedPercent,

        /// <summary>
        /// Poise damage multiplier on perfect-parried enemies.
        /// </summary>
        ParryPoiseMultiplier,

        // ============== PERCENTAGE-POINT ADJUSTMENTS ==============
        /// <summary>
        /// Percentage points of pierce damage stopped by armor.
        /// </summary>
        PiercingArmorPercent,

        /// <summary>
        /// Percentage points of slash damage stopped by armor.
        /// </summary>
        SlashingArmorPercent,

        /// <summary>
        /// Percentage points of blunt damage stopped by armor.
        /// </summary>
        BluntArmorPercent,

        /// <summary>
        /// Percentage points of bleed damage stopped by armor.
        /// </summary>
        BleedArmorPercent,

        /// <summary>
        /// Chance for a hit to stun the target.
        /// </summary>
        StunChance,

        /// <summary>
        /// Duration (in seconds) of a stun caused by the character.
        /// </summary>
        StunDuration,

        /// <summary>
        /// Extra fire damage dealt as a percentage of the target's max health.
        /// </summary>
        FireDamageMaxHealthPercent,

        /// <summary>
        /// Extra poison damage dealt as a percentage of the target's max health.
        /// </summary>
        PoisonDamageMaxHealthPercent,

        // ============== LEGACY ALIASES ==============
        /// <summary>
        /// Alias for ToolStaminaEfficiency.
        /// </summary>
        HomeToolsEfficiency = ToolStaminaEfficiency,

        /// <summary>
        /// Alias for DurabilityEfficiency.
        /// </summary>
        DurabilityLossMultiplier = DurabilityEfficiency,

        /// <summary>
        /// Alias for ShipSailSpeed.
        /// </summary>
        ShipSpeed = ShipSailSpeed,

        /// <summary>
        /// Alias for CartWeightEfficiency.
        /// </summary>
        CartWeightMultiplier = CartWeightEfficiency,

        /// <summary>
        /// Alias for HealthOnKill.
        /// </summary>
        HealthRestoreOnKill = HealthOnKill,

        /// <summary>
        /// Alias for StaminaOnKill.
        /// </summary>
        StaminaRestoreOnKill = StaminaOnKill,

        /// <summary>
        /// Alias for EitrOnKill.
        /// </summary>
        EitrRestoreOnKill = EitrOnKill,

        /// <summary>
        /// Alias for StaminaOnCauseStagger.
        /// </summary>
        StaminaRestoreOnStagger = StaminaOnCauseStagger,

        /// <summary>
        /// Alias for CrossbowReloadStaminaEfficiency.
        /// </summary>
        CrossbowsEfficiency = CrossbowReloadStaminaEfficiency,

        /// <summary>
        /// Alias for ElementalMagicEitrEfficiency.
        /// </summary>
        ElementalMagicEfficiency = ElementalMagicEitrEfficiency,

        /// <summary>
        /// Alias for BloodMagicHealthEfficiency.
        /// </summary>
        BloodMagicEfficiency = BloodMagicHealthEfficiency,

        /// <summary>
        /// Alias for ResistanceBleed.
        /// </summary>
        BleedResistance = ResistanceBleed,

        /// <summary>
        /// Alias for SlashBleedPercent.
        /// </summary>
        BleedDamagePercent = SlashBleedPercent,

        /// <summary>
        /// Alias for SlashBleedPercent.
        /// </summary>
        BleedDamageMultiplier = SlashBleedPercent
    }
}
