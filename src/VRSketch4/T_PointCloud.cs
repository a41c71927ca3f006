/*
 * A tool for hiding part of the loaded point cloud. Hovering sets one corner at the controller,
 * and dragging sets the opposite corner and shows the box between them. Accepting hides the points
 * inside that box, and the tool menu offers restoring all points.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using BAPointCloudRenderer.ObjectCreation;

namespace VRSketch4 {
    public class T_PointCloud : ToolBase {

        public O_Pointer pcldRemovePointer;
        public Material boundingBoxMaterial;

        Vector3d corner1, corner2;

        private Bounds GetCurrentBounds()
        {
            // Taking per-axis min and max lets the drag go in any direction; corners (1,0,2) and
            // (0,3,1) give min (0,0,1) and max (1,3,2).
            var result = new Bounds();
            result.SetMinMax(Vector3.Min(corner1, corner2), Vector3.Max(corner1, corner2));
            return result;
        }

        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            // Without a loaded cloud, the tool shows its can't-use pointer and a hint, and returns
            // false.
            if (SceneLoader.Get<PointCloudStarter>().mesh_config == null)
            {
                var pos = ToolBase.GetPos(controller);
                var rot = ToolBase.GetRot(controller);
                OverlayPointer(pos, rot, ToolBase.selection.cantUseToolPrefab);
                CustomHint(controller, "no point cloud loaded", false, false, null, null, null);
                return false;
            }

            // The first corner follows the controller until a press starts the drag.
            corner1 = ToolBase.GetPos(controller);
            OverlayPointer(corner1, Quaternion.identity);

            CustomHint(controller, "hide points from cloud", false, false, null, null, null);
            return ToolBase.PressDown(controller);
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            corner2 = ToolBase.GetPos(follow_ctrl);
            ToolBase.OverlayPointer(corner2, Quaternion.identity, pcldRemovePointer);
            // The identity matrix draws the box axis-aligned, in the same space as the corners.
            var modelSpaceBounds = new NotAlignedBounds(GetCurrentBounds(), Matrix4x4.identity);
            OverlayBox(modelSpaceBounds, boundingBoxMaterial);
        }

        protected override void HandleAccept()
        {
            var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
            if (mesh_config != null)
                mesh_config.HidePointsInBounds(GetCurrentBounds());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            // The item can be acted on only while a cloud is loaded.
            return new PopupMenuItem[1] {
                new PopupMenuItem(
                    "show all points",
                    PopupMenuItem.ActionIf(SceneLoader.Get<PointCloudStarter>().mesh_config != null, delegate
                    {
                        // Checked again when run, since the cloud may have been unloaded after the
                        // menu was built.
                        var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
                        if (mesh_config != null)
                            mesh_config.ShowAllPoints();
                    })) };
        }
    }
}
