/*
 * Converts meshes to and from a compact JSON object with two optional flat arrays: "Vertices" with
 * four numbers per vertex (id, x, y, z), and "Faces" with five ints per face (id, then four vertex
 * ids, the last -1 for a triangle). Reading builds the vertices first and then resolves each
 * face's vertex ids against them, so faces depend on vertices already loaded. Writing emits the
 * same layout, skips empty sections and puts Vertices before Faces. Two subclasses close the
 * generic converter over the half-edge mesh types and the plain mesh types.
 */
using Galreren.Utilities.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace FenneVel.Meshes
{
    /// <summary>
    /// The edge element and edge collection types appear only in the constraints; no edge data is
    /// read or written by this converter.
    /// </summary>
    public class GraphicMeshGenericJsonConverter<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge, TMesh> : JsonConverter<TMesh>
        where TVertex : MeshVertex, new() where TFace : MeshFace, new() where TEdge : MeshEdge, new()
        where TCollectionVertex : Collections.IMeshBaseCollection<TVertex>, new()
        where TCollectionFace : Collections.IMeshBaseCollection<TFace>, new()
        where TCollectionEdge : Collections.IMeshBaseCollection<TEdge>, new()
        where TMesh : MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
    {
        /// <summary>
        /// Expects the reader on the mesh's StartObject or on a null token, and returns with it on
        /// the matching EndObject. The instance comes from objectType, the runtime type requested,
        /// so that type needs a public parameterless constructor; existingValue is ignored.
        /// </summary>
        public override TMesh ReadJson(JsonReader reader, Type objectType, TMesh existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            TMesh mesh = (TMesh)Activator.CreateInstance(objectType);
            // Steps past StartObject onto the first property name, or onto EndObject for an empty
            // object.
            reader.Read();

            while (reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string name = reader.Value.ToString();
                    if (reader.Read())
                    {
                        switch (name)
                        {
                            case "Vertices":
                                // Deserialize consumes the whole array and leaves the reader on
                                // its EndArray, which the Read at the bottom of the loop then
                                // moves past.
                                double[] vertexArray = serializer.Deserialize<double[]>(reader);

                                int vertexRecordLength = 4;
                                // Rejects a partial record: 10 numbers would be two full vertices
                                // plus two leftovers, so it throws instead of indexing past the
                                // end.
                                if ((vertexArray.Length % vertexRecordLength) != 0)
                                {
                                    throw new JsonSerializationException("Wrong vertices array size.");
                                }

                                int vertexCount = vertexArray.Length / vertexRecordLength;
                                int recordIndexV = 0;
                                for (int i = 0; i < vertexCount; i++)
                                {
                                    // Convert.ToInt32 rounds the double to the nearest integer,
                                    // with ties going to the even number, so 7.0 gives 7 and 2.5
                                    // gives 2.
                                    int id = Convert.ToInt32(vertexArray[recordIndexV++]);
                                    double x = vertexArray[recordIndexV++];
                                    double y = vertexArray[recordIndexV++];
                                    double z = vertexArray[recordIndexV++];

                                    TVertex vertex = new TVertex()
                                    {
                                        Point = { X = x, Y = y, Z = z },
                                        Id = id
                                    };
                                    mesh.Vertices.Add(vertex);
                                }
                                break;


                            case "Faces":
                                int[] faceArray = serializer.Deserialize<int[]>(reader);
                                int faceRecordLength = 5;
                                if ((faceArray.Length % faceRecordLength) != 0)
                                {
                                    throw new JsonSerializationException("Wrong faces array size.");
                                }

                                int faceCount = faceArray.Length / faceRecordLength;
                                int recordIndexF = 0;
                                for (int i = 0; i < faceCount; i++)
                                {
                                    // Record layout is id, A, B, C, D; for example [3, 10, 11, 12,
                                    // -1] builds face 3 from vertices 10, 11 and 12 only.
                                    int id = faceArray[recordIndexF++];

                                    int idA = faceArray[recordIndexF++];
                                    // Lookups go to the vertices added while handling the Vertices
                                    // property, so that property must come before Faces in the
                                    // input.
                                    TVertex vertexA = mesh.Vertices.GetElementById(idA);

                                    int idB = faceArray[recordIndexF++];
                                    TVertex vertexB = mesh.Vertices.GetElementById(idB);

                                    int idC = faceArray[recordIndexF++];
                                    TVertex vertexC = mesh.Vertices.GetElementById(idC);

                                    int idD = faceArray[recordIndexF++];
                                    // -1 marks a missing fourth vertex and is never looked up,
                                    // which leads to the three-vertex array below.
                                    TVertex vertexD = idD != -1 ? mesh.Vertices.GetElementById(idD) : null;

                                    TVertex[] vertices;
                                    if (vertexD == null)
                                    {
                                        vertices = new TVertex[3] { vertexA, vertexB, vertexC };
                                    }
                                    else
                                    {
                                        vertices = new TVertex[4] { vertexA, vertexB, vertexC, vertexD };
                                    }

                                    // Passes the record's id so that the rebuilt face carries the
                                    // same id that was stored.
                                    mesh.AddFaceMesh(vertices, id: id);
                                }
                                break;
                        }
                    }
                }
                // Advances past the value just handled, or past any token that is not a property
                // name, so the loop can reach EndObject.
                reader.Read();
            }
            return mesh;
        }


        /// <summary>
        /// Writes the record layouts that ReadJson parses; an empty collection drops its property
        /// entirely, so a mesh with no vertices and no faces serializes as {}.
        /// </summary>
        public override void WriteJson(JsonWriter writer, TMesh value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            if (value.Vertices.Count > 0)
            {
                writer.WritePropertyName("Vertices");
                writer.WriteStartArray();
                foreach (TVertex vertex in value.Vertices)
                {
                    writer.WriteValue(vertex.Id);
                    writer.WriteValue(vertex.X);
                    writer.WriteValue(vertex.Y);
                    writer.WriteValue(vertex.Z);
                }
                writer.WriteEndArray();
            }

            // Faces are written after Vertices, so a front-to-back reader can resolve the vertex
            // ids.
            if (value.Faces.Count > 0)
            {
                writer.WritePropertyName("Faces");
                writer.WriteStartArray();
                foreach (TFace face in value.Faces)
                {
                    writer.WriteValue(face.Id);
                    writer.WriteValue(face.A);
                    writer.WriteValue(face.B);
                    writer.WriteValue(face.C);
                    writer.WriteValue(face.D);
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Closes the generic converter over the half-edge element types held in linked lists; it adds
    /// nothing else.
    /// </summary>
    public class GraphicMeshHeJsonConverter : GraphicMeshGenericJsonConverter<DCEL.MeshVertexHe, DCEL.MeshFaceHe, DCEL.MeshEdgeHe, Collections.MeshBaseLinkedList<DCEL.MeshVertexHe>, Collections.MeshBaseLinkedList<DCEL.MeshFaceHe>, Collections.MeshBaseLinkedList<DCEL.MeshEdgeHe>, DCEL.MeshHe>
    {

    }


    /// <summary>
    /// Same converter closed over the plain Mesh and its default collections.
    /// </summary>
    public class GraphicMeshJsonConverter : GraphicMeshGenericJsonConverter<MeshVertex, MeshFace, MeshEdge, Collections.MeshBaseCollection<MeshVertex>, Collections.MeshBaseCollection<MeshFace>, Collections.MeshBaseCollection<MeshEdge>, Mesh>
    {

    }
}
