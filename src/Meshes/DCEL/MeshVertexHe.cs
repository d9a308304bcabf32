using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using FenneVel.Meshes.DCEL;
using Newtonsoft.Json;

namespace FenneVel.Meshes.DCEL;

/// <summary>Represents a <see cref="MeshVertex"/> for a <see cref="MeshHe"/> in an array, with a reference to a <see cref="MeshHalfEdge"/>.</summary>
[JsonObject]
public class MeshVertexHe : MeshVertex, ICloneable, IEquatable<MeshVertexHe>, IMeshBase {
    /// <inheritdoc cref="MeshVertexH.Front" path="/summary" />
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Front {
        // Front is one bit inside MarkVertex; the setter changes only that bit and keeps the other
        // mark flags.
        get => (MarkVertex & Mark.Front) != 0;
        set {
            if (value) {
                MarkVertex |= Mark.Front;
            } else {
                MarkVertex &= ~Mark.Front;
            }
        }
    }

    /// <summary>Represents an half-edge of the mesh incident in the vertex.</summary>
    [JsonProperty]
    internal MeshHalfEdge? He { get; set; }

    /// <inheritdoc />
    public MeshVertexHe() : base() { }

    /// <inheritdoc />
    public MeshVertexHe(MeshVertex vertex)
        : base(vertex) {
    }

    /// <inheritdoc />
    /// <param name="vertexHe">Source <see cref="MeshVertexHe"/>, possibly from different <see cref="MeshHe"/></param>
    public MeshVertexHe(MeshVertexHe vertexHe)
        : base(vertexHe) {
        // Do not copy the He
    }

    /// <inheritdoc />
    public MeshVertexHe(Point3d point, Mark mark = Mark.Free)
        : base(point, mark) {
    }

    /// <inheritdoc />
    public override MeshVertex BuildMeshVertex(Point3d point, Mark mark = Mark.Free) => new MeshVertexHe(point, mark);

    /// <inheritdoc />
    public override object Clone() => new MeshVertexHe(this);

    /// <summary>Gets the normal of the vertex considering the adjacency collor/face, ony for quad meahes and surfaces.</summary>
    /// <returns>The versor normal to the vertex and the mesh (the surface).</returns>
    public Vector3d GetSurfaceNormal() {
        // Materialised because the half edges are indexed by position, including the wrap-around
        // neighbour.
        var vecInternal = GetAllAroundHalfEdgeEnumerator().ToArray();
        int nv = vecInternal.Length;
        (Vector3d DirectionVersor, MeshFaceHe? IncidentFace)[] vtri = vecInternal.Select(he => (he.DirectionVersor, he.IncidentFace)).ToArray();
        double sa = 0;
        Vector3d sb = new(0, 0, 0);
        for (int i = 0; i < nv; i++) {
            // Half edges without an incident face do not bound a face and add nothing to the sum.
            if (vtri[i].IncidentFace is not null) {
                // Only halfedges on a face are considered, those on a line are ignored
                int i0 = i;
                // The modulo pairs the last half edge with the first, closing the fan around the
                // vertex.
                int i1 = (i + 1) % nv;

                Vector3d v0 = vtri[i0].DirectionVersor;
                Vector3d v1 = vtri[i1].DirectionVersor;

                // The cross product of consecutive edge directions is normal to the face between
                // them; weighting it by the angle between them gives an angle-weighted average.
                // For a flat fan of four right angles every normal is the same and sa is 2π.
                var s0 = v0 ^ v1;
                s0.Unitize();

                // Acos yields NaN when the dot product of the two unit vectors drifts slightly
                // outside [-1, 1].
                double angle0 = Math.Acos(v0 * v1);
                sa += angle0;
                sb += s0 * angle0;
            }
        }
        // If no half edge has a face, sa stays 0 and the division has a zero divisor.
        var end = sb / sa;
        end.Unitize();

        return end;
    }

    /// <summary>Gets the vertices of the vertices connected to this point (and adjacent middle vertices).</summary>
    /// <returns>An array of <see cref="MeshVertexHe"/> related to this point.</returns>
    public MeshVertexHe[] GetRelatedVertices() {
        List<MeshVertexHe> nList = [];
        // Returns null when He is null, and ToArray then throws, so the vertex must be linked into
        // a mesh.
        var vecInternal = GetAllAroundHalfEdgeEnumerator().ToArray(); // Eplicit convert as it will be looped multuple times
        foreach (var he in vecInternal) {
            if (he.IncidentFace is not null) {
                var f = he.IncidentFace;
                // A triangle adds one new corner beyond this vertex, a quad adds two; any other
                // face shape adds nothing.
                if (f.IsTriangle) {
                    var al = he.Next;
                    nList.Add(al.Origin); // aka he.Destination

                    if ((he.MiddleVertices) is MeshVertexHe[] mh) {
                        nList.AddRange(he.MiddleVertices);
                    }

                    if ((al.MiddleVertices) is MeshVertexHe[] ma) {
                        nList.AddRange(al.MiddleVertices); // must alwys be te or eq te ... but ...
                    }

                    if ((f.MiddleVertices) is MeshVertexHe[] mf) {
                        nList.AddRange(f.MiddleVertices);
                    }
                } else if (f.IsQuad) {
                    var al = he.Next;
                    nList.Add(al.Origin); // aka he.Destination
                    var a2 = al.Next;
                    nList.Add(a2.Origin);
                    // Set the vartices of the 3 real 'internal' vertices of the 'Meta triangle'

                    if ((he.MiddleVertices) is MeshVertexHe[] mh) {
                        nList.AddRange(he.MiddleVertices);
                    }

                    if ((al.MiddleVertices) is MeshVertexHe[] ma) {
                        nList.AddRange(al.MiddleVertices); // must alwys be te or eq te ... but ...
                    }

                    if ((a2.MiddleVertices) is MeshVertexHe[] mf) {
                        nList.AddRange(a2.MiddleVertices);
                    }

                    if ((f.MiddleVertices) is MeshVertexHe[] mf2) {
                        nList.AddRange(f.MiddleVertices);
                    }
                }
            } else { //Adding just the destination, as this is an edge

                // A half edge with no face contributes only its other end and its middle vertices.
                nList.Add(he.Destination);
                if ((he.MiddleVertices) is MeshVertexHe[] mh) {
                    nList.AddRange(he.MiddleVertices);
                }
            }
        }
        // The same vertex can appear more than once, since neighbouring faces share corners and
        // edges.
        return nList.ToArray();
    }

    #region IEquatable<MeshVertexHe>
    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as MeshVertexHe);

    /// <inheritdoc />
    public bool Equals(MeshVertexHe? other) {
        if (ReferenceEquals(this, other))
            return true;

        if (other is null)
            return false;

        // Equality ignores He, so two vertices from different meshes can compare equal.
        return base.Equals(other);
    }
    #endregion IEquatable<MeshVertexHe>

    /// <inheritdoc />
    [SuppressMessage("Style", "IDE0079:Non necessario elimina eliminazione", Justification = "Disabled warning is overly general")]
    [SuppressMessage("Critico", "CA1501:Evita una profondità di ereditarietà eccessiva", Justification = "<Sospeso>")]
    public override int GetHashCode() => unchecked(-2128804756 * -1521134295) + base.GetHashCode();

    /// <inheritdoc />
    public static bool operator ==(MeshVertexHe left, MeshVertexHe right) => EqualityComparer<MeshVertexHe>.Default.Equals(left, right);
    /// <inheritdoc />
    public static bool operator !=(MeshVertexHe left, MeshVertexHe right) => !(left == right);

    #region IEnumerators
    /// <inheritdoc />
    public IEnumerable<MeshVertexHe>? GetAllAroundVerticesEnumerator() => He?.GetAllAroundVerticesEnumerator();

    internal IEnumerable<MeshHalfEdge>? GetAllAroundHalfEdgeEnumerator() => He?.GetAllAroundHalfEdgeEnumerator();

    /// <inheritdoc />
    public IEnumerable<MeshFaceHe>? GetAllAroundFacesEnumerator() => He?.GetAllAroundFacesEnumerator();
    /// <inheritdoc />
    public IEnumerable<MeshEdgeHe>? GetAllAroundEdgesEnumerator() => He?.GetAllAroundEdgesEnumerator();
    #endregion IEnumerators
}
