/*
 * Lets the user scale the current selection along the axes of an orthogonal frame by dragging one
 * of the handle boxes drawn around its bounding box. While hovering, HandleHover works out which
 * selection applies: the global unlocked selection, or a single edge, face or subgroup picked
 * locally. UpdateSelection then computes the frame and the local bounds, and PickBox tests the
 * controller against the handles. A press records the dragged handle and a fixed point, and moves
 * the geometry into a temporary shadow. HandleDrag rebuilds loc_scaling_matrix each frame from a
 * snapped target point and previews the result. ContinueDragAfterAccept either switches the fixed
 * point or commits through ReallyAccept, and HandleCancel then resets the shared state.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using System;
using System.Linq;

using AffSpace = VRSketch4.AffineSpace;

namespace VRSketch4
{
    public class T_Scale : ToolBase
    {
        /// <summary>
        /// Handle prefab; its localScale.y, passed through ScaleDistance, sets the pick radius in
        /// PickBox.
        /// </summary>
        public O_Pointer scaleBoxPrefab;
        public O_Pointer scaleBoxSelectedPrefab;
        public MeshFilter groupsMoveMeshPrefab;
        public Material scaleLineMat;
        public Material scaleBoxMat;
        /// <summary>
        /// Box material used when the center handle is also drawn (during a drag); scaleBoxMat is
        /// used while hovering.
        /// </summary>
        public Material scaleBox1Mat;
        public Material lineToSnappedMat;
        public Material tempEdgeMat;
        /// <summary>
        /// One-element selection made by pressing on an edge, face or subgroup while nothing
        /// unlocked is selected; when non-null it takes priority over the global unlocked selection
        /// everywhere in this class.
        /// </summary>
        static Selection.Select[] locally_selected;
        /// <summary>
        /// Copy of the selection for which the frame and bounds were last computed; HandleHover
        /// compares it with SequenceEqual to decide whether UpdateSelection must run again.
        /// </summary>
        static Selection.Select[] prev_selected;

        /// <summary>
        /// Orthogonalized frame of the selection; every "loc" value in this class is expressed in
        /// it, and sel_matrix_inverse is recomputed together with it.
        /// </summary>
        Matrix4x4d sel_matrix;
        Matrix4x4d sel_matrix_inverse;
        Quaternion sel_approximate_rotation;
        /// <summary>
        /// Center and half-extent of the selection's axis-aligned bounding box in the local frame;
        /// a flat selection gives a zero half-size component.
        /// </summary>
        Vector3d sel_loc_center, sel_loc_halfsize;
        /// <summary>
        /// When true, the fixed point of the scaling is the box center (0,0,0) rather than the
        /// handle opposite the dragged one.
        /// </summary>
        bool default_center_mode;

        /// <summary>
        /// Dragged handle (picked1) and fixed handle (picked2), with each component -1, 0 or 1 in
        /// units of sel_loc_halfsize.
        /// </summary>
        Vector3d picked1, picked2;
        /// <summary>
        /// Set during a drag frame only while the other controller hovers a different handle;
        /// ContinueDragAfterAccept consumes it.
        /// </summary>
        Vector3d? change_picked;
        /// <summary>
        /// Local-frame scaling about the fixed point, reset to identity on press and rebuilt every
        /// drag frame.
        /// </summary>
        Matrix4x4d loc_scaling_matrix;
        /// <summary>
        /// Temporary object holding the picked groups' content; HandleDrag scales and moves it, and
        /// ShowAllGeometry destroys it.
        /// </summary>
        GameObject groups_shadow;
        List<GroupGeometry> picked_groups;
        List<SymEdge> picked_edges;
        /// <summary>
        /// False when the last drag frame stopped early because the handle and the fixed point
        /// coincide; ReallyAccept then does nothing.
        /// </summary>
        bool valid;

        /// <summary>
        /// Per-controller record of the last hovered handle, so a haptic pulse fires only when the
        /// hovered handle changes.
        /// </summary>
        HoverBox[] hover_boxes;
        private class HoverBox
        {
            public Vector3d box;
        }

        /// <summary>
        /// Sentinel stored in picked components to mean "no handle hit".
        /// </summary>
        const double NOSEL = double.NegativeInfinity;

        /// <summary>
        /// Clearing prev_selected as well forces UpdateSelection to run on the next hover.
        /// </summary>
        public static void DeactivateLocalSelection()
        {
            locally_selected = null;
            prev_selected = null;
        }

        /// <summary>
        /// Resets the drag state and brings back the hidden geometry; ContinueDragAfterAccept also
        /// calls it after accepting.
        /// </summary>
        protected override void HandleCancel()
        {
            DeactivateLocalSelection();
            hover_boxes = null;
            picked_groups = null;
            picked_edges = null;
            ShowAllGeometry();
        }


        /// <summary>
        /// Handle positions lie at center + x*dx + y*dy + z*dz. Each is tested by squared distance
        /// to the controller against 2*r*r, where r is the scaled prefab size. When several are in
        /// range, the one visited last (x varies fastest, then y, then z) wins, because the
        /// comparison never tightens.
        /// </summary>
        bool PickBox(Controller ctrl, AllBoxesPosition boxpos, out Vector3d picked, bool prefer_neg = false, bool can_pick_middle = true)
        {
            /* returns the picked box, where 'picked' can be each of 1, 0, -1 times each
             * half-size of the scale box.  They are ordered x, y, z.  Also update the
             * display
             */
            if (prefer_neg)
            {
                // The reversed box negates the half-size and the axis vectors, so the loop visits
                // mirrored positions and the last-wins order favours the negative side. Negating
                // the result maps the index back, e.g. reversed x = -1 lies at the original +dx
                // and becomes +1.
                bool result = PickBox(ctrl, boxpos.Reversed, out picked, false, can_pick_middle);
                picked = -picked;
                return result;
            }

            double ray_pick_dist = ToolBase.selection.ScaleDistance(scaleBoxPrefab.transform.localScale.y);
            // Example: r = 0.01 gives a threshold of 0.0002, i.e. a pick radius of about 0.0141.
            double ray_pick_threshold = ray_pick_dist * ray_pick_dist * 2.0;

            Vector3d ctrl_pos = GetPos(ctrl);
            // Vector from the controller to the center; adding multiples of the half-axis vectors
            // gives the vector to each handle, whose squared length is the distance test.
            Vector3d offset = boxpos.center - ctrl_pos;

            picked = new Vector3d(NOSEL, NOSEL, NOSEL);
            for (int z = -1; z <= 1; z++)
            {
                Vector3d pz = offset + z * boxpos.dz;
                for (int y = -1; y <= 1; y++)
                {
                    Vector3d pzy = pz + y * boxpos.dy;
                    for (int x = -1; x <= 1; x++)
                    {
                        if (x == 0 && y == 0 && z == 0 && !can_pick_middle)
                            continue;

                        Vector3d pzyx = pzy + x * boxpos.dx;
                        double d2 = pzyx.sqrMagnitude;
                        if (d2 < ray_pick_threshold)
                        {
                            d2 = ray_pick_threshold * 0.8;
                            picked = new Vector3d(x, y, z);
                        }
                    }
                }
            }

            // The stored box is updated even on a miss, so re-entering the same handle after
            // leaving it pulses again.
            var hover_box = ctrl.GetAdditionalData(ref hover_boxes);
            var old_box = hover_box.box;
            hover_box.box = picked;
            // Checking x alone is enough because all three components are assigned together.
            if (picked.x != NOSEL)
            {
                if (old_box != picked) SendHapticPulse(ctrl, hovering: false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps handle coefficients to a local point, e.g. center (1,2,3), half-size (0.5,1,1) and
        /// picked (1,0,-1) give (1.5,2,2).
        /// </summary>
        Vector3d GetLocPickedPoint(Vector3d picked)
        {
            return GetLocPickedPoint(picked, sel_loc_center, sel_loc_halfsize);
        }
        Vector3d GetLocPickedPoint(Vector3d picked, Vector3d loc_center, Vector3d loc_halfsize)
        {
            return new Vector3d(loc_center.x + picked.x * loc_halfsize.x,
                                loc_center.y + picked.y * loc_halfsize.y,
                                loc_center.z + picked.z * loc_halfsize.z);
        }

        /// <summary>
        /// The box in both frames: the local center and half-size as float vectors, plus the world
        /// center and world half-axis vectors used to place the handles.
        /// </summary>
        struct AllBoxesPosition
        {
            public Vector3 loc_center;
            public Vector3 loc_halfsize;
            public Vector3d center;
            public Vector3d dx, dy, dz;
            /// <summary>
            /// Keeps the center but flips every axis, so the handle with index k in the reversed
            /// box sits where index -k is in the original.
            /// </summary>
            public AllBoxesPosition Reversed
            {
                get
                {
                    return new AllBoxesPosition
                    {
                        loc_center = loc_center,
                        loc_halfsize = -loc_halfsize,
                        center = center,
                        dx = -dx, dy = -dy, dz = -dz
                    };
                }
            }
        }

        /// <summary>
        /// Relies on sel_matrix, so it is only meaningful after UpdateSelection has set the frame.
        /// </summary>
        AllBoxesPosition GetBoxesPosition(Vector3d loc_center, Vector3d loc_halfsize)
        {
            return new AllBoxesPosition
            {
                loc_center = loc_center,
                loc_halfsize = loc_halfsize,
                center = sel_matrix.MultiplyPoint(loc_center),
                dx = sel_matrix.MultiplyVector(new Vector3d(loc_halfsize.x, 0, 0)),
                dy = sel_matrix.MultiplyVector(new Vector3d(0, loc_halfsize.y, 0)),
                dz = sel_matrix.MultiplyVector(new Vector3d(0, 0, loc_halfsize.z)),
            };
        }

        /// <summary>
        /// Draws every handle (the center one only when include_center is set) oriented by the
        /// frame rotation, then the box outline itself.
        /// </summary>
        void DrawSmallBoxes(ref AllBoxesPosition boxpos, bool include_center = false)
        {
            /* Draw the small scaling boxes, including a line for the box about
             * which the loc_center is on.
             */
            for (int z = -1; z <= 1; z++)
            {
                Vector3d pz = boxpos.center + z * boxpos.dz;
                for (int y = -1; y <= 1; y++)
                {
                    Vector3d pzy = pz + y * boxpos.dy;
                    for (int x = -1; x <= 1; x++)
                    {
                        if (x == 0 && y == 0 && z == 0 && !include_center)
                            continue;

                        Vector3d pzyx = pzy + x * boxpos.dx;
                        OverlayPointer(pzyx, sel_approximate_rotation, scaleBoxPrefab);
                    }
                }
            }

            var notalignedbounds = GetNotAlignedBounds(ref boxpos);
            OverlayUVBox(notalignedbounds, include_center ? scaleBox1Mat : scaleBoxMat);
        }

        NotAlignedBounds GetNotAlignedBounds(ref AllBoxesPosition boxpos)
        {
            // Bounds take a full size, hence twice the half-size; sel_matrix then orients the box
            // in world space.
            Bounds local_boundingbox = new Bounds(boxpos.loc_center, boxpos.loc_halfsize * 2);
            return new NotAlignedBounds(local_boundingbox, sel_matrix, 0);
        }

        /// <summary>
        /// With a selection, it shows the handles and starts a drag (returns true) only on a press
        /// over a handle. Without one, it offers the closest edge, face or subgroup for local
        /// selection and always returns false.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            if (locally_selected != null || T_Select.AnyUnlockedSelection())
            {
                var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();
                // The frame is recomputed only when the selection differs from the last snapshot;
                // if no vertex is found, hovering gives up for this frame.
                if (prev_selected == null || !prev_selected.SequenceEqual(currently_selected))
                {
                    if (!UpdateSelection(currently_selected))
                        return false;
                }

                var boxpos = GetBoxesPosition(sel_loc_center, sel_loc_halfsize);
                DrawSmallBoxes(ref boxpos, include_center: false);

                Vector3d picked;
                if (PickBox(ctrl, boxpos, out picked, prefer_neg: false, can_pick_middle: false))
                {
                    // Fixed point: the center in center mode, otherwise the opposite handle, e.g.
                    // picked (1,0,-1) gives (-1,0,1).
                    Vector3d picked2 = default_center_mode ? Vector3d.zero : -picked;
                    Vector3d world_picked = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked));
                    Vector3d world_picked2 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked2));

                    OverlayPointer(world_picked, sel_approximate_rotation, scaleBoxSelectedPrefab);
                    OverlayPointer(world_picked2, sel_approximate_rotation, scaleBoxSelectedPrefab);
                    OverlayEdge(world_picked, world_picked2, scaleLineMat, THICK_LINE, false);
                    CustomHint(ctrl, "scale along axis", false);

                    // Recording the handles and hiding the geometry into the shadow must happen
                    // before the first HandleDrag frame, which reads both.
                    if (PressDown(ctrl))
                    {
                        picked1 = picked;
                        this.picked2 = picked2;
                        loc_scaling_matrix = Matrix4x4d.identity;
                        HideTemporarilyGeometry();
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Pressing away from every handle drops both the local and the global
                    // selection.
                    OverlayPointer(GetPos(ctrl), sel_approximate_rotation, scaleBoxSelectedPrefab);
                    if (PressDown(ctrl))
                    {
                        DeactivateLocalSelection();
                        ToolBase.selection.ClearSelection();
                    }
                    return false;
                }
            }

            var closest_selection = FindClosest(ctrl, 33);
            AlignmentHapticFeedback(closest_selection, ctrl, true);

            // Only edges, faces and subgroups can be selected locally; locked ones flash the
            // locked color and show the reason instead.
            if ((closest_selection is Selection.SelectAlongEdge || closest_selection is Selection.SelectOnFace || closest_selection.IsSubgroup()))
            {
                string locked_reason = null;
                if (!closest_selection.IsLocked(ref locked_reason))
                {
                    FlashFlat(ctrl, closest_selection, Selection.ADD_COLOR);
                    CustomHintSticky(ctrl, closest_selection, closest_selection.GetText("scale "));
                    // prev_selected is still null here, so the next hover computes the frame for
                    // this new selection.
                    if (PressDown(ctrl))
                        locally_selected = new Selection.Select[] { closest_selection };
                }
                else
                {
                    FlashFlat(ctrl, closest_selection, Selection.LOCKED_GROUP_COLOR);
                    CustomHint(ctrl, locked_reason, false);
                }
            }
            OverlayPointer(closest_selection.GetPoint(), GetRot(ctrl));
            return false;
        }

        /// <summary>
        /// Chooses the frame, then grows a local min/max over every selected vertex. It returns
        /// false and clears the local selection when no vertex was added.
        /// </summary>
        bool UpdateSelection(Selection.Select[] currently_selected)
        {
            Vector3d loc_min = new Vector3d(double.PositiveInfinity,
                                            double.PositiveInfinity,
                                            double.PositiveInfinity);
            Vector3d loc_max = new Vector3d(double.NegativeInfinity,
                                            double.NegativeInfinity,
                                            double.NegativeInfinity);
            Action<Vector3d> addpt = loc_pt =>
            {
                if (loc_pt.x < loc_min.x) loc_min.x = loc_pt.x;
                if (loc_pt.y < loc_min.y) loc_min.y = loc_pt.y;
                if (loc_pt.z < loc_min.z) loc_min.z = loc_pt.z;
                if (loc_pt.x > loc_max.x) loc_max.x = loc_pt.x;
                if (loc_pt.y > loc_max.y) loc_max.y = loc_pt.y;
                if (loc_pt.z > loc_max.z) loc_max.z = loc_pt.z;
            };

            Action<GroupGeometry, Matrix4x4d> add_group_rec = null;
            // Walks a group and its children, composing each child's gdef.matrix onto local_matrix
            // so every vertex lands in the selection frame.
            add_group_rec = (GroupGeometry ggeom, Matrix4x4d local_matrix) =>
            {
                if (ggeom.gdef.cdef.face_edge_definitions != null)
                    foreach (var fed in ggeom.gdef.cdef.face_edge_definitions)
                        foreach (var loc_pt in fed.EnumVertices())
                            addpt(local_matrix.MultiplyPoint(loc_pt));
                foreach (var child in ggeom.children)
                    add_group_rec(child, local_matrix * child.gdef.matrix);
            };

            /* The tool works by taking the local frame where x,y,z are orthogonal.  This
             * makes optimization easier.  If a single group is selected, use its frame.
             * If a group is selected inside an omnigroup, we still use the frame of the
             * omnigroup itself.  This could be confusing if the omnigroup is strongly tilt
             * and the subgroup is not.
             */
            if (currently_selected.Length == 1 && currently_selected[0].IsSubgroup())
            {
                // A lone subgroup uses its top group's frame; any other selection uses the model's
                // axes transform.
                var topggeom = ((Selection.SelectGroup)currently_selected[0]).topggeom;
                sel_matrix = topggeom.matrix;
            }
            else
            {
                sel_matrix = model.GetAxesTransform();
            }
            // Orthogonal axes let each axis be scaled on its own and keep the local bounding box
            // meaningful.
            sel_matrix = Matrix4x4d.Orthogonalized(sel_matrix);
            sel_matrix_inverse = Matrix4x4d.Inverse(sel_matrix);

            foreach (var select in currently_selected)
            {
                if (select.IsSubgroup())
                {
                    var topggeom = ((Selection.SelectGroup)select).topggeom;
                    // Group vertices are in the group's own space, so the group matrix is applied
                    // before the inverse frame.
                    add_group_rec(topggeom, sel_matrix_inverse * topggeom.gdef.matrix);
                }
                else
                {
                    // Other selections enumerate world-space vertices, which only need the inverse
                    // frame.
                    foreach (Vector3d loc_pt in select.EnumVertices())
                        addpt(sel_matrix_inverse.MultiplyPoint(loc_pt));
                }
            }

            // min.x still at +infinity means addpt never ran.
            if (loc_min.x == double.PositiveInfinity)
            {
                DeactivateLocalSelection();
                return false;
            }
            sel_approximate_rotation = sel_matrix.ExtractRotation();
            // Example: min (0,0,0) and max (2,4,0) give center (1,2,0) and half-size (1,2,0).
            sel_loc_center = (loc_min + loc_max) * 0.5;
            sel_loc_halfsize = (loc_max - loc_min) * 0.5;
            prev_selected = currently_selected.ToArray();
            return true;
        }

        /// <summary>
        /// The shadow is destroyed before the base class restores the hidden originals.
        /// </summary>
        void ShowAllGeometry()
        {
            if (groups_shadow != null)
            {
                DestroyImmediate(groups_shadow);
                groups_shadow = null;
            }
            ToolBase.ShowAllGeometry();
        }

        /// <summary>
        /// Groups with a topggeom go into a shadow object, and every other selection contributes
        /// face-edge definitions, collected in a set so duplicates are hidden once. Their edges are
        /// listed for DrawPickedEdges.
        /// </summary>
        void HideTemporarilyGeometry()
        {
            /* extract the geometry out of all currently selected parent_groups, making them
             * invisible, and put it in a new shadow group.
             */
            picked_groups = null;
            picked_edges = null;
            groups_shadow = null;

            var all_fed = new HashSet<FaceEdgeDefinition>();
            var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();
            List<GroupGeometry> all_ggeoms = new List<GroupGeometry>();
            foreach (var select in currently_selected)
            {
                if (select is Selection.SelectGroup && ((Selection.SelectGroup)select).topggeom != null)
                {
                    all_ggeoms.Add(((Selection.SelectGroup)select).topggeom);
                }
                else
                {
                    FaceEdgeDefinition[] all;
                    if (select.TryGetFaceEdgeDefinitions(out all))
                        all_fed.UnionWith(all);
                }
            }
            if (all_fed.Count > 0)
            {
                HideTemporarily(all_fed);
                picked_edges = new List<SymEdge>();
                foreach (var fed in all_fed)
                    picked_edges.AddRange(fed.EnumEdges());
            }
            if (all_ggeoms.Count > 0)
            {
                picked_groups = all_ggeoms;
                var shadow = ToolBase.TransferTemporarilyAllContent(all_ggeoms,
                                                                    groupsMoveMeshPrefab,
                                                                    total_size_limit: 100000);
                // The transfer can return null (with a size limit of 100000), in which case no
                // shadow is shown for the groups.
                if (shadow != null)
                {
                    groups_shadow = shadow;
                    // The shadow takes the frame rotation and its children the inverse, so the
                    // children look unchanged while the shadow's localScale acts along the
                    // selection axes.
                    shadow.transform.localRotation = sel_approximate_rotation;
                    /* reset the local rotation to identity on all children */
                    for (int i = shadow.transform.childCount - 1; i >= 0; i--)
                    {
                        var child = shadow.transform.GetChild(i);
                        child.localRotation = Quaternion.Inverse(sel_approximate_rotation);
                    }
                }
            }
        }

        protected override bool DragClickBothControllers() { return true; }

        /// <summary>
        /// Runs every drag frame: it snaps a target point for the dragged handle, derives per-axis
        /// ratios from it, and previews the box and geometry.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // change_picked is reset each frame, so only a handle hovered right now can become the
            // new fixed point.
            ToolBase.overlay_selection_color = Color.clear;
            change_picked = null;

            // loc_ctr1 is the fixed point and loc_ctr2 the dragged handle, both in the local
            // frame.
            Vector3d loc_ctr1 = GetLocPickedPoint(picked2);
            Vector3d loc_ctr2 = GetLocPickedPoint(picked1);

            // Happens e.g. when the only differing axis has zero half-size, such as a flat
            // selection.
            if (Vector3d.Distance2(loc_ctr2, loc_ctr1) < 1e-10)
            {
                /* we have selected just one relevant axis */
                valid = false;
                return;
            }

            AddOtherInputPoints(other_ctrl);
            Vector3d d_picked = loc_ctr2 - loc_ctr1;
            Vector3d old_center_pt = sel_matrix.MultiplyPoint(loc_ctr1);
            Vector3d search_ctr = sel_matrix.MultiplyPoint(loc_ctr2);
            Vector3d search_dir = search_ctr - old_center_pt;

            AffSpace.AffineSubspace subspace = null;
            Vector3d follow_pos = GetPos(follow_ctrl);
            // Near the line through the fixed point and the handle, snapping is constrained to
            // that line.
            if (follow_pos.DistanceToLine(search_ctr, old_center_pt)
                    < ToolBase.selection.DistanceVertexMin())
            {
                subspace = new AffSpace.Line(old_center_pt, search_dir.normalized);
            }
            Selection.Select closest_selection = FindClosest(follow_ctrl, 64);

            AdjustToken adjust;
            // If the line constraint has no intersection with the snap candidates, the second pass
            // runs without a subspace.
            while (true)
            {
                try
                {
                    adjust = AutoAdjustStart(ref closest_selection,
                        new AdjustOpt { max_inputpoints = 2, follow_ctrl = follow_ctrl }, null, subspace);
                    break;
                }
                catch (AffSpace.EmptyIntersection)
                {
                    subspace = null;   /* retry */
                    continue;
                }
            }
            CustomHintAndInputPoint(follow_ctrl, closest_selection, "scale" + closest_selection.GetText(" to "));

            // Despite the name, this is a world-space offset from the fixed point to the snapped
            // target.
            Vector3d new_center_loc = (closest_selection.GetPoint() - old_center_pt);

            /* compute the scaling factor for each axis that we selected, i.e. for which
             * there is vector in picked1 - picked2.  For the other axis, scale is 1.
             */
            Vector3d scale_ratio = new Vector3d(1,1,1);
            Vector3d scale_adjusted = new Vector3d(1,1,1);
            bool[] is_scaled = new bool[3];
            bool all_same = true;
            bool is_adjusted = false;

            // Only axes where the two handles differ and the local offset is non-negligible are
            // scaled; each ratio is the projection of the new offset onto the axis over that of
            // the original offset, e.g. 3 / 2 = 1.5.
            for (int axis = 0; axis < 3; axis++)
            {
                is_scaled[axis] = (picked1[axis] != picked2[axis] &&
                                   Math.Abs(d_picked[axis]) > ToolBase.EPSILON);

                if (is_scaled[axis])
                {
                    Vector3d unit = Vector3d.zero;
                    unit[axis] = 1.0;
                    Vector3d world_unit = sel_matrix.MultiplyVector(unit);

                    scale_ratio[axis] = Vector3d.Dot(new_center_loc, world_unit) / Vector3d.Dot(search_dir, world_unit);
                    // Ratios within 0.01 of zero are clamped to ±0.01 keeping their sign, e.g.
                    // 0.004 gives 0.01 and -0.003 gives -0.01.
                    if (Math.Abs(scale_ratio[axis]) < 0.01)     /* zero-equivalent */
                    {
                        scale_ratio[axis] = scale_ratio[axis] < -1e-5 ? -0.01 : +0.01;
                        is_adjusted = true;
                    }
                    scale_adjusted[axis] = scale_ratio[axis];

                    // Rounds to the nearest half; e.g. 1.47 becomes 1.5 (within 0.05, snapped),
                    // while 1.42 rounds to 1.5 but is 0.08 away, so it is not snapped and all_same
                    // turns false.
                    double round_ratio = Math.Round(scale_ratio[axis] * 2) * 0.5;
                    if (round_ratio != 0 && Math.Abs(round_ratio - scale_ratio[axis]) < 0.05)
                    {   /* snap to full ratio */
                        scale_adjusted[axis] = round_ratio;

                        /* Adjust the new_center_loc.  scale_adjusted[axis] is supposed
                         * to be round_ratio.  It must be applied to the full extent.  So
                         * change the extent by (round_ratio - scale_ratio[axis]) during
                         * the scale along this axis.
                         */
                        double d1 = (round_ratio - scale_ratio[axis]) * Vector3d.Dot(search_dir, world_unit) / Vector3d.Dot(world_unit, world_unit);
                        new_center_loc += d1 * world_unit;
                        is_adjusted = true;
                    }
                    else if (Math.Abs(round_ratio - scale_ratio[axis]) > ToolBase.EPSILON)
                    {
                        all_same = false;
                    }
                }
            }

            var proposed_final_pos = new_center_loc + old_center_pt;
            // The adjusted point is used only if it stays in the snap subspace; otherwise the raw
            // ratios remain and the result is treated as neither exact nor snapped.
            if (adjust.subspace.Contains(proposed_final_pos))
            {
                closest_selection.Adjust(proposed_final_pos);
                scale_ratio = scale_adjusted;
            }
            else
            {
                all_same = false;
                is_adjusted = false;
            }
            AutoAdjustDone(closest_selection, adjust);

            // Translation t = c*(1-s) keeps the fixed point still, e.g. c.x = 1 and s = 3 give t =
            // -2, and 1*3 - 2 = 1.
            var loc_ctr_trans = loc_ctr1;
            loc_ctr_trans.x *= (1.0 - scale_ratio.x);
            loc_ctr_trans.y *= (1.0 - scale_ratio.y);
            loc_ctr_trans.z *= (1.0 - scale_ratio.z);
            loc_scaling_matrix = Matrix4x4d.GetTranslationScalingMatrix(loc_ctr_trans, scale_ratio);
            var new_loc_ctr = loc_scaling_matrix.MultiplyPoint(sel_loc_center);
            var new_loc_halfsize = loc_scaling_matrix.MultiplyVector(sel_loc_halfsize);
            var new_boxes_pos = GetBoxesPosition(new_loc_ctr, new_loc_halfsize);
            DrawSmallBoxes(ref new_boxes_pos, include_center: true);

            Vector3d world_picked1 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked1, new_loc_ctr, new_loc_halfsize));
            Vector3d world_picked2 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked2, new_loc_ctr, new_loc_halfsize));
            OverlayPointer(world_picked1, sel_approximate_rotation, scaleBoxSelectedPrefab);
            OverlayPointer(world_picked2, sel_approximate_rotation, scaleBoxSelectedPrefab);
            OverlayEdge(world_picked1, world_picked2, scaleLineMat, THICK_LINE, false);

            closest_selection.FlashSnatchIcon(hovering: true);
            // The guide line to the snapped point is drawn only when no clamping or rounding
            // changed the ratios.
            if (!is_adjusted)
                OverlayEdge(closest_selection.GetPoint(), world_picked1, this.lineToSnappedMat);

            // Guide from the fixed point along the original direction, as long as the current
            // fixed-to-handle distance.
            if (scale_ratio.x >= 0 && scale_ratio.y >= 0 && scale_ratio.z >= 0)
            {
                /* else, the triangle is invalid anyway */
                double d2 = Vector3d.Distance(world_picked1, world_picked2);
                Vector3d world_isocele_pt = world_picked2 + search_dir * (d2 / search_dir.magnitude);
                OverlayEdge(world_picked2, world_isocele_pt, Selection.GetMaterial(Selection.ISOCELE_ALIGN_COLOR), 0, false);
            }

            /* hints */
            double? uniform_factor = null;
            for (int axis = 0; axis < 3; axis++)
            {
                if (is_scaled[axis])
                {
                    if (!uniform_factor.HasValue)
                    {
                        uniform_factor = scale_ratio[axis];
                    }
                    else if (Math.Abs(uniform_factor.Value - scale_ratio[axis]) > ToolBase.EPSILON)
                    {
                        uniform_factor = null;
                        break;
                    }
                }
            }
            string hint;
            // A "~" prefix with two decimals marks ratios that are not exact halves; non-uniform
            // ratios are listed in x, z, y order.
            if (!all_same)
            {
                if (uniform_factor.HasValue)
                    hint = $"~ {uniform_factor:F2}×";
                else
                    hint = $"~ {scale_ratio.x:F2} × {scale_ratio.z:F2} × {scale_ratio.y:F2}";
            }
            else
            {
                if (uniform_factor.HasValue)
                    hint = $"{uniform_factor}×";
                else
                    hint = $"{scale_ratio.x} × {scale_ratio.z} × {scale_ratio.y}";
            }
            OverlayTextHint(world_picked1, world_picked2, highlighted: false, text: hint,
                            pcenter: world_picked1,
                            from_near_headset: false, darker: false);

            /* the other controller can pick one of the boxes to change which box is the
             * "fixed point".
             */
            if (other_ctrl != null)
            {
                Vector3d new_pick2;
                if (PickBox(other_ctrl, new_boxes_pos, out new_pick2, prefer_neg: true)
                        && new_pick2 != picked1 && new_pick2 != picked2)
                {
                    Vector3d world_new_pick2 = sel_matrix.MultiplyPoint(GetLocPickedPoint(
                        new_pick2, new_loc_ctr, new_loc_halfsize));

                    OverlayPointer(world_new_pick2, sel_approximate_rotation, scaleBoxSelectedPrefab);
                    change_picked = new_pick2;
                    CustomHint(other_ctrl, "change fixpoint");
                    other_ctrl_can_teleport = false;
                }
            }

            /* finally, move the shadow geometry */
            Matrix4x4d trans = sel_matrix * loc_scaling_matrix * sel_matrix_inverse;
            if (picked_edges != null)
                DrawPickedEdges(trans);
            if (groups_shadow != null)
            {
                // The shadow is placed where the world origin maps, and scaled by the ratios along
                // the axes set by its rotation.
                Vector3d translation = trans.MultiplyPoint(Vector3d.zero);
                groups_shadow.transform.localPosition = translation;
                groups_shadow.transform.localScale = scale_ratio;
            }
            valid = true;
        }

        /// <summary>
        /// A press of the other controller over a new handle switches the fixed point (a zero fixed
        /// point turns on center mode) and keeps dragging; otherwise the result is committed, and
        /// the finally block resets the tool even if ReallyAccept throws.
        /// </summary>
        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            /* if the other controller has picked another box to keep fixed */
            if (change_picked.HasValue && other_ctrl != null &&
                    ToolBase.PressDown(other_ctrl))
            {
                follow_ctrl.HapticPulse(500);
                picked2 = change_picked.Value;
                default_center_mode = picked2 == Vector3d.zero;
                return true;
            }

            try
            {
                ReallyAccept();
            }
            finally
            {
                HandleCancel();
            }
            return false;
        }


        /// <summary>
        /// Draws the old and new box outlines, then runs one operation list: a pick message per
        /// selected item, a move by the world transform, and the prebuilt scale step. It stops
        /// early if no pick message was produced.
        /// </summary>
        void ReallyAccept()
        {
            if (!valid)
                return;

            /* compute the new loc center and half sizes and halt the tool */
            bool scaling_selection = (locally_selected == null);
            var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();


            var old_boxes = GetBoxesPosition(sel_loc_center, sel_loc_halfsize);
            var notalignedbounds = GetNotAlignedBounds(ref old_boxes);
            OverlayBoxEdges(notalignedbounds, null, 0f, false, true);

            var new_loc_ctr = loc_scaling_matrix.MultiplyPoint(sel_loc_center);
            var new_loc_halfsize = loc_scaling_matrix.MultiplyVector(sel_loc_halfsize);
            var new_boxes = GetBoxesPosition(new_loc_ctr, new_loc_halfsize);
            var new_notalignedbounds = GetNotAlignedBounds(ref new_boxes);
            OverlayBoxEdges(new_notalignedbounds, null, 0f, false, false);

            var msgs = new List<object>();
            foreach (var select in currently_selected)
                T_Select.AddPickMsg(msgs, select);

            /* check if there is really something selected, otherwise do nothing */
            if (msgs.Count == 0)
                return;

            Matrix4x4d trans = sel_matrix * loc_scaling_matrix * sel_matrix_inverse;

            if (picked_edges != null)
                DrawPickedEdges(trans);

            if (picked_groups != null)
                BlinkingWhileWaitingOverlay(trans);

            msgs.Add(new T_Move.KMove { delta = KApplyGeometry.Matrix16a(trans) });
            msgs.Add(scaling_selection ? apply_scale.KeepSelected : apply_scale);

            ExecuteOp.ExecuteOperations(msgs, ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Built once in InitializeTool; ReallyAccept appends it to every committed operation.
        /// </summary>
        KApplyGeometry apply_scale;


        protected override void InitializeTool()
        {
            apply_scale = KApplyGeometry.Prebuild("Scale", GetToolPrefab());
        }

        /// <summary>
        /// Each picked edge is drawn through the instanced overlay after transforming both
        /// endpoints by mat.
        /// </summary>
        void DrawPickedEdges(Matrix4x4d mat)
        {
            /* Show the full shape of the geometry being moved.
             * Send the request of showing these edges to the model global
             * O_InstancedEdges object.  This is an edge overlay optim'd to
             * show many identical edges (copies of the same object).
             */
            var instanced = ToolBase.OverlayInstanced<O_InstancedEdges>(
                ToolBase.selection.instancedEdgesPrefab,
                tempEdgeMat);

            foreach (var edge in picked_edges)
            {
                Vector3d loc_v1 = mat.MultiplyPoint(edge.v1);
                Vector3d loc_v2 = mat.MultiplyPoint(edge.v2);
                ToolBase.OverlayEdge(instanced, loc_v1, loc_v2);
            }
        }

        /// <summary>
        /// Keeps the picked groups and the shadow visible with the final transform while the
        /// operation is pending.
        /// </summary>
        void BlinkingWhileWaitingOverlay(Matrix4x4 mat)
        {
            T_Move.BlinkingWhileWaitingOverlaySimpleGroups(picked_groups, true);
            T_Move.BlinkingWhileWaitingOverlayGroups(picked_groups,
                groups_shadow == null ? null : new List<GameObject> {groups_shadow},
                1, mat);
        }

        /// <summary>
        /// Switching to this tool always starts in opposite-handle mode.
        /// </summary>
        public override void SwitchToToolOnController(Controller ctrl)
        {
            default_center_mode = false;
        }

        /// <summary>
        /// Flipping the mode also resets picked2 to match it: the center, or the handle opposite
        /// picked1.
        /// </summary>
        void ChangeScalePt2()
        {
            default_center_mode = !default_center_mode;
            if (default_center_mode)
                picked2 = Vector3d.zero;
            else
                picked2 = -picked1;
        }

        /// <summary>
        /// The menu has a single checkable entry that reflects default_center_mode and toggles it.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var list = new List<PopupMenuItem>();
            list.Add(new PopupMenuItem("scale about center",
                                       PopupMenuItem.CheckedIf(default_center_mode),
                                       ChangeScalePt2));
            return list;
        }
    }
}
