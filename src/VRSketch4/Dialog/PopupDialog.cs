using UnityEngine;

namespace VRSketch4.Dialog
{
    /* On the root of every dialog prefab opened by PopupDialogsContainer.  A modal dialog (prefab flag,
     * unless opened with force_non_modal) and a temporary dialog (e.g. the distance keypad of a tool) take
     * all pointer input while they are open; the temporary one closes when its tool leaves click mode or
     * when the menu button is pressed.
     */
    public class PopupDialog : MonoBehaviour
    {
        public bool modal;

        static PopupDialog temporary_owner;
        PopupDialogCanvas canvas;

        public static PopupDialogCanvas temporary_dialog => temporary_owner ? temporary_owner.Canvas : null;

        internal PopupDialogCanvas Canvas => canvas ? canvas : (canvas = GetComponentInChildren<PopupDialogCanvas>(true));

        internal void SetTemporary()
        {
            CloseExistingTemporaryDialog();
            temporary_owner = this;
        }

        // the only canvas that takes pointer input now, or null if all do
        internal static PopupDialogCanvas ExclusiveCanvas()
        {
            if (temporary_owner)
                return temporary_owner.Canvas;
            var modal_dlg = PopupDialogsContainer.MostRecentModal();
            return modal_dlg != null ? modal_dlg.Canvas : null;
        }

        public static bool CloseExistingTemporaryDialog()
        {
            if (!temporary_owner)
                return false;
            temporary_owner.DoCloseDialog();
            return true;
        }

        // closes at once (GetDialog no longer finds it in this frame); the object goes at the end of the frame
        public void DoCloseDialog()
        {
            Forget();
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        void Forget()
        {
            PopupDialogsContainer.Forget(this);
            if (temporary_owner == this)
                temporary_owner = null;
        }

        void OnDestroy()
        {
            Forget();
        }
    }
}
