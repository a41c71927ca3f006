/*
 * Lets the user set a group's animation by grabbing and then moving or turning the controller.
 * StartEditingAnimation stores the group and clears the grab. The first HandleDrag frame records
 * the controller pose, and every later frame compares against it to choose a translation or a
 * rotation along the group-local axis with the largest share, keeping the result in variable and
 * amount. HandleAccept turns that pair into a range from 0 to the amount and sends it, followed by
 * anim_tool.apply_set_animation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using EVariable = VRSketch4.GroupDefinition.Animation.EVariable;

namespace VRSketch4
{
    public class T_EditAnimation : ToolBase
    {
        [Serializable]
        public class KSetAnimation
        {
            public string cmd = "edit_set_animation";
            public int group_id;
            public int mask;                // 1: variable, minimum, maximum; 2: speed and easing; 4: remove
            public int variable;
            public double minimum, maximum;
            public float speed, easein, easeout;
        }

        /// <summary>
        /// A drag counts as a rotation only if the hand turned more than 15 degrees while moving
        /// less than 5 cm; anything else is read as a translation.
        /// </summary>
        const float ROTATION_MIN_DEGREES = 15f;
        const float TRANSLATION_MAX_FOR_ROTATION = 0.05f;     // meters

        T_Animation anim_tool;
        GroupGeometry ggeom;
        bool grabbed;
        Vector3 grab_world_pos;
        Vector3d grab_pos;
        Quaternion grab_rot;
        EVariable variable;
        double amount;          // model units along an axis of the group, or degrees around it

        public bool StartEditingAnimation(T_Animation anim_tool, GroupGeometry anim_ggeom)
        {
            /* the user then moves or turns the controller: the group follows along one of its axes */
            if (anim_ggeom == null || anim_ggeom.gdef.locked)
                return false;
            this.anim_tool = anim_tool;
            ggeom = anim_ggeom;
            grabbed = false;
            amount = 0;
            return true;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            CustomHint(ctrl, ggeom == null ? null : "grab to edit the animation");
            if (ggeom == null || !PressDown(ctrl))
                return false;
            return StartEditingAnimation(anim_tool, ggeom);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (!grabbed)
            {
                grab_world_pos = follow_ctrl.position;
                grab_pos = GetPos(follow_ctrl);
                grab_rot = GetRot(follow_ctrl);
                grabbed = true;
            }
            // drot is the turn since the grab; its x, y, z give the rotation axis scaled by the
            // sine of half the angle, and w gives the cosine.
            var drot = GetRot(follow_ctrl) * Quaternion.Inverse(grab_rot);
            float angle = Quaternion.Angle(grab_rot, GetRot(follow_ctrl));
            if (angle > ROTATION_MIN_DEGREES && (follow_ctrl.position - grab_world_pos).magnitude < TRANSLATION_MAX_FOR_ROTATION)
            {
                /* turning: around the axis of the group closest to the controller's rotation axis */
                var axis = ggeom.inverse.MultiplyVector(new Vector3d(drot.x, drot.y, drot.z));
                // The local axis with the largest component picks RotX, RotY or RotZ, which relies
                // on those three following each other in EVariable; the same holds for X, Y, Z
                // below.
                int k = LargestComponent(axis);
                variable = EVariable.RotX + k;
                // A quaternion and its negation are the same turn, so multiplying by the sign of w
                // keeps the direction consistent. The angle is rounded to whole degrees, e.g.
                // 37.6° with axis[k] × w negative gives -38.
                amount = Math.Round(angle * Math.Sign(axis[k] * drot.w));
            }
            else
            {
                var local_move = ggeom.inverse.MultiplyVector(GetPos(follow_ctrl) - grab_pos);
                int k = LargestComponent(local_move);
                variable = EVariable.X + k;
                amount = RoundDistanceToCmScale(local_move[k]);
            }
            // The box is the group's bounds placed by its matrix times the candidate animation, so
            // it previews where the group would end up.
            var box = new NotAlignedBounds(GroupBounds(), ggeom.matrix * AnimationMatrix());
            OverlayBox(box, anim_tool.cubeMaterialEdit);
            CustomHint(follow_ctrl, variable >= EVariable.RotX
                ? string.Format("rotate around {0}: {1:F0}°", "XYZ"[variable - EVariable.RotX], amount)
                : string.Format("move along {0}: {1}", "XYZ"[variable - EVariable.X], Distance2Text(Math.Abs(amount))));
        }

        static int LargestComponent(Vector3d v)
        {
            // Ties go to the earlier axis: (1, 1, 0) gives 0, and (0, 2, -2) gives 1.
            return Math.Abs(v.x) >= Math.Abs(v.y) && Math.Abs(v.x) >= Math.Abs(v.z) ? 0 : Math.Abs(v.y) >= Math.Abs(v.z) ? 1 : 2;
        }

        Matrix4x4d AnimationMatrix()
        {
            var t = Vector3.zero;
            var e = Vector3.zero;
            if (variable >= EVariable.RotX)
                e[variable - EVariable.RotX] = (float)amount;
            else
                t[variable - EVariable.X] = (float)amount;
            return (Matrix4x4d)Matrix4x4.TRS(t, Quaternion.Euler(e), Vector3.one);
        }

        Bounds GroupBounds()
        {
            using (var access = model.geometry.WaitReadAccess())
                return access.ComputeBounds(ggeom.gdef.cdef);
        }

        protected override void HandleAccept()
        {
            // Nothing is sent if the controller was never dragged or the amount rounds to zero.
            if (!grabbed || Math.Abs(amount) < EPSILON)
                return;
            OverlayBox(new NotAlignedBounds(GroupBounds(), ggeom.matrix * AnimationMatrix()), anim_tool.cubeMaterialEdit);
            bool rotation = variable >= EVariable.RotX;
            double end = rotation ? amount : KApplyGeometry.Scale(amount);
            var ops = new List<object>
            {
                new KSetAnimation
                {
                    // Mask 1 sends variable, minimum and maximum. The range always includes 0, so
                    // an end of -0.3 gives minimum -0.3 and maximum 0.
                    group_id = ggeom.gdef.group_id,
                    mask = 1,
                    variable = (int)variable,
                    minimum = Math.Min(0, end),
                    maximum = Math.Max(0, end),
                },
                anim_tool.apply_set_animation,
            };
            ExecuteOp.ExecuteOperations(ops);
        }
    }
}
