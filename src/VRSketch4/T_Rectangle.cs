/*
 * Draws a rectangle from a first corner to a dragged opposite corner. The plane is taken from the
 * face under the first corner, or else the model axis plane in which the diagonal is flattest.
 * Inside that plane, u is the model axis that projects longest and v is perpendicular to it. Each
 * drag frame recomputes the axes and signed sizes, then overlays the face, coloured edges and both
 * lengths. Accept sends four KAddEdge messages around the corners, followed by the prebuilt
 * Rectangle geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_Rectangle : ToolBase
    {
        public Material newFaceMat;

        KApplyGeometry apply_rectangle;
        InputPoint start_ip;
        Plane face_plane;       // the plane of the face where the rectangle starts, if any
        Vector3d p1, u, v;      // first corner and unit axes of the rectangle
        /// <summary>
        /// Signed lengths along u and v; they are negative when the opposite corner lies on the
        /// other side of p1.
        /// </summary>
        double size_u, size_v;

        protected override void InitializeTool()
        {
            apply_rectangle = KApplyGeometry.Prebuild("Rectangle", GetToolPrefab());
        }

        public static void GetEdgeMaterials(Vector3d n1, Vector3d n2, out Material edgeMat, out Material edgeMatX)
        {
            /* the alignment colours of the edges along n1 and along n2 */
            edgeMat = AlignmentMaterial(n1);
            edgeMatX = AlignmentMaterial(n2);
        }

        static Material AlignmentMaterial(Vector3d direction)
        {
            int alignment = AlignmentOfEdge(direction, out int dim);
            // The alignment colour is used only when dim is 1; otherwise entry 0 of
            // COLOR_FOR_ALIGNMENT is used.
            return Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[dim == 1 ? alignment : 0]);
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "rectangle" + closest.GetText(" from "));
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(hovering: true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));
            if (!PressDown(ctrl))
                return false;
            p1 = closest.GetPoint();
            var face = closest as Selection.SelectOnFace;
            // Stays null when the press was not on a face, which makes ComputeAxes choose a model
            // plane instead.
            face_plane = face != null && face.face != null ? face.face.plane : null;
            start_ip = new InputPoint(selection);
            start_ip.SetPosition(p1);
            size_u = size_v = 0;
            return true;
        }

        void ComputeAxes(Vector3d p3)
        {
            Vector3d normal;
            if (face_plane != null)
                normal = face_plane.normal;
            else
            {
                /* free rectangle: in the model plane where the diagonal is flattest */
                var d = model.VectorToReferential(p3 - p1);
                // k is the axis with the smallest absolute component; ties go to the lower index.
                // For example, d = (2, 0.1, 3) gives k = 1, so the normal is the model's y axis
                // and the rectangle lies in x-z.
                int k = Math.Abs(d.x) <= Math.Abs(d.y) && Math.Abs(d.x) <= Math.Abs(d.z) ? 0 : Math.Abs(d.y) <= Math.Abs(d.z) ? 1 : 2;
                var r = Vector3d.zero;
                r[k] = 1;
                normal = model.ReferentialToVector(r).normalized;
            }
            /* u: the model axis that is the most in the plane */
            u = Vector3d.zero;
            // Each model axis is projected onto the plane; because of the EPSILON margin, a later
            // axis replaces u only if it is clearly longer, so near ties keep the earlier axis.
            for (int k = 0; k < 3; k++)
            {
                var r = Vector3d.zero;
                r[k] = 1;
                var a = Vector3d.ProjectOnPlane(model.ReferentialToVector(r), normal);
                if (a.magnitude > u.magnitude + EPSILON)
                    u = a;
            }
            u = u.normalized;
            // v is perpendicular to both the normal and u, so u and v span the plane.
            v = Vector3d.Cross(normal, u).normalized;
            // Projecting onto u and v flattens an off-plane opposite corner into the plane.
            size_u = Vector3d.Dot(p3 - p1, u);
            size_v = Vector3d.Dot(p3 - p1, v);
        }

        Vector3d[] Corners()
        {
            // The corners in order are p1, the corner along u, the diagonal corner, and the corner
            // along v; sides with an even index run along u, odd ones along v.
            return new[] { p1, p1 + u * size_u, p1 + u * size_u + v * size_v, p1 + v * size_v };
        }

        void DrawRectangle()
        {
            var c = Corners();
            OverlayConvexPolygon(c, Vector3.Cross(u, v), newFaceMat, includes_edges: false);
            GetEdgeMaterials(u, v, out var mat_u, out var mat_v);
            for (int i = 0; i < 4; i++)
                OverlayEdge(c[i], c[(i + 1) % 4], (i & 1) == 0 ? mat_u : mat_v, THICK_LINE);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            AddOtherInputPoints(other_ctrl);
            var closest = FindClosest(follow_ctrl);
            AutoAdjust(ref closest, new AdjustOpt { follow_ctrl = follow_ctrl, ignore_snaps = IgnoreSnaps.AtPoint(p1) }, start_ip);
            closest.FlashSnatchIcon(hovering: false);
            CustomHintAndInputPoint(follow_ctrl, closest, "rectangle" + closest.GetText(" to "), start_ip);
            ComputeAxes(closest.GetPoint());
            var c = Corners();
            // c[2] is the diagonal corner, so the pointer sits on the flattened point rather than
            // the raw snapped one.
            OverlayPointer(c[2], GetRot(follow_ctrl));
            DrawRectangle();
            OverlayTextHint(c[0], c[1], false, Distance2Text(Math.Abs(size_u)));
            OverlayTextHint(c[1], c[2], false, Distance2Text(Math.Abs(size_v)));
        }

        protected override void HandleAccept()
        {
            // A rectangle that is flat in either direction is not sent.
            if (Math.Abs(size_u) < EPSILON || Math.Abs(size_v) < EPSILON)
                return;
            DrawRectangle();
            var c = Corners();
            var ops = new List<object>();
            for (int i = 0; i < 4; i++)
                ops.Add(new T_Pencil.KAddEdge { v1 = KApplyGeometry.Vec3a(c[i]), v2 = KApplyGeometry.Vec3a(c[(i + 1) % 4]) });
            ops.Add(apply_rectangle);
            ExecuteOp.ExecuteOperations(ops);
        }
    }
}
