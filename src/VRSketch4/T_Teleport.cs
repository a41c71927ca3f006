using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Teleport : ToolBase
    {
        public O_Pointer teleportRingPrefab;
        public O_Pointer teleportRingDimPrefab;
        public GrayTool settingsPrefab;         // tool box entries that open the dialogs
        public GrayTool cloudModelsPrefab;
        const float WALKING_SPEED = 2f;     // m/s at full joystick

        const float JOYSTICK_DEAD_ZONE = 0.25f;

        static Vector3 position_delay;

        internal KApplyGeometry apply_add_scene { get; private set; }
        bool walking;

        protected override void InitializeTool()
        {
            apply_add_scene = KApplyGeometry.Prebuild("Add scene", null);
        }

        public override bool IsEditTool() { return false; }

        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            GrayTool myGrayTool = GetComponent<GrayTool>();

            // left of the teleport tool: the settings dialog (on the page shown last), then the cloud models
            GrayTool buttonSettings = Instantiate(settingsPrefab, transform.parent);
            buttonSettings.transform.localPosition = myGrayTool.original_xyz + new Vector3(-0.06f, 0, 0);
            buttonSettings.executeCmd = delegate (Controller ctrl)
            {
                Dialog.PopupDialogsContainer.OpenDialog<Dialog.SettingsDialog>(ctrl);
            };
            add_tool(buttonSettings, myGrayTool);

            GrayTool buttonCloudModels = Instantiate(cloudModelsPrefab, transform.parent);
            buttonCloudModels.transform.localPosition = myGrayTool.original_xyz + new Vector3(-0.06f, 0.06f, 0);
            buttonCloudModels.executeCmd = Standalone.CloudModelDlg.ShowCloudModelCmd;
            add_tool(buttonCloudModels, myGrayTool);
        }

        public static O_Pointer GetBlinkingTeleportRing(float duty)
        {
            /* the ring shown on the free controller: lit during 'duty' of each half-second */
            var tool = FindTool<T_Teleport>();
            bool lit = Timed.time.MultiplyModulo(2f, 1f) < duty;
            return lit || tool.teleportRingDimPrefab == null ? tool.teleportRingPrefab : tool.teleportRingDimPrefab;
        }

        public static Vector3 GetPositionDelay()
        {
            /* how much the world moved in this frame by walking with the joystick */
            return position_delay;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            CustomHint(ctrl, "teleport");
            OverlayPointer(GetPos(ctrl), GetRot(ctrl));
            if (!PressDown(ctrl))
                return false;
            StartTeleport(ctrl);
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (!HandleTeleport(follow_ctrl))
                Cancel();
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleAccept()
        {
            AcceptTeleport();
        }

        protected override void HandleCancel()
        {
            CancelTeleport();
        }

        public void StartTeleport(Controller ctrl)
        {
            HandActionStopWalking();
            SceneLoader.Get<Teleporter>().TeleportDown();
        }

        public bool HandleTeleport(Controller ctrl)
        {
            if (!ctrl.isReady)
                return false;
            var anim = new Teleporter.TeleportAnim();
            SceneLoader.Get<Teleporter>().TeleportDrag(ctrl, null, ref anim);
            CustomHint(ctrl, "teleport");
            return true;
        }

        public void AcceptTeleport()
        {
            if (SceneLoader.Get<Teleporter>().TeleportUp(out Vector3 point))
                StartTeleportingTo(point);
        }

        public void CancelTeleport()
        {
            SceneLoader.Get<Teleporter>().CancelArc();
        }

        public void StartTeleportingTo(Vector3 global_point)
        {
            /* the user's feet end up at 'global_point', the scale of the model is kept */
            new Model.TeleportingRegular
            {
                destination_position = model.transform.InverseTransformPoint(global_point),
                destination_scale = model.transform.localScale.y,
            }.Start();
        }

        public static void DoJoystickTrackingForContinuousMovement(Controller[] controllers)
        {
            /* the joystick of a controller holding the teleport tool: left or right turns the user in
               place by the turn angle option; up or down, with continuous movement on, walks
               horizontally in the direction of the head */
            position_delay = Vector3.zero;
            var tool = FindTool<T_Teleport>();
            if (tool == null)
                return;
            foreach (var ctrl in controllers)
            {
                if (!ctrl.isReady || ctrl == GetControllerUsingTool() || !(tsel_ui.GetTool(ctrl) is T_Teleport)
                    || LocalTool.FromController(ctrl) != null)      /* in a dialog, the stick scrolls it */
                    continue;
                int turn = SwipeDetection.TrackController(ctrl) * Dialog.SettingsOptions.GetJoystickTurnAngleOption();
                if (turn != 0)
                {
                    var turning = new Model.TeleportingTurnInPlace(ctrl, turn);
                    if (TableauChanger.currentTableau != TableauChanger.Tableau.Warehouse)
                        turning.global_position = Baroque.GetHeadTransform().position;     /* about the head */
                    turning.Start();
                }
                var stick = ctrl.touchpadPosition;
                if (Mathf.Abs(stick.y) < JOYSTICK_DEAD_ZONE || !Dialog.SettingsOptions.GetContinuousMovementOption())
                    continue;
                var forward = Vector3.ProjectOnPlane(Baroque.GetHeadTransform().forward, Vector3.up).normalized;
                position_delay = forward * (stick.y * WALKING_SPEED * Time.deltaTime);
                model.transform.position -= position_delay;
                tool.walking = true;
                return;
            }
            tool.HandActionStopWalking();
        }

        protected override bool HandleCustomJoystick(Controller ctrl)
        {
            /* the joystick of the teleport tool moves the user (above), not another tool's scroll wheel */
            return true;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            bool on = Dialog.SettingsOptions.GetContinuousMovementOption();
            return new[] { new PopupMenuItem("continuous movement", PopupMenuItem.CheckedIf(on),
                                             () => Dialog.SettingsOptions.SetContinuousMovementOption(!on)) };
        }

        public void HandActionStopWalking()
        {
            if (!walking)
                return;
            walking = false;
            new Model.TeleportingContinuousMovementDone { fadeout_time = 0 }.Start();
        }
    }
}
