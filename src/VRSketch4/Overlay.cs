using UnityEngine;

namespace VRSketch4
{
    /* Base of the things that tools draw: pointers, meshes, text hints...  They live in an OverlayList,
     * under the Model.  Each overlay prefab has its own 'overlay_id', so that its state can be sent to
     * the other players and to .vrvideo files (SerializeVRTools) and shown there by a copy of the same
     * prefab: SerializeOverlayWithId() writes the id, then SerializeOverlay() the state, which
     * DeserializeOverlay() reads back on the copy.  Positions are in the Model's coordinates.
     */
    public class Overlay : MonoBehaviour
    {
        public int overlay_id;
        internal bool overlay_for_removal;      // drawn for something that the tool deletes

        public static void SerializeOverlayAt(Transform tr, ISerialization ser)
        {
            Transform model_tr = SceneLoader.Get<Model>().transform;
            // Position and rotation are stored in the Model's frame, while scale is not stored;
            // DeserializeOverlay takes scale as a parameter instead.
            ser.Add(model_tr.InverseTransformPoint(tr.position));
            ser.Add(Quaternion.Inverse(model_tr.rotation) * tr.rotation);
        }

        // the scale of 'tr' relative to the Model
        protected static Vector3 ModelScale(Transform tr)
        {
            // Assumes the Model is scaled evenly, since only its y scale is used. With a
            // lossyScale of (2,2,2) under a Model of 0.5 this gives (4,4,4).
            return tr.lossyScale / SceneLoader.Get<Model>().transform.lossyScale.y;
        }

        public void SerializeOverlayWithId(ISerialization ser)
        {
            // The id goes first so that the reader can pick the matching prefab before handing the
            // rest to its DeserializeOverlay.
            ser.Add(overlay_id);
            SerializeOverlay(ser);
        }

        internal virtual void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(transform, ser);
        }

        // 'scale': the prefab's scale, divided by the scale of the sender's Model
        internal virtual void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            // Must read exactly what SerializeOverlay wrote, in the same order. Any override has
            // to change both sides together.
            transform.localPosition = deser.NextVector3();
            transform.localRotation = deser.NextQuaternion();
            transform.localScale = scale;
        }

        /* Leaves a copy in 'ovs', drawn with the blinking materials of 'eop', until SketchUp has done the
         * edit.  Pointers and text hints follow the controllers: they are not copied.
         */
        internal virtual void DuplicateToBlinkAfterAccept(OverlayList ovs, ExecuteOp eop)
        {
            if (this is O_Pointer || this is O_TextHint)
                return;
            var copy = ovs.NextOverlay(this);
            foreach (var filter in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                var rend = filter.GetComponent<Renderer>();
                Mesh mesh = filter.sharedMesh;
                if (rend == null || mesh == null)
                    continue;
                // Each submesh gets one blink material, chosen by its topology (as mapped by
                // BlinkTopology), so line and point submeshes get a matching material.
                var mats = new Material[mesh.subMeshCount];
                for (int i = 0; i < mats.Length; i++)
                    mats[i] = eop.GetBlinkMat(BlinkTopology(mesh.GetTopology(i)), overlay_for_removal);
                rend.sharedMaterials = mats;
            }
        }

        protected virtual MeshTopology BlinkTopology(MeshTopology topology)
        {
            return topology;
        }

        /* A mesh and its materials as floats: the materials (a material drawn as a second pass over the
         * last submesh comes after the others), the vertices, then each submesh's topology and indices.
         */
        protected static void SerializeMesh(ISerialization ser, Mesh mesh, Material[] mats)
        {
            ser.Add(mats.Length);
            foreach (var mat in mats)
                ser.AddPlainOrSilhouetteMat(mat);
            // A null mesh is written as zero vertices and zero submeshes, so the reader still
            // finds every count it expects.
            var vertices = mesh != null ? mesh.vertices : new Vector3[0];
            ser.Add(vertices.Length);
            foreach (var v in vertices)
                ser.Add(v);
            int submeshes = mesh != null ? mesh.subMeshCount : 0;
            ser.Add(submeshes);
            for (int s = 0; s < submeshes; s++)
            {
                var indices = mesh.GetIndices(s);
                ser.Add((int)mesh.GetTopology(s));
                ser.Add(indices.Length);
                foreach (int i in indices)
                    ser.Add(i);
            }
        }

        protected static Mesh DeserializeMesh(IDeserialization deser, out Material[] mats)
        {
            // Reads the counts and values in the same order SerializeMesh writes them.
            mats = new Material[deser.NextInt()];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = deser.NextPlainOrSilhouetteMat();
            var vertices = new Vector3[deser.NextInt()];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = deser.NextVector3();
            var mesh = new Mesh { vertices = vertices };
            int submeshes = deser.NextInt();
            // Keeps at least one submesh, even when zero were written.
            mesh.subMeshCount = System.Math.Max(submeshes, 1);
            for (int s = 0; s < submeshes; s++)
            {
                var topology = (MeshTopology)deser.NextInt();
                var indices = new int[deser.NextInt()];
                for (int i = 0; i < indices.Length; i++)
                    indices[i] = deser.NextInt();
                mesh.SetIndices(indices, topology, s);
            }
            return mesh;
        }

        // the MeshFilter and MeshRenderer of this object, added if the prefab has none
        protected MeshFilter EnsureFilter()
        {
            var filter = GetComponent<MeshFilter>();
            // Returns the existing component when there is one, so calling this again never adds a
            // second.
            return filter != null ? filter : gameObject.AddComponent<MeshFilter>();
        }

        protected MeshRenderer EnsureRenderer()
        {
            var renderer = GetComponent<MeshRenderer>();
            return renderer != null ? renderer : gameObject.AddComponent<MeshRenderer>();
        }
    }
}
