using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneVel.Meshes
{
    public abstract partial class MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>
    {
        /// <summary>
        /// Restituisce i vertici della faccia nell'ordine A, B, C(, D); null per un Id mancante
        /// <para>GetFaceVertices</para>
        /// </summary>
        public virtual TVertex[] GetFaceVertices(TFace face)
        {
            return face.GetNodes(false).Select(id => _vertices.GetElementById(id)).ToArray();
        }

        /// <summary>
        /// Restituisce i vertici A e B dello spigolo
        /// <para>GetEdgeVertices</para>
        /// </summary>
        public virtual TVertex[] GetEdgeVertices(TEdge edge)
        {
            return new TVertex[] { _vertices.GetElementById(edge.A), _vertices.GetElementById(edge.B) };
        }

        /// <summary>
        /// Aggiunge una faccia di 3 o 4 vertici. Ogni vertice si fonde con il vertice della mesh più
        /// vicino entro tolerance (lo stesso oggetto, se è già nella mesh), altrimenti viene aggiunto;
        /// gli spigoli della faccia che mancano vengono creati.
        /// <para>AddFaceMesh</para>
        /// </summary>
        /// <param name="vertices">Vertici in ordine di giro</param>
        /// <param name="tolerance">Distanza entro cui due vertici coincidono</param>
        /// <param name="id">Id della faccia, -1 = automatico</param>
        /// <returns>Id della faccia</returns>
        public virtual int AddFaceMesh(MeshVertex[] vertices, double tolerance = 0.0001, int id = -1)
        {
            int n = vertices.Length;
            TVertex[] existing = FindNearestVertices(vertices, tolerance);
            int[] ids = new int[n];
            bool[] added = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (existing[i] != null)
                {
                    ids[i] = existing[i].Id;
                    continue;
                }

                TVertex vertex = vertices[i] as TVertex;
                if (vertex == null)
                {
                    vertex = (TVertex)_builderVertex.BuildMeshVertex(vertices[i].Point, vertices[i].MarkVertex);
                    vertex.Id = vertices[i].Id;
                }
                ids[i] = _vertices.Add(vertex);
                added[i] = true;
            }

            // Only a side between two vertices already in the mesh can have its edge already.
            var oldSides = new HashSet<(int, int)>();
            for (int i = 0; i < n; i++)
                if (!added[i] && !added[(i + 1) % n]) oldSides.Add(EdgeKey(ids[i], ids[(i + 1) % n]));
            var present = new HashSet<(int, int)>();
            if (oldSides.Count > 0)
            {
                foreach (TEdge e in _edges)
                    if (oldSides.Contains(EdgeKey(e.A, e.B))) present.Add(EdgeKey(e.A, e.B));
            }
            for (int i = 0; i < n; i++)
            {
                int a = ids[i];
                int b = ids[(i + 1) % n];
                if (present.Add(EdgeKey(a, b)))
                    _edges.Add((TEdge)_builderEdge.BuildMeshEdge(a, b, Mark.Free));
            }

            TFace face = (TFace)_builderFace.BuildMeshFace(ids);
            _faces.Add(face, id);

            if (added.Contains(true)) VertexBVH = null;
            FaceBVH = null;

            return face.Id;
        }

        /// <summary>
        /// For each of vertices, the mesh vertex nearest to it within tolerance (the vertex itself if
        /// it is already in the mesh), or null. The search is one linear scan: adding a vertex drops the
        /// vertex BVH, so using it would mean building it again for every face.
        /// </summary>
        private TVertex[] FindNearestVertices(MeshVertex[] vertices, double tolerance)
        {
            var nearest = new TVertex[vertices.Length];
            double[] nearestDistance = vertices.Select(v => tolerance * tolerance).ToArray();
            foreach (TVertex v in _vertices)
            {
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (ReferenceEquals(v, vertices[i]))
                    {
                        nearest[i] = v;
                        nearestDistance[i] = -1;
                        continue;
                    }
                    double d = v.Point.SquareDistanceTo(vertices[i].Point);
                    if (d <= nearestDistance[i] && (nearest[i] == null || d < nearestDistance[i]))
                    {
                        nearest[i] = v;
                        nearestDistance[i] = d;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Edge counterpart of checkFacesIntersections: adds (hit point on the edge, edge) when the
        /// semi-infinite ray passes within tolerance of the edge strictly ahead of its start.
        /// A point already recorded, e.g. at a vertex hit, is not added again.
        /// </summary>
        private void checkEdgesIntersections(in TEdge e, ref Dictionary<Point3d, IMeshBase> intersections, in bool stopAtFirstIntersection, double tolerance, in Line3d SemiRayLocal)
        {
            Point3d pA = _vertices.GetElementById(e.A).Point;
            Point3d pB = _vertices.GetElementById(e.B).Point;

            // Closest points of the lines S + t·d and A + s·u.
            Vector3d d = SemiRayLocal.ToVector();
            Vector3d u = pB - pA;
            Vector3d w = pA - SemiRayLocal.Start;
            double a = d * d, b = d * u, c = u * u, dw = d * w, uw = u * w;
            double den = a * c - b * b;

            // A ray parallel to the edge can only run along it; its hits are the edge's vertices,
            // which the vertex test covers.
            if (den <= 1e-12 * a * c) return;

            double t = (c * dw - b * uw) / den;
            double s = (b * dw - a * uw) / den;
            if (t <= 0 || s < 0 || s > 1) return;

            Point3d onEdge = pA + u * s;
            Point3d onRay = SemiRayLocal.Start + d * t;
            if (onEdge.DistanceTo(onRay) > tolerance) return;

            if (!intersections.ContainsKey(onEdge))
                intersections.Add(onEdge, e);
        }

        /// <summary>
        /// Returns a new mesh of the same type: mesh with every face that the segment curve crosses
        /// split along it, in plan (X, Y). A crossed edge gets a new vertex, its Z interpolated along
        /// the edge, shared by the faces on both sides. A face crossed at two points is split into the
        /// two parts on either side (a part of more than four vertices into a quad and the rest); a
        /// face with a new vertex but no second cut point (the segment ends inside it) is split into
        /// triangles from that vertex. Vertex ids, volumes and edge marks are kept; new vertices, the
        /// split faces and the edges get new ids.
        /// </summary>
        protected static MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> CutMesh(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> mesh, Line2d curve, double tolerance)
        {
            var res = (MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>)Activator.CreateInstance(mesh.GetType());

            var vertexMap = new Dictionary<int, TVertex>();
            foreach (TVertex v in mesh._vertices)
            {
                TVertex copy = (TVertex)mesh._builderVertex.BuildMeshVertex(v.Point, v.MarkVertex);
                copy.Id = v.Id;
                res._vertices.Add(copy);
                vertexMap[v.Id] = copy;
            }

            // Faces as loops of the new vertices, with the cut vertices inserted on crossed sides.
            var onCut = new HashSet<int>();
            var cutVertices = new Dictionary<(int, int), TVertex>();
            var splitEdges = new Dictionary<(int, int), ((int, int), (int, int))>();
            var faceLoops = new List<(TFace, List<TVertex>, int)>();
            foreach (TFace f in mesh._faces)
            {
                TVertex[] fVs = mesh.GetFaceVertices(f);
                var loop = new List<TVertex>();
                for (int i = 0; i < fVs.Length; i++)
                {
                    TVertex vA = vertexMap[fVs[i].Id];
                    TVertex vB = vertexMap[fVs[(i + 1) % fVs.Length].Id];
                    loop.Add(vA);
                    if (curve.IsPointOnLine(vA.Point, tolerance)) onCut.Add(vA.Id);

                    var key = EdgeKey(vA.Id, vB.Id);
                    if (!cutVertices.TryGetValue(key, out TVertex cut))
                    {
                        cut = null;
                        Point2d pA = vA.Point, pB = vB.Point;
                        if (!curve.IsPointOnLine(pA, tolerance) && !curve.IsPointOnLine(pB, tolerance)
                            && curve.GetIntersection(new Line2d(pA, pB), out Point2d q, tolerance))
                        {
                            double t = pA.DistanceTo(q) / pA.DistanceTo(pB);
                            cut = (TVertex)mesh._builderVertex.BuildMeshVertex(vA.Point + (vB.Point - vA.Point) * t, Mark.Free);
                            res._vertices.Add(cut);
                            onCut.Add(cut.Id);
                            splitEdges[key] = (EdgeKey(vA.Id, cut.Id), EdgeKey(cut.Id, vB.Id));
                        }
                        cutVertices[key] = cut;
                    }
                    if (cut != null) loop.Add(cut);
                }
                faceLoops.Add((f, loop, fVs.Length));
            }

            // Unsplit faces first, keeping their ids; the parts after them take new ids.
            var parts = new List<List<TVertex>>();
            foreach (var (f, loop, corners) in faceLoops)
            {
                int n = loop.Count;
                List<int> cutAt = Enumerable.Range(0, n).Where(k => onCut.Contains(loop[k].Id)).ToList();
                // Two cut points not next to each other in the loop: the chord between them splits the face.
                (int, int) chord = (from i in cutAt from j in cutAt
                                    where j - i > 1 && !(i == 0 && j == n - 1)
                                    select (i, j)).DefaultIfEmpty((-1, -1)).First();
                if (chord.Item1 >= 0)
                {
                    parts.Add(loop.GetRange(chord.Item1, chord.Item2 - chord.Item1 + 1));
                    parts.Add(loop.Skip(chord.Item2).Concat(loop.Take(chord.Item1 + 1)).ToList());
                }
                else if (n > corners)
                {
                    // A new vertex on a side with no chord: triangles fanned from it.
                    int c = loop.FindIndex(v => !vertexMap.ContainsKey(v.Id));
                    for (int k = 1; k < n - 1; k++)
                        parts.Add(new List<TVertex> { loop[c], loop[(c + k) % n], loop[(c + k + 1) % n] });
                }
                else
                {
                    res.AddFaceMesh(loop.ToArray(), tolerance, f.Id);
                }
            }
            foreach (List<TVertex> part in parts)
            {
                // A part of more than four vertices is cut into quads (and a last triangle) fanned
                // from its first vertex, which is a cut point.
                int k = 1;
                while (part.Count - k > 3)
                {
                    res.AddFaceMesh(new MeshVertex[] { part[0], part[k], part[k + 1], part[k + 2] }, tolerance);
                    k += 2;
                }
                res.AddFaceMesh(new MeshVertex[] { part[0] }.Concat(part.Skip(k)).ToArray(), tolerance);
            }

            // Edges of the source keep their mark (both halves of a split edge); edges that belong
            // to no face are copied.
            var resEdges = new Dictionary<(int, int), TEdge>();
            foreach (TEdge e in res._edges) resEdges[EdgeKey(e.A, e.B)] = e;
            foreach (TEdge e in mesh._edges)
            {
                var key = EdgeKey(e.A, e.B);
                var keys = splitEdges.TryGetValue(key, out var halves) ? new[] { halves.Item1, halves.Item2 } : new[] { key };
                foreach (var k in keys)
                {
                    if (resEdges.TryGetValue(k, out TEdge found))
                        found.MarkEdge = e.MarkEdge;
                    else
                        res._edges.Add((TEdge)mesh._builderEdge.BuildMeshEdge(k.Item1, k.Item2, e.MarkEdge));
                }
            }

            foreach (MeshVolume volume in mesh._volumes)
                res._volumes.Add((MeshVolume)volume.Clone());

            return res;
        }

        private static (int, int) EdgeKey(int a, int b)
        {
            return a < b ? (a, b) : (b, a);
        }
    }
}
