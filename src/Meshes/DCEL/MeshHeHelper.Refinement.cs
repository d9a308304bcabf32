using FenneVel.SpatialHash;
using System;
using System.Collections.Generic;

namespace FenneVel.Meshes.DCEL
{
    public partial class MeshHeHelper
    {
        /// <summary>
        /// Delaunay refinement of a constrained triangle mesh: the circumcentre of every triangle
        /// whose circumradius exceeds the mesh size, or whose smallest angle (radians) is below
        /// options.MinAngle when that is above zero, is inserted as InsertVertex does, largest
        /// triangles first, until no triangle qualifies or the mesh holds options.MaxVerticesCount
        /// vertices. A circumradius of at most the mesh size keeps every edge under twice the mesh
        /// size. A triangle whose circumcentre lies outside the shape, in a hole, too close to a
        /// vertex or within the diametral circle of a boundary or internal boundary edge is left
        /// as it is, so those edges stay whole.
        /// </summary>
        private static void AddVerticesInCircumcircle(Shape2d shape, MeshHe mesh, MeshGenerateOptions options)
        {
            if (mesh.Faces.Count == 0)
                return;

            BoundingBox2d bbox = new BoundingBox2d();
            bbox.Update(shape.Fill2d.Points);
            // Cells of about one mesh size keep the start vertex of each insertion close by.
            var grid = new HashMap2d<MeshVertexHe>(Math.Min(options.MeshSize, bbox.Diagonal * 0.25));
            foreach (MeshVertexHe v in mesh.Vertices)
                grid.AddPoint(v);

            // Larger circumcircles come out first; a face is queued again each time an insertion
            // changes it, so entries are checked against the face as it is when they come out.
            var queue = new PriorityQueue<MeshFaceHe, double>();
            foreach (MeshFaceHe face in mesh.Faces)
                EnqueueIfRefinable(queue, face, options);

            while (mesh.Vertices.Count < options.MaxVerticesCount && queue.TryDequeue(out MeshFaceHe face, out _))
            {
                if (!IsRefinable(face, options, out Circle2d circumcircle) || !CanInsertCircumcentre(shape, mesh, face, circumcircle, options))
                    continue;

                int verticesCount = mesh.Vertices.Count;
                InsertVertex(mesh, grid, circumcircle.Center, Mark.Free, out MeshVertexHe vertex);
                // InsertVertex returns the existing vertex when the centre falls on one.
                if (mesh.Vertices.Count == verticesCount)
                    continue;

                // Splitting and swapping only change faces around the new vertex.
                foreach (MeshFaceHe changed in vertex.GetAllAroundFacesEnumerator())
                    EnqueueIfRefinable(queue, changed, options);
            }
        }

        private static void EnqueueIfRefinable(PriorityQueue<MeshFaceHe, double> queue, MeshFaceHe face, MeshGenerateOptions options)
        {
            if (IsRefinable(face, options, out Circle2d circumcircle))
                queue.Enqueue(face, -circumcircle.Radius);
        }

        private static bool IsRefinable(MeshFaceHe face, MeshGenerateOptions options, out Circle2d circumcircle)
        {
            circumcircle = null;
            if (face.He == null || !face.IsTriangle)
                return false;
            MeshVertexHe[] v = face.GetVertices();
            circumcircle = new Circle2d(v[0].Point, v[1].Point, v[2].Point);
            // A degenerate triangle has no finite circumcircle and is not refined.
            if (double.IsNaN(circumcircle.Radius) || double.IsInfinity(circumcircle.Radius))
                return false;
            return circumcircle.Radius > options.MeshSize
                || (options.MinAngle > 0 && MeshHelper.GetMinAngle(v[0], v[1], v[2]) < options.MinAngle);
        }

        /// <summary>
        /// The centre must be inside the shape and reached by walking the faces from the triangle,
        /// which never leads into a hole. It is refused within half the circumradius of a vertex of
        /// the face that holds it (only possible where the mesh is not Delaunay) and inside the
        /// diametral circle of a kept edge of that face, which also keeps it off such an edge.
        /// </summary>
        private static bool CanInsertCircumcentre(Shape2d shape, MeshHe mesh, MeshFaceHe face, Circle2d circumcircle, MeshGenerateOptions options)
        {
            Point2d centre = circumcircle.Center;
            if (!shape.IsPointInside(centre, options.GeometryDistanceTolerance))
                return false;
            MeshFaceHe containingFace = FindContainingFace2d(mesh, face, centre);
            if (containingFace == null)
                return false;
            foreach (MeshHalfEdge he in containingFace.GetAllHalfEdgeAroundFaceEnumerator())
            {
                if (MeshHelper.Distance(he.Origin, centre) < 0.5 * circumcircle.Radius)
                    return false;
                if (!he.Edge.IsFree)
                {
                    Point2d middle = (Point2d)((he.Origin.Point + he.Destination.Point) * 0.5);
                    if (MeshHelper.Distance(middle, centre) < 0.5 * he.Edge.Length)
                        return false;
                }
            }
            return true;
        }
    }
}
