/*
 * Places face and edge definitions of a group into world space and answers geometric queries on
 * them. GroupGeometry holds a group's transform, with an identity flag that skips the multiply and
 * an inverse computed on first use, plus visibility and a rendered-geometry array replaced under a
 * lock. FaceGeometry and EdgeGeometry answer distance, nearest-vertex, nearest-edge and ray
 * queries. They move local definition points through the group matrix, or bring query points back
 * through its inverse. BoundsBuilder grows an axis-aligned box from points and boxes, and
 * NotAlignedBounds is an oriented box made of a center and three half-axis vectors.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;
using System.Diagnostics;


namespace VRSketch4 {

    public abstract class AbstractGeometry : BVH.BVHNodeBase {
        public int _ls_index1;
        /// <summary>
        /// Bit 0 holds the hidden flag and the remaining bits hold index2.
        /// </summary>
        public int _ls_index2_and_hidden_flag;

        public int _ls_index2 {
            // Arithmetic shift, so negative values survive the round trip.
            get { return _ls_index2_and_hidden_flag >> 1; }
            // Shifting clears bit 0, so setting _ls_index2 resets the hidden flag; set the index
            // before the flag. Example: value 5 stores 10.
            set { _ls_index2_and_hidden_flag = value << 1; }
        }
        public bool _hidden_flag {
            get { return (_ls_index2_and_hidden_flag & 1) != 0; }
            set { if (value)  _ls_index2_and_hidden_flag |= 1;
                  else        _ls_index2_and_hidden_flag &= ~1; }
        }

        /// <summary>
        /// Supplies the transform for every world-space query, so it must be set before any of them
        /// is called.
        /// </summary>
        public GroupGeometry group_geom;   // the parent

        public abstract FaceEdgeDefinition GetFaceEdgeDefinition();
        public abstract float SqrDistanceToPoint(Vector3 point);
        /// <summary>
        /// Returns a squared distance. original_vertex is the definition's local vertex, not the
        /// transformed one. ignore_vertices is indexed by vertex number: the outer loop first, then
        /// each hole in order.
        /// </summary>
        public abstract double ClosestVertex2(Vector3d point,
                                              out Vector3d original_vertex,
                                              bool[] ignore_vertices = null);
        /// <summary>
        /// Returns a squared distance and the nearest edge in world coordinates.
        /// </summary>
        public abstract double ClosestEdge2(Vector3d point, out SymEdge edge,
                                            bool[] ignore_vertices = null);
        /// <summary>
        /// Distance along the plane normal when the point projects inside the face, else positive
        /// infinity.
        /// </summary>
        public abstract double AbsoluteDistanceToFaceIfInside(Vector3d point);
        public abstract AffineSpace.AffineSubspace GetSubspace();

        public double ClosestVertex(Vector3d point, out Vector3d original_vertex)
            => Math.Sqrt(ClosestVertex2(point, out original_vertex));
        public double ClosestEdge(Vector3d point, out SymEdge edge)
            => Math.Sqrt(ClosestEdge2(point, out edge));

        public IEnumerable<Vector3d> EnumVertices()
        {
            IEnumerable<Vector3d> e = GetFaceEdgeDefinition().EnumVertices();
            // Identity groups skip the multiply; Select is lazy, so the matrix is read during
            // enumeration.
            if (!group_geom.is_identity)
                e = e.Select(v => group_geom.matrix.MultiplyPoint(v));
            return e;
        }

        public IEnumerable<SymEdge> EnumEdges()
        {
            IEnumerable<SymEdge> e = GetFaceEdgeDefinition().EnumEdges();
            if (!group_geom.is_identity)
                e = e.Select(e => new SymEdge(
                                      group_geom.matrix.MultiplyPoint(e.v1),
                                      group_geom.matrix.MultiplyPoint(e.v2)));
            return e;
        }
    }

    public class GroupGeometry {
        public readonly GroupDefinition gdef;
        public readonly Geometry geometry;
        public SourceMaterial material;

        public bool _needs_update;
        public bool _needs_default_texture_pos_update;
        public bool is_identity;
        public bool is_active_self;
        public byte detail_level;
        byte _visibility;

        public LargeSketch.Visibility visibility {
            get { return (LargeSketch.Visibility)_visibility; }
            set { _visibility = (byte)value; }
        }

        /// <summary>
        /// Active only when the stored visibility value is zero.
        /// </summary>
        public bool is_active_rec => _visibility == 0;

        public Matrix4x4d matrix { get; private set; }
        /// <summary>
        /// Filled on first access; matrix is only set in the constructor, so the cached inverse
        /// cannot go stale.
        /// </summary>
        Lazy<Matrix4x4d> _inverse;
        public Matrix4x4d inverse => _inverse.Value;
        public GroupGeometry[] children = Array.Empty<GroupGeometry>();
        public GroupGeometry parent = null;

        
        public GroupGeometry(Geometry geometry, GroupDefinition gdef,
                             Matrix4x4d matrix, SourceMaterial material)
        {
            this.geometry = geometry;
            this.gdef = gdef;
            this.material = material;
            this.matrix = matrix;
            // Exact comparison, so a matrix only close to identity still takes the multiply path.
            is_identity = matrix == Matrix4x4d.identity;
            this._inverse = new Lazy<Matrix4x4d>(this._ComputeInverse);
        }

        Matrix4x4d _ComputeInverse()
        {
            if (is_identity) return Matrix4x4d.identity;
            return Matrix4x4d.Inverse(matrix);
        }

        public LargeSketch GetLargeSketch()
        {
            // detail_level must be a valid index into geometry.large_sketches.
            return geometry.large_sketches[detail_level];
        }

        public float RoughEstimateOfDistanceSqr(Vector3 origin)
        {
            // Uses only the group origin and ignores the group's extent, hence "rough".
            Vector3 geom_origin = (Vector3)matrix.MultiplyPoint(Vector3d.zero);
            return (geom_origin - origin).sqrMagnitude;
        }

        /// <summary>
        /// The array and its version token are replaced together in Th_UpdateRenderedGeometries.
        /// </summary>
        AbstractGeometry[] _rendered_geometries = null;
        object _rendered_geometries_version = null;

        public bool HasGotRenderedGeometries => _rendered_geometries != null;

        /// <summary>
        /// Returns an empty array before the first update, never null.
        /// </summary>
        public AbstractGeometry[] RenderedGeometries()
        {
            lock (this)
            {
                return (_rendered_geometries != null
                        ? _rendered_geometries : Array.Empty<AbstractGeometry>());
            }
        }

        /// <summary>
        /// Reads both fields without taking the lock.
        /// </summary>
        internal void Th_RenderedGeometries(out AbstractGeometry[] rendered_geoms, out object version)
        {
            rendered_geoms = _rendered_geometries;
            version = _rendered_geometries_version;
        }

        /// <summary>
        /// Takes the same lock as RenderedGeometries while replacing the array and version.
        /// </summary>
        internal void Th_UpdateRenderedGeometries(
            AbstractGeometry[] new_rendered_geometries, object new_version)
        {
            lock (this)
            {
                _rendered_geometries = new_rendered_geometries;
                _rendered_geometries_version = new_version;
            }
        }
    }

    /// <summary>
    /// A default instance holds no value until the first Add.
    /// </summary>
    public struct BoundsBuilder {
        bool _has_value;
        Bounds _bounds;

        public void Add(Vector3 point)
        {
            if (!_has_value)
            {
                // The first point starts a zero-size box there, so the default Bounds at the
                // origin is never merged in.
                _bounds = new Bounds(point, Vector3.zero);
                _has_value = true;
            }
            else
                _bounds.Encapsulate(point);
        }

        public void Add(Bounds bounds)
        {
            // Zero-size boxes are skipped, including a real single-point box.
            if (bounds.size == Vector3.zero)
                return;
            if (!_has_value)
            {
                _bounds = new Bounds(bounds.center, bounds.size);
                _has_value = true;
            }
            else
                _bounds.Encapsulate(bounds);
        }

        public void Add(BoundsBuilder builder)
        {
            if (builder._has_value)
                Add(builder._bounds);
        }

        /// <summary>
        /// Adds all eight corners: the loop runs the four sign combinations of dy and dz, then
        /// flips dx and runs them again.
        /// </summary>
        public void Add(NotAlignedBounds nabounds)
        {
            var center = nabounds.center;
            var dx = nabounds.dx;
            var dy = nabounds.dy;
            var dz = nabounds.dz;
            for (int i = 0; i < 2; i++)
            {
                Add(center + dx + dy + dz);
                Add(center + dx + dy - dz);
                Add(center + dx - dy + dz);
                Add(center + dx - dy - dz);
                dx = -dx;
            }
        }

        public Bounds GetBounds()
        {
            // Returns a default Bounds when nothing has been added.
            return _bounds;
        }

        public Bounds GetBoundsIncludingY(float y)
        {
            // An empty builder gives a zero-size box at (0, y, 0).
            if (!_has_value)
                return new Bounds(new Vector3(0, y, 0), Vector3.zero);

            /* grow a little bit the Y dimension */
            Bounds bounds = new Bounds(_bounds.center, _bounds.size);
            // Stretches only Y, keeping the center's x and z so the X and Z extents are unchanged.
            // Example: Y range [2,3] with y = 0 becomes [-0.001,3].
            bounds.Encapsulate(new Vector3(bounds.center.x, y - 0.001f, bounds.center.z));
            bounds.Encapsulate(new Vector3(bounds.center.x, y + 0.001f, bounds.center.z));
            return bounds;
        }
    }

    /// <summary>
    /// Corners are center ± dx ± dy ± dz; the axes need not be orthogonal.
    /// </summary>
    public struct NotAlignedBounds {
        public Vector3 center;
        public Vector3 dx, dy, dz;

        public NotAlignedBounds(Vector3 center, Vector3 dx, Vector3 dy, Vector3 dz)
        {
            this.center = center;
            this.dx = dx;
            this.dy = dy;
            this.dz = dz;
        }

        public NotAlignedBounds(Bounds bounds, Matrix4x4 matrix)
        {
            center = matrix.MultiplyPoint(bounds.center);
            var extents = bounds.extents;
            // The extent vectors go through the matrix, so rotation, scale and shear carry into
            // the axes.
            dx = matrix.MultiplyVector(new Vector3(extents.x, 0, 0));
            dy = matrix.MultiplyVector(new Vector3(0, extents.y, 0));
            dz = matrix.MultiplyVector(new Vector3(0, 0, extents.z));
        }

        public NotAlignedBounds(Bounds bounds, Matrix4x4d matrix, double expand=0)
        {
            center = (Vector3)matrix.MultiplyPoint((Vector3d)bounds.center);
            var extents = bounds.extents;
            dx = (Vector3)matrix.Sideways() * extents.x;
            dy = (Vector3)matrix.Upwards() * extents.y;
            dz = (Vector3)matrix.Forward() * extents.z;
            // Adds expand times the basis from ComputeOrthonormalBasis to each half-axis. Example:
            // for dx = (1,0,0) in an axis-aligned box, edx = (1,0,0) and dx becomes
            // (1+expand,0,0).
            if (expand > 0)
            {
                Vector3 edx, edy, edz;
                ComputeOrthonormalBasis(out edx, out edy, out edz);
                dx += (float)expand * edx;
                dy += (float)expand * edy;
                dz += (float)expand * edz;
            }
        }

        public NotAlignedBounds(NotAlignedBounds nabounds, Vector3 translation)
            : this(nabounds.center + translation, nabounds.dx, nabounds.dy, nabounds.dz)
        { }

        /// <summary>
        /// dirx is perpendicular to dz and dy, diry to dirx and dz, and dirz to diry and dirx. Each
        /// is unit length and signed to agree with its own half-axis. Example: axes along x, y, z
        /// give back the unit x, y, z vectors.
        /// </summary>
        public void ComputeOrthonormalBasis(
            out Vector3 dirx, out Vector3 diry, out Vector3 dirz)
        {
            dirx = _Orthonorm(dz, dy, dx);
            diry = _Orthonorm(dirx, dz, dy);
            dirz = _Orthonorm(diry, dirx, dz);
        }

        /// <summary>
        /// Returns a unit vector perpendicular to vx and vy, flipped to have a non-negative dot
        /// with vz. When vx and vy are parallel or zero, it falls back to vz's part perpendicular
        /// to the longer one, then to any vector perpendicular to it, then to vz, then to world
        /// forward.
        /// </summary>
        Vector3 _Orthonorm(Vector3 vx, Vector3 vy, Vector3 vz)
        {
            Vector3 result = Vector3.Cross(vx, vy);
            if (result.sqrMagnitude < 1e-10)
            {
                Vector3 vali = (vx.sqrMagnitude >= vy.sqrMagnitude ? vx : vy);
                if (vali.sqrMagnitude > 1e-10)
                    result = Vector3.ProjectOnPlane(vz, vali);
                if (result.sqrMagnitude < 1e-10)
                {
                    if (Mathf.Abs(vali.y) > 1e-5f)
                    {
                        // (y, -x, 0) is perpendicular to vali because its dot product x·y − y·x is
                        // zero.
                        result = new Vector3(vali.y, -vali.x, 0);
                    }
                    else
                    {
                        // (z, 0, -x) is also perpendicular, but it vanishes when vali's x and z
                        // are both near zero, hence the further fallbacks.
                        result = new Vector3(vali.z, 0, -vali.x);
                        if (result.sqrMagnitude < 1e-10)
                        {
                            result = vz;
                            if (result.sqrMagnitude < 1e-10)
                                result = Vector3.forward;
                        }
                    }
                }
            }
            result.Normalize();
            if (Vector3.Dot(result, vz) < 0)
                result = -result;
            return result;
        }

        /// <summary>
        /// The half-extent along each world axis is the sum of the absolute components of the three
        /// half-axes. Example: dx=(1,1,0), dy=(-1,1,0), dz=(0,0,1) give extents (2,2,1) and size
        /// (4,4,2).
        /// </summary>
        public Bounds AlignedBounds()
        {
            Vector3 extent;
            extent.x = Mathf.Abs(dx.x) + Mathf.Abs(dy.x) + Mathf.Abs(dz.x);
            extent.y = Mathf.Abs(dx.y) + Mathf.Abs(dy.y) + Mathf.Abs(dz.y);
            extent.z = Mathf.Abs(dx.z) + Mathf.Abs(dy.z) + Mathf.Abs(dz.z);
            return new Bounds(center, 2 * extent);
        }

        public Vector3 GetAxis(int num)
        {
            switch (num)
            {
                case 0: return dx;
                case 1: return dy;
                case 2: return dz;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Squared distance from the point to the box's edges, with the closest point in world
        /// space. Each pass takes the edge parallel to bdz on the point's side, chosen by the signs
        /// of its dots with bdx and bdy, and projects onto it. The axes then rotate, so three of
        /// the twelve edges are tested. Mathf.Sign returns 1 for zero.
        /// </summary>
        public float Distance2ToFrame(Vector3 point, out Vector3 closest_point)
        {
            point -= center;
            Vector3 bdx = dx;
            Vector3 bdy = dy;
            Vector3 bdz = dz;
            float result = Mathf.Infinity;
            Vector3 result_point = Vector3.zero;
            for (int i=0; i<3; i++) {
                float sdx = Mathf.Sign(Vector3.Dot(point, bdx));
                float sdy = Mathf.Sign(Vector3.Dot(point, bdy));
                Vector3 yz = bdx * sdx + bdy * sdy;
                Vector3 cp = point.ProjectOnSegment(yz + bdz, yz - bdz);
                float csqr = (cp - point).sqrMagnitude;
                if (csqr < result)
                {
                    result = csqr;
                    result_point = cp;
                }
                /* Circular shift left: x<-y, y<-z, z<-x */
                Vector3 tmp = bdx;
                bdx = bdy;
                bdy = bdz;
                bdz = tmp;
            }
            closest_point = center + result_point;
            return result;
        }
    }

    public class FaceGeometry : AbstractGeometry {
        public FaceDefinition fdef;
        /// <summary>
        /// Built on the first GetLocalPlane call and reused afterwards.
        /// </summary>
        AffineSpace.Plane _plane_cache;

        public override FaceEdgeDefinition GetFaceEdgeDefinition()
        {
            return fdef;
        }

        public override AffineSpace.AffineSubspace GetSubspace()
        {
            return GetLocalPlane();
        }

        public AffineSpace.Plane GetLocalPlane()
        {
            if (_plane_cache == null)
            {
                if (group_geom.is_identity)
                    _plane_cache = fdef.plane;
                else
                    _plane_cache = fdef.plane.Transform(group_geom.matrix)
                                             .GrowRandomlyToPlane();
            }
            return _plane_cache;
        }

        /// <summary>
        /// Tests in the definition's local space by sending the point through the inverse, so fdef
        /// is never transformed.
        /// </summary>
        public bool PointInsideFace(Vector3d point)
        {
            if (!group_geom.is_identity)
                point = group_geom.inverse.MultiplyPoint(point);
            return fdef.PointInsideFace(point);
        }

        public bool PointInsideFace(Vector3 point)
        {
            if (!group_geom.is_identity)
                point = (Vector3)group_geom.inverse.MultiplyPoint((Vector3d)point);
            return fdef.PointInsideFace(point);
        }

        Vector3 _FGlobalPt(Vector3d v)
        {
            if (!group_geom.is_identity)
                v = group_geom.matrix.MultiplyPoint(v);
            return (Vector3)v;
        }

        public override float SqrDistanceToPoint(Vector3 point)
        {
            AffineSpace.Plane plane = GetLocalPlane();
            Vector3 normal = (Vector3)plane.normal;
            // Signed offset of the point from the plane along its normal.
            float distance = Vector3.Dot(normal, point) + (float)plane.distance;
            /* cheap first test: would the projected point end up inside the border?
               If any, we can avoid the more expensive computation below */
            if (PointInsideFace(point - distance * normal))
                return distance * distance;
            /* Otherwise, return the sqr distance from 'point' to the border */
            return SqrDistanceFromBorderToPoint(point);
        }

        /// <summary>
        /// Like SqrDistanceToPoint, but when the projection falls outside the face it returns only
        /// the in-plane part of the offset to the nearest border point, enlarged by 1%. Example: a
        /// point 2 above the plane and 1 outside an edge gives about 1.01² ≈ 1.02.
        /// </summary>
        public float SqrDistanceToPointFromInsideFace(Vector3 point)
        {
            AffineSpace.Plane plane = GetLocalPlane();
            Vector3 normal = (Vector3)plane.normal;
            float distance = Vector3.Dot(normal, point) + (float)plane.distance;
            /* cheap first test: would the projected point end up inside the border?
               If any, we can avoid the more expensive computation below */
            if (PointInsideFace(point - distance * normal))
                return distance * distance;
            /* Otherwise, project in the general plane of the face, i.e. in the
               direction of the point on border, and return that distance squared */
            Vector3 point_on_border_pic;
            SqrDistanceFromBorderToPoint(point, out point_on_border_pic);
            Vector3 delta = point_on_border_pic - point;
            delta *= 1.01f;    // to be sure the indirectly computed point below
                              // is found inside the face
            delta = Vector3.ProjectOnPlane(delta, normal);
            return delta.sqrMagnitude;
        }

        public float SqrDistanceFromBorderToPoint(Vector3 point)
        {
            Vector3 dummy;
            return SqrDistanceFromBorderToPoint(point, out dummy);
        }

        /// <summary>
        /// Walks the outer loop, then each hole, testing every vertex and every edge interior. pt1
        /// starts at the last vertex so the closing edge is included.
        /// </summary>
        public float SqrDistanceFromBorderToPoint(Vector3 point, out Vector3 point_on_border)
        {
            float result = Mathf.Infinity;
            point_on_border = point;
            var loop = fdef.loop;
            int holeno = 0;
            while (true)
            {
                Vector3 pt1 = _FGlobalPt(loop[loop.Length - 1]);

                for (int i=0; i<loop.Length; i++)
                {
                    Vector3 pt2 = _FGlobalPt(loop[i]);

                    Vector3 delta = point - pt2;
                    float d = delta.sqrMagnitude;
                    if (d < result)
                    {
                        result = d;
                        point_on_border = pt2;
                    }

                    Vector3 inner_delta = pt1 - pt2;
                    double dp = Vector3.Dot(delta, inner_delta);
                    // dp strictly between 0 and the squared edge length means the perpendicular
                    // foot lies inside the segment; otherwise the vertex tests already cover the
                    // nearest point.
                    if (dp > 0 && dp < inner_delta.sqrMagnitude)
                    {
                        Vector3 perp_proj = Vector3.ProjectOnPlane(
                            delta, inner_delta);
                        double distp = perp_proj.sqrMagnitude;
                        if (distp < result)
                        {
                            result = (float)distp;
                            point_on_border = point - perp_proj;
                        }
                    }

                    pt1 = pt2;
                }
                // holes may be null; holeno counts the holes already walked.
                if (fdef.holes == null || fdef.holes.Length == holeno)
                    break;
                loop = fdef.holes[holeno++];
            }
            return result;
        }

        Vector3d _GlobalPt(Vector3d v)
        {
            if (!group_geom.is_identity)
                v = group_geom.matrix.MultiplyPoint(v);
            return v;
        }

        /// <summary>
        /// An ignored vertex is skipped only when it would have been closer. If every vertex is
        /// ignored, the result is positive infinity with a zero vertex.
        /// </summary>
        public override double ClosestVertex2(Vector3d point,
                                              out Vector3d original_vertex,
                                              bool[] ignore_vertices=null)
        {
            original_vertex = Vector3d.zero;
            double closest_distance2 = double.PositiveInfinity;

            var loop = fdef.loop;
            int holeno = 0;
            int vnum = 0;
            while (true)
            {
                for (int i=0; i<loop.Length; i++)
                {
                    Vector3d pt = _GlobalPt(loop[i]);
                    double dist = (point - pt).sqrMagnitude;
                    if (dist < closest_distance2)
                    {
                        if (ignore_vertices != null && ignore_vertices[vnum + i])
                            continue;
                        original_vertex = loop[i];
                        closest_distance2 = dist;
                    }
                }
                if (fdef.holes == null || fdef.holes.Length == holeno)
                    break;
                // Moves the vertex-number offset past the finished loop so hole vertices line up
                // with ignore_vertices.
                vnum += loop.Length;
                loop = fdef.holes[holeno++];
            }
            return closest_distance2;
        }

        public override double ClosestEdge2(Vector3d point,
                                            out SymEdge edge,
                                            bool[] ignore_vertices=null)
        {
            edge = default;
            double closest_distance2 = double.PositiveInfinity;

            int vnum = 0;
            var loop = fdef.loop;
            int holeno = 0;
            while (true)
            {
                Vector3d pt1 = _GlobalPt(loop[loop.Length - 1]);

                for (int i = 0; i < loop.Length; i++)
                {
                    Vector3d pt2 = _GlobalPt(loop[i]);
                    double dist = point.DistanceToSegment2(pt1, pt2);
                    if (dist < closest_distance2)
                    {
                        // The edge runs from vertex i−1 to i, wrapping at i = 0. Example: in a
                        // 4-vertex loop, i = 0 checks entries vnum+3 and vnum+0.
                        if (ignore_vertices != null &&
                                (ignore_vertices[vnum + (i==0?loop.Length:i) - 1] ||
                                 ignore_vertices[vnum + i]))
                            continue;
                        edge = new SymEdge(pt1, pt2);
                        closest_distance2 = dist;
                    }
                    pt1 = pt2;
                }
                if (fdef.holes == null || fdef.holes.Length == holeno)
                    break;
                vnum += loop.Length;
                loop = fdef.holes[holeno++];
            }
            return closest_distance2;
        }

        public override double AbsoluteDistanceToFaceIfInside(Vector3d point)
        {
            var plane = GetLocalPlane();
            double distance = Vector3d.Dot(plane.normal, point) + plane.distance;
            if (PointInsideFace(point - distance * plane.normal))
                return Math.Abs(distance);
            return double.PositiveInfinity;
        }

        /// <summary>
        /// Returns the ray parameter t where origin + t·direction meets the plane, t = −(n·origin +
        /// d)/(n·direction). Example: n=(0,1,0), d=−2, origin at zero and direction (0,1,0) give 2.
        /// A near-parallel ray (|n·direction| &lt; 1e-5), or a hit at or behind the origin, returns
        /// positive infinity.
        /// </summary>
        public double IntersectPlaneCast(Vector3d origin, Vector3d direction)
        {
            AffineSpace.Plane plane = GetLocalPlane();
            double dp = Vector3d.Dot(direction, plane.normal);
            if (Math.Abs(dp) < 1e-5)
                return double.PositiveInfinity;  /* ray parallel to plane */
            double op = Vector3d.Dot(origin, plane.normal) + plane.distance;
            double distance = -op / dp;
            if (distance > 0)
                return distance;
            return double.PositiveInfinity;   /* ray intersects plane from behind */
        }

        public bool IntersectCast(Ray ray, out float distance)
        {
            // Infinity survives the cast to float, so a miss is still caught by the check below.
            distance = (float)(IntersectPlaneCast(ray.origin, ray.direction));
            if (distance < Mathf.Infinity)
            {
                Vector3 point = ray.origin + distance * ray.direction;
                return PointInsideFace(point);
            }
            else
                return false;
        }

        public IEnumerable<Vector3d> EnumVerticesBoundary()
        {
            // Only the outer loop; hole vertices are not included.
            IEnumerable<Vector3d> e = fdef.loop.EnumVertices();
            if (!group_geom.is_identity)
                e = e.Select(v => group_geom.matrix.MultiplyPoint(v));
            return e;
        }
    }

    public class EdgeGeometry : AbstractGeometry {
        public EdgeDefinition edef;

        public override FaceEdgeDefinition GetFaceEdgeDefinition()
        {
            return edef;
        }

        /// <summary>
        /// Both endpoints in world coordinates.
        /// </summary>
        public SymEdge AsEdge()
        {
            var v1 = edef.v1;
            var v2 = edef.v2;
            if (!group_geom.is_identity)
            {
                v1 = group_geom.matrix.MultiplyPoint(v1);
                v2 = group_geom.matrix.MultiplyPoint(v2);
            }
            return new SymEdge(v1, v2);
        }

        public override AffineSpace.AffineSubspace GetSubspace()
        {
            var edge = AsEdge();
            // A zero-length edge has no direction, so it falls back to the whole space.
            if (edge.v1 != edge.v2)
                return new AffineSpace.Line(edge.v1, (edge.v2 - edge.v1).normalized);
            else
                return AffineSpace.WholeSpace.singleton;
        }

        public override float SqrDistanceToPoint(Vector3 point)
        {
            SymEdge edge = AsEdge();
            Vector3 v1 = (Vector3)edge.v1;
            Vector3 v2 = (Vector3)edge.v2;
            Vector3 delta = v2 - v1;
            Vector3 point_delta = point - v1;
            float dp = Vector3.Dot(point_delta, delta);
            // Clamps to v1 when the projection falls before the segment; a zero-length edge gives
            // dp = 0 and lands here.
            if (dp <= 0)
                return point_delta.sqrMagnitude;
            if (dp >= delta.sqrMagnitude)
                return (point - v2).sqrMagnitude;
            return Vector3.ProjectOnPlane(point_delta, delta).sqrMagnitude;
        }

        public override double ClosestVertex2(
            Vector3d point, out Vector3d original_vertex, bool[] ignore_vertices=null)
        {
            SymEdge edge = AsEdge();
            double d1 = (point - edge.v1).sqrMagnitude;
            double d2 = (point - edge.v2).sqrMagnitude;
            // Entries 0 and 1 stand for v1 and v2. If both are ignored, the result is infinity and
            // original_vertex is v1.
            if (ignore_vertices != null)
            {
                if (ignore_vertices[0]) d1 = Mathf.Infinity;
                if (ignore_vertices[1]) d2 = Mathf.Infinity;
            }
            if (d1 <= d2)
            {
                // Reports the local endpoint, as FaceGeometry does.
                original_vertex = edef.v1;
            }
            else
            {
                original_vertex = edef.v2;
                d1 = d2;
            }
            return d1;
        }

        public override double ClosestEdge2(Vector3d point, out SymEdge edge,
                                            bool[] ignore_vertices=null)
        {
            edge = AsEdge();
            // edge is still set when an endpoint is ignored; only the distance signals the skip.
            if (ignore_vertices != null && (ignore_vertices[0] || ignore_vertices[1]))
                return Mathf.Infinity;
            return point.DistanceToSegment2(edge.v1, edge.v2);
        }

        public override double AbsoluteDistanceToFaceIfInside(Vector3d point)
        {
            // An edge has no face area, so it never counts as inside.
            return Mathf.Infinity;
        }
    }
}
