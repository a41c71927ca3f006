using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    // The local tool of the popup dialogs: a controller that touches a dialog points and clicks in it.
    public class PopupDialogTool : ToolBase
    {
        const float SCROLL_SPEED = 0.4f;        // meters of content per second at full joystick
        const float JOYSTICK_DEAD_ZONE = 0.25f;

        static readonly Dictionary<Controller, PopupDialogCanvas> inside = new Dictionary<Controller, PopupDialogCanvas>();
        static Controller pressed_ctrl;
        static PopupDialogCanvas pressed_canvas;

        public override bool IsEditTool() { return false; }

        // the dialog in front, whose local tool the controller has
        static PopupDialogCanvas FindCanvas(Controller ctrl)
        {
            var local_tool = LocalTool.FromController(ctrl);
            return local_tool != null ? local_tool.GetComponentInParent<PopupDialogCanvas>() : null;
        }

        static void MoveInto(Controller ctrl, PopupDialogCanvas pdc)
        {
            inside.TryGetValue(ctrl, out var prev);
            if (prev != null && prev != pdc)
                prev.Leave(ctrl);
            if (pdc != null)
            {
                pdc.Enter(ctrl);        /* again if a menu or keypad hid its cursor (HideCursor) */
                inside[ctrl] = pdc;
            }
            else
                inside.Remove(ctrl);
        }

        void Update()
        {
            /* controllers that went away from their dialog leave it */
            foreach (var kv in inside.ToList())
                if (kv.Key != pressed_ctrl && FindCanvas(kv.Key) != kv.Value)
                    MoveInto(kv.Key, null);
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var pdc = FindCanvas(ctrl);
            MoveInto(ctrl, pdc);
            if (pdc == null)
                return false;
            pdc.MouseMove(ctrl);
            /* the joystick scrolls the scroll view under the controller */
            foreach (var sr in pdc.GetComponentsInChildren<ScrollRect>())
                if (((RectTransform)sr.transform).rect.Contains(sr.transform.InverseTransformPoint(ctrl.position)))
                    HandleScrollingFromAfar(ctrl, pdc, sr.gameObject);
            if (!PressDown(ctrl))
                return false;
            pdc.MouseDown(ctrl);
            pressed_ctrl = ctrl;
            pressed_canvas = pdc;
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (pressed_canvas != null)
                pressed_canvas.MouseMove(follow_ctrl);
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleAccept()
        {
            Release();
        }

        protected override void HandleCancel()
        {
            Release();
        }

        static void Release()
        {
            if (pressed_canvas != null)
                pressed_canvas.MouseUp(pressed_ctrl);
            pressed_canvas = null;
            pressed_ctrl = null;
        }

        public static void StopAllTrackers()
        {
            /* before another tool starts from a dialog: no controller is pressing or inside any dialog */
            Release();
            foreach (var ctrl in inside.Keys.ToList())
                MoveInto(ctrl, null);
        }

        public static void HandleScrollingFromAfar(Controller ctrl, PopupDialogCanvas pdc, GameObject scroll_view)
        {
            /* a laser pointing at a scroll view: the joystick scrolls it */
            var sr = scroll_view.GetComponent<ScrollRect>();
            if (pdc == null || sr == null || sr.content == null)
                return;
            float y = ctrl.touchpadPosition.y;
            float hidden = sr.content.rect.height - ((RectTransform)scroll_view.transform).rect.height;
            if (Mathf.Abs(y) < JOYSTICK_DEAD_ZONE || hidden <= 0)
                return;
            float scale = sr.content.lossyScale.y;
            float delta = y * SCROLL_SPEED * Time.deltaTime / (hidden * (scale > 0 ? scale : 1));
            sr.verticalNormalizedPosition = Mathf.Clamp01(sr.verticalNormalizedPosition + delta);
        }
    }
}
