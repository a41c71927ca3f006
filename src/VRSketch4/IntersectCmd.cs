/*
 * Builds one mesh that every instance shares and assigns it to this object's MeshFilter. Submesh 0
 * holds two perpendicular quads, one in the y = 0 plane and one in the z = 0 plane, drawn as
 * triangles. Submesh 1 holds four short parallel line segments along x.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class IntersectCmd : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is built by the first Start and reused by every later instance.
        /// </summary>
        static Mesh static_mesh;

        void Start()
        {
            if (static_mesh == null)
            {
                static_mesh = new Mesh();
                // The first eight vertices are repeated as indices 8 to 15 so that each quad can
                // be drawn from both sides.
                static_mesh.vertices = new Vector3[]{
                    new Vector3(-1, 0, 1),
                    new Vector3(-1, 0, -1),
                    new Vector3(2, 0, -1),
                    new Vector3(2, 0, 1),

                    new Vector3(1, -1, 0),
                    new Vector3(1, 1, 0),
                    new Vector3(-2, 1, 0),
                    new Vector3(-2, -1, 0),

                    new Vector3(-1, 0, 1),
                    new Vector3(-1, 0, -1),
                    new Vector3(2, 0, -1),
                    new Vector3(2, 0, 1),

                    new Vector3(1, -1, 0),
                    new Vector3(1, 1, 0),
                    new Vector3(-2, 1, 0),
                    new Vector3(-2, -1, 0),

                    new Vector3(-1, -0.01f, -0.01f),
                    new Vector3( 1, -0.01f, -0.01f),

                    new Vector3(-1, -0.01f, 0.01f),
                    new Vector3( 1, -0.01f, 0.01f),

                    new Vector3(-1, 0.01f, -0.01f),
                    new Vector3( 1, 0.01f, -0.01f),

                    new Vector3(-1, 0.01f, 0.01f),
                    new Vector3( 1, 0.01f, 0.01f),
                };

                // Indices 8 to 15 are wound in reverse. Because the back faces have their own
                // vertices, RecalculateNormals gives them opposite normals instead of averaging
                // them to zero with the front faces.
                static_mesh.SetTriangles(new int[]{
                    0, 1, 2, 0, 2, 3,
                    4, 5, 6, 4, 6, 7,
                    8, 10, 9, 8, 11, 10,
                    12, 14, 13, 12, 15, 14,
                },
                0);

                static_mesh.RecalculateNormals();

                // The line submesh is added only after the normals are computed from the
                // triangles.
                static_mesh.subMeshCount = 2;
                static_mesh.SetIndices(new int[]{
                    16, 17, 18, 19, 20, 21, 22, 23,
                },
                MeshTopology.Lines, 1);
            }

            // GetComponent returns null when the object has no MeshFilter, and this line then
            // throws.
            gameObject.GetComponent<MeshFilter>().sharedMesh = static_mesh;
        }
    }
}
