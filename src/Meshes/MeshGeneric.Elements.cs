using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes
{
    public abstract partial class MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
    {
        public virtual TVertex[] GetFaceVertices(TFace face) => throw new NotImplementedException();
        public virtual TVertex[] GetEdgeVertices(TEdge edge) => throw new NotImplementedException();
        public virtual int AddFaceMesh(MeshVertex[] vertices, double tolerance = 0.0001, int id = -1) => throw new NotImplementedException();
        private void checkEdgesIntersections(in TEdge e, ref Dictionary<Point3d, IMeshBase> intersections, in bool stopAtFirstIntersection, double tolerance, in Line3d SemiRayLocal) => throw new NotImplementedException();
        protected static MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> CutMesh(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh, Line2d curve, double tolerance) => throw new NotImplementedException();
    }
}
