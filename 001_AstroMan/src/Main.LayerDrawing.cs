/*
 * Draw callbacks for map layers, each taking the layer's transform and item, plus a routine that
 * scatters debris doodads onto the primary layer. Most callbacks push the shared static map and
 * the elapsed draw time into an effect. They then switch Display.Transform to the default
 * screen-space transform to draw full-screen quads, and put the caller's transform back before
 * returning. The "Before" methods only refresh effect parameters. The night-darkness pass renders
 * light shapes additively into the second render target cleared to black, then lays that target
 * over the scene with an opacity that fades in and out.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Quail2D;
using EasyStorage;

namespace AstroMan
{
    partial class Main
    {
        /// <summary>
        /// Places Pieces doodads. Each one gets a random X offset from Location.X in the
        /// RangeX1..RangeX2 range, then moves vertically until it rests on solid ground of
        /// PrimaryLayer.
        /// </summary>
        private void PlaceDebris(int Pieces, Vector2 Location, int RangeX1, int RangeX2)
        {
            // The doodad collection is looked up by type so existing doodads can be checked for
            // spacing.
            cGameObjectCollection<Doodad> DoodadCollection = Core.GameObjects.GameObjectCollections[typeof(Doodad)] as cGameObjectCollection<Doodad>;
            for (int i = 0; i < Pieces; i++)
            {
                //Find a spot with no debris pieces within 20 pixels
                float PieceX = 0;
                // Starts one pixel above Location.Y, so a location resting exactly on a tile row
                // tests the row above it.
                float PieceY = Location.Y - 1;
                bool Success = false;
                // Redraws X until no doodad on PrimaryLayer lies within 20 pixels horizontally.
                // The loop has no retry limit, so the range must leave room for every piece.
                while (!Success)
                {
                    PieceX = Location.X + Core.RandomNumberGenerator.Next(RangeX1, RangeX2);
                    Success = true;
                    for (int o = 0; o < DoodadCollection.NumberOfObjects; o++)
                    {
                        Doodad d = DoodadCollection.GameObjectsList[o];
                        if (d.Layer == PrimaryLayer && Math.Abs(d.Location.X - PieceX) < 20)
                        {
                            Success = false;
                            break;
                        }
                    }
                }
                bool Moved = false;
                // If the start point is inside solid tiles, climbs one tile height at a time until
                // the row is clear or Y reaches 0. With TileHeight 32 and start Y 99, the tested
                // heights are 99, 67, 35 and so on.
                while (PrimaryLayer.IsTileRowSolidAtAll(PieceY, PieceX, PieceX) && PieceY > 0)
                {
                    PieceY -= PrimaryLayer.TileMap.TileSet.TileHeight;
                    Moved = true;
                }
                // Only when no climb happened does the piece fall, one tile at a time, while the
                // row below is empty and Y is still inside the layer height.
                if (!Moved)
                {
                    while (!PrimaryLayer.IsTileRowSolidAtAll(PieceY + PrimaryLayer.TileMap.TileSet.TileHeight, PieceX, PieceX) && PieceY < PrimaryLayer.Size.Y)
                    {
                        PieceY += PrimaryLayer.TileMap.TileSet.TileHeight;
                    }
                }
                Doodad d2 = new Doodad();
                // The frame index is 27 plus a random offset below 6, picking from six consecutive
                // frames on the sheet.
                d2.Sprite.Init(PlayerStatsSheet, 0, 0, 27 + Core.RandomNumberGenerator.Next(6));
                // Raised 5 pixels above the found row.
                d2.Location = new Vector2(PieceX, PieceY - 5);
                Core.GameObjects.AddGameObject(ref d2, PrimaryLayer);
            }
        }
        /// <summary>
        /// Draws four quads in order: the atmosphere, the additive nebula, the star field and the
        /// title. The title's alpha comes from MainMenuOpacity, and the title is placed at 342,72.
        /// </summary>
        protected void DrawTitleBackground(cTransform Transform, object Item)
        {
            TitleScreenAtmosphereEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            // The atmosphere's time runs at twice the real rate; the star field effect below uses
            // real time.
            TitleScreenAtmosphereEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds * 2);
            TitleScreenStarFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            TitleScreenStarFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // The same star-field effect serves both the nebula and the star field. Strength is
            // 1.5 for the nebula draw and is raised to 2.5 before the star-field draw.
            TitleScreenStarFieldEffect.Parameters["Strength"].SetValue(1.5f);
            Display.Transform = cTransform.Default;
            Display.DrawQuad(cTransform.Default, false, false, TitleScreenAtmosphere, new Rectangle(0, 0, TitleScreenAtmosphere.Width, TitleScreenAtmosphere.Height), TitleScreenAtmosphereEffect);
            Display.BlendMode = SpriteBlendMode.Additive;
            Display.DrawQuad(cTransform.Default, false, false, TitleScreenNebula, new Rectangle(0, 0, TitleScreenNebula.Width, TitleScreenNebula.Height), TitleScreenStarFieldEffect);
            Display.Reset();
            TitleScreenStarFieldEffect.Parameters["Strength"].SetValue(2.5f);
            Display.DrawQuad(cTransform.Default, false, false, TitleScreenStarField, new Rectangle(0, 0, TitleScreenStarField.Width, TitleScreenStarField.Height), TitleScreenStarFieldEffect);
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.DrawQuad(cTransform.Default.Move(342, 72), false, false, new Color(1,1,1,MainMenuOpacity), TitleScreenTitle, new Rectangle(0, 0, TitleScreenTitle.Width, TitleScreenTitle.Height), null);
            // Restores the layer transform so later drawing on this layer is placed in layer space
            // again.
            Display.Transform = Transform;
        }
        protected void DrawTitleForeground(cTransform Transform, object Item)
        {
            Display.Transform = cTransform.Default;
            // The planet is drawn in screen space, 201 pixels down from the top.
            Display.DrawQuad(cTransform.Default.Move(0, 201), false, false, TitleScreenPlanet, new Rectangle(0, 0, TitleScreenPlanet.Width, TitleScreenPlanet.Height), null);
            Display.Transform = Transform;
        }
        protected void DrawMapStarField(cTransform Transform, object Item)
        {
            MapStarFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            MapStarFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // Camera position divided by the texture size gives a texture-space offset, halved for
            // a slower parallax. Camera X 512 over a width of 1024 gives 0.5, halved to 0.25.
            MapStarFieldEffect.Parameters["Offset"].SetValue(new Vector2(MainCamera.CameraPosition.X / MapStarField.Width, MainCamera.CameraPosition.Y / MapStarField.Height) * 0.5f);
            MapNebulaEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            MapNebulaEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            MapNebulaEffect.Parameters["Offset"].SetValue(new Vector2(MainCamera.CameraPosition.X / MapNebula.Width, MainCamera.CameraPosition.Y / MapNebula.Height) * 0.5f);
            MapGravityFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            MapGravityFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // Unlike the two above, this offset stays in pixels: it is the camera position
            // relative to the layer centre.
            MapGravityFieldEffect.Parameters["Offset"].SetValue(new Vector2(MainCamera.CameraPosition.X - PrimaryLayer.Size.X / 2, MainCamera.CameraPosition.Y - PrimaryLayer.Size.Y / 2));
            Display.Transform = cTransform.Default;
            // The source rectangle is sized to the screen rather than to the texture, so the quad
            // covers exactly the screen area.
            Display.DrawQuad(cTransform.Default, false, false, MapStarField, new Rectangle(0, 0, MainCamera.ScreenRect.Width, MainCamera.ScreenRect.Height), MapStarFieldEffect);
            Display.BlendMode = SpriteBlendMode.Additive;
            Display.DrawQuad(cTransform.Default, false, false, MapNebula, new Rectangle(0, 0, MainCamera.ScreenRect.Width, MainCamera.ScreenRect.Height), MapNebulaEffect);
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.Transform = Transform;
        }
        /// <summary>
        /// Stretches the 1x1 white pixel over the screen and lets MapGravityFieldEffect produce the
        /// image. Its Offset and Time are only refreshed in DrawMapStarField, which must run
        /// earlier in the frame for them to be current.
        /// </summary>
        protected void DrawMapGravityField(cTransform Transform, object Item)
        {
            Display.Transform = cTransform.Default;
            Display.DrawQuad(cTransform.Default.Resize(MainCamera.ScreenRect.Width, MainCamera.ScreenRect.Height), false, false, Display.WhitePixelTexture, new Rectangle(0, 0, 1, 1), MapGravityFieldEffect);
            Display.Transform = Transform;
        }
        /// <summary>
        /// Draws the normal map star field first, then overlays the end-boss gravity field, using
        /// the same centre-relative pixel offset as the map gravity field.
        /// </summary>
        protected void DrawEndBossStarField(cTransform Transform, object Item)
        {
            DrawMapStarField(Transform, Item);
            EndBossGravityFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            EndBossGravityFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            EndBossGravityFieldEffect.Parameters["Offset"].SetValue(new Vector2(MainCamera.CameraPosition.X - PrimaryLayer.Size.X / 2, MainCamera.CameraPosition.Y - PrimaryLayer.Size.Y / 2));
            Display.Transform = cTransform.Default;
            Display.DrawQuad(cTransform.Default.Resize(MainCamera.ScreenRect.Width, MainCamera.ScreenRect.Height), false, false, Display.WhitePixelTexture, new Rectangle(0, 0, 1, 1), EndBossGravityFieldEffect);
            Display.Transform = Transform;
        }
        /// <summary>
        /// Only refreshes MoonAtmosphereEffect's parameters and draws nothing itself.
        /// </summary>
        protected void DrawMoonBeforeAtmosphere(cTransform Transform, object Item)
        {
            MoonAtmosphereEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            MoonAtmosphereEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
        }
        protected void DrawMoonStarField(cTransform Transform, object Item)
        {
            MoonStarFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            MoonStarFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // Maps the camera's fraction of the scrollable width onto the star field's spare
            // width. The field is drawn at double size, hence Width * 2. Example: layer 4000,
            // screen 1280, camera X 1360 gives a fraction of 0.5; a field width of 1024 gives 2048
            // - 1280 = 768, so the offset is 384. The layer must be wider than the screen or the
            // fraction divides by zero.
            Display.Transform = cTransform.Default.Move(MainCamera.CameraPosition.X / (PrimaryLayer.Size.X - MainCamera.ScreenRect.Width) * (MoonStarField.Width * 2 - MainCamera.ScreenRect.Width), Transform.Origin.Y);
            Display.DrawQuad(cTransform.Default.Resize(2,2), false, false, MoonStarField, new Rectangle(0, 0, MoonStarField.Width, MoonStarField.Height), MoonStarFieldEffect);
            // Leaves the blend mode at AlphaBlend for whatever this layer draws next.
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.Transform = Transform;
        }
        protected void DrawPurpleStarField(cTransform Transform, object Item)
        {
            PurpleStarFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            PurpleStarFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // Same parallax mapping as the moon star field, but the texture is drawn at its
            // natural size and at Y 0.
            Display.Transform = cTransform.Default.Move(MainCamera.CameraPosition.X / (PrimaryLayer.Size.X - MainCamera.ScreenRect.Width) * (PurpleStarField.Width - MainCamera.ScreenRect.Width), 0);
            Display.DrawQuad(cTransform.Default, false, false, PurpleStarField, new Rectangle(0, 0, PurpleStarField.Width, PurpleStarField.Height), PurpleStarFieldEffect);
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.Transform = Transform;
        }
        /// <summary>
        /// Draws light shape LightIndex for every object of one collection on layer 0, skipping
        /// lights outside LightViewBounds. It relies on DrawNightDarkness having set LightScale,
        /// LightViewBounds and LightRectScaleOffsetList first. It stores its per-light values in
        /// shared fields that the lamprey pass below also uses.
        /// </summary>
        protected void DrawLightSource<T>(cGameObjectCollection<T> GameObjectCollection, int LightIndex, Point Offset) where T : struct, IGameObject<T>
        {
            LightRect = LightRectList[LightIndex];
            // Centres the light rectangle on the object, then shifts it by Offset. A 100x80
            // rectangle with Offset 0,-38 gives -50,-78.
            LightRectOffset = new Point(-LightRect.Width / 2 + Offset.X, -LightRect.Height / 2 + Offset.Y);
            LightRectScaleOffset = LightRectScaleOffsetList[LightIndex];
            Vector2 ObjectLocation;
            {
                // Walks the objects backwards from the last one on layer 0 through each object's
                // previous index until the index goes negative. Value throws if the layer has no
                // entry.
                int i = GameObjectCollection.LastObjectOnLayer[0].Value;
                while (i >= 0)
                {
                    GameObjectCollection.GameObjectsList[i].Internal_GetLocation(out ObjectLocation);
                    // The culling rectangle includes the scale offset and the scaled size, so it
                    // matches the area actually drawn.
                    if (new Rect2D(ObjectLocation.X + LightRectOffset.X + LightRectScaleOffset.X, ObjectLocation.Y + LightRectOffset.Y + LightRectScaleOffset.Y, LightRect.Width * LightScale.X, LightRect.Height * LightScale.Y).WithinBounds(ref LightViewBounds))
                    {
                        // The unscaled position is passed in; DrawLightSourceRect adds the scale
                        // offset itself.
                        DrawLightSourceRect(new Vector2(ObjectLocation.X + LightRectOffset.X, ObjectLocation.Y + LightRectOffset.Y), LightIndex);
                    }
                    i = GameObjectCollection.GameObjectsList[i].Internal_GetPrevObjectIndex();
                }
            }
        }
        protected void DrawLightSourceRect(Vector2 Location, int LightIndex)
        {
            // Adding the scale offset moves the top-left corner back by half of the growth, so
            // scaling stays centred. A 100-wide light at scale 2 shifts by -50.
            Display.SpriteBatch.Draw(LightSourceTexture, new Vector2(Location.X + LightRectScaleOffsetList[LightIndex].X, Location.Y + LightRectScaleOffsetList[LightIndex].Y), LightRectList[LightIndex], Color.White, 0, Vector2.Zero, LightScale, SpriteEffects.None, 0);
        }
        /// <summary>
        /// Fades a darkness overlay in while tile ID 26 is visible and out otherwise. It then
        /// punches light shapes into that darkness and composites the result over the scene. Item
        /// must be a cLayer.
        /// </summary>
        protected void DrawNightDarkness(cTransform Transform, object Item)
        {
            bool Forest = false;
            // The tile scan uses the sibling layer indexed by the difficulty value, while the
            // camera bounds come from Item's own index.
            cLayer Layer = (Item as cLayer).LayerCollection.Items[(int)PlayerStats.GameDifficulty];
            cTileMapTile[,] Map = Layer.TileMap.Map;
            cTileSet TileSet = Layer.TileMap.TileSet;
            int Width = Layer.TileMap.Width;
            int Height = Layer.TileMap.Height;
            Rect2D Bounds = MainCamera.LayerSpaceBounds[(Item as cLayer).ItemIndex];
            // Integer division truncates toward zero, so one is subtracted for negative
            // coordinates. Bounds.X -10 with TileWidth 32 gives 0 - 1 = -1.
            int Left = (int)Bounds.X / TileSet.TileWidth - (Bounds.X < 0 ? 1 : 0);
            int Top = (int)Bounds.Y / TileSet.TileHeight - (Bounds.Y < 0 ? 1 : 0);
            int Right = (int)(Bounds.X + Bounds.W) / TileSet.TileWidth - (Bounds.X + Bounds.W < 0 ? 1 : 0);
            int Bottom = (int)(Bounds.Y + Bounds.H) / TileSet.TileHeight - (Bounds.Y + Bounds.H < 0 ? 1 : 0);

            // Clamps the tile range to the map, so the wrap formulas below only ever see in-range
            // indices.
            if (Left < 0) { Left = 0; }
            if (Right >= Width) { Right = Width - 1; }
            if (Top < 0) { Top = 0; }
            if (Bottom >= Height) { Bottom = Height - 1; }

            // The outer loop ends once Forest is set, and the inner break ends the current row, so
            // the scan stops at the first match.
            for (int v = Top; v <= Bottom && !Forest; v++)
            {
                for (int h = Left; h <= Right; h++)
                {
                    // Wraps negative indices to the far side of the map. For h = -1 and Width 10:
                    // (0 % 10) - 1 + 10 = 9.
                    int x = h < 0 ? (h + 1) % Width - 1 + Width : h % Width;
                    int y = v < 0 ? (v + 1) % Height - 1 + Height : v % Height;
                    if (Map[x, y].TileID == 26)
                    {
                        Forest = true;
                        break;
                    }
                }
            }

            // Moves the amount by Core.TimeElapsed up or down each call and clamps it between 0
            // and 1. On Easy the upper bound is 0.9, so a value of 0.95 is capped at 0.9.
            NightDarknessAmount = Math.Max(Math.Min(NightDarknessAmount + Core.TimeElapsed * (Forest ? 1 : -1), 1 - (PlayerStats.GameDifficulty == eGameDifficulty.Easy ? 0.1f : 0)), 0);
            // Once fully faded out, the render-target work below is skipped entirely.
            if (NightDarknessAmount == 0) { return; }

            // If no light texture exists yet, a 1x1 transparent texture is created in its place.
            if (LightSourceTexture == null)
            {
                LightSourceTexture = new Texture2D(Display.Device, 1, 1, false, SurfaceFormat.Color);
                LightSourceTexture.SetData(new Color[] { Color.Transparent });
            }

            // Remembers the first bound render target so it can be restored afterwards; null
            // stands for the back buffer.
            RenderTarget2D OldRenderTarget = Display.Device.GetRenderTargets().Length > 0 ? Display.Device.GetRenderTargets()[0].RenderTarget as RenderTarget2D : null;
            // Ends the current batch so its pending drawing lands on the old target before the
            // switch. The new target is cleared to black so unlit areas stay fully dark.
            Display.EndDrawing();
            Display.Device.SetRenderTarget(Display.SecondRenderTarget);
            Display.Device.Clear(Color.Black);
            Display.BeginDrawing();

            Display.Transform = Transform;
            Display.BlendMode = SpriteBlendMode.Additive;
            // Lights grow by half their size per step of the difficulty value; a value of 2 gives
            // scale 2.
            LightScale = new Vector2(1 + (int)PlayerStats.GameDifficulty * 0.5f);
            // Pads the view by 50 pixels on each side so lights just off screen still spill in.
            LightViewBounds = new Rect2D(Bounds.X - 50, Bounds.Y - 50, Bounds.W + 100, Bounds.H + 100);
            // The per-light centring offsets are recomputed only when the scale has changed since
            // the last call.
            if (LightScale != OldLightScale)
            {
                for (int i = 0; i < LightRectList.Length; i++)
                {
                    LightRectScaleOffsetList[i] = new Vector2(-(LightRectList[i].Width * (LightScale.X - 1)) / 2, -(LightRectList[i].Height * (LightScale.Y - 1)) / 2);
                }
                OldLightScale = LightScale;
            }

            //Lights from tiles and player
            Map = PrimaryLayer.TileMap.Map;
            // The tile range was computed with the earlier layer's tile size and is reused here,
            // which assumes both maps share tile dimensions.
            TileSet = PrimaryLayer.TileMap.TileSet;
            Width = PrimaryLayer.TileMap.Width;
            Height = PrimaryLayer.TileMap.Height;
            // Widens the tile range by two tiles in each direction so lights from tiles just
            // outside the view are still drawn.
            Left = Math.Max(Left - 2, 0);
            Right = Math.Min(Right + 2, Width - 1);
            Top = Math.Max(Top - 2, 0);
            Bottom = Math.Min(Bottom + 2, Height - 1);
            {
                int _v = Top;
                // The pixel position of the current tile is advanced incrementally alongside the
                // tile index.
                int _y = Top * TileSet.TileHeight;
                while (_v <= Bottom)
                {
                    int _h = Left;
                    int _x = Left * TileSet.TileWidth;
                    while (_h <= Right)
                    {
                        int x = _h < 0 ? (_h + 1) % Width - 1 + Width : _h % Width;
                        int y = _v < 0 ? (_v + 1) % Height - 1 + Height : _v % Height;
                        switch (Map[x,y].TileID)
                        {
                            // Tile IDs 12 and 13 get light shape 2, shifted 48 pixels up and left
                            // of the tile corner.
                            case 12:
                            case 13:
                                DrawLightSourceRect(new Vector2(_x - 48, _y - 48), 2);
                                break;
                        }
                        _h++;
                        _x += TileSet.TileWidth;
                    }
                    _v++;
                    _y += TileSet.TileHeight;
                }
            }

            // The player's light is drawn without culling and requires a player at index 0.
            DrawLightSourceRect(PlayerCollection.GameObjectsList[0].Location + new Vector2(-75, -135), 1);
            DrawLightSource(PlayerBulletCollection, 0, Point.Zero);
            DrawLightSource(CrabCollection, 3, new Point(0, -38));
            DrawLightSource(RedEnergyBulletCollection, 2, Point.Zero);
            DrawLightSource(WallBugCollection, 2, Point.Zero);
            DrawLightSource(WallBugBulletCollection, 2, Point.Zero);
            DrawLightSource(CaterpillarCollection, 3, new Point(0, -22));
            DrawLightSource(MiniFloatCollection, 2, new Point(-9, 2));
            DrawLightSource(SwooperCollection, 3, new Point(0, -1));
            DrawLightSource(TurretBugCollection, 4, new Point(0, -50));
            DrawLightSource(PowerUpCollection, 0, Point.Zero);
            DrawLightSource(ShipPartCollection, 4, Point.Zero);
            DrawLightSource(CheckPointCollection, 1, new Point(0, -46));
            DrawLightSource(GreenNoseCollection, 4, new Point(0, -20));
            DrawLightSource(GreenNoseBulletCollection, 2, Point.Zero);

            //Individual light sources for enemies

            LightRect = LightRectList[0];
            LightRectOffset = new Point(-LightRect.Width / 2, -LightRect.Height / 2);
            LightRectScaleOffset = LightRectScaleOffsetList[0];

            {
                Vector2 ObjectLocation;
                int i = LampreyCollection.LastObjectOnLayer[0].Value;
                while (i >= 0)
                {
                    // A light is drawn at the tongue tip only once TongueLength exceeds 25. The
                    // tip is offset along the facing direction and 50 pixels up.
                    if (LampreyCollection.GameObjectsList[i].TongueLength > 25)
                    {
                        ObjectLocation = LampreyCollection.GameObjectsList[i].Location + new Vector2(LampreyCollection.GameObjectsList[i].TongueLength * (LampreyCollection.GameObjectsList[i].FacingLeft ? -1 : 1), -50);
                        if (new Rect2D(ObjectLocation.X + LightRectOffset.X + LightRectScaleOffset.X, ObjectLocation.Y + LightRectOffset.Y + LightRectScaleOffset.Y, LightRect.Width * LightScale.X, LightRect.Height * LightScale.Y).WithinBounds(ref LightViewBounds))
                        {
                            DrawLightSourceRect(new Vector2(ObjectLocation.X + LightRectOffset.X, ObjectLocation.Y + LightRectOffset.Y), 0);
                        }
                    }
                    i = LampreyCollection.GameObjectsList[i].Internal_GetPrevObjectIndex();
                }
            }

            // Worm lights use a fixed source rectangle and offset roughly half its size, and they
            // are not scaled by LightScale.
            LightRect = new Rectangle(594, 19, 185, 175);
            LightRectOffset = new Point(-92, -87);
            {
                ThwompWorm d;
                Vector2 ObjectLocation;
                float LightLeft, LightTop, LightRight, LightBottom, cx, cy, f;
                int i = ThwompWormCollection.LastObjectOnLayer[0].Value;
                while (i >= 0)
                {
                    d = ThwompWormCollection.GameObjectsList[i];
                    ObjectLocation = d.Location;

                    // Builds one bounding box around the whole worm from its orientation, Flipped
                    // and Extent, so a single culling test covers every segment.
                    LightLeft = ObjectLocation.X + (d.Horizontal ? d.Flipped ? LightRectOffset.X - d.Extent + 60 : LightRectOffset.X - 50 : LightRectOffset.X);
                    LightTop = ObjectLocation.Y + (!d.Horizontal ? d.Flipped ? LightRectOffset.Y - 50 : LightRectOffset.Y - d.Extent + 60 : LightRectOffset.Y);
                    LightRight = ObjectLocation.X + (d.Horizontal ? d.Flipped ? LightRectOffset.X + 50 + LightRect.Width : LightRectOffset.X + d.Extent - 60 + LightRect.Width : LightRect.Width);
                    LightBottom = ObjectLocation.Y + (!d.Horizontal ? d.Flipped ? LightRectOffset.Y + d.Extent - 60 + LightRect.Height : LightRectOffset.Y + 50 + LightRect.Height : LightRect.Height);

                    if (new Rect2D(LightLeft, LightTop, LightRight - LightLeft, LightBottom - LightTop).WithinBounds(ref LightViewBounds))
                    {
                        //Start
                        Display.SpriteBatch.Draw(LightSourceTexture, new Vector2(ObjectLocation.X + LightRectOffset.X + (d.Horizontal ? d.Flipped ? 50 : -50 : 0), ObjectLocation.Y + LightRectOffset.Y + (!d.Horizontal ? d.Flipped ? -50 : 50 : 0)), LightRect, Color.White);
                        //End
                        Display.SpriteBatch.Draw(LightSourceTexture, new Vector2(ObjectLocation.X + LightRectOffset.X + (d.Horizontal ? d.Flipped ? -d.Extent + 60 : d.Extent - 60 : 0), ObjectLocation.Y + LightRectOffset.Y + (!d.Horizontal ? d.Flipped ? d.Extent - 60 : -d.Extent + 60 : 0)), LightRect, Color.White);
                        //Middles
                        for (f = d.Extent - 150; f > -45; f -= 90)
                        {
                            // Middles are spaced 90 pixels apart from Extent - 150 down to above
                            // -45; Extent 300 gives positions 150, 60 and -30. Each one wobbles
                            // sideways by up to 7 pixels in a sine wave driven by its position and
                            // by time.
                            cx = f;
                            cy = (float)Math.Sin((d.Extent - 150 - cx) / 50 + Core.DrawTime.TotalGameTime.TotalSeconds * 4) * 7;
                            Display.SpriteBatch.Draw(LightSourceTexture, new Vector2(ObjectLocation.X + (d.Horizontal ? d.Flipped ? -cx : cx : cy) + LightRectOffset.X, ObjectLocation.Y + (!d.Horizontal ? d.Flipped ? cx : -cx : cy) + LightRectOffset.Y), LightRect, Color.White);
                        }
                    }
                    i = d.Internal_GetPrevObjectIndex();
                }
            }

            // Flushes the light batch, returns to the remembered target and draws the darkness
            // target over the whole screen. NightDarknessAmount is the alpha and
            // BrightnessOpacityEffect is the effect.
            Display.EndDrawing();
            Display.Device.SetRenderTarget(OldRenderTarget);
            Display.BeginDrawing();
            Display.Transform = cTransform.Default;
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.DrawQuad(cTransform.Default, false, false, new Color(1f, 1f, 1f, NightDarknessAmount), Display.SecondRenderTarget, new Rectangle(0, 0, Display.SecondRenderTarget.Width, Display.SecondRenderTarget.Height), BrightnessOpacityEffect);
        }
        /// <summary>
        /// Only refreshes FireAtmosphereEffect's parameters and draws nothing itself.
        /// </summary>
        protected void DrawBeforeFireAtmosphere(cTransform Transform, object Item)
        {
            FireAtmosphereEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            FireAtmosphereEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
        }
        protected void DrawFireStarField(cTransform Transform, object Item)
        {
            FireStarFieldEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            FireStarFieldEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
            // Same parallax mapping as the purple star field, using the fire texture's width.
            Display.Transform = cTransform.Default.Move(MainCamera.CameraPosition.X / (PrimaryLayer.Size.X - MainCamera.ScreenRect.Width) * (FireStarField.Width - MainCamera.ScreenRect.Width), 0);
            Display.DrawQuad(cTransform.Default, false, false, FireStarField, new Rectangle(0, 0, FireStarField.Width, FireStarField.Height), FireStarFieldEffect);
            Display.BlendMode = SpriteBlendMode.AlphaBlend;
            Display.Transform = Transform;
        }
        /// <summary>
        /// Only refreshes LavaEffect's parameters. DrawLava reads them, so this must run earlier in
        /// the frame for Time to be current.
        /// </summary>
        protected void DrawBeforeLava(cTransform Transform, object Item)
        {
            LavaEffect.Parameters["StaticMap"].SetValue(MoonStarFieldStatic);
            LavaEffect.Parameters["Time"].SetValue((float)Core.DrawTime.TotalGameTime.TotalSeconds);
        }
        protected void DrawLava(cTransform Transform, object Item)
        {
            // Hands LavaEffect to the second-render-target merge.
            Display.MergeSecondRenderTarget(LavaEffect);
        }
    }
}
