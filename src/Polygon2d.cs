using System;
using System.Collections;
using System.Collections.Generic;
using FenneVel.Collections;

namespace FenneVel
{
    /// <summary>
    /// 2D polygon: a closed loop of points stored without a repeated closing point.
    /// </summary>
    public class Polygon2d : IEnumerable<Point2d>
    {
        public Polygon2d()
        {
            Points = Array.Empty<Point2d>();
        }

        /// <summary>
        /// Polygon with these vertices; the array is kept, not copied.
        /// </summary>
        public Polygon2d(Point2d[] points)
        {
            Points = points;
        }

        /// <summary>
        /// Regular polygon with numberOfEdges vertices on the circle of the given diameter around
        /// center, counter-clockwise, the first vertex on the +X side of center.
        /// </summary>
        public Polygon2d(double diameter, int numberOfEdges, Point2d center)
        {
            double radius = diameter / 2.0;
            Points = new Point2d[numberOfEdges];
            for (int i = 0; i < numberOfEdges; i++)
            {
                double angle = 2.0 * Math.PI * i / numberOfEdges;
                Points[i] = new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            }
        }

        public Point2d[] Points { get; set; }

        public int Count => Points.Length;

        public Point2d this[int index] => Points[index];

        /// <summary>
        /// Shoelace area, positive when the loop runs counter-clockwise.
        /// </summary>
        public double GetSignedArea()
        {
            return Points.Area();
        }

        public bool IsPointInside(Point2d point, double tolerance)
        {
            bool inside = false;
            for (int i = 0, j = Points.Length - 1; i < Points.Length; j = i++)
            {
                Point2d a = Points[j];
                Point2d b = Points[i];
                if (new Line2d(a, b).IsPointOnLine(point, tolerance))
                    return true;
                // Crossing test of the horizontal ray from point towards +X.
                if ((a.Y > point.Y) != (b.Y > point.Y) &&
                    point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                    inside = !inside;
            }
            return inside;
        }

        public IEnumerator<Point2d> GetEnumerator()
        {
            return ((IEnumerable<Point2d>)Points).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
