using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel
{
    /// <summary>
    /// Planar region in the XY plane: the outer loop Fill minus the loops in Holes (null or empty
    /// when there are none).
    /// </summary>
    public class Shape2d : ICloneable
    {
        /// <summary>
        /// Distance under which a point counts as lying on a loop in Intersection.
        /// </summary>
        private const double IntersectionTolerance = 0.0001;

        /// <summary>
        /// Empty shape: Fill is an empty polygon, Holes is null.
        /// </summary>
        public Shape2d()
        {
            Fill = new Polygon3d();
        }

        public Polygon3d Fill { get; private set; }

        public Polygon3d[] Holes { get; set; }

        public bool HasHoles => Holes != null && Holes.Length > 0;

        /// <summary>
        /// Fill as a 2D polygon of new points (Z dropped).
        /// </summary>
        public Polygon2d Fill2d => To2d(Fill);

        /// <summary>
        /// Holes as 2D polygons of new points (Z dropped); empty when there are no holes.
        /// </summary>
        public Polygon2d[] Holes2d => Holes == null ? Array.Empty<Polygon2d>() : Holes.Select(To2d).ToArray();

        /// <summary>
        /// Clips line to the region. Returns an empty array when no part of the line is inside,
        /// an array holding line itself when all of it is inside (boundary included, within
        /// 0.0001), otherwise the inside pieces, in order from line.Start.
        /// </summary>
        public Line2d[] Intersection(Line2d line)
        {
            double length = line.Length;
            if (length <= IntersectionTolerance)
                return IsPointInside(line.Start, IntersectionTolerance) ? new[] { line } : Array.Empty<Line2d>();

            Vector2d direction = line.ToVector();
            double eps = IntersectionTolerance / length;

            // Positions along the line (0 at Start, 1 at End) where it crosses or touches a loop.
            List<double> cuts = new List<double>();
            foreach (Polygon2d polygon in new[] { Fill2d }.Concat(Holes2d))
            {
                for (int i = 0; i < polygon.Count; i++)
                {
                    Point2d a = polygon[i];
                    Point2d b = polygon[(i + 1) % polygon.Count];
                    if (line.IsPointOnLine(a, IntersectionTolerance))
                        cuts.Add((direction * (a - line.Start)) / (length * length));

                    Vector2d edge = b - a;
                    double edgeEps = edge.LengthSquared > 0 ? IntersectionTolerance / Math.Sqrt(edge.LengthSquared) : 0;
                    if (Line2d.TryGetIntersectionWithParameters(line.Start, direction, a, edge, out _, out double t, out double s) &&
                        s >= -edgeEps && s <= 1 + edgeEps)
                        cuts.Add(t);
                }
            }

            List<double> ts = new List<double> { 0.0 };
            foreach (double t in cuts.Where(t => t > eps && t < 1 - eps).OrderBy(t => t))
            {
                if (t - ts[ts.Count - 1] > eps)
                    ts.Add(t);
            }
            ts.Add(1.0);

            // Inside intervals, adjacent ones merged.
            List<(double, double)> inside = new List<(double, double)>();
            for (int i = 0; i < ts.Count - 1; i++)
            {
                Point2d middle = line.Start + direction * (0.5 * (ts[i] + ts[i + 1]));
                if (!IsPointInside(middle, IntersectionTolerance))
                    continue;
                if (inside.Count > 0 && inside[inside.Count - 1].Item2 == ts[i])
                    inside[inside.Count - 1] = (inside[inside.Count - 1].Item1, ts[i + 1]);
                else
                    inside.Add((ts[i], ts[i + 1]));
            }

            if (inside.Count == 1 && inside[0].Item1 == 0.0 && inside[0].Item2 == 1.0)
                return new[] { line };

            return inside.Select(r => new Line2d(r.Item1 == 0.0 ? line.Start : line.Start + direction * r.Item1,
                                                 r.Item2 == 1.0 ? line.End : line.Start + direction * r.Item2))
                         .ToArray();
        }

        /// <summary>
        /// True if point is inside Fill and outside every hole, a point within tolerance of any
        /// loop counting as inside the region.
        /// </summary>
        public bool IsPointInside(Point2d point, double tolerance)
        {
            if (!Fill2d.IsPointInside(point, tolerance))
                return false;

            foreach (Polygon2d hole in Holes2d)
            {
                if (hole.IsPointInside(point, 0.0) && !IsOnLoop(hole, point, tolerance))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Deep copy: new polygons of new points.
        /// </summary>
        public object Clone()
        {
            Shape2d shape = new Shape2d();
            shape.Fill = ClonePolygon(Fill);
            if (Holes != null)
                shape.Holes = Holes.Select(ClonePolygon).ToArray();
            return shape;
        }

        private static Polygon2d To2d(Polygon3d polygon)
        {
            return new Polygon2d(polygon.Points.Select(p => (Point2d)p).ToArray());
        }

        private static Polygon3d ClonePolygon(Polygon3d polygon)
        {
            return new Polygon3d { Points = polygon.Points.Select(p => (Point3d)p.Clone()).ToArray() };
        }

        private static bool IsOnLoop(Polygon2d polygon, Point2d point, double tolerance)
        {
            for (int i = 0; i < polygon.Count; i++)
            {
                if (new Line2d(polygon[i], polygon[(i + 1) % polygon.Count]).IsPointOnLine(point, tolerance))
                    return true;
            }
            return false;
        }
    }
}
