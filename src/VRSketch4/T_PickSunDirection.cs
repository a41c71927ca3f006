/*
 * Sets the sun direction from where the controller points while dragging. The option's direction,
 * clamped to the horizon, is recorded at the press. Each frame applies the new direction and
 * refreshes the rendering options, and cancel applies the recorded one again.
 */
using UnityEngine;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class T_PickSunDirection : ToolBase
    {
        Quaternion initial_direction;

        public override bool IsEditTool() { return false; }

        public void Setup(Quaternion current_direction)
        {
            initial_direction = current_direction;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            CustomHint(ctrl, "point at the sun");
            if (!PressDown(ctrl))
                return false;
            // The direction saved here is the one HandleCancel restores.
            Setup(SettingsRendering.GetOptionSunDirectionClampedToHorizon());
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            /* the light comes from where the controller points; in the model's frame if the sun turns with it */
            var dir = Quaternion.LookRotation(-follow_ctrl.forward);
            if (SettingsRendering.GetOptionSunTurnsWithModel())
                dir = Quaternion.Inverse(model.transform.rotation) * dir;
            SetDirection(dir);
            CustomHint(follow_ctrl, "point at the sun, click to confirm");
        }

        static void SetDirection(Quaternion dir)
        {
            SettingsRendering.SetupSunDirectionManual(dir);
            SettingsRendering.UpdateOptions();
        }

        protected override void HandleCancel()
        {
            SetDirection(initial_direction);
        }
    }
}
