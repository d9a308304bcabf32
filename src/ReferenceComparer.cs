using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel
{
    public class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public ReferenceComparer() { }
        public bool Equals(T x, T y) => throw new NotImplementedException();
        public int GetHashCode(T obj) => throw new NotImplementedException();
    }
}
