using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Point3d : IPoint3d
    {
        public Point3d() { }
        public Point3d(double x, double y, double z) { }
        public Point3d(Point3d point) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin { get; }
        public double DistanceTo(Point3d point) => throw new NotImplementedException();
        public double SquareDistanceTo(Point3d point) => throw new NotImplementedException();
        public Vector3d VectorTo(Point3d point) => throw new NotImplementedException();
        public bool IsOnSemiInfiniteRay(Line3d ray, out double distance, double tolerance) => throw new NotImplementedException();
        public void Move(double v1, double v2, double v3) => throw new NotImplementedException();
        public object Clone() => throw new NotImplementedException();
        public static Point3d operator +(Point3d a, Point3d b) => throw new NotImplementedException();
        public static Vector3d operator -(Point3d a, Point3d b) => throw new NotImplementedException();
        public static Point3d operator +(Point3d a, Vector3d b) => throw new NotImplementedException();
        public static Point3d operator *(double a, Point3d b) => throw new NotImplementedException();
        public static Point3d operator *(Point3d a, double b) => throw new NotImplementedException();
        public static Point3d operator /(Point3d a, double b) => throw new NotImplementedException();
        public static implicit operator Point2d(Point3d p) => throw new NotImplementedException();
    }
}
