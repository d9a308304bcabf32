using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Plane
    {
        public Plane() { }
        public Plane(Point3d origin, Vector3d v1, Vector3d v2) { }
        public Point3d P1 { get; }
        public Vector3d V1 { get; }
        public Vector3d V2 { get; }
        public bool IsPointOnPlane(Point3d point, double tolerance) => throw new NotImplementedException();
        public Point3d Project(Point3d point) => throw new NotImplementedException();
        public static bool GetIntersectionTriangleWihtRay(in Point3d a, in Point3d b, in Point3d c, Point3d rayStart, Point3d rayEnd, out double u, out double v, out double t, out Point3d intersection) => throw new NotImplementedException();
    }
}
