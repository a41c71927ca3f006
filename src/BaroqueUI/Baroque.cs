using System.Collections.Generic;
using UnityEngine;

namespace BaroqueUI
{
    public delegate void ControllersUpdateEvent(Controller[] controllers);
    public delegate void ControllerEvent(Controller controller);

    // The VR device as the program sees it: the head, the two controllers and the view's fade.
    // It starts on first use: the scene's OVRCameraRig (made if there is none) gets a BaroqueUpdate
    // component, which Unity runs each frame, and a Controller object under each hand anchor.  Loading a
    // scene destroys them; the next use finds the new scene's rig.
    public static class Baroque
    {
        static OVRCameraRig rig;
        static Controller[] controllers;
        static readonly List<ControllerTracker> trackers = new List<ControllerTracker>();
        static Color fade_from = Color.clear, fade_to = Color.clear;
        static float fade_start, fade_duration;
        static int update_frame = -1;

        public static Controller[] GetControllers()
        {
            EnsureStarted();
            return controllers;
        }

        public static Transform GetHeadTransform()
        {
            EnsureStarted();
            return rig.centerEyeAnchor;
        }

        public static Camera[] GetAllCameras()
        {
            EnsureStarted();
            return rig.GetComponentsInChildren<Camera>();
        }

        // fades the user's view to 'color' in 'duration' seconds; Color.clear shows the scene again
        public static void FadeToColor(Color color, float duration)
        {
            fade_from = fadeColor;
            fade_to = color;
            fade_start = Time.time;
            fade_duration = duration;
        }

        // the colour laid over the view now
        public static Color fadeColor =>
            Color.Lerp(fade_from, fade_to, fade_duration > 0f ? (Time.time - fade_start) / fade_duration : 1f);

        static void EnsureStarted()
        {
            if (rig != null && controllers[0] != null && controllers[1] != null)
            {
                foreach (var ctrl in controllers)
                    ctrl.ReadDevice();
                return;
            }
            rig = Object.FindObjectOfType<OVRCameraRig>();
            if (rig == null)
                rig = new GameObject("OVRCameraRig").AddComponent<OVRCameraRig>();
            rig.EnsureGameObjectIntegrity();
            controllers = new Controller[] { Controller.Create(rig.leftHandAnchor, 0), Controller.Create(rig.rightHandAnchor, 1) };
            if (rig.GetComponent<BaroqueUpdate>() == null)
                rig.gameObject.AddComponent<BaroqueUpdate>();
        }

        internal static ControllerTracker GetGlobalTracker(MonoBehaviour owner)
        {
            EnsureStarted();
            var tracker = trackers.Find(t => t.owner == owner);
            if (tracker == null)
                trackers.Add(tracker = new ControllerTracker(owner));
            return tracker;
        }

        // each frame (BaroqueUpdate.Update): read the device, then send the events to the trackers
        internal static void UpdateFrame()
        {
            if (update_frame == Time.frameCount)    // once a frame, even if a copy of the rig runs it too
                return;
            update_frame = Time.frameCount;
            EnsureStarted();
            trackers.RemoveAll(t => t.owner == null);
            foreach (var tracker in trackers.ToArray())
                if (tracker.owner != null && tracker.owner.enabled && tracker.owner.gameObject.activeInHierarchy)
                    tracker.Dispatch(controllers);
        }
    }

    // Unity's entry point of BaroqueUI: on the camera rig, put there by Baroque on first use
    public class BaroqueUpdate : MonoBehaviour
    {
        void Update()
        {
            Baroque.UpdateFrame();
        }
    }

    public class ControllerTracker
    {
        internal readonly MonoBehaviour owner;
        readonly bool[] touch_captured = new bool[2];

        public event ControllerEvent onTouchPressDown, onTouchPressDrag, onTouchPressUp, onMenuClick;
        public event ControllersUpdateEvent onControllersUpdate;

        internal ControllerTracker(MonoBehaviour owner)
        {
            this.owner = owner;
        }

        // the touchpad press goes to this tracker from its down to its up; then the menu click and the frame update
        internal void Dispatch(Controller[] controllers)
        {
            foreach (var ctrl in controllers)
            {
                if (ctrl.TouchPressDown)
                {
                    touch_captured[ctrl.index] = true;
                    onTouchPressDown?.Invoke(ctrl);
                }
                else if (touch_captured[ctrl.index] && ctrl.touchpadPressed)
                    onTouchPressDrag?.Invoke(ctrl);
                else if (touch_captured[ctrl.index])
                {
                    touch_captured[ctrl.index] = false;
                    onTouchPressUp?.Invoke(ctrl);
                }
                if (ctrl.MenuClick)
                    onMenuClick?.Invoke(ctrl);
            }
            onControllersUpdate?.Invoke(controllers);
        }
    }
}
