namespace VRSketch4.AffineSpace
{
    // The points p with Dot(normal, p) + distance == 0.
    public class Plane : AffineSubspace
    {
        public readonly Vector3d normal;    // unit vector
        public readonly double distance;

        public Plane(Vector3d normal, double distance)
        {
            double len = normal.magnitude;    // keeps the same plane if 'normal' is not a unit vector
            if (len == 0)
                throw new System.ArgumentException("a plane needs a non-zero normal");
            this.normal = normal / len;
            this.distance = distance / len;
        }

        public static Plane FromPointAndNormal(Vector3d point, Vector3d normal)
        {
            normal = normal.normalized;
            return new Plane(normal, -Vector3d.Dot(normal, point));
        }

        internal override Vector3d Origin => normal * -distance;

        internal override Vector3d[] Directions
        {
            get
            {
                Vector3d d1 = AnyPerpendicular(normal);
                return new[] { d1, Vector3d.Cross(normal, d1) };
            }
        }

        internal override Vector3d[] Normals => new[] { normal };

        // positive on the side where 'normal' points
        public double SignedDistanceToPoint(Vector3d point) => Vector3d.Dot(normal, point) + distance;
        public override double AbsoluteDistanceToPoint(Vector3d point) => System.Math.Abs(SignedDistanceToPoint(point));

        public override string KindName() => "plane";

        // named after the two axes that it contains, e.g. the ground is the red-green plane
        public override string AxisOrPlaneName()
        {
            switch (AxisColor(normal))
            {
                case "red": return "green-blue plane";
                case "green": return "red-blue plane";
                case "blue": return "red-green plane";
                default: return KindName();
            }
        }

        public override Plane GrowRandomlyToPlane() => this;
    }
}
