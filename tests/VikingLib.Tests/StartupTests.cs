using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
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
        Assert.Superset(patchClasses, AppliedPatchClasses());
        Assert.True(VikingHubRegistry.HasTab("stats"));

        ExampleHost.Stop();

        Assert.Empty(AppliedPatchClasses());
        Assert.False(VikingHubRegistry.HasTab("stats"));
        Assert.False(VikingHubRegistry.IsOpen);

        Assert.NotSame(plugin, PluginHost.Start());
        Assert.Superset(patchClasses, AppliedPatchClasses());
        Assert.True(VikingHubRegistry.HasTab("stats"));
    }

    // --- Job: the .cfg file ---

    [Fact]
    public void Cfg_holds_every_entry_with_its_default_and_an_edited_value_is_read_on_next_start()
    {
        var plugin = PluginHost.Start();
        var entries = typeof(ModConfig).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(p => p.GetValue(null)).OfType<ConfigEntryBase>().Distinct().ToList();
        var file = new Dictionary<(string, string), string>();
        string section = "", lastDefault = "";
        foreach (string line in File.ReadAllLines(plugin.Config.ConfigFilePath))
        {
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (line.StartsWith("# Default value: ")) lastDefault = line.Substring(17);
            else if (line.Contains(" = ")) file[(section, line.Substring(0, line.IndexOf(" = ")))] = lastDefault;
        }
        Assert.Equal(54, entries.Count);
        foreach (var e in entries)
            Assert.Equal(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType), file[(e.Definition.Section, e.Definition.Key)]);

        string copy = Path.Combine(Path.GetTempPath(), "vl_startup_" + System.Guid.NewGuid() + ".cfg");
        File.WriteAllText(copy, Regex.Replace(File.ReadAllText(plugin.Config.ConfigFilePath), @"(?m)^ArmorScaleConstant = .*$", "ArmorScaleConstant = 75"));
        try
        {
            ModConfig.Init(new ConfigFile(copy, true));
            Assert.Equal(75f, ModConfig.ArmorScaleConstant.Value);
        }
        finally
        {
            ModConfig.Init(plugin.Config);
            File.Delete(copy);
        }
    }

    // --- Job: Jotunn's configuration sync ---

    [Fact]
    public void Server_configuration_sync_logs_the_plugins_line()
    {
        int logged = PluginHost.Log.Count;
        SynchronizationManager.Instance.ReceiveConfiguration(PluginHost.Start().Config, new Dictionary<(string, string), string>());
        Assert.Contains(PluginHost.Log.Skip(logged), l => l.Contains("Server configuration synchronized successfully."));
    }
}
