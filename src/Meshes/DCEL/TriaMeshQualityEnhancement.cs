/*
 * Improves a triangle mesh by swapping interior edges when the swap raises the worse quality of
 * the two triangles that share the edge. One method sweeps all free edges of a mesh that have two
 * faces, one tests a single edge, and one repeats the single-edge test around a vertex until a
 * pass changes nothing.
 */
using FenneVel.Meshes.DCEL;
using System;
using System.Linq;

namespace FenneVel.Meshes.DCEL
{
    public class TriaMeshQualityEnhancement
    {
        public static bool EdgesSwapping(MeshHe mesh)
        {
            var freeEdges = mesh.Edges.Where(e => e.IsFree && e.LeftFace != null && e.RightFace != null).ToArray();
            var allFreeFaces = new System.Collections.Generic.List<MeshFaceHe>();
            allFreeFaces.AddRange(freeEdges.Select(e => e.LeftFace));
            allFreeFaces.AddRange(freeEdges.Select(e => e.RightFace));
            var faces = allFreeFaces.ToArray().Distinct().ToArray();
            var facesQuality = faces.ToDictionary(f => f, f => f.GetQuality(), new ReferenceComparer<MeshFaceHe>());
            // Edges are visited from the lowest neighbouring quality upward; this order is fixed
            // here and is not re-sorted after swaps.
            var edges = freeEdges.Select(e => (edge: e, quality: Math.Min(facesQuality[e.LeftFace], facesQuality[e.RightFace])))
                .OrderBy(e => e.quality).ToArray();
            bool areChanges = false;
            foreach ((var edge, double quality) in edges)
            {
                // Read again from facesQuality rather than taken from the sorted value, because an
                // earlier swap may have replaced the entry of a neighbouring face.
                var initialQuality = Math.Min(facesQuality[edge.LeftFace], facesQuality[edge.RightFace]);

                var A = edge.Origin.Point;
                var B = edge.Destination.Point;

                // C and D are the destinations of each side's next half-edge; they become the ends
                // of the swapped edge and are used to score triangles (D,C,A) and (C,D,B).
                var C = edge.LeftHe.Next.Destination.Point;
                var D = edge.RightHe.Next.Destination.Point;
                //TriangleArea2d get the sign of the area based on the sequence of the vertex
                //I can avoid to try swapping two coplanar faces that overlap one another
                var areaLeft = MeshHelper.TriangleArea2d(D, C, A);
                var areaRight = MeshHelper.TriangleArea2d(C, D, B);
                // Negative signed area for either new triangle causes the edge to be skipped; zero
                // area is not rejected.
                if (areaLeft < 0 || areaRight < 0) continue;
                var newLeft = MeshHe.GetTriangleFaceQuality(D, C, A);
                var newRight = MeshHe.GetTriangleFaceQuality(C, D, B);
                var newQuality = Math.Min(newLeft, newRight);
                // The gain must exceed 0.1%: starting from 0.5, the new minimum has to pass
                // 0.5005.
                if (newQuality > initialQuality * 1.001)
                {
                    if (edge.Swap())
                    {
                        areChanges = true;
                        // After Swap, the entries for the edge's current faces are refreshed, so
                        // later edges that share these faces compare against their new qualities.
                        facesQuality[edge.LeftFace] = edge.LeftFace.GetQuality();
                        facesQuality[edge.RightFace] = edge.RightFace.GetQuality();
                    }
                }
            }
            return areChanges;
        }

        /// <summary>
        /// Single-edge test with no tolerance: any strict gain in the worse quality triggers Swap,
        /// and its result is returned.
        /// </summary>
        public static bool EdgesSwapping(MeshEdgeHe edge)
        {
            if (edge.LeftFace == null || edge.RightFace == null || !edge.IsFree) 
                return false;
            var initialQuality = Math.Min(edge.LeftFace.GetQuality(), edge.RightFace.GetQuality());
            var A = edge.Origin;
            var B = edge.Destination;

            var C = edge.LeftHe.Next.Destination;
            var D = edge.RightHe.Next.Destination;
            //TriangleArea2d get the sign of the area based on the sequence of the vertex
            //I can avoid to try swapping two coplanar faces that overlap one another
            var areaLeft = MeshHelper.TriangleArea2d(D, C, A);
            var areaRight = MeshHelper.TriangleArea2d(C, D, B);
            if (areaLeft < 0 || areaRight < 0) return false;
            var newLeft = MeshHe.GetTriangleFaceQuality(D.Point, C.Point, A.Point);
            var newRight = MeshHe.GetTriangleFaceQuality(C.Point, D.Point, B.Point);
            var newQuality = Math.Min(newLeft, newRight);
            if (newQuality > initialQuality)
                return edge.Swap();
            return false;
        }

        public static bool EdgesSwappingAroundVertex(MeshVertexHe vertex)
        {
            if (vertex == null) return false;

            var areChanges = false;
            bool currentChanges;
            do
            {
                currentChanges = false;
                // Half-edges are fetched again on each pass because swaps change the edges around
                // the vertex; passes repeat until one makes no swap.
                var edges = vertex.GetAllAroundHalfEdgeEnumerator().ToArray();
                foreach (var he in edges)
                {
                    currentChanges |= EdgesSwapping(he.Next.Edge);
                }
                if (currentChanges) { areChanges = true; }
            } while (currentChanges);

            return areChanges;
        }
    }
}
