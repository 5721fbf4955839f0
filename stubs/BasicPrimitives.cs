// Stands in for BasicPrimitives (third-party XNA line-drawing helper, used by MapPlanet): draws a circle outline
// as segments of a stretched 1x1 white texture on an already begun SpriteBatch.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public class BasicPrimitives
    {
        private static Texture2D fPixel;
        private readonly List<Vector2> fPoints = new List<Vector2>();

        public Vector2 Position { get; set; }
        public float Thickness { get; set; } = 1f;
        public Color OutlineColour { get; set; } = Color.White;

        public BasicPrimitives(GraphicsDevice Device)
        {
            if (fPixel == null || fPixel.IsDisposed || fPixel.GraphicsDevice != Device)
            {
                fPixel = new Texture2D(Device, 1, 1);
                fPixel.SetData(new[] { Color.White });
            }
        }

        /// <summary>
        /// Samples Sides+1 points, the last equal to the first, so the segments drawn between
        /// neighbours close the circle.
        /// </summary>
        public void CreateCircle(float Radius, int Sides)
        {
            fPoints.Clear();
            for (int i = 0; i <= Sides; i++)
            {
                float Angle = MathHelper.TwoPi * i / Sides;
                fPoints.Add(new Vector2((float)Math.Cos(Angle), (float)Math.Sin(Angle)) * Radius);
            }
        }

        public void RenderLinePrimitive(SpriteBatch Batch)
        {
            // Each segment is the 1x1 pixel stretched along one edge, with its origin at the
            // pixel's left middle so the line's thickness is centred on the edge.
            for (int i = 1; i < fPoints.Count; i++)
            {
                Vector2 Edge = fPoints[i] - fPoints[i - 1];
                Batch.Draw(fPixel, Position + fPoints[i - 1], null, OutlineColour, (float)Math.Atan2(Edge.Y, Edge.X),
                    new Vector2(0f, 0.5f), new Vector2(Edge.Length(), Thickness), SpriteEffects.None, 0f);
            }
        }
    }
}
