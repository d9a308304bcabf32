using System; 
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using SJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace FenneVel.Meshes
{
	/// <summary>
	/// A MeshFace is a link to at least 3 or maximum 4 points. 
	/// 
	/// This class is not suitable to represent more than 4 edges face.
	/// </summary>
	[Serializable]
	[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
	[JsonObject]
	public class MeshFace : ISerializable, ICloneable, IEquatable<MeshFace>, IMeshBase
	{
		[DefaultValue(-1)]
		public int Id
		{
			get;
			set;
		}

		/// <summary>
		/// First node
		/// </summary>
		public virtual int A
		{
			get;
			set;
		}

		/// <summary>
		/// Second node
		/// </summary>
		public virtual int B
		{
			get;
			set;
		}

		/// <summary>
		/// Third node
		/// </summary>
		public virtual int C
		{
			get;
			set;
		}

		/// <summary>
		/// Fourth node, this value is equal -1 for triangles
		/// </summary>
		public virtual int D
		{
			get;
			set;
		}

		/// <summary>
		/// Only D == -1 means a triangle. Any other D, even another negative, makes the face a
		/// quad.
		/// </summary>
		[JsonIgnore]
		[SJsonIgnore]
		public bool IsTriangle => D == -1;

		[JsonIgnore]
		[SJsonIgnore]
		public bool IsQuad => !IsTriangle;

		/// <summary>
		/// Construct an IsNotValid face
		/// </summary>
		public MeshFace()
		{
			Id = -1;
			// All indices are -1, so this face reports IsTriangle.
			A = B = C = D = -1;
		}

		/// <summary>
		/// Construct a quad 4 nodes face
		/// </summary>	
		public MeshFace(int a, int b, int c, int d)
		{
			Id = -1;
			A = a;
			B = b;
			C = c;
			D = d;
		}

		/// <summary>
		/// Construct a triangle 3 nodes face
		/// </summary>		
		public MeshFace(int a, int b, int c) : this(a, b, c, -1)
		{
		}

		public MeshFace(int[] vertices)
		{
			Id = -1;
			// A null array throws ArgumentNullException from Count(). Only 3 or 4 vertices are
			// accepted. With 3, D becomes -1 and the face is a triangle.
			if(vertices.Count() > 4 || vertices.Count() < 3)
				throw new ArgumentOutOfRangeException("MeshFace vertices count higher than 4 or lower than 3");

			A = vertices[0];
			B = vertices[1];
			C = vertices[2];
			if(vertices.Count() > 3)
			{
				D = vertices[3];
			}
			else
			{
				D = -1;
			}
		}

		/// <summary>
		/// Copy a face
		/// </summary>		
		public MeshFace(MeshFace face)
		{
			// The copy keeps the source Id instead of resetting it to -1.
			Id = face.Id;
			A = face.A;
			B = face.B;
			C = face.C;
			D = face.D;
		}

		/// <summary>
		/// Constructor for serialization
		/// </summary>
		protected MeshFace(SerializationInfo info, StreamingContext context)
		{
			// These keys must match the names written in GetObjectData.
			Id = info.GetInt32("Id");
			A = info.GetInt32("A");
			B = info.GetInt32("B");
			C = info.GetInt32("C");
			D = info.GetInt32("D");
		}

		/// <summary>
		/// These are virtual factories, so derived faces can create their own type. They ignore
		/// this instance's values.
		/// </summary>
		public virtual MeshFace BuildMeshFace(int a, int b, int c, int d)
		{
			return new MeshFace(a, b, c, d);
		}

		public virtual MeshFace BuildMeshFace(int a, int b, int c)
		{
			return new MeshFace(a, b, c);
		}

		public virtual MeshFace BuildMeshFace(int[] vertices)
		{
			return new MeshFace(vertices);
		}


		/// <summary>
		/// Return the nodes of the face. If reverse, then the order of nodes
		/// is inverted, e.g. (1,2,3)->(3,2,1)
		/// </summary>
		public virtual int[] GetNodes(bool reverse = false)
		{
			int[] vect;
			// A new array is returned on every call, so callers may change it freely.
			if(IsQuad)
				vect = new int[] { A, B, C, D };
			else
				vect = new int[] { A, B, C };

			// A quad (1,2,3,4) becomes (4,3,2,1). The reversed order does not compare Equal to the
			// original face.
			if(reverse) return vect.Reverse().ToArray();
			return vect;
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
			info.AddValue("C", C);
			info.AddValue("D", D);
		}
		#endregion

		/// <summary>
		/// Equality methods
		/// </summary>
		public bool Equals(MeshFace other)
		{
			//check for invalids
			if(ReferenceEquals(this,other)) return true;
			if(other is null) return false;

			//the first point has to be the same to proceed!
			if((A != other.A)) return false;

			//Equality in a clockwise
			if(B != other.B || C != other.C || D != other.D) return false;

			//return
			return true;
		}

				public virtual object Clone()
		{
			return new MeshFace(this);
		}

		public static bool operator ==(MeshFace left, MeshFace right)
		{
			// Two nulls compare equal; a single null compares unequal.
			return EqualityComparer<MeshFace>.Default.Equals(left, right);
		}

		public static bool operator !=(MeshFace left, MeshFace right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as MeshFace);
		}

		public override int GetHashCode()
		{
			// Overflow wraps here. The order-dependent hash matches the order-sensitive Equals.
			unchecked
			{
				int hashCode = -492414724 * -1521134295 + this.A.GetHashCode();
				hashCode = hashCode * -1521134295 + this.B.GetHashCode();
				hashCode = hashCode * -1521134295 + this.C.GetHashCode();
				hashCode = hashCode * -1521134295 + this.D.GetHashCode();
				return hashCode;
			}
		}

		private string GetDebuggerDisplay()
		{
			return $"{GetType().Name}: (Id:{Id}, A:{A}, B:{B}, C:{C}, D:{D})";
		}
	}
}
