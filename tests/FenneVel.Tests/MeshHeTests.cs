/*
 * Exercises the half-edge mesh MeshHe and the helpers that work on it. The areas covered are JSON
 * round trips, building and converting topology, removal and joining, triangle-to-quad conversion,
 * quality cleaning, element order changes, refinement, edge division, average plane and shape
 * extraction, and overlap queries. Each test builds its own mesh, mostly through Grid, and checks
 * vertex, edge and face counts before finishing with CheckIntegrity. MarkBorder gives a mesh the
 * boundary marks that the converters and cleaning get on meshed shapes. VertexAt and Nodes let
 * tests find vertices by position and compare meshes face by face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenneVel;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;
using Newtonsoft.Json;
using Xunit;

namespace FenneVel.Tests
{
    public class MeshHeTests
    {
        /// <summary>An nx by ny grid of unit squares, counterclockwise, as quads or two triangles each.</summary>
        private static MeshHe Grid(int nx, int ny, bool triangles = false, Func<int, int, bool> skip = null)
        {
            // Each cell passes fresh Point3d objects, yet later tests assert 9 vertices for a 2 by
            // 2 grid, so AddFaceMesh joins corners with equal coordinates into one vertex.
            var mesh = new MeshHe();
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    // The skip test leaves out a cell without removing its corners, as Job22 does
                    // to cut a square hole in the middle.
                    if (skip != null && skip(i, j)) continue;
                    // The corners run counterclockwise seen from +Z: a lower left, b lower right,
                    // c upper right, d upper left.
                    Point3d a = new(i, j, 0), b = new(i + 1, j, 0), c = new(i + 1, j + 1, 0), d = new(i, j + 1, 0);
                    if (triangles)
                    {
                        // Both triangles keep the counterclockwise turn and share the diagonal
                        // a–c, from (i, j) to (i + 1, j + 1); the overlap test relies on this when
                        // it follows a diagonal line.
                        mesh.AddFaceMesh(new[] { a, b, c });
                        mesh.AddFaceMesh(new[] { c, d, a });
                    }
                    else
                        mesh.AddFaceMesh(new[] { a, b, c, d });
                }
            return mesh;
        }

        /// <summary>Marks the naked edges and their vertices as boundary, as a meshed shape has them.</summary>
        private static void MarkBorder(MeshHe mesh)
        {
            // On a grid these are the perimeter edges, 8 of them for 2 by 2. Each edge's end
            // vertices are marked as well, so corner vertices get marked once per edge that
            // touches them.
            foreach (var e in mesh.GetNakedEdges())
            {
                e.MarkEdge = Mark.Boundary;
                foreach (var v in mesh.GetEdgeVertices(e)) v.MarkVertex = Mark.Boundary;
            }
        }

        /// <summary>
        /// Single throws unless exactly one vertex lies within 1e-9 of (x, y), so a typo in a test
        /// position fails loudly.
        /// </summary>
        private static MeshVertexHe VertexAt(MeshHe mesh, double x, double y)
            => mesh.Vertices.Single(v => Math.Abs(v.X - x) < 1e-9 && Math.Abs(v.Y - y) < 1e-9);

        /// <summary>
        /// Meshes are compared through node ids per face, so two meshes only match when their
        /// vertices are numbered alike.
        /// </summary>
        private static int[][] Nodes(MeshHe mesh) => mesh.Faces.Select(f => f.GetNodes()).ToArray();

        [Fact]
        public void Job14_Json_MeshHeRoundTripsWithTopology()
        {
            // Asking for Quad8s on a triangle mesh is checked below to give Tria6s faces, the
            // six-node counterpart, so the round trip also carries the extra edge nodes.
            var mesh = Grid(2, 2, true);
            MeshElementOrder.ChangeToOrder(mesh, MeshElementType.Quad8s);
            string json = JsonConvert.SerializeObject(mesh);
            var back = JsonConvert.DeserializeObject<MeshHe>(json);
            Assert.Equal(mesh.Vertices.Count, back.Vertices.Count);
            Assert.Equal(mesh.Edges.Count, back.Edges.Count);
            Assert.Equal(mesh.Faces.Count, back.Faces.Count);
            // Counts alone would not catch broken half-edge links after reading, hence the
            // integrity check on the copy.
            Assert.True(back.CheckIntegrity());
            Assert.Equal(Nodes(mesh), Nodes(back));
            Assert.All(back.Faces, f => Assert.Equal(MeshElementType.Tria6s, f.Type));

            // The graphic converter is passed to both the serialize and the deserialize call. For
            // 2 by 2 quads it must rebuild 3 x 3 = 9 vertices, 6 horizontal plus 6 vertical = 12
            // edges, 4 faces and 8 naked edges.
            var quads = Grid(2, 2);
            var converter = new GraphicMeshHeJsonConverter();
            var graphic = JsonConvert.DeserializeObject<MeshHe>(JsonConvert.SerializeObject(quads, converter), converter);
            Assert.Equal((9, 12, 4), (graphic.Vertices.Count, graphic.Edges.Count, graphic.Faces.Count));
            Assert.Equal(8, graphic.GetNakedEdges().Length);
            Assert.True(graphic.CheckIntegrity());
            Assert.Equal(Nodes(quads), Nodes(graphic));
        }

        [Fact]
        public void Job14_Json_ReadMeshGivesNewIdsAboveTheStoredOnes()
        {
            var strip = Grid(3, 1);
            // Face ids start as 0, 1, 2; removing the middle one leaves a gap at 1 in the stored
            // data.
            strip.RemoveFace(strip.Faces.GetElementById(1));
            var back = JsonConvert.DeserializeObject<MeshHe>(JsonConvert.SerializeObject(strip));
            // The new face is given id 3 rather than filling the gap at 1, as the next assertion
            // checks against 0, 2, 3.
            back.AddFaceMesh(new[] { new Point3d(3, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 1, 0), new Point3d(3, 1, 0) });
            Assert.Equal(new[] { 0, 2, 3 }, back.Faces.Select(f => f.Id));
            Assert.True(((MeshHe)back.Clone()).CheckIntegrity());
        }

        [Fact]
        public void Job17_Topology_BuildConvertCloneRenumber()
        {
            var mesh = Grid(2, 2);
            Assert.Equal((9, 12, 4), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
            Assert.Equal(8, mesh.GetNakedEdges().Length);
            Assert.True(mesh.CheckIntegrity());
            // The loops are counterclockwise: every face starts where it was given.
            Assert.All(mesh.Faces, f => Assert.Equal(4, mesh.GetFaceVertices(f).Length));
            // The first face's vertices are ids 0 to 3 in the order given, so vertices are
            // numbered as they first appear.
            Assert.Equal(new[] { 0, 1, 2, 3 }, mesh.GetFaceVertices(mesh.Faces.First()).Select(v => v.Id).ToArray());

            // One marked edge shows that edge marks survive the cast to Mesh and back.
            mesh.Edges.First().MarkEdge = Mark.Boundary;
            var plain = (Mesh)mesh;
            var again = (MeshHe)plain;
            Assert.Equal((9, 12, 4), (again.Vertices.Count, again.Edges.Count, again.Faces.Count));
            Assert.True(again.CheckIntegrity());
            Assert.Equal(Nodes(mesh), Nodes(again));
            Assert.Single(again.Edges, e => e.MarkEdge == Mark.Boundary);
            // Equals on the plain meshes checks the round trip as a whole, beyond the counts and
            // nodes.
            Assert.True(plain.Equals((Mesh)again));

            var clone = (MeshHe)mesh.Clone();
            Assert.True(clone.CheckIntegrity());
            Assert.Equal(Nodes(mesh), Nodes(clone));
            // Moving a vertex of the clone leaves the original at x = 1, so the clone owns its own
            // points.
            VertexAt(clone, 1, 1).Point.X = 5;
            Assert.Equal(1, VertexAt(mesh, 1, 1).X);
            // A face not yet linked to half edges differs from a linked one.
            Assert.False(new MeshFaceHe(MeshElementType.Quad4) == clone.Faces.First());

            // The first face is the only one at (0, 0). Removing it keeps all 12 edges, and
            // removing that corner vertex then drops its 2 edges, leaving 8 vertices and 10 edges
            // for Renumber to number from 0.
            mesh.RemoveFace(mesh.Faces.First());
            mesh.RemoveVertex(VertexAt(mesh, 0, 0));
            mesh.Renumber();
            Assert.Equal(Enumerable.Range(0, 8), mesh.Vertices.Select(v => v.Id));
            Assert.Equal(Enumerable.Range(0, 10), mesh.Edges.Select(e => e.Id));
            Assert.True(mesh.CheckIntegrity());
        }

        [Theory]
        [InlineData("face", 9, 12, 3, 10)]
        [InlineData("edge", 9, 11, 2, 10)]
        [InlineData("vertex", 8, 8, 0, 8)]
        public void Job17_Remove_KeepsIntegrity(string what, int vertices, int edges, int faces, int naked)
        {
            // Traced on the 2 by 2 grid: removing a face keeps every vertex and edge. Removing the
            // bottom inner edge also takes the two faces beside it. Removing the centre vertex
            // takes its 4 edges and every face, since all four faces touch it.
            var mesh = Grid(2, 2);
            var center = VertexAt(mesh, 1, 1);
            if (what == "face") mesh.RemoveFace(mesh.Faces.First());
            // Matches the edge on x = 1 from y = 0 to 1 in either direction, the one shared by the
            // two bottom cells.
            if (what == "edge") mesh.RemoveEdge(mesh.Edges.Single(e => e.Origin.X == 1 && e.Destination.X == 1 && Math.Min(e.Origin.Y, e.Destination.Y) == 0));
            if (what == "vertex") mesh.RemoveVertex(center);
            Assert.Equal((vertices, edges, faces), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
            Assert.Equal(naked, mesh.GetNakedEdges().Length);
            Assert.True(mesh.CheckIntegrity());
        }

        [Fact]
        public void Job17_RemoveVertex_DropsHierarchiesSoTheFaceCanBeAddedAgain()
        {
            var mesh = Grid(2, 1, true);
            // Both hierarchies exist before the removal. The vertex at (2, 0) belongs to a single
            // triangle, the one added back after the removal, so the counts return to 6 vertices
            // and 4 faces.
            mesh.UpdateVertexBVH();
            mesh.UpdateFaceBVH();
            mesh.RemoveVertex(VertexAt(mesh, 2, 0));
            Assert.Null(mesh.FaceBVH);
            mesh.AddFaceMesh(new[] { new Point3d(1, 0, 0), new Point3d(2, 0, 0), new Point3d(2, 1, 0) });
            Assert.Equal((6, 4), (mesh.Vertices.Count, mesh.Faces.Count));
            Assert.True(mesh.CheckIntegrity());
        }

        [Fact]
        public void Job17_JoinMesh_MergesSharedBorder()
        {
            // The grids share the column x = 2, so joining gives 9 + 9 - 3 = 15 vertices, 12 + 12
            // - 2 = 22 edges and 8 + 8 - 4 = 12 naked edges.
            var mesh = Grid(2, 2);
            var other = Grid(2, 2);
            other.Move(2, 0, 0);
            mesh.JoinMesh(other, out Dictionary<int, int> map);
            Assert.Equal(15, mesh.Vertices.Count);
            Assert.Equal(22, mesh.Edges.Count);
            Assert.Equal(8, mesh.Faces.Count);
            Assert.Equal(12, mesh.GetNakedEdges().Length);
            Assert.True(mesh.CheckIntegrity());
            // The vertices of the shared border map onto the ones already there.
            Assert.Equal(VertexAt(mesh, 2, 1).Id, map[VertexAt(other, 2, 1).Id]);
        }

        [Fact]
        public void Job17_AddFace_FoldAndClosedCube()
        {
            // Two quads folded at a right angle along their shared edge.
            var fold = new MeshHe();
            // The second quad runs its shared edge from (4, 1) to (1, 1), against the first quad's
            // direction. The fold therefore gets one shared edge and 4 + 4 - 2 = 6 naked ones.
            fold.AddFaceMesh(new[] { new Point3d(1, 1, 0), new Point3d(4, 1, 0), new Point3d(4, 3, 0), new Point3d(1, 3, 0) });
            fold.AddFaceMesh(new[] { new Point3d(4, 1, 0), new Point3d(1, 1, 0), new Point3d(1, 1, 2.5), new Point3d(4, 1, 2.5) });
            Assert.Equal(6, fold.GetNakedEdges().Length);
            Assert.True(fold.CheckIntegrity());

            // A unit cube of six outward quads, corner k at (k & 1, k >> 1 & 1, k >> 2).
            var cube = new Mesh();
            // Each index list turns outward through the corner rule above, e.g. 0, 2, 3, 1 is the
            // bottom z = 0 face seen from below.
            foreach (var f in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
                cube.AddFaceMesh(f.Select(k => new Point3d(k & 1, k >> 1 & 1, k >> 2)).ToArray());
            // Building the half-edge mesh from a plain Mesh must close the cube: 12 edges, each
            // with a face on both sides.
            var closed = new MeshHe(cube);
            Assert.Equal(12, closed.Edges.Count);
            Assert.All(closed.Edges, e => Assert.True(e.LeftFace != null && e.RightFace != null));
            Assert.True(closed.CheckIntegrity());
        }

        [Theory]
        [InlineData(new[] { 0, 3, 1, 2 }, 0)]
        [InlineData(new[] { 3, 0, 2, 1 }, 0)]
        [InlineData(new[] { 1, 2, 0, 3 }, 1)]
        [InlineData(new[] { 2, 1, 3, 0 }, 2)]
        public void AddFaceMesh_OrdersFansByAngleInThePlaneOfTheFaces(int[] order, int plane)
        {
            // Quads meeting only at the centre first; the grid lies in XY, in a vertical plane or in
            // XY given clockwise.
            var mesh = new MeshHe();
            // Both orders with k = 0 and 3 or 1 and 2 first add cells that touch only at (1, 1),
            // since cell k sits at (k % 2, k / 2). The fan around that vertex must then be ordered
            // by angle when the other cells arrive.
            foreach (int k in order)
            {
                int i = k % 2, j = k / 2;
                var points = new[] { new Point3d(i, j, 0), new Point3d(i + 1, j, 0), new Point3d(i + 1, j + 1, 0), new Point3d(i, j + 1, 0) };
                // The map (x, y) to (x, 0.3x, y) puts the grid in a vertical plane, so the
                // ordering cannot rely on the XY plane.
                if (plane == 1) points = points.Select(p => new Point3d(p.X, 0.3 * p.X, p.Y)).ToArray();
                if (plane == 2) points = points.Reverse().ToArray();
                mesh.AddFaceMesh(points);
            }
            Assert.Equal((9, 12), (mesh.Vertices.Count, mesh.Edges.Count));
            Assert.Equal(8, mesh.GetNakedEdges().Length);
            Assert.True(mesh.CheckIntegrity());
        }

        [Theory]
        [InlineData(4, 2)]
        [InlineData(3, 1)]
        public void Job19_ConverterTriaToQuad_ConvertsAndSplitsBack(int nx, int ny)
        {
            // The triangles get boundary marks before conversion, as a meshed shape has them.
            var mesh = Grid(nx, ny, true);
            MarkBorder(mesh);
            var quads = ConverterTriaToQuad.Convert(mesh);
            Assert.True(quads.CheckIntegrity());
            // An even border leaves no triangle; a strip of three squares needs centroid splits.
            Assert.All(quads.Faces, f => Assert.True(f.IsQuad));
            // Every cell is a unit square, so any valid conversion keeps the total area nx * ny.
            Assert.Equal(nx * ny, quads.Faces.Sum(f => quads.GetFaceArea(f)), 9);
            // Only the 4 x 2 grid must pair every triangle into one quad per cell; the 3 x 1 strip
            // is checked by area alone.
            if (ny > 1) Assert.Equal(nx * ny, quads.Faces.Count);

            int count = quads.Faces.Count;
            // The split into triangles builds a new mesh, leaving the quad mesh's face count as it
            // was, with two triangles per quad.
            var triangles = ConverterTriaToQuad.GetUnmodifiedAllTriangular(quads);
            Assert.Equal(count, quads.Faces.Count);
            Assert.Equal(2 * count, triangles.Faces.Count);
            Assert.All(triangles.Faces, f => Assert.True(f.IsTriangle));
            Assert.Equal(nx * ny, triangles.Faces.Sum(f => triangles.GetFaceArea(f)), 9);
            Assert.True(triangles.CheckIntegrity());
        }

        [Fact]
        public async Task Job19_Convert_EndsWhenNoTriangleCanPair()
        {
            // A fan of five triangles: every border half edge has its apex inside, and parity
            // refuses both merges.
            var fan = new MeshHe();
            // Five triangles 0.4 pi apart close the fan around the origin.
            for (int i = 0; i < 5; i++)
                fan.AddFaceMesh(new[] { new Point3d(0, 0, 0), new Point3d(Math.Cos(0.4 * Math.PI * i), Math.Sin(0.4 * Math.PI * i), 0),
                    new Point3d(Math.Cos(0.4 * Math.PI * (i + 1)), Math.Sin(0.4 * Math.PI * (i + 1)), 0) });
            MarkBorder(fan);
            // A quadrilateral whose merges leave a triangle with only quads and the border around it.
            var shape = new Shape2d();
            shape.Fill.Points = new[] { new Point3d(6, 0, 0), new Point3d(-2, 4, 0), new Point3d(-4, -2, 0), new Point3d(1, -3, 0) };
            // InitialMeshOnly is set so the conversion works on the first triangle mesh of the
            // quadrilateral.
            MeshHe lone = MeshHeHelper.BuildTriangleMesh(shape, new MeshGenerateOptions { MeshSize = 2, InitialMeshOnly = true });
            foreach (var mesh in new[] { fan, lone })
            {
                double area = mesh.Faces.Sum(f => f.GetArea());
                // WaitAsync makes the test fail with a timeout after ten seconds if Convert never
                // ends, rather than hanging the run.
                MeshHe quads = await Task.Run(() => ConverterTriaToQuad.Convert(mesh)).WaitAsync(TimeSpan.FromSeconds(10));
                Assert.True(quads.CheckIntegrity());
                Assert.Equal(area, quads.Faces.Sum(f => f.GetArea()), 9);
            }
        }

        [Fact]
        public void Job19_GetUnmodifiedAllTriangular_LeavesTrianglesAsTheyAre()
        {
            // The triangle (1, 0), (3, 0), (1, 2) has area 2. With the unit quad split in two,
            // that gives 3 triangles and area 3.
            var mixed = Grid(1, 1);
            mixed.AddFaceMesh(new[] { new Point3d(1, 0, 0), new Point3d(3, 0, 0), new Point3d(1, 2, 0) });
            var triangles = ConverterTriaToQuad.GetUnmodifiedAllTriangular(mixed);
            Assert.Equal(3, triangles.Faces.Count);
            Assert.All(triangles.Faces, f => Assert.True(f.IsTriangle));
            Assert.Equal(3, triangles.Faces.Sum(f => triangles.GetFaceArea(f)), 9);
            Assert.True(triangles.CheckIntegrity());
        }

        [Fact]
        public void Job20_QualityEnhancement_CleanAndEdgesSwapping()
        {
            // Two quads that share two sides: their common vertex has two edges only.
            var mesh = new MeshHe();
            // Both quads use the sides a–m and m–c, so m has only those two edges. Cleaning leaves
            // a single quad on a, b, c, d.
            Point3d a = new(0, 0, 0), b = new(2, 0, 0), c = new(2, 2, 0), d = new(0, 2, 0), m = new(1, 1, 0);
            mesh.AddFaceMesh(new[] { a, b, c, m });
            mesh.AddFaceMesh(new[] { a, m, c, d });
            MarkBorder(mesh);
            QuadMeshQualityEnhancement.Clean(mesh);
            Assert.Equal((4, 4, 1), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
            Assert.True(mesh.CheckIntegrity());

            // A dart (concave quad) is split into five quads around an inner one.
            var dart = new MeshHe();
            // The dart is concave at (2, 1). Its shoelace area is 6, and the five quads that
            // replace it must keep that area.
            dart.AddFaceMesh(new[] { new Point3d(0, 0, 0), new Point3d(2, 1, 0), new Point3d(4, 0, 0), new Point3d(2, 4, 0) });
            MarkBorder(dart);
            QuadMeshQualityEnhancement.Clean(dart);
            Assert.Equal((8, 12, 5), (dart.Vertices.Count, dart.Edges.Count, dart.Faces.Count));
            Assert.Equal(6, dart.Faces.Sum(f => dart.GetFaceArea(f)), 9);
            Assert.True(dart.CheckIntegrity());

            // Smoothing moves a free vertex to the mean of its neighbours.
            var grid = Grid(2, 2);
            MarkBorder(grid);
            var centre = VertexAt(grid, 1, 1);
            // The centre's neighbours are (1, 0), (2, 1), (1, 2) and (0, 1), whose mean is (1, 1),
            // so smoothing must undo the move to (1.3, 0.8).
            centre.Point.X = 1.3;
            centre.Point.Y = 0.8;
            QuadMeshQualityEnhancement.Clean(grid);
            Assert.Equal(1, centre.X, 9);
            Assert.Equal(1, centre.Y, 9);
            Assert.True(grid.CheckIntegrity());

            // A thin parallelogram split along its long diagonal swaps to the short one.
            foreach (int variant in new[] { 0, 1, 2 })
            {
                var pair = new MeshHe();
                // The diagonal p–r is sqrt(17), about 4.12 long, while q–s is sqrt(5), about 2.24.
                // After the swap, the same edge object runs between x = 1 and x = 3.
                Point3d p = new(0, 0, 0), q = new(3, 0, 0), r = new(4, 1, 0), s = new(1, 1, 0);
                pair.AddFaceMesh(new[] { p, q, r });
                pair.AddFaceMesh(new[] { r, s, p });
                var diagonal = pair.Edges.Single(e => e.LeftFace != null && e.RightFace != null);
                // The swap is reached three ways: over the whole mesh, on the shared edge, and
                // around the vertex q at (3, 0).
                bool swapped = variant == 0 ? TriaMeshQualityEnhancement.EdgesSwapping(pair)
                    : variant == 1 ? TriaMeshQualityEnhancement.EdgesSwapping(diagonal)
                    : TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(VertexAt(pair, 3, 0));
                Assert.True(swapped);
                Assert.Equal(new[] { 1.0, 3.0 }, new[] { diagonal.Origin.X, diagonal.Destination.X }.OrderBy(x => x));
                Assert.True(pair.CheckIntegrity());
                // With the short diagonal in place, a second pass finds nothing to swap and
                // returns false.
                Assert.False(TriaMeshQualityEnhancement.EdgesSwapping(pair));
            }
        }

        [Fact]
        public void Job20_Clean_RefusesASmoothingMoveThatFoldsATriangle()
        {
            // The mean of the ring lies beyond the notch at (0, 0.3): moving the centre there folds two triangles.
            var fan = new MeshHe();
            // The ring's mean is (0, 4.3 / 7), about (0, 0.61), above the notch at (0, 0.3).
            // Moving the centre there would fold triangles, so the summed area must stay as
            // before.
            var ring = new[] { new Point3d(1, -1, 0), new Point3d(1, 1, 0), new Point3d(0.5, 2, 0), new Point3d(0, 0.3, 0),
                               new Point3d(-0.5, 2, 0), new Point3d(-1, 1, 0), new Point3d(-1, -1, 0) };
            for (int i = 0; i < ring.Length; i++)
                fan.AddFaceMesh(new[] { new Point3d(0, 0, 0), ring[i], ring[(i + 1) % ring.Length] });
            MarkBorder(fan);
            double area = fan.Faces.Sum(f => fan.GetFaceArea(f));
            QuadMeshQualityEnhancement.Clean(fan);
            Assert.Equal(area, fan.Faces.Sum(f => fan.GetFaceArea(f)), 9);
        }

        /// <summary>
        /// Vertex counts on 2 by 2 quads: 9 corners, plus 12 edge midpoints for Quad8s = 21, plus 4
        /// centres for Quad9l = 25. Quad12s adds 2 and Quad16s 3 nodes per edge (33, 45). Quad16l
        /// and Quad25l form 7 x 7 and 9 x 9 lattices. Quad5 adds only the 4 centres.
        /// </summary>
        [Theory]
        [InlineData(MeshElementType.Quad4, 4, 9)]
        [InlineData(MeshElementType.Quad8s, 8, 21)]
        [InlineData(MeshElementType.Quad9l, 9, 25)]
        [InlineData(MeshElementType.Quad12s, 12, 33)]
        [InlineData(MeshElementType.Quad16l, 16, 49)]
        [InlineData(MeshElementType.Quad16s, 16, 45)]
        [InlineData(MeshElementType.Quad25l, 25, 81)]
        [InlineData(MeshElementType.Quad5, 5, 13)]
        public void Job21_ChangeToOrder_GivesEveryQuadItsNodes(MeshElementType type, int nodes, int vertices)
        {
            var mesh = Grid(2, 2);
            // A higher order first: its nodes must go when the order changes again.
            MeshElementOrder.ChangeToOrder(mesh, MeshElementType.Quad25l);
            MeshElementOrder.ChangeToOrder(mesh, type);
            Assert.All(mesh.Faces, f => Assert.Equal(nodes, f.GetNodes().Length));
            Assert.Equal(vertices, mesh.Vertices.Count);
            // Node ids must be exactly 0 to vertices - 1 with no gaps, so the mesh holds no
            // leftover nodes.
            Assert.Equal(Enumerable.Range(0, vertices), mesh.Faces.SelectMany(f => f.GetNodes()).Distinct().OrderBy(i => i));
            Assert.True(mesh.CheckIntegrity());
        }

        [Fact]
        public void Job21_Refinement_SplitsAndConversions()
        {
            var mixed = Grid(1, 1);
            mixed.AddFaceMesh(new[] { new Point3d(1, 0, 0), new Point3d(2, 0, 0), new Point3d(1, 1, 0) });
            // One quad and one triangle refine into seven quads.
            mixed.RefineToAllQuadrangles();
            Assert.Equal(7, mixed.Faces.Count);
            Assert.All(mixed.Faces, f => Assert.True(f.IsQuad));
            Assert.True(mixed.CheckIntegrity());

            var grid = Grid(2, 1);
            // RefineMesh returns a new mesh and leaves the grid at 2 faces. The result has 8 faces
            // on a 5 x 3 lattice of 15 vertices.
            var refined = grid.RefineMesh();
            Assert.Equal(2, grid.Faces.Count);
            Assert.Equal((8, 15), (refined.Faces.Count, refined.Vertices.Count));
            Assert.True(refined.CheckIntegrity());

            var quad9 = Grid(2, 1);
            MeshElementOrder.ChangeToOrder(quad9, MeshElementType.Quad9l);
            // Each Quad9 becomes 8 triangles and each Quad5 below becomes 4, giving 16 and 8 faces
            // for two quads.
            quad9.ConvertQuadrilateral9InEightTriangles();
            Assert.Equal(16, quad9.Faces.Count);
            Assert.True(quad9.CheckIntegrity());

            var quad5 = Grid(2, 1);
            MeshElementOrder.ChangeToOrder(quad5, MeshElementType.Quad5);
            quad5.ConvertQuadrilateral5InFourTriangles();
            Assert.Equal(8, quad5.Faces.Count);
            Assert.All(quad5.Faces, f => Assert.True(f.IsTriangle));
            Assert.True(quad5.CheckIntegrity());

            var tria = Grid(1, 1, true);
            // The first face is (0, 0), (1, 0), (1, 1), whose centroid is (2/3, 1/3). Splitting
            // adds 1 vertex and 3 edges, and turns 1 face into 3.
            tria.DivideTriangleInCentroid(tria.Faces.First());
            Assert.Equal((5, 8, 4), (tria.Vertices.Count, tria.Edges.Count, tria.Faces.Count));
            Assert.True(tria.CheckIntegrity());
            var centroid = tria.Vertices.Last();
            Assert.Equal(2.0 / 3, centroid.X, 9);
            Assert.Equal(1.0 / 3, centroid.Y, 9);

            // Merging the two triangles across a shared edge removes that edge (8 to 7) and one
            // face (4 to 3); splitting the quad again restores 8 and 4.
            var quad = tria.ConvertTwoTriangleInQuadrilateral(tria.Edges.First(e => e.LeftFace != null && e.RightFace != null));
            Assert.True(quad.IsQuad);
            Assert.Equal((7, 3), (tria.Edges.Count, tria.Faces.Count));
            Assert.True(tria.CheckIntegrity());
            var (f1, f2) = tria.ConvertQuadrilateralInTwoTriangle(quad);
            Assert.True(f1.IsTriangle && f2.IsTriangle);
            Assert.Equal((8, 4), (tria.Edges.Count, tria.Faces.Count));
            Assert.True(tria.CheckIntegrity());
        }

        [Theory]
        [InlineData(0, 4, 9, 6)]
        [InlineData(1, 4, 9, 7)]
        [InlineData(2, 3, 9, 9)]
        public void Job21_DivideEdgeInVertex_SharedOrNakedOnEitherSide(int side, int faces, int edges, int naked)
        {
            // 0: an edge of two triangles; 1: a border edge with its face on the left; 2: an edge
            // whose left face was removed.
            var mesh = Grid(2, 1, true);
            // Grid(2, 1, true) has 6 vertices, 9 edges, 4 faces and 6 naked edges. Side 2 removes
            // the left face of the inner edge on x = 1 before dividing.
            var edge = side == 0 ? mesh.Edges.First(e => e.LeftFace != null && e.RightFace != null)
                : side == 1 ? mesh.GetNakedEdges().First(e => e.Origin.Y == 0 && e.Destination.Y == 0)
                : mesh.Edges.Single(e => e.Origin.X == 1 && e.Destination.X == 1);
            if (side == 2) mesh.RemoveFace(edge.LeftFace);
            Assert.True(mesh.DivideEdgeInVertex(edge));
            // Dividing adds one vertex and one edge for the split, plus one edge and one face for
            // each side of the edge that has a face.
            int sides = side == 0 ? 2 : 1;
            Assert.Equal((7, edges + 1 + sides, faces + sides), (mesh.Vertices.Count, mesh.Edges.Count, mesh.Faces.Count));
            Assert.Equal(naked, mesh.GetNakedEdges().Length);
            Assert.True(mesh.CheckIntegrity());
        }

        [Fact]
        public void Job21_DivideEdgeInVertex_RefusedOnAQuadLeavesTheMesh()
        {
            var quad = Grid(1, 1);
            // A quad edge is refused, and the counts show the mesh is left untouched.
            Assert.False(quad.DivideEdgeInVertex(quad.Edges.First()));
            Assert.Equal((4, 4, 1), (quad.Vertices.Count, quad.Edges.Count, quad.Faces.Count));
            Assert.True(quad.CheckIntegrity());
        }

        [Fact]
        public void Job22_AveragePlaneAndShape()
        {
            // A 3 x 3 grid without its centre, tilted about the X axis.
            var mesh = Grid(3, 3, skip: (i, j) => i == 1 && j == 1);
            foreach (var v in mesh.Vertices)
                v.Point = new Point3d(v.X, 0.6 * v.Y, 0.8 * v.Y);
            var plane = mesh.AveragePlane();
            // The cross product of the plane vectors must be perpendicular to both directions of
            // the tilted grid, and P1 sits at x = 1.5, the middle of 0 to 3.
            var normal = plane.V1 ^ plane.V2;
            Assert.Equal(0, normal * new Vector3d(1, 0, 0), 9);
            Assert.Equal(0, normal * new Vector3d(0, 0.6, 0.8), 9);
            Assert.Equal(1.5, plane.P1.X, 9);

            // The outer border of the 3 x 3 grid has 12 vertices and the missing centre cell gives
            // a 4-point hole. The edges must still be Free after the call.
            var shape = mesh.GetShape(plane);
            Assert.Equal(12, shape.Fill.Points.Length);
            Assert.Single(shape.Holes);
            Assert.Equal(4, shape.Holes[0].Points.Length);
            Assert.All(mesh.Edges, e => Assert.Equal(Mark.Free, e.MarkEdge));
        }

        [Fact]
        public void Job23_Overlaps_EdgesVerticesAndInternalFaces()
        {
            var mesh = Grid(4, 4, true);
            // The bottom line from x = 0 to 3 lies on 3 unit edges; the line to (3, 1) follows no
            // grid line and finds none.
            Assert.True(mesh.FindEdgesOverlappingLine(new Line3d(new Point3d(0, 0, 0), new Point3d(3, 0, 0)), out List<MeshEdgeHe> edges));
            Assert.Equal(3, edges.Count);
            // The diagonal lies along triangle diagonals, so it passes the vertices at x = 1, 2
            // and 3.
            Assert.True(mesh.FindVerticesOverlappingLine(new Line3d(new Point3d(1, 1, 0), new Point3d(3, 3, 0)), out List<MeshVertexHe> diagonal));
            Assert.Equal(new[] { 1.0, 2, 3 }, diagonal.Select(v => v.X));
            Assert.False(mesh.FindEdgesOverlappingLine(new Line3d(new Point3d(0, 0, 0), new Point3d(3, 1, 0)), out edges));

            var square = new[] { new Point3d(1, 1, 0), new Point3d(3, 1, 0), new Point3d(3, 3, 0), new Point3d(1, 3, 0), new Point3d(1, 1, 0) };
            // The closed square of side 2 runs along 8 unit edges. Its first three points pass 5
            // vertices, and it encloses 4 cells, which makes 8 triangles, with 8 border vertices.
            Assert.True(mesh.FindEdgesOverlappingPolyline(square, out edges));
            Assert.Equal(8, edges.Count);
            Assert.True(mesh.FindVerticesOverlappingPolyline(square.Take(3).ToArray(), out List<MeshVertexHe> path));
            Assert.Equal(5, path.Count);
            Assert.True(mesh.FindFacesInternalPolyline(square, out List<MeshFaceHe> faces, out edges, out List<MeshVertexHe> border));
            Assert.Equal(8, faces.Count);
            Assert.All(faces, f => Assert.All(mesh.GetFaceVertices(f), v => Assert.InRange(v.X, 1, 3)));
            Assert.Equal(8, border.Count);

            // The same queries on the grid wrapped on a cylinder, compared unwrapped.
            var origin = new Point2d(0, 0);
            var axis = new Vector2d(0, 1);
            // The same origin, axis and value build the Cylinder that wraps the query points, so
            // mesh and queries are wrapped alike.
            MeshHelper.WrapMeshToCylinder(mesh, origin, axis, -3);
            var cylinder = new Cylinder(origin, axis, -3);
            var wrapped = square.Select(p => cylinder.WrapPlaneToCilinder(p)).ToArray();
            var frame = CoordinateSystem.Global;
            // Clears the vertex hierarchy after the vertices moved in the wrap.
            mesh.VertexBVH = null;
            // The transformed queries take the frame and cylinder and must reproduce the flat
            // results: 2 edges and 3 vertices on one side of the square, 5 on the three-point
            // path, and 8 inner faces.
            Assert.True(mesh.FindEdgesOverlappingLineTransform(new Line3d(wrapped[0], wrapped[1]), out edges, frame, cylinder));
            Assert.Equal(2, edges.Count);
            Assert.True(mesh.FindVerticesOverlappingLineTransform(new Line3d(wrapped[0], wrapped[1]), out List<MeshVertexHe> onCylinder, frame, cylinder));
            Assert.Equal(3, onCylinder.Count);
            Assert.True(mesh.FindVerticesOverlappingPolylineTransform(wrapped.Take(3).ToArray(), out path, frame, cylinder));
            Assert.Equal(5, path.Count);
            Assert.True(mesh.FindFacesInternalPolyline(wrapped, out faces, out edges, out border, 1e-4, frame, cylinder));
            Assert.Equal(8, faces.Count);
        }
    }
}
