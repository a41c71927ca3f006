/*
 * Holds the shown note lines by key, along with their segments in a BVH for hovering and one line
 * mesh per color. SetNoteLines clears everything and then takes the delta path. SetNoteLinesDelta
 * hides removed keys, reads each note's points from the raw bytes, and replaces any line shown
 * under the same key. ShowNoteLine and HideNoteLine keep note_lines, segments and bvh in step, and
 * they mark the line's color dirty. LateUpdate then rebuilds each dirty color's mesh from all
 * shown lines of that color, or removes the mesh when none is left. AddNewNoteLine shows a locally
 * drawn line under next_key, which stays above every key shown so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4
{
    // The note lines: free-hand polylines drawn in VR (T_Note) and kept by SketchUp.  SketchUp sends
    //   {"cmd":"notes","notes":[{"key":k,"color":c,"newlayer":layer}, ...],"rawlength":n}
    //       all the note lines, and
    //   {"cmd":"notes_delta","notes":[...],"id_list":[removed keys],"rawlength":n}
    //       the changed or new ones and the removed ones;
    // the raw bytes hold the points of each note of "notes" in order: the count, then x, y, z of
    // each point in SketchUp's convention (inches, Z up), all as little-endian 32-bit floats.
    // The lines are shown with one mesh per color, and their segments are in a BVH for hovering.
    public class NoteLines : MonoBehaviour
    {
        public static readonly Color DELETE_COLOR = new Color(1f, 0.15f, 0.15f, 0.6f);

        /// <summary>
        /// When this is null, GetNoteMaterial falls back to a new Unlit/Color material.
        /// </summary>
        public Material noteMaterial;     // the base of the note materials, one per color

        // a segment of a note line: its bbox, and which of its corners is the first point
        public class NodeLinePoint : BVH.BVHNodeBase
        {
            public int line_key;
            /// <summary>
            /// The segment is kept only as its bbox plus these flags. Each flag tells whether the
            /// first point holds the maximum on that axis, so the two points are opposite corners
            /// of the box. For example, p1 (2,0,5) and p2 (1,3,5) set x only, giving the box
            /// (1,0,5)-(2,3,5), from which GetSegment rebuilds both points.
            /// </summary>
            public bool pt1_x_max, pt1_y_max, pt1_z_max;

            public NodeLinePoint() { }

            public NodeLinePoint(int line_key, Vector3 p1, Vector3 p2)
            {
                this.line_key = line_key;
                pt1_x_max = p1.x > p2.x;
                pt1_y_max = p1.y > p2.y;
                pt1_z_max = p1.z > p2.z;
                bbox = new BVH.BBox(Vector3.Min(p1, p2), Vector3.Max(p1, p2));
            }

            public void GetSegment(out Vector3 p1, out Vector3 p2)
            {
                Vector3 lo = bbox.min, hi = bbox.max;
                p1 = new Vector3(pt1_x_max ? hi.x : lo.x, pt1_y_max ? hi.y : lo.y, pt1_z_max ? hi.z : lo.z);
                p2 = new Vector3(pt1_x_max ? lo.x : hi.x, pt1_y_max ? lo.y : hi.y, pt1_z_max ? lo.z : hi.z);
            }

            public float Distance2(Vector3 point)
            {
                GetSegment(out Vector3 p1, out Vector3 p2);
                Vector3 seg = p2 - p1;
                float len2 = seg.sqrMagnitude;
                // The projection is clamped to the segment; a zero-length segment is measured from
                // p1.
                float t = len2 > 0 ? Mathf.Clamp01(Vector3.Dot(point - p1, seg) / len2) : 0;
                return (p1 + seg * t - point).sqrMagnitude;
            }
        }

        // Makes a mesh of polylines (a "broken line" each), as lines.
        public class BrokenLineRenderer
        {
            readonly Mesh mesh;
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<int> indices = new List<int>();

            public BrokenLineRenderer(Mesh mesh)
            {
                this.mesh = mesh;
            }

            /// <summary>
            /// A line with fewer than two points adds vertices but no indices, so it leaves the
            /// renderer empty.
            /// </summary>
            public bool IsEmpty => indices.Count == 0;

            public void AddBrokenLine(Vector3[] points)
            {
                // Indices are offset by the vertices already added, and each consecutive pair is
                // one segment under MeshTopology.Lines. For example, 3 points after 5 vertices
                // give the pairs 5-6 and 6-7.
                int start = vertices.Count;
                vertices.AddRange(points);
                for (int i = 1; i < points.Length; i++)
                {
                    indices.Add(start + i - 1);
                    indices.Add(start + i);
                }
            }

            // keepCollider: the mesh stays readable on the CPU (for colliders); otherwise it is
            // only for drawing.
            public void MakeMesh(bool keepCollider = true)
            {
                // Clearing first drops the old indices of a reused mesh before its vertices are
                // replaced.
                mesh.Clear();
                mesh.SetVerticesAndIndexFormat(vertices);
                mesh.SetIndices(indices, MeshTopology.Lines, 0);
                // UploadMeshData is passed !keepCollider as its markNoLongerReadable argument, so
                // the default keeps the CPU copy.
                mesh.UploadMeshData(!keepCollider);
            }
        }

        /// <summary>
        /// segments holds the BVH nodes of each shown line under the same key, so HideNoteLine can
        /// remove exactly those from bvh.
        /// </summary>
        readonly Dictionary<int, QNoteLine> note_lines = new Dictionary<int, QNoteLine>();
        readonly Dictionary<int, List<NodeLinePoint>> segments = new Dictionary<int, List<NodeLinePoint>>();
        BVH.BVH bvh = new BVH.BVH();
        readonly Dictionary<uint, GameObject> color_objects = new Dictionary<uint, GameObject>();
        /// <summary>
        /// Colors whose mesh LateUpdate must rebuild.
        /// </summary>
        readonly HashSet<uint> dirty_colors = new HashSet<uint>();
        MaterialCache material_cache;
        int next_key = 1;

        public Material GetNoteMaterial(Color color)
        {
            // The cache is made on first use; passing null as the property changes the main color.
            if (material_cache == null)
                material_cache = new MaterialCache(noteMaterial != null ? noteMaterial : new Material(Shader.Find("Unlit/Color")), null);
            return material_cache.Get(color);
        }

        // An object that shows 'mesh' in 'color', under 'parent'.
        public GameObject CreateRendererLine(Mesh mesh, Color color, Transform parent)
        {
            var go = new GameObject("Note Lines " + color);
            go.transform.SetParent(parent, false);
            Model.SetNoTransform(go.transform);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = GetNoteMaterial(color);
            return go;
        }

        // the points in SketchUp's convention, as KSetNote sends them
        public static float[] Vec3aFloat(QNoteLine qnl)
        {
            var pts = qnl.pts ?? new Vector3[0];
            var result = new float[pts.Length * 3];
            for (int i = 0; i < pts.Length; i++)
            {
                // Divides by INCH and swaps y and z, which undoes the conversion in ReadPoints.
                result[3 * i] = (float)(pts[i].x / QCommand.INCH);
                result[3 * i + 1] = (float)(pts[i].z / QCommand.INCH);
                result[3 * i + 2] = (float)(pts[i].y / QCommand.INCH);
            }
            return result;
        }

        static void ReadPoints(QNoteLine[] notes, byte[] rawdata)
        {
            // The layout for each note is a point count followed by three floats per point.
            int pos = 0;
            float Next()
            {
                // Reading past the end gives 0 instead of throwing, so a truncated point gets zero
                // coordinates.
                float f = pos + 4 <= rawdata.Length ? BitConverter.ToSingle(rawdata, pos) : 0f;
                pos += 4;
                return f;
            }
            foreach (var qnl in notes)
            {
                // Once no room is left for a count, the remaining notes keep whatever pts they
                // already had.
                if (rawdata == null || pos + 4 > rawdata.Length)
                    break;
                // The count is stored as a float; a negative one gives no points. For example, 2.0
                // followed by six floats makes two points.
                var pts = new Vector3[Math.Max(0, (int)Next())];
                for (int i = 0; i < pts.Length; i++)
                {
                    float x = Next(), y = Next(), z = Next();
                    // Takes SketchUp's Z-up (x, y, z) as (x, z, y) here and scales it by INCH.
                    pts[i] = new Vector3(x, z, y) * (float)QCommand.INCH;
                }
                qnl.pts = pts;
            }
        }

        public void ClearNoteLines()
        {
            note_lines.Clear();
            segments.Clear();
            // A new BVH replaces removing every node one by one.
            bvh = new BVH.BVH();
            foreach (var go in color_objects.Values)
                if (go)
                {
                    // The meshes are created by LateUpdate and owned here, so they are destroyed
                    // along with their objects.
                    Destroy(go.GetComponent<MeshFilter>().sharedMesh);
                    Destroy(go);
                }
            color_objects.Clear();
            dirty_colors.Clear();
        }

        public void SetNoteLines(QNoteLine[] notes, byte[] rawdata)
        {
            // A full set is a clear followed by a delta that removes no keys.
            ClearNoteLines();
            SetNoteLinesDelta(notes, null, rawdata);
        }

        public void SetNoteLinesDelta(QCommand command, byte[] rawdata)
        {
            SetNoteLinesDelta(command.notes, command.id_list, rawdata);
        }

        void SetNoteLinesDelta(QNoteLine[] notes, int[] removed, byte[] rawdata)
        {
            // Keys that are not shown are ignored.
            foreach (int key in removed ?? new int[0])
                if (note_lines.TryGetValue(key, out var old))
                    HideNoteLine(old);
            if (notes == null)
                return;
            // ReadPoints takes the bytes in the order of notes, so that order must match the raw
            // data.
            ReadPoints(notes, rawdata ?? new byte[0]);
            foreach (var qnl in notes)
            {
                // HideNoteLine marks the old color dirty, so a line that changes color also leaves
                // its old mesh.
                if (note_lines.TryGetValue(qnl.key, out var old))
                    HideNoteLine(old);
                ShowNoteLine(qnl);
            }
        }

        void ShowNoteLine(QNoteLine qnl)
        {
            note_lines[qnl.key] = qnl;
            // Keeps next_key above every key shown, so AddNewNoteLine never reuses one.
            next_key = Math.Max(next_key, qnl.key + 1);
            var list = new List<NodeLinePoint>();
            var pts = qnl.pts ?? new Vector3[0];
            // n points make n-1 segments; a one-point line adds none and cannot be hovered.
            for (int i = 1; i < pts.Length; i++)
            {
                var nlp = new NodeLinePoint(qnl.key, pts[i - 1], pts[i]);
                bvh.AddObject(nlp);
                list.Add(nlp);
            }
            segments[qnl.key] = list;
            dirty_colors.Add(qnl.color);
        }

        // A new note line, shown at once, before SketchUp has it; in the current notes layer.
        public QNoteLine AddNewNoteLine(uint color, Vector3[] pts)
        {
            var qnl = new QNoteLine
            {
                key = next_key,
                color = color,
                pts = pts,
                newlayer = Dialog.SettingsLayers.current_notes_layer_name,
            };
            ShowNoteLine(qnl);
            return qnl;
        }

        // Stops showing the note line (its points stay in 'qnl').
        public void HideNoteLine(QNoteLine qnl)
        {
            // Hides only when this very object is shown under its key, so a stale QNoteLine cannot
            // remove the newer line that replaced it.
            if (!note_lines.TryGetValue(qnl.key, out var shown) || shown != qnl)
                return;
            note_lines.Remove(qnl.key);
            foreach (var nlp in segments[qnl.key])
                bvh.RemoveObject(nlp);
            segments.Remove(qnl.key);
            dirty_colors.Add(qnl.color);
        }

        public bool FetchQNoteLine(int key, out QNoteLine qnl)
        {
            return note_lines.TryGetValue(key, out qnl);
        }

        // Calls 'found' with each segment closer than 'distance' to 'center', and its distance squared.
        public void HoverOverSegments(Vector3d center, double distance, Action<NodeLinePoint, float> found)
        {
            Vector3 c = center;
            float d2max = (float)(distance * distance);
            bvh.LocateSelect(node_base =>
            {
                // Clamping c into the box gives the box's closest point to c. Farther nodes are
                // skipped, and inner nodes return true so the search goes into them.
                Vector3 p = Vector3.Min(node_base.bbox.max, Vector3.Max(node_base.bbox.min, c));
                if ((p - c).sqrMagnitude > d2max)
                    return false;
                if (node_base is NodeLinePoint nlp)
                {
                    float d2 = nlp.Distance2(c);
                    if (d2 <= d2max)
                        found(nlp, d2);
                    // A segment has nothing below it, so the search does not go further.
                    return false;
                }
                return true;
            });
        }

        // The closest point of the note lines closer than 'distance' to 'position'.
        public bool HoverOverNodeLine(Vector3d position, double distance, out Vector3d hit)
        {
            Vector3 c = position;
            // A segment gets its exact distance; any other node gets the distance to its box,
            // which is a lower bound for everything it contains.
            var best = bvh.Locate((float)distance, (node_base, current_max) =>
            {
                if (node_base is NodeLinePoint nlp)
                    return Mathf.Sqrt(nlp.Distance2(c));
                Vector3 p = Vector3.Min(node_base.bbox.max, Vector3.Max(node_base.bbox.min, c));
                return (p - c).magnitude;
            }) as NodeLinePoint;
            // When nothing is found, hit is left at position.
            hit = position;
            if (best == null)
                return false;
            best.GetSegment(out Vector3 p1, out Vector3 p2);
            Vector3 seg = p2 - p1;
            // The same clamped projection as in Distance2, this time keeping the closest point
            // itself.
            float t = seg.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(c - p1, seg) / seg.sqrMagnitude) : 0;
            hit = p1 + seg * t;
            return true;
        }

        // One mesh per color, made again for the colors that changed.
        void LateUpdate()
        {
            if (dirty_colors.Count == 0)
                return;
            Transform model_tr = SceneLoader.Get<Model>().transform;
            foreach (uint color in dirty_colors)
            {
                // go is null when the color has no object yet, or false when that object has been
                // destroyed; in both cases a new mesh is made.
                color_objects.TryGetValue(color, out GameObject go);
                var mesh = go ? go.GetComponent<MeshFilter>().sharedMesh : new Mesh();
                var renderer = new BrokenLineRenderer(mesh);
                // The mesh holds the whole color, so every shown line of that color is added, not
                // only the changed ones.
                foreach (var qnl in note_lines.Values.Where(q => q.color == color))
                    renderer.AddBrokenLine(qnl.pts ?? new Vector3[0]);
                // With no segment left in this color, its object and mesh are removed.
                if (renderer.IsEmpty)
                {
                    if (go)
                        Destroy(go);
                    Destroy(mesh);
                    color_objects.Remove(color);
                    continue;
                }
                renderer.MakeMesh();
                // An existing object already shows this mesh, so only a new color needs an object.
                if (!go)
                    color_objects[color] = CreateRendererLine(mesh, QCommand.ColRGB(color), model_tr);
            }
            // Cleared after the loop, since the set cannot change while it is being enumerated.
            dirty_colors.Clear();
        }
    }
}
