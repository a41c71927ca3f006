/*
 * Finds the geometry nearest a point by walking a BVH with a callback that scores each node by
 * squared distance, or by infinity to reject it. The search radius and the face offset come from
 * two static thresholds that ResetDistances copies from the Selection; until it runs they stay
 * zero. Hidden geometry is always rejected. Depending on bits of the ignore mask, inactive groups,
 * edges or face interiors are rejected too. Small score factors let borders and the active group
 * win near-ties.
 */
using BVH;
using UnityEngine;

namespace VRSketch4 {

    public static class ClosestFinder {

        static double distance_vertex_min;
        static double distance_face_min;

        public static void ResetDistances(Selection selection) {
            distance_vertex_min = selection.DistanceVertexMin();
            distance_face_min = selection.DistanceFaceMin();
        }

        public delegate bool FaceFilterDelegate(FaceGeometry fgeom);

        public static AbstractGeometry SearchClosestGeometry(Geometry.BVHAccess bvh_access, Vector3 f_position,
            int ignore = 64, FaceFilterDelegate face_filter = null) {

            // The squared vertex threshold is the starting search radius passed to Locate.
            float distance_vertex_min_2 = (float)distance_vertex_min;
            distance_vertex_min_2 *= distance_vertex_min_2;
            // Added to a face's plane distance, this makes the inside of a face count as farther
            // away. With vertex min 0.05 and face min 0.02 the offset is 0.03: a point 0.01 from
            // the face scores 0.04² and lies inside the 0.05² radius, while a point 0.03 away
            // scores 0.06² and does not, so a face interior is only reached within the face
            // threshold.
            float dist_min_to_face = (float)(distance_vertex_min - distance_face_min);

            /* led to choose the right condition between 'hidden' and 'active' */
            int accept_group = ignore & 96;
            /* to find vertex/border faster */
            bool ignore_edge = ((ignore & 257) != 0) && ((ignore & 2) != 0);
            // Bit 4 of the mask skips the inside of faces, so only their borders are scored.
            bool ignore_face = (ignore & 4) != 0;

            var res = bvh_access.Locate(distance_vertex_min_2,
                delegate (BVHNodeBase node_base, float current_distance_max_2) {
                    // Leaves are real geometry and get the full scoring below. Inner nodes only
                    // get a box distance.
                    if (node_base is AbstractGeometry) {
                        var geom = (AbstractGeometry)node_base;
                        Vector3 pt;
                        if (geom._hidden_flag)
                            return float.PositiveInfinity;
                        // Bits 32 and 64 of the mask pick the group rule: 0 needs the geometry's
                        // group to be active itself, 32 needs is_active_rec, and 64 or 96 (64 is
                        // the default) applies no group check.
                        switch (accept_group) {
                        case 0:
                            if (!geom.group_geom.is_active_self)
                                return float.PositiveInfinity;
                            break;
                        case 32:
                            if (!geom.group_geom.is_active_rec)
                                return float.PositiveInfinity;
                            break;
                        }
                        float dist_2;
                        if (geom is FaceGeometry) {
                            var fgeom = (FaceGeometry)geom;
                            var plane = fgeom.GetLocalPlane();
                            pt = plane.normal;   // re-use the variable
                            float signed_distance = Vector3.Dot(pt, f_position) + (float)plane.distance;
                            // Rejects a face early when the squared distance to its plane is
                            // already at least the current best score. This avoids the border and
                            // inside tests.
                            if (signed_distance * signed_distance >= current_distance_max_2)
                                return float.PositiveInfinity;

                            if (face_filter != null && !face_filter(fgeom))
                                return float.PositiveInfinity;

                            float border_dist_2 = ignore_edge ? float.PositiveInfinity :
                                                            fgeom.SqrDistanceFromBorderToPoint(f_position);
                            dist_2 = border_dist_2;
                            if (!ignore_face) {
                                // Projects the point onto the face plane along the normal, so
                                // PointInsideFace tests the foot of the perpendicular.
                                pt = f_position - signed_distance * pt;
                                if (fgeom.PointInsideFace(pt)) {
                                    float dist_f = Mathf.Abs(signed_distance) + dist_min_to_face;
                                    dist_f *= dist_f;
                                    // The 0.999 factor lets a border that is about as close as the
                                    // inside of the face win the tie.
                                    border_dist_2 *= 0.999f;
                                    dist_2 = Mathf.Min(dist_f, border_dist_2);
                                }
                            }
                        }
                        else {
                            dist_2 = ignore_edge ? float.PositiveInfinity : geom.SqrDistanceToPoint(f_position);
                        }
                        // Geometry in the active group wins a near-tie against the same distance
                        // elsewhere.
                        if (geom.group_geom.is_active_self)
                            dist_2 *= 0.9995f;
                        return dist_2;
                    }
                    else {
                        // Clamps the point into the node's box. The squared distance to that
                        // clamped point is the nearest any child could be, or 0 when the point is
                        // inside the box.
                        Vector3 pt = Vector3.Min(node_base.bbox.max, Vector3.Max(node_base.bbox.min, f_position));
                        return (pt - f_position).sqrMagnitude;
                    }
                }
            );
            // The cast gives null when the result is not an AbstractGeometry.
            return res as AbstractGeometry;
        }
    }
}
