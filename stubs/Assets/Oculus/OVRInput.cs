// Plain stand-in for the Oculus Integration's OVRInput: controller button and axis state, set by the host.
using System.Collections.Generic;
using UnityEngine;

public static class OVRInput
{
    /// <summary>
    /// Only the two Touch controllers exist, and Active equals Touch, so a read with the default
    /// argument combines both hands. In OVRInput, Active is a separate value that means the
    /// currently active controller.
    /// </summary>
    [System.Flags]
    public enum Controller { None = 0, LTouch = 1, RTouch = 2, Touch = LTouch | RTouch, Active = Touch }

    public enum Button { One, Two, Three, Four, Start, PrimaryIndexTrigger, PrimaryHandTrigger, PrimaryThumbstick }
    public enum Axis1D { PrimaryIndexTrigger, PrimaryHandTrigger }
    public enum Axis2D { PrimaryThumbstick }

    // a trigger or grip button counts as pressed from this axis value on
    public const float PressThreshold = 0.5f;

    class ButtonState
    {
        public bool pressed;
        public bool down_pending, up_pending;
        public int down_frame = -1, up_frame = -1;
        public int press_frame = -1, held_frame = -1;     // a press released before a frame read it is seen in the next frame
    }

    static readonly Dictionary<(Button, Controller), ButtonState> buttons = new Dictionary<(Button, Controller), ButtonState>();
    static readonly Dictionary<(Axis1D, Controller), float> axes1d = new Dictionary<(Axis1D, Controller), float>();
    static readonly Dictionary<(Axis2D, Controller), Vector2> axes2d = new Dictionary<(Axis2D, Controller), Vector2>();
    /// <summary>
    /// Both controllers start connected, and only SetConnected or Reset changes that. OVRInput
    /// reports the connection state from the runtime.
    /// </summary>
    static Controller connected = Controller.Touch;

    static readonly Controller[] single = { Controller.LTouch, Controller.RTouch };

    static ButtonState State(Button b, Controller c)
    {
        if (!buttons.TryGetValue((b, c), out var s))
            buttons[(b, c)] = s = new ButtonState();
        return s;
    }

    // --- read by the program ---

    public static bool Get(Button b, Controller c = Controller.Active)
    {
        foreach (var one in single)
            if ((c & one) != 0 && (State(b, one).pressed || State(b, one).held_frame == Time.frameCount))
                return true;
        return false;
    }

    // GetDown/GetUp: true during the first frame in which the change is read, after the host made it
    public static bool GetDown(Button b, Controller c = Controller.Active)
    {
        bool result = false;
        foreach (var one in single)
            if ((c & one) != 0) {
                var s = State(b, one);
                if (s.down_pending) { s.down_pending = false; s.down_frame = Time.frameCount; }
                result |= s.down_frame == Time.frameCount;
            }
        return result;
    }

    public static bool GetUp(Button b, Controller c = Controller.Active)
    {
        bool result = false;
        foreach (var one in single)
            if ((c & one) != 0) {
                var s = State(b, one);
                if (s.up_pending) { s.up_pending = false; s.up_frame = Time.frameCount; }
                result |= s.up_frame == Time.frameCount;
            }
        return result;
    }

    public static float Get(Axis1D a, Controller c = Controller.Active)
    {
        float result = 0f;
        foreach (var one in single)
            if ((c & one) != 0 && axes1d.TryGetValue((a, one), out float v) && v > result)
                result = v;
        return result;
    }

    public static Vector2 Get(Axis2D a, Controller c = Controller.Active)
    {
        Vector2 result = Vector2.zero;
        foreach (var one in single)
            if ((c & one) != 0 && axes2d.TryGetValue((a, one), out Vector2 v) && v.sqrMagnitude > result.sqrMagnitude)
                result = v;
        return result;
    }

    public static bool IsControllerConnected(Controller c)
    {
        return (connected & c) != 0;
    }

    public static void SetControllerVibration(float frequency, float amplitude, Controller c = Controller.Active)
    {
        // no haptics here
    }

    // --- set by the host (the start program, the tests) ---

    public static void SetButton(Button b, Controller c, bool pressed)
    {
        foreach (var one in single)
            if ((c & one) != 0) {
                var s = State(b, one);
                if (s.pressed == pressed)
                    continue;
                s.pressed = pressed;
                if (pressed) { s.down_pending = true; s.press_frame = Time.frameCount; }
                else { s.up_pending = true; if (s.press_frame == Time.frameCount) s.held_frame = Time.frameCount + 1; }
                // the trigger and grip buttons are their axes, fully pressed or released
                if (b == Button.PrimaryIndexTrigger) axes1d[(Axis1D.PrimaryIndexTrigger, one)] = pressed ? 1f : 0f;
                if (b == Button.PrimaryHandTrigger) axes1d[(Axis1D.PrimaryHandTrigger, one)] = pressed ? 1f : 0f;
            }
    }

    public static void SetAxis(Axis1D a, Controller c, float value)
    {
        Button b = a == Axis1D.PrimaryIndexTrigger ? Button.PrimaryIndexTrigger : Button.PrimaryHandTrigger;
        foreach (var one in single)
            if ((c & one) != 0) {
                SetButton(b, one, value >= PressThreshold);
                axes1d[(a, one)] = Mathf.Clamp01(value);
            }
    }

    public static void SetAxis(Axis2D a, Controller c, Vector2 value)
    {
        foreach (var one in single)
            if ((c & one) != 0)
                axes2d[(a, one)] = value;
    }

    public static void SetConnected(Controller c, bool is_connected)
    {
        connected = is_connected ? connected | c : connected & ~c;
    }

    // all buttons released, axes at rest, both controllers connected (for a fresh test)
    public static void Reset()
    {
        buttons.Clear();
        axes1d.Clear();
        axes2d.Clear();
        connected = Controller.Touch;
    }
}
