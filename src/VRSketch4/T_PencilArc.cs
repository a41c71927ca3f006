/*
 * Implements a VR pencil tool that draws a circular arc, or a straight edge, between two picked
 * points with a chosen bulge. A press while hovering fixes the start. Each HandleDrag call then
 * moves the end with one controller and the bulge with the other, which is kept on the plane
 * bisecting the chord. From these it rebuilds the arc's center, radius and half-angle, may snap
 * the center so the arc is tangent to edges or faces at either end, and previews nsides segments.
 * Typed or keypad distances freeze the chord length or bulge height, and HandleAccept turns the
 * last preview into an edit_arc or add-edge operation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BaroqueUI;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    /// <summary>
    /// StartPencilArc sets up the per-arc state in the fields below and HandleDrag rewrites it on
    /// every call; HandleAccept reads only what the latest drag call left behind.
    /// </summary>
    public class T_PencilArc : ToolBase
    {
        /// <summary>
        /// The preview uses newArcMat when unsnapped and newArcTangentMat once any tangent snap
        /// applies; tangentEdgeMat and tangentFaceMat highlight the edge or face the arc snapped
        /// to.
        /// </summary>
        public Material newArcMat;
        public Material newArcTangentMat;
        public Material tangentEdgeMat;
        public Material tangentFaceMat;
        /// <summary>
        /// Used for the guide line from the other controller's hit point to the projected bulge
        /// point, drawn only when no tangent snap applies.
        /// </summary>
        public Material middleLineMat;
        /// <summary>
        /// Pointer icons overlaid at the start, end and bulge points respectively.
        /// </summary>
        public O_Pointer pencilArcStart;
        public O_Pointer pencilArcEnd;
        public O_Pointer pencilArcMiddle;

        /// <summary>
        /// Number of segments in the preview and in the emitted arc. The angle step divides by it,
        /// so it must not be zero; the scroll wheel keeps it within NSIDES_MIN..NSIDES_MAX.
        /// </summary>
        public int nsides;


        const int NSIDES_MIN = 2;
        const int NSIDES_MAX = 60;


        /// <summary>
        /// Payload sent as the first item of the operation list in HandleAccept; vectors go through
        /// KApplyGeometry.Vec3a and the radius through KApplyGeometry.Scale.
        /// </summary>
        [Serializable]
        public class KArc
        {
            public string cmd = "edit_arc";
            public double[] center;
            public double[] xaxis;    // xaxis and normal must be perpendicular
            public double[] normal;
            public double radius;
            public double start_angle;
            public double end_angle;
            public int numsegs;
        }

        /// <summary>
        /// initial_input_point is anchored at arc_start for the end controller; end_input_point is
        /// forced onto the chord's bisecting plane for the bulge controller.
        /// </summary>
        InputPoint initial_input_point;
        InputPoint end_input_point;
        /// <summary>
        /// Chord endpoints and bulge point of the current preview; arc_middle is projected onto the
        /// plane bisecting the chord.
        /// </summary>
        Vector3d arc_start;
        Vector3d arc_end;
        Vector3d arc_middle;
        /// <summary>
        /// True only when a controller placed arc_middle in the latest drag call; HandleAccept and
        /// ContinueDragAfterAccept both branch on it.
        /// </summary>
        bool middle_choosen;
        Vector3d arc_center;
        /// <summary>
        /// Selections at the two endpoints, which ApplyTangent inspects for edges and faces to snap
        /// to; closest_end stays null until the end controller first picks something.
        /// </summary>
        Selection.Select closest_start, closest_end;
        double angle_end;   // in radians, defines another "end" of the arc
        double radius;
        /// <summary>
        /// Unit vector from arc_middle toward the chord midpoint, kept from the last preview for
        /// HandleAccept.
        /// </summary>
        Vector3d x_axis;
        /// <summary>
        /// Preview polyline, start point included, redrawn as plain edges on accept.
        /// </summary>
        List<Vector3d> current_segments;

        /// <summary>
        /// A nonzero fixed_distance_1 freezes the chord length and a nonzero fixed_distance_2
        /// freezes the bulge height; the current_ values are the measured ones shown on the
        /// keypads.
        /// </summary>
        double fixed_distance_1;
        double fixed_distance_2;
        double current_distance_1;
        double current_distance_2;
        /// <summary>
        /// Whether the bulge keypad was shown in the last drag call, which enables the "set bulge"
        /// menu item.
        /// </summary>
        bool current_distance_2_active;

        IgnoreSnaps ignore_snaps;

        KApplyGeometry apply_arc;
        KApplyGeometry apply_arc_straight;

        /// <summary>
        /// What the last HandleDrag produced; HandleAccept emits nothing for No.
        /// </summary>
        ArcDrawn arc_drawn;
        /// <summary>
        /// Snap bitfield from the previous drag call, so haptic pulses fire only on the call where
        /// a bit newly turns on.
        /// </summary>
        int was_snapped;

        /// <summary>
        /// No until the other controller is pressed, Starting until its trigger is released, then
        /// Yes, when both controllers drive the drag.
        /// </summary>
        DoubleHandedMode double_handed_mode;

        /// <summary>
        /// Shows the snapped point under the controller as the candidate start, and returns true
        /// only on the press that begins a new arc there.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            Selection.Select closest = FindClosest(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "arc" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(hovering: true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl), pencilArcStart);

            if (PressDown(ctrl))
            {
                StartPencilArc(closest);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Resets all per-arc state. Every point collapses onto the start, so the first drag sees
        /// arc_start == arc_end and draws nothing until the end moves.
        /// </summary>
        void StartPencilArc(Selection.Select closest)
        {
            arc_middle = arc_end = arc_start = closest.GetPoint();
            ignore_snaps = IgnoreSnaps.AtPoint(arc_start);
            middle_choosen = false;
            arc_drawn = ArcDrawn.No;
            double_handed_mode = DoubleHandedMode.No;

            // Only the start input point is positioned now; end_input_point is placed on each drag
            // call.
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(arc_start);
            end_input_point = new InputPoint(selection);

            closest_start = closest;
            closest_end = null;
            was_snapped = 0;
            current_segments = new List<Vector3d>();

            UpdateTextOnControllers();
            fixed_distance_1 = 0;
            fixed_distance_2 = 0;
            current_distance_1 = 0;
            current_distance_2 = 0;
            current_distance_2_active = false;

            // Spoken or recognized numbers update both fixed distances, combined with the
            // currently measured ones.
            StartListening(new RecognizeNumbers.NumbersRecognized(
                OnNumbersRecognized));
        }

        void OnNumbersRecognized(char operation, double value1, double value2)
        {
            RecognizeNumbers.Apply(operation, current_distance_1, current_distance_2,
                value1, value2, ref fixed_distance_1, ref fixed_distance_2);
        }

        /// <summary>
        /// Keypad entry for the chord length, combined with the measured chord into
        /// fixed_distance_1.
        /// </summary>
        void OnNumberTyped1(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance_1, value1,
                out fixed_distance_1);
        }

        /// <summary>
        /// Keypad entry for the bulge height, combined with the measured height into
        /// fixed_distance_2.
        /// </summary>
        void OnNumberTyped2(char operation, double value2)
        {
            RecognizeNumbers.Apply(operation, current_distance_2, value2,
                out fixed_distance_2);
        }


        /// <summary>
        /// Called repeatedly while dragging. Picks which controller moves the end and which sets
        /// the bulge, builds the chord's bisecting plane, computes the circle through start, end
        /// and bulge, snaps it to tangents, draws the preview and keypads, and advances the
        /// double-handed state machine.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl,
                                           Controller other_ctrl = null)
        {
            Controller actual_follow_ctrl = null;
            Controller actual_other_ctrl = null;
            // Reset on each call, so a call that draws nothing leaves HandleAccept with nothing to
            // emit.
            arc_drawn = ArcDrawn.No;
            middle_choosen = false;
            // Cleared here; the press test near the end only passes if something during this call
            // sets it again.
            other_ctrl_can_teleport = false;
            if (other_ctrl == null)
                double_handed_mode = DoubleHandedMode.No;

            // Without a frozen chord, follow_ctrl moves the end, and the other controller sets the
            // bulge only in double-handed mode.
            if (fixed_distance_1 == 0)
            {
                actual_follow_ctrl = follow_ctrl;
                if (double_handed_mode != DoubleHandedMode.No)
                    actual_other_ctrl = other_ctrl;
            }
            else
            {
                Debug.Assert(arc_start != arc_end);
                // With a frozen chord, the end is pulled along its current direction to exactly
                // fixed_distance_1: start (0,0,0), end (2,0,0) and fixed 5 give end (5,0,0). The
                // end then follows no controller, and follow_ctrl sets the bulge instead.
                if (Math.Abs(fixed_distance_1 - Vector3d.Distance(
                             arc_start, arc_end)) > EPSILON)
                {
                    Vector3d d = arc_end - arc_start;
                    // A near-zero direction cannot be scaled to the fixed length, so the arc is
                    // cancelled.
                    if (d.sqrMagnitude < 1e-10)
                    {
                        Cancel();
                        return;
                    }
                    arc_end = arc_start + d * (fixed_distance_1 / d.magnitude);
                }
                double_handed_mode = DoubleHandedMode.No;
                actual_other_ctrl = follow_ctrl;
            }

            Selection.Select closest_vertex_or_edge_temp = null;
            if (actual_follow_ctrl != null)
            {
                /* Select an edge (or the vertex of an edge), not a face.  The point
                 * on the edge closest to the controller is chosen as the end point
                 * of the arc.
                 */
                closest_end = FindClosest(actual_follow_ctrl);
                // The end is adjusted relative to arc_start and skips the snaps recorded around
                // the start point.
                var opt = new AdjustOpt
                {
                    follow_ctrl = actual_follow_ctrl,
                    fixed_distance_origin = arc_start,
                    align_isocele = true,
                    ignore_snaps = ignore_snaps,
                };
                AutoAdjust(ref closest_end, opt, initial_input_point);
                arc_end = closest_end.GetPoint();
                closest_end.FlashSnatchIcon(hovering: false);
                OverlayPointer(arc_end, GetRot(actual_follow_ctrl), pencilArcEnd);
            }

            int snapped = 0;
            // Keypads attach to the other controller only in single-handed mode; in double-handed
            // mode that controller is setting the bulge.
            Controller other_ctrl_for_numbers = double_handed_mode == DoubleHandedMode.No ?
                other_ctrl : null;
            current_distance_2_active = false;
            // A zero-length chord has no bisecting plane, so nothing is drawn and arc_drawn stays
            // No.
            if (arc_start != arc_end)
            {
                Vector3d half = (arc_start + arc_end) * 0.5;
                // Every point on this plane is equally far from both ends, so the circle through
                // start, end and such a point is symmetric about it.
                var plane_for_middle = Plane.FromPointAndNormal(
                    half, (arc_end - arc_start).normalized);

                bool draw_height = false;

                if (actual_other_ctrl != null)
                {
                    closest_vertex_or_edge_temp = FindClosest(actual_other_ctrl);

                    /* Force the projection of the second controller's pointer onto
                     * the plane defined by the first segment (bisecting it).
                     */
                    end_input_point.SetPositionWithForcedPlaneDirection(
                        half, plane_for_middle.normal);


                    /* Select a projection onto an arbitrary plane (without
                     * snapping to existing things)
                     */
                    var opt = new AdjustOpt
                    {
                        follow_ctrl = actual_other_ctrl,
                        fixed_distance_origin = half,
                        fixed_distance_origin_not_for_remotes = true,
                    };
                    // Start and Done are called back to back so that adjust.ip_overlay_drawn is
                    // available below.
                    var adjust =
                        AutoAdjustStart(ref closest_vertex_or_edge_temp, opt, end_input_point);
                    AutoAdjustDone(closest_vertex_or_edge_temp, adjust);

                    arc_middle = closest_vertex_or_edge_temp.GetPoint();
                    string control_name = "bulge" +
                        closest_vertex_or_edge_temp.GetText(" to ");
                    CustomHintAndInputPoint(actual_other_ctrl, closest_vertex_or_edge_temp, control_name, end_input_point);

                    /* don't flash the snatch icon, just use the hover icon */
                    closest_vertex_or_edge_temp.FlashSnatchIcon(hovering: false);
                    OverlayPointer(arc_middle, GetRot(actual_other_ctrl), pencilArcMiddle);

                    middle_choosen = true;

                    /* If the user has chosen an angle (i.e. a small value), then bring
                     * 'arc_middle' back to the plane.  Otherwise, we could have
                     * numerical errors later with the variant 'arc_middle - r'
                     * being perfectly parallel to 'arc_end - arc_start'.
                     */
                    arc_middle = plane_for_middle.ProjectPointInside(arc_middle);

                    // The height guide is drawn unless the adjust overlay already shows it and the
                    // projection onto the plane left the point where it was.
                    draw_height = !adjust.ip_overlay_drawn ||
                        (Vector3d.Distance2(
                        arc_middle, closest_vertex_or_edge_temp.GetPoint()) > 1e-10);

                    /* fixed_distance_2: if there is already an arc, and the user starts
                     * typing a new distance, we "freeze" the original arc into a fixed
                     * distance, and we can vary only the angle.
                     */
                    if (fixed_distance_2 != 0)
                    {
                        // Keeps the bulge direction but sets its length: a point 0.3 from half
                        // with fixed_distance_2 = 0.5 moves to 0.5 along the same direction. A
                        // point too close to half has no direction and is left alone.
                        Vector3d v = arc_middle - half;
                        double m = v.magnitude;
                        if (m > EPSILON)
                        {
                            v *= fixed_distance_2 / m;
                            arc_middle = half + v;
                        }
                    }
                }
                else
                {
                    // Without a bulge controller the middle sits on the chord, which gives height
                    // 0 and a straight segment.
                    arc_middle = half;
                }

                if (actual_follow_ctrl != null)
                {
                    string control_name = "arc end" + closest_end.GetText(" at ");
                    CustomHintAndInputPoint(actual_follow_ctrl, closest_end, control_name, initial_input_point);
                }

                current_segments.Clear();
                double height = Vector3d.Distance(arc_middle, half);
                // Below EPSILON height the circle's radius would blow up, so a straight edge is
                // previewed instead.
                if (height < EPSILON)
                {
                    // a single segment
                    current_segments.Add(arc_start);
                    current_segments.Add(arc_end);

                    /* no need to draw in the scene, it's already a segment from
                     * arc_start to arc_end
                     */
                    OverlayEdgeForAlignment(arc_end, arc_start, THICK_LINE);
                    arc_drawn = ArcDrawn.StraightSegment;
                }
                else
                {
                    // For a circle through start, end and middle, with half-chord r1 = radius1,
                    // height h, and the center at signed distance sq from half along x_axis (away
                    // from the middle): r1² + sq² = (h + sq)², so sq = (r1²/h − h)/2.
                    x_axis = half - arc_middle;
                    Vector3d y_axis = half - arc_start;
                    double radius1 = y_axis.magnitude;
                    // For example, r1 = 1 and h = 0.5 give sq = 0.75 and radius 1.25. h = 1 gives
                    // sq = 0, a half circle. h = 2 gives sq = −0.75, which puts the center on the
                    // bulge side for an arc longer than a half circle.
                    double sq = 0.5 * (radius1 * radius1 / height - height);
                    x_axis = x_axis.normalized;
                    y_axis = y_axis.normalized;
                    // Normal of the arc's plane, used by ApplyTangent to keep only edges lying
                    // parallel to that plane.
                    Vector3d z_axis = Vector3d.Cross(x_axis, y_axis);

                    arc_center = half + x_axis * sq;

                    /* snap the arc to tangents, or, if there are none, to the
                     * perpendicular bisect.
                     */
                    snapped = SnapToTangents(half, x_axis, z_axis, ref arc_center);
                    if (snapped != 0)
                    {
                        // Pulses only for bits that were off on the previous call. Bit 1 (start
                        // tangent) pulses the bulge controller; bit 2 (end tangent) pulses the end
                        // controller, or the bulge controller when the end is frozen.
                        if ((snapped & ~was_snapped & 1) != 0)
                            SendHapticPulse(actual_other_ctrl);
                        if ((snapped & ~was_snapped & 2) != 0)
                            SendHapticPulse(actual_follow_ctrl != null ?
                                            actual_follow_ctrl : actual_other_ctrl);
                        // The snapped center lies within the bisecting line, so sq is just re-read
                        // as its offset along x_axis.
                        sq = Vector3d.Dot(x_axis, arc_center - half);
                    }
                    // angle_end is half the arc's angle seen from the center: atan2(1, 0.75) ≈
                    // 0.927 rad in the example above. It exceeds π/2 when sq is negative. The
                    // radius follows by Pythagoras.
                    angle_end = Math.Atan2(radius1, sq);
                    radius = Math.Sqrt(radius1 * radius1 + sq * sq);

                    Vector3d prev_point = arc_start;
                    current_segments.Add(prev_point);

                    for (int i = 1; i <= nsides; i++)
                    {
                        // Angles run from −angle_end (i = 0, arc_start, already added) to
                        // +angle_end (i = nsides, arc_end). For example, nsides = 4 gives
                        // −angle_end/2, 0, angle_end/2 and angle_end.
                        double angle = angle_end * (i * 2 - nsides) / nsides;
                        // Angle 0 lies along −x_axis from the center, on the bulge side, and
                        // positive angles turn toward y_axis, the start-to-end direction.
                        Vector3d point = arc_center
                            - x_axis * (radius * Math.Cos(angle))
                            + y_axis * (radius * Math.Sin(angle));
                        Material mat = snapped != 0 ? newArcTangentMat : newArcMat;

                        current_segments.Add(point);
                        OverlayEdge(prev_point, point, mat, THICK_LINE);
                        prev_point = point;
                    }
                    if (snapped == 0)
                    {
                        OverlayEdge(closest_vertex_or_edge_temp.GetPoint(), arc_middle,
                                    middleLineMat);
                        if (draw_height)
                            OverlayEdge(half, arc_middle, Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[0]));
                    }

                    // The bulge keypad measures from half to arc_middle, and typing there updates
                    // fixed_distance_2 through OnNumberTyped2.
                    current_distance_2 = OverlayDistanceKeypad(
                        other_ctrl_for_numbers, half, arc_middle,
                        fixed_distance_2 != 0,
                        OnNumberTyped2);
                    current_distance_2_active = true;
                    arc_drawn = ArcDrawn.Arc;
                }
            }

            if (double_handed_mode == DoubleHandedMode.No)
            {
                AddOtherInputPoints(other_ctrl, "click to vary both end+buldge");
            }

            // The chord-length keypad is shown on every call, arc or not.
            current_distance_1 = OverlayDistanceKeypad(
                other_ctrl_for_numbers, arc_start, arc_end,
                fixed_distance_1 != 0,
                OnNumberTyped1);

            // A fresh press of the other controller in single-handed mode starts the switch to
            // double-handed mode.
            if (double_handed_mode == DoubleHandedMode.No &&
                other_ctrl != null && other_ctrl_can_teleport &&
                PressDown(other_ctrl))
            {
                double_handed_mode = DoubleHandedMode.Starting;
            }
            else if (double_handed_mode == DoubleHandedMode.Starting)
            {
                // Starting waits for the trigger to be released so the same press is not read
                // again. other_ctrl is non-null here, because a null other_ctrl resets the mode to
                // No at the top.
                if (!other_ctrl.triggerPressed)
                    double_handed_mode = DoubleHandedMode.Yes;
            }

            was_snapped = snapped;
        }

        enum ArcDrawn { No, Arc, StraightSegment };
        enum DoubleHandedMode { No, Starting, Yes };

        /* Returns a bitfield 1+2 containing whether the new arc center
         * (arc_center) should be snapped to the tangents of the edge at
         * 'arc_start' and/or 'arc_end', respectively.  The snap alters
         * 'arc_center'.
         */
        int SnapToTangents(Vector3d plane_center, Vector3d x_axis, Vector3d z_axis,
                           ref Vector3d arc_center)
        {
            // fixed_space starts as the whole bisecting line. Each accepted tangent narrows it to
            // a point, and the end's tangent is accepted only if its point lies in what is left.
            var bisecting_line = new Line(plane_center, x_axis);
            AffineSubspace fixed_space = bisecting_line;
            int did_snap = 0;

            if (ApplyTangent(closest_start, arc_start, bisecting_line,
                             ref fixed_space, z_axis))
                did_snap |= 1;
            if (ApplyTangent(closest_end, arc_end, bisecting_line,
                             ref fixed_space, z_axis))
                did_snap |= 2;

            // Projecting onto the single remaining point moves the center exactly there.
            if (did_snap != 0)
                arc_center = fixed_space.ProjectPointInside(arc_center);
            return did_snap;
        }

        /// <summary>
        /// Looks among the geometries at an endpoint for an edge or face the arc is nearly tangent
        /// to, preferring an edge. On success it narrows fixed_space to the matching center on the
        /// bisecting line, highlights the edge or face, and returns true.
        /// </summary>
        bool ApplyTangent(Selection.Select closest, Vector3d arc_start_or_end,
                          Line bisecting_line, ref AffineSubspace fixed_space,
                          Vector3d z_axis)
        {
            List<AbstractGeometry> abstract_geoms = closest.GetAbstractGeometries(true);
            if (abstract_geoms == null)
                return false;

            /* distance from arc_center to the plane: small distances mean that
             * arc_center would not require a lot of extra movements to snap
             * perfectly to the plane.
             */
            double mindist = ToolBase.selection.DistanceVertexMin();

            /* If the closest thing is not an edge nor a face, we leave the arc
             * center as it is.
             *
             * First, compute the edge of a face that is closest to arc_center.
             */
            SymEdge? result_edge = null;
            // Both searches start from the DistanceVertexMin threshold, so only candidates within
            // it can win; among edges and among faces, the smallest distance is kept.
            double result_face_dist = mindist;
            FaceGeometry result_face = null;

            // Center relative to the endpoint; the arc is tangent when this vector is
            // perpendicular to the edge or lies along the face normal.
            Vector3d vcenter = arc_center - arc_start_or_end;

            foreach (var abstract_geom in abstract_geoms)
            {
                foreach (var edge in abstract_geom.EnumEdges())
                {
                    /* edge is an edge of a face (edges are never chosen by themselves).
                     * Check if the point bessides the edge, i.e. if the nearest point
                     * on the edge is a point that we would snap now.
                     */
                    if (!arc_start_or_end.IsBetweenPoints(edge.v1, edge.v2, EPSILON))
                        continue;

                    /* ignore edges that are not perpendicular to z_axis */
                    Vector3d edge_dir = edge.v2 - edge.v1;
                    // Only edges parallel to the arc's plane can be tangent to it.
                    if (Math.Abs(Vector3d.Dot(edge_dir, z_axis)) > EPSILON)
                        continue;

                    /* pvec is the flat orthogonal the vector from arc_start_or_end
                     * to arc_center
                     */
                    Vector3d pvec = Vector3d.Project(vcenter,
                                                     Vector3d.Cross(edge_dir, z_axis));

                    /* dist is the distance from arc_center to the edge's line */
                    double dist = Vector3d.Distance(vcenter, pvec);
                    // dist is the part of vcenter off the in-plane perpendicular to the edge,
                    // which is zero when the arc is exactly tangent there.
                    if (dist < mindist)
                    {
                        mindist = dist;
                        result_edge = edge;
                    }
                }

                if (abstract_geom is FaceGeometry)
                {
                    FaceGeometry face = (FaceGeometry)abstract_geom;
                    var plane = face.GetLocalPlane();
                    // For a face, dist is the part of vcenter lying within the face plane; zero
                    // means the center is on the face normal through the endpoint.
                    Vector3d pvec = Vector3d.Project(vcenter, plane.normal);
                    double dist = Vector3d.Distance(vcenter, pvec);
                    if (dist < result_face_dist)
                    {
                        result_face_dist = dist;
                        result_face = face;
                    }
                }
            }

            if (result_edge != null)
            {
                var edge = result_edge.Value;
                // Centers of arcs tangent to the edge at the endpoint lie on the plane through it
                // perpendicular to the edge; cutting the bisecting line with it gives one center.
                AffineSubspace line = Plane.FromPointAndNormal(arc_start_or_end,
                                      (edge.v2 - edge.v1).normalized);
                SinglePoint smash;
                // TryIntersect replaces line with the intersection. Only a single point counts,
                // and it must agree with any snap already made at the other end.
                if (AffineSubspace.TryIntersect(ref line, bisecting_line) &&
                    (smash = line as SinglePoint) != null &&
                    fixed_space.Contains(smash.position))
                {
                    fixed_space = smash;
                    OverlayEdge(edge.v1, edge.v2, tangentEdgeMat, THICKER_LINE);
                    return true;
                }
            }
            // Reached when no edge qualified or its point was rejected; here the center must lie
            // on the face normal through the endpoint.
            if (result_face != null)
            {
                var normal = result_face.GetLocalPlane().normal.normalized;
                AffineSubspace line = new Line(arc_start_or_end, normal);
                SinglePoint smash;
                if (AffineSubspace.TryIntersect(ref line, bisecting_line) &&
                    (smash = line as SinglePoint) != null &&
                    fixed_space.Contains(smash.position))
                {
                    fixed_space = smash;
                    // The face definition is transformed by its group's matrix before being
                    // overlaid as the tangent highlight.
                    var newdef = FaceDefinition.TemporaryTransformedFace(
                        result_face.fdef, result_face.group_geom.matrix);
                    OverlayFace(newdef, tangentFaceMat);
                    return true;
                }
            }

            return false;
        }

        protected override void HandleAccept()
        {
            RemoveTextOnControllers();

            // Needs a real chord and a bulge placed in the last drag; a straight segment also
            // needs middle_choosen.
            if (arc_start == arc_end || !middle_choosen)
                return;

            List<object> list_of_ops;
            switch (arc_drawn)
            {
            case ArcDrawn.Arc:
                // x_axis is perpendicular to the chord, so this cross product is nonzero and
                // perpendicular to x_axis, as KArc requires.
                Vector3d normal = Vector3d.Cross(x_axis, arc_end - arc_start).normalized;
                list_of_ops = new List<object> {
                    new KArc {
                        // The signs flip so that xaxis points from the center toward the bulge.
                        // With normal = −(x_axis × chord), turning xaxis by +90° about normal
                        // gives the chord direction, which matches the preview's angles from
                        // −angle_end to angle_end.
                        center = KApplyGeometry.Vec3a(arc_center),
                        xaxis = KApplyGeometry.Vec3a(-x_axis),
                        normal = KApplyGeometry.Vec3a(-normal),
                        radius = KApplyGeometry.Scale(radius),
                        start_angle = -angle_end,
                        end_angle = angle_end,
                        numsegs = nsides,
                    },
                    apply_arc,
                };
                break;
            case ArcDrawn.StraightSegment:
                list_of_ops = new List<object> {
                    new T_Pencil.KAddEdge {
                        v1 = KApplyGeometry.Vec3a(arc_start),
                        v2 = KApplyGeometry.Vec3a(arc_end),
                    },
                    apply_arc_straight,
                };
                break;
            default:
                return;
            }

            // Redraws the final polyline as plain edges before the operations run.
            for (int i = 1; i < current_segments.Count; i++)
                OverlayEdge(current_segments[i - 1], current_segments[i]);

            ExecuteOp.ExecuteOperations(list_of_ops);
        }

        /// <summary>
        /// Prebuilds one geometry applier per result kind: a curved arc or a straight edge.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_arc = KApplyGeometry.Prebuild("Arc", GetToolPrefab());
            apply_arc_straight = KApplyGeometry.Prebuild("Arc (straight)", GetToolPrefab());
        }

        /// <summary>
        /// Called when accept happens during a drag. If only the end was placed, it freezes the
        /// chord length and returns true to keep dragging, so the next HandleDrag gives follow_ctrl
        /// the bulge. It returns false once a bulge was chosen or the chord is already frozen.
        /// </summary>
        protected override bool ContinueDragAfterAccept(Controller follow_ctrl,
                                                        Controller other_ctrl = null)
        {
            if (arc_start != arc_end && !middle_choosen && fixed_distance_1 == 0)
            {
                /* freeze the total length of the arc or segment */

                fixed_distance_1 = Vector3d.Distance(arc_start, arc_end);
                if (fixed_distance_1 < EPSILON)
                    return false;

                UpdateTextOnControllers();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Once in double-handed mode, clicking is read from both controllers.
        /// </summary>
        protected override bool DragClickBothControllers()
        {
            return double_handed_mode == DoubleHandedMode.Yes;
        }

        void UpdateTextOnControllers()
        {
            // Shows nsides large on the controllers, with the wheel available to change it.
            var text = string.Format("<size=180>{0}</size>\nsegs", nsides);
            SetTextOnControllersWithWheel(text);
        }

        /// <summary>
        /// Each wheel step changes nsides by one, clamped to NSIDES_MIN..NSIDES_MAX.
        /// </summary>
        protected override void MoveScrollWheel(bool up)
        {
            if (up && nsides < NSIDES_MAX) nsides++;
            if (!up && nsides > NSIDES_MIN) nsides--;
            UpdateTextOnControllers();
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var items = new List<PopupMenuItem>();

            // Preset segment counts for the menu, all within NSIDES_MIN..NSIDES_MAX.
            int[][] values = { new[]{2,  3,  4,  5,  6,  7,  8,  9},
                               new[]{10, 12, 15, 16, 18, 20, 24, 25},
                               new[]{27, 30, 32, 36, 40, 45, 48, 50} };

            AddDigitsMenu(items, "number of segments", values, nsides,
                          (int n) => { nsides = n; UpdateTextOnControllers(); });

            items.Add(PopupMenuItem.separator);
            // The length item edits fixed_distance_1. The bulge item edits fixed_distance_2 and is
            // enabled only when the last drag showed an arc.
            items.Add(DistanceMenuItem("set length...", ctrl, current_distance_1,
                                       OnNumberTyped1));
            items.Add(DistanceMenuItem("set bulge...", ctrl, current_distance_2,
                                       OnNumberTyped2, current_distance_2_active));
            return items;
        }
    }
}
