/*
 * Extension methods for point collections: ordering 2D points by angle around their mean,
 * averaging them, splitting an ordered chain of 3D points into triangles, taking the area-weighted
 * centroid of those triangles, and computing the signed shoelace area of a 2D polygon. MassCenter
 * builds on Triangulate, which removes points from the collection it is given, so both leave the
 * caller's collection changed.
 */
using FenneVel.Meshes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.Collections
{
    public static class CollectionExtension
    {
        /// <summary>
        /// The angle is Atan2(dx, dy), measured from +Y toward +X, so ascending order runs from
        /// just past straight down through left, up and right: clockwise with Y up. The result is a
        /// new list, and an empty input throws from Average.
        /// </summary>
        public static ICollection<Point2d> SortClockwise(this ICollection<Point2d> points)
        {
            var cx = points.Average(p => p.X);
            var cy = points.Average(p => p.Y);
            var newPoints = new List<Point2d>();
            newPoints.AddRange(points.OrderBy(p => Math.Atan2(p.X - cx, p.Y - cy)));
            return newPoints;
        }
        public static Point2d Center(this ICollection<Point2d> points)
        {
            var x = points.Average(p => p.X);
            var y = points.Average(p => p.Y);
            return new Point2d(x, y);
        }
        public static Mesh Triangulate(this ICollection<Point3d> points)
        {
            if (points.Count < 3)
                 return null;

            var mesh = new Mesh();
            do
            {
                var iMin = -1;
                double angleMin = double.MaxValue;
                // Only inner points are tried as the apex, so the first and last points stay to
                // the end; each pass adds one triangle and removes its apex from the passed
                // collection, so four points give two faces and leave two points.
                for (int i = 1; i < points.Count - 1; i++)
                {
                    var A = points.ElementAt(i - 1);
                    var B = points.ElementAt(i);
                    var C = points.ElementAt(i + 1);
                    var vectorLeft = B.VectorTo(A);
                    var vectorRight = B.VectorTo(C);
                    var angle = vectorLeft.AngleTo(vectorRight);
                    if (angle < angleMin)
                    {
                        angleMin = angle;
                        iMin = i;
                    }
                }
                if (iMin > 0)
                {
                    mesh.AddFaceMesh(new[] { points.ElementAt(iMin - 1), points.ElementAt(iMin), points.ElementAt(iMin + 1) });
                    points.Remove(points.ElementAt(iMin));
                }
            }
            while (points.Count >= 3);
            return mesh;
        }
        public static Point3d MassCenter(this ICollection<Point3d> points)
        {
            var mesh = points.Triangulate();
            double totArea = 0;
            double cx = 0;
            double cy = 0;
            double cz = 0;
            foreach (var face in mesh.Faces)
            {
                var area = mesh.FaceArea(face);
                totArea += area;
                cx += (mesh.Vertices[face.A].Point.X + mesh.Vertices[face.B].Point.X + mesh.Vertices[face.C].Point.X) / 3 * area;
                cy += (mesh.Vertices[face.A].Point.Y + mesh.Vertices[face.B].Point.Y + mesh.Vertices[face.C].Point.Y) / 3 * area;
                cz += (mesh.Vertices[face.A].Point.Z + mesh.Vertices[face.B].Point.Z + mesh.Vertices[face.C].Point.Z) / 3 * area;
            }
            // Each face adds its centroid weighted by its area; faces of area 1 and 3 with
            // centroid X of 0 and 4 give cx = (0·1 + 4·3) / 4 = 3.
            cx /= totArea;
            cy /= totArea;
            cz /= totArea;
            return new Point3d(cx, cy, cz);
        }
        public static double Area(this ICollection<Point2d> points)
        {
            var ps = points.ToArray();
            var n = ps.Count();
            var result = 0.0;
            for (int p = 0; p < n; p++)
            {
                var q = p + 1;
                if (q >= n) q = 0;
                // The sum is positive for counterclockwise order with Y up: the square
                // (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0 and an area of 1, and the reverse
                // order gives −1.
                result += ps[p].X * ps[q].Y - ps[p].Y * ps[q].X;

            }
            return result * 0.5;
        }

    }
}
