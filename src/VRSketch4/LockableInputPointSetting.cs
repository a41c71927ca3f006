/*
 * Keeps static state for locking a dragged point onto an alignment guide, which is a line or plane
 * through an input point. Start clears the guides and records the initial input point. Add records
 * guides, and SetFinalPosition marks the state active. HoverOverAlignmentGuide or LockMenuSelected
 * then set or clear locked_subspace. SelectLocked wraps another selection and confines its point
 * to locked_subspace, so it needs a lock to be set. Reset also drops the lock, while Start and
 * Clear keep it.
 */
using BaroqueUI;
using System.Collections.Generic;
using UnityEngine;
using ICSharpCode.SharpZipLib.BZip2;
using System;

namespace VRSketch4
{
    public static class LockableInputPointSetting
    {
        public enum LockResult { None, Unlocked, Locked }

        public class SelectLocked : Selection.Select
        {
            public Vector3d position;
            public AffineSpace.AffineSubspace subspace;
            public Selection.Select original;
            public bool intersection_with_plane;

            /// <summary>
            /// Requires locked_subspace to be non-null.
            /// </summary>
            public SelectLocked(Selection.Select original)
            {
                this.original = original;

                var orig_subspace = original.GetSubspace();
                if (orig_subspace.Dimension() == 2)
                {
                    subspace = locked_subspace;
                    // A planar original is cut by the locked subspace. The cut is kept only if it
                    // narrows the lock; if it still contains locked_subspace, the lock already lay
                    // in the plane.
                    intersection_with_plane = AffineSpace.AffineSubspace.TryIntersect(
                        ref subspace, orig_subspace) && !subspace.Contains(locked_subspace);
                }
                if (!intersection_with_plane)
                    subspace = locked_subspace.ProjectSubspaceInside(orig_subspace);
                position = subspace.ProjectPointInside(original.GetPoint());
            }

            public override Vector3d GetPoint()
            {
                return position;
            }
            public override AffineSpace.AffineSubspace GetSubspace()
            {
                return subspace;
            }
            public override void Adjust(Vector3d target)
            {
                // Every adjusted point is projected back into the constrained subspace.
                position = subspace.ProjectPointInside(target);
            }

            public override string _GetText(string prefix = "")
            {
                var s = original._GetText(prefix);
                // When the original already lies inside the lock, the lock changes nothing, so the
                // original text is kept.
                if (locked_subspace.Contains(original.GetSubspace()))
                    return s;
                if (intersection_with_plane)
                    return prefix + "plane of face";
                return s + " constrained on " + locked_subspace.KindName();
            }

            public override bool SameAs(Selection.Select other)
            {
                // Only the wrapped selections are compared, not the positions.
                return other is SelectLocked && original.SameAs(((SelectLocked)other).original);
            }

            internal void FlashFinalPosition()
            {
                var orig_position = original.GetPoint();
                // Nothing is drawn when the original point already satisfies the lock.
                if (!locked_subspace.Contains(orig_position))
                {
                    var projected_position = orig_position;
                    if (!intersection_with_plane)
                    {
                        // Where possible, the marker goes where the original subspace meets the
                        // subspace orthogonal to the lock through the constrained point. Otherwise
                        // it stays at the original point.
                        var orthogonal_subspace = locked_subspace.Orthogonal(GetPoint());
                        if (AffineSpace.AffineSubspace.TryIntersect(ref orthogonal_subspace,
                                                                     original.GetSubspace()))
                            projected_position = orthogonal_subspace.ProjectPointInside(orig_position);
                    }

                    ToolBase.OverlayPointer(
                        projected_position,
                        Quaternion.identity,
                        SceneLoader.Get<Selection>().tinySpherePrefab);

                    var mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[0]);
                    // The edge links the marker to the constrained point.
                    ToolBase.OverlayEdge(projected_position, GetPoint(), mat, 0f, false, false);
                }
            }

            public override bool CanRoundToCmScale()
            {
                // Only a selection wrapping empty space allows rounding.
                return original is Selection.SelectVoid;
            }
        }

        /// <summary>
        /// Maps each input point to its guide through that point. Only lines and planes are stored,
        /// and a repeat Add for the same point replaces the earlier guide.
        /// </summary>
        static Dictionary<InputPoint, AffineSpace.AffineSubspace> guide_subspaces =
            new Dictionary<InputPoint, AffineSpace.AffineSubspace>();
        /// <summary>
        /// Set by SetFinalPosition and cleared by Clear. No lock is reported while it is false.
        /// </summary>
        static bool active;
        static Vector3d final_controller_position;
        static InputPoint cache_initial_ip;
        static AffineSpace.AffineSubspace locked_subspace;
        static Vector3d locked_origin;
        /// <summary>
        /// The lock point is locked_origin plus this fraction of the segment to
        /// final_controller_position. With the origin at (0,0,0), the final position at (10,0,0)
        /// and a fraction of 0.5, it lands at (5,0,0).
        /// </summary>
        static double locked_segment_fraction;

        public static void Reset()
        {
            locked_subspace = null;
            Clear();
        }
        public static void Start(InputPoint default_input_point)
        {
            Clear();
            cache_initial_ip = default_input_point;
        }
        static void Clear()
        {
            active = false;
            guide_subspaces.Clear();
            cache_initial_ip = null;
        }

        public static void Add(InputPoint ip, AffineSpace.AffineSubspace subspace)
        {
            // The guide is made to pass through the point's position. A result of dimension 0 or 3
            // is dropped.
            subspace = subspace.UnionPoint(ip.GetPosition());
            if (subspace.Dimension() == 1 || subspace.Dimension() == 2)
                guide_subspaces[ip] = subspace;
        }

        public static void SetFinalPosition(Selection.Select closest_final_position)
        {
            final_controller_position = closest_final_position.GetPoint();
            active = true;

            // Only a locked selection draws the marker and edge.
            if (closest_final_position is SelectLocked)
                ((SelectLocked)closest_final_position).FlashFinalPosition();
        }

        static LockResult MakeLockResult()
        {
            return locked_subspace == null ? LockResult.Unlocked : LockResult.Locked;
        }

        public static bool CurrentlyLocked()
        {
            return active && locked_subspace != null;
        }

        public static LockResult HoverOverAlignmentGuide(Vector3d? other_ctrl_position,
                                                         Selection selection,
                                                         InputPoint initial_ip,
                                                         out Vector3d lock_position,
                                                         bool click)
        {
            lock_position = Vector3d.zero;
            if (active)
            {
                if (locked_subspace != null)
                {
                    // A click on an existing lock releases it and is consumed, so the same click
                    // cannot lock again below.
                    if (click)
                    {
                        locked_subspace = null;
                        click = false;
                    }
                    else
                    {
                        lock_position = locked_origin + locked_segment_fraction * (
                                            final_controller_position - locked_origin);
                        return LockResult.Locked;
                    }
                }

                if (other_ctrl_position != null)
                {
                    // The initial input point is tried before the others.
                    if (initial_ip != null)
                        if (HoverOverAG((Vector3d)other_ctrl_position, selection,
                                        initial_ip, ref lock_position, click))
                            return MakeLockResult();

                    foreach (var ip in selection.input_points)
                        if (HoverOverAG((Vector3d)other_ctrl_position, selection,
                                        ip, ref lock_position, click))
                            return MakeLockResult();
                }
            }
            return LockResult.None;
        }

        private static bool HoverOverAG(Vector3d other_ctrl_position, Selection selection,
                                        InputPoint ip, ref Vector3d lock_position, bool click)
        {
            if (!guide_subspaces.ContainsKey(ip))
                return false;

            // The other controller must lie between the input point and the final position, within
            // the tolerance DistanceVertexMin.
            if (!other_ctrl_position.IsBetweenPoints(ip.GetPosition(), final_controller_position,
                                                     selection.DistanceVertexMin()))
                return false;

            var direction = final_controller_position - ip.GetPosition();
            var line = new AffineSpace.Line(ip.GetPosition(), direction.normalized);
            lock_position = line.ProjectPointInside(other_ctrl_position);

            if (click)
            {
                locked_subspace = guide_subspaces[ip];
                locked_origin = ip.GetPosition();
                // Gives the lock point's position along the segment as a fraction. With the input
                // point at 0, the final position at 10 along x and a projection at 3, the fraction
                // is 0.3. The clamps keep it strictly inside the segment.
                locked_segment_fraction = Vector3d.Dot(lock_position - locked_origin, direction)
                                                       / Vector3d.Dot(direction, direction);
                if (locked_segment_fraction < 0.001f)
                    locked_segment_fraction = 0.001f;
                if (locked_segment_fraction > 0.999f)
                    locked_segment_fraction = 0.999f;
            }

            return true;
        }

        public static string GetDefaultLockMenuText()
        {
            if (active)
            {
                if (CurrentlyLocked())
                    return "unlock direction";
                // This local variable shadows the static lock and only reads the guide's name.
                // Returns null when no menu entry applies.
                if (cache_initial_ip != null && guide_subspaces.TryGetValue(cache_initial_ip,
                                                                            out AffineSpace.AffineSubspace locked_subspace))
                    return "lock direction to " + locked_subspace.AxisOrPlaneName();
            }
            return null;
        }
        public static void LockMenuSelected()
        {
            if (!active)
                return;

            if (CurrentlyLocked())
            {
                locked_subspace = null;
            }
            else
            {
                // TryGetValue writes straight into the static lock. On a miss it stays null.
                if (cache_initial_ip != null && guide_subspaces.TryGetValue(cache_initial_ip, out locked_subspace))
                {
                    locked_origin = cache_initial_ip.GetPosition();
                    // A menu lock starts halfway along the segment.
                    locked_segment_fraction = 0.5f;
                }
            }
        }
    }
}
