using System;
using System.Collections;
using System.Collections.Generic;

namespace FenneVel
{
    /// <summary>
    /// Planar 3D polygon: a closed loop of points stored without a repeated closing point. Built
    /// with a collection initializer { { point, tolerance }, .. }.
    /// </summary>
    public class Polygon3d : IEnumerable
    {
        private List<Point3d> _points = new List<Point3d>();

        /// <summary>
        /// The vertices; the getter returns a new array of the stored points.
        /// </summary>
        public Point3d[] Points
        {
            get => _points.ToArray();
            set => _points = new List<Point3d>(value);
        }

        public int Count => _points.Count;

        public Point3d this[int index] => _points[index];

        /// <summary>
        /// Appends point, unless it lies within tolerance of the last vertex.
        /// </summary>
        public void Add(Point3d point, double tolerance)
        {
            if (_points.Count > 0 && _points[_points.Count - 1].DistanceTo(point) <= tolerance)
                return;
            _points.Add(point);
        }

        /// <summary>
        /// Area of the loop in its own plane, whatever the plane. The sign is that of the largest
        /// component of the loop's normal (Newell's method), so a loop in the XY plane is positive
        /// counter-clockwise, as the 2D shoelace formula.
        /// </summary>
        public double GetSignedArea()
        {
            Vector3d n = NewellNormal();
            double area = n.Length / 2.0;
            double major = Math.Abs(n.X) >= Math.Abs(n.Y) && Math.Abs(n.X) >= Math.Abs(n.Z) ? n.X
                         : Math.Abs(n.Y) >= Math.Abs(n.Z) ? n.Y : n.Z;
            return major < 0 ? -area : area;
        }

        /// <summary>
        /// Area centroid of the loop, from a fan of triangles around the first vertex weighted by
        /// their signed areas; the vertex mean when the area is zero.
        /// </summary>
        public Point3d GetCentroid()
        {
            Vector3d n = NewellNormal();
            if (n.LengthSquared == 0.0)
                return GetCenter();

            Point3d p0 = _points[0];
            double sumX = 0.0, sumY = 0.0, sumZ = 0.0, sumW = 0.0;
            for (int i = 1; i < _points.Count - 1; i++)
            {
                Point3d p1 = _points[i];
                Point3d p2 = _points[i + 1];
                double w = ((p1 - p0) ^ (p2 - p0)) * n;
                sumX += w * (p0.X + p1.X + p2.X);
                sumY += w * (p0.Y + p1.Y + p2.Y);
                sumZ += w * (p0.Z + p1.Z + p2.Z);
                sumW += w;
            }
            return new Point3d(sumX / (3.0 * sumW), sumY / (3.0 * sumW), sumZ / (3.0 * sumW));
        }

        /// <summary>
        /// Plain mean of the vertices.
        /// </summary>
        public Point3d GetCenter()
        {
            double x = 0.0, y = 0.0, z = 0.0;
            foreach (Point3d p in _points)
            {
                x += p.X;
                y += p.Y;
                z += p.Z;
            }
            return new Point3d(x / _points.Count, y / _points.Count, z / _points.Count);
        }

        /// <summary>
        /// The edges of the closed loop, the last one from the last vertex back to the first.
        /// </summary>
        public IEnumerable<Line3d> Explode()
        {
            for (int i = 0; i < _points.Count; i++)
                yield return new Line3d(_points[i], _points[(i + 1) % _points.Count]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _points.GetEnumerator();
        }

        /// <summary>
        /// Twice the vector area of the loop (Newell's method): normal to the plane, as long as
        /// twice the area, pointing so that the loop runs counter-clockwise around it.
        /// </summary>
        private Vector3d NewellNormal()
        {
            Vector3d n = new Vector3d();
            for (int i = 0; i < _points.Count; i++)
            {
                Point3d p = _points[i];
                Point3d q = _points[(i + 1) % _points.Count];
                n.X += (p.Y - q.Y) * (p.Z + q.Z);
                n.Y += (p.Z - q.Z) * (p.X + q.X);
                n.Z += (p.X - q.X) * (p.Y + q.Y);
            }
            return n;
        }
    }
}
