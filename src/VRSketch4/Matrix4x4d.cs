/*
 * A double-precision 4x4 transform with conversions to and from Unity's float Matrix4x4. Every
 * element access goes through an indexer that offsets from m00 by row*4+column. Multiplication,
 * Inverse, equality and the conversions therefore all depend on the sixteen fields being declared
 * in row order. Columns 0 to 2 are the axes and column 3 is the translation. The Extract methods
 * split these into Transform values, and Orthogonalized squares up the axes. Being a struct, a
 * matrix passed by value is a copy, which lets Inverse reduce its parameter in place.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VRSketch4
{
    // Double-precision 4x4 matrix, fields named like UnityEngine.Matrix4x4 (mRC = row R, column C).
    [Serializable]
    public struct Matrix4x4d : IEquatable<Matrix4x4d>
    {
        public double m00, m01, m02, m03;
        public double m10, m11, m12, m13;
        public double m20, m21, m22, m23;
        public double m30, m31, m32, m33;

        /// <summary>
        /// All other fields are zero: no translation, and a bottom row of (0,0,0,1).
        /// </summary>
        public static Matrix4x4d identity => new Matrix4x4d { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        // the fields are in row-major order and sequential in memory
        public double this[int row, int column]
        {
            // Reads the double that lies Index(row, column) places after m00. For example, [1,2]
            // gives offset 6, which is m12.
            get => Unsafe.Add(ref m00, Index(row, column));
            set => Unsafe.Add(ref m00, Index(row, column)) = value;
        }

        static int Index(int row, int column)
        {
            // Casting to uint turns a negative index into a huge one, so a single comparison
            // rejects values below 0 and above 3 before Unsafe.Add could reach outside the struct.
            if ((uint)row > 3 || (uint)column > 3)
                throw new IndexOutOfRangeException("Matrix4x4d index");
            return row * 4 + column;
        }

        /// <summary>
        /// Takes rows 0 to 2 only; the bottom row is not part of an axis.
        /// </summary>
        Vector3d Column(int c) => new Vector3d(this[0, c], this[1, c], this[2, c]);

        void SetColumn(int c, Vector3d v)
        {
            this[0, c] = v.x;
            this[1, c] = v.y;
            this[2, c] = v.z;
        }

        public Vector3d Sideways() => Column(0);
        public Vector3d Upwards() => Column(1);
        public Vector3d Forward() => Column(2);

        // position, rotation and scale for a Transform
        public Vector3 ExtractPosition() => Column(3);

        public Vector3 ExtractScale()
        {
            double sx = Column(0).magnitude;
            // For example, diag(-2,1,1) has axis lengths 2, 1, 1 and a determinant of -2, so the
            // scale is (-2,1,1). ExtractRotation gives identity, and the two together rebuild the
            // original matrix.
            if (Determinant3x3() < 0)
                sx = -sx;    // a mirroring goes into the x scale, the rotation stays proper
            return new Vector3d(sx, Column(1).magnitude, Column(2).magnitude);
        }

        public Quaternion ExtractRotation()
        {
            // Only the z and y axes are used; the x axis of the rotation is implied by them, so a
            // mirroring must come from ExtractScale.
            return Quaternion.LookRotation(Column(2), Column(1));
        }

        // root mean square of the lengths of the three axes: 1 for a rotation, s for a scaling by s
        public double RoughScaleSqrt3()
        {
            // A uniform scale by 2 has squared axis lengths 4, 4, 4; their mean is 4, and the
            // square root is 2.
            return Math.Sqrt((Column(0).sqrMagnitude + Column(1).sqrMagnitude + Column(2).sqrMagnitude) / 3);
        }

        double Determinant3x3()
        {
            // The triple product of the three axes equals the determinant of the upper-left 3x3.
            return Vector3d.Dot(Column(0), Vector3d.Cross(Column(1), Column(2)));
        }

        public Vector3d MultiplyPoint(Vector3d p)
        {
            double px = m00 * p.x + m01 * p.y + m02 * p.z + m03;
            double py = m10 * p.x + m11 * p.y + m12 * p.z + m13;
            double pz = m20 * p.x + m21 * p.y + m22 * p.z + m23;
            double w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
            // For an affine matrix w is exactly 1 and the division is skipped; otherwise this is a
            // perspective divide.
            return w == 1 ? new Vector3d(px, py, pz) : new Vector3d(px / w, py / w, pz / w);
        }

        public Vector3d MultiplyVector(Vector3d v)
        {
            // Ignores the translation and the bottom row, as suits a direction.
            return new Vector3d(m00 * v.x + m01 * v.y + m02 * v.z,
                                m10 * v.x + m11 * v.y + m12 * v.z,
                                m20 * v.x + m21 * v.y + m22 * v.z);
        }

        public static Matrix4x4d operator *(Matrix4x4d a, Matrix4x4d b)
        {
            var r = new Matrix4x4d();
            // r starts as the zero matrix and each element is row i of a times column j of b.
            // MultiplyPoint on a*b therefore applies b first, then a.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix, like Unity
        public static Matrix4x4d Inverse(Matrix4x4d m)
        {
            // m is reduced to identity by row operations, and the same operations applied to inv
            // turn identity into the inverse.
            var inv = identity;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                // Partial pivoting picks the row with the largest absolute value in this column,
                // at or below the diagonal, to limit rounding error.
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col]))
                        pivot = row;
                if (Math.Abs(m[pivot, col]) < 1e-300)
                    return new Matrix4x4d();
                for (int k = 0; k < 4; k++)
                {
                    // Swaps whole rows in both matrices so they stay in step.
                    double t = m[col, k]; m[col, k] = m[pivot, k]; m[pivot, k] = t;
                    t = inv[col, k]; inv[col, k] = inv[pivot, k]; inv[pivot, k] = t;
                }
                double scale = 1.0 / m[col, col];
                for (int k = 0; k < 4; k++)
                {
                    m[col, k] *= scale;
                    inv[col, k] *= scale;
                }
                for (int row = 0; row < 4; row++)
                {
                    // Clears this column in every other row, above as well as below, so no back
                    // substitution is needed.
                    double f = m[row, col];
                    if (row == col || f == 0)
                        continue;
                    for (int k = 0; k < 4; k++)
                    {
                        m[row, k] -= f * m[col, k];
                        inv[row, k] -= f * inv[col, k];
                    }
                }
            }
            return inv;
        }

        // the matrix whose columns are the three given axes, without translation
        public static Matrix4x4d GetMatrixFrom3x3(Vector3d x_axis, Vector3d y_axis, Vector3d z_axis)
        {
            // Starting from identity gives a zero translation and a (0,0,0,1) bottom row.
            var m = identity;
            m.SetColumn(0, x_axis);
            m.SetColumn(1, y_axis);
            m.SetColumn(2, z_axis);
            return m;
        }

        // scales each axis by 'scale', then translates by 'translation'
        public static Matrix4x4d GetTranslationScalingMatrix(Vector3d translation, Vector3d scale)
        {
            // For example, translation (1,2,3) and scale (2,2,2) map the point (1,0,0) to (3,2,3).
            var m = identity;
            m.m00 = scale.x;
            m.m11 = scale.y;
            m.m22 = scale.z;
            m.SetColumn(3, translation);
            return m;
        }

        // Gram-Schmidt on the three axes, keeping the translation and each axis' length.
        // Degenerate axes are replaced by unit vectors orthogonal to the others.
        public static Matrix4x4d Orthogonalized(Matrix4x4d m)
        {
            Vector3d[] axes = { m.Column(0), m.Column(1), m.Column(2) };
            var result = identity;
            result.SetColumn(3, m.Column(3));
            var done = new Vector3d[3];
            for (int i = 0; i < 3; i++)
            {
                double length = axes[i].magnitude;
                Vector3d v = axes[i];
                // done holds the earlier axes as unit vectors, so this removes v's components
                // along each of them.
                for (int j = 0; j < i; j++)
                    v -= done[j] * Vector3d.Dot(v, done[j]);
                // The test is relative to the axis length. For a zero axis the Math.Max floor
                // keeps the threshold above zero, so 0 < threshold marks the axis degenerate.
                if (v.magnitude < 1e-9 * Math.Max(length, 1e-300))
                {
                    // pick any direction orthogonal to the previous ones
                    v = i == 0 ? Vector3d.right
                      : i == 1 ? Vector3d.Cross(done[0], Math.Abs(done[0].y) < 0.9 ? Vector3d.up : Vector3d.right)
                      : Vector3d.Cross(done[0], done[1]);
                    // A zero-length axis gets length 1, so the result keeps three independent
                    // axes.
                    if (length < 1e-300)
                        length = 1;
                }
                done[i] = v.normalized;
                result.SetColumn(i, done[i] * length);
            }
            return result;
        }

        public static bool operator ==(Matrix4x4d a, Matrix4x4d b)
        {
            // Exact comparison of all sixteen elements, with no tolerance.
            for (int i = 0; i < 16; i++)
                if (a[i / 4, i % 4] != b[i / 4, i % 4])
                    return false;
            return true;
        }
        public static bool operator !=(Matrix4x4d a, Matrix4x4d b) => !(a == b);

        public bool Equals(Matrix4x4d other) => this == other;
        public override bool Equals(object obj) => obj is Matrix4x4d && this == (Matrix4x4d)obj;
        public override int GetHashCode() => HashCode.Combine(m00, m11, m22, m03, m13, m23, m01, m12);

        /// <summary>
        /// Copies the elements one by one through both indexers.
        /// </summary>
        public static explicit operator Matrix4x4d(Matrix4x4 m)
        {
            var r = new Matrix4x4d();
            for (int i = 0; i < 16; i++)
                r[i / 4, i % 4] = m[i / 4, i % 4];
            return r;
        }

        /// <summary>
        /// Each element is narrowed to float, so precision is lost.
        /// </summary>
        public static implicit operator Matrix4x4(Matrix4x4d m)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 16; i++)
                r[i / 4, i % 4] = (float)m[i / 4, i % 4];
            return r;
        }
    }
}
