/*
 * Drives Quest hand tracking each frame. IResourceWithStart.Start registers UpdateQuestHands with
 * ToolSelectionUI. On each call, fingertips press popup dialogs, a pinch aims and fires a teleport
 * arc, a system gesture held long enough opens the cloud model dialog, and each hand is tinted by
 * its state. Per-hand state lives in Hand objects that each Controller holds through
 * GetAdditionalData. TryGetHand refreshes them at most once per frame, so the several passes in
 * one update read the same values. RecordExtraPositionUpdate writes the hand's bone rotations for
 * model sharing.
 */
using BaroqueUI;
using UnityEngine;
using System;
using Timed = BaroqueUI.Timed;
using Dialog = VRSketch4.Dialog;


namespace VRSketch4 {

    [CreateAssetMenu(fileName = "QuestHands.asset", menuName = "VRSketch/QuestHands", order = 999)]
    public class QuestHands : ScriptableObject, IResourceWithStart {
        // QuestHands implements IResourceWithStart, but its utility could also be
        // achieved with just an "OnLoad" event in the Model.

        public Material questHandMat;
        public Material questHandActiveMat;
        public Material questHandSystemMat;
        /// <summary>
        /// Storage passed by ref to Controller.GetAdditionalData, which hands back the Hand object
        /// for a controller.
        /// </summary>
        Hand[] hands;
        /// <summary>
        /// The hand that started the current pinch. It is kept across frames until that hand stops
        /// pinching or points its index, and only this hand drives the arc.
        /// </summary>
        Hand teleport_hand;
        /// <summary>
        /// True between TeleportDown and CancelArc, so each of them is called once per arc.
        /// </summary>
        bool arc_active;
        /// <summary>
        /// Highest bone id in BONE_INDICES. A skeleton with fewer bones than this is not written
        /// out.
        /// </summary>
        const OVRSkeleton.BoneId LAST_BONE = OVRSkeleton.BoneId.Hand_Pinky3;

        void IResourceWithStart.Start() {
            SceneLoader.OneShotEvent(() => {
                SceneLoader.Get<ToolSelectionUI>().SetUpdateEvent(
                    ToolSelectionUI.UpdateEventNum.QUESTHANDS, UpdateQuestHands);
            });
        }

        /// <summary>
        /// The order matters. TrackForTeleport reads OverDialog, and SetMaterial reads ActiveColor,
        /// and both are set by TrackForDialogBoxes earlier in the same frame. FetchStatus clears
        /// ActiveColor only on a new frame.
        /// </summary>
        void UpdateQuestHands(Controller[] controllers) {
            TrackForDialogBoxes();
            TrackForTeleport();
            TrackForSystemGesture();

            foreach (Controller c in Baroque.GetControllers()) {
                if (TryGetHand(c, out Hand h))
                    h.SetMaterial(this);
            }
        }

        /// <summary>
        /// The Hand is created and refreshed even with no tracked hand; the return value is true
        /// only while the controller is in hand mode. ctrl is set on every call because FetchStatus
        /// and SetMaterial read it.
        /// </summary>
        public bool TryGetHand(Controller ctrl, out Hand hand) {
            hand = ctrl.GetAdditionalData(ref hands);
            hand.ctrl = ctrl;
            hand.FetchStatus();
            return ctrl.handMode != null;
        }

        void TrackForTeleport() {
            Model model = SceneLoader.Get<Model>();
            ToolSelectionUI tsel_ui = SceneLoader.Get<ToolSelectionUI>();
            // Teleport needs loaded geometry, a registered TOOL update event and the hand-tracking
            // teleport option. When it is disabled, an open arc is cancelled without teleporting.
            bool enabled = model.geometry != null && tsel_ui.GetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL) != null;
            enabled = enabled && Standalone.CloudModelDlg.GetHandTrackingEnableTeleport();

            foreach (Controller c in Baroque.GetControllers()) {
                if (TryGetHand(c, out Hand h)) {
                    // A new pinch that is not over a dialog takes over the teleport. If two hands
                    // start pinching in the same frame, the later controller in the list wins.
                    if (h.PinchAcquire && !h.OverDialog)
                        teleport_hand = h;
                }
            }

            if (teleport_hand == null) return;
            Teleporter tel = SceneLoader.Get<Teleporter>();

            // While the hand pinches without pointing its index, the arc is started once and then
            // dragged along the pointer pose every frame. If the pose is lost or teleport is
            // disabled, the arc is cancelled but the hand stays the owner.
            if (teleport_hand.Pinch && !teleport_hand.IndexPointing) {
                if (teleport_hand.PointerPose != null && enabled) {
                    if (!arc_active) {
                        tel.TeleportDown();
                        arc_active = true;
                    }

                    Teleporter.TeleportAnim anim = new Teleporter.TeleportAnim {
                        check_anim_ggeom = false,
                    };
                    tel.BeamOriginAndDirection(teleport_hand.PointerPose, out Vector3 beam_o, out Vector3 beam_d);

                    tel.TeleportDrag(beam_o, beam_d, tr => {
                        tr.SetPositionAndRotation(teleport_hand.PointerPose.position, teleport_hand.PointerPose.rotation);
                    }, ref anim);
                }
                else
                    DeactivateTeleportArc();
            }
            else {
                // The jump only happens when a release was seen this frame. If tracking was lost
                // instead, Pinch drops after the missing-hand delay without PinchRelease, and the
                // arc is only cancelled.
                if (arc_active) {
                    if (teleport_hand.PinchRelease && enabled) {
                        if (tel.TeleportUp(out Vector3 up_point))
                            ToolBase.FindTool<T_Teleport>().StartTeleportingTo(up_point);
                    }
                    DeactivateTeleportArc();
                }
                teleport_hand = null;
            }
        }

        void DeactivateTeleportArc() {
            if (arc_active) {
                SceneLoader.Get<Teleporter>().CancelArc();
                arc_active = false;
            }
        }

        /// <summary>
        /// Among the colliders touched by the index tip, picks the one whose tip lies deepest along
        /// its forward axis, and returns that depth. While a temporary dialog is open, only that
        /// dialog is accepted.
        /// </summary>
        static bool FindDialog(Hand hand, out Dialog.PopupDialogCanvas pdc, out float highest_depth) {
            var colliders = LocalTool.FindColliders(hand.IndexTip);
            pdc = null; highest_depth = float.NegativeInfinity;
            if (colliders.Length == 0)
                return false;

            var temporary_dialog = Dialog.PopupDialog.temporary_dialog;
            foreach (Collider c in colliders) {
                Transform tr = c.transform;
                // Signed depth of the tip past the collider's origin along its forward axis.
                // Negative means in front of the surface, positive means pushed through it.
                float depth = Vector3.Dot(hand.IndexTip - tr.position, tr.forward);
                if (depth > highest_depth) {
                    var o_pdc = c.GetComponentInParent<Dialog.PopupDialogCanvas>();
                    if (o_pdc == null || (temporary_dialog != null && o_pdc != temporary_dialog))
                        continue;

                    highest_depth = depth;
                    pdc = o_pdc;
                }
            }
            return pdc != null;
        }

        /// <summary>
        /// Turns an index-pointing fingertip into mouse events on popup dialogs. The controller is
        /// moved to the tip, the dialog is entered and left, and a press fires when the tip crosses
        /// from negative to positive depth.
        /// </summary>
        void TrackForDialogBoxes() {
            foreach (Controller ctrl in Baroque.GetControllers()) {
                if (TryGetHand(ctrl, out Hand h)) {
                    h.OverDialog = FindDialog(h, out var pdc, out var highest_depth);
                    // The hand left its dialog or moved to another one, so the old dialog gets
                    // Leave before any Enter.
                    if (h.InsideDialog != null && h.InsideDialog != pdc) {
                        h.InsideDialog.Leave(ctrl);
                        h.InsideDialog = null;
                    }
                    if (h.OverDialog && h.IndexPointing) {
                        ctrl.position = h.IndexTip;
                        // Entering starts with OutsideClickZone false, so a tip that arrives
                        // already at positive depth does not click until it first comes back out
                        // in front.
                        if (h.InsideDialog == null) {
                            pdc.Enter(ctrl);
                            h.InsideDialog = pdc;
                            h.OutsideClickZone = false;
                            h.SimulatedMouseDown = false;
                        }
                        // Example: depths of -0.01, then +0.002, then -0.005 on three frames give
                        // OutsideClickZone set, then MouseDown, then MouseUp.
                        if (highest_depth < 0f) {
                            h.OutsideClickZone = true;
                            if (h.SimulatedMouseDown) {
                                h.SimulatedMouseDown = false;
                                pdc.MouseUp(ctrl);
                            }
                        }
                        else {
                            if (h.OutsideClickZone && !h.SimulatedMouseDown) {
                                h.SimulatedMouseDown = true;
                                pdc.MouseDown(ctrl);
                            }
                            h.OutsideClickZone = false;
                        }
                        // Lights the hand in the system color while the simulated button is held.
                        h.ActiveColor |= h.SimulatedMouseDown;
                        pdc.MouseMove(ctrl);
                    }
                }
            }
        }

        void TrackForSystemGesture() {
            foreach (Controller ctrl in Baroque.GetControllers()) {
                // Fires once per gesture. ResetStartSystemGesture sets the start to +infinity, and
                // FetchStatus does not overwrite it while the gesture lasts, so the elapsed time
                // stays negative until the gesture ends and starts again.
                if (TryGetHand(ctrl, out Hand h) && h.TryGetSystemGesture(out var start) && Timed.time - start > 0.35f) {
                    h.ResetStartSystemGesture();
                    // Places the dialog 0.15 m to the side of the middle-finger base. The side is
                    // horizontal and perpendicular to the line from the head to the hand, and it
                    // is flipped for controllers with an index above 0.
                    Vector3 v = h.Middle1 - Baroque.GetHeadTransform().position;
                    Vector3 offs = Vector3.Cross(Vector3.up, v);
                    /* Hand to right for right ctrl, hand to left for left ctrl */
                    if (ctrl.index > 0)
                        offs = -offs;
                    ctrl.position = h.Middle1 + offs.normalized * 0.15f;

                    Dialog.PopupDialogsContainer.OpenDialog<Standalone.CloudModelDlg>(ctrl);
                }
            }
        }

        public delegate void AddEntry1(int object_id, Vector3 p, Quaternion q);

        /// <summary>
        /// The order and count here set the layout of the shared data: one quaternion per entry, in
        /// this order.
        /// </summary>
        static readonly OVRSkeleton.BoneId[] BONE_INDICES = new OVRSkeleton.BoneId[] {
            OVRSkeleton.BoneId.Hand_WristRoot,
            OVRSkeleton.BoneId.Hand_ForearmStub,
            OVRSkeleton.BoneId.Hand_Thumb0,
            OVRSkeleton.BoneId.Hand_Thumb1,
            OVRSkeleton.BoneId.Hand_Thumb2,
            OVRSkeleton.BoneId.Hand_Thumb3,
            OVRSkeleton.BoneId.Hand_Index1,
            OVRSkeleton.BoneId.Hand_Index2,
            OVRSkeleton.BoneId.Hand_Index3,
            OVRSkeleton.BoneId.Hand_Middle1,
            OVRSkeleton.BoneId.Hand_Middle2,
            OVRSkeleton.BoneId.Hand_Middle3,
            OVRSkeleton.BoneId.Hand_Ring1,
            OVRSkeleton.BoneId.Hand_Ring2,
            OVRSkeleton.BoneId.Hand_Ring3,
            OVRSkeleton.BoneId.Hand_Pinky0,
            OVRSkeleton.BoneId.Hand_Pinky1,
            OVRSkeleton.BoneId.Hand_Pinky2,
            OVRSkeleton.BoneId.Hand_Pinky3,
        };

        /// <summary>
        /// Sends the hand's root pose through add_entry1. The code carries the hand id plus the
        /// root count from bit 8 up, e.g. 20 &lt;&lt; 8 = 5120 ORed in. It then appends the hand
        /// scale and one low-precision quaternion per bone to bbuild. The assert expects 4
        /// positions per root: 4 for the scale float and 4 per quaternion, 80 in all for 20 roots.
        /// </summary>
        public void RecordExtraPositionUpdate(Controller ctrl, BinaryBuilder bbuild, /* from model sharing: */ AddEntry1 add_entry1) {
            OVRHand hand = ctrl.handMode;
            // PointerPose is null while the hand is missing or in a system gesture, so nothing is
            // sent then.
            if (hand == null || !TryGetHand(ctrl, out var h) || h.PointerPose == null) return;
            int hand_code;
            switch (((OVRSkeleton.IOVRSkeletonDataProvider)hand).GetSkeletonType()) {
            case OVRSkeleton.SkeletonType.HandLeft:   hand_code = VRSketchCloud.MultiPlayer.OID_HAND_LEFT; break;
            case OVRSkeleton.SkeletonType.HandRight:  hand_code = VRSketchCloud.MultiPlayer.OID_HAND_RIGHT; break;
            default: return;
            }
            OVRSkeleton skeleton = hand.GetComponent<OVRSkeleton>();
            // A skeleton that has not yet filled its bone list is skipped, which keeps the
            // indexing below in range.
            if (skeleton.Bones.Count <= (int)LAST_BONE) return;

            Transform trans = hand.transform;
            /* Roots: hand GameObject + BONE_INDICES.
               Tips: none. */
            int number_roots = 1 + BONE_INDICES.Length;
            hand_code |= number_roots << 8;
            add_entry1(hand_code, trans.position, trans.rotation);
            int next_pos = bbuild.Position + number_roots * 4;    /* in the end, need to have advanced "number_roots * 4" times */
            bbuild.AddFloat(hand.transform.localScale.y);
            Quaternion inv = Quaternion.Inverse(trans.rotation);
            foreach (var bone_id in BONE_INDICES) {
                // Rotations are stored relative to the hand root, so they do not depend on where
                // the hand is.
                Quaternion local_q = inv * skeleton.Bones[(int)bone_id].Transform.rotation;
                bbuild.AddLowPrecisionQuaternion(local_q);
            }
            Debug.Assert(bbuild.Position == next_pos);
        }

        /// <summary>
        /// Per-controller tracking state. Its properties are recomputed at most once per frame by
        /// FetchStatus; its public fields are written by the dialog tracking.
        /// </summary>
        public class Hand {
            internal Controller ctrl;

            public bool Pinch { get; private set; }
            public bool PinchAcquire { get; private set; }
            public bool PinchRelease { get; private set; }
            public Transform PointerPose { get; private set; }
            public bool IndexPointing { get; private set; }
            public Vector3 IndexTip { get; private set; }
            public Vector3 IndexPointingDirection { get; private set; }
            public Vector3 Middle1 { get; private set; }    // base of the middle finger
            public float HandBrightness { get; private set; }
            int current_frame_count;
            bool system_gesture;

            /// <summary>
            /// Whether the previous refresh had high index confidence. A release only counts across
            /// two confident frames.
            /// </summary>
            bool prev_ok;
            /// <summary>
            /// Time of the last confident refresh. It is set to -infinity when there is no hand,
            /// which triggers the missing-hand branch at once.
            /// </summary>
            Timed.Time last_high_confidence;
            Timed.Time system_gesture_start;

            public bool ActiveColor;
            public bool OverDialog;
            public bool OutsideClickZone;
            public bool SimulatedMouseDown;
            public Dialog.PopupDialogCanvas InsideDialog;

            /// <summary>
            /// Runs its body only on the first call in a frame, so the edge flags PinchAcquire and
            /// PinchRelease stay true for that whole frame.
            /// </summary>
            internal void FetchStatus() {
                if (current_frame_count != Time.frameCount) {
                    current_frame_count = Time.frameCount;

                    var hand = ctrl.handMode;
                    bool prev_pinch = Pinch;
                    ActiveColor = false;
                    PinchRelease = false;

                    if (hand == null) {
                        last_high_confidence = Timed.Time.NegativeInfinity;
                        prev_ok = false;
                    }
                    else {
                        OVRSkeleton skeleton = hand.GetComponent<OVRSkeleton>();
                        IndexTip = skeleton.Bones[(int)OVRSkeleton.BoneId.Hand_IndexTip].Transform.position;
                        IndexPointingDirection = (IndexTip - skeleton.Bones[(int)OVRSkeleton.BoneId.Hand_Index1].Transform.position).normalized;
                        Middle1 = skeleton.Bones[(int)OVRSkeleton.BoneId.Hand_Middle1].Transform.position;

                        // Latches the gesture start. The time is updated on each frame without a
                        // gesture, so on the frame the gesture begins it holds that frame's time
                        // and then stays fixed.
                        if (!system_gesture)
                            system_gesture_start = Timed.time;
                        system_gesture = hand.IsSystemGestureInProgress;

                        // Pinch, PointerPose and IndexPointing are only updated on confident
                        // frames. Brief dropouts keep their last values.
                        bool ok_high_confidence = hand.GetFingerConfidence(OVRHand.HandFinger.Index) == OVRHand.TrackingConfidence.High;
                        if (ok_high_confidence) {
                            Pinch = hand.GetFingerIsPinching(OVRHand.HandFinger.Index);
                            PinchRelease = prev_ok && prev_pinch && !Pinch; // do this before reading PointerPose
                            if (hand.IsPointerPoseValid)
                                PointerPose = hand.PointerPose;

                            const float DISTANCE_FINGER_BONE = 0.075f;
                            /* the index tip must be at least at this distance from
                               the tips of the thumb, middle and ring fingers */
                            float sqr_dist = Mathf.Min(
                                1.5f * (skeleton.Bones[(int)(OVRSkeleton.BoneId.Hand_ThumbTip)].Transform.position - IndexTip).sqrMagnitude,
                                (skeleton.Bones[(int)OVRSkeleton.BoneId.Hand_MiddleTip].Transform.position - IndexTip).sqrMagnitude,
                                (skeleton.Bones[(int)OVRSkeleton.BoneId.Hand_RingTip].Transform.position - IndexTip).sqrMagnitude
                            );
                            // The threshold scales with hand size, and the thumb distance is
                            // weighted by 1.5. At HandScale 1 the limit is 0.075 m, so the index
                            // counts as pointing only when the middle and ring tips are more than
                            // 0.075 m away and the thumb tip is more than about 0.061 m away.
                            float dist = DISTANCE_FINGER_BONE * hand.HandScale;
                            IndexPointing = sqr_dist > dist * dist;
                            last_high_confidence = Timed.time;
                        }
                        prev_ok = ok_high_confidence;
                    }
                    // Rising edge of the pinch. It also stops any walking that the teleport tool
                    // is doing.
                    PinchAcquire = Pinch && !prev_pinch;
                    if (PinchAcquire)
                        ToolBase.FindTool<T_Teleport>()?.HandActionStopWalking();

                    // After 0.8 s without a confident frame the hand is treated as gone, and its
                    // gesture state is cleared. During a system gesture, pinch and pointing are
                    // suppressed so tools ignore the hand.
                    bool missing_hand = Timed.time - last_high_confidence > 0.8f;
                    if (missing_hand) {
                        system_gesture = false;
                        Pinch = false; PointerPose = null; IndexPointing = false;
                    }
                    else if (system_gesture) {
                        Pinch = false; PointerPose = null; IndexPointing = false;
                    }
                }
            }

            internal void SetMaterial(QuestHands qhands) {
                // Priority: a system gesture or an active dialog press first, then pinch or
                // pointing, then idle, giving brightness 0.9, 0.5 or 0. This needs ctrl.handMode,
                // so it is only called after TryGetHand returned true.
                bool active = system_gesture || ActiveColor;
                bool pinch = Pinch || IndexPointing;
                var mat = active ? qhands.questHandSystemMat : pinch ? qhands.questHandActiveMat : qhands.questHandMat;
                HandBrightness = active ? 0.9f : pinch ? 0.5f : 0f;
                ctrl.handMode.GetComponent<SkinnedMeshRenderer>().sharedMaterial = mat;
            }

            public bool TryGetSystemGesture(out Timed.Time start) {
                start = system_gesture_start;
                return system_gesture;
            }
            public void ResetStartSystemGesture() {
                system_gesture_start = Timed.Time.PositiveInfinity;
            }
            public Hand() { }
        }
    }
}
