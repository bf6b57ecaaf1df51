/*
 * Reads or changes the armor mitigation settings kept in ModConfig from the in-game console. With
 * no argument it only prints the active model and K. Otherwise the first argument picks LinearEHP,
 * VanillaPiecewise or a new K, and each branch prints what it set.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingLib.Configuration;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// In-game command `vl_armor [linear | piecewise | k <value>]` to toggle the active damage reduction formula.
    /// </summary>
    public class ArmorConsoleCommand : ConsoleCommand
    {
        public override string Name => "vl_armor";

        public override string Help => "Views or sets the active armor mitigation model. Usage: vl_armor [linear | piecewise | k <value>]";

        public override void Run(string[] args)
        {
            if (args.Length == 0)
            {
                // K is shown with one decimal, so 12.34 prints as 12.3; if Console.instance is
                // null the print is skipped and nothing else happens.
                Console.instance?.Print($"[VikingLib] Current Armor Model: {ModConfig.ArmorModel.Value} (K = {ModConfig.ArmorScaleConstant.Value:F1})");
                return;
            }

            // Trimming and lowercasing let "Linear", " EHP" and "linear" reach the same case; for
            // the model names only args[0] is read, so extra words after them are ignored.
            string input = args[0].Trim().ToLowerInvariant();

            switch (input)
            {
                case "linear":
                case "linearehp":
                case "ehp":
                    ModConfig.ArmorModel.Value = ArmorMitigationModel.LinearEHP;
                    Console.instance?.Print($"[VikingLib] Armor mitigation model set to: LinearEHP (K = {ModConfig.ArmorScaleConstant.Value:F1})");
                    break;
                case "piecewise":
                case "vanilla":
                case "vanillapiecewise":
                    ModConfig.ArmorModel.Value = ArmorMitigationModel.VanillaPiecewise;
                    Console.instance?.Print("[VikingLib] Armor mitigation model set to: VanillaPiecewise");
                    break;
                case "k":
                    // K changes only when a second argument parses to a number above zero; "k", "k
                    // abc" or "k 0" leave it as it was and print the current value with usage.
                    if (args.Length > 1 && float.TryParse(args[1], out float newK) && newK > 0f)
                    {
                        ModConfig.ArmorScaleConstant.Value = newK;
                        Console.instance?.Print($"[VikingLib] LinearEHP ArmorScaleConstant (K) set to: {newK:F1}");
                    }
                    else
                    {
                        Console.instance?.Print($"[VikingLib] Current K constant: {ModConfig.ArmorScaleConstant.Value:F1}. Usage: vl_armor k <number>");
                    }
                    break;
                default:
                    // An unrecognized word changes no setting.
                    Console.instance?.Print($"[VikingLib] Unknown argument '{input}'. Valid options: linear, piecewise, k <value>");
                    break;
            }
        }
    }
}
