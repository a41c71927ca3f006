/*
 * Shows a translucent sphere of a given radius around a point, as one overlay per call from an
 * OverlayList. A template holding a generated sphere mesh and a translucent material is built on
 * the first call and then used as the prefab, so later calls only position and scale the copy they
 * get.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // A see-through sphere showing a distance around a point (e.g. what the notes' eraser removes)
    public class O_SnapDistance : Overlay
    {
        static readonly Color SPHERE_COLOR = new Color(1f, 1f, 1f, 0.25f);
        const int LONGITUDES = 16, LATITUDES = 8;

        static O_SnapDistance template;

        // center and radius in the Model's coordinates
        public static void OverlaySnapDistance(OverlayList ovs, Vector3d center, double radius)
        {
            // Unity's null test also catches a destroyed template, which is then built again.
            if (!template)
            {
                var go = new GameObject("O_SnapDistance");
                GrayTool.Prefabify(go);
                go.AddComponent<MeshFilter>().sharedMesh = MakeSphere();
                go.AddComponent<MeshRenderer>().sharedMaterial = Selection.GetMaterial(SPHERE_COLOR);
                template = go.AddComponent<O_SnapDistance>();
            }
            var sphere = ovs.NextOverlay(template);
            sphere.transform.localPosition = (Vector3)center;
            // The mesh has diameter 1, so the scale is the diameter: radius 0.1 gives scale 0.2.
            sphere.transform.localScale = Vector3.one * (float)(2 * radius);
        }

        // diameter 1
        static Mesh MakeSphere()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int lat = 0; lat <= LATITUDES; lat++)
            {
                float theta = Mathf.PI * lat / LATITUDES;
                for (int lon = 0; lon <= LONGITUDES; lon++)
                {
                    float phi = 2 * Mathf.PI * lon / LONGITUDES;
                    vertices.Add(0.5f * new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                                                    Mathf.Sin(theta) * Mathf.Sin(phi)));
                    if (lat > 0 && lon > 0)
                    {
                        // Each row has LONGITUDES + 1 = 17 vertices, repeating the seam; a is the
                        // new vertex, b its left neighbour, c the one above in the previous row
                        // and d above-left, and two triangles fill that quad, 256 in all.
                        int a = vertices.Count - 1, b = a - 1, c = a - LONGITUDES - 1, d = c - 1;
                        triangles.AddRange(new[] { d, b, a, d, a, c });
                    }
                }
            }
            var mesh = new Mesh { name = "snap distance sphere" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
