// Plain stand-in for the Unity engine: Matrix4x4.
using System.Runtime.CompilerServices;
using N = System.Numerics.Matrix4x4;

namespace UnityEngine
{
    /// <summary>
    /// Stores sixteen floats column by column and hands inversion and products to System.Numerics,
    /// converting by row and column on the way in and out.
    /// </summary>
    public struct Matrix4x4
    {
        // Column-major storage: mRC is row R, column C.
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        /// <summary>
        /// Unity throws IndexOutOfRangeException for a row or column outside 0 to 3; this stub does
        /// no check and reaches memory past the struct.
        /// </summary>
        public float this[int row, int col]
        {
            get => Unsafe.Add(ref m00, row + col * 4);
            set => Unsafe.Add(ref m00, row + col * 4) = value;
        }

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { m00 = s.x, m11 = s.y, m22 = s.z, m33 = 1 };

        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0, 0), c1 = q * new Vector3(0, s.y, 0), c2 = q * new Vector3(0, 0, s.z);
            var m = new Matrix4x4 { m33 = 1 };
            m.SetColumn(0, c0); m.SetColumn(1, c1); m.SetColumn(2, c2);
            m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
            return m;
        }

        public void SetTRS(Vector3 p, Quaternion q, Vector3 s) => this = TRS(p, q, s);

        public void SetColumn(int i, Vector4 c) { this[0, i] = c.x; this[1, i] = c.y; this[2, i] = c.z; this[3, i] = c.w; }

        N ToN() => new N(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        static Matrix4x4 FromN(N n) => new Matrix4x4
        {
            m00 = n.M11, m01 = n.M12, m02 = n.M13, m03 = n.M14, m10 = n.M21, m11 = n.M22, m12 = n.M23, m13 = n.M24,
            m20 = n.M31, m21 = n.M32, m22 = n.M33, m23 = n.M34, m30 = n.M41, m31 = n.M42, m32 = n.M43, m33 = n.M44,
        };

        public static Matrix4x4 Inverse(Matrix4x4 m) => N.Invert(m.ToN(), out N r) ? FromN(r) : default;
        public Matrix4x4 inverse => Inverse(this);

        public Vector3 lossyScale
        {
            get
            {
                Vector3 c0 = new Vector3(m00, m10, m20), c1 = new Vector3(m01, m11, m21), c2 = new Vector3(m02, m12, m22);
                float sx = Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0 ? -c0.magnitude : c0.magnitude;
                return new Vector3(sx, c1.magnitude, c2.magnitude);
            }
        }

        public Vector3 MultiplyPoint(Vector3 v)
        {
            float w = m30 * v.x + m31 * v.y + m32 * v.z + m33;
            return MultiplyPoint3x4(v) / w;
        }

        public Vector3 MultiplyPoint3x4(Vector3 v) => MultiplyVector(v) + new Vector3(m03, m13, m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => FromN(a.ToN() * b.ToN());
    }
}
