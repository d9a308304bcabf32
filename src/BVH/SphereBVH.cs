using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.BVH
{
    public class SphereBVH
    {
        public SphereBVH(IEnumerable<Point3d> points, IEnumerable<int> ids = null) { }
        public SphereBVH(IEnumerable<Point3d[]> polygons, IEnumerable<int> ids) { }
        public List<int> GetIntersections(Point3d point, double range) => throw new NotImplementedException();
    }
}
