/*
 * Extrudes or moves a planar face along its normal. Hovering a face offers the tool, and pressing
 * records the source face and starting point. It also decides whether to keep the face, based on
 * whether the face shares an edge with a neighbouring face. Each drag frame snaps the controller
 * point and turns it into a signed distance along the face normal. That distance is overridden by
 * a typed number or rounded, and then drawn as a shifted copy of the face plus side-wall quads.
 * Accept sends a push/pull command followed by the prebuilt geometry-apply step. The private
 * fields carry this state from StartPushPull through HandleDrag to HandleAccept and the menu.
 */
using System.Collections.Generic;
using BaroqueUI;

namespace VRSketch4
{
    public class T_PushPull : ToolBase
    {
        public O_Pointer pushPull2;
        public UnityEngine.Material newBorderMat, newSummitMat;

        static O_Pointer cantDoThat { get => selection.cantUseToolPrefab; }

        /// <summary>
        /// Only face selections can start the operation. Groups get a "can't push/pull" hint and
        /// icon, and anything else shows the plain pointer. Returning true only after a successful
        /// start hands control to HandleDrag.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, 35);
            if (closest is Selection.SelectOnFace)
            {
                OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()), pushPull2);
                CustomHintSticky(ctrl, closest, "push/pull");
                FlashFlat(ctrl, closest, Selection.ADD_COLOR);

                if (PressDown(ctrl))
                {
                    if (StartPushPull(closest))
                        return true;
                }
            }
            else if (closest is Selection.SelectGroup)
            {
                closest = closest.GiveUpSelection(GetPos(ctrl));
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                CustomHint(ctrl, "can't push/pull" + closest.GetText(" "));
            }
            else
            {
                this.OverlayPointer(GetPos(ctrl), GetRot(ctrl));
            }
            AlignmentHapticFeedback(closest, ctrl, hovering: true);
            return false;
        }

        private FaceDefinition source_face;
        private FaceDefinition target_face;
        private double move_distance;
        private double fixed_distance;
        private double current_distance;
        private bool remove_original_face;
        private Vector3d source_point;
        private IgnoreSnaps ignore_snaps;

        /// <summary>
        /// Returns false, leaving hover active, when the selected face has no definition. Otherwise
        /// it resets all distances from any previous use and limits snapping within the face's own
        /// plane through IgnoreSnaps.
        /// </summary>
        private bool StartPushPull(Selection.Select closest)
        {
            source_face = ((Selection.SelectOnFace)closest).face;
            if (source_face == null)
                return false;
            move_distance = 0;
            fixed_distance = 0;
            current_distance = 0;
            source_point = closest.GetPoint();
            ignore_snaps = IgnoreSnaps.InSubspace(source_face.plane);

            /* we remove the original face if it shares an edge with another face */
            bool found_neighbouring = false;
            // The BVH access is held only inside this using block. Candidates near the face's
            // vertices include edges and the face itself, so non-faces and the source face are
            // skipped. The search stops at the first face sharing any edge with the source.
            using (var bvh = selection.geometry.WaitBVHAccess())
            {
                var vertices = new List<Vector3d>(source_face.EnumVertices());
                foreach (var neigh in bvh.AllCurrentFacesAndEdgesNear(vertices))
                {
                    if (neigh is FaceDefinition f)
                    {
                        if (f == source_face)
                            continue;
                        foreach (var sedge in source_face.EnumEdges())
                        {
                            if (f.ContainsEdge(sedge))
                            {
                                found_neighbouring = true;
                                break;
                            }
                        }
                        if (found_neighbouring)
                            break;
                    }
                }
            }
            remove_original_face = found_neighbouring;

            HideTemporarily(source_face);
            StartListening(OnNumbersRecognized);
            return true;
        }

        /// <summary>
        /// Typed input is applied to the currently shown distance to produce fixed_distance, which
        /// then overrides dragging in HandleDrag.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        /// <summary>
        /// Returns a translated copy of the loop's vertices. Only the points are carried over; the
        /// other two constructor arguments are null.
        /// </summary>
        FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, Vector3d delta)
        {
            var cp = new Vector3d[loop.Length];
            for (int i = 0; i < loop.Length; i++)
                cp[i] = loop[i] + delta;
            return new FaceDefinition.Loop(cp, null, null);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            AddOtherInputPoints(other_ctrl);
            var closest = FindClosest(follow_ctrl, 80);
            var opt = new AdjustOpt
            {
                max_inputpoints = 1,
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snaps,
            };
            var token = AutoAdjustStart(ref closest, opt);

            /* set the push/pull direction to the face normal, unless the new position is a head-on view onto it */
            var direction = source_face.plane.normal;
            // If the normal line through source_point still has freedom inside the snap subspace,
            // the snap does not pin the depth. The selection is given up so highlighting falls
            // back to the background, based on distance to source_point.
            if (new AffineSpace.Line(source_point, direction).ProjectSubspaceInside(token.subspace).Dimension() > 0)
            {
                /* not strictly head on: we use this subspace highlight feedback mechanism to select
                   again on the background (this will be based on distance to source_point) */
                closest = closest.GiveUpSelection(GetPos(follow_ctrl));
            }
            else
            {
                /* otherwise, we stop it to show our own highlight feedback */
                AutoAdjustDone(closest, token);
            }
            CustomHintAndInputPoint(follow_ctrl, closest);

            var pos = closest.GetPoint();
            // Signed offset of the snapped point along the face normal, combining the plane's
            // distance term with the dot product. target_plane below is the source plane shifted
            // by this same amount.
            move_distance = (source_face.plane.distance +
                Vector3d.Dot(direction, pos));

            // A typed distance keeps the sign of the drag and only sets the size. For example,
            // typed 0.5 while dragged to -0.2 gives -0.5. Otherwise the value is rounded to the cm
            // scale, unless the snap subspace lies within the plane through pos perpendicular to
            // the normal.
            if (fixed_distance != 0)
                move_distance = move_distance > 0 ? fixed_distance : -fixed_distance;
            else if (!AffineSpace.Plane.FromPointAndNormal(pos, direction).Contains(token.subspace))
                move_distance = RoundDistanceToCmScale(move_distance);

            var target_plane = new AffineSpace.Plane(direction, source_face.plane.distance - move_distance);
            var v = direction * move_distance;
            pos = target_plane.ProjectPointInside(pos);

            OverlayPointer(pos, GetRotConstrained(follow_ctrl, target_plane), pushPull2);
            closest.FlashSnatchIcon(false);

            /* only push/pull (move) the face if we are moving the side walls, i.e. if we are not
               removing the whole face */
            if (!remove_original_face)
                OverlayGeneralPolygon(source_face, newSummitMat, null);

            // Holes are shifted by the same vector as the outer loop, so the target face keeps its
            // shape.
            FaceDefinition.Loop[] holes = null;
            if (source_face.holes != null)
            {
                holes = new FaceDefinition.Loop[source_face.holes.Length];
                for (int i = 0; i < source_face.holes.Length; i++)
                    holes[i] = ShiftLoop(source_face.holes[i], v);
            }
            var default_mat = model.materials.GetDefaultMaterial();
            target_face = new FaceDefinition(0, ShiftLoop(source_face.loop, v), holes, target_plane, default_mat, default_mat,
                                             is_in_plane: false);
            DrawOverlayFaces();

            /* do a final overlay direct manipulation of the distance to adjust move_distance */
            var source = source_point;
            var dest = source + v;
            // current_distance is what the keypad shows and what typed operations are applied to.
            current_distance = OverlayDistanceKeypad(other_ctrl, source, dest,
                fixed_distance != 0, OnNumbersRecognized);

            OverlayEdge(source, dest, Selection.GetMaterial(UnityEngine.Color.gray), 0, false, false);
            CustomHintSticky(follow_ctrl, closest, "push/pull" + closest.GetText(" aligned to "));
            if (closest is Selection.SelectVoid)
                return;
            OverlayEdge(pos, dest, Selection.GetMaterial(UnityEngine.Color.gray), 0, false, false);
        }

        /// <summary>
        /// Draws the target face, then one quad per edge: [k, j, j+v, k+v], with normal edge × v.
        /// The outer loop comes first and then each hole. With 2 holes, i=0 draws the outer loop,
        /// i=1 draws holes[0], i=2 draws holes[1], and then i equals holes.Length, which stops the
        /// loop.
        /// </summary>
        void DrawOverlayFaces()
        {
            OverlayGeneralPolygon(target_face, newSummitMat, null);

            var v = source_face.plane.normal * move_distance;
            FaceDefinition.Loop loop = source_face.loop;
            var lst = new Vector3d[4];
            for (int i = 0; ; i++)
            {
                for (int k = loop.Length - 1, j = 0; j < loop.Length;  k = j++)
                {
                    lst[0] = loop[k];
                    lst[1] = loop[j];
                    lst[2] = lst[1] + v;
                    lst[3] = lst[0] + v;
                    UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross((UnityEngine.Vector3)(loop[j] - loop[k]), (UnityEngine.Vector3)v);
                    OverlayConvexPolygon(lst, normal, newBorderMat, includes_edges: true);
                }
                if (source_face.holes == null || source_face.holes.Length == i)
                    break;
                loop = source_face.holes[i];
            }
        }

        /// <summary>
        /// A distance below EPSILON is treated as no operation, and nothing is sent. copy is 0 when
        /// the original face is removed and 1 when it is kept. The distance is passed through
        /// KApplyGeometry.Scale before sending.
        /// </summary>
        protected override void HandleAccept()
        {
            if (System.Math.Abs(move_distance) < EPSILON)
                return;
            DrawOverlayFaces();

            var lst = new List<object>();
            lst.Add(new KPushPull
            {
                id = source_face.entity_id,
                distance = KApplyGeometry.Scale(move_distance),
                copy = remove_original_face ? 0 : 1,
            });
            // The prebuilt apply step must follow the command in the same list given to
            // ExecuteOperations.
            lst.Add(apply_push_pull);

            ExecuteOp.ExecuteOperations(lst);
        }

        KApplyGeometry apply_push_pull;
        protected override void InitializeTool()
        {
            this.apply_push_pull = KApplyGeometry.Prebuild("Push/Pull", toolPrefab: GetToolPrefab());
        }

        /// <summary>
        /// Serializable command record. cmd names the operation and id is the source face's entity
        /// id.
        /// </summary>
        [System.Serializable]
        public class KPushPull
        {
            public string cmd = "edit_push_pull";
            public int id;
            public double distance;
            public int copy;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // The remove-original toggle works only while a controller is using the tool, because
            // StartPushPull would otherwise overwrite it with its own neighbour test.
            bool active = GetControllerUsingTool() != null;
            var lst = new List<PopupMenuItem>();

            lst.Add(new PopupMenuItem("remove original face",
                PopupMenuItem.CheckedIf(active && remove_original_face),
                PopupMenuItem.ActionIf(active, () => { remove_original_face = !remove_original_face; }),
                active ? "Whether the original face should\nbe kept or removed"
                       : "Start the action to\naccess this menu item"));

            lst.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized, active: true));
            return lst;
        }
    }
}
