using UnityEngine;

namespace VRSketch4
{
    /* A piece of the model's geometry: on the object of a LargeSketch batch (beside its MeshFilter), it
     * lets SerializeVRTools send the mesh once to a .vrvideo recording; the replay shows it with a copy of
     * the O_Geometry prefab (NetworkConn.o_geometry), frozen until the recording says it is gone.
     */
    public class O_Geometry : Overlay, global::LargeSketch.IMeshModified
    {
        object tag;

        // the same object as long as the mesh is not changed
        public object UniqueTag()
        {
            return tag ??= new object();
        }

        void global::LargeSketch.IMeshModified.Modified()
        {
            tag = null;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(transform, ser);
            ser.Add(ModelScale(transform));
            var rend = GetComponent<Renderer>();
            SerializeMesh(ser, GetComponent<MeshFilter>()?.sharedMesh, rend != null ? rend.sharedMaterials : new Material[0]);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = deser.NextVector3();
            EnsureFilter().sharedMesh = DeserializeMesh(deser, out var mats);
            EnsureRenderer().sharedMaterials = mats;
        }
    }
}
