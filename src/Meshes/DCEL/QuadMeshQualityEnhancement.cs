/*
 * Improves a half-edge quad mesh in place by mixing topological cleanup with vertex smoothing, all
 * on the one MeshHe given to the constructor. VerticesElimination merges the two faces around
 * interior vertices that have two incident half-edges. FacesElimination collapses a quad through
 * one of two opposite corners that each have three half-edges, and EdgesElimination does the same
 * for an edge whose two ends have three half-edges each. EdgesSwapping rotates the shared edge of
 * two quads to even out those counts, QLSmoothing moves free vertices to a neighbour centroid when
 * face quality improves, and DistortedFacesElimination replaces badly distorted quads with five
 * smaller ones. Clean runs these passes in a fixed order. The face, edge and swap passes accept a
 * change only when each quad it creates has GetFaceDistortion2D above a small threshold.
 */
using System.Linq;
using MathNet.Numerics.Statistics;

namespace FenneVel.Meshes.DCEL
{
    using MeshGenericHe = MeshGeneric<MeshVertexHe, MeshFaceHe, MeshEdgeHe,
        FenneVel.Collections.MeshBaseLinkedList<MeshVertexHe>,
        FenneVel.Collections.MeshBaseLinkedList<MeshFaceHe>,
        FenneVel.Collections.MeshBaseLinkedList<MeshEdgeHe>>;

    /// <summary>
    /// Keeps no state besides the mesh reference, so each pass reads the mesh exactly as the passes
    /// before it left it.
    /// </summary>
    public class QuadMeshQualityEnhancement
    {
        private readonly MeshHe _meshHe;

        internal QuadMeshQualityEnhancement(MeshHe meshHe) => _meshHe = meshHe;

        /// <summary>
        /// Looks for interior vertices with exactly two incident half-edges and removes each one,
        /// so the two faces on either side of it become a single quad. With forceOnBOundary set to
        /// true, the distortion check is skipped and every such vertex is removed.
        /// </summary>
        internal void VerticesElimination(
            bool forceOnBOundary = false)
        {
            // The vertex list is copied first because RemoveVertex changes the mesh while the loop
            // runs.
            foreach (MeshVertexHe vertex in _meshHe.Vertices.ToArray())
            {
                // Vertices flagged as boundary or internal boundary are kept even when they have
                // two half-edges.
                if (!vertex.IsBoundary &&
                    !vertex.IsInternalBoundary &&
                    vertex.GetAllAroundHalfEdgeEnumerator().Count() == 2)
                {
                    // All five half-edges are read before RemoveVertex runs, because afterwards
                    // the links around the vertex no longer hold. h2 and h3 come from the face
                    // across h1.Prev, and h4 and h5 from the face after h1.
                    MeshHalfEdge h1 = vertex.He;
                    MeshHalfEdge h2 = h1.Prev.Twin.Next;
                    MeshHalfEdge h3 = h2.Next;
                    MeshHalfEdge h4 = h1.Next;
                    MeshHalfEdge h5 = h4.Next;

                    // The vertex is removed unless ConverterTriaToQuad.IsDistortedQuadOnBoundary
                    // returns true for the quad built from h5, h2, h3 and h4.
                    if (forceOnBOundary ||
                        !ConverterTriaToQuad.IsDistortedQuadOnBoundary(
                            h5, h2, h3, h4))
                    {
                        // AddQuadFace(h2) must come after the removal, so that it builds the
                        // merged face on the half-edge loop that is left.
                        _meshHe.RemoveVertex(vertex);
                        _meshHe.AddQuadFace(h2);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one pass over all faces and returns true if any face was collapsed, which tells
        /// Clean whether to run another pass. Each face is treated as a quad h1..h4 with corners
        /// v1..v4, where v1 is the origin of h1.
        /// </summary>
        private bool FacesElimination()
        {
            // The lowest distortion allowed for either of the two quads that a collapse would
            // create.
            double tol = 0.01;
            bool changed = false;

            // The face list is copied because collapses remove faces. A face removed earlier in
            // the same pass can still be in the copy, and the He null check skips it.
            foreach (MeshFaceHe face in _meshHe.Faces.ToArray())
            {
                if (face != null && face.He != null)
                {
                    MeshHalfEdge h1 = face.He;
                    MeshHalfEdge h2 = h1.Next;
                    MeshHalfEdge h3 = h2.Next;
                    MeshHalfEdge h4 = h3.Next;

                    MeshVertexHe v1 = h1.Origin;
                    MeshVertexHe v2 = h1.Destination;
                    MeshVertexHe v3 = h2.Destination;
                    MeshVertexHe v4 = h3.Destination;

                    // Each of the opposite corners v1 and v3 must have three half-edges. Removing
                    // one of them leaves a hexagon that the new edge splits into two quads.
                    if (v1.GetAllAroundHalfEdgeEnumerator().Count() == 3 &&
                        v3.GetAllAroundHalfEdgeEnumerator().Count() == 3)
                    {
                        if (v1.IsFree)
                        {
                            // h4 ends at v1, so h4.Twin leaves v1, and its Prev comes into v1 from
                            // v5, the third neighbour of v1. h6 and h7 are the sides next to that
                            // spoke, giving the corners v6 and v7.
                            MeshHalfEdge h5 = h4.Twin.Prev;
                            MeshHalfEdge h6 = h5.Twin.Next;
                            MeshHalfEdge h7 = h5.Prev;

                            MeshVertexHe v5 = h5.Origin;
                            MeshVertexHe v6 = h6.Destination;
                            MeshVertexHe v7 = h7.Origin;

                            // dist0 and dist1 rate the two quads the collapse will leave,
                            // (v2,v3,v5,v6) and (v3,v4,v7,v5), before the mesh is touched. Both
                            // must be above tol.
                            double dist0 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v2.Point,
                                (Point2d)v3.Point,
                                (Point2d)v5.Point,
                                (Point2d)v6.Point);
                            
                            double dist1 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v3.Point,
                                (Point2d)v4.Point,
                                (Point2d)v7.Point,
                                (Point2d)v5.Point);

                            if (dist0 > tol && dist1 > tol)
                            {
                                // The collapse removes v1 and then joins v5 to the opposite corner
                                // v3. The two new faces are then built on h2 and h3, which survive
                                // the removal.
                                _meshHe.RemoveVertex(v1);
                                _meshHe.AddEdge(v5, v3);
                                _meshHe.AddQuadFace(h2);
                                _meshHe.AddQuadFace(h3);
                                changed = true;

                                // The face no longer exists, so the other corner checks are
                                // skipped for it.
                                continue;
                            }
                        }

                        // Same as the v1 branch, turned two corners round: v3 is removed and its
                        // third neighbour is joined to v1. This runs only when the v1 branch did
                        // not collapse the face.
                        if (v3.IsFree)
                        {
                            MeshHalfEdge h5 = h2.Twin.Prev;
                            MeshHalfEdge h6 = h5.Twin.Next;
                            MeshHalfEdge h7 = h5.Prev;

                            MeshVertexHe v5 = h5.Origin;
                            MeshVertexHe v6 = h6.Destination;
                            MeshVertexHe v7 = h7.Origin;

                            double dist0 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v4.Point,
                                (Point2d)v1.Point,
                                (Point2d)v5.Point,
                                (Point2d)v6.Point);
                            
                            double dist1 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v1.Point,
                                (Point2d)v2.Point,
                                (Point2d)v7.Point,
                                (Point2d)v5.Point);

                            if (dist0 > tol && dist1 > tol)
                            {
                                _meshHe.RemoveVertex(v3);
                                _meshHe.AddEdge(v5, v1);
                                _meshHe.AddQuadFace(h4);
                                _meshHe.AddQuadFace(h1);
                                changed = true;

                                continue;
                            }
                        }
                    }

                    // The other diagonal, v2 and v4, is tried only when neither v1 nor v3 led to a
                    // collapse. The two branches below are the same, turned by one corner.
                    if (v2.GetAllAroundHalfEdgeEnumerator().Count() == 3 &&
                        v4.GetAllAroundHalfEdgeEnumerator().Count() == 3)
                    {
                        if (v2.IsFree)
                        {
                            MeshHalfEdge h5 = h1.Twin.Prev;
                            MeshHalfEdge h6 = h5.Twin.Next;
                            MeshHalfEdge h7 = h5.Prev;

                            MeshVertexHe v5 = h5.Origin;
                            MeshVertexHe v6 = h6.Destination;
                            MeshVertexHe v7 = h7.Origin;

                            double dist0 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v3.Point,
                                (Point2d)v4.Point,
                                (Point2d)v5.Point,
                                (Point2d)v6.Point);
                            
                            double dist1 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v4.Point,
                                (Point2d)v1.Point,
                                (Point2d)v7.Point,
                                (Point2d)v5.Point);

                            if (dist0 > tol && dist1 > tol)
                            {
                                _meshHe.RemoveVertex(v2);
                                _meshHe.AddEdge(v5, v4);
                                _meshHe.AddQuadFace(h3);
                                _meshHe.AddQuadFace(h4);
                                changed = true;

                                continue;
                            }
                        }

                        if (v4.IsFree)
                        {
                            MeshHalfEdge h5 = h3.Twin.Prev;
                            MeshHalfEdge h6 = h5.Twin.Next;
                            MeshHalfEdge h7 = h5.Prev;

                            MeshVertexHe v5 = h5.Origin;
                            MeshVertexHe v6 = h6.Destination;
                            MeshVertexHe v7 = h7.Origin;

                            double dist0 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v1.Point,
                                (Point2d)v2.Point,
                                (Point2d)v5.Point,
                                (Point2d)v6.Point);
                            
                            double dist1 = MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v2.Point,
                                (Point2d)v3.Point,
                                (Point2d)v7.Point,
                                (Point2d)v5.Point);

                            if (dist0 > tol && dist1 > tol)
                            {
                                _meshHe.RemoveVertex(v4);
                                _meshHe.AddEdge(v5, v2);
                                _meshHe.AddQuadFace(h1);
                                _meshHe.AddQuadFace(h2);
                                changed = true;
                            }
                        }
                    }
                }
            }

            // False means a whole pass made no change, which is how the loop in Clean ends.
            return changed;
        }

        /// <summary>
        /// For each free edge shared by two quads, it rotates the edge to another diagonal of the
        /// hexagon formed by the two quads when the edge's end vertices carry many half-edges. The
        /// edge and its half-edges stay in the mesh and are only relinked, so the edge collection
        /// can be iterated directly.
        /// </summary>
        private void EdgesSwapping()
        {
            foreach (MeshEdgeHe edge in _meshHe.Edges)
            {
                if (edge.IsFree)
                {
                    // h1 runs from v1 to v4. The face of h2 is the loop v4→v1 (h2), v1→v2 (h3),
                    // v2→v3 (h4), v3→v4 (h5). The face of h1 is v1→v4 (h1), v4→v5 (h6), v5→v6
                    // (h7), v6→v1 (h8). This gives the hexagon v1..v6 with the diagonal v1–v4.
                    MeshHalfEdge h1 = edge.LeftHe;
                    MeshHalfEdge h2 = edge.RightHe;
                    MeshHalfEdge h3 = h2.Next;
                    MeshHalfEdge h4 = h3.Next;
                    MeshHalfEdge h5 = h4.Next;
                    MeshHalfEdge h6 = h1.Next;
                    MeshHalfEdge h7 = h6.Next;
                    MeshHalfEdge h8 = h7.Next;

                    MeshVertexHe v1 = h1.Origin;
                    MeshVertexHe v2 = h3.Destination;
                    MeshVertexHe v3 = h4.Destination;
                    MeshVertexHe v4 = h2.Origin;
                    MeshVertexHe v5 = h6.Destination;
                    MeshVertexHe v6 = h7.Destination;

                    int order1 = v1.GetAllAroundHalfEdgeEnumerator().Count();
                    int order2 = v4.GetAllAroundHalfEdgeEnumerator().Count();
                    int orderSum = order1 + order2;

                    // A swap is only looked at when the two current endpoints have at least 9
                    // half-edges between them, for example 5 and 4.
                    if (orderSum >= 9)
                    {
                        int order3 = v2.GetAllAroundHalfEdgeEnumerator().Count();
                        int order4 = v3.GetAllAroundHalfEdgeEnumerator().Count();
                        int order5 = v5.GetAllAroundHalfEdgeEnumerator().Count();
                        int order6 = v6.GetAllAroundHalfEdgeEnumerator().Count();

                        int orderSum2 = order3 + order5;
                        int orderSum3 = order4 + order6;

                        // The swap goes to the diagonal v2–v5 when its endpoints have at least 3
                        // fewer half-edges than v1 and v4, and no more than v3 and v6 have. For
                        // example, with v1+v4 = 9, v2+v5 = 6 and v3+v6 = 7, this branch is taken.
                        if (orderSum >= orderSum2 + 3 &&
                            orderSum3 >= orderSum2)
                        {
                            // Both quads left after the swap, (v2,v3,v4,v5) and (v1,v2,v5,v6),
                            // must have distortion of at least 0.01.
                            if (!(MeshGenericHe.GetFaceDistortion2D(
                                    (Point2d)v2.Point,
                                    (Point2d)v3.Point,
                                    (Point2d)v4.Point,
                                    (Point2d)v5.Point) < 0.01) &&
                                !(MeshGenericHe.GetFaceDistortion2D(
                                    (Point2d)v1.Point,
                                    (Point2d)v2.Point,
                                    (Point2d)v5.Point,
                                    (Point2d)v6.Point) < 0.01))
                            {
                                // The two face objects are kept and given back to the relinked
                                // loops, so no face is created or removed.
                                MeshFaceHe left = h2.IncidentFace;
                                MeshFaceHe right = h1.IncidentFace;

                                // The two half-edges are detached from their old origins v4 and v1
                                // before they are reused with new origins.
                                h2.DetachOrigin();
                                h1.DetachOrigin();

                                MeshHalfEdge h9 = h2;
                                MeshHalfEdge h10 = h1;

                                // The loop h9→h4→h5→h6 goes v5→v2→v3→v4→v5, so h9 must start at
                                // v5. The loop h10→h7→h8→h3 goes v2→v5→v6→v1→v2, so h10 starts at
                                // v2.
                                MeshHalfEdge.SetNextQuad(h9, h4, h5, h6);
                                MeshHalfEdge.SetNextQuad(h10, h7, h8, h3);

                                h9.SetIncidentFace(left);
                                h10.SetIncidentFace(right);

                                h9.Origin = v5;
                                h10.Origin = v2;
                            }
                        }
                        else if (orderSum >= orderSum3 + 3 &&
                                 orderSum2 >= orderSum3)
                        {
                            // This is the other swap, to the diagonal v3–v6, chosen when v3 and v6
                            // have the fewest half-edges. It checks the quads (v1,v2,v3,v6) and
                            // (v4,v5,v6,v3).
                            if (!(MeshGenericHe.GetFaceDistortion2D(
                                    (Point2d)v1.Point,
                                    (Point2d)v2.Point,
                                    (Point2d)v3.Point,
                                    (Point2d)v6.Point) < 0.01) &&
                                !(MeshGenericHe.GetFaceDistortion2D(
                                    (Point2d)v4.Point,
                                    (Point2d)v5.Point,
                                    (Point2d)v6.Point,
                                    (Point2d)v3.Point) < 0.01))
                            {
                                MeshFaceHe left = h2.IncidentFace;
                                MeshFaceHe right = h1.IncidentFace;

                                h2.DetachOrigin();
                                h1.DetachOrigin();

                                MeshHalfEdge h9 = h2;
                                MeshHalfEdge h10 = h1;

                                // h10→h5→h6→h7 goes v6→v3→v4→v5→v6, and h9→h8→h3→h4 goes
                                // v3→v6→v1→v2→v3. This matches the origins v6 and v3 set below.
                                MeshHalfEdge.SetNextQuad(h10, h5, h6, h7);
                                MeshHalfEdge.SetNextQuad(h9, h8, h3, h4);

                                h9.SetIncidentFace(left);
                                h10.SetIncidentFace(right);

                                h9.Origin = v3;
                                h10.Origin = v6;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes a free edge whose two free endpoints each have three half-edges. It deletes both
        /// endpoints and then joins two of the remaining corners with one new edge, so the area
        /// becomes two quads.
        /// </summary>
        private void EdgesElimination()
        {
            // The edge list is copied because RemoveVertex and AddEdge change it during the loop.
            foreach (MeshEdgeHe edge in _meshHe.Edges.ToArray())
            {
                MeshVertexHe v1 = edge.Origin;
                MeshVertexHe v2 = edge.Destination;

                if (edge != null &&
                    edge.Origin != null &&
                    edge.Destination != null &&
                    edge.Origin.He != null &&
                    edge.Destination.He != null &&
                    edge.IsFree &&
                    edge.Origin.IsFree &&
                    edge.Destination.IsFree &&
                    v1.GetAllAroundHalfEdgeEnumerator().Count() == 3 &&
                    v2.GetAllAroundHalfEdgeEnumerator().Count() == 3)
                {
                    // In each quad next to the edge, h1 or h4 is the side two steps after the
                    // edge's half-edge. h2 or h5 is the side after that, and h3 or h6 continues
                    // past its end into the next face, giving the far corners v3A and v6A.
                    MeshHalfEdge h1 = edge.LeftHe.Next.Next;
                    MeshHalfEdge h2 = h1.Next;
                    MeshHalfEdge h3 = h2.Twin.Next;

                    MeshHalfEdge h4 = edge.RightHe.Next.Next;
                    MeshHalfEdge h5 = h4.Next;
                    MeshHalfEdge h6 = h5.Twin.Next;

                    MeshVertexHe v1A = h1.Origin;
                    MeshVertexHe v2A = h2.Origin;
                    MeshVertexHe v3A = h3.Destination;
                    MeshVertexHe v4A = h4.Origin;
                    MeshVertexHe v5A = h5.Origin;
                    MeshVertexHe v6A = h6.Destination;

                    // These counts decide which of the two possible new edges to build. The new
                    // edge goes between the pair of corners with fewer half-edges in total.
                    int order = v1A.GetAllAroundHalfEdgeEnumerator().Count();
                    int order2 = v2A.GetAllAroundHalfEdgeEnumerator().Count();
                    int order3 = v4A.GetAllAroundHalfEdgeEnumerator().Count();
                    int order4 = v5A.GetAllAroundHalfEdgeEnumerator().Count();

                    // On a tie, or when v1A and v4A have more, the new edge is v2A–v5A. For
                    // example, 4+4 against 3+3 picks v2A–v5A.
                    if (order + order3 >= order2 + order4)
                    {
                        if (!(MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v2A.Point,
                                (Point2d)v3A.Point,
                                (Point2d)v4A.Point,
                                (Point2d)v5A.Point) < 0.01) &&
                            !(MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v1A.Point,
                                (Point2d)v2A.Point,
                                (Point2d)v5A.Point,
                                (Point2d)v6A.Point) < 0.01))
                        {
                            // Both vertices are removed before the new edge is added. The two
                            // quads are then rebuilt on half-edges read before any removal.
                            _meshHe.RemoveVertex(v1);
                            _meshHe.RemoveVertex(v2);
                            _meshHe.AddEdge(v2A, v5A);
                            _meshHe.AddQuadFace(h3);
                            _meshHe.AddQuadFace(h1);
                        }
                    }
                    else
                    {
                        // Here v2A and v5A have more half-edges, so v1A and v4A are joined. The
                        // two resulting quads are checked for distortion in the same way.
                        if (!(MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v1A.Point,
                                (Point2d)v4A.Point,
                                (Point2d)v5A.Point,
                                (Point2d)v6A.Point) < 0.01) &&
                            !(MeshGenericHe.GetFaceDistortion2D(
                                (Point2d)v1A.Point,
                                (Point2d)v2A.Point,
                                (Point2d)v3A.Point,
                                (Point2d)v4A.Point) < 0.01))
                        {
                            _meshHe.RemoveVertex(v1);
                            _meshHe.RemoveVertex(v2);
                            _meshHe.AddEdge(v1A, v4A);
                            _meshHe.AddQuadFace(h4);
                            _meshHe.AddQuadFace(h1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Smooths every vertex once, in list order. A vertex moved earlier in the sweep already
        /// counts at its new position for the vertices that follow.
        /// </summary>
        internal void QLSmoothing()
        {
            foreach (MeshVertexHe vertex in _meshHe.Vertices)
            {
                QLSmoothing(vertex);
            }
        }

        /// <summary>
        /// Moves a free vertex to the centroid of the face corners around it, but only if that
        /// improves both the worst and the geometric-mean quality of the surrounding faces.
        /// </summary>
        internal static void QLSmoothing(MeshVertexHe vertex)
        {
            if (vertex.IsFree)
            {
                Point3d coordinates = new Point3d();
                int count = 0;

                // Each half-edge around the vertex is taken as one surrounding face, with
                // curr.Destination as the next corner of that face.
                MeshHalfEdge[] halfEdges = vertex.GetAllAroundHalfEdgeEnumerator().ToArray();
                bool breakException = true;

                for (int i = 0; i < halfEdges.Length; i++)
                {
                    MeshHalfEdge curr = halfEdges[i];

                    // A half-edge with no face means the vertex touches a hole, and it is left
                    // where it is.
                    if (curr.IncidentFace == null)
                    {
                        breakException = false;
                        break;
                    }
                    coordinates += curr.Destination.Point;
                    count++;
                    // A quad also adds its corner opposite the vertex. With four quads around the
                    // vertex, there are 4 neighbours plus 4 opposite corners, so count is 8.
                    if (curr.IncidentFace.IsQuad)
                    {
                        coordinates += curr.Next.Destination.Point;
                        count++;
                    }
                }

                if (!breakException)
                {
                    return;
                }
                Point3d centroid = coordinates / count;

                // The first array holds each face's current quality. The second holds the quality
                // the face would have with the vertex at the centroid.
                double[] qSpaceMinTriangle = new double[halfEdges.Length];
                double[] qSpaceMinQuad = new double[halfEdges.Length];
                bool returnn = false;
                for (int i = 0; i < halfEdges.Length; i++)
                {
                    MeshHalfEdge curr = halfEdges[i];
                    qSpaceMinTriangle[i] = curr.IncidentFace.GetQuality();

                    if (curr.IncidentFace.IsTriangle)
                    {
                        qSpaceMinQuad[i] = MeshGenericHe.GetTriangleFaceQuality(
                            centroid,
                            curr.Destination.Point,
                            curr.Next.Destination.Point);

                        // The quality ignores orientation, so a triangle turned over at the
                        // centroid is refused here as a folded quad is below.
                        if (MeshHelper.TriangleArea2d(centroid, curr.Destination.Point, curr.Next.Destination.Point) <= 0)
                        {
                            returnn = true;
                            break;
                        }
                    }
                    else
                    {
                        // In a quad, the other three corners are reached through curr.Destination
                        // and the next two destinations after it.
                        qSpaceMinQuad[i] = MeshGenericHe.GetQuadrangleFaceQuality(
                            centroid,
                            curr.Destination.Point,
                            curr.Next.Destination.Point,
                            curr.Next.Next.Destination.Point);

                        // If the quad would be folded or flattened at the centroid, shown by
                        // distortion at or below 0.001, the move is dropped.
                        if (MeshGenericHe.GetFaceDistortion2D(
                            (Point2d)centroid,
                            (Point2d)curr.Destination.Point,
                            (Point2d)curr.Next.Destination.Point,
                            (Point2d)curr.Next.Next.Destination.Point) <= 0.001)
                        {
                            returnn = true;
                            break;
                        }
                    }

                    
                }

                if (returnn)
                {
                    return;
                }

                // The vertex moves only when both the minimum and the geometric mean rise. A
                // single zero quality makes a geometric mean zero.
                double minTriangleQuality = qSpaceMinTriangle.Min();
                double minQuadQuality = qSpaceMinQuad.Min();

                double meanTriangleQuality = qSpaceMinTriangle.GeometricMean();
                double meanQuadQuality = qSpaceMinQuad.GeometricMean();

                if (meanTriangleQuality < meanQuadQuality &&
                    minTriangleQuality < minQuadQuality)
                {
                    // All three coordinates are copied, so Z also takes the centroid's average.
                    vertex.Point.X = centroid.X;
                    vertex.Point.Y = centroid.Y;
                    vertex.Point.Z = centroid.Z;
                }
            }
        }

        /// <summary>
        /// Replaces a quad with an inner quad and four quads joining it to the old sides. It
        /// returns false and leaves the mesh unchanged when no corner bisectors meet inside the
        /// quad. The wiring below assumes h1 runs from v1 to v2.
        /// </summary>
        private bool DivideDistortedQuadrilateral(MeshFaceHe quadFace)
        {
            MeshHalfEdge h1 = quadFace.He;
            MeshHalfEdge h2 = h1.Next;
            MeshHalfEdge h3 = h2.Next;
            MeshHalfEdge h4 = h3.Next;

            MeshVertexHe v1 = h1.Origin;
            MeshVertexHe v2 = h2.Origin;
            MeshVertexHe v3 = h3.Origin;
            MeshVertexHe v4 = h4.Origin;

            // Only X and Y are used, so the split is worked out in the plane.
            Point2d p1 = new Point2d((Point2d)v1.Point);
            Point2d p2 = new Point2d((Point2d)v2.Point);
            Point2d p3 = new Point2d((Point2d)v3.Point);
            Point2d p4 = new Point2d((Point2d)v4.Point);

            Line2d l1 = new Line2d(p1, p2);
            Line2d l2 = new Line2d(p2, p3);
            Line2d l3 = new Line2d(p3, p4);
            Line2d l4 = new Line2d(p4, p1);

            Polygon2d polygon = new Polygon2d(new[] { p1, p2, p3, p4 });
            Vector2d v11 = p1.VectorTo(p2);
            Vector2d v22 = p2.VectorTo(p3);
            Vector2d v33 = p3.VectorTo(p4);
            Vector2d v44 = p4.VectorTo(p1);

            v11.Unitize();
            v22.Unitize();
            v33.Unitize();
            v44.Unitize();

            // At each corner, the unit outgoing side minus the unit incoming side equals the sum
            // of the unit vectors along both sides. That is the direction bisecting the corner's
            // angle.
            Vector2d v1Mean = v11 - v44;
            Vector2d v2Mean = v22 - v11;
            Vector2d v3Mean = v33 - v22;
            Vector2d v4Mean = v44 - v33;

            v1Mean.Unitize();
            v2Mean.Unitize();
            v3Mean.Unitize();
            v4Mean.Unitize();

            var intersections = new System.Collections.Generic.List<Point2d>();
            // Bisectors of corners next to each other are crossed. A crossing point is kept only
            // if it lies inside the quad, with tolerance 0.0001.
            if (Line2d.TryGetIntersectionWithParameters(p1, v1Mean, p2, v2Mean, out Point2d p,
                    out double t, out double t2) &&
                polygon.IsPointInside(p,0.0001))
            {
                intersections.Add(p);
            }

            if (Line2d.TryGetIntersectionWithParameters(p2, v2Mean, p3, v3Mean, out p,
                    out t2, out t) &&
                polygon.IsPointInside(p,0.0001))
            {
                intersections.Add(p);
            }

            if (Line2d.TryGetIntersectionWithParameters(p3, v3Mean, p4, v4Mean,
                    out p,
                    out t, out t2) &&
                polygon.IsPointInside(p,0.0001))
            {
                intersections.Add(p);
            }

            if (Line2d.TryGetIntersectionWithParameters(p4, v4Mean, p1, v1Mean,
                    out p,
                    out t2, out t) &&
                polygon.IsPointInside(p,0.0001))
            {
                intersections.Add(p);
            }

            // This is the only way out before the mesh is changed.
            if (intersections.Count == 0)
                return false;

            Point2d pMean = new Point2d(0, 0);
            foreach (var intP in intersections)
                pMean += intP;
            pMean /= intersections.Count;

            // The inner quad's size is set by the smallest positive oriented distance from pMean
            // to a side, and by half of pMean's distance to each corner.
            double minDist = double.MaxValue;
            double sd1 = l1.OrientedDistFromSegment2D(pMean,0.0001);
            double sd2 = l2.OrientedDistFromSegment2D(pMean,0.0001);
            double sd3 = l3.OrientedDistFromSegment2D(pMean,0.0001);
            double sd4 = l4.OrientedDistFromSegment2D(pMean,0.0001);

            if (sd1 > 0)
                minDist = System.Math.Min(minDist, sd1);
            if (sd2 > 0)
                minDist = System.Math.Min(minDist, sd2);
            if (sd3 > 0)
                minDist = System.Math.Min(minDist, sd3);
            if (sd4 > 0)
                minDist = System.Math.Min(minDist, sd4);

            minDist = System.Math.Min(minDist, 0.5 * pMean.DistanceTo(p1));
            minDist = System.Math.Min(minDist, 0.5 * pMean.DistanceTo(p2));
            minDist = System.Math.Min(minDist, 0.5 * pMean.DistanceTo(p3));
            minDist = System.Math.Min(minDist, 0.5 * pMean.DistanceTo(p4));

            // Each new corner sits on the line from pMean to an old corner. For the unit square,
            // pMean is (0.5,0.5), half the corner distance is 0.354, and P1 comes out at
            // (0.25,0.25).
            Vector2d vv1 = pMean.VectorTo(p1);
            Vector2d vv2 = pMean.VectorTo(p2);
            Vector2d vv3 = pMean.VectorTo(p3);
            Vector2d vv4 = pMean.VectorTo(p4);

            vv1.Unitize();
            vv2.Unitize();
            vv3.Unitize();
            vv4.Unitize();

            Point2d P1 = pMean + vv1 * minDist;
            Point2d P2 = pMean + vv2 * minDist;
            Point2d P3 = pMean + vv3 * minDist;
            Point2d P4 = pMean + vv4 * minDist;

            // The new inner vertices are marked Free, so later smoothing can move them.
            MeshVertexHe vv01 = new MeshVertexHe((Point3d) P1, Mark.Free);
            MeshVertexHe vv02 = new MeshVertexHe((Point3d) P2, Mark.Free);
            MeshVertexHe vv03 = new MeshVertexHe((Point3d) P3, Mark.Free);
            MeshVertexHe vv04 = new MeshVertexHe((Point3d) P4, Mark.Free);


            // The old face is removed first. Its half-edges h1..h4 are reused as the outer sides
            // of the four ring quads.
            _meshHe.RemoveFace(quadFace);

            _meshHe.Vertices.Add(vv01);
            _meshHe.Vertices.Add(vv02);
            _meshHe.Vertices.Add(vv03);
            _meshHe.Vertices.Add(vv04);

            // e1..e4 join each old corner vk to its inner vertex vv0k, with LeftHe leaving vk.
            // e5..e8 form the inner ring vv01→vv02→vv03→vv04, with LeftHe going around it.
            MeshEdgeHe e1 = new MeshEdgeHe();
            MeshEdgeHe e2 = new MeshEdgeHe();
            MeshEdgeHe e3 = new MeshEdgeHe();
            MeshEdgeHe e4 = new MeshEdgeHe();
            MeshEdgeHe e5 = new MeshEdgeHe();
            MeshEdgeHe e6 = new MeshEdgeHe();
            MeshEdgeHe e7 = new MeshEdgeHe();
            MeshEdgeHe e8 = new MeshEdgeHe();

            _meshHe.Edges.Add(e1);
            _meshHe.Edges.Add(e2);
            _meshHe.Edges.Add(e3);
            _meshHe.Edges.Add(e4);
            _meshHe.Edges.Add(e5);
            _meshHe.Edges.Add(e6);
            _meshHe.Edges.Add(e7);
            _meshHe.Edges.Add(e8);

            // The first ring quad is h1 (v1→v2), then e2.LeftHe (v2→vv02), e5.RightHe (vv02→vv01)
            // and e1.RightHe (vv01→v1). The other three follow by turning one corner.
            MeshHalfEdge.SetNextQuad(h1, e2.LeftHe, e5.RightHe, e1.RightHe);
            MeshHalfEdge.SetNextQuad(h2, e3.LeftHe, e6.RightHe, e2.RightHe);
            MeshHalfEdge.SetNextQuad(h3, e4.LeftHe, e7.RightHe, e3.RightHe);
            MeshHalfEdge.SetNextQuad(h4, e1.LeftHe, e8.RightHe, e4.RightHe);
            MeshHalfEdge.SetNextQuad(e5.LeftHe, e6.LeftHe, e7.LeftHe, e8.LeftHe);

            // Each inner vertex points to the inner-ring half-edge that starts from it. The old
            // corners keep their existing He.
            vv01.He = e5.LeftHe;
            vv02.He = e6.LeftHe;
            vv03.He = e7.LeftHe;
            vv04.He = e8.LeftHe;

            e1.LeftHe.Origin = v1;
            e2.LeftHe.Origin = v2;
            e3.LeftHe.Origin = v3;
            e4.LeftHe.Origin = v4;
            e5.LeftHe.Origin = vv01;
            e6.LeftHe.Origin = vv02;
            e7.LeftHe.Origin = vv03;
            e8.LeftHe.Origin = vv04;

            e1.RightHe.Origin = vv01;
            e2.RightHe.Origin = vv02;
            e3.RightHe.Origin = vv03;
            e4.RightHe.Origin = vv04;
            e5.RightHe.Origin = vv02;
            e6.RightHe.Origin = vv03;
            e7.RightHe.Origin = vv04;
            e8.RightHe.Origin = vv01;

            // Five faces are built: four ring quads on the original half-edges, and the inner
            // quad.
            _meshHe.AddQuadFace(h1);
            _meshHe.AddQuadFace(h2);
            _meshHe.AddQuadFace(h3);
            _meshHe.AddQuadFace(h4);
            _meshHe.AddQuadFace(e5.LeftHe);

            return true;
        }

        /// <summary>
        /// Splits every face whose quad distortion is below 0.01. Returns true if at least one face
        /// was divided.
        /// </summary>
        internal bool DistortedFacesElimination()
        {
            bool changed = false;

            // The copy means the five faces made by a split are not looked at again in this pass.
            foreach (MeshFaceHe quadFace in _meshHe.Faces.ToArray())
            {
                // The split is attempted only for distorted faces, and changed is set only when it
                // succeeds.
                if (quadFace.GetQuadrangularFaceDistorsion() < 0.01 && DivideDistortedQuadrilateral(quadFace))
                {
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Runs the passes in a fixed order on the given mesh, changing it in place.
        /// </summary>
        public static void Clean(MeshHe meshHe)
        {
            QuadMeshQualityEnhancement enhancer = new QuadMeshQualityEnhancement(meshHe);

            enhancer.VerticesElimination();

            // Repeats until a full pass collapses nothing. Each collapse removes one vertex and
            // creates none, so the number of repeats is limited.
            while (enhancer.FacesElimination())
            {
            }

            enhancer.EdgesSwapping();
            enhancer.EdgesElimination();

            // Five full smoothing sweeps, each starting from the positions the previous sweep
            // produced.
            for (int i = 0; i < 5; i++)
            {
                enhancer.QLSmoothing();
            }

            // The final vertex elimination skips the distortion check and removes every interior
            // two-half-edge vertex left. The distorted-face split then runs once, and its result
            // is not used.
            enhancer.VerticesElimination(true);
            enhancer.DistortedFacesElimination();
        }
    }
}
