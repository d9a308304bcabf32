namespace FenneVel
{
    /// <summary>
    /// An <see cref="IPoint3d"/> describes all regular 3-dimensional ordered pairs that describe a location on a coordinate plane.
    /// </summary>
    public interface IPoint3d : IPoint2d
    {
        /// <summary>
        /// The geometric Z-Axis of an object or location.
        /// </summary>
        double Z { get; }
    }
}
