/*
 * Double-precision 3D vector with component access, vector algebra and distances from a point to a
 * line or segment. Project is the basis of ProjectOnPlane, which gives DistanceToLine, and
 * DistanceToSegment2 is the basis of IsBetweenPoints. Equality compares the components exactly,
 * and the hash combines the same three values, so equal vectors hash alike.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VRSketch4
{
    // Double-precision model coordinates.  Both conversions with Vector3 are implicit, as the
    // callers pass either kind where the other is expected.  Mixed arithmetic is ambiguous.
    [Serializable]
    public struct Vector3d : IEquatable<Vector3d>
    {
        public double x, y, z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3d zero => new Vector3d(0, 0, 0);
        public static Vector3d one => new Vector3d(1, 1, 1);
        public static Vector3d right => new Vector3d(1, 0, 0);
        public static Vector3d up => new Vector3d(0, 1, 0);

        /// <summary>
        /// Indices 0, 1 and 2 map to x, y and z; any other index throws, for both get and set.
        /// </summary>
        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Vector3d index " + index);
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Vector3d index " + index);
                }
            }
        }

        public double sqrMagnitude => x * x + y * y + z * z;
        public double magnitude => Math.Sqrt(x * x + y * y + z * z);

        public Vector3d normalized
        {
            get
            {
                double mag = magnitude;
                // A length under 1e-12 counts as zero and gives zero instead of a division; for
                // example (1e-13, 0, 0) becomes zero, not a unit vector.
                return mag > 1e-12 ? this / mag : zero;
            }
        }

        public static double Dot(Vector3d a, Vector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3d Cross(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static double Distance(Vector3d a, Vector3d b)
        {
            return (a - b).magnitude;
        }

        // squared distance
        public static double Distance2(Vector3d a, Vector3d b)
        {
            return (a - b).sqrMagnitude;
        }

        public static Vector3d LerpUnclamped(Vector3d a, Vector3d b, double t)
        {
            return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static Vector3d Project(Vector3d vector, Vector3d on_normal)
        {
            double len2 = on_normal.sqrMagnitude;
            // A squared length under 1e-24, which is a length under 1e-12 as in normalized, gives
            // zero instead of dividing by almost zero.
            if (len2 < 1e-24)
                return zero;
            // on_normal need not be unit length. Example: (3, 4, 0) on (2, 0, 0) gives Dot 6 and
            // len2 4, so (2, 0, 0) * 1.5 = (3, 0, 0).
            return on_normal * (Dot(vector, on_normal) / len2);
        }

        public static Vector3d ProjectOnPlane(Vector3d vector, Vector3d plane_normal)
        {
            return vector - Project(vector, plane_normal);
        }

        // distance from this point to the infinite line through p1 and p2
        public double DistanceToLine(Vector3d p1, Vector3d p2)
        {
            // The offset from p1, minus its part along the line, is the perpendicular; when p1
            // equals p2, Project gives zero and this is the distance to p1.
            return ProjectOnPlane(this - p1, p2 - p1).magnitude;
        }

        // squared distance from this point to the segment [p1, p2]
        public double DistanceToSegment2(Vector3d p1, Vector3d p2)
        {
            Vector3d seg = p2 - p1;
            double len2 = seg.sqrMagnitude;
            // t places the nearest point along the line, 0 at p1 and 1 at p2, and a zero-length
            // segment uses p1. Example: point (5, 1, 0), p1 at the origin, p2 (2, 0, 0): t = 10 /
            // 4 = 2.5, clamped to 1, and the squared distance to (2, 0, 0) is 9 + 1 = 10.
            double t = len2 > 0 ? Dot(this - p1, seg) / len2 : 0;
            t = Math.Max(0, Math.Min(1, t));
            return Distance2(this, p1 + seg * t);
        }

        // true if this point is on the segment [p1, p2], ends included, up to 'epsilon'
        public bool IsBetweenPoints(Vector3d p1, Vector3d p2, double epsilon)
        {
            // The squared distance is compared with epsilon squared, so no square root is taken.
            return DistanceToSegment2(p1, p2) <= epsilon * epsilon;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
        public static Vector3d operator *(Vector3d a, double k) => new Vector3d(a.x * k, a.y * k, a.z * k);
        public static Vector3d operator *(double k, Vector3d a) => new Vector3d(a.x * k, a.y * k, a.z * k);
        public static Vector3d operator /(Vector3d a, double k) => new Vector3d(a.x / k, a.y / k, a.z / k);

        // exact comparison: vertices coming from the same data compare equal
        public static bool operator ==(Vector3d a, Vector3d b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d && this == (Vector3d)obj;
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
        /// <summary>
        /// Narrowing to float keeps about seven significant digits, so large coordinates lose their
        /// small detail.
        /// </summary>
        public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

        public override string ToString()
        {
            // The invariant culture keeps a dot as decimal separator on any system locale.
            return string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5})", x, y, z);
        }
    }
}
