/*
 * The three-dimensional kind, and the private constructor leaves 'singleton' as its only instance.
 * Every coordinate axis is a direction and no normals remain, so every point is inside it and
 * projection leaves points unchanged.
 */
using System;

namespace VRSketch4.AffineSpace
{
    public class WholeSpace : AffineSubspace
    {
        public static readonly WholeSpace singleton = new WholeSpace();

        WholeSpace()
        {
        }

        internal override Vector3d Origin => Vector3d.zero;
        internal override Vector3d[] Directions => new[] { Vector3d.right, Vector3d.up, new Vector3d(0, 0, 1) };
        internal override Vector3d[] Normals => new Vector3d[0];

        public override double AbsoluteDistanceToPoint(Vector3d point) => 0;
        public override string KindName() => "space";

        public override Plane GrowRandomlyToPlane()
        {
            throw new InvalidOperationException("the whole space is not inside any plane");
        }
    }
}
