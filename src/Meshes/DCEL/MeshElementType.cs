namespace FenneVel.Meshes.DCEL
{
    /// <summary>
    /// Enumeration of the supported three and four sided elements.
    /// </summary>
    public enum MeshElementType
    {
        /// <summary>
        /// Because Unset is -1, a default-initialized value reads as Quad4, not Unset.
        /// </summary>
        Unset = -1,
        Quad4 = 0,
        Quad8s = 1, //4 corners (counter clockwise) + 4 sides starting with left
        Quad9l = 2, //4 corners (counter clockwise) + up to 4 sides starting with left + center
        Quad12s = 3, //8 corners (counter clockwise) + 4 sides starting with left
        Quad16l = 4, // 8 corners (counter clockwise) + up to 8 sides starting with left
        Quad16s = 5, // 12 corners (counter clockwise) + 4 sides (starting with left)
        Quad25l = 6, // 12 corners (counter clockwise) + up to 12 sides (starting with left) + center
        Tria3 = 7,
        Tria6s = 8,// 3 corners + 3 sides
        Tria9s = 9,// 6 corners + 3 sides
        Tria10l = 10,// 6 corners + up to 3 sides + center
        Tria12s = 11,// 9 corners + 3 sides
        Tria15l = 12,// 9 corners + up to 6 sides + center
        /// <summary>
        /// Quad5 comes after the triangles, so the quad types do not form one contiguous numeric
        /// range.
        /// </summary>
        Quad5 = 13
    }
}
