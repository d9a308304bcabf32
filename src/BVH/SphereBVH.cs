using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.BVH
{
    /// <summary>
    /// Bounding-volume hierarchy of spheres: a binary tree whose leaves hold the elements (points,
    /// or polygons bounded by a sphere) and whose nodes hold a sphere enclosing their children.
    /// Coordinates are copied when the tree is built, so it does not follow later moves.
    /// </summary>
    public class SphereBVH
    {
        private const int LeafSize = 4;

        private class Node
        {
            public double X, Y, Z, R;
            public Node Left, Right;
            public int Start, Count;
        }

        // Element spheres, indexed by element; _order is permuted so each node owns a range of it.
        private readonly double[] _x, _y, _z, _r;
        private readonly int[] _ids;
        private readonly int[] _order;
        private readonly Node _root;

        /// <summary>
        /// Hierarchy over points; without ids the id of each point is its position in points.
        /// </summary>
        public SphereBVH(IEnumerable<Point3d> points, IEnumerable<int> ids = null)
            : this(points.Select(p => new Point3d[] { p }), ids)
        {
        }

        /// <summary>
        /// Hierarchy over polygons, each bounded by the sphere centred on its box that holds all its points.
        /// When ids is null, the id of each polygon is its position in polygons.
        /// </summary>
        public SphereBVH(IEnumerable<Point3d[]> polygons, IEnumerable<int> ids)
        {
            Point3d[][] elements = polygons.ToArray();
            int n = elements.Length;
            _x = new double[n];
            _y = new double[n];
            _z = new double[n];
            _r = new double[n];
            _ids = ids == null ? Enumerable.Range(0, n).ToArray() : ids.ToArray();

            for (int i = 0; i < n; i++)
            {
                Point3d[] ps = elements[i];
                double x0 = ps.Min(p => p.X), x1 = ps.Max(p => p.X);
                double y0 = ps.Min(p => p.Y), y1 = ps.Max(p => p.Y);
                double z0 = ps.Min(p => p.Z), z1 = ps.Max(p => p.Z);
                _x[i] = (x0 + x1) / 2;
                _y[i] = (y0 + y1) / 2;
                _z[i] = (z0 + z1) / 2;
                _r[i] = ps.Max(p => Distance(_x[i], _y[i], _z[i], p.X, p.Y, p.Z));
            }

            _order = Enumerable.Range(0, n).ToArray();
            if (n > 0) _root = Build(0, n);
        }

        /// <summary>
        /// Ids of the elements whose sphere reaches within range of point (for points: distance
        /// not greater than range), nearest first.
        /// </summary>
        public List<int> GetIntersections(Point3d point, double range)
        {
            var found = new List<(double, int)>();
            if (_root == null) return new List<int>();

            var stack = new Stack<Node>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                Node node = stack.Pop();
                if (Distance(node.X, node.Y, node.Z, point.X, point.Y, point.Z) > node.R + range) continue;

                if (node.Left == null)
                {
                    for (int k = node.Start; k < node.Start + node.Count; k++)
                    {
                        int i = _order[k];
                        double gap = Distance(_x[i], _y[i], _z[i], point.X, point.Y, point.Z) - _r[i];
                        if (gap <= range) found.Add((gap, _ids[i]));
                    }
                }
                else
                {
                    stack.Push(node.Left);
                    stack.Push(node.Right);
                }
            }

            return found.OrderBy(f => f.Item1).Select(f => f.Item2).ToList();
        }

        private Node Build(int start, int count)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            for (int k = start; k < start + count; k++)
            {
                int i = _order[k];
                x0 = Math.Min(x0, _x[i] - _r[i]); x1 = Math.Max(x1, _x[i] + _r[i]);
                y0 = Math.Min(y0, _y[i] - _r[i]); y1 = Math.Max(y1, _y[i] + _r[i]);
                z0 = Math.Min(z0, _z[i] - _r[i]); z1 = Math.Max(z1, _z[i] + _r[i]);
            }

            Node node = new Node { X = (x0 + x1) / 2, Y = (y0 + y1) / 2, Z = (z0 + z1) / 2, Start = start, Count = count };
            for (int k = start; k < start + count; k++)
            {
                int i = _order[k];
                node.R = Math.Max(node.R, Distance(node.X, node.Y, node.Z, _x[i], _y[i], _z[i]) + _r[i]);
            }

            if (count <= LeafSize) return node;

            // Split at the median of the element centres along the longest side of the box.
            double[] axis = (x1 - x0 >= y1 - y0 && x1 - x0 >= z1 - z0) ? _x : (y1 - y0 >= z1 - z0 ? _y : _z);
            int half = count / 2;
            SelectMedian(axis, start, start + count, start + half);
            node.Left = Build(start, half);
            node.Right = Build(start + half, count - half);
            return node;
        }

        /// <summary>
        /// Reorders _order[lo..hi) so that the element at k has the k-th smallest axis value, none
        /// before it larger and none after it smaller (quickselect).
        /// </summary>
        private void SelectMedian(double[] axis, int lo, int hi, int k)
        {
            hi--;
            while (lo < hi)
            {
                double pivot = axis[_order[(lo + hi) / 2]];
                int i = lo, j = hi;
                while (i <= j)
                {
                    while (axis[_order[i]] < pivot) i++;
                    while (axis[_order[j]] > pivot) j--;
                    if (i <= j)
                    {
                        (_order[i], _order[j]) = (_order[j], _order[i]);
                        i++;
                        j--;
                    }
                }
                if (k <= j) hi = j;
                else if (k >= i) lo = i;
                else return;
            }
        }

        private static double Distance(double ax, double ay, double az, double bx, double by, double bz)
        {
            double dx = ax - bx, dy = ay - by, dz = az - bz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
