using FenneVel.Collections;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.Meshes.DCEL
{
    /// <summary>
    /// Edge to implement an edge of a mesh with the Half-Edge data structure. An edge has two half-edged, one on the left and one on the right.
    /// </summary>
    [JsonObject]
    public partial class MeshEdgeHe : MeshEdge, ICloneable, IEquatable<MeshEdgeHe>, IMeshBase
    {
        #region Properties

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override int A
        {
            // -1 marks an edge whose half-edges are not yet linked to vertices.
            get { return (LeftHe == null || LeftHe.Origin == null) ? -1 : Origin.Id; }
            set { if (LeftHe != null && LeftHe.Origin != null) Origin.Id = value; }
        }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public override int B
        {
            get { return (RightHe == null || RightHe.Origin == null) ? -1 : Destination.Id; }
            // The right half-edge is checked because Destination is read from its origin.
            set { if (RightHe != null && RightHe.Origin != null) Destination.Id = value; }
        }

        /// <summary>
        /// Left Half-Edge.
        /// </summary>
        [JsonProperty]
        internal MeshHalfEdge LeftHe { get; set; }

        /// <summary>
        /// Right Half-Edge.
        /// </summary>
        [JsonProperty]
        internal MeshHalfEdge RightHe { get; set; }

        /// <summary>
        /// Length of the half-edge.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public double Length { get { return LeftHe.Length; } }

        /// <summary>
        /// The origin of the half edge.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public MeshVertexHe Origin { get { return LeftHe.Origin; } }

        /// <summary>
        /// The destination of the half edge.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public MeshVertexHe Destination { get { return RightHe.Origin; } }

        /// <summary>
        /// The face of the left Half-Edge.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public MeshFaceHe LeftFace { get { return LeftHe.IncidentFace; } }

        /// <summary>
        /// The face of the right Half-Edge.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public MeshFaceHe RightFace { get { return RightHe.IncidentFace; } }

        /// <summary>
        /// Is the left edge in the front?
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool LeftFront { get { return (MarkEdge & Mark.FrontLeft) != 0; } set { if (value) MarkEdge |= Mark.FrontLeft; else MarkEdge &= ~Mark.FrontLeft; } }

        /// <summary>
        /// Is the right edge in the front?
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool RightFront { get { return (MarkEdge & Mark.FrontRight) != 0; } set { if (value) MarkEdge |= Mark.FrontRight; else MarkEdge &= ~Mark.FrontRight; } }

        /// <summary>
        /// The vertices within the edges.
        /// </summary>
        [JsonProperty]
        internal MeshVertexHe[] MiddleVertices { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Create an empty half edge.
        /// </summary>
        public MeshEdgeHe()
        {
            // Every constructor creates both half-edges, so LeftHe and RightHe are never null
            // after construction.
            SetMainEdgeHe();
        }

        /// <summary>
        /// Create a two-sided half-edge starting from a normal edge.
        /// </summary>
        /// <param name="edge">The reference edge.</param>
        public MeshEdgeHe(MeshEdge edge) : base(edge)
        {
            SetMainEdgeHe();
        }

        /// <summary>
        /// Clone the half-edge.
        /// </summary>
        /// <param name="edgeHe">The edge half-edge to clone.</param>
        public MeshEdgeHe(MeshEdgeHe edgeHe) : base(edgeHe)
        {
            SetMainEdgeHe();

            if (edgeHe.MiddleVertices != null)
            {
                MiddleVertices = new MeshVertexHe[edgeHe.MiddleVertices.Length];
                for (int i = 0; i < edgeHe.MiddleVertices.Length; i++)
                {
                    // Middle vertices are deep-cloned and pointed at this edge's new left
                    // half-edge, so the clone shares no vertex with the source.
                    MiddleVertices[i] = (MeshVertexHe)edgeHe.MiddleVertices[i].Clone();
                    MiddleVertices[i].He = LeftHe;
                }
            }
        }

        /// <summary>
        /// Constructor for a free edge.
        /// </summary>
        /// <param name="mark">The mark associated to the edge.</param>
        public MeshEdgeHe(Mark mark) : base(mark)
        {
            SetMainEdgeHe();
        }

        /// <summary>
        /// Build a new edge.
        /// </summary>
        /// <param name="a">A vertex index.</param>
        /// <param name="b">Another vertex index.</param>
        /// <param name="mark">The distinctive Mark attribute.</param>
        /// <returns>The new edge.</returns>
        public override MeshEdge BuildMeshEdge(int a, int b, Mark mark = Mark.Free)
        {
            return new MeshEdgeHe(mark);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Core method to set edge vertices.
        /// </summary>
        /// <param name="vertexA">The origin vertex.</param>
        /// <param name="vertexB">The destination vertex.</param>
        /// <param name="vertexAOrthogonalDirection">The orthogonal direction in the origin vertex.</param>
        /// <param name="vertexBOrthogonalDirection">The orthogonal direction in the destination vertex.</param>
        public void SetVertices(in MeshVertexHe vertexA, in MeshVertexHe vertexB, in Vector3d vertexAOrthogonalDirection = null, in Vector3d vertexBOrthogonalDirection = null)
        {
            // The destination point goes to the left half-edge along with its origin, and the
            // right half-edge gets none; the half-edge code decides what that point is used for.
            LeftHe.SetOrigin(in vertexA, vertexB.Point, vertexAOrthogonalDirection);
            RightHe.SetOrigin(in vertexB, null, vertexBOrthogonalDirection);
        }

        /// <summary>
        /// Set the internal middle vertices. They are equally spaced.
        /// </summary>
        /// <param name="xis">The array with the parametric value xi for each point (the origin vertex is xi=0.0; the destination vertex is xi=1.0).</param>
        internal void SetMiddleVertices(in double[] xis)
        {
            MiddleVertices = new MeshVertexHe[xis.Length];
            Point3d a = Origin.Point, b = Destination.Point;
            for (int i = 0; i < xis.Length; i++)
            {
                double xi = xis[i];
                // The point is found by linear interpolation. With a=(0,0,0), b=(4,0,0) and
                // xi=0.25 it is (1,0,0). The vertex also takes this edge's mark.
                MiddleVertices[i] = new MeshVertexHe(a * (1 - xi) + b * xi, MarkEdge) { He = LeftHe };
            }
        }

        /// <summary>
        /// Set the internal middle vertices. Points are equally spaced. 
        /// </summary>
        /// <param name="numberInternalPoints">The number of internal middle points.</param>
        internal void SetMiddleVertices(in int numberInternalPoints)
        {
            // Zero or fewer points clears the array, so a first-order edge has null MiddleVertices
            // rather than an empty array.
            if (numberInternalPoints < 1)
            {
                MiddleVertices = null;
                return;
            }
            else
            {
                double[] xis = new double[numberInternalPoints];
                // The points split the edge evenly: for 2 points t=1/3, so xi is 1/3 and 2/3, and
                // the ends are never included.
                double t = 1.0 / (numberInternalPoints + 1);
                for (int i = 1; i <= numberInternalPoints; i++) xis[i - 1] = i * t;
                SetMiddleVertices(in xis);
            }
        }

        /// <summary>
        /// Output some new half-edge to recreate the edge. At the moment this works only with less than 2.
        /// </summary>
        /// <returns>Some new MeshEdgeHe.</returns>
        internal MeshEdgeHe[] BreakInMiddleVertices()
        {
            if (MiddleVertices == null || MiddleVertices.Length == 0) return Array.Empty<MeshEdgeHe>();

            if (MiddleVertices.Length == 1)
            {
                // Destination is read from RightHe's origin, so it has to be stored before
                // RightHe's origin is moved to the middle vertex.
                var destination = Destination;

                MiddleVertices[0].He = null;

                var edge = new MeshEdgeHe();

                // The old neighbours are read before relinking. Afterwards the loops run LeftHe
                // then new left then the old next, and the old prev then new right then RightHe.
                var heO1 = LeftHe.Next;
                var heD1 = RightHe.Prev;

                LeftHe.SetNext(edge.LeftHe);
                RightHe.SetPrev(edge.RightHe);

                edge.LeftHe.SetNext(heO1);
                edge.RightHe.SetPrev(heD1);


                // The old edge now runs from the origin to the middle vertex, and the new edge
                // runs from the middle vertex to the old destination.
                RightHe.Origin = MiddleVertices[0];
                edge.LeftHe.Origin = MiddleVertices[0];
                MiddleVertices[0].He = edge.LeftHe;

                edge.RightHe.Origin = destination;
                // A vertex or face that pointed at the moved right half-edge is pointed at the new
                // one, so its walk still starts on a half-edge that touches it.
                if (destination.He == RightHe) destination.He = edge.RightHe;

                edge.LeftHe.IncidentFace = LeftHe.IncidentFace;
                edge.RightHe.IncidentFace = RightHe.IncidentFace;
                if (RightHe.IncidentFace != null && RightHe.IncidentFace.He == RightHe) RightHe.IncidentFace.He = edge.RightHe;

                // An empty array rather than null is left, so both count as "no middle vertices"
                // in Equals.
                MiddleVertices = Array.Empty<MeshVertexHe>();

                return new MeshEdgeHe[] { edge };
            }

            throw new NotImplementedException("Subdivision not provided with several internal nodes.");
        }

        /// <summary>
        /// Get the half-edge without faces. If the edge is a boundary, then one half-edge of it could have not faces. Otherwise null is return.
        /// </summary>
        /// <returns>The free half-edge, otherwise null.</returns>
        internal MeshHalfEdge GetNakedHalfEdge()
        {
            if (LeftFace == null)
                return LeftHe;
            else if (RightFace == null)
                return RightHe;
            else return null;
        }

        /// <summary>
        /// Clone of MeshEdgeHe.
        /// </summary>
        /// <returns>The contained Clone.</returns>
        public override object Clone()
        {
            return new MeshEdgeHe(this);
        }

        /// <summary>
        /// Swap an internal edge joining two triangles into a new one internal edge. The two new triangles have:
        /// - one common edge, the new one internal edge;
        /// - one a previous edge;
        /// - the last the other previous edge.
        /// </summary>
        /// <returns>True if modification was accepted.</returns>
        internal bool Swap()
        {
            MeshFaceHe faceA = LeftFace, faceB = RightFace;
            // Only a free edge between two triangles can be flipped. A boundary side, a quad or a
            // constrained edge returns false and leaves the mesh unchanged.
            if (faceA == null || faceB == null || faceA.IsQuad || faceB.IsQuad || !IsFree)
                return false;
            var heAD = LeftHe;
            var heDB = heAD.Next;
            var heBA = heAD.Prev;
            var heBC = RightHe;
            var heCA = heBC.Next;
            var heAB = heBC.Prev;

            var vertD = heBA.Origin;
            var vertC = heAB.Origin;

            // The old origins are detached before relinking, so no vertex keeps pointing at a
            // half-edge that gets a new origin.
            LeftHe.DetachOrigin();
            RightHe.DetachOrigin();

            var heDA = heBC;

            // The two half-edges of this edge are reused as the new diagonal between C and D, and
            // the four outer half-edges are shared out between the two faces.
            MeshHalfEdge.SetNextTria(heAD, heBA, heCA);
            MeshHalfEdge.SetNextTria(heDA, heAB, heDB);

            heAD.SetIncidentFace(in faceA);
            heDA.SetIncidentFace(in faceB);

            heAD.Origin = vertC;
            heDA.Origin = vertD;

            return true;
        }

        #endregion

        #region EqualityComparer and others

        public override bool Equals(object obj)
        {
            return Equals(obj as MeshEdgeHe);
        }

        public bool Equals(MeshEdgeHe other)
        {
            // Equality compares mark, end vertices and middle vertices by value, not half-edge
            // identity, so two separate edges with matching content are equal.
            if (ReferenceEquals(this, other))
                return true;

            var vertA = LeftHe.Origin;
            var vertB = RightHe.Origin;
            var vertC = other?.LeftHe.Origin;
            var vertD = other?.RightHe.Origin;

            if (other != null)
                if (MarkEdge == other.MarkEdge)
                    if ((vertA == null && vertC == null) || (vertA != null && vertC != null && vertA.Equals(vertC)))
                        if ((vertB == null && vertD == null) || (vertB != null && vertD != null && vertB.Equals(vertD)))
                            if (
                                (MiddleVertices == null || MiddleVertices.Length == 0) && (other.MiddleVertices == null || other.MiddleVertices.Length == 0) ||
                                (MiddleVertices != null && other.MiddleVertices != null && MiddleVertices.SequenceEqual(other.MiddleVertices))
                               )
                                return true;

            return false;
        }

        public override int GetHashCode()
        {
            var hashCode = -1543922629;
            hashCode = hashCode * -1521134295 + MarkEdge.GetHashCode();
            // The hash uses the same fields as Equals, so equal edges hash the same.
            hashCode = hashCode * -1521134295 + EqualityComparer<MeshVertexHe>.Default.GetHashCode(LeftHe.Origin);
            hashCode = hashCode * -1521134295 + EqualityComparer<MeshVertexHe>.Default.GetHashCode(RightHe.Origin);
            if (MiddleVertices != null)
                for (int i = 0; i < MiddleVertices.Length; i++)
                    hashCode = hashCode * -1521134295 + MiddleVertices[i].GetHashCode();
            return hashCode;
        }

        public static bool operator ==(MeshEdgeHe left, MeshEdgeHe right)
        {
            return EqualityComparer<MeshEdgeHe>.Default.Equals(left, right);
        }

        public static bool operator !=(MeshEdgeHe left, MeshEdgeHe right)
        {
            return !(left == right);
        }

        #endregion
    }
}
