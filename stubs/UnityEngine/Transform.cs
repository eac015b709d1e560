// Stand-in for the Unity engine (UnityEngine.dll): the transform hierarchy (local and world position, rotation and scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_lp, m_ls = Vector3.one;
        internal Quaternion m_lr = Quaternion.identity;
        [System.NonSerialized] internal Transform m_parent;
        [System.NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Quaternion localRotation { get => m_lr; set => m_lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }

        public Vector3 position
        {
            get => m_parent == null ? m_lp : m_parent.TransformPoint(m_lp);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_lr : m_parent.rotation * m_lr;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => m_parent == null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x == 0 ? 0 : a.x / s.x, s.y == 0 ? 0 : a.y / s.y, s.z == 0 ? 0 : a.z / s.z);
        public Vector3 TransformPoint(Vector3 position)
        {
            var p = m_lp + m_lr * Vector3.Scale(m_ls, position);
            return m_parent == null ? p : m_parent.TransformPoint(p);
        }
        // The box (in world space) around a box given in this transform's space.
        internal Bounds WorldBox(Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_parent != null) position = m_parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(m_lr) * (position - m_lp), m_ls);
        }

        /// <summary>
        /// The parent is read-only here, while Unity also lets it be set; setting it there
        /// reparents the transform and keeps its world position, rotation and scale, as SetParent
        /// with worldPositionStays true does.
        /// </summary>
        public Transform parent => m_parent;
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) { Debug.LogError("Cannot make " + name + " a child of itself or its children."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                localPosition = p == null ? wp : p.InverseTransformPoint(wp);
                localRotation = p == null ? wr : Quaternion.Inverse(p.rotation) * wr;
                localScale = p == null ? ws : Div(ws, p.lossyScale);
            }
            if (!m_go.m_dead) Engine.Refresh(m_go);
        }
        internal void Detach() { m_parent?.m_children.Remove(this); m_parent = null; }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_parent) if (t == parent) return true; return false; }
        // A path of child names separated by '/', from this transform down; inactive children count.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.m_parent; if (t == null) return null; continue; }
                Transform next = null;
                foreach (var c in t.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_lr * q; else rotation = q * rotation;
        }
    }
}
