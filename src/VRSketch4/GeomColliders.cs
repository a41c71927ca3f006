/*
 * Builds mesh colliders for sketch geometry lazily, spreading the work over frames.
 * MakeCollidersForGeometry attaches a MeshColliderBuilder and adds it to a shared static pending
 * set. When the mesh changes, the builder adds itself to the set again and drops its stale
 * collider. StartLazyMeshBuilding runs one coroutine that rebuilds pending builders, one per
 * frame, while EnsureAllVisibleMeshesNow empties the set at once. Each build copies the
 * non-degenerate triangles into a mesh the builder owns and puts a MeshCollider on a child object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace VRSketch4 {

    public static class GeomColliders {

        /// <summary>
        /// Builders waiting for a rebuild. Being a set, a builder queued twice is built once.
        /// Entries leave when built or in OnDestroy, so a destroyed builder does not stay here.
        /// </summary>
        static HashSet<MeshColliderBuilder> all_pending_mesh_collider_builders = new HashSet<MeshColliderBuilder>();
        /// <summary>
        /// Keeps a second coroutine from starting while one runs; only the end of LazyMeshBuilding
        /// resets it.
        /// </summary>
        static bool lazy_mesh_building_in_progress = false;

        public static void StartLazyMeshBuilding()
        {
            if (all_pending_mesh_collider_builders.Count == 0)
                return;
            if (lazy_mesh_building_in_progress)
                return;
            lazy_mesh_building_in_progress = true;

            SceneLoader.StartCustomCoroutine(LazyMeshBuilding());
        }

        internal static IEnumerator LazyMeshBuilding()
        {
            // Waits one frame first, so builders queued later in the same frame join this run.
            yield return null;

            // Works on a snapshot because the set can change during the yields (Modified,
            // OnDestroy, EnsureAllVisibleMeshesNow), and enumerating a HashSet while it changes
            // throws. Builders queued after the snapshot wait for the next StartLazyMeshBuilding.
            List<MeshColliderBuilder> list =
                all_pending_mesh_collider_builders.ToList();

            foreach (var mcb in list)
            {
                // First pass builds only live builders whose objects are active. A false Remove
                // means the builder was already taken out elsewhere, so it is not built twice.
                if (mcb && mcb.gameObject.activeSelf
                        && all_pending_mesh_collider_builders.Remove(mcb))
                {
                    mcb.UpdateNow();
                    yield return null;
                }
            }

            // Second pass builds the builders the first pass left, such as inactive ones, still
            // one per frame.
            foreach (var mcb in list)
            {
                if (all_pending_mesh_collider_builders.Remove(mcb))
                {
                    Debug.Assert(mcb);
                    mcb.UpdateNow();
                    yield return null;
                }
            }

            lazy_mesh_building_in_progress = false;
        }

        public static void EnsureAllVisibleMeshesNow()
        {
            if (all_pending_mesh_collider_builders.Count == 0)
                return;

            // Swaps in a fresh set before building, so a running LazyMeshBuilding finds these
            // builders gone and skips them.
            var keep = all_pending_mesh_collider_builders;
            all_pending_mesh_collider_builders = new HashSet<MeshColliderBuilder>();

            foreach (var mcb in keep)
            {
                Debug.Assert(mcb);
                mcb.UpdateNow();
            }
        }

        public class MeshColliderBuilder : MonoBehaviour, LargeSketch.IMeshModified
        {
            public const int LARGESKETCHMESH_LAYER = 10;
            public const int FREEFALLING_LAYER = 12;

            /// <summary>
            /// Created by TryExtractSolidMesh and owned here; Clear and OnDestroy destroy it.
            /// </summary>
            Mesh own_mesh;
            MeshCollider mc;

            /// <summary>
            /// Keeps only Triangles-topology submeshes, and from them only triangles whose
            /// cross-product length lies between 1e-5 and 1e9. All vertices are copied unchanged,
            /// so the original indices stay valid in the single output submesh. Returns false with
            /// a null mesh when no triangle survives, so no empty collider is made.
            /// </summary>
            static bool TryExtractSolidMesh(MeshFilter mf, out Mesh mesh)
            {
                Mesh old_mesh = mf.sharedMesh;
                var vertices = old_mesh.vertices;
                var new_indices = new List<int>();

                for (int submesh = 0; submesh < old_mesh.subMeshCount; submesh++)
                {
                    if (old_mesh.GetTopology(submesh) != MeshTopology.Triangles)
                        continue;

                    int[] indices = old_mesh.GetIndices(submesh);
                    for (int i = 0; i < indices.Length - 2; i += 3)
                    {
                        Vector3 a = vertices[indices[i]];
                        Vector3 b = vertices[indices[i + 1]];
                        Vector3 c = vertices[indices[i + 2]];
                        // The cross-product length is twice the triangle area; comparing squares
                        // avoids a square root. Example: a right triangle with legs 0.001 gives
                        // 1e-6, below 1e-5, and is dropped.
                        float cross = Vector3.Cross(b - a, c - a).sqrMagnitude;
                        if (cross > 1e-5f * 1e-5f && cross < 1e9f * 1e9f)
                        {
                            new_indices.Add(indices[i + 0]);
                            new_indices.Add(indices[i + 1]);
                            new_indices.Add(indices[i + 2]);
                        }
                    }
                }
                if (new_indices.Count == 0)
                {
                    mesh = null;
                    return false;
                }
                mesh = new Mesh();
                MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
                mesh.SetTriangles(new_indices, 0);
                return true;
            }

            void Clear()
            {
                // The collider lives on its own child object, so destroying that child removes it.
                if (mc)
                    Object.Destroy(mc.gameObject);
                mc = null;

                if (own_mesh)
                    Object.Destroy(own_mesh);
                own_mesh = null;
            }

            public void UpdateNow()
            {
                // Clears first so repeated calls never stack colliders or leak the previous mesh.
                Clear();
                if (TryExtractSolidMesh(GetComponent<MeshFilter>(), out own_mesh))
                {
                    var go = new GameObject("collider");
                    go.transform.parent = transform;
                    // Identity local transform keeps the collider aligned with the parent's mesh.
                    Model.SetNoTransform(go.transform);
                    go.layer = LARGESKETCHMESH_LAYER;

                    mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = own_mesh;
                }
            }

            /// <summary>
            /// Queues this builder again and drops the collider at once. The rebuild waits for the
            /// next lazy pass or EnsureAllVisibleMeshesNow.
            /// </summary>
            void LargeSketch.IMeshModified.Modified()
            {
                all_pending_mesh_collider_builders.Add(this);
                Clear();
            }

            private void OnDestroy()
            {
                all_pending_mesh_collider_builders.Remove(this);
                if (own_mesh)
                    Object.Destroy(own_mesh);
            }
        }

        public static void MakeCollidersForGeometry(GameObject go_o_geom)
        {
            var mcb = go_o_geom.AddComponent<MeshColliderBuilder>();
            // No collider exists until a build pass runs.
            all_pending_mesh_collider_builders.Add(mcb);
        }
    }
}
