using System.Collections;
using UnityEngine;
using VRSketch4;

// Variance shadow maps of the model in the sun light: a cascade of square maps around the shadow
// camera, each 'cascadeRatio' times wider than the one before.  SetShadowCameraPosition() places
// the camera (along the light); UpdateShadowsFull() renders every cascade, the enumerator of
// UpdateShadowsIncrementalCascade() one per step.  Nothing is drawn here: each cascade keeps its
// render target and the matrix from world to shadow-map coordinates, with the depth range fitted
// to the model's shadow casters.
public class ShadowVSM : MonoBehaviour
{
    public int resolution = 1024;
    public int cascades = 3;
    public float firstCascadeSize = 3f;    // meters across, at scale 1
    public float cascadeRatio = 4f;

    Vector3 camera_position;
    Quaternion camera_rotation = Quaternion.identity;
    float camera_scale = 1f;

    public RenderTexture[] shadowMaps { get; private set; }
    public Matrix4x4[] worldToShadow { get; private set; }
    public int renderCount { get; private set; }

    public void SetShadowCameraPosition(Vector3 position, Quaternion orientation, float scale)
    {
        camera_position = position;
        camera_rotation = orientation;
        camera_scale = scale;
        transform.SetPositionAndRotation(position, orientation);
    }

    public void UpdateShadowsFull()
    {
        for (int i = 0; i < cascades; i++)
            RenderCascade(i);
    }

    public IEnumerator UpdateShadowsIncrementalCascade()
    {
        for (int i = 0; i < cascades; i++)
        {
            RenderCascade(i);
            yield return null;
        }
    }

    void RenderCascade(int index)
    {
        if (shadowMaps == null || shadowMaps.Length != cascades)
        {
            shadowMaps = new RenderTexture[cascades];
            for (int i = 0; i < cascades; i++)
                shadowMaps[i] = new RenderTexture(resolution, resolution, 16) { name = "VSM cascade " + i };
            worldToShadow = new Matrix4x4[cascades];
        }
        float half = 0.5f * firstCascadeSize * Mathf.Pow(cascadeRatio, index) * camera_scale;
        Matrix4x4 world_to_light = Matrix4x4.TRS(camera_position, camera_rotation, Vector3.one).inverse;

        // depth range: the shadow casters, in light space (the light looks along +z)
        float near = -half, far = half;
        var model = SceneLoader.Get<Model>();
        if (model != null && model.geometry != null)
            foreach (var ls in model.geometry.large_sketches)
            {
                if (!ls.gameObject.activeInHierarchy || !ls.TryGetShadowCasterBounds(out Bounds b))
                    continue;
                Matrix4x4 m = world_to_light * ls.transform.localToWorldMatrix;
                for (int corner = 0; corner < 8; corner++)
                {
                    var p = new Vector3((corner & 1) != 0 ? b.max.x : b.min.x,
                                        (corner & 2) != 0 ? b.max.y : b.min.y,
                                        (corner & 4) != 0 ? b.max.z : b.min.z);
                    float z = m.MultiplyPoint(p).z;
                    near = Mathf.Min(near, z);
                    far = Mathf.Max(far, z);
                }
            }
        // light space to shadow map coordinates in [0, 1]
        var to_map = Matrix4x4.TRS(new Vector3(0.5f, 0.5f, -near / (far - near)), Quaternion.identity,
                                   new Vector3(0.5f / half, 0.5f / half, 1f / (far - near)));
        worldToShadow[index] = to_map * world_to_light;
        renderCount++;
    }
}
