/*
 * Checks mesh-building code on tiny inputs. It covers MeshMaker's inflation of point sets into
 * thin shells, the icon mesh IntersectCmd builds when started, and the border lines AddEdgesToMesh
 * appends as a second submesh. Components run by stepping one frame of the player loop and are
 * destroyed afterwards. The assembly-wide attribute runs all tests one at a time, since they share
 * the static scene state and the single player loop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VRSketch4.Tests
{
    public class MeshJobsTests
    {
        [Fact]
        public void InflatedFromSetOfPoints_wraps_a_flat_triangle_in_a_thin_shell()
        {
            var points = new List<Vector3> { new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 1) };
            Mesh mesh = MeshMaker.InflatedFromSetOfPoints(new List<Vector3>(points));

            Assert.Equal(6, mesh.vertices.Length);
            Assert.Equal(Enumerable.Range(0, 6), mesh.triangles);
            // Each of the 6 vertices is a corner moved 0.0025 off the plane y = 1, along the
            // triangle's normal, to one side or the other.
            foreach (var v in mesh.vertices)
                Assert.Contains(points, p => (p - v).magnitude < 0.0026f && Mathf.Abs(Mathf.Abs(v.y - 1) - 0.0025f) < 1e-5f);
        }

        [Fact]
        public void InflatedFromSetOfPoints_pads_the_triangle_list_of_a_segment()
        {
            Mesh mesh = MeshMaker.InflatedFromSetOfPoints(new List<Vector3> { Vector3.zero, new Vector3(2, 0, 0) });

            // 2 points -> 4 (a flat strip) -> 8 (a box), padded to 9 for whole triangles
            Assert.Equal(9, mesh.vertices.Length);
            Assert.Equal(9, mesh.triangles.Length);
            // The inflation never reaches past the segment's ends along x.
            Assert.All(mesh.vertices, v => Assert.InRange(v.x, -1e-5f, 2 + 1e-5f));
        }

        [Fact]
        public void IntersectCmd_builds_its_icon_mesh_on_Start()
        {
            var go = new GameObject("intersect");
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<IntersectCmd>();
            PlayerLoop.RunFrame();

            Mesh mesh = filter.sharedMesh;
            Assert.NotNull(mesh);
            Assert.Equal(24, mesh.vertices.Length);
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(24, mesh.GetIndices(0).Length);
            Assert.Equal(MeshTopology.Lines, mesh.GetTopology(1));
            Assert.Equal(new[] { 16, 17, 18, 19, 20, 21, 22, 23 }, mesh.GetIndices(1));
            // Vertex 0 faces down and vertex 8 faces up; submesh 1 draws lines over the last 8
            // vertices.
            Assert.True(mesh.normals[0] == Vector3.down && mesh.normals[8] == Vector3.up);    // both faces of the plane
            Object.DestroyImmediate(go);
        }

        static int[] BorderEdges(Vector3[] vertices, int[] triangles)
        {
            var go = new GameObject("edges");
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = new Mesh { vertices = vertices, triangles = triangles };
            var comp = go.AddComponent<AddEdgesToMesh>();
            PlayerLoop.RunFrame();

            // comp compares false because Unity's equality treats a destroyed object as null.
            Assert.False(comp);    // it removes itself once done
            Mesh mesh = filter.mesh;
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(MeshTopology.Lines, mesh.GetTopology(1));
            Object.DestroyImmediate(go);
            return mesh.GetIndices(1);
        }

        [Fact]
        public void AddEdgesToMesh_adds_the_border_of_an_open_mesh_only()
        {
            var quad = new[] { Vector3.zero, Vector3.right, new Vector3(1, 1, 0), Vector3.up };
            int[] edges = BorderEdges(quad, new[] { 0, 1, 2, 0, 2, 3 });

            var pairs = new HashSet<(int, int)>();
            // Each line is stored as an unordered pair, so the check ignores which way an edge
            // runs.
            for (int i = 0; i < edges.Length; i += 2)
                pairs.Add((Mathf.Min(edges[i], edges[i + 1]), Mathf.Max(edges[i], edges[i + 1])));
            Assert.Equal(8, edges.Length);
            // The diagonal 0–2 is shared by both triangles, so only the four outer sides count as
            // border.
            Assert.Equal(new HashSet<(int, int)> { (0, 1), (1, 2), (2, 3), (0, 3) }, pairs);

            var tetra = new[] { Vector3.zero, Vector3.right, Vector3.up, Vector3.forward };
            // In the closed tetrahedron every edge belongs to two triangles, so no line is added.
            Assert.Empty(BorderEdges(tetra, new[] { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 }));
        }
    }
}
