// Stand-in for Unity UI's auto layout (UnityEngine.UI): layout groups, LayoutElement, ContentSizeFitter and LayoutRebuilder.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;

        internal RectTransform Rect => (RectTransform)transform;
        internal List<RectTransform> Children => Rect.children.OfType<RectTransform>()
            .Where(c => c.gameObject.activeInHierarchy && !(c.GetComponent<LayoutElement>() is LayoutElement e && e.enabled && e.ignoreLayout)).ToList();
        internal float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        // Where leftover space goes along an axis: 0 start, 0.5 middle, 1 end.
        internal float Align(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
        internal abstract void Sizes(int axis, out float min, out float pref, out float flex);
        internal abstract void Arrange(int axis);

        internal static void Place(RectTransform child, int axis, float pos, float size)
        {
            var p = child.anchoredPosition;
            var s = child.sizeDelta;
            if (axis == 0) { child.anchorMin = new Vector2(0f, child.anchorMin.y); child.anchorMax = new Vector2(0f, child.anchorMax.y); s.x = size; p.x = pos + size * child.pivot.x; }
            else { child.anchorMin = new Vector2(child.anchorMin.x, 1f); child.anchorMax = new Vector2(child.anchorMax.x, 1f); s.y = size; p.y = -pos - size * (1f - child.pivot.y); }
            child.sizeDelta = s;
            child.anchoredPosition = p;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        internal abstract int MainAxis { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        void Child(RectTransform c, int axis, out float min, out float pref, out float flex)
        {
            if (Control(axis)) LayoutUtility.Sizes(c, axis, out min, out pref, out flex);
            else { min = pref = axis == 0 ? c.sizeDelta.x : c.sizeDelta.y; flex = 0f; }
            if (Expand(axis)) flex = Mathf.Max(flex, 1f);
        }

        internal override void Sizes(int axis, out float min, out float pref, out float flex)
        {
            min = pref = flex = 0f;
            var children = Children;
            foreach (var c in children)
            {
                Child(c, axis, out var cmin, out var cpref, out var cflex);
                if (axis == MainAxis) { min += cmin; pref += cpref; flex += cflex; }
                else { min = Mathf.Max(min, cmin); pref = Mathf.Max(pref, cpref); flex = Mathf.Max(flex, cflex); }
            }
            if (axis == MainAxis && children.Count > 1) { min += spacing * (children.Count - 1); pref += spacing * (children.Count - 1); }
            min += Pad(axis);
            pref = Mathf.Max(pref + Pad(axis), min);
        }

        internal override void Arrange(int axis)
        {
            var children = Children;
            float inner = (axis == 0 ? Rect.rect.width : Rect.rect.height) - Pad(axis);
            float start = axis == 0 ? padding.left : padding.top;
            if (axis != MainAxis)
            {
                foreach (var c in children)
                {
                    Child(c, axis, out var min, out var pref, out var flex);
                    float size = Control(axis) ? (flex > 0f ? Mathf.Max(inner, min) : Mathf.Clamp(inner, min, pref)) : pref;
                    LayoutGroup.Place(c, axis, start + (inner - size) * Align(axis), size);
                }
                return;
            }
            Sizes(axis, out var totalMin, out var totalPref, out var totalFlex);
            totalMin -= Pad(axis);
            totalPref -= Pad(axis);
            float t = totalPref > totalMin ? Mathf.Clamp01((inner - totalMin) / (totalPref - totalMin)) : 1f;
            float extra = totalFlex > 0f ? Mathf.Max(0f, inner - totalPref) / totalFlex : 0f;
            float pos = start + (totalFlex > 0f ? 0f : Mathf.Max(0f, inner - totalPref) * Align(axis));
            foreach (var c in children)
            {
                Child(c, axis, out var min, out var pref, out var flex);
                float size = Mathf.Lerp(min, pref, t) + flex * extra;
                LayoutGroup.Place(c, axis, pos, size);
                pos += size + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 1; }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override int MainAxis => 0; }

    /// <summary>
    /// This grid always fills from the upper left, starting at the padding, and ignores
    /// childAlignment. Unity shifts the whole block of cells by childAlignment and also honours a
    /// start corner and start axis.
    /// </summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }

        int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Mathf.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Mathf.Max(1, Mathf.CeilToInt(count / (float)Mathf.Max(1, constraintCount)));
            return Mathf.Max(1, Mathf.FloorToInt((Rect.rect.width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        internal override void Sizes(int axis, out float min, out float pref, out float flex)
        {
            int count = Children.Count;
            int cols = Columns(count);
            // In flexible mode both the min and the preferred width here cover a single column, or
            // none when there are no children. Unity also uses one column for the min width, but
            // its preferred width uses about the square root of the child count in columns, so a
            // fitter on a flexible grid sizes it narrower here.
            int n = axis == 0 ? (constraint == Constraint.Flexible ? Mathf.Min(1, count) : cols) : Mathf.CeilToInt(count / (float)cols);
            float cell = axis == 0 ? cellSize.x : cellSize.y, gap = axis == 0 ? spacing.x : spacing.y;
            min = pref = Pad(axis) + n * cell + Mathf.Max(0, n - 1) * gap;
            flex = 0f;
        }

        internal override void Arrange(int axis)
        {
            var children = Children;
            int cols = Columns(children.Count);
            for (int i = 0; i < children.Count; i++)
            {
                int index = axis == 0 ? i % cols : i / cols;
                float cell = axis == 0 ? cellSize.x : cellSize.y, gap = axis == 0 ? spacing.x : spacing.y;
                LayoutGroup.Place(children[i], axis, (axis == 0 ? padding.left : padding.top) + index * (cell + gap), cell);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            Apply(layoutRoot, 0);
            Apply(layoutRoot, 1);
        }

        // Parents size and place their children before the children lay out their own.
        static void Apply(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var fitter = rt.GetComponent<ContentSizeFitter>();
            var fit = fitter == null || !fitter.enabled ? ContentSizeFitter.FitMode.Unconstrained : axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
            if (fit != ContentSizeFitter.FitMode.Unconstrained)
            {
                LayoutUtility.Sizes(rt, axis, out var min, out var pref, out _);
                rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == ContentSizeFitter.FitMode.MinSize ? min : pref);
            }
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Arrange(axis);
            foreach (var child in rt.children.OfType<RectTransform>().ToArray()) Apply(child, axis);
        }
    }

    internal static class LayoutUtility
    {
        // What a layout group or fitter reads from an element: LayoutElement values override the content's own.
        internal static void Sizes(RectTransform rt, int axis, out float min, out float pref, out float flex)
        {
            min = pref = flex = 0f;
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Sizes(axis, out min, out pref, out flex);
            else if (rt.GetComponent<TMP_Text>() is TMP_Text text && text.enabled) pref = axis == 0 ? text.preferredWidth : text.preferredHeight;
            else if (rt.GetComponent<Image>() is Image image && image.enabled && image.sprite != null)
            {
                var r = image.sprite.rect;
                var b = image.sprite.border;
                bool simple = image.type == Image.Type.Simple || image.type == Image.Type.Filled;
                // Image sizes come straight from the sprite's pixel rect or border here. Unity
                // divides these by the image's pixels per unit, which combines the sprite's pixels
                // per unit, the canvas reference and the image's multiplier, so sizes match Unity
                // only when that ratio is 1.
                pref = axis == 0 ? (simple ? r.width : b.x + b.z) : (simple ? r.height : b.y + b.w);
            }
            var e = rt.GetComponent<LayoutElement>();
            if (e != null && e.enabled)
            {
                float emin = axis == 0 ? e.minWidth : e.minHeight, epref = axis == 0 ? e.preferredWidth : e.preferredHeight, eflex = axis == 0 ? e.flexibleWidth : e.flexibleHeight;
                if (emin >= 0f) min = emin;
                if (epref >= 0f) pref = epref;
                if (eflex >= 0f) flex = eflex;
            }
            pref = Mathf.Max(pref, min);
        }
    }
}
