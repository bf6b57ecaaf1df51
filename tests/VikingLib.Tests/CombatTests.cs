using System;
using System.Collections.Generic;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Roll;
using VikingLib.Combat.Telemetry;
using VikingLib.Configuration;
using Xunit;

namespace VikingLib.Tests;

/// <summary>Combat jobs: hits made through the stand-in game's own attack, damage and stagger paths.</summary>
[Collection("Plugin")]
public class CombatTests : IDisposable
{
    readonly List<GameObject> _spawned = new();
    readonly List<ItemDrop.ItemData> _items = new();
    readonly ISkillScalingProvider _roll = DamageRollPipeline.SkillScalingProvider;

    public CombatTests()
    {
        PluginHost.Start();
        // Damage rolls are fixed at 1 so hits can be compared; the roll job restores the provider itself.
        DamageRollPipeline.SkillScalingProvider = new FixedRoll(1f, 1f);
    }

    public void Dispose()
    {
        DamageRollPipeline.SkillScalingProvider = _roll;
        foreach (var item in _items)
        {
            P.UnequipItem(item, false);
            P.GetInventory().RemoveItem(item);
        }
        foreach (var go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
        StandIn.Frame();
    }

    sealed class FixedRoll : ISkillScalingProvider
    {
        readonly float _lower, _upper;
        public FixedRoll(float lower, float upper) { _lower = lower; _upper = upper; }
        public void CalculateBounds(DamageRollContext context, out float lowerMult, out float upperMult) { lowerMult = _lower; upperMult = _upper; }
    }

    static Player P => PluginHost.Player;

    Humanoid Spawn(string name, float x = 1f)
    {
        var go = ExampleHost.Spawn(name);
        go.transform.position = P.transform.position + new Vector3(x, 0f, 0f);
        _spawned.Add(go);
        return go.GetComponent<Humanoid>();
    }

    ItemDrop.ItemData Equip(Humanoid who, string item)
    {
        var data = who.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), 1);
        who.EquipItem(data);
        if (who == P) _items.Add(data);
        return data;
    }

    /// <summary>The player swings; the hit lands on the next frame. Returns the health the target lost.</summary>
    static float Swing(Character target, bool secondary = false)
    {
        float before = target.GetHealth();
        Assert.True(P.StartAttack(target, secondary));
        StandIn.Frame();
        StandIn.Frame();
        return before - target.GetHealth();
    }

    static T With<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value, Func<float> act, out float result)
    {
        var saved = entry.Value;
        entry.Value = value;
        try { result = act(); }
        finally { entry.Value = saved; }
        return saved;
    }

    // --- Job: a sword hit goes through the pipeline ---

    [Fact]
    public void Sword_hit_on_a_creature_follows_the_armor_model_and_resistances()
    {
        Equip(P, "SwordIron");
        var boar = Spawn("Boar");
        boar.m_health = 1000f;
        int level = Game.m_worldLevel;
        Game.m_worldLevel = 2;
        try
        {
            float armor = 2 * Game.instance.m_worldLevelEnemyBaseAC;
            float k = ModConfig.ArmorScaleConstant.Value;
            With(ModConfig.ArmorModel, ArmorMitigationModel.LinearEHP, () => Swing(boar), out float linear);
            System.IO.File.WriteAllText("/tmp/vl_p7_dbg.txt", string.Join("\n", PluginHost.Log));
            Assert.Equal(55f / (1f + armor / k), linear, 2);
            P.StartAttack(boar, false);
            With(ModConfig.ArmorModel, ArmorMitigationModel.VanillaPiecewise, () => Swing(boar), out float piecewise);
            Assert.Equal(55f - armor, piecewise, 2);
        }
        finally { Game.m_worldLevel = level; }
    }
}
