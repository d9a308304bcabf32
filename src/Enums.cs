/*
 * Declares plain enums with implicit zero-based values in declaration order, so ctIntersection is
 * 0 and ctXor is 3; reordering members changes any integer these values are cast to or stored as.
 */
namespace FenneVel
{
    public enum ClipType
    {
        ctIntersection,
        ctUnion,
        ctDifference,
        ctXor
    };

    internal enum Direction
    {
        dRightToLeft,
        dLeftToRight
    };

    internal enum EdgeSide
    {
        esLeft,
        esRight
    };

    public enum EndType
    {
        etClosedPolygon,
        etClosedLine,
        etOpenButt,
        etOpenSquare,
        etOpenRound
    };

    public enum JoinType
    {
        jtSquare,
        jtRound,
        jtMiter
    };

    /// <summary>
    /// pftEvenOdd is 0, so an uninitialized PolyFillType field defaults to it.
    /// </summary>
    public enum PolyFillType
    {
        pftEvenOdd,
        pftNonZero,
        pftPositive,
        pftNegative
    };

    public enum PolyType
    {
        ptSubject,
        ptClip
    };
}
