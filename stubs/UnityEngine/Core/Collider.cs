// Stand-in for UnityEngine's Collider and its Sphere, Box, Capsule and Mesh kinds: shapes that Physics tests.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool m_Enabled = true;
        private bool m_IsTrigger;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        /// <summary>
        /// Computed even when the collider is disabled or its GameObject is inactive, whereas Unity
        /// gives an empty box in those cases.
        /// </summary>
        public Bounds bounds
        {
            get { return WorldBounds(); }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            return Closest(position);
        }

        internal virtual Vector3 Closest(Vector3 p)
        {
            return transform.position;
        }

        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal bool IsLive
        {
            get { return m_Enabled && !m_Destroyed && (object)m_GameObject != null && m_GameObject.activeInHierarchy; }
        }

        internal static float MaxAbs(float a, float b, float c)
        {
            return Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
        }

        internal Bounds BoxBounds(Vector3 localCenter, Vector3 localSize)
        {
            Transform t = transform;
            Vector3 h = localSize * 0.5f;
            Bounds b = new Bounds(t.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                b.Encapsulate(t.TransformPoint(localCenter + corner));
            }
            return b;
        }

        internal Vector3 BoxClosest(Vector3 localCenter, Vector3 localSize, Vector3 p)
        {
            Transform t = transform;
            Vector3 h = localSize * 0.5f;
            Vector3 l = t.InverseTransformPoint(p) - localCenter;
            Vector3 c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            if (c == l)
            {
                return p;
            }
            return t.TransformPoint(localCenter + c);
        }
    }

    public class SphereCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return m_Radius * MaxAbs(s.x, s.y, s.z);
            }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(m_Center);
            float r = WorldRadius;
            Vector3 d = p - c;
            if (d.sqrMagnitude <= r * r)
            {
                return p;
            }
            return c + d.normalized * r;
        }

        internal override Bounds WorldBounds()
        {
            float r = WorldRadius;
            return new Bounds(transform.TransformPoint(m_Center), new Vector3(r, r, r) * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center;
        private Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            return BoxClosest(m_Center, m_Size, p);
        }

        internal override Bounds WorldBounds()
        {
            return BoxBounds(m_Center, m_Size);
        }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 m_Center;
        private float m_Radius = 0.5f;
        private float m_Height = 2f;
        private int m_Direction = 1;

        public Vector3 center
        {
            get { return m_Center; }
            set { m_Center = value; }
        }

        public float radius
        {
            get { return m_Radius; }
            set { m_Radius = value; }
        }

        public float height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public int direction
        {
            get { return m_Direction; }
            set { m_Direction = value; }
        }

        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            Vector3 axis = m_Direction == 0 ? Vector3.right : (m_Direction == 2 ? Vector3.forward : Vector3.up);
            float axisScale = Math.Abs(m_Direction == 0 ? s.x : (m_Direction == 2 ? s.z : s.y));
            float radialScale = m_Direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : (m_Direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z)));
            r = m_Radius * radialScale;
            float half = Math.Max(0f, m_Height * axisScale * 0.5f - r);
            Vector3 c = t.TransformPoint(m_Center);
            Vector3 w = t.rotation * axis;
            a = c + w * half;
            b = c - w * half;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = Physics.ClosestOnSegment(a, b, p);
            Vector3 d = p - s;
            if (d.sqrMagnitude <= r * r)
            {
                return p;
            }
            return s + d.normalized * r;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 e = new Vector3(r, r, r);
            Bounds bounds = new Bounds(a, e * 2f);
            bounds.Encapsulate(new Bounds(b, e * 2f));
            return bounds;
        }
    }

    /// <summary>
    /// The mesh is ignored here: closest points and bounds treat m_LocalBounds, a unit box at the
    /// local origin unless it is set, as a box, and convex changes nothing, whereas Unity uses the
    /// assigned mesh's shape.
    /// </summary>
    public sealed class MeshCollider : Collider
    {
        internal Bounds m_LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        private bool m_Convex;

        public bool convex
        {
            get { return m_Convex; }
            set { m_Convex = value; }
        }

        internal override Vector3 Closest(Vector3 p)
        {
            return BoxClosest(m_LocalBounds.center, m_LocalBounds.size, p);
        }

        internal override Bounds WorldBounds()
        {
            return BoxBounds(m_LocalBounds.center, m_LocalBounds.size);
        }
    }
}
