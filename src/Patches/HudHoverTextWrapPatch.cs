using HarmonyLib;
using UnityEngine;
using TMPro;

namespace VikingLib.Patches
{
    /// <summary>
    /// Ensures that the vanilla Valheim hover label (hoverName in the HUD) wraps long text lines rather than running out of bounds horizontally.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "Awake")]
    public static class HudHoverTextWrapPatch
    {
        /// <summary>
        /// Runs last so wrapping stays on even if other Awake postfixes changed the label.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Hud __instance)
        {
            if (__instance.m_hoverName != null)
            {
                __instance.m_hoverName.enableWordWrapping = true;
            }
        }
    }
}
