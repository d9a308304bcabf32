using FenneVel.SpatialHash;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.Meshes.DCEL
{
    public partial class MeshHeHelper
    {
        /// <summary>
        /// Delaunay refinement of a constrained triangle mesh: the circumcentre of every triangle
        /// whose circumradius exceeds MeshSize / sqrt(2), or whose smallest angle (radians) is
        /// below options.MinAngle when that is above zero, is inserted as InsertVertex does,
        /// largest circumcircles first, until no triangle qualifies or the mesh holds
        /// options.MaxVerticesCount vertices. The bound on the circumradius keeps every edge of an
        /// accepted triangle within sqrt(2) * MeshSize, about MeshSize on average.
        /// A centre inside the diametral circle of a boundary or internal boundary edge, or off the
        /// mesh (the walk to it leaves through such an edge), is not inserted: the edge is split at
        /// its middle instead (both halves keep its mark) and the triangle is tried again, if it is
        /// longer than sqrt(2) * MeshSize, which no accepted triangle can have, or if the triangle
        /// is under MinAngle and the middle is at least clearance (see IsRefinable) away from the
        /// vertices on kept edges at the edge's ends. Otherwise the triangle stays, as do those
        /// whose centre falls too close to a vertex. Short of MaxVerticesCount, every triangle
        /// thus ends at MinAngle or more, for a MinAngle up to about 20 degrees, except near a
        /// corner where kept edges meet at less than twice MinAngle, whose triangles are left as
        /// they are: splits there would come ever closer to the corner and never end.
        /// </summary>
        private static void AddVerticesInCircumcircle(Shape2d shape, MeshHe mesh, MeshGenerateOptions options)
        {
            // Larger circumcircles come out first; a face is queued again each time an insertion
            // changes it, so entries are checked against the face as it is when they come out.
            var queue = new PriorityQueue<MeshFaceHe, double>();
            foreach (MeshFaceHe face in mesh.Faces)
                EnqueueIfRefinable(queue, face, options);

            while (mesh.Vertices.Count < options.MaxVerticesCount && queue.TryDequeue(out MeshFaceHe face, out _))
            {
                if (!IsRefinable(face, options, out Circle2d circumcircle, out double clearance))
                    continue;
                Point2d centre = circumcircle.Center;
                MeshFaceHe containingFace = FindContainingFace2d(mesh, face, centre, out MeshEdgeHe exitEdge);
                MeshVertexHe vertex;
                if (!CanInsertCircumcentre(shape, containingFace, centre, clearance, options, out MeshEdgeHe encroachedEdge))
                {
                    encroachedEdge ??= exitEdge;
                    if (encroachedEdge == null)
                        continue;
                    vertex = new MeshVertexHe(0.5 * (encroachedEdge.Origin.Point + encroachedEdge.Destination.Point), encroachedEdge.MarkEdge);
                    if (encroachedEdge.Length <= Math.Sqrt(2.0) * options.MeshSize && (MeshHelper.GetMinAngle(face.GetVertices()) >= options.MinAngle
                        || new[] { encroachedEdge.Origin, encroachedEdge.Destination }.SelectMany(end => end.GetAllAroundHalfEdgeEnumerator()).Any(he => !he.Edge.IsFree && MeshHelper.Distance(he.Destination, vertex) < clearance)))
                        continue;
                    mesh.DivideEdgeInVertex(encroachedEdge, vertex);
                    TriaMeshQualityEnhancement.EdgesSwappingAroundVertex(vertex);
                    EnqueueIfRefinable(queue, face, options);
                }
                else
                {
                    // InsertVertex starts from the nearest vertex of the grid it is given: with
                    // the corners of the face just found it finds that face again at once, where
                    // a walk from elsewhere could run into a hole.
                    MeshVertexHe[] corners = containingFace.GetVertices();
                    var grid = new HashMap2d<MeshVertexHe>(corners.Max(c => MeshHelper.Distance(c, centre)));
                    foreach (MeshVertexHe corner in corners)
                        grid.AddPoint(corner);
                    int verticesCount = mesh.Vertices.Count;
                    InsertVertex(mesh, grid, centre, Mark.Free, out vertex);
                    // InsertVertex returns the existing vertex when the centre falls on one.
                    if (mesh.Vertices.Count == verticesCount)
                        continue;
                }

                // Splitting and swapping only change faces around the new vertex.
                foreach (MeshFaceHe changed in vertex.GetAllAroundFacesEnumerator())
                    EnqueueIfRefinable(queue, changed, options);
            }
        }

        private static void EnqueueIfRefinable(PriorityQueue<MeshFaceHe, double> queue, MeshFaceHe face, MeshGenerateOptions options)
        {
            if (IsRefinable(face, options, out Circle2d circumcircle, out _))
                queue.Enqueue(face, -circumcircle.Radius);
        }

        /// <summary>
        /// clearance is the least distance from the centre to the vertices around it: half the
        /// circumradius for a triangle too large, the shortest edge for one only too sharp. The
        /// latter keeps angle refinement from making ever shorter edges; it lets through the
        /// triangles under 30 degrees, whose circumradius exceeds their shortest edge, so angles
        /// much above that may not be reached. The middle of a short kept edge split for a triangle
        /// too sharp is held to the same clearance from the vertices on kept edges at its ends.
        /// </summary>
        private static bool IsRefinable(MeshFaceHe face, MeshGenerateOptions options, out Circle2d circumcircle, out double clearance)
        {
            circumcircle = null;
            clearance = 0;
            if (face.He == null || !face.IsTriangle)
                return false;
            MeshVertexHe[] v = face.GetVertices();
            circumcircle = new Circle2d(v[0].Point, v[1].Point, v[2].Point);
            // A degenerate triangle has no finite circumcircle and is not refined.
            if (double.IsNaN(circumcircle.Radius) || double.IsInfinity(circumcircle.Radius))
                return false;
            if (circumcircle.Radius > options.MeshSize / Math.Sqrt(2.0))
            {
                clearance = 0.5 * circumcircle.Radius;
                return true;
            }
            clearance = Math.Min(MeshHelper.Distance(v[0], v[1]), Math.Min(MeshHelper.Distance(v[1], v[2]), MeshHelper.Distance(v[2], v[0])));
            return options.MinAngle > 0 && MeshHelper.GetMinAngle(v[0], v[1], v[2]) < options.MinAngle;
        }

        /// <summary>
        /// The centre must lie in a face reached by walking from the triangle (a walk that meets a
        /// border or a hole stops with none) and inside the shape. It is refused nearer than
        /// clearance to a corner of that face and inside the diametral circle of a kept edge of
        /// that face, which is then returned as encroachedEdge.
        /// </summary>
        private static bool CanInsertCircumcentre(Shape2d shape, MeshFaceHe containingFace, Point2d centre, double clearance, MeshGenerateOptions options, out MeshEdgeHe encroachedEdge)
        {
            encroachedEdge = null;
            if (containingFace == null)
                return false;
            foreach (MeshHalfEdge he in containingFace.GetAllHalfEdgeAroundFaceEnumerator())
            {
                if (!he.Edge.IsFree)
                {
                    Point2d middle = (Point2d)((he.Origin.Point + he.Destination.Point) * 0.5);
                    if (MeshHelper.Distance(middle, centre) < 0.5 * he.Edge.Length)
                    {
                        encroachedEdge = he.Edge;
                        return false;
                    }
                }
            }
            foreach (MeshVertexHe corner in containingFace.GetVertices())
            {
                if (MeshHelper.Distance(corner, centre) < clearance)
                    return false;
            }
            return shape.IsPointInside(centre, options.GeometryDistanceTolerance);
        }
    }
}
