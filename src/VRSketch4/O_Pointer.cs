using UnityEngine;

namespace VRSketch4
{
    // A pointer or an icon (a prefab with its own meshes), at a point of the Model; it keeps its size in
    // the world whatever the Model's scale.
    public class O_Pointer : Overlay
    {
        Vector3 base_scale;     // the prefab's scale

        public void SetPosition(Vector3 position, Quaternion rotation)
        {
            Transform tr = transform;
            if (base_scale == Vector3.zero)
                base_scale = tr.localScale;
            tr.localPosition = position;
            tr.localRotation = rotation;
            tr.localScale = base_scale / (tr.parent != null ? tr.parent.lossyScale.y : 1f);
        }
    }

    // A pointer whose renderers all take one material (e.g. coloured by the alignment)
    public class O_PointerWithMat : O_Pointer
    {
        public Material material { get; private set; }

        public void SetMaterial(Material mat)
        {
            material = mat;
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
                rend.sharedMaterial = mat;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            ser.AddPlainOrSilhouetteMat(material);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            var mat = deser.NextPlainOrSilhouetteMat();
            if (mat != null)
                SetMaterial(mat);
        }
    }

    // A pointer whose scale is set by its user (e.g. the teleport reticles), and sent with it
    public class O_PointerWithScale : O_Pointer
    {
        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            ser.Add(ModelScale(transform));
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            transform.localScale = deser.NextVector3();
        }
    }
}
