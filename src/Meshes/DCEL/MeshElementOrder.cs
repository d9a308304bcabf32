/*
 * Converts a half-edge mesh in place to a chosen element order, and holds the vertex count each
 * element type has. ChangeToOrder first strips every middle vertex from edges and faces and drops
 * those vertices from the mesh's vertex list. For the requested quad type it then adds a set
 * number of middle vertices to each edge and, for some types, to each face, appending them to the
 * vertex list. It then tags every face with a type: triangles get the triangular type with the
 * same per-edge count, and all other faces get the requested type. The mesh is renumbered only
 * after all vertex changes are done.
 */
using System;
using System.Collections.Generic;

namespace FenneVel.Meshes.DCEL
{
    /// <summary>
    /// Static members only; the vertex-count table is not read by ChangeToOrder.
    /// </summary>
    public class MeshElementOrder
    {
        /// <summary>
        /// The number of vertices for the mesh element type.
        /// </summary>
        public static Dictionary<MeshElementType, int> MeshElementTypeVerticesCount = new Dictionary<MeshElementType, int>()
            { { MeshElementType.Unset, 0 }, { MeshElementType.Quad4, 4 }, { MeshElementType.Quad8s, 8 }, { MeshElementType.Quad9l, 9 }, { MeshElementType.Quad12s, 12 }, { MeshElementType.Quad16l, 16 }, { MeshElementType.Quad16s, 16 }, { MeshElementType.Quad25l, 25 }, { MeshElementType.Tria3, 3 }, { MeshElementType.Tria6s, 6 }, { MeshElementType.Tria9s, 9 }, { MeshElementType.Tria10l, 10 }, { MeshElementType.Tria12s, 12 }, { MeshElementType.Tria15l, 15 }, { MeshElementType.Quad5, 5 } };

        /// <summary>
        /// Change the already coherent mesh to a particular VAD format. I.e. a triangular mesh could become a four-node quadialteral (el4) or more complex formats like eight-node (el8). If necessary, new vertices are also created.
        /// </summary>
        /// <param name="quadrangularType">The format of the mesh elements.</param>
        public static void ChangeToOrder(MeshHe meshHe, in MeshElementType quadrangularType)
        {
            // Both removal helpers run before any addition, so calling ChangeToOrder again on the
            // same mesh replaces earlier middle vertices rather than stacking new ones on them.
            void RemoveEdgeMiddleVertices()
            {
                foreach (var edge in meshHe.Edges)
                {
                    if (edge.MiddleVertices != null) for (int i = 0; i < edge.MiddleVertices.Length; i++)
                            meshHe.Vertices.Remove(edge.MiddleVertices[i]);
                    // Cleared even when the edge had none, so every edge leaves this step with a
                    // null array.
                    edge.MiddleVertices = null;
                }
            }

            void RemoveFaceMiddleVertices()
            {
                foreach (var face in meshHe.Faces)
                {
                    if (face.MiddleVertices != null) for (int i = 0; i < face.MiddleVertices.Length; i++)
                            meshHe.Vertices.Remove(face.MiddleVertices[i]);
                    face.MiddleVertices = null;
                }
            }

            void SetFacesType(MeshElementType triaType, MeshElementType quadType)
            {
                foreach (var face in meshHe.Faces)
                {
                    // Any face that is not a triangle takes the quad type, whatever its side
                    // count.
                    if (face.IsTriangle)
                        face.Type = triaType;
                    else
                        face.Type = quadType;
                }
            }

            void AddEdgeMiddleVertices(int numPoints)
            {
                foreach (var edge in meshHe.Edges)
                {
                    // For n points the edge places them at xi = i/(n+1), so n = 2 gives 1/3 and
                    // 2/3 of the way from origin to destination; n below 1 leaves the array null
                    // and adds nothing.
                    edge.SetMiddleVertices(numPoints);
                    if (edge.MiddleVertices != null) for (int i = 0; i < edge.MiddleVertices.Length; i++)
                            meshHe.Vertices.Add(edge.MiddleVertices[i]);
                }
            }

            void AddFaceMiddleVertices(int numPoints)
            {
                foreach (var face in meshHe.Faces)
                {
                    face.SetQuadMiddleVertices(numPoints);
                    if (face.MiddleVertices != null)
                        for (int i = 0; i < face.MiddleVertices.Length; i++)
                            meshHe.Vertices.Add(face.MiddleVertices[i]);
                }
            }

            RemoveEdgeMiddleVertices();
            RemoveFaceMiddleVertices();

            switch (quadrangularType)
            {
                case MeshElementType.Quad4:
                    SetFacesType(MeshElementType.Tria3, quadrangularType);
                    break;
                case MeshElementType.Quad8s:
                    // Quad8s has 4 corners plus 4 edges × 1 = 8 vertices, and its triangles have 3
                    // + 3 × 1 = 6, matching Tria6s.
                    AddEdgeMiddleVertices(1);
                    SetFacesType(MeshElementType.Tria6s, quadrangularType);
                    break;
                case MeshElementType.Quad9l:
                    AddEdgeMiddleVertices(1);
                    AddFaceMiddleVertices(1);
                    SetFacesType(MeshElementType.Tria6s, quadrangularType);
                    break;
                // Quad12s has 4 + 4 × 2 = 12 vertices and Tria9s has 3 + 3 × 2 = 9.
                case MeshElementType.Quad12s:
                    AddEdgeMiddleVertices(2);
                    SetFacesType(MeshElementType.Tria9s, quadrangularType);
                    break;
                case MeshElementType.Quad16l:
                    AddEdgeMiddleVertices(2);
                    AddFaceMiddleVertices(2);
                    SetFacesType(MeshElementType.Tria9s, quadrangularType);
                    break;
                // Quad16s has 4 + 4 × 3 = 16 vertices and Tria12s has 3 + 3 × 3 = 12.
                case MeshElementType.Quad16s:
                    AddEdgeMiddleVertices(3);
                    SetFacesType(MeshElementType.Tria12s, quadrangularType);
                    break;
                case MeshElementType.Quad25l:
                    AddEdgeMiddleVertices(3);
                    AddFaceMiddleVertices(3);
                    SetFacesType(MeshElementType.Tria12s, quadrangularType);
                    break;
                // Quad5 keeps plain edges and adds only face middle vertices, so triangles stay
                // Tria3.
                case MeshElementType.Quad5:
                    AddFaceMiddleVertices(1);
                    SetFacesType(MeshElementType.Tria3, quadrangularType);
                    break;
                // Triangular types and Unset are not accepted targets and throw, after the middle
                // vertices have already been removed.
                default:
                    throw new NotSupportedException(string.Format("Type {0} not supported.", quadrangularType));
            }
            // Runs last, once the vertex list holds its final set of vertices.
            meshHe.Renumber();
        }
    }
}
