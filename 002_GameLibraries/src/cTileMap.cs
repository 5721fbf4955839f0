/*
 * Holds a grid of tile-set references for one layer and draws its visible part. Width and Height
 * are the grid's first and second dimensions, so Map is indexed [column, row]. Draw turns the view
 * bounds into a tile range, clamps it unless the layer repeats and holds no objects, wraps the
 * indices, and draws one atlas quad for each non-empty cell. With a CustomEffect, tiles go into
 * Display.SecondRenderTarget with a margin; the previous target is then restored and the result is
 * merged through the effect. Optional callbacks run before and after the drawing and receive
 * CustomData.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public class cTileMap
    {
        #region Fields

        public cLayer Layer;
        /// <summary>
        /// Indexed [x, y]; a TileID of UInt16.MaxValue is an empty cell.
        /// </summary>
        public cTileMapTile[,] Map;
        public cTileSet TileSet;

        public Effect CustomEffect;
        public object CustomData;
        /// <summary>
        /// When false, the shader path still renders into the second target but does not merge it.
        /// </summary>
        public bool RenderToBackBuffer = true;
        public dOnDrawBefore OnDrawBefore;
        public dOnDrawAfter OnDrawAfter;

        #endregion
        #region Properties

        public int Width
        {
            get { return Map.GetLength(0); }
        }
        public int Height
        {
            get { return Map.GetLength(1); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns Blank for coordinates outside the map instead of throwing, unlike
        /// cLayer.GetTile, which clamps to the edge.
        /// </summary>
        public cTileMapTile GetTile(int TileX, int TileY)
        {
            if (TileX < 0 || TileX >= Width ||
                TileY < 0 || TileY >= Height)
                return cTileMapTile.Blank;

            return Map[TileX, TileY];
        }
        public void Draw(ref Rect2D ViewBounds)
        {
            // When we don't need a shader, we draw straight to the back buffer
            RenderTarget2D BackBuffer = null;

            // ViewBounds is the area of the layer expressed in layer space
            Rect2D Bounds = ViewBounds;


            // Saved so it can be put back after the shader path shifts Display.Transform.
            cTransform Transform = Display.Transform;

            if (OnDrawBefore != null)
                OnDrawBefore(cTransform.Default, CustomData);
            
            // Is we have a shader, then we have to draw to another texture
            if (CustomEffect != null)
            {
                Display.EndDrawing();

                // Remembers the first bound render target, or null for the back buffer, so it can
                // be restored after the tile pass.
                BackBuffer = Display.Device.GetRenderTargets().Length > 0 ? Display.Device.GetRenderTargets()[0].RenderTarget as RenderTarget2D : null;
                Display.Device.SetRenderTarget(Display.SecondRenderTarget);
                // The bounds then grow by SecondaryRenderTargetBufferSize on every side: a size of
                // 32 turns (0, 0, 640, 480) into (-32, -32, 704, 544).
                Display.Device.Clear(Color.Transparent);
                
                // Expand our viewing area by an amount around the edges so our effects don't cut off
                Bounds = new Rect2D(Bounds.X - Display.SecondaryRenderTargetBufferSize,
                    Bounds.Y - Display.SecondaryRenderTargetBufferSize,
                    Bounds.W + Display.SecondaryRenderTargetBufferSize * 2,
                    Bounds.H + Display.SecondaryRenderTargetBufferSize * 2);

                Display.BeginDrawing();
                Display.Transform = Display.Transform.Move(
                    -Display.SecondaryRenderTargetBufferSize,
                    -Display.SecondaryRenderTargetBufferSize);
            }

            // Integer division truncates toward zero, so 1 is subtracted for negative positions:
            // with 16-pixel tiles, X -5 gives 0 - 1 = -1.
            int ViewTileLeft = (int)Bounds.X / TileSet.TileWidth - (Bounds.X < 0 ? 1 : 0);
            int ViewTileTop = (int)Bounds.Y / TileSet.TileHeight - (Bounds.Y < 0 ? 1 : 0);
            int ViewTileRight = (int)(Bounds.X + Bounds.W) / TileSet.TileWidth - (Bounds.X + Bounds.W < 0 ? 1 : 0);
            int ViewTileBottom = (int)(Bounds.Y + Bounds.H) / TileSet.TileHeight - (Bounds.Y + Bounds.H < 0 ? 1 : 0);

            cTransform DrawingTransform = cTransform.Default;

            // If we're not going to smear objects, just don't draw what's off-screen
            if (Layer.ObjectsAllowed() || !Layer.RepeatX)
            {
                if (ViewTileLeft < 0)
                    ViewTileLeft = 0;
                if (ViewTileRight >= Width)
                    ViewTileRight = Width - 1;
            }
            if (Layer.ObjectsAllowed() || !Layer.RepeatY)
            {
                if (ViewTileTop < 0)
                    ViewTileTop = 0;
                if (ViewTileBottom >= Height)
                    ViewTileBottom = Height - 1;
            }

            
            int CurY = ViewTileTop;
            int PixelY = ViewTileTop * TileSet.TileHeight;
            while (CurY <= ViewTileBottom)
            {
                int CurX = ViewTileLeft;
                int PixelX = ViewTileLeft * TileSet.TileWidth;

                while (CurX <= ViewTileRight)
                {
                    // Make sure we wrap properly at negative values
                    int ModX = CurX < 0 ? ((((CurX + 1) % Width) - 1) + Width) : CurX % Width;
                    // Wraps negative indices into the map range: with Width 10, CurX -1 gives (0 -
                    // 1) + 10 = 9, and CurX -10 gives (-9 - 1) + 10 = 0.
                    int ModY = CurY < 0 ? ((((CurY + 1) % Height) - 1) + Height) : CurY % Height;

                    if (Map[ModX, ModY].TileID != UInt16.MaxValue)
                    {
                        cTile Item = TileSet.TileList[Map[ModX, ModY].TileID];
                        bool HorzFlip = Map[ModX, ModY].HorzFlip;
                        bool VertFlip = Map[ModX, ModY].VertFlip;

                        // Only Origin changes per tile. It uses the unwrapped pixel position, so
                        // repeated copies appear side by side.
                        DrawingTransform.Origin = new Vector2(PixelX, PixelY);

                        // The source is one tile-sized rectangle at the entry's atlas origin, and
                        // the flips come from the map cell.
                        Display.DrawQuad(DrawingTransform,
                            HorzFlip, VertFlip,
                            TileSet.Atlas, new Rectangle(Item.X, Item.Y,
                                TileSet.TileWidth, TileSet.TileHeight),
                            null);
                    }

                    CurX++;
                    PixelX += TileSet.TileWidth;
                }

                CurY++;
                PixelY += TileSet.TileHeight;
            }

            if (CustomEffect != null)
            {
                Display.EndDrawing();
                // Restores the remembered target. If the effect declares LayerUVOffset, it then
                // receives the expanded bounds as fractions of the layer size.
                Display.Device.SetRenderTarget(BackBuffer);
                
                // Send information about what we are drawing to the shader
                if (CustomEffect.Parameters["LayerUVOffset"] != null)
                    CustomEffect.Parameters["LayerUVOffset"].SetValue(
                        new Vector4(Bounds.X / Layer.Size.X, Bounds.Y / Layer.Size.Y,
                        Bounds.W / Layer.Size.X, Bounds.H / Layer.Size.Y));

                Display.BeginDrawing();
                // Puts back the transform saved before the margin shift.
                Display.Transform = Transform;

                // Actually draw what we processed with the shader

                if (RenderToBackBuffer)
                    Display.MergeSecondRenderTarget(CustomEffect);
            }

            if (OnDrawAfter != null)
                OnDrawAfter(cTransform.Default, CustomData);
        }

        #endregion
    }
    public struct cTileMapTile
    {
        #region Fields

        public UInt16 TileID;
        public bool HorzFlip, VertFlip;

        #endregion
        #region Methods

        /// <summary>
        /// A new cell starts unflipped.
        /// </summary>
        public cTileMapTile(UInt16 TileID)
        {
            this.TileID = TileID;
            HorzFlip = false;
            VertFlip = false;
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// Empty cell marker: TileID UInt16.MaxValue is skipped by the draw loop and by the
        /// solidity checks.
        /// </summary>
        public static cTileMapTile Blank = new cTileMapTile(UInt16.MaxValue);

        #endregion
    }
}
