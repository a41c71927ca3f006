/*
 * Records a freehand polyline while the trigger is held and submits it as a new curve on release.
 * Hover picks the start point from the nearest selection and, depending on snap_to_plane, a plane
 * normal from the nearest face or from one of the model axes. Pressing turns that normal into
 * forced_plane and seeds recorded_points. Each drag frame projects the controller onto
 * forced_plane when there is one, keeps a sample once both the time and the distance thresholds
 * are passed, and redraws the stroke. Accept appends the last position and runs an add-curve
 * command followed by the prebuilt apply_freehand step, which InitializeTool creates.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

using BaroqueUI;
using static VRSketch4.Selection;
using VRSketch4.AffineSpace;

namespace VRSketch4
{
    public class T_FreeHand : ToolBase
    {
        public Material newCurveMat;
        /// <summary>
        /// A sample is kept only when both this many seconds have passed and the controller has
        /// moved at least recordIntervalDistance from the last kept point.
        /// </summary>
        public float recordIntervalTime = 0.1f;
        public float recordIntervalDistance = 0.005f;

        /// <summary>
        /// Stroke points in model space, starting at the hovered point; null until the first press
        /// and again after a curve is submitted.
        /// </summary>
        private List<Vector3d> recorded_points;
        private Timed.Time prev_time;
        /// <summary>
        /// Latest, possibly projected, controller position, so accept can end the curve where the
        /// controller was even if the sampling thresholds had not admitted that point yet.
        /// </summary>
        private Vector3d snapped_position;
        /// <summary>
        /// Plane the stroke is projected into; null means the stroke is unconstrained.
        /// </summary>
        private VRSketch4.AffineSpace.Plane forced_plane;

        /// <summary>
        /// 0 is off, 1 uses the nearest face, and 2 to 4 use the model.axes entries chosen in
        /// HandleHover; the values match the menu indices in ToolMenuCommands.
        /// </summary>
        private int snap_to_plane = 1;

        [System.Serializable]
        public class KAddCurve
        {
            /// <summary>
            /// Stroke coordinates flattened by KApplyGeometry.Vec3a.
            /// </summary>
            public double[] v_list;
            public string cmd = "edit_add_curve";
        }



        /// <summary>
        /// Returns the local-plane normal of the face under closest, including faces inside groups,
        /// with the smallest SqrDistanceToPointFromInsideFace to the controller. Returns zero when
        /// no face is found, which HandleHover treats as no snapping. On equal distances the first
        /// face wins because the comparison is strict.
        /// </summary>
        private Vector3d FindBestFaceNormal(Vector3d ctrl_pos, Selection.Select closest)
        {
            Vector3 vctrl_pos = ctrl_pos;
            Vector3d face_normal = Vector3d.zero;
            float best_sqrdist = float.PositiveInfinity;
            var geoms = closest.GetAbstractGeometries(recursive_from_group: true);
            if (geoms != null)
                foreach (var geom in geoms)
                {
                    if (geom is FaceGeometry face_geom)
                    {
                        float sqrdist = face_geom.SqrDistanceToPointFromInsideFace(vctrl_pos);
                        if (sqrdist < best_sqrdist)
                        {
                            best_sqrdist = sqrdist;
                            face_normal = face_geom.GetLocalPlane().normal;
                        }
                    }
                }
            return face_normal;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            Select closest = ClosestWithFaceLowPriority(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "draw freehand" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon();

            OverlayPointer(closest.GetPoint(), GetRot(ctrl));
            Vector3d normal;
            switch (snap_to_plane)
            {
                default: normal = Vector3d.zero; break;
                case 1: normal = FindBestFaceNormal(GetPos(ctrl), closest); break;
                case 2: normal = model.axes[4]; break;
                case 3: normal = model.axes[5]; break;
                case 4: normal = model.axes[3]; break;
            }
            // Near-zero normals count as none, so snapping is off for this hover and for the press
            // that follows.
            if (normal.sqrMagnitude > 1e-10)
            {
                normal = normal.normalized;
                // n1 is perpendicular to normal because their dot product is z*x - x*z = 0. It
                // vanishes when normal lies along Y: for (0,1,0) the fallback gives (1,0,0), and
                // n2 = cross((0,1,0),(1,0,0)) = (0,0,-1).
                Vector3d n1 = new Vector3d(normal.z, 0, -normal.x);
                if (n1.sqrMagnitude < 1e-10)
                    n1 = new Vector3d(normal.y, -normal.x, 0);
                n1 = n1.normalized;
                Vector3d n2 = Vector3d.Cross(normal, n1);
                // Half-size of the preview square. Dividing by the model's scale keeps it at 0.06
                // world units whatever the zoom; at scale 2 the model-space offset is 0.03.
                double edgedist = 0.06 / model.transform.lossyScale.y;
                n1 = n1 * edgedist;
                n2 = n2 * edgedist;
                Vector3d center = closest.GetPoint();
                T_Rectangle.GetEdgeMaterials(n1, n2, out Material edgeMat, out Material edgeMatX);
                // The square is centred on the start point: sides running along n2 use edgeMatX,
                // and sides running along n1 use edgeMat.
                OverlayEdge(center - n1 - n2, center - n1 + n2, edgeMatX, HALFTHICK_LINE);
                OverlayEdge(center - n1 + n2, center + n1 + n2, edgeMat, HALFTHICK_LINE);
                OverlayEdge(center + n1 + n2, center + n1 - n2, edgeMatX, HALFTHICK_LINE);
                OverlayEdge(center + n1 - n2, center - n1 - n2, edgeMat, HALFTHICK_LINE);
            }
            else
                normal = Vector3d.zero;

            if (PressDown(ctrl))
            {
                // The plane is fixed at press time from the hovered point, so a menu change during
                // the stroke does not affect it.
                forced_plane = normal == Vector3d.zero ? null
                        : VRSketch4.AffineSpace.Plane.FromPointAndNormal(closest.GetPoint(), normal);
                StartFreeHand(closest);
                return true;
            }
            return false;
        }
        
        private void StartFreeHand(Selection.Select closest)
        {
            var p = closest.GetPoint();
            recorded_points = new List<Vector3d> { p };
            prev_time = Timed.time;
        }
        private Select ClosestWithFaceLowPriority(Controller ctrl)
        {
            return FindClosest(ctrl, 64);
        }
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Vector3d p = GetPos(follow_ctrl);
            if (forced_plane != null)
            {
                var saved = p;
                p = forced_plane.ProjectPointInside(p);
                // The gray edge shows the gap between the real controller and its projection onto
                // the plane.
                OverlayEdge(saved, p, Selection.GetMaterial(Color.gray));
            }
            snapped_position = p;

            // With the defaults, a move of 0.003 after 0.5 s is not sampled, but it still updates
            // snapped_position.
            if (Timed.time - prev_time >= recordIntervalTime
                && Vector3d.Distance(recorded_points.Last(), p) >= recordIntervalDistance)
            {
                recorded_points.Add(p);
                prev_time = Timed.time;
            }
            for (int i = 1; i < recorded_points.Count; i++)
                OverlayEdge(recorded_points[i - 1], recorded_points[i], newCurveMat);
        }

        protected override void HandleAccept()
        {
            // A stroke holding only its start point, released before any sample passed the
            // thresholds, submits nothing.
            if (recorded_points.Count > 1)
            {
                if (snapped_position != recorded_points.Last())
                    recorded_points.Add(snapped_position);
                for (int i = 1; i < recorded_points.Count; i++)
                    OverlayEdge(recorded_points[i - 1], recorded_points[i]);
                // The add-curve command and apply_freehand are passed together, in this order, to
                // ExecuteOperations.
                var lst = new List<object>
                {
                    new KAddCurve { v_list = KApplyGeometry.Vec3a(recorded_points) },
                    apply_freehand,
                };
                ExecuteOp.ExecuteOperations(lst, ExecuteOp.BlinkSelected.Ignore);
                recorded_points = null;
            }
        }

        private KApplyGeometry apply_freehand;

        /// <summary>
        /// Must run before HandleAccept, which puts apply_freehand into the operation list.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_freehand = KApplyGeometry.Prebuild("Freehand curve", GetToolPrefab());
        }

        string SnapOptionText(int num, string text)
        {
            if (num == snap_to_plane)
                text = "✓" + text;
            return text;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // The chosen index is written straight into snap_to_plane, so the option order must
            // stay aligned with the switch in HandleHover; SnapOptionText marks the current option
            // with a check.
            return new[] {
                new PopupMenuItem("snap to plane", PopupMenuItem.ECheckbox.Centered),
                new PopupMenuItem(
                    new[] { SnapOptionText(0, "off"), SnapOptionText(1, "face"), SnapOptionText(2, "XY"), SnapOptionText(3, "XZ"), SnapOptionText(4, "YZ") },
                    index => snap_to_plane = index,
                    "Force drawn line to be inside a plane"),
            };
        }
    }
}
