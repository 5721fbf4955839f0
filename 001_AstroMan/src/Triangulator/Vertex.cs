/*
 * Pairs a 2D position with an index, and compares by value on both fields.
 */
using System;
using Microsoft.Xna.Framework;

namespace Triangulator
{
    internal struct Vertex
	{
		/// <summary>Vertex Position</summary>
		public readonly Vector2 Position;
		/// <summary>Vertex Index</summary>
		public readonly int Index;

		/// <summary>Instantiates a new Vertex.</summary>
		/// <param name="position">Vertex Position</param>
		/// <param name="index">Vertex index</param>
		public Vertex(Vector2 position, int index)
		{
			Position = position;
			Index = index;
		}

		public override bool Equals(object obj)
		{
			// The exact type check means boxed values of any other type never compare equal.
			if (obj == null || obj.GetType() != typeof(Vertex)) return false;
			return Equals((Vertex)obj);
		}
		public bool Equals(Vertex obj)
		{
			return obj.Position.Equals(Position) && obj.Index == Index;
		}
		public override int GetHashCode()
		{
			// Multiplication binds tighter than XOR, so this is (hash * 397) ^ Index.
			return Position.GetHashCode() * 397 ^ Index;
		}
		public override string ToString()
		{
			return string.Format("{0} ({1})", Position, Index);
		}
	}

}
