/*
 * Turns controller thumb input into a left or right step signal, from either a touchpad swipe or a
 * joystick push. One RecordTouchpadPosition per controller is fetched through GetAdditionalData
 * and kept in a shared static array. Every call runs both trackers so their state stays current,
 * and a touchpad result wins over a joystick result. DeactivateOverlays sets that shared array to
 * null.
 */
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    public static class SwipeDetection
    {
        /* return the swipe signal (-1 or +1), or 0 if nothing occurs */

        private class RecordTouchpadPosition
        {
            private Vector2? prev_pos;
            /// <summary>
            /// Vertical motion on the pad drags this value toward the current x, so a slow vertical
            /// drift does not build up into a swipe.
            /// </summary>
            private float x_org;   /* actually, we record the best (min or max) x recently */
            private float turning_triggered;

            internal int TrackControllerTouchpad(Controller ctrl, float touchpad_size_before_activation)
            {
                int result = 0;

                if (!ctrl.touchpadTouched)
                    prev_pos = null;
                else
                {
                    Vector2 pos = ctrl.touchpadPosition;
                    if (prev_pos != null)
                    {
                        var diff = pos - prev_pos.Value;
                        // Weights vertical motion four times as much as horizontal. For a diff of
                        // (0.05, 0.1), pull = 0.4 - 0.05 = 0.35. With x_org = 0 and pos.x = 0.3,
                        // x_org becomes 0.35 and is clamped back to 0.3.
                        var pull_to_y = 4 * Mathf.Abs(diff.y) - Mathf.Abs(diff.x);
                        if (pull_to_y > 0)
                        {
                            if (x_org < pos.x)
                            {
                                x_org += pull_to_y;
                                if (x_org > pos.x)
                                    x_org = pos.x;
                            }
                            else
                            {
                                x_org -= pull_to_y;
                                if (x_org < pos.x)
                                    x_org = pos.x;
                            }
                        }
                        // With the default threshold of 0.5, x_org = -0.2 and pos.x = 0.4 differ
                        // by 0.6, which returns +1.
                        if (Mathf.Abs(x_org - pos.x) > touchpad_size_before_activation)
                        {
                            result = (pos.x > x_org) ? +1 : -1;
                            // Nulls the shared array of records once a swipe fires, the same step
                            // DeactivateOverlays takes.
                            record_touchpad_positions = null;
                        }
                    }
                    else
                        x_org = pos.x;

                    prev_pos = pos;
                }
                return result;
            }

            internal int TrackControllerJoystick(Controller ctrl)
            {
                if (ctrl.touchpadTouched)
                    return 0;        /* two conflicting directions is bad */

                Vector2 pos = ctrl.touchpadPosition;

                // Hysteresis: once fired, the trigger stays latched until x falls below 0.35 in
                // the fired direction. With turning_triggered = +1, x = 0.2 clears the latch. A
                // jump to x = -0.9 also clears it, and the next call then fires -1.
                if (turning_triggered != 0)
                {
                    if (turning_triggered * pos.x < 0.35f)
                        turning_triggered = 0;
                }
                else
                {
                    if (Mathf.Abs(pos.x) > 0.81f)
                    {
                        int result = (pos.x > 0) ? +1 : -1;
                        turning_triggered = result;
                        return result;
                    }
                }
                return 0;
            }
        }
        static RecordTouchpadPosition[] record_touchpad_positions;


        public static int TrackController(Controller ctrl, float touchpad_size_before_activation=0.5f)
        {
            RecordTouchpadPosition record = ctrl.GetAdditionalData(ref record_touchpad_positions);
            int result = record.TrackControllerTouchpad(ctrl, touchpad_size_before_activation);
            // Called every time, even when the touchpad already fired, so the joystick latch keeps
            // tracking the stick position.
            int result2 = record.TrackControllerJoystick(ctrl);
            if (result == 0)
                return result2;
            else
                return result;
        }

        public static void DeactivateOverlays()
        {
            record_touchpad_positions = null;
        }
    }
}
