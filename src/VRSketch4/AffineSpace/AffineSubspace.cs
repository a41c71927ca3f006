using System;
using System.Collections.Generic;

namespace VRSketch4.AffineSpace
{
    public class EmptyIntersection : Exception
    {
        public EmptyIntersection() : base("the subspaces do not intersect")
        {
        }
    }

    // A point, line, plane or the whole space, where a position is free to move.  Each kind
    // gives a point inside, an orthonormal basis of its directions and one of the directions
    // orthogonal to it; everything else is computed from these three.
    public abstract class AffineSubspace
    {
        public const double EPSILON = 1e-5;        // distances, same as ToolBase.EPSILON
        public const double EPSILON_DIR = 1e-6;    // sine of the angle between unit directions

        internal abstract Vector3d Origin { get; }
        internal abstract Vector3d[] Directions { get; }
        internal abstract Vector3d[] Normals { get; }

        public int Dimension() => Directions.Length;
        public abstract string KindName();
        public virtual string AxisOrPlaneName() => KindName();
        public abstract Plane GrowRandomlyToPlane();

        public Vector3d ProjectPointInside(Vector3d point)
        {
            Vector3d delta = point - Origin;
            foreach (var n in Normals)
                point -= n * Vector3d.Dot(delta, n);
            return point;
        }

        public virtual double AbsoluteDistanceToPoint(Vector3d point)
        {
            return Vector3d.Distance(point, ProjectPointInside(point));
        }

        public bool Contains(Vector3d point)
        {
            return AbsoluteDistanceToPoint(point) < EPSILON;
        }

        public bool Contains(AffineSubspace other)
        {
            if (other.Dimension() > Dimension() || !Contains(other.Origin))
                return false;
            foreach (var d in other.Directions)
                foreach (var n in Normals)
                    if (Math.Abs(Vector3d.Dot(d, n)) > EPSILON_DIR)
                        return false;
            return true;
        }

        // the smallest subspace containing both this subspace and 'point'
        public AffineSubspace UnionPoint(Vector3d point)
        {
            if (Contains(point))
                return this;
            var dirs = new List<Vector3d>(Directions);
            dirs.Add(point - ProjectPointInside(point));
            return Span(Origin, dirs);
        }

        // the subspace through 'point' spanned by the directions orthogonal to this one
        public AffineSubspace Orthogonal(Vector3d point)
        {
            return Span(point, Normals);
        }

        // the orthogonal projection of 'other' into this subspace
        public AffineSubspace ProjectSubspaceInside(AffineSubspace other)
        {
            var dirs = new List<Vector3d>();
            foreach (var d in other.Directions)
            {
                Vector3d p = d;
                foreach (var n in Normals)
                    p -= n * Vector3d.Dot(d, n);
                dirs.Add(p);
            }
            return Span(ProjectPointInside(other.Origin), dirs);
        }

        // the image by 'matrix'; it can lose dimensions if the matrix is singular
        public AffineSubspace Transform(Matrix4x4d matrix)
        {
            var dirs = new List<Vector3d>();
            foreach (var d in Directions)
                dirs.Add(matrix.MultiplyVector(d));
            return Span(matrix.MultiplyPoint(Origin), dirs);
        }

        // The point inside at 'distance' from 'origin' that is closest to 'point', or null if
        // the subspace does not come that close to 'origin'.
        public Vector3d? AdjustAtDistance(Vector3d origin, Vector3d point, double distance)
        {
            Vector3d foot = ProjectPointInside(origin);
            double h = Vector3d.Distance(origin, foot);
            if (Dimension() == 0)
                return Math.Abs(h - distance) < EPSILON ? foot : (Vector3d?)null;
            if (h > distance + EPSILON)
                return null;
            double radius = Math.Sqrt(Math.Max(0, distance * distance - h * h));
            Vector3d towards = ProjectPointInside(point) - foot;
            if (towards.magnitude < 1e-12)
                towards = Directions[0];
            return foot + towards.normalized * radius;
        }

        // Replaces 'subspace' with its intersection with 'other' and returns true, or leaves it
        // unchanged and returns false if they do not meet.
        public static bool TryIntersect(ref AffineSubspace subspace, AffineSubspace other)
        {
            var result = IntersectOrNull(subspace, other);
            if (result == null)
                return false;
            subspace = result;
            return true;
        }

        public AffineSubspace Intersect(AffineSubspace other)
        {
            var result = IntersectOrNull(this, other);
            if (result == null)
                throw new EmptyIntersection();
            return result;
        }

        // Each kind is the set of points p with n.p = c for each of its normals n.  Put the
        // equations of both together, keep the independent ones (orthonormalized), and check
        // that the dependent ones hold at the solution point.
        static AffineSubspace IntersectOrNull(AffineSubspace a, AffineSubspace b)
        {
            if (b.Contains(a))
                return a;
            if (a.Contains(b))
                return b;
            var normals = new List<Vector3d>();
            var values = new List<double>();
            Vector3d solution = Vector3d.zero;
            foreach (var sub in new[] { a, b })
            {
                foreach (var n in sub.Normals)
                {
                    double c = Vector3d.Dot(n, sub.Origin);
                    Vector3d n2 = n;
                    double c2 = c;
                    for (int k = 0; k < normals.Count; k++)
                    {
                        double f = Vector3d.Dot(n2, normals[k]);
                        n2 -= normals[k] * f;
                        c2 -= values[k] * f;
                    }
                    double len = n2.magnitude;
                    if (len < EPSILON_DIR)
                    {
                        if (Math.Abs(c - Vector3d.Dot(n, solution)) > EPSILON)
                            return null;
                        continue;
                    }
                    normals.Add(n2 / len);
                    values.Add(c2 / len);
                    solution += normals[normals.Count - 1] * values[values.Count - 1];
                }
            }
            switch (normals.Count)
            {
                case 0: return WholeSpace.singleton;
                case 1: return new Plane(normals[0], -values[0]);
                case 2: return new Line(solution, Vector3d.Cross(normals[0], normals[1]));
                default: return new SinglePoint(solution);
            }
        }

        // the subspace through 'origin' spanned by 'directions' (not necessarily independent)
        internal static AffineSubspace Span(Vector3d origin, IEnumerable<Vector3d> directions)
        {
            var basis = new List<Vector3d>();
            foreach (var d in directions)
            {
                Vector3d d2 = d;
                foreach (var e in basis)
                    d2 -= e * Vector3d.Dot(d2, e);
                if (d2.magnitude > EPSILON_DIR)
                    basis.Add(d2.normalized);
            }
            switch (basis.Count)
            {
                case 0: return new SinglePoint(origin);
                case 1: return new Line(origin, basis[0]);
                case 2: return Plane.FromPointAndNormal(origin, Vector3d.Cross(basis[0], basis[1]));
                default: return WholeSpace.singleton;
            }
        }

        internal static Vector3d AnyPerpendicular(Vector3d v)
        {
            return Vector3d.Cross(v, Math.Abs(v.normalized.y) < 0.9 ? Vector3d.up : Vector3d.right).normalized;
        }

        // Names of the model axes in SketchUp colours: red = x, green = z, blue = y (up).
        internal static string AxisColor(Vector3d unit_dir)
        {
            if (Vector3d.Cross(unit_dir, Vector3d.right).magnitude < EPSILON_DIR)
                return "red";
            if (Vector3d.Cross(unit_dir, Vector3d.up).magnitude < EPSILON_DIR)
                return "blue";
            if (Vector3d.Cross(unit_dir, new Vector3d(0, 0, 1)).magnitude < EPSILON_DIR)
                return "green";
            return null;
        }
    }
}
