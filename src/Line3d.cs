using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Line3d
    {
        public Line3d(Point3d start, Point3d end) { }
        public Point3d Start { get; }
        public Point3d End { get; }
        public double Length { get; }
        public bool IsPointOnLine(Point3d point, double tolerance) => throw new NotImplementedException();
        public Vector3d ToVector() => throw new NotImplementedException();
    }
}
