/*
 * Axis-aligned rectangle stored as Min and Max corner points plus an empty flag. Points arrive one
 * at a time, as arrays, lists or polygons, and every Update overload ends in Update(double,
 * double), where the first point after Reset sets both corners and later points widen them per
 * axis. Scale, Offset and Move then reshape or shift the box in place, with a negative Offset
 * collapsing any axis that would turn inside out to its center. Clone copies the corner objects,
 * while the corner constructor and the Min and Max setters keep the instances they are given.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;


namespace FenneVel
{
    /// <summary>
    /// Class rappresenting a rectangular bounding box
    /// </summary>
    [Serializable]
    [JsonObject]
    public class BoundingBox2d : IEquatable<BoundingBox2d>, ICloneable
    {
        /// <summary>
        /// Corners are Point2d objects held by reference; Offset changes their coordinates in
        /// place.
        /// </summary>
        protected Point2d _min;
        protected Point2d _max;
        protected bool _isEmpty;

        /// <summary>
        /// Gets or sets minimum value
        /// </summary>
        public Point2d Min
        {
            get => _min;
            set => _min = value;
        }

        /// <summary>
        /// Gets or sets maximum value
        /// </summary>
        public Point2d Max
        {
            get => _max;
            set => _max = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Bounding is empty
        /// </summary>
        public bool IsEmpty
        {
            get => _isEmpty;
            set => _isEmpty = value;
        }

        /// <summary>
        /// Width and height, returned as a Point2d.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Point2d Size => (_max - _min);

        /// <summary>
        /// Length of the Min-to-Max diagonal; e.g. (0,0)-(3,4) gives 5.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Diagonal => Math.Sqrt((_max.X - _min.X) * (_max.X - _min.X) + (_max.Y - _min.Y) * (_max.Y - _min.Y));

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingBox2d"/> class
        /// </summary>
        public BoundingBox2d()
        {
            // Starts empty at the origin so the first Update sets both corners.
            Reset();
        }

        /// <summary>
        /// this() resets the box first, so a polygon with no vertices leaves it empty at the
        /// origin.
        /// </summary>
        public BoundingBox2d(Polygon2d poly) : this()
        {
            for (int i = 0; i < poly.Count; i++)
            {
                Update(poly[i]);

            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BoundingBox2d"/> class.
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        protected BoundingBox2d(SerializationInfo info, StreamingContext context)
        {
            // Same keys as GetObjectData writes.
            _min = (Point2d)info.GetValue("Min", typeof(Point2d));
            _max = (Point2d)info.GetValue("Max", typeof(Point2d));
            _isEmpty = info.GetBoolean("IsEmpty");
        }

        public BoundingBox2d(Point2d min, Point2d max, bool isEmpty = false)
        {
            // The given points are stored without copying, so Offset later edits the caller's
            // objects; isEmpty defaults to false since corners are supplied.
            _min = min;
            _max = max;
            _isEmpty = isEmpty;

        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="poly">The poly<see cref="Polygon2d"/></param>
        public void Update(Polygon2d poly)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                Update(poly[i]);
            }
        }

        public void Update(Polygon3d poly)
        {
            for (int i = 0; i < poly.Count; i++)
            {
                // Each 3D vertex goes through the explicit conversion to Point2d before widening
                // the box.
                Update((Point2d)poly[i]);
            }
        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="p">The p<see cref="Point2d"/></param>
        public void Update(Point2d p)
        {
            Update(p.X, p.Y);
        }

        public void Update(Point2d[] p)
        {

            for (int i = 0; i < p.Length; i++)
            {
                Update(p[i].X, p[i].Y);
            }

        }

        public void Update(System.Collections.Generic.IList<Point2d> p)
        {

            for (int i = 0; i < p.Count; i++)
            {
                Update(p[i].X, p[i].Y);
            }

        }

        /// <summary>
        /// The Update
        /// </summary>
        /// <param name="x">The x<see cref="double"/></param>
        /// <param name="y">The y<see cref="double"/></param>
        public void Update(double x, double y)
        {
            if (_isEmpty == true)
            {
                // The first point creates two separate corner objects, so later edits to one do
                // not affect the other.
                _min = new Point2d(x, y);
                _max = new Point2d(x, y);
            }
            else
            {
                // Each axis is checked on its own; e.g. box (0,0)-(2,2) with Update(3, -1) ends as
                // Min (0,-1), Max (3,2).
                if (x < _min.X)
                    _min.MoveTo(x, _min.Y);
                else if (x > _max.X)
                    _max.MoveTo(x, _max.Y);

                if (y < _min.Y)
                    _min.MoveTo(_min.X, y);
                else if (y > _max.Y)
                    _max.MoveTo(_max.X, y);
            }

            _isEmpty = false;
        }

        /// <summary>
        /// The Reset
        /// </summary>
        public void Reset()
        {
            _min = Point2d.Origin;
            _max = Point2d.Origin;
            _isEmpty = true;
        }

        /// <summary>
        /// The Scale
        /// </summary>
        /// <param name="Scale">The Scale<see cref="double"/></param>
        public void Scale(double Scale)
        {
            // Abs keeps width and height non-negative even if the setters left the corners out of
            // order.
            double width = Math.Abs(_max.X - _min.X);
            double height = Math.Abs(_max.Y - _min.Y);

            // Each side moves by half the change, so the center stays fixed: width 4, height 2 and
            // Scale 1.5 give move (1, 0.5) and a 6 by 3 box. Scale 1 changes nothing; Scale 0
            // collapses the box to its center.
            double wscale = width * Scale - width;
            double hscale = height * Scale - height;

            Point2d move = new Point2d(wscale / 2, hscale / 2);

            _max += move;
            _min -= move;
        }

        /// <summary>
        /// Offset bounding box by a positive value or shrink by a negative offset
        /// </summary>
        /// <param name="offeset">The offeset<see cref="double"/></param>
        public void Offset(double offeset)
        {
            //NOTE: Shrinking (negative milling offset) needs special treatment
            if (offeset < 0.0)
            {
                // A side can shrink only to zero: any axis narrower than twice the negative offset
                // collapses to the center coordinate instead of crossing over.
                var sz = Size;
                var cp = 0.5 * (_min + _max);
                if (sz.X < -2.0 * offeset && sz.Y < -2.0 * offeset)
                {
                    _min = cp;
                    // _max gets its own copy of cp so the two corners stay separate objects.
                    _max = new Point2d(cp);
                }
                else if (sz.X < -2.0 * offeset)
                {
                    // E.g. (0,0)-(4,10) with offset -3: width 4 < 6, so X collapses to 2 while Y
                    // shrinks to 3..7.
                    _min.X = cp.X;
                    _min.Y -= offeset;

                    _max.X = cp.X;
                    _max.Y += offeset;
                }
                else if (sz.Y < -2.0 * offeset)
                {
                    _min.X -= offeset;
                    _min.Y = cp.Y;

                    _max.X += offeset;
                    _max.Y = cp.Y;
                }
                else
                {
                    _min.X -= offeset;
                    _min.Y -= offeset;

                    _max.X += offeset;
                    _max.Y += offeset;
                }
            }
            else
            {
                // A zero or positive offset widens every side by that amount; zero leaves the box
                // unchanged.
                _min.X -= offeset;
                _min.Y -= offeset;

                _max.X += offeset;
                _max.Y += offeset;
            }
        }

        /// <summary>
        /// The Move
        /// </summary>
        /// <param name="Pan">The Pan<see cref="Vector2d"/></param>
        public void Move(Vector2d Pan)
        {
            // Both corners shift by the same vector, so the size is unchanged.
            _min += Pan;
            _max += Pan;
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

        public object Clone()
        {
            // Reset from the default constructor runs first and the initializer then overwrites
            // all three fields; the corners are cloned, so edits to the copy do not reach this
            // box.
            return new BoundingBox2d()
            {
                _min = this._min.Clone() as Point2d,
                _max = this._max.Clone() as Point2d,
                _isEmpty = this._isEmpty
            };
        }

        /// <summary>
        /// The IsPointInside
        /// </summary>
        /// <param name="pointToTest">The pointToTest<see cref="Point2d"/></param>
        /// <param name="tolerance">The tolerance<see cref="double"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool IsPointInside(Point2d pointToTest, double tolerance)
        {
            // Bounds are inclusive and widened by tolerance on every side, and a negative
            // tolerance shrinks them; with box (0,0)-(2,2) and tolerance 0.1, (2.05,1) is inside
            // and (2.2,1) is not. The empty flag is not checked.
            if ((pointToTest.X < (_min.X - tolerance)) || (pointToTest.X > (_max.X + tolerance)) ||
                (pointToTest.Y < (_min.Y - tolerance)) || (pointToTest.Y > (_max.Y + tolerance)))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BoundingBox2d);
        }

        public bool Equals(BoundingBox2d other)
        {
            // Same instance is equal at once; otherwise the corners are compared through Point2d's
            // equality and the flags must match.
            if (ReferenceEquals(this, other)) return true;
            return other != null &&
                   System.Collections.Generic.EqualityComparer<Point2d>.Default.Equals(_min, other._min) &&
                   System.Collections.Generic.EqualityComparer<Point2d>.Default.Equals(_max, other._max) &&
                   _isEmpty == other._isEmpty;
        }

        public override int GetHashCode()
        {
            // Same -391 seed and -17 folding as BoundingBox1d, over the corner hashes and the
            // flag.
            int hashCode = 23 * -17;
            hashCode = hashCode * -17 + _min.GetHashCode();
            hashCode = hashCode * -17 + _max.GetHashCode();
            hashCode = hashCode * -17 + _isEmpty.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(BoundingBox2d left, BoundingBox2d right)
        {
            // The default comparer handles null operands before calling Equals(BoundingBox2d).
            return System.Collections.Generic.EqualityComparer<BoundingBox2d>.Default.Equals(left, right);
        }

        public static bool operator !=(BoundingBox2d left, BoundingBox2d right)
        {
            return !(left == right);
        }
    }
}
