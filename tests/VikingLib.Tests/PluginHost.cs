using System.Collections.Generic;
using BepInEx.Logging;
using Xunit;

namespace VikingLib.Tests;

/// <summary>
/// Starts the stand-in game and the plugin once per process, through the example host, as the
/// chainloader starts it. Harmony patches are process-wide, so every test runs in one collection.
/// </summary>
public static class PluginHost
{
    /// <summary>Every log line written since the process started.</summary>
    public static readonly List<string> Log = new List<string>();

    static PluginHost() => ManualLogSource.MessageLogged += line => Log.Add(line);

    public static VikingLibPlugin Start() => ExampleHost.Start();

    public static Player Player => ExampleHost.LocalPlayer;

    /// <summary>Runs a console line; returns what the console printed and the plugin logged for it.</summary>
    public static string Run(string line)
    {
        Start();
        var buffer = Console.instance.m_chatBuffer;
        int printed = buffer.Count, logged = Log.Count;
        ExampleHost.Run(line);
        return string.Join("\n", buffer.GetRange(printed, buffer.Count - printed)) + "\n" + string.Join("\n", Log.GetRange(logged, Log.Count - logged));
    }
}

[CollectionDefinition("Plugin", DisableParallelization = true)]
public class PluginCollection { }
