using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class Polygon3d : IEnumerable
    {
        public Polygon3d() { }
        public Point3d[] Points { get; set; }
        public int Count { get; }
        public Point3d this[int index] => throw new NotImplementedException();
        public void Add(Point3d point, double tolerance) => throw new NotImplementedException();
        public double GetSignedArea() => throw new NotImplementedException();
        public Point3d GetCentroid() => throw new NotImplementedException();
        public Point3d GetCenter() => throw new NotImplementedException();
        public IEnumerable<Line3d> Explode() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
    }
}
