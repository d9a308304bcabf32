using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Line2d
    {
        public Line2d(Point2d start, Point2d end) { }
        public Line2d(Line2d line) { }
        public Point2d Start { get; }
        public Point2d End { get; }
        public double Length { get; }
        public void Rotate(Point2d center, double angle) => throw new NotImplementedException();
        public bool IsPointOnLine(Point2d point, double tolerance) => throw new NotImplementedException();
        public Point2d PointDistanceTo(Point2d point) => throw new NotImplementedException();
        public bool GetIntersection(Line2d other, out Point2d intersection, double tolerance) => throw new NotImplementedException();
        public Vector2d ToVector() => throw new NotImplementedException();
        public double OrientedDistFromSegment2D(Point2d point, double tolerance) => throw new NotImplementedException();
        public static bool AreOffset(Line2d a, Line2d b, out double distance, double tolerance) => throw new NotImplementedException();
        public static bool TryGetIntersectionWithParameters(Point2d p1, Vector2d d1, Point2d p2, Vector2d d2, out Point2d intersection, out double t1, out double t2) => throw new NotImplementedException();
    }
}
