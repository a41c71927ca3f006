/*
 * Lets the user trigger, drag and edit animations of clickable groups in the model, and reset
 * animated groups to their in-model positions. AnimationFinder runs per-controller searches on a
 * background dispatcher for the clickable group that is touched or hit by the controller ray, and
 * draws the boxes of those groups each frame through a camera callback. The first time an Animator
 * component starts on a group, it pulls that group's geometry into its own objects, hides the
 * originals, and publishes how far it has moved as a position tweak in a static dictionary guarded
 * by position_tweaks_lock. Box drawing, the searches and the tweaked BVH all read that dictionary.
 * Simple animations map a controller drag or an eased timed run onto one variable. Complex ones
 * replay AnimationContext cells over time, and menu commands change speed, remove an animation or
 * open the edit tool through ExecuteOp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VRSketch4.DynComp;
using VRSketch4.Dialog;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Animation : ToolBase
    {
        /// <summary>
        /// Mesh drawn once per box. DrawMeshInstanced uses it for every other clickable group, and
        /// DrawMesh uses it for each highlighted overlay.
        /// </summary>
        public Mesh cubeMesh;
        /// <summary>
        /// cubeMaterial is used for the instanced pass over non-highlighted groups. The other three
        /// are chosen by DrawMode in DrawExtraGroup, with cubeMaterialHighlight as the default.
        /// </summary>
        public Material cubeMaterial, cubeMaterialHighlight, cubeMaterialEdit, cubeMaterialInvalid;
        /// <summary>
        /// Used twice: as the laser drawn up to a group hit at a distance, and as the box material
        /// for DrawMode.HighlightAtDistance.
        /// </summary>
        public Material laserMoveMat;
        /// <summary>
        /// Laser shown at a fixed length when the ray finds no clickable group.
        /// </summary>
        public Material laserMissMat;
        /// <summary>
        /// Pointer shown while the controller touches a group that has a simple animation, so the
        /// group can be dragged.
        /// </summary>
        public O_Pointer interactClosePointer;
        /// <summary>
        /// Prefab instantiated by EditAnimationMode only when no T_EditAnimation object exists yet.
        /// </summary>
        public T_EditAnimation editAnimationTool;

        // ---------- AnimationFinder ----------
        static AnimationFinder animation_finder;

        /// <summary>
        /// Picks the overlay box material in DrawExtraGroup. Highlight, and any unlisted value,
        /// falls to cubeMaterialHighlight.
        /// </summary>
        public enum DrawMode { Highlight, HighlightAtDistance, Edit, Invalid }

        /// <summary>
        /// Holds the per-controller search state and what should be drawn this frame. The static
        /// animation_finder is set to null on many tool transitions and is rebuilt lazily, while
        /// the static mesh, materials and draw callback outlive each instance.
        /// </summary>
        class AnimationFinder
        {
            /// <summary>
            /// Filled through ctrl.GetAdditionalData, giving one request per controller. Each
            /// request is both the dispatcher that runs that controller's searches and the lock
            /// that guards its result fields.
            /// </summary>
            AnimationRequest[] animation_requests;
            /// <summary>
            /// Every component definition whose instances are clickable. It stays null until
            /// Th_BuildCDefsWithAnimations publishes it under lock(this), and the drawing callback
            /// reads it under the same lock.
            /// </summary>
            List<ComponentDefinition> cdefs_with_animations;
            /// <summary>
            /// Static and set only by the first constructor. A null cube_mesh is what tells a
            /// constructor that it is the first one.
            /// </summary>
            static Mesh cube_mesh;
            static Material cube_material, cube_material_highlight, cube_material_highlight_distance;
            static Material cube_material_edit, cube_material_invalid;
            /// <summary>
            /// Overlays for controller index 0 and 1. These groups are left out of the instanced
            /// pass and drawn on their own with the material of their DrawMode.
            /// </summary>
            GroupGeometry draw_overlay_0, draw_overlay_1;
            DrawMode draw_mode_0, draw_mode_1;
            /// <summary>
            /// A single matrix shared by both overlays, so whichever AddVisibility call ran last in
            /// the frame decides it. It is multiplied into the model matrix only for the overlays.
            /// </summary>
            Matrix4x4? draw_move_rot_matrix;
            bool draw_others;
            /// <summary>
            /// Frame number of the last SetupVisibility reset. The draw callback skips frames in
            /// which nothing was registered, so callers must re-add visibility every frame.
            /// </summary>
            int updated_frame_num;
            /// <summary>
            /// Reusable instance buffer of 500 matrices. It is flushed whenever it fills, which
            /// keeps each instanced call under Unity's per-call instance limit.
            /// </summary>
            static Matrix4x4[] draw_matrices;

            /// <summary>
            /// Dispatcher shared by all finders, used only to build cdefs_with_animations away from
            /// the main thread.
            /// </summary>
            static BkgndThread.Dispatcher animation_group_computer = new BkgndThread.Dispatcher();
            class AnimationRequest : BkgndThread.Dispatcher
            {
                /// <summary>
                /// Search result: the chosen group, or null when nothing was found.
                /// </summary>
                internal GroupGeometry ggeom;
                /// <summary>
                /// 0 when the group is touched, the parameter along f_forward where the ray enters
                /// the box on a ray hit, and +infinity when nothing was found.
                /// </summary>
                internal float f_distance;
                /// <summary>
                /// Point and radius around the last hover search. If no group was found and the
                /// controller is still within this sphere, TryFindHover skips scheduling a new
                /// search.
                /// </summary>
                internal Vector3 center_avoidance_sphere;
                internal float radius_avoidance_sphere;
                /// <summary>
                /// Set when TryFindHover skipped a search because of the sphere. While it is set, a
                /// background search that finishes discards its result, so a stale hit cannot
                /// replace the empty answer.
                /// </summary>
                internal bool inside_avoidance_sphere;
            }

            /// <summary>
            /// Only the first instance registers _DrawAnimationBoxes and copies the tool's assets.
            /// Later instances reuse both, because the callback always reads the current static
            /// animation_finder.
            /// </summary>
            internal AnimationFinder()
            {
                if (cube_mesh == null)    // first
                {
                    var anim_tool = ToolBase.FindTool<T_Animation>();
                    DrawMeshCamera.AddDrawMeshes(_DrawAnimationBoxes);
                    cube_mesh = anim_tool.cubeMesh;
                    cube_material = anim_tool.cubeMaterial;
                    cube_material_highlight = anim_tool.cubeMaterialHighlight;
                    cube_material_highlight_distance = anim_tool.laserMoveMat;
                    cube_material_edit = anim_tool.cubeMaterialEdit;
                    cube_material_invalid = anim_tool.cubeMaterialInvalid;
                }
            }

            bool VisibilityWasSetupThisFrame => updated_frame_num == Time.frameCount;
            /// <summary>
            /// Clears the overlays and draw_others only on the first call in a frame. Later calls
            /// in the same frame add to what is already registered instead of wiping it.
            /// </summary>
            void SetupVisibility()
            {
                if (!VisibilityWasSetupThisFrame)
                {
                    draw_overlay_0 = null;
                    draw_overlay_1 = null;
                    draw_others = false;
                    updated_frame_num = Time.frameCount;
                }
            }

            internal void AddVisibilityOthers()
            {
                SetupVisibility();
                draw_others = true;
            }

            /// <summary>
            /// Index 0 or 1 selects an overlay slot. Any other index changes no overlay but still
            /// overwrites draw_move_rot_matrix.
            /// </summary>
            internal void AddVisibility(int index, GroupGeometry ggeom, DrawMode mode, Matrix4x4? move_rot_matrix = null)
            {
                SetupVisibility();
                switch (index)
                {
                    case 0: draw_overlay_0 = ggeom; draw_mode_0 = mode; break;
                    case 1: draw_overlay_1 = ggeom; draw_mode_1 = mode; break;
                }
                draw_move_rot_matrix = move_rot_matrix;
            }

            /// <summary>
            /// The position comes from GetPos. The laser direction is converted from world space
            /// into the model's local frame, so the ray and the boxes share coordinates.
            /// </summary>
            internal static void GetRay(BaroqueUI.Controller ctrl, out Vector3 f_position, out Vector3 f_forward)
            {            
                f_position = (Vector3)GetPos(ctrl);
                f_forward = model.transform.InverseTransformDirection(LaserFinder.RayDirection(ctrl));
            }

            /// <summary>
            /// Does nothing once the list exists. If read access is not available, the job returns
            /// without building, and the next call schedules it again. The null test inside the job
            /// covers a build that another job finished in the meantime.
            /// </summary>
            internal void ComputeCDefsWithAnimation()
            {
                if (cdefs_with_animations == null)
                {
                    var geometry = model.geometry;
                    animation_group_computer.Schedule(() => {
                        using (var read_access = geometry.TryReadAccess()) {
                            if (read_access == null)
                                return;    /* retry next frame */
                            if (cdefs_with_animations == null)
                                Th_BuildCDefsWithAnimations(read_access);
                        }
                    });
                }
            }

            /// <summary>
            /// Schedules a ray search on this controller's request and at once returns whatever
            /// result the request holds at that moment. That result can come from an earlier
            /// search, so the answer lags the controller slightly.
            /// </summary>
            internal bool TryFind(Controller ctrl, double distance_max, out Vector3 f_position, out Vector3 f_forward, out GroupGeometry anim_ggeom, out float f_distance)
            {
                ToolBase.called_laserfinder_raytrace = true;
                var _geometry = model.geometry;
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);

                Vector3 position, forward;
                GetRay(ctrl, out position, out forward);

                anim_req.Schedule(() => Th_SearchAnimGroup(_geometry, anim_req, position, forward, (float)distance_max));
                f_position = position;
                f_forward = forward;
                return TryGetResult(ctrl, out anim_ggeom, out f_distance);
            }

            /// <summary>
            /// Reads the result under the request's lock. It also clears inside_avoidance_sphere,
            /// so the next background search is allowed to store its result again.
            /// </summary>
            internal bool TryGetResult(Controller ctrl, out GroupGeometry anim_ggeom, out float f_distance)
            {
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);
                lock (anim_req)
                {
                    f_distance = anim_req.f_distance;
                    anim_ggeom = anim_req.ggeom;
                    anim_req.inside_avoidance_sphere = false;
                }
                return anim_ggeom != null;
            }

            /// <summary>
            /// Uses only the controller position, with no ray. When the last search found nothing
            /// and the controller has moved less than radius_avoidance_sphere from where it ran, no
            /// box can have come within touch range, so no search is scheduled. The touch range
            /// here is 1.9 × DistanceFaceMin.
            /// </summary>
            internal bool TryFindHover(Controller ctrl, out GroupGeometry anim_ggeom)
            {
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);

                var f_position = (Vector3)GetPos(ctrl);
                lock (anim_req)
                {
                    anim_ggeom = anim_req.ggeom;
                    if (anim_ggeom == null)
                    {
                        var center = anim_req.center_avoidance_sphere;
                        var radius = anim_req.radius_avoidance_sphere;
                        if (Vector3.Distance(f_position, center) < radius)
                        {
                            anim_req.inside_avoidance_sphere = true;
                            return false;
                        }
                    }
                    anim_req.inside_avoidance_sphere = false;
                }

                var _geometry = model.geometry;
                float distance_to_contact = (float)(1.9 * selection.DistanceFaceMin());
                anim_req.Schedule(() => Th_SearchAnimGroup(_geometry, anim_req, f_position, Vector3.zero, distance_to_contact, true));
                return anim_ggeom != null;
            }

            /// <summary>
            /// Returns the group's matrix with its tweak applied on the left, giving the matrix of
            /// the group where its animator has moved it. With no tweak for the group, the stored
            /// matrix is returned unchanged.
            /// </summary>
            static Matrix4x4d TweakMatrix(Dictionary<GroupGeometry, PositionTweak> pos_tweaks,
                                           GroupGeometry ggeom)
            {
                Matrix4x4d m = ggeom.matrix;
                PositionTweak tweak;
                if (pos_tweaks != null && pos_tweaks.TryGetValue(ggeom, out tweak))
                    m = (Matrix4x4d)(tweak.m * (Matrix4x4)m);
                return m;
            }

            public static Vector3 TryMovePointInsideGroupBoundary(Geometry geometry, Vector3 pt, GroupGeometry ggeom)
            {
                //
                // This code "tweaks" the point until it is inside the given object's bounds,
                // if possible.
                //
                var tweaks = FetchPositionTweaks();
                // Without read access, the point is returned unmoved.
                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access != null)
                    {
                        var bounds = read_access.ComputeBounds(ggeom.gdef.cdef);
                        var notaligned = new NotAlignedBounds(bounds, TweakMatrix(tweaks, ggeom), 0);
                        Vector3 ax0, ax1, ax2;
                        notaligned.ComputeOrthonormalBasis(out ax0, out ax1, out ax2);

                        var diff = pt - notaligned.center;
                        // Half-extent of the oriented box along each orthonormal axis, compared
                        // against the point's coordinates on the same axes.
                        float i0 = Mathf.Abs(Vector3.Dot(notaligned.dx, ax0));
                        float i1 = Mathf.Abs(Vector3.Dot(notaligned.dy, ax1));
                        float i2 = Mathf.Abs(Vector3.Dot(notaligned.dz, ax2));
                        float x = Vector3.Dot(diff, ax0);
                        float y = Vector3.Dot(diff, ax1);
                        float z = Vector3.Dot(diff, ax2);

                        float distx = Mathf.Abs(x) - i0;
                        float disty = Mathf.Abs(y) - i1;
                        float distz = Mathf.Abs(z) - i2;
                        // Removes only the excess along each axis, moving the point onto the face
                        // it is outside of. Example: half-extent 1 and x = 3 give distx = 2, so
                        // the point moves back by 2 to x = 1. With x = -3, it moves by +2 to x =
                        // -1.
                        if (distx > 0) pt -= ax0 * (x > 0 ? distx : -distx);
                        if (disty > 0) pt -= ax1 * (y > 0 ? disty : -disty);
                        if (distz > 0) pt -= ax2 * (z > 0 ? distz : -distz);
                    }
                }
                return pt;
            }

            /// <summary>
            /// Runs on the request's background dispatcher. If read access cannot be had, it
            /// returns without writing anything, so the request keeps its previous result.
            /// </summary>
            void Th_SearchAnimGroup(Geometry geometry, AnimationRequest anim_req,
                                    Vector3 f_position, Vector3 f_forward,
                                    float distance_for_touch_max,
                                    bool t_teleport_mode = false)
            {
                //
                // If t_teleport_mode == true, then f_forward is ignored.
                // If a group is touched, it is the result and f_distance is 0.
                // Otherwise, we return the cdef's with animation which intersect the ray defined
                // by the point f_position and its direction f_forward, choosing the closest
                // one along the ray.
                //
                GroupGeometry anim_ggeom = null;
                // Best ray hit seen so far and its ray parameter. Starting from +infinity lets any
                // real hit win.
                GroupGeometry result_ggeom = null;
                float result_distance = float.PositiveInfinity;
                // In teleport mode this becomes the smallest margin by which any box is out of
                // touch range. It becomes the avoidance radius used by TryFindHover.
                float ext_invis = float.PositiveInfinity;
                var pos_tweaks = FetchPositionTweaks();

                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return;        // can't read access
                    if (cdefs_with_animations == null)
                        Th_BuildCDefsWithAnimations(read_access);

                    foreach (var cdef in cdefs_with_animations)
                    {
                        if (cdef.rendered_groups == null)
                            continue;

                        Bounds bounds = read_access.ComputeBounds(cdef);

                        foreach (var ggeom in cdef.rendered_groups)
                        {
                            if (!DynComp.AnimationContext.GroupIsClickable(ggeom.gdef))
                                continue;

                            var notaligned = new NotAlignedBounds(bounds, TweakMatrix(pos_tweaks, ggeom), 0);
                            Vector3 ax0, ax1, ax2;
                            notaligned.ComputeOrthonormalBasis(out ax0, out ax1, out ax2);

                            var diff = f_position - notaligned.center;
                            float i0 = Mathf.Abs(Vector3.Dot(notaligned.dx, ax0));
                            float i1 = Mathf.Abs(Vector3.Dot(notaligned.dy, ax1));
                            float i2 = Mathf.Abs(Vector3.Dot(notaligned.dz, ax2));
                            float x = Vector3.Dot(diff, ax0);
                            float y = Vector3.Dot(diff, ax1);
                            float z = Vector3.Dot(diff, ax2);

                            float distx = Mathf.Abs(x) - i0;     /* >0 if outside */
                            float disty = Mathf.Abs(y) - i1;     /* >0 if outside */
                            float distz = Mathf.Abs(z) - i2;     /* >0 if outside */
                            // The largest per-axis excess. It is positive when the point is
                            // outside the box and negative when inside, and it changes by at most
                            // the distance the point moves.
                            float dist_to_point = Mathf.Max(distx, disty, distz);

                            // The touch range shrinks to each value accepted, so a later group
                            // must be strictly closer to replace this one. Among nested boxes that
                            // both contain the point, the more negative value, meaning the one
                            // whose nearest face is farther away, wins.
                            if (dist_to_point < distance_for_touch_max)
                            {
                                distance_for_touch_max = dist_to_point;
                                anim_ggeom = ggeom;
                                continue;
                            }
                            if (t_teleport_mode)
                            {
                                // Example: touch range 0.2 and a box 0.5 away leave a margin of
                                // 0.3, so moving less than 0.3 cannot bring that box into range.
                                ext_invis = Mathf.Min(ext_invis, dist_to_point - distance_for_touch_max);
                                continue;  /* ignore f_forward */
                            }
                            // A touched group overrides any ray hit, so once one is found, the ray
                            // test is skipped for every later group.
                            if (anim_ggeom != null)
                                continue;  /* no need to look further */

                            /* now, look for the point through which the distance ray
                               enters the bounds, somewhere along the
                               f_forward direction. */
                            float scale_forward = 0f;  /* scale factor applied to the forward vector */
                            // Slab test. On each axis where the point is outside and the ray heads
                            // inward, the parameter of the entry into that slab is computed, and
                            // the largest one is kept. Example: x = 5, i0 = 1, comp_x = -2 give
                            // distx = 4 and comp_x_d = 2, so scale_forward = 2, and at that
                            // parameter x = 1 lies on the face.
                            float comp_x = Vector3.Dot(f_forward, ax0);
                            var comp_x_d = x >= 0 ? -comp_x : comp_x;     /* >0 if going inwards */
                            if (distx > 1e-5 && comp_x_d > 1e-5)
                                scale_forward = distx / comp_x_d;
                            float comp_y = Vector3.Dot(f_forward, ax1);
                            var comp_y_d = y >= 0 ? -comp_y : comp_y;     /* >0 if going inwards */
                            if (disty > 1e-5 && comp_y_d > 1e-5)
                                scale_forward = Mathf.Max(scale_forward, disty / comp_y_d);
                            float comp_z = Vector3.Dot(f_forward, ax2);
                            var comp_z_d = z >= 0 ? -comp_z : comp_z;     /* >0 if going inwards */
                            if (distz > 1e-5 && comp_z_d > 1e-5)
                                scale_forward = Mathf.Max(scale_forward, distz / comp_z_d);

                            // The ray parameter can only be improved by a smaller value, so a cut
                            // that is no nearer than the current best is dropped before the more
                            // costly check.
                            if (scale_forward >= result_distance)    // this cut has no chance to improve
                                continue;
                            // Re-evaluates the box distance at the candidate entry point. A ray
                            // that passes beside the box leaves some axis still outside, and that
                            // case is rejected here.
                            distx = Mathf.Abs(x + scale_forward * comp_x) - i0;    /* <= 0 if inside */
                            disty = Mathf.Abs(y + scale_forward * comp_y) - i1;    /* <= 0 if inside */
                            distz = Mathf.Abs(z + scale_forward * comp_z) - i2;    /* <= 0 if inside */
                            float dist_to_ray = Mathf.Max(distx, disty, distz);

                            if (dist_to_ray < 1e-5)
                            {
                                result_distance = scale_forward;
                                result_ggeom = ggeom;
                            }
                        }
                    }
                }

                // A touch result reports distance 0 and a radius of -1. A negative radius can
                // never contain the controller, so the avoidance shortcut is disabled.
                if (anim_ggeom != null)          // touching case takes priority
                {
                    result_distance = 0f;
                    result_ggeom = anim_ggeom;
                    ext_invis = -1f;
                }
                lock (anim_req)
                {
                    // TryFindHover has since decided the controller is in a known-empty region, so
                    // this result would be stale and is dropped.
                    if (anim_req.inside_avoidance_sphere)
                        return;
                    anim_req.f_distance = result_distance;
                    anim_req.ggeom = result_ggeom;
                    anim_req.center_avoidance_sphere = f_position;
                    anim_req.radius_avoidance_sphere = ext_invis;
                }
            }

            /// <summary>
            /// Walks the tree from the current component definition. A clickable subgroup records
            /// its definition and is not descended into, while other subgroups are queued. The seen
            /// set visits each definition once, so shared components are neither duplicated nor
            /// walked twice. The first encounter alone decides whether a definition is recorded or
            /// walked.
            /// </summary>
            void Th_BuildCDefsWithAnimations(Geometry.ReadAccess read_access)
            {
                var animated_cdefs = new List<ComponentDefinition>();
                var todo = new List<ComponentDefinition> { read_access.CurrentCDef() };
                var seen = new HashSet<ComponentDefinition>();

                while (todo.Count > 0)
                {
                    var cdef = todo.Pop();
                    if (cdef.subgroups == null)
                        continue;

                    foreach (var subgroup in cdef.subgroups.Values)
                    {
                        if (!seen.Add(subgroup.cdef))    /* seen earlier already: ignore */
                            continue;

                        if (DynComp.AnimationContext.GroupIsClickable(subgroup))
                            animated_cdefs.Add(subgroup.cdef);
                        else
                            todo.Add(subgroup.cdef);
                    }
                }
                // The lock matches the one _DrawAnimationBoxes takes to read the list.
                lock (this)
                {
                    cdefs_with_animations = animated_cdefs;
                }
            }

            /// <summary>
            /// Camera callback, run for every camera. Other groups are drawn only when draw_others
            /// is set and the list has been built. Otherwise only the overlays are drawn.
            /// </summary>
            static void _DrawAnimationBoxes(Camera camera)
            {
                if (animation_finder == null || !animation_finder.VisibilityWasSetupThisFrame)
                    return;

                IEnumerable<ComponentDefinition> cdefs_with_animations = null;
                if (animation_finder.draw_others)
                {
                    lock (animation_finder) {
                        cdefs_with_animations = animation_finder.cdefs_with_animations;
                    }
                }
                if (cdefs_with_animations == null)
                    cdefs_with_animations = Array.Empty<ComponentDefinition>();

                Geometry geometry = SceneLoader.Get<Model>().geometry;
                if (geometry == null)
                    return;

                if (draw_matrices == null)
                    draw_matrices = new Matrix4x4[500];

                int j = 0;
                var tr = SceneLoader.Get<Model>().transform;
                var model_matrix = Matrix4x4.identity;
                // Built from the model's local position, rotation and scale, then multiplied by
                // each group's box matrix.
                model_matrix.SetTRS(tr.localPosition, tr.localRotation, tr.localScale);
                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return;

                    var pos_tweaks = FetchPositionTweaks();

                    foreach (var cdef in cdefs_with_animations)
                    {
                        if (cdef.rendered_groups == null)
                            continue;

                        Bounds bounds = read_access.ComputeBounds(cdef);

                        foreach (var ggeom in cdef.rendered_groups)
                        {
                            if (!DynComp.AnimationContext.GroupIsClickable(ggeom.gdef))
                                continue;

                            // Highlighted groups are skipped here and drawn afterwards with their
                            // own materials.
                            if (ggeom == animation_finder.draw_overlay_0
                                || ggeom == animation_finder.draw_overlay_1)
                                continue;

                            var matrix = model_matrix;
                            GetGroupMatrix(ggeom, bounds, pos_tweaks, ref matrix);
                            draw_matrices[j++] = matrix;
                            // DrawFlush returns 0, which restarts filling the buffer from the
                            // front.
                            if (j == draw_matrices.Length)
                                j = DrawFlush(camera, j);
                        }
                    }
                    if (j > 0)
                        DrawFlush(camera, j);

                    // Applied after the instanced pass, so only the two overlays receive the extra
                    // transform.
                    if (animation_finder.draw_move_rot_matrix.HasValue)
                        model_matrix *= animation_finder.draw_move_rot_matrix.Value;

                    DrawExtraGroup(read_access,
                                   animation_finder.draw_overlay_0,
                                   animation_finder.draw_mode_0,
                                   model_matrix, camera, pos_tweaks);
                    DrawExtraGroup(read_access,
                                   animation_finder.draw_overlay_1,
                                   animation_finder.draw_mode_1,
                                   model_matrix, camera, pos_tweaks);
                }
            }

            /// <summary>
            /// A null group is skipped, which is how an empty overlay slot is drawn as nothing.
            /// </summary>
            static void DrawExtraGroup(Geometry.ReadAccess read_access,
                                       GroupGeometry ggeom,
                                       DrawMode draw_mode,
                                       Matrix4x4 model_matrix, Camera camera,
                                       Dictionary<GroupGeometry, PositionTweak> pos_tweaks)
            {
                if (ggeom == null)
                    return;
                Bounds bounds = read_access.ComputeBounds(ggeom.gdef.cdef);
                var matrix = model_matrix;
                GetGroupMatrix(ggeom, bounds, pos_tweaks, ref matrix);

                Material mat;
                switch (draw_mode)
                {
                    case DrawMode.HighlightAtDistance: mat = cube_material_highlight_distance; break;
                    case DrawMode.Invalid: mat = cube_material_invalid; break;
                    case DrawMode.Edit: mat = cube_material_edit; break;
                    default: mat = cube_material_highlight; break;
                }
                UnityEngine.Graphics.DrawMesh(cube_mesh, matrix, mat, 0, camera, 0, null,
                                              ShadowCastingMode.Off, false);
            }

            /// <summary>
            /// Builds a matrix whose first three columns are twice dx, dy and dz of the tweaked,
            /// slightly expanded box, with the box center as translation. This maps the cube mesh
            /// onto the group's oriented box, and the result is multiplied into the passed model
            /// matrix.
            /// </summary>
            static void GetGroupMatrix(GroupGeometry ggeom, Bounds bb,
                                       Dictionary<GroupGeometry, PositionTweak> pos_tweaks,
                                       ref Matrix4x4 model_matrix)
            {
                double expand = Selection.SelectGroup.GetTightFittingExpand();
                NotAlignedBounds aligned_bounds = new NotAlignedBounds(bb, TweakMatrix(pos_tweaks, ggeom), expand);
                Matrix4x4 matrix = Matrix4x4.identity;
                matrix.SetColumn(0, aligned_bounds.dx * 2);
                matrix.SetColumn(1, aligned_bounds.dy * 2);
                matrix.SetColumn(2, aligned_bounds.dz * 2);
                Vector4 center = aligned_bounds.center;
                center.w = 1;
                matrix.SetColumn(3, center);
                model_matrix *= matrix;
            }

            /// <summary>
            /// Issues one instanced draw for the first j matrices.
            /// </summary>
            static int DrawFlush(Camera camera, int j)
            {
                UnityEngine.Graphics.DrawMeshInstanced(cube_mesh, 0, cube_material, draw_matrices, j,
                                                     null, ShadowCastingMode.Off,
                                                     receiveShadows: false, camera: camera);
                return 0;   // to use in "j = DrawFlush(flush_count)"
            }
        }

        // ---------- Animator ----------
        class Animator : MonoBehaviour
        {
            /// <summary>
            /// Group this component animates. Set once, in Setup.
            /// </summary>
            internal GroupGeometry anim_ggeom;
            /// <summary>
            /// Index of the next complex-animation action to play for this clicked group. It is
            /// advanced by the delegate built in StartComplexAnimation when the animation is
            /// accepted.
            /// </summary>
            internal int action_number;
            /// <summary>
            /// Current Euler angles, kept in the unsigned form that UpdateRotation receives. The y
            /// and z slots hold the "rotz" and "roty" values, which matches how
            /// ComplexAnimationParams routes those names.
            /// </summary>
            internal Vector3 _complex_rot;
            Vector3 saved_position;
            Quaternion saved_rotation;
            /// <summary>
            /// +1 when the group's matrix has a negative determinant, otherwise -1. Rotations are
            /// applied and read back multiplied by it, so callers always see the same sign
            /// convention.
            /// </summary>
            float neg_sign;
            /// <summary>
            /// Number of transform steps between this object and the model for clickable groups,
            /// and Int32.MaxValue otherwise. It is stored in each PositionTweak this animator
            /// publishes.
            /// </summary>
            int click_depth;

            internal void Setup(GroupGeometry anim_ggeom)
            {
                this.anim_ggeom = anim_ggeom;
                if (DynComp.AnimationContext.GroupIsClickable(anim_ggeom.gdef))
                {
                    click_depth = 0;
                    // Animator objects are parented under the model by FindAnimatorObjectRec, so
                    // this upward walk ends at the model transform.
                    for (Transform t = this.transform; t != model.transform; t = t.parent)
                    {
                        click_depth += 1;
                    }
                }
                else
                    click_depth = Int32.MaxValue;
                // An attribute that is missing or does not parse leaves that angle at 0, because
                // TryParse writes 0 on failure.
                float.TryParse(DynComp.AnimationContext.GetAttr(anim_ggeom, "rotx"), out _complex_rot.x);
                float.TryParse(DynComp.AnimationContext.GetAttr(anim_ggeom, "roty"), out _complex_rot.z);
                float.TryParse(DynComp.AnimationContext.GetAttr(anim_ggeom, "rotz"), out _complex_rot.y);
                neg_sign = anim_ggeom.gdef.matrix.NegativeDet() ? 1 : -1;
            }

            /// <summary>
            /// Always drops the published tweaks and the cached tree. Animator objects are
            /// destroyed only when geometry had been hidden for animation or the model changed.
            /// Destroying each root object also removes its child objects.
            /// </summary>
            internal static void DeactivateAll(bool model_was_updated)
            {
                lock (position_tweaks_lock) {
                    position_tweaks = null;
                    position_tweaked_tree = null;
                }
                if (TryEndGroupsForAnimation() || model_was_updated) {
                    if (all_animators != null) {
                        foreach (var o in all_animators.Values) {
                            Destroy(o);
                        }
                        all_animators = null;
                    }
                }
            }

            /// <summary>
            /// Unity calls Start after the component is added, so extraction and the first tweak
            /// happen then, not inside Setup.
            /// </summary>
            void Start()
            {
                ExtractGroupForAnimation(anim_ggeom, this.transform);
                StorePositionTweak();
            }
            /// <summary>
            /// Snapshot of the transform that Cancel restores.
            /// </summary>
            public void StartAnimate()
            {
                saved_position = this.transform.localPosition;
                saved_rotation = this.transform.localRotation;
            }

            /// <summary>
            /// Collects the geometry of this group and of every descendant that has no animation of
            /// its own. Descendants that are clickable or can be animated get their own Animator
            /// and keep their geometry. For each large sketch, a "sub" child is placed at the
            /// inverse of the group matrix, so while the animator sits at the group's matrix, the
            /// copied sketch keeps model coordinates. The originals are then hidden, and
            /// lock_temp_hidden is set.
            /// </summary>
            static void ExtractGroupForAnimation(GroupGeometry anim_ggeom, Transform target_transform)
            {
                using (model.geometry.WaitReadAccess())
                {
                    var stack = new List<GroupGeometry> { anim_ggeom };
                    var all_geom = new List<AbstractGeometry[]>();
                    var all_largesketches = new Dictionary<global::LargeSketch, List<int>>();
                    while (stack.Count > 0)
                    {
                        var ggeom = stack.Pop();

                        foreach (var sub_ggeom in ggeom.children)
                        {
                            if (DynComp.AnimationContext.GroupIsClickable(sub_ggeom.gdef)
                                || DynComp.AnimationContext.CanBeAnimated(sub_ggeom.gdef))
                            {
                                FindAnimator(sub_ggeom);
                            }
                            else
                                stack.Add(sub_ggeom);
                        }

                        all_geom.Add(ggeom.RenderedGeometries());
                        TransferGeomIds(ggeom, all_largesketches);
                    }

                    foreach (var kv in all_largesketches)
                    {
                        var largesketch = kv.Key;
                        var list_geom_id = kv.Value;
                        var go = new GameObject("sub");
                        go.transform.SetParent(target_transform, false);
                        var m = anim_ggeom.inverse;
                        go.transform.localPosition = m.ExtractPosition();
                        go.transform.localRotation = m.ExtractRotation();
                        go.transform.localScale = m.ExtractScale();
                        var sub_largesketch = go.AddComponent<global::LargeSketch>();
                        largesketch.ExtractSketch(sub_largesketch, list_geom_id);
                    }

                    ToolBase.lock_temp_hidden = true;
                    foreach (var geom in all_geom)
                    {
                        foreach (var g in geom)
                            if (g != null) { _HideTemporarily(g); }
                    }
                    model.geometry.FlushLargeSketches();
                }
            }
            
            /// <summary>
            /// Returns true only when geometry was hidden for animation. In that case it shows it
            /// again and clears the flag.
            /// </summary>
            static bool TryEndGroupsForAnimation()
            {
                if (ToolBase.lock_temp_hidden)
                {
                    ToolBase.lock_temp_hidden = false;
                    ToolBase.ShowAllGeometry();

                    return true;
                }
                else
                    return false;
            }

            static void ComputeDoublePlanes(GroupGeometry anim_ggeom, PositionTweak tweak)
            {
            }

            /// <summary>
            /// The tweak is the animator's current transform relative to the model times the
            /// inverse of the group's original matrix. TweakMatrix(m × original) therefore gives
            /// the current placement. An animator that has not moved yields the identity.
            /// </summary>
            void ComputePositionTweak(Dictionary<GroupGeometry, PositionTweak> d)
            {
                Matrix4x4 orig_mat = (Matrix4x4)anim_ggeom.matrix;
                Matrix4x4 tweaked_mat = model.transform.worldToLocalMatrix *
                                        this.transform.localToWorldMatrix;

                var tweak = new PositionTweak { click_depth = click_depth };
                tweak.m = tweaked_mat * Matrix4x4.Inverse(orig_mat);
                ComputeDoublePlanes(anim_ggeom, tweak);

                d[anim_ggeom] = tweak;
            }

            /// <summary>
            /// Copies the current dictionary, updates the copy and swaps it in under the lock. A
            /// snapshot already fetched by another thread is never changed, and the cached BVH is
            /// cleared so it gets rebuilt for the new tweaks.
            /// </summary>
            void StorePositionTweak(bool recursive=false)
            {
                var dict = new Dictionary<GroupGeometry, PositionTweak>();
                if (position_tweaks != null)
                {
                    foreach (var kv in position_tweaks)
                        dict.Add(kv.Key, kv.Value);
                }

                if (recursive)
                {
                    // GetComponentsInChildren includes this animator, so this branch updates the
                    // tweaks of this group and of every nested animated group that moved with it.
                    foreach (var a in GetComponentsInChildren<Animator>())
                        a.ComputePositionTweak(dict);
                }
                else
                    ComputePositionTweak(dict);

                lock (position_tweaks_lock) {
                    position_tweaks = dict;
                    position_tweaked_tree = null;
                }
            }

            /// <summary>
            /// Recursive, because child animators move along with their parent and need fresh
            /// tweaks as well.
            /// </summary>
            internal void Accept()
            {
                StorePositionTweak(true);
            }
            /// <summary>
            /// Restores the transform saved by StartAnimate. The published tweaks are left as they
            /// were.
            /// </summary>
            internal void Cancel()
            {
                this.transform.localPosition = saved_position;
                this.transform.localRotation = saved_rotation;
            }

            /// <summary>
            /// component is 0, 1 or 2 for the local x, y or z.
            /// </summary>
            internal void UpdatePosition(int component, float value)
            {
                Vector3 v = this.transform.localPosition;
                v[component] = value;
                this.transform.localPosition = v;
            }
            internal Vector3 GetCurrentPosition()
            {
                return this.transform.localPosition;
            }
            /// <summary>
            /// Stores the unsigned angles and applies them multiplied by neg_sign.
            /// </summary>
            internal void UpdateRotation(Vector3 rotation)
            {
                _complex_rot = rotation;
                this.transform.localRotation = Quaternion.Euler(neg_sign * rotation);
            }
            internal Vector3 GetCurrentRotation()
            {
                return this.transform.localRotation.eulerAngles * neg_sign;
            }
        }

        // ---------- IAnimationParams ----------
        interface IAnimationParams
        {
            /// <summary>
            /// Called each drag frame with the controller position. Returning false ends the
            /// animation, which is then accepted.
            /// </summary>
            bool HandleDrag(Vector3d ctrl_position);
            void Accept();
            void Cancel();
            /// <summary>
            /// When true, releasing the trigger ends the animation. When false, the animation keeps
            /// running after release.
            /// </summary>
            bool AlwaysStopAfterTriggerRelease();
        }

        /// <summary>
        /// Drives a single variable of a group, either following a drag or as a timed eased run
        /// between two values.
        /// </summary>
        class SimpleAnimationParams : IAnimationParams
        {
            internal GroupDefinition.Animation gdef_animation;
            internal Animator animator;
            /// <summary>
            /// Animation limits after ImportV. For rotations these lie in [0, 360).
            /// </summary>
            float vMinimum;
            float vMaximum;
            /// <summary>
            /// Sum of the drag deltas, kept without clamping. Only the value sent to the animator
            /// is bounded.
            /// </summary>
            float current;
            /// <summary>
            /// Maps model-space positions into the animator's local frame, where the animated
            /// variable is read.
            /// </summary>
            Matrix4x4 local_matrix_inverse;
            /// <summary>
            /// Null until the first drag sample. That first call only records the value, so the
            /// group does not jump.
            /// </summary>
            float? prev_value;
            float auto_start, auto_stop;
            /// <summary>
            /// Zero for a manual drag. Otherwise it is the start time of the timed run set up by
            /// Activate.
            /// </summary>
            Timed.Time auto_start_time;
            /// <summary>
            /// Sequence entry chosen last. Nearest-entry ties are tilted toward it.
            /// </summary>
            int current_sequence_index;
            Vector3 current_rot;

            /// <summary>
            /// The limits and the local frame are read once, here, so changes to the group during
            /// the drag are not picked up.
            /// </summary>
            internal SimpleAnimationParams(Animator animator, bool at_distance)
            {
                this.animator = animator;
                this.gdef_animation = animator.anim_ggeom.gdef.animation;
                vMinimum = ImportV((float)gdef_animation.minimum);
                vMaximum = ImportV((float)gdef_animation.maximum);
                local_matrix_inverse = animator.transform.worldToLocalMatrix * model.transform.localToWorldMatrix;

                current = GetCurrent();
                Activate(at_distance);
            }

            /// <summary>
            /// Depends on the enum order: RotX and every value after it count as rotations.
            /// </summary>
            bool IsRotation => gdef_animation.variable >= GroupDefinition.Animation.EVariable.RotX;

            /// <summary>
            /// Wraps an angle into [0, 360). C# % keeps the sign of the dividend, so -30 gives -30
            /// and becomes 330, while 370 gives 10.
            /// </summary>
            float ImportV(float v)
            {
                if (IsRotation)
                {
                    v %= 360;
                    if (v < 0)
                        v += 360;
                }
                return v;
            }
            /// <summary>
            /// Rotations become an unsigned angular distance in [0, 180], so 350 maps to 10 and -90
            /// maps to 90. Positions become their absolute value.
            /// </summary>
            float ImportVAbs(float v)
            {
                if (IsRotation)
                {
                    v %= 360;
                    if (v < 0)
                        v += 360;
                    if (v > 180)
                        v = 360 - v;
                }
                else
                {
                    v = Mathf.Abs(v);
                }
                return v;
            }

            /// <summary>
            /// Translations are clamped to [min, max]. For a rotation, a range within 0.15° of none
            /// or of a full turn is left unbounded. Otherwise the angle is measured up from the
            /// minimum, and a value outside the range snaps to the nearer limit across the midpoint
            /// of the forbidden arc. Example with min 0 and max 90: 120 lies below 225 and snaps to
            /// 90, while 300 snaps to 0.
            /// </summary>
            float AnimationBounds(float v)
            {
                if (IsRotation)
                {
                    float rot_range = ImportV(vMaximum - vMinimum);
                    if (rot_range < 0.15f || rot_range > 359.85f)
                        return v;
                    v = ImportV(v - vMinimum);
                    if (v <= rot_range)
                        return v + vMinimum;
                    else if (v < 360 - 0.5f*(360 - rot_range))
                        return vMaximum;
                    else
                        return vMinimum;
                }
                else
                {
                    if (v < vMinimum)
                        v = vMinimum;
                    if (v > vMaximum)
                        v = vMaximum;
                    return v;
                }
            }

            /// <summary>
            /// Clamps the start value. A manual drag leaves auto_start_time at zero. A click at a
            /// distance sets up a timed run from current to auto_stop instead.
            /// </summary>
            void Activate(bool at_distance)
            {
                prev_value = null;
                current = AnimationBounds(current);
                auto_start_time = Timed.Time.Zero;
                if (at_distance)
                {
                    auto_start_time = Timed.time;
                    auto_start = current;
                    bool go_up;
                    if (gdef_animation.sequence == null)
                    {
                        // Distance up from the minimum against distance down to the maximum. The
                        // run heads for the farther limit. Example: with limits 0 and 10 and
                        // current 2, pos = 2 and neg = 8, so it runs to 10.
                        float pos = ImportV(current - vMinimum);
                        float neg = ImportV(vMaximum - current);
                        if (pos < neg)
                        {
                            auto_stop = vMaximum;
                            go_up = true;
                        }
                        else
                        {
                            auto_stop = vMinimum;
                            go_up = false;
                        }
                    }
                    else
                    {
                        int best_index = 0;
                        float best_dist = float.PositiveInfinity;
                        for (int i = 0; i < gdef_animation.sequence.Length; ++i)
                        {
                            // The nearest sequence entry is taken as the current state, and the
                            // run targets the entry after it, wrapping to 0. The direction
                            // compares the raw sequence values, before ImportV.
                            float dist = ImportVAbs(gdef_animation.sequence[i] - current);
                            if (i == current_sequence_index)
                                dist -= 0.0001f;
                            if (dist < best_dist)
                            {
                                best_dist = dist;
                                best_index = i;
                            }
                        }
                        current_sequence_index = best_index + 1;
                        if (current_sequence_index >= gdef_animation.sequence.Length)
                            current_sequence_index = 0;

                        auto_stop = gdef_animation.sequence[current_sequence_index];
                        go_up = auto_stop > gdef_animation.sequence[best_index];
                        auto_stop = ImportV(auto_stop);
                    }

                    // Shifts the target by a full turn so the interpolation turns the chosen way.
                    // Example: start 350 going up to 10 becomes 350 → 370, passing through 0
                    // instead of turning back by 340°.
                    if (IsRotation)
                    {
                        if (go_up)
                        {
                            if (auto_stop < auto_start + 0.00001f)
                                auto_stop += 360;
                        }
                        else
                        {
                            if (auto_stop > auto_start - 0.00001f)
                                auto_stop -= 360;
                        }
                    }
                }
            }

            /// <summary>
            /// Positions return the local coordinate. Rotations return the atan2 angle in degrees
            /// of the position in the plane around the animated axis, which is what makes circling
            /// the controller turn the group.
            /// </summary>
            float Position2Value(Vector3d position)
            {
                Vector3 p = local_matrix_inverse.MultiplyPoint((Vector3)position);
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        return p.x;
                    case GroupDefinition.Animation.EVariable.Y:
                        return p.y;
                    case GroupDefinition.Animation.EVariable.Z:
                        return p.z;
                    case GroupDefinition.Animation.EVariable.RotX:
                        return Mathf.Atan2(p.y, p.z) * Mathf.Rad2Deg;
                    case GroupDefinition.Animation.EVariable.RotY:
                        return Mathf.Atan2(p.z, p.x) * Mathf.Rad2Deg;
                    case GroupDefinition.Animation.EVariable.RotZ:
                        return Mathf.Atan2(p.x, p.y) * Mathf.Rad2Deg;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// Also caches current_rot, so SetCurrent later changes only the animated angle and
            /// keeps the other two.
            /// </summary>
            float GetCurrent()
            {
                Vector3 p = animator.GetCurrentPosition();
                current_rot = animator.GetCurrentRotation();
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        return p.x;
                    case GroupDefinition.Animation.EVariable.Y:
                        return p.y;
                    case GroupDefinition.Animation.EVariable.Z:
                        return p.z;
                    case GroupDefinition.Animation.EVariable.RotX:
                        return current_rot.x;
                    case GroupDefinition.Animation.EVariable.RotY:
                        return current_rot.y;
                    case GroupDefinition.Animation.EVariable.RotZ:
                        return current_rot.z;
                    default:
                        return 0;
                }
            }

            /// <summary>
            /// current keeps the unbounded value. After dragging 5 units past the maximum, the
            /// group moves again only once the controller has come back those 5 units.
            /// </summary>
            void SetCurrent(float next_current)
            {
                current = next_current;
                float bounded = AnimationBounds(current);
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        animator.UpdatePosition(0, bounded);
                        break;
                    case GroupDefinition.Animation.EVariable.Y:
                        animator.UpdatePosition(1, bounded);
                        break;
                    case GroupDefinition.Animation.EVariable.Z:
                        animator.UpdatePosition(2, bounded);
                        break;
                    case GroupDefinition.Animation.EVariable.RotX:
                        current_rot.x = bounded;
                        animator.UpdateRotation(current_rot);
                        break;
                    case GroupDefinition.Animation.EVariable.RotY:
                        current_rot.y = bounded;
                        animator.UpdateRotation(current_rot);
                        break;
                    case GroupDefinition.Animation.EVariable.RotZ:
                        current_rot.z = bounded;
                        animator.UpdateRotation(current_rot);
                        break;
                }
            }

            /// <summary>
            /// Adds the change in the controller's value since the last frame to current. It
            /// returns true, so a manual drag ends only when the trigger is released.
            /// </summary>
            bool IAnimationParams.HandleDrag(Vector3d ctrl_position)
            {
                if (auto_start_time.seconds != 0)
                {
                    /* Automatic animation from Activate */
                    return AutoAnimate();
                }

                float v = Position2Value(ctrl_position);

                if (prev_value.HasValue)
                {
                    float next_current = current + v - prev_value.Value;
                    SetCurrent(next_current);
                }

                prev_value = v;
                return true;
            }

            void IAnimationParams.Cancel()
            {
                animator.Cancel();
            }

            void IAnimationParams.Accept()
            {
                animator.Accept();
            }

            /// <summary>
            /// speed is the run duration in seconds, with 0.5 used when it is about zero. The
            /// linear progress f is blended toward a sine ease-in curve, weighted by ease_in% × (1
            /// − f), and toward a sine ease-out curve, weighted by ease_out% × f. Example: ease_in
            /// 0, ease_out 100 and f = 0.5 give 0.5 + (0.7071 − 0.5) × 0.5 = 0.6036.
            /// </summary>
            bool AutoAnimate()
            {
                float speed = gdef_animation.speed;
                if (speed < 0.00001f)
                    speed = 0.5f;
                float f = (Timed.time - auto_start_time) / speed;
                if (f < 1)
                {
                    const float pi2 = 0.5f * Mathf.PI;
                    float f1 = Mathf.Sin((f - 1) * pi2) + 1;
                    float f2 = Mathf.Sin(f * pi2);
                    f = (f +
                         (f1 - f) * gdef_animation.ease_in * 0.01f * (1 - f) +
                         (f2 - f) * gdef_animation.ease_out * 0.01f * f);
                    SetCurrent(Mathf.Lerp(auto_start, auto_stop, f));
                    return true;
                }
                else
                {
                    SetCurrent(auto_stop);
                    // Lands exactly on the target. Returning false makes the tool accept the
                    // animation.
                    return false;
                }
            }

            /// <summary>
            /// A manual drag stops on trigger release, while a timed run continues to the end.
            /// </summary>
            bool IAnimationParams.AlwaysStopAfterTriggerRelease()
            {
                return auto_start_time.seconds == 0;
            }
        }

        /// <summary>
        /// Replays one action of a complex animation on every animator involved. The animator at a
        /// given index corresponds to the cell at the same index.
        /// </summary>
        class ComplexAnimationParams : IAnimationParams
        {
            internal Action<double> activate_time;
            internal Timed.Time start_time;
            internal double length_time;
            internal List<Cell> cells;
            internal Animator[] current_animators;
            internal Action update_action_number;

            /// <summary>
            /// Calls activate_time with the elapsed seconds, then copies each cell's value onto its
            /// animator. It returns false once length_time has passed, which ends the animation.
            /// </summary>
            bool IAnimationParams.HandleDrag(Vector3d ctrl_position)
            {
                double t = Timed.time.seconds - start_time.seconds;
                activate_time.Invoke(t);
                for (int i = 0; i < current_animators.Length; ++i)
                {
                    AutoAnimate(current_animators[i], cells[i]);
                }
                return t < length_time;
            }

            /// <summary>
            /// Non-finite values are skipped. Cell names "z" and "y" go to local indices 1 and 2,
            /// and the rotation names are swapped the same way, matching Animator.Setup. Unknown
            /// names are ignored.
            /// </summary>
            static void AutoAnimate(Animator anim, Cell cell)
            {
                if (!CheckFinite.IsFinite(cell.value))
                    return;

                switch (cell.name)
                {
                    case "x":
                        _UpdatePosition(anim, cell, 0);
                        break;
                    case "z":
                        _UpdatePosition(anim, cell, 1);
                        break;
                    case "y":
                        _UpdatePosition(anim, cell, 2);
                        break;
                    case "rotx":
                        anim._complex_rot.x = (float)cell.value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                    case "rotz":
                        anim._complex_rot.y = (float)cell.value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                    case "roty":
                        anim._complex_rot.z = (float)cell.value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                }
            }

            /// <summary>
            /// The cell value is scaled by its component's length unit before it is applied.
            /// </summary>
            static void _UpdatePosition(Animator anim, Cell cell, int component)
            {
                var lengthunit = cell.component.lengthunit;
                double value = cell.value * lengthunit;
                anim.UpdatePosition(component, (float)value);
            }

            /// <summary>
            /// Moves the clicked group on to its next action first, then publishes the tweaks of
            /// every animator involved.
            /// </summary>
            void IAnimationParams.Accept()
            {
                update_action_number.Invoke();
                foreach (var anim in current_animators)
                    anim.Accept();
            }

            void IAnimationParams.Cancel()
            {
                foreach (var anim in current_animators)
                    anim.Cancel();
            }

            /// <summary>
            /// A complex animation always runs to its end, even after the trigger is released.
            /// </summary>
            bool IAnimationParams.AlwaysStopAfterTriggerRelease()
            {
                return false;
            }
        }



        // ---------- T_Animation methods ----------
        public static void ResetAnimationFinder()
        {
            // The static finder is shared by all tool instances and is recreated lazily by
            // whichever entry point needs it next.
            animation_finder = null;
        }

        public override void HandleClickToolBoxButton()
        {
            // Discards the current searches, any pending automatic click and any running menu ray
            // trace.
            animation_finder = null;
            auto_click_when_model_updated = 0;
            StopComputeFaceGeometry();
        }

        public static void DeactivateAnimations(bool reset_animation_finder=true,
                                                bool model_was_updated=false)
        {
            var anim_tool = ToolBase.FindTool<T_Animation>();
            // Any running animation is cancelled first, so saved transforms are restored before
            // the animator objects may be destroyed. The flag is OR-ed in, so an earlier true
            // value is kept.
            if (reset_animation_finder)
                animation_finder = null;
            if (anim_tool.AnimationIsRunning())
                anim_tool.Cancel();
            Animator.DeactivateAll(model_was_updated);
            anim_tool.StopComputeFaceGeometry();
            anim_tool.model_was_updated |= model_was_updated;
        }

        /// <summary>
        /// Guards position_tweaks and position_tweaked_tree together, so a reader never sees a tree
        /// built for a different dictionary.
        /// </summary>
        static object position_tweaks_lock = new object();
        /// <summary>
        /// m is left-multiplied onto a group's stored matrix to give where its animator has moved
        /// it.
        /// </summary>
        class PositionTweak
        {
            public Matrix4x4 m;
            public int click_depth;
        }

        /// <summary>
        /// Null when nothing is animated. Once published, a dictionary is not changed, because
        /// StorePositionTweak replaces it with a new one.
        /// </summary>
        static Dictionary<GroupGeometry, PositionTweak> position_tweaks = null;
        /// <summary>
        /// BVH of faces at their tweaked positions for the current dictionary. Null means it has
        /// not been computed yet.
        /// </summary>
        static BVH.BVH position_tweaked_tree = null;
        /// <summary>
        /// Every object made by FindAnimatorObjectRec, keyed by group, including parent objects
        /// that carry no Animator component.
        /// </summary>
        static Dictionary<GroupGeometry, GameObject> all_animators;

        static Dictionary<GroupGeometry, PositionTweak> FetchPositionTweaks()
        {
            lock (position_tweaks_lock) {
                return position_tweaks;
            }
        }
        /// <summary>
        /// Builds the tree outside the lock and publishes it only if no other thread has published
        /// one and the dictionary is still the same. The built tree is returned either way. It
        /// returns null when there are no tweaks or read access cannot be had.
        /// </summary>
        public static BVH.BVH FetchPositionTweakedTree(Geometry geometry)
        {
            Dictionary<GroupGeometry, PositionTweak> tweaks;
            BVH.BVH tweaked_tree;
            lock (position_tweaks_lock) {
                tweaks = position_tweaks;
                tweaked_tree = position_tweaked_tree;
            }

            if (tweaks != null && tweaks.Count > 0 && tweaked_tree == null)
            {
                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access != null)
                    {
                        tweaked_tree = ComputePositionTweakedTree(geometry, tweaks);
                        lock (position_tweaks_lock) {
                            if (position_tweaked_tree == null && tweaks == position_tweaks)
                                position_tweaked_tree = tweaked_tree;
                        }
                    }
                }
            }
            return tweaked_tree;
        }
        /// <summary>
        /// Climbs while the group is active recursively but not active itself. It returns the last
        /// clickable group met on the way up, so the outermost one, or null.
        /// </summary>
        public static GroupGeometry GetClickableGroup(GroupGeometry group)
        {
            GroupGeometry result = null;
            while ((group != null && group.is_active_rec && !group.is_active_self))
            {
                if (DynComp.AnimationContext.GroupIsClickable(group.gdef))
                    result = group;
                group = group.parent;
            }
            return result;
        }
        /// <summary>
        /// For each tweaked root, walks its subtree and creates GroupGeometry copies with tweak ×
        /// matrix. Each face is added with a bounding box of its loop in those coordinates, and
        /// definitions that are not faces add nothing. Children with their own tweak are skipped
        /// here, since their own entry places them.
        /// </summary>
        static BVH.BVH ComputePositionTweakedTree(Geometry geometry, 
            Dictionary<GroupGeometry, PositionTweak> pos_tweaks)
        {
            var result = new BVH.BVH();
            var _objects_adder = new BVH.BVH.ObjectsAdder(result);
            var todo = new List<GroupGeometry>();

            foreach (var kv in pos_tweaks)
            {
                GroupGeometry root_ggeom = kv.Key;
                PositionTweak tweak = kv.Value;
                Matrix4x4d new_m = (Matrix4x4d)tweak.m;

                todo.Add(root_ggeom);
                while (todo.Count > 0)
                {
                    GroupGeometry ggeom = todo.Pop();
                    Matrix4x4d new_m2 = new_m * ggeom.matrix;
                    GroupGeometry tweaked_ggeom = new GroupGeometry(geometry, ggeom.gdef, new_m2, ggeom.material);
                    Matrix4x4 new_transform = (Matrix4x4)new_m2;

                    // Tweaked copies point to the clickable group of the original, so a face hit
                    // in this tree resolves to the group to animate.
                    tweaked_ggeom.parent = GetClickableGroup(ggeom);

                    var lst = ggeom.gdef.cdef.face_edge_definitions;
                    if (lst != null)
                    {
                        _objects_adder.AddObjects(lst.Count, delegate (int i) {
                            FaceEdgeDefinition fed = lst[i];
                            FaceDefinition face_def = fed as FaceDefinition;
                            if (face_def == null)
                                return null;

                            FaceGeometry face_geom = new FaceGeometry()
                            {
                                group_geom = tweaked_ggeom,
                                fdef = face_def,
                            };
                            var bbox = new BVH.BBoxBuilder();
                            for (int j = 0; j < face_def.loop.Length; ++j)
                            {
                                var p = (Vector3)face_def.loop[j];
                                bbox.Add(new_transform.MultiplyPoint(p));
                            }
                            face_geom.bbox = bbox.GetBBox();

                            return face_geom;
                        });
                    }

                    foreach (GroupGeometry child_ggeom in ggeom.children)
                        if (!pos_tweaks.ContainsKey(child_ggeom))
                            todo.Add(child_ggeom);
                }
            }
            return result;
        }

        /// <summary>
        /// Reports this tool as not being an editing tool.
        /// </summary>
        public override bool IsEditTool()
        {
            return false;
        }

        /// <summary>
        /// Lets other code reuse the hover search while this tool is not the active one.
        /// </summary>
        public static bool TryFindHover(Controller controller, out GroupGeometry anim_ggeom)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();
            return animation_finder.TryFindHover(controller, out anim_ggeom);
        }

        /// <summary>
        /// A pending automatic click waits until a model update has been seen, then starts a timed
        /// run on the first group found with that id that has an animation. Without read access,
        /// the id is kept and retried on the next hover. Otherwise a ray or touch search runs with
        /// a touch range of 1.4 × DistanceFaceMin, and pointer, hint and box highlight are set from
        /// the result.
        /// </summary>
        protected override bool HandleHover(Controller controller)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();

            if (auto_click_when_model_updated != 0)
            {
                if (!model_was_updated)
                    return false;

                using (var read_access = model.geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return false;
                    int group_id = auto_click_when_model_updated;
                    // Cleared before the search, so the click is attempted once, even when no
                    // group matches.
                    auto_click_when_model_updated = 0;

                    var todo = new List<GroupGeometry> { read_access.CurrentGroup() };
                    while (todo.Count > 0)
                    {
                        var children = todo.Pop().children;
                        foreach (var child in children)
                            if (child.gdef.group_id == group_id && child.gdef.animation != null)
                                return StartAnimation(true, child, null);
                        todo.AddRange(children);
                    }
                }
                return false;
            }

            Vector3 position, forward;
            GroupGeometry anim_ggeom;
            float distance;
            bool found = animation_finder.TryFind(controller, 1.4 * selection.DistanceFaceMin(),
                                                  out position, out forward, out anim_ggeom, out distance);
            animation_finder.AddVisibilityOthers();

            O_Pointer pointer = GetComponent<GrayTool>().toolPrefab;
            string hint = "point & click to trigger animation; touch to drag";
            if (found)
            {
                bool invalid = false;
                // A ray hit draws the laser exactly up to the box.
                if (distance > 0)
                    ShowLaser(position, forward, laserMoveMat, distance);
                else
                {
                    // When touching, the pointer is drawn clamped inside the touched box.
                    position = AnimationFinder.TryMovePointInsideGroupBoundary(model.geometry, position, anim_ggeom);
                    if (anim_ggeom.gdef.animation != null)
                    {
                        pointer = interactClosePointer;
                        hint = "drag";
                    }
                    else
                    {
                        // A group with no simple animation has a complex one, and
                        // StartComplexAnimation refuses those when they are not started at a
                        // distance, so touching them is marked invalid.
                        pointer = selection.cantUseToolPrefab;
                        hint = "complex animation: cannot drag";
                        invalid = true;
                    }
                }
                animation_finder.AddVisibility(controller.index, anim_ggeom,
                    invalid ? DrawMode.Invalid : (distance > 0 ? DrawMode.HighlightAtDistance : DrawMode.Highlight));
            }
            else
                ShowLaser(position, forward, laserMissMat);

            OverlayPointer((Vector3d)position, GetRot(controller), pointer);
            CustomHint(controller, hint, false, false, null, null, null);
            // Starts only on a trigger press. distance > 0 selects the timed at-distance mode,
            // while 0 starts a drag.
            return found && PressDown(controller) && StartAnimation(distance > 0, anim_ggeom, controller);
        }

        void ShowLaser(Vector3 f_position, Vector3 f_forward, Material line_mat)
        {
            // The length is divided by the model's y scale, so the laser has the same apparent
            // length whatever the model's scale.
            ShowLaser(f_position, f_forward, line_mat, 10 / model.transform.localScale.y);
        }

        void ShowLaser(Vector3 f_position, Vector3 f_forward, Material line_mat, float f_distance)
        {
            OverlayEdge((Vector3d)f_position, (Vector3d)(f_position + f_forward * f_distance), line_mat, 0,
                        false, false);
        }

        /// <summary>
        /// Requires all_animators to exist, which FindAnimator ensures. Missing ancestors are
        /// created first, recursively, so the object tree mirrors the group tree, with each object
        /// placed at its group definition's local matrix.
        /// </summary>
        static GameObject FindAnimatorObjectRec(GroupGeometry ggeom)
        {
            GameObject result;
            if (!all_animators.TryGetValue(ggeom, out result))
            {
                /* build the animator objects on demand: one per group,
                   parented like the groups themselves */
                GameObject parent;
                if (ggeom.parent != null)
                    parent = FindAnimatorObjectRec(ggeom.parent);
                else
                    parent = model.gameObject;

                result = new GameObject("Animator");
                result.transform.SetParent(parent.transform);
                result.transform.localPosition = ggeom.gdef.matrix.ExtractPosition();
                result.transform.localRotation = ggeom.gdef.matrix.ExtractRotation();
                result.transform.localScale = ggeom.gdef.matrix.ExtractScale();

                all_animators.Add(ggeom, result);
            }

            return result;
        }
        /// <summary>
        /// Setup runs only when the component is first added, so later lookups return the same
        /// animator with its saved state.
        /// </summary>
        static Animator FindAnimator(GroupGeometry anim_ggeom)
        {
            if (all_animators == null)
                all_animators = new Dictionary<GroupGeometry, GameObject>();

            var target = FindAnimatorObjectRec(anim_ggeom);
            var result = target.GetComponent<Animator>();
            if (result == null)
            {
                result = target.AddComponent<Animator>();
                result.Setup(anim_ggeom);
            }

            return result;
        }

        /// <summary>
        /// Non-null exactly while an animation is running.
        /// </summary>
        IAnimationParams anim_params;
        Dictionary<GroupGeometry, int> _action_numbers;
        /// <summary>
        /// First error message reported for the animation being started. It is shown once the tool
        /// is released.
        /// </summary>
        string anim_error;

        public bool AnimationIsRunning()
        {
            return anim_params != null;
        }
        /// <summary>
        /// Clears any previous run, search or pending automatic click before deciding between the
        /// complex and the simple path. Only the first non-null error message is kept and scheduled
        /// for display.
        /// </summary>
        public bool StartAnimation(bool at_distance, GroupGeometry anim_ggeom, BaroqueUI.Controller ctrl=null)
        {
            anim_params = null;
            animation_finder = null;
            auto_click_when_model_updated = 0;
            anim_error = null;

            StopComputeFaceGeometry();

            AnimationContext ac;
            if (DynComp.AnimationContext.IsComplexAnimation(anim_ggeom,
                msg => {
                    if (anim_error == null && msg != null) {
                        anim_error = msg;
                        /* show dialog box only when the tool is no longer in use */
                        SceneLoader.StartCustomCoroutine(_ReportErrorAtEnd(ctrl));
                    }
                }, out ac))
                return StartComplexAnimation(anim_ggeom, at_distance, ac);
            else
                return StartSimpleAnimation(anim_ggeom, at_distance);
        }
        /// <summary>
        /// Polls once per frame until this tool is no longer in use, so the dialog does not
        /// interrupt the gesture.
        /// </summary>
        IEnumerator _ReportErrorAtEnd(Controller ctrl=null)
        {
            while (GetCurrentlyUsedTool() == this)
                yield return null;
            if (anim_error != null) {
                MessageBoxDialog.OpenMessageBoxDialog(ctrl,
                    "Animated Component Error", MessageBoxDialog.RED,
                    anim_error, null, null, null, false, null);
                anim_error = null;
            }
        }

        /// <summary>
        /// Fails when the group has no simple animation. The transform is saved before the
        /// parameters read it, so Cancel can restore it.
        /// </summary>
        bool StartSimpleAnimation(GroupGeometry anim_ggeom, bool at_distance)
        {
            Debug.Log($"Simple Animation: variable = {anim_ggeom.gdef.animation?.variable}, at_distance = {at_distance}");
            if (anim_ggeom.gdef.animation == null)
                return false;

            Animator anim = FindAnimator(anim_ggeom);
            anim.StartAnimate();

            anim_params = new SimpleAnimationParams(anim, at_distance);
            return true;
        }

        /// <summary>
        /// Refuses to start except at a distance. The action number is captured here, and accepting
        /// sets it to that value + 1, which plays the next action on the next click.
        /// </summary>
        bool StartComplexAnimation(GroupGeometry anim_ggeom, bool at_distance, AnimationContext ac)
        {
            Debug.Assert(ac != null);

            if (!at_distance)
            {
                Debug.Log("Complex Animation: at_distance == false, cancelled");
                return false;
            }

            var click_anim = FindAnimator(anim_ggeom);
            var action_number = click_anim.action_number;
            Debug.Log($"Complex Animation: action_number = {action_number}");

            Action update_action_number = () => click_anim.action_number = action_number + 1;

            AnimationContext.ExtractAnimation(ac, action_number, out Action<double> activate_time,
                                              out var length, out var current_cell);

            var acp = new ComplexAnimationParams
            {
                activate_time = activate_time,
                start_time = Timed.time,
                length_time = length,
                cells = current_cell,
                current_animators = new Animator[current_cell.Count],
                update_action_number = update_action_number,
            };
            // Animators are created in cell order, so each index pairs an animator with its cell.
            for (int i = 0; i < acp.current_animators.Length; i++)
            {
                Animator anim = FindAnimator(acp.cells[i].component.ggeom);
                anim.StartAnimate();
                acp.current_animators[i] = anim;
            }

            anim_params = acp;
            return true;
        }


        /// <summary>
        /// When the animation reports it is done, it is accepted and then stopped. HandleAccept
        /// clears anim_params first, so HandleCancel, if reached, finds nothing to undo.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl=null)
        {
            if (anim_params != null)
            {
                if (!anim_params.HandleDrag(GetPos(follow_ctrl)))
                {
                    HandleAccept();
                    Cancel();
                }
            }
            else
                Cancel();
        }

        /// <summary>
        /// With nothing running, the release always stops the tool.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return anim_params == null || anim_params.AlwaysStopAfterTriggerRelease();
        }

        /// <summary>
        /// Keeps the new positions as tweaks, then makes the teleport tool the next choice.
        /// </summary>
        protected override void HandleAccept()
        {
            if (anim_params != null)
            {
                anim_params.Accept();
                anim_params = null;
                tsel_ui.ChooseTeleportToolInsteadOfEditingTool();
            }
        }

        /// <summary>
        /// Restores the saved transforms of the running animation.
        /// </summary>
        protected override void HandleCancel()
        {
            if (anim_params != null)
            {
                anim_params.Cancel();
                anim_params = null;
            }
        }

        /// <summary>
        /// While the tool is in use, the menu shows no group. If the hover search has a result, it
        /// is used. Otherwise a background ray trace starts and null is returned, and the trace
        /// reopens the menu with recursive_menu_invocation set, which leads to the last branch.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            StopComputeFaceGeometry();

            if (GetControllerUsingTool() != null)
                return BuildToolMenuCommands(ctrl, null);

            GroupGeometry anim_ggeom;
            float distance;
            if (animation_finder != null &&
                animation_finder.TryGetResult(ctrl, out anim_ggeom, out distance))
            {
                return BuildToolMenuCommands(ctrl, anim_ggeom);
            }
            else if (!recursive_menu_invocation)
            {
                Vector3 position, forward;
                AnimationFinder.GetRay(ctrl, out position, out forward);
                Ray r = new Ray(position, forward);
                compute_face_geometry = new object();
                SceneLoader.StartCustomCoroutine(_ComputeFaceGeometry(ctrl, r, compute_face_geometry));
                return null;
            }
            else
            {
                return BuildToolMenuCommands(ctrl, recursive_menu_selection);
            }
        }

        /// <summary>
        /// Replacing or clearing the token makes any running _ComputeFaceGeometry coroutine stop at
        /// its next identity check.
        /// </summary>
        void StopComputeFaceGeometry()
        {
            compute_face_geometry = null;
        }
        /// <summary>
        /// Identity token of the current menu ray trace.
        /// </summary>
        object compute_face_geometry;
        bool recursive_menu_invocation;
        GroupGeometry recursive_menu_selection;

        /// <summary>
        /// Ray-traces on a background thread and checks each frame whether it was cancelled. The
        /// hit face's group is replaced by its nearest ancestor with an animation. If none has one,
        /// the hit group is kept, which the menu offers as "add animation...". A group with no
        /// parent is never offered.
        /// </summary>
        IEnumerator _ComputeFaceGeometry(Controller ctrl, Ray ray1, object signal)
        {
            var geometry1 = model.geometry;
            var compute = new BkgndThread.Compute<FaceGeometry>(delegate {
                using (var a = geometry1.WaitBVHAccess()) {
                    return LaserFinder.Th_RayTrace(a, ray1, in_any_group:false);
                }});
            FaceGeometry closest_face;
            while (true) {
                yield return null;
                if (signal != compute_face_geometry)
                    yield break;
                if (compute.TryGetAnswer(out closest_face))
                    break;
            }
            GroupGeometry anim_ggeom = closest_face != null ? closest_face.group_geom : null;
            for (GroupGeometry ggeom = anim_ggeom; ggeom != null; ggeom = ggeom.parent)
                if (ggeom.gdef.animation != null)
                {
                    anim_ggeom = ggeom;
                    break;
                }
            if (anim_ggeom != null && anim_ggeom.parent == null)
                anim_ggeom = null;   // root level
            recursive_menu_selection = anim_ggeom;
            // The finally block resets the flags even if the menu throws, so later menu calls do
            // not take the recursive branch.
            try
            {
                recursive_menu_invocation = true;
                ToolPopupMenu.ActionMenuClick(ctrl, this);
            }
            finally
            {
                recursive_menu_invocation = false;
                recursive_menu_selection = null;
            }
        }

        /// <summary>
        /// Shows every clickable box plus this group in edit colors. It must be called every frame
        /// to stay visible.
        /// </summary>
        public static void ActivateAnimationForEdit(Controller ctrl, GroupGeometry anim_ggeom,
                                                    Matrix4x4? move_rot_matrix = null)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();
            animation_finder.AddVisibilityOthers();
            animation_finder.AddVisibility(ctrl.index, anim_ggeom,
                                           DrawMode.Edit, move_rot_matrix);
        }

        /// <summary>
        /// Draws every clickable box for this frame and starts building the list if it has not been
        /// built yet.
        /// </summary>
        public static void ShowAnimationGroups()
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();
            animation_finder.AddVisibilityOthers();
            animation_finder.ComputeCDefsWithAnimation();
        }

        /// <summary>
        /// Adds only the one highlighted group, without the other boxes.
        /// </summary>
        public static void HighlightAnimationGroup(Controller ctrl, GroupGeometry anim_ggeom,
                                                   DrawMode drawmode=DrawMode.HighlightAtDistance)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();
            animation_finder.AddVisibility(ctrl.index, anim_ggeom, drawmode);
        }

        /// <summary>
        /// select_dropdown is -1 when there is no editable animation and 0 for custom settings. It
        /// is 1, 2 or 3 for the fast, normal or slow preset, recognised only with ease-in 0 and
        /// ease-out 100, which is exactly what SetAnimSpeed writes. A locked group disables the
        /// group actions. A group without an animation enables only "add animation...".
        /// </summary>
        IEnumerable<PopupMenuItem> BuildToolMenuCommands(Controller ctrl, GroupGeometry anim_ggeom, string extra=null)
        {
            int select_dropdown = -1;
            float speed = 0, ease_in = 0, ease_out = 0;
            Boolean add_anim_only;
            add_anim_only = false;

            if (anim_ggeom != null)
            {
                ActivateAnimationForEdit(ctrl, anim_ggeom, null);
                if (anim_ggeom.gdef.locked) {
                    extra = "locked " + (anim_ggeom.gdef.cdef.is_component_instance ? "instance"
                                                                                   : "group");
                    anim_ggeom = null;
                }
                else if (anim_ggeom.gdef.animation != null)
                {
                    speed = anim_ggeom.gdef.animation.speed;
                    if (speed < ToolBase.EPSILON)
                        speed = 0.5f;

                    ease_in = anim_ggeom.gdef.animation.ease_in;
                    ease_out = anim_ggeom.gdef.animation.ease_out;

                    select_dropdown = 0;
                    if (Mathf.Abs(ease_in - 0f) < EPSILON && Mathf.Abs(ease_out - 100f) < EPSILON)
                    {
                        if (Mathf.Abs(speed - 0.25f) < EPSILON)
                            select_dropdown = 1;
                        if (Mathf.Abs(speed - 0.5f) < EPSILON)
                            select_dropdown = 2;
                        if (Mathf.Abs(speed - 1f) < EPSILON)
                            select_dropdown = 3;
                    }
                }
                else
                {
                    add_anim_only = true;
                    extra = "add animation...";
                }
            }

            var result = new List<PopupMenuItem>
            {
                new PopupMenuItem("reset all original positions",
                    () => DeactivateAnimations(), help:
                    "Unlike in SketchUp, animating a group does\n" +
                    "not actually move it in the original model.\n" +
                    "All animations change back to their in-model\n" +
                    "positions when you switch to other tools or\n" +
                    "choose this command."),
                PopupMenuItem.separator,
                new PopupMenuItem(extra ?? "edit animation...",
                    PopupMenuItem.ActionIf(anim_ggeom != null, () => EditAnimationMode(ctrl, anim_ggeom))),
                new PopupMenuItem("remove animation", PopupMenuItem.ActionIf(select_dropdown >= 0,
                    () => RemoveAnimation(anim_ggeom))),
                PopupMenuItem.separator,
                new PopupMenuItem("normal speed (½ seconds)",
                    PopupMenuItem.BulletIf(select_dropdown == 2 || add_anim_only),
                    PopupMenuItem.ActionIf(select_dropdown >= 0, () => SetAnimSpeed(anim_ggeom, 0.5f))),
                new PopupMenuItem("slow speed (1 second)", PopupMenuItem.BulletIf(select_dropdown == 3),
                    PopupMenuItem.ActionIf(select_dropdown >= 0, () => SetAnimSpeed(anim_ggeom, 1f))),
                new PopupMenuItem("fast speed (¼ second)",
                    PopupMenuItem.BulletIf(select_dropdown == 1),
                    PopupMenuItem.ActionIf(select_dropdown >= 0, () => SetAnimSpeed(anim_ggeom, 0.25f))),
            };
            // The custom-settings line is shown whenever an animation exists, and it carries the
            // bullet when none of the presets matched.
            if (select_dropdown >= 0)
            {
                string s = $"current time: {speed:F2}s / easein: {ease_in:F0} / easeout: {ease_out:F0}";
                result.Add(new PopupMenuItem(s, PopupMenuItem.BulletIf(select_dropdown == 0), null));
            }
            return result;
        }

        void EditAnimationMode(Controller ctrl, GroupGeometry anim_ggeom)
        {
            // LAZY TOOL INIT
            var tool = FindObjectOfType<T_EditAnimation>();
            // Reuses any existing edit tool and instantiates the prefab only when none exists. The
            // switch happens only if that tool accepts the group.
            if (tool == null)
                tool = Instantiate(editAnimationTool);
            if (tool.StartEditingAnimation(this, anim_ggeom))
                StartUsingTool(tool, ctrl);
        }


        /*--------------------------------------------------------------
         *  Ops generated by this tool
         */
        void RemoveAnimation(GroupGeometry anim_ggeom)
        {
            // A KSetAnimation op for the group's id is executed together with the prebuilt apply
            // op.
            var ops = new List<object>();

            ops.Add(new T_EditAnimation.KSetAnimation
            {
                group_id = anim_ggeom.gdef.group_id,
                mask = 4,
            });
            ops.Add(apply_remove_animation);

            ExecuteOp.ExecuteOperations(ops, ExecuteOp.BlinkSelected.Ignore, null);
        }

        /// <summary>
        /// Ease-in 0 and ease-out 100 are written along with the speed, so the menu recognises the
        /// result as a preset.
        /// </summary>
        void SetAnimSpeed(GroupGeometry anim_ggeom, float new_speed)
        {
            var ops = new List<object>();

            ops.Add(new T_EditAnimation.KSetAnimation
            {
                group_id = anim_ggeom.gdef.group_id,
                mask = 2,
                speed = new_speed,
                easein = 0,
                easeout = 100,
            });
            ops.Add(apply_set_anim_speed);

            ExecuteOp.ExecuteOperations(ops, ExecuteOp.BlinkSelected.Ignore, null);
        }

        /// <summary>
        /// Prebuilt once in InitializeTool and appended to each op list this tool executes.
        /// </summary>
        internal KApplyGeometry apply_set_animation;
        internal KApplyGeometry apply_set_anim_speed;
        internal KApplyGeometry apply_remove_animation;

        protected override void InitializeTool()
        {
            apply_set_animation = KApplyGeometry.Prebuild("Edit Animation", GetToolPrefab());
            apply_set_anim_speed = KApplyGeometry.Prebuild("Set Animation speed", GetToolPrefab());
            apply_remove_animation = KApplyGeometry.Prebuild("Remove Animation", GetToolPrefab());
        }

        /// <summary>
        /// Chains straight into teleport when the trigger is still held and the controller's tool
        /// is the teleport tool. It always returns false, so this tool never continues dragging.
        /// </summary>
        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl=null)
        {
            if (!PressDown(follow_ctrl))
                return false;   /* trigger released */
            var other_tool = GetToolBaseForController(follow_ctrl);
            T_Teleport teleport_tool;
            if ((teleport_tool = other_tool as T_Teleport) != null)
            {
                /* Chain the Teleport tool right afterwards, on the same controller. */
                teleport_tool.StartTeleport(follow_ctrl);
                StartUsingTool(teleport_tool, follow_ctrl);
            }
            return false;
        }

        /// <summary>
        /// Group id to start automatically once a model update has been seen. 0 means none is
        /// pending.
        /// </summary>
        internal int auto_click_when_model_updated;
        /// <summary>
        /// Set by DeactivateAnimations. HandleHover waits for it before performing an automatic
        /// click.
        /// </summary>
        internal bool model_was_updated;
    }
}
