/*
 * Checks the basic building blocks on small numbers worked out by hand. It covers intersections,
 * projections, distances and axis names of affine subspaces, and how a subspace grows one point at
 * a time. It also inverts a double-precision matrix built from a Unity transform and round-trips
 * values through the binary writer and reader. Each test builds its inputs inline, shares no state
 * with the others and needs no running scene.
 */
using UnityEngine;
using VRSketch4;
using VRSketch4.AffineSpace;
using Xunit;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void AffineSpace_intersections_and_projections()
        {
            // The normal has length 5, yet the signed distance of a point at y = 9 comes out below
            // as 7, not 35: distances are measured as if the normal were of unit length.
            var ground = Plane.FromPointAndNormal(new Vector3d(0, 2, 0), new Vector3d(0, 5, 0));
            var vertical = new Line(new Vector3d(1, 7, 3), new Vector3d(0, 1, 0));

            // TryIntersect replaces the subspace passed by ref with the intersection: the vertical
            // line x = 1, z = 3 meets the plane y = 2 in the single point (1, 2, 3).
            AffineSubspace meet = vertical;
            Assert.True(AffineSubspace.TryIntersect(ref meet, ground));
            var point = Assert.IsType<SinglePoint>(meet);
            Assert.True(Vector3d.Distance(new Vector3d(1, 2, 3), point.position) < 1e-9);

            AffineSubspace parallel = new Line(new Vector3d(0, 3, 0), new Vector3d(1, 0, 0));
            Assert.False(AffineSubspace.TryIntersect(ref parallel, ground));
            Assert.Throws<EmptyIntersection>(() => ground.Intersect(new Line(new Vector3d(0, 3, 0), new Vector3d(1, 0, 0))));

            Assert.True(Vector3d.Distance(new Vector3d(4, 2, -1), ground.ProjectPointInside(new Vector3d(4, 9, -1))) < 1e-9);
            Assert.Equal(7, ground.SignedDistanceToPoint(new Vector3d(4, 9, -1)), 9);
            Assert.True(Vector3d.Distance(new Vector3d(1, -4, 3), vertical.ProjectPointInside(new Vector3d(8, -4, 2))) < 1e-9);
            Assert.Equal("blue axis", vertical.AxisOrPlaneName());
            Assert.Equal("red-green plane", ground.AxisOrPlaneName());
        }

        [Fact]
        public void AffineSpace_UnionPoint_grows_point_line_plane_space()
        {
            AffineSubspace s = new SinglePoint(new Vector3d(0, 0, 0));
            // Adding a point that is already contained returns the very same object, not a new
            // one.
            Assert.Same(s, s.UnionPoint(new Vector3d(0, 0, 0)));
            s = s.UnionPoint(new Vector3d(2, 0, 0));
            Assert.Equal(1, s.Dimension());
            Assert.True(s.Contains(new Vector3d(-5, 0, 0)));
            s = s.UnionPoint(new Vector3d(1, 0, 0));
            Assert.Equal(1, s.Dimension());
            // (0, 3, 0) is off the x axis, so the line grows into the plane z = 0; the point (0,
            // 0, 1) then lifts that plane to the whole space.
            s = s.UnionPoint(new Vector3d(0, 3, 0));
            Assert.Equal(2, s.Dimension());
            Assert.False(s.Contains(new Vector3d(0, 0, 1)));
            Assert.IsType<WholeSpace>(s.UnionPoint(new Vector3d(0, 0, 1)));
        }

        [Fact]
        public void Matrix4x4d_inverse_undoes_a_transform_of_points()
        {
            Matrix4x4d m = (Matrix4x4d)Matrix4x4.TRS(new Vector3(1, 2, 3), Quaternion.Euler(10, 70, -30), new Vector3(2, 0.5f, 3));
            var p = new Vector3d(0.25, -4, 9);
            Vector3d q = m.MultiplyPoint(p);
            Assert.True(Vector3d.Distance(p, q) > 1);
            Assert.True(Vector3d.Distance(p, Matrix4x4d.Inverse(m).MultiplyPoint(q)) < 1e-5);
            Assert.True(Vector3d.Distance(p, (Matrix4x4d.Inverse(m) * m).MultiplyPoint(p)) < 1e-5);
            // MultiplyVector leaves out the translation: it equals the image of p minus the image
            // of the origin.
            Assert.True(Vector3d.Distance(m.MultiplyVector(p), q - m.MultiplyPoint(Vector3d.zero)) < 1e-5);
        }

        [Fact]
        public void BinaryBuilder_and_BinaryUnbuilder_round_trip()
        {
            var b = new BinaryBuilder();
            // This int at offset 0 is a placeholder, replaced by OverwriteInt once the rest is
            // written, so the reader sees 123456 first.
            b.AddInt(0);
            b.AddByte(200);
            b.AddUShort(65000);
            b.AddFloat(-1.5f);
            b.AddUInt(4000000000);
            b.AddVector3(new Vector3(1, -2, 3.5f));
            var q = Quaternion.Euler(30, 120, -45);
            b.AddLowPrecisionQuaternion(q);
            b.OverwriteInt(0, 123456);

            var u = new BinaryUnbuilder(b.GetBuffer());
            Assert.Equal(123456, u.NextInt());
            Assert.Equal(200, u.NextByte());
            Assert.Equal(65000, u.NextUShort());
            Assert.Equal(-1.5f, u.NextFloat());
            Assert.Equal(4000000000, u.NextUInt());
            Assert.Equal(new Vector3(1, -2, 3.5f), u.NextVector3());
            Assert.InRange(Quaternion.Angle(q, u.NextLowPrecisionQuaternion()), 0, 1);
            Assert.False(u.HasMoreData());
        }
    }
}
