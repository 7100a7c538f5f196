// Stand-in for UnityEngine's Matrix4x4: a 4x4 transform matrix (GUI.matrix), with TRS and products.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = default(Matrix4x4);
                m.m00 = m.m11 = m.m22 = m.m33 = 1f;
                return m;
            }
        }

        public float this[int row, int column]
        {
            get { return Get(row + column * 4); }
            set { Set(row + column * 4, value); }
        }

        private float Get(int i)
        {
            switch (i)
            {
                case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                // Any index outside 0 to 15 reaches the default case, so it reads m33 here, and
                // Set writes m33. Unity's Matrix4x4 indexer throws IndexOutOfRangeException for
                // such an index.
                case 12: return m03; case 13: return m13; case 14: return m23; default: return m33;
            }
        }

        private void Set(int i, float v)
        {
            switch (i)
            {
                case 0: m00 = v; break; case 1: m10 = v; break; case 2: m20 = v; break; case 3: m30 = v; break;
                case 4: m01 = v; break; case 5: m11 = v; break; case 6: m21 = v; break; case 7: m31 = v; break;
                case 8: m02 = v; break; case 9: m12 = v; break; case 10: m22 = v; break; case 11: m32 = v; break;
                case 12: m03 = v; break; case 13: m13 = v; break; case 14: m23 = v; break; default: m33 = v; break;
            }
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f);
            Vector3 y = q * new Vector3(0f, s.y, 0f);
            Vector3 z = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m = identity;
            m.m00 = x.x; m.m10 = x.y; m.m20 = x.z;
            m.m01 = y.x; m.m11 = y.y; m.m21 = y.z;
            m.m02 = z.x; m.m12 = z.y; m.m22 = z.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            Matrix4x4 r = default(Matrix4x4);
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += lhs[row, k] * rhs[k, col];
                    }
                    r[row, col] = sum;
                }
            }
            return r;
        }
    }
}
