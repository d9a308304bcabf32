/*
 * Converts a mesh to and from a compact JSON object with optional Vertices, EdgeSize, Edges, Faces
 * and Volumes properties. WriteJson writes each vertex as an object with Id, an optional mark M
 * and a coordinate array P, and writes edges, faces and volumes as flat integer arrays with a
 * fixed count of values per item. ReadJson walks the reader token by token, and it relies on the
 * order WriteJson uses. EdgeSize must be read before Edges, because it sets how many values each
 * edge takes, and P must be the last property of each vertex object.
 */
using System.Linq;
using Newtonsoft.Json;

namespace FenneVel.Meshes
{
    public class MeshJsonConverter : JsonConverter<Mesh>
    {
        public override Mesh ReadJson(JsonReader reader, System.Type objectType, Mesh existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null mesh rather than an empty one.
            if (reader.TokenType == JsonToken.Null)
                return null;
            // Stays 0 until an EdgeSize property is read, so an Edges array that comes first fails
            // the size check below.
            int edgeSize = 0;

            var mesh = new Mesh();
            // Moves from the object's start to its first property name. After each property is
            // handled, the read at the loop's end moves to the next name, and the loop stops at
            // the closing EndObject.
            reader.Read();
            while (reader.TokenType == JsonToken.PropertyName)
            {
                var propName = reader.Value.ToString();
                if(reader.Read())
                    switch (propName)
                    {
                        case "EdgeSize":
                            edgeSize = System.Convert.ToInt32(reader.Value);
                            break;
                        case "Vertices":
                        {
                            // Each vertex starts as Free, so a vertex written without M reads back
                            // as Free.
                            MeshVertex vertex = null;
                            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                            {
                                // The end of the Vertices array; the reader is left on it for the
                                // read at the loop's end.
                                if (reader.TokenType == JsonToken.EndArray)
                                    break;

                                if (reader.TokenType == JsonToken.StartObject)
                                    vertex = new MeshVertex(){ MarkVertex = Mark.Free};

                                if (reader.TokenType == JsonToken.PropertyName)
                                {
                                    var propName2 = (string)reader.Value;
                                    reader.Read();
                                    if (propName2 == "Id")
                                        vertex.Id = System.Convert.ToInt32(reader.Value);
                                    else if (propName2 == "M")
                                    {
                                        vertex.MarkVertex = (Mark)System.Convert.ToInt32(reader.Value);
                                    }
                                    else if (propName2 == "P")
                                    {
                                        // Deserialize leaves the reader on the array's EndArray. A
                                        // shorter array sets only the leading coordinates, so [1,
                                        // 2] leaves Z unchanged.
                                        var ord = serializer.Deserialize<double[]>(reader);
                                        if (ord.Length > 0)
                                            vertex.Point.X = ord[0];
                                        if (ord.Length > 1)
                                            vertex.Point.Y = ord[1];
                                        if (ord.Length > 2)
                                            vertex.Point.Z = ord[2];
                                        reader.Read();
                                    }
                                }

                                if (reader.TokenType == JsonToken.EndObject)
                                    mesh.Vertices.Add(vertex);
                            }

                            break;
                        }
                        case "Edges":
                        {
                            // Each edge takes edgeSize values: Id, an optional mark, then A and B.
                            var array = serializer.Deserialize<int[]>(reader);
                            if(edgeSize != 3 && edgeSize != 4)
                                throw new JsonSerializationException("Missing edge array size.");
                            if (array.Length % edgeSize != 0)
                                throw new JsonSerializationException("Wrong edges array size.");
                            var count = array.Length / edgeSize;
                            var offset = 0;
                            for (var i = 0; i < count; i++)
                            {
                                var id = array[offset++];
                                // With size 4, the values [7, 2, 0, 1] give Id 7, mark 2, A 0 and
                                // B 1. With size 3, [7, 0, 1] gives the same edge marked Free.
                                var flag = edgeSize == 3 ? Mark.Free : (Mark)array[offset++];
                                var a = array[offset++];
                                var b = array[offset++];
                                mesh.Edges.Add(new MeshEdge(a, b, flag){ Id = id});
                            }
                            break;
                        }
                        case "Faces":
                        {
                            var array = serializer.Deserialize<int[]>(reader);
                            // Each face takes five values: Id followed by A, B, C and D.
                            const int size = 5;
                            if (array.Length % size != 0)
                                throw new JsonSerializationException("Wrong faces array size.");
                            var count = array.Length / size;
                            var offset = 0;
                            for (var i = 0; i < count; i++)
                            {
                                var id = array[offset++];
                                var a = array[offset++];
                                var b = array[offset++];
                                var c = array[offset++];
                                var d = array[offset++];
                                mesh.Faces.Add(new MeshFace(a, b, c, d){ Id = id});
                            }

                            break;
                        }
                        case "Volumes":
                        {
                            var array = serializer.Deserialize<int[]>(reader);
                            // Each volume takes nine values: Id followed by A through H.
                            const int size = 9;
                            if (array.Length % size != 0)
                                throw new JsonSerializationException("Wrong volumes array size.");
                            var count = array.Length / size;
                            var offset = 0;
                            for (var i = 0; i < count; i++)
                            {
                                var id = array[offset++];
                                var a = array[offset++];
                                var b = array[offset++];
                                var c = array[offset++];
                                var d = array[offset++];
                                var e = array[offset++];
                                var f = array[offset++];
                                var g = array[offset++];
                                var h = array[offset++];
                                mesh.Volumes.Add(new MeshVolume(a, b, c, d, e, f, g, h){ Id = id});
                            }
                            break;
                        }
                    }
                // Moves past the value just handled, or the end of its array, onto the next
                // property name or the object's end.
                reader.Read();
            }

            return mesh;
        }

        public override void WriteJson(JsonWriter writer, Mesh value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            // Empty collections are skipped entirely, and the reader then leaves the new mesh's
            // matching lists as they were created.
            if (value.Vertices.Count > 0)
            {
                writer.WritePropertyName("Vertices");
                writer.WriteStartArray();
                for (var i = 0; i < value.Vertices.Count; i++)
                {
                    var vertex = value.Vertices[i];
                    writer.WriteStartObject();
                    writer.WritePropertyName("Id");
                    writer.WriteValue(vertex.Id);                    
                    // Free is the default on reading, so it is not written.
                    if(vertex.MarkVertex != Mark.Free)
                    {
                        writer.WritePropertyName("M");
                        writer.WriteValue(vertex.MarkVertex);
                    }
                    writer.WritePropertyName("P");
                    writer.WriteStartArray();
                    // Coordinates are narrowed to float, so values read back keep only single
                    // precision.
                    writer.WriteValue(System.Convert.ToSingle(vertex.Point.X));
                    writer.WriteValue(System.Convert.ToSingle(vertex.Point.Y));
                    writer.WriteValue(System.Convert.ToSingle(vertex.Point.Z));
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            if (value.Edges.Count > 0)
            {
                // If any edge has a non-Free mark, every edge is written with its mark and
                // EdgeSize is 4. Otherwise the mark is dropped and EdgeSize is 3, which the reader
                // turns back into Free.
                bool writeMarkEdge = false;
                if (value.Edges.Any(e => e.MarkEdge != Mark.Free))
                    writeMarkEdge = true;
                var edgeSize = 3;
                if (writeMarkEdge)
                    edgeSize = 4;
                // Written before Edges because the reader needs the size when it splits the edge
                // array.
                writer.WritePropertyName("EdgeSize");
                writer.WriteValue(edgeSize);
                writer.WritePropertyName("Edges");
                writer.WriteStartArray();
                for (var i = 0; i < value.Edges.Count; i++)
                {
                    var edge = value.Edges[i];
                    // Values are written flat, with no array per edge. The reader casts each mark
                    // back from an int at this position.
                    writer.WriteValue(edge.Id);
                    if(writeMarkEdge)
                        writer.WriteValue(edge.MarkEdge);
                    writer.WriteValue(edge.A);
                    writer.WriteValue(edge.B);
                }
                writer.WriteEndArray();
            }
            if (value.Faces.Count > 0)
            {
                writer.WritePropertyName("Faces");
                writer.WriteStartArray();
                for (var i = 0; i < value.Faces.Count; i++)
                {
                    var face = value.Faces[i];
                    // Five values per face in the order the reader unpacks them: Id, A, B, C, D.
                    writer.WriteValue(face.Id);
                    writer.WriteValue(face.A);
                    writer.WriteValue(face.B);
                    writer.WriteValue(face.C);
                    writer.WriteValue(face.D);
                }
                writer.WriteEndArray();
            }
            if (value.Volumes.Count > 0)
            {
                writer.WritePropertyName("Volumes");
                writer.WriteStartArray();
                for (var i = 0; i < value.Volumes.Count; i++)
                {
                    var volume = value.Volumes[i];
                    // Nine values per volume: Id, then A through H, matching the reader's fixed
                    // size of 9.
                    writer.WriteValue(volume.Id);
                    writer.WriteValue(volume.A);
                    writer.WriteValue(volume.B);
                    writer.WriteValue(volume.C);
                    writer.WriteValue(volume.D);
                    writer.WriteValue(volume.E);
                    writer.WriteValue(volume.F);
                    writer.WriteValue(volume.G);
                    writer.WriteValue(volume.H);
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }
}
