using System;
using System.Collections.Generic;
using UnityEngine;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    // A face: an outer loop and holes on a plane, with a material on each side.  uv1/uv2 map a
    // point p of the definition to uv[0] + uv[1] * p.x + uv[2] * p.y + uv[3] * p.z (front/back),
    // or are null; uv[0] all infinite means SketchUp's default texture position.
    public class FaceDefinition : FaceEdgeDefinition
    {
        // the points of one loop in order; edge i goes from point i to point i + 1
        public class Loop
        {
            const byte EDGE_FLAG_IS_SOFT = 1;   // the flags of GeomBkgndThread.Th_ExtractLoop

            readonly Vector3d[] vertices;
            readonly byte[] edge_flags;         // or null
            readonly Vector3[] normals;         // per point, zero if none; or null

            public Loop(Vector3d[] vertices, byte[] edge_flags = null, Vector3[] normals = null)
            {
                this.vertices = vertices;
                this.edge_flags = edge_flags;
                this.normals = normals;
            }

            public int Length => vertices.Length;
            public Vector3d this[int index] => vertices[index];
            public bool HasCustomNormals => normals != null;

            // soft or hidden edges are not drawn
            public bool EdgeHidden(int index) => edge_flags != null && (edge_flags[index] & EDGE_FLAG_IS_SOFT) != 0;

            public bool CustomNormal(int index, out Vector3 normal)
            {
                normal = normals != null ? normals[index] : Vector3.zero;
                return normal != Vector3.zero;
            }

            public IEnumerable<Vector3d> EnumVertices() => vertices;

            internal Loop Transformed(Matrix4x4d transform, Matrix4x4d tr_inverse)
            {
                var new_vertices = new Vector3d[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                    new_vertices[i] = transform.MultiplyPoint(vertices[i]);
                Vector3[] new_normals = null;
                if (normals != null)
                {
                    new_normals = new Vector3[normals.Length];
                    for (int i = 0; i < normals.Length; i++)
                        if (normals[i] != Vector3.zero)
                            new_normals[i] = TransformNormal(tr_inverse, normals[i]).normalized;
                }
                return new Loop(new_vertices, edge_flags, new_normals);
            }
        }

        public Loop loop;
        public Loop[] holes;           // or null
        public Plane plane;            // its normal points to the front side
        public SourceMaterial mat1, mat2;
        public Vector3[] uv1, uv2;
        public bool custom_normals;    // some loop has smoothed normals

        Vector3d origin;               // on the plane, near the face
        Vector3d axis_x, axis_y;       // orthonormal in the plane, Cross(axis_x, axis_y) == normal

        // 'apply_info_to_model': the loops' extra information (smoothed normals) is used where the
        // face is rendered in the model.  'is_in_plane': false if the points may be off 'plane', which
        // puts them on it.
        public FaceDefinition(int entity_id, Loop loop, Loop[] holes, Plane plane, SourceMaterial mat1, SourceMaterial mat2,
                              bool apply_info_to_model = false, bool is_in_plane = true)
        {
            this.entity_id = entity_id;
            this.plane = plane;
            this.loop = is_in_plane ? loop : ProjectOnPlane(loop);
            if (holes != null && !is_in_plane)
                holes = Array.ConvertAll(holes, ProjectOnPlane);
            this.holes = holes;
            this.mat1 = mat1;
            this.mat2 = mat2;
            foreach (Loop lp in AllLoops())
                custom_normals |= apply_info_to_model && lp.HasCustomNormals;
            ComputeFrame();
        }

        public Vector3 ortho_x => axis_x;
        public Vector3 ortho_y => axis_y;

        void ComputeFrame()
        {
            Vector3d n = plane.normal;
            origin = plane.ProjectPointInside(loop[0]);
            Vector3d other = Math.Abs(n.x) < 0.6 ? Vector3d.right : Math.Abs(n.y) < 0.6 ? Vector3d.up : new Vector3d(0, 0, 1);
            axis_x = Vector3d.Cross(other, n).normalized;
            axis_y = Vector3d.Cross(n, axis_x);
        }

        Loop ProjectOnPlane(Loop lp)
        {
            var points = new Vector3d[lp.Length];
            for (int i = 0; i < points.Length; i++)
                points[i] = plane.ProjectPointInside(lp[i]);
            return new Loop(points);
        }

        static Vector3d TransformNormal(Matrix4x4d tr_inverse, Vector3d n)
        {
            // by the transpose of the inverse, so that it stays orthogonal to the face
            return new Vector3d(tr_inverse.m00 * n.x + tr_inverse.m10 * n.y + tr_inverse.m20 * n.z,
                                tr_inverse.m01 * n.x + tr_inverse.m11 * n.y + tr_inverse.m21 * n.z,
                                tr_inverse.m02 * n.x + tr_inverse.m12 * n.y + tr_inverse.m22 * n.z);
        }

        // a copy of 'face' moved by 'matrix', to be drawn or picked in the parent's coordinates
        public static FaceDefinition TemporaryTransformedFace(FaceDefinition face, Matrix4x4d matrix)
        {
            var result = (FaceDefinition)face.MemberwiseClone();
            Matrix4x4d inverse = Matrix4x4d.Inverse(matrix);
            result.TransformFaceEdge(ref matrix, ref inverse);
            return result;
        }

        public override void TransformFaceEdge(ref Matrix4x4d transform, ref Matrix4x4d tr_inverse)
        {
            Matrix4x4d tr = transform, inv = tr_inverse;    // ref parameters cannot go in a lambda
            Vector3d normal = TransformNormal(inv, plane.normal);
            if (normal.sqrMagnitude > 0)
                plane = Plane.FromPointAndNormal(tr.MultiplyPoint(origin), normal);
            loop = loop.Transformed(tr, inv);
            if (holes != null)
                holes = Array.ConvertAll(holes, hole => hole.Transformed(tr, inv));
            uv1 = TransformUV(uv1, tr_inverse);
            uv2 = TransformUV(uv2, tr_inverse);
            ComputeFrame();
        }

        // the mapping of a moved point p' is the old one of tr_inverse * p'
        static Vector3[] TransformUV(Vector3[] uv, Matrix4x4d tr_inverse)
        {
            if (uv == null || uv.Length < 4 || float.IsInfinity(uv[0].x))
                return uv;
            var result = new Vector3[4];
            result[0] = uv[0];
            for (int j = 0; j < 4; j++)
            {
                Vector3 column = uv[1] * (float)tr_inverse[0, j] + uv[2] * (float)tr_inverse[1, j] + uv[3] * (float)tr_inverse[2, j];
                if (j < 3)
                    result[j + 1] = column;
                else
                    result[0] += column;
            }
            return result;
        }

        public SourceMaterial GetSourceMaterial(bool mat1) => mat1 ? this.mat1 : this.mat2;

        IEnumerable<Loop> AllLoops()
        {
            yield return loop;
            if (holes != null)
                foreach (Loop hole in holes)
                    yield return hole;
        }

        public override IEnumerable<Vector3d> EnumVertices()
        {
            foreach (Loop lp in AllLoops())
                for (int i = 0; i < lp.Length; i++)
                    yield return lp[i];
        }

        public override IEnumerable<SymEdge> EnumEdges()
        {
            foreach (Loop lp in AllLoops())
                for (int i = 0; i < lp.Length; i++)
                    yield return new SymEdge(lp[i], lp[i + 1 == lp.Length ? 0 : i + 1]);
        }

        public bool ContainsEdge(SymEdge edge)
        {
            const double EPS2 = 1e-10;
            foreach (SymEdge e in EnumEdges())
                if ((Vector3d.Distance2(e.v1, edge.v1) < EPS2 && Vector3d.Distance2(e.v2, edge.v2) < EPS2) ||
                    (Vector3d.Distance2(e.v1, edge.v2) < EPS2 && Vector3d.Distance2(e.v2, edge.v1) < EPS2))
                    return true;
            return false;
        }

        // every corner (previous, corner, next) of every loop, also the other way round (next, corner, previous)
        public IEnumerable<VertexTriplet> EnumBiDirVertexTriplets()
        {
            foreach (Loop lp in AllLoops())
            {
                int n = lp.Length;
                for (int i = 0; i < n; i++)
                {
                    Vector3d prev = lp[(i + n - 1) % n], next = lp[(i + 1) % n];
                    yield return new VertexTriplet { v1 = prev, v2 = lp[i], v3 = next };
                    yield return new VertexTriplet { v1 = next, v2 = lp[i], v3 = prev };
                }
            }
        }

        // 2D coordinates in the plane (along ortho_x, ortho_y) of a loop of this face
        public Vector2[] ReduceOnPlane(Loop lp)
        {
            var result = new Vector2[lp.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3d d = lp[i] - origin;
                result[i] = new Vector2((float)Vector3d.Dot(d, axis_x), (float)Vector3d.Dot(d, axis_y));
            }
            return result;
        }

        public Vector3[] UnreduceFromPlane(Vector2[] points)
        {
            var result = new Vector3[points.Length];
            for (int i = 0; i < points.Length; i++)
                result[i] = origin + axis_x * points[i].x + axis_y * points[i].y;
            return result;
        }

        // 'point' is taken projected on the plane; inside the outer loop and outside the holes
        public bool PointInsideFace(Vector3d point)
        {
            Vector3d d = point - origin;
            double px = Vector3d.Dot(d, axis_x), py = Vector3d.Dot(d, axis_y);
            bool inside = false;
            foreach (Loop lp in AllLoops())
            {
                int n = lp.Length;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    Vector3d a = lp[i] - origin, b = lp[j] - origin;
                    double ax = Vector3d.Dot(a, axis_x), ay = Vector3d.Dot(a, axis_y);
                    double bx = Vector3d.Dot(b, axis_x), by = Vector3d.Dot(b, axis_y);
                    if ((ay > py) != (by > py) && px < ax + (py - ay) * (bx - ax) / (by - ay))
                        inside = !inside;
                }
            }
            return inside;
        }
    }
}
