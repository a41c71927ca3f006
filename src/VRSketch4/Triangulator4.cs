using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Triangulates a planar polygon with holes given in 2D (the plane's own
    // coordinates).  The triangles index into GetPoints(): the outer loop then the
    // holes, in the order given; they turn the same way as the outer loop.
    public class Triangulator4
    {
        readonly List<Vector2> points = new List<Vector2>();
        readonly List<int> loop_sizes = new List<int>();

        public Triangulator4(IList<Vector2> outer_loop)
        {
            AddLoop(outer_loop);
        }

        public void AddHole(IList<Vector2> hole)
        {
            AddLoop(hole);
        }

        void AddLoop(IList<Vector2> loop)
        {
            points.AddRange(loop);
            loop_sizes.Add(loop.Count);
        }

        public Vector2[] GetPoints()
        {
            return points.ToArray();
        }

        public int[] Triangulate()
        {
            int count = points.Count;
            var xs = new double[count];
            var ys = new double[count];
            for (int i = 0; i < count; i++)
            {
                xs[i] = points[i].x;
                ys[i] = points[i].y;
            }
            var clipper = new EarClipper(xs, ys);
            int[] triangles = clipper.Triangulate(loop_sizes).ToArray();
            // loop_sizes is never empty, because the constructor adds the outer loop. A clockwise
            // outer loop gets its counterclockwise triangles flipped back.
            if (clipper.SignedArea(0, loop_sizes[0]) < 0)
                EarClipper.ReverseTriangles(triangles);
            return triangles;
        }
    }

    // Ear clipping after bridging the holes into the outer loop (D. Eberly,
    // "Triangulation by Ear Clipping").  Works in double precision on the points
    // (xs[i], ys[i]); the triangles that it returns are counterclockwise.
    internal class EarClipper
    {
        readonly double[] xs, ys;

        internal EarClipper(double[] xs, double[] ys)
        {
            this.xs = xs;
            this.ys = ys;
        }

        // loop_sizes[0] points make the outer loop, the next ones the holes, one
        // after the other.  Loops of fewer than 3 points are ignored.
        internal List<int> Triangulate(IList<int> loop_sizes)
        {
            var triangles = new List<int>();
            // Fewer than 3 outer points give no triangles at all, even with holes.
            if (loop_sizes.Count == 0 || loop_sizes[0] < 3)
                return triangles;

            var ring = Range(0, loop_sizes[0]);
            if (SignedArea(0, loop_sizes[0]) < 0)
                ring.Reverse();
            var holes = new List<List<int>>();
            int start = loop_sizes[0];
            for (int k = 1; k < loop_sizes.Count; k++)
            {
                if (loop_sizes[k] >= 3)
                {
                    var hole = Range(start, loop_sizes[k]);
                    // Holes are made clockwise so that the splice in Bridge keeps the interior on
                    // the left.
                    if (SignedArea(start, loop_sizes[k]) > 0)
                        hole.Reverse();
                    holes.Add(hole);
                }
                start += loop_sizes[k];
            }

            // right to left, so that each hole bridges to what is on its right
            holes.Sort((a, b) => MaxX(b).CompareTo(MaxX(a)));
            // A hole whose ray hits an earlier hole bridges into that hole's points, which are
            // already in the ring.
            foreach (var hole in holes)
                Bridge(ring, hole);
            ClipEars(ring, triangles);
            return triangles;
        }

        internal double SignedArea(int start, int count)
        {
            double area = 0;
            for (int i = 0, j = count - 1; i < count; j = i++)
                area += (xs[start + j] - xs[start + i]) * (ys[start + j] + ys[start + i]);
            return area * 0.5;
        }

        internal static void ReverseTriangles(int[] triangles)
        {
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int tmp = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = tmp;
            }
        }

        static List<int> Range(int start, int count)
        {
            var result = new List<int>(count);
            for (int i = 0; i < count; i++)
                result.Add(start + i);
            return result;
        }

        double MaxX(List<int> loop)
        {
            double max_x = double.NegativeInfinity;
            foreach (int i in loop)
                max_x = Math.Max(max_x, xs[i]);
            return max_x;
        }

        // twice the signed area of (a, b, c): > 0 when counterclockwise
        double Cross(int a, int b, int c)
        {
            return (xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);
        }

        bool SamePoint(int a, int b)
        {
            return a == b || (xs[a] == xs[b] && ys[a] == ys[b]);
        }

        static bool InTriangle(double px, double py, double ax, double ay,
                               double bx, double by, double cx, double cy)
        {
            double d1 = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
            double d2 = (cx - bx) * (py - by) - (cy - by) * (px - bx);
            double d3 = (ax - cx) * (py - cy) - (ay - cy) * (px - cx);
            bool negative = d1 < 0 || d2 < 0 || d3 < 0;
            bool positive = d1 > 0 || d2 > 0 || d3 > 0;
            // A point on the border, or a corner, counts as inside, for either orientation of the
            // triangle.
            return !(negative && positive);
        }

        // Is the direction from ring[pos] to point 'b' inside the angle of the ring
        // at pos?  (O'Rourke's InCone; picks the right copy of a bridged vertex.)
        bool InCone(List<int> ring, int pos, int b)
        {
            int n = ring.Count;
            int a0 = ring[(pos + n - 1) % n], a = ring[pos], a1 = ring[(pos + 1) % n];
            // The ring is counterclockwise, so >= 0 means a is convex or flat. Then b must lie
            // strictly inside the wedge. Otherwise b must not lie in the outside wedge.
            if (Cross(a, a1, a0) >= 0)
                return Cross(a, b, a0) > 0 && Cross(b, a, a1) > 0;
            return !(Cross(a, b, a1) >= 0 && Cross(b, a, a0) >= 0);
        }

        // Splices the (clockwise) hole into the (counterclockwise) ring through a
        // double edge from the hole's rightmost point M to a ring point P that M sees.
        void Bridge(List<int> ring, List<int> hole)
        {
            int m = 0;
            for (int i = 1; i < hole.Count; i++)
                if (xs[hole[i]] > xs[hole[m]])
                    m = i;
            int mv = hole[m];
            double mx = xs[mv], my = ys[mv];
            int n = ring.Count;

            // nearest edge crossed by the ray from M towards +x; seen from inside
            // the polygon, such an edge goes upwards
            int p_pos = -1;
            double ix = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                int a = ring[i], b = ring[(i + 1) % n];
                // Only upward edges count. In the counterclockwise ring, these are the edges that
                // face the hole from its right.
                if (!(ys[a] <= my && my <= ys[b] && ys[a] < ys[b]))
                    continue;
                double x = xs[a] + (my - ys[a]) * (xs[b] - xs[a]) / (ys[b] - ys[a]);
                if (x < mx || x >= ix)
                    continue;
                ix = x;
                if (my == ys[a])
                    p_pos = i;
                else if (my == ys[b])
                    p_pos = (i + 1) % n;
                else
                    p_pos = xs[a] > xs[b] ? i : (i + 1) % n;
            }

            if (p_pos < 0)
            {
                // the hole is not inside: bridge to the nearest point anyway
                double best = double.PositiveInfinity;
                for (int i = 0; i < n; i++)
                {
                    double dx = xs[ring[i]] - mx, dy = ys[ring[i]] - my;
                    if (dx * dx + dy * dy < best)
                    {
                        best = dx * dx + dy * dy;
                        p_pos = i;
                    }
                }
            }
            else
            {
                int pv = ring[p_pos];
                double px = xs[pv], py = ys[pv];
                // When P lies on the ray itself, nothing can hide it, so the reflex search is
                // skipped.
                if (px != ix || py != my)
                {
                    // a reflex point inside the triangle (M, I, P) hides P from M:
                    // take the one closest in angle to the ray instead
                    double best_slope = double.PositiveInfinity, best_dist = double.PositiveInfinity;
                    for (int i = 0; i < n; i++)
                    {
                        int v = ring[i];
                        // Convex points are skipped, because only reflex or flat points can block
                        // the view of P.
                        if (SamePoint(v, pv) || Cross(ring[(i + n - 1) % n], v, ring[(i + 1) % n]) > 0)
                            continue;
                        // The absolute value makes the slope the angle to the ray, whether the
                        // point is above or below it.
                        double dx = xs[v] - mx, dy = Math.Abs(ys[v] - my);
                        if (dx <= 0 || !InTriangle(xs[v], ys[v], mx, my, ix, my, px, py))
                            continue;
                        // Equal angles are decided by distance, so the nearest point in that
                        // direction wins.
                        double slope = dy / dx, dist = dx * dx + dy * dy;
                        if (slope < best_slope || (slope == best_slope && dist < best_dist))
                        {
                            best_slope = slope;
                            best_dist = dist;
                            p_pos = i;
                        }
                    }
                }
            }

            // P may appear several times (bridged before): use the copy facing M
            if (!InCone(ring, p_pos, mv))
                for (int i = 0; i < n; i++)
                    if (i != p_pos && SamePoint(ring[i], ring[p_pos]) && InCone(ring, i, mv))
                    {
                        p_pos = i;
                        break;
                    }

            var bridge = new List<int>(hole.Count + 2);
            for (int k = 0; k <= hole.Count; k++)
                bridge.Add(hole[(m + k) % hole.Count]);     // M, ..., M
            bridge.Add(ring[p_pos]);
            // The ring becomes ..., P, M, hole..., M, P, next, ... and grows by hole.Count + 2.
            // Because the hole runs clockwise, the interior stays on the left.
            ring.InsertRange(p_pos + 1, bridge);
        }

        void ClipEars(List<int> ring, List<int> triangles)
        {
            int n = ring.Count;
            // prev and next link positions in ring, not point indices. The same point can sit at
            // several positions.
            var prev = new int[n];
            var next = new int[n];
            for (int i = 0; i < n; i++)
            {
                prev[i] = (i + n - 1) % n;
                next[i] = (i + 1) % n;
            }

            int remaining = n, cur = 0, misses = 0;
            while (remaining > 3)
            {
                if (IsEar(ring, prev, next, cur, true))
                {
                    AddTriangle(triangles, ring, prev[cur], cur, next[cur]);
                    // The scan resumes at the predecessor, because its ear status has just
                    // changed.
                    cur = Unlink(prev, next, cur);
                    remaining--;
                    misses = 0;
                }
                else if (++misses > remaining)
                {
                    // a full turn without an ear (degenerate input)
                    cur = Unstick(ring, prev, next, cur, triangles);
                    remaining--;
                    misses = 0;
                }
                else
                    cur = next[cur];
            }
            // The last three points are emitted only if they turn counterclockwise, so a flat
            // remainder adds no triangle.
            if (Cross(ring[prev[cur]], ring[cur], ring[next[cur]]) > 0)
                AddTriangle(triangles, ring, prev[cur], cur, next[cur]);
        }

        // Convex at pos, and no other point inside the triangle (or on its border,
        // if 'inclusive'), except the copies of its corners.
        bool IsEar(List<int> ring, int[] prev, int[] next, int pos, bool inclusive)
        {
            int a = ring[prev[pos]], b = ring[pos], c = ring[next[pos]];
            if (Cross(a, b, c) <= 0)
                return false;
            // Every point except the three corners is tested.
            for (int j = next[next[pos]]; j != prev[pos]; j = next[j])
            {
                int v = ring[j];
                if (SamePoint(v, a) || SamePoint(v, b) || SamePoint(v, c))
                    continue;
                double d1 = Cross(a, b, v), d2 = Cross(b, c, v), d3 = Cross(c, a, v);
                // The main loop passes inclusive, so a point on an edge blocks the ear. Unstick
                // relaxes this to strict.
                if (inclusive ? (d1 >= 0 && d2 >= 0 && d3 >= 0) : (d1 > 0 && d2 > 0 && d3 > 0))
                    return false;
            }
            return true;
        }

        // Removes one point to go on: in order of preference a flat point (no
        // triangle lost), an ear that only touches other points, any convex point.
        int Unstick(List<int> ring, int[] prev, int[] next, int cur, List<int> triangles)
        {
            int pos = cur;
            do
            {
                int a = ring[prev[pos]], b = ring[pos], c = ring[next[pos]];
                double len_ab = Math.Sqrt((xs[b] - xs[a]) * (xs[b] - xs[a]) + (ys[b] - ys[a]) * (ys[b] - ys[a]));
                double len_bc = Math.Sqrt((xs[c] - xs[b]) * (xs[c] - xs[b]) + (ys[c] - ys[b]) * (ys[c] - ys[b]));
                // Cross is |ab| * |bc| * sin(angle), so this tests sin <= 1e-10 whatever the
                // scale. The points (0,0), (1,0), (2,0) and reversing spikes count as flat. A
                // zero-length edge gives 0 <= 0, so repeated points are dropped too.
                if (Math.Abs(Cross(a, b, c)) <= 1e-10 * len_ab * len_bc)
                    return Unlink(prev, next, pos);
                pos = next[pos];
            } while (pos != cur);

            int convex = -1;
            do
            {
                if (IsEar(ring, prev, next, pos, false))
                {
                    convex = pos;
                    break;
                }
                if (convex < 0 && Cross(ring[prev[pos]], ring[pos], ring[next[pos]]) > 0)
                    convex = pos;
                pos = next[pos];
            } while (pos != cur);

            if (convex < 0)
                return Unlink(prev, next, cur);
            AddTriangle(triangles, ring, prev[convex], convex, next[convex]);
            return Unlink(prev, next, convex);
        }

        static int Unlink(int[] prev, int[] next, int pos)
        {
            next[prev[pos]] = next[pos];
            prev[next[pos]] = prev[pos];
            return prev[pos];
        }

        static void AddTriangle(List<int> triangles, List<int> ring, int a, int b, int c)
        {
            triangles.Add(ring[a]);
            triangles.Add(ring[b]);
            triangles.Add(ring[c]);
        }
    }
}
