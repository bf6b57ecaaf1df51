/*
 * When a config switch is on, forces a layout pass on a UI subtree and walks every active
 * RectTransform under it. It collects warnings for near-zero sizes, truncated TextMeshPro text and
 * overlapping children of layout-group parents. It then logs them as a single warning, listing at
 * most 25. Apart from forcing layout and text mesh updates, it changes nothing in the hierarchy.
 */
#nullable disable
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingLib.Configuration;

namespace VikingLib.UI.Hub.Rendering;

public static class RuntimeLayoutValidator
{
    /// <summary>
    /// Reused buffers for GetWorldCorners, so the pairwise loop does not allocate a new array per
    /// child.
    /// </summary>
    private static readonly Vector3[] CornersA = new Vector3[4];
    private static readonly Vector3[] CornersB = new Vector3[4];

    public static void ValidateIfEnabled(RectTransform root, string scopeLabel)
    {
        // A missing config entry counts as disabled.
        if (root == null || ModConfig.EnableLayoutValidator == null || !ModConfig.EnableLayoutValidator.Value)
            return;

        // Forcing the canvas update and rebuilding the root first makes the rect sizes reflect the
        // current layout rather than the last computed one.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(root);

        var warnings = new List<string>();
        InspectNode(root, warnings);
        if (warnings.Count <= 0)
            return;

        var sb = new StringBuilder();
        sb.AppendLine($"[RuntimeLayoutValidator] {warnings.Count} layout issue(s) detected in '{scopeLabel}':");
        // With 30 warnings, 25 are listed, followed by "... and 5 more."
        var maxLines = Mathf.Min(warnings.Count, 25);
        for (var i = 0; i < maxLines; i++)
            sb.AppendLine($"  - {warnings[i]}");
        if (warnings.Count > maxLines)
            sb.AppendLine($"  ... and {warnings.Count - maxLines} more.");

        VikingLibPlugin.Log?.LogWarning(sb.ToString().TrimEnd());
    }

    private static void InspectNode(RectTransform rt, List<string> warnings)
    {
        // An inactive node is skipped together with its whole subtree.
        if (rt == null || !rt.gameObject.activeInHierarchy)
            return;

        var rect = rt.rect;
        // Either dimension at or below 0.5 units counts as zero-size. Nodes named like TextMeshPro
        // input field parts are exempt.
        if (rect.width <= 0.5f || rect.height <= 0.5f)
        {
            if (!IsIgnoredZeroSizeNode(rt.name))
                warnings.Add($"ZeroSize ({rect.width:F1}x{rect.height:F1}) at {GetPath(rt)}");
        }

        var tmp = rt.GetComponent<TMP_Text>();
        if (tmp != null && tmp.enabled && !string.IsNullOrEmpty(tmp.text))
        {
            // Regenerates the text mesh, so isTextTruncated reflects the current text and rect.
            tmp.ForceMeshUpdate();
            if (tmp.isTextTruncated)
            {
                var preview = tmp.text.Length > 36 ? tmp.text[..36] + "..." : tmp.text;
                warnings.Add($"TextTruncated at {GetPath(rt)}: \"{preview}\"");
            }
        }

        var hasLayoutGroup = rt.GetComponent<LayoutGroup>() != null;
        // Overlap checks run only for a parent with a LayoutGroup and at least two children.
        if (hasLayoutGroup && rt.childCount > 1)
            CheckSiblingOverlaps(rt, warnings);

        for (var i = 0; i < rt.childCount; i++)
        {
            if (rt.GetChild(i) is RectTransform child)
                InspectNode(child, warnings);
        }
    }

    private static void CheckSiblingOverlaps(RectTransform parent, List<string> warnings)
    {
        var childCount = parent.childCount;
        for (var i = 0; i < childCount; i++)
        {
            // activeSelf is enough here, because the parent was already found active in the
            // hierarchy.
            if (parent.GetChild(i) is not RectTransform a || !a.gameObject.activeSelf)
                continue;

            var aLayout = a.GetComponent<LayoutElement>();
            if (aLayout != null && aLayout.ignoreLayout)
                continue;
            if (a.rect.width <= 0.5f || a.rect.height <= 0.5f)
                continue;

            a.GetWorldCorners(CornersA);
            var aRect = WorldCornersToRect(CornersA);

            // Starting at i+1 checks each unordered pair once.
            for (var j = i + 1; j < childCount; j++)
            {
                if (parent.GetChild(j) is not RectTransform b || !b.gameObject.activeSelf)
                    continue;

                var bLayout = b.GetComponent<LayoutElement>();
                if (bLayout != null && bLayout.ignoreLayout)
                    continue;
                if (b.rect.width <= 0.5f || b.rect.height <= 0.5f)
                    continue;

                b.GetWorldCorners(CornersB);
                var bRect = WorldCornersToRect(CornersB);

                var overlapX = Mathf.Min(aRect.xMax, bRect.xMax) - Mathf.Max(aRect.xMin, bRect.xMin);
                var overlapY = Mathf.Min(aRect.yMax, bRect.yMax) - Mathf.Max(aRect.yMin, bRect.yMin);
                // Overlap must exceed 1 unit on both axes. Children spanning x 0 to 100 and x 99.5
                // to 200 overlap by only 0.5, so they are not reported.
                if (overlapX > 1f && overlapY > 1f)
                {
                    warnings.Add(
                        $"SiblingOverlap ({overlapX:F1}x{overlapY:F1}) between '{a.name}' and '{b.name}' under {GetPath(parent)}");
                }
            }
        }
    }

    private static Rect WorldCornersToRect(Vector3[] corners)
    {
        var xMin = corners[0].x;
        var yMin = corners[0].y;
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // give the min and max when the rect is not rotated.
        var xMax = corners[2].x;
        var yMax = corners[2].y;
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    private static bool IsIgnoredZeroSizeNode(string name)
    {
        // Exact, case-sensitive matches on the child names TextMeshPro input fields use.
        return name == "Caret" || name == "Placeholder" || name == "Text Area";
    }

    private static string GetPath(Transform tf)
    {
        var sb = new StringBuilder(tf.name);
        var parent = tf.parent;
        // Prepends at most five ancestors, as in "A/B/C/D/E/Node". Ancestors further up are left
        // out.
        for (var depth = 0; parent != null && depth < 5; depth++, parent = parent.parent)
            sb.Insert(0, parent.name + "/");
        return sb.ToString();
    }
}
