using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class CoordinateSystem
    {
        public CoordinateSystem() { }
        public static CoordinateSystem Global { get; }
        public Point3d Origin { get; set; }
        public Vector3d V1 { get; set; }
        public Vector3d V2 { get; set; }
        public Vector3d V3 { get; set; }
        public Point3d ToLocal(Point3d point) => throw new NotImplementedException();
        public Point3d ToGlobal(Point3d point) => throw new NotImplementedException();
        public Line3d ToLocal(Line3d line) => throw new NotImplementedException();
    }
}
