// Stand-in for UnityEngine's Rigidbody: velocity that the fixed step integrates into the transform (no gravity, no contacts).
namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        private Vector3 m_Velocity;
        private Vector3 m_AngularVelocity;

        public Vector3 velocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        public Vector3 angularVelocity
        {
            get { return m_AngularVelocity; }
            set { m_AngularVelocity = value; }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        /// <summary>
        /// Velocity alone moves it; Unity adds gravity and collisions.
        /// </summary>
        internal void Integrate(float dt)
        {
            Transform t = transform;
            if (m_Velocity.sqrMagnitude > 0f)
            {
                t.position = t.position + m_Velocity * dt;
            }
            float w = m_AngularVelocity.magnitude;
            if (w > 0f)
            {
                t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, m_AngularVelocity) * t.rotation;
            }
        }
    }
}
