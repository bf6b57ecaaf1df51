/*
 * Holds a shared static attacker and yield stat, defaulting to MiningYield, for other code to set
 * and read.
 */
using System.Reflection.Emit;
using HarmonyLib;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches
{
    public static class DestructibleDropContext
    {
        public static Character LastAttacker { get; set; }
        public static CharacterStatType ActiveYieldStat { get; set; } = CharacterStatType.MiningYield;
    }
}
