using System;
using System.Collections.Generic;
using System.Linq;


using System.Runtime.Serialization;
using Galreren.Utilities.Maths;
using Newtonsoft.Json;
using Galreren.Utilities.Extensions;

namespace FenneVel
{
    /// <summary>
    /// Defines the <see cref="Circle2d" />
    /// </summary>
    [Serializable]
    [JsonObject]
    public class Circle2d : IGeometryBase, ISerializable, ICloneable, IEquatable<Circle2d>
    {
        /// <summary>
        /// Defines the _center
        /// </summary>
        protected Point2d _center;

        /// <summary>
        /// Defines the _r
        /// </summary>
        protected double _r;


        /// <summary>
        /// Gets or sets the Center
        /// </summary>
        public Point2d Center
        {
            get => _center;
            set => this._center = value;
        }

        /// <summary>
        /// Gets or sets the Radius
        /// </summary>
        public double Radius
        {
            get => _r;
            set => this._r = value;
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Plane Plane
        {
            get
            {
                // Always the XY plane through the origin, built anew on each access and
                // independent of Center. 3D point tests first require the point to lie in this
                // plane.
                return new Plane(Point2d.Origin, Vector2d.XAxis, Vector2d.YAxis);
            }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Diameter
        {
            get
            {
                return 2 * Radius;
            }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Perimeter
        {
            get
            {
                return 2 * Math.PI * _r;
            }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Area
        {
            get
            {
                return Math.PI * _r * _r;
            }
        }


        #region CTOR 

        /// <summary>
        /// Initializes a new instance of the <see cref="Circle2d"/> class.
        /// </summary>
        public Circle2d()
        {
            _center = Point2d.Origin;
            _r = 0.0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Circle2d"/> class.
        /// </summary>
        /// <param name="Center">The Center<see cref="Point2d"/></param>
        /// <param name="Radius">The Radius<see cref="double"/></param>
        public Circle2d(Point2d Center, double Radius)
        {
            _center = Center;
            _r = Radius;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Circle2d"/> class.
        /// </summary>
        /// <param name="a1">The a1<see cref="Point2d"/></param>
        /// <param name="a2">The a2<see cref="Point2d"/></param>
        /// <param name="a3">The a3<see cref="Point2d"/></param>
        public Circle2d(Point2d a1, Point2d a2, Point2d a3)
        {
            // Create two vectors from the three points
            var b = a2 - a1;
            var c = a3 - a1;

            // Compute dot product
            var b2 = b * b;
            var c2 = c * c;
            var d = b * c;

            // Precompute some values
            var kcb2 = 1.0 / (b2 * c2 - d * d);
            // If the three points are collinear, or two of them coincide, b2 * c2 - d * d is zero
            // and kcb2 is infinite. Center and radius then come out non-finite instead of
            // throwing.
            var kb = c2 * (b2 - d) * kcb2;
            var kc = b2 * (c2 - d) * kcb2;

            // Compute coefficients for each vector
            Point2d p = 0.5 * (kb * b + kc * c);
            // p is the offset from a1 to the point equidistant from all three points. Example: a1
            // (0,0), a2 (2,0), a3 (0,2) gives b2 = c2 = 4, d = 0, kb = kc = 1, p = (1,1), center
            // (1,1), radius √2.
            _center = a1 + p;
            // The radius is the length of p, the distance from a1 to the center, which equals the
            // distance to a2 and to a3.
            _r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Circle2d"/> class.
        /// </summary>
        /// <param name="circle">The circle<see cref="Circle2d"/></param>
        public Circle2d(Circle2d circle) : this(new Point2d(circle.Center), circle.Radius)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Circle2d"/> class.
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        private Circle2d(SerializationInfo info, StreamingContext context)
        {
            // The keys "Center" and "R" must match those written in GetObjectData.
            _center = (Point2d)info.GetValue("Center", typeof(Point2d));
            _r = info.GetDouble("R");
        }
        #endregion

        public Vector3d GetNormalVector()
        {
            return Vector3d.ZAxis;
        }

        public bool IsPointOnCircle(Point3d point, double tolerance = 0.0001)
        {
            if (Plane.IsPointOnPlane(point, tolerance))
            {
                // Only X and Y enter the distance; Z matters only through the plane test above.
                var distanceDCenter = Math.Sqrt((point.X - Center.X) * (point.X - Center.X) + (point.Y - Center.Y) * (point.Y - Center.Y));

                double distCenter2Sqr = ErrorPropagation.ProductSquareTolerance(distanceDCenter, Radius, tolerance, tolerance, 0.0);
                var distCenter = Math.Sqrt(distCenter2Sqr);
                if (Math.Abs(distanceDCenter - Radius) < distCenter)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        public bool IsPointInside(Point2d point, double tolerance = 0.0001)
        {

            // Comparing squared distances avoids a square root. Points up to tolerance outside the
            // rim count as inside.
            if (point.SquareDistanceTo(this.Center) < (Radius + tolerance) * (Radius + tolerance))
            {
                return true;

            }

            return false;
        }

        public bool IsPointInside(Point3d point, double tolerance = 0.0001)
        {
            if (Plane.IsPointOnPlane(point, tolerance))
            {
                // Tolerance applies only at the rim; the interior test below is strict.
                if (IsPointOnCircleNotPlanarCheck(point, tolerance))
                {
                    return true;
                }
                else if (point.DistanceTo(this.Center) < this.Radius)
                {
                    return true;
                }

                return false;
            }
            else
            {
                return false;
            }

        }

        private bool IsPointOnCircleNotPlanarCheck(Point3d point, double tolerance = 0.0001)
        {
            var distanceDCenter = Math.Sqrt((point.X - Center.X) * (point.X - Center.X) + (point.Y - Center.Y) * (point.Y - Center.Y));

            double distCenter2Sqr = ErrorPropagation.ProductSquareTolerance(distanceDCenter, Radius, tolerance, tolerance, 0.0);
            var distCenter = Math.Sqrt(distCenter2Sqr);
            if (Math.Abs(distanceDCenter - Radius) < distCenter)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Testing only the endpoints is enough because a disc is convex: if both ends are inside,
        /// so is every point between them.
        /// </summary>
        public bool IsLineInside(Line3d line, double tolerance = 0.0001)
        {
            if (IsPointInside(line.Start, tolerance) && (IsPointInside(line.End, tolerance)))
            {
                return true;
            }

            return false; ;
        }

        public Polygon2d ConvertToPolygon(int numberOfEdges = 32)
        {
            return new Polygon2d(Diameter, numberOfEdges, Center);
        }

        public Polygon2d MakeRegularPolygon(in double sizeEdge, in bool forceEvenEdges = false)
        {

            int numPoints = 0;
            if (sizeEdge > 0)
            {
                // Truncates toward zero, with a floor of 8. Example: radius 10 and sizeEdge 5 give
                // a perimeter of about 62.83, so 12 edges. A sizeEdge of 0 or a radius of 0 gives
                // 8. With forceEvenEdges, 9 becomes 10.
                numPoints = (int)(Perimeter / sizeEdge);
            }
            numPoints = Math.Max(numPoints, 8);
            if (forceEvenEdges && numPoints.IsOdd()) numPoints++;
            return ConvertToPolygon(numPoints);

        }

        #region Equals

        /// <summary>
        /// The Equals
        /// </summary>
        /// <param name="obj">The obj<see cref="object"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as Circle2d);
        }

        /// <summary>
        /// Uses the fields that Equals compares. Both can change through Center, Radius and Move,
        /// so a circle changed while in a hash set or used as a dictionary key is no longer found.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 23 * -17;
            hashCode = hashCode * -17 + _center.GetHashCode();
            hashCode = hashCode * -17 + _r.GetHashCode();
            return hashCode;
        }

        #endregion Equals

        /// <summary>
        /// Move circle origin by vector
        /// </summary>
        /// <param name="v1">The v1<see cref="double"/></param>
        /// <param name="v2">The v2<see cref="double"/></param>
        /// <param name="v3">The v3<see cref="double"/></param>
        public void Move(double v1, double v2, double v3)
        {
            // Moves the Point2d held in _center in place, so anyone holding that same instance
            // sees the move.
            _center.Move(v1, v2, v3);
        }

        /// <summary>
        /// The Move
        /// </summary>
        /// <param name="vector">The vector<see cref="Vector3d"/></param>
        public void Move(Vector3d vector)
        {
            _center.Move(vector);
        }

        /// <summary>
        /// The GetObjectData
        /// </summary>
        /// <param name="info">The info<see cref="SerializationInfo"/></param>
        /// <param name="context">The context<see cref="StreamingContext"/></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Center", _center, typeof(Point2d));
            info.AddValue("R", _r, typeof(double));
        }

        public object Clone()
        {
            return new Circle2d(this);
        }

        public bool Equals(Circle2d other)
        {
            if (ReferenceEquals(this, other)) return true;
            // The radius is compared exactly, with no tolerance.
            return other != null &&
                   other._center.Equals(this._center) &&
                   _r == other._r;
        }

        public static bool operator ==(Circle2d left, Circle2d right)
        {
            return EqualityComparer<Circle2d>.Default.Equals(left, right);
        }

        public static bool operator !=(Circle2d left, Circle2d right)
        {
            return !(left == right);
        }
    }
}
