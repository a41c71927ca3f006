/*
 * A straight line through 'position' along a unit 'axis', and one of the AffineSubspace kinds. Its
 * only direction is the axis, and its two normals are built around the axis, so the shared
 * projection, containment and intersection code treats it as the points where both normal
 * equations hold.
 */
namespace VRSketch4.AffineSpace
{
    public class Line : AffineSubspace
    {
        public readonly Vector3d position;
        public readonly Vector3d axis;      // unit vector

        public Line(Vector3d position, Vector3d axis)
        {
            this.position = position;
            this.axis = axis.normalized;
        }

        internal override Vector3d Origin => position;
        internal override Vector3d[] Directions => new[] { axis };

        internal override Vector3d[] Normals
        {
            get
            {
                Vector3d n1 = AnyPerpendicular(axis);
                // n1 is a unit vector perpendicular to the axis, and Cross(axis, n1) is
                // perpendicular to both, so the axis and the two normals form an orthonormal
                // frame.
                return new[] { n1, Vector3d.Cross(axis, n1) };
            }
        }

        public override double AbsoluteDistanceToPoint(Vector3d point)
        {
            return Vector3d.ProjectOnPlane(point - position, axis).magnitude;
        }

        public override string KindName() => "line";

        public override string AxisOrPlaneName()
        {
            string color = AxisColor(axis);
            return color != null ? color + " axis" : KindName();
        }

        public override Plane GrowRandomlyToPlane() => Plane.FromPointAndNormal(position, AnyPerpendicular(axis));
    }
}
