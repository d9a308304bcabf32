using FenneVel.Meshes;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FenneVel.Collections
{/// <summary>
 /// Collection ofType <see cref="IMeshBase"/>> that implements <see cref="ISerializable"/>.
 /// Collection ofType <see cref="IMeshBase"/>> that has an underlying type of <see cref="List{T}"/>.
 /// </summary>
    public interface IMeshBaseCollection<T> : ICollection<T> where T : ISerializable, IMeshBase
    {
        /// <summary>
        /// Position and Id are separate keys, and the hash map maps each Id to a list of indexes,
        /// so one Id may appear at several positions.
        /// </summary>
        T this[int index] { get; set; }
        int Add(T item);
        int Add(T item, int id);
        int[] AddRange(IEnumerable<T> items);
        int AddUnique(T item);
        T GetElementById(int id);
        T GetElementByIndex(int index);
        /// <summary>
        /// Returns a dictionary mapping a <see cref="IMeshBase.Id"/> to a <see cref="List{T}"/> of indexes in a <see cref="IMeshBaseCollection{T}"/>.
        /// </summary>
        Dictionary<int, List<int>> GetElementHashMap();
        int GetMaxId();
        bool RemoveById(int id);
        Dictionary<int, List<int>> GetElementIdMap();
    }
}
