using HarmonyLib;
using UnityEngine;
using VikingLib.Combat;
using VikingLib.Configuration;

namespace VikingLib.Patches;

/// <summary>
/// Runs piece damage on the owning client through the damage pipeline before vanilla processing,
/// clearing the hit's damage when the pipeline cancels it and finalizing the hit afterwards.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
public static class WearNTearCombatPatch
{
    [HarmonyPrefix]
    public static void Prefix(WearNTear __instance, HitData hit, out DamageContext __state)
    {
        __state = null;
        if (!ModConfig.ModEnabled.Value || hit == null || __instance == null)
            return;

        ZNetView nview = __instance.GetComponent<ZNetView>();
        // Only the valid owner runs the pipeline, so a hit is processed once and not on every
        // client.
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return;

        __state = DamagePipeline.ProcessPieceHit(__instance, hit);
        // A cancelled hit keeps running through vanilla with zeroed damage instead of being
        // skipped.
        if (__state.IsCancelled)
            hit.m_damage = default;
    }

    [HarmonyPostfix]
    public static void Postfix(DamageContext __state)
    {
        // A null context, for a non-owner or the mod being off, means there is nothing to
        // finalize.
        if (__state != null)
            DamagePipeline.FinalizeHit(__state);
    }
}
