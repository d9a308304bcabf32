/*
 * A face of a half-edge mesh that stores no vertex list of its own. Its corners come from walking
 * the Next loop that starts at He, and A to D read or write the ids of vertices on that loop, with
 * D giving -1 for a three-edge loop. Area, quality, distortion, centroid and mean point all depend
 * on that walk, so He must be set before they are called. Quads can also hold interior vertices
 * placed bilinearly from their corners. GetVertices gathers corners, edge middle vertices and
 * these interior vertices, then checks the total against the face Type.
 */
using FenneVel.Collections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using Json = System.Text.Json.Serialization;

namespace FenneVel.Meshes.DCEL
{
    ///.<summary>Represents a mesh face</summary>.
    [JsonObject]
    public class MeshFaceHe : MeshFace, ICloneable, IEquatable<MeshFaceHe>, IMeshBase
    {
        #region Properties

        /// <inheritdoc/>
        [JsonIgnore] [Json.JsonIgnore]
        public override int A { get { if (He?.Origin != null) return He.Origin.Id; return -1; } set { if (He?.Origin != null) He.Origin.Id = value; } }

        /// <inheritdoc/>
        [JsonIgnore] [Json.JsonIgnore]
        public override int B { get { if (He?.Twin.Origin != null) return He.Twin.Origin.Id; return -1; } set { if (He?.Twin.Origin != null) He.Twin.Origin.Id = value; } }

        /// <inheritdoc/>
        [JsonIgnore] [Json.JsonIgnore]
        public override int C { get { if (He?.Next?.Next?.Origin != null) return He.Next.Next.Origin.Id; return -1; } set { if (He?.Next?.Next?.Origin != null) He.Next.Next.Origin.Id = value; } }

        /// <inheritdoc/>
        [JsonIgnore] [Json.JsonIgnore]
        public override int D { get { if (He?.Next != null) { if (He.Next.Next.Next == He) return -1; if (He.Prev.Origin != null) return He.Prev.Origin.Id; return -1; } return -1; } set { if (He?.Next != null && He.Next.Next.Next != He && He.Prev.Origin != null) He.Prev.Origin.Id = value; } }

        /// <summary>Gets the mesh half edge reference.</summary>.
        /// <value>The mesh half edge reference.</value>.
        [JsonProperty]
        internal MeshHalfEdge He
        {
            // The single half edge that anchors the face. Its Next loop defines the corners in
            // order, and every iterator and the A to D properties start from it; it is null for a
            // detached or freshly built face.
            get; set;
        }

        /// <summary>Gets the middle vertices.</summary>.
        /// <value>The middle vertices.</value>.
        [JsonProperty]
        internal MeshVertexHe[] MiddleVertices
        {
            // Interior vertices of a quad, filled by SetQuadMiddleVertices and appended last by
            // GetVertices.
            get; set;
        }

        /// <summary>Gets the mesh face type.</summary>.
        /// <value>The mesh face type.</value>.
        [JsonProperty]
        public MeshElementType Type { get; set; }

        #endregion

        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="MeshFaceHe"/> class.</summary>.
        public MeshFaceHe()
        {
            Type = MeshElementType.Unset;
        }

        /// <summary>Initializes a new instance of the <see cref="MeshFaceHe"/> class.</summary>.
        public MeshFaceHe(MeshElementType type)
        {
            this.Type = type;
        }

        /// <summary>Initializes a new instance of the <see cref="MeshFaceHe"/> class.</summary>.
        public MeshFaceHe(MeshFace face) : base(face)
        {
            // Only IsTriangle is tested, so any face that is not a triangle is typed Quad4.
            if (face.IsTriangle)
                Type = MeshElementType.Tria3;
            else
                Type = MeshElementType.Quad4;
        }

        /// <summary>Initializes a new instance of the <see cref="MeshFaceHe"/> class.</summary>.
        public MeshFaceHe(MeshFaceHe face) : base(face)
        {
            // Middle vertices are cloned one by one, so the copy shares no vertex objects with the
            // source. This constructor never assigns He, and each clone takes that same unassigned
            // value.
            if (face.MiddleVertices != null)
            {
                MiddleVertices = new MeshVertexHe[face.MiddleVertices.Length];
                for (int i = 0; i < face.MiddleVertices.Length; i++)
                {
                    MiddleVertices[i] = (MeshVertexHe)face.MiddleVertices[i].Clone();
                    MiddleVertices[i].He = He;
                }
            }
            Type = face.Type;
        }

        #endregion

        #region APIs

        /// <inheritdoc/>
        public override MeshFace BuildMeshFace(int a, int b, int c, int d)
        {
            // Only d is used: -1 gives Tria3 and anything else gives Quad4, so (1,2,3,-1) gives a
            // triangle. The result has no He and so no corners yet.
            var res = new MeshFaceHe(d == -1 ? MeshElementType.Tria3 : MeshElementType.Quad4);
            return res;
        }

        /// <inheritdoc/>
        public override MeshFace BuildMeshFace(int a, int b, int c)
        {
            var res = new MeshFaceHe(MeshElementType.Tria3);
            return res;
        }

        /// <inheritdoc/>
        public override MeshFace BuildMeshFace(int[] vertices)
        {
            // A fourth entry of -1 still counts as a triangle. For example, {4,5,6,-1} gives Tria3
            // and {4,5,6,7} gives Quad4.
            var res = new MeshFaceHe(vertices.Length > 3 && vertices[3] != -1 ? MeshElementType.Quad4 : MeshElementType.Tria3);
            return res;
        }

        /// <inheritdoc/>
        public override object Clone()
        {
            // Goes through the copy constructor, so the clone is not linked to any half edge.
            var res = new MeshFaceHe(this);
            return res;
        }

        /// <summary>Gets the face area.</summary>.
        public double GetArea()
        {
            Polygon3d pol = new();
            // The face loop is walked from He, so a detached face makes this foreach throw. The
            // 0.0001 value is passed to Polygon3d.Add with each corner.
            foreach (var vert in GetAllVerticesAroundFaceEnumerator())
                pol.Add(vert.Point, 0.0001);
            // Taking the absolute value makes the area independent of the loop's winding
            // direction.
            return Math.Abs(pol.GetSignedArea());
        }

        /// <summary>Gets the face quality.</summary>.
        public double GetQuality()
        {
            // Take(5) stops the walk early, because only lengths 3 and 4 matter and any longer
            // loop falls through to 0. Enumerable.Take throws ArgumentNullException when He is
            // null.
            MeshVertexHe[] a = this.GetAllVerticesAroundFaceEnumerator().Take(5).ToArray();
            if (a != null)
            {
                if (a.Length == 3)
                    return MeshHe.GetTriangleFaceQuality(a[0].Point, a[1].Point, a[2].Point);
                else if (a.Length == 4)
                    return MeshHe.GetQuadrangleFaceQuality(a[0].Point, a[1].Point, a[2].Point, a[3].Point);
            }
            return 0;
        }

        /// <summary>Gets the quadrangular face distorsion for quads.</summary>.
        public double GetQuadrangularFaceDistorsion()
        {
            MeshVertexHe[] a = this.GetAllVerticesAroundFaceEnumerator().Take(5).ToArray();
            // Only loops of exactly four corners are measured; every other face reports 1.
            if (a != null && a.Length == 4)
            {
                Point2d p1, p2, p3, p4;
                // The corners are converted to Point2d before the distortion is computed.
                p1 = (Point2d)a[0].Point; p2 = (Point2d)a[1].Point; p3 = (Point2d)a[2].Point; p4 = (Point2d)a[3].Point;
                return MeshHe.GetFaceDistortion2D(p1, p2, p3, p4);
            }
            return 1;
        }

        /// <summary>Gets the centroid.</summary>.
        public Point3d GetCentroid()
        {
            Polygon3d pol = new();
            foreach (var vert in GetAllVerticesAroundFaceEnumerator())
                pol.Add(vert.Point, 0.0001);
            // Triangles use the polygon's GetCenter, and other faces use GetCentroid.
            if (IsTriangle)
                return pol.GetCenter();
            return pol.GetCentroid();
        }

        /// <summary>Gets the mean point.</summary>.
        public Point3d GetMeanPoint()
        {
            // This is the plain average of the corners, not an area-weighted centroid. For
            // example, corners (0,0,0), (2,0,0), (2,2,0) and (0,2,0) give (1,1,0). Middle vertices
            // are not included.
            Point3d res = new Point3d();
            int n = 0;
            foreach (var vert in GetAllVerticesAroundFaceEnumerator())
            {
                res += vert.Point;
                n++;
            }
            res /= n;
            return res;
        }

        /// <summary>Detaches this mesh face.</summary>.
        public void Detach()
        {
            // This must run while He is still set, because it is the only route to the loop. It
            // clears IncidentFace on every half edge of the loop but leaves their Next and Prev
            // links in place.
            He.SetIncidentFace(null);
            He = null;
            MiddleVertices = null;
        }

        #endregion

        #region Internal

        /// <summary>Sets the quad middle vertices.</summary>.
        /// <param name="numberInternalPoints">The number internal points.</param>.
        internal void SetQuadMiddleVertices(in int numberInternalPoints)
        {
            // Faces that are not quads are left untouched, whatever count is passed.
            if (IsQuad)
            {
                if (numberInternalPoints < 1)
                {
                    MiddleVertices = null;
                    return;
                }
                // The count is per side: n gives n*n vertices, so 2 gives 4 and 3 gives 9.
                if (numberInternalPoints <= 3)
                {
                    var hea = He;
                    var heb = He.Next;
                    var hec = heb.Next;
                    Point3d p0 = hea.Origin.Point;
                    Point3d p1 = heb.Origin.Point;
                    Point3d p2 = hec.Origin.Point;
                    // The points p0 to p3 are the four loop corners in Next order, so the weights
                    // below follow that order.
                    Point3d p3 = hec.Next.Origin.Point;
                    int numberOfMiddleVert = numberInternalPoints * numberInternalPoints;
                    MiddleVertices = new MeshVertexHe[numberOfMiddleVert];
                    if (numberInternalPoints == 1)
                    {
                        MiddleVertices[0] = new MeshVertexHe(0.25 * (p0 + p1 + p2 + p3), Mark.Free);
                    }
                    else if (numberInternalPoints == 2)
                    {
                        // Each point is the bilinear blend at one third from its nearest corner.
                        // For example, 2/3*2/3 = 4/9 on that corner, 2/9 on both neighbours and
                        // 1/9 on the opposite corner.
                        MiddleVertices[0] = new MeshVertexHe((4 * p0 + 2 * p1 + p2 + 2 * p3) / 9, Mark.Free);
                        MiddleVertices[1] = new MeshVertexHe((2 * p0 + 4 * p1 + 2 * p2 + p3) / 9, Mark.Free);
                        MiddleVertices[2] = new MeshVertexHe((p0 + 2 * p1 + 4 * p2 + 2 * p3) / 9, Mark.Free);
                        MiddleVertices[3] = new MeshVertexHe((2 * p0 + p1 + 2 * p2 + 4 * p3) / 9, Mark.Free);
                    }
                    else if (numberInternalPoints == 3)
                    {
                        // The first four points sit a quarter of the way in from each corner, with
                        // weights 3/4*3/4 = 9/16, 3/16, 3/16 and 1/16.
                        MiddleVertices[0] = new MeshVertexHe((9 * p0 + 3 * p1 + p2 + 3 * p3) / 16, Mark.Free);
                        MiddleVertices[1] = new MeshVertexHe((3 * p0 + 9 * p1 + 3 * p2 + p3) / 16, Mark.Free);
                        MiddleVertices[2] = new MeshVertexHe((p0 + 3 * p1 + 9 * p2 + 3 * p3) / 16, Mark.Free);
                        MiddleVertices[3] = new MeshVertexHe((3 * p0 + p1 + 3 * p2 + 9 * p3) / 16, Mark.Free);

                        // The next four points sit halfway along each side pair and a quarter of
                        // the way in: 1/2*3/4 = 3/8 on both corners of a side and 1/8 on the other
                        // two. The ninth point is the centre.
                        MiddleVertices[4] = new MeshVertexHe((3 * p0 + 3 * p1 + p2 + p3) / 8, Mark.Free);
                        MiddleVertices[5] = new MeshVertexHe((p0 + 3 * p1 + 3 * p2 + p3) / 8, Mark.Free);
                        MiddleVertices[6] = new MeshVertexHe((p0 + p1 + 3 * p2 + 3 * p3) / 8, Mark.Free);
                        MiddleVertices[7] = new MeshVertexHe((3 * p0 + p1 + p2 + 3 * p3) / 8, Mark.Free);

                        MiddleVertices[8] = new MeshVertexHe((p0 + p1 + p2 + p3) / 4, Mark.Free);
                    }
                    foreach (var v in MiddleVertices)
                    {
                        // Every interior vertex points back to the face's anchor half edge.
                        v.He = He;
                    }
                }
                else
                {
                    // Counts above 3 are rejected here rather than ignored.
                    throw new NotImplementedException($"Number of internal points {numberInternalPoints} not supported, maximum value is 3.");
                }
            }
        }

        /// <summary>Gets the vertices.</summary>.
        /// <exception cref="ArgumentException"></exception>.
        public MeshVertexHe[] GetVertices()
        {
            List<MeshVertexHe> res = new();
            var hes = this.GetAllHalfEdgeAroundFaceEnumerator().ToArray();
            // Corner vertices come first, in loop order.
            res.AddRange(hes.Select(he => { return he.Origin; }));
            // Next come each half edge's edge middle vertices, which a right half edge reports in
            // reverse so they follow the loop direction. Edges without any are skipped.
            res.AddRange(hes.SelectMany(he => { return he.MiddleVertices ?? Array.Empty<MeshVertexHe>(); }));
            if (MiddleVertices != null)
                res.AddRange(MiddleVertices);
            // The total must match the table entry for Type. For example, a quad with one middle
            // vertex per edge and one interior vertex gives 4+4+1 = 9.
            if (res.Count != MeshElementOrder.MeshElementTypeVerticesCount[Type])
            {
                throw new ArgumentException($"Wrong size of vertices face {res.Count}, correct one is {MeshElementOrder.MeshElementTypeVerticesCount[Type]}");
            }
            return res.ToArray();
        }

        /// <inheritdoc/>
        public override int[] GetNodes(bool reverse = false)
        {
            var vertices = GetVertices().Select(x => x.Id).ToArray();
            // Reversing flips the whole list, interior and edge middle ids included, not just the
            // corners.
            if (reverse)
                return vertices.Reverse().ToArray();
            return vertices;
        }

        #endregion

        #region Iterator

        /// <summary>Gets all around half edge.</summary>.
        internal IEnumerable<MeshHalfEdge> GetAllHalfEdgeAroundFaceEnumerator() => He?.GetAllHalfEdgeAroundFaceEnumerator();

        /// <summary>Gets all vertices around face enumerator.</summary>.
        public IEnumerable<MeshVertexHe> GetAllVerticesAroundFaceEnumerator() => He?.GetAllVerticesAroundFaceEnumerator();

        #endregion

        #region Equals Support

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MeshFaceHe);

        /// <inheritdoc/>
        public bool Equals(MeshFaceHe other)
        {
            if (ReferenceEquals(this, other))
                return true;
            // Faces match when their Type is equal, their He half edges run between equal vertices
            // and their middle vertices are equal in order. The != on other goes through
            // EqualityComparer, which handles null without calling back into this method.
            return other != null && Type == other.Type && Equals(He, other.He) &&
                ((MiddleVertices == null && other.MiddleVertices == null) ||
                (MiddleVertices != null && other.MiddleVertices != null && MiddleVertices.SequenceEqual(other.MiddleVertices)));
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hashCode = -2128804756;
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            // He and the middle vertices are folded in the same way Equals compares them, so equal
            // faces get equal hashes.
            if (He != null)
                hashCode = hashCode * -1521134295 + He.GetHashCode();
            if (MiddleVertices != null)
            {
                for (int i = 0; i < MiddleVertices.Length; i++)
                {
                    hashCode = hashCode * -1521134295 + MiddleVertices[i].GetHashCode();
                }
            }
            return hashCode;
        }

        /// <inheritdoc/>
        public static bool operator ==(MeshFaceHe left, MeshFaceHe right)
        {
            // EqualityComparer.Default deals with nulls on either side first, then calls
            // Equals(MeshFaceHe).
            return System.Collections.Generic.EqualityComparer<MeshFaceHe>.Default.Equals(left, right);
        }

        /// <inheritdoc/>
        public static bool operator !=(MeshFaceHe left, MeshFaceHe right)
        {
            return !(left == right);
        }

        #endregion
    }
}
