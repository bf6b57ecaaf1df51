// Stand-in for Unity's Transform and RectTransform (UnityEngine.CoreModule): hierarchy, positions and rect data, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform? parentT;
        Vector3 localPos;

        public Transform parent { get => parentT!; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        /// <summary>
        /// Here the world position is only the sum of the local positions up the chain. Unity also
        /// applies each parent's rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT == null ? value : value - parentT.position;
        }
        /// <summary>
        /// Rotation is a plain stored value here, and no parent's rotation is combined into it as
        /// Unity does.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform? parent) => SetParent(parent, true);
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            if (parent is not null && parent.destroyed) parent = null;
            var world = position;
            bool wasActive = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (gameObject.activeSelf && wasActive != gameObject.activeInHierarchy) Runtime.Propagate(gameObject, !wasActive);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform? next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null!;
                t = next;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                var p = ParentRect;
                var size = Vector2.Scale(new Vector2(p.width, p.height), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var p = ParentRect;
                var anchor = new Vector2(p.xMin, p.yMin) + Vector2.Scale(new Vector2(p.width, p.height), anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
                var pos = anchor + anchoredPosition;
                return new Vector3(pos.x, pos.y, z);
            }
            set
            {
                var cur = localPosition;
                anchoredPosition += new Vector2(value.x - cur.x, value.y - cur.y);
                z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var p = ParentRect;
            var s = sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - p.width * (anchorMax.x - anchorMin.x);
            else s.y = size - p.height * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        /// <summary>
        /// Corners are the rect offset by position here, with rotation and scale ignored, unlike
        /// Unity, which maps each corner through the full local-to-world transform.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var o = position;
            fourCornersArray[0] = o + new Vector3(r.xMin, r.yMin, 0);
            fourCornersArray[1] = o + new Vector3(r.xMin, r.yMax, 0);
            fourCornersArray[2] = o + new Vector3(r.xMax, r.yMax, 0);
            fourCornersArray[3] = o + new Vector3(r.xMax, r.yMin, 0);
        }
    }
}
