/*
 * The zero-dimensional kind, with no directions and all three coordinate axes as normals.
 * Projecting any point into it lands exactly on 'position', and it meets another subspace only
 * where all three equations hold.
 */
namespace VRSketch4.AffineSpace
{
    public class SinglePoint : AffineSubspace
    {
        public readonly Vector3d position;

        public SinglePoint(Vector3d position)
        {
            this.position = position;
        }

        internal override Vector3d Origin => position;
        internal override Vector3d[] Directions => new Vector3d[0];
        internal override Vector3d[] Normals => new[] { Vector3d.right, Vector3d.up, new Vector3d(0, 0, 1) };

        public override double AbsoluteDistanceToPoint(Vector3d point) => Vector3d.Distance(point, position);
        public override string KindName() => "point";

        // any plane will do: take the horizontal one
        public override Plane GrowRandomlyToPlane() => Plane.FromPointAndNormal(position, Vector3d.up);
    }
}
