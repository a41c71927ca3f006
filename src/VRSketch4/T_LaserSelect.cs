/*
 * Selects and deselects faces and subgroups with a laser ray from the controller. Hover ray-traces
 * through LaserFinder and shows a plus, minus or can't-apply pointer with its laser. On press,
 * StartLaserSelection either handles a double or triple click or begins a drag that keeps adding
 * or keeps removing, depending on whether the first target was already selected. HandleDrag then
 * applies that same add or remove to each new hit, or only redraws a fixed pointer when the press
 * did a bulk action. State kept between presses (the previous target and the double-clicking
 * controller) lets consecutive presses be recognized as multi-clicks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

using BaroqueUI;
using static VRSketch4.Selection;


namespace VRSketch4
{
    public class T_LaserSelect : ToolBase
    {
        public O_Pointer plusPointer;
        public O_Pointer minusPointer;
        public Material plusMat;
        public Material minusMat;
        public Material cantApplyMat;


        /// <summary>
        /// Clicking the tool's toolbox button drops LaserFinder's cache and forgets any pending
        /// double-click target.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            LaserFinder.ClearCache();
            wait_for_possible_double_click = null;
        }

        /// <summary>
        /// Target of the last press, null when it hit nothing; a double click counts only if it
        /// hits the same target again.
        /// </summary>
        private Select wait_for_possible_double_click;
        /// <summary>
        /// Controller of the last double click; another double click from the same controller is
        /// taken as a triple click.
        /// </summary>
        private Controller detect_triple_click;
        /// <summary>
        /// Direction of the current drag: true adds hits, false removes them.
        /// </summary>
        private bool continuing_to_add;
        /// <summary>
        /// When set, the drag only shows this pointer and changes no selection.
        /// </summary>
        private O_Pointer drag_inactive_pointer;
        /// <summary>
        /// Rotation turning the controller's forward axis onto the ray direction; HandleDrag reuses
        /// it when only the inactive pointer is shown.
        /// </summary>
        private Quaternion vturn;

        /// <summary>
        /// Returns whether an acceptable target was hit. Only faces and subgroups count; anything
        /// else becomes null, and the laser length becomes the miss distance converted into model
        /// units. During a drag, currently_selected follows the drag direction rather than the hit,
        /// so the pointer icon stays the same for the whole drag.
        /// </summary>
        private bool PickSelectionWithLaserLine(Controller ctrl, out Select closest,
                                                  out bool currently_selected, bool drag)
        {
            bool found = LaserFinder.RayTrace(ctrl, out Ray ray, out float dist, out closest);

            if (!drag)
                currently_selected = closest != null && selection.IsSelected(closest);
            else
                currently_selected = !continuing_to_add;

            O_Pointer pointer = currently_selected ? minusPointer : plusPointer;
            Material mat = currently_selected ? minusMat : plusMat;
            if (closest != null && (closest is SelectOnFace || closest.IsSubgroup(false)))
            {
            }
            else
            {
                closest = null;
                // While hovering, a miss shows the minus pointer with cantApplyMat; during a drag
                // the drag's own pointer stays.
                if (!drag)
                {
                    pointer = minusPointer;
                    mat = cantApplyMat;
                }
                dist = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl) * LaserFinder.MISS_RAY_DISTANCE).magnitude;
                found = false;
            }

            Quaternion rot = GetRot(ctrl);
            vturn = Quaternion.FromToRotation(rot * Vector3.forward, ray.direction);
            OverlayPointer(GetPos(ctrl), vturn * rot, pointer);
            if (dist > 0)
            {
                // The clamp keeps the drawn laser finite for very distant hits.
                if (dist > 1000f) dist = 1000f;
                OverlayEdge(ray.origin, ray.origin + dist * ray.direction, mat);
            }
            return found;
        }

        protected override bool HandleHover(Controller controller)
        {
            bool found = PickSelectionWithLaserLine(controller, out Select closest,
                out bool currently_selected, drag: false);

            string text;
            if (found)
            {
                if (!currently_selected)
                    text = closest.GetText("select ");
                else
                    text = closest.GetText("deselect ");
                if (closest is SelectOnFace)
                    text += " (double/triple click for adjacent)";
                else if (closest.IsSubgroup(true))
                    text += " (double-click to open)";
                if (!currently_selected)
                    FlashFlat(controller, closest, Selection.ADD_COLOR);
                else
                    FlashFlat(controller, closest, Selection.SELECTED_COLOR);
            }
            else
            {
                // Pressing on nothing clears the selection, and a double click there closes the
                // current group.
                text = "deselect all";
                if (!selection.geometry.CurrentGroupIsTopLevel())
                    text += " (double-click to close)";
                closest = null;
            }
            CustomHint(controller, text);

            if (PressDown(controller))
                return StartLaserSelection(controller, closest, currently_selected);
            return false;
        }

        private bool StartLaserSelection(Controller ctrl, Select closest,
                                         bool currently_selected)
        {
            // A double click on the same target as the previous press opens it if it is a
            // subgroup, with no drag afterwards.
            if (PressDownDoubleClick()
                && wait_for_possible_double_click != null
                && wait_for_possible_double_click.SameAs(closest))
            {
                if (wait_for_possible_double_click.IsSubgroup(true))
                {
                    selection.ClearSelection();
                    T_Select.ActionOpenCloseGroup(((SelectGroup)wait_for_possible_double_click).topggeom,
                                                     0, cleanup_cut_intersections: false);
                    wait_for_possible_double_click = null;
                    return false;
                }

                // Pressing, then double-clicking twice on one face with the same controller: the
                // first double click finds detect_triple_click null, and the second finds ctrl and
                // passes triple_click as true.
                bool triple_click = detect_triple_click == ctrl;
                detect_triple_click = ctrl;
                // Adjacent faces are selected, and the drag then only shows the plus pointer.
                if (wait_for_possible_double_click is SelectOnFace)
                {
                    T_Select.SelectAdjacents(new List<Select> { wait_for_possible_double_click }, triple_click);
                    drag_inactive_pointer = plusPointer;
                    return true;
                }
            }
            else if (PressDownDoubleClick()
                     && wait_for_possible_double_click == null
                     && closest == null)
            {
                // A double click on empty space, after a press that also hit nothing, closes the
                // current group.
                selection.ClearSelection();
                T_Select.ActionOpenCloseGroup(null, 1, cleanup_cut_intersections: false);
                wait_for_possible_double_click = null;
                return false;
            }

            // A single press, or a double click not handled above, remembers the target for the
            // next press, resets triple-click detection and sets the drag direction from the
            // target's current state.
            wait_for_possible_double_click = closest;
            detect_triple_click = null;
            continuing_to_add = !currently_selected;

            if (closest != null)
            {
                ContinueSelection(closest);
                drag_inactive_pointer = null;
            }
            else
            {
                // Pressing on nothing clears the whole selection; the drag then only shows the
                // minus pointer.
                selection.ClearSelection();
                drag_inactive_pointer = minusPointer;
            }
            return true;
        }

        /// <summary>
        /// Adds or removes sel depending on continuing_to_add and returns the selection call's
        /// result, which decides the haptic pulse in HandleDrag.
        /// </summary>
        private bool ContinueSelection(Select sel)
        {
            if (continuing_to_add)
                return selection.EnsureSelection(sel);
            else
                return selection.RemoveSelection(sel);
        }

        /// <summary>
        /// Each drag frame adds or removes whatever acceptable target the laser crosses.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (drag_inactive_pointer != null)
            {
                /* we expose the "inactive pointer" to avoid flickering the icons */
                OverlayPointer(GetPos(follow_ctrl), vturn * GetRot(follow_ctrl),
                               drag_inactive_pointer);
                return;
            }
            if (PickSelectionWithLaserLine(follow_ctrl, out Select closest, out bool currently_selected,
                                           drag: true)
                && ContinueSelection(closest))
            {
                SendHapticPulse(follow_ctrl);
                /* ignore double-clicks in this case */
                wait_for_possible_double_click = null;
            }
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }
        
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // Reuses the select tool's menu commands.
            return FindTool<T_Select>().SelectionToolMenuCommands(ctrl, true);
        }
    }
}
