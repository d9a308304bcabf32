using System;

namespace FenneVel.Meshes
{
	public class MeshGenerateOptions : ICloneable
	{
		/// <summary>
		/// Gets or sets the mesh size expected on results
		/// </summary>
		public double MeshSize
		{
			// The default is 1e22 until a caller sets a size.
			get;
			set;
		} = 1e22;

		/// <summary>
		/// Gets or sets a value indicating if we need to use recombinnig to get 4 nodes mesh
		/// or we use the non structured meshing for 3 nodes mesh
		/// </summary>
		public bool Recombine
		{
			get;
			set;
		} = true;

		/// <summary>
		/// Gets or sets if we need to refine some parts of geometry and refine elements near boundaries
		/// 
		/// see Delaunay refine algorithm
		/// </summary>
		public bool Refine
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Gets or sets the min angle of elements to be accepted.
		/// </summary>
		public double MinAngle
		{
			// There is no initializer, so this starts at 0.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets if we need to smooth elements (using laplacian algorithm).
		/// 
		/// Default value is yes!
		/// </summary>
		public bool Smooth
		{
			get;
			set;
		} = true;

		public bool InitialMeshOnly
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Get or sets if we use even tolerance in tringulation
		/// </summary>
		public bool ForceEven
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Gets or sets if we use specified point size in insert mesh.
		/// This value overrides the edge spacing ratio, mesh size value in generating options
		/// </summary>
		public bool UsePointSpacing
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Edge spacing ratio multiplied by mesh size of each vertex
		/// </summary>	
		public double EdgeSpacingRatio
		{
			// For example, a vertex mesh size of 2 with a ratio of 1.5 gives 3.
			get;
			set;
		} = 1;

		/// <summary>
		/// Gets or sets a value indicating the tolerance on geometry for split edges on insertion.
		/// Suggested value is about 0.0001 (differ = ||edge|| * GeometryDistanceTolerance)
		/// </summary>
		public double GeometryDistanceTolerance
		{
			// For example, an edge of length 50 gives 50 * 0.0001 = 0.005.
			get;
			set;
		} = 0.0001;

		/// <summary>
		/// Gets or sets a value indicating max number of vertices in calculations
		/// </summary>
		public int MaxVerticesCount
		{
			get;
			// The default is the largest int value.
			set;
		} = int.MaxValue;

		public virtual object Clone()
		{
			// Every member is a value type, so this shallow copy is fully independent of the
			// original.
			return this.MemberwiseClone();
		}
	}
}
