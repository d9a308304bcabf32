/*
 * Unit tests that pin the expected numbers of the library's geometry: 1D and 2D bounding boxes,
 * cylindrical coordinates, 3D and float vectors with matrix conversion, a 2D spatial hash,
 * point-list extensions and an angle comparer. Each test builds small inputs by hand and asserts
 * exact results or results to 12 digits, and the comments trace the arithmetic behind each
 * expected value. The tests share no state, so they can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenneVel;
using FenneVel.Collections;
using FenneVel.Meshes.DCEL;
using FenneVel.SpatialHash;
using Xunit;

namespace FenneVel.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void Job1_IntervalBoxes_UnionDifferenceIntersection()
        {
            var a = new BoundingBox1d(0, 10);
            var b = new BoundingBox1d(3, 5);
            // The centre of [0, 10] is (0 + 10) / 2 = 5.
            Assert.Equal(5.0, a.Center());

            var difference = BoundingBox1d.GetDifference(a, b, 1.0);
            // Removing [3, 5] from [0, 10] leaves [0, 3] and [5, 10]; the assertion also fixes
            // their order, with the piece after b first.
            Assert.Equal(new[] { (5.0, 10.0), (0.0, 3.0) }, difference.Select(x => (x.Min, x.Max)));

            var union = BoundingBox1d.GetUnion(new BoundingBox1d(0, 1), new BoundingBox1d(1, 2));
            // Intervals that touch at 1 merge into the single interval [0, 2].
            Assert.Equal((0.0, 2.0), (union.Single().Min, union.Single().Max));

            // [0, 2] and [1, 5] overlap on [1, 2], which is 1 long; with 1.5 as the third argument
            // the expected result is null.
            Assert.Null(BoundingBox1d.GetIntersection(new BoundingBox1d(0, 2), new BoundingBox1d(1, 5), 1.5));
        }

        [Fact]
        public void Job2_Box2d_UpdateOffsetMoveCloneEquality()
        {
            var box = new BoundingBox2d();
            box.Update(new[] { new Point2d(1, 1), new Point2d(5, 2), new Point2d(3, 9) });
            Assert.Equal(new Point2d(1, 1), box.Min);
            // Min and Max are taken per axis: X spans 1..5 and Y spans 1..9, although no input
            // point is (1, 1) and (5, 9) together.
            Assert.Equal(new Point2d(5, 9), box.Max);
            Assert.True(box.IsPointInside(new Point2d(3, 5), 0.0));
            // X = 6 lies 1 beyond Max.X = 5, which is more than the 0.1 tolerance.
            Assert.False(box.IsPointInside(new Point2d(6, 5), 0.1));

            var copy = (BoundingBox2d)box.Clone();
            Assert.Equal(box, copy);

            // Width 4 is shorter than twice the shrink: X collapses to the centre line.
            copy.Offset(-3);
            // Y shrinks normally, from 1..9 to 4..6, while X collapses to its centre 3.
            Assert.Equal(new Point2d(3, 4), copy.Min);
            Assert.Equal(new Point2d(3, 6), copy.Max);
            Assert.NotEqual(box, copy);
            // The original keeps its corners, so Clone gave an independent copy.
            Assert.Equal(new Point2d(1, 1), box.Min);

            box.Move(new Vector2d(1, -1));
            // Move shifts both corners, so Min goes from (1, 1) to (1 + 1, 1 - 1) = (2, 0).
            Assert.Equal(new Point2d(2, 0), box.Min);
        }

        [Fact]
        public void Job2_Box2d_CollapsedByOffsetKeepsTwoCorners()
        {
            var box = new BoundingBox2d(new Point2d(0, 0), new Point2d(4, 2));
            box.Offset(-3);
            // Width 4 and height 2 are both under 2 * 3, so the box becomes the single point at
            // its centre (2, 1).
            Assert.Equal((new Point2d(2, 1), new Point2d(2, 1)), (box.Min, box.Max));
            box.Offset(1);
            // Growing the collapsed box by 1 spreads the point (2, 1) to (1, 0)..(3, 2).
            Assert.Equal((new Point2d(1, 0), new Point2d(3, 2)), (box.Min, box.Max));

            box.Offset(-3);
            box.Update(10, 10);
            // After the collapse, Update extends only Max to (10, 10); Min stays at the centre (2,
            // 1).
            Assert.Equal((new Point2d(2, 1), new Point2d(10, 10)), (box.Min, box.Max));
        }

        [Fact]
        public void Job4_CylindricalPoint_CartesianRoundTripAndMove()
        {
            var p = new CylindricalPoint3D(new Point3d(0, -2, 1));
            Assert.Equal(2.0, p.Rho, 12);
            // atan2(-2, 0) is -pi/2, which the expected value places in the positive turn as
            // 3pi/2.
            Assert.Equal(1.5 * Math.PI, p.Phi, 12);
            var back = p.ToCartesian();
            Assert.Equal(0.0, back.X, 12);
            Assert.Equal(-2.0, back.Y, 12);

            var q = new CylindricalPoint3D(1, 0, 0);
            // q is the Cartesian point (1, 0, 0), so the move gives (1, 1, 2).
            q.Move(new Vector3d(0, 1, 2));
            Assert.Equal(Math.Sqrt(2), q.Rho, 12);
            Assert.Equal(Math.PI / 4, q.Phi, 12);
            // From (1, 1, 2): Rho = sqrt(1 + 1) = sqrt 2, Phi = atan2(1, 1) = pi/4 and Z = 2.
            Assert.Equal(2.0, q.Z);
        }

        [Fact]
        public void Job5_Vectors_ProductsAnglesAndEquality()
        {
            var x = Vector3d.XAxis;
            var y = Vector3d.YAxis;
            // X ^ Y = (0*0 - 0*1, 0*1 - 1*0, 1*1 - 0*0) = (0, 0, 1) exactly, so the exact IsZAxis
            // test passes.
            Assert.True((x ^ y).IsZAxis);
            Assert.Equal(0.0, x * y);
            Assert.Equal(Math.PI / 2, x.AngleTo(y), 12);
            // Y ^ X = (0, 0, -1), and negating it gives +Z, so the cross product is antisymmetric.
            Assert.True(-(y ^ x) == Vector3d.ZAxis);
            // The vectors are 1e-5 apart, which is within the 0.0001 tolerance of ==.
            Assert.True(new Vector3d(1, 1e-5, 0) == x);

            var v = new Vector3d(3, 4, 0);
            var unit = Vector3d.Unitize(v);
            // v keeps length 5 because the static Unitize works on a clone.
            Assert.Equal(5.0, v.Length);
            Assert.Equal(1.0, unit.Length, 12);

            var f = new Vector3dF(1, 2, 3);
            // (1, 2, 3) ^ (1, 1, 1) = (2 - 3, 3 - 1, 1 - 2) = (-1, 2, -1).
            Assert.Equal(new Vector3dF(-1, 2, -1), f ^ new Vector3dF(1, 1, 1));
            Assert.Equal(6f, f * new Vector3dF(1, 1, 1));

            var matrix = FenneVel.Generic.FloatType.ConvertMatrixToFloat(MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(new double[,] { { 1.5, 2 }, { 3, 4 } }));
            Assert.Equal(1.5f, matrix[0, 0]);
            // Index [1, 0] is row 1, column 0, the entry 3 of the source array.
            Assert.Equal(3f, matrix[1, 0]);
        }

        [Fact]
        public void Job6_HashMap_NearbyAndNearestPoint()
        {
            var map = new HashMap2d<Point2d>(1.0);
            var points = new[] { new Point2d(0.5, 0.5), new Point2d(3.2, 0.1), new Point2d(-2.5, -2.5) };
            foreach (var p in points)
                map.AddPoint(p);

            // The query cell is empty, so the first non-empty ring answers.
            var target = new Point2d(2.6, 0.4);
            var nearby = map.GetNearbyPoints(target);
            Assert.Contains(points[1], nearby);
            Assert.DoesNotContain(points[2], nearby);
            // Distances from the target are about 2.1 for (0.5, 0.5), about 0.67 for (3.2, 0.1)
            // and about 6 for (-2.5, -2.5); Assert.Same requires the stored instance itself.
            Assert.Same(points[1], HashMap2d<Point2d>.GetNearestPoint(points, target));
        }

        [Fact]
        public void Job7_PointSets_SortCentreArea()
        {
            var square = new List<Point2d> { new Point2d(0, 0), new Point2d(0, 2), new Point2d(2, 2), new Point2d(2, 0) };
            // The loop runs clockwise, so the shoelace sum (0 - 4 - 4 + 0) / 2 gives -4.
            Assert.Equal(-4.0, square.Area());
            Assert.Equal(new Point2d(1, 1), square.Center());

            var ccw = new List<Point2d> { new Point2d(0, 0), new Point2d(2, 0), new Point2d(2, 2), new Point2d(0, 2) };
            var sorted = ccw.SortClockwise().ToList();
            Assert.Equal(new Point2d(0, 0), sorted[0]);
            Assert.Equal(new Point2d(0, 2), sorted[1]);
            // The sorted points run clockwise from (0, 0), so the area has the same sign as the
            // clockwise square above.
            Assert.Equal(-4.0, sorted.Area());
        }

        [Fact]
        public void Job25_AngleComparer_OrdersByTurnAroundAxis()
        {
            var x = Vector3d.XAxis;
            var y = Vector3d.YAxis;
            Assert.Equal(-1, new AngleComparer().Compare(x, y));
            // With true as its second argument, the comparer returns the reverse of the default
            // result.
            Assert.Equal(1, new AngleComparer(null, true).Compare(x, y));
            // Seen from -Z the same turn is clockwise.
            Assert.Equal(1, new AngleComparer(-Vector3d.ZAxis).Compare(x, y));
            // Around +X, Y turns into Z counter-clockwise.
            Assert.Equal(-1, new AngleComparer(Vector3d.XAxis).Compare(y, Vector3d.ZAxis));
            // Vectors pointing the same way are ordered by length.
            Assert.Equal(1, new AngleComparer().Compare(new Vector3d(2, 0, 0), x));

            // All around the circle the order starts at the X axis, and opposite vectors keep
            // one order whichever comes first.
            var around = new List<Vector3d> { -y, new Vector3d(-1, -1, 0), -x, y, new Vector3d(1, -1, 0), x };
            around.Sort(new AngleComparer());
            // atan2 gives -180..180 degrees, and adding 360 before % 360 maps it to 0..360, so the
            // order reads X, Y, -X, (-1, -1), -Y, (1, -1).
            Assert.Equal(new[] { 0.0, 90, 180, 225, 270, 315 }, around.Select(v => Math.Round((Math.Atan2(v.Y, v.X) * 180 / Math.PI + 360) % 360)));
            // Compare must be antisymmetric for List.Sort to give a consistent order, and this
            // holds even for opposite vectors.
            Assert.Equal(-new AngleComparer().Compare(-x, x), new AngleComparer().Compare(x, -x));
        }
    }
}
