using System;

namespace FenneVel
{
    /// <summary>
    /// 2D segment from Start to End. The points passed to the constructor are kept, not copied,
    /// so a point moved in place moves the segment too. Equals compares the two ends by value
    /// (Start with Start, End with End); == stays reference equality.
    /// </summary>
    public class Line2d
    {
        public Line2d(Point2d start, Point2d end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Copy with its own point instances, so the copy can be moved without touching the original.
        /// </summary>
        public Line2d(Line2d line) : this(new Point2d(line.Start), new Point2d(line.End)) { }

        public Point2d Start { get; private set; }

        public Point2d End { get; private set; }

        public double Length => Start.DistanceTo(End);

        /// <summary>
        /// Rotates the segment about center by angle (radians, counter-clockwise). The ends are
        /// replaced by new points, so points shared with other objects stay where they are.
        /// </summary>
        public void Rotate(Point2d center, double angle)
        {
            Start = RotatePoint(Start, center, angle);
            End = RotatePoint(End, center, angle);
        }

        /// <summary>
        /// True if point is within tolerance (a distance) of the segment.
        /// </summary>
        public bool IsPointOnLine(Point2d point, double tolerance)
        {
            return ClosestPoint(point).DistanceTo(point) <= tolerance;
        }

        /// <summary>
        /// Returns the projection (foot of the perpendicular) of point on the infinite line
        /// through the segment; for a zero-length segment, a copy of Start.
        /// </summary>
        public Point2d PointDistanceTo(Point2d point)
        {
            return PointAt(Parameter(point));
        }

        /// <summary>
        /// True if the two segments meet within tolerance; intersection receives the meeting point.
        /// For parallel segments that touch or overlap, it is the first end of one lying on the
        /// other.
        /// </summary>
        public bool GetIntersection(Line2d other, out Point2d intersection, double tolerance)
        {
            if (TryGetIntersectionWithParameters(Start, ToVector(), other.Start, other.ToVector(),
                                                 out Point2d p, out double t1, out double t2))
            {
                double eps1 = Length > 0 ? tolerance / Length : 0;
                double eps2 = other.Length > 0 ? tolerance / other.Length : 0;
                if (t1 >= -eps1 && t1 <= 1 + eps1 && t2 >= -eps2 && t2 <= 1 + eps2)
                {
                    intersection = p;
                    return true;
                }
            }
            else
            {
                foreach (Point2d end in new[] { other.Start, other.End })
                {
                    if (IsPointOnLine(end, tolerance))
                    {
                        intersection = new Point2d(end);
                        return true;
                    }
                }
                foreach (Point2d end in new[] { Start, End })
                {
                    if (other.IsPointOnLine(end, tolerance))
                    {
                        intersection = new Point2d(end);
                        return true;
                    }
                }
            }

            intersection = null;
            return false;
        }

        public Vector2d ToVector()
        {
            return End - Start;
        }

        /// <summary>
        /// Distance of point from the segment, positive on the left of Start->End (the inner
        /// side of a counter-clockwise loop) and negative on the right; 0 within tolerance of the
        /// infinite line.
        /// </summary>
        public double OrientedDistFromSegment2D(Point2d point, double tolerance)
        {
            double length = Length;
            if (length <= tolerance)
                return point.DistanceTo(Start);

            double side = (ToVector() ^ (point - Start)) / length;
            if (Math.Abs(side) <= tolerance)
                return 0.0;

            double distance = ClosestPoint(point).DistanceTo(point);
            return side > 0 ? distance : -distance;
        }

        /// <summary>
        /// True if a and b are parallel and face each other: both ends of b are at the same
        /// distance from the line of a within tolerance, and the projection of b on a overlaps a
        /// for more than a point. distance receives the mean separation of b from the line of a.
        /// </summary>
        public static bool AreOffset(Line2d a, Line2d b, out double distance, double tolerance)
        {
            distance = double.MaxValue;
            double length = a.Length;
            if (length == 0.0 || b.Length == 0.0)
                return false;

            Vector2d u = a.ToVector() / length;
            double ds = u ^ (b.Start - a.Start);
            double de = u ^ (b.End - a.Start);
            if (Math.Abs(ds - de) > tolerance)
                return false;

            double ts = u * (b.Start - a.Start);
            double te = u * (b.End - a.Start);
            double overlap = Math.Min(length, Math.Max(ts, te)) - Math.Max(0.0, Math.Min(ts, te));
            if (overlap <= 0.0)
                return false;

            distance = Math.Abs(ds + de) / 2.0;
            return true;
        }

        /// <summary>
        /// Intersects the lines p1 + t1 * d1 and p2 + t2 * d2; false (with no point) when they are
        /// parallel.
        /// </summary>
        public static bool TryGetIntersectionWithParameters(Point2d p1, Vector2d d1, Point2d p2, Vector2d d2, out Point2d intersection, out double t1, out double t2)
        {
            double cross = d1 ^ d2;
            // Parallel when the sine of the angle between the directions is below 1e-12.
            if (Math.Abs(cross) <= 1e-12 * Math.Sqrt(d1.LengthSquared * d2.LengthSquared))
            {
                intersection = null;
                t1 = double.NaN;
                t2 = double.NaN;
                return false;
            }

            Vector2d w = p2 - p1;
            t1 = (w ^ d2) / cross;
            t2 = (w ^ d1) / cross;
            intersection = p1 + d1 * t1;
            return true;
        }

        public override bool Equals(object obj)
        {
            Line2d other = obj as Line2d;
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(Start, other.Start) && Equals(End, other.End);
        }

        public override int GetHashCode()
        {
            int hashCode = 23 * -17;
            hashCode = hashCode * -17 + (Start is null ? 0 : Start.GetHashCode());
            hashCode = hashCode * -17 + (End is null ? 0 : End.GetHashCode());
            return hashCode;
        }

        /// <summary>
        /// Position of the projection of point along Start->End (0 at Start, 1 at End).
        /// </summary>
        private double Parameter(Point2d point)
        {
            Vector2d d = ToVector();
            double lengthSquared = d.LengthSquared;
            if (lengthSquared == 0.0) return 0.0;
            return (d * (point - Start)) / lengthSquared;
        }

        private Point2d PointAt(double t)
        {
            return Start + ToVector() * t;
        }

        private Point2d ClosestPoint(Point2d point)
        {
            return PointAt(Math.Max(0.0, Math.Min(1.0, Parameter(point))));
        }

        private static Point2d RotatePoint(Point2d point, Point2d center, double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double dx = point.X - center.X, dy = point.Y - center.Y;
            return new Point2d(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
        }
    }
}
