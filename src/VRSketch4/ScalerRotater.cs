using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using BaroqueUI;


namespace VRSketch4 {
    public class ScalerRotater : MonoBehaviour
    {
        private enum Mode { SingleHand, Ambiguous, Scaling, Rotating, Unrestricted };
        // Note the Ambiguous value is only when two controllers are in action but the status of the position
        // difference between the two hands is not clear. Eventually it becomes either Scaling or Rotating.

        public O_TextHint textHintPrefab;
        public Transform crossPrefab;

        // state by Controller, used only to track which Controller grips first
        private Controller grip_first;
        private Controller grip_second;

        // set only on GripDown/GripUp when the second hand touches/releases
        private Quaternion? grip_rotation;   // the model rotation relative to the horizontal direction between the hands
        private Vector3 grip_globalcenter;   // center of transformation
                                             // (will be the middle of the two hands; or would be the hand, if there is only one)
        private float grip_scale;

        private bool prev_clamp;             // used to call controller.HapticPulse only when the change is discrete
        private float? wheel_set_scale;      // used by the GripWheel

        private float original_model_y;      // on GripDown, unmodified unless far from current y
        private float original_model_scale;
        private Timed.Time blocked_y;        // set to a time in the future to enforce y-immobility after rotating
        private Vector3 model_vector_up;     // what is considered +Y (or -Y for 180° angles)

        private Mode mode;

        // for Mode.Ambiguous
        private Vector3 ambiguous_org_first_pos, ambiguous_org_second_pos;


        // GameObject components
        private bool line_active;
        private O_TextHint text_hint;
        private Transform cross;
        private Mesh mesh_line;


        private void Start()
        {
            // Register with the ToolSelectionUI.
            ToolSelectionUI tui = SceneLoader.Get<ToolSelectionUI>();
            tui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.SCALERROTATER,
                                    new ControllersUpdateEvent(DoTracking));
        }

        private void DoTracking(Controller[] controllers)
        {
            // Check if one controller is making grasping actions
            //
            foreach (Controller g in controllers)
                if (GripPressed(g) && g != grip_first && g != grip_second)
                {   // grip has been changed
                    LocalTool lt = LocalTool.FromController(g);
                    // A local tool that consumes the grip takes precedence over moving the model.
                    if (lt != null && lt.FetchLocalToolBase(g).LocalToolGripDown(g))
                        continue;  // grip used by local tool

                    GripDown(g);
                }

            // Check if one of the grasping controllers is no longer making grasping actions
            //
            if (grip_second != null && !GripPressed(grip_second))
                GripUp(grip_second);
            if (grip_first != null && !GripPressed(grip_first))
                GripUp(grip_first);

            // Track the controller while being grabbed
            //
            if (grip_first != null)
                GripDrag();
            else
                // Try to check whether the joystick is pressed, to do refined motion (yaw, zoom)
                T_Teleport.DoJoystickTrackingForContinuousMovement(controllers); 
        }

        bool GripPressed(Controller ctrl) {
            return ctrl.gripPressed && ctrl.isReady &&
                   gameObject.activeSelf &&
                   SceneLoader.Get<Model>().allowed_actions[Model.AA_MOVE_ROTATE];
        }

        static public bool ModelIsStraightUp() {
            return CurrentModelVectorUp().y > 0;
        }

        static public bool CurrentlyGripping() {
            return SceneLoader.Get<ScalerRotater>().grip_first != null;
        }

        /// <summary>
        /// World up expressed in model coordinates, returned as exactly Vector3.up when mostly
        /// vertical, otherwise as a unit horizontal vector. Snapping to an exact value keeps the
        /// comparison in GripUp from changing under small tilts.
        /// </summary>
        static Vector3 CurrentModelVectorUp() {
            Transform model_transform = SceneLoader.Get<Model>().transform;
            Vector3 v = model_transform.InverseTransformVector(Vector3.up);
            if (VectorIsMoreVerticalThanHorizontal(v, 1f))
                return Vector3.up;

            // ignore Y for the rest
            v.y = 0;
            return v.normalized;
        }

        static bool VectorIsMoreVerticalThanHorizontal(Vector3 v, float factor=1f)
        {
            return v.y * v.y > (v.x * v.x + v.z * v.z) * factor;
        }

        void GripDown(Controller controller) {

            Vector3 center;
            Model model = SceneLoader.Get<Model>();
            Transform model_transform = model.transform;
            // The grip is ignored while there is no geometry; grip_first stays null, so GripDown
            // is tried again on every frame the grip stays pressed.
            if (model.geometry == null)
                return;

            if (controller == grip_first || grip_first == null) {
                grip_first = controller;
                grip_second = null;

                center = controller.position;
                original_model_y = model_transform.position.y;
                //model_vector_up is not computed yet

                mode = Mode.SingleHand;
            }
            else {   // second controller is pressed too
                     // register the models's easy transformations

                // reset the reference height if the model moved vertically in the meantime
                if (Mathf.Abs(model_transform.position.y - original_model_y) > 0.041f)
                    original_model_y = model_transform.position.y;

                original_model_scale = model_transform.localScale.y;

                grip_second = controller;
                center = (grip_first.position + grip_second.position) * 0.5f;
                model_vector_up = CurrentModelVectorUp();

                // Choose between scaling or rotation.
                Vector3 direction = grip_second.position - grip_first.position;
                Vector3 local_direction = model_transform.InverseTransformVector(direction);
                // With factor 2.5 the hands count as vertical when their axis is steeper than
                // about 57.7 degrees from horizontal; only then is the mode Scaling from the
                // start.
                if (VectorIsMoreVerticalThanHorizontal(direction, 2.5f)) {
                    mode = Mode.Scaling;
                }
                else {
                    mode = VRSketch4.Dialog.SettingsOptions.GetRestrictScaleOrRotateOption()
                                            ? Mode.Ambiguous
                                            : Mode.Unrestricted;
                    ambiguous_org_first_pos = grip_first.position;
                    ambiguous_org_second_pos = grip_second.position;
                }

                grip_rotation = null;
                // Scale per meter of hand distance, so target_scale = distance * grip_scale keeps
                // the scale proportional to the spread. Example: scale 2 with hands 0.5 m apart
                // gives 4; spreading to 0.75 m gives scale 3.
                grip_scale = (model_transform.localScale.y) / direction.magnitude;
            }

            grip_globalcenter = center;

            // Starting as clamped means no haptic pulse fires if the first frame already sits on a
            // snapped scale; a pulse only marks entering a snap band.
            prev_clamp = true;
            wheel_set_scale = null;

            blocked_y = Timed.Time.Zero;
        }

        void GripDrag()
        {
            Model model = SceneLoader.Get<Model>();
            Transform model_transform = model.transform;
            // Must be read before the scale and rotation below are changed: the model point under
            // the old grip center is later moved onto the new center.
            Vector3 local_center = model_transform.InverseTransformPoint(grip_globalcenter);
            Vector3 center;

            float target_scale;
            float snap_scale;
            bool do_hapticpulse = false;

            // Setup target and snap_scale
            //
            if (grip_second == null) {

                center = grip_first.position;

                // Frames with non-finite tracking positions are skipped entirely, leaving the
                // model unchanged.
                if (!CheckFinite.IsFinite(center))
                    return;

                // Only 1 controller => the scale is changed only by the wheel
                if (wheel_set_scale != null) {
                    target_scale = wheel_set_scale.Value;
                    model_transform.localScale = Vector3.one * target_scale;
                }
                else {
                    target_scale = model_transform.localScale.y;
                }

                // With one hand the snap is only used for the label; the scale itself is not
                // replaced.
                snap_scale = DoSnap(target_scale, 0.0051f);
            }
            else {
                center = (grip_first.position + grip_second.position) * 0.5f;

                Vector3 direction = grip_second.position - grip_first.position;

                if (!CheckFinite.IsFinite(center) || !CheckFinite.IsFinite(direction))
                    return;

                model_vector_up = CurrentModelVectorUp();

                if (mode != Mode.Rotating)
                {
                    // The Snapping code is about the scaling

                    float l = direction.magnitude;
                    direction /= l;
                    target_scale = l * grip_scale;
                    snap_scale = DoSnap(target_scale, 0.07f);
                    if (snap_scale != 0)
                    {
                        target_scale = snap_scale;
                        if (!prev_clamp)
                        {
                            prev_clamp = true;
                            grip_first.HapticPulse(500);
                            grip_second.HapticPulse(500);
                        }
                    }
                    else
                        prev_clamp = false;
                }
                else {
                    // While rotating, the scale stays at the value it had when the second hand
                    // gripped.
                    target_scale = original_model_scale;
                    snap_scale = 0;
                    prev_clamp = false;
                }

                /* Project the direction on the horizontal plane */
                Quaternion local_rotation = Quaternion.LookRotation(new Vector3(direction.x, 0, direction.z));

                if (mode != Mode.Scaling)
                {
                    /* "grip_rotation" stores a quaternion R such that the model's rotation is
                       local_rotation * R
                     */
                    if (!grip_rotation.HasValue) {
                        // On the first drag frame after a second hand grips, only the offset R is
                        // recorded and the model is not rotated; later frames apply local_rotation
                        // * R, keeping the model's yaw relative to the hand axis.
                        grip_rotation = Quaternion.Inverse(local_rotation) * model_transform.rotation;
                    }
                    else {
                        model_transform.rotation = local_rotation * grip_rotation.Value;
                        do_hapticpulse = true;  // will be consolidated later, "if possible"
                    }
                }

                model_transform.localScale = Vector3.one * target_scale;
                    

                EnableCross(mode == Mode.Rotating || mode == Mode.Ambiguous);
                if (cross != null)
                    cross.SetPositionAndRotation(center, ModelIsStraightUp() ? model_transform.rotation : local_rotation);
            }

            // A wheel scale is applied for a single frame only.
            wheel_set_scale = null;

            // Now we have "center", "target_scale", and a flag specifying which of the scaling or
            // rotation components we're actively performing.  This is enough to setup the visual
            // effects and text.

            string visualfeedback;
            switch (mode)
            {
                case Mode.Ambiguous:
                    visualfeedback = "<size=150>⇆</size>";
                    break;
                case Mode.Rotating:
                    visualfeedback = "";
                    break;
                default:
                    if (snap_scale != 0)
                    {
                        // Snapped values are shown as exact ratios, for example 0.2 as "1 : 5" and
                        // 50 as "50 : 1"; unsnapped ones with one decimal and a "~".
                        if (snap_scale == 1)
                            visualfeedback = "<size=90>scale</size>\n1 : 1";
                        else if (snap_scale > 1)
                            visualfeedback = string.Format("<size=90>scale</size>\n{0:F0}<size=90> : 1</size>", snap_scale);
                        else
                            visualfeedback = string.Format("<size=90>scale</size>\n<size=90>1 : </size>{0:F0}", 1/snap_scale);
                    }
                    else {
                        if (target_scale > 1)
                            visualfeedback = string.Format("<size=90>scale ~</size>\n<size=90>{0:F1} : 1</size>", target_scale);
                        else
                            visualfeedback = string.Format("<size=90>scale ~</size>\n<size=90>1 : {0:F1}</size>", 1/target_scale);
                    }
                    break;
            }

            if (grip_second == null) {
                SceneLoader.Get<TextOnController>().SetText(
                    TextOnController.Usage.Scale, visualfeedback,
                    Sr_scrollWheelMove, 5.0f);  /* once every 5 seconds is enough */

                HideVisualFeedback();
            }
            else {
                SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Scale);

                ShowVisualFeedback(grip_first.position, grip_second.position, visualfeedback);
            }

            // Apply the transformation.

            Vector3 old_center = model_transform.TransformPoint(local_center);
            // Translate so the model point that was under grip_globalcenter ends up under the
            // current center, making scale and rotation pivot around the hands.
            Vector3 new_position = model_transform.position;
            new_position += center - old_center;

            // If the mode is Rotating or blocked_y has not expired, keep the height of the model fixed.
            if (mode == Mode.Rotating || blocked_y > Timed.time)
                new_position.y = original_model_y;

            model_transform.position = new_position;

            // next iteration
            grip_globalcenter = center;

            ToolBase.ChangedTopLevelScalePositionRotation(true, false);

            // At the end, update the shadows: fully if the model was rotated, incrementally otherwise.
            if (do_hapticpulse)
                model.SetShadowInfo();
            else
                SceneLoader.Get<VSM_VRSketch>().RecomputeIncrementalIfFar();

            
            // After all of this, we check if we had been Ambiguous and we should now switch to
            // either Scaling or Rotating.

            if (mode == Mode.Ambiguous) {
                Vector3 d0 = grip_first.position - ambiguous_org_first_pos;
                Vector3 d1 = grip_second.position - ambiguous_org_second_pos;
                // Only decide after the hands have moved more than 6 cm in total. dist2 is the
                // change in separation along the original hand axis: both hands moving 3 cm apart
                // gives 0.06, above 0.0468, so Scaling; hands moving across that axis give about
                // 0, so Rotating.
                if (d0.magnitude + d1.magnitude > 0.06f) {
                    Vector3 d = (ambiguous_org_second_pos - ambiguous_org_first_pos).normalized;
                    float dist2 = Mathf.Abs(Vector3.Dot(d, d0) -
                                            Vector3.Dot(d, d1));
                    if (dist2 > 0.0468f)
                        mode = Mode.Scaling;
                    else
                        mode = Mode.Rotating;
                }
            }
        }

        static public void TiltOrUntiltModel(Controller ctrl) {
            Vector3 new_vector;

            if (ModelIsStraightUp()) {
                Transform head = Baroque.GetHeadTransform();

                /* tilt the model at an angle such that the headlocked direction "forward" becomes
                   "up".  If there are two choice, choose the one that is close to the current 
                   horizontal direction.
                 */
                Vector3 fw = head.forward;

                // Use the dominant horizontal axis of the head's forward direction, so the new up
                // is one of the four axis-aligned horizontal directions.
                if (Mathf.Abs(fw.x) > Mathf.Abs(fw.z))
                    new_vector = new Vector3(Mathf.Sign(fw.x), 0, 0);
                else
                    new_vector = new Vector3(0, 0, Mathf.Sign(fw.z));
                new_vector.Normalize();
            }
            else {
                new_vector = Vector3.up;
            }
            SceneLoader.Get<ScalerRotater>().ApplyTilting(new_vector, ctrl.position);
        }



        /// <summary>
        /// Snaps a scale to 1, 2 or 5 times a power of ten, or returns 0 when no snap applies;
        /// values are first clamped to [0.00001, 10000]. Example with snap_dist 0.07: 48 becomes
        /// 4.8 with mag 10, within 5*0.07 of 5, so it snaps to 50; 0.19 is inverted to 5.26, snaps
        /// to 5 and returns 0.2.
        /// </summary>
        float DoSnap(float target, float snap_dist) {
            float snap_scale = 0;
            if (target <= 0.00001f) {
                snap_scale = 0.00001f;
            }
            else if (target >= 10000) {
                snap_scale = 10000;
            }
            else {
                bool reverted = target < 1;
                if (reverted)
                    target = 1 / target;

                long mag = 1;
                // After this loop the reduced target lies in (0.7, 7], so values just under a
                // power of ten, such as 9.5 reducing to 0.95, still snap to 1 times mag.
                while (target > 7 * mag)
                    mag *= 10;
                target /= mag;

                if (Mathf.Abs(target - 1) < snap_dist)
                    snap_scale = 1;
                else if (Mathf.Abs(target - 2) < 2 * snap_dist)
                    snap_scale = 2;
                else if (Mathf.Abs(target - 5) < 5 * snap_dist)
                    snap_scale = 5;

                if (snap_scale != 0) {
                    snap_scale *= mag;

                    if (reverted)
                        snap_scale = 1 / snap_scale;
                }
            }
            return snap_scale;
        }

        void Sr_scrollWheelMove(Controller controller, ref float scroll_y, float from_joystick)
        {
            if (grip_second != null)
                return; // no scrolling effect while simultaneously scaling with two hands

            Transform model_transform = SceneLoader.Get<Model>().transform;
            float target_scale = model_transform.localScale.y;
            // One unit of scroll multiplies the scale by e^0.666, about 1.95.
            target_scale *= Mathf.Exp(scroll_y * 0.666f);
            float snap_scale = DoSnap(target_scale, 0.07f);
            if (snap_scale != 0) {
                if (!prev_clamp) {
                    prev_clamp = true;
                    controller.HapticPulse(500);
                }
            } else {
                snap_scale = target_scale;
                prev_clamp = false;
            }
            /* round "scroll_y" if needed */
            scroll_y = Mathf.Log(target_scale / snap_scale) / 0.666f;

            wheel_set_scale = snap_scale;
        }

        void GripUp(Controller controller) {
            HideVisualFeedback();
            SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Scale);

            // The remaining hand, if any, always becomes grip_first.
            if (controller == grip_first)
                grip_first = grip_second;
            grip_second = null;

            if (grip_first != null) {
                /* if the model_vector_up changed in the meantime, tilt the model back to it and
                   release the grip; otherwise restart with the remaining controller.
                 */
                if (model_vector_up != CurrentModelVectorUp()) {
                    grip_first = null;
                    ApplyTilting(model_vector_up, grip_globalcenter);
                }
                else {
                    // Saved before GripDown resets this.mode to SingleHand.
                    Mode mode = this.mode;
                    GripDown(grip_first);

                    Debug.Assert(grip_second == null);

                    switch (mode) {
                        case Mode.Scaling:
                            /* asked for pure scaling: from now on, don't touch the model's height except by repositionning */
                            original_model_y = Single.PositiveInfinity;
                            break;
                        case Mode.Rotating:
                            /* asked for pure rotation: from now on, don't touch the model's height for a while (but warping is
                               still possible)
                             */
                            blocked_y = Timed.time + 0.5f;
                            break;
                        default:
                            /* or if Unrestricted, do nothing (apart from acknowledging the change in GripDown() above). */
                            break;
                    }
                }
            }
            else {
                Model model = SceneLoader.Get<Model>();

                /* Let the model disappear if needed, or otherwise if it is highly out of bounds.
                 */
                if (!model.WarehouseAppearsOrDisappears(null, null, appears: false))
                    model.WarehouseDisappearsIfHighlyOutOfBounds();
            }
        }

        void ApplyTilting(Vector3 new_vector_up, Vector3 center) {
            Model model = SceneLoader.Get<Model>();

            Vector3 current_vector = model.transform.TransformVector(new_vector_up);

            // Premultiplying applies rot in world space, turning the chosen model direction onto
            // world up.
            Quaternion rot = Quaternion.FromToRotation(current_vector, Vector3.up);
            Quaternion new_rotation = rot * model.transform.rotation;

            model.WarehouseAppearsOrDisappears(new_rotation, center,
                                                 appears: true);
        }

        void EnableLine(bool active)
        {
            // Repeated calls with the same state do nothing, so the mesh and renderer are only
            // touched on a change.
            if (line_active == active)
                return;
            line_active = active;

            if (line_active)
            {
                Mesh mesh = mesh_line;
                if (mesh == null)
                {
                    mesh = mesh_line = new Mesh();
                    mesh.SetVertices(new List<Vector3> {
                        new Vector3( 0, 0,-0.5f),
                        new Vector3( 0, 0, 0.5f)});
                    mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
                }
                gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            MeshRenderer mr = gameObject.GetComponent<MeshRenderer>();
            mr.enabled = line_active;
        }

        void EnableCross(bool active)
        {
            if (!active)
            {
                if (cross != null)
                    DestroyImmediate(cross.gameObject);
                cross = null;
            }
            else
            {
                if (cross == null)
                    cross = Instantiate(crossPrefab);
            }
        }

        void HideText()
        {
            if (text_hint != null)
                DestroyImmediate(text_hint.gameObject);
            text_hint = null;
        }

        void ShowVisualFeedback(Vector3 start, Vector3 end, string text)
        {
            // Equal end points would give LookRotation a zero vector.
            if (start == end)
            {
                HideVisualFeedback();
                return;
            }

            EnableLine(true);

            Transform t = gameObject.transform;
            Vector3 center = (start + end) * 0.5f;
            Vector3 direction = end - start;

            t.position = center;
            t.rotation = Quaternion.LookRotation(direction);
            // The line mesh runs from -0.5 to 0.5 along z, so scaling by the length makes it span
            // exactly from start to end.
            t.localScale = direction.magnitude * Vector3.one;

            if (text_hint == null)
                text_hint = Instantiate(textHintPrefab);
            text_hint.SetPositionAndText(start, end, 3, text);
        }

        void HideVisualFeedback()
        {
            EnableLine(false);
            EnableCross(false);
            HideText();
        }
    }
}
