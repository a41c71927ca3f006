using UnityEngine;

namespace VRSketch4
{
    // Shows in VR where the desktop user points with the mouse in SketchUp ("mouse" command):
    // a pointer at the model point, turned along the desktop view direction if given.
    public class MouseReporter : MonoBehaviour
    {
        public GameObject mousePointerPrefab;
        public float pointerSize = 0.05f;    // in meters, whatever the scale of the model

        GameObject pointer;

        public Vector3d? position { get; private set; }

        public void MouseActive(Vector3d[] v)
        {
            if (v == null || v.Length == 0)
            {
                MouseInactive();
                return;
            }
            position = v[0];
            if (pointer == null)
            {
                Transform model_tr = SceneLoader.Get<Model>().transform;
                pointer = mousePointerPrefab != null ? Instantiate(mousePointerPrefab, model_tr)
                                                     : new GameObject("Mouse Pointer");
                pointer.transform.SetParent(model_tr, false);
            }
            pointer.transform.localPosition = (Vector3)v[0];
            if (v.Length > 1 && v[1].sqrMagnitude > 1e-12)
                pointer.transform.localRotation = Quaternion.LookRotation((Vector3)v[1]);
            pointer.SetActive(true);
            KeepSize();
        }

        public void MouseInactive()
        {
            position = null;
            if (pointer != null)
                pointer.SetActive(false);
        }

        void KeepSize()
        {
            float model_scale = pointer.transform.parent.lossyScale.y;
            if (model_scale > 0)
                pointer.transform.localScale = Vector3.one * (pointerSize / model_scale);
        }

        void LateUpdate()
        {
            if (pointer != null && pointer.activeSelf)
                KeepSize();
        }
    }
}
