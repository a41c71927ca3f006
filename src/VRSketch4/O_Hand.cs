/*
 * Drives a skinned hand model for a remote player. The mesh and bone layout are parsed once per
 * side from a binary asset into a static cache that every hand of that side shares. Each enabled
 * hand builds its own bone transforms from that cache, and the first hand enabled fixes the shared
 * bind poses. Packed bone rotations read from incoming data set per-bone targets. The base class's
 * per-frame interpolation then calls UpdateHandPoses to blend each bone toward its target.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_Hand : O_HeadSetAndController
    {
        public bool isRightHand;
        public TextAsset rightHandShape;

        /// <summary>
        /// Index 0 holds the left hand and index 1 the right; being static, all instances of a side
        /// share one mesh and one bone list.
        /// </summary>
        private static HandShape[] _hand_shapes = new HandShape[2];

        private Transform[] tr_bones;

        /// <summary>
        /// UpdateHandPoses lerps each bone from q_sources to q_targets and records the result in
        /// q_currents, which becomes the next source when new targets arrive.
        /// </summary>
        private Quaternion[] q_sources;
        private Quaternion[] q_currents;
        private Quaternion[] q_targets;


        private class HandShape
        {
            public struct Bone
            {
                public int bone_id;
                public int parent_id;
                public Vector3 position;
                public Quaternion rotation;
            }

            public readonly Mesh mesh;
            public readonly Bone[] bones;
            /// <summary>
            /// Set once bind poses are written to the shared mesh, so later instances of the same
            /// side skip recomputing them.
            /// </summary>
            public bool bindposes_applied;

            public HandShape(Mesh mesh, Bone[] bones)
            {
                this.mesh = mesh;
                this.bones = bones;
            }
        }

        private HandShape GetHandShape()
        {
            int hand_index = isRightHand ? 1 : 0;

            // For the left hand this negates all three components of the vector; right-hand data
            // passes through unchanged.
            Vector3 tl(Vector3 v)
            {
                // correct handedness so that things look correct on the local display
                if (hand_index == 0)
                    v = -v;        // see note below
                return v;
            }

            if (_hand_shapes[hand_index] == null)
            {
                Mesh mesh = new Mesh();

                // The asset is read strictly in sequence: vertex and index counts, positions,
                // texture coordinates (skipped), triangle indices, normals, four bone weights per
                // vertex, then the bone list.
                var b = new BinaryUnbuilder(rightHandShape.bytes);
                int num_vertices = b.NextInt();
                int num_triangles = b.NextInt();

                Vector3[] m_vertices = new Vector3[num_vertices];
                for (int i = 0; i < num_vertices; i++)
                {
                    Vector3 p = b.NextVector3();

                    /* notes about the handedness of the hands
                     * first, note that our hand model is right-handed (the palm
                     * points towards +z; the fingers end towards +x; the wrist ends
                     * towards -y)
                     * however, the hand is displayed by using the coordinates with
                     * no change, like the rest of the objects.  It means that with
                     * the changing of handedness (because we're a mirror), the hand
                     * will look left-handed (palm towards -z).  We need to compensate 
                     * for that by using -x for the left hand
                     * But I have no idea whether that's correct, or whether this
                     * left handedness of this hand is intended.
                     * */

                    m_vertices[i] = tl(p);
                }
                mesh.vertices = m_vertices;

                // Two 4-byte values per vertex are skipped without being read.
                b.Position += 2 * 4 * num_vertices;     // skip texture coordinates

                var m_triangles = new int[num_triangles];
                for (int i = 0; i < num_triangles; i++)
                    m_triangles[i] = b.NextUShort();

                if (hand_index == 0)        // left hand: unswap triangles in python;
                {                           // here, make them correctly left-handed
                    // Swaps the second and third index of each triangle to reverse its winding
                    // after the left hand's mirroring, e.g. (0,1,2) becomes (0,2,1).
                    for (int i = 2; i < num_triangles; i += 3)
                    {
                        int tmp = m_triangles[i - 1];
                        m_triangles[i - 1] = m_triangles[i];
                        m_triangles[i] = tmp;
                    }
                }
                mesh.triangles = m_triangles;

                // The position array is reused for normals, stored as signed shorts in units of
                // 1/16384, so 16384 becomes 1.0.
                for (int i = 0; i < num_vertices; i++)
                {
                    int x = b.NextShort(), y = b.NextShort(), z = b.NextShort();
                    m_vertices[i] = tl(new Vector3(x, y, z) / 16384f);
                }
                mesh.normals = m_vertices;

                var m_weights = new BoneWeight[num_vertices];
                for (int i = 0; i < num_vertices; i++)
                {
                    // Each vertex carries four bone index/weight pairs; weights are unsigned
                    // shorts where 32768 maps to 1.0, so 16384 gives 0.5.
                    m_weights[i].boneIndex0 = b.NextShort();
                    m_weights[i].weight0 = b.NextUShort() / 32768f;
                    m_weights[i].boneIndex1 = b.NextShort();
                    m_weights[i].weight1 = b.NextUShort() / 32768f;
                    m_weights[i].boneIndex2 = b.NextShort();
                    m_weights[i].weight2 = b.NextUShort() / 32768f;
                    m_weights[i].boneIndex3 = b.NextShort();
                    m_weights[i].weight3 = b.NextUShort() / 32768f;
                }
                mesh.boneWeights = m_weights;

                // Per bone: a short id, a short parent index, a position mirrored like the
                // vertices, and Euler angles in degrees.
                int num_bones = b.NextInt();
                UnityEngine.Debug.Assert(num_bones >= 0 && num_bones < 32768);
                var m_bones = new HandShape.Bone[num_bones];
                for (int i = 0; i < num_bones; i++)
                {
                    m_bones[i].bone_id = b.NextShort();
                    m_bones[i].parent_id = b.NextShort();
                    m_bones[i].position = tl(b.NextVector3());
                    m_bones[i].rotation = Quaternion.Euler(b.NextVector3());
                }

                mesh.UploadMeshData(true);

                _hand_shapes[hand_index] = new HandShape(mesh, m_bones);
            }
            return _hand_shapes[hand_index];
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            HandShape hand_shape = GetHandShape();

            var smr = GetComponentInChildren<SkinnedMeshRenderer>();
            smr.sharedMesh = hand_shape.mesh;
            // Bone GameObjects belong to this instance; they are created on every enable and
            // destroyed in OnDisable.
            tr_bones = new Transform[hand_shape.bones.Length];

            for (int i = 0; i < hand_shape.bones.Length; i++)
                tr_bones[i] = new GameObject("bone").transform;

            for (int i = 0; i < hand_shape.bones.Length; i++)
            {
                int pid = hand_shape.bones[i].parent_id;
                // Parents are linked only after all bones exist, so a parent may come later in the
                // list; an out-of-range id such as -1 attaches the bone directly under the hand.
                if (pid >= 0 && pid < hand_shape.bones.Length)
                    tr_bones[i].parent = tr_bones[pid];
                else
                    tr_bones[i].parent = this.transform;
            }

            if (q_sources == null)
                q_sources = new Quaternion[hand_shape.bones.Length];
            if (q_currents == null)
                q_currents = new Quaternion[hand_shape.bones.Length];
            if (q_targets == null)
                q_targets = new Quaternion[hand_shape.bones.Length];

            // Puts every bone in its rest pose with source, current and target equal, so nothing
            // blends until rotation data arrives.
            for (int i = 0; i < hand_shape.bones.Length; i++)
            {
                Quaternion rot = hand_shape.bones[i].rotation;
                tr_bones[i].localPosition = hand_shape.bones[i].position;
                tr_bones[i].localRotation = rot;
                tr_bones[i].localScale = Vector3.one;
                q_sources[i] = rot;
                q_currents[i] = rot;
                q_targets[i] = rot;
            }

            if (!hand_shape.bindposes_applied)
            {
                // Bind pose i is the bone's world-to-local matrix times the hand's local-to-world
                // matrix, mapping hand-local vertices into that bone's rest space; computed from
                // this instance's placement and then reused by every hand of the side.
                var bindposes = new Matrix4x4[hand_shape.bones.Length];
                Matrix4x4 transform_mat = this.transform.localToWorldMatrix;
                for (int i = 0; i < hand_shape.bones.Length; i++)
                    bindposes[i] = tr_bones[i].worldToLocalMatrix * transform_mat;
                hand_shape.mesh.bindposes = bindposes;
                hand_shape.bindposes_applied = true;
            }

            smr.bones = tr_bones;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (tr_bones != null)
            {
                foreach (Transform t in tr_bones)
                    if (t && t.gameObject)
                        Destroy(t.gameObject);
                tr_bones = null;
            }
        }

        /// <summary>
        /// Reads one float scale factor, then one packed rotation word per bone, but only if the
        /// message holds at least one word per bone plus one; otherwise bone targets stay
        /// unchanged.
        /// </summary>
        public void UpdateHandFromCloud(Vector3 p, Quaternion q, Vector3 scale, Color player_color, BinaryUnbuilder b, int num_words)
        {
            float scale_power = b.NextFloat();

            // The do/while(false) only gives a block to break out of; the position update below
            // always runs.
            do
            {
                if (tr_bones == null || num_words < 1 + tr_bones.Length)
                    break;

                for (int i = 0; i < tr_bones.Length; i++)
                {
                    int word = b.NextInt();
                    // Each word packs three 10-bit angles: x in bits 20-29, y in bits 10-19, z in
                    // bits 0-9, each step being 360/1024 degrees, so a field of 256 gives 90
                    // degrees.
                    int x = (word >> 20) & 1023;
                    int y = (word >> 10) & 1023;
                    int z = (word >> 0) & 1023;
                    Quaternion qrot = Quaternion.Euler(x * (360f / 1024f),
                                                    y * (360f / 1024f),
                                                    z * (360f / 1024f));

                    q_targets[i] = qrot;
                    // The new blend starts from the rotation currently shown, so a packet arriving
                    // mid-blend causes no jump.
                    q_sources[i] = q_currents[i];
                }
            } while (false);

            UpdateFromCloud(p, q, scale * scale_power, player_color, 0f);
        }

        protected override void UpdateHandPoses(float fraction_time)
        {
            if (tr_bones == null)
                return;

            Quaternion root_transform_rotation = this.transform.rotation;
            for (int i = 0; i < tr_bones.Length; i++)
            {
                // Quaternion.Lerp clamps fraction_time to 0..1, so once the blend passes its end
                // each bone holds its target.
                Quaternion q = Quaternion.Lerp(q_sources[i], q_targets[i], fraction_time);
                q_currents[i] = q;

                // Bone rotations are set in world space, composed with the hand root's current
                // rotation, so they stay relative to the hand.
                tr_bones[i].rotation = root_transform_rotation * q;
            }
        }
    }
}
