/*
 * Draws many instanced copies of one unit mesh from a flat list of points that the subclasses
 * fill. Each subclass sets how many consecutive points make one copy, which mesh is drawn and how
 * those points become the matrix that places it. Update() multiplies each of those matrices by the
 * overlay's local-to-world matrix and draws them in batches. Serialization writes the pose,
 * material and raw points, and the blinking copy gets the same points with a blink material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /* Many copies of one small mesh (a segment, a triangle, a box's edges), drawn each frame in a few
     * calls.  Each Add() is one copy, kept as its points in the overlay's coordinates (the Model's);
     * StartAdding() clears them.  The overlay draws while it is enabled.
     */
    public abstract class O_Instanced : Overlay
    {
        const int BATCH = 1023;     // Graphics.DrawMeshInstanced draws at most this many at once

        public Material material;
        public List<Vector3> points { get; } = new List<Vector3>();

        protected abstract int PointsPerInstance { get; }
        protected abstract Mesh UnitMesh { get; }
        // the matrix that puts the unit mesh on the points of one instance, from points[first]
        protected abstract Matrix4x4 InstanceMatrix(int first);

        /// <summary>
        /// Integer division drops an incomplete group: 7 points with 2 per instance give 3
        /// instances, and the last point is not drawn.
        /// </summary>
        public int InstanceCount => points.Count / PointsPerInstance;

        public void StartAdding()
        {
            points.Clear();
        }

        void Update()
        {
            int count = InstanceCount;
            if (count == 0 || material == null)
                return;
            Matrix4x4 to_world = transform.localToWorldMatrix;
            // One array sized for the largest batch is reused, and n tells the draw call how many
            // entries are valid, so leftovers from an earlier batch are not drawn; 2500 instances
            // give batches of 1023, 1023 and 454.
            var matrices = new Matrix4x4[Mathf.Min(count, BATCH)];
            for (int start = 0; start < count; start += BATCH)
            {
                int n = Mathf.Min(BATCH, count - start);
                for (int i = 0; i < n; i++)
                    matrices[i] = to_world * InstanceMatrix((start + i) * PointsPerInstance);
                Graphics.DrawMeshInstanced(UnitMesh, 0, material, matrices, n);
            }
        }

        /// <summary>
        /// The first three columns are the images of the unit axes and the fourth is the
        /// translation; row 3 stays (0, 0, 0, 1) from the identity.
        /// </summary>
        protected static Matrix4x4 Columns(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 origin)
        {
            var m = Matrix4x4.identity;
            m.SetColumn(0, c0);
            m.SetColumn(1, c1);
            m.SetColumn(2, c2);
            m.SetColumn(3, new Vector4(origin.x, origin.y, origin.z, 1f));
            return m;
        }

        protected static Mesh MakeMesh(Vector3[] vertices, int[] indices, MeshTopology topology)
        {
            var mesh = new Mesh { vertices = vertices };
            mesh.SetIndices(indices, topology, 0);
            return mesh;
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovs, ExecuteOp eop)
        {
            // The copy is made from this overlay, so it is the same subclass; it gets these points
            // and a blink material chosen by the unit mesh's topology.
            var copy = ovs.NextOverlay(this);
            copy.points.Clear();
            copy.points.AddRange(points);
            copy.material = eop.GetBlinkMat(UnitMesh.GetTopology(0), overlay_for_removal);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            // Written in the order pose, material, point count, points, which DeserializeOverlay
            // reads back in the same order.
            SerializeOverlayAt(transform, ser);
            ser.AddPlainOrSilhouetteMat(material);
            ser.Add(points.Count);
            foreach (var p in points)
                ser.Add(p);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = Vector3.one;     // the points are in the Model's coordinates
            material = deser.NextPlainOrSilhouetteMat();
            points.Clear();
            int n = deser.NextInt();
            for (int i = 0; i < n; i++)
                points.Add(deser.NextVector3());
        }
    }

    public class O_InstancedEdges : O_Instanced
    {
        static Mesh unit_mesh;      // from (0, 0, 0) to (0, 0, 1)

        protected override int PointsPerInstance => 2;
        protected override Mesh UnitMesh => unit_mesh ??= MakeMesh(new[] { Vector3.zero, Vector3.forward }, new[] { 0, 1 }, MeshTopology.Lines);

        public void Add(Vector3 p1, Vector3 p2)
        {
            points.Add(p1);
            points.Add(p2);
        }

        protected override Matrix4x4 InstanceMatrix(int first)
        {
            Vector3 p1 = points[first], d = points[first + 1] - p1;
            // The side axis must be perpendicular to d, and crossing with up degrades when d is
            // nearly vertical, so right is used once |d.y| reaches 0.9 of the length: d = (0, 2,
            // 0) gives 2 >= 1.8 and takes right.
            Vector3 side = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f * d.magnitude ? Vector3.up : Vector3.right).normalized;
            // The unit mesh runs along z, so the third column d carries (0, 0, 1) to p2; the other
            // two columns only complete a frame around it.
            return Columns(side, Vector3.Cross(side, d).normalized, d, p1);
        }
    }

    public class O_InstancedFaces : O_Instanced
    {
        static Mesh unit_mesh;      // the triangle (0, 0, 0), (1, 0, 0), (0, 1, 0), seen from both sides

        protected override int PointsPerInstance => 3;
        protected override Mesh UnitMesh => unit_mesh ??= MakeMesh(new[] { Vector3.zero, Vector3.right, Vector3.up },
                                                                    new[] { 0, 1, 2, 0, 2, 1 }, MeshTopology.Triangles);

        public void Add(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            points.Add(p1);
            points.Add(p2);
            points.Add(p3);
        }

        protected override Matrix4x4 InstanceMatrix(int first)
        {
            Vector3 p1 = points[first], u = points[first + 1] - p1, v = points[first + 2] - p1;
            // The corners (1, 0, 0) and (0, 1, 0) map to p2 and p3; the third column is the unit
            // normal, which the flat triangle never moves along.
            return Columns(u, v, Vector3.Cross(u, v).normalized, p1);
        }
    }

    // the faces of the selection display
    public class O_InstancedSelFaces : O_InstancedFaces
    {
    }

    // the edges of boxes given as center and half-size vectors
    public class O_InstancedBoxEdges : O_Instanced
    {
        static Mesh unit_mesh;      // the edges of the cube from (-1, -1, -1) to (1, 1, 1)

        protected override int PointsPerInstance => 4;
        protected override Mesh UnitMesh => unit_mesh ??= MakeUnitBox();

        public void Add(NotAlignedBounds nabounds)
        {
            points.Add(nabounds.center);
            points.Add(nabounds.dx);
            points.Add(nabounds.dy);
            points.Add(nabounds.dz);
        }

        protected override Matrix4x4 InstanceMatrix(int first)
        {
            // The cube spans -1 to 1, so dx, dy and dz act as half-size vectors: corner (1, 1, 1)
            // lands at center + dx + dy + dz.
            return Columns(points[first + 1], points[first + 2], points[first + 3], points[first]);
        }

        static Mesh MakeUnitBox()
        {
            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
                vertices[i] = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
            var indices = new List<int>();
            for (int i = 0; i < 8; i++)
                for (int bit = 1; bit < 8; bit <<= 1)
                    if ((i & bit) == 0)
                    {
                        indices.Add(i);
                        indices.Add(i | bit);
                    }
            return MakeMesh(vertices, indices.ToArray(), MeshTopology.Lines);
        }
    }
}
