/*
 * Opens a popup message box with a colored title, body text and one of three button sets, sized to
 * fit its text. OpenMessageBoxDialog fills the dialog and picks the buttons from whichever
 * callback was passed. OpenInToolbar places the box in front of the head instead of in front of a
 * given transform. The Yes/No handlers pass the answer and the most recent controller to the
 * stored callback, then close the dialog.
 */
using System;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public class MessageBoxDialog : MonoBehaviour {

        public Renderer titleCube;
        public Text titleText;
        public Text contentText;
        public GameObject OKButton, YesNoCancelButtons, OKCancelButtons;


        public static readonly Color BLACK = new Color(0.34f, 0.34f, 0.34f);
        public static readonly Color RED = new Color(0.6f, 0, 0);


        public static void OpenMessageBoxDialog(Controller ctrl, string title, Color title_color, string text, Transform in_front_of = null, Action<Controller, bool> click_yes_no = null, Action<Controller> click_ok = null, bool force_non_modal = false, string force_ok_text_with_cancel = null) {
            // Only one of the two callbacks may be given. A click_ok is wrapped as a yes/no
            // callback that ignores the answer, so a single field serves both.
            Debug.Assert(click_yes_no == null || click_ok == null);
            if (click_ok != null)
                click_yes_no = (ctrl1, _yes) => click_ok(ctrl1);

            var dlg = PopupDialogsContainer.OpenDialog<MessageBoxDialog>(
                ctrl, 0, in_front_of, force_non_modal: force_non_modal);
            dlg.titleCube.material.color = title_color;
            dlg.titleText.text = title;
            dlg.contentText.text = text;
            dlg.click_yes_no = click_yes_no;
            // No callback gives OK alone; click_yes_no gives Yes/No/Cancel; click_ok gives
            // OK/Cancel. The click_ok test is needed because click_yes_no is non-null after the
            // wrapping above.
            dlg.OKButton.SetActive(click_yes_no == null);
            dlg.YesNoCancelButtons.SetActive(click_yes_no != null && click_ok == null);
            dlg.OKCancelButtons.SetActive(click_ok != null);
            // Replaces the text of the first Text component found under the OK/Cancel set.
            if (force_ok_text_with_cancel != null)
                dlg.OKCancelButtons.GetComponentInChildren<Text>().text = force_ok_text_with_cancel;

            // Measures the body text at the title's width, allowing up to 1000 units of height.
            // The canvas then grows by the amount that height exceeds the title rect's height, or
            // shrinks when the difference is negative. For a title 40 high and text needing 100,
            // the canvas grows by 60.
            var dlg_size = (dlg.titleText.transform as RectTransform).rect;
            TextGenerationSettings tcs = dlg.contentText.GetGenerationSettings(new Vector2(dlg_size.width, 1000f));
            var tg = new TextGenerator();
            float desired_height = tg.GetPreferredHeight(text, tcs);
            float extra_height = desired_height - dlg_size.height;
            var select_rect = dlg.GetComponentInChildren<Canvas>().transform as RectTransform;
            select_rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, select_rect.rect.height + extra_height);
        }

        public static void OpenInToolbar(string title, Color title_color, string text, Action<Controller, bool> click_yes_no = null, Action<Controller> click_ok = null, bool force_non_modal = false, string force_ok_text_with_cancel = null) {
            var headtr = Baroque.GetHeadTransform();

            var tr = new GameObject("temp").transform;
            var fwd = headtr.forward;
            // Clamping the view direction's y to ±0.2 before renormalizing limits the pitch, so
            // looking up or down still puts the box near eye level, 0.51 ahead of the head and
            // 0.15 below it.
            fwd.y = Mathf.Clamp(fwd.y, -0.2f, 0.2f);
            fwd = fwd.normalized;
            var pos = headtr.position + fwd * 0.51f + Vector3.down * 0.15f;
            var rot = Quaternion.LookRotation(fwd);
            tr.SetPositionAndRotation(pos, rot);
            // The anchor object only serves placement and is destroyed one second later.
            Destroy(tr.gameObject, 1.0f);
            OpenMessageBoxDialog(null, title, title_color, text, tr, click_yes_no, click_ok, force_non_modal, force_ok_text_with_cancel);
        }

        public static bool IsMessageBoxVisible => PopupDialogsContainer.GetDialog<MessageBoxDialog>() != null;

        void ClickButtonYesNo(bool yes) {
            // The controller is taken from PopupDialogCanvas.most_recent_ctrl rather than passed
            // in.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            // The callback is deferred through SceneLoader.OneShotEvent, and the dialog closes
            // right after.
            SceneLoader.OneShotEvent(() => click_yes_no(ctrl, yes));
            GetComponent<PopupDialog>().DoCloseDialog();
        }

        public void ClickButtonYes() {
            ClickButtonYesNo(true);
        }

        public void ClickButtonNo() {
            ClickButtonYesNo(false);
        }

        Action<Controller, bool> click_yes_no;
    }

}
