/*
 * Holds a 2D translation, a per-axis scale and a rotation as a value type. Move, Resize and Rotate
 * each change a copy of the struct and return it, so the value they are called on stays unchanged
 * and calls can be chained.
 */
using Microsoft.Xna.Framework;

namespace Quail2D
{
    // Origin is a translation, Scale a per-axis factor and Rotation in degrees
    public struct cTransform
    {
        #region Fields

        public Vector2 Origin;
        public Vector2 Scale;
        public float Rotation;

        #endregion
        #region Properties

        public float ScaleX
        {
            get { return Scale.X; }
            set { Scale.X = value; }
        }
        public float ScaleY
        {
            get { return Scale.Y; }
            set { Scale.Y = value; }
        }

        /// <summary>
        /// Zero origin, unit scale and no rotation: a transform that changes nothing.
        /// </summary>
        public static cTransform Default
        {
            get
            {
                cTransform Transform;
                Transform.Origin = Vector2.Zero;
                Transform.Scale = Vector2.One;
                Transform.Rotation = 0;
                return Transform;
            }
        }

        #endregion

        #region Methods

        public cTransform Move(float X, float Y)
        {
            cTransform Transform = this;
            Transform.Origin.X += X;
            Transform.Origin.Y += Y;
            return Transform;
        }
        public cTransform Move(Vector2 Offset)
        {
            return Move(Offset.X, Offset.Y);
        }
        /// <summary>
        /// Multiplies the current scale: a scale of (2,1) resized by (0.5,3) becomes (1,3).
        /// </summary>
        public cTransform Resize(float X, float Y)
        {
            cTransform Transform = this;
            Transform.Scale.X *= X;
            Transform.Scale.Y *= Y;
            return Transform;
        }
        public cTransform Resize(Vector2 Scale)
        {
            return Resize(Scale.X, Scale.Y);
        }
        public cTransform Rotate(float Degrees)
        {
            cTransform Transform = this;
            Transform.Rotation += Degrees;
            return Transform;
        }

        #endregion
    }
}
