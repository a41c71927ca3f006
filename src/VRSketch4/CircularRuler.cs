using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.Dialog;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4 {

    public class CircularRuler : MonoBehaviour {
        public const float DEFAULT_SIZE = 0.075f;
        public const float DEFAULT_INNER_SIZE = 0.060f;
        /// <summary>
        /// One cached mesh per variant index, shared by every ruler through sharedMesh, so it must
        /// not be edited per instance; only indices 0 and 1 are valid.
        /// </summary>
        static Mesh[] ruler_meshes = new Mesh[2];
        public int meshVariant;

        public struct RulerOrientation {
            public Vector3d axis;
            public Vector3d start;

            public void SetOrientation(Vector3d axis) { SetOrientation(axis, Vector3d.zero); }
            public void SetOrientation(Quaternion rot) {
                SetOrientation(rot * Vector3.forward, rot * Vector3.right);
            }
            /// <summary>
            /// Leaves axis unit length and start a unit vector perpendicular to it, so Upwards() is
            /// also unit and perpendicular.
            /// </summary>
            public void SetOrientation(Vector3d axis, Vector3d start) {
                axis = axis.normalized;
                start = Vector3d.ProjectOnPlane(start, axis);
                // The comparison is on squared length, i.e. start shorter than 1e-5 after
                // projection, meaning it was nearly parallel to axis.
                if (start.sqrMagnitude < 1e-5 * 1e-5) {
                    // (z, 0, -x) has zero dot product with the axis, so it is perpendicular unless
                    // the axis is vertical and the vector vanishes.
                    start = new Vector3d(axis.z, 0, -axis.x);
                    start = Vector3d.ProjectOnPlane(start, axis);
                    if (start.sqrMagnitude < 1e-5 * 1e-5) {
                        // Only reached for a vertical axis, where the X axis is already
                        // perpendicular.
                        start = Vector3d.right;
                        start = Vector3d.ProjectOnPlane(start, axis);
                    }
                }
                this.axis = axis;
                this.start = start.normalized;
            }
            public Vector3d Upwards() { return Vector3d.Cross(axis, start); }
            public Quaternion GetRot() { return Quaternion.LookRotation(axis, Upwards()); }
        }

        static Mesh GetRulerMesh(int mesh_variant) {
            if (ruler_meshes[mesh_variant] != null)
                return ruler_meshes[mesh_variant];

            var vertices = new List<Vector3>();
            var indices = new List<int>();

            // Outer circle: 72 points 5 degrees apart (PI/36), each joined to the next, with the
            // last one joined back to index 0.
            for (int i = 0; i < 72; i++) {
                float theta = i * (Mathf.PI / 36f);
                vertices.Add(new Vector3(Mathf.Cos(theta) * DEFAULT_SIZE,
                                         Mathf.Sin(theta) * DEFAULT_SIZE, 0));
                indices.Add(vertices.Count - 1);
                indices.Add(i < 71 ? vertices.Count : 0);
            }

            if (mesh_variant == 0) {
                /* Draw ticks every 5 degrees, with higher ticks every 15 degrees */
                for (int i = 0; i < 72; i++) {
                    // Every third tick (every 15 degrees) reaches 0.060 m, the others 0.069 m;
                    // scaling the rim point by 0.060/0.075 = 0.8 gives the long tick.
                    float size = (i % 3 == 0) ? DEFAULT_INNER_SIZE : 0.069f;

                    vertices.Add(vertices[i] * (size / DEFAULT_SIZE));
                    indices.Add(i);
                    indices.Add(vertices.Count - 1);
                }

                /* two inner circular segments, symmetric across the X axis */
                int start = vertices.Count;
                // Arcs from 15 to 165 degrees at radius 0.05, added as pairs (upper point, then
                // its mirror), so the upper point is Count-2 and the lower is Count-1.
                for (int i = 3; i <= 33; i += 1) {
                    float theta = i * (Mathf.PI / 36f);
                    Vector3 v = new Vector3(Mathf.Cos(theta) * 0.05f,
                                            Mathf.Sin(theta) * 0.05f, 0);
                    vertices.Add(v);
                    v.y = -v.y;
                    vertices.Add(v);
                    if (i < 33) {
                        // These indices refer to the next pair, which is added in the next
                        // iteration; the last pair (i = 33) has no successor and is skipped.
                        indices.Add(vertices.Count - 2);
                        indices.Add(vertices.Count - 0);
                        indices.Add(vertices.Count - 1);
                        indices.Add(vertices.Count + 1);
                    }
                }
                // Straight chords between the two ends of each arc close the upper and lower
                // shapes.
                indices.Add(start);
                indices.Add(vertices.Count - 2);
                indices.Add(start + 1);
                indices.Add(vertices.Count - 1);
            }

            var mesh = new Mesh();
            mesh.SetVertices(vertices);
            /* We use lines only (leave triangles empty) */
            mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0, calculateBounds: true);
            ruler_meshes[mesh_variant] = mesh;
            return mesh;
        }

        void Start() {
            GetComponent<MeshFilter>().sharedMesh = GetRulerMesh(meshVariant);
        }

        /* Utility functions to help Selection and ToolGeometries "snap" rulers
         * to interesting faces and create consistency between multiple rulers
         */
        public static void GetRulerOrientation(Selection.Select closest,
                                               Quaternion ctrl_rotation,
                                               ref RulerOrientation orientation)
        {
            /* Priority: 1. planes of the selected geometry (which might put the
             * ruler in an unexpected orientation, but hopefully it's the best
             * guess); 2. a perpendicular vector to the current axis (hopefully
             * the user is trying to refine a ruler plane); 3. the ctrl's
             * rotation (the user is "starting from zero").
             */
            var selected = closest.GetAbstractGeometries(true);
            // best starts below any possible |dot| so that even a face perpendicular to the axis
            // is picked.
            Vector3d normal = Vector3d.zero;
            double best = -1;
            // A zero axis would make every dot product zero; up gives the comparison a direction.
            if (orientation.axis == Vector3d.zero)
                orientation.axis = Vector3d.up;

            if (selected != null)
                foreach (AbstractGeometry ag in selected)
                    if (ag is FaceGeometry) {
                        var fgeom = (FaceGeometry)ag;
                        var n = fgeom.GetLocalPlane().normal;
                        // Absolute value: a face normal pointing either way along the current axis
                        // counts the same.
                        double magnitude = Math.Abs(Vector3d.Dot(n, orientation.axis));
                        if (magnitude > best) {
                            normal = n;
                            best = magnitude;
                        }
                    }

            // No face normal was found, so the ruler follows the controller rotation.
            if (normal == Vector3d.zero)
                orientation.SetOrientation(ctrl_rotation);
            else
                orientation.SetOrientation(normal);
        }

        /* in space coords */
        public static float OverlayRuler(Vector3d center,
                                         RulerOrientation orientation,
                                         float real_radius = DEFAULT_SIZE /*in meters*/,
                                         int mesh_variant = 0,
                                         Color? forced_color = null)
        {
            Color color;
            if (forced_color == null) {
                int _;
                // Without a forced color, the color reflects how the ruler axis aligns.
                int alignment = ToolBase.AlignmentOfEdge(orientation.axis, out _);
                color = Selection.COLOR_FOR_ALIGNMENT[alignment];
            }
            else
                color = forced_color.Value;
            Material material = Selection.GetMaterial(color);

            /* Meh.  ToolGeometries must not use Selection's prefabs */
            Selection sel = SceneLoader.Get<Selection>();
            O_PointerWithMat pointer = ToolBase.OverlayPointer(
                center, orientation.GetRot(),
                sel.rulerPrefabs[mesh_variant],
                material);

            // Scaled relative to the prefab's size; e.g. real_radius 0.15 doubles the current
            // scale.
            pointer.transform.localScale *= real_radius / DEFAULT_SIZE;

            // Returns the radius implied by the resulting scale, not the requested one.
            return pointer.transform.localScale.y * DEFAULT_SIZE;
        }

        public static Plane FindCommonPlaneToAlignTo(Plane[] snap_ruler_to_planes,
                                                     Selection.Select closest,
                                                     Plane previous_plane)
        {
            Vector3d point = closest.GetPoint();
            Selection selection = SceneLoader.Get<Selection>();
            double dist_face_min = selection.DistanceFaceMin();
            AffineSpace.AffineSubspace face_subspace = closest.GetSubspace();
            AffineSpace.AffineSubspace ruler_subspace = null;
            Plane ruler_plane = null;

            /* Try and find a plane that encloses the cursor.  We go through
             * the list of interesting planes until such a plane is found.
             * `i = -1` is a special case: the `previous_plane` is tried
             * first, and if it encloses the cursor it is kept without
             * looking any further.
             */
            for (int i = -1; i < snap_ruler_to_planes.Length; i++) {
                Plane p;
                if (i < 0) {
                    p = previous_plane;
                }
                else {
                    p = snap_ruler_to_planes[i];
                }
                if (p == null)
                    continue;

                /* Find the intersection of the target plane with the current subspace. */
                var subspace = face_subspace;
                // subspace is reset from face_subspace on each pass because TryIntersect replaces
                // it through the ref.
                if (AffineSpace.AffineSubspace.TryIntersect(ref subspace, p)) {
                    double distance = subspace.AbsoluteDistanceToPoint(point);

                    /* Potential alternative criteria: relative distance in
                     * "FixedMetric" or"OrthometricMetric" of "point" and "ruler_subspace";
                     * or minimal angle...
                     */
                    if (distance < dist_face_min) {
                        // The limit shrinks, so a later plane replaces the current one only if
                        // strictly closer.
                        dist_face_min = distance;
                        ruler_subspace = subspace;
                        ruler_plane = p;
                        // previous_plane wins as soon as it is close enough, so the ruler stays on
                        // it rather than jumping to a closer plane.
                        if (i < 0)
                            break;
                    }
                }
            }

            // The cursor point is moved onto the chosen intersection; with no match, closest is
            // left unchanged and null is returned.
            if (ruler_subspace != null)
                closest.Adjust(ruler_subspace.ProjectPointInside(point));
            return ruler_plane;
        }
    }
}
