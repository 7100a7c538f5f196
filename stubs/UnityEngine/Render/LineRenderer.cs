// Stand-in for UnityEngine's LineRenderer and TrailRenderer: points, widths and colours kept, nothing drawn.
using System;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set
            {
                Vector3[] resized = new Vector3[Math.Max(0, value)];
                Array.Copy(positions, resized, Math.Min(positions.Length, resized.Length));
                positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds of the positionCount");
            }
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return positions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
        }

        internal override void ComputeBounds(out Vector3 min, out Vector3 max)
        {
            if (positions.Length == 0)
            {
                base.ComputeBounds(out min, out max);
                return;
            }
            Vector3 first = useWorldSpace ? positions[0] : transform.TransformPoint(positions[0]);
            min = first;
            max = first;
            foreach (Vector3 p in positions)
            {
                Grow(ref min, ref max, useWorldSpace ? p : transform.TransformPoint(p));
            }
            float pad = Math.Max(startWidth, endWidth) * 0.5f;
            Vector3 padding = new Vector3(pad, pad, pad);
            min = min - padding;
            max = max + padding;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float minVertexDistance { get; set; } = 0.1f;

        public int numCapVertices { get; set; }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public bool emitting { get; set; } = true;

        public void Clear()
        {
            // No trail points are recorded by the stand-in, so there is nothing to drop.
        }
    }
}
