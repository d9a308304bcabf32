/*
 * Tests for the half-edge triangle mesher, driven through MeshHeHelper and MeshHelper. They cover
 * building meshes from shapes with holes, constraint paths and extra points, locating the face
 * that holds a point, the limits that end refinement, and the 2D helper functions. The shared
 * fixtures are RectangleWithHole, Path and the OnPath and InHole predicates; each test builds its
 * own mesh from them. One test reuses a single options object across two builds, changing MeshSize
 * in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenneVel;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;
using Xunit;

namespace FenneVel.Tests
{
    public class MeshingTests
    {
        /// <summary>
        /// A 10 by 6 rectangle (area 60) with a 2 by 2 square hole (area 4), so every covering mesh
        /// must total 56. At mesh size 1 the outer perimeter of 32 and the hole perimeter of 8 give
        /// the 40 boundary segments asserted below.
        /// </summary>
        private static Shape2d RectangleWithHole()
        {
            var shape = new Shape2d();
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0) };
            shape.Holes = new[] { new Polygon3d { Points = new[] { new Point3d(4, 2, 0), new Point3d(6, 2, 0), new Point3d(6, 4, 0), new Point3d(4, 4, 0) } } };
            return shape;
        }

        /// <summary>
        /// Constraint polyline of two segments: (1,1)-(3,5) has length sqrt(4 + 16) = sqrt(20), and
        /// (3,5)-(9,5) has length 6. Neither segment crosses the hole at x 4..6, y 2..4.
        /// </summary>
        private static readonly Point2d[] Path = { new Point2d(1, 1), new Point2d(3, 5), new Point2d(9, 5) };

        /// <summary>
        /// Takes IPoint2d so mesh vertices can be passed directly; a point counts if it lies on
        /// either segment within 1e-9.
        /// </summary>
        private static bool OnPath(IPoint2d p) =>
            new Line2d(Path[0], Path[1]).IsPointOnLine(new Point2d(p.X, p.Y), 1e-9) || new Line2d(Path[1], Path[2]).IsPointOnLine(new Point2d(p.X, p.Y), 1e-9);

        /// <summary>
        /// Strict bounds shrunk by 1e-9, so vertices on the hole's own border (x = 4, y = 2, and so
        /// on) are not counted as inside it.
        /// </summary>
        private static bool InHole(IPoint2d p) => p.X > 4 + 1e-9 && p.X < 6 - 1e-9 && p.Y > 2 + 1e-9 && p.Y < 4 - 1e-9;

        [Fact]
        public void Job18_BuildTriangleMesh_CoversShapeButNotHole()
        {
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(RectangleWithHole(), new MeshGenerateOptions { MeshSize = 1.0 });

            Assert.True(mesh.CheckIntegrity());
            Assert.All(mesh.Faces, f => Assert.True(f.IsTriangle));
            // A total of 56 to nine digits shows the faces cover the rectangle but neither the
            // hole nor anything outside.
            Assert.Equal(56.0, mesh.Faces.Sum(f => f.GetArea()), 9);
            Assert.DoesNotContain(mesh.Vertices, v => InHole(v));
            // Together with the average check, edge lengths stay close to MeshSize 1: none reaches
            // 2 and the mean lies in 0.8..1.2.
            Assert.All(mesh.Edges, e => Assert.True(e.Length < 2.0));
            Assert.InRange(mesh.Edges.Average(e => e.Length), 0.8, 1.2);
            // The 32 + 8 border segments of length 1 stay whole; vertices were added inside.
            Assert.Equal(40, mesh.Edges.Count(e => e.IsBoundary));
            // Free vertices are the ones refinement placed away from the border and constraints.
            Assert.True(mesh.Vertices.Count(v => v.MarkVertex == Mark.Free) > 20);
            // Ids must run densely as 0, 1, 2, … in the order of the Vertices list.
            Assert.Equal(Enumerable.Range(0, mesh.Vertices.Count), mesh.Vertices.Select(v => v.Id));
        }

        [Fact]
        public void Job18_ConstrainedPathIsAChainOfInternalBoundaryEdges()
        {
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(RectangleWithHole(), new MeshGenerateOptions { MeshSize = 1.0 }, new[] { Path });

            // Edges created from the constraint path are flagged IsInternalBoundary, separately
            // from the outer and hole boundary.
            MeshEdgeHe[] chain = mesh.Edges.Where(e => e.IsInternalBoundary).ToArray();
            Assert.All(chain, e => Assert.True(OnPath(e.Origin) && OnPath(e.Destination)));
            // The chain length equals sqrt(20) + 6, so the path is covered once, with no gaps and
            // no overlaps.
            Assert.Equal(Math.Sqrt(20) + 6, chain.Sum(e => e.Length), 9);
            // A chain: two ends used once, every other vertex twice.
            int[] uses = chain.SelectMany(e => new[] { e.Origin.Id, e.Destination.Id }).GroupBy(id => id).Select(g => g.Count()).ToArray();
            // Counting each vertex id over the chain's endpoints: an open polyline has exactly two
            // ids used once.
            Assert.Equal(2, uses.Count(n => n == 1));
            Assert.All(uses, n => Assert.InRange(n, 1, 2));
            Assert.True(mesh.CheckIntegrity());
            Assert.Equal(56.0, mesh.Faces.Sum(f => f.GetArea()), 9);
        }

        [Fact]
        public void Job18_InitialMeshOnlyKeepsBorderAndConstraintVertices()
        {
            var options = new MeshGenerateOptions { MeshSize = 1.0, InitialMeshOnly = true };
            // InitialMeshOnly skips refinement. The extra point (20,20) lies outside the
            // rectangle; only (7.5,1.5) is checked to be present.
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(RectangleWithHole(), options, new[] { Path }, new[] { new Point2d(7.5, 1.5), new Point2d(20, 20) });

            // 32 + 8 border points, 5 + 7 path points less the shared corner, the point inside.
            Assert.Equal(52, mesh.Vertices.Count);
            Assert.Equal(40, mesh.Vertices.Count(v => v.MarkVertex == Mark.Boundary));
            Assert.Equal(12, mesh.Vertices.Count(v => v.MarkVertex == Mark.InternalBoundary));
            // Exact equality holds because the extra point is inserted with the coordinates given.
            Assert.Contains(mesh.Vertices, v => v.X == 7.5 && v.Y == 1.5);
            Assert.True(mesh.CheckIntegrity());
            Assert.Equal(56.0, mesh.Faces.Sum(f => f.GetArea()), 9);
        }

        [Fact]
        public void Job18_BuildInitialMeshAndFindContainingFace()
        {
            // The initial mesh triangulates only the input corners: 4 outer plus 4 hole vertices,
            // with 4 + 4 boundary edges.
            MeshHe initial = MeshHeHelper.BuildInitialTriangularMeshHe(RectangleWithHole());
            Assert.Equal(8, initial.Vertices.Count);
            Assert.Equal(56.0, initial.Faces.Sum(f => f.GetArea()), 9);
            Assert.Equal(8, initial.Edges.Count(e => e.IsBoundary));

            // Plain rectangle without a hole, so every sample point below lies in some face.
            var shape = new Shape2d();
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 6, 0), new Point3d(0, 6, 0) };
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(shape, new MeshGenerateOptions { MeshSize = 1.0 });
            // Sample points include one near a corner, one near the opposite corner and two
            // interior ones.
            foreach (var (x, y) in new[] { (0.3, 0.2), (9.1, 5.5), (5.0, 1.0), (3.3, 3.7) })
            {
                // The walk starts from the first face; nonnegative barycentric coordinates show
                // the returned face holds the point, boundary included.
                MeshFaceHe face = MeshHeHelper.FindContainingFace2d(mesh, mesh.Faces.First(), new Point2d(x, y));
                MeshVertexHe[] v = face.GetVertices();
                var (s1, s2, s3) = MeshHelper.TriangleAreaCoordinate2d(v[0], v[1], v[2], new Point2d(x, y));
                Assert.True(s1 >= 0 && s2 >= 0 && s3 >= 0);
            }
            // A point outside the mesh is found in no face.
            MeshVertexHe corner = mesh.Vertices.First(v => v.X == 0 && v.Y == 0);
            // The overload with out parameters returns false for (-1,-1), which is outside the
            // mesh, and leaves the face null.
            Assert.False(MeshHeHelper.FindContainingFace2d(mesh, corner, new Point2d(-1, -1), out MeshFaceHe outside, out _));
            Assert.Null(outside);
            // A point on an edge away from the start vertex is given as that edge.
            MeshEdgeHe far = mesh.Edges.First(e => e.LeftFace != null && e.RightFace != null && e.Origin.X > 3 && e.Destination.X > 3);
            var middle = (Point2d)(0.5 * (far.Origin.Point + far.Destination.Point));
            // The midpoint of that edge is reported as the edge itself, with no face.
            Assert.True(MeshHeHelper.FindContainingFace2d(mesh, corner, middle, out MeshFaceHe onEdge, out MeshEdgeHe edge));
            Assert.True(onEdge == null && edge == far);
        }

        [Fact]
        public void Job18_TriangularHoleIsLeftEmpty()
        {
            // A hole of three vertices has only marked edges, so no free edge tells it apart.
            var shape = new Shape2d();
            // A 4 by 4 square (area 16) minus a triangle with base 2 and height 2 (area 2) leaves
            // the 14 asserted below.
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 0), new Point3d(0, 4, 0) };
            shape.Holes = new[] { new Polygon3d { Points = new[] { new Point3d(1, 1, 0), new Point3d(3, 1, 0), new Point3d(2, 3, 0) } } };

            // Default options are used here, unlike the other tests.
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(shape, new MeshGenerateOptions());

            Assert.Equal(14.0, mesh.Faces.Sum(f => f.GetArea()), 9);
            Assert.True(mesh.CheckIntegrity());
        }

        [Fact]
        public void Job18_MinAngleIsMetBesideKeptEdgesExceptAtASharperCorner()
        {
            // No corner of the pentagon or of its holes is sharper than twice MinAngle.
            var options = new MeshGenerateOptions { MeshSize = 5, MinAngle = 20 * Math.PI / 180 };
            var shape = new Shape2d();
            // A regular pentagon of radius 6, starting at 90 degrees and stepping 72 degrees; its
            // interior angles are 108 degrees.
            shape.Fill.Points = Enumerable.Range(0, 5).Select(k => new Point3d(6 * Math.Cos((0.5 + 0.4 * k) * Math.PI), 6 * Math.Sin((0.5 + 0.4 * k) * Math.PI), 0)).ToArray();
            shape.Holes = new[]
            {
                new Polygon3d { Points = new[] { new Point3d(-3, -1, 0), new Point3d(-1, -1, 0), new Point3d(-1, 1, 0), new Point3d(-3, 1, 0) } },
                new Polygon3d { Points = new[] { new Point3d(1, -1, 0), new Point3d(3, -1, 0), new Point3d(2, 1, 0) } },
            };
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(shape, options);
            // Every face meets the 20-degree minimum.
            Assert.All(mesh.Faces, f => Assert.True(MeshHelper.GetMinAngle(f.GetVertices()) >= options.MinAngle));

            // A 10 degree corner is left as it is, and refinement ends instead of splitting ever closer to it.
            var wedge = new Shape2d();
            // The corner at the origin is pi/18, that is 10 degrees, below the 20-degree MinAngle
            // that is still set.
            wedge.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10 * Math.Cos(Math.PI / 18), 10 * Math.Sin(Math.PI / 18), 0) };
            // Only MeshSize changes; MinAngle carries over from the pentagon run.
            options.MeshSize = 1;
            mesh = MeshHeHelper.BuildTriangleMesh(wedge, options);
            // The vertex bound shows that refinement terminated.
            Assert.True(mesh.Vertices.Count < 100);
            // Any face under MinAngle must touch the 10-degree corner at (0,0).
            Assert.All(mesh.Faces.Where(f => MeshHelper.GetMinAngle(f.GetVertices()) < options.MinAngle), f => Assert.Contains(f.GetVertices(), v => v.X == 0 && v.Y == 0));
        }

        [Fact]
        public void Refinement_StopsAtMaxVerticesCount()
        {
            // Smoothing is off so that the count reflects refinement alone.
            var options = new MeshGenerateOptions { MeshSize = 1.0, MaxVerticesCount = 60, Smooth = false };
            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(RectangleWithHole(), options);

            // Refinement stops at exactly the MaxVerticesCount limit and still leaves a valid mesh
            // that covers the whole shape.
            Assert.Equal(60, mesh.Vertices.Count);
            Assert.True(mesh.CheckIntegrity());
            Assert.Equal(56.0, mesh.Faces.Sum(f => f.GetArea()), 9);
        }

        [Fact]
        public void Refinement_SplitsLongBorderEdgesThatCentresEncroach()
        {
            // Sides of 1.9 are not divided at mesh size 1, and the triangles on them need
            // vertices close to the border: the border is split rather than left with edges
            // longer than sqrt(2) times the mesh size.
            var shape = new Shape2d();
            // The square has side 1.9, area 3.61 and perimeter 7.6.
            shape.Fill.Points = new[] { new Point3d(0, 0, 0), new Point3d(1.9, 0, 0), new Point3d(1.9, 1.9, 0), new Point3d(0, 1.9, 0) };

            MeshHe mesh = MeshHeHelper.BuildTriangleMesh(shape, new MeshGenerateOptions { MeshSize = 1.0, Smooth = false });

            // sqrt(2) times MeshSize 1 is the longest edge allowed.
            Assert.All(mesh.Edges, e => Assert.True(e.Length <= Math.Sqrt(2.0) + 1e-9));
            // The boundary edges still sum to 7.6, so border splits stay on the border.
            Assert.Equal(1.9 * 4, mesh.Edges.Where(e => e.IsBoundary).Sum(e => e.Length), 9);
            Assert.Equal(3.61, mesh.Faces.Sum(f => f.GetArea()), 9);
            Assert.True(mesh.CheckIntegrity());
        }

        /// <summary>
        /// xUnit applies Timeout only to async tests, so the build runs through Task.Run and is
        /// awaited.
        /// </summary>
        [Fact(Timeout = 60000)]
        public async Task Refinement_EndsForAMinAngleAboveThirtyDegrees()
        {
            // Circumcentres of triangles over 30 degrees come closer than their shortest edge;
            // inserting them anyway would go on for ever.
            var options = new MeshGenerateOptions { MeshSize = 1.0, MinAngle = 45 * Math.PI / 180 };
            MeshHe mesh = await Task.Run(() => MeshHeHelper.BuildTriangleMesh(RectangleWithHole(), options));

            Assert.True(mesh.CheckIntegrity());
            Assert.Equal(56.0, mesh.Faces.Sum(f => f.GetArea()), 9);
            // The vertex bound shows that a 45-degree request does not make refinement run without
            // end.
            Assert.True(mesh.Vertices.Count < 200);
        }

        [Fact]
        public void Job24_MeshHelper2dHelpers()
        {
            // Division: the end point is left out; an even count is forced on request.
            Point2d[] even = MeshHelper.EvenDivideSegment(new Point2d(0, 0), new Point2d(10, 0), 3, true);
            Assert.Equal(new[] { 0.0, 2.5, 5.0, 7.5 }, even.Select(p => p.X));
            // Without forcing, 3 segments give 3 points.
            Assert.Equal(3, MeshHelper.EvenDivideSegment(new Point2d(0, 0), new Point2d(10, 0), 3, false).Length);
            // Graded: steps grow from the fine end towards the segment spacing.
            double[] xs = MeshHelper.DivideSegmentSpacing(new Point2d(0, 0), new Point2d(10, 0), 0.5, 2, 2, 1.5)
                .Select(p => p.X).Concat(new[] { 10.0 }).ToArray();
            // Step sizes are differences of consecutive x values, after appending the end point
            // 10.
            double[] steps = xs.Skip(1).Zip(xs, (next, x) => next - x).ToArray();
            Assert.True(steps[0] < steps[steps.Length / 2]);
            Assert.All(steps, step => Assert.InRange(step, 0.2, 2.0 + 1e-9));

            // Cleaning drops the later of two close points, but keeps the last point of the path.
            var path = new List<Point2d> { new Point2d(0, 0), new Point2d(0.00001, 0), new Point2d(1, 0), new Point2d(2, 0), new Point2d(2.00001, 0) };
            // At tolerance 0.001, (0.00001,0) is dropped against (0,0). The pair (2,0) and
            // (2.00001,0) loses (2,0), because the path's last point is kept.
            MeshHelper.CleanPointsInPath(path, 0.001);
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(1, 0), new Point2d(2.00001, 0) }, path);

            // Spacing only decreases, and travels along the path by the progression.
            var spacing = new Dictionary<Point2d, double>();
            // The first value for a point is stored and returns true. A larger value returns
            // false, and so does 0.
            Assert.True(MeshHelper.UpdatePointSpacing(spacing, new Point2d(0, 0), 2));
            Assert.False(MeshHelper.UpdatePointSpacing(spacing, new Point2d(0, 0), 3));
            Assert.False(MeshHelper.UpdatePointSpacing(spacing, new Point2d(0, 0), 0));
            // A closed loop, with its first point repeated at the end.
            var loop = new List<Point2d> { new Point2d(0, 0), new Point2d(4, 0), new Point2d(4, 4), new Point2d(0, 0) };
            MeshHelper.UpdateClosestSpacing(loop, spacing, 0, 2, true, 1.5);
            // (4,0) is 4 away from (0,0), whose spacing is 2; its spacing must end up between 2
            // and 6.
            Assert.InRange(spacing[new Point2d(4, 0)], 2.0, 6.0);

            // Rebuild: the border divided at mesh size, the hole loop closed, the input unchanged.
            Shape2d input = RectangleWithHole();
            // The rectangle's perimeter of 32 at spacing 1 gives 32 fill points. The hole has 8
            // points plus its repeated first point, 9 in all. The input keeps its 4 corners.
            MeshHelper.RebuildShapeWithSpacing(input, new MeshGenerateOptions { MeshSize = 1 }, new[] { Path }, new[] { new Point2d(7, 1) },
                out Shape2d shape, out _, out List<List<Line2d>> paths, out List<Point2d> points, out _);
            Assert.Equal(32, shape.Fill.Count);
            Assert.Equal(9, shape.Holes[0].Count);
            Assert.Equal(4, input.Fill.Count);
            Assert.Equal(10, paths.Single().Count);
            Assert.Equal(new Point2d(7, 1), points.Single());

            // Areas and barycentric coordinates.
            Assert.Equal(-0.5, MeshHelper.TriangleArea2d(new Point2d(0, 0), new Point2d(0, 1), new Point2d(1, 0)));
            // The triangle on the line above is clockwise, hence the signed area of -0.5. For
            // (0.25,0.25), the weight of the first vertex is 1 - 0.25 - 0.25 = 0.5.
            Assert.Equal((0.5, 0.25, 0.25), MeshHelper.TriangleAreaCoordinate2d(new Point2d(0, 0), new Point2d(1, 0), new Point2d(0, 1), new Point2d(0.25, 0.25)));

            // Outer figures hold the box.
            var box = new BoundingBox2d();
            box.Update(new[] { new Point2d(0, 0), new Point2d(2, 1) });
            // The box spans 0..2 by 0..1; each corner grown by the 0.1 margin must lie in the
            // outer triangle.
            var (a, b, c) = MeshHelper.GetOuterTriangle(box, 0.1);
            foreach (Point2d corner in new[] { new Point2d(-0.1, -0.1), new Point2d(2.1, -0.1), new Point2d(2.1, 1.1), new Point2d(-0.1, 1.1) })
            {
                var (s1, s2, s3) = MeshHelper.TriangleAreaCoordinate2d(a, b, c, corner);
                Assert.True(s1 >= 0 && s2 >= 0 && s3 >= 0);
            }
            // A margin of 1 gives a 4 by 3 rectangle of area 12, split into two triangles.
            MeshHe rectangle = MeshHelper.GetMeshOuterRectangle(MeshHelper.GetOuterRectangle(box, 1));
            Assert.Equal(2, rectangle.Faces.Count);
            Assert.Equal(4, rectangle.Edges.Count(e => e.IsBoundary));
            Assert.Equal(12.0, rectangle.Faces.Sum(f => f.GetArea()), 9);

            // In the 3-4-5 triangle the smallest angle is opposite the side of 3, and its cosine
            // is 4/5 = 0.8.
            Assert.Equal(Math.Acos(0.8), MeshHelper.GetMinAngle(new Point2d(0, 0), new Point2d(4, 0), new Point2d(4, 3)), 12);
            Assert.Equal(5.0, MeshHelper.Distance(new Point2d(1, 1), new Point2d(4, 5)));
        }

        [Theory]
        [InlineData(0.9, 0.9, true)]
        [InlineData(1.0, 1.0, true)]   // on the circle counts as inside
        [InlineData(2.0, 2.0, false)]
        public void PointLiesInCircumcircle_OfCounterClockwiseTriangle(double x, double y, bool expected)
        {
            // The circumcircle has centre (0.5,0.5) and radius sqrt(0.5). (0.9,0.9) is about 0.57
            // from the centre, (1,1) lies on the circle and (2,2) is about 2.12 away.
            Assert.Equal(expected, MeshHelper.PointLiesInCircumcircle(new Point2d(0, 0), new Point2d(1, 0), new Point2d(0, 1), new Point2d(x, y)));
        }
    }
}
