namespace FenneVel
{
    /// <summary>
    /// An <see cref="IPoint2d"/> describes all regular 2-dimensional ordered pairs that describe a location on a coordinate plane.
    /// </summary>
    public interface IPoint2d
    {
        /// <summary>
        /// The geometric X-Axis of an object or location.
        /// </summary>
        double X { get; }
        /// <summary>
        /// The geometric Y-Axis of an object or location.
        /// </summary>
        double Y { get; }
    }
}
