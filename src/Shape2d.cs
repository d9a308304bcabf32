using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Shape2d : ICloneable
    {
        public Shape2d() { }
        public Polygon3d Fill { get; }
        public Polygon3d[] Holes { get; set; }
        public bool HasHoles { get; }
        public Polygon2d Fill2d { get; }
        public Polygon2d[] Holes2d { get; }
        public Line2d[] Intersection(Line2d line) => throw new NotImplementedException();
        public bool IsPointInside(Point2d point, double tolerance) => throw new NotImplementedException();
        public object Clone() => throw new NotImplementedException();
    }
}
