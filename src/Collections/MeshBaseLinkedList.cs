/*
 * Keeps mesh items in insertion order in a linked list, paired with a dictionary from each item to
 * its node so that Contains, Remove and AddUnique skip a list walk. Items added with Id -1 get the
 * number after the highest Id seen, which is tracked in _maxId; other Ids are kept as given, and
 * nothing rejects duplicate Ids. Lookups by index or by Id still walk the list. Serialization
 * writes only the list, and the deserializing constructor rebuilds the dictionary and _maxId from
 * it.
 */
using FenneVel.Meshes;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using System.Linq;



namespace FenneVel.Collections
{
    [Serializable]
    public class MeshBaseLinkedList<T> : IMeshBaseCollection<T>
        where T : class, IMeshBase, ISerializable
    {
        protected LinkedList<T> _collection;
        /// <summary>
        /// Keys use ReferenceComparer&lt;T&gt;, and every add, remove and indexer write keeps this
        /// map in step with _collection.
        /// </summary>
        protected Dictionary<T, LinkedListNode<T>> _map;  // Quick lookup for O(1) element searches

        protected LinkedList<T> Collection => _collection;

        public bool IsReadOnly => false;
        public int Count => _collection.Count;



        /// <summary>
        /// Highest Id seen, or -1 when empty; Clear resets it, but Remove(T) leaves it unchanged,
        /// so later automatic Ids stay above the removed ones.
        /// </summary>
        protected int _maxId = -1;
        public MeshBaseLinkedList()
        {
            _collection = new LinkedList<T>();
            _map = new Dictionary<T, LinkedListNode<T>>(new ReferenceComparer<T>());
            _maxId = -1;
        }

        /// <summary>
        /// The field initializer has already set _maxId to -1 before RebuildMap raises it to the
        /// largest stored Id.
        /// </summary>
        protected MeshBaseLinkedList(SerializationInfo info, StreamingContext context)
        {
            _collection = (LinkedList<T>)info.GetValue("Collection", typeof(LinkedList<T>));
            _map = new Dictionary<T, LinkedListNode<T>>(new ReferenceComparer<T>());
            RebuildMap(); // Ensure the dictionary is populated
        }

        private void RebuildMap()
        {
            var node = _collection.First;
            while (node != null)
            {
                _map[node.Value] = node;
                _maxId = Math.Max(node.Value.Id, _maxId);
                node = node.Next;
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        void ICollection<T>.Add(T item)
        {
            Add(item);
        }
        public void CopyTo(T[] array, int arrayIndex)
        {
            _collection.CopyTo(array, arrayIndex);
        }

        public bool Contains(T item)
        {
            return _map.ContainsKey(item);
        }

        public bool Remove(T item)
        {
            if (_map.TryGetValue(item, out LinkedListNode<T> node))
            {
                _collection.Remove(node);
                _map.Remove(item);
                return true;
            }
            return false;
        }

        public void Clear()
        {
            _collection.Clear();
            _map.Clear();
            _maxId = -1;
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _collection.Count)
                    throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds");

                var node = _collection.First;
                for (int i = 0; i < index; i++)
                {
                    node = node.Next;
                }
                return node.Value;
            }
            // Replaces the item held by an existing node and moves the map entry; the new item's
            // Id is not assigned, even when it is -1.
            set
            {
                if (index < 0 || index >= _collection.Count)
                    throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds");

                var node = _collection.First;
                for (int i = 0; i < index; i++)
                {
                    node = node.Next;
                }
                _map.Remove(node.Value);
                node.Value = value;
                _map[value] = node;
                _maxId = Math.Max(value.Id, _maxId);
            }
        }
        /// <summary>
        /// An Id of -1 means unassigned: with stored Ids 0 and 4, the item gets 5. Any other Id is
        /// kept even if another item already uses it.
        /// </summary>
        public int Add(T item)
        {
            if (item.Id == -1)
            {
                item.Id = _maxId + 1;
            }
            var node = new LinkedListNode<T>(item);
            // The map holds one node per instance, so adding an instance already in the list
            // throws before the list changes.
            _map.Add(item, node); // Store in dictionary for O(1) lookup
            _collection.AddLast(node);
            _maxId = Math.Max(item.Id, _maxId);
            return item.Id;
        }

        /// <summary>
        /// Overwrites the item's Id before adding, so passing -1 requests an automatic Id.
        /// </summary>
        public int Add(T item, int id)
        {
            item.Id = id;
            return Add(item);
        }

        public int[] AddRange(IEnumerable<T> items)
        {
            // items is counted and indexed with ElementAt on every pass, so a lazily built
            // sequence is enumerated again each time; result holds the Ids in input order, and an
            // add that throws leaves the earlier items in place.
            int[] result = new int[items.Count()];
            for (int i = 0; i < items.Count(); i++)
            {
                result[i] = Add(items.ElementAt(i));
            }
            return result;
        }
        public int AddUnique(T item)
        {
            // The match uses the map's comparer, not Id, so an item whose Id equals a stored one
            // but which is not found in the map is added again.
            if (_map.TryGetValue(item, out var node))
            {
                return node.Value.Id; // Return existing ID
            }
            return Add(item);   // Add the new item        
        }


        /// <summary>
        /// Linear search that returns the first match in insertion order and throws when no item
        /// has this id.
        /// </summary>
        public T GetElementById(int id)
        {
            foreach (var item in _collection)
            {
                if (item.Id == id) return item;
            }
            throw new KeyNotFoundException($"Item with {id} not found");
        }
        public T GetElementByIndex(int index)
        {
            return this[index];
        }
        public Dictionary<int, List<int>> GetElementHashMap()
        {
            Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
            int i = 0;
            foreach (var item in _collection)
            {
                // Groups list positions by each item's GetHashCode, so positions whose items share
                // a hash end up in one list.
                var itemId = item.GetHashCode();
                if (map.ContainsKey(itemId))
                {
                    map[itemId].Add(i);
                }
                else
                {
                    map.Add(itemId, new List<int>(1) { i });
                }
                i++;
            }
            return map;
        }
        public int GetMaxId()
        {
            return _maxId;

        }
        public bool RemoveById(int id)
        {
            LinkedListNode<T> linkedListNode = null;
            var node = _collection.First;
            while (node != null)
            {
                if (node.Value.Id == id)
                {
                    linkedListNode = node;
                    break;
                }
                node = node.Next;
            }

            if (linkedListNode != null)
            {
                _map.Remove(node.Value);
                _collection.Remove(node);
                // _maxId drops by only one: removing Id 5 from Ids 0, 1 and 5 leaves _maxId at 4,
                // so the next automatic Id is 5 again.
                if (_maxId == id)
                {
                    _maxId--;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The same grouping keyed by Id; duplicate Ids give a list with more than one position.
        /// </summary>
        public virtual Dictionary<int, List<int>> GetElementIdMap()
        {
            Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
            int i = 0;
            foreach (var item in _collection)
            {
                var itemId = item.Id;
                if (map.ContainsKey(itemId))
                {
                    map[itemId].Add(i);
                }
                else
                {
                    map.Add(itemId, new List<int>(1) { i });
                }
                i++;
            }
            return map;
        }



        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Collection", _collection);
        }

    }
}
