using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4;

// The model's geometry, in batched meshes.  Each face side or edge of the model is a "geometry"
// with an id, made by PrepareGeometry*() and filled by the caller through the builder's lists
// (indices are local to the geometry).  This is done by the geometry thread, under the Geometry
// lock, as are the visibility changes and removals; Flush() publishes the changed batches.  The
// main thread (Update or CallRegularUpdate) then puts each batch, i.e. the geometries of one
// material, visibility and shadow mode, in the mesh of a child object: submesh 0 holds the
// triangles, submesh 1 the edges ("stems") as lines.  Hidden geometries are kept, in no mesh.
// A batch's object is a copy of 'batchPrefab' (an O_Geometry, so that recordings carry the mesh).
public class LargeSketch : MonoBehaviour
{
    /// <summary>
    /// Hidden geometries are kept with their data but built into no mesh.
    /// </summary>
    public enum Visibility { Regular, Alternate, Hidden }

    // Components on a batch's object that must know when its mesh is changed.
    public interface IMeshModified
    {
        void Modified();
    }

    public struct GeometryBuilder
    {
        public int id;
        public List<Vector3> positions, normals, uvs;
        public List<int> triangles, stems;
    }

    public struct StemGeometryBuilder
    {
        public int id;
        public List<Vector3> positions;
        public List<int> stems;
    }

    public O_Geometry batchPrefab;        // null: plain objects
    public Material alternateMaterial;    // faces of Alternate visibility; null: their own material
    [SerializeField] Material stem_material, stem_alternate_material;

    // null: the edges are not shown
    public Material stemMaterial
    {
        get => stem_material;
        set { stem_material = value; ApplyMaterials(); }
    }
    public Material stemAlternateMaterial
    {
        get => stem_alternate_material;
        set { stem_alternate_material = value; ApplyMaterials(); }
    }

    // a batch: the geometries of one material (null: edges only), visibility and shadow mode
    struct Key : IEquatable<Key>
    {
        internal SourceMaterial srcmat;
        internal Visibility visibility;
        internal bool cast_shadows;

        /// <summary>
        /// The material is compared by reference, so two SourceMaterials that look alike make two
        /// batches.
        /// </summary>
        public bool Equals(Key o) =>
            ReferenceEquals(srcmat, o.srcmat) && visibility == o.visibility && cast_shadows == o.cast_shadows;
        public override bool Equals(object o) => o is Key k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(srcmat, visibility, cast_shadows);
    }

    class Geom
    {
        internal Key key;
        internal List<Vector3> positions, normals, uvs;
        internal List<int> triangles, stems;

        /// <summary>
        /// The lists are copied, so that the copy does not change with the lists that the caller's
        /// builder still holds.
        /// </summary>
        internal Geom Copy()
        {
            return new Geom
            {
                key = key,
                positions = new List<Vector3>(positions),
                normals = new List<Vector3>(normals),
                uvs = new List<Vector3>(uvs),
                triangles = new List<int>(triangles),
                stems = new List<int>(stems),
            };
        }
    }

    class BatchData
    {
        internal Key key;
        internal List<Vector3> positions = new List<Vector3>(), normals = new List<Vector3>(), uvs = new List<Vector3>();
        internal List<int> triangles = new List<int>(), stems = new List<int>();
        internal Bounds bounds;
    }

    // shared with the geometry thread, under 'sync'
    readonly object sync = new object();
    readonly Dictionary<int, Geom> geoms = new Dictionary<int, Geom>();
    readonly Dictionary<Key, SortedSet<int>> batches = new Dictionary<Key, SortedSet<int>>();
    readonly HashSet<Key> dirty = new HashSet<Key>();
    readonly Dictionary<Key, Bounds> flushed_bounds = new Dictionary<Key, Bounds>();
    readonly List<BatchData> pending = new List<BatchData>();
    readonly List<Action> pending_callbacks = new List<Action>();
    bool materials_invalid;
    /// <summary>
    /// Ids are never reused, not even after a removal.
    /// </summary>
    int next_id = 1;    // 0 means "no geometry" to the callers

    // main thread only
    readonly Dictionary<Key, MeshFilter> batch_objects = new Dictionary<Key, MeshFilter>();

    int AddGeom(Geom g)
    {
        lock (sync)
        {
            int id = next_id++;
            geoms[id] = g;
            Join(id, g);
            return id;
        }
    }

    /// <summary>
    /// A SortedSet keeps each batch in id order, so the vertices of a batch always come in the same
    /// order.
    /// </summary>
    void Join(int id, Geom g)
    {
        if (!batches.TryGetValue(g.key, out var ids))
            batches[g.key] = ids = new SortedSet<int>();
        ids.Add(id);
        dirty.Add(g.key);
    }

    /// <summary>
    /// An empty set is kept until Flush, so that the batch is flushed once more, empty, and its
    /// object goes.
    /// </summary>
    void Leave(int id, Geom g)
    {
        if (batches.TryGetValue(g.key, out var ids))
            ids.Remove(id);
        dirty.Add(g.key);
    }

    public GeometryBuilder PrepareGeometry(SourceMaterial srcmat, bool cast_shadows, Visibility visibility)
    {
        var g = new Geom
        {
            key = new Key { srcmat = srcmat, visibility = visibility, cast_shadows = cast_shadows },
            positions = new List<Vector3>(), normals = new List<Vector3>(), uvs = new List<Vector3>(),
            triangles = new List<int>(), stems = new List<int>(),
        };
        // These are the geometry's own lists: the caller fills them after the id exists, and only
        // the next Flush reads them.
        return new GeometryBuilder
        {
            id = AddGeom(g),
            positions = g.positions, normals = g.normals, uvs = g.uvs,
            triangles = g.triangles, stems = g.stems,
        };
    }

    public StemGeometryBuilder PrepareGeometryForStems(Visibility visibility)
    {
        var g = new Geom
        {
            key = new Key { visibility = visibility },
            positions = new List<Vector3>(), normals = new List<Vector3>(), uvs = new List<Vector3>(),
            triangles = new List<int>(), stems = new List<int>(),
        };
        // An edges-only geometry has no material and casts no shadow; BuildBatch fills its empty
        // normals and uvs with zeros.
        return new StemGeometryBuilder { id = AddGeom(g), positions = g.positions, stems = g.stems };
    }

    public Visibility GetGeometryVisibility(int id)
    {
        lock (sync)
            return geoms.TryGetValue(id, out var g) ? g.key.visibility : Visibility.Hidden;
    }

    public void ChangeGeometryVisibility(int id, Visibility visibility)
    {
        lock (sync)
        {
            // The same visibility again marks nothing dirty.
            if (!geoms.TryGetValue(id, out var g) || g.key.visibility == visibility)
                return;
            // Leave must come before the change, since the key finds the old batch; 'key' is a
            // field of the Geom, so the change is stored.
            Leave(id, g);
            g.key.visibility = visibility;
            Join(id, g);
        }
    }

    public void RemoveGeometry(int id)
    {
        lock (sync)
        {
            // Removing an unknown id does nothing.
            if (geoms.Remove(id, out var g))
                Leave(id, g);
        }
    }

    // Publishes the batches changed since the last Flush; the main thread shows them at its next
    // update, then calls 'on_flushed' if not null.
    public void Flush(Action on_flushed)
    {
        lock (sync)
        {
            foreach (var key in dirty)
            {
                batches.TryGetValue(key, out var ids);
                // A Hidden batch is built empty, so its object is removed while its geometries
                // stay.
                var data = BuildBatch(key.visibility == Visibility.Hidden || ids == null ? Enumerable.Empty<int>() : ids);
                data.key = key;
                if (ids != null && ids.Count == 0)
                    batches.Remove(key);
                if (data.positions.Count == 0)
                    flushed_bounds.Remove(key);
                else
                    flushed_bounds[key] = data.bounds;
                // Only the latest data of a batch waits; older data not yet shown is replaced.
                pending.RemoveAll(d => d.key.Equals(key));
                pending.Add(data);
            }
            dirty.Clear();
            // The callback is queued after the data, and CallRegularUpdate runs it after the data
            // is applied.
            if (on_flushed != null)
                pending_callbacks.Add(on_flushed);
        }
    }

    // Concatenates the geometries; indices out of their geometry are dropped.
    BatchData BuildBatch(IEnumerable<int> ids)
    {
        var data = new BatchData();
        var bbox = new BVH.BBoxBuilder();
        foreach (int id in ids)
        {
            if (!geoms.TryGetValue(id, out var g))
                continue;
            // The indices are moved by the vertices already there: with 100 positions in the
            // batch, a triangle 0 1 2 becomes 100 101 102.
            int start = data.positions.Count, n = g.positions.Count;
            data.positions.AddRange(g.positions);
            for (int i = 0; i < n; i++)
            {
                // Missing normals and uvs become zeros, so that every list has the same count as
                // the positions.
                data.normals.Add(i < g.normals.Count ? g.normals[i] : Vector3.zero);
                data.uvs.Add(i < g.uvs.Count ? g.uvs[i] : Vector3.zero);
                bbox.Add(g.positions[i]);
            }
            AddIndices(data.triangles, g.triangles, 3, start, n);
            AddIndices(data.stems, g.stems, 2, start, n);
        }
        if (data.positions.Count > 0)
            data.bounds = bbox.GetBBox();
        return data;
    }

    static void AddIndices(List<int> result, List<int> indices, int group, int start, int n)
    {
        // A last group that is incomplete is ignored; a group with any index out of 0..n-1 is
        // dropped whole: with n = 4, the triangle 0 1 4 goes.
        for (int i = 0; i + group <= indices.Count; i += group)
        {
            bool ok = true;
            for (int j = 0; j < group; j++)
                ok &= indices[i + j] >= 0 && indices[i + j] < n;
            if (ok)
                for (int j = 0; j < group; j++)
                    result.Add(start + indices[i + j]);
        }
    }

    // The bounds of what is shown (not Hidden), as of the last Flush, in local coordinates.
    public bool TryGetLocalBounds(out Bounds bounds)
    {
        return TryGetBounds(false, out bounds);
    }

    internal bool TryGetShadowCasterBounds(out Bounds bounds)
    {
        return TryGetBounds(true, out bounds);
    }

    bool TryGetBounds(bool casters_only, out Bounds bounds)
    {
        // Only flushed batches with vertices are in flushed_bounds; false means that nothing is
        // shown.
        var builder = new BoundsBuilder();
        bool any = false;
        lock (sync)
        {
            foreach (var kv in flushed_bounds)
                if (!casters_only || kv.Key.cast_shadows)
                {
                    builder.Add(kv.Value.min);
                    builder.Add(kv.Value.max);
                    any = true;
                }
        }
        bounds = builder.GetBounds();
        return any;
    }

    public void InvalidateBuildMaterials()
    {
        lock (sync)
            materials_invalid = true;
    }

    // Shows now what was flushed.
    public void CallRegularUpdate()
    {
        BatchData[] todo;
        Action[] callbacks;
        bool remat;
        // The work is taken under the lock and applied outside it, so that the geometry thread is
        // not held up by the mesh uploads.
        lock (sync)
        {
            todo = pending.ToArray();
            pending.Clear();
            callbacks = pending_callbacks.ToArray();
            pending_callbacks.Clear();
            remat = materials_invalid;
            materials_invalid = false;
        }
        foreach (var data in todo)
            ApplyBatch(data);
        // This is applied after the batches, so the objects created just before get the new
        // materials too.
        if (remat)
            ApplyMaterials();
        foreach (var callback in callbacks)
            callback();
    }

    void Update()
    {
        CallRegularUpdate();
    }

    void ApplyBatch(BatchData data)
    {
        batch_objects.TryGetValue(data.key, out MeshFilter mf);
        // The mesh belongs to this object and is destroyed with it; destroying the GameObject
        // alone would leave the mesh behind.
        if (data.positions.Count == 0)
        {
            if (mf)
            {
                Destroy(mf.sharedMesh);
                Destroy(mf.gameObject);
            }
            batch_objects.Remove(data.key);
            return;
        }
        if (!mf)
        {
            var go = batchPrefab != null ? Instantiate(batchPrefab, transform).gameObject : new GameObject("batch");
            go.name = "batch " + (data.key.srcmat?.name ?? "edges") + " " + data.key.visibility;
            go.transform.SetParent(transform, false);
            Model.SetNoTransform(go.transform);
            mf = go.GetComponent<MeshFilter>();
            if (mf == null)
                mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = new Mesh { name = go.name };
            var renderer = go.GetComponent<MeshRenderer>();
            if (renderer == null)
                renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = BatchMaterials(data.key);
            batch_objects[data.key] = mf;
        }
        Mesh mesh = mf.sharedMesh;
        // Clear comes before the new vertices, so that the old indices never refer past a shorter
        // vertex list.
        mesh.Clear();
        mesh.SetVerticesAndIndexFormat(data.positions);
        mesh.SetNormals(data.normals);
        mesh.SetUVs(0, data.uvs);
        // Submesh 1 must exist before its lines are set.
        mesh.subMeshCount = 2;
        // The bounds come from the Flush, so they are not computed again.
        mesh.SetTriangles(data.triangles, 0, calculateBounds: false);
        mesh.SetIndices(data.stems, MeshTopology.Lines, 1, calculateBounds: false);
        mesh.bounds = data.bounds;
        foreach (var listener in mf.GetComponents<IMeshModified>())
            listener.Modified();
    }

    Material[] BatchMaterials(Key key)
    {
        bool alternate = key.visibility == Visibility.Alternate;
        // An edges-only batch has no face material; its submesh 0 is empty.
        Material face = key.srcmat == null ? null :
                        alternate && alternateMaterial != null ? alternateMaterial : key.srcmat.material;
        // A null edge material leaves the edges undrawn.
        return new[] { face, alternate ? stem_alternate_material : stem_material };
    }

    void ApplyMaterials()
    {
        foreach (var kv in batch_objects)
            if (kv.Value)
                kv.Value.GetComponent<MeshRenderer>().sharedMaterials = BatchMaterials(kv.Key);
    }

    // A new mesh with the triangles of these geometries, whatever their visibility.
    public Mesh ExtractMesh(List<int> ids)
    {
        BatchData data;
        // Visibility does not matter here, and the edges are not included.
        lock (sync)
            data = BuildBatch(ids);
        var mesh = new Mesh { name = "extracted" };
        mesh.SetVerticesAndIndexFormat(data.positions);
        mesh.SetNormals(data.normals);
        mesh.SetUVs(0, data.uvs);
        mesh.SetTriangles(data.triangles, 0);
        return mesh;
    }

    // Copies these geometries into 'target' (a LargeSketch of its own, e.g. to animate them) and
    // shows them there at once.  Main thread.
    public void ExtractSketch(LargeSketch target, List<int> ids)
    {
        // The copies are taken under this sketch's lock and added after it is released, so the two
        // locks are never held at once.
        var copies = new List<Geom>();
        lock (sync)
        {
            foreach (int id in ids)
                if (geoms.TryGetValue(id, out var g))
                    copies.Add(g.Copy());
        }
        foreach (var copy in copies)
            target.AddGeom(copy);
        // The materials are set before the Flush, so the new batch objects get them when they are
        // created.
        target.batchPrefab = batchPrefab;
        target.alternateMaterial = alternateMaterial;
        target.stem_material = stem_material;
        target.stem_alternate_material = stem_alternate_material;
        target.Flush(null);
        target.CallRegularUpdate();
    }

    void OnDestroy()
    {
        // The objects are children and go with this one; the meshes made for them would not.
        foreach (var mf in batch_objects.Values)
            if (mf)
                Destroy(mf.sharedMesh);
    }
}
