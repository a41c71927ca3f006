using UnityEngine;

namespace VRSketch4
{
    // The base on which the model stands in the warehouse: a plate under the footprint of the
    // model, made from 'basePrefab' when the model's original size is known.  While the model
    // loads, the plate shows 'loadingIndicator' instead of the finished look.
    public class CreateBase : MonoBehaviour
    {
        public GameObject basePrefab;
        public GameObject loadingIndicator;
        public float margin = 0.05f;          // around the footprint, in meters
        public float thickness = 0.02f;       // in meters

        GameObject base_object;
        GameObject[] loading_sketches;
        bool loading;

        public void StartLoadingModel(GameObject[] large_sketches)
        {
            loading_sketches = large_sketches;
            loading = true;
            if (base_object != null)
                Destroy(base_object);
            base_object = null;
            if (loadingIndicator != null)
                loadingIndicator.SetActive(true);
        }

        // 'origin' is the bottom center of the model and 'size' its size, in model coordinates;
        // the model's transform is already the one that fits it into the warehouse.
        public void GotOriginalScale(Vector3 origin, Vector3 size)
        {
            if (base_object != null)
                Destroy(base_object);
            Transform model_tr = SceneLoader.Get<Model>().transform;
            base_object = basePrefab != null ? Instantiate(basePrefab, transform) : new GameObject("Base");
            base_object.name = "Base";
            base_object.transform.SetParent(transform, false);
            Vector3 world_size = Vector3.Scale(size, model_tr.lossyScale);
            base_object.transform.position = model_tr.TransformPoint(origin) + new Vector3(0, -0.5f * thickness, 0);
            base_object.transform.rotation = Quaternion.identity;
            base_object.transform.localScale = new Vector3(world_size.x + 2 * margin, thickness, world_size.z + 2 * margin);
            if (loadingIndicator != null)
                loadingIndicator.transform.position = base_object.transform.position;
        }

        // Loading, and the loading model is still the current one.
        public bool IsLoadingModel()
        {
            return loading && loading_sketches != null && loading_sketches.Length > 0 && loading_sketches[0];
        }

        public void DoneLoadingModel()
        {
            loading = false;
            if (loadingIndicator != null)
                loadingIndicator.SetActive(false);
        }
    }
}
