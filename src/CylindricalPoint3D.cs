/*
 * Holds a point as radius, angle and height, with the angle kept in [0, 2π), and converts to and
 * from Cartesian coordinates. Cylinder uses it to wrap plane points onto its surface and unwrap
 * them.
 */
using System;
using System.Collections.Generic;
using JsonObject = Newtonsoft.Json.JsonObjectAttribute;
using FenneVel;

namespace FenneVel
{
    [JsonObject]
    public class CylindricalPoint3D : IGeometryBase, IEquatable<CylindricalPoint3D>, ICloneable
    {
        #region Fields
        private double _phi;
        #endregion
        #region Properties
        public double Rho { get; set; }
        public double Phi
        {
            // The setter normalizes every input into [0, 2π): 7 becomes about 0.717, and -π/2
            // becomes 3π/2 because the negative remainder is shifted up by 2π.
            get => _phi;
            set
            {
                double piPer2 = 2 * Math.PI;
                if ((value >= 0) && (value < piPer2))
                {
                    _phi = value;
                }
                else
                {
                    // Exactly 2π is stored as 0; NaN and infinite inputs fall through to the
                    // remainder and are stored as NaN.
                    if (value == piPer2)
                    {
                        _phi = 0;
                    }
                    else
                    {
                        double rem = value % piPer2;
                        if (rem < 0)
                        {
                            rem += piPer2;
                        }
                        _phi = rem;
                    }
                }
            }
        }
        public double Z { get; set; }

        #endregion
        #region Constructors
        public CylindricalPoint3D()
        {
        }
        public CylindricalPoint3D(CylindricalPoint3D other)
        {
            // A null argument throws NullReferenceException here; Phi passes through the
            // normalizing setter again.
            Rho = other.Rho;
            Phi = other.Phi;
            Z = other.Z;
        }
        public CylindricalPoint3D(double rho, double phi, double z)
        {
            Rho = rho;
            Phi = phi;
            Z = z;
        }
        /// <summary>
        /// atan2 gives the angle in (-π, π] and the Phi setter moves it into [0, 2π); the point (0,
        /// 0, z) gets phi 0.
        /// </summary>
        public CylindricalPoint3D(Point3d p) : this(
            Math.Sqrt(p.X * p.X + p.Y * p.Y),
            Math.Atan2(p.Y, p.X),
            p.Z)
        { }
        #endregion
        #region Methods
        /// <summary>
        /// Convert the point to Cartesian coordinates.
        /// </summary>
        /// <returns>The point in Cartesian coordinates (x, y, z).</returns>
        public Point3d ToCartesian()
        {
            // Rho is not range-checked, so a negative Rho yields the point on the opposite side of
            // the axis.
            double x = Rho * Math.Cos(Phi);
            double y = Rho * Math.Sin(Phi);
            return new Point3d(x, y, Z);
        }
        public override string ToString()
        {
            return string.Format("Cylindrical: (rho: {0}, phi: {1}, z: {2})", Rho, Phi, Z);
        }
        public void Move(double v1, double v2, double v3)
        {
            // Moving is done in Cartesian space and converted back, so Rho ends non-negative and
            // Phi is normalized again.
            Point3d p = ToCartesian();
            p.X += v1;
            p.Y += v2;
            p.Z += v3;
            CylindricalPoint3D pcyl2 = new CylindricalPoint3D(p);
            Rho = pcyl2.Rho;
            Phi = pcyl2.Phi;
            Z = pcyl2.Z;
        }

        public void Move(Vector3d vector)
        {
            Move(vector.X, vector.Y, vector.Z);
        }

        public object Clone()
        {
            return new CylindricalPoint3D(this);
        }
        #endregion
        #region IComparable Methods
        public override bool Equals(object obj) => Equals(obj as CylindricalPoint3D);

        public bool Equals(CylindricalPoint3D other)
        {
            // Compares exactly; because Phi is normalized, angles 0 and 2π are equal, but two
            // points at Rho 0 with different Phi are not.
            return !(other is null) &&
                   Rho == other.Rho &&
                   Phi == other.Phi &&
                   Z == other.Z;
        }

        public override int GetHashCode()
        {
            // Uses the same three values as Equals and the same overflow-based mixing as Cylinder.
            int hashCode = 1476447647;
            hashCode = hashCode * -1521134295 + Rho.GetHashCode();
            hashCode = hashCode * -1521134295 + Phi.GetHashCode();
            hashCode = hashCode * -1521134295 + Z.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(CylindricalPoint3D left, CylindricalPoint3D right) => EqualityComparer<CylindricalPoint3D>.Default.Equals(left, right);

        public static bool operator !=(CylindricalPoint3D left, CylindricalPoint3D right) => !(left == right);
    }
    #endregion
}
