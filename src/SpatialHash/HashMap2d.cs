/*
 * Buckets 2D points into square grid cells keyed by their floored cell coordinates, so a query can
 * collect nearby candidates without scanning every point. Points go in through AddPoint.
 * GetNearbyPoints returns the contents of the query's own cell or, when that cell is absent, of
 * the first ring of surrounding cells that holds anything. GetNearestPoint then picks the closest
 * point of such a candidate list by squared distance. Ring offsets come from GetCircleCells, which
 * serves radii 0 to 4 from a fixed table and computes larger radii.
 */
using System;
using System.Collections.Generic;

namespace FenneVel.SpatialHash
{
    public class HashMap2d<T> where T : IPoint2d
    {
        private readonly double cellSize;
        /// <summary>
        /// Maps a cell key to the points hashed there; a list is created only when its first point
        /// arrives, so every stored list is non-empty.
        /// </summary>
        private readonly Dictionary<(int, int), List<T>> cells;
        public double CellSize { get => cellSize; }

        #region PreCalculateCircleCells

        /// <summary>
        /// Ring offsets for radii 0 to 4, listed counterclockwise from (r, 0); radius 0 is empty
        /// and radius r has 8r cells. These are the same lists the computation in GetCircleCells
        /// yields for these radii.
        /// </summary>
        private static readonly List<(int X, int Y)>[] CircleCells = new List<(int X, int Y)>[]
        {
            new List<(int, int)>(),
            new List<(int, int)>(8)
            {
                (1, 0), (1, 1), (0, 1), (-1, 1),
                (-1, 0), (-1, -1), (0, -1), (1, -1)
            },
            new List<(int, int)>(16)
            {
                (2, 0), (2, 1), (2, 2), (1, 2), (0, 2), (-1, 2),
                (-2, 2), (-2, 1), (-2, 0), (-2, -1), (-2, -2),
                (-1, -2), (0, -2), (1, -2), (2, -2), (2, -1)
            },
            new List<(int, int)>(24)
            {
                (3, 0), (3, 1), (3, 2), (2, 2), (2, 3), (1, 3), (0, 3), (-1, 3),
                (-2, 3), (-2, 2), (-3, 2), (-3, 1), (-3, 0), (-3, -1), (-3, -2),
                (-2, -2), (-2, -3), (-1, -3), (0, -3), (1, -3), (2, -3), (2, -2),
                (3, -2), (3, -1)
            },
            new List<(int, int)>(32)
            {
                (4, 0), (4, 1), (4, 2), (4, 3), (3, 3), (3, 4), (2, 4), (1, 4),
                (0, 4), (-1, 4), (-2, 4), (-3, 4), (-3, 3), (-4, 3), (-4, 2),
                (-4, 1), (-4, 0), (-4, -1), (-4, -2), (-4, -3), (-3, -3),
                (-3, -4), (-2, -4), (-1, -4), (0, -4), (1, -4), (2, -4), (3, -4),
                (3, -3), (4, -3), (4, -2), (4, -1)
            }
        };

        #endregion


        public HashMap2d(double _cellSize)
        {
            this.cellSize = _cellSize;
            this.cells = new Dictionary<(int, int), List<T>>();
        }


        /// <summary>
        /// Floors each coordinate divided by the cell size, so negatives round down: with size 2,
        /// (-0.5, 3.9) falls in cell (-1, 1), not (0, 1).
        /// </summary>
        private (int x, int y) Hash(T point2d)
        {
            int i = (int)Math.Floor(point2d.X / CellSize);
            int j = (int)Math.Floor(point2d.Y / CellSize);
            return (i, j);
        }


        /// <summary>
        /// Duplicates are kept: adding the same point twice stores it twice in its cell.
        /// </summary>
        public void AddPoint(T point2d)
        {
            (int x, int y) = Hash(point2d);
            if (!cells.ContainsKey((x, y)))
            {
                cells[(x, y)] = new List<T>();
            }

            cells[(x, y)].Add(point2d);
        }

        /// <summary>
        /// Always returns a new list, so callers can change it without touching the map's cells.
        /// </summary>
        public List<T> GetNearbyPoints(T point2d)
        {
            List<T> nearbyPoints = new List<T>();
            (int thisXDex, int thisYDex) = Hash(point2d);

            // When the query's own cell is occupied, only that cell's points are returned and no
            // neighbouring ring is searched.
            if (cells.ContainsKey((thisXDex, thisYDex)))
            {
                nearbyPoints.AddRange(cells[(thisXDex, thisYDex)]);
            }
            else
            {
                int stopIndex = 50;
                // Grows the ring radius from 1 to 49 and stops after the first ring that yields
                // any point; if none of those rings is occupied, the list comes back empty.
                for (int radiusNum = 1; radiusNum < stopIndex; radiusNum++)
                {
                    // Radii above 4 are recomputed on every call.
                    foreach ((int dx, int dy) in GetCircleCells(radiusNum))
                    {
                        var xDex = dx;
                        var yDex = dy;
                        (int tmpX, int tmpY) = (thisXDex + xDex, thisYDex + yDex);
                        if (cells.ContainsKey((tmpX, tmpY)))
                        {
                            nearbyPoints.AddRange(cells[(tmpX, tmpY)]);
                        }
                    }

                    // The whole ring is collected before stopping, so every point in that ring is
                    // returned, not just the first cell hit.
                    if (nearbyPoints.Count > 0)
                    {
                        break;
                    }
                }
            }

            return nearbyPoints;
        }


        /// <summary>
        /// Returns the ring of cells at the given radius around the origin, counterclockwise from
        /// (radius, 0); forceCalc bypasses the table, and a non-positive radius gives an empty
        /// list. For radii 0 to 4 the returned list is the shared static table entry, so callers
        /// must not modify it.
        /// </summary>
        internal static List<(int, int)> GetCircleCells(int radius, bool forceCalc = false)
        {
            if (!forceCalc && (radius >= 0 && radius <= 4))
            {
                return HashMap2d<T>.CircleCells[radius];
            }

            var result = new List<(int, int)>();

            if (radius <= 0)
            {
                return result;
            }

            // Walks one octant upward from (r, 0): y rises each step, and when the cell's inner
            // corner (x - 0.5, y - 0.5) lies outside radius r + 0.5, x steps in instead. For r =
            // 3, reaching y = 3 gives 2.5² + 2.5² = 12.5 > 12.25, so the cell becomes (2, 2) and
            // the walk ends.
            int x = radius;
            int y = 0;
            result.Add((x, y));

            while (y < x)
            {
                y++;
                double a = x - 0.5;
                double b = y - 0.5;
                double c = radius + 0.5;

                if (a * a + b * b > c * c)
                {
                    x--;
                    y--;
                }

                result.Add((x, y));
            }

            int count = result.Count;
            // Mirrors the octant across the diagonal by swapping coordinates, starting from the
            // second-to-last cell; for r = 1, [(1,0), (1,1)] becomes [(1,0), (1,1), (0,1)].
            for (int i = count - 2; i >= 0; i--)
            {
                result.Add((result[i].Item2, result[i].Item1));
            }

            count = result.Count;
            // Rotates the quarter by 90 degrees, turning (x, y) into (-y, x); index 0 is skipped
            // because its image (0, r) is already present.
            for (int i = 1; i < count; i++)
            {
                result.Add((-result[i].Item2, result[i].Item1));
            }

            count = result.Count;
            // Rotates the half by 180 degrees, skipping the first and last cells, whose images
            // (-r, 0) and (r, 0) already exist; for r = 1 this completes the eight cells.
            for (int i = 1; i < count - 1; i++)
            {
                result.Add((-result[i].Item1, -result[i].Item2));
            }

            return result;
        }

        public void PrintMap()
        {
            foreach (var kvp in cells)
            {
                Console.WriteLine($"Cell ({kvp.Key.Item1}, {kvp.Key.Item2}): {kvp.Value.Count} points");
            }
        }

        /// <summary>
        /// Scans linearly by squared distance, which ranks points the same as true distance without
        /// square roots. On ties the earlier point wins, and a null or empty list gives default(T).
        /// </summary>
        public static T GetNearestPoint(IList<T> points, T pointTarget)
        {
            if (points == null || points.Count == 0)
            {
                return default;
            }

            T closestPoint = points[0];
            double deltaX = closestPoint.X - pointTarget.X;
            double deltaY = closestPoint.Y - pointTarget.Y;
            double minDistSq = deltaX * deltaX + deltaY * deltaY;

            for (int i = 1; i < points.Count; i++)
            {
                var point = points[i];

                deltaX = point.X - pointTarget.X;
                deltaY = point.Y - pointTarget.Y;
                double distSq = deltaX * deltaX + deltaY * deltaY;

                if (distSq < minDistSq)
                {
                    minDistSq = distSq;
                    closestPoint = point;
                }
            }

            return closestPoint;
        }
    }
}
