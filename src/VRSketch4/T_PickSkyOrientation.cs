/*
 * Rotates the custom skybox by dragging the controller. The orientation at press time is saved,
 * and the rotation since the first drag frame is added to it as yaw and pitch. Accept saves the
 * result to the registry, and cancel restores the saved value. Both then call the reenable
 * callback once.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_PickSkyOrientation : ToolBase
    {
        /// <summary>
        /// Callback run by Done; it is cleared after the call, so a second Done does nothing.
        /// </summary>
        internal System.Action reenable;
        Vector2 initial_orientation;
        /// <summary>
        /// Stays null until the first drag frame, so the turn is measured from where the controller
        /// was then, not from the press.
        /// </summary>
        Quaternion? grab_rot;

        public override bool IsEditTool() { return false; }

        public void Setup()
        {
            initial_orientation = SkyboxPicker.GetCustomSkyboxOrientation();
            grab_rot = null;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            CustomHint(ctrl, "turn the sky");
            if (!PressDown(ctrl))
                return false;
            Setup();
            return true;
        }

        static float Signed(float degrees)
        {
            // Maps 0..360 to -180..180; for example, 270 becomes -90, while 90 stays 90.
            return degrees > 180 ? degrees - 360 : degrees;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            /* the sky turns like the controller: yaw turns it, pitch raises or lowers the horizon */
            if (grab_rot == null)
                grab_rot = follow_ctrl.rotation;
            // eulerAngles come back in 0..360, which is why Signed is applied before adding them
            // to the orientation.
            var e = (follow_ctrl.rotation * Quaternion.Inverse(grab_rot.Value)).eulerAngles;
            var v = initial_orientation + new Vector2(Signed(e.y), -Signed(e.x));
            // Pitch is kept between -90 and 90, so the horizon cannot flip over.
            v.y = Mathf.Clamp(v.y, -90, 90);
            SkyboxPicker.SetCustomSkyboxOrientation(v);
            CustomHint(follow_ctrl, "turn the sky, click to confirm");
        }

        protected override void HandleAccept()
        {
            SkyboxPicker.SaveInRegistry();
            Done();
        }

        protected override void HandleCancel()
        {
            // Restores the orientation read in Setup, discarding the drag.
            SkyboxPicker.SetCustomSkyboxOrientation(initial_orientation);
            Done();
        }

        void Done()
        {
            reenable?.Invoke();
            reenable = null;
        }
    }
}
