/*
 * Builds Unity meshes and picks 32-bit indices when a vertex count passes the 16-bit limit minus
 * the 15 reserved vertices. InflatedFromSetOfPoints grows an affine subspace one point at a time
 * to test whether the points span 3D space. If they do, the points, padded to a multiple of three,
 * become a triangle list in their own order. If they only span a plane, a line or a point, each
 * point is duplicated at plus and minus 0.0025 along a plane normal, and the method calls itself
 * on the doubled list.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VRSketch4
{
    public static class MeshMaker
    {
        public static void SetVerticesAndIndexFormat(this Mesh mesh, Vector3[] vertices)
        {
            // With 65521 vertices the count exceeds 65520, so the mesh switches to UInt32. With
            // 65520 vertices the index format is left unchanged.
            if (vertices.Length > 65535 - 15)        // the first 15 vertices are special in our mesh, don't use them too often
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
        }
        public static void SetVerticesAndIndexFormat(this Mesh mesh, List<Vector3> vertices)
        {
            if (vertices.Count > 65535 - 15)        // the first 15 vertices are special in our mesh, don't use them too often
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
        }

        public static Mesh InflatedFromSetOfPoints(List<Vector3> points)
        {
            Debug.Assert(points.Count > 0);  // cannot return a null Mesh if there are one or two vertices only...

            AffineSpace.AffineSubspace ref_plane = new AffineSpace.SinglePoint(points[0]);

            for (int i = points.Count - 1; i >= 1; i--)
            {
                ref_plane = ref_plane.UnionPoint(points[i]);
                if (ref_plane is AffineSpace.WholeSpace)
                {
                    // Four points give 4 % 3 == 1, so points 0 and 1 are appended for 6 indices.
                    // Five points give 2, so only point 0 is appended, again for 6.
                    int num_points_mod3 = points.Count % 3;
                    points = new List<Vector3>(points);     // the caller's list stays as it was
                    if (num_points_mod3 == 1 || num_points_mod3 == 2)
                        points.Add(points[0]);
                    if (num_points_mod3 == 1)
                        points.Add(points[1]);

                    int[] new_triangles = new int[points.Count];
                    for (int j = 0; j < new_triangles.Length; j++)
                        new_triangles[j] = j;

                    Mesh leftover_mesh = new Mesh();
                    leftover_mesh.SetVerticesAndIndexFormat(points);
                    leftover_mesh.triangles = new_triangles;
                    return leftover_mesh;
                }
            }

            const float thickness = 0.0025f;
            Vector3 nml = thickness * (Vector3)ref_plane.GrowRandomlyToPlane().normal;

            List<Vector3> inflated_points = new List<Vector3>(2 * points.Count);
            foreach (Vector3 p in points)
            {
                inflated_points.Add(p + nml);
                inflated_points.Add(p - nml);
            }

            return InflatedFromSetOfPoints(inflated_points);
        }
    }
}
