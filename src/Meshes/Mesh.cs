using System;
using System.Runtime.Serialization;
using FenneVel.Collections;
using FenneVel.Meshes.DCEL;

namespace FenneVel.Meshes
{
    /// <summary>
    /// Mesh face-vertice: vertici, facce, spigoli e volumi in liste <see cref="MeshBaseCollection{T}"/>
    /// </summary>
    [Serializable]
    public class Mesh : MeshGeneric<MeshVertex, MeshFace, MeshEdge, MeshBaseCollection<MeshVertex>, MeshBaseCollection<MeshFace>, MeshBaseCollection<MeshEdge>>
    {
        public Mesh() : base() { }

        /// <summary>
        /// Copia della mesh; con renumber gli id ripartono dal massimo della sorgente + 1
        /// </summary>
        public Mesh(Mesh mesh, bool renumber = false) : base(mesh, renumber) { }

        /// <summary>
        /// Constructor for serialization
        /// </summary>
        protected Mesh(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Refined through the half-edge mesh: every face becomes quadrangles joining its corners,
        /// the midpoints of its edges and its centre. Volumes are left as they are.
        /// </summary>
        public override void RefineToAllQuadrangles()
        {
            MeshHe meshHe = (MeshHe)this;
            meshHe.RefineToAllQuadrangles();
            Mesh refined = (Mesh)meshHe;

            _vertices = refined._vertices;
            _faces = refined._faces;
            _edges = refined._edges;
            VertexBVH = null;
            FaceBVH = null;
        }

        public override object Clone()
        {
            return new Mesh(this);
        }
    }
}
