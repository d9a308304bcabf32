using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes
{
    public class MeshVolume : ISerializable, IMeshBase
    {
        public MeshVolume(int[] vertices) { }
        public MeshVolume(int a, int b, int c, int d, int e, int f) { }
        public MeshVolume(int a, int b, int c, int d, int e, int f, int g, int h) { }
        public int Id { get; set; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public int E { get; }
        public int F { get; }
        public int G { get; }
        public int H { get; }
        public bool IsQuadrangularPrism { get; }
        public int[] GetNodes(bool reverse) => throw new NotImplementedException();
        public object Clone() => throw new NotImplementedException();
        public void GetObjectData(SerializationInfo info, StreamingContext context) => throw new NotImplementedException();
    }
}
