using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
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

    /// <summary>What the running test changed; <see cref="Restore"/> undoes it, last first, when the test ends.</summary>
    public static readonly List<Action> Undo = new List<Action>();

    public static void Restore()
    {
        for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
        Undo.Clear();
    }

    /// <summary>Sets a config entry until the test ends.</summary>
    public static void Set<T>(ConfigEntry<T> entry, T value)
    {
        var saved = entry.Value;
        Undo.Add(() => entry.Value = saved);
        entry.Value = value;
    }

    /// <summary>Advances the game by whole frames of <paramref name="step"/> seconds.</summary>
    public static void Frames(float seconds, float step = 0.02f)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds / step); i++) StandIn.Frame(step);
    }

    /// <summary>Runs one attack to its end: the hit lands on the first frame, then <paramref name="landed"/> runs.</summary>
    public static void Strike(Humanoid attacker, Action? landed = null)
    {
        if (attacker is Player p) p.AddStamina(1000f);
        Assert.True(attacker.StartAttack(null!, false));
        StandIn.Frame();
        landed?.Invoke();
        while (attacker.InAttack()) StandIn.Frame();
    }

    private static int _placed;

    /// <summary>A new player away from everything else, destroyed when the test ends.</summary>
    public static Player NewPlayer()
    {
        var p = new GameObject("test_player").AddComponent<Player>();
        p.transform.position = new Vector3(1000f + 100f * ++_placed, 0f, 0f);
        Undo.Add(() => UnityEngine.Object.Destroy(p.gameObject));
        return p;
    }

    public static ItemDrop.ItemData Food(float health, float stamina, float regen, float burnTime = 1200f) => new()
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "TestFood" + Guid.NewGuid(), m_itemType = ItemDrop.ItemData.ItemType.Consumable,
            m_food = health, m_foodStamina = stamina, m_foodRegen = regen, m_foodBurnTime = burnTime
        }
    };
}

[CollectionDefinition("Plugin", DisableParallelization = true)]
public class PluginCollection { }
