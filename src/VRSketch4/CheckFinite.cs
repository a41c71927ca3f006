/*
 * IsFinite overloads test each component of a value for NaN and infinity, with the double overload
 * as the base that the vector and matrix overloads build on; each Check overload throws an
 * ArithmeticException naming the value when its test fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Guards against NaN or infinite values before they reach meshes, transforms or the network.
    public static class CheckFinite
    {
        public static bool IsFinite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        public static bool IsFinite(Vector2 v) => IsFinite(v.x) && IsFinite(v.y);
        public static bool IsFinite(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        public static bool IsFinite(Vector3d v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);

        public static bool IsFinite(Matrix4x4 m)
        {
            // Visits all 16 entries in row-major order: i / 4 is the row and i % 4 the column, so
            // i = 6 reads m[1, 2].
            for (int i = 0; i < 16; i++)
                if (!IsFinite(m[i / 4, i % 4]))
                    return false;
            return true;
        }

        static void Fail(object value)
        {
            throw new ArithmeticException("value is not finite: " + value);
        }

        public static void Check(double x)
        {
            if (!IsFinite(x))
                Fail(x);
        }

        public static void Check(Vector2 v)
        {
            if (!IsFinite(v))
                Fail(v);
        }

        public static void Check(Vector3 v)
        {
            if (!IsFinite(v))
                Fail(v);
        }

        public static void Check(IEnumerable<Vector2> list)
        {
            // Throws at the first non-finite element, so later elements are not examined; an empty
            // sequence passes.
            foreach (var v in list)
                Check(v);
        }
    }
}
