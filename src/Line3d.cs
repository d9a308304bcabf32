using System;

namespace FenneVel
{
    /// <summary>
    /// 3D segment from Start to End (also used as a semi-infinite ray from Start through End).
    /// The points passed to the constructor are kept, not copied.
    /// </summary>
    public class Line3d
    {
        public Line3d(Point3d start, Point3d end)
        {
            Start = start;
            End = end;
        }

        public Point3d Start { get; }

        public Point3d End { get; }

        public double Length => Start.DistanceTo(End);

        /// <summary>
        /// True if point is within tolerance (a distance) of the segment.
        /// </summary>
        public bool IsPointOnLine(Point3d point, double tolerance)
        {
            Vector3d d = ToVector();
            double lengthSquared = d.LengthSquared;
            double t = lengthSquared == 0.0 ? 0.0 : (d * (point - Start)) / lengthSquared;
            t = Math.Max(0.0, Math.Min(1.0, t));
            return (Start + d * t).DistanceTo(point) <= tolerance;
        }

        public Vector3d ToVector()
        {
            return End - Start;
        }
    }
}
