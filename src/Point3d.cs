using System;

namespace FenneVel
{
    /// <summary>
    /// Mutable 3D point. Equality is by exact coordinates, so points can key dictionaries.
    /// </summary>
    [Serializable]
    public class Point3d : IPoint3d, IEquatable<Point3d>, ICloneable
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        /// <summary>
        /// A new (0, 0, 0) on every read: callers keep it and write into it.
        /// </summary>
        public static Point3d Origin => new Point3d();

        public Point3d() { }
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public double DistanceTo(Point3d point) => Math.Sqrt(SquareDistanceTo(point));

        public double SquareDistanceTo(Point3d point) => (point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y) + (point.Z - Z) * (point.Z - Z);

        public Vector3d VectorTo(Point3d point) => point - this;

        /// <summary>
        /// True when the point lies within tolerance of the half-line from ray.Start through
        /// ray.End. distance receives the signed position of the point's projection along the
        /// ray, or double.MaxValue for a ray of zero length.
        /// </summary>
        public bool IsOnSemiInfiniteRay(Line3d ray, out double distance, double tolerance)
        {
            Vector3d direction = ray.ToVector();
            double length = direction.Length;
            if (length == 0)
            {
                distance = double.MaxValue;
                return false;
            }
            Vector3d offset = this - ray.Start;
            distance = offset * direction / length;
            if (distance < -tolerance)
                return false;
            return (offset ^ direction).Length / length <= tolerance;
        }

        public void Move(double v1, double v2, double v3)
        {
            X += v1;
            Y += v2;
            Z += v3;
        }

        public object Clone() => new Point3d(this);

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(double a, Point3d b) => new Point3d(a * b.X, a * b.Y, a * b.Z);
        public static Point3d operator *(Point3d a, double b) => b * a;
        public static Point3d operator /(Point3d a, double b) => new Point3d(a.X / b, a.Y / b, a.Z / b);

        public static implicit operator Point2d(Point3d p) => new Point2d(p.X, p.Y);

        public bool Equals(Point3d other) => !(other is null) && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as Point3d);
        public override int GetHashCode()
        {
            int hashCode = -307843816;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            hashCode = hashCode * -1521134295 + Z.GetHashCode();
            return hashCode;
        }

        public override string ToString() => $"Point3d: {X:G5}, {Y:G5}, {Z:G5}";
    }
}
