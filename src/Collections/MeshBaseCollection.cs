using FenneVel.Meshes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FenneVel.Collections
{
    /// <summary>
    /// List-backed collection in insertion order. Contains, Remove and AddUnique compare by value
    /// (the element's Equals), so a freshly built equal element is found.
    /// </summary>
    [Serializable]
    public class MeshBaseCollection<T> : IMeshBaseCollection<T>, ISerializable
        where T : class, IMeshBase, ISerializable
    {
        protected List<T> _collection;

        protected int _maxId = -1;

        public bool IsReadOnly => false;
        public int Count => _collection.Count;

        public MeshBaseCollection()
        {
            _collection = new List<T>();
            _maxId = -1;
        }

        /// <summary>
        /// Only the list is serialized; the largest id is taken again from the elements.
        /// </summary>
        protected MeshBaseCollection(SerializationInfo info, StreamingContext context)
        {
            _collection = (List<T>)info.GetValue("Collection", typeof(List<T>));
            _maxId = _collection.Count > 0 ? _collection.Max(i => i.Id) : -1;
        }

        public T this[int index]
        {
            get => _collection[index];
            set
            {
                _collection[index] = value;
                _maxId = Math.Max(value.Id, _maxId);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        void ICollection<T>.Add(T item)
        {
            Add(item);
        }

        public int Add(T item)
        {
            // Id -1 means unassigned and takes the largest id seen + 1; explicit ids are kept.
            if (item.Id == -1)
            {
                item.Id = _maxId + 1;
            }
            _collection.Add(item);
            _maxId = Math.Max(item.Id, _maxId);
            return item.Id;
        }

        public int Add(T item, int id)
        {
            item.Id = id;
            return Add(item);
        }

        public int[] AddRange(IEnumerable<T> items)
        {
            List<int> result = new List<int>();
            foreach (T item in items)
            {
                result.Add(Add(item));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns the Id of an equal element already present, otherwise adds item.
        /// </summary>
        public int AddUnique(T item)
        {
            int index = _collection.IndexOf(item);
            if (index >= 0) return _collection[index].Id;
            return Add(item);
        }

        public void Clear()
        {
            _collection.Clear();
            _maxId = -1;
        }

        public bool Contains(T item)
        {
            return _collection.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _collection.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the first element equal to item.
        /// </summary>
        public bool Remove(T item)
        {
            return _collection.Remove(item);
        }

        /// <summary>
        /// Linear scan. Returns the first element with this Id, or null.
        /// </summary>
        public T GetElementById(int id)
        {
            foreach (var item in _collection)
            {
                if (item.Id == id) return item;
            }
            return null;
        }

        public T GetElementByIndex(int index)
        {
            return this[index];
        }

        /// <summary>
        /// Groups list positions by GetHashCode; equal elements share one entry.
        /// </summary>
        public Dictionary<int, List<int>> GetElementHashMap()
        {
            return GroupPositions(item => item.GetHashCode());
        }

        /// <summary>
        /// Maps each Id to its list positions. Duplicate ids yield several positions.
        /// </summary>
        public Dictionary<int, List<int>> GetElementIdMap()
        {
            return GroupPositions(item => item.Id);
        }

        private Dictionary<int, List<int>> GroupPositions(Func<T, int> key)
        {
            Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
            for (int i = 0; i < _collection.Count; i++)
            {
                int k = key(_collection[i]);
                if (map.TryGetValue(k, out List<int> positions))
                    positions.Add(i);
                else
                    map.Add(k, new List<int>(1) { i });
            }
            return map;
        }

        public int GetMaxId()
        {
            return _maxId;
        }

        public bool RemoveById(int id)
        {
            int index = _collection.FindIndex(i => i.Id == id);
            if (index < 0) return false;
            _collection.RemoveAt(index);
            // As in MeshBaseLinkedList, the largest id drops by one only when it is the one removed.
            if (_maxId == id)
            {
                _maxId--;
            }
            return true;
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Collection", _collection);
        }
    }
}
