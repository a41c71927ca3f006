/*
 * Builds a small model from encoded entity data, runs it through the real geometry pipeline and
 * checks the spatial queries on the result. LoadedModel registers the scene services in
 * SceneLoader. It then feeds the top level and one group definition to the background thread and
 * waits until the splash screen reports completion. Each test queries the BVH under WaitBVHAccess,
 * or goes through NewClosestFinder, and then disposes the loaded model, so the next test loads a
 * fresh one into the same shared services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VRSketch4;
using Xunit;

namespace VRSketch4.Tests
{
    // The geometry queries over a model loaded as SketchUp sends it: the entity data of
    // "setentities" (QEntity format) goes through Model.StartUpdate and the geometry thread
    // (RSetEntities, RFlush), which build the faces, mesh them and fill the BVH tree.
    public class GeometryQueriesTests
    {
        /// <summary>
        /// These are the entity ids of the encoded faces and the group instance; GROUP_CDEF is the
        /// id of the definition the group instantiates, listed next to 0 for the top level.
        /// </summary>
        const int FLOOR = 100, WALL = 101, GROUP_FACE = 300, GROUP = 200, GROUP_CDEF = 5;

        // SketchUp's binary entity data: doubles, points in inches with Z up
        internal class Entities
        {
            readonly List<double> data = new List<double>();
            int next_edge_id = 1000;

            /// <summary>
            /// Swaps y and z into Z-up order and divides by QCommand.INCH: V(1, 0, 1), for
            /// instance, becomes (1, 1, 0) / INCH.
            /// </summary>
            static IEnumerable<double> Point(Vector3d p) => new[] { p.x, p.z, p.y }.Select(c => c / QCommand.INCH);

            /// <summary>
            /// Each record is a header, then the id, then the entries. The header adds the entry
            /// count times 2048 to the type flags, so an edge with 6 coordinates and flags 65 gets
            /// 65 + 12288 = 12353.
            /// </summary>
            void Add(int type_flags, int id, IEnumerable<double> entries)
            {
                var e = entries.ToList();
                data.Add(type_flags + e.Count * 2048);
                data.Add(id);
                data.AddRange(e);
            }

            // the outer loop turns as SketchUp's does seen from the Y-up side: clockwise around the normal
            public Entities Face(int id, Vector3d normal, Vector3d[] outer, params Vector3d[][] holes)
            {
                var loops = new List<double>();
                // The outer loop comes first, then each hole. Each loop is written as its length
                // followed by the ids of newly emitted edges; edge i runs from point i to point i
                // + 1, and the last edge wraps back to point 0.
                foreach (var loop in new[] { outer }.Concat(holes))
                {
                    loops.Add(loop.Length);
                    for (int i = 0; i < loop.Length; i++)
                    {
                        int edge = next_edge_id++;
                        Add(1 + 64, edge, Point(loop[i]).Concat(Point(loop[(i + 1) % loop.Length])));
                        loops.Add(edge);
                    }
                }
                Add(2, id, new[] { normal.x, normal.z, normal.y, -1, -1 }.Concat(loops));
                return this;
            }

            // with 'animation' (variable, current, minimum, maximum, ...), an animated group
            public Entities Instance(int id, int cdef_id, Vector3d translation, params double[] animation)
            {
                var transform = new double[16];
                // This is the identity with the translation at indices 12 to 14; flag 64 is added
                // only when animation values follow the transform.
                transform[0] = transform[5] = transform[10] = transform[15] = 1;
                Point(translation).ToArray().CopyTo(transform, 12);
                Add(animation.Length > 0 ? 3 + 64 : 3, id, new double[] { cdef_id, -1 }.Concat(transform).Concat(animation));
                return this;
            }

            public byte[] Bytes() => data.SelectMany(BitConverter.GetBytes).ToArray();
        }

        static Vector3d V(double x, double y, double z) => new Vector3d(x, y, z);

        // a unit floor with a 0.2 square hole in its middle, a wall standing on its edge x = 1,
        // and a group moved by (3, 0, 0) holding a unit floor
        static readonly Vector3d[] FloorLoop = { V(0, 0, 0), V(1, 0, 0), V(1, 0, 1), V(0, 0, 1) };
        /// <summary>
        /// Turns the opposite way to FloorLoop: from (0.4, 0.4) it goes along +z first, where the
        /// outer loop goes along +x first.
        /// </summary>
        static readonly Vector3d[] HoleLoop = { V(0.4, 0, 0.4), V(0.4, 0, 0.6), V(0.6, 0, 0.6), V(0.6, 0, 0.4) };

        static byte[] TopLevel() => new Entities()
            .Face(FLOOR, V(0, 1, 0), FloorLoop, HoleLoop)
            .Face(WALL, V(1, 0, 0), new[] { V(1, 0, 0), V(1, 0, 1), V(1, 1, 1), V(1, 1, 0) })
            .Instance(GROUP, GROUP_CDEF, V(3, 0, 0))
            .Bytes();

        static byte[] GroupContent() => new Entities().Face(GROUP_FACE, V(0, 1, 0), FloorLoop).Bytes();

        // The scene services that the geometry code finds through SceneLoader.Get<T>(), registered
        // as SceneLoader.Awake does from the prefabs.  SceneLoader keeps one per type for the process.
        static T Service<T>(Func<T> make) where T : UnityEngine.Object
        {
            // Reaches SceneLoader's private static dictionary by reflection and creates it if it
            // is missing. make runs only when the type has no entry or its entry is a destroyed
            // Unity object, which compares false, so later tests reuse the same instance.
            var field = typeof(SceneLoader).GetField("loaded_components", BindingFlags.Static | BindingFlags.NonPublic);
            var components = (Dictionary<Type, UnityEngine.Object>)field.GetValue(null);
            if (components == null)
                field.SetValue(null, components = new Dictionary<Type, UnityEngine.Object>());
            if (!components.TryGetValue(typeof(T), out var found) || !found)
                components[typeof(T)] = make();
            return SceneLoader.Get<T>();
        }

        static T NewComponent<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

        // Model.SetupEmptyModel's part (the geometry on new large sketches), then NetworkConn's part
        // for a model: "start_update", "setentities" of each component definition, "updatecomplete".
        sealed class LoadedModel : IDisposable
        {
            public readonly Model model;
            public readonly Selection selection;
            public readonly Geometry geometry;
            readonly LargeSketch large_sketch;

            public LoadedModel(double[] path_group_id)
            {
                Service(() => NewComponent<Materials>("Materials"));
                var splash = Service(() => NewComponent<SplashScreen>("SplashScreen"));
                // The light and the Referential child are created before the Model component is
                // added, so they are in place when the next frame runs Model.Start.
                model = Service(() =>
                {
                    new GameObject("Directional Light").transform.SetParent(new GameObject("Static Lighting").transform);
                    var go = new GameObject("Model");
                    new GameObject("Referential").transform.SetParent(go.transform);
                    return go.AddComponent<Model>();
                });
                selection = Service(() => NewComponent<Selection>("Selection"));
                PlayerLoop.RunFrame();     // Model.Start
                Model.SetNoTransform(model.transform);

                large_sketch = model.NewGameObjStructure("LargeSketch").AddComponent<LargeSketch>();
                large_sketch.stemMaterial = new Material(Shader.Find("Standard"));
                large_sketch.stemAlternateMaterial = new Material(Shader.Find("Standard"));
                // Geometry gets the single LargeSketch and is assigned to Model.geometry by
                // reflection before selection.Setup runs.
                geometry = new Geometry(model, new[] { large_sketch });
                typeof(Model).GetProperty("geometry").SetValue(model, geometry);
                selection.Setup();

                splash.ShowSplashScreen(2, null);
                // path_group_id is the path of the group being edited: empty for the top level, or
                // { GROUP } to edit inside the group. The two listed definitions are then sent and
                // flushed in the same order.
                model.StartUpdate(new[] { 0, GROUP_CDEF }, path_group_id, SceneLoader.Get<Materials>().GetAllModelMaterials(false));
                geometry.bkgnd_thread.RSetEntities(0, TopLevel());
                geometry.bkgnd_thread.RSetEntities(GROUP_CDEF, GroupContent());
                geometry.bkgnd_thread.RFlush();
                splash.CompleteReceivedAllCDefs(0);
                for (int i = 0; i < 5000 && splash.ProgressMessage != "100% (done)"; i++)
                    Thread.Sleep(1);
                if (splash.ProgressMessage != "100% (done)")     // the BVH tree is not complete
                {
                    // The constructor throws at this point, so no using block will dispose of the
                    // object; shutting down the background thread first keeps it from outliving
                    // the test.
                    Dispose();
                    Assert.Fail("model not loaded: " + splash.ProgressMessage);
                }
            }

            public FaceGeometry Face(int entity_id) =>
                geometry.topggeom.RenderedGeometries().OfType<FaceGeometry>().Single(f => f.fdef.entity_id == entity_id);

            public void Dispose()
            {
                // Model and the other services stay registered for later tests; only this load's
                // thread, geometry and LargeSketch are removed.
                geometry.bkgnd_thread.RShutdown();
                typeof(Model).GetProperty("geometry").SetValue(model, null);
                UnityEngine.Object.DestroyImmediate(large_sketch.gameObject);
            }
        }

        static int? Id(AbstractGeometry geom) => geom?.GetFaceEdgeDefinition().entity_id;

        static void Near(Vector3d expected, Vector3d actual) =>
            Assert.True(Vector3d.Distance(expected, actual) < 1e-6, $"expected {expected}, got {actual}");

        /// <summary>
        /// ignore is a bit mask. As these tests use it, 4 leaves faces out, 32 lets faces inside a
        /// group not being edited be found, and 64 lets faces outside the edited group be found.
        /// The BVH stays locked for the whole search, and the distances are reset before it.
        /// </summary>
        static AbstractGeometry Closest(LoadedModel m, float x, float y, float z, int ignore)
        {
            using (var bvh = m.geometry.WaitBVHAccess())
            {
                ClosestFinder.ResetDistances(m.selection);
                return ClosestFinder.SearchClosestGeometry(bvh, new Vector3(x, y, z), ignore);
            }
        }

        static FaceGeometry RayTrace(LoadedModel m, Vector3 origin, Vector3 direction, bool in_any_group = false)
        {
            using (var bvh = m.geometry.WaitBVHAccess())
                return LaserFinder.Th_RayTrace(bvh, new Ray(origin, direction), in_any_group);
        }

        [Fact]
        public void Closest_search_and_ray_trace_find_the_loaded_faces()
        {
            using (var m = new LoadedModel(new double[0]))
            {
                // At x = 0.99 the point is 0.01 from the wall at x = 1 but 0.3 above the floor, so
                // the wall is nearer.
                Assert.Equal(WALL, Id(Closest(m, 0.99f, 0.3f, 0.5f, 0)));
                Assert.Equal(FLOOR, Id(Closest(m, 0.2f, 0.01f, 0.2f, 0)));
                Assert.Null(Closest(m, 0.5f, 0.01f, 0.5f, 0));               // above the hole
                Assert.Null(Closest(m, 0.2f, 0.01f, 0.2f, 4));               // faces ignored, no border near
                Assert.Null(Closest(m, 3.5f, 0.01f, 0.5f, 0));               // inside a group: not the current one
                Assert.Equal(GROUP_FACE, Id(Closest(m, 3.5f, 0.01f, 0.5f, 32)));

                Assert.Equal(FLOOR, Id(RayTrace(m, new Vector3(0.2f, 1, 0.2f), Vector3.down)));
                Assert.Null(RayTrace(m, new Vector3(0.5f, 1, 0.5f), Vector3.down));            // through the hole
                Assert.Null(RayTrace(m, new Vector3(0.2f, 1, 0.2f), Vector3.up));              // the floor is behind
                // The ray reaches x = 1 at height 1 - 0.6 = 0.4, inside the wall; it would reach
                // the floor only later, at x = 2 - 1 / 0.6 ≈ 0.33.
                Assert.Equal(WALL, Id(RayTrace(m, new Vector3(2, 1, 0.5f), new Vector3(-1, -0.6f, 0).normalized)));     // crosses the wall, then the floor
                // Starting below the floor, the ray reaches y = 0 at x = 0.2 + 0.5 / 0.8 = 0.825,
                // outside the hole, and the wall only at height 0.14. A face is therefore hit from
                // its back side too.
                Assert.Equal(FLOOR, Id(RayTrace(m, new Vector3(0.2f, -0.5f, 0.5f), new Vector3(1, 0.8f, 0).normalized)));  // the floor, then the wall
                Assert.Equal(GROUP_FACE, Id(RayTrace(m, new Vector3(3.5f, 1, 0.5f), Vector3.down)));
            }
        }

        [Fact]
        public void Editing_inside_a_group_leaves_the_rest_of_the_model_out_of_the_queries_unless_asked()
        {
            using (var m = new LoadedModel(new double[] { GROUP }))
            {
                Assert.Equal(GROUP_FACE, Id(Closest(m, 3.5f, 0.01f, 0.5f, 0)));
                Assert.Null(Closest(m, 0.2f, 0.01f, 0.2f, 0));
                Assert.Null(Closest(m, 0.2f, 0.01f, 0.2f, 32));
                Assert.Equal(FLOOR, Id(Closest(m, 0.2f, 0.01f, 0.2f, 64)));

                Assert.Equal(GROUP_FACE, Id(RayTrace(m, new Vector3(3.5f, 1, 0.5f), Vector3.down)));
                Assert.Null(RayTrace(m, new Vector3(0.2f, 1, 0.2f), Vector3.down));
                Assert.Equal(FLOOR, Id(RayTrace(m, new Vector3(0.2f, 1, 0.2f), Vector3.down, in_any_group: true)));
            }
        }

        /// <summary>
        /// Positive when a, b, c turn counterclockwise as seen from the side the normal points to.
        /// </summary>
        static float Orientation(Vector3[] v, int[] t, int i, Vector3 normal) =>
            Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), normal);

        [Fact]
        public void Face_with_a_hole_is_meshed_around_the_hole()
        {
            using (var m = new LoadedModel(new double[0]))
            {
                FaceGeometry floor = m.Face(FLOOR), wall = m.Face(WALL);
                LargeSketch sketch = floor.group_geom.GetLargeSketch();
                Mesh front = sketch.ExtractMesh(new List<int> { floor._ls_index1 });
                Mesh back = sketch.ExtractMesh(new List<int> { floor._ls_index2 });
                Mesh wall_front = sketch.ExtractMesh(new List<int> { wall._ls_index1 });

                Vector3[] v = front.vertices;
                int[] t = front.triangles;
                Assert.Equal(8 * 3, t.Length);      // 8 points, one hole: 8 + 2 - 2 triangles
                float area = 0;
                // Sums the triangle areas and checks that no centroid or edge midpoint lies
                // strictly inside the hole; the 1e-4 margin lets points lying on the hole's border
                // pass.
                for (int i = 0; i < t.Length; i += 3)
                {
                    area += 0.5f * Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude;
                    Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                    foreach (Vector3 p in new[] { (a + b + c) / 3, (a + b) / 2, (b + c) / 2, (c + a) / 2 })
                        Assert.False(p.x > 0.4001f && p.x < 0.5999f && p.z > 0.4001f && p.z < 0.5999f, "triangle over the hole");
                }
                Assert.Equal(1 - 0.2f * 0.2f, area, 4);

                // the front turns like the front of a plain quad (meshed without the triangulator), the back the other way
                float quad = Orientation(wall_front.vertices, wall_front.triangles, 0, Vector3.right);
                for (int i = 0; i < t.Length; i += 3)
                {
                    Assert.True(Orientation(v, t, i, Vector3.up) * quad > 0);
                    Assert.True(Orientation(back.vertices, back.triangles, i, Vector3.up) * quad < 0);
                }
            }
        }

        [Fact]
        public void FindClosest_prefers_a_vertex_then_an_edge_then_a_face()
        {
            using (var m = new LoadedModel(new double[0]))
            {
                Selection.Select Find(double x, double y, double z, int ignore) =>
                    NewClosestFinder.FindClosest(m.selection, null, V(x, y, z), ignore, null);

                // (0.02, 0.005, 0.005) is within reach of the corner, of the edge z = 0 and of the floor
                var vertex = Find(0.02, 0.005, 0.005, 0);
                // From (0.02, 0.005, 0.005), the corner is about 0.0212 away, the edge 0.0071 and
                // the floor 0.005, yet the vertex is chosen. In FindClosest, ignore bit 1 drops
                // vertices, 2 drops edges and 4 drops faces; each result below is the point's
                // projection onto what was hit.
                Assert.IsType<Selection.SelectVertex>(vertex);
                Near(V(0, 0, 0), vertex.GetPoint());
                var edge = Find(0.02, 0.005, 0.005, 1);
                Assert.Equal("edge", edge.GetText(""));
                Near(V(0.02, 0, 0), edge.GetPoint());
                var face = Assert.IsType<Selection.SelectOnFace>(Find(0.02, 0.005, 0.005, 1 | 2));
                Assert.Equal(FLOOR, face.face.entity_id);
                Near(V(0.02, 0, 0.005), face.GetPoint());
                Assert.IsType<Selection.SelectVoid>(Find(0.02, 0.005, 0.005, 1 | 2 | 4));

                Assert.IsType<Selection.SelectVoid>(Find(0.2, 0.02, 0.02, 0));      // too far from the floor (0.02) and its edge (0.028)
                Assert.IsType<Selection.SelectVoid>(Find(0.5, 0.01, 0.5, 0));       // above the hole
                // The point is about 0.014 from the hole's border edge z = 0.4 and right over that
                // edge's midpoint, which is what it snaps to.
                var midpoint = Find(0.5, 0.01, 0.41, 0);                            // near the middle of the hole's border
                Assert.Equal("midpoint", midpoint.GetText(""));
                Near(V(0.5, 0, 0.4), midpoint.GetPoint());

                Assert.IsType<Selection.SelectVoid>(Find(3.5, 0.01, 0.5, 0));
                // With 32, the group comes back as a whole with its point in world coordinates;
                // item_select holds the face hit in the group's own space, 3 less in x.
                var group = Assert.IsType<Selection.SelectGroup>(Find(3.5, 0.01, 0.5, 32));
                Assert.Equal(GROUP, group.topggeom.gdef.group_id);
                Near(V(3.5, 0, 0.5), group.GetPoint());
                Near(V(0.5, 0, 0.5), Assert.IsType<Selection.SelectOnFace>(group.item_select).GetPoint());   // in the group's coordinates
            }
        }
    }
}
