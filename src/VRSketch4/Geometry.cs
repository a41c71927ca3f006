/*
 * Holds the scene's model geometry: component definitions keyed by id, a tree of group geometries
 * rooted at topggeom, a BVH for spatial queries, and the set of LargeSketch renderers. Readers go
 * through ReadAccess or BVHAccess, which are handed out only after entering read locks on
 * _updates_rwlock (and _bvhtree_rwlock for BVH access) and release them in Dispose, so callers
 * wrap them in using blocks. GeomGroup turns a ComponentDefinition's faces and edges into vertex,
 * triangle and stem data inside LargeSketch builders, recursing through subgroups and building UV
 * mappings per face side. The current group selects which geometry counts as active for queries.
 */
using System.Collections.Generic;
using BVH;
using UnityEngine;
using System;
using System.Threading;

namespace VRSketch4
{
    /// <summary>
    /// Central owner of model geometry; the ReadAccess and BVHAccess instances are created once
    /// here and returned again on every lock request.
    /// </summary>
    public class Geometry
    {
        public readonly GeomBkgndThread bkgnd_thread;
        /// <summary>
        /// Ordered renderers; ChangedModelScale hides them from index 0 upward, and UpdateEdgeStyle
        /// reads the first one's materials.
        /// </summary>
        public readonly LargeSketch[] large_sketches;

        public readonly GroupGeometry topggeom;
        readonly BVH.BVH bvh_tree;

        public bool textures_complete = false;
        public bool any_text_note = false;

        /// <summary>
        /// Every registered definition by id; definitions created with a null id are never stored
        /// here.
        /// </summary>
        Dictionary<int, ComponentDefinition> component_definitions;
        /// <summary>
        /// Ids of definitions with always_facing_camera set; Th_SetAlwaysFacingCamera and
        /// Th_RemoveComponentDefinitionId keep it in step with component_definitions.
        /// </summary>
        HashSet<int> component_definitions_always_facing_camera;

        /// <summary>
        /// The group being edited; only _ChangeCurrentGroup changes it, and it starts as topggeom.
        /// </summary>
        GroupGeometry _current_ggeom;
        ReadAccess _read_access;
        BVHAccess _bvh_access;

        /// <summary>
        /// Count of leading entries in large_sketches whose GameObject is currently deactivated.
        /// </summary>
        private int large_sketches_hidden = 0;

        /// <summary>
        /// Static, so the copies made on the first UpdateEdgeStyle call are shared by every
        /// Geometry instance.
        /// </summary>
        private static Material my_stemMaterial;
        private static Material my_stemAlternateMaterial;

        /// <summary>
        /// Both locks allow recursion, so a thread already holding a read lock can take the same
        /// access object again; each enter must be matched by one Dispose.
        /// </summary>
        internal readonly ReaderWriterLockSlim _updates_rwlock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        internal readonly ReaderWriterLockSlim _bvhtree_rwlock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// The dictionary and set must exist before the group definition is built, because
        /// Th_FindComponentDefinitionFromId registers definition 0 as the top-level component.
        /// </summary>
        public Geometry(Model model, LargeSketch[] large_sketches)
        {
            this.large_sketches = large_sketches;

            bvh_tree = new BVH.BVH();
            component_definitions = new Dictionary<int, ComponentDefinition>();
            component_definitions_always_facing_camera = new HashSet<int>();

            GroupDefinition gdef = new GroupDefinition
            {
                group_id = 0,
                cdef = Th_FindComponentDefinitionFromId(0, default(ComponentDefinitionReadyFlag)),
                parent_cdef = null,
                matrix = Matrix4x4d.identity,
                material = model.materials.GetDefaultMaterial(),
            };
            // The top group uses identity placement and the default material, and is marked active
            // because it starts as the current group.
            this.topggeom = new GroupGeometry(this, gdef, Matrix4x4d.identity, model.materials.GetDefaultMaterial());
            this.topggeom.is_active_self = true;

            _current_ggeom = this.topggeom;
            _read_access = new ReadAccess { _geometry = this };
            _bvh_access = new BVHAccess { _geometry = this, _bvh_tree = bvh_tree, read_access = _read_access };
            bkgnd_thread = new GeomBkgndThread(this, bvh_tree);

            // Runs last because it needs large_sketches assigned and applies the current
            // show-edges option to all of them.
            UpdateEdgeStyle();
        }


        /// <summary>
        /// Reader view handed out by WaitReadAccess or TryReadAccess; its Dispose exits the read
        /// lock taken there, so it must be disposed exactly once per acquisition.
        /// </summary>
        public class ReadAccess : IDisposable
        {
            internal Geometry _geometry;
            public GroupGeometry CurrentGroup()
            {
                return _geometry._current_ggeom;
            }
            public ComponentDefinition CurrentCDef()
            {
                return _geometry._current_ggeom.gdef.cdef;
            }
            /// <summary>
            /// Lazily yields only FaceDefinition entries whose entity_id is in ids, in definition
            /// order; edges are skipped and an absent list yields nothing.
            /// </summary>
            public IEnumerable<FaceDefinition> FindCurrentFacesWithIds(HashSet<int> ids)
            {
                ComponentDefinition cdef = CurrentCDef();
                if (cdef.face_edge_definitions != null)
                {
                    foreach (FaceEdgeDefinition fedef in cdef.face_edge_definitions)
                        if ((fedef is FaceDefinition) && ids.Contains(fedef.entity_id))
                            yield return (FaceDefinition)fedef;
                }
            }
            /// <summary>
            /// Returns local bounds of a definition including all nested subgroups, caching the
            /// full result in _bounds and the definition's own faces and edges in
            /// _this_level_bounds. A cached _bounds is returned at once; otherwise own-level bounds
            /// are reused when present, and each subgroup's bounds are computed recursively and
            /// placed by its matrix. When there are neither cached own-level bounds nor
            /// faces/edges, it returns the empty builder result at once, without visiting subgroups
            /// and without caching.
            /// </summary>
            public Bounds ComputeBounds(ComponentDefinition cdef)
            {
                if (cdef._bounds != null)
                    return cdef._bounds.Value;
                BoundsBuilder bbox = new BoundsBuilder();
                if (cdef._this_level_bounds == null)
                {
                    if (cdef.face_edge_definitions == null)
                        return bbox.GetBounds();
                    foreach (FaceEdgeDefinition fedef in cdef.face_edge_definitions)
                        fedef.AddBounds(ref bbox);
                    cdef._this_level_bounds = bbox.GetBounds();
                }
                else
                {
                    bbox.Add(cdef._this_level_bounds.Value);
                }
                if (cdef.subgroups != null)
                {
                    foreach (GroupDefinition gdef in cdef.subgroups.Values)
                    {
                        bbox.Add(new NotAlignedBounds(ComputeBounds(gdef.cdef), gdef.matrix));
                    }
                }
                cdef._bounds = bbox.GetBounds();
                return cdef._bounds.Value;
            }
            /// <summary>
            /// Computes bounds under an extra matrix without caching: subgroup boxes are
            /// transformed as oriented boxes and then axis-aligned, while the definition's own
            /// vertices are transformed point by point, which gives a tighter box than transforming
            /// the cached bounds.
            /// </summary>
            public Bounds GetLocalBoundsTransformed(ComponentDefinition cdef, Matrix4x4 matrix)
            {
                BoundsBuilder bbox = new BoundsBuilder();
                if (cdef.subgroups != null)
                {
                    foreach (GroupDefinition gdef in cdef.subgroups.Values)
                    {
                        Bounds subbox = ComputeBounds(gdef.cdef);
                        bbox.Add(new NotAlignedBounds(subbox, matrix * gdef.matrix).AlignedBounds());
                    }
                }
                if (cdef.face_edge_definitions != null)
                {
                    foreach (var f_or_e in cdef.face_edge_definitions)
                    {
                        foreach (Vector3d p in f_or_e.EnumVertices())
                            bbox.Add(matrix.MultiplyPoint(p));
                    }
                }
                return bbox.GetBounds();
            }
            /// <summary>
            /// Ids still in the set but no longer in component_definitions are skipped.
            /// </summary>
            public IEnumerable<ComponentDefinition> ComponentsAlwaysFacingCamera()
            {
                foreach (int cdef_id in _geometry.component_definitions_always_facing_camera)
                {
                    ComponentDefinition cdef;
                    if (_geometry.component_definitions.TryGetValue(cdef_id, out cdef))
                        yield return cdef;
                }
            }
            public void Dispose()
            {
                _geometry._updates_rwlock.ExitReadLock();
            }

            /// <summary>
            /// Walks from the current group up through parent links to the top, so it reports
            /// whether the id is the current definition or any ancestor of it.
            /// </summary>
            public bool CurrentPathContainsCDefId(int id)
            {
                for (GroupGeometry ggeom = CurrentGroup(); ggeom != null; ggeom = ggeom.parent)
                    if (ggeom.gdef.cdef.cdef_id == id)
                        return true;
                return false;
            }
        }
        /// <summary>
        /// BVH query view; obtained through WaitBVHAccess or TryBVHAccess, which hold both read
        /// locks until Dispose.
        /// </summary>
        public class BVHAccess : IDisposable
        {
            internal Geometry _geometry;
            internal BVH.BVH _bvh_tree;
            public Geometry.ReadAccess read_access;
            public BVH.BVHNodeBase Locate(float distance_max, BVH.BVH.DistanceToNode locator)
            {
                return _bvh_tree.Locate(distance_max, locator);
            }
            public void LocateSelect(BVH.BVH.SelectNode locator)
            {
                _bvh_tree.LocateSelect(locator);
            }
            public void LocateSelect(BVH.BVH.SelectNodeInterruptible locator)
            {
                _bvh_tree.LocateSelect(locator);
            }
            /// <summary>
            /// An empty tree has no BBox, so this returns a default Bounds (zero center and size)
            /// instead of failing.
            /// </summary>
            public Bounds GetBoundsOrZero()
            {
                BBox? bbox = _bvh_tree.GetBounds();
                if (bbox == null)
                    return new Bounds();
                else
                    return bbox.Value;
            }
            /// <summary>
            /// Collects faces and edges of active groups from BVH leaves reached near any of the
            /// given points. Each point gets a box of ±1e-5 on every axis, and one box covers them
            /// all; an inner node is descended only if it touches the overall box and at least one
            /// point box, which cheaply prunes far branches before the per-point checks. Leaves get
            /// no box test here and are kept whenever their group is active; an empty point list
            /// returns an empty list without searching.
            /// </summary>
            public List<FaceEdgeDefinition> AllCurrentFacesAndEdgesNear(List<Vector3d> near_points)
            {
                List<FaceEdgeDefinition> result = new List<FaceEdgeDefinition>();
                if (near_points.Count == 0)
                    return result;

                Vector3 epsilon = 1.0e-5f * Vector3.one;
                BBoxBuilder builder = new BBoxBuilder();
                foreach (var p in near_points)
                    builder.Add(p);
                BBox bbox = builder.GetBBox(epsilon);

                BBox[] bbox_pts = new BBox[near_points.Count];
                for (int i = 0; i < bbox_pts.Length; i++)
                    bbox_pts[i] = new BBox((Vector3)near_points[i] - epsilon, (Vector3)near_points[i] + epsilon);

                LocateSelect(delegate (BVH.BVHNodeBase node_base)
                {
                    if (node_base is AbstractGeometry)
                    {
                        AbstractGeometry geom = (AbstractGeometry)node_base;
                        if (geom.group_geom.is_active_self)
                            result.Add(geom.GetFaceEdgeDefinition());
                        return false;
                    }
                    if (!node_base.bbox.Touches(bbox))
                        return false;
                    for (int i = 0; i < bbox_pts.Length; i++)
                        if (node_base.bbox.Touches(bbox_pts[i]))
                            return true;
                    return false;
                });
                return result;
            }
            /// <summary>
            /// Searches leaves near edge.v1 for a stored edge whose endpoints match the input in
            /// either direction within 1e-5 on Distance2. On a match, edge is overwritten with the
            /// stored SymEdge and true is returned; otherwise edge is left unchanged.
            /// </summary>
            public bool TryFindExactEdge(ref SymEdge edge)
            {
                Vector3d epsilon = Vector3d.one * 1.0e-5;
                BBox bbox = new BBox(edge.v1 - epsilon, edge.v1 + epsilon);
                // A ref parameter cannot be captured by the anonymous delegate, hence this local
                // copy.
                SymEdge input_edge = edge;

                SymEdge? result_edge = null;
                LocateSelect(delegate (BVH.BVHNodeBase node_base)
                {
                    if (node_base is AbstractGeometry)
                    {
                        AbstractGeometry geom = (AbstractGeometry)node_base;
                        if (!geom.group_geom.is_active_self)
                            return false;
                        foreach (SymEdge sym_edge in geom.GetFaceEdgeDefinition().EnumEdges())
                        {
                            if (Vector3d.Distance2(sym_edge.v1, input_edge.v1) < 1e-5 && Vector3d.Distance2(sym_edge.v2, input_edge.v2) < 1e-5 ||
                                Vector3d.Distance2(sym_edge.v1, input_edge.v2) < 1e-5 && Vector3d.Distance2(sym_edge.v2, input_edge.v1) < 1e-5)
                            {
                                result_edge = sym_edge;
                                // The match is kept in result_edge; the delegate answers null
                                // here, a third value distinct from the true/false answers used
                                // for descending.
                                return null;
                            }
                        }
                        return false;
                    }
                    return node_base.bbox.Touches(bbox);
                });
                if (result_edge != null)
                {
                    edge = result_edge.Value;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Releases in the reverse order of WaitBVHAccess and TryBVHAccess, which take the BVH
            /// lock before the updates lock.
            /// </summary>
            public void Dispose()
            {
                _geometry._updates_rwlock.ExitReadLock();
                _geometry._bvhtree_rwlock.ExitReadLock();
            }
        }
        /// <summary>
        /// Get-or-create lookup: an existing definition is returned unchanged and build_flag is
        /// ignored for it. A new one gets the id and build_flag, and is registered only when id is
        /// non-null, so each call with a null id returns a fresh, unregistered definition.
        /// </summary>
        public ComponentDefinition Th_FindComponentDefinitionFromId(int? id, ComponentDefinitionReadyFlag build_flag)
        {
            ComponentDefinition cdef;
            if (id == null || !component_definitions.TryGetValue(id.Value, out cdef))
            {
                cdef = new ComponentDefinition { cdef_id = id, _build_flag = build_flag };
                if (id != null)
                    component_definitions.Add(id.Value, cdef);
            }
            return cdef;
        }
        public IEnumerable<ComponentDefinition> Th_AllComponentDefinitions()
        {
            return component_definitions.Values;
        }
        public void Th_RemoveComponentDefinitionId(int id)
        {
            component_definitions.Remove(id);
            component_definitions_always_facing_camera.Remove(id);
        }
        /// <summary>
        /// Updates the flag and, for registered definitions, the lookup set used by
        /// ComponentsAlwaysFacingCamera; definitions without an id only get the flag.
        /// </summary>
        public void Th_SetAlwaysFacingCamera(ComponentDefinition cdef, bool value)
        {
            cdef.always_facing_camera = value;
            if (cdef.cdef_id != null)
            {
                if (value)
                    component_definitions_always_facing_camera.Add(cdef.cdef_id.Value);
                else
                    component_definitions_always_facing_camera.Remove(cdef.cdef_id.Value);
            }
        }

        // The following methods are to access and use the Geometry object safely.
        // You must read about multi-threading programming to understand why you need them.
        //
        // Most common: WaitReadAccess(), used to take a lock to the Geometry object.
        public ReadAccess WaitReadAccess()
        {
            _updates_rwlock.EnterReadLock();
            return _read_access;
        }
        /// <summary>
        /// Non-blocking variant with a zero timeout: returns null if the lock is not available
        /// immediately, and the caller must dispose only a non-null result.
        /// </summary>
        public ReadAccess TryReadAccess()
        {
            if (_updates_rwlock.TryEnterReadLock(0))
                return _read_access;
            else
                return null;
        }
        /// <summary>
        /// Always takes the BVH lock before the updates lock; keeping one order in every acquirer
        /// avoids two threads each waiting on the lock the other holds.
        /// </summary>
        public BVHAccess WaitBVHAccess()
        {
            _bvhtree_rwlock.EnterReadLock();
            _updates_rwlock.EnterReadLock();
            return _bvh_access;
        }
        /// <summary>
        /// Same lock order as WaitBVHAccess, without waiting; if the second lock is busy, the first
        /// is released again so a failed attempt leaves nothing held.
        /// </summary>
        public bool TryBVHAccess(out BVHAccess bvh_access)
        {
            if (_bvhtree_rwlock.TryEnterReadLock(0))
            {
                if (_updates_rwlock.TryEnterReadLock(0))
                {
                    bvh_access = _bvh_access;
                    return true;
                }
                _bvhtree_rwlock.ExitReadLock();
            }
            bvh_access = null;
            return false;
        }
        /// <summary>
        /// Returns the BVH view without entering any lock.
        /// </summary>
        public BVHAccess UnsynchronizedBVHAccess
        {
            get { return _bvh_access; }
        }
        public bool CurrentGroupIsTopLevel()
        {
            return _current_ggeom == topggeom;
        }
        /// <summary>
        /// True only when the current group is neither the top group nor a direct child of it, i.e.
        /// at depth two or more.
        /// </summary>
        public bool CurrentGroupIsMoreThanOneLevelDeep()
        {
            return _current_ggeom != topggeom && _current_ggeom.parent != topggeom;
        }
        public bool CurrentGroupIsComponent()
        {
            return _current_ggeom.gdef.cdef.is_component_instance;
        }
        /// <summary>
        /// Keeps exactly one group flagged is_active_self as the current one. The old group is
        /// cleared before the new one is set, so passing the current group leaves it active.
        /// </summary>
        internal void _ChangeCurrentGroup(GroupGeometry new_ggeom)
        {
            _current_ggeom.is_active_self = false;
            new_ggeom.is_active_self = true;
            _current_ggeom = new_ggeom;
        }
        /// <summary>
        /// On the first call, copies the first sketch's stem materials into the static fields;
        /// later calls hand either those copies or null to every sketch. The copies matter because
        /// this method itself overwrites the sketch fields with null when edges are hidden, after
        /// which the originals could not be recovered from the sketches.
        /// </summary>
        public void UpdateEdgeStyle()
        {
            Material material;
            Material alt_material;
            if (my_stemMaterial == null)
            {
                LargeSketch ls = large_sketches[0];
                my_stemAlternateMaterial = new Material(ls.stemAlternateMaterial);
                my_stemMaterial = new Material(ls.stemMaterial);
            }

            bool no_edges = !Dialog.SettingsRendering.GetOptionShowEdges();
            material = no_edges ? null : my_stemMaterial;
            alt_material = no_edges ? null : my_stemAlternateMaterial;
            foreach (LargeSketch ls in large_sketches)
            {
                ls.stemMaterial = material;
                ls.stemAlternateMaterial = alt_material;
            }
        }

        public void FlushLargeSketches()
        {
            foreach (LargeSketch ls in large_sketches)
                ls.Flush(null);
        }
        public void InvalidateBuildMaterialsLargeSketches()
        {
            foreach (LargeSketch ls in large_sketches)
                ls.InvalidateBuildMaterials();
        }
        /// <summary>
        /// Hides more sketches as the model grows and shows them again as it shrinks. Example:
        /// localScale.y = 0.25 gives log2 = -2, so (int)(0.85 + 2) = 2 and sketches 0 and 1 are
        /// hidden; scale 1 gives (int)0.85 = 0 and all are shown. The count is clamped so at least
        /// the last sketch stays visible.
        /// </summary>
        public void ChangedModelScale()
        {
            float p = SceneLoader.Get<Model>().transform.localScale.y;
            int large_sketches_visible = (int)(0.85f - Mathf.Log(p, 2f));
            if (large_sketches_visible < 0)
                large_sketches_visible = 0;
            else if (large_sketches_visible > large_sketches.Length - 1)
                large_sketches_visible = large_sketches.Length - 1;

            if (large_sketches_hidden == large_sketches_visible)
                return;
            // Only the entries between the old and new counts are toggled, so repeated calls at
            // the same scale return early without touching GameObjects.
            while (large_sketches_hidden < large_sketches_visible)
                large_sketches[large_sketches_hidden++].gameObject.SetActive(false);
            while (large_sketches_hidden > large_sketches_visible)
                large_sketches[--large_sketches_hidden].gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Result of a geometry cast, expressed in model-local coordinates.
    /// </summary>
    public struct GeomCastHit
    {
        public float hit_time;
        public Teleporter.TeleportIcon icon;
        public Vector3 w_point;
        public Vector3 w_normal;
        public GroupGeometry anim_ggeom;

        /// <summary>
        /// TransformVector applies the transform's scale, so the normal is renormalized after
        /// conversion to global space.
        /// </summary>
        public void Model2GlobalCoords(Transform tr, out Vector3 g_point, out Vector3 g_normal)
        {
            g_point = tr.TransformPoint(w_point);
            g_normal = tr.TransformVector(w_normal).normalized;
        }
    }

    /// <summary>
    /// Builds render data for group geometries into a LargeSketch, applying transform to every
    /// point; counters tally created edge and face geometries.
    /// </summary>
    public class GeomGroup
    {
        /// <summary>
        /// Shared index tables for the fast path: an identity vertex map, one triangle, or a quad
        /// split into triangles (0,1,2) and (0,2,3). They are read-only here.
        /// </summary>
        static readonly int[] _standard_v_map = new[] { 0, 1, 2, 3 };
        static readonly int[] _standard_single_triangle = new[] { 0, 1, 2 };
        static readonly int[] _standard_two_triangles = new[] { 0, 1, 2, 0, 2, 3 };

        public LargeSketch large_sketch;
        public Matrix4x4 transform;

        // For statistics
        public int stat_egeoms, stat_fgeoms;

        /// <summary>
        /// Created on the first face that needs general triangulation and reused afterwards.
        /// </summary>
        TriangulatorTess triangulator;
        public delegate Vector3 ComputeUV(Vector3 modelpt, Vector3 input);

        /// <summary>
        /// Builds a standalone group tree for a definition with identity placement and the default
        /// material, then fills its render data and children recursively.
        /// </summary>
        public void CreateGroupGeomFromCDef(Geometry geometry, ComponentDefinition cdef, LargeSketch large_sketch)
        {
            SourceMaterial material = SceneLoader.Get<Materials>().GetDefaultMaterial();
            GroupDefinition gdef = new GroupDefinition
            {
                cdef = cdef,
                matrix = Matrix4x4d.identity,
                material = material,
            };
            GroupGeometry ggeom = new GroupGeometry(geometry, gdef, Matrix4x4d.identity, material);

            _CreateGroupGeomFromCDef(geometry, ggeom, large_sketch);
        }

        /// <summary>
        /// Requires cdef.face_edge_definitions to be non-null. Each level gets its own GeomGroup
        /// with an identity transform, whose counters are added into this one. Subgroups inherit
        /// the parent's material when theirs is the default, and their placement is parent matrix
        /// times local matrix.
        /// </summary>
        private void _CreateGroupGeomFromCDef(
            Geometry geometry,
            GroupGeometry ggeom,
            LargeSketch large_sketch)
        {
            ComponentDefinition cdef = ggeom.gdef.cdef;
            List<FaceEdgeDefinition> face_edge_definitions = cdef.face_edge_definitions;
            int face_edge_definitions_count = face_edge_definitions.Count;
            AbstractGeometry[] rendered_geoms = new AbstractGeometry[face_edge_definitions_count];

            GeomGroup geom_group = new GeomGroup
            {
                large_sketch = large_sketch,
                transform = Matrix4x4.identity,
            };
            geom_group.MakeGeometries(ggeom, rendered_geoms, face_edge_definitions);
            this.stat_egeoms += geom_group.stat_egeoms;
            this.stat_fgeoms += geom_group.stat_fgeoms;
            GroupGeometry[] subggeoms = Array.Empty<GroupGeometry>();
            if (cdef.subgroups != null)
            {
                // The array is sized for all subgroups, so subgroups skipped for _seen_flag leave
                // trailing null slots.
                subggeoms = new GroupGeometry[cdef.subgroups.Count];
                int j = 0;
                foreach (KeyValuePair<int, GroupDefinition> kv in cdef.subgroups)
                {
                    GroupDefinition gdef = kv.Value;
                    if (gdef._seen_flag)
                        continue;
                    SourceMaterial material = gdef.material;
                    if (material.is_default_material)
                        material = ggeom.material;
                    GroupGeometry subggeom = new GroupGeometry(geometry, gdef, ggeom.matrix * gdef.matrix, material);
                    subggeom.parent = ggeom;
                    subggeom._needs_update = true;
                    subggeoms[j++] = subggeom;
                    _CreateGroupGeomFromCDef(geometry, subggeom, large_sketch);
                }
            }
            ggeom.children = subggeoms;
        }

        /// <summary>
        /// Fills rendered_geoms from start_index onward, one entry per definition at the same
        /// index; earlier entries are left as the caller set them. An entry is null when its face
        /// or edge could not be built (non-finite coordinates or failed triangulation), and the
        /// whole array is then handed to the group with the definition list version.
        /// </summary>
        public void MakeGeometries(
            GroupGeometry ggeom,
            AbstractGeometry[] rendered_geoms,
            List<FaceEdgeDefinition> face_edge_definitions,
            int start_index = 0)
        {
            Debug.Assert(rendered_geoms.Length == face_edge_definitions.Count);
            for (int i = start_index; i < rendered_geoms.Length; i++)
            {
                FaceEdgeDefinition face_edge_def = face_edge_definitions[i];
                AbstractGeometry rendered_geom;
                if (face_edge_def is FaceDefinition)
                {
                    rendered_geom = AddFaceMesh(ggeom, (FaceDefinition)face_edge_def);
                }
                else if (face_edge_def is EdgeDefinition)
                {
                    rendered_geom = Th_AddEdgeMesh(ggeom, (EdgeDefinition)face_edge_def);
                }
                else
                    throw new Exception("Bad XxxDefinition subclass");
                rendered_geoms[i] = rendered_geom;
            }
            ggeom.Th_UpdateRenderedGeometries(rendered_geoms, ggeom.gdef.cdef.face_edge_definitions_version);
        }

        /// <summary>
        /// Adds both sides of a face to the sketch and records its outline as stems. Three- and
        /// four-vertex faces without holes use the fixed index tables only when the winding test
        /// against the plane normal is negative; every other face goes through TriangulatorTess,
        /// which also supplies v_map from loop vertex order to output vertex index. Returns null if
        /// triangulation fails or a transformed vertex is not finite.
        /// </summary>
        private FaceGeometry AddFaceMesh(GroupGeometry ggeom, FaceDefinition face_def)
        {
            int face_vertex_count = face_def.loop.Length;

            int[] v_map = null, face_idxs = null;
            Vector3[] vertices = null;
            
            var tf = transform;
            if ((face_vertex_count == 3 || face_vertex_count == 4) && face_def.holes == null)
            {
                Vector3d normal = face_def.plane.normal;
                Vector3d p = face_def.loop[0];
                if (Vector3d.Dot(normal, Vector3d.Cross(face_def.loop[1] - p, face_def.loop[2] - p)) >= 0)
                {
                    face_idxs = null;
                }
                else if (face_vertex_count == 4 && Vector3d.Dot(normal, Vector3d.Cross(face_def.loop[2] - p, face_def.loop[3] - p)) >= 0)
                {
                    face_idxs = null;
                }
                else
                {
                    v_map = _standard_v_map;
                    vertices = new Vector3[face_vertex_count];
                    for (int i = 0; i < face_vertex_count; i++)
                        vertices[i] = face_def.loop[i];
                    face_idxs = face_vertex_count == 3 ? _standard_single_triangle : _standard_two_triangles;
                }
            }
            if (face_idxs == null)
            {
                if (triangulator == null)
                    triangulator = new TriangulatorTess();
                if (!triangulator.TriangulateFace(face_def, out v_map, out face_idxs, out vertices))
                    return null;
                // The triangulator may output a different number of vertices than the loop had, so
                // later loops use this count.
                face_vertex_count = vertices.Length;
            }

            Vector3 normal3 = tf.MultiplyVector(face_def.plane.normal);
            normal3 = normal3.normalized;
            // Picks winding from the triangle table entries: with tri_off 1 each front triangle
            // (a,b,c) is emitted as (a,c,b), and with tri_off 2, used when the transform mirrors
            // space, as (a,b,c), so orientation survives the mirroring.
            int tri_off = 1;
            if (tf.NegativeDet())
                tri_off = 2;

            ComputeUV compute_uv1 = MakeUVComputer(face_def, face_def.mat1, face_def.uv1, ggeom, normal3);
            ComputeUV compute_uv2 = MakeUVComputer(face_def, face_def.mat2, face_def.uv2, ggeom, normal3);
            SourceMaterial mat1 = face_def.GetSourceMaterial(mat1 : true);
            SourceMaterial mat2 = face_def.GetSourceMaterial(mat1 : false);
            if (mat1.is_default_material) mat1 = ggeom.material;
            if (mat2.is_default_material) mat2 = ggeom.material;
            FaceGeometry face_geom = new FaceGeometry { group_geom = ggeom, fdef = face_def };
            stat_fgeoms++;
            // Front side: vertices, normals and UVs go to the builder for the front material.
            var builder = large_sketch.PrepareGeometry(mat1, true, ggeom.visibility);
            face_geom._ls_index1 = builder.id;
            // The face's first vertex index in this builder; all triangle and stem indices are
            // offset by it.
            int face_vstart = builder.positions.Count;
            BBoxBuilder bbox_builder = new BBoxBuilder();
            for (int i = 0; i < face_vertex_count; i++)
            {
                Vector3 orig_point = vertices[i];
                Vector3 timesed = tf.MultiplyPoint(orig_point);
                if (!CheckFinite.IsFinite(timesed))
                    return null;
                bbox_builder.Add(timesed);
                builder.positions.Add(timesed);
                builder.normals.Add(normal3);
                builder.uvs.Add(compute_uv1(timesed, orig_point));
            }
            if (face_def.custom_normals)
                OverwriteCustomNormals(face_def, v_map, face_vertex_count, ref builder, face_vstart, tf);

            face_geom.bbox = bbox_builder.GetBBox();

            for (int i = 0; i < face_idxs.Length; i += 3)
            {
                builder.triangles.Add(face_vstart + face_idxs[i]);
                builder.triangles.Add(face_vstart + face_idxs[i + 3 - tri_off]);
                builder.triangles.Add(face_vstart + face_idxs[i + tri_off]);
            }

            List<Vector3> positions = builder.positions;
            // The back material is mapped through GetBackMaterial before comparing; when it equals
            // the front material both sides share one builder and _ls_index2 is not set.
            mat2 = SceneLoader.Get<Materials>().GetBackMaterial(mat2);
            LargeSketch.GeometryBuilder builder2 = builder;
            if (mat1 != mat2)
            {
                builder2 = large_sketch.PrepareGeometry(mat2, true, ggeom.visibility);
                face_geom._ls_index2 = builder2.id;
            }
            int face_vstart2 = builder2.positions.Count;
            // The back side reuses the transformed front positions with the normal negated; its
            // triangles below use the reverse of the front winding so they face the other way.
            normal3 = -normal3;
            for (int i = 0; i < face_vertex_count; i++)
            {
                Vector3 timesed = positions[face_vstart + i];
                builder2.positions.Add(timesed);
                builder2.normals.Add(normal3);
                builder2.uvs.Add(compute_uv2(timesed, vertices[i]));
            }
            if (face_def.custom_normals)
                OverwriteCustomNormals(face_def, v_map, face_vertex_count, ref builder2, face_vstart2,
                    Matrix4x4.Scale(new Vector3(-1, -1, -1)) * tf);
            for (int i = 0; i < face_idxs.Length; i += 3)
            {
                builder2.triangles.Add(face_vstart2 + face_idxs[i + tri_off]);
                builder2.triangles.Add(face_vstart2 + face_idxs[i + 3 - tri_off]);
                builder2.triangles.Add(face_vstart2 + face_idxs[i]);
            }

            // Stems are written only into the front builder, walking the outer loop and then each
            // hole in the same order v_map was built.
            int v_vstart = 0;
            FaceDefinition.Loop loop = face_def.loop;
            int li = 0;
            for (; ; )
            {
                int lp_len = loop.Length;
                int lp_pos_last = v_map[v_vstart + lp_len - 1];
                for (int j = 0; j < lp_len; j++)
                {
                    int lp_pos = v_map[v_vstart++];
                    Debug.Assert(lp_pos >= 0);
                    Debug.Assert(lp_pos < face_vertex_count);
                    // Edge j-1 joins vertex j-1 to vertex j; for j = 0 the index wraps to
                    // lp_len-1, the closing edge from the last vertex back to the first. Example
                    // with four vertices: j = 0 checks edge 3, joining vertex 3 to vertex 0.
                    if (!loop.EdgeHidden((j == 0 ? lp_len : j) - 1))
                    {
                        builder.stems.Add(face_vstart + lp_pos_last);
                        builder.stems.Add(face_vstart + lp_pos);
                    }
                    lp_pos_last = lp_pos;
                }
                if (face_def.holes == null || li >= face_def.holes.Length)
                    break;
                loop = face_def.holes[li++];
            }
            return face_geom;
        }

        /// <summary>
        /// Replaces flat normals with per-vertex custom ones, walking loops in the same order as
        /// v_map. A transformed normal shorter than 1e-5 is skipped and keeps the flat normal.
        /// </summary>
        private static void OverwriteCustomNormals(
            FaceDefinition face_def, int[] v_map, int vertex_count,
            ref LargeSketch.GeometryBuilder builder,
            int face_vstart, Matrix4x4 normal_matrix)
        {
            int v_vstart = 0;
            int li = 0;
            var loop = face_def.loop;
            for (; ; )
            {
                int lp_len = loop.Length;
                if (loop.HasCustomNormals)
                {
                    for (int j = 0; j < lp_len; j++)
                    {
                        Vector3 normal;
                        if (loop.CustomNormal(j, out normal))
                        {
                            int vpos = v_map[v_vstart + j];
                            Debug.Assert(vpos >= 0);
                            Debug.Assert(vpos < vertex_count);
                            normal = normal_matrix.MultiplyVector(normal);
                            float mag = normal.magnitude;
                            if (mag > 1.0e-5)
                                builder.normals[face_vstart + vpos] = normal / mag;
                        }
                    }
                }
                // Advanced for every loop, including those without custom normals, so v_map
                // offsets stay aligned with later loops.
                v_vstart += lp_len;
                if (face_def.holes == null || li >= face_def.holes.Length)
                    break;
                loop = face_def.holes[li++];
            }
        }

        /// <summary>
        /// Adds one edge as two transformed positions and a single stem pair; returns null if
        /// either endpoint is not finite, before anything is added.
        /// </summary>
        private EdgeGeometry Th_AddEdgeMesh(GroupGeometry ggeom, EdgeDefinition edge_def)
        {
            LargeSketch.StemGeometryBuilder builder = large_sketch.PrepareGeometryForStems(ggeom.visibility);

            Vector3 v1 = transform.MultiplyPoint(edge_def.v1);
            Vector3 v2 = transform.MultiplyPoint(edge_def.v2);
            if (!CheckFinite.IsFinite(v1) || !CheckFinite.IsFinite(v2))
                return null;
            var v_vstart = builder.positions.Count;
            builder.positions.Add(v1);
            builder.positions.Add(v2);
            builder.stems.Add(v_vstart);
            builder.stems.Add(v_vstart + 1);

            EdgeGeometry edge_geom = new EdgeGeometry
            {
                group_geom = ggeom,
                edef = edge_def,
                _ls_index1 = builder.id,
                bbox = new BBox(Vector3.Min(v1, v2), Vector3.Max(v1, v2)),
            };
            stat_egeoms++;
            return edge_geom;
        }

        /// <summary>
        /// Returns a texture mapping when the side's material is not default or the group material
        /// is textured and MakeUVComputerTex can build one. Otherwise it projects onto two axes
        /// perpendicular to the transformed normal. Example: normal (0,0,1) is not y-dominant, so
        /// v1 = (1,0,0) and v2 = normal × v1 = (0,1,0), and point (2,3,0) maps to (2,3,1). A
        /// near-zero normal maps every point to zero.
        /// </summary>
        private ComputeUV MakeUVComputer(FaceDefinition face_def, SourceMaterial mat, Vector3[] uv, GroupGeometry ggeom, Vector3 normal)
        {
            ComputeUV default_texture_pos = null;
            if (!mat.is_default_material || ggeom.material.has_texture)
                default_texture_pos = MakeUVComputerTex(face_def, uv, ggeom);
            if (default_texture_pos != null)
                return default_texture_pos;
            if (normal.sqrMagnitude < 1.0e-5 * 1.0e-5)
                return delegate { return Vector3.zero; };
            Vector3 v1;
            // The first axis is built from the normal's two largest-weight components so it is
            // never the zero vector for a non-zero normal.
            if (Math.Abs(normal.y) > Math.Abs(normal.x) + Math.Abs(normal.z))
            {
                v1 = new Vector3(normal.y, -normal.x, 0);
            }
            else
            {
                v1 = new Vector3(normal.z, 0, -normal.x);
            }
            v1 = v1.normalized;
            Vector3 v2 = Vector3.Cross(normal, v1);
            CheckFinite.Check(v1);
            CheckFinite.Check(v2);
            return delegate (Vector3 point, Vector3 _)
            {
                return new Vector3(Vector3.Dot(v1, point), Vector3.Dot(v2, point), 1);
            };
        }

        /// <summary>
        /// Builds a mapping from the untransformed vertex (second argument) to UV. A null uv falls
        /// back to face_def.uv1, and null is returned when both are absent. Generally uv[0] is an
        /// offset and uv[1..3] weigh the x, y and z coordinates. A uv[0] of all positive infinity
        /// selects a default-texture mode computed from the plane normal.
        /// </summary>
        public static ComputeUV MakeUVComputerTex(FaceDefinition face_def, Vector3[] uv, GroupGeometry ggeom)
        {
            if (uv == null)
            {
                uv = face_def.uv1;
                if (uv == null)
                    return null;
            }

            Vector3 uv0 = uv[0];
            if (uv0.x == float.PositiveInfinity && uv0.y == float.PositiveInfinity && uv0.z == float.PositiveInfinity)
            {
                // Default texture
                uv0 = new Vector3(0, 0, 1);

                // Inactive groups only get flagged for a later update; they then fall through to
                // the general formula with uv0 replaced by (0,0,1).
                if (!ggeom.is_active_rec)
                    ggeom._needs_default_texture_pos_update = true;

                else
                {
                    Vector3 normal = face_def.plane.normal;

                    // A horizontal axis perpendicular to the normal; when the normal is vertical
                    // that vector vanishes and the x axis is used instead.
                    Vector3 wb = new Vector3(-normal.z, 0, normal.x);
                    if (wb.sqrMagnitude < 1.0e-9f)
                        wb = new Vector3(1, 0, 0);
                    else
                        wb.Normalize();
                    Vector3 wa = Vector3.Cross(normal, wb);

                    // Projects the stored UV rows onto the face axes, then flips signs so both
                    // compared components are non-negative; the sign of the wb projection is kept
                    // for orienting the axis later.
                    Vector2 wbL = (Vector2)uv[1] * wb.x + (Vector2)uv[2] * wb.y + (Vector2)uv[3] * wb.z;
                    Vector2 waL = (Vector2)uv[1] * wa.x + (Vector2)uv[2] * wa.y + (Vector2)uv[3] * wa.z;
                    float wb_sgnL = Mathf.Sign(wbL.x);
                    if (wbL.x < 0)
                        wbL = -wbL;
                    if (waL.y < 0)
                        waL = -waL;

                    Vector2 inch = new Vector2(39.37008F, 0);
                    Vector2 inchv = new Vector2(0, 39.37008F);
                    // Only this exact combination of projected values takes the normal-based path;
                    // anything else falls through to the general formula.
                    if ((wbL - inch).sqrMagnitude < 1.0e-9f && (waL - inchv).sqrMagnitude < 1.0e-9f)
                    {
                        // 1x1 texture based on normal
                        Model model = SceneLoader.Get<Model>();
                        if (ggeom.is_active_self)
                            normal = model.edit_transform_f_inv.MultiplyVector(normal);

                        wb = new Vector3(-normal.z, 0, normal.x);
                        if (wb.sqrMagnitude < 1.0e-9f)
                            wb = new Vector3(1, 0, 0);
                        else
                            wb.Normalize();
                        if (wb_sgnL < 0)
                            wb = -wb;
                        wa = Vector3.Cross(normal, wb);
                        wa = wa.normalized;

                        Vector3 origin = new Vector3(0, 0, 0);
                        if (ggeom.is_active_self)
                        {
                            origin = model.edit_transform_f.MultiplyPoint(new Vector3(0, 0, 0));
                            wb = model.edit_transform_f.MultiplyVector(wb);
                            wa = model.edit_transform_f.MultiplyVector(wa);
                        }

                        // Dividing each axis by its squared length undoes the scale
                        // edit_transform_f applied to it, so the dot products in the returned
                        // mapping use the axis's original length, further divided by
                        // QCommand.INCH; wa is also negated, reversing the second coordinate.
                        wb /= wb.sqrMagnitude * (float)QCommand.INCH;
                        wa /= -(wa.sqrMagnitude * (float)QCommand.INCH);
                        if (!CheckFinite.IsFinite(wb) || !CheckFinite.IsFinite(wa) || !CheckFinite.IsFinite(origin))
                            return null;
                        return (Vector3 _, Vector3 input) =>
                        {
                            input -= origin;
                            return new Vector3(Vector3.Dot(input, wb), Vector3.Dot(input, wa), 1);
                        };
                    }
                }
            }

            // Non-finite UV rows would give non-finite texture coordinates, so no mapping is
            // returned and the caller uses the planar projection.
            if (!CheckFinite.IsFinite(uv0) ||
                !CheckFinite.IsFinite(uv[1]) ||
                !CheckFinite.IsFinite(uv[2]) ||
                !CheckFinite.IsFinite(uv[3]))
                return null;

            return (Vector3 _, Vector3 input) =>
            {
                return uv0 + uv[1] * input.x + uv[2] * input.y + uv[3] * input.z;
            };
        }
    }
}
