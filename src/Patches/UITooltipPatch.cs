using HarmonyLib;
using UnityEngine;

namespace VikingLib.Patches;

/// <summary>
/// Intercepts tooltip hover start. When no tooltip is shown and the widget has no <see cref="UITooltip.m_tooltipPrefab"/>,
/// a prefab borrowed from a live tooltip is used instead, so vanilla's layout logic does not hit a null reference.
/// </summary>
[HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
public static class UITooltipPatch
{
    private static GameObject s_fallbackPrefab;

    [HarmonyPrefix]
    public static bool Prefix(UITooltip __instance, GameObject go)
    {
        // Returning false skips the original hover handler entirely for a missing widget.
        if (__instance == null)
            return false;

        // A widget with no text and no topic shows nothing, so the original runs untouched.
        if (string.IsNullOrEmpty(__instance.m_text) && string.IsNullOrEmpty(__instance.m_topic))
            return true;

        // A tooltip already on screen needs no prefab fallback.
        GameObject currentTooltip = AccessTools.Field(typeof(UITooltip), "m_tooltip")?.GetValue(null) as GameObject;
        // The explicit Unity bool test also treats a destroyed tooltip object as absent.
        if (!(currentTooltip != null && currentTooltip))
        {
            GameObject prefab = __instance.m_tooltipPrefab;
            if (prefab == null || !prefab)
            {
                // The fallback is cached and only looked up again once the cached prefab is
                // destroyed.
                if (s_fallbackPrefab == null || !s_fallbackPrefab)
                    s_fallbackPrefab = ResolveLiveTooltipPrefab();

                if (s_fallbackPrefab != null && s_fallbackPrefab)
                    __instance.m_tooltipPrefab = s_fallbackPrefab;
                else
                    return false;
            }
        }

        if (__instance.m_tooltipPrefab != null && __instance.m_tooltipPrefab)
        {
            // Any working prefab seen here seeds the cache for widgets that lack one.
            if (s_fallbackPrefab == null || !s_fallbackPrefab)
                s_fallbackPrefab = __instance.m_tooltipPrefab;
        }

        return true;
    }

    private static GameObject ResolveLiveTooltipPrefab()
    {
        try
        {
            // The craft button's tooltip is tried first, before the slower scene-wide search.
            if (InventoryGui.instance?.m_craftButton != null)
            {
                UITooltip craftTooltip = InventoryGui.instance.m_craftButton.GetComponent<UITooltip>();
                if (craftTooltip != null && craftTooltip.m_tooltipPrefab != null && craftTooltip.m_tooltipPrefab)
                    return craftTooltip.m_tooltipPrefab;
            }

            foreach (UITooltip existingTooltip in Object.FindObjectsByType<UITooltip>(FindObjectsSortMode.None))
            {
                if (existingTooltip != null && existingTooltip.m_tooltipPrefab != null && existingTooltip.m_tooltipPrefab)
                    return existingTooltip.m_tooltipPrefab;
            }
        }
        catch { }
        return null;
    }
}
