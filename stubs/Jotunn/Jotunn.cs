// Stand-in for Jotunn (Jotunn.dll), the Valheim modding library: console commands and server config sync.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Jotunn
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // Jotunn's commands land in the game console; the command's own args leave out its name.
        public bool AddConsoleCommand(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
            return true;
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs>? OnConfigurationSynchronized;

        // Delivers a server's configuration: sets each matching entry from its text value, then tells listeners.
        public void ReceiveConfiguration(ConfigFile config, IDictionary<(string section, string key), string> values)
        {
            foreach (var value in values)
                config[value.Key.section, value.Key.key]?.SetSerializedValue(value.Value);
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
        }
    }
}

// Namespaces the plugin names in `using` but takes nothing from.
namespace Jotunn.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.Configs
{
    internal static class NamespaceMarker
    {
    }
}
