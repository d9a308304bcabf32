using System;
using System.Collections.Generic;
using System.Linq;
using FenneVel.Collections;

namespace FenneVel.Meshes.DCEL
{
    [Serializable]
    public partial class MeshHe : MeshGeneric<MeshVertexHe, MeshFaceHe, MeshEdgeHe, MeshBaseLinkedList<MeshVertexHe>, MeshBaseLinkedList<MeshFaceHe>, MeshBaseLinkedList<MeshEdgeHe>>,
        ICloneable, System.Runtime.Serialization.ISerializable
    {
        public class GenerateMeshStatus : GenericGenerateMeshStatus
        { }
        private const double areVectorsParallelTolerance = 0.9;
        #region Constructors
        /// <summary>
        /// This Mesh uses half edge data structure to navigate in topology.
        /// Normals to vertices are calculated as an average of normals of incident faces.
        /// </summary>
        public MeshHe() : base() { }
        #endregion  Constructors

        #region Methods
        /// <summary>
        /// Returns a dictionary of Vector3d array . The key is the Id of vertex; the
        /// values are the normal to mesh surface stored in vertex(es).
        /// </summary>
        /// <returns>Dictionary of normal to vertices</returns>
        public override Dictionary<int, Vector3d> GetVerticesNormal()
        {
            var DicVerticesNormal = new Dictionary<int, Vector3d>();
            foreach(var v in _vertices)
            {
                DicVerticesNormal[v.Id] = v.GetSurfaceNormal();
            }
            return DicVerticesNormal;
        }

        /// <summary>
        /// Deep-clone this MeshHe.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            var clonedMesh = new MeshHe();

            // deep clone of all vertices, edges and faces storing the results in the new mesh
            foreach (var vertex in _vertices)
            {
                clonedMesh.Vertices.Add(new MeshVertexHe(vertex));
            }
            foreach (var edge in _edges)
            {
                clonedMesh.Edges.Add(new MeshEdgeHe(edge));
            }
            foreach (var face in _faces)
            {
                clonedMesh.Faces.Add(new MeshFaceHe(face));
            }

            // maps to store old objets with new objects, allows to assign reference properties
            var vertexIdMap = new Dictionary<int, MeshVertexHe>();
            var heIdMap = new Dictionary<int, MeshHalfEdge>();
            var faceMap = new Dictionary<int, MeshFaceHe>();

            // fill vertex map of old vertex and new vertex
            foreach (var vertex in clonedMesh.Vertices)
            {
                vertexIdMap[vertex.Id] = vertex;
            }
            // fill half edge map of old half edge and new half edge
            foreach (var edge in clonedMesh.Edges)
            {
                // Both half edges of each edge are mapped by their Id, so half-edge Ids must be
                // unique throughout the mesh.
                heIdMap[edge.LeftHe.Id] = edge.LeftHe;
                heIdMap[edge.RightHe.Id] = edge.RightHe;
            }
            // fill face map of old face and new face
            foreach (var face in clonedMesh.Faces)
            {
                faceMap[face.Id] = face;
            }

            // link half edge, vertex and face in bidirectional way in the new mesh
            using (var vertexEnumerator = Vertices.GetEnumerator())
            using (var vertexEnumeratorClone = clonedMesh.Vertices.GetEnumerator())
                while (vertexEnumerator.MoveNext() && vertexEnumeratorClone.MoveNext())
                {
                    var vertex = vertexEnumerator.Current;
                    var vertexClone = vertexEnumeratorClone.Current;
                    // Clone depends on Vertices, Edges and Faces enumerating in the same order in
                    // both meshes and on the copy constructors keeping the Ids, since references
                    // are mapped through those Ids.
                    if (vertex.He != null)
                        vertexClone.He = heIdMap[vertex.He.Id];
                }
            using (var edgeEnumerator = Edges.GetEnumerator())
            using (var edgeEnumeratorClone = clonedMesh.Edges.GetEnumerator())
                while (edgeEnumerator.MoveNext() && edgeEnumeratorClone.MoveNext())
                {
                    var edge = edgeEnumerator.Current;
                    var edgeClone = edgeEnumeratorClone.Current;
                    var left = edge.LeftHe;
                    var right = edge.RightHe;
                    var leftClone = edgeClone.LeftHe;
                    var rightClone = edgeClone.RightHe;
                    if (left.Next != null)
                        leftClone.SetNext(heIdMap[left.Next.Id]);
                    if (right.Next != null)
                        rightClone.SetNext(heIdMap[right.Next.Id]);
                    if (left.Origin != null)
                        leftClone.Origin = vertexIdMap[left.Origin.Id];
                    if (right.Origin != null)
                        rightClone.Origin = vertexIdMap[right.Origin.Id];
                    if (left.IncidentFace != null)
                        leftClone.IncidentFace = faceMap[left.IncidentFace.Id];
                    if (right.IncidentFace != null)
                        rightClone.IncidentFace = faceMap[right.IncidentFace.Id];
                    if (edge.MiddleVertices != null)
                    {
                        edgeClone.MiddleVertices = new MeshVertexHe[edge.MiddleVertices.Length];
                        for (int i = 0; i < edge.MiddleVertices.Length; i++)
                        {
                            edgeClone.MiddleVertices[i] = vertexIdMap[edge.MiddleVertices[i].Id];
                        }
                    }
                }
            using (var faceEnumerator = Faces.GetEnumerator())
            using (var faceEnumeratorClone = clonedMesh.Faces.GetEnumerator())
                while (faceEnumerator.MoveNext() && faceEnumeratorClone.MoveNext())
                {
                    var face = faceEnumerator.Current;
                    var faceClone = faceEnumeratorClone.Current;
                    if (face.He != null)
                        faceClone.He = heIdMap[face.He.Id];
                    if (face.MiddleVertices != null)
                    {
                        faceClone.MiddleVertices = new MeshVertexHe[face.MiddleVertices.Length];
                        for (int i = 0; i < face.MiddleVertices.Length; i++)
                        {
                            faceClone.MiddleVertices[i] = vertexIdMap[face.MiddleVertices[i].Id];
                        }
                    }
                }

            return clonedMesh;
        }

        public override double GetEdgeLength(MeshEdgeHe edge) { return edge.Length; }

        public override double GetFaceArea(MeshFaceHe face) { return face.GetArea(); }

        public override double GetFaceQuality(MeshFaceHe face) { return face.GetQuality(); }

        public override Point3d GetFaceCentroid(MeshFaceHe face, double tolerance = 0.0001) { return face.GetCentroid(); }

        public override MeshEdgeHe[] GetFaceEdges(MeshFaceHe face) { return face.GetAllHalfEdgeAroundFaceEnumerator().Select(he => he.Edge).ToArray(); }

        public override MeshVertexHe[] GetFaceVertices(MeshFaceHe face) { return face.GetAllVerticesAroundFaceEnumerator().ToArray(); }

        public override MeshVertexHe[] GetEdgeVertices(MeshEdgeHe edge) { return new MeshVertexHe[] { edge.Origin, edge.Destination }; }

        /// <summary>
        /// Returns the MeshFaces adiacent to the MeshEdge with Id posted as input
        /// </summary>
        /// <param name="edgesId"></param>
        /// <returns></returns>
        public override Dictionary<int, MeshFaceHe[]> GetFaces(int[] edgesId)
        {
            Dictionary<int, MeshFaceHe[]> dFaces = new Dictionary<int, MeshFaceHe[]>();
            for (int i = 0; i < edgesId.Length; i++)
            {
                var el = _edges.GetElementById(edgesId[i]);
                // A naked edge gives a one-element array, while GetElementById is expected to find
                // every Id passed in.
                MeshFaceHe[] f = new MeshFaceHe[] { el.LeftHe.IncidentFace, el.RightHe.IncidentFace }.Where(face => face != null).ToArray();
                dFaces.Add(edgesId[i], f);
            }
            return dFaces;
        }

        /// <summary>
        /// Returns naked edges, if present.
        /// </summary>
        /// <returns></returns>
        public override MeshEdgeHe[] GetNakedEdges()
        {
            return _edges.Where(e => e.LeftHe.IncidentFace == null || e.RightHe.IncidentFace == null).ToArray();
        }

        /// <summary>
        /// This method is used to check if objects of this mesh are updated and connected
        /// Check means to control data and relation ship of Vertex/He/Edge/Vertex0...2/AdiacentVertex/Face
        /// </summary>
        /// <returns></returns>
        public bool CheckIntegrity()
        {
            // Any exception thrown by the checks, including null references from broken links, is
            // reported as false.
            try
            {
                CheckIntegrityHes();
                CheckIntegrityVertices();
                CheckIntegrityFaces();
                CheckIntegrityInernalVertices();
                return true;
            }
            catch
            { return false; }
        }
        #region Private Methods

        private void CheckIntegrityHes()
        {
            foreach(var e in _edges)
            {
                bool a = e.LeftHe.Edge == e;
                bool b = e.RightHe.Edge == e;
                bool c = e.LeftHe.Twin.Twin == e.LeftHe;
                bool d = e.RightHe.Twin.Twin == e.RightHe;
                if (!a || !b || !c || !d)
                    throw new InvalidOperationException($"Wrong data in edge {e.Id}.");
            }
            foreach (var e in _edges)
            {
                bool a = e.LeftHe.Next.Prev == e.LeftHe;
                bool b = e.LeftHe.Prev.Next == e.LeftHe;
                bool c = e.RightHe.Next.Prev == e.RightHe;
                bool d = e.RightHe.Prev.Next == e.RightHe;
                if (!a || !b || !c || !d)
                    throw new InvalidOperationException($"Wrong data in edge {e.Id}.");
            }
        }
        private void CheckIntegrityVertices()
        {
            foreach (var v in _vertices)
                CheckIntegrityVertex(v);
        }

        private static void CheckIntegrityVertex(MeshVertexHe vertex)
        {
            // check vertex is entry point of hes He 
            bool entryOk = vertex.He.Origin == vertex;
            // check vertex is in middle vertices of face if present
            bool midFaceOk = vertex.He.IncidentFace?.MiddleVertices?.Contains(vertex) ?? default;
            // check vertex is in middle vertices of edge if present
            bool midEdgeOk = vertex.He.Edge.MiddleVertices?.Contains(vertex) ?? default;
            bool incidenze = true;
            if (entryOk)
                foreach (var he in vertex.GetAllAroundHalfEdgeEnumerator())
                    incidenze = incidenze && he.Origin == vertex;
            // This check is true when the vertex is on a face or on an edge; when it is on
            // neither, the data is wrong.
            if (!entryOk && !midFaceOk && !midEdgeOk) //ok significa che è su una faccia o su uno spigolo, se non lo è è un problema 
            {
                throw new InvalidOperationException($"Wrong data in vertex {vertex.Id}.");
            }
            if (!incidenze)
                throw new InvalidOperationException($"Wrong data in vertex {vertex.Id}.");
        }

        private void CheckIntegrityFaces()
        {
            foreach (var f in _faces)
                CheckIntegrityFace(f);
        }
        private static void CheckIntegrityFace(MeshFaceHe face)
        {
            int n = 0;
            // Faces other than triangles and quads expect zero half edges, so they always fail
            // this check.
            if (face.IsTriangle) n = 3;
            else if (face.IsQuad) n = 4;
            var first = face.He.IncidentFace == face;
            var second = face.GetAllHalfEdgeAroundFaceEnumerator().ToArray().Length == n;
            bool third = true;
            foreach (var he in face.GetAllHalfEdgeAroundFaceEnumerator())
                third = third && he.IncidentFace == face;
            if (!first || !second || !third)
                throw new InvalidOperationException($"Wrong data in face {face.Id}.");
        }
        private void CheckIntegrityInernalVertices()
        {
            foreach (var edge in _edges)
            {
                if (edge.MiddleVertices != null && edge.MiddleVertices.Length > 0)
                {
                    bool ok = true;
                    for (int i = 0; i < edge.MiddleVertices.Length; i++)
                        ok = ok && edge.MiddleVertices[i].He == edge.LeftHe;
                    if (!ok)
                        throw new InvalidOperationException($"Wrong data in edge {edge.Id}, middle vertices.");
                }
            }
            foreach (var face in _faces)
            {
                if (face.MiddleVertices != null && face.MiddleVertices.Length > 0)
                {
                    bool ok = true;
                    for (int i = 0; i < face.MiddleVertices.Length; i++)
                        ok = ok && face.MiddleVertices[i].He == face.He;
                    if (!ok)
                        throw new InvalidOperationException($"Wrong data in face {face.Id}, middle vertices.");
                }
            }
        }

        /// <summary>
        /// Calcula a Average Plane
        /// </summary>
        /// <returns></returns>
        public Plane AveragePlane()
        {
            // With no vertices or no faces an empty Plane is returned instead of a plane built
            // from a zero normal.
            if (Vertices.Count == 0 || Faces.Count == 0) return new Plane();
            // The plane origin is the plain mean of the vertex coordinates and is not weighted by
            // area.
            Point3d c = new Point3d { X = Vertices.Average(x => x.X), Y = Vertices.Average(x => x.Y), Z = Vertices.Average(x => x.Z) };
            Vector3d normal = new Vector3d();
            foreach (var face in _faces)
            {
                MeshHalfEdge he = face.He;
                var pA = he.StartVertex.Point;
                var pB = he.Destination.Point;
                var pC = he.Prev.StartVertex.Point;
                // The cross product of two edges of each face adds a vector whose length is twice
                // the face area, so larger faces weigh more in the summed normal. For quads only
                // the first three vertices are used.
                normal += pA.VectorTo(pB) ^ pA.VectorTo(pC);
            }
            normal.Unitize();
            // The helper axis must not be nearly parallel to the normal, or the cross product
            // would vanish. X is used unless the normal lies within 0.1 degree of the X axis, in
            // which case Y is used.
            var einitial = Math.Abs(normal.X) < Math.Cos(0.1 / 180 * Math.PI) ? Vector3d.XAxis : Vector3d.YAxis;
            var vectorV = normal ^ einitial;
            vectorV.Unitize();
            var vectorU = vectorV ^ normal;
            vectorU.Unitize();
            Plane PlaneBest = new Plane(c, vectorU, vectorV);
            return PlaneBest;
        }

        public Shape2d GetShape(Plane plane)
        {
            List<List<Point3d>> contourPoints = new List<List<Point3d>>();

            // creo la lista di punti borda
            Vector3d planeVx = plane.V1;
            Vector3d planeVy = plane.V2;
            foreach (var edge in Edges)
            {
                MeshHalfEdge he = edge.GetNakedHalfEdge();
                // The Front mark flags boundary edges that already belong to a traced loop, so
                // each boundary loop is walked once.
                if (he != null && (edge.MarkEdge & Mark.Front) == 0)
                {
                    int i = 0;
                    // boundary points
                    List<Point3d> bp = new List<Point3d>();
                    {
                        // The walk starts from the twin of the naked half edge and follows the
                        // boundary with GetNextBoundaryHalfEdge.
                        he = he.Twin;
                        MeshHalfEdge heStart = he;
                        do
                        {
                            heStart.Edge.MarkEdge |= Mark.Front;
                            bp.Add(heStart.Origin.Point);
                            heStart = heStart.GetNextBoundaryHalfEdge();
                            i++;
                        } while (heStart != he && i < Edges.Count);
                        contourPoints.Add(bp);
                    }
                }
            }
            // The Front marks used for tracing are cleared again on boundary edges, leaving
            // MarkEdge as it was before the call.
            foreach (var edge in Edges) if (edge.GetNakedHalfEdge() != null) edge.MarkEdge &= ~Mark.Front;
            // if there are no naked edges the output will be empty
            if (contourPoints.Count == 0) return new Shape2d();
            
            // With a single boundary loop the shape has only a fill and no holes.
            if(contourPoints.Count == 1)
            {
                Shape2d s = new Shape2d();
                var rise = contourPoints[0].Select(p=>ConvertPoint(plane, p, planeVx, planeVy)).ToArray();
                s.Fill.Points = Array.ConvertAll(rise, x => (Point3d)x);
                return s;
            }
            Point2d[][] polyPoints = new Point2d[contourPoints.Count][];
            double[] polyAreas = new double[contourPoints.Count];
            double maxArea = double.MinValue;
            int posMaxArea = -1;
            for (int v = 0; v < contourPoints.Count; v++)
            {
                polyPoints[v] = contourPoints[v].Select(p => ConvertPoint(plane, p, planeVx, planeVy)).ToArray();
                var p2dP = new Polygon2d { Points = polyPoints[v] };
                polyAreas[v] = p2dP.GetSignedArea();
                // The loop with the largest absolute signed area on the plane becomes the outer
                // contour and every other loop becomes a hole, whatever the winding. For example,
                // areas of -12, 3 and 1 make loop 0 the fill and loops 1 and 2 the holes.
                if (Math.Abs(polyAreas[v]) > maxArea)
                {
                    maxArea = Math.Abs(polyAreas[v]);
                    posMaxArea = v;
                }
            }
            // separo il contorno vinto dai buchi
            var resultS2D = new Shape2d();
            resultS2D.Fill.Points = Array.ConvertAll(polyPoints[posMaxArea], x => (Point3d)x);
            int countholes = 0;
            resultS2D.Holes = new Polygon3d[contourPoints.Count - 1];
            for (int v = 0; v < contourPoints.Count; v++)
            {
                if (v != posMaxArea)
                {
                    resultS2D.Holes[countholes] = new Polygon3d { Points = Array.ConvertAll(polyPoints[v], x => (Point3d)x) };
                    countholes++;
                }
            }
            return resultS2D;
        }

        /// <summary>
        /// Removes face if it is present and sets to null refeence inside edge.
        /// </summary>
        /// <param name="face"></param>
        public void RemoveFace(MeshFaceHe face)
        {
            if(face != null)
            {
                face.Detach();
                Faces.Remove(face);
                FaceBVH = null;//reset
            }
        }

        /// <summary>
        /// Removes edge and two of its faces if they are present.
        /// </summary>
        /// <param name="edge"></param>
        public void RemoveEdge(MeshEdgeHe edge)
        {
            if (edge != null)
            {
                // Both faces are removed before the half edges are detached, so no face is left
                // pointing at a removed edge.
                RemoveFace(edge.LeftFace);
                RemoveFace(edge.RightFace);
                edge.LeftHe.DetachOrigin();
                edge.RightHe.DetachOrigin();
                Edges.Remove(edge);
            }
        }

        /// <summary>
        /// Remove vertex, all its comnnected edges and, recursively, their faces.
        /// </summary>
        /// <param name="vertex"></param>
        public void RemoveVertex(MeshVertexHe vertex)
        {
            if(vertex != null)
            {
                // The edges are collected into an array first because removing them changes the
                // fan that the enumerator walks.
                var edges = vertex.GetAllAroundHalfEdgeEnumerator().Select(he => he.Edge).ToArray();
                for (int i = 0; i < edges.Length; i++) RemoveEdge(edges[i]);
                Vertices.Remove(vertex);
                VertexBVH = null;//reset
            }
        }
        #endregion Private Methods  

        #region ToolMethods
        /// <summary>
        /// Create a vertex from point and adds it to mesh.
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        internal MeshVertexHe AddVertex(Point3d point)
        {
            var vertex = new MeshVertexHe(point, Mark.Free);
            Vertices.Add(vertex);
            return vertex;
        }

        /// <summary>
        /// The two vertices must be different.
        /// Create an edge form two vertices and add it to the mesh.
        /// The origin is taken from Point3d of vertices, while normals are taken from vertices.
        /// HalfEdges remain open because faces are not assigned.
        /// </summary>
        /// <param name="vertexA"></param>
        /// <param name="vertexE"></param>
        /// <returns></returns>
        internal MeshEdgeHe AddEdge(MeshVertexHe vertexA, MeshVertexHe vertexE)
        {
            var edge = new MeshEdgeHe();
            Edges.Add(edge);
            edge.SetVertices(vertexA, vertexE);
            return edge;
        }
        
        /// <summary>
        /// Not needed if face has already been created.
        /// </summary>
        /// <param name="heAB"></param>
        /// <returns></returns>
        internal MeshFaceHe AddTriaFace(MeshHalfEdge heAB)
        {
            var face = new MeshFaceHe(MeshElementType.Tria3);
            Faces.Add(face);
            heAB.SetIncidentFace(face);
            return face;
        }

        /// <summary>
        /// Not needed if face has already been created.
        /// </summary>
        /// <param name="heAB"></param>
        /// <returns></returns>
        internal MeshFaceHe AddQuadFace(MeshHalfEdge heAB)
        {
            var face = new MeshFaceHe(MeshElementType.Quad4);
            Faces.Add(face);
            heAB.SetIncidentFace(face);
            return face;
        }

        /// <summary>
        /// If both faces are tria, the first edge is removed, the second face
        /// becomes a quadrilateral. Element can be ordered in CCW or CW method.
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public MeshFaceHe ConvertTwoTriangleInQuadrilateral(MeshEdgeHe edge)
        {
            MeshFaceHe faceAB = edge.LeftFace;
            MeshFaceHe faceBA = edge.RightFace;

            // Only an edge with two triangles on its sides is merged; otherwise null is returned
            // and nothing changes.
            if (faceAB == null || faceBA == null) return null;
            if (!faceAB.IsTriangle || !faceBA.IsTriangle) return null;

            // The half edge after the removed edge is taken before RemoveEdge, because it remains
            // part of the merged loop that becomes the quad.
            var heBC = edge.LeftHe.Next;

            RemoveEdge(edge);
            
            return AddQuadFace(heBC);
        }

        /// <summary>
        /// The quad is cut along the shorter diagonal. When function holds values for all four
        /// vertex Ids, the absolute differences of those values are compared instead of squared
        /// distances. For example, AC² = 8 and BD² = 2 give the diagonal BD.
        /// </summary>
        public (MeshFaceHe, MeshFaceHe) ConvertQuadrilateralInTwoTriangle(MeshFaceHe face, in Dictionary<int, double> function = null)
        {
            var heAB = face.He;
            var heBC = heAB.Next;
            var heCD = heBC.Next;
            var heDA = heCD.Next;
            var a = heAB.Origin;
            var b = heBC.Origin;
            var c = heCD.Origin;
            var d = heDA.Origin;
            double distanceAC, distanceBD;
            if (function != null
                && function.TryGetValue(a.Id, out var aVal) && function.TryGetValue(b.Id, out var bVal)
                && function.TryGetValue(c.Id, out var cVal) && function.TryGetValue(d.Id, out var dVal))
            {
                distanceAC = Math.Abs(aVal - cVal);
                distanceBD = Math.Abs(bVal - dVal);
            }
            else
            {
                distanceAC = a.Point.SquareDistanceTo(c.Point);
                distanceBD = b.Point.SquareDistanceTo(d.Point);
            }
            // The face is detached before the half edges are linked again into two triangles.
            RemoveFace(face);
            MeshFaceHe f1, f2;
            // A tie goes to the BD diagonal.
            if (distanceAC < distanceBD)
            {
                var ac = new MeshEdgeHe();
                Edges.Add(ac);
                MeshHalfEdge.SetNextTria(heAB, heBC, ac.RightHe);
                MeshHalfEdge.SetNextTria(heCD, heDA, ac.LeftHe);
                ac.LeftHe.Origin = a;
                ac.RightHe.Origin = c;
                f1 = AddTriaFace(heAB);
                f2 = AddTriaFace(heCD);
            }
            else
            {
                var bd = new MeshEdgeHe();
                Edges.Add(bd);
                MeshHalfEdge.SetNextTria(heAB, bd.LeftHe, heDA);
                MeshHalfEdge.SetNextTria(heCD, bd.RightHe, heBC);
                bd.LeftHe.Origin = b;
                bd.RightHe.Origin = d;
                f1 = AddTriaFace(heAB);
                f2 = AddTriaFace(heCD);
            }
            return (f1, f2);
        }

        public void ConvertQuadrilateral9InEightTriangles()
        {
            // op in reverse to exceed enum limit
            foreach (MeshEdgeHe e in Edges.Reverse())
            {
                var newEdges = e.BreakInMiddleVertices();
                Edges.AddRange(newEdges);
            }
            foreach(MeshFaceHe f in Faces.Reverse())
            {
                var heAB = f.He;
                var heBC = heAB.Next;
                var heCD = heBC.Next;
                var heDE = heCD.Next;
                var heEF = heDE.Next;
                var heFG = heEF.Next;
                var heGH = heFG.Next;
                var heHA = heGH.Next;
                var A = heAB.Origin;
                var B = heBC.Origin;
                var C = heCD.Origin;
                var D = heDE.Origin;
                var E = heEF.Origin;
                var F = heFG.Origin;
                var G = heGH.Origin;
                var H = heHA.Origin;
                var X = f.MiddleVertices[0];
                // The centre vertex is detached before RemoveFace, so the face removal does not
                // touch it; it is attached again to the new half edge below.
                X.He = null;
                RemoveFace(f);
                var aX = new MeshEdgeHe();
                var bX = new MeshEdgeHe();
                var cX = new MeshEdgeHe();
                var dX = new MeshEdgeHe();
                var eX = new MeshEdgeHe();
                var fX = new MeshEdgeHe();
                var gX = new MeshEdgeHe();
                var hX = new MeshEdgeHe();
                Edges.Add(aX);
                Edges.Add(bX);
                Edges.Add(cX);
                Edges.Add(dX);
                Edges.Add(eX);
                Edges.Add(fX);
                Edges.Add(gX);
                Edges.Add(hX);

                // Each of the eight boundary half edges closes a triangle with two spokes to the
                // centre X, as it does in the five-node case below.
                MeshHalfEdge.SetNextTria(heHA, aX.LeftHe, hX.RightHe);
                MeshHalfEdge.SetNextTria(heAB, bX.LeftHe, aX.RightHe);
                MeshHalfEdge.SetNextTria(heBC, cX.LeftHe, bX.RightHe);
                MeshHalfEdge.SetNextTria(heCD, dX.LeftHe, cX.RightHe);
                MeshHalfEdge.SetNextTria(heDE, eX.LeftHe, dX.RightHe);
                MeshHalfEdge.SetNextTria(heEF, fX.LeftHe, eX.RightHe);
                MeshHalfEdge.SetNextTria(heFG, gX.LeftHe, fX.RightHe);
                MeshHalfEdge.SetNextTria(heGH, hX.LeftHe, gX.RightHe);

                X.He = aX.RightHe;
                aX.LeftHe.Origin = A;
                bX.LeftHe.Origin = B;
                cX.LeftHe.Origin = C;
                dX.LeftHe.Origin = D;
                eX.LeftHe.Origin = E;
                fX.LeftHe.Origin = F;
                gX.LeftHe.Origin = G;
                hX.LeftHe.Origin = H;
                aX.RightHe.Origin = X;
                bX.RightHe.Origin = X;
                cX.RightHe.Origin = X;
                dX.RightHe.Origin = X;
                eX.RightHe.Origin = X;
                fX.RightHe.Origin = X;
                gX.RightHe.Origin = X;
                hX.RightHe.Origin = X;
                AddTriaFace(heAB);
                AddTriaFace(heBC);
                AddTriaFace(heCD);
                AddTriaFace(heDE);
                AddTriaFace(heEF);
                AddTriaFace(heFG);
                AddTriaFace(heGH);
                AddTriaFace(heHA);
            }
        }
        
        public void ConvertQuadrilateral5InFourTriangles()
        {
            // op in reverse to exceed enum limit
            foreach (MeshFaceHe f in Faces.Reverse())
            {
                var heAB = f.He;
                var heBC = heAB.Next;
                var heCD = heBC.Next;
                var heDA = heCD.Next;
                var A = heAB.Origin;
                var B = heBC.Origin;
                var C = heCD.Origin;
                var D = heDA.Origin;
                var O = f.MiddleVertices[0];
                O.He = null;
                RemoveFace(f);
                var aO = new MeshEdgeHe();
                var bO = new MeshEdgeHe();
                var cO = new MeshEdgeHe();
                var dO = new MeshEdgeHe();
                Edges.Add(aO);
                Edges.Add(bO);
                Edges.Add(cO);
                Edges.Add(dO);

                MeshHalfEdge.SetNextTria(heAB, bO.LeftHe, aO.RightHe);
                MeshHalfEdge.SetNextTria(heBC, cO.LeftHe, bO.RightHe);
                MeshHalfEdge.SetNextTria(heCD, dO.LeftHe, cO.RightHe);
                MeshHalfEdge.SetNextTria(heDA, aO.LeftHe, dO.RightHe);

                O.He = aO.RightHe;
                aO.LeftHe.Origin = A;
                bO.LeftHe.Origin = B;
                cO.LeftHe.Origin = C;
                dO.LeftHe.Origin = D;
                aO.RightHe.Origin = O;
                bO.RightHe.Origin = O;
                cO.RightHe.Origin = O;
                dO.RightHe.Origin = O;
                AddTriaFace(heAB);
                AddTriaFace(heBC);
                AddTriaFace(heCD);
                AddTriaFace(heDA);
            }
        }

        /// <summary>
        /// Divide triangle face in three triangles. A vertex is added to mesh.
        /// </summary>
        /// <param name="face">The triangle MeshFaceHe to divide.</param>
        public void DivideTriangleInCentroid(MeshFaceHe face, MeshVertexHe vertex = null)
        {
            // Non-triangles and null input are ignored. The default vertex is the centroid, and
            // the original face stays as the triangle on AB.
            if (face == null || !face.IsTriangle) return;
            if (vertex == null) vertex = new MeshVertexHe(face.GetCentroid(), Mark.Free);
            Vertices.Add(vertex);

            var heAB = face.He;
            var heBC = heAB.Next;
            var heCA = heBC.Next;
            var A = heAB.Origin;
            var B = heBC.Origin;
            var C = heCA.Origin;
            var O = vertex;
            var aO = new MeshEdgeHe();
            var bO = new MeshEdgeHe();
            var cO = new MeshEdgeHe();
            Edges.Add(aO);
            Edges.Add(bO);
            Edges.Add(cO);
            MeshHalfEdge.SetNextTria(heAB, bO.LeftHe, aO.RightHe);
            MeshHalfEdge.SetNextTria(heBC, cO.LeftHe, bO.RightHe);
            MeshHalfEdge.SetNextTria(heCA, aO.LeftHe, cO.RightHe);
            heAB.SetIncidentFace(face);
            O.He = aO.RightHe;
            aO.LeftHe.Origin = A;
            bO.LeftHe.Origin = B;
            cO.LeftHe.Origin = C;
            aO.RightHe.Origin = O;
            bO.RightHe.Origin = O;
            cO.RightHe.Origin = O;
            AddTriaFace(heBC);
            AddTriaFace(heCA);
        }
        /// <summary>
        /// Divide face shared by two triangles or divide naked edge. A vertex is added to mesh.
        /// </summary>
        /// <param name="edge">Naked edge or edge shared between two triangle to divide.</param>
        public bool DivideEdgeInVertex(MeshEdgeHe edge, MeshVertexHe vertex = null)
        {
            if (edge == null) return false;
            // The default new vertex sits at the midpoint of the edge and takes the mark of the
            // edge.
            if (vertex == null) vertex = new MeshVertexHe(0.5 * (edge.Origin.Point + edge.Destination.Point), edge.MarkEdge);

            var ca = edge.LeftHe;
            var ab = ca.Next;
            // bc and de run into the split edge: the third side of a triangle, or the border
            // half edge before it on a naked side.
            var bc = ca.Prev;
            var bd = edge.RightHe.Next;
            var de = edge.RightHe.Prev;
            var C = ca.Origin;
            var A = ab.Origin;
            var B = bc.Origin;
            var E = de.Origin;
            var D = vertex;
            var faceA = edge.LeftFace;
            var faceB = edge.RightFace;
            if (faceA != null && !faceA.IsTriangle) return false;
            if (faceB != null && !faceB.IsTriangle) return false;
            Vertices.Add(vertex);
            //careful: generate continous loop WITHOUT boundary
            // devo rimuovere le referenze dai vertici degli spigoli di che verranno cancellati
            var oldEdge = edge;
            // The old edge is detached from its end vertices because it is reused as the half of
            // the split edge from C to D.
            oldEdge.LeftHe.DetachOrigin();
            oldEdge.RightHe.DetachOrigin();
            //aggiungo spigoli nuovi necessari
            var ad = new MeshEdgeHe { MarkEdge = edge.MarkEdge };
            var da = new MeshEdgeHe();
            var dc = new MeshEdgeHe();
            Edges.Add(ad);
            if (faceA != null) Edges.Add(da);
            if (faceB != null) Edges.Add(dc);
            // definizione incidenze hes nuovi
            if (faceA == null)
            {
                bc.SetNext(oldEdge.LeftHe);
                oldEdge.LeftHe.SetNext(ad.LeftHe);
                ad.LeftHe.SetNext(ab);
            }
            else
            {
                // On a side with a triangle, that triangle is cut by the diagonal to the new
                // vertex: the original face keeps one half and AddTriaFace creates the other.
                MeshHalfEdge.SetNextTria(oldEdge.LeftHe, da.RightHe, bc);
                MeshHalfEdge.SetNextTria(ad.LeftHe, ab, da.LeftHe);
                bc.SetIncidentFace(faceA);
                AddTriaFace(ab);
            }
            if (faceB == null)
            {
                de.SetNext(ad.RightHe);
                ad.RightHe.SetNext(oldEdge.RightHe);
                oldEdge.RightHe.SetNext(bd);
            }
            else
            {
                MeshHalfEdge.SetNextTria(oldEdge.RightHe, bd, dc.RightHe);
                MeshHalfEdge.SetNextTria(ad.RightHe, dc.LeftHe, de);
                bd.SetIncidentFace(faceB);
                AddTriaFace(de);
            }
            D.He = ad.LeftHe;
            oldEdge.LeftHe.Origin = C;
            ad.LeftHe.Origin = D;
            da.LeftHe.Origin = B;
            dc.LeftHe.Origin = D;
            oldEdge.RightHe.Origin = D;
            ad.RightHe.Origin = A;
            da.RightHe.Origin = D;
            dc.RightHe.Origin = E;
            return true;
        }

        /// <summary>
        /// Recalculates ID of vertices, edges and faces according
        /// to the storing sorting in Generic lists.
        /// </summary>
        public void Renumber()
        {
            // The elements are stored again in the same order, so each Id matches its position in
            // the list.
            var verticesID = new MeshVertexHe[Vertices.Count];
            var edgesID = new MeshEdgeHe[Edges.Count];
            var facesID = new MeshFaceHe[Faces.Count];
            int count = 0;
            foreach (var v in Vertices)
            {
                v.Id = count;
                verticesID[count++] = v;
            }
            count = 0;
            foreach (var edge in Edges)
            {
                edge.Id = count;
                edgesID[count++] = edge;
            }
            count = 0;
            foreach (var face in Faces)
            {
                face.Id = count;
                facesID[count++] = face;
            }
            Vertices.Clear();
            Edges.Clear();
            Faces.Clear();
            Vertices.AddRange(verticesID);
            Edges.AddRange(edgesID);
            Faces.AddRange(facesID);   
        }

        /// <summary>
        /// Duplicate MeshHe into standard Mesh class.
        /// </summary>
        /// <param name="meshHe"></param>
        public static explicit operator Mesh(MeshHe meshHe)
        {
            if (meshHe == null) return null;
            var mesh = new Mesh();
            foreach (var mv in meshHe.Vertices)
                mesh.Vertices.Add(new MeshVertex(mv));
            foreach (var me in meshHe.Edges)
                mesh.Edges.Add(new MeshEdge(me));
            foreach (var mf in meshHe.Faces)
                mesh.Faces.Add(new MeshFace(mf));
            return mesh;
        }
        #endregion ToolMethods

        public static explicit operator MeshHe(Mesh mesh)
            => new MeshHe(in mesh);

        /// <summary>
        /// The mesh parameter must be Open mesh.
        /// </summary>
        /// <param name="meshToJoin"></param>
        public void JoinMesh(MeshHe meshToJoin) { JoinMesh(meshToJoin, out _); }

        /// <summary>
        ///  The mesh parameter must be Open mesh.
        ///  User need to provide a dictionary, every entry is id of vertex in other mesh to id of vertex in this mesh
        /// </summary>
        /// <param name="meshToJoin"></param>
        /// <param name="vertexIdMap"></param>
        public void JoinMesh(MeshHe meshToJoin, out Dictionary<int, int> vertexIdMap, double tol = 0.0001)
        {
            // The vertex BVH is refreshed first so that the tolerance search in AddVertex sees the
            // current vertices of this mesh.
            UpdateVertexBVH();
            vertexIdMap = new Dictionary<int, int>();
            var dicVertex = new Dictionary<MeshVertexHe, MeshVertexHe>();
            var alreadyPresentVertices = new HashSet<MeshVertexHe>();
            foreach (var vertexToCopy in meshToJoin.Vertices)
            {
                var v = new MeshVertexHe(vertexToCopy) { Id = -1 };
                // AddVertex with a tolerance returns the Id of an existing vertex when one lies
                // within tol; the vertex counts as already present exactly when the stored vertex
                // is not the new instance v.
                int outInt = AddVertex(v, tol);
                MeshVertexHe vO = _vertices.GetElementById(outInt);
                dicVertex[vertexToCopy] = vO;
                vertexIdMap[vertexToCopy.Id] = outInt;
                if (!ReferenceEquals(v, vO)) alreadyPresentVertices.Add(vertexToCopy);
            };

            var dicHalfEdge = new Dictionary<MeshHalfEdge, MeshHalfEdge>();
            var alreadyPresentEdges = new HashSet<MeshEdgeHe>();
            foreach (var edgeToCopy in meshToJoin.Edges)
            {
                var vOr = edgeToCopy.Origin;
                var vDe = edgeToCopy.Destination;
                var vOrNew = dicVertex[vOr];
                var vDeNew = dicVertex[vDe];
                bool newEdgeNeeded = true;
                // An existing edge is reused only when both end vertices were merged and an
                // existing half edge already runs from the merged origin to the merged
                // destination; its twin then stands for the right half edge.
                if (alreadyPresentVertices.Contains(vOr) && alreadyPresentVertices.Contains(vDe))
                {
                    foreach (var newHE in vOrNew.GetAllAroundHalfEdgeEnumerator())
                    {
                        if (newHE.Destination == vDeNew)
                        {
                            newEdgeNeeded = false;
                            alreadyPresentEdges.Add(edgeToCopy);
                            dicHalfEdge[edgeToCopy.LeftHe] = newHE;
                            dicHalfEdge[edgeToCopy.RightHe] = newHE.Twin;
                            break;
                        }
                    }
                }
                if (newEdgeNeeded)
                {
                    MeshEdgeHe newEdge = new MeshEdgeHe(edgeToCopy) { Id = -1 };
                    newEdge.LeftHe.Origin = vOrNew;
                    newEdge.RightHe.Origin = vDeNew;
                    _edges.Add(newEdge);

                    dicHalfEdge[edgeToCopy.LeftHe] = newEdge.LeftHe;
                    dicHalfEdge[edgeToCopy.RightHe] = newEdge.RightHe;
                    // When an end vertex merged into an existing vertex, the new half edge is
                    // attached through SetOrigin using the direction to the other end and the
                    // surface normal of the source vertex, so it can be placed in the fan of the
                    // existing vertex.
                    if (alreadyPresentVertices.Contains(vOr))
                        newEdge.LeftHe.SetOrigin(vOrNew, vDe.Point, vOr.GetSurfaceNormal());
                    if (alreadyPresentVertices.Contains(vDe))
                        newEdge.RightHe.SetOrigin(vDeNew, vOr.Point, vDe.GetSurfaceNormal());
                }
            }

            var dicFace = new Dictionary<MeshFaceHe, MeshFaceHe>();
            var alreadyPresentFace = new HashSet<MeshFaceHe>();
            foreach (var faceToCopy in meshToJoin.Faces)
            {
                var polV = faceToCopy.GetVertices();
                var alreadyPresentPolygon = false;
                MeshFaceHe face = null;
                // A face is reused only when all its vertices and all its edges already exist in
                // this mesh and a face of this mesh lies on the half edge from A to B with the
                // same points in the same cyclic order; otherwise a copy of the face is added.
                if (polV.All(v => alreadyPresentVertices.Contains(v)))
                {
                    if (faceToCopy.GetAllHalfEdgeAroundFaceEnumerator().Select(he => he.Edge).All(e => alreadyPresentEdges.Contains(e)))
                    {
                        var A = dicVertex[polV[0]];
                        var B = dicVertex[polV[1]];
                        foreach (var newheAB in A.GetAllAroundHalfEdgeEnumerator())
                        {
                            if (newheAB.Destination == B && newheAB.IncidentFace != null)
                            {
                                face =  newheAB.IncidentFace;
                                var polVnew = face.GetVertices();
                                var P = polV.Select(v => v.Point).ToArray();
                                var pvn = polVnew.Select(v => v.Point).ToArray();

                                // The matched face may begin its vertex loop at a different vertex
                                // than the source face; posA is the offset that lines the two
                                // loops up, so the points are compared cyclically. For example,
                                // with four vertices and posA = 2, P[0] is compared with pvn[2],
                                // P[1] with pvn[3], P[2] with pvn[0] and P[3] with pvn[1].
                                int posA = Array.IndexOf(polVnew, A);
                                //ho verificato che i vertici sono connessi tra loro con lo stesso ordine
                                // tuttavia, gli estremi possonon essere ordinati in modo diverso in ciascuna delle due faccie
                                // (a cavallo o meno di una naked edge)
                                // dunque, controllo quest'ultimo aspetto qua sotto
                                // per posA = 0 l' ordine dei punti è lo stesso di polVnew, un offset lo rende diverso
                                bool areEqual = true;
                                for (int i = 0; i < P.Length && areEqual; i++)
                                {
                                   var j = (posA + i) % P.Length;
                                    if (!P[i].Equals(pvn[j]))
                                        areEqual=false;
                                }

                                if (areEqual)
                                {
                                    alreadyPresentPolygon = true;
                                    alreadyPresentFace.Add(faceToCopy);
                                    dicFace[faceToCopy] = face;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (!alreadyPresentPolygon)
                {
                    face = new MeshFaceHe(faceToCopy) { Id = -1 };
                    _faces.Add(face);
                    dicFace[faceToCopy] = face;
                }
            }

            foreach (var v in meshToJoin.Vertices)
            {
                // Merged vertices keep their own half edge, and only vertices that were newly
                // added are pointed at the copy of their source half edge.
                if (!alreadyPresentVertices.Contains(v))
                {
                    var newVertex = dicVertex[v];
                    var newHE = dicHalfEdge[v.He];
                    newVertex.He = newHE;
                }
            }
            foreach (var e in meshToJoin.Edges)
            {
                if (!alreadyPresentEdges.Contains(e))
                {
                    var hl = e.LeftHe;
                    var hr = e.RightHe;
                    var newHl = dicHalfEdge[hl];
                    var newHr = dicHalfEdge[hr];
                    var newEdge = newHl.Edge;
                    if (hl != null)
                    {
                        // A freshly copied half edge whose Next still points to its own twin has
                        // not been linked into a loop, which is the state of a boundary half edge;
                        // only then is Next taken from the source mesh so existing links of shared
                        // edges are left unchanged.
                        if (newHl.Next.Id == newHl.Twin.Id)
                            newHl.SetNext(dicHalfEdge[hl.Next]); //borda
                    }
                    if (hr != null)
                    {
                        if (newHr.Next.Id == newHr.Twin.Id)
                            newHr.SetNext(dicHalfEdge[hr.Next]); //borda
                    }
                    if (hl.Origin != null) newHl.Origin = dicVertex[hl.Origin];
                    if (hr.Origin != null) newHr.Origin = dicVertex[hr.Origin];
                    if (e.MiddleVertices != null)
                    {
                        newEdge.MiddleVertices = new MeshVertexHe[e.MiddleVertices.Length];
                        for (int i = 0; i < e.MiddleVertices.Length; i++)
                        {
                            newEdge.MiddleVertices[i] = dicVertex[e.MiddleVertices[i]];
                        }
                    }
                }
            }
            // Each face, reused or new, is bound again through one half edge; SetIncidentFace is
            // expected to assign the face to the whole loop starting there.
            foreach (var f in meshToJoin.Faces)
            {
                var newf = dicFace[f];
                var newHe = dicHalfEdge[f.He];
                newHe.SetIncidentFace(newf);
                if (f.MiddleVertices != null)
                {
                    newf.MiddleVertices = new MeshVertexHe[f.MiddleVertices.Length];
                    for (int i = 0; i < f.MiddleVertices.Length; i++)
                    {
                        newf.MiddleVertices[i] = dicVertex[f.MiddleVertices[i]];
                    }
                }
            }
        }

        /// <summary>
        /// Convert a quadrilateral with 8 nodes into four quadrilateral with 9 nodes.
        /// The input mesh must be a quadrilateral mesh composed of 8 nodes elements
        /// </summary>
        public void ConvertQuadrilateral9InFourQuadrangles()
        {
            // Edges are walked in reverse because BreakInMiddleVertices appends new edges to the
            // same list; iterating a reversed snapshot keeps the loop from visiting edges it has
            // just created.
            foreach (MeshEdgeHe e in Edges.Reverse())
            {
                var newEdges = e.BreakInMiddleVertices();
                Edges.AddRange(newEdges);
            }
            foreach (MeshFaceHe f in Faces.Reverse())
            {
                // Each face must be a Quad9 whose MiddleVertices[0] is the centre node and whose
                // edges have already been split, so the loop around the face holds eight half
                // edges.
                SubdivideQuadInMiddle(f, f.MiddleVertices[0]);
            }
        }

        /// <summary>
        /// Subdivide quad joining middle central point to middle edge points
        /// </summary>
        /// <param name="face"></param>
        private void SubdivideQuadInMiddle(MeshFaceHe face, MeshVertexHe faceMidPoint)
        {
            var heAB = face.He;
            var heBC = heAB.Next;
            var heCD = heBC.Next;
            var heDE = heCD.Next;
            var heEF = heDE.Next;
            var heFG = heEF.Next;
            var heGH = heFG.Next;
            var heHA = heGH.Next;
            var B = heBC.Origin;
            var D = heDE.Origin;
            var F = heFG.Origin;
            var H = heHA.Origin;
            var O = faceMidPoint;
            // The centre vertex is detached first and joined again to a spoke after the relinking.
            // The original face object is reused for the corner at A, and three quads are added
            // for the others.
            O.He = null;
            var bO = new MeshEdgeHe();
            var dO = new MeshEdgeHe();
            var fO = new MeshEdgeHe();
            var hO = new MeshEdgeHe();
            Edges.Add(bO);
            Edges.Add(dO);
            Edges.Add(fO);
            Edges.Add(hO);
            MeshHalfEdge.SetNextQuad(heAB, bO.LeftHe, hO.RightHe, heHA);
            MeshHalfEdge.SetNextQuad(heCD, dO.LeftHe, bO.RightHe, heBC);
            MeshHalfEdge.SetNextQuad(heEF, fO.LeftHe, dO.RightHe, heDE);
            MeshHalfEdge.SetNextQuad(heGH, hO.LeftHe, fO.RightHe, heFG);
            O.He = bO.RightHe;
            bO.LeftHe.Origin = B;
            dO.LeftHe.Origin = D;
            fO.LeftHe.Origin = F;
            hO.LeftHe.Origin = H;
            bO.RightHe.Origin = O;
            dO.RightHe.Origin = O;
            fO.RightHe.Origin = O;
            hO.RightHe.Origin = O;
            // The reused face is changed to Quad4 and its middle vertices are cleared, since the
            // centre is now a vertex shared by all four quads.
            face.Type = MeshElementType.Quad4;
            face.MiddleVertices = null;
            heAB.SetIncidentFace(face);

            AddQuadFace(heCD);
            AddQuadFace(heEF);
            AddQuadFace(heGH);
        }
        /// <summary>
        /// Subdivide tria joining middle central point to middle edge points
        /// </summary>
        /// <param name="face"></param>
        private void SubdivideTriaInMiddle(MeshFaceHe face, MeshVertexHe faceMidPoint)
        {
            var heAB = face.He;
            var heBC = heAB.Next;
            var heCD = heBC.Next;
            var heDE = heCD.Next;
            var heEF = heDE.Next;
            var heFA = heEF.Next;
            var B = heBC.Origin;
            var D = heDE.Origin;
            var F = heFA.Origin;
            var O = faceMidPoint;
            O.He = null;
            var bO = new MeshEdgeHe();
            var dO = new MeshEdgeHe();
            var fO = new MeshEdgeHe();
            Edges.Add(bO);
            Edges.Add(dO);
            Edges.Add(fO);
            // A six-node triangle becomes three quads, one at each corner A, C and E, each made of
            // two half edges of the boundary and two spokes to the centre.
            MeshHalfEdge.SetNextQuad(heAB, bO.LeftHe, fO.RightHe, heFA);
            MeshHalfEdge.SetNextQuad(heCD, dO.LeftHe, bO.RightHe, heBC);
            MeshHalfEdge.SetNextQuad(heEF, fO.LeftHe, dO.RightHe, heDE);
            O.He = fO.RightHe;
            bO.LeftHe.Origin = B;
            dO.LeftHe.Origin = D;
            fO.LeftHe.Origin = F;
            bO.RightHe.Origin = O;
            dO.RightHe.Origin = O;
            fO.RightHe.Origin = O;
            face.Type = MeshElementType.Quad4;
            face.MiddleVertices = null;
            heAB.SetIncidentFace(face);
            AddQuadFace(heCD);
            AddQuadFace(heEF);
        }

        public override void RefineToAllQuadrangles()
        {
            foreach (MeshEdgeHe e in Edges)
            {
                // Every edge gets one middle vertex at parameter 0.5, which is added to the vertex
                // list here because BreakInMiddleVertices below expects it to be present.
                e.SetMiddleVertices(new double[] { 0.5 });
                Vertices.Add(e.MiddleVertices[0]);
            }
            // CAUTION: iterator on live modified list, don't iterate, operate with index.
            int startEdgesCount = Edges.Count;
            int startFacesCount = Faces.Count;
            // op in reverse to exceed enum limit
            for (int i = startEdgesCount - 1; i >= 0; i--)
            {
                MeshEdgeHe e = Edges[i];
                var newEdges = e.BreakInMiddleVertices();
                Edges.AddRange(newEdges);
            }
            // Faces are taken by index from the end, since each subdivision appends new faces
            // after the original ones.
            for (int i = startFacesCount - 1; i >= 0; i--)
            {
                MeshFaceHe f = Faces[i];
                // The new centre vertex is the mean point of the face, taken after its edges are
                // split, so the loop already holds the midpoints of the edges.
                var X = new MeshVertexHe(f.GetMeanPoint(), Mark.Free);
                Vertices.Add(X);
                // Faces that are neither Quad4 nor Tria3 are skipped, yet their edges have already
                // been split.
                if (f.Type == MeshElementType.Quad4) SubdivideQuadInMiddle(f, X);
                else if (f.Type == MeshElementType.Tria3) SubdivideTriaInMiddle(f, X);
            }
        }

        #region Probably obsolete methods
        public void Refine()
        {
            // The mesh is raised to Quad9l order first, which supplies the edge and centre middle
            // vertices the split expects.
            MeshElementOrder.ChangeToOrder(this, MeshElementType.Quad9l);
            ConvertQuadrilateral9InFourQuadrangles();
        }
        public MeshHe RefineMesh()
        {
            var refMesh = (MeshHe)Clone();
            refMesh.Refine();
            return refMesh;
        }

        #endregion

        #region LinesIntersection
        /// <summary>
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        ///
        /// </summary>
        /// <param name="line"></param>
        /// <param name="vertex"></param>
        /// <param name="halfEdges"></param>
        /// <param name="halfEdgesSet"></param>
        /// <param name="distanceTolerance"></param>
        /// <returns></returns>
        private bool FindNextHalfEdgesOverlappingLine(Line3d line, MeshVertexHe vertex, List<MeshHalfEdge> halfEdges, HashSet<MeshHalfEdge> halfEdgesSet, double distanceTolerance = 1e-4)
        {
            foreach (var he in vertex.GetAllAroundHalfEdgeEnumerator())
            {
                // The twin of the half edge just added is skipped so that the walk never turns
                // back along the edge it came from.
                if (halfEdges.Count == 0 || he.Id != halfEdges.Last().Twin.Id)
                {
                    //if the candidate is the final destination
                    if (he.Destination.Point.DistanceTo(line.End) < distanceTolerance)
                    {
                        //if already added, irregular thing happen
                        if (!halfEdgesSet.Add(he)) return false;
                        halfEdges.Add(he);
                        return true;
                    }
                    //if the point is inside the polyline segment
                    else if (line.IsPointOnLine(he.Destination.Point, distanceTolerance))
                    {
                        // if the vectors are parallel
                        Vector3d dirLine = line.ToVector();
                        dirLine.Unitize();
                        // A half edge continues the path only when its unit direction has a dot
                        // product of at least 0.9 with the line direction, an angle of about 25.8
                        // degrees or less.
                        if (dirLine * he.DirectionVersor >= areVectorsParallelTolerance)
                        {
                            //if already added, irregular thing happen
                            if (!halfEdgesSet.Add(he)) return false;
                            halfEdges.Add(he);
                            // The search recurses once for each edge on the line, so the call
                            // depth grows with the number of edges the line covers.
                            return FindNextHalfEdgesOverlappingLine(line, he.Destination, halfEdges, halfEdgesSet, distanceTolerance);
                        }
                    }
                }

            }
            //if this is the last node, then it should have been accepted
            return false;
        }
        private bool FindNextHalfEdgesOverlappingLineTransform(Line3d line, MeshVertexHe vertex, List<MeshHalfEdge> halfEdges, HashSet<MeshHalfEdge> halfEdgesSet, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            foreach (var he in vertex.GetAllAroundHalfEdgeEnumerator())
            {
                if (halfEdges.Count == 0 || he.Id != halfEdges.Last().Twin.Id)
                {
                    //if the candidate is the final destination
                    if (he.Destination.Point.DistanceTo(line.End) < distanceTolerance)
                    {
                        //if already added, irregular thing happen
                        if (!halfEdgesSet.Add(he)) return false;
                        halfEdges.Add(he);
                        return true;
                    }
                    //if the point is inside the polyline segment
                    else
                    {
                        // transform line
                        var line1 = rotationX.ToLocal(line);
                        var cL1 = cylinder.UnwrapCilinderToPlane(line1.Start);
                        var cL2 = cylinder.UnwrapCilinderToPlane(line1.End);
                        Line2d line2d = new Line2d((Point2d)cL1, (Point2d)cL2);

                        Point3d ps1 = rotationX.ToLocal(he.Origin.Point);
                        Point2d ps = new Point2d((Point2d)cylinder.UnwrapCilinderToPlane(ps1));
                        Point3d pd1 = rotationX.ToLocal(he.Destination.Point);
                        Point2d pd = new Point2d((Point2d)cylinder.UnwrapCilinderToPlane(pd1));
                        if (line2d.IsPointOnLine((Point3d)pd, distanceTolerance))
                        {
                            // if the vectors are parallel
                            Vector2d dirLine = line2d.ToVector();
                            dirLine.Unitize();
                            Vector2d dirHe = new Vector2d(pd - ps);
                            dirHe.Unitize();
                            if (dirLine * dirHe >= areVectorsParallelTolerance)
                            {
                                //if already added, irregular thing happen
                                if (!halfEdgesSet.Add(he)) return false;
                                halfEdges.Add(he);
                                return FindNextHalfEdgesOverlappingLineTransform(line, he.Destination, halfEdges, halfEdgesSet, rotationX, cylinder, distanceTolerance);
                            }
                        }
                    }
                }
            }
            return false;
        }

        internal bool FindEdgesOverlappingLine(Line3d line, out List<MeshHalfEdge> halfEdges, double distanceTolerance = 1e-4)
        {
            halfEdges = new List<MeshHalfEdge>();
            var halfEdgesSet = new HashSet<MeshHalfEdge>();
            // A null line or one shorter than the tolerance gives false with an empty list.
            if (line == null || line.Length < distanceTolerance) return false;

            var nids = FindNeighbours(line.Start, distanceTolerance);
            if (nids == null || nids.Count == 0) return false;

            // The walk starts from the first vertex found near the line start; when several
            // vertices lie within tolerance, the others are not tried.
            var vertex = GetVertex(nids[0]);
            return FindNextHalfEdgesOverlappingLine(line, vertex, halfEdges, halfEdgesSet, distanceTolerance);
        }
        internal bool FindEdgesOverlappingLineTransform(Line3d line, out List<MeshHalfEdge> halfEdges, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            halfEdges = new List<MeshHalfEdge>();
            var halfEdgesSet = new HashSet<MeshHalfEdge>();
            if (line == null || line.Length < distanceTolerance) return false;

            var nids = FindNeighbours(line.Start, distanceTolerance);
            if (nids == null || nids.Count == 0) return false;

            var vertex = GetVertex(nids[0]);
            return FindNextHalfEdgesOverlappingLineTransform(line, vertex, halfEdges, halfEdgesSet, rotationX, cylinder, distanceTolerance);
        }
        /// <summary>
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        ///
        /// Finds a sequence of edges that overlap with the input 3D line, within certain distance tolerance.
        /// </summary>
        /// <param name="line">The input line to check against.</param>
        /// <param name="edges">The list of overlapping edges, in order. If no edge overlaps with the line, this list is empty.</param>
        /// <param name="distanceTolerance">The distance tolerance within which to search for overlapping edges.</param>
        /// <returns>True if the sequence of overlapping edges reaches the end of the line, false otherwise.</returns>
        public bool FindEdgesOverlappingLine(Line3d line, out List<MeshEdgeHe> edges, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingLine(line, out List<MeshHalfEdge> halfEdges, distanceTolerance);
            edges = halfEdges.Select(he => he.Edge).ToList();
            return ok;
        }
        public bool FindEdgesOverlappingLineTransform(Line3d line, out List<MeshEdgeHe> edges, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingLineTransform(line, out List<MeshHalfEdge> halfEdges, rotationX, cylinder, distanceTolerance);
            edges = halfEdges.Select(he => he.Edge).ToList();
            return ok;
        }
        /// <summary>
        ///     Finds a sequence of vertices of the mesh that represent the nodes overlapped by the input polyline.
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        ///  </summary>
        /// <param name="line">The 3D line that defines the input line.</param>
        /// <param name="vertices">The resulting list of vertices, which is ordered from start to finish. If the input line is outside the mesh, this list is empty.</param>
        /// <param name="distanceTolerance">The maximum distance tolerance for vertices to be considered part of the mesh.</param>
        /// <returns>True if the input line is inside the mesh, false otherwise.</returns>
        public bool FindVerticesOverlappingLine(Line3d line, out List<MeshVertexHe> vertices, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingLine(line, out List<MeshHalfEdge> vHe, distanceTolerance);
            vertices = new List<MeshVertexHe>();
            if (vHe.Count > 0)
            {
                foreach (var he in vHe)
                {
                    vertices.Add(he.Origin);
                    if (he.MiddleVertices != null)
                        vertices.AddRange(he.MiddleVertices);
                }
                vertices.Add(vHe.Last().Destination);
            }
            return ok;
        }
        public bool FindVerticesOverlappingLineTransform(Line3d line, out List<MeshVertexHe> vertices, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingLineTransform(line, out List<MeshHalfEdge> vHe, rotationX, cylinder, distanceTolerance);
            vertices = new List<MeshVertexHe>();
            if (vHe.Count > 0)
            {
                foreach (var he in vHe)
                {
                    vertices.Add(he.Origin);
                    if (he.MiddleVertices != null)
                        vertices.AddRange(he.MiddleVertices);
                }
                vertices.Add(vHe.Last().Destination);
            }
            return ok;
        }

        /// <summary>
        ///     Identifies the edges of the mesh that overlap with a given polyline.
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        ///   
        /// </summary>
        /// <param name="poly">The polyline to check for overlaps with.</param>
        /// <param name="halfEdges">The list of half edges that overlap with the polyline. If the polyline is completely outside of the mesh, this list is empty.</param>
        /// <param name="distanceTolerance">The maximum distance tolerance for points to be considered part of the edges. The default value is 1e-4.</param>
        /// <returns>True if every segment of the polyline is covered by edges of the mesh, otherwise false.</returns>
        internal bool FindEdgesOverlappingPolyline(Point3d[] poly, out List<MeshHalfEdge> halfEdges, double distanceTolerance = 1e-4)
        {
            halfEdges = new List<MeshHalfEdge>();
            if (poly == null || poly.Length < 2) return false;
            bool res = true;
            // LOOP over polyline segment
            for (int i = 0; i < poly.Length - 1; i++)
            {
                var line = new Line3d(poly[i], poly[i + 1]);
                // A failed segment makes the result false, but the half edges it found are still
                // appended and the following segments are still searched.
                if (!FindEdgesOverlappingLine(line, out List<MeshHalfEdge> halfEdgesLocal, distanceTolerance))
                    res = false;
                halfEdges.AddRange(halfEdgesLocal);
            }
            return res;
        }
        internal bool FindEdgesOverlappingPolylineTransform(Point3d[] poly, out List<MeshHalfEdge> halfEdges, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            halfEdges = new List<MeshHalfEdge>();
            if (poly == null || poly.Length < 2) return false;
            bool res = true;
            // LOOP over polyline segment
            for (int i = 0; i < poly.Length - 1; i++)
            {
                var line = new Line3d(poly[i], poly[i + 1]);
                if (!FindEdgesOverlappingLineTransform(line, out List<MeshHalfEdge> halfEdgesLocal, rotationX, cylinder, distanceTolerance))
                    res = false;
                halfEdges.AddRange(halfEdgesLocal);
            }
            return res;
        }
        public bool FindEdgesOverlappingPolyline(Point3d[] poly, out List<MeshEdgeHe> edges, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingPolyline(poly, out List<MeshHalfEdge> halfEdges, distanceTolerance);
            edges = halfEdges.Select(he => he.Edge).ToList();
            return ok;
        }
        /// <summary>
        /// Finds the vertices of the mesh that overlap with the input polyline, within the specified tolerance distance.
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        ///
        /// </summary>
        /// <param name="poly">The input polyline to check against.</param>
        /// <param name="vertices">The list of vertices that overlap with the input polyline, in order from start to end. Empty if the polyline is outside of the mesh.</param>
        /// <param name="distanceTolerance">The maximum distance tolerance for vertices to be considered part of the overlapping polyline.</param>
        /// <returns>True if the polyline is within the mesh, false otherwise.</returns>
        public bool FindVerticesOverlappingPolyline(Point3d[] poly, out List<MeshVertexHe> vertices, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingPolyline(poly, out List<MeshHalfEdge> halfEdges, distanceTolerance);
            vertices = halfEdges.Select(he => he.Origin).ToList();
            // The end vertex of the last half edge is added only for an open polyline, because on
            // a closed one it equals the first origin already in the list.
            if (ok && poly[0].DistanceTo(poly[poly.Length - 1]) > distanceTolerance)
                vertices.Add(halfEdges.Last().Destination);
            return ok;
        }
        public bool FindVerticesOverlappingPolylineTransform(Point3d[] poly, out List<MeshVertexHe> vertices, CoordinateSystem rotationX, Cylinder cylinder, double distanceTolerance = 1e-4)
        {
            var ok = FindEdgesOverlappingPolylineTransform(poly, out var halfEdges, rotationX, cylinder, distanceTolerance);
            vertices = halfEdges.Select(he => he.Origin).ToList();
            if (ok && poly[0].DistanceTo(poly[poly.Length - 1]) > distanceTolerance)
                vertices.Add(halfEdges.Last().Destination);
            return ok;
        }
        /// <summary>
        ///
        ///               V1              V2              V3
        ///               *-------(1)------*-------(2)------*
        ///                                |
        ///                                |
        ///                               (3)
        ///                                |
        ///                                |
        ///                                *
        ///                               V0
        /// Finds the faces, edges and vertices of the mesh that are internal to a closed polyline within a given tolerance.
        /// </summary>
        /// <param name="poly">The input polyline to check if bordering mesh faces.</param>
        /// <param name="faces">The faces found internal to the given polyline.</param>
        /// <param name="edges">The edges found within the given polyline.</param>
        /// <param name="vertices">The vertices found on the given polyline.</param>
        /// <param name="distanceTolerance">The maximum distance tolerance for considering a point internal to the polyline.</param>
        /// <returns>True if the given polyline is closed and has internal faces within the distance tolerance, false otherwise.</returns>
        public bool FindFacesInternalPolyline(Point3d[] poly, out List<MeshFaceHe> faces, out List<MeshEdgeHe> edges, out List<MeshVertexHe> vertices, double distanceTolerance = 1e-4, CoordinateSystem rotationX = null, Cylinder cylinder = null)
        {
            faces = new List<MeshFaceHe>();
            edges = new List<MeshEdgeHe>();
            vertices = new List<MeshVertexHe>();
            if (poly == null || poly.Length < 2) return false;
            // Only closed polylines are accepted: the first and last points must agree within
            // tolerance.
            if (poly[0].DistanceTo(poly[poly.Length - 1]) > distanceTolerance) return false;
            bool transform = false;
            if (cylinder != null) transform = true;
            // Giving a cylinder chooses the unrolled search, and a missing frame then defaults to
            // the global coordinate system.
            if (transform && rotationX == null) rotationX = CoordinateSystem.Global;
            // BODERING EDGE AND VERTICES
            var halfEdges = new List<MeshHalfEdge>();
            if (!transform && !FindEdgesOverlappingPolyline(poly, out halfEdges, distanceTolerance)) return false;
            if (transform && !FindEdgesOverlappingPolylineTransform(poly, out halfEdges, rotationX, cylinder, distanceTolerance)) return false;
            edges = halfEdges.Select(he => he.Edge).ToList();
            vertices = halfEdges.Select(he => he.Origin).ToList();


            // INTERNAL FACES
            var heSet = new HashSet<int>(halfEdges.Select(he => he.Id).ToList());
            var facesD = new HashSet<int>();
            var facesN = new List<MeshFaceHe>();
            // The faces to the side of the boundary half edges seed a flood fill; which side
            // counts as inside depends on the direction in which the polyline runs.
            for (int i = 0; i < halfEdges.Count; i++)
            {
                var f = halfEdges[i].IncidentFace;
                // Every boundary half edge must have a face on its side; a null face means the
                // polyline runs along the mesh border on that side, and the search returns false.
                if (f == null) return false;
                if (!facesD.Contains(f.Id))
                {
                    facesD.Add(f.Id);
                    facesN.Add(f);
                }
            }
            //// step 2: propagation
            while (facesN.Count > 0)
            {
                faces.AddRange(facesN);
                var fl = new List<MeshFaceHe>();
                foreach (var f in facesN)
                {
                    foreach (var he in f.GetAllHalfEdgeAroundFaceEnumerator())
                    {
                        // The fill crosses only half edges that are not part of the boundary, so
                        // it stays inside the polyline; facesD keeps each face from being visited
                        // twice.
                        if (!heSet.Contains(he.Id))
                        {
                            var fn = he.Twin.IncidentFace;
                            if (fn != null && !facesD.Contains(fn.Id))
                            {
                                facesD.Add(fn.Id);
                                fl.Add(fn);
                            }
                        }
                    }
                }
                facesN = fl;
            }
            return true;
        }
        #endregion

        #region Tools
        internal static Point2d ConvertPoint(Plane plane, Point3d point, Vector3d vX, Vector3d vY)
        {
            var projectedPoint = plane.Project(point);
            var vector = plane.P1.VectorTo(projectedPoint);
            // The 2D coordinates are the dot products of the projected offset with the two plane
            // axes; they are true distances only when vX and vY are unit and orthogonal.
            Point2d p2d = new Point2d(vector * vX, vector * vY);
            return p2d;
        }
        #endregion
        #endregion
    }
}
