using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Json = System.Text.Json.Serialization;

namespace FenneVel.Meshes.DCEL
{
    /// <summary>Represent a mesh half edge</summary>.
    [DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
    [JsonObject]
    internal class MeshHalfEdge : IEquatable<MeshHalfEdge>
    {
        #region Constructor

        /// <summary>Initializes a new instance of the <see cref="MeshHalfEdge"/> class.</summary>.
        public MeshHalfEdge(in MeshEdgeHe edge, in MeshVertexHe origin = null)
        {
            Origin = origin;
            Edge = edge;
        }

        #endregion

        #region Properties

        /// <summary>Gets the origin mesh vertex reference.</summary>.
        /// <value>The origin vertex.</value>.
        public MeshVertexHe Origin { get; set; }

        /// <summary>Gets the twin mesh half edge reference.</summary>.
        /// <value>The twin.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public MeshHalfEdge Twin { get; set; }

        /// <summary>Gets the next mesh half edge reference.</summary>.
        /// <value>The next.</value>.
        public MeshHalfEdge Next { get; set; }

        /// <summary>Gets the previous.</summary>.
        /// <value>The previous.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public MeshHalfEdge Prev { get; set; }

        /// <summary>Gets the incident mesh face reference.</summary>.
        /// <value>The incidental face.</value>.
        public MeshFaceHe IncidentFace { get; set; }

        /// <summary>Gets the mesh edge reference.</summary>.
        /// <value>The edge.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public MeshEdgeHe Edge { get; set; }

        /// <summary>Determines whether this instance is left.</summary>.
        /// <returns>True if left.</returns>.
        [JsonIgnore] [Json.JsonIgnore]
        public bool IsLeft => ReferenceEquals(Edge.LeftHe, this);

        /// <summary>Determines whether this instance is right.</summary>.
        /// <returns>True if right.</returns>.
        [JsonIgnore] [Json.JsonIgnore]
        public bool IsRight
        {
            get => !IsLeft;
        }

        /// <summary>Gets the starting vertex.</summary>.
        /// <value>The start vertex.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public MeshVertexHe StartVertex => Origin;

        /// <summary>Gets the destination.</summary>.
        /// <value>The destination.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public MeshVertexHe Destination => Twin.Origin;

        /// <summary>Gets the number all around half edge.</summary>.
        /// <value>The number all around half edge.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public int CountAllAroundHalfEdge => GetAllAroundHalfEdgeEnumerator().Count();

        /// <summary>Gets the number all around vertices.</summary>.
        /// <value>The number all around vertices.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public int CountAllAroundVertices => CountAllAroundHalfEdge;

        /// <summary>Gets the direction.</summary>.
        /// <value>The direction.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public Vector3d Direction => (Vector3d)(Origin != null && Destination != null ? Destination.Point - Origin.Point : null);

        /// <summary>Gets the direction vector3d.</summary>.
        /// <value>The direction vector3d.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public Vector3d DirectionVersor
        {
            get
            {
                if (Direction is null)
                    return null;
                else
                    return Vector3d.Unitize(Direction);
            }
        }

        /// <summary>Gets the length.</summary>.
        /// <value>The length.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public double Length => Direction?.Length ?? 0;

        /// <summary>Gets the idetifier.</summary>.
        /// <value>The Id.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public int Id => Edge.Id * 2 + (IsLeft ? 0 : 1);

        /// <summary>Gets a value indicating whether this front.</summary>.
        /// <value>True if front.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        public bool Front => IsLeft ? Edge.LeftFront : Edge.RightFront;

        /// <summary>Gets the middle vertices.</summary>.
        /// <value>The middle vertices.</value>.
        [JsonIgnore] [Json.JsonIgnore]
        internal MeshVertexHe[] MiddleVertices => IsLeft ? Edge.MiddleVertices : Edge.MiddleVertices?.Reverse().ToArray();

        #endregion

        #region APIs

        /// <summary>Sets the next.</summary>.
        /// <param name="next">The next.</param>.
        public void SetNext(in MeshHalfEdge next)
        {
            Next = next;
            next.Prev = this;
        }

        /// <summary>Sets the next tria using ccw order.</summary>.
        /// <param name="heAB">The he a b.</param>.
        /// <param name="heBC">The he b c.</param>.
        /// <param name="heCA">The he c a.</param>.
        public static void SetNextTria(MeshHalfEdge heAB, MeshHalfEdge heBC, MeshHalfEdge heCA)
        {
            heAB.SetNext(heBC);
            heBC.SetNext(heCA);
            heCA.SetNext(heAB);
        }

        /// <summary>Sets the next quad using ccw order.</summary>.
        /// <param name="heAB">The he a b.</param>.
        /// <param name="heBC">The he b c.</param>.
        /// <param name="heCD">The he c d.</param>.
        /// <param name="heDA">The he d a.</param>.
        public static void SetNextQuad(MeshHalfEdge heAB, MeshHalfEdge heBC, MeshHalfEdge heCD, MeshHalfEdge heDA)
        {
            heAB.SetNext(heBC);
            heBC.SetNext(heCD);
            heCD.SetNext(heDA);
            heDA.SetNext(heAB);
        }

        /// <summary>Sets the previous.</summary>.
        /// <param name="prev">The previous.</param>.
        public void SetPrev(in MeshHalfEdge prev)
        {
            Prev = prev;
            prev.Next = this;
        }

        /// <summary>Detaches the origin.</summary>.
        internal void DetachOrigin()
        {
            // With more than one half edge around the origin, the fan is rejoined by linking Prev
            // to the twin's next, and the origin's stored half edge moves off this one if needed.
            if (Origin.GetAllAroundHalfEdgeEnumerator().Count() > 1)
            {
                Prev.SetNext(Twin.Next);
                if (Origin.He == this)
                    Origin.He = Prev.Twin;
            }
            else
                Origin.He = null;
            Origin = null;
        }

        /// <summary>Sets the twin.</summary>.
        /// <param name="twin">The twin.</param>.
        internal void SetTwin(in MeshHalfEdge twin)
        {
            Twin = twin;
        }

        /// <summary>Sets the origin and links this half edge into the origin's fan of outgoing half edges,
        /// which Prev.Twin turns through counterclockwise around orthogonalDirection.</summary>.
        /// <param name="origin">The origin vertex.</param>.
        /// <param name="destinationPoint">The point this half edge runs to, if null its current destination.</param>.
        /// <param name="orthogonalDirection">The normal of the plane where the angles are measured, if null the global z axis.</param>.
        internal void SetOrigin(in MeshVertexHe origin, Point3d destinationPoint, Vector3d orthogonalDirection)
        {
            Origin = origin;
            if (origin.He == null)
            {
                origin.He = this;
                return;
            }
            // The half edge goes right after its clockwise neighbour, the one reached by the
            // largest counterclockwise turn from this direction among those with no face on their
            // side, so it lands in a free sector of the vertex.
            double angle = CalculateDirectionAngle(destinationPoint, orthogonalDirection);
            MeshHalfEdge clockwise = null;
            double maxTurn = double.MinValue;
            foreach (var he in origin.GetAllAroundHalfEdgeEnumerator())
            {
                double turn = he.CalculateDirectionAngle(null, orthogonalDirection) - angle;
                if (turn < 0)
                    turn += 2 * Math.PI;
                if (he.IncidentFace == null && turn > maxTurn)
                {
                    maxTurn = turn;
                    clockwise = he;
                }
            }
            // The loop that came into the neighbour now turns into this half edge, and the twin
            // hands on to the neighbour.
            clockwise.Prev.SetNext(this);
            Twin.SetNext(clockwise);
        }

        /// <summary>Sets the incidental face.</summary>.
        /// <param name="incidentFace">The incidental face.</param>.
        public void SetIncidentFace(in MeshFaceHe incidentFace)
        {
            // The face is pointed at this half edge first so that later walks from the face start
            // here.
            if (incidentFace != null)
            {
                incidentFace.He = this;
            }
            // Every half edge of the loop gets the face; passing null clears the whole loop.
            foreach (var he in GetAllHalfEdgeAroundFaceEnumerator())
            {
                he.IncidentFace = incidentFace;
            }
        }

        /// <summary>Calculate direction angle for ordering the half edges with counter clock wise order based on origin direction and normal used for the plane.</summary>.
        /// <param name="destinationPointOverride">The destination point override, if null it will be used the current destination of the half edge.</param>.
        /// <param name="orthogonalDirection">The orthogonal direction, the plane or the sphere normal, if null will be used the global z axis.</param>.
        /// <param name="originDirection">The origin direction.</param>.
        /// <returns>The angle [0, 2*PI].</returns>.
        public double CalculateDirectionAngle(in Point3d destinationPointOverride = null, in Vector3d orthogonalDirection = null, in Vector3d originDirection = null)
        {
            // An override point replaces the destination but still measures from this half edge's
            // origin.
            Vector3d heDir = destinationPointOverride == null ? Direction : (Vector3d)(destinationPointOverride - Origin.Point);
            if (orthogonalDirection == null && originDirection == null)
            {
                // With no plane given, the angle is taken in the XY plane; a negative Atan2 is
                // turned into the same direction in [0, 2*PI).
                double angleXY = Math.Atan2(heDir.Y, heDir.X);
                return angleXY < 0 ? angleXY + 2 * Math.PI : angleXY;
            }
            Vector3d normal = orthogonalDirection ?? Vector3d.ZAxis, heOrigin = originDirection;
            if (originDirection == null)
            {
                // A normal along X would make X a degenerate reference, so Y is used instead.
                heOrigin = Math.Abs(normal * Vector3d.XAxis) == 1 ? Vector3d.YAxis : Vector3d.XAxis;
            }
            // The reference is made orthogonal to the normal: cross gives the second axis, and
            // crossing back gives a unit first axis in the plane.
            Vector3d crossOrigin = normal ^ heOrigin;
            crossOrigin.Unitize();
            heOrigin = crossOrigin ^ normal;
            heOrigin.Unitize();
            double dotHeOrigin = heDir * heOrigin;
            // The angle comes from the components on the two plane axes, and is taken in
            // [0, 2*PI) as above.
            double angle = Math.Atan2(heDir * crossOrigin, dotHeOrigin);
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        /// <summary>Gets the next front he either on the border or defining the front.</summary>.
        /// <returns>The next front he or null.</returns>.
        public MeshHalfEdge GetNextFrontHalfEdge()
        {
            var next = Next;
            // The search turns around the next half edge's origin; a full turn back to Next with
            // no front edge returns null.
            while (!next.Front)
            {
                next = next.Twin.Next;
                if (next == Next)
                    return null;
            }
            return next;
        }

        /// <summary>Gets the previous front he either on the border or defining the front.</summary>.
        /// <returns>The previous front he or null.</returns>.
        public MeshHalfEdge GetPrevFrontHalfEdge()
        {
            var prev = Prev;
            // Mirrors the next search, turning through Twin.Prev around the previous vertex.
            while (!prev.Front)
            {
                prev = prev.Twin.Prev;
                if (prev == Prev)
                    return null;
            }
            return prev;
        }

        /// <summary>Gets the next boundary half edge.</summary>.
        /// <returns>The next boundary half edge or null if not found.</returns>.
        public MeshHalfEdge GetNextBoundaryHalfEdge()
        {
            var next = Next;
            // Stops at the first edge with a naked half edge; a full turn yields null.
            while (next.Edge.GetNakedHalfEdge() == null)
            {
                next = next.Twin.Next;
                if (next == Next)
                    return null;
            }
            return next;
        }

        #endregion

        #region Iterator

        /// <summary>Gets all around half edges vertices enumerator (Clockwise sorting).</summary>.
        public IEnumerable<MeshHalfEdge> GetAllAroundHalfEdgeEnumerator()
        {
            MeshHalfEdge he = this;
            while (he != null)
            {
                yield return he;
                // Stepping Prev.Twin moves to the next outgoing half edge from the same origin;
                // this assumes every neighbor has a twin.
                he = he.Prev.Twin;
                // The walk ends when it returns to the start, so each half edge is yielded once.
                if (he == this)
                    he = null;
            }
        }

        /// <summary>Gets all vertices around vertices enumerator (Clockwise sorting).</summary>.
        public IEnumerable<MeshVertexHe> GetAllAroundVerticesEnumerator()
        {
            foreach (var he in GetAllAroundHalfEdgeEnumerator())
            {
                yield return he.Destination;
            }
        }

        /// <summary>Gets all faces around all the related vertices enumerator.</summary>.
        public IEnumerable<MeshFaceHe> GetAllAroundFacesEnumerator()
        {
            foreach (var he in GetAllAroundHalfEdgeEnumerator())
            {
                if (he.IncidentFace != null)
                    yield return he.IncidentFace;
            }
        }

        /// <summary>Gets all around half edge angle enumerator.</summary>.
        /// <param name="orthogonalDirection">The orthogonal direction.</param>.
        /// <param name="originDirection">The origin direction.</param>.
        /// <returns>The all around half edge angle enumerator.</returns>.
        public IEnumerable<(double, MeshHalfEdge)> GetAllAroundHalfEdgeAngleEnumerator(Vector3d orthogonalDirection = null, Vector3d originDirection = null)
        {
            foreach (var he in GetAllAroundHalfEdgeEnumerator())
            {
                yield return (he.CalculateDirectionAngle(null, orthogonalDirection, originDirection), he);
            }
        }

        /// <summary>Gets all half edge around face ordered in counter clock wise.</summary>.
        /// <returns>The all around half edge vertices ordered in counter clock wise.</returns>.
        public IEnumerable<MeshHalfEdge> GetAllHalfEdgeAroundFaceEnumerator()
        {
            MeshHalfEdge he = this;
            while (he != null)
            {
                yield return he;
                he = he.Next;
                // The Next loop stops on returning to the start, so each face edge appears once.
                if (he == this)
                    he = null;
            }
        }

        /// <summary>Gets all around vertices on a face enumerator (Clockwise sorting).</summary>.
        public IEnumerable<MeshVertexHe> GetAllVerticesAroundFaceEnumerator()
        {
            foreach (var he in GetAllHalfEdgeAroundFaceEnumerator())
            {
                yield return he.Origin;
            }
        }

        /// <summary>Gets all edges around half edges vertices enumerator (Clockwise sorting).</summary>.
        public IEnumerable<MeshEdgeHe> GetAllAroundEdgesEnumerator()
        {
            foreach (var he in GetAllAroundHalfEdgeEnumerator())
            {
                yield return he.Edge;
            }
        }

        #endregion

        #region Equals Support

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MeshHalfEdge);

        /// <summary>Determines whether the specified <see cref="MeshHalfEdge"/> is equal to this instance.</summary>.
        /// <param name="other">The <see cref="MeshHalfEdge"/> to compare with this instance.</param>.
        /// <returns>A value that indicates whether the specified <see cref="MeshHalfEdge"/> is equal to this instance.</returns>.
        public bool Equals(MeshHalfEdge other)
        {
            if (ReferenceEquals(this, other))
                return true;
            MeshVertexHe vori = this.Origin, vdes = this.Destination, vori1 = other?.Origin, vdes1 = other?.Destination;
            // Two half edges are equal when origin and destination match, whatever their edge or
            // face.
            return other is not null && ((vori == null && vori1 == null) || (vori != null && vori1 != null && vori.Equals(vori1))) &&
                ((vdes == null && vdes1 == null) || (vdes != null && vdes1 != null && vdes.Equals(vdes1)));
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            int hashCode = -618519460;
            hashCode = hashCode * -1521134295 + EqualityComparer<MeshVertexHe>.Default.GetHashCode(Origin);
            hashCode = hashCode * -1521134295 + EqualityComparer<MeshVertexHe>.Default.GetHashCode(Destination);
            return hashCode;
        }

        /// <inheritdoc/>
        public static bool operator ==(MeshHalfEdge left, MeshHalfEdge right)
        {
            return System.Collections.Generic.EqualityComparer<MeshHalfEdge>.Default.Equals(left, right);
        }

        /// <inheritdoc/>
        public static bool operator !=(MeshHalfEdge left, MeshHalfEdge right)
        {
            return !(left == right);
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"{GetType().Name}: (Id: {Id} EdgeId:{Edge.Id} StartPointId:{Origin?.Id??-1} EndPointId:{Destination?.Id ??-1} FaceId:{IncidentFace?.Id??-1}";
        }

        private string GetDebuggerDisplay()
        {
            return ToString();
        }
        #endregion
    }
}
