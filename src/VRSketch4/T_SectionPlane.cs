/*
 * Lets the user place one section plane in the model, feeds it to the shaders, and filters picking
 * against it. Placing it takes three steps: the press in HandleHover records the center,
 * HandleDrag turns the drag direction into the normal and previews the cut, and HandleAccept
 * creates the fixed star-plane marker and commits the plane. All plane state is static, so the
 * nested SelectSectionPlane handle and the static Confirm* helpers share it with the tool
 * instance. During previews, a one-shot update callback later restores the committed marker and
 * shader plane.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{

    public class T_SectionPlane : ToolBase
    {
        #region Tool Visuals

        public O_Pointer starPlanePrefab;
        public O_PointerWithMat starPlaneFixedPrefab;
        public Material starPlaneSelectMat;
        public Material starPlaneMoveMat;
        /// <summary>
        /// Set to the tool instance in HandleAccept so static code (Flash, Moved) can reach the
        /// prefabs and materials; it stays null until a plane has been accepted once.
        /// </summary>
        static T_SectionPlane prefabs;

        #endregion


        #region Section Plane

        /// <summary>
        /// Model-local coordinates; UpdateCutPlane converts them to world space through
        /// model.transform before they reach the shaders.
        /// </summary>
        static Vector3d cutplane_center, cutplane_normal;
        static Quaternion cutplane_rotation;
        /// <summary>
        /// Null means no committed plane; FixSectionPlanePositionRotation rebuilds it from
        /// cutplane_center and cutplane_normal.
        /// </summary>
        static AffineSpace.Plane cutplane;          // absolute, unless moving

        static O_Pointer cutplane_fixed;            // "star plane" when fixed
        /// <summary>
        /// While true, GotSectionPlane reports no plane and ConfirmPickEdge accepts everything, so
        /// picking ignores the cut during a preview.
        /// </summary>
        static bool cutplane_moving_now = false;    // if true, shows "cut plane if you fixed it here"
        internal static readonly int vector_id = Shader.PropertyToID("CutPlane_PlanePos");
        internal static readonly int stem_vector_id = Shader.PropertyToID("CutPlane_StemPlanePos");

        // if actively tracking for a movement/fixing of cut-plane.
        static bool cutplane_actively_maintained;

        static float original_scale;        // initial scale of the starPlaneFixedPrefab 

        static void ClearCutPlane()
        {
            Shader.DisableKeyword("CUTPLANE_ENABLED");
        }
        /// <summary>
        /// Packs the world plane as (normal, distance) into two global shader vectors, shifting the
        /// w term by 0.0005 in opposite directions for the main and stem vectors, so the two shader
        /// tests sit slightly apart around the exact plane.
        /// </summary>
        static void SetCutPlane(Plane plane)
        {
            var normalplus = ((Vector4)plane.normal);
            normalplus.w = plane.distance - 0.0005f;
            Shader.SetGlobalVector(vector_id, normalplus);
            var stem_normalplus = ((Vector4)plane.normal);
            stem_normalplus.w = plane.distance + 0.0005f;
            Shader.SetGlobalVector(stem_vector_id, stem_normalplus);
            Shader.EnableKeyword("CUTPLANE_ENABLED");
        }
        /// <summary>
        /// Selection handle for the committed plane. Its subspace is the live static cutplane, and
        /// move drags write only new_center, new_normal and new_rotation, which become the real
        /// pose in MoveHandleAccept.
        /// </summary>
        public class SelectSectionPlane : Selection.Select
        {
            public Vector3d position;
            public override AffineSpace.AffineSubspace GetSubspace()
            {
                return cutplane;
            }
            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return prefix + "section plane"; }
            public override void Adjust(Vector3d target)
            {
                // Keeps the handle's reported point on the plane by projecting the target onto it.
                position = cutplane.ProjectPointInside(target);
                return;
            }

            /// <summary>
            /// Ignores the color argument: it draws the star plane with the select material at the
            /// committed pose and hides the real marker until DoTracking shows it again.
            /// </summary>
            public override void Flash(Color color)
            {
                var rot = cutplane_rotation;
                ToolBase.OverlayPointer(cutplane_center, rot, prefabs.starPlaneFixedPrefab,
                    prefabs.starPlaneSelectMat);
                HideFixedCutplaneTemporarily();
                return;
            }

            /// <summary>
            /// Previews the pending pose in the shader without committing it; setting
            /// cutplane_moving_now makes picking ignore the plane until DoTracking or
            /// MoveHandleAccept clears it.
            /// </summary>
            private void Moved()
            {
                ToolBase.OverlayPointer(new_center, new_rotation, prefabs.starPlanePrefab);
                HideFixedCutplaneTemporarily();
                UpdateCutPlane(new_center, new_normal);
                cutplane_moving_now = true;
            }
            public void MoveHandleDrag(Vector3d delta)
            {
                new_center = cutplane_center + delta;
                new_normal = cutplane_normal;
                new_rotation = cutplane_rotation;
                Moved();
            }
            /// <summary>
            /// The new up vector comes from transforming the rotation's up axis, so the marker
            /// keeps its roll. The normal is renormalized in case the transform scales.
            /// </summary>
            public void MoveHandleDrag(Matrix4x4d transform)
            {
                new_center = transform.MultiplyPoint(cutplane_center);
                new_normal = transform.MultiplyVector(cutplane_normal).normalized;
                Vector3d new_ground =
                    transform.MultiplyVector(cutplane_rotation * Vector3.up);
                new_rotation = Quaternion.LookRotation(new_normal, new_ground);
                Moved();
            }
            public void MoveHandleAccept()
            {
                // Commits only if a move happened since the last accept, so a stray accept cannot
                // overwrite the pose with stale new_* values.
                if (!cutplane_moving_now) { return; }
                cutplane_moving_now = false;
                cutplane_center = new_center;
                cutplane_normal = new_normal;
                cutplane_rotation = new_rotation;
                FixSectionPlanePositionRotation();
                cutplane_fixed.gameObject.SetActive(true);
            }
            public Vector3d new_center, new_normal;
            public Quaternion new_rotation;

            public void Erase() { T_SectionPlane.EraseSectionPlane(); }
        }

        // Fix moving cut plane position
        static void SetExtraUpdateTracking()
        {
            // Registers DoTracking as the SECTIONPLANE update event; the flag tells DoTracking to
            // skip its next call.
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.SECTIONPLANE, DoTracking);
            cutplane_actively_maintained = true;
        }
        /// <summary>
        /// On a call with the flag set it only clears the flag. On a call with the flag clear it
        /// unregisters itself, shows the marker again and restores the committed plane in the
        /// shader. Each preview re-arms the flag through SetExtraUpdateTracking, so the restore
        /// waits until an update in which no new preview set it again.
        /// </summary>
        static void DoTracking(BaroqueUI.Controller[] controllers)
        {
            if (cutplane_actively_maintained)
            {
                // skip the first frame
                cutplane_actively_maintained = false;
                return;
            }
            // removing callback for frame event
            tsel_ui.SetUpdateEvent(
                ToolSelectionUI.UpdateEventNum.SECTIONPLANE, null);

            // EraseSectionPlane nulls cutplane and destroys the marker, so this branch clears the
            // shader and returns before cutplane_fixed is touched.
            if (cutplane == null) { ClearCutPlane(); cutplane_moving_now = false; return; } // might be already erased

            cutplane_fixed.gameObject.SetActive(true);
            UpdateCutPlane();

            // We will not be called anymore, and turn off the "are we moving" cutplane flag
            cutplane_moving_now = false;
        }

        /// <summary>
        /// Does nothing without a marker. Otherwise it rebuilds the plane, pushes it to the shader
        /// and poses the marker in model-local space.
        /// </summary>
        public static void FixSectionPlanePositionRotation()
        {
            if (cutplane_fixed != null)
            {

                cutplane = AffineSpace.Plane.FromPointAndNormal(cutplane_center,
                        cutplane_normal);

                UpdateCutPlane();

                cutplane_fixed.transform.localPosition = cutplane_center;
                cutplane_fixed.transform.localRotation = cutplane_rotation;

                // make the cutplane proprotionally the same scale
                if (original_scale == 0)
                {
                    original_scale = cutplane_fixed.transform.localScale.y;
                }
                // The first marker's y scale is kept as the reference and divided by the model's
                // scale, so the marker keeps a constant world size: original 1 and model scale 2
                // give local scale 0.5.
                float fix = original_scale / model.transform.localScale.y;
                cutplane_fixed.transform.localScale = new Vector3(fix, fix, fix);
            }
        }
        /// <summary>
        /// The optional arguments let Moved preview a pending pose without changing the committed
        /// center and normal. The normal goes through TransformVector and is renormalized because
        /// the model may be scaled.
        /// </summary>
        static void UpdateCutPlane(Vector3d? alt_center = null, Vector3d? alt_normal = null)
        {

            Vector3d center = (alt_center.HasValue) ? alt_center.Value : cutplane_center;
            Vector3d normal = (alt_normal.HasValue) ? alt_normal.Value : cutplane_normal;

            Vector3 w = model.transform.TransformVector(normal).normalized;
            Vector3 world_cutplane_center = model.transform.TransformPoint(center);

            SetCutPlane(new Plane(w, world_cutplane_center));


        }

        /// <summary>
        /// On press it erases any existing plane, takes the hovered point as the new center and
        /// seeds the input point for HandleDrag; returning true starts the drag.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            var select_flags = 208;
            var next_selection = FindClosest(ctrl, select_flags);
            AutoAdjust(ref next_selection, new AdjustOpt()
            {
                hovering = true,
                max_inputpoints = 1,
                follow_ctrl = ctrl,
            });
            var pt = next_selection.GetPoint();

            CustomHintAndInputPoint(ctrl, next_selection,
                "section plane" + next_selection.GetText(" on ")
                );

            OverlayPointer(pt, GetRot(ctrl));

            next_selection.FlashSnatchIcon(true);

            if (PressDown(ctrl))
            {
                EraseSectionPlane();
                cutplane_center = pt;
                target_point = cutplane_center;
                initial_input_point = new InputPoint(selection);
                initial_input_point.SetPosition(cutplane_center);
                return true;
            }
            return false;
        }


        InputPoint initial_input_point;
        Vector3d target_point;
        /// <summary>
        /// The normal is the unit vector from the drag target back to the press point. For example,
        /// a press at (0,0,0) and a target at (0,0,2) give dist 2 and normal (0,0,-1).
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            AddOtherInputPoints(other_ctrl);
            var select_flags = 80;
            var next_selection = FindClosest(follow_ctrl, select_flags);
            AutoAdjust(ref next_selection, new AdjustOpt()
            {
                force_ip_overlay = true,
                thick_ip_overlay = true,
                fixed_distance_origin = initial_input_point.GetPosition(),
                follow_ctrl = follow_ctrl
            }, initial_input_point);

            CustomHintAndInputPoint(follow_ctrl, next_selection, null, initial_input_point);

            Vector3d pt_initial = initial_input_point.GetPosition();

            target_point = next_selection.GetPoint();
            string msg = null;

            double dist = Vector3d.Distance(pt_initial, target_point);
            // A drag shorter than the face snapping distance counts as no drag. Resetting
            // target_point to the press point lets HandleAccept recognize the cancel by exact
            // equality.
            if (dist < selection.DistanceFaceMin())
            {
                // just the mouse-down point, without any projections
                target_point = pt_initial;
                ToolBase.OverlayPointer(pt_initial, Quaternion.identity,
                    selection.smallSpherePrefab, Selection.GetMaterial(Color.gray));
            }
            else
            {
                msg = "fix orientation" + next_selection.GetText(" towards ");
                cutplane_normal = (pt_initial - target_point) / dist;
                cutplane_rotation = Quaternion.LookRotation(cutplane_normal);
                ToolBase.OverlayPointer(pt_initial, cutplane_rotation, starPlanePrefab);
                UpdateCutPlane();
                SetExtraUpdateTracking();
                next_selection.FlashSnatchIcon(false);
            }

            // Set on both branches, so picking ignores the half-built plane for the whole drag.
            cutplane_moving_now = true;
            CustomHintSticky(follow_ctrl, next_selection, msg);
        }

        /// <summary>
        /// Returns without creating anything when the drag never left the press point. The assert
        /// relies on the hover press having erased any previous marker.
        /// </summary>
        protected override void HandleAccept()
        {
            Vector3d pt_initial = initial_input_point.GetPosition();
            // just the mouse-down point, without any projections
            if (pt_initial == target_point) { return; }

            prefabs = this;

            Debug.Assert(cutplane_fixed == null);
            cutplane_fixed = Instantiate<O_PointerWithMat>(
                starPlaneFixedPrefab, model.transform);
            cutplane_moving_now = false;
            FixSectionPlanePositionRotation();
        }

        public override bool IsEditTool() { return false; }


        /// <summary>
        /// Destroys the marker immediately rather than at the end of the frame, then drops the
        /// plane and disables the shader keyword.
        /// </summary>
        public static void EraseSectionPlane()
        {
            if (cutplane_fixed != null)
            {
                DestroyImmediate(cutplane_fixed.gameObject);
                cutplane_fixed = null;
            }
            cutplane = null;
            ClearCutPlane();
        }
        /// <summary>
        /// A plane subspace lends its normal directly. Otherwise it snaps to an axis when two
        /// normal components are under 0.19 in magnitude: (0.1, 0.05, 0.99) snaps to (0,0,1). It
        /// returns a hint suffix, or an empty string when nothing snaps.
        /// </summary>
        string SnapPlane(AffineSpace.AffineSubspace subspace)
        {
            if (subspace is AffineSpace.Plane)
            {
                Vector3d plane_normal = ((AffineSpace.Plane)subspace).normal;
                AlignNormal(plane_normal);
                return " on plane";
            }

            bool x_aligned = Math.Abs(cutplane_normal.x) < 0.19,
                y_aligned = Math.Abs(cutplane_normal.y) < 0.19,
                z_aligned = Math.Abs(cutplane_normal.z) < 0.19;
            Vector3d normal;
            string msg;
            if (x_aligned && y_aligned)
            {
                normal = new Vector3d(0, 0, 1); // z
                msg = " on XZ";
            }
            else if (x_aligned && z_aligned)
            {
                normal = new Vector3d(0, 1, 0);
                msg = " on XY";
            }
            else if (y_aligned && z_aligned)
            {
                normal = new Vector3d(1, 0, 0);
                msg = " on XZ";
            }
            else return "";
            AlignNormal(normal);
            return msg;
        }

        void AlignNormal(Vector3d normal)
        {
            // Flips the new normal onto the side of the current one, so snapping never swaps which
            // half of the model is cut away.
            if (Vector3d.Dot(cutplane_normal, normal) < 0)
            { normal = -normal; }
            cutplane_normal = normal;
            cutplane_rotation = Quaternion.LookRotation(cutplane_normal);
        }

        // Simple function to look up the close section plane 
        internal static SelectSectionPlane FindSectionPlaneIfClose(Vector3d position)
        {
            // A match needs a committed plane within the face snapping distance, and also a point
            // within a scaled 0.29 of the plane center.
            if (cutplane == null || cutplane_fixed == null) return null;
            if (cutplane.AbsoluteDistanceToPoint(position) >= selection.DistanceFaceMin()) { return null; }

            // ignore those either...
            if (Vector3d.Distance(position, cutplane_center)
                > selection.ScaleDistance(0.29)) return null;

            var next = new SelectSectionPlane();
            next.Adjust(position);
            return next;
        }

        private static void HideFixedCutplaneTemporarily()
        {
            cutplane_fixed.gameObject.SetActive(false);
            SetExtraUpdateTracking();
        }


        // sorry for the long declaration, but polluting the name space is also not so nice
        public delegate bool VertexConfirmation(Vector3 pt);


        public static VertexConfirmation MakeVertexConfirmation()
        {
            // Copies the current plane reference into a local, so a later reassignment of cutplane
            // does not change the returned test. It keeps points in front of the plane or at most
            // 0.00002 behind it.
            if (!GotSectionPlane()) return new VertexConfirmation((Vector3 pt) => true);
            var cutplane1 = cutplane;
            return new VertexConfirmation((Vector3 pt) =>
               cutplane1.SignedDistanceToPoint(pt) > -0.00002);
        }



        public static bool GotSectionPlane()
        {
            return cutplane != null && cutplane_moving_now == false;
        }

        /// <summary>
        /// The same side test at a 0.00001 tolerance; with no committed plane, or while it moves,
        /// every point passes.
        /// </summary>
        public static bool ConfirmPickVertex(Vector3d pt)
        {
            if (!GotSectionPlane())
            { return true; }
            return cutplane.SignedDistanceToPoint(pt) > -0.00001;
        }

        /// <summary>
        /// Returns 1 if the point is already visible and 0 if the subspace does not meet the plane.
        /// Otherwise it projects onto that intersection and returns -1 when the projection lies
        /// within the vertex snapping distance, else 0. pt is overwritten on any return after the
        /// projection.
        /// </summary>
        public static int ConfirmPickSubspace(ref Vector3d pt, AffineSpace.AffineSubspace subspace)
        {
            if (ConfirmPickVertex(pt))
            { return 1; }
            if (!AffineSpace.AffineSubspace.TryIntersect(ref subspace, cutplane))
            { return 0; }
            Vector3d orig_pt = pt;
            pt = subspace.ProjectPointInside(pt);
            return (Vector3d.Distance(orig_pt, pt) < selection.DistanceVertexMin()) ? -1 : 0;
        }

        public static bool ConfirmPickEdge(Selection selection,
            Vector3d p1, Vector3d p2,
            ref double fraction, ref bool exact_fraction)
        {
            // The clamped fraction is written back through the ref parameter even when the method
            // then rejects the pick.
            if (cutplane == null || cutplane_moving_now) return true;
            if (fraction < 0.0) fraction = 0.0;
            if (fraction > 1.0) fraction = 1.0;
            Vector3d point = Vector3d.LerpUnclamped(p1, p2, fraction);

            if (cutplane.SignedDistanceToPoint(point) > -0.00001)
            { return true; }

            double sd1 = cutplane.SignedDistanceToPoint(p1);
            double sd2 = cutplane.SignedDistanceToPoint(p2);
            if (sd1 < EPSILON
                && sd2 < EPSILON)
            {
                return false;
            }

            // Where the edge crosses the plane: sd1 0.3 and sd2 -0.1 give 0.3 / 0.4 = 0.75. The
            // pick survives only if that crossing is within the vertex snapping distance of the
            // requested point.
            fraction = sd1 / (sd1 - sd2);
            exact_fraction = true;
            Debug.Assert(fraction >= 0 && fraction <= 1);
            Vector3d new_point = Vector3d.LerpUnclamped(p1, p2, fraction);

            return Vector3d.Distance(point, new_point) < selection.DistanceVertexMin();
        }

        /// <summary>
        /// For a hidden point, the cut plane is intersected with the face's plane. The point is
        /// projected onto that intersection, and the result must lie inside the face and within the
        /// vertex snapping distance of the original point.
        /// </summary>
        public static bool ConfirmPickFace(Selection selection,
            FaceGeometry fgeom,
            ref Vector3d point)
        {
            if (ConfirmPickVertex(point))
            { return true; }

            AffineSpace.AffineSubspace subspace = cutplane;
            if (!AffineSpace.AffineSubspace.TryIntersect(ref subspace, fgeom.GetLocalPlane()))
            {
                return false;
            }


            Vector3d orig_point = point;
            point = subspace.ProjectPointInside(point);
            if (!fgeom.PointInsideFace(point)) { return false; }
            return Vector3d.Distance(orig_point, point)
                < selection.DistanceVertexMin();
        }

        public static void AddSectionPlaneCommands(List<PopupMenuItem> items)
        {
            // The removal entry appears only for a committed plane that is not being moved.
            if (GotSectionPlane())
                items.Add(new PopupMenuItem("remove section plane", EraseSectionPlane));

        }


        /// <summary>
        /// Builds a fresh list on each call; the single entry is added only when GotSectionPlane is
        /// false, and it carries a null action.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            List<PopupMenuItem> items = new List<PopupMenuItem>();
            if (!GotSectionPlane())
                items.Add(new PopupMenuItem("remove section plane", null));
            return items;
        }
        #endregion
    }
}
