namespace FenneVel.Meshes.DCEL
{
    public partial class MeshEdgeHe
    {
        /// <summary>
        /// Creates the two twin half-edges, each linked before and after to its twin: the state of
        /// an edge not yet joined to any loop.
        /// </summary>
        private void SetMainEdgeHe()
        {
            LeftHe = new MeshHalfEdge(this);
            RightHe = new MeshHalfEdge(this);
            LeftHe.SetTwin(RightHe);
            RightHe.SetTwin(LeftHe);
            LeftHe.SetNext(RightHe);
            RightHe.SetNext(LeftHe);
        }
    }
}
