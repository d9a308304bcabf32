using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Polygon2d : IEnumerable<Point2d>
    {
        public Polygon2d() { }
        public Polygon2d(Point2d[] points) { }
        public Polygon2d(double diameter, int numberOfEdges, Point2d center) { }
        public Point2d[] Points { get; set; }
        public int Count { get; }
        public Point2d this[int index] => throw new NotImplementedException();
        public double GetSignedArea() => throw new NotImplementedException();
        public bool IsPointInside(Point2d point, double tolerance) => throw new NotImplementedException();
        public IEnumerator<Point2d> GetEnumerator() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
    }
}
