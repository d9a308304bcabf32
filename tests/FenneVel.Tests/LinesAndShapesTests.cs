using System;
using System.Collections.Generic;
using System.Linq;
using FenneVel;
using FenneVel.Meshes;
using Xunit;

namespace FenneVel.Tests
{
    public class LinesAndShapesTests
    {
        private static void AssertPoint(double x, double y, double z, Point3d p, int precision = 9)
        {
            Assert.Equal(x, p.X, precision);
            Assert.Equal(y, p.Y, precision);
            Assert.Equal(z, p.Z, precision);
        }

        // Square 0..10 with the square hole 4..6.
        private static Shape2d SquareWithHole()
        {
            var shape = new Shape2d();
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0) };
            shape.Holes = new[]
            {
                new Polygon3d { Points = new[] { new Point3d(4, 4, 0), new Point3d(6, 4, 0), new Point3d(6, 6, 0), new Point3d(4, 6, 0) } }
            };
            return shape;
        }

        [Fact]
        public void Job3_Circle_PointsSegmentAndRegularPolygon()
        {
            var circle = new Circle2d(new Point2d(2, 3), 10);

            Assert.True(circle.IsPointInside(new Point3d(5, 5, 0)));
            Assert.False(circle.IsPointInside(new Point3d(5, 5, 0.5)));
            Assert.True(circle.IsPointOnCircle(new Point3d(12, 3, 0)));
            Assert.True(circle.IsLineInside(new Line3d(new Point3d(-5, 3, 0), new Point3d(9, 5, 0))));
            Assert.False(circle.IsLineInside(new Line3d(new Point3d(0, 0, 0), new Point3d(13, 3, 0))));

            Polygon2d polygon = circle.MakeRegularPolygon(5);
            Assert.Equal(12, polygon.Count);
            Assert.All(polygon, p => Assert.Equal(10.0, p.DistanceTo(circle.Center), 9));
            // Twelve vertices a sixth of pi apart: adjacent ones are 2 * 10 * sin(pi / 12) apart.
            Assert.Equal(20 * Math.Sin(Math.PI / 12), polygon[0].DistanceTo(polygon[1]), 9);
            Assert.Equal(6 * 100 * Math.Sin(Math.PI / 6), polygon.GetSignedArea(), 9);
        }

        [Fact]
        public void Job3_Circle_MovingACloneLeavesTheOriginal()
        {
            var circle = new Circle2d(new Point2d(1, 1), 2);
            var clone = (Circle2d)circle.Clone();
            clone.Move(5, 0, 0);
            Assert.Equal(new Point2d(6, 1), clone.Center);
            Assert.Equal(new Point2d(1, 1), circle.Center);
        }

        [Fact]
        public void Job4_Cylinder_WrapsAndUnwrapsPointThroughItsFrame()
        {
            var axisZ = new Vector3d(0, 1, 1);
            var cylinder = new Cylinder(new Point3d(1, 2, 3), 2.0, axisZ, new Vector3d(1, 0, 0));
            CoordinateSystem frame = cylinder.Coordinate;

            // A point of the tangent plane x = R, a quarter turn (arc pi) along local Y.
            Point3d onPlane = frame.ToGlobal(new Point3d(2.0, Math.PI, 0.5));
            Point3d wrapped = cylinder.WrapPlaneToCilinder(onPlane);

            AssertPoint(0.0, 2.0, 0.5, frame.ToLocal(wrapped));
            Point3d back = cylinder.UnwrapCilinderToPlane(wrapped);
            AssertPoint(onPlane.X, onPlane.Y, onPlane.Z, back);

            // The default cylinder stands at the origin, so it can be moved.
            var unit = new Cylinder();
            unit.Move(1, 2, 3);
            AssertPoint(1, 2, 3, unit.Origin);
        }

        [Theory]
        [InlineData(0.2, 0.2, 1, 0.2, 0.2, 0.5, true, 2.0)]    // towards -Z: hit at (0.2, 0.2, 0), twice the ray's length ahead
        [InlineData(0.2, 0.2, 1, 0.2, 0.2, 2, true, -1.0)]     // the same line pointing away: the hit is behind the start
        [InlineData(0.6, 0.6, 1, 0.6, 0.6, 0, false, 0)]       // beside the hypotenuse
        [InlineData(-0.1, 0.5, 1, -0.1, 0.5, 0, false, 0)]     // beside the vertical side
        [InlineData(0.2, 0.2, 1, 1.2, 0.2, 1, false, 0)]       // parallel to the triangle
        public void Plane_RayTriangleIntersection(double sx, double sy, double sz, double ex, double ey, double ez, bool expected, double t)
        {
            Point3d a = new Point3d(0, 0, 0), b = new Point3d(1, 0, 0), c = new Point3d(0, 1, 0);

            Assert.Equal(expected, Plane.GetIntersectionTriangleWihtRay(in a, in b, in c, new Point3d(sx, sy, sz), new Point3d(ex, ey, ez),
                                                                        out _, out _, out double rayT, out Point3d hit));
            if (expected)
            {
                Assert.Equal(t, rayT, 12);
                AssertPoint(0.2, 0.2, 0, hit);
            }
        }

        [Fact]
        public void PathHelpers_InsertKeepsPathPointsAndSpacingFindsEqualLine()
        {
            // The point lies on the second segment; the bisector checks rotate copies of the
            // segments, so the path points must not move.
            var path = new List<Point2d> { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10, 10) };
            MeshHelper.InsertPointInPath(path, new Point2d(10.00005, 5), 0.001);
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10.00005, 5), new Point2d(10, 10) }, path);

            // The spacing of a segment is found through a freshly built line with the same ends.
            var corners = new[] { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10, 10), new Point2d(0, 10) };
            var segments = Enumerable.Range(0, 4).Select(i => new Line2d(corners[i], corners[(i + 1) % 4])).ToList();
            var segmentsSpacing = new List<(Line2d, double)> { (new Line2d(new Point2d(0, 0), new Point2d(10, 0)), 2.0) };
            var options = new MeshGenerateOptions { MeshSize = 5 };

            List<Point2d> points = MeshHelper.BreakPolygonEven(options, segments, new Dictionary<Point2d, double>(), segmentsSpacing);

            // 5 points on the first side, 2 on each other side, and the closing point.
            Assert.Equal(12, points.Count);
            Assert.Equal(new Point2d(2, 0), points[1]);
        }

        [Fact]
        public void RebuildShapeWithSpacing_PathAcrossHoleSplitsInTwoAndItsEndsJoinTheHole()
        {
            Shape2d shape = SquareWithHole();
            var paths = new[] { new[] { new Point2d(1, 5), new Point2d(9, 5) } };
            var points = new[] { new Point2d(2, 2), new Point2d(20, 20) };

            MeshHelper.RebuildShapeWithSpacing(shape, new MeshGenerateOptions { MeshSize = 2.5 }, paths, points,
                                               out Shape2d rebuilt, out _, out var intersectionPaths, out var intersectionPoints, out _);

            // Each side of 10 is cut in 4; the clipped path ends are inserted into the hole.
            Assert.Equal(16, rebuilt.Fill.Count);
            AssertPoint(2.5, 0, 0, rebuilt.Fill[1]);
            Assert.Equal(new[] { new Point2d(4, 4), new Point2d(6, 4), new Point2d(6, 5), new Point2d(6, 6), new Point2d(4, 6), new Point2d(4, 5), new Point2d(4, 4) },
                         rebuilt.Holes[0].Points.Select(p => (Point2d)p));
            Assert.Equal(new[] { (new Point2d(1, 5), new Point2d(4, 5)), (new Point2d(6, 5), new Point2d(9, 5)) },
                         intersectionPaths.Select(p => (Assert.Single(p).Start, p[0].End)));
            Assert.Equal(new Point2d(2, 2), Assert.Single(intersectionPoints));
            Assert.Equal(4, shape.Fill.Count);
            Assert.Equal(4, shape.Holes[0].Count);
        }

        [Theory]
        [InlineData(1, 1, 3, 2, 1, true)]     // wholly inside: the same line comes back
        [InlineData(0, 2, 10, 2, 1, true)]    // along the boundary: inside
        [InlineData(4, 5, 4, 9, 1, true)]     // from the hole edge inwards
        [InlineData(11, 1, 15, 8, 0, false)]  // wholly outside: nothing
        [InlineData(5, 4.5, 5, 5.5, 0, false)] // inside the hole: nothing
        [InlineData(-5, 5, 2, 5, 1, false)]   // across the border: clipped at x = 0
        [InlineData(1, 5, 9, 5, 2, false)]    // across the hole: two pieces
        public void Shape_IntersectionClipsSegmentToRegion(double sx, double sy, double ex, double ey, int count, bool same)
        {
            var line = new Line2d(new Point2d(sx, sy), new Point2d(ex, ey));

            Line2d[] pieces = SquareWithHole().Intersection(line);

            Assert.Equal(count, pieces.Length);
            if (same)
                Assert.Same(line, pieces[0]);
            else if (count > 0)
            {
                Assert.NotSame(line, pieces[0]);
                Assert.Same(line.End, pieces[count - 1].End);
            }
        }

        [Theory]
        [InlineData(1, 1, true)]
        [InlineData(5, 5, false)]        // inside the hole
        [InlineData(4, 5, true)]         // on the hole boundary
        [InlineData(4.00005, 5, true)]   // within tolerance of the hole boundary
        [InlineData(10.00005, 5, true)]  // within tolerance outside the fill
        [InlineData(10.1, 5, false)]
        public void Shape_PointInsideFillAndOutsideHoles(double x, double y, bool expected)
        {
            Shape2d shape = SquareWithHole();

            Assert.Equal(expected, shape.IsPointInside(new Point2d(x, y), 1e-4));
        }

        [Fact]
        public void Shape_CloneIsDeep()
        {
            Shape2d shape = SquareWithHole();
            var clone = (Shape2d)shape.Clone();

            clone.Fill[0].X = 99;
            clone.Holes[0].Points = new[] { new Point3d(1, 1, 0), new Point3d(2, 1, 0), new Point3d(2, 2, 0) };

            Assert.Equal(0, shape.Fill[0].X);
            Assert.Equal(4, shape.Holes[0].Count);
            Assert.Equal(new Point2d(4, 4), shape.Holes2d[0][0]);
        }

        [Theory]
        [InlineData(false, 1.0)]                 // counter-clockwise in XY
        [InlineData(true, -1.0)]                 // clockwise in XY
        public void Polygon3d_AreaOfUnitSquareInXY(bool clockwise, double expected)
        {
            var points = new[] { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) };
            if (clockwise) Array.Reverse(points);

            Assert.Equal(expected, new Polygon3d { Points = points }.GetSignedArea(), 12);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Polygon3d_AreaOfUnitSquareInTiltedPlane(bool reversed)
        {
            // Unit square in the plane x + y + z = const, spanned by two orthonormal vectors.
            double s2 = Math.Sqrt(2), s6 = Math.Sqrt(6);
            var e1 = new Vector3d(1 / s2, -1 / s2, 0);
            var e2 = new Vector3d(1 / s6, 1 / s6, -2 / s6);
            var o = new Point3d(3, -1, 2);
            var points = new[] { o, o + e1, o + e1 + e2, o + e2 };
            if (reversed) Array.Reverse(points);

            var polygon = new Polygon3d { Points = points };
            Assert.Equal(1.0, Math.Abs(polygon.GetSignedArea()), 12);
            Point3d centre = o + (e1 + e2) * 0.5;
            AssertPoint(centre.X, centre.Y, centre.Z, polygon.GetCentroid(), 12);
        }

        [Fact]
        public void Polygon3d_CentroidWeighsByAreaAndAddSkipsRepeatedPoint()
        {
            // L shape: a 3 x 1 bar and a 1 x 1 square on its left end; the repeated (3, 0) is skipped.
            var polygon = new Polygon3d
            {
                { new Point3d(0, 0, 0), 0.001 }, { new Point3d(3, 0, 0), 0.001 }, { new Point3d(3.0005, 0, 0), 0.001 },
                { new Point3d(3, 1, 0), 0.001 }, { new Point3d(1, 1, 0), 0.001 }, { new Point3d(1, 2, 0), 0.001 },
                { new Point3d(0, 2, 0), 0.001 }
            };

            Assert.Equal(6, polygon.Count);
            Assert.Equal(4.0, polygon.GetSignedArea(), 12);
            // Area 3 at (1.5, 0.5) and area 1 at (0.5, 1.5).
            AssertPoint(1.25, 0.75, 0, polygon.GetCentroid(), 12);
            AssertPoint(8.0 / 6.0, 1, 0, polygon.GetCenter(), 12);
            Line3d[] edges = polygon.Explode().ToArray();
            Assert.Equal(6, edges.Length);
            Assert.Same(polygon[0], edges[5].End);
        }

        [Theory]
        [InlineData(0, 0, 10, 0, 5, -5, 5, 5, true, 5, 0)]      // crossing
        [InlineData(0, 0, 10, 0, 12, -5, 12, 5, false, 0, 0)]  // the lines cross beyond the end
        [InlineData(0, 0, 10, 0, 10, 0, 10, 5, true, 10, 0)]   // touching at an end
        [InlineData(0, 0, 10, 0, 0, 1, 10, 1, false, 0, 0)]    // parallel
        public void Line2d_SegmentIntersection(double ax, double ay, double bx, double by,
                                               double cx, double cy, double dx, double dy,
                                               bool expected, double px, double py)
        {
            var l1 = new Line2d(new Point2d(ax, ay), new Point2d(bx, by));
            var l2 = new Line2d(new Point2d(cx, cy), new Point2d(dx, dy));

            Assert.Equal(expected, l1.GetIntersection(l2, out Point2d p, 0.0001));
            if (expected)
                Assert.Equal(new Point2d(px, py), p);
        }

        [Theory]
        [InlineData(0, 3, 10, 3, true, 3)]    // parallel, facing
        [InlineData(12, -2, 4, -2, true, 2)]  // parallel, reversed, partly facing
        [InlineData(12, 3, 20, 3, false, 0)]  // parallel, but beyond the end
        [InlineData(0, 3, 10, 5, false, 0)]   // not parallel: ends 3 and 5 away
        public void Line2d_AreOffset(double sx, double sy, double ex, double ey, bool expected, double distance)
        {
            var a = new Line2d(new Point2d(0, 0), new Point2d(10, 0));
            var b = new Line2d(new Point2d(sx, sy), new Point2d(ex, ey));

            Assert.Equal(expected, Line2d.AreOffset(a, b, out double d, 1.0));
            if (expected)
                Assert.Equal(distance, d, 12);
        }

        [Theory]
        [InlineData(5, 2, 2)]      // left of the segment: inside a counter-clockwise loop
        [InlineData(5, -2, -2)]    // right of it
        [InlineData(13, 4, 5)]     // beside the end: distance from the end point
        [InlineData(5, 0.00001, 0)]
        public void Line2d_OrientedDistance(double x, double y, double expected)
        {
            var line = new Line2d(new Point2d(0, 0), new Point2d(10, 0));

            Assert.Equal(expected, line.OrientedDistFromSegment2D(new Point2d(x, y), 0.0001), 12);
        }

        [Fact]
        public void Line2d_ProjectionAndCopyRotation()
        {
            var line = new Line2d(new Point2d(0, 0), new Point2d(10, 0));
            Assert.Equal(new Point2d(13, 0), line.PointDistanceTo(new Point2d(13, 4)));
            Assert.True(line.IsPointOnLine(new Point2d(10.00005, 0), 0.0001));
            Assert.False(line.IsPointOnLine(new Point2d(10.1, 0), 0.0001));

            var copy = new Line2d(line);
            copy.Rotate(copy.Start, Math.PI / 2);
            Assert.Equal(0, copy.End.X, 12);
            Assert.Equal(10, copy.End.Y, 12);
            Assert.Equal(new Point2d(10, 0), line.End);
        }
    }
}
