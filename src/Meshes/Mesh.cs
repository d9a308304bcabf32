using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes
{
    public class Mesh : MeshGeneric<MeshVertex, MeshFace, MeshEdge, MeshBaseCollection<MeshVertex>, MeshBaseCollection<MeshFace>, MeshBaseCollection<MeshEdge>>
    {
        public Mesh() { }
        public override void RefineToAllQuadrangles() => throw new NotImplementedException();
        public override object Clone() => throw new NotImplementedException();
    }
}
