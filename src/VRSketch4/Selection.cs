/*
 * Holds the editing tools' shared state as a scene-wide singleton: the current selection, a short
 * list of recent inference points, snapping distances derived from the model's scale, and
 * per-colour material caches for the overlays. Setup must run before IsReady reports true; it
 * resets the selection, records it as matching SketchUp, clears the inference points and computes
 * the distances. SetSelection rebuilds the selection from SketchUp's entity ids and points while
 * holding read access to the geometry. UpdateComplete reacts to model changes by renewing the
 * selection's Version so it is drawn again. Each Version is a fresh object compared by reference,
 * which is how the class tells whether the selection still matches the one last synced with
 * SketchUp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4
{
    // The current selection of the editing tools, the inference points (InputPoint) that tools
    // snap to, the snapping distances, and the prefabs and materials of the editing overlays.
    public partial class Selection : MonoBehaviour
    {
        public Material groupBoundingBoxMaterial;
        public Material hiddenEdgeMaterial;
        public Material[] blinkMaterials;           // lines, faces, lines for removal, faces for removal
        public Shader silhouetteShader;
        public O_Cylinder cylinderPrefab;
        public O_Mesh emptyMeshPrefab;
        public O_TextHint textHintPrefab;
        public O_Pointer cantUseToolPrefab;
        public O_Pointer inputPointPrefab;
        public O_Pointer inputPointFromTapeMeasurePrefab;
        public O_Pointer crossPointerPrefab;
        public O_Pointer crossTransparentPointerPrefab;
        public O_Pointer lockPrefab;
        public O_Pointer lockRedPrefab;
        public O_Pointer lockUnlockedPrefab;
        public O_Pointer lockRedUnlockedPrefab;
        public O_Pointer tinySpherePrefab;
        public O_PointerWithMat smallSpherePrefab;
        public O_PointerWithMat verySmallSpherePrefab;
        public O_PointerWithMat[] rulerPrefabs;
        public O_Pointer[] snatchIconPrefabs;       // the snapping icon: hovering, dragging
        public O_InstancedEdges instancedEdgesPrefab;
        public O_InstancedSelFaces instancedSelFacesPrefab;
        public O_InstancedBoxEdges instancedBoxEdgesPrefab;

        public static readonly Color SELECTION_COLOR = new Color(0.2f, 0.4f, 1f, 0.6f);
        public static readonly Color SELECTED_COLOR = new Color(0.45f, 0.65f, 1f, 0.6f);
        public static readonly Color ADD_COLOR = new Color(1f, 0.85f, 0.2f, 0.6f);
        public static readonly Color DELETE_COLOR = new Color(1f, 0.2f, 0.1f, 0.6f);
        public static readonly Color LOCKED_GROUP_COLOR = new Color(0.8f, 0f, 0.3f, 0.6f);
        public static readonly Color ISOCELE_ALIGN_COLOR = new Color(1f, 0.5f, 0f, 1f);
        public static readonly Color REMOTE_ALIGN_COLOR = new Color(1f, 0f, 1f, 1f);
        // indexed by the axes of the model referential that a direction uses: x = 1, y (up) = 2, z = 4
        public static readonly Color[] COLOR_FOR_ALIGNMENT = {
            new Color(0.45f, 0.45f, 0.45f), new Color(1f, 0f, 0f), new Color(0f, 0f, 1f), new Color(0.7f, 0f, 0.7f),
            new Color(0f, 0.8f, 0f), new Color(0.8f, 0.8f, 0f), new Color(0f, 0.7f, 0.7f), new Color(0.45f, 0.45f, 0.45f),
        };

        const double DEFAULT_SNAP_SCALE = 0.035;    // Model.snap_scale unless SketchUp sets it
        /// <summary>
        /// Edges and faces snap within a smaller radius than vertices: with a vertex radius of
        /// 0.07, edges use 0.049 and faces 0.035.
        /// </summary>
        const double EDGE_FRACTION = 0.7, FACE_FRACTION = 0.5;
        const double TIGHT_FITTING_EXPAND = 0.003;
        /// <summary>
        /// AddInputPoint keeps at most this many points and drops the oldest beyond it.
        /// </summary>
        const int MAX_INPUT_POINTS = 6;

        /// <summary>
        /// Set by Awake and again by Setup; IsReady checks it, and the static material getters read
        /// their templates and shader from it.
        /// </summary>
        static Selection instance;
        /// <summary>
        /// Each cache is keyed by the exact colour value; an entry whose material has been
        /// destroyed is remade by CachedMaterial.
        /// </summary>
        static readonly Dictionary<Color, Material> plain_materials = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> dashed_materials = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> silhouette_materials = new Dictionary<Color, Material>();

        Model _model;
        bool is_setup;
        /// <summary>
        /// Filled by ChangedTopLevelScale; distance_vertex_min stays 0 until then, and
        /// EnsureDistances takes that 0 as the sign that the values must be computed.
        /// </summary>
        double model_scale, snap_factor, distance_vertex_min;

        public SelectionList currently_selected { get; } = new SelectionList();
        /// <summary>
        /// The selection Version last matched with SketchUp, compared by reference with
        /// currently_selected.Version to tell whether the selection changed since.
        /// </summary>
        public object version_selection_in_sketchup { get; set; }
        public List<InputPoint> input_points { get; } = new List<InputPoint>();
        public BkgndThread.Compute<Bounds?> current_group_bounds { get; set; }

        /// <summary>
        /// Found once through SceneLoader and cached; it is looked up again if the cached Model was
        /// destroyed, since Unity's object test then treats it as null.
        /// </summary>
        Model model => _model ? _model : (_model = SceneLoader.Get<Model>());
        public Geometry geometry => model ? model.geometry : null;

        void Awake()
        {
            instance = this;
        }

        public void Setup()
        {
            // The instance is set again here so that the static getters find this object even if
            // Setup runs on an object whose Awake did not set it.
            instance = this;
            is_setup = true;
            currently_selected.Clear();
            // The version is recorded after Clear, because Clear renews Version when it removes
            // items and the recorded one must be the new one.
            version_selection_in_sketchup = currently_selected.Version;
            ClearInputPoints();
            current_group_bounds = null;
            ChangedTopLevelScale(model);
        }

        public static bool IsReady()
        {
            // Ready only after Setup has run and the model has geometry; before that the selection
            // and distance methods have nothing to work on.
            return instance != null && instance.is_setup && instance.geometry != null;
        }

        // ---------- snapping distances, in model coordinates ----------

        public void ChangedTopLevelScale(Model model)
        {
            // Worked example: with snap_scale unset and a model scale of 0.5, snap is 0.035,
            // snap_factor 1 and distance_vertex_min 0.07; with snap_scale 0.07, snap_factor
            // becomes 2 and distance_vertex_min 0.14.
            model_scale = model.transform.localScale.y;
            double snap = model.snap_scale > 0 ? model.snap_scale : DEFAULT_SNAP_SCALE;
            snap_factor = snap / DEFAULT_SNAP_SCALE;
            distance_vertex_min = snap / model_scale;
        }

        void EnsureDistances()
        {
            // Computes the distances lazily when they are still 0, so the getters also work before
            // Setup if a model can be found.
            if (distance_vertex_min == 0 && model)
                ChangedTopLevelScale(model);
        }

        public double DistanceVertexMin() { EnsureDistances(); return distance_vertex_min; }
        public double DistanceEdgeMin() { return DistanceVertexMin() * EDGE_FRACTION; }
        public double DistanceFaceMin() { return DistanceVertexMin() * FACE_FRACTION; }

        // a distance in meters for the user, in model coordinates
        public double ScaleDistance(double distance)
        {
            EnsureDistances();
            // Dividing by the model's scale turns user metres into model units: 0.1 with a model
            // scale of 0.5 gives 0.2; a scale of 0 or less leaves the distance unchanged.
            return model_scale > 0 ? distance / model_scale : distance;
        }

        // the same, also following the snapping size chosen by the user
        public double ScaleDistanceCtrl(double distance)
        {
            // With snap_factor 2, the 0.1 of the example above becomes 0.4; a factor not yet
            // computed counts as 1.
            return ScaleDistance(distance) * (snap_factor > 0 ? snap_factor : 1);
        }

        // ---------- materials ----------

        static Material CachedMaterial(Dictionary<Color, Material> cache, Color color, Func<Material> make, string property = "_Color")
        {
            // A destroyed cached material fails Unity's object test, so it is rebuilt and replaces
            // the stale entry.
            if (!cache.TryGetValue(color, out var mat) || !mat)
            {
                mat = make();
                mat.SetColor(property, color);
                cache[color] = mat;
            }
            return mat;
        }

        public static Material GetMaterial(Color color)
        {
            return CachedMaterial(plain_materials, color, () => new Material(Shader.Find("Unlit/Color")));
        }

        public static Material GetThickDashedLineMaterial(Color color)
        {
            // The hidden-edge material is copied as the template, so every colour gets its own
            // material with the template's shader and settings; Unlit/Color is used when there is
            // no template.
            var template = instance != null ? instance.hiddenEdgeMaterial : null;
            return CachedMaterial(dashed_materials, color,
                () => template ? new Material(template) : new Material(Shader.Find("Unlit/Color")));
        }

        public static Material GetSilhouetteMaterial(Color color)
        {
            // The silhouette shader sets its colour through the g_vOutlineColor property instead
            // of _Color.
            var shader = instance != null && instance.silhouetteShader ? instance.silhouetteShader : Shader.Find("Silhouette");
            return CachedMaterial(silhouette_materials, color, () => new Material(shader), "g_vOutlineColor");
        }

        // ---------- the selection ----------

        // the selected items; Version changes whenever the content changes (or must be shown again)
        public class SelectionList : IEnumerable<Select>
        {
            /// <summary>
            /// Add and AddRange keep duplicates; EnsureSelection is the method that checks for them
            /// first.
            /// </summary>
            readonly List<Select> items = new List<Select>();
            public object Version { get; private set; } = new object();
            public int Count => items.Count;

            public void ChangeVersion() { Version = new object(); }
            public void Add(Select sel) { items.Add(sel); ChangeVersion(); }
            public void AddRange(IEnumerable<Select> sels) { items.AddRange(sels); ChangeVersion(); }
            /// <summary>
            /// Removes every item that SameAs matches, not only the first, and renews Version only
            /// when something was removed.
            /// </summary>
            public bool Remove(Select sel) { bool removed = items.RemoveAll(x => x.SameAs(sel)) > 0; if (removed) ChangeVersion(); return removed; }
            /// <summary>
            /// An already empty list keeps its Version, so clearing it does not cause a redraw.
            /// </summary>
            public void Clear() { if (items.Count > 0) { items.Clear(); ChangeVersion(); } }
            public bool Contains(Select sel) { return sel != null && items.Any(x => x.SameAs(sel)); }
            public Select[] ToArray() { return items.ToArray(); }
            public IEnumerator<Select> GetEnumerator() { return items.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        }

        public void ClearSelection()
        {
            currently_selected.Clear();
        }

        public bool HasSelection()
        {
            return currently_selected.Count > 0;
        }

        public bool IsSelected(Select sel)
        {
            return currently_selected.Contains(sel);
        }

        static bool CanBeSelected(Select sel)
        {
            // Locked items can be selected even though they are not directly editable.
            return sel != null && (sel.IsDirectlyEditable() || sel.IsLocked());
        }

        // adds 'sel' unless already there; true if added
        public bool EnsureSelection(Select sel)
        {
            // Refuses null, items that are neither editable nor locked, and items already present
            // by SameAs.
            if (!CanBeSelected(sel) || IsSelected(sel))
                return false;
            currently_selected.Add(sel);
            return true;
        }

        public bool RemoveSelection(Select sel)
        {
            return sel != null && currently_selected.Remove(sel);
        }

        // 'sel' is selected, or is a part (face, edge) of the faces and edges that are selected
        public bool IsTogetherWithSelection(Select sel)
        {
            if (sel == null || !HasSelection())
                return false;
            if (IsSelected(sel))
                return true;
            // Only selections that resolve to face or edge definitions can be part of a selected
            // face or edge.
            if (!sel.TryGetFaceEdgeDefinitions(out var fedefs))
                return false;
            // Only selected faces and edges are compared; it is enough that one face or edge
            // definition is shared with the item.
            foreach (var x in currently_selected)
                if (x is SelectOnFace || x is SelectAlongEdge)
                    if (x.TryGetFaceEdgeDefinitions(out var xdefs) && xdefs.Intersect(fedefs).Any())
                        return true;
            return false;
        }

        // the same item, at about the same place
        public bool SelectNear(Select sel1, Select sel2)
        {
            // Both must be the same item by SameAs and their points less than the vertex snapping
            // radius apart.
            return sel1 != null && sel2 != null && sel1.SameAs(sel2) &&
                   Vector3d.Distance(sel1.GetPoint(), sel2.GetPoint()) < DistanceVertexMin();
        }

        /* The selection as SketchUp sees it: one entry per entity, its id (0 for an edge of faces)
           and two points (the ends of an edge, else a point on the entity twice).  'points' may
           also have a single point per entry. */
        public void SetSelection(int[] id_list, Vector3d[] points)
        {
            currently_selected.Clear();
            var geom = geometry;
            if (geom != null && id_list != null)
                using (var access = geom.WaitReadAccess())
                {
                    var group = access.CurrentGroup();
                    var rendered = group.RenderedGeometries().Where(g => g != null).ToList();
                    // When there are at least twice as many points as ids, each id takes a pair of
                    // points; otherwise each id takes one point, used as both ends.
                    int n = points == null ? 0 : points.Length;
                    bool pairs = n >= 2 * id_list.Length;
                    for (int i = 0; i < id_list.Length; i++)
                    {
                        // Worked example: with 3 ids and 6 points, id 1 uses points 2 and 3; with
                        // 3 ids and 2 points, ids 1 and 2 both use point 1 because the index is
                        // clamped to the last point; with no points, a is zero.
                        Vector3d a = n == 0 ? Vector3d.zero : points[Math.Min(pairs ? 2 * i : i, n - 1)];
                        Vector3d b = pairs ? points[2 * i + 1] : a;
                        var sel = FindEntity(group, rendered, id_list[i], a, b);
                        // Two entries that resolve to the same item are added only once.
                        if (sel != null && !IsSelected(sel))
                            currently_selected.Add(sel);
                    }
                }
            // Recorded even when the geometry is missing and the selection was only cleared, since
            // the result is still what SketchUp reported.
            version_selection_in_sketchup = currently_selected.Version;
        }

        static Select FindEntity(GroupGeometry group, List<AbstractGeometry> rendered, int id, Vector3d a, Vector3d b)
        {
            // A non-zero id is looked for first among the child groups of the current group, then
            // among the rendered faces and edges by entity id.
            if (id != 0)
            {
                foreach (var child in group.children)
                    if (child.gdef.group_id == id)
                        return new SelectGroup(child, child, null, a);
                foreach (var g in rendered)
                    if (g.GetFaceEdgeDefinition().entity_id == id)
                    {
                        if (g is FaceGeometry f)
                            return new SelectOnFace(f, f.GetLocalPlane().ProjectPointInside(a));
                        // Any rendered geometry with the id that is not a face is read as an edge
                        // and selected at its midpoint.
                        var e = ((EdgeGeometry)g).AsEdge();
                        return new SelectAlongEdge(e.v1, e.v2, Vector3d.LerpUnclamped(e.v1, e.v2, 0.5), new List<AbstractGeometry> { g });
                    }
            }
            // Without an id and with a single point there is no edge to look for.
            if (a == b)
                return null;
            var edge = new SymEdge(a, b);
            // Every rendered geometry that contains this edge is kept, so an edge shared by
            // several faces is selected with all of them.
            var geoms = rendered.Where(g => g.EnumEdges().Any(e => NewClosestFinder.SameEdge(e, edge))).ToList();
            return geoms.Count == 0 ? null : new SelectAlongEdge(a, b, Vector3d.LerpUnclamped(a, b, 0.5), geoms);
        }

        // the model changed: the selection is drawn again, the inference points are gone, the tools
        // drop the state of the old model (ToolSelectionUI.ModelWasUpdated)
        public void UpdateComplete(bool orient_anim_only)
        {
            // The group bounds are dropped and the tools told first, for animation-only changes
            // too; only a full change goes on to clear points and renew the version.
            current_group_bounds = null;
            SceneLoader.Get<ToolSelectionUI>().ModelWasUpdated(orient_anim_only);
            if (orient_anim_only)
                return;
            ClearInputPoints();
            // Renewing Version makes the selection be drawn again; if it matched SketchUp before,
            // the new Version is recorded too, so the redraw is not taken for a change of
            // selection.
            bool in_sync = version_selection_in_sketchup == currently_selected.Version;
            currently_selected.ChangeVersion();
            if (in_sync)
                version_selection_in_sketchup = currently_selected.Version;
        }

        // ---------- inference points ----------

        public void ClearInputPoints()
        {
            input_points.Clear();
        }

        // the newest first; an older point that says the same is merged into the new one
        public void AddInputPoint(InputPoint ip)
        {
            // The list is newest first, so walking from the end compares the new point with the
            // oldest first; removing at i while walking backwards does not shift the points still
            // to be checked.
            for (int i = input_points.Count - 1; i >= 0; i--)
            {
                var old = input_points[i];
                if (old.ContainsInputPoint(ip))
                {
                    // An older point that covers the new one absorbs it and then moves to the
                    // front in its place, and is itself compared with the newer points left.
                    old.MergeWithNewer(ip);
                    input_points.RemoveAt(i);
                    ip = old;
                }
                else if (ip.ContainsInputPoint(old))
                {
                    ip.MergeWithOlder(old);
                    input_points.RemoveAt(i);
                }
            }
            input_points.Insert(0, ip);
            // Worked example: a seventh point pushes the list to 7 and the oldest, at index 6, is
            // dropped.
            if (input_points.Count > MAX_INPUT_POINTS)
                input_points.RemoveRange(MAX_INPUT_POINTS, input_points.Count - MAX_INPUT_POINTS);
        }

        // ---------- selections from the laser ----------

        // the face, at its center
        public Select TurnToSelection(FaceGeometry fgeom)
        {
            var points = fgeom.EnumVerticesBoundary().ToList();
            // The centre is the average of the boundary vertices; a face with none uses the
            // origin, which is still projected inside the face's plane.
            Vector3d center = Vector3d.zero;
            foreach (var p in points)
                center += p;
            if (points.Count > 0)
                center /= points.Count;
            return new SelectOnFace(fgeom, fgeom.GetLocalPlane().ProjectPointInside(center));
        }

        // 'item_select' of the group 'ggeom' as the selection of its group directly in the current
        // group; null if 'ggeom' is not inside the current group
        public Select TryTurnToSelection(GroupGeometry ggeom, Select item_select)
        {
            // A group that is itself the active group needs no wrapping.
            if (ggeom.is_active_self)
                return item_select;
            // The item is wrapped in its ancestor group that lies directly in the current group,
            // so that ancestor is what gets selected.
            var top = NewClosestFinder.TopGroupInCurrent(ggeom);
            return top == null ? null : new SelectGroup(ggeom, top, item_select);
        }
    }
}
