// Stand-in for Unity's Transform: the hierarchy, sibling order and local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        // Root transforms of every scene, in hierarchy order.
        internal static readonly List<Transform> Roots = new List<Transform>();

        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] private bool m_HasChanged = true;
        // Set anew from one counter at every change of this transform or a parent, so that what is
        // computed from the world pose (collider shapes) is kept until the pose changes.
        [NonSerialized] internal int m_Version;
        private static int s_Versions;

        protected Transform() { }

        /// <summary>
        /// This does the same as SetParent(value, true). Unity also logs a warning when this
        /// property sets the parent of a RectTransform, which this stub does not.
        /// </summary>
        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public int childCount => m_Children.Count;

        /// <summary>
        /// A bad index throws the list's ArgumentOutOfRangeException here, unlike Unity, which
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public bool hasChanged { get => m_HasChanged; set => m_HasChanged = value; }

        public Vector3 localPosition { get => GetLocalPosition(); set { SetLocalPosition(value); Changed(); } }

        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;

        internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;

        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; Changed(); } }

        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Changed(); } }

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value.x, value.y, value.z); }

        /// <summary>
        /// This multiplies local scales up the chain and ignores rotation. Unity derives lossyScale
        /// from the world matrix, so the two differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 t = InverseTransformPoint(new Vector3(0f, 0f, 0f));
                Vector3 x = InverseTransformPoint(new Vector3(1f, 0f, 0f)) - t;
                Vector3 y = InverseTransformPoint(new Vector3(0f, 1f, 0f)) - t;
                Vector3 z = InverseTransformPoint(new Vector3(0f, 0f, 1f)) - t;
                Matrix4x4 m = new Matrix4x4();
                m.m00 = x.x; m.m01 = y.x; m.m02 = z.x; m.m03 = t.x;
                m.m10 = x.y; m.m11 = y.y; m.m12 = z.y; m.m13 = t.y;
                m.m20 = x.z; m.m21 = y.z; m.m22 = z.z; m.m23 = t.z;
                m.m33 = 1f;
                return m;
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, position);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_Parent != null) position = m_Parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(m_LocalRotation) * (position - localPosition), m_LocalScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = m_LocalRotation * Vector3.Scale(m_LocalScale, vector);
            return m_Parent == null ? local : m_Parent.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (m_Parent != null) vector = m_Parent.InverseTransformVector(vector);
            return Div(Quaternion.Inverse(m_LocalRotation) * vector, m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = m_LocalRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            CheckAlive();
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError($"Cannot make {name} a child of its own descendant.");
                return;
            }
            GameObject go = m_GameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent == null ? worldScale : Div(worldScale, parent.lossyScale);
            }
            Changed();
            if (go.activeInHierarchy != wasActive) Lifecycle.RefreshHierarchy(go);
        }

        // Moves this transform under parent (null: a root of its scene) keeping its local values.
        internal void SetParentRaw(Transform parent)
        {
            ObjectIndex.Structure++;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else Roots.Remove(this);
            m_Parent = parent;
            if (parent == null)
            {
                Roots.Add(this);
                return;
            }
            parent.m_Children.Add(this);
            m_GameObject.SetSceneRecursive(parent.m_GameObject.m_Scene);
        }

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            return Find(parts, 0);
        }

        private Transform Find(string[] parts, int index)
        {
            if (index == parts.Length) return this;
            foreach (Transform child in m_Children)
            {
                if (child.m_GameObject.name != parts[index]) continue;
                Transform found = child.Find(parts, index + 1);
                if (found != null) return found;
            }
            return null;
        }

        public int GetSiblingIndex()
        {
            if (m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            int index = 0;
            foreach (Transform root in Roots)
            {
                if (root == this) return index;
                if (root.m_GameObject.m_Scene == m_GameObject.m_Scene) index++;
            }
            return -1;
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = m_Parent != null ? m_Parent.m_Children : Roots;
            siblings.Remove(this);
            int position = siblings.Count;
            if (m_Parent != null) position = Math.Clamp(index, 0, siblings.Count);
            else
            {
                // Roots of other scenes share the list; the index counts only this scene's roots.
                int seen = 0;
                for (int i = 0; i < siblings.Count; i++)
                {
                    if (siblings[i].m_GameObject.m_Scene != m_GameObject.m_Scene) continue;
                    if (seen++ == Math.Max(index, 0)) { position = i; break; }
                }
            }
            siblings.Insert(position, this);
        }

        // Every scene object, roots in order and each followed by its descendants.
        internal static IEnumerable<GameObject> HierarchyOrder()
        {
            foreach (Transform root in Roots.ToArray())
                foreach (GameObject go in root.Subtree())
                    yield return go;
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return m_GameObject;
            foreach (Transform child in m_Children.ToArray())
                foreach (GameObject go in child.Subtree())
                    yield return go;
        }

        internal void Changed()
        {
            m_HasChanged = true;
            m_Version = ++s_Versions;
            foreach (Transform child in m_Children) child.Changed();
        }

        private static Vector3 Div(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }
}
