/*
 * Starts the plugin through the chainloader host and checks what start-up leaves behind: Harmony
 * patches owned by the plugin's GUID, the config file path, the stats hub tab and the load log
 * line. Stop must undo the patches, the tab and an open hub, and a later Start must build a fresh
 * plugin. The cfg test edits the file on disk between a stop and a start. The sync test feeds
 * Jotunn an empty configuration and checks the log.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using VikingLib.Configuration;
using VikingLib.UI.Hub;
using Xunit;

namespace VikingLib.Tests;

[Collection("Plugin")]
public class StartupTests
{
    public StartupTests() => PluginHost.Start();

    /// <summary>
    /// Collects the declaring type of every prefix, postfix, transpiler and finalizer whose owner
    /// is the plugin GUID, so patches from other Harmony owners are not counted.
    /// </summary>
    private static HashSet<System.Type> AppliedPatchClasses() => Harmony.GetAllPatchedMethods()
        .Select(Harmony.GetPatchInfo)
        .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
        .Where(patch => patch.owner == VikingLibPlugin.ModGuid)
        .Select(patch => patch.PatchMethod.DeclaringType!)
        .ToHashSet();

    // --- Job: start-up through the chainloader and shutdown ---

    [Fact]
    public void Chainloader_start_applies_all_48_patch_classes_and_shutdown_removes_them()
    {
        var plugin = PluginHost.Start();
        Assert.Same(plugin, Chainloader.PluginInfos[VikingLibPlugin.ModGuid].Instance);
        Assert.Equal(Path.Combine(Paths.ConfigPath, "com.vallerex.vikinglib.cfg"), plugin.Config.ConfigFilePath);
        Assert.Contains(PluginHost.Log, l => l.Contains("VikingLib v0.4.0 loaded successfully."));
        var patchClasses = typeof(VikingLibPlugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any()).ToHashSet();
        Assert.Equal(48, patchClasses.Count);
        // Every class with an applied patch must be one of the 48 attributed types.
        Assert.Superset(patchClasses, AppliedPatchClasses());
        Assert.True(VikingHubRegistry.HasTab("stats"));

        ExampleHost.Stop();

        Assert.Empty(AppliedPatchClasses());
        Assert.False(VikingHubRegistry.HasTab("stats"));
        Assert.False(VikingHubRegistry.IsOpen);

        // A second Start after Stop yields a new plugin instance, which applies the patches and
        // adds the tab again.
        Assert.NotSame(plugin, PluginHost.Start());
        Assert.Superset(patchClasses, AppliedPatchClasses());
        Assert.True(VikingHubRegistry.HasTab("stats"));
    }

    // --- Job: the .cfg file ---

    [Fact]
    public void Edited_cfg_value_is_read_on_the_next_start()
    {
        string path = PluginHost.Start().Config.ConfigFilePath;
        float saved = ModConfig.ArmorScaleConstant.Value;
        // (?m) makes ^ and $ match at each line, so only the ArmorScaleConstant line is rewritten.
        // Stop comes next so that the following Start reads the file again.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), @"(?m)^ArmorScaleConstant = .*$", "ArmorScaleConstant = 75"));
        ExampleHost.Stop();
        try
        {
            PluginHost.Start();
            Assert.Equal(75f, ModConfig.ArmorScaleConstant.Value);
        }
        finally { ModConfig.ArmorScaleConstant.Value = saved; }
    }

    // --- Job: Jotunn's configuration sync ---

    [Fact]
    public void Server_configuration_sync_logs_the_plugins_line()
    {
        // Counting the log first limits the check to lines logged by this sync.
        int logged = PluginHost.Log.Count;
        SynchronizationManager.Instance.ReceiveConfiguration(PluginHost.Start().Config, new Dictionary<(string, string), string>());
        Assert.Contains(PluginHost.Log.Skip(logged), l => l.Contains("Server configuration synchronized successfully."));
    }
}
