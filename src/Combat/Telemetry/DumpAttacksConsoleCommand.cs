using Jotunn.Entities;
using UnityEngine;
using VikingLib.Combat.Attacks;

namespace VikingLib.Combat.Telemetry
{
    /// <summary>
    /// Console command `vl_dump_attacks` to export all vanilla and modded weapon profiles from ObjectDB.
    /// </summary>
    public class DumpAttacksConsoleCommand : ConsoleCommand
    {
        public override string Name => "vl_dump_attacks";

        public override string Help => "Dumps all weapon attack profiles from ObjectDB to VanillaWeaponAttacks.json.";

        public override void Run(string[] args)
        {
            // The export runs synchronously on the console call, and its returned text is echoed
            // as is, whether it reports success or failure.
            string result = WeaponAttackExtractor.ExportAllWeapons(null);
            Console.instance?.Print($"[VikingLib] {result}");
        }
    }
}
