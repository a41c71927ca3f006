/*
 * Casts a ray from a controller into the model's local space and finds the nearest face through
 * the geometry's BVH. The BVH search runs on a background thread that keeps one dispatcher per
 * controller. Each call schedules a new search and reads whatever result the last finished search
 * left, so that result may lag by a frame. The calling thread then re-intersects that face with
 * the current ray, or falls back to the last good hit. RayTrace turns the hit into a Selection
 * entry and RayTraceAnywhere returns the raw details.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    public static class LaserFinder
    {
        public struct ResultDetails
        {
            public Ray ray;
            public FaceGeometry face_geom;
            public bool active_self;
            public float arcHitTime;

            /// <summary>
            /// arcHitTime is measured along the model-space ray. The point it gives is projected
            /// onto the face's local plane to remove drift off the face.
            /// </summary>
            public Vector3d GetHitPoint()
            {
                var projected_in_object_space = ray.origin + ray.direction * arcHitTime;
                return face_geom.GetLocalPlane().ProjectPointInside(
                    (Vector3d)projected_in_object_space);
            }
        }

        /// <summary>
        /// The background delegate writes face_geom and is_active_self under a lock on this
        /// instance. most_recent_details is used only in InternalRayTrace after that delegate is
        /// scheduled.
        /// </summary>
        class RayTracer : BkgndThread.Dispatcher
        {
            internal FaceGeometry face_geom;
            internal bool is_active_self;
            internal ResultDetails? most_recent_details;
        };

        /// <summary>
        /// Passed by ref to ctrl.GetAdditionalData, which returns the RayTracer for a given
        /// controller. ClearCache sets it back to null.
        /// </summary>
        static RayTracer[] ray_tracers = null;

        public const float MISS_RAY_DISTANCE = 15f;

        public static void ClearCache()
        {
            ray_tracers = null;
        }

        public static Vector3 RayDirection(Controller ctrl)
        {
            // Weights ctrl.forward twice as heavily as the transform's forward. If both point the
            // same way, the result is that direction.
            return (ctrl.forward * 2f + ctrl.transform.forward).normalized;
        }
        public static Ray CtrlRay(Controller ctrl)
        {
            var model = SceneLoader.Get<Model>();
            // The origin and direction are moved into model space, so every hit distance is in
            // model-local units.
            var orig = model.transform.InverseTransformPoint(ctrl.position);
            var dir = model.transform.InverseTransformDirection(RayDirection(ctrl));
            return new Ray(orig, dir);
        }

        public static Vector3? CtrlRayToPlane(Ray ray1, Plane plane)
        {
            var enter = default(float);
            // Plane.Raycast returns false when the ray is parallel to the plane or the plane lies
            // behind the origin.
            if (plane.Raycast(ray1, out enter))
                return ray1.origin + enter * ray1.direction;
            else
                return null;
        }

        public static FaceGeometry Th_RayTrace(Geometry.BVHAccess bvh_access, Ray ray1, bool in_any_group)
        {
            // The callback gives an entry distance for each node, and PositiveInfinity rules the
            // node out. A face counts only when in_any_group is set or its group is active
            // recursively.
            return (FaceGeometry)bvh_access.Locate(float.MaxValue, (BVH.BVHNodeBase node_base, float current_distance_max) =>
            {
                if (node_base is FaceGeometry)
                {   /* Leaf node: an individual FaceGeometry */
                    var leaf = (FaceGeometry)node_base;

                    if (in_any_group || leaf.group_geom.is_active_rec)
                    {
                        float enter;
                        if (!leaf.IntersectCast(ray1, out enter))
                            return float.PositiveInfinity;

                        // This only changes which face wins. If two faces are hit at 2.0, the
                        // active one scores 1.999 and is chosen.
                        if (leaf.group_geom.is_active_self)
                            enter *= 0.9995f;   /* small bonus */
                        return enter;
                    }
                }
                else if (node_base is BVH.BVHNode)
                {   /* Internal node */
                    var bbox = (Bounds)(node_base.bbox);
                    float enter;
                    if (bbox.IntersectRay(ray1, out enter))
                        return enter;
                }
                return float.PositiveInfinity;
            });
        }

        static bool InternalRayTrace(Controller ctrl, bool in_any_group, out ResultDetails details)
        {
            var ray1 = CtrlRay(ctrl);
            details.ray = ray1;
            var ray_tracer = ctrl.GetAdditionalData(ref ray_tracers);
            var geometry = SceneLoader.Get<Model>().geometry;

            /* Dispatch the ray to a background thread for time optimization. */
            ray_tracer.Schedule(delegate
            {
                FaceGeometry face_geom = null;
                bool is_active_self = false;

                Geometry.BVHAccess bvh_access;
                // If access fails, a null face is stored, which clears the previous result.
                if (geometry.TryBVHAccess(out bvh_access))
                {
                    using (bvh_access)
                    {
                        face_geom = Th_RayTrace(bvh_access, ray1, in_any_group);
                        if (face_geom != null)
                            is_active_self = face_geom.group_geom.is_active_self;
                    }
                }

                // Both fields are written under one lock, so a reader never sees a face paired
                // with another face's flag.
                lock (ray_tracer)
                {
                    ray_tracer.face_geom = face_geom;
                    ray_tracer.is_active_self = is_active_self;
                }
            });

            /* Look at up-to-date data in 'ray_tracer', which may or may not correspond to the
               most recent passage through the background thread. */
            lock (ray_tracer)
            {
                details.face_geom = ray_tracer.face_geom;
                details.active_self = ray_tracer.is_active_self;
            }

            bool result;
            if (details.face_geom != null)
            {
                // The face from the possibly stale search is re-intersected with the current ray
                // so that arcHitTime matches this frame.
                if (details.face_geom.IntersectCast(details.ray, out details.arcHitTime))
                {
                    ray_tracer.most_recent_details = details;
                    result = true;
                }
                else if (ray_tracer.most_recent_details.HasValue)
                {
                    // When the current ray slides off that face, the whole earlier result is
                    // reused, including its older ray.
                    details = ray_tracer.most_recent_details.Value;
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            else
            {
                details.arcHitTime = Mathf.Infinity;
                // Dropping the cache means a later miss on a found face cannot revive an old hit.
                ray_tracer.most_recent_details = null;
                result = false;
            }
            return result;
        }

        public static bool RayTrace(Controller ctrl, out Ray ray, out float arcHitTime, out Selection.Select closest)
        {
            ToolBase.called_laserfinder_raytrace = true;

            ResultDetails details;
            var res = InternalRayTrace(ctrl, false, out details);
            ray = details.ray;
            arcHitTime = details.arcHitTime;
            if (res)
            {
                var selection = SceneLoader.Get<Selection>();
                var select_on_face = selection.TurnToSelection(details.face_geom);

                if (details.active_self)
                {
                    closest = select_on_face;
                }
                else
                {
                    // For a face outside the active group, TryTurnToSelection may refuse. The
                    // method then returns false with closest null, but ray and arcHitTime are
                    // still set.
                    closest = selection.TryTurnToSelection(details.face_geom.group_geom, select_on_face);
                    if (closest == null)
                        return false;
                }
                return true;
            }

            closest = null;
            return false;
        }

        public static bool RayTraceAnywhere(Controller ctrl, out ResultDetails details)
        {
            var res = InternalRayTrace(ctrl, true, out details);
            // Faces from any group count here, and only a finite hit distance is accepted.
            return res && details.face_geom != null
                       && details.arcHitTime < Mathf.Infinity;
        }

    }
}
