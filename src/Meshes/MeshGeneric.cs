using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.BVH;
using MathNet.Numerics.Statistics;
using Galreren.Utilities.Extensions;
using System.Collections;
using Newtonsoft.Json;

namespace FenneVel.Meshes
{
    /// <summary>
    /// Classe base di una generica mesh implementata come ricorsiva di vertici, spigoli e facce 
    /// <para>PDFUpdated</para>
    /// </summary>
    [Serializable]
    [JsonObject]
    public abstract partial class MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> :
        ISerializable,
        ICloneable,
        IEquatable<MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>>
        where TVertex : MeshVertex,  new()
        where TFace : MeshFace, new()
        where TEdge : MeshEdge, new()
        where TCollectionVertex : IMeshBaseCollection<TVertex>, new()
        where TCollectionFace : IMeshBaseCollection<TFace>, new()
        where TCollectionEdge : IMeshBaseCollection<TEdge>, new()
    {
        //static variables
        protected static object syncRoot = new object();//synch object for (de)serialization

        //class variable
        /// <summary>
        /// Lista dei vertici
        /// </summary>
        protected TCollectionVertex _vertices;

        /// <summary>
        /// Lista delle facce
        /// </summary>
        protected TCollectionFace _faces;

        /// <summary>
        /// Lista degli spigoli
        /// </summary>
        protected TCollectionEdge _edges;

        /// <summary>
        /// Lista dei volumi
        /// </summary>
        protected MeshBaseCollection<MeshVolume> _volumes;

        /// <summary>
        /// Parametri di esecuzione
        /// </summary>
        protected MeshGenerateOptions _options;

        //public variables
        /// <summary>
        /// BVH dei vertici
        /// </summary>
        public SphereBVH VertexBVH;

        /// <summary>
        /// BVH delle facce
        /// </summary>
        public SphereBVH FaceBVH;


        //builder
        protected TVertex _builderVertex = new TVertex();
        protected TFace _builderFace = new TFace();
        protected TEdge _builderEdge = new TEdge();

        //getter and setter

        /// <summary>
        /// Restituisce la lista dei vertici
        /// </summary>
        public TCollectionVertex Vertices => _vertices;
        /// <summary>
        /// Restituisce la lista delle facce
        /// </summary>
        public TCollectionFace Faces => _faces;

        /// <summary>
        /// Restituisce la lista degli spigoli
        /// </summary>
        public TCollectionEdge Edges => _edges;

        /// <summary>
        /// Restituisce la lista dei volumi
        /// </summary>
        public MeshBaseCollection<MeshVolume> Volumes => _volumes;

        /// <summary>
        /// Restituisce il numero di vertici
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnoreAttribute()]
        public int VerticesCount => _vertices.Count;

        /// <summary>
        /// Restituisce il numero di facce
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnoreAttribute()]
        public int FacesCount => _faces.Count;

        /// <summary>
        /// Restituisce il numero di spigoli
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnoreAttribute()]
        public int EdgesCount => _edges.Count;

        /// <summary>
        /// Restituisce il numero di volumi
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnoreAttribute()]
        public int VolumesCount => _volumes.Count;

        /// <summary>
        /// Restituisce i parametri di esecuzione
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnoreAttribute()]
        public MeshGenerateOptions Options => _options;

        //override

        /// <summary>
        /// Raffina la mesh in modo che tutte le facce siano quadrangoli
        /// </summary>
        public abstract void RefineToAllQuadrangles();

        /// <summary>
        /// Restituisce la mesh clonata
        /// </summary>
        public abstract object Clone();

        //constructor

        public MeshGeneric()
        {
            _vertices = new TCollectionVertex();
            _faces = new TCollectionFace();
            _edges = new TCollectionEdge();
            _volumes = new MeshBaseCollection<MeshVolume>();
        }

        /// <summary>
        /// Constructor for serialization
        /// </summary>
        protected MeshGeneric(SerializationInfo info, StreamingContext context)
        {
            // Reset the property value using the GetValue method.
            _vertices = (TCollectionVertex)info.GetValue("Vertices", typeof(TCollectionVertex));
            _faces = (TCollectionFace)info.GetValue("Faces", typeof(TCollectionFace));
            _edges = (TCollectionEdge)info.GetValue("Edges", typeof(TCollectionEdge));
            _volumes = (MeshBaseCollection<MeshVolume>)info.GetValue("Volumes", typeof(MeshBaseCollection<MeshVolume>));
        }

        /// <summary>
        /// Constructor for clones
        /// </summary>
        public MeshGeneric(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace,  TCollectionEdge> mesh, bool renumber = false) : this()
        {
            if (mesh._options != null) _options = (MeshGenerateOptions)mesh._options.Clone();
            else _options = new MeshGenerateOptions();

            // A source with no vertices stops the copy here, so its faces, edges and volumes are
            // not copied even if present; only the options have been set.
            if (mesh._vertices.Count == 0) return;

            // Use dictionary for renumbering
            var verticesMap = new Dictionary<int, int>();

            //vertex
            if (mesh._vertices.Count > 0)
            {
                int cont = 0;
                // Renumbered vertex ids start one past the largest id in the source. If the
                // source's highest vertex id is 41, the copies get 42, 43, 44 and so on, in
                // enumeration order.
                int meshMaxId = mesh._vertices.GetMaxId() + 1;
                foreach (TVertex v in mesh._vertices)
                {
                    // Each vertex is cloned, so moving a vertex in the copy leaves the source mesh
                    // untouched.
                    TVertex vertex = (TVertex)v.Clone();//clono il vertice

                    if (renumber)
                    {
                        //do renumber
                        vertex.Id = (cont) + meshMaxId;
                        // Faces, edges and volumes are rebuilt through this map, so with renumber
                        // on every id they reference must belong to a source vertex; a missing key
                        // throws KeyNotFoundException.
                        verticesMap[v.Id] = vertex.Id;
                        cont++;
                    }

                    //faccio l'Add
                    lock (syncRoot) { _vertices.Add(vertex); }
                }
            }

            //face
            if (mesh._faces.Count > 0)
            {
                int cont = 0;
                // Face ids are renumbered the same way, from one past the source's largest face
                // id, independent of the vertex numbering.
                int meshMaxId = mesh._faces.GetMaxId() + 1;
                foreach (TFace f in mesh._faces)
                {
                    if (renumber)
                    {
                        //do renumber

                        TFace face;
                        // A renumbered face is rebuilt from its vertex ids alone, so nothing else
                        // the source face carries is copied; only the non-renumber branch clones
                        // the whole face.
                        if (f.IsQuad) face = (TFace)_builderFace.BuildMeshFace(
                            verticesMap[f.A],
                            verticesMap[f.B],
                            verticesMap[f.C],
                            verticesMap[f.D]
                            );
                        else face = (TFace)_builderFace.BuildMeshFace(
                            verticesMap[f.A],
                            verticesMap[f.B],
                            verticesMap[f.C]
                            );

                        // The id is passed explicitly so the rebuilt face takes the renumbered
                        // value, e.g. the third face of a source whose largest face id is 9 gets
                        // 12.
                        _faces.Add(face, cont + meshMaxId);
                        cont += 1;
                    }
                    else
                    {
                        //faccio l'Add
                        lock (syncRoot) { _faces.Add((TFace)f.Clone()); }
                    }
                }
            }

            //edge
            if (mesh._edges.Count > 0)
            {
                int cont = 0;
                int meshMaxId = mesh._edges.GetMaxId() + 1;
                foreach (TEdge e in mesh._edges)
                {
                    if (renumber)
                    {
                        //do renumber
                        TEdge edge = (TEdge)_builderEdge.BuildMeshEdge(
                            verticesMap[e.A],
                            verticesMap[e.B],
                            Mark.Free
                            );
                        _edges.Add(edge, cont + meshMaxId);
                        cont += 1;
                    }
                    else
                    {
                        //faccio l'Add
                        lock (syncRoot) { _edges.Add((TEdge)e.Clone()); }
                    }
                }
            }
            
            //volume
            if (mesh._volumes.Count > 0)
            {
                int cont = 0;
                int meshMaxId = mesh._volumes.GetMaxId() + 1;
                foreach (MeshVolume v in mesh._volumes)
                {
                    if (renumber)
                    {
                        //do renumber
                        MeshVolume volume;
                        // The eight-node form is used for quadrangular prisms and the six-node
                        // form otherwise, so a volume must be one of these two shapes to be
                        // renumbered.
                        if (v.IsQuadrangularPrism) volume = new MeshVolume(verticesMap[v.A], verticesMap[v.B], verticesMap[v.C], verticesMap[v.D], verticesMap[v.E], verticesMap[v.F], verticesMap[v.G], verticesMap[v.H]);
                        else volume = new MeshVolume(verticesMap[v.A], verticesMap[v.B], verticesMap[v.C], verticesMap[v.D], verticesMap[v.E], verticesMap[v.F]);
                        _volumes.Add(volume, cont + meshMaxId);

                        cont += 1;
                    }
                    else
                    {
                        //faccio l'Add
                        lock (syncRoot) { _volumes.Add((MeshVolume)v.Clone()); }
                    }
                }
            }
        }

        /// <summary>
        /// Crea una faccia da una lista di vertici. Se i vertici non sono già parte della mesh, verranno aggiunti alla lista dei vertici
        /// <para>AddFaceMesh</para>
        /// </summary>
        /// <param name="points">Array con Point3d</param>
        public virtual void AddFaceMesh(Point3d[] points)
        {
            AddFaceMesh(points.Select(i => _builderVertex.BuildMeshVertex(i, Mark.Free)).ToArray());
        }

        /// <summary>
        /// Crea una faccia a partire da nodi locali (0,1,2,3 o 0,1,2 ...), se vertices, non ha id impostati viene usato verticesIds. Se verticesId = null, gli id vengono generati automaticamente
        /// <para>AddFaceMesh</para>
        /// </summary>
        /// <param name="vertices"></param>
        /// <returns></returns>
        public int AddFaceMesh(TVertex[] vertices, int[] verticesIds, double tolerance = 0.0001)
        {
            // This overwrites the Id of the caller's vertex objects. verticesIds must hold at
            // least as many entries as vertices, or the loop throws.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i].Id = verticesIds[i];
            return AddFaceMesh(vertices, tolerance);
        }

        /// <summary>
        /// Aggiunge un volume alla mesh
        /// <para>AddVolumeMesh</para>
        /// </summary>
        /// <param name="vertices">Lista di vertici, il primo gruppo andrà a formare le facce inferiori, il secondo le facce superiori</param>
        /// <returns>L'Id del volume aggiunto alla mesh</returns>
        public int AddVolumeMesh(TVertex[] vertices)
        {
            int[] ids = _vertices.AddRange(vertices);
            VertexBVH = null;//the hierarchy lacks the new vertices

            //crate edges
            int count = vertices.Length / 2;
            for (int i = 0; i < count; i++)
            {
                // Each step adds one vertical edge i→i+count plus one bottom and one top ring
                // edge. The modulo closes each ring, so a 3+3 prism gets 9 edges.
                _edges.Add((TEdge)_builderEdge.BuildMeshEdge(ids[i], ids[i + count], Mark.Free));
                _edges.Add((TEdge)_builderEdge.BuildMeshEdge(ids[i], ids[(i + 1) % count], Mark.Free));
                _edges.Add((TEdge)_builderEdge.BuildMeshEdge(ids[i + count], ids[((i + 1) % count) + count], Mark.Free));
            }

            //create volume
            MeshVolume volume = new MeshVolume(ids);

            _volumes.Add(volume);

            return volume.Id;
        }

        /// <summary>
        /// Aggiunge un vertice alla mesh
        /// <para>AddVertex</para>
        /// </summary>
        /// <param name="vertex">Vertice</param>
        /// <returns>Id del vertice</returns>
        public int AddVertex(TVertex vertex, double tol = 0.0001)
        {
            // If any existing vertex lies within tol of the point, the vertex is not added and
            // that vertex's id is returned; the caller's object is left out of the mesh.
            List<int> intersections = FindNeighbours(vertex.Point, tol);
            //se esiste un vertice nel rage dato non aggiungo il vertice e restituisco l'Id del vertice nel range
            if (intersections.Count > 0) return intersections[0];

            _vertices.Add(vertex);
            VertexBVH = null;//the hierarchy lacks the new vertex

            return vertex.Id;
        }

        /// <summary>
        /// Restituisce la lunghezza dello spigolo (vertice A e B devono esistere)
        /// <para>GetEdgeLength</para>
        /// </summary>
        /// <param name="edge">Edge</param>
        /// <returns>Lunghezza edges in mm</returns>
        public virtual double GetEdgeLength(TEdge edge)
        {
            // Edges are looked up by a linear scan of the vertices, and a missing end vertex
            // throws rather than returning a length.
            TVertex VertexA = _vertices.Where(i => i.Id == edge.A).DefaultIfEmpty(default(TVertex)).FirstOrDefault();
            TVertex VertexB = _vertices.Where(i => i.Id == edge.B).DefaultIfEmpty(default(TVertex)).FirstOrDefault();

            if (VertexA == null)
                throw new ArgumentException(string.Format("Edge vertex:{0} not found", edge.A));
            if (VertexB == null)
                throw new ArgumentException(string.Format("Edge vertex:{0} not found", edge.B));

            return VertexA.Point.DistanceTo(VertexB.Point);
        }

        /// <summary>
        /// Calcola l'area di una faccia 
        /// </summary>
        /// <param name="face">Face</param>
        /// <returns>Area in mm^2</returns>
        public virtual double GetFaceArea(TFace face)
        {
            //calcolo area della superficie
            TVertex VertexA = _vertices.GetElementById(face.A);
            TVertex VertexB = _vertices.GetElementById(face.B);
            TVertex VertexC = _vertices.GetElementById(face.C);

            if (VertexA == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.A));
            if (VertexB == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.B));
            if (VertexC == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.C));

            // The first three points are added with a fixed 0.0001 tolerance, not the one passed
            // to the method.
            Polygon3d polygon = new Polygon3d() { { VertexA.Point, 0.0001 }, { VertexB.Point, 0.0001 }, { VertexC.Point, 0.0001 } };
            if (face.IsQuad)
            {
                TVertex VertexD = _vertices.GetElementById(face.D);
                if (VertexD is null) throw new ArgumentException(string.Format("Face vertex:{0} not found", face.D));
                polygon.Add(VertexD.Point, 0.0001);
            }
            // The absolute value is taken so the area does not depend on winding order.
            return Math.Abs(polygon.GetSignedArea());
        }

        
        /// <summary>
        /// Calcola la qualità della faccia
        /// <para>GetFaceQuality</para>
        /// </summary>
        /// <param name="face">Face to evalueate</param>
        /// <returns>Qualità della faccia</returns>
        public virtual double GetFaceQuality(TFace face)
        {
            double result = 0;
            TVertex vertexA = _vertices.GetElementById(face.A) ?? throw new ArgumentException(string.Format("Face vertex:{0} not found", face.A));
            TVertex vertexB = _vertices.GetElementById(face.B) ?? throw new ArgumentException(string.Format("Face vertex:{0} not found", face.B));
            TVertex vertexC = _vertices.GetElementById(face.C) ?? throw new ArgumentException(string.Format("Face vertex:{0} not found", face.C));

            if (face.IsQuad)
            {
                TVertex vertexD = _vertices.GetElementById(face.D) ?? throw new ArgumentException(string.Format("Face vertex:{0} not found", face.D));
                result = GetQuadrangleFaceQuality(vertexA.Point, vertexB.Point, vertexC.Point, vertexD.Point);
            }
            else if (face.IsTriangle)
            {
                result = GetTriangleFaceQuality(vertexA.Point, vertexB.Point, vertexC.Point);
            }

            return result;
        }

        /// <summary>
        /// Calcola la qualità di un triangolo dalle coordinate dei vertici
        /// <para>GetTriangleFaceQuality</para>
        /// </summary>
        /// <param name="pointA">Vertice A</param>
        /// <param name="pointB">Vertice B</param>
        /// <param name="pointC">Vertice C</param>
        /// <returns></returns>
        public static double GetTriangleFaceQuality(in Point3d pointA, in Point3d pointB, in Point3d pointC)
        {
            Vector3d AtoC = pointC.VectorTo(pointA);
            Vector3d BtoC = pointC.VectorTo(pointB);
            Vector3d AtoB = pointA.VectorTo(pointB);

            // The ratio is 2√3·|AC × BC| / (sum of squared sides). It is 1 for an equilateral
            // triangle (side 1: cross length √3/2, numerator 3, denominator 3) and 0 for a flat
            // one. If all three points coincide it is 0/0, which gives NaN.
            return 2 * Math.Sqrt(3) * (AtoC ^ BtoC).Length / (AtoC.LengthSquared + AtoB.LengthSquared + BtoC.LengthSquared);
        }

        /// <summary>
        /// Calcola la qualità di un triangolo dalle coordinate dei vertici
        /// <para>GetTriangleFaceQuality2D</para>
        /// </summary>
        /// <param name="pointA">Vertice A</param>
        /// <param name="pointB">Vertice B</param>
        /// <param name="pointC">Vertice C</param>
        /// <returns></returns>
        public static double GetTriangleFaceQuality2D(in Point2d pointA, in Point2d pointB, in Point2d pointC)
        {
            Vector2d AtoC = pointC.VectorTo(pointA);
            Vector2d BtoC = pointC.VectorTo(pointB);
            Vector2d AtoB = pointA.VectorTo(pointB);

            // The 2D cross product keeps its sign, so unlike the 3D version the result is negative
            // when A, B, C run clockwise.
            return 2 * Math.Sqrt(3) * (AtoC ^ BtoC) / (AtoC.LengthSquared + AtoB.LengthSquared + BtoC.LengthSquared);
        }

        /// <summary>
        /// Restituisce una misura della qualità della mesh
        /// <para>GetQuality</para>
        /// </summary>
        /// <param name="minQuality">Qualità del peggior elemento</param>
        /// <param name="meanQuality">Qualità media degli elementi</param>
        public void GetQuality(out double minQuality, out double meanQuality)
        {
            if (Faces.Count > 0)
            {
                double[] qualities = new double[Faces.Count];
                int cont = 0;
                foreach (TFace f in Faces)
                {
                    qualities[cont++] = GetFaceQuality(f);
                }
                // The minimum and mean are taken over all faces. A face that is neither quad nor
                // triangle contributes 0, which lowers both values.
                minQuality = qualities.Min();
                meanQuality = qualities.Mean();
            }
            else
            {
                // An empty mesh reports 0 for both values, the same as a mesh of flat faces.
                minQuality = 0;
                meanQuality = 0;
            }
        }

        /// <summary>
        /// Calcola la qualità di quadrilatero dalle coordinate dei vertici
        /// <para>GetQuadrangleFaceQuality</para>
        /// </summary>
        /// <param name="pointA">Vertice A</param>
        /// <param name="pointB">Vertice B</param>
        /// <param name="pointC">Vertice C</param>
        /// <param name="pointD">Vertice D</param>
        /// <returns></returns>
        public static double GetQuadrangleFaceQuality(in Point3d pointA, in Point3d pointB, in Point3d pointC, in Point3d pointD)
        {
            Vector3d AtoB = pointA.VectorTo(pointB);
            Vector3d BtoC = pointB.VectorTo(pointC);
            Vector3d CtoD = pointC.VectorTo(pointD);
            Vector3d DtoA = pointD.VectorTo(pointA);

            double length_AB = AtoB.LengthSquared;
            double length_BC = BtoC.LengthSquared;
            double length_CD = CtoD.LengthSquared;
            double length_DA = DtoA.LengthSquared;

            // Each corner gets 2|u × v| / (|u|² + |v|²), which is 1 only for a right angle between
            // equal sides. The result is their geometric mean, so a unit square gives 1 and any
            // flat corner gives 0.
            double J1 = 2 * (AtoB ^ DtoA).Length / (length_DA + length_AB);
            double J2 = 2 * (BtoC ^ AtoB).Length / (length_AB + length_BC);
            double J3 = 2 * (CtoD ^ BtoC).Length / (length_BC + length_CD);
            double J4 = 2 * (DtoA ^ CtoD).Length / (length_CD + length_DA);

            // Pow with exponent 0.25 of a negative product would be NaN, but the factors here are
            // lengths, so the product is never negative.
            return Math.Pow(J1 * J2 * J3 * J4, 0.25);
        }

        /// <summary>
        /// Calcola la distorsione della faccia
        /// </summary>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        /// <param name="pointC"></param>
        /// <param name="pointD"></param>
        /// <returns></returns>
        public static double GetFaceDistortion2D(in Point2d pointA, in Point2d pointB, in Point2d pointC, in Point2d pointD)
        {
            // The four corner triangle qualities are sorted from largest to smallest, so index 3
            // holds the smallest.
            double[] areas = new double[] {
                GetTriangleFaceQuality2D(pointA, pointB, pointC),
                GetTriangleFaceQuality2D(pointB, pointC, pointD),
                GetTriangleFaceQuality2D(pointC, pointD, pointA),
                GetTriangleFaceQuality2D(pointD, pointA, pointB)
            }.OrderByDescending(d => d).ToArray();

            // Any corner exactly flat makes the distortion 0 before the division below could meet
            // a zero denominator.
            if (areas.Contains(0)) return 0;

            // The value is the product of the two smallest qualities over the two largest, signed
            // by the smallest. A corner wound the other way, i.e. a folded or concave quad, gives
            // a negative result. For qualities 1, 1, 0.5, 0.5 it is 0.25.
            return Math.Sign(areas[3]) * Math.Abs(areas[2] * areas[3] / (areas[0] * areas[1]));
        }

      
        /// <summary>
        /// Calcola il centroide della faccia
        /// <para>GetFaceCentroid</para>
        /// </summary>
        /// <param name="face">Face</param>
        /// <returns>Restituisce il centroide come Point3d</returns>
        public virtual Point3d GetFaceCentroid(TFace face, double tolerance = 0.0001)
        {
            TVertex VertexA = _vertices.GetElementById(face.A);
            TVertex VertexB = _vertices.GetElementById(face.B);
            TVertex VertexC = _vertices.GetElementById(face.C);

            if (VertexA == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.A));
            if (VertexB == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.B));
            if (VertexC == null)
                throw new ArgumentException(string.Format("Face vertex:{0} not found", face.C));

            Polygon3d polygon = new Polygon3d() { { VertexA.Point, 0.0001 }, { VertexB.Point, 0.0001 }, { VertexC.Point, 0.0001 } };
            if (face.IsQuad)
            {
                TVertex VertexD = _vertices.GetElementById(face.D);
                if (VertexD == null) throw new ArgumentException(string.Format("Face vertex:{0} not found", face.D));
                // The tolerance argument is only used when adding D; A, B and C always use 0.0001.
                polygon.Add(VertexD.Point, tolerance);

                return polygon.GetCentroid();
            }
            else if (face.IsTriangle)
                return polygon.GetCenter();
            else
                return polygon.GetCentroid();
        }

        /// <summary>
        /// Restituisce un array con i Point3d coinvolti
        /// <para>GetFacePoints</para>
        /// </summary>
        /// <param name="face"></param>
        /// <returns></returns>
        public Point3d[] GetFacePoints(TFace face)
        {
            return (from i in GetFaceVertices(face) select i.Point).ToArray();
        }

        /// <summary>
        /// Restituisce un array con i Point3d coinvolti
        /// <para>GetEdgePoints</para>
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public Point3d[] GetEdgePoints(TEdge edge)
        {
            return (from i in GetEdgeVertices(edge) select i.Point).ToArray();
        }

        /// <summary>
        /// Restituisce un array con i Point3d coinvolti
        /// <para>GetVolumePoints</para>
        /// </summary>
        /// <param name="volume"></param>
        /// <returns>Point array</returns>
        public Point3d[] GetVolumePoints(MeshVolume volume)
        {
            return (from i in GetVolumeVertices(volume) select i.Point).ToArray();
        }

        /// <summary>
        /// Restituisce la faccia con l'ID indicato
        /// <para>GetFace</para>
        /// </summary>
        /// <param name="id">Id della faccia</param>
        /// <returns>Faccia</returns>
        public TFace GetFace(int id)
        {
            return _faces.GetElementById(id);
        }

        /// <summary>
        /// Restituisce il vertice con l'ID indicato
        /// <para>GetVertex</para>
        /// </summary>
        /// <param name="id">Id del vertice</param>
        /// <returns>Vertice</returns>
        public TVertex GetVertex(int id)
        {
            return _vertices.GetElementById(id);
        }

        /// <summary>
        /// Restituisce lo spigolo con l'ID indicato
        /// <para>GetEdge</para>
        /// </summary>
        /// <param name="id">Id dello spigolo</param>
        /// <returns>Spigolo</returns>
        public TEdge GetEdge(int id)
        {
            return _edges.GetElementById(id);
        }

        /// <summary>
        /// Restituisce il volume con l'ID indicato
        /// <para>GetVolume</para>
        /// </summary>
        /// <param name="id">Id del volume</param>
        /// <returns>Volume</returns>
        public MeshVolume GetVolume(int id)
        {
            return _volumes.GetElementById(id);
        }

        /// <summary>
        /// Get the edge erferring to a face
        /// <para>GetFaceEdges</para>
        /// </summary>
        /// <returns>Restituisce gli spigoli appartenenti alla faccia face (sia gli spigoli dei vertici, sia gli spigoli tra vertici)</returns>
        public virtual TEdge[] GetFaceEdges(TFace face)
        {
            int[] vertexIds = face.IsQuad
                ? new int[] { face.A, face.B, face.C, face.D }
                : new int[] { face.A, face.B, face.C };

            // All edges with both ends among the face's vertices are returned, so a stored
            // diagonal of a quad counts as one of its edges.
            TEdge[] results = _edges.Where(e => vertexIds.Contains(e.A) && vertexIds.Contains(e.B)).ToArray();

            return results;
        }


        /// <summary>
        /// Restituisce i verici del volume dato
        /// <para>GetVolumeVertices</para>
        /// </summary>
        /// <param name="volume"></param>
        /// <returns>Array di vertici</returns>
        public TVertex[] GetVolumeVertices(MeshVolume volume)
        {
            int[] ids = volume.GetNodes(false);
            TVertex[] vertices = new TVertex[ids.Length];

            for (int i = 0; i < ids.Length; i++)
                vertices[i] = GetVertex(ids[i]);

            return vertices;
        }

        /// <summary>
        /// Restituisce l'enumeratore delle facce della mesh
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TFace> GetFacesEnumerator()
        {
            return _faces.GetEnumerator();
        }

        /// <summary>
        /// Restituisce l'enumeratore dei vertici della mesh
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TVertex> GetVerticesEnumerator()
        {
            return _vertices.GetEnumerator();
        }

        /// <summary>
        /// Restituisce l'enumeratore degli spigoli della mesh
        /// </summary>
        /// <returns></returns>
        public IEnumerator<TEdge> GetEdgesEnumerator()
        {
            return _edges.GetEnumerator();
        }

        /// <summary>
        /// Restituisce l'enumeratore dei volumi della mesh
        /// </summary>
        /// <returns></returns>
        public IEnumerator<MeshVolume> GetVolumesEnumerator()
        {
            return _volumes.GetEnumerator();
        }

        /// <summary>
        /// Restituisce la lista delle facce
        /// </summary>
        /// <returns>Lista di facce</returns>
        public TFace[] GetFaces()
        {
            int index = 0;
            TCollectionFace list = _faces;

            TFace[] result = new TFace[list.Count];
            foreach (TFace f in list)
            {
                result[index] = f;
                index++;
            }

            return result;
        }

        /// <summary>
        /// Restituisce la lista delle facce dati gli spigoli
        /// <para>GetFaces</para>
        /// </summary>
        /// <param name="edgesId">Lista degli id degli spigoli</param>
        /// <returns>Array di facce</returns>
        public virtual Dictionary<int, TFace[]> GetFaces(int[] edgesId)
        {
            // 1. Mappa da lato (orientato) a lista di facce
            var edgeToFacesMap = new Dictionary<(int, int), List<TFace>>();

            // 2. Popola la mappa una sola volta
            foreach (var face in _faces)
            {
                var vids = face.GetNodes(false);

                for (int i = 0; i < vids.Length; i++)
                {
                    int a = vids[i];
                    // The last node wraps around to the first, so a triangle gives the pairs AB,
                    // BC, CA.
                    int b = vids[(i + 1) % vids.Length];

                    // Normalizza per evitare duplicati (a-b == b-a)
                    if (a > b) (a, b) = (b, a);

                    var key = (a, b);

                    if (!edgeToFacesMap.TryGetValue(key, out var list))
                    {
                        list = new List<TFace>();
                        edgeToFacesMap[key] = list;
                    }

                    list.Add(face);
                }
            }

            // 3. Costruisci il risultato da edgesId
            var result = new Dictionary<int, TFace[]>();

            foreach (var edgeId in edgesId)
            {
                var edge = _edges.GetElementById(edgeId);
                int vA = edge.A;
                int vB = edge.B;

                // Normalizza il lato cercato
                if (vA > vB) (vA, vB) = (vB, vA);

                var key = (vA, vB);

                // An edge with no face on it maps to an empty array rather than being left out, so
                // every requested id appears in the result.
                if (!edgeToFacesMap.TryGetValue(key, out var faces))
                    result.Add(edgeId, Array.Empty<TFace>());
                else
                    result.Add(edgeId, faces.ToArray());
            }

            return result;
        }


        /// <summary>
        /// Restituisce la lista dei vertici
        /// </summary>
        /// <returns>Lista di vertici</returns>
        public TVertex[] GetVertices()
        {
            int index = 0;
            TCollectionVertex list = _vertices;

            TVertex[] result = new TVertex[list.Count];
            foreach (TVertex f in list)
            {
                result[index] = f;
                index++;
            }

            return result;
        }

        /// <summary>
        /// Restituisce la lista degli spigoli
        /// </summary>
        /// <returns>Lista di spigoli</returns>
        public TEdge[] GetEdges()
        {
            int index = 0;
            TCollectionEdge list = _edges;

            TEdge[] result = new TEdge[list.Count];
            foreach (TEdge f in list)
            {
                result[index] = f;
                index++;
            }

            return result;
        }

        /// <summary>
        /// Restituisce la lista dei volumi
        /// </summary>
        /// <returns>Lista di volumi</returns>
        public MeshVolume[] GetVolumes()
        {
            return _volumes.ToArray();
        }

        /// <summary>
        /// Restituisce la lista di ID dei vertici
        /// </summary>
        /// <returns>Lista di int</returns>
        public int[] GetVerticeIds()
        {
            return (from i in _vertices select i.Id).ToArray();
        }

        
        /// <summary>
        /// Restituisce un dictionary con le facce. Chiave: Id faccia Valore: Oggetto MeshFace
        /// <para>GetFacesDictionary</para>
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, TFace> GetFacesDictionary()
        {
            Dictionary<int, TFace> result = new Dictionary<int, TFace>();
            foreach (TFace face in _faces)
            {
                // Dictionary.Add throws ArgumentException if two faces share an id.
                result.Add(face.Id, face);
            }
            return result;
        }

        /// <summary>
        /// Restituisce un dictionary con i vertici. Chiave: Id vertice Valore: Oggetto MeshVertex
        /// <para>GetVerticesDictionary</para>
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, TVertex> GetVerticesDictionary()
        {
            Dictionary<int, TVertex> result = new Dictionary<int, TVertex>();
            foreach (TVertex vertex in _vertices)
            {
                // Dictionary.Add throws ArgumentException if two vertices share an id.
                result.Add(vertex.Id, vertex);
            }
            return result;
        }

        /// <summary>
        /// Restituisce un dictionary con gli spigoli. Chiave: Id spigolo Valore: Oggetto MeshEdge
        /// <para>GetEdgesDictionary</para>
        /// </summary>
        /// <returns></returns>
        public Dictionary<int, TEdge> GetEdgesDictionary()
        {
            Dictionary<int, TEdge> result = new Dictionary<int, TEdge>();
            foreach (TEdge edge in _edges)
            {
                // Dictionary.Add throws ArgumentException if two edges share an id.
                result.Add(edge.Id, edge);
            }
            return result;
        }

      
        /// <summary>
        /// Restituisce gli spigoli che formano bordi aperti
        /// <para>GetNakedEdges</para>
        /// </summary>
        /// <returns></returns>
        public virtual TEdge[] GetNakedEdges()
        {
            HashSet<(int, int)> half = new HashSet<(int, int)>();

            foreach (TFace face in _faces)
            {
                int[] Ids = face.GetNodes(false);
                for (int i = 0; i < Ids.Length; i++)
                {
                    // Half-edges keep their direction, so the pair (3, 7) and the pair (7, 3) are
                    // different entries.
                    half.Add((Ids[i], Ids[(i + 1) % Ids.Length]));
                }
            }

            List<TEdge> result = new List<TEdge>();

            foreach (TEdge edge in _edges)
            {
                (int, int) dir = (edge.A, edge.B);
                (int, int) opp = (edge.B, edge.A);
                // An edge is reported as open unless both directions appear. This means two
                // neighbouring faces wound the same way also leave their shared edge in the
                // result, as does an edge no face uses.
                if (!half.Contains(dir) || !half.Contains(opp))
                {
                    result.Add(edge);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Restituisce true se la faccia specificata esiste
        /// <para>FaceExists</para>
        /// </summary>
        /// <param name="face">Faccia da verificare</param>
        /// <returns></returns>
        public bool FaceExists(TFace face)
        {
            return _faces.Contains(face);
        }

        /// <summary>
        /// Restituisce true se la faccia specificata esiste
        /// <para>FaceExists</para>
        /// </summary>
        /// <param name="ids">Array degli indici delle facce</param>
        /// <returns></returns>
        public bool FaceExists(int[] ids)
        {
            TFace face = (TFace)_builderFace.BuildMeshFace(ids);

            return _faces.Contains(face);
        }

        /// <summary>
        /// Restituisce l'area approssimata della faccia
        /// <para>FaceArea</para>
        /// </summary>
        /// <param name="face">Faccia</param>
        /// <returns>Area della faccia</returns>
        public double FaceArea(TFace face)
        {
            Point3d pA = _vertices.GetElementById(face.A).Point;
            Point3d pB = _vertices.GetElementById(face.B).Point;
            Point3d pC = _vertices.GetElementById(face.C).Point;
            double a = pA.SquareDistanceTo(pB);
            double b = pA.SquareDistanceTo(pC);
            double c = pB.SquareDistanceTo(pC);
            // This is Heron's formula written with squared side lengths a, b, c: area = √(4bc − (b
            // + c − a)²) / 4. For A(0,0,0), B(3,0,0), C(0,4,0): a = 9, b = 16, c = 25, 4·25·16 =
            // 1600, (25 + 16 − 9)² = 1024, √576 / 4 = 6. Rounding on a near-flat triangle can make
            // the root argument negative, giving NaN.
            double area = Math.Sqrt(4 * c * b - Math.Pow(c + b - a, 2)) / 4;

            if (face.IsQuad)
            {
                Point3d pD = _vertices.GetElementById(face.D).Point;
                double e = pA.SquareDistanceTo(pD);
                double d = pC.SquareDistanceTo(pD);

                // A quad is split along diagonal AC into ABC and ACD, and the two areas are
                // summed; the result is only exact for planar, convex quads.
                area += Math.Sqrt(4 * d * b - Math.Pow(d + b - e, 2)) / 4;

            }

            return area;
        }

        /// <summary>
        /// Restituisce l'area approssimata della faccia
        /// <para>FaceArea</para>
        /// </summary>
        /// <param name="ids">Indici delle facce</param>
        /// <returns>Area della faccia</returns>
        public double FaceArea(int[] ids)
        {
            TFace face = (TFace)_builderFace.BuildMeshFace(ids);

            return FaceArea(face);
        }

        /// <summary>
        /// Restituisce true se il volume indicato esiste
        /// <para>VolumeExists</para>
        /// </summary>
        /// <param name="volume">Volume da verificare</param>
        /// <returns>True se il volume esiste</returns>
        public bool VolumeExists(MeshVolume volume)
        {
            return _volumes.Contains(volume);
        }

        /// <summary>
        /// Restituisce true se il volume indicato esiste
        /// <para>VolumeExists</para>
        /// </summary>
        /// <param name="ids">Array di ids</param>
        /// <returns>True se il volume esiste</returns>
        public bool VolumeExists(int[] ids)
        {
            MeshVolume edge = new MeshVolume(ids);
            return _volumes.Contains(edge);
        }

        /// <summary>
        /// Restituisce true se lo spigolo indicato esiste
        /// <para>EdgeExists</para>
        /// </summary>
        /// <param name="edge">Edge da verificare</param>
        /// <returns>True se l'edge esiste</returns>
        public bool EdgeExists(TEdge edge)
        {
            return _edges.Contains(edge);
        }

        /// <summary>
        /// Restituisce true se il vertice indicato esiste
        /// <para>VertexExist</para>
        /// </summary>
        /// <param name="meshVertex">Vertice da verificare</param>
        /// <returns></returns>
        public bool VertexExist(TVertex meshVertex)
        {
            return _vertices.Contains(meshVertex);
        }

        /// <summary>
        /// Trova intersezioni (punto, oggetto mesh) con un raggio semi-infinito
        /// <para>GetIntersectionWihtSemiInfiniteRay</para>
        /// </summary>
        /// <param name="SemiRay">Retta semi-infinita</param>
        /// <param name="stopAtFirstIntersection">Interrompe il calcolo alla prima intersezione</param>
        /// <param name="tolerance">Tolleranza per verificare che il punto stia sulla retta</param>
        /// <returns>Dictionary point, mesh</returns>
        public Dictionary<Point3d, IMeshBase> GetIntersectionWihtSemiInfiniteRay(in Line3d SemiRay, in bool stopAtFirstIntersection = true, double tolerance = 0.0001)
        {
            Line3d SemiRayLocal = SemiRay;//workaround 

            //per velocizzare il processo uso prima i vertici: ordino i vertici per distanza dallo start della semiretta, calcolo le relative intersezioni con i relativi spigoli, se c'è solo una intersezione, c'è solo quella, se ce n'è più di una 
            //ce n'è una dispari, ma non specifica quale siano
            Dictionary<Point3d, IMeshBase> intersections = new Dictionary<Point3d, IMeshBase>();

            //calcolo intersezione con i vertici
            Dictionary<TVertex, double> verticesIntersections = new Dictionary<TVertex, double>();
            foreach (TVertex v in _vertices)
            {
                Point3d p = v.Point;

                //controllo sovrapposizione
                if (p.IsOnSemiInfiniteRay(SemiRayLocal, out double a, tolerance))
                {
                    intersections.Add(p, v);
                    if (stopAtFirstIntersection)
                        return intersections;
                }

                // The out value is kept as an absolute distance; double.MaxValue marks a vertex
                // that got no usable value and is left out of the distance ordering.
                double dist = Math.Abs(a);
                if (dist != double.MaxValue)
                    verticesIntersections[v] = dist;
                //se non si trova nulla non marco il vertice perché non si sa se l'oggetto sia fuori o dentro
            }

            //calcolo intersezione con le linee
            //se non li trovo sui vertici li cerco sugli spigoli (se stopAtFirstIntersection == true), altrimenti procedo con l'analisi dettagliata

            //ordino in base alla distanza
            var sortedVertices = from entry in verticesIntersections orderby entry.Value ascending select entry;
           
            // With stopAtFirstIntersection, edges and faces touching the vertices nearest the ray
            // start are tried first, so an early hit is usually found without scanning the whole
            // mesh. If nothing is found, the full scans below run and check these elements again.
            if (stopAtFirstIntersection)
            {
                //con HashTable non ho doppioni
                HashSet<int> elementsChecked = new HashSet<int>();
                // The two sets stop an edge or face shared by several nearby vertices from being
                // tested more than once.
                HashSet<int> facesChecked = new HashSet<int>();
                foreach (var vertex in sortedVertices)
                {
                    int vertexId = vertex.Key.Id;
                    foreach (TEdge edge in _edges)
                    {
                        if ((edge.A == vertexId) || (edge.B == vertexId))
                        {
                            if (!elementsChecked.Contains(edge.Id))
                            {
                                checkEdgesIntersections(edge, ref intersections, stopAtFirstIntersection, tolerance, SemiRayLocal);
                                if (stopAtFirstIntersection && intersections.Count > 0)
                                    return intersections;

                                elementsChecked.Add(edge.Id);
                            }
                        }
                    }

                    foreach (TFace face in _faces)
                    {
                        // Only corners A, B and C decide whether a face touches the vertex, so a
                        // quad reached only through D waits for the full scan.
                        if ((face.A == vertexId) || (face.B == vertexId) || (face.C == vertexId))
                        {
                            if (!facesChecked.Contains(face.Id))
                            {
                                checkFacesIntersections(face, ref intersections, stopAtFirstIntersection, tolerance, SemiRayLocal);
                                if (stopAtFirstIntersection && intersections.Count > 0)
                                    return intersections;

                                facesChecked.Add(face.Id);
                            }
                        }
                    }
                }
            }

            // Without stopAtFirstIntersection every edge and face is tested, and all hits are
            // collected, keyed by point.
            foreach (TEdge edge in _edges)
            {
                checkEdgesIntersections(edge, ref intersections, stopAtFirstIntersection, tolerance, SemiRayLocal);
                if (stopAtFirstIntersection && intersections.Count > 0)
                    return intersections;
            }

            foreach (TFace face in _faces)
            {
                //non posso sfruttare né l'orientazione della normale, né la posizione avendo una mesh, né il bounding box o la forma applico 
                //il metodo di Moller-Trumbore per il calcolo dell'intersezione tra triangolo e retta, applicandolo per ogni triangolo che forma le facce.
                //è più lento riunpetto agli altri metodi (Woop, Dougherty), ma riduce moltissimo il tempo di calcolo relativo ai triangoli piatti esterni agli elementi
                //(a scapito dei triangoli rettangoli e isocele)

                checkFacesIntersections(face, ref intersections, stopAtFirstIntersection, tolerance, SemiRayLocal);
                if (stopAtFirstIntersection && intersections.Count > 0)
                    return intersections;
            }

            return intersections;
        }

        /// <summary>
        /// Sposta la mesh
        /// <para>Move</para>
        /// </summary>
        /// <param name="displacement">Spostamento</param>
        public void Move(Vector3d displacement)
        {
            Move(displacement.X, displacement.Y, displacement.Z);
        }

        /// <summary>
        /// Sposta la mesh
        /// <para>Move</para>
        /// </summary>
        /// <param name="displacement">Spostamento sugli assi</param>
        public void Move(double dX, double dY, double dz)
        {
            foreach (TVertex v in _vertices)
                v.Point.Move(dX, dY, dz);

            // Both hierarchies hold the old positions, so they are dropped. FindNeighbours
            // rebuilds the vertex hierarchy on demand; the face hierarchy is rebuilt only by
            // UpdateFaceBVH.
            VertexBVH = null;//reset
            FaceBVH = null;//reset
        }

        /// <summary>
        /// Shift del sistema di riferimento dal sistema di ref di input a quello globale
        /// </summary>
        /// <param name="coordinateSystem">Sistema di riferimento in input</param>
        public void CoordinateToGlobal(CoordinateSystem coordinateSystem)
        {
            foreach (TVertex v in _vertices)
            {
                Point3d point = v.Point;

                // The converted coordinates are copied back into the vertex's own point object,
                // not assigned as a new point.
                Point3d p = coordinateSystem.ToGlobal(point);
                point.X = p.X;
                point.Y = p.Y;
                point.Z = p.Z;
            }

            // The hierarchies are dropped for the same reason as in Move.
            VertexBVH = null;//reset
            FaceBVH = null;//reset
        }

        /// <summary>
        /// Shift del sistema di riferimento dal sistema globale a quello di input
        /// </summary>
        /// <param name="coordinateSystem">Sistema di riferimento in input</param>
        public void CoordinateToLocal(CoordinateSystem coordinateSystem)
        {
            foreach (TVertex v in _vertices)
            {
                Point3d point = v.Point;

                Point3d p = coordinateSystem.ToLocal(point);
                point.X = p.X;
                point.Y = p.Y;
                point.Z = p.Z;
            }

            // The hierarchies are dropped for the same reason as in Move.
            VertexBVH = null;//reset
            FaceBVH = null;//reset
        }

        /// <summary>
        /// Restituisce la normale ai vertici della mesh. La normale viene calcolata come media delle normali delle facce nel vertice
        /// <para>GetVerticesNormal</para>
        /// </summary>
        /// <returns></returns>
        public virtual Dictionary<int, Vector3d> GetVerticesNormal()
        {
            Dictionary<int, List<Vector3d>> unweigthedResult = new Dictionary<int, List<Vector3d>>();
            Dictionary<int, Vector3d> result = new Dictionary<int, Vector3d>();

            for (int i = 0; i < _faces.Count; i++)
            {
                int[] ids = _faces[i].GetNodes(false);
                for (int j = 0; j < ids.Length; j++)
                {
                    // The corner normal is (next − current) × (previous − current), so its
                    // direction follows the face winding; faces wound the opposite way pull the
                    // average the other way.
                    TVertex n1 = _vertices.GetElementById(ids[(j - 1 + ids.Length) % ids.Length]);
                    TVertex n2 = _vertices.GetElementById(ids[j]);
                    TVertex n3 = _vertices.GetElementById(ids[(j + 1) % ids.Length]);

                    if (!unweigthedResult.ContainsKey(ids[j]))
                        unweigthedResult.Add(ids[j], new List<Vector3d>());

                    // Each face adds one unit vector per corner, so a vertex shared by three faces
                    // averages three unit normals with equal weight, regardless of face size.
                    Vector3d vec = (new Vector3d(n2.Point, n3.Point).CrossProduct(new Vector3d(n2.Point, n1.Point)));
                    vec.Unitize();

                    unweigthedResult[ids[j]].Add(vec);
                }
            }

            foreach (KeyValuePair<int, List<Vector3d>> item in unweigthedResult)
            {
                List<Vector3d> normals = item.Value;

                Vector3d value = normals[0];
                for (int i = 1; i < normals.Count; i++)
                {
                    value += normals[i];
                }
                // Dividing by the count does not change the direction, and Unitize makes the
                // length 1 again. Vertices used by no face get no entry in the result.
                value = value / normals.Count;
                value.Unitize();

                result[item.Key] = value;
            }
            return result;
        }

        /// <summary>
        /// Taglia la mesh con una curve piana
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public void Cut(Line2d curve, double tolerance = 0.0001)
        {
            // CutMesh builds a new mesh, and its four collections replace this one's; the options
            // are kept.
            MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> res = CutMesh(this, curve, tolerance);

            _vertices = res.Vertices;
            _edges = res.Edges;
            _faces = res.Faces;
            _volumes = res.Volumes;
            VertexBVH = null;//reset
            FaceBVH = null;//reset
        }

        /// <summary>
        /// MapAddIds
        /// </summary>
        protected static void MapAdd(Point3d vert, int index, ref Dictionary<Point3d, int> map, double tolerance)
        {
            // Keys are rounded to the number of decimals given by the tolerance, so points that
            // round to the same key are merged and the first index stored wins. Two points that
            // are close but straddle a rounding boundary can still land on different keys.
            int cifre = GetCifre(tolerance);
            Point3d vert1 = new Point3d(Math.Round(vert.X, cifre), Math.Round(vert.Y, cifre), Math.Round(vert.Z, cifre));
            if (!map.ContainsKey(vert1))
                map.Add(vert1, index);
        }

        /// <summary>
        /// MapGetIds
        /// </summary>
        protected static int MapGet(Point3d vert, ref Dictionary<Point3d, int> map, double tolerance)
        {
            int cifre = GetCifre(tolerance);
            Point3d vert1 = new Point3d(Math.Round(vert.X, cifre), Math.Round(vert.Y, cifre), Math.Round(vert.Z, cifre));

            if (map.ContainsKey(vert1))
                return map[vert1];
            // -1 means no point within the rounded key is mapped.
            return -1;
        }

        /// <summary>
        /// Dimensione divisibile della tolleranza
        /// </summary>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        private static int GetCifre(double tolerance)
        {
            // The tolerance picks the decimal count: 0.005 gives 3 decimals, 2 gives 0. Anything
            // below 0.000001 keeps the starting value of 4.
            int cifre = 4;
            if (tolerance >= 1) cifre = 0;
            else if (tolerance >= 0.1) cifre = 1;
            else if (tolerance >= 0.01) cifre = 2;
            else if (tolerance >= 0.001) cifre = 3;
            else if (tolerance >= 0.0001) cifre = 4;
            else if (tolerance >= 0.00001) cifre = 5;
            else if (tolerance >= 0.000001) cifre = 6;
            return cifre;
        }

        /// <summary>
        /// Confronto MeshGeneric verificando che vertici, facce, spigoli siano esattamente uguali indipendentemente dall'ordinamento
        /// <para>Equals</para>
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object? obj)
        {
            return Equals(obj as MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>);
        }

        /// <summary>
        /// Confronto MeshGeneric verificando che vertici, facce, spigoli siano esattamente uguali indipendentemente dall'ordinamento
        /// <para>Equals</para>
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> other)
        {
            // If this and obj are pointing to the same instance
            if (ReferenceEquals(this, other)) return true;

            // Each collection is compared without regard to order, so two meshes holding the same
            // elements in a different order are equal.
            return null != other //Nota: is aaceptable mesh.Equals(null)
                && _vertices.ScrambledEquals(other._vertices)
                && _faces.ScrambledEquals(other._faces)
                && _edges.ScrambledEquals(other._edges)
                && _volumes.ScrambledEquals(other._volumes);
        }

        /// <summary>
        /// HashCode
        /// <para>Equals</para>
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The scrambled hash codes come from the same collections Equals compares, so equal
            // meshes give the same hash. Integer overflow wraps in the default unchecked context.
            int num = -23;
            num = num * 2 + _vertices.GetHashCodeScrambled();
            num = num * 2 + _faces.GetHashCodeScrambled();
            num = num * 2 + _edges.GetHashCodeScrambled();
            num = num * 2 + _volumes.GetHashCodeScrambled();

            return num;
        }

        /// <summary>
        /// Metodo per la serializzazione
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These keys must match the names read in the serialization constructor. Options and
            // the two hierarchies are not stored and are left unset after deserialization.
            info.AddValue("Vertices", _vertices, typeof(TCollectionVertex));
            info.AddValue("Faces", _faces, typeof(TCollectionFace));
            info.AddValue("Edges", _edges, typeof(TCollectionEdge));
            info.AddValue("Volumes", _volumes, typeof(MeshBaseCollection<MeshVolume>));
        }

        /// <summary>
        /// ==
        /// </summary>
        public static bool operator ==(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> left, MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> right)
        {
            // EqualityComparer.Default handles null on either side before calling Equals, so null
            // == null is true.
            return EqualityComparer<MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge>>.Default.Equals(left, right);
        }

        /// <summary>
        /// !=
        /// </summary>
        public static bool operator !=(MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> left, MeshGeneric<TVertex, TFace, TEdge, TCollectionVertex, TCollectionFace, TCollectionEdge> right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Aggiorna il Bounding Volume Hierarchy dei vertici
        /// </summary>
        public void UpdateVertexBVH()
        {
            List<int> idVertices = new List<int>();
            List<Point3d> verticesPosition = new List<Point3d>();
            foreach (var item in Vertices)
            {
                idVertices.Add(item.Id);
                verticesPosition.Add(item.Point);
            }

            VertexBVH = new SphereBVH(verticesPosition, idVertices);
        }

        /// <summary>
        /// Aggiorna il Bounding Volume Hierarchy delle facce
        /// </summary>
        public void UpdateFaceBVH()
        {
            List<int> idFaces = new List<int>();
            List<Point3d[]> facesPoints = new List<Point3d[]>();
            // Faces are read by position here, not by id.
            for (int i = 0; i < FacesCount; i++)
            {
                idFaces.Add(Faces[i].Id);
                facesPoints.Add(GetFacePoints(Faces[i]));
            }

            FaceBVH = new SphereBVH(facesPoints, idFaces);
        }

        /// <summary>
        /// Restituisce un elenco di Id di vertici vicini ad un punto dato
        /// </summary>
        /// <param name="point">Punto</param>
        /// <param name="range">Raggio di azione</param>
        /// <returns></returns>
        public List<int> FindNeighbours(Point3d point, double range)
        {
            // The hierarchy is built lazily from the current vertices and reused until something
            // sets it back to null.
            if (VertexBVH == null) UpdateVertexBVH();

            return VertexBVH.GetIntersections(point, range);
        }



        //private methods
        private void checkFacesIntersections(in TFace f, ref Dictionary<Point3d, IMeshBase> intersections, in bool stopAtFirstIntersection, double tolerance, in Line3d SemiRayLocal)
        {
            Point3d pA = _vertices.GetElementById(f.A).Point;
            Point3d pB = _vertices.GetElementById(f.B).Point;
            Point3d pC = _vertices.GetElementById(f.C).Point;

            // The triangle A, B, C is tested, and for a quad also A, C, D; t > 0 keeps only hits
            // strictly ahead of the ray start, so a hit exactly at the start is ignored.
            if ((Plane.GetIntersectionTriangleWihtRay(in pA, in pB, in pC, SemiRayLocal.Start, SemiRayLocal.End, out _, out _, out double t, out Point3d pI) && t > 0)
                || (f.IsQuad && Plane.GetIntersectionTriangleWihtRay(in pA, in pC, _vertices.GetElementById(f.D).Point, SemiRayLocal.Start, SemiRayLocal.End, out _, out _, out t, out pI) && t > 0))
            {
                // A point already recorded, e.g. at a vertex or edge hit, is not added again.
                if (!intersections.ContainsKey(pI))
                    intersections.Add(pI, f);
            }
        }

        /// <summary>
        /// Dati
        /// </summary>
        [Serializable]
        public class GenericGenerateMeshStatus
        {
            protected List<string> _customErrorMessages;
            protected List<string> _warnings;
            protected List<Exception> _exceptions;
            protected int _generatedSurfaces;
            private Dictionary<string, double> _executionTime;

            /// <summary>
            /// Warning
            /// </summary>
            public List<string> Warnings => _warnings;

            /// <summary>
            /// Messaggi di errore
            /// </summary>
            public List<string> CustomErrorMessages => _customErrorMessages;

            /// <summary>
            /// Exception
            /// </summary>
            public List<Exception> Exceptions => _exceptions;

            public int GeneratedSurfaces { get => _generatedSurfaces; set => _generatedSurfaces = value; }
            public Dictionary<string, double> ExecutionTime { get => _executionTime; set => _executionTime = value; }

            public GenericGenerateMeshStatus()
            {
                _customErrorMessages = new List<string>();
                _warnings = new List<string>();
                _exceptions = new List<Exception>();
                _executionTime = new Dictionary<string, double>();
            }

            /// <summary>
            /// Aggiunge un messaggio di tempo di esecuzione
            /// <para>AddExecutionTimeMessage</para>
            /// </summary>
            /// <param name="message">Messaggio</param>
            /// <param name="value">Secondi di esecuzione</param>
            public void AddExecutionTimeMessage(string message, double value)
            {
                // Dictionary.Add throws if the same message is recorded twice.
                _executionTime.Add(message, value);
            }

            /// <summary>
            /// Aggiunge un'eccezione con il relativo messaggio di errore
            /// </summary>
            /// <param name="exception">Eccezione</param>
            /// <param name="customErrorMessage">Messaggio di errore</param>
            public void AddException(Exception exception, string customErrorMessage)
            {
                // Exceptions and messages are appended together, so the same index in both lists
                // refers to the same failure.
                _exceptions.Add(exception);
                _customErrorMessages.Add(customErrorMessage);
            }

            /// <summary>
            /// Aggiungi un warning alla lista dei warning
            /// </summary>
            /// <param name="warning"></param>
            public void AddWarning(string warning)
            {
                _warnings.Add(warning);
            }

            /// <summary>
            /// Restituisce l'ultima eccezione
            /// </summary>
            /// <returns></returns>
            public Exception GetLastException()
            {
                // Returns null when no exception has been recorded.
                return _exceptions.LastOrDefault();
            }

            /// <summary>
            /// Restituisce l'ultimo messaggio di errore personalizzato
            /// </summary>
            /// <returns></returns>
            public string GetLastCustomErrorMessage()
            {
                // Returns null when no message has been recorded.
                return _customErrorMessages.LastOrDefault();
            }

            /// <summary>
            /// Restituisce la prima eccezione
            /// </summary>
            /// <returns></returns>
            public Exception GetFirstException()
            {
                return _exceptions.FirstOrDefault();
            }

            /// <summary>
            /// Restituisce il primo messaggio di errore personalizzato
            /// </summary>
            /// <returns></returns>
            public string GetFirstCustomErrorMessage()
            {
                return _customErrorMessages.FirstOrDefault();
            }
        }
    }
}
