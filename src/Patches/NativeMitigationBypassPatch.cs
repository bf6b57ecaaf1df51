using HarmonyLib;
using VikingLib.Combat;

namespace VikingLib.Patches
{
    /// <summary>
    /// Prevents Valheim's native armor and resistance mitigation from being applied
    /// while the custom damage pipeline is active.
    /// </summary>
    [HarmonyPatch]
    public static class NativeMitigationBypassPatch
    {
        /// <summary>
        /// Intercepts Valheim's native damage resistance calculation.
        /// If our custom damage pipeline is active, skip Valheim's base resistance
        /// mitigation because we already applied it in our own pipeline.
        /// </summary>
        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
        [HarmonyPrefix]
        public static bool PrefixApplyResistance(ref HitData.DamageModifier significantModifier)
        {
            // This applies only while DamagePipeline.IsActive is set; hits outside the pipeline
            // still get the vanilla mitigation.
            if (DamagePipeline.IsActive)
            {
                // Set significant modifier to what we calculated in our pipeline.
                significantModifier = DamagePipeline.CurrentSignificantModifier;
                return false; // Skip Valheim's native ApplyResistance
            }
            return true;
        }

        /// <summary>
        /// Intercepts Valheim's native armor calculation.
        /// If our custom damage pipeline is active, skip Valheim's native ApplyArmor
        /// mitigation because we already applied it in our own pipeline.
        /// </summary>
        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor))]
        [HarmonyPrefix]
        public static bool PrefixApplyArmor(float ac)
        {
            // Armor is already part of the pipeline result, so letting ApplyArmor run would reduce
            // the damage a second time.
            if (DamagePipeline.IsActive)
            {
                return false; // Skip Valheim's native ApplyArmor
            }
            return true;
        }
    }
}
