using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /* What is near the controller: a vertex within DistanceVertexMin(), else an edge within
       DistanceEdgeMin(), else a face within DistanceFaceMin(), else the section plane, else nothing.
       'ignore' is a set of flags (see also ClosestFinder):
         1 or 256: no vertex;  2: no edge;  4: no face;  128: also the section plane;
         ignore & 96: 0 = the current group only, 32 = also the groups inside it, 64 = everything.
       What is found inside a group comes as a Selection.SelectGroup. */
    public static class NewClosestFinder
    {
        const double EPS2 = 1e-10;

        public static Selection.Select FindClosest(Selection selection, Controller ctrl, Vector3d pos, int ignore,
                                                   Dictionary<FaceEdgeDefinition, bool[]> temp_ignore_vertices)
        {
            Selection.Select found = null;
            var geometry = selection.geometry;
            if (geometry != null && geometry.TryBVHAccess(out var bvh_access))
                using (bvh_access)
                {
                    ClosestFinder.ResetDistances(selection);
                    found = Search(selection, bvh_access, pos, ignore, temp_ignore_vertices);
                    if (found == null && (ignore & 4) == 0)
                        found = Search(selection, bvh_access, pos, ignore | 1 | 2, null);    // a face behind an edge
                }
            if ((ignore & 128) != 0 && (found == null || found.GetSubspace().Dimension() == 2))
                found = (Selection.Select)T_SectionPlane.FindSectionPlaneIfClose(pos) ?? found;
            return found ?? new Selection.SelectVoid(pos);
        }

        static Selection.Select Search(Selection selection, Geometry.BVHAccess bvh_access, Vector3d pos, int ignore,
                                       Dictionary<FaceEdgeDefinition, bool[]> temp_ignore_vertices)
        {
            var geom = ClosestFinder.SearchClosestGeometry(bvh_access, (Vector3)pos, ignore);
            if (geom == null)
                return null;
            // temp_ignore_vertices: true for the vertices that still count while others are being moved
            bool[] ignore_vertices = null;
            if (temp_ignore_vertices != null && temp_ignore_vertices.TryGetValue(geom.GetFaceEdgeDefinition(), out var iv))
                ignore_vertices = Array.ConvertAll(iv, shown => !shown);
            var ggeom = geom.group_geom;
            bool vertices = (ignore & 257) == 0;
            double vmin = selection.DistanceVertexMin(), emin = selection.DistanceEdgeMin();
            Selection.Select item = null;

            if (vertices && geom.ClosestVertex2(pos, out var v, ignore_vertices) < vmin * vmin)
            {
                v = ToModel(ggeom, v);      // the vertex comes in the coordinates of the group
                if (T_SectionPlane.ConfirmPickVertex(v))
                    item = new Selection.SelectVertex(v, GeomsAt(bvh_access, ggeom, v, v));
            }
            if (item == null && (ignore & 2) == 0 && geom.ClosestEdge2(pos, out var e, ignore_vertices) < emin * emin)
            {
                Vector3d d = e.v2 - e.v1;
                double fraction = d.sqrMagnitude > 0 ? Vector3d.Dot(pos - e.v1, d) / d.sqrMagnitude : 0;
                bool exact = false;
                if (T_SectionPlane.ConfirmPickEdge(selection, e.v1, e.v2, ref fraction, ref exact))
                {
                    Vector3d p = Vector3d.LerpUnclamped(e.v1, e.v2, Math.Min(Math.Max(fraction, 0), 1));
                    Vector3d mid = Vector3d.LerpUnclamped(e.v1, e.v2, 0.5);
                    bool midpoint = vertices && !exact && Vector3d.Distance(p, mid) < emin;
                    item = new Selection.SelectAlongEdge(e.v1, e.v2, midpoint ? mid : p, GeomsAt(bvh_access, ggeom, e.v1, e.v2), midpoint);
                }
            }
            if (item == null && (ignore & 4) == 0 && geom is FaceGeometry fgeom &&
                fgeom.AbsoluteDistanceToFaceIfInside(pos) < selection.DistanceFaceMin())
            {
                var p = fgeom.GetLocalPlane().ProjectPointInside(pos);
                if (T_SectionPlane.ConfirmPickFace(selection, fgeom, ref p))
                    item = new Selection.SelectOnFace(fgeom, p);
            }
            if (item == null || ggeom.is_active_self)
                return item;
            return new Selection.SelectGroup(ggeom, TopGroupInCurrent(ggeom), item);
        }

        // the geometries of 'ggeom' with the vertex 'a' (a == b), or with the edge (a, b)
        static List<AbstractGeometry> GeomsAt(Geometry.BVHAccess bvh_access, GroupGeometry ggeom, Vector3d a, Vector3d b)
        {
            var result = new List<AbstractGeometry>();
            var builder = new BVH.BBoxBuilder();
            builder.Add(a);
            builder.Add(b);
            var bbox = builder.GetBBox(Vector3.one * 1e-3f);
            var edge = new SymEdge(a, b);
            bvh_access.LocateSelect((BVH.BVH.SelectNode)(node =>
            {
                var g = node as AbstractGeometry;
                if (g == null)
                    return node.bbox.Touches(bbox);
                if (g.group_geom == ggeom && !g._hidden_flag &&
                    (a == b ? g.EnumVertices().Any(x => Vector3d.Distance2(x, a) < EPS2)
                            : g.EnumEdges().Any(x => SameEdge(x, edge))))
                    result.Add(g);
                return false;
            }));
            return result;
        }

        // the group that contains 'ggeom' (or is it) directly inside the current group, or null
        public static GroupGeometry TopGroupInCurrent(GroupGeometry ggeom)
        {
            for (var g = ggeom; g != null && g.parent != null; g = g.parent)
                if (g.parent.is_active_self)
                    return g;
            return null;
        }

        public static Vector3d ToModel(GroupGeometry ggeom, Vector3d v)
        {
            return ggeom.is_identity ? v : ggeom.matrix.MultiplyPoint(v);
        }

        public static bool SameEdge(SymEdge e1, SymEdge e2)
        {
            return (Vector3d.Distance2(e1.v1, e2.v1) < EPS2 && Vector3d.Distance2(e1.v2, e2.v2) < EPS2) ||
                   (Vector3d.Distance2(e1.v1, e2.v2) < EPS2 && Vector3d.Distance2(e1.v2, e2.v1) < EPS2);
        }
    }
}
