/*
 * Models a cylinder in space, defined by an origin point, a radius and two axis vectors, and maps
 * points and directions between a flat plane and the cylinder's surface. The wrap and unwrap
 * methods share one cached local frame built from Origin, AxisX, AxisY and AxisZ. The setters of
 * these values clear that cache, so any change through them is picked up on the next use.
 * CylindricalPoint3D serves as the go-between: local Cartesian coordinates are turned into
 * cylindrical ones, adjusted, and turned back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonObject = Newtonsoft.Json.JsonObjectAttribute;

namespace FenneVel
{
    [JsonObject, Serializable]
    public class Cylinder : IGeometryBase, ISerializable, IEquatable<Cylinder>, ICloneable
    {
        #region Fields
        Point3d _origin;
        double _radius;
        Vector3d _axisZ;
        Vector3d _axisX;
        /// <summary>
        /// Lazily built cache of the local frame; it is cleared only when Origin, AxisZ or AxisX is
        /// reassigned, not when the Point3d or Vector3d objects they hold are changed in place.
        /// </summary>
        CoordinateSystem _coordinate;
        #endregion
        #region Properties
        public Point3d Origin
        {
            get => _origin;
            set {
                _origin = value;
                _coordinate = null;
            }
        }

        public double Radius
        {
            get => _radius;
            // Negative radii are clamped, so setting -2 stores 0; the 2D constructor passes
            // Math.Abs separately because it also needs the sign.
            set => _radius = Math.Max(value, 0);
        }
        public Vector3d AxisZ
        {
            get => _axisZ;
            set
            {
                _axisZ = value;
                _coordinate = null;
            }
        }
        public Vector3d AxisX
        {
            get => _axisX;
            set
            {
                _axisX = value;
                _coordinate = null;
            }
        }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Vector3d AxisY => AxisZ ^ AxisX;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public CoordinateSystem Coordinate {
            get {
                // Built on first read after construction or after an axis or origin setter ran,
                // then reused by the wrap and unwrap methods until the next reset.
                if (_coordinate is null)
                {
                    _coordinate = new CoordinateSystem
                    {
                        Origin = Origin,
                        V1 = AxisX,
                        V2 = AxisY,
                        V3 = AxisZ
                    };
                }
                return _coordinate;
            }
        }
        #endregion
        #region Constructors
        public Cylinder()
        {
            Origin = Point3d.Origin;
            Radius = 1;
            AxisZ = Vector3d.ZAxis;
            AxisX = Vector3d.XAxis;
        }

        public Cylinder(Point3d origin, double radius, Vector3d axisZ, Vector3d axisX)
        {
            // Null arguments fall back to the world origin and the Z and X axes.
            Origin = origin ?? Point3d.Origin;
            Radius = radius;
            AxisZ = axisZ ?? Vector3d.ZAxis;
            AxisX = axisX ?? Vector3d.XAxis;
            AxisZ.Unitize();
            AxisX.Unitize();
            // After both axes are unitized, a ^ product of length 1 means they are already
            // perpendicular; length 0 is reported as parallel axes.
            Vector3d axisY = AxisZ ^ AxisX;
            double d = axisY.Length;
            if (d != 1)
            {
                if (d == 0)
                {
                    throw new ArgumentException("Z and X axes are parallel.");
                }
                axisY.Unitize();
                // Rebuilding AxisX from the unit axisY and AxisZ keeps AxisZ's direction and makes
                // AxisX perpendicular to it; the setter also clears the cached frame.
                AxisX = axisY ^ AxisZ;
            }
        }
        /// <summary>
        /// Create a Cylinder from a coaxial foil, and its axis built by its centerline and the normal in its point
        /// </summary>
        /// <param name="cylinderOrigin2D">Centerline of the foil</param>
        /// <param name="cylinderAxis2D">Unit vector of axis in 2D</param>
        /// <param name="cylinderRadius">The radius of the cylinder</param>
        public Cylinder(Point2d cylinderOrigin2D, Vector2d cylinderAxis2D, double cylinderRadius)
        {
            // The signed radius becomes the origin height: with radius 5 the origin sits at z 5
            // and AxisX points down (-Z), while radius -5 puts it at z -5 with AxisX +Z, so AxisX
            // points toward z 0 in both cases.
            Origin = new Point3d(cylinderOrigin2D.X, cylinderOrigin2D.Y, cylinderRadius);
            Radius = Math.Abs(cylinderRadius);
            AxisZ = new Vector3d(cylinderAxis2D);
            AxisZ.Unitize();
            AxisX = cylinderRadius < 0 ? Vector3d.ZAxis : -Vector3d.ZAxis;
        }
        #endregion

        #region Serialization
        protected Cylinder(SerializationInfo info, StreamingContext context)
        {
            // Reads the same four keys that GetObjectData writes, through the setters, so Radius
            // is clamped again and the cached frame starts empty.
            Origin = (Point3d)info.GetValue("Origin", typeof(Point3d));
            Radius = (double)info.GetValue("Radius", typeof(double));
            AxisZ = (Vector3d)info.GetValue("AxisZ", typeof(Vector3d));
            AxisX = (Vector3d)info.GetValue("AxisX", typeof(Vector3d));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Origin", Origin);
            info.AddValue("Radius", Radius);
            info.AddValue("AxisZ", AxisZ);
            info.AddValue("AxisX", AxisX);
        }
        #endregion

        #region Methods
        public void Move(double v1, double v2, double v3)
        {
            // The offset is added through the Origin setter, so the cached frame is reset.
            Origin += new Point3d(v1, v2, v3);
        }

        public void Move(Vector3d vector)
        {
            Origin += vector;
        }

        public object Clone()
        {
            // Builds through the parameterless constructor and the setters, cloning each component
            // so the copy does not share point or vector objects with this one.
            return new Cylinder
            {
                Origin = (Point3d)Origin.Clone(),
                Radius = Radius,
                AxisZ = (Vector3d)AxisZ.Clone(),
                AxisX = (Vector3d)AxisX.Clone()
            };
        }

        /// <summary>
        /// Wrap the point belonging to the refplans of the local reference system onto the cylinder surface.
        /// </summary>
        public Point3d WrapPlaneToCilinder(Point3d point)
        {
            CoordinateSystem oldCoordinateSystem = Coordinate;
            Point3d pCyl = oldCoordinateSystem.ToLocal(point);
            // Local X is used as rho, and local Y is read as arc length and divided by Radius to
            // get an angle: with Radius 2, local (2, π, 0) gets phi π/2 and becomes (0, 2, 0).
            CylindricalPoint3D pCilindrical = new CylindricalPoint3D(pCyl.X, pCyl.Y / Radius, pCyl.Z);
            Point3d pCyl2 = pCilindrical.ToCartesian();
            Point3d pGlob = oldCoordinateSystem.ToGlobal(pCyl2);
            return pGlob;
        }
        /// <summary>
        /// Wrap the versor belonging to the refplans of the local reference system onto the cylinder surface.
        /// </summary>
        public Vector3d WrapPlaneToCilinder(Point3d origin, Vector3d versor)
        {
            // A vector perpendicular to AxisZ lying in the global XY plane; squax is the offset
            // from Origin measured along it.
            Vector3d vPerpAss = new Vector3d(AxisZ.Y, -AxisZ.X, 0);
            double squax = (origin - Origin) * vPerpAss;
            // The across-axis part of the versor is scaled by (Radius - origin.Z) / Radius, e.g.
            // 0.75 for Radius 4 and origin.Z 1.
            Vector2d vLoc = new Vector2d(versor * vPerpAss * (Radius - origin.Z) / Radius, 0);
            Vector2d ver2 = vLoc;
            double angle = squax / Origin.Z;
            ver2.Rotate(angle);
            Vector2d verInSis = new Vector2d(versor * AxisZ, vLoc.X);
            // Recombines the along-axis part and the scaled across-axis part in global X and Y;
            // only the direction matters because the result is unitized.
            Vector3d ver3 = new Vector3d
            {
                X = verInSis.X * AxisZ.X + verInSis.Y * AxisZ.Y,
                Y = verInSis.X * AxisZ.Y - verInSis.Y * AxisZ.X,
                Z = vLoc.Y
            };
            ver3.Unitize();
            return ver3;
        }

        /// <summary>
        /// Unwrap the point belonging to the cylinder surface to the refplans of the local reference system.
        /// </summary>
        public Point3d UnwrapCilinderToPlane(Point3d point)
        {
            CoordinateSystem oldCoordinateSystem = Coordinate;
            Point3d pCyl = oldCoordinateSystem.ToLocal(point);
            CylindricalPoint3D pCilindrical = new CylindricalPoint3D(
                Math.Sqrt(pCyl.X * pCyl.X + pCyl.Y * pCyl.Y),
                Math.Atan2(pCyl.Y, pCyl.X),
                pCyl.Z);
            double phi = pCilindrical.Phi;
            // The Phi setter stores angles in [0, 2π), so this shifts them into (-π, π]; local (0,
            // -2, 0) gives atan2 -π/2, stored as 3π/2, then shifted back to -π/2.
            if (phi > Math.PI)
            {
                phi -= 2 * Math.PI;
            }
            // The angle becomes arc length Radius * phi, the inverse of the point wrap; with
            // Radius 2, local (0, -2, 0) maps to (2, -π, 0).
            Point3d pCarth = new Point3d(pCilindrical.Rho, Radius * phi, pCilindrical.Z);
            Point3d pGlob = oldCoordinateSystem.ToGlobal(pCarth);
            return pGlob;
        }
        #endregion
        #region IComparable Methods
        public override bool Equals(object obj) => Equals(obj as Cylinder);

        public bool Equals(Cylinder other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Radius is compared exactly, and the point and axes through their own Equals, so
            // cylinders with tiny floating-point differences are unequal.
            return !(other is null) && EqualityComparer<Point3d>.Default.Equals(Origin, other.Origin) &&
                   Radius == other.Radius &&
                   EqualityComparer<Vector3d>.Default.Equals(AxisZ, other.AxisZ) &&
                   EqualityComparer<Vector3d>.Default.Equals(AxisX, other.AxisX);
        }

        public override int GetHashCode()
        {
            int hashCode = 929474872;
            // Combines the same four values that Equals compares, so equal cylinders hash alike;
            // the multiplications rely on unchecked integer overflow.
            hashCode = hashCode * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(Origin);
            hashCode = hashCode * -1521134295 + Radius.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<Vector3d>.Default.GetHashCode(AxisZ);
            hashCode = hashCode * -1521134295 + EqualityComparer<Vector3d>.Default.GetHashCode(AxisX);
            return hashCode;
        }

        /// <summary>
        /// EqualityComparer handles nulls: two nulls are equal, and one null against a cylinder is
        /// not.
        /// </summary>
        public static bool operator ==(Cylinder left, Cylinder right) => EqualityComparer<Cylinder>.Default.Equals(left, right);

        public static bool operator !=(Cylinder left, Cylinder right) => !(left == right);
    }
    #endregion
}
