/*
 * Measures the distance between two snapped points. A press records the start. Each drag frame
 * snaps the end, without snapping back onto the start, and shows the length with extra precision.
 * Accept replaces the shared guide point with a new InputPoint at the end and stamps the time.
 * AddGuidePointCommands offers a menu entry that clears that guide point.
 */
using System.Collections.Generic;
using BaroqueUI;

namespace VRSketch4
{
    public class T_TapeMeasure : ToolBase
    {
        InputPoint start_ip;
        Vector3d start_point, end_point;

        public override bool IsEditTool() { return false; }

        public static void AddGuidePointCommands(List<PopupMenuItem> cmds)
        {
            // The menu entry is offered only while a guide point exists; choosing it sets the
            // point back to null.
            if (explicit_guide_point != null)
                cmds.Add(new PopupMenuItem("remove guide point", () => explicit_guide_point = null,
                                           "Remove the guide point left by\nthe tape measure"));
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, closest, "measure" + closest.GetText(" from "));
            closest.FlashSnatchIcon(hovering: true);
            OverlayPointer(closest.GetPoint(), GetRot(ctrl));
            if (!PressDown(ctrl))
                return false;
            start_point = end_point = closest.GetPoint();
            start_ip = new InputPoint(selection);
            start_ip.SetPosition(start_point);
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            AddOtherInputPoints(other_ctrl);
            var closest = FindClosest(follow_ctrl);
            // Snaps at the start point are ignored, so the end does not stick to where the measure
            // began.
            var opt = new AdjustOpt { follow_ctrl = follow_ctrl, force_ip_overlay = true, ignore_snaps = IgnoreSnaps.AtPoint(start_point) };
            AutoAdjust(ref closest, opt, start_ip);
            end_point = closest.GetPoint();
            closest.FlashSnatchIcon(hovering: false);
            CustomHintAndInputPoint(follow_ctrl, closest, "measure" + closest.GetText(" to "), start_ip);
            OverlayPointer(end_point, GetRot(follow_ctrl));
            OverlayTextHint(start_point, end_point, true,
                            Distance2Text(Vector3d.Distance(start_point, end_point), extra_precision: true));
        }

        protected override void HandleAccept()
        {
            /* the measured end point stays as the guide point for the alignments of all tools */
            explicit_guide_point = new InputPoint(selection);
            explicit_guide_point.SetPosition(end_point);
            // The time of placement is recorded in explicit_guide_point_used.
            explicit_guide_point_used = Timed.time;
        }
    }
}
