/*
 * Base for dialog components that empty their content and open popup menus or text keypads
 * anchored in front of the dialog.
 */
using System;
using System.Collections;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4.Dialog {

    public class PopulationDlg : UnityEngine.MonoBehaviour {

        public static void DestroyContent(UnityEngine.Transform transform) {
            DestroyContent(transform, (child_tr) => true);
        }

        public static void DestroyContent(UnityEngine.Transform transform, Func<UnityEngine.Transform, bool> destroy) {
            // Unity's Destroy only takes effect later in the frame, so each removed child is first
            // moved far away to vanish from view at once. The predicate chooses which children go.
            for (int i = transform.childCount - 1; i >= 0; i--) {
                UnityEngine.Transform child_tr = transform.GetChild(i);
                if (destroy(child_tr)) {
                    child_tr.position = new UnityEngine.Vector3(0, 15000, 0);
                    UnityEngine.Object.Destroy(child_tr.gameObject);
                }
            }
        }

        /// <summary>
        /// The default anchor is the first PopupDialogCanvas below this object; PageDlg overrides
        /// it with its own transform.
        /// </summary>
        protected virtual UnityEngine.Transform InFrontOf() {
            var dlg = GetComponentInChildren<PopupDialogCanvas>();
            return dlg.transform;
        }

        protected IEnumerator ShowMenuCoroutine(Controller ctrl, System.Collections.Generic.List<PopupMenuItem> cmds) {
            yield return null;     // just in case
            // After the one-frame wait, opens the menu at the anchor and hides that controller's
            // cursor on the anchor's canvas.
            var tr = InFrontOf();
            PopupMenu.ShowPopup(ctrl, cmds, 0, true, tr);
            tr.GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }


        protected IEnumerator ShowTextKeypadCoroutine(Controller ctrl, string title_text, string initial_text, TextKeypad.TextEntered on_set_text) {
            yield return null;     // just in case
            var tr = InFrontOf();
            TextKeypad.OpenKeypad(ctrl, title_text, initial_text, on_set_text, tr);
            tr.GetComponentInParent<PopupDialogCanvas>().HideCursor(ctrl);
        }
    }
}
