using UnityEngine;

namespace VRSketch4
{
    // A thick edge: the prefab is a cylinder like Unity's (height 2 along y, diameter 1), stretched
    // between two points
    public class O_Cylinder : Overlay
    {
        public Material material { get; private set; }

        public void SetMaterial(Material mat)
        {
            material = mat;
            foreach (var rend in GetComponentsInChildren<Renderer>(true))
                rend.sharedMaterial = mat;
        }

        public void SetPosition(Vector3 p1, Vector3 p2, float thickness)
        {
            AdjustCylinderTransform(transform, p1, p2, thickness, true);
        }

        /* p1 and p2 in the coordinates of tr's parent.  The thickness is in the same units, or, if
           'in_model' (the parent is scaled with the Model), in meters of the world. */
        public static void AdjustCylinderTransform(Transform tr, Vector3 p1, Vector3 p2, float thickness, bool in_model)
        {
            if (in_model && tr.parent != null)
                thickness /= tr.parent.lossyScale.y;
            Vector3 d = p2 - p1;
            tr.localPosition = (p1 + p2) * 0.5f;
            tr.localRotation = d.sqrMagnitude > 0f ? Quaternion.FromToRotation(Vector3.up, d) : Quaternion.identity;
            tr.localScale = new Vector3(thickness, d.magnitude * 0.5f, thickness);
        }

        protected override MeshTopology BlinkTopology(MeshTopology topology)
        {
            return MeshTopology.Lines;      // it stands for an edge
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            ser.Add(ModelScale(transform));
            ser.AddPlainOrSilhouetteMat(material);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            transform.localScale = deser.NextVector3();
            var mat = deser.NextPlainOrSilhouetteMat();
            if (mat != null)
                SetMaterial(mat);
        }
    }
}
