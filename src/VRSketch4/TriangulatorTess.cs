using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // Triangulates the faces that GeomGroup.AddFaceMesh cannot split itself
    // (concave, with holes, more than 4 points).  Outputs:
    //  - vertices: the points of the face's loop, then of its holes, in order;
    //  - v_map: for each of these loop positions, its index in vertices;
    //  - face_idxs: triangles indexing vertices, turning like the simple case of
    //    AddFaceMesh, i.e. with Cross(b - a, c - a) against the face's normal.
    public class TriangulatorTess
    {
        readonly List<int> loop_sizes = new List<int>();

        public bool TriangulateFace(FaceDefinition face_def, out int[] v_map, out int[] face_idxs,
                                    out Vector3[] vertices)
        {
            v_map = null;
            face_idxs = null;
            vertices = null;

            Vector3d normal = face_def.plane.normal;
            double length = normal.magnitude;
            // `!(length > 0)` is also true for NaN, so a zero, NaN or infinite normal is rejected
            // before the division. Fewer than three points cannot make a triangle.
            if (!(length > 0) || double.IsInfinity(length) || face_def.loop.Length < 3)
                return false;
            normal = normal / length;

            // loop_sizes is reused between calls, so it must be cleared. Its order (outer loop,
            // then each hole) must match the order in which the points are written below.
            loop_sizes.Clear();
            loop_sizes.Add(face_def.loop.Length);
            int total = face_def.loop.Length;
            if (face_def.holes != null)
                foreach (FaceDefinition.Loop hole in face_def.holes)
                {
                    loop_sizes.Add(hole.Length);
                    total += hole.Length;
                }

            // 2D frame (u, v) in the plane; one coordinate of a unit normal is < 0.6
            Vector3d axis = Math.Abs(normal.x) < 0.6 ? Vector3d.right :
                            Math.Abs(normal.y) < 0.6 ? Vector3d.up : new Vector3d(0, 0, 1);
            // The chosen axis has its own coordinate of the normal below 0.6, so it is never
            // near-parallel to the normal and the cross product is not near zero.
            Vector3d u = Vector3d.Cross(normal, axis).normalized;
            Vector3d v = Vector3d.Cross(normal, u);
            Vector3d origin = face_def.loop[0];     // near the points, for precision

            var xs = new double[total];
            var ys = new double[total];
            var points = new Vector3[total];
            int k = 0;
            FaceDefinition.Loop loop = face_def.loop;
            // This walks the outer loop, then each hole in turn. li counts the holes already
            // taken, and k keeps running across loops, so index k is the position in the
            // concatenated order.
            for (int li = 0; ; )
            {
                for (int i = 0; i < loop.Length; i++, k++)
                {
                    Vector3d d = loop[i] - origin;
                    xs[k] = Vector3d.Dot(d, u);
                    ys[k] = Vector3d.Dot(d, v);
                    // A point that projects to a non-finite coordinate fails the whole face.
                    if (!double.IsFinite(xs[k]) || !double.IsFinite(ys[k]))
                        return false;
                    points[k] = loop[i];
                }
                if (face_def.holes == null || li >= face_def.holes.Length)
                    break;
                loop = face_def.holes[li++];
            }

            int[] triangles = new EarClipper(xs, ys).Triangulate(loop_sizes).ToArray();
            // If the ear clipper produced no triangles, the face is reported as failed rather than
            // returned empty.
            if (triangles.Length == 0)
                return false;
            // counterclockwise in (u, v) means along Cross(u, v): the normal's side
            if (Vector3d.Dot(Vector3d.Cross(u, v), normal) > 0)
                EarClipper.ReverseTriangles(triangles);

            // This is the identity map, because vertices holds the loop positions in the same
            // order.
            v_map = new int[total];
            for (int i = 0; i < total; i++)
                v_map[i] = i;
            face_idxs = triangles;
            vertices = points;
            return true;
        }
    }
}
