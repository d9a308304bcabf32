using System;

namespace FenneVel.Meshes
{
    /// <summary>
    /// Powers of two combine bitwise; no member equals zero.
    /// </summary>
    [Flags]
    public enum Mark
    {
        Free = 1, //this is for both quad and tria
        Boundary = 2,
        InternalBoundary = 4,
        Front = 8,
        FrontLeft = 16, // for tria we use *Left
        FrontRight = 32
    }
}
