/*
 * Prints the formatted report of DamagePipeline.LastTrace, the trace kept for the most recent hit,
 * to the in-game console.
 */
using Jotunn.Entities;
using UnityEngine;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Console command `vl_trace` to print the latest damage trace.
    /// </summary>
    public class TraceConsoleCommand : ConsoleCommand
    {
        public override string Name => "vl_trace";

        public override string Help => "Prints the hierarchical damage breakdown of the most recent combat hit.";

        public override void Run(string[] args)
        {
            // LastTrace is null until a hit has been recorded, so this guard prints a notice
            // instead of dereferencing it.
            if (DamagePipeline.LastTrace == null)
            {
                Console.instance?.Print("[VikingLib] No combat hits have been recorded yet.");
                return;
            }

            Console.instance?.Print(DamagePipeline.LastTrace.ToFormattedReport());
        }
    }
}
