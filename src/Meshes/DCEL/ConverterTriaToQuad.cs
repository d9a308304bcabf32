using FenneVel.Collections;
using System.Linq;
using System.Collections.Generic;

namespace FenneVel.Meshes.DCEL
{
    /// <summary>
    /// Transform a triangular mesh in a quadrangular mesh with the similar methods.
    /// </summary>
    public class ConverterTriaToQuad
    {
        /// <summary>
        /// The triangular mesh to modify.
        /// </summary>
        readonly MeshHe _meshHe;

        /// <summary>
        /// List with the half-edge in the front.
        /// </summary>
        readonly List<MeshHalfEdge> _front;

        /// <summary>
        /// Create the Half-Edge structure from a HE mesh.
        /// </summary>
        /// <param name="meshHe">The triangular mesh to modify.</param>
        public ConverterTriaToQuad(MeshHe meshHe)
        {
            _meshHe = meshHe;
            _front = new List<MeshHalfEdge>();
        }

        /// <summary>
        /// Remove the half-edge if it is in front.
        /// </summary>
        /// <param name="he">The half-edge to remove.</param>
        /// <returns>True if done correctly.</returns>
        private bool RemoveHalfEdgeFromFront(MeshHalfEdge he)
        {
            // The counter caps the walk around the vertex at the edge count, so a broken ring of
            // links makes the method return false instead of looping forever.
            int count = 0;
            if (he.IsLeft)
            {
                he.Edge.LeftFront = false;
                he.Edge.Origin.Front = false;
                // The vertex stays on the front while any other half-edge around it is still on
                // the front, so clearing one segment does not hide a vertex shared with another.
                foreach (var b in he.GetAllAroundHalfEdgeEnumerator())
                {
                    if (count++ > _meshHe.Edges.Count) return false;
                    if (b.Front)
                    {
                        he.Edge.Origin.Front = true;
                        break;
                    }
                }
            }
            else
            {
                he.Edge.RightFront = false;
                he.Edge.Destination.Front = false;
                foreach (var b in he.GetAllAroundHalfEdgeEnumerator())
                {
                    if (count++ > _meshHe.Edges.Count) return false;
                    if (b.Front)
                    {
                        he.Edge.Destination.Front = true;
                        break;
                    }
                }
            }
            // The list entry is removed only after the marks are updated; on an early false return
            // the half-edge stays in the list.
            _front.Remove(he);
            return true;
        }

        /// <summary>
        /// Add the half-edge to the front.
        /// </summary>
        /// <param name="he">The half-edge to add.</param>
        private void AddHalfEdgeToFront(MeshHalfEdge he)
        {
            if (he.IsLeft)
            {
                he.Edge.LeftFront = true;
                he.Edge.Origin.Front = true;
            }
            else
            {
                he.Edge.RightFront = true;
                he.Edge.Destination.Front = true;
            }
            _front.Add(he);
        }

        /// <summary>
        /// Clear all Front attributes.
        /// </summary>
        private void ClearFront()
        {
            _front.Clear();
            // Each edge clears both of its sides, so every edge, vertex and side mark on the front
            // is reset, not just the half-edges held in the list.
            for (int i = 0; i < _meshHe.Edges.Count; i++)
            {
                MeshEdgeHe edge = _meshHe.Edges[i];
                RemoveHalfEdgeFromFront(edge.LeftHe);
                RemoveHalfEdgeFromFront(edge.RightHe);
            }
        }

        /// <summary>
        /// Create the initial front with boundary edge.
        /// </summary>
        /// <param name="resetAll">True to clear all front attribute.</param>
        internal void BuildInitialFront(bool resetAll = false)
        {
            if (resetAll) ClearFront();

            foreach (var edge in _meshHe.Edges)
            {
                // Only the sides that have a face join the front, so an outer boundary adds one
                // half-edge and an internal boundary with faces on both sides adds two.
                if (edge.IsBoundary || edge.IsInternalBoundary)
                {
                    if (edge.LeftFace != null) AddHalfEdgeToFront(edge.LeftHe);
                    if (edge.RightFace != null) AddHalfEdgeToFront(edge.RightHe);
                }
            }
        }

        /// <summary>
        /// Count the segments into the front.
        /// </summary>
        /// <param name="he">The starting halfedge.</param>
        /// <returns>The number of segments. -1 in case of error.</returns>
        internal int CountFrontSegment(MeshHalfEdge he)
        {
            if (!he.Front) return -1;

            int counter = 1;
            // This loop has no cap and ends only when the walk returns to the start, so the front
            // links must form a closed loop through the half-edge.
            for (MeshHalfEdge next = he.GetNextFrontHalfEdge(); next != he; next = next.GetNextFrontHalfEdge())
            {
                counter++;
            }
            return counter;
        }

        /// <summary>
        /// Count the number of segment following counter-clockwise, i.e. the next, of an half-edge until the searched vertex.
        /// </summary>
        /// <param name="he">The starting half-edge to search.</param>
        /// <param name="vertex">The searching vertex.</param>
        /// <param name="maxCount">The max number of counts.</param>
        /// <returns>-1 in case of not found. Otherwise the number of segment.</returns>
        internal int CountFrontSegmentToVertexCounterclockwise(MeshHalfEdge he, MeshVertexHe vertex, int maxCount = int.MaxValue)
        {
            // Both ends must be on the front, or the walk could never reach the vertex.
            if (!he.Front || !vertex.Front) return -1;
            int counter = 1;
            var next = he.GetNextFrontHalfEdge();
            if (next == null) return -1;
            // The count includes the start segment and each one walked until a segment starts at
            // the vertex. A return to the start or reaching maxCount gives -1.
            while (next.Origin != vertex)
            {
                counter++;
                if (next == he || counter == maxCount) return -1;
                next = next.GetNextFrontHalfEdge();
                if (next == null) return -1;
            }
            return counter;
        }

        /// <summary>
        /// Count the number of segment following clockwise, i.e. the prev, of an half-edge until the searched vertex.
        /// </summary>
        /// <param name="he">The starting half-edge to search.</param>
        /// <param name="vertex">The searching vertex.</param>
        /// <param name="maxCount">The max number of counts.</param>
        /// <returns>-1 in case of not found. Otherwise the number of segment.</returns>
        internal int CountFrontSegmentToVertexClockwise(MeshHalfEdge he, MeshVertexHe vertex, int maxCount = int.MaxValue)
        {
            if (!he.Front || !vertex.Front) return -1;
            int counter = 1;
            var next = he.GetPrevFrontHalfEdge();
            if (next == null) return -1;
            // This mirrors the counterclockwise walk, but it moves backwards and stops on a
            // segment that ends at the vertex.
            while (next.Destination != vertex)
            {
                counter++;
                if (next == he || counter == maxCount) return -1;
                next = next.GetPrevFrontHalfEdge();
                if (next == null) return -1;
            }
            return counter;
        }

        /// <summary>
        /// Update the half-edge front to the next change in Front (if any).
        /// </summary>
        /// <param name="he">The half-edge to update.</param>
        private void UpdateHalfEdgeFront(MeshHalfEdge he)
        {
            // The update toggles: a half-edge on the front leaves it, otherwise its twin joins,
            // but only when the twin's face is still a triangle and so can still be paired.
            if (he.Front)
                RemoveHalfEdgeFromFront(he);
            else
                if (he.Twin.IncidentFace != null && he.Twin.IncidentFace.IsTriangle)
                AddHalfEdgeToFront(he.Twin);
        }

        /// <summary>
        /// Check if a distorted quad comes from a boundary configuration.
        /// </summary>
        /// <param name="heAB">Half-Edge A->B.</param>
        /// <param name="heBC">Half-Edge B->C.</param>
        /// <param name="heCD">Half-Edge C->D.</param>
        /// <param name="heDA">Half-Edge D->A.</param>
        /// <returns>True if it is.</returns>
        internal static bool IsDistortedQuadOnBoundary(MeshHalfEdge heAB, MeshHalfEdge heBC, MeshHalfEdge heCD, MeshHalfEdge heDA)
        {
            Vector3d zAxis = Vector3d.ZAxis;
            // Each test takes two consecutive constrained edges and fires when the z of their
            // cross product falls below 0.01, meaning a near-straight or reflex corner of the
            // quad.
            if (!heAB.Edge.IsFree && !heBC.Edge.IsFree && (heBC.DirectionVersor ^ heAB.Twin.DirectionVersor) * zAxis < 0.01) return true;
            if (!heBC.Edge.IsFree && !heCD.Edge.IsFree && (heCD.DirectionVersor ^ heBC.Twin.DirectionVersor) * zAxis < 0.01) return true;
            if (!heCD.Edge.IsFree && !heDA.Edge.IsFree && (heDA.DirectionVersor ^ heCD.Twin.DirectionVersor) * zAxis < 0.01) return true;
            if (!heDA.Edge.IsFree && !heAB.Edge.IsFree && (heAB.DirectionVersor ^ heDA.Twin.DirectionVersor) * zAxis < 0.01) return true;
            return false;
        }

        #region Other

        /// <summary>
        /// Create a quadrangular mesh without modifications for the disposition of the quad coordinates.
        /// </summary>
        /// <param name="meshHe">The Half-Edge triangular mesh to modify.</param>
        /// <returns>The mesh modified.</returns>
        public static MeshHe Convert(MeshHe meshHe)
        {
            var converter = new ConverterTriaToQuad(meshHe);
            return converter.Convert();
        }

        #endregion

        /// <summary>
        /// Create a quadrangular mesh without triangles. It is an attempt to transform a triangular not eight-point (el8) structure.
        /// </summary>
        /// <returns>The mesh modified.</returns>
        internal MeshHe Convert()
        {
            // The front is built without a reset, so marks left by an earlier run are kept.
            BuildInitialFront();

            // Each pass either merges two triangles, splits one at its centroid and merges, or
            // moves the head of the front to the back. Once every front half-edge has been moved
            // back in a row, nothing can change any more, and the triangles left stay.
            int movedBack = 0;
            while (_front.Count > 0)
            {
                MeshHalfEdge heAB, heBC, heCD, heDA;
                MeshVertexHe vertA, vertB, vertC, vertD;

                double distance1, distance2;

                bool strategyA2C = false;
                bool strategyB2D = false;
                bool fromCenter = false;

                // Naming: AB is the front segment; BC and DA are the other two sides of its
                // triangle. CD and CC belong to the triangle across BC, and bf and bd to the
                // triangle across DA. D and F are the far vertices of those two triangles.
                heAB = _front[0];
                heBC = heAB.Next;
                var heBCTwin = heBC.Twin;
                heDA = heAB.Prev;
                var heDATwin = heDA.Twin;

                heCD = heBCTwin.Next;
                var heCC = heBCTwin.Prev;
                var hebf = heDATwin.Next;
                var hebd = heDATwin.Prev;
                var vertF = hebd.Origin;

                vertA = heAB.Origin;
                vertB = heBC.Origin;
                // C is the apex of the front triangle, the shared vertex of BC and DA.
                vertC = heAB.Next.Destination;
                vertD = heCC.Origin;

                // A merge or a split needs a triangle across BC or DA. A triangle with neither has
                // nothing to pair with, now or later, so it goes to the back like one not
                // convertible at the moment.
                bool triaBC = heBCTwin.IncidentFace?.IsTriangle == true, triaDA = heDATwin.IncidentFace?.IsTriangle == true;
                if (!triaBC && !triaDA)
                {
                    if (++movedBack > _front.Count) break;
                    _front.RemoveAt(0);
                    _front.Add(heAB);
                    continue;
                }


                if (vertC.Front)
                {
                    movedBack = 0;
                    if (heDA.Front && triaBC) // AD & AC quad. Algorithm 5 part A.
                    {
                        // An even count to D means the pairing leaves an even number of front
                        // segments on each side. An odd count would leave a remainder that can
                        // only end as a triangle.
                        if (!vertD.Front || CountFrontSegmentToVertexCounterclockwise(heAB, vertD, _meshHe.Edges.Count) % 2 == 0) // if vertD is not on the front or it is internal to front.
                        {
                            if (!IsDistortedQuadOnBoundary(heAB, heCD, heCC, heDA))
                            {
                                // Removing edge BC joins the front triangle with the one beyond BC
                                // into a quad.
                                _meshHe.ConvertTwoTriangleInQuadrilateral(heBC.Edge);

                                // A false return means the walk around a vertex hit its cap, so
                                // the loop stops and the mesh is returned as it stands.
                                if (!RemoveHalfEdgeFromFront(heAB)) break;

                                // The three outer sides of the new quad toggle: sides already on
                                // the front leave it, and the others pass the front to the
                                // triangle next to them.
                                UpdateHalfEdgeFront(heDA);
                                UpdateHalfEdgeFront(heCC);
                                UpdateHalfEdgeFront(heCD);
                                continue;
                            }
                        }
                    }

                    if (heBC.Front && triaDA) // AC & BC quad. Algorithm 5 part B.
                    {
                        if (!vertF.Front || CountFrontSegmentToVertexClockwise(heAB, vertF, _meshHe.Edges.Count) % 2 == 0)
                        {
                            if (!IsDistortedQuadOnBoundary(heAB, heBC, hebf, hebd))
                            {
                                _meshHe.ConvertTwoTriangleInQuadrilateral(heDA.Edge);

                                if (!RemoveHalfEdgeFromFront(heAB)) break;

                                UpdateHalfEdgeFront(hebd);
                                UpdateHalfEdgeFront(hebf);
                                UpdateHalfEdgeFront(heBC);
                                continue;
                            }
                        }
                    }

                    int count1 = CountFrontSegmentToVertexClockwise(heAB, vertC, _meshHe.Edges.Count);

                    // An odd count to C from behind means C splits the front into odd parts, so
                    // plain pairing cannot close it and a centroid split is used.
                    if (count1 % 2 != 0) // Internal point in the front. See Patterns pag 71 fig 44. Algorithm 5 part C.
                    {
                        fromCenter = true;
                    }

                }
                else // See pattern pag 71 fig 45. Algorithm 4.
                {
                    bool strategyC2F = false;
                    bool strategyE2A = false;

                    if (!vertF.Front)
                    {
                        strategyC2F = true;
                    }
                    else
                    {
                        // The extra 1 counts segment AB itself, which the counterclockwise walk
                        // does not include before reaching F.
                        var seg1 = CountFrontSegmentToVertexCounterclockwise(heAB, vertF, _meshHe.Edges.Count) + 1;
                        var seg2 = CountFrontSegmentToVertexClockwise(heAB, vertF, _meshHe.Edges.Count);

                        // A strategy is allowed only when both front parts cut at the far vertex
                        // have even length.
                        if (seg1 % 2 == 0 && seg2 % 2 == 0) strategyC2F = true;
                    }

                    if (!vertD.Front)
                    {
                        strategyE2A = true;
                    }
                    else
                    {
                        var seg1 = CountFrontSegmentToVertexCounterclockwise(heAB, vertD, _meshHe.Edges.Count);
                        var seg2 = CountFrontSegmentToVertexClockwise(heAB, vertD, _meshHe.Edges.Count) + 1;

                        if (seg1 % 2 == 0 && seg2 % 2 == 0) strategyE2A = true;
                    }

                    strategyC2F &= triaDA;
                    strategyE2A &= triaBC;
                    if (strategyC2F & strategyE2A)
                    {
                        var ap1 = (Point2d)vertA.Point;
                        var ap2 = (Point2d)vertB.Point;
                        var ap3 = (Point2d)vertC.Point;
                        var ap4 = (Point2d)vertF.Point;
                        distance1 = MeshGeneric<MeshVertexHe, MeshFaceHe, MeshEdgeHe, MeshBaseLinkedList<MeshVertexHe>, MeshBaseLinkedList<MeshFaceHe>, MeshBaseLinkedList<MeshEdgeHe>>.GetFaceDistortion2D(ap1, ap2, ap3, ap4);
                        ap1 = (Point2d)vertA.Point;
                        ap2 = (Point2d)vertB.Point;
                        ap3 = (Point2d)vertD.Point;
                        ap4 = (Point2d)vertC.Point;
                        distance2 = MeshGeneric<MeshVertexHe, MeshFaceHe, MeshEdgeHe, MeshBaseLinkedList<MeshVertexHe>, MeshBaseLinkedList<MeshFaceHe>, MeshBaseLinkedList<MeshEdgeHe>>.GetFaceDistortion2D(ap1, ap2, ap3, ap4);
                        // When both merges are allowed, the quad with the larger distortion value
                        // is kept.
                        if (distance1 >= distance2) // It depends from the configuration
                            strategyA2C = true;
                        else
                            strategyB2D = true;
}
                    else if (strategyC2F)
                    {
                        strategyA2C = true;
                    }
                    else if (strategyE2A)
                    {
                        strategyB2D = true;
                    }
                    else
                    {
                        // Not convertible at the moment. Send to the back of the queue.
                        if (++movedBack > _front.Count) break;
                        _front.RemoveAt(0);
                        _front.Add(heAB);
                        continue;
                    }
                }
                movedBack = 0;

                // A strategy picked above is dropped when its quad would have a flat or reflex
                // constrained corner; control then falls to the centroid cases, which split the
                // triangle across DA (fromCenter) or across BC, whichever is a triangle.
                if (strategyA2C) strategyA2C = !IsDistortedQuadOnBoundary(heAB, heBC, hebf, hebd);
                if (strategyB2D) strategyB2D = !IsDistortedQuadOnBoundary(heAB, heCD, heCC, heDA);
                fromCenter = !triaBC || (fromCenter && triaDA);

                if (strategyA2C)
                {
                    _meshHe.ConvertTwoTriangleInQuadrilateral(heDA.Edge);

                    if (!RemoveHalfEdgeFromFront(heAB)) break;

                    UpdateHalfEdgeFront(hebd);
                    UpdateHalfEdgeFront(hebf);
                    UpdateHalfEdgeFront(heBC);
                }
                else if (strategyB2D)
                {
                    _meshHe.ConvertTwoTriangleInQuadrilateral(heBC.Edge);

                    if (!RemoveHalfEdgeFromFront(heAB)) break;

                    UpdateHalfEdgeFront(heDA);
                    UpdateHalfEdgeFront(heCC);
                    UpdateHalfEdgeFront(heCD);
                }
                else if (fromCenter)
                {
                    // The centroid split turns the triangle beyond DA into three. Its new
                    // half-edges are read before the merge, because the merge alters the links
                    // they come from.
                    _meshHe.DivideTriangleInCentroid(heDATwin.IncidentFace);

                    var heAD = hebd.Next;
                    var heDC = hebf.Next.Next;

                    _meshHe.ConvertTwoTriangleInQuadrilateral(heDA.Edge);

                    if (!RemoveHalfEdgeFromFront(heAB)) break;

                    UpdateHalfEdgeFront(heBC);
                    // These two new inner half-edges open onto triangles left over from the split,
                    // so they join the front directly.
                    AddHalfEdgeToFront(heAD);
                    AddHalfEdgeToFront(heDC);
                }
                else
                {
                    // Same as the branch above, but the triangle beyond BC is split and the quad
                    // closes across BC.
                    _meshHe.DivideTriangleInCentroid(heBCTwin.IncidentFace);

                    var heEC = heCD.Next.Next;
                    var heFE = heCC.Next;

                    _meshHe.ConvertTwoTriangleInQuadrilateral(heBC.Edge);

                    if (!RemoveHalfEdgeFromFront(heAB)) break;

                    UpdateHalfEdgeFront(heDA);
                    AddHalfEdgeToFront(heFE);
                    AddHalfEdgeToFront(heEC);
                }
            }

            return _meshHe;
        }

        /// <summary>
        /// Create a triangular half-edge mesh by splitting each quadrilateral in two triangles. It starts from a quadrangular mesh.
        /// </summary>
        /// <param name="quadrangularMesh">The Half-Edge quadrangular mesh to modify.</param>
        /// <param name="function">A function defined on the vertex Id can be used to find the best spatial composition. This does not contain only the vertices internal to the half edge (not the half edge extremes).</param>
        /// <returns>The mesh modified.</returns>
        public static MeshHe GetUnmodifiedAllTriangular(in MeshHe quadrangularMesh, in Dictionary<int, double> function = null)
        {
            // The work is done on a clone, so the mesh passed in is left as it is.
            var mesh = (MeshHe)quadrangularMesh.Clone();
            // Faces are walked in reverse, so triangles added to the end of the list by each split
            // are not visited again; only quads are split.
            foreach (var quad in Enumerable.Reverse<MeshFaceHe>(mesh.Faces).Where(f => f.IsQuad))
                mesh.ConvertQuadrilateralInTwoTriangle(quad, function);
            return mesh;
        }
    }
}
