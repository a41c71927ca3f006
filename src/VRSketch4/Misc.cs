using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Small helpers, and extension methods on framework and engine types
    public static class Misc
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }

        // removes and returns the last item: the list used as a stack
        public static T Pop<T>(this List<T> list)
        {
            int last = list.Count - 1;
            T item = list[last];
            list.RemoveAt(last);
            return item;
        }

        public static Color CustomizeAlpha(this Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }

        // the point of the segment a-b closest to 'point'
        public static Vector3 ProjectOnSegment(this Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float length2 = ab.sqrMagnitude;
            if (length2 == 0f)
                return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / length2);
        }

        // true if the matrix mirrors: its 3x3 part has a negative determinant
        public static bool NegativeDet(this Matrix4x4 m)
        {
            var c0 = new Vector3(m.m00, m.m10, m.m20);
            var c1 = new Vector3(m.m01, m.m11, m.m21);
            var c2 = new Vector3(m.m02, m.m12, m.m22);
            return Vector3.Dot(c0, Vector3.Cross(c1, c2)) < 0f;
        }

        public static bool NegativeDet(this Matrix4x4d m)
        {
            return Vector3d.Dot(m.Sideways(), Vector3d.Cross(m.Upwards(), m.Forward())) < 0.0;
        }
    }
}
