/*
 * Converts a MeshHe half-edge mesh to and from a JSON object with NV, NE and NF counts and
 * Vertices, Edges and Faces arrays, where every cross-reference is an integer Id and -1 means
 * none. WriteJson writes each element with its Id, mark, half-edge links and middle vertices.
 * ReadJson builds all objects first, then fills them in order: vertices, edges, faces, and then
 * linking passes that resolve Ids through lookup tables. The passes must run in this order because
 * each one resolves Ids that only earlier passes have registered.
 */
using System;
using System.Collections.Generic;
using FenneVel.Meshes.DCEL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenneVel.Meshes.DCEL;

/// <summary>Provides a <see cref="MeshHe"/> <see cref="JsonConverter"/>.</summary>
internal class MeshHeJsonConverter : JsonConverter<MeshHe?> {
    /// <inheritdoc />
    public override MeshHe? ReadJson(JsonReader reader, Type objectType, MeshHe? existingValue, bool hasExistingValue, JsonSerializer serializer) {
        #region FUNCTIONS methods for reading data
        // Fills one half-edge from three consecutive ints (origin vertex Id, incident face Id,
        // next half-edge Id). For example, H = [4, 2, 17, 5, -1, 9] gives the left half-edge
        // origin 4, face 2 and next 17, and the right half-edge origin 5, no face and next 9.
        void ReadHalfEdge(Dictionary<int, MeshVertexHe> verticesMap, Dictionary<int, MeshHalfEdge> halfEdgesMap, Dictionary<int, MeshFaceHe> facesMap, MeshHalfEdge mu, int[] arrayIndex, int startIndex) {
            // Origin and next are required; only the face may be -1, which marks a half-edge on
            // the border or on a line.
            if (arrayIndex.Length < (startIndex + 3) || arrayIndex[startIndex] == -1 || arrayIndex[startIndex + 2] == -1) {
                throw new JsonSerializationException("Missing data reading half edge.");
            }

            mu.Origin = verticesMap[arrayIndex[startIndex]]; // Origin of the current half edge
            mu.IncidentFace = arrayIndex[startIndex + 1] == -1 ? null : facesMap[arrayIndex[startIndex + 1]]; // IncidentFace neighbouring the current half edge
            mu.SetNext(halfEdgesMap[arrayIndex[startIndex + 2]]);
        }
        #endregion

        // A JSON null is handled before JToken.Load, so no token is consumed and the result is
        // null.
        if (reader.TokenType == JsonToken.Null) return null;
        MeshHe result = new();

        // Let's parse the JSON in a JToken
        var data = JToken.Load(reader);

        // A missing count defaults to 0, which creates no objects for that kind; any entries
        // listed in its array would then overflow the empty array.
        int nv = data.SelectToken("$.NV")?.Value<int>() ?? 0; // Number of vertices
        int ne = data.SelectToken("$.NE")?.Value<int>() ?? 0; // Number of edges
        int nf = data.SelectToken("$.NF")?.Value<int>() ?? 0; // Number of faces

        // Create vertices, edges and faces
        MeshVertexHe[] vertices = new MeshVertexHe[nv];
        // Each MeshEdgeHe is expected to come with its LeftHe and RightHe pair, because the edge
        // pass reads their Ids right after adding the edge.
        MeshEdgeHe[] edges = new MeshEdgeHe[ne];
        MeshFaceHe[] faces = new MeshFaceHe[nf];
        // All objects are created up front so the later passes can link them to each other,
        // whatever order the JSON lists them in; each joins the mesh with its stored Id, so the
        // next automatic Id comes after all of them.
        if (nv > 0) {
            for (int i = 0; i < nv; i++) vertices[i] = new MeshVertexHe();
        }
        if (ne > 0) {
            for (int i = 0; i < ne; i++) edges[i] = new MeshEdgeHe();
        }
        if (nf > 0) {
            for (int i = 0; i < nf; i++) faces[i] = new MeshFaceHe();
        }

        // Vertices
        var dataVertices = data.SelectTokens("$.Vertices");

        // j pairs the n-th JSON vertex with the n-th preallocated vertex; a Vertices array longer
        // than NV makes vertices[j++] throw IndexOutOfRangeException.
        int j = 0;

        Dictionary<int, MeshVertexHe> verticesMap = [];

        foreach (var jv in dataVertices.Children()) {
            var v = vertices[j++];
            // Without an "Id" the vertex takes the next automatic Id.
            result.Vertices.Add(v, jv.SelectToken("Id")?.Value<int>() ?? -1);
            // The map is keyed by the Id the mesh collection assigned, and that Id is the one
            // later entries use in H, MiddleVertices and the edge half-edge arrays.
            verticesMap[v.Id] = v;

            var m = jv.SelectToken("M");
            if (m is not null) {
                // The stored int is cast directly to the Mark flags; an absent M means Free, which
                // matches WriteJson omitting Free marks.
                v.MarkVertex = (Mark)m.Value<int>();
            } else {
                v.MarkVertex = Mark.Free;
            }

            var jp = jv.SelectToken("P");
            if (jp is not null) {
                // Convert to array of doubles (standard format for Point3d)
                double[] coordinates = jp.ToObject<double[]>();
                // Missing trailing coordinates leave the point's existing component untouched, so
                // [1, 2] sets only X and Y.
                if (coordinates.Length >= 1) v.Point.X = coordinates[0];
                if (coordinates.Length >= 2) v.Point.Y = coordinates[1];
                if (coordinates.Length >= 3) v.Point.Z = coordinates[2];

            }
        }

        // Edges
        var dataEdges = data.SelectTokens("$.Edges");

        int e = 0;

        Dictionary<int, MeshHalfEdge> halfEdgesMap = [];

        foreach (var je in dataEdges.Children()) {
            var edge = edges[e++];
            // Registering the edge assigns Ids to its two half-edges, and both are mapped so that
            // the later H references in vertices, edges and faces can resolve.
            result.Edges.Add(edge, je.SelectToken("Id").Value<int>());
            halfEdgesMap[edge.LeftHe.Id] = edge.LeftHe;
            halfEdgesMap[edge.RightHe.Id] = edge.RightHe;

            var m = je.SelectToken("M");
            if (m is not null) {
                edge.MarkEdge = (Mark)m.Value<int>();
            } else {
                edge.MarkEdge = Mark.Free;
            }

            var jMiddleVertices = je.SelectToken("$.MiddleVertices");
            if (jMiddleVertices is not null) {
                List<MeshVertexHe> listMVs = [];
                // Entries of -1 are skipped, so the stored array holds only the vertices that
                // resolve, in JSON order.
                foreach (var indexVertex in jMiddleVertices.Children().Values<int>()) {
                    if (indexVertex != -1) {
                        listMVs.Add(verticesMap[indexVertex]);
                    }
                }
                edge.MiddleVertices = listMVs.ToArray();
            }
        }

        // Faces
        var dataFaces = data.SelectTokens("$.Faces");

        int f = 0;

        Dictionary<int, MeshFaceHe> facesMap = [];

        foreach (var jf in dataFaces.Children()) {
            var face = faces[f++];
            result.Faces.Add(face, jf.SelectToken("Id")?.Value<int>() ?? -1);
            facesMap[face.Id] = face;

            var jMiddleVertices = jf.SelectToken("$.MiddleVertices");
            if (jMiddleVertices is not null) {
                List<MeshVertexHe> listMVs = [];
                foreach (var indexVertex in jMiddleVertices.Children().Values<int>()) {
                    if (indexVertex != -1) {
                        listMVs.Add(verticesMap[indexVertex]);
                    }
                }
                face.MiddleVertices = listMVs.ToArray();
            }
        }

        // Link Vertices to their HalfEdge
        j = 0;
        // Second walk over the same vertex tokens. It runs here rather than in the first pass
        // because halfEdgesMap is only complete once every edge is registered.
        foreach (var jv in dataVertices.Children()) {
            var v = vertices[j++];
            int idHE = jv.SelectToken("H")?.Value<int>() ?? -1;
            if (idHE != -1) {
                v.He = halfEdgesMap[idHE];
            }
        }

        // Link Edges to their HalfEdges
        e = 0;
        foreach (var je in dataEdges.Children()) {
            var edge = edges[e++];
            // Every edge must carry an H array; ReadHalfEdge then requires at least six ints, with
            // the right half-edge starting at offset 3.
            int[] hel = (je.SelectToken("H") ?? throw new JsonSerializationException("Missing half edge.")).ToObject<int[]>();
            ReadHalfEdge(verticesMap, halfEdgesMap, facesMap, edge.LeftHe, hel, 0);
            ReadHalfEdge(verticesMap, halfEdgesMap, facesMap, edge.RightHe, hel, 3);
        }

        // Faces
        f = 0;
        foreach (var jf in dataFaces.Children()) {
            var face = faces[f++];
            int idHE = jf.SelectToken("H")?.Value<int>() ?? -1;
            // Every face needs a boundary half-edge, because IsTriangle and the face's traversal
            // depend on it.
            if (idHE == -1) throw new JsonSerializationException("Found disconnected face.");
            face.He = halfEdgesMap[idHE];
            // An absent T is inferred from the linked boundary, which works only because the
            // half-edge Next chains were set in the previous pass: Tria3 if IsTriangle, otherwise
            // Quad4.
            face.Type = (MeshElementType?)(jf.SelectToken("T")?.Value<int>()) ?? (face.IsTriangle ? MeshElementType.Tria3 : MeshElementType.Quad4);
        }

        return result;
    }

    /// <inheritdoc />
    public override void WriteJson(JsonWriter writer, MeshHe? value, JsonSerializer serializer) {

        #region FUNCTIONS WriteJson
        void WriteHalfEdge(JsonWriter g, MeshHalfEdge? he) {
            if (he is null) {
                throw new JsonSerializationException("Missing data writing half edge.");
            }
            // Null links are written as -1; on reading, -1 is accepted only for the incident face,
            // while a -1 origin or next throws.
            g.WriteValue(he.Origin is null ? -1 : he.Origin.Id); //Origin, ID opposite vertex
            g.WriteValue(he.IncidentFace is null ? -1 : he.IncidentFace.Id); //IncidentFace, ID index of the incident face on the left
            g.WriteValue(he.Next is null ? -1 : he.Next.Id); //Next
        }


        // The property is omitted when the array is null or empty, and ReadJson then leaves
        // MiddleVertices unset.
        void WriteMiddleVertices(JsonWriter g, MeshVertexHe[]? middleVertices) {
            if (middleVertices is null || middleVertices.Length == 0)
                return;

            g.WritePropertyName("MiddleVertices");
            g.WriteStartArray();
            for (int i = 0; i < middleVertices.Length; i++) {
                g.WriteValue(middleVertices[i].Id);
            }
            g.WriteEndArray();
        }
        #endregion

        // The counts come first so that ReadJson can size its arrays before it visits the lists.
        writer.WriteStartObject();
        writer.WritePropertyName("NV");
        writer.WriteValue(value.Vertices.Count);
        writer.WritePropertyName("NE");
        writer.WriteValue(value.Edges.Count);
        writer.WritePropertyName("NF");
        writer.WriteValue(value.Faces.Count);

        writer.WritePropertyName("Vertices");
        writer.WriteStartArray();
        foreach (var v in value.Vertices) {
            writer.WriteStartObject();
            writer.WritePropertyName("Id");
            writer.WriteValue(v.Id);
            writer.WritePropertyName("H");
            // A vertex's H is its incident half-edge Id, which ReadJson resolves in its second
            // vertex pass.
            writer.WriteValue(v.He.Id);
            if (v.MarkVertex != Mark.Free) {
                writer.WritePropertyName("M");
                writer.WriteValue(v.MarkVertex);
            }

            // Coordinate X, Y, Z
            writer.WritePropertyName("P");
            writer.WriteStartArray();
            // Coordinates are narrowed to float, so a value read back carries only single
            // precision; for example, 0.1 returns as about 0.100000001.
            writer.WriteValue(Convert.ToSingle(v.Point.X));
            writer.WriteValue(Convert.ToSingle(v.Point.Y));
            writer.WriteValue(Convert.ToSingle(v.Point.Z));
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName("Edges");
        writer.WriteStartArray();
        foreach (var e in value.Edges) {
            writer.WriteStartObject();
            writer.WritePropertyName("Id");
            writer.WriteValue(e.Id);
            if (e.MarkEdge != Mark.Free) {
                writer.WritePropertyName("M");
                writer.WriteValue(e.MarkEdge);
            }

            // Pair of Half Edges
            writer.WritePropertyName("H");
            // Six ints: origin, face and next for the left half-edge, then the same three for the
            // right half-edge, matching the offsets 0 and 3 used by ReadHalfEdge.
            writer.WriteStartArray();
            WriteHalfEdge(writer, e.LeftHe);
            WriteHalfEdge(writer, e.RightHe);
            writer.WriteEndArray();

            WriteMiddleVertices(writer, e.MiddleVertices);

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName("Faces");
        writer.WriteStartArray();
        foreach (var f in value.Faces) {
            writer.WriteStartObject();
            writer.WritePropertyName("Id");
            writer.WriteValue(f.Id);
            // T(ype of face) is Tria3 by default and  has no need to be written
            if (f.Type != MeshElementType.Unset && f.Type != MeshElementType.Tria3 && f.Type != MeshElementType.Quad4) {
                writer.WritePropertyName("T");
                writer.WriteValue(f.Type);
            }
            writer.WritePropertyName("H");
            // The face's H is its boundary half-edge Id; ReadJson rejects a face whose H is
            // missing.
            writer.WriteValue(f.He.Id);

            WriteMiddleVertices(writer, f.MiddleVertices);

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }
}
