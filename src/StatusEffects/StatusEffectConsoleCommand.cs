/*
 * Adds a console command that turns its arguments into one of four subcommands and hands each to a
 * static helper that works on the local player or on the status effect registry. Run switches on
 * the lowercased first argument. apply reads an optional stack count and duration, clear takes an
 * optional effect name, and info needs a name. Helpers report results through Console.instance,
 * and every print uses ?. so nothing is printed when no console exists. Applying and clearing both
 * stop with a message when there is no local player.
 */
using System;
using System.Text;
using Jotunn.Entities;
using UnityEngine;
using VikingLib.Configuration;

namespace VikingLib.StatusEffects
{
    /// <summary>
    /// Console command for managing and applying custom Viking status effects on the local player.
    /// Usage: vl_se [apply <name> [stacks] [duration] | list | clear [name] | info <name>]
    /// </summary>
    public class StatusEffectConsoleCommand : ConsoleCommand
    {
        /// <inheritdoc />
        public override string Name => "vl_se";

        /// <inheritdoc />
        public override string Help => "VikingLib status effect tools. Usage: vl_se [apply <name> [stacks] [duration] | list | clear [name] | info <name>]";

        /// <inheritdoc />
        public override void Run(string[] args)
        {
            // With no arguments only the help text is printed, and no subcommand runs.
            if (args.Length == 0)
            {
                Console.instance?.Print(Help);
                return;
            }

            // Trimming and lowercasing make matching case-insensitive, so " LIST" and "list" both
            // reach the list branch.
            string subCommand = args[0].Trim().ToLowerInvariant();

            switch (subCommand)
            {
                case "list":
                    ListStatusEffects();
                    break;

                case "apply":
                    if (args.Length < 2)
                    {
                        Console.instance?.Print("[VikingLib] Usage: vl_se apply <name> [stacks] [duration]");
                        return;
                    }

                    string id = args[1];
                    int stacks = 1;
                    if (args.Length > 2)
                    {
                        // If parsing fails, TryParse sets its out value to 0, not the default 1,
                        // so "vl_se apply Foo abc" passes 0 stacks on to ApplyToPlayer.
                        int.TryParse(args[2], out stacks);
                    }

                    // The duration stays -1 when only a name and stack count are given, and a
                    // failed parse makes it 0. The chosen value goes to StatusEffectRegistry.Apply
                    // unchanged.
                    float duration = -1f;
                    if (args.Length > 3)
                    {
                        float.TryParse(args[3], out duration);
                    }

                    ApplyToPlayer(id, stacks, duration);
                    break;

                case "clear":
                    // A missing second argument becomes null, which ClearPlayerEffects treats as a
                    // request to remove every VikingLib effect.
                    string? targetClear = args.Length > 1 ? args[1] : null;
                    ClearPlayerEffects(targetClear);
                    break;

                case "info":
                    if (args.Length < 2)
                    {
                        Console.instance?.Print("[VikingLib] Usage: vl_se info <name>");
                        return;
                    }

                    PrintInfo(args[1]);
                    break;

                default:
                    Console.instance?.Print($"[VikingLib] Unknown subcommand '{subCommand}'. {Help}");
                    break;
            }
        }

        /// <summary>
        /// Lists all registered VikingLib status effect definitions.
        /// </summary>
        private static void ListStatusEffects()
        {
            var defs = StatusEffectRegistry.GetAllDefinitions();
            var sb = new StringBuilder();
            sb.AppendLine($"<color=orange>[ Registered Status Effects ({defs.Count}) ]</color>");
            foreach (var def in defs)
            {
                // The charge and barrier parts appear only when their values are positive, so an
                // effect without them shows only duration and max stacks. F0 drops the decimals,
                // so a duration of 12.4 prints as "12s".
                string charges = def.InitialCharges > 0 ? $", Charges: {def.InitialCharges}" : "";
                string barrier = def.InitialShieldCapacity > 0 ? $", Barrier: {def.InitialShieldCapacity:F0}" : "";
                sb.AppendLine($"  • <b>{def.Name}</b> (\"{def.DisplayName}\") [Duration: {def.BaseDuration:F0}s, MaxStacks: {def.MaxStacks}{charges}{barrier}]");
            }

            Console.instance?.Print(sb.ToString().TrimEnd());
        }

        /// <summary>
        /// Applies a status effect to the local player.
        /// </summary>
        private static void ApplyToPlayer(string name, int stacks, float duration)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("[VikingLib] No local player active in world.");
                return;
            }

            // A null result is reported as a failure. The success message echoes the parsed stack
            // count, which can be 0 after a bad stacks argument.
            var se = StatusEffectRegistry.Apply(player, name, stacks, duration);
            if (se != null)
            {
                Console.instance?.Print($"[VikingLib] Applied '{name}' (x{stacks}) to {player.GetPlayerName()}!");
            }
            else
            {
                Console.instance?.Print($"[VikingLib] Failed to apply '{name}'. Is it registered in StatusEffectRegistry?");
            }
        }

        /// <summary>
        /// Clears a status effect or all VikingLib effects from the player.
        /// </summary>
        private static void ClearPlayerEffects(string? name)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("[VikingLib] No local player active in world.");
                return;
            }

            // Without a status effect manager the method returns without printing anything.
            var sem = player.GetSEMan();
            if (sem == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(name))
            {
                var effects = sem.GetStatusEffects();
                int count = 0;
                // The loop runs from the end, so if a removal shrinks this list, entries not yet
                // visited keep their indices.
                for (int i = effects.Count - 1; i >= 0; i--)
                {
                    // The as-cast skips effects that are not VikingStatusEffect. Casting to object
                    // makes the null check a plain reference test that ignores any overloaded ==
                    // operator.
                    var se = effects[i] as VikingStatusEffect;
                    if ((object?)se != null)
                    {
                        sem.RemoveStatusEffect(se, false);
                        count++;
                    }
                }

                Console.instance?.Print($"[VikingLib] Cleared {count} VikingLib status effects from player.");
            }
            else
            {
                // A named clear goes through the registry, which returns false when the effect was
                // not active on the player.
                bool removed = StatusEffectRegistry.Remove(player, name);
                if (removed)
                {
                    Console.instance?.Print($"[VikingLib] Removed '{name}' from player.");
                }
                else
                {
                    Console.instance?.Print($"[VikingLib] Effect '{name}' was not active on player.");
                }
            }
        }

        /// <summary>
        /// Displays detailed definition stats for a status effect.
        /// </summary>
        private static void PrintInfo(string name)
        {
            var def = StatusEffectRegistry.GetDefinition(name);
            if (def == null)
            {
                Console.instance?.Print($"[VikingLib] Status effect '{name}' not found.");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"<color=orange>[ Status Effect: {def.Name} ]</color>");
            sb.AppendLine($"  Display Name: {def.DisplayName}");
            sb.AppendLine($"  Tooltip: {def.Tooltip}");
            sb.AppendLine($"  Base Duration: {def.BaseDuration:F1}s");
            sb.AppendLine($"  Max Stacks: {def.MaxStacks} ({def.StackPolicy})");

            // The optional sections below are printed only when their feature is configured:
            // positive charges, positive shield capacity, or a periodic damage type together with
            // a positive amount.
            if (def.InitialCharges > 0)
            {
                sb.AppendLine($"  Initial Charges: {def.InitialCharges} (Trigger: {def.ChargeConsumptionTrigger})");
            }

            if (def.InitialShieldCapacity > 0f)
            {
                sb.AppendLine($"  Barrier Capacity: {def.InitialShieldCapacity:F0} (+{def.ShieldCapacityPerStack:F0}/stack)");
            }

            if (def.PeriodicDamageType.HasValue && def.PeriodicDamageAmount > 0f)
            {
                sb.AppendLine($"  Periodic Damage: {def.PeriodicDamageAmount:F1} {def.PeriodicDamageType.Value} every {def.PeriodicDamageInterval:F1}s (Ignores Armor: {def.PeriodicIgnoresArmor})");
            }

            if (def.Modifiers.Count > 0)
            {
                sb.AppendLine("  Modifiers per stack:");
                foreach (var mod in def.Modifiers)
                {
                    // A modifier is labelled by its custom key first, then by its stat type, and
                    // "Unknown" only when both are null.
                    string statName = mod.CustomStatKey ?? mod.StatType?.ToString() ?? "Unknown";
                    sb.AppendLine($"    • {statName}: {mod.Tier} {mod.ValuePerStack}");
                }
            }

            Console.instance?.Print(sb.ToString().TrimEnd());
        }
    }
}
