// Plain stand-in for the BA Point Cloud Renderer: the cloud's files as received, and a renderer that draws nothing.
using System.Collections.Generic;
using UnityEngine;

namespace BAPointCloudRenderer.CloudController
{
    // receives the files of one point cloud (sent in pieces by the host) and keeps them
    public class PointCloudReader
    {
        public string CloudPath { get; }
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public PointCloudReader(string cloud_path)
        {
            CloudPath = cloud_path;
        }

        public void GotData(string folder, string file_name, byte[] data)
        {
            lock (files)
                files[folder + "/" + file_name] = data;
        }
    }

    public class PointCloudLoader : MonoBehaviour
    {
        public PointCloudReader cloudReader;
    }

    public class DynamicPointCloudSet : MonoBehaviour
    {
        public uint pointBudget;
        public Camera userCamera;
    }
}

namespace BAPointCloudRenderer.ObjectCreation
{
    // the renderer's settings; it draws nothing, but keeps the boxes whose points are hidden
    public class ComputeBufMeshConfiguration : MonoBehaviour
    {
        public float pointRadius;
        public Camera renderCamera;
        public readonly List<Bounds> hiddenBounds = new List<Bounds>();

        public void HidePointsInBounds(Bounds bounds)
        {
            hiddenBounds.Add(bounds);
        }

        public void ShowAllPoints()
        {
            hiddenBounds.Clear();
        }
    }
}
