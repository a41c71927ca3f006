/*
 * Draws chains of edges in the model. A press while hovering starts the chain at the snapped
 * point. Each drag frame snaps the end point, which can be held to a typed length, and shows the
 * distance. Accept sends an edit_add_edge message followed by the prebuilt Line geometry.
 * ContinueDragAfterAccept then restarts from the end point, so start_point and start_ip change
 * with each segment while chain_start stays at the first press. The static got_msg_found_faces
 * flag is cleared at each segment start and cancels the drag once it is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Pencil : ToolBase
    {
        /// <summary>
        /// Material of the overlay edge drawn for a segment when it is accepted.
        /// </summary>
        public Material newEdgeMat;

        /// <summary>
        /// Serialized message that asks for one edge between v1 and v2, each converted by
        /// KApplyGeometry.Vec3a; T_Rectangle reuses it for its four sides.
        /// </summary>
        [Serializable]
        public class KAddEdge { public string cmd = "edit_add_edge"; public double[] v1, v2; }

        // set by NetworkConn when SketchUp reports that the new edges closed a face: the chain stops
        public static bool got_msg_found_faces;

        /// <summary>
        /// Built once in InitializeTool and appended after every KAddEdge that is sent.
        /// </summary>
        KApplyGeometry apply_line;
        InputPoint start_ip;
        Vector3d chain_start, start_point, end_point;
        /// <summary>
        /// A fixed_distance of 0 means the length is free; any other value is the typed length.
        /// current_distance is the length measured on the last drag frame.
        /// </summary>
        double fixed_distance, current_distance;

        protected override void InitializeTool()
        {
            apply_line = KApplyGeometry.Prebuild("Line", GetToolPrefab());
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "line" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(hovering: true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));
            if (!PressDown(ctrl))
                return false;
            chain_start = closest.GetPoint();
            StartSegment(chain_start);
            return true;
        }

        void StartSegment(Vector3d start)
        {
            start_point = end_point = start;
            start_ip = new InputPoint(selection);
            start_ip.SetPosition(start);
            fixed_distance = current_distance = 0;
            // The flag is cleared here so that a face reported for an earlier segment cannot stop
            // the new one.
            got_msg_found_faces = false;
            StartListening(OnNumberTyped);
        }

        void OnNumberTyped(char operation, double value)
        {
            // The result lands in fixed_distance, which the next HandleDrag passes to AutoAdjust
            // as a length measured from start_point.
            RecognizeNumbers.Apply(operation, current_distance, value, out fixed_distance);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // The edges just added closed a face, so the chain ends instead of tracking the
            // controller.
            if (got_msg_found_faces)
            {
                Cancel();
                return;
            }
            var closest = FindClosest(follow_ctrl);
            AddOtherInputPointsLockable(other_ctrl, ref closest, start_ip);
            var opt = new AdjustOpt
            {
                follow_ctrl = follow_ctrl,
                force_ip_overlay = true,
                thick_ip_overlay = true,
                fixed_distance_origin = start_point,
                fixed_distance = fixed_distance,
                ignore_snaps = IgnoreSnaps.AtPoint(start_point),
            };
            AutoAdjust(ref closest, opt, start_ip);
            end_point = closest.GetPoint();
            closest.FlashSnatchIcon(hovering: false);
            CustomHintAndInputPoint(follow_ctrl, closest, "line" + closest.GetText(" to "), start_ip);
            OverlayPointer(end_point, GetRot(follow_ctrl));
            // The returned length becomes current_distance, the base for the next typed number and
            // for the "set length..." menu item.
            current_distance = OverlayDistanceKeypad(other_ctrl, start_point, end_point, fixed_distance != 0, OnNumberTyped);
        }

        protected override void HandleAccept()
        {
            // A segment shorter than EPSILON is not sent, so a click on the start point adds no
            // zero-length edge.
            if (Vector3d.Distance(start_point, end_point) < EPSILON)
                return;
            OverlayEdge(start_point, end_point, newEdgeMat, THICK_LINE);
            var ops = new List<object>
            {
                new KAddEdge { v1 = KApplyGeometry.Vec3a(start_point), v2 = KApplyGeometry.Vec3a(end_point) },
                apply_line,
            };
            ExecuteOp.ExecuteOperations(ops);
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            /* go on with the next segment, unless the loop is closed or the click was on the same point */
            if (Vector3d.Distance(start_point, end_point) < EPSILON || Vector3d.Distance(chain_start, end_point) < EPSILON)
                return false;
            StartSegment(end_point);
            return true;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return new[] { DistanceMenuItem("set length...", ctrl, current_distance, OnNumberTyped), LockMenuItem() };
        }
    }
}
