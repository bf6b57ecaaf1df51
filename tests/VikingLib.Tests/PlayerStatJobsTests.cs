/*
 * Each test builds a fresh player, attaches modifiers through Inc or Flat, drives a game method or
 * a span of frames, and asserts the number the game ends with. Expected values are written as
 * arithmetic, so the base value, the stat's share and the time step stay visible. Config, the
 * local-player slot, static skill events and spawned objects are shared across tests. Each change
 * is therefore undone in a finally block, through AsLocal, or by the Restore that Dispose calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingLib.Combat.Defense;
using VikingLib.Configuration;
using VikingLib.SkillSystem;
using VikingLib.Stats;
using VikingLib.StatusEffects;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

/// <summary>
/// Player stat jobs end to end: each test drives the stand-in game's own method that the plugin
/// patches and checks the number the game ends up with.
/// </summary>
[Collection("Plugin")]
public class PlayerStatJobsTests : IDisposable
{
    public PlayerStatJobsTests() => PluginHost.Start();

    public void Dispose() => Restore();

    /// <summary>
    /// Increased tier: 1 means +100 %. It doubles a speed or stat and halves a cost for the
    /// efficiency stats, so run stamina of 10/s becomes 5/s.
    /// </summary>
    private static void Inc(Character c, CharacterStatType stat, float value) =>
        CharacterStatManager.AddModifier(c, StatModifier.Increased(stat, value, "test"));

    /// <summary>
    /// Flat tier: the amount is added to the base before the increased and multiplier tiers scale
    /// it.
    /// </summary>
    private static void Flat(Character c, CharacterStatType stat, float value) =>
        CharacterStatManager.AddModifier(c, StatModifier.Flat(stat, value, "test"));

    /// <summary>
    /// The GUID suffix gives every test item its own name, so items from different tests never
    /// stack together; setup fills the shared data before the item is returned.
    /// </summary>
    private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> setup)
    {
        var item = new ItemDrop.ItemData { m_shared = { m_name = "stat_item_" + Guid.NewGuid(), m_itemType = type } };
        setup(item.m_shared);
        return item;
    }

    /// <summary>
    /// The item has to be in the inventory before EquipItem, and the assert stops the test at once
    /// if equipping is refused.
    /// </summary>
    private static ItemDrop.ItemData Equip(Player p, ItemDrop.ItemData item)
    {
        p.GetInventory().AddItem(item);
        Assert.True(p.EquipItem(item));
        return item;
    }

    /// <summary>
    /// Works on a Clone() of the ObjectDB prefab's item data rather than on the prefab's own
    /// instance.
    /// </summary>
    private static ItemDrop.ItemData Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();

    /// <summary>
    /// Matches the definition name against the canonical Wounded id and looks only at
    /// VikingStatusEffect entries.
    /// </summary>
    private static bool Wounded(Character c) =>
        c.GetSEMan().GetStatusEffects().OfType<VikingStatusEffect>().Any(se => se.Definition.Name == CanonicalStatusEffects.WoundedId);

    /// <summary>
    /// Some jobs act only for Player.m_localPlayer, as the food-duration test shows. The previous
    /// player is put back even when an assertion in body throws.
    /// </summary>
    private static void AsLocal(Player p, Action body)
    {
        var local = Player.m_localPlayer;
        Player.m_localPlayer = p;
        try { body(); }
        finally { Player.m_localPlayer = local; }
    }

    /// <summary>
    /// Reads the shared log's count first, so only lines written during body are returned and lines
    /// left by earlier tests are skipped.
    /// </summary>
    private static List<string> LogDuring(Action body)
    {
        int from = PluginHost.Log.Count;
        body();
        return PluginHost.Log.Skip(from).ToList();
    }

    // --- Job: vital maxima, body armor, carry weight ---

    [Fact]
    public void Max_health_stamina_and_eitr_come_from_food_plus_stat_bonuses()
    {
        var p = NewPlayer();
        Flat(p, CharacterStatType.MaxHealth, 20f);
        Flat(p, CharacterStatType.MaxStamina, 15f);
        Flat(p, CharacterStatType.MaxEitr, 30f);

        Assert.True(p.EatFood(Prefab("CookedMeat")));

        // 25 base + CookedMeat's 30 + flat 20 = 75. Stamina is 75 base + the food's 10 + 15 = 100.
        // Eitr is only the flat 30, since this food adds none.
        Assert.Equal(25f + 30f + 20f, p.GetMaxHealth(), 3);
        Assert.Equal(75f + 10f + 15f, p.GetMaxStamina(), 3);
        Assert.Equal(30f, p.GetMaxEitr(), 3);
    }

    [Fact]
    public void Body_armor_and_carry_weight_come_from_their_stats()
    {
        var p = NewPlayer();
        Equip(p, Prefab("ArmorLeatherChest"));
        Flat(p, CharacterStatType.BodyArmor, 6f);
        Flat(p, CharacterStatType.MaxCarryWeight, 100f);
        p.GetInventory().AddItem(Item(ItemDrop.ItemData.ItemType.Material, s => s.m_weight = 350f));

        // The chest's 4 armor plus the flat 6 gives 10.
        Assert.Equal(10f, p.GetBodyArmor(), 3);
        // The registry entry is keyed by GameObject name, so the name is set before registering;
        // the registered 5 is added to the 10 of body armor, giving 15.
        p.gameObject.name = "VLTestArmoredPlayer";
        EntityDefenseRegistry.Register("VLTestArmoredPlayer", new EntityDefenseData(5f));
        Assert.Equal(15f, EntityDefenseRegistry.GetDefense(p).PhysicalArmor, 3);
        // 300 base + flat 100 = 400, scaled by Game.m_carryWeightRate. The 350-weight item would
        // exceed 300 but stays under the raised limit.
        Assert.Equal(400f * Game.m_carryWeightRate, p.GetMaxCarryWeight(), 3);
        Assert.False(p.IsEncumbered());
    }

    // --- Job: health regeneration, combat delay, stamina regeneration ---

    [Fact]
    public void Food_regen_heals_continuously_instead_of_in_pulses()
    {
        var p = NewPlayer();
        p.EatFood(Food(50f, 0f, 2f));
        p.SetHealth(10f);

        // Food regen of 2 is spread to 0.2/s, so 1 s gives 10.2. After 10.2 s in all the health is
        // 10 + 0.2 × 10.2 = 12.04, not a single +2 pulse.
        Frames(1f);
        Assert.Equal(10.2f, p.GetHealth(), 2);
        Frames(9.2f);
        Assert.Equal(10f + 0.2f * 10.2f, p.GetHealth(), 1);
    }

    [Fact]
    public void A_hit_marks_the_player_wounded_and_slows_regen_until_the_delay_ends()
    {
        // The delay is 1 s and the multiplier 0.25. With food regen 20, which is 2/s, the wounded
        // player heals 2 × 0.25 × 0.5 = 0.25 in the first 0.5 s.
        Set(ModConfig.HealthRegenCombatDelay, 1f);
        Set(ModConfig.HealthRegenCombatCooldownMultiplier, 0.25f);
        var p = NewPlayer();
        p.EatFood(Food(50f, 0f, 20f));
        p.SetHealth(40f);
        var hit = new HitData();
        hit.m_damage.m_blunt = 5f;
        p.Damage(hit);
        Assert.True(Wounded(p));

        float before = p.GetHealth();
        Frames(0.5f);
        Assert.Equal(before + 2f * 0.25f * 0.5f, p.GetHealth(), 2);
        // 1.1 s have now passed, beyond the 1 s delay, so Wounded is gone and the next 0.5 s heals
        // at the full 2/s, which is +1.
        Frames(0.6f);
        Assert.False(Wounded(p));
        before = p.GetHealth();
        Frames(0.5f);
        Assert.Equal(before + 2f * 0.5f, p.GetHealth(), 2);
    }

    [Fact]
    public void Stamina_regen_and_its_delay_come_from_their_stats()
    {
        var p = NewPlayer();
        // The flat −0.5 shortens the delay, so it is still running at 0.4 s and over by 0.7 s.
        // Once it ends, 2000/s refills stamina from 25 to the 75 maximum within a frame.
        Flat(p, CharacterStatType.StaminaRegen, 2000f);
        Flat(p, CharacterStatType.StaminaRegenDelay, -0.5f);
        p.UseStamina(50f);

        Frames(0.4f);
        Assert.Equal(25f, p.GetStamina(), 3);
        Frames(0.3f);
        Assert.Equal(75f, p.GetStamina(), 3);

        // Eitr from empty regenerates at 2 x m_eiterRegen = 10/s; EitrRegen x0 stops it, +50% speeds it up.
        Flat(p, CharacterStatType.MaxEitr, 30f);
        Assert.True(p.EatFood(Prefab("CookedMeat")));
        // A ×0 multiplier zeroes the whole stat, so a full frame leaves eitr at exactly 0.
        var stop = StatModifier.Multiplier(CharacterStatType.EitrRegen, 0f, "test");
        CharacterStatManager.AddModifier(p, stop);
        StandIn.Frame(0.02f);
        Assert.Equal(0f, p.GetEitr());
        // RemoveModifier is given the same instance that was added.
        CharacterStatManager.RemoveModifier(p, stop);
        Inc(p, CharacterStatType.EitrRegen, 0.5f);
        StandIn.Frame(0.02f);
        // 10/s × 1.5 × 0.02 s = 0.3 after one frame.
        Assert.Equal(10f * 1.5f * 0.02f, p.GetEitr(), 4);
    }

    // --- Job: stamina costs scaled by efficiency stats ---

    [Fact]
    public void Run_jump_dodge_sneak_and_swim_costs_are_divided_by_their_efficiencies()
    {
        // +100 % on every efficiency halves each cost: run 10/s → 5/s, jump 10 → 5, dodge 10 → 5,
        // and sneak and swim 5/s → 2.5/s.
        var p = NewPlayer();
        foreach (var stat in new[] { CharacterStatType.SprintEfficiency, CharacterStatType.JumpEfficiency, CharacterStatType.DodgeEfficiency, CharacterStatType.SneakEfficiency, CharacterStatType.SwimEfficiency })
            Inc(p, stat, 1f);
        p.m_moveDir = Vector3.forward;

        p.m_run = true;
        float s = p.GetStamina();
        StandIn.Frame(0.02f);
        Assert.Equal(s - 5f * 0.02f, p.GetStamina(), 3);
        p.m_run = false;

        s = p.GetStamina();
        p.Jump();
        Assert.Equal(s - 5f, p.GetStamina(), 3);

        Assert.Equal(5f, p.GetDodgeStaminaUse(), 3);

        p.m_crouchToggled = true;
        s = p.GetStamina();
        StandIn.Frame(0.02f);
        Assert.Equal(s - 2.5f * 0.02f, p.GetStamina(), 3);
        p.m_crouchToggled = false;

        p.m_swimming = true;
        s = p.GetStamina();
        StandIn.Frame(0.02f);
        Assert.Equal(s - 2.5f * 0.02f, p.GetStamina(), 3);
    }

    [Fact]
    public void Attack_and_block_costs_are_divided_by_their_efficiencies()
    {
        var p = NewPlayer();
        Inc(p, CharacterStatType.AttackStaminaEfficiency, 1f);
        Inc(p, CharacterStatType.BlockStaminaEfficiency, 1f);
        Equip(p, Prefab("SwordIron"));
        Equip(p, Prefab("ShieldWood"));

        Assert.True(p.StartAttack(null!, false));
        // The attack cost of 20 is halved to 10 and taken from the starting 75.
        Assert.Equal(75f - 10f, p.GetStamina(), 3);
        // Lets the swing end before blocking; the attack-speed test shows the same sword's attack
        // is over by 0.6 s.
        Frames(0.6f);

        p.m_blocking = true;
        float s = p.GetStamina();
        // m_blockable sends the hit through blocking, which charges the block cost 10 × 0.5,
        // halved by the efficiency to 2.5.
        var hit = new HitData { m_blockable = true };
        hit.m_damage.m_blunt = 5f;
        p.Damage(hit);
        Assert.Equal(s - 10f * 0.5f / 2f, p.GetStamina(), 3);
    }

    [Fact]
    public void Building_and_fishing_costs_are_divided_by_tool_and_fishing_efficiency()
    {
        var p = NewPlayer();
        var fishing = new GameObject("stat_float").AddComponent<FishingFloat>();
        try
        {
            Inc(p, CharacterStatType.ToolStaminaEfficiency, 1f);
            Inc(p, CharacterStatType.FishingStaminaEfficiency, 1f);
            // Tool attack stamina of 10, halved to 5, is charged when Mouse0 is pressed in a frame
            // run under AsLocal.
            Equip(p, Item(ItemDrop.ItemData.ItemType.Tool, s => s.m_attack.m_attackStamina = 10f));
            AsLocal(p, () =>
            {
                Input.SimulateKeyDown(KeyCode.Mouse0);
                StandIn.Frame(0.02f);
                Assert.Equal(75f - 5f, p.GetStamina(), 3);

                fishing.m_owner = p;
                // Once the float is hooked with p as owner, it drains 0.5/s after halving, which
                // is 0.01 in the frame.
                fishing.m_hooked = true;
                StandIn.Frame(0.02f);
                Assert.Equal(75f - 5f - 0.5f * 0.02f, p.GetStamina(), 4);
            });
        }
        finally
        {
            // Destroying the float in finally stops the hooked float from living on into other
            // tests' frames.
            UnityEngine.Object.Destroy(fishing.gameObject);
        }
    }

    // --- Job: locomotion ---

    [Fact]
    public void Jog_run_crouch_speed_jump_height_and_stealth_come_from_stats()
    {
        var p = NewPlayer();
        // Jog 10 × 1.5 = 15 and run 20 × 2 = 40 along z. A ×4 jump height gives 10 × 2 vertical
        // speed, since height grows with the square of launch speed.
        Inc(p, CharacterStatType.JogSpeed, 0.5f);
        Inc(p, CharacterStatType.RunSpeed, 1f);
        Inc(p, CharacterStatType.CrouchSpeed, 1f);
        Inc(p, CharacterStatType.Concealment, 1f);
        CharacterStatManager.AddModifier(p, StatModifier.Multiplier(CharacterStatType.JumpHeight, 4f, "test"));
        p.m_moveDir = Vector3.forward;

        StandIn.Frame(0.02f);
        Assert.Equal(10f * 1.5f, p.m_currentVel.z, 3);
        p.m_run = true;
        StandIn.Frame(0.02f);
        Assert.Equal(20f * 2f, p.m_currentVel.z, 3);
        p.m_run = false;

        p.Jump();
        Assert.Equal(10f * 2f, p.m_currentVel.y, 3);

        p.m_crouchToggled = true;
        // 0.6 s of frames lets crouching settle before the test reads crouch speed 2 × 2 and the
        // stealth target 0.5 halved by +100 % Concealment.
        Frames(0.6f);
        Assert.Equal(2f * 2f, p.m_currentVel.z, 3);
        Assert.Equal(0.5f / 2f, p.m_stealthFactorTarget, 3);
        p.m_crouchToggled = false;

        // Cripple's slice of 1 halves walk speed; a swim speed modifier changes swimming.
        StatusEffectRegistry.ApplySlice(p, CanonicalStatusEffects.CrippleId, 1f, 10f);
        p.m_walk = true;
        StandIn.Frame(0.02f);
        Assert.Equal(5f / 2f, p.m_currentVel.z, 3);
        Inc(p, CharacterStatType.SwimSpeed, 1f);
        p.m_swimming = true;
        StandIn.Frame(0.02f);
        // A swim speed of 2 is doubled to 4 by +100 % SwimSpeed.
        Assert.Equal(2f * 2f, p.m_currentVel.z, 3);
    }

    [Fact]
    public void Riding_speed_control_and_mount_stamina_come_from_the_riders_stats()
    {
        var p = NewPlayer();
        var mount = ExampleHost.Spawn("Boar");
        try
        {
            mount.transform.position = p.transform.position;
            Inc(p, CharacterStatType.RidingSpeed, 0.5f);
            Inc(p, CharacterStatType.RidingControl, 1f);
            Inc(p, CharacterStatType.RidingStaminaEfficiency, 3f);
            // Ride level 50 with +100 % RidingControl gives the asserted rider skill of 1.
            p.GetSkills().GetSkill(Skills.SkillType.Ride).m_level = 50f;
            var sadle = mount.AddComponent<Sadle>();
            AsLocal(p, () =>
            {
                Assert.True(sadle.Interact(p, false, false));
                sadle.ApplyControlls(Vector3.forward, Vector3.forward, true, false, false);
                var horse = mount.GetComponent<Character>();
                horse.m_moveDir = Vector3.forward;
                horse.m_run = true;
                StandIn.Frame(0.02f);
                // The mount runs at 20 × 1.5 because of the rider's +50 % RidingSpeed.
                Assert.Equal(20f * 1.5f, horse.m_currentVel.z, 3);
            });
            Assert.Equal(1f, sadle.m_riderSkill, 3);
            // +300 % RidingStaminaEfficiency divides the mount's 10/s drain by 4 to 2.5/s, so one
            // frame costs 0.05 of its 100.
            Assert.Equal(100f - 10f * 0.25f * 0.02f, sadle.m_stamina, 4);
        }
        finally
        {
            UnityEngine.Object.Destroy(mount);
        }
    }

    // --- Jobs 30 and 31: attack speed, bow draw, crossbow reload ---

    [Fact]
    public void Attack_speed_sets_the_animation_speed_until_the_attack_stops()
    {
        var p = NewPlayer();
        Inc(p, CharacterStatType.AttackSpeed, 0.5f);
        Equip(p, Prefab("SwordIron"));

        Assert.True(p.StartAttack(null!, false));
        // +50 % sets the animator speed to 1.5 while attacking. Once the swing has ended by 0.6 s,
        // the speed is back to 1.
        Assert.Equal(1.5f, p.GetZAnim().m_speed, 3);
        Frames(0.6f);
        Assert.False(p.InAttack());
        Assert.Equal(1f, p.GetZAnim().m_speed, 3);
    }

    [Fact]
    public void Bow_draw_and_crossbow_reload_are_faster_with_their_speed_stats()
    {
        var p = NewPlayer();
        Inc(p, CharacterStatType.BowDrawSpeed, 1f);
        Inc(p, CharacterStatType.CrossbowReloadSpeed, 1f);
        AsLocal(p, () =>
        {
            // drawDurationMin of 1 s halves to 0.5 s at +100 %, so 0.24 s reads 48 % drawn.
            Equip(p, Item(ItemDrop.ItemData.ItemType.Bow, s => { s.m_skillType = Skills.SkillType.Bows; s.m_attack.m_bowDraw = true; s.m_attack.m_drawDurationMin = 1f; }));
            p.m_attackHold = true;
            Frames(0.24f);
            Assert.Equal(0.48f, p.GetAttackDrawPercentage(), 2);
            p.m_attackHold = false;

            // A reload time of 2 s halves to 1 s: the reload is still queued at 0.5 s and done by
            // 1.1 s.
            Equip(p, Item(ItemDrop.ItemData.ItemType.Bow, s => { s.m_skillType = Skills.SkillType.Crossbows; s.m_attack.m_requiresReload = true; s.m_attack.m_reloadTime = 2f; }));
            p.QueueReloadAction();
            Frames(0.5f);
            Assert.True(p.IsReloadActionQueued());
            Frames(0.6f);
            Assert.False(p.IsReloadActionQueued());
        });
    }

    // --- Jobs 33 to 35: food duration, durability, fall damage, ship, cart ---

    [Fact]
    public void Food_lasts_longer_for_the_local_player_only()
    {
        var p = NewPlayer();
        var other = NewPlayer();
        Inc(p, CharacterStatType.FoodDurationMultiplier, 1f);
        Inc(other, CharacterStatType.FoodDurationMultiplier, 1f);
        // Both players eat a 100 s food and carry the same stat, but only the local p gets the
        // benefit. Across 4.2 s the other player loses 4 whole seconds and p loses half that, 2.
        p.EatFood(Food(10f, 0f, 0f, 100f));
        other.EatFood(Food(10f, 0f, 0f, 100f));
        AsLocal(p, () => Frames(4.2f));
        Assert.Equal(98f, p.GetFoods()[0].m_time, 3);
        Assert.Equal(96f, other.GetFoods()[0].m_time, 3);
    }

    [Fact]
    public void Durability_drains_slower_with_durability_efficiency()
    {
        var p = NewPlayer();
        Inc(p, CharacterStatType.DurabilityEfficiency, 1f);
        // A drain of 1/s halved by +100 % costs 0.5 over one second, taking durability from 100 to
        // 99.5.
        var torch = Equip(p, Item(ItemDrop.ItemData.ItemType.Torch, s => { s.m_useDurability = true; s.m_durabilityDrain = 1f; }));
        Frames(1f);
        Assert.Equal(99.5f, torch.m_durability, 2);
    }

    [Fact]
    public void Fall_damage_is_scaled_by_fall_resistance_and_does_not_wound()
    {
        var p = NewPlayer();
        // ×0.5 fall resistance turns 20 damage into 10, taking 25 health to 15, and the Fall hit
        // type keeps Wounded from being applied.
        CharacterStatManager.AddModifier(p, StatModifier.Multiplier(CharacterStatType.ResistanceFall, 0.5f, "test"));
        var hit = new HitData { m_hitType = HitData.HitType.Fall };
        hit.m_damage.m_damage = 20f;
        p.Damage(hit);
        Assert.Equal(25f - 10f, p.GetHealth(), 2);
        Assert.False(Wounded(p));
    }

    [Fact]
    public void Ship_sails_faster_for_its_helmsman_and_carts_weigh_less()
    {
        var p = NewPlayer();
        var ship = new GameObject("stat_ship").AddComponent<Ship>();
        var cart = new GameObject("stat_cart").AddComponent<Vagon>();
        try
        {
            Inc(p, CharacterStatType.ShipSailSpeed, 1f);
            Inc(p, CharacterStatType.CartWeightEfficiency, 1f);
            ship.m_shipControlls = ship.gameObject.AddComponent<ShipControlls>();
            // The helmsman is matched by m_userID, and this id ties the sail speed stat to p.
            ship.m_shipControlls.m_userID = p.GetPlayerID();
            ship.m_sail = 1f;
            cart.m_attachedObject = p.gameObject;
            cart.m_itemWeight = 100f;

            StandIn.Frame(0.02f);

            // Full sail gives 0.1 × 2 × 0.02 forward speed after one frame while m_sailForceFactor
            // stays 0.1, so the stat scales speed and not the stored factor. Cart mass is 20 + 100
            // halved.
            Assert.Equal(0.1f * 2f * 0.02f, ship.m_forwardSpeed, 4);
            Assert.Equal(0.1f, ship.m_sailForceFactor, 4);
            Assert.Equal(20f + 100f / 2f, cart.m_mass, 3);
        }
        finally
        {
            UnityEngine.Object.Destroy(ship.gameObject);
            UnityEngine.Object.Destroy(cart.gameObject);
        }
    }

    // --- Job: yields and harvest radius ---

    private static GameObject ItemPrefab(string name)
    {
        // The object is built inactive so it works as a template; Unity does not run Awake on
        // components added to an inactive GameObject.
        var go = new GameObject(name);
        go.SetActive(false);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 50;
        return go;
    }

    private static void DestroyCopies(GameObject prefab)
    {
        // Finds drops, inactive ones included, and destroys those whose name starts with the
        // prefab name + "(Clone)", Unity's name for instantiated copies, then destroys the prefab
        // itself.
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (drop.gameObject.name.StartsWith(prefab.name + "(Clone)")) UnityEngine.Object.Destroy(drop.gameObject);
        UnityEngine.Object.Destroy(prefab);
    }

    [Fact]
    public void Foraging_cooking_and_crafting_yields_add_items_and_log_them()
    {
        var p = NewPlayer();
        var berry = ItemPrefab("stat_berry");
        var rope = ItemPrefab("stat_rope");
        var bush = new GameObject("stat_bush");
        var fire = new GameObject("stat_fire");
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        try
        {
            // With +200 %, each yield job logs one extra: SUCCESS (+1) for foraging and cooking,
            // and x1 -> x2 for crafting.
            Inc(p, CharacterStatType.ForagingYield, 2f);
            Inc(p, CharacterStatType.CookingYield, 2f);
            Inc(p, CharacterStatType.CraftingYield, 2f);
            bush.AddComponent<ZNetView>();
            var pickable = bush.AddComponent<Pickable>();
            pickable.m_itemPrefab = berry;
            fire.AddComponent<ZNetView>();
            var station = fire.AddComponent<CookingStation>();
            station.m_doneItems.Add(berry);
            recipe.m_item = rope.GetComponent<ItemDrop>();

            var log = LogDuring(() => AsLocal(p, () =>
            {
                Assert.True(pickable.Interact(p, false, false));
                Assert.True(station.OnInteract(p));
                // Crafting runs through InventoryGui. The test shows it, sets the recipe and
                // presses the craft button, then runs one frame for the craft to complete before
                // clearing the recipe and hiding.
                var gui = InventoryGui.instance;
                gui.Show(null);
                gui.m_craftRecipe = recipe;
                gui.m_craftButton.onClick.Invoke();
                StandIn.Frame(0.02f);
                gui.m_craftRecipe = null;
                gui.Hide();
            }));

            // Only fragments are matched, so the rest of each log line's wording may vary.
            Assert.Contains(log, l => l.Contains("[VikingLib Yield] [Foraging] stat_berry") && l.Contains("SUCCESS (+1)"));
            Assert.Contains(log, l => l.Contains("[VikingLib Yield] [Cooking] stat_fire") && l.Contains("SUCCESS (+1)"));
            Assert.Contains(log, l => l.Contains("[VikingLib Yield] [Crafting] stat_rope x1 -> x2"));
            // Two ropes: the crafted one plus the yield bonus.
            Assert.Equal(2, p.GetInventory().CountItems("stat_rope"));
        }
        finally
        {
            // Clean-up also removes dropped or instantiated copies of both item prefabs.
            DestroyCopies(berry);
            DestroyCopies(rope);
            UnityEngine.Object.Destroy(bush);
            UnityEngine.Object.Destroy(fire);
        }
    }

    [Fact]
    public void Harvest_radius_of_placed_pieces_grows_with_the_stat()
    {
        var p = NewPlayer();
        var go = new GameObject("stat_piece");
        try
        {
            Inc(p, CharacterStatType.HarvestRadius, 1f);
            AsLocal(p, () =>
            {
                var piece = go.AddComponent<Piece>();
                // A Piece added while p is local already reads 2, and OnPlaced rescales a set
                // radius of 3 to 6 by the +100 %.
                Assert.Equal(2f, piece.m_currentHarvestRadius, 3);
                piece.m_harvestRadius = 3f;
                piece.OnPlaced();
                Assert.Equal(6f, piece.m_currentHarvestRadius, 3);
            });
        }
        finally
        {
            UnityEngine.Object.Destroy(go);
        }
    }

    // --- Jobs 37 and 38: vanilla skill switches and skill events ---

    [Fact]
    public void Raise_skill_handlers_cancel_or_scale_gains_and_level_ups_are_reported()
    {
        var p = NewPlayer();
        var levels = new List<(Player, Skills.SkillType, float)>();
        // Filters on p, so other players' raises pass untouched. Jump gains are cancelled and
        // Sneak gains are scaled ×4.
        Action<Character, Skills.SkillType, SkillRaiseEventArgs> raise = (c, skill, args) =>
        {
            if (c != p) return;
            if (skill == Skills.SkillType.Jump) args.Cancel = true;
            if (skill == Skills.SkillType.Sneak) args.Factor *= 4f;
        };
        Action<Player, Skills.SkillType, float> changed = (player, skill, level) => { if (player == p) levels.Add((player, skill, level)); };
        SkillEvents.OnRaiseSkill += raise;
        SkillEvents.OnSkillLevelChanged += changed;
        try
        {
            // The Jump +5 is cancelled, leaving level 0. Sneak 0.5 × 4 reaches level 1, which is
            // the only level change reported.
            p.RaiseSkill(Skills.SkillType.Jump, 5f);
            p.RaiseSkill(Skills.SkillType.Sneak, 0.5f);

            Assert.Equal(0f, p.GetSkillLevel(Skills.SkillType.Jump));
            Assert.Equal(1f, p.GetSkillLevel(Skills.SkillType.Sneak));
            Assert.Equal(new[] { (p, Skills.SkillType.Sneak, 1f) }, levels);
        }
        finally
        {
            // The events are static, so the handlers are removed in finally or they would fire in
            // later tests.
            SkillEvents.OnRaiseSkill -= raise;
            SkillEvents.OnSkillLevelChanged -= changed;
        }
    }

    [Fact]
    public void Death_penalty_handler_keeps_skills_on_death()
    {
        var p = NewPlayer();
        // |= keeps a cancel that another handler has already set.
        Action<Player, SkillCancelEventArgs> keep = (player, args) => args.Cancel |= player == p;
        SkillEvents.OnDeathPenalty += keep;
        try
        {
            p.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 50f;
            var hit = new HitData();
            // 1000 blunt damage kills the player, so the death penalty runs, yet Swords stays at
            // 50.
            hit.m_damage.m_blunt = 1000f;
            p.Damage(hit);
            Assert.True(p.IsDead());
            Assert.Equal(50f, p.GetSkillLevel(Skills.SkillType.Swords));
        }
        finally
        {
            SkillEvents.OnDeathPenalty -= keep;
        }
    }

    [Fact]
    public void Vanilla_skill_switches_turn_skill_scaling_off_and_back_on()
    {
        var p = NewPlayer();
        try
        {
            p.GetSkills().GetSkill(Skills.SkillType.Sneak).m_level = 100f;
            p.m_crouchToggled = true;

            // The player is at Sneak 100 and crouching. With locomotion scaling off, the stealth
            // target stays at 0.5 despite the level; ResetToDefaults brings back the skilled 0.2.
            VanillaSkillIntegration.DisableLocomotionScaling();
            Frames(0.6f);
            Assert.Equal(0.5f, p.m_stealthFactorTarget, 3);

            VanillaSkillIntegration.ResetToDefaults();
            Frames(0.6f);
            Assert.Equal(0.2f, p.m_stealthFactorTarget, 3);
        }
        finally
        {
            // Resetting again in finally means a failed assert never leaves skill scaling off for
            // later tests.
            VanillaSkillIntegration.ResetToDefaults();
        }
    }

    // --- Rules the jobs rest on ---

    [Fact]
    public void With_character_stats_off_the_rebuilt_vanilla_formulas_apply()
    {
        var p = NewPlayer();
        // With EnableCharacterStats off, the flat 20 is ignored: health is 25 base + 50 food = 75.
        Set(ModConfig.EnableCharacterStats, false);
        Inc(p, CharacterStatType.SprintEfficiency, 1f);
        Inc(p, CharacterStatType.JumpEfficiency, 1f);
        Flat(p, CharacterStatType.MaxHealth, 20f);
        p.EatFood(Food(50f, 0f, 2f));
        Assert.Equal(75f, p.GetMaxHealth(), 3);

        p.m_moveDir = Vector3.forward;
        p.m_run = true;
        float s = p.GetStamina();
        StandIn.Frame(0.02f);
        // SprintEfficiency and JumpEfficiency are ignored, so running costs the full 10/s and the
        // jump the full 10.
        Assert.Equal(s - 10f * 0.02f, p.GetStamina(), 3);
        p.m_run = false;
        s = p.GetStamina();
        p.Jump();
        Assert.Equal(s - 10f, p.GetStamina(), 3);
        Inc(p, CharacterStatType.WalkSpeed, 1f);
        p.m_walk = true;
        StandIn.Frame(0.02f);
        // WalkSpeed +100 % is ignored as well, so walking stays at 5.
        Assert.Equal(5f, p.m_currentVel.z, 3);

        p.SetHealth(10f);
        // Vanilla regen comes in pulses. After 10.2 s, one pulse of the food's 2 gives 12, where
        // the continuous job would give 12.04.
        Frames(10.2f);
        Assert.Equal(12f, p.GetHealth(), 2);
    }
}
