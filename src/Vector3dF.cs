/*
 * Represents a mutable 3D vector with single-precision components, built on the generic base that
 * stores X, Y and Z. Scaling, angle, normalization and parallel tests are built on the dot and
 * cross products. The in-place mutators Unitize and Reverse are paired with static forms that
 * clone first and leave the argument unchanged. Operators forward to these methods, and equality
 * is tolerance-based: two vectors count as equal when their distance is within 0.0001 by default.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.Serialization;

namespace FenneVel
{
    [Serializable]
    [JsonObject]
    public class Vector3dF : Vector3dGeneric<Single>, IGeometryBase, System.Runtime.Serialization.ISerializable, IEquatable<Vector3dF>, ICloneable
    {
        /// <summary>
        /// Each access builds a new vector, so mutating one returned here does not affect later
        /// calls.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3dF XAxis => new Vector3dF(1f, 0, 0);
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3dF YAxis => new Vector3dF(0, 1f, 0);
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3dF ZAxis => new Vector3dF(0, 0, 1f);
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public static Vector3dF Zero => new Vector3dF(0, 0, 0);
        /// <summary>
        /// Exact float comparison: a vector that is only nearly (1, 0, 0) after arithmetic is not
        /// reported as the axis.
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

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override float LengthSquared => _x * _x + _y * _y + _z * _z;
        /// <summary>
        /// Squares and sums in float, then takes the root in double and narrows the result back to
        /// float.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override float Length => (float)Math.Sqrt(LengthSquared);

        public Vector3dF() : base() { }
        public Vector3dF(Single x, Single y, Single z) : base(x, y, z) { }
        /// <summary>
        /// Narrows each double to float, so precision beyond about seven significant digits is
        /// lost.
        /// </summary>
        public Vector3dF(double x, double y, double z) : this((Single)x, (Single)y, (Single)z) { }
        public Vector3dF(Vector3dF v) : this(v._x, v._y, v._z) { }
        public Vector3dF(Point3d p) : this(p.X, p.Y, p.Z) { }
        /// <summary>
        /// Vector from p1 to p2, that is, p2 - p1 component-wise.
        /// </summary>
        public Vector3dF(Point3d p1, Point3d p2) : this(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z) { }

        #region Serilization
        /// <summary>
        /// Deserialization constructor; it reads the same X, Y and Z names that the base
        /// GetObjectData writes.
        /// </summary>
        private Vector3dF(SerializationInfo info, StreamingContext context)
        {
            _x = info.GetSingle("X");
            _y = info.GetSingle("Y");
            _z = info.GetSingle("Z");
        }
        #endregion

        /// <summary>
        /// Places the 2D vector in the XY plane with Z = 0.
        /// </summary>
        public Vector3dF(Vector2d v) : this(v.X, v.Y, 0.0) { }


        public Single DotProduct(Vector3dF vector)
        {
            return this._x * vector._x + this._y * vector.Y + this._z * vector._z;
        }

        /// <summary>
        /// Scales every component by value and returns a new vector; the scalar multiplication
        /// operators route here.
        /// </summary>
        public Vector3dF DotProduct(Single value)
        {
            return new Vector3dF(this._x * value, this._y * value, this._z * value);
        }

        public Vector3dF CrossProduct(Vector3dF vector)
        {
            // The middle component is written as a negated difference, equal to z·x' - x·z'; for
            // example, X axis × Y axis gives (0, 0, 1).
            return new Vector3dF(this._y * vector._z - this._z * vector._y, -(this._x * vector._z - this._z * vector._x), this._x * vector._y - this._y * vector._x);
        }

        public MathNet.Numerics.LinearAlgebra.Matrix<float> OuterProduct(Vector3dF v) //3x3
        {
            // MathNet's Dense builder reads the array in column-major order, so the first three
            // values form column 0 and entry (i, j) is this_i times v_j, the matrix this·vᵀ.
            return MathNet.Numerics.LinearAlgebra.Matrix<float>.Build.Dense(3, 3, new Single[]
                {
                    this._x * v._x, this._y * v._x, this._z * v._x,
                    this._x * v._y, this._y * v._y, this._z * v._y,
                    this._x * v._z, this._y * v._z, this._z * v._z
                });
        }

        public Single AngleTo(Vector3dF vector)
        {
            // atan2 of the cross length and the dot product gives the unsigned angle in radians,
            // from 0 to π, and stays accurate for nearly parallel or opposite vectors where an
            // arccosine loses precision.
            return (Single)Math.Atan2(this.CrossProduct(vector).Length, vector * this);
        }

        /// <summary>
        /// Divides in place by the current length; a zero vector gets 0/0 in every component, which
        /// makes them NaN.
        /// </summary>
        public void Unitize()
        {
            Single length = this.Length;
            this._x /= length;
            this._y /= length;
            this._z /= length;
        }
        public static Vector3dF Unitize(Vector3dF vector)
        {
            // Cloning first keeps the argument unchanged.
            Vector3dF vector3 = (Vector3dF)vector.Clone();
            vector3.Unitize();
            return vector3;
        }

        public void Reverse()
        {
            this._x *= -1;
            this._y *= -1;
            this._z *= -1;
        }
        public static Vector3dF Reverse(Vector3dF vector)
        {
            Vector3dF vector3 = (Vector3dF)vector.Clone();
            vector3.Reverse();
            return vector3;
        }


        public object Clone()
        {
            return new Vector3dF(this);
        }


        public void Move(double v1, double v2, double v3)
        {
            this.Move((Single)v1, (Single)v2, (Single)v3);
        }
        /// <summary>
        /// Narrows the double-precision vector's components before adding them.
        /// </summary>
        public void Move(Vector3d vector)
        {
            this.Move((Single)vector.X, (Single)vector.Y, (Single)vector.Z);
        }
        public void Move(Single v1, Single v2, Single v3)
        {
            this._x += v1;
            this._y += v2;
            this._z += v3;
        }
        public void Move(Vector3dF vector)
        {
            this._x += vector._x;
            this._y += vector._y;
            this._z += vector._z;
        }


        /// <summary>
        /// Compares the raw cross-product length, which grows with both vectors' lengths, against
        /// the tolerance; it is not an angle test.
        /// </summary>
        public bool IsParallelTo(Vector3dF vector, Single tolerance = 0.0001f)
        {
            return this.CrossProduct(vector).Length < tolerance;
        }

        /// <summary>
        /// Same idea with the dot product: the tolerance applies to x·x' + y·y' + z·z' itself, not
        /// to the cosine of the angle.
        /// </summary>
        public bool IsOrthogonalTo(Vector3dF v, Single tolerance = 0.0001f)
        {
            return Math.Abs(this.DotProduct(v)) < tolerance;
        }


        public static Vector3dF operator +(Vector3dF a, Vector3dF b) => new Vector3dF(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3dF operator -(Vector3dF a, Vector3dF b) => new Vector3dF(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3dF operator -(Vector3dF a) => new Vector3dF(-a.X, -a.Y, -a.Z);


        public static Single operator *(Vector3dF a, Vector3dF b) => a.DotProduct(b);

        public static Vector3dF operator *(Vector3dF a, Single b) => a.DotProduct(b);
        public static Vector3dF operator *(Vector3dF a, double b) => a.DotProduct((Single)b);

        public static Vector3dF operator *(Single a, Vector3dF b) => b.DotProduct(a);
        public static Vector3dF operator *(double a, Vector3dF b) => b.DotProduct((Single)a);


        /// <summary>
        /// Multiplies by the reciprocal, so a zero divisor gives infinite or NaN components rather
        /// than an exception.
        /// </summary>
        public static Vector3dF operator /(Vector3dF a, Single b) => a * (1 / b);
        public static Vector3dF operator /(Vector3dF a, double b) => a * (Single)(1 / b);


        /// <summary> Compute cross product </summary>
        /// <param name="a"> 1° vector</param>
        /// <param name="b">2° vector</param>
        public static Vector3dF operator ^(Vector3dF a, Vector3dF b) => a.CrossProduct(b);



        //per default oprt di reference type ==
        public static bool operator ==(Vector3dF left, Vector3dF right)
        {
            // EqualityComparer.Default dispatches to Equals(Vector3dF): two nulls are equal, a
            // null and a vector are not, and otherwise the 0.0001 tolerance applies.
            return EqualityComparer<Vector3dF>.Default.Equals(left, right);
        }

        public static bool operator !=(Vector3dF left, Vector3dF right)
        {
            return !(left == right);
        }

        public bool Equals(Vector3dF other)
        {
            return this.Equals(other, 0.0001f);
        }
        /// <summary>
        /// Compares squared distance with the squared tolerance to avoid a square root: (0, 0, 0)
        /// against (0.00005, 0, 0) gives 2.5e-9 ≤ 1e-8, so they are equal. Because of the
        /// tolerance, this equality is not transitive.
        /// </summary>
        public bool Equals(Vector3dF other, float toll)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other is null)
            {
                return false;
            }

            return (other._x - this._x) * (other._x - this._x) + (other._y - this._y) * (other._y - this._y) + (other._z - this._z) * (other._z - this._z) <= toll * toll;
        }

        public override bool Equals(object obj)
        {
            // A non-Vector3dF argument becomes null through as, so it compares unequal.
            return this.Equals(obj as Vector3dF);
        }
        public override int GetHashCode()
        {
            // Adds a constant to the base hash of the exact components.
            return 624022166 + base.GetHashCode();
        }
    }
}
