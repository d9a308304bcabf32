using System; 
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SJsonPropertyName = System.Text.Json.Serialization.JsonPropertyNameAttribute;
using SJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace FenneVel.Meshes
{
	/// <summary>
	/// An edge is a link between two <see cref="FenneVel.Point"/>. Those two points 
	/// are recorded by the index in a <see cref="Mesh"/>
	/// </summary>	
	/// <remarks>
	/// Equality rule on edges is that
	/// of symmetrical equity. Therefore (1,2) is equal to (2,1).
	/// </remarks>
	[Serializable]
	[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
	[JsonObject]
	public class MeshEdge : ISerializable, IEquatable<MeshEdge>, ICloneable, IMeshBase
	{
		/// <summary>
		/// The constructors set Id to -1; the attribute tells serializers and designers that -1 is
		/// the default.
		/// </summary>
		[DefaultValue(-1)]
		public int Id
		{
			get;
			set;
		}

		/// <summary>
		/// First index
		/// </summary>
		public virtual int A
		{
			get;
			set;
		}

		/// <summary>
		/// Second index
		/// </summary>
		public virtual int B
		{
			get;
			set;
		}

		/// <summary>
		/// Both JSON serializers store the mark under "M", so renaming it breaks reading JSON
		/// already written.
		/// </summary>
		[SJsonPropertyName("M")]
		[JsonProperty("M")]
		public Mark MarkEdge
		{
			get;
			set;
		}

		/// <summary>
		/// These flags are tested bitwise, so a mark that combines several flags makes each
		/// matching property true.
		/// </summary>
		[JsonIgnore]
		[SJsonIgnore]
		public bool IsFree => (this.MarkEdge & Mark.Free) != 0;

		[JsonIgnore]
		[SJsonIgnore]
		public bool IsBoundary => (this.MarkEdge & Mark.Boundary) != 0;

		[JsonIgnore]
		[SJsonIgnore]
		public bool IsInternalBoundary => (this.MarkEdge & Mark.InternalBoundary) != 0;

		/// <summary>
		/// Construct a Mesh Edge
		/// </summary>
		public MeshEdge() : this(Mark.Free) { }

		/// <summary>
		/// Construct a default edge with an specified mark
		/// </summary>	
		public MeshEdge(Mark mark)
		{
			Id = -1;
			A = B = -1;
			MarkEdge = mark;
		}

		/// <summary>
		/// Construct an edge
		/// </summary>	
		public MeshEdge(int a, int b, Mark mark = Mark.Free)
		{
			Id = -1;
			A = a; B = b;
			MarkEdge = mark;
		}

		/// <summary>
		/// Copy constructor
		/// </summary>	
		public MeshEdge(MeshEdge edge)
		{
			// Unlike the index constructor, the copy keeps the source Id instead of resetting it
			// to -1.
			Id = edge.Id;
			this.A = edge.A;
			this.B = edge.B;
			MarkEdge = edge.MarkEdge;
		}

		/// <summary>
		/// Constructor for serialization
		/// </summary>
		protected MeshEdge(SerializationInfo info, StreamingContext context)
		{
			// These keys must match the names written in GetObjectData, or deserialization throws.
			Id = info.GetInt32("Id");
			A = info.GetInt32("A");
			B = info.GetInt32("B");
			MarkEdge = (Mark)info.GetValue("MarkEdge", typeof(Mark));
		}

		/// <summary>
		/// This is a virtual factory, so derived edges can create their own type. It ignores this
		/// instance's values.
		/// </summary>
		public virtual MeshEdge BuildMeshEdge(int a, int b, Mark mark = Mark.Free)
		{
			return new MeshEdge(a, b, mark);
		}

		#region ISerializable

		/// <summary>
		/// Store data into serialization info
		/// </summary>	
		public virtual void GetObjectData(SerializationInfo info,
			StreamingContext context)
		{
			info.AddValue("Id", Id);
			info.AddValue("A", A);
			info.AddValue("B", B);
			info.AddValue("MarkEdge", MarkEdge);
		}
		#endregion

		/// <summary>
		/// Two edges are equal if one runs backward in respect of the
		/// other. (1,2)==(2,1) is true
		/// </summary>	
		public bool Equals(MeshEdge other)
		{		
			//check invalid
			if(ReferenceEquals(this,other)) return true;
			if(other is null) return false;

			// MeshEdge mark a boundary and another a free edge, they are different
			if(MarkEdge != other.MarkEdge) return false;

			//Equality by A==A and B==B or A==B and B==A
			bool equal = (A == other.A && B == other.B) || (A == other.B && B == other.A);
			if(!equal) return false;				
			return true;
		}

				/// <summary>
				/// Derived classes must override this, or a clone comes back as a plain MeshEdge.
				/// </summary>
				public virtual object Clone()
		{
			return new MeshEdge(this);
		}

		public static bool operator ==(MeshEdge left, MeshEdge right)
		{
			// The default comparer handles nulls, so two nulls compare equal and a single null
			// compares unequal.
			return EqualityComparer<MeshEdge>.Default.Equals(left, right);
		}

		public static bool operator !=(MeshEdge left, MeshEdge right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as MeshEdge);
		}

		public override int GetHashCode()
		{
			// Both products use the same factors, so swapping A and B gives the same hash. For
			// example, (1,2) and (2,1) hash alike, as Equals requires.
			int hashCode = 1153724943 * (-1521134295 + this.A.GetHashCode()) * (-1521134295 + this.B.GetHashCode());
			int hashCodeCommutative = 1153724943;
			hashCodeCommutative *= -1521134295 + this.B.GetHashCode();
			hashCodeCommutative *= -1521134295 + this.A.GetHashCode();

			// The mark is mixed in because Equals also compares marks.
			hashCode = hashCode * -17 + this.MarkEdge.GetHashCode();
			hashCodeCommutative = hashCodeCommutative * -17 + this.MarkEdge.GetHashCode();

			return hashCode + hashCodeCommutative;
		}

		private string GetDebuggerDisplay()
		{
			return $"{GetType().Name}: (Id:{Id} A:{A} B:{B} Mark:{MarkEdge})";
		}
	}
}
