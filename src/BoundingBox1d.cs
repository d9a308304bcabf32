/*
 * Represents a closed interval on the number line together with an empty flag, and provides set
 * operations on intervals. A box grows through Update, which snaps both ends to the first value
 * when the box is empty; Reset returns it to the empty state. The single-box GetIntersection is
 * the core test: GetUnion and GetDifference call it with minLength 0, so intervals that merely
 * touch count as overlapping. The list form of GetDifference subtracts each interval in turn from
 * every remaining piece, then sorts the pieces by Min. Equality, hashing and serialization all use
 * the same three fields.
 */
using Galreren.Utilities.Extensions;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;


namespace FenneVel
{
    [Serializable]
    [JsonObject]
    public class BoundingBox1d : ISerializable, IEquatable<BoundingBox1d>
    {
        /// <summary>
        /// Update and the two-value constructor keep _min &lt;= _max, but the Min and Max setters
        /// store any value as given.
        /// </summary>
        protected double _min;
        protected double _max;
        /// <summary>
        /// True means no value has been added yet; Update reads it to decide whether to overwrite
        /// both ends or widen them.
        /// </summary>
        protected bool _isEmpty;

        /// <summary>
        /// Gets or sets Min..
        /// </summary>
        public double Min
        {
            get => _min;
            set => _min = value;
        }

        /// <summary>
        /// Gets or sets Max..
        /// </summary>
        public double Max
        {
            get => _max;
            set => _max = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether IsEmpty..
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set => _isEmpty = value;
        }
        /// <summary>
        /// An empty box reports 0 here, because Reset sets both ends to 0.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Size => (_max - _min);

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingBox1d"/> class.
        /// </summary>
        public BoundingBox1d()
        {
            // Starts empty at 0..0, so the first Update sets both ends.
            Reset();
        }

        public BoundingBox1d(double a, double b)
        {
            // Argument order does not matter: (5, 2) gives Min 2 and Max 5; the box is non-empty
            // even when a equals b, with size 0.
            this._min = Math.Min(a, b);
            this._max = Math.Max(a, b);
            this._isEmpty = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingBox1d"/> class.
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        protected BoundingBox1d(SerializationInfo info, StreamingContext context)
        {
            // Keys must match those written by GetObjectData.
            _min = info.GetDouble("Min");
            _max = info.GetDouble("Max");
            _isEmpty = info.GetBoolean("IsEmpty");
        }

        public double Center()
        {
            // Midpoint, e.g. Min 2 and Max 6 give 2 + 0.5 * 4 = 4.
            return _min + 0.5*(Size);
        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="x">The x<see cref="double"/></param>
        public void Update(double x)
        {
            if (_isEmpty == true)
            {
                _min = x;
                _max = x;
            }
            else
            {
                // One else-if is enough because, with Min <= Max, a value cannot be both below Min
                // and above Max; values already inside change nothing. E.g. [1,4] then Update(6)
                // gives [1,6].
                if (x < _min)
                    _min = x;
                else if (x > _max)
                    _max = x;
            }

            // Cleared after either branch so the next call widens the box instead of replacing it.
            _isEmpty = false;
        }

        /// <summary>
        /// The Reset
        /// </summary>
        public void Reset()
        {
            _min = 0.0;
            _max = 0.0;
            _isEmpty = true;
        }

        /// <summary>
        /// The GetObjectData
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Min", _min);
            info.AddValue("Max", _max);
            info.AddValue("IsEmpty", _isEmpty);
        }


        public static List<BoundingBox1d> GetUnion(BoundingBox1d a, BoundingBox1d b)
        {
            var raw = new List<BoundingBox1d>();
            raw.Add(a);
            raw.Add(b);
            // Touching intervals such as [0,2] and [2,5] overlap with length 0 and are merged into
            // [0,5].
            var inter = GetIntersection(a, b, 0.0);
            if (inter == null)
            {
                // Disjoint inputs come back as the same two instances, not copies, in the order a,
                // b.
                return raw;
            }
            else
            {
                var localList = new List<BoundingBox1d>();
                var obj = new BoundingBox1d();
                var min = Math.Min(a.Min, b.Min);
                var max = Math.Max(a.Max, b.Max); ;
                // Two Updates on a fresh empty box give exactly [min, max]; e.g. [0,3] and [1,5]
                // give [0,5].
                obj.Update(min);
                obj.Update(max);
                localList.Add(obj);
                return localList;
            }
        }

        public static List<BoundingBox1d> GetDifference(BoundingBox1d a, BoundingBox1d b, double minLength)
        {
            var list = new List<BoundingBox1d>();
            var inter = GetIntersection(a, b, 0.0);
            // Without overlap, a itself is returned in a one-item list.
            if (inter != null)
            {
                List<BoundingBox1d> localList = null;
                // The right remainder [b.Max, a.Max] is kept only if it is at least minLength
                // long; e.g. a = [0,10], b = [3,5], minLength 1: 5 <= 9, so [5,10] is added.
                if (b.Max <= (a.Max - minLength))
                {
                    if (localList == null) localList = new List<BoundingBox1d>();
                    var obj = new BoundingBox1d();
                    obj.Update(b.Max);
                    obj.Update(a.Max);
                    localList.Add(obj);
                }

                // Same rule for the left remainder [a.Min, b.Min]; in the example 3 >= 1 adds
                // [0,3], after the right piece, and Update puts its ends in order.
                if ((b.Min) >= a.Min + minLength)
                {
                    if (localList == null) localList = new List<BoundingBox1d>();
                    var obj = new BoundingBox1d();
                    obj.Update(b.Min);
                    obj.Update(a.Min);
                    localList.Add(obj);
                }

                // Null, not an empty list, when b covers a apart from remainders shorter than
                // minLength; the list overload skips such nulls.
                return localList;
            }

            list.Add(a);
            return list;
        }

        public static List<BoundingBox1d> GetDifference(List<BoundingBox1d> minuend,
            List<BoundingBox1d> subtrahend, double minLength)
        {
            List<BoundingBox1d> tmp;
            // After pass j the pieces exclude subtrahend[0] through subtrahend[j].
            var list = minuend;
            for (var j = 0; j < subtrahend.Count; j++)
            {
                // Pieces from the previous pass are read from tmp while list collects this pass's
                // output.
                tmp = new List<BoundingBox1d>(list);
                list = new List<BoundingBox1d>();
                for (var i = 0; i < tmp.Count; i++)
                {
                    var diff = GetDifference(tmp[i], subtrahend[j], minLength);
                    if (diff != null)
                        list.AddRange(diff);
                }
            }

            // Pieces are produced right remainder first, so they are sorted by Min here; an empty
            // subtrahend still yields a new sorted list of the minuend's boxes.
            list = list.OrderBy(ep => ep.Min).ToList();

            return list;
        }

        /// <summary>
        /// Intersects every box of a with every box of b; results are not merged, follow the order
        /// of a then b, and the result is null when no pair overlaps.
        /// </summary>
        public static List<BoundingBox1d> GetIntersection(List<BoundingBox1d> a, List<BoundingBox1d> b, double minLength)
        {
            List<BoundingBox1d> list = null;
            for (var i = 0; i < a.Count; i++)
            {
                var boxA = a[i];
                for (var j = 0; j < b.Count; j++)
                {
                    var boxB = b[j];
                    var inter = GetIntersection(boxA, boxB, minLength);
                    if (inter != null)
                    {
                        if (list == null)
                        {
                            list = new List<BoundingBox1d>();
                        }

                        list.Add(inter);
                    }
                }
            }

            return list;
        }

        public static BoundingBox1d GetIntersection(BoundingBox1d a, BoundingBox1d b, double minLength)
        {
            // The overlap runs from the larger Min to the smaller Max; [0,5] and [3,8] give [3,5].
            // The IsEmpty flags are not read.
            var min = Math.Max(a.Min, b.Min);
            var max = Math.Min(a.Max, b.Max);
            // The overlap must be at least minLength long: [3,5] has length 2, so minLength 3
            // returns null.
            if (max - minLength >= min)
            {
                var obj = new BoundingBox1d();
                obj.Update(min);
                obj.Update(max);
                return obj;
            }

            return null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BoundingBox1d);
        }

        public bool Equals(BoundingBox1d other)
        {
            // Exact double comparison of both ends plus the flag.
            return other != null &&
                   _min == other._min &&
                   _max == other._max &&
                   _isEmpty == other._isEmpty;
        }

        public override int GetHashCode()
        {
            // Seeded with -391, then each field's hash is folded in by multiplying by -17; it uses
            // the same fields as Equals, so equal boxes hash alike.
            int hashCode = 23 * -17;
            hashCode = hashCode * -17 + _min.GetHashCode();
            hashCode = hashCode * -17 + _max.GetHashCode();
            hashCode = hashCode * -17 + _isEmpty.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(BoundingBox1d left, BoundingBox1d right)
        {
            // The default comparer treats two nulls as equal and a single null as unequal before
            // calling Equals(BoundingBox1d).
            return EqualityComparer<BoundingBox1d>.Default.Equals(left, right);
        }

        public static bool operator !=(BoundingBox1d left, BoundingBox1d right)
        {
            return !(left == right);
        }
    }
}
