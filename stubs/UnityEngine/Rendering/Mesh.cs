// Plain stand-in for the Unity engine: meshes keep the data set on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Mesh keeps its arrays and one index list per submesh, hands out copies, and recomputes
    /// bounds from the vertices when indices are set.
    /// </summary>
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Vector3[] uvws;    // the full UVs when set as Vector3 (projective texture coordinates)
        List<(int[] idx, MeshTopology topo)> subs = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public int vertexCount => verts.Length;

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = value.ToArray(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value.ToArray(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set { uvs = value.ToArray(); uvws = null; } }
        public void SetVertices(IEnumerable<Vector3> v) => verts = v.ToArray();
        public void SetNormals(IEnumerable<Vector3> v) => norms = v.ToArray();
        /// <summary>
        /// Only channel 0 is stored here; Unity keeps the other UV channels too, which this stub
        /// drops.
        /// </summary>
        public void SetUVs(int channel, IEnumerable<Vector2> v) { if (channel == 0) { uvs = v.ToArray(); uvws = null; } }
        public void SetUVs(int channel, IEnumerable<Vector3> v) { if (channel == 0) { uvws = v.ToArray(); uvs = uvws.Select(w => (Vector2)w).ToArray(); } }
        public void GetUVs(int channel, List<Vector3> result)
        {
            result.Clear();
            if (channel == 0) result.AddRange(uvws ?? uvs.Select(w => (Vector3)w).ToArray());
        }

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count > value) subs.RemoveAt(subs.Count - 1);
                while (subs.Count < value) subs.Add((new int[0], MeshTopology.Triangles));
            }
        }

        public int[] triangles
        {
            get => subs.Where(s => s.topo == MeshTopology.Triangles).SelectMany(s => s.idx).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void SetTriangles(IEnumerable<int> t, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(t, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        /// <summary>
        /// Unity rejects indices outside the vertex range; this stub stores them unchecked.
        /// </summary>
        public void SetIndices(IEnumerable<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = (indices.Select(i => i + baseVertex).ToArray(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])subs[submesh].idx.Clone();
        public int[] GetTriangles(int submesh) => GetIndices(submesh);
        public MeshTopology GetTopology(int submesh) => subs[submesh].topo;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                if (s.topo == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < s.idx.Length; i += 3)
                    {
                        int a = s.idx[i], b = s.idx[i + 1], c = s.idx[i + 2];
                        var f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                        n[a] += f; n[b] += f; n[c] += f;
                    }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>
        /// Does nothing here; in Unity, passing true frees the CPU copy and makes the mesh
        /// unreadable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; uvs = new Vector2[0]; uvws = null;
            subMeshCount = 1; subs[0] = (new int[0], MeshTopology.Triangles);
        }

        internal Mesh Copy()
        {
            return new Mesh { verts = verts, norms = norms, uvs = uvs, uvws = uvws, subs = new List<(int[], MeshTopology)>(subs), indexFormat = indexFormat,
                bounds = bounds, bindposes = bindposes, boneWeights = boneWeights, name = name + " Instance" };
        }
    }
}
