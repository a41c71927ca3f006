/*
 * Moves, or copies one or more times, either the entity under the controller or the unlocked
 * selection. On a press, HandleHover records the start point, the hand's rotation and the entities
 * to move. HideMovedGeometry then splits these into groups, shown as a shadow copy or as boxes,
 * and loose faces and edges, shown as edge overlays. Each HandleDrag frame snaps the end point and
 * redraws the previews. HandleAccept sends pick messages, a KMove and the prebuilt apply step
 * through ExecuteOp, and HandleCancel then clears the shadow and shows the hidden geometry again.
 * The copies count comes from the tool menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    using Select = Selection.Select;

    public class T_Move : ToolBase
    {
        public MeshFilter groupsMoveMeshPrefab;
        public Material tempEdgeMat;

        [Serializable]
        public class KPickFace { public string cmd = "edit_pick_face"; public int id; }
        [Serializable]
        public class KPickGroup { public string cmd = "edit_pick_group"; public int id; }
        [Serializable]
        public class KPickEdge { public string cmd = "edit_pick_edge"; public double[] v1, v2; }
        /// <summary>
        /// delta holds the translation matrix as 16 numbers; copies is 0 for a plain move.
        /// </summary>
        [Serializable]
        public class KMove { public string cmd = "edit_move"; public float[] delta; public int copies; }

        KApplyGeometry apply_move, apply_copy;
        Select[] moving;
        bool moving_selection;
        int copies;         // 0: move, n: make n copies (menu)
        InputPoint start_ip;
        Vector3d start_point, end_point;
        Quaternion start_rot;       // the hand when pressed: a section plane also turns with it
        /// <summary>
        /// fixed_distance is a typed distance, 0 when none was typed; current_distance is the
        /// distance shown while dragging, and typed operations apply to it.
        /// </summary>
        double fixed_distance, current_distance;
        List<GroupGeometry> groups;
        List<SymEdge> edges;
        GameObject shadow;

        protected override void InitializeTool()
        {
            apply_move = KApplyGeometry.Prebuild("Move", GetToolPrefab());
            apply_copy = KApplyGeometry.Prebuild("Copy", GetToolPrefab());
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, 32 | 128);      // 128: also the section plane
            if (closest is Selection.SelectVertex)
                closest = closest.GiveUpSelection(GetPos(ctrl));    // vertices move with their edges or faces
            AlignmentHapticFeedback(closest, ctrl, true);
            // The selection is used only when the hovered entity belongs to it and some of the
            // selection is unlocked.
            bool in_selection = selection.IsSelected(closest) && T_Select.AnyUnlockedSelection();
            string hint = copies > 0 ? "copy" : "move";
            // Outside the selection, empty space or a locked entity only gets a pointer and a hint
            // (which IsLocked may rewrite), and a press does nothing.
            if (!in_selection && (closest is Selection.SelectVoid || closest.IsLocked(ref hint)))
            {
                OverlayPointer(GetPos(ctrl), GetRot(ctrl));
                CustomHint(ctrl, hint);
                return false;
            }
            if (in_selection)
                overlay_selection_color = Selection.ADD_COLOR;
            else
                FlashFlat(ctrl, closest, Selection.ADD_COLOR);
            CustomHintSticky(ctrl, closest, in_selection ? hint + " selection" : closest.GetText(hint + " "));
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));

            // Everything above runs on each hover frame; the rest runs only on the frame of the
            // press.
            if (!PressDown(ctrl))
                return false;
            moving_selection = in_selection;
            moving = in_selection ? T_Select.GetUnlockedSelection().ToArray() : new[] { closest };
            // Start and end coincide, so Translation() is the identity until the first drag.
            start_point = end_point = closest.GetPoint();
            start_rot = GetRot(ctrl);
            start_ip = new InputPoint(selection);
            start_ip.SetPosition(start_point);
            fixed_distance = current_distance = 0;
            // Needs moving to be set first, since it reads the entities to hide from it.
            HideMovedGeometry();
            StartListening(OnNumberTyped);
            return true;
        }

        void OnNumberTyped(char operation, double value)
        {
            RecognizeNumbers.Apply(operation, current_distance, value, out fixed_distance);
        }

        void HideMovedGeometry()
        {
            /* hide what moves; edges are redrawn as overlays, groups as a shadow copy */
            groups = new List<GroupGeometry>();
            edges = new List<SymEdge>();
            var fedefs = new HashSet<FaceEdgeDefinition>();
            foreach (var sel in moving)
            {
                // Groups go whole into the shadow; other entities contribute their face and edge
                // definitions, collected in a set so shared ones count once.
                var sg = sel as Selection.SelectGroup;
                if (sg != null && sg.topggeom != null)
                    groups.Add(sg.topggeom);
                else if (sel.TryGetFaceEdgeDefinitions(out var all))
                    fedefs.UnionWith(all);
            }
            if (fedefs.Count > 0)
            {
                // A copy leaves the originals visible; only a move hides them.
                if (copies == 0)
                    HideTemporarily(fedefs);
                foreach (var fed in fedefs)
                    edges.AddRange(fed.EnumEdges());
            }
            // Without a shadow, DrawMoved outlines the groups with boxes on each frame instead.
            shadow = groups.Count > 0 && groupsMoveMeshPrefab != null
                     ? TransferTemporarilyAllContent(groups, groupsMoveMeshPrefab, hide: copies == 0) : null;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // Unlike hovering, this mask leaves out 128, so the section plane is not a snapping
            // target here.
            var closest = FindClosest(follow_ctrl, 96);
            AddOtherInputPointsLockable(other_ctrl, ref closest, start_ip);
            var opt = new AdjustOpt
            {
                follow_ctrl = follow_ctrl,
                force_ip_overlay = true,
                fixed_distance_origin = start_point,
                fixed_distance = fixed_distance,
            };
            AutoAdjust(ref closest, opt, start_ip);
            end_point = closest.GetPoint();
            closest.FlashSnatchIcon(false);
            CustomHintAndInputPoint(follow_ctrl, closest, (copies > 0 ? "copy" : "move") + closest.GetText(" to "), start_ip);
            OverlayPointer(end_point, GetRot(follow_ctrl));
            // The returned distance becomes the base for the next typed number; fixed_distance !=
            // 0 tells the overlay that a typed distance is in force.
            current_distance = OverlayDistanceKeypad(other_ctrl, start_point, end_point, fixed_distance != 0, OnNumberTyped);
            // Draws the previews. A section plane being moved is also turned with the hand about
            // the grabbed point, then translated.
            DrawMoved(Translation());
            (moving[0] as T_SectionPlane.SelectSectionPlane)?.MoveHandleDrag(Translation() * Turning(follow_ctrl));
        }

        Matrix4x4d Turning(Controller ctrl)
        {
            /* the hand's turn since the press, about the point grabbed */
            var turn = Matrix4x4.TRS(start_point, GetRot(ctrl) * Quaternion.Inverse(start_rot), Vector3.one);
            return (Matrix4x4d)(turn * Matrix4x4.TRS(-(Vector3)start_point, Quaternion.identity, Vector3.one));
        }

        Matrix4x4d Translation()
        {
            // Only the last column is set, so the result is a pure translation by end_point -
            // start_point.
            var m = Matrix4x4d.identity;
            var d = end_point - start_point;
            m.m03 = d.x;
            m.m13 = d.y;
            m.m23 = d.z;
            return m;
        }

        void DrawMoved(Matrix4x4d trans)
        {
            var m = trans;
            // Copy i is drawn at trans raised to the power i + 1, and with copies 0 the loop still
            // runs once. For 3 copies and a delta of (1, 0, 0), edges appear at 1, 2 and 3 along
            // X.
            for (int i = 0; i < Math.Max(copies, 1); i++, m = m * trans)
            {
                if (edges.Count > 0)
                {
                    var oi = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, tempEdgeMat);
                    foreach (var edge in edges)
                        OverlayEdge(oi, m.MultiplyPoint(edge.v1), m.MultiplyPoint(edge.v2));
                }
                if (shadow == null)
                    BlinkingWhileWaitingOverlaySimpleGroups(groups, false, m);
            }
            // The shadow shows only the first destination.
            if (shadow != null)
                shadow.transform.localPosition = trans.ExtractPosition();
        }

        protected override void HandleAccept()
        {
            (moving[0] as T_SectionPlane.SelectSectionPlane)?.MoveHandleAccept();
            var trans = Translation();
            var msgs = new List<object>();
            // A zero-length move produces no pick messages, and the operation is cancelled without
            // sending anything.
            if ((end_point - start_point).sqrMagnitude > EPSILON * EPSILON)
                foreach (var sel in moving)
                    T_Select.AddPickMsg(msgs, sel);
            if (msgs.Count == 0)
            {
                HandleCancel();
                return;
            }
            DrawMoved(trans);
            // When moving, boxes at the old places are drawn for removal; overlays then mark each
            // destination until SketchUp answers.
            if (groups.Count > 0)
            {
                if (copies == 0)
                    BlinkingWhileWaitingOverlaySimpleGroups(groups, true);
                BlinkingWhileWaitingOverlayGroups(groups, shadow == null ? null : new List<GameObject> { shadow },
                                                  Math.Max(copies, 1), trans);
            }
            // Messages go in order: the picks, then the move, then the apply step. KeepSelected is
            // used when the selection itself was moved.
            msgs.Add(new KMove { delta = KApplyGeometry.Matrix16a(trans), copies = copies });
            var apply = copies > 0 ? apply_copy : apply_move;
            msgs.Add(moving_selection ? apply.KeepSelected : apply);
            ExecuteOp.ExecuteOperations(msgs, ExecuteOp.BlinkSelected.Ignore);
            HandleCancel();     // the shadow copy is not needed any more
        }

        /// <summary>
        /// Also runs at the end of every accepted move: it destroys the shadow, forgets the moved
        /// entities and shows the hidden geometry again.
        /// </summary>
        protected override void HandleCancel()
        {
            if (shadow != null)
                Destroy(shadow);
            shadow = null;
            moving = null;
            ShowAllGeometry();
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // The bullet marks the current copies value; the distance item feeds OnNumberTyped,
            // the same as the keypad.
            return new List<PopupMenuItem>
            {
                new PopupMenuItem("move", PopupMenuItem.BulletIf(copies == 0), () => copies = 0),
                new PopupMenuItem("copy", PopupMenuItem.BulletIf(copies == 1), () => copies = 1),
                new PopupMenuItem("copy ×3", PopupMenuItem.BulletIf(copies == 3), () => copies = 3,
                                  "Make 3 copies, each one moved\nfurther by the same distance"),
                PopupMenuItem.separator,
                DistanceMenuItem("set distance...", ctrl, current_distance, OnNumberTyped),
                LockMenuItem(),
            };
        }

        // ---------- feedback while SketchUp applies the operation ----------

        static void OverlayGroupBoxes(List<GroupGeometry> groups, Matrix4x4d m, bool for_removal)
        {
            // One read access covers all groups; each box is the definition's bounds placed by the
            // group's own matrix and then by m.
            using (var access = model.geometry.WaitReadAccess())
                foreach (var ggeom in groups)
                {
                    var nab = new NotAlignedBounds(access.ComputeBounds(ggeom.gdef.cdef), m * ggeom.matrix);
                    OverlayBoxEdges(nab, selection.groupBoundingBoxMaterial, 0f, use_uv: true, for_removal: for_removal);
                }
        }

        public static void BlinkingWhileWaitingOverlaySimpleGroups(List<GroupGeometry> groups, bool for_removal)
        {
            BlinkingWhileWaitingOverlaySimpleGroups(groups, for_removal, Matrix4x4d.identity);
        }

        static void BlinkingWhileWaitingOverlaySimpleGroups(List<GroupGeometry> groups, bool for_removal, Matrix4x4d m)
        {
            if (groups != null && groups.Count > 0)
                OverlayGroupBoxes(groups, m, for_removal);
        }

        public static void BlinkingWhileWaitingOverlayGroups(List<GroupGeometry> groups, List<GameObject> shadows,
                                                             int copies, Matrix4x4 mat)
        {
            /* The groups at their destination, for each copy, as overlays that ExecuteOp keeps
               blinking until SketchUp sends the update.  The shadows are the tool's copy of the
               geometry, already shown at the first destination. */
            var trans = (Matrix4x4d)mat;
            var m = Matrix4x4d.identity;
            // m starts at the identity. Groups without a shadow are drawn at m × trans, so the
            // first destination is at i = 0, while shadows already sit at the first destination,
            // so m alone offsets them. With 3 copies, both cases give destinations 1, 2 and 3
            // steps away.
            for (int i = 0; i < copies; i++, m = m * trans)
            {
                if (shadows == null)
                {
                    BlinkingWhileWaitingOverlaySimpleGroups(groups, false, m * trans);
                    continue;
                }
                foreach (var shadow in shadows)
                    foreach (var mf in shadow.GetComponentsInChildren<MeshFilter>())
                        OverlayShadowMesh(mf, (Matrix4x4)m * model.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix);
            }
        }

        static void OverlayShadowMesh(MeshFilter mf, Matrix4x4 to_model)
        {
            var src = mf.sharedMesh;
            if (src == null)
                return;
            // Vertices are baked into model coordinates; the index buffers and topologies are
            // copied per submesh unchanged.
            var mesh = OverlayMesh(TempMaterial(), TempMaterial());
            mesh.vertices = src.vertices.Select(v => to_model.MultiplyPoint(v)).ToArray();
            mesh.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++)
                mesh.SetIndices(src.GetIndices(i), src.GetTopology(i), i);
        }

        static Material TempMaterial()
        {
            var tool = FindTool<T_Move>();
            // Static code reaches the material through the tool instance, falling back to the
            // selection color's material.
            return tool != null && tool.tempEdgeMat != null ? tool.tempEdgeMat : Selection.GetMaterial(Selection.SELECTED_COLOR);
        }
    }
}
