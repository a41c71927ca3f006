using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRSketch4
{
    /* The teleport beam, in world coordinates: the parabola startPos + projectileVelocity t +
     * current_half_gravity t², up to arcHitTime, and a vertical beam at floor_point if any (where the user
     * lands).  Its width goes from initial_beam_thickness to final_beam_thickness times BEAM_WIDTH.  DrawArc()
     * builds the mesh and draws it for the frame; the callers call it each frame while the beam shows.
     */
    public class TeleportArc : MonoBehaviour
    {
        const int SEGMENTS = 60;
        const float MAX_TIME = 4.5f;            // seconds of flight shown at most
        const float BEAM_WIDTH = 0.01f;         // meters
        const float FLOOR_BEAM_HEIGHT = 1.2f;   // meters, times final_beam_thickness

        public Material material;       // null: the Teleporter's on the same object, or a plain one

        public Vector3 startPos, projectileVelocity, current_half_gravity;
        public float arcHitTime = float.MaxValue, initial_beam_thickness = 1f, final_beam_thickness = 1f;
        public Vector3? floor_point;
        // for a ghost's arc: what maps the world into the Model when the arc was received, and until when to show it
        public Matrix4x4 movement = Matrix4x4.identity;
        public Timed.Time time_out;

        public Vector3[] points { get; private set; } = new Vector3[0];     // the parabola as drawn
        public Mesh mesh { get; private set; }
        public Color color { get; private set; } = Color.white;
        Material own_material;
        int drawn_frame = -1;

        public bool BeamIsEnabled()
        {
            return drawn_frame >= 0 && Time.frameCount - drawn_frame <= 1;
        }

        public void Hide()
        {
            drawn_frame = -1;
            points = new Vector3[0];
        }

        public void SetColor(Color new_color)
        {
            color = new_color;
            if (own_material != null)
                own_material.color = color;
        }

        public void DrawArc()
        {
            float t_end = Mathf.Min(arcHitTime, MAX_TIME);
            points = new Vector3[SEGMENTS + 1];
            for (int i = 0; i <= SEGMENTS; i++)
            {
                float t = t_end * i / SEGMENTS;
                points[i] = startPos + projectileVelocity * t + current_half_gravity * (t * t);
            }

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i <= SEGMENTS; i++)
            {
                Vector3 dir = points[System.Math.Min(i + 1, SEGMENTS)] - points[System.Math.Max(i - 1, 0)];
                Vector3 side = Vector3.Cross(dir, Vector3.up).normalized;
                if (side == Vector3.zero)
                    side = Vector3.right;
                float width = BEAM_WIDTH * Mathf.Lerp(initial_beam_thickness, final_beam_thickness, (float)i / SEGMENTS);
                AddRibbonPoint(vertices, triangles, points[i], side * (width * 0.5f));
            }
            if (floor_point.HasValue)
            {
                float width = BEAM_WIDTH * final_beam_thickness;
                Vector3 side = Vector3.right * (width * 0.5f);
                AddRibbonPoint(vertices, triangles, floor_point.Value, side, first: true);
                AddRibbonPoint(vertices, triangles, floor_point.Value + Vector3.up * (FLOOR_BEAM_HEIGHT * final_beam_thickness), side);
            }
            if (mesh == null)
                mesh = new Mesh { name = "teleport arc" };
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);

            Graphics.DrawMesh(mesh, Matrix4x4.identity, DrawMaterial(), 0, null, 0, null, ShadowCastingMode.Off, false);
            drawn_frame = Time.frameCount;
        }

        // two vertices across the ribbon at 'p', and the two triangles (both sides) to the previous ones
        static void AddRibbonPoint(List<Vector3> vertices, List<int> triangles, Vector3 p, Vector3 half_side, bool first = false)
        {
            int n = vertices.Count;
            vertices.Add(p - half_side);
            vertices.Add(p + half_side);
            if (n > 0 && !first)
                triangles.AddRange(new[] { n - 2, n - 1, n + 1, n - 2, n + 1, n, n - 2, n + 1, n - 1, n - 2, n, n + 1 });
        }

        Material DrawMaterial()
        {
            if (own_material == null)
            {
                var teleporter = GetComponent<Teleporter>();
                var source = material != null ? material : teleporter != null ? teleporter.teleportMaterial : null;
                own_material = source != null ? new Material(source) : new Material(Shader.Find("Unlit/Color"));
                own_material.color = color;
            }
            return own_material;
        }
    }
}
