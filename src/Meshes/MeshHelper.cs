/*
 * Geometry and mesh helpers for a 2D triangular mesher. They cover plane measures (distance,
 * smallest triangle angle, signed area, barycentric coordinates and the in-circumcircle
 * determinant), subdivision of segments driven by per-point and per-segment spacing, and starting
 * meshes built around a bounding box. RebuildShapeWithSpacing is the main path: it clones a shape,
 * clips constrained paths to it, merges the points of the boundary, the holes and the paths into
 * one another, snaps points that nearly coincide, derives spacings through UpdatePointSpacing and
 * UpdateClosestSpacing, and then rewrites every ring and path through DivideSegment and
 * BreakPolygonEven. The pointsSpacing dictionary is the state shared along that path; every write
 * to it in this class goes through UpdatePointSpacing, so a stored value can only go down. The
 * generic methods at the end write faces and edges out as command-script text and check a finished
 * mesh for the Delaunay property and for a minimum angle.
 */
using FenneVel.BVH;
using FenneVel.Collections;
using FenneVel.Meshes.DCEL;
using Galreren.Utilities.Extensions;
using Galreren.Utilities.Maths;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FenneVel.Meshes
{
    /// <summary>
    /// Holds only static members and keeps no state, so calls can come in any order.
    /// </summary>
    public class MeshHelper
    {
        /// <summary>
        /// Only X and Y are read, so this is the straight-line distance in the plane.
        /// </summary>
        public static double Distance(IPoint2d p1, IPoint2d p2)
        {
            return Math.Sqrt(
                (p2.X - p1.X) * (p2.X - p1.X)
                +
                (p2.Y - p1.Y) * (p2.Y - p1.Y)
                );
        }

        /// <summary>
        /// Calculate minimal angle in tree vertices.
        /// </summary>
        /// <param name="p1">First point.</param>
        /// <param name="p2">Second point.</param>
        /// <param name="p3">Third point.</param>
        public static double GetMinAngle(IPoint2d p1, IPoint2d p2, IPoint2d p3)
        {
            // a, b and c are the sides opposite p1, p2 and p3, so each ratio below is the law of
            // cosines at one corner.
            double a = Distance(p2, p3);
            double b = Distance(p1, p3);
            double c = Distance(p1, p2);

            double A = a * a;
            double B = b * b;
            double C = c * c;

            // Acos falls over [-1, 1], so the largest cosine gives the smallest angle, returned in
            // radians. Example: p1=(0,0), p2=(3,0), p3=(0,4) give a=5, b=4, c=3 and cosines 0, 0.6
            // and 0.8, so the result is acos(0.8) ≈ 0.6435 rad (about 36.87°).
            return Math.Acos(
                Math.Max(
                    ((B + C - A) / (2.0 * b * c)), Math.Max(((A + C - B) / (2.0 * a * c)), ((A + B - C) / (2.0 * a * b))))
                );
               
        }

        /// <summary>
        /// Reads only the first three entries; extra points are ignored and a shorter list makes
        /// the indexer throw.
        /// </summary>
        public static double GetMinAngle(IList<IPoint2d> ps) => GetMinAngle(ps[0], ps[1], ps[2]);

        /// <summary>
        /// Returns count points spaced evenly from startPoint toward endPoint, and endPoint itself
        /// is not among them. When segments are chained, each shared corner therefore comes once,
        /// as the start of the next segment. If spacing is left at double.MaxValue, the segment is
        /// split only by the base count.
        /// </summary>
        public static Point2d[] EvenDivideSegment(in Point2d startPoint, in Point2d endPoint, in double spacing = double.MaxValue, in bool forceEven = true)
        {
            // With forceEven, the base count of 1 goes up to 2 when IsOdd reports it odd, so even
            // with no spacing the segment is split at its midpoint.
            int count = 1;
            if (count.IsOdd() && forceEven)
                count++;

            double currDistance = startPoint.DistanceTo(endPoint);

            if (spacing != double.MaxValue)
            {
                // The division is truncated, so no piece is shorter than spacing before the even
                // bump. Example: length 10 with spacing 3 gives 3, which forceEven raises to 4.
                int currCount = (int)(currDistance / spacing);
                if (currCount.IsOdd() && forceEven)
                    currCount++;
                // Max keeps the base count when the segment is shorter than spacing, since
                // currCount is then 0.
                count = Math.Max(count, currCount);
            }

            Point2d[] pts = new Point2d[count];
            // The step is length over count; for length 10 and count 4 the points sit at distances
            // 0, 2.5, 5 and 7.5 from startPoint.
            double dist = currDistance / count;
            Vector2d dir = startPoint.VectorTo(endPoint);
            // The direction is unitized so that dir times a distance moves exactly that far along
            // the segment.
            dir.Unitize();

            for (int i = 0; i < count; i++)
                pts[i] = startPoint + dir * (i * dist);

            return pts;
        }

        /// <summary>
        /// Divides a segment whose end spacings are finer than segmentSpacing. Point distances come
        /// from GeometricProgression.DivideWithMaximum, which is given both clamped end spacings,
        /// segmentSpacing as the cap, the growth ratio and the interval from 0 to the length.
        /// Otherwise the segment is divided evenly.
        /// </summary>
        public static Point2d[] DivideSegmentSpacing(in Point2d startPoint, in Point2d endPoint,
                                                     in double startPointSpacing, in double endPointSpacing,
                                                     in double segmentSpacing, in double ratio,
                                                     in bool forceEven = false)
        {
            //Se i punti non sono infittiti, o lo spacing di un nodo è maggiore dello spacing del lato, semplicemente divido in maniera uniforme il segmento
            if (startPointSpacing <= 0.0 || endPointSpacing <= 0.0
                ||
                (startPointSpacing >= segmentSpacing && endPointSpacing >= segmentSpacing))
            {
                return EvenDivideSegment(startPoint, endPoint, segmentSpacing, forceEven);
            }
            //Altrimenti, genero una griglia in progressione geometrica di ragione "ratio"
            double curr_startPointSpacing = Math.Min(startPointSpacing, segmentSpacing);
            // Both end spacings are clamped to segmentSpacing, so neither end asks for pieces
            // coarser than the segment itself allows.
            double curr_endPointSpacing = Math.Min(endPointSpacing, segmentSpacing);
            // The full length is passed as the total and as the end of the interval; Item1 of each
            // returned tuple is read below as a distance from startPoint.
            double dist = startPoint.DistanceTo(endPoint);
            (double, double)[] pts = GeometricProgression.DivideWithMaximum(
                                                            curr_startPointSpacing,
                                                            curr_endPointSpacing,
                                                            segmentSpacing,
                                                            ratio, dist, 0, dist, forceEven);

            List<Point2d> results = new List<Point2d>();
            Vector2d dir = startPoint.VectorTo(endPoint);
            dir.Unitize();

            // The result starts with startPoint and then has one point per progression entry,
            // placed along the unit direction.
            results.Add(startPoint);
            for (int i = 0; i < pts.Length; i++)
                results.Add(startPoint + dir * (pts[i].Item1));

            return results.ToArray();
        }

        /// <summary>
        /// Chooses graded or even subdivision for one segment. It grades when either endpoint has
        /// an entry in pointsSpacing and divides evenly otherwise, with the smaller of MeshSize and
        /// segmentSpacing as the target piece length.
        /// </summary>
        public static Point2d[] DivideSegment(Line2d segment, Dictionary<Point2d, double> pointsSpacing, MeshGenerateOptions options, double segmentSpacing)
        {
            Point2d p1 = segment.Start, p2 = segment.End;
            double length = segment.Length;

            //Se ho definito lo spacing nei punti dei vertici del vertice
            if (pointsSpacing.TryGetValue(p1, out double ss) | pointsSpacing.TryGetValue(p2, out double ee))
            {
                // The non-short-circuit | runs both lookups, so ss and ee are both assigned. A
                // missing key leaves 0, which this line and the next replace with MeshSize.
                if (ss == 0.0) ss = options.MeshSize;
                if (ee == 0.0) ee = options.MeshSize;
                if (options.ForceEven)
                {
                    // Under ForceEven an end spacing may not exceed half the segment, which leaves
                    // room for at least two pieces. A segment of length 4 with ss = 3 ends up with
                    // ss = 2.
                    ss = Math.Min(ss, 0.5 * length);
                    ee = Math.Min(ee, 0.5 * length);
                }
                else
                {
                    // Without ForceEven an end spacing is capped only by the whole length.
                    ss = Math.Min(ss, length);
                    ee = Math.Min(ee, length);
                }

                // MeshSize also bounds the per-segment spacing. A segmentSpacing of
                // double.MaxValue, meaning no entry, leaves MeshSize alone.
                double tmp_segmentSpacing = Math.Min(options.MeshSize, segmentSpacing);
                double ratio = options.EdgeSpacingRatio;
                return DivideSegmentSpacing(p1, p2, ss, ee, tmp_segmentSpacing,
                                            ratio, options.ForceEven);
            }

            // Neither endpoint has a spacing entry, so the segment gets an even split at the same
            // target length.
            return EvenDivideSegment(p1, p2,
                                     Math.Min(options.MeshSize, segmentSpacing),
                                     options.ForceEven);
        }

        /// <summary>
        /// Divides a chain of segments in order and joins the pieces. Since each division leaves
        /// out its own end, the end of the last segment is appended after the loop; for a closed
        /// loop that point is the first start again.
        /// </summary>
        public static List<Point2d> BreakPolygonEven(MeshGenerateOptions options, IList<Line2d> segments, Dictionary<Point2d, double> pointsSpacing, List<(Line2d, double)> segmentsSpacing)
        {
            Point2d startPt = segments[segments.Count - 1].End;
            List<Point2d> allPts = new List<Point2d>();

            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                // The search uses Line2d.Equals. When nothing matches, FirstOrDefault returns the
                // default tuple (null, 0.0).
                var seg = segmentsSpacing.FirstOrDefault(s => s.Item1.Equals(segment));

                // The default tuple becomes double.MaxValue, meaning no segment spacing, which
                // DivideSegment then brings down to MeshSize.
                double curr_spacing = seg.Item1 == null && seg.Item2 == 0.0 ? double.MaxValue : seg.Item2;

                // Each piece list is appended in segment order, so the result runs along the chain
                // without repeating shared corners.
                allPts.AddRange(DivideSegment(segments[i], pointsSpacing, options, curr_spacing));
            }

            allPts.Add(startPt);

            return allPts;
        }

        /// <summary>
        /// Tells on which side of the angle bisector at a path corner the point lies.
        /// InsertPointInPath uses it to choose which of two neighbouring segments takes a point
        /// near their shared corner. With after true the corner is line.End, where line meets
        /// other_line next; with false it is line.Start, where other_line comes before.
        /// </summary>
        public static bool PointCheckBisector(Point2d point, Line2d line, Line2d other_line, bool after = true)
        {
            // Copies are rotated, so the caller's lines keep their positions.
            Line2d l1 = new Line2d(line);
            Line2d l2 = new Line2d(other_line);

            Point2d lineOrigin, bisectorEnd;

            if (after)
            {
                lineOrigin = new Point2d(line.End);
            }
            else
            {
                lineOrigin = new Point2d(line.Start);
            }

            // rotate lines so they originate in the same point
            l1.Rotate(lineOrigin, Math.PI / 2.0);
            // The two copies are turned by opposite quarter turns about the corner before their
            // directions are taken.
            l2.Rotate(lineOrigin, -Math.PI / 2.0);

            // generate normalized vectors from lines
            Vector2d v1, v2;
            if (after) // (origin->end)
            {
                // Each difference is divided by its line's length, giving unit vectors; the sum of
                // two unit vectors points midway between them.
                v1 = (Vector2d)((l1.Start - l1.End) / l1.Length);
                v2 = (Vector2d)((l2.End - l2.Start) / l2.Length);
            }
            else //(end->origin)
            {
                v1 = (Vector2d)((l1.End - l1.Start) / l1.Length);
                v2 = (Vector2d)((l2.Start - l2.End) / l2.Length);
            }

            // add normal vectors to get bisector
            Vector2d bisectorVec = v1 + v2;

            // generate bisector
            bisectorEnd = lineOrigin + bisectorVec;

            // calculate the 2 vectors from bisector origin to point and to bisector end
            double ax = bisectorEnd.X - lineOrigin.X;
            double ay = bisectorEnd.Y - lineOrigin.Y;
            double bx = point.X - lineOrigin.X;
            double by = point.Y - lineOrigin.Y;

            // if cross product is less than 0 then point lies to left of bisector
            double cross = ax * by - ay * bx;

            // A negative cross product puts the point clockwise of the bisector direction, with Y
            // up. For example, a bisector of (0,1) and a point offset of (1,0) give 0*0 - 1*1 =
            // -1, which returns true.
            if (cross < 0)
            {
                return true;
            }
            else
            {
                // A point exactly on the bisector is accepted only by the after test, whose corner
                // is the end of line; the before test rejects it.
                if (cross == 0 && after)
                    return true;
            }

            return false;
        }


        /// <summary>
        /// Splits a polyline at point when the point lies within distanceTolerance of one of its
        /// segments. It does nothing when the path is empty or already contains an equal point.
        /// </summary>
        public static void InsertPointInPath(List<Point2d> path, Point2d point, double distanceTolerance)
        {
            if (path.Count == 0) return;

            if (path.Contains(point))
                return;

            // The bound reads path.Count on every pass, so pieces made by an insert are visited as
            // well.
            for (int i = 0; i < path.Count - 1; i++)
            {
                Line2d segment = new Line2d(path[i], path[i + 1]);
                if (segment.IsPointOnLine(point, distanceTolerance))
                {
                    // An inner segment takes the point only if the point is on the accepted side
                    // of both corner bisectors. The first segment skips the before test and the
                    // last skips the after test, because they have no neighbour there.
                    if (i == 0 || PointCheckBisector(point, segment, new Line2d(path[i - 1], path[i]), false))
                    {
                        // i >= Count - 2 marks the last segment, so path[i + 2] is read only when
                        // it exists.
                        if (i >= path.Count - 2 || PointCheckBisector(point, segment, new Line2d(path[i + 1], path[i + 2]), true))
                        {
                            path.Insert(i + 1, point);

                            // Jumps over the new piece that starts at the inserted point; the next
                            // pass begins at the old path[i + 1].
                            i++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes points that lie within distanceTolerance of the point kept before them, one run
        /// of consecutive near-duplicates at a time.
        /// </summary>
        public static void CleanPointsInPath(List<Point2d> path, double distanceTolerance)
        {
            if (path.Count == 0) return;

            // Comparing squared distances saves a square root per pair.
            double sqrD2 = distanceTolerance * distanceTolerance;

            for (int i = 0; i < path.Count - 1; i++)
            {
                Point2d p1 = path[i];

                // j stays at i + 1, because each removal shifts the next candidate into that
                // index.
                int j = i + 1;
                while (j < path.Count)
                {
                    Point2d p2 = path[j];
                    if (p1.SquareDistanceTo(p2) <= sqrD2)
                    {
                        // When the close point is the last one, path[i] is removed instead, so the
                        // final point stays; for the closed rings built in RebuildShapeWithSpacing
                        // that point repeats the first. After this removal j equals the new Count
                        // and the while loop ends. Example with tolerance 0.1:
                        // (0,0),(0.05,0),(0.2,0) loses (0.05,0); (0.2,0) is then 0.2 away, so the
                        // loop stops.
                        if (j < path.Count - 1)
                            path.RemoveAt(j);
                        else
                            path.RemoveAt(i);
                    }
                    else break;
                }
            }
        }

        /// <summary>
        /// For each segment of path, finds the internalPath point nearest to it whose projection
        /// lies more than minDistanceLineVertices from both segment ends. If that point is closer
        /// than minPointDistance, the projection is inserted into path. Both the projection and the
        /// found point then get a spacing, and each is spread along its own list by
        /// UpdateClosestSpacing.
        /// </summary>
        public static void InsertPointsInPath(List<Point2d> path, List<Point2d> internalPath,
                                              double minPointDistance,
                                              Dictionary<Point2d, double> pointsSpacing,
                                              double spacingRatio,
                                              double minDistanceLineVertices = 5.0)
        {
            // Either list being empty means there is nothing to project.
            if (path.Count == 0 || internalPath.Count == 0) return;

            for (int i = 0; i < path.Count - 1; i++)
            {
                Point2d p1 = path[i];
                Point2d p2 = path[i + 1];

                Line2d l = new Line2d(p1, p2);

                Point2d projectedPt = null;
                Point2d closestPt = null;

                double closestDist = double.MaxValue;

                int idx = 0;
                // The last point of internalPath is skipped; in the closed rings built by
                // RebuildShapeWithSpacing it repeats the first.
                for (int j = 0; j < internalPath.Count - 1; j++)
                {
                    Point2d ptOp = internalPath[j];

                    // pt is the point Line2d.PointDistanceTo returns for ptOp, and dist below
                    // measures from ptOp to it.
                    Point2d pt = l.PointDistanceTo(ptOp);

                    // Projections within the margin of a segment end are ignored, so both new
                    // pieces come out longer than the margin (5.0 by default).
                    if (pt.DistanceTo(p1) > minDistanceLineVertices && pt.DistanceTo(p2) > minDistanceLineVertices)
                    {
                        double dist = ptOp.DistanceTo(pt);

                        if (projectedPt == null || dist < closestDist)
                        {
                            closestPt = ptOp;
                            projectedPt = pt;
                            closestDist = dist;
                            idx = j;
                        }
                    }
                }

                // After the insert at i + 1, the next pass works on the piece from projectedPt to
                // p2, which may take another point.
                if (projectedPt != null && closestDist < minPointDistance)
                {
                    path.Insert(i + 1, projectedPt);
                    // A path compared with itself has its nearest point moved on by the insert.
                    if (path == internalPath && idx > i) idx++;

                    // The gap between the two points is the starting spacing.
                    double spacing = closestDist;

                    if (pointsSpacing.TryGetValue(closestPt, out double value))
                    {
                        // Example with a stored value of 2: a gap of 4 is under 5, so spacing =
                        // min(4, 2) = 2. With a gap of 8 the other branch runs, and spacing
                        // becomes the CalcTerm of 2 at the term count CalcTermsCountRegular gives
                        // for ratio spacingRatio over 8.
                        if (closestDist < 2.5 * value)
                        {
                            spacing = Math.Min(spacing, value);
                        }
                        else
                        {
                            double count = GeometricProgression.CalcTermsCountRegular(value, spacingRatio, closestDist);
                            spacing = GeometricProgression.CalcTerm(value, count, spacingRatio);
                        }
                    }

                    // Neighbours are visited only when this point's spacing really dropped, so an
                    // update that changes nothing does not spread.
                    if (UpdatePointSpacing(pointsSpacing, projectedPt, spacing))
                    {
                        // Index i + 1 is the inserted projection, and its spacing is pushed both
                        // ways along path.
                        UpdateClosestSpacing(path, pointsSpacing, i + 1, spacing, false, spacingRatio);
                        UpdateClosestSpacing(path, pointsSpacing, i + 1, spacing, true, spacingRatio);
                    }

                    if (UpdatePointSpacing(pointsSpacing, closestPt, spacing))
                    {
                        // idx points into internalPath and was shifted above when internalPath is
                        // the same list as path.
                        UpdateClosestSpacing(internalPath, pointsSpacing, idx, spacing, false, spacingRatio);
                        UpdateClosestSpacing(internalPath, pointsSpacing, idx, spacing, true, spacingRatio);
                    }
                }
            }
        }

        /// <summary>
        /// Passes a spacing from path[pointIndex] to its neighbour in one direction. It recurses
        /// from there while the neighbour's stored value keeps dropping, and stops at the first
        /// neighbour whose value is already no larger.
        /// </summary>
        public static void UpdateClosestSpacing(List<Point2d> path, Dictionary<Point2d, double> pointsSpacing,
                                                int pointIndex, double pointSpacing, bool moveForward, double spacingRatio)
        {
            int mul;
            if (moveForward)
                mul = 1;
            else
                mul = -1;

            // Indices wrap modulo Count, so every list passed in is walked as a ring. C#'s % keeps
            // the sign of the left operand, so -1 has to be corrected on the next line.
            int closestIndex = (pointIndex + mul) % path.Count;

            if (closestIndex < 0) closestIndex += path.Count;

            // The last index is read as a repeat of index 0: going forward it becomes 0 and going
            // back it becomes Count - 2. Example with Count 5: forward from 3 reaches 4, which
            // becomes 0; backward from 0 gives -1, then 4, then 3.
            if (closestIndex == path.Count - 1)
            {
                if (moveForward)
                    closestIndex = 0;
                else
                    closestIndex = path.Count - 2;
            }

            Point2d closestPt = path[closestIndex];

            double dist = path[pointIndex].DistanceTo(path[closestIndex]);

            // The neighbour's spacing is the progression term grown from pointSpacing with factor
            // spacingRatio over the distance between the two points.
            double count = GeometricProgression.CalcTermsCountRegular(pointSpacing, spacingRatio, dist);
            double spacing = GeometricProgression.CalcTerm(pointSpacing, count, spacingRatio);

            if (UpdatePointSpacing(pointsSpacing, closestPt, spacing))
                UpdateClosestSpacing(path, pointsSpacing, closestIndex, spacing, moveForward, spacingRatio);
        }

        ///<returns>Restituisce vero se il valore di spacing è diminuito, oppure se non aveva un valore precedente. Con valore nullo o negativo non aggiorna e restituisce falso.</returns>
        public static bool UpdatePointSpacing(Dictionary<Point2d, double> pointsSpacing, Point2d point, double spacing)
        {
            bool isUpdated = false;
            if (spacing <= 0.0) return isUpdated;

            // Keeps the smallest value ever offered for each point. Since callers spread a change
            // only when this returns true, each recursion step here strictly lowers a stored
            // value.
            if (pointsSpacing.TryGetValue(point, out double actualDist))
            {
                if (spacing < actualDist)
                {
                    pointsSpacing[point] = spacing;
                    isUpdated = true;
                }
            }
            else
            {
                pointsSpacing[point] = spacing;
                isUpdated = true;
            }

            return isUpdated;
        }


        /// <summary>
        /// Fills its outputs as follows. shape is a clone of s1 whose exterior and hole points are
        /// replaced by subdivided ones. pointsSpacing and segmentsSpacing hold spacings by point
        /// and by segment, and stay empty unless UsePointSpacing is set. intersectionPaths holds
        /// the constrained paths clipped to the shape as connected runs of subdivided segments, and
        /// intersectionPoints holds the constrained points kept inside. Later steps read what
        /// earlier ones produced, so their order matters.
        /// </summary>
        public static void RebuildShapeWithSpacing(in Shape2d s1, in MeshGenerateOptions options,
                                                   in Point2d[][] internalConstrainedPaths,
                                                   in Point2d[] internalConstrainedPoints,
                                                   out Shape2d shape,
                                                   out Dictionary<Point2d, double> pointsSpacing,
                                                   out List<List<Line2d>> intersectionPaths,
                                                   out List<Point2d> intersectionPoints,
                                                   out List<(Line2d, double)> segmentsSpacing)
        {
            // The method works on a clone, so the polygons of s1 are never given new points.
            shape = (Shape2d)s1.Clone();

            pointsSpacing = new Dictionary<Point2d, double>();

            segmentsSpacing = new List<(Line2d, double)>();

            // Starts with one empty run, so Last() is valid from the very first segment.
            intersectionPaths = new List<List<Line2d>>(1) { new List<Line2d>() };

            #region Calcolo degli intersectionPaths
            if (internalConstrainedPaths != null)
            {
                for (int i = 0; i < internalConstrainedPaths.Length; i++)
                {
                    Point2d[] internalConstrainedPath = internalConstrainedPaths[i];

                    for (int j = 0; j < internalConstrainedPath.Length - 1; j++)
                    {
                        Line2d l = new Line2d(internalConstrainedPath[j], internalConstrainedPath[j + 1]);
                        // Each constrained segment is cut by shape.Intersection. No pieces ends
                        // the current run, a single piece equal to l extends it, and several
                        // pieces are appended one by one, with a new run opened wherever a piece
                        // does not start at the previous end.
                        Line2d[] intersects = shape.Intersection(l);
                        if (intersects.Length == 0)
                        {
                            if (intersectionPaths.Last().Count > 0)
                                intersectionPaths.Add(new List<Line2d>());
                        }
                        else if (intersects.Length == 1 && intersects[0] == l)
                        {
                            intersectionPaths.Last().Add(l);
                        }
                        else
                        {
                            for (int k = 0; k < intersects.Length; k++)
                            {
                                if (intersectionPaths.Last().Count > 0 &&
                                    intersectionPaths.Last().Last().End != intersects[k].Start)
                                    intersectionPaths.Add(new List<Line2d>());
                                intersectionPaths.Last().Add(intersects[k]);
                            }
                        }
                    }

                    // An empty run after every input path keeps separate paths from merging.
                    intersectionPaths.Add(new List<Line2d>());
                }
            }

            // Drops the empty separator runs.
            intersectionPaths.RemoveAll(l => l.Count == 0);

            // Collects every exterior and hole edge, so constrained segments lying along the
            // boundary can be found.
            List<Line3d> exteriorAndHoleLines = shape.Fill.Explode().ToList();

            if (shape.HasHoles)
            {
                for (int k = 0; k < shape.Holes.Length; k++)
                {
                    Polygon3d hole = shape.Holes[k];
                    exteriorAndHoleLines.AddRange(hole.Explode());
                }
            }

            for (int i = 0; i < intersectionPaths.Count; i++)
            {
                List<Line2d> ps = intersectionPaths[i];

                for (int j = ps.Count - 1; j >= 0; j--)
                {
                    Line2d intrcPathLine = ps[j];
                    for (int k = 0; k < exteriorAndHoleLines.Count; k++)
                    {
                        Line3d shapesLine = exteriorAndHoleLines[k];

                        if (
                            shapesLine.IsPointOnLine(intrcPathLine.Start, options.GeometryDistanceTolerance) &&
                            shapesLine.IsPointOnLine(intrcPathLine.End, options.GeometryDistanceTolerance)
                           )
                        {
                            // A segment with both ends on one boundary edge already lies on the
                            // boundary and is removed. Scanning j downward keeps RemoveAt from
                            // shifting items not yet visited.
                            ps.RemoveAt(j);
                            break;
                        }
                    }
                }
            }

            // inserisco nelle intersection path le inersection path delle vergini presenti (evitando quelle sovrapposte).
            for (int i = 0; i < intersectionPaths.Count; i++)
            {
                List<Line2d> ps = intersectionPaths[i];

                for (int j = ps.Count - 1; j >= 0; j--)
                {
                    Line2d pathLine = ps[j];

                    for (int k = 0; k < intersectionPaths.Count; k++)
                    {
                        List<Line2d> other_pss = intersectionPaths[k];

                        int jj = other_pss.Count - 1;

                        double offsetDistance = options.GeometryDistanceTolerance;

                        // Inside the same run only later segments are compared, so a segment is
                        // never matched with itself; other runs are scanned in full, last to
                        // first.
                        while (k == i ? jj > j : jj >= 0)
                        {
                            Line2d other_line = other_pss[jj];

                            // pathLine lies along other_line when both its ends are within
                            // tolerance of it.
                            if (other_line.IsPointOnLine(pathLine.Start, offsetDistance) &&
                                other_line.IsPointOnLine(pathLine.End, offsetDistance))
                            {
                                // aggiungo e tolgo punti alla linea in modo da combaciare con le altre spezzate
                                List<Point2d> interiorsPath = new List<Point2d>(2)
                                {
                                    other_line.Start,
                                    other_line.End
                                };
                                // Example: for other_line (0,0)-(10,0) and pathLine (3,0)-(6,0),
                                // if both ends are inserted, interiorsPath becomes
                                // (0,0),(3,0),(6,0),(10,0), giving the pieces 0-3, 3-6 and 6-10.
                                InsertPointInPath(interiorsPath, pathLine.Start, offsetDistance);
                                InsertPointInPath(interiorsPath, pathLine.End, offsetDistance);

                                List<Line2d> interiors = new List<Line2d>();
                                for (int a = 0; a < interiorsPath.Count - 1; a++)
                                {
                                    interiors.Add(new Line2d(interiorsPath[a], interiorsPath[a + 1]));
                                }

                                //tolgo le sovrapposizioni
                                for (int a = 0; a < interiors.Count; a++)
                                {
                                    // The piece matching pathLine in either direction is dropped,
                                    // because pathLine itself stays in its run; in the example 3-6
                                    // goes and 0-3 and 6-10 remain.
                                    if ((interiors[a].Start.DistanceTo(pathLine.Start) < offsetDistance &&
                                        interiors[a].End.DistanceTo(pathLine.End) < offsetDistance) ||
                                        (interiors[a].Start.DistanceTo(pathLine.End) < offsetDistance &&
                                        interiors[a].End.DistanceTo(pathLine.Start) < offsetDistance))
                                        interiors.RemoveAt(a);
                                }

                                // other_line is swapped in place for the remaining pieces,
                                // inserted back to front at jj so they end up in order.
                                other_pss.RemoveAt(jj);
                                for (int a = interiors.Count - 1; a >= 0; a--)
                                {
                                    other_pss.Insert(jj, interiors[a]);
                                }

                                // For each pathLine, at most one overlap is handled per run k.
                                break;
                            }

                            jj--;
                        }
                    }
                }
            }

            // divido le intersectionPath nei casi in cui non siano connesse tra loro
            for (int i = 0; i < intersectionPaths.Count; i++)
            {
                var interP = intersectionPaths[i];

                for (int j = 0; j < interP.Count - 1; j++)
                {
                    Line2d l1 = interP[j];
                    Line2d l2 = interP[j + 1];
                    // At the first gap the tail from j + 1 moves to a new run added at the end of
                    // intersectionPaths. The outer loop reaches that run later, so any further
                    // gaps in it are split too. Removing the tail also ends this inner loop.
                    if (l1.End != l2.Start)
                    {
                        List<Line2d> other_intsP = new List<Line2d>();
                        for (int k = interP.Count - 1; k >= j + 1; k--)
                        {
                            var other_l = interP[k];
                            other_intsP.Add(other_l);
                            interP.RemoveAt(k);
                        }
                        // The tail was gathered back to front, and Reverse puts it back in order.
                        other_intsP.Reverse();
                        intersectionPaths.Add(other_intsP);
                    }
                }
            }

            intersectionPaths.RemoveAll(l => l.Count == 0);

            // elenco punti di internalConstrainedPoints all'interno della shape, ridondanza dei punti
            intersectionPoints = new List<Point2d>();
            if (internalConstrainedPoints != null)
            {
                Polygon2d exteriorShape = shape.Fill2d;
                Polygon2d[] holeShapes = Array.Empty<Polygon2d>();
                if (shape.HasHoles)
                    holeShapes = shape.Holes2d;

                for (int i = 0; i < internalConstrainedPoints.Length; i++)
                {
                    Point2d p = internalConstrainedPoints[i];

                    // isInside is set when p matches, within tolerance, a vertex of the exterior,
                    // of a hole or of a run. Such points already exist and are skipped. Only
                    // points that match none and pass IsPointInside(p, 0.0001) are kept.
                    bool isInside = false;

                    foreach (var point in exteriorShape)
                    {
                        if (p.DistanceTo(point) < options.GeometryDistanceTolerance)
                        {
                            isInside = true;
                            break;
                        }
                    }

                    if (!isInside)
                    {
                        foreach (var item in holeShapes)
                        {
                            foreach (var point in item)
                            {
                                if (p.DistanceTo(point) < options.GeometryDistanceTolerance)
                                {
                                    isInside = true;
                                    break;
                                }
                            }

                            if (isInside)
                                break;
                        }

                        if (!isInside)
                        {
                            foreach (var item in intersectionPaths)
                            {
                                // A run's vertices are its first start plus every segment end.
                                if (item.Count > 0 && p.DistanceTo(item[0].Start) < options.GeometryDistanceTolerance)
                                {
                                    isInside = true;
                                    break;
                                }

                                foreach (var point in item)
                                {
                                    if (p.DistanceTo(point.End) < options.GeometryDistanceTolerance)
                                    {
                                        isInside = true;
                                        break;
                                    }
                                }

                                if (isInside)
                                    break;
                            }

                            if (!isInside && shape.IsPointInside(p, 0.0001))
                                intersectionPoints.Add(p);
                        }
                    }
                }
            }
            #endregion

            // The exterior becomes a closed point list with its first point repeated at the end.
            // This matches how CleanPointsInPath, InsertPointsInPath and UpdateClosestSpacing
            // treat the last point.
            List<Point2d> mainExternalShape = (shape.Fill2d.Points.Concat(new[] { shape.Fill2d.Points[0] })).ToList();

            List<Point2d>[] mainHolesShape;
            if (shape.Holes != null)
            {
                // Each hole is closed the same way.
                mainHolesShape = shape.Holes2d
                                      .Select(h => (h.Points.Concat(new[] { h.Points[0] })).ToList())
                                      .ToArray();
            }
            else
            {
                mainHolesShape = Array.Empty<List<Point2d>>();
            }

            // Gives both ends of each edge the smaller of MeshSize and 0.49 times the edge length,
            // keeping the minimum at each point. Since 0.49 + 0.49 < 1, the two end spacings of an
            // edge add up to less than its length. Example: an edge of 10 with MeshSize 8 gives
            // 4.9 at both ends.
            void UpdateShapeSpacing(MeshGenerateOptions options, Dictionary<Point2d, double> pointsSpacing,
                                    List<Point2d> holeShape)
            {
                for (int i = 0; i < holeShape.Count - 1; i++)
                {
                    Point2d p1 = holeShape[i];
                    Point2d p2 = holeShape[i + 1];

                    Line2d l = new Line2d(p1, p2);

                    double spacing = Math.Min(0.49 * l.Length, options.MeshSize);
                    if (spacing > 0.0)
                    {
                        UpdatePointSpacing(pointsSpacing, p1, spacing);
                        UpdatePointSpacing(pointsSpacing, p2, spacing);
                    }
                }
            }

            // Snaps point onto the first group point the BVH finds within distanceTolerance by
            // overwriting its X and Y. Every list holding that same Point2d object sees the move.
            // The BVH indices are read as indices into the list passed in, so the BVH must be
            // built from that list in the same order.
            bool TryCollapseToOtherGroup(List<Point2d> mainExternalShape, double distanceTolerance, SphereBVH bvhMainExternalShape, Point2d point)
            {
                // calcolo dei punti da cui partire per collassare la mesh

                List<int> intersectionsExt = bvhMainExternalShape.GetIntersections(point, distanceTolerance);
                if (intersectionsExt.Count > 0)
                {
                    Point2d tmp = mainExternalShape[intersectionsExt[0]];
                    point.X = tmp.X;
                    point.Y = tmp.Y;

                    return true;
                }

                return false;
            }

            // contiene tutti i punti di tutte le constrained path sul vertice.
            List<Point2d>[] mainConstrainedPaths;

            if (intersectionPaths != null && intersectionPaths.Count > 0)
            {
                // Each run becomes a point list: the start of every segment plus the final end.
                mainConstrainedPaths = new List<Point2d>[intersectionPaths.Count];
                for (int i = 0; i < intersectionPaths.Count; i++)
                {
                    mainConstrainedPaths[i] = new List<Point2d>();
                    mainConstrainedPaths[i].AddRange(intersectionPaths[i].Select(l => l.Start));
                    mainConstrainedPaths[i].Add(intersectionPaths[i][intersectionPaths[i].Count - 1].End);
                }
            }
            else mainConstrainedPaths = Array.Empty<List<Point2d>>();

            // inserisco punti presenti nella constrainedPath sulle path non intersecate del vertice ed aggiungo tutti i punti delle constrained path alle intersezioni

            for (int i = 0; i < intersectionPoints.Count; i++)
            {
                // Each kept constrained point splits the exterior, the holes and the constrained
                // paths wherever it falls on a segment within tolerance.
                Point2d p = intersectionPoints[i];

                InsertPointInPath(mainExternalShape, p, options.GeometryDistanceTolerance);

                for (int k = 0; k < mainHolesShape.Length; k++)
                {
                    //aggiungo punti delle path constrainte agli estremi delle path dei buchi
                    InsertPointInPath(mainHolesShape[k], p, options.GeometryDistanceTolerance);
                }

                for (int k = 0; k < mainConstrainedPaths.Length; k++)
                {
                    InsertPointInPath(mainConstrainedPaths[k], p, options.GeometryDistanceTolerance);
                }
            }

            // Faccio lo stesso anche per i punti restituiti dall'intersezione

            for (int i = 0; i < intersectionPaths.Count; i++)
            {
                for (int j = 0; j < intersectionPaths[i].Count; j++)
                {
                    var l = intersectionPaths[i][j];
                    // Run endpoints are inserted into every list. In the list built from the same
                    // run, the Contains check makes this do nothing.
                    InsertPointInPath(mainExternalShape, l.Start, options.GeometryDistanceTolerance);
                    InsertPointInPath(mainExternalShape, l.End, options.GeometryDistanceTolerance);

                    for (int k = 0; k < mainHolesShape.Length; k++)
                    {
                        InsertPointInPath(mainHolesShape[k], l.Start, options.GeometryDistanceTolerance);
                        InsertPointInPath(mainHolesShape[k], l.End, options.GeometryDistanceTolerance);
                    }

                    for (int k = 0; k < mainConstrainedPaths.Length; k++)
                    {
                        InsertPointInPath(mainConstrainedPaths[k], l.Start, options.GeometryDistanceTolerance);
                        InsertPointInPath(mainConstrainedPaths[k], l.End, options.GeometryDistanceTolerance);
                    }
                }
            }

            // cerco i punti di convergenza tra le path e le aggiungo a entrambe
            for (int i = 0; i < mainConstrainedPaths.Length; i++)
            {
                List<Point2d> item1 = mainConstrainedPaths[i];
                for (int j = 0; j < item1.Count - 1; j++)
                {
                    Point2d p1 = item1[j];
                    Point2d p2 = item1[j + 1];
                    Line2d l1 = new Line2d(p1, p2);
                    for (int k = i + 1; k < mainConstrainedPaths.Length; k++)
                    {
                        List<Point2d> item2 = mainConstrainedPaths[k];
                        for (int t = 0; t < item2.Count - 1; t++)
                        {
                            Point2d p3 = item2[t];
                            Point2d p4 = item2[t + 1];
                            Line2d l2 = new Line2d(p3, p4);

                            // A crossing between two different constrained paths is inserted into
                            // both, so both get a vertex there.
                            if (l1.GetIntersection(l2, out Point2d ptInt, 0.0001))
                            {
                                InsertPointInPath(item1, ptInt, options.GeometryDistanceTolerance);
                                InsertPointInPath(item2, ptInt, options.GeometryDistanceTolerance);

                                // The insert split segment t of item2, so t++ jumps over the new
                                // piece; l1 keeps its old ends for the rest of these loops.
                                t++;
                            }
                        }
                    }
                }
            }

            // pulisco tutti i punti troppo vicini tra di loro.
            CleanPointsInPath(mainExternalShape, options.GeometryDistanceTolerance);
            for (int i = 0; i < mainHolesShape.Length; i++)
            {
                CleanPointsInPath(mainHolesShape[i], options.GeometryDistanceTolerance);
            }
            for (int i = 0; i < mainConstrainedPaths.Length; i++)
            {
                CleanPointsInPath(mainConstrainedPaths[i], options.GeometryDistanceTolerance);
            }

            // ora si collassano nei punti limiti più vicini chi dista troppo poco
            SphereBVH bvhMainExternalShape = new SphereBVH(mainExternalShape.Select(p => new Point3d(p.X, p.Y, 0.0)));
            // Hole BVHs are built lazily and only for holes k < i, by which time hole k's points
            // have already been snapped. The group order sets precedence: the exterior first, then
            // earlier holes.
            SphereBVH[] bvhMainHolesShape = new SphereBVH[mainHolesShape.Length];

            for (int i = 0; i < mainHolesShape.Length; i++)
            {
                for (int j = 0; j < mainHolesShape[i].Count; j++)
                {
                    Point2d curr_point = mainHolesShape[i][j];
                    // A hole point that snaps to the exterior is not compared with other holes.
                    if (TryCollapseToOtherGroup(mainExternalShape, options.GeometryDistanceTolerance,
                                                bvhMainExternalShape, curr_point))
                        continue;

                    for (int k = 0; k < i; k++)
                    {
                        if (bvhMainHolesShape[k] == null)
                        {
                            bvhMainHolesShape[k] = new SphereBVH(mainHolesShape[k].Select(p => new Point3d(p.X, p.Y, 0.0)));
                        }
                        if (TryCollapseToOtherGroup(mainHolesShape[k], options.GeometryDistanceTolerance, bvhMainHolesShape[k], curr_point))
                            break;
                    }
                }
            }

            // Kept constrained points snap to the exterior first, then to the first hole that has
            // a point close enough.
            for (int i = 0; i < intersectionPoints.Count; i++)
            {
                Point2d curr_point = intersectionPoints[i];

                if (TryCollapseToOtherGroup(mainExternalShape, options.GeometryDistanceTolerance, bvhMainExternalShape, curr_point))
                    continue;

                for (int k = 0; k < mainHolesShape.Length; k++)
                {
                    if (bvhMainHolesShape[k] == null)
                    {
                        bvhMainHolesShape[k] = new SphereBVH(mainHolesShape[k].Select(p => new Point3d(p.X, p.Y, 0.0)));
                    }
                    if (TryCollapseToOtherGroup(mainHolesShape[k], options.GeometryDistanceTolerance, bvhMainHolesShape[k], curr_point))
                        break;
                }
            }

            // This BVH is built after the constrained points were snapped, so it uses their final
            // positions.
            SphereBVH bvhtMainIntersectionPoints = new SphereBVH(intersectionPoints.Select(p => new Point3d(p.X, p.Y, 0.0)));
            SphereBVH[] bvhMpPoints = new SphereBVH[mainConstrainedPaths.Length];
            for (int i = 0; i < mainConstrainedPaths.Length; i++)
            {
                for (int j = 0; j < mainConstrainedPaths[i].Count; j++)
                {
                    Point2d curr_point = mainConstrainedPaths[i][j];
                    // Path points snap to the first group that matches, in this order: the
                    // exterior, the holes, the constrained points, then earlier paths.
                    if (TryCollapseToOtherGroup(mainExternalShape, options.GeometryDistanceTolerance, bvhMainExternalShape, curr_point))
                        continue;

                    bool isInHole = false;
                    for (int k = 0; k < mainHolesShape.Length; k++)
                    {
                        if (bvhMainHolesShape[k] == null)
                        {
                            bvhMainHolesShape[k] = new SphereBVH(mainHolesShape[k].Select(p => new Point3d(p.X, p.Y, 0.0)));
                        }
                        if (TryCollapseToOtherGroup(mainHolesShape[k], options.GeometryDistanceTolerance, bvhMainHolesShape[k], curr_point))
                        {
                            isInHole = true;
                            break;
                        }
                    }
                    if (isInHole)
                        continue;

                    if (TryCollapseToOtherGroup(intersectionPoints, options.GeometryDistanceTolerance,
                                                bvhtMainIntersectionPoints, curr_point))
                        continue;

                    for (int k = 0; k < i; k++)
                    {
                        if (bvhMpPoints[k] == null)
                        {
                            bvhMpPoints[k] = new SphereBVH(mainConstrainedPaths[k].Select(p => new Point3d(p.X, p.Y, 0.0)));
                        }
                        if (TryCollapseToOtherGroup(mainConstrainedPaths[k], options.GeometryDistanceTolerance, bvhMpPoints[k], curr_point))
                            break;
                    }
                }
            }

            // Spacing is derived only when UsePointSpacing is set. Otherwise pointsSpacing and
            // segmentsSpacing stay empty, and every division below is even with MeshSize as the
            // target.
            if (options.UsePointSpacing)
            {
                Dictionary<Line2d, double> curr_segmentsSpacing = new Dictionary<Line2d, double>(new ReferenceComparer<Line2d>());

                // All snapping is finished before the first spacing is stored, so the points used
                // as keys from here on no longer move.
                UpdateShapeSpacing(options, pointsSpacing, mainExternalShape);
                for (int i = 0; i < mainHolesShape.Length; i++)
                {
                    UpdateShapeSpacing(options, pointsSpacing, mainHolesShape[i]);
                }

                // divido ai bordi i punti degli holeShape in punti con spacifico spacing per ogni punto
                for (int i = 0; i < mainHolesShape.Length; i++)
                {
                    // Hole points that come within 0.8 * MeshSize of an exterior edge are
                    // projected onto it. The exterior then gets a vertex facing them, with
                    // spacings taken from the gap.
                    InsertPointsInPath(mainExternalShape, mainHolesShape[i],
                                       0.8 * options.MeshSize,
                                       pointsSpacing, options.EdgeSpacingRatio);
                }

                for (int i = 0; i < mainConstrainedPaths.Length; i++)
                {
                    for (int j = 0; j < mainHolesShape.Length; j++)
                    {
                        // Does the same for each constrained path against each hole.
                        InsertPointsInPath(mainConstrainedPaths[i], mainHolesShape[j],
                                           0.8 * options.MeshSize,
                                           pointsSpacing, options.EdgeSpacingRatio);
                    }
                }

                for (int i = 0; i < mainConstrainedPaths.Length; i++)
                {
                    for (int j = 0; j < mainConstrainedPaths.Length; j++)
                    {
                        // Compares paths with each other using the wider reach of 1.2 * MeshSize.
                        // When i == j a path is compared with itself, which InsertPointsInPath
                        // handles by adjusting idx.
                        InsertPointsInPath(mainConstrainedPaths[i], mainConstrainedPaths[j],
                                           1.2 * options.MeshSize,
                                           pointsSpacing, options.EdgeSpacingRatio);
                    }
                }

                // calcolo la semilarghezza per ogni segmento e ne estraggo la minima distanza in cui effettuare lo split
                List<Line2d> interiors = new List<Line2d>();

                // interiors gathers every current edge of the exterior, the holes and the paths,
                // in that order.
                for (int i = 0; i < mainExternalShape.Count - 1; i++)
                {
                    interiors.Add(new Line2d(mainExternalShape[i], mainExternalShape[i + 1]));
                }

                for (int i = 0; i < mainHolesShape.Length; i++)
                {
                    for (int j = 0; j < mainHolesShape[i].Count - 1; j++)
                    {
                        interiors.Add(new Line2d(mainHolesShape[i][j], mainHolesShape[i][j + 1]));
                    }
                }

                for (int i = 0; i < mainConstrainedPaths.Length; i++)
                {
                    for (int j = 0; j < mainConstrainedPaths[i].Count - 1; j++)
                    {
                        interiors.Add(new Line2d(mainConstrainedPaths[i][j], mainConstrainedPaths[i][j + 1]));
                    }
                }

                // For each edge only earlier edges are searched, and the one Line2d.AreOffset
                // reports with the smallest delta (tolerance 1.0) is kept.
                for (int i = interiors.Count - 1; i >= 0; i--)
                {
                    Line2d l1 = interiors[i];
                    double minDist = double.MaxValue;
                    Line2d line = null;

                    for (int j = i - 1; j >= 0; j--)
                    {
                        Line2d l2 = interiors[j];
                        if (Line2d.AreOffset(l2, l1, out double delta, 1.0) && delta < minDist)
                        {
                            line = l2;
                            minDist = delta;
                        }
                    }

                    // An offset above 2 and up to twice MeshSize sets half the offset as the
                    // spacing of both edges, keeping any smaller value already there. Example with
                    // MeshSize 10: edges 6 apart both get 3, while edges 1.5 or 25 apart get
                    // nothing.
                    if (minDist > 2.0 && minDist <= 2.0 * options.MeshSize)
                    {
                        if (curr_segmentsSpacing.TryGetValue(l1, out double dd))
                        {
                            curr_segmentsSpacing[l1] = Math.Min(minDist * 0.5, dd);
                        }
                        else
                        {
                            curr_segmentsSpacing[l1] = minDist * 0.5;
                        }

                        if (curr_segmentsSpacing.TryGetValue(line, out dd))
                        {
                            curr_segmentsSpacing[line] = Math.Min(minDist * 0.5, dd);
                        }
                        else
                        {
                            curr_segmentsSpacing[line] = minDist * 0.5;
                        }
                    }
                }

                // Turned into the tuple list that later callers search with Line2d.Equals.
                segmentsSpacing = curr_segmentsSpacing.Select(k => (k.Key, k.Value)).ToList();
            }

            // The exterior is rebuilt from DivideSegment pieces, and no closing point is appended
            // here.
            List<Point2d> tmpPts = new List<Point2d>();
            {
                for (int i = 0; i < mainExternalShape.Count - 1; i++)
                {
                    Line2d segment = new Line2d(mainExternalShape[i], mainExternalShape[i + 1]);
                    var seg = segmentsSpacing.FirstOrDefault(s => s.Item1.Equals(segment));

                    // The default tuple (null, 0.0) again means no segment spacing.
                    double curr_spacing = seg.Item1 == null && seg.Item2 == 0.0 ? double.MaxValue : seg.Item2;

                    Point2d[] divPts = DivideSegment(segment, pointsSpacing, options, curr_spacing);
                    tmpPts.AddRange(divPts);
                }
            }

            Polygon3d mainExterior = shape.Fill;
            Point3d[] newPoints = new Point3d[tmpPts.Count];
            int ii = 0;
            foreach (Point2d p in tmpPts)
            {
                newPoints[ii] = ((Point3d)p);
                ii++;
            }
            // The new points are assigned to shape.Fill, the clone's exterior; each Point2d is
            // cast to Point3d.
            mainExterior.Points = newPoints;

            for (int i = 0; i < mainHolesShape.Length; i++)
            {
                List<Line2d> segments = new List<Line2d>();

                for (int j = 0; j < mainHolesShape[i].Count - 1; j++)
                {
                    segments.Add(new Line2d(mainHolesShape[i][j], mainHolesShape[i][j + 1]));
                }
                // BreakPolygonEven appends the hole's closing point after the pieces.
                List<Point2d> pts = BreakPolygonEven(options, segments, pointsSpacing, segmentsSpacing);
                Polygon3d hole = shape.Holes[i];
                ii = 0;
                newPoints = new Point3d[pts.Count];
                foreach (Point2d p in pts)
                {
                    newPoints[ii] = ((Point3d)p);
                    ii++;
                }
                hole.Points = newPoints;
            }

            for (int i = 0; i < mainConstrainedPaths.Length; i++)
            {
                var subPts = new List<Point2d>();

                for (int j = 0; j < mainConstrainedPaths[i].Count - 1; j++)
                {
                    Line2d segment = new Line2d(mainConstrainedPaths[i][j], mainConstrainedPaths[i][j + 1]);
                    var seg = segmentsSpacing.FirstOrDefault(s => s.Item1.Equals(segment));

                    double curr_spacing = seg.Item1 == null && seg.Item2 == 0.0 ? double.MaxValue : seg.Item2;

                    Point2d[] divPts = DivideSegment(segment, pointsSpacing, options, curr_spacing);

                    subPts.AddRange(divPts);
                }

                // The path is open, so its last point is added once after the pieces.
                subPts.Add(mainConstrainedPaths[i][mainConstrainedPaths[i].Count - 1]);

                List<Line2d> lines = new List<Line2d>();
                for (int j = 0; j < subPts.Count - 1; j++)
                {
                    lines.Add(new Line2d(subPts[j], subPts[j + 1]));
                }
                // Index i lines up because mainConstrainedPaths was built one to one from
                // intersectionPaths after its last RemoveAll.
                intersectionPaths[i] = lines;
            }
        }

        /// <summary>
        /// Shoelace formula, positive for counter-clockwise order with Y up. Example:
        /// (0,0),(1,0),(0,1) gives 0.5, and swapping the last two points gives -0.5.
        /// </summary>
        public static double TriangleArea2d(IPoint2d p0, IPoint2d p1, IPoint2d p2, bool signed = true)
        {
            double area = 0.5 * ((p0.X * (p1.Y - p2.Y)) + (p1.X * (p2.Y - p0.Y)) + (p2.X * (p0.Y - p1.Y)));
            if (signed)
                return area;
            return Math.Abs(area);
        }

        /// <summary>
        /// http://classes.soe.ucsc.edu/cmps160/Fall10/resources/barycentricInterpolation.pdf
        /// </summary>
        /// <returns>(Alpha, Beta, Gamma)</returns>
        /// <param name="areaSigned">Can be generated when calling TriangleArea2d</param>
        public static (double, double, double) TriangleAreaCoordinate2d(IPoint2d p0, IPoint2d p1, IPoint2d p2, IPoint2d p, double areaSigned = double.NegativeInfinity)
        {
            // Calculate the signed area of the triangle if not provided it with the first three points
            if (areaSigned == double.NegativeInfinity)
                areaSigned = TriangleArea2d(p0, p1, p2, true);

            // Each coordinate is the signed area of the triangle with one corner replaced by p,
            // divided by the full signed area. The three sum to 1, and a negative one puts p
            // outside, beyond the side facing that corner. Example: with the triangle
            // (0,0),(1,0),(0,1) and p=(0.25,0.25), the result is 0.5, 0.25 and 0.25.
            double alpha = TriangleArea2d(p, p1, p2, true) / areaSigned;
            double beta = TriangleArea2d(p0, p, p2, true) / areaSigned;
            double gamma = TriangleArea2d(p0, p1, p, true) / areaSigned;
            return (alpha, beta, gamma);
        }

        /// <summary>
        /// Builds an equilateral triangle around the offset box. Its base lies on the box's bottom
        /// edge and its two other sides pass through the box's top corners.
        /// </summary>
        public static (Point2d a, Point2d b, Point2d c) GetOuterTriangle(BoundingBox2d bound, double offset)
        {
            BoundingBox2d bd = GetOuterRectangle(bound, offset);
            double width = bd.Size.X;
            double height = bd.Size.Y;
            //la seguente trianglue è rappresenta nel verso giusto con high_y > low_y
            // all'interno di quest'area son rappresentati tutti i punti
            //
            //                  c
            //                  ^
            //               . / \ .
            //          . '   /   \   ' .
            //      . '      /     \      ' .
            // a <- - - - - -*- - - - - - - -> b
            //

            Point2d m2 = new Point2d(bd.Min.X + 0.5 * width, bd.Min.Y);

            // With t = tan 30°, the base reaches height*t past each bottom corner and the apex
            // sits above the bottom midpoint at height + (width/2)/t, so both sides rise at 60°.
            // Example with width 2 and height 1: a2 = Min - (0.577, 0), b = Min + (2.577, 0) and c
            // = (Min.X + 1, Min.Y + 2.732). The base is 3.155, and 3.155 * √3/2 = 2.732.
            double a = Math.Tan((30.0).ToRadians());
            double heighttriangleBaseLeft = height * a;
            double heighttriangleBaseRight = 0.5 * width / a;

            Point2d a2 = bd.Min - new Point2d(heighttriangleBaseLeft, 0);
            Point2d b = bd.Min + new Point2d(width + heighttriangleBaseLeft, 0);
            Point2d c = m2 + new Point2d(0.0, height + heighttriangleBaseRight);

            return (a2, b, c);
        }

        /// <summary>
        /// Offset is applied to a clone, so the box passed in is not handed to Offset.
        /// </summary>
        public static BoundingBox2d GetOuterRectangle(BoundingBox2d bound, double offset)
        {
            BoundingBox2d result = bound.Clone() as BoundingBox2d;
            result.Offset(offset);

            return result;
        }

        /// <summary>
        /// Builds a one-face half-edge mesh from the three corners and marks every vertex and edge
        /// as Boundary.
        /// </summary>
        public static MeshHe GetMeshOuterTriangle(Point2d p0, Point2d p1, Point2d p2)
        {
            MeshHe mesh = new MeshHe();
            mesh.AddFaceMesh(new Point3d[] { p0, p1, p2 });

            foreach (var item in mesh.Vertices)
            {
                item.MarkVertex = Mark.Boundary;
            }
            foreach (var item in mesh.Edges)
            {
                item.MarkEdge = Mark.Boundary;
            }

            return mesh;
        }

        /// <summary>
        /// Makes two triangles that share the diagonal from Min to Max, both listed with the same
        /// turning order.
        /// </summary>
        public static MeshHe GetMeshOuterRectangle(BoundingBox2d bound)
        {
            MeshHe mesh = new MeshHe();
            Point2d p1 = bound.Min;
            Point2d p2 = new Point2d(bound.Max.X, bound.Min.Y);
            Point2d p3 = bound.Max;
            Point2d p4 = new Point2d(bound.Min.X, bound.Max.Y);

            mesh.AddFaceMesh(new Point3d[] { p1, p2, p3 });
            mesh.AddFaceMesh(new Point3d[] { p3, p4, p1 });

            foreach (var item in mesh.Vertices)
            {
                item.MarkVertex = Mark.Boundary;
            }
            foreach (var item in mesh.Edges)
            {
                // Only edges missing a face on one side are marked, so the four sides become
                // Boundary and the shared diagonal is left as it was.
                if (item.LeftFace == null || item.RightFace == null)
                    item.MarkEdge = Mark.Boundary;
            }

            return mesh;
        }

        /// <summary>
        /// Given a triple with coordinates (A,B,C) in counter clockwise,
        /// returns true if the point D lies in the circumcircle of them;
        /// Calculated with this matrix determinant:
        /// 
        ///    --                   --
        ///   | A.x   A.y   A.x²+A.y² 1 |
        /// M= | B.x   B.y   B.x²+B.y² 1 |
        ///   | C.x   C.y   C.x²+C.y² 1 |
        ///   | D.x   D.y   D.x²+D.y² 1 |
        ///    --                   --
        /// 
        /// Remembering that determinate changes in sign when two columns are swapped.
        /// </summary>
        public static bool PointLiesInCircumcircle(IPoint2d A, IPoint2d B, IPoint2d C, IPoint2d D)
        {

            // Moving every point by -D reduces the 4x4 determinant to the 3x3 computed below.
            double a1 = A.X - D.X;
            double a2 = B.X - D.X;
            double a3 = C.X - D.X;
            double b1 = A.Y - D.Y;
            double b2 = B.Y - D.Y;
            double b3 = C.Y - D.Y;
            double c1 = a1 * a1 + b1 * b1;
            double c2 = a2 * a2 + b2 * b2;
            double c3 = a3 * a3 + b3 * b3;

            double det = a1 * (b2 * c3 - c2 * b3) - a2 * (b1 * c3 - c1 * b3) + a3 * (b1 * c2 - c1 * b2);
            // Zero counts as inside, so a point on the circle returns true. Example: A=(1,0),
            // B=(0,1), C=(-1,0) (counter-clockwise) and D=(0,0) give c1=c2=c3=1 and det = 1 + 0 +
            // 1 = 2, which is inside.
            return det >= 0.0d;
            /*
             * Il cambio di segno è dato dal cambio di vertici all'interno del triangolo (ore/antiorario) 
             * 
             * Se D escluso:
             *                                                     
             *        A                         D                        
             *       / \                          \ '.                    
             *      /   \                          \   '.                 
             *     /     \                          \     '.              
             *   B---------C                        A------B---C  
             *   
             * Se D incluso:
             *                                                                 
             *          A                         D                             
             *         / \                          \ '.                        
             *   D -> />>>o                          \ o<<< <- B-A-C -> det > 0 
             *       /_______\                        \_________\               
             *      B         C                        A         B-C 
             */
        }

        /// <summary>
        /// Builds script text with a text label P_&lt;Id&gt; at each vertex and one 3D face per
        /// face. With faces null the whole mesh is written; otherwise only the given faces and the
        /// vertices they use, each collected once in a HashSet with ReferenceComparer.
        /// </summary>
        public static string MakeAcadScript<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                                                                                                                        IEnumerable<TFace> faces = null)
                                                                                                                        where TVertex : MeshVertex, new()
                                                                                                                        where TFace : MeshFace, new()
                                                                                                                        where TEdge : MeshEdge, new()
                                                                                                                        where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                                                                                                                        where TCollectionFace : IMeshBaseCollection<TFace>, new()
                                                                                                                        where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {
            TFace[] cmtFaces;
            TVertex[] cmtVertex;

            if (faces == null)
            {
                cmtFaces = mesh.Faces.ToArray();
                cmtVertex = mesh.Vertices.ToArray();
            }
            else
            {
                cmtFaces = faces.ToArray();
                HashSet<TVertex> fcVertices = new HashSet<TVertex>(new ReferenceComparer<TVertex>());
                foreach (var item in faces)
                {
                    var vs = mesh.GetFaceVertices(item);
                    for (int i = 0; i < vs.Length; i++)
                    {
                        var v = vs[i];
                        fcVertices.Add(v);
                    }
                }
                cmtVertex = fcVertices.ToArray();
            }

            StringBuilder sb = new StringBuilder();

            double textHeight = 1.0;
            double textOrientation = 0.0;

            foreach (var v in cmtVertex)
            {
                sb.AppendLine("-TESTO");
                // InvariantCulture keeps '.' as the decimal mark, since ',' separates the
                // coordinates.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v.X, v.Y, v.Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}", textHeight));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}", textOrientation));
                sb.AppendLine(string.Format("P_{0}", v.Id));
            }

            bool isFirst = true;
            foreach (var f in cmtFaces)
            {
                // Each face after the first is preceded by two empty lines.
                if (!isFirst)
                {
                    sb.AppendLine("");
                    sb.AppendLine("");
                }
                else
                {
                    isFirst = false;
                }

                // The first three vertices are read without a length check, so each face must have
                // at least three.
                var vs = mesh.GetFaceVertices(f);

                sb.AppendLine("_3DFACE");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", vs[0].X, vs[0].Y, vs[0].Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", vs[1].X, vs[1].Y, vs[1].Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", vs[2].X, vs[2].Y, vs[2].Z));
                if (vs.Length > 3 && vs[3] != null)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", vs[3].X, vs[3].Y, vs[3].Z));
                }
                else
                {
                    //se non ci dobbiamo ricordare mai più di voler inserire stringa vuota , il cazzo del comando line ti manda affanculo.
                    sb.AppendLine("");
                }
            }

            return sb.ToString();
        }

        public static string MakeAcadScriptEdges<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                                                                                                                        IEnumerable<TEdge> edges)
                                                                                                                        where TVertex : MeshVertex, new()
                                                                                                                        where TFace : MeshFace, new()
                                                                                                                        where TEdge : MeshEdge, new()
                                                                                                                        where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                                                                                                                        where TCollectionFace : IMeshBaseCollection<TFace>, new()
                                                                                                                        where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {

            // A null mesh or a null edge list yields an empty string.
            if (mesh == null || edges == null) return "";

            StringBuilder sb = new StringBuilder();

            foreach (TEdge e in edges)
            {
                var v0 = mesh.GetVertex(e.A);
                var v1 = mesh.GetVertex(e.B);

                sb.AppendLine("_LINE");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v0.X, v0.Y, v0.Z));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", v1.X, v1.Y, v1.Z));
                // Each edge writes the line command, its two endpoints and then an empty line.
                sb.AppendLine("");
            }

            return sb.ToString();

        }

        /// <summary>
        /// Check if all faces of the mesh are delaunay.
        /// </summary>
        /// <param name="notDelaunay">Wich not are delaunay.</param>
        public static bool CheckAllDelaunay<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
                                     (MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                                      out List<TFace> notDelaunay)
                                      where TVertex : MeshVertex, new()
                                      where TFace : MeshFace, new()
                                      where TEdge : MeshEdge, new()
                                      where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                                      where TCollectionFace : IMeshBaseCollection<TFace>, new()
                                      where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {
            bool ok = true;

            notDelaunay = new List<TFace>();

            // Refreshes the vertex BVH so the query below sees the vertices where they are now.
            mesh.UpdateVertexBVH();

            // The radius is widened by a factor of 1 + 1e-12, so the triangle's own corners, which
            // lie on the circle, are still found despite rounding.
            double tolerance = 1 + 1E-12;

            foreach (var f in mesh.Faces)
            {
                if (f != null && f.IsTriangle)
                {
                    var fVs = mesh.GetFaceVertices(f);
                    Circle2d circum = new Circle2d(fVs[0].Point, fVs[1].Point, fVs[2].Point);

                    var things = mesh.VertexBVH.GetIntersections(circum.Center, circum.Radius * tolerance);

                    // A Delaunay triangle's circle holds only its three corners, and any other
                    // count lists the face. That includes a fourth vertex lying on the circle
                    // within the widened radius.
                    if (things.Count != 3)
                    {
                        ok = false;
                        notDelaunay.Add(f);
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// GetMinAngle returns radians, so minAngle must be given in radians. Null faces and faces
        /// that are not triangles are skipped.
        /// </summary>
        public static bool CheckAllInternalAngles<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
                            (MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                             double minAngle, out List<TFace> notMionAngle)
                             where TVertex : MeshVertex, new()
                             where TFace : MeshFace, new()
                             where TEdge : MeshEdge, new()
                             where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                             where TCollectionFace : IMeshBaseCollection<TFace>, new()
                             where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {
            bool ok = true;

            notMionAngle = new List<TFace>();

            foreach (var f in mesh.Faces)
            {
                if (f != null && f.IsTriangle)
                {
                    var vs = mesh.GetFaceVertices(f);

                    var angle = GetMinAngle(vs);

                    if (angle < minAngle)
                    {
                        ok = false;
                        notMionAngle.Add(f);
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Counts by a linear scan of every vertex, with tolerance passed on to
        /// Circle2d.IsPointInside.
        /// </summary>
        public static int CountVerticesInsideCircle<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
                                             (MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                                              Circle2d circle, double tolerance = 0.0001d)
                                              where TVertex : MeshVertex, new()
                                              where TFace : MeshFace, new()
                                              where TEdge : MeshEdge, new()
                                              where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                                              where TCollectionFace : IMeshBaseCollection<TFace>, new()
                                              where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {

            int count = 0;

            foreach (var v in mesh.Vertices)
            {
                if (circle.IsPointInside(v.Point, tolerance))
                {
                    count++;
                }
            }

            return count;
        }


        /// <summary>
        /// Replaces each vertex Point with its image from Cylinder.WrapPlaneToCilinder, using the
        /// given origin, axis and radius. Faces and edges are not touched.
        /// </summary>
        public static void WrapMeshToCylinder<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
                                                                                                        (MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh,
                                                                                                         Point2d cylinderOrigin2D, Vector2d cylinderAxis2D, double cylinderRadius)
                                                                                                         where TVertex : MeshVertex, new()
                                                                                                         where TFace : MeshFace, new()
                                                                                                         where TEdge : MeshEdge, new()
                                                                                                         where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
                                                                                                         where TCollectionFace : IMeshBaseCollection<TFace>, new()
                                                                                                         where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
        {
            Cylinder cyl = new Cylinder(cylinderOrigin2D, cylinderAxis2D, cylinderRadius);

            foreach (MeshVertex item in mesh.Vertices)
            {
                item.Point = cyl.WrapPlaneToCilinder(item.Point);
            }
        }
    }
}
