/*
 * Mutable 2D point with distances, in-place moves, arithmetic operators and an implicit conversion
 * to Point3d at Z = 0. Equals, the == operator and GetHashCode all compare the exact X and Y, so
 * equal points share a hash and can key dictionaries.
 */
using System;

namespace FenneVel
{
    /// <summary>
    /// Mutable 2D point. Equality is by exact coordinates, so points can key dictionaries.
    /// </summary>
    [Serializable]
    public class Point2d : IPoint2d, IGeometryBase, IEquatable<Point2d>, ICloneable
    {
        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// A new (0, 0) on every read: callers keep it and move it in place.
        /// </summary>
        public static Point2d Origin => new Point2d(0, 0);

        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }
        public Point2d(Point2d point) : this(point.X, point.Y) { }

        /// <summary>
        /// Takes the square root of SquareDistanceTo: from (0, 0) to (3, 4) that is 9 + 16 = 25, so
        /// the distance is 5.
        /// </summary>
        public double DistanceTo(Point2d point) => Math.Sqrt(SquareDistanceTo(point));

        public double SquareDistanceTo(Point2d point) => (point.X - X) * (point.X - X) + (point.Y - Y) * (point.Y - Y);

        /// <summary>
        /// Equals point - this, the vector pointing from this point to the argument.
        /// </summary>
        public Vector2d VectorTo(Point2d point) => point - this;

        /// <summary>
        /// Sets the position outright, while Move adds offsets to it.
        /// </summary>
        public void MoveTo(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// The third component is ignored.
        /// </summary>
        public void Move(double v1, double v2, double v3)
        {
            X += v1;
            Y += v2;
        }
        /// <summary>
        /// Z is passed on but dropped by Move, so only X and Y shift.
        /// </summary>
        public void Move(Vector3d vector) => Move(vector.X, vector.Y, vector.Z);

        public object Clone() => new Point2d(this);

        public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator *(double a, Point2d b) => new Point2d(a * b.X, a * b.Y);
        public static Point2d operator /(Point2d a, double b) => new Point2d(a.X / b, a.Y / b);

        public static implicit operator Point3d(Point2d p) => new Point3d(p.X, p.Y, 0.0);

        /// <summary>
        /// Two nulls are equal; null against a point is not.
        /// </summary>
        public static bool operator ==(Point2d left, Point2d right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(Point2d left, Point2d right) => !(left == right);

        /// <summary>
        /// No tolerance here: (0.1 + 0.2, 0) and (0.3, 0) compare unequal.
        /// </summary>
        public bool Equals(Point2d other) => !(other is null) && X == other.X && Y == other.Y;
        public override bool Equals(object obj) => Equals(obj as Point2d);
        public override int GetHashCode()
        {
            int hashCode = 1861411795;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            return hashCode;
        }
    }
}
