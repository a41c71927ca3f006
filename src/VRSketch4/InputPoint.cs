/*
 * Keeps a reference point, the affine subspace it is constrained to, and the faces or edges around
 * it, and uses them to snap a moving candidate point. AddAlignment first tries lines through the
 * position, built from model axes, edges passing through it, face normals and directions in a
 * forced plane. If none fits, it tries planes through the position. Either way it then tries a
 * remote line or plane from an origin point along the selected face normal or edge. Each accepted
 * candidate is intersected into the caller's subspace, passed by ref. The merge methods combine
 * the selection, geometry and forced direction of two input points.
 */
using System.Collections.Generic;
using BaroqueUI;
using VRSketch4.AffineSpace;

namespace VRSketch4 {

    /// <summary>
    /// Abstracts the vertex that we are currently selecting.
    /// Contains the position of the point (a Vector3d), which can be
    /// constrained to a single line or multiple lines, that can be:
    /// the X axis, Y axis, Z axis, or the line defined by two points
    /// of a polygon.
    /// </summary>
    public class InputPoint {
        /// <summary>
        /// Threshold for zero-length directions, the point-on-segment test and parallel tests,
        /// which compare squared cross products against EPSILON².
        /// </summary>
        const double EPSILON = 1E-05;

        public Selection.Select single_selection { get; private set; }
        Selection selection;
        Vector3d position;
        AffineSubspace position_subspace;       // point or line or plane...
        /// <summary>
        /// Faces and edges at the selection; they add line directions in GetLineDirections.
        /// </summary>
        List<AbstractGeometry> fegeoms;
        /// <summary>
        /// When set, it is tried first as a plane normal, and its cross products with axes 3..5 add
        /// line directions.
        /// </summary>
        Vector3d? forced_plane_direction;

        public InputPoint(Selection sel) {
            selection = sel;
        }

        /// <summary>
        /// orthogonal_to is set only for a face normal, so AddAlignment can flash that face when
        /// the normal wins.
        /// </summary>
        struct Direction {
            internal Vector3d dir;
            internal FaceGeometry orthogonal_to;
        }

        /// <summary>
        /// Flag values; Both (3) arises when a regular and a remote alignment both apply.
        /// </summary>
        public enum EInputPointGuide
        {
            None = 0,
            Regular = 1,
            Remote = 2,
            Both = Regular | Remote,
        }

        public void SetPosition(Vector3d position)
        {
            SetPosition(position, null, null);
        }

        public void SetPosition(Selection.Select single_selection, AffineSubspace position_subspace)
        {
            List<AbstractGeometry> fegeoms = single_selection.GetAbstractGeometries(true);
            SetPosition(single_selection.GetPoint(), position_subspace, fegeoms, single_selection);
        }

        private void SetPosition(Vector3d position, AffineSubspace position_subspace, List<AbstractGeometry> fegeoms,
                                 Selection.Select single_selection = null)
        {
            // A null subspace defaults to the single point itself.
            if (position_subspace == null)
                position_subspace = new SinglePoint(position);
            this.position = position;
            this.position_subspace = position_subspace;
            this.fegeoms = fegeoms;
            this.single_selection = single_selection;
        }

        public void SetPositionWithForcedPlaneDirection(Vector3d position, Vector3d forced_plane_direction)
        {
            // The plain SetPosition clears fegeoms and single_selection but leaves
            // forced_plane_direction untouched, so the direction is assigned after it.
            SetPosition(position);
            this.forced_plane_direction = forced_plane_direction;
        }

        public Vector3d GetPosition()
        {
            return position;
        }

        public bool HasForcedPlaneDirection()
        {
            return forced_plane_direction.HasValue;
        }

        /// <summary>
        /// Yields candidates in a fixed order: axes 0, 2, 1, then per geometry, then the
        /// forced-plane directions. AddAlignment replaces its best candidate only when a later one
        /// is at least 4% closer, so earlier entries win ties.
        /// </summary>
        IEnumerable<Direction> GetLineDirections()
        {
            Model model = SceneLoader.Get<Model>();
            Direction d;

            d = new Direction();
            d.dir = model.axes[0];
            yield return d;

            d = new Direction();
            d.dir = model.axes[2];
            yield return d;

            d = new Direction();
            d.dir = model.axes[1];
            yield return d;

            if (fegeoms != null) {
                foreach (var fegeom in fegeoms) {
                    FaceEdgeDefinition fedef = fegeom.GetFaceEdgeDefinition();
                    // Geometry with entity id 0 contributes no direction.
                    if (fedef.entity_id == 0)
                        continue;

                    if (fegeom is FaceGeometry) {
                        FaceGeometry fgeom = (FaceGeometry)fegeom;

                        foreach (var edge in fgeom.EnumEdges()) {
                            // Only edges whose segment contains the current position contribute,
                            // so the snap continues along an edge the point lies on.
                            if (position.IsBetweenPoints(edge.v1, edge.v2, EPSILON)) {
                                d = new Direction();
                                d.dir = edge.v2 - edge.v1;
                                yield return d;
                            }
                        }

                        Plane plane = fgeom.GetLocalPlane();
                        d = new Direction();
                        d.dir = plane.normal;
                        d.orthogonal_to = fgeom;
                        yield return d;
                    }
                    else if (fegeom is EdgeGeometry) {
                        SymEdge edge = ((EdgeGeometry)fegeom).AsEdge();

                        d = new Direction();
                        d.dir = edge.v2 - edge.v1;
                        yield return d;
                    }
                }
            }

            if (forced_plane_direction.HasValue) {
                // Each cross product lies in the plane normal to the forced direction; an axis
                // parallel to that direction gives a zero vector, which AddAlignment skips by
                // length.
                for (int i = 3; i < 6; i++) {
                    Vector3d dir = Vector3d.Cross(
                        model.axes[i], forced_plane_direction.Value);
                    d = new Direction();
                    d.dir = dir;
                    yield return d;
                }
            }
        }

        IEnumerable<Direction> GetPlaneDirections()
        {
            // The forced normal comes first, then axes 3, 5 and 4.
            if (forced_plane_direction.HasValue)
                yield return new Direction { dir = forced_plane_direction.Value };

            Model model = SceneLoader.Get<Model>();
            yield return new Direction { dir = model.axes[3] };
            yield return new Direction { dir = model.axes[5] };
            yield return new Direction { dir = model.axes[4] };
        }

        /// <summary>
        /// Candidates also qualify when closer than 4% of scaleguess: with v 1.0 away from the
        /// subspace, a line within 0.04 is accepted even if DistanceEdgeMin is smaller.
        /// </summary>
        public const double ALIGN_FRACTION = 0.04;

        /// <summary>
        /// This augments the free geometry that we can select by intersecting
        /// the right lines or plane.
        /// </summary>
        public EInputPointGuide AddAlignment(Vector3d v, ref AffineSubspace aasubspace,
                                           ToolBase.IgnoreSnaps ignore_snaps,
                                           Vector3d? v_origin = null)
        {
            // Distance from the candidate to the current constraint, used as a scale for the
            // ALIGN_FRACTION threshold.
            double scaleguess = position_subspace.AbsoluteDistanceToPoint(v);
            var aligns = EInputPointGuide.None;

            // align on existing edges
            double distance = selection.DistanceEdgeMin();
            double best_dist_to_v = selection.DistanceVertexMin();
            AffineSubspace best_aa = null;
            FaceGeometry best_orth_to = null;

            foreach (var d in GetLineDirections()) {
                Vector3d dir = d.dir;
                double dirlen = dir.magnitude;
                if (dirlen < EPSILON)
                    continue;
                // Perpendicular distance from v to the line through position along dir.
                double dd = Vector3d.ProjectOnPlane(v - position, dir).magnitude;
                if (!(dd < distance || dd < ALIGN_FRACTION * scaleguess))
                    continue;
                dir /= dirlen;

                Line line = new Line(position, dir);
                AffineSubspace inter2 = aasubspace;
                // The line must contain the current constraint (a point, or a line along dir), its
                // intersection with the caller's subspace must exist, and the result must be no
                // farther from v than the best so far.
                if (line.Contains(position_subspace) &&
                        AffineSubspace.TryIntersect(ref inter2, line) &&
                        inter2.AbsoluteDistanceToPoint(v) <= best_dist_to_v) {
                    // IgnoreSnaps.Snap returning true drops this candidate without changing the
                    // best.
                    if (ToolBase.IgnoreSnaps.Snap(ignore_snaps, inter2))
                        continue;
                    best_aa = inter2;
                    // Shrinking by 0.96 makes a later line win only if clearly closer: with the
                    // best at 0.10, the next must be within 0.096.
                    best_dist_to_v = inter2.AbsoluteDistanceToPoint(v) * 0.96f;
                    best_orth_to = d.orthogonal_to;
                }
            }

            if (best_aa != null) {
                // When the constraint is a single point, v lies within vertex snap distance of it,
                // and the chosen line passes through it, the point itself replaces the line.
                if (position_subspace.Dimension() == 0 && scaleguess < selection.DistanceVertexMin()
                        && best_aa.Contains(position) &&
                        !ToolBase.IgnoreSnaps.Snap(ignore_snaps, position)) {
                    best_aa = position_subspace;
                    best_orth_to = null;
                }

                aasubspace = best_aa;
                aligns = EInputPointGuide.Regular;

                // Highlights the face whose normal produced the winning line.
                if (best_orth_to != null) {
                    FaceDefinition tmpdef = FaceDefinition.TemporaryTransformedFace(best_orth_to.fdef,
                                                                          best_orth_to.group_geom.matrix);
                    Selection.SelectOnFace.FlashOrthogonalFace(tmpdef, Selection.REMOTE_ALIGN_COLOR);
                }
            }

            // Planes are tried only when no line alignment was found.
            if (aligns == EInputPointGuide.None) {
                // align on existing surface
                distance = selection.DistanceFaceMin();
                best_dist_to_v = selection.DistanceVertexMin();
                best_aa = null;

                foreach (var d in GetPlaneDirections()) {
                    // there can be several planes perpendicular to the same direction
                    // but at different distance
                    Vector3d normal = d.dir;
                    double lengthnormal = normal.magnitude;
                    if (lengthnormal < EPSILON)
                        continue;
                    normal /= lengthnormal;
                    // Distance from v to the plane through position with this normal.
                    double dd = Vector3d.Project(v - position, normal).magnitude;
                    if (!(dd < distance || dd < ALIGN_FRACTION * scaleguess))
                        continue;
                    Plane plane = Plane.FromPointAndNormal(position, normal);
                    AffineSubspace inter1 = aasubspace;
                    if (plane.Contains(position_subspace) &&
                            AffineSubspace.TryIntersect(ref inter1, plane) &&
                            inter1.AbsoluteDistanceToPoint(v) <= best_dist_to_v) {
                        if (ToolBase.IgnoreSnaps.Snap(ignore_snaps, inter1))
                            continue;
                        best_aa = inter1;
                        best_dist_to_v = inter1.AbsoluteDistanceToPoint(v) * 0.96f;
                    }
                }

                if (best_aa != null) {
                    aasubspace = best_aa;
                    aligns = EInputPointGuide.Regular;
                }
            }

            // Remote alignment is tried in every case and may narrow the subspace further; the
            // flags are OR-ed, so the result can be Both.
            aligns |= this.TryRemoteAlign(v, v_origin, ref aasubspace);
            return aligns;
        }

        private EInputPointGuide TryRemoteAlign(Vector3d v, Vector3d? v_origin, ref AffineSubspace aasubspace)
        {
            // Needs an origin and a single selection that is on a face or along an edge, possibly
            // inside a group; any other selection, including null, yields None.
            if (v_origin.HasValue) {
                Matrix4x4d? matrix = null;
                Selection.Select item_select = single_selection;
                Selection.SelectGroup group_select;
                if ((group_select = item_select as Selection.SelectGroup) != null) {
                    item_select = group_select.item_select;
                    // Group geometry is transformed by its matrix unless that matrix is the
                    // identity.
                    if (!group_select.ggeom.is_identity)
                        matrix = group_select.ggeom.matrix;
                }
                Selection.SelectOnFace sf;
                if ((sf = item_select as Selection.SelectOnFace) != null) {
                    AffineSubspace plane = sf.plane;
                    if (matrix.HasValue)
                        plane = plane.Transform(matrix.Value);
                    Plane vplane;
                    // A face subspace that is not a Plane yields no remote alignment.
                    if ((vplane = plane as Plane) != null)
                        return this.TryRemoteAlign(vplane.normal, v, v_origin.Value, ref aasubspace);
                }
                else {
                    Selection.SelectAlongEdge sl;
                    if ((sl = item_select as Selection.SelectAlongEdge) != null) {
                        Vector3d dir = sl.p2 - sl.p1;
                        if (matrix.HasValue)
                            dir = matrix.Value.MultiplyVector(dir);
                        return this.TryRemoteAlign(dir.normalized, v, v_origin.Value, ref aasubspace);
                    }
                }
            }
            return EInputPointGuide.None;
        }

        /// <summary>
        /// Try to intersect the current plane or line with a line given by a direction
        /// (dir) and an origin point (v_origin).
        /// </summary>
        private EInputPointGuide TryRemoteAlign(Vector3d dir, Vector3d v, Vector3d v_origin, ref AffineSubspace aasubspace)
        {
            Vector3d delta = v - v_origin;
            double deltalength = delta.magnitude;
            // A candidate at the origin gives no usable direction.
            if (deltalength < EPSILON)
                return EInputPointGuide.None;
            Vector3d proj = Vector3d.Project(delta, dir);
            double projlength = proj.magnitude;

            AffineSubspace remote = null;
            int axes_start;
            // 0.7071 is cos 45°. When delta lies within 45° of dir, a line from v_origin along dir
            // is tried; otherwise a plane through v_origin with normal dir. For delta (1, 0.1, 0)
            // and dir x, projection 1 exceeds 0.71, so the line branch runs. The perpendicular
            // distance 0.1 must then be under DistanceEdgeMin or 0.02 × |delta| ≈ 0.02.
            if (projlength > 0.7071f * deltalength) {
                // mouse outside of figure => actually align to the one axis
                double perpdist = (delta - proj).magnitude;
                if (perpdist < selection.DistanceEdgeMin() || perpdist < 0.02 * deltalength)
                    remote = new Line(v_origin, dir);
                axes_start = 0;
            }
            else {
                // mouse inside of figure => align to a plane if it's parallel
                double dist = projlength;
                // In this branch the projection length is v's distance to the plane.
                if (dist < selection.DistanceFaceMin() || dist < 0.02 * deltalength)
                    remote = Plane.FromPointAndNormal(v_origin, dir);
                axes_start = 3;
            }
            if (remote == null)
                return EInputPointGuide.None;

            Model model = SceneLoader.Get<Model>();
            // A line along axes 0..2, or a plane normal to axes 3..5, is rejected; these are
            // already candidates in AddAlignment's regular lists.
            for (int i = axes_start; i < axes_start + 3; i++)
                if (Vector3d.Cross(dir, model.axes[i]).sqrMagnitude < EPSILON * EPSILON)
                    return EInputPointGuide.None;

            AffineSubspace remote_aasubspace = aasubspace;
            if (AffineSubspace.TryIntersect(ref remote_aasubspace, remote) &&
                    remote_aasubspace.AbsoluteDistanceToPoint(v) <= selection.DistanceVertexMin()) {
                aasubspace = remote_aasubspace;
                return EInputPointGuide.Remote;
            }
            return EInputPointGuide.None;
        }

        /// <summary>
        /// Flashes the single selection and draws a half-transparent thick edge from the origin to
        /// the final position; single_selection must be set.
        /// </summary>
        public void OverlayRemoteSingleSelection(Vector3d v_origin, Vector3d final_position)
        {
            UnityEngine.Color color = Selection.REMOTE_ALIGN_COLOR;
            single_selection.FlashPossiblyInsideSubgroup(color);

            color.a = 0.5f;
            ToolBase.OverlayEdge(v_origin, final_position,
                                 Selection.GetMaterial(color), ToolBase.THICKER_LINE, false, false);
        }

        public bool ContainsInputPoint(InputPoint other)
        {
            // True when both subspaces are equal, with containment and the same dimension. It is
            // also true when this is a line along one of axes 0..2 that contains the other.
            if (this.position_subspace.Contains(other.position_subspace)) {
                if (this.position_subspace.Dimension() == other.position_subspace.Dimension())
                    return true;
                Line line = this.position_subspace as Line;
                if (line != null) {
                    Model model = SceneLoader.Get<Model>();
                    for (int i = 0; i < 3; i++)
                        if (Vector3d.Cross(model.axes[i], line.axis).sqrMagnitude < EPSILON * EPSILON)
                            return true;
                }
            }
            return false;
        }

        public void MergeWithNewer(InputPoint other)
        {
            // The other point's non-null selection, geometry and forced direction override this
            // one's; position and subspace are not changed.
            if (other.single_selection != null)
                this.single_selection = other.single_selection;     // else it is reset to null, it shouldn't
            if (other.fegeoms != null)
                this.fegeoms = other.fegeoms;
            if (other.forced_plane_direction.HasValue)
                this.forced_plane_direction = other.forced_plane_direction;
        }

        public void MergeWithOlder(InputPoint other)
        {
            // merge self with "other", with "self" being prioritized
            if (this.single_selection == null)
                this.single_selection = other.single_selection;
            if (this.fegeoms == null)
                this.fegeoms = other.fegeoms;
            if (!this.forced_plane_direction.HasValue)
                this.forced_plane_direction = other.forced_plane_direction;
        }

        public bool RemoveAlignment(ref Selection.Select closest, ToolBase.IgnoreSnaps ignore_snaps)
        {
            // True only when IgnoreSnaps.Snap reports closest's subspace, the same test
            // AddAlignment uses to drop a candidate. That subspace must also lie in the current
            // constraint, and closest's point must be within DistanceVertexMin of position,
            // compared squared. closest is not reassigned.
            return ToolBase.IgnoreSnaps.Snap(ignore_snaps, closest.GetSubspace()) &&
                   position_subspace.Contains(closest.GetSubspace()) &&
                   Vector3d.Distance2(closest.GetPoint(), position) < (selection.DistanceVertexMin() * selection.DistanceVertexMin());
        }
    }
}
