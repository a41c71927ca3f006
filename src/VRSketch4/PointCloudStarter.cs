/*
 * Loads and controls a point cloud display placed inside the model. CommandPointCloud replaces any
 * current cloud with one built from the command, and defers itself until a camera exists.
 * CommandPointCloudData hands incoming data to that cloud's reader. mesh_config is non-null
 * exactly while a cloud is displayed.
 */
using UnityEngine;
using BAPointCloudRenderer.CloudController;
using BAPointCloudRenderer.ObjectCreation;

namespace VRSketch4 {
    [CreateAssetMenu(fileName = "PointCloudStarter.asset", menuName = "VRSketch/PointCloudStarter", order = 999)]
    public class PointCloudStarter : ScriptableObject
    {
        public Transform modelPointCloudPrefab;
        public GrayTool pointCloudGrayPrefab;

        internal ComputeBufMeshConfiguration mesh_config { get; private set; }

        public void AddGrayTool(ToolSelectionUI tsel_ui)
        {
            Instantiate(pointCloudGrayPrefab, tsel_ui.transform);
        }

        public bool IsDisplayingPointCloud()
        {
            return mesh_config != null;
        }

        public void CommandPointCloud(QCommand command)
        {
            // Any existing cloud is destroyed first, so a command with an empty name just unloads
            // it.
            if (mesh_config != null)
                Destroy(mesh_config.gameObject);

            mesh_config = null;

            if (string.IsNullOrEmpty(command.name))
                return;      // not a point cloud load command

            // With no camera yet, the same command is retried from a one-shot scene event; by then
            // mesh_config is already null.
            if (BaroqueUI.Baroque.GetAllCameras().Length == 0) {
                SceneLoader.OneShotEvent(() => this.CommandPointCloud(command));
                return;
            }

            Transform tr = Instantiate<Transform>(modelPointCloudPrefab, SceneLoader.Get<Model>().transform);
            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;
            tr.localScale = Vector3.one;

            mesh_config = tr.GetComponent<ComputeBufMeshConfiguration>();
            mesh_config.GetComponent<PointCloudLoader>().cloudReader = new PointCloudReader(command.name);

            // v[0] gives the point budget and v[1] the point radius.
            mesh_config.GetComponent<DynamicPointCloudSet>().pointBudget = (uint)command.v[0];
            mesh_config.pointRadius = (float)command.v[1];

            // The first camera serves as both the point set's camera and the renderer's camera.
            Camera cam = BaroqueUI.Baroque.GetAllCameras()[0];
            mesh_config.GetComponent<DynamicPointCloudSet>().userCamera = cam;
            mesh_config.renderCamera = cam;

            TableauChanger.UpdateTableau(TableauChanger.Tableau.Outside);
        }

        public void CommandPointCloudData(QCommand command)
        {
            // Data arriving while no cloud is loaded is dropped.
            if (mesh_config == null)
                return;

            mesh_config.GetComponent<PointCloudLoader>().cloudReader.GotData(command.names[0], command.names[1], command._rawdata);
        }
    }
}
