/*
 * Moves a face's texture by sliding the laser across the face's plane. StartPickingUVs checks that
 * the chosen side has a textured material, intersects the laser with the plane to get the grab
 * point, and captures that side's current mapping in a SourceUV. Each HandleDrag frame sets
 * translation to the in-plane offset from the grab point and redraws the face with coordinates
 * taken at each point minus translation. HandleAccept encodes the shifted mapping as three plane
 * points with their new coordinates and sends it with a face pick and the bucket tool's apply
 * operation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_EditUV : ToolBase
    {
        public O_Pointer editUVPointerPrefab;

        [Serializable]
        public class KTexturePosition { public string cmd = "edit_texture_position"; public int front; public double[] v_list; }

        /// <summary>
        /// fdef and on_front stay set after accepting, so HandleHover can start another move on the
        /// same face.
        /// </summary>
        FaceDefinition fdef;
        bool on_front;
        SourceMaterial srcmat;
        Materials.SourceUV source_uv;
        Vector3d grab_point, translation;

        public bool StartPickingUVs(Controller ctrl, Ray ray1, FaceDefinition fdef, bool on_front)
        {
            /* the texture of the face then follows the laser on the face's plane */
            var sm = fdef == null ? null : on_front ? fdef.mat1 : fdef.mat2;
            if (sm == null || !sm.has_texture)
                return false;
            var hit = HitOnFacePlane(fdef, ray1);
            if (hit == null)
                return false;
            GroupGeometry ggeom;
            using (var access = model.geometry.WaitReadAccess())
                ggeom = access.CurrentGroup();
            this.fdef = fdef;
            this.on_front = on_front;
            srcmat = sm;
            // Built once at the start, so every frame maps from the original texture position
            // rather than from the previous frame's.
            source_uv = new Materials.SourceUV(fdef, on_front, ggeom);
            grab_point = hit.Value;
            translation = Vector3d.zero;
            return true;
        }

        static Vector3d? HitOnFacePlane(FaceDefinition fdef, Ray ray)
        {
            var plane = fdef.plane;
            double denom = Vector3d.Dot(plane.normal, ray.direction);
            if (Math.Abs(denom) < EPSILON)
                return null;
            // Example: a ray starting 2 units on the normal's side and pointing against the normal
            // has signed distance 2 and denominator -1, so t = 2; a negative t means the plane
            // lies behind the ray's origin.
            double t = -plane.SignedDistanceToPoint(ray.origin) / denom;
            if (t < 0)
                return null;
            return (Vector3d)ray.origin + (Vector3d)ray.direction * t;
        }

        Vector2 MovedUV(Vector3d point)
        {
            // A texture shifted by translation shows at a point what was previously at that point
            // minus translation.
            return source_uv.GetUV(point - translation);
        }

        protected override bool HandleHover(Controller ctrl)
        {
            /* once a face was chosen from the paint bucket, clicking on it again moves its texture again */
            CustomHint(ctrl, fdef == null ? null : "move the texture");
            return fdef != null && PressDown(ctrl) && StartPickingUVs(ctrl, LaserFinder.CtrlRay(ctrl), fdef, on_front);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var hit = HitOnFacePlane(fdef, LaserFinder.CtrlRay(follow_ctrl));
            if (hit != null)
            {
                translation = Vector3d.ProjectOnPlane(hit.Value - grab_point, fdef.plane.normal);
                OverlayPointer(hit.Value, GetRotConstrained(follow_ctrl, fdef.plane), editUVPointerPrefab);
            }
            OverlayFace(fdef, srcmat.material, null, on_front, (x, _) =>
            {
                var uv = MovedUV(x);
                return new Vector3(uv.x, uv.y, 1);
            });
            CustomHint(follow_ctrl, "move the texture, click to confirm");
        }

        protected override void HandleAccept()
        {
            if (translation.magnitude < EPSILON)
                return;
            /* three points of the plane with their new texture coordinates, as T_Bucket sends them */
            var plane = fdef.plane;
            var origin = plane.normal * -plane.distance;
            // This is an axis in the plane: the cross product with up, or with right when
            // |normal.y| ≥ 0.9 (within about 26° of vertical), where the cross product with up
            // would be short or zero.
            var ax = Vector3d.Cross(plane.normal, Math.Abs(plane.normal.y) < 0.9 ? Vector3d.up : Vector3d.right).normalized;
            var ay = Vector3d.Cross(plane.normal, ax);
            var points = new[] { origin, origin + ax, origin + ay };
            // Each point is followed by a zero vector, giving six entries per point; the loop
            // below overwrites entries 3 and 4 of each group of six with the point's new U and V.
            var v_abs = new List<Vector3d>();
            foreach (var p in points)
            {
                v_abs.Add(p);
                v_abs.Add(Vector3d.zero);
            }
            var v_list = KApplyGeometry.Vec3a(v_abs);
            for (int i = 0; i < 3; i++)
            {
                var uv = MovedUV(points[i]);
                v_list[6 * i + 3] = uv.x;
                v_list[6 * i + 4] = uv.y;
            }
            var ops = new List<object>
            {
                new T_Move.KPickFace { id = fdef.entity_id },
                new KTexturePosition { front = on_front ? 1 : 0, v_list = v_list },
                FindTool<T_Bucket>().apply_texture_position,
            };
            ExecuteOp.ExecuteOperations(ops);
        }
    }
}
