using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace FenneVel.Meshes
{
    /// <summary>
    /// A mesh point with an id, a position and a boundary mark. Equality and hashing use position
    /// and mark only, not Id.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
    [JsonObject]
    public class MeshVertex : ISerializable, IEquatable<MeshVertex>, ICloneable, IPoint3d, IPoint2d, IMeshBase
    {
        private Point3d _point;
        private Mark _mark;
        /// <summary>
        /// -1 marks a vertex that has no id yet; every constructor except the copy and
        /// serialization ones sets it.
        /// </summary>
        [DefaultValue(-1)]
        public int Id { get; set; }

        [JsonPropertyName("P")]
        [JsonProperty("P")]
        public Point3d Point
        {
            get => _point;
            set => _point = value;
        }

        [JsonPropertyName("M")]
        [JsonProperty("M")]
        public Mark MarkVertex
        {
            get => _mark;
            set => _mark = value;
        }

        /// <summary>
        ///     True if the vertex is free (not a boundary).
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsFree => (_mark & Mark.Free) != 0;

        /// <summary>
        ///     True if the vertex is on the boundary.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsBoundary => (_mark & Mark.Boundary) != 0;

        /// <summary>
        ///     True if the vertex is on the internal boundary.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsInternalBoundary => (_mark & Mark.InternalBoundary) != 0;

        /// <summary>
        ///     Returns the x coordinate of this vertex.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double X => Point.X;

        /// <summary>
        ///     Returns the y coordinate of this vertex.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Y => Point.Y;

        /// <summary>
        ///     Returns the z coordinate of this vertex.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Z => Point.Z;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MeshVertex" /> class.
        ///     Default vertex is free.
        /// </summary>
        public MeshVertex()
        {
            Id = -1;
            _point = Point3d.Origin;
            _mark = Mark.Free;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="MeshVertex" /> class.
        /// </summary>
        /// <param name="point">The point.</param>
        /// <param name="mark">The mark.</param>
        public MeshVertex(Point3d point, Mark mark = Mark.Free)
        {
            Id = -1;
            // Copies the point so later changes to the caller's point do not move this vertex.
            _point = new Point3d(point);
            _mark = mark;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="MeshVertex" /> class.
        /// </summary>
        /// <param name="vertex">The vertex.</param>
        public MeshVertex(MeshVertex vertex)
        {
            Id = vertex.Id;
            // Clones the point so the copy and the source vertex do not share a mutable position.
            _point = (Point3d) vertex.Point.Clone();
            _mark = vertex._mark;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="MeshVertex" /> class.
        /// </summary>
        /// <param name="info">The SerializationInfo to populate with data.</param>
        /// <param name="context">The destination (see StreamingContext) for this serialization.</param>
        /// <exception cref="SerializationException">The class name is null or HelpVersion is 0.</exception>
        protected MeshVertex(SerializationInfo info, StreamingContext context)
        {
            // The key names must match those written in GetObjectData.
            Id = info.GetInt32("Id");
            _point = (Point3d) info.GetValue("Point", typeof(Point3d));
            _mark = (Mark) info.GetValue("MarkVertex", typeof(Mark));
        }

        /// <summary>
        ///     Populates a <see cref="SerializationInfo" /> with the data needed to serialize the target object.
        /// </summary>
        /// <param name="info">The SerializationInfo to populate with data.</param>
        /// <param name="context">The destination (see StreamingContext) for this serialization.</param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Id", Id);
            info.AddValue("Point", _point, typeof(Point3d));
            info.AddValue("MarkVertex", _mark, typeof(Mark));
        }

        /// <summary>
        /// Virtual factory, so derived vertex types can create their own instances from a point.
        /// </summary>
        public virtual MeshVertex BuildMeshVertex(Point3d point, Mark mark = Mark.Free)
        {
            return new MeshVertex(point, mark);
        }

        /// <summary>
        ///     Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        ///     A new object that is a copy of this instance.
        /// </returns>
        public virtual object Clone()
        {
            return new MeshVertex(this);
        }

        /// <summary>
        ///     Determines whether two <see cref="MeshVertex" /> instances are equal.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        ///     Result of the comparison.
        /// </returns>
        public static bool operator ==(MeshVertex left, MeshVertex right)
        {
            // Goes through Equals(MeshVertex), so two nulls compare equal and null against a
            // vertex does not.
            return EqualityComparer<MeshVertex>.Default.Equals(left, right);
        }

        /// <summary>
        ///     Determines whether two <see cref="MeshVertex" /> instances are not equal.
        /// </summary>
        /// <param name="left">The left.</param>
        /// <param name="right">The right.</param>
        /// <returns>
        ///     Result of the comparison.
        /// </returns>
        public static bool operator !=(MeshVertex left, MeshVertex right)
        {
            return !(left == right);
        }

        /// <summary>
        ///     Determines whether the specified <see cref="MeshVertex" /> vertex is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="MeshVertex" /> to compare with this instance.</param>
        /// <returns>
        ///     Result of the comparison.
        /// </returns>
        public bool Equals(MeshVertex other)
        {
            if (ReferenceEquals(this, other))
                return true;
            // Id is left out on purpose, so two vertices at the same position with the same mark
            // are equal even with different ids.
            return !ReferenceEquals(other, null) && _mark == other._mark && _point.Equals(other._point);
        }

        /// <summary>
        ///     Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///     Result of the comparison.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as MeshVertex);
        }

        /// <summary>
        ///     Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        ///     A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = 602937349;
                // Uses the same fields as Equals, point and mark, so equal vertices always hash
                // alike.
                hashCode = hashCode * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(_point);
                hashCode = hashCode * -1521134295 + _mark.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        ///     Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        ///     A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return $"{GetType().Name}: (Id:{Id} P:({_point}) Mark:{_mark})";
        }

        private string GetDebuggerDisplay()
        {
            return ToString();
        }
    }
}
