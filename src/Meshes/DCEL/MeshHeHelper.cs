/*
 * Builds a triangle mesh over a 2D shape on a half-edge structure. A rectangle mesh enclosing the
 * shape is made first, and each outline, hole and constraint point is inserted one at a time.
 * InsertVertex finds where a point lies with a face-to-face walk (FindContainingFace2d), starting
 * from the nearest vertex in a spatial hash grid that every new vertex joins. SwapEdge then forces
 * the edge to the previous path vertex by edge swaps and marks it. Once every point is in, the
 * rectangle corners are removed, and unmarked edges and faces outside the shape are filtered out.
 * BuildTriangleMesh wraps this with shape rebuilding, refinement, optional smoothing and
 * renumbering.
 */
using FenneVel.SpatialHash;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.Meshes.DCEL
{
    public partial class MeshHeHelper
    {
        /// <summary>
        /// Returns value2 when Next(2) yields 1 and value1 when it yields 0, so each comes with
        /// about even chance; a new Random is made on every call.
        /// </summary>
        private static T ChooseRandom<T>(T value1, T value2)
        {
            bool randomBool = new Random().Next(2) > 0;
            return randomBool ? value2 : value1;
        }

        /// <summary>
        /// Drops the exit edge and returns the triangle holding point, or null when the walk leaves
        /// the mesh, reaches its step limit or starts on a quad.
        /// </summary>
        public static MeshFaceHe FindContainingFace2d(MeshHe mesh, MeshFaceHe startingFace, IPoint2d point) => FindContainingFace2d(mesh, startingFace, point, out _);

        /// <summary>
        /// exitEdge is the edge through which a walk that steps out of the mesh leaves it.
        /// </summary>
        private static MeshFaceHe FindContainingFace2d(MeshHe mesh, MeshFaceHe startingFace, IPoint2d point, out MeshEdgeHe exitEdge)
        {
            exitEdge = null;
            // Quads are refused because the walk reads exactly three half-edges per face.
            if (mesh == null || startingFace == null || point == null || startingFace.IsQuad)
            {
                return null;
            }
            MeshFaceHe face = startingFace;
            MeshHalfEdge crossed = null;
            int kiter = 0;
            // Each failed test moves one face, so the walk is capped at one step per face; at the
            // cap the loop ends with face non-null, so null is returned with exitEdge left null.
            int kiterMax = mesh.Faces.Count;
            do
            {
                MeshHalfEdge ha = face.He;
                MeshHalfEdge hb = ha.Next;
                MeshHalfEdge hc = hb.Next;

                MeshVertexHe a = ha.Origin;
                MeshVertexHe b = hb.Origin;
                MeshVertexHe c = hb.Destination;

                (double s1, double s2, double s3) = MeshHelper.TriangleAreaCoordinate2d(a, b, c, point);

                // Zero counts as inside, so a point on an edge or vertex of the face stops here. A
                // negative s1 sends the walk across hb (b to c, opposite a), s2 across hc and s3
                // across ha.
                if (s1 >= 0 && s2 >= 0 && s3 >= 0)
                {
                    return face;
                }
                else
                {
                    kiter++;
                    int numNeg = 0;
                    numNeg += (s1 < 0) ? 1 : 0;
                    numNeg += (s2 < 0) ? 1 : 0;
                    numNeg += (s3 < 0) ? 1 : 0;

                    // Example: (0.3, -0.2, 0.9) has one negative, s2, so the walk crosses hc into
                    // the face beyond edge c-a.
                    if (numNeg == 1)
                    {
                        if (s1 < 0)
                            crossed = hb;
                        else if (s2 < 0)
                            crossed = hc;
                        else
                            crossed = ha;
                    }
                    else if (numNeg == 2)
                    {
                        // With two negatives the point lies past two edges and either leads toward
                        // it; a random pick means the walk does not always take the same fixed
                        // choice from a face.
                        bool chooseARandom = ChooseRandom(true, false);
                        if (s1 < 0 && s2 < 0)
                            crossed = chooseARandom ? hb : hc;
                        else if (s1 < 0 && s3 < 0)
                            crossed = chooseARandom ? hb : ha;
                        else
                            crossed = chooseARandom ? hc : ha;
                    }
                    else
                    {
                        // Three negatives are treated as impossible and raise an exception rather
                        // than picking a direction.
                        throw new NotSupportedException("Unexpected result in internal triangle point control.");
                    }
                    // Moving to the twin's face crosses the chosen edge; a null face means that
                    // edge is on the mesh border and the point lies outside.
                    face = crossed.Twin.IncidentFace;
                }
            }
            while (face != null && kiter < kiterMax);
            // crossed is non-null here, since a null face can only come from a step.
            if (face == null)
                exitEdge = crossed.Edge;
            return null;
        }

        /// <summary>
        /// Returns true with containingFace set for a point strictly inside a triangle, or with
        /// containingEdge set and the face null for a point on an edge. It returns false on null
        /// input, when the vertex has no faces or when the walk finds nothing.
        /// </summary>
        public static bool FindContainingFace2d(MeshHe mesh, MeshVertexHe startingVertex, IPoint2d point, out MeshFaceHe containingFace, out MeshEdgeHe containingEdge)
        {
            // Coordinates within 1e-10 of zero count as on an edge; example: (1e-12, 0.4, 0.6) in
            // the first loop gives f.He.Next.Edge.
            double tol = 1.00E-10;
            containingEdge = null;
            containingFace = null;
            if (mesh == null || startingVertex == null || point == null)
            {
                return false;
            }
            var faces = startingVertex.GetAllAroundFacesEnumerator().ToArray();
            if (faces.Length == 0)
            {
                return false;
            }

            (double s1, double s2, double s3)[] aCoordinates = new (double s1, double s2, double s3)[faces.Length];
            // Non-triangle faces keep the default (0, 0, 0) entry, which has no negative and so is
            // never picked as the walk start.
            for (int j = 0; j < faces.Length; j++)
            {
                MeshFaceHe f = faces[j];
                if (f.IsTriangle)
                {
                    MeshVertexHe[] v = f.GetVertices();
                    (double s1, double s2, double s3) s = MeshHelper.TriangleAreaCoordinate2d(v[0], v[1], v[2], point);
                    aCoordinates[j] = s;

                    // The edge choice matches the walk: s1 near zero gives He.Next, s2 gives
                    // He.Prev, s3 gives He. A point with two near-zero values matches no branch
                    // and goes on to the walk.
                    if (s.s1 > tol && s.s2 > tol && s.s3 > tol)
                    {
                        containingFace = f;
                        return true;
                    }
                    else if (Math.Abs(s.s1) < tol && s.s2 > tol && s.s3 > tol)
                    {
                        containingEdge = f.He.Next.Edge;
                        return true;
                    }
                    else if (Math.Abs(s.s2) < tol && s.s1 > tol && s.s3 > tol)
                    {
                        containingEdge = f.He.Prev.Edge;
                        return true;
                    }
                    else if (Math.Abs(s.s3) < tol && s.s1 > tol && s.s2 > tol)
                    {
                        containingEdge = f.He.Edge;
                        return true;
                    }
                }
            }

            MeshFaceHe startingFace = null;

            // A face with exactly one negative coordinate has the point just past one of its
            // edges, so it is the preferred walk start; if none has, the first face is used.
            for (int j = 0; j < aCoordinates.Length; j++)
            {
                var o = aCoordinates[j];
                int numNeg = 0;
                numNeg += (o.s1 < 0) ? 1 : 0;
                numNeg += (o.s2 < 0) ? 1 : 0;
                numNeg += (o.s3 < 0) ? 1 : 0;
                if (numNeg == 1)
                {
                    startingFace = faces[j];
                    break;
                }
            }
            if (startingFace == null)
                startingFace = faces[0];

            // The walk accepts zero coordinates, so a point on an edge of the face it finds is
            // given as that edge, as for the faces around the start vertex.
            containingFace = FindContainingFace2d(mesh, startingFace, point);

            if (containingFace == null)
            {
                return false;
            }
            // Coordinates are recomputed on the found face with the tolerance. The tests run in
            // the order t1, t2, t3, so a point at a vertex, with two near-zero values, is reported
            // on the first matching edge.
            MeshVertexHe[] w = containingFace.GetVertices();
            (double t1, double t2, double t3) = MeshHelper.TriangleAreaCoordinate2d(w[0], w[1], w[2], point);
            containingEdge = Math.Abs(t1) < tol ? containingFace.He.Next.Edge : Math.Abs(t2) < tol ? containingFace.He.Prev.Edge : Math.Abs(t3) < tol ? containingFace.He.Edge : null;
            // Face and edge are exclusive outputs, so the face is cleared once an edge is found;
            // InsertVertex then splits that edge.
            if (containingEdge != null)
                containingFace = null;
            return true;
        }

        /// <summary>
        /// For each half-edge qhe, the triangle (vA, a1, a2) is tested: positive u and v put vB
        /// inside the angle at vA between a1 and a2, so edge a1-a2 lies across segment vA-vB and is
        /// swapped. If the new third vertex of qhe's triangle is vB, the edge exists; if not, the
        /// search goes on from the two half-edges at vA that now bound that angle.
        /// </summary>
        internal static bool SwapEdgesTowardVertex(MeshVertexHe vA, MeshVertexHe vB, ref MeshHalfEdge heAB, MeshHalfEdge[] hes)
        {
            // start of another iteration
            for (int k = 0; k < hes.Length; k++)
            {
                // from here searching instead starting from vA
                MeshHalfEdge qhe = hes[k];
                MeshVertexHe a1 = qhe.Destination;
                MeshVertexHe a2 = qhe.Next.Destination;

                (double tot, double u, double v) = MeshHelper.TriangleAreaCoordinate2d(vA, a1, a2, vB);
                if (u > 0 && v > 0)
                {
                    qhe.Next.Edge.Swap();
                    if (qhe.Prev.Origin == vB)
                    {
                        // qhe.Prev now runs from vB into vA, so its twin is the vA to vB
                        // half-edge.
                        heAB = qhe.Prev.Twin;
                        return true;
                    }
                    else
                        return SwapEdgesTowardVertex(vA, vB, ref heAB, new MeshHalfEdge[] { qhe, qhe.Prev.Twin });
                }
            }
            // False when vB lies in none of the tested angles, for example on a line through vA
            // and a neighbour, where u or v is zero.
            return false;
        }

        /// <summary>
        /// Tries three ways in turn to get a half-edge from vA to vB: an existing edge, one swap
        /// when vB is the far vertex across the edge opposite vA, then the repeated swaps of
        /// SwapEdgesTowardVertex.
        /// </summary>
        internal static bool SwapEdge(MeshVertexHe vA, MeshVertexHe vB, out MeshHalfEdge heAB)
        {
            heAB = null;
            var hes = vA.GetAllAroundHalfEdgeEnumerator().ToArray();
            for (int i = 0; i < hes.Length; i++)
            {
                MeshHalfEdge he = hes[i];
                if (he.Destination == vB)
                {
                    heAB = he;
                    return true;
                }
            }
            for (int i = 0; i < hes.Length; i++)
            {
                MeshHalfEdge he = hes[i];
                // he.Next is the edge of he's triangle opposite vA; its twin's Next leaves that
                // edge into the neighbouring triangle and ends at the vertex across it.
                MeshHalfEdge he2 = he.Next.Twin.Next;
                if (he2.Destination == vB)
                {
                    MeshEdgeHe eCenter = he.Next.Edge;
                    // Swapping the shared edge turns it into the diagonal vA-vB; if Swap reports
                    // failure, false is returned without the general search.
                    bool swapped = eCenter.Swap();
                    if (swapped)
                    {
                        // After the swap the edge joins vA and vB, and the side half-edge ending
                        // at vB is the vA to vB direction.
                        if (eCenter.LeftHe.Destination == vB)
                        {
                            heAB = eCenter.LeftHe;
                            return true;
                        }
                        else
                        {
                            heAB = eCenter.RightHe;
                            return true;
                        }
                    }
                    else
                        return false;
                }
            }

            return SwapEdgesTowardVertex(vA, vB, ref heAB, hes);
        }

        /// <summary>
        /// Building initial delaunay mesh from shape
        /// </summary>
        public static MeshHe BuildInitialTriangularMeshHe(in Shape2d shape, List<List<Line2d>> intersectionPaths = null, List<Point2d> intersectionPoints = null, double geometryDistanceTolerance = 0.0001)
        {
            Point2d[][] paths = null;

            // paths[0] is the outer outline and holes follow; only holes longer than two points
            // lose a repeated closing point, and the outer outline is kept as given.
            if (shape.HasHoles)
            {
                var holes = shape.Holes2d.Select(h => h.Points).ToArray();
                // remove the last equal points
                for (int i = 0; i < holes.Length; i++)
                {
                    var hole = holes[i];
                    if (hole.Length > 2 && hole[0].Equals(hole[hole.Length - 1]))
                        holes[i] = hole.Take(hole.Length - 1).ToArray();
                }

                Point2d[] outer = shape.Fill2d.Points;
                var p = (new Point2d[][] { outer }).Concat(holes).ToArray();
                paths = p;
            }
            else
            {
                var p = new Point2d[][] { shape.Fill2d.Points }.ToArray();
                paths = p;
            }

            // The bounding box of all paths sizes the enclosing rectangle, given 5% of its
            // diagonal, and the grid, given a quarter; for a diagonal of 100 these are 5 and 25.
            BoundingBox2d bbox = new BoundingBox2d();
            foreach (var p in paths)
                bbox.Update(p);
            MeshHe mainMesh = MeshHelper.GetMeshOuterRectangle(MeshHelper.GetOuterRectangle(bbox, bbox.Diagonal * 0.05));
            // The rectangle vertices are kept so they can be removed once every point is in; until
            // then they are walk starts for the first insertions.
            MeshVertexHe[] vertices = mainMesh.Vertices.ToArray();
            var grid = new HashMap2d<MeshVertexHe>(bbox.Diagonal * 0.25);
            // Seeding the grid with the rectangle vertices gives the first insertion a nearby
            // start vertex.
            foreach (var v in mainMesh.Vertices)
            {
                grid.AddPoint(v);
            }

            MeshVertexHe[][] meshPath = new MeshVertexHe[paths.Length][];
            for (int k = 0; k < paths.Length; k++)
            {
                var shapePath = paths[k];
                meshPath[k] = new MeshVertexHe[shapePath.Length];
                for (int i = 0; i < shapePath.Length; i++)
                {
                    // Points go in path order so each new vertex is joined to the previous one at
                    // once; the Boundary mark keeps that edge out of the midpoint removal pass at
                    // the end.
                    InsertVertex(mainMesh, grid, shapePath[i], Mark.Boundary, out MeshVertexHe vA);
                    meshPath[k][i] = vA;
                    TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vA);
                    if (i > 0)
                    {
                        bool hasFoundAHe = SwapEdge(vA, meshPath[k][i - 1], out MeshHalfEdge hAB);
                        if (hasFoundAHe)
                        {
                            hAB.Edge.MarkEdge = Mark.Boundary;
                        }
                        else
                            throw new Exception("Error swapping edge.");
                    }
                }

                // An outline whose last point equals the first reuses the first vertex on
                // insertion, within 0.0001, so its closing edge was made in the loop; holes lost
                // that repeat, so their closing edge is forced here.
                MeshVertexHe meshPathFirst = meshPath[k][0];
                MeshVertexHe meshPathLast = meshPath[k][shapePath.Length - 1];
                if (!meshPathFirst.Point.Equals(meshPathLast.Point))
                {
                    bool hasFoundAHe = SwapEdge(meshPathFirst, meshPathLast, out MeshHalfEdge hAB);
                    if (hasFoundAHe)
                    {
                        hAB.Edge.MarkEdge = Mark.Boundary;
                    }
                    else
                        throw new Exception("Error swapping edge.");
                }
            }

            // Intersection points become InternalBoundary vertices only; no edges are forced
            // between them.
            if (intersectionPoints != null && intersectionPoints.Count > 0)
            {
                foreach (Point2d pt in intersectionPoints)
                {
                    InsertVertex(mainMesh, grid, pt, Mark.InternalBoundary, out MeshVertexHe vertex);
                    TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex);
                }
            }

            if (intersectionPaths != null && intersectionPaths.Count > 0)
            {
                foreach (List<Line2d> path in intersectionPaths)
                {
                    // Segment i runs from pathVertices[i] to pathVertices[i + 1]. Only the first
                    // segment's start is inserted; later starts use the previous segment's end
                    // vertex, so the segments are taken as chained.
                    MeshVertexHe[] pathVertices = new MeshVertexHe[path.Count + 1];
                    for (int i = 0; i < path.Count; i++)
                    {
                        Line2d pathSegment = path[i];
                        Point2d pt0 = pathSegment.Start;
                        Point2d pt1 = pathSegment.End;
                        MeshVertexHe vertex0 = null;
                        if (i == 0)
                        {
                            InsertVertex(mainMesh, grid, pt0, Mark.InternalBoundary, out vertex0);
                            TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex0);
                            pathVertices[i] = vertex0;
                        }

                        InsertVertex(mainMesh, grid, pt1, Mark.InternalBoundary, out MeshVertexHe vertex1);
                        TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex1);
                        pathVertices[i + 1] = vertex1;

                        bool hasFoundAHe = SwapEdge(pathVertices[i], pathVertices[i + 1], out MeshHalfEdge hAB);
                        if (hasFoundAHe)
                        {
                            hAB.Edge.MarkEdge = Mark.InternalBoundary;
                        }
                        else
                            throw new Exception("Error swapping edge.");
                    }
                }
            }

            // remove the four vertices of the outer mesh (the perimeter mesh)
            for (int i = 0; i < vertices.Length; i++)
            {
                // This runs after every insertion, since the corners took part in the walks and
                // swaps above.
                mainMesh.RemoveVertex(vertices[i]);
            }

            // Reverse() works on a buffered copy, so edges can be removed from mainMesh.Edges
            // inside the loop. Only unmarked edges are tested, by their midpoint, which removes
            // the triangles inside holes and outside the outline that have an unmarked edge.
            foreach (MeshEdgeHe edge in mainMesh.Edges.AsEnumerable().Reverse())
            {
                // Example: an unmarked edge across a hole between two hole vertices has its
                // midpoint in the hole, so IsPointInside is false and the edge is removed.
                if (edge.MarkEdge == Mark.Free)
                {
                    Point3d mp = (edge.Origin.Point + edge.Destination.Point) * 0.5;
                    Point2d mp2d = (Point2d)mp;
                    bool isInside = shape.IsPointInside(mp2d, geometryDistanceTolerance);
                    if (!isInside)
                    {
                        mainMesh.RemoveEdge(edge);
                    }
                }
            }
            // A face bounded by marked edges only, such as a hole of three vertices, has no free
            // edge to test, so the faces left are tested by their centroid.
            foreach (MeshFaceHe face in mainMesh.Faces.AsEnumerable().Reverse())
            {
                if (!shape.IsPointInside((Point2d)face.GetCentroid(), geometryDistanceTolerance))
                    mainMesh.RemoveFace(face);
            }

            // remove lost edges
            foreach (var edge in mainMesh.Edges.AsEnumerable().Reverse())
            {
                // The removals above can leave edges with no face on either side and vertices with
                // no half-edge; these are dropped from the lists directly.
                if (edge.LeftFace == null && edge.RightFace == null)
                    mainMesh.Edges.Remove(edge);
            }
            // remove lost vertices
            foreach (var vertex in mainMesh.Vertices.AsEnumerable().Reverse())
            {
                if (vertex.He == null)
                    mainMesh.Vertices.Remove(vertex);
            }

            // The vertex and face sets changed above, so both are set to null on the returned
            // mesh.
            mainMesh.VertexBVH = null;
            mainMesh.FaceBVH = null;
            return mainMesh;
        }

        private static void InsertVertex(MeshHe mesh, HashMap2d<MeshVertexHe> grid, Point2d point, Mark markVertex, out MeshVertexHe vertex)
        {
            // The vertex is built first so the grid can be queried with it; it is dropped when an
            // existing vertex is reused.
            vertex = new MeshVertexHe((Point3d)point, Mark.Free) { MarkVertex = markVertex };
            MeshVertexHe startVertex = HashMap2d<MeshVertexHe>.GetNearestPoint(grid.GetNearbyPoints(vertex), vertex);
            // When the grid gives no nearby vertex, the walk starts from the mesh's first vertex.
            if (startVertex == null)
                startVertex = mesh.Vertices[0];
            // this is the projection of a point over one of the vertices of the mesh
            if (startVertex.Point.DistanceTo(vertex.Point) < 0.0001)
            {
                // Within this fixed 0.0001, which does not follow geometryDistanceTolerance, the
                // existing vertex is returned unchanged, keeping its own mark, and is not added to
                // the grid again.
                vertex = startVertex;
                return;
            }
            // The bool result is not read: the two outputs pick the split, and neither being set
            // means the point was not located.
            FindContainingFace2d(mesh, startVertex, point, out MeshFaceHe containingFace, out MeshEdgeHe containingEdge);
            if (containingFace != null)
            {
                // A point strictly inside splits its triangle; a point on an edge splits that edge
                // instead.
                mesh.DivideTriangleInCentroid(containingFace, vertex);
                TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex);
                // Only new vertices join the grid, so later insertions can start their walk near
                // them.
                grid.AddPoint(vertex);
            }
            else if (containingEdge != null)
            {
                mesh.DivideEdgeInVertex(containingEdge, vertex);
                TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex);
                grid.AddPoint(vertex);
            }
            else
                throw new Exception("Error finding face.");
        }

        /// <summary>
        /// Collects, for each free edge of face with a face across it, twin.Prev.Origin, which for
        /// a triangular neighbour is its vertex not on the shared edge; marked and border edges add
        /// nothing.
        /// </summary>
        private static void GetOuterVertices(MeshFaceHe face, out List<MeshVertexHe> outsideVertices)
        {
            outsideVertices = new List<MeshVertexHe>();
            foreach (var he in face.GetAllHalfEdgeAroundFaceEnumerator())
            {
                if (he.Edge != null && he.Edge.MarkEdge == Mark.Free && he.Twin.IncidentFace != null)
                {
                    // twin.prev definisce il vertice dello spigolo esterno alla curva
                    outsideVertices.Add(he.Twin.Prev.Origin);
                }
            }
        }

        /// <summary>
        /// Build or rebuild a triangle mesh for geometrically complex shape.
        /// </summary>
        /// <param name="s1">Shape s1.</param>
        /// <param name="options">Meshing options.</param>
        /// <param name="internalConstrainedPaths">Internal constrained path e.g. breaklines.</param>
        /// <param name="internalConstrainedPoints">Internal constrained points e.g. mesh vertices.</param>
        /// <returns>A triangle mesh.</returns>
        public static MeshHe BuildTriangleMesh(in Shape2d s1, in MeshGenerateOptions options, in Point2d[][] internalConstrainedPaths = null, in Point2d[] internalConstrainedPoints = null)
        {
            // intersect the shape with constrained paths
            Shape2d shape;
            List<List<Line2d>> intersectionPaths = null;
            List<Point2d> intersectionPoints = null;
            MeshHe finalMesh = null;

            // The rebuilt shape, not s1, is meshed from here on, together with the intersection
            // paths and points this call returns.
            MeshHelper.RebuildShapeWithSpacing(in s1, in options, in internalConstrainedPaths, in internalConstrainedPoints, out shape, out Dictionary<Point2d, double> intPointsDictionary, out intersectionPaths, out intersectionPoints, out List<(Line2d line, double step)> shapeSegments);

            // build initial triangular mesh
            finalMesh = MeshHeHelper.BuildInitialTriangularMeshHe(shape, intersectionPaths, intersectionPoints, options.GeometryDistanceTolerance);

            // return initial mesh if needed
            if (options.InitialMeshOnly)
                return finalMesh;

            // Reached only when more than the initial mesh is wanted; the early return above also
            // skips Renumber.
            AddVerticesInCircumcircle(shape, finalMesh, options);

            if (options.Smooth)
            {
                // Smoothing, when enabled, runs on the refined mesh before renumbering.
                var qls = new QuadMeshQualityEnhancement(finalMesh);
                qls.QLSmoothing();
            }

            // Renumber runs after every change to the mesh above.
            finalMesh.Renumber();
            return finalMesh;
        }
    }
}
