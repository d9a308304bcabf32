namespace FenneVel
{
    /// <summary>
    /// An <see cref="IGeometryBase"/> describes all regular geometric types that can be implicitly converted to a vector, such as Points, Vectors, and 2d/3d versions of these.
    /// </summary>
    ///<remarks>This interface is present to simplify vector algebra</remarks>
    public interface IGeometryBase
    {
        /// <summary>
        /// Moves the point by <see cref="Vector3d"/>.
        /// </summary>
        /// <param name="v1">X value</param>
        /// <param name="v2">Y Value</param>
        /// <param name="v3">Z Value</param>
        void Move(double v1, double v2, double v3);
        /// <summary>
        /// Moves the point by <see cref="Vector3d"/>.
        /// </summary>
        /// <param name="vector">Vector to move</param>
        void Move(Vector3d vector);
    }
}
