/*
 * A segment between two vertices with a parametric segment-segment intersection test.
 * IntersectsWithRay stands in a long segment for the ray and returns the distance to the hit, or
 * null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Triangulator
{
	struct LineSegment
	{
		public Vertex A;
		public Vertex B;

		public LineSegment(Vertex a, Vertex b)
		{
			A = a;
			B = b;
		}

		public float? IntersectsWithRay(Vector2 origin, Vector2 direction)
		{
			// Ray length is twice the larger x offset of the endpoints from origin. Example:
			// endpoint x values 10 and 30 with origin x 0 give 60 times direction.
			float x_pos = MathHelper.Max(A.Position.X - origin.X, B.Position.X - origin.X) * 2f;
			LineSegment ray = new LineSegment(new Vertex(origin, 0), new Vertex(origin + direction * x_pos, 0));

			Vector2? intersection = FindIntersection(this, ray);
			if (intersection == null) 
				return null;
			return Vector2.Distance(origin, (Vector2)intersection);
		}

		public static Vector2? FindIntersection(LineSegment a, LineSegment b)
		{
			float p0_x = a.A.Position.X;
			float p0_y = a.A.Position.Y;
			float p1_x = a.B.Position.X;
			float p1_y = a.B.Position.Y;
			float p2_x = b.A.Position.X;
			float p2_y = b.A.Position.Y;
			float p3_x = b.B.Position.X;
			float p3_y = b.B.Position.Y;

			// r and s are the hit's positions along a and b, and both must lie in [0,1]. Parallel
			// or collinear segments give a zero denominator, so r is infinite or NaN; the Clamp
			// comparison then fails and the method returns null.
			float denominator = (p3_y - p2_y) * (p1_x - p0_x) - (p3_x - p2_x) * (p1_y - p0_y);
			float numerator1 = (p3_x - p2_x) * (p0_y - p2_y) - (p3_y - p2_y) * (p0_x - p2_x);
			float numerator2 = (p1_x - p0_x) * (p0_y - p2_y) - (p1_y - p0_y) * (p0_x - p2_x);
			float r = numerator1 / denominator;
			float s = numerator2 / denominator;
			if ((MathHelper.Clamp(r, 0, 1) != r) || (MathHelper.Clamp(s, 0, 1) != s))
			{
				return null;
			}
			return a.A.Position + (a.B.Position - a.A.Position) * r;
		}
	}
}
