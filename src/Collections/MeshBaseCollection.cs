using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Collections
{
    public class MeshBaseCollection<T> : IMeshBaseCollection<T> where T : class, IMeshBase, ISerializable
    {
        public MeshBaseCollection() { }
        public T this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int Count { get; }
        public bool IsReadOnly { get; }
        public int Add(T item) => throw new NotImplementedException();
        public int Add(T item, int id) => throw new NotImplementedException();
        void ICollection<T>.Add(T item) => throw new NotImplementedException();
        public int[] AddRange(IEnumerable<T> items) => throw new NotImplementedException();
        public int AddUnique(T item) => throw new NotImplementedException();
        public void Clear() => throw new NotImplementedException();
        public bool Contains(T item) => throw new NotImplementedException();
        public void CopyTo(T[] array, int arrayIndex) => throw new NotImplementedException();
        public T GetElementById(int id) => throw new NotImplementedException();
        public T GetElementByIndex(int index) => throw new NotImplementedException();
        public Dictionary<int, List<int>> GetElementHashMap() => throw new NotImplementedException();
        public Dictionary<int, List<int>> GetElementIdMap() => throw new NotImplementedException();
        public IEnumerator<T> GetEnumerator() => throw new NotImplementedException();
        IEnumerator IEnumerable.GetEnumerator() => throw new NotImplementedException();
        public int GetMaxId() => throw new NotImplementedException();
        public bool Remove(T item) => throw new NotImplementedException();
        public bool RemoveById(int id) => throw new NotImplementedException();
    }
}
