/*
 * Defines the kinds of item a tool can point at: a free point, a vertex, an edge or its midpoint,
 * a face, or something in a group. Each kind gives the affine subspace that snapping keeps its
 * point in, and Adjust projects a target into that subspace. SelectGroup keeps its item both in
 * model coordinates and in group coordinates and adjusts both. The display methods draw overlays
 * either directly or through instanced overlays made on first use. PushUpdate turns an item into
 * entity ids and point pairs for SketchUp.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public partial class Selection
    {
        /* What a tool points at: a point with the subspace (point, line, plane, whole space) in
           which it may move when snapping.  Positions are in model coordinates, except for the
           'item_select' of a SelectGroup, which is in the coordinates of its group. */
        public abstract class Select
        {
            /// <summary>
            /// Squared distance for SamePoint: points less than 1e-5 apart count as the same point.
            /// </summary>
            const double EPS2 = 1e-10;
            protected Vector3d point;
            /// <summary>
            /// When this is null, the base IsDirectlyEditable gives false.
            /// </summary>
            protected List<AbstractGeometry> geoms;     // the geometries the item is made of, or null

            // the overlays of the selection display, made when first needed
            public struct InstancedSelection
            {
                public Color color;
                O_InstancedSelFaces faces;
                O_InstancedEdges edges;
                O_InstancedBoxEdges boxes;

                /// <summary>
                /// Each accessor makes its overlay on first use with the material for 'color'. The
                /// caches live in the struct itself, which is why FlashSelection takes it by ref; a
                /// copy would lose overlays made through it.
                /// </summary>
                internal O_InstancedSelFaces Faces()
                {
                    if (faces == null)
                        faces = ToolBase.OverlayInstanced(instance.instancedSelFacesPrefab, GetMaterial(color));
                    return faces;
                }
                internal O_InstancedEdges Edges()
                {
                    if (edges == null)
                        edges = ToolBase.OverlayInstanced(instance.instancedEdgesPrefab, GetMaterial(color));
                    return edges;
                }
                internal O_InstancedBoxEdges Boxes()
                {
                    if (boxes == null)
                        boxes = ToolBase.OverlayInstanced(instance.instancedBoxEdgesPrefab, GetMaterial(color));
                    return boxes;
                }
            }

            public abstract AffineSubspace GetSubspace();
            public virtual Vector3d GetPoint() { return point; }

            public virtual void Adjust(Vector3d target)
            {
                // Projects the target onto the item's subspace, so the point stays where the item
                // lets it move.
                point = GetSubspace().ProjectPointInside(target);
            }

            // moves the point inside the subspace to 'distance' from 'origin', if it can
            public bool AdjustAtDistance(Vector3d origin, double distance)
            {
                var p = GetSubspace().AdjustAtDistance(origin, GetPoint(), distance);
                // A null result leaves the point unchanged and reports false.
                if (p == null)
                    return false;
                Adjust(p.Value);
                return true;
            }

            internal virtual string ItemName() { return GetSubspace().KindName(); }
            public virtual string _GetText(string prefix = "") { return prefix + ItemName(); }
            /// <summary>
            /// Turns a null from _GetText into an empty string.
            /// </summary>
            public string GetText(string prefix) { return _GetText(prefix) ?? ""; }

            public virtual bool SameAs(Select other)
            {
                // The default test is the same class and two subspaces that contain each other,
                // that is, equal subspaces.
                return other != null && other.GetType() == GetType() &&
                       GetSubspace().Contains(other.GetSubspace()) && other.GetSubspace().Contains(GetSubspace());
            }

            public virtual bool CanRoundToCmScale() { return false; }
            public virtual Select GiveUpSelection(Vector3d point) { return new SelectVoid(point); }
            public virtual IEnumerable<Vector3d> EnumVertices() { yield return GetPoint(); }
            public virtual List<AbstractGeometry> GetAbstractGeometries(bool recursive_from_group) { return geoms; }

            public bool TryGetFaceEdgeDefinitions(out FaceEdgeDefinition[] fedefs)
            {
                // Distinct keeps one entry when several geometries give the same face-edge
                // definition. No geometry list gives false.
                fedefs = GetAbstractGeometries(false)?.Select(g => g.GetFaceEdgeDefinition()).Distinct().ToArray();
                return fedefs != null && fedefs.Length > 0;
            }

            public virtual bool IsLocked() { return false; }
            public bool IsLocked(ref string reason)
            {
                if (!IsLocked())
                    return false;
                // 'reason' is written only when the item is locked, so otherwise the caller's
                // earlier text is left alone.
                reason = "locked " + ItemName();
                return true;
            }

            public bool IsSubgroup(bool include_images = true)
            {
                // Only a SelectGroup with a top group counts. Images count unless include_images
                // is false.
                var top = (this as SelectGroup)?.topggeom;
                return top != null && (include_images || !top.gdef.cdef.is_image);
            }

            // can the edit tools change it (in the current group, or a group in it, not locked)?
            public virtual bool IsDirectlyEditable() { return GetAbstractGeometries(false) != null && !IsLocked(); }

            // ---------- display ----------

            public virtual void Flash(Color color)
            {
                // A whole-space item, such as a free point, shows no sphere.
                if (GetSubspace().Dimension() < 3)
                    ToolBase.OverlayPointer(GetPoint(), Quaternion.identity, instance.smallSpherePrefab, GetMaterial(color));
            }

            public virtual void FlashSelection(ref InstancedSelection isel) { Flash(isel.color); }
            public virtual void FlashPossiblyInsideSubgroup(Color color) { Flash(color); }

            // the soft edges of the faces around, that go along the item
            public void FlashHiddenEdges()
            {
                // Passing true lets a SelectGroup give the geometries of its inner item.
                var around = GetAbstractGeometries(true);
                if (around == null)
                    return;
                // A point item shows the hidden edges that touch it at either end. A line or a
                // plane shows only the hidden edges that lie wholly in it.
                var subspace = GetSubspace();
                foreach (var fgeom in around.OfType<FaceGeometry>())
                    foreach (var e in HiddenEdges(fgeom))
                        if (subspace.Dimension() == 0 ? subspace.Contains(e.v1) || subspace.Contains(e.v2)
                                                      : subspace.Contains(e.v1) && subspace.Contains(e.v2))
                            ToolBase.OverlayHiddenEdge(e.v1, e.v2);
            }

            static IEnumerable<SymEdge> HiddenEdges(FaceGeometry fgeom)
            {
                var fdef = fgeom.fdef;
                // h = -1 stands for the outer loop and 0 upward for the holes, so a face without
                // holes goes round once.
                for (int h = -1; h < (fdef.holes?.Length ?? 0); h++)
                {
                    var loop = h < 0 ? fdef.loop : fdef.holes[h];
                    // Edge i goes from vertex i to vertex i+1 and wraps after the last: in a
                    // 4-vertex loop, edge 3 joins vertices 3 and 0. Both ends are brought from
                    // group coordinates into model coordinates.
                    for (int i = 0; i < loop.Length; i++)
                        if (loop.EdgeHidden(i))
                            yield return new SymEdge(NewClosestFinder.ToModel(fgeom.group_geom, loop[i]),
                                                     NewClosestFinder.ToModel(fgeom.group_geom, loop[(i + 1) % loop.Length]));
                }
            }

            // the snapping icon at the point: one look while hovering, another while dragging
            public void FlashSnatchIcon(bool hovering = true)
            {
                var icons = instance.snatchIconPrefabs;
                // Nothing is drawn without icons or for a free point. The first icon is for
                // hovering and the last for dragging, so a single icon serves both.
                if (icons == null || icons.Length == 0 || GetSubspace().Dimension() == 3)
                    return;
                ToolBase.OverlayPointer(GetPoint(), Quaternion.identity, icons[hovering ? 0 : icons.Length - 1]);
            }

            // ---------- to SketchUp ----------

            // one entry per entity: its id (0 if none) and two points, see Selection.SetSelection()
            public virtual void PushUpdate(List<int> id_list, List<Vector3d> vl)
            {
                // By default this gives one entry made from EntityId() and EndPoints(), which for
                // a plain point are 0 and the point twice.
                EndPoints(out var a, out var b);
                id_list.Add(EntityId());
                vl.Add(a);
                vl.Add(b);
            }
            internal virtual int EntityId() { return 0; }
            internal virtual void EndPoints(out Vector3d a, out Vector3d b) { a = b = GetPoint(); }

            // a copy in the coordinates given by 'matrix' (for the item of a SelectGroup)
            internal virtual Select Transformed(Matrix4x4d matrix) { return this; }

            protected static bool SamePoint(Vector3d a, Vector3d b) { return Vector3d.Distance2(a, b) < EPS2; }
        }

        // nothing near: a free point
        public class SelectVoid : Select
        {
            public SelectVoid(Vector3d point) { this.point = point; }
            public override AffineSubspace GetSubspace() { return WholeSpace.singleton; }
            public override string _GetText(string prefix = "") { return ""; }
            /// <summary>
            /// A free point may be rounded to the centimetre scale; the base class answers no.
            /// </summary>
            public override bool CanRoundToCmScale() { return true; }
        }

        public class SelectVertex : Select
        {
            public SelectVertex(Vector3d vertex, List<AbstractGeometry> geoms)
            {
                point = vertex;
                this.geoms = geoms;
            }
            public override AffineSubspace GetSubspace() { return new SinglePoint(point); }
            internal override string ItemName() { return "vertex"; }
            /// <summary>
            /// Two vertices match when they are within the SamePoint distance, whatever their
            /// geometries.
            /// </summary>
            public override bool SameAs(Select other) { return other is SelectVertex && SamePoint(other.GetPoint(), point); }
            /// <summary>
            /// The copy drops the geometry list, so the base IsDirectlyEditable gives false for it.
            /// </summary>
            internal override Select Transformed(Matrix4x4d matrix) { return new SelectVertex(matrix.MultiplyPoint(point), null); }

            public override void PushUpdate(List<int> id_list, List<Vector3d> vl)
            {
                // A vertex is sent as the edges that meet at it, each one from the vertex to its
                // far end. A vertex without geometries sends nothing.
                foreach (var edge in FindEdges())
                    edge.PushUpdate(id_list, vl);
            }

            // the edges that meet at the vertex, from it to their other end
            public List<SelectAlongEdge> FindEdges()
            {
                var result = new List<SelectAlongEdge>();
                if (geoms != null)
                    foreach (var g in geoms)
                        foreach (var e in g.EnumEdges())
                        {
                            // at1 tells which end lies at the vertex, so that the edge selection
                            // starts from the vertex.
                            bool at1 = SamePoint(e.v1, point);
                            if (!at1 && !SamePoint(e.v2, point))
                                continue;
                            // An edge shared by several geometries, such as two faces, is listed
                            // only once.
                            if (result.Any(s => NewClosestFinder.SameEdge(new SymEdge(s.p1, s.p2), e)))
                                continue;
                            // 'around' gathers every geometry that holds the edge, and the edge's
                            // point is its midpoint.
                            var around = geoms.Where(x => x.EnumEdges().Any(y => NewClosestFinder.SameEdge(y, e))).ToList();
                            result.Add(new SelectAlongEdge(at1 ? e.v1 : e.v2, at1 ? e.v2 : e.v1,
                                                           Vector3d.LerpUnclamped(e.v1, e.v2, 0.5), around));
                        }
                return result;
            }
        }

        public class SelectAlongEdge : Select
        {
            public Vector3d p1, p2;
            readonly bool midpoint;

            public SelectAlongEdge(Vector3d p1, Vector3d p2, Vector3d point, List<AbstractGeometry> geoms, bool midpoint = false)
            {
                this.p1 = p1;
                this.p2 = p2;
                this.point = point;
                this.geoms = geoms;
                this.midpoint = midpoint;
            }

            public override AffineSubspace GetSubspace()
            {
                // A midpoint or a zero-length edge is pinned to its point. Otherwise the point
                // slides along the line through p1 in the direction of p2.
                if (midpoint || SamePoint(p1, p2))
                    return new SinglePoint(point);
                return new Line(p1, (p2 - p1).normalized);
            }
            internal override string ItemName() { return midpoint ? "midpoint" : "edge"; }
            public override bool SameAs(Select other)
            {
                // Only the end points are compared, not 'point' and not the midpoint flag.
                return other is SelectAlongEdge e && NewClosestFinder.SameEdge(new SymEdge(p1, p2), new SymEdge(e.p1, e.p2));
            }
            public override IEnumerable<Vector3d> EnumVertices() { yield return p1; yield return p2; }

            public override void Flash(Color color) { ToolBase.OverlayEdge(p1, p2, GetMaterial(color), ToolBase.THICK_LINE); }
            public override void FlashSelection(ref InstancedSelection isel) { ToolBase.OverlayEdge(isel.Edges(), p1, p2); }

            /// <summary>
            /// Gives the id of the first edge geometry in 'geoms', or 0 when there is none.
            /// </summary>
            internal override int EntityId() { return geoms?.OfType<EdgeGeometry>().FirstOrDefault()?.edef.entity_id ?? 0; }
            internal override void EndPoints(out Vector3d a, out Vector3d b) { a = p1; b = p2; }
            internal override Select Transformed(Matrix4x4d matrix)
            {
                // The copy keeps the midpoint flag but drops the geometries.
                return new SelectAlongEdge(matrix.MultiplyPoint(p1), matrix.MultiplyPoint(p2), matrix.MultiplyPoint(point), null, midpoint);
            }
        }

        public class SelectOnFace : Select
        {
            public FaceDefinition face;
            public Plane plane;
            /// <summary>
            /// The face in model coordinates, filled in once by ModelFace().
            /// </summary>
            FaceDefinition model_face;

            public SelectOnFace(FaceGeometry fgeom, Vector3d point)
                : this(fgeom.fdef, fgeom.GetLocalPlane(), point, new List<AbstractGeometry> { fgeom })
            {
            }
            SelectOnFace(FaceDefinition face, Plane plane, Vector3d point, List<AbstractGeometry> geoms)
            {
                this.face = face;
                this.plane = plane;
                this.point = point;
                this.geoms = geoms;
            }

            public override AffineSubspace GetSubspace() { return plane; }
            internal override string ItemName() { return "face"; }
            /// <summary>
            /// Faces match by their definition object, not by the point on them.
            /// </summary>
            public override bool SameAs(Select other) { return other is SelectOnFace f && f.face == face; }
            internal override int EntityId() { return face.entity_id; }

            // the face in model coordinates (in the coordinates of its group for a local copy)
            FaceDefinition ModelFace()
            {
                if (model_face == null)
                {
                    var ggeom = geoms?[0].group_geom;
                    // Without a geometry or in an identity group the face is used as it is.
                    // Otherwise a transformed copy is made once and kept.
                    model_face = ggeom == null || ggeom.is_identity ? face : FaceDefinition.TemporaryTransformedFace(face, ggeom.matrix);
                }
                return model_face;
            }

            public override IEnumerable<Vector3d> EnumVertices() { return ModelFace().EnumVertices(); }
            public override void Flash(Color color) { ToolBase.OverlayGeneralPolygon(ModelFace(), GetMaterial(color)); }
            public override void FlashSelection(ref InstancedSelection isel)
            {
                ToolBase.OverlayFace(isel.Faces(), ModelFace());
                ToolBase.OverlayGeneralPolygonBorder(isel.Edges(), ModelFace());
            }

            internal override Select Transformed(Matrix4x4d matrix)
            {
                // Only the plane and the point are moved; the face definition stays as it is, and
                // the geometries are dropped.
                return new SelectOnFace(face, plane.Transform(matrix).GrowRandomlyToPlane(), matrix.MultiplyPoint(point), null);
            }

            // a face (already in model coordinates) that a guide is orthogonal to, shown lightly
            public static void FlashOrthogonalFace(FaceDefinition face, Color color)
            {
                Color light = color;
                // For an opaque color, the fill gets alpha 0.3 while the border keeps the full
                // color.
                light.a *= 0.3f;
                ToolBase.OverlayFace(face, GetMaterial(light));
                ToolBase.OverlayGeneralPolygonBorder(face, GetMaterial(color));
            }
        }

        /* An item ('item_select', in the coordinates of 'ggeom') inside the group 'ggeom', which is
           'topggeom' or inside it; 'topggeom' is the group directly in the current group, or null
           if 'ggeom' is outside the current group. */
        public class SelectGroup : Select
        {
            public readonly GroupGeometry ggeom, topggeom;
            public Select item_select { get; private set; }
            readonly Select model_item;     // the item in model coordinates, or null for the whole group
            /// <summary>
            /// Bounds of the top group's definition, computed on the first TryGetBox that can read
            /// the geometry.
            /// </summary>
            Bounds? cdef_bounds;

            public SelectGroup(GroupGeometry ggeom, GroupGeometry topggeom, Select model_item, Vector3d? at = null)
            {
                this.ggeom = ggeom;
                this.topggeom = topggeom;
                this.model_item = model_item;
                if (model_item != null)
                    item_select = ggeom.is_identity ? model_item : model_item.Transformed(ggeom.inverse);
                // The point is the item's point, else 'at', else the group's origin taken into
                // model coordinates.
                point = model_item?.GetPoint() ?? at ?? ggeom.matrix.MultiplyPoint(Vector3d.zero);
            }

            /// <summary>
            /// Without an item, the group selection is pinned to its point.
            /// </summary>
            public override AffineSubspace GetSubspace() { return model_item?.GetSubspace() ?? new SinglePoint(point); }
            public override Vector3d GetPoint() { return model_item?.GetPoint() ?? point; }
            public override void Adjust(Vector3d target)
            {
                if (model_item == null)
                {
                    base.Adjust(target);
                    return;
                }
                model_item.Adjust(target);
                // The copy in group coordinates follows the same target taken through the inverse
                // matrix, unless both are one object.
                if (item_select != model_item)
                    item_select.Adjust(ggeom.inverse.MultiplyPoint(target));
            }

            internal override string ItemName()
            {
                // Outside the current group the name is the item's. Inside it, the name gives the
                // top group's kind.
                if (topggeom == null)
                    return model_item?.ItemName() ?? "group";
                var cdef = topggeom.gdef.cdef;
                return cdef.is_image ? "image" : cdef.is_component_instance ? "component" : "group";
            }

            public override bool SameAs(Select other)
            {
                if (!(other is SelectGroup g))
                    return false;
                // Inside the current group, any two selections in the same top group match.
                // Outside it, they need the same group and matching items, and no item means no
                // match.
                if (topggeom != null)
                    return g.topggeom == topggeom;
                return g.topggeom == null && g.ggeom == ggeom && model_item != null && model_item.SameAs(g.model_item);
            }

            public override bool IsLocked() { return topggeom != null && topggeom.gdef.locked; }
            public override bool IsDirectlyEditable() { return topggeom != null && !IsLocked(); }
            public override List<AbstractGeometry> GetAbstractGeometries(bool recursive_from_group)
            {
                // Only the recursive request sees the item's geometries; the direct request gets
                // null.
                return recursive_from_group ? model_item?.GetAbstractGeometries(true) : null;
            }
            internal override int EntityId() { return topggeom?.gdef.group_id ?? 0; }

            public static double GetTightFittingExpand()
            {
                // Scaled through the instance when there is one; otherwise the constant is used as
                // it is.
                return instance != null ? instance.ScaleDistance(TIGHT_FITTING_EXPAND) : TIGHT_FITTING_EXPAND;
            }

            // the box around the whole group, in model coordinates
            bool TryGetBox(out NotAlignedBounds nabounds)
            {
                nabounds = default;
                if (topggeom == null)
                    return false;
                // The bounds are computed once. Without read access the box is reported missing,
                // and the next call tries again.
                if (cdef_bounds == null)
                    using (var access = topggeom.geometry.TryReadAccess())
                    {
                        if (access == null)
                            return false;
                        cdef_bounds = access.ComputeBounds(topggeom.gdef.cdef);
                    }
                // The definition bounds are placed by the top group's matrix and grown by the
                // tight-fitting margin.
                nabounds = new NotAlignedBounds(cdef_bounds.Value, topggeom.matrix, GetTightFittingExpand());
                return true;
            }

            public override void Flash(Color color)
            {
                // A group outside the current group has no box, so its item flashes instead.
                if (TryGetBox(out var nabounds))
                    ToolBase.OverlayBoxEdges(nabounds, GetMaterial(color), ToolBase.THICK_LINE);
                else
                    model_item?.Flash(color);
            }
            public override void FlashSelection(ref InstancedSelection isel)
            {
                // Without a box, nothing is drawn.
                if (TryGetBox(out var nabounds))
                    ToolBase.OverlayBoxEdges(isel.Boxes(), nabounds);
            }
            public override void FlashPossiblyInsideSubgroup(Color color)
            {
                // Unlike Flash, this shows the inner item rather than the group's box when there
                // is an item.
                if (model_item != null)
                    model_item.Flash(color);
                else
                    Flash(color);
            }
        }
    }
}
