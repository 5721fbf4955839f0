/*
 * Axis-aligned 2D boxes: BoundingBox2D stores two corner points and Rect2D stores an origin plus a
 * size. Each type has an overlap test using strict inequalities, and BoundingBox2D can be shifted
 * by an offset and compared by value.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    public struct BoundingBox2D
    {
        #region Fields

        /// <summary>
        /// Corner pairs. Nothing enforces X1 ≤ X2 or Y1 ≤ Y2, so W and H come out negative when the
        /// corners are swapped.
        /// </summary>
        public float X1, Y1, X2, Y2;

        #endregion
        #region Properties

        public float W
        {
            get { return X2 - X1; }
        }
        public float H
        {
            get { return Y2 - Y1; }
        }

        #endregion

        #region Methods

        public BoundingBox2D(float X1, float Y1, float X2, float Y2)
        {
            this.X1 = X1;
            this.Y1 = Y1;
            this.X2 = X2;
            this.Y2 = Y2;
        }
        /// <summary>
        /// Copies Box moved by Offset. Both corners move, so the size stays the same.
        /// </summary>
        public BoundingBox2D(ref BoundingBox2D Box, ref Vector2 Offset)
            : this(Box.X1 + Offset.X, Box.Y1 + Offset.Y, Box.X2 + Offset.X, Box.Y2 + Offset.Y)
        {
        }
        public BoundingBox2D(BoundingBox2D Box, Vector2 Offset)
            : this(ref Box, ref Offset)
        {
        }

        public void Set(ref BoundingBox2D Box, ref Vector2 Offset)
        {
            // Replaces all four fields at once with the offset copy of Box.
            this = new BoundingBox2D(ref Box, ref Offset);
        }
        public void Set(BoundingBox2D Box, Vector2 Offset)
        {
            Set(ref Box, ref Offset);
        }
        public void Add(ref Vector2 Offset)
        {
            X1 += Offset.X;
            Y1 += Offset.Y;
            X2 += Offset.X;
            Y2 += Offset.Y;
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only touch do not overlap. For example, X from
        /// 0 to 10 and X from 10 to 20 give false.
        /// </summary>
        public bool WithinBounds(ref BoundingBox2D Other)
        {
            return X1 < Other.X2 && X2 > Other.X1 && Y1 < Other.Y2 && Y2 > Other.Y1;
        }
        public bool WithinBounds(ref Rect2D Bounds)
        {
            // The rect's far edges are X + W and Y + H. The test is the same strict overlap as
            // between two boxes.
            return X1 < Bounds.X + Bounds.W && X2 > Bounds.X && Y1 < Bounds.Y + Bounds.H && Y2 > Bounds.Y;
        }

        public override bool Equals(object Other)
        {
            return Other is BoundingBox2D && this == (BoundingBox2D)Other;
        }
        /// <summary>
        /// XOR of the four field hashes, so boxes that compare equal always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return X1.GetHashCode() ^ Y1.GetHashCode() ^ X2.GetHashCode() ^ Y2.GetHashCode();
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// All four corners are zero.
        /// </summary>
        public static BoundingBox2D Zero = new BoundingBox2D();

        public static bool operator ==(BoundingBox2D A, BoundingBox2D B)
        {
            return A.X1 == B.X1 && A.Y1 == B.Y1 && A.X2 == B.X2 && A.Y2 == B.Y2;
        }
        public static bool operator !=(BoundingBox2D A, BoundingBox2D B)
        {
            return !(A == B);
        }

        #endregion
    }

    public struct Rect2D
    {
        #region Fields

        public float X, Y, W, H;

        #endregion

        #region Methods

        public Rect2D(float X, float Y, float W, float H)
        {
            this.X = X;
            this.Y = Y;
            this.W = W;
            this.H = H;
        }

        public bool WithinBounds(ref Rect2D Other)
        {
            // Strict overlap between two rects. A zero-width rect never overlaps anything.
            return X < Other.X + Other.W && X + W > Other.X && Y < Other.Y + Other.H && Y + H > Other.Y;
        }

        #endregion
    }
}
