/*
 * A map layer that can hold a tile map and can permit game objects; it draws both through a camera
 * and answers tile and solidity queries in layer-space pixels. Draw takes this layer's transform
 * and visible bounds from the camera by ItemIndex, then interleaves object passes from
 * Core.GameObjects with the tile map. Query methods turn pixel coordinates into tile indices by
 * integer division by the tile set's tile size. They then clamp or reject indices outside the map
 * and read each cell's solidity from the tile set through its TileID. A TileID of UInt16.MaxValue
 * marks an empty cell and is never treated as solid.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Quail2D
{
    public class cLayer : SimpleItem
    {
        #region Fields

        /// <summary>
        /// Set by Attach; null when the parent is not a cLayers, because of the as cast.
        /// </summary>
        public cLayers LayerCollection;
        public Point Size;
        public cTileMap TileMap;
        public Vector2 LayerPosition = Vector2.Zero;
        public Vector2 LayerScrollRate = Vector2.One;
        /// <summary>
        /// Read by cTileMap.Draw: when true and objects are not allowed, tiles beyond the map edges
        /// are drawn wrapped instead of being clipped.
        /// </summary>
        public bool RepeatX = true, RepeatY = true;
        public bool Visible = true;
        /// <summary>
        /// Only AllowObjectsOnLayer sets this, and nothing here clears it, so the switch is
        /// one-way.
        /// </summary>
        bool AllowObjects;
        public bool DrawObjectsBeforeTileMap;

        #endregion

        #region Methods

        public void AllowObjectsOnLayer()
        {
            if (AllowObjects)
                return;

            AllowObjects = true;
        }

        public bool ObjectsAllowed()
        {
            return AllowObjects;
        }

        // SimpleItem Members

        public override void Attach(object Parent)
        {
            LayerCollection = Parent as cLayers;
        }
        public override void Update()
        {
            base.Update();
        }

        // Layer-specific methods

        public void Draw(cCamera Camera)
        {
            // Both camera arrays are indexed by this layer's ItemIndex, so they need an entry at
            // that index.
            Display.Transform = Camera.LayerTransform[ItemIndex];
            DrawBefore(Display.Transform);

            // Object order: with DrawObjectsBeforeTileMap, a single Draw pass runs before the
            // tiles; otherwise DrawBeforeTiles runs before the tiles and DrawAfterTiles runs after
            // them. Display.LocalLocation is reset to null after each object pass.
            if (AllowObjects)
                if (DrawObjectsBeforeTileMap)
                {
                    Core.GameObjects.Draw(this, ref Camera.LayerSpaceBounds[ItemIndex]);
                    Display.LocalLocation = null;
                }
                else
                {
                    Core.GameObjects.DrawBeforeTiles(this, ref Camera.LayerSpaceBounds[ItemIndex]);
                    Display.LocalLocation = null;
                }

            if (TileMap != null)
                TileMap.Draw(ref Camera.LayerSpaceBounds[ItemIndex]);

            if (AllowObjects && !DrawObjectsBeforeTileMap)
                {
                    Core.GameObjects.DrawAfterTiles(this, ref Camera.LayerSpaceBounds[ItemIndex]);
                    Display.LocalLocation = null;
                }
            
            // Uses the same transform set at the start, after all object and tile drawing.
            DrawAfter(Display.Transform);
        }
        /// <summary>
        /// Clamps to the map's rows. For example, with 16-pixel tiles and 10 rows: Y 40 gives 2, Y
        /// -20 gives -1 and is clamped to 0, and Y 500 gives 31 and is clamped to 9. Division
        /// truncates toward zero, so Y -5 also gives 0.
        /// </summary>
        public int WhatTileRow(int LayerLocationY)
        {
            int TileCoord = LayerLocationY / TileMap.TileSet.TileHeight;
            if (TileCoord < 0)
                return 0;
            if (TileCoord >= TileMap.Height)
                return (TileMap.Height - 1);
            else
                return TileCoord;
        }
        /// <summary>
        /// The cast truncates toward zero before the integer overload clamps.
        /// </summary>
        public int WhatTileRow(float LayerLocationY)
        {
            return WhatTileRow((int)LayerLocationY);
        }
        /// <summary>
        /// Same clamping as WhatTileRow, against TileWidth and the map's Width.
        /// </summary>
        public int WhatTileColumn(int LayerLocationX)
        {
            int TileCoord = LayerLocationX / TileMap.TileSet.TileWidth;
            if (TileCoord < 0)
                return 0;
            if (TileCoord >= TileMap.Width)
                return (TileMap.Width - 1);
            else
                return TileCoord;
        }
        public int WhatTileColumn(float LayerLocationX)
        {
            return WhatTileColumn((int)LayerLocationX);
        }
        /// <summary>
        /// Both indices are clamped, so any coordinate returns an edge cell instead of throwing;
        /// the cell may be empty (TileID UInt16.MaxValue).
        /// </summary>
        public cTileMapTile GetTile(int LayerLocationX, int LayerLocationY)
        {
            return TileMap.Map[WhatTileColumn(LayerLocationX), WhatTileRow(LayerLocationY)];
        }
        public cTileMapTile GetTile(float LayerLocationX, float LayerLocationY)
        {
            return TileMap.Map[WhatTileColumn(LayerLocationX), WhatTileRow(LayerLocationY)];
        }

        // TileMap-specific methods
        public bool IsTileSolid(int LayerLocationX, int LayerLocationY, bool FromAbove)
        {
            int TileX = LayerLocationX / TileMap.TileSet.TileWidth;
            int TileY = LayerLocationY / TileMap.TileSet.TileHeight;

            if (TileX < 0 |
                TileX >= TileMap.Width |
                TileY < 0 |
                TileY >= TileMap.Height)
                return true;

            if (TileMap.Map[TileX, TileY].TileID != UInt16.MaxValue)
            {
                eTileSolidity Solidity =
                    TileMap.TileSet.TileList[TileMap.Map[TileX, TileY].TileID].Solidity;

                // A OneWayTop tile blocks only when FromAbove is set and Y lies in the tile's top
                // two pixel rows: with 16-pixel tiles in row 3 (top at 48), Y 48 and 49 block and
                // Y 50 does not.
                if (Solidity == eTileSolidity.Solid |
                    (FromAbove & Solidity == eTileSolidity.OneWayTop &
                     LayerLocationY <= TileY * TileMap.TileSet.TileHeight + 1))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike IsTileSolid, a row above or below the map is not solid. The column span is
        /// clamped to the map, and an empty span returns false.
        /// </summary>
        public bool IsTileRowSolid(float LayerLocationY, float LayerLocationX1, float LayerLocationX2, bool FromAbove)
        {
            int TileY = (int)LayerLocationY / TileMap.TileSet.TileHeight;
            int TileX1 = (int)LayerLocationX1 / TileMap.TileSet.TileWidth;
            int TileX2 = (int)LayerLocationX2 / TileMap.TileSet.TileWidth;

            if (TileY < 0 || TileY >= TileMap.Height)
                return false;

            if (TileX1 < 0)
                TileX1 = 0;
            if (TileX2 >= TileMap.Width)
                TileX2 = TileMap.Width - 1;

            for (int i = TileX1; i <= TileX2; i++)
                if (TileMap.Map[i, TileY].TileID != UInt16.MaxValue)
                {
                    eTileSolidity Solidity =
                        TileMap.TileSet.TileList[TileMap.Map[i, TileY].TileID].Solidity;

                    // Same OneWayTop rule as IsTileSolid, tested against the row's own top edge.
                    if (Solidity == eTileSolidity.Solid |
                        (FromAbove & Solidity == eTileSolidity.OneWayTop &
                         LayerLocationY <= TileY * TileMap.TileSet.TileHeight + 1))
                        return true;
                }

            return false;
        }

        /// <summary>
        /// Treats any solidity other than None as blocking, including OneWayTop, whatever the
        /// direction.
        /// </summary>
        public bool IsTileRowSolidAtAll(float LayerLocationY, float LayerLocationX1, float LayerLocationX2)
        {
            int TileY = (int)LayerLocationY / TileMap.TileSet.TileHeight;
            int TileX1 = (int)LayerLocationX1 / TileMap.TileSet.TileWidth;
            int TileX2 = (int)LayerLocationX2 / TileMap.TileSet.TileWidth;

            if (TileY < 0 || TileY >= TileMap.Height)
                return false;

            if (TileX1 < 0)
                TileX1 = 0;
            if (TileX2 >= TileMap.Width)
                TileX2 = TileMap.Width - 1;

            for (int i = TileX1; i <= TileX2; i++)
                if (TileMap.Map[i, TileY].TileID != UInt16.MaxValue)
                {
                    eTileSolidity Solidity =
                        TileMap.TileSet.TileList[TileMap.Map[i, TileY].TileID].Solidity;

                    if (Solidity != eTileSolidity.None)
                        return true;
                }

            return false;
        }

        /// <summary>
        /// Only fully Solid tiles count here; OneWayTop is ignored, so sideways checks pass through
        /// one-way platforms.
        /// </summary>
        public bool IsTileColumnSolid(float LayerLocationX, float LayerLocationY1, float LayerLocationY2)
        {
            int TileX = (int)LayerLocationX / TileMap.TileSet.TileWidth;
            int TileY1 = (int)LayerLocationY1 / TileMap.TileSet.TileHeight;
            int TileY2 = (int)LayerLocationY2 / TileMap.TileSet.TileHeight;

            if (TileX < 0 || TileX >= TileMap.Width)
                return false;

            if (TileY1 < 0)
                TileY1 = 0;
            if (TileY2 >= TileMap.Height)
                TileY2 = TileMap.Height - 1;

            for (int i = TileY1; i <= TileY2; i++)
                if (TileMap.Map[TileX, i].TileID != UInt16.MaxValue)
                {
                    eTileSolidity Solidity =
                        TileMap.TileSet.TileList[TileMap.Map[TileX, i].TileID].Solidity;

                    if (Solidity == eTileSolidity.Solid)
                        return true;
                }

            return false;
        }

        /// <summary>
        /// All four tile bounds are clamped, so the parts of the rectangle outside the map are
        /// ignored and do not count as solid.
        /// </summary>
        public bool AreOverlappedTilesSolid(float LayerLocationX1, float LayerLocationY1,
            float LayerLocationX2, float LayerLocationY2, bool FromAbove)
        {
            int LocX1 = (int)LayerLocationX1 / TileMap.TileSet.TileWidth;
            int LocX2 = (int)LayerLocationX2 / TileMap.TileSet.TileWidth;
            int LocY1 = (int)LayerLocationY1 / TileMap.TileSet.TileHeight;
            int LocY2 = (int)LayerLocationY2 / TileMap.TileSet.TileHeight;

            if (LocX1 < 0) LocX1 = 0;
            if (LocX2 >= TileMap.Width) LocX2 = TileMap.Width - 1;
            if (LocY1 < 0) LocY1 = 0;
            if (LocY2 >= TileMap.Height) LocY2 = TileMap.Height - 1;

            for (int ToY = LocY1; ToY <= LocY2; ToY++)
                for (int ToX = LocX1; ToX <= LocX2; ToX++)
                    if (TileMap.Map[ToX, ToY].TileID != UInt16.MaxValue)
                    {
                        eTileSolidity Solidity =
                            TileMap.TileSet.TileList[TileMap.Map[ToX, ToY].TileID].Solidity;

                        // Here OneWayTop needs the rectangle's top edge at or above the tile's top
                        // pixel row, with no +1 margin: with 16-pixel tiles in row 3, Y1 48 blocks
                        // and 49 does not.
                        if (Solidity == eTileSolidity.Solid |
                            (FromAbove && Solidity == eTileSolidity.OneWayTop &&
                            (LayerLocationY1 <= ToY * TileMap.TileSet.TileHeight)))
                            return true;
                    }

            return false;
        }
        /// <summary>
        /// With FromAbove false, only Solid tiles are reported.
        /// </summary>
        public bool AreOverlappedTilesSolid(float LayerLocationX1, float LayerLocationY1,
            float LayerLocationX2, float LayerLocationY2)
        {
            return AreOverlappedTilesSolid(LayerLocationX1, LayerLocationY1, LayerLocationX2, LayerLocationY2, false);
        }

        #endregion
    }
}
