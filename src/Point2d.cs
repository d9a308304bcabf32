using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Point2d : IPoint2d
    {
        public Point2d(double x, double y) { }
        public Point2d(Point2d point) { }
        public double X { get; set; }
        public double Y { get; set; }
        public static Point2d Origin { get; }
        public double DistanceTo(Point2d point) => throw new NotImplementedException();
        public double SquareDistanceTo(Point2d point) => throw new NotImplementedException();
        public Vector2d VectorTo(Point2d point) => throw new NotImplementedException();
        public void MoveTo(double x, double y) => throw new NotImplementedException();
        public void Move(double v1, double v2, double v3) => throw new NotImplementedException();
        public void Move(Vector3d vector) => throw new NotImplementedException();
        public object Clone() => throw new NotImplementedException();
        public static Point2d operator +(Point2d a, Point2d b) => throw new NotImplementedException();
        public static Vector2d operator -(Point2d a, Point2d b) => throw new NotImplementedException();
        public static Point2d operator +(Point2d a, Vector2d b) => throw new NotImplementedException();
        public static Point2d operator *(double a, Point2d b) => throw new NotImplementedException();
        public static Point2d operator /(Point2d a, double b) => throw new NotImplementedException();
        public static implicit operator Point3d(Point2d p) => throw new NotImplementedException();
    }
}
