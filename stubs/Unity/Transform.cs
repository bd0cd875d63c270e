// Stand-in for Unity's Transform and RectTransform: parents, children in sibling order, and the
// rectangle geometry the UI code reads (rect, corners, points between spaces). No rotation.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Positions compose by scaling a point by localScale, adding the transform's origin, and
    /// repeating up the parent chain. A RectTransform's origin and rect come from its parent's
    /// rect, anchors, pivot and sizeDelta, and a parent that is not a RectTransform counts as an
    /// empty rect at zero.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        internal void Fresh()
        {
            m_parent = null;
            m_children = new List<Transform>();
        }

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Vector3 forward => new Vector3(0f, 0f, 1f);

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, unlike Unity, which by default
        /// adjusts the local position so the world position stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (gameObject.activeInHierarchy) gameObject.Awaken();
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.m_children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Mathf.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == other) return true;
            return false;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        // Where this transform's origin lies in its parent's space.
        internal virtual Vector3 Origin => localPosition;

        public Vector3 position
        {
            get => m_parent == null ? Origin : m_parent.TransformPoint(Origin);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = Origin + Vector3.Scale(point, localScale);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (m_parent == null ? point : m_parent.InverseTransformPoint(point)) - Origin;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        private Rect ParentRect => m_parent is RectTransform rt ? rt.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        internal override Vector3 Origin
        {
            get
            {
                Rect p = ParentRect;
                float x = p.xMin + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x);
                float y = p.yMin + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y);
                return new Vector3(x + anchoredPosition.x, y + anchoredPosition.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
