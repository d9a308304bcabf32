using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SJsonIgnore = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace FenneVel.Meshes
{
	/// <summary>
	/// A prism given by its vertex ids: A, B, C(, D) is the lower ring and D, E, F (or E, F, G, H)
	/// the upper one, each upper node above the lower node in the same place of its ring.
	/// A triangular prism has G == H == -1.
	/// </summary>
	[Serializable]
	[JsonObject]
	public class MeshVolume : ISerializable, ICloneable, IEquatable<MeshVolume>, IMeshBase
	{
		[DefaultValue(-1)]
		public int Id { get; set; }

		public int A { get; }
		public int B { get; }
		public int C { get; }
		public int D { get; }
		public int E { get; }
		public int F { get; }
		public int G { get; }
		public int H { get; }

		[JsonIgnore]
		[SJsonIgnore]
		public bool IsQuadrangularPrism => G != -1;

		/// <summary>
		/// Volume from 6 (triangular prism) or 8 (quadrangular prism) vertex ids.
		/// </summary>
		public MeshVolume(int[] vertices)
		{
			Id = -1;
			if (vertices.Length != 6 && vertices.Length != 8)
				throw new ArgumentOutOfRangeException(nameof(vertices), "MeshVolume vertices count must be 6 or 8");

			A = vertices[0];
			B = vertices[1];
			C = vertices[2];
			D = vertices[3];
			E = vertices[4];
			F = vertices[5];
			G = vertices.Length == 8 ? vertices[6] : -1;
			H = vertices.Length == 8 ? vertices[7] : -1;
		}

		public MeshVolume(int a, int b, int c, int d, int e, int f) : this(a, b, c, d, e, f, -1, -1)
		{
		}

		[JsonConstructor]
		public MeshVolume(int a, int b, int c, int d, int e, int f, int g, int h)
		{
			Id = -1;
			A = a;
			B = b;
			C = c;
			D = d;
			E = e;
			F = f;
			G = g;
			H = h;
		}

		/// <summary>
		/// Copy a volume, keeping its Id
		/// </summary>
		public MeshVolume(MeshVolume volume)
			: this(volume.A, volume.B, volume.C, volume.D, volume.E, volume.F, volume.G, volume.H)
		{
			Id = volume.Id;
		}

		/// <summary>
		/// Constructor for serialization
		/// </summary>
		protected MeshVolume(SerializationInfo info, StreamingContext context)
			: this(info.GetInt32("A"), info.GetInt32("B"), info.GetInt32("C"), info.GetInt32("D"),
				  info.GetInt32("E"), info.GetInt32("F"), info.GetInt32("G"), info.GetInt32("H"))
		{
			Id = info.GetInt32("Id");
		}

		/// <summary>
		/// The node ids, 6 or 8; reversed if reverse.
		/// </summary>
		public int[] GetNodes(bool reverse = false)
		{
			int[] nodes = IsQuadrangularPrism
				? new int[] { A, B, C, D, E, F, G, H }
				: new int[] { A, B, C, D, E, F };

			if (reverse) return nodes.Reverse().ToArray();
			return nodes;
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Id", Id);
			info.AddValue("A", A);
			info.AddValue("B", B);
			info.AddValue("C", C);
			info.AddValue("D", D);
			info.AddValue("E", E);
			info.AddValue("F", F);
			info.AddValue("G", G);
			info.AddValue("H", H);
		}

		public virtual object Clone()
		{
			return new MeshVolume(this);
		}

		/// <summary>
		/// Equal when the nodes are the same in the same order; the Id is left out, as in MeshFace.
		/// </summary>
		public bool Equals(MeshVolume other)
		{
			if (ReferenceEquals(this, other)) return true;
			if (other is null) return false;
			return A == other.A && B == other.B && C == other.C && D == other.D
				&& E == other.E && F == other.F && G == other.G && H == other.H;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as MeshVolume);
		}

		public override int GetHashCode()
		{
			int hashCode = -1203391406;
			hashCode = hashCode * -1521134295 + A.GetHashCode();
			hashCode = hashCode * -1521134295 + B.GetHashCode();
			hashCode = hashCode * -1521134295 + C.GetHashCode();
			hashCode = hashCode * -1521134295 + D.GetHashCode();
			hashCode = hashCode * -1521134295 + E.GetHashCode();
			hashCode = hashCode * -1521134295 + F.GetHashCode();
			hashCode = hashCode * -1521134295 + G.GetHashCode();
			hashCode = hashCode * -1521134295 + H.GetHashCode();
			return hashCode;
		}
	}
}
