using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FenneVel
{
    /// <summary>
    /// Compares by reference identity, whatever Equals the type overrides.
    /// </summary>
    public class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        public bool Equals(T x, T y) => ReferenceEquals(x, y);

        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
