using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace FenneVel.Meshes.DCEL
{
    [JsonConverter(typeof(MeshHeJsonConverter))]
    public partial class MeshHe
    {
        /// <summary>
        /// Builds the half-edge structure of a plain mesh. Vertices and faces keep their ids, every
        /// face gets its loop, and the edges keep their marks; an edge of no face is added alone.
        /// </summary>
        /// <param name="mesh">The plain mesh.</param>
        public MeshHe(in Mesh mesh) : this()
        {
            var vertices = new Dictionary<int, MeshVertexHe>();
            foreach (var v in mesh.Vertices)
            {
                var vertex = new MeshVertexHe(v);
                Vertices.Add(vertex);
                vertices[v.Id] = vertex;
            }
            foreach (var f in mesh.Faces)
                AddFace(f.GetNodes().Select(id => vertices[id]).ToArray(), f.Id);
            foreach (var e in mesh.Edges)
            {
                MeshVertexHe a = vertices[e.A], b = vertices[e.B];
                var edge = FindHalfEdge(a, b)?.Edge ?? AddEdge(a, b);
                edge.MarkEdge = e.MarkEdge;
            }
        }

        /// <summary>
        /// Adds a face with its half-edge topology. Each vertex is merged with a vertex of this mesh
        /// within tolerance or added (a vertex of this mesh is taken as it is), the edges the face
        /// lacks are created and the face takes the loop of its half edges.
        /// </summary>
        /// <param name="vertices">The vertices of the face, three or four.</param>
        /// <param name="tolerance">The distance within which a vertex is merged.</param>
        /// <param name="id">The face id, -1 for automatic.</param>
        /// <returns>The face id.</returns>
        public override int AddFaceMesh(MeshVertex[] vertices, double tolerance = 0.0001, int id = -1)
        {
            var faceVertices = new MeshVertexHe[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var vertex = vertices[i] as MeshVertexHe;
                if (vertex == null || !Vertices.Contains(vertex))
                {
                    // A copy is added, so no vertex is shared with another mesh.
                    vertex = new MeshVertexHe(vertices[i]);
                    int vertexId = AddVertex(vertex, tolerance);
                    if (!Vertices.Contains(vertex))
                        vertex = Vertices.GetElementById(vertexId);
                }
                faceVertices[i] = vertex;
            }
            return AddFace(faceVertices, id).Id;
        }

        /// <summary>
        /// Adds a face on vertices of this mesh. The half edges run from each vertex to the next;
        /// the missing edges go into a sector of their vertices with no face, chosen by angle in the
        /// plane of the face where there are several, which closes the loop counterclockwise around
        /// the face normal.
        /// </summary>
        private MeshFaceHe AddFace(MeshVertexHe[] vertices, int id)
        {
            int n = vertices.Length;
            Point3d p0 = vertices[0].Point;
            var normal = new Vector3d();
            for (int i = 1; i < n - 1; i++)
                normal += (vertices[i].Point - p0) ^ (vertices[i + 1].Point - p0);
            normal.Unitize();
            MeshHalfEdge first = null;
            for (int i = 0; i < n; i++)
            {
                MeshVertexHe a = vertices[i], b = vertices[(i + 1) % n];
                var he = FindHalfEdge(a, b);
                if (he == null)
                {
                    var edge = new MeshEdgeHe();
                    Edges.Add(edge);
                    edge.SetVertices(a, b, normal, normal);
                    he = edge.LeftHe;
                }
                first ??= he;
            }
            var face = new MeshFaceHe(n == 3 ? MeshElementType.Tria3 : MeshElementType.Quad4) { Id = id };
            Faces.Add(face);
            first.SetIncidentFace(face);
            return face;
        }

        /// <summary>The half edge from a to b, or null.</summary>
        private static MeshHalfEdge FindHalfEdge(MeshVertexHe a, MeshVertexHe b)
            => a.GetAllAroundHalfEdgeEnumerator()?.FirstOrDefault(he => ReferenceEquals(he.Destination, b));
    }
}
