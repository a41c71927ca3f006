// Plain stand-in for the Unity engine: colliders and Physics queries, by brute force over the enabled colliders of the active objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        static IEnumerable<Collider> Colliders(int layerMask) =>
            GameObject.all.Where(g => g.activeInHierarchy && ((1 << g.layer) & layerMask) != 0)
                .SelectMany(g => g.comps.OfType<Collider>()).Where(c => c.enabled).ToArray();

        /// <summary>
        /// queryTriggerInteraction is ignored here, because these colliders have no trigger flag.
        /// In Unity it decides whether trigger colliders are hit.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Colliders(layerMask))
                if (c.Hit(ray, maxDistance, out var h)) { maxDistance = h.distance; hitInfo = h; any = true; }
            return any;
        }

        /// <summary>
        /// queryTriggerInteraction is ignored here as well, so no colliders are told apart as
        /// triggers. Unity uses it to include or skip trigger colliders.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Vector3 ClosestPoint(Vector3 position) => position;
        internal virtual bool Hit(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c;
            float r = WorldRadius;
            return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
        }

        // A ray that starts inside the sphere does not hit it, as in Unity.
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center), oc = ray.origin - c;
            float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (q < 0 || disc < 0) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t < 0 || t > maxDistance) return false;
            var p = ray.origin + ray.direction * t;
            hit = new RaycastHit { point = p, normal = (p - c).normalized, distance = t, collider = this };
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        IEnumerable<(Vector3, Vector3, Vector3)> Triangles()
        {
            if (sharedMesh == null) yield break;
            var m = transform.localToWorldMatrix;
            var v = sharedMesh.vertices.Select(m.MultiplyPoint).ToArray();
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
                if (sharedMesh.GetTopology(s) == MeshTopology.Triangles)
                {
                    var idx = sharedMesh.GetIndices(s);
                    for (int i = 0; i + 2 < idx.Length; i += 3) yield return (v[idx[i]], v[idx[i + 1]], v[idx[i + 2]]);
                }
        }

        // Front faces only (clockwise seen from the front), as Unity's default.
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var (a, b, c) in Triangles())
            {
                var n = Vector3.Cross(b - a, c - a);
                float dn = Vector3.Dot(ray.direction, n);
                if (dn >= 0) continue;
                float t = Vector3.Dot(a - ray.origin, n) / dn;
                if (t < 0 || t > maxDistance) continue;
                var p = ray.origin + ray.direction * t;
                if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) < 0 || Vector3.Dot(Vector3.Cross(c - b, p - b), n) < 0 ||
                    Vector3.Dot(Vector3.Cross(a - c, p - c), n) < 0) continue;
                hit = new RaycastHit { point = p, normal = n.normalized, distance = t, collider = this };
                maxDistance = t;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// A position inside a closed mesh still gives the nearest surface point here. Unity's
        /// ClosestPoint returns the position itself when it lies inside a (convex) collider.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 best = p;
            float bd = float.PositiveInfinity;
            foreach (var (a, b, c) in Triangles())
            {
                var q = OnTriangle(p, a, b, c);
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }

        // Closest point of triangle abc to p (Ericson, Real-Time Collision Detection, 5.1.5).
        static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1 / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }
}
