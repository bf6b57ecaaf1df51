/*
 * Tests of the plugin's console commands, each run through PluginHost.Run and checked by its reply
 * text. Where a command changes something, the test also reads back the config value, the player's
 * stats, the status effects or the written file. Each test starts the plugin host, and Dispose
 * calls Restore.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Combat.Telemetry;
using VikingLib.Configuration;
using VikingLib.Stats;
using VikingLib.StatusEffects;
using Xunit;
using static VikingLib.Tests.PluginHost;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class ConsoleCommandTests : System.IDisposable
{
    public ConsoleCommandTests() => PluginHost.Start();

    public void Dispose() => Restore();

    /// <summary>
    /// Reads the player's current value of a stat, so the buff test can compare values before and
    /// after.
    /// </summary>
    private static float Stat(CharacterStatType type) => CharacterStatManager.GetStat(PluginHost.Player, type);

    // --- Job: vl_log ---

    [Fact]
    public void Vl_log_reports_sets_and_rejects_unknown_modes()
    {
        // The mode is set to a known value first, so the bare vl_log reply is predictable.
        Set(ModConfig.LoggingMode, DamageLoggingMode.PlayerOnly);
        Assert.Contains("[VikingLib] Current logging mode: PlayerOnly", PluginHost.Run("vl_log"));
        Assert.Contains("[VikingLib] Current logging mode: AllCombat", PluginHost.Run("vl_log all"));
        Assert.Equal(DamageLoggingMode.AllCombat, ModConfig.LoggingMode.Value);
        string reply = PluginHost.Run("vl_log nonsense");
        Assert.Contains("[VikingLib] Unknown mode 'nonsense'. Valid options: off, player, all", reply);
        Assert.DoesNotContain("Current logging mode", reply);
        // A rejected mode leaves the setting as it was.
        Assert.Equal(DamageLoggingMode.AllCombat, ModConfig.LoggingMode.Value);
    }

    // --- Job: vl_armor ---

    [Fact]
    public void Vl_armor_reports_switches_model_and_sets_k_only_from_a_positive_number()
    {
        Set(ModConfig.ArmorModel, ArmorMitigationModel.LinearEHP);
        Set(ModConfig.ArmorScaleConstant, 60f);
        Assert.Contains("[VikingLib] Current Armor Model: LinearEHP (K = 60.0)", PluginHost.Run("vl_armor"));
        Assert.Contains("[VikingLib] Armor mitigation model set to: VanillaPiecewise", PluginHost.Run("vl_armor piecewise"));
        Assert.Equal(ArmorMitigationModel.VanillaPiecewise, ModConfig.ArmorModel.Value);
        Assert.Contains("[VikingLib] LinearEHP ArmorScaleConstant (K) set to: 80.0", PluginHost.Run("vl_armor k 80"));
        // A value that is not a number is refused and keeps K at 80; the reply shows the current
        // value and the usage.
        Assert.Contains("[VikingLib] Current K constant: 80.0. Usage: vl_armor k <number>", PluginHost.Run("vl_armor k abc"));
        Assert.Equal(80f, ModConfig.ArmorScaleConstant.Value);
        // The new K must also be written to the config file on disk.
        Assert.Contains("ArmorScaleConstant = 80", File.ReadAllText(PluginHost.Start().Config.ConfigFilePath));
    }

    // --- Job: vl_trace ---

    [Fact]
    public void Vl_trace_has_its_own_message_before_a_hit_and_the_breakdown_of_a_sword_hit_after()
    {
        // LastTrace is cleared through reflection, so the reply for no recorded hits can be
        // checked whatever earlier tests did.
        typeof(DamagePipeline).GetProperty(nameof(DamagePipeline.LastTrace))!.SetValue(null, null);
        Assert.Contains("[VikingLib] No combat hits have been recorded yet.", PluginHost.Run("vl_trace"));

        var player = PluginHost.Player;
        var sword = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
        player.EquipItem(sword);
        var boar = ExampleHost.Spawn("Boar");
        boar.transform.position = player.transform.position + Vector3.forward;
        try
        {
            string reply = "";
            Strike(player, () => reply = PluginHost.Run("vl_trace"));
            // The player's hover name is replaced with a fixed word, so the check does not depend
            // on what the name is.
            Assert.Contains("Viking -> Boar", reply.Replace(PluginHost.Player.GetHoverName(), "Viking"));
            Assert.Contains("Weapon: SwordIron", reply);
        }
        finally
        {
            player.UnequipItem(sword);
            player.GetInventory().RemoveItem(sword);
            Object.Destroy(boar);
        }
    }

    // --- Job: vl_dump_attacks ---

    [Fact]
    public void Vl_dump_attacks_writes_the_weapons_of_objectdb_to_json()
    {
        string path = Path.Combine(Paths.ConfigPath, "VanillaWeaponAttacks.json");
        // The file is deleted first, so the checks below read only what this run writes.
        File.Delete(path);
        // A machine whose culture writes decimals with a comma.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator = ",";
        try { Assert.Contains("Successfully exported 2 weapon attack profiles", PluginHost.Run("vl_dump_attacks")); }
        finally { CultureInfo.CurrentCulture = culture; }
        string json = File.ReadAllText(path);
        // Parsing fails if a comma decimal separator leaked into a number, so this checks the
        // export ignores the current culture.
        JsonDocument.Parse(json).Dispose();
        Assert.Contains("\"PrefabName\": \"SwordIron\"", json);
        Assert.Contains("\"PrefabName\": \"MaceBronze\"", json);
        // Only weapons are exported, so the shield must be left out.
        Assert.DoesNotContain("ShieldWood", json);
    }

    // --- Job: vl_buff ---

    [Fact]
    public void Vl_buff_on_off_clear_and_laststand_on_the_local_player()
    {
        // Earlier buffs are cleared first, so the baselines read below are the unbuffed values.
        PluginHost.Run("vl_buff clear");
        float melee = Stat(CharacterStatType.DamageMelee), fire = Stat(CharacterStatType.ResistanceFire), onKill = Stat(CharacterStatType.HealthOnKill);
        float armorEff = Stat(CharacterStatType.ArmorEfficiency);

        Assert.Contains("[VikingLib] Applied test buffs", PluginHost.Run("vl_buff on"));
        // Each buff is checked as a change from its baseline: +0.25 melee damage, ×0.8 fire
        // resistance, +5 health on kill and +0.2 armor efficiency.
        Assert.Equal(melee + 0.25f, Stat(CharacterStatType.DamageMelee), 3);
        Assert.Equal(fire * 0.8f, Stat(CharacterStatType.ResistanceFire), 3);
        Assert.Equal(onKill + 5f, Stat(CharacterStatType.HealthOnKill), 3);
        Assert.Equal(armorEff + 0.2f, Stat(CharacterStatType.ArmorEfficiency), 3);

        Assert.Contains("[VikingLib] Cleared 32 test buffs from local player.", PluginHost.Run("vl_buff off"));
        Assert.Equal(melee, Stat(CharacterStatType.DamageMelee), 3);
        Assert.Contains("[VikingLib] Cleared 0 test buffs from local player.", PluginHost.Run("vl_buff clear"));

        var player = PluginHost.Player;
        Assert.Contains("Test Last Stand is now ON", PluginHost.Run("vl_buff laststand"));
        try
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = 10000f;
            player.Damage(hit);
            // With last stand on, a 10000 blunt hit leaves the player at exactly 1 health instead
            // of killing them.
            Assert.Equal(1f, player.GetHealth(), 3);
            Assert.False(player.IsDead());
        }
        finally
        {
            // Last stand is switched off in the finally block so it never stays on for later
            // tests.
            Assert.Contains("Test Last Stand is now OFF", PluginHost.Run("vl_buff laststand"));
            player.SetHealth(player.GetMaxHealth());
            player.GetSEMan().RemoveAllStatusEffects(true);
        }
    }

    // --- Job: vl_se ---

    [Fact]
    public void Vl_se_lists_applies_describes_clears_and_rejects_unknown_effects()
    {
        var sem = PluginHost.Player.GetSEMan();
        // Status effects are cleared first, so the count in the clear reply covers only the one
        // applied here.
        sem.RemoveAllStatusEffects(true);
        Assert.Contains("<b>SE_Bleed</b> (\"Bleeding\")", PluginHost.Run("vl_se list"));
        Assert.Contains("[VikingLib] Applied 'SE_Bleed' (x1)", PluginHost.Run("vl_se apply SE_Bleed"));
        Assert.Contains(sem.GetStatusEffects().OfType<VikingStatusEffect>(), se => se.Definition.Name == "SE_Bleed");
        Assert.Contains("  Display Name: Bleeding", PluginHost.Run("vl_se info SE_Bleed"));
        Assert.Contains("[VikingLib] Cleared 1 VikingLib status effects from player.", PluginHost.Run("vl_se clear"));
        Assert.Empty(sem.GetStatusEffects().OfType<VikingStatusEffect>());
        Assert.Contains("[VikingLib] Failed to apply 'nosuch'. Is it registered in StatusEffectRegistry?", PluginHost.Run("vl_se apply nosuch"));
    }
}
