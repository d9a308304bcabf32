using System;

namespace FenneVel
{
    /// <summary>
    /// Mutable 2D vector.
    /// </summary>
    [Serializable]
    public class Vector2d
    {
        public double X { get; private set; }
        public double Y { get; private set; }

        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);

        public double LengthSquared => X * X + Y * Y;

        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }
        public Vector2d(Vector2d vector) : this(vector.X, vector.Y) { }
        /// <summary>
        /// Projection on the XY plane: Z is dropped.
        /// </summary>
        public Vector2d(Vector3d vector) : this(vector.X, vector.Y) { }

        /// <summary>
        /// A zero vector stays zero.
        /// </summary>
        public void Unitize()
        {
            double length = Math.Sqrt(LengthSquared);
            if (length == 0)
                return;
            X /= length;
            Y /= length;
        }

        /// <summary>
        /// Rotates counter-clockwise by angle in radians.
        /// </summary>
        public void Rotate(double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            (X, Y) = (X * cos - Y * sin, X * sin + Y * cos);
        }

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        /// <summary> Dot product </summary>
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public static Vector2d operator *(Vector2d a, double b) => new Vector2d(a.X * b, a.Y * b);
        public static Vector2d operator *(double a, Vector2d b) => b * a;
        public static Vector2d operator /(Vector2d a, double b) => new Vector2d(a.X / b, a.Y / b);
        /// <summary> Signed 2D cross product, positive when b turns counter-clockwise from a </summary>
        public static double operator ^(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;

        public static implicit operator Vector3d(Vector2d v) => new Vector3d(v);
        public static implicit operator Point2d(Vector2d v) => new Point2d(v.X, v.Y);
    }
}
