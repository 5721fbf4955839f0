/*
 * Wraps one SpriteBatch as shared static drawing state for the whole game. Setup configures the
 * graphics device before it exists. Load then builds the batch, a 1x1 white texture and a second
 * render target, and BeginDrawing and EndDrawing open and close the batch. The clip rectangle,
 * view transform and blend mode are read when the batch begins, so their setters restart an open
 * batch through Reset, and draws made before a change keep the old state. A custom effect, or a
 * merge of the second render target, ends and restarts the batch around its own draw, then returns
 * to the current transform with no effect.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    // XNA 3.1 blend modes: AlphaBlend and Additive are not premultiplied
    public enum SpriteBlendMode { None, AlphaBlend, Additive }

    public static class Display
    {
        #region Fields

        private static GraphicsDeviceManager fGraphics;
        private static SpriteBatch fSpriteBatch;
        private static RenderTarget2D fSecondRenderTarget;
        private static Texture2D fWhitePixelTexture;
        private static int fSecondaryRenderTargetBufferSize;
        private static Rectangle fBackBufferRect;
        private static Rectangle fClipRect;
        private static cTransform fTransform = cTransform.Default;
        private static SpriteBlendMode fBlendMode = SpriteBlendMode.AlphaBlend;
        /// <summary>
        /// True between SpriteBatch.Begin and End. EndDrawing checks it so it does not call End on
        /// a batch that is not open, and Reset does nothing outside drawing.
        /// </summary>
        private static bool fDrawing;

        /// <summary>
        /// Non-premultiplied additive blending: the source colour, scaled by its own alpha, is
        /// added to what is already there.
        /// </summary>
        private static readonly BlendState AdditiveBlend = new BlendState
        {
            ColorSourceBlend = Blend.SourceAlpha,
            AlphaSourceBlend = Blend.SourceAlpha,
            ColorDestinationBlend = Blend.One,
            AlphaDestinationBlend = Blend.One
        };
        /// <summary>
        /// No culling, and the scissor test on, so draws outside Device.ScissorRectangle are cut
        /// away. Begin uses it only when drawing to the back buffer.
        /// </summary>
        private static readonly RasterizerState ClippedRasterizer = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };

        // Position of the object being drawn, in the space of the current layer; null when no object is drawn
        public static Vector2? LocalLocation;

        #endregion
        #region Properties

        public static GraphicsDevice Device { get { return Core.TheGame.GraphicsDevice; } }
        public static SpriteBatch SpriteBatch { get { return fSpriteBatch; } }
        public static RenderTarget2D SecondRenderTarget { get { return fSecondRenderTarget; } }
        public static Texture2D WhitePixelTexture { get { return fWhitePixelTexture; } }
        public static int SecondaryRenderTargetBufferSize { get { return fSecondaryRenderTargetBufferSize; } }
        public static Rectangle BackBufferRect { get { return fBackBufferRect; } }

        /// <summary>
        /// Setting any of these three properties restarts an open batch, so only draws made after
        /// the change use the new value.
        /// </summary>
        public static Rectangle ClipRect
        {
            get { return fClipRect; }
            set { fClipRect = value; Reset(); }
        }
        public static cTransform Transform
        {
            get { return fTransform; }
            set { fTransform = value; Reset(); }
        }
        public static SpriteBlendMode BlendMode
        {
            get { return fBlendMode; }
            set { fBlendMode = value; Reset(); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs before the game creates its graphics device, because the back buffer size, the
        /// full-screen flag and the PreparingDeviceSettings handler are applied when the device is
        /// created. The buffer size is only stored here and is used by Load.
        /// </summary>
        public static void Setup(int ScreenWidth, int ScreenHeight, bool FullScreen, int SecondaryRenderTargetBufferSize)
        {
            fGraphics = new GraphicsDeviceManager(Core.TheGame);
            fGraphics.PreferredBackBufferWidth = ScreenWidth;
            fGraphics.PreferredBackBufferHeight = ScreenHeight;
            fGraphics.IsFullScreen = FullScreen;
            // Render target switches must not discard what was already drawn on the back buffer
            fGraphics.PreparingDeviceSettings += (Sender, Args) =>
                Args.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
            fSecondaryRenderTargetBufferSize = SecondaryRenderTargetBufferSize;
        }
        /// <summary>
        /// Needs the device, so it runs after Setup once the device exists. The second render
        /// target is the back buffer grown by SecondaryRenderTargetBufferSize on every side: an
        /// 800x600 back buffer with a buffer of 16 gives 832x632.
        /// </summary>
        public static void Load()
        {
            PresentationParameters Parameters = Device.PresentationParameters;
            fBackBufferRect = new Rectangle(0, 0, Parameters.BackBufferWidth, Parameters.BackBufferHeight);
            fClipRect = fBackBufferRect;
            fSpriteBatch = new SpriteBatch(Device);
            // DrawSolidRectangle stretches and tints this white pixel into any rectangle.
            fWhitePixelTexture = new Texture2D(Device, 1, 1);
            fWhitePixelTexture.SetData(new[] { Color.White });
            fSecondRenderTarget = new RenderTarget2D(Device,
                Parameters.BackBufferWidth + fSecondaryRenderTargetBufferSize * 2,
                Parameters.BackBufferHeight + fSecondaryRenderTargetBufferSize * 2,
                false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        }

        public static void Clear(Color Color)
        {
            Device.Clear(Color);
        }

        public static void BeginDrawing()
        {
            // Starts the batch with no effect and with the view matrix built from the current
            // Transform.
            Begin(null, ViewMatrix());
        }
        public static void EndDrawing()
        {
            if (fDrawing)
                fSpriteBatch.End();
            fDrawing = false;
        }
        // Flushes what was drawn so far, keeping the current state
        public static void Reset()
        {
            if (!fDrawing)
                return;
            EndDrawing();
            BeginDrawing();
        }

        // Maps the current view space to the screen: (Point - Origin) * Scale
        private static Matrix ViewMatrix()
        {
            // XNA multiplies row vectors left to right, so a point is translated first, then
            // rotated by Rotation degrees, then scaled. Origin (100,50), Scale (2,2) and no
            // rotation send (110,60) to (20,20).
            return Matrix.CreateTranslation(-fTransform.Origin.X, -fTransform.Origin.Y, 0) *
                Matrix.CreateRotationZ(MathHelper.ToRadians(fTransform.Rotation)) *
                Matrix.CreateScale(fTransform.Scale.X, fTransform.Scale.Y, 1);
        }
        private static void Begin(Effect CustomEffect, Matrix View)
        {
            // The clip rectangle applies to the back buffer only
            bool Clip = Device.GetRenderTargets().Length == 0;
            if (Clip)
                Device.ScissorRectangle = fClipRect;
            // Deferred sorting keeps draws in call order. AlphaBlend maps to NonPremultiplied, and
            // None maps to Opaque, which ignores alpha.
            fSpriteBatch.Begin(SpriteSortMode.Deferred,
                fBlendMode == SpriteBlendMode.Additive ? AdditiveBlend :
                fBlendMode == SpriteBlendMode.None ? BlendState.Opaque : BlendState.NonPremultiplied,
                SamplerState.LinearClamp, DepthStencilState.None,
                Clip ? ClippedRasterizer : RasterizerState.CullNone, CustomEffect, View);
            fDrawing = true;
        }

        /// <summary>
        /// When LocalLocation is null, the quad's top-left goes to T.Origin. Otherwise the quad
        /// goes to the object location, and the SpriteBatch origin is the negated offset, or the
        /// source size plus the offset when flipped. A 32-wide source with a T.Origin.X of -8 gives
        /// an origin of 8, or 24 when HorzFlip is set.
        /// </summary>
        public static void DrawQuad(cTransform T, bool HorzFlip, bool VertFlip, Color Tint, Texture2D Texture, Rectangle SourceRect, Effect CustomEffect)
        {
            // With an object location, T.Origin is the offset of the texture from the object's location, mirrored with the texture
            Vector2 Position = T.Origin, Origin = Vector2.Zero;
            if (LocalLocation.HasValue)
            {
                Position = LocalLocation.Value;
                Origin = new Vector2(HorzFlip ? SourceRect.Width + T.Origin.X : -T.Origin.X,
                    VertFlip ? SourceRect.Height + T.Origin.Y : -T.Origin.Y);
            }

            // The batch is ended and restarted with the effect so the effect applies to this quad
            // alone. Reset afterwards restarts the batch without it, using the current Transform's
            // view matrix.
            if (CustomEffect != null)
            {
                EndDrawing();
                Begin(CustomEffect, ViewMatrix());
            }
            // T.Rotation is in degrees and is converted here; T.Scale scales about Origin.
            fSpriteBatch.Draw(Texture, Position, SourceRect, Tint, MathHelper.ToRadians(T.Rotation), Origin, T.Scale,
                (HorzFlip ? SpriteEffects.FlipHorizontally : SpriteEffects.None) |
                (VertFlip ? SpriteEffects.FlipVertically : SpriteEffects.None), 0);
            if (CustomEffect != null)
                Reset();
        }
        /// <summary>
        /// The overloads fill in white for no tint and null for no effect.
        /// </summary>
        public static void DrawQuad(cTransform T, bool HorzFlip, bool VertFlip, Texture2D Texture, Rectangle SourceRect, Effect CustomEffect)
        {
            DrawQuad(T, HorzFlip, VertFlip, Color.White, Texture, SourceRect, CustomEffect);
        }
        public static void DrawQuad(cTransform T, bool HorzFlip, bool VertFlip, Color Tint, Texture2D Texture, Rectangle SourceRect)
        {
            DrawQuad(T, HorzFlip, VertFlip, Tint, Texture, SourceRect, null);
        }
        public static void DrawQuad(cTransform T, bool HorzFlip, bool VertFlip, Texture2D Texture, Rectangle SourceRect)
        {
            DrawQuad(T, HorzFlip, VertFlip, Color.White, Texture, SourceRect, null);
        }

        /// <summary>
        /// The alignment picks the origin from the measured size, so Location marks that point of
        /// the text. A text measuring 120 by 20 with Center and Middle gets origin (60,10) and is
        /// centred on Location. Any other alignment than the first two takes the full width or
        /// height, and Scale is applied about that origin.
        /// </summary>
        public static void DrawText(string Text, SpriteFont Font, Vector2 Location, Color Color, eHorzTextAlign HAlign, eVertTextAlign VAlign, Vector2 Scale)
        {
            Vector2 Size = Font.MeasureString(Text);
            Vector2 Origin = new Vector2(HAlign == eHorzTextAlign.Left ? 0 : HAlign == eHorzTextAlign.Center ? Size.X / 2 : Size.X,
                VAlign == eVertTextAlign.Top ? 0 : VAlign == eVertTextAlign.Middle ? Size.Y / 2 : Size.Y);
            fSpriteBatch.DrawString(Font, Text, Location, Color, 0, Origin, Scale, SpriteEffects.None, 0);
        }
        public static void DrawSolidRectangle(int X, int Y, int W, int H, Color Color)
        {
            // Stretches the white pixel over the rectangle, tinted by Color.
            fSpriteBatch.Draw(fWhitePixelTexture, new Rectangle(X, Y, W, H), Color);
        }

        // Draws the second render target over the current target, offset by the buffer around its edges, through the effect
        public static void MergeSecondRenderTarget(Effect CustomEffect)
        {
            // The batch restarts with the identity matrix so the current Transform does not move
            // the merge. Drawing at minus the buffer size puts the target's margin off screen:
            // with a buffer of 16, the target's pixel (16,16) lands on (0,0).
            EndDrawing();
            Begin(CustomEffect, Matrix.Identity);
            fSpriteBatch.Draw(fSecondRenderTarget, new Vector2(-fSecondaryRenderTargetBufferSize, -fSecondaryRenderTargetBufferSize), Color.White);
            // Returns to the view matrix with no effect for later draws.
            Reset();
        }

        #endregion
    }
}
