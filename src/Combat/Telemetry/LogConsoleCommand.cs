/*
 * Reads or sets ModConfig.LoggingMode from the console. With no argument it prints the mode; a
 * recognized word (off, player/playeronly, all/allcombat) sets it and then the mode is printed
 * back.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingLib.Configuration;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// In-game command `vl_log [off | player | all]` to toggle damage log modes.
    /// </summary>
    public class LogConsoleCommand : ConsoleCommand
    {
        public override string Name => "vl_log";

        public override string Help => "Configures VikingLib combat logging mode. Usage: vl_log [off | player | all]";

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.instance?.Print($"[VikingLib] Current logging mode: {ModConfig.LoggingMode.Value}");
                return;
            }

            // Lowercasing makes the words case-insensitive, so "PlayerOnly" matches "playeronly".
            string input = args[0].Trim().ToLowerInvariant();

            switch (input)
            {
                case "off":
                    ModConfig.LoggingMode.Value = DamageLoggingMode.Off;
                    break;
                case "player":
                case "playeronly":
                    ModConfig.LoggingMode.Value = DamageLoggingMode.PlayerOnly;
                    break;
                case "all":
                case "allcombat":
                    ModConfig.LoggingMode.Value = DamageLoggingMode.AllCombat;
                    break;
                default:
                    Console.instance?.Print($"[VikingLib] Unknown mode '{input}'. Valid options: off, player, all");
                    // Return rather than break, so an unknown word leaves the mode unchanged and
                    // skips the confirmation line.
                    return;
            }

            // Reads back from config rather than echoing the input, so "player" prints as
            // PlayerOnly.
            Console.instance?.Print($"[VikingLib] Current logging mode: {ModConfig.LoggingMode.Value}");
        }
    }
}
