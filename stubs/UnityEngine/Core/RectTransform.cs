// Stand-in for UnityEngine's RectTransform: a Transform laid out by anchors, pivot, size and anchored position.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_AnchoredPosition;
        private float m_Z;

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set { m_AnchorMin = value; }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set { m_AnchorMax = value; }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set { m_Pivot = value; }
        }

        public Vector2 sizeDelta
        {
            get { return m_SizeDelta; }
            set { m_SizeDelta = value; }
        }

        public Vector2 anchoredPosition
        {
            get { return m_AnchoredPosition; }
            set { m_AnchoredPosition = value; }
        }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta = m_SizeDelta - offset;
                m_AnchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta = m_SizeDelta + offset;
                m_AnchoredPosition = m_AnchoredPosition + Vector2.Scale(offset, m_Pivot);
            }
        }

        public Rect rect
        {
            get
            {
                if (IsScreenRoot)
                {
                    return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height);
                }
                Rect p = ParentRect;
                float w = (m_AnchorMax.x - m_AnchorMin.x) * p.width + m_SizeDelta.x;
                float h = (m_AnchorMax.y - m_AnchorMin.y) * p.height + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        private bool IsScreenRoot
        {
            get
            {
                if ((object)m_Parent != null || (object)m_GameObject == null)
                {
                    return false;
                }
                foreach (Component c in m_GameObject.m_Components)
                {
                    if (c.DrivesScreenRect)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private Rect ParentRect
        {
            get
            {
                RectTransform p = m_Parent as RectTransform;
                return (object)p == null ? new Rect(0f, 0f, 0f, 0f) : p.rect;
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect;
                float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
                float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
                return new Vector2(p.x + ax * p.width, p.y + ay * p.height);
            }
        }

        internal override Vector3 LocalPos
        {
            get
            {
                if (IsScreenRoot)
                {
                    return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, m_Z);
                }
                Vector2 r = AnchorReference;
                return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_Z);
            }
            set
            {
                m_Z = value.z;
                if (!IsScreenRoot)
                {
                    Vector2 r = AnchorReference;
                    m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
                }
            }
        }

        internal void CopyFrom(RectTransform other)
        {
            m_AnchorMin = other.m_AnchorMin;
            m_AnchorMax = other.m_AnchorMax;
            m_Pivot = other.m_Pivot;
            m_SizeDelta = other.m_SizeDelta;
            m_AnchoredPosition = other.m_AnchoredPosition;
            m_Z = other.m_Z;
        }
    }
}
