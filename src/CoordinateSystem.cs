using System;

namespace FenneVel
{
    /// <summary>
    /// Local frame with origin Origin and axes V1, V2, V3. Local coordinates (x, y, z) stand for
    /// the global point Origin + x * V1 + y * V2 + z * V3; for unit orthogonal axes they are the
    /// projections of the offset from Origin on the axes.
    /// </summary>
    public class CoordinateSystem
    {
        /// <summary>
        /// The global frame (origin 0, axes X, Y, Z), a new instance on every read.
        /// </summary>
        public static CoordinateSystem Global => new CoordinateSystem
        {
            Origin = Point3d.Origin,
            V1 = Vector3d.XAxis,
            V2 = Vector3d.YAxis,
            V3 = Vector3d.ZAxis
        };

        public Point3d Origin { get; set; }

        public Vector3d V1 { get; set; }

        public Vector3d V2 { get; set; }

        public Vector3d V3 { get; set; }

        /// <summary>
        /// Global -> local coordinates of point (the inverse of ToGlobal, by Cramer's rule, so the
        /// axes need not be orthonormal, only independent).
        /// </summary>
        public Point3d ToLocal(Point3d point)
        {
            Vector3d d = point - Origin;
            double det = V1 * (V2 ^ V3);
            return new Point3d(d * (V2 ^ V3) / det, d * (V3 ^ V1) / det, d * (V1 ^ V2) / det);
        }

        /// <summary>
        /// Local -> global coordinates of point.
        /// </summary>
        public Point3d ToGlobal(Point3d point)
        {
            return Origin + V1 * point.X + V2 * point.Y + V3 * point.Z;
        }

        public Line3d ToLocal(Line3d line)
        {
            return new Line3d(ToLocal(line.Start), ToLocal(line.End));
        }
    }
}
