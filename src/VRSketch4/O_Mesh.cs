using UnityEngine;

namespace VRSketch4
{
    // A mesh that a tool builds each frame (edges, faces...), in the Model's coordinates
    public class O_Mesh : Overlay
    {
        Material[] prefab_materials;

        // a new mesh drawn with 'mat' (null: the prefab's material); 'mat2', if any, is a second pass
        public Mesh NewMesh(Material mat, Material mat2 = null)
        {
            var rend = EnsureRenderer();
            if (prefab_materials == null)
                prefab_materials = rend.sharedMaterials;
            rend.sharedMaterials = mat == null ? prefab_materials : mat2 == null ? new[] { mat } : new[] { mat, mat2 };
            // a new one each time: the blinking copy of the overlay may still show the previous one
            var mesh = new Mesh { name = name };
            EnsureFilter().sharedMesh = mesh;
            return mesh;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(transform, ser);
            SerializeMesh(ser, EnsureFilter().sharedMesh, EnsureRenderer().sharedMaterials);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = Vector3.one;     // the vertices are in the Model's coordinates
            EnsureFilter().sharedMesh = DeserializeMesh(deser, out var mats);
            EnsureRenderer().sharedMaterials = mats;
        }
    }
}
