/*
 * Abstract base that stores the three components of a vector for any numeric value type T and
 * leaves length and axis tests to derived classes. It also supplies a component hash, binary
 * serialization under the names X, Y and Z, formatted text output, and an implicit conversion to
 * Point3d.
 */
using Galreren.Utilities.Generic;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace FenneVel
{
    [Serializable]
    [JsonObject]
    public abstract class Vector3dGeneric<T> : System.Runtime.Serialization.ISerializable where T : struct, IEquatable<T>, IFormattable, IComparable<T>
    {
        /// <summary>
        /// Protected so that derived classes can change components directly in their arithmetic
        /// without going through the properties.
        /// </summary>
        protected T _x;
        protected T _y;
        protected T _z;

        public T X
        {
            get { return _x; }
            set { _x = value; }
        }
        public T Y
        {
            get { return _y; }
            set { _y = value; }
        }
        public T Z
        {
            get { return _z; }
            set { _z = value; }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract bool IsXAxis { get; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract bool IsYAxis { get; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract bool IsZAxis { get; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract bool IsZero { get; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract T LengthSquared { get; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public abstract T Length { get; }

        public Vector3dGeneric()
        {
            this._x = default;
            this._y = default;
            this._z = default;
        }
        public Vector3dGeneric(T x, T y, T z)
        {
            this._x = x;
            this._y = y;
            this._z = z;
        }

        /// <summary>
        /// Short-circuits to default when every component equals default, so Length is not
        /// evaluated for the zero vector; otherwise it returns the derived Length.
        /// </summary>
        public T Norm()
        {
            if (this._x.Equals(default) && this._y.Equals(default) && this._z.Equals(default)) return default;
            else return this.Length;
        }

        /// <summary>
        /// These names must match the ones that derived deserialization constructors read back.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("X", this._x);
            info.AddValue("Y", this._y);
            info.AddValue("Z", this._z);
        }

        #region ToString

        public override int GetHashCode()
        {
            // Combines the components in X, Y, Z order with wrapping int arithmetic.
            int hash = 23;
            hash = hash * -17 + _x.GetHashCode();
            hash = hash * -17 + _y.GetHashCode();
            hash = hash * -17 + _z.GetHashCode();
            return hash;
        }


        public string PropertiesToString()
        {
            // G5 keeps five significant digits, and the separator comes from the current culture;
            // with a comma separator, (1.23456, 2, 3) prints as "1.2346, 2, 3".
            return String.Format("{0:G5}{3} {1:G5}{3} {2:G5}", _x, _y, _z, CultureInfo.CurrentCulture.TextInfo.ListSeparator);
        }
        public override string ToString() => $"Vector3d: {this.PropertiesToString()}";

        #endregion

        public static implicit operator Point3d(Vector3dGeneric<T> vector)
        {
            // Each component goes through FloatType.ConvertToDouble before the point is built.
            return new Point3d(FloatType.ConvertToDouble(vector._x), FloatType.ConvertToDouble(vector._y), FloatType.ConvertToDouble(vector._z));
        }
    }
}
