using System;

namespace FenneVel
{
    /// <summary>
    /// Plane through P1 spanned by V1 and V2 (which need not be unit or orthogonal).
    /// </summary>
    public class Plane
    {
        /// <summary>
        /// The XY plane through the origin.
        /// </summary>
        public Plane() : this(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis) { }

        public Plane(Point3d origin, Vector3d v1, Vector3d v2)
        {
            P1 = origin;
            V1 = v1;
            V2 = v2;
        }

        public Point3d P1 { get; }

        public Vector3d V1 { get; }

        public Vector3d V2 { get; }

        /// <summary>
        /// True if the distance of point from the plane is within tolerance.
        /// </summary>
        public bool IsPointOnPlane(Point3d point, double tolerance)
        {
            return Math.Abs((point - P1) * Normal()) <= tolerance;
        }

        /// <summary>
        /// Orthogonal projection of point onto the plane.
        /// </summary>
        public Point3d Project(Point3d point)
        {
            Vector3d n = Normal();
            return point + n * -((point - P1) * n);
        }

        /// <summary>
        /// Moller-Trumbore test of the line through rayStart and rayEnd against the triangle a, b, c.
        /// True when the line crosses the triangle (edges included); u and v are the barycentric
        /// coordinates of the hit along b - a and c - a, t its parameter along rayStart->rayEnd
        /// (0 at rayStart, 1 at rayEnd, negative behind the start), intersection the hit point.
        /// False, with t = NaN and no point, when the line misses or is parallel to the triangle.
        /// </summary>
        public static bool GetIntersectionTriangleWihtRay(in Point3d a, in Point3d b, in Point3d c, Point3d rayStart, Point3d rayEnd, out double u, out double v, out double t, out Point3d intersection)
        {
            const double epsilon = 1e-12;
            u = double.NaN;
            v = double.NaN;
            t = double.NaN;
            intersection = null;

            Vector3d dir = rayEnd - rayStart;
            Vector3d edge1 = b - a;
            Vector3d edge2 = c - a;
            Vector3d h = dir ^ edge2;
            double det = edge1 * h;
            // A determinant near zero means the line is parallel to the triangle's plane.
            if (Math.Abs(det) <= epsilon * dir.Length * edge1.Length * edge2.Length)
                return false;

            double f = 1.0 / det;
            Vector3d s = rayStart - a;
            double uu = f * (s * h);
            if (uu < -epsilon || uu > 1.0 + epsilon)
                return false;

            Vector3d q = s ^ edge1;
            double vv = f * (dir * q);
            if (vv < -epsilon || uu + vv > 1.0 + epsilon)
                return false;

            u = uu;
            v = vv;
            t = f * (edge2 * q);
            intersection = rayStart + dir * t;
            return true;
        }

        private Vector3d Normal()
        {
            Vector3d n = V1 ^ V2;
            n.Unitize();
            return n;
        }
    }
}
