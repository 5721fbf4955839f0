/*
 * A dead player's body that flies sideways at a fixed speed while spinning, rises for a moment,
 * then falls ever faster. It flashes through a custom effect for its first 0.4 seconds. Once it
 * leaves the screen it flags itself for destruction and reports the death through Main.PlayerDied.
 * The Internal_ methods follow the same IGameObject sequence as the document's bullet: save
 * OldLocation and move, rewind, step, then resolve against tiles and listed object types.
 * Internal_Collide ignores every contact.
 */
using System;
using Quail2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;


namespace AstroMan
{
    public struct PlayerCorpse : IGameObject<PlayerCorpse>
    {

        #region Fields

        //Helper Fields
        public const float RotationRate = 360,
            HorizontalSpeed = 300,
            MaxVerticalSpeed = 350,
            AirTime = 0.2f;

        //Resources
        public static cSpriteSheet PlayerCorpseSheet;

        //Game Object Specific Fields
        private cSprite Sprite;
        /// <summary>
        /// Chooses the sign of both the horizontal speed and the spin.
        /// </summary>
        public bool GoLeft;
        /// <summary>
        /// Seconds since spawn; it drives both the vertical arc and the flash.
        /// </summary>
        private float Time;

        //IGameObject required Fields
        private cGameObjectCollection<PlayerCorpse> ParentCollection;
        public cLayer Layer;
        private int PrevObjectIndex;
        /// <summary>
        /// Frame-start location, rewound to before the collision steps.
        /// </summary>
        private Vector2 OldLocation;
        public Vector2 CollisionStepMovement;
        /// <summary>
        /// Teleport starts true, so the first frame's movement is not swept.
        /// </summary>
        public bool Destroy,
            Teleport;
        public Vector2 Location;
        public BoundingBox2D BoundingBox,
            CollisionBox;

        #endregion

        #region Helper Functions

        private void Initialize()
        {
            Sprite.Init(PlayerCorpseSheet, 0f, -40f, 24);
        }

        private void Update()
        {
            // Time has to advance first, because both the arc below and Draw read it.
            Time += Core.TimeElapsed;

            Location.X += (GoLeft ? -HorizontalSpeed : HorizontalSpeed) * Core.TimeElapsed;
            // For the first 0.2 s the vertical velocity is -350; after that it rises linearly. It
            // reaches zero at 0.4 s and +350 at 0.6 s, and it keeps growing with no cap in this
            // code.
            Location.Y += (Time < AirTime ? -MaxVerticalSpeed : -MaxVerticalSpeed + MaxVerticalSpeed * ((Time - AirTime) / AirTime)) * Core.TimeElapsed;
            // Spin direction follows the horizontal direction.
            Sprite.SpriteTransform.Rotation += (GoLeft ? -RotationRate : RotationRate) * Core.TimeElapsed;

            Sprite.Update();
            // These bounds are what the off-screen test measures.
            Sprite.SetBoundingBox(ref BoundingBox);
        }

        private void LateUpdate()
        {
            if (Helper.IsOffScreen(Layer, ref Location, ref BoundingBox, 50))
            {
                Destroy = true;
                // The death is reported only after the body has left the screen, past the 50
                // margin.
                Main.PlayerDied();
            }
        }

        private void Draw()
        {
            // t counts down to 0 at 0.4 s, and the flash lasts while it stays positive.
            float t = 0.4f - Time;
            // Alpha is |sin(t·2.5π)|·0.75. At Time 0 it is 0; at Time 0.2 it is sin(0.5π)·0.75 =
            // 0.75; it falls to 0 again at 0.4.
            Sprite.TintColor = t > 0 ? new Color(1, 1, 1, Math.Abs((float)Math.Sin(t * 2.5f * Math.PI)) * 0.75f) : Color.White;
            // Clearing CustomEffect after the flash makes the sprite draw normally.
            Sprite.CustomEffect = t > 0 ? Main.FlashEffect : null;
            Sprite.Draw();
        }
        #endregion

        #region IGameObject Required Functions

        public int Internal_GetPrevObjectIndex()
        {
            return PrevObjectIndex;
        }

        public void Internal_SetPrevObjectIndex(int PrevObjectIndex)
        {
            this.PrevObjectIndex = PrevObjectIndex;
        }

        public bool Internal_GetDestroy()
        {
            return Destroy;
        }

        public bool Internal_GetTeleport()
        {
            return Teleport;
        }

        public void Internal_GetLocation(out Vector2 Location)
        {
            Location = this.Location;
        }

        public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox)
        {
            BoundingBox = this.BoundingBox;
        }

        public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox)
        {
            CollisionBox = this.CollisionBox;
        }

        public cGameObjectCollectionBase Internal_GetParentCollection()
        {
            return ParentCollection;
        }

        /// <summary>
        /// Location must be set before the object is added, because OldLocation copies it after
        /// Initialize.
        /// </summary>
        public void Internal_Initialize(cGameObjectCollection<PlayerCorpse> ParentCollection, cLayer Layer)
        {
            this.ParentCollection = ParentCollection;
            this.Layer = Layer;

            PrevObjectIndex = -1;
            Teleport = true;

            Initialize();
            OldLocation = Location;
        }

        public void Internal_Kill()
        {
        }

        /// <summary>
        /// Rewinds to the frame start so the collision steps replay this frame's movement.
        /// </summary>
        public void Internal_PrepareForCollision()
        {
            Location = OldLocation;
        }

        public void Internal_DoCollisionStepMovement()
        {
            Location += CollisionStepMovement;
        }

        public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
        {
            BoundingBox2D CBoundingBox;
            CBoundingBox = new BoundingBox2D(ref CollisionBox, ref Location);

            // Tile collision runs only when the collection asks for it, the layer has a map, and
            // the body moved.
            if (ParentCollection.CollideWithTileMap && Layer.TileMap != null && Location != OldLocation)
            {
                #region Collision With Tile Map

                cTileMap TileMap = Layer.TileMap;
                cTileSet TileSet = TileMap.TileSet;
                int TileWidth = TileSet.TileWidth,
                    TileHeight = TileSet.TileHeight;
                bool Done = false;

                // Each pass fixes at most one solid overlap; the loop repeats until a full pass
                // finds none.
                while (!Done)
                {
                    int Left = (int)CBoundingBox.X1 / TileWidth,
                        Top = (int)CBoundingBox.Y1 / TileHeight,
                        Right = (int)CBoundingBox.X2 / TileWidth,
                        Bottom = (int)CBoundingBox.Y2 / TileHeight;

                    if (Left < 0)
                        Left = 0;
                    if (Top < 0)
                        Top = 0;
                    if (Right >= TileMap.Width)
                        Right = TileMap.Width - 1;
                    if (Bottom >= TileMap.Height)
                        Bottom = TileMap.Height - 1;
                    // Nothing to check when the clamped range is empty, which means the box is off
                    // the map.
                    if (Left > Right || Top > Bottom) break;

                    // Room for a full column and a full row; the shared buffer is only grown.
                    int NumberOfTilesChecked = Bottom - Top + 1 + Right - Left + 1;
                    if (Core.TilesToCheck.Length < NumberOfTilesChecked)
                        Core.TilesToCheck = new Point[NumberOfTilesChecked];
                    int TilesToCheckIndex = 0;

                    // The leading vertical edge is the column in the direction of horizontal
                    // travel.
                    if (CollisionStepMovement.X > 0)
                    {
                        for (int y = Top; y <= Bottom; y++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(Right, y);
                        }
                    }
                    else if (CollisionStepMovement.X < 0)
                    {
                        for (int y = Top; y <= Bottom; y++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(Left, y);
                        }
                    }

                    if (CollisionStepMovement.Y > 0)
                    {
                        // The leading row skips the corner cell already queued with the column.
                        for (int x = (CollisionStepMovement.X >= 0 ? Left : Left + 1); x <= (CollisionStepMovement.X <= 0 ? Right : Right - 1); x++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, Bottom);
                        }
                    }
                    else if (CollisionStepMovement.Y < 0)
                    {
                        for (int x = (CollisionStepMovement.X >= 0 ? Left : Left + 1); x <= (CollisionStepMovement.X <= 0 ? Right : Right - 1); x++)
                        {
                            Core.TilesToCheck[TilesToCheckIndex++] = new Point(x, Top);
                        }
                    }

                    Done = true;
                    for (int i = 0; i < TilesToCheckIndex && Done != false; i++)
                    {
                        int x = Core.TilesToCheck[i].X,
                            y = Core.TilesToCheck[i].Y;

                        // Empty cells, whose TileID is ushort.MaxValue, are ignored.
                        if (TileMap.Map[x, y].TileID != ushort.MaxValue)
                        {
                            eTileSolidity solidity = TileSet.TileList[TileMap.Map[x, y].TileID].Solidity;
                            if (solidity == eTileSolidity.Solid)
                            {
                                float RecoverX, RecoverY;
                                // Push-out distances: for example, a bottom at 70 moving down into
                                // row 4 of 16-high tiles gives RecoverY = -(70 - 64) = -6.
                                if (CollisionStepMovement.X > 0)
                                    RecoverX = -(CBoundingBox.X2 - x * TileWidth);
                                else
                                    RecoverX = (x + 1) * TileWidth - CBoundingBox.X1;
                                if (CollisionStepMovement.Y > 0)
                                    RecoverY = -(CBoundingBox.Y2 - y * TileHeight);
                                else
                                    RecoverY = (y + 1) * TileHeight - CBoundingBox.Y1;

                                // Backing-out time per axis in step units; zero movement on an
                                // axis excludes it.
                                float TimeX = CollisionStepMovement.X == 0 ? float.MaxValue : Math.Abs(RecoverX / CollisionStepMovement.X),
                                    TimeY = CollisionStepMovement.Y == 0 ? float.MaxValue : Math.Abs(RecoverY / CollisionStepMovement.Y);

                                // A solid neighbour on the approach side marks an inner seam, so
                                // that axis's push is disabled.
                                if (CollisionStepMovement.X != 0)
                                {
                                    if (CollisionStepMovement.Y > 0)
                                    {
                                        if (y - 1 >= 0
                                            && TileMap.Map[x, y - 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity = TileSet.TileList[TileMap.Map[x, y - 1].TileID].Solidity;
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                TimeY = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.Y < 0)
                                    {
                                        if (y + 1 < TileMap.Height
                                            && TileMap.Map[x, y + 1].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity = TileSet.TileList[TileMap.Map[x, y + 1].TileID].Solidity;
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                TimeY = float.MaxValue;
                                        }
                                    }
                                }
                                if (CollisionStepMovement.Y != 0)
                                {
                                    if (CollisionStepMovement.X > 0)
                                    {
                                        if (x - 1 >= 0
                                            && TileMap.Map[x - 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity = TileSet.TileList[TileMap.Map[x - 1, y].TileID].Solidity;
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                TimeX = float.MaxValue;
                                        }
                                    }
                                    else if (CollisionStepMovement.X < 0)
                                    {
                                        if (x + 1 < TileMap.Width
                                            && TileMap.Map[x + 1, y].TileID != ushort.MaxValue)
                                        {
                                            eTileSolidity adjacentSolidity = TileSet.TileList[TileMap.Map[x + 1, y].TileID].Solidity;
                                            if (adjacentSolidity == eTileSolidity.Solid)
                                                TimeX = float.MaxValue;
                                        }
                                    }
                                }

                                // The shorter backing-out wins, with 0.1 extra clearance; ties
                                // resolve vertically.
                                if (TimeX < TimeY)
                                    Location.X += RecoverX + (CollisionStepMovement.X > 0 ? -0.1f : 0.1f);
                                else
                                    Location.Y += RecoverY + (CollisionStepMovement.Y > 0 ? -0.1f : 0.1f);
                                Done = false;
                                break;
                            }
                            else if (solidity == eTileSolidity.OneWayTop
                                && CollisionStepMovement.Y > 0 && y == Bottom
                                && CBoundingBox.Y2 - CollisionStepMovement.Y <= y * TileHeight)
                            {
                                // The X at which the bottom crossed the tile top decides whether
                                // the landing overlaps this tile.
                                float TilePosition = Location.X - (CollisionStepMovement.X / CollisionStepMovement.Y) * (CBoundingBox.Y2 - y * TileHeight);
                                if (TilePosition + CollisionBox.X1 < (x + 1) * TileWidth
                                    && TilePosition + CollisionBox.X2 > x * TileWidth)
                                {
                                    // Landed on top of a floor.
                                    Location.Y = y * TileHeight - CollisionBox.Y2 - 0.1f;
                                    Done = false;
                                }
                            }
                        }
                    }

                    // The world box is rebuilt before the next pass.
                    CBoundingBox.Set(ref CollisionBox, ref Location);
                }
                #endregion
            }

            if (ParentCollection.CollideWithObjectTypes != null)
            {
                #region Collision With Objects
                foreach (Type GameObjectType in ParentCollection.CollideWithObjectTypes)
                {
                    // Other collections test this struct by ref against their objects on the same
                    // layer.
                    Core.GameObjects.GameObjectCollections[GameObjectType].CollisionCheckOnLayer<PlayerCorpse>(ref this, ObjectIndex, LayerIndex);
                }
                #endregion
            }
        }

        public void Internal_Update()
        {
            Update();
        }

        public void Internal_LateUpdate()
        {
            LateUpdate();
        }

        public void Internal_UpdateWithCollisions()
        {
            OldLocation = Location;
            Update();
            if (Teleport)
            {
                Teleport = false;
                OldLocation = Location;
            }
            // The frame's movement is split evenly across Core.NumberOfCollisionSteps; it is zero
            // if the body did not move.
            CollisionStepMovement = Location != OldLocation ? (Location - OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
        }

        public void Internal_Draw()
        {
            Display.LocalLocation = Location;
            Draw();
        }

        /// <summary>
        /// Contacts with other objects have no effect on the corpse.
        /// </summary>
        public void Internal_Collide<U>(ref U GameObject, int ObjectIndex)
            where U : struct, IGameObject<U>
        {
        }

        #endregion
    }
}
