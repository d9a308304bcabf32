/*
 * Holds two ints as an immutable value whose equality and hashing compare both fields in order, so
 * (1, 2) and (2, 1) are different keys.
 */
using System;

namespace FenneVel.Meshes
{
    readonly struct IntPair : IEquatable<IntPair>
    {
        public IntPair(int first, int second)
        {
            First = first;
            Second = second;
        }

        public int First { get; }

        public int Second { get; }

        public bool Equals(IntPair other) => First == other.First && Second == other.Second;

        public override bool Equals(object obj)
        {
            return obj is IntPair other && Equals(other);
        }

        /// <summary>
        /// Folds First and then Second into a seed with multiply-and-add, letting the int
        /// arithmetic wrap; because order matters, swapped pairs usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 43270662;
            hashCode = hashCode * -1521134295 + First.GetHashCode();
            hashCode = hashCode * -1521134295 + Second.GetHashCode();
            return hashCode;
        }

        public override string ToString() => $"({First}, {Second})";

        public static bool operator ==(IntPair left, IntPair right) => left.Equals(right);

        public static bool operator !=(IntPair left, IntPair right) => !(left == right);
    }
}
