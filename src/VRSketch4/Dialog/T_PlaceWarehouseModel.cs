using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /* Started from the warehouse or components page with the chosen model: the controller shows where
     * it goes; releasing the trigger asks SketchUp to insert the model there.
     */
    public class T_PlaceWarehouseModel : ToolBase
    {
        public O_Pointer placeModelPointer;

        internal WarehouseData.WarehouseModel mdl;
        internal System.Action reenable;

        KApplyGeometry apply_place_model;
        Vector3d last_position;

        [System.Serializable]
        public class KPlaceModel
        {
            public string cmd = "edit_place_model";
            public string source;       // "warehouse", "private" or "component"
            public string id;
            public double[] position;
        }

        void Awake()        // the settings dialog's tool: not among the tool box's tools that InitializeAfterLoading sets up
        {
            apply_place_model = KApplyGeometry.Prebuild("Place Model", placeModelPointer != null ? placeModelPointer.gameObject : null);
        }

        public override bool EnableMenuButton()
        {
            return false;
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new System.Exception("should not be used");
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            last_position = GetPos(follow_ctrl);
            OverlayPointer(last_position, GetRot(follow_ctrl), placeModelPointer);
            string size = mdl.model_size > 0 ? "\n(" + GetModelSizeHint(mdl.model_size) + ")" : "";
            CustomHint(follow_ctrl, "place '" + mdl.name + "'" + size);
        }

        protected override void HandleCancel()
        {
            reenable?.Invoke();
        }

        protected override void HandleAccept()
        {
            HandleCancel();
            ExecuteOp.ExecuteOperations(new List<object>
            {
                new KPlaceModel { source = mdl.source, id = mdl.id, position = KApplyGeometry.Vec3a(last_position) },
                apply_place_model,
            });
        }

        // "850 bytes", "12 KB", "3.4 MB"
        public static string GetModelSizeHint(long size)
        {
            if (size < 1024)
                return size + " bytes";
            if (size < 1024 * 1024)
                return (size / 1024) + " KB";
            return (size / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
        }
    }
}
