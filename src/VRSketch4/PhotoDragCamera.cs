/*
 * Lets a controller grab the photo tool's camera icon and move the camera. A trigger press stores
 * the camera pose relative to the controller, and each drag step reapplies that relative pose and
 * saves the result through T_Photo. Until SetInitialControllerAndHighlight sets the owner,
 * hovering does nothing.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    // The camera icon of the photo tool in its fixed modes: grabbing it moves the camera.
    public class PhotoDragCamera : ToolBase
    {
        public Material dragHighlightMat;

        Controller owner;           // the controller whose photo camera this is
        /// <summary>
        /// The renderer's material before any highlight, restored when the highlight passed in is
        /// null.
        /// </summary>
        Material original_mat;
        Vector3 grab_offset;
        Quaternion grab_rot;

        public override bool IsEditTool() { return false; }

        public void SetInitialControllerAndHighlight(Controller ctrl, Material highlight_material)
        {
            owner = ctrl;
            var renderer = GetComponentInChildren<Renderer>();
            if (renderer == null)
                return;
            // Only the first call captures the material, so a later call cannot save a highlight
            // as the original.
            if (original_mat == null)
                original_mat = renderer.sharedMaterial;
            renderer.sharedMaterial = highlight_material != null ? highlight_material : original_mat;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            if (owner == null)
                return false;
            T_Photo.FetchSavedPosition(owner, out var pos, out var rot);
            var photo = FindTool<T_Photo>();
            if (photo != null)
                photo.AddImageFrameOverlay(owner, pos, rot, dragHighlightMat);     // the icon stays while the hand is on it
            CustomHint(ctrl, "move the camera");
            if (!PressDown(ctrl))
                return false;
            // The pose is stored in the controller's frame: a camera 0.1 m in front of the hand
            // stays 0.1 m in front as the hand turns.
            var inv = Quaternion.Inverse(GetRot(ctrl));
            grab_offset = inv * (Vector3)(pos - GetPos(ctrl));
            grab_rot = inv * rot;
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var rot = GetRot(follow_ctrl);
            // Rebuilds the camera pose from the current controller pose and the offset and
            // rotation captured at the press.
            var pos = GetPos(follow_ctrl) + (Vector3d)(rot * grab_offset);
            T_Photo.SavePosition(owner, pos, rot * grab_rot);
            var photo = FindTool<T_Photo>();
            if (photo != null)
                photo.AddImageFrameOverlay(owner, pos, rot * grab_rot, dragHighlightMat);
            CustomHint(follow_ctrl, "move the camera");
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }
    }
}
