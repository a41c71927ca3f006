using System;
using UnityEngine;

namespace BaroqueUI
{
    // One hand of the user: a Touch controller, or the tracked hand when the controller is not connected.
    // Its GameObject sits under the rig's hand anchor; Baroque reads the device into it once per frame
    // (see Baroque.cs).  The Touch has a thumbstick and no touchpad: 'touchpadPosition' is the stick,
    // 'touchpadPressed' the A/X button (the tool box), the B/Y button is the menu.
    public class Controller : MonoBehaviour
    {
        public enum Model { HTCVive, Knuckles, OculusTouch, Other }

        // makes the object shown on the controller in place of the text hints
        public delegate GameObject CreateCustomHint(Controller controller);

        public int index { get; private set; }     // 0 = left, 1 = right
        public Model controllerModel { get; private set; }
        public bool isReady { get; private set; }
        public bool triggerPressed { get; private set; }
        public bool gripPressed { get; private set; }
        public bool touchpadPressed { get; private set; }
        public Vector2 touchpadPosition { get; private set; }
        public Vector3 velocity { get; private set; }
        public Transform hotspot { get; private set; }     // the point that acts (for the Touch: the anchor itself)

        // texts of the button hints now shown: trigger, grip, joystick, touchpad, menu
        public string[] hints { get; } = new string[5];

        // a touchpad reports a position only while touched; the Touch's thumbstick is no touchpad
        public bool touchpadTouched => (controllerModel == Model.HTCVive || controllerModel == Model.Knuckles) &&
                                       touchpadPosition.sqrMagnitude > 0f;

        // set for the frame by callers that act at another point (e.g. a fingertip); reset at the next frame
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation => transform.rotation;
        public Vector3 forward => transform.forward;

        // the tracked hand when the controller is not connected, else null
        public OVRHand handMode
        {
            get
            {
                if (isReady || anchor == null)
                    return null;
                return anchor.GetComponentInChildren<OVRHand>();
            }
        }

        Transform anchor;
        OVRInput.Controller device;
        Vector3 prev_anchor_pos;
        float prev_time = -1f;
        int read_frame = -1;
        int haptic_frame = -1;
        bool menu_pressed, touch_down, menu_down;
        Transform pointer;
        GameObject custom_hint_object;
        CreateCustomHint custom_hint_fn;

        internal static Controller Create(Transform anchor, int index)
        {
            var go = new GameObject(index == 0 ? "Controller (left)" : "Controller (right)");
            go.transform.SetParent(anchor, false);
            var ctrl = go.AddComponent<Controller>();
            ctrl.anchor = anchor;
            ctrl.index = index;
            ctrl.device = index == 0 ? OVRInput.Controller.LTouch : OVRInput.Controller.RTouch;
            ctrl.hotspot = new GameObject("Hotspot").transform;
            ctrl.hotspot.SetParent(go.transform, false);
            ctrl.ReadDevice();
            return ctrl;
        }

        // pose from the hand anchor, buttons and stick from OVRInput; once per frame
        internal void ReadDevice()
        {
            if (read_frame == Time.frameCount)
                return;
            read_frame = Time.frameCount;

            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            Vector3 p = transform.position;
            if (prev_time >= 0f && Time.time > prev_time)
                velocity = (p - prev_anchor_pos) / (Time.time - prev_time);
            prev_anchor_pos = p;
            prev_time = Time.time;

            if (haptic_frame >= 0 && Time.frameCount > haptic_frame)
            {
                OVRInput.SetControllerVibration(0f, 0f, device);
                haptic_frame = -1;
            }

            isReady = OVRInput.IsControllerConnected(device);
            controllerModel = isReady ? Model.OculusTouch : Model.Other;
            bool was_touch = touchpadPressed, was_menu = menu_pressed;
            triggerPressed = isReady && OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, device);
            gripPressed = isReady && OVRInput.Get(OVRInput.Button.PrimaryHandTrigger, device);
            touchpadPressed = isReady && OVRInput.Get(OVRInput.Button.One, device);
            menu_pressed = isReady && OVRInput.Get(OVRInput.Button.Two, device);
            touchpadPosition = isReady ? OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, device) : Vector2.zero;
            touch_down = touchpadPressed && !was_touch;
            menu_down = menu_pressed && !was_menu;
        }

        internal bool TouchPressDown => touch_down;
        internal bool MenuClick => menu_down;

        public void HapticPulse(int durationMicroSec = 500)
        {
            // the Touch vibrates until told to stop: stop at the next frame, the strength tells the duration
            OVRInput.SetControllerVibration(1f, Mathf.Clamp01(durationMicroSec / 1000f), device);
            haptic_frame = Time.frameCount;
        }

        // replaces the pointer shown on the controller with a copy of 'prefab' (null: none); returns the copy
        public Transform SetPointer(GameObject prefab)
        {
            if (pointer != null)
                Destroy(pointer.gameObject);
            pointer = prefab != null ? Instantiate(prefab, transform).transform : null;
            return pointer;
        }

        public void SetControllerHints(string trigger, string grip, string joystick, string touchpad, string menu,
                                       CreateCustomHint create_custom_hint)
        {
            hints[0] = trigger;
            hints[1] = grip;
            hints[2] = joystick;
            hints[3] = touchpad;
            hints[4] = menu;
            if (create_custom_hint == custom_hint_fn && (custom_hint_fn == null || custom_hint_object != null))
                return;
            if (custom_hint_object != null)
                Destroy(custom_hint_object);
            custom_hint_fn = create_custom_hint;
            custom_hint_object = create_custom_hint?.Invoke(this);
            if (custom_hint_object != null)
                custom_hint_object.transform.SetParent(transform, false);
        }

        // the caller's data for this controller: one T per controller in 'locals', made on first use
        public T GetAdditionalData<T>(ref T[] locals) where T : new()
        {
            int count = Baroque.GetControllers().Length;
            if (locals == null || locals.Length < count)
                Array.Resize(ref locals, count);
            for (int i = 0; i < locals.Length; i++)
                if (locals[i] == null)
                    locals[i] = new T();
            return locals[index];
        }

        // a tracker that is not attached to an object: it gets the events of every controller
        // as long as 'owner' is active and enabled
        public static ControllerTracker GlobalTracker(MonoBehaviour owner)
        {
            return Baroque.GetGlobalTracker(owner);
        }
    }
}
