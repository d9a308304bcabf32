/*
 * Double-precision 3D vector with dot (*), cross (^) and scalar operators, angle measurement,
 * in-place and copying normalization, and binary-serialization support. Components are held in the
 * base fields _x, _y and _z, which the members here read directly. The axis and zero properties
 * compare components exactly, while Equals and == accept vectors up to 0.0001 apart, so the two
 * kinds of test can disagree for nearly equal vectors. Derived properties carry both JSON ignore
 * attributes, so neither Newtonsoft.Json nor System.Text.Json writes them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FenneVel
{
    /// <summary>
    /// Double-precision 3D vector, the twin of <see cref="Vector3dF"/>. Its Equals is tolerance
    /// based, so two vectors that compare equal may still hash differently.
    /// </summary>
    [Serializable]
    [JsonObject]
    public class Vector3d : Vector3dGeneric<double>, System.Runtime.Serialization.ISerializable, IEquatable<Vector3d>, ICloneable
    {
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        /// <summary>
        /// Exact comparison: (1, 1e-5, 0) is not IsXAxis even though it == XAxis under the
        /// tolerance of Equals.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override bool IsXAxis => _x == 1 && _y == 0 && _z == 0;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override bool IsYAxis => _x == 0 && _y == 1 && _z == 0;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override bool IsZAxis => _x == 0 && _y == 0 && _z == 1;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override bool IsZero => _x == 0 && _y == 0 && _z == 0;

        /// <summary>
        /// Sum of squares without the square root; Length takes the root of this value.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override double LengthSquared => _x * _x + _y * _y + _z * _z;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override double Length => Math.Sqrt(LengthSquared);

        public Vector3d() : base() { }
        public Vector3d(double x, double y, double z) : base(x, y, z) { }
        public Vector3d(Vector3d v) : this(v._x, v._y, v._z) { }
        public Vector3d(Vector2d v) : this(v.X, v.Y, 0.0) { }
        /// <summary>
        /// Vector from p1 to p2, e.g. p1 (1, 1, 0) and p2 (4, 5, 0) give (3, 4, 0).
        /// </summary>
        public Vector3d(Point3d p1, Point3d p2) : this(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z) { }

        #region Serilization
        /// <summary>
        /// Binary-serialization constructor; it reads the components stored under the names X, Y
        /// and Z.
        /// </summary>
        private Vector3d(SerializationInfo info, StreamingContext context)
        {
            _x = info.GetDouble("X");
            _y = info.GetDouble("Y");
            _z = info.GetDouble("Z");
        }
        #endregion

        public Vector3d CrossProduct(Vector3d vector)
        {
            return new Vector3d(this._y * vector._z - this._z * vector._y, this._z * vector._x - this._x * vector._z, this._x * vector._y - this._y * vector._x);
        }

        /// <summary>
        /// Unsigned angle in radians, from 0 to pi.
        /// </summary>
        public double AngleTo(Vector3d vector)
        {
            // The cross length and the dot product are the sine and cosine of the angle, each
            // scaled by both lengths, so atan2 returns the angle in 0..pi whatever the lengths;
            // for X and Y it is atan2(1, 0) = pi/2.
            return Math.Atan2(this.CrossProduct(vector).Length, vector * this);
        }

        public void Unitize()
        {
            // A zero vector gives 0 / 0 here, so its components become NaN.
            double length = this.Length;
            this._x /= length;
            this._y /= length;
            this._z /= length;
        }
        public static Vector3d Unitize(Vector3d vector)
        {
            // Cloned first, so the argument keeps its length: Unitize((3, 4, 0)) returns (0.6,
            // 0.8, 0) and the input stays at length 5.
            Vector3d vector3 = (Vector3d)vector.Clone();
            vector3.Unitize();
            return vector3;
        }

        public object Clone()
        {
            return new Vector3d(this);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a._x + b._x, a._y + b._y, a._z + b._z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a._x, -a._y, -a._z);

        public static double operator *(Vector3d a, Vector3d b) => a._x * b._x + a._y * b._y + a._z * b._z;
        public static Vector3d operator *(Vector3d a, double b) => new Vector3d(a._x * b, a._y * b, a._z * b);
        /// <summary>
        /// Multiplies by the reciprocal, so dividing by 0 gives infinite or NaN components rather
        /// than an exception.
        /// </summary>
        public static Vector3d operator /(Vector3d a, double b) => a * (1 / b);

        /// <summary> Compute cross product </summary>
        public static Vector3d operator ^(Vector3d a, Vector3d b) => a.CrossProduct(b);

        public static bool operator ==(Vector3d left, Vector3d right)
        {
            // EqualityComparer handles null operands and falls through to Equals(Vector3d), so ==
            // uses the 0.0001 tolerance rather than identity.
            return EqualityComparer<Vector3d>.Default.Equals(left, right);
        }

        public static bool operator !=(Vector3d left, Vector3d right)
        {
            return !(left == right);
        }

        public bool Equals(Vector3d other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other is null)
                return false;

            // Vectors up to 0.0001 apart are equal.
            return (other._x - this._x) * (other._x - this._x) + (other._y - this._y) * (other._y - this._y) + (other._z - this._z) * (other._z - this._z) <= 0.0001 * 0.0001;
        }

        public override bool Equals(object obj)
        {
            // Any obj that is not a Vector3d becomes null through as, and the typed Equals then
            // returns false.
            return this.Equals(obj as Vector3d);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
