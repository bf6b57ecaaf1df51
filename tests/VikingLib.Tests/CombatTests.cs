/*
 * Combat tests that make real swings, blocks, dodges and arrow shots, then check the health lost,
 * the events raised and the recorded trace against values worked out from the config and stat
 * system. The constructor pins every damage roll to a factor of 1, moves the player to an empty
 * spot, strips status effects and health regeneration, and refills health, so a hit's loss equals
 * the pipeline's output. Each change to global state also queues an Undo callback. The helpers
 * record every spawned object and every item equipped on the player, and Dispose unequips, removes
 * or destroys them. Tests read a hit's result inside the callback passed to Strike, as Swing does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Attacks;
using VikingLib.Combat.Cleave;
using VikingLib.Combat.Defense;
using VikingLib.Combat.Roll;
using VikingLib.Combat.Stagger;
using VikingLib.Combat.Telemetry;
using VikingLib.Configuration;
using VikingLib.Stats;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

/// <summary>
/// Combat jobs: every hit is made through the stand-in game's own attack, damage and stagger
/// paths with the plugin started. The player fights away from the origin so nothing else is hit.
/// </summary>
[Collection("Plugin")]
public class CombatTests : IDisposable
{
    /// <summary>
    /// Tag for every stat modifier this class adds, so Dispose can remove all of the player's
    /// modifiers with a single RemoveModifiersFromSource call.
    /// </summary>
    const string Source = "CombatTests";
    /// <summary>
    /// Objects the tests create. Dispose destroys only those still alive; a test may already have
    /// destroyed one, or a kill may have removed it, which Unity's null comparison reports as null.
    /// </summary>
    readonly List<GameObject> _spawned = new();
    /// <summary>
    /// Only the player's items are listed here; a creature's items go away with its GameObject.
    /// </summary>
    readonly List<ItemDrop.ItemData> _items = new();
    /// <summary>
    /// The provider in place when the instance is created, read before the constructor body swaps
    /// in FixedRoll. The undo callback and the roll test put this provider back.
    /// </summary>
    readonly ISkillScalingProvider _pluginRoll = DamageRollPipeline.SkillScalingProvider;

    public CombatTests()
    {
        PluginHost.Start();
        // The position is saved before the move so the undo callback below can put the player
        // back.
        var position = P.transform.position;
        Undo.Add(() => DamageRollPipeline.SkillScalingProvider = _pluginRoll);
        Undo.Add(() => P.transform.position = position);
        // Rolls are fixed at 1 so hits can be compared; the roll job uses the plugin's own provider.
        DamageRollPipeline.SkillScalingProvider = new FixedRoll();
        P.transform.position = new Vector3(500f, 0f, 500f);
        // A clean player: no status effects left by other tests, no regeneration between a hit and its reading.
        P.GetSEMan().RemoveAllStatusEffects(true);
        NoRegen(P);
        // Each test starts at full health, so a loss is measured from the maximum.
        P.SetHealth(P.GetMaxHealth());
    }

    /// <summary>
    /// Multiplying health regeneration by 0 under Source keeps health still between a hit and the
    /// moment it is read. For the player, Dispose removes this modifier through Source.
    /// </summary>
    static void NoRegen(Character c) => CharacterStats.HealthRegen.AddMultiplier(c, 0f, Source);

    public void Dispose()
    {
        // A block or parry test may leave the block stance raised, which would change the next
        // test's incoming hits.
        P.m_blocking = false;
        Frames(2.1f); // the next test's first swing starts a new combo
        foreach (var item in _items)
        {
            // The item is unequipped before it leaves the inventory, so nothing stays equipped
            // that the inventory no longer holds.
            P.UnequipItem(item, false);
            P.GetInventory().RemoveItem(item);
        }
        CharacterStatManager.RemoveModifiersFromSource(P, Source);
        // Poise built up on the player by creature hits would otherwise carry into the next test.
        StaggerManager.Reset(P);
        foreach (var go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
        Restore();
        // Health is refilled after Restore, so whatever Restore changes cannot leave the next test
        // below maximum.
        P.SetHealth(P.GetMaxHealth());
        StandIn.Frame();
    }

    /// <summary>
    /// Sets both roll bounds to 1, so every roll factor is exactly 1 and a hit does its base damage
    /// times the pipeline's multipliers. This lets Assert.Equal compare damage to two decimal
    /// places.
    /// </summary>
    sealed class FixedRoll : ISkillScalingProvider
    {
        public void CalculateBounds(DamageRollContext context, out float lowerMult, out float upperMult) => lowerMult = upperMult = 1f;
    }

    static Player P => PluginHost.Player;

    /// <summary>
    /// Places a creature prefab at an offset from the player along world X and Z. It sets both
    /// maximum and current health, so the loss is the starting value minus current health, and it
    /// stops regeneration. An optional rename matters because the defense, cleave and stagger table
    /// tests register entries under the name they give here.
    /// </summary>
    Humanoid Spawn(string prefab, float x = 1f, float z = 0f, float health = 1000f, string? name = null)
    {
        var go = ExampleHost.Spawn(prefab);
        if (name != null) go.name = name;
        go.transform.position = P.transform.position + new Vector3(x, 0f, z);
        _spawned.Add(go);
        var c = go.GetComponent<Humanoid>();
        c.SetMaxHealth(health);
        c.SetHealth(health);
        NoRegen(c);
        return c;
    }

    /// <summary>
    /// An alerted creature is not hit as a sneak attack. The sneak test leaves this out and sets
    /// the view range to zero instead.
    /// </summary>
    static Humanoid Alert(Humanoid c)
    {
        c.GetBaseAI().SetAlerted(true);
        return c;
    }

    /// <summary>
    /// Builds a bare object with a collider and a network view next to the player, then adds the
    /// component under test. A swing can then hit a piece, tree or rock without any prefab. The
    /// collider and ZNetView are added before T, so they already exist when T is added.
    /// </summary>
    T Place<T>(string name, float x) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = P.transform.position + new Vector3(x, 0f, 0f);
        go.AddComponent<Collider>();
        go.AddComponent<ZNetView>();
        _spawned.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Adds one item of the prefab to the inventory, then equips it through the overload below.
    /// </summary>
    ItemDrop.ItemData Equip(Humanoid who, string prefab) => Equip(who, who.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1));

    ItemDrop.ItemData Equip(Humanoid who, ItemDrop.ItemData item)
    {
        // Items built by Weapon are not in any inventory yet. Prefab items were just added, so
        // they are not added a second time.
        if (!who.GetInventory().ContainsItem(item)) who.GetInventory().AddItem(item);
        // The test fails at once if the equip is refused, rather than swinging with whatever was
        // held before.
        Assert.True(who.EquipItem(item));
        if (who == P) _items.Add(item);
        return item;
    }

    /// <summary>
    /// Builds a one-handed horizontal-swing weapon in memory with no damage set. Callers fill in
    /// the damage type under test and may change the item type or the attack.
    /// </summary>
    static ItemDrop.ItemData Weapon(string name, Skills.SkillType skill) => new()
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_skillType = skill,
            m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = name }
        }
    };

    /// <summary>The player swings; returns the health the target lost to the hit (before any regeneration).</summary>
    static float Swing(Character target)
    {
        float before = target.GetHealth(), taken = 0f;
        // The loss is read inside the callback, while Strike is still running, rather than after
        // it returns.
        Strike(P, () => taken = before - target.GetHealth());
        return taken;
    }

    // --- Job: a sword hit goes through the pipeline, armor model and resistances ---

    [Fact]
    public void Sword_hit_follows_the_armor_model_in_force_and_the_creatures_resistances()
    {
        Equip(P, "SwordIron");
        // Bleed ticks would lower health after the hit, so bleed is turned off to measure the hit
        // alone.
        Set(ModConfig.EnableSlashBleed, false);
        var boar = Alert(Spawn("Boar"));
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        int level = Game.m_worldLevel;
        Undo.Add(() => Game.m_worldLevel = level);
        Game.m_worldLevel = 2;
        // The test expects armor of twice the per-level base at world level 2.
        float armor = 2 * Game.instance.m_worldLevelEnemyBaseAC, k = ModConfig.ArmorScaleConstant.Value;

        Set(ModConfig.ArmorModel, ArmorMitigationModel.LinearEHP);
        // LinearEHP divides by 1 plus armor over K, and Resistant then halves the result. With
        // armor 10 and K 60: 55 / (1 + 10/60) × 0.5 ≈ 23.57.
        Assert.Equal(55f / (1f + armor / k) * 0.5f, Swing(boar), 2);
        Set(ModConfig.ArmorModel, ArmorMitigationModel.VanillaPiecewise);
        // VanillaPiecewise subtracts armor before the resistance is applied. With armor 10: (55 −
        // 10) × 0.5 = 22.5.
        Assert.Equal((55f - armor) * 0.5f, Swing(boar), 2);
        Frames(2.1f); // a new combo, so no finisher
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.SlightlyResistant;
        // With armor 10, SlightlyResistant gives 45 × 0.75 = 33.75, and SlightlyWeak on the next
        // line gives 45 × 1.25 = 56.25.
        Assert.Equal((55f - armor) * 0.75f, Swing(boar), 2);
        boar.m_damageModifiers.m_slash = HitData.DamageModifier.SlightlyWeak;
        Assert.Equal((55f - armor) * 1.25f, Swing(boar), 2);
    }

    // --- Job: AllCombat logs creature hits in the chosen format (vl_trace: ConsoleCommandTests) ---

    [Fact]
    public void AllCombat_logs_a_hit_between_creatures_in_the_chosen_format_and_PlayerOnly_does_not()
    {
        // The skeleton stands 20 units from the player, with a boar one unit beyond it, so its
        // swing lands on a creature and not on the player.
        var skeleton = Spawn("Skeleton", 20f);
        Equip(skeleton, "SwordIron");
        Alert(Spawn("Boar", 21f));
        Set(ModConfig.LogFormat, DamageLogFormat.Audit);

        Set(ModConfig.LoggingMode, DamageLoggingMode.PlayerOnly);
        // Only log lines written after this count are searched, so lines from earlier tests cannot
        // match.
        int logged = PluginHost.Log.Count;
        Strike(skeleton);
        Assert.DoesNotContain(PluginHost.Log.Skip(logged), l => l.Contains("Skeleton"));

        Set(ModConfig.LoggingMode, DamageLoggingMode.AllCombat);
        logged = PluginHost.Log.Count;
        Strike(skeleton);
        // Exactly one new line may name the Skeleton, and it must be in Audit format.
        string line = Assert.Single(PluginHost.Log.Skip(logged), l => l.Contains("Skeleton"));
        Assert.Contains("=== [VikingLib Combat Audit #", line);
    }

    // --- Job: combo steps and cleave ---

    [Fact]
    public void Third_combo_step_takes_the_profile_finisher_and_not_the_vanilla_double()
    {
        Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        var boar = Alert(Spawn("Boar"));
        float first = Swing(boar);
        // This swing is not measured; it only moves the combo on to its third step.
        Swing(boar);
        float third = Swing(boar);
        Assert.Equal(55f, first, 2);
        // The third step is expected to deal the base 55 times the profile's primary_3 multiplier.
        Assert.Equal(55f * WeaponAttackRegistry.GetProfile(P.GetCurrentWeapon()).GetStep("primary_3").DefaultMultiplier, third, 2);
    }

    [Fact]
    public void Second_of_three_targets_takes_the_geometric_cleave_share()
    {
        Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        Set(ModConfig.CleaveMode, CleaveScalingMode.Geometric);
        // Three boars stand around the player at +X, +Z and −X, all within reach of one horizontal
        // swing.
        var boars = new[] { Alert(Spawn("Boar", 1f)), Alert(Spawn("Boar", 0f, 1f)), Alert(Spawn("Boar", -1f)) };
        var taken = new float[0];
        // All three losses are read in the same callback, so they come from one swing.
        Strike(P, () => taken = boars.Select(b => 1000f - b.GetHealth()).ToArray());
        float cleave = WeaponAttackRegistry.GetProfile(P.GetCurrentWeapon()).GetStep("primary_1").Cleave;
        // Array order is spawn order, and the test expects the first boar to take the full hit.
        // With a cleave of 0.5, the other two would take 27.5 and 13.75.
        Assert.Equal(55f, taken[0], 2);
        Assert.Equal(55f * cleave, taken[1], 2);
        Assert.Equal(55f * cleave * cleave, taken[2], 2);
    }

    // --- Job: critical strikes and sneak attacks ---

    [Fact]
    public void Full_crit_chance_multiplies_every_hit_by_the_crit_multiplier()
    {
        Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        // A flat 1 added to crit chance is expected to make every hit critical.
        CharacterStats.CriticalStrikeChance.AddFlat(P, 1f, Source);
        bool raised = false;
        // The handler is kept in a variable so the finally block can unsubscribe it. A handler
        // left on the static event would fire in later tests.
        Action<Character, Character, DamageContext> onCrit = (a, t, c) => raised = true;
        DamagePipeline.OnCriticalHit += onCrit;
        try
        {
            var boar = Alert(Spawn("Boar"));
            Assert.Equal(55f * CharacterStatManager.GetStat(P, CharacterStatType.CriticalStrikeMultiplier), Swing(boar), 2);
            Assert.True(raised);
        }
        finally { DamagePipeline.OnCriticalHit -= onCrit; }
    }

    [Fact]
    public void Sneak_attack_on_an_unalerted_creature_crits_and_adds_the_backstab_bonus_once()
    {
        var sword = Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        var boar = Spawn("Boar");
        // The boar is not alerted and cannot see, so the player's hit counts as a sneak attack.
        boar.GetBaseAI().m_viewRange = 0f;
        float crit = CharacterStatManager.GetStat(P, CharacterStatType.CriticalStrikeMultiplier);
        // The expected damage is 55 × crit multiplier × half the weapon's backstab bonus. For
        // example, a multiplier of 1.5 and a bonus of 3 give 55 × 1.5 × 1.5 = 123.75.
        Assert.Equal(55f * crit * (sword.m_shared.m_backstabBonus / 2f), Swing(boar), 2);
        // The hit alerted it: the next one is plain.
        Assert.Equal(55f, Swing(boar), 2);
    }

    // --- Job: slash bleed and pierce precision ---

    [Fact]
    public void Slash_hit_makes_a_bleedable_creature_bleed_and_not_a_bloodless_one()
    {
        Equip(P, "SwordIron");
        var boar = Alert(Spawn("Boar"));
        float hit = Swing(boar);
        float afterHit = boar.GetHealth();
        // Three seconds of frames leaves room for at least one bleed tick after the hit.
        Frames(3f);
        Assert.True(boar.GetHealth() < afterHit, "the bleed ticks");
        Assert.Contains(boar.GetSEMan().GetStatusEffects(), se => se.name.Contains("Bleed"));

        // The boar is removed so the next swing hits only the skeleton.
        UnityEngine.Object.Destroy(boar.gameObject);
        var skeleton = Alert(Spawn("Skeleton"));
        Swing(skeleton);
        // Bleed is refused on the skeleton, so Apply returns null.
        Assert.Null(VikingLib.StatusEffects.StatusEffectRegistry.Apply(skeleton, "SE_Bleed", 1, 10f));
        float skeletonAfterHit = skeleton.GetHealth();
        Frames(3f);
        Assert.True(skeleton.GetHealth() >= skeletonAfterHit);
        Assert.Empty(skeleton.GetSEMan().GetStatusEffects());
    }

    [Fact]
    public void Melee_pierce_gets_the_precision_multiplier_only_while_it_is_enabled()
    {
        var spear = Weapon("VLTestSpear", Skills.SkillType.Spears);
        spear.m_shared.m_damages.m_pierce = 40f;
        Equip(P, spear);
        var boar = Alert(Spawn("Boar"));
        // For example, a precision multiplier of 1.2 turns 40 pierce into 48.
        Assert.Equal(40f * ModConfig.PiercePrecisionMultiplier.Value, Swing(boar), 2);
        Set(ModConfig.EnablePiercePrecision, false);
        Assert.Equal(40f, Swing(boar), 2);
    }

    // --- Job: block and parry ---

    Humanoid ArmedSkeleton(float slash, float health = 1000f)
    {
        var skeleton = Alert(Spawn("Skeleton", health: health));
        var blade = Weapon("VLTestBlade", Skills.SkillType.Swords);
        blade.m_shared.m_damages.m_slash = slash;
        Equip(skeleton, blade);
        return skeleton;
    }

    [Fact]
    public void Player_blocks_a_creature_hit_with_the_shield_block_power()
    {
        var shield = Equip(P, "ShieldWood");
        var skeleton = ArmedSkeleton(20f);
        // Texts shown before the strike are skipped when the bonus text is searched for.
        int shown = DamageText.instance.m_texts.Count;
        P.m_blocking = true;
        // The parry test strikes as soon as the block is raised and gets a parry. Holding the
        // block for half a second first makes this hit an ordinary block.
        Frames(0.5f);
        float before = P.GetHealth(), taken = 0f;
        Strike(skeleton, () => taken = before - P.GetHealth());
        // Expected block power is the shield's power at the player's blocking skill, times the
        // BlockPowerMultiplier stat. With power 8, the player takes 20 − 8 = 12.
        float power = shield.GetBlockPower(P.GetSkillFactor(Skills.SkillType.Blocking)) * CharacterStatManager.GetStat(P, CharacterStatType.BlockPowerMultiplier);
        Assert.Equal(20f - power, taken, 2);
        Assert.Contains("Block Mitigation", DamagePipeline.LastTrace!.ToFormattedReport());
        Assert.False(skeleton.IsStaggering());
        Assert.Contains(DamageText.instance.m_texts.Skip(shown), t => t.StartsWith("Bonus: Poise "));
    }

    [Fact]
    public void Parry_deflects_the_hit_and_its_poise_staggers_the_attacker()
    {
        // The shield is built with the weapon helper and then retyped as a Shield with its own
        // block power.
        var shield = Weapon("VLTestShield", Skills.SkillType.Blocking);
        shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        shield.m_shared.m_blockPower = 30f;
        Equip(P, shield);
        var skeleton = ArmedSkeleton(20f, 40f);
        int shown = DamageText.instance.m_texts.Count;
        float before = P.GetHealth(), after = 0f;
        bool staggered = false;
        P.m_blocking = true;
        // Health and stagger are both read inside the callback, at the moment of the hit.
        Strike(skeleton, () => (after, staggered) = (P.GetHealth(), skeleton.IsStaggering()));
        Assert.Equal(before, after);
        Assert.Contains("Parry Deflection", DamagePipeline.LastTrace!.ToFormattedReport());
        Assert.True(staggered);
        Assert.Contains(DamageText.instance.m_texts.Skip(shown), t => t.StartsWith("Bonus: Parry Poise "));
    }

    // --- Job: poise ---

    [Fact]
    public void Blunt_hits_build_poise_until_the_creature_staggers_and_its_AI_pauses()
    {
        Equip(P, "MaceBronze");
        var boar = Alert(Spawn("Boar"));
        Swing(boar);
        Assert.True(StaggerManager.GetCurrentPoise(boar) > 0f);
        Assert.False(boar.IsStaggering());
        // The loop stops after 10 swings, so a boar that never staggers fails the assert below
        // instead of hanging the test.
        int swings = 1;
        while (!boar.IsStaggering() && swings++ < 10) Swing(boar);
        Assert.True(boar.IsStaggering());
        string report = DamagePipeline.LastTrace!.ToFormattedReport();
        Assert.Contains("Poise & Stagger Breakdown: 35.0 -> 35.0", report);
        Assert.Contains("STAGGERED (Boar)", report);

        // A staggered creature's AI zeroes the move direction during a frame; setting it first
        // shows whether that happened.
        boar.m_moveDir = Vector3.forward;
        StandIn.Frame();
        Assert.Equal(Vector3.zero, boar.m_moveDir);
        // A staggered creature takes the pipeline's damage, not the vanilla double.
        float before = boar.GetHealth(), taken = 0f;
        Strike(P, () => taken = before - boar.GetHealth());
        // The loss must match the blunt damage in the trace exactly.
        Assert.Equal(DamagePipeline.LastTrace!.FinalDamage.m_blunt, taken, 2);
        while (boar.IsStaggering()) StandIn.Frame();
        boar.m_moveDir = Vector3.forward;
        StandIn.Frame();
        Assert.Equal(Vector3.forward, boar.m_moveDir);
    }

    // --- Job: buildings, trees and rocks; mining yield ---

    [Fact]
    public void Piece_tree_and_rock_hits_go_through_the_pipeline_and_mining_yield_doubles_drops()
    {
        Equip(P, "SwordIron");
        var ore = new GameObject("VLTestOre");
        // The ore object is inactive and serves only as the drop template. The drop count below
        // excludes it and counts only the copies.
        ore.SetActive(false);
        ore.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "VLTestOre";
        _spawned.Add(ore);
        var piece = Place<WearNTear>("VLTestWall", 1f);
        var tree = Place<TreeBase>("VLTestTree", -1f);
        var rock = Place<MineRock>("VLTestRock", 0.5f);
        // With 1 health, a single hit breaks the rock and makes it drop.
        rock.m_health = 1f;
        rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore, m_stackMin = 1, m_stackMax = 1 });
        // A MiningYield multiplier of 2 is expected to turn the table's single ore into two.
        CharacterStatManager.AddModifier(P, StatModifier.Multiplier(CharacterStatType.MiningYield, 2f, Source));
        var traced = new List<string>();
        Action<DamageTrace> onTrace = t => traced.Add(t.TargetName);
        DamagePipeline.OnHitTraced += onTrace;
        int logged = PluginHost.Log.Count;
        try { Strike(P); }
        finally { DamagePipeline.OnHitTraced -= onTrace; }

        // The traced names are sorted because the order in which the three objects are hit is not
        // fixed. The rock's trace name carries an area suffix.
        Assert.Equal(new[] { "VLTestRock (Area #0)", "VLTestTree", "VLTestWall" }, traced.OrderBy(n => n));
        Assert.Contains(PluginHost.Log.Skip(logged), l => l.Contains("[VikingLib Yield] [Mining] VLTestOre x1 -> x2"));
        Assert.True(piece.m_health < 100f && tree.m_health < 100f);
        var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(d => d.gameObject != ore && d.m_itemData.m_shared.m_name == "VLTestOre").ToList();
        // The dropped ore objects are added to the spawned list, so Dispose destroys them too.
        _spawned.AddRange(drops.Select(d => d.gameObject));
        Assert.Equal(2, drops.Count);
    }

    // --- Job: HitData network form ---

    [Fact]
    public void Serialized_hit_keeps_its_attack_step_and_cleave_index()
    {
        Equip(P, "SwordIron");
        var hits = new List<HitData>();
        Action<DamageContext> onHit = c => hits.Add(c.Hit);
        DamagePipeline.OnHitTaken += onHit;
        try
        {
            // Two boars, one on each side, give the second one cleave index 1 out of 2 targets.
            Alert(Spawn("Boar", 1f));
            Alert(Spawn("Boar", -1f));
            Strike(P);
        }
        finally { DamagePipeline.OnHitTaken -= onHit; }

        // Each boar got the hit unpacked from the damage RPC (a collider is not sent), marker and all.
        Assert.All(hits, h => Assert.Null(h.m_hitCollider));
        // hits[1] is the second boar to be hit. Its attack data must survive the trip through the
        // network form: step primary_1, index 1 of 2.
        Assert.True(WeaponAttackRegistry.TryGetHitAttack(hits[1], out var info));
        Assert.Equal(("primary_1", 1, 2), (info.StepKey, info.TargetIndex, info.TargetCount));
    }

    static HitData RoundTrip(HitData hit)
    {
        var pkg = new ZPackage();
        hit.Serialize(ref pkg);
        // A new package built from the bytes reads them back the way a receiver would.
        var read = new ZPackage(pkg.GetArray());
        var copy = new HitData();
        copy.Deserialize(ref read);
        // Every written byte must be consumed, so any extra attack data added on write is also
        // read on deserialize.
        Assert.Equal(pkg.GetArray().Length, read.GetPos());
        return copy;
    }

    [Fact]
    public void Plain_hit_round_trips_unchanged_without_attack_data()
    {
        // A plain hit with no weapon attack attached, which must carry no attack data after the
        // round trip.
        var hit = new HitData { m_blockable = true, m_backstabBonus = 3f, m_skill = Skills.SkillType.Axes };
        hit.m_damage.m_blunt = 7f;
        hit.m_damage.m_fire = 2f;
        hit.SetAttacker(P);
        var copy = RoundTrip(hit);
        Assert.False(WeaponAttackRegistry.TryGetHitAttack(copy, out _));
        Assert.Equal((7f, 2f, true, 3f, Skills.SkillType.Axes, P.GetZDOID()),
            (copy.m_damage.m_blunt, copy.m_damage.m_fire, copy.m_blockable, copy.m_backstabBonus, copy.m_skill, copy.m_attacker));
    }

    [Fact]
    public void Bow_hit_takes_its_attack_through_the_projectile_and_is_ranged_without_pierce_precision()
    {
        var prefabs = new GameObject("VLTestPrefabs");
        // The inactive parent keeps the arrow template from running as a live projectile.
        prefabs.SetActive(false);
        _spawned.Add(prefabs);
        var arrow = new GameObject("VLTestArrow");
        arrow.transform.SetParent(prefabs.transform);
        arrow.AddComponent<Projectile>();
        var bow = Weapon("VLTestBow", Skills.SkillType.Bows);
        bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        bow.m_shared.m_damages.m_pierce = 30f;
        bow.m_shared.m_attack.m_attackType = Attack.AttackType.Projectile;
        bow.m_shared.m_attack.m_attackProjectile = arrow;
        // With zero accuracy spread, the arrow flies straight at the boar three units ahead.
        bow.m_shared.m_attack.m_projectileAccuracy = 0f;
        Equip(P, bow);
        var boar = Alert(Spawn("Boar", 0f, 3f));
        boar.transform.position += Vector3.up; // in the arrow's path
        DamageContext? hit = null;
        Action<DamageContext> onHit = c => { if (c.Target == boar) hit = c; };
        DamagePipeline.OnHitTaken += onHit;
        try { Strike(P); }
        finally { DamagePipeline.OnHitTaken -= onHit; }

        // Exactly 30 damage shows that the pierce precision multiplier was not applied to the
        // ranged hit.
        Assert.Equal(30f, 1000f - boar.GetHealth(), 2);
        Assert.True(hit!.Hit.m_ranged && hit.Flags.HasFlag(DamageFlags.Ranged));
        Assert.True(WeaponAttackRegistry.TryGetHitAttack(hit.Hit, out var info));
        Assert.Same(bow, info.Weapon);
        Assert.Equal("primary_1", DamagePipeline.LastTrace!.AttackStepKey);
    }

    // --- Job: damage rolls ---

    static bool _rollHandlerOn;

    [Fact]
    public void Skill_factor_rolls_stay_in_the_evaluated_bounds_and_a_roll_handler_changes_them()
    {
        // This test uses the plugin's own provider, because FixedRoll would make both bounds
        // equal.
        DamageRollPipeline.SkillScalingProvider = _pluginRoll;
        Equip(P, "SwordIron");
        var bounds = DamageRollPipeline.EvaluateBounds(P, Skills.SkillType.Swords);
        Assert.True(bounds.UpperBound > bounds.LowerBound);
        for (int i = 0; i < 20; i++)
        {
            float f = P.GetRandomSkillFactor(Skills.SkillType.Swords);
            Assert.InRange(f, bounds.LowerBound, bounds.UpperBound);
        }
        // Multiplying both bounds by 0 collapses the range, so the next roll must be exactly 0.
        DamageRollPipeline.RegisterHandler(500, ctx => { if (_rollHandlerOn) ctx.MultiplyBounds(0f, "test"); });
        _rollHandlerOn = true;
        try { Assert.Equal(0f, P.GetRandomSkillFactor(Skills.SkillType.Swords)); }
        finally { _rollHandlerOn = false; }
    }

    // --- Job: the handler API and events ---

    [Fact]
    public void Registered_phase_handlers_run_in_priority_order_and_hit_and_kill_events_are_raised()
    {
        Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        // With 100 health, the first hit deals 55 × 1.5 = 82.5 and the second one kills.
        var boar = Alert(Spawn("Boar", health: 100f));
        var order = new List<int>();
        // The priority-20 handler is registered before the priority-10 one, so the asserted order
        // 10, 20 follows priority and not registration. Both handlers check the target because
        // they stay registered after the test.
        DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 20, ctx => { if (ctx.Target == boar) order.Add(20); });
        DamagePipeline.RegisterHandler(DamagePhase.AttackerModifiers, 10, ctx =>
        {
            if (ctx.Target != boar) return;
            order.Add(10);
            ctx.AddMultiplier(1.5f, "test");
        });
        int taken = 0, killed = 0;
        Action<DamageContext> onHit = c => { if (c.Target == boar) taken++; };
        Action<Character, Character, DamageContext> onKill = (a, t, c) => { if (t == boar && a == P) killed++; };
        DamagePipeline.OnHitTaken += onHit;
        DamagePipeline.OnKill += onKill;
        try
        {
            Assert.Equal(55f * 1.5f, Swing(boar), 2);
            Assert.Equal(new[] { 10, 20 }, order);
            Swing(boar);
            Assert.Equal((2, 1), (taken, killed));
            // Unity's null comparison reports true once the killed boar's object has been
            // destroyed.
            Assert.True(boar == null, "the dead creature is removed");
        }
        finally
        {
            DamagePipeline.OnHitTaken -= onHit;
            DamagePipeline.OnKill -= onKill;
        }
    }

    [Fact]
    public void Dodgeable_hit_during_a_dodge_raises_OnDodge_and_does_no_damage_and_one_after_it_does()
    {
        var skeleton = ArmedSkeleton(20f);
        int dodged = 0;
        Action<Character, Character, HitData> onDodge = (d, a, h) => { if (d == P && a == skeleton) dodged++; };
        DamagePipeline.OnDodge += onDodge;
        try
        {
            // Extra stamina makes sure the dodge is not refused for lack of stamina.
            P.AddStamina(1000f);
            float stamina = P.GetStamina(), before = P.GetHealth(), taken = 0f;
            P.Dodge(-Vector3.forward);
            StandIn.Frame();
            // The dodge must cost exactly the player's dodge stamina use.
            Assert.Equal(stamina - P.GetDodgeStaminaUse(), P.GetStamina(), 2);
            Strike(skeleton, () => taken = before - P.GetHealth());
            // During the dodge, the hit raises OnDodge once and does no damage.
            Assert.Equal((1, 0f), (dodged, taken));
            Frames(1f); // the dodge is over
            // The counter stays at 1 and the full 20 lands, because the dodge is over.
            Strike(skeleton, () => taken = before - P.GetHealth());
            Assert.Equal(1, dodged);
            Assert.Equal(20f, taken, 2);
        }
        finally { DamagePipeline.OnDodge -= onDodge; }
    }

    // --- Job: the defense, cleave and stagger tables; proc cooldowns ---

    [Fact]
    public void Defense_table_entry_changes_the_damage_a_creature_takes()
    {
        Equip(P, "SwordIron");
        Set(ModConfig.EnableSlashBleed, false);
        // A slash resistance of 0.2 is expected to scale the hit to 55 × 0.2 = 11.
        EntityDefenseRegistry.Register("VLTestArmoredBoar", new EntityDefenseData().SetResistance(DamageType.Slash, 0.2f));
        var boar = Alert(Spawn("Boar", name: "VLTestArmoredBoar"));
        Assert.Equal(55f * 0.2f, Swing(boar), 2);
    }

    [Fact]
    public void Cleave_table_entry_changes_a_creatures_multi_target_damage()
    {
        // A named skeleton between two boars at equal distance swings once. Both boars must take
        // the same amount, and that amount is returned. All three objects are destroyed so the
        // next call starts clear.
        float TakenBy(string name)
        {
            var skeleton = Spawn("Skeleton", 30f, name: name);
            var blade = Weapon("VLTestBlade", Skills.SkillType.Swords);
            blade.m_shared.m_damages.m_slash = 20f;
            Equip(skeleton, blade);
            Assert.Equal(new[] { blade }, skeleton.GetInventory().GetAllItems()); // its own inventory, not the prefab's
            var a = Alert(Spawn("Boar", 31f));
            var b = Alert(Spawn("Boar", 29f));
            float taken = 0f, other = 0f;
            Strike(skeleton, () => (taken, other) = (1000f - a.GetHealth(), 1000f - b.GetHealth()));
            Assert.Equal(taken, other, 2);
            foreach (var go in new[] { skeleton.gameObject, a.gameObject, b.gameObject }) UnityEngine.Object.Destroy(go);
            return taken;
        }
        Set(ModConfig.EnableSlashBleed, false);
        // A cleave entry of 1 for this name is expected to give every target the full 20, while a
        // plain skeleton's second target takes less.
        CreatureCleaveTable.Register("VLTestCleaver", 1f);
        float plain = TakenBy("Skeleton");
        Assert.True(plain < 20f);
        Assert.Equal(20f, TakenBy("VLTestCleaver"), 2);
    }

    [Fact]
    public void Stagger_table_entry_lowers_a_creatures_poise_threshold()
    {
        Equip(P, "MaceBronze");
        // An offset of 0.1 is expected to scale the creature's poise threshold to a tenth.
        CreatureStaggerTable.RegisterOffset("VLTestFragileBoar", 0.1f);
        var plain = Alert(Spawn("Boar"));
        var fragile = Alert(Spawn("Boar", name: "VLTestFragileBoar"));
        Assert.Equal(StaggerManager.GetEffectiveThreshold(plain) * 0.1f, StaggerManager.GetEffectiveThreshold(fragile), 1);
        // One mace hit stays below the plain boar's threshold but exceeds the fragile one's. The
        // plain boar is destroyed first so it does not take the second swing.
        Swing(plain);
        Assert.False(plain.IsStaggering());
        UnityEngine.Object.Destroy(plain.gameObject);
        Swing(fragile);
        Assert.True(fragile.IsStaggering());
    }

    [Fact]
    public void Proc_cooldown_refuses_inside_the_cooldown_and_allows_after()
    {
        const string key = "VLTestProc";
        Undo.Add(() => ProcCooldownManager.ResetCooldown(P, key));
        // The first trigger succeeds and starts a 1-second cooldown.
        Assert.True(ProcCooldownManager.TryTrigger(P, key, 1f));
        Frames(0.5f);
        // At 0.5 seconds the cooldown is still running. At 1.1 seconds, after the next wait, the
        // trigger succeeds again.
        Assert.False(ProcCooldownManager.TryTrigger(P, key, 1f));
        Frames(0.6f);
        Assert.True(ProcCooldownManager.TryTrigger(P, key, 1f));
        // A stamp saved in a world whose clock ran further than this one's does not block the proc.
        Undo.Add(() => ProcCooldownManager.ResetCooldown(P, key, true));
        // The stamp is written straight into the player's custom data under the VL_CD_ prefix.
        P.m_customData["VL_CD_" + key] = "1000000000";
        Assert.True(ProcCooldownManager.TryTrigger(P, key, 1f, true));
    }
}
