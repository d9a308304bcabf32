/*
 * Unit tests for a mesh library check its behaviour with small fixtures whose expected counts,
 * areas and ids can be worked out by hand. They cover building meshes from polygons and faces, the
 * id-keyed element collections, copying and equality, measures, transforms and cutting, ray and
 * neighbour searches, JSON round trips, CAD script text and quality checks. The helpers P and
 * TwoTriangles build those fixtures, and each test makes its own meshes. The one global a test
 * changes, the current culture, is put back inside that test. Where a test builds a search
 * structure before a Move, Cut or AddVolumeMesh, it checks that the next query sees the change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using FenneVel;
using FenneVel.BVH;
using FenneVel.Collections;
using FenneVel.Meshes;
using Newtonsoft.Json;
using Xunit;

namespace FenneVel.Tests
{
    public class MeshTests
    {
        /// <summary>
        /// Gives z a default of 0, so most fixtures lie flat in the XY plane, which the ray, cut
        /// and wrap tests rely on.
        /// </summary>
        private static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        /// <summary>Unit square as two triangles (0,1,2) and (0,2,3) sharing the diagonal 0-2.</summary>
        private static Mesh TwoTriangles(double side = 1)
        {
            var mesh = new Mesh();
            // The second face repeats the corners (0,0) and (side,side), which AddFaceMesh merges
            // into the existing vertices. That gives 4 vertices, 5 edges and, for side 2, a total
            // area of 4, as the later tests assume.
            mesh.AddFaceMesh(new[] { P(0, 0), P(side, 0), P(side, side) });
            mesh.AddFaceMesh(new[] { P(0, 0), P(side, side), P(0, side) });
            return mesh;
        }

        /// <summary>
        /// Sums FaceArea over every face; the cut and refinement tests use it to check that
        /// splitting faces keeps the covered area unchanged.
        /// </summary>
        private static double TotalArea(Mesh mesh) => mesh.Faces.Sum(f => mesh.FaceArea(f));

        [Fact]
        public void Job7_TriangulateAndMassCenter()
        {
            // Parallel sides 4 and 2 with height 2 give an area of (4 + 2) / 2 × 2 = 6, split into
            // two triangles over the same four corners.
            var trapezoid = new List<Point3d> { P(0, 0), P(4, 0), P(3, 2), P(1, 2) };
            // Triangulate is handed a copy, so the trapezoid list that MassCenter reads below
            // still holds the four corners, whatever Triangulate does with its input.
            Mesh mesh = new List<Point3d>(trapezoid).Triangulate();
            Assert.Equal(2, mesh.FacesCount);
            Assert.Equal(4, mesh.VerticesCount);
            Assert.Equal(6, TotalArea(mesh), 9);

            // Area-weighted, so not the mean (2, 1) of the corners.
            Point3d c = trapezoid.MassCenter();
            // x is 2 by symmetry about x = 2. y is h/3 × (a + 2b)/(a + b) = 2/3 × 8/6 = 8/9, with
            // bottom a = 4 and top b = 2.
            Assert.Equal(2, c.X, 9);
            Assert.Equal(8.0 / 9.0, c.Y, 9);
        }

        [Fact]
        public void Job8_MeshBaseCollection_IdsLookupAndValueMembership()
        {
            var faces = new MeshBaseCollection<MeshFace>();
            // An explicit id is kept (5), and an automatic id is one above the largest so far (6).
            // An Id set on the face itself wins (2) even below the maximum, and the next automatic
            // id is still 7.
            Assert.Equal(5, faces.Add(new MeshFace(0, 1, 2), 5));
            Assert.Equal(6, faces.Add(new MeshFace(1, 2, 3)));
            Assert.Equal(2, faces.Add(new MeshFace(2, 3, 4) { Id = 2 }));
            Assert.Equal(7, faces.Add(new MeshFace(3, 4, 5)));
            Assert.Equal(7, faces.GetMaxId());

            // Lookup by id gives null for an unknown id, while the indexer works by position:
            // index 3 is the fourth face added.
            Assert.Equal(new MeshFace(1, 2, 3), faces.GetElementById(6));
            Assert.Null(faces.GetElementById(99));
            Assert.Equal(new MeshFace(3, 4, 5), faces[3]);

            // Contains and Remove go by value; AddUnique finds the equal face.
            bool contained = faces.Contains(new MeshFace(2, 3, 4));
            // AddUnique stores nothing here and returns the id 2 of the equal face already held,
            // which is why the count after one Remove is 3, not 4.
            Assert.Equal(2, faces.AddUnique(new MeshFace(2, 3, 4)));
            Assert.True(faces.Remove(new MeshFace(2, 3, 4)));
            Assert.True(contained && !faces.Contains(new MeshFace(2, 3, 4)));
            Assert.Equal(3, faces.Count);

            // After the face at position 2 is removed, the positions are 0: id 5, 1: id 6, 2: id
            // 7, so the map entry for id 6 holds position 1.
            Assert.Equal(new List<int> { 1 }, faces.GetElementIdMap()[6]);
            Assert.True(faces.RemoveById(7));
            // Once id 7 is gone, the maximum id falls back to the largest id still stored.
            Assert.Equal(6, faces.GetMaxId());
            Assert.Equal(new[] { 5, 6 }, faces.Select(f => f.Id));

            // The linked list finds only the same instance.
            var list = new MeshBaseLinkedList<MeshFace>();
            var face = new MeshFace(0, 1, 2);
            // AddRange keeps the preset id 4, gives the id-less face 5 and returns the ids in
            // input order.
            Assert.Equal(new[] { 4, 5 }, list.AddRange(new[] { new MeshFace(1, 2, 3) { Id = 4 }, face }));
            bool byReference = list.Contains(face) && !list.Contains(new MeshFace(0, 1, 2));
            Assert.True(byReference && list.Remove(face) && list.Count == 1);
            // MeshBaseCollection answers null for an unknown id, but the linked list throws for an
            // id it no longer holds.
            Assert.Throws<KeyNotFoundException>(() => list.GetElementById(5));
        }

        [Fact]
        public void Job8_LinkedList_SetterAddAndReadBackKeepMapAndMaxId()
        {
            var list = new MeshBaseLinkedList<MeshFace>();
            var old = new MeshFace(0, 1, 2);
            list.Add(old);
            var face = new MeshFace(1, 2, 3) { Id = 7 };
            // The setter replaces the element at position 0, which drops the old instance from
            // membership, so removing it afterwards fails.
            list[0] = face;
            Assert.True(list.Contains(face) && !list.Contains(old));
            Assert.False(list.Remove(old));
            // 8 is one above the id 7 that came in through the setter, so the setter also raises
            // the maximum id.
            Assert.Equal(8, list.Add(new MeshFace(2, 3, 4)));

            // The same instance is not added twice, so one Remove takes it out.
            Assert.Throws<ArgumentException>(() => list.Add(face));
            Assert.True(list.Remove(face) && !list.Contains(face));

            // Read back from its serialized list, the next automatic id is above the stored ones.
#pragma warning disable SYSLIB0050 // the list is read back through its ISerializable constructor
            var info = new SerializationInfo(typeof(MeshBaseLinkedList<MeshFace>), new FormatterConverter());
#pragma warning restore SYSLIB0050
            // GetObjectData writes the list into info, and ReadBack rebuilds a list from it. The
            // stored list holds only the face with id 8, so the next automatic id is 9.
            list.GetObjectData(info, default);
            Assert.Equal(9, new ReadBack(info).Add(new MeshFace(3, 4, 5)));
        }

        /// <summary>
        /// Gives the test a public constructor that passes info to the base list's serialization
        /// constructor with a default StreamingContext.
        /// </summary>
        private class ReadBack : MeshBaseLinkedList<MeshFace>
        {
            public ReadBack(SerializationInfo info) : base(info, default) { }
        }

        [Fact]
        public void Job9_BuildAndCopy()
        {
            Mesh mesh = TwoTriangles();
            // A corner within tolerance of an existing vertex is merged into it.
            mesh.AddFaceMesh(new[] { P(1, 0), P(2, 0), P(1.00001, 1) });
            // (1,0) and (1.00001,1) merge into vertices 1 and 2, and only (2,0) is new, as vertex
            // 4. That adds edges 1-4 and 4-2 while 1-2 is shared, for 5 vertices and 7 edges.
            Assert.Equal(5, mesh.VerticesCount);
            Assert.Equal(7, mesh.EdgesCount);
            Assert.Equal(new[] { 1, 4, 2 }, mesh.Faces[2].GetNodes());

            // The six prism corners at z = 1 and z = 2 are far from every existing vertex, so they
            // become vertices 5 to 10. The triangular prism adds 3 + 3 triangle edges and 3
            // vertical ones, so 7 + 9 = 16.
            int volume = mesh.AddVolumeMesh(new[] { P(0, 0, 1), P(1, 0, 1), P(0, 1, 1), P(0, 0, 2), P(1, 0, 2), P(0, 1, 2) }
                .Select(p => new MeshVertex(p)).ToArray());
            Assert.Equal(11, mesh.VerticesCount);
            Assert.Equal(16, mesh.EdgesCount);
            Assert.True(mesh.VolumeExists(new[] { 5, 6, 7, 8, 9, 10 }));
            Assert.False(mesh.GetVolume(volume).IsQuadrangularPrism);

            // A new vertex gets the next id, 11. A second one 0.00001 away is merged, and that
            // call returns the same 11, so the count reaches only 12.
            Assert.Equal(11, mesh.AddVertex(new MeshVertex(P(5, 5))));
            Assert.Equal(11, mesh.AddVertex(new MeshVertex(P(5, 5.00001))));
            Assert.Equal(12, mesh.VerticesCount);

            // The copy compares equal and has the same hash. Changing a copied point leaves the
            // source at x = 0, so the copy holds its own points.
            var copy = new Mesh(mesh);
            Assert.True(copy == mesh);
            Assert.Equal(mesh.GetHashCode(), copy.GetHashCode());
            copy.Vertices[0].Point.X = 9;
            Assert.Equal(0, mesh.Vertices[0].Point.X);

            // Passing true renumbers the copy. Here every id is shifted by 12, the source's vertex
            // count, so face nodes 0,1,2 become 12,13,14 and volume nodes 5 to 10 become 17 to 22.
            var renumbered = new Mesh(mesh, true);
            Assert.Equal(12, renumbered.Vertices[0].Id);
            Assert.Equal(new[] { 12, 13, 14 }, renumbered.Faces[0].GetNodes());
            Assert.Equal(new[] { 17, 18, 19, 20, 21, 22 }, renumbered.Volumes[0].GetNodes());
            Assert.False(renumbered == mesh);

            // Equality and hash ignore the order of the elements.
            var reordered = new Mesh();
            // Clones go straight into the element collections rather than through the Add*Mesh
            // methods, so each element keeps its id and nothing is merged.
            foreach (var v in mesh.Vertices.Reverse()) reordered.Vertices.Add((MeshVertex)v.Clone());
            foreach (var f in mesh.Faces.Reverse()) reordered.Faces.Add((MeshFace)f.Clone());
            foreach (var e in mesh.Edges.Reverse()) reordered.Edges.Add((MeshEdge)e.Clone());
            foreach (var vol in mesh.Volumes) reordered.Volumes.Add((MeshVolume)vol.Clone());
            Assert.Equal(mesh, reordered);
            Assert.Equal(mesh.GetHashCode(), reordered.GetHashCode());
        }

        [Fact]
        public void Job9_AddVertexAfterAddVolumeMeshFindsItsCorner()
        {
            Mesh mesh = TwoTriangles();
            // This FindNeighbours call builds the vertex search structure before the volume
            // exists. The test then checks that AddVolumeMesh leaves it able to find the new
            // corners: (1,0,1), id 5 after vertices 0 to 3, is matched rather than added.
            mesh.FindNeighbours(P(0, 0), 0.1);
            mesh.AddVolumeMesh(new[] { P(0, 0, 1), P(1, 0, 1), P(0, 1, 1), P(0, 0, 2), P(1, 0, 2), P(0, 1, 2) }
                .Select(p => new MeshVertex(p)).ToArray());
            Assert.Equal(5, mesh.AddVertex(new MeshVertex(P(1, 0, 1))));
            Assert.Equal(10, mesh.VerticesCount);
        }

        [Fact]
        public void AddFaceMesh_MergesOnlyWithinTolerance()
        {
            var mesh = new Mesh();
            mesh.AddFaceMesh(new[] { P(0, 0), P(1, 0), P(1, 1) });
            // (1,1) merges, but (0.001,0) lies outside the tolerance that merged a 0.00001 offset
            // in Job9. So it and (0,1) are new, giving 3 + 2 = 5.
            mesh.AddFaceMesh(new[] { P(0.001, 0), P(1, 1), P(0, 1) });
            Assert.Equal(5, mesh.VerticesCount);
        }

        [Fact]
        public void Job10_MeasuresAndQueries()
        {
            Mesh mesh = TwoTriangles();
            Assert.Equal(4, mesh.VerticesCount);
            Assert.Equal(5, mesh.EdgesCount);
            // Only the diagonal is shared by two faces. Each of the four sides borders one face
            // and counts as naked.
            Assert.Equal(4, mesh.GetNakedEdges().Length);

            MeshEdge diagonal = mesh.Edges.Single(e => !mesh.GetNakedEdges().Contains(e));
            Assert.Equal(Math.Sqrt(2), mesh.GetEdgeLength(diagonal), 12);
            Assert.Equal(2, mesh.GetFaces(new[] { diagonal.Id })[diagonal.Id].Length);
            // The ends come back with (1,1) first, so their order is part of the checked result.
            Assert.Equal(new[] { P(1, 1), P(0, 0) }, mesh.GetEdgePoints(diagonal));
            Assert.Equal(3, mesh.GetFaceEdges(mesh.Faces[0]).Length);
            // FaceExists is sensitive to orientation: the stored face (0,2,3) matches, but its
            // reverse (0,3,2) does not.
            Assert.True(mesh.FaceExists(new[] { 0, 2, 3 }));
            Assert.False(mesh.FaceExists(new[] { 0, 3, 2 }));
            Assert.Equal(new[] { P(0, 0), P(1, 1), P(0, 1) }, mesh.GetFacePoints(mesh.Faces[1]));
            // Both faces run counter-clockwise seen from +z, so the normal at vertex 2 points
            // straight up.
            Assert.Equal(1, mesh.GetVerticesNormal()[2].Z, 12);

            var triangle = new Mesh();
            triangle.AddFaceMesh(new[] { P(0, 0), P(3, 0), P(0, 4) });
            MeshFace face = triangle.Faces[0];
            // For a 3-4-5 right triangle, the area is 3 × 4 / 2 = 6 and the centroid is the mean
            // of the corners, (1, 4/3).
            Assert.Equal(6, triangle.FaceArea(face), 12);
            Assert.Equal(6, triangle.GetFaceArea(face), 12);
            Point3d centroid = triangle.GetFaceCentroid(face);
            Assert.Equal(1, centroid.X, 12);
            Assert.Equal(4.0 / 3.0, centroid.Y, 12);

            triangle.GetQuality(out double min, out double mean);
            // The expected value is 4√3 × area / sum of squared sides, that is 4√3 × 6 / (9 + 16 +
            // 25), about 0.83. With one face the minimum equals the mean.
            Assert.Equal(2 * Math.Sqrt(3) * 12 / 50, min, 12);
            Assert.Equal(min, mean, 12);
        }

        [Fact]
        public void Job10_FaceAreaOfRenumberedCopy()
        {
            // The renumbered copy of the side-2 square has no vertex with id 0, yet the second
            // face's area still comes out as 2.
            var renumbered = new Mesh(TwoTriangles(2), true);
            Assert.Equal(2, renumbered.FaceArea(renumbered.Faces[1]), 9);
        }

        [Fact]
        public void Job11_TransformAndCut()
        {
            Mesh mesh = TwoTriangles(2);
            // Vertex 2, the (2,2) corner, moves to (3,2).
            mesh.Move(new Vector3d(1, 0, 0));
            Assert.Equal(P(3, 2), mesh.Vertices[2].Point);

            var frame = new CoordinateSystem { Origin = P(1, 2, 3), V1 = Vector3d.YAxis, V2 = -Vector3d.XAxis, V3 = Vector3d.ZAxis };
            // For the local coordinates of (3,2,0), the offset from the origin is (2,0,-3). Its
            // dot product with V1 = Y gives 0, with V2 = -X gives -2 and with V3 = Z gives -3.
            mesh.CoordinateToLocal(frame);
            Assert.True(mesh.Vertices[2].Point.DistanceTo(P(0, -2, -3)) < 1e-12);
            mesh.CoordinateToGlobal(frame);
            Assert.True(mesh.Vertices[2].Point.DistanceTo(P(3, 2)) < 1e-12);

            // Wrapped round a cylinder of radius 2 whose axis runs along X at height 2.
            Mesh wrapped = TwoTriangles(2);
            // Vertex 1 at (2,0) lies on the base line y = 0 and stays where it is. Every vertex
            // ends up 2 from the axis.
            MeshHelper.WrapMeshToCylinder(wrapped, new Point2d(0, 0), new Vector2d(1, 0), 2);
            Assert.All(wrapped.Vertices, v => Assert.Equal(2, Math.Sqrt(v.Y * v.Y + (v.Z - 2) * (v.Z - 2)), 9));
            Assert.Equal(P(2, 0), wrapped.Vertices[1].Point);

            // Each triangle is crossed by x = 2: a triangle and a quad each, the diagonal split once.
            mesh.Cut(new Line2d(new Point2d(2, -1), new Point2d(2, 3)));
            // The moved mesh spans x 1 to 3. The line x = 2 meets the bottom at (2,0), the
            // diagonal at (2,1) and the top at (2,2): 3 new vertices, and 5 + 3 split pieces + 2
            // cut edges = 10 edges. The part from x = 1 to 2 has area 2.
            Assert.Equal(7, mesh.VerticesCount);
            Assert.Equal(4, mesh.FacesCount);
            Assert.Equal(2, mesh.Faces.Count(f => f.IsQuad));
            Assert.Equal(10, mesh.EdgesCount);
            Assert.Equal(4, TotalArea(mesh), 9);
            Assert.Equal(2, mesh.Faces.Where(f => mesh.GetFacePoints(f).All(p => p.X <= 2 + 1e-9)).Sum(f => mesh.FaceArea(f)), 9);
            Assert.Equal(3, mesh.Vertices.Count(v => Math.Abs(v.X - 2) < 1e-9));
        }

        [Fact]
        public void Cut_KeepsMarksAndSplitsQuadsAndSegmentEnds()
        {
            var mesh = new Mesh();
            mesh.AddFaceMesh(new[] { P(0, 0), P(2, 0, 2), P(2, 2, 2), P(0, 2) });
            foreach (var e in mesh.Edges) e.MarkEdge = Mark.Boundary;
            // x = 1 crosses the sloping bottom side at (1,0,1) and the top at (1,2,1), giving 6
            // vertices and 4 + 2 + 1 = 7 edges. The 6 pieces of marked sides stay Boundary; the
            // new cut edge is not marked.
            mesh.Cut(new Line2d(new Point2d(1, -1), new Point2d(1, 3)));
            Assert.Equal(2, mesh.Faces.Count(f => f.IsQuad));
            Assert.Equal(6, mesh.VerticesCount);
            Assert.Equal(7, mesh.EdgesCount);
            Assert.Equal(6, mesh.Edges.Count(e => e.IsBoundary));
            // The new vertex lies on the sloping edge, half way up.
            Assert.Contains(mesh.Vertices, v => v.Point.DistanceTo(P(1, 0, 1)) < 1e-9);

            // A segment ending inside a face: the face is fanned from the new vertex, so no face
            // keeps a hanging vertex.
            Mesh tri = TwoTriangles(2);
            // The segment enters at (1.5,0) on the bottom side and ends at (1.5,0.5) inside the
            // first triangle. Only (1.5,0) is added, giving 5 vertices. That triangle becomes two
            // fanned from it, which with the second triangle makes 3 faces.
            tri.Cut(new Line2d(new Point2d(1.5, -1), new Point2d(1.5, 0.5)));
            Assert.Equal(3, tri.FacesCount);
            Assert.All(tri.Faces, f => Assert.True(f.IsTriangle));
            Assert.Equal(5, tri.VerticesCount);
            Assert.Equal(4, TotalArea(tri), 9);
        }

        [Fact]
        public void RefineToAllQuadrangles_SplitsEveryFaceIntoQuads()
        {
            Mesh mesh = TwoTriangles(2);
            mesh.AddFaceMesh(new[] { P(2, 0), P(4, 0), P(4, 2), P(2, 2) });
            // Each triangle becomes 3 quads and the quad becomes 4. The 8 edges are the triangles'
            // 5 plus the quad's 3 new ones, with the side at x = 2 counted once. The 6 outer
            // sides, each split in two, give 12 naked edges.
            mesh.RefineToAllQuadrangles();
            Assert.Equal(3 + 3 + 4, mesh.FacesCount);
            Assert.All(mesh.Faces, f => Assert.True(f.IsQuad));
            // 6 corners, 8 edge midpoints, 3 centres.
            Assert.Equal(17, mesh.VerticesCount);
            Assert.Equal(8, TotalArea(mesh), 9);
            Assert.Equal(12, mesh.GetNakedEdges().Length);
        }

        [Fact]
        public void Job12_RayQuery()
        {
            Mesh mesh = TwoTriangles(2);
            var down = new Line3d(P(1.5, 0.5, 5), P(1.5, 0.5, 4));
            // The ray starts at z = 5 heading down and meets z = 0 at (1.5,0.5), inside the first
            // triangle, so the hit is reported with that face.
            var hit = mesh.GetIntersectionWihtSemiInfiniteRay(down);
            Assert.True(hit.Keys.Single().DistanceTo(P(1.5, 0.5, 0)) < 1e-9);
            Assert.IsType<MeshFace>(hit.Values.Single());

            // Slanting onto the middle of the bottom edge: the edge is hit before the face.
            var onEdge = mesh.GetIntersectionWihtSemiInfiniteRay(new Line3d(P(1, -1, 1), P(1, 0, 0)));
            // Edges[0] is the bottom side from (0,0) to (2,0), and the ray reaches its midpoint
            // (1,0,0).
            Assert.Same(mesh.Edges[0], onEdge.Values.Single());
            Assert.True(onEdge.Keys.Single().DistanceTo(P(1, 0, 0)) < 1e-9);

            // Pointing away: nothing ahead of the start.
            Assert.Empty(mesh.GetIntersectionWihtSemiInfiniteRay(new Line3d(P(1, 0, 3), P(1, 0, 4))));

            // All hits: a second layer above the first.
            mesh.AddFaceMesh(new[] { P(0, 0, 1), P(2, 0, 1), P(2, 2, 1) });
            // Passing false returns every hit, not only the first. So the z = 1 triangle, which
            // also covers (1.5,0.5), adds a second point. z is rounded to nine places before
            // comparing.
            var all = mesh.GetIntersectionWihtSemiInfiniteRay(down, false);
            Assert.Equal(new[] { 0.0, 1.0 }, all.Keys.Select(p => Math.Round(p.Z, 9)).OrderBy(z => z));
        }

        [Fact]
        public void Job12_RayQueryOnRenumberedCopy()
        {
            var renumbered = new Mesh(TwoTriangles(2), true);
            // The renumbered copy gives the same hit point as the original square.
            var hit = renumbered.GetIntersectionWihtSemiInfiniteRay(new Line3d(P(1.5, 0.5, 5), P(1.5, 0.5, 4)));
            Assert.True(hit.Keys.Single().DistanceTo(P(1.5, 0.5, 0)) < 1e-9);
        }

        [Theory]
        [InlineData(0.5, 1.2)]
        [InlineData(1, 0)]
        public void Job12_AllHitsOnQuadKeepOnePointPerHit(double x, double y)
        {
            var mesh = new Mesh();
            mesh.AddFaceMesh(new[] { P(0, 0), P(2, 0), P(2, 1.5), P(0, 1.5) });
            // (0.5,1.2) lies inside the 2 × 1.5 quad and (1,0) on its bottom side. Either way, the
            // all-hits query must return exactly one point on z = 0.
            var all = mesh.GetIntersectionWihtSemiInfiniteRay(new Line3d(P(x, y, 5), P(x, y, 4)), false);
            Assert.Equal(P(x, y), all.Keys.Single());
        }

        [Fact]
        public void Job13_Neighbours()
        {
            Mesh mesh = TwoTriangles();
            // Vertex 2 at (1,1) is 0.14 from (1.1,1.1). From (0.1,0.1) with range 1, vertices 0, 1
            // and 3 lie 0.14, 0.91 and 0.91 away, while vertex 2 at 1.27 is out.
            Assert.Equal(new List<int> { 2 }, mesh.FindNeighbours(P(1.1, 1.1), 0.2));
            Assert.Equal(new[] { 0, 1, 3 }, mesh.FindNeighbours(P(0.1, 0.1), 1).OrderBy(i => i));

            // Move drops the hierarchy, so the next search sees the new positions.
            mesh.Move(1, 1, 0);
            // After the shift by (1,1), nothing is near (0,0), and vertex 2 is found at its new
            // place (2,2).
            Assert.Empty(mesh.FindNeighbours(P(0, 0), 0.2));
            Assert.Equal(new List<int> { 2 }, mesh.FindNeighbours(P(2, 2), 0.2));

            mesh.UpdateFaceBVH();
            // (1.5,1.5) lies on the moved diagonal, so both faces contain it. (4,1.5) is beyond
            // the mesh, which spans x 1 to 2.
            Assert.Equal(new[] { 0, 1 }, mesh.FaceBVH.GetIntersections(P(1.5, 1.5), 0.01).OrderBy(i => i));
            Assert.Empty(mesh.FaceBVH.GetIntersections(P(4, 1.5), 0.2));
        }

        [Fact]
        public void Job13_NeighboursAfterCutFindTheCutVertices()
        {
            Mesh mesh = TwoTriangles(2);
            mesh.FindNeighbours(P(0, 0), 0.1);
            mesh.UpdateFaceBVH();
            // Both search structures exist before the cut. Afterwards the new vertex (1,1) on the
            // diagonal is found, and the face hierarchy is null until it is rebuilt.
            mesh.Cut(new Line2d(new Point2d(1, -1), new Point2d(1, 3)));
            Assert.Single(mesh.FindNeighbours(P(1, 1), 0.1));
            Assert.Null(mesh.FaceBVH);
        }

        [Fact]
        public void SphereBVH_FindsWhatABruteForceSearchFinds()
        {
            // A fixed seed keeps the 300 points and 50 queries the same on every run. Each query
            // is compared with a brute-force scan that counts points exactly at the range.
            var random = new Random(7);
            var points = Enumerable.Range(0, 300).Select(i => P(random.NextDouble() * 10, random.NextDouble() * 10, random.NextDouble())).ToList();
            var ids = Enumerable.Range(0, 300).Select(i => 1000 + i).ToList();
            // With ids given, hits come back as those ids (1000 + index); without them, as
            // positions in the point list.
            var bvh = new SphereBVH(points, ids);
            var byPosition = new SphereBVH(points);
            for (int q = 0; q < 50; q++)
            {
                Point3d c = P(random.NextDouble() * 10, random.NextDouble() * 10);
                double range = random.NextDouble() * 2;
                var expected = Enumerable.Range(0, 300).Where(i => points[i].DistanceTo(c) <= range).ToList();
                List<int> found = bvh.GetIntersections(c, range);
                Assert.Equal(expected.Select(i => 1000 + i), found.OrderBy(i => i));
                // Nearest first.
                Assert.Equal(found.OrderBy(i => points[i - 1000].DistanceTo(c)), found);
                Assert.Equal(expected, byPosition.GetIntersections(c, range).OrderBy(i => i));
            }
            // An empty point list builds a hierarchy that returns no hits.
            Assert.Empty(new SphereBVH(new List<Point3d>()).GetIntersections(P(0, 0), 1));
        }

        [Fact]
        public void Job14_JsonRoundTrips()
        {
            Mesh mesh = TwoTriangles(2);
            mesh.AddFaceMesh(new[] { P(2, 0), P(3, 0), P(3, 2), P(2, 2) });
            mesh.Edges[0].MarkEdge = Mark.Boundary;
            mesh.AddVolumeMesh(new[] { P(0, 0, 1), P(1, 0, 1), P(0, 1, 1), P(0, 0, 2), P(1, 0, 2), P(0, 1, 2) }
                .Select(p => new MeshVertex(p)).ToArray());

            // The full converter keeps edges, marks and volumes, and faces come back with the same
            // ids in the same order.
            string json = JsonConvert.SerializeObject(mesh, new MeshJsonConverter());
            var back = JsonConvert.DeserializeObject<Mesh>(json, new MeshJsonConverter());
            Assert.Equal(mesh, back);
            Assert.Equal(mesh.Faces.Select(f => f.Id), back.Faces.Select(f => f.Id));

            // The graphic form holds vertices and faces only; edges are rebuilt from the faces.
            Mesh plain = TwoTriangles(2);
            plain.AddFaceMesh(new[] { P(2, 0), P(3, 0), P(3, 2), P(2, 2) });
            string graphic = JsonConvert.SerializeObject(plain, new GraphicMeshJsonConverter());
            var graphicBack = JsonConvert.DeserializeObject<Mesh>(graphic, new GraphicMeshJsonConverter());
            // Equality holds, so the edges rebuilt from the faces match those that AddFaceMesh
            // made.
            Assert.Equal(plain, graphicBack);
        }

        [Fact]
        public void Job15_CadScripts()
        {
            Mesh mesh = TwoTriangles();
            mesh.AddFaceMesh(new[] { P(1, 0), P(2, 0), P(2, 1), P(1, 1) });

            // Three faces give three _3DFACE commands, and the number of -TESTO matches equals the
            // mesh's six vertices.
            string all = MeshHelper.MakeAcadScript(mesh);
            Assert.Equal(3, Regex.Matches(all, "_3DFACE").Count);
            Assert.Equal(6, Regex.Matches(all, "-TESTO").Count);

            // Restricted to the quad, the script has one face command, followed by its four
            // corners as x,y,z lines in face order.
            string quad = MeshHelper.MakeAcadScript(mesh, new[] { mesh.Faces[2] });
            Assert.Single(Regex.Matches(quad, "_3DFACE"));
            Assert.Equal(4, Regex.Matches(quad, "P_").Count);
            Assert.Contains("_3DFACE" + Environment.NewLine + "1,0,0" + Environment.NewLine + "2,0,0" + Environment.NewLine
                + "2,1,0" + Environment.NewLine + "1,1,0" + Environment.NewLine, quad);

            // The first square's right side is shared with the quad, which leaves 3 + 3 = 6 naked
            // edges, one _LINE each.
            string lines = MeshHelper.MakeAcadScriptEdges(mesh, mesh.GetNakedEdges());
            Assert.Equal(6, Regex.Matches(lines, "_LINE").Count);

            // A decimal comma of the user's culture would read as another separator.
            var culture = CultureInfo.CurrentCulture;
            // The Italian culture writes 1.5 as 1,5, so the test checks that the script still
            // writes 1.5. The culture is restored before the assertion.
            CultureInfo.CurrentCulture = new CultureInfo("it-IT");
            mesh.Move(new Vector3d(0.5, 0, 0));
            string moved = MeshHelper.MakeAcadScript(mesh, new[] { mesh.Faces[2] });
            CultureInfo.CurrentCulture = culture;
            Assert.Contains(Environment.NewLine + "1.5,0,0" + Environment.NewLine, moved);
        }

        [Fact]
        public void Job16_Checks()
        {
            // A(0,0) B(4,0) C(0,3) D(4,3.5): the diagonal BC is Delaunay, AD is not.
            var good = new Mesh();
            good.AddFaceMesh(new[] { P(0, 0), P(4, 0), P(0, 3) });
            good.AddFaceMesh(new[] { P(4, 0), P(4, 3.5), P(0, 3) });
            // BC is Delaunay because ABC has a right angle at A, so its circumcircle has centre
            // (2,1.5) and radius 2.5. D lies √8 ≈ 2.83 from that centre, outside it.
            Assert.True(MeshHelper.CheckAllDelaunay(good, out var none));
            Assert.Empty(none);

            var bad = new Mesh();
            bad.AddFaceMesh(new[] { P(0, 0), P(4, 0), P(4, 3.5) });
            bad.AddFaceMesh(new[] { P(0, 0), P(4, 3.5), P(0, 3) });
            // With the diagonal AD, both triangles fail the check and both are reported.
            Assert.False(MeshHelper.CheckAllDelaunay(bad, out var notDelaunay));
            Assert.Equal(2, notDelaunay.Count);

            // The 3-4-5 corner has angles of about 0.64, 0.93 and 1.57 rad.
            Assert.True(MeshHelper.CheckAllInternalAngles(good, 0.5, out var sharp));
            // The second triangle's smallest angle, at C, is about 0.77 rad, above 0.7, so only
            // the first face is listed.
            Assert.False(MeshHelper.CheckAllInternalAngles(good, 0.7, out sharp));
            Assert.Equal(new[] { good.Faces[0] }, sharp);

            // A, and C at exactly distance 3, are counted; B at 4 and D at about 5.32 are not. So
            // a point on the circle counts as inside.
            Assert.Equal(2, MeshHelper.CountVerticesInsideCircle(good, new Circle2d(new Point2d(0, 0), 3)));
        }
    }
}
