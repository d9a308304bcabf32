using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Vector2d
    {
        public Vector2d(double x, double y) { }
        public Vector2d(Vector2d vector) { }
        public Vector2d(Vector3d vector) { }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis { get; }
        public static Vector2d YAxis { get; }
        public double LengthSquared { get; }
        public void Unitize() => throw new NotImplementedException();
        public void Rotate(double angle) => throw new NotImplementedException();
        public static Vector2d operator +(Vector2d a, Vector2d b) => throw new NotImplementedException();
        public static Vector2d operator -(Vector2d a, Vector2d b) => throw new NotImplementedException();
        public static double operator *(Vector2d a, Vector2d b) => throw new NotImplementedException();
        public static Vector2d operator *(Vector2d a, double b) => throw new NotImplementedException();
        public static Vector2d operator *(double a, Vector2d b) => throw new NotImplementedException();
        public static Vector2d operator /(Vector2d a, double b) => throw new NotImplementedException();
        public static double operator ^(Vector2d a, Vector2d b) => throw new NotImplementedException();
        public static implicit operator Vector3d(Vector2d v) => throw new NotImplementedException();
        public static implicit operator Point2d(Vector2d v) => throw new NotImplementedException();
    }
}
