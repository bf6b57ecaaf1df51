/*
 * Routes the stamina spent in Player.UpdatePlacement and Player.Repair through a stat-aware
 * helper. Both nested transpilers hand their IL to SwapUseStamina, which replaces each call to
 * Character.UseStamina with a static call to UseToolStamina. The static call reads the same two
 * stack values in the same order, the character and then the amount, so nothing else in the IL has
 * to change. The helper scales the amount by ToolStaminaEfficiency only while the mod and
 * character stats are enabled.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using VikingLib.Configuration;
using VikingLib.Stats;

namespace VikingLib.Patches;

/// <summary>
/// Scales tool-use stamina costs (hammer build/repair; hoe till/clear) by Tool Stamina Efficiency.
/// </summary>
public static class HomeToolStaminaPatch
{
    /// <summary>
    /// Call operands are compared to this MethodInfo by equality, so only calls to this exact
    /// overload are swapped.
    /// </summary>
    private static readonly MethodInfo UseStaminaMethod = AccessTools.Method(typeof(Character), nameof(Character.UseStamina));
    private static readonly MethodInfo HelperMethod = AccessTools.Method(typeof(HomeToolStaminaPatch), nameof(UseToolStamina));

    public static void UseToolStamina(Character character, float amount)
    {
        if (character != null && ModConfig.ModEnabled.Value && ModConfig.EnableCharacterStats.Value)
        {
            amount = CharacterStatManager.GetEffectiveActionCost(amount, character, CharacterStatType.ToolStaminaEfficiency);
        }
        character.UseStamina(amount);
    }

    private static IEnumerable<CodeInstruction> SwapUseStamina(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Both Call and Callvirt are accepted, so the swap works whichever opcode the target
            // method uses.
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && instruction.operand is MethodInfo method
                && method == UseStaminaMethod)
            {
                yield return new CodeInstruction(OpCodes.Call, HelperMethod);
            }
            else
            {
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    public static class PlacementPatch
    {
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SwapUseStamina(instructions);
        }
    }

    [HarmonyPatch(typeof(Player), "Repair")]
    public static class RepairPatch
    {
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SwapUseStamina(instructions);
        }
    }
}
